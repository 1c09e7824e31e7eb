using System.Collections.Generic;
using UnityEngine;

namespace Quariza.ContentTools;

/// <summary>
/// Plays one recording.
/// </summary>
internal sealed partial class LoopInstance
{
    /// <summary>
    /// One effect spawned by forward playback. Ps, BaseSpeed and BaseUnscaled stay null until
    /// ApplyLiveSpeed first changes its speed, and RestoreLive puts them back before a pooled copy
    /// is released.
    /// </summary>
    private sealed class Live
    {
        public GameObject Go;
        public float End;
        public bool Pooled;
        public string Name;
        public float Age;
        public float Ttl;
        public ParticleSystem[] Ps;
        public float[] BaseSpeed;
        public bool[] BaseUnscaled;
        /// <summary>
        /// Applied is the speed last set on the particles. ApplyLiveSpeed sets it to -1 on capture
        /// so the first apply always runs.
        /// </summary>
        public float Applied = 1f;
    }


    private readonly LoopData _d;
    private readonly List<Live> _live = new List<Live>();

    private readonly List<Dyn> _dyn = new List<Dyn>();
    private readonly List<Reveal> _reveal = new List<Reveal>();

    /// <summary>
    /// State -1 makes the next UpdatePieces rebuild this piece whatever its alive flag.
    /// </summary>
    private sealed class Dyn
    {
        public LoopPiece P;
        public GameObject Go;
        public bool Alive;
        public int State;
        public float Snow;
    }

    /// <summary>
    /// On starts true because the constructor builds each group visible, so the first UpdatePieces
    /// hides the groups whose time has not come.
    /// </summary>
    private sealed class Reveal
    {
        public float T;
        public GameObject Root;
        public bool On = true;
    }

    private Vector3 _pos;
    private readonly Quaternion _rot;
    private readonly TemplateRig[] _rigs;
    private readonly Transform _anchor;

    private GameObject _structure;

    private sealed class ObjLive
    {
        public LoopObj O;
        public GameObject Go;
        /// <summary>
        /// The last key index used, kept so the next frame's search starts from there.
        /// </summary>
        public int K;
    }
    private readonly List<ObjLive> _objs = new List<ObjLive>();
    /// <summary>
    /// The next unfired index into Objects, Hits and Actions. Every forward scan assumes those
    /// lists are sorted by T.
    /// </summary>
    private int _oi, _hi, _ai;

    private int _seg = -1;
    private float _t;
    private int _key;
    /// <summary>
    /// -1 never equals a clamped playback time, so it forces the next Update to pose again.
    /// </summary>
    private float _posedT = -1f;
    private int _fx;

    private sealed class RevFx
    {
        public int Idx;
        public GameObject Go;
        public ParticleSystem[] Ps;
    }
    private readonly List<RevFx> _revFx = new List<RevFx>();
    // Prewarms the remaining recording-effect prefabs, one per step.
    private bool _fxWarmOn = true;
    private int _fxWarmI;
    /// <summary>
    /// Prefabs that are empty, already warm or missing are skipped in the same call. The call
    /// returns after one actual prewarm.
    /// </summary>
    private void WarmFx()
    {
        while (_fxWarmI < _d.Fx.Count)
        {
            string name = _d.Fx[_fxWarmI++].Prefab;
            if (string.IsNullOrEmpty(name) || EffectPool.IsWarm(name)) continue;
            GameObject src = Fx.FindPrefab(name);
            if (src == null) continue;   // not on this client
            EffectPool.Prewarm(name, src);
            return;   // one prefab per step
        }
        _fxWarmOn = false;
    }
    private bool _charShown = true;            // the body is currently enabled
    public float TS = 1f;                      // playback speed when no ramp is set
    private float _speedNow = 1f;              // the speed during the latest step

    private readonly HashSet<int> _wantRev = new HashSet<int>();   // reused each step
    private bool _rev, _revDirty, _speedMute;
    private bool _preview;
    private int _passes;
    public bool LoopFromStart;
    public float Delay;
    private float _wait;
    public bool Hidden;
    public bool Muted;

    private bool _warmOn;
    private int _warmI;
    /// <summary>
    /// Decides whether ReleaseWait calls Play (keeping _waitOnce) or Resume.
    /// </summary>
    private bool _waitPlay, _waitOnce;

    public bool Frozen { get; private set; }
    public bool Done { get; private set; }
    public bool Once { get; private set; }
    public bool PassDone { get; private set; }
    public bool Started => _t > 0f || Done;
    public bool Waiting { get; private set; }
    private float HomeT => LoopFromStart ? StartT : 0f;

