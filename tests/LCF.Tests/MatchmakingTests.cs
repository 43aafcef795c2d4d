/*
 * End-to-end tests of the matchmaking client, run against an in-process server and scripted peers.
 * Each test starts from Game.Fresh, then drives the lobby, setup, match and result screens by
 * clicking, typing, and sending or injecting server messages. It then waits on what the screen
 * shows or what Game.Server holds. MatchmakingKit holds the shared steps: Route feeds a message
 * into the client's private handler, RankedDuel brings the player and a peer into a ranked match,
 * and Leave undoes what a test started. RankedDuel and Leave share two static snapshots, so every
 * test that opens a match ends with Leave in its finally block.
 */
using System;
using System.Linq;
using System.Reflection;
using LCF.Game;
using LCF.Net;
using Newtonsoft.Json.Linq;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace LCF.Tests;

/// <summary>What the matchmaking tests share: server messages routed as the client routes them, a ranked duel against a peer, and the way out.</summary>
static class MatchmakingKit
{
    /// <summary>
    /// The player's own id as text: the key under which Game.Server.Players holds this client, and
    /// the steam_id used in routed profiles.
    /// </summary>
    public static string Me => Game.Id.ToString();

    /// <summary>A message the server would send, handed to Core the way LcfClient hands every message on.</summary>
    public static void Route(object message)
    {
        // Anonymous objects become JObjects keyed by their property names, so "t" carries the
        // message type as it does on the wire.
        var m = JObject.FromObject(message);
        // OnMessage is a non-public instance field on LcfClient. Invoking the delegate read from
        // the live Core.I.Net skips the socket but reaches the same handlers. If no handler were
        // assigned, GetValue would return null and the call would throw.
        var field = typeof(LcfClient).GetField("OnMessage", BindingFlags.Instance | BindingFlags.NonPublic);
        ((Action<string, JObject>)field.GetValue(Core.I.Net))((string)m["t"], m);
        // One host-loop step lets the handlers' effects reach the UI, since several tests assert
        // right after Route without waiting.
        HostLoop.Step();
    }

    /// <summary>
    /// Builds a server-shaped profile. glicko is always tr plus 500, so the default tr of 1200
    /// gives 1700, and every profile claims 2 wins in 4 games.
    /// </summary>
    public static object Profile(string id, string name, double tr = 1200, string rank = "part_timer") =>
        new { steam_id = id, name, tr, glicko = tr + 500, rd = 80, rating_hidden = false, rank, games = 4, wins = 2 };

    /// <summary>Opens a 1v1 session the way the server's match_found does.</summary>
    public static void Found(string kind = "ranked", string opponent = "Olga") =>
        Route(new { t = "match_found", match_id = "m-" + Guid.NewGuid().ToString("N"), kind,
            you = Profile(Me, "Tester"), opponent = Profile("76561190000000299", opponent), delay_ms = 100 });

    /// <summary>
    /// The second bar is clicked only once the multiplayer header is on screen, so its click is not
    /// lost to the first page's slide.
    /// </summary>
    public static void OpenRankedPage()
    {
        Open("MULTIPLAYER", "> LCF // MULTIPLAYER");
        Open("RANKED MATCH", "> LCF // MULTIPLAYER / RANKED");
    }

    /// <summary>
    /// A page counts as open when its header followed by an underscore is on screen; for example,
    /// "&gt; LCF // MULTIPLAYER" is looked for as "&gt; LCF // MULTIPLAYER_".
    /// </summary>
    public static void Open(string bar, string header) =>
        ClickUntil(bar, () => Game.Screen().Contains(header + "_"), "page " + header);

