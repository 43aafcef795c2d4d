/*
 * Shapes enemy spawning, day events and scrap in an active match from the match settings. Vents
 * are sorted by rounded position, so their order depends only on where they sit. Minimum spawn
 * counts are floored by the eclipsed weather value, and infestation picks the rush enemy and its
 * power cap. Meteor showers are removed or timed from the map seed. The single item day roll is
 * forced or suppressed by swapping RoundManager.AnomalyRandom for SidRandom during
 * SpawnScrapInLevel and restoring it afterwards.
 */
using System;
using System.Linq;
using HarmonyLib;
using LCF.Game;
using LCF.Net;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = System.Random;

namespace LCF.Patches;

[HarmonyPatch(typeof(RoundManager), "RefreshEnemyVents")]
internal static class RefreshEnemyVentsPatch
{
    private static void Postfix(RoundManager __instance)
    {
        if (!GameDirector.Active || __instance.allEnemyVents == null) return;
        // Positions are rounded to hundredths before comparing, so x values of 1.231 and 1.234
        // both become 123 and those vents are ordered by y, then z.
        __instance.allEnemyVents = __instance.allEnemyVents
            .OrderBy(v => Mathf.Round(v.transform.position.x * 100))
            .ThenBy(v => Mathf.Round(v.transform.position.y * 100))
            .ThenBy(v => Mathf.Round(v.transform.position.z * 100))
            .ToArray();
    }
}

internal static class MinSpawns
{
    /// <summary>
    /// Returns the weather variable only on an eclipsed day and 0 otherwise. The int cast
    /// truncates, so 3.7 becomes 3.
    /// </summary>
    public static int Value()
    {
        if (TimeOfDay.Instance != null && TimeOfDay.Instance.currentLevelWeather == LevelWeatherType.Eclipsed)
            return (int)Compat.WeatherVariable(TimeOfDay.Instance);
        return 0;
    }
}

/// <summary>Floor the inside spawn count to the weather value; let the manager's own code draw the base count.</summary>
[HarmonyPatch(typeof(RoundManager), "PlotOutEnemiesForNextHour")]
internal static class PlotOutEnemiesPatch
{
    private static void Prefix(RoundManager __instance)
    {
        if (!GameDirector.Active) return;
        var floor = MinSpawns.Value();
        // When MinInside is negative, the game's own minimum is ignored and only the weather floor
        // goes to EnemyRules.MinInside. Otherwise the larger value is used, so weather 3 against
        // game 1 gives 3.
        if (GameDirector.S.MinInside >= 0)
            floor = Mathf.Max(floor, __instance.minEnemiesToSpawn);
        __instance.minEnemiesToSpawn = EnemyRules.MinInside(floor);
    }
}

[HarmonyPatch(typeof(RoundManager), "SpawnEnemiesOutside")]
internal static class SpawnEnemiesOutsidePatch
{
    private static void Prefix(RoundManager __instance)
    {
        // The outside minimum is replaced rather than raised, so on a day that is not eclipsed it
        // becomes 0.
        if (GameDirector.Active)
            __instance.minOutsideEnemiesToSpawn = MinSpawns.Value();
    }
}

/// <summary>Darkness / indoor fog, and infestation (which enemy covers everything).</summary>
[HarmonyPatch(typeof(RoundManager), "RefreshEnemiesList")]
internal static class RefreshEnemiesListPatch
{
    private static void Postfix(RoundManager __instance)
    {
        if (!GameDirector.Active) return;
        var s = GameDirector.S;
        // The fog object is switched on for either setting and off otherwise, on every refresh.
        if (Compat.Get(__instance, "indoorFog") is Component fog && fog != null)
            fog.gameObject.SetActive(s.Has("indoor_fog") || s.Has("darkness"));

        var rush = -1;
        // Without infestation, or when the named enemy is absent from the level, rush stays -1 and
        // the power cap stays at the level's own maximum.
        float power = __instance.currentLevel.maxEnemyPowerCount;
        if (s.Has("infestation"))
        {
            var name = GameDirector.InfestationEnemyName();
            var list = __instance.currentLevel.Enemies;
            for (var i = 0; i < list.Count; i++)
                if (list[i].enemyType != null && list[i].enemyType.enemyName == name)
                {
                    rush = i;
                    // The first matching entry wins, and its cap replaces the level value.
                    power = name == "Nutcracker" ? 20f : 30f;
                    break;
                }
        }
        // Rush index and power are written only where the enemyRushIndex field exists. Fog was
        // already handled before this check.
        if (!Compat.Has(typeof(RoundManager), "enemyRushIndex")) return;
        Compat.Set(__instance, "enemyRushIndex", rush);
        Compat.Set(__instance, "currentMaxInsidePower", power);
    }
}

