// Stand-in for the game's build pieces: Piece, PieceTable (a build tool's piece list) and the terrain piece markers.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Piece keeps a static list of networked pieces for radius and snap point searches. PieceTable
/// filters a build tool's prefabs by known recipes and by category, and picks the piece to place,
/// falling back to the first available one.
/// </summary>
public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, BuildingWorkbench, BuildingStonecutter, Furniture, Feasts, Food, Meads, Max, All = 100 }
    [Serializable] public class Requirement { public ItemDrop m_resItem; public int m_amount = 1; public bool m_recover = true; }
    public static readonly List<Piece> s_allPieces = new List<Piece>();
    public string m_name = "", m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public bool m_enabled = true, m_allowedInDungeons;
    public Requirement[] m_resources = new Requirement[0];
    public EffectList m_placeEffect = new EffectList(), m_destroyEffect = new EffectList();
    public ZNetView m_nview;
    private long m_creator;

    // Only a networked piece of the world counts (not a ghost or a template).
    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        s_allPieces.Add(this);
        m_creator = m_nview.GetZDO().GetLong("creator");
    }

    void OnDestroy() => s_allPieces.Remove(this);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCreator(long uid, string platformUser = null)
    {
        m_creator = uid;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("creator", uid);
    }

    public long GetCreator() => m_creator;
    public bool IsPlacedByPlayer() => m_creator != 0L;

    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        foreach (Piece x in s_allPieces)
            if (x.gameObject.activeInHierarchy && Vector3.Distance(x.transform.position, p) < radius) pieces.Add(x);
    }

    // The snap points (children tagged "snappoint") of the pieces within the radius.
    public static void GetSnapPoints(Vector3 point, float radius, List<Transform> points, List<Piece> pieces)
    {
        foreach (Piece x in s_allPieces)
        {
            if (!x.gameObject.activeInHierarchy || Vector3.Distance(x.transform.position, point) >= radius) continue;
            foreach (Transform t in x.GetComponentsInChildren<Transform>())
                if (t.CompareTag("snappoint")) { points.Add(t); pieces.Add(x); }
        }
    }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public Piece.PieceCategory m_selectedCategory = Piece.PieceCategory.All;
    private readonly List<Piece> m_availablePieces = new List<Piece>();
    private Piece m_selected;

    // Rebuilds the list of pieces the player knows, keeping the selection when it is still there.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateAvailable(HashSet<string> knownRecipies, Player player)
    {
        m_availablePieces.Clear();
        foreach (GameObject g in m_pieces)
        {
            Piece p = g != null ? g.GetComponent<Piece>() : null;
            if (p != null && p.m_enabled && (knownRecipies == null || knownRecipies.Contains(p.m_name))) m_availablePieces.Add(p);
        }
        if (!m_availablePieces.Contains(m_selected)) m_selected = null;
    }

    public List<Piece> GetPiecesInSelectedCategory() =>
        m_availablePieces.FindAll(p => m_selectedCategory == Piece.PieceCategory.All || p.m_category == m_selectedCategory);
    public List<Piece.PieceCategory> GetCategories()
    {
        List<Piece.PieceCategory> l = new List<Piece.PieceCategory>();
        foreach (Piece p in m_availablePieces) if (!l.Contains(p.m_category)) l.Add(p.m_category);
        return l;
    }
    public void SetCategory(Piece.PieceCategory c) => m_selectedCategory = c;
    public Piece GetSelectedPiece() => m_selected != null ? m_selected : m_availablePieces.Count > 0 ? m_availablePieces[0] : null;
    public GameObject GetSelectedPrefab() { Piece p = GetSelectedPiece(); return p != null ? p.gameObject : null; }

    // Selects a known piece by itself or by its prefab name.
    public bool SetSelected(Piece piece) { if (!m_availablePieces.Contains(piece)) return false; m_selected = piece; return true; }
    public bool SetSelected(string prefabName) => SetSelected(m_availablePieces.Find(p => p.gameObject.name == prefabName));
}

public class TerrainModifier : MonoBehaviour
{
    public static bool s_triggerOnPlaced;
    public static void SetTriggerOnPlaced(bool trigger) => s_triggerOnPlaced = trigger;
}

public class TerrainOp : MonoBehaviour { }
