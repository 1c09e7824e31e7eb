using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using BepInEx;
using UnityEngine;

namespace Quariza.ContentTools;

/// <summary>
/// The holder object a recording's synthetic piece hangs off, so the player can ghost
/// it through Valheim's build mode exactly like a real piece. Carries just the id.
/// </summary>
internal sealed class RecProto : MonoBehaviour
{
    public string Id;
}

/// <summary>One scanned recording: its metadata, where it lives on disk, its icon.</summary>
internal sealed class RecEntry
{
    public RecMeta Meta;
    public string Path;
    public Sprite Icon;
    public GameObject Proto;
    public LoopData Body; // cached once read
}

/// <summary>
/// Every saved recording in the data folder (.record and .ctrec files), one file per
/// recording.
/// </summary>
internal static class Library
{
    public const string Ext = ".record";
    private static readonly string[] Exts = new[] { Ext, ".ctrec" };
    private static readonly List<RecEntry> All = new();
    private static readonly Dictionary<string, RecEntry> ById = new();
    private static readonly HashSet<string> Bad = new(); // unreadable files, given up once
    private static GameObject _holder;
    public static IList<RecEntry> Entries => All;
    public static RecEntry Get(string id)
        => id != null && ById.TryGetValue(id, out var e) ? e : null;

    public static void Load()
    {
        All.Clear();
        ById.Clear();
        Scan();
        Plugin.Dbg($"{All.Count} saved recording(s) found.");
        Positioning.Sweep();
        BuildMenu.SweepSynced();
    }

    /// <summary>Every recording file in the Recordings folder.</summary>
    private static IEnumerable<string> Files()
    {
        var list = new List<string>();
        try { foreach (var x in Exts) list.AddRange(Directory.GetFiles(Plugin.DataDir, "*" + x)); }
        catch (Exception ex) { Plugin.Warn("Could not list recordings: " + ex.Message); }
        return list;
    }

    /// <summary>
    /// Adds every recording file not yet in the library.
    /// Returns whether anything changed.
    /// </summary>
    private static bool Scan()
    {
        var changed = false;
        var have = new HashSet<string>();
        foreach (var e in All) have.Add(e.Path);
        foreach (var path in Files())
        {
            // Paths already in the library are compared by exact string, as Directory.GetFiles
            // returns them.
            if (have.Contains(path) || Bad.Contains(path)) continue;
            try
            {
                var meta = RecFile.ReadMeta(path);
                if (meta == null)
                {
                    // Files that parse to no metadata go on the Bad list and are not read again
                    // until the game restarts; files that throw are not added there and are
                    // retried on every scan.
                    Bad.Add(path);
                    Plugin.Warn("Not a readable recording (an older version?): "
                                + Path.GetFileName(path));
                    continue;
                }
                // With two files carrying the same id, the one listed first stays and the other is
                // skipped again on every scan; it is never added to Bad.
                if (ById.ContainsKey(meta.Id)) continue; // same id twice: first wins
                Add(meta, path);
                changed = true;
            }
            catch (Exception ex)
            {
                Plugin.Warn("Could not read recording " + path + ": " + ex.Message);
            }
        }
        return changed;
    }

    /// <summary>
    /// Looks at the folder again: new recordings join the menu and the background
    /// preload; deleted files drop out.
    /// </summary>
    public static void Rescan()
    {
        var changed = false;
        // Copied to an array because Drop removes from All during the loop.
        foreach (var e in All.ToArray())
            if (!File.Exists(e.Path)) { Drop(e); changed = true; }
        if (Scan())
        {
            changed = true;
            Plugin.Dbg("New recording file(s) found in the Recordings folder.");
            PreloadAsync();
            GhostScrub.PrebuildFill();
        }
        if (changed) BuildMenu.Refresh();
    }

    /// <summary>
    /// The recording folder moved: each entry follows its file through the map (old path to
    /// new), then the new folder is looked at again.
    /// </summary>
    public static void FolderChanged(Dictionary<string, string> map)
    {
        foreach (var e in All) if (map.TryGetValue(e.Path, out var to)) e.Path = to;
        Rescan();
    }