    public LoopInstance(LoopData data, Vector3 pos, Quaternion rot, float startT = 0f, bool preview = false)
    {
        _d = data;
        _preview = preview;
        // Only the yaw is kept, so a tilted placement still stands the recording upright.
        _rot = Quaternion.Euler(0f, rot.eulerAngles.y, 0f);
        // Kept just under Duration: a 10 s recording starts at 9.999 s at the latest, and a
        // zero-length one at 0.
        StartT = Mathf.Clamp(startT, 0f, Mathf.Max(0f, data.Duration - 0.001f));
        // Place pos at the path's point at StartT instead of at the first frame
        // (only the path's XZ is translated).
        Vector3 sp = StartT > 0f ? RootAt(data, StartT) : Vector3.zero;
        sp.y = 0f;
        // Example: pos (10,0,5), identity yaw, path at StartT (2,1,0) -> sp (2,0,0) -> _pos
        // (8,0,5), so the body appears at pos.
        _pos = pos - _rot * sp;
        _t = StartT;
        Scrubbed = StartT > 0f;
        // Runs after _t and _pos are set, so events before StartT are skipped and objects alive at
        // StartT spawn at the right place.
        SeekFx();
        Position = pos;
        Frozen = true;   // waits until it is played
        _rigs = new TemplateRig[data.Segments.Count];

        var anchorGo = new GameObject("ContentToolsAnchor");
        anchorGo.transform.SetPositionAndRotation(_pos, _rot);
        _anchor = anchorGo.transform;

        // "Pieces Appear When Placed": pieces placed within the merge window of a group's
        // first piece are built once as one structure that appears at that moment;
        // interactive pieces get a step of their own. Dynamic pieces (doors that open
        // and close) are handled individually.
        bool vanishMode = Plugin.UsePiecesOver;
        var source = new List<LoopPiece>();
        // A preview gets no pieces at all, neither dynamic nor static.
        foreach (var p in preview ? new List<LoopPiece>() : data.Pieces)
        {
            if (p.Dynamic) _dyn.Add(new Dyn { P = p, State = -1 });
            else source.Add(p);
        }
        if (vanishMode && source.Count > 0)
        {
            // A build phase (several pieces placed close together in time) is one step.
            source.Sort((a, b) => a.T.CompareTo(b.T));
            float window = Plugin.UseMergeWindow;
            var groups = new List<List<LoopPiece>>();
            var cur = new List<LoopPiece>();
            foreach (var piece in source)
            {
                // The window counts from the group's first piece, not the previous one. With a
                // window of 2, pieces at 0, 1.5 and 3 give {0, 1.5} and {3}. An interactive piece
                // always ends up alone.
                if (LoopPieces.IsInteractivePiece(piece) || cur.Count == 0 || piece.T - cur[0].T > window
                    || LoopPieces.IsInteractivePiece(cur[0]))
                { cur = new List<LoopPiece>(); groups.Add(cur); }
                cur.Add(piece);
            }
            foreach (var g in groups)
            {
                var r = new Reveal { T = g[0].T, Root = LoopPieces.BuildStructure(g, _pos, _rot, quiet: true) };
                _reveal.Add(r);
            }
            Plugin.Dbg($"Recording pieces: {source.Count} piece(s) built once in {groups.Count} step(s) " +
                $"(Merge Window Seconds = {window}).");
            // Emptied so no hidden structure is built below in this mode. The log then reports 0
            // unchanged.
            source.Clear();
        }
        // Counts for the log: pieces removed later and pieces damaged later.
        int removed = 0, damaged = 0;
        foreach (var piece in preview ? new List<LoopPiece>() : data.Pieces)
        {
            if (piece.End >= 0f) removed++;
            if (piece.Changes.Count > 0) damaged++;
        }
        Plugin.Dbg($"Recording pieces: {data.Pieces.Count} total, {source.Count} unchanged (merged), " +
            $"{removed} removed later, {damaged} damaged later; 'Pieces Appear When Placed' = {vanishMode}.");
        if (source.Count > 0) _structure = LoopPieces.BuildStructure(source, _pos, _rot, quiet: false);
        // Runs before Pose so that dynamic pieces exist and reveal groups after StartT are hidden
        // before the first frame.
        UpdatePieces();
        Pose();

        // Depth check over all built structures.
        var allStructs = new List<GameObject>();
        if (_structure != null) allStructs.Add(_structure);
        foreach (var r in _reveal) if (r.Root != null) allStructs.Add(r.Root);
        if (!preview) LoopPieces.DepthDiag(data, allStructs);
    }
    public float Now => _t;
    public float Duration => _d.Duration;
    /// <summary>Held still - for mod cutscenes.</summary>
    public bool Still { get; private set; }
    public bool Silent => Muted || !Plugin.PlaySounds.Value || _speedMute;

