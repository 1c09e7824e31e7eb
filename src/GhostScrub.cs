using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace Quariza.ContentTools;

// Plays a recording back as a full 3D figure that follows the hammer ghost, and keeps it
// there while the cursor is on a piece. Each segment's template is built once as a rig and
// posed from the keys; cloth is posed frame by frame from the recorded sway. The pieces the
// recording placed are drawn with it, their colliders destroyed. Everything sits on the ghost
// layer, is placed for rendering only and is never saved or moved with the piece.
// Every gameobject built here is owned and destroyed here.
internal static class GhostScrub
{
    public static string Id;
    public static float T;                     // playhead time driven by the editor scrubber, seconds
    static LoopData _d;
    static TemplateRig[] _rigs;                // one per segment; only the active one is shown
    static int _active = -1;
    static GameObject _ghost, _holder;
    static int _warm;
    static bool _posed;
    static Vector3 _local;
    static Vector3 _rpFull;                    // full per-segment root position for the active segment
    static Quaternion _rot = Quaternion.identity;

    sealed class GDyn { public LoopPiece P; public GameObject Go; public bool Alive; public int State = -1; public float Snow; }
    static readonly List<GDyn> _gdyn = new List<GDyn>();

    static GameObject _pieceRoot;              // the pieces the recording placed
    static string _curId;

    // Parked previews: cursoring from one recording to another throws the previous one away, so
    // coming back rebuilt every template rig. They are kept here instead, keyed by recording ID,
    // and revived on return. Bounded by Plugin.PrebuildPreviews (at least 12) and torn down whenever
    // the original is edited or deleted, since this is only a preview and the file on disk is the truth.
    sealed class Stash { public LoopData D; public TemplateRig[] Rigs; public GameObject PieceRoot; public List<GDyn> Dyn; public int Warm; }
    static readonly Dictionary<string, Stash> Cache = new Dictionary<string, Stash>();
    static readonly List<string> CacheOrder = new List<string>();   // oldest first

    // Whether every recording has been queued for warming yet. Done lazily on the first PrebuildRun
    // call, inside the spare-time loop, rather than in Attach or anywhere time-critical.
    static bool _prebuildFilled;
    static readonly Queue<string> _prebuildQueue = new Queue<string>();
    // ---- snap points: the marks on the template that pieces can be joined to ----
    static int _snapIdx = -1;             // -1 = none, else an index into the chosen set
    static int _cycleFrame = -1;          // the cycle key read once per frame, not once per scan

    // MOVE THE BUILD: when set, the build's first piece sits on the marker rather than the
    // character.
    public static bool BuildMode;
    // Whether this frame's placement was snapped to a real piece.
    public static bool PieceSnapped;

    static readonly List<Vector3> SpLocal = new List<Vector3>();   // marks on the template, in its own space
    static readonly List<string> SpName = new List<string>();
    // The marks of the build piece nearest the ghost, in that prefab's own space -- what the
    // cycle steps through in build mode.
    static readonly List<string> BNames = new List<string>();
    static readonly List<Vector3> BLocal = new List<Vector3>();
    // Mark positions per prefab, so a 330-piece build does not rebuild a prefab's list 330 times.
    static readonly Dictionary<string, List<Vector3>> PointCache = new Dictionary<string, List<Vector3>>();
    static string _spFor;
    static string _bFor;

    // The playhead time for this recording; 0 when another one is being scrubbed.
    public static float For(string id) => id == Id ? T : 0f;

    static bool RecordingSelected()
    {
        var p = Player.m_localPlayer;
        if (p == null || _ghost == null || !p.InPlaceMode()) return false;
        var pt = p.GetBuildTool();
        if (pt == null) return false;
        var prefab = pt.GetSelectedPrefab();
        var proto = prefab != null ? prefab.GetComponent<RecProto>() : null;
        // Only the preview of the recording selected on the hammer counts. The ghost of any other
        // piece does not.
        return proto != null && proto.Id == Id;
    }

    // Only while a recording is actually selected in the hammer menu and clear of the piece
    // wheel, where the ghost does not exist.
    public static bool Active => _d != null && _ghost != null && !Hud.IsPieceSelectionVisible() && RecordingSelected();

    // The path needs the loop's own origin -- the point its root bone starts from, which on
    // a walking clip is roughly two metres from the hips -- and the ghost's yaw. Zero when
    // nothing is shown, so a stale path does not get drawn.
    internal static bool PathPose(out LoopData d, out Vector3 origin, out Quaternion yaw)
    {
        d = _d;
        origin = Vector3.zero; yaw = Quaternion.identity;
        if (!Active) return false;
        yaw = Quaternion.Euler(0f, _ghost.transform.eulerAngles.y, 0f);
        origin = OriginFor(_ghost.transform.position, _ghost.transform.eulerAngles.y);
        return true;
    }

    static void DestroyStash(Stash s)
    {
        if (s == null) return;
        if (s.Rigs != null) foreach (var r in s.Rigs) r?.Destroy();
        foreach (var g in s.Dyn) if (g.Go != null) UnityEngine.Object.Destroy(g.Go);
        if (s.PieceRoot != null) LoopPieces.DestroyStructure(s.PieceRoot);
    }

