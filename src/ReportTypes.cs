/*
 * Defines the serializable records that make up a benchmark report: memory snapshots, per-phase
 * frame statistics, per-moon summaries, and the top-level report that holds them together with
 * machine details. Every string, array and nested record field starts non-null, so a report saved
 * before a phase runs holds empty values, not nulls.
 */
using System;
using UnityEngine;
using UnityEngine.Profiling;
using BepInEx;
using BepInEx.Bootstrap;

namespace BelmeNia
{
    /// <summary>Point-in-time memory numbers for a phase boundary.</summary>
    [Serializable]
    internal class MemorySnapshot
    {
        public string Label = "";
        /// <summary>
        /// All sizes here are whole megabytes, rounded down when Capture divides the byte counts.
        /// </summary>
        public int TotalUsedMb;     // unity allocated + mono used
        public int UnityAllocMb;    // Profiler.GetTotalAllocatedMemoryLong
        public int UnityReservedMb; // Profiler.GetTotalReservedMemoryLong
        public int MonoUsedMb;      // managed GC heap
        public int MonoHeapMb;      // reserved mono
        public int UnpackedAudioMb; // decoded PCM bytes of loaded clips -> MB
        public int UnloadedAudioClips;
        public int CompressedAudioClips;
        public int StreamingAudioClips;
    }

    /// <summary>One run's frame/CPU-timing statistics.</summary>
    [Serializable]
    internal class PhaseStats
    {
        public string Name = "";
        /// <summary>
        /// As filled by FrameBucket.Compute, DurationSec sums only frame deltas above 0 and at most
        /// 30 s, and AvgFps is Frames divided by that sum rather than a value derived from AvgMs.
        /// </summary>
        public float DurationSec;
        public int Frames;
        public float AvgFps;
        public float MedianFps;
        /// <summary>
        /// Both lows are 1000 divided by the mean of the slowest 1% or 0.1% of frames, taking at
        /// least one frame; e.g. 500 frames use the slowest 5 and the slowest 1.
        /// </summary>
        public float Low1Fps;   // ~1% low
        public float Low01Fps;  // ~0.1% low
        /// <summary>
        /// MinFps comes from the slowest frame and MaxFps from the fastest, so they mirror MaxMs
        /// and the shortest frame time.
        /// </summary>
        public float MinFps;
        public float MaxFps;
        public float AvgMs;
        public float P95Ms;
        public float P99Ms;
        public float P999Ms;
        public float MaxMs;     // worst frame ms (spikes)
        /// <summary>
        /// The counts use a strict greater-than against 16.667, 33.333 and 100 ms.
        /// </summary>
        public int Over16Ms;    // frames slower than 60fps equivalent
        public int Over33Ms;
        public int Over100Ms;
        public int RamStartMb;
        public int RamEndMb;
        public int RamPeakMb;
        /// <summary>
        /// Holds the worst frame time in each of up to 120 equal slices of the run, never more
        /// slices than frames, so spikes survive downsampling; it stays empty when a phase has no
        /// frames.
        /// </summary>
        public float[] TimelineMs = new float[0];
    }

    [Serializable]
    internal class MoonRunStats
    {
        public string Moon = "";
        public string Weather = "";
        public string InteriorName = "";
        public int InteriorNodes;
        public int TrapsCount;
        public int EnemiesSpawned;

        public float LandingLoadSec;
        public float LandingSlowestMs;
        public int LandingOver100Ms;

        public float AvgFps;
        public float Low1Fps;
        public float Low01Fps;
        public float P99Ms;
        public float MaxMs;
        public int Over33Ms;
        public int Over100Ms;

        public int RamLandedMb;
        public int RamEndMb;
        public int AudioMb;
    }

    [Serializable]
    internal class BenchmarkReport
    {
        // identity
        public string Id = "";
        public string Timestamp = "";
        public string Tag = "";
        public string Preset = "";
        public int Seed;
        public bool CameraPan;
        public string MoonRequested = "";
        public string MoonActual = "";
        public string Weather = "";
        public string GameRules = "Vanilla (isolated)";

        // machine
        public string Cpu = "";
        /// <summary>
        /// Filled by MemoryProbe.FillSystemInfo: VramMb and SystemRamMb are SystemInfo's megabyte
        /// values, VSync is QualitySettings.vSyncCount, and PerfMods lists detected plugins with
        /// their versions.
        /// </summary>
        public string Gpu = "";
        public int VramMb;
        public int SystemRamMb;
        public string Resolution = "";
        public int VSync;
        public int ModCount;
        public string PerfMods = "";

        public float TotalDurationSec;

        // aggregate + per moon
        public PhaseStats Overall = new PhaseStats();
        public PhaseStats Orbit = new PhaseStats();
        public PhaseStats Outside = new PhaseStats();
        public PhaseStats Inside = new PhaseStats();
        public PhaseStats ReturnOrbit = new PhaseStats();
        public MoonRunStats[] Moons = new MoonRunStats[0];
        public string InteriorName = "";
        public int InteriorNodes;
        public int EnemiesSpawned;
        public int TrapsCount;

        // landing
        public float LandingLoadSec;
        public float LandingSlowestMs;
        public int LandingOver100Ms;

        // memory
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
