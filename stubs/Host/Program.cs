// The host runner, a stand-in for the game with BepInEx: it starts a world, loads the plug-in
// like BepInEx, raises Jotunn's OnVanillaPrefabsAvailable, makes the local player at the origin,
// then reads the player's commands from standard input, one a line.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

public static class HostRunner
{
    private static readonly Dictionary<long, Player> Players = new Dictionary<long, Player>();

    public static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: Host <path of the plug-in's DLL>");
            return 2;
        }
        Start(args[0]);
        string line;
        while ((line = Console.ReadLine()) != null)
            if (line.Trim().Length > 0)
            {
                Console.WriteLine("> " + line.Trim());
                Run(line);
            }
        return 0;
    }

    // Each start loads its own copy of the plug-in, with its own static state.
    public static Assembly Start(string pluginPath)
    {
        ZNetScene.StartWorld();
        Players.Clear();
        var plugin = new AssemblyLoadContext(pluginPath).LoadFromAssemblyPath(Path.GetFullPath(pluginPath));
        foreach (var type in plugin.GetTypes().Where(t => t.GetCustomAttribute<BepInPlugin>() != null))
            new GameObject(type.Name).AddComponent(type);
        PrefabManager.RaiseVanillaPrefabsAvailable();
        SwitchPlayer("Player", 1);
        return plugin;
    }

    public static void Run(string line)
    {
        var a = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var player = Player.m_localPlayer;
        try
        {
            switch (a[0])
            {
                case "spawn":
                    var prefab = ZNetScene.instance.GetPrefab(a[1]) ?? throw new ArgumentException("no prefab " + a[1]);
                    var go = Object.Instantiate(prefab, Point(a, 2), Quaternion.identity);
                    Console.WriteLine($"spawned {go.name} at {go.transform.position}");
                    break;
                case "give":
                    int n = a.Length > 2 ? int.Parse(a[2]) : 1;
                    for (int i = 0; i < n; i++) GiveItem(player, ItemPrefab(a[1]));
                    Console.WriteLine($"gave {n} {a[1]}");
                    break;
                case "craft":
                    Craft(player, a[1]);
                    break;
                case "throw":
                    var item = player.GetInventory().GetAllItems().FirstOrDefault(it => NameOf(it) == a[1])
                               ?? throw new ArgumentException("no " + a[1] + " in the inventory");
                    var target = Point(a, 2);
                    Console.WriteLine($"threw {a[1]} at {target}");
                    player.Throw(item, target);
                    break;
                case "pickup":
                    var drop = Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(d => NameOf(d.m_itemData) == a[1])
                                   .OrderBy(d => Vector3.Distance(d.transform.position, player.transform.position)).FirstOrDefault()
                               ?? throw new ArgumentException("no " + a[1] + " lying in the world");
                    player.Pickup(drop.gameObject);
                    Console.WriteLine("picked up " + a[1]);
                    break;
                case "player":
                    SwitchPlayer(a[1], long.Parse(a[2]));
                    break;
                case "look":
                    Look();
                    break;
                default:
                    throw new ArgumentException("unknown command " + a[0]);
            }
        }
        catch (Exception e) when (e is ArgumentException || e is FormatException || e is IndexOutOfRangeException)
        {
            Console.WriteLine("error: " + (e is IndexOutOfRangeException ? "missing argument" : e.Message));
        }
    }

    private static Vector3 Point(string[] a, int at)
        => new Vector3(float.Parse(a[at], CultureInfo.InvariantCulture), float.Parse(a[at + 1], CultureInfo.InvariantCulture),
            float.Parse(a[at + 2], CultureInfo.InvariantCulture));

    private static GameObject ItemPrefab(string name)
    {
        var prefab = ZNetScene.instance.GetPrefab(name);
        return prefab?.GetComponent<ItemDrop>() != null ? prefab : throw new ArgumentException("no item " + name);
    }

    // A new drop of the item at the player, picked up at once.
    private static void GiveItem(Player player, GameObject prefab)
        => player.Pickup(Object.Instantiate(prefab, player.transform.position, Quaternion.identity));

    private static string NameOf(ItemDrop.ItemData item) => item.m_dropPrefab?.name ?? item.m_shared.m_name;

    private static void SwitchPlayer(string name, long id)
    {
        if (!Players.TryGetValue(id, out var player))
        {
            player = new GameObject("Player").AddComponent<Player>();
            player.m_playerName = name;
            player.m_playerID = id;
            Players[id] = player;
        }
        Player.m_localPlayer = player;
        Console.WriteLine($"you are {player.m_playerName} ({id})");
    }

    // The game's crafting at the workbench: the recipe's requirements leave the inventory, the item comes in.
    private static void Craft(Player player, string name)
    {
        var recipe = ObjectDB.instance.m_recipes.FirstOrDefault(r => r.m_item.name == name)
                     ?? throw new ArgumentException(name + " has no recipe");
        var items = player.GetInventory().GetAllItems();
        var missing = recipe.m_resources.Select(r => (r, have: items.Count(it => NameOf(it) == r.m_resItem.name)))
            .Where(x => x.have < x.r.m_amount).Select(x => $"{x.r.m_resItem.name} {x.have}/{x.r.m_amount}").ToList();
        if (missing.Count > 0)
        {
            Console.WriteLine($"cannot craft {name}: missing {string.Join(", ", missing)}");
            return;
        }
        foreach (var r in recipe.m_resources)
            foreach (var it in items.Where(it => NameOf(it) == r.m_resItem.name).Take(r.m_amount).ToList())
                player.GetInventory().RemoveItem(it);
        for (int i = 0; i < recipe.m_amount; i++)
            GiveItem(player, recipe.m_item.gameObject);
        Console.WriteLine($"crafted {recipe.m_amount} {name} at {recipe.m_craftingStation?.name}");
    }

    private static void Look()
    {
        foreach (var c in Character.GetAllCharacters())
        {
            var zdo = c.GetComponent<ZNetView>()?.GetZDO();
            var follow = c.GetComponent<MonsterAI>()?.GetFollowTarget();
            Console.WriteLine($"character {c.name} at {c.transform.position}: level {c.GetLevel()}, health {c.GetHealth()}, " +
                              $"tamed {c.IsTamed()}, pet name \"{c.GetComponent<Tameable>()?.GetText()}\", " +
                              $"owner {zdo?.GetLong("nero_owner")}, follow {(follow == null ? "-" : follow.GetComponent<Player>()?.GetPlayerName())}");
        }
        foreach (var d in Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
            Console.WriteLine($"drop {NameOf(d.m_itemData)} at {d.transform.position} {Data(d.m_itemData)}");
        Console.WriteLine($"inventory of {Player.m_localPlayer.m_playerName}:");
        foreach (var it in Player.m_localPlayer.GetInventory().GetAllItems())
            Console.WriteLine($"  {NameOf(it)} {Data(it)}");
    }

    private static string Data(ItemDrop.ItemData item)
        => "{" + string.Join(", ", item.m_customData.Select(kv => kv.Key + "=" + kv.Value)) + "}";
}
