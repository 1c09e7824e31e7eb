using HarmonyLib;
using UnityEngine;

namespace Quariza.ContentTools
{
    /// <summary>
    /// Hooks that feed a live recording: effects created in the world, and pieces whose
    /// creator is set to the local player.
    /// </summary>
    internal static class RecordPatches
    {
        [HarmonyPatch(typeof(EffectList), "Create")]
        [HarmonyPostfix]
        private static void Create(EffectList __instance, Vector3 basePos, Transform baseParent, GameObject[] __result)
        {
            // Effects are passed on only while recording. The spawned objects are the method's
            // result, so this must run as a postfix.
            if (Recorder.Recording) Recorder.OnEffects(__instance, basePos, baseParent, __result);
        }

        [HarmonyPatch(typeof(Piece), "SetCreator")]
        [HarmonyPostfix]
        private static void SetCreator(Piece __instance, long uid)
        {
            if (!Recorder.Recording) return;
            Player lp = Player.m_localPlayer;
            // Only pieces whose creator is set to the local player's id are recorded. Pieces made
            // real through SetCreator during recording also pass this test.
            if (lp != null && uid == lp.GetPlayerID()) Recorder.OnPiece(__instance);
        }
    }

    /// <summary>
    /// The thrown things: projectiles and area effects. After Setup hands the object its owner,
    /// it is recorded when that owner is the local player or the recorded actor.
    /// </summary>
    internal static class ObjectPatches
    {
        /// <summary>
        /// The owner is only known after Setup has run, so this check runs from postfixes.
        /// </summary>
        private static void Mine(Character owner, GameObject go)
        {
            if (!Recorder.Recording || owner == null || go == null) return;
            if (owner == Player.m_localPlayer || owner == Actor.Mob) Recorder.OnObject(go);
        }

        [HarmonyPatch(typeof(Projectile), "Setup")]
        [HarmonyPostfix]
        private static void ProjectileSetup(Projectile __instance, Character owner) { Mine(owner, __instance.gameObject); }

        [HarmonyPatch(typeof(Aoe), "Setup")]
        [HarmonyPostfix]
        private static void AoeSetup(Aoe __instance, Character owner) { Mine(owner, __instance.gameObject); }
    }
}