    static void StashCurrent()
    {
        // Park the current build instead of destroying it, so selecting another recording does not
        // rebuild every rig from the content bundle the moment it is hovered over.
        if (_d == null) return;
        if (_rigs != null) foreach (var r in _rigs) if (r != null && r.Root != null) r.Root.SetActive(false);
        if (_pieceRoot != null) _pieceRoot.SetActive(false);

        var id = _curId ?? Id;
        // Only one stash is kept per ID. An older one for the same recording is destroyed before
        // the new one replaces it.
        if (id != null && Cache.TryGetValue(id, out var old)) { DestroyStash(old); Cache.Remove(id); CacheOrder.Remove(id); }
        var s = new Stash { D = _d, Rigs = _rigs, PieceRoot = _pieceRoot, Dyn = new List<GDyn>(_gdyn), Warm = _warm };
        if (id != null)
        {
            Cache[id] = s; CacheOrder.Add(id);
            // The cache never holds fewer than 12 previews, even when pre-building is off or set
            // lower.
            var max = Math.Max(Plugin.PrebuildPreviews?.Value ?? 0, 12);
            // The oldest entries are dropped first until the count is back within the cap. Dropped
            // entries are destroyed, not just forgotten.
            while (CacheOrder.Count > max)
            {
                var oldest = CacheOrder[0]; CacheOrder.RemoveAt(0);
                if (Cache.TryGetValue(oldest, out var gone)) { DestroyStash(gone); Cache.Remove(oldest); }
            }
        }
        else DestroyStash(s);
        // Everything is cleared so the stash owns the rigs and pieces alone, and no later Dispose
        // can destroy them through these fields.
        _d = null; _rigs = null; _pieceRoot = null; _gdyn.Clear(); _active = -1; _posed = false; _warm = 0; _curId = null;
    }

    // A preview of exactly this recording, if one is already built. Returns whether the caller can
    // use what is now on screen.
    static bool Restore(string id, LoopData d)
    {
        // The cached preview is only used if it was built from this same LoopData instance. A body
        // loaded again from disk misses here and is rebuilt.
        if (id == null || !Cache.TryGetValue(id, out var s) || !ReferenceEquals(s.D, d)) return false;
        Cache.Remove(id); CacheOrder.Remove(id);
        _d = s.D; _rigs = s.Rigs; _warm = s.Warm; _curId = id;
        _gdyn.Clear(); _gdyn.AddRange(s.Dyn);
        _pieceRoot = s.PieceRoot;
        // A rig Unity has destroyed on its own is only caught when it is asked for, so check now.
        for (int i = 0; i < _rigs.Length; i++) if (_rigs[i] != null && _rigs[i].Root == null) { _rigs[i] = null; _warm = 0; }
        // The stash can hold no structure if its earlier build failed, so the pieces are built
        // again here.
        if (_pieceRoot == null && _d.Pieces.Count > 0) BuildPieces();
        // Setting State back to -1 makes the next UpdateGhostPieces rebuild every dynamic piece
        // for the current time.
        foreach (var g in _gdyn) { if (g.Go != null) UnityEngine.Object.Destroy(g.Go); g.Go = null; g.State = -1; }   // re-shown by UpdateGhostPieces
        _active = -1; _posed = false;
        return true;
    }

    // Remove any cached preview of this recording, because the file on disk has just changed or
    // gone and a preview of the old one must not be what comes up next.
    internal static void DropCached(string id)
    {
        if (id != null && Cache.TryGetValue(id, out var s)) { DestroyStash(s); Cache.Remove(id); CacheOrder.Remove(id); }
        // The preview on screen is of the changed file, so it is torn down too. The next Attach
        // builds it afresh.
        if (id != null && _curId == id) { Dispose(); _curId = null; }
    }

    // ---- pre-warming -----------------------------------------------------------------------
    // Building a rig parses and instantiates a whole template, and doing that while the hammer
    // is open is what makes picking a recording feel slow. So every recording is built once,
    // a few per frame, while the game is otherwise idle. Capped rather than exhaustive, so a
    // large library does not sit in memory as hundreds of live rigs.
    // Filled once; PrebuildRun then only drains the queue.
    internal static void PrebuildFill()
    {
        _prebuildQueue.Clear();
        var max = Plugin.PrebuildPreviews?.Value ?? 0;
        if (max <= 0) { _prebuildFilled = true; return; }
        // Newest first: what a build is most likely to be worked on next.
        var list = new List<RecEntry>(Library.Entries);
        // Sorted by creation time, descending.
        list.Sort((a, b) => b.Meta.Created.CompareTo(a.Meta.Created));
        // Only the first max recordings are queued. Those already cached are skipped.
        for (int i = 0; i < list.Count && i < max; i++)
            if (!Cache.ContainsKey(list[i].Meta.Id)) _prebuildQueue.Enqueue(list[i].Meta.Id);
        _prebuildFilled = true;
    }

