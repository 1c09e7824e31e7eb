/*
 * Turns a recorded TemplateData into a live display copy and then poses it. Build creates one
 * GameObject per node with the root kept inactive, adds renderers whose meshes and materials
 * Assets resolves by name, and clones stripped-down attachment parts from game prefabs. It returns
 * a rig whose Bones and Base arrays are indexed like d.Nodes. Apply then sets bone rotations and
 * positions each frame from a pair of LoopKeys, and ApplyCloth writes replayed vertices into
 * per-rig mesh copies. The Owner component on the root frees those copies when Destroy removes the
 * root.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Quariza.ContentTools;

// A display copy of a recording: plain GameObjects posed from keyframes, with per-actor
// material copies where a part differs from the shared base.
internal sealed class TemplateRig
{
    /// <summary>
    /// The node-0 GameObject, which carries the Owner component; it is null after Destroy.
    /// </summary>
    public GameObject Root;
    /// <summary>
    /// One transform per node, in d.Nodes order. Index 0 is the root, which Apply and
    /// ResetPositions never pose as a bone.
    /// </summary>
    public Transform[] Bones;
    /// <summary>
    /// Each node's recorded local position, written back whenever the current keys leave that bone
    /// out.
    /// </summary>
    public Vector3[] Base;

    /// <summary>
    /// Stays null when no renderer matched a cloth track, so ApplyCloth then does nothing.
    /// </summary>
    private List<ClothDrive> _cloth;

    /// <summary>
    /// For each drive it finds the last keyframe at or before t and the fraction toward the next
    /// one. It decodes and lerps the short positions, converts them into the node's local space and
    /// uploads them to that drive's private mesh.
    /// </summary>
    public void ApplyCloth(float t)
    {
        if (_cloth == null)
        {
            return;
        }
        foreach (ClothDrive d in _cloth)
        {
            if (d.Mesh == null)
            {
                continue;
            }
            // Resume from the cached index unless time moved backwards.
            List<float> ts = d.Track.T;
            // The cached index is reused only while it is in range and its time is still at or
            // before t; otherwise the search restarts at 0. If t is earlier than ts[0], i stays 0
            // and the first frame is held.
            int i = (d.I >= 0 && d.I < ts.Count && ts[d.I] <= t) ? d.I : 0;
            while (i + 1 < ts.Count && ts[i + 1] <= t)
            {
                i++;
            }
            // The fraction is zero at the last key, for two keys with equal times (which avoids
            // dividing by zero), and when t is at or before ts[i]. Example: ts[i]=1, ts[i+1]=1.5,
            // t=1.2 gives 0.4.
            float frac = (i + 1 < ts.Count && ts[i + 1] > ts[i] && t > ts[i])
                ? Mathf.Clamp01((t - ts[i]) / (ts[i + 1] - ts[i]))
                : 0f;
            d.I = i;
            d.Fr = frac;
            short[] a = d.Track.F[i];
            // At the last key, b falls back to a, so the frame is held.
            short[] b = i + 1 < ts.Count ? d.Track.F[i + 1] : a;
            // A zero fraction skips the Lerps.
            for (int v = 0; v < d.Buf.Length; v++)
            {
                // Each frame is a flat x,y,z list per vertex, so it must hold at least three
                // shorts for each of Buf's ct.Verts vertices.
                int j = v * 3;
                float x = a[j] * ClothTrack.Step, y = a[j + 1] * ClothTrack.Step, z = a[j + 2] * ClothTrack.Step;
                d.Buf[v] = frac <= 0f
                    ? new Vector3(x, y, z)
                    : new Vector3(
                        Mathf.Lerp(x, b[j] * ClothTrack.Step, frac),
                        Mathf.Lerp(y, b[j + 1] * ClothTrack.Step, frac),
                        Mathf.Lerp(z, b[j + 2] * ClothTrack.Step, frac));
            }
            // Each recorded point is taken as an offset from the node's world position, turned by
            // its world rotation. InverseTransformPoint then brings it into the node's local
            // space, undoing scale as well, because the mesh renders under that node.
            if (d.Node != null)
            {
                Vector3 wp = d.Node.position;
                Quaternion wr = d.Node.rotation;
                for (int v = 0; v < d.Buf.Length; v++)
                {
                    d.Buf[v] = d.Node.InverseTransformPoint(wp + wr * d.Buf[v]);
                }
            }
            // Normals and bounds are recomputed because every vertex moved; stale bounds would
            // make the renderer cull at the old extent.
            d.Mesh.SetVertices(d.Buf);
            d.Mesh.RecalculateNormals();
            d.Mesh.RecalculateBounds();
        }
    }

    // Renderers and lights captured on the first hide, with their enabled state, so that
    // showing the rig again restores exactly what was there.
    private List<Renderer> _hideR;
    /// <summary>
    /// Parallel to _hideR; a renderer that was already destroyed at capture time is recorded as
    /// false.
    /// </summary>
    private List<bool> _hideRWas;
    private List<Light> _hideL;
    private List<bool> _hideLWas;
    /// <summary>
    /// Starts false, so SetVisible(true) before any hide returns early and never reads the
    /// still-null lists.
    /// </summary>
    private bool _hidden;

    // In or out of the scene without rebuilding anything.
    public void SetVisible(bool visible)
    {
        // Asking for the state the rig is already in does nothing, so the restore branch below
        // runs only after a hide has filled the lists.
        if (Root == null || visible != _hidden)
        {
            return;
        }
        if (!visible)
        {
            // The capture happens once. Renderers or lights added under Root after the first hide
            // are never toggled.
            if (_hideR == null)
            {
                _hideR = new List<Renderer>(Root.GetComponentsInChildren<Renderer>(true));
                _hideRWas = new List<bool>();
                foreach (Renderer r in _hideR)
                {
                    _hideRWas.Add(r != null && r.enabled);
                }
                _hideL = new List<Light>(Root.GetComponentsInChildren<Light>(true));
                _hideLWas = new List<bool>();
                foreach (Light l in _hideL)
                {
                    _hideLWas.Add(l != null && l.enabled);
                }
            }
            foreach (Renderer r in _hideR)
            {
                if (r != null)
                {
                    r.enabled = false;
                }
            }
            foreach (Light l in _hideL)
            {
                if (l != null)
                {
                    l.enabled = false;
                }
            }
            _hidden = true;
            return;
        }
        // Restores the captured flags rather than forcing them on, so parts that were off before
        // the hide stay off.
        for (int i = 0; i < _hideR.Count; i++)
        {
            if (_hideR[i] != null)
            {
                _hideR[i].enabled = _hideRWas[i];
            }
        }
        for (int i = 0; i < _hideL.Count; i++)
        {
            if (_hideL[i] != null)
            {
                _hideL[i].enabled = _hideLWas[i];
            }
        }
        _hidden = false;
    }

    // Shader property ids used by the per-renderer property block.
    private static readonly int SkinColor = Shader.PropertyToID("_SkinColor");
    private static readonly int Color1 = Shader.PropertyToID("_Color");
    private static readonly int StyleId = Shader.PropertyToID("_Style");

    // Owns the material and mesh copies made for one rig and destroys them with it.
    private sealed class Owner : MonoBehaviour
    {
        /// <summary>
        /// Material copies made by Build; the shared base materials are never added here.
        /// </summary>
        public readonly List<Material> Mats = new List<Material>();
        public readonly List<Mesh> Meshes = new List<Mesh>();

        /// <summary>
        /// Runs when the root GameObject that carries this component is destroyed, freeing every
        /// copy this rig made.
        /// </summary>
        private void OnDestroy()
        {
            foreach (Material m in Mats)
            {
                if (m != null)
                {
                    Object.Destroy(m);
                }
            }
            foreach (Mesh m in Meshes)
            {
                if (m != null)
                {
                    Object.Destroy(m);
                }
            }
        }
    }

    /// <summary>
    /// Returns null for missing data or zero nodes. active decides whether the root is switched on
    /// once the build finishes.
    /// </summary>
    public static TemplateRig Build(TemplateData d, bool active)
    {
        if (d == null || d.Nodes.Count == 0)
        {
            return null;
        }
        int n = d.Nodes.Count;
        GameObject[] go = new GameObject[n];

        Owner owner = null;
        List<ClothDrive> cloth = null;
        for (int i = 0; i < n; i++)
        {
            TplNode node = d.Nodes[i];
            GameObject g = new GameObject(i == 0 ? "ContentToolsRecording" : node.Name);
            if (i == 0)
            {
                // Off while its components are added, so renderers do not set up once per node during the build.
                g.SetActive(false);
                // The Owner is added at node 0, so owner is set before any renderer below stores a
                // copy in it.
                owner = g.AddComponent<Owner>();
            }
            else
            {
                // The parent is clamped to a node already built, so nodes must list parents before
                // children. Example: Parent -1 attaches to the root, and Parent 7 on node 3
                // becomes node 2.
                g.transform.SetParent(go[Mathf.Clamp(node.Parent, 0, i - 1)].transform, false);
            }
            g.transform.localPosition = node.Pos;
            g.transform.localRotation = node.Rot;
            g.transform.localScale = node.Scale;
            // The root's own Active flag is ignored; the root's state comes from the active
            // argument at the end.
            if (i > 0 && !node.Active)
            {
                g.SetActive(false);
            }
            go[i] = g;
        }

        // Counts every renderer entry, including skipped ones, so rendIndex stays equal to the
        // entry's position in d.Rends, which is what ClothTrack.Rend is compared with.
        int rendIndex = -1;
        foreach (TplRenderer tr in d.Rends)
        {
            rendIndex++;
            if (tr.Node < 0 || tr.Node >= n)
            {
                continue;
            }
            Mesh mesh = Assets.FindMesh(tr.Mesh, tr.Verts);
            // Parts whose mesh is not loaded are skipped; FindMesh has already warned.
            if (mesh == null)
            {
                continue;
            }
            // A slot stays null when its spec is empty or the material is not loaded; the renderer
            // is still built if any slot resolved.
            Material[] mats = new Material[tr.Mats.Length];
            bool any = false;
            for (int j = 0; j < mats.Length; j++)
            {
                if (!string.IsNullOrEmpty(tr.Mats[j]))
                {
                    Material m = Assets.FindMaterial(tr.Mats[j]);
                    if (m != null)
                    {
                        any = true;
                        // A null TexProp list, or a null entry for this slot, means the slot has
                        // no texture overrides.
                        string[] texProps = tr.TexProp != null && tr.TexProp[j] != null ? tr.TexProp[j] : new string[0];
                        bool colours = tr.HasHsv != null && tr.HasHsv[j];
                        bool light = tr.HasEm != null && tr.HasEm[j];
                        // Copy only when something differs from the shared base; the copy belongs to this rig.
                        if (tr.HasSkin[j] || texProps.Length > 0 || colours || light)
                        {
                            Material c = new Material(m);
                            if (tr.HasSkin[j])
                            {
                                c.SetColor(SkinColor, tr.Skin[j]);
                            }
                            if (colours)
                            {
                                c.SetFloat("_Hue", tr.Hsv[j].x);
                                c.SetFloat("_Saturation", tr.Hsv[j].y);
                                c.SetFloat("_Value", tr.Hsv[j].z);
                            }
                            if (light)
                            {
                                c.SetColor("_EmissionColor", tr.Em[j]);
                            }
                            for (int t = 0; t < texProps.Length; t++)
                            {
                                if (c.HasProperty(texProps[t]))
                                {
                                    // TexName[j][t] pairs with TexProp[j][t]. An unloaded texture
                                    // leaves the base material's texture in place.
                                    Texture tex = Assets.FindTexture(tr.TexName[j][t]);
                                    if (tex != null)
                                    {
                                        c.SetTexture(texProps[t], tex);
                                    }
                                }
                            }
                            // Registered with the Owner so the copy is destroyed together with the
                            // rig.
                            owner.Mats.Add(c);
                            m = c;
                        }
                        mats[j] = m;
                    }
                }
            }
            // When no material resolved at all, no renderer is added for this entry.
            if (!any)
            {
                continue;
            }

            GameObject target = go[tr.Node];
            // A cloth track counts only for this same renderer entry, the resolved mesh's vertex
            // count, and at least one keyframe; otherwise a skinned part falls through to the
            // SkinnedMeshRenderer branch.
            ClothTrack ct = tr.Skinned ? d.Cloth.Find(t => t.Rend == rendIndex && t.Verts == mesh.vertexCount && t.T.Count > 0) : null;
            Renderer r;
            if (ct != null)
            {
                // Recorded cloth is replayed into a private mesh copy on a plain MeshRenderer.
                Mesh dynMesh = Object.Instantiate(mesh);
                // A private instance of the mesh, so that vertex writes in ApplyCloth never touch
                // the shared loaded mesh.
                dynMesh.MarkDynamic();
                owner.Meshes.Add(dynMesh);
                target.AddComponent<MeshFilter>().sharedMesh = dynMesh;
                r = target.AddComponent<MeshRenderer>();
                if (cloth == null)
                {
                    cloth = new List<ClothDrive>();
                }
                // Buf is sized by ct.Verts, which the Find above requires to equal the mesh's
                // vertex count.
                cloth.Add(new ClothDrive { Track = ct, Mesh = dynMesh, Buf = new Vector3[ct.Verts], Node = target.transform });
            }
            else if (tr.Skinned)
            {
                SkinnedMeshRenderer smr = target.AddComponent<SkinnedMeshRenderer>();
                smr.sharedMesh = mesh;
                // Unresolved bones stay null.
                Transform[] bones = new Transform[tr.Bones.Length];
                for (int bi = 0; bi < bones.Length; bi++)
                {
                    // A bone index outside the node range leaves a null slot.
                    bones[bi] = tr.Bones[bi] >= 0 && tr.Bones[bi] < n ? go[tr.Bones[bi]].transform : null;
                }
                smr.bones = bones;
                if (tr.RootBone >= 0 && tr.RootBone < n)
                {
                    smr.rootBone = go[tr.RootBone].transform;
                }
                // Bounds are then computed from the current pose, so a posed part is not culled
                // against its rest bounds.
                smr.updateWhenOffscreen = true;
                r = smr;
            }
            else
            {
                target.AddComponent<MeshFilter>().sharedMesh = mesh;
                r = target.AddComponent<MeshRenderer>();
            }
            r.sharedMaterials = mats;
            // A property block sets per-renderer values without needing another material copy.
            if (tr.HasBlockColor || tr.HasBlockSkin || tr.HasStyle)
            {
                MaterialPropertyBlock block = new MaterialPropertyBlock();
                // _Style is set before the colours.
                if (tr.HasStyle)
                {
                    block.SetInt(StyleId, tr.Style);
                }
                if (tr.HasBlockColor)
                {
                    block.SetColor(Color1, tr.BlockColor);
                }
                if (tr.HasBlockSkin)
                {
                    block.SetColor(SkinColor, tr.BlockSkin);
                }
                r.SetPropertyBlock(block);
            }
        }

        foreach (TplAttach a in d.Attaches)
        {
            if (a.Node < 0 || a.Node >= n)
            {
                continue;
            }
            // '@name' is a prefab from ZNetScene; anything else goes through ObjectDB. Both are
            // shared and read-only here - nothing from them is destroyed.
            GameObject src;
            if (a.Item != null && a.Item.StartsWith("@"))
            {
                src = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(a.Item.Substring(1)) : null;
            }
            else
            {
                src = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(a.Item) : null;
            }
            // Entries whose prefab or child path cannot be found are skipped.
            Transform ch = src != null ? src.transform.Find(a.Child) : null;
            if (ch == null)
            {
                continue;
            }
            GameObject c = Object.Instantiate(ch.gameObject, go[a.Node].transform, false);
            c.transform.localPosition = Vector3.zero;
            c.transform.localRotation = Quaternion.identity;
            // Everything but transforms, particles and lights is removed, so the copy is display only.
            Component[] all = c.GetComponentsInChildren<Component>(true);
            // The root is still inactive at this point, so scripts on the clone have not run
            // before they are removed.
            for (int k = all.Length - 1; k >= 0; k--)
            {
                Component cm = all[k];
                if (cm != null && !(cm is Transform) && !(cm is ParticleSystem) && !(cm is ParticleSystemRenderer) && !(cm is Light))
                {
                    Object.DestroyImmediate(cm);
                }
            }
            // Activates the clone and any "equiped" child, which may be switched off in the source
            // prefab.
            c.SetActive(true);
            Transform eq = c.transform.Find("equiped");
            if (eq != null)
            {
                eq.gameObject.SetActive(true);
            }
        }

        TemplateRig rig = new TemplateRig();
        rig.Root = go[0];
        rig.Bones = new Transform[n];
        rig.Base = new Vector3[n];
        rig._cloth = cloth;
        for (int i = 0; i < n; i++)
        {
            rig.Bones[i] = go[i].transform;
            // Base is the recorded local position, the same value Build gave each node.
            rig.Base[i] = d.Nodes[i].Pos;
        }
        // The root is switched on, or left off, only after every renderer and attachment is in
        // place.
        go[0].SetActive(active);
        return rig;
    }

    /// <summary>
    /// Object.Destroy removes the root at the end of the frame, and Owner.OnDestroy then frees the
    /// copies. Root becomes null immediately, so SetVisible does nothing afterwards.
    /// </summary>
    public void Destroy()
    {
        if (Root != null)
        {
            Object.Destroy(Root);
        }
        Root = null;
    }

    // Bones whose positions the last keys set; reset to their base when the next keys omit them.
    private List<int> _touched = new List<int>();

    // Swapped with _touched each call to avoid a list allocation per render.
    private List<int> _next = new List<int>();

    // Back at the base pose, so a paused copy does not keep a stale frame's positions.
    public void ResetPositions()
    {
        // Only positions are reset; rotations keep the last applied pose. Clearing _touched stops
        // the next Apply from resetting the same bones again.
        for (int i = 1; i < Bones.Length; i++)
        {
            if (Bones[i] != null)
            {
                Bones[i].localPosition = Base[i];
            }
        }
        _touched.Clear();
    }

    // Poses the rig between two keys at fraction k, with the root at the given world pose.
    public void Apply(LoopKey a, LoopKey b, float k, Vector3 worldPos, Quaternion worldRot)
    {
        // Every bone's rotation is written on each call. With b null, key a is held without
        // blending.
        Root.transform.SetPositionAndRotation(worldPos, worldRot);
        for (int i = 1; i < Bones.Length; i++)
        {
            if (Bones[i] == null)
            {
                continue;
            }
            Quaternion qa = Decode(a.Q, i);
            Bones[i].localRotation = b != null ? Quaternion.Slerp(qa, Decode(b.Q, i), k) : qa;
        }
        // Positions are set for the union of bones listed in a and b. A bone listed in only one
        // key blends against Base on the other side. Example: a gives (0,1,0), b omits the bone,
        // Base is (0,0,0) and k=0.25, which gives (0,0.75,0).
        List<int> next = _next;
        next.Clear();
        for (int i = 0; i < a.PI.Length; i++)
        {
            Place(a.PI[i], a, b, k, next);
        }
        if (b != null)
        {
            for (int i = 0; i < b.PI.Length; i++)
            {
                if (!next.Contains(b.PI[i]))
                {
                    Place(b.PI[i], a, b, k, next);
                }
            }
        }
        // Bones posed by the previous call but absent from both current keys go back to Base.
        for (int i = 0; i < _touched.Count; i++)
        {
            if (!next.Contains(_touched[i]) && Bones[_touched[i]] != null)
            {
                Bones[_touched[i]].localPosition = Base[_touched[i]];
            }
        }
        // Swap instead of copy: _touched (old next) is only read in that restore loop above.
        _next = _touched;
        _touched = next;
    }

    private void Place(int i, LoopKey a, LoopKey b, float k, List<int> next)
    {
        // Index 0 (the root) and out-of-range indices are ignored and are never added to next.
        if (i <= 0 || i >= Bones.Length || Bones[i] == null)
        {
            return;
        }
        Vector3 pa = Override(a, i, Base[i]);
        Bones[i].localPosition = b != null ? Vector3.Lerp(pa, Override(b, i, Base[i]), k) : pa;
        next.Add(i);
    }

    /// <summary>
    /// PI and PP are parallel arrays; the first entry for bone i wins.
    /// </summary>
    private static Vector3 Override(LoopKey key, int i, Vector3 fallback)
    {
        for (int j = 0; j < key.PI.Length; j++)
        {
            if (key.PI[j] == i)
            {
                return key.PP[j];
            }
        }
        return fallback;
    }

    /// <summary>
    /// Four shorts per bone, starting at i*4, so bone 2 reads q[8] to q[11]. Dividing by 32767
    /// brings each component into about [-1, 1], and Normalize absorbs the rounding.
    /// </summary>
    private static Quaternion Decode(short[] q, int i)
    {
        return Quaternion.Normalize(new Quaternion(q[i * 4] / 32767f, q[i * 4 + 1] / 32767f, q[i * 4 + 2] / 32767f, q[i * 4 + 3] / 32767f));
    }
}
