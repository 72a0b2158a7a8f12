/*
 * Checks that a report survives a BenchJson round trip and that Settings changes survive rebinding
 * to the same cfg file.
 */
using System.IO;
using BelmeNia;
using BepInEx.Configuration;
using Xunit;

public class ReportTests
{
    [Fact]
    public void ReportWrittenByBenchJsonReadsBackEqual()
    {
        var r = new BenchmarkReport { Id = "r1", Preset = "QUICK", MoonActual = "Titan", Seed = 7, Weather = "Rainy \"heavy\"" };
        r.Overall.AvgFps = 61.5f;
        r.Moons = new[] { new MoonRunStats { Moon = "Titan", InteriorName = "Mansion" } };
        string json = BenchJson.SerializeReport(r);
        var back = BenchJson.DeserializeReport(json);
        Assert.Equal("Rainy \"heavy\"", back.Weather);
        Assert.Equal("Mansion", back.Moons[0].InteriorName);
        // Writing the read-back report must reproduce the first text exactly.
        Assert.Equal(json, BenchJson.SerializeReport(back));
    }

    [Fact]
    public void SettingsKeepAChangedValueInTheCfg()
    {
        string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "belmenia.cfg");
        Settings.Bind(new ConfigFile(path));
        Settings.ToggleMoon("Titan");
        Settings.Preset.Value = BenchPreset.Stress;
        Settings.Bind(new ConfigFile(path));
        // A fresh cfg is expected to start with Experimentation selected.
        Assert.Equal(new[] { "Experimentation", "Titan" }, Settings.SelectedMoonList());
        Assert.Equal(BenchPreset.Stress, Settings.Preset.Value);
        // Rebinds to the plug-in's config when the host is running, so later tests are not left on
        // this temporary file.
        if (Plugin.Instance != null) Settings.Bind(Plugin.Instance.Config);
    }
}
