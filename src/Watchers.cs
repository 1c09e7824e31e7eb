using UnityEngine;

namespace Quariza.ContentTools
{
    // Notes when an effect ends while its recording is still open.
    internal sealed class FxWatch : MonoBehaviour
    {
        internal LoopData Data;
        internal LoopFx Fx;
        internal float T0;
        internal Recorder.Run Run;

        private void OnDestroy()
        {
            // End is in seconds since T0 and is set only while the run is still open.
            if (Run != null && Run.Open && Fx != null)
                Fx.End = Time.time - T0;
        }
    }

    // Notes when a piece goes away while its recording is still open.
    internal sealed class PieceWatch : MonoBehaviour
    {
        internal LoopPiece Piece;
        internal float T0;
        internal Recorder.Run Run;

        private void OnDestroy()
        {
            // A negative End means not set yet, so an End already recorded is kept.
            if (Run != null && Run.Open && Piece != null && Piece.End < 0f)
                Piece.End = Time.time - T0;
        }
    }

    // Samples an object's position and rotation, at most 30 times a
    // second and only when it moved, while its recording is open.
    internal sealed class ObjWatch : MonoBehaviour
    {
        internal LoopObj Obj;
        internal float T0;
        internal Recorder.Run Run;

        private Vector3 _lastPos;
        private Quaternion _lastRot;
        private float _last = -1f;
        private const int MaxKeys = 1800;

        private void LateUpdate()
        {
            if (Run == null || !Run.Open || Obj == null) return;
            float t = Time.time - T0;
            // Samples are at least 1/30 s (about 0.033 s) apart. The first is always taken, since
            // _last starts at -1.
            if (_last >= 0f && t - _last < 1f / 30f) return;
            // The cap of 1800 keys is 60 seconds at the full 30 per second. Later samples are
            // dropped.
            if (Obj.Times.Count >= MaxKeys) return;

            Vector3 pos = Recorder.ToLocal(transform.position);
            Quaternion rot = Recorder.ToLocal(transform.rotation);
            // A sample is skipped when the object moved under 0.001 units (sqrMagnitude 1e-6) and
            // turned under 0.05 degrees. _last is not updated, so the next frame tries again.
            if (_last >= 0f && (pos - _lastPos).sqrMagnitude < 1e-06f && Quaternion.Angle(rot, _lastRot) < 0.05f)
                return;

            _last = t;
            _lastPos = pos;
            _lastRot = rot;
            Obj.Times.Add(t);
            Obj.Pos.Add(pos);
            Obj.Rot.Add(rot);
            // This passes the world position, not the converted one stored above.
            Recorder.NoteObjectPoint(transform.position);
        }

        private void OnDestroy()
        {
            if (Run != null && Run.Open && Obj != null && Obj.End < 0f)
                Obj.End = Time.time - T0;
        }
    }
}
