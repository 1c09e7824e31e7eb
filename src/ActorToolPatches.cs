/*
 * Harmony postfixes hook piece placement and the piece-selection toggle. After a build-mode
 * placement, the piece nearest the placement point with the same base name is found, and an undo
 * entry that destroys it is pushed. The toggle hook records the current frame in
 * ActorTools.ToggledFrame.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Quariza.ContentTools;

internal static class ActorToolPatches
{
    [HarmonyPatch(typeof(Player), "PlacePiece"), HarmonyPostfix]
    private static void Built(Piece piece, Vector3 pos)
    {
        if (!Actor.Active || !ActorTools.Building || piece == null || Undo.Busy ||
            piece.GetComponent<RecProto>() != null)
        {
            return;
        }

        List<Piece> found = [];
        Piece.GetAllPiecesInRadius(pos, 0.3f, found);
        // Clone suffixes are stripped so instance names compare equal, e.g. "wall(Clone)" becomes
        // "wall".
        string name = piece.name.Replace("(Clone)", "").Trim();
        Piece placed = null;
        float best = float.MaxValue;
        foreach (Piece search in found)
        {
            if (search == null || search.name.Replace("(Clone)", "").Trim() != name)
            {
                continue;
            }

            float dist = (search.transform.position - pos).sqrMagnitude;
            // Squared distances keep the closest match within the 0.3 radius; on a tie the earlier
            // piece stays.
            if (dist >= best)
            {
                continue;
            }

            best = dist;
            placed = search;
        }

        if (placed == null || placed.GetComponent<TerrainModifier>() != null ||
            placed.GetComponent<TerrainOp>() != null)
        {
            return;
        }

        GameObject go = placed.gameObject;
        Undo.Push("building " + name, () =>
        {
            // The object may already be gone when the undo runs.
            if (go == null)
            {
                return;
            }

            ZNetView nv = go.GetComponent<ZNetView>();
            // Ownership is claimed first when another peer owns the object, then the networked
            // destroy is used if a scene exists, else a plain Unity destroy.
            if (nv != null && nv.IsValid() && !nv.IsOwner())
            {
                nv.ClaimOwnership();
            }

            if (ZNetScene.instance != null)
            {
                ZNetScene.instance.Destroy(go);
            }
            else
            {
                Object.Destroy(go);
            }
        }, null);
    }

    [HarmonyPatch(typeof(Hud), "TogglePieceSelection"), HarmonyPostfix]
    private static void Toggled()
    {
        ActorTools.ToggledFrame = Time.frameCount;
    }
}