    internal static bool PrebuildRun(double ms)
    {
        if (!_prebuildFilled) PrebuildFill();
        var sw = System.Diagnostics.Stopwatch.StartNew();
        int done = 0;
        // The budget is checked before each build, so one build may run past ms. A budget of zero
        // or less builds nothing.
        while (_prebuildQueue.Count > 0 && sw.Elapsed.TotalMilliseconds < ms)
        {
            var id = _prebuildQueue.Dequeue();
            try { if (Prebuild(Library.Get(id))) done++; }
            catch (Exception e) { Plugin.Warn("Preview ahead: " + e.Message); }
        }
        if (done > 0) Plugin.Dbg("Previews built ahead: " + done + " (" + sw.Elapsed.TotalMilliseconds.ToString("0") + " ms).");
        // True while work remains, so the caller keeps calling.
        return _prebuildQueue.Count > 0;
    }

    static bool Prebuild(RecEntry e)
    {
        // Nothing is built for a recording already cached or the one currently shown.
        if (e == null || Cache.ContainsKey(e.Meta.Id) || e.Meta.Id == _curId) return false;
        if (ZNetScene.instance == null) return false;
        // Only while no recording preview is on screen, so this never competes with a real selection.
        if (_d != null && _ghost != null && RecordingSelected()) return false;

        var d = Library.Body(e);
        if (d == null || d.Segments.Count == 0) return false;

        // Keep whatever is current, build this one, then put everything back and stow it.
        StashCurrent();
        _curId = e.Meta.Id; _d = d;
        _rigs = new TemplateRig[d.Segments.Count];
        _warm = 0;
        BuildPieces();
        for (int i = 0; i < _rigs.Length; i++) if (d.Segments[i].Tpl != null) Ensure(i);
        // Every rig is already built, so LateTick has nothing left to warm for this preview.
        _warm = _rigs.Length;
        StashCurrent();
        return true;
    }

    public static void Attach(GameObject ghost, RecProto proto)
    {
        var e = Library.Get(proto.Id);
        if (e == null || ghost == null) return;
        var d = Library.Body(e);
        if (d == null) return;

        // A different recording resets the playhead, the chosen mark and the mode before anything
        // is restored.
        if (proto.Id != Id)
        {
            // Park the previous recording's rigs so a return to it is free (bounded + cleared on edit).
            StashCurrent();
            Id = proto.Id; T = 0f; _snapIdx = -1; _spFor = null; BuildMode = false;
        }

        // This also catches the same ID with a body that has been loaded again.
        if (!ReferenceEquals(_d, d))
        {
            StashCurrent();
            // Returning to a recording that is still warm costs nothing beyond re-enabling what is
            // already there -- no template lookup, no instantiation, no drawing once. This is what
            // bouncing between two recordings from the hammer menu hits all day.
            if (!Restore(proto.Id, d))
            {
                // Dispose here only clears fields that StashCurrent has already emptied. The new
                // preview starts from nothing.
                Dispose();
                _d = d; _curId = proto.Id;
                _rigs = new TemplateRig[d.Segments.Count];
                _warm = 0;
                BuildPieces();
            }
        }

        _ghost = ghost;
        Apply();
    }

    static LoopPiece AnchorPiece()
    {
        LoopPiece a = null;
        // The anchor is the piece with the earliest T. On a tie the first one listed is kept.
        if (_d != null) foreach (var p in _d.Pieces) if (a == null || p.T < a.T) a = p;
        return a;
    }

    // Where the GHOST's origin has to be for the build's anchor to be sitting on the marker.
    static Vector3 OriginFor(Vector3 marker, float yawDeg)
    {
        var rot = Quaternion.Euler(0f, yawDeg, 0f);
        if (BuildMode)
        {
            var a = AnchorPiece();
            if (a != null) return marker - rot * a.Pos;
        }
        // Only the horizontal part of the root offset is taken off. At T = 0 the figure's start
        // sits on the marker.
        var shift = T > 0 && _d != null ? LoopInstance.RootAt(_d, T) : Vector3.zero;
        shift.y = 0f;
        return marker - rot * shift;
    }

    // Switch what moves with the marker: the character or the build.
    public static void ToggleBuildMode()
    {
        if (_d == null) return;
        if (!BuildMode && _d.Pieces.Count == 0)
        { Plugin.Toast("This recording has no build structure"); return; }
        BuildMode = !BuildMode;
        // An index into one mark set would point at a different mark in the other set.
        _snapIdx = -1;      // the mark set for a piece only makes sense while the piece moves
        var swap = Plugin.BuildSwapKey.Value.ToString();
        Plugin.Toast(BuildMode ? "Moving the build (its first piece is on the marker). " + swap + " goes back to the character."
                               : "Moving the character. " + swap + " moves the build.");
    }

    // The place pipe's view of the same thing: the position the BUILD would have to be at for
    // its anchor piece to sit where the character's origin is now.
    internal static Vector3 PlacePos(Vector3 marker, Quaternion rot)
    {
        if (!BuildMode || _d == null) return marker;
        float yaw = rot.eulerAngles.y;
        var shift = T > 0 ? LoopInstance.RootAt(_d, T) : Vector3.zero;
        shift.y = 0f;
        // In build mode this is marker - rot * anchor.Pos + rot * shift. It is the character's
        // origin that puts the anchor on the marker.
        return OriginFor(marker, yaw) + Quaternion.Euler(0f, yaw, 0f) * shift;
    }

