// Stand-in for the BepInEx plug-in loader (not available here): the plug-in base class with its
// logger and config file, the plug-in attributes, the loader's paths and its list of loaded plug-ins.
// ConfigFile reads and writes a plain "[Section]" / "Key = Value" .cfg file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public class PluginInfo
    {
        public string Location { get; set; }
    }

    public class BaseUnityPlugin : MonoBehaviour
    {
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
        public PluginInfo Info { get; }

        /// <summary>
        /// A plug-in class without BepInPlugin falls back to its type name for GUID and log name in
        /// this stub; BepInEx instead throws because the attribute is missing.
        /// </summary>
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            string guid = meta != null ? meta.GUID : GetType().Name;
            Logger = new ManualLogSource(meta != null ? meta.Name : GetType().Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, guid + ".cfg"), true);
            Info = new PluginInfo { Location = GetType().Assembly.Location };
            Bootstrap.Chainloader.PluginInfos[guid] = Info;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { DependencyGUID = guid; Flags = flags; }
    }

    /// <summary>
    /// ConfigPath can be set from outside in this stub so a host program can redirect it; in
    /// BepInEx the setter is private.
    /// </summary>
    public static class Paths
    {
        /// <summary>The loader's config folder; the host program may point it elsewhere.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
    }
}

namespace BepInEx.Configuration
{
    public class AcceptableValueList<T>
    {
        public T[] AcceptableValues { get; }
        public AcceptableValueList(params T[] values) { AcceptableValues = values; }
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public object AcceptableValues { get; }
        public ConfigDescription(string description, object acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public ConfigDescription Description { get; internal set; }
        internal ConfigFile File;
        public abstract string GetSerializedValue();
        public abstract void SetSerializedValue(string text);
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        public T DefaultValue { get; internal set; }

        public T Value
        {
            get => value;
            // Every set re-clamps and saves in this stub, even when the value is unchanged, and no
            // SettingChanged event fires; BepInEx returns early on an equal value.
            set
            {
                this.value = Clamp(value);
                if (File != null && File.SaveOnConfigSet) File.Save();
            }
        }

        internal void Init(T v) { value = Clamp(v); }

        /// <summary>
        /// A value outside an AcceptableValueList becomes DefaultValue in this stub, whereas
        /// BepInEx's list clamps it to the first acceptable value.
        /// </summary>
        T Clamp(T v)
        {
            if (Description?.AcceptableValues is AcceptableValueList<T> list && Array.IndexOf(list.AcceptableValues, v) < 0)
                return DefaultValue;
            return v;
        }

        public override string GetSerializedValue() => Convert.ToString(value, CultureInfo.InvariantCulture);

        public override void SetSerializedValue(string text)
        {
            try { Init((T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)); }
            catch (Exception) { Init(DefaultValue); }
        }
    }

    public class ConfigFile
    {
        readonly Dictionary<(string, string), ConfigEntryBase> entries = new Dictionary<(string, string), ConfigEntryBase>();
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        /// <summary>Values read from the file whose setting is not bound.</summary>
        protected Dictionary<(string, string), string> OrphanedEntries { get; } = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (System.IO.File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        void Reload()
        {
            string section = "";
            foreach (string raw in System.IO.File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) OrphanedEntries[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description = null)
        {
            if (entries.TryGetValue((section, key), out var known)) return (ConfigEntry<T>)known;
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = description, DefaultValue = defaultValue, File = this };
            entry.Init(defaultValue);
            if (OrphanedEntries.TryGetValue((section, key), out string text))
            {
                entry.SetSerializedValue(text);
                OrphanedEntries.Remove((section, key));
            }
            entries[(section, key)] = entry;
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Save()
        {
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var bySection = new SortedDictionary<string, List<string>>(StringComparer.Ordinal);
            foreach (var e in entries.Values)
            {
                if (!bySection.TryGetValue(e.Section, out var lines)) bySection[e.Section] = lines = new List<string>();
                if (!string.IsNullOrEmpty(e.Description?.Description)) lines.Add("## " + e.Description.Description.Replace("\n", "\n## "));
                lines.Add(e.Key + " = " + e.GetSerializedValue());
                lines.Add("");
            }
            foreach (var o in OrphanedEntries)
            {
                if (!bySection.TryGetValue(o.Key.Item1, out var lines)) bySection[o.Key.Item1] = lines = new List<string>();
                lines.Add(o.Key.Item2 + " = " + o.Value);
                lines.Add("");
            }
            using var w = new StreamWriter(ConfigFilePath);
            foreach (var s in bySection)
            {
                w.WriteLine("[" + s.Key + "]");
                w.WriteLine();
                foreach (string l in s.Value) w.WriteLine(l);
            }
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        /// <summary>Where the lines go; the console unless the host program sets another writer.</summary>
        public static TextWriter Output { get; set; } = Console.Out;
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        /// <summary>
        /// Lines go straight to Output here rather than through BepInEx's log listeners.
        /// </summary>
        void Log(string level, object data) => Output.WriteLine("[" + level + " :" + SourceName + "] " + data);
        public void LogInfo(object data) => Log("Info   ", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error  ", data);
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Loaded plug-ins by GUID.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}
