using System.Collections.Generic;
using UnityEngine;

namespace Quariza.ContentTools;

internal static class LoopPieces
{
  // ============ piece copy (post-build rebuild) ============
  /// <summary>True when the piece is an interactive placeable (crafting station, container, smelter, teleporter, ...).</summary>
  private static bool IsInteractive(GameObject prefab) => prefab != null && prefab.GetComponentInChildren<Interactable>(true) != null;

  /// <summary>Logs the layers the scene's depth camera draws, the layers of the recorded pieces' prefab renderers and the layer/shader of the replay renderers.</summary>
  internal static void DepthDiag(LoopData d, List<GameObject> roots)
  {
    // Logging off or not configured: nothing is walked.
    if (Plugin.DebugLog == null || !Plugin.DebugLog.Value) return;
    try
    {
      DepthCamera dc = Object.FindFirstObjectByType<DepthCamera>();
      Camera cam = dc != null ? dc.GetComponent<Camera>() : null;
      if (cam == null) Plugin.Dbg("Layer check: no DepthCamera found in the scene.");
      else
      {
        string masks = "";
        // A culling mask is a 32-bit mask, one bit per layer.
        for (int i = 0; i < 32; i++)
          if ((cam.cullingMask & (1 << i)) != 0) masks += LayerMask.LayerToName(i) + "(" + i + ") ";
        Plugin.Dbg("Layer check: DepthCamera draws layers: " + (masks.Length == 0 ? "none" : masks.TrimEnd())
          + "; replacement shader: " + (dc.m_depthShader != null ? dc.m_depthShader.name : "none"));
      }
      var prefabLayers = new Dictionary<string, int>();
      foreach (LoopPiece e in d.Pieces)
      {
        GameObject prefab = FindPrefab(e.Prefab);
        if (prefab == null) continue;
        foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
        {
          string key = LayerMask.LayerToName(r.gameObject.layer) + "(" + r.gameObject.layer + ")";
          // A missing key leaves n at 0, so the first hit counts 1.
          prefabLayers.TryGetValue(key, out int n);
          prefabLayers[key] = n + 1;
        }
      }
      string summary = "";
      foreach (KeyValuePair<string, int> kv in prefabLayers) summary += kv.Key + "x" + kv.Value + " ";
      Plugin.Dbg("Layer check: renderers of the recorded pieces' prefabs are on layers: " + (summary.Length == 0 ? "none" : summary.TrimEnd()));

      var rendLayers = new Dictionary<string, int>();
      foreach (GameObject root in roots)
      {
        if (root == null) continue;
        foreach (MeshRenderer r in root.GetComponentsInChildren<MeshRenderer>(true))
        {
          Material m = r.sharedMaterial;
          // RenderType "-" means the material has no such tag, "?" means there is no material.
          string rt = m != null ? m.GetTag("RenderType", false, "-") : "?";
          string key = LayerMask.LayerToName(r.gameObject.layer) + "(" + r.gameObject.layer + ") shader="
            + (m != null && m.shader != null ? m.shader.name : "?") + " RenderType=" + rt;
          rendLayers.TryGetValue(key, out int n);
          rendLayers[key] = n + 1;
        }
      }
      foreach (KeyValuePair<string, int> kv in rendLayers)
        Plugin.Dbg("Layer check: replay renderer layer/shader: " + kv.Key + " x" + kv.Value);
    }
    catch (System.Exception e) { Plugin.Dbg("Layer check failed: " + e.Message); }
  }

  /// <summary>Prefab lookup by name via ZNetScene.</summary>
  private static GameObject? FindPrefab(string name) => ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;

  /// <summary>Destroys o unless it is keep, contains keep or lies inside keep.</summary>
  private static void Remove(GameObject? o, GameObject? keep)
  {
    // Nothing to remove, or o is itself the object to keep.
    if (o == null || o == keep) return;
    if (keep != null && (keep.transform.IsChildOf(o.transform) || o.transform.IsChildOf(keep.transform))) return;
    Object.DestroyImmediate(o);
  }

