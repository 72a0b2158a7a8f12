using System;
using System.Collections.Generic;
using UnityEngine;

namespace BelmeNia
{
    /// <summary>
    /// Collects per-frame dt (ms) and computes percentile stats. Call Reset at phase
    /// start, Sample every Update, Compute at phase end.
    ///
    /// We store one float per frame (120-360/sec) - a 3-min pass is ~36k floats
    /// (~150KB) and percentiles need the sorted array, so this is the honest
    /// representation rather than running-average approximations.
    /// </summary>
    internal sealed partial class FrameBucket
    {
        /// <summary>
        /// The initial capacity covers about 136 s at 120 FPS before the list first regrows.
        /// </summary>
        readonly List<float> _ms = new List<float>(16384);
        float _totalSec;
        int _ramStart, _ramPeak;

        internal int Count => _ms.Count;
        internal float TotalSec => _totalSec;

        internal void Reset()
        {
            _ms.Clear();
            _totalSec = 0f;
            // Uses the cached probe, so the start value can be up to 0.5 s old.
            _ramStart = MemoryProbe.WorkingSetMbFast();
            _ramPeak = _ramStart;
        }

        /// <summary>dtSeconds = Time.unscaledDeltaTime for this frame (includes spikes).</summary>
        internal void Sample(float dtSec)
        {
            // Dropped samples count toward neither Frames nor DurationSec.
            if (dtSec <= 0f || dtSec > 30f) return; // hitch cap: a 30s+ dt is a pause, not a frame
            _totalSec += dtSec;
            _ms.Add(dtSec * 1000f);
        }

        /// <summary>Poll OS RAM occasionally for the phase peak (call a few times/sec, not per frame).</summary>
        internal void PollRam()
        {
            int now = MemoryProbe.WorkingSetMbFast();
            if (now > _ramPeak) _ramPeak = now;
        }

        /// <summary>
        /// Merge another bucket into this one (for aggregate Overall stats).
        /// </summary>
        internal void AppendFrom(FrameBucket other)
        {
            if (other == null || other._ms.Count == 0) return;
            _ms.AddRange(other._ms);
            _totalSec += other._totalSec;
            // A bucket that was never Reset (ram start 0) takes the start RAM of the first
            // non-empty bucket appended.
            if (_ramStart == 0) _ramStart = other._ramStart;
            if (other._ramPeak > _ramPeak) _ramPeak = other._ramPeak;
        }

        /// <summary>
        /// O(1) live HUD estimate from the last 180 frames (avg FPS + ~1% low) without
        /// sorting the whole bucket each frame.
        /// </summary>
        internal void LiveEstimate(out float avgFps, out float low1Fps)
        {
            int n = _ms.Count;
            if (n == 0) { avgFps = 0f; low1Fps = 0f; return; }
            // The tail is the mean of the two slowest frames in the last 180, about 1% of the
            // window (1.8 frames). With ties, >= moves the old max into secondMax.
            int take = Math.Min(n, 180);
            int start = n - take;
            float sum = 0f, maxMs = 0f, secondMax = 0f;
            for (int i = start; i < n; i++)
            {
                float m = _ms[i];
                sum += m;
                if (m >= maxMs) { secondMax = maxMs; maxMs = m; }
                else if (m > secondMax) secondMax = m;
            }
            float avgMs = sum / take;
            // With one frame, the tail is that frame.
            float tailMs = take >= 2 ? (maxMs + secondMax) * 0.5f : maxMs;
            avgFps = avgMs > 0.01f ? 1000f / avgMs : 0f;
            low1Fps = tailMs > 0.01f ? 1000f / tailMs : 0f;
        }

