using UnityEngine;

namespace Quariza.ContentTools;

// Vertex positions replayed from a recorded cloth track. key*0.002 puts each axis in
// [-65.534, +65.534].
internal sealed class ClothDrive
{
    public ClothTrack Track;
    public Mesh Mesh;
    /// <summary>
    /// Sized to the track's vertex count; ApplyCloth fills it and pushes it to Mesh.
    /// </summary>
    public Vector3[] Buf;

    // Last keyframe index and fraction written by ApplyCloth; -1 until the first call.
    public int I = -1;
    public float Fr = -1f;

    // The transform whose position and rotation the recorded vertices are relative to.
    public Transform Node;
}