/// <summary>Hands the synced scrap values to the director.</summary>
[HarmonyPatch(typeof(RoundManager), "SyncScrapValuesClientRpc")]
internal static class SyncScrapValuesPatch
{
    private static void Postfix(Unity.Netcode.NetworkObjectReference[] spawnedScrap, int[] allScrapValue)
    {
        if (GameDirector.Active) Core.I.Director.OnScrapSynced(spawnedScrap, allScrapValue);
    }
}

/// <summary>Meteor showers follow the match settings: suppressed, or placed from the map seed.</summary>
[HarmonyPatch(typeof(TimeOfDay), "DecideRandomDayEvents")]
internal static class MeteorShowerPatch
{
    private static bool Prepare()
        => AccessTools.Method(typeof(TimeOfDay), "DecideRandomDayEvents") != null;

    private static void Postfix(TimeOfDay __instance)
    {
        if (!GameDirector.Active || StartOfRound.Instance == null) return;
        if (!GameDirector.S.Has("meteor_shower"))
        {
            if (Compat.Get(__instance, "meteorShowerAtTime", -1f) > 0)
                Plugin.Log.LogInfo("LCF: natural meteor shower suppressed by the match settings");
            Compat.Set(__instance, "meteorShowerAtTime", -1f);
            return;
        }
        // The same map seed gives the same shower time. The first draw is discarded, and the
        // second, 5 to 79, is divided by 100 to give a time between 0.05 and 0.79 of the day.
        var rng = new Random(StartOfRound.Instance.randomMapSeed + 28);
        rng.Next(0, 1000);
        var at = rng.Next(5, 80) / 100f;
        Compat.Set(__instance, "meteorShowerAtTime", at);
        Plugin.Log.LogInfo(string.Format("LCF: meteor shower at {0:0.00} of the day", at));
    }
}

/// <summary>The single item day roll follows the match settings while scrap is spawned.</summary>
[HarmonyPatch(typeof(RoundManager), "SpawnScrapInLevel")]
internal static class SingleItemDayPatch
{
    private static void Prefix(RoundManager __instance, out Random __state)
    {
        __state = null;
        // The original generator is kept in __state so the finalizer restores it even if scrap
        // spawning throws. A null state means nothing was swapped.
        if (!GameDirector.Active || __instance.AnomalyRandom == null) return;
        __state = __instance.AnomalyRandom;
        __instance.AnomalyRandom = new SidRandom(__state, GameDirector.S.Has("sid"));
    }

    private static Exception Finalizer(RoundManager __instance, Exception __exception, Random __state)
    {
        if (__state != null) __instance.AnomalyRandom = __state;
        return __exception;
    }
}

/// <summary>Wraps the anomaly random: the first 0..500 roll decides the single item day,
/// and when forced the following 0..100 cancel roll is kept from undoing it.</summary>
internal sealed class SidRandom : Random
{
    private readonly Random _inner;
    private readonly bool _force;
    private bool _sidChecked;
    private bool _cancelChecked;

    /// <summary>
    /// base(0) only seeds the unused base generator, because the overridden draws all go to _inner.
    /// </summary>
    public SidRandom(Random inner, bool force) : base(0)
    {
        _inner = inner;
        _force = force;
    }

    public override int Next(int minValue, int maxValue)
    {
        // The inner draw is always taken first, so the original sequence advances exactly as it
        // would without the wrapper.
        var value = _inner.Next(minValue, maxValue);
        // Only the first Next(0, 500) is overridden. The log fires when the natural draw disagrees
        // with the setting, with 20 or below counting as a hit. Returning 0 or 499 then makes the
        // outcome match _force.
        if (!_sidChecked && minValue == 0 && maxValue == 500)
        {
            _sidChecked = true;
            if (_force != (value <= 20))
                Plugin.Log.LogInfo("LCF: single item day " + (_force ? "forced" : "suppressed") + " by the match settings");
            return _force ? 0 : 499;
        }
        // After a forced hit, the first Next(0, 100) returns 99 in place of the real value, and
        // later calls pass through unchanged.
        if (_force && _sidChecked && !_cancelChecked && minValue == 0 && maxValue == 100)
        {
            _cancelChecked = true;
            return 99;
        }
        return value;
    }

    public override int Next() => _inner.Next();
    public override int Next(int maxValue) => _inner.Next(maxValue);
    public override double NextDouble() => _inner.NextDouble();
    public override void NextBytes(byte[] buffer) => _inner.NextBytes(buffer);
    /// <summary>
    /// Sample is routed to the inner NextDouble, so base methods that rely on Sample also draw from
    /// the wrapped generator.
    /// </summary>
    protected override double Sample() => _inner.NextDouble();
}
