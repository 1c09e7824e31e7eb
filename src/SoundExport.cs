using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using HarmonyLib;
using UnityEngine;

// Saves the sounds of a recorded replay as a stereo WAV. Each recorded
// effect's prefab is searched for its ZSFX clips. Every clip is played once
// through a throwaway source with a grab script hung under it, and
// OnAudioFilterRead copies whatever the source outputs. The first pass plays
// the sources spatially, far underground. When that catches nothing, a second
// pass plays them flat. The caught clips are mixed onto a timeline as long as
// the recording, each at its time, and saved next to the recording.
namespace Quariza.ContentTools
{
    internal static class SoundExport
    {
        private const int Rate = 44100;
        private static bool _busy;

        public static void Run(Placed p)
        {
            // One export at a time: _busy stays set until the runner's coroutine ends, so a second
            // request only gets a toast.
            if (_busy) { Plugin.Toast("The sounds are still being saved"); return; }
            if (p == null || p.Rec == null) return;
            LoopData body = Library.Body(p.Rec);
            if (body == null) { Plugin.Toast("That recording could not be read"); return; }
            var hits = new List<Hit>();
            // Both free effects and hit effects feed the same list. A hit with three effect
            // prefabs adds the sounds of all three at its time.
            foreach (LoopFx f in body.Fx) Collect(f.Prefab, f.T, hits);
            foreach (LoopHit h in body.Hits) foreach (string pf in h.Effects) Collect(pf, h.T, hits);
            if (hits.Count == 0) { Plugin.Toast("This recording has no sounds to export"); return; }
            // Sorted by time so the hits are mixed in recording order. The mix is additive, so the
            // order does not change the samples.
            hits.Sort((a, b) => a.T.CompareTo(b.T));
            _busy = true;
            var go = new GameObject("ContentToolsSoundExport");
            go.AddComponent<Runner>().Begin(p.Rec, body.Duration, hits);
        }

        // Every ZSFX under the prefab is a candidate for a recorded sound. The
        // recording has only the effect's prefab name, never the pitch and
        // volume that the played sound chose, so all of a prefab's sounds are
        // collected, one hit each.
        private static void Collect(string prefab, float t, List<Hit> into)
        {
            GameObject go = Fx.FindPrefab(prefab);
            if (go == null) return;
            foreach (ZSFX z in go.GetComponentsInChildren<ZSFX>(true))
            {
                // Only the first clip of each ZSFX is used. A ZSFX with no clip, or a null first
                // clip, adds nothing.
                if (z.m_audioClips == null || z.m_audioClips.Length == 0 || z.m_audioClips[0] == null) continue;
                // The volume is the middle of the ZSFX range, kept within 0..1. For example, min
                // 0.6 and max 1.2 give 0.9.
                into.Add(new Hit { T = t, Clip = z.m_audioClips[0], Vol = Mathf.Clamp((z.m_minVol + z.m_maxVol) * 0.5f, 0f, 1f) });
            }
        }

        private sealed class Hit
        {
            public float T;
            public AudioClip Clip;
            public float Vol;
        }

        // Collects what is played through it, and gives its peak for the pass test.
        private sealed class Grab : MonoBehaviour
        {
            public readonly List<float> Data = new List<float>();
            public int Channels = 1;
            private readonly object _lock = new object();

            /// <summary>
            /// Runs on the audio thread, so every access to Data goes through _lock. The channel
            /// count is the one of the last block seen.
            /// </summary>
            private void OnAudioFilterRead(float[] data, int channels)
            {
                lock (_lock) { Channels = channels; Data.AddRange(data); }
            }

            public float[] Take(out int channels)
            {
                lock (_lock) { channels = Channels; return Data.ToArray(); }
            }

            public float Peak()
            {
                float pk = 0f;
                lock (_lock)
                    foreach (float v in Data)
                    {
                        float a = Mathf.Abs(v);
                        if (a > pk) pk = a;
                    }
                return pk;
            }
        }

        private sealed class Runner : MonoBehaviour
        {
            private RecEntry _rec;
            private float _duration;
            private List<Hit> _hits;

            public void Begin(RecEntry rec, float duration, List<Hit> hits)
            {
                _rec = rec;
                _duration = duration;
                _hits = hits;
                StartCoroutine(Work());
            }

