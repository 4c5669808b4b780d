// Stand-in for the BepInEx mod loader: the plug-in's base class, its settings and its log. The
// settings are kept in memory; binding a setting again gives the entry already bound.
using System;
using System.Collections.Generic;
using System.Reflection;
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
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; } = new ConfigFile();
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _name;
        public ManualLogSource(string sourceName) { _name = sourceName; }
        public void LogInfo(object data) => Console.WriteLine("[Info   :" + _name + "] " + data);
        public void LogWarning(object data) => Console.WriteLine("[Warning:" + _name + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<string, object> _entries = new Dictionary<string, object>();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            string id = section + "\n" + key;
            if (!_entries.TryGetValue(id, out object entry))
                _entries[id] = entry = new ConfigEntry<T>(configDescription?.AcceptableValues) { Value = defaultValue };
            return (ConfigEntry<T>)entry;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));
    }

    public class ConfigEntry<T>
    {
        private readonly AcceptableValueBase _acceptable;
        private T _value;
        internal ConfigEntry(AcceptableValueBase acceptable) { _acceptable = acceptable; }

        /// <summary>
        /// Setting only stores the value, clamped; BepInEx also raises SettingChanged and saves the
        /// file when SaveOnConfigSet is on.
        /// </summary>
        public T Value
        {
            get => _value;
            set => _value = _acceptable != null ? (T)_acceptable.Clamp(value) : value;
        }
    }

    public class ConfigDescription
    {
        public AcceptableValueBase AcceptableValues { get; }
        /// <summary>
        /// The description text is dropped here; BepInEx's ConfigDescription keeps it as
        /// Description.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { AcceptableValues = acceptableValues; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T _min, _max;
        public AcceptableValueRange(T minValue, T maxValue) { _min = minValue; _max = maxValue; }
        public override object Clamp(object value) =>
            _min.CompareTo(value) > 0 ? _min : _max.CompareTo(value) < 0 ? _max : value;
    }

    public struct KeyboardShortcut
    {
        public KeyCode MainKey { get; }
        /// <summary>
        /// The modifiers are dropped, so IsDown checks only the main key; BepInEx's shortcut also
        /// needs its modifiers held.
        /// </summary>
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) { MainKey = mainKey; }
        public bool IsDown() => Input.GetKeyDown(MainKey);
    }
}