  /// <summary>Destroys an overlay object unless it is keep or contains keep.</summary>
  private static void RemoveOverlay(GameObject? o, GameObject? keep) { if (o == null || o == keep) return; if (keep != null && keep.transform.IsChildOf(o.transform)) return; Object.DestroyImmediate(o); }

  // ============ piece-copy: visual replay with the recorded state ============
  ///<summary>True when every transform up to (and incl.) piece is active.</summary>
  private static bool ShownIn(Transform? t, Transform piece)
  {
    for (; t != null; t = t.parent)
    {
      // Stops at the first inactive object, including the piece itself.
      if (!t.gameObject.activeSelf) return false;
      if (t == piece) break;
    }
    return true;
  }
  /// <returns>The piece copy, or null when the prefab is gone.</returns>
  public static GameObject? Copy(LoopPiece e, Vector3 pos, Quaternion rot, bool keepVisual)
  {
    GameObject? prefab = FindPrefab(e.Prefab);
    if (prefab == null) return null;
    // Instantiate under an inactive holder so nothing wakes up before the copy is stripped.
    GameObject holder = new("ContentToolsPieceHolder");
    holder.SetActive(false);
    GameObject g = Object.Instantiate(prefab, holder.transform);
    g.transform.SetPositionAndRotation(pos, rot);
    g.transform.localScale = e.Scale;
    bool snapped = e.Snap != null;
    if (snapped) e.Snap!.Apply(g);
    // WearNTear: keep only the visual object of the recorded state, falling back to the new state.
    WearNTear? wear = g.GetComponentInChildren<WearNTear>(true);
    if (wear != null)
    {
      // State 2 picks the broken object, 1 the worn one, anything else the new one; a missing
      // state object falls back to m_new.
      GameObject? o = e.State == 2 ? wear.m_broken : e.State == 1 ? wear.m_worn : wear.m_new;
      if (o == null) o = wear.m_new;
      // Remove spares o and anything above or below it, so a state object nested in another one is
      // not destroyed with it.
      Remove(wear.m_new, o); Remove(wear.m_worn, o); Remove(wear.m_broken, o);
      // Snapped pieces keep their overlays because the snap data has already set them up.
      if (!snapped) RemoveOverlay(wear.m_wet, o);
      // Snow overlay of the recorded state, only when the recorded snow level is above 0.25; the other snow overlays go.
      MeshRenderer? snow = null;
      if (!snapped && e.Snow > 0.25f)
      {
        snow = e.State == 2 ? wear.m_snowBroken : e.State == 1 ? wear.m_snowWorn : wear.m_snow;
        if (snow == null) snow = wear.m_snow;
      }
      if (!snapped)
      {
        if (wear.m_snow != null && wear.m_snow != snow) RemoveOverlay(wear.m_snow.gameObject, o);
        if (wear.m_snowWorn != null && wear.m_snowWorn != snow) RemoveOverlay(wear.m_snowWorn.gameObject, o);
        if (wear.m_snowBroken != null && wear.m_snowBroken != snow) RemoveOverlay(wear.m_snowBroken.gameObject, o);
      }
      if (o != null) o.SetActive(true);
      if (snow != null)
      {
        snow.gameObject.SetActive(true);
        MaterialPropertyBlock mpb = new();
        snow.GetPropertyBlock(mpb);
        // Maps the recorded level from 0.25..1 onto 0..1; e.g. a recorded 0.625 gives (0.625 -
        // 0.25) / 0.75 = 0.5. Values above 1 clamp to 1.
        mpb.SetFloat("_SnowLevel", Mathf.Clamp01((e.Snow - 0.25f) / 0.75f));
        snow.SetPropertyBlock(mpb);
        snow.gameObject.AddComponent<SnowTag>(); // Marks the overlay so the merge leaves it out.
      }
    }
    // Fireplaces show as lit.
    if (!snapped) foreach (Fireplace f in g.GetComponentsInChildren<Fireplace>(true))
    {
      if (f.m_enabledObject != null) f.m_enabledObject.SetActive(true);
      // The high variant is switched on only when both variants exist.
      if (f.m_enabledObjectHigh != null && f.m_enabledObjectLow != null) f.m_enabledObjectHigh.SetActive(true);
    }
    // Renderers that only appear in the lower-detail levels of a LOD group.
    HashSet<Renderer> lods = new();
    foreach (LODGroup gr in g.GetComponentsInChildren<LODGroup>(true))
    {
      LOD[] l = gr.GetLODs();
      // A group with fewer than two levels has no lower-detail renderers to drop.
      if (l.Length < 2) continue;
      HashSet<Renderer> high = new();
      if (l[0].renderers != null) foreach (Renderer r in l[0].renderers) if (r != null) high.Add(r);
      for (int i = 1; i < l.Length; i++)
        if (l[i].renderers != null) foreach (Renderer r in l[i].renderers) if (r != null && !high.Contains(r)) lods.Add(r);
    }
    HashSet<Component> replays = new();
    foreach (Door dr in g.GetComponentsInChildren<Door>(true))
    {
      // Doors get a RecDoor holding the door's data and animator; both survive the stripping below.
      RecDoor r = dr.gameObject.AddComponent<RecDoor>();
      r.Name = dr.m_name;
      r.Anim = dr.GetComponentInChildren<Animator>(true);
      r.OpenEnable = dr.m_openEnable; r.OpenFx = dr.m_openEffects; r.CloseFx = dr.m_closeEffects; r.Inverted = dr.m_invertedOpenClosedText; r.HoverOffset = dr.m_hoverOffset;
      // Listing the animator with the RecDoor keeps the strip loop below from removing it, so the
      // door can still animate.
      replays.Add(r); if (r.Anim != null) replays.Add(r.Anim);
    }
    // Joints go first, before the strip loop, so the rigidbodies they depend on can be destroyed.
    foreach (Joint j in g.GetComponentsInChildren<Joint>(true)) Object.DestroyImmediate(j);
    // Strip all but geometry, colliders, effects, text and UI; mesh renderers stay only with keepVisual and when they are not lower-detail-only.
    Component[] comps = g.GetComponentsInChildren<Component>(true);
    // Walks backwards so components added later in the list, often ones that depend on earlier
    // ones, are destroyed first; Unity refuses to destroy a component another one requires.
    for (int i = comps.Length - 1; i >= 0; i--)
    {
      Component? c = comps[i];
      if (c == null || c is Transform || c is Collider || c is MeshFilter || replays.Contains(c)) continue;
      if (c is ParticleSystem || c is ParticleSystemRenderer || c is Light || c is TMPro.TMP_Text || c is Canvas || c is CanvasRenderer) continue;
      // Lower-detail-only renderers go even with keepVisual; with the LOD groups destroyed they
      // would all draw at once on top of the full-detail mesh.
      if (keepVisual && (c is MeshRenderer || c is SkinnedMeshRenderer) && !lods.Contains((Renderer)c)) continue;
      Object.DestroyImmediate(c);
    }
    // Detached with world position kept, so the pose set under the holder stays; the copy is then
    // activated in one step after stripping.
    g.transform.SetParent(null, true);
    // Destroy is deferred to the end of the frame; g has already left the holder, so it survives.
    Object.Destroy(holder);
    g.name = "ContentToolsPiece";
    g.SetActive(true);
    return g;
  }

