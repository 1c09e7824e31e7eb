// Stand-in for the game's GameCamera (follows the local player at a zoom distance the wheel changes, or flies free) and DepthCamera.
using System.Runtime.CompilerServices;
using UnityEngine;

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public float m_minDistance = 1f, m_maxDistance = 6f, m_maxDistanceBoat = 6f, m_zoomSens = 10f, m_freeFlySpeed = 20f;
    private float m_distance = 4f;
    private bool m_freeFly;

    private void Awake()
    {
        instance = this;
        new Terminal.ConsoleCommand("freefly", "Free fly camera on or off.", args => m_freeFly = !m_freeFly);
    }

    public static bool InFreeFly() => instance != null && instance.m_freeFly;

    private void LateUpdate()
    {
        float dt = Time.unscaledDeltaTime;
        UpdateMouseCapture();
        if (m_freeFly) UpdateFreeFly(dt);
        else UpdateCamera(dt);
    }

    // The cursor is free while a menu or a text box is open, captured otherwise.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMouseCapture()
    {
        bool free = Menu.IsVisible() || TextInput.IsVisible() || Console.IsVisible() || Hud.IsPieceSelectionVisible();
        ZCursor.LockState = free ? CursorLockMode.None : CursorLockMode.Locked;
        ZCursor.Visible = free;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateFreeFly(float dt)
    {
        Vector3 move = Vector3.zero;
        if (ZInput.GetButton("Forward")) move += transform.forward;
        if (ZInput.GetButton("Backward")) move -= transform.forward;
        if (ZInput.GetButton("Right")) move += transform.right;
        if (ZInput.GetButton("Left")) move -= transform.right;
        transform.position += move * m_freeFlySpeed * dt;
    }

    // Behind the player's eye along the look direction; each wheel notch moves a tenth of the zoom sensitivity.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCamera(float dt)
    {
        Player p = Player.m_localPlayer;
        if (p == null) return;
        m_distance = Mathf.Clamp(m_distance - ZInput.GetMouseScrollWheel() * m_zoomSens * 0.1f, m_minDistance, m_maxDistance);
        Vector3 look = p.GetLookDir();
        transform.position = p.m_eye.position - look * m_distance;
        transform.rotation = Quaternion.LookRotation(look);
    }
}

public class DepthCamera : MonoBehaviour
{
    public Shader m_depthShader;
}
