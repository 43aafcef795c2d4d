// Stand-in for the BepInEx mod loader: plain state for the plug-in's code; not the real BepInEx.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : null;
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    // Stand-in: settable so the example can fill Chainloader.PluginInfos.
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
        public string Location { get; set; }
    }

    // Stand-in: the folders are settable; by default they sit under the working directory.
    public static class Paths
    {
        /// <summary>
        /// These folders are settable and default to the working directory in this stub, while real
        /// BepInEx works them out itself from the game's install at startup and gives them no
        /// public setters.
        /// </summary>
        public static string GameRootPath { get; set; } = Directory.GetCurrentDirectory();
        public static string BepInExRootPath { get; set; } = Path.Combine(GameRootPath, "BepInEx");
        public static string BepInExAssemblyDirectory { get; set; } = Path.Combine(BepInExRootPath, "core");
        public static string ConfigPath { get; set; } = Path.Combine(BepInExRootPath, "config");
        public static string PatcherPluginPath { get; set; } = Path.Combine(BepInExRootPath, "patchers");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        private ManualLogSource _logger;
        private ConfigFile _config;
        private PluginInfo _info;

        /// <summary>
        /// This is built on first use from the type's own attribute and never reads
        /// Chainloader.PluginInfos, which real BepInEx fills and draws on. A missing BepInPlugin
        /// attribute leaves Metadata null here, and the fallbacks below then use the type's name.
        /// </summary>
        public PluginInfo Info => _info ??= new PluginInfo
        {
            Metadata = (BepInPlugin)GetType().GetCustomAttributes(typeof(BepInPlugin), false).FirstOrDefault(),
            Instance = this,
            Location = GetType().Assembly.Location,
        };

        public ManualLogSource Logger => _logger ??= new ManualLogSource(Info.Metadata?.Name ?? GetType().Name);

        public ConfigFile Config => _config ??= new ConfigFile(Path.Combine(Paths.ConfigPath, (Info.Metadata?.GUID ?? GetType().FullName) + ".cfg"));
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>
        /// Nothing in this stub adds to this table, so it stays empty until code fills it. The real
        /// chainloader fills it as it loads each plug-in.
        /// </summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void LogDebug(object data) => Write("Debug", data);
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        /// <summary>
        /// Every call writes straight to the console, whereas real BepInEx hands log events to its
        /// registered listeners.
        /// </summary>
        private void Write(string level, object data) => Console.WriteLine($"[{level}: {SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    // A plain "[Section]" / "Key = value" file, read when created and written on every change.
    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<(string, string), string> _raw = new Dictionary<(string, string), string>();
        private readonly Dictionary<(string, string), object> _entries = new Dictionary<(string, string), object>();
        private readonly Dictionary<(string, string), string> _descriptions = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath)
        {
            _path = configPath;
            if (!File.Exists(_path)) return;
            string section = "";
            foreach (var line in File.ReadAllLines(_path).Select(l => l.Trim()))
            {
                if (line.Length == 0 || line[0] == '#') continue;
                if (line[0] == '[' && line[line.Length - 1] == ']') { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) _raw[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var id = (section, key);
            if (_entries.TryGetValue(id, out var existing)) return (ConfigEntry<T>)existing;
            T value = defaultValue;
            if (_raw.TryGetValue(id, out var text))
                try { value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); } catch { }
            var entry = new ConfigEntry<T>(this, section, key, value);
            _entries[id] = entry;
            _descriptions[id] = description;
            Set(section, key, value);
            return entry;
        }

        internal void Set(string section, string key, object value)
        {
            _raw[(section, key)] = value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
            Save();
        }

        public void Save()
        {
            var sb = new StringBuilder();
            foreach (var group in _raw.GroupBy(kv => kv.Key.Item1).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append('[').Append(group.Key).AppendLine("]");
                foreach (var kv in group)
                {
                    if (_descriptions.TryGetValue(kv.Key, out var d) && !string.IsNullOrEmpty(d))
                        foreach (var l in d.Split('\n')) sb.Append("## ").AppendLine(l.TrimEnd('\r'));
                    sb.Append(kv.Key.Item2).Append(" = ").AppendLine(kv.Value.Replace('\r', ' ').Replace('\n', ' '));
                }
                sb.AppendLine();
            }
            var dir = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(_path, sb.ToString());
        }
    }

    public sealed class ConfigEntry<T>
    {
        private readonly ConfigFile _file;
        private readonly string _section, _key;
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T value)
        {
            _file = file; _section = section; _key = key; _value = value;
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                _file.Set(_section, _key, value);
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
