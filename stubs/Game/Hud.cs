// Stand-in for the game's Hud, its build menu (BuildUi, BuildUiPieceButton) and the favourite pieces (FavoritePieceList).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// The build menu key opens or closes a piece selection window, which also closes when the player
/// leaves place mode. BuildUi fills the window with one button per known piece, and a button
/// selects its piece and closes the window.
/// </summary>
public class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject m_pieceSelectionWindow;
    public BuildUi m_buildUi;

    private void Awake()
    {
        instance = this;
        m_pieceSelectionWindow = new GameObject("PieceSelection", typeof(RectTransform));
        m_pieceSelectionWindow.transform.SetParent(transform, false);
        m_pieceSelectionWindow.SetActive(false);
        m_buildUi = m_pieceSelectionWindow.AddComponent<BuildUi>();
    }

    // The build menu key (right mouse) opens and closes the piece selection while the hammer is out.
    private void Update()
    {
        Player p = Player.m_localPlayer;
        if (p != null && p.InPlaceMode() && p.TakeInput() && ZInput.GetButtonDown("BuildMenu")) TogglePieceSelection();
        else if (IsPieceSelectionVisible() && (p == null || !p.InPlaceMode())) TogglePieceSelection();
    }

    public static bool IsPieceSelectionVisible() => instance != null && instance.m_pieceSelectionWindow.activeSelf;
    public static bool InRadial() => false;   // there is no radial menu here

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TogglePieceSelection()
    {
        bool open = !m_pieceSelectionWindow.activeSelf;
        m_pieceSelectionWindow.SetActive(open);
        if (open) m_buildUi.OpenBuildMenu();
    }
}

public class BuildUi : MonoBehaviour
{
    private FavoritePieceList m_favoritePieceList = new FavoritePieceList();
    internal BuildUiPieceButton m_currentHoveredPieceButton;

    // The pieces the player knows come in fresh, one button each.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OpenBuildMenu()
    {
        for (int i = transform.childCount - 1; i >= 0; i--) DestroyImmediate(transform.GetChild(i).gameObject);
        m_currentHoveredPieceButton = null;
        Player p = Player.m_localPlayer;
        PieceTable t = p != null ? p.GetBuildTool() : null;
        if (t == null) return;
        p.UpdateAvailablePiecesList();
        foreach (Piece piece in t.GetPiecesInSelectedCategory())
        {
            GameObject b = new GameObject(piece.name, typeof(RectTransform), typeof(Image), typeof(Button));
            b.transform.SetParent(transform, false);
            ((RectTransform)b.transform).anchoredPosition = new Vector2(110f * (transform.childCount - 1), 0f);   // side by side, as the menu's grid
            TMP_Text label = new GameObject("Name", typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TMP_Text>();
            label.transform.SetParent(b.transform, false);
            label.text = Localization.instance.Localize(piece.m_name);
            BuildUiPieceButton pb = b.AddComponent<BuildUiPieceButton>();
            pb.Piece = piece;
            b.GetComponent<Button>().onClick.AddListener(() => { t.SetSelected(pb.Piece); Hud.instance.TogglePieceSelection(); });
        }
    }
}

public class BuildUiPieceButton : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public Piece Piece { get; set; }

    public void OnPointerEnter(PointerEventData e) => GetComponentInParent<BuildUi>().m_currentHoveredPieceButton = this;
    public void OnPointerExit(PointerEventData e)
    {
        BuildUi ui = GetComponentInParent<BuildUi>();
        if (ui.m_currentHoveredPieceButton == this) ui.m_currentHoveredPieceButton = null;
    }
}

// Favourite pieces under named tags; a piece can carry several tags.
public class FavoritePieceList
{
    private readonly List<string> m_tags = new List<string>();
    private readonly Dictionary<string, HashSet<int>> m_pieces = new Dictionary<string, HashSet<int>>();

    public int TagCount => m_tags.Count;
    public string GetTagDisplayName(int i) => m_tags[i];
    public void AddTag(string name) => m_tags.Add(name);
    public bool IsFavorite(string piece) => m_pieces.ContainsKey(piece);
    public void AddPiece(string piece, HashSet<int> tags) => m_pieces[piece] = tags;
    public void AddPieceTag(string piece, int tag) => m_pieces[piece].Add(tag);
    public void RemovePiece(string piece) => m_pieces.Remove(piece);
}