            /// <summary>
            /// The whole export is one coroutine. It has to yield frames while the sources play,
            /// because the audio is only caught in real time.
            /// </summary>
            private IEnumerator Work()
            {
                var clips = new List<AudioClip>();
                // Each distinct clip is played only once, however many hits use it. All hits that
                // share a clip share its caught samples.
                foreach (Hit h in _hits) if (!clips.Contains(h.Clip)) clips.Add(h.Clip);
                var stereo = new Dictionary<AudioClip, float[]>();
                bool audible = false;
                Plugin.Toast("Saving the sounds: this takes a few seconds");
                // First pass: spatial sources far away. Second pass, only when the
                // first caught nothing: flat sources.
                for (int pass = 0; pass < 2 && stereo.Count == 0; pass++)
                {
                    audible = pass == 1;
                    var grabs = new List<Grab>();
                    var sources = new List<AudioSource>();
                    float longest = 0f;
                    foreach (AudioClip clip in clips)
                    {
                        var go = new GameObject("ContentToolsSoundGrab");
                        go.transform.SetParent(transform, false);
                        var grab = go.AddComponent<Grab>();
                        AudioSource s = go.AddComponent<AudioSource>();
                        s.playOnAwake = false;
                        s.loop = false;
                        s.clip = clip;
                        s.volume = 1f;
                        s.pitch = 1f;
                        if (audible)
                        {
                            s.spatialBlend = 0f; // flat out loud, never scaled down by distance
                        }
                        else
                        {
                            s.spatialBlend = 1f; // the game's spatial shape (left/right, distance falloff)
                            s.rolloffMode = AudioRolloffMode.Linear;
                            s.minDistance = 0.1f;
                            s.maxDistance = 1f; // earshot: fully loud close, silent elsewhere
                            // The sources sit far below the world with a 1 unit earshot. They stay
                            // under the listener's hearing while the filter still sees the data.
                            go.transform.position = new Vector3(0f, -30000f, 0f);
                        }
                        grabs.Add(grab);
                        sources.Add(s);
                        longest = Mathf.Max(longest, clip.length);
                    }
                    foreach (AudioSource s in sources) s.Play();
                    float start = Time.realtimeSinceStartup;
                    while (Time.realtimeSinceStartup - start < longest + 0.3f) yield return null;
                    float peak = 0f;
                    foreach (Grab gb in grabs) peak = Mathf.Max(peak, gb.Peak());
                    // A peak at about zero means the mixer gave silence. That pass is then treated
                    // as a failure, and nothing is stored.
                    if (peak > 0.00001f) // the mixer passed data through: the grab worked
                        for (int i = 0; i < clips.Count; i++)
                            stereo[clips[i]] = ToStereo(grabs[i].Take(out int ch), ch);
                    foreach (AudioSource s in sources) if (s != null) s.Stop();
                    foreach (Grab gb in grabs) if (gb != null) UnityEngine.Object.Destroy(gb.gameObject);
                }
                Finish(stereo, audible);
                // Cleared only after Finish, so the next Run waits until the file is written or
                // the export has failed.
                _busy = false;
                UnityEngine.Object.Destroy(gameObject);
            }

