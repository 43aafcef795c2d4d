/*
 * Drives rooms and parties end to end through the lobby screens. Each test starts from Game.Fresh,
 * moves through lobby pages by clicking bars, and checks two things: the screen text with
 * rich-text tags removed, and the server's Room objects, which it reads under Game.Server.Sync.
 * Extra players are Peer connections that send server messages directly and wait for replies. The
 * local player acts only through clicks, typed text and keys. Helpers keep no state of their own
 * and search the live Unity objects on every call, so they only work once the screen they look in
 * is shown. Time scale, config entries, badges and win records outlive a test, so each test that
 * changes them sets them back in a finally block or at its end.
 */
using System;
using System.Linq;
using Example;
using LCF.Net;
using LCF.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace LCF.Tests;

/// <summary>Rooms and parties from the lobby (jobs C and D), driven through the screens.</summary>
public class RoomTests
{
    // Booted before a test method is compiled: its server and network types load only after the boot.
    public RoomTests() => Game.Boot();

    /// <summary>
    /// The room screen of the running UI. Its State is null outside a room, and Code and InLobby
    /// rely on that.
    /// </summary>
    static RoomScreen Room => Core.I.Ui.Room;
    /// <summary>
    /// Config.Bind returns the entry already bound under this section and key, so setting Value
    /// changes the live setting. The false default only applies the first time the key is bound.
    /// </summary>
    static BepInEx.Configuration.ConfigEntry<bool> Streamer => World.Plugin.Config.Bind("Privacy", "StreamerMode", false, "");
    /// <summary>
    /// Bound the same way as Streamer. The SOLO TEST button on the Custom Game page only appears
    /// while this is true.
    /// </summary>
    static BepInEx.Configuration.ConfigEntry<bool> DevMode => World.Plugin.Config.Bind("Dev", "Enabled", false, "");
    /// <summary>
    /// Null whenever the client holds no room state. Most waits poll it to tell a joined room from
    /// a left one.
    /// </summary>
    static string Code => Room.State?.Code;

    /// <summary>The screen's texts without rich-text tags.</summary>
    static string Plain() => System.Text.RegularExpressions.Regex.Replace(Game.Screen(), "<[^>]*>", "");

    /// <summary>
    /// Polls the tag-free screen text until it contains the text. The failure message quotes the
    /// text. Waits 10 seconds unless told otherwise.
    /// </summary>
    static void Shows(string text, float seconds = 10) => Game.Until(() => Plain().Contains(text), seconds, "'" + text + "' on screen");

    /// <summary>Clicks a lobby bar and lets the page slide finish.</summary>
    static void Go(string title)
    {
        // A click during a page slide is ignored: clicked again until the page has gone.
        Game.Until(() => { Bars(title).FirstOrDefault()?.onClick.Invoke(); Game.Frames(0.3f); return !Bars(title).Any(); }, 10, "the page behind " + title);
        // The extra 0.8 s lets the slide end, so the next page's buttons are in place before the
        // next lookup by title.
        Game.Frames(0.8f);
    }

    /// <summary>Visible buttons with a text that is exactly this title.</summary>
    static System.Collections.Generic.IEnumerable<Button> Bars(string title) =>
        World.Buttons(title).Where(b => b.GetComponentsInChildren<TMP_Text>().Any(t => t.text == title));

    /// <summary>
    /// Returns null for an unknown or closed code instead of throwing, so tests can assert that a
    /// room is gone. It takes the same lock the server's own code uses on Rooms.
    /// </summary>
    static LCF.Server.Room ServerRoom(string code) { lock (Game.Server.Sync) return Game.Server.Rooms.TryGetValue(code, out var r) ? r : null; }

    /// <summary>
    /// Matches an active field whose placeholder contains the name. First throws when none is
    /// shown, so the test fails at the lookup itself.
    /// </summary>
    static TMP_InputField Field(string name) =>
        UnityEngine.Object.FindObjectsOfType<TMP_InputField>().First(f => f.gameObject.activeInHierarchy &&
            (f.placeholder as TMP_Text)?.text?.Contains(name) == true);

    /// <summary>Creates an own public room from the Custom Game page and waits for the room screen.</summary>
    static string CreateOwnRoom()
    {
        // Two steps are needed, because the CUSTOM GAME bar only lives on the Multiplayer page.
        Go("MULTIPLAYER"); Go("CUSTOM GAME");
        Game.Click("PUBLIC ROOM");
        // Room state can arrive before the screen switch ends. So the wait needs a code, the room
        // screen current, and the lobby root inactive before row lookups can work.
        Game.Until(() => Code != null && Core.I.Ui.IsCurrent(Room.Root.gameObject) && !Core.I.Ui.Lobby.Root.gameObject.activeInHierarchy, 10, "the room screen");
        // Selects the Room tab so that rows such as "Public room" are on screen for Control and
        // InputIn.
        Tab("Room");
        return Code;
    }

    /// <summary>A second player's public room, its code.</summary>
    static string PeerRoom(Peer peer, string name = null)
    {
        // The anonymous object is the wire message. @public escapes the C# keyword so the field
        // goes out named public, and a null name is sent as it is.
        peer.Send(new { t = "create_party", options = new { @public = true, name } });
        // Blocks until the peer receives party_state, then reads the new room's code from it.
        return (string)peer.Wait("party_state")["code"];
    }

