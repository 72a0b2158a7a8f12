/*
 * Binds the plugin's options to BepInEx config entries, which are null until Bind runs, so Bind
 * must come before any other member is used. The moon selection is stored as one comma-separated
 * string. SelectedMoonList parses it, SetSelectedMoons writes it back, and ToggleMoon combines
 * both to add or remove a single moon. GetTiming maps each preset to its phase durations.
 */
using BepInEx.Configuration;

using System.Collections.Generic;

using System.Linq;

using UnityEngine.InputSystem;



namespace BelmeNia

{

    /// <summary>Plugin settings bound to the BepInEx config ([Benchmark] / [UI] / [Controls] sections).</summary>

    internal static partial class Settings

    {

        internal static ConfigEntry<BenchPreset> Preset;

        internal static ConfigEntry<string> Moons;

        internal static ConfigEntry<BenchWeather> Weather;

        internal static ConfigEntry<int> Seed;

        internal static ConfigEntry<string> RunTag;

        internal static ConfigEntry<bool> IncludeGameRules;

        internal static ConfigEntry<bool> CameraPan;

        internal static ConfigEntry<BenchTheme> Theme;

        internal static ConfigEntry<Key> Hotkey;



        internal static void Bind(ConfigFile config)

        {

            Preset = config.Bind("Benchmark", "Preset", BenchPreset.Quick,

                "Benchmark preset: Quick (~2 min/moon, 45s inside), Standard (~3.5 min/moon, 90s inside), Stress (~5 min/moon, 150s inside), or OrbitOnly (30s ship check).");

            Moons = config.Bind("Benchmark", "Selected moons", "Experimentation",

                "Comma-separated list of moons to benchmark in sequence (supports vanilla moons and modded moons).");

            Weather = config.Bind("Benchmark", "Weather", BenchWeather.None,

                "Weather override for deterministic runs (None = Clear, or Default to keep each moon's rolled weather).");

            // The acceptable range restricts the seed to 1–99999999.
            Seed = config.Bind("Benchmark", "Map seed", 424242,

                new ConfigDescription("Fixed map seed for repeatable apples-to-apples comparisons.", new AcceptableValueRange<int>(1, 99999999)));

            RunTag = config.Bind("Benchmark", "Run label", "",

                "Optional short label stamped onto the benchmark report & log filename (e.g. 'Before', 'After', 'Stress').");

            IncludeGameRules = config.Bind("Benchmark", "Include game rules", false,

                "OFF (default): isolates the benchmark from RallaVel overrides (extra mines, enemy/trap/scrap multipliers) for clean apples-to-apples results. ON: includes your active RallaVel setup for real-world stress testing.");

            CameraPan = config.Bind("Benchmark", "Smooth camera pan", true,

                "Gently rotates the camera during Orbit, Outside, and Inside phases so culling, shadows, and lighting are realistically exercised.");

            Theme = config.Bind("UI", "Theme", BenchTheme.Original, "Dashboard color theme: Original (Lethal Company orange/red terminal), TerminalGreen, or Cyan.");

            Hotkey = config.Bind("Controls", "Benchmark key", Key.F9, "Hotkey to open/close the Benchmark dashboard in the Main Menu, or abort an active benchmark run.");

        }



        internal static List<string> SelectedMoonList()

        {

            // Splits on both ',' and ';', trims, drops empties and removes case-insensitive
            // duplicates, keeping the first spelling. Example: "Titan; titan,,Rend" gives
            // ["Titan", "Rend"].
            List<string> list = (Moons.Value ?? "").Split(new[] { ',', ';' }, System.StringSplitOptions.RemoveEmptyEntries)

                .Select(s => s.Trim()).Where(s => s.Length > 0).Distinct(System.StringComparer.OrdinalIgnoreCase).ToList();

            // An empty setting falls back to "Experimentation", so callers always get at least one
            // moon.
            if (list.Count == 0) list.Add("Experimentation");

            return list;

        }



        internal static void SetSelectedMoons(IEnumerable<string> moons)

        {

            List<string> unique = moons.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()).Distinct(System.StringComparer.OrdinalIgnoreCase).ToList();

            // Writing Value updates the bound config entry; an empty result stores
            // "Experimentation", matching the fallback in SelectedMoonList.
            Moons.Value = unique.Count > 0 ? string.Join(",", unique) : "Experimentation";

        }



        internal static void ToggleMoon(string query)

        {

            if (string.IsNullOrWhiteSpace(query)) return;

            List<string> current = SelectedMoonList();

            // The match is case-insensitive, so toggling "titan" removes a stored "Titan".
            int idx = current.FindIndex(m => string.Equals(m, query, System.StringComparison.OrdinalIgnoreCase));

            if (idx >= 0)

            {

                // The last remaining moon is never removed, so toggling the only selected moon
                // does nothing.
                if (current.Count > 1) current.RemoveAt(idx);

            }

            else current.Add(query);

            SetSelectedMoons(current);

        }



        /// <summary>
        /// Any value other than Quick, Standard or Stress, including OrbitOnly, gets the orbit-only
        /// timing: no landing, and zero outside, inside and return durations.
        /// </summary>
        internal static PresetTiming GetTiming(BenchPreset preset) => preset switch

        {

            BenchPreset.Quick => new PresetTiming

            {

                Label = "QUICK",

                Summary = "10s orbit · 10s outside · 45s inside (5s steps) · 10s return (~2m/moon)",

                OrbitSec = 10f, OutsideSec = 10f, InsideSec = 45f, StepSec = 5f, ReturnOrbitSec = 10f, LandOnMoon = true

            },

            BenchPreset.Standard => new PresetTiming

            {

                Label = "STANDARD",

                Summary = "15s orbit · 20s outside · 90s inside (5s steps) · 15s return (~3.5m/moon)",

                OrbitSec = 15f, OutsideSec = 20f, InsideSec = 90f, StepSec = 5f, ReturnOrbitSec = 15f, LandOnMoon = true

            },

            BenchPreset.Stress => new PresetTiming

            {

                Label = "STRESS",

                Summary = "15s orbit · 30s outside · 150s inside (4s steps) · 20s return (~5m/moon)",

                OrbitSec = 15f, OutsideSec = 30f, InsideSec = 150f, StepSec = 4f, ReturnOrbitSec = 20f, LandOnMoon = true

            },

            _ => new PresetTiming

            {

                Label = "ORBIT ONLY",

                Summary = "30s ship orbit FPS & RAM check — no landing (~45 sec)",

                OrbitSec = 30f, OutsideSec = 0f, InsideSec = 0f, StepSec = 5f, ReturnOrbitSec = 0f, LandOnMoon = false

            }

        };

    }

}
