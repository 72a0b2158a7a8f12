/*
 * Saves each benchmark report as a readable text log and a JSON file under the runs folder, and
 * appends a one-line summary to a shared history log. It also keeps an in-memory list of reports
 * that is filled lazily from the JSON files and then updated in place by Save and Delete.
 * FormatTextLog builds the fixed-width log that Save writes to disk, and FormatMarkdown builds a
 * shorter table view. Reload must run before the cache reflects disk; All triggers it on first
 * access, and Save triggers it if nothing has loaded yet.
 */
using System.Collections.Generic;

using System;

using System.IO;

using System.Linq;

using System.Text;

using UnityEngine;



namespace BelmeNia

{

    /// <summary>

    /// Persists benchmark reports (txt + json) under BepInEx/BelmeNia/runs,

    /// loads history on demand, and provides text/markdown formatting.

    /// </summary>

    internal static partial class ReportStore

    {

        /// <summary>
        /// Becomes true on the first Reload and never resets, so later reads of All return the
        /// cached list without rescanning the folder.
        /// </summary>
        private static bool _loaded;

        /// <summary>
        /// Holds reports in the order Reload reads them, with reports saved later inserted at the
        /// front; Delete removes entries by object.
        /// </summary>
        private static readonly List<BenchmarkReport> _cache = new List<BenchmarkReport>();



        internal static string RootDir => Path.Combine(Paths.BepInExRootPath, "BelmeNia");

        internal static string RunsDir => Path.Combine(RootDir, "runs");

        internal static string HistoryLog => Path.Combine(RootDir, "history.log");



        internal static IReadOnlyList<BenchmarkReport> All

        {

            // Returns the live list itself behind a read-only interface, so later Save or Delete
            // calls change what earlier callers see.
            get { if (!_loaded) Reload(); return _cache; }

        }



        internal static void EnsureFolders()

        {

            // Creating a folder that already exists is not an error, so this can run before every
            // read and write; any other failure is swallowed and surfaces later as a failed read
            // or write.
            try { Directory.CreateDirectory(RootDir); Directory.CreateDirectory(RunsDir); }

            catch { /* ignored */ }

        }



        internal static void Reload()

        {

            // Set before the scan, so a scan that throws still counts as loaded and All does not
            // retry on every access.
            _loaded = true;

            _cache.Clear();

            EnsureFolders();

            try

            {

                // Sorted descending by full path, so the order follows the Id at the start of each
                // file name as Save builds it.
                IEnumerable<string> files = Directory.GetFiles(RunsDir, "*.json")

                    .OrderByDescending(f => f, StringComparer.OrdinalIgnoreCase);

                foreach (string f in files)

                {

                    try

                    {

                        BenchmarkReport r = JsonUtility.FromJson<BenchmarkReport>(File.ReadAllText(f));

                        // Files that parse but carry no Id are skipped along with unreadable ones.
                        if (r == null || string.IsNullOrEmpty(r.Id)) continue;

                        // The path is taken from where the file was found rather than from the
                        // stored value, so Delete still works after the folder is moved.
                        r.JsonPath = f;

                        if (string.IsNullOrEmpty(r.LogPath))

                        {

                            // Falls back to the matching log that Save writes beside each JSON
                            // file, e.g. runs/abc.json pairs with runs/abc.txt.
                            string log = Path.ChangeExtension(f, ".txt");

                            if (File.Exists(log)) r.LogPath = log;

                        }

                        // Normalised so the formatters can test Moons.Length without a null check
                        // on every loaded report.
                        if (r.Moons == null) r.Moons = Array.Empty<MoonRunStats>();

                        _cache.Add(r);

                    }

                    catch { /* skip malformed report */ }

                }

            }

            catch { /* ignored */ }

        }



        internal static void Save(BenchmarkReport r)

