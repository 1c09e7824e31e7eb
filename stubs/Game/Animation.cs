// Stand-in for the game's ZSyncAnimation (animator parameters set through the network object) and VisEquipment (what the hands show).
using UnityEngine;

public class ZSyncAnimation : MonoBehaviour
{
    private Animator m_animator;
    void Awake() => m_animator = GetComponentInChildren<Animator>(true);
    public void SetTrigger(string name) { if (m_animator != null) m_animator.SetTrigger(name); }
    public void SetBool(string name, bool value) { if (m_animator != null) m_animator.SetBool(name, value); }
    public void SetFloat(string name, float value) { if (m_animator != null) m_animator.SetFloat(name, value); }
    public void SetInt(string name, int value) { if (m_animator != null) m_animator.SetInteger(name, value); }
}

public class VisEquipment : MonoBehaviour
{
    public Transform m_rightHand, m_leftHand;
    private GameObject m_rightItemInstance;

    // Shows the item's "attach" model in the right hand.
    public void SetRightItem(GameObject itemPrefab)
    {
        if (m_rightItemInstance != null) Destroy(m_rightItemInstance);
        m_rightItemInstance = null;
        Transform attach = itemPrefab != null ? itemPrefab.transform.Find("attach") : null;
        if (attach != null && m_rightHand != null) m_rightItemInstance = Instantiate(attach.gameObject, m_rightHand, false);
    }
}
