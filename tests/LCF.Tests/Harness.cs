using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Example;
using LCF;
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

    /// <summary>Back to the main menu page, as a player would with Esc.</summary>
    public static void Home()
    {
        for (int i = 0; i < 8 && World.Buttons("DAILY CHALLENGE").FirstOrDefault() == null; i++) { Key("Escape"); Frames(0.3f); }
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