        {

            if (r == null) return;

            EnsureFolders();

            // Multi-moon runs are named by count, e.g. three moons gives "3-moons". A single-moon
            // run uses the moon that was actually loaded, with its number prefix stripped. When
            // nothing was loaded it uses the requested moon instead.
            string moonID = r.Moons != null && r.Moons.Length > 1 ? $"{r.Moons.Length}-moons" : Sanitize(string.IsNullOrEmpty(r.MoonActual) ? r.MoonRequested : MoonCatalog.StripNumberPrefix(r.MoonActual));

            string tag = Sanitize(r.Tag);

            // Example: Id "abc", preset "Quick", moon "Experimentation" and an empty tag give
            // "abc_Quick_Experimentation". A tag adds "_" plus the sanitized tag.
            string baseName = $"{r.Id}_{Sanitize(r.Preset)}_{moonID}{(string.IsNullOrEmpty(tag) ? "" : "_" + tag)}";

            r.LogPath = Path.Combine(RunsDir, baseName + ".txt");

            r.JsonPath = Path.Combine(RunsDir, baseName + ".json");



            try

            {

                // The text log is written before the JSON, so a failure partway can leave a .txt
                // with no .json; Reload then never lists that run.
                File.WriteAllText(r.LogPath, FormatTextLog(r), Encoding.UTF8);

                File.WriteAllText(r.JsonPath, JsonUtility.ToJson(r, true), Encoding.UTF8);



                // Fixed-width alignment keeps history.log readable as columns; the Tag segment is
                // added only when a tag is set.
                string line = $"{r.Timestamp} | {r.Preset,-10} | {r.MoonActual,-18} | Seed {r.Seed,-8} | Rules: {r.GameRules,-18} | " +

                              $"Avg {r.Overall.AvgFps,5:0.0} FPS | 1% {r.Overall.Low1Fps,5:0.0} | 0.1% {r.Overall.Low01Fps,5:0.0} | " +

                              $"Max {r.Overall.MaxMs,5:0.0} ms | PeakRAM {r.PeakWorkingSetMb,5} MB | Audio {r.MemLanded.UnpackedAudioMb,4} MB | " +

                              $"Mods {r.ModCount}{(string.IsNullOrEmpty(r.Tag) ? "" : " | Tag: " + r.Tag)}";

                File.AppendAllText(HistoryLog, line + Environment.NewLine, Encoding.UTF8);



                Plugin.Log.LogInfo("Benchmark saved: " + r.LogPath);

            }

            catch (Exception e)

            {

                Plugin.Log.LogWarning("Failed to save benchmark report: " + e.Message);

            }



            // Runs whether or not writing succeeded. If the cache was never loaded, Reload reads
            // the folder, which includes the new files if they were written. Otherwise the report
            // goes to the front of the cache without a rescan.
            if (!_loaded) Reload();

            else _cache.Insert(0, r);

        }



        internal static void Delete(BenchmarkReport r)

        {

            if (r == null) return;

            // Each delete has its own try, so a locked JSON file does not stop the log file from
            // being removed, and the report leaves the cache either way.
            try { if (!string.IsNullOrEmpty(r.JsonPath) && File.Exists(r.JsonPath)) File.Delete(r.JsonPath); } catch { /* ignored */ }

            try { if (!string.IsNullOrEmpty(r.LogPath) && File.Exists(r.LogPath)) File.Delete(r.LogPath); } catch { /* ignored */ }

            _cache.Remove(r);

        }



        internal static string FormatTextLog(BenchmarkReport r)

