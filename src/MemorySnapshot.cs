/*
 * Serializable record of one labelled memory reading, holding megabyte figures for several memory
 * pools and counts of audio clips by load state.
 */
using System;
using TMPro;
using UnityEngine;

namespace BelmeNia
{
    // A memory signature: process working set, Unity allocator, Mono heap, and audio residency.
    [Serializable]
    public class MemorySnapshot
    {
        public string Label = "";
        public int TotalUsedMb;
        public int UnityAllocMb;
        public int UnityReservedMb;
        public int MonoUsedMb;
        public int MonoHeapMb;
        public int UnpackedAudioMb;
        public int UnloadedAudioClips;
        public int CompressedAudioClips;
        public int StreamingAudioClips;
    }
}
