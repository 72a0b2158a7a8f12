// Stand-in for the BepInEx 5 loader (BepInEx, .Configuration, .Logging, .Bootstrap): plug-in
// base class, a config file that reads and writes its .cfg, logging to the console, root paths and
// the chainloader's plug-in list. The host driver does the chainloader's loading.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = new Version(version); }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        public static string BepInExRootPath { get; set; } = "";
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>Creates each plug-in's component on a kept GameObject and lists it, as the chainloader does.</summary>
        public static void LoadPlugins(System.Reflection.Assembly asm)
        {
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            foreach (var t in asm.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
            {
                var meta = (BepInPlugin)Attribute.GetCustomAttribute(t, typeof(BepInPlugin));
                if (meta == null) continue;
                var info = new PluginInfo { Metadata = meta };
                PluginInfos[meta.GUID] = info;
                info.Instance = (BaseUnityPlugin)manager.AddComponent(t);
            }
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        readonly string _name;
        public ManualLogSource(string name) { _name = name; }
        /// <summary>
        /// Messages go straight to the console here, while BepInEx hands them to its registered log
        /// listeners, such as its console and its log file.
        /// </summary>
        void Log(string level, object msg) => Console.WriteLine($"[{level,-7}:{_name,10}] {msg}");
        public void LogInfo(object msg) => Log("Info", msg);
        public void LogWarning(object msg) => Log("Warning", msg);
        public void LogError(object msg) => Log("Error", msg);
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase { internal abstract object Clamp(object v); }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        readonly T _min, _max;
        public AcceptableValueRange(T min, T max) { _min = min; _max = max; }
        internal override object Clamp(object v)
        {
            var t = (T)v;
            return t.CompareTo(_min) < 0 ? _min : t.CompareTo(_max) > 0 ? _max : t;
        }
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section, Key;
        internal ConfigDescription Description;
        internal abstract string Serialized { get; }
        internal abstract void Load(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        readonly ConfigFile _file;
        T _value;
        internal ConfigEntry(ConfigFile file, T value) { _file = file; _value = value; }
        public T Value
        {
            get => _value;
            // Every change saves the file at once and no SettingChanged event is raised, unlike
            // BepInEx, which raises that event and saves only while SaveOnConfigSet is on.
            set
            {
                var v = Description?.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
                if (Equals(v, _value)) return;
                _value = v;
                _file.Save();
            }
        }
        internal override string Serialized => Convert.ToString(_value, CultureInfo.InvariantCulture) ?? "";
        internal override void Load(string text)
        {
            // A stored value that fails to parse silently leaves the default in place in this
            // stub; BepInEx logs a warning about it.
            try
            {
                object v = typeof(T).IsEnum ? Enum.Parse(typeof(T), text, true) : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                if (Description?.AcceptableValues != null) v = Description.AcceptableValues.Clamp(v);
                _value = (T)v;
            }
            catch (Exception) { }
        }
    }

    /// <summary>An INI-style file: [Section] headers, "# " description lines and "Key = Value" lines.</summary>
    public class ConfigFile
    {
        readonly string _path;
        readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        readonly Dictionary<string, string> _stored = new Dictionary<string, string>();

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains("="))
                {
                    int eq = line.IndexOf('=');
                    _stored[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Binding the same section and key twice adds a second entry here, whereas BepInEx returns
        /// the entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            var entry = new ConfigEntry<T>(this, defaultValue) { Section = section, Key = key, Description = description };
            if (_stored.TryGetValue(section + "\n" + key, out var text)) entry.Load(text);
            _entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>
        /// Stored keys that were never bound are dropped when the file is rewritten, and no type,
        /// default or range lines are written; BepInEx keeps such orphaned settings and writes
        /// those lines.
        /// </summary>
        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            var lines = new List<string>();
            foreach (var group in _entries.GroupBy(e => e.Section))
            {
                lines.Add($"[{group.Key}]");
                lines.Add("");
                foreach (var e in group)
                {
                    lines.Add("# " + e.Description?.Description);
                    lines.Add($"{e.Key} = {e.Serialized}");
                    lines.Add("");
                }
            }
            File.WriteAllLines(_path, lines);
        }
    }
}
