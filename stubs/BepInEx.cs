// Stand-in for the BepInEx mod loader: the plug-in's base class and attribute, and its config
// file, kept as "[Section]" and "Key = value" lines in BepInEx/config/<GUID>.cfg beside the
// plug-ins' folder BepInEx/plugins.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; }
    }

    public class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            string pluginsDir = Path.GetDirectoryName(GetType().Assembly.Location);
            Config = new ConfigFile(Path.Combine(pluginsDir, "..", "config", info.GUID + ".cfg"));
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
        private readonly string _path;
        public ConfigFile(string path) { _path = Path.GetFullPath(path); }

        // The value in the file, else the default, which is then written in.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var lines = File.Exists(_path) ? File.ReadAllLines(_path).ToList() : new List<string>();
            string current = null;
            foreach (var line in lines.Select(l => l.Trim()))
            {
                if (line.StartsWith("[")) current = line.Trim('[', ']');
                else if (current == section && line.Split('=')[0].Trim() == key)
                    return new ConfigEntry<T> { Value = (T)Convert.ChangeType(line.Split('=')[1].Trim(), typeof(T), CultureInfo.InvariantCulture) };
            }
            int at = lines.IndexOf($"[{section}]");
            if (at < 0) lines.AddRange(new[] { "", $"[{section}]" });
            int end = at < 0 ? lines.Count : lines.FindIndex(at + 1, l => l.StartsWith("["));
            lines.InsertRange(end < 0 ? lines.Count : end,
                new[] { "## " + description, $"{key} = {Convert.ToString(defaultValue, CultureInfo.InvariantCulture)}" });
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllLines(_path, lines);
            return new ConfigEntry<T> { Value = defaultValue };
        }
    }
}
