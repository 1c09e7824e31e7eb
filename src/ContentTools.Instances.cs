using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace Quariza.ContentTools
{
    /// <summary>Owns the placed copies: spawning, saving per world, and the keys used by Send and
    /// Slots to mean "the same thing" without owning a single native field.</summary>
    internal static class Instances
    {
        /// <summary>
        /// The list order is the play and save order. PlaceAtStart and SyncTo rebuild it in place
        /// so that order is kept.
        /// </summary>
        private static readonly List<Placed> Items = new List<Placed>();
        private static string _world;
        private static bool _paused;
        private static List<int> _groups = new List<int>();
        private static bool _sequence;
        private static int _gi;
        private static int _targetLayer = -1;
        private static Placed _anchor;
        private static string _anchorId;
        private static Vector3 _anchorPos;
        private static float _anchorYaw;

        // How many poof effects may still be spawned this frame. Two were being spawned
        // per removed recording (an inner and an outer burst) and a "delete all" of
        // several dozen spawned a couple of hundred at once, which is what pushes the
        // game's sync processing onto the rendering frame and freezes everyone.
        private static int _budget = int.MaxValue;

        /// <summary>Does this place hold any copies at all? Send asks before converting
        /// the sequence, so it can clear only a place that actually has copies in it
        /// rather than fanning out when its own local flag happens to be stale.</summary>
        public static bool Any => Items.Count > 0;

        /// <summary>The copies alive on this machine right now. Spawned copies are native
        /// objects (the mastercopy stashed inside is a main-scene one, which nulls in the
        /// lobby), so this is what the slot summary reads to say where things sit.</summary>
        public static IList<Placed> List => Items;

        // Moving a copy re-anchors its record at once (so the next frame does not snap
        // it back), while the Undo step is pushed only when the move ends, so a long
        // drag with the gizmo is one step rather than one per frame. The timer is reset
        // by every nudge, which is what gives the grab-drag its "this move is over".
        private static Placed _nudgeP;
        private static Vector3 _nudgeFrom;
        private static float _nudgeAt = -1f;
        private static int _uid;

        /// <summary>
        /// Moves a copy by d at once. The undo step is pushed only once no nudge has come for half
        /// a second.
        /// </summary>
        public static void Nudge(Placed p, Vector3 d)
        {
            // A zero delta returns before the timer is touched, so it neither starts nor extends a
            // drag.
            if (p == null || !Items.Contains(p) || d == Vector3.zero) return;
            if (!Admin.CanChange) { Admin.Deny(); return; }
            // A nudge to a different copy closes the open drag of the previous one first, so each
            // copy's move becomes its own undo step.
            if (_nudgeP != null && !ReferenceEquals(_nudgeP, p)) FlushNudge();
            // The drag's starting point is taken from the first nudge only. Later nudges of the
            // same copy add to the same step.
            if (_nudgeP == null) { _nudgeP = p; _nudgeFrom = p.Pos; }
            p.Pos += d;
            p.Inst.Shift(d);
            // The hit target follows the played position rather than p.Pos, so it stays on the
            // body while the copy animates.
            if (p.Target != null) p.Target.transform.position = p.Inst.Position;
            // Every nudge pushes the deadline back. For example, nudges 0.3 s apart keep one drag
            // open until 0.5 s after the last one.
            _nudgeAt = Time.unscaledTime + 0.5f;
        }

        /// <summary>Push the finished move as one undoable step, from where the copy was
        /// when the drag began to where it is now. Called when the timer lapses and before
        /// anything else that reads the undo stack, so the order on the stack stays true.</summary>
        public static void FlushNudge()
        {
            if (_nudgeP != null)
            {
                var p = _nudgeP;
                var from = _nudgeFrom;
                _nudgeP = null;
                // A squared distance of 1e-6 is a millimetre of travel. A drag that ends where it
                // began pushes no step.
                if ((p.Pos - from).sqrMagnitude > 1e-6f)
                {
                    // The closures capture the uid and not the Placed, because a copy rebuilt by
                    // undo is a new object that keeps the same uid.
                    int uid = p.Uid;
                    Vector3 to = p.Pos;
                    Undo.Push("moving '" + NameOf(p) + "'", () => MoveUid(uid, from), () => MoveUid(uid, to));
                }
            }
            // This only persists when a drag was pending. A second call right after returns here
            // and does not save twice.
            if (_nudgeAt < 0f) return;
            _nudgeAt = -1f;
            Persist();
        }

        /// <summary>
        /// Sets the order tag of a copy. If anything is playing, the whole sequence restarts so the
        /// new order applies.
        /// </summary>
        public static void SetTag(Placed p, int n)
        {
            if (p == null || p.Tag == n) return;
            int uid = p.Uid, oldTag = p.Tag, newTag = n;
            Undo.Push("order of '" + NameOf(p) + "'", () => { Placed q = ByUid(uid); if (q != null) SetTag(q, oldTag); }, () => { Placed q = ByUid(uid); if (q != null) SetTag(q, newTag); });
            p.Tag = n;
            Persist();
            // One non-frozen copy is enough to restart everything, and the method returns after
            // the first, so it restarts only once.
            foreach (var q in Items) { if (!q.Inst.Frozen) {
                    // The change only takes effect on the next start, so restarting
                    // the play to apply it is the whole point of doing it here.
                    StartFresh();
                    Plugin.Toast("Order changed: playing from the start in the new order");
                    return;
                } }
        }

        /// <summary>
        /// Lazily yields the copies within ScrubRadius of the local player. It yields nothing when
        /// there is no local player.
        /// </summary>
        private static IEnumerable<Placed> NearPlayer()
        {
            var local = Player.m_localPlayer;
            if (local == null) yield break;
            // A negative radius is clamped to 0. Only copies standing exactly on the player then
            // count.
            float r = Mathf.Max(0f, Plugin.ScrubRadius.Value);
            Vector3 me = local.transform.position;
            foreach (var p in Items)
                if ((p.Inst.Position - me).sqrMagnitude <= r * r) yield return p;
        }

        public static bool AnyNear()
        {
            // Returns on the first element, so the scan stops at the first nearby copy.
            foreach (var p in NearPlayer()) return true;
            return false;
        }

        public static void Scrub(float seconds)
        {
            foreach (var p in NearPlayer()) p.Inst.Scrub(seconds);
        }

        /// <summary>
        /// Returns the lock state the caller should now show. A refusal returns the state
        /// unchanged.
        /// </summary>
        public static bool SetLoopFrom(Placed p, bool on)
        {
            if (p == null) return false;
            // Returning !on tells a toggle control that the request did not take.
            if (!Admin.CanChange) { Admin.Deny(); return !on; }
            bool wasOn = p.LoopFrom; float wasStart = p.StartT;
            if (on)
            {
                float frame = p.Inst.Now;
                // A playhead at or under 0.05 s keeps an existing lock start rather than moving it
                // to the very beginning. If no start is set yet, the current frame is used anyway.
                if (frame > 0.05f || p.StartT <= 0f)
                {
                    p.StartT = frame;
                    p.Inst.SetStart(frame);
                }
                // A start of 0 is not a lock at all. The caller is told to scrub first, and
                // nothing is changed or pushed.
                if (p.StartT <= 0f)
                {
                    Plugin.Toast("Scrub to the frame that should start the loop first, then lock it");
                    return false;
                }
            }
            p.LoopFrom = on;
            p.Inst.SetLoopFromStart(on);
            // Only a real change of the flag is undoable. Relocking at a new frame while already
            // on is saved but pushes no step.
            if (wasOn != on)
            {
                int uidL = p.Uid; float nowStart = p.StartT;
                Undo.Push("loop lock of '" + NameOf(p) + "'", () => LockUid(uidL, wasOn, wasStart), () => LockUid(uidL, on, nowStart));
            }
            Persist();
            Plugin.Toast(on ? "Loop now starts at the locked frame" : "Loop starts at the original start again");
            return on;
        }

        public static void SetInvis(Placed p, bool on)
        {
            if (p == null) return;
            // The redo sets !old, which equals on because the step is pushed only when the value
            // changes.
            if (p.Invis != on) { int uid = p.Uid; bool old = p.Invis; Undo.Push("hiding of '" + NameOf(p) + "'", () => { Placed q = ByUid(uid); if (q != null) SetInvis(q, old); }, () => { Placed q = ByUid(uid); if (q != null) SetInvis(q, !old); }); }
            p.Invis = on;
            p.Inst.Hidden = on;
            Persist();
        }

        /// <summary>Freeze or unfreeze this recording. A frozen one holds the pose it is
        /// standing in and makes no noise and fires nothing: it is there to be looked at,
        /// so it can be walked past without giving itself away. Every other recording in
        /// the place is untouched, and so is everything frozen before it.</summary>
        public static void ToggleStill(Placed p)
        {
            if (p == null) return;
            bool on = !p.Inst.Still;
            int uid = p.Uid;
            // Only the stillness is restored by undo. The playhead it was frozen at is not
            // captured here.
            Undo.Push((on ? "freezing '" : "unfreezing '") + NameOf(p) + "'",
                () => { Placed q = ByUid(uid); if (q != null) { q.Inst.SetStill(!on); Persist(); } },
                () => { Placed q = ByUid(uid); if (q != null) { q.Inst.SetStill(on); Persist(); } });
            p.Inst.SetStill(on);
            Persist();
            Plugin.Toast(on ? "'" + NameOf(p) + "' is frozen" : "'" + NameOf(p) + "' is free again");
        }

        /// <summary>Silence or restore one recording's three-dimensional sound without
        /// touching any other recording in the place. Undoable like every other recording
        /// property, and saved, so a mute survives a restart of the game.</summary>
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

        /// <summary>Switch all sound on or off at once. Off stops anything already sounding,
        /// so the switch is immediate rather than applying at the next sound.</summary>
        public static void ToggleAllSound()
        {
            // The setting is flipped first, so the check below reads the new value.
            Plugin.PlaySounds.Value = !Plugin.PlaySounds.Value;
            if (!Plugin.PlaySounds.Value)
                foreach (var p in Items) p.Inst.SilenceNow();
            Plugin.Toast(Plugin.PlaySounds.Value ? "Sounds on" : "Sounds off");
        }

        /// <summary>Set this recording's start delay, in seconds. Each repeat of the loop
        /// waits this long first, and Keep Looping may only start once it is over. Undoable
        /// like any other per-recording setting, and clamped to a sane range.</summary>
        public static void SetDelay(Placed p, float seconds)
        {
            if (p == null) return;
            // Clamped to between 0 and 3600 s. For example, -5 becomes 0 and 5000 becomes 3600.
            seconds = Mathf.Clamp(seconds, 0f, 3600f);
            // Approximately, so a value that only differs by float noise pushes no empty undo
            // step.
            if (Mathf.Approximately(p.Delay, seconds)) return;
            int uid = p.Uid;
            float old = p.Delay, nw = seconds;
            Undo.Push("delay of '" + NameOf(p) + "'", () => { Placed q = ByUid(uid); if (q != null) SetDelay(q, old); }, () => { Placed q = ByUid(uid); if (q != null) SetDelay(q, nw); });
            p.Delay = seconds;
            // The record field and the instance field are both set: the record is what gets saved,
            // the instance is what plays.
            p.Inst.Delay = seconds;
            Persist();
        }

        /// <summary>Put this copy back where its recording was started, at the time it was
        /// placed at. Everything is given back: a copy placed against another one at first is
        /// put back against that same one, which is why this is not just the length of the
        /// data's head and the loaded yaw read directly. A recording saved before the start
        /// recording matured has neither, and then the usual build-grid snap is the answer.
        /// The copy does not move on its own again afterwards: moving it after that really is
        /// the point, and only moving the native gameobject would undo that on the next frame.</summary>
        public static Placed PlaceAtStart(Placed p)
        {
            FlushNudge();   // a nudge just made is logged first, so it undoes after this
            // A frozen clip already stays where it is by design: it is there to be looked
            // at, so snapping it back to a start once and then leaving it frozen where it
            // stood reads exactly like nothing happened.
            if (p != null && p.Inst.Still)
            {
                // A frozen copy is refused before anything is rebuilt, so no undo step is pushed
                // for it.
                Plugin.Toast("This recording is frozen: it stays where it is");
                return null;
            }
            if (p == null) return null;
            // A copy no longer in the list, for example one removed in the meantime, is ignored.
            int at = Items.IndexOf(p);
            if (at < 0) return null;
            LoopData body = Library.Body(p.Rec);
            // Without the recording's body there is nothing to place, and the copy stays as it is.
            if (body == null) return null;
            // StartPos lives in the same frame of reference as the recording's own data,
            // which is what placement needs. StartRot does as well, but the yaw (which is
            // as far as a placed copy turns anyway) is what gets handed to Place.
            bool atStart = body.HasStart;
            Vector3 pos = atStart ? body.StartPos : p.Pos;
            float yaw = atStart ? body.StartYaw : p.Rot.eulerAngles.y;
            string note = "Recording placed where it was started";
            if (!atStart)
            {
                var fb = Quaternion.Euler(0f, yaw, 0f);
                // Without a saved start, the current spot and yaw are snapped to the grid. Only
                // the yaw of the snapped rotation is kept.
                Positioning.Snap(p.Rec, ref pos, ref fb);
                yaw = fb.eulerAngles.y;
                note = "This older recording has no saved start: lined up with the build grid where it stands";
            }
            else if (Plugin.RelativePos.Value && _anchorId != null)
            {
                // Keep the recording's own relationship to the one it sits against, so
                // what was laid out as a set goes back as a set: the same offset, the
                // same turn, taken off wherever that other one stands now. Worked out
                // from wherever this recording now stands in relation to that other
                // one, rather than from its notched position, because that notch is no
                // longer the start of anything by the time you use this.
                Vector3 ap = _anchorPos; float ay = _anchorYaw;
                // If the anchor copy is gone, the position and yaw saved when it was placed stand
                // in for it.
                if (_anchor != null && Items.Contains(_anchor)) { ap = _anchor.Pos; ay = _anchor.Rot.eulerAngles.y; }
                // The anchor cannot be placed relative to itself, so this case returns before
                // anything is rebuilt.
                if (p.Rec.Meta.Id == _anchorId) { Plugin.Toast("This is the recording the others line up with"); return null; }
                // If no relation to the anchor is found, it falls back to the recording's own
                // start.
                if (Positioning.Target(_anchorId, ap, ay, p.Rec.Meta.Id, out pos, out yaw))
                    note = "Recording placed relative to the first placed one";
                else
                { pos = body.StartPos; yaw = body.StartYaw; note = "Not linked to the first placed recording: placed where it was started"; }
            }
            // Captured before p is destroyed, so undo can rebuild the copy exactly as it stood.
            var before = Cap(p);
            // Built out here for undo, so the creation and the repositioning after it
            // are one step that undoes back to where this recording stood, and can then
            // be undone again.
            Placed fresh = Place(p.Rec, pos, Quaternion.Euler(0f, yaw, 0f), p.Tag, false, 0f, p.LoopFrom, p.StartT);
            if (fresh == null) return null;
            // Keeping the uid means undo steps already pushed for p now act on the new copy.
            fresh.Uid = p.Uid;
            // Place appended the new copy at the end. It is taken out and put back at p's old
            // index below, so the play and save order is kept.
            Items.Remove(fresh);
            Items.Remove(p);
            Destroy(p);
            // p was removed from the list, which is now one shorter. Min keeps the index valid
            // when p was the last entry.
            Items.Insert(Mathf.Min(at, Items.Count), fresh);
            fresh.Group = p.Group;
            fresh.Invis = p.Invis;
            fresh.Inst.Hidden = p.Invis;
            // Place does not carry group, hiding, mute or delay, so they are copied over from p by
            // hand.
            fresh.Inst.Muted = p.Inst.Muted;
            fresh.Delay = p.Delay;
            fresh.Inst.Delay = p.Delay;
            fresh.Inst.ResetToStart();
            var after = Cap(fresh);
            Undo.Push("placing '" + NameOf(fresh) + "' at its start",
                () => { RemoveUid(before.Uid, false); Make(before); },
                () => { RemoveUid(after.Uid, false); Make(after); });
            Persist();
            Plugin.Toast(note);
            return fresh;
        }

        public static void SetStartFrame(Placed p, float t, bool persist)
        {
            // Only applies while the loop is locked. The instance may adjust t, so StartT is read
            // back from it.
            if (p == null || !p.LoopFrom) return;
            p.Inst.SetStart(t);
            p.StartT = p.Inst.StartT;
            if (persist) Persist();
        }

        public static void SetGroup(Placed p, int n)
        {
            if (p == null || p.Group == n) return;
            int uid = p.Uid;
            int oldG = p.Group, newG = n;
            Undo.Push("group of '" + NameOf(p) + "'", () => { Placed q = ByUid(uid); if (q != null) SetGroup(q, oldG); }, () => { Placed q = ByUid(uid); if (q != null) SetGroup(q, newG); });
            p.Group = n;
            Persist();
        }

        /// <summary>
        /// Group 0 means every copy, not only copies without a group.
        /// </summary>
        private static List<Placed> InGroup(int g)
        {
            var r = new List<Placed>();
            foreach (var p in Items) if (g == 0 || p.Group == g) r.Add(p);
            return r;
        }

        public static bool GroupPlaying(int g)
        {
            foreach (var p in InGroup(g)) if (!p.Inst.Frozen) return true;
            return false;
        }

        public static void GroupToggle(int g)
        {
            // Group 0 uses the whole-place toggle, which also tracks the paused flag and the
            // sequence.
            if (g == 0) { TogglePlay(); return; }
            var list = InGroup(g);
            if (list.Count == 0) { Plugin.Toast("No recordings in group " + g); return; }
            // If any member is playing, the group pauses. Only a fully stopped group is started.
            if (GroupPlaying(g))
            {
                foreach (var p in list) if (!p.Inst.Frozen) p.Inst.Pause();
                Plugin.Toast("Group " + g + " paused");
                return;
            }
            // TogglePause on a stopped copy resumes it mid-play or starts it again.
            foreach (var p in list) TogglePause(p);
            Plugin.Toast("Group " + g + " playing");
        }

        /// <summary>Back to the start. For everything (0), if something is still playing,
        /// the sequence restarts in its own order; otherwise every copy is simply reset.
        /// For a group it acts on that group alone.</summary>
        public static void GroupReset(int g)
        {
            // Everything, while something plays, restarts the sequence. When nothing plays, copies
            // are only reset and stay stopped.
            if (g == 0) { if (GroupPlaying(0)) { StartFresh(); return; }
                              foreach (var p in Items) p.Inst.ResetToStart(); return; }
            var list = InGroup(g);
            if (list.Count == 0) { Plugin.Toast("No recordings in group " + g); return; }
            foreach (var p in list) ResetOne(p);
        }

        /// <summary>
        /// Resets the playhead but keeps the play state: a copy that was playing plays on from the
        /// start.
        /// </summary>
        public static void ResetOne(Placed p)
        {
            bool was = !p.Inst.Frozen;
            p.Inst.ResetToStart();
            if (was) p.Inst.Play(false);
        }

        public static void TogglePause(Placed p)
        {
            if (!p.Inst.Frozen) { p.Inst.Pause(); return; }
            // A copy that was started or scrubbed and has not finished resumes where it stands.
            // Anything else plays from the start.
            if ((p.Inst.Started || p.Inst.Scrubbed) && !p.Inst.Done) p.Inst.Resume();
            else p.Inst.Play(false);
        }

        /// <summary>
        /// Creates a copy, adds it to the end of the list and gives it a new uid. It returns null
        /// when playback is off or the recording has no body or segments.
        /// </summary>
        public static Placed Place(RecEntry rec, Vector3 pos, Quaternion rot, int tag, bool persist, float placeT = 0f, bool loopFrom = false, float startT = -1f)
        {
            if (!Plugin.PlaybackOn.Value) { Plugin.Toast("Placing recordings is switched off in the settings"); return null; }
            var body = Library.Body(rec);
            if (body == null || body.Segments.Count == 0) return null;
            // The key comes from the recording id, position and rotation, so a host and a follower
            // placing the same thing get equal keys.
            var p = new Placed { Rec = rec, Pos = pos, Rot = rot, Tag = tag, Key = Net.KeyOf(rec.Meta.Id, pos, rot) };
            // The runtime body is handed over as it stands. It was converted once, when the
            // mod read it, so a recording placed again later, after another one has already
            // moved on, does no copying and allocates nothing.
            p.Inst = new LoopInstance(body, pos, rot, placeT);
            // PlaceT is read back from the instance, so it holds whatever the instance settled on.
            p.PlaceT = p.Inst.StartT;
            // A position the start has to come from. One outside the recording is kept: what
            // was there was some other thing's picture of it rather than this one's, and
            // resting it on the first capture is the better reading.
            if (startT >= 0f) p.Inst.SetStart(startT);
            // A lock is only kept if the start is past 0. A lock saved with start 0 comes back
            // unlocked.
            p.Inst.LoopFromStart = loopFrom && p.Inst.StartT > 0f;
            p.StartT = p.Inst.StartT; p.LoopFrom = p.Inst.LoopFromStart;
            // Uids only grow in this session. Callers that rebuild a copy overwrite the uid
            // afterwards.
            p.Uid = ++_uid;
            MakeTarget(p);
            // The first copy in an empty place becomes the anchor that PlaceAtStart lines the
            // others up with.
            if (Items.Count == 0) { _anchor = p; _anchorId = rec.Meta.Id; _anchorPos = pos; _anchorYaw = rot.eulerAngles.y; }
            Items.Add(p);
            Plugin.Dbg("Placed recording '" + rec.Meta.Name + "' at " + pos + " (starts at " + p.Inst.Position + ")");
            Compat.Announce("ct_placed", pos, rec.Meta.Name);
            if (persist) Persist();
            return p;
        }

        /// <summary>
        /// Builds the invisible capsule that stands in for a copy when it is hit or targeted.
        /// </summary>
        private static void MakeTarget(Placed p)
        {
            // piece_nonsolid so zapping it uses the build hammer. The ray
            // for that avoids terrain entirely, so even sitting high up on a
            // cliff still reaches a piece aimed at.
            if (_targetLayer < 0) _targetLayer = LayerMask.NameToLayer("piece_nonsolid");
            var go = new GameObject("ContentToolsTarget");
            // The native transform is created at the world origin and only then
            // moved. Giving it its position here, while the capsule below is
            // added, means there is no instant where it stands at zero with a
            // live collider.
            go.transform.position = p.Pos;
            // NameToLayer returns -1 when the layer does not exist. The object then stays on its
            // default layer.
            if (_targetLayer >= 0) go.layer = _targetLayer;
            var cap = go.AddComponent<CapsuleCollider>();
            // Direction 1 is the Y axis. A 1.8 high capsule centred at 0.9 stands on the ground
            // from 0 to 1.8.
            cap.direction = 1; cap.height = 1.8f; cap.radius = 0.4f; cap.center = new Vector3(0f, 0.9f, 0f);
            cap.isTrigger = false;
            var st = go.AddComponent<StaticTarget>();
            st.m_primaryTarget = true; st.m_randomTarget = true;
            var th = go.AddComponent<RecTarget>(); th.Owner = p;
            p.Target = go; p.Static = st; p.Hit = th;
        }

        // The whole of one placed copy, by value, so a step pushed now still does the
        // same thing the next time round: the mastercopy an entry holds and the native
        // bits are what an undo has to let go of rather than keep, or it would fire
        // after the recording it meant has gone.
        internal struct PState
        {
            public RecEntry Rec; public Vector3 Pos; public Quaternion Rot; public int Tag, Group, Uid;
            public float Delay, StartT, PlaceT; public bool Invis, LoopFrom, Still, Muted;
            public float Now; public bool Playing;
        }

        // Captured, with the playhead, so undoing a delete puts the recording back
        // where it stopped instead of back at the start and already running on.
        internal static PState Cap(Placed p)
        {
            return new PState
            {
                Rec = p.Rec, Pos = p.Pos, Rot = p.Rot, Tag = p.Tag, Group = p.Group, Uid = p.Uid,
                Delay = p.Delay, StartT = p.StartT, PlaceT = p.PlaceT,
                Invis = p.Invis, LoopFrom = p.LoopFrom, Still = p.Inst.Still, Muted = p.Inst.Muted,
                Now = p.Inst.Now, Playing = !p.Inst.Frozen && !p.Inst.Done
            };
        }

        // Rebuilt from the registry rather than stashed at push time, since removal
        // disposes the instance and its native object along with it.
        internal static Placed ByUid(int uid)
        {
            foreach (var p in Items) if (p.Uid == uid) return p;
            return null;
        }

        /// <summary>
        /// Rebuilds a captured copy with its uid, playhead and settings. Returns null if its
        /// recording is gone.
        /// </summary>
        internal static Placed Make(PState s)
        {
            if (s.Rec == null) { Plugin.Warn("Undo: a recording could not be put back (its entry is gone)."); return null; }
            // A step can outlive what it refers to: the recording may have been
            // deleted since. Then this simply does not act.
            if (Library.Get(s.Rec.Meta.Id) == null)
            { Plugin.Warn("Undo: '" + s.Rec.Meta.Name + "' is not in the saved recordings any more, so it cannot be put back."); return null; }
            // Placed at its start and then carried to where it was, with its
            // playhead set afterwards.
            Placed p = Place(s.Rec, s.Pos, s.Rot, s.Tag, false, s.PlaceT, s.LoopFrom, s.StartT);
            if (p == null)
            {
                // Place's own message says why, so it is not repeated here.
                Plugin.Warn("Undo: '" + s.Rec.Meta.Name + "' could not be placed again (see the messages above).");
                return null;
            }
            p.Uid = s.Uid;
            // A playhead under a millisecond is treated as the start and not sought.
            if (s.Now > 0.001f) p.Inst.SeekTo(s.Now);
            if (s.Playing) p.Inst.Resume(); else p.Inst.Hold();
            Plugin.Dbg("Undo: put '" + s.Rec.Meta.Name + "' back at " + s.Now.ToString("0.0") + " s, " + (s.Playing ? "playing" : "paused") + ".");
            p.Group = s.Group;
            p.Delay = s.Delay;
            p.Inst.Delay = s.Delay;
            if (s.Invis) SetInvis(p, true);
            p.Inst.Muted = s.Muted;
            // Stillness is set last, after the seek, so the copy freezes in the captured pose.
            if (s.Still) p.Inst.SetStill(true);
            Persist();   // saved once all of it is back: id, group and delay included
            return p;
        }

        internal static void RemoveUid(int uid, bool poof)
        {
            Placed p = ByUid(uid);
            // An unknown uid does nothing, so a step can run after its copy is gone.
            if (p != null) Remove(p, poof);
        }

        private static string NameOf(Placed p)
        {
            return p == null || p.Rec == null ? "recording" : p.Rec.Meta.Name;
        }

        internal static void PushPlaced(Placed p)
        {
            if (p == null) return;
            PState s = Cap(p);
            // Undoing a placement removes the copy with an effect. Redo rebuilds it from the
            // captured state.
            Undo.Push("placing '" + NameOf(p) + "'", () => RemoveUid(s.Uid, true), () => { Placed q = Make(s); if (q != null) Fx.Poof(q.Inst.Position, true); });
        }

        public static void RemoveUndoable(Placed p)
        {
            // Only a copy still in the list is removed and given an undo step.
            if (p == null || !Items.Contains(p)) return;
            PState s = Cap(p);
            // Captured before removal, because removal destroys the instance that holds the
            // playhead.
            Remove(p, true);
            Undo.Push("removing '" + NameOf(p) + "'", () => { Placed q = Make(s); if (q != null) Fx.Poof(q.Inst.Position, true); }, () => RemoveUid(s.Uid, true));
        }

        private static void LockUid(int uid, bool on, float start)
        {
            Placed q = ByUid(uid);
            if (q == null) return;
            q.StartT = start;
            q.Inst.SetStart(start);
            q.LoopFrom = on;
            q.Inst.SetLoopFromStart(on);
            Persist();
        }

        private static void MoveUid(int uid, Vector3 to)
        {
            Placed q = ByUid(uid);
            if (q == null) return;
            // Moves by the difference to the stored target, so the instance keeps its playhead
            // rather than being rebuilt.
            Vector3 d = to - q.Pos;
            q.Pos += d; q.Inst.Shift(d);
            if (q.Target != null) q.Target.transform.position = q.Inst.Position;
            Persist();
        }

        public static void Remove(Placed p, bool poof)
        {
            // Removing a copy that is not in the list does nothing, so a second remove is
            // harmless.
            if (!Items.Remove(p)) return;
            Compat.Announce("ct_removed", p.Inst.Position, p.Rec != null ? p.Rec.Meta.Name : "");
            if (poof)
            {
                // Outside StopAll the budget is int.MaxValue and never counted down, so every
                // effect is the full one.
                bool led = _budget > 0;
                if (_budget != int.MaxValue) _budget--;
                Fx.Poof(p.Inst.Position, led);
            }
            Destroy(p);
            // The anchor's id is cleared, so the next copy placed becomes the new anchor.
            if (Items.Count == 0) _anchorId = null;
            Persist();
        }

        private static void Destroy(Placed p)
        {
            if (p.Inst != null) p.Inst.Destroy();
            if (p.Target != null) UnityEngine.Object.Destroy(p.Target);
        }

        /// <summary>Remove every placed copy of one recording, anywhere in the world.
        /// Used when that recording is deleted, so its copies do not keep playing
        /// after the thing they were copied from is gone.</summary>
        public static void RemoveRec(string id)
        {
            // ToArray, because Remove changes Items while it is being walked.
            foreach (var p in Items.ToArray()) if (p.Rec.Meta.Id == id) Remove(p, true);
        }

        public static int ClearAllEffects()
        {
            foreach (var p in Items) if (p.Inst != null) p.Inst.ClearEffects();
            return 0;
        }

        public static void StopAll()
        {
            if (Items.Count == 0) { Plugin.Toast("No placed recordings"); return; }
            int count = Items.Count;
            // The whole place at once, captured before anything is touched, so
            // one undo brings everything back. Limiting the poof budget first
            // holds back the game's deletion spike.
            var all = new List<PState>();
            foreach (var p in Items) all.Add(Cap(p));
            Undo.Push("removing " + count + " placed recording(s)", () => { foreach (var s in all) Make(s); }, () => { foreach (var s in all) RemoveUid(s.Uid, true); });
            // Only the first 8 removals get the full effect. The rest get the lesser one, and the
            // budget is reset straight after.
            _budget = 8;
            foreach (var p in Items.ToArray()) Remove(p, true);
            _budget = int.MaxValue;
            _sequence = false; _paused = false;
            Plugin.Toast("Removed " + count + " placed recording(s)");
        }

        /// <summary>End this client's session without touching anyone else's: the
        /// copies are only this frame's mirror of what is placed, and restarting the
        /// game brings exactly those back, so the place itself is left alone entirely.
        /// Deliberately not StopAll: that removes for everyone and pushes an undo that
        /// would bring this client's copies back on anyone else's screen too.</summary>
        public static void Suspend()
        {
            // ClearAll does not call Persist, so the saved file for this world is left as it was.
            ClearAll();
            // With _world null, Persist saves nothing, and the next Tick treats the world as new
            // and reloads.
            _world = null;
        }

        private static void ClearAll()
        {
            foreach (var p in Items) Destroy(p);
            Items.Clear();
            _anchorId = null;
            _sequence = false; _paused = false;
        }

        public static void TogglePlay()
        {
            if (Items.Count == 0) { Plugin.Toast("No placed recordings"); return; }
            bool any = false;
            // Any one copy playing makes this toggle a pause for all.
            foreach (var p in Items) if (!p.Inst.Frozen) { any = true; break; }
            if (any)
            {
                foreach (var p in Items) if (!p.Inst.Frozen) p.Inst.Pause();
                _paused = true;
                Plugin.Toast("Recordings paused");
                return;
            }
            // Resume only follows a pause made by this toggle. Otherwise, or if nothing can
            // resume, it starts fresh.
            if (_paused)
            {
                _paused = false;
                bool resumed = false;
                foreach (var p in Items)
                    if ((p.Inst.Started || p.Inst.Scrubbed) && !p.Inst.Done && (!_sequence || p.Tag <= _groups[_gi])) { p.Inst.Resume(); resumed = true; }
                if (resumed)
                {
                    Plugin.Toast("Recordings playing");
                    return;
                }
            }
            StartFresh();
        }

        private static void StartFresh()
        {
            // Play untouched copies from their own start, but hold a copy that was
            // scrubbed where it stands.
            foreach (var p in Items) { if (p.Inst.Scrubbed) p.Inst.Hold(); else p.Inst.ResetToStart(); }
            var set = new SortedDictionary<int, bool>();
            // A SortedDictionary gives the tags in ascending order. For example, tags 2, 0, 2, 1
            // play as 0, then 1, then 2.
            foreach (var p in Items) set[p.Tag] = true;
            _groups = new List<int>(set.Keys);
            // Only a place where every tag is 0 plays all at once. Any other tag makes it a
            // sequence.
            _sequence = _groups.Count != 1 || _groups[0] != 0;
            _paused = false;
            if (!_sequence)
            {
                // "Normal" is the old single mode: everything starts at once
                // and the player alone decides whether it repeats.
                foreach (var p in Items) p.Inst.Play(false);
                Plugin.Toast("Recordings playing");
                return;
            }
            _gi = 0;
            PlayGroup();
            Plugin.Toast("Recordings playing in order");
        }

        /// <summary>Start whichever recordings are meant to be going: every pass, or
        /// just the first, as Keep Looping was set.</summary>
        private static void PlayGroup()
        {
            int tag = _groups[_gi];
            bool once = Plugin.UseKeepLooping;
            // With Keep Looping on, each copy plays once, Play(false). Otherwise it loops.
            foreach (var p in Items) if (p.Tag == tag) p.Inst.Play(!once);
        }

        private static void SequenceTick()
        {
            // Returns at once when no sequence is running or the toggle has paused it.
            if (!_sequence || _paused || _groups.Count == 0) return;
            int tag = _groups[_gi];
            bool once = Plugin.UseKeepLooping;
            foreach (var p in Items)
                // A frozen recording will never end, by choice, so it is not
                // waited on: waiting would mean it never let the sequence on.
                if (p.Tag == tag && !p.Inst.Still && !(once ? p.Inst.PassDone : p.Inst.Done)) return;
            _gi++;
            if (_gi >= _groups.Count)
            {
                // Back to the start if sequence looping is on, otherwise the
                // sequence simply stops at the end.
                if (once || !Plugin.UseSequenceLoops) { _sequence = false; return; }
                foreach (var p in Items) p.Inst.ResetToStart();
                _gi = 0;
            }
            PlayGroup();
        }

        /// <summary>Updates every placed copy, keeps its target object with it, and
        /// drives the sequence.</summary>
        public static void Tick()
        {
            var local = Player.m_localPlayer;
            // Without a local player, everything is dropped and the world forgotten, so the next
            // world reloads.
            if (local == null) { if (Items.Count > 0) ClearAll(); _world = null; return; }

            // No world reads as an empty name, which is still a world as far as saving goes.
            string w = ZNet.World != null ? ZNet.World.m_name : "";
            if (_world != w)
            {
                _world = w;
                ClearAll();
                Undo.Clear();   // its steps point at item ids that the reload does not keep
                // Followers load nothing from disk. Their list comes from SyncTo.
                if (!Admin.Follower) LoadPlaced();
            }

            if (_nudgeAt >= 0f && Time.unscaledTime >= _nudgeAt) FlushNudge();

            if (Items.Count == 0) return;
            float far = Plugin.FarDistance.Value;
            // A far distance of 0 or less means no copy is ever treated as far.
            float farSq = far > 0f ? far * far : float.MaxValue;
            Vector3 at = local.transform.position;
            Prof.BeginFrame();
            bool gentle = Plugin.GhostRecordings.Value || MobPatches.Passive();
            // Walked backwards because RemoveUndoable may take the current copy out of the list.
            for (int i = Items.Count - 1; i >= 0; i--)
            {
                var p = Items[i];
                bool far1 = (p.Pos - at).sqrMagnitude > farSq;
                Prof.Seen(far1);
                p.Inst.Update(Time.deltaTime, far1);
                if (p.Target != null) p.Target.transform.position = p.Inst.Position;
                // The targeting flags are only written when they disagree with the current mode.
                if (p.Static != null && p.Static.m_primaryTarget == gentle) {
                    p.Static.m_primaryTarget = !gentle;
                    p.Static.m_randomTarget = !gentle;
                }
                if (p.Hit != null && p.Hit.Hit) RemoveUndoable(p);
            }
            // Only the machine in control moves the sequence on to the next group.
            if (Net.Controlling) SequenceTick();
            if (Prof.On)
            {
                int live = 0;
                foreach (var p in Items) live += p.Inst.LiveCount;
                Prof.EndFrame(Items.Count, live);
            }
        }

        /// <summary>Nearest placed copy that is still in motion, for the assigned keys.</summary>
        public static StaticTarget Nearest(Vector3 from, out float distance)
        {
            StaticTarget best = null;
            distance = float.MaxValue;
            // Nothing is offered as a target while recordings are ghosts or mobs are passive.
            if (Plugin.GhostRecordings.Value || MobPatches.Passive()) return null;
            foreach (var p in Items)
            {
                if (p.Static == null || p.Inst.Frozen) continue;
                float d = Vector3.Distance(p.Static.transform.position, from);
                if (d < distance) { distance = d; best = p.Static; }
            }
            return best;
        }

        /// <summary>What a follower believes this place holds is nothing but the list
        /// the server has sent. So the set here is reconciled against that list: copies
        /// no longer wanted go, new ones are placed, and existing ones are updated where
        /// they changed.</summary>
        internal static void SyncTo(List<Net.Item> want)
        {
            var have = new Dictionary<int, Placed>();
            // Copies are matched by key. Two with the same key leave only the last one in this
            // map.
            foreach (var p in Items) have[p.Key] = p;
            var keep = new HashSet<int>();
            // Entries whose recording is missing here are dropped, as if they were not wanted.
            foreach (var w in want) if (Library.Get(w.Id) != null) keep.Add(w.Key);
            // What is no longer wanted goes first: where it and something new stand in
            // the same place, removing the new one afterwards would remove that one.
            foreach (var p in Items.ToArray()) if (!keep.Contains(p.Key)) { Items.Remove(p); Destroy(p); have.Remove(p.Key); }
            var next = new List<Placed>();
            foreach (var w in want)
            {
                RecEntry rec = Library.Get(w.Id);
                if (rec == null) continue;
                Placed p;
                if (!have.TryGetValue(w.Key, out p))
                {
                    p = Place(rec, w.Pos, w.Rot, w.Tag, false, w.PlaceT, w.LoopFrom, w.StartT);
                    if (p == null) continue;
                    have[w.Key] = p;
                }
                if ((p.Pos - w.Pos).sqrMagnitude > 1e-6f)
                {
                    // Shifting rather than replacing, so a copy mid-loop carries on from
                    // where it was rather than from its start.
                    p.Inst.Shift(w.Pos - p.Pos);
                    p.Pos = w.Pos;
                    if (p.Target != null) p.Target.transform.position = p.Inst.Position;
                }
                p.Tag = w.Tag; p.Group = w.Group;
                // A change of 0.001 or less is treated as equal, so float noise does not rewrite
                // the instance.
                if (Mathf.Abs(p.Delay - w.Delay) > 0.001f) { p.Delay = w.Delay; p.Inst.Delay = w.Delay; }
                if (Mathf.Abs(p.StartT - w.StartT) > 0.001f) { p.StartT = w.StartT; p.Inst.SetStart(w.StartT); }
                if (p.LoopFrom != w.LoopFrom) { p.LoopFrom = w.LoopFrom; p.Inst.SetLoopFromStart(w.LoopFrom); }
                next.Add(p);
            }
            // The list is rebuilt in the order the server sent, so the sequence order follows the
            // host.
            Items.Clear();
            Items.AddRange(next);
        }

        /// <summary>Drop every copy without touching the saved list.</summary>
        internal static void Rebuild()
        {
            foreach (var p in Items) Destroy(p);
            Items.Clear();
        }

        public static Placed NearestPlaced(Vector3 from, float within)
        {
            Placed best = null;
            // Compared as squared distances. A tie goes to the later copy in the list.
            float bestD = within * within;
            foreach (var p in Items)
            {
                float d = (p.Inst.Position - from).sqrMagnitude;
                if (d <= bestD) { bestD = d; best = p; }
            }
            return best;
        }

        public static Placed Find(RecTarget t)
        {
            foreach (var p in Items) if (p.Hit == t) return p;
            return null;
        }

        // -------------------------------------------------------------- save

        private static string FilePath()
        {
            // A null world gives "placed_.txt". Invalid file name characters become '_', so "a/b"
            // gives "placed_a_b.txt".
            string w = (_world ?? "").Trim();
            foreach (char c in Path.GetInvalidFileNameChars()) w = w.Replace(c, '_');
            return Path.Combine(Plugin.LocalDir, "placed_" + w + ".txt");
        }

        public static void Persist()
        {
            // No world known means nothing to save, for example after Suspend.
            if (_world == null) return;
            // Marked as changed before the follower check, so the network side hears about every
            // change.
            Net.MarkChanged();
            // A follower's copies mirror the host and are never written to disk.
            if (Admin.Follower) return;
            try
            {
                var lines = new List<string>();
                var inv = CultureInfo.InvariantCulture;
                foreach (var p in Items)
                {
                    // Fields in order: id, position x y z, rotation x y z w, tag, group, start,
                    // lock, place time, hidden, delay, frozen, muted, playhead. That is 18 fields,
                    // read back by index.
                    lines.Add(string.Join(";", new[] { p.Rec.Meta.Id,
                        p.Pos.x.ToString("R", inv), p.Pos.y.ToString("R", inv), p.Pos.z.ToString("R", inv),
                        p.Rot.x.ToString("R", inv), p.Rot.y.ToString("R", inv), p.Rot.z.ToString("R", inv), p.Rot.w.ToString("R", inv),
                        p.Tag.ToString(inv), p.Group.ToString(inv), p.StartT.ToString("R", inv), p.LoopFrom ? "1" : "0", p.PlaceT.ToString("R", inv), p.Invis ? "1" : "0", p.Delay.ToString("R", inv),
                        p.Inst.Still ? "1" : "0", p.Inst.Muted ? "1" : "0", p.Inst.Now.ToString("R", inv) }));
                }
                Directory.CreateDirectory(Plugin.DataDir);
                // An empty place deletes its file rather than writing an empty one.
                if (lines.Count == 0) { if (File.Exists(FilePath())) File.Delete(FilePath()); }
                else File.WriteAllLines(FilePath(), lines.ToArray());
            }
            catch (Exception ex) { Plugin.Warn("Could not save the placed recordings: " + ex.Message); }
        }

        private static void LoadPlaced()
        {
            try
            {
                string path = FilePath();
                if (!File.Exists(path)) return;
                var inv = CultureInfo.InvariantCulture;
                foreach (var line in File.ReadAllLines(path))
                {
                    string[] f = line.Split(';');
                    // Lines with fewer than 9 fields lack a tag and are skipped.
                    if (f.Length < 9) continue;
                    var rec = Library.Get(f[0]);
                    if (rec == null) continue;
                    var pos = new Vector3(float.Parse(f[1], inv), float.Parse(f[2], inv), float.Parse(f[3], inv));
                    var rot = new Quaternion(float.Parse(f[4], inv), float.Parse(f[5], inv), float.Parse(f[6], inv), float.Parse(f[7], inv));
                    // The start and the lock are read only from lines with at least 12 fields.
                    float lockAt = f.Length >= 12 ? float.Parse(f[10], inv) : 0f;
                    bool locked = f.Length >= 12 && f[11] == "1";
                    // Without a saved place time, the lock start is used in its place.
                    float placeT2 = f.Length >= 13 ? float.Parse(f[12], inv) : lockAt;
                    // Parse errors throw and end the whole load in the catch below, so copies
                    // already placed stay.
                    Placed p2 = Place(rec, pos, rot, int.Parse(f[8], inv), false, placeT2, locked, lockAt);
                    if (p2 != null && f.Length >= 10) p2.Group = int.Parse(f[9], inv);
                    if (p2 != null && f.Length >= 14 && f[13] == "1") { p2.Invis = true; p2.Inst.Hidden = true; }
                    if (p2 != null && f.Length >= 17 && f[16] == "1") p2.Inst.Muted = true;
                    float delayV;
                    // The frozen flag is only honoured on lines that also carry the playhead,
                    // field 17.
                    if (p2 != null && f.Length >= 18 && f[15] == "1")
                    {
                        float fr;
                        if (float.TryParse(f[17], System.Globalization.NumberStyles.Float, inv, out fr) && fr > 0.001f) p2.Inst.SeekTo(fr);
                        p2.Inst.Hold(); p2.Inst.SetStill(true);
                    }
                    // A delay of 0 or one that does not parse leaves the default delay.
                    if (p2 != null && f.Length >= 15 && float.TryParse(f[14], System.Globalization.NumberStyles.Float, inv, out delayV) && delayV > 0f)
                    { p2.Delay = delayV; p2.Inst.Delay = delayV; }
                }
            }
            catch (Exception ex) { Plugin.Warn("Could not load the placed recordings: " + ex.Message); }
        }
    }
}
