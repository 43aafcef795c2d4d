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
    // Booted before a test method is compiled: Peer's field type loads through the plug-in's resolver.
    public RoomTests() => Game.Boot();

    static RoomScreen Room => Core.I.Ui.Room;
    static BepInEx.Configuration.ConfigEntry<bool> Streamer => World.Plugin.Config.Bind("Privacy", "StreamerMode", false, "");
    static BepInEx.Configuration.ConfigEntry<bool> DevMode => World.Plugin.Config.Bind("Dev", "Enabled", false, "");
    static string Code => Room.State?.Code;

    /// <summary>Clicks a lobby bar and lets the page slide finish.</summary>
    static void Go(string title)
    {
        // A click during a page slide is ignored: clicked again until the page has gone.
        Game.Until(() => { Bars(title).FirstOrDefault()?.onClick.Invoke(); Game.Frames(0.3f); return !Bars(title).Any(); }, 10, "the page behind " + title);
        Game.Frames(0.8f);
    }

    /// <summary>Visible buttons with a text that is exactly this title.</summary>
    static System.Collections.Generic.IEnumerable<Button> Bars(string title) =>
        World.Buttons(title).Where(b => b.GetComponentsInChildren<TMP_Text>().Any(t => t.text == title));

    static LCF.Server.Room ServerRoom(string code) { lock (Game.Server.Sync) return Game.Server.Rooms.TryGetValue(code, out var r) ? r : null; }

    static TMP_InputField Field(string name) =>
        UnityEngine.Object.FindObjectsOfType<TMP_InputField>().First(f => f.gameObject.activeInHierarchy &&
            (f.placeholder as TMP_Text)?.text?.Contains(name) == true);

    /// <summary>Creates an own public room from the Custom Game page and waits for the room screen.</summary>
    static string CreateOwnRoom()
    {
        Go("MULTIPLAYER"); Go("CUSTOM GAME");
        Game.Click("PUBLIC ROOM");
        Game.Until(() => Code != null && !Core.I.Ui.Lobby.Root.gameObject.activeInHierarchy, 10, "the room screen");
        Tab("Room");
        return Code;
    }

    /// <summary>A second player's public room, its code.</summary>
    static string PeerRoom(RoomPeer peer, string name = null)
    {
        peer.Send(new { t = "create_party", options = new { @public = true, name } });
        return (string)peer.Wait("party_state")["code"];
    }


    /// <summary>The button named <paramref name="name"/> inside the settings row labelled <paramref name="row"/>.</summary>
    static Button Control(string row, string name)
    {
        foreach (var b in UnityEngine.Object.FindObjectsOfType<Button>())
        {
            if (!b.gameObject.activeInHierarchy || b.name != name) continue;
            for (var t = b.transform.parent; t != null; t = t.parent)
                if (t.name == "Row") { if (t.GetComponentsInChildren<TMP_Text>().Any(x => x.text == row)) return b; break; }
        }
        throw new Xunit.Sdk.XunitException("no " + name + " in row " + row + "\n" + Game.Screen());
    }

    static TMP_InputField InputIn(string row) =>
        UnityEngine.Object.FindObjectsOfType<TMP_InputField>().First(f => f.gameObject.activeInHierarchy
            && f.transform.parent.name == "Row" && f.transform.parent.GetComponentsInChildren<TMP_Text>().Any(x => x.text == row));

    /// <summary>Clicks the button whose label is exactly this text.</summary>
    static void Tab(string label) =>
        Press(UnityEngine.Object.FindObjectsOfType<Button>().First(b => b.gameObject.activeInHierarchy
            && b.GetComponentsInChildren<TMP_Text>().Any(t => t.text == label)));

    static string Dump(Transform t, string ind = "") =>
        ind + t.name + "(" + t.gameObject.activeSelf + ":" + (t.GetComponent<TextMeshProUGUI>() != null ? "TMP" : "") + ")\n" +
        string.Concat(t.Cast<Transform>().Select(c => Dump(c, ind + "  ")));

    static void Back() { Game.Click("[Back]"); Game.Frames(0.8f); }

    /// <summary>Types a room code into the listing's code field and presses Enter.</summary>
    static void TypeCode(string code)
    {
        var field = Field("room code");
        field.text = "";
        field.TypeText(code + "\n");
    }

    static TMP_InputField ChatField() => Field("message...");

    static void Press(Button b) { Assert.True(b.interactable, b.name + " is not interactable"); b.onClick.Invoke(); Game.Frames(0.05f); }

    /// <summary>Clicks an action of the open profile card (first click of a confirming action only arms it).</summary>
    static void CardAction(string label)
    {
        Game.Until(() => CardButtons(label).Any(), 5, "card action " + label);
        var found = CardButtons(label).ToList();
        if (found.Count > 1) throw new Exception(string.Join("\n---\n", found.Select(b => Dump(b.transform.root))));
        Press(found[0]);
    }

    static System.Collections.Generic.IEnumerable<Button> CardButtons(string label) =>
        UnityEngine.Object.FindObjectsOfType<Button>().Where(b => b.gameObject.activeInHierarchy
            && b.transform.parent?.name == "Actions"
            && b.GetComponentsInChildren<TMP_Text>().Any(t => string.Equals(t.text, label, StringComparison.OrdinalIgnoreCase)));

    static Button Named(string name) =>
        UnityEngine.Object.FindObjectsOfType<Button>().First(b => b.gameObject.activeInHierarchy && b.name == name);

    static PartyMember Member(string name) => Room.State?.Members.FirstOrDefault(m => m.Profile?.Name == name);

    /// <summary>Joins a second player to the room by its code and waits until the screen lists them.</summary>
    static void Joins(RoomPeer peer, string code)
    {
        peer.Send(new { t = "join_room", code });
        peer.Wait("party_state");
        Game.Until(() => Member(peer.Name) != null, 10, peer.Name + " in the room");
    }

    /// <summary>Back to the room listing from wherever the lobby is.</summary>
    static void ToListing()
    {
        Game.Until(() =>
        {
            if (Bars("ROOM LISTING").Any() || World.Buttons("REFRESH").Any()) return true;
            World.Click("[Back]"); Game.Frames(0.8f);
            return false;
        }, 10, "the way to the room listing");
        if (!World.Buttons("REFRESH").Any()) Go("ROOM LISTING");
    }

    static bool InLobby => Code == null && Core.I.Ui.IsCurrent(Core.I.Ui.Lobby.Root.gameObject);

    static void Leave()
    {
        if (Code == null) return;
        Game.Click("[Leave]");
        Game.Until(() => InLobby, 10, "the lobby");
    }

    [Fact]
    public void PublicRoomFromTheLobbyReachesTheServerAndOpensTheRoom()
    {
        Game.Fresh();
        string code = CreateOwnRoom();
        var room = ServerRoom(code);
        Assert.Equal("custom", room.Kind);
        Assert.Equal(true, (bool?)room.Options["public"]);
        Assert.Equal("Tester's room", (string)room.Options["name"]);
        string screen = Game.Screen();
        Assert.Contains("[v81]", screen);
        Assert.Contains("[Tester's room]", screen);
        Assert.Contains("public room", screen);
        Assert.Contains("1 Player", screen);
        Assert.Contains("HOST", screen);
        Assert.Contains("#" + code, screen);
        Assert.Contains("Free for all", screen);
        Assert.Contains("[Start  -  1 player]", screen);
        Leave();
        Assert.Null(ServerRoom(code));
    }

    [Fact]
    public void PrivateNamedRoomIsNotListed()
    {
        Game.Fresh();
        Go("MULTIPLAYER"); Go("CUSTOM GAME");
        var name = Field("room name");
        name.TypeText("Quiet den");
        Game.Click("PRIVATE ROOM");
        name.text = "";
        Game.ShowsSoon("[Quiet den]");
        Assert.Contains("private room", Game.Screen());
        Assert.False((bool)ServerRoom(Code).Options["public"]);
        using var bob = new RoomPeer("Bob", 76561190000000002);
        Assert.DoesNotContain(bob.Wait("rooms")["rooms"], r => (string)r["code"] == Code);
        Leave();
    }

    [Fact]
    public void RoomListingShowsRoomsAndJoinsOne()
    {
        Game.Fresh();
        using var bob = new RoomPeer("Bob", 76561190000000002);
        using var old = new RoomPeer("Olga", 76561190000000003);
        string code = PeerRoom(bob, "Bob den");
        string oldCode = PeerRoom(old, "Old times");
        lock (Game.Server.Sync) Game.Server.Rooms[oldCode].GameVersion = 73;
        Go("MULTIPLAYER"); Go("ROOM LISTING");
        Game.ShowsSoon("BOB DEN");
        string screen = Game.Screen();
        Assert.Contains("[v81]</color> BOB DEN", screen);
        Assert.Contains("[v73]</color> OLD TIMES", screen);
        Assert.Contains("HOST BOB", screen);
        Assert.Contains("OPEN", screen);
        Game.Click("OLD TIMES");
        Game.ShowsSoon("That room plays on Lethal Company v73 (you are on v81).");
        Assert.Null(Code);
        Game.Click("BOB DEN");
        Game.Until(() => Code == code, 10, "Bob's room");
        Game.ShowsSoon("[Bob den]");
        screen = Game.Screen();
        Assert.Contains("2 Players", screen);
        Assert.Contains("Settings are chosen by the host.", screen);
        Assert.Contains("[Waiting for host]", screen);
        Leave();
    }

    [Fact]
    public void JoinByCodeUpperCasesAndMasksInStreamerMode()
    {
        Game.Fresh();
        using var bob = new RoomPeer("Bob", 76561190000000002);
        string code = PeerRoom(bob);
        try
        {
            Go("MULTIPLAYER"); Go("ROOM LISTING");
            TypeCode("ab1");
            var field = Field("room code");
            field.text = "";
            Game.ShowsSoon("Room codes are 6 characters.");
            Streamer.Value = true;
            Game.Frames(0.1f);
            field.TypeText(code.ToLowerInvariant());
            Assert.Equal(code, field.text);
            Assert.Equal(new string('?', 6), field.textComponent.text);
            field.TypeText("\n");
            Game.Until(() => Code == code, 10, "the room by code");
            Game.ShowsSoon("????");
            Assert.DoesNotContain(code, Game.Screen());
            Game.Click("click to copy");
            Assert.Equal(code, GUIUtility.systemCopyBuffer);
            Game.ShowsSoon("Room code copied to clipboard.");
        }
        finally { Streamer.Value = false; }
        Leave();
    }
    [Fact]
    public void SoloTestRoomFromDeveloperModeShowsItsCode()
    {
        Game.Fresh();
        Go("MULTIPLAYER"); Go("CUSTOM GAME");
        Assert.False(World.Buttons("SOLO TEST").Any());
        Back();
        double scale = Game.Server.TimeScale;
        try
        {
            DevMode.Value = true;
            // The bot match would start 1.5 s (scaled) after the room: far off here.
            Game.Server.TimeScale = 100;
            Go("CUSTOM GAME");
            Go("SOLO TEST  (DEV)");
            Game.ShowsSoon("SOLO TEST SETTINGS  (vs Dev Bot)");
            Game.Click("[Create room]");
            Game.ShowsSoon("PRIVATE ROOM  -  SHARE THIS CODE");
            LCF.Server.Room room;
            lock (Game.Server.Sync) room = Game.Server.Rooms.Values.Single(r => r.Members.Any(m => m.P.SteamId == Game.Id.ToString()));
            Assert.Equal("private", room.Kind);
            Assert.Contains(room.Code, Game.Screen());
            Game.Click("[Cancel]");
            Game.Until(() => ServerRoom(room.Code) == null && InLobby, 10, "the lobby after cancelling");
        }
        finally { DevMode.Value = false; Game.Server.TimeScale = scale; }
    }

    [Fact]
    public void RoomScreenTabsAndHoverHelp()
    {
        Game.Fresh();
        CreateOwnRoom();
        Assert.Contains("Public room", Game.Screen());
        var row = Control("Public room", "Check").transform.parent.GetComponent<RowHint>();
        row.OnPointerEnter(new PointerEventData(EventSystem.current));
        Game.ShowsSoon("Listed in ROOM LISTING. Off: join with the code only.");
        row.OnPointerExit(new PointerEventData(EventSystem.current));
        Tab("Match");
        Game.ShowsSoon("Max deaths");
        Assert.Contains("Moon rerolls", Game.Screen());
        Tab("Game");
        Game.ShowsSoon("Win condition");
        string screen = Game.Screen();
        Assert.Contains("Start alert", screen);
        Assert.Contains("Spawn multiplier", screen);
        Assert.Contains("25 minutes", screen);
        Assert.DoesNotContain("\nAugment\n", screen);
        Leave();
    }

    [Fact]
    public void HostEditsGoToTheServerAndComeBackAsItsOptions()
    {
        Game.Fresh();
        string code = CreateOwnRoom();
        Press(Control("Public room", "Check"));
        Game.ShowsSoon("private room");
        Assert.False((bool)ServerRoom(code).Options["public"]);
        Assert.Equal("custom", (string)ServerRoom(code).Options["preset"]);
        // The server trims the name; its options replace the host's edit once it confirms.
        var name = InputIn("Room name");
        name.ActivateInputField(); Game.Frames(0.05f);
        name.TypeText("  Den  \n");
        Game.ShowsSoon("[Den]");
        Game.Until(() => InputIn("Room name").text == "Den", 5, "the server's name in the field");
        // A refused slot count is not sent and the field goes back.
        var slots = InputIn("Player slots");
        slots.ActivateInputField(); Game.Frames(0.05f);
        slots.TypeText("1\n");
        Game.Frames(0.3f);
        Assert.Equal("28", slots.text);
        Assert.Equal(28, (int)ServerRoom(code).Options["max_players"]);
        Press(Control("Mode", "Value"));
        Game.Click("Teams");
        Game.ShowsSoon("Teams  -  highest team ship value wins");
        Assert.True(World.Buttons("ADD TEAM").Any());
        Tab("Match");
        Press(Control("Preset", "Value"));
        Game.Click("Monster hunter");
        Game.Until(() => (int)ServerRoom(code).Options["lives"] == 1, 5, "the hunter preset on the server");
        Assert.Equal("kills", (string)ServerRoom(code).Options["win_condition"]);
        Press(Control("Max deaths", ">"));
        Game.Until(() => (int)ServerRoom(code).Options["lives"] == 2, 5, "two lives on the server");
        Assert.Equal("custom", (string)ServerRoom(code).Options["preset"]);
        Game.Until(() => Room.State.Options.Lives == 2 && Room.State.Options.Preset == "custom", 5, "the confirmed options");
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
        using var bob = new RoomPeer("Bob", 76561190000000002);
        Joins(bob, code);
        Press(Named("Team0"));
        Game.Until(() => Member("Tester")?.Team == 0 && Member("Tester").Captain, 5, "captain of team 0");
        Assert.Contains("HOST  CPT", Game.Screen());
        Game.Click("ADD TEAM");
        Game.Until(() => Room.State.TeamPalette?.Count == 3, 5, "a third team");
        Assert.NotNull(Named("Team2"));
        bob.Send(new { t = "party_pick_team", team = 0 });
        Game.Until(() => Member("Bob")?.Team == 0, 5, "Bob in team 0");
        try { Game.Click("Bob"); }
        catch (Exception e)
        {
            var acts = Room.Root.GetComponentsInChildren<Transform>(true).First(x => x.name == "Actions");
            throw new Exception(Dump(acts), e);
        }
        CardAction("MAKE CAPTAIN");
        Game.Until(() => Member("Bob").Captain && !Member("Tester").Captain, 5, "Bob captain");
        Game.ShowsSoon("CAPTAIN");
        Game.Click("Bob");
        CardAction("MAKE HOST");
        Game.Until(() => Member("Bob").Host, 5, "Bob host");
        Game.ShowsSoon("[Waiting for host]");
        Assert.False(Control("Public room", "Check").interactable);
        Assert.False(World.Buttons("ADD TEAM").Any());
        Leave();
    }

    [Fact]
    public void KickAndBanNeedASecondClick()
    {
        Game.Fresh();
        string code = CreateOwnRoom();
        using var bob = new RoomPeer("Bob", 76561190000000002);
        Joins(bob, code);
        Game.Click("Bob");
        CardAction("KICK");
        Assert.True(CardButtons("CONFIRM KICK?").Any());
        Game.Frames(0.2f);
        Assert.Equal(2, ServerRoom(code).Members.Count);
        CardAction("CONFIRM KICK?");
        Assert.Equal("You were kicked from the room.", (string)bob.Wait("party_left")["reason"]);
        Game.ShowsSoon("Bob was kicked");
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
        using var bob = new RoomPeer("Bob", 76561190000000002);
        string code = PeerRoom(bob);
        Go("MULTIPLAYER"); Go("ROOM LISTING");
        TypeCode(code);
        Game.Until(() => Code == code, 10, "Bob's room");
        bob.Send(new { t = "party_kick", steam_id = Game.Id.ToString() });
        Game.ShowsSoon("You were kicked from the room.");
        Game.Until(() => InLobby && World.Buttons("REFRESH").Any(), 5, "the room listing again");
    }

    [Fact]
    public void RoleSwitchesBetweenPlayerAndSpectator()
    {
        Game.Fresh();
        string code = CreateOwnRoom();
        Game.Click("[Role: Player]");
        Game.ShowsSoon("[Role: Spectator]");
        Assert.True(ServerRoom(code).Members[0].Spectator);
        Assert.Contains("HOST  SPEC", Game.Screen());
        Assert.Contains("+1 spectating", Game.Screen());
        Game.Click("[Role: Spectator]");
        Game.ShowsSoon("[Role: Player]");
        Assert.False(ServerRoom(code).Members[0].Spectator);
        Leave();
    }

    [Fact]
    public void RoomChatIsSentShownAndStartsOverOnReentry()
    {
        Game.Fresh();
        string code = CreateOwnRoom();
        using var bob = new RoomPeer("Bob", 76561190000000002);
        Joins(bob, code);
        Game.ShowsSoon("Bob joined the room");
        var chat = ChatField();
        Game.Key("Slash");
        Game.Until(() => chat.isFocused, 2, "the chat field focused by '/'");
        chat.TypeText("hello room\n");
        bob.Wait("party_chat", m => (string)m["text"] == "hello room");
        Game.ShowsSoon("hello room");
        bob.Send(new { t = "chat", text = "hi Tester" });
        Game.ShowsSoon("hi Tester");
        Leave();
        bob.Send(new { t = "chat", text = "while you were away" });
        ToListing();
        TypeCode(code);
        Game.Until(() => Code == code, 10, "the room again");
        bob.Send(new { t = "chat", text = "welcome back" });
        Game.ShowsSoon("welcome back");
        string screen = Game.Screen();
        Assert.DoesNotContain("hello room", screen);
        Assert.DoesNotContain("while you were away", screen);
        Leave();
    }

    [Fact]
    public void HostStartsTheGameUpToTheSetup()
    {
        Game.Fresh();
        double scale = Game.Server.TimeScale;
        string code = CreateOwnRoom();
        try
        {
            Game.Server.TimeScale = 0.05;
            ChatField().TypeText("gl hf\n");
            Game.ShowsSoon("gl hf");
            Game.Click("[Start  -  1 player]");
            Game.Until(() => Core.I.Match?.IsParty == true, 10, "the party setup");
            Assert.Equal(Game.Id.ToString(), Core.I.Match.Me.SteamId);
            Assert.True(ServerRoom(code).InGame);
            Game.Until(() => Core.I.Ui.Setup.Root.gameObject.activeInHierarchy, 10, "the setup screen");
            // The room's chat goes on in the setup screen.
            Game.Until(() => Core.I.Ui.Setup.Root.GetComponentsInChildren<TMP_Text>().Any(t => t.text.Contains("gl hf")), 5, "the room chat in the setup");
        }
        finally
        {
            Core.I.Net.Send(new { t = "forfeit" });
            Game.Until(() => { lock (Game.Server.Sync) return !ServerRoom(code).InGame; }, 10, "the run to end");
            Game.Server.TimeScale = scale;
        }
    }

    [Fact]
    public void QuickPlayCountsDownOnceTwoAreIn()
    {
        Game.Fresh();
        Go("MULTIPLAYER");
        Game.Click("QUICK PLAY");
        Game.Until(() => Room.State?.Kind == "quick", 10, "the quick play room");
        Game.ShowsSoon("[Waiting for 2 players]");
        Assert.Contains("quickplay", Game.Screen());
        Assert.DoesNotContain("click to copy", Game.Screen());
        using var bob = new RoomPeer("Bob", 76561190000000002);
        bob.Send(new { t = "queue_quick" });
        Game.ShowsSoon("Starts in 1");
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
        Assert.True(Room.Root.GetComponentsInChildren<Transform>(true).Single(t => t.name == "Escape confirmation").gameObject.activeInHierarchy);
        Assert.Equal(code, Code);
        Game.Key("Escape");
        Game.Until(() => InLobby, 5, "the lobby");
        Assert.Null(ServerRoom(code));
    }

    [Fact]
    public void RunningRoomGameCanBeWatchedFromTheRoom()
    {
        Game.Fresh();
        double scale = Game.Server.TimeScale;
        using var bob = new RoomPeer("Bob", 76561190000000002);
        string code = PeerRoom(bob);
        try
        {
            Game.Server.TimeScale = 0.02;
            bob.Send(new { t = "party_start" });
            bob.Wait("party_setup");
            Go("MULTIPLAYER"); Go("ROOM LISTING");
            Game.ShowsSoon("IN GAME");
            TypeCode(code);
            Game.Until(() => Code == code, 10, "the running room");
            Game.Until(() => { lock (Game.Server.Sync) return ServerRoom(code).Match.Phase != "setup"; }, 20, "the setup to end");
            Game.ShowsSoon("[Spectate the game]");
            Game.Click("[Spectate the game]");
            Game.Until(() => Core.I.Match?.IsSpectator == true, 10, "the watch session");
        }
        finally
        {
            Game.Server.TimeScale = scale;
            bob.Send(new { t = "forfeit" });
            Core.I.Match = null;
        }
    }

}