    /// <summary>Clicks a lobby bar until it takes (a click during a page slide is ignored).</summary>
    public static void ClickUntil(string label, Func<bool> done, string what)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        // next starts at 0, so the first poll clicks at once. Each click moves next 0.3 s ahead,
        // so within the 10 s limit the label is clicked at most about every 0.3 s, roughly 33
        // times.
        double next = 0;
        Game.Until(() =>
        {
            // done is checked before clicking, so a bar whose click already took is never clicked
            // again.
            if (done()) return true;
            if (clock.Elapsed.TotalSeconds >= next) { Example.World.Click(label); next = clock.Elapsed.TotalSeconds + 0.3; }
            return false;
        }, 10, what);
    }

    /// <summary>Waits for the stand-in server to hold something about this player.</summary>
    public static void ServerSoon(Func<LCF.Server.Player, bool> holds, string what) =>
        Game.Until(() => { lock (Game.Server.Sync) return holds(Game.Server.Players[Me]); }, 10, what);

    /// <summary>The player and the peer both queue for ranked; each confirms the offer; the duel is found.</summary>
    public static void RankedDuel(Peer bob)
    {
        // Player records are read under Game.Server.Sync, like every other access to server state
        // in these tests.
        lock (Game.Server.Sync)
        {
            var me = Game.Server.Players[Me];
            // ??= keeps only the first snapshot, so a second duel before Leave cannot overwrite
            // the pre-test rating, ranked games, games and wins that Leave writes back.
            _record ??= (me.Tr, me.RankedGames, me.Games, me.Wins);
        }
        // The client's own profile is saved once in the same way, so rating updates that arrive
        // during the duel can be undone by Leave.
        _profile ??= Core.I.Net.Me;
        // The player queues first, and the test waits for the client's flag, so the player is
        // already in the queue when the peer joins it.
        Core.I.Net.Send(new { t = "queue_ranked_background" });
        Game.Until(() => Core.I.RankedQueued, 10, "the ranked queue");
        bob.Send(new { t = "queue_ranked_background" });
        var offer = bob.Wait("ranked_offer");
        // The peer confirms with the offer_id taken from its offer; the player's side of the
        // switch is left to the client.
        bob.Send(new { t = "ranked_switch_ready", offer_id = (string)offer["offer_id"] });
        bob.Wait("match_found");
        // The peer seeing match_found is not enough: the wait goes on until the client has built
        // its own Match with kind "ranked".
        Game.Until(() => Core.I.Match?.Kind == "ranked", 10, "the ranked match");
    }

    /// <summary>
    /// The player's rating, ranked game count, games and wins from before the first duel; null when
    /// nothing needs restoring.
    /// </summary>
    static (double Tr, int Ranked, long Games, long Wins)? _record;
    /// <summary>
    /// The client's profile from before the first duel; null when nothing needs restoring.
    /// </summary>
    static Profile _profile;

    /// <summary>
    /// Ends whatever the player and the peers are in, on the server (every side forfeits, so no
    /// setup step or result arrives later) and in the client; rated duels leave no record behind.
    /// </summary>
    public static void Leave(params Peer[] peers)
    {
        // Core.I is read once, so every reset below acts on the same instance.
        var core = Core.I;
        foreach (var peer in peers) peer.Send(new { t = "forfeit" });
        // Both forfeit and cancel_ranked are sent whatever state the player is in, because each
        // covers one way the server can still hold the player: a match or the ranked queue.
        core.Net.Send(new { t = "forfeit" });
        core.Net.Send(new { t = "cancel_ranked" });
        // The ids of every side, used to find any server match that is still unfinished.
        var ids = peers.Select(x => x.SteamId).Concat(new[] { Me }).ToList();
        // Waits up to 10 s until the player is out of the ranked queue and no match that is not
        // Over lists any of these ids among its entries.
        Game.Until(() =>
        {
            lock (Game.Server.Sync)
                return !Game.Server.Players[Me].RankedQueued
                    && !Game.Server.Matches.Values.Any(m => !m.Over && m.Entries.Any(e => ids.Contains(e.P.SteamId)));
        }, 10, "the server to let go");
        // Half a second of frames lets messages sent by the server on the way out reach the client
        // before it is reset.
        Game.Frames(0.5f);
        lock (Game.Server.Sync)
        {
            // Every peer id and every fake profile id in these tests begins with this prefix, so
            // their server ratings return to 1000 TR with no games. The player's own record is
            // then written back from the snapshot.
            foreach (var x in Game.Server.Players.Values.Where(x => x.SteamId.StartsWith("765611900000002")))
            { x.Tr = 1000; x.RankedGames = 0; x.Games = x.Wins = 0; }
            if (_record is { } r)
            {
                var me = Game.Server.Players[Me];
                (me.Tr, me.RankedGames, me.Games, me.Wins) = r;
            }
            // Cleared, so the next RankedDuel takes a new snapshot.
            _record = null;
        }
        // Restores the client's profile and tells the UI, which draws rating and record from it.
        if (_profile != null) { core.Net.Me = _profile; _profile = null; core.Ui.OnProfileChanged(); }
        // A chat field that kept the focus would swallow the lobby's Escape.
        UnityEngine.EventSystems.EventSystem.current?.SetSelectedGameObject(null);
        // Drops a party result that is still waiting to be shown, together with its team palette,
        // so it cannot open in the next test.
        core.Ui.PartyResult.Pending = null; core.Ui.PartyResult.PendingTeamPalette = null;
        core.Match = null;
        // Also when not yet in game: a host routine still waiting would set HostedMatch later.
        typeof(GameDirector).GetMethod("Cleanup", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(core.Director, null);
        // Panels are closed last, after the match and the director's state are gone.
        core.Ui.CloseAll();
    }
}

/// <summary>
/// Tests for the ranked lobby page, the queue banner and the ranked offer switch, each run from a
/// fresh game.
/// </summary>
public class MatchmakingRankedTests
{
    // Booted before any test method that names the server or a peer is compiled.
    public MatchmakingRankedTests() => Game.Boot();

    [Fact]
    public void RankedPageShowsRatingRecordQueueAndVersion()
    {
        Game.Fresh();
        var gnm = GameNetworkManager.Instance;
        // The profile is saved so the finally block can restore it after the routed player_profile
        // replaces it.
        var was = Core.I.Net.Me;
        try
        {
            MatchmakingKit.OpenRankedPage();
            // The server refreshes the player's own profile.
            MatchmakingKit.Route(new { t = "player_profile", updated = true, profile = new { steam_id = MatchmakingKit.Me, name = "Tester",
                tr = 1234.4, glicko = 1734, rd = 61, rating_hidden = false, rank = "employee", games = 20, wins = 7, position = 3 } });
            // A tr of 1234.4 is shown rounded and with a thousands separator, as "1,234TR".
            Game.ShowsSoon("1,234TR");
            // 7 wins in 20 games gives 35.00%, and the rd of 61 follows glicko 1734 after the ±
            // sign.
            Game.ShowsSoon("GLICKO: 1734±61  -  GAMES WON: 7 / 20 (35.00%)");
            // position 3 is shown as №3.
            Game.ShowsSoon("№3");
            Game.ShowsSoon("IN QUEUE");
            Game.ShowsSoon("LETHAL COMPANY v81 ONLY");
            // A lower game version number makes the page show the refusal. The finally block sets
            // it back to 81 so later tests can still queue.
            gnm.gameVersionNum = 73;
            Game.ShowsSoon("RANKED NEEDS LETHAL COMPANY v81  -  YOU ARE ON v73");
        }
        finally { gnm.gameVersionNum = 81; Core.I.Net.Me = was; Core.I.Ui.OnProfileChanged(); }
    }

