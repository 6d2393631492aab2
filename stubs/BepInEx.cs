// Stand-in fuer BepInEx 5 (BepInEx, BepInEx.Configuration, BepInEx.Logging): Plugin-Attribut, Basisklasse, Log, Config-Datei.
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
    /// <summary>Kennzeichnet eine Plugin-Klasse.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public readonly string GUID, Name, Version;
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    /// <summary>Plugin-Basis: Logger und Config aus dem BepInPlugin-Attribut.</summary>
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        protected ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info?.Name ?? GetType().Name);
            // The path is built from the current working directory, whereas BepInEx places plugin
            // configs in its own config folder under the game directory.
            Config = new ConfigFile(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", (info?.GUID ?? GetType().FullName) + ".cfg"));
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>Schreibt "[Level  :Quelle] Text" auf die Konsole.</summary>
    public class ManualLogSource
    {
        public readonly string SourceName;
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        /// <summary>
        /// This writes straight to the console. In BepInEx a log source only raises log events,
        /// which registered listeners such as the console and the log file then write out.
        /// </summary>
        private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    /// <summary>INI-Datei: Bind liest den Wert, klemmt ihn und schreibt die Datei neu.</summary>
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), string> _read = new();
        private readonly List<ConfigEntryBase> _entries = new();
        public readonly string ConfigFilePath;

        public ConfigFile(string path)
        {
            ConfigFilePath = path;
            if (!File.Exists(path)) return;
            var section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                var eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (eq > 0 && !line.StartsWith("#")) _read[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            if (_entries.FirstOrDefault(e => e.Section == section && e.Key == key) is ConfigEntry<T> old) return old;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription ?? new ConfigDescription(""));
            if (_read.TryGetValue((section, key), out var text))
                try
                {
                    var t = typeof(T);
                    var v = t.IsEnum ? Enum.Parse(t, text, true)
                        : t == typeof(float) ? float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture)
                        : Convert.ChangeType(text, t, CultureInfo.InvariantCulture);
                    if (!t.IsEnum || Enum.IsDefined(t, v)) entry.Set((T)v);
                }
                catch (Exception) { } // unlesbar: Standardwert bleibt
            _entries.Add(entry);
            Save();
            return entry;
        }

        internal static string Format(object? v) => v is bool b ? (b ? "true" : "false") : Convert.ToString(v, CultureInfo.InvariantCulture) ?? "";

        /// <summary>Schreibt alle gebundenen Eintraege, nach Abschnitt gruppiert.</summary>
        public void Save()
        {
            // The written file has no plugin header and no "# Setting type" line per entry, both
            // of which BepInEx writes.
            var sb = new StringBuilder();
            foreach (var group in _entries.GroupBy(e => e.Section))
            {
                sb.Append($"[{group.Key}]\n");
                foreach (var e in group)
                {
                    var d = e.Description;
                    sb.Append('\n');
                    if (d.Description.Length > 0) sb.Append("## " + d.Description.Replace("\n", "\n## ") + "\n");
                    sb.Append($"# Default value: {Format(e.DefaultValue)}\n");
                    if (d.AcceptableValues != null) sb.Append($"# {d.AcceptableValues.ToDescriptionString()}\n");
                    sb.Append($"{e.Key} = {Format(e.BoxedValue)}\n");
                }
                sb.Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section = "", Key = "";
        public object? DefaultValue;
        public ConfigDescription Description = null!;
        public abstract object? BoxedValue { get; }
    }

    /// <summary>Gebundener Wert; Setzen klemmt und speichert.</summary>
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value = default!;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
        { _file = file; Section = section; Key = key; DefaultValue = defaultValue; Description = description; Set(defaultValue); }

        public T Value { get => _value; set { Set(value); _file.Save(); } }
        public override object? BoxedValue => _value;

        internal void Set(T value)
            => _value = Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value!) : value;
    }

    /// <summary>Beschreibung und erlaubte Werte.</summary>
    public class ConfigDescription
    {
        public readonly string Description;
        public readonly AcceptableValueBase? AcceptableValues;
        public ConfigDescription(string description, AcceptableValueBase? acceptableValues = null)
        { Description = description ?? ""; AcceptableValues = acceptableValues; }
    }

    /// <summary>Erlaubte Werte.</summary>
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    /// <summary>Bereich von Min bis Max.</summary>
    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public readonly T MinValue, MaxValue;
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }

        public override object Clamp(object value) => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;

        public override string ToDescriptionString() => $"Acceptable value range: From {ConfigFile.Format(MinValue)} to {ConfigFile.Format(MaxValue)}";
    }
}