/// <summary>
/// A second player like the harness's Peer, over the framework's own WebSocket client: this test
/// assembly never names websocket-sharp, whose reference Mono gives up on for good when it is
/// touched before the plug-in's resolver exists.
/// </summary>
public sealed class RoomPeer : IDisposable
{
    readonly System.Net.WebSockets.ClientWebSocket _ws = new();
    readonly System.Collections.Concurrent.ConcurrentQueue<Newtonsoft.Json.Linq.JObject> _inbox = new();
    readonly System.Collections.Generic.List<Newtonsoft.Json.Linq.JObject> _seen = new();
    public readonly string SteamId, Name;
    string _fault;

    public RoomPeer(string name, ulong steamId)
    {
        Game.Boot();
        Name = name; SteamId = steamId.ToString();
        _ws.ConnectAsync(new Uri("ws://127.0.0.1:" + Game.Server.Port + "/ws"), System.Threading.CancellationToken.None).Wait(5000);
        System.Threading.Tasks.Task.Run(Receive);
        Send(new { t = "hello", steam_id = SteamId, name, version = 10, ticket = "00", integrity = new { plugins = new[] { "mirilio.lcf" } }, game_version = 81 });
        Wait("welcome");
    }

    async System.Threading.Tasks.Task Receive()
    {
        var buffer = new byte[1 << 16];
        var text = new System.IO.MemoryStream();
        try
        {
            while (_ws.State == System.Net.WebSockets.WebSocketState.Open)
            {
                var r = await _ws.ReceiveAsync(new ArraySegment<byte>(buffer), System.Threading.CancellationToken.None);
                if (r.MessageType == System.Net.WebSockets.WebSocketMessageType.Close) break;
                text.Write(buffer, 0, r.Count);
                if (!r.EndOfMessage) continue;
                _inbox.Enqueue(Newtonsoft.Json.Linq.JObject.Parse(System.Text.Encoding.UTF8.GetString(text.ToArray())));
                text.SetLength(0);
            }
        }
        catch (Exception e) { _fault = e.ToString(); }
    }