    [Fact]
    public void MatchmakingBannerCountsAndCancels()
    {
        Game.Fresh();
        try
        {
            MatchmakingKit.OpenRankedPage();
            // Clicked until the client marks itself queued, because a click during a page slide is
            // lost.
            MatchmakingKit.ClickUntil("ENTER MATCHMAKING", () => Core.I.RankedQueued, "the ranked queue");
            // Seeing 0s and then 2s proves the banner's timer counts up.
            Game.ShowsSoon("RANKED SEARCH · 0s");
            Game.ShowsSoon("RANKED SEARCH · 2s");
            // The server side is checked before the cancel, so the cancel is then seen to reach
            // it.
            MatchmakingKit.ServerSoon(p => p.RankedQueued, "queued on the server");
            Game.Click("CANCEL");
            Game.Until(() => !Game.Screen().Contains("RANKED SEARCH"), 5, "the banner to go");
            MatchmakingKit.ServerSoon(p => !p.RankedQueued, "out of the server's queue");
            Assert.False(Core.I.RankedQueued);

            // The server drops the queue by itself.
            MatchmakingKit.ClickUntil("ENTER MATCHMAKING", () => Core.I.RankedQueued, "the ranked queue");
            Game.ShowsSoon("RANKED SEARCH");
            // ranked_queue_left is routed straight into the client, not through the server; the
            // cancel_ranked that Leave sends clears the server side.
            MatchmakingKit.Route(new { t = "ranked_queue_left" });
            Assert.False(Core.I.RankedQueued);
            Assert.DoesNotContain("RANKED SEARCH", Game.Screen());
        }
        finally { MatchmakingKit.Leave(); }
    }

    [Fact]
    public void RankedOfferLeavesTheRoomAndFindsTheMatch()
    {
        Game.Fresh();
        using var bob = new Peer("Bob", 76561190000000211);
        try
        {
            // The player opens a private party first, so the ranked switch has a room to leave.
            Core.I.Net.Send(new { t = "create_party", options = new { name = "Waiting room", @public = false } });
            Game.Until(() => Core.I.Ui.Room.InRoom, 10, "the room");
            MatchmakingKit.RankedDuel(bob);
            // ranked_activity_left took the player out of the room before the switch was confirmed.
            lock (Game.Server.Sync) Assert.Null(Game.Server.Players[MatchmakingKit.Me].Room);
            Assert.False(Core.I.Ui.Room.InRoom);
            // Once the match exists, the client is neither queued nor switching.
            Assert.False(Core.I.RankedQueued || Core.I.RankedSwitching);
            Game.ShowsSoon("RANKED MATCH FOUND");
            Game.ShowsSoon("BOB");
        }
        finally { MatchmakingKit.Leave(bob); }
    }

    [Fact]
    public void RankedOfferThatCannotLeaveCancelsTheSearch()
    {
        Game.Fresh();
        using var bob = new Peer("Bob", 76561190000000212);
        // The current NetworkManager singleton is kept, to be put back in the finally block.
        var before = NetworkManager.Singleton;
        // A new NetworkManager on its own GameObject is made the singleton and marked as
        // listening, which keeps the client from leaving its session.
        var net = new GameObject("BusyNetwork").AddComponent<NetworkManager>();
        try
        {
            // A network session that does not shut down keeps the player from leaving.
            NetworkManager.Singleton = net;
            net.IsListening = true;
            Core.I.Net.Send(new { t = "queue_ranked_background" });
            Game.Until(() => Core.I.RankedQueued, 10, "the ranked queue");
            bob.Send(new { t = "queue_ranked_background" });
            bob.Wait("ranked_offer");
            // The peer's queue entry brings the offer, which sets the client switching; the busy
            // session then holds the switch open.
            Game.Until(() => Core.I.RankedSwitching, 10, "the switch");
            Game.ShowsSoon("SWITCHING");
            // While switching, room messages are ignored.
            MatchmakingKit.Route(new { t = "party_left", reason = "Frozen out" });
            Game.Frames(0.5f);
            // The reason text staying off screen shows that the party_left message was dropped.
            Assert.DoesNotContain("Frozen out", Game.Screen());
            // Seconds pass until the switch gives up (80 s); the toast shows for about four of them.
            for (int i = 0; i < 85 && !Game.Screen().Contains("Could not leave the current game"); i++) HostLoop.Step(1f);
            Game.ShowsSoon("Could not leave the current game");
            // Giving up clears both client flags and, as the next wait checks, takes the player
            // out of the server's queue.
            Assert.False(Core.I.RankedQueued || Core.I.RankedSwitching);
            MatchmakingKit.ServerSoon(p => !p.RankedQueued, "out of the server's queue");
        }
        finally { UnityEngine.Object.Destroy(net.gameObject); HostLoop.Step(); NetworkManager.Singleton = before; MatchmakingKit.Leave(bob); }
    }
}

/// <summary>
/// Tests for the quick play refusal, the private room waiting screen and the first versus screen.
/// </summary>
public class MatchmakingQuickTests
{
    // Booted before any test method that names the server or a peer is compiled.
    public MatchmakingQuickTests() => Game.Boot();

