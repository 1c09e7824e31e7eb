using HarmonyLib;
using UnityEngine;

namespace Quariza.ContentTools
{
    // While one of our dialogs is open the game keeps running, but the mouse and keyboard belong to the dialog:
    //  * the player and the controller take no input
    //  * the cursor stays free and the camera does not fly
    //  * the mouse wheel is quiet
    //  * the game menu does not open behind it
    internal static class DialogPatches
    {
        [HarmonyPatch(typeof(Player), nameof(Player.TakeInput))]
        [HarmonyPostfix]
        private static void PlayerTakeInput(ref bool __result)
        {
            // The result is only overridden, so the game's own checks still run every frame.
            if (Dialog.Open) __result = false;
        }

        [HarmonyPatch(typeof(PlayerController), nameof(PlayerController.TakeInput))]
        [HarmonyPostfix]
        private static void ControllerTakeInput(ref bool __result)
        {
            if (Dialog.Open) __result = false;
        }

        // the cursor stays free and shown while a dialog is open
        [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
        [HarmonyPrefix]
        private static bool MouseCapture()
        {
            if (!Dialog.Open) return true;
            // The game's capture is skipped entirely, so it cannot lock or hide the cursor behind
            // the dialog.
            ZCursor.LockState = CursorLockMode.None; ZCursor.Show(); return false;
        }

        [HarmonyPatch(typeof(GameCamera), "UpdateFreeFly")]
        [HarmonyPrefix]
        private static bool FreeFly()
        {
            return !Dialog.Open;
        }

        // while the scrub key is held the wheel scrubs, so the raw scroll reads as still
        [HarmonyPatch(typeof(UnityEngine.Input), nameof(UnityEngine.Input.mouseScrollDelta), MethodType.Getter)]
        [HarmonyPostfix]
        private static void ScrollDelta(ref Vector2 __result)
        {
            // Only a nonzero scroll is replaced, and PassInput lets it through unchanged.
            if (__result.y != 0f && !Plugin.PassInput && Plugin.ScrubHeld) __result = Vector2.zero;
        }

        // the game's own wheel reading goes quiet under a dialog, while scrubbing or while the Actor
        // speed is being set
        [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetMouseScrollWheel))]
        [HarmonyPostfix]
        private static void Scroll(ref float __result)
        {
            // The game's wheel reading is zeroed, so the same turn does not also zoom the camera.
            if (__result != 0f && (Dialog.Open || Plugin.ScrubHeld || Actor.SpeedHeld)) __result = 0f;
        }

        // the game menu does not open behind one of our dialogs
        [HarmonyPatch(typeof(Menu), nameof(Menu.Update))]
        [HarmonyPrefix]
        private static bool MenuUpdate()
        {
            return !Dialog.Open;
        }

        // melee attacks are noted for the recorder
        [HarmonyPatch(typeof(Attack), nameof(Attack.DoMeleeAttack))]
        [HarmonyPrefix]
        private static void MeleeNote(Attack __instance, Humanoid ___m_character, ItemDrop.ItemData ___m_weapon)
        {
            // Errors are swallowed so the attack always goes ahead even if noting it fails.
            try { Recorder.NoteAttack(___m_character, __instance, ___m_weapon, false); } catch { }
        }

        // so are area attacks
        [HarmonyPatch(typeof(Attack), nameof(Attack.DoAreaAttack))]
        [HarmonyPrefix]
        private static void AreaNote(Attack __instance, Humanoid ___m_character, ItemDrop.ItemData ___m_weapon)
        {
            try { Recorder.NoteAttack(___m_character, __instance, ___m_weapon, true); } catch { }
        }

    }
}
