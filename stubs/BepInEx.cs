// Stand-in for BepInEx 5 (BepInEx, BepInEx.Configuration, BepInEx.Logging), which loads the plug-in
// into the game, and for the settings window that another BepInEx plug-in, the configuration
// manager, draws. Only the members that the plug-in and the host example call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public static class Paths
    {
        public static string BepInExRootPath { get; private set; } = "BepInEx";
        public static string ConfigPath { get { return Path.Combine(BepInExRootPath, "config"); } }
        public static string PluginPath { get { return Path.Combine(BepInExRootPath, "plugins"); } }

        /// <summary>The host puts BepInEx in a folder of its own.</summary>
        public static void SetRoot(string root)
        {
            BepInExRootPath = root;
            Directory.CreateDirectory(ConfigPath);
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            // Info here is the BepInPlugin attribute itself, where BepInEx gives a PluginInfo
            // holding it as Metadata. A class without the attribute fails on the next line with a
            // NullReferenceException instead of BepInEx's InvalidOperationException.
            Info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(Info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, Info.GUID + ".cfg"), true);
        }

        public BepInPlugin Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) { Log("Info   ", data); }
        public void LogWarning(object data) { Log("Warning", data); }

        private void Log(string level, object data)
        {
            // Lines go straight to standard output, not through BepInEx's log listeners and log
            // file.
            System.Console.WriteLine("[" + level + ":" + SourceName + "] " + data);
        }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) { return other != null && other.Section == Section && other.Key == Key; }
        public override bool Equals(object obj) { return Equals(obj as ConfigDefinition); }
        public override int GetHashCode() { return HashCode.Combine(Section, Key); }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            Description = description ?? new ConfigDescription("");
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() { return TypeConverter.ToText(BoxedValue); }

        /// <summary>Sets the value from its text; text that does not read as the setting's type is ignored.</summary>
        public void SetSerializedValue(string text)
        {
            if (TypeConverter.TryParse(text, SettingType, out object value)) BoxedValue = value;
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), description)
        {
            _value = defaultValue;
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get { return _value; }
            set
            {
                if (Description.AcceptableValues != null) value = (T)Description.AcceptableValues.Clamp(value);
                if (Equals(_value, value)) return;
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.Save();
            }
        }

        public override object BoxedValue
        {
            get { return Value; }
            set { Value = (T)value; }
        }

        internal void Load(string text)
        {
            if (!TypeConverter.TryParse(text, typeof(T), out object value)) return;
            _value = (T)value;
            if (Description.AcceptableValues != null) _value = (T)Description.AcceptableValues.Clamp(_value);
        }
    }

    /// <summary>A plain "[Section]" / "Key = value" file, saved whenever a setting changes.</summary>
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> _unbound = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            Reload();
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            ConfigDefinition definition = new ConfigDefinition(section, key);
            ConfigEntryBase existing = _entries.Find(e => e.Definition.Equals(definition));
            if (existing != null) return (ConfigEntry<T>)existing;
            ConfigEntry<T> entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            if (_unbound.TryGetValue(definition, out string text))
            {
                entry.Load(text);
                _unbound.Remove(definition);
            }
            _entries.Add(entry);
            Save();
            return entry;
        }

        public bool Remove(ConfigDefinition key)
        {
            bool removed = _entries.RemoveAll(e => e.Definition.Equals(key)) > 0;
            if (removed) Save();
            return removed;
        }

        public ConfigEntryBase[] GetConfigEntries() { return _entries.ToArray(); }

        public void Reload()
        {
            if (!File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                    continue;
                }
                int eq = line.IndexOf('=');
                if (line.StartsWith("#") || eq <= 0) continue;
                ConfigDefinition definition = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                string text = line.Substring(eq + 1).Trim();
                ConfigEntryBase entry = _entries.Find(e => e.Definition.Equals(definition));
                if (entry != null) entry.SetSerializedValue(text);
                else _unbound[definition] = text;
            }
        }

        /// <summary>
        /// Only "Key = value" lines are written under each section; BepInEx also writes a header
        /// and each setting's description, type and default value as comment lines.
        /// </summary>
        public void Save()
        {
            SortedDictionary<string, List<string>> sections = new SortedDictionary<string, List<string>>(StringComparer.Ordinal);
            foreach (ConfigEntryBase entry in _entries)
                Lines(sections, entry.Definition.Section).Add(entry.Definition.Key + " = " + entry.GetSerializedValue());
            foreach (KeyValuePair<ConfigDefinition, string> pair in _unbound)
                Lines(sections, pair.Key.Section).Add(pair.Key.Key + " = " + pair.Value);
            List<string> text = new List<string>();
            foreach (KeyValuePair<string, List<string>> section in sections)
            {
                text.Add("[" + section.Key + "]");
                text.AddRange(section.Value);
                text.Add("");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllLines(ConfigFilePath, text);
        }

        private static List<string> Lines(SortedDictionary<string, List<string>> sections, string section)
        {
            if (!sections.TryGetValue(section, out List<string> lines)) sections[section] = lines = new List<string>();
            return lines;
        }
    }

    public struct KeyboardShortcut
    {
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            Modifiers = modifiers ?? new KeyCode[0];
        }

        public KeyCode MainKey { get; }
        public KeyCode[] Modifiers { get; }

        /// <summary>True in the frame the main key goes down while the modifiers, and no other key, are held.</summary>
        public bool IsDown()
        {
            if (MainKey == KeyCode.None || !Input.GetKeyDown(MainKey)) return false;
            foreach (KeyCode key in Enum.GetValues(typeof(KeyCode)))
                if (key != KeyCode.None && Input.GetKey(key) != (key == MainKey || Array.IndexOf(Modifiers, key) >= 0)) return false;
            return true;
        }

        public override string ToString()
        {
            // A shortcut with no key prints as "None" here, where BepInEx prints "Not set".
            List<string> keys = new List<string> { MainKey.ToString() };
            foreach (KeyCode modifier in Modifiers ?? new KeyCode[0]) keys.Add(modifier.ToString());
            return string.Join(" + ", keys);
        }

        public static bool TryParse(string text, out KeyboardShortcut shortcut)
        {
            shortcut = default;
            List<KeyCode> keys = new List<KeyCode>();
            foreach (string part in text.Split('+'))
            {
                if (!Enum.TryParse(part.Trim(), true, out KeyCode key)) return false;
                keys.Add(key);
            }
            shortcut = new KeyboardShortcut(keys[0], keys.GetRange(1, keys.Count - 1).ToArray());
            return true;
        }
    }

    /// <summary>Setting values as the config file writes them.</summary>
    internal static class TypeConverter
    {
        internal static string ToText(object value)
        {
            switch (value)
            {
                case float f: return f.ToString("R", CultureInfo.InvariantCulture);
                case Color c: return ColorUtility.ToHtmlStringRGBA(c);
                case Vector2 v: return v.x.ToString("R", CultureInfo.InvariantCulture) + ", " + v.y.ToString("R", CultureInfo.InvariantCulture);
                // Booleans come out as True or False and a Vector2 as "x, y", where BepInEx writes
                // lowercase true or false and a Vector2 as JSON.
                default: return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        internal static bool TryParse(string text, Type type, out object value)
        {
            value = null;
            text = (text ?? "").Trim();
            if (type == typeof(string)) value = text;
            else if (type == typeof(bool) && bool.TryParse(text, out bool b)) value = b;
            else if (type == typeof(int) && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i)) value = i;
            else if (type == typeof(float) && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float f)) value = f;
            else if (type == typeof(Color) && ColorUtility.TryParseHtmlString("#" + text.TrimStart('#'), out Color c)) value = c;
            else if (type == typeof(KeyboardShortcut) && KeyboardShortcut.TryParse(text, out KeyboardShortcut k)) value = k;
            else if (type == typeof(Vector2))
            {
                string[] parts = text.Split(',');
                if (parts.Length == 2 && float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x) &&
                    float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y))
                    value = new Vector2(x, y);
            }
            // Enums and any other type not listed fail here, so such settings keep their value
            // when set or loaded, while BepInEx reads enums by name.
            return value != null;
        }
    }
}

