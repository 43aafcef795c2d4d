using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Example;
using LCF;
using LCF.Game;
using LCF.Server;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LCF.Tests;

/// <summary>
/// One plug-in booted the way the example starts it, for the whole run (the code keeps static
/// state), against an in-process stand-in server on a free loopback port.
/// </summary>
public static class Game
{
    public const ulong Id = 76561190000000001;
    static bool _booted;
    /// <summary>Touched only after the plug-in's resolver is attached (see Boot).</summary>
    public static LcfServer Server => Backend.Instance;
    static class Backend { public static LcfServer Instance; }
    public static string ConfigDir, HttpBase;
    /// <summary>Everything the plug-in logged (the stand-in logger writes to the console).</summary>
    public static readonly StringWriter Log = new();
    static readonly object Gate = new();

    public static void Boot()
    {
        lock (Gate)
        {
            if (_booted) return;
            _booted = true;
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            ConfigDir = Path.Combine(Path.GetTempPath(), "lcf-tests-" + Guid.NewGuid().ToString("N"));
            HttpBase = "http://127.0.0.1:" + port;
            Console.SetOut(new Tee(Console.Out, Log));
            // The plug-in boots first: its resolver is what loads the embedded websocket-sharp,
            // which the in-process server then shares.
            World.Boot(ConfigDir, "ws://127.0.0.1:" + port + "/ws", "Tester", Id);
            StartServer(port);
            Until(() => Core.I != null && Core.I.Net.Status == Net.LcfClient.State.Authenticated, 20);
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static void StartServer(int port)
    {
        Backend.Instance = new LcfServer();
        Backend.Instance.Start(port);
    }

    /// <summary>Steps frames while real time passes, so that network replies arrive.</summary>
    public static void Frames(float seconds)
    {
        for (float t = 0; t < seconds; t += 1f / 60f) { HostLoop.Step(); Thread.Sleep(1); }
    }

    /// <summary>Steps frames until the condition holds; fails after <paramref name="seconds"/> of real time.</summary>
    public static void Until(Func<bool> condition, float seconds = 10, string what = null)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            if (clock.Elapsed.TotalSeconds > seconds)
                throw new Xunit.Sdk.XunitException("timed out waiting for " + (what ?? "condition") + "\n--- screen ---\n" + World.Screen());
            HostLoop.Step();
            Thread.Sleep(1);
        }
    }

    public static string Screen() => World.Screen();
    public static void ShowsSoon(string text, float seconds = 10) =>
        Until(() => Screen().IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0, seconds, "'" + text + "' on screen");

    public static void Click(string label)
    {
        Until(() => World.Buttons(label).Any(), 10, "button '" + label + "'");
        World.Click(label);
        HostLoop.Step();
    }

    public static void Key(string name) => World.Command("key " + name, Frames);

    /// <summary>
    /// A known start for a test: booted, connected, out of any room or match, on the main menu.
    /// </summary>
    public static void Fresh()
    {
        Boot();
        ToMainMenu();
    }

