// Stand-in for BepInEx (core and the IL2CPP Unity loader): the plugin attribute, BasePlugin with its
// Log and Config, a ConfigFile that really reads and writes its .cfg file, and a log source that
// prints each line with its level. The host (the example or a test) plays the loader's part.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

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

    /// <summary>The loader's folders; the host sets the root before it creates a plugin.</summary>
    public static class Paths
    {
        public static string BepInExRootPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }
}

namespace BepInEx.Unity.IL2CPP
{
    /// <summary>What the loader hands a plugin: a log named after it and its own config file.</summary>
    public abstract class BasePlugin
    {
        protected BasePlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Log = new ManualLogSource(info?.Name ?? GetType().Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, (info?.GUID ?? GetType().Name) + ".cfg"), false);
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        public abstract void Load();
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Fatal, Error, Warning, Message, Info, Debug }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        /// <summary>Every line goes here; the default prints it to the console.</summary>
        public static Action<string> Sink { get; set; } = Console.WriteLine;

        public void Log(LogLevel level, object data) => Sink($"[{level,-7}:{SourceName}] {data}");
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
    }
}

namespace BepInEx.Core.Logging.Interpolation
{
    /// <summary>The loader's interpolated-string handler; the stand-in logs plain strings.</summary>
    public sealed class BepInExLogInterpolatedStringHandler
    {
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        private static readonly char[] InvalidConfigChars = { '=', '\n', '\t', '\\', '"', '\'', '[', ']' };

        public ConfigDefinition(string section, string key)
        {
            Check(section, nameof(section));
            Check(key, nameof(key));
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }

        private static void Check(string value, string name)
        {
            if (value == null) throw new ArgumentNullException(name);
            if (value != value.Trim()) throw new ArgumentException("Cannot use whitespace characters at start or end of section and key names", name);
            if (value.IndexOfAny(InvalidConfigChars) >= 0)
                throw new ArgumentException("Cannot use any of the following characters in section and key names: = \\n \\t \\ \" ' [ ]", name);
        }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, object defaultValue, string description)
        {
            ConfigFile = file;
            Definition = definition;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public object DefaultValue { get; }
        public string Description { get; }
        public abstract object BoxedValue { get; set; }
        public abstract Type SettingType { get; }

        internal string Serialize() => ConfigFile.ToText(BoxedValue);
        internal void SetSerialized(string text) => BoxedValue = ConfigFile.FromText(text, SettingType);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, string description)
            : base(file, definition, defaultValue, description)
        {
            _value = defaultValue;
        }

        public T Value
        {
            get => _value;
            set
            {
                if (Equals(_value, value)) return;
                _value = value;
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
        public override Type SettingType => typeof(T);
    }

    /// <summary>A .cfg file of sections and "Key = value" lines, read at creation and written by Save.</summary>
    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new();
        // Values read from the file whose keys no Bind has claimed yet.
        private readonly Dictionary<ConfigDefinition, string> _orphans = new();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        /// <summary>How many times the file was written.</summary>
        public int Saves { get; private set; }

        public bool ContainsKey(ConfigDefinition key) => _entries.ContainsKey(key);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(definition, out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, definition, defaultValue, description);
            _entries.Add(definition, entry);
            if (_orphans.Remove(definition, out var saved))
            {
                // A saved value that cannot be read leaves the default in place, as the loader does.
                try { entry.SetSerialized(saved); } catch (Exception) { }
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Reload()
        {
            string section = string.Empty;
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith('#')) continue;
                if (line.StartsWith('[') && line.EndsWith(']'))
                {
                    section = line[1..^1].Trim();
                    continue;
                }
                var split = line.IndexOf('=');
                if (split < 0) continue;
                var definition = new ConfigDefinition(section, line[..split].Trim());
                var value = line[(split + 1)..].Trim();
                if (_entries.TryGetValue(definition, out var entry)) entry.SetSerialized(value);
                else _orphans[definition] = value;
            }
        }

        public void Save()
        {
            var directory = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            var text = new StringBuilder();
            var sections = _entries.Keys.Select(d => d.Section).Concat(_orphans.Keys.Select(d => d.Section)).Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (var section in sections)
            {
                text.Append('[').Append(section).Append("]\n");
                foreach (var entry in _entries.Values.Where(e => e.Definition.Section == section).OrderBy(e => e.Definition.Key, StringComparer.Ordinal))
                {
                    text.Append('\n');
                    if (!string.IsNullOrEmpty(entry.Description)) text.Append("## ").Append(entry.Description.Replace("\n", "\n## ")).Append('\n');
                    text.Append("# Setting type: ").Append(entry.SettingType.Name).Append('\n');
                    text.Append("# Default value: ").Append(ToText(entry.DefaultValue)).Append('\n');
                    if (entry.SettingType.IsEnum) text.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(entry.SettingType))).Append('\n');
                    text.Append(entry.Definition.Key).Append(" = ").Append(entry.Serialize()).Append('\n');
                }
                foreach (var orphan in _orphans.Where(o => o.Key.Section == section))
                    text.Append('\n').Append(orphan.Key.Key).Append(" = ").Append(orphan.Value).Append('\n');
                text.Append('\n');
            }
            File.WriteAllText(ConfigFilePath, text.ToString());
            Saves++;
        }

        internal static string ToText(object value) => value switch
        {
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value?.ToString() ?? string.Empty,
        };

        internal static object FromText(string text, Type type)
        {
            if (type == typeof(bool)) return bool.Parse(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(string)) return text;
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