namespace ConfigurationManager
{
    /// <summary>
    /// The settings window: each plug-in's browsable settings by section, a text field for each value,
    /// and a setting's own drawer where its tags give one. Tags are read by field name, so any class
    /// with the fields Browsable, HideSettingName and CustomDrawer works.
    /// </summary>
    public class ConfigurationManager : MonoBehaviour
    {
        public bool DisplayingWindow;

        private void OnGUI()
        {
            if (!DisplayingWindow) return;
            foreach (BaseUnityPlugin plugin in FindObjectsOfType<BaseUnityPlugin>())
            {
                GUILayout.Label(plugin.Info.Name + " " + plugin.Info.Version);
                string section = null;
                foreach (ConfigEntryBase entry in plugin.Config.GetConfigEntries())
                {
                    if (Tag<bool?>(entry, "Browsable") == false) continue;
                    if (entry.Definition.Section != section)
                    {
                        section = entry.Definition.Section;
                        GUILayout.Label("[" + section + "]");
                    }
                    GUILayout.BeginHorizontal();
                    if (Tag<bool?>(entry, "HideSettingName") != true) GUILayout.Label(entry.Definition.Key);
                    Action<ConfigEntryBase> drawer = Tag<Action<ConfigEntryBase>>(entry, "CustomDrawer");
                    if (drawer != null)
                    {
                        drawer(entry);
                    }
                    else
                    {
                        string text = entry.GetSerializedValue();
                        string typed = GUILayout.TextField(text);
                        if (typed != text) entry.SetSerializedValue(typed);
                    }
                    GUILayout.EndHorizontal();
                }
            }
        }

        private static T Tag<T>(ConfigEntryBase entry, string field)
        {
            foreach (object tag in entry.Description.Tags)
                if (tag?.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public)?.GetValue(tag) is T value)
                    return value;
            return default;
        }
    }
}
