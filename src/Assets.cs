using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Quariza.ContentTools;

// Maps recordings to the items on this server. Recordings store names, never entry numbers or object references.
internal static class Assets
{
    /// <summary>
    /// Separates the fields of a description string; a control character cannot appear in asset
    /// names, so Split never cuts inside a name.
    /// </summary>
    internal const char Sep = '\u001F';

    // Unity's " (Instance)" suffix is runtime noise, never part of an item's identity.
    public static string Clean(string name)
    {
        if (name == null)
        {
            return "";
        }
        // 11 is the length of " (Instance)", so "Wood (Instance)" becomes "Wood".
        return name.EndsWith(" (Instance)") ? name.Substring(0, name.Length - 11) : name;
    }

    // Built once and rebuilt on a miss when the last build is older than five seconds.
    // FindObjectsOfTypeAll is a native call that hitches when many assets are loaded.
    private static Dictionary<string, List<Mesh>> _meshes;

    // Material name -> the last live material seen with that name.
    private static Dictionary<string, Material> _mats;

    // Material name -> every live material with that name, unsuffixed bases first.
    private static Dictionary<string, List<Material>> _matsByName;

    // Texture name -> texture.
    private static Dictionary<string, Texture> _tex;

    /// <summary>
    /// Starts far in the past so the first miss after startup may rebuild at once.
    /// </summary>
    private static float _built = -100f;

    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    // Missing items are reported once per distinct name, so the log does not fill with identical warnings.
    private static readonly HashSet<string> Missed = new HashSet<string>();

    private static void Build()
    {
        // Stamped before scanning, so a miss during this build does not trigger another rebuild
        // within five seconds.
        _built = Time.realtimeSinceStartup;
        _meshes = new Dictionary<string, List<Mesh>>();
        _mats = new Dictionary<string, Material>();
        _matsByName = new Dictionary<string, List<Material>>();
        _tex = new Dictionary<string, Texture>();
        foreach (Texture t in Resources.FindObjectsOfTypeAll<Texture>())
        {
            if (t == null || string.IsNullOrEmpty(t.name))
            {
                continue;
            }
            Texture old;
            // Prefer a Texture2D over another texture of the same name.
            if (!_tex.TryGetValue(t.name, out old) || !(old is Texture2D) && t is Texture2D)
            {
                _tex[t.name] = t;
            }
        }
        foreach (Mesh m in Resources.FindObjectsOfTypeAll<Mesh>())
        {
            // Clones are runtime copies of a base mesh and would only add duplicates of it.
            if (m == null || m.name.EndsWith("(Clone)"))
            {
                continue;
            }
            List<Mesh> list;
            if (!_meshes.TryGetValue(m.name, out list))
            {
                _meshes[m.name] = list = new List<Mesh>();
            }
            list.Add(m);
        }
        foreach (Material m in Resources.FindObjectsOfTypeAll<Material>())
        {
            if (m == null)
            {
                continue;
            }
            string key = Clean(m.name);
            List<Material> list;
            if (!_matsByName.TryGetValue(key, out list))
            {
                _matsByName[key] = list = new List<Material>();
            }
            // The unsuffixed base goes first; " (Instance)" copies follow it.
            if (m.name.EndsWith(" (Instance)"))
            {
                list.Add(m);
            }
            else
            {
                list.Insert(0, m);
            }
            // The last material scanned wins, so this entry may be an instance rather than the
            // base.
            _mats[key] = m;
        }
    }

    // Runtime instances carry (Clone) suffixes, including nested ones ("Chandelier_Wall_2(Clone)(Clone)").
    internal static string CloneFree(string name)
    {
        while (name != null && name.EndsWith("(Clone)"))
        {
            // 7 is the length of "(Clone)"; the loop strips every repeated suffix.
            name = name.Substring(0, name.Length - 7);
        }
        return name;
    }

    // "name<Sep>cx,cy,cz,sx,sy,sz", bounds rounded to millimetres. The name alone is not an identity,
    // since several loaded meshes may share it.
    public static string DescribeMesh(Mesh m)
    {
        Bounds b = m.bounds;
        return CloneFree(m.name) + Sep +
            b.center.x.ToString("F3", Inv) + "," + b.center.y.ToString("F3", Inv) + "," + b.center.z.ToString("F3", Inv) + "," +
            b.size.x.ToString("F3", Inv) + "," + b.size.y.ToString("F3", Inv) + "," + b.size.z.ToString("F3", Inv);
    }

    // "name<Sep>shader<Sep>maintexture". Name alone is not an identity: several materials may share it.
    public static string DescribeMaterial(Material m)
    {
        string tex = "";
        try
        {
            // Reading mainTexture on a shader without _MainTex can throw, so the property is
            // checked and errors are swallowed.
            if (m.HasProperty("_MainTex") && m.mainTexture != null)
            {
                tex = m.mainTexture.name;
            }
        }
        catch
        {
        }
        return Clean(m.name) + Sep + (m.shader != null ? m.shader.name : "") + Sep + tex;
    }

    // Which texture properties the instance sets to something other than its base material does.
    public static void TextureOverrides(Material m, string desc, out string[] props, out string[] names)
    {
        List<string> p = new List<string>();
        List<string> n = new List<string>();
        try
        {
            // An empty result on any failure means every texture of the instance is treated as its
            // own.
            Material basem = FindMaterial(desc);
            foreach (string pn in m.GetTexturePropertyNames())
            {
                Texture t = m.GetTexture(pn);
                if (t == null || string.IsNullOrEmpty(t.name))
                {
                    continue;
                }
                Texture bt = basem != null && basem.HasProperty(pn) ? basem.GetTexture(pn) : null;
                if (bt != null && bt.name == t.name)
                {
                    continue;
                }
                p.Add(pn);
                n.Add(t.name);
            }
        }
        catch
        {
        }
        props = p.ToArray();
        names = n.ToArray();
    }