  /// <summary>A recorded object as an inert visual: renderers, particles, lights and animators stay, everything else (colliders and scripts included) is removed.</summary>
  public static GameObject? VisualCopy(GameObject prefab, Vector3 pos, Quaternion rot, Vector3 scale)
  {
    if (prefab == null) return null;
    GameObject holder = new("ContentToolsObjHolder");
    holder.SetActive(false);
    GameObject g = Object.Instantiate(prefab, holder.transform);
    Component[] comps = g.GetComponentsInChildren<Component>(true);
    for (int i = comps.Length - 1; i >= 0; i--)
    {
      Component? c = comps[i];
      if (c == null || c is Transform || c is MeshFilter || c is MeshRenderer || c is SkinnedMeshRenderer) continue;
      if (c is ParticleSystem || c is ParticleSystemRenderer || c is Light) continue;
      if (c is TrailRenderer || c is LineRenderer || c is SpriteRenderer || c is BillboardRenderer) continue;
      if (c is Animator) continue;
      Object.DestroyImmediate(c);
    }
    // Detached without keeping the world pose, then placed directly, because the inactive holder
    // sits at the origin.
    g.transform.SetParent(null, false);
    g.transform.SetPositionAndRotation(pos, rot);
    g.transform.localScale = scale;
    Object.Destroy(holder);
    g.name = "ContentToolsObject";
    g.SetActive(true);
    return g;
  }

