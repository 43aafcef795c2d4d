/*
 * Gathers a report of the client's mod environment and returns it as one anonymous object.
 * Snapshot calls each collector in turn: the plugin's own SHA-256 file hash, the loaded plugin
 * ids, methods patched by owners other than this mod, the DLLs in the patcher folder, and
 * assemblies loaded from memory or from outside the game and BepInEx folders. Most collectors
 * catch their own exceptions and add an "error:" or "error<-" entry instead of throwing. Each list
 * is sorted by ordinal comparison before it is returned, so the same environment gives the same
 * order. The hash and the one-time patch log live in static fields that are shared across calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using HarmonyLib;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace LCF.Net
{
    /// <summary>
    /// Client half of the server's mod-integrity attestation: build hash, loaded plugin ids,
    /// foreign Harmony patches (method + owners), patcher assemblies, and assemblies loaded from
    /// outside the game. Sent with every hello.
    /// </summary>
    public static class Integrity
    {
        /// <summary>
        /// Each call rescans plugins, patches, patcher files and assemblies; only the hash is
        /// cached. The time scale is cast to double before it is serialized.
        /// </summary>
        public static object Snapshot()
        {
            return new
            {
                lcf_hash = LcfHash(),
                plugins = Plugins(),
                patches = ForeignPatches(),
                patchers = Patchers(),
                assemblies = OddAssemblies(),
                time_scale = (double)Time.timeScale
            };
        }

        /// <summary>
        /// Null means the hash has not been computed yet. An empty string is cached after a
        /// failure, so the hash is never retried.
        /// </summary>
        private static string _hash;

        public static string LcfHash()
        {
            if (_hash != null)
                return _hash;
            try
            {
                var location = typeof(Plugin).Assembly.Location;
                // An empty or missing location gives an empty hash rather than an exception.
                if (string.IsNullOrEmpty(location) || !File.Exists(location))
                    return _hash = "";
                // The 32-byte digest becomes 64 lowercase hex characters, for example bytes AB 01
                // go through "AB-01" to "ab01".
                using (var sha = SHA256.Create())
                using (var stream = File.OpenRead(location))
                    _hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"LCF hash failed: {e.Message}");
                _hash = "";
            }
            return _hash;
        }

        /// <summary>
        /// Builds entries of the form "guid@version", using "?" when the version is missing.
        /// </summary>
        private static List<string> Plugins()
        {
            var list = new List<string>();
            try
            {
                foreach (var kvp in Chainloader.PluginInfos)
                {
                    var info = kvp.Value;
                    var meta = info?.Metadata;
                    // Falls back to the dictionary key when the plugin has no metadata.
                    var id = meta?.GUID ?? kvp.Key;
                    var ver = meta?.Version?.ToString() ?? "?";
                    list.Add($"{id}@{ver}");
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Plugin list failed: {e.Message}");
                // Entries gathered before the failure are kept, and the error marker is sorted in
                // among them.
                list.Add($"error:{e.GetType().Name}");
            }
            list.Sort(StringComparer.Ordinal);
            return list;
        }

        /// <summary>Map each loaded plugin's file path -> its BepInEx GUID.</summary>
        private static Dictionary<string, string> PluginFiles()
        {
            // Keys are full paths compared without regard to case, so different spellings of the
            // same file collapse to one key.
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var kvp in Chainloader.PluginInfos)
            {
                var info = kvp.Value;
                var id = info?.Metadata?.GUID ?? kvp.Key;
                try
                {
                    if (!string.IsNullOrEmpty(info?.Location))
                        map[Path.GetFullPath(info.Location)] = id;
                    // The assembly of the plugin instance is used only when its path is not
                    // already mapped, so the path from info.Location takes priority.
                    var asmLoc = info?.Instance?.GetType()?.Assembly.Location;
                    if (!string.IsNullOrEmpty(asmLoc) && !map.ContainsKey(Path.GetFullPath(asmLoc)))
                        map[Path.GetFullPath(asmLoc)] = id;
                }
                catch {}
            }
            return map;
        }

        /// <summary>
        /// Makes sure the patch summary is logged only on the first snapshot.
        /// </summary>
        private static bool _loggedPatches;

        /// <summary>
        /// Patches applied without an explicit owner come back with a generated "harmony-auto-..."
        /// owner. Resolve those back to the real owner by finding which loaded assembly the patch
        /// method lives in.
        /// </summary>
        private static string OwnerOf(Patch p, Dictionary<string, string> plugins)
        {
            var owner = p.owner ?? "";
            if (!owner.StartsWith("harmony-auto-", StringComparison.Ordinal))
                return owner;
            try
            {
                var loc = p.PatchMethod?.DeclaringType?.Assembly.Location;
                if (string.IsNullOrEmpty(loc))
                    return owner;
                var full = Path.GetFullPath(loc);
                // A patch method in a known plugin file resolves to that plugin's GUID.
                if (plugins.TryGetValue(full, out var guid))
                    return guid;
                // A patch method from the BepInEx core folder is reported under the fixed id
                // "org.bepinex.core". Any other generated owner is returned unchanged.
                var coreDir = Path.GetFullPath(Paths.BepInExAssemblyDirectory);
                if (full.StartsWith(coreDir, StringComparison.OrdinalIgnoreCase))
                    return "org.bepinex.core";
            }
            catch {}
            return owner;
        }

        /// <summary>Patched methods carrying patches from owners other than this mod.</summary>
        private static List<string> ForeignPatches()
        {
            var list = new List<string>();
            try
            {
                var plugins = PluginFiles();
                foreach (var m in Harmony.GetAllPatchedMethods())
                {
                    // Methods declared in runtime, Harmony or BepInEx assemblies are skipped
                    // entirely.
                    if (m == null || IsInfrastructure(m))
                        continue;
                    var info = Harmony.GetPatchInfo(m);
                    if (info?.Owners == null)
                        continue;
                    // Resolve each active patch's owner from its own method's assembly, plus any
                    // listed owners not covered by an active patch.
                    var active = info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Concat(info.Finalizers).ToList();
                    // The raw owners of active patches, including generated ones, go into this
                    // set. A generated owner in info.Owners is therefore not listed again after
                    // OwnerOf has resolved it.
                    var covered = new HashSet<string>(active.Select(p => p.owner ?? ""));
                    // The owner id "mirilio.lcf" is excluded here. A method whose patches all
                    // belong to that owner produces no entry.
                    var foreign = active.Select(p => OwnerOf(p, plugins))
                        .Concat(info.Owners.Where(o => !covered.Contains(o)))
                        .Where(o => o != "mirilio.lcf")
                        .Distinct()
                        .ToList();
                    if (foreign.Count > 0)
                    {
                        // Gives entries like "Type.Method<-ownerA,ownerB".
                        list.Add($"{m.DeclaringType?.Name}.{m.Name}<-{string.Join(",", foreign)}");
                        // The scan stops at 200 entries. Sorting happens afterwards, so which
                        // methods are included depends on Harmony's enumeration order.
                        if (list.Count >= 200)
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                list.Add($"error<-{e.GetType().Name}");
            }
            list.Sort(StringComparer.Ordinal);
            // Later calls return the list without logging it.
            if (!_loggedPatches)
            {
                _loggedPatches = true;
                Plugin.Log.LogInfo(list.Count == 0 ? "LCF integrity: no foreign patches"
                    : "LCF integrity: foreign patches: " + string.Join("; ", list));
            }
            return list;
        }

        /// <summary>
        /// Entries ending in "." match as a name prefix. The others match an exact assembly name or
        /// that name followed by ".".
        /// </summary>
        private static readonly string[] InfrastructureAssemblies =
        {
            "mscorlib", "netstandard", "System", "Mono.", "MonoMod.", "0Harmony", "HarmonyXInterop", "BepInEx"
        };

        private static bool IsInfrastructure(MethodBase method)
        {
            string asm;
            // If reflection fails here the method counts as non-infrastructure, so it is still
            // reported.
            try { asm = method.DeclaringType?.Assembly.GetName().Name; }
            catch { return false; }
            if (string.IsNullOrEmpty(asm))
                return false;
            foreach (var prefix in InfrastructureAssemblies)
            {
                // For example, "Mono.Cecil" matches "Mono.", "System.Core" matches "System", and
                // "SystemX" matches nothing.
                if (prefix.EndsWith("."))
                {
                    if (asm.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return true;
                }
                else if (asm.Equals(prefix, StringComparison.OrdinalIgnoreCase)
                    || asm.StartsWith(prefix + ".", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// DLL files in the BepInEx patchers folder, recursively. Patchers run before the
        /// chainloader and are invisible to plugin-side scanning.
        /// </summary>
        private static List<string> Patchers()
        {
            var list = new List<string>();
            try
            {
                var dir = Paths.PatcherPluginPath;
                // A missing patcher folder gives an empty list. Only file names are kept, so the
                // same name in two subfolders appears twice.
                if (Directory.Exists(dir))
                    foreach (var file in Directory.GetFiles(dir, "*.dll", SearchOption.AllDirectories))
                        list.Add(Path.GetFileName(file));
            }
            catch (Exception e) { list.Add($"error:{e.GetType().Name}"); }
            list.Sort(StringComparer.Ordinal);
            return list;
        }

        /// <summary>
        /// Assemblies whose names start with any of these, ignoring case, are not reported.
        /// </summary>
        private static readonly string[] KnownDynamic =
        {
            "Anonymously Hosted DynamicMethods Assembly", "HarmonySharedState", "websocket-sharp", "MonoMod.Utils", "Microsoft.GeneratedCode"
        };

        /// <summary>
        /// Loaded assemblies that were loaded from memory or from outside the game and BepInEx
        /// folders, apart from known dynamic/infrastructure ones.
        /// </summary>
        private static List<string> OddAssemblies()
        {
            // The trailing separator stops a root like "C:\Game" from matching
            // "C:\GameExtra\x.dll".
            string Dir(string p) => Path.GetFullPath(p).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            var list = new List<string>();
            try
            {
                var roots = new List<string> { Dir(Paths.GameRootPath) };
                // If the BepInEx root cannot be resolved, only the game root is checked.
                try { roots.Add(Dir(Paths.BepInExRootPath)); } catch {}

                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    string name, loc;
                    try
                    {
                        name = asm.GetName().Name;
                        // Dynamic assemblies get an empty location, so they are reported as
                        // "(memory)", as are loaded assemblies with no file path.
                        loc = asm.IsDynamic ? "" : asm.Location;
                    }
                    catch { continue; }
                    if (string.IsNullOrEmpty(name) || KnownDynamic.Any(k => name.StartsWith(k, StringComparison.OrdinalIgnoreCase)))
                        continue;
                    // If a location fails to resolve, the outer catch ends the scan. It keeps the
                    // entries found so far and adds an error entry.
                    if (string.IsNullOrEmpty(loc))
                        list.Add(name + " (memory)");
                    else if (!roots.Any(r => Path.GetFullPath(loc).StartsWith(r, StringComparison.OrdinalIgnoreCase)))
                        list.Add(name + " (outside game folder)");
                    // The scan stops after 50 entries, before sorting.
                    if (list.Count >= 50)
                        break;
                }
            }
            catch (Exception e) { list.Add($"error:{e.GetType().Name}"); }
            list.Sort(StringComparer.Ordinal);
            return list;
        }
    }
}
