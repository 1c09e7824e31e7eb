/*
 * Times parts of each frame with Stopwatch ticks and logs the results through Plugin.Dbg. Callers
 * take a tick with Start, hand it to Add with a category index once the work is done, wrap each
 * frame in BeginFrame and EndFrame, and raise the public counters as things happen. EndFrame adds
 * the frame's times to running sums, logs a single slow frame at most every half second, and every
 * 3 seconds logs averages, the worst frame and the counters, then zeroes all of them.
 */
using System.Diagnostics;
using UnityEngine;

namespace Quariza.ContentTools
{
    // Writes, once every few seconds and only while the Debugging setting is on, how long the loop spent on
    // pieces, effects and rebuilds, and how many pieces and effects were alive. That is usually all that is
    // needed to know why a frame took long.
    internal static class Prof
    {
        /// <summary>
        /// Indexes into Names, Sum, Frame and Worst; Count sizes those arrays, so Names needs Count
        /// entries in this same order.
        /// </summary>
        public const int Pose = 0, Pieces = 1, Fx = 2, Scrub = 3, Count = 4;
        private static readonly string[] Names = { "pose", "pieces", "effects", "scrub" };
        private static readonly double[] Sum = new double[Count];
        private static readonly double[] Frame = new double[Count];
        private static readonly double[] Worst = new double[Count];
        private static int _frames;
        private static int _far;
        private static double _worstTotal;
        private static string _worstWhy = "";
        /// <summary>
        /// Both times are in realtimeSinceStartup seconds and start at 0, so the first frame with
        /// Debugging on can report at once.
        /// </summary>
        private static float _nextReport;
        private static float _nextSpike;

        /// <summary>
        /// Raised by callers and zeroed at each 3-second report, so each report counts only its own
        /// window.
        /// </summary>
        public static int Rebuilds, Fired, Destroyed, Reused;

        public static bool On { get { return Plugin.DebugLog != null && Plugin.DebugLog.Value; } }

        /// <summary>
        /// Returns 0 while Debugging is off, and Add ignores 0, so a span that began before
        /// Debugging was switched on is not measured.
        /// </summary>
        public static long Start() { return On ? Stopwatch.GetTimestamp() : 0L; }

        public static void Add(int cat, long from)
        {
            if (from == 0) return;
            // Tick difference to milliseconds; for example, 25,000 ticks at a Frequency of
            // 10,000,000 is 2.5 ms.
            double ms = (Stopwatch.GetTimestamp() - from) * 1000.0 / Stopwatch.Frequency;
            Frame[cat] += ms;
        }

        public static void BeginFrame()
        {
            for (int i = 0; i < Count; i++) Frame[i] = 0;
            _far = 0;
        }

        public static void Seen(bool far) { if (far) _far++; }

        public static void EndFrame(int total, int live)
        {
            if (!On) return;
            double sum = 0;
            string slowest = "";
            for (int i = 0; i < Count; i++)
            {
                Sum[i] += Frame[i];
                if (Frame[i] > Worst[i]) Worst[i] = Frame[i];
                sum += Frame[i];
                // Only categories above 0.05 ms are named, so the slowest text can be empty.
                if (Frame[i] > 0.05) slowest += (slowest.Length > 0 ? ", " : "") + Names[i] + " " + Frame[i].ToString("0.0") + " ms";
            }
            _frames++;
            // The worst frame keeps its breakdown until the next report clears it.
            if (sum > _worstTotal) { _worstTotal = sum; _worstWhy = slowest; }

            // a frame that was much slower than the usual one is reported on its own
            float now = Time.realtimeSinceStartup;
            // A frame over 6 ms is logged, but at most every half second, so a run of slow frames
            // does not flood the log.
            if (sum > 6.0 && now >= _nextSpike)
            {
                _nextSpike = now + 0.5f;
                Plugin.Dbg("Profile: slow frame " + sum.ToString("0.0") + " ms (" + slowest + ") with " + total + " recording(s), " + _far + " far, " + live + " live effect(s).");
            }

            if (now < _nextReport) return;
            _nextReport = now + 3f;
            // With no recordings nothing is logged, but the sums and counters are still zeroed
            // below.
            if (_frames > 0 && total > 0)
            {
                string avg = "";
                for (int i = 0; i < Count; i++) avg += (i > 0 ? ", " : "") + Names[i] + " " + (Sum[i] / _frames).ToString("0.00");
                Plugin.Dbg("Profile (3 s): " + total + " recording(s), " + _far + " far; average ms per frame: " + avg
                    + "; worst frame " + _worstTotal.ToString("0.0") + " ms (" + _worstWhy + "); "
                    + "pieces rebuilt " + Rebuilds + ", pieces removed " + Destroyed + ", effects started " + Fired
                    + " (" + Reused + " reused from the pool), live effects " + live + ".");
            }
            for (int i = 0; i < Count; i++) { Sum[i] = 0; Worst[i] = 0; }
            _frames = 0; _worstTotal = 0; _worstWhy = "";
            Rebuilds = Destroyed = Fired = Reused = 0;
        }
    }
}
