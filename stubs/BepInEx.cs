// Stand-in for the BepInEx plug-in loader (BepInEx, BepInEx.Configuration): the plug-in attribute, the base
// class with its settings and log, and bound settings that the host can look up. No loading from disk.
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.Name = Name; }
        public string Name { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; } = new();
        public PluginLog Logger { get; }
        protected BaseUnityPlugin() { Logger = new PluginLog(GetType().GetCustomAttribute<BepInPlugin>()?.Name); }
    }

    /// <summary>
    /// Writes each line to the console with its level and source.
    /// </summary>
    public sealed class PluginLog
    {
        private readonly string source;
        public PluginLog(string source) { this.source = source; }
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        private void Write(string level, object data) => Console.WriteLine("[" + level + ": " + source + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// Keeps the bound entries so that the host can find one by section and key.
    /// </summary>
    public sealed class ConfigFile
    {
        private readonly Dictionary<(string, string), object> entries = new();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description, null));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var entry = new ConfigEntry<T>(defaultValue, configDescription.AcceptableValues);
            entries[(section, key)] = entry;
            return entry;
        }

        public ConfigEntry<T> Find<T>(string section, string key) => (ConfigEntry<T>)entries[(section, key)];
    }

    public sealed class ConfigEntry<T>
    {
        private readonly AcceptableValueBase acceptable;
        private T value;
        public ConfigEntry(T defaultValue, AcceptableValueBase acceptableValues) { acceptable = acceptableValues; Value = defaultValue; }
        public event EventHandler SettingChanged;

        /// <summary>
        /// Kept inside the acceptable range; SettingChanged is raised when it changes.
        /// </summary>
        public T Value
        {
            get => value;
            set
            {
                if (acceptable != null) value = (T)acceptable.Clamp(value);
                if (Equals(this.value, value)) return;
                this.value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues) { AcceptableValues = acceptableValues; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase { public abstract object Clamp(object value); }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T min, max;
        public AcceptableValueRange(T minValue, T maxValue) { min = minValue; max = maxValue; }
        public override object Clamp(object value) =>
            ((T)value).CompareTo(min) < 0 ? min : ((T)value).CompareTo(max) > 0 ? max : value;
    }
}
