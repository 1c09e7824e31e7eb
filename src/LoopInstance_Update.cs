using UnityEngine;

namespace Quariza.ContentTools;

/// <summary>
/// Playback: per-frame Update.
/// </summary>
internal sealed partial class LoopInstance
{
    /// <summary>One frame's work. When far, poses and meshes are skipped and only the
    /// event indices move on.</summary>
    public void Update(float dt, bool far)
    {
        bool body = (_preview || Plugin.ShowCharacter.Value) && !Hidden;
        // Visibility is only set when it changes. Rig covers bodies built later.
        if (body != _charShown)
        {
            _charShown = body;
            foreach (var r in _rigs) if (r != null) r.SetVisible(body);
        }

        // The recording's own time scale at this point of the pass. Negative plays it
        // in reverse (effects are re-drawn from their age, sounds muted).
        float sp = 0f;
        // The Delay wait counts down in real time. Clock and source time stay still during it.
        if (!Frozen && _wait > 0f) { _wait -= dt; }
        else if (!Frozen)
        {
            sp = SpeedAt(_clock);
            if (HeldAtEnd(sp)) { EndHeld(); sp = 0f; }
            else
            {
                _clock += dt;
                // sp -2 with dt 0.016 moves the time back 0.032 s.
                _t += sp * dt;
                if (_t >= _d.Duration || _t < 0f) EndOfPass(_t < 0f);
            }
        }

        _speedNow = sp;
        // Sounds are muted at speeds above 4x or below 0.25x.
        bool mute = !Frozen && _wait <= 0f && (Mathf.Abs(sp) > 4f || Mathf.Abs(sp) < 0.25f);
        if (mute != _speedMute)
        {
            _speedMute = mute;
            // Only the mute flag follows the speed; the volume was scaled once when each effect spawned.
            foreach (var live in _live) if (live.Go != null) foreach (AudioSource a in live.Go.GetComponentsInChildren<AudioSource>(true)) a.mute = Silent;
        }

        // Speed 0 keeps the current direction mode.
        if (sp < 0f && !_rev) EnterRev();
        else if (sp > 0f && _rev) LeaveRev();

        if (far)
        {
            // Off-camera progress - skip the poses and the meshes.
            if (!Frozen && !_rev)
            {
                // advance the event indices past time without spawning
                var fxs = _d.Fx;
                while (_fx < fxs.Count && fxs[_fx].T <= _t) _fx++;
                while (_hi < _d.Hits.Count && _d.Hits[_hi].T <= _t) _hi++;
                while (_ai < _d.Actions.Count && _d.Actions[_ai].T <= _t) _ai++;
            }
            // Marks reverse effects and pose for a full refresh when the copy is near again.
            _revDirty = true;          // re-sync reverse-time effects on return
            _posedT = -1f;
            return;
        }

        // Spread the heavy work: build one body or prewarm one effect per step.
        if (_warmOn) WarmOne();
        else if (_fxWarmOn && !_preview) WarmFx();

        bool held = Frozen || _wait > 0f || sp == 0f;
        // While held at the same time, the pose is not redone.
        if (!held || _t != _posedT)
        {
            var tP = Prof.Start();
            Pose();
            Prof.Add(Prof.Pose, tP);
            var tPc = Prof.Start();
            UpdatePieces();
            Prof.Add(Prof.Pieces, tPc);
            // UpdateObjs runs in both directions; only the SyncObjsRev call is conditional.
            if (_rev) SyncObjsRev(); UpdateObjs(!_rev);   // dropped while sp<0, respawned on transition
            _posedT = _t;
        }
        if (_preview) return;
        if (_rev)
        {
            // Reverse effects are redrawn when time moves, or once after a seek or a far stretch.
            if (_revDirty || !held) { UpdateRevFx(); _revDirty = false; }
            return;
        }
        // Held copies still get the speed, so at speed 0 their particles stop too.
        if (held) { if (!_rev) ApplyLiveSpeed(sp); return; }

        var tE = Prof.Start();
        FireEffects();
        FireHits();
        FireActions();
        EndEffects(dt * Mathf.Max(0f, sp));
        ApplyLiveSpeed(sp);   // effect rates track the body's own time scale
        Prof.Add(Prof.Fx, tE);
    }
    private void EndOfPass(bool backwards)
    {
        PassDone = true;
        _passes++;
        if (Once || (!Plugin.LoopRecordings.Value && _passes >= Mathf.Max(1, Plugin.LoopCount.Value)))
        {
            // A finished pass rests at the end it reached.
            _t = backwards ? 0f : EndT;
            Done = true;
            Frozen = true;
            ClearLive();
            ClearRev();
            return;
        }
        Wrap();
    }

    /// <summary>Starts the next pass.</summary>
    private void Wrap()
    {
        // Every pass waits Delay again before it moves.
        _wait = Delay;
        _clock = 0f;
        _t = StartSpot(); _key = 0;
        ClearRev();
        // Runs after _t is moved, so the next pass's event indices start at StartSpot.
        _revDirty = true; SeekFx();
        ClearLive();
    }
}
