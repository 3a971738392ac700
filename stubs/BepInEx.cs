// Stand-in for BepInEx 5, the plugin loader inside the game: the plugin attribute and base class,
// its config file, log source, paths and the list of loaded plugins.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public string Location { get; set; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; }
    }

    /// <summary>
    /// Created by AddComponent on a GameObject, as the chainloader does: Info comes from the
    /// class's attribute and assembly, Config is ConfigPath/GUID.cfg, and the plugin is listed in
    /// Chainloader.PluginInfos.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Metadata = metadata, Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
            Bootstrap.Chainloader.PluginInfos[metadata.GUID] = Info;
        }

        public PluginInfo Info { get; }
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
    public sealed class ManualLogSource
    {
        readonly string source;

        public ManualLogSource(string source) { this.source = source; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{source}] {data}");
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// A config file in BepInEx's form: "[Section]" headers and "Key = value" lines. Bind reads the
    /// value the file holds, or writes the default into it.
    /// </summary>
    public sealed class ConfigFile
    {
        readonly string path;
        readonly List<(string Section, string Key, string Value, string Description)> entries = new List<(string, string, string, string)>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path))
                return;
            var section = "";
            foreach (var line in File.ReadAllLines(path).Select(text => text.Trim()))
            {
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.IndexOf('=') > 0)
                    entries.Add((section, line.Substring(0, line.IndexOf('=')).Trim(), line.Substring(line.IndexOf('=') + 1).Trim(), null));
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var index = entries.FindIndex(entry => entry.Section == section && entry.Key == key);
            if (index >= 0)
            {
                entries[index] = (section, key, entries[index].Value, description);
                return new ConfigEntry<T>((T)Convert.ChangeType(entries[index].Value, typeof(T)));
            }
            entries.Add((section, key, defaultValue.ToString().ToLowerInvariant(), description));
            File.WriteAllLines(path, entries.GroupBy(entry => entry.Section).SelectMany(group =>
                new[] { "[" + group.Key + "]" }.Concat(group.SelectMany(entry => new[] { "## " + entry.Description, entry.Key + " = " + entry.Value, "" }))));
            return new ConfigEntry<T>(defaultValue);
        }
    }

    public sealed class ConfigEntry<T>
    {
        public ConfigEntry(T value) { Value = value; }

        public T Value { get; }
    }
}
