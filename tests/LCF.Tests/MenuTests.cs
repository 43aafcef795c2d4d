/*
 * Integration tests that drive the plug-in's lobby inside a booted game, reading the rendered
 * screen text, clicking labels and talking to the test server in `Game.Server`. `MenuNav` wraps
 * page moves in retry loops, because a click is ignored while a page is still sliding in. It also
 * injects server messages through `Core`'s private router and counts the messages the plug-in
 * sends. Every test class derives from `MenuTest`, so the game boots before any test body runs.
 * The tests share global state (`Core.I`, the server's settings, config entries, static flags),
 * and each test restores what it changed in a `finally` block.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Example;
using LCF.Game;
using LCF.Net;
using LCF.UI;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace LCF.Tests;

/// <summary>Page moves on the lobby, retried while a slide is running (clicks are ignored then).</summary>
static class MenuNav
{
    /// <summary>The page named in the header "> LCF // PAGE_".</summary>
    public static string Page()
    {
        // Takes the first trimmed screen line that starts with the header prefix, or null when no
        // page header is on screen.
        var line = Game.Screen().Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith("> LCF // "));
        // Substring(9) drops the nine-character prefix "> LCF // ". The invisible alpha tag and
        // the trailing underscores (the cursor) are then removed, so "> LCF // MULTIPLAYER_"
        // becomes "MULTIPLAYER". With no header line the result is null.
        return line?.Substring(9).Replace("<alpha=#00>", "").TrimEnd('_');
    }

    /// <summary>Repeats the action until the condition holds; then lets the page finish sliding in.</summary>
    public static void Until(Func<bool> done, Action act, string what)
    {
        // The stopwatch paces the retries independently of how often `Game.Until` polls the
        // lambda.
        var clock = System.Diagnostics.Stopwatch.StartNew();
        // Starting at zero makes the first poll run the action at once.
        double next = 0;
        Game.Until(() =>
        {
            // The condition is checked before acting, so the action is never repeated once the
            // goal is reached.
            if (done()) return true;
            // Retries at most every 0.3 s. A click that was ignored mid-slide is repeated, while a
            // click that is still being processed is not doubled in the meantime.
            if (clock.Elapsed.TotalSeconds >= next) { act(); next = clock.Elapsed.TotalSeconds + 0.3; }
            return false;
        }, 10, what);
        Game.Frames(0.8f);
    }

    /// <summary>
    /// The page is compared exactly, so a sub-page must be named in full, for example "MULTIPLAYER
    /// / ROOM LISTING".
    /// </summary>
    public static void Reach(string page, Action act) => Until(() => Page() == page, act, "page " + page);
    public static void Press(string label, Func<bool> done, string what) => Until(done, () => World.Click(label), what);

    /// <summary>
    /// Clicks the bar's label again and again until the named page is the header.
    /// </summary>
    public static void Open(string bar, string page) => Reach(page, () => World.Click(bar));
    public static void Back(string page) => Reach(page, () => World.Click("[Back]"));

    /// <summary>
    /// BepInEx returns the already bound entry for an existing section and key, so the test reads
    /// and writes the plug-in's live setting. The fallback applies only when the key is new.
    /// </summary>
    public static ConfigEntry<T> Entry<T>(string section, string key, T fallback) =>
        World.Plugin.Config.Bind(section, key, fallback, "");

    public static bool Shows(string text) => Game.Screen().Contains(text);

    /// <summary>Routes a server message as Core routes what the socket hands it.</summary>
    public static void Route(string t, object body)
    {
        // Serialises the anonymous body and adds its type under "t", the shape a message has when
        // it comes off the socket.
        var m = Newtonsoft.Json.Linq.JObject.FromObject(body);
        m["t"] = t;
        // Invokes the non-public instance `Route` on the running `Core`, with the type both as an
        // argument and inside the message.
        typeof(Core).GetMethod("Route", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(Core.I, new object[] { t, m });
    }

    /// <summary>Counts the messages of this type the server hears from the plug-in while the action runs.</summary>
    public static void Hear(string type, Action<Func<int>> act)
    {
        // The counter is written by the server's event handler and read by the test, hence the
        // Interlocked and Volatile access.
        int count = 0;
        string me = Game.Id.ToString();
        // Counts only messages from this client's own id with the requested type, so traffic from
        // other peers is ignored.
        Action<string, Newtonsoft.Json.Linq.JObject> heard = (id, m) => { if (id == me && (string)m["t"] == type) System.Threading.Interlocked.Increment(ref count); };
        Game.Server.Received += heard;
        // The action receives a reader for the live count rather than a snapshot, so it can poll
        // while waiting.
        try { act(() => System.Threading.Volatile.Read(ref count)); }
        finally { Game.Server.Received -= heard; }
    }
}

/// <summary>
/// Boots before a test method is compiled: a method that touches the client's types before the
/// plug-in's resolver is attached makes websocket-sharp unloadable for the whole run.
/// </summary>
public abstract class MenuTest
{
    /// <summary>
    /// xUnit builds a fresh instance for every test, so this boot runs before each test method.
    /// </summary>
    protected MenuTest() => Game.Boot();
}

public class MenuConnectionTests : MenuTest
{
    [Fact]
    public void SaysHelloWithItsIdentityAndShowsOnline()
    {
        Game.Fresh();
        Newtonsoft.Json.Linq.JObject hello = null;
        // Keeps the most recent hello the server received from any sender.
        Action<string, Newtonsoft.Json.Linq.JObject> heard = (id, m) => { if ((string)m["t"] == "hello") hello = m; };
        Game.Server.Received += heard;
        try
        {
            // Forces a new connection so that a fresh hello is sent during this test.
            Core.I.Net.Reconnect();
            // Waits for both the message and the client's own ready state, since the hello arrives
            // before the handshake completes.
            Game.Until(() => hello != null && Core.I.Net.Ready, 10, "the hello");
        }
        finally { Game.Server.Received -= heard; }
        Assert.Equal(Game.Id.ToString(), (string)hello["steam_id"]);
        Assert.Equal("Tester", (string)hello["name"]);
        Assert.Equal(81, (int)hello["game_version"]);
        // The integrity report names the plug-in itself and the hash of its build.
        Assert.Contains(Plugin.Guid + "@" + Plugin.Version, hello["integrity"]["plugins"].Select(p => (string)p));
        // The build hash must be exactly 64 lowercase hex characters.
        Assert.Matches("^[0-9a-f]{64}$", (string)hello["integrity"]["lcf_hash"]);
        // Matches a whole trimmed line, so the status chip is not confused with the "[ n ONLINE ]"
        // counter.
        Game.Until(() => Game.Screen().Split('\n').Any(l => l.Trim() == "ONLINE"), 10, "the ONLINE chip");
        Assert.Contains("[TESTER]", Game.Screen());
        // The MULTIPLAYER bar counts the players online from lobby_stats.
        Game.Until(() => Regex.IsMatch(Game.Screen(), @"\[ [1-9]\d* ONLINE \]"), 10, "the online counter");
    }

    [Fact]
    public void ReconnectsAfterTheServerWentAwayAndHearsOfTheRestart()
    {
        Game.Fresh();
        // Keeps the port so the server comes back where the client expects to reconnect.
        int port = Game.Server.Port;
        try
        {
            Game.Server.Stop();
            Game.ShowsSoon("Disconnected from LCF server. Reconnecting...");
            // Either chip is accepted, because the client may already be retrying when the screen
            // is read.
            Game.Until(() => !Core.I.Net.Ready && (MenuNav.Shows("OFFLINE") || MenuNav.Shows("CONNECTING...")), 5, "the offline chip");
            // Offline, a lobby action only says so.
            MenuNav.Open("MULTIPLAYER", "MULTIPLAYER");
            MenuNav.Press("QUICK PLAY", () => MenuNav.Shows("Not connected to the LCF server."), "the offline toast");

            // The restart is set 125 s ahead; by the time the welcome is built about 124 s remain.
            Game.Server.RestartAt = DateTime.UtcNow.AddSeconds(125);
            Game.Server.Start(port);
            Game.Until(() => Core.I.Net.Ready, 20, "the reconnect");
            Game.Until(() => Game.Screen().Split('\n').Any(l => l.Trim() == "ONLINE"), 10, "the ONLINE chip");
            // welcome.shutdown_in: 124 s round up to 3 minutes.
            Game.ShowsSoon("SERVER RESTART IN 3 MIN");
            Assert.Contains("Running games go on; no new games can start.", Game.Screen());
        }
        finally
        {
            // Clears the restart time first, so later tests' welcomes carry no countdown.
            Game.Server.RestartAt = null;
            // The server may already be running again if the test failed after restarting it;
            // starting it twice is avoided.
            if (!Game.Server.Running) Game.Server.Start(port);
            Game.Until(() => Core.I.Net.Ready, 20, "the connection");
        }
    }

    [Fact]
    public void ServerErrorsShowAsToasts()
    {
        Game.Fresh();
        MenuNav.Open("MULTIPLAYER", "MULTIPLAYER");
        MenuNav.Open("ROOM LISTING", "MULTIPLAYER / ROOM LISTING");
        // `World.Type` must report that the text was accepted; an unknown room code makes the
        // server reply with an error.
        Assert.True(World.Type("ZZZZZZ"));
        Game.ShowsSoon("Room not found.");
    }

    [Fact]
    public void ServerNoticesRestartCountdownAndShutdown()
    {
        Game.Fresh();
        MenuNav.Open("MULTIPLAYER", "MULTIPLAYER");
        // A notice without a delay shows as a plain server notice.
        Game.Server.Notice("Maintenance tonight");
        Game.ShowsSoon("SERVER NOTICE");
        Assert.Contains("Maintenance tonight", Game.Screen());
        // With 61 seconds the countdown rounds up to 2 minutes, the same ceiling rule as 124 s
        // giving 3.
        Game.Server.Notice("Update incoming", 61);
        Game.ShowsSoon("SERVER RESTART IN 2 MIN");
        Assert.Contains("Update incoming", Game.Screen());
        Game.Server.Shutdown("Back in five minutes");
        Game.ShowsSoon("Back in five minutes");
        // A shutdown message only informs; it must not navigate away from the current page.
        Assert.Equal("MULTIPLAYER", MenuNav.Page());
    }

    [Fact]
    public void PingsTheServerEveryFifteenSeconds()
    {
        Game.Fresh();
        MenuNav.Hear("ping", pings =>
        {
            // Virtual time: half-second frames, with a pause for the socket.
            bool Step() { HostLoop.Step(0.5f); System.Threading.Thread.Sleep(10); return false; }
            Game.Until(() => Step() || pings() > 0, 20, "the first ping");
            int first = pings();
            // The interval is measured from the first ping, not from the start of the test.
            float from = Time.realtimeSinceStartup;
            Game.Until(() => Step() || pings() > first, 20, "the next ping");
            // A 15-second period, with slack for the half-second steps and socket delivery.
            Assert.InRange(Time.realtimeSinceStartup - from, 12f, 16.5f);
        });
    }

    [Fact]
    public void ALoginAfterALostLinkDropsTheRoomAndWarnsOfAnOlderServer()
    {
        Game.Fresh();
        try
        {
            // Opens the lobby in Create mode so the custom-game page offers a private room.
            Core.I.Ui.ShowLobby(LobbyScreen.Mode.Create);
            MenuNav.Open("CUSTOM GAME", "MULTIPLAYER / CUSTOM GAME");
            MenuNav.Press("PRIVATE ROOM", () => Core.I.Ui.Room.State != null, "the room");
            Game.Until(() => Core.I.Ui.IsCurrent(Core.I.Ui.Room.Root.gameObject), 5, "the room screen");
            // The server now announces protocol 9 while the plug-in speaks 10.
            Game.Server.Protocol = 9;
            Core.I.Net.Reconnect();
            Game.ShowsSoon("LCF server is outdated (protocol 9, mod 10).");
            // The re-login drops the room the client was in and puts the lobby back on screen.
            Game.Until(() => Core.I.Ui.Room.State == null && Core.I.Ui.Lobby.Root.gameObject.activeInHierarchy, 5, "the lobby instead of the room");
            // An older server protocol is only warned about; the connection still counts as ready.
            Assert.True(Core.I.Net.Ready);
        }
        finally
        {
            // Restores the protocol and reconnects, then waits until there is no error left on the
            // net layer.
            Game.Server.Protocol = 10;
            Core.I.Net.Reconnect();
            Game.Until(() => Core.I.Net.Ready && Core.I.Net.LastError == null, 10, "a clean login");
        }
    }

    [Fact]
    public void UnapprovedModsGetTheRejectionNotice()
    {
        Game.Fresh();
        // A private static flag on `Core` records whether the mod notice has been checked in this
        // process.
        var flag = typeof(Core).GetField("_initialModNoticeChecked", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
        // Saves the flag so that the `finally` block puts back exactly what was there.
        object before = flag.GetValue(null);
        try
        {
            // The notice shows once per process: this run stands for the first login.
            flag.SetValue(null, false);
            // Registers an extra plug-in in BepInEx's loaded list so the integrity report names it
            // and the server rejects the login.
            Chainloader.PluginInfos["other.mod"] = new PluginInfo { Metadata = new BepInPlugin("other.mod", "Other", "1.0.0") };
            Core.I.Net.Reconnect();
            // Both parts must hold: the client is logged in, but its integrity was judged failed.
            Game.Until(() => Core.I.Net.Ready && !Core.I.Net.IntegrityOk, 10, "the judged login");
            Game.ShowsSoon("RANKED AND MOD-LOCKED ROOMS ARE UNAVAILABLE");
            string screen = Game.Screen();
            Assert.Contains("NOT APPROVED:", screen);
            Assert.Contains("- other.mod", screen);
            Assert.Contains("Daily runs remain playable but cannot enter the leaderboard.", screen);
            // The notice is dismissed with its OK button and must be gone one short wait later.
            Game.Click("[OK]");
            Game.Frames(0.1f);
            Assert.DoesNotContain("NOT APPROVED:", Game.Screen());
        }
        finally
        {
            // Removes the extra plug-in and reconnects, so later tests log in approved again.
            Chainloader.PluginInfos.Remove("other.mod");
            flag.SetValue(null, before);
            Core.I.Net.Reconnect();
            Game.Until(() => Core.I.Net.Ready && Core.I.Net.IntegrityOk, 10, "an approved login");
        }
    }
}

public class MenuTakeoverTests : MenuTest
{
    [Fact]
    public void VanillaHostAndJoinLeadToTheLobbyAndVanillaHostingIsRefused()
    {
        Game.Fresh();
        var menu = World.Menu;
        string screen = Game.Screen();
        Assert.Contains("[> Create room]", screen);
        Assert.Contains("[> Find room]", screen);
        // The game's own host label must be replaced by the lobby's labels.
        Assert.DoesNotContain("> Host", screen);

        Game.Click("> Create room");
        Game.Until(() => MenuNav.Page() == "MULTIPLAYER", 5, "the multiplayer page");
        // The game's host settings panel stays closed; the lobby's page opened instead.
        Assert.False(menu.HostSettingsScreen.activeSelf);
        Game.Click("> Find room");
        Game.Until(() => MenuNav.Page() == "MULTIPLAYER / ROOM LISTING", 5, "the room listing");
        // The game's server list stays hidden behind the lobby's room listing.
        Assert.False(menu.serverListUIContainer.activeSelf);
        // The game's own host button opens Create instead of its host panel.
        menu.ClickHostButton();
        Game.Until(() => MenuNav.Page() == "MULTIPLAYER", 5, "the multiplayer page");
        Assert.False(menu.HostSettingsScreen.activeSelf);

        // Starting a host directly, bypassing the menu, is refused with a toast.
        GameNetworkManager.Instance.StartHost();
        Game.ShowsSoon("LCF: normal games are disabled. Use Create room / Find room.");
    }

    [Fact]
    public void TheGamesNotificationStripBecomesANotice()
    {
        Game.Fresh();
        var menu = World.Menu;
        // Writes a message into the game's notification strip and shows it, as the game does.
        menu.menuNotificationText.text = "Alice invited you";
        menu.menuNotification.SetActive(true);
        Game.ShowsSoon("> NOTICE");
        Assert.Contains("Alice invited you", Game.Screen());
        // The game's strip is hidden again once its text has moved into the lobby's notice.
        Assert.False(menu.menuNotification.activeSelf);
        Game.Click("[OK]");
        Game.Frames(0.1f);
        Assert.DoesNotContain("Alice invited you", Game.Screen());

        // Messages about the save file are dropped.
        menu.menuNotificationText.text = "Could not load the save file.";
        menu.menuNotification.SetActive(true);
        Game.Frames(0.3f);
        Assert.False(menu.menuNotification.activeSelf);
        Assert.DoesNotContain("save file", Game.Screen());
    }

    [Fact]
    public void TheGamesSettingsKeepTheLobbyAwayUntilTheyClose()
    {
        Game.Fresh();
        var menu = World.Menu;
        // Finds the game's settings button by name, including inactive children.
        var settings = menu.menuButtons.GetComponentsInChildren<Button>(true).Single(b => b.name == "> Settings");
        var label = settings.GetComponentInChildren<TMPro.TMP_Text>();
        // The game's settings panel: a full-screen panel its button opens.
        var panel = new GameObject("SettingsPanel", typeof(RectTransform));
        // Anchored to fill its parent, so it covers the whole menu like the game's panel.
        panel.transform.SetParent(menu.menuButtons.transform.parent, false);
        var rt = (RectTransform)panel.transform;
        rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
        panel.SetActive(false);
        UnityEngine.Events.UnityAction open = () => panel.SetActive(true);
        // The listener is kept in a variable so it can be removed in `finally`.
        settings.onClick.AddListener(open);
        var lobby = Core.I.Ui.Lobby.Root.gameObject;
        try
        {
            MenuNav.Open("CONFIG", "CONFIG");
            // The VANILLA entry must press the game's settings button, which opens the panel.
            MenuNav.Press("VANILLA", () => panel.activeSelf, "the game's settings");
            Game.Frames(1f);
            // While the game's panel is open, the lobby stays hidden.
            Assert.False(lobby.activeInHierarchy);
            panel.SetActive(false);
            // Closing the panel brings the lobby back on its own.
            Game.Until(() => lobby.activeInHierarchy, 5, "the lobby back");

            // A game build without the button: the lobby only says so.
            label.text = "> Options";
            MenuNav.Open("CONFIG", "CONFIG");
            MenuNav.Press("VANILLA", () => MenuNav.Shows("'Settings' is not available here."), "the toast");
            Assert.True(lobby.activeInHierarchy);
        }
        finally
        {
            // Restores the button and removes the panel, so later tests see the game's menu
            // unchanged.
            settings.onClick.RemoveListener(open);
            label.text = "> Settings";
            UnityEngine.Object.Destroy(panel);
            Game.Frames(0.1f);
        }
    }

    [Fact]
    public void TheMainMenuShowsTheGamesLogo()
    {
        Game.Fresh();
        Game.Until(() => MenuNav.Page() == "MAIN MENU", 5, "the main menu");
        Game.Frames(0.2f);
        // Exactly one image named "Logo" must exist in the lobby.
        var logo = Core.I.Ui.Lobby.Root.GetComponentsInChildren<Image>(true).Single(i => i.name == "Logo");
        Assert.Equal("logo", logo.sprite?.name);
        // The logo replaces a plain-text title line; no trimmed line may be the title text.
        Assert.DoesNotContain("LETHAL COMPANY", Game.Screen().Split('\n').Select(l => l.Trim()));
    }
}

public class MenuPageTests : MenuTest
{
    [Fact]
    public void BarsOpenTheirPagesAndBackOrEscapeReturns()
    {
        Game.Fresh();
        var bars = new[] { "MULTIPLAYER", "DAILY CHALLENGE", "CONFIG", "CREDITS", "QUIT" };
        // Each bar label must appear in brackets on the main menu.
        Game.Until(() => bars.All(bar => MenuNav.Shows("[" + bar + "]")), 5, "the main menu's bars");
        // The main menu has no back button.
        Assert.DoesNotContain("[[Back]]", Game.Screen());

        MenuNav.Open("MULTIPLAYER", "MULTIPLAYER");
        MenuNav.Open("RANKED MATCH", "MULTIPLAYER / RANKED");
        MenuNav.Back("MULTIPLAYER");
        // Escape goes back one page, from the multiplayer page to the main menu.
        MenuNav.Reach("MAIN MENU", () => Game.Key("Escape"));
        // Escape on the main menu stays there.
        Game.Key("Escape");
        Game.Frames(1f);
        Assert.Equal("MAIN MENU", MenuNav.Page());

        MenuNav.Open("DAILY CHALLENGE", "DAILY CHALLENGE");
        MenuNav.Back("MAIN MENU");
        MenuNav.Open("CONFIG", "CONFIG");
        Assert.Contains("[VANILLA]", Game.Screen());
        MenuNav.Reach("MAIN MENU", () => Game.Key("Escape"));
    }

    [Fact]
    public void CreditsNameTheDevelopersFromTheServer()
    {
        Game.Fresh();
        string me = Game.Id.ToString();
        // The server's thread reads the developer list, so changes are made under its lock.
        lock (Game.Server.Sync) Game.Server.Developers.Add(me);
        try
        {
            MenuNav.Open("THE PEOPLE BEHIND LCF", "CREDITS");
            Game.Until(() => MenuNav.Shows("Tester"), 10, "the developer's name");
            string screen = Game.Screen();
            // The bare name must stand on a line of its own between the DEVELOPER and BETA TESTER
            // headings.
            int dev = screen.IndexOf("DEVELOPER"), tester = screen.IndexOf("BETA TESTER"), name = screen.IndexOf("\nTester\n");
            // The screen text is the failure message, so a wrong order shows the whole layout.
            Assert.True(dev < name && name < tester, screen);
        }
        finally
        {
            lock (Game.Server.Sync) Game.Server.Developers.Remove(me);
        }
    }

    [Fact]
    public void MultiplayerCountersFollowTheServerWhileThePageIsOpen()
    {
        Game.Fresh();
        MenuNav.Open("MULTIPLAYER", "MULTIPLAYER");
        // Reads the room count from "[ n ROOM ]" or "[ n ROOMS ]". It throws if the counter is
        // missing, so it is called only after the regex was seen.
        int Rooms() => int.Parse(Regex.Match(Game.Screen(), @"\[ (\d+) ROOMS? \]").Groups[1].Value);
        // Advances virtual time by half a second before checking, because the counters refresh on
        // a timer.
        bool Soon(Func<bool> done) { HostLoop.Step(0.5f); System.Threading.Thread.Sleep(5); return done(); }
        Game.Until(() => Soon(() => Regex.IsMatch(Game.Screen(), @"\[ \d+ ROOMS? \]")), 10, "the room counter");
        int before = Rooms();
        // Disposing Bob takes him off the server, so the counters must return to their earlier
        // values.
        using (var bob = new Peer("Bob", 76561190000000002))
        {
            // Bob alone in quick play: one more listed room, one player in it; no click here.
            bob.Send(new { t = "queue_quick" });
            bob.Wait("party_state");
            Game.Until(() => Soon(() => MenuNav.Shows("[ 1 IN ROOM ]") && Rooms() == before + 1), 10, "the counters with Bob");
        }
        Game.Until(() => Soon(() => MenuNav.Shows("[ 0 IN ROOM ]") && Rooms() == before), 10, "the counters without Bob");
        Assert.Equal("MULTIPLAYER", MenuNav.Page());
    }

    [Fact]
    public void QuitPressesTheGamesOwnQuitButton()
    {
        Game.Fresh();
        // `QuitRequested` is set through reflection only in the `finally` block, to clear the
        // request.
        var quit = typeof(Application).GetProperty(nameof(Application.QuitRequested));
        try
        {
            // The label click must end in the game's quit request.
            MenuNav.Press("CLOSE THE GAME", () => Application.QuitRequested, "the game's quit");
        }
        finally
        {
            quit.SetValue(null, false);
            // After the quit request is cleared, waits until the connection is ready for the next
            // test.
            Game.Until(() => Core.I.Net.Ready, 10, "the connection");
        }
    }

    [Fact]
    public void StreamerModeHidesTheRoomCode()
    {
        Game.Fresh();
        // Binds the plug-in's privacy setting so the test can read it and reset it.
        var streamer = MenuNav.Entry("Privacy", "StreamerMode", false);
        try
        {
            MenuNav.Open("CONFIG", "CONFIG");
            MenuNav.Open("LCF SETTINGS", "CONFIG / LCF SETTINGS");
            // One click toggles the setting, and the config value changes at once.
            Game.Click("[STREAMER MODE: OFF]");
            Assert.True(streamer.Value);
            Game.ShowsSoon("[STREAMER MODE: ON]");

            Core.I.Ui.ShowLobby(LobbyScreen.Mode.Create);
            MenuNav.Open("CUSTOM GAME", "MULTIPLAYER / CUSTOM GAME");
            MenuNav.Press("PRIVATE ROOM", () => Core.I.Ui.Room.State != null, "the room");
            string code = Core.I.Ui.Room.State.Code;
            // The room code is shown masked, and the real code appears nowhere on screen.
            Game.ShowsSoon("????");
            Assert.DoesNotContain(code, Game.Screen());
        }
        finally
        {
            streamer.Value = false;
            // Resets the setting and the session, so later tests see room codes again.
            Game.Fresh();
        }
    }
}

public class MenuLanguageTests : MenuTest
{
    [Fact]
    public void FrenchFromThePickerIsSavedAndKeptAfterARestart()
    {
        Game.Fresh();
        var language = MenuNav.Entry("Interface", "Language", "en");
        // The translations are loaded from the "assets/i18n" folder next to the plug-in's
        // assembly.
        string dir = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "assets", "i18n");
        try
        {
            Game.Click("[ English  v ]");
            Game.Click("Français");
            var french = new[] { "[MULTIJOUEUR]", "[DÉFI DU JOUR]", "[CONFIGURATION]", "[CRÉDITS]", "[QUITTER]", "[ Français  v ]" };
            Game.Until(() => french.All(MenuNav.Shows), 5, "the French main menu");
            Assert.Equal("fr", language.Value);
            // The config directory holds a single config file, which must already contain the new
            // value.
            string cfg = Directory.GetFiles(Game.ConfigDir, "*.cfg").Single();
            // Multiline match of the whole line, allowing a Windows line ending.
            Assert.Matches(@"(?m)^Language = fr\r?$", File.ReadAllText(cfg));

            // A restart: the game ends in English memory, the next start reads the file back.
            Localization.Initialize(dir, "en");
            Game.ShowsSoon("[MULTIPLAYER]");
            string copy = Path.GetTempFileName();
            File.Copy(cfg, copy, true);
            // Reads the saved value through a separate config object on a temporary copy, without
            // touching the live config.
            string saved = new ConfigFile(copy).Bind("Interface", "Language", "en", "").Value;
            File.Delete(copy);
            // A start with the saved value, given the setter the plug-in uses, must bring French
            // back.
            Localization.Initialize(dir, saved, v => language.Value = v, Console.WriteLine);
            Game.ShowsSoon("[MULTIJOUEUR]");
            Assert.Contains("[ Français  v ]", Game.Screen());
        }
        finally
        {
            // Switches back to English through the setter, so both memory and the file return to
            // "en".
            Localization.Initialize(dir, "en", v => language.Value = v, Console.WriteLine);
            Game.Frames(0.1f);
        }
    }
}

public class MenuArtTests : MenuTest
{
    [Fact]
    public void ToolCardsUseTheShippedArt()
    {
        // Only boots; these checks read the catalog and need no lobby state.
        Game.Boot();
        // Every tool in the catalog must have at least one icon that comes from a texture with
        // real width.
        foreach (var (key, _) in ToolCatalog.Defs)
        {
            var icons = ToolCatalog.Icons(key);
            Assert.NotEmpty(icons);
            Assert.All(icons, s => Assert.StartsWith("LCF tool ", s.texture.name));
            Assert.All(icons, s => Assert.True(s.texture.width > 0));
        }
    }

    [Fact]
    public void AugmentCardsShowTheirPictures()
    {
        Game.Fresh();
        // Uses the first three augments in the catalog as the offered choices.
        var ids = AugmentCatalog.Entries.Take(3).Select(e => e.Id).ToList();
        var augments = Core.I.Ui.Augments;
        // The session carries the same match id as the offer below, in the playing phase.
        Core.I.Match = new MatchSession { MatchId = "art-test", Kind = "party", IsParty = true, Phase = MatchPhase.Playing };
        try
        {
            augments.Offer(new AugmentOffer { MatchId = "art-test", Round = 0, Choices = ids, TimeoutMs = 10000 });
            Game.Until(() => augments.Visible, 5, "the augment cards");
            var root = Core.I.Ui.Root.Find("Augments");
            foreach (var id in ids)
            {
                // Each offered augment gets a card named after its id, with one image named "Icon"
                // inside.
                var card = root.GetComponentsInChildren<Transform>(true).Single(t => t.name == "Augment_" + id);
                var icon = card.GetComponentsInChildren<Image>(true).Single(i => i.name == "Icon");
                Assert.NotNull(icon.sprite);
                Assert.True(icon.sprite.texture.width > 0);
                // A clear (fully transparent) tint would hide the picture even though a sprite is
                // set.
                Assert.NotEqual(Color.clear, icon.color);
            }
        }
        finally
        {
            // Clears the session and the offer, so later tests start with no match.
            Core.I.Match = null;
            augments.Reset();
            Game.Frames(0.1f);
        }
    }
}

public class MenuFeedbackTests : MenuTest
{
    [Fact]
    public void ToastsStackAndGoAwayByThemselves()
    {
        Game.Fresh();
        // Two errors are routed back to back; both toasts must be visible together.
        MenuNav.Route("error", new { message = "First trouble" });
        MenuNav.Route("error", new { message = "Second trouble" });
        Game.ShowsSoon("Second trouble");
        Assert.Contains("First trouble", Game.Screen());
        // Collects the vertical positions of the toasts whose text ends in " trouble".
        var heights = UnityEngine.Object.FindObjectsOfType<Image>().Where(i => i.name == "Toast"
            && i.GetComponentInChildren<TMPro.TMP_Text>().text.EndsWith(" trouble")).Select(i => i.rectTransform.anchoredPosition.y).ToList();
        // Two distinct heights show that the toasts stack instead of overlapping.
        Assert.Equal(2, heights.Distinct().Count());
        // 3.5 s shown, then a short fade (virtual time).
        for (int i = 0; i < 10; i++) HostLoop.Step(0.5f);
        Game.Frames(0.1f);
        Assert.DoesNotContain("trouble", Game.Screen());
    }

    [Fact]
    public void BadColoursFromTheServerLeaveTheRoomWhole()
    {
        Game.Fresh();
        var room = Core.I.Ui.Room;
        try
        {
            // A room state whose palette has one valid colour, one unreadable colour and one null
            // colour. The only member, this client, is host on team 1.
            MenuNav.Route("party_state", new
            {
                code = "HUE123", kind = "custom", game_version = 81,
                options = new { name = "Paint", @public = false, teams = true },
                team_palette = new[] { new { team = 0, name = "Red", color = "#ff0000" }, new { team = 1, name = "Mud", color = "brown-ish" }, new { team = 2, name = "Void", color = (string)null } },
                members = new[] { new { profile = new { steam_id = Game.Id.ToString(), name = "Tester" }, host = true, team = 1 } },
            });
            // A chat message whose prefix colours are invalid: one is not a colour, one is a short
            // hex.
            MenuNav.Route("party_chat", new { steam_id = "76561190000000002", name = "Bob", text = "hi there", prefix = new { text = "ACE", colors = new[] { "nope", "#12" } } });
            Game.Until(() => Core.I.Ui.IsCurrent(room.Root.gameObject), 5, "the room screen");
            Game.ShowsSoon("[Paint]");
            // The last room's team buttons go at the end of a frame.
            Game.Frames(0.1f);
            string screen = Game.Screen();
            Assert.Contains("Teams  -  highest team ship value wins", screen);
            Assert.Contains("Tester", screen);
            Assert.Contains("[ACE] Bob  hi there", screen);
            var teams = room.Root.GetComponentsInChildren<Image>().Where(i => i.name.StartsWith("Team")).ToList();
            // The valid "#ff0000" is parsed to pure red.
            Assert.Equal(Color.red, teams.First(i => i.name == "Team0").color);
            // Teams with bad colours still get their buttons; the room is built whole.
            Assert.All(new[] { "Team1", "Team2" }, n => Assert.Contains(teams, i => i.name == n));
            var chat = room.Root.GetComponentsInChildren<TMPro.TMP_Text>().Where(t => t.text.Contains("[ACE]")).ToList();
            Assert.NotEmpty(chat);
            // An invalid colour must not leak into the chat text as a literal word.
            Assert.All(chat, t => Assert.DoesNotContain("nope", t.text));
        }
        finally
        {
            // Clears the room and resets the session, so the routed room does not carry over.
            room.Clear();
            Game.Fresh();
        }
    }
}
