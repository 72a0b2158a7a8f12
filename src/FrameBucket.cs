/*
 * FrameBucket gathers one phase's frame durations in order, together with their summed time and
 * working-set RAM at the start and at the peak. Reset must run first to clear samples and take the
 * starting RAM reading. After that, Sample adds each frame, PollRam raises the peak, and
 * AppendFrom merges in another bucket's frames. LiveEstimate gives cheap HUD figures from the last
 * 180 frames. Compute sorts a copy once to produce a PhaseStats with percentiles, tail lows,
 * threshold counts and an order-kept timeline.
 */
using System;
using System.Collections.Generic;

namespace BelmeNia
{
    // Per-phase frame collector fed once per rendered frame.
    internal sealed partial class FrameBucket
    {
        /// <summary>
        /// Frame times are stored in milliseconds; the initial capacity of 16384 avoids early
        /// regrowth on long phases.
        /// </summary>
        private readonly List<float> _ms = new List<float>(16384);
        private float _totalSec;
        private int _ramStart;
        private int _ramPeak;

        internal int Count { get { return _ms.Count; } }
        internal float TotalSec { get { return _totalSec; } }

        internal void Reset()
        {
            _ms.Clear();
            _totalSec = 0;
            _ramStart = MemoryProbe.WorkingSetMbFast();
            _ramPeak = _ramStart;
        }

        // Treat frames slower than 30s as bogus (pause/menu) and skip them.
        internal void Sample(float dtSec)
        {
            // Zero or negative deltas are also dropped. Time and sample list are skipped together,
            // so AvgFps stays consistent.
            if (dtSec <= 0f || dtSec > 30f) return;
            _totalSec += dtSec;
            _ms.Add(dtSec * 1000f);
        }

        internal void PollRam()
        {
            int ws = MemoryProbe.WorkingSetMbFast();
            if (ws > _ramPeak) _ramPeak = ws;
        }

        // Fold another bucket's finished samples (and its processed time) into this one, as if recorded live.
        internal void AppendFrom(FrameBucket other)
        {
            if (other == null || other._ms.Count == 0) return;
            _ms.AddRange(other._ms);
            _totalSec += other._totalSec;
            // A start reading of 0 means this bucket was never Reset, so the other bucket's start
            // reading is adopted.
            if (_ramStart == 0) _ramStart = other._ramStart;
            if (other._ramPeak > _ramPeak) _ramPeak = other._ramPeak;
        }

        // Cheap live estimates from whatever has been recorded so far (used for the HUD).
        internal void LiveEstimate(out float avgFps, out float low1Fps)
        {
            int n = _ms.Count;
            if (n == 0) { avgFps = 0; low1Fps = 0; return; }
            int tail = Math.Min(n, 180); // last ~3 seconds @60fps
            float sum = 0f, worst = 0f, second = 0f;
            for (int i = n - tail; i < n; i++)
            {
                float v = _ms[i];
                sum += v;
                // Tracks the two largest values. With >=, a tie moves the old worst into second,
                // so the run [10, 40, 40] leaves both at 40.
                if (v >= worst) { second = worst; worst = v; }
                else if (v > second) { second = v; }
            }
            float avgMs = sum / tail;
            // The "1% low" is approximated by the mean of the two worst recent frames; 40 ms and
            // 30 ms give 35 ms, about 28.6 FPS.
            float worstMs = tail >= 2 ? (worst + second) * 0.5f : worst;
            avgFps = avgMs > 0.01f ? 1000f / avgMs : 0f;
            low1Fps = worstMs > 0.01f ? 1000f / worstMs : 0f;
        }

