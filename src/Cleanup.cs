using System;
using System.Collections.Generic;
using UnityEngine;

namespace Quariza.ContentTools
{
    // Sweeps network instances a test left behind and sanitizes recorded objects.
    internal static class Cleanup
    {
        // Network instances spawned while an actor runs (or shortly after), so they can be taken back later.
        private static readonly List<ZNetView> Tracked = new List<ZNetView>();

        // Component types a recording must not carry, by Unity type name. ZNetView is special-cased below: it goes only on the second pass.
        private static readonly HashSet<string> Strip = new HashSet<string>
        {
            "TerrainOp", "TerrainModifier", "SpawnAbility", "TriggerSpawnAbility",
            "TeleportAbility", "Aoe", "Projectile", "CreatureSpawner", "ZSyncTransform", "ZSyncAnimation", "ZNetView",
        };

        // After an actor stops, the game can keep spawning briefly; a timed sweep repeats the clean-up once that window is over.
        private static float _lingerUntil;
        private static float _sweepAt;

        /// <summary>
        /// The sweep runs half a second after the linger window closes.
        /// </summary>
        internal static void Linger(float seconds) { _lingerUntil = Time.time + seconds; _sweepAt = _lingerUntil + 0.5f; }

        // Removes every tracked instance. Returns how many were destroyed.
        internal static int ClearTracked()
        {
            int n = 0;
            foreach (ZNetView v in Tracked)
            {
                if (v == null) { continue; }
                try
                {
                    // Take ownership first, so the removal is accepted.
                    if (v.GetZDO() != null && !v.IsOwner()) { v.ClaimOwnership(); }
                    if (ZNetScene.instance != null) { ZNetScene.instance.Destroy(v.gameObject); }
                    else { UnityEngine.Object.Destroy(v.gameObject); }
                    n++;
                }
                catch { }
            }
            Tracked.Clear();
            return n;
        }

        internal static void Tick()
        {
            // _sweepAt 0 means no sweep is due; it is reset before clearing so the sweep runs once
            // per Linger call.
            if (_sweepAt > 0f && Time.time >= _sweepAt && !Actor.Active)
            {
                _sweepAt = 0f;
                int n = ClearTracked();
                if (n > 0) { Plugin.Dbg("The Paid Actor: removed " + n + " effect object(s) the creature left behind."); }
            }
        }

        // Pieces, creatures, items, pickables, fish and players are never tracked.
        internal static void Track(ZNetView v)
        {
            // Tracks only while an actor runs or within the linger window.
            if (v == null || (!Actor.Active && !(Time.time < _lingerUntil))) { return; }
            GameObject go = v.gameObject;
            if (go.GetComponent<Piece>() != null || go.GetComponent<Character>() != null || go.GetComponent<ItemDrop>() != null || go.GetComponent<Pickable>() != null || go.GetComponent<Fish>() != null || go.GetComponent<Player>() != null) { return; }
            // Over 400 entries, already-destroyed instances are pruned before adding, so the list
            // does not grow from dead references.
            if (Tracked.Count > 400) { Tracked.RemoveAll(delegate(ZNetView t) { return t == null; }); }
            Tracked.Add(v);
        }

        // Strips everything that would spawn, terraform or re-run behavior, so only inert visuals remain.
        internal static void Sanitize(GameObject go)
        {
            // Pass 0 keeps ZNetView so components that depend on it are removed first; pass 1 then
            // removes ZNetView itself.
            for (int pass = 0; pass < 2; pass++)
            {
                foreach (Component c in go.GetComponentsInChildren<Component>(true))
                {
                    if (c == null) { continue; }
                    if (Strip.Contains(c.GetType().Name) && !(pass == 0 && c is ZNetView))
                    {
                        try { UnityEngine.Object.DestroyImmediate(c); } catch { }
                    }
                }
            }
        }

        // Removes every effect object this mod placed, and nothing else.
        internal static int ClearEffects()
        {
            int n = 0;
            n += Instances.ClearAllEffects();
            n += EffectPool.ClearAll();
            n += ClearTracked();
            // EffectPool.ClearAll has already found the marked effect objects across the scene, so
            // even untracked ones placed by this mod are removed, each counted once.
            return n;
        }
    }

    // Marks an effect object placed by this mod.
    internal sealed class EffectMarker : MonoBehaviour
    {
    }
}
