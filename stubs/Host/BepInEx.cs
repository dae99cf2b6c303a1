// Stand-in for BepInEx, the plug-in loader, which can't be had here: the plug-in base class with its
// config and logger, the plug-in attribute, the config path and the chainloader's plug-in table.
// The host sets Paths.ConfigPath and fills Chainloader.PluginInfos.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx {
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }
    public class PluginInfo { public BepInPlugin Metadata { get; set; } }
    public static class Paths { public static string ConfigPath { get; set; } }
    public abstract class BaseUnityPlugin : MonoBehaviour {
        protected BaseUnityPlugin() {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            // Without a BepInPlugin attribute this stub falls back to the type name. BepInEx
            // instead refuses to create the plug-in.
            Logger = new ManualLogSource(meta == null ? GetType().Name : meta.Name);
        }
        public ConfigFile Config { get; } = new ConfigFile();
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap {
    public static class Chainloader { public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>(); }
}

namespace BepInEx.Logging {
    public class ManualLogSource {
        readonly string source;
        public ManualLogSource(string source) { this.source = source; }
        /// <summary>
        /// Writes straight to the console. BepInEx sends log entries to its registered log
        /// listeners.
        /// </summary>
        void Log(string level, object data) { Console.WriteLine("[" + level + ": " + source + "] " + data); }
        public void LogError(object data) { Log("Error", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogInfo(object data) { Log("Info", data); }
    }
}

namespace BepInEx.Configuration {
    public abstract class AcceptableValueBase { }
    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable {
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public T MinValue { get; }
        public T MaxValue { get; }
    }
    public class ConfigDescription {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags) { Description = description; AcceptableValues = acceptableValues; }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }
    public class ConfigEntry<T> { public T Value { get; set; } }
    /// <summary>Entries live in memory; binding a key again returns the entry already bound, as BepInEx does.</summary>
    public class ConfigFile {
        readonly Dictionary<string, object> entries = new Dictionary<string, object>();
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription) {
            if (entries.TryGetValue(section + "\n" + key, out object old)) return (ConfigEntry<T>)old;
            var entry = new ConfigEntry<T> { Value = defaultValue }; entries[section + "\n" + key] = entry; return entry;
        }
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) { return Bind(section, key, defaultValue, new ConfigDescription(description)); }
    }
    public struct KeyboardShortcut {
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) { MainKey = mainKey; }
        public KeyCode MainKey { get; }
        /// <summary>
        /// Modifier keys are ignored here. In BepInEx, IsDown also requires the shortcut's
        /// modifiers to be held.
        /// </summary>
        public bool IsDown() { return Input.GetKeyDown(MainKey); }
        public override string ToString() { return MainKey.ToString(); }
    }
}