        {

            StringBuilder sb = new StringBuilder(3072);

            sb.AppendLine("========================================================================");

            sb.AppendLine("  BELMENIA v1.0.0  —  PERFORMANCE REPORT");

            sb.AppendLine("========================================================================");

            sb.AppendLine("Date       : " + r.Timestamp + (string.IsNullOrEmpty(r.Tag) ? "" : "   [TAG: " + r.Tag + "]"));

            sb.AppendLine($"Preset     : {r.Preset}   |   Moon: {r.MoonActual}   |   Weather: {r.Weather}   |   Seed: {r.Seed}");

            sb.AppendLine("Game Rules : " + r.GameRules + "   |   Camera Pan: " + (r.CameraPan ? "ON" : "OFF"));

            // Interior details appear only for single-moon runs, because the report-level interior
            // fields hold one map only.
            if (!string.IsNullOrEmpty(r.InteriorName) && (r.Moons == null || r.Moons.Length <= 1))

                sb.AppendLine($"Interior   : {r.InteriorName} ({r.InteriorNodes} AI nodes, {r.TrapsCount} traps, {r.EnemiesSpawned} enemies spawned)");

            sb.AppendLine("System     : " + r.Cpu);

            sb.AppendLine($"Graphics   : {r.Gpu} ({r.VramMb} MB VRAM) @ {r.Resolution} (VSync: {r.VSync})");

            sb.AppendLine($"RAM / Mods : {r.SystemRamMb} MB System RAM   |   {r.ModCount} BepInEx Plugins");

            sb.AppendLine("Perf Mods  : " + r.PerfMods);

            sb.AppendLine();



            sb.AppendLine("---- OVERALL GAMEPLAY PERFORMANCE --------------------------------------");

            sb.AppendLine($"  Avg FPS    : {r.Overall.AvgFps,6:0.0} FPS   (Avg {r.Overall.AvgMs:0.00} ms)");

            sb.AppendLine($"  Median FPS : {r.Overall.MedianFps,6:0.0} FPS");

            sb.AppendLine($"  1% Low     : {r.Overall.Low1Fps,6:0.0} FPS   (P99   {r.Overall.P99Ms:0.00} ms)");

            sb.AppendLine($"  0.1% Low   : {r.Overall.Low01Fps,6:0.0} FPS   (P99.9 {r.Overall.P999Ms:0.00} ms)");

            sb.AppendLine($"  Min / Max  : {r.Overall.MinFps,6:0.0} / {r.Overall.MaxFps:0.0} FPS   (Worst frame: {r.Overall.MaxMs:0.0} ms)");

            sb.AppendLine($"  Stutters   : >16.7ms: {r.Overall.Over16Ms}   |   >33.3ms: {r.Overall.Over33Ms}   |   >100ms: {r.Overall.Over100Ms}");

            if (r.LandingLoadSec > 0f)

            {

                sb.AppendLine($"  Landing    : {r.LandingLoadSec:0.0} s load time   |   Slowest spike: {r.LandingSlowestMs:0.0} ms   |   >100ms hitches: {r.LandingOver100Ms}");

            }

            sb.AppendLine();



            // The per-moon table is printed only when there is more than one moon; a single moon's
            // figures already appear in the overall section.
            if (r.Moons != null && r.Moons.Length > 1)

            {

                sb.AppendLine($"---- PER-MOON BREAKDOWN ({r.Moons.Length} MOONS) ------------------------------------");

                sb.AppendLine("Moon                 | Load  |  AvgFPS |  1% Low | 0.1%Low |  Max ms | >100ms | RAM MB | Audio | Interior");

                sb.AppendLine("---------------------+-------+---------+---------+---------+---------+--------+--------+-------+-----------------");

                foreach (MoonRunStats m in r.Moons)

                {

                    sb.AppendLine($"{m.Moon,-20} | {m.LandingLoadSec,4:0.0}s | {m.AvgFps,7:0.0} | {m.Low1Fps,7:0.0} | {m.Low01Fps,7:0.0} | {m.MaxMs,7:0.0} | {m.Over100Ms,6} | {m.RamEndMb,6} | {m.AudioMb,4}M | {m.InteriorName}");

                }

                sb.AppendLine();

            }



            sb.AppendLine("---- PHASE BREAKDOWN ---------------------------------------------------");

            sb.AppendLine("Phase          |  Dur |  AvgFPS |  1% Low | 0.1%Low |  P99 ms |  Max ms | >33ms | >100ms | RAM MB");

            sb.AppendLine("---------------+------+---------+---------+---------+---------+---------+-------+--------+-------");

            // These four calls print in a fixed phase order; any phase that recorded no frames is
            // left out by Row.
            Row(r.Orbit);

            Row(r.Outside);

            Row(r.Inside);

            Row(r.ReturnOrbit);

            sb.AppendLine();



            sb.AppendLine("---- MEMORY & AUDIO TIMELINE (Unity + C# Managed) ----------------------");

            sb.AppendLine("Stage          |  Used RAM |   Unity | Reserved | C# Heap | Audio MB (Unloaded/Comp/Stream)");

            sb.AppendLine("---------------+-----------+---------+----------+---------+--------------------------------");

            MemRow(r.MemMenu);

            MemRow(r.MemOrbit);

            MemRow(r.MemLanded);

            MemRow(r.MemMoonEnd);

            MemRow(r.MemReturnOrbit);

            // A "+" is added only for zero or positive deltas, because negative values already
            // format with their own minus sign, e.g. 0 prints "+0 MB" and -12 prints "-12 MB".
            sb.AppendLine($"Peak Used RAM (Unity+C#): {r.PeakWorkingSetMb} MB   |   Round RAM Delta (Return - Orbit): {(r.RoundRamDeltaMb >= 0 ? "+" : "")}{r.RoundRamDeltaMb} MB");

            sb.AppendLine("========================================================================");



            // Local function that appends to the sb declared above; C# allows it to be called
            // before its declaration.
            void Row(PhaseStats p)

            {

                if (p == null || p.Frames == 0) return;

                sb.AppendLine($"{p.Name,-14} | {p.DurationSec,3:0}s | {p.AvgFps,7:0.0} | {p.Low1Fps,7:0.0} | {p.Low01Fps,7:0.0} | {p.P99Ms,7:0.0} | {p.MaxMs,7:0.0} | {p.Over33Ms,5} | {p.Over100Ms,6} | {p.RamEndMb,6}");

            }

            void MemRow(MemorySnapshot m)

            {

                // A snapshot with zero total and zero Unity allocation is treated as never taken,
                // so unreached stages leave no empty row.
                if (m == null || (m.TotalUsedMb == 0 && m.UnityAllocMb == 0)) return;

                sb.AppendLine($"{m.Label,-14} | {m.TotalUsedMb,6} MB | {m.UnityAllocMb,4} MB | {m.UnityReservedMb,5} MB | {m.MonoUsedMb,4} MB | {m.UnpackedAudioMb,4} MB ({m.UnloadedAudioClips}/{m.CompressedAudioClips}/{m.StreamingAudioClips})");

            }



            return sb.ToString();

        }



