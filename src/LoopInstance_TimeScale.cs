using System.Collections.Generic;
using UnityEngine;

namespace Quariza.ContentTools;

/// <summary>
/// Playback: time scale (speed ramps, reverse playback, effect speeds).
/// </summary>
internal sealed partial class LoopInstance
{
    public SpeedRamp Ramp;
    // Time since the pass started, read by the speed ramp.
    private float _clock;

    /// <summary>The signed playback speed at this point of the pass.</summary>
    internal float SpeedAt(float clock)
    {
        // With the time-scale switch off, every recording plays at 1x.
        if (Plugin.TimeScaleOn != null && !Plugin.TimeScaleOn.Value) return 1f;
        // Clamped to ±10; ramp points win over TS when the ramp has any.
        return Mathf.Clamp(Ramp != null && Ramp.Any ? Ramp.Speed(clock) : TS, -SpeedRamp.MaxSpeed, SpeedRamp.MaxSpeed);
    }

    private float StartSpeed()
    {
        if (Plugin.TimeScaleOn != null && !Plugin.TimeScaleOn.Value) return 1f;
        return Mathf.Clamp(Ramp != null && Ramp.Any ? Ramp.At(0f) : TS, -SpeedRamp.MaxSpeed, SpeedRamp.MaxSpeed);
    }

    // Past the ramp's last point with a speed that no longer moves forward.
    private bool HeldAtEnd(float sp)
    {
        // 0.001 s past the ramp's last point, with a speed at or below zero.
        return Ramp != null && Ramp.Any && sp <= 0f && _clock > Ramp.LastClock + 0.001f;
    }

    private void EndHeld()
    {
        Plugin.Dbg($"Time scale: the speed ramp ends at its last point with the speed at 0 or backwards, so the recording ends there (at source time {_t:0.##} s).");
        PassDone = true;
        _passes++;
        // With looping off and LoopCount 3, the third pass finishes it. A LoopCount of 0 counts as
        // 1.
        if (Once || (!Plugin.LoopRecordings.Value && _passes >= Mathf.Max(1, Plugin.LoopCount.Value)))
        {
            Done = true;
            Frozen = true;
            ClearLive();
            ClearRev();
            return;
        }
        Wrap();
    }

    internal float SpeedNow => _speedNow;
    internal float Clock => _clock;

    /// <summary>Poses the recording at a point of the ramp's clock, for the path preview.</summary>
    internal void PreviewTo(float clock, RampProfile prof)
    {
        _clock = Mathf.Max(0f, clock);
        // Without a profile, source time moves one second per clock second from the start spot.
        _t = Mathf.Clamp(StartSpot() + (prof != null ? prof.At(_clock) : _clock), 0f, EndT);
        Done = false;
        Pose();
        _posedT = _t;
    }

    private void EnterRev()
    {
        Plugin.Dbg($"Time scale: a recording now plays backwards (effects are re-drawn from their age, sounds muted) at source time {_t:0.##} s.");
        _rev = true;
        ClearLive();
        // Forward objects are dropped here. SyncObjsRev spawns the ones alive at each step.
        ClearObjs();     // objects are re-synced per step while in reverse
        _revDirty = true;
    }

    private void LeaveRev()
    {
        Plugin.Dbg($"Time scale: a recording plays forward again at source time {_t:0.##} s.");
        _rev = false;
        ClearRev();
        SeekFx();          // the forward branch resumes from the fx index SeekFx just set
    }

    private void ClearRev()
    {
        foreach (var r in _revFx) if (r.Go != null) Object.Destroy(r.Go);
        _revFx.Clear();
    }

    // Effect lifetime estimated from the prefab's particle systems, cached per name.
    private static readonly Dictionary<string, float> LifeCache = new Dictionary<string, float>();

    /// <summary>
    /// Per system: duration + start delay + start lifetime, e.g. 1 + 0.2 + 2 = 3.2 s. Looping
    /// systems count at most 8 s. The result is at least 0.5 s and at most 30 s. A prefab that is
    /// not found caches 0.
    /// </summary>
    private static float FxLife(string name)
    {
        if (LifeCache.TryGetValue(name, out var v)) return v;
        float life = 0f;
        var src = Fx.FindPrefab(name);
        if (src != null)
        {
            life = 0.5f;
            foreach (var ps in src.GetComponentsInChildren<ParticleSystem>(true))
            {
                var m = ps.main;
                float t = m.duration + m.startDelayMultiplier + m.startLifetimeMultiplier;
                if (m.loop) t = Mathf.Min(t, 8f);
                life = Mathf.Max(life, t);
            }
            life = Mathf.Min(life, 30f);
        }
        LifeCache[name] = life;
        return life;
    }

    private static float LifeOf(LoopFx e)
    {
        // An explicit End gives at least 0.05 s.
        return e.End >= 0 ? Mathf.Max(0.05f, e.End - e.T) : FxLife(e.Prefab);
    }