    public int LiveCount => _live.Count;

    /// <summary>Jumps to a point in the recording.</summary>
    public void SeekTo(float t)
    {
        if (Still) return;
        float top = Mathf.Max(0f, _d.Duration - 0.001f);
        // Scrub takes a delta. Both ends lie in [0, top], so no wrap happens here.
        Scrub(Mathf.Clamp(t, 0f, top) - _t);
    }

    public void Shift(Vector3 d)
    {
        if (d == Vector3.zero) return;
        _pos += d;
        if (_structure != null) _structure.transform.position += d;
        foreach (var r in _reveal) if (r.Root != null) r.Root.transform.position += d;
        foreach (var dy in _dyn)
        {
            // Dynamic pieces are not moved. State -1 makes the UpdatePieces call below rebuild
            // them at the new _pos.
            if (dy.Go != null) UnityEngine.Object.Destroy(dy.Go);
            dy.Go = null; dy.State = -1;   // re-built at the new place on the next update
        }
        // Effects at the old place are dropped rather than moved.
        ClearLive();
        SeekFx();                       // re-spawn the objects at the new place
        _posedT = -1f;
        Pose();                         // body returns to its spot at the new place
        UpdatePieces();
        UpdateObjs();
        _posedT = _t;
    }

    public float StartT { get; private set; }

    /// <summary>Set when the playback point was moved by the timeline.</summary>
    public bool Scrubbed { get; private set; }

    /// <summary>New starting point - where a recording begins, and where it waits
    /// until it is played.</summary>
    public void SetStart(float t) => StartT = Mathf.Clamp(t, 0f, Mathf.Max(0f, _d.Duration - 0.001f));

    /// <summary>Placed sequences: follow the line's clock like an actor - play while it
    /// plays, wait while it waits, and seek to where it is while it is scrubbed.</summary>
    public void Follow(float t, bool playing)
    {
        if (Still) return;
        float top = Mathf.Max(0f, _d.Duration - 0.001f);
        t = Mathf.Clamp(t, 0f, top);
        // Unfreezing here keeps _passes, _clock and _wait as they were, unlike Play.
        if (playing && Frozen)
        {
            Done = false;
            Frozen = false;
            Scrubbed = false;
            SetParticles(paused: false);
        }
        else if (!playing && !Frozen) Pause();
        // While playing, drift up to 0.35 s is tolerated, because each Scrub clears live effects.
        // A line at 5.3 s leaves a copy at 5.0 s alone; at 5.4 s the copy seeks.
        if (Mathf.Abs(t - _t) > (playing ? 0.35f : 0.02f))
        {
            Scrub(t - _t);
            if (playing) Scrubbed = false;  // the line says where it is
        }
    }

    /// <summary>Holds the recording still (or lets it go again).</summary>
    public void SetStill(bool on)
    {
        if (on == Still) return;
        if (on)
        {
            // Pause must run before Still is set, since Pause does nothing once Still is true.
            Pause();                    // also releases a parked wait for the menus
            Still = true;
        }
        else Still = false;
    }
    /// <summary>A recording that has been released by Play and is now animating.</summary>
    public bool On => !Frozen || Waiting;

    /// <summary>Called when the last menu closes: a recording that was released while a
    /// menu was open starts now.</summary>
    public void ReleaseWait()
    {
        if (!Waiting) return;
        Waiting = false;
        Plugin.Dbg("Wait for menu close: a recording starts now (the menus are closed).");
        // Play checks HoldStart again, so if a menu still holds, the recording parks once more.
        if (_waitPlay) Play(_waitOnce);
        else Resume();
    }

    public void Play(bool once)
    {
        if (Still) return;
        // Playing releases the recording. If a menu is open, it waits until the
        // menus are closed.
        if (Instances.HoldStart)
        {
            // Only the request is stored; Frozen, the time and the counters stay unchanged.
            Waiting = true;
            _waitPlay = true;
            _waitOnce = once;
            Plugin.Dbg("Wait for menu close: a recording waits to play (a menu is open).");
            return;
        }
        Waiting = false;
        // If the starting speed would end the pass on its first step (already at the
        // end it is moving towards), Play starts from the other end instead.
        // A scrubbed position is kept.
        bool wasScrubbed = Scrubbed;
        Once = once;
        _passes = 0;
        Done = false;
        Scrubbed = false;
        Frozen = false;
        _wait = Delay;
        // The ramp's clock restarts, so a ramp always begins at its first point.
        _clock = 0f; SetParticles(paused: false);
        float sp0 = StartSpeed();   // the speed Play's pass will actually start at
        // 0.01 s tolerance: reverse speed at 0.005 s past HomeT jumps to EndT, and forward speed
        // within 0.01 s of EndT jumps to HomeT.
        if (!wasScrubbed && sp0 < 0f && _t <= HomeT + 0.01f) Jump(EndT);
        else if (!wasScrubbed && sp0 > 0f && _t >= EndT - 0.01f) Jump(HomeT);
    }

