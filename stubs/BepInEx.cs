// Stand-in for the mod loader (BepInEx) that loads this plug-in in the host game: only the
// members the plug-in calls. ConfigFile really binds and keeps values in memory; the logger
// writes to the console.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID, Name, Version;
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public string DependencyGUID;
        public BepInDependency(string guid) { DependencyGUID = guid; }
    }

    /// <summary>Base of a plug-in; the loader adds it to a GameObject, which runs Awake.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public Configuration.ConfigFile Config { get; } = new Configuration.ConfigFile();
        public Logging.ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            // Without a BepInPlugin attribute this stub falls back to the type name for the
            // logger. BepInEx's own base class refuses to create such a plug-in and throws.
            Logger = new Logging.ManualLogSource(info != null ? info.Name : GetType().Name);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName;
        public readonly List<string> Lines = new List<string>();
        public ManualLogSource(string name) { SourceName = name; }
        void Write(string level, object data)
        {
            string line = "[" + level + ": " + SourceName + "] " + data;
            Lines.Add(line);
            Console.WriteLine(line);
        }
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public T[] AcceptableValues;
        /// <summary>
        /// An empty list is accepted here, and Clamp then passes any value through unchanged.
        /// BepInEx rejects an empty list in this constructor.
        /// </summary>
        public AcceptableValueList(params T[] values) { AcceptableValues = values; }
        public override object Clamp(object value)
        {
            foreach (T v in AcceptableValues) if (v.Equals((T)value)) return value;
            return AcceptableValues.Length > 0 ? AcceptableValues[0] : value;
        }
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue, MaxValue;
        /// <summary>
        /// There is no check here that the minimum lies below the maximum; BepInEx throws for such
        /// a range.
        /// </summary>
        public AcceptableValueRange(T min, T max) { MinValue = min; MaxValue = max; }
        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
    }

    public class ConfigDescription
    {
        public string Description;
        public AcceptableValueBase AcceptableValues;
        public object[] Tags;
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description; AcceptableValues = acceptableValues; Tags = tags;
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section, Key;
        public ConfigDescription Description;
        public abstract object BoxedValue { get; set; }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        T _value;
        public event EventHandler SettingChanged;
        public T Value
        {
            get => _value;
            set
            {
                object v = Description?.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
                if (Equals(_value, v)) return;
                _value = (T)v;
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    /// <summary>Keeps bound entries by section and key; binding a key again returns the same entry.</summary>
    public class ConfigFile
    {
        readonly Dictionary<string, ConfigEntryBase> _entries = new Dictionary<string, ConfigEntryBase>();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description = null)
        {
            if (_entries.TryGetValue(section + "." + key, out var old)) return (ConfigEntry<T>)old;
            var e = new ConfigEntry<T> { Section = section, Key = key, Description = description };
            e.Value = defaultValue;
            _entries[section + "." + key] = e;
            return e;
        }

        public IEnumerable<ConfigEntryBase> Entries => _entries.Values;
    }
}
