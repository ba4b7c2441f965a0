using System;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// Every test starts its own world with its own copy of the plug-in, so the world is shared state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NeroMod.Tests
{
    /// <summary>A new world as the host runner starts it, with the plug-in in a BepInEx/plugins folder of its own.</summary>
    public sealed class TestWorld : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "nero-" + Guid.NewGuid().ToString("N"));
        private readonly StringWriter _out = new StringWriter();
        private readonly TextWriter _console = Console.Out;
        public readonly Assembly Plugin;

        /// <summary>Files are written into the plug-in folder (a path such as ../config/x.cfg reaches the config folder).</summary>
        public TestWorld(params (string path, byte[] data)[] files)
        {
            string plugins = Path.Combine(_root, "BepInEx", "plugins");
            Directory.CreateDirectory(Path.Combine(_root, "BepInEx", "config"));
            Directory.CreateDirectory(plugins);
            File.Copy(Path.Combine(AppContext.BaseDirectory, "NeroMod.dll"), Path.Combine(plugins, "NeroMod.dll"));
            foreach (var (path, data) in files) File.WriteAllBytes(Path.Combine(plugins, path), data);
            new Harmony(NeroPlugin.PluginGuid).UnpatchAll(NeroPlugin.PluginGuid);
            Console.SetOut(_out);
            Plugin = HostRunner.Start(Path.Combine(plugins, "NeroMod.dll"));
        }

        public string Output => _out.ToString();
        public Player Player => Player.m_localPlayer;
        public ItemDrop.ItemData[] Inventory => Player.GetInventory().GetAllItems().ToArray();
        public ItemDrop[] Drops => Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None);
        public GameObject Prefab(string name) => ZNetScene.instance.GetPrefab(name);

        public void Run(params string[] commands)
        {
            foreach (var command in commands) HostRunner.Run(command);
        }

        public Character[] Living(string prefix)
            => Character.GetAllCharacters().Where(c => c.name.StartsWith(prefix) && !c.IsDead()).ToArray();

        public ItemDrop.ItemData Give(string item, params (string key, string value)[] data)
        {
            Run("give " + item);
            var given = Inventory.Last();
            foreach (var (key, value) in data) given.m_customData[key] = value;
            return given;
        }

        public object Call(string type, string method, params object[] args)
            => Plugin.GetType(type).GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).Invoke(null, args);

        public void Dispose()
        {
            Console.SetOut(_console);
            Directory.Delete(_root, true);
        }
    }
}
