using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace Quariza.ContentTools
{
    // Replays one recording at a placed point and facing.
    internal sealed class LoopInstance
    {
        private readonly LoopData _d;
        private Vector3 _pos;                 // authored start -> here (movable)
        private readonly Quaternion _rot;
        private readonly TemplateRig[] _rigs;
        private readonly Transform _anchor;

        private GameObject _structure;        // pieces that never change
        private readonly List<Live> _live = new List<Live>();
        private readonly List<Dyn> _dyn = new List<Dyn>();      // pieces taken down / damaged later
        private readonly List<Reveal> _reveal = new List<Reveal>(); // pieces placed later
        private readonly List<ObjLive> _objs = new List<ObjLive>();
        private int _oi;

        private int _seg = -1;
        private float _t;                     // local recording time
        private float _posedT = -1f;          // only re-pose when this changes
        private int _key;
        private int _fx;
        private int _hi;
        private int _ai;
        private int _passes;                  // full passes finished
        private static List<string> _victimFx;
        private bool _particlesPaused;	    // effects follow Pause, they do not hide

        public bool Hidden; // its character is not shown and it takes no hits
        public bool Muted;  // plays, but no sound
        public bool Frozen { get; private set; }   // at rest; not ticked
        public bool Done { get; private set; }
        public bool Once { get; private set; }
        public bool PassDone { get; private set; }
        public bool Started { get { return _t > 0f || Done; } }
        public float StartT { get; private set; }
        public bool Scrubbed { get; private set; }            // true after a jump in time
        private float HomeT { get { return LoopFromStart ? StartT : 0f; } }
        public bool LoopFromStart;  // each wrap plays again back from StartT
        public float Delay;         // pause before a wrap
        private float _wait;

        public Vector3 Origin { get { return _pos; } }
        public Quaternion Yaw { get { return _rot; } }
        public LoopData Data { get { return _d; } }
        public Vector3 Position { get; private set; }

        private void FireHits()
        {
            while (_hi < _d.Hits.Count && _d.Hits[_hi].T <= _t)
            {
                LoopHit h = _d.Hits[_hi++];
                if (!Plugin.ImpactsOn.Value) continue;

                Vector3 point = _pos + _rot * h.Pos;
                Vector3 fwd = _rot * h.Dir; fwd.y = 0f;
                if (fwd.sqrMagnitude < 0.0001f) fwd = Vector3.forward;
                fwd.Normalize();

                // Every other visible instance in reach is checked against the same hit.
                foreach (Placed other in Instances.List)
                {
                    if (other == null || other.Inst == null || other.Inst == this || other.Inst.Hidden) continue;
                    // The hit height is held within the other body's height.
                    Vector3 ob = other.Inst.Body;
                    Vector3 foe = new Vector3(ob.x, Mathf.Clamp(point.y, ob.y, ob.y + 1.8f), ob.z);
                    Vector3 off = foe - point;
                    float dist = off.magnitude;
                    if (dist > h.Range + 0.5f + h.Radius) continue;

                    // A directed hit only reaches those in front of it; an Area hit ignores the arc.
                    if (!h.Area)
                    {
                        Vector3 flat2 = new Vector3(off.x, 0f, off.z);
                        if (flat2.sqrMagnitude > 0.04f
                            && Vector3.Angle(fwd, flat2) > Mathf.Max(30f, h.Angle * 0.5f)) continue;
                    }

                    // Pulled back a little toward the hit, unless already that close.
                    Vector3 hpt = dist > 0.5f ? foe - (off.normalized * 0.45f) : foe;

                    // The strike itself...
                    foreach (string fx in h.Effects) Fx.Mute(Fx.SpawnLocal(fx, hpt), Silent || other.Inst.Silent);
                    // ...and being struck.
                    foreach (string fx in VictimFx()) Fx.Mute(Fx.SpawnLocal(fx, hpt), Silent || other.Inst.Silent);
                }
            }
        }

        private void FireActions()
        {
            while (_ai < _d.Actions.Count && _d.Actions[_ai].T <= _t)
            {
                LoopAction a = _d.Actions[_ai++];

                // Recorded actions are replayed in this placement's frame, relative to
                // the first character model if there is one, else to the anchor.
                TemplateRig arig = (_rigs != null && _rigs.Length > 0) ? _rigs[0] : null;
                Transform anchor = (arig != null) ? arig.Root.transform : _anchor;

                Compat.Replay(a.Mod, a.Id, a.Data, _pos + (_rot * a.Pos), _rot * a.Rot, anchor);
            }
        }

        // The effects the local player's character plays when it is hit, read once.
        private static List<string> VictimFx()
        {
            if (_victimFx != null) return _victimFx;
            if (Player.m_localPlayer == null) return new List<string>();
            _victimFx = new List<string>();
            EffectList e = Player.m_localPlayer.m_hitEffects;
            if (e != null && e.m_effectPrefabs != null)
                foreach (EffectList.EffectData d in e.m_effectPrefabs)
                    if (d != null && d.m_prefab != null) _victimFx.Add(d.m_prefab.name);
            return _victimFx;
        }

        // Sets the hit, action and effect cursors to the current time and rebuilds
        // the objects that are there at that time.
        private void SeekFx()
        {
            _hi = 0;
            while (_hi < _d.Hits.Count && _d.Hits[_hi].T <= _t) _hi++;
            _ai = 0;
            while (_ai < _d.Actions.Count && _d.Actions[_ai].T <= _t) _ai++;
            _fx = 0;
            while (_fx < _d.Fx.Count && _d.Fx[_fx].T <= _t) _fx++;

            // Objects that started at or before the new time and have not yet ended are spawned
            // again; an End below zero means the object lasts to the end of the recording.
            ClearObjs();
            _oi = 0;
            while (_oi < _d.Objects.Count && _d.Objects[_oi].T <= _t)
            {
                LoopObj o = _d.Objects[_oi++];
                if (o.End < 0f || o.End > _t) SpawnObj(o);
            }
        }

        private void ClearObjs()
        {
            foreach (ObjLive ol in _objs)
                if (ol.Go != null) UnityEngine.Object.Destroy(ol.Go);
            _objs.Clear();
        }

        private void SpawnObj(LoopObj o)
        {
            if (o.Times.Count == 0) return;
            GameObject src = Fx.FindPrefab(o.Prefab);
            if (src == null)
            {
                Plugin.Dbg("Replay: '" + o.Prefab + "' was not found, so it is not shown.");
                return;
            }
            GameObject go = LoopPieces.VisualCopy(src, _pos + (_rot * o.Pos[0]), _rot * o.Rot[0], o.Scale);
            if (go != null) _objs.Add(new ObjLive { O = o, Go = go });
        }

        private void UpdateObjs()
        {
            while (_oi < _d.Objects.Count && _d.Objects[_oi].T <= _t)
                SpawnObj(_d.Objects[_oi++]);

            for (int i = _objs.Count - 1; i >= 0; i--)
            {
                ObjLive ol = _objs[i];
                LoopObj o = ol.O;
                // An object whose copy was destroyed elsewhere is dropped from the list as well as
                // one whose recorded end has passed.
                if (ol.Go == null || (o.End >= 0f && o.End <= _t))
                {
                    if (ol.Go != null) UnityEngine.Object.Destroy(ol.Go);
                    _objs.RemoveAt(i);
                    continue;
                }

                int n = o.Times.Count;
                int k = ol.K;
                // A keyframe cursor that is past the end or ahead of the time is reset to zero, so
                // a backward jump still finds the right keyframe.
                if (k >= n || o.Times[k] > _t) k = 0;
                while (k + 1 < n && o.Times[k + 1] <= _t) k++;
                ol.K = k;

                Vector3 lp = o.Pos[k];
                Quaternion lr = o.Rot[k];
                // Two keyframes at the same time are not blended, which also avoids a division by
                // zero.
                if (k + 1 < n && o.Times[k + 1] > o.Times[k])
                {
                    float f = Mathf.Clamp01((_t - o.Times[k]) / (o.Times[k + 1] - o.Times[k]));
                    lp = Vector3.Lerp(lp, o.Pos[k + 1], f);
                    lr = Quaternion.Slerp(lr, o.Rot[k + 1], f);
                }
                ol.Go.transform.SetPositionAndRotation(_pos + (_rot * lp), _rot * lr);
            }
        }

        private sealed class Live
        {
            public GameObject Go;
            public float End;
            public bool Pooled;   // from EffectPool: returned to it, never destroyed
            public string Name;
            public float Age;     // seconds alive
            public float Ttl;     // this one's own lifetime
        }

        // A piece that changes during the recording. It is rebuilt whenever it
        // comes up, goes down or changes state.
        private sealed class Dyn
        {
            public LoopPiece P;
            public GameObject Go;
            public bool Alive;
            public int State;
            public float Snow;
        }

        // Pieces placed during the recording. Built once, then turned on or off
        // by the recording time.
        private sealed class Reveal
        {
            public float T;
            public GameObject Root;
            public bool On = true;   // built active
        }

        // A recorded object: one VisualCopy of the source, whose transform is driven
        // from the recording. K is the keyframe used last, so stepping forward through
        // a recording is cheap and stepping backwards still finds the right spot.
        private sealed class ObjLive
        {
            public LoopObj O;
            public GameObject Go;
            public int K;
        }

        // The recorded body position at a time, from the segment that covers it.
        internal static Vector3 RootAt(LoopData d, float t)
        {
            for (int s = d.Segments.Count - 1; s >= 0; s--)
            {
                var seg = d.Segments[s];
                // Segments are searched from the last one back; the first segment also covers
                // times before its own start.
                if (seg.Start <= t || s == 0)
                {
                    // A segment with no keys is skipped, so an earlier segment answers for this
                    // time; if none has keys, the result is zero.
                    if (seg.Keys.Count == 0) continue;
                    int i = 0;
                    while (i + 1 < seg.Keys.Count && seg.Keys[i + 1].T <= t) i++;
                    LoopKey a = seg.Keys[i];
                    LoopKey b = i + 1 < seg.Keys.Count ? seg.Keys[i + 1] : null;
                    // When the time is past the last key, or before the first, the nearest key is
                    // held without blending.
                    if (b == null || b.T <= a.T || t < a.T) return a.Pos;
                    return Vector3.Lerp(a.Pos, b.Pos, Mathf.Clamp01((t - a.T) / (b.T - a.T)));
                }
            }
            return Vector3.zero;
        }

        // Where this instance's body sits: authored offset, placed, turned.
        internal Vector3 Body { get { return _pos + (_rot * RootAt(_d, _t)); } }

        public LoopInstance(LoopData data, Vector3 pos, Quaternion rot, float startT = 0f)
        {
            _d = data;
            // Only the yaw of the given rotation is kept, so a replay is never tilted or rolled.
            _rot = Quaternion.Euler(0f, rot.eulerAngles.y, 0f);
            // The start is kept just under the duration, so a start at the very end still falls
            // inside the recording; for a duration of 10, the highest start is 9.999.
            StartT = Mathf.Clamp(startT, 0f, Mathf.Max(0f, data.Duration - 0.001f));
            // pos is where the body stands at the start time, so the origin is moved back by that offset.
            Vector3 atStart = StartT > 0f ? RootAt(data, StartT) : Vector3.zero;
            // Height is dropped from the offset, so the origin only moves sideways and the
            // recording keeps its recorded height relative to pos.
            atStart.y = 0f;
            _pos = pos - (_rot * atStart);
            _t = StartT;
            Scrubbed = StartT > 0f;
            // The cursors are set before any pieces are built, so nothing that is already due gets
            // fired again on the first update.
            SeekFx();
            Position = pos;
            Frozen = true;

            // One slot per segment; an empty slot means no model has been built for it yet.
            _rigs = new TemplateRig[data.Segments.Count]; // templates are built on demand

            GameObject anchor = new GameObject("ContentToolsAnchor");
            anchor.transform.SetPositionAndRotation(_pos, _rot);
            _anchor = anchor.transform;

            bool over = Plugin.UsePiecesOver;

            // Changing pieces are rebuilt as they change; the rest are merged.
            List<LoopPiece> intact = new List<LoopPiece>();
            foreach (LoopPiece p in data.Pieces)
            {
                if (p.Dynamic) _dyn.Add(new Dyn { P = p, State = -1 });
                else intact.Add(p);
            }

            // Pieces appear when placed: placements within the merge window are grouped
            // into one structure, and an interactive piece always gets its own.
            if (over && intact.Count > 0)
            {
                // Pieces are sorted by placement time, so each group's first piece is also its
                // earliest and gives the group's reveal time.
                intact.Sort(delegate (LoopPiece a, LoopPiece b) { return a.T.CompareTo(b.T); });

                float window = Plugin.UseMergeWindow;
                List<LoopPiece> run = new List<LoopPiece>();
                List<List<LoopPiece>> runs = new List<List<LoopPiece>>();
                foreach (LoopPiece p in intact)
                {
                    // A new group starts with an interactive piece, with the first piece, after a
                    // piece that opened an interactive group, or when a piece falls outside the
                    // window measured from the group's first piece. With a window of 2 s, pieces
                    // at 0, 1.5 and 2.5 s make two groups.
                    if (LoopPieces.IsInteractivePiece(p) || run.Count == 0 || p.T - run[0].T > window || LoopPieces.IsInteractivePiece(run[0]))
                    {
                        run = new List<LoopPiece>();
                        runs.Add(run);
                    }
                    run.Add(p);
                }
                foreach (List<LoopPiece> part in runs)
                    _reveal.Add(new Reveal { T = part[0].T, Root = LoopPieces.BuildStructure(part, _pos, _rot, true) });
                Plugin.Dbg("Recording pieces: " + intact.Count + " piece(s) built once in " + runs.Count + " step(s) (Merge Window Seconds = " + window + ").");
                // The list is cleared so these pieces are not built a second time as the
                // always-shown structure below.
                intact.Clear();
            }

            int removed = 0, damaged = 0;
            foreach (LoopPiece p in data.Pieces) { if (p.End >= 0f) removed++; if (p.Changes.Count > 0) damaged++; }
            Plugin.Dbg("Recording pieces: " + data.Pieces.Count + " total, " + intact.Count + " unchanged (merged), " + removed + " removed later, " + damaged + " damaged later; 'Pieces Appear When Placed' = " + over + ".");

            if (intact.Count > 0)
                _structure = LoopPieces.BuildStructure(intact, _pos, _rot, false);

            // Pieces are set up and the body is posed before anything is shown, so the first frame
            // already matches the start time.
            UpdatePieces();
            Pose();

            List<GameObject> roots = new List<GameObject>();
            if (_structure != null) roots.Add(_structure);
            foreach (Reveal rv in _reveal) if (rv.Root != null) roots.Add(rv.Root);
            LoopPieces.DepthDiag(data, roots);
        }

        public float Now { get { return _t; } }
        public float Duration { get { return _d.Duration; } }
        public bool Still { get; private set; }
        public bool Silent { get { return Muted || !Plugin.PlaySounds.Value; } }
        public int LiveCount { get { return _live.Count; } }

        // Jump to a recording time, forwards or backwards.
        public void SeekTo(float t)
        {
            if (Still) return;
            float end = Mathf.Max(0f, _d.Duration - 0.001f);
            // Scrub takes a difference, so the target is turned into an offset from the current
            // time.
            Scrub(Mathf.Clamp(t, 0f, end) - _t);
        }

        // Moves the whole copy. Merged structures are moved; changing pieces are
        // destroyed and rebuilt at the new point.
        public void Shift(Vector3 d)
        {
            if (d == Vector3.zero) return;
            _pos += d;

            if (_structure != null) _structure.transform.position += d;
            foreach (Reveal rv in _reveal) if (rv.Root != null) rv.Root.transform.position += d;

            // Changing pieces are set back to State -1, so the next UpdatePieces rebuilds each one
            // at the new origin.
            foreach (Dyn d2 in _dyn)
            {
                if (d2.Go != null) UnityEngine.Object.Destroy(d2.Go);
                d2.Go = null; d2.State = -1;
            }
            // Live effects and objects are rebuilt at the new origin, and _posedT is cleared so
            // the new place is posed.
            ClearLive(); SeekFx(); _posedT = -1f;

            Pose();
            UpdatePieces();
            UpdateObjs();
            _posedT = _t;
        }

        // Sets the start time used when looping from the start.
        public void SetStart(float t)
        {
            StartT = Mathf.Clamp(t, 0f, Mathf.Max(0f, _d.Duration - 0.001f));
        }

        public void Follow(float t, bool playing)
        {
            if (Still) return;
            float end = Mathf.Max(0f, _d.Duration - 0.001f);
            t = Mathf.Clamp(t, 0f, end);

            if (playing && Frozen)
            {
                Done = false; Frozen = false; Scrubbed = false;
                SetParticles(false);
            }
            else if (!playing && !Frozen) Pause();

            // Only jump when too far from the followed time.
            if (Mathf.Abs(t - _t) > (playing ? 0.35f : 0.02f))
            {
                Scrub(t - _t);
                if (playing) Scrubbed = false; // continuing, not paused
            }
        }

        public void SetStill(bool on)
        {
            if (on == Still) return;
            if (on) { Pause(); Still = true; }
            else Still = false;
        }

        public void Play(bool once)
        {
            if (Still) return;
            Once = once;
            _passes = 0;
            Done = false;
            Scrubbed = false;
            Frozen = false;
            _wait = Delay;
            SetParticles(false);
        }

        public void Pause()
        {
            if (Still) return;
            Frozen = true;
            SetParticles(true);
        }

        public void Resume()
        {
            // Continue from the same point.
            if (Done || Still) return;
            Scrubbed = false;
            Frozen = false;
            SetParticles(false);
        }

        public void Scrub(float seconds)
        {
            if (Still) return;
            float end = Mathf.Max(0f, _d.Duration - 0.001f);
            float dur = Mathf.Max(0.001f, _d.Duration);
            // The time wraps around the duration, so a jump past either end continues from the
            // other end; for a duration of 10, a time of 9 plus 3 gives 2, and 1 minus 3 gives 8.
            float newT = Mathf.Repeat(_t + seconds, dur);
            // Repeat can return a value just below the duration, so the result is held at the same
            // last playable time that the other methods use.
            if (newT > end) newT = end;
            // A jump that lands on the same time rebuilds nothing.
            if (newT == _t) return;
            _t = newT;
            Scrubbed = true;
            _warmOn = true;     // warm the character models again
            // A finished copy counts as not finished again once it is moved back more than 0.01 s
            // from the end.
            if (Done && _t < end - 0.01f) Done = false;

            // Everything live is thrown away and rebuilt for the new time.
            long p = Prof.Start();
            ClearLive(); SeekFx();
            Pose(); UpdatePieces(); UpdateObjs();
            _posedT = _t;
            Prof.Add(Prof.Scrub, p);
        }

        public void ResetToStart()
        {
            if (Still) return;
            // HomeT is StartT when looping from the start, otherwise zero.
            _t = HomeT;
            _key = 0;
            _wait = 0f;
            SeekFx();
            Scrubbed = false;
            Done = false;
            PassDone = false;
            _passes = 0;
            Frozen = true;
            ClearLive();
            _posedT = -1f;
            Pose();
        }

        // Stop and hold at the current point, without playing.
        public void Hold()
        {
            if (Still) return;
            Done = false;
            PassDone = false;
            _passes = 0;
            Frozen = true;
            ClearLive();
            _posedT = -1f;   // pose again on the next update
        }

        // Changes where a loop starts; a playing copy restarts from the new point.
        public void SetLoopFromStart(bool on)
        {
            LoopFromStart = on;
            // The playing state is read before ResetToStart, because that call freezes the copy.
            bool was = !Frozen;
            ResetToStart();               // back to StartT or zero
            if (was) Play(false);
        }

        // Prewarms one effect prefab of the recording per frame, so later spawns
        // come from the pool.
        private void WarmFx()
        {
            while (_fxWarmI < _d.Fx.Count)
            {
                string p = _d.Fx[_fxWarmI++].Prefab;
                // Prefabs that are empty or already warm do not use up this frame's turn.
                if (string.IsNullOrEmpty(p) || EffectPool.IsWarm(p)) continue;
                GameObject f = Fx.FindPrefab(p);
                if (f == null) continue;
                EffectPool.Prewarm(p, f);
                return; // one per frame
            }
            _fxWarmOn = false;
        }

        private void WarmOne()
        {
            while (_warmI < _rigs.Length)
            {
                int i = _warmI++;
                if (_rigs[i] != null || _d.Segments[i].Tpl == null) continue;
                TemplateRig r = Rig(i);   // builds lazily
                // A model warmed for a segment other than the current one is hidden until Pose
                // makes it active.
                if (r != null && r.Root != null && i != _seg) r.Root.SetActive(false);
                return; // one per frame
            }
            _warmOn = false;
        }

        private bool _warmOn;
        private int _warmI;
        private int _fxWarmI;
        private bool _fxWarmOn = true;

        // Whether the character models are currently shown.
        private bool _charShown = true;

        public void Update(float dt, bool far)
        {
            bool want = Plugin.ShowCharacter.Value && !Hidden;
            // Visibility is only pushed to the models when the wanted state changes, not every
            // frame.
            if (want != _charShown)
            {
                _charShown = want;
                foreach (TemplateRig r in _rigs) if (r != null) r.SetVisible(want);
            }

            // While waiting after a wrap, the recording time stands still.
            if (!Frozen && _wait > 0f) _wait -= dt;
            else if (!Frozen)
            {
                _t += dt;
                if (_t >= _d.Duration)
                {
                    PassDone = true;  // one full pass finished sets this
                    _passes++;
                    // Once stops after one pass. Otherwise, with looping off, it stops after
                    // LoopCount passes, and at least one pass is always played.
                    if (Once || (!Plugin.LoopRecordings.Value && _passes >= Mathf.Max(1, Plugin.LoopCount.Value)))
                    {
                        // The end time is held just under the duration, so Pose still finds the
                        // last keys.
                        _t = Mathf.Max(0f, _d.Duration - 0.001f);
                        Done = true;
                        Frozen = true;
                        ClearLive();
                    }
                    else Wrap();
                }
            }

            // Far away the clock runs on, but nothing is posed or fired; the cursors
            // are only moved past what is due.
            if (far)
            {
                if (!Frozen)
                {
                    while (_fx < _d.Fx.Count && _d.Fx[_fx].T <= _t) _fx++;
                    while (_hi < _d.Hits.Count && _d.Hits[_hi].T <= _t) _hi++;
                    while (_ai < _d.Actions.Count && _d.Actions[_ai].T <= _t) _ai++;
                }
                _posedT = -1f;   // pose again when close
                return;
            }

            // Up close, one model or effect is warmed per frame.
            if (_warmOn) WarmOne();
            else if (_fxWarmOn) WarmFx();

            // When stopped, the same time is not posed twice and no effects are fired.
            bool stopped = Frozen || _wait > 0f;
            // While playing, the copy is posed every frame; while stopped, only when the time has
            // changed since the last pose.
            if (!stopped || _t != _posedT)
            {
                long tp = Prof.Start();
                Pose();
                Prof.Add(Prof.Pose, tp);
                tp = Prof.Start();
                UpdatePieces();
                Prof.Add(Prof.Pieces, tp);
                UpdateObjs();
                _posedT = _t;
            }
            // Effects, hits and actions never fire while frozen or while waiting after a wrap.
            if (stopped) return;

            long t2 = Prof.Start();
            FireEffects();
            FireHits();
            FireActions();
            EndEffects(dt);
            Prof.Add(Prof.Fx, t2);
        }

        public void Destroy()
        {
            ClearLive();
            ClearObjs();
            foreach (Dyn d in _dyn) if (d.Go != null) UnityEngine.Object.Destroy(d.Go);
            _dyn.Clear();
            foreach (Reveal rv in _reveal) if (rv.Root != null) LoopPieces.DestroyStructure(rv.Root);
            _reveal.Clear();
            if (_structure != null) LoopPieces.DestroyStructure(_structure);
            _structure = null;
            foreach (TemplateRig r in _rigs) if (r != null) r.Destroy();
            if (_anchor != null) UnityEngine.Object.Destroy(_anchor.gameObject);
        }

        // Loop
        private void Wrap()
        {
            // The wait before the next pass is restarted on every wrap.
            _wait = Delay;
            _t = HomeT;
            _key = 0;
            // The cursors are set to the wrap time before live effects are cleared, so events at
            // or before HomeT are not fired again.
            SeekFx();
            ClearLive();
        }

        // A segment's model is only built when it has a template.
        private TemplateRig Rig(int s)
        {
            if (_rigs[s] == null && _d.Segments[s].Tpl != null)
            {
                _rigs[s] = TemplateRig.Build(_d.Segments[s].Tpl, false);
                // The recording's body scale applies to the model.
                if (_rigs[s] != null && Mathf.Abs(_d.BodyScale - 1f) > 0.001f)
                    _rigs[s].Root.transform.localScale *= _d.BodyScale;
                // A new model follows the current pause state.
                if (_rigs[s] != null) SetParticlesOn(_rigs[s].Root, _particlesPaused);
                // ...and the current visibility.
                if (_rigs[s] != null && (!Plugin.ShowCharacter.Value || Hidden))
                    _rigs[s].SetVisible(false);
            }
            return _rigs[s];
        }

        private void Pose()
        {
            if (_d.Segments.Count == 0) return;

            // Step from the last segment, backwards or forwards, to the one covering the time.
            int start = _seg < 0 ? 0 : _seg;
            // A stored segment index past the end is pulled back to the last segment.
            if (start >= _d.Segments.Count) start = _d.Segments.Count - 1;
            while (start > 0 && _d.Segments[start].Start > _t) start--;
            while (start + 1 < _d.Segments.Count && _d.Segments[start + 1].Start <= _t) start++;

            int s = start;
            if (s != _seg)
            {
                // Only the current segment's model is kept active; the previous one is hidden when
                // the segment changes.
                if (_seg >= 0 && _rigs[_seg] != null) _rigs[_seg].Root.SetActive(false);
                _seg = s;
                // Each segment has its own keys, so the key cursor starts again at zero.
                _key = 0;

                // The segment's model is reset before it takes over.
                TemplateRig rig = Rig(s);
                if (rig != null) { rig.ResetPositions(); rig.Root.SetActive(true); }
            }

            var seg = _d.Segments[s];
            TemplateRig r = _rigs[s];
            if (r == null || r.Root == null || seg.Keys.Count == 0) return;

            var keys = seg.Keys;
            // When the time moves backwards, the key cursor restarts from zero; forward steps
            // continue from where it was.
            if (_key >= keys.Count || keys[_key].T > _t) _key = 0;
            while (_key + 1 < keys.Count && keys[_key + 1].T <= _t) _key++;

            LoopKey a = keys[_key];
            LoopKey b = _key + 1 < keys.Count ? keys[_key + 1] : null;
            // Keys with the same or decreasing times give a blend of zero, which holds the first
            // key.
            float k = (b != null && b.T > a.T) ? Mathf.Clamp01((_t - a.T) / (b.T - a.T)) : 0f;
            if (_t < a.T) k = 0f;

            Vector3 lp = (b != null) ? Vector3.Lerp(a.Pos, b.Pos, k) : a.Pos;
            Quaternion lr = (b != null) ? Quaternion.Slerp(a.Rot, b.Rot, k) : a.Rot;
            Vector3 p = _pos + (_rot * lp);
            Quaternion q = _rot * lr;

            r.Apply(a, b, k, p, q);
            r.ApplyCloth(_t);

            Position = p;
            // The anchor follows the posed body, which is why attached effects and replayed
            // actions move with the character.
            _anchor.SetPositionAndRotation(p, q); // attached effects follow the body
        }

        private void FireEffects()
        {
            var fx = _d.Fx;
            while (_fx < fx.Count && fx[_fx].T <= _t)
            {
                LoopFx e = fx[_fx++];
                if (!Plugin.BuildSmoke.Value && Fx.IsBuildSmoke(e.Prefab)) continue;
                GameObject src = Fx.FindPrefab(e.Prefab);
                if (src == null) continue;

                // A warm clone from the pool when there is one.
                float ttl;
                GameObject live = EffectPool.Take(e.Prefab, src, out ttl);
                bool pooled = live != null;
                if (pooled)
                {
                    if (e.Attached)
                    {
                        // Attached clones are parented to the anchor, so their recorded position
                        // and rotation are local to the body.
                        live.transform.SetParent(_anchor, false);
                        live.transform.localPosition = e.Pos;
                        live.transform.localRotation = e.Rot;
                    }
                    else
                    {
                        // A pooled clone may still hang from an earlier anchor, so it is detached
                        // before it is placed in world space.
                        live.transform.SetParent(null, false);
                        live.transform.SetPositionAndRotation(_pos + (_rot * e.Pos), _rot * e.Rot);
                    }
                    live.transform.localScale = e.Scale;
                    // The clone is muted before activation, so its sound cannot start before the
                    // mute is applied.
                    Fx.Mute(live, Silent);   // take audio out of a clone before it can play
                    EffectPool.Activate(live);
                }
                else
                {
                    if (e.Attached) live = EffectPool.Spawn(src, _anchor, e.Pos, e.Rot, true);
                    else live = EffectPool.Spawn(src, null, _pos + (_rot * e.Pos), _rot * e.Rot, false);
                    live.transform.localScale = e.Scale;
                    Fx.Mute(live, Silent);
                    // Destroyed after at least 30 s, or the recording's length if longer.
                    UnityEngine.Object.Destroy(live, Mathf.Max(30f, _d.Duration));
                }
                // A clone that is not pooled keeps the ttl from a failed Take, but only pooled
                // clones are ended by age.
                _live.Add(new Live { Go = live, End = e.End, Pooled = pooled, Name = e.Prefab, Ttl = ttl });
                Prof.Fired++;
            }
        }

        private void EndEffects(float dt)
        {
            for (int i = _live.Count - 1; i >= 0; i--)
            {
                Live l = _live[i];
                // Effects already destroyed elsewhere, such as by the timed Destroy, are just
                // dropped from the list.
                if (l.Go == null) { _live.RemoveAt(i); continue; }
                l.Age += dt;
                // An effect the recording ended, or a pooled clone that has played out.
                if ((l.End >= 0f && l.End <= _t) || (l.Pooled && l.Age >= l.Ttl))
                {
                    // Pooled clones go back to the pool instead of being destroyed, so the pool
                    // can hand them out again.
                    if (l.Pooled) EffectPool.Release(l.Name, l.Go);
                    else UnityEngine.Object.Destroy(l.Go);
                    _live.RemoveAt(i);
                }
            }
        }

        public void ClearEffects() { ClearLive(); }

        // Mutes every live effect at once.
        public void SilenceNow()
        {
            foreach (Live l in _live) Fx.Mute(l.Go, true);
        }

        private void ClearLive()
        {
            foreach (Live l in _live)
            {
                if (l.Go == null) continue;
                if (l.Pooled) EffectPool.Release(l.Name, l.Go);
                else UnityEngine.Object.Destroy(l.Go);
            }
            _live.Clear();
        }

        private void UpdatePieces()
        {
            bool over = Plugin.UsePiecesOver;

            // A piece placed later simply comes up and stays: its model was built up front.
            foreach (Reveal rv in _reveal)
            {
                // Visibility follows the time both ways, so jumping back before a placement hides
                // the pieces again.
                bool on = _t >= rv.T;
                // SetActive is only called when the state changes.
                if (on != rv.On && rv.Root != null) rv.Root.SetActive(on);
                rv.On = on;
            }

            foreach (Dyn d in _dyn)
            {
                // Pieces that change are fully rebuilt whenever their alive state, damage state or
                // snow changes. A rebuild is costly, so the last built values are stored to
                // compare against.
                bool alive = d.P.AliveAt(_t, over);
                int state = d.P.StateAt(_t);
                float snow = d.P.SnowAt(_t);

                // The first pose always builds (State -1).
                if (alive != d.Alive || (alive && (state != d.State || snow != d.Snow) || d.State == -1))
                {
                    if (d.Go != null) { UnityEngine.Object.Destroy(d.Go); Prof.Destroyed++; }
                    d.Go = null;
                    d.Alive = alive;
                    d.State = state;
                    d.Snow = snow;
                    if (alive)
                    {
                        // A copy of the piece that carries only the state and snow for this time
                        // is used for building; the recorded piece itself is not changed.
                        LoopPiece at = new LoopPiece
                        {
                            Prefab = d.P.Prefab,
                            State = state,
                            Pos = d.P.Pos,
                            Rot = d.P.Rot,
                            Scale = d.P.Scale,
                            Snow = snow,
                            Snap = d.P.Snap
                        };
                        d.Go = LoopPieces.Copy(at, _pos + (_rot * d.P.Pos), _rot * d.P.Rot, true);
                        Prof.Rebuilds++;
                    }
                }
            }
        }

        // Pauses or resumes the particles and sounds of the models and live effects.
        private void SetParticles(bool paused)
        {
            // The paused state is stored so models built later pick it up in Rig.
            _particlesPaused = paused;
            foreach (TemplateRig r in _rigs)
                if (r != null && r.Root != null) SetParticlesOn(r.Root, paused);
            foreach (Live l in _live)
                if (l.Go != null) SetParticlesOn(l.Go, paused);
        }

        private static void SetParticlesOn(GameObject go, bool paused)
        {
            foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (paused) ps.Pause(true);     // true: its children are paused too
                else if (ps.isPaused) ps.Play(true);
            }
            // Sounds follow the same pause.
            foreach (AudioSource a in go.GetComponentsInChildren<AudioSource>(true))
            {
                if (paused) a.Pause(); else a.UnPause();
            }
        }
    }
}
