/*
 * Builds the fixed list of dock slots, one per ToolCatalog part, and keeps a normalized position
 * for each, keyed by slot Id. Layout lazily loads positions from a JSON file in the BepInEx config
 * folder, overlays valid entries on the generated defaults and caches the result. Read and
 * Position serve that cache. Save validates the given positions, writes them through a temporary
 * file and replaces the cache only after the write succeeds.
 */
using System; using System.Collections.Generic; using System.Globalization; using System.IO;
using BepInEx; using Newtonsoft.Json; using Newtonsoft.Json.Linq; using UnityEngine;
namespace LCF.Game {
    /// <summary>Proportional positions for the fixed dock slots. One x/y pair per slot.</summary>
    public static class ToolLayout
    {
        public readonly struct Slot
        {
            public readonly string Id, Key, Name;
            public readonly int PartIndex, Count;
            /// <summary>
            /// The Id joins key and part index with culture-invariant digits, for example
            /// "flash:1"; it is the key in the file and in every position dictionary.
            /// </summary>
            public Slot(string key, int partIndex, int count, string name) { Id = key + ":" + partIndex.ToString(CultureInfo.InvariantCulture); Key = key; PartIndex = partIndex; Count = count; Name = name; }
        }
        /// <summary>
        /// Built once when the type initializes, from ToolCatalog.Defs.
        /// </summary>
        private static readonly IReadOnlyList<Slot> AllSlots = BuildSlots();
        public static IReadOnlyList<Slot> Slots => AllSlots;
        /// <summary>
        /// Null until the first Layout read or a successful Save.
        /// </summary>
        private static Dictionary<string, Vector2> _layout;
        private static string FilePath => Path.Combine(Paths.ConfigPath, "mirilio.lcf.tools.json");
        private static IReadOnlyList<Slot> BuildSlots()
        {
            var slots = new List<Slot>();
            foreach (var d in ToolCatalog.Defs)
            {
                var parts = d.parts;
                if (parts == null) { continue; }
                for (int p = 0; p < parts.Length; p++)
                {
                    string name = Net.Proto.ToolLabel(d.key);
                    // The two-part groups get a name per part; every other key uses its protocol
                    // label.
                    if (d.key == "flash") name = p == 0 ? "Pro-flashlight" : p == 1 ? "Flashlight" : name;
                    if (d.key == "keys") name = p == 0 ? "Key" : p == 1 ? "Lockpicker" : name;
                    slots.Add(new Slot(d.key, p, parts[p].Count, name));
                }
            }
            return slots.AsReadOnly();
        }
        public static Dictionary<string, Vector2> Defaults()
        {
            var result = new Dictionary<string, Vector2>(StringComparer.Ordinal);
            // Slots fill two columns, so rows is the count divided by two, rounded up; 13 slots
            // give 7 rows.
            int rows = (Slots.Count + 1) / 2;
            for (int i = 0; i < Slots.Count; i++)
            {
                // Row i/2 is spread from y 0.18 to 0.82; with 7 rows, slot 4 is in row 2 at y 0.18
                // + 0.64 * 2 / 6 ≈ 0.393 and x 0.30. A single row sits at 0.5, which avoids
                // dividing by zero.
                float y = rows > 1 ? 0.18f + 0.64f * (i / 2) / (rows - 1) : 0.5f;
                result[Slots[i].Id] = new Vector2(i % 2 == 0 ? 0.30f : 0.70f, y);
            }
            return result;
        }
        /// <summary>
        /// Both coordinates must be finite and inside the closed range 0 to 1.
        /// </summary>
        private static bool Valid(Vector2 position) => !float.IsNaN(position.x) && !float.IsInfinity(position.x) && position.x >= 0f && position.x <= 1f && !float.IsNaN(position.y) && !float.IsInfinity(position.y) && position.y >= 0f && position.y <= 1f;
        private static Dictionary<string, Vector2> Layout
        {
            get
            {
                if (_layout != null) return _layout;
                var result = Defaults();
                // Each slot is read on its own: a missing, non-array, wrong-length, non-numeric or
                // out-of-range entry keeps its default, and unknown keys are ignored. If the file
                // cannot be parsed at all, a warning is logged and the defaults are used. Either
                // way the result is cached, so the file is read once.
                try { if (File.Exists(FilePath)) { var json = JObject.Parse(File.ReadAllText(FilePath)); foreach (var slot in Slots) if (json[slot.Id] is JArray a && a.Count == 2 && Number(a[0]) && Number(a[1])) try { var p = new Vector2(a[0].Value<float>(), a[1].Value<float>()); if (Valid(p)) result[slot.Id] = p; } catch (Exception exception) when (exception is FormatException || exception is OverflowException || exception is InvalidCastException) { } } }
                catch (Exception ex) { Plugin.Log.LogWarning("Could not read tool layout: " + ex.Message); }
                return _layout = result;
            }
        }
        /// <summary>
        /// Only JSON numbers count; a numeric string is rejected.
        /// </summary>
        private static bool Number(JToken value) => value != null && (value.Type == JTokenType.Integer || value.Type == JTokenType.Float);
        /// <summary>
        /// Returns a copy, so callers cannot change the cached layout.
        /// </summary>
        public static Dictionary<string, Vector2> Read() => new Dictionary<string, Vector2>(Layout, StringComparer.Ordinal);
        /// <summary>
        /// A null or unknown id is placed at the center.
        /// </summary>
        public static Vector2 Position(string id) => id != null && Layout.TryGetValue(id, out var position) ? position : new Vector2(0.5f, 0.5f);
        public static bool Save(IDictionary<string, Vector2> positions)
        {
            // Starts from the defaults, not the current layout, so slots missing from positions go
            // back to their defaults. A single invalid position rejects the whole save, and
            // nothing is written.
            if (positions == null) return false;
            var result = Defaults();
            foreach (var slot in Slots)
            {
                if (!positions.TryGetValue(slot.Id, out var position)) continue;
                if (!Valid(position)) { Plugin.Log.LogWarning("Could not save tool layout: invalid position for '" + slot.Id + "'."); return false; }
                result[slot.Id] = position;
            }
            string temporary = null;
            try
            {
                var values = new Dictionary<string,float[]>(StringComparer.Ordinal);
                foreach (var slot in Slots) { var position = result[slot.Id]; values[slot.Id] = new[] { position.x, position.y }; }
                string path = FilePath; Directory.CreateDirectory(Paths.ConfigPath);
                // A unique temporary name keeps concurrent or leftover writes from colliding.
                temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                File.WriteAllText(temporary, JsonConvert.SerializeObject(values, Formatting.Indented));
                // The finished file replaces the existing one, or is moved into place if none
                // exists; the cache changes only after this succeeds.
                if (File.Exists(path)) File.Replace(temporary, path, null); else File.Move(temporary, path);
                _layout = result;
                return true;
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Could not save tool layout: " + ex.Message); return false; }
            finally
            {
                // Removes a temporary file left behind by a failed write or replace; after a
                // successful replace or move it no longer exists.
                if (temporary != null)
                {
                    try { if (File.Exists(temporary)) File.Delete(temporary); }
                    catch (Exception ex) { Plugin.Log.LogWarning("Could not remove tool layout temporary file: " + ex.Message); }
                }
            }
        }
    }
}
