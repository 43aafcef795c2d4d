/*
 * Copies the state of the large terminal-controlled doors from the server to one client, and
 * applies it there once the matching objects exist. Send gathers the spawned big doors and writes
 * them in binary chunks of up to 200 rows, capped at 512 doors, passing each chunk to
 * SpectateJoin.SendRaw. On the client, Apply checks a chunk and merges its rows into the shared
 * Waiting table, keyed by NetworkObjectId. TickClient later matches each row to a spawned door,
 * checks the door's name hash and restores its state. Rows that never find their door are dropped
 * after 30 seconds, and ResetClient empties the table.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Unity.Netcode;
using UnityEngine;

namespace LCF.Game
{
    internal static class SpectatorDoors
    {
        private sealed class Pending
        {
            internal int Hash;
            internal byte Flags;
            internal float Expires;
        }

        private const int MaxDoors = 512;
        private const int RowsPerChunk = 200;
        /// <summary>
        /// Each row is an 8-byte object id, a 4-byte name hash and a 1-byte set of flags.
        /// </summary>
        private const int RowBytes = 13;
        private static readonly Dictionary<ulong, Pending> Waiting = new Dictionary<ulong, Pending>();
        /// <summary>
        /// A reused scratch list, because Waiting cannot be changed while TickClient is enumerating
        /// it.
        /// </summary>
        private static readonly List<ulong> Remove = new List<ulong>();

        private static int Hash(string text)
        {
            // FNV-1a. Do not use string.GetHashCode: .NET Framework may differ.
            unchecked
            {
                uint hash = 2166136261;
                // Hashes the UTF-16 code units; unchecked lets the multiply wrap around, and the
                // cast to int keeps all 32 bits.
                foreach (var ch in text) { hash ^= ch; hash *= 16777619; }
                return (int)hash;
            }
        }

        // Pending door state must not survive into the client's next session.
        internal static void ResetClient() { Waiting.Clear(); Remove.Clear(); }

        internal static void Send(ulong to)
        {
            var doors = new List<TerminalAccessibleObject>();
            foreach (var door in UnityEngine.Object.FindObjectsOfType<TerminalAccessibleObject>())
                if (door != null && door.isBigDoor && door.NetworkObject != null && door.NetworkObject.IsSpawned)
                    doors.Add(door);
            // With 600 doors, only 512 are sent, in chunks of 200, 200 and 112.
            for (var start = 0; start < doors.Count && start < MaxDoors; start += RowsPerChunk)
            {
                var count = Math.Min(RowsPerChunk, Math.Min(doors.Count, MaxDoors) - start);
                using var ms = new MemoryStream();
                using var w = new BinaryWriter(ms);
                // A five-byte header: the three marker bytes that Apply checks, followed by the
                // row count.
                w.Write((byte)3); w.Write((byte)4); w.Write((byte)1); w.Write((ushort)count);
                for (var i = 0; i < count; i++)
                {
                    var door = doors[start + i];
                    var trigger = door.GetComponent<AnimatedObjectTrigger>();
                    // game state, power state, and the animation-controlled door state
                    var flags = (Compat.Get<bool>(door, "isDoorOpen", false) ? 1 : 0) | (Compat.Get<bool>(door, "isPoweredOn", true) ? 2 : 0) |
                                (trigger != null && trigger.boolValue ? 4 : 0);
                    w.Write(door.NetworkObject.NetworkObjectId);
                    // Name and objectCode are hashed here the same way TickClient hashes them, so
                    // a row whose id now points to a different door is left alone.
                    w.Write(Hash(door.name + "|" + door.objectCode));
                    w.Write((byte)flags);
                }
                var packet = ms.ToArray();
                SpectateJoin.SendRaw(to, packet, packet.Length);
            }
        }

        internal static void Apply(byte[] packet, int length)
        {
            if (packet == null || length < 5 || length > packet.Length || packet[0] != 3 || packet[1] != 4 || packet[2] != 1) return;
            using var ms = new MemoryStream(packet, 0, length, false);
            using var r = new BinaryReader(ms);
            ms.Position = 3;
            var count = r.ReadUInt16();
            // The length must match the count exactly; for example, 200 rows give 5 + 200 * 13 =
            // 2605 bytes.
            if (count > RowsPerChunk || length != 5 + count * RowBytes) return;
            var batch = new Dictionary<ulong, Pending>();
            for (var i = 0; i < count; i++)
            {
                var id = r.ReadUInt64();
                var hash = r.ReadInt32();
                var flags = r.ReadByte();
                // A single bad row returns before the merge, so the whole chunk is discarded.
                if ((flags & ~0x07) != 0) return; // reject semantically impossible rows
                batch[id] = new Pending { Hash = hash, Flags = flags, Expires = Time.realtimeSinceStartup + 30f };
            }
            foreach (var kvp in batch)
                if (Waiting.ContainsKey(kvp.Key) || Waiting.Count < MaxDoors)
                    Waiting[kvp.Key] = kvp.Value;
        }

        // The door objects may spawn on the client a frame after the door
        // packet arrives. Wait for the exact server NetworkObjectId and door
        // identity before changing the client-local door state.
        internal static void TickClient()
        {
            var spawned = NetworkManager.Singleton?.SpawnManager?.SpawnedObjects;
            Remove.Clear();
            foreach (var kvp in Waiting)
            {
                // Expired rows are queued for removal whether or not their door has appeared.
                if (Time.realtimeSinceStartup >= kvp.Value.Expires) { Remove.Add(kvp.Key); continue; }
                if (spawned == null || !spawned.TryGetValue(kvp.Key, out var networkObject) || networkObject == null || !networkObject.IsSpawned) continue;
                var door = networkObject.GetComponent<TerminalAccessibleObject>();
                if (door == null || !door.isBigDoor || !Compat.Get<bool>(door, "initializedValues")) continue;
                if (Hash(door.name + "|" + door.objectCode) != kvp.Value.Hash) continue;
                var trigger = door.GetComponent<AnimatedObjectTrigger>();
                if (trigger == null || trigger.triggerAnimator == null) continue;
                // A row is removed only after Restore succeeds; if Restore throws, the row is
                // retried until it expires.
                try { Restore(door, trigger, kvp.Value.Flags); Remove.Add(kvp.Key); } catch (Exception) { }
            }
            foreach (var key in Remove) Waiting.Remove(key);
        }

        private static void Restore(TerminalAccessibleObject door, AnimatedObjectTrigger trigger, byte flags)
        {
            bool doorOpen = (flags & 1) != 0;
            bool powered = (flags & 2) != 0;
            bool animationState = (flags & 4) != 0;
            Compat.Set(door, "isDoorOpen", doorOpen);
            Compat.Set(door, "isPoweredOn", powered);
            // Client animators do not know the server's startup state and may
            // spuriously play the initial close sound when the first update arrives.
            Compat.Set(trigger, "setInitialState", false);
            trigger.boolValue = animationState;
            trigger.triggerAnimator.SetBool(trigger.animationString, animationState);
            // The radar marker is gray when the door is unpowered; otherwise it is green when open
            // and red when closed.
            var radarColor = !powered ? Color.gray : (doorOpen ? Color.green : Color.red);
            var text = Compat.Get(door, "mapRadarText");
            var box = Compat.Get(door, "mapRadarBox");
            Compat.Set(text, "color", radarColor); Compat.Set(box, "color", radarColor);
        }
    }
}
