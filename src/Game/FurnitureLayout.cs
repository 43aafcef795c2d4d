/*
 * Keeps a name-keyed map of ship furniture poses, loaded lazily from a JSON file in the BepInEx
 * config folder and rewritten in full by Save after each change. OnPlaced records a piece's pose
 * in both the elevator's local frame and world space. OnReset and TickStorage keep each entry's
 * pose and storage flag current, and TickStorage does so by polling once a second. Restore turns
 * the local poses back into world space and places the pieces, while SeedSave writes the world
 * poses and storage flags into a given save file. The shared _restoring flag stops the recorders
 * from logging moves this class makes itself, and Reset's quiet window holds off the storage poll.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using Newtonsoft.Json;
using UnityEngine;

namespace LCF.Game
{
    // Remembers where each piece of ship furniture sat, so the crew starts the week
    // with the same layout it went home with. Entries are keyed by the unlockable's
    // name and stored in the ship's own frame.
    public static class FurnitureLayout
    {
        /// <summary>
        /// One piece's record: Pos/Rot are in the elevator transform's frame as Euler degrees, and
        /// Id stays -1 until known, which makes SeedSave skip the entry.
        /// </summary>
        class Entry
        {
            [JsonProperty("pos")] public float[] Pos;
            [JsonProperty("rot")] public float[] Rot;
            // world-space twin of pos/rot, used when seeding the save
            [JsonProperty("wpos")] public float[] WorldPos;
            [JsonProperty("wrot")] public float[] WorldRot;
            /// <summary>
            /// Both world arrays must hold exactly three values, because SeedSave indexes [0..2]
            /// whenever this is true.
            /// </summary>
            public bool HasWorld =>
                WorldPos != null && WorldRot != null && WorldPos.Length == 3 && WorldRot.Length == 3;
            /// <summary>
            /// Set by TickStorage when the piece goes into storage, and cleared by OnPlaced because
            /// a placed piece is out.
            /// </summary>
            [JsonProperty("stored")] public bool Stored;
            [JsonProperty("id")] public int Id = -1;
        }

        static string FilePath => Path.Combine(Paths.ConfigPath, "mirilio.lcf.furniture.json");

        /// The host's saved placements, for seeding the host's own save file.
        internal struct SavedPlacement
        {
            internal string Name;
            internal Vector3 Position;
            internal Vector3 Rotation;
            internal bool HasPose;
            internal bool Stored;
        }

        /// <summary>
        /// Reading Layout here triggers the lazy load. An entry whose Pos or Rot fails ValidVector,
        /// such as a stored piece whose pose OnReset nulled, comes back with HasPose false and zero
        /// vectors.
        /// </summary>
        internal static List<SavedPlacement> ReadSaved()
        {
            var list = new List<SavedPlacement>();
            foreach (var kv in Layout)
            {
                var e = kv.Value;
                if (e == null || string.IsNullOrEmpty(kv.Key)) continue;
                bool pose = ValidVector(e.Pos) && ValidVector(e.Rot);
                list.Add(new SavedPlacement {
                    Name = kv.Key, Stored = e.Stored, HasPose = pose,
                    Position = pose ? new Vector3(e.Pos[0], e.Pos[1], e.Pos[2]) : default,
                    Rotation = pose ? new Vector3(e.Rot[0], e.Rot[1], e.Rot[2]) : default,
                });
            }
            return list;
        }

        /// <summary>
        /// Rejects null, any length but three, and any NaN or infinite component, so {1, NaN, 0} is
        /// false.
        /// </summary>
        static bool ValidVector(float[] value)
        {
            if (value == null || value.Length != 3) return false;
            foreach (var component in value)
                if (float.IsNaN(component) || float.IsInfinity(component)) return false;
            return true;
        }

        /// <summary>
        /// Null until first read; Reset swaps in an empty map instead of nulling it, so the file is
        /// not read again afterwards.
        /// </summary>
        static Dictionary<string, Entry> _layout;

        static Dictionary<string, Entry> Layout
        {
            get
            {
                // A missing file, or JSON that deserializes to null, leaves an empty map. If
                // reading throws, the empty map from the line below is kept, so a corrupt file
                // reads as an empty layout and the next Save overwrites it.
                if (_layout != null) return _layout;
                _layout = new Dictionary<string, Entry>();
                try
                {
                    if (File.Exists(FilePath))
                        _layout = JsonConvert.DeserializeObject<Dictionary<string, Entry>>(File.ReadAllText(FilePath))
                            ?? new Dictionary<string, Entry>();
                }
                catch (Exception e) { Plugin.Log.LogWarning("Could not read furniture layout: " + e.Message); }
                return _layout;
            }
        }

        /// <summary>
        /// Failures are only logged, so the in-memory layout stays ahead of the file until a later
        /// Save succeeds.
        /// </summary>
        static void Save()
        {
            try
            {
                var tmp = FilePath + ".tmp";
                // Writing to the .tmp file first means a failed write leaves the previous layout
                // file untouched.
                File.WriteAllText(tmp, JsonConvert.SerializeObject(Layout, Formatting.Indented));
                // Delete-then-move: File.Move(overwrite:true) and File.Replace both rely on
                // POSIX rename-over-existing, which Wine/Proton doesn't always provide.
                // A brief window without the file is far better than a truncated one.
                if (File.Exists(FilePath)) File.Delete(FilePath);
                File.Move(tmp, FilePath);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Could not save furniture layout: " + e.Message); }
        }

        /// <summary>
        /// Returns null for a null object, a missing unlockables list or an out-of-range id, and
        /// callers skip those. Pieces that share an unlockable name share one entry.
        /// </summary>
        static string NameOf(PlaceableShipObject o)
        {
            var list = StartOfRound.Instance?.unlockablesList?.unlockables;
            if (o == null || list == null || o.unlockableID < 0 || o.unlockableID >= list.Count) return null;
            return list[o.unlockableID]?.unlockableName;
        }

        public static void OnPlaced(PlaceableShipObject o, Vector3 worldPos, Vector3 worldEuler)
        {
            // While _restoring, the moves made by Restore and ResetInShip must not be recorded
            // back over the layout.
            if (_restoring || !GameDirector.HostedMatch) return;
            var sor = StartOfRound.Instance;
            var name = NameOf(o);
            if (sor == null || sor.elevatorTransform == null || string.IsNullOrEmpty(name)) return;
            var t = sor.elevatorTransform;
            // Converts to ship-local space. Restore reverses this with t.rotation * local, so the
            // saved layout follows the ship wherever it sits.
            var local = t.InverseTransformPoint(worldPos);
            var rot = Quaternion.Inverse(t.rotation) * Quaternion.Euler(worldEuler);
            var re = rot.eulerAngles;
            // Replaces any earlier entry whole, storage flag included.
            Layout[name] = new Entry
            {
                Pos = new[] { local.x, local.y, local.z },
                Rot = new[] { re.x, re.y, re.z },
                Id = o.unlockableID,
                WorldPos = new[] { worldPos.x, worldPos.y, worldPos.z },
                WorldRot = new[] { worldEuler.x, worldEuler.y, worldEuler.z },
                Stored = false,
            };
            Save();
            Plugin.Log.LogInfo($"LCF furniture: saved {name} at {local}");
        }

        public static void OnReset(PlaceableShipObject o)
        {
            if (_restoring || !GameDirector.HostedMatch) return;
            var name = NameOf(o);
            if (string.IsNullOrEmpty(name) || !Layout.TryGetValue(name, out var e)) return;
            // a piece still in storage keeps its entry, only without a pose
            if (e.Stored) e.Pos = e.Rot = e.WorldPos = e.WorldRot = null;
            else Layout.Remove(name);
            Save();
        }

        // ---------- tracking vanilla's placements ----------

        static bool _tracking;
        /// <summary>
        /// Realtime timestamp of the next allowed poll; zero means poll on the next tick.
        /// </summary>
        static float _nextStorageCheck;

        public static void TrackStorage(bool on) { _tracking = on; _nextStorageCheck = 0f; }

        /// Called each Update while hosting. Placements are reported by OnPlaced, but
        /// storing a piece is not, so poll the storage state once a second and remember
        /// every change.
        public static void TickStorage()
        {
            if (!_tracking || _restoring || !GameDirector.HostedMatch) return;
            // The one-second throttle is checked before the quiet window from Reset, and the next
            // check is only scheduled once both have passed.
            if (Time.realtimeSinceStartup < _nextStorageCheck) return;
            if (Time.realtimeSinceStartup < _quietUntil) return; // a reset is still settling
            _nextStorageCheck = Time.realtimeSinceStartup + 1f;
            var list = StartOfRound.Instance?.unlockablesList?.unlockables;
            if (list == null) return;
            bool changed = false;
            var objects = UnityEngine.Object.FindObjectsOfType<PlaceableShipObject>(true);
            for (int i = 0; i < objects.Length; i++)
            {
                var o = objects[i];
                var name = NameOf(o);
                if (string.IsNullOrEmpty(name)) continue;
                // NameOf already rejected out-of-range ids, so this index is safe to use.
                bool stored = list[o.unlockableID].inStorage;
                // A piece with no entry is only tracked once it is stored. The new entry starts
                // with Stored false, so the comparison below marks it changed and it is saved.
                if (!Layout.TryGetValue(name, out var e))
                {
                    if (!stored) continue;
                    e = Layout[name] = new Entry { Id = o.unlockableID };
                }
                if (e.Stored != stored)
                {
                    e.Stored = stored;
                    e.Id = o.unlockableID;
                    changed = true;
                    Plugin.Log.LogInfo($"LCF furniture: {name} {(stored ? "stored" : "taken out of storage")}");
                }
            }
            // Writes at most once per poll, and only when a flag flipped.
            if (changed) Save();
        }

        // ---------- restoring ----------

        static bool _restoring;
        /// <summary>
        /// Realtime until which TickStorage stays idle after Reset.
        /// </summary>
        static float _quietUntil;

        /// Takes every piece out of storage, puts it back at its default position and then
        /// clears the saved layout.
        public static void ResetInShip()
        {
            var sor = StartOfRound.Instance;
            var mgr = ShipBuildModeManager.Instance;
            var list = sor?.unlockablesList?.unlockables;
            if (sor != null && mgr != null && list != null)
            {
                // Suppresses OnPlaced, OnReset and TickStorage during the moves below; the finally
                // block clears it even if the loop throws.
                _restoring = true;
                try
                {
                    var objects = UnityEngine.Object.FindObjectsOfType<PlaceableShipObject>(true);
                    for (int i = 0; i < objects.Length; i++)
                    {
                        var o = objects[i];
                        if (o.unlockableID < 0 || o.unlockableID >= list.Count) continue;
                        // Each piece gets its own try, so one failure does not stop the rest. A
                        // stored piece is taken out before it is reset to its default position.
                        try
                        {
                            if (list[o.unlockableID].inStorage) sor.ReturnUnlockableFromStorageServerRpc(o.unlockableID);
                            mgr.ResetShipObjectToDefaultPosition(o);
                        }
                        catch (Exception e) { Plugin.Log.LogWarning($"LCF furniture: could not reset {NameOf(o)}: {e.Message}"); }
                    }
                }
                finally { _restoring = false; }
            }
            // Runs even when the ship objects are missing, so the saved layout is cleared either
            // way.
            Reset();
        }

        public static void Reset()
        {
            _layout = new Dictionary<string, Entry>();
            // Gives the game two seconds to apply the reset before TickStorage records storage
            // flags again.
            _quietUntil = Time.realtimeSinceStartup + 2f; // hold the tracker while the reset settles
            try { if (File.Exists(FilePath)) File.Delete(FilePath); }
            catch (Exception e) { Plugin.Log.LogWarning("Could not delete furniture layout: " + e.Message); }
            Plugin.Log.LogInfo("LCF furniture: layout reset");
        }

        // ---------- save seeding ----------

        /// <summary>
        /// Writes the saved layout into the given save file: for every piece that is stored
        /// or has a world pose, its storage flag, its world pose when it has one, and the
        /// list of unlocked ids.
        /// </summary>
        public static void SeedSave(string file)
        {
            var ids = new List<int>();
            try
            {
                foreach (var kv in Layout)
                {
                    var e = kv.Value;
                    // Skips entries with an unknown id, and entries with neither a world pose nor
                    // a storage flag, such as pieces taken out of storage but never placed.
                    if (e == null || e.Id < 0 || (!e.HasWorld && !e.Stored)) continue;
                    Compat.SaveKey(file, "ShipUnlockStored_" + kv.Key, e.Stored);
                    if (e.HasWorld)
                    {
                        Compat.SaveKey(file, "ShipUnlockMoved_" + kv.Key, true);
                        Compat.SaveKey(file, "ShipUnlockPos_" + kv.Key,
                            new Vector3(e.WorldPos[0], e.WorldPos[1], e.WorldPos[2]));
                        Compat.SaveKey(file, "ShipUnlockRot_" + kv.Key,
                            new Vector3(e.WorldRot[0], e.WorldRot[1], e.WorldRot[2]));
                    }
                    // Different names can carry the same id, so each id is listed once.
                    if (!ids.Contains(e.Id)) ids.Add(e.Id);
                }
                // UnlockedShipObjects is only written when something was seeded. An exception
                // part-way leaves the keys already written in the file.
                if (ids.Count > 0)
                {
                    Compat.SaveKey(file, "UnlockedShipObjects", ids.ToArray());
                    Plugin.Log.LogInfo($"LCF furniture: seeded {ids.Count} object(s) into {file}");
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("LCF furniture: could not seed the save: " + e.Message);
            }
        }

        // Put the ship's pieces back where the host left them, converting each saved
        // ship-local pose to world space. Stored pieces are left where they are.
        public static void Restore()
        {
            var sor = StartOfRound.Instance;
            var mgr = ShipBuildModeManager.Instance;
            // Nothing is saved, so there is nothing to place.
            if (sor == null || mgr == null || sor.elevatorTransform == null || Layout.Count == 0) return;
            var t = sor.elevatorTransform;
            int placed = 0;
            _restoring = true;
            try
            {
                // Unlike TickStorage and ResetInShip, this searches only active objects.
                var objects = UnityEngine.Object.FindObjectsOfType<PlaceableShipObject>();
                for (int i = 0; i < objects.Length; i++)
                {
                    var o = objects[i];
                    var name = NameOf(o);
                    if (string.IsNullOrEmpty(name)) continue;
                    if (!Layout.TryGetValue(name, out var e) || e == null || e.Stored) continue;
                    if (e.Pos == null || e.Rot == null || e.Pos.Length != 3 || e.Rot.Length != 3) continue;
                    // Skips a piece the game has in storage now, even if the saved flag says
                    // otherwise.
                    if (sor.unlockablesList.unlockables[o.unlockableID].inStorage) continue;
                    try
                    {
                        // Reverses OnPlaced's conversion using the elevator's current transform.
                        var worldPos = t.TransformPoint(new Vector3(e.Pos[0], e.Pos[1], e.Pos[2]));
                        var worldRot = (t.rotation * Quaternion.Euler(e.Rot[0], e.Rot[1], e.Rot[2])).eulerAngles;
                        mgr.PlaceShipObject(worldPos, worldRot, o, false);
                        placed++;
                    }
                    catch (Exception ex) { Plugin.Log.LogWarning($"LCF furniture: could not place {name}: {ex.Message}"); }
                }
            }
            finally { _restoring = false; }
            // The total counts every entry, including stored ones and pieces that were not found,
            // so placed can be lower.
            Plugin.Log.LogInfo($"LCF furniture: restored {placed} of {Layout.Count} saved object(s)");
        }
    }
}