    public void Pause()
    {
        // Cleared before the Still check, so a parked wait is dropped even when held still.
        Waiting = false;
        if (Still) return;
        Frozen = true; SetParticles(paused: true);
    }

    public void Resume()
    {
        // A finished pass does not resume; otherwise Resume continues from where it
        // was paused.
        if (Done || Still) return;
        if (Instances.HoldStart)
        {
            Waiting = true;
            _waitPlay = false;
            Plugin.Dbg("Wait for menu close: a recording waits to continue (a menu is open).");
            return;
        }
        Waiting = false;
        Scrubbed = false;
        Frozen = false; SetParticles(paused: false);
    }

    /// <summary>
    /// Moves the recording to another point in time - the timeline uses this.
    /// Scrubbing wraps around the recording's end.
    /// </summary>
    public void Scrub(float seconds)
    {
        if (Still) return;
        float top = Mathf.Max(0f, _d.Duration - 0.001f);
        // Any surplus beyond the end wraps around to the start.
        float span = Mathf.Max(0.001f, _d.Duration);
        // Wraps both ways in a 10 s recording: 9 + 3 -> 2 and 1 - 3 -> 8. span is at least 0.001,
        // so a zero Duration never reaches Repeat.
        float t = Mathf.Repeat(_t + seconds, span);
        // Repeat can return up to just under span, which may exceed top: 9.9995 -> 9.999.
        if (t > top) t = top;
        // An unchanged time returns before any effects are cleared.
        if (t == _t) return;
        _t = t;
        Scrubbed = true;               // the timeline owns where it is now
        // After a jump the remaining bodies are built, one per Update.
        _warmOn = true;
        // Done is only lifted when the new time is clear of the end.
        if (Done && _t < top - 0.01f) Done = false;
        var tJ = Prof.Start();
        ClearLive();
        ClearRev();
        SeekFx();                       // seeking does not run the effect events between the two points
        _revDirty = true;
        Pose();
        UpdatePieces();
        UpdateObjs();
        _posedT = _t;
        Prof.Add(Prof.Scrub, tJ);
    }

    private float EndT => Mathf.Max(0f, _d.Duration - 0.001f);

    private float StartSpot()
    {
        return StartSpeed() < 0f ? EndT : HomeT;
    }
    /// <summary>
    /// Like Scrub but absolute and without wrapping. Scrubbed and Done are left untouched.
    /// </summary>
    private void Jump(float t)
    {
        _t = Mathf.Clamp(t, 0f, EndT);
        _warmOn = true;
        ClearLive();
        ClearRev();
        SeekFx();
        _revDirty = true;
        Pose();
        UpdatePieces();
        _posedT = _t;
    }

    /// <summary>Reset - the recording as if it had just been placed, stopped at its first moment.</summary>
    public void ResetToStart()
    {
        Waiting = false;
        if (Still) return;
        _clock = 0f;
        // StartSpot depends on the start speed, so a recording that starts in reverse resets to
        // EndT.
        _t = StartSpot(); _key = 0; _wait = 0f;
        ClearRev();
        _revDirty = true; SeekFx();
        Scrubbed = false;   // back to its own start
        Done = false;
        PassDone = false;
        _passes = 0;
        Frozen = true;
        ClearLive();
        _posedT = -1f;      // force full pose/piece/obj/fx refresh on next tick
        Pose();
    }

    /// <summary>Stops where it is, frozen.</summary>
    public void Hold()
    {
        Waiting = false;
        if (Still) return;
        Done = false; PassDone = false; _passes = 0;
        Frozen = true;
        ClearLive();
        _posedT = -1f;      // force a refresh on the next tick
    }

    /// <summary>Sets whether the recording loops back to its starting point instead of
    /// the beginning, and resets it there.</summary>
    public void SetLoopFromStart(bool on)
    {
        LoopFromStart = on;
        // Read before ResetToStart freezes the recording.
        bool wasPlaying = !Frozen;
        ResetToStart();             // a Play run restarts; stopped sits still
        if (wasPlaying) Play(false);
    }
    /// <summary>
    /// Builds at most one missing body per call. A body for a segment other than the shown one is
    /// deactivated so it stays unseen.
    /// </summary>
    private void WarmOne()
    {
        while (_warmI < _rigs.Length)
            {
            var s0 = _warmI++;
            if (_rigs[s0] == null && _d.Segments[s0].Tpl != null)
                {
                    var wr = Rig(s0);
                    if (wr != null && wr.Root != null && s0 != _seg) wr.Root.SetActive(false);
                    return;
                }
            }
        _warmOn = false;
    }

