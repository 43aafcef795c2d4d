/*
 * Drives the daily challenge page end to end against the in-process server and reads the rendered
 * screen text back. Each test pins the server's daily clock to its own UTC moment through OnDay. A
 * test may have a second peer play a whole run first, then opens the page through the menu. Runs
 * that would enter a match are cut off by a Harmony prefix on GameDirector.BeginMatch, so the
 * tests see the MatchSession handed to the director without hosting a ship. OnDay's finally
 * restores the clock, the local player's flag and the UI, and a distinct date per test keeps their
 * server records apart.
 */
using System;
using System.Linq;
using HarmonyLib;
using LCF.Game;
using LCF.Net;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LCF.Tests;

/// <summary>The daily challenge page, its reveal, boards, roll-over, run start and result.</summary>
public class DailyTests
{
    // Booted before any test method that names the server is compiled (it needs the plug-in's resolver).
    public DailyTests() => Game.Boot();

    /// <summary>
    /// The second peer's fixed id; its rows are expected on screen as "[BOB".
    /// </summary>
    const ulong BobId = 76561190000013001;
    /// <summary>
    /// Key of the local player in the server's Players table: the decimal text of Game.Id.
    /// </summary>
    static string Me => Game.Id.ToString();

    /// <summary>Runs the body on the server's daily clock set to <paramref name="at"/> (UTC); each test has its own day.</summary>
    static void OnDay(DateTime at, Action body)
    {
        // Reset comes first so nothing from the previous test survives into the frozen day.
        Game.Fresh();
        var now = at;
        // Every read of the daily clock returns this one moment until a test assigns DailyClock
        // again, as the roll-over test does.
        Game.Server.DailyClock = () => now;
        try { body(); }
        finally
        {
            // Restored in finally so a failed assertion cannot leave later tests on a frozen day.
            Game.Server.DailyClock = () => DateTime.UtcNow;
            lock (Game.Server.Sync) Game.Server.Players[Me].DailyDone = false;   // the badge a finished run earns
            // Clearing the match, the result panel and the profile popup returns the menu to a
            // neutral state for the next test.
            Core.I.Match = null; Core.I.Ui.DailyResult.Hide(); ProfileTests.ClosePopup();
        }
    }

    /// <summary>
    /// The day the server recorded from the client's daily_seen message, read under the same lock
    /// the other Players accesses in this file use.
    /// </summary>
    static string SeenDay() { lock (Game.Server.Sync) return Game.Server.Players[Me].SeenDay; }

    /// <summary>A whole daily run of a second player, as its plug-in would play it.</summary>
    static void PlayDaily(Peer p, long score)
    {
        // The order matters: the run must be acknowledged with daily_go and game_start before
        // finished is accepted, and waiting for daily_result ensures the score is on the boards
        // before the page is opened.
        p.Send(new { t = "daily_start" });
        p.Wait("daily_go");
        p.Wait("game_start");
        p.Send(new { t = "finished", score });
        p.Wait("daily_result");
    }

    static void OpenDaily(string day)
    {
        ProfileTests.Go("DAILY CHALLENGE");
        // The header uses two spaces between the word and the date, so the expected text must
        // match that exactly.
        Game.ShowsSoon("DAILY  " + day);
    }

    static int MoonsOnScreen()
    {
        string screen = Game.Screen();
        // Counts how many known moon names appear anywhere on screen, ignoring case: one once the
        // reel has settled, three or more while it spins.
        return Core.I.Net.Moons.Count(m => screen.IndexOf(m, StringComparison.OrdinalIgnoreCase) >= 0);
    }

    // ---- the in-game part belongs to another job: the run stops where the director would host it.
    static MatchSession _begun;
    /// <summary>
    /// Returning false makes Harmony skip the original BeginMatch, so no ship loads; the session is
    /// kept in _begun for the test to inspect.
    /// </summary>
    static bool StopAtBeginMatch(MatchSession m) { _begun = m; return false; }

    static void StoppingAtBeginMatch(Action body)
    {
        // A Harmony id of its own lets Unpatch remove only this prefix; the finally removes it
        // even when the body fails.
        var harmony = new Harmony("lcf.tests.daily");
        var target = AccessTools.Method(typeof(GameDirector), nameof(GameDirector.BeginMatch));
        harmony.Patch(target, prefix: new HarmonyMethod(typeof(DailyTests), nameof(StopAtBeginMatch)));
        // Cleared so the caller's wait on _begun only succeeds for this body's call.
        _begun = null;
        try { body(); }
        finally { harmony.Unpatch(target, HarmonyPatchType.Prefix, harmony.Id); }
    }

