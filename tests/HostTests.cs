/*
 * Runs the plug-in end to end through the host driver: Game starts it once in a random temp root,
 * and each test then clicks, sends keys, steps frames or waits for a run before checking the saved
 * reports and the shown text. All tests share that host and its settings, so parallel runs are
 * turned off for the assembly. Each test ends by pressing the hotkey, which the first test shows
 * hides the window.
 */
using System.IO;
using System.Linq;
using BelmeNia;
using Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Starts the plug-in once per test run through the host driver, as the start command does.</summary>
static class Game
{
    /// <summary>
    /// A new random folder under the temp path on each test run, used as the game root for the
    /// config and the reports.
    /// </summary>
    public static readonly string Root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    static bool _started;

    /// <summary>
    /// Takes the most recently written .json in the runs folder, skipping names containing _IMP_;
    /// Last throws when no such file is left.
    /// </summary>
    public static BenchmarkReport Newest() => BenchJson.DeserializeReport(File.ReadAllText(
        Directory.GetFiles(ReportStore.RunsDir, "*.json").Where(f => !f.Contains("_IMP_")).OrderBy(f => File.GetLastWriteTimeUtc(f)).Last()));

    public static void Start()
    {
        // Once the host has started, later calls return at once; the tests run one at a time, so
        // the flag needs no lock.
        if (_started) return;
        _started = true;
        Host.Out = TextWriter.Null;
        Host.Start(Root, typeof(Plugin).Assembly.Location);
    }
}

public class HostTests
{
    [Fact]
    public void StartBindsConfigAndPutsBenchmarkOnTheMenu()
    {
        Game.Start();
        Assert.True(File.Exists(Path.Combine(Game.Root, "BepInEx", "config", "belmenia.cfg")));
        Assert.Contains("[> BENCHMARK]", Host.Show());
        Assert.True(Host.Click("BENCHMARK"));
        Assert.Contains("[HISTORY (", Host.Show());
        Host.Command("key " + Settings.Hotkey.Value);
        Assert.DoesNotContain("[HISTORY (", Host.Show());
    }
}

public class RunTests
{
    [Fact]
    public void QuickRunOnTwoMoonsSavesAReportAndShowsResults()
    {
        Game.Start();
        Settings.Mode.Value = BenchMode.Full;
        Settings.Preset.Value = BenchPreset.Quick;
        Settings.SetSelectedMoons(new[] { "Experimentation", "Assurance" });
        int before = Directory.GetFiles(ReportStore.RunsDir, "*.json").Length;
        if (!Host.Show().Contains("[HISTORY (")) Host.Click("BENCHMARK");
        Host.Click("RUN BENCHMARK");
        Assert.True(Host.Click("START BENCHMARK"));
        Host.WaitRun();
        Assert.Equal(before + 1, Directory.GetFiles(ReportStore.RunsDir, "*.json").Length);
        var r = Game.Newest();
        // The short names in the settings come back as the report's full moon names, in the
        // selected order.
        Assert.Equal(new[] { "41 Experimentation", "220 Assurance" }, r.Moons.Select(m => m.Moon));
        Assert.All(new[] { r.Orbit, r.Outside, r.Inside, r.ReturnOrbit }, p => Assert.True(p.Frames > 0));
        Assert.True(r.MemReturnOrbit.TotalUsedMb > 0);
        Assert.Contains("BENCHMARK COMPLETE", Host.Show());
        Host.Command("key " + Settings.Hotkey.Value);
    }
}

public class RunFaultTests
{
    [Fact]
    public void SkippedFirstAndLastMoonsStillFillStatsAndReturnOrbit()
    {
        Game.Start();
        Settings.Mode.Value = BenchMode.Full;
        Settings.Preset.Value = BenchPreset.Quick;
        // Nowhere and Elsewhere match no moon, so the first and last entries are skipped and only
        // Assurance runs; return orbit must still get frames.
        Settings.SetSelectedMoons(new[] { "Nowhere", "Assurance", "Elsewhere" });
        BenchRunner.StartRun();
        Host.WaitRun();
        var r = Game.Newest();
        Assert.Equal("220 Assurance", r.Moons.Single().Moon);
        Assert.Equal("Level2Flow", r.InteriorName);
        Assert.True(r.ReturnOrbit.Frames > 0);
        Host.Command("key " + Settings.Hotkey.Value);
    }

