using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace LCF.Game;

// The world around the players, for spectators: positions and phases go out at login, and the few
// things that change while the round runs (ship doors and lights, the magnet, the cruiser) follow
// as they change. Objects are matched by their network id, so a spectator's copy is a puppet the
// host's world drives.
internal static class SpectateWorld
{
    /// <summary>
    /// World packets start with byte 3, and SecMisc, SecItems or SecDoors picks the section that
    /// follows.
    /// </summary>
    private const byte KindWorld = 3, SecMisc = 1, SecItems = 3, SecDoors = 4;
    private const byte TagShip = (byte)'S', TagVehicles = (byte)'V', TagElevator = (byte)'E', TagDropship = (byte)'D';
    private const byte ParentNone = 0, ParentShip = 1, ParentNet = 2;
    /// <summary>
    /// A chunk is flushed once it reaches this size, so it can go past it by one record. The
    /// largest record is 77 bytes, with a 24-step parent path and a scrap value.
    /// </summary>
    private const int ChunkBytes = 3600;
    // Consecutive readings that disagreed; one bad frame never reaches the floodgate.
    private static int _doorMiss, _lightMiss;

    // A vehicle placed from the host's bytes must be transformable.
    private static bool Valid(Vector3 v) => !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z)
        && !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z);
    /// <summary>
    /// A squared length above 0.01 keeps the normalization in Reader.Q away from a near-zero divisor.
    /// </summary>
    private static bool Valid(Quaternion q) => !float.IsNaN(q.x) && !float.IsNaN(q.y) && !float.IsNaN(q.z)
        && !float.IsNaN(q.w) && q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w > 0.01f;
    // 16-bit hash of a transform name (FNV-1a, low 16 bits).
    private static int NameHash(Transform t)
    {
        if (t == null) return 0;
        // A missing transform hashes to 0. With only 16 bits, two different names can share a
        // hash.
        uint h = 2166136261u;
        var s = t.name;
        for (int i = 0; i < s.Length; i++) { h ^= s[i]; h *= 16777619u; }
        return (int)(h & 0xFFFF);
    }

    private static ulong Id(NetworkObject no)
    {
        // 0 stands for "no object" everywhere below: a null, unspawned or throwing object gives 0
        // and is skipped.
        try { return no != null && no.IsSpawned ? no.NetworkObjectId : 0UL; } catch { return 0UL; }
    }
    // A spawned network object by id: the same SpawnManager the host's objects are keyed in.
    private static Dictionary<ulong, NetworkObject> Spawned() => NetworkManager.Singleton?.SpawnManager?.SpawnedObjects;
    private static Component Find(ulong id, Type type)
    {
        var so = Spawned();
        return so != null && type != null && so.TryGetValue(id, out var no) && no != null ? no.GetComponent(type) : null;
    }

    // ---- the state the round runs on, sent whole at login and as a delta while it runs ----

    internal static int WriteShip(byte[] b, int o)
    {
        var sor = StartOfRound.Instance;
        // With no round or no room, o comes back unchanged and nothing is written.
        if (sor == null || o + 4 > b.Length) return o;
        // Bits: 1 doors animator closed, 2 hangar doors closed, 4 lights on, 8 magnet on, 16 ship
        // landed. ReadShip tests the same bits.
        int flags = 0;
        try { if (sor.shipDoorsAnimator != null && sor.shipDoorsAnimator.GetBool("Closed")) flags |= 1; } catch { }
        if (sor.hangarDoorsClosed) flags |= 2;
        if (sor.shipRoomLights != null && sor.shipRoomLights.areLightsOn) flags |= 4;
        if (Compat.Get(sor, "magnetOn", false)) flags |= 8;
        if (sor.shipHasLanded) flags |= 16;
        var hangar = UnityEngine.Object.FindObjectOfType<HangarShipDoor>();
        b[o++] = TagShip;
        b[o++] = (byte)flags;
        // Door power goes out as a whole percent from 0 to 100, or 255 when there is no hangar
        // door. Example: 0.427 is sent as 43.
        b[o++] = (byte)(hangar == null ? 255 : Mathf.Clamp(Mathf.RoundToInt(hangar.doorPower * 100f), 0, 100));
        return o;
    }

    internal static void ResetClient()
    {
        // The counters restart so disagreements counted before a reset never add to later ones.
        _doorMiss = 0;
        _lightMiss = 0;
        SpectatorDoors.ResetClient();
    }

    internal static void TickClient()
    {
        SpectatorDoors.TickClient();
    }

    // From the host's bytes. The magnet follows the host at once; a light or door change is only
    // applied once two consecutive readings disagree with the local state (lights at once in a
    // full snapshot). The hangar door power follows the host when it is more than 5% off.
    internal static void ReadShip(byte[] b, int o, int len, bool full)
    {
        if (o + 3 > len || b[o] != TagShip) return;
        var sor = StartOfRound.Instance;
        if (sor == null) return;
        int flags = b[o + 1], power = b[o + 2];

        try
        {
            bool magnet = (flags & 8) != 0;
            // The magnet is skipped when the field does not exist. Switching it off also clears
            // the attachment flag. The lever goes through its initial-state path so it shows the
            // new state.
            if (Compat.Has(sor.GetType(), "magnetOn") && Compat.Get(sor, "magnetOn", false) != magnet)
            {
                Compat.Set(sor, "magnetOn", magnet);
                if (!magnet) Compat.Set(sor, "isObjectAttachedToMagnet", false);
                var lever = Compat.Get(sor, "magnetLever");
                Compat.Set(lever, "initialBoolState", magnet);
                Compat.Set(lever, "setInitialState", true);
                Compat.Call(lever, "SetInitialState");
            }
        }
        catch (Exception e) { Plugin.Log.LogWarning("LCF spectate: magnet: " + e.Message); }

        // A change has to survive two consecutive readings: one dropped frame, or a light caught
        // between two heartbeats, is enough to make the floodgates blink.
        const int MissesToApply = 2;   // consecutive readings that must disagree before a bulb is touched
        try
        {
            var lights = sor.shipRoomLights;
            bool on = (flags & 4) != 0;
            if (lights != null && lights.areLightsOn != on)
            {
                // Example: one disagreeing reading only raises the count to 1. A second one in a
                // row applies the change, and any agreeing reading in between resets the count to
                // 0.
                if (full || ++_lightMiss >= MissesToApply)
                {
                    lights.areLightsOn = on;
                    if (lights.shipLightsAnimator != null) lights.shipLightsAnimator.SetBool("lightsOn", on);
                    _lightMiss = 0;
                }
            }
            else _lightMiss = 0;
        }
        catch (Exception e) { Plugin.Log.LogWarning("LCF spectate: ship lights: " + e.Message); }

        try
        {
            var anim = sor.shipDoorsAnimator;
            bool closed = (flags & 1) != 0;
            // Doors are left alone while disabled or during the ship phase, and the count restarts
            // then. Unlike the lights, a full snapshot does not skip the count.
            if (anim != null && sor.shipDoorsEnabled && !sor.inShipPhase && anim.GetBool("Closed") != closed)
            {
                if (++_doorMiss >= MissesToApply)
                {
                    anim.SetBool("Closed", closed);
                    sor.SetShipDoorsClosed((flags & 2) != 0);
                    _doorMiss = 0;
                }
            }
            else _doorMiss = 0;
            var hangar = UnityEngine.Object.FindObjectOfType<HangarShipDoor>();
            // Power 255 means the host has no hangar door, and the test on 100 skips it. Example:
            // local 0.40 and host 43 differ by 0.03 and are left as they are; host 46 differs by
            // 0.06 and is applied.
            if (hangar != null && power <= 100 && Mathf.Abs(hangar.doorPower - power / 100f) > .05f)
                hangar.doorPower = power / 100f;
        }
        catch (Exception e) { Plugin.Log.LogWarning("LCF spectate: ship doors: " + e.Message); }
    }

    // ---- snapshots ----

    internal static void Send(ulong to)
    {
        var sor = StartOfRound.Instance;
        if (sor == null) return;
        var w = new Writer();
        // Each section has its own try, so one failing does not stop the others. Items and
        // security doors go in packets of their own.
        w.U8(KindWorld); w.U8(SecMisc);
        try { WriteDropship(w); } catch (Exception e) { Plugin.Log.LogWarning("LCF spectate: dropship snapshot: " + e.Message); }
        try { WriteVehicles(w, sor); } catch (Exception e) { Plugin.Log.LogWarning("LCF spectate: cruiser snapshot: " + e.Message); }
        try { WriteElevator(w); } catch (Exception e) { Plugin.Log.LogWarning("LCF spectate: elevator snapshot: " + e.Message); }
        // This packet goes out even when all three sections are missing. The reader then finds
        // fewer than 2 bytes and does nothing.
        SpectateJoin.SendRaw(to, w.B, w.O);
        try { SendItems(to, sor); } catch (Exception e) { Plugin.Log.LogWarning("LCF spectate: item snapshot: " + e.Message); }
        try { SpectatorDoors.Send(to); } catch (Exception e) { Plugin.Log.LogWarning("LCF spectate: security door snapshot: " + e.Message); }
    }

    // `deliveringOrder` drives the whole client update (the target floor, the ownership pull and
    // the NavMesh gate); it only has to be true wherever the ship is coming down.
    private static void WriteDropship(Writer w)
    {
        var ship = UnityEngine.Object.FindObjectOfType<ItemDropship>();
        if (ship == null) return;
        int flags = 0;
        if (ship.deliveringOrder) flags |= 1;
        if (ship.shipLanded) flags |= 2;
        if (ship.shipDoorsOpened) flags |= 4;
        if (Compat.Get(ship, "deliveringVehicle", false)) flags |= 8;
        if (Compat.Get(ship, "untetheredVehicle", false)) flags |= 16;
        try { if (ship.shipAnimator != null && ship.shipAnimator.GetBool("landing")) flags |= 32; } catch { }
        w.U8(TagDropship); w.U8(flags);
    }

    private static void WriteVehicles(Writer w, StartOfRound sor)
    {
        var vt = Compat.TypeOf("VehicleController");
        if (vt == null) return;
        var cars = new List<Component>();
        foreach (var o in UnityEngine.Object.FindObjectsOfType(vt))
            if (o is Component c && c != null && Id(c.GetComponent<NetworkObject>()) != 0) cars.Add(c);
        if (cars.Count == 0) return;
        // At most 8 cars are written, and the count byte matches the loop bound.
        w.U8(TagVehicles); w.U8(Mathf.Min(cars.Count, 8));
        for (int i = 0; i < cars.Count && i < 8; i++)
        {
            var car = cars[i];
            int flags = 0;
            if (Compat.Get(car, "magnetedToShip", false)) flags |= 1;
            if (Compat.Get(car, "ignitionStarted", false)) flags |= 2;
            if (Compat.Get(car, "carDestroyed", false)) flags |= 4;
            if (Compat.Get(car, "headlightsContainer") is GameObject lights && lights.activeSelf) flags |= 8;
            if (Compat.Get(car, "hasBeenSpawned", false)) flags |= 16;
            if (Compat.Get(car, "keyIsInIgnition", false)) flags |= 32;
            w.U64(Id(car.GetComponent<NetworkObject>()));
            w.U8(flags);
            // HP is clamped to a byte. The reader ignores 0, so a car sent with 0 keeps its local
            // HP.
            w.U8(Mathf.Clamp(Compat.Int(car, "carHP", 0), 0, 255));
            w.U8(Slot(sor, Compat.Get(car, "currentDriver") as PlayerControllerB));
            w.U8(Slot(sor, Compat.Get(car, "currentPassenger") as PlayerControllerB));
            w.V3(car.transform.position); w.Q(car.transform.rotation);
            w.V3(Compat.Get(car, "magnetTargetPosition", Vector3.zero));
            // With no magnet target, the car's own rotation is sent.
            w.Q(Compat.Get(car, "magnetTargetRotation", car.transform.rotation));
        }
    }
    /// <summary>
    /// 255 means no player, and it also stands in for an index past 254. The reader turns any slot
    /// beyond the player array into null.
    /// </summary>
    private static int Slot(StartOfRound sor, PlayerControllerB p)
    {
        if (p == null) return 255;
        int i = Array.IndexOf(sor.allPlayerScripts, p);
        return i >= 0 && i <= 254 ? i : 255;
    }

    private static void WriteElevator(Writer w)
    {
        var el = Compat.Get(RoundManager.Instance, "currentMineshaftElevator") as Component;
        if (el == null) return;
        int flags = 0;
        if (Compat.Get(el, "elevatorMovingDown", false)) flags |= 1;
        if (Compat.Get(el, "elevatorFinishedMoving", false)) flags |= 2;
        if (Compat.Get(el, "elevatorCalled", false)) flags |= 4;
        if (Compat.Get(el, "playMusic", false)) flags |= 8;
        w.U8(TagElevator); w.U8(flags);
    }

    // Climbs a transform to the nearest of its parents that is itself a network object, recording
    // the sibling indices on the way and returning them top-down in Path. Empty when the chain
    // holds no network object, a sibling index exceeds a byte or the chain is deeper than 24.
    private static readonly List<byte> Path = new List<byte>();
    /// <summary>
    /// Path is shared and overwritten by every call, so the caller must use it before the next
    /// call. Example: an item sits under C, C under B, and B under network object A. The loop
    /// records C's index, then B's, and the reversal leaves [B, C], the order ApplyItems walks down
    /// from A. A parent that is itself a network object gives depth 0.
    /// </summary>
    private static ulong ParentPath(Transform p)
    {
        Path.Clear();
        for (var t = p; t != null; t = t.parent)
        {
            ulong id = Id(t.GetComponent<NetworkObject>());
            if (id != 0)
            {
                Path.Reverse();
                return id;
            }
            int sib = t.GetSiblingIndex();
            // Either limit sends the item as a world pose with kind 0.
            if (sib > 255 || Path.Count >= 24) break;
            Path.Add((byte)sib);
        }
        Path.Clear();
        return 0UL;
    }

    // Every loose item, whether it is lying down, parented to the ship or hanging off another
    // network object, with where it is, what it is attached to and how it is flagged.
    private static void SendItems(ulong to, StartOfRound sor)
    {
        var elevator = sor.elevatorTransform;
        var w = NewItemChunk();
        int count = 0;
        foreach (var gs in UnityEngine.Object.FindObjectsOfType<GrabbableObject>())
        {
            // Held items and those with a parentObject follow their holder and are left out.
            if (gs == null || gs.isHeld || gs.parentObject != null) continue;
            if (gs is RagdollGrabbableObject) continue;            // bodies are not sent
            if (gs.itemProperties == null) continue;                // no item definition to go by
            if (Compat.Get(gs, "isHeldByEnemy", false)) continue;   // carried by an enemy
            ulong id = Id(gs.NetworkObject);
            if (id == 0) continue;
            var t = gs.transform;
            var parent = t.parent;
            bool scrap = gs.itemProperties.isScrap;
            int flags = (gs.isInShipRoom ? 1 : 0) | (gs.isInElevator ? 2 : 0) | (gs.isInFactory ? 4 : 0) | (scrap ? 8 : 0);
            w.U64(id); w.U8(flags);
            // An item parented to the ship or to a network object goes in its parent's local
            // frame, so it stays put relative to the parent on the spectator's side; anything
            // else goes in world space.
            ulong parentPath = 0;
            // The parent's name hash goes out for every kind. For a world pose it lets the
            // spectator keep a local parent with the same name.
            if (parent != null && parent == elevator) { w.U8(ParentShip); w.U16(NameHash(parent)); }
            else if (parent != null && (parentPath = ParentPath(parent)) != 0)
            {
                w.U8(ParentNet); w.U16(NameHash(parent)); w.U64(parentPath);
                w.U8(Path.Count); w.Raw(Path.ToArray(), Path.Count);
            }
            else { w.U8(ParentNone); w.U16(NameHash(parent)); }
            // This test must pick the same cases as the kind written above, or the reader takes a
            // local pose as world or the reverse.
            if (parent != null && (parent == elevator || parentPath != 0)) { w.V3(t.localPosition); w.Q(t.localRotation); }
            else { w.V3(t.position); w.Q(t.rotation); }
            // Flag 8 tells the reader to take these 4 bytes, so the scrap bit and the value must
            // stay together.
            if (scrap) w.I32(gs.scrapValue);
            count++;
            // A chunk closes only after a whole record, never in the middle of one.
            if (w.O >= ChunkBytes)
            {
                FlushItems(to, w, count);
                w = NewItemChunk(); count = 0;
            }
        }
        // An empty remainder is not sent, so a round with no items sends no item packet.
        if (count > 0) FlushItems(to, w, count);
    }

    private static Writer NewItemChunk()
    {
        var w = new Writer();
        w.U8(KindWorld); w.U8(SecItems);
        w.U16(0);           // item count, patched when the chunk closes
        return w;
    }
    private static void FlushItems(ulong to, Writer w, int n)
    {
        // The count fits a short: a chunk closes near 3600 bytes, and every record takes at least
        // 40.
        Bytes.W16(w.B, 2, (short)n);
        SpectateJoin.SendRaw(to, w.B, w.O);
    }

    // ---- clients ----

    internal static void Apply(byte[] b, int len)
    {
        // The first byte 3 marks a world packet and the second picks the section. Both readers
        // start after these two bytes.
        if (len < 2 || b[0] != KindWorld) return;
        if (b[1] == SecMisc) ApplyMisc(new Reader(b, len, 2));
        else if (b[1] == SecItems) ApplyItems(new Reader(b, len, 2));
        // The security doors belong to SpectatorDoors; they share this channel.
        else if (b[1] == SecDoors) SpectatorDoors.Apply(b, len);
    }

    private static void ApplyMisc(Reader r)
    {
        while (r.Has(2))
        {
            int tag = r.U8();
            switch (tag)
            {
                case TagDropship:
                {
                    int flags = r.U8();
                    try { ApplyDropship(flags); } catch (Exception e) { Plugin.Log.LogWarning("LCF spectate: dropship: " + e.Message); }
                    break;
                }
                case TagVehicles:
                {
                    int n = r.U8();
                    // The loop ends at the first short read.
                    for (int i = 0; i < n && !r.Bad; i++) ApplyVehicle(r);
                    break;
                }
                case TagElevator:
                {
                    int flags = r.U8();
                    try { ApplyElevator(flags); } catch (Exception e) { Plugin.Log.LogWarning("LCF spectate: mineshaft elevator: " + e.Message); }
                    break;
                }
                // Sections carry no length, so an unknown tag ends the packet. A tag added on the
                // host stops an older reader there, and everything after it is lost.
                default: return;
            }
        }
    }

    private static void ApplyDropship(int flags)
    {
        var ship = UnityEngine.Object.FindObjectOfType<ItemDropship>();
        if (ship == null) return;
        // A vehicle delivery wins over an ordinary landing. Each local RPC runs only when the
        // local flag is not already set, so a repeated snapshot does not replay it.
        if ((flags & 8) != 0)
        {
            if (!Compat.Get(ship, "deliveringVehicle", false)) SpectateJoin.RunClientRpcLocally(ship, "DeliverVehicleClientRpc");
            ship.deliveringOrder = true;
            if ((flags & 16) != 0 && !Compat.Get(ship, "untetheredVehicle", false))
                SpectateJoin.RunClientRpcLocally(ship, "UntetherVehicleClientRpc");
        }
        else if ((flags & (32 | 2)) != 0)
        {
            // Flag 32 is landing and flag 2 is landed. The landing RPC runs only when the local
            // animator is not already landing.
            bool landing = false;
            try { landing = ship.shipAnimator != null && ship.shipAnimator.GetBool("landing"); } catch { }
            if (!landing) SpectateJoin.RunClientRpcLocally(ship, "LandShipClientRpc");
            ship.deliveringOrder = true;
            if ((flags & 4) != 0 && !ship.shipDoorsOpened) SpectateJoin.RunClientRpcLocally(ship, "OpenShipClientRpc");
        }
    }

    // Where the car sits, whether it hangs off the ship's magnet or is left out on the field.
    private static void ApplyVehicle(Reader r)
    {
        // Each record is 68 bytes: id 8, flags, HP, driver and passenger 1 each, pose 28, magnet
        // target 28.
        ulong id = r.U64();
        int flags = r.U8(), hp = r.U8(), driver = r.U8(), passenger = r.U8();
        var pos = r.V3(); var rot = r.Q();
        var magnetPos = r.V3(); var magnetRot = r.Q();
        // A short read or an unusable position leaves the car as it is.
        if (r.Bad || !Valid(pos)) return;
        var car = Find(id, Compat.TypeOf("VehicleController"));
        var sor = StartOfRound.Instance;
        if (car == null || sor == null) return;
        try
        {
            bool magnet = (flags & 1) != 0;
            // hasBeenSpawned is only ever set here, never cleared.
            if ((flags & 16) != 0) Compat.Set(car, "hasBeenSpawned", true);
            if ((flags & 4) != 0)
            {
                // A wreck is made once, and its ignition and headlights are left untouched.
                if (!Compat.Get(car, "carDestroyed", false)) DestroyedLook(car);
            }
            else
            {
                bool ignition = (flags & 2) != 0, key = (flags & 32) != 0;
                if (Compat.Get(car, "ignitionStarted", false) != ignition || Compat.Get(car, "keyIsInIgnition", false) != key)
                    Compat.Call(car, "SetIgnition", ignition);
                // This is set after SetIgnition so the key ends at the host's value, whatever that
                // call did.
                Compat.Set(car, "keyIsInIgnition", key);
                bool head = (flags & 8) != 0;
                if (Compat.Get(car, "headlightsContainer") is GameObject lights && lights.activeSelf != head)
                {
                    lights.SetActive(head);
                    Compat.Call(car, "SetHeadlightMaterial", head);
                }
            }
            if (hp > 0) Compat.Set(car, "carHP", hp);
            Compat.Set(car, "currentDriver", driver < sor.allPlayerScripts.Length ? sor.allPlayerScripts[driver] : null);
            Compat.Set(car, "currentPassenger", passenger < sor.allPlayerScripts.Length ? sor.allPlayerScripts[passenger] : null);

            var rb = Compat.Get(car, "mainRigidbody") as Rigidbody;
            // The rigidbody is made kinematic so physics does not move the car off the pose set
            // below.
            if (rb != null) rb.isKinematic = true;
            if (magnet)
            {
                // The car is put straight at its final pose on the magnet, with the magnet's
                // motion marked as finished, so the local magnet holds the host's settled state.
                var settled = sor.elevatorTransform.position + magnetPos;
                Compat.Set(car, "magnetTargetPosition", magnetPos);
                Compat.Set(car, "magnetTargetRotation", magnetRot);
                Compat.Set(car, "magnetStartPosition", settled);
                Compat.Set(car, "magnetStartRotation", magnetRot);
                // Times of 1 put both the move and the turn at their end.
                Compat.Set(car, "magnetTime", 1f);
                Compat.Set(car, "magnetRotationTime", 1f);
                Compat.Set(car, "finishedMagneting", true);
                Compat.Set(car, "loadedVehicleFromSave", true);
                Compat.Set(car, "averageVelocityAtMagnetStart", Vector3.zero);
                Compat.Set(car, "magnetedToShip", true);
                Compat.Set(sor, "attachedVehicle", car);
                Compat.Set(sor, "isObjectAttachedToMagnet", true);
                pos = settled; rot = magnetRot;     // the snap below is then a move to where it already is, never through the hull
            }
            else
            {
                Compat.Set(car, "magnetedToShip", false);
                // The ship's attachment is cleared only when it holds this car.
                if (Compat.Get(sor, "attachedVehicle") == (object)car)
                {
                    Compat.Set(sor, "attachedVehicle", null);
                    Compat.Set(sor, "isObjectAttachedToMagnet", false);
                }
            }
            // The synced pose, the transform and the rigidbody all take the same pose.
            Compat.Set(car, "syncedPosition", pos); Compat.Set(car, "syncedRotation", rot);
            car.transform.SetPositionAndRotation(pos, rot);
            if (rb != null) { rb.position = pos; rb.rotation = rot; }
            Plugin.Log.LogInfo($"LCF spectate: cruiser placed at {pos} ({(magnet ? "on the magnet" : "free")})");
        }
        catch (Exception e) { Plugin.Log.LogWarning("LCF spectate: cruiser: " + e.Message); }
    }

    // The wrecked look on a spectator's copy: the sounds stopped (source by source, a throw in one
    // must not leave the rest of the car running), the windshield broken, the wreck mesh shown, the
    // intact parts hidden and the wheels and interact triggers switched off.
    private static void DestroyedLook(Component car)
    {
        Compat.Set(car, "carDestroyed", true);
        Compat.Set(car, "magnetedToShip", false);
        void Step(string what, Action f)
        {
            try { f(); }
            catch (Exception e) { Plugin.Log.LogDebug("LCF spectate: wrecked cruiser (" + what + "): " + e.Message); }
        }
        foreach (var a in new[] { "engineAudio1", "engineAudio2", "turbulenceAudio", "rollingAudio", "radioAudio", "extremeStressAudio", "hornAudio", "skiddingAudio", "turboBoostAudio" })
            Step(a, () => (Compat.Get(car, a) as AudioSource)?.Stop());
        foreach (var m in new[] { "keyObject", "leftWheelMesh", "rightWheelMesh", "backLeftWheelMesh", "backRightWheelMesh" })
            Step(m, () => { if (Compat.Get(car, m) is Renderer r) r.enabled = false; });
        Step("hood", () =>
        {
            if (Compat.Get(car, "carHoodAnimator") is Animator hood)
            {
                var mesh = hood.gameObject.GetComponentInChildren<MeshRenderer>();
                if (mesh != null) mesh.enabled = false;
            }
        });
        Step("back door", () => (Compat.Get(car, "backDoorContainer") as GameObject)?.SetActive(false));
        Step("headlights", () => (Compat.Get(car, "headlightsContainer") as GameObject)?.SetActive(false));
        Step("windshield", () => Compat.Call(car, "BreakWindshield"));
        Step("wreck", () => (Compat.Get(car, "destroyedTruckMesh") as GameObject)?.SetActive(true));
        Step("body", () => { if (Compat.Get(car, "mainBodyMesh") is Renderer m) m.gameObject.SetActive(false); });
        Step("wheels", () => { foreach (var c in car.GetComponentsInChildren<WheelCollider>()) c.enabled = false; });
        Step("triggers", () => { foreach (var t in car.GetComponentsInChildren<InteractTrigger>()) t.interactable = false; });
    }

    // The mineshaft elevator: the host's flags are copied over, and when the host's elevator has
    // arrived somewhere the local one is not yet, the animator is run forward to the end with the
    // elevator's audio muted.
    private static void ApplyElevator(int flags)
    {
        var el = Compat.Get(RoundManager.Instance, "currentMineshaftElevator") as Component;
        if (el == null) return;
        bool wantDown = (flags & 1) != 0, wantArrived = (flags & 2) != 0;
        var animator = Compat.Get(el, "elevatorAnimator") as Animator;
        bool was = Compat.Get(el, "elevatorMovingDown", false);
        bool goingUp = animator != null && animator.GetBool("ElevatorGoingUp");
        Compat.Set(el, "elevatorMovingDown", wantDown);
        Compat.Set(el, "movingDownLastFrame", wantDown);
        Compat.Set(el, "elevatorFinishedMoving", wantArrived);
        Compat.Set(el, "elevatorCalled", (flags & 4) != 0);
        Compat.Set(el, "playMusic", (flags & 8) != 0);
        if (animator == null) return;
        animator.SetBool("ElevatorGoingUp", !wantDown);
        // Nothing runs while the host's elevator is still moving, or when the local flag and
        // animator already match. Ten steps of 3 seconds move the animator 30 seconds ahead.
        if (!wantArrived || (was == wantDown && goingUp == !wantDown)) return;
        var audio = Compat.Get(el, "elevatorAudio") as AudioSource;
        bool muted = audio != null && audio.mute;
        // The mute state is saved first and restored in finally, even if Update throws.
        if (audio != null) audio.mute = true;
        try { for (int i = 0; i < 10; i++) animator.Update(3f); }
        finally { if (audio != null) audio.mute = muted; }
        Compat.Set(el, "elevatorFinishedMoving", true);
        Plugin.Log.LogInfo($"LCF spectate: mineshaft elevator put at the {(wantDown ? "bottom" : "top")}");
    }

    // Every item handed over is put where it rested on the host, together with its ship, elevator
    // and factory flags and, for scrap, its value.
    private static void ApplyItems(Reader r)
    {
        int n = r.U16();
        var sor = StartOfRound.Instance;
        var so = Spawned();
        // Without a round or spawn table, the chunk is dropped before any record is read.
        if (sor == null || so == null) return;
        int placed = 0;
        for (int i = 0; i < n && !r.Bad; i++)
        {
            ulong id = r.U64();
            int flags = r.U8(), kind = r.U8(), hash = r.U16();
            Transform parent = null;
            bool found = true;
            // A ship parent is taken without a name check; only network parents compare hashes.
            if (kind == ParentShip) parent = sor.elevatorTransform;
            else if (kind == ParentNet)
            {
                ulong pid = r.U64(); int depth = r.U8();
                if (so.TryGetValue(pid, out var no) && no != null) parent = no.transform;
                for (int d = 0; d < depth; d++)
                {
                    int ci = r.U8();
                    // Once an index misses, parent stays null, but the remaining indices are still
                    // read.
                    if (parent != null) parent = ci < parent.childCount ? parent.GetChild(ci) : null;
                }
                found = parent != null && NameHash(parent) == hash;
            }
            else if (kind != ParentNone) { r.Bad = true; break; }
            var pos = r.V3(); var rot = r.Q();
            int value = (flags & 8) != 0 ? r.I32() : 0;
            if (r.Bad) break;
            // A skipped record has already been read in full, so the items after it still line up.
            if (!found || !Valid(pos) || !so.TryGetValue(id, out var nobj) || nobj == null) continue;
            var g = nobj.GetComponent<GrabbableObject>();
            // An item the spectator holds, or one an enemy carries, is left where it is.
            if (g == null || g.isHeld || g.parentObject != null || Compat.Get(g, "isHeldByEnemy", false)) continue;
            try
            {
                PlaceItem(g, kind, parent, hash, pos, rot);
                g.isInShipRoom = (flags & 1) != 0;
                g.isInElevator = (flags & 2) != 0;
                g.isInFactory = (flags & 4) != 0;
                if ((flags & 8) != 0 && g.scrapValue != value) g.SetScrapValue(value);
                placed++;
            }
            catch (Exception e) { Plugin.Log.LogWarning($"LCF spectate: item {id}: {e.Message}"); }
        }
        Plugin.Log.LogInfo($"LCF spectate: {placed}/{n} items placed as in the host's game");
    }
    private static void PlaceItem(GrabbableObject g, int kind, Transform parent, int hash, Vector3 pos, Quaternion rot)
    {
        var t = g.transform;
        if (kind == ParentNone)
        {
            // A world pose: the item leaves a parent whose name does not match the host's.
            if (t.parent != null && NameHash(t.parent) != hash) t.SetParent(null);
            t.SetPositionAndRotation(pos, rot);
        }
        else
        {
            // The world pose is kept during the reparent, then replaced by the host's local pose.
            if (t.parent != parent) t.SetParent(parent, true);
            t.localPosition = pos; t.localRotation = rot;
        }
        // The fall state is set to the resting spot, so the item counts as already landed there.
        g.targetFloorPosition = t.localPosition;
        g.startFallingPosition = t.localPosition;
        g.fallTime = 1f; g.hasHitGround = true; g.reachedFloorTarget = true;
    }

    // ---- wire ----

    private sealed class Writer
    {
        internal byte[] B = new byte[4096];
        internal int O;
        /// <summary>
        /// The buffer grows to double its size or to what is needed, whichever is larger.
        /// </summary>
        private void Need(int n) { if (O + n > B.Length) Array.Resize(ref B, Math.Max(B.Length * 2, O + n)); }
        internal void U8(int v) { Need(1); B[O++] = (byte)v; }
        internal void U16(int v) { Need(2); Bytes.W16(B, O, (short)v); O += 2; }
        internal void I32(int v) { Need(4); Bytes.W32(B, O, (uint)v); O += 4; }
        /// <summary>
        /// The low 32 bits go first, and Reader.U64 reads them in the same order.
        /// </summary>
        internal void U64(ulong v) { Need(8); Bytes.W32(B, O, (uint)v); Bytes.W32(B, O + 4, (uint)(v >> 32)); O += 8; }
        internal void F(float v) { Need(4); Bytes.WF(B, O, v); O += 4; }
        internal void V3(Vector3 v) { F(v.x); F(v.y); F(v.z); }
        internal void Q(Quaternion q) { F(q.x); F(q.y); F(q.z); F(q.w); }
        internal void Raw(byte[] b, int n) { Need(n); Buffer.BlockCopy(b, 0, B, O, n); O += n; }
    }

    private sealed class Reader
    {
        private readonly byte[] _b;
        private readonly int _len;
        internal int O;
        internal bool Bad;
        internal Reader(byte[] b, int len, int o) { _b = b; _len = len; O = o; }
        internal bool Has(int n) => !Bad && O + n <= _len;
        /// <summary>
        /// Once Bad is set, every later read returns 0 and Bad stays set, so callers check it once
        /// after a group of reads.
        /// </summary>
        private bool Take(int n) { if (Has(n)) return true; Bad = true; return false; }
        internal int U8() { return Take(1) ? _b[O++] : 0; }
        internal int U16() { if (!Take(2)) return 0; int v = (ushort)Bytes.R16(_b, O); O += 2; return v; }
        internal int I32() { if (!Take(4)) return 0; uint v = Bytes.R32(_b, O); O += 4; return (int)v; }
        internal ulong U64() { if (!Take(8)) return 0; ulong v = Bytes.R32(_b, O) | ((ulong)Bytes.R32(_b, O + 4) << 32); O += 8; return v; }
        internal float F() { if (!Take(4)) return 0; float v = Bytes.RF(_b, O); O += 4; return v; }
        internal Vector3 V3() => new Vector3(F(), F(), F());
        /// <summary>
        /// An unusable rotation becomes identity, and its four floats are still consumed.
        /// </summary>
        internal Quaternion Q() { var q = new Quaternion(F(), F(), F(), F()); return SpectateWorld.Valid(q) ? q.normalized : Quaternion.identity; }
    }
}
