// Stand-in for BepInEx, the plug-in loader, which is not to be had here: a plain replacement
// with only the members the mod calls. Its config file does real work: Bind writes and reads
// <Paths.ConfigPath>/<guid>.cfg, Reload reads it again.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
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
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public static class Paths
    {
        /// <summary>
        /// A writable field here, unlike BepInEx, where the loader sets ConfigPath and plugins can
        /// only read it.
        /// </summary>
        public static string ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        protected ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        readonly string sourceName;

        public ManualLogSource(string sourceName) => this.sourceName = sourceName;

        public void LogInfo(object data) => Console.WriteLine($"[Info   :{sourceName}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning:{sourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        Dictionary<(string, string), string> fileValues;

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            Directory.CreateDirectory(Path.GetDirectoryName(configPath));
            fileValues = Read();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler SettingChanged;

        // A value already in the file wins over the default.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            entries.Add(entry);
            if (fileValues.TryGetValue((section, key), out var text))
                entry.Text = text;
            Save();
            return entry;
        }

        // Reads the file again; each entry whose value changed raises SettingChanged.
        public void Reload()
        {
            fileValues = Read();
            foreach (var entry in entries)
                if (fileValues.TryGetValue((entry.Section, entry.Key), out var text))
                    entry.Text = text;
        }

        public void Save()
        {
            var lines = new List<string>();
            foreach (var section in entries.GroupBy(e => e.Section))
            {
                lines.Add($"[{section.Key}]");
                foreach (var entry in section)
                    lines.AddRange(new[] { "", "## " + entry.Description, "# Default value: " + entry.DefaultText,
                        $"{entry.Key} = {entry.Text}" });
                lines.Add("");
            }
            File.WriteAllLines(ConfigFilePath, lines);
        }

        internal void OnSettingChanged()
        {
            // Handlers get EventArgs.Empty here, not the SettingChangedEventArgs naming the
            // changed entry that BepInEx passes, so a handler cannot tell which setting changed.
            SettingChanged?.Invoke(this, EventArgs.Empty);
            if (SaveOnConfigSet)
                Save();
        }

        Dictionary<(string, string), string> Read()
        {
            var values = new Dictionary<(string, string), string>();
            if (!File.Exists(ConfigFilePath))
                return values;
            var section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                var equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && equals > 0)
                    values[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
            }
            return values;
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(string section, string key, string description)
        {
            Section = section;
            Key = key;
            Description = description;
        }

        public string Section { get; }
        public string Key { get; }
        public string Description { get; }
        internal string DefaultText { get; set; }

        // The value as the file writes it, in the invariant culture.
        internal abstract string Text { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        readonly ConfigFile file;
        T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
            : base(section, key, description)
        {
            this.file = file;
            value = defaultValue;
            DefaultText = Text;
        }

        public T Value
        {
            get => value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value))
                    return;
                this.value = value;
                file.OnSettingChanged();
            }
        }

        internal override string Text
        {
            get => Convert.ToString(value, CultureInfo.InvariantCulture);
            // Parses with Convert.ChangeType, so a type that BepInEx's TomlTypeConverter handles,
            // such as an enum, throws here instead.
            set => Value = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }
    }
}
