/*
 * Stand-in for the BepInEx mod loader: the plug-in base class with its logger and config, the
 * plug-in attributes, and the chainloader's list of loaded plug-ins. The host (the example or a
 * test) does the loader's part: it registers plug-ins in Chainloader.PluginInfos and adds them to
 * GameObjects. Each plug-in's config entries are read from BepInEx/config/<GUID>.cfg under the
 * working directory, the game's folder; the file is never written.
 */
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
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }

        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2,
        }

        // The host loads plug-ins in the order it is given, so dependencies are not resolved.
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        public BepInProcess(string ProcessName)
        {
        }
    }

    public class PluginInfo
    {
        public BaseUnityPlugin Instance { get; set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info != null ? info.Name : GetType().Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", (info != null ? info.GUID : GetType().Name) + ".cfg"));
        }

        protected ManualLogSource Logger { get; }

        public ConfigFile Config { get; }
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

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        public T Value { get; set; }
    }

    public class ConfigFile
    {
        private readonly Dictionary<string, object> entries = new Dictionary<string, object>();
        private readonly Dictionary<string, string> lines = new Dictionary<string, string>();

        /// <summary>Reads each "Key = Value" line under its "[Section]"; "#" starts a comment line.</summary>
        public ConfigFile(string path)
        {
            if (!File.Exists(path))
            {
                return;
            }
            string section = null;
            foreach (var raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else if (!line.StartsWith("#") && eq > 0 && section != null)
                {
                    lines[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
        }

        /// <summary>
        /// The entry under section and key, made on first bind with the value the file holds, or
        /// with the default when the file or the line is missing or the value doesn't parse.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (!entries.TryGetValue(section + "." + key, out var entry))
            {
                entry = new ConfigEntry<T>
                {
                    Value = lines.TryGetValue(section + "." + key, out var text) && TryParse(text, out T value) ? value : defaultValue
                };
                entries[section + "." + key] = entry;
            }
            return (ConfigEntry<T>)entry;
        }

        /// <summary>An enum value by its name, a bool as true or false.</summary>
        private static bool TryParse<T>(string text, out T value)
        {
            object parsed = null;
            if (typeof(T).IsEnum && Enum.GetNames(typeof(T)).Contains(text))
            {
                parsed = Enum.Parse(typeof(T), text);
            }
            else if (typeof(T) == typeof(bool) && bool.TryParse(text, out bool flag))
            {
                parsed = flag;
            }
            value = parsed is T t ? t : default;
            return parsed != null;
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>Writes each message to the console with its level and source.</summary>
    public class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName)
        {
            this.sourceName = sourceName;
        }

        public void LogInfo(object data) => Console.WriteLine("[Info   :" + sourceName + "] " + data);

        public void LogWarning(object data) => Console.WriteLine("[Warning:" + sourceName + "] " + data);
    }
}