    /// <summary>Builds the body for a segment on first use.</summary>
    private TemplateRig Rig(int s)
    {
        // A failed Build leaves the slot null, so a later call tries again.
        if (_rigs[s] == null && _d.Segments[s].Tpl != null)
        {
            var rig = TemplateRig.Build(_d.Segments[s].Tpl, false);
            _rigs[s] = rig;
            if (rig != null)
            {
                if (Mathf.Abs(_d.BodyScale - 1f) > 0.001f) rig.Root.transform.localScale *= _d.BodyScale;
                // A body built while paused starts paused too.
                SetParticlesOn(rig.Root, _particlesPaused);
                // Update only changes body visibility when the setting flips, so a newly built
                // body must be hidden here.
                if ((!_preview && !Plugin.ShowCharacter.Value) || Hidden) rig.SetVisible(false);
                if (_preview)
                    foreach (var tr in rig.Root.GetComponentsInChildren<Transform>(true))
                        tr.gameObject.layer = 31;   // preview layer
            }
        }
        return _rigs[s];
    }

    /// <summary>Poses the body for the current time.</summary>
    private void Pose()
    {
        var segs = _d.Segments;
        if (segs.Count == 0) return;
        // Segments are assumed sorted by Start. The search walks from the last segment used, and
        // segment 0 is used even before its Start.
        int s = Mathf.Min(_seg < 0 ? 0 : _seg, segs.Count - 1);
        while (s > 0 && segs[s].Start > _t) s--;
        while (s + 1 < segs.Count && segs[s + 1].Start <= _t) s++;
        if (s != _seg)
        {
            // Only the current segment's body is active.
            if (_seg >= 0 && _rigs[_seg] != null) _rigs[_seg].Root.SetActive(false);
            _seg = s;
            // Key indices belong to a segment, so the search restarts in the new one.
            _key = 0;
            var next = Rig(s);
            if (next != null)
            {
                next.ResetPositions();
                next.Root.SetActive(true);
            }
        }
        var seg = segs[s];
        var rig = _rigs[s];
        if (rig == null || rig.Root == null || seg.Keys.Count == 0) return;
        var keys = seg.Keys;
        if (_key >= keys.Count) _key = keys.Count - 1;
        while (_key > 0 && keys[_key].T > _t) _key--;
        while (_key + 1 < keys.Count && keys[_key + 1].T <= _t) _key++;
        var k0 = keys[_key];
        var k1 = _key + 1 < keys.Count ? keys[_key + 1] : null;
        // Keys at 1.0 s and 1.5 s with _t 1.2 s give f 0.4. Equal key times give f 0, which avoids
        // a division by zero.
        float f = k1 != null && k1.T > k0.T ? Mathf.Clamp01((_t - k0.T) / (k1.T - k0.T)) : 0f;
        if (_t < k0.T) f = 0f;
        Vector3 lp = k1 != null ? Vector3.Lerp(k0.Pos, k1.Pos, f) : k0.Pos;
        Quaternion lr = k1 != null ? Quaternion.Slerp(k0.Rot, k1.Rot, f) : k0.Rot;
        // Local path to world: rotate by the yaw, then offset by _pos.
        Vector3 wp = _pos + _rot * lp;
        Quaternion wr = _rot * lr;
        rig.Apply(k0, k1, f, wp, wr);
        rig.ApplyCloth(_t);
        Position = wp;
        // Attached effects are parented to the anchor, so they follow the body.
        _anchor.SetPositionAndRotation(wp, wr);
    }