    [Fact]
    public void QuickPlayIsRefusedOnOtherVersions()
    {
        Game.Fresh();
        var gnm = GameNetworkManager.Instance;
        try
        {
            MatchmakingKit.Open("MULTIPLAYER", "> LCF // MULTIPLAYER");
            gnm.gameVersionNum = 73;
            // The version is lowered only after the multiplayer page is open. The bar is clicked
            // until the refusal text shows, and the player must not end up in a room.
            MatchmakingKit.ClickUntil("QUICK PLAY", () => Game.Screen().Contains("Quickplay is available on Lethal Company v81 only."), "the refusal");
            Assert.False(Core.I.Ui.Room.InRoom);
        }
        finally { gnm.gameVersionNum = 81; }
    }

    [Fact]
    public void WaitingScreenShowsTheCodeAndCancels()
    {
        Game.Fresh();
        Core.I.Net.Send(new { t = "create_room", kind = "private", options = new { } });
        Game.ShowsSoon("PRIVATE ROOM  -  SHARE THIS CODE");
        string code;
        // The room code is read from the server under its lock and then expected on screen.
        lock (Game.Server.Sync) code = Game.Server.Players[MatchmakingKit.Me].Room.Code;
        Game.ShowsSoon(code);
        Game.ShowsSoon("Elapsed");
        Game.Click("[Cancel]");
        // The lobby counts as back when the daily challenge bar has a button.
        Game.Until(() => World_ButtonsVisible("DAILY CHALLENGE"), 10, "the lobby");
        // Cancelling the waiting screen removes the room on the server too, not only the panel.
        lock (Game.Server.Sync) Assert.False(Game.Server.Rooms.ContainsKey(code));

        // A queued message with kind "quick" is routed into the client alone, which is enough to
        // open the quick play search screen.
        MatchmakingKit.Route(new { t = "queued", kind = "quick" });
        Game.ShowsSoon("SEARCHING QUICK PLAY");
        Game.ShowsSoon("ANY OPPONENT  -  UNRATED");
        Game.Click("[Cancel]");
        Game.Until(() => World_ButtonsVisible("DAILY CHALLENGE"), 10, "the lobby");
    }

    /// <summary>
    /// True when at least one button with this label is on screen. MatchmakingResultTests uses it
    /// as well.
    /// </summary>
    internal static bool World_ButtonsVisible(string label) => Example.World.Buttons(label).Any();

    [Fact]
    public void MatchFoundShowsTheVersusWithProfilePeekAndACancelReturnsToTheLobby()
    {
        Game.Fresh();
        // The peer is not in a using block, because the test disposes it midway to make it leave.
        var bob = new Peer("Bob", 76561190000000213);
        try
        {
            Core.I.Net.Send(new { t = "create_room", kind = "private", options = new { } });
            Game.ShowsSoon("SHARE THIS CODE");
            string code;
            lock (Game.Server.Sync) code = Game.Server.Players[MatchmakingKit.Me].Room.Code;
            // The peer joins by the player's code, which fills the private room and brings up the
            // match found screen.
            bob.Send(new { t = "join_room", code });
            Game.ShowsSoon("PRIVATE MATCH FOUND");
            Game.ShowsSoon("VS");
            // Clicking the opponent's name opens the profile peek; Escape then closes it.
            Game.Click("Bob");
            Game.ShowsSoon("View Full Profile");
            Assert.True(Core.I.Ui.VersusOpen);
            Game.Key("Escape");
            Assert.DoesNotContain("View Full Profile", Game.Screen());
            // The opponent leaves before the setup is over: the match is called off.
            bob.Dispose();
            Game.ShowsSoon("Match cancelled: Bob left.");
            Assert.Null(Core.I.Match);
            Game.Until(() => World_ButtonsVisible("DAILY CHALLENGE"), 10, "the lobby");
        }
        finally { bob.Dispose(); MatchmakingKit.Leave(); }
    }
}

/// <summary>
/// Tests for duel, party, spectator and team setups, from moon choice and tool bans through to
/// loading.
/// </summary>
public class MatchmakingSetupTests
{
    // Booted before any test method that names the server or a peer is compiled.
    public MatchmakingSetupTests() => Game.Boot();

