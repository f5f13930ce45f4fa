// Stand-in for BepInEx, the mod loader: BaseUnityPlugin with its Logger (written to the console as BepInEx's console
// log shows it) and Config (kept in memory), the Chainloader's plugin list, Paths.ConfigPath and KeyboardShortcut.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        // BepInEx/config beside the program, unless the host points it elsewhere.
        public static string ConfigPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
    }

    /// <summary>A plugin registers itself in Chainloader.PluginInfos under its GUID when the host creates it.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected Logging.ManualLogSource Logger { get; }
        /// <summary>
        /// This Config is never tied to a file and Paths.ConfigPath goes unused, whereas BepInEx
        /// opens the plugin's ConfigFile at Paths.ConfigPath under the plugin's GUID with a .cfg
        /// extension.
        /// </summary>
        public Configuration.ConfigFile Config { get; } = new Configuration.ConfigFile();

        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new Logging.ManualLogSource(metadata.Name);
            // Here the plugin adds itself when constructed; in BepInEx the Chainloader fills
            // PluginInfos itself while it loads plugins.
            Bootstrap.Chainloader.PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata, Instance = this };
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);

        private void Log(string level, object data) => System.Console.WriteLine("[{0,-7}:{1,10}] {2}", level, SourceName, data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public sealed class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public T[] AcceptableValues { get; }
        public AcceptableValueList(params T[] acceptableValues) { AcceptableValues = acceptableValues; }
        // A value not in the list becomes the first one, as BepInEx does.
        public override object Clamp(object value) => AcceptableValues.Contains((T)value) ? value : AcceptableValues[0];
    }

    public sealed class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
    }

    public sealed class ConfigEntry<T>
    {
        private T _value;
        public ConfigDescription Description { get; }
        internal ConfigEntry(T defaultValue, ConfigDescription description) { Description = description; Value = defaultValue; }

        public T Value
        {
            get => _value;
            // Setting a value only clamps and stores it; BepInEx also raises SettingChanged and,
            // when saving on set is on, rewrites the file.
            set => _value = Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
        }
    }

    /// <summary>The plugin's settings, in memory. Binding a section and key again returns the same entry.</summary>
    public sealed class ConfigFile
    {
        private readonly Dictionary<string, object> _entries = new Dictionary<string, object>();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            string id = section + "." + key;
            if (!_entries.TryGetValue(id, out object entry))
                _entries[id] = entry = new ConfigEntry<T>(defaultValue, configDescription ?? new ConfigDescription(""));
            return (ConfigEntry<T>)entry;
        }
    }

    public struct KeyboardShortcut
    {
        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers { get; }
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) { MainKey = mainKey; Modifiers = modifiers; }
    }
}