    /// <summary>Removes one entry everywhere it is known, without touching the file.</summary>
    private static void Drop(RecEntry e)
    {
        Instances.RemoveRec(e.Meta.Id);
        BuildMenu.RemoveFavorite(e);
        Positioning.Remove(e.Meta.Id);
        GhostScrub.DropCached(e.Meta.Id);
        BuildMenu.ForgetSynced(e.Meta.Id);
        All.Remove(e);
        ById.Remove(e.Meta.Id);
        BuildMenu.RemoveFromHammer(e);
        // Drop is run before the file is deleted, so the menu, positions and ghost caches stop
        // pointing at the entry first.
        if (e.Proto != null) UnityEngine.Object.Destroy(e.Proto);
    }

    /// <summary>
    /// One filename per recording: the name with invalid characters replaced by '_',
    /// cut to 40 characters, followed by the first six characters of the id in brackets.
    /// </summary>
    private static string FileName(string name, string id)
    {
        var sb = name.Trim();
        // Replaces each invalid character one at a time, so a name made only of invalid characters
        // becomes underscores, not empty.
        foreach (var c in Path.GetInvalidFileNameChars()) sb = sb.Replace(c, '_');
        if (sb.Length > 40) sb = sb.Substring(0, 40);
        // The first six characters of the id keep two recordings with the same name apart; the id
        // must be at least six characters long, or Substring throws. Example: name "Tower: west",
        // id "a1b2c3d4..." gives "Tower_ west [a1b2c3].record".
        return $"{sb} [{id.Substring(0, 6)}]{Ext}";
    }

    /// <summary>The picture of a recording, per id, in the local cache — not next to the file.</summary>
    private static string IconCache(string id) => Path.Combine(Plugin.LocalDir, "Icons", id + "_v2.png");

    /// <summary>
    /// Redraws the pictures of recordings that have no cached picture yet, a few each
    /// call, within the given number of milliseconds.
    /// </summary>
    private static readonly Queue<string> _redraw = new();
    private static bool _redrawFilled, _redrawChanged;