    // ---- snap points -----------------------------------------------------------------------
    // Marks are kept in the template's own space and transformed per frame, because the template
    // is loaded once while its placement changes every frame.
    static void LoadSnapPoints(LoopPiece first)
    {
        var key = _curId + "|" + first.Prefab;
        // The key includes the recording ID, so the same prefab in another recording also resets
        // the manual choice.
        if (_spFor == key) return;
        _spFor = key; SpLocal.Clear(); SpName.Clear(); _snapIdx = -1;
        var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(first.Prefab) : null;
        if (prefab == null) return;
        for (int i = 0; i < prefab.transform.childCount; i++)
        {
            var c = prefab.transform.GetChild(i);
            if (!c.CompareTag("snappoint")) continue;
            SpLocal.Add(c.localPosition);
            SpName.Add(c.name);
        }
    }

    // Steps the chosen mark with the game's snap-cycle keys, at most once a frame.
    static void CycleSnapPoint()
    {
        // Both snap paths may call this in one frame. Reading the keys twice would step twice.
        if (_cycleFrame == Time.frameCount) return;
        _cycleFrame = Time.frameCount;
        if (ZInput.GetButton("JoyAltKeys") || Hud.IsPieceSelectionVisible()
            || Minimap.instance == null || Minimap.instance.m_mode == Minimap.MapMode.Large
            || Console.IsVisible() || Chat.instance == null || Chat.instance.HasFocus()) return;
        var old = _snapIdx;
        if (ZInput.GetButtonDown("TabLeft")
            || (ZInput.GetButtonUp("JoyPrevSnap") && ZInput.GetButtonLastPressedTimer("JoyPrevSnap") < 0.33f)) _snapIdx--;
        if (ZInput.GetButtonDown("TabRight")
            || (ZInput.GetButtonUp("JoyNextSnap") && ZInput.GetButtonLastPressedTimer("JoyNextSnap") < 0.33f)) _snapIdx++;
        var names = BuildMode ? BNames : SpName;
        // The index wraps through -1, which is automatic snapping, at both ends of the set.
        if (_snapIdx < -1) _snapIdx = names.Count - 1;
        if (_snapIdx >= names.Count) _snapIdx = -1;
        if (old != _snapIdx && Player.m_localPlayer != null)
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_snapping " + (_snapIdx == -1 ? "$msg_snapping_auto" : names[_snapIdx]));
    }
    static bool RealPiece(Transform t, out Piece owner)
    {
        owner = t != null ? t.GetComponentInParent<Piece>() : null;
        // Other recording previews, and anything without a valid network view, are never snapped
        // to.
        if (owner == null || owner.GetComponent<RecProto>() != null) return false;
        var nv = owner.GetComponent<ZNetView>();
        return nv != null && nv.IsValid();
    }

    // A prefab's own marks, read the same way the placed pieces are (the children tagged
    // "snappoint"), in that prefab's own space.
    static void PointsOf(string prefabName, List<string> names, List<Vector3> local)
    {
        names.Clear(); local.Clear();
        var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
        if (prefab == null) return;
        for (int i = 0; i < prefab.transform.childCount; i++)
        {
            var c = prefab.transform.GetChild(i);
            if (!c.CompareTag("snappoint")) continue;
            names.Add(c.name);
            local.Add(c.localPosition);
        }
    }

