// Stand-in for BepInEx: the plug-in base class, its logger and its cfg file, with only the members
// the plug-in calls. The cfg is read when the file is opened and written whole on every save.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public static class Paths
    {
        /// <summary>Set by the host; relative to the working directory until then.</summary>
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        public ConfigFile Config { get; }

        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogMessage(object data) => Write("Message", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data)
        {
            Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
        }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly Dictionary<(string, string), string> _read = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && eq > 0) _read[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public string ConfigFilePath { get; }

        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Binding the same section and key twice adds a second entry in this stub, and Save then
        /// writes it twice; BepInEx returns the entry that is already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            ConfigEntry<T> entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            if (_read.TryGetValue((section, key), out string text) && entry.Parse(text) is T value) entry.Load(value);
            _entries.Add(entry);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>
        /// Entries are written in bind order, with a new header whenever the section differs from
        /// the previous entry's, and each carries only its ## description; BepInEx groups and sorts
        /// entries by section and also writes each setting's type, default value and acceptable
        /// range.
        /// </summary>
        public void Save()
        {
            List<string> lines = new List<string>();
            string section = null;
            foreach (ConfigEntryBase entry in _entries)
            {
                if (entry.Section != section)
                {
                    section = entry.Section;
                    lines.Add($"[{section}]");
                    lines.Add("");
                }
                foreach (string comment in entry.Description.Description.Split('\n')) lines.Add("## " + comment);
                lines.Add($"{entry.Key} = {entry.GetSerializedValue()}");
                lines.Add("");
            }
            string folder = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T _min;
        private readonly T _max;

        /// <summary>
        /// This stub does not check that minValue is at most maxValue; BepInEx throws
        /// ArgumentException when maxValue is lower.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            _min = minValue;
            _max = maxValue;
        }

        public override object Clamp(object value)
        {
            if (_min.CompareTo(value) > 0) return _min;
            return _max.CompareTo(value) < 0 ? _max : value;
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, string section, string key, ConfigDescription description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }

        public abstract string GetSerializedValue();

        /// <summary>Takes the text of a cfg value; text that does not parse leaves the value as it is.</summary>
        public abstract void SetSerializedValue(string value);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, description)
        {
            Load(defaultValue);
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                T clamped = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(clamped, _value)) return;
                _value = clamped;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }

        public override string GetSerializedValue() => _value switch
        {
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => _value.ToString(),
        };

        public override void SetSerializedValue(string value)
        {
            if (Parse(value) is T parsed) Value = parsed;
        }

        /// <summary>The value as read from the file when bound: no event, no save.</summary>
        internal void Load(T value) => _value = Clamp(value);

        /// <summary>
        /// Only enum, bool, int and float parse here; for any other T the float result fails the
        /// is-T test, so the file's text is ignored, while BepInEx also converts strings, doubles
        /// and other types.
        /// </summary>
        internal object Parse(string value)
        {
            if (typeof(T).IsEnum) return Enum.TryParse(typeof(T), value, true, out object e) ? e : null;
            if (typeof(T) == typeof(bool)) return bool.TryParse(value, out bool b) ? b : null;
            if (typeof(T) == typeof(int)) return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i) ? i : null;
            return float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : null;
        }

        private T Clamp(T value) => Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
    }
}
