/*
 * Holds the benchmark's BepInEx config entries, plus helpers that treat the moon and interior
 * strings as lists. Bind must run before any other member, because every helper reads or writes
 * the static entries it assigns. Selections are parsed from comma- or semicolon-separated text,
 * deduplicated without regard to case, and written back joined by commas. The toggle methods go
 * through these parse and set methods, so a selection never ends up empty. GetTiming maps a preset
 * to fixed phase durations and does not read configuration.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine.InputSystem;

namespace BelmeNia
{
    /// <summary>
    /// Every field stays null until Bind assigns it, so calling a helper earlier fails on the null
    /// entry.
    /// </summary>
    internal static partial class Settings
    {
        internal static ConfigEntry<BenchPreset> Preset;
        internal static ConfigEntry<BenchMode> Mode;
        internal static ConfigEntry<string> Moons;
        internal static ConfigEntry<string> Interiors;
        internal static ConfigEntry<BenchWeather> Weather;
        internal static ConfigEntry<int> Seed;
        internal static ConfigEntry<string> RunTag;
        internal static ConfigEntry<bool> IncludeGameRules;
        internal static ConfigEntry<bool> CameraPan;
        internal static ConfigEntry<BenchTheme> Theme;
        internal static ConfigEntry<Key> Hotkey;

        /// <summary>
        /// BepInEx identifies each stored value by its section and key strings, so renaming either
        /// one makes a fresh entry with the default value rather than reading the saved one.
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            Preset = config.Bind("Benchmark", "Preset", BenchPreset.Quick,
                "Benchmark preset: Quick (~2 min), Standard (~3.5 min), Stress (~5 min), or OrbitOnly (30s ship check).");
            Mode = config.Bind("Benchmark", "Test mode", BenchMode.Full,
                "Full: Moon + Interior together. MoonsOnly: exterior moon test only (skips facility). InteriorsOnly: forces & benchmarks each chosen interior on a clean fixed moon.");
            Moons = config.Bind("Benchmark", "Selected moons", "Experimentation",
                "Comma-separated list of moons to benchmark (supports vanilla and modded moons).");
            Interiors = config.Bind("Benchmark", "Selected interiors", "Auto",
                "Comma-separated list of interiors to force ('Auto' = moon default, or specific vanilla/modded interior flow names).");
            Weather = config.Bind("Benchmark", "Weather", BenchWeather.None,
                "Weather override for deterministic runs (None = Clear, or Default to keep each moon's rolled weather).");
            // BepInEx clamps a seed outside 1 to 99999999 into that range, so a hand-edited 0 is
            // read as 1.
            Seed = config.Bind("Benchmark", "Map seed", 424242,
                new ConfigDescription("Fixed map seed for repeatable apples-to-apples comparisons.",
                    new AcceptableValueRange<int>(1, 99999999)));
            RunTag = config.Bind("Benchmark", "Run label", "",
                "Optional short label stamped onto the benchmark report & log filename (e.g. 'Before', 'After', 'Interiors').");
            IncludeGameRules = config.Bind("Benchmark", "Include game rules", false,
                "OFF (default): isolates the benchmark from RallaVel overrides. ON: includes active RallaVel for stress testing.");
            CameraPan = config.Bind("Benchmark", "Smooth camera pan", true,
                "Gently rotates the camera so culling, shadows, and lighting are realistically exercised.");
            Theme = config.Bind("UI", "Theme", BenchTheme.Original,
                "Dashboard color theme: Original (Lethal Company orange/red), TerminalGreen, or Cyan.");
            Hotkey = config.Bind("Controls", "Benchmark key", Key.F9,
                "Hotkey to open/close the Benchmark dashboard in the Main Menu, or abort an active benchmark run.");
        }

        internal static List<string> SelectedMoonList()
        {
            // A null value counts as empty text. Entries are trimmed, blanks are dropped, and the
            // first spelling of a repeated name is kept: " Titan;titan,,Rend " gives ["Titan",
            // "Rend"].
            var list = (Moons.Value ?? "")
                .Split(new[] { ',', ';' }, System.StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim())
                .Where(s => s.Length > 0)
                .Distinct(System.StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Callers never get an empty list, because blank or separator-only text falls back to
            // the default moon.
            if (list.Count == 0) list.Add("Experimentation");
            return list;
        }

        /// <summary>
        /// Trims the names and removes case-insensitive duplicates, then stores them comma-joined.
        /// An input with no usable names stores the default moon instead of empty text.
        /// </summary>
        internal static void SetSelectedMoons(IEnumerable<string> moons)
        {
            var list = moons.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim())
                .Distinct(System.StringComparer.OrdinalIgnoreCase).ToList();
            Moons.Value = list.Count > 0 ? string.Join(",", list) : "Experimentation";
        }

        internal static void ToggleMoon(string query)
        {
            if (string.IsNullOrWhiteSpace(query)) return;
            var list = SelectedMoonList();
            // Matching ignores case, so toggling "titan" removes an existing "Titan".
            int idx = list.FindIndex(m => string.Equals(m, query, System.StringComparison.OrdinalIgnoreCase));
            if (idx >= 0)
            {
                // Removing the only selected moon is refused, so toggling the sole entry changes
                // nothing.
                if (list.Count > 1) list.RemoveAt(idx); // Keep at least 1
            }
            else
            {
                // The query is added in its own casing. SetSelectedMoons trims it before storing.
                list.Add(query);
            }
            // Writing through SetSelectedMoons runs the same trimming and deduplication again
            // before the value is saved.
            SetSelectedMoons(list);
        }

        internal static List<string> SelectedInteriorList()
        {
            var list = (Interiors.Value ?? "")
                .Split(new[] { ',', ';' }, System.StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim())
                .Where(s => s.Length > 0)
                .Distinct(System.StringComparer.OrdinalIgnoreCase)
                .ToList();
            // "Auto" is the fallback, so an empty or blank setting means the moon's default
            // interior.
            if (list.Count == 0) list.Add("Auto");
            return list;
        }

        internal static void SetSelectedInteriors(IEnumerable<string> interiors)
        {
            var list = interiors.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim())
                .Distinct(System.StringComparer.OrdinalIgnoreCase).ToList();
            Interiors.Value = list.Count > 0 ? string.Join(",", list) : "Auto";
        }

        internal static void ToggleInterior(string query)
        {
            if (string.IsNullOrWhiteSpace(query)) return;
            // "Auto" is exclusive: toggling it replaces the whole selection instead of being added
            // to the named interiors.
            if (string.Equals(query, "Auto", System.StringComparison.OrdinalIgnoreCase))
            {
                Interiors.Value = "Auto";
                return;
            }
            // "Auto" is removed before the lookup, so with "Auto" selected, toggling "Mansion"
            // leaves just "Mansion" instead of both entries.
            var list = SelectedInteriorList().Where(s => !string.Equals(s, "Auto", System.StringComparison.OrdinalIgnoreCase)).ToList();
            int idx = list.FindIndex(m => string.Equals(m, query, System.StringComparison.OrdinalIgnoreCase));
            if (idx >= 0)
            {
                // Once named interiors are chosen, the last one cannot be toggled off; toggling
                // "Auto" is the only way to return to defaults.
                if (list.Count > 1) list.RemoveAt(idx); // Keep at least 1
            }
            else
            {
                list.Add(query);
            }
            SetSelectedInteriors(list);
        }

        /// <summary>
        /// Returns a new object with fixed durations in seconds for each call. The Summary strings
        /// are written by hand and not computed from the numeric fields, so changing a duration
        /// also means editing its Summary.
        /// </summary>
        internal static PresetTiming GetTiming(BenchPreset preset)
        {
            switch (preset)
            {
                case BenchPreset.Quick:
                    // ~2 min on moon: 10s orbit + 10s outside + 45s inside (5s steps) + 10s return-to-ship
                    return new PresetTiming
                    {
                        Label = "QUICK",
                        Summary = "10s orbit · 10s outside · 45s inside (5s steps) · 10s return (~2m)",
                        OrbitSec = 10f,
                        OutsideSec = 10f,
                        InsideSec = 45f,
                        StepSec = 5f,
                        ReturnOrbitSec = 10f,
                        LandOnMoon = true,
                    };
                // Longer orbit, outside and inside phases than Quick, with the same 5 s step.
                case BenchPreset.Standard:
                    // ~3.5 min: 15s orbit + 20s outside + 90s inside (5s steps) + 15s return
                    return new PresetTiming
                    {
                        Label = "STANDARD",
                        Summary = "15s orbit · 20s outside · 90s inside (5s steps) · 15s return (~3.5m)",
                        OrbitSec = 15f,
                        OutsideSec = 20f,
                        InsideSec = 90f,
                        StepSec = 5f,
                        ReturnOrbitSec = 15f,
                        LandOnMoon = true,
                    };
                // Uses the longest inside phase and a shorter 4 s step than the other presets.
                case BenchPreset.Stress:
                    // Longest: 15s orbit + 30s outside + 150s inside (4s steps) + 20s return
                    return new PresetTiming
                    {
                        Label = "STRESS",
                        Summary = "15s orbit · 30s outside · 150s inside (4s steps) · 20s return (~5m)",
                        OrbitSec = 15f,
                        OutsideSec = 30f,
                        InsideSec = 150f,
                        StepSec = 4f,
                        ReturnOrbitSec = 20f,
                        LandOnMoon = true,
                    };
                // Catches OrbitOnly and any other enum value, including undefined casts. The
                // outside, inside and return phases are zero and LandOnMoon is false, while
                // StepSec keeps 5.
                default: // OrbitOnly
                    // Ship-only FPS + RAM check, no landing
                    return new PresetTiming
                    {
                        Label = "ORBIT ONLY",
                        Summary = "30s ship orbit FPS & RAM check — no landing (~45 sec)",
                        OrbitSec = 30f,
                        OutsideSec = 0f,
                        InsideSec = 0f,
                        StepSec = 5f,
                        ReturnOrbitSec = 0f,
                        LandOnMoon = false,
                    };
            }
        }
    }
}
