// Stand-in for the game itself (its types live in the global namespace): characters and players
// with their inventories, items and drops, the thrown projectile and its hit, the network views and
// their ZDO values, the prefab scene, the item database with its recipes, and the game's own
// prefabs that a new world holds. One peer owns everything; nothing is sent over a network.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

public class Character : MonoBehaviour
{
    internal static readonly List<Character> s_characters = new List<Character>();
    public float m_health = 100f;
    private int m_level = 1;
    private float m_currentHealth;
    private bool m_tamed = false; // set by the game's taming, or by reflection

    public static List<Character> GetAllCharacters() => new List<Character>(s_characters);

    private void Awake()
    {
        m_currentHealth = GetMaxHealth();
        s_characters.Add(this);
    }

    private void OnDestroy() => s_characters.Remove(this);

    public int GetLevel() => m_level;

    // A new level resets health to that level's maximum.
    public void SetLevel(int level)
    {
        m_level = level;
        SetHealth(GetMaxHealth());
    }

    public float GetMaxHealth() => m_health * m_level;
    public float GetHealth() => m_currentHealth;
    public void SetHealth(float health) => m_currentHealth = health;
    public bool IsDead() => GetHealth() <= 0f;
    public bool IsTamed() => m_tamed;
}

public class Humanoid : Character
{
    private readonly Inventory m_inventory = new Inventory();
    public Inventory GetInventory() => m_inventory;

    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        var drop = go.GetComponent<ItemDrop>();
        if (drop == null) return false;
        m_inventory.AddItem(drop.m_itemData);
        ZNetScene.instance.Destroy(go);
        return true;
    }

    // What the game's attack does with a thrown item: the item leaves the inventory, its
    // projectile is spawned for this thrower and hits what lies within 0.5 m of the target.
    public void Throw(ItemDrop.ItemData item, Vector3 target)
    {
        m_inventory.RemoveItem(item);
        var projectile = Object.Instantiate(item.m_shared.m_attack.m_attackProjectile, transform.position, Quaternion.identity)
            .GetComponent<Projectile>();
        projectile.Setup(this, item);
        var hit = Physics.OverlapSphere(target, 0.5f).OrderBy(c => Vector3.Distance(c.transform.position, target)).FirstOrDefault();
        projectile.transform.position = target;
        projectile.OnHit(hit, target, false, Vector3.up);
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public long m_playerID;
    public string m_playerName = "";

    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;

    public void Message(MessageHud.MessageType type, string msg)
        => Console.WriteLine($"[Message to {m_playerName}] {msg}");
}

public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public class MonsterAI : MonoBehaviour
{
    private GameObject m_follow;
    public GameObject GetFollowTarget() => m_follow;
    public void SetFollowTarget(GameObject go) => m_follow = go;
}

public class Tameable : MonoBehaviour
{
    private string m_text = "";
    public string GetText() => m_text;
    public void SetText(string text) => m_text = text;
}

public class HitData
{
    public struct DamageTypes { }
}

public class Attack
{
    public float m_attackStamina = 10f;
    public float m_projectileAccuracy = 10f;
    public float m_projectileAccuracyMin = 20f;
    public float m_attackHitNoise;
    public GameObject m_attackProjectile;

    internal Attack Copy() => (Attack)MemberwiseClone();
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    private void Awake()
        => m_itemData.m_dropPrefab = ZNetScene.instance?.GetPrefab(gameObject.name.Replace("(Clone)", ""));

    // Like the engine's serialisation, a cloned drop gets its own item data, shared data and attack.
    internal override Component Copy()
    {
        var copy = (ItemDrop)base.Copy();
        copy.m_itemData = m_itemData.Clone();
        copy.m_itemData.m_shared = m_itemData.m_shared.Copy();
        return copy;
    }

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        var drop = Object.Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        return drop;
    }

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public GameObject m_dropPrefab;

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }
    }

    public class SharedData
    {
        public string m_name = "";
        public string m_description = "";
        public int m_maxStackSize = 1;
        public float m_weight = 1f;
        public HitData.DamageTypes m_damages;
        public Attack m_attack = new Attack();
        public Sprite[] m_icons = new Sprite[0];

        internal SharedData Copy()
        {
            var copy = (SharedData)MemberwiseClone();
            copy.m_attack = m_attack.Copy();
            return copy;
        }
    }
}

public class Projectile : MonoBehaviour
{
    public float m_aoe = 4f;
    public GameObject m_spawnOnHit;
    public float m_spawnOnHitChance = 1f;
    public bool m_respawnItemOnHit;
    public float m_rotateVisual;
    private Character m_owner;
    private ItemDrop.ItemData m_spawnItem;

