/*
 * Tests for the augment mode: a room offers three rounds of three cards, the player picks them by
 * key or click, and each picked augment changes only the local player and is undone when the
 * server's confirmed list no longer holds it. AugmentKit starts an augment round, replays the
 * server's augment_picked confirmation and finds cards by their button names. AugmentVanilla lets
 * a test run code as if it were the game's own method body, after every other prefix, so the tests
 * can check what the plug-in's prefixes and postfixes did around it. Each test clears the augment
 * screen or the Body hook so later tests start clean.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using GameNetcodeStuff;
using HarmonyLib;
using LCF.Game;
using LCF.UI;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.UI;
using Xunit;

namespace LCF.Tests;

/// <summary>
/// An augment room run on the stand-in round (DirectorTests' Round): picks arrive as Core handles
/// augment_picked, and the game's own frame work (stamina regained, sinking, battery drain, a grab or a
/// slot switch) is played by a test prefix that runs inside the patched method, after the plug-in's prefixes.
/// </summary>
static class AugmentKit
{
    /// <summary>
    /// Starts a party in augment mode and lands the round, then returns the same Round so tests can
    /// write using var r = AugmentKit.Run(new Round()).
    /// </summary>
    public static Round Run(Round r)
    {
        r.Party(new { mode = "augment" });
        r.GoAndLand();
        return r;
    }

    /// <summary>The server's confirmation of the picks so far.</summary>
    public static void Picked(params string[] ids)
    {
        // round is one less than the number of ids, so three ids confirm round 2; with no ids it
        // is round 0, id is null and selected is empty, which the effect tests use to clear every
        // augment and check the values come back. One host step lets the confirmation take effect
        // before the caller asserts.
        Round.Route("augment_picked", new { match_id = Core.I.Match.MatchId, round = Math.Max(0, ids.Length - 1), id = ids.LastOrDefault(), selected = ids });
        HostLoop.Step();
    }

    /// <summary>
    /// Only active buttons named Hit_ count as cards, and sorting by sibling index puts them in the
    /// order the number keys use, so cards[1] is the card that Digit2 picks.
    /// </summary>
    public static Button[] Cards() => UnityEngine.Object.FindObjectsOfType<Button>()
        .Where(b => b.name.StartsWith("Hit_") && b.gameObject.activeInHierarchy).OrderBy(b => b.transform.GetSiblingIndex()).ToArray();

    /// <summary>
    /// Drops the four-character Hit_ prefix, so a button named Hit_key_master gives key_master.
    /// </summary>
    public static string Id(Button card) => card.name.Substring(4);

    /// <summary>
    /// Escaping the part makes characters such as + or . in a description match themselves, so the
    /// count is of plain occurrences.
    /// </summary>
    public static int Count(string text, string part) => Regex.Matches(text, Regex.Escape(part)).Count;

    /// <summary>
    /// Places the object and spawns its NetworkObject before the component is added, so T is added
    /// to an object that is already spawned at that position and layer.
    /// </summary>
    public static T Thing<T>(string name, Vector3 at, int layer = 0) where T : Component
    {
        var go = new GameObject(name) { layer = layer };
        go.transform.position = at;
        go.AddComponent<NetworkObject>().Spawn();
        return go.AddComponent<T>();
    }

    /// <summary>
    /// Runs a no-argument instance method by name, private ones included, so a test can drive the
    /// player's own handlers such as BeginGrabObject; a name that does not resolve fails the call.
    /// </summary>
    public static void Call(object target, string method) =>
        target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(target, null);
}

/// <summary>The game's work inside a patched method, between the plug-in's prefixes and postfixes.</summary>
sealed class AugmentVanilla : IDisposable
{
    /// <summary>
    /// Harmony id for these patches only, so Dispose removes them and leaves the plug-in's patches
    /// in place.
    /// </summary>
    const string Id = "lcf.tests.augments";
    /// <summary>
    /// Shared by every instance: a test sets it to act as the game's frame work and sets it back to
    /// null when done; the arguments are the patched object and the patched method's name.
    /// </summary>
    public static Action<object, string> Body;
    readonly Harmony _harmony = new(Id);

    public AugmentVanilla()
    {
        // Priority.Last orders this prefix after the plug-in's prefixes, so Body sees the state
        // those prefixes left and the plug-in's postfixes see what Body changed.
        var prefix = new HarmonyMethod(typeof(AugmentVanilla).GetMethod(nameof(Prefix), BindingFlags.Static | BindingFlags.NonPublic)) { priority = Priority.Last };
        foreach (var name in new[] { "Update", "LateUpdate", "BeginGrabObject", "SwitchItem_performed" })
            _harmony.Patch(AccessTools.Method(typeof(PlayerControllerB), name), prefix);
        _harmony.Patch(AccessTools.Method(typeof(GrabbableObject), "Update"), prefix);
    }

    static void Prefix(object __instance, MethodBase __originalMethod, bool __runOriginal)
    {
        // __runOriginal is false when an earlier prefix skipped the original, and then Body is not
        // called either; the tests use a Body that never ran (seen stays null) to show that the
        // plug-in blocked the call.
        if (__runOriginal) Body?.Invoke(__instance, __originalMethod.Name);
    }

    /// <summary>
    /// Clears Body before unpatching so a test that ends early cannot leave a hook behind.
    /// </summary>
    public void Dispose() { Body = null; _harmony.UnpatchAll(Id); }
}

public class AugmentOfferTests
{
    /// <summary>
    /// Each test class boots the game first so Core, the server and the UI exist before a Round is
    /// built.
    /// </summary>
    public AugmentOfferTests() => Game.Boot();

    [Fact]
    public void ServerOffersThreeRoundsOfCardsPickedByKeyClickAndKeyIntoTheTray()
    {
        using var r = new Round();
        string me = Game.Id.ToString();
        // The time scale and the granted badge are changed for this test only and are put back in
        // the finally block, as is the player's room.
        double scale = Game.Server.TimeScale;
        Game.Server.GrantBadge(me, 1);
        Game.Server.TimeScale = 0.2;
        var screen = Core.I.Ui.Augments;
        try
        {
            Core.I.Net.Send(new { t = "create_party", options = new { name = "Augments", @public = false, moon = "Experimentation", ban_count = 0, @event = "none", mode = "augment" } });
            Game.Until(() => Core.I.Ui.Room.InRoom, 10, "the room");
            Core.I.Net.Send(new { t = "party_start" });
            Game.Until(() => GameDirector.HostedMatch, 20, "the run to begin");
            r.Load();
            Game.Until(() => screen.Visible, 20, "the first offer");
            Assert.Equal(MatchPhase.Playing, Core.I.Match.Phase);

            // Three cards with icon, name and description; the game goes on but the player's input is held.
            var cards = AugmentKit.Cards();
            Assert.Equal(3, cards.Length);
            Game.Until(() => cards.All(c => c.interactable), 5, "the deal");
            string shown = Game.Screen();
            // The header shows the round out of three and a seconds countdown; \d+ allows any
            // value because the countdown keeps running.
            Assert.Matches(@"AUGMENT  1 / 3     ·     \d+s", shown);
            foreach (var card in cards)
            {
                var entry = AugmentCatalog.Find(AugmentKit.Id(card));
                Assert.Contains(entry.Name, shown);
                Assert.Contains(entry.Description, shown);
                // Each card's face is a sibling named Augment_ plus the id, under the same parent
                // as its hit button.
                var face = card.transform.parent.Find("Augment_" + entry.Id);
                Assert.NotNull(face.Find("Icon").GetComponent<Image>().sprite);
            }
            // The overlay holds input with the same flags that chat typing uses and frees the
            // cursor; all of these must be undone after the third pick.
            Assert.True(r.Me.disableLookInput && r.Me.disableMoveInput && r.Me.isTypingChat);
            Assert.Equal(CursorLockMode.None, Cursor.lockState);

            // Hovering the second card puts its name and full effect in the header.
            var second = AugmentCatalog.Find(AugmentKit.Id(cards[1]));
            cards[1].GetComponent<AugmentCardFocus>().OnPointerEnter(new PointerEventData(EventSystem.current));
            HostLoop.Step();
            shown = Game.Screen();
            Assert.DoesNotContain("Choose an augment", shown);
            // The description appears twice, once on the card and once in the header, and the
            // header's default prompt is gone.
            Assert.Equal(2, AugmentKit.Count(shown, second.Description));

            // Key 2 sends the pick and waits for the server.
            Keyboard.Press(Key.Digit2);
            HostLoop.Step();
            Assert.Contains("CONFIRMING YOUR CHOICE...", Game.Screen());
            var pick = r.Sent("augment_pick");
            Assert.Equal(second.Id, (string)pick["id"]);
            // The first offer's pick is sent as round 0; the next confirmation round follows from
            // AugmentKit.Picked's count of ids.
            Assert.Equal(0, (int)pick["round"]);

            // The confirmed card flies to the tray and the next offer follows; a click picks there.
            Game.ShowsSoon("AUGMENT  2 / 3");
            Assert.Equal(new[] { second.Id }, Core.I.Match.SelectedAugments);
            cards = AugmentKit.Cards();
            // A card that has been picked is not offered again in a later round.
            Assert.DoesNotContain(second.Id, cards.Select(AugmentKit.Id));
            Game.Until(() => cards.All(c => c.interactable), 5, "the second deal");
            cards[0].onClick.Invoke();
            Assert.Equal(AugmentKit.Id(cards[0]), (string)r.Sent("augment_pick")["id"]);

            Game.ShowsSoon("AUGMENT  3 / 3");
            cards = AugmentKit.Cards();
            Game.Until(() => cards.All(c => c.interactable), 5, "the third deal");
            Keyboard.Press(Key.Digit3);
            Assert.Equal(AugmentKit.Id(cards[2]), (string)r.Sent("augment_pick")["id"]);

            // After the third the overlay fades, input comes back and the tray holds all three.
            Game.Until(() => !screen.Visible, 10, "the overlay to close");
            Assert.Equal(3, Core.I.Match.SelectedAugments.Count);
            Assert.False(r.Me.disableLookInput || r.Me.disableMoveInput || r.Me.isTypingChat);
            shown = Game.Screen();
            foreach (var id in Core.I.Match.SelectedAugments) Assert.Contains(AugmentCatalog.Find(id).Name, shown);
        }
        finally
        {
            Game.Server.TimeScale = scale;
            // Locks on the server's Sync object while removing the badge, because the server's
            // player table is shared with its own loop.
            lock (Game.Server.Sync) if (Game.Server.Players.TryGetValue(me, out var p)) p.Granted.Remove(1);
            Core.I.Net.Send(new { t = "forfeit" });
            Core.I.Net.Send(new { t = "leave" });
            Game.Frames(0.3f);
            // Reset runs after leave and a short wait, so the screen starts clean for the next
            // test even if an assert failed.
            Core.I.Ui.Augments.Reset();
        }
    }

    [Fact]
    public void OfferWaitsItsTimeStopsTheJetpackAndProtectsThePlayerUntilTenSecondsAfter()
    {
        using var r = AugmentKit.Run(new Round());
        try
        {
            var pack = AugmentKit.Thing<JetpackItem>("Jetpack", Vector3.zero);
            // The player holds a jetpack that is running, so the test can see the offer switch it
            // off when the overlay opens.
            r.Jetpack.syncUseFunction = true;
            pack.itemProperties = r.Jetpack;
            pack.isHeld = pack.isBeingUsed = pack.jetpackActivated = true;
            pack.playerHeldBy = pack.previousPlayerHeldBy = r.Me;
            r.Me.currentlyHeldObjectServer = pack;

            // show_in_ms 1000 delays the overlay by one second; the damage and the kill that
            // follow are both ignored, so protection starts when the offer arrives, not when it
            // appears.
            Round.Route("augment_offer", new { match_id = Core.I.Match.MatchId, round = 0, choices = new[] { "key_master", "lucky_strike", "battery_saver" }, timeout_ms = 5000, show_in_ms = 1000 });
            r.Me.DamagePlayer(30, CauseOfDeath.Mauling);
            r.Me.KillPlayer(CauseOfDeath.Mauling);
            Assert.Equal(100, r.Me.health);
            Assert.False(r.Me.isPlayerDead);

            // At 0.8 s the overlay is still hidden and the jetpack still runs; by 1.2 s it is
            // shown and the jetpack has stopped.
            Game.Frames(0.8f);
            Assert.False(Core.I.Ui.Augments.Visible);
            Assert.True(pack.isBeingUsed);
            Game.Frames(0.4f);
            Assert.True(Core.I.Ui.Augments.Visible);
            Assert.False(pack.isBeingUsed);

            AugmentKit.Picked("key_master", "lucky_strike", "battery_saver");
            Game.Until(() => !Core.I.Ui.Augments.Visible, 5, "the overlay to close");
            // After the overlay closes the player stays protected: 30 damage at 9.5 s is ignored,
            // and 0.7 s later (past ten seconds) it lands and health goes 100 to 70.
            Game.Frames(9.5f);
            r.Me.DamagePlayer(30, CauseOfDeath.Mauling);
            Assert.Equal(100, r.Me.health);
            Game.Frames(0.7f);
            r.Me.DamagePlayer(30, CauseOfDeath.Mauling);
            Assert.Equal(70, r.Me.health);
        }
        finally { Core.I.Ui.Augments.Reset(); }
    }

    [Fact]
    public void LateConfirmationOfTheEarlierRoundKeepsTheNextOffer()
    {
        using var r = AugmentKit.Run(new Round());
        try
        {
            string match = Core.I.Match.MatchId;
            Round.Route("augment_offer", new { match_id = match, round = 0, choices = new[] { "key_master", "lucky_strike", "battery_saver" }, timeout_ms = 20000, show_in_ms = 0 });
            Game.Until(() => AugmentKit.Cards().Length == 3 && AugmentKit.Cards().All(c => c.interactable), 5, "the deal");
            Keyboard.Press(Key.Digit1);
            Assert.Equal("key_master", (string)r.Sent("augment_pick")["id"]);
            // Round 1 is offered before round 0 is confirmed, so the screen already shows the
            // second offer when the confirmation arrives.
            Round.Route("augment_offer", new { match_id = match, round = 1, choices = new[] { "fleet_foot", "high_step", "long_reach" }, timeout_ms = 20000, show_in_ms = 0 });
            Game.ShowsSoon("AUGMENT  2 / 3");

            // This late confirmation names one id and so counts as round 0; the screen must stay
            // on AUGMENT 2 / 3 and the next pick must still be sent as round 1.
            AugmentKit.Picked("key_master");
            Game.Frames(0.2f);
            Assert.Contains("AUGMENT  2 / 3", Game.Screen());
            Game.Until(() => AugmentKit.Cards().All(c => c.interactable), 5, "the second deal");
            Keyboard.Press(Key.Digit1);
            Assert.Equal(1, (int)r.Sent("augment_pick")["round"]);
        }
        finally { Core.I.Ui.Augments.Reset(); }
    }

    [Fact]
    public void TrayFadesAndOpensWithTooltipsInThePauseMenu()
    {
        using var r = AugmentKit.Run(new Round());
        try
        {
            AugmentKit.Picked("second_wind", "fleet_foot");
            var tray = UnityEngine.Object.FindObjectsOfType<RectTransform>().First(t => t.name == "ChosenAugments");
            var group = tray.GetComponent<CanvasGroup>();
            // Chosen_0 is the first plaque in the tray; its image being off is what keeps the
            // hover tip from showing while the tray is faded.
            var plaque = tray.transform.Find("Chosen_0").GetComponent<Image>();
            Game.Frames(0.3f);
            Assert.Contains("Second Wind", Game.Screen());
            Assert.Contains("Fleet Foot", Game.Screen());
            Assert.Equal(1f, group.alpha, 2);
            // After about four seconds the tray fades from full alpha to 0.55 and its plaques stop
            // taking the pointer.
            Game.Frames(4f);
            Assert.Equal(0.55f, group.alpha, 2);
            Assert.False(plaque.enabled);
            var tip = plaque.GetComponent<HoverTip>();
            tip.OnPointerEnter(new PointerEventData(EventSystem.current));
            Assert.DoesNotContain("Natural stamina recovery +20%.", Game.Screen());

            // Opening the pause menu brings the tray back to full alpha with raycasts and enabled
            // plaques, so the tip shows; closing the menu hides it again within 0.1 s.
            r.Pause.isMenuOpen = true;
            Game.Frames(0.4f);
            Assert.Equal(1f, group.alpha, 2);
            Assert.True(plaque.enabled && group.blocksRaycasts);
            tip.OnPointerEnter(new PointerEventData(EventSystem.current));
            Game.ShowsSoon("Natural stamina recovery +20%.");
            r.Pause.isMenuOpen = false;
            Game.Frames(0.1f);
            Assert.DoesNotContain("Natural stamina recovery +20%.", Game.Screen());
        }
        finally { r.Pause.isMenuOpen = false; Core.I.Ui.Augments.Reset(); }
    }
}

public class AugmentEffectTests
{
    public AugmentEffectTests() => Game.Boot();

    [Fact]
    public void FleetFootHighStepAndLongReachScaleOnlyTheOwnBodyAndComeBack()
    {
        using var r = AugmentKit.Run(new Round());
        AugmentKit.Picked("fleet_foot", "high_step", "long_reach");
        // Each value is 1.2 times its base, shown by the asserts after the reset: speed 4.6 gives
        // 5.52, jump 13 gives 15.6, grab distance 5 gives 6. The other player's speed stays 4.6.
        Assert.Equal(5.52f, r.Me.movementSpeed, 3);
        Assert.Equal(15.6f, r.Me.jumpForce, 3);
        Assert.Equal(6f, r.Me.grabDistance, 3);
        Assert.Equal(4.6f, r.Bob.movementSpeed, 3);
        AugmentKit.Picked();
        Assert.Equal(4.6f, r.Me.movementSpeed, 3);
        Assert.Equal(13f, r.Me.jumpForce, 3);
        Assert.Equal(5f, r.Me.grabDistance, 3);
    }

    [Fact]
    public void LightPackSteadyGripAndSoftLanding()
    {
        using var r = AugmentKit.Run(new Round());
        using var vanilla = new AugmentVanilla();
        var cam = r.Me.gameplayCamera.transform;
        // A held two-handed item in the first slot is the starting point for both the carry weight
        // check and the Steady Grip checks.
        var held = AugmentKit.Thing<GrabbableObject>("Bar", Vector3.zero);
        held.itemProperties = r.Scrap;
        r.Me.ItemSlots[0] = held;
        r.Me.currentlyHeldObjectServer = held;
        r.Me.twoHanded = true;

        // Light Pack: the 0.5 a gold bar adds weighs 0.4.
        AugmentKit.Picked("light_pack", "steady_grip", "soft_landing");
        Assert.Equal(1.4f, r.Me.carryWeight, 3);

        // Steady Grip: a second two-handed item in reach can be grabbed, a third cannot.
        var aimed = AugmentKit.Thing<GrabbableObject>("Bar2", cam.position + cam.forward * 2, layer: 6);
        aimed.gameObject.AddComponent<BoxCollider>();
        aimed.itemProperties = r.Scrap;
        bool? seen = null;
        // seen records twoHanded at the moment the game's grab body runs; false there and true
        // afterwards means the flag was cleared only for the grab and then put back.
        AugmentVanilla.Body = (p, m) => { if (ReferenceEquals(p, r.Me) && m == "BeginGrabObject") seen = r.Me.twoHanded; };
        AugmentKit.Call(r.Me, "BeginGrabObject");
        Assert.False(seen);
        Assert.True(r.Me.twoHanded);
        var other = AugmentKit.Thing<GrabbableObject>("Bar3", Vector3.zero);
        other.itemProperties = r.Scrap;
        // With the second slot filled as well, the grab is blocked before the game's body runs, so
        // seen stays null.
        r.Me.ItemSlots[1] = other;
        seen = null;
        AugmentKit.Call(r.Me, "BeginGrabObject");
        Assert.Null(seen);

        // ... and the slots switch while a two-handed item is held.
        var shovel = AugmentKit.Thing<Shovel>("Shovel", Vector3.zero);
        shovel.itemProperties = r.Shovels;
        r.Me.ItemSlots[1] = shovel;
        // The body swaps in the shovel as the held item, so twoHanded stays false after the switch
        // because the two-handed item is no longer in hand.
        AugmentVanilla.Body = (p, m) => { if (ReferenceEquals(p, r.Me) && m == "SwitchItem_performed") { seen = r.Me.twoHanded; r.Me.currentlyHeldObjectServer = shovel; } };
        AugmentKit.Call(r.Me, "SwitchItem_performed");
        Assert.False(seen);
        Assert.False(r.Me.twoHanded);

        // Soft Landing: a fall of 10 deals 6; other hits are whole.
        r.Me.DamagePlayer(10, CauseOfDeath.Gravity);
        Assert.Equal(94, r.Me.health);
        r.Me.DamagePlayer(10, CauseOfDeath.Bludgeoning);
        Assert.Equal(84, r.Me.health);

        AugmentVanilla.Body = null;
        AugmentKit.Picked();
        // With every augment cleared the same item weighs 1.7 again.
        Assert.Equal(1.7f, r.Me.carryWeight, 3);
    }

    [Fact]
    public void SecondWindSureFootedAndFieldMedic()
    {
        using var r = AugmentKit.Run(new Round());
        using var vanilla = new AugmentVanilla();
        AugmentKit.Picked("second_wind", "sure_footed", "field_medic");

        // The game regains 0.1 stamina and sinks 0.5 in one frame: 0.12 and 0.3 remain.
        r.Me.sprintMeter = 0.5f;
        r.Me.sinkingValue = 0f;
        AugmentVanilla.Body = (p, m) =>
        {
            if (!ReferenceEquals(p, r.Me)) return;
            // Stamina regain is played in LateUpdate and sinking in Update, matching where the
            // augments adjust them: regain 0.1 becomes 0.12 (0.5 to 0.62), and sinking 0.5 becomes
            // 0.3.
            if (m == "LateUpdate") r.Me.sprintMeter += 0.1f;
            else if (m == "Update") r.Me.sinkingValue += 0.5f;
        };
        HostLoop.Step();
        AugmentVanilla.Body = null;
        Assert.Equal(0.62f, r.Me.sprintMeter, 3);
        Assert.Equal(0.3f, r.Me.sinkingValue, 3);

        // Field Medic: 3 HP every 20 s, skipped when hurt in the last 10 s.
        r.Me.health = 50;
        // Health 50 holds until 19.5 s and is 53 at 20.5 s. Damage at 34.5 s brings it back to 50,
        // and the heal due at 40 s is skipped, so it is still 50 at 40.5 s.
        Game.Frames(19.5f);
        Assert.Equal(50, r.Me.health);
        Game.Frames(1f);
        Assert.Equal(53, r.Me.health);
        Game.Frames(14f);
        r.Me.DamagePlayer(3, CauseOfDeath.Mauling);
        Game.Frames(6f);
        Assert.Equal(50, r.Me.health);
    }

    [Fact]
    public void BugSlayerBatterySaverAndKeyMaster()
    {
        using var r = AugmentKit.Run(new Round());
        using var vanilla = new AugmentVanilla();
        var cam = r.Me.gameplayCamera.transform;
        var light = AugmentKit.Thing<FlashlightItem>("Flashlight", Vector3.zero);
        light.itemProperties = new Item { itemName = "Flashlight", requiresBattery = true, batteryUsage = 1f };
        light.insertedBattery = new Battery { charge = 1f };
        light.isHeld = light.isBeingUsed = true;
        light.playerHeldBy = r.Me;
        r.Me.currentlyHeldObjectServer = light;
        // The ship's host listens (the round's NetworkManager came after the director's StartHost).
        NetworkManager.Singleton.IsListening = true;
        var door = AugmentKit.Thing<DoorLock>("Door", cam.position + cam.forward * 2, layer: 9);
        door.gameObject.AddComponent<BoxCollider>();
        door.isLocked = true;
        // Before Key Master is picked, the same interaction leaves the door locked.
        AugmentKit.Call(r.Me, "BeginGrabObject");
        Assert.True(door.isLocked);

        AugmentKit.Picked("lucky_strike", "battery_saver", "key_master");

        // Battery Saver: a frame's normal drain of 1/60 takes 0.6 of it.
        AugmentVanilla.Body = (o, m) => { if (ReferenceEquals(o, light) && m == "Update") light.insertedBattery.charge -= Time.deltaTime / light.itemProperties.batteryUsage; };
        light.insertedBattery.charge = 1f;
        HostLoop.Step();
        AugmentVanilla.Body = null;
        Assert.Equal(1f - 0.6f / 60f, light.insertedBattery.charge, 4);

        // Key Master: interacting with the locked door opens it.
        AugmentKit.Call(r.Me, "BeginGrabObject");
        Assert.False(door.isLocked, "the door opens");

        // Bug Slayer: a shovel kills a hoarding bug in one hit; no shovel, no kill.
        var flea = AugmentKit.Thing<CentipedeAI>("Flea", Vector3.zero);
        flea.enemyType = new EnemyType { enemyName = "Centipede" };
        // A centipede hit without a shovel in hand takes normal damage and lives with 2 HP; a
        // hoarding bug hit once while a shovel is held dies.
        flea.HitEnemyOnLocalClient(1, r.Me);
        Assert.False(flea.isEnemyDead, "the flea survives");
        Assert.Equal(2, flea.enemyHP);
        var shovel = AugmentKit.Thing<Shovel>("Shovel", Vector3.zero);
        r.Me.currentlyHeldObjectServer = shovel;
        var bug = AugmentKit.Thing<HoarderBugAI>("Bug", Vector3.zero);
        bug.enemyType = new EnemyType { enemyName = "Hoarding bug" };
        bug.HitEnemyOnLocalClient(1, r.Me);
        Assert.True(bug.isEnemyDead);
    }

    [Fact]
    public void FogNightVisionAndTreasureSenseOnTheOwnCameraOnly()
    {
        using var r = AugmentKit.Run(new Round());
        var cam = new GameObject("Eyes").AddComponent<Camera>();
        cam.transform.SetParent(r.Me.transform, false);
        r.Me.gameplayCamera = cam;
        var data = cam.gameObject.AddComponent<HDAdditionalCameraData>();
        data.renderingPathCustomFrameSettings.SetEnabled(FrameSettingsField.AtmosphericScattering, true);
        data.renderingPathCustomFrameSettings.SetEnabled(FrameSettingsField.Volumetrics, true);
        // The loose item 9.5 m ahead is the only one labelled, shown as 10 m; the carried item 3 m
        // ahead is left out because it is held.
        var near = AugmentKit.Thing<GrabbableObject>("Loose", cam.transform.position + cam.transform.forward * 9.5f);
        near.itemProperties = r.Scrap;
        var carried = AugmentKit.Thing<GrabbableObject>("Carried", cam.transform.position + cam.transform.forward * 3f);
        carried.itemProperties = r.Scrap;
        carried.isHeld = true;

        AugmentKit.Picked("fog_vision", "night_vision", "treasure_sense");
        HostLoop.Step();
        // The own camera is switched to custom frame settings with atmospheric scattering and
        // volumetrics off; clearing the augments turns scattering back on and custom settings off.
        Assert.True(data.customRenderingSettings);
        Assert.False(data.renderingPathCustomFrameSettings.IsEnabled(FrameSettingsField.AtmosphericScattering));
        Assert.False(data.renderingPathCustomFrameSettings.IsEnabled(FrameSettingsField.Volumetrics));
        Assert.Equal(new[] { "↑ 10 m" }, GUI.Drawn);

        var beam = cam.transform.Find("LCF Night Vision").GetComponent<Light>();
        var lit = new Dictionary<Camera, bool>();
        // Records whether the night vision light was on as each camera began rendering: on for the
        // own camera, off for the other player's, and off again once the frame is done.
        Action<ScriptableRenderContext, Camera> seen = (_, c) => lit[c] = beam.enabled;
        RenderPipelineManager.beginCameraRendering += seen;
        try { HostLoop.Step(); }
        finally { RenderPipelineManager.beginCameraRendering -= seen; }
        Assert.True(lit[cam]);
        Assert.False(lit[r.Bob.gameplayCamera]);
        Assert.False(beam.enabled);

        AugmentKit.Picked();
        HostLoop.Step();
        Assert.False(data.customRenderingSettings);
        Assert.True(data.renderingPathCustomFrameSettings.IsEnabled(FrameSettingsField.AtmosphericScattering));
        // Uses Unity's == so a destroyed light counts as null; clearing night vision removes the
        // light rather than just turning it off.
        Assert.True(beam == null);
        Assert.Empty(GUI.Drawn);
    }

    [Fact]
    public void SecondChanceSavesOneLethalHitPerLifeButNotAFall()
    {
        using var r = AugmentKit.Run(new Round());
        AugmentKit.Picked("second_chance");
        // Brings the player back with full health and steps one frame before the next hit is
        // dealt.
        void Revive() { r.Me.isPlayerDead = false; r.Me.isPlayerControlled = true; r.Me.health = 100; HostLoop.Step(); }

        // A lethal fall still kills even with Second Chance.
        r.Me.DamagePlayer(100, CauseOfDeath.Gravity);
        Assert.True(r.Me.isPlayerDead);
        Revive();
        // In the next life the first lethal hit leaves 1 HP, a second lethal hit in the same life
        // kills, and after another revive the save works once more.
        r.Me.DamagePlayer(100, CauseOfDeath.Mauling);
        Assert.Equal(1, r.Me.health);
        Assert.False(r.Me.isPlayerDead);
        r.Me.health = 100;
        r.Me.DamagePlayer(100, CauseOfDeath.Mauling);
        Assert.True(r.Me.isPlayerDead);
        Revive();
        r.Me.DamagePlayer(100, CauseOfDeath.Mauling);
        Assert.Equal(1, r.Me.health);
    }
}
