/*
 * Exercises ReportStore saving, reloading and deleting a report, and importing reports pasted
 * through GUIUtility.systemCopyBuffer, where refused pastes must not add to the store.
 */
using System.IO;
using System.Linq;
using BelmeNia;
using UnityEngine;
using Xunit;

public class StoreTests
{
    [Fact]
    public void SavedReportReloadsAndDeletes()
    {
        Game.Start();
        var r = new BenchmarkReport { Id = "20260101-000001", Preset = "QUICK", MoonActual = "56 Vow" };
        r.Overall.AvgFps = 42f;
        ReportStore.Save(r);
        ReportStore.Reload();
        var back = ReportStore.All.Single(x => x.Id == r.Id);
        Assert.Equal(42f, back.Overall.AvgFps);
        ReportStore.Delete(back);
        ReportStore.Reload();
        Assert.DoesNotContain(ReportStore.All, x => x.Id == r.Id);
    }

    [Fact]
    public void PasteImportRefusesEmptyBadMissingAndRepeats()
    {
        Game.Start();
        // Sets the clipboard, tries an import and returns only its message.
        string Paste(string text)
        {
            GUIUtility.systemCopyBuffer = text;
            ReportStore.TryImportFromClipboard(out _, out string message);
            return message;
        }
        Assert.StartsWith("Clipboard is empty", Paste(""), System.StringComparison.OrdinalIgnoreCase);
        int count = ReportStore.All.Count;
        Assert.NotNull(Paste("{ not json"));
        // A path to a missing file is refused, like bad JSON.
        Assert.NotNull(Paste(Path.Combine(Game.Root, "missing.json")));
        Assert.Equal(count, ReportStore.All.Count);
        var other = new BenchmarkReport { Id = "20260101-000002", ProfileName = "someone-else", Preset = "QUICK" };
        // With Overall.Frames left unset the report is refused as invalid; the same report with
        // 600 frames imports.
        Assert.Contains("not contain valid", Paste(BenchJson.SerializeReport(other)), System.StringComparison.OrdinalIgnoreCase);
        other.Overall.Frames = 600;
        string json = BenchJson.SerializeReport(other);
        Assert.StartsWith("Imported", Paste(json), System.StringComparison.OrdinalIgnoreCase);
        Assert.Equal(count + 1, ReportStore.All.Count);
        // Pasting the same text again is refused as already present, leaving the count one above
        // the start.
        Assert.Contains("already", Paste(json), System.StringComparison.OrdinalIgnoreCase);
        Assert.Equal(count + 1, ReportStore.All.Count);
    }
}