    // Snapping for the BUILD's pass -- its own marks against the world's, with the ANCHOR
    // (not the marked piece) as the figure being moved.
    static void SnapBuild()
    {
        var anchor = AnchorPiece();
        if (anchor == null) return;
        var ghost = _ghost.transform;
        float radius = Plugin.SnapPieceRadius.Value;
        float yaw = ghost.eulerAngles.y;
        var pos = ghost.position;
        var rot = Quaternion.Euler(0f, yaw, 0f);
        // Where the anchor's ORIGIN has to be for everything else to sit where the build puts it.
        var root = pos - rot * anchor.Pos;

        // The build's pieces NEAREST the ghost -- their marks seed the candidate matches,
        // because a piece 20 m away is nowhere near being a target however good its marks are.
        var nearby = new List<KeyValuePair<float, LoopPiece>>();
        foreach (var p in _d.Pieces)
        {
            float d = (root + rot * p.Pos - pos).sqrMagnitude;
            // Only pieces within 12 m of the ghost are candidates, compared as squared distances.
            if (d < 12f * 12f) nearby.Add(new KeyValuePair<float, LoopPiece>(d, p));
        }
        if (nearby.Count == 0) return;
        nearby.Sort((a, b) => a.Key.CompareTo(b.Key));
        // At most the 40 nearest are kept, which bounds the mark-against-mark loop below.
        if (nearby.Count > 40) nearby.RemoveRange(40, nearby.Count - 40);

        var first = nearby[0].Value;
        var key = _curId + "|" + first.Prefab;
        // The nearest piece's marks are what the cycle steps through. Changing that piece resets
        // the manual choice.
        if (_bFor != key) { _bFor = key; PointsOf(first.Prefab, BNames, BLocal); _snapIdx = -1; }
        CycleSnapPoint();
        bool manual = _snapIdx >= 0 && _snapIdx < BLocal.Count;

        // The candidate's world position for a given yaw -- built once, used both for the
        // manual mark and for every snap test, so the two cannot disagree.
        Func<LoopPiece, Vector3, Vector3, float, Vector3> cand = (lp, local, mk, yawDeg) =>
        {
            var r = Quaternion.Euler(0f, yawDeg, 0f);
            // A zero scale is read as unscaled, so marks do not collapse onto the piece's origin.
            var s = lp.Scale.sqrMagnitude < 1e-6f ? Vector3.one : lp.Scale;
            return mk - r * anchor.Pos + r * lp.Pos + r * lp.Rot * Vector3.Scale(local, s);
        };

        if (manual)
        {
            // The chosen mark holds on its own world position, as on the real thing.
            pos += pos - cand(first, BLocal[_snapIdx], pos, yaw);
            ghost.position = pos;
            PieceSnapped = true;
        }

        // The world's marks within reach, on real pieces only.
        var points = new List<Transform>();
        var pieces = new List<Piece>();
        // The search reaches 14 m, further than the 10 m of the character path, since build marks
        // can lie well away from the ghost.
        Piece.GetSnapPoints(pos, 14f, points, pieces);
        var real = new List<Transform>();
        var owners = new List<Piece>();
        foreach (var pt in points) if (RealPiece(pt, out var op)) { real.Add(pt); owners.Add(op); }
        if (real.Count == 0) return;

        float best = radius;
        int bestI = -1;
        LoopPiece chosen = null;
        Vector3 chosenLocal = Vector3.zero;
        var marks = new List<Vector3>();
        foreach (var cand_ in nearby)
        {
            var lp = cand_.Value;
            // A manual choice limits the search to the chosen mark on the nearest piece.
            if (manual && !ReferenceEquals(lp, first)) continue;
            if (manual) { marks.Clear(); marks.Add(BLocal[_snapIdx]); }
            else PointsOfCached(lp.Prefab, marks);
            foreach (var mark in marks)
            {
                // The mark's world position at the ghost's CURRENT yaw, then for each
                // mark of the world still within reach of it.
                var m = cand(lp, mark, pos, yaw);
                for (int i = 0; i < real.Count; i++)
                {
                    float d = Vector3.Distance(real[i].position, m);
                    // Only a match closer than SnapPieceRadius is taken. The nearest pair found
                    // wins.
                    if (d >= best) continue;
                    best = d; bestI = i; chosen = lp; chosenLocal = mark;
                }
            }
        }
        if (bestI < 0) return;

        // Meet WITH that angle: the piece's yaw relative to the anchor, made to match the
        // world piece's, then brought to the nearest multiple of 90 degrees.
        float markYaw = Mathf.DeltaAngle(yaw + chosen.Rot.eulerAngles.y,
                                         owners[bestI].transform.eulerAngles.y);
        // Repeat(x + 45, 90) - 45 leaves the remainder of x in [-45, 45). The ghost turns only by
        // that remainder, so the piece's angle to the world piece ends on a multiple of 90. For
        // example, a markYaw of 100 gives Repeat(145, 90) - 45 = 10, a turn of 10 degrees.
        yaw += Mathf.Repeat(markYaw + 45f, 90f) - 45f;
        var markWorld = cand(chosen, chosenLocal, pos, yaw);
        var delta = real[bestI].position - markWorld;
        // A correction more than three times the radius is dropped, but the turn is still applied.
        if (delta.magnitude <= radius * 3f) pos += delta;

        ghost.rotation = Quaternion.Euler(0f, yaw, 0f);
        ghost.position = pos;
        PieceSnapped = true;
    }

    static void PointsOfCached(string prefabName, List<Vector3> into)
    {
        if (!PointCache.TryGetValue(prefabName, out var pts))
        {
            var names = new List<string>();
            pts = new List<Vector3>();
            PointsOf(prefabName, names, pts);
            PointCache[prefabName] = pts;
        }
        into.Clear(); into.AddRange(pts);
    }

    // Runs after the piece system's own placement each frame in the place pipe, so the finished
    // placement can be corrected to hold on a real piece. Affects nothing unless a match is
    // within range; a held Shift lets the placement through untouched.
    internal static void SnapToPieces()
    {
        PieceSnapped = false;
        try
        {
            if (!Plugin.SnapToRealPieces.Value || !Active || _d == null || _d.Pieces.Count == 0) return;
            if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)) return;
            if (BuildMode) { SnapBuild(); return; }

            // The template's first piece decides: its marks if it has any, otherwise the
            // nearest real piece around it.
            LoopPiece first = null;
            foreach (var lp in _d.Pieces) if (first == null || lp.T < first.T) first = lp;
            if (first == null) return;
            LoadSnapPoints(first);    // also clears a manual choice when the template has changed
            CycleSnapPoint();
            var ghost = _ghost.transform;
            var shift = T > 0 ? LoopInstance.RootAt(_d, T) : Vector3.zero;
            shift.y = 0f;
            // The first piece's scale, which its marks are scaled by.
            var scale = first.Scale.sqrMagnitude < 1e-6f ? Vector3.one : first.Scale;