    /// <summary>The recorded body position (local to the recording) at time t.</summary>
    internal static Vector3 RootAt(LoopData d, float t)
    {
        // Searches from the last segment back, and falls back to segment 0 for times before every
        // Start. Segments without keys are skipped. There is no cached key index, so each call
        // scans its keys from the first.
        for (int i = d.Segments.Count - 1; i >= 0; i--)
        {
            var s = d.Segments[i];
            if (s.Start > t && i > 0) continue;
            if (s.Keys.Count == 0) continue;
            int k = 0;
            while (k + 1 < s.Keys.Count && s.Keys[k + 1].T <= t) k++;
            var k0 = s.Keys[k];
            var k1 = k + 1 < s.Keys.Count ? s.Keys[k + 1] : null;
            // Holds the key at the last key, at duplicate times and before the first key.
            if (k1 == null || k1.T <= k0.T || t < k0.T) return k0.Pos;
            return Vector3.Lerp(k0.Pos, k1.Pos, Mathf.Clamp01((t - k0.T) / (k1.T - k0.T)));
        }
        return Vector3.zero;
    }
    internal Vector3 Body => _pos + _rot * RootAt(_d, _t);
    /// <summary>Fires the hit effects of the moves that just landed.</summary>
    private void FireHits()
    {
        while (_hi < _d.Hits.Count && _d.Hits[_hi].T <= _t)
        {
            var h = _d.Hits[_hi++];
            // The index still advances when impacts are off, so switching them on does not fire
            // the backlog.
            if (!Plugin.ImpactsOn.Value) continue;
            Vector3 c = _pos + _rot * h.Pos;
            Vector3 fwd = _rot * h.Dir;
            fwd.y = 0;
            if (fwd.sqrMagnitude < 0.0001f) fwd = Vector3.forward;
            fwd.Normalize();
            // Every other placed copy within reach reacts.
            foreach (var q in Instances.List)
            {
                // Skips itself and hidden copies.
                if (q == null || q.Inst == null || ReferenceEquals(q.Inst, this)) continue;
                if (q.Inst.Hidden) continue;
                Vector3 pv = q.Inst.Body;
                // The hit point lies on the body, up to 1.8 m above its feet.
                Vector3 h2 = new Vector3(pv.x, Mathf.Clamp(c.y, pv.y, pv.y + 1.8f), pv.z);
                Vector3 to = h2 - c;
                float dist = to.magnitude;
                if (dist > h.Range + 0.5f + h.Radius) continue;
                if (!h.Area)
                {
                    // Only copies in front of the swing react.
                    Vector3 flat = new Vector3(to.x, 0f, to.z);
                    // 0.04 is 0.2 m squared: closer than that, the angle test is skipped. The
                    // half-cone is at least 30°, so Angle 90 gives 45°.
                    if (flat.sqrMagnitude > 0.04f
                        && Vector3.Angle(fwd, flat) > Mathf.Max(30f, h.Angle * 0.5f)) continue;
                }
                // The effect sits 0.45 m back from the body towards the hit point, unless they are
                // within 0.5 m.
                Vector3 at = dist > 0.5f ? h2 - to.normalized * 0.45f : h2;
                foreach (string name in h.Effects)
                    Fx.Mute(Fx.SpawnLocal(name, at), Silent || q.Inst.Silent);
                foreach (string name in VictimFx())
                    Fx.Mute(Fx.SpawnLocal(name, at), Silent || q.Inst.Silent);
            }
        }
    }

    /// <summary>Replays the recorded actions of other mods at the recording's place.</summary>
    private void FireActions()
    {
        while (_ai < _d.Actions.Count && _d.Actions[_ai].T <= _t)
        {
            var a = _d.Actions[_ai++];
            // The first segment's body is the parent when it exists. Otherwise the anchor is used.
            var root = _rigs is { Length: > 0 } && _rigs[0] != null ? _rigs[0].Root.transform : _anchor;
            Compat.Replay(a.Mod, a.Id, a.Data, _pos + _rot * a.Pos, _rot * a.Rot, root);
        }
    }

    /// <summary>The local player's hit effect names, cached on first use.</summary>
    private static List<string> VictimFx()
    {
        // A result is only cached once a local player exists. Before that each call gets a new
        // empty list.
        if (_victimFx != null) return _victimFx;
        if (Player.m_localPlayer == null) return new List<string>();
        _victimFx = new List<string>();
        var el = Player.m_localPlayer.m_hitEffects;
        if (el != null && el.m_effectPrefabs != null)
            foreach (var p in el.m_effectPrefabs)
                if (p != null && p.m_prefab != null) _victimFx.Add(p.m_prefab.name);
        return _victimFx;
    }
    private static List<string> _victimFx;

