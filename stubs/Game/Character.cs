// Stand-in for the game's Character and Humanoid: a body that moves, looks, takes hits, dies, holds items and attacks.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Keeps every live Character in a static list and moves it each frame by its move direction, speed
/// and a simple fall. Hits come in through Damage and can end in OnDeath and removal. Humanoid adds
/// an Inventory and right and left equipped items, and starts attacks from the current weapon.
/// PlayerController turns the local player's keys into controls each physics step.
/// </summary>
public class Character : MonoBehaviour, IDestructible, Hoverable
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger, PlayerSpawned, TrainingDummy }
    public static readonly List<Character> s_characters = new List<Character>();
    public string m_name = "", m_group = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss, m_flying, m_tamed;
    public float m_walkSpeed = 1.6f, m_speed = 4f, m_runSpeed = 7f, m_flySlowSpeed = 5f, m_flyFastSpeed = 12f, m_jumpForce = 8f, m_health = 10f;
    public Transform m_eye;
    public EffectList m_hitEffects = new EffectList(), m_deathEffects = new EffectList();
    public Action<float, Character> m_onDamaged;
    public Action m_onDeath;
    public ZNetView m_nview;
    public Rigidbody m_body;
    public Animator m_animator;
    public ZSyncAnimation m_zanim;
    public BaseAI m_baseAI;
    protected Vector3 m_moveDir, m_lookDir = Vector3.forward;
    protected bool m_run, m_walk;
    protected int m_level = 1;
    private float m_hp = -1f, m_vy, m_groundY;
    private bool m_air, m_dead;

    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_animator = GetComponentInChildren<Animator>(true);
        m_zanim = GetComponent<ZSyncAnimation>();
        m_baseAI = GetComponent<BaseAI>();
        if (m_eye == null) m_eye = transform.Find("EyePos") ?? transform;
        m_lookDir = transform.forward;
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    public static List<Character> GetAllCharacters() => s_characters;

    // Destroys a networked object through the scene (which drops its ZDO), any other directly.
    internal static void Remove(GameObject go)
    {
        if (ZNetScene.instance != null && go.GetComponent<ZNetView>() != null) ZNetScene.instance.Destroy(go);
        else Destroy(go);
    }

    // Moves the body by its move direction and speed, hops while in the air, and feeds the animator.
    protected virtual void Update()
    {
        if (m_dead) return;
        float dt = Time.deltaTime;
        float speed = m_flying ? (m_run ? m_flyFastSpeed : m_flySlowSpeed) : (m_run ? m_runSpeed : m_walk ? m_walkSpeed : m_speed);
        Vector3 v = m_moveDir * speed;
        if (!m_flying) v.y = 0f;
        Vector3 p = transform.position + v * dt;
        // A body under gravity with nothing solid under it falls (the flat ground is at 0).
        if (!m_air && !m_flying && p.y > 0.01f && m_body != null && m_body.useGravity && ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(p, out float gy) && gy < p.y - 0.01f) { m_air = true; m_vy = 0f; m_groundY = gy; }
        if (m_air)
        {
            m_vy -= 20f * dt;
            p.y += m_vy * dt;
            if (p.y <= m_groundY) { p.y = m_groundY; m_air = false; }
        }
        // The stub sets the transform and body position itself and uses its own fixed fall
        // acceleration of 20; the game's Character drives its Rigidbody and leaves falling to
        // physics.
        transform.position = p;
        if (m_body != null) m_body.position = p;
        Vector3 face = new Vector3(m_lookDir.x, 0f, m_lookDir.z);
        if (face.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(face);
        if (m_zanim != null)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * v;
            m_zanim.SetFloat("forward_speed", local.z);
            m_zanim.SetFloat("sideway_speed", local.x);
            m_zanim.SetBool("onGround", !m_air && !m_flying);
        }
    }

    public virtual bool IsPlayer() => false;
    public bool IsTamed() => m_tamed;
    public virtual bool InAttack() => false;
    public bool IsFlying() => m_flying;
    public void TakeOff() { m_flying = true; m_zanim?.SetBool("flying", true); }
    public void Land() { m_flying = false; m_zanim?.SetBool("flying", false); }
    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;
    public void SetRun(bool run) => m_run = run;
    public void SetWalk(bool walk) => m_walk = walk;
    public void SetLookDir(Vector3 dir, float transitionTime = 0f) { if (dir.sqrMagnitude > 0.0001f) m_lookDir = dir.normalized; }
    public Vector3 GetLookDir() => m_lookDir;
    public void Jump(bool force = false)
    {
        if (m_air || m_flying) return;
        m_air = true; m_vy = m_jumpForce; m_groundY = transform.position.y;
        m_zanim?.SetTrigger("jump");
    }
    public int GetLevel() => m_level;
    public void SetLevel(int level)
    {
        m_level = level;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("level", level);
        SetHealth(GetMaxHealth());
    }
    public float GetMaxHealth() => m_health * m_level;
    public float GetHealth() => m_hp < 0f ? GetMaxHealth() : m_hp;
    public void SetHealth(float hp) => m_hp = Mathf.Max(0f, hp);
    public bool IsDead() => m_dead;
    public float GetHeight() { CapsuleCollider c = GetComponent<CapsuleCollider>(); return c != null ? c.height * transform.lossyScale.y : 1.8f; }
    public Vector3 GetCenterPoint() => transform.position + Vector3.up * GetHeight() * 0.5f;
    public DestructibleType GetDestructibleType() => DestructibleType.Character;
    public virtual string GetHoverText() => Localization.instance.Localize(m_name);
    public virtual string GetHoverName() => Localization.instance.Localize(m_name);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public virtual void Damage(HitData hit)
    {
        if (m_dead) return;
        float d = hit.GetTotalDamage();
        // The stub subtracts the raw damage total locally and at once. The game's Character sends
        // the hit to the object's owner over the network and first applies the character's damage
        // modifiers.
        SetHealth(GetHealth() - d);
        m_hitEffects?.Create(hit.m_point, Quaternion.identity, transform, 1f, -1);
        m_zanim?.SetTrigger("stagger");
        m_onDamaged?.Invoke(d, hit.GetAttacker());
        if (GetHealth() <= 0f) OnDeath();
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    protected virtual void OnDeath()
    {
        m_dead = true;
        m_deathEffects?.Create(transform.position, transform.rotation, null, 1f, -1);
        m_onDeath?.Invoke();
        Remove(gameObject);
    }
}