    public static void RedrawIcons(double ms)
    {
        // The queue is filled only once per session; recordings added later are not queued here
        // and get their picture from Add or Save instead.
        if (!_redrawFilled)
        {
            _redrawFilled = true;
            foreach (var e in All)
                if (!File.Exists(IconCache(e.Meta.Id)))
                {
                    _redraw.Enqueue(e.Meta.Id);
                    try
                    {
                        // Removes the picture cached under the plain id name, so only the _v2 file
                        // remains for this id.
                        var old = Path.Combine(Plugin.LocalDir, "Icons", e.Meta.Id + ".png");
                        if (File.Exists(old)) File.Delete(old);
                    }
                    catch { }
                }
        }

        if (_redraw.Count == 0)
        {
            // The menu refreshes once, after the last picture, not after each one.
            if (_redrawChanged) { _redrawChanged = false; BuildMenu.Refresh(); }
            return;
        }

        var sw = System.Diagnostics.Stopwatch.StartNew();
        // At least one picture is drawn per call even when ms is zero or already used up, so the
        // queue always drains.
        do
        {
            var id = _redraw.Dequeue();
            var e = Get(id);
            if (e != null)
            {
                try
                {
                    var data = Body(e);
                    var png = data != null ? IconRender.Render(data) : null;
                    if (png != null && png.Length > 0)
                    {
                        Directory.CreateDirectory(Path.Combine(Plugin.LocalDir, "Icons"));
                        File.WriteAllBytes(IconCache(id), png);
                        var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                        if (ImageConversion.LoadImage(tex, png))
                        {
                            var sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height),
                                                       new Vector2(0.5f, 0.5f));
                            e.Icon = sprite;
                            var p = e.Proto != null ? e.Proto.GetComponent<Piece>() : null;
                            if (p != null) p.m_icon = sprite;
                            _redrawChanged = true;
                        }
                    }
                }
                catch (Exception ex) { Plugin.Warn("Picture of a recording: " + ex.Message); }
            }
        } while (_redraw.Count > 0 && sw.Elapsed.TotalMilliseconds < ms);
    }

    /// <summary>Distinct category labels, sorted — works from the scanned metadata only.</summary>
    public static List<string> Categories()
    {
        // Categories differing only in case collapse into one label; the spelling of the last
        // entry seen wins.
        var set = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in All) set[e.Meta.Category] = e.Meta.Category;
        return new List<string>(set.Values);
    }

    private static void Add(RecMeta m, string path)
    {
        var e = new RecEntry { Meta = m, Path = path };

        var png = m.Icon;
        try
        {
            // A redrawn picture in the local cache takes the place of the one stored in the file.
            var cache = IconCache(m.Id); // the redrawn picture, not the original
            if (File.Exists(cache)) png = File.ReadAllBytes(cache);
        }
        catch { }

        if (png != null && png.Length > 0)
        {
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (ImageConversion.LoadImage(tex, png))
                e.Icon = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height),
                                       new Vector2(0.5f, 0.5f));
        }

        if (_holder == null)
        {
            _holder = new GameObject("ContentToolsPieces");
            // Pieces under the inactive holder stay inactive in the scene, so the templates never
            // run or show; DontDestroyOnLoad keeps them across scene loads.
            _holder.SetActive(false); // not a placeable piece on its own
            UnityEngine.Object.DontDestroyOnLoad(_holder);
        }

        var go = new GameObject("CT_" + m.Id);
        go.transform.SetParent(_holder.transform, false);
        var piece = go.AddComponent<Piece>();
        piece.m_name = m.Name;
        piece.m_description = m.Description ?? "";
        piece.m_icon = e.Icon;
        // Max is used as the category so the piece is not listed under any of the game's own build
        // tabs.
        piece.m_category = Piece.PieceCategory.Max;
        piece.m_enabled = true;
        piece.m_allowedInDungeons = true;
        // An empty list, not null, so the piece costs nothing to place.
        piece.m_resources = new Piece.Requirement[0];
        var col = go.AddComponent<BoxCollider>(); // small pad the ghost rests on
        col.size = new Vector3(0.4f, 0.02f, 0.4f);
        col.center = new Vector3(0f, 0.01f, 0f);
        go.AddComponent<RecProto>().Id = m.Id;
        e.Proto = go;

        All.Add(e);
        ById[m.Id] = e;
    }

    /// <summary>Reads (once) and caches the recording's full body.</summary>
    public static LoopData Body(RecEntry e)
    {
        // Double-checked: the unlocked read skips the lock once a body exists, and the check
        // inside the lock keeps two threads from reading the same file. PreloadAsync locks the
        // same entry object.
        if (e.Body != null) return e.Body;
        lock (e)
        {
            // Another thread may have filled the body while this one waited for the lock.
            if (e.Body != null) return e.Body;
            try { e.Body = RecFile.ReadBody(e.Path); }
            catch (Exception ex)
            { Plugin.Warn("Could not read recording '" + e.Meta.Name + "': " + ex.Message); }
            // Stays null when reading failed, and a later call tries the file again.
            return e.Body;
        }
    }

    //  Preloading

    /// <summary>
    /// Reads the recordings of up to 100 MB ahead of time, during a loading screen.
    /// Larger ones load on demand.
    /// </summary>
    public static void PreloadSmall()
    {
        if (Plugin.PreloadMb == null || Plugin.PreloadMb.Value <= 0.01f) return;
        var n = 0;
        foreach (var e in new List<RecEntry>(All))
            if (e.Body == null)
            {
                long len = 0;
                try { len = new FileInfo(e.Path).Length; } catch { }
                // The 100 MB limit is fixed here and does not follow PreloadMb, which only
                // switches this pass on or off. A file whose size cannot be read counts as 0 and
                // is read.
                if (len > 100 * 1024 * 1024) continue;
                Body(e);
                n++;
            }
        if (n > 0) Plugin.Dbg("Loading screen: " + n + " small recording(s) read.");
    }

    /// <summary>
    /// Reads the rest in the background on a pool thread. [Body] locks per entry, so a
    /// file is never read twice when the main thread gets there first. Bounded by
    /// PreloadMb (smallest files first) so a large library does not hold everything in memory.
    /// </summary>
    public static void PreloadAsync()
    {
        var mb = Plugin.PreloadMb != null ? Plugin.PreloadMb.Value : 0f;
        if (mb <= 0.01f) return;

        lock (Bad) // only used as a free lock object
        {
            // A second call while a preload runs only sets a flag; the running worker starts one
            // more pass in its finally block, so at most one worker reads at a time and no request
            // is lost.
            if (_preloading) { _preloadAgain = true; return; }
            _preloading = true;
        }

        // The list is copied here on the calling thread, so the worker never walks All while the
        // main thread adds or drops entries.
        var todo = new List<RecEntry>();
        foreach (var e in All) if (e.Body == null) todo.Add(e);
        var budget = (long)(mb * 1024 * 1024);

        ThreadPool.QueueUserWorkItem(_ =>
        {
            try
            {
                var sized = new List<KeyValuePair<long, RecEntry>>();
                foreach (var e in todo)
                {
                    long len = 0;
                    try { len = new FileInfo(e.Path).Length; } catch { }
                    sized.Add(new KeyValuePair<long, RecEntry>(len, e));
                }
                // Smallest files first, so the budget covers as many recordings as possible. A
                // file whose size could not be read counts as 0 bytes and sorts to the front.
                sized.Sort((a, b) => a.Key.CompareTo(b.Key));

                long used = 0; // file sizes read so far
                var done = 0;
                foreach (var kv in sized)
                {
                    // Stops at the first file that would cross the budget; every later file is at
                    // least as large. Example: budget 50 MB, sizes 10, 30, 20 sorted to 10, 20,
                    // 30: 10 and 20 are read, 30 would reach 60 and ends the pass.
                    if (used + kv.Key > budget) break;
                    var e = kv.Value;
                    // Checked before taking the lock to skip the lock on the common already-read
                    // path; the check is repeated inside the lock, because another thread may fill
                    // Body in between.
                    if (e.Body != null) continue;
                    lock (e)
                    {
                        if (e.Body != null) continue; // the main thread got there first
                        try { e.Body = RecFile.ReadBody(e.Path); done++; }
                        catch (Exception) { } // Body() reports it when someone tries that file
                    }
                    used += kv.Key;
                    // A little room between files, so the thread does not monopolise the disk.
                    Thread.Sleep(5);
                }
                if (done > 0) Plugin.Dbg(done + " recording(s) were read ahead in the background.");
            }
            catch (Exception) { }
            finally
            {
                bool again;
                lock (Bad)
                {
                    _preloading = false;
                    again = _preloadAgain;
                    _preloadAgain = false;
                }
                if (again) PreloadAsync(); // a recording arrived meanwhile
            }
        });
    }
    private static bool _preloading, _preloadAgain; // under the Bad lock above

    //  Saving / deleting

    /// <summary>Writes a new recording file and adds it to the library.</summary>
    public static RecEntry Save(string name, string category, string description, LoopData data)
    {
        var meta = new RecMeta
        {
            Id = Guid.NewGuid().ToString("N"),
            Name = name,
            Category = category,
            Description = description ?? "",
            Created = DateTime.UtcNow.Ticks,
            Icon = IconRender.Render(data),
        };
        var path = Path.Combine(Plugin.DataDir, FileName(name, meta.Id));
        Directory.CreateDirectory(Plugin.DataDir);
        // The file is written before the entry is added; if the write throws, nothing reaches the
        // library.
        RecFile.Write(path, meta, data);
        try
        {
            // Also cache the picture locally, where the menu looks first.
            if (meta.Icon != null && meta.Icon.Length > 0)
            {
                Directory.CreateDirectory(Path.Combine(Plugin.LocalDir, "Icons"));
                File.WriteAllBytes(IconCache(meta.Id), meta.Icon);
            }
        }
        catch { }

        Add(meta, path);
        Positioning.Record(meta.Id, name, meta.Created, data);
        var added = ById[meta.Id];
        // The caller's data is kept as the body, so the file is not read back.
        added.Body = data; // already in memory
        BuildMenu.Refresh();
        return added;
    }

    public static void Delete(RecEntry e)
    {
        if (e == null) return;
        Drop(e);
        try { if (File.Exists(e.Path)) File.Delete(e.Path); }
        catch (Exception ex) { Plugin.Warn("Could not delete " + e.Path + ": " + ex.Message); }
        BuildMenu.Refresh();
        Plugin.Toast("Deleted '" + e.Meta.Name + "'");
    }

    /// <summary>
    /// Hangs the recording's first visible template, posed at its first key, under the
    /// ghost, on the ghost layer.
    /// </summary>
    public static void AttachPreview(GameObject ghost, RecProto proto)
    {
        var e = Get(proto.Id);
        if (e == null || ghost == null) return;
        var data = Body(e);
        var seg = data != null ? IconRender.FirstVisible(data) : null;
        if (seg == null) return;

        var rig = TemplateRig.Build(seg.Tpl, true);
        if (rig == null) return;

        var key = seg.Keys[0];
        rig.Apply(key, null, 0f, Vector3.zero, Quaternion.identity);
        rig.Root.transform.SetParent(ghost.transform, false);
        // The first key's pose places the preview relative to the ghost, so it shows where the
        // recording starts.
        rig.Root.transform.localPosition = key.Pos;
        rig.Root.transform.localRotation = key.Rot;

        var ghostLayer = LayerMask.NameToLayer("ghost");
        if (ghostLayer >= 0)
            foreach (var t in rig.Root.GetComponentsInChildren<Transform>(true))
                t.gameObject.layer = ghostLayer;
    }
}