    [Fact]
    public void AnEmptyPreviousSaveNameIsRestoredAfterTheRun()
    {
        Game.Start();
        Settings.Preset.Value = BenchPreset.OrbitOnly;
        // An empty save name must come back empty after the run; a non-empty one is then set for
        // the tests that follow.
        GameNetworkManager.Instance.currentSaveFileName = "";
        BenchRunner.StartRun();
        Host.WaitRun();
        Assert.Equal("", GameNetworkManager.Instance.currentSaveFileName);
        GameNetworkManager.Instance.currentSaveFileName = "LCSaveFile1";
        Host.Command("key " + Settings.Hotkey.Value);
    }
}

public class AbortTests
{
    [Fact]
    public void HotkeyDuringOrbitAbortsAndKeepsThePartialOrbit()
    {
        Game.Start();
        Settings.Preset.Value = BenchPreset.Quick;
        int before = Directory.GetFiles(ReportStore.RunsDir, "*.json").Length;
        BenchRunner.StartRun();
        // Steps single frames until the phase reads ORBIT, giving up after 2000 so a stuck run
        // cannot hang the test, then 60 more so orbit has samples before the hotkey aborts.
        for (int i = 0; i < 2000 && BenchRunner.PhaseLabel != "ORBIT"; i++) Host.Frames(1);
        Host.Frames(60);
        Host.Command("key " + Settings.Hotkey.Value);
        Host.WaitRun();
        Assert.Equal(before + 1, Directory.GetFiles(ReportStore.RunsDir, "*.json").Length);
        var r = Game.Newest();
        Assert.True(r.Orbit.Frames > 0);
        Assert.Empty(r.Moons);
        Host.Command("key " + Settings.Hotkey.Value);
    }
}

public class QueueTests
{
    /// <summary>
    /// Sets the mode, runs to the end, hides the window and returns the report that run saved.
    /// </summary>
    static BenchmarkReport Run(BenchMode mode)
    {
        Settings.Mode.Value = mode;
        BenchRunner.StartRun();
        Host.WaitRun();
        Host.Command("key " + Settings.Hotkey.Value);
        return Game.Newest();
    }

    [Fact]
    public void EachModeBuildsItsQueue()
    {
        Game.Start();
        Settings.Preset.Value = BenchPreset.Quick;
        Settings.SetSelectedMoons(new[] { "Vow", "March" });
        // In InteriorsOnly the Auto entry gives no run of its own, leaving two; in Full each moon
        // runs once and both report Level2Flow.
        Settings.SetSelectedInteriors(new[] { "Auto", "Level2Flow", "Level3Flow" });
        var interiors = Run(BenchMode.InteriorsOnly);
        Assert.Equal(new[] { "Level2Flow", "Level3Flow" }, interiors.Moons.Select(m => m.InteriorName));
        var full = Run(BenchMode.Full);
        Assert.Equal(new[] { "Level2Flow", "Level2Flow" }, full.Moons.Select(m => m.InteriorName));
        Assert.Equal(new[] { "56 Vow", "61 March" }, full.Moons.Select(m => m.Moon));
        var moonsOnly = Run(BenchMode.MoonsOnly);
        Assert.Equal(2, moonsOnly.Moons.Length);
        Assert.Equal(0, moonsOnly.Inside.Frames);
        Settings.Preset.Value = BenchPreset.OrbitOnly;
        var orbit = Run(BenchMode.Full);
        Assert.Empty(orbit.Moons);
        Assert.True(orbit.Orbit.Frames > 0);
    }
}
