using System.Collections.Generic;
using UnityEngine;

namespace Quariza.ContentTools;

/// <summary>
/// Invisible Player Character: your character's renderers are off on this computer only, so none
/// of your cameras draw it. Its animators keep animating, so a recording takes the body as it is.
/// While a Paid Actor form is on, the form's own hiding is left alone.
/// </summary>
internal static class PlayerInvisible
{
    private static readonly List<Renderer> Hidden = new List<Renderer>();
    private static readonly Dictionary<Animator, AnimatorCullingMode> Culling = new Dictionary<Animator, AnimatorCullingMode>();

    internal static void Tick()
    {
        if (Actor.Active) return;
        Player p = Player.m_localPlayer;
        if (p == null || !Plugin.Enabled.Value || !Plugin.InvisiblePlayer.Value)
        {
            foreach (Renderer r in Hidden) if (r != null) r.enabled = true;
            foreach (KeyValuePair<Animator, AnimatorCullingMode> a in Culling) if (a.Key != null) a.Key.cullingMode = a.Value;
            Hidden.Clear();
            Culling.Clear();
            return;
        }
        // Parts that come on later (gear put on) are caught on the next frame.
        foreach (Renderer r in p.GetComponentsInChildren<Renderer>(true))
            if (r.enabled) { r.enabled = false; Hidden.Add(r); }
        foreach (Animator a in p.GetComponentsInChildren<Animator>(true))
            if (!Culling.ContainsKey(a)) { Culling[a] = a.cullingMode; a.cullingMode = AnimatorCullingMode.AlwaysAnimate; }
    }
}
