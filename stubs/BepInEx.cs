// Stand-in for the BepInEx mod loader (a small working replacement, not BepInEx itself): the plug-in
// attribute and base class, console log sources, and a real settings file that is read, clamped
// and saved, keeping the entries that nothing has bound.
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
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    public class PluginInfo
    {
        public PluginInfo(BepInPlugin metadata) => Metadata = metadata;

        public BepInPlugin Metadata { get; }
    }

    public static class Paths
    {
        /// <summary>The folder of the settings files; the host sets it under its game folder.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>()!;
            Info = new PluginInfo(metadata);
            Logger = Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) => new(sourceName);
    }

    /// <summary>Writes each line to the console with its level and source, as the loader's console does.</summary>
    public class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName) => this.sourceName = sourceName;

        public void LogInfo(object data) => Console.Out.WriteLine($"[Info   :{sourceName}] {data}");

        public void LogWarning(object data) => Console.Out.WriteLine($"[Warning:{sourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T min;
        private readonly T max;

        /// <summary>
        /// Real BepInEx throws an ArgumentException here when minValue is not lower than maxValue;
        /// this stub stores any pair without a check.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            min = minValue;
            max = maxValue;
        }

        internal override object Clamp(object value) =>
            min.CompareTo(value) > 0 ? min : max.CompareTo(value) < 0 ? max : value;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase? acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase? AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(string section, string key, ConfigDescription description)
        {
            Section = section;
            Key = key;
            Description = description;
        }

        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigEntry(string section, string key, T value, ConfigDescription description)
            : base(section, key, description) => Value = value;

        /// <summary>
        /// Setting Value only stores it in this stub. In BepInEx the setter clamps to the
        /// acceptable values, raises SettingChanged and by default saves the file.
        /// </summary>
        public T Value { get; set; }
        public override object BoxedValue => Value!;
    }

    /// <summary>
    /// A settings file of `[Section]` headers and `key = value` lines; `#` lines are comments.
    /// </summary>
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> entries = new();
        private readonly List<(string Section, string Key, string Value)> unbound = new();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath))
            {
                return;
            }
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else if (!line.StartsWith("#") && equals > 0)
                {
                    unbound.Add((section, line.Substring(0, equals).Trim(), line.Substring(equals + 1).Trim()));
                }
            }
        }

        public string ConfigFilePath { get; }

        public IEnumerable<ConfigEntryBase> Values => entries;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Takes the value stored under the key when it reads as a T, else the default, keeps it in the
        /// description's range and saves the file.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            object value = defaultValue!;
            int stored = unbound.FindIndex(entry => entry.Section == section && entry.Key == key);
            if (stored >= 0)
            {
                value = Parse(typeof(T), unbound[stored].Value) ?? value;
                unbound.RemoveAt(stored);
            }
            value = description.AcceptableValues?.Clamp(value) ?? value;
            var entry = new ConfigEntry<T>(section, key, (T)value, description);
            entries.Add(entry);
            Save();
            return entry;
        }

        private static object? Parse(Type type, string text)
        {
            if (type == typeof(float))
            {
                return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float number) ? number : null;
            }
            if (type == typeof(bool))
            {
                return bool.TryParse(text, out bool flag) ? flag : null;
            }
            return type == typeof(KeyboardShortcut) ? KeyboardShortcut.Parse(text) : null;
        }

        private static string Format(object value) =>
            value is IFormattable number ? number.ToString(null, CultureInfo.InvariantCulture) :
            value is bool flag ? (flag ? "true" : "false") : value.ToString()!;

        /// <summary>
        /// BepInEx also writes a file header and, for each entry, comments with its setting type,
        /// default value and acceptable range; this stub writes only the description.
        /// </summary>
        private void Save()
        {
            var lines = new List<string>();
            var sections = entries.Select(entry => entry.Section).Concat(unbound.Select(entry => entry.Section)).Distinct();
            foreach (string section in sections)
            {
                lines.Add($"[{section}]");
                lines.Add("");
                foreach (var entry in entries.Where(entry => entry.Section == section))
                {
                    lines.Add($"# {entry.Description.Description}");
                    lines.Add($"{entry.Key} = {Format(entry.BoxedValue)}");
                    lines.Add("");
                }
                foreach (var entry in unbound.Where(entry => entry.Section == section))
                {
                    lines.Add($"{entry.Key} = {entry.Value}");
                    lines.Add("");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath)!);
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }

    public struct KeyboardShortcut
    {
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            Modifiers = modifiers;
        }

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers { get; }

        /// <summary>The main key went down this frame and every modifier is held.</summary>
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);

        public override string ToString() => string.Join(" + ", Modifiers.Prepend(MainKey));

        /// <summary>Reads the text of ToString back; null when a key name is unknown.</summary>
        internal static object? Parse(string text)
        {
            var keys = new List<KeyCode>();
            foreach (string name in text.Split('+'))
            {
                if (!Enum.TryParse(name.Trim(), out KeyCode key))
                {
                    return null;
                }
                keys.Add(key);
            }
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }
}