public class Humanoid : Character
{
    [Serializable] public class ItemSet { public string m_name = ""; public GameObject[] m_items = new GameObject[0]; }
    [Serializable] public class RandomItem { public GameObject m_prefab; public float m_chance = 0.5f; }
    public GameObject[] m_defaultItems = new GameObject[0], m_randomWeapon = new GameObject[0];
    public ItemSet[] m_randomSets = new ItemSet[0];
    public RandomItem[] m_randomItems = new RandomItem[0];
    public ItemDrop m_unarmedWeapon;
    public VisEquipment m_visEquipment;
    protected Inventory m_inventory;
    protected ItemDrop.ItemData m_rightItem, m_leftItem;
    protected Attack m_currentAttack;

    public ItemDrop.ItemData RightItem => m_rightItem;
    public ItemDrop.ItemData LeftItem => m_leftItem;

    protected override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>();
        m_inventory = new Inventory();
        foreach (GameObject g in m_defaultItems) if (g != null) PickupPrefab(g, 0, true);
    }

    protected override void Update()
    {
        base.Update();
        if (m_currentAttack != null && !m_currentAttack.Update(Time.deltaTime)) m_currentAttack = null;
    }

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetRightItem() => m_rightItem;
    public ItemDrop.ItemData GetLeftItem() => m_leftItem;
    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null && m_rightItem.IsWeapon()) return m_rightItem;
        if (m_leftItem != null && m_leftItem.IsWeapon()) return m_leftItem;
        return m_unarmedWeapon != null ? m_unarmedWeapon.m_itemData : null;
    }
    public override bool InAttack() => m_currentAttack != null;
    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && (item == m_rightItem || item == m_leftItem);

    public ItemDrop.ItemData PickupPrefab(GameObject prefab, int stackSize = 0, bool autoequip = true)
    {
        if (prefab == null || !m_inventory.AddItem(prefab, Mathf.Max(1, stackSize))) return null;
        List<ItemDrop.ItemData> all = m_inventory.GetAllItems();
        ItemDrop.ItemData item = all[all.Count - 1];
        if (autoequip && item.IsWeapon()) EquipItem(item);
        return item;
    }

    public virtual bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || IsItemEquiped(item)) return false;
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
        {
            UnequipItem(m_leftItem, false);
            m_leftItem = item;
        }
        else
        {
            UnequipItem(m_rightItem, false);
            m_rightItem = item;
            m_visEquipment?.SetRightItem(item.m_dropPrefab);
        }
        item.m_equipped = true;
        return true;
    }

    public virtual void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (item == m_rightItem) { m_rightItem = null; m_visEquipment?.SetRightItem(null); }
        if (item == m_leftItem) m_leftItem = null;
        item.m_equipped = false;
    }

    // Starts the current weapon's attack; the hit lands a moment later (Attack.Update).
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (InAttack() || IsDead()) return false;
        ItemDrop.ItemData w = GetCurrentWeapon();
        Attack a = w == null ? null : secondaryAttack ? w.m_shared.m_secondaryAttack : w.m_shared.m_attack;
        if (a == null) return false;
        m_currentAttack = a.Clone();
        return m_currentAttack.Start(this, w);
    }
}

// Stand-in for the game's PlayerController: the local player's movement keys, read each frame.
public class PlayerController : MonoBehaviour
{
    private Player m_character;
    void Awake() => m_character = GetComponent<Player>();

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool TakeInput() => !Console.IsVisible() && !TextInput.IsVisible() && (Chat.instance == null || !Chat.instance.HasFocus());

    void FixedUpdate()
    {
        if (m_character == null || m_character != Player.m_localPlayer) return;
        bool take = TakeInput() && m_character.TakeInput();
        Vector3 dir = Vector3.zero;
        if (take)
        {
            if (ZInput.GetButton("Forward")) dir.z += 1f;
            if (ZInput.GetButton("Backward")) dir.z -= 1f;
            if (ZInput.GetButton("Left")) dir.x -= 1f;
            if (ZInput.GetButton("Right")) dir.x += 1f;
        }
        bool jump = take && ZInput.GetButtonDown("Jump"), run = take && ZInput.GetButton("Run");
        // Only the move keys, jump and run are read, and every other control is passed as false.
        // The game's PlayerController also reads attack, block and crouch input.
        m_character.SetControls(dir, false, false, false, false, false, false, jump, false, run, false, false);
    }
}
