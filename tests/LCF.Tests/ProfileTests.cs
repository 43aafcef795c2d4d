/*
 * Drives the profile popup, ranked leaderboard, badges, site pictures and tool layout editor by
 * clicking through the lobby UI against the in-process server. Go reads the lobby's private _busy
 * flag by reflection and waits for it to drop before each click. Tests that change a player's
 * server record do so under Server.Sync and put it back in finally, so later tests see the default
 * state. The tool layout tests delete the layout file and clear ToolLayout's static cache around
 * each run, which makes the next read behave like a fresh start.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using LCF.Game;
using LCF.UI;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace LCF.Tests;

/// <summary>The profile popup, the leaderboard, badges and the pictures from the site.</summary>
public class ProfileTests
{
    // Booted before any test method that names the server is compiled (it needs the plug-in's resolver).
    public ProfileTests() => Game.Boot();

    /// <summary>
    /// A fixed SteamId for the extra peer, so its server record can be found by key.
    /// </summary>
    const ulong BobId = 76561190000013002;
    /// <summary>
    /// The local player's id as a string, the key the server records and avatar names use.
    /// </summary>
    static string Me => Game.Id.ToString();

    /// <summary>
    /// The slide flag is private, hence the reflection; if the field is renamed this becomes null
    /// and every Go fails.
    /// </summary>
    static readonly System.Reflection.FieldInfo Sliding =
        typeof(LobbyScreen).GetField("_busy", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

    /// <summary>Clicks a lobby bar once the page slide has ended (bars ignore clicks while it runs).</summary>
    internal static void Go(string label)
    {
        // Until fails the test with this label if the slide has not ended within the limit of 5.
        Game.Until(() => !(bool)Sliding.GetValue(Core.I.Ui.Lobby), 5, "the page slide");
        Game.Click(label);
    }

    /// <summary>Clicks the button labelled exactly so (Click matches a part: "EDIT" is in "CREDITS").</summary>
    static void ClickExact(string label) =>
        Example.World.Buttons(label).First(b => b.GetComponentsInChildren<TMPro.TMP_Text>().Any(t => t.text == label)).onClick.Invoke();

    /// <summary>Closes a profile popup a failed test may have left open.</summary>
    internal static void ClosePopup() { if (Game.Screen().Contains("[ View Full Profile ]")) Game.Key("Escape"); }

    [Fact]
    public void ProfileOfYourOwnOpensFromTheChipWithTheSiteAndEdit()
    {
        // Fresh resets the game, so the title screen and the player chip are showing.
        Game.Fresh();
        Go("TESTER");
        Game.ShowsSoon("[ View Full Profile ]");
        string s = Game.Screen();
        foreach (var text in new[] { "Tester", "RANKED", "DAILY  -  FIRST RUN", "RECORD", "not played today", "[EDIT]" })
            Assert.Contains(text, s);
        // Steam has no avatar for anyone here: the placeholder stays and nothing breaks.
        Game.Frames(0.3f);
        // Avatars are named by id, so every copy of the local avatar is found, and each must keep
        // a null texture.
        var avatars = UnityEngine.Object.FindObjectsOfType<RawImage>().Where(a => a.name == "Avatar:" + Me).ToList();
        Assert.NotEmpty(avatars);
        Assert.All(avatars, a => Assert.Null(a.texture));
        Assert.DoesNotContain("Avatar request failed", Game.Log.ToString());

        Game.Click("View Full Profile");
        // The full-profile link opens the site's player page, which the test server serves with
        // the player's name in it.
        Assert.Equal(Game.HttpBase + "/players/" + Me, Application.LastOpenedUrl);
        using (var web = new WebClient()) Assert.Contains("Tester", web.DownloadString(Application.LastOpenedUrl));

        // The edit link opens the LCF settings page and closes the popup.
        ClickExact("EDIT");
        Game.ShowsSoon("YOUR BADGES");
        Assert.True(Core.I.Ui.Lobby.LcfSettingsPageOpen);
        Assert.DoesNotContain("View Full Profile", Game.Screen());
        // Back returns to the title screen, not to the popup.
        Go("[Back]");
        Game.Until(() => !Core.I.Ui.Lobby.LcfSettingsPageOpen, 5, "the settings page closing");
        Game.ShowsSoon("DAILY CHALLENGE");
        Assert.Equal(LobbyScreen.Mode.Title, Core.I.Ui.Lobby.Current);
    }

    [Fact]
    public void ProfileLeaderboardListsTheLadderAndARowOpensThePlayer()
    {
        Game.Fresh();
        using var bob = new Peer("Bob", BobId);
        // The peer's record is set under the server lock: 5 ranked games, 4 wins, rating 9000.
        var p = Game.Server.Players[bob.SteamId];
        lock (Game.Server.Sync) { p.RankedGames = 5; p.Games = 5; p.Wins = 4; p.Tr = 9000; }
        try
        {
            Go("MULTIPLAYER");
            Go("RANKED MATCH");
            Go("LEADERBOARD");
            Game.ShowsSoon("RANKED PLAYERS");
            string s = Game.Screen();
            // The total counts ranked non-bot players straight from the server, so the header
            // check holds whatever other players exist.
            int total; lock (Game.Server.Sync) total = Game.Server.Players.Values.Count(x => x.RankedGames > 0 && !x.Bot);
            Assert.Contains($"TOP {total} OF {total} RANKED PLAYERS", s);
            // Each row is drawn as four lines from its rank onward; the rating prints with a
            // thousands separator and two decimals, so 9000 becomes 9,000.00.
            var row = s.Split('\n').SkipWhile(l => !l.Contains("[#1]")).Take(4).ToList();
            Assert.Equal(new[] { "[#1]", "[BOB]", "[9,000.00]", "[4 / 5]" }, row.Select(l => l.Trim()));

            Game.Click("BOB");
            Game.ShowsSoon("LADDER CHAMPION");
            s = Game.Screen();
            Assert.Contains("Bob", s);
            Assert.Contains("4 / 5", s.Split('\n'));
            // 4 wins out of 5 games gives 0.8, shown as 80.0%.
            Assert.Contains("wins  -  80.0%", s);

            // Escape closes the player popup and leaves the leaderboard page open.
            Game.Key("Escape");
            Assert.DoesNotContain("LADDER CHAMPION", Game.Screen());
            Assert.Contains("RANKED / LEADERBOARD", Game.Screen());
        }
        finally { ClosePopup(); lock (Game.Server.Sync) { p.RankedGames = 0; p.Games = 0; p.Wins = 0; p.Tr = 1000; } }
    }

    [Fact]
    public void ProfileBadgeIsWornAndTakenOffGivingItsPrefix()
    {
        Game.Fresh();
        // Badge 2 is granted on the server; the settings page lists owned badges only.
        Game.Server.GrantBadge(Me, 2);
        try
        {
            Go("CONFIG");
            Go("LCF SETTINGS");
            Game.ShowsSoon("YOUTUBER");
            string s = Game.Screen();
            Assert.Contains("TIER - ", s);
            Assert.Contains("Makes videos about LCF.", s);
            Assert.DoesNotContain("DEVELOPER", s);   // not owned
            Assert.DoesNotContain("WORN", s);

            Game.Click("YOUTUBER");
            // Wearing a badge goes through the server, so the test waits for the local profile's
            // prefix to change.
            Game.Until(() => Core.I.Net.Me.Prefix?.Text == "YT", 10, "the YT prefix");
            Game.ShowsSoon("WORN");
            Assert.Contains("NOW: [YT] Tester", Game.Screen());
            // The prefix carries its two colours as a gradient link.
            var hint = UnityEngine.Object.FindObjectsOfType<TMPro.TMP_Text>().Single(t => t.text.Contains("NOW:"));
            // The prefix text sits inside a link that carries the colour pair as
            // lcfg|first|second, which the gradient reads.
            Assert.Contains("<color=#ff0000><link=\"lcfg|#ff0000|#ffe3c4\">[YT]</link></color>", hint.text);
            Assert.Equal(2L, Core.I.Net.Me.WornBadge);

            // Clicking the worn badge again takes it off.
            Game.Click("YOUTUBER");
            Game.Until(() => Core.I.Net.Me.Prefix == null, 10, "the prefix taken off");
            Game.Frames(0.2f);
            s = Game.Screen();
            Assert.DoesNotContain("WORN", s);
            Assert.DoesNotContain("NOW:", s);
        }
        finally
        {
            // Restores the record: the grant is removed and both worn slots are emptied.
            lock (Game.Server.Sync) { var me = Game.Server.Players[Me]; me.Granted.Remove(2); me.Worn = new long?[2]; }
        }
    }

    [Fact]
    public void ProfileRankAndBadgePicturesComeFromTheSite()
    {
        Game.Fresh();
        Game.Server.GrantBadge(Me, 3);
        try
        {
            Go("CONFIG");
            Go("LCF SETTINGS");
            Game.ShowsSoon("BETA TESTER");
            // The badge icons were drawn before their picture arrived; it is swapped into each.
            Game.Until(() =>
            {
                // Every icon for badge 3 must end up with the picture; the texture name holds the
                // path it was fetched from.
                var icons = UnityEngine.Object.FindObjectsOfType<WornBadgeTag>().Where(t => t.Id == 3).ToList();
                return icons.Count > 0 && icons.All(t => t.GetComponent<Image>().sprite?.texture?.name?.Contains("/api/badges/3/image.png") == true);
            }, 10, "the badge picture on its icons");
            var badge = UnityEngine.Object.FindObjectsOfType<WornBadgeTag>().First(t => t.Id == 3).GetComponent<Image>().sprite.texture;
            Assert.Equal(128, badge.width);
            // Only tags with a known rank or the unknown placeholder are checked; each must get a
            // 256-pixel picture from its rank's path.
            var ranks = UnityEngine.Object.FindObjectsOfType<RankBadgeTag>().Where(t => UiKit.HasRank(t.Rank) || t.Rank == Net.Proto.UnknownRank).ToList();
            Assert.NotEmpty(ranks);
            foreach (var tag in ranks)
            {
                var tex = tag.GetComponent<Image>().sprite?.texture;
                Assert.NotNull(tex);
                Assert.Contains("/api/ranks/" + tag.Rank + ".png", tex.name);
                Assert.Equal(256, tex.width);
            }
        }
        finally { lock (Game.Server.Sync) Game.Server.Players[Me].Granted.Remove(3); }
    }
}

/// <summary>The tool layout editor under Config.</summary>
public class ProfileToolLayoutTests
{
    // Booted before any test method that names the server is compiled (it needs the plug-in's resolver).
    public ProfileToolLayoutTests() => Game.Boot();

    /// <summary>
    /// The tool layout file, kept in the same config directory as the furniture one.
    /// </summary>
    static string LayoutFile => Path.Combine(Game.ConfigDir, "mirilio.lcf.tools.json");

    /// <summary>What a new start of the game would do: forget the loaded layout.</summary>
    static void NextStart() =>
        typeof(ToolLayout).GetField("_layout", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.SetValue(null, null);

    /// <summary>
    /// Tiles are named by slot id, such as keys:1; Single fails if a slot is missing or drawn
    /// twice.
    /// </summary>
    static RectTransform Tile(string id) => UnityEngine.Object.FindObjectsOfType<ToolLayoutDrag>()
        .Select(d => (RectTransform)d.transform).Single(t => t.name == id);

    /// <summary>
    /// Removes both the file and the cached layout, so each test starts from defaults.
    /// </summary>
    static void Clean() { File.Delete(LayoutFile); NextStart(); }

    /// <summary>
    /// Euclidean distance between two points: (0,0) to (3,4) gives 5.
    /// </summary>
    static float Gap(Vector2 a, Vector2 b) => (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y));

    [Fact]
    public void ProfileToolLayoutEditorSelectsDragsSavesResetsAndCloses()
    {
        Game.Fresh();
        Clean();
        try
        {
            ProfileTests.Go("CONFIG");
            ProfileTests.Go("TOOL LAYOUT");
            Game.ShowsSoon("SHIP TOOL LAYOUT");
            string s = Game.Screen();
            foreach (var text in new[] { "COCKPIT", "SHIP DOOR", "SELECT A TOOL", "×5", "×3", "×2", "[SAVE]", "[DEFAULT LAYOUT]", "[CLOSE]" })
                Assert.Contains(text, s);
            var tiles = UnityEngine.Object.FindObjectsOfType<ToolLayoutDrag>();
            // One tile per slot, each with an icon sprite from the LCF tool textures.
            Assert.Equal(ToolLayout.Slots.Count, tiles.Length);
            Assert.All(tiles, t => Assert.StartsWith("LCF tool ", t.GetComponentsInChildren<Image>().Single(i => i.name == "Icon").sprite.texture.name));
            // Out of the game the furniture is drawn where it stands by default.
            foreach (var piece in new[] { "Cupboard", "Terminal", "Bunkbeds" })
                Assert.Contains(piece, s, StringComparison.OrdinalIgnoreCase);

            // Press the lockpicker tile and drag it 30 units left and 40 up (towards the cockpit).
            var tile = Tile("keys:1");
            // Pointer positions are built in the floor's local space and turned into world space,
            // so the offsets below are in the tile's own anchored units.
            var floor = (RectTransform)tile.parent;
            var home = tile.anchoredPosition;
            var drag = tile.GetComponent<ToolLayoutDrag>();
            PointerEventData At(Vector2 local) => new PointerEventData(EventSystem.current)
            { button = PointerEventData.InputButton.Left, position = floor.TransformPoint(new Vector3(local.x, local.y, 0)) };
            // Pressing the tile selects it and shows its name and count.
            drag.OnPointerDown(At(home));
            Assert.Contains("Lockpicker  ×2", Game.Screen());
            drag.OnBeginDrag(At(home));
            // Two drag steps, the last at (-30, 40); the tile must end within 1 unit of that
            // point.
            drag.OnDrag(At(home + new Vector2(-15, 20)));
            drag.OnDrag(At(home + new Vector2(-30, 40)));
            drag.OnEndDrag(At(home + new Vector2(-30, 40)));
            var moved = tile.anchoredPosition;
            Assert.True(Gap(moved, home + new Vector2(-30, 40)) < 1f, "tile at " + moved + " from " + home);

            Game.Click("SAVE");
            Game.ShowsSoon("LAYOUT SAVED");
            var saved = JObject.Parse(File.ReadAllText(LayoutFile));
            // The file holds ToolLayout's stored position, not the anchored one; it must differ
            // from the default and match the file to 3 decimal places.
            var want = ToolLayout.Position("keys:1");
            Assert.True(Gap(want, ToolLayout.Defaults()["keys:1"]) > 0.01f);
            Assert.Equal(want.x, (float)saved["keys:1"]![0], 3);
            Assert.Equal(want.y, (float)saved["keys:1"]![1], 3);
            // Every slot is written, not only the one that moved.
            Assert.Equal(ToolLayout.Slots.Count, saved.Count);

            // Default layout moves the tiles home on screen only; the file keeps the saved value
            // until the next save.
            Game.Click("DEFAULT LAYOUT");
            Assert.Equal(home, Tile("keys:1").anchoredPosition);
            Assert.DoesNotContain("LAYOUT SAVED", Game.Screen());
            Assert.Equal(want.x, (float)JObject.Parse(File.ReadAllText(LayoutFile))["keys:1"]![0], 3);   // not saved

            Game.Click("CLOSE");
            Assert.DoesNotContain("SHIP TOOL LAYOUT", Game.Screen());
            Assert.Contains("FURNITURE LAYOUT", Game.Screen());

            // Opened again it shows the saved layout; Escape and then Back close only the editor.
            ProfileTests.Go("TOOL LAYOUT");
            Game.ShowsSoon("SHIP TOOL LAYOUT");
            // Reopened, the tile comes back to its dragged spot within half a unit.
            Assert.True(Gap(moved, Tile("keys:1").anchoredPosition) < 0.5f);
            Game.Key("Escape");
            Assert.DoesNotContain("SHIP TOOL LAYOUT", Game.Screen());
            Assert.Contains("FURNITURE LAYOUT", Game.Screen());
            ProfileTests.Go("TOOL LAYOUT");
            Game.ShowsSoon("SHIP TOOL LAYOUT");
            Game.Click("[Back]");
            Assert.DoesNotContain("SHIP TOOL LAYOUT", Game.Screen());
            Assert.Contains("FURNITURE LAYOUT", Game.Screen());
        }
        finally { Clean(); }
    }

    [Fact]
    public void ProfileToolLayoutSavedOnDiskIsReadBackOnTheNextStart()
    {
        Game.Fresh();
        try
        {
            // Three entries: one valid pair, one outside the accepted range and one that is not a
            // pair at all.
            File.WriteAllText(LayoutFile, "{ \"shovel:0\": [0.25, 0.75], \"jetpack:0\": [1.5, 0.5], \"tzp:0\": \"x\" }");
            // Clears the cache, so the next Position call reads the file.
            NextStart();
            var defaults = ToolLayout.Defaults();
            Assert.Equal(new Vector2(0.25f, 0.75f), ToolLayout.Position("shovel:0"));
            Assert.Equal(defaults["jetpack:0"], ToolLayout.Position("jetpack:0"));   // out of range
            Assert.Equal(defaults["tzp:0"], ToolLayout.Position("tzp:0"));           // not a pair

            ProfileTests.Go("CONFIG");
            ProfileTests.Go("TOOL LAYOUT");
            Game.ShowsSoon("SHIP TOOL LAYOUT");
            // The editor starts from what was read: saved as it stands, the file keeps it.
            Game.Click("SAVE");
            Game.ShowsSoon("LAYOUT SAVED");
            var saved = JObject.Parse(File.ReadAllText(LayoutFile));
            // Saving rewrites the file from what was read: the valid pair is kept and the rejected
            // entries are replaced by their defaults.
            Assert.Equal(new[] { 0.25f, 0.75f }, saved["shovel:0"]!.Values<float>());
            Assert.Equal(new[] { defaults["jetpack:0"].x, defaults["jetpack:0"].y }, saved["jetpack:0"]!.Values<float>());
            Game.Click("CLOSE");
        }
        finally { Clean(); }
    }
}
