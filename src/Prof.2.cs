/*
 * Times parts of each frame in four categories, but only while the debug log setting is on, and
 * writes the results to the debug log. Each frame is expected to go BeginFrame, then any number of
 * Start and Add pairs and Seen calls, then EndFrame. EndFrame folds the frame into three-second
 * sums, logs a single slow frame on its own, and every three seconds logs averages and resets
 * everything.
 */
using System.Diagnostics;
using UnityEngine;

namespace Quariza.ContentTools
{
    internal static class Prof
    {
        /// <summary>
        /// Indexes into Frame, Sum, Worst and Names; Count must equal the length of those arrays.
        /// </summary>
        public const int Pose = 0;
        public const int Pieces = 1;
        public const int Fx = 2;
        public const int Scrub = 3;
        public const int Count = 4;

        public static bool On
        {
            get { return Plugin.DebugLog != null && Plugin.DebugLog.Value; }
        }

        public static long Start()
        {
            // A zero return makes the matching Add do nothing, so a section started while
            // profiling is off is never counted.
            return On ? Stopwatch.GetTimestamp() : 0L;
        }

        public static void Add(int cat, long from)
        {
            if (from == 0L) return;
            // Timestamp ticks become milliseconds: with a Frequency of 10,000,000, a difference of
            // 25,000 ticks gives 2.5 ms.
            double ms = (Stopwatch.GetTimestamp() - from) * 1000.0 / Stopwatch.Frequency;
            Frame[cat] += ms;
        }

        public static void BeginFrame()
        {
            // Clears only this frame's slots; the three-second sums stay until EndFrame reports.
            for (int i = 0; i < Count; i++) Frame[i] = 0.0;
            _far = 0;
        }

        public static void Seen(bool far)
        {
            if (far) _far++;
        }

        public static void EndFrame(int total, int live)
        {
            if (!On) return;

            double frameAll = 0.0;
            string worst = "";
            for (int i = 0; i < Count; i++)
            {
                Sum[i] += Frame[i];
                if (Frame[i] > Worst[i]) Worst[i] = Frame[i];
                frameAll += Frame[i];
                // Only categories above 0.05 ms are named in the frame's description, so a frame
                // of tiny costs can show an empty list.
                if (Frame[i] > 0.05) worst += (worst.Length > 0 ? ", " : "") + Names[i] + " " + Frame[i].ToString("0.0") + " ms";
            }

            _frames++;
            if (frameAll > _worstTotal) { _worstTotal = frameAll; _worstWhy = worst; }

            float now = Time.realtimeSinceStartup;

            // a single bad frame is reported on its own (so it can be found again in the log)
            if (frameAll > 6.0 && now >= _nextSpike)
            {
                // Holds back further slow-frame lines for half a second, so a run of slow frames
                // logs at most two lines per second.
                _nextSpike = now + 0.5f;
                Plugin.Dbg("Profile: slow frame " + frameAll.ToString("0.0") + " ms (" + worst + ") with "
                    + total + " recording(s), " + _far + " far, " + live + " live effect(s).");
            }

            if (now < _nextReport) return;
            _nextReport = now + 3.0f;
            // With no recordings nothing is logged, but the sums and counters below are still
            // reset.
            if (_frames > 0 && total > 0)
            {
                string avg = "";
                for (int i = 0; i < Count; i++) avg += (i > 0 ? ", " : "") + Names[i] + " " + (Sum[i] / _frames).ToString("0.00");

                Plugin.Dbg("Profile (3 s): " + total + " recording(s), " + _far + " far; average ms per frame: "
                    + avg + "; worst frame " + _worstTotal.ToString("0.0") + " ms (" + _worstWhy + "); "
                    + "pieces rebuilt " + Rebuilds + ", pieces removed " + Destroyed + ", effects started " + Fired + " (" + Reused + " reused from the pool), live effects " + live + ".");
            }

            for (int i = 0; i < Count; i++)
            {
                Sum[i] = 0.0;
                Worst[i] = 0.0;
            }
            _frames = 0;
            _worstTotal = 0.0;
            _worstWhy = "";
            // The public counters are zeroed too, so each report counts only its own window.
            Reused = Destroyed = Fired = Rebuilds = 0;
        }

        private static readonly string[] Names = { "pose", "pieces", "effects", "scrub" };
        private static readonly double[] Sum = new double[Count];
        private static readonly double[] Frame = new double[Count];
        private static readonly double[] Worst = new double[Count];
        private static string _worstWhy = "";
        private static int _frames;
        private static int _far;
        private static double _worstTotal;
        private static float _nextReport;
        private static float _nextSpike;
        public static int Rebuilds;
        public static int Fired;
        public static int Destroyed;
        public static int Reused;
    }
}