        internal static string FormatMarkdown(BenchmarkReport r, BenchmarkReport baseline = null)

        {

            StringBuilder sb = new StringBuilder(1536);

            string title = $"**BelmeNia v1.0.0** — `{r.Preset}` on **{r.MoonActual}** (Weather: `{r.Weather}`, Seed: `{r.Seed}`, Rules: `{r.GameRules}`, `{r.ModCount}` mods)";

            if (!string.IsNullOrEmpty(r.Tag)) title += $" · `{r.Tag}`";

            sb.AppendLine(title);

            sb.AppendLine($"> {r.Cpu} | {r.Gpu} ({r.VramMb} MB) @ {r.Resolution} | {r.PerfMods}");

            sb.AppendLine();



            // Three layouts: a before/after diff when a separate baseline is given, a per-moon
            // table for multi-moon runs, or a per-phase table otherwise. Passing the report itself
            // as its own baseline falls through to the other two.
            if (baseline != null && !ReferenceEquals(baseline, r))

            {

                // An untagged baseline is labelled by its timestamp, and the untagged current run
                // is labelled "Current".
                string beforeTag = string.IsNullOrEmpty(baseline.Tag) ? baseline.Timestamp : baseline.Tag;

                string afterTag = string.IsNullOrEmpty(r.Tag) ? "Current" : r.Tag;

                sb.AppendLine($"| Metric | Before (`{beforeTag}`) | After (`{afterTag}`) | Delta |");

                sb.AppendLine("|---|---:|---:|---:|");

                DiffFps("Avg FPS", baseline.Overall.AvgFps, r.Overall.AvgFps);

                DiffFps("1% Low FPS", baseline.Overall.Low1Fps, r.Overall.Low1Fps);

                DiffFps("0.1% Low FPS", baseline.Overall.Low01Fps, r.Overall.Low01Fps);

                // Inside FPS is compared only when both runs spent frames inside, since a zero
                // average would show a misleading drop.
                if (r.Inside.Frames > 0 && baseline.Inside.Frames > 0) DiffFps("Inside Avg FPS", baseline.Inside.AvgFps, r.Inside.AvgFps);

                sb.AppendLine($"| **Worst Frame** | `{baseline.Overall.MaxMs:0.0} ms` | **`{r.Overall.MaxMs:0.0} ms`** | `{(r.Overall.MaxMs - baseline.Overall.MaxMs >= 0 ? "+" : "")}{r.Overall.MaxMs - baseline.Overall.MaxMs:0.0} ms` |");

                // The custom format adds a sign to non-zero counts: 3 prints "+3", -2 prints "-2"
                // and 0 prints "0".
                sb.AppendLine($"| **Hitches (>100ms)** | `{baseline.Overall.Over100Ms}` | **`{r.Overall.Over100Ms}`** | `{r.Overall.Over100Ms - baseline.Overall.Over100Ms:+#;-#;0}` |");

                DiffMb("Peak RAM (Unity+C#)", baseline.PeakWorkingSetMb, r.PeakWorkingSetMb);

                // On-moon RAM is compared only when both runs took a landed snapshot, matching
                // MemRow's rule that zero means not taken.
                if (r.MemLanded.TotalUsedMb > 0 && baseline.MemLanded.TotalUsedMb > 0) DiffMb("On-Moon RAM", baseline.MemLanded.TotalUsedMb, r.MemLanded.TotalUsedMb);

                DiffMb("Unpacked Audio", baseline.MemLanded.UnpackedAudioMb, r.MemLanded.UnpackedAudioMb);

            }

            else if (r.Moons != null && r.Moons.Length > 1)

            {

                sb.AppendLine("| Moon | Load | Avg FPS | 1% Low | 0.1% Low | Max ms | >100ms | RAM | Audio |");

                sb.AppendLine("|---|---:|---:|---:|---:|---:|---:|---:|---:|");

                foreach (MoonRunStats m in r.Moons)

                {

                    sb.AppendLine($"| **{m.Moon}** | `{m.LandingLoadSec:0.0}s` | `{m.AvgFps:0.0}` | `{m.Low1Fps:0.0}` | `{m.Low01Fps:0.0}` | `{m.MaxMs:0.0}` | `{m.Over100Ms}` | `{m.RamEndMb} MB` | `{m.AudioMb} MB` |");

                }

                sb.AppendLine();

                sb.AppendLine($"**Overall ({r.Moons.Length} moons):** Avg `{r.Overall.AvgFps:0.0} FPS` · 1% `{r.Overall.Low1Fps:0.0}` · 0.1% `{r.Overall.Low01Fps:0.0}` · Peak RAM `{r.PeakWorkingSetMb} MB`");

            }

            else

            {

                sb.AppendLine("| Phase | Avg FPS | 1% Low | 0.1% Low | P99 ms | Max ms | >100ms | RAM |");

                sb.AppendLine("|---|---:|---:|---:|---:|---:|---:|---:|");

                MdRow("OVERALL", r.Overall);

                MdRow("Orbit", r.Orbit);

                MdRow("Outside", r.Outside);

                MdRow("Inside", r.Inside);

                MdRow("Return Orbit", r.ReturnOrbit);

                sb.AppendLine();

                sb.AppendLine($"**Peak RAM:** `{r.PeakWorkingSetMb} MB` · **Audio RAM (Moon):** `{r.MemLanded.UnpackedAudioMb} MB` · **Landing Load:** `{r.LandingLoadSec:0.0}s` (max `{r.LandingSlowestMs:0.0} ms`)");

            }



            void MdRow(string label, PhaseStats p)

            {

                if (p == null || p.Frames == 0) return;

                sb.AppendLine($"| **{label}** | `{p.AvgFps:0.0}` | `{p.Low1Fps:0.0}` | `{p.Low01Fps:0.0}` | `{p.P99Ms:0.0}` | `{p.MaxMs:0.0}` | `{p.Over100Ms}` | `{p.RamEndMb} MB` |");

            }

            void DiffFps(string label, float a, float h)

            {

                // The percentage is forced to 0 when the baseline is at most 0.1 FPS, to avoid
                // dividing by near zero. Example: a=60 and h=66 give d=6 and pct=10, shown as
                // "+6.0 (+10.0%)".
                float d = h - a, pct = a > 0.1f ? (d / a) * 100f : 0f;

                sb.AppendLine($"| **{label}** | `{a:0.0} FPS` | **`{h:0.0} FPS`** | `{(d >= 0 ? "+" : "")}{d:0.0}` ({(pct >= 0 ? "+" : "")}{pct:0.0}%) |");

            }

            void DiffMb(string label, int a, int h)

            {

                int d = h - a;

                sb.AppendLine($"| **{label}** | `{a} MB` | **`{h} MB`** | `{(d >= 0 ? "+" : "")}{d} MB` |");

            }



            return sb.ToString();

        }



        private static string Sanitize(string s)

        {

            // Null, empty or whitespace-only input gives "", which Save treats as "no tag" and
            // leaves out of the file name.
            if (string.IsNullOrWhiteSpace(s)) return "";

            StringBuilder sb = new StringBuilder(s.Length);

            foreach (char c in s.Trim())

            {

                // Keeps letters, digits, '-' and '_', turns spaces into '-' and drops everything
                // else. Example: " Before / After " becomes "Before--After".
                if (char.IsLetterOrDigit(c) || c == '-' || c == '_') sb.Append(c);

                else if (c == ' ') sb.Append('-');

            }

            string r = sb.ToString();

            // Capped at 28 characters to keep file names short.
            return r.Length > 28 ? r.Substring(0, 28) : r;

        }

    }

}
