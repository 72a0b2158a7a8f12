/*
 * The setting types that Settings binds and the runner and window read: the preset, the test
 * mode, the weather override, the dashboard theme, and the phase durations a preset maps to.
 */
namespace BelmeNia
{
    internal enum BenchPreset { Quick, Standard, Stress, OrbitOnly }

    internal enum BenchMode { Full, MoonsOnly, InteriorsOnly }

    /// <summary>None forces clear skies and Default keeps the moon's own; the rest are matched by
    /// name to the game's LevelWeatherType.</summary>
    internal enum BenchWeather { None, Default, DustClouds, Rainy, Stormy, Foggy, Flooded, Eclipsed }

    internal enum BenchTheme { Original, TerminalGreen, Cyan }

    /// <summary>Phase durations in seconds for one preset (see Settings.GetTiming).</summary>
    internal sealed class PresetTiming
    {
        internal string Label;
        internal string Summary;
        internal float OrbitSec;
        internal float OutsideSec;
        internal float InsideSec;
        internal float StepSec;
        internal float ReturnOrbitSec;
        internal bool LandOnMoon;
    }
}
