// Stand-in for the BepInEx loader: plugin base class and attributes, the log, the chainloader's plugin list and
// config files written on Bind and read back on the next start.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        /// <summary>
        /// Both arguments are dropped in this stub, unlike BepInEx, whose attribute keeps them as
        /// DependencyGUID and Flags.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
    }

    public sealed class PluginInfo
    {
        public string Location;
    }

    public static class Paths
    {
        public static string ConfigPath = "config";
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), metadata);
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static readonly Dictionary<string, PluginInfo> PluginInfos = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Error = 2, Warning = 4, Info = 16 }

    public static class Logger
    {
        // Each line as the console shows it: "[Level: Source] message".
        public static event Action<LogLevel, string> MessageLogged;
        internal static void Log(LogLevel level, string source, object message) => MessageLogged?.Invoke(level, $"[{level}: {source}] {message}");
    }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        public void LogInfo(object data) => Logger.Log(LogLevel.Info, SourceName, data);
        public void LogWarning(object data) => Logger.Log(LogLevel.Warning, SourceName, data);
        public void LogError(object data) => Logger.Log(LogLevel.Error, SourceName, data);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
            => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;

        public override string ToDescriptionString() => $"# Acceptable value range: From {Toml.Write(MinValue)} to {Toml.Write(MaxValue)}";
    }

    public sealed class ConfigDescription
    {
        /// <summary>
        /// The tags are ignored in this stub, unlike BepInEx, which keeps them in a Tags property.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public struct KeyboardShortcut
    {
        public KeyboardShortcut(UnityEngine.KeyCode mainKey, params UnityEngine.KeyCode[] modifiers) { MainKey = mainKey; Modifiers = modifiers; }
        public UnityEngine.KeyCode MainKey { get; }
        public IEnumerable<UnityEngine.KeyCode> Modifiers { get; }

        public string Serialize() => string.Join(" + ", new[] { MainKey }.Concat(Modifiers ?? Enumerable.Empty<UnityEngine.KeyCode>()));

        /// <summary>
        /// Text that does not parse throws in this stub, unlike BepInEx, which logs an error and
        /// returns an empty shortcut.
        /// </summary>
        public static KeyboardShortcut Deserialize(string text)
        {
            var keys = text.Split('+').Select(k => (UnityEngine.KeyCode)Enum.Parse(typeof(UnityEngine.KeyCode), k.Trim(), true)).ToArray();
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }

    // Text form of each setting type the plugin binds.
    internal static class Toml
    {
        internal static string Write(object value) => value switch
        {
            bool b => b ? "true" : "false",
            float f => f.ToString("R", CultureInfo.InvariantCulture),
            IFormattable n => n.ToString(null, CultureInfo.InvariantCulture),
            KeyboardShortcut k => k.Serialize(),
            _ => value?.ToString() ?? string.Empty
        };

        internal static object Read(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type == typeof(bool)) return bool.Parse(text);
            if (type == typeof(int)) return int.Parse(text, CultureInfo.InvariantCulture);
            if (type == typeof(float)) return float.Parse(text, CultureInfo.InvariantCulture);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            throw new ArgumentException("Unsupported setting type " + type.Name);
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => Toml.Write(BoxedValue);
        /// <summary>
        /// Text that does not parse throws in this stub, and the example's set command prints that
        /// exception. BepInEx instead catches the failure, logs a warning and leaves the value as
        /// it was.
        /// </summary>
        public void SetSerializedValue(string value) => BoxedValue = Toml.Read(value.Trim(), SettingType);

        protected object ClampValue(object value) => Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description)
        {
            value = (T)ClampValue(defaultValue);
        }

        public T Value
        {
            get => value;
            set
            {
                T clamped = (T)ClampValue(value);
                if (Equals(this.value, clamped)) return;
                this.value = clamped;
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
        public ConfigEntryBase ChangedSetting { get; }
    }

    public class ConfigFile
    {
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        // Values read from the file, waiting for their Bind.
        readonly Dictionary<(string, string), string> stored = new Dictionary<(string, string), string>();
        readonly BepInPlugin owner;

        public ConfigFile(string configPath, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = configPath;
            owner = ownerMetadata;
            if (!File.Exists(configPath)) return;
            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (line.Length > 0 && !line.StartsWith("#") && line.IndexOf('=') > 0)
                {
                    int eq = line.IndexOf('=');
                    stored[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public string ConfigFilePath { get; }
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        /// <summary>
        /// An unknown section and key give null in this stub, unlike BepInEx, whose lookup throws
        /// KeyNotFoundException.
        /// </summary>
        public ConfigEntryBase this[string section, string key]
            => entries.FirstOrDefault(e => e.Definition.Section == section && e.Definition.Key == key);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Binding the same section and key twice adds a second entry in this stub, unlike BepInEx,
        /// which returns the entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription);
            if (stored.TryGetValue((section, key), out string text))
            {
                // A value that doesn't parse keeps the default, as the loader does.
                try { entry.SetSerializedValue(text); }
                catch (Exception) { }
            }
            entries.Add(entry);
            Save();
            return entry;
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            Save();
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
        }

        public void Save()
        {
            var lines = new List<string>
            {
                $"## Settings file was created by plugin {owner.Name} v{owner.Version}",
                $"## Plugin GUID: {owner.GUID}",
            };
            foreach (var group in entries.GroupBy(e => e.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                lines.Add(string.Empty);
                lines.Add($"[{group.Key}]");
                foreach (ConfigEntryBase e in group)
                {
                    lines.Add(string.Empty);
                    lines.Add("## " + e.Description.Description);
                    lines.Add("# Setting type: " + e.SettingType.Name);
                    lines.Add("# Default value: " + Toml.Write(e.DefaultValue));
                    if (e.Description.AcceptableValues != null) lines.Add(e.Description.AcceptableValues.ToDescriptionString());
                    if (e.SettingType.IsEnum) lines.Add("# Acceptable values: " + string.Join(", ", Enum.GetNames(e.SettingType)));
                    lines.Add($"{e.Definition.Key} = {e.GetSerializedValue()}");
                }
            }
            string folder = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }
}