    [Fact]
    public void DuelSetupVotesBansEventChatThenLoads()
    {
        Game.Fresh();
        using var bob = new Peer("Bob", 76561190000000214);
        // Both server settings are saved and restored in the finally block, because every test
        // shares Game.Server.
        double scale = Game.Server.TimeScale, chance = Game.Server.EventChance;
        Game.Server.TimeScale = 0.3;
        // EventChance is set to 1 so the setup's event is expected to fire, which the wait for
        // "EVENT TRIGGERED!" below relies on.
        Game.Server.EventChance = 1;
        try
        {
            MatchmakingKit.RankedDuel(bob);
            Game.ShowsSoon("LCF  //  Game setting");
            Game.ShowsSoon("MOON ROLL");
            // Both reroll: a new moon with one reroll fewer.
            Game.Click("[Reroll (2)]");
            // The own line, or the server's status that follows it at once.
            Game.Until(() => Game.Screen() is var s && (s.Contains("You voted REROLL") || s.Contains("You: REROLL")), 10, "the own reroll vote");
            // The peer's reroll completes the pair of votes, so the button drops from 2 rerolls
            // left to 1.
            bob.Send(new { t = "vote_moon", reroll = true });
            Game.ShowsSoon("[Reroll (1)]");
            Game.Click("[Accept]");
            // After the player accepts, the status shows the opponent still deciding until the
            // peer's vote arrives.
            Game.ShowsSoon("You: ACCEPT     Opponent: deciding...");
            bob.Send(new { t = "vote_moon", reroll = false });
            // With both votes to accept, the moon locks in.
            Game.ShowsSoon("LOCKED IN");

            // Tool bans: ranked protects the essentials.
            Game.ShowsSoon("Essential Tool Protection");
            // The shovel is listed but has no button, because ranked turns on essential tool
            // protection.
            Assert.Contains("SHOVEL", Game.Screen());
            Assert.Empty(Example.World.Buttons("SHOVEL"));
            // The first click arms a ban and the second locks it, as the prompt in between says.
            Game.Click("JETPACK");
            Game.ShowsSoon("CLICK AGAIN TO LOCK");
            Game.Click("JETPACK");
            Game.ShowsSoon("Locked in: JETPACK");
            // The peer bans by tool id; "ladder" is shown as EXTENSION LADDER.
            bob.Send(new { t = "ban_tool", tool = "ladder" });
            Game.ShowsSoon("You: JETPACK     Opponent: EXTENSION LADDER");

            // Setup chat both ways.
            Game.ShowsSoon("EVENT TRIGGERED!", 20);
            // Example.World.Type must report that it typed into the setup chat, and the peer
            // receives the text as opponent_chat.
            Assert.True(Example.World.Type("gl hf"));
            Assert.Equal("gl hf", (string)bob.Wait("opponent_chat")["text"]);
            bob.Send(new { t = "chat", text = "you too" });
            Game.ShowsSoon("you too");

            // The start closes the setup into the loading screen and the director hosts.
            Game.Until(() => Core.I.Match.Phase == MatchPhase.Loading && GameDirector.HostedMatch, 20, "the match to begin");
            // The locked-in ban reaches the match settings as the lower-case tool id.
            Assert.Contains("jetpack", Core.I.Match.Settings.Banned);
            Game.ShowsSoon("SEED");
            Game.ShowsSoon("Starting private game...");
        }
        finally
        {
            Game.Server.TimeScale = scale; Game.Server.EventChance = chance;
            MatchmakingKit.Leave(bob);
        }
    }

    [Fact]
    public void PartySetupMoonChoiceSecretBansFixedEventThenStarts()
    {
        Game.Fresh();
        using var bob = new Peer("Bob", 76561190000000215);
        // Only TimeScale is changed here; EventChance is left alone, because this room fixes its
        // own event.
        double scale = Game.Server.TimeScale;
        Game.Server.TimeScale = 1.0;   // the tie spin must end before the bans open, and a slow machine still gets to vote
        try
        {
            // The peer hosts a party with a moon chosen by vote, one ban each, secret bans, no
            // tool protection and a fixed event.
            bob.Send(new { t = "create_party", options = new { name = "Bob's room", @public = false, moon = "vote",
                ban_count = 1, secret_vote = true, essential_tool_protection = false, @event = "hardcore" } });
            var state = bob.Wait("party_state");
            // The player joins by the code from the peer's party_state.
            Core.I.Net.Send(new { t = "join_room", code = (string)state["code"] });
            Game.Until(() => Core.I.Ui.Room.InRoom, 10, "the room");
            bob.Send(new { t = "party_start" });
            Game.ShowsSoon("CUSTOM MATCH");
            Game.ShowsSoon("Players will vote for a moon.");
            // The room's chat runs on in the setup.
            bob.Send(new { t = "chat", text = "may the best moon win" });
            Game.ShowsSoon("may the best moon win");

            Game.ShowsSoon("Pick one moon");
            // The player's vote for Vow and the peer's for Titan make one vote each, which is the
            // tie.
            Game.Click("VOW");
            Game.Until(() => Game.Screen() is var s && (s.Contains("You voted VOW") || s.Contains("VOW: 1")), 10, "the own moon vote");
            bob.Send(new { t = "choose_moon", moon = "Titan" });
            // After the tie spin the moon locks in, so the moon checked at the end may be either
            // of the two.
            Game.ShowsSoon("TIE!");
            Game.ShowsSoon("LOCKED IN", 20);

            Game.ShowsSoon("SECRET VOTE");
            Game.Click("JETPACK");
            Game.Click("JETPACK");
            // One of the two players has locked in.
            Game.ShowsSoon("Locked in: 1/2");
            // A secret vote shows who has locked in, not what.
            string picks = Game.Screen();
            Assert.True(picks.Contains("YOU: LOCKED") && picks.Contains("Bob: choosing..."), picks);
            Assert.DoesNotContain("JETPACK  LOCKED", Game.Screen());
            // The peer bans the same tool; once both picks are in, they are revealed.
            bob.Send(new { t = "ban_tool", tool = "jetpack" });
            // The reveal names every pick.
            Game.ShowsSoon("JETPACK  LOCKED");
            Game.ShowsSoon("EVENT SET BY THE ROOM HOST", 20);

            Game.Until(() => Core.I.Match?.Phase == MatchPhase.Loading && GameDirector.HostedMatch, 20, "the party to begin");
            // Both players banned jetpack, and the settings hold it exactly once.
            Assert.Equal(new[] { "jetpack" }, Core.I.Match.Settings.Banned);
            Assert.Contains(Core.I.Match.Settings.Moon, new[] { "Vow", "Titan" });
        }
        finally { MatchmakingKit.Leave(bob); Game.Server.TimeScale = scale; Core.I.Net.Send(new { t = "leave" }); Game.Frames(0.3f); }
    }

