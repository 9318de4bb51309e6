// Stand-in for BepInEx 5: the plug-in base class and attribute, the paths, config entries that
// persist in a .cfg file, a log source that writes lines, and the chainloader's plug-in list.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    public static class Paths
    {
        // Set by the host: the BepInEx folder inside the game folder.
        public static string BepInExRootPath { get; set; }
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            // Without a BepInPlugin attribute, this stub falls back to the type's name for the log
            // source and the .cfg file, while BepInEx throws instead of building such a plug-in.
            Logger = new ManualLogSource(meta != null ? meta.Name : GetType().Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, (meta != null ? meta.GUID : GetType().Name) + ".cfg"));
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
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
    public class ManualLogSource
    {
        // Where the lines go; the console unless the host says otherwise.
        public static TextWriter Output = Console.Out;
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        public void LogInfo(object data) => Output.WriteLine("[Info   :" + SourceName + "] " + data);
        public void LogWarning(object data) => Output.WriteLine("[Warning:" + SourceName + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDefinition
    {
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigFile File;
        internal ConfigDefinition Definition;
        internal string Description;
        internal abstract string Text { get; }
        internal abstract void Load(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        public T Value
        {
            get => _value;
            // Here every set writes the whole file, even for an unchanged value, and raises no
            // SettingChanged event, while BepInEx saves only on a real change when SaveOnConfigSet
            // is on.
            set { _value = value; File.Save(); }
        }

        internal override string Text => Convert.ToString(_value, CultureInfo.InvariantCulture);

        internal override void Load(string text)
        {
            // Text that fails to convert is dropped silently and the old value stays, while
            // BepInEx logs a warning.
            try { _value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
            catch (Exception) { }
        }
    }

    // Entries by section and key, read from and written back to one .cfg file.
    public class ConfigFile
    {
        private readonly string _path;
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly Dictionary<string, string> _saved = new Dictionary<string, string>();

        public ConfigFile(string path)
        {
            _path = path;
            if (!System.IO.File.Exists(path)) return;
            string section = "";
            foreach (string raw in System.IO.File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains("="))
                {
                    int eq = line.IndexOf('=');
                    _saved[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Binding the same section and key twice adds a second entry here, while BepInEx
            // returns the entry already bound or throws if its type differs.
            ConfigEntry<T> entry = new ConfigEntry<T> { File = this, Definition = new ConfigDefinition(section, key), Description = description };
            entry.Load(Convert.ToString(defaultValue, CultureInfo.InvariantCulture));
            if (_saved.TryGetValue(section + "\n" + key, out string text)) entry.Load(text);
            _entries.Add(entry);
            Save();
            return entry;
        }

        internal void Save()
        {
            List<string> lines = new List<string>();
            string section = null;
            foreach (ConfigEntryBase e in _entries)
            {
                if (e.Definition.Section != section) { section = e.Definition.Section; lines.Add(""); lines.Add("[" + section + "]"); }
                lines.Add("## " + e.Description);
                lines.Add(e.Definition.Key + " = " + e.Text);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            System.IO.File.WriteAllLines(_path, lines);
        }
    }
}
