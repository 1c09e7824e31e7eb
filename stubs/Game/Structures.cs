// Stand-in for the game's piece behaviours: wear and tear, doors, signs, fireplaces and wards, their state kept in the ZDO.
using UnityEngine;

public class WearNTear : MonoBehaviour, IDestructible
{
    public GameObject m_new, m_worn, m_broken, m_wet;
    public MeshRenderer m_snow, m_snowWorn, m_snowBroken;
    public float m_health = 100f;
    public EffectList m_hitEffect = new EffectList(), m_destroyedEffect = new EffectList();
    public ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_nview.Register<float>("RPC_HealthChanged", (sender, hp) => UpdateVisual());
        UpdateVisual();
    }

    bool Valid => m_nview != null && m_nview.IsValid();
    public float GetHealth() => Valid ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health;
    public float GetHealthPercentage() => Mathf.Clamp01(GetHealth() / m_health);
    public DestructibleType GetDestructibleType() => DestructibleType.Default;

    public void OnPlaced()
    {
        if (Valid) m_nview.GetZDO().Set(ZDOVars.s_health, m_health);
        UpdateVisual();
    }

    public void Damage(HitData hit)
    {
        if (!Valid) return;
        // Health falls by the full total damage at once, with no damage modifiers and no check of
        // who owns the object. The game's WearNTear sends the hit by RPC to the owner, which
        // applies the piece's resistances first.
        float hp = GetHealth() - hit.GetTotalDamage();
        m_nview.GetZDO().Set(ZDOVars.s_health, hp);
        m_hitEffect?.Create(hit.m_point, Quaternion.identity, transform, 1f, -1);
        if (hp <= 0f) Destroy();
        else UpdateVisual();
    }

    public void Destroy() => Remove();

    public void Remove()
    {
        m_destroyedEffect?.Create(transform.position, transform.rotation, null, 1f, -1);
        Character.Remove(gameObject);
    }

    // Shows the model of the current wear: new above 75 %, worn above 25 %, else broken.
    void UpdateVisual()
    {
        float pct = GetHealthPercentage();
        GameObject o = pct > 0.75f ? m_new : pct > 0.25f ? m_worn : m_broken;
        if (o == null) o = m_new;
        foreach (GameObject g in new[] { m_new, m_worn, m_broken }) if (g != null) g.SetActive(g == o);
    }
}

public class Door : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "door";
    public GameObject m_openEnable;
    public EffectList m_openEffects = new EffectList(), m_closeEffects = new EffectList();
    public bool m_invertedOpenClosedText;
    public float m_hoverOffset;
    public ZNetView m_nview;
    private Animator m_animator;

    void Awake() { m_nview = GetComponent<ZNetView>(); m_animator = GetComponentInChildren<Animator>(true); }

    public int GetState() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt("state") : 0;

    void Update()
    {
        int s = GetState();
        if (m_animator != null) m_animator.SetInteger("state", s);
        if (m_openEnable != null) m_openEnable.SetActive(s != 0);
    }

    // Opens away from the user, or closes.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Any caller flips the state at once here. Unlike the game's Door, no key item is checked,
        // and the new state is written straight into the ZDO instead of going to the owner by RPC.
        if (hold || m_nview == null || !m_nview.IsValid()) return false;
        bool front = user != null && Vector3.Dot(transform.forward, user.transform.position - transform.position) < 0f;
        int s = GetState() != 0 ? 0 : front ? 1 : -1;
        m_nview.GetZDO().Set("state", s);
        (s != 0 ? m_openEffects : m_closeEffects)?.Create(transform.position, transform.rotation, null, 1f, -1);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public string GetHoverName() => m_name;
    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] "
        + ((GetState() != 0) != m_invertedOpenClosedText ? "$piece_door_close" : "$piece_door_open"));
}

public class Sign : MonoBehaviour, Hoverable, TextReceiver
{
    public TMPro.TMP_Text m_textWidget;
    public string m_name = "sign", m_defaultText = "";
    public ZNetView m_nview;

    void Awake() { m_nview = GetComponent<ZNetView>(); UpdateText(); }

    public string GetText() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString("text", m_defaultText) : m_defaultText;

    public void SetText(string text)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("text", text);
        UpdateText();
    }

    void UpdateText() { if (m_textWidget != null) m_textWidget.text = GetText(); }

    public string GetHoverName() => m_name;
    public string GetHoverText() => Localization.instance.Localize(m_name + "\n\"" + GetText() + "\"");
}

// A fire burns while it has fuel; the fuel goes down with time.
public class Fireplace : MonoBehaviour
{
    public string m_name = "fire";
    public GameObject m_enabledObject, m_enabledObjectLow, m_enabledObjectHigh;
    public float m_startFuel = 3f, m_secPerFuel = 3000f;
    public ZNetView m_nview;

    void Awake() => m_nview = GetComponent<ZNetView>();

    public float GetFuel() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat("fuel", m_startFuel) : 0f;

    void Update()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        float f = Mathf.Max(0f, GetFuel() - Time.deltaTime / m_secPerFuel);
        m_nview.GetZDO().Set("fuel", f);
        if (m_enabledObject != null) m_enabledObject.SetActive(f > 0f);
        if (m_enabledObjectHigh != null) m_enabledObjectHigh.SetActive(f > 0f);
    }
}

public class PrivateArea : MonoBehaviour
{
    public string m_name = "ward";
    public void Setup(string name)
    {
        ZNetView nv = GetComponent<ZNetView>();
        if (nv != null && nv.IsValid()) nv.GetZDO().Set("creatorName", name);
    }
}
