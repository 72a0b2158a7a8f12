using System.IO;
using BelmeNia;
using Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Starts the plug-in once per test run through the host driver, as the start command does.</summary>
static class Game
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    static bool _started;

    public static void Start()
    {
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