    [Fact]
    public void SpectatorWatchesTheSetup()
    {
        // This test checks that a spectator sees the setup without voting controls.
        Game.Fresh();
        using var bob = new Peer("Bob", 76561190000000218);
        double scale = Game.Server.TimeScale;
        Game.Server.TimeScale = 0.3;
        try
        {
            bob.Send(new { t = "create_party", options = new { name = "Watch me", @public = false } });
            var state = bob.Wait("party_state");
            Core.I.Net.Send(new { t = "join_room", code = (string)state["code"] });
            Game.Until(() => Core.I.Ui.Room.InRoom, 10, "the room");
            // The role button switches the player to spectator. The server wait confirms the
            // player's own member entry is marked Spectator before the start.
            Game.Click("[Role: Player]");
            MatchmakingKit.ServerSoon(p => p.Room.Members.Any(x => x.P == p && x.Spectator), "the spectator role");
            bob.Send(new { t = "party_start" });
            Game.ShowsSoon("WATCHING SETUP");
            Assert.True(Core.I.Match.IsSpectator);
            Game.ShowsSoon("Watching the players vote on the reroll.");
            // A spectator gets no Accept button.
            Assert.Empty(Example.World.Buttons("[Accept]"));
        }
        finally { MatchmakingKit.Leave(bob); Game.Server.TimeScale = scale; Core.I.Net.Send(new { t = "leave" }); Game.Frames(0.3f); }
    }

    [Fact]
    public void TeamVersusShowsCaptainsAndMembersWaitForTheirCaptain()
    {
        Game.Fresh();
        using var bob = new Peer("Bob", 76561190000000219);
        using var carol = new Peer("Carol", 76561190000000220);
        double scale = Game.Server.TimeScale;
        Game.Server.TimeScale = 0.3;
        try
        {
            // A team party with one ban per side.
            bob.Send(new { t = "create_party", options = new { name = "Teams", @public = false, teams = true, ban_count = 1 } });
            string code = (string)bob.Wait("party_state")["code"];
            Core.I.Net.Send(new { t = "join_room", code });
            carol.Send(new { t = "join_room", code });
            Game.Until(() => Core.I.Ui.Room.InRoom, 10, "the room");
            // The peers pick teams first, and the 0.2 s pause lets their picks land, so the player
            // joins team 0 after the peer. The asserts below expect the player not to be captain.
            bob.Send(new { t = "party_pick_team", team = 0 });
            carol.Send(new { t = "party_pick_team", team = 1 });
            Game.Frames(0.2f);
            Core.I.Net.Send(new { t = "party_pick_team", team = 0 });
            // Waits until all three members have a team.
            MatchmakingKit.ServerSoon(p => p.Room.Members.Count(x => x.Team != null) == 3, "three players in teams");
            bob.Send(new { t = "party_start" });

            Game.ShowsSoon("CUSTOM MATCH");
            Game.ShowsSoon("CAPTAIN");
            Assert.True(Core.I.Match.TeamMode);
            Assert.False(Core.I.Match.IsCaptain);
            // Only the captains vote; the member watches.
            Game.ShowsSoon("Team captains vote on the reroll.", 20);
            // Each captain accepts the moon; the member has no vote to send.
            foreach (var captain in new[] { bob, carol }) captain.Send(new { t = "vote_moon", reroll = false });
            Game.ShowsSoon("Essential Tool Protection", 20);
            // The member sees neither tool ban buttons nor a no-ban button.
            Assert.Empty(Example.World.Buttons("JETPACK"));
            Assert.Empty(Example.World.Buttons("[No ban]"));
            // A null tool is each captain's choice of no ban.
            foreach (var captain in new[] { bob, carol }) captain.Send(new { t = "ban_tool", tool = (string)null });
            // The member waits for the captain to open the ship, so the director has not hosted.
            Game.ShowsSoon("Waiting for your captain to open the ship...", 20);
            Assert.False(GameDirector.HostedMatch);
        }
        finally { MatchmakingKit.Leave(bob, carol); Game.Server.TimeScale = scale; Core.I.Net.Send(new { t = "leave" }); Game.Frames(0.3f); }
    }
}

/// <summary>
/// Tests for in-match news, result screens, waiting for a result, and rematches.
/// </summary>
public class MatchmakingResultTests
{
    // Booted before any test method that names the server or a peer is compiled.
    public MatchmakingResultTests() => Game.Boot();

