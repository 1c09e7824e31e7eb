// Stand-in for the game's Player: the local player, its hammer placement (ghost, place, remove), hover and use, teleport and messages.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public long m_playerID;
    public string m_playerName = "";
    public float m_maxPlaceDistance = 5f, m_maxInteractDistance = 5f;
    public PieceTable m_buildPieces;
    private GameObject m_placementGhost, m_hovering, m_ghostFor;
    private HashSet<string> m_knownRecipes = new HashSet<string>();
    private bool m_godMode, m_ghostMode, m_teleporting;
    private float m_teleportTimer;
    private Vector3 m_teleportTarget;
    private Quaternion m_teleportRot;

    protected override void OnDestroy() { base.OnDestroy(); if (m_localPlayer == this) m_localPlayer = null; }

    public override bool IsPlayer() => true;
    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
    public HashSet<string> GetKnownRecipes() => m_knownRecipes;
    public bool InGodMode() => m_godMode;
    public void SetGodMode(bool on) => m_godMode = on;
    public bool InGhostMode() => m_ghostMode;
    public void SetGhostMode(bool on) => m_ghostMode = on;
    public PieceTable GetBuildTool() => m_buildPieces;
    public bool InPlaceMode() => m_buildPieces != null;
    public GameObject GetHoverObject() => m_hovering;
    public GameObject GetPlacementGhost() => m_placementGhost;

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this != m_localPlayer) return;
        if (MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
        else System.Console.WriteLine("[message] " + msg);
    }

    public override void Damage(HitData hit) { if (!m_godMode) base.Damage(hit); }

    // The controls of this frame: the move keys turn with the look direction.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        Vector3 flat = new Vector3(m_lookDir.x, 0f, m_lookDir.z);
        m_moveDir = flat.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(flat) * movedir : movedir;
        m_run = run;
        if (jump) Jump();
    }

    public override bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (!base.EquipItem(item, triggerEquipEffects)) return false;
        if (item == m_rightItem && item.m_shared.m_buildPieces != null) { m_buildPieces = item.m_shared.m_buildPieces; UpdateAvailablePiecesList(); }
        return true;
    }

    public override void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item != null && item == m_rightItem && m_buildPieces != null) { m_buildPieces = null; SetupPlacementGhost(); }
        base.UnequipItem(item, triggerEquipEffects);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() => !Console.IsVisible() && !TextInput.IsVisible() && (Chat.instance == null || !Chat.instance.HasFocus()) && !m_teleporting;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Update()
    {
        UpdateTeleport(Time.deltaTime);
        base.Update();
        if (this != m_localPlayer) return;
        bool take = TakeInput();
        UpdateHover();
        if (InPlaceMode())
        {
            if (m_ghostFor != m_buildPieces.GetSelectedPrefab()) SetupPlacementGhost();
            UpdatePlacementGhost(false);
            if (take && ZInput.GetButtonDown("Remove")) RemovePiece();
        }
        else if (m_placementGhost != null) SetupPlacementGhost();
        for (int i = 1; i <= 8; i++) if (take && ZInput.GetButtonDown("Hotbar" + i)) UseHotbarItem(i);
        if (take && m_hovering != null && ZInput.GetButtonDown("Use"))
            m_hovering.GetComponentInParent<Interactable>()?.Interact(this, false, false);
    }

    // The hotbar's slot (1-8): the item there is taken in hand, or put away when it already is.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseHotbarItem(int index)
    {
        List<ItemDrop.ItemData> all = m_inventory.GetAllItems();
        if (index < 1 || index > all.Count) return;
        if (IsItemEquiped(all[index - 1])) UnequipItem(all[index - 1]); else EquipItem(all[index - 1]);
    }

    // The emote wheel's (or chat's) choice: the body plays "emote_<name>", once or until it moves.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartEmote(string emote, bool oneshot = true)
    {
        if (oneshot) m_zanim?.SetTrigger("emote_" + emote); else m_zanim?.SetBool("emote_" + emote, true);
    }

    // What the eye looks at (the ghost's colliders are off; the body around the eye is not hit).
    public bool Aim(float range, out RaycastHit hit) => Physics.Raycast(m_eye.position, m_lookDir, out hit, range);

    private void UpdateHover()
    {
        m_hovering = Aim(m_maxInteractDistance, out RaycastHit h) && h.collider.GetComponentInParent<Hoverable>() != null ? h.collider.gameObject : null;
    }

    // The build menu's list of pieces this player knows (the game runs it when the menu opens).
    public void UpdateAvailablePiecesList()
    {
        if (m_buildPieces != null) m_buildPieces.UpdateAvailable(m_knownRecipes, this);
    }

    // The ghost of the selected piece: a copy with no network identity and no colliders.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupPlacementGhost()
    {
        if (m_placementGhost != null) Destroy(m_placementGhost);
        m_placementGhost = null;
        m_ghostFor = m_buildPieces != null ? m_buildPieces.GetSelectedPrefab() : null;
        if (m_ghostFor == null) return;
        ZNetView.m_forceDisableInit = true;
        try { m_placementGhost = Instantiate(m_ghostFor); }
        finally { ZNetView.m_forceDisableInit = false; }
        m_placementGhost.name = m_ghostFor.name;
        foreach (Collider c in m_placementGhost.GetComponentsInChildren<Collider>(true)) c.enabled = false;
    }

    // Puts the ghost where the player aims, on what the aim hits or on the ground ahead.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacementGhost(bool flashGuardStone)
    {
        if (m_placementGhost == null) return;
        Vector3 flat = new Vector3(m_lookDir.x, 0f, m_lookDir.z).normalized;
        m_placementGhost.transform.position = Aim(m_maxPlaceDistance, out RaycastHit h) ? h.point
            : transform.position + flat * 3f;
        m_placementGhost.transform.rotation = flat.sqrMagnitude > 0f ? Quaternion.LookRotation(flat) : Quaternion.identity;
    }

    // Builds the piece the way the game does: instantiated, owned by the player, placed and announced with its effect.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PlacePiece(Piece piece, Vector3 pos, Quaternion rot)
    {
        GameObject go = Instantiate(piece.gameObject, pos, rot);
        Piece p = go.GetComponent<Piece>();
        p.SetCreator(GetPlayerID());
        go.GetComponent<WearNTear>()?.OnPlaced();
        foreach (IPlaced i in go.GetComponents<IPlaced>()) i.OnPlaced();
        p.m_placeEffect?.Create(pos, rot, go.transform, 1f, -1);
        m_zanim?.SetTrigger("placepiece");
        return true;
    }

    // The hammer's remove: the piece aimed at, if this player may remove it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemovePiece()
    {
        if (!Aim(50f, out RaycastHit h) || Vector3.Distance(h.point, m_eye.position) > 8f) return false;
        Piece piece = h.collider.GetComponentInParent<Piece>();
        if (piece == null || !piece.IsPlacedByPlayer()) return false;
        WearNTear w = piece.GetComponent<WearNTear>();
        if (w != null) w.Remove();
        else { piece.m_destroyEffect?.Create(piece.transform.position, piece.transform.rotation, null, 1f, -1); Remove(piece.gameObject); }
        return true;
    }

    public bool IsTeleporting() => m_teleporting;

    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (m_teleporting) return false;
        m_teleporting = true; m_teleportTimer = 0f; m_teleportTarget = pos; m_teleportRot = rot;
        return true;
    }

    // A teleport takes two seconds, then the player stands at the target.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateTeleport(float dt)
    {
        if (!m_teleporting) return;
        m_teleportTimer += dt;
        if (m_teleportTimer < 2f) return;
        transform.position = m_teleportTarget;
        transform.rotation = m_teleportRot;
        if (m_body != null) m_body.position = m_teleportTarget;
        m_teleporting = false;
    }
}
