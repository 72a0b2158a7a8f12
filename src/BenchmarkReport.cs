/*
 * Serializable data classes for a benchmark report. PhaseStats holds one phase's frame statistics
 * and timeline, and MoonRunStats summarises one moon visit. BenchmarkReport bundles the run
 * settings, hardware, interior details, five phase blocks, the moon list and five memory
 * snapshots. Strings default to empty, arrays to length zero, and child objects are created up
 * front, so a fresh report has no null members.
 */
using System;

namespace BelmeNia
{
    // ===================== report data structures (serialized to JSON) =====================

    [Serializable]
    public class PhaseStats
    {
        public string Name = "";
        /// <summary>
        /// In FrameBucket.Compute this is the sum of accepted frame deltas, not wall time, so
        /// skipped frames do not count.
        /// </summary>
        public float DurationSec;
        public int Frames;
        /// <summary>
        /// Equals frames divided by DurationSec, which works out the same as 1000 / AvgMs.
        /// </summary>
        public float AvgFps;
        public float MedianFps;       // FPS at the median (typical) frame
        public float Low1Fps;         // FPS of the slowest 1% of frames — hitching (industry "1% low")
        public float Low01Fps;        // FPS of the slowest 0.1% — the worst stutters
        public float MinFps;          // worst single frame
        public float MaxFps;          // best single frame
        public float AvgMs;
        /// <summary>
        /// Percentiles are the sorted frametime at index floor(n × p), clamped to the last frame;
        /// for 1000 frames, P99Ms is sorted[990].
        /// </summary>
        public float P95Ms;
        public float P99Ms;
        public float P999Ms;
        public float MaxMs;
        /// <summary>
        /// The thresholds are strict: a frame of exactly 16.667 ms is not counted.
        /// </summary>
        public int Over16Ms;          // frames slower than ~60 FPS budget
        public int Over33Ms;          // slower than 30 FPS
        public int Over100Ms;         // hitches
        /// <summary>
        /// Working set taken at Reset; RamEndMb is read when Compute runs.
        /// </summary>
        public int RamStartMb;
        public int RamEndMb;
        /// <summary>
        /// Takes the highest of the start reading, each PollRam and the end reading.
        /// </summary>
        public int RamPeakMb;
        // Frame-time over the whole phase, downsampled into N buckets (each = p85 of its interval, or its worst frame when that misses 30 FPS)
        public float[] TimelineMs = new float[0];
    }

    [Serializable]
    public class MoonRunStats
    {
        public string Moon = "";
        public string Weather = "";
        public string InteriorName = "";
        public int InteriorNodes;       // spawned interior rooms at arrival (0 if not reached)
        public int TrapsCount;
        public int EnemiesSpawned;
        public float LandingLoadSec;    // time until the lander sequence completed (hide → door open)
        public float LandingSlowestMs;  // worst single frame between hide and the end of the walk-in
        public int LandingOver100Ms;
        public float AvgFps;            // over the whole moon run (landing + loot + return)
        public float Low1Fps;
        public float Low01Fps;
        public float P99Ms;
        public float MaxMs;
        public int Over33Ms;
        public int Over100Ms;
        public int RamLandedMb;         // working set right after landing
        public int RamEndMb;
        public int AudioMb;             // Unity audio memory at landing
    }

    [Serializable]
    public class BenchmarkReport
    {
        public string Id = "";
        public string Timestamp = "";
        public string Tag = "";
        public bool Imported;
        public string ProfileName = "";
        public string Preset = "";
        public string MoonRequested = "";
        public string MoonActual = "";
        public int Seed;
        public string Weather = "";
        public bool CameraPan;
        public float TotalDurationSec;
        /// <summary>
        /// Default label for the rules the run was made under.
        /// </summary>
        public string GameRules = "Vanilla (isolated)";

        // Hardware (captured from the local machine)
        public string Cpu = "";
        public string Gpu = "";
        public int VramMb;
        public int SystemRamMb;
        public string Resolution = "";
        public int VSync;
        public int ModCount;
        public string PerfMods = "";

        // Interior details (the whole point of the benchmark)
        public string InteriorName = "";
        public int InteriorNodes;
        public int EnemiesSpawned;
        public int TrapsCount;
        public float LandingLoadSec;
        public float LandingSlowestMs;
        public int LandingOver100Ms;

        /// <summary>
        /// The overall block comes first, then four phase blocks; each is created empty so JSON
        /// always has the objects.
        /// </summary>
        public PhaseStats Overall = new PhaseStats();
        public PhaseStats Orbit = new PhaseStats();
        public PhaseStats Outside = new PhaseStats();
        public PhaseStats Inside = new PhaseStats();
        public PhaseStats ReturnOrbit = new PhaseStats();
        /// <summary>
        /// One entry per moon visited; empty until filled.
        /// </summary>
        public MoonRunStats[] Moons = new MoonRunStats[0];

        /// <summary>
        /// Five memory snapshots, one for each stage named in the field names.
        /// </summary>
        public MemorySnapshot MemMenu = new MemorySnapshot();
        public MemorySnapshot MemOrbit = new MemorySnapshot();
        public MemorySnapshot MemLanded = new MemorySnapshot();
        public MemorySnapshot MemMoonEnd = new MemorySnapshot();
        public MemorySnapshot MemReturnOrbit = new MemorySnapshot();

        public int PeakWorkingSetMb;
        public int RoundRamDeltaMb;

        public string LogPath = "";
        public string JsonPath = "";
    }
}
