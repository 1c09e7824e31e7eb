// Stand-in for the game's Menu (Esc), Minimap and MessageHud (messages go out as "[message] text").
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Menu only logs Esc toggles and MessageHud only prints text to the console, where the game draws
/// both on screen.
/// </summary>
public class Menu : MonoBehaviour
{
    public static Menu instance;
    private bool m_visible;

    private void Awake() => instance = this;
    public static bool IsVisible() => instance != null && instance.m_visible;

    // Esc opens and closes the game menu.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (!Input.GetKeyDown(KeyCode.Escape) || Hud.IsPieceSelectionVisible()) return;
        m_visible = !m_visible;
        System.Console.WriteLine("[menu] " + (m_visible ? "open" : "closed"));
    }
}

public class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }
    public static Minimap instance;
    public MapMode m_mode = MapMode.Small;

    private void Awake() => instance = this;
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;

    private void Awake() => instance = this;

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
        => System.Console.WriteLine("[message] " + Localization.instance.Localize(text));
}