/// <summary>
/// Draws a recording's icon: its first visible piece held still at its start, plus the
/// structure that stands to the end, rendered into a small transparent texture.
/// </summary>
internal static class IconRender
{
    /// <summary>
    /// A layer number reserved for icon rendering; camera and light both cull to it alone.
    /// </summary>
    private const int RenderViz = 31;

    public static LoopSegment FirstVisible(LoopData d)
    {
        foreach (var s in d.Segments)
            if (s.Tpl != null && s.Keys.Count > 0) return s;
        return null;
    }

    public static byte[] Render(LoopData d)
    {
        var seg = FirstVisible(d);
        if (seg == null) return null;

        GameObject camGo = null, lightGo = null;
        RenderTexture rt = null;
        TemplateRig rig = null;
        GameObject structure = null; // its own geometry pool, not a template rig
        try
        {
            rig = TemplateRig.Build(seg.Tpl, false);
            if (rig == null) return null;
            var key = seg.Keys[0];
            // Off at a point nobody is standing, turned so its front faces the camera.
            var pos = new Vector3(0f, 6000f, 0f);
            rig.Apply(key, null, 0f, pos, Quaternion.identity);
            rig.Root.transform.SetPositionAndRotation(pos, Quaternion.Euler(0f, 150f, 0f));
            foreach (var t in rig.Root.GetComponentsInChildren<Transform>(true))
                t.gameObject.layer = RenderViz;
            rig.Root.SetActive(true);

            // Pieces that last to the end form the standing structure.
            var pieces = new List<LoopPiece>();
            foreach (var p in d.Pieces)
                if (p.End < 0f) pieces.Add(p);
            if (pieces.Count > 0)
            {
                structure = LoopPieces.BuildStructure(pieces, pos, Quaternion.identity, true);
                if (structure != null)
                    foreach (var t in structure.GetComponentsInChildren<Transform>(true))
                        t.gameObject.layer = RenderViz;
            }

            camGo = new GameObject("ContentToolsIconCamera");
            var cam = camGo.AddComponent<Camera>();
            cam.enabled = false;
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = new Color(0, 0, 0, 0);
            cam.cullingMask = 1 << RenderViz; // the recording's own layer only — not world pieces
            cam.fieldOfView = 26f;
            cam.nearClipPlane = 0.1f;
            cam.farClipPlane = 30f;
            var subject = pos + Vector3.up * 0.95f;
            var fit = 4.6f; // camera distance for a single model
            if (structure != null)
            {
                // A built thing: pull back far enough to fit its whole bounds.
                var wb = new Bounds(subject, new Vector3(0.8f, 1.9f, 0.8f));
                foreach (var r in structure.GetComponentsInChildren<Renderer>(true))
                    wb.Encapsulate(r.bounds);
                subject = wb.center;
                var ext = Mathf.Max(1f, wb.extents.magnitude);
                // Distance at which a sphere of radius ext fits the vertical field of view, with
                // 5% margin. Example: ext 3, half-angle 13 degrees, sin 0.225: 3 / 0.225 * 1.05 is
                // about 14, above the 4.6 minimum.
                fit = Mathf.Max(4.6f, ext / Mathf.Sin(cam.fieldOfView * 0.5f * Mathf.Deg2Rad) * 1.05f);
                // The far plane is moved out with the camera so the back of a large structure is
                // not clipped.
                cam.farClipPlane = fit + ext * 2f + 30f;
            }

            camGo.transform.position = subject + Vector3.forward * fit + Vector3.up * (fit * 0.02f);
            camGo.transform.LookAt(subject);

            // A light of its own, lighting only the recording's layer.
            lightGo = new GameObject("ContentToolsIconLight");
            var light = lightGo.AddComponent<Light>();
            light.type = LightType.Directional;
            light.cullingMask = 1 << RenderViz;
            light.intensity = 1.1f;
            lightGo.transform.rotation = Quaternion.Euler(30f, 200f, -20f);

            rt = new RenderTexture(128, 128, 24, RenderTextureFormat.ARGB32);
            cam.targetTexture = rt;
            cam.Render();
            // The active render texture is restored after reading, since ReadPixels reads from
            // whichever one is active.
            var old = RenderTexture.active;
            RenderTexture.active = rt;
            var tex = new Texture2D(128, 128, TextureFormat.RGBA32, false);
            tex.ReadPixels(new Rect(0, 0, 128, 128), 0, 0);
            tex.Apply();
            RenderTexture.active = old;
            var png = ImageConversion.EncodeToPNG(tex);
            UnityEngine.Object.Destroy(tex);
            return png;
        }
        catch (Exception ex)
        {
            Plugin.Warn("Could not draw the recording's icon: " + ex.Message);
            return null;
        }
        finally
        {
            // Runs on every exit, including the early null returns, so no temporary rig, camera,
            // light or texture is left behind.
            if (rig != null) rig.Destroy();
            if (structure != null) LoopPieces.DestroyStructure(structure);
            if (camGo != null) UnityEngine.Object.Destroy(camGo);
            if (lightGo != null) UnityEngine.Object.Destroy(lightGo);
            if (rt != null) { rt.Release(); UnityEngine.Object.Destroy(rt); }
        }
    }
}

