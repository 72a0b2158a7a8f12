/*
 * Keeps benchmark reports on disk and in a lazily filled in-memory list. Save writes a text log
 * and JSON pair into the runs folder, copies the JSON to a shared export folder, appends a
 * one-line summary to the history log, and then adds the report to the list. Reload rebuilds the
 * list from the runs folder; when a stored report has no usable average FPS, it re-reads the stats
 * from its text log with TryRecoverFromText and rewrites the JSON. ScanExternalRuns lists runs in
 * the shared folder, and ImportReport copies them in, either directly or through
 * TryImportFromClipboard. Normalize runs before a report is written or cached, so the formatting
 * code can read the phase and memory fields directly; FormatTextLog and FormatMarkdown render a
 * report as the text log layout or as a Markdown summary.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using UnityEngine;

namespace BelmeNia
{
    internal static partial class ReportStore
    {
        /// <summary>
        /// Computed once by CurrentProfileName and then reused for the rest of the process; nothing
        /// in this class resets it.
        /// </summary>
        private static string _profileName;

        /// <summary>
        /// Holds reports newest-first: Reload fills it in descending file-name order, and Save and
        /// ImportReport insert at index 0.
        /// </summary>
        private static readonly List<BenchmarkReport> _cache = new List<BenchmarkReport>();
        /// <summary>
        /// Once Reload sets this it stays true, so All, Save and ImportReport trigger at most one
        /// automatic reload; any later refresh needs an explicit Reload call.
        /// </summary>
        private static bool _loaded;

        /// <summary>
        /// All local files live under the BepInEx root: RunsDir holds the paired .txt and .json
        /// file for each run, and HistoryLog only ever gets lines appended.
        /// </summary>
        internal static string RootDir => Path.Combine(Paths.BepInExRootPath, "BelmeNia");
        internal static string RunsDir => Path.Combine(RootDir, "runs");
        internal static string HistoryLog => Path.Combine(RootDir, "history.log");

        /// <summary>Shared folder other players (Thunderstore Direct / Steam / Local) can drop benchmark JSON into for comparison.</summary>
        internal static string SharedDir => Path.Combine(Application.persistentDataPath, "BelmeNia", "exports");

        /// <summary>
        /// Labels this installation by the name of the folder that contains the BepInEx root. One
        /// specific folder name maps to a fixed label, and any other non-blank name is used as is.
        /// For example, a root of X/MyProfile/BepInEx gives "MyProfile". If the path has no parent
        /// or throws, the label is "Local".
        /// </summary>
        internal static string CurrentProfileName
        {
            get
            {
                if (!string.IsNullOrEmpty(_profileName))
                    return _profileName;
                // Exceptions from path handling are swallowed, so the getter never throws and the
                // "Local" fallback below applies.
                try
                {
                    var root = Paths.BepInExRootPath;
                    var gameDir = Directory.GetParent(root);
                    if (gameDir != null)
                    {
                        var nm = gameDir.Name;
                        if (string.Equals(nm, "Lethal Company", StringComparison.OrdinalIgnoreCase))
                            _profileName = "Steam (Direct)";
                        else if (!string.IsNullOrWhiteSpace(nm))
                            _profileName = nm;
                    }
                }
                catch { }
                if (string.IsNullOrEmpty(_profileName))
                    _profileName = "Local";
                return _profileName;
            }
        }

        /// <summary>
        /// The first access loads from disk. After that it returns the same live list, which
        /// Reload, Save, ImportReport and Delete change in place, so a caller holding it sees those
        /// changes.
        /// </summary>
        internal static IReadOnlyList<BenchmarkReport> All
        {
            get
            {
                if (!_loaded)
                    Reload();
                return _cache;
            }
        }

        /// <summary>
        /// CreateDirectory does nothing for folders that already exist. Errors are swallowed here,
        /// so any problem shows up later as a failed read or write.
        /// </summary>
        internal static void EnsureFolders()
        {
            try
            {
                Directory.CreateDirectory(RootDir);
                Directory.CreateDirectory(RunsDir);
                Directory.CreateDirectory(SharedDir);
            }
            catch { }
        }

        /// <summary>
        /// Replaces null sub-objects with empty instances so later code can dereference Overall,
        /// Inside, MemLanded and the rest without checks. It also sets a profile when none is
        /// stored. The fallback depends on the caller: the local profile for own runs, "Exported"
        /// for scanned shared files, and the source label or "Imported" for imports. The report is
        /// changed in place.
        /// </summary>
        private static void Normalize(BenchmarkReport r, string fallbackProfile)
        {
            if (r == null) return;
            if (string.IsNullOrWhiteSpace(r.ProfileName))
                r.ProfileName = fallbackProfile ?? CurrentProfileName;
            if (r.Overall == null) r.Overall = new PhaseStats();
            if (r.Orbit == null) r.Orbit = new PhaseStats();
            if (r.Outside == null) r.Outside = new PhaseStats();
            if (r.Inside == null) r.Inside = new PhaseStats();
            if (r.ReturnOrbit == null) r.ReturnOrbit = new PhaseStats();
            if (r.MemMenu == null) r.MemMenu = new MemorySnapshot();
            if (r.MemOrbit == null) r.MemOrbit = new MemorySnapshot();
            if (r.MemLanded == null) r.MemLanded = new MemorySnapshot();
            if (r.MemMoonEnd == null) r.MemMoonEnd = new MemorySnapshot();
            if (r.MemReturnOrbit == null) r.MemReturnOrbit = new MemorySnapshot();
            if (r.Moons == null) r.Moons = Array.Empty<MoonRunStats>();
        }

        /// <summary>
        /// Rebuilds the cache from every *.json file in RunsDir. Files that fail to parse or lack
        /// an Id are skipped silently. Each kept report gets its JsonPath from where it was found,
        /// so the stored path does not have to be right.
        /// </summary>
        internal static void Reload()
        {
            // Set before the work, so a failure part-way still counts as loaded and All does not
            // retry on every access.
            _loaded = true;
            _cache.Clear();
            EnsureFolders();
            try
            {
                // Files are sorted by name, descending and ignoring case. Names begin with the run
                // Id, so Ids in the yyyyMMdd-HHmmss form that ImportReport generates come out
                // newest first.
                var files = Directory.GetFiles(RunsDir, "*.json")
                    .OrderByDescending(f => f, StringComparer.OrdinalIgnoreCase);
                foreach (var file in files)
                {
                    try
                    {
                        var json = File.ReadAllText(file, Encoding.UTF8);
                        var r = BenchJson.DeserializeReport(json);
                        if (r == null || string.IsNullOrEmpty(r.Id)) continue;
                        r.JsonPath = file;
                        // When the stored LogPath is empty or no longer exists, the .txt file with
                        // the same base name beside the JSON is used if it is present.
                        if (string.IsNullOrEmpty(r.LogPath) || !File.Exists(r.LogPath))
                        {
                            var log = Path.ChangeExtension(file, ".txt");
                            if (File.Exists(log)) r.LogPath = log;
                        }
                        Normalize(r, CurrentProfileName);
                        // An average of 0.01 FPS or less marks a report whose stats were not
                        // stored. If its text log exists, the stats are parsed back out of it, and
                        // on success the JSON is rewritten with them. A failed rewrite is ignored,
                        // but the recovered values still stay in memory.
                        if (r.Overall.AvgFps <= 0.01f && !string.IsNullOrEmpty(r.LogPath) && File.Exists(r.LogPath))
                        {
                            if (TryRecoverFromText(r, File.ReadAllText(r.LogPath, Encoding.UTF8)))
                            {
                                try { File.WriteAllText(file, BenchJson.SerializeReport(r), Encoding.UTF8); } catch { }
                            }
                        }
                        _cache.Add(r);
                    }
                    catch { /* skip corrupt file */ }
                }
            }
            catch { }
        }

        /// <summary>
        /// Stores a freshly finished run: writes the text log and JSON into RunsDir, exports a copy
        /// to SharedDir, appends a history line, and puts the report into the cache. A failed write
        /// is logged as a warning instead of being thrown, and the report is still added to the
        /// cache afterwards.
        /// </summary>
        internal static void Save(BenchmarkReport r)
        {
            if (r == null) return;
            EnsureFolders();
            Normalize(r, CurrentProfileName);

            // A multi-moon run is tagged by its moon count, so 3 moons gives "3-moons". Otherwise
            // the tag is the actual moon name after MoonCatalog.StripNumberPrefix, or the
            // requested moon when no actual one is set, sanitized either way.
            string phaseTag = r.Moons != null && r.Moons.Length > 1
                ? $"{r.Moons.Length}-moons"
                : Sanitize(string.IsNullOrEmpty(r.MoonActual) ? r.MoonRequested : MoonCatalog.StripNumberPrefix(r.MoonActual));
            string tag = Sanitize(r.Tag);
            // The base name is Id_Preset_moon plus an optional _Tag, where preset, moon and tag go
            // through Sanitize. For example, Id "A", preset "High", moon "Moon" and tag "gpu test"
            // give "A_High_Moon_gpu-test". The Id is used unsanitized here, unlike in
            // ImportReport.
            string fileBase = $"{r.Id}_{Sanitize(r.Preset)}_{phaseTag}" + (string.IsNullOrEmpty(tag) ? "" : $"_{tag}");

            // Both paths are stored on the report so that Delete can remove the files and Reload
            // can find the log again.
            r.LogPath = Path.Combine(RunsDir, fileBase + ".txt");
            r.JsonPath = Path.Combine(RunsDir, fileBase + ".json");

            try
            {
                File.WriteAllText(r.LogPath, FormatTextLog(r), Encoding.UTF8);
                File.WriteAllText(r.JsonPath, BenchJson.SerializeReport(r), Encoding.UTF8);

                // The export runs only after both local files are written. ExportToShared catches
                // its own errors and returns null, so a failed export still lets the history line
                // be written.
                ExportToShared(r);

                // Negative field widths left-align, which keeps the columns of the history log
                // lined up. Overall and MemLanded are non-null here because Normalize ran above.
                string line =
                    $"{r.Timestamp} | {r.ProfileName,-18} | {r.Preset,-10} | {r.MoonActual,-18} | Seed {r.Seed,-8} | Rules: {r.GameRules,-18} | " +
                    $"Avg {r.Overall.AvgFps,5:0.0} FPS | 1% {r.Overall.Low1Fps,5:0.0} | 0.1% {r.Overall.Low01Fps,5:0.0} | " +
                    $"Max {r.Overall.MaxMs,5:0.0} ms | PeakRAM {r.PeakWorkingSetMb,5} MB | Audio {r.MemLanded.UnpackedAudioMb,4} MB | " +
                    $"Mods {r.ModCount}" + (string.IsNullOrEmpty(r.Tag) ? "" : $" | Tag: {r.Tag}");
                File.AppendAllText(HistoryLog, line + Environment.NewLine, Encoding.UTF8);
                Plugin.Log.LogInfo("Benchmark saved: " + r.LogPath);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Failed to save benchmark report: " + ex.Message);
            }

            // If the cache was never loaded, a full Reload picks up this run from disk along with
            // all the others. Otherwise the run is inserted at the front, which keeps the
            // newest-first order without rereading the folder.
            if (!_loaded) Reload();
            else _cache.Insert(0, r);
        }

        /// <summary>
        /// Writes the report's JSON to SharedDir under a name that starts with the sanitized
        /// profile, so runs with the same Id from differently named profiles land in separate
        /// files. Exporting the same run again overwrites its earlier file. Returns the written
        /// path, or null on failure.
        /// </summary>
        internal static string ExportToShared(BenchmarkReport r)
        {
            if (r == null) return null;
            EnsureFolders();
            Normalize(r, CurrentProfileName);
            var profile = Sanitize(r.ProfileName);
            // Sanitize yields "" for a blank name or for one made only of dropped characters, such
            // as "!!!".
            if (string.IsNullOrEmpty(profile)) profile = "Local";
            var phaseTag = r.Moons != null && r.Moons.Length > 1
                ? $"{r.Moons.Length}-moons"
                : Sanitize(string.IsNullOrEmpty(r.MoonActual) ? r.MoonRequested : MoonCatalog.StripNumberPrefix(r.MoonActual));
            string name = $"{profile}_{Sanitize(r.Id)}_{Sanitize(r.Preset)}_{phaseTag}.json";
            var dest = Path.Combine(SharedDir, name);
            try
            {
                File.WriteAllText(dest, BenchJson.SerializeReport(r), Encoding.UTF8);
                Plugin.Log.LogInfo("Benchmark exported to shared folder: " + dest);
                return dest;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Export failed: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Exports every cached run except those flagged Imported, so imported runs are not written
        /// back to the shared folder. Returns how many writes succeeded.
        /// </summary>
        internal static int ExportAllLocalToShared()
        {
            int n = 0;
            foreach (var r in All)
            {
                if (r.Imported) continue;
                if (ExportToShared(r) != null) n++;
            }
            return n;
        }

        /// <summary>
        /// One candidate from SharedDir: the parsed report, the profile label to show, the file it
        /// came from, and whether a run with the same Id is already in the local cache.
        /// </summary>
        internal sealed class ExternalRun
        {
            internal BenchmarkReport Report;
            internal string SourceProfile;
            internal string FilePath;
            internal bool AlreadyImported;
        }

        /// <summary>
        /// Lists the shared-folder runs that could be imported. A file is skipped if it fails to
        /// parse, has no Id, has no stats (average FPS at or below 0.01 and no moon entries), or
        /// repeats an Id already seen. This profile's own exports are also left out. In the result,
        /// runs not yet imported come first, then the rest, each group ordered by timestamp
        /// descending.
        /// </summary>
        internal static List<ExternalRun> ScanExternalRuns()
        {
            EnsureFolders();
            // Ids are compared ignoring case, which matches how ImportReport detects duplicates.
            var localIds = new HashSet<string>(All.Select(r => r.Id), StringComparer.OrdinalIgnoreCase);
            var seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var result = new List<ExternalRun>();
            try
            {
                if (Directory.Exists(SharedDir))
                {
                    // Files are read in descending name order, and the first file for each Id
                    // wins. Names start with the profile, so when two profiles exported the same
                    // Id, the profile whose name sorts later is kept.
                    var files = Directory.GetFiles(SharedDir, "*.json")
                        .OrderByDescending(f => f, StringComparer.OrdinalIgnoreCase);
                    foreach (var file in files)
                    {
                        try
                        {
                            var json = File.ReadAllText(file, Encoding.UTF8);
                            var r = BenchJson.DeserializeReport(json);
                            if (r == null || string.IsNullOrEmpty(r.Id)) continue;
                            Normalize(r, "Exported");
                            if (r.Overall.AvgFps <= 0.01f && (r.Moons == null || r.Moons.Length == 0)) continue;
                            if (!seenIds.Add(r.Id)) continue;
                            bool already = localIds.Contains(r.Id);
                            // A run that is already local and carries this installation's profile
                            // name is this profile's own export, so it is skipped. A local match
                            // under another profile stays in the list, flagged AlreadyImported.
                            if (already && string.Equals(r.ProfileName, CurrentProfileName, StringComparison.OrdinalIgnoreCase))
                                continue;
                            result.Add(new ExternalRun
                            {
                                Report = r,
                                SourceProfile = string.IsNullOrWhiteSpace(r.ProfileName) ? "Exported" : r.ProfileName,
                                FilePath = file,
                                AlreadyImported = already
                            });
                        }
                        catch { }
                    }
                }
            }
            catch { }
            // Timestamps are compared as text, with the Id used when the timestamp is null, so the
            // order is chronological only if those strings sort that way.
            return result.OrderBy(e => e.AlreadyImported ? 1 : 0)
                .ThenByDescending(e => e.Report.Timestamp ?? e.Report.Id, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Copies an external report into RunsDir and the cache. If a report with the same Id
        /// (ignoring case) is already cached, nothing is written and that cached report is returned
        /// instead. A new import gets Imported set and files named Id_IMP_profile_preset_moon.
        /// Returns null if writing fails.
        /// </summary>
        internal static BenchmarkReport ImportReport(BenchmarkReport r, string fallbackProfile = null)
        {
            if (r == null) return null;
            EnsureFolders();
            // A missing Id is replaced with the current local time to the second, so a second
            // Id-less import within the same second matches the first and returns it.
            if (string.IsNullOrWhiteSpace(r.Id))
                r.Id = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
            // The profile fallback is the caller's label, or "Imported" when that is blank; it
            // applies only if the report has no profile of its own.
            Normalize(r, string.IsNullOrWhiteSpace(fallbackProfile) ? "Imported" : fallbackProfile);

            var existing = All.FirstOrDefault(x =>
                string.Equals(x.Id, r.Id, StringComparison.OrdinalIgnoreCase));
            if (existing != null) return existing;

            r.Imported = true;
            var profile = Sanitize(r.ProfileName);
            if (string.IsNullOrEmpty(profile)) profile = "Imported";
            var phaseTag = r.Moons != null && r.Moons.Length > 1
                ? $"{r.Moons.Length}-moons"
                : Sanitize(string.IsNullOrEmpty(r.MoonActual) ? r.MoonRequested : MoonCatalog.StripNumberPrefix(r.MoonActual));
            // Unlike in Save, the Id is sanitized here. Names still begin with the Id, so imported
            // files sort among local runs in Reload.
            string fileBase = $"{Sanitize(r.Id)}_IMP_{profile}_{Sanitize(r.Preset)}_{phaseTag}";
            r.LogPath = Path.Combine(RunsDir, fileBase + ".txt");
            r.JsonPath = Path.Combine(RunsDir, fileBase + ".json");
            try
            {
                File.WriteAllText(r.LogPath, FormatTextLog(r), Encoding.UTF8);
                File.WriteAllText(r.JsonPath, BenchJson.SerializeReport(r), Encoding.UTF8);
                Plugin.Log.LogInfo("Imported benchmark from " + r.ProfileName + ": " + r.JsonPath);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Failed to write imported benchmark: " + ex.Message);
                return null;
            }
            // The cache is updated as in Save: a full load if it was never loaded, otherwise an
            // insert at the front.
            if (!_loaded) Reload();
            else _cache.Insert(0, r);
            return r;
        }

        /// <summary>
        /// Imports from the system clipboard, which may hold either a path to a .json file or the
        /// JSON text itself. On success, imported is the new or already-present report. In every
        /// case, message carries an upper-case status line explaining the outcome.
        /// </summary>
        internal static bool TryImportFromClipboard(out BenchmarkReport imported, out string message)
        {
            imported = null;
            string raw = GUIUtility.systemCopyBuffer;
            if (string.IsNullOrWhiteSpace(raw))
            {
                message = "CLIPBOARD IS EMPTY — COPY A BENCHMARK .JSON FILE PATH OR JSON TEXT FIRST";
                return false;
            }
            string text = raw.Trim();
            string json = null;
            string sourceName = "Clipboard";

            // Surrounding quotes are trimmed, so a path copied in quotes still works. The text
            // counts as a path only if it is under 400 characters, does not start with '{', ends
            // in .json and the file exists. Otherwise text starting with '{' is taken as raw JSON.
            string pathCandidate = text.Trim('"', '\'');
            if (pathCandidate.Length < 400 && !pathCandidate.StartsWith("{") &&
                pathCandidate.EndsWith(".json", StringComparison.OrdinalIgnoreCase) && File.Exists(pathCandidate))
            {
                try
                {
                    json = File.ReadAllText(pathCandidate, Encoding.UTF8);
                    // Walks three folders up from the file's folder and uses that folder's name as
                    // the source profile, unless it is named BelmeNia. For example,
                    // X/Profile/BepInEx/BelmeNia/runs/r.json goes up through BelmeNia
                    // and BepInEx to "Profile".
                    var parent = Directory.GetParent(pathCandidate)?.Parent?.Parent?.Parent;
                    if (parent != null && !string.IsNullOrWhiteSpace(parent.Name) &&
                        !string.Equals(parent.Name, "BelmeNia", StringComparison.OrdinalIgnoreCase))
                        sourceName = parent.Name;
                }
                catch (Exception ex)
                {
                    message = "COULD NOT READ FILE: " + ex.Message;
                    return false;
                }
            }
            else if (text.StartsWith("{"))
            {
                json = text;
            }
            else
            {
                message = "CLIPBOARD MUST CONTAIN BENCHMARK JSON OR A .JSON FILE PATH";
                return false;
            }

            BenchmarkReport parsed;
            try
            {
                parsed = BenchJson.DeserializeReport(json);
            }
            catch (Exception ex)
            {
                message = "INVALID BENCHMARK JSON: " + ex.Message;
                return false;
            }
            // The input is rejected when it parsed to null, or when it has no usable overall stats
            // (Overall missing, or average FPS at most 0.01 with no frames) and also no moon
            // entries.
            if (parsed == null || (parsed.Overall == null || (parsed.Overall.AvgFps <= 0.01f && parsed.Overall.Frames <= 0)) &&
                (parsed.Moons == null || parsed.Moons.Length == 0))
            {
                message = "JSON DOES NOT CONTAIN VALID BELMENIA REPORT DATA";
                return false;
            }

            // Checked before ImportReport because afterwards the Id would always be found in the
            // cache. Its only use is to pick the wording of the success message.
            var wasImported = All.Any(x => string.Equals(x.Id, parsed.Id, StringComparison.OrdinalIgnoreCase));
            imported = ImportReport(parsed, sourceName);
            if (imported == null)
            {
                message = "FAILED TO SAVE IMPORTED BENCHMARK";
                return false;
            }
            message = wasImported
                ? "RUN ALREADY IN HISTORY (" + imported.ProfileName + " · " + imported.MoonActual + ")"
                : $"IMPORTED {imported.ProfileName.ToUpperInvariant()} · {imported.Preset} · {imported.MoonActual} ({imported.Overall.AvgFps:0.0} FPS)";
            return true;
        }

        /// <summary>Rebuild phase / memory stats from a text log.</summary>
        internal static bool TryRecoverFromText(BenchmarkReport r, string txt)
        {
            // Each pattern matches a line in the layout FormatTextLog writes. A field is
            // overwritten only when its line matches. The result is true only if the overall FPS
            // line, a phase row or a memory row was found; the median, low and stutter lines alone
            // do not count.
            if (r == null || string.IsNullOrEmpty(txt)) return false;
            var inv = CultureInfo.InvariantCulture;
            // A comma is swapped for a dot and the text is parsed with the invariant culture, so
            // "59,8" gives 59.8. Text that cannot be parsed gives 0.
            float Pf(string s)
            {
                if (!float.TryParse(s.Replace(',', '.'), NumberStyles.Float, inv, out float v)) return 0f;
                return v;
            }
            int Pi(string s)
            {
                if (!int.TryParse(s, NumberStyles.Integer, inv, out int v)) return 0;
                return v;
            }
            bool legacyV1 = txt.Contains("BELMENIA v1.0.0");
            // Applies only to logs carrying the legacy header marker: an integer-looking value of
            // two or more digits that ends in 1 is divided by 10 and truncated. For example, "451"
            // gives 45 and "21" gives 2. Values with a decimal separator pass through unchanged.
            float FixLegacyMs(string raw)
            {
                float v = Pf(raw);
                if (legacyV1 && !raw.Contains(".") && !raw.Contains(",") && raw.Length >= 2 && raw.EndsWith("1"))
                    return (int)(v / 10f);
                return v;
            }

            bool any = false;

            // On a match, Frames is set to 1 so that code which skips zero-frame phases, such as
            // MdRow, still shows the recovered overall row.
            var avgMatch = Regex.Match(txt, @"Avg FPS\s*:\s*([\d.,]+)\s*FPS\s*\(Avg\s*([\d.,]+)\s*ms\)");
            if (avgMatch.Success)
            {
                r.Overall.Name = "Overall";
                r.Overall.AvgFps = Pf(avgMatch.Groups[1].Value);
                r.Overall.AvgMs = Pf(avgMatch.Groups[2].Value);
                r.Overall.Frames = 1;
                any = true;
            }
            var medianMatch = Regex.Match(txt, @"Median FPS\s*:\s*([\d.,]+)\s*FPS");
            if (medianMatch.Success) r.Overall.MedianFps = Pf(medianMatch.Groups[1].Value);
            // "1% Low" also occurs inside "0.1% Low". Regex.Match returns the first hit, the 1%
            // line comes first in the log, and the P99.9 line's tail does not fit "(P99 value
            // ms)", so the 0.1% line is never taken here.
            var low1Match = Regex.Match(txt, @"1% Low\s*:\s*([\d.,]+)\s*FPS\s*\(P99\s*([\d.,]+)\s*ms\)");
            if (low1Match.Success)
            {
                r.Overall.Low1Fps = Pf(low1Match.Groups[1].Value);
                r.Overall.P99Ms = Pf(low1Match.Groups[2].Value);
            }
            var low01Match = Regex.Match(txt, @"0\.1% Low\s*:\s*([\d.,]+)\s*FPS\s*\(P99\.9\s*([\d.,]+)\s*ms\)");
            if (low01Match.Success)
            {
                r.Overall.Low01Fps = Pf(low01Match.Groups[1].Value);
                r.Overall.P999Ms = Pf(low01Match.Groups[2].Value);
            }
            var minMaxMatch = Regex.Match(txt, @"Min / Max\s*:\s*([\d.,]+)\s*/\s*([\d.,]+)\s*FPS\s*\(Worst frame:\s*([\d.,]+)\s*ms\)");
            if (minMaxMatch.Success)
            {
                r.Overall.MinFps = Pf(minMaxMatch.Groups[1].Value);
                r.Overall.MaxFps = Pf(minMaxMatch.Groups[2].Value);
                r.Overall.MaxMs = Pf(minMaxMatch.Groups[3].Value);
            }
            // The threshold literals must match FormatTextLog's Stutters line character for
            // character.
            var stutterMatch = Regex.Match(txt, @">16\.7ms:\s*(\d+)\s*\|\s*>33\.3ms:\s*(\d+)\s*\|\s*>100ms:\s*(\d+)");
            if (stutterMatch.Success)
            {
                r.Overall.Over16Ms = Pi(stutterMatch.Groups[1].Value);
                r.Overall.Over33Ms = Pi(stutterMatch.Groups[2].Value);
                r.Overall.Over100Ms = Pi(stutterMatch.Groups[3].Value);
            }

            // Multiline makes ^ match at the start of each line, so only table rows count. Frames
            // is estimated as duration times average FPS, with a minimum of 1: 30s at 59.5 FPS
            // gives 1785. The minimum keeps Row and MdRow from hiding a recovered phase.
            foreach (Match m in Regex.Matches(txt,
                @"^(Orbit|Outside|Inside|ReturnOrbit)\s*\|\s*(\d+)s\s*\|\s*([\d.,]+)\s*\|\s*([\d.,]+)\s*\|\s*([\d.,]+)\s*\|\s*([\d.,]+)\s*\|\s*([\d.,]+)\s*\|\s*(\d+)\s*\|\s*(\d+)\s*\|\s*(\d+)",
                RegexOptions.Multiline))
            {
                var p = new PhaseStats
                {
                    Name = m.Groups[1].Value, DurationSec = Pi(m.Groups[2].Value),
                    Frames = Math.Max(1, (int)(Pi(m.Groups[2].Value) * Pf(m.Groups[3].Value))),
                    AvgFps = Pf(m.Groups[3].Value), Low1Fps = Pf(m.Groups[4].Value), Low01Fps = Pf(m.Groups[5].Value),
                    P99Ms = FixLegacyMs(m.Groups[6].Value), MaxMs = FixLegacyMs(m.Groups[7].Value),
                    Over33Ms = Pi(m.Groups[8].Value), Over100Ms = Pi(m.Groups[9].Value), RamEndMb = Pi(m.Groups[10].Value)
                };
                // If a phase name appears more than once, the last matching row wins.
                if (p.Name == "Orbit") r.Orbit = p;
                else if (p.Name == "Outside") r.Outside = p;
                else if (p.Name == "Inside") r.Inside = p;
                else if (p.Name == "ReturnOrbit") r.ReturnOrbit = p;
                any = true;
            }

            // Memory rows have five MB columns followed by the unloaded, compressed and streaming
            // clip counts in parentheses, as MemRow writes them. Only the five listed labels are
            // recognized, and each maps to its own snapshot field.
            foreach (Match m in Regex.Matches(txt,
                @"^(MainMenu|Orbit|Landed|MoonEnd|ReturnOrbit)\s*\|\s*(\d+)\s*MB\s*\|\s*(\d+)\s*MB\s*\|\s*(\d+)\s*MB\s*\|\s*(\d+)\s*MB\s*\|\s*(\d+)\s*MB\s*\((\d+)/(\d+)/(\d+)\)",
                RegexOptions.Multiline))
            {
                var snap = new MemorySnapshot {
                    Label = m.Groups[1].Value, TotalUsedMb = Pi(m.Groups[2].Value), UnityAllocMb = Pi(m.Groups[3].Value),
                    UnityReservedMb = Pi(m.Groups[4].Value), MonoUsedMb = Pi(m.Groups[5].Value),
                    UnpackedAudioMb = Pi(m.Groups[6].Value), UnloadedAudioClips = Pi(m.Groups[7].Value),
                    CompressedAudioClips = Pi(m.Groups[8].Value), StreamingAudioClips = Pi(m.Groups[9].Value)
                };
                if (snap.Label == "MainMenu") r.MemMenu = snap;
                else if (snap.Label == "Orbit") r.MemOrbit = snap;
                else if (snap.Label == "Landed") r.MemLanded = snap;
                else if (snap.Label == "MoonEnd") r.MemMoonEnd = snap;
                else if (snap.Label == "ReturnOrbit") r.MemReturnOrbit = snap;
                any = true;
            }

            return any;
        }

        /// <summary>
        /// Deletes the JSON and the log separately, so a failure on one still tries the other, and
        /// then drops the report from the cache. The shared-folder copy and the history line are
        /// left as they are.
        /// </summary>
        internal static void Delete(BenchmarkReport r)
        {
            if (r == null) return;
            try { if (!string.IsNullOrEmpty(r.JsonPath) && File.Exists(r.JsonPath)) File.Delete(r.JsonPath); } catch { }
            try { if (!string.IsNullOrEmpty(r.LogPath) && File.Exists(r.LogPath)) File.Delete(r.LogPath); } catch { }
            _cache.Remove(r);
        }

        // ---------- Formatting ----------
        internal static string FormatTextLog(BenchmarkReport r)
        {
            // TryRecoverFromText parses this layout back, so the label text, separators and number
            // shapes of the overall, phase and memory lines must stay in step with its patterns.
            var sb = new StringBuilder(3072);
            void Row(PhaseStats p)
            {
                // A phase with zero frames was not measured and is left out of the table.
                if (p == null || p.Frames == 0) return;
                sb.AppendLine($"{p.Name,-14} | {p.DurationSec,3:0}s | {p.AvgFps,7:0.0} | {p.Low1Fps,7:0.0} | {p.Low01Fps,7:0.0} | {p.P99Ms,7:0.0} | {p.MaxMs,7:0.0} | {p.Over33Ms,5} | {p.Over100Ms,6} | {p.RamEndMb,6}");
            }
            void MemRow(MemorySnapshot m)
            {
                // A snapshot whose total and Unity-allocated MB are both zero counts as never
                // taken and is left out.
                if (m == null || (m.TotalUsedMb == 0 && m.UnityAllocMb == 0)) return;
                sb.AppendLine($"{m.Label,-14} | {m.TotalUsedMb,6} MB | {m.UnityAllocMb,4} MB | {m.UnityReservedMb,5} MB | {m.MonoUsedMb,4} MB | {m.UnpackedAudioMb,4} MB ({m.UnloadedAudioClips}/{m.CompressedAudioClips}/{m.StreamingAudioClips})");
            }

            sb.AppendLine("========================================================================");
            sb.AppendLine("  BELMENIA v1.3.0  —  PERFORMANCE REPORT");
            sb.AppendLine("========================================================================");
            sb.AppendLine($"Date       : {r.Timestamp}" + (string.IsNullOrEmpty(r.Tag) ? "" : $"   [TAG: {r.Tag}]") + (string.IsNullOrEmpty(r.ProfileName) ? "" : $"   [PROFILE: {r.ProfileName}]"));
            sb.AppendLine($"Preset     : {r.Preset}   |   Moon: {r.MoonActual}   |   Weather: {r.Weather}   |   Seed: {r.Seed}");
            sb.AppendLine($"Game Rules : {r.GameRules}   |   Camera Pan: {(r.CameraPan ? "ON" : "OFF")}");
            // Interior details appear only for single-moon runs; multi-moon runs list each
            // interior in the per-moon table instead.
            if (!string.IsNullOrEmpty(r.InteriorName) && (r.Moons == null || r.Moons.Length <= 1))
                sb.AppendLine($"Interior   : {r.InteriorName} ({r.InteriorNodes} AI nodes, {r.TrapsCount} traps, {r.EnemiesSpawned} enemies spawned)");
            sb.AppendLine($"System     : {r.Cpu}");
            sb.AppendLine($"Graphics   : {r.Gpu} ({r.VramMb} MB VRAM) @ {r.Resolution} (VSync: {r.VSync})");
            sb.AppendLine($"RAM / Mods : {r.SystemRamMb} MB System RAM   |   {r.ModCount} BepInEx Plugins");
            sb.AppendLine("Perf Mods  : " + r.PerfMods);
            sb.AppendLine();

            sb.AppendLine("---- OVERALL GAMEPLAY PERFORMANCE --------------------------------------");
            // The sub-objects are dereferenced without checks, so Normalize must run first; Save
            // and ImportReport both do this before calling here.
            sb.AppendLine($"  Avg FPS    : {r.Overall.AvgFps,6:0.0} FPS   (Avg {r.Overall.AvgMs:0.00} ms)");
            sb.AppendLine($"  Median FPS : {r.Overall.MedianFps,6:0.0} FPS");
            sb.AppendLine($"  1% Low     : {r.Overall.Low1Fps,6:0.0} FPS   (P99   {r.Overall.P99Ms:0.00} ms)");
            sb.AppendLine($"  0.1% Low   : {r.Overall.Low01Fps,6:0.0} FPS   (P99.9 {r.Overall.P999Ms:0.00} ms)");
            sb.AppendLine($"  Min / Max  : {r.Overall.MinFps,6:0.0} / {r.Overall.MaxFps:0.0} FPS   (Worst frame: {r.Overall.MaxMs:0.0} ms)");
            sb.AppendLine($"  Stutters   : >16.7ms: {r.Overall.Over16Ms}   |   >33.3ms: {r.Overall.Over33Ms}   |   >100ms: {r.Overall.Over100Ms}");
            // The landing line appears only when a load time greater than zero was recorded.
            if (r.LandingLoadSec > 0f)
                sb.AppendLine($"  Landing    : {r.LandingLoadSec:0.0} s load time   |   Slowest spike: {r.LandingSlowestMs:0.0} ms   |   >100ms hitches: {r.LandingOver100Ms}");
            sb.AppendLine();

            if (r.Moons != null && r.Moons.Length > 1)
            {
                sb.AppendLine($"---- PER-MOON BREAKDOWN ({r.Moons.Length} MOONS) ------------------------------------");
                sb.AppendLine("Moon                 | Load  |  AvgFPS |  1% Low | 0.1%Low |  Max ms | >100ms | RAM MB | Audio | Interior");
                sb.AppendLine("---------------------+-------+---------+---------+---------+---------+--------+--------+-------+-----------------");
                foreach (var mrs in r.Moons)
                {
                    sb.AppendLine($"{mrs.Moon,-20} | {mrs.LandingLoadSec,4:0.0}s | {mrs.AvgFps,7:0.0} | {mrs.Low1Fps,7:0.0} | {mrs.Low01Fps,7:0.0} | {mrs.MaxMs,7:0.0} | {mrs.Over100Ms,6} | {mrs.RamEndMb,6} | {mrs.AudioMb,4}M | {mrs.InteriorName}");
                }
                sb.AppendLine();
            }

            sb.AppendLine("---- PHASE BREAKDOWN ---------------------------------------------------");
            sb.AppendLine("Phase          |  Dur |  AvgFPS |  1% Low | 0.1%Low |  P99 ms |  Max ms | >33ms | >100ms | RAM MB");
            sb.AppendLine("---------------+------+---------+---------+---------+---------+---------+-------+--------+-------");
            Row(r.Orbit); Row(r.Outside); Row(r.Inside); Row(r.ReturnOrbit);
            sb.AppendLine();

            sb.AppendLine("---- MEMORY & AUDIO TIMELINE (Unity + C# Managed) ----------------------");
            sb.AppendLine("Stage          |  Used RAM |   Unity | Reserved | C# Heap | Audio MB (Unloaded/Comp/Stream)");
            sb.AppendLine("---------------+-----------+---------+----------+---------+--------------------------------");
            MemRow(r.MemMenu); MemRow(r.MemOrbit); MemRow(r.MemLanded); MemRow(r.MemMoonEnd); MemRow(r.MemReturnOrbit);
            // A "+" is added for zero and positive deltas, while negatives already carry "-": 120
            // prints "+120 MB" and -40 prints "-40 MB".
            sb.AppendLine($"Peak Used RAM (Unity+C#): {r.PeakWorkingSetMb} MB   |   Round RAM Delta (Return - Orbit): {(r.RoundRamDeltaMb >= 0 ? "+" : "")}{r.RoundRamDeltaMb} MB");
            sb.AppendLine("========================================================================");
            return sb.ToString();
        }

        /// <summary>Markdown block for Discord / GitHub README (optionally with regression / baseline comparison table).</summary>
        internal static string FormatMarkdown(BenchmarkReport r, BenchmarkReport baseline = null)
        {
            // Picks one of three tables: a comparison when a baseline other than the report itself
            // is given, otherwise a per-moon table for multi-moon runs, otherwise a per-phase
            // table.
            var sb = new StringBuilder(1536);
            void MdRow(string label, PhaseStats p)
            {
                if (p == null || p.Frames == 0) return;
                sb.AppendLine($"| **{label}** | `{p.AvgFps:0.0}` | `{p.Low1Fps:0.0}` | `{p.Low01Fps:0.0}` | `{p.P99Ms:0.0}` | `{p.MaxMs:0.0}` | `{p.Over100Ms}` | `{p.RamEndMb} MB` |");
            }
            void DiffFps(string label, float aVal, float bVal)
            {
                float diff = bVal - aVal;
                // The percent change is relative to the baseline, and 0 when the baseline is at or
                // below 0.1 FPS, which avoids dividing by zero. For example, 60 to 66 FPS prints
                // +6.0 (+10.0%).
                float pct = aVal > 0.1f ? (diff / aVal) * 100f : 0f;
                sb.AppendLine($"| **{label}** | `{aVal:0.0} FPS` | **`{bVal:0.0} FPS`** | `{(diff >= 0 ? "+" : "")}{diff:0.0}` ({(pct >= 0 ? "+" : "")}{pct:0.0}%) |");
            }
            void DiffMb(string label, int aVal, int bVal)
            {
                int diff = bVal - aVal;
                sb.AppendLine($"| **{label}** | `{aVal} MB` | **`{bVal} MB`** | `{(diff >= 0 ? "+" : "")}{diff} MB` |");
            }

            string profilePart = string.IsNullOrEmpty(r.ProfileName) ? "" : $" [{r.ProfileName}]";
            string headerLine = $"**BelmeNia v1.3.0**{profilePart} — `{r.Preset}` on **{r.MoonActual}** (Weather: `{r.Weather}`, Seed: `{r.Seed}`, Rules: `{r.GameRules}`, `{r.ModCount}` mods)";
            if (!string.IsNullOrEmpty(r.Tag)) headerLine += $" · `{r.Tag}`";
            sb.AppendLine(headerLine);
            sb.AppendLine($"> {r.Cpu} | {r.Gpu} ({r.VramMb} MB) @ {r.Resolution} | {r.PerfMods}");
            sb.AppendLine();

            // Passing the report itself as the baseline is treated as having no baseline.
            if (baseline != null && !ReferenceEquals(baseline, r))
            {
                // Each column label is the tag if one is set. Otherwise it is profile and moon
                // when the two profiles differ (ignoring case), and failing that the moon plus the
                // baseline's timestamp, or "(Current)" for the current run.
                string baselineName = !string.IsNullOrEmpty(baseline.Tag) ? baseline.Tag
                    : (!string.IsNullOrEmpty(baseline.ProfileName) && !string.Equals(baseline.ProfileName, r.ProfileName, StringComparison.OrdinalIgnoreCase)
                        ? baseline.ProfileName + " / " + baseline.MoonActual
                        : baseline.MoonActual + " (" + baseline.Timestamp + ")");
                string currentName = !string.IsNullOrEmpty(r.Tag) ? r.Tag
                    : (!string.IsNullOrEmpty(r.ProfileName) && !string.Equals(baseline.ProfileName, r.ProfileName, StringComparison.OrdinalIgnoreCase)
                        ? r.ProfileName + " / " + r.MoonActual
                        : r.MoonActual + " (Current)");

                sb.AppendLine("| Metric | Baseline (`" + baselineName + "`) | Current (`" + currentName + "`) | Delta |");
                sb.AppendLine("|---|---:|---:|---:|");
                DiffFps("Avg FPS", baseline.Overall.AvgFps, r.Overall.AvgFps);
                DiffFps("1% Low FPS", baseline.Overall.Low1Fps, r.Overall.Low1Fps);
                DiffFps("0.1% Low FPS", baseline.Overall.Low01Fps, r.Overall.Low01Fps);
                // The Inside and on-moon RAM rows are added only when both reports measured them;
                // Normalize leaves an unmeasured one with zero values, which would give a
                // misleading delta.
                if (r.Inside.Frames > 0 && baseline.Inside.Frames > 0)
                    DiffFps("Inside Avg FPS", baseline.Inside.AvgFps, r.Inside.AvgFps);
                sb.AppendLine($"| **Worst Frame** | `{baseline.Overall.MaxMs:0.0} ms` | **`{r.Overall.MaxMs:0.0} ms`** | `{(r.Overall.MaxMs - baseline.Overall.MaxMs >= 0 ? "+" : "")}{r.Overall.MaxMs - baseline.Overall.MaxMs:0.0} ms` |");
                // The custom format +#;-#;0 supplies the sign: 3 prints +3, -2 prints -2 and 0
                // prints 0.
                sb.AppendLine($"| **Hitches (>100ms)** | `{baseline.Overall.Over100Ms}` | **`{r.Overall.Over100Ms}`** | `{r.Overall.Over100Ms - baseline.Overall.Over100Ms:+#;-#;0}` |");
                DiffMb("Peak RAM (Unity+C#)", baseline.PeakWorkingSetMb, r.PeakWorkingSetMb);
                if (r.MemLanded.TotalUsedMb > 0 && baseline.MemLanded.TotalUsedMb > 0)
                    DiffMb("On-Moon RAM", baseline.MemLanded.TotalUsedMb, r.MemLanded.TotalUsedMb);
                DiffMb("Unpacked Audio", baseline.MemLanded.UnpackedAudioMb, r.MemLanded.UnpackedAudioMb);
            }
            else if (r.Moons != null && r.Moons.Length > 1)
            {
                sb.AppendLine("| Moon | Load | Avg FPS | 1% Low | 0.1% Low | Max ms | >100ms | RAM | Audio |");
                sb.AppendLine("|---|---:|---:|---:|---:|---:|---:|---:|---:|");
                foreach (var mrs in r.Moons)
                    sb.AppendLine($"| **{mrs.Moon}** | `{mrs.LandingLoadSec:0.0}s` | `{mrs.AvgFps:0.0}` | `{mrs.Low1Fps:0.0}` | `{mrs.Low01Fps:0.0}` | `{mrs.MaxMs:0.0}` | `{mrs.Over100Ms}` | `{mrs.RamEndMb} MB` | `{mrs.AudioMb} MB` |");
                sb.AppendLine();
                sb.AppendLine($"**Overall ({r.Moons.Length} moons):** Avg `{r.Overall.AvgFps:0.0} FPS` · 1% `{r.Overall.Low1Fps:0.0}` · 0.1% `{r.Overall.Low01Fps:0.0}` · Peak RAM `{r.PeakWorkingSetMb} MB`");
            }
            else
            {
                sb.AppendLine("| Phase | Avg FPS | 1% Low | 0.1% Low | P99 ms | Max ms | >100ms | RAM |");
                sb.AppendLine("|---|---:|---:|---:|---:|---:|---:|---:|");
                MdRow("OVERALL", r.Overall); MdRow("Orbit", r.Orbit); MdRow("Outside", r.Outside); MdRow("Inside", r.Inside); MdRow("Return Orbit", r.ReturnOrbit);
                sb.AppendLine();
                sb.AppendLine($"**Peak RAM:** `{r.PeakWorkingSetMb} MB` · **Audio RAM (Moon):** `{r.MemLanded.UnpackedAudioMb} MB` · **Landing Load:** `{r.LandingLoadSec:0.0}s` (max `{r.LandingSlowestMs:0.0} ms`)");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Makes a string usable in file names. Letters, digits, '-' and '_' are kept, spaces
        /// become '-', everything else is dropped, and the result is cut to 28 characters. For
        /// example, " Gpu test #2 " gives "Gpu-test-2". Null or blank input gives "".
        /// </summary>
        private static string Sanitize(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return "";
            var sb = new StringBuilder(s.Length);
            foreach (char c in s.Trim())
            {
                if (char.IsLetterOrDigit(c) || c == '-' || c == '_')
                    sb.Append(c);
                else if (c == ' ')
                    sb.Append('-');
            }
            string o = sb.ToString();
            return o.Length <= 28 ? o : o.Substring(0, 28);
        }
    }
}