    [Fact]
    public void OpponentAndPartyNewsShowWhileTheMatchRuns()
    {
        Game.Fresh();
        try
        {
            MatchmakingKit.Found();
            var m = Core.I.Match;
            // Lives is set to 2 on the client, so the opponent's 2 deaths below use them all up
            // and the out-of-lives line shows.
            m.Lives = 2;
            // The routed value is stored as OppScore.
            MatchmakingKit.Route(new { t = "opponent_score", value = 420 });
            Assert.Equal(420, m.OppScore);
            MatchmakingKit.Route(new { t = "opponent_death", deaths = 2, cause = "mauled" });
            Game.ShowsSoon("OLGA DIED");
            Game.ShowsSoon("OUT OF LIVES  -  leave the moon alive to win");
            MatchmakingKit.Route(new { t = "opponent_finished", score = 900 });
            Game.ShowsSoon("OLGA LEFT THE MOON");
            Game.ShowsSoon("Final: $900");
            // A disconnect is shown with a 90 s window to come back.
            MatchmakingKit.Route(new { t = "opponent_connection", connected = false });
            Game.ShowsSoon("Opponent disconnected (90s to come back).");
            // death_ack sets the player's own death count from deaths.
            MatchmakingKit.Route(new { t = "death_ack", deaths = 1, eliminated = false });
            Assert.Equal(1, m.MyDeaths);

            // A party run: live scores and another player's death.
            MatchmakingKit.Route(new { t = "party_setup", match_id = "p1", kind = "custom", lives = 3, versus_ms = 0,
                players = new[] { MatchmakingKit.Profile(MatchmakingKit.Me, "Tester"), MatchmakingKit.Profile("76561190000000298", "Pia"), MatchmakingKit.Profile("76561190000000297", "Quinn") } });
            // party_setup replaced the duel with a three-player party. This score update names
            // only one player, so Scores holds that single entry.
            MatchmakingKit.Route(new { t = "party_scores", players = new[] { new { steam_id = "76561190000000298", name = "Pia", score = 77, deaths = 1 } } });
            Assert.Equal(77, Core.I.Match.Scores.Single().Score);
            // One death against lives of 3 is shown as Deaths 1/3.
            MatchmakingKit.Route(new { t = "party_death", steam_id = "76561190000000298", name = "Pia", @out = false, cause = "mauled", deaths = 1, lives = 3 });
            Game.ShowsSoon("PIA DIED");
            Game.ShowsSoon("Deaths 1/3");
        }
        finally { MatchmakingKit.Leave(); }
    }

    [Fact]
    public void ResultScreenCountsScoresPerfectBonusAndTheRatingWalk()
    {
        Game.Fresh();
        try
        {
            MatchmakingKit.Found();
            // The rating block moves TR from 1140 to 1165, so the walk ends at 1165.00 TR with
            // +25.00, and part_timer to employee shows RANK UP!. The score of 1100 with a perfect
            // bonus of 100 is expected as $1,000 alongside PERFECT!.
            MatchmakingKit.Route(new { t = "match_result", result = "win", reason = "score", your_score = 1100, opponent_score = 800,
                your_deaths = 0, opponent_deaths = 1, your_perfect = 100, opponent_perfect = 0,
                rating = new { tr_before = 1140, tr_after = 1165, glicko_before = 1640, glicko_after = 1665, rd_after = 70,
                    rank_before = "part_timer", rank_after = "employee", rating_hidden_before = false, rating_hidden_after = false } });
            Game.ShowsSoon("VICTORY");
            // The reason "score" is shown as the highest ship value rule.
            Game.ShowsSoon("Highest ship value wins");
            Game.ShowsSoon("PERFECT!");
            Game.ShowsSoon("$1,000");
            Game.ShowsSoon("RANK UP!");
            Game.ShowsSoon("1165.00 TR");
            Game.ShowsSoon("+25.00");
            Game.ShowsSoon("Glicko 1665 ±70");
            // Continue returns to the lobby and clears the current match.
            Game.Click("[Continue]");
            Game.Until(() => QuickTestsButtons("DAILY CHALLENGE"), 10, "the lobby");
            Assert.Null(Core.I.Match);

            // A private match: its result carries no rating block and is shown as unranked.
            MatchmakingKit.Found("private");
            MatchmakingKit.Route(new { t = "match_result", result = "loss", reason = "eliminated", your_score = 0, opponent_score = 300,
                your_deaths = 3, opponent_deaths = 0, your_perfect = 0, opponent_perfect = 0 });
            Game.ShowsSoon("DEFEAT");
            // The reason "eliminated" reads as having run out of lives.
            Game.ShowsSoon("You ran out of lives");
            Game.ShowsSoon("Unranked match - rating unchanged");

            // A result for a match already left only tells.
            Core.I.Match = null;
            Core.I.Ui.CloseAll();
            // With no match and no panel open, the result is only noted as the last match.
            MatchmakingKit.Route(new { t = "match_result", result = "loss", reason = "forfeit", your_score = 0, opponent_score = 0 });
            Game.ShowsSoon("Your last match: LOSS (forfeit)");
        }
        finally { MatchmakingKit.Leave(); }
    }

    [Fact]
    public void WaitingForTheResultThenTheResultArrives()
    {
        Game.Fresh();
        try
        {
            MatchmakingKit.Found("private");
            // The client is made to look finished with a score of 640, so leaving to the menu
            // shows the wait screen with that score.
            Core.I.Match.Phase = MatchPhase.Finished;
            Core.I.Match.MyScore = 640;
            Core.I.Director.LeaveToMenu();
            Game.ShowsSoon("WAITING FOR OPPONENT TO FINISH");
            Game.ShowsSoon("$640");
            // A duel's wait screen offers no Cancel.
            Assert.Empty(Example.World.Buttons("[Cancel]"));
            MatchmakingKit.Route(new { t = "match_result", result = "draw", reason = "timeout", your_score = 640, opponent_score = 640,
                your_deaths = 0, opponent_deaths = 0, your_perfect = 0, opponent_perfect = 0 });
            // A draw with reason "timeout" is shown as the time limit rule.
            Game.ShowsSoon("DRAW");
            Game.ShowsSoon("Time limit reached");

            // A party run: the wait can be left, and the late result of that run is dropped.
            Core.I.Match = null;
            Core.I.Ui.CloseAll();
            // A party run with its own match_id, so the late party_result below can be matched to
            // it.
            MatchmakingKit.Route(new { t = "party_setup", match_id = "p-left", kind = "custom", lives = 3, versus_ms = 0,
                players = new[] { MatchmakingKit.Profile(MatchmakingKit.Me, "Tester"), MatchmakingKit.Profile("76561190000000298", "Pia"), MatchmakingKit.Profile("76561190000000297", "Quinn") } });
            Core.I.Match.Phase = MatchPhase.Finished;
            Core.I.Director.LeaveToMenu();
            Game.ShowsSoon("WAITING FOR THE OTHER PLAYERS");
            // Back to room clears the match without waiting for the result.
            Game.Click("[Back to room]");
            Assert.Null(Core.I.Match);
            // The result for the run already left, "p-left", is not kept as pending.
            MatchmakingKit.Route(new { t = "party_result", match_id = "p-left", standings = new[] { new { place = 1, steam_id = "76561190000000298", name = "Pia", score = 5 } } });
            Assert.Null(Core.I.Ui.PartyResult.Pending);
        }
        finally { MatchmakingKit.Leave(); }
    }

