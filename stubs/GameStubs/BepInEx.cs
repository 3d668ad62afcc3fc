// Stand-in for the BepInEx mod loader: the plug-in attributes, the base class that hands a plug-in
// its Config and Logger, a config file of "Key = Value" lines under "[Section]" headers, and a log
// source that prints to the console. Only the members that the plug-in and the example call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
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

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
    }

    public static class Paths
    {
        // Set by the example before it loads the plug-in.
        public static string ConfigPath = Path.Combine("BepInEx", "config");
    }

    public class BaseUnityPlugin : MonoBehaviour
    {
        protected ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }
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
        readonly string m_path;
        readonly List<string> m_lines = new List<string>();

        public ConfigFile(string path)
        {
            m_path = path;
            if (File.Exists(path)) m_lines.AddRange(File.ReadAllLines(path));
        }

        // Reads the key's value under its section; a missing key is written with its default and
        // description, so that the user can edit it.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            int start = m_lines.FindIndex(l => l.Trim() == "[" + section + "]");
            int end = start < 0 ? -1 : m_lines.FindIndex(start + 1, l => l.TrimStart().StartsWith("["));
            if (end < 0) end = m_lines.Count;
            for (int i = start + 1; start >= 0 && i < end; i++)
            {
                string line = m_lines[i];
                int eq = line.IndexOf('=');
                if (eq < 0 || line.TrimStart().StartsWith("#") || line.Substring(0, eq).Trim() != key) continue;
                try { return new ConfigEntry<T> { Value = Parse<T>(line.Substring(eq + 1).Trim()) }; }
                catch (Exception) { return new ConfigEntry<T> { Value = defaultValue }; }
            }
            if (start < 0)
            {
                m_lines.Add("[" + section + "]");
                end = m_lines.Count;
            }
            m_lines.InsertRange(end, new[] { "", "## " + description, key + " = " + Convert.ToString(defaultValue, CultureInfo.InvariantCulture) });
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(m_path)));
            File.WriteAllLines(m_path, m_lines);
            return new ConfigEntry<T> { Value = defaultValue };
        }

        static T Parse<T>(string text)
        {
            if (typeof(T).IsEnum) return (T)Enum.Parse(typeof(T), text, true);
            return (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        readonly string m_name;
        public ManualLogSource(string sourceName) { m_name = sourceName; }
        public void LogInfo(object data) => System.Console.WriteLine("[Info   : " + m_name + "] " + data);
        public void LogWarning(object data) => System.Console.WriteLine("[Warning: " + m_name + "] " + data);
    }
}
