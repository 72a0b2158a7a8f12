/*
 * Drives the benchmark window by clicking labelled buttons and reading the shown text: run-tab
 * buttons must change and save Settings, the history tab must sort by average FPS, and the results
 * tab must show deltas against a baseline and narrow its graph to one zone. Saved reports are
 * deleted again, and each test ends by pressing the hotkey to hide the window.
 */
using System.IO;
using System.Linq;
using BelmeNia;
using Stubs;
using Xunit;

public class WindowTests
{
    [Fact]
    public void RunTabControlsChangeTheSavedSettings()
    {
        Game.Start();
        if (!Host.Show().Contains("[HISTORY (")) Host.Click("BENCHMARK");
        Host.Click("RUN BENCHMARK");
        Settings.Theme.Value = BenchTheme.Cyan;
        Host.Click("RESULTS");
        // After leaving the run tab and returning with Cyan set, the theme button is expected to
        // read THEME: CYAN, and Ui.Main is captured under that theme.
        Host.Click("RUN BENCHMARK");
        var cyan = Ui.Main;
        Assert.True(Host.Click("THEME: CYAN"));
        Assert.NotEqual(cyan, Ui.Main);
        // One click moves the theme from Cyan to Original and changes Ui.Main.
        Assert.Equal(BenchTheme.Original, Settings.Theme.Value);
        Assert.True(Host.Click("MOONS ONLY"));
        Assert.True(Host.Click("ALL VANILLA"));
        Assert.Equal(BenchMode.MoonsOnly, Settings.Mode.Value);
        // ALL VANILLA is expected to select 11 moons, and RESET TO 1 to leave one.
        Assert.Equal(11, Settings.SelectedMoonList().Count);
        Assert.True(Host.Click("RESET TO 1"));
        Assert.Single(Settings.SelectedMoonList());
        // The cfg is read from disk, so the clicks alone must have written these values.
        string cfg = File.ReadAllText(Path.Combine(Game.Root, "BepInEx", "config", "belmenia.cfg"));
        Assert.Contains("Test mode = MoonsOnly", cfg);
        Assert.Contains("Theme = Original", cfg);
        Host.Command("key " + Settings.Hotkey.Value);
    }
}

public class HistoryTabTests
{
    [Fact]
    public void AvgFpsSortOrdersTheRunList()
    {
        Game.Start();
        foreach (var (id, fps) in new[] { ("20250101-000001", 30f), ("20250101-000002", 90f), ("20250101-000003", 60f) })
        {
            var r = new BenchmarkReport { Id = id, Timestamp = id, Preset = "QUICK", MoonActual = "Sorted " + fps };
            r.Overall.AvgFps = fps;
            r.Overall.Frames = 100;
            ReportStore.Save(r);
        }
        if (!Host.Show().Contains("[HISTORY (")) Host.Click("BENCHMARK");
        Host.Click("HISTORY (");
        Host.Click("AVG FPS");
        string shown = Host.Show();
        try
        {
            // IndexOf gives -1 for missing text, so the >= 0 check requires Sorted 90 to be shown,
            // and a missing Sorted 30 fails the second check the same way.
            Assert.True(shown.IndexOf("Sorted 90") >= 0 && shown.IndexOf("Sorted 90") < shown.IndexOf("Sorted 60"), shown);
            Assert.True(shown.IndexOf("Sorted 60") < shown.IndexOf("Sorted 30"));
        }
        finally
        {
            // ToList copies the matches before any Delete call, so the loop does not enumerate
            // ReportStore.All while deleting.
            foreach (var r in ReportStore.All.Where(x => x.MoonActual.StartsWith("Sorted")).ToList()) ReportStore.Delete(r);
            Host.Command("key " + Settings.Hotkey.Value);
        }
    }
}

public class ResultsTabTests
{
    [Fact]
    public void CompareAgainstABaselineShowsTheDeltas()
    {
        Game.Start();
        BenchmarkReport Make(string id, float fps)
        {
            var r = new BenchmarkReport { Id = id, Timestamp = id, Preset = "QUICK", MoonActual = "Compared moon" };
            r.Overall.AvgFps = fps;
            r.Overall.Frames = 100;
            ReportStore.Save(r);
            return r;
        }
        // Both reports share a moon name; against the 50 FPS baseline the 60 FPS run gains 10 FPS,
        // and 10 / 50 gives the +20% checked below.
        var baseline = Make("20990102-000001", 50f);
        var current = Make("20250102-000002", 60f);
        try
        {
            // A baseline kept from an earlier test is cleared first, so the same-moon run is picked.
            BenchUi.OpenResults(current);
            Host.Click("CLEAR");
            BenchUi.OpenResults(current);
            Host.Frames(2);
            Assert.Contains("+10.0 FPS (+20%)", Host.Show());
            Assert.True(Host.Click("CLEAR"));
            Assert.DoesNotContain("+10.0 FPS", Host.Show());
        }
        finally
        {
            ReportStore.Delete(baseline);
            ReportStore.Delete(current);
            Host.Command("key " + Settings.Hotkey.Value);
        }
    }

    [Fact]
    public void GraphScopeButtonsNarrowTheZones()
    {
        Game.Start();
        // Each zone differs only in duration, and 10 + 15 + 35 + 10 s adds up to the 70 s Overall.
        PhaseStats Phase(string name, float sec) => new PhaseStats { Name = name, DurationSec = sec, Frames = 60, AvgFps = 60f, TimelineMs = new[] { 16f, 17f, 16f } };
        var r = new BenchmarkReport { Id = "20250103-000001", Timestamp = "20250103-000001", Preset = "QUICK", MoonActual = "Graph moon" };
        r.Overall = Phase("Overall", 70f);
        r.Orbit = Phase("Orbit", 10f);
        r.Outside = Phase("Outside", 15f);
        r.Inside = Phase("Inside", 35f);
        r.ReturnOrbit = Phase("ReturnOrbit", 10f);
        BenchUi.OpenResults(r);
        Host.Frames(2);
        string all = Host.Show();
        Assert.Contains("ORBIT (10s)", all);
        Assert.Contains("INSIDE (35s)", all);
        var hover = UnityEngine.Object.FindObjectsOfType<GraphHover>().Single();
        var area = ((UnityEngine.RectTransform)hover.transform).WorldRect;
        // The pointer sits 95% across at mid height: 0.95 × 70 s = 66.5 s, inside the last zone,
        // which starts at 10 + 15 + 35 = 60 s, so the readout names RETURN.
        hover.OnPointerMove(new UnityEngine.EventSystems.PointerEventData { position = new UnityEngine.Vector2(area.xMin + area.width * 0.95f, area.yMin + area.height * 0.5f) });
        Host.Frames(1);
        Assert.Contains("@ 66.5 s  ·  RETURN  ·  ", Host.Show());
        Assert.True(Host.Click("INSIDE"));
        string inside = Host.Show();
        Assert.Contains("INSIDE (35s)", inside);
        Assert.DoesNotContain("OUTSIDE (15s)", inside);
        Host.Command("key " + Settings.Hotkey.Value);
    }
}
