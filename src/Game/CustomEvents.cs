/*
 * Adds string-keyed day events to the game through Harmony patches, plus two patches that keep
 * spectating and the camera on the corpse view. Each event's helper asks GameDirector whether its
 * key is active. Patches on RoundManager call the helpers at fixed points: power-off at start for
 * darkness, SpawnScrapInLevel for the one-item scrap pool of booombers and gold_rush, and the
 * level-ready client RPC for no_fire_exit and outside_meta. outside_meta runs as a host-side
 * coroutine that switches off the natural spawning of circuit bees and sapsuckers, records each
 * change in static collections, and spawns those enemies outside itself. Restore undoes the
 * changes and must run before the event can start again. Game members that a version may lack are
 * reached by name through Compat.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

using Object = UnityEngine.Object;

namespace LCF.Game
{
    // While the corpse view holds a player, spectating doesn't move on to someone else.
    [HarmonyPatch(typeof(PlayerControllerB), "SpectateNextPlayer")]
    internal static class RespawnCorpseTargetPatch
    {
        /// <summary>
        /// Returning false makes Harmony skip SpectateNextPlayer. That happens only when Holds
        /// returns true; a missing Core or CorpseView gives null, which is not true, so the game's
        /// own method runs.
        /// </summary>
        private static bool Prefix(PlayerControllerB __instance) =>
            Core.I?.CorpseView?.Holds(__instance) != true;
    }

    [HarmonyPatch(typeof(PlayerControllerB), "LateUpdate")]
    internal static class RespawnCorpseCameraPatch
    {
        /// <summary>
        /// Runs before the player's LateUpdate each frame, so the corpse view can act on the camera
        /// before the game's own camera code does.
        /// </summary>
        private static void Prefix(PlayerControllerB __instance)
            => Core.I?.CorpseView?.BeforePlayerCamera(__instance);
    }

    // Generic string-keyed events.
    public static class CustomEvents
    {
        /// <summary>
        /// These keys are the strings GameDirector.S.Has is asked about, so they must match the
        /// event names the director uses.
        /// </summary>
        public const string Booombers = "booombers";
        public const string OutsideMeta = "outside_meta";
        public const string NoFireExit = "no_fire_exit";
        public const string Darkness = "darkness";
        public const string GoldRush = "gold_rush";

        /// <summary>
        /// Set only after a moon_info message goes out, so ReportMoons sends at most once. Restore
        /// does not clear it.
        /// </summary>
        private static bool _reported;

        /// <summary>
        /// False whenever GameDirector is not active, so every event stays off outside a directed
        /// match.
        /// </summary>
        private static bool Has(string kind) => GameDirector.Active && GameDirector.S.Has(kind);
        private static bool IsBees(EnemyType t) =>
            t != null && t.enemyPrefab != null && t.enemyPrefab.GetComponent<RedLocustBees>() != null;

        // Looked up by name: not every game version has the sapsucker.
        private static bool IsSapsucker(EnemyType t)
        {
            if (t == null || t.enemyPrefab == null) return false;
            // Compat.TypeOf gives null when the type is absent, and the method then answers false
            // instead of throwing.
            Type sucker = Compat.TypeOf("GiantKiwiAI");
            return sucker != null && t.enemyPrefab.GetComponent(sucker) != null;
        }

        /// <summary>
        /// Daytime entries are yielded before outside ones, so Find prefers a daytime match when
        /// both lists hold the enemy.
        /// </summary>
        private static IEnumerable<SpawnableEnemyWithRarity> Outside(SelectableLevel l)
        {
            if (l == null) yield break;
            if (l.DaytimeEnemies != null)
                foreach (var e in l.DaytimeEnemies) yield return e;
            if (l.OutsideEnemies != null)
                foreach (var e in l.OutsideEnemies) yield return e;
        }

        /// <summary>
        /// Entries with rarity 0 are ignored, so an enemy listed on a moon but unable to roll there
        /// counts as absent.
        /// </summary>
        private static EnemyType Find(SelectableLevel l, Func<EnemyType, bool> what) =>
            Outside(l).FirstOrDefault(e => e != null && e.rarity > 0 && what(e.enemyType))?.enemyType;

        // A moon can carry outside_meta when bees or a sapsucker can spawn outside on it.
        public static bool OutsideMetaPossible(SelectableLevel l) =>
            Find(l, IsBees) != null || Find(l, IsSapsucker) != null;

        public static void ReportMoons()
        {
            // Also returns early before StartOfRound exists, because FindLevel depends on the
            // loaded game.
            if (_reported || StartOfRound.Instance == null) return;
            List<string> moons = Core.I.Net.Moons;
            if (moons == null || moons.Count == 0) return;

            var info = new List<object>();
            foreach (string name in moons)
            {
                SelectableLevel l = GameDirector.FindLevel(name);
                // Names that FindLevel cannot resolve are dropped. With moons ["A", "B"] and only
                // A found, the message holds one entry.
                if (l != null) info.Add(new { moon = name, outside_meta = OutsideMetaPossible(l) });
            }

            // Nothing is marked as reported when no level resolved, so a later call tries again.
            if (info.Count == 0) return;

            _reported = true;
            Core.I.Net.Send(new { t = "moon_info", moons = info });
        }

        private static bool InList(List<SpawnableEnemyWithRarity> list, EnemyType t) =>
            list != null && list.Any(e => e != null && e.enemyType == t);

        // As many as the moon's power budget and the enemy's own cap allow, at least one.
        private static int VanillaMax(RoundManager rm, EnemyType t, int cap)
        {
            SelectableLevel level = rm.currentLevel;
            // Uses the daytime power budget when the enemy is in the daytime list. Otherwise it
            // uses the round's current outside power, and falls back to the level's static maximum
            // when that field is missing.
            float budget = InList(level.DaytimeEnemies, t)
                ? level.maxDaytimeEnemyPowerCount
                : Compat.Get<float>(rm, "currentMaxOutsidePower", level.maxOutsideEnemyPowerCount);
            float power = Compat.Number(t, "PowerLevel", 0f);
            // The 0.001 keeps a quotient that lands just below a whole number from losing one. A
            // budget of 10 and a power of 3 give floor(3.334) = 3. A power of 0 leaves only
            // MaxCount as the limit.
            int byBudget = power > 0f ? Mathf.FloorToInt(budget / power + 0.001f) : t.MaxCount;
            // Example: MaxCount 5, byBudget 3, cap 12 gives 3. A budget below the power gives 0,
            // which the clamp raises to 1.
            return Mathf.Clamp(Mathf.Min(t.MaxCount, byBudget), 1, cap);
        }

        public static void OnLevelReady()
        {
            if (!Has(OutsideMeta) || !GameDirector.HostedMatch) return;
            RoundManager rm = RoundManager.Instance;
            // Only the server spawns, and only on levels that spawn enemies and scrap at all.
            if (rm == null || !rm.IsServer || rm.currentLevel == null || !rm.currentLevel.spawnEnemiesAndScrap) return;
            // Runs on the director's MonoBehaviour because the coroutine must wait a frame before
            // spawning.
            Core.I.Director.StartCoroutine(SpawnOutsideMeta(rm));
        }

        private static bool HasPlacementRandom => Compat.Has(typeof(RoundManager), "DaytimeEnemySpawnPlacementRandom");

        private static void SpawnEnemy(RoundManager rm, Vector3 position, EnemyType enemy)
        {
            // When the four-parameter SpawnEnemyGameObject exists, the game's own spawn path is
            // used with the position, 0, -1 and the enemy type.
            if (typeof(RoundManager).GetMethods().Any(m => m.Name == "SpawnEnemyGameObject" && m.GetParameters().Length == 4))
            {
                Compat.Call(rm, "SpawnEnemyGameObject", new object[] { position, 0f, -1, enemy });
                return;
            }
            GameObject spawned = Object.Instantiate(enemy.enemyPrefab, position, Quaternion.identity);
            // Spawn(true) makes the network object be destroyed with the scene. Registering the
            // enemy in SpawnedEnemies lets the round track it like its own spawns.
            spawned.GetComponentInChildren<NetworkObject>().Spawn(true);
            rm.SpawnedEnemies.Add(spawned.GetComponent<EnemyAI>());
        }

        public static void Restore()
        {
            // Re-enables only the types this code switched off, not ones that were already
            // disabled.
            foreach (var t in Disabled) if (t != null) Compat.Set(t, "spawningDisabled", false);
            Disabled.Clear();
            // Puts back each rarity that SpawnOutsideMeta zeroed, using the value saved before the
            // first change.
            foreach (var kv in DisabledRarities) kv.Key.rarity = kv.Value;
            DisabledRarities.Clear();
            // Clearing the flag lets the next day's level-ready call start outside_meta again.
            _outsideMetaStarted = false;
        }

        // ---------------------------------------------------------------------
        //  darkness - the day starts with the facility's lights and power off

        internal static bool DarknessOn => Has(Darkness);

        internal static void ApplyDarkness(RoundManager rm)
        {
            if (!DarknessOn || rm == null) return;
            // Set on host and clients alike, before switching anything, so the game treats the
            // power as off for the whole day.
            rm.powerOffPermanently = true;

            // Only the server switches power through the game. A client only raises onPowerSwitch
            // locally so its listeners see the power go off.
            if (rm.IsServer)
            {
                // Through the breaker when there is one.
                if (Object.FindObjectOfType<BreakerBox>() != null) rm.TurnBreakerSwitchesOff();
                else rm.SwitchPower(false);
            }
            else rm.onPowerSwitch?.Invoke(false);

            // Runs on every peer, so the lights go dark even where the power switch was only
            // signalled.
            rm.TurnOnAllLights(false);
            Plugin.Log.LogInfo("LCF event darkness: the facility's power is off");
        }

        // ---------------------------------------------------------------------
        //  gold_rush - nothing but gold bars on the moon, whatever the games say

        internal static bool GoldRushOn => Has(GoldRush);

        private static Item FindItem(string name)
        {
            List<Item> all = StartOfRound.Instance?.allItemsList?.itemsList;
            if (all == null) return null;
            // Only scrap with a spawn prefab qualifies. The name match ignores case and
            // surrounding spaces.
            return all.FirstOrDefault(i => i != null && i.isScrap && i.spawnPrefab != null &&
                                           string.Equals((i.itemName ?? "").Trim(), name,
                                               StringComparison.OrdinalIgnoreCase));
        }

        internal static List<SpawnableItemWithRarity> GoldRushOnly()
        {
            // A Detail of "cash_register" asks for the cash register. Any other detail, or none,
            // asks for the gold bar.
            string want = GameDirector.S.Get(GoldRush)?.Detail == "cash_register" ? "Cash register" : "Gold bar";
            string other = want == "Gold bar" ? "Cash register" : "Gold bar";
            // The other item serves as a fallback, so gold_rush still runs when only one of the
            // two exists.
            Item item = FindItem(want) ?? FindItem(other);   // never empty-handed
            if (item == null)
            {
                Plugin.Log.LogWarning("LCF event gold_rush: no gold bar / cash register in this game version");
                // A null return makes BooombersScrapPatch leave the moon's scrap pool untouched.
                return null;
            }
            return Only(item);
        }

        private static List<SpawnableItemWithRarity> Only(Item item)
        {
            // One item, claiming every draw.
            var entry = (SpawnableItemWithRarity)FormatterServices.GetUninitializedObject(typeof(SpawnableItemWithRarity));
            entry.spawnableItem = item; entry.rarity = 100;
            // With one entry in the list, every weighted scrap draw picks this item.
            return new List<SpawnableItemWithRarity> { entry };
        }

        // ---------------------------------------------------------------------
        //  no_fire_exit - the fire exits inside the facility are removed, and the
        //  outside ones lose the point they lead to.

        public static void BlockFireExits()
        {
            if (!Has(NoFireExit)) return;
            int removed = 0;
            foreach (var exit in Object.FindObjectsOfType<EntranceTeleport>())
            {
                // Entrance id 0 is skipped, so the main entrance and main exit keep working.
                if (exit == null || exit.entranceId == 0) continue;  // main doors stay functional
                if (exit.isEntranceToBuilding)
                {
                    // Clearing the link and the cached exit point leaves an outside fire exit with
                    // nowhere to send the player.
                    Compat.Set(exit, "exitScript", null);
                    Compat.Set(exit, "exitPoint", null);
                    Compat.Set(exit, "gotExitPoint", false);
                }
                else
                {
                    // Deactivating first takes the exit out of play at once. Destroy only takes
                    // effect at the end of the frame.
                    exit.gameObject.SetActive(false);
                    Object.Destroy(exit.gameObject);
                    removed++;
                }
            }
            // The count covers only destroyed indoor exits, not the outside ones that were
            // unlinked.
            Plugin.Log.LogInfo($"LCF event no_fire_exit: {removed} indoor fire exit(s) removed");
        }

        // ---------------------------------------------------------------------
        //  booombers - every day's scrap is the easter egg

        private static Item _egg;

        public static Item Egg()
        {
            // A found egg is cached for the rest of the session. A null result is not cached, so a
            // later call searches again.
            if (_egg != null) return _egg;
            List<Item> all = StartOfRound.Instance?.allItemsList?.itemsList;
            if (all == null) return null;
            // Named candidates first, then any scrap whose prefab is a StunGrenadeItem.
            Item pick = all.FirstOrDefault(i => i != null && i.isScrap && i.spawnPrefab != null &&
                                                i.spawnPrefab.GetComponent<StunGrenadeItem>() != null &&
                                                (i.itemName ?? "").IndexOf("egg", StringComparison.OrdinalIgnoreCase) >= 0);
            pick ??= all.FirstOrDefault(i => i != null && i.isScrap && i.spawnPrefab != null &&
                                             i.spawnPrefab.GetComponent<StunGrenadeItem>() != null);
            _egg = pick;
            return _egg;
        }

        internal static List<SpawnableItemWithRarity> EggsOnly()
        {
            Item egg = Egg();
            if (egg == null)
            {
                Plugin.Log.LogWarning("LCF event booombers: no easter egg in this game version");
                // A null return leaves the scrap pool unchanged in BooombersScrapPatch.
                return null;   // no remap - the day rides out as scrap, nothing breaks
            }
            return Only(egg);
        }

        internal static bool BooombersOn => Has(Booombers);

        // ---------------------------------------------------------------------
        //  outside_meta - on the host, once the level is ready, the moon's circuit bees
        //  and giant sapsuckers spawn outside, as many as the moon allows. Their own
        //  spawning is switched off for the day and they count as already spawned;
        //  Restore() puts it back.
        private static readonly List<EnemyType> Disabled = new List<EnemyType>();
        /// <summary>
        /// Keyed by list entry, so each entry keeps the rarity it had before its first zeroing even
        /// if it is zeroed again.
        /// </summary>
        private static readonly Dictionary<SpawnableEnemyWithRarity, int> DisabledRarities = new Dictionary<SpawnableEnemyWithRarity, int>();

        private static bool _outsideMetaStarted;

        /// <summary>
        /// Passed by ref to PlacementFor, so each spawn reads the same round and level without
        /// copying the struct.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct SpawnCtx { public RoundManager rm; public SelectableLevel level; }

        // An outside spot for the enemy, the way the game places its own: nodes fitting the
        // enemy's water type, a nav mesh point near one, and away from spawn denial points.
        private static Vector3 PlacementFor(EnemyType enemy, ref SpawnCtx ctx)
        {
            string water = Compat.Get(enemy, "WaterType")?.ToString();
            // "WaterOnly" picks the water nodes and "LandOnly" the dry nodes. Any other water
            // type, or a missing node field, falls back to all outside nodes.
            GameObject[] nodes = (water == "WaterOnly" ? Compat.Get(ctx.rm, "outsideAIWaterNodes")
                                  : water == "LandOnly" ? Compat.Get(ctx.rm, "outsideAIDryNodes")
                                  : null) as GameObject[];
            if (nodes == null || nodes.Length == 0) nodes = ctx.rm.outsideAINodes;

            // Uses the game's placement random for daytime or outside enemies, matching how the
            // moon lists the enemy, and AnomalyRandom when that field is absent.
            System.Random random = Compat.Get(ctx.rm, InList(ctx.level.DaytimeEnemies, enemy)
                                       ? "DaytimeEnemySpawnPlacementRandom"
                                       : "OutsideEnemySpawnPlacementRandom") as System.Random
                                   ?? ctx.rm.AnomalyRandom;

            // The start node is drawn from AnomalyRandom. The nav mesh point around it then uses
            // the placement random.
            Vector3 position = nodes[ctx.rm.AnomalyRandom.Next(0, nodes.Length)].transform.position;
            // -1 is the fallback mask when the size-limit method is missing or does not return an
            // int.
            int layerMask = Compat.Call(ctx.rm, "GetLayermaskForEnemySizeLimit", new object[] { enemy }) is int mask ? mask : -1;
            position = Compat.RandomNavMeshPosition(ctx.rm, position, 10f, random, layerMask);

            // The five-argument call is made only when the placement random field exists.
            // Otherwise the three-argument form is used.
            object denialChecked = Compat.Has(typeof(RoundManager), "PositionWithDenialPointsChecked")
                ? (HasPlacementRandom
                    ? Compat.Call(ctx.rm, "PositionWithDenialPointsChecked", new object[] { position, nodes, enemy, -1f, random })
                    : Compat.Call(ctx.rm, "PositionWithDenialPointsChecked", new object[] { position, nodes, enemy }))
                : null;
            // A Vector3 from the game's denial check is final. Any other result falls through to
            // the local check.
            if (denialChecked is Vector3 placed) return placed;

            GameObject[] denial = Compat.Get(ctx.rm, "spawnDenialPoints") as GameObject[];
            int tries = 0;
            // Resamples near nodes 0, 1, 2 and so on while the point is within 8 units of a denial
            // point. With 5 nodes that allows at most 4 retries, and the last point is kept even
            // if it is still close.
            while (denial != null && tries < nodes.Length - 1 &&
                   denial.Any(p => p != null && Vector3.Distance(position, p.transform.position) < 8f))
            {
                position = Compat.RandomNavMeshPosition(ctx.rm, nodes[tries].transform.position, 10f, random, -1);
                tries++;
            }
            return position;
        }

        private static IEnumerator SpawnOutsideMeta(RoundManager rm)
        {
            var ctx = new SpawnCtx { rm = rm };
            // Stops a second start within the same day. Restore clears the flag.
            if (_outsideMetaStarted) yield break;
            ctx.level = ctx.rm.currentLevel;
            EnemyType bees = Find(ctx.level, IsBees);
            EnemyType sapsucker = Find(ctx.level, IsSapsucker);
            if (bees == null && sapsucker == null)
            {
                Plugin.Log.LogInfo("LCF event outside_meta: no bees or sapsucker on this moon");
                yield break;
            }
            // Set only once an enemy was found, so a moon without either one can be retried.
            _outsideMetaStarted = true;

            foreach (EnemyType t in new[] { bees, sapsucker })
            {
                // A type already disabled is skipped and never added to Disabled, so Restore will
                // not switch it back on.
                if (t == null || Compat.Get<bool>(t, "spawningDisabled", false)) continue;
                Compat.Set(t, "spawningDisabled", true);
                Disabled.Add(t);
                // When the spawningDisabled field exists, the flag alone stops natural spawning
                // and the rarities stay as they are.
                if (Compat.Has(typeof(EnemyType), "spawningDisabled")) continue;
                // No such field in this game version: take the enemy out of the moon's rolls instead.
                foreach (var entry in Outside(ctx.level).Where(s => s != null && s.enemyType == t))
                {
                    // The first saved rarity is kept, so a zero from an earlier pass never
                    // replaces the real value.
                    if (!DisabledRarities.ContainsKey(entry)) DisabledRarities[entry] = entry.rarity;
                    entry.rarity = 0;
                }
            }

            // Waits one frame before the outside nodes are read and the spawning starts.
            yield return null;

            // A destroyed RoundManager compares equal to null in Unity, so the coroutine stops if
            // the round went away during the wait.
            if (ctx.rm == null || !GameDirector.Active) yield break;
            Compat.Call(ctx.rm, "GetOutsideAINodes", Array.Empty<object>());
            if (ctx.rm.outsideAINodes == null || ctx.rm.outsideAINodes.Length == 0)
                ctx.rm.outsideAINodes = GameObject.FindGameObjectsWithTag("OutsideAINode");
            if (ctx.rm.outsideAINodes == null || ctx.rm.outsideAINodes.Length == 0)
            {
                Plugin.Log.LogWarning("LCF event outside_meta: no outside nodes");
                yield break;
            }

            if (bees != null)
            {
                // Bee swarms are capped at 12, whatever the budget allows.
                int swarms = VanillaMax(ctx.rm, bees, 12);
                for (int i = 0; i < swarms; i++) SpawnEnemy(ctx.rm, PlacementFor(bees, ref ctx), bees);
                // Recording the count and hasSpawnedAtLeastOne makes the game's spawn logic treat
                // these enemies as already spawned.
                bees.numberSpawned = swarms;
                Compat.Set(bees, "hasSpawnedAtLeastOne", true);
                Plugin.Log.LogInfo($"LCF event outside_meta: {swarms} swarm(s) of circuit bees (the most this moon allows)");
            }
            if (sapsucker != null)
            {
                // Sapsuckers are capped at 3.
                int count = VanillaMax(ctx.rm, sapsucker, 3);
                for (int i = 0; i < count; i++) SpawnEnemy(ctx.rm, PlacementFor(sapsucker, ref ctx), sapsucker);
                sapsucker.numberSpawned = count;
                Compat.Set(sapsucker, "hasSpawnedAtLeastOne", true);
                Plugin.Log.LogInfo($"LCF event outside_meta: {count} giant sapsucker(s)");
            }
        }
    }

    // booombers and gold_rush swap the moon's scrap pool for the one scrap spawn, then put it back.
    [HarmonyPatch(typeof(RoundManager), "SpawnScrapInLevel")]
    internal static class BooombersScrapPatch
    {
        private static void Prefix(RoundManager __instance, out List<SpawnableItemWithRarity> __state)
        {
            __state = null;
            if (__instance.currentLevel == null) return;
            // booombers wins when both events are on. gold_rush applies only without it.
            List<SpawnableItemWithRarity> only = CustomEvents.BooombersOn ? CustomEvents.EggsOnly()
                : CustomEvents.GoldRushOn ? CustomEvents.GoldRushOnly()
                : null;
            if (only == null) return;
            // The original list goes into __state, and Harmony hands it to the Finalizer.
            __state = __instance.currentLevel.spawnableScrap;
            __instance.currentLevel.spawnableScrap = only;
        }

        /// <summary>
        /// Harmony runs the Finalizer whether or not SpawnScrapInLevel throws, so the moon's scrap
        /// pool is always put back. Returning the exception unchanged lets it propagate as before.
        /// </summary>
        private static Exception Finalizer(RoundManager __instance, Exception __exception, List<SpawnableItemWithRarity> __state)
        {
            if (__state != null && __instance.currentLevel != null)
                __instance.currentLevel.spawnableScrap = __state;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(RoundManager), "SetPowerOffAtStart")]
    internal static class DarknessPatch
    {
        /// <summary>
        /// When RoundManager has no SetPowerOffAtStart, Prepare returning false keeps Harmony from
        /// applying this patch.
        /// </summary>
        private static bool Prepare() =>
            AccessTools.Method(typeof(RoundManager), "SetPowerOffAtStart") != null;

        private static void Postfix(RoundManager __instance)
        {
            if (!GameDirector.Active) return;
            // A failure is logged and does not break level start.
            try { CustomEvents.ApplyDarkness(__instance); }
            catch (Exception e)
            { Plugin.Log.LogWarning("LCF event darkness failed: " + e.Message); }
        }
    }

    // On a darkness day the power can't be switched back on.
    [HarmonyPatch(typeof(RoundManager), "SwitchPower")]
    internal static class DarknessBreakerPatch
    {
        /// <summary>
        /// Returning false skips SwitchPower only for a request to switch on during a darkness day.
        /// Switching off always goes through.
        /// </summary>
        private static bool Prefix(bool on) =>
            !on || !GameDirector.Active || !CustomEvents.DarknessOn;
    }

    [HarmonyPatch(typeof(RoundManager), "FinishGeneratingNewLevelClientRpc")]
    internal static class CustomEventsLevelReadyPatch
    {
        /// <summary>
        /// Each event has its own try, so a failure in no_fire_exit does not stop outside_meta. The
        /// exits are handled first.
        /// </summary>
        private static void Postfix()
        {
            if (!GameDirector.Active) return;
            try { CustomEvents.BlockFireExits(); }
            catch (Exception e)
            { Plugin.Log.LogWarning("LCF event no_fire_exit failed: " + e.Message); }
            try { CustomEvents.OnLevelReady(); }
            catch (Exception e)
            { Plugin.Log.LogWarning("LCF event outside_meta failed: " + e.Message); }
        }
    }
}