    /// <summary>The button named <paramref name="name"/> inside the settings row labelled <paramref name="row"/>.</summary>
    static Button Control(string row, string name)
    {
        // Scans every button. For one with the wanted GameObject name, it climbs to the first
        // ancestor named Row and returns the button only if that row holds a text exactly equal to
        // row.
        foreach (var b in UnityEngine.Object.FindObjectsOfType<Button>())
        {
            if (!b.gameObject.activeInHierarchy || b.name != name) continue;
            // The break after the first Row ancestor stops a button from ever being matched
            // against an outer row.
            for (var t = b.transform.parent; t != null; t = t.parent)
                if (t.name == "Row") { if (t.GetComponentsInChildren<TMP_Text>().Any(x => x.text == row)) return b; break; }
        }
        // The failure message adds the whole screen text, so a failure shows which rows were
        // actually present.
        throw new Xunit.Sdk.XunitException("no " + name + " in row " + row + "\n" + Plain());
    }

    /// <summary>
    /// Unlike Control, this needs the field's direct parent to be the Row, and it matches the row
    /// label exactly.
    /// </summary>
    static TMP_InputField InputIn(string row) =>
        UnityEngine.Object.FindObjectsOfType<TMP_InputField>().First(f => f.gameObject.activeInHierarchy
            && f.transform.parent.name == "Row" && f.transform.parent.GetComponentsInChildren<TMP_Text>().Any(x => x.text == row));

    /// <summary>Clicks the button whose label is exactly this text.</summary>
    static void Tab(string label) =>
        Press(UnityEngine.Object.FindObjectsOfType<Button>().First(b => b.gameObject.activeInHierarchy
            && b.GetComponentsInChildren<TMP_Text>().Any(t => t.text == label)));

    /// <summary>
    /// Clicks the back label and waits out the page slide, with the same 0.8 s that Go uses.
    /// </summary>
    static void Back() { Game.Click("[Back]"); Game.Frames(0.8f); }

    /// <summary>Types a room code into the listing's code field and presses Enter.</summary>
    static void TypeCode(string code)
    {
        var field = Field("room code");
        // Cleared first, so text left from an earlier attempt does not prefix the code. The
        // trailing newline submits it.
        field.text = "";
        field.TypeText(code + "\n");
        // Cleared again after submitting, so a later visit to the listing starts with an empty
        // field.
        field.text = "";
    }

    /// <summary>
    /// The chat input is found by its placeholder text.
    /// </summary>
    static TMP_InputField ChatField() => Field("message...");

    /// <summary>
    /// Invoking onClick runs the handlers even on a disabled button, so interactable is asserted
    /// first. That makes a greyed-out control fail the test instead of being clicked anyway.
    /// </summary>
    static void Press(Button b) { Assert.True(b.interactable, b.name + " is not interactable"); b.onClick.Invoke(); Game.Frames(0.05f); }

    /// <summary>Clicks an action of the open profile card (first click of a confirming action only arms it).</summary>
    static void CardAction(string label)
    {
        // Waits for the profile card to open. Single then fails if two action buttons carry the
        // same label.
        Game.Until(() => CardButtons(label).Any(), 5, "card action " + label);
        Press(CardButtons(label).Single());
    }

