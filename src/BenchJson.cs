/*
 * Writes a benchmark report as indented JSON by hand and reads such text back into a report.
 * SerializeReport walks the report in a fixed key order and sends each field to a small writer
 * helper (WStr, WInt, WFloat, WBool, or the nested WPhase, WMoon and WMem), all appending to one
 * StringBuilder. DeserializeReport runs the nested Parser, which turns the text into plain
 * dictionaries, lists, strings, longs, doubles and bools. The Read helpers then copy values out
 * through the typed accessors, which fall back to zero, empty or false when a key is missing or
 * has the wrong type. The writer's key names are what the reader looks up, so a rename must be
 * made on both sides.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace BelmeNia
{
    /// <summary>
    /// Dependency-free JSON serialize + parse for BenchmarkReport.
    /// The parser reads the serializer's own output plus ordinary hand-edited JSON
    /// (whitespace, escapes). All numbers are invariant-culture.
    /// </summary>
    internal static class BenchJson
    {
        /// <summary>
        /// Shared invariant culture for all number formatting and parsing, so a decimal always uses
        /// '.' whatever the player's locale is.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        // ----- serialize -----

        internal static string SerializeReport(BenchmarkReport r)
        {
            // A null report becomes an empty object rather than an exception; reading "{}" back
            // gives a report filled with the reader's defaults.
            if (r == null) return "{}";
            // Starting capacity only; the builder grows if a long timeline or many moons need more
            // room.
            StringBuilder sb = new StringBuilder(8192);
            sb.AppendLine("{");
            // Top-level members use indent level 1 (four spaces). Each passes true for the
            // trailing comma except the last member, JsonPath.
            WStr(sb, "Id", r.Id, 1, true);
            WStr(sb, "Timestamp", r.Timestamp, 1, true);
            WStr(sb, "Tag", r.Tag, 1, true);
            WStr(sb, "ProfileName", r.ProfileName, 1, true);
            WBool(sb, "Imported", r.Imported, 1, true);
            WStr(sb, "Preset", r.Preset, 1, true);
            WStr(sb, "MoonRequested", r.MoonRequested, 1, true);
            WStr(sb, "MoonActual", r.MoonActual, 1, true);
            WStr(sb, "Weather", r.Weather, 1, true);
            WStr(sb, "GameRules", r.GameRules, 1, true);
            WInt(sb, "Seed", r.Seed, 1, true);
            WBool(sb, "CameraPan", r.CameraPan, 1, true);
            WFloat(sb, "TotalDurationSec", r.TotalDurationSec, 1, true);
            WStr(sb, "Cpu", r.Cpu, 1, true);
            WStr(sb, "Gpu", r.Gpu, 1, true);
            WInt(sb, "VramMb", r.VramMb, 1, true);
            WInt(sb, "SystemRamMb", r.SystemRamMb, 1, true);
            WStr(sb, "Resolution", r.Resolution, 1, true);
            WInt(sb, "VSync", r.VSync, 1, true);
            WInt(sb, "ModCount", r.ModCount, 1, true);
            WStr(sb, "PerfMods", r.PerfMods, 1, true);
            WStr(sb, "InteriorName", r.InteriorName, 1, true);
            WInt(sb, "InteriorNodes", r.InteriorNodes, 1, true);
            WInt(sb, "EnemiesSpawned", r.EnemiesSpawned, 1, true);
            WInt(sb, "TrapsCount", r.TrapsCount, 1, true);
            WFloat(sb, "LandingLoadSec", r.LandingLoadSec, 1, true);
            WFloat(sb, "LandingSlowestMs", r.LandingSlowestMs, 1, true);
            WInt(sb, "LandingOver100Ms", r.LandingOver100Ms, 1, true);
            // Each phase is written as a nested object even when the report's field is null,
            // because WPhase substitutes a freshly constructed PhaseStats.
            WPhase(sb, "Overall", r.Overall, 1, true);
            WPhase(sb, "Orbit", r.Orbit, 1, true);
            WPhase(sb, "Outside", r.Outside, 1, true);
            WPhase(sb, "Inside", r.Inside, 1, true);
            WPhase(sb, "ReturnOrbit", r.ReturnOrbit, 1, true);

            // The Moons array is written inline because it is the only array of objects at the top
            // level; it has no helper like the other sections.
            Indent(sb, 1);
            sb.Append("\"Moons\": [");
            // A null or empty Moons gives "[]" on one line. Otherwise each moon goes on its own
            // lines at level 2 and the closing bracket is indented back to level 1.
            if (r.Moons != null && r.Moons.Length > 0)
            {
                sb.AppendLine();
                for (int i = 0; i < r.Moons.Length; i++)
                {
                    // The comma flag is false only for the final element, so with three moons the
                    // elements get true, true, false.
                    WMoon(sb, r.Moons[i], 2, i + 1 < r.Moons.Length);
                }
                Indent(sb, 1);
            }
            sb.AppendLine("],");

            WMem(sb, "MemMenu", r.MemMenu, 1, true);
            WMem(sb, "MemOrbit", r.MemOrbit, 1, true);
            WMem(sb, "MemLanded", r.MemLanded, 1, true);
            WMem(sb, "MemMoonEnd", r.MemMoonEnd, 1, true);
            WMem(sb, "MemReturnOrbit", r.MemReturnOrbit, 1, true);
            WInt(sb, "PeakWorkingSetMb", r.PeakWorkingSetMb, 1, true);
            WInt(sb, "RoundRamDeltaMb", r.RoundRamDeltaMb, 1, true);
            WStr(sb, "LogPath", r.LogPath, 1, true);
            // The last member takes no comma, so the closing brace right after it leaves the
            // object valid JSON.
            WStr(sb, "JsonPath", r.JsonPath, 1, false);
            sb.Append("}");
            return sb.ToString();
        }

        /// <summary>
        /// Writes one phase as a keyed nested object at level ind, with its fields at ind+1; comma
        /// says whether another member follows the closing brace.
        /// </summary>
        private static void WPhase(StringBuilder sb, string key, PhaseStats p, int ind, bool comma)
        {
            if (p == null) p = new PhaseStats();
            Indent(sb, ind);
            sb.Append('"').Append(key).AppendLine("\": {");
            WStr(sb, "Name", p.Name, ind + 1, true);
            WFloat(sb, "DurationSec", p.DurationSec, ind + 1, true);
            WInt(sb, "Frames", p.Frames, ind + 1, true);
            WFloat(sb, "AvgFps", p.AvgFps, ind + 1, true);
            WFloat(sb, "MedianFps", p.MedianFps, ind + 1, true);
            WFloat(sb, "Low1Fps", p.Low1Fps, ind + 1, true);
            WFloat(sb, "Low01Fps", p.Low01Fps, ind + 1, true);
            WFloat(sb, "MinFps", p.MinFps, ind + 1, true);
            WFloat(sb, "MaxFps", p.MaxFps, ind + 1, true);
            WFloat(sb, "AvgMs", p.AvgMs, ind + 1, true);
            WFloat(sb, "P95Ms", p.P95Ms, ind + 1, true);
            WFloat(sb, "P99Ms", p.P99Ms, ind + 1, true);
            WFloat(sb, "P999Ms", p.P999Ms, ind + 1, true);
            WFloat(sb, "MaxMs", p.MaxMs, ind + 1, true);
            WInt(sb, "Over16Ms", p.Over16Ms, ind + 1, true);
            WInt(sb, "Over33Ms", p.Over33Ms, ind + 1, true);
            WInt(sb, "Over100Ms", p.Over100Ms, ind + 1, true);
            WInt(sb, "RamStartMb", p.RamStartMb, ind + 1, true);
            WInt(sb, "RamEndMb", p.RamEndMb, ind + 1, true);
            WInt(sb, "RamPeakMb", p.RamPeakMb, ind + 1, true);
            // TimelineMs is the last member of the phase object, so the array's closing bracket
            // takes no comma.
            Indent(sb, ind + 1);
            sb.Append("\"TimelineMs\": [");
            if (p.TimelineMs != null && p.TimelineMs.Length > 0)
            {
                for (int i = 0; i < p.TimelineMs.Length; i++)
                {
                    if (i > 0) sb.Append(',');
                    // Timeline samples are written with at most three decimals to keep long arrays
                    // short, so 16.66666 becomes 16.667 and 20.0 becomes 20. Unlike WFloat, this
                    // does not round-trip exactly.
                    sb.Append(SafeFloat(p.TimelineMs[i]).ToString("0.###", Inv));
                }
            }
            sb.AppendLine("]");
            Indent(sb, ind);
            sb.AppendLine(comma ? "}," : "}");
        }

        /// <summary>
        /// Writes one anonymous moon object as an array element; a null element is written as a
        /// freshly constructed MoonRunStats, so the array length stays the same.
        /// </summary>
        private static void WMoon(StringBuilder sb, MoonRunStats m, int ind, bool comma)
        {
            if (m == null) m = new MoonRunStats();
            Indent(sb, ind); sb.AppendLine("{");
            WStr(sb, "Moon", m.Moon, ind + 1, true);
            WStr(sb, "Weather", m.Weather, ind + 1, true);
            WStr(sb, "InteriorName", m.InteriorName, ind + 1, true);
            WInt(sb, "InteriorNodes", m.InteriorNodes, ind + 1, true);
            WInt(sb, "TrapsCount", m.TrapsCount, ind + 1, true);
            WInt(sb, "EnemiesSpawned", m.EnemiesSpawned, ind + 1, true);
            WFloat(sb, "LandingLoadSec", m.LandingLoadSec, ind + 1, true);
            WFloat(sb, "LandingSlowestMs", m.LandingSlowestMs, ind + 1, true);
            WInt(sb, "LandingOver100Ms", m.LandingOver100Ms, ind + 1, true);
            WFloat(sb, "AvgFps", m.AvgFps, ind + 1, true);
            WFloat(sb, "Low1Fps", m.Low1Fps, ind + 1, true);
            WFloat(sb, "Low01Fps", m.Low01Fps, ind + 1, true);
            WFloat(sb, "P99Ms", m.P99Ms, ind + 1, true);
            WFloat(sb, "MaxMs", m.MaxMs, ind + 1, true);
            WInt(sb, "Over33Ms", m.Over33Ms, ind + 1, true);
            WInt(sb, "Over100Ms", m.Over100Ms, ind + 1, true);
            WInt(sb, "RamLandedMb", m.RamLandedMb, ind + 1, true);
            WInt(sb, "RamEndMb", m.RamEndMb, ind + 1, true);
            // AudioMb is the last field, so it is written without a comma.
            WInt(sb, "AudioMb", m.AudioMb, ind + 1, false);
            Indent(sb, ind);
            sb.AppendLine(comma ? "}," : "}");
        }

        /// <summary>
        /// Writes a keyed memory snapshot object in the same layout as WPhase, replacing null with
        /// a new MemorySnapshot.
        /// </summary>
        private static void WMem(StringBuilder sb, string key, MemorySnapshot m, int ind, bool comma)
        {
            if (m == null) m = new MemorySnapshot();
            Indent(sb, ind);
            sb.Append('"').Append(key).AppendLine("\": {");
            WStr(sb, "Label", m.Label, ind + 1, true);
            WInt(sb, "TotalUsedMb", m.TotalUsedMb, ind + 1, true);
            WInt(sb, "UnityAllocMb", m.UnityAllocMb, ind + 1, true);
            WInt(sb, "UnityReservedMb", m.UnityReservedMb, ind + 1, true);
            WInt(sb, "MonoUsedMb", m.MonoUsedMb, ind + 1, true);
            WInt(sb, "MonoHeapMb", m.MonoHeapMb, ind + 1, true);
            WInt(sb, "UnpackedAudioMb", m.UnpackedAudioMb, ind + 1, true);
            WInt(sb, "UnloadedAudioClips", m.UnloadedAudioClips, ind + 1, true);
            WInt(sb, "CompressedAudioClips", m.CompressedAudioClips, ind + 1, true);
            WInt(sb, "StreamingAudioClips", m.StreamingAudioClips, ind + 1, false);
            Indent(sb, ind);
            sb.AppendLine(comma ? "}," : "}");
        }

        /// <summary>
        /// Each indent level is four spaces, so level 2 writes eight.
        /// </summary>
        private static void Indent(StringBuilder sb, int level)
        {
            for (int i = 0; i < level; i++) sb.Append("    ");
        }

        /// <summary>
        /// Writes a string member as key, colon and quoted escaped value. A null value is written
        /// as "" so the reader gets an empty string back rather than a missing key.
        /// </summary>
        private static void WStr(StringBuilder sb, string key, string val, int ind, bool comma)
        {
            Indent(sb, ind);
            sb.Append('"').Append(key).Append("\": ");
            Escape(sb, val ?? "");
            sb.AppendLine(comma ? "," : "");
        }

        private static void WInt(StringBuilder sb, string key, int val, int ind, bool comma)
        {
            Indent(sb, ind);
            // Integers are formatted with the invariant culture, so no group separators or locale
            // minus signs appear.
            sb.Append('"').Append(key).Append("\": ").Append(val.ToString(Inv)).AppendLine(comma ? "," : "");
        }

        private static void WFloat(StringBuilder sb, string key, float val, int ind, bool comma)
        {
            Indent(sb, ind);
            // The "R" round-trip format lets float.Parse on the reader side rebuild the same float
            // bits, for example 0.1f is written as 0.1 and not as a long expansion.
            sb.Append('"').Append(key).Append("\": ").Append(SafeFloat(val).ToString("R", Inv)).AppendLine(comma ? "," : "");
        }

        private static void WBool(StringBuilder sb, string key, bool val, int ind, bool comma)
        {
            Indent(sb, ind);
            sb.Append('"').Append(key).Append("\": ").Append(val ? "true" : "false").AppendLine(comma ? "," : "");
        }

        /// <summary>
        /// JSON has no literal for NaN or infinity, so these values are written as 0 to keep the
        /// output parseable; on reading they cannot be told apart from a real zero.
        /// </summary>
        private static float SafeFloat(float v)
        {
            return (float.IsNaN(v) || float.IsInfinity(v)) ? 0f : v;
        }

        /// <summary>
        /// Wraps s in quotes and escapes the quote, the backslash and every control character below
        /// 0x20. Other characters, non-ASCII included, are copied unchanged.
        /// </summary>
        private static void Escape(StringBuilder sb, string s)
        {
            sb.Append('"');
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    default:
                        if (c < 0x20)
                            sb.Append("\\u").Append(((int)c).ToString("x4", Inv));
                        else
                            sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        // ----- parse -----

        internal static BenchmarkReport DeserializeReport(string json)
        {
            // Blank or whitespace-only text yields null instead of an empty report, so callers
            // must check for null.
            if (string.IsNullOrWhiteSpace(json)) return null;
            Parser p = new Parser(json);
            object root = p.Parse();
            // Valid JSON whose root is an array, string or number is rejected here by returning
            // null.
            Dictionary<string, object> d = root as Dictionary<string, object>;
            if (d == null) return null;

            BenchmarkReport r = new BenchmarkReport();
            r.Id = Str(d, "Id"); r.Timestamp = Str(d, "Timestamp"); r.Tag = Str(d, "Tag");
            r.ProfileName = Str(d, "ProfileName");
            r.Imported = Bool(d, "Imported");
            r.Preset = Str(d, "Preset");
            r.MoonRequested = Str(d, "MoonRequested"); r.MoonActual = Str(d, "MoonActual");
            // GameRules is the only field with a non-empty default: a missing or null value reads
            // as "Vanilla".
            r.Weather = Str(d, "Weather"); r.GameRules = Str(d, "GameRules", "Vanilla");
            r.Seed = Int(d, "Seed"); r.CameraPan = Bool(d, "CameraPan");
            r.TotalDurationSec = Flt(d, "TotalDurationSec");
            r.Cpu = Str(d, "Cpu"); r.Gpu = Str(d, "Gpu"); r.VramMb = Int(d, "VramMb");
            r.SystemRamMb = Int(d, "SystemRamMb"); r.Resolution = Str(d, "Resolution");
            r.VSync = Int(d, "VSync"); r.ModCount = Int(d, "ModCount"); r.PerfMods = Str(d, "PerfMods");
            r.InteriorName = Str(d, "InteriorName"); r.InteriorNodes = Int(d, "InteriorNodes");
            r.EnemiesSpawned = Int(d, "EnemiesSpawned"); r.TrapsCount = Int(d, "TrapsCount");
            r.LandingLoadSec = Flt(d, "LandingLoadSec"); r.LandingSlowestMs = Flt(d, "LandingSlowestMs");
            r.LandingOver100Ms = Int(d, "LandingOver100Ms");

            r.Overall = ReadPhase(Obj(d, "Overall"));
            r.Orbit = ReadPhase(Obj(d, "Orbit"));
            r.Outside = ReadPhase(Obj(d, "Outside"));
            r.Inside = ReadPhase(Obj(d, "Inside"));
            r.ReturnOrbit = ReadPhase(Obj(d, "ReturnOrbit"));

            // A missing Moons key, a non-array value or an empty array all give a zero-length
            // array, so r.Moons is never null after reading.
            List<object> moonsArr = Arr(d, "Moons");
            if (moonsArr != null && moonsArr.Count > 0)
            {
                List<MoonRunStats> list = new List<MoonRunStats>(moonsArr.Count);
                foreach (object o in moonsArr)
                {
                    // Elements that are not objects, such as a stray number, are skipped, so the
                    // result can be shorter than the JSON array.
                    Dictionary<string, object> md = o as Dictionary<string, object>;
                    if (md != null) list.Add(ReadMoon(md));
                }
                r.Moons = list.ToArray();
            }
            else
            {
                r.Moons = new MoonRunStats[0];
            }

            r.MemMenu = ReadMem(Obj(d, "MemMenu"));
            r.MemOrbit = ReadMem(Obj(d, "MemOrbit"));
            r.MemLanded = ReadMem(Obj(d, "MemLanded"));
            r.MemMoonEnd = ReadMem(Obj(d, "MemMoonEnd"));
            r.MemReturnOrbit = ReadMem(Obj(d, "MemReturnOrbit"));
            r.PeakWorkingSetMb = Int(d, "PeakWorkingSetMb");
            r.RoundRamDeltaMb = Int(d, "RoundRamDeltaMb");
            r.LogPath = Str(d, "LogPath"); r.JsonPath = Str(d, "JsonPath");
            return r;
        }

        /// <summary>
        /// A missing or non-object phase still yields a new PhaseStats, so the report's phase
        /// fields are never null after reading.
        /// </summary>
        private static PhaseStats ReadPhase(Dictionary<string, object> d)
        {
            PhaseStats p = new PhaseStats();
            if (d == null) return p;
            p.Name = Str(d, "Name"); p.DurationSec = Flt(d, "DurationSec"); p.Frames = Int(d, "Frames");
            p.AvgFps = Flt(d, "AvgFps"); p.MedianFps = Flt(d, "MedianFps"); p.Low1Fps = Flt(d, "Low1Fps");
            p.Low01Fps = Flt(d, "Low01Fps"); p.MinFps = Flt(d, "MinFps"); p.MaxFps = Flt(d, "MaxFps");
            p.AvgMs = Flt(d, "AvgMs"); p.P95Ms = Flt(d, "P95Ms"); p.P99Ms = Flt(d, "P99Ms");
            p.P999Ms = Flt(d, "P999Ms"); p.MaxMs = Flt(d, "MaxMs"); p.Over16Ms = Int(d, "Over16Ms");
            p.Over33Ms = Int(d, "Over33Ms"); p.Over100Ms = Int(d, "Over100Ms");
            p.RamStartMb = Int(d, "RamStartMb"); p.RamEndMb = Int(d, "RamEndMb"); p.RamPeakMb = Int(d, "RamPeakMb");
            // TimelineMs is replaced only when the array has entries; otherwise the PhaseStats
            // constructor's value stays. Non-numeric entries become 0 through ToFloat.
            List<object> tl = Arr(d, "TimelineMs");
            if (tl != null && tl.Count > 0)
            {
                p.TimelineMs = new float[tl.Count];
                for (int i = 0; i < tl.Count; i++) p.TimelineMs[i] = ToFloat(tl[i]);
            }
            return p;
        }

        private static MoonRunStats ReadMoon(Dictionary<string, object> d)
        {
            // Needs no null check because DeserializeReport passes only elements that are
            // dictionaries.
            return new MoonRunStats
            {
                Moon = Str(d, "Moon"), Weather = Str(d, "Weather"),
                InteriorName = Str(d, "InteriorName"), InteriorNodes = Int(d, "InteriorNodes"),
                TrapsCount = Int(d, "TrapsCount"), EnemiesSpawned = Int(d, "EnemiesSpawned"),
                LandingLoadSec = Flt(d, "LandingLoadSec"), LandingSlowestMs = Flt(d, "LandingSlowestMs"),
                LandingOver100Ms = Int(d, "LandingOver100Ms"),
                AvgFps = Flt(d, "AvgFps"), Low1Fps = Flt(d, "Low1Fps"), Low01Fps = Flt(d, "Low01Fps"),
                P99Ms = Flt(d, "P99Ms"), MaxMs = Flt(d, "MaxMs"),
                Over33Ms = Int(d, "Over33Ms"), Over100Ms = Int(d, "Over100Ms"),
                RamLandedMb = Int(d, "RamLandedMb"), RamEndMb = Int(d, "RamEndMb"), AudioMb = Int(d, "AudioMb")
            };
        }

        private static MemorySnapshot ReadMem(Dictionary<string, object> d)
        {
            // A missing snapshot gives a default MemorySnapshot, matching how WMem writes a null
            // one.
            if (d == null) return new MemorySnapshot();
            return new MemorySnapshot
            {
                Label = Str(d, "Label"), TotalUsedMb = Int(d, "TotalUsedMb"),
                UnityAllocMb = Int(d, "UnityAllocMb"), UnityReservedMb = Int(d, "UnityReservedMb"),
                MonoUsedMb = Int(d, "MonoUsedMb"), MonoHeapMb = Int(d, "MonoHeapMb"),
                UnpackedAudioMb = Int(d, "UnpackedAudioMb"),
                UnloadedAudioClips = Int(d, "UnloadedAudioClips"),
                CompressedAudioClips = Int(d, "CompressedAudioClips"),
                StreamingAudioClips = Int(d, "StreamingAudioClips")
            };
        }

        // ----- dictionary accessors (case-sensitive, using the writer's keys) -----

        private static Dictionary<string, object> Obj(Dictionary<string, object> d, string k)
        {
            // Returns null when the key is absent or its value is not an object, which ReadPhase
            // and ReadMem treat as "use defaults".
            object v;
            return d.TryGetValue(k, out v) ? v as Dictionary<string, object> : null;
        }

        private static List<object> Arr(Dictionary<string, object> d, string k)
        {
            object v;
            return d.TryGetValue(k, out v) ? v as List<object> : null;
        }

        /// <summary>
        /// Missing keys and JSON null both give the fallback. A value of another type gives its
        /// ToString text, so a number stored under a string key still produces text.
        /// </summary>
        private static string Str(Dictionary<string, object> d, string k, string fallback = "")
        {
            object v;
            if (!d.TryGetValue(k, out v) || v == null) return fallback;
            return v.ToString();
        }

        private static bool Bool(Dictionary<string, object> d, string k)
        {
            object v;
            // Only an actual JSON true gives true; the string "true", the number 1 or a missing
            // key all give false.
            return d.TryGetValue(k, out v) && v is bool && (bool)v;
        }

        private static int Int(Dictionary<string, object> d, string k)
        {
            object v;
            if (!d.TryGetValue(k, out v) || v == null) return 0;
            // Doubles are rounded with Math.Round's default to-even rule, so 2.5 gives 2, 3.5
            // gives 4 and 7.6 gives 8.
            if (v is double) return (int)Math.Round((double)v);
            if (v is long) return (int)(long)v;
            if (v is int) return (int)v;
            int i;
            // A quoted number such as "12" still parses to 12; any other text gives 0.
            return int.TryParse(v.ToString(), NumberStyles.Integer, Inv, out i) ? i : 0;
        }

        private static float Flt(Dictionary<string, object> d, string k)
        {
            object v;
            // A present key is converted by ToFloat, which also maps JSON null to 0.
            return d.TryGetValue(k, out v) ? ToFloat(v) : 0f;
        }

        private static float ToFloat(object v)
        {
            if (v == null) return 0f;
            // Parsed numbers arrive as double or long and are narrowed to float here, losing
            // precision beyond about seven significant digits.
            if (v is double) return (float)(double)v;
            if (v is long) return (float)(long)v;
            if (v is float) return (float)v;
            float f;
            // Strings are parsed with the invariant culture, so "1.5" gives 1.5 and "1,5" gives 0.
            return float.TryParse(v.ToString(), NumberStyles.Float, Inv, out f) ? f : 0f;
        }

        // ----- parser -----

        private sealed class Parser
        {
            /// <summary>
            /// Holds the whole input; _i is the read cursor that every Read method advances past
            /// what it consumes.
            /// </summary>
            private readonly string _s;
            private int _i;

            /// <summary>
            /// A null input is treated as empty text, so Parse then returns null.
            /// </summary>
            internal Parser(string s) { _s = s ?? ""; }

            internal object Parse()
            {
                SkipWs();
                // Only whitespace left means no value, which gives null. Text after the first
                // complete value is never read.
                if (_i >= _s.Length) return null;
                return ReadValue();
            }

            private object ReadValue()
            {
                SkipWs();
                if (_i >= _s.Length) return null;
                char c = _s[_i];
                if (c == '{') return ReadObject();
                if (c == '[') return ReadArray();
                if (c == '"') return ReadString();
                // The first letter picks the literal; if the rest does not match, control falls to
                // ReadNumber.
                if (c == 't' && Match("true")) return true;
                if (c == 'f' && Match("false")) return false;
                if (c == 'n' && Match("null")) return null;
                // Anything not recognised above is tried as a number. A bad token such as "tru"
                // consumes nothing and gives 0.0, and the enclosing object or array then stops at
                // that character.
                return ReadNumber();
            }

            private Dictionary<string, object> ReadObject()
            {
                // Keys are compared ordinally, so lookups are case-sensitive and "avgfps" will not
                // find "AvgFps".
                Dictionary<string, object> d = new Dictionary<string, object>(StringComparer.Ordinal);
                _i++; // {
                SkipWs();
                // An empty object "{}" returns at once with no members.
                if (_i < _s.Length && _s[_i] == '}') { _i++; return d; }
                while (_i < _s.Length)
                {
                    SkipWs();
                    // The loop ends quietly at anything other than a quoted key, so a malformed
                    // object returns the members read so far instead of throwing.
                    if (_i >= _s.Length || _s[_i] != '"') break;
                    string key = ReadString();
                    SkipWs();
                    // A missing colon is tolerated: the value is read straight after the key.
                    if (_i < _s.Length && _s[_i] == ':') _i++;
                    object val = ReadValue();
                    // A key that appears twice keeps its last value.
                    d[key] = val;
                    SkipWs();
                    // A comma goes on to the next member and a closing brace ends the object.
                    // Anything else also ends it, leaving the cursor on that character.
                    if (_i < _s.Length && _s[_i] == ',') { _i++; continue; }
                    if (_i < _s.Length && _s[_i] == '}') { _i++; break; }
                    break;
                }
                return d;
            }

            private List<object> ReadArray()
            {
                List<object> list = new List<object>();
                _i++; // [
                SkipWs();
                // "[]" gives an empty list. Otherwise values are read until a character other than
                // a comma follows one.
                if (_i < _s.Length && _s[_i] == ']') { _i++; return list; }
                while (_i < _s.Length)
                {
                    list.Add(ReadValue());
                    SkipWs();
                    if (_i < _s.Length && _s[_i] == ',') { _i++; continue; }
                    if (_i < _s.Length && _s[_i] == ']') { _i++; break; }
                    // A missing closing bracket or an unexpected character ends the array with the
                    // elements read so far.
                    break;
                }
                return list;
            }

            private string ReadString()
            {
                // The caller has already checked that the cursor is on the opening quote.
                _i++; // opening quote
                StringBuilder sb = new StringBuilder();
                while (_i < _s.Length)
                {
                    char c = _s[_i++];
                    if (c == '"') return sb.ToString();
                    // A backslash as the very last character is kept as a literal backslash by the
                    // else branch.
                    if (c == '\\' && _i < _s.Length)
                    {
                        char e = _s[_i++];
                        switch (e)
                        {
                            case '"': sb.Append('"'); break;
                            case '\\': sb.Append('\\'); break;
                            case '/': sb.Append('/'); break;
                            case 'n': sb.Append('\n'); break;
                            case 'r': sb.Append('\r'); break;
                            case 't': sb.Append('\t'); break;
                            case 'b': sb.Append('\b'); break;
                            case 'f': sb.Append('\f'); break;
                            case 'u':
                                if (_i + 4 <= _s.Length)
                                {
                                    int code;
                                    if (int.TryParse(_s.Substring(_i, 4), NumberStyles.HexNumber, Inv, out code))
                                    {
                                        sb.Append((char)code);
                                        _i += 4;
                                    }
                                }
                                break;
                            // An unknown escape keeps just the character after the backslash, so
                            // \q gives q.
                            default: sb.Append(e); break;
                        }
                    }
                    else
                    {
                        sb.Append(c);
                    }
                }
                // Reached only when the closing quote is missing; the text up to the end of input
                // is returned.
                return sb.ToString();
            }

            private object ReadNumber()
            {
                int start = _i;
                // A leading plus is accepted as well as a minus, and neither marks the number as
                // floating point, so -3 is returned as the long -3.
                if (_i < _s.Length && (_s[_i] == '-' || _s[_i] == '+')) _i++;
                bool isFloat = false;
                while (_i < _s.Length)
                {
                    char c = _s[_i];
                    if ((c >= '0' && c <= '9')) { _i++; continue; }
                    // Any decimal point, exponent letter or sign after the start makes the number
                    // a double, for example 1e5 gives 100000.0.
                    if (c == '.' || c == 'e' || c == 'E' || c == '+' || c == '-') { isFloat = true; _i++; continue; }
                    break;
                }
                string t = _s.Substring(start, _i - start);
                long l;
                double dVal;
                // An integer too large for long fails here and falls through to the double parse.
                if (!isFloat && long.TryParse(t, NumberStyles.Integer, Inv, out l)) return l;
                if (double.TryParse(t, NumberStyles.Float, Inv, out dVal)) return dVal;
                // Text made only of the allowed characters that still fails to parse, such as
                // "1-2", gives 0.0.
                return 0.0;
            }

            /// <summary>
            /// Advances past word only on a full match, leaving the cursor unchanged when it fails
            /// or when the input ends too early.
            /// </summary>
            private bool Match(string word)
            {
                if (_i + word.Length > _s.Length) return false;
                for (int j = 0; j < word.Length; j++)
                {
                    if (_s[_i + j] != word[j]) return false;
                }
                _i += word.Length;
                return true;
            }

            private void SkipWs()
            {
                while (_i < _s.Length)
                {
                    char c = _s[_i];
                    // Only space, tab, carriage return and line feed count as whitespace, the four
                    // that JSON allows.
                    if (c == ' ' || c == '\t' || c == '\r' || c == '\n') _i++;
                    else break;
                }
            }
        }
    }
}
