using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using LCF.Net;

namespace LCF.Game
{
    // The two enemy host options that need more than a setting check at spawn time.
    // They act on the spawn tables: a type off the table never appears anywhere
    // (inside, outside, or daytime), whatever power the level reports.
    public static class EnemyRules
    {
        static readonly Dictionary<EnemyType, int> MaxCounts = new Dictionary<EnemyType, int>();
        static readonly List<EnemyType> Disabled = new List<EnemyType>();
        static readonly Dictionary<SelectableLevel, int> DaytimePower = new Dictionary<SelectableLevel, int>();
        static readonly Dictionary<SelectableLevel, (int inside, int outside)> LegacyPower = new Dictionary<SelectableLevel, (int, int)>();
        static readonly Dictionary<SpawnableEnemyWithRarity, int> DisabledRarities = new Dictionary<SpawnableEnemyWithRarity, int>();

        /// <summary>
        /// Null when no director is active; every entry point then does nothing, and Blocks returns
        /// false.
        /// </summary>
        static GameSettings S => GameDirector.Active ? GameDirector.S : null;

        /// <summary>
        /// A type listed in more than one table is yielded once per listing; callers use Distinct
        /// where that matters.
        /// </summary>
        static IEnumerable<EnemyType> Types(SelectableLevel l)
        {
            if (l == null) yield break;
            foreach (var list in new[] { l.Enemies, l.OutsideEnemies, l.DaytimeEnemies })
                if (list != null)
                    foreach (var e in list)
                        if (e?.enemyType != null) yield return e.enemyType;
        }

        /// <summary>
        /// Resolved by name through Compat.TypeOf, and a name that resolves to no type is skipped.
        /// </summary>
        static readonly string[] InvincibleTypes =
        {
            "SpringManAI", "ClaySurgeonAI", "JesterAI", "DressGirlAI", "BlobAI",
            "PufferAI", "CadaverGrowthAI", "RedLocustBees", "ButlerBeesEnemyAI",
        };

        // Idempotent for the level's own fields: originals are remembered, so running it
        // on every spawn-table refresh neither stacks those scales nor loses the originals.
        public static void Apply(RoundManager rm)
        {
            var s = S;
            var l = rm?.currentLevel;
            if (s == null || l == null) return;

            // Enemy power scale. Builds that keep the power budget in the round manager's
            // hidden fields are scaled there; older builds scale the level's public fields.
            var mult = UnityEngine.Mathf.Clamp(s.SpawnMult, 1f, 100f);
            if (mult > 1f)
            {
                if (Compat.Has(typeof(RoundManager), "currentMaxInsidePower"))
                {
                    Compat.Set(rm, "currentMaxInsidePower",
                        Compat.Get(rm, "currentMaxInsidePower", (float)l.maxEnemyPowerCount) * mult);
                    Compat.Set(rm, "currentMaxOutsidePower",
                        Compat.Get(rm, "currentMaxOutsidePower", (float)l.maxOutsideEnemyPowerCount) * mult);
                }
                else if (!LegacyPower.ContainsKey(l))
                {
                    // The originals are taken only on the first scaling of a level, so a later
                    // change of SpawnMult does not rescale it until Restore clears the record.
                    LegacyPower[l] = (l.maxEnemyPowerCount, l.maxOutsideEnemyPowerCount);
                    // Rounded up, e.g. 7 * 1.5 = 10.5 gives 11.
                    l.maxEnemyPowerCount = UnityEngine.Mathf.CeilToInt(l.maxEnemyPowerCount * mult);
                    l.maxOutsideEnemyPowerCount = UnityEngine.Mathf.CeilToInt(l.maxOutsideEnemyPowerCount * mult);
                }
                if (!DaytimePower.ContainsKey(l))
                {
                    DaytimePower[l] = l.maxDaytimeEnemyPowerCount;
                    l.maxDaytimeEnemyPowerCount = UnityEngine.Mathf.CeilToInt(l.maxDaytimeEnemyPowerCount * mult);
                }
            }

            // Distinct so each type is handled once; ToList takes a snapshot of the tables.
            foreach (var t in Types(l).Distinct().ToList())
            {
                // no enemy cap: lift the count limit off every present type
                if (s.NoEnemyCap && !MaxCounts.ContainsKey(t))
                {
                    // Only the first original per type is kept, so raising it again cannot
                    // overwrite the real cap with 999.
                    MaxCounts[t] = t.MaxCount;
                    t.MaxCount = 999;
                }

                // invincible enemies off: stop anything immortal from rolling, whatever
                // its power budget.
                if (!s.InvincibleEnemies && Invincible(t)
                    && !Compat.Get(t, "spawningDisabled", false) && !Disabled.Contains(t))
                {
                    // Types the game already had disabled never enter Disabled, so Restore does
                    // not re-enable them.
                    Compat.Set(t, "spawningDisabled", true);
                    Disabled.Add(t);
                    // builds without spawningDisabled: zero the rarities on every spawn table
                    if (!Compat.Has(typeof(EnemyType), "spawningDisabled"))
                        foreach (var list in new[] { l.Enemies, l.OutsideEnemies, l.DaytimeEnemies })
                            if (list != null)
                                foreach (var e in list.Where(e => e?.enemyType == t))
                                {
                                    // The first original rarity wins, so a second pass cannot
                                    // record the 0 left by the first.
                                    if (!DisabledRarities.ContainsKey(e)) DisabledRarities[e] = e.rarity;
                                    e.rarity = 0;
                                }
                }
            }
        }