    [Fact]
    public void DailyPageShowsTheDayYourRunsAndTheBoardsWhoseRowsOpenProfiles() => OnDay(new DateTime(2031, 3, 4, 12, 0, 0), () =>
    {
        using var bob = new Peer("Bob", BobId);
        PlayDaily(bob, 1234);
        OpenDaily("2031-03-04");
        Game.ShowsSoon("ENDS IN");
        string s = Game.Screen();
        // At 12:00 UTC the day has twelve hours left, so the countdown reads 12:00:00, or 11:5x:xx
        // if a few seconds pass before the screen is read.
        Assert.Matches(@"ENDS IN  (12:00:00|11:5\d:\d\d)", s);
        // The local player has not played, so first run and best show "-" and runs 0; the one
        // player today is the second peer.
        Assert.Contains("YOUR FIRST RUN  -     BEST  -     RUNS  0     1 PLAYER TODAY", s);
        // Bob's run is on both boards: first play and best.
        Assert.Equal(2, s.Split('\n').Count(l => l.Contains("[BOB")));
        Assert.Contains("[$1,234]", s);
        Assert.Contains("[v81]", s);
        Assert.DoesNotContain("NO RUNS YET", s);

        // Clicking the name on a board row opens that player's profile popup with their rank for
        // the day.
        Game.Click("BOB");
        Game.ShowsSoon("[ View Full Profile ]");
        s = Game.Screen();
        Assert.Contains("Bob", s);
        Assert.Contains("#1 of 1 today", s);
    });

    [Fact]
    public void DailyFirstViewSpinsTheReelsThenSendsDailySeen() => OnDay(new DateTime(2031, 3, 5, 9, 0, 0), () =>
    {
        using var bob = new Peer("Bob", BobId);
        // The second peer asks the server for the day's settings so the test knows which seed and
        // banned tools to expect.
        bob.Send(new { t = "daily_info" });
        var settings = (JObject)bob.Wait("daily_info")["settings"];
        OpenDaily("2031-03-05");
        // The moon reel runs through many moons before it stops; the server has not heard of it yet.
        Game.Until(() => MoonsOnScreen() >= 3, 10, "the moon reel spinning");
        Assert.NotEqual("2031-03-05", SeenDay());
        Assert.DoesNotContain("SEED  " + settings["seed"], Game.Screen());
        // The roll has to finish before the client reports the day as seen, so this waits up to 20
        // s.
        Game.Until(() => SeenDay() == "2031-03-05", 20, "daily_seen at the end of the roll");
        string s = Game.Screen();
        Assert.Contains("SEED  " + settings["seed"], s);
        foreach (var tool in settings["banned"]!.Values<string>())
            Assert.Contains(Proto.ToolLabel(tool).ToUpperInvariant(), s);
    });