            private void Finish(Dictionary<AudioClip, float[]> stereo, bool audible)
            {
                if (stereo.Count == 0) { Plugin.Warn("Sound export: the game gave no sound data (the sounds could not be caught)."); Plugin.Toast("The sounds could not be caught (see the log)"); return; }
                try
                {
                    string folder = Path.Combine(Plugin.DataDir, Path.GetFileNameWithoutExtension(_rec.Path ?? _rec.Meta.Name));
                    Directory.CreateDirectory(folder);
                    // The timeline covers the whole recording at 44100 Hz, with at least one
                    // frame. For example, 2.5 s gives 110250 frames, or 220500 interleaved floats.
                    int outFrames = Mathf.Max(1, Mathf.CeilToInt(_duration * Rate));
                    var mix = new float[outFrames * 2];
                    foreach (Hit h in _hits)
                    {
                        if (!stereo.TryGetValue(h.Clip, out float[] st) || st == null) continue;
                        // The offset counts interleaved floats, two per frame. A hit at 1.0 s
                        // starts at float 88200. Negative times are clamped to the start.
                        int off = Mathf.Max(0, Mathf.RoundToInt(h.T * Rate)) * 2;
                        // Sounds that run past the end of the recording are cut off. Overlaps are
                        // summed, and only WriteWav clamps them.
                        for (int i = 0; i < st.Length && off + i < mix.Length; i++) mix[off + i] += st[i] * h.Vol;
                    }
                    string file = Safe(_rec.Meta.Name) + " (sounds).wav";
                    WriteWav(Path.Combine(folder, file), mix);
                    Plugin.Toast("Sounds saved: Recordings/" + Path.GetFileName(folder) + "/" + file);
                    if (audible) Plugin.Dbg("Sound export: the sounds had to be caught out loud this time.");
                }
                catch (Exception e) { Plugin.Warn("Sound export failed: " + e.Message); Plugin.Toast("The sounds could not be saved (see the log)"); }
            }
        }

        // Linear resample to the project rate and make sure it is stereo. The
        // silent (zero) frames at the front and back are cut off, which lines
        // the attack up with the hit's time.
        private static float[] ToStereo(float[] raw, int channels)
        {
            int ch = Mathf.Max(1, channels);
            int b = raw.Length / ch;
            int start = 0;
            // Leading frames count as silent only when the left channel, and the right channel
            // too, are exactly zero.
            for (; start < b && raw[start * ch] == 0f && (ch < 2 || raw[start * ch + 1] == 0f); start++) { }
            int end = b;
            for (; end > start && raw[(end - 1) * ch] == 0f && (ch < 2 || raw[(end - 1) * ch + 1] == 0f); end--) { }
            int n = end - start;
            // A capture with no non-zero frame gives an empty array, and its hits add nothing to
            // the mix.
            if (n <= 0) return new float[0];
            // The capture came at the output rate of the mixer. The 8000 floor keeps the ratio
            // sane when that rate reads as zero.
            int rate = Mathf.Max(8000, AudioSettings.outputSampleRate);
            // For example, 48000 frames captured at 48000 Hz give 44100 output frames.
            int outFrames = Mathf.Max(1, Mathf.RoundToInt(n * (float)Rate / rate));
            var o = new float[outFrames * 2];
            for (int i = 0; i < outFrames; i++)
            {
                float src = (float)i * rate / Rate;
                int a = Mathf.Min(n - 1, (int)src);
                int c = Mathf.Min(n - 1, a + 1);
                float f = src - a;
                int i0 = (start + a) * ch;
                int i1 = (start + c) * ch;
                float l = Mathf.Lerp(raw[i0], raw[i1], f);
                // Mono is copied to both channels. Channels past the second are dropped.
                float r = ch > 1 ? Mathf.Lerp(raw[i0 + 1], raw[i1 + 1], f) : l;
                o[i * 2] = l;
                o[i * 2 + 1] = r;
            }
            return o;
        }

        private static string Safe(string s)
        {
            foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
            return s;
        }

        private static void WriteWav(string path, float[] stereo)
        {
            using (FileStream fs = new FileStream(path, FileMode.Create))
            using (BinaryWriter wr = new BinaryWriter(fs))
            {
                // 16-bit stereo means 2 bytes per float sample. The RIFF size adds the 36 header
                // bytes that follow the size field.
                int dataLen = stereo.Length * 2;
                wr.Write(Encoding.ASCII.GetBytes("RIFF")); wr.Write(36 + dataLen);
                wr.Write(Encoding.ASCII.GetBytes("WAVEfmt ")); wr.Write(16);
                // PCM format 1, 2 channels, byte rate Rate*4 and block align 4 (2 channels x 2
                // bytes), 16 bits.
                wr.Write((short)1); wr.Write((short)2); wr.Write(Rate); wr.Write(Rate * 4); wr.Write((short)4); wr.Write((short)16);
                wr.Write(Encoding.ASCII.GetBytes("data")); wr.Write(dataLen);
                foreach (float v in stereo) wr.Write((short)(Mathf.Clamp(v, -1f, 1f) * 32767));
            }
        }
    }
}