            float radius = Plugin.SnapPieceRadius.Value;
            float yaw = ghost.eulerAngles.y;
            var pos = ghost.position;
            bool manual = _snapIdx >= 0 && _snapIdx < SpLocal.Count;
            // The first piece's world position (or that of one of its marks) for a given yaw and ghost position.
            Func<int, float, Vector3, Vector3> gorigin = (i, yawDeg, gpos) =>
            {
                var rot = Quaternion.Euler(0f, yawDeg, 0f);
                var o = gpos - rot * shift + rot * first.Pos;
                return i < 0 ? o : o + rot * first.Rot * Vector3.Scale(SpLocal[i], scale);
            };

            if (manual)
            {
                var first0 = gorigin(_snapIdx, yaw, pos);
                // Shifts the ghost so the chosen template mark sits at the ghost's previous
                // position, instead of the character's origin.
                pos += ghost.position - first0;
                ghost.position = pos;
                PieceSnapped = true;
            }

            // The layers the fallback below looks for pieces on.
            if (_pieceMask == 0) _pieceMask = LayerMask.GetMask("piece", "piece_nonsolid");

            // With marks present they decide: the nearest of them whose world mark is within
            // reach gets the ghost yaw to match the first piece against that mark's piece.
            if (SpLocal.Count > 0)
            {
                var points = new List<Transform>();
                var pieces = new List<Piece>();
                Piece.GetSnapPoints(pos, 10f, points, pieces);
                float bestD = radius;
                Transform best = null;
                Piece owner = null;
                int bestMark = -1;
                // In manual mode the loop runs once, over the chosen mark only.
                for (int s = manual ? _snapIdx : 0; s < (manual ? _snapIdx + 1 : SpLocal.Count); s++)
                {
                    var world = gorigin(s, yaw, pos);
                    for (int i = 0; i < points.Count; i++)
                    {
                        float d = Vector3.Distance(points[i].position, world);
                        if (d >= bestD) continue;
                        // The distance is tested first, so the parent lookup runs only for points
                        // that would win.
                        if (!RealPiece(points[i], out var op)) continue;
                        bestD = d; best = points[i]; owner = op; bestMark = s;
                    }
                }
                if (best == null) return;

                // The template's yaw relative to the first piece is made to match the world
                // piece's, brought to the nearest multiple of 90 degrees, and the mark re-met
                // at that yaw.
                float markYaw = Mathf.DeltaAngle(yaw + first.Rot.eulerAngles.y,
                                                 owner.transform.eulerAngles.y);
                yaw += Mathf.Repeat(markYaw + 45f, 90f) - 45f;
                var markWorld = gorigin(bestMark, yaw, pos);
                var markDelta = best.position - markWorld;
                if (markDelta.magnitude <= radius * 3f) pos += markDelta;

                // Only the ghost moves; the world's mark stays where it is.
                ghost.rotation = Quaternion.Euler(0f, yaw, 0f);
                ghost.position = pos;
                PieceSnapped = true;
                return;
            }

            // Without marks: the nearest real piece around the first piece gives the yaw, and the
            // position is rounded to the snap grid in that piece's frame if that moves it at most a metre.
            var origin = gorigin(-1, yaw, pos);
            Piece near = null;
            float nearD = radius;
            // Pieces are looked for only within SnapPieceRadius of the first piece's origin. The
            // nearest one by its own origin decides.
            foreach (var col in Physics.OverlapSphere(origin, radius, _pieceMask))
            {
                if (!RealPiece(col.transform, out var op)) continue;
                float d = Vector3.Distance(op.transform.position, origin);
                if (d < nearD) { nearD = d; near = op; }
            }
            if (near == null) return;

