// Stand-in for the Infinity Hammer mod: its plug-in and its tool with its own piece table.
using BepInEx;
using StandIn;
using UnityEngine;

namespace InfinityHammer
{
    [BepInPlugin("infinity_hammer", "Infinity Hammer", "1.0.0")]
    public class InfinityHammerPlugin : BaseUnityPlugin
    {
        public static PieceTable Table;
        GameObject _tool;
        bool _added;

        void Awake()
        {
            Table = Host.AsPrefab(new GameObject("_InfinityHammerPieceTable")).AddComponent<PieceTable>();
            _tool = Host.AsPrefab(new GameObject("InfinityHammer"));
            ItemDrop d = _tool.AddComponent<ItemDrop>();
            d.m_itemData.m_shared.m_name = "Infinity Hammer";
            d.m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Tool;
            d.m_itemData.m_shared.m_buildPieces = Table;
            d.m_itemData.m_dropPrefab = _tool;
        }

        // Once the game's items and prefabs are there, the tool joins the items and builds every piece of the game.
        void Update()
        {
            if (_added || ObjectDB.instance == null || ZNetScene.instance == null) return;
            _added = true;
            ObjectDB.instance.m_items.Add(_tool);
            Table.m_pieces.AddRange(ZNetScene.instance.m_prefabs.FindAll(p => p.GetComponent<Piece>() != null));
        }
    }
}
