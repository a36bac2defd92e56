/*
 * Begin and End wrap a stretch of Doppel's code with one shared stopwatch and add its milliseconds
 * to one of three totals. Frame counts frames and keeps the slowest one, and every ten seconds
 * logs the average cost per frame, the frame rate and how many Doppels there are, then opens a new
 * window.
 */
using System;
using System.Linq;
using System.Diagnostics;
using MelonLoader;
using UnityEngine;

namespace DoppelV2
{
    // Measures what Doppel's own code costs a frame.
    public static class Cost
    {
        static readonly Stopwatch watch = new Stopwatch();
        /// <summary>
        /// Slot 0 is the once-a-frame work, slot 1 the after work and slot 2 the bots' input, as
        /// the report labels them.
        /// </summary>
        static readonly double[] spent = new double[3];

        public static void Begin() => watch.Restart();
        /// <summary>
        /// Each End needs its own Begin first, since the stopwatch is shared; an index outside 0 to
        /// 2 throws.
        /// </summary>
        public static void End(int what) { watch.Stop(); spent[what] += watch.Elapsed.TotalMilliseconds; }

        static float since = -1f;
        static int frames;
        static double worst;

        // Once a frame, reported every ten seconds, while there is at least one Doppel.
        public static void Frame()
        {
            if (!Doppel.All.Any()) { since = -1f; return; }
            // The first frame with a Doppel only opens the window, so that frame's time is not
            // averaged in.
            if (since < 0f)
            {
                since = Time.realtimeSinceStartup;
                frames = 0;
                spent[0] = spent[1] = spent[2] = worst = 0;
                return;
            }
            frames++;
            worst = Math.Max(worst, Time.unscaledDeltaTime * 1000d);
            var after = Time.realtimeSinceStartup;
            var span = after - since;
            if (span < ReportEvery) { return; }
            Log.Event("cost: Doppel's code " + ((spent[0] + spent[1] + spent[2]) / frames).ToString("0.00")
                + " ms a frame (once a frame " + (spent[0] / frames).ToString("0.00") + ", after " + (spent[1] / frames).ToString("0.00")
                + ", its input " + (spent[2] / frames).ToString("0.00") + "), " + (frames / span).ToString("0") + " fps, slowest frame "
                + worst.ToString("0") + " ms, " + Doppel.All.Count().ToString() + " Doppel(s)");
            since = Time.realtimeSinceStartup;
            frames = 0;
            spent[0] = spent[1] = spent[2] = worst = 0;
        }

        const float ReportEvery = 10f;
    }
}