/// <summary>
/// Steps through a list with the up and down arrow keys, repeating while a key is held.
/// Ignored while a text field has focus.
/// </summary>
internal static class ListNav
{
    private static float _next;
    private static bool _held;

    private static bool Typing()
    {
        var es = UnityEngine.EventSystems.EventSystem.current;
        if (es == null || es.currentSelectedGameObject == null) return false;
        var f = es.currentSelectedGameObject.GetComponent<TMPro.TMP_InputField>();
        return f != null && f.isFocused;
    }

    public static int Step() // -1 up, 1 down, 0 none
    {
        // The held state is reset while typing, so leaving a text field with an arrow still down
        // does not repeat at once.
        if (Typing()) { _held = false; return 0; }
        var dir = 0;
        Plugin.PassInput = true; // let our own key reads through
        try
        {
            bool up = Input.GetKey(KeyCode.UpArrow), down = Input.GetKey(KeyCode.DownArrow);
            if (Input.GetKeyDown(KeyCode.UpArrow)) dir = -1;
            else if (Input.GetKeyDown(KeyCode.DownArrow)) dir = 1;
            else if (up ^ down && _held && Time.unscaledTime >= _next)
                dir = up ? -1 : 1;
            // First press waits 0.4 s before repeating, then repeats every 0.06 s. Unscaled time
            // keeps this working while the game is paused.
            if (dir != 0) { _next = Time.unscaledTime + (_held ? 0.06f : 0.4f); _held = true; }
            if (!up && !down) _held = false;
        }
        finally { Plugin.PassInput = false; }
        return dir;
    }
}
