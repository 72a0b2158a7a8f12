/*
 * Samples memory from inside Unity in two weights. WorkingSetMbFast sums Unity's allocated memory
 * and the managed heap, with at most one real read per half second through a shared cache. Capture
 * fills a full MemorySnapshot at phase boundaries and also scans loaded AudioClips for decoded
 * sample bytes. Capture writes the same cache and timestamp that the fast path reads, so a fast
 * poll right after a capture returns the capture's total. FillSystemInfo copies hardware, screen
 * and loaded-plugin details into a BenchmarkReport.
 */
using System;
using UnityEngine;
using UnityEngine.Profiling;
using BepInEx.Bootstrap;

namespace BelmeNia
{
    /// <summary>
    /// Memory we can actually measure from inside Unity.
    ///
    /// Uses Unity's allocated + reserved memory and the managed heap, plus loaded
    /// AudioClip sample bytes (the thing that swings from hundreds of MB to 2GB+
    /// when a mod decompresses audio into memory).
    /// </summary>
    internal static class MemoryProbe
    {
        const long Mb = 1024L * 1024L;

        /// <summary>
        /// Shared by WorkingSetMbFast and Capture; _cachedMb stays 0 until a read succeeds, so the
        /// fast path reads again on every call instead of returning a cached zero.
        /// </summary>
        static float _lastFastPoll;
        static int _cachedMb;

        /// <summary>Cheap RAM proxy (~2 polls/sec) for per-frame live tile updates.</summary>
        internal static int WorkingSetMbFast()
        {
            float now = Time.realtimeSinceStartup;
            // Within 0.5 s of the last read the cached total is returned; e.g. calls at 10.0 s and
            // 10.3 s share one read, and the next real read happens at 10.5 s or later.
            if (now - _lastFastPoll < 0.5f && _cachedMb > 0) return _cachedMb;
            _lastFastPoll = now;
            try
            {
                long unityAlloc = Profiler.GetTotalAllocatedMemoryLong();
                long mono = GC.GetTotalMemory(forceFullCollection: false);
                // Both byte counts are summed before dividing, giving whole megabytes rounded
                // down; if a call throws, the previous cached value is returned unchanged.
                _cachedMb = (int)((unityAlloc + mono) / Mb);
            }
            catch { }
            return _cachedMb;
        }

        /// <summary>Full snapshot including a loaded-audio scan (heavier; call at phase boundaries).</summary>
        internal static MemorySnapshot Capture(string label)
        {
            var snap = new MemorySnapshot { Label = label };
            try
            {
                long unityAlloc = Profiler.GetTotalAllocatedMemoryLong();
                long unityReserved = Profiler.GetTotalReservedMemoryLong();
                long mono = GC.GetTotalMemory(forceFullCollection: false);
                long monoReserved = Profiler.GetMonoHeapSizeLong();

                snap.UnityAllocMb = (int)(unityAlloc / Mb);
                snap.UnityReservedMb = (int)(unityReserved / Mb);
                snap.MonoUsedMb = (int)(mono / Mb);
                snap.MonoHeapMb = (int)(monoReserved / Mb);
                snap.TotalUsedMb = snap.UnityAllocMb + snap.MonoUsedMb;

                // Syncing the cache here lets the fast path reuse this reading for the next half
                // second.
                _cachedMb = snap.TotalUsedMb;
                _lastFastPoll = Time.realtimeSinceStartup;
            }
            catch { }

            // Has its own try, so a failing audio scan still leaves the memory figures above in
            // the snapshot.
            try
            {
                long pcmBytes = 0;
                int unloaded = 0, compressed = 0, streaming = 0;
                // FindObjectsOfTypeAll is expensive on long modded sessions (can stall seconds).
                // Only run at phase boundaries, never per frame.
                var clips = Resources.FindObjectsOfTypeAll<AudioClip>();
                foreach (var c in clips)
                {
                    if (c == null || c.GetInstanceID() < 0) continue;
                    // The checks run in order, so each clip lands in at most one bucket: unloaded,
                    // then compressed-in-memory, then streaming. Only a loaded clip of another
                    // load type adds bytes, at two bytes per sample per channel; e.g. 48,000
                    // stereo samples add 192,000 bytes.
                    var ls = c.loadState;
                    if (ls == AudioDataLoadState.Unloaded) unloaded++;
                    else if (c.loadType == AudioClipLoadType.CompressedInMemory) compressed++;
                    else if (c.loadType == AudioClipLoadType.Streaming) streaming++;
                    else if (ls == AudioDataLoadState.Loaded)
                        pcmBytes += (long)c.samples * c.channels * 2L;
                }

                snap.UnpackedAudioMb = (int)(pcmBytes / Mb);
                snap.UnloadedAudioClips = unloaded;
                snap.CompressedAudioClips = compressed;
                snap.StreamingAudioClips = streaming;
            }
            catch { }

            return snap;
        }

        internal static void FillSystemInfo(BenchmarkReport r)
        {
            r.Cpu = SystemInfo.processorType ?? "Unknown CPU";
            r.Gpu = SystemInfo.graphicsDeviceName ?? "Unknown GPU";
            r.VramMb = SystemInfo.graphicsMemorySize;
            r.SystemRamMb = SystemInfo.systemMemorySize;
            r.Resolution = $"{Screen.width}x{Screen.height}";
            r.VSync = QualitySettings.vSyncCount;
            r.ModCount = Chainloader.PluginInfos.Count;

            // perf mods worth disclosing next to numbers
            var notable = new System.Collections.Generic.List<string>();
            // Records the short name and version for each listed GUID found among loaded plugins;
            // PerfMods gets the comma-joined list, or the fallback text when none match.
            void Check(string guid, string shortName)
            {
                if (Chainloader.PluginInfos.TryGetValue(guid, out var pi))
                    notable.Add($"{shortName} {pi.Metadata.Version}");
            }
            Check("baconmemory", "BaconMemory");
            Check("LethalSponge", "LethalSponge");
            Check("com.fumiko.CullFactory", "CullFactory");
            Check("LethalPerformance", "LethalPerformance");
            Check("Zaggy1024.OpenBodyCams", "OpenBodyCams");
            Check("Zaggy1024.PathfindingLagFix", "PathfindingLagFix");
            Check("bacongamerules", "BaconGameRules");
            Check("baconrpg", "BaconRPG");
            r.PerfMods = notable.Count > 0 ? string.Join(", ", notable) : "Vanilla / No detected perf mods";
        }
    }
}