    /// <summary>
    /// Only buttons directly under an Actions parent count, and labels match case-insensitively.
    /// Room buttons with the same words are therefore never picked.
    /// </summary>
    static System.Collections.Generic.IEnumerable<Button> CardButtons(string label) =>
        UnityEngine.Object.FindObjectsOfType<Button>().Where(b => b.gameObject.activeInHierarchy
            && b.transform.parent?.name == "Actions"
            && b.GetComponentsInChildren<TMP_Text>().Any(t => string.Equals(t.text, label, StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// Finds by GameObject name, not by label, e.g. Team0 for the first team's button.
    /// </summary>
    static Button Named(string name) =>
        UnityEngine.Object.FindObjectsOfType<Button>().First(b => b.gameObject.activeInHierarchy && b.name == name);

    /// <summary>
    /// Reads the client's own state, not the server's. Null while the member is not listed yet or
    /// no state has arrived.
    /// </summary>
    static PartyMember Member(string name) => Room.State?.Members.FirstOrDefault(m => m.Profile?.Name == name);

    /// <summary>Joins a second player to the room by its code and waits until the screen lists them.</summary>
    static void Joins(Peer peer, string code)
    {
        peer.Send(new { t = "join_room", code });
        // Waiting on the peer's party_state first means a failure shows whether the server or the
        // local screen lagged.
        peer.Wait("party_state");
        Game.Until(() => Member(peer.Name) != null, 10, peer.Name + " in the room");
    }

    /// <summary>Back to the room listing from wherever the lobby is.</summary>
    static void ToListing()
    {
        // Stops once either the ROOM LISTING bar (the page leading to the listing) or REFRESH (the
        // listing itself) is visible. Otherwise it goes back one page and tries again, for up to
        // 10 s.
        Game.Until(() =>
        {
            if (Bars("ROOM LISTING").Any() || World.Buttons("REFRESH").Any()) return true;
            World.Click("[Back]"); Game.Frames(0.8f);
            return false;
        }, 10, "the way to the room listing");
        // If only the bar was found, one more page step opens the listing.
        if (!World.Buttons("REFRESH").Any()) Go("ROOM LISTING");
    }

    /// <summary>A player's games and wins on the server, kept apart from the test bodies (see Harness: server types load after the boot).</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static (long, long) Record(string id) { lock (Game.Server.Sync) { var p = Game.Server.Players[id]; return (p.Games, p.Wins); } }

    /// <summary>
    /// Writes back a pair taken by Record. The tuple deconstruction sets games and wins together
    /// under the lock.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static void SetRecord(string id, (long, long) r) { lock (Game.Server.Sync) { var p = Game.Server.Players[id]; (p.Games, p.Wins) = r; } }

    /// <summary>
    /// True while the local player's server Player has a Match. Tests poll it until false after
    /// forfeiting.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static bool InRun() { lock (Game.Server.Sync) return Game.Server.Players[Game.Id.ToString()].Match != null; }

    /// <summary>
    /// The reason passed here is the exact text the tests then expect at the peer and on screen.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static void CloseRoom(string code) => Game.Server.CloseRoom(code, "The room was closed.");

    /// <summary>
    /// Sent through the client's own connection, so the server takes it as the local player
    /// forfeiting.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static void Forfeit() => Core.I.Net.Send(new { t = "forfeit" });

    /// <summary>Sets the server's time scale, returns the old one.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static double Scale(double to) { double old = Game.Server.TimeScale; Game.Server.TimeScale = to; return old; }

    /// <summary>
    /// Both parts are needed, because room state clears before the screen finishes switching back
    /// to the lobby.
    /// </summary>
    static bool InLobby => Code == null && Core.I.Ui.IsCurrent(Core.I.Ui.Lobby.Root.gameObject);

    /// <summary>Leaves from a screen other than the room's (a running game, the party result).</summary>
    static void LeaveAnyway()
    {
        // The leave message is sent directly because the [Leave] button exists only on the room
        // screen.
        Core.I.Net.Send(new { t = "leave" });
        Game.Until(() => Code == null, 10, "out of the room");
    }

    static void Leave()
    {
        // Does nothing when already out of a room, so a test can call it after a kick or close.
        if (Code == null) return;
        Game.Click("[Leave]");
        Game.Until(() => InLobby, 10, "the lobby");
    }

    [Fact]
    public void PublicRoomFromTheLobbyReachesTheServerAndOpensTheRoom()
    {
        // Starts from a reset game before any page is opened.
        Game.Fresh();
        string code = CreateOwnRoom();
        var room = ServerRoom(code);
        // Options hold loosely typed values, hence the casts. The default room name is built from
        // the local player's name.
        Assert.Equal("custom", room.Kind);
        Assert.Equal(true, (bool?)room.Options["public"]);
        Assert.Equal("Tester's room", (string)room.Options["name"]);
        string screen = Plain();
        // The header carries the client's game version tag, then the room name in brackets.
        Assert.Contains("[v81]", screen);
        Assert.Contains("[Tester's room]", screen);
        Assert.Contains("public room", screen);
        Assert.Contains("1 Player", screen);
        Assert.Contains("HOST", screen);
        Assert.Contains("#" + code, screen);
        Assert.Contains("Free for all", screen);
        // With one player, the start label uses the singular "player".
        Assert.Contains("[Start  -  1 player]", screen);
        Leave();
        // The host was the only member, so leaving removes the room on the server and ServerRoom
        // returns null.
        Assert.Null(ServerRoom(code));
    }

    [Fact]
    public void PrivateNamedRoomIsNotListed()
    {
        Game.Fresh();
        Go("MULTIPLAYER"); Go("CUSTOM GAME");
        var name = Field("room name");
        // The name is typed before the private button is clicked, so the room is created with it.
        name.TypeText("Quiet den");
        Game.Click("PRIVATE ROOM");
        // The field is emptied afterwards so the next visit to Custom Game starts blank.
        name.text = "";
        Shows("[Quiet den]");
        Assert.Contains("private room", Plain());
        Assert.False((bool)ServerRoom(Code).Options["public"]);
        using var bob = new Peer("Bob", 76561190000000002);
        bob.Send(new { t = "list_rooms" });
        // The peer asks for the public list itself. The private room's code must not appear among
        // the returned rooms.
        Assert.DoesNotContain(bob.Wait("rooms")["rooms"], r => (string)r["code"] == Code);
        Leave();
    }

    [Fact]
    public void RoomListingShowsRoomsAndJoinsOne()
    {
        Game.Fresh();
        using var bob = new Peer("Bob", 76561190000000002);
        using var old = new Peer("Olga", 76561190000000003);
        string code = PeerRoom(bob, "Bob den");
        Go("MULTIPLAYER"); Go("ROOM LISTING");
        Shows("BOB DEN");
        string screen = Plain();
        Assert.Contains("[v81] BOB DEN", screen);
        Assert.Contains("OPEN  -  HOST BOB", screen);
        Assert.Contains("RANDOM MOON / 3 DEATHS / 2 BANS / EVENT ROLL", screen);
        // One member out of 28 slots, the default max_players that the edit test also finds on the
        // server.
        Assert.Contains("1/28", screen);
        // A room of another game version, seen after REFRESH.
        string oldCode = PeerRoom(old, "Old times");
        // Gives this room a game version other than the client's. The listing only shows it after
        // REFRESH, because the listing on screen is an earlier snapshot.
        lock (Game.Server.Sync) Game.Server.Rooms[oldCode].GameVersion = 73;
        Assert.DoesNotContain("OLD TIMES", Plain());
        Game.Click("REFRESH");
        Shows("[v73] OLD TIMES");
        Game.Click("OLD TIMES");
        // A room of another version is refused on the client with a message, and no room state is
        // taken on.
        Shows("That room plays on Lethal Company v73 (you are on v81).");
        Assert.Null(Code);
        Game.Click("BOB DEN");
        Game.Until(() => Code == code, 10, "Bob's room");
        Shows("[Bob den]");
        screen = Plain();
        // Two players: the peer host and the local joiner, who sees the host-only notice and no
        // start button.
        Assert.Contains("2 Players", screen);
        Assert.Contains("Settings are chosen by the host.", screen);
        Assert.Contains("[Waiting for host]", screen);
        Leave();
    }

    [Fact]
    public void JoinByCodeUpperCasesAndMasksInStreamerMode()
    {
        Game.Fresh();
        using var bob = new Peer("Bob", 76561190000000002);
        string code = PeerRoom(bob);
        try
        {
            Go("MULTIPLAYER"); Go("ROOM LISTING");
            // "ab1" has three characters, so it is refused locally with the length message.
            TypeCode("ab1");
            var field = Field("room code");
            Shows("Room codes are 6 characters.");
            Streamer.Value = true;
            // Streamer mode is switched on while the field is shown, and a few frames let the
            // field react.
            Game.Frames(0.1f);
            field.TypeText(code.ToLowerInvariant());
            // Typed in lower case, the field's text holds the upper-case code, while its visible
            // text shows six question marks.
            Assert.Equal(code, field.text);
            Assert.Equal(new string('?', 6), field.textComponent.text);
            field.TypeText("\n");
            Game.Until(() => Code == code, 10, "the room by code");
            // Even while masked, copying puts the real code on the clipboard.
            Game.Click("click to copy");
            Assert.Equal(code, GUIUtility.systemCopyBuffer);
            Shows("Room code copied to clipboard.");
        }
        finally { Streamer.Value = false; }
        Leave();
    }

    [Fact]
    public void SoloTestRoomFromDeveloperModeShowsItsCode()
    {
        Game.Fresh();
        Go("MULTIPLAYER"); Go("CUSTOM GAME");
        // Without dev mode the SOLO TEST button is absent. Back returns to the Multiplayer page.
        Assert.False(World.Buttons("SOLO TEST").Any());
        Back();
        // Saved so that the finally block can restore it.
        double scale = Game.Server.TimeScale;
        try
        {
            DevMode.Value = true;
            // The bot match would start 1.5 s (scaled) after the room: far off here.
            Game.Server.TimeScale = 100;
            Go("CUSTOM GAME");
            Go("SOLO TEST  (DEV)");
            Shows("SOLO TEST SETTINGS  (vs Dev Bot)");
            Game.Click("[Create room]");
            Shows("PRIVATE ROOM  -  SHARE THIS CODE");
            LCF.Server.Room room;
            // The client state is not used here. The room is found on the server by the local
            // player's membership.
            lock (Game.Server.Sync) room = Game.Server.Rooms.Values.Single(r => r.Members.Any(m => m.P.SteamId == Game.Id.ToString()));
            Assert.Equal("private", room.Kind);
            Assert.Contains(room.Code, Plain());
            Game.Click("[Cancel]");
            // Cancel must both remove the room on the server and bring the client back to the
            // lobby.
            Game.Until(() => ServerRoom(room.Code) == null && InLobby, 10, "the lobby after cancelling");
        }
        finally { DevMode.Value = false; Game.Server.TimeScale = scale; }
    }

    [Fact]
    public void RoomScreenTabsAndHoverHelp()
    {
        Game.Fresh();
        CreateOwnRoom();
        Assert.Contains("Public room", Plain());
        // The check's parent row carries the RowHint. Calling its pointer handlers directly stands
        // in for hovering the row.
        var row = Control("Public room", "Check").transform.parent.GetComponent<RowHint>();
        row.OnPointerEnter(new PointerEventData(EventSystem.current));
        Shows("Listed in ROOM LISTING. Off: join with the code only.");
        row.OnPointerExit(new PointerEventData(EventSystem.current));
        Tab("Match");
        Shows("Max deaths");
        Assert.Contains("Moon rerolls", Plain());
        Tab("Game");
        Shows("Win condition");
        string screen = Plain();
        Assert.Contains("Start alert", screen);
        Assert.Contains("Spawn multiplier", screen);
        Assert.Contains("25 minutes", screen);
        // The newlines around the word make this match the row label alone, not any text that
        // contains it.
        Assert.DoesNotContain("\nAugment\n", screen);
        Tab("Room");
        Leave();
    }

    [Fact]
    public void HostEditsGoToTheServerAndComeBackAsItsOptions()
    {
        Game.Fresh();
        string code = CreateOwnRoom();
        // Turning the Public room check off sends an edit. The screen then reads private room once
        // the server answers.
        Press(Control("Public room", "Check"));
        Shows("private room");
        Assert.False((bool)ServerRoom(code).Options["public"]);
        Assert.Equal("custom", (string)ServerRoom(code).Options["preset"]);
        // The server trims the name; its options replace the host's edit once it confirms.
        var name = InputIn("Room name");
        // Activated before typing so that the newline ends the edit and submits the padded name.
        name.ActivateInputField(); Game.Frames(0.05f);
        name.TypeText("  Den  \n");
        Shows("[Den]");
        // Polls until the field shows the trimmed name, i.e. the server's options have replaced
        // the typed text.
        Game.Until(() => InputIn("Room name").text == "Den", 5, "the server's name in the field");
        // A refused slot count is not sent and the field goes back.
        var slots = InputIn("Player slots");
        slots.ActivateInputField(); Game.Frames(0.05f);
        slots.TypeText("1\n");
        Game.Frames(0.3f);
        // One slot is refused. The field goes back to 28, and the server still has 28.
        Assert.Equal("28", slots.text);
        Assert.Equal(28, (int)ServerRoom(code).Options["max_players"]);
        Press(Control("Mode", "Value"));
        Game.Click("Teams");
        Shows("Teams  -  highest team ship value wins");
        Assert.True(World.Buttons("ADD TEAM").Any());
        Tab("Match");
        Press(Control("Preset", "Value"));
        Game.Click("Monster hunter");
        // Picking the preset changes several options on the server together: one life and kills as
        // the win condition.
        Game.Until(() => (int)ServerRoom(code).Options["lives"] == 1, 5, "the hunter preset on the server");
        Assert.Equal("kills", (string)ServerRoom(code).Options["win_condition"]);
        // Raising Max deaths to 2 moves an option away from the preset's value, so the server
        // marks the preset custom.
        Press(Control("Max deaths", ">"));
        Game.Until(() => (int)ServerRoom(code).Options["lives"] == 2, 5, "two lives on the server");
        Assert.Equal("custom", (string)ServerRoom(code).Options["preset"]);
        // The client's state follows the server's confirmed options, not the click.
        Game.Until(() => Room.State.Options.Lives == 2 && Room.State.Options.Preset == "custom", 5, "the confirmed options");
        Tab("Room");
        Leave();
    }

    [Fact]
    public void AugmentIsOfferedToABadgeHolder()
    {
        Game.Fresh();
        string code = CreateOwnRoom();
        try
        {
            Tab("Game");
            Assert.DoesNotContain("\nAugment\n", Plain());
            // A Developer badge lets the host's room allow augment; the tab is rebuilt with it.
            Game.Server.GrantBadge(Game.Id.ToString(), 1);
            Press(Control("Wipe", "Check"));
            Game.Until(() => Room.State.AllowedModes?.Contains("augment") == true, 5, "augment allowed");
            Press(Control("Augment", "Check"));
            Game.Until(() => (string)ServerRoom(code).Options["mode"] == "augment", 5, "augment mode on the server");
            Tab("Match");
            Press(Control("Preset", "Value"));
            Assert.True(World.Buttons("Augment").Any());
            // Escape closes the open preset list before the finally block and leaving.
            Game.Key("Escape");
        }
        finally { lock (Game.Server.Sync) Game.Server.Players[Game.Id.ToString()].Granted.Remove(1); }
        Tab("Room");
        Leave();
    }

    [Fact]
    public void TeamsCaptainAndHostHandOver()
    {
        Game.Fresh();
        string code = CreateOwnRoom();
        Press(Control("Mode", "Value"));
        Game.Click("Teams");
        Game.Until(() => Room.State.Options.Teams, 5, "teams");
        using var bob = new Peer("Bob", 76561190000000002);
        Joins(bob, code);
        // The local player picks team 0 first and so becomes its captain, shown next to HOST on
        // the member line.
        Press(Named("Team0"));
        Game.Until(() => Member("Tester")?.Team == 0 && Member("Tester").Captain, 5, "captain of team 0");
        Assert.Contains("HOST  CPT", Plain());
        Game.Click("ADD TEAM");
        Game.Until(() => Room.State.TeamPalette?.Count == 3, 5, "a third team");
        // Team2 is the third team button, since the names count from zero.
        Named("Team2").GetComponent<RowHint>().OnPointerEnter(new PointerEventData(EventSystem.current));
        Shows("the first to pick captains the team");
        // The peer joins team 0 after the local player, so it is not captain yet.
        bob.Send(new { t = "party_pick_team", team = 0 });
        Game.Until(() => Member("Bob")?.Team == 0, 5, "Bob in team 0");
        Game.Click("Bob");
        CardAction("MAKE CAPTAIN");
        // Handing over captaincy clears the old captain, which keeps one captain per team.
        Game.Until(() => Member("Bob").Captain && !Member("Tester").Captain, 5, "Bob captain");
        Shows("CAPTAIN");
        Game.Click("Bob");
        CardAction("MAKE HOST");
        // After host is handed over, the local player's controls become read-only and team adding
        // disappears.
        Game.Until(() => Member("Bob").Host, 5, "Bob host");
        Shows("[Waiting for host]");
        Assert.False(Control("Public room", "Check").interactable);
        Assert.False(World.Buttons("ADD TEAM").Any());
        Leave();
    }

    [Fact]
    public void KickAndBanNeedASecondClick()
    {
        Game.Fresh();
        string code = CreateOwnRoom();
        using var bob = new Peer("Bob", 76561190000000002);
        Joins(bob, code);
        Game.Click("Bob");
        // The first click only arms the action, and the button turns into its confirming label.
        CardAction("KICK");
        Assert.True(CardButtons("CONFIRM KICK?").Any());
        Game.Frames(0.2f);
        // After a short wait the server still has both members, which proves the arming click sent
        // nothing.
        Assert.Equal(2, ServerRoom(code).Members.Count);
        CardAction("CONFIRM KICK?");
        Assert.Equal("You were kicked from the room.", (string)bob.Wait("party_left")["reason"]);
        Shows("Bob was kicked");
        // A kicked player can join again. After the ban, the same join returns an error to the
        // peer.
        Joins(bob, code);
        Game.Click("Bob");
        CardAction("BAN");
        CardAction("CONFIRM BAN?");
        Assert.Equal("You were banned from the room.", (string)bob.Wait("party_left")["reason"]);
        bob.Send(new { t = "join_room", code });
        Assert.Equal("You are banned from this room.", (string)bob.Wait("error")["message"]);
        Leave();
    }

    [Fact]
    public void KickedPlayerIsBackInTheLobbyWithTheReason()
    {
        Game.Fresh();
        using var bob = new Peer("Bob", 76561190000000002);
        string code = PeerRoom(bob);
        Go("MULTIPLAYER"); Go("ROOM LISTING");
        TypeCode(code);
        Game.Until(() => Code == code, 10, "Bob's room");
        // The peer is host and kicks the local player by its steam id as a string.
        bob.Send(new { t = "party_kick", steam_id = Game.Id.ToString() });
        Shows("You were kicked from the room.");
        // The kicked player lands on the room listing, not the lobby's front page.
        Game.Until(() => InLobby && World.Buttons("REFRESH").Any(), 5, "the room listing again");
    }

    [Fact]
    public void RoleSwitchesBetweenPlayerAndSpectator()
    {
        Game.Fresh();
        string code = CreateOwnRoom();
        Game.Click("[Role: Player]");
        Shows("[Role: Spectator]");
        // Members[0] is the local host, the only member at this point.
        Assert.True(ServerRoom(code).Members[0].Spectator);
        Assert.Contains("HOST  SPEC", Plain());
        Assert.Contains("+1 spectating", Plain());
        Game.Click("[Role: Spectator]");
        Shows("[Role: Player]");
        Assert.False(ServerRoom(code).Members[0].Spectator);
        // With the two player slots taken, a spectator cannot turn player.
        Game.Click("[Role: Player]");
        Shows("[Role: Spectator]");
        var slots = InputIn("Player slots");
        slots.ActivateInputField(); Game.Frames(0.05f);
        // Two slots, with the local player spectating, so the two peers fill both slots.
        slots.TypeText("2\n");
        Game.Until(() => Room.State.Options.MaxPlayers == 2, 5, "two player slots");
        using var bob = new Peer("Bob", 76561190000000002);
        using var carl = new Peer("Carl", 76561190000000004);
        Joins(bob, code);
        Joins(carl, code);
        Shows("[Spectator - player slots full]");
        // The label is shown but no button carries it, so the spectator cannot switch to player.
        Assert.False(World.Buttons("[Spectator - player slots full]").Any());
        Leave();
    }

    [Fact]
    public void RoomChatIsSentShownAndStartsOverOnReentry()
    {
        Game.Fresh();
        string code = CreateOwnRoom();
        using var bob = new Peer("Bob", 76561190000000002);
        Joins(bob, code);
        Shows("Bob joined the room");
        var chat = ChatField();
        // The slash key focuses the chat field, and the wait confirms it before typing.
        Game.Key("Slash");
        Game.Until(() => chat.isFocused, 2, "the chat field focused by '/'");
        chat.TypeText("hello room\n");
        // Reads party_chat messages at the peer, skipping any that came earlier, until the sent
        // line arrives.
        while ((string)bob.Wait("party_chat")["text"] != "hello room") { }
        Shows("hello room");
        bob.Send(new { t = "chat", text = "hi Tester" });
        Shows("hi Tester");
        Leave();
        // Sent while the local player is out of the room. It must not appear after rejoining.
        bob.Send(new { t = "chat", text = "while you were away" });
        ToListing();
        TypeCode(code);
        Game.Until(() => Code == code, 10, "the room again");
        bob.Send(new { t = "chat", text = "welcome back" });
        Shows("welcome back");
        string screen = Plain();
        // Rejoining starts the chat over: neither the local player's earlier line nor the missed
        // one is shown.
        Assert.DoesNotContain("hello room", screen);
        Assert.DoesNotContain("while you were away", screen);
        Leave();
    }

    [Fact]
    public void HostStartsTheGameUpToTheSetup()
    {
        Game.Fresh();
        double scale = Game.Server.TimeScale;
        (long Games, long Wins) record;
        // The run changes the player's games and wins, so they are saved here and written back at
        // the end.
        lock (Game.Server.Sync) { var me = Game.Server.Players[Game.Id.ToString()]; record = (me.Games, me.Wins); }
        string code = CreateOwnRoom();
        try
        {
            // Server timers run at a twentieth of their length, so the setup comes quickly.
            Game.Server.TimeScale = 0.05;
            ChatField().TypeText("gl hf\n");
            Shows("gl hf");
            Game.Click("[Start  -  1 player]");
            Game.Until(() => Core.I.Match?.IsParty == true, 10, "the party setup");
            Assert.Equal(Game.Id.ToString(), Core.I.Match.Me.SteamId);
            // The server room is marked in game as soon as the party setup begins.
            Assert.True(ServerRoom(code).InGame);
            Game.Until(() => Core.I.Ui.Setup.Root.gameObject.activeInHierarchy, 10, "the setup screen");
            // The room's chat goes on in the setup screen.
            Game.Until(() => Core.I.Ui.Setup.Root.GetComponentsInChildren<TMP_Text>().Any(t => t.text.Contains("gl hf")), 5, "the room chat in the setup");
        }
        finally
        {
            Core.I.Net.Send(new { t = "forfeit" });
            // ServerRoom locks Sync again inside this lock. That is allowed, since the monitor can
            // be re-entered by the same thread.
            Game.Until(() => { lock (Game.Server.Sync) return !ServerRoom(code).InGame; }, 10, "the run to end");
            Game.Server.TimeScale = scale;
        }
        // The party result follows in the main menu, with the room's chat.
        Game.Until(() => Core.I.Ui.PartyResult.Root.gameObject.activeInHierarchy, 10, "the party result");
        Game.Until(() => Core.I.Ui.PartyResult.Root.GetComponentsInChildren<TMP_Text>().Any(t => t.text.Contains("gl hf")), 5, "the room chat in the party result");
        // The party result is not the room screen, so leaving goes through the direct message.
        LeaveAnyway();
        // The run's record is taken back, so that no other test sees a won game.
        lock (Game.Server.Sync) { var me = Game.Server.Players[Game.Id.ToString()]; me.Games = record.Games; me.Wins = record.Wins; }
    }

    [Fact]
    public void QuickPlayCountsDownOnceTwoAreIn()
    {
        Game.Fresh();
        Go("MULTIPLAYER");
        // Quick play joins a room of kind quick without a code, so no copy label is shown.
        Game.Click("QUICK PLAY");
        Game.Until(() => Room.State?.Kind == "quick", 10, "the quick play room");
        Shows("[Waiting for 2 players]");
        Assert.Contains("quickplay", Plain());
        Assert.DoesNotContain("click to copy", Plain());
        using var bob = new Peer("Bob", 76561190000000002);
        bob.Send(new { t = "queue_quick" });
        // The peer's queue message brings the room to two players and starts the countdown.
        Shows("Starts in 1");
        // Escape does not leave a quick play room.
        Game.Key("Escape"); Game.Key("Escape");
        Assert.Equal("quick", Room.State?.Kind);
        Leave();
    }

    [Fact]
    public void EscapeTwiceLeavesTheRoom()
    {
        Game.Fresh();
        string code = CreateOwnRoom();
        Game.Key("Escape");
        // The first Escape only opens a confirmation. The room and its code stay.
        Assert.True(Room.Root.GetComponentsInChildren<Transform>(true).Single(t => t.name == "Escape confirmation").gameObject.activeInHierarchy);
        Assert.Equal(code, Code);
        Game.Key("Escape");
        Game.Until(() => InLobby, 5, "the lobby");
        // The host left alone, so the room is gone on the server.
        Assert.Null(ServerRoom(code));
    }

    [Fact]
    public void RunningRoomGameCanBeWatchedFromTheRoom()
    {
        Game.Fresh();
        double scale = Game.Server.TimeScale;
        using var bob = new Peer("Bob", 76561190000000002);
        string code = PeerRoom(bob);
        try
        {
            // Server timers run 50 times faster, so the setup phase ends soon.
            Game.Server.TimeScale = 0.02;
            bob.Send(new { t = "party_start" });
            // The peer waits for party_setup before the local player opens the listing, so the
            // room is already listed as IN GAME.
            bob.Wait("party_setup");
            Go("MULTIPLAYER"); Go("ROOM LISTING");
            Shows("IN GAME");
            TypeCode(code);
            Game.Until(() => Code == code, 10, "the running room");
            // Spectating is offered only after the match leaves its setup phase.
            Game.Until(() => { lock (Game.Server.Sync) return ServerRoom(code).Match.Phase != "setup"; }, 20, "the setup to end");
            Shows("[Spectate the game]");
            Game.Click("[Spectate the game]");
            Game.Until(() => Core.I.Match?.IsSpectator == true, 10, "the watch session");
        }
        finally
        {
            Game.Server.TimeScale = scale;
            bob.Send(new { t = "forfeit" });
            // The result reaches the watcher too; it is let in before leaving, which drops it.
            Game.Until(() => { lock (Game.Server.Sync) return !ServerRoom(code).InGame; }, 10, "the run to end");
            Game.Frames(0.3f);
            // Clears the client's match before sending leave, after the result has had frames to
            // arrive.
            Core.I.Match = null;
            LeaveAnyway();
        }
    }

    [Fact]
    public void RoomListingRefreshesByItself()
    {
        Game.Fresh();
        using var bob = new Peer("Bob", 76561190000000002);
        Go("MULTIPLAYER"); Go("ROOM LISTING");
        // The room is created after the listing is open, so the first snapshot cannot contain it.
        PeerRoom(bob, "Late den");
        Game.Frames(0.3f);
        Assert.DoesNotContain("LATE DEN", Plain());
        // No REFRESH click: the open listing asks again within 8 s of (virtual) time.
        float from = Time.realtimeSinceStartup;
        // Each poll advances the host loop by 0.5 s of virtual time, so 8 s of virtual time takes
        // 16 polls.
        Game.Until(() => { HostLoop.Step(0.5f); return Plain().Contains("LATE DEN"); }, 10, "the new room without REFRESH");
        // The listing must appear within 9 real seconds, which shows the refresh did not wait on
        // real time.
        Assert.True(Time.realtimeSinceStartup - from < 9f);
    }

    [Fact]
    public void ClosedRoomSendsEveryoneBackWithTheReason()
    {
        Game.Fresh();
        string code = CreateOwnRoom();
        using var bob = new Peer("Bob", 76561190000000002);
        Joins(bob, code);
        CloseRoom(code);
        // The peer receives party_left with the exact reason given to CloseRoom.
        Assert.Equal("The room was closed.", (string)bob.Wait("party_left")["reason"]);
        Shows("The room was closed.");
        Game.Until(() => InLobby, 5, "the lobby");
        Assert.Null(ServerRoom(code));
    }

    [Fact]
    public void QuickPlayCountdownRunsOutIntoTheSetup()
    {
        Game.Fresh();
        using var bob = new Peer("Bob", 76561190000000002);
        // Both players' records are saved, because the run counts for both of them.
        var mine = Record(Game.Id.ToString());
        var bobs = Record(bob.SteamId);
        // The server's 15 s countdown becomes 3 s.
        double scale = Scale(0.2);
        try
        {
            Go("MULTIPLAYER");
            Game.Click("QUICK PLAY");
            Game.Until(() => Room.State?.Kind == "quick", 10, "the quick play room");
            TMP_Text start = null;
            // Keeps the label object itself, so later polls read its changing text.
            Game.Until(() => (start = Room.Root.GetComponentsInChildren<TMP_Text>().FirstOrDefault(t => t.text == "[Waiting for 2 players]")) != null, 5, "the waiting label");
            bob.Send(new { t = "queue_quick" });
            var seen = new System.Collections.Generic.List<string>();
            Game.Until(() =>
            {
                string label = System.Text.RegularExpressions.Regex.Replace(start.text, "<[^>]*>", "");
                // Adds a label only when it differs from the last one, so each tick is recorded
                // once, in order.
                if (seen.LastOrDefault() != label) seen.Add(label);
                return Core.I.Match?.IsParty == true;
            }, 10, "the quick play setup");
            // SkipWhile drops labels shown before "3  STARTING", and Take(4) compares the three
            // ticks and the final label.
            Assert.Equal(new[] { "3  STARTING", "2  STARTING", "1  STARTING", "[Starting...]" },
                seen.SkipWhile(l => l != "3  STARTING").Take(4));
            Assert.Equal("quick", Core.I.Match.Kind);
            // Both queued players are in the party match.
            Assert.Equal(2, Core.I.Match.PartyPlayers.Count);
            Game.Until(() => Core.I.Ui.Setup.Root.gameObject.activeInHierarchy, 10, "the setup screen");
        }
        finally
        {
            // Bob leaves first, so that no second countdown starts after the run.
            bob.Send(new { t = "forfeit" });
            // After forfeiting, the peer also leaves the quick room, so two waiting players cannot
            // start a new countdown.
            bob.Send(new { t = "leave" });
            Forfeit();
            Game.Until(() => !InRun(), 10, "the run to end");
            // Restores the saved scale.
            Scale(scale);
        }
        Game.Until(() => Core.I.Ui.PartyResult.Root.gameObject.activeInHierarchy, 10, "the party result");
        LeaveAnyway();
        // Writes back both records taken before the run.
        SetRecord(Game.Id.ToString(), mine);
        SetRecord(bob.SteamId, bobs);
    }

    [Fact]
    public void RowsThatHangOnAChoiceFollowIt()
    {
        Game.Fresh();
        string code = CreateOwnRoom();
        Tab("Match");
        Assert.Contains("Moon rerolls", Plain());
        Press(Control("Moon", "Value"));
        Game.Click("Experimentation");
        // A fixed moon is stored under the moon option, and the rerolls row then disappears from
        // the Match tab.
        Game.Until(() => (string)ServerRoom(code).Options["moon"] == "Experimentation", 5, "the moon on the server");
        Game.Until(() => !Plain().Contains("Moon rerolls"), 5, "the rerolls row gone");
        Tab("Game");
        Assert.Contains("Event count", Plain());
        Assert.DoesNotContain("Event detail", Plain());
        Assert.DoesNotContain("Speedrun target", Plain());
        // Choosing the Weather event replaces the Event count row with Event detail.
        Press(Control("Event", "Value"));
        Game.Click("Weather");
        Shows("Event detail");
        Assert.DoesNotContain("Event count", Plain());
        Press(Control("Event detail", "Value"));
        Game.Click("Stormy");
        // The server stores the event detail in lower case.
        Game.Until(() => (string)ServerRoom(code).Options["event_detail"] == "stormy", 5, "the weather on the server");
        Assert.Equal("weather", (string)ServerRoom(code).Options["event"]);
        Press(Control("Win condition", "Value"));
        Game.Click("Speedrun");
        Shows("Speedrun target");
        // Speedrun as the win condition adds the Speedrun target row.
        Game.Until(() => (string)ServerRoom(code).Options["win_condition"] == "speedrun", 5, "speedrun on the server");
        Tab("Room");
        Leave();
    }

    [Fact]
    public void RoomClosedDuringItsRunKeepsTheRun()
    {
        Game.Fresh();
        var record = Record(Game.Id.ToString());
        string code = CreateOwnRoom();
        // Timers are shortened to reach the setup quickly. The old scale is kept for the finally
        // block.
        double scale = Scale(0.05);
        try
        {
            Game.Click("[Start  -  1 player]");
            Game.Until(() => Core.I.Ui.Setup.Root.gameObject.activeInHierarchy, 10, "the setup screen");
            // The room is closed while its run is in setup.
            CloseRoom(code);
            Shows("The room was closed.");
            // The client drops the room state but keeps the party match, and does not return to
            // the lobby.
            Assert.Null(Code);
            Assert.True(Core.I.Match?.IsParty == true);
            Assert.False(Core.I.Ui.Lobby.Root.gameObject.activeInHierarchy);
        }
        finally
        {
            Forfeit();
            Game.Until(() => !InRun(), 10, "the run to end");
            Scale(scale);
            // Writes back the record taken before the run.
            SetRecord(Game.Id.ToString(), record);
        }
        // The run's result still comes, so that it does not open over the next test.
        Game.Until(() => Core.I.Ui.PartyResult.Root.gameObject.activeInHierarchy, 10, "the party result");
    }
}