            float nearYaw = near.transform.eulerAngles.y;
            float turn = Mathf.DeltaAngle(yaw + first.Rot.eulerAngles.y, nearYaw);
            yaw += Mathf.Repeat(turn + 45f, 90f) - 45f;
            var frame = Quaternion.Euler(0f, nearYaw, 0f);
            var rel = Quaternion.Inverse(frame) * (gorigin(-1, yaw, pos) - near.transform.position);
            float grid = Plugin.SnapMetres.Value;
            if (grid > 0.001f)
            {
                // Rounds the first piece's offset to the grid along the near piece's own axes, and
                // leaves height alone. For example, with a grid of 2 and rel.x of 3.3, Round(1.65)
                // * 2 = 4, a correction of 0.7 along that axis.
                var fix = frame * new Vector3(Mathf.Round(rel.x / grid) * grid - rel.x, 0f, Mathf.Round(rel.z / grid) * grid - rel.z);
                // A correction larger than a metre is dropped, so a coarse grid cannot throw the
                // preview away from the cursor.
                if (fix.magnitude <= 1f) pos += fix;
            }
            ghost.rotation = Quaternion.Euler(0f, yaw, 0f);
            ghost.position = pos;
            PieceSnapped = true;
        }
        catch (Exception ex)
        {
            Plugin.Warn("Piece snap: " + ex.Message);
        }
    }

    // The piece layers, looked up once.
    static int _pieceMask;

    static int GhostLayer => LayerMask.NameToLayer("ghost");

    // Colliders stripped and every child put on the ghost layer, so it is purely visual.
    static void MakeGhostLike(GameObject root)
    {
        // Unity destroys these at the end of the frame, so the colliders are gone from the next
        // frame on.
        foreach (var c in root.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.Destroy(c);

        int gl = GhostLayer;
        // A missing "ghost" layer gives -1. The layers are then left as they were.
        if (gl >= 0) foreach (var t in root.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = gl;
    }

    // ---- pieces the recording PLACED, drawn at their recorded poses --------------------
    // The rig answers for the character part of a template; the pieces answer for the build.
    static void BuildPieces()
    {
        DisposePieces();
        if (_d == null || _d.Pieces.Count == 0) return;
        try
        {
            // A piece's STATE and SNOW change with time, and a recording about a changing
            // structure has to show the change -- one frozen copy would be a door drawn open
            // for the whole of its life. The static pieces come from ONE structure build;
            // the dynamic ones are built on their own and refreshed as the time moves.
            var statics = new List<LoopPiece>();
            foreach (var p in _d.Pieces)
            {
                // Dynamic pieces are drawn one by one in UpdateGhostPieces. Only the static ones
                // go into the shared structure.
                if (p.Dynamic) _gdyn.Add(new GDyn { P = p });
                else statics.Add(p);
            }

            _pieceRoot = LoopPieces.BuildStructure(statics, Vector3.zero, Quaternion.identity, quiet: true);
            _pieceRoot.name = "ContentToolsGhostPieces";
            // Kept across scene loads, since this class alone decides when the structure is
            // destroyed.
            UnityEngine.Object.DontDestroyOnLoad(_pieceRoot);
            MakeGhostLike(_pieceRoot);
            // Hidden until FollowPieces places it on the ghost.
            _pieceRoot.SetActive(false);
        }
        catch (Exception e)
        {
            Plugin.Warn("Could not build the pieces of the hammer ghost: " + e.Message);
            DisposePieces();
        }
    }

    static void DisposePieces()
    {
        foreach (var g in _gdyn) if (g.Go != null) UnityEngine.Object.Destroy(g.Go);
        _gdyn.Clear();
        if (_pieceRoot != null) LoopPieces.DestroyStructure(_pieceRoot);   // frees cloned mesh/mats too
        _pieceRoot = null;
    }

    // The pieces whose STATE or SNOW changes with time are rebuilt as the time crosses their
    // recorded change points, rather than frozen at one moment -- a build that opens or closes
    // a door during its loop would be drawn wrong if the ghost kept the first frame for the
    // whole of it.
    static void UpdateGhostPieces()
    {
        if (_pieceRoot == null) return;
        foreach (var g in _gdyn)
        {
            bool alive = g.P.AliveAt(T, false);
            int state = g.P.StateAt(T);
            float snow = g.P.SnowAt(T);
            // A State of -1 marks an entry that has never been drawn, so it is always rebuilt
            // once. After that it is rebuilt only when liveness changes, or, while alive, when its
            // state or snow changes.
            if (alive == g.Alive && (!alive || (state == g.State && snow == g.Snow)) && g.State != -1)
                continue;
            if (g.Go != null) UnityEngine.Object.Destroy(g.Go);
            g.Go = null;
            g.Alive = alive; g.State = state; g.Snow = snow;
            if (!alive) continue;
            var q = new LoopPiece { Prefab = g.P.Prefab, State = state, Pos = g.P.Pos, Rot = g.P.Rot,
                                    Scale = g.P.Scale, Snow = snow, Snap = g.P.Snap };
            g.Go = LoopPieces.Copy(q, g.P.Pos, g.P.Rot, keepVisual: true);
            if (g.Go == null) continue;
            g.Go.transform.SetParent(_pieceRoot.transform, false);
            MakeGhostLike(g.Go);
        }
    }

    static void FollowPieces(bool show)
    {
        if (_pieceRoot == null) return;
        // Hidden whenever the recording is not selected, so a structure left in place is never
        // drawn.
        if (!show || _ghost == null) { if (_pieceRoot.activeSelf) _pieceRoot.SetActive(false); return; }

        var g = Quaternion.Euler(0f, _ghost.transform.eulerAngles.y, 0f);
        // The ghost's origin is at the marker, not where the figure's root started, so the
        // structure is moved back by the root's offset first.
        _pieceRoot.transform.SetPositionAndRotation(OriginFor(_ghost.transform.position, _ghost.transform.eulerAngles.y), g);
        if (!_pieceRoot.activeSelf) _pieceRoot.SetActive(true);
    }

    static void Dispose()
    {
        if (_rigs != null) foreach (var r in _rigs) r?.Destroy();
        _rigs = null;
        _d = null;
        _active = -1;
        _posed = false;
        DisposePieces();
    }

    public static void Step(float seconds)
    {
        if (_d == null) return;
        var dur = Mathf.Max(0.001f, _d.Duration);
        // Wraps the playhead into the recording's length, then keeps it at least a millisecond
        // short of the end. For example, with Duration 4 and T 3.5, a step of 1 gives Repeat(4.5,
        // 4) = 0.5. A time of 3.9995 is held at 3.999, so the last key is shown and the playhead
        // never rests on the end itself. The Max(0.001) keeps Repeat from dividing a zero-length
        // recording to nothing.
        var nt = Mathf.Min(Mathf.Repeat(T + seconds, dur), Mathf.Max(0f, _d.Duration - 0.001f));
        if (nt == T) return;
        T = nt;
        Apply();
    }

    static TemplateRig Ensure(int s)
    {
        if (_rigs[s] != null) return _rigs[s];
        var seg = _d.Segments[s];
        if (seg.Tpl == null) return null;
        var rig = TemplateRig.Build(seg.Tpl, active: true);
        if (rig == null) return null;
        if (_holder == null) { _holder = new GameObject("ContentToolsGhostRigs"); UnityEngine.Object.DontDestroyOnLoad(_holder); }
        rig.ResetPositions();
        rig.Root.transform.SetParent(_holder.transform, false);
        // Rig parts go on the ghost layer, like the rest of the hammer ghost.
        var gl = GhostLayer;
        if (gl >= 0) foreach (var tr in rig.Root.GetComponentsInChildren<Transform>(true)) tr.gameObject.layer = gl;
        rig.Root.SetActive(false);
        _rigs[s] = rig;
        return rig;
    }

    static void Apply()
    {
        if (_d == null || _rigs == null || _d.Segments.Count == 0) return;
        UpdateGhostPieces();

        // which segment the playhead is in
        int s = 0;
        // The last segment that starts at or before T is taken. If none has started, segment 0 is
        // used.
        for (int i = 0; i < _d.Segments.Count; i++) if (_d.Segments[i].Start <= T) s = i;
        if (s != _active)
        {
            // The previous rig is hidden before the switch, so only one segment's figure is ever
            // visible.
            if (_active >= 0 && _active < _rigs.Length && _rigs[_active] != null && _rigs[_active].Root != null)
                _rigs[_active].Root.SetActive(false);
            _active = s;
        }

        var seg = _d.Segments[s];
        if (seg.Tpl == null || seg.Keys.Count == 0) { _posed = false; return; }
        var rig = Ensure(s);
        if (rig == null || rig.Root == null) { _posed = false; return; }

        // locate pose + interpolation
        var keys = seg.Keys;
        int j = 0;
        while (j + 1 < keys.Count && keys[j + 1].T <= T) j++;
        var k0 = keys[j];
        var k1 = j + 1 < keys.Count ? keys[j + 1] : null;
        float f = k1 != null && k1.T > k0.T ? Mathf.Clamp01((T - k0.T) / (k1.T - k0.T)) : 0f;
        // Before the first key, the pose holds that key rather than reaching back.
        if (T < k0.T) f = 0f;
        var rot = k1 != null ? Quaternion.Slerp(k0.Rot, k1.Rot, f) : k0.Rot;
        var rp = k1 != null ? Vector3.Lerp(k0.Pos, k1.Pos, f) : k0.Pos;

        rig.Apply(k0, k1, f, Vector3.zero, Quaternion.identity);
        rig.ApplyCloth(T);
        // Outside build mode only the root's height is kept. The horizontal motion is left to the
        // ghost's own position.
        _local = new Vector3(0f, rp.y, 0f);
        _rpFull = rp;
        _rot = rot;
        _posed = true;
        Follow(rig);
    }

    static void Follow(TemplateRig rig)
    {
        if (_ghost == null) return;
        var t = _ghost.transform;
        // In build mode the figure is placed from the build's origin plus the full per-segment
        // root offset; otherwise it stands on the ghost, lifted by the root's height.
        var pos = BuildMode ? OriginFor(t.position, t.eulerAngles.y) + Quaternion.Euler(0f, t.eulerAngles.y, 0f) * _rpFull
                            : t.position + t.rotation * _local;
        rig.Root.transform.SetPositionAndRotation(pos, t.rotation * _rot);
        if (!rig.Root.activeSelf) rig.Root.SetActive(true);
    }

    public static void LateTick()
    {
        if (_rigs == null) return;
        var cur = _active >= 0 && _active < _rigs.Length ? _rigs[_active] : null;
        bool show = _ghost != null && RecordingSelected();
        FollowPieces(show);
        if (!show)
        {
            if (cur != null && cur.Root != null && cur.Root.activeSelf) cur.Root.SetActive(false);
            return;
        }
        if (cur != null && cur.Root != null && _posed) Follow(cur);

        // Building rigs is expensive (template lookup + instantiation + setup). Doing it inline in
        // LateUpdate stalled the reticle visibly, so build at most ONE segment's rig per frame;
        // PrebuildRun does the rest of the library in timed batches while the game is idle.
        while (_warm < _rigs.Length)
        {
            int i = _warm++;
            if (_rigs[i] == null && _d.Segments[i].Tpl != null) { Ensure(i); return; }
        }
    }
}