    [Fact]
    public void DailySettingsShowAtOnceWhenAlreadySeen() => OnDay(new DateTime(2031, 3, 6, 9, 0, 0), () =>
    {
        // Marking the day as seen beforehand makes the page skip the reel and show the settings at
        // once.
        lock (Game.Server.Sync) Game.Server.Players[Me].SeenDay = "2031-03-06";
        using var bob = new Peer("Bob", BobId);
        bob.Send(new { t = "daily_info" });
        var settings = (JObject)bob.Wait("daily_info")["settings"];
        OpenDaily("2031-03-06");
        string s = Game.Screen();
        Assert.Contains("SEED  " + settings["seed"], s);
        Assert.Contains(((string)settings["moon"]).ToUpperInvariant(), s);
        // No reel runs, so exactly one moon name is on screen.
        Assert.Equal(1, MoonsOnScreen());
        int events = ((JArray)settings["events"]).Count;
        // The label follows the count: 0 gives "NO EVENT", 1 gives "1 EVENT", 3 gives "3 EVENTS".
        Assert.Contains(events == 0 ? "NO EVENT" : events == 1 ? "1 EVENT" : events + " EVENTS", s);
        if (events == 0) Assert.Contains("NOTHING SPECIAL TODAY", s);
        // Banned tool cards are found by GameObject name, one card per banned tool.
        var cards = UnityEngine.Object.FindObjectsOfType<UnityEngine.UI.Image>().Where(i => i.name == "BannedTool").ToList();
        Assert.Equal(((JArray)settings["banned"]).Count, cards.Count);
        foreach (var tool in settings["banned"]!.Values<string>())
            Assert.Contains(Proto.ToolLabel(tool).ToUpperInvariant(), s);
        // Each card shows the tool's own picture (the cruiser is drawn) and names it on hover.
        foreach (var card in cards.Where(c => c.GetComponentsInChildren<UnityEngine.UI.Image>().All(i => !i.name.StartsWith("Cruiser"))))
            Assert.StartsWith("LCF tool ", card.GetComponentsInChildren<UnityEngine.UI.Image>().Single(i => i.name == "Icon").sprite.texture.name);
        // The hover tip is driven directly through its pointer handlers; the tooltip text must be
        // "BANNED: " followed by the card's ToolName label.
        var tip = cards[0].GetComponent<LCF.UI.HoverTip>();
        tip.OnPointerEnter(new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current));
        Game.ShowsSoon("BANNED: " + cards[0].GetComponentsInChildren<TMPro.TMP_Text>().Single(t => t.name == "ToolName").text);
        tip.OnPointerExit(new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current));
        // s was read before the hover, so this checks the empty-board line of a fresh day.
        Assert.Equal("NO RUNS YET. BE THE FIRST.", s.Split('\n').Select(l => l.Trim()).First(l => l.StartsWith("NO RUNS")));
    });

    [Fact]
    public void DailyRollsOverToTheNewDayWhichIsLockedForAMinute() => OnDay(new DateTime(2031, 3, 8, 23, 59, 58), () =>
    {
        OpenDaily("2031-03-08");
        Game.ShowsSoon("ENDS IN  00:00:0");
        // Jumping the clock to 00:00:30 of the next day triggers the roll-over; the first minute
        // of a day is locked.
        Game.Server.DailyClock = () => new DateTime(2031, 3, 9, 0, 0, 30);
        Game.ShowsSoon("A NEW CHALLENGE IS ON ITS WAY");
        Game.ShowsSoon("DAILY  2031-03-09");
        Game.ShowsSoon("NEW CHALLENGE OPENS AT 00:01 UTC");

        // A start attempt inside the locked minute only shows a notice; half a second later still
        // no match exists.
        ProfileTests.Go("START DAILY RUN");
        Game.ShowsSoon("The new daily challenge opens at 00:01 UTC.");
        Game.Frames(0.5f);
        Assert.Null(Core.I.Match);

        // At 00:01:05 the lock is over and 23:58:55 remain, so the countdown starts with "ENDS IN
        // 23:58:".
        Game.Server.DailyClock = () => new DateTime(2031, 3, 9, 0, 1, 5);
        Game.ShowsSoon("ENDS IN  23:58:");
    });

    [Fact]
    public void DailyRunStartsThenItsResultPanelContinuesToTheLobby() => OnDay(new DateTime(2031, 3, 7, 12, 0, 0), () => StoppingAtBeginMatch(() =>
    {
        OpenDaily("2031-03-07");
        ProfileTests.Go("START DAILY RUN");
        // The prefix records the session instead of hosting it, so the test waits for it here.
        Game.Until(() => _begun != null, 10, "the daily run reaching the director");
        var run = Core.I.Match;
        Assert.Same(run, _begun);
        Assert.Equal("daily", run.Kind);
        Assert.Equal(3, run.Lives);
        Assert.Equal("DAILY CHALLENGE", run.Settings.StartAlert);
        Game.ShowsSoon("Preparing ship...");
        Assert.Contains("SEED  " + run.Settings.Seed, Game.Screen());

        // The in-game part ends the run as the plug-in reports it.
        Core.I.Net.Send(new { t = "finished", score = 2500 });
        Game.ShowsSoon("FIRST RUN  -  #1 OF 1");
        string s = Game.Screen();
        Assert.Contains("$2,500", s);
        Assert.Contains("Your first run counts for the FIRST PLAY board.", s);
        Assert.Equal(MatchPhase.Over, run.Phase);

        Game.Click("Continue");
        Game.ShowsSoon("START DAILY RUN");
        Assert.False(Core.I.Ui.DailyResult.Visible);
    }));

    [Fact]
    public void DailyRunWithModsNotApprovedAsksFirstAndEndsUnlisted() => OnDay(new DateTime(2031, 3, 10, 12, 0, 0), () => StoppingAtBeginMatch(() =>
    {
        var net = Core.I.Net;
        try
        {
            // Removing the plug-in's id from the allowed list and reconnecting makes the login
            // come back with IntegrityOk false.
            lock (Game.Server.Sync) Game.Server.AllowedPlugins.Remove("mirilio.lcf");
            net.Reconnect();
            Game.Until(() => net.Ready && !net.IntegrityOk, 10, "a login with mods not approved");
            Core.I.Ui.DismissNotice();
            OpenDaily("2031-03-10");
            ProfileTests.Go("START DAILY RUN");
            // With mods not approved the start first asks for confirmation; no match exists until
            // "[OK]" is clicked.
            Game.ShowsSoon("UNLISTED DAILY RUN");
            Game.Frames(0.3f);
            Assert.Null(Core.I.Match);
            Game.Click("[OK]");
            Game.Until(() => _begun != null, 10, "the daily run reaching the director");

            net.Send(new { t = "finished", score = 900 });
            Game.ShowsSoon("FIRST RUN  -  UNLISTED");
            Assert.Contains("Your first attempt was used.", Game.Screen());
            Game.Click("Continue");
        }
        finally
        {
            // Restored and reconnected in finally, waiting for an approved login, so later tests
            // run with integrity intact.
            lock (Game.Server.Sync) Game.Server.AllowedPlugins.Add("mirilio.lcf");
            net.Reconnect();
            Game.Until(() => net.Ready && net.IntegrityOk, 10, "an approved login again");
        }
    }));
}
