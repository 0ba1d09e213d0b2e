// Stand-in for BepInEx: plug-in metadata and paths, the Chainloader that loads BepInEx/plugins, config files and log
// sources, written from what the plug-in calls.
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
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            (this.GUID, this.Name, this.Version) = (GUID, Name, new Version(Version));
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        // Host side: the game's folder.
        public static string GameRootPath { get; set; }
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string CachePath => Path.Combine(BepInExRootPath, "cache");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        // Built from the plug-in's BepInPlugin attribute; the config file is not written until something is bound.
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Info = Bootstrap.Chainloader.PluginInfos.GetValueOrDefault(meta.GUID) ?? new PluginInfo { Metadata = meta };
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
        public static GameObject ManagerObject { get; private set; }

        // Host side, as the game starts: every plug-in class in the DLLs under BepInEx/plugins is added to one
        // hidden object, once all of them are known.
        public static void Start()
        {
            Directory.CreateDirectory(Paths.PluginPath);
            ManagerObject = new GameObject("BepInEx_Manager") { hideFlags = HideFlags.HideAndDontSave };
            var found = new List<(Type, PluginInfo)>();
            foreach (var dll in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories))
                foreach (var type in Assembly.LoadFrom(dll).GetTypes())
                    if (typeof(BaseUnityPlugin).IsAssignableFrom(type) && type.GetCustomAttribute<BepInPlugin>() is { } meta)
                        found.Add((type, PluginInfos[meta.GUID] = new PluginInfo { Metadata = meta }));
            // Plug-ins are added here in the order their files and types were found, without the
            // dependency sorting that BepInEx does through BepInDependency.
            foreach (var (type, info) in found)
            {
                Console.WriteLine($"[Info   :   BepInEx] Loading [{info.Metadata.Name} {info.Metadata.Version}]");
                info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(type);
            }
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        public string ConfigFilePath { get; }
        readonly Dictionary<(string, string), string> read = new();
        readonly Dictionary<(string, string), ConfigEntryBase> entries = new();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            Reload();
            if (saveOnInit) Save();
        }

        // Reads "[Section]" and "Key = value" lines; '#' starts a comment.
        public void Reload()
        {
            if (!File.Exists(ConfigFilePath)) return;
            var section = "";
            foreach (var line in File.ReadAllLines(ConfigFilePath).Select(l => l.Trim()))
            {
                if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1];
                else if (!line.StartsWith('#') && line.IndexOf('=') is var eq and > 0) read[(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
            }
            foreach (var kv in entries) if (read.TryGetValue(kv.Key, out var v)) kv.Value.Parse(v);
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (entries.TryGetValue((section, key), out var bound)) return (ConfigEntry<T>)bound;
            var entry = new ConfigEntry<T>(defaultValue, configDescription);
            if (read.TryGetValue((section, key), out var v)) entry.Parse(v);
            entries[(section, key)] = entry;
            Save();
            return entry;
        }

        /// <summary>
        /// Each setting gets only a "## description" line and its value here. BepInEx also writes a
        /// file header and comment lines giving each setting's type, default value and acceptable
        /// range.
        /// </summary>
        public void Save()
        {
            var text = new StringBuilder();
            foreach (var section in entries.GroupBy(e => e.Key.Item1))
            {
                text.Append($"[{section.Key}]\n\n");
                foreach (var e in section) text.Append($"## {e.Value.Description?.Description}\n{e.Key.Item2} = {e.Value.Text}\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigDescription Description { get; protected set; }
        public abstract object BoxedValue { get; set; }
        public abstract Type SettingType { get; }
        internal string Text => Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);

        // A value that doesn't parse leaves the setting as it was.
        internal void Parse(string text)
        {
            try { BoxedValue = Convert.ChangeType(text, SettingType, CultureInfo.InvariantCulture); }
            catch (FormatException) { }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T _value;

        internal ConfigEntry(T defaultValue, ConfigDescription description)
        {
            Description = description;
            Value = defaultValue;
        }

        // Held to the acceptable values, where there are any.
        public T Value
        {
            get => _value;
            // Setting a value here only clamps and stores it. BepInEx also raises SettingChanged
            // and, by default, saves the file.
            set => _value = Description?.AcceptableValues is { } range ? (T)range.Clamp(value) : value;
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
        public override Type SettingType => typeof(T);
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            (Description, AcceptableValues) = (description, acceptableValues);
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        /// <summary>
        /// No check is made here. BepInEx throws when minValue is not lower than maxValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) => (MinValue, MaxValue) = (minValue, maxValue);

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}
