// Stand-in for the game's combat types: hits, attacks, projectiles, area effects and the hit/hover/use/text interfaces.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// An attack works on a cloned Attack and lands one hit at m_attackHitTime, by raycast, sphere
/// overlap or projectile. Every path goes through HitData.Strike, which calls the struck object's
/// IDestructible.Damage. A projectile that hits can spawn an Aoe, which strikes everything in its
/// radius once.
/// </summary>
public interface Hoverable { string GetHoverText(); string GetHoverName(); }
public interface Interactable { bool Interact(Humanoid user, bool hold, bool alt); bool UseItem(Humanoid user, ItemDrop.ItemData item); }
public interface TextReceiver { string GetText(); void SetText(string text); }
public interface IDestructible { void Damage(HitData hit); DestructibleType GetDestructibleType(); }
public interface IPlaced { void OnPlaced(); }
public enum DestructibleType { None = 0, Default = 1, Tree = 2, Character = 4, Everything = 7 }

public class HitData
{
    [System.Serializable]
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;
    }
    public DamageTypes m_damage;
    public Vector3 m_point, m_dir;
    public float m_pushForce;
    public Character m_attacker;
    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public Character GetAttacker() => m_attacker;

    // Strikes whatever the collider belongs to, unless it is the attacker itself.
    internal static bool Strike(Collider c, Vector3 point, Vector3 dir, DamageTypes dmg, Character attacker, EffectList fx)
    {
        if (c == null || attacker != null && c.transform.IsChildOf(attacker.transform)) return false;
        IDestructible d = c.GetComponentInParent<IDestructible>();
        if (d == null) return false;
        d.Damage(new HitData { m_damage = dmg, m_point = point, m_dir = dir, m_attacker = attacker });
        fx?.Create(point, Quaternion.LookRotation(-dir), null, 1f, -1);
        return true;
    }
}

[System.Serializable]
public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile }
    public AttackType m_attackType;
    public string m_attackAnimation = "";
    public float m_attackRange = 2f, m_attackHeight = 1f, m_attackHitTime = 0.3f, m_attackDuration = 0.6f, m_projectileVel = 20f, m_attackAngle = 90f, m_attackRayWidth;
    public GameObject m_attackProjectile;
    public EffectList m_hitEffect = new EffectList(), m_startEffect = new EffectList();
    private Humanoid m_character;
    private ItemDrop.ItemData m_weapon;
    private float m_time;
    private bool m_done;

    public Attack Clone() => (Attack)MemberwiseClone();

    public bool Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        m_character = character; m_weapon = weapon; m_time = 0f; m_done = false;
        if (character.m_zanim != null && m_attackAnimation != "") character.m_zanim.SetTrigger(m_attackAnimation);
        m_startEffect?.Create(character.transform.position, character.transform.rotation, character.transform, 1f, -1);
        return true;
    }

    // Runs the attack over time: the hit lands at m_attackHitTime; false once the swing is over.
    public bool Update(float dt)
    {
        m_time += dt;
        if (!m_done && m_time >= m_attackHitTime)
        {
            m_done = true;
            if (m_attackType == AttackType.Area) DoAreaAttack();
            else if (m_attackType == AttackType.Projectile || m_attackType == AttackType.TriggerProjectile) FireProjectile();
            else DoMeleeAttack();
        }
        return m_time < m_attackDuration;
    }

    HitData.DamageTypes Damage() => m_weapon != null && m_weapon.m_shared != null ? m_weapon.m_shared.m_damages : default;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoMeleeAttack()
    {
        Vector3 from = m_character.transform.position + Vector3.up * m_attackHeight, dir = m_character.transform.forward;
        // The stub casts a single ray straight ahead and ignores m_attackAngle and
        // m_attackRayWidth; the game's melee attack sweeps several casts across the attack angle.
        if (Physics.Raycast(from, dir, out RaycastHit h, m_attackRange)) HitData.Strike(h.collider, h.point, dir, Damage(), m_character, m_hitEffect);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoAreaAttack()
    {
        Vector3 c = m_character.transform.position + m_character.transform.forward * (m_attackRange * 0.5f) + Vector3.up;
        HashSet<IDestructible> done = new HashSet<IDestructible>();
        foreach (Collider col in Physics.OverlapSphere(c, m_attackRange))
        {
            IDestructible d = col.GetComponentInParent<IDestructible>();
            if (d != null && done.Add(d)) HitData.Strike(col, col.bounds.center, m_character.transform.forward, Damage(), m_character, m_hitEffect);
        }
    }

    void FireProjectile()
    {
        if (m_attackProjectile == null) return;
        Vector3 dir = m_character.GetLookDir();
        GameObject go = Object.Instantiate(m_attackProjectile, m_character.m_eye.position + dir * 0.8f, Quaternion.LookRotation(dir));
        go.GetComponent<Projectile>()?.Setup(m_character, dir * m_projectileVel, new HitData { m_damage = Damage(), m_attacker = m_character });
    }
}

public class Projectile : MonoBehaviour
{
    public float m_ttl = 4f;
    public EffectList m_hitEffects = new EffectList();
    public GameObject m_spawnOnHit;
    private Character m_owner;
    private Vector3 m_vel;
    private HitData m_hitData;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, HitData hitData)
    {
        m_owner = owner; m_vel = velocity; m_hitData = hitData ?? new HitData();
    }

    void Update()
    {
        float dt = Time.deltaTime;
        m_ttl -= dt;
        Vector3 step = m_vel * dt;
        if (Physics.Raycast(transform.position, step.normalized, out RaycastHit h, step.magnitude)
            && (m_owner == null || !h.collider.transform.IsChildOf(m_owner.transform)))
        {
            HitData.Strike(h.collider, h.point, m_vel.normalized, m_hitData.m_damage, m_owner, m_hitEffects);
            if (m_spawnOnHit != null)
                Object.Instantiate(m_spawnOnHit, h.point, Quaternion.identity).GetComponent<Aoe>()?.Setup(m_owner, m_hitData);
            Character.Remove(gameObject);
            return;
        }
        transform.position += step;
        if (m_ttl <= 0f) Character.Remove(gameObject);
    }
}

public class Aoe : MonoBehaviour
{
    public float m_radius = 3f, m_ttl = 1f;
    public HitData.DamageTypes m_damage;
    public EffectList m_hitEffects = new EffectList();
    private Character m_owner;
    private bool m_hit;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, HitData hitData) { m_owner = owner; }

    void Update()
    {
        if (!m_hit)
        {
            m_hit = true;
            HashSet<IDestructible> done = new HashSet<IDestructible>();
            foreach (Collider col in Physics.OverlapSphere(transform.position, m_radius))
            {
                IDestructible d = col.GetComponentInParent<IDestructible>();
                if (d != null && done.Add(d)) HitData.Strike(col, col.bounds.center, Vector3.up, m_damage, m_owner, m_hitEffects);
            }
        }
        m_ttl -= Time.deltaTime;
        if (m_ttl <= 0f) Character.Remove(gameObject);
    }
}

public class StaticTarget : MonoBehaviour
{
    public bool m_primaryTarget, m_randomTarget = true;
    public Vector3 GetCenter() => transform.position + Vector3.up * 0.9f;
}