    public void Setup(Character owner, ItemDrop.ItemData item)
    {
        m_owner = owner;
        m_spawnItem = item;
    }

    // Not inlined, so that a Harmony prefix runs.
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        if (m_respawnItemOnHit && m_spawnItem != null)
            ItemDrop.DropItem(m_spawnItem, 1, hitPoint, Quaternion.identity);
        ZNetScene.instance.Destroy(gameObject);
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public void AddItem(ItemDrop.ItemData item) => m_inventory.Add(item);
    public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);
}

public class ZDO
{
    private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();
    public void Set(string name, bool value) => m_values[name] = value;
    public void Set(string name, long value) => m_values[name] = value;
    public void Set(string name, string value) => m_values[name] = value;
    public bool GetBool(string name, bool defaultValue = false) => m_values.TryGetValue(name, out var v) && v is bool b ? b : defaultValue;
    public long GetLong(string name, long defaultValue = 0L) => m_values.TryGetValue(name, out var v) && v is long l ? l : defaultValue;
    public string GetString(string name, string defaultValue = "") => m_values.TryGetValue(name, out var v) && v is string s ? s : defaultValue;
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;
    private void Awake() => m_zdo = new ZDO();
    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    // This one peer owns every object already.
    public void ClaimOwnership() { }
}

public class Recipe
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public GameObject m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
    }
}

public class ObjectDB
{
    public static ObjectDB instance;
    public readonly List<Recipe> m_recipes = new List<Recipe>();
}

public class ZNetScene
{
    public static ZNetScene instance;
    // The game's prefabs and those registered with it, by name.
    public readonly Dictionary<string, GameObject> m_namedPrefabs = new Dictionary<string, GameObject>();

    public GameObject GetPrefab(string name) => m_namedPrefabs.TryGetValue(name, out var p) ? p : null;
    public void Destroy(GameObject go) => Object.Destroy(go);

    // A new world: the last one's objects are gone, and the game's own prefabs are built under an
    // inactive holder, so they are not live themselves.
    public static void StartWorld()
    {
        foreach (var go in GameObject.All.ToArray()) Object.DestroyImmediate(go);
        instance = new ZNetScene();
        ObjectDB.instance = new ObjectDB();
        Player.m_localPlayer = null;
        var holder = new GameObject("_GamePrefabs");
        holder.SetActive(false);

        GameObject Prefab(string name, params Type[] components)
        {
            var go = Child(holder, name);
            foreach (var type in components) go.AddComponent(type);
            instance.m_namedPrefabs[name] = go;
            return go;
        }

        var projectile = Prefab("bomb_ooze_projectile", typeof(Projectile), typeof(ZNetView));
        Model(Child(projectile, "visual"));
        var ooze = Prefab("BombOoze", typeof(ItemDrop), typeof(ZNetView), typeof(ParticleSystem), typeof(Light));
        Model(Child(Child(ooze, "attach"), "model"));
        var shared = ooze.GetComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_name = "$item_oozebomb";
        shared.m_maxStackSize = 50;
        shared.m_attack.m_attackProjectile = projectile;
        foreach (var name in new[] { "Stone", "LeatherScraps", "Coal" })
            Prefab(name, typeof(ItemDrop), typeof(ZNetView)).GetComponent<ItemDrop>().m_itemData.m_shared.m_name = name;

        var wolf = Prefab("Wolf", typeof(Character), typeof(MonsterAI), typeof(Tameable), typeof(ZNetView), typeof(Collider));
        wolf.GetComponent<Character>().m_health = 80f;
        var smr = Child(wolf, "Visual").AddComponent<SkinnedMeshRenderer>();
        var hips = Child(wolf, "Hips");
        var spine = Child(hips, "Spine");
        smr.bones = new[] { hips.transform, spine.transform, Child(spine, "Head").transform };
        smr.sharedMesh = new Mesh { name = "wolf", vertices = new Vector3[8], bindposes = new Matrix4x4[3] };
        var dragon = Prefab("Dragon", typeof(Character), typeof(ZNetView), typeof(Collider));
        dragon.GetComponent<Character>().m_health = 12500f;
        Prefab("vfx_spawn");
        Prefab("vfx_odin_despawn");
        Prefab("piece_workbench");
    }

    private static GameObject Child(GameObject parent, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        return go;
    }

    private static void Model(GameObject go)
    {
        go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "ooze" };
        go.AddComponent<MeshRenderer>().sharedMaterials = new[] { new Material(Shader.Find("Custom/Creature")) { name = "ooze" } };
        go.transform.localScale = new Vector3(0.5f, 0.5f, 0.5f);
    }
}
