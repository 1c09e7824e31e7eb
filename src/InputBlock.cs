using HarmonyLib;
using UnityEngine;

namespace Quariza.ContentTools
{
    // While one of our dialogs is open, every key but the editing ones reads as not pressed, so typing
    // in the dialog does not drive the game.
    internal static class InputBlock
    {
        private static bool Blocked(KeyCode k)
        {
            // With PassInput set nothing is blocked, even while a dialog is open.
            if (!Dialog.Open || Plugin.PassInput) return false;
            switch (k)
            {
                // These keys pass through, so text editing, confirming and closing still work.
                case KeyCode.Backspace: case KeyCode.Tab: case KeyCode.Return: case KeyCode.Escape:
                case KeyCode.Space: case KeyCode.Delete:
                case KeyCode.KeypadEnter:
                case KeyCode.UpArrow: case KeyCode.DownArrow: case KeyCode.RightArrow: case KeyCode.LeftArrow:
                case KeyCode.Home: case KeyCode.End: case KeyCode.PageUp: case KeyCode.PageDown:
                case KeyCode.RightShift: case KeyCode.LeftShift: case KeyCode.RightControl: case KeyCode.LeftControl:
                case KeyCode.RightAlt: case KeyCode.LeftAlt: case KeyCode.RightMeta: case KeyCode.LeftMeta:
                    return false;   // editing keys: the text box needs them
                default: return true;
            }
        }

        // the game stops reading its own keys while a text input is visible; with one of our dialogs
        // open it says yes
        [HarmonyPatch(typeof(TextInput), nameof(TextInput.IsVisible))]
        [HarmonyPostfix]
        private static void TextBoxOpen(ref bool __result)
        {
            // Only ever forces true; with no dialog open the game's own answer stands.
            if (Dialog.Open) __result = true;
        }

        /// <summary>
        /// Returning false skips Unity's own lookup, so the blocked key reads as not pressed to
        /// every caller.
        /// </summary>
        [HarmonyPatch(typeof(UnityEngine.Input), "GetKeyDown", new[] { typeof(KeyCode) })]
        [HarmonyPrefix]
        private static bool KeyDown(KeyCode key, ref bool __result)
        {
            if (!Blocked(key)) return true;
            __result = false; return false;
        }

        [HarmonyPatch(typeof(UnityEngine.Input), "GetKey", new[] { typeof(KeyCode) })]
        [HarmonyPrefix]
        private static bool KeyHeld(KeyCode key, ref bool __result)
        {
            if (!Blocked(key)) return true;
            __result = false; return false;
        }

        [HarmonyPatch(typeof(UnityEngine.Input), "GetKeyUp", new[] { typeof(KeyCode) })]
        [HarmonyPrefix]
        private static bool KeyUp(KeyCode key, ref bool __result)
        {
            if (!Blocked(key)) return true;
            __result = false; return false;
        }
    }

}
