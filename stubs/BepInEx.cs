/*
 * Stand-in for the BepInEx mod loader: the plug-in base class with its logger and config, the
 * plug-in attributes, and the chainloader's list of loaded plug-ins. The host (the example or a
 * test) does the loader's part: it registers plug-ins in Chainloader.PluginInfos and adds them to
 * GameObjects. Config entries live in memory; no .cfg file is read or written.
 */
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
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.Name = Name;
        }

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
            Config = new ConfigFile();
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

        /// <summary>The entry under section and key, made with the default value on first bind.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (!entries.TryGetValue(section + "." + key, out var entry))
            {
                entry = new ConfigEntry<T> { Value = defaultValue };
                entries[section + "." + key] = entry;
            }
            return (ConfigEntry<T>)entry;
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
