using UnityEngine;

namespace Quariza.ContentTools
{
    // One recorded effect: when it is destroyed during an open run, its end
    // time is set.
    internal sealed class FxWatch : MonoBehaviour
    {
        internal LoopData Data;
        internal LoopFx Fx;
        internal float T0;
        internal Recorder.Run Run;

        private void OnDestroy()
        {
            // T0 is the time the run started, so End is measured from the start of the recording.
            if (Run != null && Run.Open && Fx != null) Fx.End = Time.time - T0;
        }
    }

    // One build piece of a recorded set.
    internal sealed class PieceWatch : MonoBehaviour
    {
        internal LoopPiece Piece;
        internal float T0;
        internal Recorder.Run Run;

        // An end already set stays; otherwise the piece ends when it is
        // destroyed during an open run.
        private void OnDestroy()
        {
            // End below 0 means not ended yet; an end that was set earlier is not moved by the
            // later destroy.
            if (Run != null && Run.Open && Piece != null && Piece.End < 0f) Piece.End = Time.time - T0;
        }
    }

    // One loose object with its own track.
    //
    // A key is added only when its position or rotation changed, at most one
    // every thirtieth of a second.
    internal sealed class ObjWatch : MonoBehaviour
    {
        internal LoopObj Obj;
        internal float T0;
        internal Recorder.Run Run;
        private float _last = -1f;
        private Vector3 _lastPos;
        private Quaternion _lastRot;
        /// <summary>
        /// At most 30 keys a second, so 1800 keys hold at least a minute of movement.
        /// </summary>
        private const int MaxKeys = 1800;

        private void LateUpdate()
        {
            if (Run == null || !Run.Open || Obj == null) return;
            float t = Time.time - T0;
            // Keys are at least a thirtieth of a second apart.
            if (_last >= 0f && t - _last < 1f / 30f) return;
            // Once the limit is reached no more keys are added, but the end time is still set when
            // the object is destroyed.
            if (Obj.Times.Count >= MaxKeys) return;   // enough keys for this object: stop adding anything

            Vector3 p = Recorder.ToLocal(transform.position);
            Quaternion r = Recorder.ToLocal(transform.rotation);
            if (_last >= 0f)
            {
                // Less than 1 mm of movement (squared, 0.000001) and less than 0.05 degrees of
                // turn count as no change.
                if ((p - _lastPos).sqrMagnitude < 0.000001f && Quaternion.Angle(r, _lastRot) < 0.05f) return;
            }

            _last = t;
            _lastPos = p;
            _lastRot = r;
            // Times, Pos and Rot are always added together, so their indexes stay matched.
            Obj.Times.Add(t);
            Obj.Pos.Add(p);
            Obj.Rot.Add(r);
            Recorder.NoteObjectPoint(transform.position);
        }

        private void OnDestroy()
        {
            if (Run != null && Run.Open && Obj != null && Obj.End < 0f) Obj.End = Time.time - T0;
        }
    }
}
