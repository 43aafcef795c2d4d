/*
 * Tracks, per network object id, whether each piece of scrap was first picked up inside the
 * facility, and counts the scrap aboard the ship by that origin. Reset begins a level by clearing
 * both tables and recording the ids of scrap that spawned with it. While a match is active,
 * prefixes on GrabItemOnClient and GrabObjectClientRpc feed OnGrab. ShipCounts scans every
 * grabbable object and sorts the qualifying ones with Inside.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Unity.Netcode;

namespace LCF.Game;

/// <summary>Remembers whether scrap came from inside the facility, so the scrap
/// aboard the ship can be counted by origin.</summary>
public static class ItemOrigins
{
    // item id -> was inside the facility, captured when the item is first grabbed
    static readonly Dictionary<ulong, bool> Origin = new();
    // scrap spawned with the level
    static readonly HashSet<ulong> LevelScrap = new();

    /// <summary>Starts a new level with the scrap it spawned.</summary>
    public static void Reset(NetworkObjectReference[] spawned)
    {
        Origin.Clear();
        LevelScrap.Clear();
        // With no spawn list both tables stay empty, so every ungrabbed item will count as
        // outside.
        if (spawned == null) return;
        foreach (var r in spawned)
            if (r.TryGet(out NetworkObject no) && no != null)
                LevelScrap.Add(no.NetworkObjectId);
    }

    // The first grab decides the origin.
    internal static void OnGrab(GrabbableObject g)
    {
        if (g == null || g.NetworkObject == null) return;
        ulong id = g.NetworkObjectId;
        // Later grabs never overwrite the first, so carrying an item out or back in leaves its
        // origin unchanged.
        if (!Origin.ContainsKey(id)) Origin[id] = g.isInFactory;
    }

    static bool Inside(GrabbableObject g)
    {
        // An object without a NetworkObject looks up ulong.MaxValue instead; unless a table holds
        // that id, it counts as outside.
        ulong id = g.NetworkObject != null ? g.NetworkObject.NetworkObjectId : ulong.MaxValue;
        if (Origin.TryGetValue(id, out bool inside)) return inside;
        return LevelScrap.Contains(id);
    }

    /// <summary>
    /// Returns (0, 0) for a null round. Example: two scrap items on the ship floor, one first
    /// grabbed in the facility and one never grabbed and absent from the level list, give (1, 1).
    /// </summary>
    public static (int inside, int outside) ShipCounts(StartOfRound sor)
    {
        int inside = 0, outside = 0;
        if (sor == null) return (0, 0);

        // Scrap inside a detached cruiser is left out.
        var detached = new HashSet<GrabbableObject>(Compat.InDetachedCruiser());
        foreach (var g in Object.FindObjectsOfType<GrabbableObject>())
        {
            if (g == null || g.itemProperties == null || !g.itemProperties.isScrap) continue;
            if (g is RagdollGrabbableObject) continue;
            if (detached.Contains(g)) continue;
            if (!(g.isInShipRoom || g.isInElevator)) continue;
            // Held scrap counts only while its holder is in the ship room, whatever the item's own
            // ship flags say.
            if (g.isHeld && g.playerHeldBy != null && !g.playerHeldBy.isInHangarShipRoom) continue;
            // Origin from the first grab; an item never grabbed counts by whether it spawned with the level.
            if (Inside(g)) inside++; else outside++;
        }
        return (inside, outside);
    }
}

[HarmonyPatch(typeof(GrabbableObject), "GrabItemOnClient")]
internal static class ItemOriginGrabPatch
{
    /// <summary>
    /// Prefix, so isInFactory is read from the item as it was just before the local grab.
    /// </summary>
    static void Prefix(GrabbableObject __instance)
    {
        if (GameDirector.Active) ItemOrigins.OnGrab(__instance);
    }
}

/// <summary>Grabs replicated through GrabObjectClientRpc record their origin too.</summary>
[HarmonyPatch(typeof(GameNetcodeStuff.PlayerControllerB), "GrabObjectClientRpc")]
internal static class ItemOriginGrabRpcPatch
{
    static void Prefix(Unity.Netcode.NetworkObjectReference grabbedObject)
    {
        // GetComponentInChildren may return null, which OnGrab ignores.
        if (!GameDirector.Active || !grabbedObject.TryGet(out var no) || no == null) return;
        ItemOrigins.OnGrab(no.GetComponentInChildren<GrabbableObject>());
    }
}