    // A texture that is not loaded on this client is left out with a warning rather than blanking the part.
    public static Texture FindTexture(string name)
    {
        for (int pass = 0; pass < 2; pass++)
        {
            // Pass 0 uses the cached maps; pass 1 rebuilds only if the last build is over five
            // seconds old, so repeated misses cost one scan at most per five seconds.
            if (_tex == null || (pass == 1 && Time.realtimeSinceStartup - _built > 5f))
            {
                Build();
            }
            Texture t;
            if (_tex.TryGetValue(name, out t) && t != null)
            {
                return t;
            }
        }
        if (Missed.Add("tex:" + name))
        {
            Plugin.Warn("Recording: no texture '" + name + "' is loaded; it is left out.");
        }
        return null;
    }

    /// <summary>
    /// Returns null unless exactly six invariant-culture floats are present, so an old or malformed
    /// bounds field falls back to matching by vertex count alone.
    /// </summary>
    private static float[] ParseBounds(string s)
    {
        string[] parts = s.Split(',');
        float[] b = new float[6];
        if (parts.Length != 6)
        {
            return null;
        }
        for (int i = 0; i < 6; i++)
        {
            if (!float.TryParse(parts[i], System.Globalization.NumberStyles.Float, Inv, out b[i]))
            {
                return null;
            }
        }
        return b;
    }

    /// <summary>
    /// Only meshes with the exact vertex count qualify; among them the smallest summed bounds
    /// difference wins, or the first when no bounds were recorded.
    /// </summary>
    public static Mesh FindMesh(string spec, int verts)
    {
        string[] f = spec.Split(Sep);
        string name = CloneFree(f[0]);
        float[] wanted = f.Length > 1 ? ParseBounds(f[1]) : null;
        for (int pass = 0; pass < 2; pass++)
        {
            if (_meshes == null || (pass == 1 && Time.realtimeSinceStartup - _built > 5f))
            {
                Build();
            }
            List<Mesh> cands;
            if (_meshes.TryGetValue(name, out cands))
            {
                Mesh best = null;
                float bestDiff = float.MaxValue;
                foreach (Mesh m in cands)
                {
                    if (m == null || m.vertexCount != verts)
                    {
                        continue;
                    }
                    float diff = 0f;
                    if (wanted != null)
                    {
                        Bounds b = m.bounds;
                        // Sum of absolute differences over centre and size, e.g. centres off by
                        // 0.01 on two axes gives 0.02, under the 0.05 limit.
                        diff = Mathf.Abs(b.center.x - wanted[0]) + Mathf.Abs(b.center.y - wanted[1]) + Mathf.Abs(b.center.z - wanted[2])
                            + Mathf.Abs(b.size.x - wanted[3]) + Mathf.Abs(b.size.y - wanted[4]) + Mathf.Abs(b.size.z - wanted[5]);
                    }
                    if (diff < bestDiff)
                    {
                        bestDiff = diff;
                        best = m;
                    }
                }
                // 5 cm over all six components, to survive the rounding in DescribeMesh.
                if (best != null && bestDiff < 0.05f)
                {
                    return best;
                }
                // On pass 0 a poor match is held back so a rebuild gets a chance to find a closer
                // mesh.
                if (best != null && pass == 1)
                {
                    // A mismatch that survives the refresh still has the right vertex count, so the part is shown.
                    return best;
                }
            }
        }
        if (Missed.Add("mesh:" + name))
        {
            Plugin.Warn("Recording: no matching mesh '" + name + "' (" + verts + " vertices) is loaded; that part is left out.");
        }
        return null;
    }

    // Name, shader and main texture must all match; several materials may share a name with different shaders.
    public static Material FindMaterial(string spec)
    {
        // Missing fields count as empty: no shader means any shader, no texture means only
        // materials without a main texture match exactly.
        string[] f = spec.Split(Sep);
        string name = f[0];
        string shader = f.Length > 1 ? f[1] : "";
        string tex = f.Length > 2 ? f[2] : "";
        for (int pass = 0; pass < 2; pass++)
        {
            if (_mats == null || (pass == 1 && Time.realtimeSinceStartup - _built > 5f))
            {
                Build();
            }
            List<Material> cands;
            if (_matsByName.TryGetValue(name, out cands))
            {
                // Without an exact match, the first live material of that name is used after the refresh.
                Material basem = null;
                foreach (Material m in cands)
                {
                    if (m == null)
                    {
                        continue;
                    }
                    // Candidates are ordered base first, so the fallback prefers the unsuffixed
                    // material.
                    if (basem == null)
                    {
                        basem = m;
                    }
                    bool sameShader = shader.Length == 0 || (m.shader != null && m.shader.name == shader);
                    string mainTex = "";
                    try
                    {
                        if (m.HasProperty("_MainTex") && m.mainTexture != null)
                        {
                            mainTex = m.mainTexture.name;
                        }
                    }
                    catch
                    {
                    }
                    if (sameShader && mainTex == tex)
                    {
                        return m;
                    }
                }
                if (pass == 1 && basem != null)
                {
                    return basem;
                }
            }
        }
        if (Missed.Add("mat:" + name))
        {
            Plugin.Warn("Recording: no material '" + name + "' is loaded; that part is left out.");
        }
        return null;
    }
}