    /// <summary>Moves the event indices to the current time without firing the events in
    /// between, and re-spawns the objects alive at this point.</summary>
    private void SeekFx()
    {
        // Events at exactly _t count as already past, so a seek onto an event's time does not fire
        // it.
        _hi = 0; while (_hi < _d.Hits.Count && _d.Hits[_hi].T <= _t) _hi++;
        _ai = 0; while (_ai < _d.Actions.Count && _d.Actions[_ai].T <= _t) _ai++;
        _fx = 0;
        while (_fx < _d.Fx.Count && _d.Fx[_fx].T <= _t) _fx++;
        // Cleared first, so objects alive at the new time are not spawned twice.
        ClearObjs();
        _oi = 0;
        while (_oi < _d.Objects.Count && _d.Objects[_oi].T <= _t)
            { var seek = _d.Objects[_oi++]; if (seek.End < 0 || seek.End > _t) SpawnObj(seek); }
    }
    private void ClearObjs()
    {
        foreach (var o in _objs) if (o.Go != null) UnityEngine.Object.Destroy(o.Go);
        _objs.Clear();
    }
    private void SpawnObj(LoopObj o)
    {
        // The object spawns at its first key. UpdateObjs moves it to the right one.
        if (_preview || o.Times.Count == 0) return;
        var src = Fx.FindPrefab(o.Prefab);
        if (src == null) { Plugin.Dbg($"Replay: '{o.Prefab}' was not found, so it is not shown."); return; }
        var go = LoopPieces.VisualCopy(src, _pos + _rot * o.Pos[0], _rot * o.Rot[0], o.Scale);
        if (go != null) _objs.Add(new ObjLive { O = o, Go = go });
    }
    private void UpdateObjs(bool spawn = true)
    {
        if (spawn) while (_oi < _d.Objects.Count && _d.Objects[_oi].T <= _t) SpawnObj(_d.Objects[_oi++]);
        for (int i = _objs.Count - 1; i >= 0; i--)
        {
            var o = _objs[i]; var s = o.O;
            // Objects destroyed elsewhere (Go null) are dropped too.
            if (o.Go == null || s.End >= 0f && s.End <= _t)
            {
                if (o.Go != null) UnityEngine.Object.Destroy(o.Go);
                _objs.RemoveAt(i); continue;
            }
            int n = s.Times.Count, k = o.K;
            if (k >= n || s.Times[k] > _t) k = 0;              // scrubbed backwards
            while (k + 1 < n && s.Times[k + 1] <= _t) k++;
            o.K = k;
            var p = s.Pos[k]; var r = s.Rot[k];
            // Keys with equal times snap to key k.
            if (k + 1 < n && s.Times[k + 1] > s.Times[k])     // between two keys: follow along
            {
                float f = Mathf.Clamp01((_t - s.Times[k]) / (s.Times[k + 1] - s.Times[k]));
                p = Vector3.Lerp(p, s.Pos[k + 1], f);
                r = Quaternion.Slerp(r, s.Rot[k + 1], f);
            }
            o.Go.transform.SetPositionAndRotation(_pos + _rot * p, _rot * r);
        }
    }

    public Vector3 Origin => _pos;
    /// <summary>The recording's own yaw.</summary>
    public Quaternion Yaw => _rot;
    /// <summary>Where the character is right now - cutscene anchors follow it.</summary>
    public Vector3 Position { get; private set; }
    public LoopData Data => _d;

    private void FireEffects()
    {
        var fxs = _d.Fx;
        while (_fx < fxs.Count && fxs[_fx].T <= _t)
        {
            var e = fxs[_fx++];
            // Building dust is not repeated during playback.
            if (!Plugin.BuildSmoke.Value && Fx.IsBuildSmoke(e.Prefab)) continue;
            var prefab = Fx.FindPrefab(e.Prefab);
            if (prefab == null) continue;                       // not on this client
            GameObject go;
            float ttl;
            bool pooled = false;
            var fast = EffectPool.Take(e.Prefab, prefab, out ttl);
            if (fast != null)
            {
                pooled = true;
                // Attached effects ride on the anchor. Others get a fixed world place that does
                // not follow the body.
                if (e.Attached) { fast.transform.SetParent(_anchor, false); fast.transform.localPosition = e.Pos; fast.transform.localRotation = e.Rot; }
                else { fast.transform.SetParent(null, false); fast.transform.SetPositionAndRotation(_pos + _rot * e.Pos, _rot * e.Rot); }
                fast.transform.localScale = e.Scale;
                Fx.Mute(fast, Silent);
                EffectPool.Activate(fast);
                go = fast;
            }
            else if (e.Attached)
            {
                go = EffectPool.Spawn(prefab, _anchor, e.Pos, e.Rot, true);
                go.transform.localScale = e.Scale;
                Fx.Mute(go, Silent);
                // Unpooled copies remove themselves after max(30 s, Duration): a 12 s recording
                // gives 30 s, a 90 s one gives 90 s.
                UnityEngine.Object.Destroy(go, Mathf.Max(30f, _d.Duration));
            }
            else
            {
                go = EffectPool.Spawn(prefab, null, _pos + _rot * e.Pos, _rot * e.Rot, false);
                go.transform.localScale = e.Scale;
                Fx.Mute(go, Silent);
                UnityEngine.Object.Destroy(go, Mathf.Max(30f, _d.Duration));
            }
            // Ttl is only checked for pooled copies. End -1 means no recorded end.
            _live.Add(new Live { Go = go, End = e.End, Pooled = pooled, Name = e.Prefab, Ttl = ttl });
            Prof.Fired++;
        }
    }