  /// <summary>The rebuild: every piece copy collected under a plain root, with the geometry of non-interactive pieces merged to a few meshes. Interactive placeables (crafting stations, containers, smelters, ...) stay as separate piece copies.</summary>
  public static GameObject BuildStructure(List<LoopPiece> pieces, Vector3 anchorPos, Quaternion anchorRot, bool quiet = false)
  {
    GameObject root = new("ContentToolsStructure");
    List<GameObject> merge = new();
    foreach (LoopPiece e in pieces)
    {
      // Looked up before Copy, because the copy's Interactable components are stripped and could
      // no longer be found on it.
      bool interactive = IsInteractive(FindPrefab(e.Prefab));
      // Recorded positions and rotations are relative to the anchor; e.g. e.Pos (0,0,2) with a 90°
      // yaw anchor lands 2 units along the anchor's right.
      GameObject? g = Copy(e, anchorPos + anchorRot * e.Pos, anchorRot * e.Rot, true);
      if (g == null) continue;
      g.transform.SetParent(root.transform, true);
      // Interactive copies are left out of the merge so their renderers and colliders stay in
      // place.
      if (!interactive) merge.Add(g);
    }
    Merge(root, merge, quiet);
    return root;
  }

  public static bool IsInteractivePiece(LoopPiece e) => IsInteractive(FindPrefab(e.Prefab));

  /// <summary>Destroys a built structure and its meshes.</summary>
  public static void DestroyStructure(GameObject root)
  {
    foreach (MeshFilter mf in root.GetComponentsInChildren<MeshFilter>(true))
      if (mf != null && mf.gameObject.name == "ContentToolsMerged" && mf.sharedMesh != null) Object.Destroy(mf.sharedMesh);
    Object.Destroy(root);
  }

  /// <summary>Meshes with the same material and layer, combined into one mesh.</summary>
  private sealed class MergeGroup { public Material Mat = null!; public int Layer; public List<CombineInstance> List = new(); }