        internal PhaseStats Compute(string name, int timelineBuckets = 120)
        {
            int ramEnd = MemoryProbe.WorkingSetMbFast();
            // The closing RAM read also counts toward the peak.
            if (ramEnd > _ramPeak) _ramPeak = ramEnd;

            var s = new PhaseStats
            {
                Name = name,
                DurationSec = _totalSec,
                Frames = _ms.Count,
                RamStartMb = _ramStart,
                RamEndMb = ramEnd,
                RamPeakMb = _ramPeak,
            };
            int n = _ms.Count;
            // An empty or sub-millisecond phase keeps only name, frames, duration and RAM; rates
            // stay 0 and TimelineMs stays empty.
            if (n == 0 || _totalSec <= 0.001f) return s;

            // timeline = worst frame ms per bucket (preserves spikes, what makes the
            // sparkline tell a story instead of flatlining at the average)
            int tb = Math.Min(timelineBuckets, n);
            s.TimelineMs = new float[tb];
            for (int b = 0; b < tb; b++)
            {
                // The long math avoids int overflow. With n=300 and tb=120, slice 0 is [0,2) and
                // slice 1 is [2,5). Max(a+1) keeps every slice at least one frame wide.
                int a = (int)((long)b * n / tb);
                int e = Math.Max(a + 1, (int)((long)(b + 1) * n / tb));
                float worst = 0f;
                for (int i = a; i < e; i++) if (_ms[i] > worst) worst = _ms[i];
                s.TimelineMs[b] = worst;
            }

            // A sorted copy leaves _ms in arrival order, which LiveEstimate's last-180 window
            // depends on.
            var arr = new float[n];
            _ms.CopyTo(arr);
            Array.Sort(arr);

            int o16 = 0, o33 = 0, o100 = 0;
            // Double keeps precision across tens of thousands of additions.
            double sum = 0;
            for (int i = 0; i < n; i++)
            {
                float m = arr[i];
                sum += m;
                if (m > 16.667f) o16++;
                if (m > 33.333f) o33++;
                if (m > 100f) o100++;
            }

            float avgMs = (float)(sum / n);
            // Nearest-rank index floor(n*p), clamped to the last element: n=1000 gives p99 =
            // arr[990].
            float p50 = arr[n / 2];
            float p95 = arr[Math.Min(n - 1, (int)(n * 0.95))];
            float p99 = arr[Math.Min(n - 1, (int)(n * 0.99))];
            float p999 = arr[Math.Min(n - 1, (int)(n * 0.999))];
            float minMs = arr[0];
            float maxMs = arr[n - 1];

            // ~1% / 0.1% low FPS = avg of the worst 1% / 0.1% of frames (more honest than the p99 point).
            int tailTake = Math.Max(1, (int)Math.Ceiling(n * 0.01));
            int tail100 = Math.Max(1, (int)Math.Ceiling(n * 0.001));
            float low1Ms = TailAverage(arr, tailTake);
            float low01Ms = TailAverage(arr, tail100);

            s.AvgMs = avgMs;
            s.P95Ms = p95;
            s.P99Ms = p99;
            s.P999Ms = p999;
            s.MaxMs = maxMs;
            // Frames over summed dt; matches 1000/AvgMs up to rounding since both use the same
            // samples.
            s.AvgFps = n / _totalSec;
            s.MedianFps = p50 > 0.01f ? 1000f / p50 : 0f;
            s.Low1Fps = low1Ms > 0.01f ? 1000f / low1Ms : 0f;
            s.Low01Fps = low01Ms > 0.01f ? 1000f / low01Ms : 0f;
            s.MinFps = maxMs > 0.01f ? 1000f / maxMs : 0f;
            s.MaxFps = minMs > 0.01f ? 1000f / minMs : 0f;
            s.Over16Ms = o16;
            s.Over33Ms = o33;
            s.Over100Ms = o100;
            return s;
        }

        /// <summary>Mean ms over the worst <paramref name="count"/> frames (array sorted ascending).</summary>
        static float TailAverage(float[] sortedAsc, int count)
        {
            int n = sortedAsc.Length;
            // A count above n averages the whole array. Callers pass count >= 1 on a non-empty
            // array, so the divisor is never 0.
            int start = Math.Max(0, n - count);
            double sum = 0;
            for (int i = start; i < n; i++) sum += sortedAsc[i];
            return (float)(sum / (n - start));
        }
    }
}
