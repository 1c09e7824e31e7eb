// Stand-in for UnityEngine's AudioSource, AudioClip and AudioSettings (the engine can't be had here; a playing source feeds its clip to the filters on its object).
using System.Linq;

namespace UnityEngine
{
    public enum AudioRolloffMode { Linear = 1 }

    public static class AudioSettings
    {
        /// <summary>
        /// Fixed at 48000 in this stub; Unity reports the rate of the active audio output.
        /// </summary>
        public static int outputSampleRate => 48000;
    }

    public class AudioClip : Object
    {
        float[] _data = new float[0];
        public int samples { get; private set; }
        public int channels { get; private set; } = 1;
        public int frequency { get; private set; } = 44100;
        public float length => samples / (float)frequency;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };
        public bool SetData(float[] data, int offsetSamples) { System.Array.Copy(data, 0, _data, offsetSamples * channels, System.Math.Min(data.Length, _data.Length - offsetSamples * channels)); return true; }
        internal float Sample(float t, int ch) { int i = (int)(t * frequency); return i < samples ? _data[i * channels + ch] : 0f; }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f, pitch = 1f, spatialBlend, minDistance = 1f, maxDistance = 500f, time;
        public bool mute, loop, playOnAwake = true;
        public AudioRolloffMode rolloffMode;
        bool _paused;
        public bool isPlaying { get; private set; }
        public void Play() { time = 0f; isPlaying = clip != null; _paused = false; }
        public void Stop() => isPlaying = _paused = false;
        public void Pause() { if (isPlaying) { isPlaying = false; _paused = true; } }
        public void UnPause() { if (_paused) { isPlaying = true; _paused = false; } }

        // One frame of sound: the clip's samples at the output rate go to OnAudioFilterRead(float[], int) on this object.
        internal static void Pump()
        {
            // Driven from the frame loop, n is 48000 / 60 = 800 sample frames a call, and each
            // filter gets its own copy of the buffer; Unity calls OnAudioFilterRead on its audio
            // thread and passes one buffer through the filters in turn.
            int rate = AudioSettings.outputSampleRate, n = rate / 60;
            foreach (var s in FindObjectsOfType<AudioSource>().Where(s => s.isPlaying && s.enabled))
            {
                var c = s.clip;
                var data = new float[n * c.channels];
                for (int i = 0; i < n; i++)
                {
                    float t = s.time + i * s.pitch / rate;
                    if (s.loop) t %= c.length;
                    for (int ch = 0; ch < c.channels; ch++) data[i * c.channels + ch] = c.Sample(t, ch);
                }
                foreach (var m in s.GetComponents<MonoBehaviour>()) StandIn.Host.Call(m, "OnAudioFilterRead", data.Clone(), c.channels);
                s.time += n * s.pitch / rate;
                if (s.time >= c.length) { if (s.loop) s.time %= c.length; else s.Stop(); }
            }
        }
    }
}
