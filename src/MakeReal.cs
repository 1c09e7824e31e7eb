/*
 * Turns the pieces that placed recordings are showing at their current time into real, networked
 * build pieces. Run picks its subjects (the selected or nearest recording, or every recording
 * within a radius), collects each one's visible pieces, sorts them by world height and
 * instantiates them one by one. Before placing a piece it checks for a match already placed in
 * this run or already standing in the world. Each new object then gets its scale, creator, ward
 * owner, damage and sign text. The whole batch is pushed as one undo step that destroys what was
 * made.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Quariza.ContentTools
{
    internal static class MakeReal
    {
        /// <summary>
        /// Builds the second argument for Piece.SetCreator: the local user's platform ID, reached
        /// by reflection through PlatformManager.DistributionPlatform.LocalUser.PlatformUserID. If
        /// the type is missing or any link throws, it falls back to a default value of SetCreator's
        /// second parameter type.
        /// </summary>
        private static object PlatformUser(MethodInfo setCreator)
        {
            if (setCreator == null) return null;
            Type paramType;
            try
            {
                Type pm = null;
                // Each loaded assembly is asked for the type by full name, and the search stops at
                // the first hit; no hit skips straight to the fallback.
                foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    pm = a.GetType("Splatform.PlatformManager");
                    if (pm != null) break;
                }
                if (pm != null)
                {
                    // A missing property or a null value anywhere in this chain throws, which the
                    // catch turns into a warning and the fallback.
                    object dp = pm.GetProperty("DistributionPlatform", BindingFlags.Public | BindingFlags.Static).GetValue(null, null);
                    object lu = dp.GetType().GetProperty("LocalUser").GetValue(dp, null);
                    return lu.GetType().GetProperty("PlatformUserID").GetValue(lu, null);
                }
            }
            catch (Exception ex)
            {
                Plugin.Warn("Make real: no platform user (" + ex.Message + ")");
            }
            // For a value-type parameter this gives its zeroed default; for a reference type it
            // stays null.
            paramType = setCreator.GetParameters()[1].ParameterType;
            return paramType.IsValueType ? Activator.CreateInstance(paramType) : null;
        }

        public static void Run()
        {
            if (Admin.Deny()) return;
            Player p = Player.m_localPlayer;
            if (p == null || ZNetScene.instance == null) return;
            Placed sel = ControlsUi.Sel;
            // A selection that is no longer in the placed list is dropped, so a removed recording
            // is never used.
            if (sel != null && !Instances.List.Contains(sel))
                sel = null;
            List<Placed> subjects = new List<Placed>();
            if (Plugin.MakeRealSelected.Value)
            {
                // In selected mode only one recording is used: the selection, or else the nearest
                // placed recording within 60 units. A recording whose instance is Still is left
                // out.
                Placed t = sel != null ? sel : Instances.NearestPlaced(p.transform.position, 60f);
                if (t != null && !t.Inst.Still) subjects.Add(t);
            }
            else
            {
                // Squared distances avoid a square root; with a radius of 10, r2 is 100 and a
                // recording 9 units away gives 81, so it is included.
                float r2 = Plugin.MakeRealRadius.Value * Plugin.MakeRealRadius.Value;
                foreach (Placed pl in Instances.List)
                {
                    if (pl == null || pl.Inst == null || pl.Inst.Still) continue;
                    if ((pl.Inst.Origin - p.transform.position).sqrMagnitude <= r2) subjects.Add(pl);
                }
            }
            if (subjects.Count == 0)
            {
                Plugin.Toast("No placed recording near you");
                return;
            }
            bool usePiecesAlive = Plugin.UsePiecesOver;
            var items = new List<Item>();
            foreach (Placed pl in subjects)
            {
                // Each item stores the time it was collected at, so the aliveness check and the
                // damage state later read the same moment.
                float now = pl.Inst.Now;
                foreach (LoopPiece lp in pl.Inst.Data.Pieces)
                    if (lp.AliveAt(now, usePiecesAlive))
                        items.Add(new Item { Lp = lp, Origin = pl.Inst.Origin, Yaw = pl.Inst.Yaw, T = now });
            }
            if (items.Count == 0)
            {
                Plugin.Toast("No pieces are showing right now");
                return;
            }
            // Pieces are placed in order of world height, lowest first, with the position worked
            // out the same way as at placement (origin plus yaw times local position).
            items.Sort((a, b) =>
            {
                Vector3 pa = a.Origin + a.Yaw * a.Lp.Pos;
                Vector3 pb = b.Origin + b.Yaw * b.Lp.Pos;
                return pa.y.CompareTo(pb.y);
            });

            long playerID = p.GetPlayerID();
            // Looked up by name; if it is not found, no creator is set and PlatformUser returns
            // null.
            MethodInfo setCreator = typeof(Piece).GetMethod("SetCreator");
            object platformUser = PlatformUser(setCreator);
            int made = 0, skipped = 0, dup = 0;
            var madeObjs = new List<GameObject>();
            var buf = new List<Piece>();
            var done = new List<KeyValuePair<string, Vector3>>();
            // The finally block switches this back off, even when the loop throws.
            TerrainModifier.SetTriggerOnPlaced(true);
            try
            {
                foreach (Item it in items)
                {
                    LoopPiece lp = it.Lp;
                    Vector3 o = it.Origin;
                    Quaternion yaw = it.Yaw;
                    float t = it.T;
                    GameObject prefab = ZNetScene.instance.GetPrefab(lp.Prefab);
                    // Prefabs that cannot be found, or that have no ZNetView, are counted as
                    // skipped and never instantiated.
                    if (prefab == null || prefab.GetComponent<ZNetView>() == null)
                    {
                        skipped++;
                        continue;
                    }
                    try
                    {
                        Vector3 pos = o + yaw * lp.Pos;
                        Quaternion rot = yaw * lp.Rot;
                        bool exists = false;
                        // Same prefab within 0.05 units (0.0025 squared) of a piece already made
                        // in this run counts as a duplicate; rotation is not compared here.
                        for (int di = 0; di < done.Count; di++)
                        {
                            if (done[di].Key == lp.Prefab && (done[di].Value - pos).sqrMagnitude < 0.0025f) { exists = true; break; }
                        }
                        if (!exists)
                        {
                            buf.Clear();
                            // Pieces already in the world match when their name, without
                            // "(Clone)", equals the prefab, they lie within 0.05 units and their
                            // rotation differs by under 2 degrees. For example, a piece 0.04 units
                            // away and turned 1 degree is a duplicate.
                            Piece.GetAllPiecesInRadius(pos, 0.15f, buf);
                            for (int bi = 0; bi < buf.Count; bi++)
                            {
                                Piece q = buf[bi];
                                if (q == null || q.name.Replace("(Clone)", "").Trim() != lp.Prefab) continue;
                                if ((q.transform.position - pos).sqrMagnitude < 0.0025f && Quaternion.Angle(q.transform.rotation, rot) < 2f) { exists = true; break; }
                            }
                        }
                        if (exists) { dup++; continue; }
                        done.Add(new KeyValuePair<string, Vector3>(lp.Prefab, pos));
                        GameObject go = UnityEngine.Object.Instantiate(prefab, pos, rot);
                        ZNetView nv = go.GetComponent<ZNetView>();
                        // A zero scale means none was recorded. Scale is applied only when it
                        // differs from the prefab's own scale, and it is also written to the ZDO
                        // when the view is valid.
                        if (lp.Scale != Vector3.zero && (lp.Scale - prefab.transform.localScale).sqrMagnitude > 1e-6f)
                        {
                            go.transform.localScale = lp.Scale;
                            if (nv != null && nv.IsValid())
                                nv.GetZDO().Set(ZDOVars.s_scaleHash, lp.Scale);
                        }
                        Piece piece = go.GetComponent<Piece>();
                        if (piece != null && setCreator != null)
                            setCreator.Invoke(piece, new object[] { playerID, platformUser });
                        // A ward is set up with the local profile's name.
                        go.GetComponent<PrivateArea>()?.Setup(Game.instance.GetPlayerProfile().GetName());
                        WearNTear wnt = go.GetComponent<WearNTear>();
                        if (wnt != null)
                        {
                            wnt.OnPlaced();
                            // A positive state sets health to a fraction of m_health: state 1
                            // gives half, any higher state 15 percent. With m_health 400, state 1
                            // gives 200 and state 2 gives 60. An exception from the health RPC is
                            // ignored so placement goes on.
                            int st = lp.StateAt(t);
                            if (st > 0 && nv != null && nv.IsValid())
                            {
                                float frac = st == 1 ? 0.5f : 0.15f;
                                float hp = wnt.m_health * frac;
                                nv.GetZDO().Set(ZDOVars.s_health, hp);
                                try { nv.InvokeRPC(ZNetView.Everybody, "RPC_HealthChanged", hp); } catch { }
                            }
                        }
                        Sign sign = go.GetComponent<Sign>();
                        if (sign != null && lp.Snap != null)
                        {
                            // The text whose path resolves to the sign's text widget wins; failing
                            // that, the first non-empty text is used.
                            string winner = null;
                            foreach (PieceSnap.Text ti in lp.Snap.Texts)
                            {
                                if (string.IsNullOrEmpty(ti.Value)) continue;
                                Transform obj = PieceSnap.Find(go.transform, ti.Path);
                                if (winner == null || (obj != null && sign.m_textWidget != null && obj == sign.m_textWidget.transform)) winner = ti.Value;
                            }
                            if (winner != null)
                            {
                                try { sign.SetText(winner); }
                                catch (Exception tx) { Plugin.Warn("Make real: sign text failed: " + tx.Message); }
                            }
                        }
                        // Every IPlaced component is told it was placed only after the setup above
                        // has been done.
                        var aft = new List<IPlaced>();
                        go.GetComponents(aft);
                        foreach (IPlaced q in aft) q.OnPlaced();
                        made++;
                        madeObjs.Add(go);
                        // Pushes the new transform to physics before the next piece is placed.
                        Physics.SyncTransforms();
                    }
                    catch (Exception ex)
                    {
                        // A piece that throws partway is counted as skipped, and the loop goes on
                        // with the rest.
                        skipped++;
                        Plugin.Warn("Make real: " + lp.Prefab + " failed: " + ex.Message);
                    }
                }
            }
            finally
            {
                TerrainModifier.SetTriggerOnPlaced(false);
            }
            if (made > 0)
            {
                // Undo only covers objects made in this run. Objects already gone are passed over;
                // otherwise ownership is claimed where needed before the networked destroy, or a
                // plain Destroy is used when no ZNetScene exists.
                Undo.Push("making " + made + " piece(s) real", () =>
                {
                    foreach (GameObject go in madeObjs)
                    {
                        if (go == null) continue;
                        ZNetView nv = go.GetComponent<ZNetView>();
                        if (nv != null && nv.IsValid() && !nv.IsOwner()) nv.ClaimOwnership();
                        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(go);
                        else UnityEngine.Object.Destroy(go);
                    }
                }, null);
            }
            Plugin.Dbg("Make real: " + made + " piece(s) of " + subjects.Count
                       + " recording(s) placed, " + skipped + " skipped, " + dup + " already there.");
            Plugin.Toast("Made " + made + " piece(s) real"
                         + (dup > 0 ? ", " + dup + " already there" : "")
                         + (skipped > 0 ? " (" + skipped + " skipped)" : ""));
        }

        /// <summary>
        /// Snapshot of one visible piece with its recording's origin, yaw and time, so sorting and
        /// placing do not need to go back to the instance.
        /// </summary>
        private sealed class Item
        {
            public LoopPiece Lp;
            public Vector3 Origin;
            public Quaternion Yaw;
            public float T;
        }
    }
}
