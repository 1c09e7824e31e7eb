using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Quariza.ContentTools
{
    [HarmonyPatch]
    internal static class HammerPatches
    {
        // the ground and solid piece surfaces, cached while the hammer is on
        private static int _mask;
        private static int Mask
        {
            get
            {
                // Zero means not yet computed, so a mask of zero would be looked up again on every
                // read.
                if (_mask == 0) _mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle");
                return _mask;
            }
        }

        // line the ghost up with the build pieces nearest the cursor
        [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacementGhost))]
        [HarmonyPostfix]
        private static void AfterPlacementGhost()
        {
            GhostScrub.SnapToPieces();
        }

        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
        [HarmonyPostfix]
        private static void SceneAwake()
        {
            // A failure here is only logged, so the scene's own Awake is never disturbed by
            // loading ahead.
            try { Library.PreloadSmall(); GhostScrub.PrebuildFill(); GhostScrub.PrebuildRun(6000); }
            catch (Exception e) { Plugin.Warn("Loading ahead: " + e.Message); }
        }

        // a save makes any earlier placements real
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Save))]
        [HarmonyPrefix]
        private static void WorldSave()
        {
            Recorder.WorldSaved = true;
        }

        // our pieces enter the game build menu the vanilla way
        [HarmonyPatch(typeof(PieceTable), nameof(PieceTable.UpdateAvailable))]
        [HarmonyPrefix]
        private static void UpdateAvailable(PieceTable __instance, HashSet<string> knownRecipies)
        {
            BuildMenu.Inject(__instance, knownRecipies);
        }

        // a fresh pass over the folders whenever the build menu opens
        [HarmonyPatch(typeof(BuildUi), nameof(BuildUi.OpenBuildMenu))]
        [HarmonyPrefix]
        private static void OpenBuildMenuFirst()
        {
            Library.Rescan();
        }

        [HarmonyPatch(typeof(BuildUi), nameof(BuildUi.OpenBuildMenu))]
        [HarmonyPostfix]
        private static void OpenBuildMenu(BuildUi __instance)
        {
            BuildMenu.SyncFavorites(__instance);
        }

        private static readonly FieldInfo GhostField = AccessTools.Field(typeof(Player), "m_placementGhost");

        [HarmonyPatch(typeof(Player), nameof(Player.SetupPlacementGhost))]
        [HarmonyPostfix]
        private static void SetupPlacementGhost(Player __instance)
        {
            // Without the private ghost field there is nothing to attach to, so our pieces keep
            // the plain ghost.
            if (GhostField == null) return;
            PieceTable bt = __instance.GetBuildTool();
            GameObject prefab = bt != null ? bt.GetSelectedPrefab() : null;
            RecProto proto = prefab != null ? prefab.GetComponent<RecProto>() : null;
            if (proto == null) return;                       // a vanilla piece, not ours
            GameObject ghost = GhostField.GetValue(__instance) as GameObject;
            if (ghost != null) GhostScrub.Attach(ghost, proto);
        }

        /// <summary>
        /// Returning false skips the game's PlacePiece, so no build piece, cost or effect comes
        /// from our pieces.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.PlacePiece))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Last)]
        private static bool PlacePiece(Player __instance, Piece piece, Vector3 pos, Quaternion rot)
        {
            RecProto proto = piece != null ? piece.GetComponent<RecProto>() : null;
            if (proto == null) return true;

            // A denied placement also returns false, so nothing is built in its place either.
            if (Admin.Deny()) return false;
            RecEntry e = Library.Get(proto.Id);
            if (e == null) return false;                 // recording deleted while it was still on the hammer

            // a piece lined up with the build pieces goes straight in as snapped; holding shift places it freely
            bool snapped = false;
            if (!UnityEngine.Input.GetKey(KeyCode.LeftShift) && !UnityEngine.Input.GetKey(KeyCode.RightShift))
            {
                // The ghost's own snap wins; Positioning.Snap is tried only when nothing is placed
                // yet and both settings allow it.
                if (GhostScrub.PieceSnapped) snapped = true;
                else if (!Instances.Any && Plugin.RelativePos.Value && Plugin.SnapPlacement.Value)
                    snapped = Positioning.Snap(e, ref pos, ref rot);
            }
            // This runs after snapping, so the adjusted position is the one the ghost shows.
            pos = GhostScrub.PlacePos(pos, rot);
            Placed pl = Instances.Place(e, pos, rot, 0, true, GhostScrub.For(proto.Id), false, -1f);
            Instances.AdoptSaved(pl);
            Instances.PushPlaced(pl);
            __instance.Message(MessageHud.MessageType.Center,
                pl != null ? "Placed '" + e.Meta.Name + "' (paused: " + ControlsUi.Show(Plugin.PlayPauseKey.Value) + " plays)" + (snapped ? ", lined up with the build pieces" : "") : ("Could not place '" + e.Meta.Name + "'"));
            return false;                                // the recording is the piece, no building under it
        }

        // ---- break one of ours with the hammer ----------------------------

        // the hammer aimed at one of our recordings removes it, with an undo, instead of a build piece
        [HarmonyPatch(typeof(Player), nameof(Player.RemovePiece))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static bool RemovePiece(Player __instance, ref bool __result)
        {
            // Returning true hands the hit to the game's own removal for everything that is not
            // one of our recordings.
            if (GameCamera.instance == null || !Instances.Any) return true;
            Transform cam = GameCamera.instance.transform;
            RaycastHit hit;
            if (!Physics.Raycast(cam.position, cam.forward, out hit, 50f, Mask)) return true;
            RecTarget target = hit.collider.GetComponentInParent<RecTarget>();
            if (target == null) return true;
            // The ray reaches 50 m so it can find the target behind other colliders, but removal
            // only counts within 8 m of the eye.
            if (Vector3.Distance(hit.point, __instance.m_eye.position) > 8f) return true;   // out of the hammer's reach
            Placed pl = Instances.Find(target);
            if (pl == null) return true;
            // A denied removal still skips the game's removal, so a build piece behind the
            // recording is not broken instead.
            if (Admin.Deny()) { __result = false; return false; }
            Instances.RemoveUndoable(pl);
            // Reports that no build piece was removed, because ours is handled by
            // Instances.RemoveUndoable.
            __result = false;
            return false;
        }

        /// <summary>
        /// Shared between the prefix and the finalizer of one RemovePiece call; it is emptied at
        /// the start of each call.
        /// </summary>
        private static readonly List<Collider> HiddenMob = new List<Collider>();

        // the Actor's own colliders would catch the hammer's ray; they sit out for the ray alone and
        // come back in the finalizer
        [HarmonyPatch(typeof(Player), nameof(Player.RemovePiece))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static void LetRayPass()
        {
            HiddenMob.Clear();
            if (!Actor.Active || Actor.Mob == null) return;
            foreach (Collider c in Actor.Mob.GetComponentsInChildren<Collider>(false))
                if (c != null && c.enabled && !c.isTrigger)
                {
                    c.enabled = false;
                    HiddenMob.Add(c);
                }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.RemovePiece))]
        [HarmonyFinalizer]
        private static void RayDone()
        {
            // A finalizer runs even when RemovePiece throws, so the Actor's colliders are always
            // switched back on.
            foreach (Collider c in HiddenMob) if (c != null) c.enabled = true;
            HiddenMob.Clear();
        }

        // the validation one box set must not carry over to the next one
        [HarmonyPatch(typeof(TextInput), nameof(TextInput.Hide))]
        [HarmonyPostfix]
        private static void Hide(TextInput __instance)
        {
            // Resets validation on close, because the same input field is reused by the next box.
            if (__instance.m_inputField != null) __instance.m_inputField.characterValidation = TMPro.TMP_InputField.CharacterValidation.None;
        }
    }
}
