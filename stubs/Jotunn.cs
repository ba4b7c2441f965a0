// Stand-in for the Jotunn modding library: the prefab registry with its "vanilla prefabs
// available" event, custom items cloned from the game's items, and their recipes registered with
// the game's item database.
using System;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        public static event Action OnVanillaPrefabsAvailable;
        // Clones are kept under this inactive holder, out of the world.
        private GameObject _holder;

        // Raised by the host once the game's prefabs exist.
        public static void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        // Registered prefabs and the game's share the game's scene registry.
        public GameObject GetPrefab(string name) => ZNetScene.instance?.GetPrefab(name);

        public GameObject CreateClonedPrefab(string name, GameObject baseObject)
        {
            if (_holder == null)
            {
                _holder = new GameObject("_JotunnPrefabs");
                _holder.SetActive(false);
            }
            var clone = UnityEngine.Object.Instantiate(baseObject, _holder.transform);
            clone.name = name;
            return clone;
        }

        public void AddPrefab(GameObject prefab) => ZNetScene.instance.m_namedPrefabs[prefab.name] = prefab;
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();

        public bool AddItem(CustomItem item)
        {
            PrefabManager.Instance.AddPrefab(item.ItemPrefab);
            var config = item.ItemConfig;
            // The recipe goes straight into the live ObjectDB in this stub, whereas Jotunn keeps
            // it and adds it when the game's item database loads.
            if (config?.Requirements != null && config.Requirements.Length > 0)
                ObjectDB.instance.m_recipes.Add(new Recipe
                {
                    m_item = item.ItemDrop,
                    m_amount = config.Amount,
                    m_craftingStation = PrefabManager.Instance.GetPrefab(config.CraftingStation),
                    m_resources = config.Requirements.Select(r => new Recipe.Requirement
                    {
                        m_resItem = PrefabManager.Instance.GetPrefab(r.Item).GetComponent<ItemDrop>(),
                        m_amount = r.Amount,
                    }).ToArray(),
                });
            // This stub returns true in every case, unlike Jotunn, which returns false for an
            // invalid item or one already added.
            return true;
        }
    }
}

namespace Jotunn.Entities
{
    public class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public ItemConfig ItemConfig { get; }

        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig = null)
        {
            ItemPrefab = Managers.PrefabManager.Instance.CreateClonedPrefab(name, Managers.PrefabManager.Instance.GetPrefab(basePrefabName));
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            ItemConfig = itemConfig;
        }
    }
}

namespace Jotunn.Configs
{
    public class ItemConfig
    {
        public string CraftingStation { get; set; }
        public int Amount { get; set; } = 1;
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
    }

    public class RequirementConfig
    {
        public string Item { get; set; }
        public int Amount { get; set; }
    }
}
