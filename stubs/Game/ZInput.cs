// Stand-in for the game's ZInput (named buttons on the host's keys and mouse; no gamepad) and ZCursor.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZInput
{
    public static ZInput instance = new ZInput();
    /// <summary>
    /// These bindings are fixed in code. The game's ZInput loads its bindings from saved settings
    /// and lets the player rebind them.
    /// </summary>
    private static readonly Dictionary<string, KeyCode> m_buttons = new Dictionary<string, KeyCode>
    {
        { "Forward", KeyCode.W }, { "Backward", KeyCode.S }, { "Left", KeyCode.A }, { "Right", KeyCode.D },
        { "Run", KeyCode.LeftShift }, { "Jump", KeyCode.Space }, { "Crouch", KeyCode.LeftControl }, { "Use", KeyCode.E },
        { "Attack", KeyCode.Mouse0 }, { "SecondaryAttack", KeyCode.Mouse2 }, { "Block", KeyCode.Mouse1 }, { "BuildMenu", KeyCode.Mouse1 },
        { "Remove", KeyCode.Mouse2 }, { "TabLeft", KeyCode.Q }, { "TabRight", KeyCode.R },
        { "Hotbar1", KeyCode.Alpha1 }, { "Hotbar2", KeyCode.Alpha2 }, { "Hotbar3", KeyCode.Alpha3 }, { "Hotbar4", KeyCode.Alpha4 },
        { "Hotbar5", KeyCode.Alpha5 }, { "Hotbar6", KeyCode.Alpha6 }, { "Hotbar7", KeyCode.Alpha7 }, { "Hotbar8", KeyCode.Alpha8 },
    };
    private static readonly Dictionary<string, float> m_lastPressed = new Dictionary<string, float>();

    private static KeyCode Key(string name) => m_buttons.TryGetValue(name, out KeyCode k) ? k : KeyCode.None;
    public static bool GetButton(string name) => Key(name) != KeyCode.None && Input.GetKey(Key(name));
    public static bool GetButtonUp(string name) => Key(name) != KeyCode.None && Input.GetKeyUp(Key(name));
    public static bool GetButtonDown(string name)
    {
        bool down = Key(name) != KeyCode.None && Input.GetKeyDown(Key(name));
        if (down) m_lastPressed[name] = Time.time;
        return down;
    }
    // Seconds since the button was last pressed (a long time when it never was).
    public static float GetButtonLastPressedTimer(string name) => m_lastPressed.TryGetValue(name, out float t) ? Time.time - t : float.MaxValue;
    public static Vector2 GetJoyLeftStick() => Vector2.zero;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetMouseScrollWheel() => Input.mouseScrollDelta.y;

    public string GetBoundKeyString(string name, bool emptyNoKeyString = false)
    {
        KeyCode k = Key(name);
        return k == KeyCode.None ? (emptyNoKeyString ? "" : name) : k.ToString();
    }
}

public static class ZCursor
{
    public static CursorLockMode LockState { get => Cursor.lockState; set => Cursor.lockState = value; }
    public static bool Visible { get => Cursor.visible; set => Cursor.visible = value; }
    public static void Show() => Cursor.visible = true;
}
