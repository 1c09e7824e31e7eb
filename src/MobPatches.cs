using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Quariza.ContentTools
{
    // Monsters hostile to the player go for a placed recording nearby, as they would for a static target.
    // With ghost recordings on they leave them alone.
    [HarmonyPatch]
    internal static class MobPatches
    {
        // reflection is found once
        private static readonly FieldInfo TargetStaticField = AccessTools.Field(typeof(MonsterAI), "m_targetStatic");
        private static readonly FieldInfo TargetCreatureField = AccessTools.Field(typeof(MonsterAI), "m_targetCreature");
        private static readonly MethodInfo SetAlertedMethod = AccessTools.Method(typeof(BaseAI), "SetAlerted");
        /// <summary>
        /// The parameter list picks the overload that takes a StaticTarget.
        /// </summary>
        private static readonly MethodInfo CanSeeStaticMethod = AccessTools.Method(typeof(BaseAI), "CanSeeTarget", new[] { typeof(StaticTarget) });
        private const float AggroRange = 40f;

        // true while the world's passive mobs setting is on; then no monster is turned on a recording
        internal static bool Passive()
        {
            // Any failure while reading the key counts as not passive, so monsters still attack.
            try { return ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.PassiveMobs); }
            catch { return false; }
        }

        [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateTarget))]
        [HarmonyPostfix]
        private static void UpdateTarget(MonsterAI __instance)
        {
            // If either private field is missing the patch does nothing, leaving the game's own
            // targeting.
            if (!Instances.Any || TargetStaticField == null || TargetCreatureField == null) return;
            if (Plugin.GhostRecordings.Value || Passive()) return;
            Player player = Player.m_localPlayer;
            if (player == null) return;
            Character self = __instance.GetComponent<Character>();
            // Tamed, dead and mid-attack creatures keep whatever target they had.
            if (self == null || self.IsPlayer() || self.IsDead() || self.IsTamed() || self.InAttack()) return;
            if (!BaseAI.IsEnemy(self, player)) return;                 // only a monster hostile to the player
            float dist;
            StaticTarget mine = Instances.Nearest(__instance.transform.position, out dist);
            if (mine == null || dist > AggroRange) return;
            Character taken = TargetCreatureField.GetValue(__instance) as Character;
            // A monster already after the player may switch to the recording; any other creature
            // target is kept.
            if (taken != null && taken != player) return;              // it really is after something else
            // only a recording it can see
            if (CanSeeStaticMethod != null && !(bool)CanSeeStaticMethod.Invoke(__instance, new object[] { mine })) return;
            TargetStaticField.SetValue(__instance, mine);
            // The creature target is cleared so the static target is the one the AI follows.
            TargetCreatureField.SetValue(__instance, null);
            if (SetAlertedMethod != null) SetAlertedMethod.Invoke(__instance, new object[] { true });
        }
    }
}
