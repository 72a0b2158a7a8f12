/*
 * Builds the list of moons a benchmark can target: the vanilla entries in table order, followed by
 * modded levels sorted by query. Refresh rebuilds the list from scratch. It gathers
 * SelectableLevel objects found by reflection in several level registries, among loaded assets and
 * in StartOfRound.levels, and passes each one through TryAddModded, which filters names and drops
 * duplicates through a case-insensitive set. While no round exists, entries from a tab-separated
 * cache file fill in. Whenever any modded entry results, the cache is rewritten, so modded moons
 * found in one session are still offered after vanilla levels are dropped.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using BepInEx;

namespace BelmeNia
{
    /// <summary>
    /// Known vanilla moons + modded levels. Re-discovers on every call while the menu is up
    /// (so LCTP / other moon providers land after LLL finishes) and caches discoveries so a
    /// second benchmark still offers modded moons even if the game momentarily holds fewer
    /// levels (vanilla levels get dumped on disconnect).
    /// </summary>
    internal static class MoonCatalog
    {
        internal struct MoonEntry
        {
            internal string Query;   // search string the game's SelectLevelForName matches on
            internal string Display;
            internal bool Modded;
            internal bool IsCompany; // the Company moon
        }

        /// <summary>
        /// Each tuple holds the query passed to the game, the label shown, and whether it is the
        /// Company moon; TryAddModded also uses these queries to reject level names that contain
        /// them.
        /// </summary>
        static readonly (string query, string display, bool isCompany)[] Vanilla =
        {
            ("Experimentation", "41 Experimentation", false),
            ("Assurance", "220 Assurance", false),
            ("Vow", "56 Vow", false),
            ("Offense", "21 Offense", false),
            ("March", "61 March", false),
            ("Adamance", "20 Adamance", false),
            ("Rend", "85 Rend", false),
            ("Dine", "7 Dine", false),
            ("Titan", "8 Titan", false),
            ("Embrion", "5 Embrion", false),
            ("Artifice", "68 Artifice", false),
            ("Gordion", "71 Gordion", isCompany: true),
        };

        static readonly List<MoonEntry> _moons = new List<MoonEntry>();

        /// <summary>
        /// Refreshes lazily on first access. Refresh always adds the vanilla entries, so the list
        /// is never empty afterwards, and later reads return it without rescanning.
        /// </summary>
        internal static IReadOnlyList<MoonEntry> All
        {
            get
            {
                if (_moons.Count == 0) Refresh();
                return _moons;
            }
        }

        private static string CachePath =>
            Path.Combine(Paths.BepInExRootPath, "BelmeNia", "moons.txt");

        /// <summary>Re-scan LLL / LethalLib / Dawn / loaded SelectableLevels; merge + cache.</summary>
        internal static void Refresh()
        {
            // Case-insensitive, so a query seen once in any casing blocks every later spelling;
            // vanilla queries go in first, so no source can re-add them as modded.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var modded = new List<MoonEntry>();

            void CollectSelectable(SelectableLevel sl)
            {
                if (sl == null || string.IsNullOrWhiteSpace(sl.PlanetName)) return;
                TryAddModded(sl.PlanetName.Trim(), seen, modded);
            }

            // Cleared and rebuilt on each call, so vanilla entries always come first, in the order
            // of the table above.
            _moons.Clear();
            foreach (var (query, display, isCo) in Vanilla)
            {
                seen.Add(query);
                _moons.Add(new MoonEntry { Query = query, Display = display, Modded = false, IsCompany = isCo });
            }

            // LethalLevelLoader (static PatchedContent, properties)
            try
            {
                // Types are found by name and members read by reflection, so a missing library or
                // member yields null and skips that source; each source has its own try, so one
                // that throws does not stop the rest.
                var pc = AccessTools.TypeByName("LethalLevelLoader.PatchedContent");
                if (pc != null)
                {
                    foreach (var listName in new[] { "ExtendedLevels", "CustomExtendedLevels" })
                    {
                        var list = pc.GetProperty(listName, AccessTools.all)?.GetValue(null) as IEnumerable;
                        if (list == null) continue;
                        foreach (var ext in list)
                        {
                            if (ext == null) continue;
                            CollectSelectable(ext.GetType()
                                .GetProperty("SelectableLevel", AccessTools.all)
                                ?.GetValue(ext) as SelectableLevel);
                        }
                    }
                    foreach (var listName in new[] { "SelectableLevels", "MoonsCatalogue" })
                    {
                        var list = pc.GetProperty(listName, AccessTools.all)?.GetValue(null) as IEnumerable;
                        if (list == null) continue;
                        foreach (var o in list) CollectSelectable(o as SelectableLevel);
                    }
                }
            }
            catch { }

            // Dawn (Moons registry .Level / .SelectableLevel)
            try
            {
                var dawnType = AccessTools.TypeByName("Dawn.LethalContent");
                var moonsObj = dawnType?.GetProperty("Moons", AccessTools.all)?.GetValue(null);
                if (moonsObj != null)
                {
                    // Reads a Values property when the registry has one, otherwise enumerates the
                    // registry object itself.
                    var vals = moonsObj.GetType()
                        .GetProperty("Values", AccessTools.all)
                        ?.GetValue(moonsObj) as IEnumerable ?? moonsObj as IEnumerable;
                    if (vals != null)
                    {
                        foreach (var item in vals)
                        {
                            if (item == null) continue;
                            var t = item.GetType();
                            // Takes Level first and falls back to SelectableLevel when Level is
                            // null or of another type.
                            var sl = t.GetProperty("Level", AccessTools.all)?.GetValue(item) as SelectableLevel
                                     ?? t.GetProperty("SelectableLevel", AccessTools.all)?.GetValue(item) as SelectableLevel;
                            CollectSelectable(sl);
                        }
                    }
                }
            }
            catch { }

            // LethalLib
            try
            {
                var llType = AccessTools.TypeByName("LethalLib.Modules.Levels");
                var customs = llType?.GetField("CustomLevels", AccessTools.all)?.GetValue(null) as IEnumerable;
                if (customs != null)
                {
                    foreach (var cl in customs)
                    {
                        if (cl == null) continue;
                        // Tries a field named level first, then a property with the same name.
                        var sl = cl.GetType().GetField("level", AccessTools.all)?.GetValue(cl) as SelectableLevel
                                 ?? cl.GetType().GetProperty("level", AccessTools.all)?.GetValue(cl) as SelectableLevel;
                        CollectSelectable(sl);
                    }
                }
            }
            catch { }

            // Loaded SelectableLevel assets (catches console-added moons and whatever LLL kept)
            try
            {
                foreach (var sl in Resources.FindObjectsOfTypeAll<SelectableLevel>())
                    CollectSelectable(sl);
            }
            catch { }

            // Game StartOfRound.levels is authoritative while a lobby exists
            if (StartOfRound.Instance != null && StartOfRound.Instance.levels != null)
            {
                // With live levels present the cache file is not read at all.
                foreach (var sl in StartOfRound.Instance.levels)
                    CollectSelectable(sl);
            }
            else
            {
                // Cached entries only add queries not already in seen, and they skip
                // TryAddModded's name filters.
                LoadCache(seen, modded);
            }

            // Only the modded part is sorted, so vanilla order stays intact; e.g. queries bravo
            // and Alpha end up as Alpha, then bravo.
            modded.Sort((a, b) => string.Compare(a.Query, b.Query, StringComparison.OrdinalIgnoreCase));
            _moons.AddRange(modded);

            // Skipping the save on an empty result keeps an existing cache file from being
            // overwritten with nothing.
            if (modded.Count > 0)
                SaveCache();
        }

        /// <summary>Menu reloads give engine levels again - merge whatever this session has.</summary>
        internal static void CaptureFromRound()
        {
            if (StartOfRound.Instance == null || StartOfRound.Instance.levels == null) return;
            // The guard above returns early when there is no round, so this call never takes the
            // cache path.
            Refresh(); // safe: game is already loaded when we arrive from the menu
        }

        /// <summary>
        /// Returns true only when a new entry was added; Display keeps the trimmed full name, while
        /// Query is that name with its leading number removed.
        /// </summary>
        static bool TryAddModded(string planetName, HashSet<string> seen, List<MoonEntry> modded)
        {
            string raw = planetName.Trim();
            if (raw.Length == 0) return false;

            // Company Building and test levels are never offered as modded moons.
            if (raw.IndexOf("Liquidation", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            if (raw.IndexOf("Company Building", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            if (raw.IndexOf("TestLevel", StringComparison.OrdinalIgnoreCase) >= 0) return false;

            // Game matches the planet NAME (after the leading number), e.g. "5 Embrion" -> "Embrion".
            string query = StripNumberPrefix(raw).Trim();
            // Names shorter than two characters after stripping are rejected.
            if (query.Length < 2) return false;

            // Don't duplicate vanillas that arrived under a modded-looking name
            foreach (var v in Vanilla)
                if (raw.IndexOf(v.query, StringComparison.OrdinalIgnoreCase) >= 0
                    || string.Equals(query, v.query, StringComparison.OrdinalIgnoreCase))
                    return false;

            // Any name that contains a vanilla query anywhere, such as 7 Dine or Dine Redux, has
            // already returned false by this point. A query already seen in any casing also
            // returns false without being added.
            if (!seen.Add(query)) return false;
            modded.Add(new MoonEntry { Query = query, Display = raw, Modded = true, IsCompany = false });
            return true;
        }

        /// <summary>
        /// Skips leading digits, hyphens and spaces: 5 Embrion gives Embrion and -12 Foo gives Foo,
        /// but a name made only of those characters, such as 220, is returned unchanged rather than
        /// emptied.
        /// </summary>
        internal static string StripNumberPrefix(string planetName)
        {
            if (string.IsNullOrEmpty(planetName)) return "";
            int i = 0;
            while (i < planetName.Length && (char.IsDigit(planetName[i]) || planetName[i] == '-' || planetName[i] == ' '))
                i++;
            if (i >= planetName.Length) return planetName;
            return planetName.Substring(i);
        }

        static void SaveCache()
        {
            try
            {
                ReportStore.EnsureFolders();
                // Only modded entries are written, one per line as query, tab, display name;
                // entries loaded from the cache during this Refresh are written back as well.
                var lines = _moons.Where(m => m.Modded)
                    .Select(m => m.Query + "\t" + m.Display).ToArray();
                File.WriteAllLines(CachePath, lines);
            }
            catch { }
        }

        static void LoadCache(HashSet<string> seen, List<MoonEntry> modded)
        {
            try
            {
                if (!File.Exists(CachePath)) return;
                foreach (string line in File.ReadAllLines(CachePath))
                {
                    var parts = line.Split('\t');
                    // Lines without a tab are skipped, and fields after the second are ignored.
                    if (parts.Length < 2) continue;
                    string query = parts[0];
                    // Blank queries and queries already in seen are skipped, so vanilla names and
                    // live levels win over cached lines.
                    if (string.IsNullOrWhiteSpace(query) || !seen.Add(query)) continue;
                    modded.Add(new MoonEntry
                    {
                        Query = query,
                        Display = parts[1],
                        Modded = true,
                        IsCompany = false
                    });
                }
            }
            catch { }
        }
    }
}
