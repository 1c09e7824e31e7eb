// Stand-in for the game's ItemDrop (ItemData, SharedData), Inventory and ObjectDB: items, what a character carries, and the item prefabs by name.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Items are cloned from the prefab's ItemDrop data into an Inventory list. Unlike the game's grid
/// Inventory, this one has no size limit, so adding never fails once the prefab has an ItemDrop.
/// </summary>
public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        public enum ItemType { None, Material, OneHandedWeapon, Bow, Shield, TwoHandedWeapon, Torch, Tool }
        public enum AiTarget { Enemy, FriendHurt, Friend }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public bool m_equipped;
        public GameObject m_dropPrefab;

        public ItemData Clone() => (ItemData)MemberwiseClone();
        public bool IsWeapon() => m_shared.m_itemType == ItemType.OneHandedWeapon || m_shared.m_itemType == ItemType.TwoHandedWeapon || m_shared.m_itemType == ItemType.Bow || m_shared.m_itemType == ItemType.Torch;
        public bool HavePrimaryAttack() => m_shared.m_attack != null && !string.IsNullOrEmpty(m_shared.m_attack.m_attackAnimation);
        public bool HaveSecondaryAttack() => m_shared.m_secondaryAttack != null && !string.IsNullOrEmpty(m_shared.m_secondaryAttack.m_attackAnimation);

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Material;
            public PieceTable m_buildPieces;
            public Attack m_attack;
            public Attack m_secondaryAttack;
            public HitData.DamageTypes m_damages;
            public float m_aiAttackInterval = 2f;
            public float m_aiMaxHealthPercentage = 1f;
            public AiTarget m_aiTargetType = AiTarget.Enemy;
        }
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);
    public bool AddItem(ItemDrop.ItemData item) { m_inventory.Add(item); return true; }

    // A new item made from the prefab's data; it shares the prefab's shared data as the game's items do.
    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop d = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (d == null) return false;
        ItemDrop.ItemData it = d.m_itemData.Clone();
        it.m_dropPrefab = prefab;
        it.m_stack = amount;
        it.m_equipped = false;
        return AddItem(it);
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    private void Awake() => instance = this;

    public GameObject GetItemPrefab(string name) => m_items.Find(g => g != null && g.name == name);
}
