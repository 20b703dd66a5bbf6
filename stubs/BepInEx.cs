// Stand-in for BepInEx, the plugin loader: the plugin attribute and base class, its paths, its log
// and its config file, and the HarmonyX name UnpatchSelf.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// GUID and Version are dropped here, while BepInEx's attribute keeps all three as
        /// properties.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.Name = Name;
        }

        public string Name { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name);
        }

        protected ManualLogSource Logger { get; }
    }

    public static class Paths
    {
        // Set by the host: GAMEDIR/BepInEx/config.
        public static string ConfigPath { get; set; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _sourceName;

        public ManualLogSource(string sourceName)
        {
            _sourceName = sourceName;
        }

        public void LogWarning(object data) => Console.WriteLine($"[Warning:{_sourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    // Reads the file if it exists and writes "[Section]", "## description" and "Key = value" for
    // each bound entry.
    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<(string, string), string> _read = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            _path = configPath;
            string section = "";
            foreach (string raw in File.Exists(configPath) ? File.ReadAllLines(configPath) : Array.Empty<string>())
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && eq > 0)
                    _read[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
            if (saveOnInit) Save();
        }

        /// <summary>
        /// Binding the same section and key again adds a second entry here, where BepInEx hands
        /// back the entry it already has.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = description, Value = defaultValue };
            if (_read.TryGetValue((section, key), out string text))
                entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            _entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            var sb = new StringBuilder();
            foreach (var section in _entries.GroupBy(e => e.Section))
            {
                sb.AppendLine($"[{section.Key}]").AppendLine();
                foreach (var e in section)
                {
                    string value = e.BoxedValue is bool b ? (b ? "true" : "false") : Convert.ToString(e.BoxedValue, CultureInfo.InvariantCulture);
                    sb.AppendLine($"## {e.Description}").AppendLine($"{e.Key} = {value}").AppendLine();
                }
            }
            // No header, setting-type or default-value lines are written, unlike BepInEx's config
            // files.
            File.WriteAllText(_path, sb.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section;
        internal string Key;
        internal string Description;

        public object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        public T Value { get => (T)BoxedValue; set => BoxedValue = value; }
    }
}

namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        // BepInEx's HarmonyX calls this UnpatchSelf: it removes the patches of this instance's id only.
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
