using System.IO;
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
        Host.Click("RUN BENCHMARK");
        Assert.True(Host.Click("THEME: CYAN"));
        Assert.Equal(BenchTheme.Original, Settings.Theme.Value);
        Assert.True(Host.Click("MOONS ONLY"));
        Assert.True(Host.Click("ALL VANILLA"));
        Assert.Equal(BenchMode.MoonsOnly, Settings.Mode.Value);
        Assert.Equal(11, Settings.SelectedMoonList().Count);
        Assert.True(Host.Click("RESET TO 1"));
        Assert.Single(Settings.SelectedMoonList());
        string cfg = File.ReadAllText(Path.Combine(Game.Root, "BepInEx", "config", "belmenia.cfg"));
        Assert.Contains("Test mode = MoonsOnly", cfg);
        Assert.Contains("Theme = Original", cfg);
        Host.Command("key " + Settings.Hotkey.Value);
    }
}
