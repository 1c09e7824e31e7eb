using UnityEngine;

namespace Quariza.ContentTools;

// A door on a display copy. The open state is per-instance and never sent, so nobody else's
// copy is affected.
internal sealed class RecDoor : MonoBehaviour, Hoverable, Interactable
{
    public string Name;
    public Animator Anim;
    public GameObject OpenEnable;
    public EffectList OpenFx, CloseFx;
    public bool Inverted;
    public float HoverOffset;

    /// <summary>
    /// 0 is closed; 1 and -1 open away from whichever side the user stood on.
    /// </summary>
    private int _state;

    public string GetHoverText()
    {
        // Inverted swaps which label the open and closed states show.
        string verb = _state != 0 ? (Inverted ? "$piece_door_open" : "$piece_door_close") : (Inverted ? "$piece_door_close" : "$piece_door_open");
        return Localization.instance.Localize(Name + "\n[<color=yellow><b>$KEY_Use</b></color>] " + verb);
    }

    public string GetHoverName()
    {
        return Name;
    }

    public float GetHoverOffset()
    {
        return HoverOffset;
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold)
        {
            return false;
        }
        // A negative dot product means the user is behind the door's forward axis; with no user
        // the door opens as -1.
        bool behind = user != null && Vector3.Dot(transform.forward, (user.transform.position - transform.position).normalized) < 0f;
        _state = _state != 0 ? 0 : (behind ? 1 : -1);
        if (Anim != null)
        {
            Anim.SetInteger("state", _state);
        }
        if (OpenEnable != null)
        {
            OpenEnable.SetActive(_state != 0);
        }
        // The effect prefabs may carry ZNetViews that must not initialise on this unregistered
        // copy; m_forceDisableInit keeps them inert while they are created.
        ZNetView.m_forceDisableInit = true;
        try
        {
            EffectList fx = _state != 0 ? OpenFx : CloseFx;
            if (fx != null)
            {
                fx.Create(transform.position, transform.rotation, null, 1f, -1);
            }
        }
        catch
        {
        }
        finally
        {
            // Reset in finally so a failing effect cannot leave network initialisation disabled
            // for the whole game.
            ZNetView.m_forceDisableInit = false;
        }
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }
}