    // Kept out of Fresh: compiling it loads websocket-sharp, which only the booted plug-in resolves.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static void ToMainMenu()
    {
        var core = Core.I;
        // A ranked hand-off of the last test must not send its activity_left into this one.
        var handoff = typeof(Core).GetField("_rankedHandoff", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
        if (handoff.GetValue(core) is Coroutine running) { core.StopCoroutine(running); handoff.SetValue(core, null); }
        if (core.RankedQueued || core.RankedSwitching) core.CancelRanked();
        // A match or room the last test left on the server ends here, and its answers land before
        // the screens close, so that no late result opens over the next test.
        bool InMatch() { lock (Server.Sync) return Server.Players.TryGetValue(Id.ToString(), out var p) && (p.Match != null || p.Room != null); }
        if (InMatch())
        {
            core.Net.Send(new { t = "forfeit" });
            core.Net.Send(new { t = "leave" });
            Until(() => !InMatch(), 10, "the server to drop the last match");
            Frames(0.3f);
        }
        if (core.Match != null || core.Ui.Room.State != null) { core.Match = null; core.Ui.Room.Clear(); }
        core.Ui.PartyResult.Pending = null; core.Ui.PartyResult.PendingTeamPalette = null;
        // The director's own clean-up, so that no host routine (nor the game's ship load) of the last test runs on.
        typeof(GameDirector).GetMethod("Cleanup", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(core.Director, null);
        GameNetworkManager.Instance.StopAllCoroutines();
        GameNetworkManager.Instance.currentLobby = null;
        if (UnityEngine.SceneManagement.SceneManager.GetActiveScene().name != "MainMenu") World.LoadMainMenu();
        core.Ui.CloseAll();
        // A text field left selected by the last test would swallow the lobby's keys.
        UnityEngine.EventSystems.EventSystem.current?.SetSelectedGameObject(null);
        core.Ui.ShowLobby(LCF.UI.LobbyScreen.Mode.Title);
        Until(() => core.Net.Status == Net.LcfClient.State.Authenticated && World.Buttons("DAILY CHALLENGE").Any(), 20, "the main menu");
    }

    sealed class Tee : TextWriter
    {
        readonly TextWriter _a, _b;
        public Tee(TextWriter a, TextWriter b) { _a = a; _b = b; }
        public override System.Text.Encoding Encoding => _a.Encoding;
        public override void Write(char c) { lock (_b) { _a.Write(c); _b.Write(c); } }
        public override void Write(string s) { lock (_b) { _a.Write(s); _b.Write(s); } }
    }
}

/// <summary>
/// A second player: a plain WebSocket client of the stand-in server (created after Game.Boot,
/// which makes websocket-sharp loadable).
/// </summary>
public sealed class Peer : IDisposable
{
    readonly Link _ws;
    readonly System.Collections.Concurrent.ConcurrentQueue<Newtonsoft.Json.Linq.JObject> _inbox = new();
    public readonly System.Collections.Generic.List<Newtonsoft.Json.Linq.JObject> Seen = new();
    public readonly string SteamId, Name;

    public Peer(string name, ulong steamId)
    {
        Game.Boot();
        Name = name; SteamId = steamId.ToString();
        _ws = new Link(_inbox);
        Send(new { t = "hello", steam_id = SteamId, name, version = 10, ticket = "00", integrity = new { plugins = new[] { "mirilio.lcf" } }, game_version = 81 });
        Wait("welcome");
    }

    public void Send(object message) => _ws.Send(Newtonsoft.Json.JsonConvert.SerializeObject(message));

    /// <summary>The next message of this type (earlier ones of other types are kept in Seen); frames run meanwhile.</summary>
    public Newtonsoft.Json.Linq.JObject Wait(string type, float seconds = 10)
    {
        Newtonsoft.Json.Linq.JObject found = null;
        int from = 0;
        Game.Until(() =>
        {
            while (_inbox.TryDequeue(out var m)) Seen.Add(m);
            for (; from < Seen.Count; from++)
                if ((string)Seen[from]["t"] == type) { found = Seen[from]; Seen.RemoveAt(from); return true; }
            from = 0;
            return false;
        }, seconds, "message '" + type + "' to " + Name);
        return found;
    }

    public void Dispose() { try { Send(new { t = "leave" }); } catch { } _ws.Close(); }

    // No websocket-sharp type in a field or signature: xunit's discovery reads those before the
    // plug-in's resolver exists, and Mono keeps a failed load failed.
    sealed class Link
    {
        readonly object _ws;
        public Link(System.Collections.Concurrent.ConcurrentQueue<Newtonsoft.Json.Linq.JObject> inbox)
        {
            var ws = new WebSocketSharp.WebSocket("ws://127.0.0.1:" + Game.Server.Port + "/ws");
            ws.OnMessage += (_, e) => inbox.Enqueue(Newtonsoft.Json.Linq.JObject.Parse(e.Data));
            ws.Connect();
            _ws = ws;
        }
        public void Send(string text) => ((WebSocketSharp.WebSocket)_ws).Send(text);
        public void Close() => ((WebSocketSharp.WebSocket)_ws).Close();
    }
}
