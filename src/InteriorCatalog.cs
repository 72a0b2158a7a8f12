/*
 * Builds the list of interiors the picker offers. The three fixed vanilla entries always come
 * first, followed by modded flows. The modded flows are gathered by reflection from optional
 * loader libraries, from every loaded DungeonFlow asset, and from the round manager's flow list.
 * Names are trimmed and deduplicated without regard to case, so the first source to report a name
 * decides its label. When there is no round manager, modded entries cached in a tab-separated file
 * are merged in instead. Any non-empty modded result is written back to that file. Each source
 * sits in its own try block, so a failure in one keeps the entries already gathered from the
 * others.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DunGen.Graph;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace BelmeNia
{
    // Catalogue of selectable interiors: the vanilla flows plus every modded DungeonFlow that can be found.
    internal static class InteriorCatalog
    {
        internal struct InteriorEntry
        {
            internal string Query;     // flow name used for selection (case-insensitive match)
            internal string Display;   // pretty label for UI/log
            internal bool Modded;
            internal int VanillaId;   // -1 for modded entries
        }

        /// <summary>
        /// These query names are also refused by the StartsWith check in TryAddModded, so no source
        /// can add them a second time as modded entries.
        /// </summary>
        private static readonly (string query, string display, int vanillaId)[] Vanilla =
        {
            ("Level1Flow", "Factory (Facility)", 0),
            ("Level2Flow", "Manor (Mansion)", 1),
            ("Level3Flow", "Mineshaft", 4),
        };

        /// <summary>
        /// All hands out this one list; Refresh clears and refills it in place, so a reference held
        /// by a caller sees the new contents.
        /// </summary>
        private static readonly List<InteriorEntry> _interiors = new List<InteriorEntry>();

        // User-facing catalogue = vanilla + every modded DungeonFlow present in the game.
        internal static IReadOnlyList<InteriorEntry> All
        {
            // Refresh always adds the vanilla entries, so the list is empty only before the first
            // Refresh. After that, this getter never rebuilds, and fresh data needs an explicit
            // Refresh or CaptureFromRound.
            get { if (_interiors.Count == 0) Refresh(); return _interiors; }
        }

        internal static void Refresh()
        {
            // Because the comparison ignores case, "MyFlow" and "myflow" count as one entry. The
            // order of the sources below therefore decides which label is kept.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var modded = new List<InteriorEntry>();
            _interiors.Clear();

            foreach (var v in Vanilla)
            {
                seen.Add(v.query);
                _interiors.Add(new InteriorEntry { Query = v.query, Display = v.display, Modded = false, VanillaId = v.vanillaId });
            }

            // 1) LethalLevelLoader: PatchedContent.ExtendedDungeonFlows.
            try
            {
                // AccessTools.TypeByName gives null when that library is not loaded, and then this
                // source adds nothing.
                var llType = AccessTools.TypeByName("LethalLevelLoader.PatchedContent");
                if (llType != null)
                    if (llType.GetProperty("ExtendedDungeonFlows", AccessTools.all)?.GetValue(null) is System.Collections.IEnumerable flows)
                        foreach (var edf in flows)
                        {
                            if (edf == null) continue;
                            var t = edf.GetType();
                            var flow = t.GetProperty("DungeonFlow", AccessTools.all)?.GetValue(edf) as DungeonFlow;
                            var dungeonName = t.GetProperty("DungeonName", AccessTools.all)?.GetValue(edf) as string;
                            // The loader's DungeonName becomes the label, unless it is blank or
                            // "Default".
                            TryAddModded(flow, dungeonName, seen, modded);
                        }
            }
            catch { }

            // 2) DawnLib: Dawn.LethalContent.Dungeons (a dictionary's Values, or the collection itself).
            try
            {
                var dawnType = AccessTools.TypeByName("Dawn.LethalContent");
                object dawn = dawnType?.GetProperty("Dungeons", AccessTools.all)?.GetValue(null);
                if (dawn != null)
                {
                    // A dictionary is read through its Values; any other enumerable is walked
                    // directly.
                    System.Collections.IEnumerable dungeons = (dawn.GetType().GetProperty("Values", AccessTools.all)?.GetValue(dawn)
                                                         as System.Collections.IEnumerable) ?? (dawn as System.Collections.IEnumerable);
                    if (dungeons != null)
                        foreach (var edl in dungeons)
                        {
                            if (edl == null) continue;
                            var t = edl.GetType();
                            // The flow is read from a property first, with a field of the same
                            // name as the fallback.
                            var flow = t.GetProperty("DungeonFlow", AccessTools.all)?.GetValue(edl) as DungeonFlow
                                    ?? t.GetField("DungeonFlow", AccessTools.all)?.GetValue(edl) as DungeonFlow;
                            var dungeonName = t.GetProperty("Name", AccessTools.all)?.GetValue(edl) as string;
                            TryAddModded(flow, dungeonName, seen, modded);
                        }
                }
            }
            catch { }

            // 3) LethalLib custom dungeons (harmless empty if absent).
            try
            {
                var llType = AccessTools.TypeByName("LethalLib.Modules.Dungeon");
                if (llType != null)
                    if (llType.GetField("customDungeons", AccessTools.all)?.GetValue(null) is System.Collections.IEnumerable customs)
                        foreach (var d in customs)
                        {
                            if (d == null) continue;
                            var flow = d.GetType().GetField("dungeonFlow", AccessTools.all)?.GetValue(d) as DungeonFlow;
                            // No label is passed here, so the name goes through CleanDisplayName.
                            TryAddModded(flow, null, seen, modded);
                        }
            }
            catch { }

            // 4) Broadest sweep: every loaded DunGen.Graph.DungeonFlow asset.
            try
            {
                // FindObjectsOfTypeAll also returns assets that are loaded but not placed in any
                // scene, which catches flows that no loader registered.
                foreach (var flow in Resources.FindObjectsOfTypeAll<DungeonFlow>())
                    TryAddModded(flow, null, seen, modded);
            }
            catch { }

            // 5) The round manager's own flow list.  Without a round manager, serve the last-session cache instead.
            if (RoundManager.Instance != null && RoundManager.Instance.dungeonFlowTypes != null)
            {
                // This branch runs only when a round manager with a flow list exists, and in that
                // case the file cache is not read at all.
                foreach (var d in RoundManager.Instance.dungeonFlowTypes)
                    if (d != null) TryAddModded(d.dungeonFlow, null, seen, modded);
            }
            else
                LoadCache(seen, modded);

            // Only the modded part is sorted by label; the vanilla entries keep their fixed order
            // at the front.
            modded.Sort((a, b) => string.Compare(a.Display, b.Display, StringComparison.OrdinalIgnoreCase));
            _interiors.AddRange(modded);
            // Saving only when something was found keeps an empty scan from wiping the file.
            // Entries merged from the cache are counted too, so they are written back along with
            // new ones.
            if (modded.Count > 0) SaveCache();
        }

        /// <summary>
        /// Rebuilds only while a round's live flow list exists, so this path never falls back to
        /// the cache.
        /// </summary>
        internal static void CaptureFromRound()
        {
            if (RoundManager.Instance == null || RoundManager.Instance.dungeonFlowTypes == null) return;
            Refresh();
        }

        // Map the wire flow name (what the payload carries) back to the picker's pretty label.
        internal static string PrettyDisplay(string flowName)
        {
            // Blank input means that no interior was chosen.
            if (string.IsNullOrWhiteSpace(flowName)) return "Auto";
            foreach (var e in All)
                if (string.Equals(e.Query, flowName, StringComparison.OrdinalIgnoreCase)) return e.Display;
            // A name not in the catalogue still gets a readable label; for example,
            // "Castle_DungeonFlow" becomes "Castle".
            return CleanDisplayName(flowName);
        }

        // Accepts a DungeonFlow by name (+optional pretty display name).
        private static bool TryAddModded(DungeonFlow flow, string prettyName, HashSet<string> seen, List<InteriorEntry> modded)
        {
            if (flow == null || string.IsNullOrWhiteSpace(flow.name)) return false;
            return TryAddModded(flow.name, prettyName, seen, modded);
        }

        private static bool TryAddModded(string rawName, string prettyName, HashSet<string> seen, List<InteriorEntry> modded)
        {
            var query = rawName.Trim();
            // Names shorter than 2 characters are rejected. By the next check, a name such as
            // "TestFlow", which has 8 characters, is dropped, while a longer name that contains
            // "Test" is kept.
            if (query.Length < 2) return false;

            // Skip short test placeholders
            if (query.IndexOf("Test", StringComparison.OrdinalIgnoreCase) >= 0 && query.Length < 10) return false;
            // The check uses StartsWith, so suffixed copies such as "Level1FlowB" are refused as
            // well.
            if (query.StartsWith("Level1Flow", StringComparison.OrdinalIgnoreCase) ||
                query.StartsWith("Level2Flow", StringComparison.OrdinalIgnoreCase) ||
                query.StartsWith("Level3Flow", StringComparison.OrdinalIgnoreCase)) return false; // already in Vanilla

            // The name is recorded only after the filters pass, so rejected names never block a
            // later source.
            if (!seen.Add(query)) return false; // already known

            // A label of "Default" is ignored, and the flow name is cleaned instead.
            string display = !string.IsNullOrWhiteSpace(prettyName) && !string.Equals(prettyName, "Default", StringComparison.OrdinalIgnoreCase)
                ? prettyName.Trim()
                : CleanDisplayName(query);

            modded.Add(new InteriorEntry { Query = query, Display = display, Modded = true, VanillaId = -1 });
            return true;
        }

        // Strip the common flow-name suffixes for presentation.
        private static string CleanDisplayName(string raw)
        {
            string n = raw.Trim();
            // The length guards keep a name from being stripped down to nothing. "DungeonFlow"
            // alone fails the first test, since its length is not over 11, and then loses "Flow"
            // to become "Dungeon". A bare "Flow" stays as it is.
            if (n.EndsWith("DungeonFlow", StringComparison.OrdinalIgnoreCase) && n.Length > 11) n = n.Substring(0, n.Length - 11);
            else if (n.EndsWith("Flow", StringComparison.OrdinalIgnoreCase) && n.Length > 4) n = n.Substring(0, n.Length - 4);
            return n.Replace("_", " ").Trim();
        }

        /// <summary>
        /// The file lives in an "BelmeNia" folder under the BepInEx root folder.
        /// </summary>
        private static string CachePath => Path.Combine(Paths.BepInExRootPath, "BelmeNia", "interiors.txt");

        private static void SaveCache()
        {
            try
            {
                ReportStore.EnsureFolders();
                // One line per modded entry: the query, a tab, and the label.
                var lines = _interiors.Where(i => i.Modded).Select(i => i.Query + "\t" + i.Display).ToArray();
                File.WriteAllLines(CachePath, lines);
            }
            catch { }
        }

        // Last-session discoveries, for when no round is loaded.
        private static void LoadCache(HashSet<string> seen, List<InteriorEntry> modded)
        {
            try
            {
                if (!File.Exists(CachePath)) return;
                foreach (var line in File.ReadAllLines(CachePath))
                {
                    var p = line.Split('\t');
                    // Lines without a tab or with a blank query are skipped, and fields after the
                    // second are ignored.
                    if (p.Length < 2 || string.IsNullOrWhiteSpace(p[0])) continue;
                    // Live sources ran first, so their entries win over cached ones with the same
                    // name.
                    if (seen.Add(p[0]))
                        modded.Add(new InteriorEntry { Query = p[0], Display = p[1], Modded = true, VanillaId = -1 });
                }
            }
            catch { }
        }
    }
}