    private void UpdateRevFx()
    {
        // Scan window: events in [t - 30s, t] - older than that their visuals have fully expired
        // (longest effect life is 30s). At most 60 effects.
        var list = _d.Fx;
        int lo = 0, hi = list.Count;
        // lo becomes the number of events with T <= _t. The binary search needs Fx sorted by T.
        while (lo < hi) { int mid = (lo + hi) / 2; if (list[mid].T <= _t) lo = mid + 1; else hi = mid; }
        // window scan
        _wantRev.Clear();
        for (int i = lo - 1; i >= 0 && _wantRev.Count < 60; i--)
        {
            var e = list[i];
            // Sorted order means every earlier event is older still, so the scan can stop.
            if (_t - e.T > 30f) break;
            if (!Plugin.BuildSmoke.Value && Fx.IsBuildSmoke(e.Prefab)) continue;
            if (_t >= e.T + LifeOf(e)) continue;
            _wantRev.Add(i);
        }
        // remove ones no longer wanted
        for (int k = _revFx.Count - 1; k >= 0; k--)
            if (!_wantRev.Contains(_revFx[k].Idx))
            {
                if (_revFx[k].Go != null) Object.Destroy(_revFx[k].Go);
                _revFx.RemoveAt(k);
            }
        // ensure present
        foreach (var idx in _wantRev)
        {
            RevFx r = null;
            foreach (var x in _revFx)
                if (x.Idx == idx) { r = x; break; }
            if (r == null)
            {
                r = MakeRev(idx);
                if (r == null) continue;
                _revFx.Add(r);
            }
            float age = _t - list[idx].T;
            for (int p = 0; p < r.Ps.Length; p++)
                if (r.Ps[p] != null) r.Ps[p].Simulate(age, false, true, true);
        }
    }

    /// <summary>An unpooled copy of an effect whose particles are simulated to their age
    /// while playing backwards.</summary>
    private RevFx MakeRev(int i)
    {
        var e = _d.Fx[i];
        var src = Fx.FindPrefab(e.Prefab);
        if (src == null) return null;
        var go = LoopPieces.VisualCopy(src, _pos + _rot * e.Pos, _rot * e.Rot, e.Scale);
        if (go == null) return null;
        if (e.Attached && _anchor != null)
        {
            go.transform.SetParent(_anchor, false);
            go.transform.localPosition = e.Pos;
            go.transform.localRotation = e.Rot;
            go.transform.localScale = e.Scale;
        }
        // Lights and animators stay off during the backwards pass.
        foreach (var l in go.GetComponentsInChildren<Light>(true)) l.enabled = false;
        foreach (var a in go.GetComponentsInChildren<Animator>(true)) a.enabled = false;
        var ps = go.GetComponentsInChildren<ParticleSystem>(true);
        // Derived from the event index, so each event keeps its own pattern across rebuilds. Index
        // 2 gives 5308887, and each system adds its own position.
        uint seed = (uint)(i * 2654435 + 17);
        for (int p = 0; p < ps.Length; p++)
        {
            // The system is stopped and cleared before its seed is set, since Unity only accepts a
            // new seed on a stopped system.
            ps[p].Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ps[p].useAutoRandomSeed = false;  // particle positions identical across renders
            ps[p].randomSeed = seed + (uint)p;
        }
        return new RevFx { Idx = i, Go = go, Ps = ps };
    }

    private void SyncObjsRev()
    {
        foreach (var o in _d.Objects)
        {
            bool alive = o.T <= _t && (o.End < 0 || o.End > _t);
            int idx = -1;
            // Linear search per object. Positions are then set by UpdateObjs(false).
            for (int i = 0; i < _objs.Count; i++) if (_objs[i].O == o) { idx = i; break; }
            if (alive && idx < 0) SpawnObj(o);
            else if (!alive && idx >= 0) { if (_objs[idx].Go != null) Object.Destroy(_objs[idx].Go); _objs.RemoveAt(idx); }
        }
    }

    private void ApplyLiveSpeed(float sp)
    {
        // Reverse speeds freeze the particles instead of running them backwards.
        if (sp < 0f) sp = 0f;
        // Live effects' particle speeds follow the playback speed; with Real Time Playback
        // they also run on unscaled time.
        bool real = Plugin.RealTimePlayback != null && Plugin.RealTimePlayback.Value;
        foreach (var live in _live)
        {
            if (live.Go == null) continue;
            if (live.Ps == null)         // capture each effect's own speed the first time
            {
                // Effects at 1x that need no unscaled time are left untouched and not captured.
                if (Mathf.Abs(sp - 1f) < 0.002f && (!real || Mathf.Approximately(Time.timeScale, 1f))) continue;
                live.Ps = live.Go.GetComponentsInChildren<ParticleSystem>(true);
                live.BaseSpeed = new float[live.Ps.Length];
                live.BaseUnscaled = new bool[live.Ps.Length];
                for (int i = 0; i < live.Ps.Length; i++)
                {
                    var m = live.Ps[i].main;
                    live.BaseSpeed[i] = m.simulationSpeed;
                    live.BaseUnscaled[i] = m.useUnscaledTime;
                }
                live.Applied = -1f;
            }
            // Changes under 0.002 are not re-applied.
            if (Mathf.Abs(live.Applied - sp) < 0.002f) continue;
            for (int i = 0; i < live.Ps.Length; i++)
            {
                if (live.Ps[i] == null) continue;
                var m = live.Ps[i].main;
                m.simulationSpeed = live.BaseSpeed[i] * sp;
                if (real) m.useUnscaledTime = true;
            }
            live.Applied = sp;
        }
    }

    // Restore default speed on release so the pool's next user is unaffected.
    private static void RestoreLive(Live l)
    {
        if (l.Ps == null || l.Go == null) return;
        for (int i = 0; i < l.Ps.Length; i++)
        {
            if (l.Ps[i] == null) continue;
            var m = l.Ps[i].main;
            m.simulationSpeed = l.BaseSpeed[i];
            m.useUnscaledTime = l.BaseUnscaled[i];
        }
        // Cleared so the next capture reads the defaults again.
        l.Ps = null;
        l.Applied = 1f;
    }
}