    /// <summary>
    /// Callers pass dt scaled by the playback speed, so Age counts recording seconds.
    /// </summary>
    private void EndEffects(float dt)
    {
        for (int i = _live.Count - 1; i >= 0; i--)
        {
            var l = _live[i];
            if (l.Go == null) { _live.RemoveAt(i); continue; }
            l.Age += dt;
            // A pooled one runs until its time is up
            if (l.End >= 0f && l.End <= _t || (l.Pooled && l.Age >= l.Ttl))
            {
                // Speeds are restored before release, so the pool hands out copies at default
                // speed.
                if (l.Pooled) { RestoreLive(l); EffectPool.Release(l.Name, l.Go); }
                else UnityEngine.Object.Destroy(l.Go);
                _live.RemoveAt(i);
            }
        }
    }

    /// <summary>Removes the effects that are playing now, and tells how many there were.</summary>
    public int ClearEffects() => ClearLive();

    /// <summary>Mutes this recording's live effects.</summary>
    public void SilenceNow()
    {
        foreach (var l in _live) Fx.Mute(l.Go, true);
    }

    private int ClearLive()
    {
        int n = 0;
        foreach (var l in _live)
        {
            if (l.Go == null) continue;
            n++;
            if (l.Pooled) { RestoreLive(l); EffectPool.Release(l.Name, l.Go); }
            else { l.Go.SetActive(false); UnityEngine.Object.Destroy(l.Go); }   // hidden at once, so no sweep finds it again
        }
        _live.Clear();
        return n;
    }

    private void UpdatePieces()
    {
        bool vanish = Plugin.UsePiecesOver;
        foreach (var r in _reveal)
        {
            // An active state is only written when it changes.
            bool on = _t >= r.T;
            if (on != r.On && r.Root != null) r.Root.SetActive(on);
            r.On = on;
        }
        foreach (var dy in _dyn)
        {
            bool alive = dy.P.AliveAt(_t, vanish);
            int state = dy.P.StateAt(_t);
            float snow = dy.P.SnowAt(_t);
            // && binds tighter than ||. A rebuild happens when alive flips, when a live piece's
            // state or snow changes, or after State was set to -1.
            if (alive != dy.Alive || (alive && (state != dy.State || snow != dy.Snow) || dy.State == -1))
            {
                if (dy.Go != null) { UnityEngine.Object.Destroy(dy.Go); Prof.Destroyed++; }
                dy.Go = null; dy.Alive = alive; dy.State = state; dy.Snow = snow;
                if (alive)    // rebuilt in its current state and snow
                {
                    // A fresh piece carries the current state and snow, so the recorded piece is
                    // not modified.
                    var piece = new LoopPiece
                    {
                        Prefab = dy.P.Prefab, State = state, Pos = dy.P.Pos, Rot = dy.P.Rot, Scale = dy.P.Scale,
                        Snow = snow, Snap = dy.P.Snap,
                    };
                    dy.Go = LoopPieces.Copy(piece, _pos + _rot * dy.P.Pos, _rot * dy.P.Rot, true);
                    Prof.Rebuilds++;
                }
            }
        }
    }

    private bool _particlesPaused;

    private void SetParticles(bool paused)
    {
        // Stored so bodies built later (Rig) pick up the same state.
        _particlesPaused = paused;
        foreach (var r in _rigs)
            if (r != null && r.Root != null) SetParticlesOn(r.Root, paused);
        foreach (var live in _live)
            if (live.Go != null) SetParticlesOn(live.Go, paused);
    }

    private static void SetParticlesOn(GameObject go, bool paused)
    {
        foreach (var p in go.GetComponentsInChildren<ParticleSystem>(true))
        {
            if (paused) p.Pause(true);
            else if (p.isPaused) p.Play(true);
        }
        foreach (var audio in go.GetComponentsInChildren<AudioSource>(true))
        {
            if (paused) audio.Pause();
            else audio.UnPause();
        }
    }

    /// <summary>Removes everything this recording built.</summary>
    public void Destroy()
    {
        ClearLive();
        ClearRev();
        ClearObjs();
        foreach (var dy in _dyn) if (dy.Go != null) UnityEngine.Object.Destroy(dy.Go);
        _dyn.Clear();
        foreach (var r in _reveal) if (r.Root != null) LoopPieces.DestroyStructure(r.Root);
        _reveal.Clear();
        if (_structure != null) LoopPieces.DestroyStructure(_structure);
        _structure = null;
        foreach (var rig in _rigs) if (rig != null) rig.Destroy();
        if (_anchor != null) UnityEngine.Object.Destroy(_anchor.gameObject);
    }
}
