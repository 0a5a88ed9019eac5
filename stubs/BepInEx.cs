// Stand-in for BepInEx 5 (BepInEx, BepInEx.Configuration, BepInEx.Logging), not the real loader.
// The settings file is a small working replacement, because the settings jobs run through it:
// entries bound by section and key, read from and written to an ini-style UTF-8 file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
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
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public static class Paths
    {
        /// <summary>
        /// In this stub the property is settable and defaults to a folder under the working
        /// directory. In BepInEx the loader fills it, and it has no public setter.
        /// </summary>
        public static string BepInExRootPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        // Made before Awake, as the loader does.
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        /// <summary>
        /// Writes straight to the console. In BepInEx, log calls go through its logging system to
        /// the registered listeners.
        /// </summary>
        public void LogInfo(object data) => Console.WriteLine("[Info   :" + SourceName + "] " + data);
        public void LogWarning(object data) => Console.WriteLine("[Warning:" + SourceName + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        /// <summary>
        /// Section and key are taken as given. BepInEx throws ArgumentException when either one has
        /// spaces at its ends or contains reserved characters such as '=', brackets or a line
        /// break.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, string description)
        {
            ConfigFile = file;
            Definition = definition;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public string Description { get; }

        internal abstract string Serialize();
        internal abstract void Deserialize(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, string description)
            : base(file, definition, description)
        {
            value = defaultValue;
        }

        // A new value saves the file, as BepInEx does by default.
        public T Value
        {
            get => value;
            // No SettingChanged event is raised here, unlike in BepInEx.
            set
            {
                if (Equals(this.value, value)) return;
                this.value = value;
                ConfigFile.Save();
            }
        }

        internal override string Serialize()
        {
            object v = value;
            if (v is bool b) return b ? "true" : "false";
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        internal override void Deserialize(string text)
        {
            try
            {
                Type t = typeof(T);
                object v = t.IsEnum ? Enum.Parse(t, text, true)
                    : t == typeof(string) ? text
                    : Convert.ChangeType(text, t, CultureInfo.InvariantCulture);
                value = (T)v;
            }
            catch (Exception)
            {
                Console.WriteLine("[Warning:BepInEx] " + Definition.Section + "." + Definition.Key + " = " + text + " can't be read as " + typeof(T).Name + "; the current value stays");
            }
        }
    }

    public class ConfigFile
    {
        // Bound entries in bind order, and the file's values whose keys are not bound (yet).
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        readonly List<KeyValuePair<ConfigDefinition, string>> orphans = new List<KeyValuePair<ConfigDefinition, string>>();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
        }

        public string ConfigFilePath { get; }

        // Takes the file's value when the key is there; saves the file when it binds a key the file lacks.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var def = new ConfigDefinition(section, key);
            ConfigEntryBase bound = entries.FirstOrDefault(e => e.Definition.Equals(def));
            if (bound != null) return (ConfigEntry<T>)bound;

            var entry = new ConfigEntry<T>(this, def, defaultValue, description);
            entries.Add(entry);
            int i = orphans.FindIndex(o => o.Key.Equals(def));
            if (i >= 0)
            {
                entry.Deserialize(orphans[i].Value);
                orphans.RemoveAt(i);
            }
            else
            {
                Save();
            }
            return entry;
        }

        public bool Remove(ConfigDefinition key)
        {
            orphans.RemoveAll(o => o.Key.Equals(key));
            return entries.RemoveAll(e => e.Definition.Equals(key)) > 0;
        }

        // Every bound entry under its section, the description as "## " lines above "key = value".
        public void Save()
        {
            // Writes only the descriptions and values. BepInEx also writes a file header and "#
            // Setting type" and "# Default value" lines for each entry.
            var lines = new List<(ConfigDefinition def, string description, string value)>();
            foreach (ConfigEntryBase e in entries) lines.Add((e.Definition, e.Description, e.Serialize()));
            foreach (var o in orphans) lines.Add((o.Key, null, o.Value));

            var sb = new StringBuilder();
            foreach (var section in lines.GroupBy(l => l.def.Section))
            {
                sb.Append('[').Append(section.Key).Append("]\n\n");
                foreach (var l in section)
                {
                    if (!string.IsNullOrEmpty(l.description))
                        foreach (string d in l.description.Split('\n')) sb.Append("## ").Append(d).Append('\n');
                    sb.Append(l.def.Key).Append(" = ").Append(l.value).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
        }

        // Reads the file again into the bound entries; keys that are not bound are kept aside.
        public void Reload()
        {
            orphans.Clear();
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath, Encoding.UTF8))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                string value = line.Substring(eq + 1).Trim();
                ConfigEntryBase entry = entries.FirstOrDefault(e => e.Definition.Equals(def));
                if (entry != null) entry.Deserialize(value);
                else orphans.Add(new KeyValuePair<ConfigDefinition, string>(def, value));
            }
        }
    }
}
