using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Quariza.ContentTools {
/// <summary>
/// Saves the sounds of a recording's effects as one stereo WAV beside the recording.
/// </summary>
internal static class SoundExport
{
    private const int Rate = 44100;
    private static bool _busy;

    /// <summary>Export the placed recording's effect sounds as one stereo WAV.</summary>
    public static void Run(Placed p)
    {
        if (_busy) { Plugin.Toast("The sounds are still being saved"); return; }
        if (p == null || p.Rec == null) return;
        var data = Library.Body(p.Rec);
        if (data == null) { Plugin.Toast("That recording could not be read"); return; }
        var hits = new List<Hit>();
        foreach (var f in data.Fx) Collect(f.Prefab, f.T, hits);
        foreach (var h in data.Hits)
            foreach (var eff in h.Effects) Collect(eff, h.T, hits);
        if (hits.Count == 0) { Plugin.Toast("This recording has no sounds to export"); return; }
        hits.Sort((a, b) => a.T.CompareTo(b.T));
        _busy = true;
        var host = new GameObject("ContentToolsSoundExport");
        host.AddComponent<Runner>().Begin(p.Rec, data.Duration, hits);
    }

    private sealed class Hit { public float T; public float Vol; public AudioClip Clip; }

    /// <summary>The first clip of every sound on the effect, with its average volume.</summary>
    private static void Collect(string prefab, float t, List<Hit> into)
    {
        var fab = Fx.FindPrefab(prefab);
        if (fab == null) return;
        foreach (var z in fab.GetComponentsInChildren<ZSFX>(true))
        {
            if (z.m_audioClips == null || z.m_audioClips.Length == 0 || z.m_audioClips[0] == null) continue;
            into.Add(new Hit { T = t, Clip = z.m_audioClips[0],
                Vol = Mathf.Clamp((z.m_minVol + z.m_maxVol) * 0.5f, 0f, 1f) });
        }
    }

    /// <summary>
    /// Trim the silence around a clip's raw data, then resample to the export rate and widen
    /// to stereo. A mono clip goes to both channels.
    /// </summary>
    private static float[] ToStereo(float[] raw, int channels)
    {
        int ch = Mathf.Max(1, channels);
        int total = raw.Length / ch;
        int first = 0;
        while (first < total && raw[first * ch] == 0f && (ch < 2 || raw[first * ch + 1] == 0f)) first++;
        int last = total;
        while (last > first && raw[(last - 1) * ch] == 0f && (ch < 2 || raw[(last - 1) * ch + 1] == 0f)) last--;
        int count = last - first;
        if (count <= 0) return new float[0];
        // Caught samples are at the mixer's output rate, and the 8000 floor keeps a zero rate from
        // dividing by zero. Example: 48000 trimmed frames at 48000 Hz become 44100 frames.
        int outRate = Mathf.Max(8000, AudioSettings.outputSampleRate);
        int n = Mathf.Max(1, Mathf.RoundToInt(count * (float)Rate / outRate));
        var stereo = new float[n * 2];
        for (int i = 0; i < n; i++)
        {
            float x = i * (float)outRate / Rate;
            int j = Mathf.Min(count - 1, (int)x);
            int j2 = Mathf.Min(count - 1, j + 1);
            float frac = x - j;
            int s = (first + j) * ch;
            int s2 = (first + j2) * ch;
            float v = Mathf.Lerp(raw[s], raw[s2], frac);
            float w = ch > 1 ? Mathf.Lerp(raw[s + 1], raw[s2 + 1], frac) : v;
            stereo[i * 2] = v;
            stereo[i * 2 + 1] = w;
        }
        return stereo;
    }

    private static string Safe(string s)
    {
        foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
        return s;
    }

    private static void WriteWav(string path, float[] stereo)
    {
        using (var fs = new FileStream(path, FileMode.Create))
        using (var bw = new BinaryWriter(fs))
        {
            // Two bytes per 16-bit sample. The RIFF size below is this plus the 36 header bytes
            // that follow it.
            int data = stereo.Length * 2;
            bw.Write(Encoding.ASCII.GetBytes("RIFF"));
            bw.Write(36 + data);
            bw.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            // PCM, 2 channels, 44100 Hz, byte rate Rate × 4 and block align 4 for two 16-bit
            // channels, all written little-endian by BinaryWriter.
            bw.Write(16);
            bw.Write((short)1);
            bw.Write((short)2);
            bw.Write(Rate);
            bw.Write(Rate * 4);
            bw.Write((short)4);
            bw.Write((short)16);
            bw.Write(Encoding.ASCII.GetBytes("data"));
            bw.Write(data);
            // Overlapping hits can sum past ±1, and the clamp clips them instead of letting the
            // short cast overflow.
            foreach (float v in stereo) bw.Write((short)(Mathf.Clamp(v, -1f, 1f) * 32767f));
        }
    }

    private sealed class Grab : MonoBehaviour
    {
        public readonly List<float> Data = new List<float>();
        public int Channels = 1;
        private readonly object _lock = new object();
        private void OnAudioFilterRead(float[] data, int channels)
        {
            // Called on the audio thread, so Data and Channels are only touched under the lock.
            // Samples are kept interleaved as delivered.
            lock (_lock) { Channels = channels; Data.AddRange(data); }
        }
        public float[] Take(out int channels)
        {
            lock (_lock) { channels = Channels; return Data.ToArray(); }
        }
        /// <summary>Loudest raw sample taken so far; 0 means nothing got through.</summary>
        public float Peak()
        {
            float p = 0f;
            lock (_lock) { foreach (var v in Data) { float a = Mathf.Abs(v); if (a > p) p = a; } }
            return p;
        }
    }

    /// <summary>
    /// Plays each distinct clip on its own source with a grab attached and catches the samples
    /// the audio thread passes through. The first pass plays far below the world so nothing is
    /// heard; when it catches nothing, a second pass plays the clips out loud. The caught clips
    /// are then mixed at their hit times into one file.
    /// </summary>
    private sealed class Runner : MonoBehaviour
    {
        private RecEntry _rec;
        private float _duration;
        private List<Hit> _hits;

        public void Begin(RecEntry rec, float duration, List<Hit> hits)
        {
            _rec = rec; _duration = duration; _hits = hits;
            StartCoroutine(Work());
        }

        private IEnumerator Work()
        {
            var clips = new List<AudioClip>();
            foreach (var h in _hits) if (!clips.Contains(h.Clip)) clips.Add(h.Clip);
            var stereo = new Dictionary<AudioClip, float[]>();
            bool audible = false;
            Plugin.Toast("Saving the sounds: this takes a few seconds");
            // The loop ends after the first pass that caught anything, so the out-loud pass runs
            // only when the silent one gave no samples at all.
            for (int pass = 0; pass < 2 && stereo.Count == 0; pass++)
            {
                audible = pass == 1;
                var grabs = new List<Grab>();
                var sources = new List<AudioSource>();
                float longest = 0f;
                foreach (AudioClip clip in clips)
                {
                    var obj = new GameObject("ContentToolsSoundGrab");
                    obj.transform.SetParent(transform, false);
                    var grab = obj.AddComponent<Grab>();
                    var src = obj.AddComponent<AudioSource>();
                    src.playOnAwake = false;
                    src.loop = false;
                    src.clip = clip;
                    src.volume = 1f;
                    src.pitch = 1f;
                    if (audible)
                    {
                        src.spatialBlend = 0f;
                    }
                    else
                    {
                        src.spatialBlend = 1f;
                        src.rolloffMode = AudioRolloffMode.Linear;
                        src.minDistance = 0.1f;
                        src.maxDistance = 1f;
                        // Far below the world with a one-metre linear rolloff, so the clip is not
                        // heard at the listener.
                        obj.transform.position = new Vector3(0f, -30000f, 0f);
                    }
                    grabs.Add(grab); sources.Add(src);
                    longest = Mathf.Max(longest, clip.length);
                }
                foreach (var s in sources) s.Play();
                float start = Time.realtimeSinceStartup;
                while (Time.realtimeSinceStartup - start < longest + 0.3f) yield return null;
                float mx = 0f;
                foreach (var g in grabs) mx = Mathf.Max(mx, g.Peak());
                // One sample above the threshold in any grab keeps the whole pass. A clip whose
                // grab stayed silent gets an empty array from ToStereo and adds nothing to the
                // mix.
                if (mx > 0.00001f)
                    for (int i = 0; i < clips.Count; i++)
                    {
                        int ch;
                        // grabs and clips were filled in the same order, so index i pairs each
                        // grab with its own clip.
                        var raw = grabs[i].Take(out ch);
                        stereo[clips[i]] = ToStereo(raw, ch);
                    }
                foreach (var s in sources) { if (s != null) s.Stop(); }
                foreach (var g in grabs) { if (g != null) Destroy(g.gameObject); }
            }
            Finish(stereo, audible);
            _busy = false;
            Destroy(gameObject);
        }

        private void Finish(Dictionary<AudioClip, float[]> stereo, bool audible)
        {
            if (stereo.Count == 0)
            {
                Plugin.Warn("Sound export: the game gave no sound data (the sounds could not be caught).");
                Plugin.Toast("The sounds could not be caught (see the log)");
                return;
            }
            try
            {
                string dir = Path.Combine(Plugin.DataDir, Path.GetFileNameWithoutExtension(_rec.Path ?? _rec.Meta.Name));
                Directory.CreateDirectory(dir);
                int frames = Mathf.Max(1, Mathf.CeilToInt(_duration * Rate));
                var mix = new float[frames * 2];
                foreach (var h in _hits)
                {
                    float[] src;
                    if (!stereo.TryGetValue(h.Clip, out src) || src == null) continue;
                    // start counts stereo frames of two floats each. Example: a hit at 1.5 s
                    // starts at frame 66150, float 132300. Sound running past the recording's
                    // duration is cut off.
                    int start = Mathf.Max(0, Mathf.RoundToInt(h.T * Rate));
                    for (int i = 0; i < src.Length && start * 2 + i < mix.Length; i++)
                        mix[start * 2 + i] += src[i] * h.Vol;
                }
                string path = Path.Combine(dir, Safe(_rec.Meta.Name) + " (sounds).wav");
                WriteWav(path, mix);
                Plugin.Toast("Sounds saved: Recordings/" + Path.GetFileName(dir) + "/" + Path.GetFileName(path));
                if (audible)
                    Plugin.Dbg("Sound export: the sounds had to be caught out loud this time.");
            }
            catch (Exception e) { Plugin.Warn("Sound export failed: " + e.Message); Plugin.Toast("The sounds could not be saved (see the log)"); }
        }
    }
}

/// <summary>
/// A point on the speed curve: where time is up to (T) and the speed it stops at (V).
/// InDx/OutDx are the handle lengths along the clock axis and InDy/OutDy the heights the
/// handles rest at; the curve leaves at the out handle and arrives at the in handle. D is the
/// HOLD: time freezes at this point for D seconds before the curve continues.
///
/// The handle heights are relative to this point's own V.
/// </summary>
internal sealed class RampPoint
{
    public float T, V;
    public float InDx, InDy;
    public float OutDx, OutDy;
    public float D;
    public RampPoint Clone() { return (RampPoint)MemberwiseClone(); }
}

internal sealed class SpeedRamp
{
    internal const float MaxSpeed = 10f;
    internal const float MaxDelay = 60f;

    public readonly List<RampPoint> P = new List<RampPoint>();
    public bool Any { get { return P.Count > 0; } }

    public SpeedRamp Clone()
    {
        var r = new SpeedRamp();
        foreach (var p in P) r.P.Add(p.Clone());
        return r;
    }

    public void Sort() { P.Sort((a, b) => a.T.CompareTo(b.T)); }

    /// <summary>Total hold time strictly before clock u (skipping index skip; -1 counts all).</summary>
    public float Before(float u, int skip = -1)
    {
        float h = 0f;
        for (int i = 0; i < P.Count; i++)
            if (i != skip && P[i].D > 0f && P[i].T < u - 0.000001f) h += P[i].D;
        return h;
    }

    /// <summary>Sum of all holds.</summary>
    public float TotalHold
    {
        get { float h = 0f; foreach (var p in P) h += p.D; return h; }
    }

    /// <summary>Clock time once the last speed point has been held out.</summary>
    public float LastClock { get { return P.Count > 0 ? P[P.Count - 1].T + TotalHold : 0f; } }

    /// <summary>
    /// Where the recording is playing at clock time t: returns the curve time to look up, and
    /// sets held when t falls inside a point's hold. Holds before t push the result back; at
    /// t itself a hold counts as held.
    /// </summary>
    public float CurveTime(float t, out bool held, int skip = -1)
    {
        held = false;
        float acc = 0f;
        for (int i = 0; i < P.Count; i++)
        {
            if (i == skip || P[i].D <= 0f) continue;
            float h0 = P[i].T + acc;
            if (t < h0) break;
            // Holds are walked in T order because each hold's clock start is pushed back by every
            // earlier hold. Example: one point at T=2 with D=3 maps clock 1 to 1, clock 2 up to 5
            // to 2 and held, and clock 6 to 3.
            if (t < h0 + P[i].D) { held = true; return P[i].T; }
            acc += P[i].D;
        }
        return t - acc;
    }

    /// <summary>Speed right now: the recording's own speed when there are no points.</summary>
    public float Speed(float t)
    {
        if (P.Count == 0) return 1f;
        bool held;
        float ct = CurveTime(t, out held);
        return held ? 0f : At(ct);
    }

    private static float Bez(float a, float b, float c, float d, float u)
    {
        float q = 1f - u;
        return q * q * q * a + 3f * q * q * u * b + 3f * q * u * u * c + u * u * u * d;
    }

    /// <summary>
    /// The control polygon of one span: the knots and their handles, from the span's own point
    /// out through the next one's. Handle lengths are clamped to the span width (two of them
    /// together as well) so the curve can't fold back over itself.
    /// </summary>
    public void Piece(int i, out float x0, out float y0, out float x1, out float y1,
        out float x2, out float y2, out float x3, out float y3)
    {
        var p0 = P[i];
        var p1 = P[i + 1];
        float span = Mathf.Max(0.0001f, p1.T - p0.T);
        float dx0 = Mathf.Clamp(p0.OutDx, 0f, span);
        // InDx is stored as zero or negative, so it is negated to get a length.
        float dx1 = Mathf.Clamp(-p1.InDx, 0f, span);
        // Both handles shrink by the same factor so their x positions never cross. With x1 ≤ x2
        // inside the span the clock only rises along the span, which the search in At relies on.
        // Example: span 1 with handles 0.8 and 0.6 gives 0.571 and 0.429.
        if (dx0 + dx1 > span) { float f = span / (dx0 + dx1); dx0 *= f; dx1 *= f; }
        x0 = p0.T; y0 = p0.V;
        x1 = p0.T + dx0; y1 = p0.V + p0.OutDy;
        x2 = p1.T - dx1; y2 = p1.V + p1.InDy;
        x3 = p1.T; y3 = p1.V;
    }

    /// <summary>Speed at clock time t: the curve is the unique clock value of the bezier.</summary>
    public float At(float t)
    {
        int n = P.Count;
        if (n == 0) return 1f;
        if (t <= P[0].T) return P[0].V;
        if (t >= P[n - 1].T) return P[n - 1].V;
        int i = 0;
        while (i + 1 < n - 1 && P[i + 1].T <= t) i++;
        // A span of zero width acts as a step, and the next point's speed wins.
        if (P[i + 1].T - P[i].T <= 0.00001f) return P[i + 1].V;
        float x0, y0, x1, y1, x2, y2, x3, y3; Piece(i, out x0, out y0, out x1, out y1, out x2, out y2, out x3, out y3);
        // clock is strictly increasing along these bezier spans
        float lo = 0f, hi = 1f;
        // Bisection on the clock bezier: 22 halvings narrow u to about 2^-22 of the span.
        for (int k = 0; k < 22; k++)
        {
            float m = (lo + hi) * 0.5f;
            if (Bez(x0, x1, x2, x3, m) < t) lo = m; else hi = m;
        }
        return Bez(y0, y1, y2, y3, (lo + hi) * 0.5f);
    }

    /// <summary>
    /// Add a point at curve clock time t, at the speed the curve has there. Its handles get the
    /// given length, shortened to 0.45 of the distance to the nearest neighbouring point.
    /// </summary>
    public RampPoint AddAt(float t, float handle)
    {
        float v = At(t);
        var np = new RampPoint { T = Mathf.Max(0f, t), V = Mathf.Clamp(v, -MaxSpeed, MaxSpeed) };
        Sort();
        float mindist = handle;
        foreach (var p in P)
        {
            // Points at the same T are ignored. Example: handle 1 with a neighbour 0.5 away gives
            // 0.45 × 0.5 = 0.225, and the floor below is 0.02.
            if (p.T < np.T) mindist = Mathf.Min(mindist, (np.T - p.T) * 0.45f);
            else if (p.T > np.T) mindist = Mathf.Min(mindist, (p.T - np.T) * 0.45f);
        }
        mindist = Mathf.Max(0.02f, mindist);
        np.InDx = -mindist;
        np.OutDx = mindist;
        P.Add(np);
        Sort();
        return np;
    }

    public bool SameAs(SpeedRamp o)
    {
        // A null ramp equals an empty one, and every field is compared within 0.0001.
        if (o == null) return P.Count == 0;
        if (o.P.Count != P.Count) return false;
        for (int i = 0; i < P.Count; i++)
        {
            var a = P[i];
            var b = o.P[i];
            if (Mathf.Abs(a.T - b.T) > 0.0001f || Mathf.Abs(a.V - b.V) > 0.0001f ||
                Mathf.Abs(a.InDx - b.InDx) > 0.0001f || Mathf.Abs(a.InDy - b.InDy) > 0.0001f ||
                Mathf.Abs(a.OutDx - b.OutDx) > 0.0001f || Mathf.Abs(a.OutDy - b.OutDy) > 0.0001f ||
                Mathf.Abs(a.D - b.D) > 0.0001f) return false;
        }
        return true;
    }

    /// <summary>
    /// "R" with the invariant culture round-trips each float in any locale, so Parse reads back the
    /// same value.
    /// </summary>
    private static string F(float v) { return v.ToString("R", CultureInfo.InvariantCulture); }

    /// <summary>time:speed:inDx:inDy:outDx:outDy[:hold] per point, space separated.</summary>
    public string ToText()
    {
        if (P.Count == 0) return "none";
        var sb = new StringBuilder();
        foreach (var p in P)
        {
            if (sb.Length > 0) sb.Append(' ');
            sb.Append(F(p.T)).Append(':').Append(F(p.V)).Append(':').Append(F(p.InDx)).Append(':')
                .Append(F(p.InDy)).Append(':').Append(F(p.OutDx)).Append(':').Append(F(p.OutDy));
            if (p.D > 0f) sb.Append(':').Append(F(p.D));
        }
        return sb.ToString();
    }

    public static SpeedRamp Parse(string s)
    {
        var r = new SpeedRamp();
        if (string.IsNullOrWhiteSpace(s) || s.Trim().Equals("none", StringComparison.OrdinalIgnoreCase)) return r;
        foreach (var part in s.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var f = part.Split(':');
            // A point is dropped when it has fewer than six fields or any of the six fails to
            // parse. An unreadable or missing hold becomes zero, which is why ToText can leave
            // zero holds out. Fields past the seventh are ignored.
            if (f.Length < 6) continue;
            float[] v = new float[6];
            bool ok = true;
            for (int i = 0; i < 6; i++) ok &= float.TryParse(f[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v[i]);
            float hold = 0f;
            if (f.Length > 6 && float.TryParse(f[6], NumberStyles.Float, CultureInfo.InvariantCulture, out hold))
                hold = Mathf.Clamp(hold, 0f, MaxDelay);
            else hold = 0f;
            if (!ok) continue;
            // Parsed points are kept in range: T ≥ 0, speed within ±MaxSpeed, InDx ≤ 0, OutDx ≥ 0,
            // hold 0..MaxDelay.
            r.P.Add(new RampPoint { T = Mathf.Max(0f, v[0]), V = Mathf.Clamp(v[1], -MaxSpeed, MaxSpeed),
                InDx = Mathf.Min(0f, v[2]), InDy = v[3], OutDx = Mathf.Max(0f, v[4]), OutDy = v[5],
                D = hold });
        }
        r.Sort();
        return r;
    }
}
}