    /// <summary>
    /// Delegates to the quick tests' button helper.
    /// </summary>
    static bool QuickTestsButtons(string label) => MatchmakingQuickTests.World_ButtonsVisible(label);

    [Fact]
    public void AfterADuelBothChatAndAgreeToARematch()
    {
        Game.Fresh();
        using var bob = new Peer("Bob", 76561190000000216);
        try
        {
            MatchmakingKit.RankedDuel(bob);
            // The first match's id, kept to tell the rematch apart from it.
            string first = Core.I.Match.MatchId;
            // Forfeiting from the client ends the duel as the player's loss.
            Core.I.Net.Send(new { t = "forfeit" });
            Game.ShowsSoon("DEFEAT");
            Game.ShowsSoon("You forfeited");
            Game.Click("[Rematch]");
            Game.ShowsSoon("[Waiting for Bob...]");
            // The peer is told that its opponent asked for a rematch.
            Assert.True((bool)bob.Wait("rematch_status")["opponent"]);

            bob.Send(new { t = "chat", text = "again?" });
            Game.ShowsSoon("again?");
            Assert.True(Example.World.Type("sure"));
            Assert.Equal("sure", (string)bob.Wait("opponent_chat")["text"]);

            // The peer agreeing starts a new match whose id differs from the first one.
            bob.Send(new { t = "rematch", on = true });
            Game.Until(() => Core.I.Match != null && Core.I.Match.MatchId != first, 10, "the rematch");
            Game.ShowsSoon("RANKED MATCH FOUND");
        }
        finally { MatchmakingKit.Leave(bob); }
    }
}

/// <summary>
/// A test for the party result ceremony: standings, the perfect stamp, chat, and the return to the
/// room.
/// </summary>
public class MatchmakingPartyResultTests
{
    // Booted before any test method that names the server or a peer is compiled.
    public MatchmakingPartyResultTests() => Game.Boot();

    [Fact]
    public void PartyResultCeremonyShowsStandingsChatsAndReturnsToTheRoom()
    {
        Game.Fresh();
        using var bob = new Peer("Bob", 76561190000000217);
        try
        {
            bob.Send(new { t = "create_party", options = new { name = "Podium", @public = false } });
            var state = bob.Wait("party_state");
            Core.I.Net.Send(new { t = "join_room", code = (string)state["code"] });
            Game.Until(() => Core.I.Ui.Room.InRoom, 10, "the room");
            // The result arrives while the player is in the room, under a match_id of no current
            // match, and waits as pending instead of showing.
            MatchmakingKit.Route(new { t = "party_result", match_id = "gone", standings = new object[]
            {
                new { place = 1, steam_id = "76561190000000296", name = "Carol", score = 1500, perfect_bonus = 150, deaths = 0, status = "finished", completed = true },
                new { place = 2, steam_id = MatchmakingKit.Me, name = "Tester", score = 1400, perfect_bonus = 0, deaths = 1, status = "finished", completed = true },
                new { place = 3, steam_id = bob.SteamId, name = "Bob", score = 200, perfect_bonus = 0, deaths = 3, status = "eliminated", completed = false },
            } });
            // The room's next state opens the pending ceremony.
            bob.Send(new { t = "party_update", options = new { name = "Podium 2" }, request_id = "r1" });
            Game.ShowsSoon("[Back to the room]", 20);
            string screen = Game.Screen();
            // Rows are checked by their position in the screen text, in first, second, third
            // order. LastIndexOf takes the last mention of the peer's name, the one expected on
            // the third row.
            int carol = screen.IndexOf("CAROL"), tester = screen.IndexOf("TESTER"), bobRow = screen.LastIndexOf("BOB");
            Assert.True(carol >= 0 && carol < tester && tester < bobRow, screen);
            // The stamp sits on the winner's row only.
            int perfect = screen.IndexOf("PERFECT!");
            // PERFECT! must sit between the first and second rows and appear only once, since only
            // place 1 has a perfect bonus.
            Assert.True(perfect > carol && perfect < tester && screen.LastIndexOf("PERFECT!") == perfect, screen);
            Assert.Contains("$1,500", screen);
            Assert.Contains("$1,400", screen);
            Assert.Contains("$200", screen);
            // place 3 is shown as №3.
            Assert.Contains("№3", screen);

            bob.Send(new { t = "chat", text = "gg all" });
            Game.ShowsSoon("gg all");
            Game.Click("[Back to the room]");
            Game.ShowsSoon("[Leave]");
            // Back in the room, the ceremony and its stamp are gone.
            Assert.DoesNotContain("PERFECT!", Game.Screen());
        }
        finally { Core.I.Net.Send(new { t = "leave" }); Game.Frames(0.3f); MatchmakingKit.Leave(); }
    }
}
