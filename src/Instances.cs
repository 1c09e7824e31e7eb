using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace Quariza.ContentTools
{
    /// <summary>
    /// The blocks that are placed in the world and the loops that run on them. A block is one placement of
    /// a saved entry, with its own position, tag, delay and visibility; the saved entries they share are
    /// never touched. Placements persist per world, refresh when the entries change, and undo as one.
    /// </summary>
    internal static class Instances
    {
        private static readonly List<Placed> Items = new List<Placed>();
        private static List<int> _groups = new List<int>();
        private static int _targetLayer = -1;
        private static int _budget = int.MaxValue;   // removals that still get a poof light; int.MaxValue = no limit
        private static float _nudgeAt = -1f;          // when a run of nudges is logged as one move

        // The first block placed in this world, which the others can be lined up against.
        private static Placed _anchor;
        private static string _anchorId;
        private static Vector3 _anchorPos;
        private static float _anchorYaw;

        internal struct PState
        {
            public RecEntry Rec;
            public Vector3 Pos;
            public Quaternion Rot;
            public int Tag;
            public int Group;
            public int Uid;
            public float Delay;
            public float StartT, PlaceT;
            public bool Invis, LoopFrom, Still, Muted;
            // The speed it was running at, and where it was in its clip: undoing a removal puts
            // it back where it was rather than back at the beginning.
            public float TS;
            public SpeedRamp Ramp;
            public string Pid;
            public float Now;
            public bool Playing;
        }

        /// <summary>A file of the given kind that belongs to the current world, or null with no world.</summary>
        internal static string SidePath(string kind)
        {
            if (_world == null) return null;
            string world = _world.Trim();
            foreach (char c in Path.GetInvalidFileNameChars()) world = world.Replace(c, '_');
            return Path.Combine(Plugin.LocalDir, kind + "_" + world + ".txt");
        }

        /// <summary>Whether any block is placed.</summary>
        public static bool Any
        {
            get { return Items.Count > 0; }
        }

        /// <summary>The placed blocks.</summary>
        public static IList<Placed> List
        {
            get { return Items; }
        }

        /// <summary>
        /// A snapshot for undo. The ramp is cloned so later changes do not reach it, and the block
        /// counts as playing only if it is neither frozen nor done.
        /// </summary>
        internal static PState Cap(Placed p)
        {
            return new PState
            {
                Rec = p.Rec, Pos = p.Pos, Rot = p.Rot, Tag = p.Tag, Group = p.Group, Uid = p.Uid, Delay = p.Delay,
                StartT = p.StartT, PlaceT = p.PlaceT, Invis = p.Invis, LoopFrom = p.LoopFrom,
                Still = p.Inst.Still, Muted = p.Inst.Muted,
                Now = p.Inst.Now, Playing = !p.Inst.Frozen && !p.Inst.Done,
                TS = p.Inst.TS, Ramp = p.Inst.Ramp != null ? p.Inst.Ramp.Clone() : null,
                Pid = p.Pid
            };
        }

        /// <summary>Finds a block by its live item id, which changes each time the manager rebuilds.</summary>
        internal static Placed ByUid(int uid)
        {
            foreach (Placed p in Items)
                if (p.Uid == uid) return p;
            return null;
        }

        /// <summary>
        /// Puts a block back after an undo, at the same time on its clip, still playing or frozen as it
        /// was, under the same item id so anything the undo then does to it still reaches it.
        /// </summary>
        internal static Placed Make(PState s)
        {
            // The undo has nothing to put back when the entry is gone, so it returns null. Every
            // caller checks for that null.
            if (s.Rec == null) { Plugin.Warn("Undo: a recording could not be put back (its entry is gone)."); return null; }
            if (Library.Get(s.Rec.Meta.Id) == null)
            {
                Plugin.Warn("Undo: '" + s.Rec.Meta.Name + "' is not in the saved recordings any more, so it cannot be put back.");
                return null;
            }
            Placed p = Place(s.Rec, s.Pos, s.Rot, s.Tag, false, s.PlaceT, s.LoopFrom, s.StartT);
            if (p == null) { Plugin.Warn("Undo: '" + s.Rec.Meta.Name + "' could not be placed again (see the messages above)."); return null; }
            p.Uid = s.Uid;                                 // keep its identity so a later undo reaches it
            if (_anchor != null && _anchor.Uid == s.Uid) _anchor = p;   // the anchor put back is the anchor again
            // The speed it was running at went with it when it was removed, so put it back: undoing a
            // removal must not bring the recording back wrong.
            if (!string.IsNullOrEmpty(s.Pid)) p.Pid = s.Pid;
            ApplySpeed(p, s.TS, s.Ramp, false);
            // A clip time of 0.001 s or less is left at the start Place gave it.
            if (s.Now > 0.001f) p.Inst.SeekTo(s.Now);       // back at the time it was removed at
            // Place sets its own clock running, so the block is set explicitly to the playing or
            // held state it was captured in.
            if (s.Playing) p.Inst.Resume(); else p.Inst.Hold();   // Place starts its own clock, not the last pause's
            Plugin.Dbg("Undo: put '" + s.Rec.Meta.Name + "' back at " + s.Now.ToString("0.0") + " s, " + (s.Playing ? "playing" : "paused") + ".");
            p.Group = s.Group;
            p.Delay = s.Delay;
            p.Inst.Delay = s.Delay;
            if (s.Invis) SetInvis(p, true);
            // Muted after Place, because Place starts the clock. Still comes after hiding, and
            // last.
            p.Inst.Muted = s.Muted;                    // Place starts the clock; mute it afterwards
            if (s.Still) p.Inst.SetStill(true);
            Persist();   // saved once all of it is back: id, group and delay included
            return p;
        }

        /// <summary>
        /// An id that no longer matches any block is ignored.
        /// </summary>
        internal static void RemoveUid(int uid, bool poof)
        {
            Placed p = ByUid(uid);
            if (p != null) Remove(p, poof);
        }

        private static string NameOf(Placed p) { return p == null || p.Rec == null ? "recording" : p.Rec.Meta.Name; }

        /// <summary>Logs a block that has just been placed, in the usual way. Undo takes it away again.</summary>
        internal static void PushPlaced(Placed p)
        {
            if (p == null) return;
            PState s = Cap(p);
            Undo.Push("placing '" + NameOf(p) + "'", () => RemoveUid(s.Uid, true), () => { Placed q = Make(s); if (q != null) Fx.Poof(q.Inst.Position, true); });
        }

        /// <summary>Removes a block and logs it, so undo puts it straight back rather than leaving a hole.</summary>
        public static void RemoveUndoable(Placed p)
        {
            // A block no longer in the list logs nothing, so a second removal of the same block
            // does not add a second undo entry.
            if (p == null || !Items.Contains(p)) return;
            PState s = Cap(p);
            Remove(p, true);
            Undo.Push("removing '" + NameOf(p) + "'", () => { Placed q = Make(s); if (q != null) Fx.Poof(q.Inst.Position, true); },
                     () => RemoveUid(s.Uid, true));   // same identity as captured, so nothing needs patching up
        }

        private static void LockUid(int uid, bool on, float start)
        {
            Placed p = ByUid(uid);
            if (p == null) return;
            // The start is set before the lock flag, so turning the lock on already has the frame
            // to start from.
            p.StartT = start;
            p.Inst.SetStart(start);
            p.LoopFrom = on;
            p.Inst.SetLoopFromStart(on);
            Persist();
        }

        private static void MoveUid(int uid, Vector3 to)
        {
            Placed p = ByUid(uid);
            if (p == null) return;
            // The move is turned into a shift from the current position, because the instance
            // moves by a difference.
            Vector3 shift = to - p.Pos;
            p.Pos += shift;
            p.Inst.Shift(shift);
            if (p.Target != null) p.Target.transform.position = p.Inst.Position;
            Persist();
        }

        /// <summary>
        /// Moves a block by a small step, so it can be nudged onto the exact spot. The whole run of
        /// small steps then undoes as one.
        /// </summary>
        public static void Nudge(Placed p, Vector3 d)
        {
            if (p == null || !Items.Contains(p) || d == Vector3.zero) return;
            if (!Admin.CanChange) { Admin.Deny(); return; }
            // Nudging another block first logs the run on the previous one as its own move.
            if (_nudgeP != null && !ReferenceEquals(_nudgeP, p)) FlushNudge();   // a different one ends the group
            if (_nudgeP == null)
            {
                _nudgeP = p;
                _nudgeFrom = p.Pos;            // where the first step started from, the undo's destination
            }
            p.Pos += d;
            p.Inst.Shift(d);
            if (p.Target != null) p.Target.transform.position = p.Inst.Position;
            // Each step pushes the deadline half a second past the latest step. Tick flushes the
            // run once the steps have stopped for that long.
            _nudgeAt = Time.unscaledTime + 0.5f;   // still settling while they are held
        }

        // One nudge is many small steps, but it should undo as the one move it is. Once the steps have
        // been idle for a moment, the whole of it is logged at once, from where it began, by the
        // block's item id.
        private static Placed _nudgeP;
        private static int _uid;
        private static Vector3 _nudgeFrom;
        public static void FlushNudge()
        {
            if (_nudgeP != null)
            {
                Placed p = _nudgeP;
                Vector3 from = _nudgeFrom;
                _nudgeP = null;
                // A run that ends where it began, within 0.001 units, logs no move.
                if ((p.Pos - from).sqrMagnitude > 1e-6f)
                {
                    int uid = p.Uid;
                    Vector3 to = p.Pos;
                    Undo.Push("moving '" + NameOf(p) + "'", () => MoveUid(uid, from), () => MoveUid(uid, to));
                }
            }
            // Nudge does not save, so the flush saves once for the whole run. A flush with no run
            // pending returns here without saving.
            if (_nudgeAt < 0f) return;
            _nudgeAt = -1f;
            Persist();
        }

        /// <summary>Who goes first, when recordings are set off in turn.</summary>
        public static void SetTag(Placed p, int n)
        {
            if (p == null || p.Tag == n) return;
            {
                int uid = p.Uid;
                int old = p.Tag, nw = n;
                Undo.Push("order of '" + NameOf(p) + "'",
                          () => { Placed q = ByUid(uid); if (q != null) SetTag(q, old); },
                          () => { Placed q = ByUid(uid); if (q != null) SetTag(q, nw); });
            }
            p.Tag = n;
            Persist();

            // A change of order takes effect from the start; otherwise the sequence stays where it was.
            foreach (Placed q in Items) if (!q.Inst.Frozen) { StartFresh(); Plugin.Toast("Order changed: playing from the start in the new order"); return; }
        }

        // ------------------------------------------------------------------ the time-scale scrub

        /// <summary>The blocks within reach of the player, for the time-scale scrub.</summary>
        private static IEnumerable<Placed> NearPlayer()
        {
            if (Player.m_localPlayer == null) yield break;
            float max = Mathf.Max(0f, Plugin.ScrubRadius.Value);
            Vector3 me = Player.m_localPlayer.transform.position;
            // The radius is clamped to 0 or more, and squared for the comparison. A radius of 0
            // only matches a block standing exactly on the player.
            foreach (Placed p in Items) if ((p.Inst.Position - me).sqrMagnitude <= max * max) yield return p;
        }

        /// <summary>Whether turning the scroll wheel should go to a loop rather than to the world.</summary>
        public static bool AnyNear() { foreach (Placed p in NearPlayer()) return true; return false; }

        /// <summary>Scrubs the blocks within reach of the player by the given number of seconds.</summary>
        public static void Scrub(float seconds)
        {
            foreach (Placed p in NearPlayer())
                p.Inst.Scrub(seconds);
        }

        /// <summary>
        /// Sets whether a loop starts from its <b>locked start</b> rather than from the beginning of
        /// its clip. Turning the lock on takes the frame the clip has got to.
        /// </summary>
        public static bool SetLoopFrom(Placed p, bool on)
        {
            if (p == null) return false;
            // The refused state is returned, so a button that already shows the new state goes
            // back to the old one.
            if (!Admin.CanChange) { Admin.Deny(); return !on; }     // the button showed the new state before the answer came back

            bool wasOn = p.LoopFrom;
            float wasStart = p.StartT;

            if (on)
            {
                // The current frame is taken when the clip is past 0.05 s or there is no start
                // yet. For example, at 0.03 s with a start of 2.0 the 2.0 is kept.
                float now = p.Inst.Now;
                if (now > 0.05f || p.StartT <= 0f)
                { p.StartT = now; p.Inst.SetStart(now); }
                // With no start past 0 the lock is refused, and nothing is changed or logged.
                if (p.StartT <= 0f)
                {
                    Plugin.Toast("Scrub to the frame that should start the loop first, then lock it");
                    return false;
                }
            }
            p.LoopFrom = on;
            p.Inst.SetLoopFromStart(on);

            // Logged, so a too-fast scroll that locked a loop can be taken back; undo puts back the
            // lock and the frame it starts at, which is what a lock is and nothing else.
            if (wasOn != on)
            {
                int uid = p.Uid;
                float nowStart = p.StartT;
                Undo.Push("loop lock of '" + NameOf(p) + "'",
                          () => LockUid(uid, wasOn, wasStart),
                          () => LockUid(uid, on, nowStart));
            }
            Persist();
            Plugin.Toast(on ? "Loop now starts at the locked frame" : "Loop starts at the original start again");
            return on;
        }

        /// <summary>Hides a loop's objects without stopping anything still running.</summary>
        public static void SetInvis(Placed p, bool on)
        {
            if (p == null) return;
            if (p.Invis != on)
            {
                int uid = p.Uid;
                bool old = p.Invis;
                Undo.Push("hiding of '" + NameOf(p) + "'",
                          () => { Placed q = ByUid(uid); if (q != null) SetInvis(q, old); },
                          () => { Placed q = ByUid(uid); if (q != null) SetInvis(q, !old); });
            }
            p.Invis = on;
            p.Inst.Hidden = on;
            Persist();
        }

        /// <summary>
        /// Freezes a recording where it stands, or sets it free again. Remembered with the block.
        /// </summary>
        public static void ToggleStill(Placed p)
        {
            if (p == null) return;
            bool on = !p.Inst.Still;
            int uid = p.Uid;
            Undo.Push((on ? "freezing '" : "unfreezing '") + NameOf(p) + "'",
                () => { Placed q = ByUid(uid); if (q != null) { q.Inst.SetStill(!on); Persist(); } },
                () => { Placed q = ByUid(uid); if (q != null) { q.Inst.SetStill(on); Persist(); } });
            p.Inst.SetStill(on);
            Persist();
            Plugin.Toast(on ? "'" + NameOf(p) + "' is frozen" : "'" + NameOf(p) + "' is free again");
        }

        /// <summary>Mutes a recording's sound, or lets it be heard again. Remembered with the block.</summary>
        public static void ToggleMute(Placed p)
        {
            if (p == null) return;
            bool on = !p.Inst.Muted;
            int uid = p.Uid;
            Undo.Push((on ? "muting '" : "unmuting '") + NameOf(p) + "'",
                () => { Placed q = ByUid(uid); if (q != null) { q.Inst.Muted = !on; Persist(); } },
                () => { Placed q = ByUid(uid); if (q != null) { q.Inst.Muted = on; Persist(); } });
            p.Inst.Muted = on;
            Persist();
            Plugin.Toast(on ? "'" + NameOf(p) + "' is muted" : "'" + NameOf(p) + "' can be heard again");
        }

        /// <summary>Silences every recording's sound at once, or turns sound back on. Not undoable.</summary>
        public static void ToggleAllSound()
        {
            Plugin.PlaySounds.Value = !Plugin.PlaySounds.Value;
            if (!Plugin.PlaySounds.Value) foreach (Placed p in Items) p.Inst.SilenceNow();
            Plugin.Toast(Plugin.PlaySounds.Value ? "Sounds on" : "Sounds off");
        }

        /// <summary>
        /// Sets how fast a block is running, and either takes its speed ramp off or puts one on.
        /// Not logged for undo.
        /// </summary>
        /// <param name="p">The block.</param>
        /// <param name="ts">The speed; 1 is the clip's own, 2 twice as fast.</param>
        /// <param name="ramp">A speed that changes through the clip with time on it, or null.</param>
        /// <param name="persist">Whether to tell the other players; off while several are being put back together.</param>
        /// <remarks>
        /// The speed is per placement, and is stored for the placement so it can be given back to it.
        /// </remarks>
        internal static void ApplySpeed(Placed p, float ts, SpeedRamp ramp, bool persist)
        {
            if (p == null || p.Inst == null) return;
            ts = Mathf.Clamp(ts, -10f, 10f);
            p.Inst.TS = ts;
            // An empty ramp is stored as null. Otherwise the block gets its own clone, so the
            // caller's object can change without affecting the block.
            p.Inst.Ramp = ramp != null && ramp.Any ? ramp.Clone() : null;
            TimeScaleData.Set(p.Rec, p.Pid, _world, ts, p.Inst.Ramp);
            Plugin.Dbg("Time scale: '" + p.Rec.Meta.Name + "' (placement " + p.Pid + ") speed "
                + ts.ToString("0.###") + "x, ramp " + (p.Inst.Ramp != null ? p.Inst.Ramp.P.Count.ToString() + " point(s)" : "none") + ".");
            if (persist) Net.MarkChanged();
        }

        /// <summary>
        /// Sets how fast a block is running, and logs it, so a too-fast scroll can be taken back.
        /// </summary>
        /// <remarks>
        /// Only this placement changes speed. Undo puts back the speed as it was, so a wheel
        /// scrolled too far is undone in one step rather than by scrolling back down again.
        /// </remarks>
        public static void SetTS(Placed p, float ts)
        {
            if (p == null || p.Inst == null) return;
            // The speed is rounded to a thousandth, then clamped to ±10. For example, 1.23456
            // becomes 1.235, and 12 becomes 10.
            ts = Mathf.Clamp(Mathf.Round(ts * 1000f) / 1000f, -10f, 10f);   // a thousandth, so undo lands on it
            // A change smaller than 0.0001 is dropped, with no undo entry and no network mark.
            if (Mathf.Abs(ts - p.Inst.TS) < 0.0001f) return;
            {
                int uid = p.Uid;
                float old = p.Inst.TS, nw = ts;
                Undo.Push("speed of '" + NameOf(p) + "'",
                          () => { Placed q = ByUid(uid); if (q != null) SetTS(q, old); },
                          () => { Placed q = ByUid(uid); if (q != null) SetTS(q, nw); });
            }
            ApplySpeed(p, ts, p.Inst.Ramp, true);
        }

        /// <summary>Turns a block's speed ramp on, off or over, from the graph.</summary>
        public static void SetRamp(Placed p, SpeedRamp ramp)
        {
            if (p == null || p.Inst == null) return;
            SpeedRamp was = p.Inst.Ramp;
            // With no new ramp, or an empty one, it returns only if there was none before either.
            // Otherwise it returns only if the new ramp is the same as the old one.
            if (ramp == null || !ramp.Any ? was == null || !was.Any : ramp.SameAs(was)) return;
            int uid = p.Uid;
            // Both sides are cloned, so later edits to the graph's ramp or the block's ramp cannot
            // alter what undo and redo put back.
            SpeedRamp old = was != null ? was.Clone() : null;
            SpeedRamp nw = ramp != null && ramp.Any ? ramp.Clone() : null;
            Undo.Push("speed ramp of '" + NameOf(p) + "'",
                      () => { Placed q = ByUid(uid); if (q != null) ApplySpeed(q, q.Inst.TS, old, true); },
                      () => { Placed q = ByUid(uid); if (q != null) ApplySpeed(q, q.Inst.TS, nw, true); });
            ApplySpeed(p, p.Inst.TS, nw, true);
        }

        /// <summary>Turns a block's speed up or down by the step.</summary>
        public static void NudgeTS(Placed p, int dir)
        {
            if (p == null || p.Inst == null || p.Inst.Still) return;
            // The step is at least 0.01, so a zero or negative setting still moves the speed.
            float step = Mathf.Max(0.01f, Plugin.TimeScaleStep.Value);
            SetTS(p, p.Inst.TS + dir * step);
        }

        /// <summary>
        /// Gives a placement the speed and ramp saved as a template for its clip in this world,
        /// when sharing is on.
        /// </summary>
        internal static void AdoptSaved(Placed p)
        {
            if (p == null || Plugin.UseSharedTimeScale == null || !Plugin.UseSharedTimeScale.Value) return;
            // This counts the other placements of the same entry (0 for the first copy) and hands
            // the count to Template.
            int n = 0;
            foreach (Placed q in Items)
                if (!ReferenceEquals(q, p) && ReferenceEquals(q.Rec, p.Rec)) n++;
            float ts; SpeedRamp ramp;
            if (TimeScaleData.Template(p.Rec.Meta.Id, _world, n, out ts, out ramp)) ApplySpeed(p, ts, ramp, true);
        }

        /// <summary>Sets how long a block waits before it plays.</summary>
        public static void SetDelay(Placed p, float seconds)
        {
            if (p == null) return;
            // The delay is clamped to between 0 s and one hour.
            seconds = Mathf.Clamp(seconds, 0f, 3600f);
            if (Mathf.Approximately(p.Delay, seconds)) return;
            {
                int uid = p.Uid;
                float old = p.Delay, nw = seconds;
                Undo.Push("delay of '" + NameOf(p) + "'",
                          () => { Placed q = ByUid(uid); if (q != null) SetDelay(q, old); },
                          () => { Placed q = ByUid(uid); if (q != null) SetDelay(q, nw); });
            }
            p.Delay = seconds;
            p.Inst.Delay = seconds;
            Persist();
        }

        /// <summary>
        /// Sends a recording back to the exact place and facing it was started from. The original is
        /// taken away and put back in the same place in the order, with the same delay, visibility
        /// and speed, so nothing else changes. A recording saved before places were remembered has no
        /// start to be sent back to, so it goes where it stands, quantized to the build grid.
        /// </summary>
        public static Placed PlaceAtStart(Placed p)
        {
            FlushNudge();   // a nudge just made is logged first, so it undoes after this
            // The freeze check comes before the null check. A null block fails the first condition
            // and is caught on the next line.
            if (p != null && p.Inst.Still) { Plugin.Toast("This recording is frozen: it stays where it is"); return null; }
            if (p == null) return null;
            int at = Items.IndexOf(p);
            if (at < 0) return null;
            LoopData d = Library.Body(p.Rec);
            if (d == null) return null;

            bool known = d.HasStart;
            Vector3 pos = known ? d.StartPos : p.Pos;
            float yaw = known ? d.StartYaw : p.Rot.eulerAngles.y;
            string how = "Recording placed where it was started";

            if (!known)
            {
                // No saved start: it stays where it stands, lined up with the build grid.
                Quaternion q = Quaternion.Euler(0f, yaw, 0f);
                Positioning.Snap(p.Rec, ref pos, ref q);
                yaw = q.eulerAngles.y;
                how = "This older recording has no saved start: lined up with the build grid where it stands";
            }
            else if (Plugin.RelativePos.Value && _anchorId != null)
            {
                // The first placed recording stays where it is, and the others are lined up with it as
                // it sits now, so moving or turning it puts them all back together.
                Vector3 ap = _anchorPos;
                float ay = _anchorYaw;
                // The anchor's current pose is used while it is still placed, and the pose it was
                // placed with once it is gone.
                if (_anchor != null && Items.Contains(_anchor)) { ap = _anchor.Pos; ay = _anchor.Rot.eulerAngles.y; }

                // The anchor itself is never moved by this, because the others line up against it.
                if (p.Rec.Meta.Id == _anchorId)
                {
                    Plugin.Toast("This is the recording the others line up with");
                    return null;
                }
                if (Positioning.Target(_anchorId, ap, ay, p.Rec.Meta.Id, out pos, out yaw)) how = "Recording placed relative to the first placed one";
                else { pos = d.StartPos; yaw = d.StartYaw; how = "Not linked to the first placed recording: placed where it was started"; }
            }

            // Remember the state to put back if this is undone; the new block takes the old one's uid.
            PState before = Cap(p);

            // Place adds the new block at the end of Items and does not save. The save comes once
            // everything below is done.
            Placed np = Place(p.Rec, pos, Quaternion.Euler(0f, yaw, 0f), p.Tag, false, 0f, p.LoopFrom, p.StartT);
            if (np == null) return null;
            // The old item id carries over, so undo entries already logged for this block reach
            // the new one through ByUid.
            np.Uid = p.Uid;
            np.Pid = p.Pid;   // the same placement, so its own time-scale carries over
            if (_anchor == p) _anchor = np;   // the others line up with the anchor where it now stands
            ApplySpeed(np, p.Inst.TS, p.Inst.Ramp, false);

            // Same order in the list, so the tag order that decides the sequence is unchanged.
            Items.Remove(np); Items.Remove(p);
            Destroy(p);
            Items.Insert(Mathf.Min(at, Items.Count), np);
            np.Group = p.Group;
            np.Invis = p.Invis; np.Inst.Hidden = p.Invis;
            np.Inst.Muted = p.Inst.Muted;          // Place makes the clock; mute it last
            np.Delay = p.Delay; np.Inst.Delay = p.Delay;
            np.Inst.ResetToStart();

            Instances.PState after = Cap(np);
            Undo.Push("placing '" + NameOf(np) + "' at its start",
                () => { RemoveUid(before.Uid, false); Make(before); },
                () => { RemoveUid(after.Uid, false); Make(after); });

            Persist();
            Plugin.Toast(how);
            return np;
        }

        /// <summary>
        /// Tells a locked loop where it must start from now on, without ending the pass that is running.
        /// </summary>
        public static void SetStartFrame(Placed p, float t, bool persist)
        {
            if (p == null || !p.LoopFrom) return;
            p.Inst.SetStart(t);
            p.StartT = p.Inst.StartT;
            if (persist) Persist();
        }

        public static void SetGroup(Placed p, int n)
        {
            if (p == null || p.Group == n) return;
            {
                int uid = p.Uid;
                int old = p.Group, nw = n;
                Undo.Push("group of '" + NameOf(p) + "'",
                          () => { Placed q = ByUid(uid); if (q != null) SetGroup(q, old); },
                          () => { Placed q = ByUid(uid); if (q != null) SetGroup(q, nw); });
            }
            p.Group = n;
            Persist();
        }

        private static List<Placed> InGroup(int g)
        {
            List<Placed> l = new List<Placed>();
            // Group 0 stands for every block, whatever its group.
            foreach (Placed p in Items) if (g == 0 || p.Group == g) l.Add(p);
            return l;
        }

        /// <summary>Whether any recording in the group is running, to show as its button's state.</summary>
        public static bool GroupPlaying(int g)
        {
            foreach (Placed p in InGroup(g)) if (p.Inst.On) return true;
            return false;
        }

        /// <summary>Pauses or restarts a group from its own button, independently of the others.</summary>
        public static void GroupToggle(int g)
        {
            // Group 0 is every block, so it uses the global play toggle.
            if (g == 0) { TogglePlay(); return; }

            List<Placed> l = InGroup(g);
            if (l.Count == 0) { Plugin.Toast("No recordings in group " + g); return; }

            if (GroupPlaying(g))
            {
                // Only the running blocks are paused, so the others stay as they were.
                foreach (Placed p in l) if (p.Inst.On) p.Inst.Pause();
                Plugin.Toast("Group " + g + " paused");
            }
            else
            {
                foreach (Placed p in l) TogglePause(p);
                Plugin.Toast("Group " + g + " playing");
            }
        }

        /// <summary>Sets each block in a group back to the start of its loop, and leaves them where they are.</summary>
        public static void GroupReset(int g)
        {
            if (g == 0)
            {
                if (GroupPlaying(0)) StartFresh();
                else { foreach (Placed p in Items) p.Inst.ResetToStart(); }
                return;
            }

            List<Placed> l = InGroup(g);
            if (l.Count == 0) { Plugin.Toast("No recordings in group " + g); return; }
            foreach (Placed p in l) ResetOne(p);
        }

        /// <summary>
        /// Sets one block back to the start of its loop, and leaves it where it is; if it was running,
        /// it carries straight on from the beginning.
        /// </summary>
        public static void ResetOne(Placed p)
        {
            // Whether it was running is read before the reset, because the reset may stop it.
            bool was = p.Inst.On;
            p.Inst.ResetToStart();
            if (was) p.Inst.Play(false);
        }

        /// <summary>
        /// Starts or pauses a set of blocks together: if any of them is running, the running ones are
        /// paused, otherwise each is played. Whatever is stopped stays where it has got to, so playing
        /// it again carries on from there.
        /// </summary>
        public static void ToggleMany(List<Placed> l)
        {
            if (l == null || l.Count == 0) return;

            bool anyOn = false;
            foreach (Placed p in l) if (p.Inst.On) { anyOn = true; break; }

            foreach (Placed p in l)
            {
                if (anyOn) { if (p.Inst.On) p.Inst.Pause(); }
                else TogglePause(p);
            }

            if (l.Count > 1) Plugin.Toast(l.Count + (anyOn ? " recordings paused" : " recordings playing"));
        }

        public static void TogglePause(Placed p)
        {
            if (p.Inst.On) { p.Inst.Pause(); return; }

            // A recording paused part way carries on from where it got to; one that is done or never
            // started plays from the start.
            if ((p.Inst.Started || p.Inst.Scrubbed) && !p.Inst.Done)
            {
                p.Inst.Resume();
                return;
            }
            p.Inst.Play(false);   // never played this pass: start it from its first moment, the way Space does
        }

        /// <param name="placeT">
        /// Where in the clip it starts, for one put back where it was broken off; a small number of
        /// seconds.
        /// </param>
        public static Placed Place(RecEntry rec, Vector3 pos, Quaternion rot, int tag, bool persist, float placeT = 0f,
                                    bool loopFrom = false, float startT = -1f)
        {
            if (!Plugin.PlaybackOn.Value)
            {
                Plugin.Toast("Placing recordings is switched off in the settings");
                return null;
            }

            LoopData data = Library.Body(rec);
            if (data == null || data.Segments.Count == 0) return null;

            Placed p = new Placed
            {
                Rec = rec, Pos = pos, Rot = rot, Tag = tag,
                Key = Net.KeyOf(rec.Meta.Id, pos, rot)
            };
            p.Inst = new LoopInstance(data, pos, rot, placeT, false);
            // Taken from the clip after its constructor has applied placeT, so the save holds the
            // time it actually starts at.
            p.PlaceT = p.Inst.StartT;   // what its 'back to the start' gives where it was placed from, to keep in the save
            if (startT >= 0f) p.Inst.SetStart(startT);   // a lock already in hand, so the first play starts at it
            // A lock is kept only with a start past 0; a lock at 0 would be the same as no lock.
            p.Inst.LoopFromStart = loopFrom && p.Inst.StartT > 0f;
            p.StartT = p.Inst.StartT;
            p.LoopFrom = p.Inst.LoopFromStart;
            // Item ids count up from 1 and are not reused within a session. Make and PlaceAtStart
            // write an earlier id back over the new one.
            p.Uid = ++_uid;
            // The first 8 hex digits of a new GUID, so every placement gets a fresh id, even a
            // second copy of the same recording.
            p.Pid = Guid.NewGuid().ToString("N").Substring(0, 8);   // its own; a copy of the same recording is not the same placement
            MakeTarget(p);

            // The first block in an empty list becomes the anchor. Its entry and pose are kept
            // apart from the block, so the pose survives the block's removal.
            if (Items.Count == 0)
            {
                _anchor = p;
                _anchorId = rec.Meta.Id;
                _anchorPos = pos;
                _anchorYaw = rot.eulerAngles.y;
            }

            Items.Add(p);
            Plugin.Dbg("Placed recording '" + rec.Meta.Name + "' at " + pos + " (starts at " + p.Inst.Position + ")");

            // Lets other mods know a loop was placed. Harmless with nothing listening.
            Compat.Announce("ct_placed", pos, rec.Meta.Name);

            if (persist) Persist();
            return p;
        }

        /// <summary>
        /// A target for enemies: a StaticTarget set as primary and random target, which moves with
        /// the recording each frame.
        /// </summary>
        private static void MakeTarget(Placed p)
        {
            // NameToLayer gives -1 for a missing layer. In that case the target stays on the
            // default layer, and the lookup runs again on the next call.
            if (_targetLayer < 0) _targetLayer = LayerMask.NameToLayer("piece_nonsolid");

            GameObject go = new GameObject("ContentToolsTarget");
            go.transform.position = p.Pos;
            if (_targetLayer >= 0) go.layer = _targetLayer;

            CapsuleCollider col = go.AddComponent<CapsuleCollider>();
            // Direction 1 is Unity's Y axis. A height of 1.8 centred at 0.9 makes a standing
            // capsule from the placement's feet up to 1.8.
            col.direction = 1;
            col.height = 1.8f;
            col.radius = 0.4f;
            col.center = new Vector3(0f, 0.9f, 0f);
            col.isTrigger = false;

            StaticTarget st = go.AddComponent<StaticTarget>();
            st.m_primaryTarget = true;
            st.m_randomTarget = true;

            RecTarget hit = go.AddComponent<RecTarget>();
            hit.Owner = p;

            p.Target = go;
            p.Static = st;
            p.Hit = hit;
        }

        public static void Remove(Placed p, bool poof)
        {
            int i = Items.IndexOf(p);
            if (i < 0) return;
            Items.RemoveAt(i);
            Compat.Announce("ct_removed", p.Inst.Position, p.Rec != null ? p.Rec.Meta.Name : "");
            if (poof)
            {
                // The poof carries a light, and many of them in one frame is costly, so only a few
                // get one when a budget is set; the rest poof without.
                bool ok = _budget > 0;
                if (_budget != int.MaxValue) _budget--;
                Fx.Poof(p.Inst.Position, ok);
            }
            Destroy(p);
            // The speed stored under this placement id is dropped along with the block.
            TimeScaleData.Forget(p.Rec != null ? p.Rec.Meta.Id : null, p.Pid);   // its speed does not go on to the next recording put in its place
            if (Items.Count == 0) _anchorId = null;
            Persist();
        }

        private static void Destroy(Placed p)
        {
            if (p.Inst != null) p.Inst.Destroy();
            if (p.Target != null) UnityEngine.Object.Destroy(p.Target);
        }

        public static void RemoveRec(string id)
        {
            // The loop runs over a copy because Remove takes blocks out of Items.
            foreach (Placed p in Items.ToArray())
                if (p.Rec.Meta.Id == id) Remove(p, true);
        }

        /// <summary>
        /// Tells every placed block to tear down whatever effect it had standing in the world.
        /// </summary>
        public static int ClearAllEffects()
        {
            int n = 0;
            foreach (Placed p in Items)
                if (p.Inst != null) n += p.Inst.ClearEffects();
            return n;
        }

        public static void StopAll()
        {
            if (Items.Count == 0) { Plugin.Toast("No placed recordings"); return; }

            int was = Items.Count;

            // Undoing this brings them all back at once: every one is captured first, so the undo
            // can put each of them back.
            List<PState> all = new List<PState>();
            // Every block is captured before any is removed, because Remove destroys the instances
            // Cap reads from.
            foreach (Placed p in Items) all.Add(Cap(p));
            Undo.Push("removing " + was + " placed recording(s)",
                () => { foreach (PState s in all) Make(s); },
                () => { foreach (PState s in all) RemoveUid(s.Uid, true); });

            // The budget goes back to no limit right after, so later single removals always get
            // their light.
            _budget = 8;           // only a few of this batch get a light; the rest poof without
            foreach (Placed p in Items.ToArray())
                Remove(p, true);
            _budget = int.MaxValue;

            _sequence = false;
            _paused = false;
            Plugin.Toast("Removed " + was + " placed recording(s)");
        }

        /// <summary>Puts every placed recording away without deleting them, to go back to the world list.</summary>
        public static void Suspend()
        {
            ClearAll();
            // Clearing the world name makes the next Tick see a change of world and load the file
            // again.
            _world = null;          // so the same world is read again next time
        }

        private static void ClearAll()
        {
            foreach (Placed p in Items) Destroy(p);
            Items.Clear();
            _anchorId = null;
            _sequence = false;
            _paused = false;
        }

        private static bool _paused;
        private static bool _sequence;
        private static int _gi;

        /// <summary>
        /// Pauses the recordings that are running, or, with none running, resumes the ones that were
        /// paused part way; failing that, starts every recording from the start.
        /// </summary>
        public static void TogglePlay()
        {
            if (Items.Count == 0) { Plugin.Toast("No placed recordings"); return; }

            bool any = false;
            foreach (Placed p in Items) if (p.Inst.On) { any = true; break; }

            if (any)
            {
                foreach (Placed p in Items) if (p.Inst.On) p.Inst.Pause();
                _paused = true;
                Plugin.Toast("Recordings paused");
                return;
            }

            // Resuming applies only after a pause made here. If no block could resume, everything
            // starts fresh.
            if (_paused)
            {
                _paused = false;
                bool resumed = false;
                foreach (Placed p in Items)
                {
                    // Paused mid-play: carries on from the frame it had got to in this pass.
                    // Stopped or never played: it has no pass to resume, so goes through StartFresh below.
                    // In a sequence, a later order number waits for its turn.
                    if ((p.Inst.Started || p.Inst.Scrubbed) && !p.Inst.Done && (!_sequence || p.Tag <= _groups[_gi])) { p.Inst.Resume(); resumed = true; }
                }
                if (resumed) { Plugin.Toast("Recordings playing"); return; }
            }

            StartFresh();
        }

        /// <summary>
        /// Puts every recording back to the start and plays them, picking out the tags present to
        /// decide whether a sequence applies: with only tag 0 in use they all play at once,
        /// otherwise they play in order of their tags.
        /// </summary>
        private static void StartFresh()
        {
            foreach (Placed p in Items)
            {
                // A scrubbed one is held where it was scrubbed to, the rest go back to the start.
                if (p.Inst.Scrubbed) p.Inst.Hold();
                else p.Inst.ResetToStart();
            }

            // The distinct tags in ascending order. For example, tags 5, 0, 2, 5 give groups [0,
            // 2, 5], so tag 0 plays first. Only a single group that is tag 0 plays everything at
            // once.
            SortedDictionary<int, bool> seen = new SortedDictionary<int, bool>();
            foreach (Placed p in Items) seen[p.Tag] = true;
            _groups = new List<int>(seen.Keys);
            _sequence = _groups.Count != 1 || _groups[0] != 0;
            _paused = false;

            if (!_sequence)
            {
                foreach (Placed p in Items) p.Inst.Play(false);
                Plugin.Toast("Recordings playing");
            }
            else
            {
                _gi = 0;
                PlayGroup();
                Plugin.Toast("Recordings playing in order");
            }
        }

        private static void PlayGroup()
        {
            int tag = _groups[_gi];
            // With keep-looping on, each recording in the group keeps looping; otherwise it plays once.
            bool keep = Plugin.UseKeepLooping;
            // Play gets true when keep-looping is off and false when it is on, so the same call
            // covers both the play-once and the keep-looping case.
            foreach (Placed p in Items) if (p.Tag == tag) p.Inst.Play(!keep);
        }

        /// <summary>
        /// Moves the sequence to the next tag once every recording of the current one has finished
        /// (its pass, with keep-looping on). Frozen ones are not waited for.
        ///
        /// When the last tag has finished, the sequence starts over from the first where
        /// "Repeat sequence" is on and keep-looping is off, or ends.
        /// </summary>
        private static void SequenceTick()
        {
            if (!_sequence || _paused || _groups.Count == 0) return;

            int tag = _groups[_gi];
            bool keep = Plugin.UseKeepLooping;
            foreach (Placed p in Items)
                if (p.Tag == tag && !p.Inst.Still && !(keep ? p.Inst.PassDone : p.Inst.Done)) return;

            _gi++;
            if (_gi >= _groups.Count)
            {
                // With keep-looping on, the sequence ends after the last tag even when repeat is
                // on.
                if (keep || !Plugin.UseSequenceLoops) { _sequence = false; return; }

                // Back to the start for a clean run.
                foreach (Placed p in Items) p.Inst.ResetToStart();
                _gi = 0;
            }

            PlayGroup();
        }

        // The world the placements belong to; a change of world loads that world's own file.
        private static string _world;

        /// <summary>
        /// Whether an open window should hold waiting recordings back: the controls when not
        /// minimized, or the actor window.
        /// </summary>
        internal static bool HoldStart
        {
            get { return Plugin.WaitForMenu != null && Plugin.WaitForMenu.Value && (Controls.Opened && !Controls.Mini || ActorUi.Opened); }
        }

        public static void Tick()
        {
            // Released when the controls close or the game gets on with it, whichever comes first.
            if (!HoldStart)
                foreach (Placed p in Items) if (p.Inst.Waiting) p.Inst.ReleaseWait();

            // No local player: nothing is kept placed until there is one again.
            if (Player.m_localPlayer == null)
            {
                // Without a player the blocks are destroyed but not removed from the file, and the
                // null world makes the next frame with a player load them again.
                if (Items.Count > 0) ClearAll();
                _world = null;
                return;
            }
            // With no world loaded the name is "", which still counts as a world and is different
            // from null.
            string world = ZNet.World != null ? ZNet.World.m_name : "";
            if (_world != world)
            {
                _world = world;
                ClearAll();
                Undo.Clear();   // its steps point at item ids that the reload does not keep
                // Read whatever this world last had placed, which is how a restart finds them where they
                // were. A follower gets its placements from the host instead.
                if (!Admin.Follower) LoadPlaced();
            }

            // An arrow nudge is logged here rather than on the keypress, so an undo with the arrows
            // held down does not take back one painful step at a time: the group gets one undo.
            if (_nudgeAt >= 0f && Time.unscaledTime >= _nudgeAt) FlushNudge();

            if (Items.Count == 0) return;
            // What this frame costs, where it goes and what is responsible.
            Prof.BeginFrame();

            // Each block is told whether it is beyond the far distance from the player; 0 turns that off.
            float far = Plugin.FarDistance.Value;
            // A far distance of 0 or less becomes float.MaxValue, so no block is ever counted as
            // away.
            float farSqr = far > 0f ? far * far : float.MaxValue;
            Vector3 from = Player.m_localPlayer.transform.position;
            bool ghost = Plugin.GhostRecordings.Value || MobPatches.Passive();
            // This runs backwards because RemoveUndoable can take Items[i] out during the loop.
            // Counting down, the blocks still to visit keep their indexes.
            for (int i = Items.Count - 1; i >= 0; i--)
            {
                Placed p = Items[i];
                bool away = (p.Pos - from).sqrMagnitude > farSqr;
                Prof.Seen(away);
                p.Inst.Update(Plugin.PlayDt, away);
                if (p.Target != null) p.Target.transform.position = p.Inst.Position;
                // The flags are written only when they disagree with the ghost setting. For
                // example, ghost on with the primary flag still true turns both flags off.
                if (p.Static != null && p.Static.m_primaryTarget == ghost)
                {
                    // Only changed when the setting changes, not every frame. Ghosted recordings, or
                    // passive mobs, make the block no target for enemies.
                    p.Static.m_primaryTarget = !ghost;
                    p.Static.m_randomTarget = !ghost;
                }

                // Hit: the block is removed, and the removal can be undone.
                if (p.Hit != null && p.Hit.Hit) RemoveUndoable(p);
            }

            // Only the side that is in control moves the sequence on; the others just update their
            // blocks.
            if (Net.Controlling) SequenceTick();

            // Blocks placed, and how many live items are running among them.
            if (Prof.On)
            {
                int live = 0;
                foreach (Placed p in Items) live += p.Inst.LiveCount;
                Prof.EndFrame(Items.Count, live);
            }
        }

        /// <summary>
        /// The enemy target of the block closest to a position, and how far away. Nothing when there
        /// are none, when recordings are ghosted, or when mobs are passive; frozen ones are skipped.
        /// </summary>
        public static StaticTarget Nearest(Vector3 from, out float distance)
        {
            StaticTarget best = null;
            distance = float.MaxValue;
            if (Plugin.GhostRecordings.Value || MobPatches.Passive()) return best;
            foreach (Placed p in Items)
            {
                if (p.Static == null || p.Inst.Frozen) continue;
                // A strictly smaller distance wins, so on a tie the block earlier in the list is
                // kept.
                float d = Vector3.Distance(p.Static.transform.position, from);
                if (d < distance) { distance = d; best = p.Static; }
            }
            return best;
        }

        // ------------------------------------------------------------------ placement persistence

        /// <summary>
        /// Makes the blocks match the given list (where an entry was removed, its placements go with it),
        /// without dropping one that is already there. By its key, so a placement that has not moved
        /// keeps its loop running; a manager rebuild in the middle of that would be plainly visible.
        /// </summary>
        internal static void SyncTo(List<Net.Item> want)
        {
            // Live blocks are matched by their network key. If two blocks share a key, the later
            // one in the list wins.
            Dictionary<int, Placed> have = new Dictionary<int, Placed>();
            foreach (Placed p in Items) have[p.Key] = p;
            HashSet<int> keep = new HashSet<int>();
            // Wanted items whose entry is missing from the library are dropped here, and their
            // blocks with them.
            foreach (Net.Item it in want) if (Library.Get(it.Id) != null) keep.Add(it.Key);

            // Gone from the host's world entirely.
            foreach (Placed p in Items.ToArray())
                if (!keep.Contains(p.Key)) { Items.Remove(p); Destroy(p); have.Remove(p.Key); }

            List<Placed> list = new List<Placed>();
            foreach (Net.Item it in want)
            {
                RecEntry r = Library.Get(it.Id);
                if (r == null) continue;

                Placed p;
                if (!have.TryGetValue(it.Key, out p))
                {
                    p = Place(r, it.Pos, it.Rot, it.Tag, false, it.PlaceT, it.LoopFrom, it.StartT);
                    if (p == null) continue;
                    p.Key = it.Key;   // the sender's key, which stays the same when it is nudged
                    have[it.Key] = p;
                }

                // Shift takes the difference from the old position, so it must run before Pos is
                // overwritten.
                if ((p.Pos - it.Pos).sqrMagnitude > 1e-6f)
                {
                    p.Inst.Shift(it.Pos - p.Pos);
                    p.Pos = it.Pos;
                    if (p.Target != null) p.Target.transform.position = p.Inst.Position;
                }
                p.Tag = it.Tag;
                p.Group = it.Group;
                if (Mathf.Abs(p.Delay - it.Delay) > 0.001f) { p.Delay = it.Delay; p.Inst.Delay = it.Delay; }
                if (Mathf.Abs(p.StartT - it.StartT) > 0.001f) { p.StartT = it.StartT; p.Inst.SetStart(it.StartT); }
                if (p.LoopFrom != it.LoopFrom) { p.LoopFrom = it.LoopFrom; p.Inst.SetLoopFromStart(it.LoopFrom); }
                list.Add(p);
            }
            // The final order follows the host's list, and the tag order of sequences depends on
            // it.
            Items.Clear();
            Items.AddRange(list);
        }

        /// <summary>Takes everything away, for a refresh that is going to restore it from scratch.</summary>
        internal static void Rebuild()
        {
            foreach (Placed p in Items) Destroy(p);
            Items.Clear();
        }

        /// <summary>The placed block nearest a position, within a distance.</summary>
        public static Placed NearestPlaced(Vector3 from, float within)
        {
            Placed best = null;
            // The search radius is compared squared. An equal distance later in the list takes the
            // place of the earlier one.
            float bestSqr = within * within;
            foreach (Placed p in Items)
            {
                float d = (p.Inst.Position - from).sqrMagnitude;
                if (d <= bestSqr) { bestSqr = d; best = p; }
            }
            return best;
        }

        /// <summary>
        /// Matched by reference to the block's hit component.
        /// </summary>
        public static Placed Find(RecTarget t)
        {
            foreach (Placed p in Items) if (ReferenceEquals(p.Hit, t)) return p;
            return null;
        }

        private static string FilePath()
        {
            string world = (_world ?? "").Trim();
            foreach (char c in Path.GetInvalidFileNameChars()) world = world.Replace(c, '_');
            return Path.Combine(Plugin.LocalDir, "placed_" + world + ".txt");
        }

        public static void Persist()
        {
            // With no world there is no file to write to, so nothing is saved and nothing is
            // marked as changed.
            if (_world == null) return;
            // Marked as changed for the network before the follower check, so a follower's change
            // still goes to the host even though it writes no file.
            Net.MarkChanged();
            // A follower takes its list from the host and writes no file of its own.
            if (Admin.Follower) return;
            try
            {
                List<string> lines = new List<string>();
                CultureInfo inv = CultureInfo.InvariantCulture;
                // One line per block, nineteen fields split by ';': entry id, position x y z,
                // rotation x y z w, tag, group, locked start, lock flag, place time, hidden,
                // delay, frozen, muted, clip time, placement id. The loader reads them by these
                // indexes, so a new field must go on the end.
                foreach (Placed p in Items)
                    lines.Add(string.Join(";", new string[]
                    {
                        p.Rec.Meta.Id,
                        p.Pos.x.ToString("R", inv), p.Pos.y.ToString("R", inv), p.Pos.z.ToString("R", inv),
                        p.Rot.x.ToString("R", inv), p.Rot.y.ToString("R", inv), p.Rot.z.ToString("R", inv), p.Rot.w.ToString("R", inv),
                        p.Tag.ToString(inv), p.Group.ToString(inv), p.StartT.ToString("R", inv), p.LoopFrom ? "1" : "0",
                        p.PlaceT.ToString("R", inv), p.Invis ? "1" : "0",
                        p.Delay.ToString("R", inv),
                        p.Inst.Still ? "1" : "0", p.Inst.Muted ? "1" : "0",
                        p.Inst.Now.ToString("R", inv),   // when it was frozen, so it picks up from the same time
                        p.Pid ?? ""                      // its own speed, when it was set separately from the recording's
                    }));

                Directory.CreateDirectory(Plugin.DataDir);
                // An empty list deletes the file rather than leaving an empty one behind.
                if (lines.Count == 0) { if (File.Exists(FilePath())) File.Delete(FilePath()); }
                else File.WriteAllLines(FilePath(), lines.ToArray());
            }
            catch (Exception e) { Plugin.Warn("Could not save the placed recordings: " + e.Message); }
        }

        private static void LoadPlaced()
        {
            try
            {
                string path = FilePath();
                if (!File.Exists(path)) return;
                CultureInfo inv = CultureInfo.InvariantCulture;
                bool upgraded = false;   // a line in an older form: the file is written back in the newer one
                foreach (string line in File.ReadAllLines(path))
                {
                    string[] f = line.Split(';');
                    // Id, position, rotation and tag (fields 0 to 8) are the least a line needs;
                    // anything shorter is skipped. Each later field is read only when the line is
                    // long enough to hold it.
                    if (f.Length < 9) continue;

                    RecEntry r = Library.Get(f[0]);
                    if (r == null) continue;

                    // A field that does not parse throws. The catch below then ends the load at
                    // that line, and the lines read before it stay placed.
                    Vector3 pos = new Vector3(float.Parse(f[1], inv), float.Parse(f[2], inv), float.Parse(f[3], inv));
                    Quaternion rot = new Quaternion(float.Parse(f[4], inv), float.Parse(f[5], inv), float.Parse(f[6], inv), float.Parse(f[7], inv));
                    float startT = f.Length >= 12 ? float.Parse(f[10], inv) : 0f;       // lock time on the clip
                    bool loopFrom = f.Length >= 12 && f[11] == "1";
                    // A line without a place time (fewer than 13 fields) uses its locked start, or
                    // 0 with no lock, as the time it starts from.
                    float placeT = f.Length >= 13 ? float.Parse(f[12], inv) : startT;   // a block saved before
                                                                                       // this ran where it began

                    Placed p = Place(r, pos, rot, int.Parse(f[8], inv), false, placeT, loopFrom, startT);
                    // A placed line without field 18, or with it empty, sets the flag. The file is
                    // then written once more at the end, with the new placement id Place gave it.
                    if (p != null && !(f.Length >= 19 && f[18].Length > 0)) upgraded = true;   // saved before each had its own
                    if (p != null && f.Length >= 19 && f[18].Length > 0)
                    {
                        p.Pid = f[18];
                        float ts; SpeedRamp ramp;
                        if (TimeScaleData.Get(r.Meta.Id, p.Pid, out ts, out ramp)) ApplySpeed(p, ts, ramp, false);
                    }
                    if (p != null && f.Length >= 10) p.Group = int.Parse(f[9], inv);
                    if (p != null && f.Length >= 14 && f[13] == "1") { p.Invis = true; p.Inst.Hidden = true; }
                    if (p != null && f.Length >= 17 && f[16] == "1") p.Inst.Muted = true;
                    // Frozen needs at least 18 fields, because field 17 holds the clip time. It
                    // seeks first, then holds, then freezes, so the freeze keeps the frame it was
                    // saved at rather than the start.
                    if (p != null && f.Length >= 18 && f[15] == "1")   // frozen, and where it had got to
                    {
                        float heldAt;
                        if (float.TryParse(f[17], System.Globalization.NumberStyles.Float,
                                           System.Globalization.CultureInfo.InvariantCulture, out heldAt) && heldAt > 0.001f)
                            p.Inst.SeekTo(heldAt);
                        p.Inst.Hold();
                        p.Inst.SetStill(true);
                    }
                    float d;
                    // Only a positive delay is applied. A missing or unreadable field leaves the
                    // block with no delay.
                    if (p != null && f.Length >= 15 && float.TryParse(f[14], NumberStyles.Float, inv, out d) && d > 0f)
                    { p.Delay = d; p.Inst.Delay = d; }
                }
                // Written back in the newer form, so each placement keeps its own id from now on.
                if (upgraded) Persist();
            }
            catch (Exception e) { Plugin.Warn("Could not load the placed recordings: " + e.Message); }
        }
    }
}