        internal PhaseStats Compute(string name, int timelineBuckets = 200)
        {
            int ramEnd = MemoryProbe.WorkingSetMbFast();
            // The end reading can raise the peak too, so RamPeakMb is never below RamEndMb.
            if (ramEnd > _ramPeak) _ramPeak = ramEnd;

            var ps = new PhaseStats
            {
                Name = name,
                DurationSec = _totalSec,
                Frames = _ms.Count,
                RamStartMb = _ramStart,
                RamEndMb = ramEnd,
                RamPeakMb = _ramPeak,
            };

            int n = _ms.Count;
            // An empty bucket returns only the name, frame count, duration and RAM figures, with
            // an empty timeline and zeroed statistics.
            if (n == 0 || _totalSec <= 0.001f) return ps;

            // Downsample order-preserved: each bucket covers one contiguous interval of frames.
            int buckets = Math.Min(timelineBuckets, n);
            ps.TimelineMs = new float[buckets];
            var tmp = new List<float>(Math.Max(8, n / Math.Max(1, buckets) + 4));
            for (int b = 0; b < buckets; b++)
            {
                // Integer splits spread any remainder over the buckets. With 450 frames and 200
                // buckets, bucket 0 covers frames 0 to 1 and bucket 1 covers 2 to 3. The long cast
                // keeps b × n from overflowing. Since there are never more buckets than frames,
                // each bucket holds at least one frame.
                int s0 = (int)((long)b * n / buckets);
                int s1 = Math.Max(s0 + 1, (int)((long)(b + 1) * n / buckets));
                tmp.Clear();
                float mx = 0f;
                for (int i = s0; i < s1; i++)
                {
                    float v = _ms[i];
                    tmp.Add(v);
                    if (v > mx) mx = v;
                }
                // Below the missed-frame budget (30 FPS): the smooth-driving p85 keeps the band legible.
                // At/above it the bucket's WORST frame is kept, so a real hitch survives any zoom level.
                if (mx > 33.33f) { ps.TimelineMs[b] = mx; continue; }
                tmp.Sort();
                // The index is floor(count × 0.85). For 5 frames that is index 4, the largest
                // value; for 10 frames it is index 8.
                ps.TimelineMs[b] = tmp[Math.Min(tmp.Count - 1, (int)(tmp.Count * 0.85f))];
            }

            // One sort → average, percentiles, tail lows, and worst/best FPS.
            var sorted = new float[n];
            _ms.CopyTo(sorted);
            Array.Sort(sorted);

            int o16 = 0, o33 = 0, o100 = 0;
            double sum = 0;
            for (int i = 0; i < n; i++)
            {
                float ms = sorted[i];
                sum += ms;
                if (ms > 16.667f) o16++;
                if (ms > 33.333f) o33++;
                if (ms > 100f) o100++;
            }
            float avg = (float)(sum / n);
            // For an even count this takes the upper of the two middle frames.
            float med = sorted[n / 2];
            float p95 = sorted[Math.Min(n - 1, (int)(n * 0.95))];
            float p99 = sorted[Math.Min(n - 1, (int)(n * 0.99))];
            float p999 = sorted[Math.Min(n - 1, (int)(n * 0.999))];
            float minMs = sorted[0];
            float maxMs = sorted[n - 1];
            // Averages the slowest ceil(1%) of frames, with at least one. 1000 frames use the 10
            // slowest, while 50 frames use just the single slowest.
            float low1 = TailAverage(sorted, Math.Max(1, (int)Math.Ceiling(n * 0.01)));
            float low01 = TailAverage(sorted, Math.Max(1, (int)Math.Ceiling(n * 0.001)));

            ps.AvgMs = avg;
            ps.P95Ms = p95;
            ps.P99Ms = p99;
            ps.P999Ms = p999;
            ps.MaxMs = maxMs;
            // Computed from the frame count over the summed time rather than from a sorted value.
            ps.AvgFps = n / _totalSec;
            ps.MedianFps = med > 0.01f ? 1000f / med : 0f;
            ps.Low1Fps = low1 > 0.01f ? 1000f / low1 : 0f;
            ps.Low01Fps = low01 > 0.01f ? 1000f / low01 : 0f;
            // The slowest frame gives the minimum FPS and the fastest gives the maximum, so the
            // ms-to-FPS mapping is crossed here.
            ps.MinFps = maxMs > 0.01f ? 1000f / maxMs : 0f;
            ps.MaxFps = minMs > 0.01f ? 1000f / minMs : 0f;
            ps.Over16Ms = o16;
            ps.Over33Ms = o33;
            ps.Over100Ms = o100;
            return ps;
        }

        private static float TailAverage(float[] sortedAsc, int count)
        {
            int n = sortedAsc.Length;
            // Averages the last count entries of the ascending array. Callers pass at least 1 and
            // the array has at least one frame, so the divisor is never zero.
            int from = Math.Max(0, n - count);
            double sum = 0;
            for (int i = from; i < n; i++) sum += sortedAsc[i];
            return (float)(sum / (n - from));
        }
    }
}
