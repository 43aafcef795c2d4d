using System.Collections.Generic;
using GameNetcodeStuff;
using LCF.Net;
using Unity.Netcode;
using UnityEngine;

namespace LCF.Game;

/// <summary>The match's rule guard: holds the local player's rule-fixed values and the scrap
/// values the level legitimately spawned (less the death penalties) in a hosted match.</summary>
public static class Watchdog
{
    sealed class Baseline { public float Speed, Jump, Reach, Sprint, Carry; public int Health; }
    sealed class Scrap { public GrabbableObject Item; public int Value; }

    static Baseline _base;
    // Tracked scrap with its legitimate value.
    static readonly List<Scrap> Tracked = new();

    public static void Reset()
    {
        _base = null;
        Tracked.Clear();
    }

    /// <summary>Records the local player's values as the ship loads, before any rule changes them.</summary>
    public static void CaptureBaseline(PlayerControllerB p)
    {
        if (p == null) return;
        _base = new Baseline
        {
            Speed = p.movementSpeed, Jump = p.jumpForce, Reach = Compat.Get(p, "grabDistance", 5f),
            Sprint = p.sprintMeter, Carry = p.carryWeight, Health = p.health
        };
    }

    /// <summary>Sent with `ready`; null when no baseline was captured.</summary>
    public static object BaselineObject => _base == null ? null : new
    {
        movement_speed = _base.Speed, jump_force = _base.Jump, grab_distance = _base.Reach,
        sprint_meter = _base.Sprint, carry_weight = _base.Carry, health = _base.Health
    };

    /// <summary>The level's synced scrap: these values are the legitimate ones.</summary>
    public static void Track(NetworkObjectReference[] refs, int[] values)
    {
        if (refs == null || values == null) return;
        for (int i = 0; i < refs.Length && i < values.Length; i++) AllowSpawn(refs[i], values[i]);
    }

    /// <summary>Scrap spawned by the rules (a gift box's item) keeps the value it spawned with.</summary>
    public static void AllowSpawn(NetworkObjectReference obj, int value)
    {
        if (!obj.TryGet(out NetworkObject no) || no == null) return;
        var g = no.GetComponentInChildren<GrabbableObject>();
        if (g == null) return;
        var s = Tracked.Find(x => x.Item == g);
        if (s == null) Tracked.Add(new Scrap { Item = g, Value = value });
        else s.Value = value;
    }

    /// <summary>A death lowers every tracked scrap item's value by the percent.</summary>
    public static void ApplyDeathPenalty(int percent)
    {
        percent = Mathf.Clamp(percent, 0, 100);
        if (percent == 0) return;
        foreach (var s in Tracked)
        {
            if (s.Item == null) continue;
            s.Value = Mathf.Min(s.Value, s.Item.scrapValue) * (100 - percent) / 100;
            s.Item.SetScrapValue(s.Value);
        }
    }

    /// <summary>Every frame of a hosted match once landed: values raised outside the rules are put back.</summary>
    public static void Tick(PlayerControllerB me, GameSettings settings, bool hardcore)
    {
        Tracked.RemoveAll(s => s.Item == null);
        foreach (var s in Tracked)
            if (s.Item.scrapValue > s.Value) s.Item.SetScrapValue(s.Value);

        if (me == null || me.isPlayerDead) return;
        if (_base == null) CaptureBaseline(me);
        float speed = AugmentRules.ExpectedMovement(me, _base.Speed);
        if (me.movementSpeed > speed) me.movementSpeed = speed;
        float jump = AugmentRules.ExpectedJump(me, _base.Jump);
        if (me.jumpForce > jump) me.jumpForce = jump;
        float reach = _base.Reach * (AugmentRules.Has("long_reach") ? 1.2f : 1f);
        if (Compat.Get(me, "grabDistance", reach) > reach) Compat.Set(me, "grabDistance", reach);
        if (me.sprintMeter > 1f) me.sprintMeter = 1f;

        // Carry weight is 1 plus each slot's weight above 1 (1 with no_weight), clamped to 1..10;
        // a lighter load than the slots hold is put back, except mid-grab.
        float carry = 1f;
        if (me.ItemSlots != null && (settings == null || !settings.Has("no_weight")))
            foreach (var item in me.ItemSlots)
                if (item != null && item.itemProperties != null) carry += item.itemProperties.weight - 1f;
        carry = AugmentRules.ExpectedCarryWeight(me, Mathf.Clamp(carry, 1f, 10f));
        if (!me.isGrabbingObjectAnimation && me.carryWeight < carry - 0.01f) me.carryWeight = carry;

        int cap = hardcore ? 20 : 100;
        if (me.health > cap)
        {
            me.health = cap;
            if (HUDManager.Instance != null) HUDManager.Instance.UpdateHealthUI(cap, false);
        }
    }
}