  /// <summary>Merges the pieces' visible, readable mesh geometry into one mesh per material and layer and removes the merged renderers and filters; tagged snow overlays and text stay separate.</summary>
  private static void Merge(GameObject root, List<GameObject> pieces, bool quiet)
  {
    var groups = new Dictionary<long, MergeGroup>();
    List<Renderer> toRemove = new();
    List<MeshFilter> toFilter = new();
    foreach (GameObject g in pieces)
    {
      foreach (MeshRenderer r in g.GetComponentsInChildren<MeshRenderer>(true))
      {
        MeshFilter? mf = r.GetComponent<MeshFilter>();
        // Unreadable meshes cannot be combined, and disabled renderers would appear if merged;
        // both stay on their piece.
        if (mf == null || mf.sharedMesh == null || !mf.sharedMesh.isReadable || !r.enabled) continue;
        // ShownIn stops at the piece itself, so the inactive holder above a copy never counts;
        // only states switched off inside the piece do.
        if (!ShownIn(r.transform, g.transform)) continue; // Behind an inactive parent - the live piece does not render it either.
        if (r.GetComponent<SnowTag>() != null || r.GetComponent<TMPro.TMP_Text>() != null) continue; // Tagged piece snow overlay or in-game text.
        Mesh mesh = mf.sharedMesh;
        var materials = r.sharedMaterials;
        // Only submeshes with a matching material slot are merged; extra submeshes or materials
        // are ignored.
        int n = Mathf.Min(mesh.subMeshCount, materials.Length);
        for (int i = 0; i < n; i++)
        {
          if (materials[i] == null) continue;
          int layer = r.gameObject.layer;
          // Material instance ID shifted left 6 bits, XORed with the layer (0..31, fits in 5
          // bits), so one material on two layers gives two groups; e.g. ID 10 on layer 9 gives 640
          // ^ 9 = 649.
          long key = ((long)materials[i].GetInstanceID() << 6) ^ layer;
          if (!groups.TryGetValue(key, out MergeGroup? ci)) groups[key] = ci = new() { Mat = materials[i], Layer = layer };
          ci.List.Add(new CombineInstance { mesh = mesh, subMeshIndex = i, transform = r.transform.localToWorldMatrix });
        }
        toRemove.Add(r);
        toFilter.Add(mf);
      }
    }
    Dictionary<int, int> byLayer = new();
    foreach (KeyValuePair<long, MergeGroup> kv in groups)
    {
      // UInt32 indices let a merged mesh pass 65535 vertices; with the default 16-bit format a
      // large building's combined geometry would be cut off.
      Mesh mesh = new() { name = "ContentToolsMerged", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
      // mergeSubMeshes is true because each group holds one material, so the merged mesh needs a
      // single submesh; useMatrices bakes each part's world transform into the vertices, which is
      // why the merged object sits at the root with no local offset.
      mesh.CombineMeshes(kv.Value.List.ToArray(), mergeSubMeshes: true, useMatrices: true);
      GameObject mergedGo = new("ContentToolsMerged") { layer = kv.Value.Layer };
      mergedGo.transform.SetParent(root.transform, false);
      mergedGo.AddComponent<MeshFilter>().sharedMesh = mesh;
      mergedGo.AddComponent<MeshRenderer>().sharedMaterial = kv.Value.Mat;
      byLayer.TryGetValue(kv.Value.Layer, out int c);
      byLayer[kv.Value.Layer] = c + 1;
    }
    // Diagnostic: the layers the merged meshes render on.
    if (!quiet && Plugin.DebugLog != null && Plugin.DebugLog.Value)
    {
      string layers = ""; foreach (KeyValuePair<int, int> kv in byLayer) layers += LayerMask.LayerToName(kv.Key) + "(" + kv.Key + ")x" + kv.Value + " ";
      Plugin.Dbg("Layer check: merged meshes sit on layers: " + (layers.Length == 0 ? "none" : layers.TrimEnd()));
    }
    int blocked = 0;
    // The merged renderers are still attached at this point, since Destroy is deferred, so this
    // pass only counts the unreadable ones.
    foreach (GameObject g in pieces)
      foreach (MeshRenderer r in g.GetComponentsInChildren<MeshRenderer>(true))
      {
        MeshFilter? mf = r.GetComponent<MeshFilter>();
        if (mf != null && mf.sharedMesh != null && !mf.sharedMesh.isReadable) blocked++;
      }
    if (!quiet) Plugin.Dbg("Recording pieces: " + pieces.Count + " piece(s) merged into " + groups.Count + " mesh(es) (" + toRemove.Count + " parts); " + blocked + " part(s) could not be merged because the game keeps their mesh unreadable.");
    // Deferred destroy: the CombineMeshes calls above have already copied the geometry.
    foreach (Renderer r in toRemove) if (r != null) Object.Destroy(r);
    foreach (MeshFilter mf in toFilter) if (mf != null) Object.Destroy(mf);
  }
}