    public void Send(object message)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(message));
        lock (_ws) _ws.SendAsync(new ArraySegment<byte>(bytes), System.Net.WebSockets.WebSocketMessageType.Text, true, System.Threading.CancellationToken.None).Wait(5000);
    }

    /// <summary>The next message of this type; frames run meanwhile.</summary>
    public Newtonsoft.Json.Linq.JObject Wait(string type, Func<Newtonsoft.Json.Linq.JObject, bool> which = null, float seconds = 10)
    {
        Newtonsoft.Json.Linq.JObject found = null;
        Game.Until(() =>
        {
            while (_inbox.TryDequeue(out var m)) _seen.Add(m);
            found = _seen.FirstOrDefault(m => (string)m["t"] == type && (which == null || which(m)));
            if (found != null) _seen.Remove(found);
            return found != null;
        }, seconds, "message '" + type + "' to " + Name + " (seen: " + string.Join(", ", _seen.Select(m => (string)m["t"])) + ") " + _ws.State + " " + _fault);
        return found;
    }

    public void Dispose()
    {
        try { Send(new { t = "leave" }); } catch { }
        try { _ws.CloseAsync(System.Net.WebSockets.WebSocketCloseStatus.NormalClosure, "", System.Threading.CancellationToken.None).Wait(2000); } catch { }
        _ws.Dispose();
    }
}