        /// True for types that cannot be killed: either EnemyType.canDie is off, or the
        /// prefab carries one of the listed script types.
        public static bool Invincible(EnemyType t)
        {
            if (t == null) return false;
            // A type that cannot die counts without any prefab check.
            if (!t.canDie) return true;
            var prefab = t.enemyPrefab;
            if (prefab == null) return false;
            foreach (var name in InvincibleTypes)
            {
                var ai = Compat.TypeOf(name);
                // Inactive children count too.
                if (ai != null && prefab.GetComponentInChildren(ai, true) != null)
                    return true;
            }
            return false;
        }

        /// True when the host's invincible-enemies setting would keep this type out.
        public static bool Blocks(EnemyType t)
        {
            var s = S;
            return s != null && !s.InvincibleEnemies && Invincible(t);
        }

        /// Raises the inside value to the host's minimum, when one is set.
        public static int MinInside(int vanilla)
        {
            var s = S;
            // A negative MinInside means unset. With MinInside 5, vanilla 3 gives 5 and vanilla 8
            // stays 8.
            return s != null && s.MinInside >= 0 ? UnityEngine.Mathf.Max(vanilla, s.MinInside) : vanilla;
        }

        /// <summary>
        /// Writes back every recorded original and clears the records, so the next Apply records
        /// fresh originals. It also zeroes the kill count.
        /// </summary>
        public static void Restore()
        {
            foreach (var kv in MaxCounts) if (kv.Key != null) kv.Key.MaxCount = kv.Value;
            MaxCounts.Clear();
            foreach (var t in Disabled)
                if (t != null) Compat.Set(t, "spawningDisabled", false);
            Disabled.Clear();
            foreach (var kv in DisabledRarities) kv.Key.rarity = kv.Value;
            DisabledRarities.Clear();
            foreach (var kv in LegacyPower)
                if (kv.Key != null)
                {
                    kv.Key.maxEnemyPowerCount = kv.Value.inside;
                    kv.Key.maxOutsideEnemyPowerCount = kv.Value.outside;
                }
            LegacyPower.Clear();
            foreach (var kv in DaytimePower) if (kv.Key != null) kv.Key.maxDaytimeEnemyPowerCount = kv.Value;
            DaytimePower.Clear();
            Kills = 0;
            Counted.Clear();
        }

        /// Enemy deaths counted this round.
        public static int Kills { get; private set; }

        /// <summary>
        /// Instance ids already counted, so an enemy seen dead on many sweeps counts once.
        /// </summary>
        static readonly System.Collections.Generic.HashSet<int> Counted = new System.Collections.Generic.HashSet<int>();

        public static void ResetKills()
        {
            Kills = 0;
            Counted.Clear();
        }

        internal static void RegisterKill(int instanceId)
        {
            if (Counted.Add(instanceId)) Kills++;
        }

        /// Sweeps the round's spawned enemies and counts the dead ones once each.
        public static void CountKills()
        {
            var rm = RoundManager.Instance;
            var list = rm?.SpawnedEnemies;
            if (list == null) return;
            // A death counts only if a sweep finds the enemy dead while it is still in
            // SpawnedEnemies.
            for (int i = 0; i < list.Count; i++)
            {
                var e = list[i];
                if (e == null || !e.isEnemyDead) continue;
                RegisterKill(e.GetInstanceID());
            }
        }
    }

    // Last line of defence: refuses any spawn of a type the invincible-enemies setting blocks.
    [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.SpawnEnemyGameObject))]
    static class NoInvincibleSpawnPatch
    {
        /// <summary>
        /// Reads the arguments by position: index 3 as an EnemyType, else index 2 as an index into
        /// the level's inside Enemies list. Returning false skips the original method, so nothing
        /// spawns.
        /// </summary>
        static bool Prefix(RoundManager __instance, object[] __args)
        {
            EnemyType et = __args.Length > 3 ? __args[3] as EnemyType : null;
            // A negative or out-of-range index leaves et null and the spawn goes ahead.
            if (et == null && __args.Length > 2 && __args[2] is int idx && idx >= 0
                && __instance.currentLevel?.Enemies != null && idx < __instance.currentLevel.Enemies.Count)
                et = __instance.currentLevel.Enemies[idx].enemyType;
            if (et == null || !EnemyRules.Blocks(et)) return true;
            Plugin.Log.LogInfo("LCF: " + et.enemyName + " not spawned (invincible enemies are off)");
            return false;
        }
    }

    // re-apply the rules after every spawn-table refresh
    [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.RefreshEnemiesList))]
    [HarmonyPriority(Priority.Last)]
    static class EnemyRulesRefreshPatch
    {
        /// <summary>
        /// Priority.Last runs this after other postfixes, so it sees the tables they leave.
        /// </summary>
        static void Postfix(RoundManager __instance) => EnemyRules.Apply(__instance);
    }
}
