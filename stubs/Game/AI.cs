// Stand-in for the game's creature AI: BaseAI (sight, alert, enemies), MonsterAI (sleep, targets, chase) and AnimalAI.
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    public float m_viewRange = 20f;
    public bool m_randomFly;
    public EffectList m_idleSound = new EffectList(), m_alertedEffects = new EffectList();
    public Character m_character;
    public ZNetView m_nview;
    protected bool m_alerted;

    protected virtual void Awake() { m_character = GetComponent<Character>(); m_nview = GetComponent<ZNetView>(); }

    void Update()
    {
        // This stub runs the AI on every computer where the object's network view is valid, with
        // no check of who owns it. In the game, a creature's AI steers it only on the computer
        // that owns its network object.
        if (m_character == null || m_character.IsDead() || m_nview == null || !m_nview.IsValid()) return;
        UpdateAI(Time.deltaTime);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    protected virtual void UpdateAI(float dt) { if (m_randomFly && !m_character.IsFlying()) m_character.TakeOff(); }

    public void SetAlerted(bool alert)
    {
        if (alert && !m_alerted) m_alertedEffects?.Create(transform.position, transform.rotation, null, 1f, -1);
        m_alerted = alert;
    }
    public bool IsAlerted() => m_alerted;

    public bool CanSeeTarget(Character target) => target != null && CanSee(target.transform, target.GetCenterPoint());
    public bool CanSeeTarget(StaticTarget target) => target != null && CanSee(target.transform, target.GetCenter());

    // Within view range and nothing else in the way.
    bool CanSee(Transform target, Vector3 at)
    {
        Vector3 eye = m_character.m_eye.position, d = at - eye;
        if (d.magnitude > m_viewRange) return false;
        return !Physics.Raycast(eye, d.normalized, out RaycastHit h, d.magnitude) || h.collider.transform.IsChildOf(target) || h.collider.transform.IsChildOf(transform);
    }

    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b || a.m_faction == b.m_faction) return false;
        if (a.m_faction == Character.Faction.AnimalsVeg || b.m_faction == Character.Faction.AnimalsVeg) return false;
        if (a.IsPlayer() && b.IsTamed() || b.IsPlayer() && a.IsTamed()) return false;
        return true;
    }

    protected void MoveTowards(Vector3 p, bool run)
    {
        Vector3 d = p - transform.position;
        if (!m_character.IsFlying()) d.y = 0f;
        m_character.SetMoveDir(d.normalized);
        m_character.SetRun(run);
        m_character.SetLookDir(d);
    }
}

public class MonsterAI : BaseAI
{
    public bool m_sleeping;
    public float m_wakeupRange = 5f, m_stopDistance = 2.5f;
    public EffectList m_wakeupEffects = new EffectList(), m_sleepEffects = new EffectList();
    public Character m_targetCreature;
    public StaticTarget m_targetStatic;
    private bool m_chasing;

    public bool IsSleeping() => m_sleeping;

    private void Wakeup()
    {
        if (!m_sleeping) return;
        m_sleeping = false;
        m_wakeupEffects?.Create(transform.position, transform.rotation, null, 1f, -1);
        m_character.m_zanim?.SetBool("sleeping", false);
    }

    // Keeps a target it can still see, else takes the nearest enemy in sight (a player in ghost mode is not seen).
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void UpdateTarget(float dt)
    {
        if (m_targetCreature != null && (m_targetCreature.IsDead() || !CanSeeTarget(m_targetCreature))) m_targetCreature = null;
        if (m_targetStatic != null && !CanSeeTarget(m_targetStatic)) m_targetStatic = null;
        if (m_targetCreature != null || m_targetStatic != null) return;
        float best = float.MaxValue;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (!IsEnemy(m_character, c) || c.IsDead() || c is Player p && p.InGhostMode() || !CanSeeTarget(c)) continue;
            float d = Vector3.Distance(c.transform.position, transform.position);
            if (d < best) { best = d; m_targetCreature = c; }
        }
        if (m_targetCreature != null) SetAlerted(true);
    }

    // Sleeps until an enemy comes near; awake, it goes up to its target and stops there.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    protected override void UpdateAI(float dt)
    {
        base.UpdateAI(dt);
        if (m_sleeping)
        {
            foreach (Character c in Character.GetAllCharacters())
                if (IsEnemy(m_character, c) && Vector3.Distance(c.transform.position, transform.position) < m_wakeupRange) { Wakeup(); break; }
            return;
        }
        UpdateTarget(dt);
        Transform t = m_targetCreature != null ? m_targetCreature.transform : m_targetStatic != null ? m_targetStatic.transform : null;
        if (t != null && Vector3.Distance(t.position, transform.position) > m_stopDistance)
        {
            MoveTowards(t.position, true);
            m_chasing = true;
        }
        else if (m_chasing)
        {
            m_character.SetMoveDir(Vector3.zero);
            m_chasing = false;
        }
    }
}

public class AnimalAI : BaseAI { }
