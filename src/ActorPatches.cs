using HarmonyLib;
using UnityEngine;

namespace Quariza.ContentTools;

/// <summary>
/// The Paid Actor's hooks into the game: the creature you are stays in the world, out of its own
/// AI's hands and unhurt in god mode; its death brings you back; the emote wheel moves it; what it
/// leaves behind is tracked; and your hidden character ignores the keys while a form is on.
/// </summary>
internal static class ActorPatches
{
    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Destroy)), HarmonyPrefix]
    private static bool Destroy(GameObject go)
    {
        if (!Actor.Protected(go)) return true;
        Actor.NoteBlocked("ZNetScene.Destroy");
        return false;
    }

    [HarmonyPatch(typeof(Character), nameof(Character.Damage)), HarmonyPrefix]
    private static bool Damage(Character __instance)
    {
        return !Actor.God || __instance != Actor.Mob;
    }

    // The game's death is skipped for your creature (no drops, no removal the guard would stop):
    // you come back with the poof instead.
    [HarmonyPatch(typeof(Character), "OnDeath"), HarmonyPrefix]
    private static bool OnDeath(Character __instance)
    {
        if (__instance != Actor.Mob) return true;
        Actor.OnMobDied();
        return false;
    }

    // A puppet's AI does not steer it; MonsterAI's own UpdateAI runs instead of the base one.
    [HarmonyPatch(typeof(BaseAI), "UpdateAI"), HarmonyPrefix]
    private static bool BaseThink(BaseAI __instance, ZNetView ___m_nview)
    {
        return !Actor.IsPuppet(__instance, ___m_nview);
    }

    [HarmonyPatch(typeof(MonsterAI), "UpdateAI"), HarmonyPrefix]
    private static bool MonsterThink(MonsterAI __instance, ZNetView ___m_nview)
    {
        return !Actor.IsPuppet(__instance, ___m_nview);
    }

    // With Emotes For Creatures on, the emote wheel plays on the form instead of your hidden character.
    [HarmonyPatch(typeof(Player), nameof(Player.StartEmote)), HarmonyPrefix]
    private static bool StartEmote(Player __instance, string emote, bool oneshot)
    {
        return __instance != Player.m_localPlayer || !Plugin.ActorEmotes.Value || !Actor.Emote(emote, oneshot);
    }

    // Only objects made here (not loaded or received) can be the creature's leftovers.
    [HarmonyPatch(typeof(ZNetView), "Awake"), HarmonyPrefix]
    private static void ViewAwake(ZNetView __instance)
    {
        if (ZNetView.m_initZDO == null && !ZNetView.m_forceDisableInit) Cleanup.Track(__instance);
    }

    // While a form is on, your own character does not move, jump or attack on the keys it uses.
    [HarmonyPatch(typeof(Player), nameof(Player.SetControls)), HarmonyPrefix]
    private static void Controls(Player __instance, ref Vector3 movedir, ref bool attack, ref bool attackHold,
        ref bool secondaryAttack, ref bool secondaryAttackHold, ref bool block, ref bool blockHold, ref bool jump,
        ref bool crouch, ref bool run, ref bool autoRun, ref bool dodge)
    {
        if (!Actor.Active || __instance != Player.m_localPlayer) return;
        movedir = Vector3.zero;
        attack = attackHold = secondaryAttack = secondaryAttackHold = block = blockHold = false;
        jump = crouch = run = autoRun = dodge = false;
    }

    // nor does it take hotbar items in hand on the number keys
    [HarmonyPatch(typeof(Player), nameof(Player.UseHotbarItem)), HarmonyPrefix]
    private static bool Hotbar()
    {
        return !Actor.Active;
    }
}
