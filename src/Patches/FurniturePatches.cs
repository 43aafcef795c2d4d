/*
 * Forwards ship furniture placement and resets to FurnitureLayout, and narrows vent spawns in an
 * infestation match to one enemy type. Every other enemy type in the level is disabled for the
 * duration of AssignRandomEnemyToVent. The finalizer re-enables them, and Harmony runs it even
 * when the original throws.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using LCF.Game;
using UnityEngine;

namespace LCF.Patches;

[HarmonyPatch(typeof(ShipBuildModeManager), "PlaceShipObject")]
internal static class PlaceShipObjectPatch
{
    private static void Postfix(Vector3 placementPosition, Vector3 placementRotation, PlaceableShipObject placeableObject)
        => FurnitureLayout.OnPlaced(placeableObject, placementPosition, placementRotation);
}

[HarmonyPatch(typeof(ShipBuildModeManager), "ResetShipObjectToDefaultPosition")]
internal static class ResetShipObjectPatch
{
    private static void Postfix(PlaceableShipObject placeableObject) => FurnitureLayout.OnReset(placeableObject);
}

/// <summary>Infestation: non-infestation enemies are turned off only for the spawn call.</summary>
[HarmonyPatch(typeof(RoundManager), "AssignRandomEnemyToVent")]
internal static class StrictInfestationPatch
{
    private static bool Prepare()
        => Compat.Has(typeof(RoundManager), "enemyRushIndex") && Compat.Has(typeof(EnemyType), "spawningDisabled");

    private static void Prefix(RoundManager __instance, out List<EnemyType> __state)
    {
        // A null state tells the finalizer there is nothing to restore.
        __state = null;
        if (!GameDirector.Active || !GameDirector.S.Has("infestation")) return;
        var rush = Compat.Int(__instance, "enemyRushIndex", -1);
        var list = __instance.currentLevel?.Enemies;
        // An out-of-range rush index, such as 5 with 3 enemies or -1 from a missing field, leaves
        // spawning untouched.
        if (rush < 0 || list == null || rush >= list.Count) return;

        var keep = list[rush].enemyType;
        __state = new List<EnemyType>();
        for (var i = 0; i < list.Count; i++)
        {
            var et = list[i].enemyType;
            // Types that are already disabled are skipped and never listed, so the finalizer
            // re-enables only what this prefix turned off.
            if (et == null || et == keep || Compat.Get(et, "spawningDisabled", false)) continue;
            Compat.Set(et, "spawningDisabled", true);
            __state.Add(et);
        }
    }

    private static Exception Finalizer(Exception __exception, List<EnemyType> __state)
    {
        if (__state != null)
            foreach (var et in __state)
                Compat.Set(et, "spawningDisabled", false);
        return __exception;
    }
}
