/*
 * Builds and runs one full-screen Unity UI window for the benchmark add-on, with all of its state
 * held in static fields. Open, OpenResults and Close show or hide one canvas that is created
 * lazily, and Tick maps Escape and the configured hotkey onto them. Every click handler changes a
 * static field or a Settings value and then calls Rebuild. Rebuild destroys the header, tab and
 * body children and draws the current tab again from scratch, so handlers may capture values read
 * during the previous build. The RESULTS tab shows _shown against an optional _baseline, and the
 * HISTORY tab and two modal overlays choose, filter, sort, export and import the ReportStore runs
 * that fill those two fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;
using UnityEngine.InputSystem;

namespace BelmeNia
{
    // ------------------------------------------------------------
    //  Main UI - dark glass clean interface + RUN/RESULTS/HISTORY tabs
    // ------------------------------------------------------------
    internal static partial class BenchUi
    {
        /// <summary>
        /// Window size in canvas units, plus the shared padding. Pad is also the body's left inset,
        /// the offset from a table header to its first row, the offset of each row divider and the
        /// description offset in stepper rows, so changing it moves all of these together. The 1528
        /// width used for the header, tabs and body equals WinW minus two Pad.
        /// </summary>
        private const float WinW = 1580f, WinH = 940f, Pad = 26f;

        /// <summary>
        /// Root of the whole dashboard. It is null until EnsureBuilt first runs, and both
        /// EnsureBuilt and Rebuild use that null as their "not built yet" test.
        /// </summary>
        private static Canvas _canvas;
        private static RectTransform _win;
        /// <summary>
        /// Persistent containers whose children are wiped and recreated on every Rebuild. Only
        /// these, the background, the frame and the tab divider survive a rebuild, which is why
        /// Rebuild recolours those last three itself when the theme changes.
        /// </summary>
        private static RectTransform _headerRow;
        private static RectTransform _tabRow;
        private static RectTransform _body;
        private static Image _winBg;
        private static Image _tabLine;
        private static BorderFrame _winFrame;

        /// <summary>
        /// _open records what was requested. IsOpen also requires the canvas to exist and be
        /// active, so a canvas that is deactivated any other way reads as closed.
        /// </summary>
        private static bool _open;
        /// <summary>
        /// Selects which list the right half of the RUN tab shows: false shows moons, true shows
        /// interiors. Choosing MOONS ONLY mode sets it back to false.
        /// </summary>
        private static bool _pickInteriors;
        /// <summary>
        /// _shown is the run drawn on RESULTS and _baseline is the run it is compared against. Both
        /// are matched against ReportStore entries by reference throughout, so after
        /// ReportStore.Reload they are looked up again by Id. _confirmDelete holds the run whose
        /// DELETE button was clicked once and now waits for CONFIRM DELETE.
        /// </summary>
        private static BenchmarkReport _shown;
        private static BenchmarkReport _baseline;
        private static BenchmarkReport _confirmDelete;
        /// <summary>
        /// One-line message at the bottom of RESULTS or HISTORY. When it is null, RESULTS shows the
        /// run's log path instead and HISTORY shows nothing. Switching tabs, Open and CANCEL clear
        /// it.
        /// </summary>
        private static string _statusNote;
        /// <summary>
        /// Graph texture made by Ui.RenderFrametimeGraph for the current RESULTS build. Garbage
        /// collection does not free Unity textures, so Rebuild destroys this one before drawing
        /// again.
        /// </summary>
        private static Texture2D _graphTex;
        /// <summary>
        /// The live tag field on the RUN tab, kept so Tick can ignore the hotkey while the field
        /// has focus. It is set to null on every rebuild and on Close, because the field is
        /// destroyed with the other widgets.
        /// </summary>
        private static TMP_InputField _tagInput;

        // compare picker and import drawer state
        private static bool _comparePickerOpen;
        private static bool _importDrawerOpen;
        /// <summary>
        /// Result of the last ReportStore.ScanExternalRuns, reused by the import drawer until
        /// RESCAN or a new scan. Entries are flagged AlreadyImported in place as they are imported,
        /// so the drawer updates without scanning again. Open sets it to null so the next drawer
        /// opening scans afresh.
        /// </summary>
        private static List<ReportStore.ExternalRun> _externalCache;
        /// <summary>
        /// Filter and sort of the compare picker. They are kept apart from the HISTORY sort so each
        /// view remembers its own order.
        /// </summary>
        private static string _cmpFilter = "ALL";
        private static HistorySort _cmpSort = HistorySort.Date;
        private static bool _cmpDesc = true;

        internal static bool IsOpen => _open && _canvas != null && _canvas.gameObject.activeSelf;

        // ---------------- Input ----------------
        internal static void Tick()
        {
            // While a benchmark is running, this method reacts to no keys at all, so neither
            // Escape nor the hotkey opens or closes the window mid-run.
            if (BenchRunner.Running) return;

            var kb = Keyboard.current;
            // Keyboard.current is null when no keyboard device is present, and then nothing can be
            // read.
            if (kb == null) return;

            // Escape removes one layer at a time. An open compare picker or import drawer closes
            // first and the window stays up; only a second Escape closes the window.
            if (IsOpen && kb.escapeKey.wasPressedThisFrame)
            {
                if (_comparePickerOpen || _importDrawerOpen)
                {
                    _comparePickerOpen = false;
                    _importDrawerOpen = false;
                    Rebuild();
                    return;
                }
                Close();
                return;
            }

            // Don't toggle while typing in input fields (TAG)
            if (_tagInput != null && _tagInput.isFocused) return;

            // The hotkey toggles the window only in the scene named MainMenu; in any other scene
            // the key is ignored here. Setting the hotkey to Key.None turns the toggle off.
            Key hk = Settings.Hotkey.Value;
            if (hk != Key.None && kb[hk].wasPressedThisFrame)
            {
                var scene = SceneManager.GetActiveScene();
                if (scene.name == "MainMenu")
                {
                    if (IsOpen) Close();
                    else Open();
                }
            }
        }

        internal static void Open()
        {
            // Each opening refreshes both catalogs and reloads the saved runs before anything is
            // drawn. The tab chosen last time is kept, while overlays, the pending delete, the
            // cached external scan and the status note are reset.
            if (BenchRunner.Running) return;
            EnsureBuilt();
            MoonCatalog.Refresh();
            InteriorCatalog.Refresh();
            string prevShownId = _shown?.Id;
            string prevBaseId = _baseline?.Id;
            ReportStore.Reload();
            // The shown run is looked up again by Id. Example: if the run shown before was deleted
            // on disk, the Id lookup yields null and the ?? falls back to the first stored run;
            // with an empty store _shown becomes null and RESULTS shows its empty message.
            _shown = string.IsNullOrEmpty(prevShownId) ? ReportStore.All.FirstOrDefault() : (ReportStore.All.FirstOrDefault(r => r.Id == prevShownId) ?? ReportStore.All.FirstOrDefault());
            // The baseline is looked up by Id too, but it is refused if it would be the same
            // object as the run now shown, for example when the old baseline became the fallback
            // shown run.
            _baseline = (!string.IsNullOrEmpty(prevBaseId) ? ReportStore.All.FirstOrDefault(r => r.Id == prevBaseId && !ReferenceEquals(r, _shown)) : null);
            _open = true;
            _confirmDelete = null;
            _comparePickerOpen = false;
            _importDrawerOpen = false;
            _externalCache = null;
            _statusNote = null;
            _canvas.gameObject.SetActive(true);
            // The cursor is unlocked and made visible so the window can be used even when the
            // scene had locked the cursor.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            Rebuild();
        }

        /// <summary>
        /// Entry point after a finished run; it shows the given report on RESULTS. It looks the
        /// report up by Id in the reloaded store and, when the report is absent, shows the object
        /// that was passed in. Unlike Open, it does not check BenchRunner.Running and does not
        /// refresh the catalogs.
        /// </summary>
        internal static void OpenResults(BenchmarkReport report)
        {
            EnsureBuilt();
            string targetId = report?.Id;
            string prevBaseId = _baseline?.Id;
            ReportStore.Reload();
            _shown = string.IsNullOrEmpty(targetId) ? ReportStore.All.FirstOrDefault() : (ReportStore.All.FirstOrDefault(r => r.Id == targetId) ?? report);
            _baseline = (!string.IsNullOrEmpty(prevBaseId) ? ReportStore.All.FirstOrDefault(r => r.Id == prevBaseId && !ReferenceEquals(r, _shown)) : null);
            // When no earlier baseline survives and at least two runs exist, the first other
            // stored run on the same moon (MoonActual compared without case) becomes the baseline
            // automatically. If none matches, the baseline stays null.
            if (_baseline == null && _shown != null && ReportStore.All.Count > 1)
            {
                _baseline = ReportStore.All.FirstOrDefault(r => !ReferenceEquals(r, _shown) && string.Equals(r.MoonActual, _shown.MoonActual, StringComparison.OrdinalIgnoreCase));
            }
            _tab = Tab.Results;
            _open = true;
            _confirmDelete = null;
            // The completion note appears only when there is a run to show; otherwise the
            // empty-results message stands alone.
            _statusNote = (_shown != null) ? "BENCHMARK COMPLETE · LOG SAVED TO BepInEx/BelmeNia/runs/" : null;
            _canvas.gameObject.SetActive(true);
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            Rebuild();
        }

        internal static void Close()
        {
            // Hides the canvas but keeps _shown, _baseline, the tab, the filters and the sorts, so
            // the next Open resumes the same view. _tagInput is cleared so Tick does not test the
            // focus of a field that is hidden.
            _open = false;
            _confirmDelete = null;
            _comparePickerOpen = false;
            _importDrawerOpen = false;
            _tagInput = null;
            if (_canvas != null) _canvas.gameObject.SetActive(false);
        }

        private enum Tab { Run, Results, History }
        /// <summary>
        /// Sort keys shared by HISTORY and the compare picker; the picker offers only a subset,
        /// without RAM and MODS. ApplySort turns each key into an ordering.
        /// </summary>
        private enum HistorySort { Date, AvgFps, Low1Fps, PeakRam, Moon, Preset, Mods }
        // graph scope for the breakdown view: ORBIT/OUTSIDE/INSIDE/RETURN/ALL
        private enum GraphScope { All, Orbit, Outside, Inside, ReturnOrbit }

        /// <summary>
        /// _tab survives Close. OpenResults forces RESULTS, while Open leaves the tab unchanged.
        /// </summary>
        private static Tab _tab = Tab.Run;
        private static GraphScope _graphScope = GraphScope.All; // default view = all zones
        private static HistorySort _histSort = HistorySort.Date;
        private static bool _histDesc = true;
        /// <summary>
        /// History filters hold either ALL or a value taken from the stored runs. BuildHistoryTab
        /// resets any value that no longer occurs back to ALL, and _importProfileFilter plays the
        /// same role in the import drawer.
        /// </summary>
        private static string _filterPreset = "ALL";
        private static string _filterMoon = "ALL";
        private static string _filterProfile = "ALL";
        private static string _importProfileFilter = "ALL";

        // ============================================================
        //  Build structure
        // ============================================================
        private static void EnsureBuilt()
        {
            // Builds only the permanent skeleton, once; everything inside the header, tab row and
            // body comes from Rebuild. DontDestroyOnLoad keeps the canvas alive when the game
            // loads another scene.
            if (_canvas != null) return;
            Ui.Prepare();
            _canvas = Ui.Canvas("BelmeNia Dashboard", 95);
            UnityEngine.Object.DontDestroyOnLoad(_canvas.gameObject);

            // Full-screen shade behind the window. raycastTarget makes it take all clicks, so
            // nothing under the dashboard reacts while the dashboard is open.
            var dim = Ui.Panel(_canvas.transform, "Shade", new Color(0f, 0f, 0f, 0.86f));
            dim.raycastTarget = true;
            Ui.Stretch(dim.rectTransform);

            // The window is centred at a fixed 1580 by 940. The Place offsets below grow downward:
            // the header at 16, the tabs at 68, the accent line at 112 and the 790-high body at
            // 124, which ends at 914 inside the 940 window.
            _win = Ui.Empty(Ui.Root(_canvas.transform, "Root"), "Window");
            _win.pivot = _win.anchorMin = _win.anchorMax = new Vector2(0.5f, 0.5f);
            _win.sizeDelta = new Vector2(WinW, WinH);
            _win.anchoredPosition = Vector2.zero;

            _winBg = Ui.Panel(_win, "Bg", Ui.Window);
            Ui.Stretch(_winBg.rectTransform);
            _winFrame = Ui.Frame(_win, Ui.Line, 2f);

            _headerRow = Ui.Place(Ui.Empty(_win, "Header"), Pad, 16, 1528, 44);
            _tabRow = Ui.Place(Ui.Empty(_win, "Tabs"), Pad, 68, 1528, 38);
            _tabLine = Ui.Place(Ui.Panel(_win, "Line", Ui.Accent(0.32f)), Pad, 112, 1528, 1);
            _body = Ui.Place(Ui.Empty(_win, "Body"), Pad, 124, 1528, 790);
        }

        private static void Clear(RectTransform t)
        {
            // Goes from the last child to the first and destroys each GameObject. Object.Destroy
            // only takes effect at the end of the frame, so the old widgets are still in the
            // hierarchy until then.
            for (int i = t.childCount - 1; i >= 0; i--) UnityEngine.Object.Destroy(t.GetChild(i).gameObject);
        }

        private static void Rebuild()
        {
            // The single redraw routine behind every click, and the order of its steps matters.
            // The theme colours are applied first so the recreated widgets use them. _tagInput is
            // nulled and the old graph texture destroyed before the containers are cleared. Then
            // the header, the tab strip and the active tab are built. The early return makes
            // callbacks do nothing if the canvas was never built.
            if (_canvas == null) return;
            Ui.ApplyTheme();
            if (_winBg != null) _winBg.color = Ui.Window;
            if (_winFrame != null) _winFrame.color = Ui.Line;
            if (_tabLine != null) _tabLine.color = Ui.Accent(0.32f);
            _tagInput = null;
            // The previous graph texture is destroyed on every redraw; without this step each
            // rebuild would leave one more texture in memory.
            if (_graphTex != null) { UnityEngine.Object.Destroy(_graphTex); _graphTex = null; }
            Clear(_headerRow);
            Clear(_tabRow);
            Clear(_body);
            // The header is 1528 wide, so the system label spans 568 to 1188, the theme button
            // 1204 to 1376 and the close button 1386 to 1528, each placed by subtracting from hw.
            float hw = _headerRow.sizeDelta.x;

            var title = Ui.Label(_headerRow, "> BELMENIA  ·  v1.3.0", 26f, Ui.Main, TextAlignmentOptions.TopLeft, false, true);
            Ui.Place(title, 0, 4, 600, 36).characterSpacing = 1.5f;

            // Header line: GPU name, current screen resolution and the number of plugins BepInEx
            // has loaded, labelled as the mod count.
            string sysInfo = $"{SystemInfo.graphicsDeviceName}  ·  {Screen.width}x{Screen.height}  ·  {BepInEx.Bootstrap.Chainloader.PluginInfos.Count} MODS";
            var sysLbl = Ui.Label(_headerRow, sysInfo, 14f, Ui.InkSoft, TextAlignmentOptions.Right, false, true);
            Ui.Place(sysLbl, hw - 960f, 11, 620, 24).overflowMode = TextOverflowModes.Ellipsis;

            // Only Original and TerminalGreen get their own names; every other theme value is
            // labelled CYAN.
            string thName = Settings.Theme.Value == BenchTheme.Original ? "ORIGINAL" : (Settings.Theme.Value == BenchTheme.TerminalGreen ? "GREEN" : "CYAN");
            var thBtn = Ui.MenuButton(_headerRow, "THEME: " + thName, 13f, delegate
            {
                // Moves to the next enum value and wraps around: with three themes, index 2 goes
                // to (2+1)%3 = 0. BenchHud.ApplyThemeNow runs before Rebuild so the in-game HUD
                // changes theme together with the dashboard.
                var themes = (BenchTheme[])Enum.GetValues(typeof(BenchTheme));
                int cur = Array.IndexOf(themes, Settings.Theme.Value);
                Settings.Theme.Value = themes[(cur + 1) % themes.Length];
                BenchHud.ApplyThemeNow();
                Rebuild();
            });
            Ui.Place(thBtn.Fill, hw - 324, 2, 172, 38);

            var closeBtn = Ui.MenuButton(_headerRow, "CLOSE [ESC]", 14f, Close);
            Ui.Place(closeBtn.Fill, hw - 142, 2, 142, 38);

            // Tab buttons are 210 wide at steps of 220, at x = 0, 220 and 440. The HISTORY caption
            // shows the number of stored runs, recomputed on each rebuild.
            var tabs = new[] { (Tab.Run, "RUN BENCHMARK"), (Tab.Results, "RESULTS"), (Tab.History, $"HISTORY ({ReportStore.All.Count})") };
            float tx = 0;
            foreach (var tdef in tabs)
            {
                var t = tdef.Item1; var lbl = tdef.Item2;
                bool active = _tab == t;
                var tb = Ui.MenuButton(_tabRow, lbl, 14f, delegate
                {
                    // Switching tabs closes both overlays and drops any pending delete
                    // confirmation and the status note, so none of them carries over to the new
                    // tab.
                    _tab = t; _confirmDelete = null; _comparePickerOpen = false; _importDrawerOpen = false; _statusNote = null;
                    Rebuild();
                }, active);
                Ui.Place(tb.Fill, tx, 0, 210, 36);
                tx += 220;
            }

            if (_tab == Tab.Run) BuildRunTab();
            else if (_tab == Tab.Results) BuildResultsTab();
            else BuildHistoryTab();
        }

        // ============================================================
        //  RUN TAB
        // ============================================================
        private static void BuildRunTab()
        {
            // The left column, 630 wide, stacks mode, preset, parameters, queue summary and the
            // start button, moving down with curY. The right column starts at 656 and is 872 wide,
            // for the moon or interior grid. Every control writes to Settings directly and then
            // rebuilds, so the tab always shows the stored configuration.
            float w = _body.sizeDelta.x, h = _body.sizeDelta.y;
            float leftW = 630, rightX = leftW + Pad, rightW = w - rightX;
            var mode = Settings.Mode.Value;

            var l1 = Ui.Label(_body, "1. TEST MODE & PRESET", 14.5f, Ui.Main, TextAlignmentOptions.TopLeft, false, true);
            Ui.Place(l1, 0, 0, leftW, 20).characterSpacing = 1.5f;

            // The three mode buttons share the 630 width minus two gaps of 8: (630-16)/3 = 204.67
            // each, at x = 0, 212.67 and 425.33.
            float modeW = (leftW - 16) / 3f;
            var modes = new[]
            {
                (BenchMode.Full, "FULL (BOTH)"),
                (BenchMode.MoonsOnly, "MOONS ONLY"),
                (BenchMode.InteriorsOnly, "INTERIORS ONLY")
            };
            for (int i = 0; i < modes.Length; i++)
            {
                var m = modes[i];
                bool active = mode == m.Item1;
                var bm = Ui.MenuButton(_body, m.Item2, 13f, delegate
                {
                    // Choosing INTERIORS ONLY switches the picker to interiors. If the only
                    // selected entry is Auto, it is replaced with one concrete interior so the
                    // queue has something to force. MOONS ONLY switches the picker back to moons,
                    // and FULL leaves the picker where it was.
                    Settings.Mode.Value = m.Item1;
                    if (m.Item1 == BenchMode.InteriorsOnly)
                    {
                        _pickInteriors = true;
                        if (Settings.SelectedInteriorList().Count == 1 && string.Equals(Settings.SelectedInteriorList()[0], "Auto", StringComparison.OrdinalIgnoreCase))
                        {
                            Settings.SetSelectedInteriors(new[] { "Level1Flow" });
                        }
                    }
                    else if (m.Item1 == BenchMode.MoonsOnly)
                    {
                        _pickInteriors = false;
                    }
                    Rebuild();
                }, active);
                Ui.Place(bm.Fill, i * (modeW + 8), 24, modeW, 32);
            }

            var presets = new[] { BenchPreset.Quick, BenchPreset.Standard, BenchPreset.Stress, BenchPreset.OrbitOnly };
            // Presets form a 2 by 2 grid: pw = (630-12)/2 = 309, with rows at y 64 and 133 (64 +
            // 62 + 7). Index i takes column i%2 and row i/2, so Quick and Standard sit on top and
            // Stress and OrbitOnly below.
            float presetY = 64, pw = (leftW - 12) / 2f, ph = 62;
            for (int i = 0; i < presets.Length; i++)
            {
                var pr = presets[i];
                var pt = Settings.GetTiming(pr);
                bool active = Settings.Preset.Value == pr;
                float px = (i % 2) * (pw + 12), py = presetY + (i / 2) * (ph + 7);
                var b = Ui.MenuButton(_body, "", 14f, delegate { Settings.Preset.Value = pr; Rebuild(); });
                // The active preset gets an accent fill and a main-colour frame. These colours are
                // set after the button is created, and Apply(false) is then called to show them.
                b.Normal = active ? Ui.Accent(0.18f) : Ui.Surface; b.Hover = active ? Ui.Accent(0.28f) : Ui.SurfaceHover;
                b.FrameNormal = active ? Ui.Main : Ui.Line; b.FrameHover = Ui.Main; b.Apply(false);
                Ui.Place(b.Fill, px, py, pw, ph);
                Ui.Place(Ui.Label(b.Fill.transform, pt.Label + (active ? "  [ACTIVE]" : ""), 14.5f, active ? Ui.Main : Ui.Ink, TextAlignmentOptions.TopLeft, false, true), 11, 6, pw - 22, 20);
                Ui.Place(Ui.Label(b.Fill.transform, pt.Summary, 11.5f, Ui.InkSoft, TextAlignmentOptions.TopLeft, true, false), 11, 26, pw - 22, 32);
            }

            // curY continues below the grid at 64 + 2*(62+7) + 10 = 212, and each parameter row
            // below adds 54.
            float curY = presetY + 2 * (ph + 7) + 10;
            var l2 = Ui.Label(_body, "2. BENCHMARK PARAMETERS", 14.5f, Ui.Main, TextAlignmentOptions.TopLeft, false, true);
            Ui.Place(l2, 0, curY, leftW, 20).characterSpacing = 1.5f;
            curY += 24;

            // wIdx is read once per build and captured by both arrows. This works because every
            // click rebuilds, so the next click sees a fresh index. Wrapping: from index 0 the
            // left arrow goes to (0-1+n)%n = n-1.
            var weathers = (BenchWeather[])Enum.GetValues(typeof(BenchWeather));
            int wIdx = Array.IndexOf(weathers, Settings.Weather.Value);
            StepperRow(_body, 0, curY, leftW, "Weather override", "Force clear or heavy weather for identical runs.",
                Settings.Weather.Value.ToString().ToUpperInvariant(),
                delegate { Settings.Weather.Value = weathers[(wIdx - 1 + weathers.Length) % weathers.Length]; Rebuild(); },
                delegate { Settings.Weather.Value = weathers[(wIdx + 1) % weathers.Length]; Rebuild(); });
            curY += 54;

            // The seed steps by 1000 and is clamped to 1..99999999; from 500, the left arrow gives
            // max(1, -500) = 1. This row is 104 narrower so the RANDOM button fits to its right.
            StepperRow(_body, 0, curY, leftW - 104, "Fixed map seed", "Same seed = identical dungeon layout for fair comparisons.",
                Settings.Seed.Value.ToString(),
                delegate { Settings.Seed.Value = Mathf.Max(1, Settings.Seed.Value - 1000); Rebuild(); },
                delegate { Settings.Seed.Value = Mathf.Min(99999999, Settings.Seed.Value + 1000); Rebuild(); });
            // Random.Range with int arguments excludes the upper bound, so RANDOM yields a seed
            // from 10000 to 999998.
            var randomBtn = Ui.MenuButton(_body, "RANDOM", 12.5f, delegate { Settings.Seed.Value = UnityEngine.Random.Range(10000, 999999); Rebuild(); });
            Ui.Place(randomBtn.Fill, leftW - 94, curY + 8, 94, 34);
            curY += 54;

            // The game-rules option is checked against the BepInEx plugin table by its key.
            // Without that plugin, the button is still drawn but gets rulesInstalled (false) as
            // its last argument, and the text says the game's own rules apply. With the plugin
            // present, the ON state is painted gold.
            bool rulesInstalled = BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("bacongamerules");
            bool incRules = Settings.IncludeGameRules.Value;
            Ui.Place(Ui.Label(_body, "Game rules (mines / spawns)", 15.5f, Ui.Ink, TextAlignmentOptions.TopLeft, false, true), 0, curY + 2, leftW - 210, 20);
            Ui.Place(Ui.Label(_body, rulesInstalled ? (incRules ? "ON: includes active BaconGameRules (more mines/spawns) for stress testing." : "OFF: isolated from BaconGameRules (pure vanilla mines, traps & spawns).") : "This option works with BaconGameRules. Without it, the game's own rules always apply.", 12f, Ui.InkSoft, TextAlignmentOptions.TopLeft, false, false), 0, curY + 24, leftW - 210, 18).overflowMode = TextOverflowModes.Ellipsis;
            // incRules is captured at build time, so a click stores its negation and the following
            // Rebuild reads the new value.
            var rulesBtn = Ui.MenuButton(_body, !rulesInstalled ? "NEEDS BACONGAMERULES" : (incRules ? "INCLUDE (STRESS)" : "VANILLA (CLEAN)"), 12f, delegate { Settings.IncludeGameRules.Value = !incRules; Rebuild(); }, false, rulesInstalled);
            if (rulesInstalled && incRules)
            {
                rulesBtn.Normal = new Color(Ui.Gold.r, Ui.Gold.g, Ui.Gold.b, 0.22f); rulesBtn.Hover = new Color(Ui.Gold.r, Ui.Gold.g, Ui.Gold.b, 0.34f);
                rulesBtn.FrameNormal = rulesBtn.FrameHover = Ui.Gold; rulesBtn.Apply(false);
                if (rulesBtn.Label) rulesBtn.Label.color = Ui.Gold;
            }
            Ui.Place(rulesBtn.Fill, leftW - 196, curY + 6, 196, 34);
            Ui.Place(Ui.Panel(_body, "Div", Ui.Accent(0.1f)), 0, curY + 48, leftW, 1);
            curY += 54;

            bool pan = Settings.CameraPan.Value;
            Ui.Place(Ui.Label(_body, "Smooth camera pan", 15.5f, Ui.Ink, TextAlignmentOptions.TopLeft, false, true), 0, curY + 2, leftW - 180, 20);
            Ui.Place(Ui.Label(_body, "Gently rotates view so culling, lights & shadows are realistically tested.", 12f, Ui.InkSoft, TextAlignmentOptions.TopLeft, false, false), 0, curY + 24, leftW - 180, 18);
            // Same captured-toggle pattern as the rules row: the click stores !pan, and the
            // rebuild restyles the button as ON or OFF.
            var panButton = Ui.MenuButton(_body, pan ? "ON" : "OFF", 14f, delegate { Settings.CameraPan.Value = !pan; Rebuild(); });
            if (pan)
            {
                panButton.Normal = Ui.Accent(0.18f); panButton.Hover = Ui.Accent(0.3f); panButton.FrameNormal = panButton.FrameHover = Ui.Main; panButton.Apply(false);
                if (panButton.Label) panButton.Label.color = Ui.Main;
            }
            Ui.Place(panButton.Fill, leftW - 160, curY + 6, 160, 34);
            Ui.Place(Ui.Panel(_body, "Div", Ui.Accent(0.1f)), 0, curY + 48, leftW, 1);
            curY += 54;

            // Run tag input
            Ui.Place(Ui.Label(_body, "Run label (optional)", 15.5f, Ui.Ink, TextAlignmentOptions.TopLeft, false, true), 0, curY + 2, 240, 20);
            Ui.Place(Ui.Label(_body, "e.g. Before, After, AllModded, Interiors", 12f, Ui.InkSoft, TextAlignmentOptions.TopLeft, false, false), 0, curY + 24, 320, 18);
            // Every keystroke is written to Settings.RunTag at once; CreateInputField limits the
            // text to 24 characters.
            _tagInput = CreateInputField(_body, leftW - 280, curY + 6, 280, 34, Settings.RunTag.Value, "Optional tag...", delegate (string v) { Settings.RunTag.Value = v; });
            curY += 54;

            var selected = Settings.SelectedMoonList();
            var selectedInteriors = Settings.SelectedInteriorList();
            // Queue summary. When timing.LandOnMoon is false the preset stays in orbit and only the
            // first selected moon is named. repeats is the number of landings the START label
            // announces: the count of custom interiors (at least 1) in INTERIORS ONLY, otherwise
            // the number of selected moons.
            var timing = Settings.GetTiming(Settings.Preset.Value);
            int repeats = 1;
            string selDesc;
            if (!timing.LandOnMoon)
                selDesc = $"ORBIT ONLY ({selected[0].ToUpperInvariant()})";
                else if (mode == BenchMode.InteriorsOnly)
                {
                    // Auto is removed before counting. A selection of just Auto therefore counts
                    // as zero custom interiors, and the description falls back to the default
                    // interior through ??. Two concrete interiors instead read "2 INTERIORS ON"
                    // followed by the host moon.
                    var customInteriors = selectedInteriors.Where(s => !string.Equals(s, "Auto", StringComparison.OrdinalIgnoreCase)).ToList();
                    repeats = Math.Max(1, customInteriors.Count);
                    selDesc = customInteriors.Count <= 1 ? $"INTERIOR: {InteriorCatalog.PrettyDisplay(customInteriors.FirstOrDefault() ?? "Level1Flow").ToUpperInvariant()} ON {selected[0].ToUpperInvariant()}" : $"{customInteriors.Count} INTERIORS ON {selected[0].ToUpperInvariant()}";
                }
                else if (mode == BenchMode.MoonsOnly)
                {
                    repeats = selected.Count;
                    selDesc = selected.Count == 1 ? $"MOON EXTERIOR: {selected[0].ToUpperInvariant()}" : $"{selected.Count} MOONS (EXTERIOR ONLY)";
                }
                else
                {
                    repeats = selected.Count;
                    // FULL mode names only the first selected interior, or AUTO INTERIOR when the
                    // list is empty or starts with Auto; a click in the FULL interior grid always
                    // leaves a single interior selected.
                    string interiorPart = selectedInteriors.Count > 0 && !string.Equals(selectedInteriors[0], "Auto", StringComparison.OrdinalIgnoreCase)
                        ? $" + {InteriorCatalog.PrettyDisplay(selectedInteriors[0]).ToUpperInvariant()}"
                        : " + AUTO INTERIOR";
                    selDesc = selected.Count == 1 ? $"{selected[0].ToUpperInvariant()}{interiorPart}" : $"{selected.Count} MOONS{interiorPart}";
                }

            var safeBox = Ui.Place(Ui.Panel(_body, "Safety", Ui.Surface), 0, curY + 4, leftW, 66);
            Ui.Frame(safeBox.transform, Ui.Line, 1.5f);
            // The queue box repeats the preset label, the selection and the rules state, and names
            // the configured hotkey, so all of it can be checked before starting.
            Ui.Place(Ui.Label(safeBox.transform, $"QUEUE: {timing.Label}  ·  {selDesc}  ·  {(rulesInstalled && incRules ? "GAME RULES ON" : "VANILLA RULES")}\nMove & mouse input LOCKED during run · Isolated temp save (saves 1-3 untouched) · Press [{Settings.Hotkey.Value}] anytime to abort.", 11.8f, Ui.InkSoft, TextAlignmentOptions.TopLeft, true, false), 12, 9, leftW - 24, 52);

            // Start Button
            // Starting is offered only in the MainMenu scene while StartOfRound.Instance is null;
            // anywhere else the button reads RETURN TO MAIN MENU TO RUN, and atMenu is passed for
            // both trailing flags. Example: three moons in FULL mode with a landing preset give
            // START BENCHMARK (3 MOONS).
            bool atMenu = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "MainMenu" && StartOfRound.Instance == null;
            string startLabel = atMenu ? (repeats > 1 && timing.LandOnMoon ? $"START BENCHMARK ({repeats} {(mode == BenchMode.InteriorsOnly ? "INTERIORS" : "MOONS")})" : "START BENCHMARK") : "RETURN TO MAIN MENU TO RUN";
            var startBtn = Ui.MenuButton(_body, startLabel, 18.5f, BenchRunner.StartRun, atMenu, atMenu);
            // The start button is pinned to the body bottom at y = 790 - 54 = 736, 52 high.
            Ui.Place(startBtn.Fill, 0, h - 54, leftW, 52);

            // Right panel: Selection lists
            var allMoons = MoonCatalog.All;
            var allInteriors = InteriorCatalog.All;
            // Modded counts are taken once per build for the quick buttons' captions.
            int moddedMoons = allMoons.Count(m => m.Modded);
            int moddedInteriors = allInteriors.Count(i => i.Modded);

            // The MOONS caption shows selected over total moons. The INTERIORS caption shows AUTO
            // when the first selected entry equals "Auto" exactly, and the selected count
            // otherwise. In MOONS ONLY mode intEnabled is false and is passed as the interiors
            // button's last argument.
            var moonsTab = Ui.MenuButton(_body, $"MOONS ({selected.Count}/{allMoons.Count})", 13.5f, delegate { _pickInteriors = false; Rebuild(); }, !_pickInteriors);
            Ui.Place(moonsTab.Fill, rightX, 0, 220, 32);
            bool intEnabled = mode != BenchMode.MoonsOnly;
            var intTab = Ui.MenuButton(_body, $"INTERIORS ({(selectedInteriors[0] == "Auto" ? "AUTO" : selectedInteriors.Count.ToString())}/{allInteriors.Count})", 13.5f, delegate { _pickInteriors = true; Rebuild(); }, _pickInteriors && intEnabled, intEnabled);
            if (!intEnabled && _pickInteriors) _pickInteriors = false;
            Ui.Place(intTab.Fill, rightX + 228, 0, 240, 32);

            float quickX = rightX;
            // Local helper that places quick-action buttons left to right at y 40, moving quickX
            // on by the width plus a gap of 7. It closes over quickX, so the buttons appear in the
            // order they are called.
            void QBtn(string lbl, float bw, System.Action onClick)
            {
                var b = Ui.MenuButton(_body, lbl, 12f, onClick);
                Ui.Place(b.Fill, quickX, 40, bw, 30);
                quickX += bw + 7;
            }

            if (!_pickInteriors)
            {
                // ALL MOONS leaves out company entries. ALL MODDED changes nothing when no modded
                // moon exists. RESET TO 1 replaces the list with one default moon.
                QBtn($"ALL MOONS ({allMoons.Count(m => !m.IsCompany)})", 150, delegate
                {
                    Settings.SetSelectedMoons(allMoons.Where(m => !m.IsCompany).Select(m => m.Query));
                    Rebuild();
                });
                QBtn($"ALL MODDED ({moddedMoons})", 146, delegate
                {
                    var mods = allMoons.Where(m => m.Modded).Select(m => m.Query).ToList();
                    if (mods.Count > 0) Settings.SetSelectedMoons(mods);
                    Rebuild();
                });
                QBtn("ALL VANILLA (11)", 140, delegate
                {
                    Settings.SetSelectedMoons(allMoons.Where(m => !m.Modded && !m.IsCompany).Select(m => m.Query));
                    Rebuild();
                });
                QBtn("RESET TO 1", 104, delegate { Settings.SetSelectedMoons(new[] { "Experimentation" }); Rebuild(); });
                // REFRESH runs MoonCatalog.Refresh and redraws the grid from the refreshed list.
                QBtn("REFRESH", 88, delegate { MoonCatalog.Refresh(); Rebuild(); });

                string hint = mode == BenchMode.InteriorsOnly ? "INTERIORS ONLY mode uses your #1 selected moon below as the clean host moon (switch to INTERIORS tab to pick interiors)."
                                                               : "Click moons to add/remove from the test queue (pick 1 moon, custom list, all modded, or all moons).";
                var hTxt = Ui.Label(_body, hint, 12f, Ui.InkSoft, TextAlignmentOptions.TopLeft, false, false);
                Ui.Place(hTxt, rightX, 76, rightW, 18).overflowMode = TextOverflowModes.Ellipsis;

                // Three columns: cw = (872 - 2*9 - 6)/3 = 282.67, with rows 54 high and gaps of 9.
                // rows rounds up, so 13 moons need 5 rows and a scroll content height of 5*63+12 =
                // 327, inside a visible height of 790-98 = 692.
                int cols = 3;
                float gap = 9, cw = (rightW - gap * (cols - 1) - 6) / cols, rh = 54;
                int rows = (allMoons.Count + cols - 1) / cols;
                var sc = Ui.Scroller(_body, rightX, 98, rightW, h - 98, rows * (rh + gap) + 12);
                for (int i = 0; i < allMoons.Count; i++)
                {
                    var m = allMoons[i];
                    // selIdx is the moon's place in the ordered selection and is shown as #1, #2
                    // and so on, so the user sees the queue order; the comparison ignores case.
                    int selIdx = selected.FindIndex(q => string.Equals(q, m.Query, StringComparison.OrdinalIgnoreCase));
                    bool sel = selIdx >= 0;
                    int col = i % cols, row = i / cols;
                    float gx = col * (cw + gap), gy = row * (rh + gap);
                    var b = Ui.MenuButton(sc, "", 14f, delegate
                    {
                        // In INTERIORS ONLY mode the moon grid picks a single host moon, shown
                        // with a HOST badge. In the other modes a click adds the moon to the queue
                        // or removes it.
                        if (mode == BenchMode.InteriorsOnly) Settings.SetSelectedMoons(new[] { m.Query });
                        else Settings.ToggleMoon(m.Query);
                        Rebuild();
                    });
                    b.Normal = sel ? Ui.Accent(0.22f) : Ui.Surface; b.Hover = sel ? Ui.Accent(0.32f) : Ui.SurfaceHover;
                    // Unselected modded entries get a semi-transparent gold frame that sets them
                    // apart from vanilla ones.
                    b.FrameNormal = sel ? Ui.Main : (m.Modded ? new Color(Ui.Gold.r, Ui.Gold.g, Ui.Gold.b, 0.45f) : Ui.Line);
                    b.FrameHover = Ui.Main; b.Apply(false);
                    Ui.Place(b.Fill, gx, gy, cw, rh);
                    var title = Ui.Label(b.Fill.transform, m.Display, 14f, sel ? Ui.Main : Ui.Ink, TextAlignmentOptions.TopLeft, false, sel);
                    Ui.Place(title, 10, 7, cw - 44, 20).overflowMode = TextOverflowModes.Ellipsis;
                    if (sel)
                    {
                        var rank = Ui.Label(b.Fill.transform, mode == BenchMode.InteriorsOnly ? "HOST" : $"#{selIdx + 1}", 12.5f, Ui.Main, TextAlignmentOptions.TopRight, false, true);
                        Ui.Place(rank, cw - 50, 8, 40, 18);
                    }
                    var tag = Ui.Label(b.Fill.transform, m.Modded ? "MODDED MOON" : (m.IsCompany ? "COMPANY" : "VANILLA"), 11f, m.Modded ? Ui.Gold : Ui.InkFaint, TextAlignmentOptions.TopLeft, false, true);
                    Ui.Place(tag, 10, 30, cw - 20, 16);
                }
            }
            else
            {
                // AUTO is offered only in FULL mode, where one interior or Auto is forced on every
                // moon. ALL, ALL MODDED and VANILLA select several interiors, so in FULL they
                // first switch the mode to INTERIORS ONLY.
                if (mode == BenchMode.Full)
                    QBtn("AUTO (DEFAULT)", 142, delegate { Settings.SetSelectedInteriors(new[] { "Auto" }); Rebuild(); });

                QBtn($"ALL INTERIORS ({allInteriors.Count})", 156, delegate
                {
                    if (mode == BenchMode.Full) { Settings.Mode.Value = BenchMode.InteriorsOnly; }
                    Settings.SetSelectedInteriors(allInteriors.Select(x => x.Query));
                    Rebuild();
                });
                QBtn($"ALL MODDED ({moddedInteriors})", 146, delegate
                {
                    // ALL MODDED changes neither the mode nor the selection when no modded
                    // interior is known.
                    var mods = allInteriors.Where(x => x.Modded).Select(x => x.Query).ToList();
                    if (mods.Count > 0)
                    {
                        if (mode == BenchMode.Full) { Settings.Mode.Value = BenchMode.InteriorsOnly; }
                        Settings.SetSelectedInteriors(mods);
                    }
                    Rebuild();
                });
                QBtn("VANILLA (3)", 110, delegate
                {
                    if (mode == BenchMode.Full) { Settings.Mode.Value = BenchMode.InteriorsOnly; }
                    Settings.SetSelectedInteriors(allInteriors.Where(x => !x.Modded).Select(x => x.Query));
                    Rebuild();
                });
                QBtn("REFRESH", 88, delegate { InteriorCatalog.Refresh(); Rebuild(); });

                string hint = mode == BenchMode.InteriorsOnly ? "INTERIORS ONLY: forces each selected interior back-to-back on your clean host moon (measures Dungeon Load + Inside FPS!)."
                                                               : "FULL MODE: click an interior to force it on every moon, or click AUTO (DEFAULT) to let each moon roll normally.";
                var hTxt = Ui.Label(_body, hint, 12f, Ui.InkSoft, TextAlignmentOptions.TopLeft, false, false);
                Ui.Place(hTxt, rightX, 76, rightW, 18).overflowMode = TextOverflowModes.Ellipsis;

                int cols = 3;
                float gap = 9, cw = (rightW - gap * (cols - 1) - 6) / cols, rh = 54;
                int rows = (allInteriors.Count + cols - 1) / cols;
                var sc = Ui.Scroller(_body, rightX, 98, rightW, h - 98, rows * (rh + gap) + 12);
                for (int i = 0; i < allInteriors.Count; i++)
                {
                    var it = allInteriors[i];
                    int selIdx = selectedInteriors.FindIndex(q => string.Equals(q, it.Query, StringComparison.OrdinalIgnoreCase));
                    bool sel = selIdx >= 0;
                    int col = i % cols, row = i / cols;
                    float gx = col * (cw + gap), gy = row * (rh + gap);
                    var b = Ui.MenuButton(sc, "", 14f, delegate
                    {
                        // In FULL mode a click replaces the selection with the clicked interior,
                        // shown with a FORCED badge. In INTERIORS ONLY it toggles the interior in
                        // the ordered list, shown as #n.
                        if (mode == BenchMode.Full) Settings.SetSelectedInteriors(new[] { it.Query });
                        else Settings.ToggleInterior(it.Query);
                        Rebuild();
                    });
                    b.Normal = sel ? Ui.Accent(0.22f) : Ui.Surface; b.Hover = sel ? Ui.Accent(0.32f) : Ui.SurfaceHover;
                    b.FrameNormal = sel ? Ui.Main : (it.Modded ? new Color(Ui.Gold.r, Ui.Gold.g, Ui.Gold.b, 0.45f) : Ui.Line);
                    b.FrameHover = Ui.Main; b.Apply(false);
                    Ui.Place(b.Fill, gx, gy, cw, rh);
                    var title = Ui.Label(b.Fill.transform, it.Display, 14f, sel ? Ui.Main : Ui.Ink, TextAlignmentOptions.TopLeft, false, sel);
                    Ui.Place(title, 10, 7, cw - 44, 20).overflowMode = TextOverflowModes.Ellipsis;
                    if (sel)
                    {
                        var rank = Ui.Label(b.Fill.transform, mode == BenchMode.Full ? "FORCED" : $"#{selIdx + 1}", 12f, Ui.Main, TextAlignmentOptions.TopRight, false, true);
                        Ui.Place(rank, cw - 58, 8, 48, 18);
                    }
                    var tag = Ui.Label(b.Fill.transform, it.Modded ? "MODDED INTERIOR" : "VANILLA INTERIOR", 11f, it.Modded ? Ui.Gold : Ui.InkFaint, TextAlignmentOptions.TopLeft, false, true);
                    Ui.Place(tag, 10, 30, cw - 20, 16);
                }
            }
        }
        // ============================================================
        //  RESULTS TAB
        // ============================================================
        private static void BuildResultsTab()
        {
            // Draws one report from top to bottom, with cy tracking the running y: header and
            // action buttons, optional compare bar, five KPI cards, the frametime graph, a phase
            // or per-moon table beside a memory table, then the status line and the optional
            // picker.
            float w = _body.sizeDelta.x, h = _body.sizeDelta.y;

            // If nothing is selected but runs exist, the first stored run is shown.
            if (_shown == null && ReportStore.All.Count > 0) _shown = ReportStore.All[0];

            if (_shown == null)
            {
                var lbl = Ui.Label(_body, "No benchmark runs saved yet.\nOpen RUN BENCHMARK, pick a preset & moon(s), and click START BENCHMARK.", 20f, Ui.InkSoft, TextAlignmentOptions.Center, true, false);
                Ui.Stretch(lbl.rectTransform);
                return;
            }

            var r = _shown;
            // A baseline that is the same object as the shown run, for example after COMPARE was
            // pressed on that run itself, counts as no baseline in this view.
            var baseRun = (_baseline != null && !ReferenceEquals(_baseline, r)) ? _baseline : null;

            // The confirm buttons appear only when the pending delete belongs to the run now on
            // screen.
            bool confirmDel = ReferenceEquals(_confirmDelete, r);

            // The profile tag appears only for runs from a profile other than the current one,
            // compared without case. The user's own tag, if there is one, goes in front of it.
            string profTag = !string.IsNullOrEmpty(r.ProfileName) && !string.Equals(r.ProfileName, ReportStore.CurrentProfileName, StringComparison.OrdinalIgnoreCase) ? "[" + r.ProfileName.ToUpperInvariant() + "]  " : "";
            string headLine = $"{profTag}{r.Preset}  ·  {r.MoonActual.ToUpperInvariant()}  ·  {r.Weather.ToUpperInvariant()}  ·  SEED {r.Seed}  ·  {r.GameRules.ToUpperInvariant()}";
            if (!string.IsNullOrEmpty(r.Tag)) headLine = "[" + r.Tag.ToUpperInvariant() + "]  " + headLine;
            Ui.Place(Ui.Label(_body, headLine, 16f, Ui.Main, TextAlignmentOptions.TopLeft, false, true), 0, 3, w - 770, 24).overflowMode = TextOverflowModes.Ellipsis;
            Ui.Place(Ui.Label(_body, $"{r.Timestamp}  ·  {r.ProfileName}  ·  {r.Gpu} @ {r.Resolution} ({r.ModCount} mods)", 13f, Ui.InkSoft, TextAlignmentOptions.TopLeft, false, false), 0, 28, w - 770, 20).overflowMode = TextOverflowModes.Ellipsis;

            float bx = w;
            // Btn places buttons right to left. bx starts at the body width; each call subtracts
            // the button width, places the button and subtracts a gap of 7. DELETE therefore spans
            // 1446 to 1528, and every later call lands further left, so the order of calls is the
            // right-to-left order on screen.
            Func<string, float, Action, bool, BenchButton> Btn = (label, bw, onClick, filled) =>
            {
                bx -= bw;
                var btn = Ui.MenuButton(_body, label, 12.5f, onClick, filled);
                Ui.Place(btn.Fill, bx, 2, bw, 36);
                bx -= 7;
                return btn;
            };

            // Deleting takes two clicks. DELETE only stores the run in _confirmDelete; the next
            // rebuild shows CONFIRM DELETE and CANCEL, and every other action button clears the
            // mark.
            if (confirmDel)
            {
                var confBtn = Btn("CONFIRM DELETE", 150f, () => {
                    // The baseline is cleared first when it is the run being deleted, so no field
                    // keeps pointing at a removed report. Afterwards the first remaining run is
                    // shown, or nothing if none is left.
                    if (ReferenceEquals(_baseline, r)) _baseline = null;
                    _confirmDelete = null;
                    ReportStore.Delete(r);
                    _shown = ReportStore.All.Count > 0 ? ReportStore.All[0] : null;
                    _statusNote = "BENCHMARK RUN DELETED";
                    Rebuild();
                }, true);
                confBtn.Normal = Color.Lerp(Ui.Window, Ui.Warn, 0.85f);
                confBtn.Hover = Ui.Warn;
                confBtn.FrameHover = confBtn.FrameNormal = Ui.Warn;
                confBtn.Apply(false);
                Btn("CANCEL", 82f, delegate { _confirmDelete = null; _statusNote = null; Rebuild(); }, false);
            }
            else
            {
                var del = Btn("DELETE", 82f, delegate { _confirmDelete = r; _statusNote = "CLICK CONFIRM TO PERMANENTLY DELETE THIS RUN"; Rebuild(); }, false);
                del.Normal = new Color(Ui.Warn.r, Ui.Warn.g, Ui.Warn.b, 0.12f);
                del.Hover = new Color(Ui.Warn.r, Ui.Warn.g, Ui.Warn.b, 0.26f);
                del.FrameNormal = del.FrameHover = Ui.Warn;
                del.Apply(false);
                if (del.Label) del.Label.color = Ui.Warn;
            }
            // LOG PATH appears only when the report has a log path, and it copies that path to the
            // system clipboard.
            if (!string.IsNullOrEmpty(r.LogPath))
                Btn("LOG PATH", 96f, delegate { _confirmDelete = null; GUIUtility.systemCopyBuffer = r.LogPath; _statusNote = $"LOG PATH COPIED · {r.LogPath}"; Rebuild(); }, false);

            Btn("EXPORT", 86f, delegate {
                _confirmDelete = null;
                // ExportToShared returns the written path or null. The JSON goes to the clipboard
                // in both cases, so another profile can still bring the run in with paste import.
                string expPath = ReportStore.ExportToShared(r);
                GUIUtility.systemCopyBuffer = BenchJson.SerializeReport(r);
                _statusNote = expPath != null ? $"EXPORTED TO SHARED PROFILES + JSON COPIED TO CLIPBOARD · {expPath}" : "JSON COPIED TO CLIPBOARD (READY TO PASTE-IMPORT IN ANOTHER PROFILE)";
                Rebuild();
            }, false);

            Btn("COPY REPORT", 122f, delegate {
                _confirmDelete = null;
                // COPY REPORT passes the baseline as well, and the status note says BEFORE/AFTER
                // when a baseline is set.
                GUIUtility.systemCopyBuffer = ReportStore.FormatMarkdown(r, baseRun);
                _statusNote = baseRun != null ? "BEFORE/AFTER MARKDOWN REPORT COPIED (READY FOR DISCORD)" : "MARKDOWN BENCHMARK REPORT COPIED (READY FOR DISCORD)";
                Rebuild();
            }, true);

            string compLabel = baseRun != null ? $"VS: {ShortRunLabel(baseRun)}" : "COMPARE: PICK...";
            var compBtn = Btn(compLabel, 174f, delegate {
                _confirmDelete = null;
                // Toggles the picker overlay, which is drawn at the end of this method. The button
                // stays highlighted while a baseline is set or the picker is open.
                _comparePickerOpen = !_comparePickerOpen;
                Rebuild();
            }, false);
            if (baseRun != null || _comparePickerOpen)
            {
                compBtn.Normal = Ui.Accent(0.18f);
                compBtn.Hover = Ui.Accent(0.3f);
                compBtn.FrameNormal = compBtn.FrameHover = Ui.Main;
                compBtn.Apply(false);
                if (compBtn.Label) compBtn.Label.color = Ui.Main;
            }

            float cy = 52;
            // The compare bar takes 38 units and pushes everything below it down. CHANGE reopens
            // the picker and CLEAR drops the baseline.
            if (baseRun != null)
            {
                var ddBox = Ui.Place(Ui.Panel(_body, "CmpBar", Ui.Accent(0.1f)), 0, cy, w, 32);
                Ui.Frame(ddBox.transform, Ui.Gold, 1.5f);
                string currLabel = $"{ShortProfile(r)}{r.Preset} · {r.MoonActual} ({r.ModCount} mods)";
                string baseLabel = $"{ShortProfile(baseRun)}{baseRun.Preset} · {baseRun.MoonActual} ({baseRun.ModCount} mods)";
                var info = Ui.Label(ddBox.transform, $"<b>CURRENT:</b> {currLabel}    <color=#E1AF32><b>VS</b></color>    <b>BASELINE:</b> {baseLabel}", 12.5f, Ui.Ink, TextAlignmentOptions.TopLeft, false, false);
                Ui.Place(info, 12, 6, w - 310, 20).overflowMode = TextOverflowModes.Ellipsis;
                // SWAP exchanges the _shown and _baseline references, so every KPI delta and table
                // difference changes sign on the next draw.
                var swap = Ui.MenuButton(ddBox.transform, "SWAP A<->B", 11.5f, delegate { var t = _shown; _shown = _baseline; _baseline = t; Rebuild(); });
                Ui.Place(swap.Fill, w - 292, 4, 104, 24);
                var changeBtn = Ui.MenuButton(ddBox.transform, "CHANGE", 11.5f, delegate { _comparePickerOpen = true; Rebuild(); });
                Ui.Place(changeBtn.Fill, w - 180, 4, 84, 24);
                var clr = Ui.MenuButton(ddBox.transform, "CLEAR", 11.5f, delegate { _baseline = null; Rebuild(); });
                Ui.Place(clr.Fill, w - 88, 4, 78, 24);
                cy += 38;
            }

            // KPI cards row
            float cardGap = 12f;
            // Five cards across 1528 with four gaps of 12: cardW = (1528-48)/5 = 296, at x = 0,
            // 308, 616, 924 and 1232. With a baseline the cards are 6 shorter, leaving room for
            // the compare bar.
            float cardW = (w - cardGap * 4) / 5f;
            float cardH = baseRun != null ? 96f : 102f;
            // Delta text appears only when there is a baseline. The FPS cards pass higherBetter =
            // true, while RAM and landing time pass false, so a drop in RAM or in load seconds is
            // coloured as good.
            HeroCard(0f * (cardW + cardGap), cy, cardW, cardH, "AVERAGE FPS", $"{r.Overall.AvgFps:0.0}",
                $"Avg {r.Overall.AvgMs:0.0} ms  ·  Med {r.Overall.MedianFps:0.0}",
                baseRun != null ? DeltaText(r.Overall.AvgFps - baseRun.Overall.AvgFps, baseRun.Overall.AvgFps, "FPS") : null,
                baseRun != null ? DeltaColor(r.Overall.AvgFps - baseRun.Overall.AvgFps, true) : Ui.Main);
            HeroCard(1f * (cardW + cardGap), cy, cardW, cardH, "1% LOW FPS", $"{r.Overall.Low1Fps:0.0}",
                $"P99 {r.Overall.P99Ms:0.0} ms  ·  >33ms: {r.Overall.Over33Ms}",
                baseRun != null ? DeltaText(r.Overall.Low1Fps - baseRun.Overall.Low1Fps, baseRun.Overall.Low1Fps, "FPS") : null,
                baseRun != null ? DeltaColor(r.Overall.Low1Fps - baseRun.Overall.Low1Fps, true) : Ui.Good);
            HeroCard(2f * (cardW + cardGap), cy, cardW, cardH, "0.1% LOW FPS", $"{r.Overall.Low01Fps:0.0}",
                $"P99.9 {r.Overall.P999Ms:0.0} ms  ·  Max {r.Overall.MaxMs:0.0} ms",
                baseRun != null ? DeltaText(r.Overall.Low01Fps - baseRun.Overall.Low01Fps, baseRun.Overall.Low01Fps, "FPS") : null,
                baseRun != null ? DeltaColor(r.Overall.Low01Fps - baseRun.Overall.Low01Fps, true) : Ui.Gold);
            HeroCard(3f * (cardW + cardGap), cy, cardW, cardH, "PEAK RAM (UNITY+C#)", $"{r.PeakWorkingSetMb} MB",
                $"Audio: {r.MemLanded.UnpackedAudioMb} MB  ·  Delta: {(r.RoundRamDeltaMb >= 0 ? "+" : "") }{r.RoundRamDeltaMb} MB",
                baseRun != null ? DeltaText(r.PeakWorkingSetMb - baseRun.PeakWorkingSetMb, baseRun.PeakWorkingSetMb, "MB") : null,
                baseRun != null ? DeltaColor(r.PeakWorkingSetMb - baseRun.PeakWorkingSetMb, false) : Ui.Main);
            // The landing card shows ORBIT ONLY when LandingLoadSec is 0 or less. It shows a delta
            // only when both runs have a positive landing time, so an orbit-only run is never
            // compared against a landed one here.
            HeroCard(4f * (cardW + cardGap), cy, cardW, cardH, "LANDING / HITCHES",
                r.LandingLoadSec > 0 ? $"{r.LandingLoadSec:0.0} s" : "ORBIT ONLY",
                $"Gameplay >100ms: {r.Overall.Over100Ms}  ·  Load max: {r.LandingSlowestMs:0} ms",
                baseRun != null && r.LandingLoadSec > 0 && baseRun.LandingLoadSec > 0 ? DeltaText(r.LandingLoadSec - baseRun.LandingLoadSec, baseRun.LandingLoadSec, "s") : null,
                baseRun != null ? DeltaColor(r.LandingLoadSec - baseRun.LandingLoadSec, false) : Ui.Ink);
            cy += cardH + 14;

            // Visual timeline graph
            float graphH = baseRun != null ? 204 : 228;
            // The graph panel is 228 high on its own, or 204 with a baseline because the compare
            // bar took space above.
            var gBox = Ui.Place(Ui.Panel(_body, "GraphBox", Ui.Surface), 0, cy, w, graphH);
            Ui.Frame(gBox.transform, Ui.Line, 1.5f);

            PhaseStats graphStats = null;
            // The scope decides whose timeline is drawn. If that phase is missing or has fewer
            // than two samples, the static scope is reset to All, so a scope chosen for another
            // run does not leave this run's graph blank.
            switch (_graphScope)
            {
                case GraphScope.Orbit: graphStats = r.Orbit; break;
                case GraphScope.Outside: graphStats = r.Outside; break;
                case GraphScope.Inside: graphStats = r.Inside; break;
                case GraphScope.ReturnOrbit: graphStats = r.ReturnOrbit; break;
                default: graphStats = r.Overall; break;
            }
            if (graphStats == null || graphStats.TimelineMs == null || graphStats.TimelineMs.Length < 2)
            {
                _graphScope = GraphScope.All;
                graphStats = r.Overall;
            }
            // The baseline uses the same phase as the current run after the fallback, so both
            // curves cover the same scope. basePhase stays null when the baseline lacks that
            // phase.
            PhaseStats basePhase = null;
            if (baseRun != null)
            {
                switch (_graphScope)
                {
                    case GraphScope.Orbit: basePhase = baseRun.Orbit; break;
                    case GraphScope.Outside: basePhase = baseRun.Outside; break;
                    case GraphScope.Inside: basePhase = baseRun.Inside; break;
                    case GraphScope.ReturnOrbit: basePhase = baseRun.ReturnOrbit; break;
                    default: basePhase = baseRun.Overall; break;
                }
            }
            // The zones set the x-axis layout and totalSec. They come from phase durations, not
            // from the number of timeline samples.
            Ui.GraphZone[] zones = BuildGraphZones(r, _graphScope, out float totalSec);
            // hasTimeline is checked after the fallback, so it is false only when even Overall has
            // fewer than two samples; in that case the legacy notice is laid over the graph area.
            bool hasTimeline = graphStats != null && graphStats.TimelineMs != null && graphStats.TimelineMs.Length >= 2;

            // The texture is rendered at 1520 by 220 and then stretched into the 1460-wide rect.
            // axisMaxMs returns the top of the y axis from the renderer, and the axis labels below
            // use it.
            _graphTex = Ui.RenderFrametimeGraph(graphStats.TimelineMs, basePhase != null ? basePhase.TimelineMs : null, 1520, 220, out float axisMaxMs, zones);

            // Graph rect: a left margin of 56 for the y labels, a top offset of 54 for the title
            // and zone labels, a width of 1528-68 = 1460, and a height of graphH-80 (148 alone,
            // 124 with a baseline), which leaves room for the x ticks.
            float gx0 = 56f, gy0 = 54f, gw = w - 68f, gh = graphH - 80f;
            var graphRaw = Ui.Place(Ui.Empty(gBox.transform, "GraphImg").gameObject.AddComponent<RawImage>(), gx0, gy0, gw, gh);
            graphRaw.texture = _graphTex;
            graphRaw.raycastTarget = true;

            if (!hasTimeline)
            {
                var legacyTxt = Ui.Label(gBox.transform, "LEGACY v1.0.0 RUN — NO FRAMETIME TIMELINE DATA  ·  RE-RUN WITH v1.3+ FOR FULL GRAPH", 13.5f, Ui.Gold, TextAlignmentOptions.Center, false, true);
                Ui.Place(legacyTxt, gx0 + 16, gy0 + gh * 0.42f, gw - 32, 24);
            }

            // scope buttons, top-right
            float px = w - 12f;
            Action<GraphScope, string, float, PhaseStats> mkScope = (sc, lbl, bw, ps) =>
            {
                // Scope buttons are added right to left from x = w-12. A phase button is skipped
                // when its phase has fewer than two samples, while ALL is always added. Example: a
                // run with only ORBIT and OUTSIDE data gets OUTSIDE, ORBIT and ALL.
                if (sc != GraphScope.All && (ps == null || ps.TimelineMs == null || ps.TimelineMs.Length < 2)) return;
                px -= bw;
                bool active = _graphScope == sc;
                var b = Ui.MenuButton(gBox.transform, lbl, 11.5f, delegate { _graphScope = sc; Rebuild(); }, active);
                Ui.Place(b.Fill, px, 5, bw, 22);
                px -= 5;
            };
            mkScope(GraphScope.ReturnOrbit, "RETURN", 70, r.ReturnOrbit);
            mkScope(GraphScope.Inside, "INSIDE", 66, r.Inside);
            mkScope(GraphScope.Outside, "OUTSIDE", 74, r.Outside);
            mkScope(GraphScope.Orbit, "ORBIT", 62, r.Orbit);
            mkScope(GraphScope.All, "ALL", 46, r.Overall);

            // The title is cut off with an ellipsis where the leftmost scope button begins.
            string accentHex = ColorUtility.ToHtmlStringRGB(Ui.Main);
            string graphTitle = $"FRAMETIME TIMELINE ({totalSec:0}s  ·  0-{axisMaxMs:0} ms)  <color=#{accentHex}>CURVE</color>  <color=#37C364>60 FPS</color>  <color=#E1AF32>30 FPS</color>  <color=#FF4C44>SPIKE</color>";
            if (baseRun != null) graphTitle += "  <color=#B9C3D2>DASHED=BASE</color>";
            var graphTitleLbl = Ui.Label(gBox.transform, graphTitle, 12.5f, Ui.InkSoft, TextAlignmentOptions.TopLeft, false, true);
            Ui.Place(graphTitleLbl, 12, 7, px - 20, 18).overflowMode = TextOverflowModes.Ellipsis;

            // hover hint + tooltip crosshair
            var tipHint = Ui.Label(gBox.transform, "Hover over graph for exact timestamp, phase & frametime", 11.5f, Ui.InkFaint, TextAlignmentOptions.MidlineRight, false, true);
            Ui.Place(tipHint, gx0, 30, gw, 18);
            // The crosshair starts hidden. It and the hint label are passed to GraphHover.Setup
            // together with the same timelines, zones and totalSec used for the texture, so the
            // hover read-out matches what is drawn.
            var crosshair = Ui.Place(Ui.Panel(gBox.transform, "Crosshair", new Color(Ui.Ink.r, Ui.Ink.g, Ui.Ink.b, 0.72f)), gx0, gy0, 1.5f, gh);
            crosshair.gameObject.SetActive(false);
            var graphHover = graphRaw.gameObject.AddComponent<GraphHover>();
            graphHover.Setup(graphRaw.rectTransform, crosshair.rectTransform, tipHint, gx0, graphStats.TimelineMs, basePhase != null ? basePhase.TimelineMs : null, zones, totalSec);

            // Dynamic phase handoff zone labels
            for (int zi = 0; zi < zones.Length; zi++)
            {
                var z = zones[zi];
                // Each zone label starts at gx0 + StartFrac*gw and is at least 30 wide. Example:
                // zones of 0-10 s, 10-40 s and 40-80 s on the 1460-wide graph put their labels at
                // x 56, 238.5 and 786, with ticks 0s, 10s and 40s.
                float zx = gx0 + z.StartFrac * gw;
                float zw = Mathf.Max(30f, (z.EndFrac - z.StartFrac) * gw);
                string zlab = $"{z.Label} ({z.EndSec - z.StartSec:0}s)";
                var zt = Ui.Label(gBox.transform, zlab, 11f, Ui.InkSoft, TextAlignmentOptions.Center, false, true);
                Ui.Place(zt, zx + 2, gy0 + 3, zw - 4, 16).overflowMode = TextOverflowModes.Ellipsis;

                // Time tick labels on the x-axis
                var tick = Ui.Label(gBox.transform, $"{z.StartSec:0}s", 11f, Ui.InkSoft, zi == 0 ? TextAlignmentOptions.TopLeft : TextAlignmentOptions.Top, false, true);
                // The first tick is left-aligned at its zone start. Later ticks are centred by
                // shifting them 22 left inside a 44-wide box.
                Ui.Place(tick, zi == 0 ? zx : zx - 22, gy0 + gh + 4, 44, 16);
            }
            // mid handoff ticks if zone wide
            foreach (var z in zones)
            {
                // Zones of at least 22 seconds get an extra tick at their midpoint; in the example
                // above the 30 s and 40 s zones get 25s and 60s, and the 10 s zone gets none.
                if ((z.EndSec - z.StartSec) >= 22f)
                {
                    float midFrac = (z.StartFrac + z.EndFrac) * 0.5f;
                    float midSec = (z.StartSec + z.EndSec) * 0.5f;
                    var mid = Ui.Label(gBox.transform, $"{midSec:0}s", 10.5f, Ui.InkFaint, TextAlignmentOptions.Top, false, false);
                    Ui.Place(mid, gx0 + midFrac * gw - 20, gy0 + gh + 4, 40, 16);
                }
            }

            // The end label shows the full length in seconds at the right edge of the graph.
            var end = Ui.Label(gBox.transform, $"{totalSec:0}s", 11f, Ui.InkSoft, TextAlignmentOptions.TopRight, false, true);
            Ui.Place(end, gx0 + gw - 46, gy0 + gh + 4, 46, 16);

            // Y-axis labels: axisMaxMs at the top, half of it near mid-height, and 0 ms at the
            // bottom.
            var axisTop = Ui.Label(gBox.transform, $"{axisMaxMs:0} ms", 11.5f, Ui.InkSoft, TextAlignmentOptions.TopRight, false, true);
            Ui.Place(axisTop, 4, gy0, 46, 16);
            var axisMid = Ui.Label(gBox.transform, $"{axisMaxMs * 0.5f:0} ms", 11.5f, Ui.InkFaint, TextAlignmentOptions.MidlineRight, false, false);
            Ui.Place(axisMid, 4, gy0 + gh * 0.45f, 46, 16);
            var axisBot = Ui.Label(gBox.transform, "0 ms", 11.5f, Ui.InkSoft, TextAlignmentOptions.BottomRight, false, true);
            Ui.Place(axisBot, 4, gy0 + gh - 16, 46, 16);

            cy += graphH + 12;

            // ============================================================
            //  BOTTOM PANELS: Per-moon breakdown + memory timeline
            // ============================================================
            float pad = 16f;
            // The bottom panels split the width 57/43: leftW = 870.96, and the memory panel starts
            // at 886.96 and is 641.04 wide. Without a baseline cy reaches 408 here, so panelH =
            // 790-408-32 = 350; with one, cy is 416 and panelH is 342.
            float leftW = w * 0.57f;
            float rightX = leftW + pad;
            float rightW = w - rightX;
            float panelH = h - cy - 32;

            // LEFT: Per-moon breakdown (when multiple moons)
            bool hasMoons = r.Moons != null && r.Moons.Length > 1;
            var tableBox = Ui.Place(Ui.Panel(_body, "PhaseBox", Ui.Surface), 0, cy, leftW, panelH);
            Ui.Frame(tableBox.transform, Ui.Line, 1.5f);

            if (hasMoons)
            {
                var phaseTitle = Ui.Label(tableBox.transform, $"PER-MOON BREAKDOWN ({r.Moons.Length} MOONS BENCHMARKED)", 14f, Ui.Main, TextAlignmentOptions.TopLeft, false, true);
                Ui.Place(phaseTitle, 14, 9, leftW - 28, 20).characterSpacing = 1.5f;

                float phy = 34;
                // The column fractions add up to 1.0. TableHeader and TableRow both multiply them
                // by the inner width leftW-28, so headers and cells line up when they are given
                // the same fractions.
                TableHeader(tableBox.transform, phy, leftW, new[] { ("MOON", 0.24f), ("LOAD", 0.1f), ("AVG", 0.11f), ("1% LOW", 0.11f), ("0.1%", 0.11f), ("MAX ms", 0.11f), (">100ms", 0.1f), ("RAM", 0.12f) });

                // Scrollable list of moons below the column header
                float moonRowH = 32f;
                // Moon rows scroll below the header at 32 units each; the content height is
                // count*32+8.
                var innerSc = Ui.Scroller(tableBox.transform, 0, 60, leftW, panelH - 68, r.Moons.Length * moonRowH + 8);
                for (int i = 0; i < r.Moons.Length; i++)
                {
                    // A moon's MAX ms turns to the warning colour above 100 ms, and its >100ms
                    // count turns to the warning colour for any non-zero value.
                    var moon = r.Moons[i];
                    TableRow(innerSc, i * moonRowH, leftW, new[]
                    {
                        (moon.Moon, 0.24f, Ui.Ink),
                        ($"{moon.LandingLoadSec:0.0}s", 0.1f, Ui.InkSoft),
                        ($"{moon.AvgFps:0.0}", 0.11f, Ui.Main),
                        ($"{moon.Low1Fps:0.0}", 0.11f, Ui.Good),
                        ($"{moon.Low01Fps:0.0}", 0.11f, Ui.Gold),
                        ($"{moon.MaxMs:0.0}", 0.11f, moon.MaxMs > 100f ? Ui.Warn : Ui.InkSoft),
                        ($"{moon.Over100Ms}", 0.1f, moon.Over100Ms > 0 ? Ui.Warn : Ui.Good),
                        ($"{moon.RamEndMb}M", 0.12f, Ui.InkSoft)
                    });
                }
            }
            else
            {
                var phaseTitle = Ui.Label(tableBox.transform, "PHASE PERFORMANCE BREAKDOWN", 14f, Ui.Main, TextAlignmentOptions.TopLeft, false, true);
                Ui.Place(phaseTitle, 14, 9, leftW - 28, 20).characterSpacing = 1.5f;

                // The first phase row sits at 36 + Pad = 62, and each phase that is present adds
                // 34.
                float phy = 36;
                TableHeader(tableBox.transform, phy, leftW, new[] { ("PHASE", 0.18f), ("DUR", 0.08f), ("AVG FPS", 0.14f), ("1% LOW", 0.14f), ("0.1% LOW", 0.12f), ("P99 ms", 0.11f), ("MAX ms", 0.11f), (">100ms", 0.12f) });
                phy += Pad;

                Action<PhaseStats, PhaseStats> RowForPhase = (p, bp) =>
                {
                    // Phases that are null or have no frames are skipped, so a missing phase
                    // leaves no blank row. With a baseline phase that has frames, AVG and 1% LOW
                    // show the signed difference: 72.4 against 65.0 gives "72.4 (+7.4)".
                    if (p == null || p.Frames == 0) return;
                    string deltaAvg = bp != null && bp.Frames > 0 ? $"{p.AvgFps:0.0} ({FormatSign(p.AvgFps - bp.AvgFps)})" : $"{p.AvgFps:0.0}";
                    string deltaLow = bp != null && bp.Frames > 0 ? $"{p.Low1Fps:0.0} ({FormatSign(p.Low1Fps - bp.Low1Fps)})" : $"{p.Low1Fps:0.0}";
                    TableRow(tableBox.transform, phy, leftW, new[]
                    {
                        (p.Name.ToUpperInvariant(), 0.18f, Ui.Ink),
                        ($"{p.DurationSec:0}s", 0.08f, Ui.InkSoft),
                        (deltaAvg, 0.14f, Ui.Main),
                        (deltaLow, 0.14f, Ui.Good),
                        ($"{p.Low01Fps:0.0}", 0.12f, Ui.Gold),
                        ($"{p.P99Ms:0.0}", 0.11f, Ui.InkSoft),
                        ($"{p.MaxMs:0.0}", 0.11f, p.MaxMs > 100 ? Ui.Warn : Ui.InkSoft),
                        ($"{p.Over100Ms}", 0.12f, p.Over100Ms > 0 ? Ui.Warn : Ui.Good)
                    });
                    phy += 34;
                };

                // The phases are called in run order, each paired with the baseline phase of the
                // same name, or null when there is no baseline.
                RowForPhase(r.Orbit, baseRun?.Orbit);
                RowForPhase(r.Outside, baseRun?.Outside);
                RowForPhase(r.Inside, baseRun?.Inside);
                RowForPhase(r.ReturnOrbit, baseRun?.ReturnOrbit);

                // footer summary stats (clamp Y so it stays inside the box)
                float footY = Mathf.Max(phy + 6f, panelH - 86f);
                Ui.Place(Ui.Panel(tableBox.transform, "ExDiv", Ui.Accent(0.16f)), 14, footY - 4, leftW - 28, 1);
                var fLine1 = Ui.Label(tableBox.transform, $"FRAMES: <b>{r.Overall.Frames:N0}</b>   ·   MIN / MAX: <b>{r.Overall.MinFps:0.0} / {r.Overall.MaxFps:0.0} FPS</b>   ·   P95: <b>{r.Overall.P95Ms:0.0} ms</b>   ·   TOTAL RUN: <b>{r.TotalDurationSec:0.0} s</b>", 12.5f, Ui.InkSoft, TextAlignmentOptions.TopLeft, false, false);
                Ui.Place(fLine1, 14, footY + 2, leftW - 28, 20).overflowMode = TextOverflowModes.Ellipsis;
                var fLine2 = Ui.Label(tableBox.transform, $"STUTTERS:  >16.7ms: <b>{r.Overall.Over16Ms}</b>   ·   >33.3ms: <b>{r.Overall.Over33Ms}</b>   ·   >100ms: <b>{r.Overall.Over100Ms}</b>   ·   LOAD HITCHES: <b>{r.LandingOver100Ms}</b>", 12.5f, Ui.InkSoft, TextAlignmentOptions.TopLeft, false, false);
                Ui.Place(fLine2, 14, footY + 24, leftW - 28, 20).overflowMode = TextOverflowModes.Ellipsis;
                // The interior line appears only when the run recorded an interior name, 48 below
                // the footer start.
                if (!string.IsNullOrEmpty(r.InteriorName))
                {
                    var iTxt = Ui.Label(tableBox.transform, $"Interior: {r.InteriorName} ({r.InteriorNodes} AI nodes, {r.TrapsCount} traps, {r.EnemiesSpawned} enemies)", 12.5f, Ui.InkFaint, TextAlignmentOptions.TopLeft, false, false);
                    Ui.Place(iTxt, 14, footY + 48, leftW - 28, 20);
                }
            }

            // RIGHT: Memory & audio timeline
            var memBox = Ui.Place(Ui.Panel(_body, "MemBox", Ui.Surface), rightX, cy, rightW, panelH);
            Ui.Frame(memBox.transform, Ui.Line, 1.5f);
            var memTitle = Ui.Label(memBox.transform, "MEMORY & AUDIO TIMELINE (UNITY + C#)", 14f, Ui.Main, TextAlignmentOptions.TopLeft, false, true);
            Ui.Place(memTitle, 14, 9, rightW - 28, 20).characterSpacing = 1.5f;

            float my = 36;
            TableHeader(memBox.transform, my, rightW, new[] { ("STAGE", 0.22f), ("USED RAM", 0.18f), ("UNITY", 0.16f), ("RESERVED", 0.15f), ("C# HEAP", 0.13f), ("AUDIO", 0.16f) });
            my += Pad;

            Action<MemorySnapshot, MemorySnapshot> RowForMem = (m, bm) =>
            {
                // Snapshots with no data are skipped (used and Unity-allocated both 0). With a
                // baseline snapshot that has data, the used column shows the difference through
                // the +#;-#;0 format: 1850 against 1700 gives "1850 (+150)", and equal values give
                // "(0)". Without a baseline it reads "1850 MB".
                if (m == null || (m.TotalUsedMb == 0 && m.UnityAllocMb == 0)) return;
                string usedText = bm != null && bm.TotalUsedMb > 0 ? $"{m.TotalUsedMb} ({(m.TotalUsedMb - bm.TotalUsedMb):+#;-#;0})" : $"{m.TotalUsedMb} MB";
                TableRow(memBox.transform, my, rightW, new[]
                {
                    (m.Label.ToUpperInvariant(), 0.22f, Ui.Ink),
                    (usedText, 0.18f, Ui.Main),
                    ($"{m.UnityAllocMb} MB", 0.16f, Ui.InkSoft),
                    ($"{m.UnityReservedMb} MB", 0.15f, Ui.InkSoft),
                    ($"{m.MonoUsedMb} MB", 0.13f, Ui.InkSoft),
                    ($"{m.UnpackedAudioMb} MB", 0.16f, Ui.Gold)
                });
                my += 32;
            };

            // Stages are listed in run order: menu, orbit, landed, moon end, return orbit. Each is
            // paired with the baseline stage of the same name.
            RowForMem(r.MemMenu, baseRun?.MemMenu);
            RowForMem(r.MemOrbit, baseRun?.MemOrbit);
            RowForMem(r.MemLanded, baseRun?.MemLanded);
            RowForMem(r.MemMoonEnd, baseRun?.MemMoonEnd);
            RowForMem(r.MemReturnOrbit, baseRun?.MemReturnOrbit);

            // Audio clip counts come from the landed snapshot when it has data, otherwise from
            // orbit. The reserved and Mono peaks take the maximum over all five snapshots, so a
            // peak from any stage shows even when that stage's row was skipped.
            var phaseMem = r.MemLanded.TotalUsedMb > 0 ? r.MemLanded : r.MemOrbit;
            int overallReservedPeak = Mathf.Max(r.MemMenu.UnityReservedMb, Mathf.Max(r.MemOrbit.UnityReservedMb, Mathf.Max(r.MemLanded.UnityReservedMb, Mathf.Max(r.MemMoonEnd.UnityReservedMb, r.MemReturnOrbit.UnityReservedMb))));
            int overallMonoPeak = Mathf.Max(r.MemMenu.MonoHeapMb, Mathf.Max(r.MemOrbit.MonoHeapMb, Mathf.Max(r.MemLanded.MonoHeapMb, Mathf.Max(r.MemMoonEnd.MonoHeapMb, r.MemReturnOrbit.MonoHeapMb))));
            // The footer sits just below the last row, or 74 above the panel bottom, whichever is
            // lower.
            float memFooterY = Mathf.Max(my + 4, panelH - 74);
            Ui.Place(Ui.Panel(memBox.transform, "MExDiv", Ui.Accent(0.16f)), 14, memFooterY - 4, rightW - 28, 1);

            var audioFoot = Ui.Label(memBox.transform, $"AUDIO CLIPS: <b>{phaseMem.UnloadedAudioClips:N0}</b> lazy · <b>{phaseMem.CompressedAudioClips}</b> comp · <b>{phaseMem.StreamingAudioClips}</b> stream   |   PEAK RES: <b>{overallReservedPeak} MB</b> · MONO: <b>{overallMonoPeak} MB</b>", 11.5f, Ui.InkSoft, TextAlignmentOptions.TopLeft, false, false);
            Ui.Place(audioFoot, 14, memFooterY + 1, rightW - 28, 18).overflowMode = TextOverflowModes.Ellipsis;
            var perfModsLine = Ui.Label(memBox.transform, $"Perf mods: {r.PerfMods}", 11.5f, Ui.InkFaint, TextAlignmentOptions.TopLeft, true, false);
            Ui.Place(perfModsLine, 14, memFooterY + 21, rightW - 28, 44);

            // Status notes bottom
            string statusNote = !string.IsNullOrEmpty(_statusNote) ? _statusNote : $"Report log: {r.LogPath}";
            var footer = Ui.Label(_body, statusNote, 13f, !string.IsNullOrEmpty(_statusNote) ? Ui.Main : Ui.InkFaint, TextAlignmentOptions.TopLeft, false, false);
            Ui.Place(footer, 0, h - 22, w, 20).overflowMode = TextOverflowModes.Ellipsis;

            // The picker is built last, so it is drawn above every results widget.
            if (_comparePickerOpen)
            {
                BuildComparePickerOverlay(r, w, h);
            }
        }

        // ------------------------------------------------------------
        //  Compare picker overlay  (full-screen selective picker)
        // ------------------------------------------------------------
        private static void BuildComparePickerOverlay(BenchmarkReport current, float w, float h)
        {
            // Modal list of every other stored run, used to choose the baseline. The dim panel
            // stretches over the body and takes raycasts, so the results buttons underneath cannot
            // be clicked. The modal is the body minus margins: 1528-108 = 1420 by 790-44 = 746,
            // placed at (54, 20).
            var dim = Ui.Panel(_body, "CmpDim", new Color(0f, 0f, 0f, 0.78f));
            dim.raycastTarget = true;
            Ui.Stretch(dim.rectTransform);

            float modalW = w - 108f; float modalH = h - 44f; float modalX = 54f; float modalY = 20f;
            var modal = Ui.Place(Ui.Panel(_body, "CmpModal", Ui.Window), modalX, modalY, modalW, modalH);
            modal.raycastTarget = true;
            Ui.Frame(modal.transform, Ui.Main, 2f);

            var title = Ui.Label(modal.transform, "CHOOSE BASELINE RUN TO COMPARE AGAINST: " + ShortProfile(current) + current.Preset + " · " + current.MoonActual, 15.5f, Ui.Main, TextAlignmentOptions.TopLeft, false, true);
            Ui.Place(title, 16, 12, modalW - 280, 24).overflowMode = TextOverflowModes.Ellipsis;

            var closeBtn = Ui.MenuButton(modal.transform, "CLOSE [ESC]", 13f, delegate { _comparePickerOpen = false; Rebuild(); });
            Ui.Place(closeBtn.Fill, modalW - 134, 8, 118, 32);

            var clearBtn = Ui.MenuButton(modal.transform, "COMPARE OFF", 12.5f, delegate { _baseline = null; _comparePickerOpen = false; Rebuild(); });
            Ui.Place(clearBtn.Fill, modalW - 266, 8, 124, 32);

            // Filter & Sort buttons
            float fx = 16f; float fy = 48f;
            // Filter buttons run left to right with widths 64, 114, 114 and 138 and gaps of 6.
            var filters = new[] { "ALL", "SAME MOON", "SAME PRESET", "OTHER PROFILES" };
            foreach (var fn in filters)
            {
                bool fa = _cmpFilter == fn;
                float fbw = fn == "ALL" ? 64 : (fn == "OTHER PROFILES" ? 138 : 114);
                var bb = Ui.MenuButton(modal.transform, fn, 12f, delegate { _cmpFilter = fn; Rebuild(); }, fa);
                Ui.Place(bb.Fill, fx, fy, fbw, 28);
                fx += fbw + 6;
            }

            fx += 14;
            var sortLbl = Ui.Label(modal.transform, "SORT:", 12f, Ui.InkSoft, TextAlignmentOptions.TopLeft, false, true);
            Ui.Place(sortLbl, fx, fy + 5, 46, 18);
            fx += 48;
            var sortsList = new[] { (HistorySort.Date, "DATE", 68f), (HistorySort.AvgFps, "AVG FPS", 84f), (HistorySort.Low1Fps, "1% LOW", 78f), (HistorySort.Moon, "MOON", 68f), (HistorySort.Preset, "MODE", 68f) };
            foreach (var s in sortsList)
            {
                var sx = s.Item1; var lbl = s.Item2; float sw = s.Item3;
                bool sa = _cmpSort == sx;
                // The active sort shows v for descending and ^ for ascending. Clicking it again
                // flips the direction. A newly chosen key starts descending, except MOON and MODE
                // (Preset), which start ascending so names read from A to Z.
                string sname = sa ? lbl + (_cmpDesc ? " v" : " ^") : lbl;
                var sortBtn = Ui.MenuButton(modal.transform, sname, 11.5f, delegate
                {
                    if (_cmpSort == sx) _cmpDesc = !_cmpDesc;
                    else { _cmpSort = sx; _cmpDesc = (sx != HistorySort.Moon && sx != HistorySort.Preset); }
                    Rebuild();
                }, sa);
                Ui.Place(sortBtn.Fill, fx, fy, sw, 28);
                fx += sw + 5;
            }

            // Import shared runs button
            var importSharedBtn = Ui.MenuButton(modal.transform, "IMPORT SHARED RUNS...", 12f, delegate {
                // IMPORT SHARED RUNS leaves the picker, switches to HISTORY and opens the import
                // drawer with a fresh scan, because only the HISTORY tab draws that drawer.
                _comparePickerOpen = false;
                _tab = Tab.History;
                _externalCache = ReportStore.ScanExternalRuns();
                _importDrawerOpen = true;
                Rebuild();
            }, false);
            importSharedBtn.Normal = new Color(Ui.Gold.r, Ui.Gold.g, Ui.Gold.b, 0.16f);
            importSharedBtn.Hover = new Color(Ui.Gold.r, Ui.Gold.g, Ui.Gold.b, 0.28f);
            importSharedBtn.FrameNormal = importSharedBtn.FrameHover = Ui.Gold;
            importSharedBtn.Apply(false);
            if (importSharedBtn.Label) importSharedBtn.Label.color = Ui.Gold;
            Ui.Place(importSharedBtn.Fill, modalW - 224, fy, 208, 28);

            Ui.Place(Ui.Panel(modal.transform, "Div", Ui.Accent(0.28f)), 16, 84, modalW - 32, 1);

            // filter and sort
            IEnumerable<BenchmarkReport> src = ReportStore.All.Where(x => !ReferenceEquals(x, current));
            // Candidates leave out the current run by reference. OTHER PROFILES keeps runs whose
            // profile name differs or that are flagged Imported, so an imported copy counts as
            // external even when its name matches.
            if (_cmpFilter == "SAME MOON")
                src = src.Where(x => string.Equals(x.MoonActual, current.MoonActual, StringComparison.OrdinalIgnoreCase));
            else if (_cmpFilter == "SAME PRESET")
                src = src.Where(x => string.Equals(x.Preset, current.Preset, StringComparison.OrdinalIgnoreCase));
            else if (_cmpFilter == "OTHER PROFILES")
                src = src.Where(x => !string.Equals(x.ProfileName, current.ProfileName, StringComparison.OrdinalIgnoreCase) || x.Imported);

            // The sorted result is turned into a list once, so the count and the row indexes below
            // agree.
            var all = ApplySort(src, _cmpSort, _cmpDesc).ToList();

            if (all.Count == 0)
            {
                var emp = Ui.Label(modal.transform, "No matching runs found for this filter.\nTry ALL or click IMPORT SHARED RUNS to bring in exported runs from other profiles!", 16f, Ui.InkSoft, TextAlignmentOptions.Center, true, false);
                Ui.Place(emp, 24, 120, modalW - 48, modalH - 140);
                return;
            }

            // Rows are 58 high with gaps of 7, so the scroll content height is count*65+12.
            float rowH = 58f, rowGap = 7f;
            var sc = Ui.Scroller(modal.transform, 16, 92, modalW - 32, modalH - 104, all.Count * (rowH + rowGap) + 12);
            float rowW = modalW - 42;
            for (int i = 0; i < all.Count; i++)
            {
                var run = all[i];
                // isBase marks the current baseline with a gold frame and an ACTIVE button. ext
                // uses the same rule as OTHER PROFILES and gives the row a faint gold frame.
                bool isBase = ReferenceEquals(_baseline, run);
                bool ext = !string.Equals(run.ProfileName, current.ProfileName, StringComparison.OrdinalIgnoreCase) || run.Imported;
                float ry = i * (rowH + rowGap);
                var box = Ui.Place(Ui.Panel(sc, "CmpRow", isBase ? Ui.Accent(0.16f) : Ui.Surface), 0, ry, rowW, rowH);
                Ui.Frame(box.transform, isBase ? Ui.Gold : (ext ? new Color(Ui.Gold.r, Ui.Gold.g, Ui.Gold.b, 0.45f) : Ui.Line), isBase ? 1.5f : 1f);

                string profPrefix = string.IsNullOrEmpty(run.ProfileName) ? "" : $"<color=#{(ext ? "E1AF32" : ColorUtility.ToHtmlStringRGB(Ui.Main))}>[{run.ProfileName}]</color>  ";
                string tagPref = string.IsNullOrEmpty(run.Tag) ? "" : $"[{run.Tag}]  ";
                string interiorPart = !string.IsNullOrEmpty(run.InteriorName) ? $"  ·  {run.InteriorName}" : "";
                string mainLbl = profPrefix + tagPref + "<b>" + run.Preset + "</b>  ·  " + run.MoonActual + interiorPart + "  ·  " + run.Weather;

                // dFps is current minus candidate, so a positive number means the current run is
                // faster than that candidate. Example: current 80.0 against candidate 72.5 gives
                // +7.5 in the first colour; differences within ±0.05 use the neutral third colour.
                float dFps = current.Overall.AvgFps - run.Overall.AvgFps;
                string dCol = dFps >= 0.05f ? "37C364" : dFps <= -0.05f ? "FF4C44" : "A8B2C1";
                string extraLbl = $"{run.Timestamp}  ·  {run.ModCount} mods  ·  Avg <b>{run.Overall.AvgFps:0.0}</b> FPS (<color=#{dCol}>{(dFps >= 0 ? "+" : "")}{dFps:0.0}</color>)  |  1% <b>{run.Overall.Low1Fps:0.0}</b>  |  Peak <b>{run.PeakWorkingSetMb} MB</b>";

                var l1 = Ui.Label(box.transform, mainLbl, 14.5f, Ui.Ink, TextAlignmentOptions.TopLeft, false, false);
                Ui.Place(l1, 12, 6, rowW - 134, 22).overflowMode = TextOverflowModes.Ellipsis;
                var l2 = Ui.Label(box.transform, extraLbl, 13f, Ui.InkSoft, TextAlignmentOptions.TopLeft, false, false);
                Ui.Place(l2, 12, 31, rowW - 134, 20).overflowMode = TextOverflowModes.Ellipsis;

                // SELECT stores this run object as the baseline and closes the picker.
                var selBtn = Ui.MenuButton(box.transform, isBase ? "ACTIVE" : "SELECT", 13f, delegate { _baseline = run; _comparePickerOpen = false; Rebuild(); }, isBase);
                Ui.Place(selBtn.Fill, rowW - 114, 12, 102, 34);
            }
        }

        // ------------------------------------------------------------
        //  HISTORY TAB
        // ------------------------------------------------------------
        private static void BuildHistoryTab()
        {
            // Lists stored runs with three cycling filters and seven sort keys, plus export and
            // import actions. Filters and sort are applied to ReportStore.All on every rebuild, so
            // the list always matches the current store.
            float w = _body.sizeDelta.x, h = _body.sizeDelta.y;

            var all = ReportStore.All;
            // Each filter's options are ALL plus the distinct non-blank values in the store,
            // compared without case and ordered with the default string order. A saved value that
            // no longer occurs, for example after deleting the last run on that moon, falls back
            // to ALL.
            var presetVals = new List<string> { "ALL" };
            foreach (var pv in all.Select(r => r.Preset).Where(s => !string.IsNullOrWhiteSpace(s)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(s => s)) presetVals.Add(pv);
            if (!presetVals.Contains(_filterPreset, StringComparer.OrdinalIgnoreCase)) _filterPreset = "ALL";

            var moonVals = new List<string> { "ALL" };
            foreach (var mn in all.Select(r => r.MoonActual).Where(s => !string.IsNullOrWhiteSpace(s)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(s => s)) moonVals.Add(mn);
            if (!moonVals.Contains(_filterMoon, StringComparer.OrdinalIgnoreCase)) _filterMoon = "ALL";

            var profVals = new List<string> { "ALL" };
            foreach (var pv in all.Select(r => r.ProfileName).Where(s => !string.IsNullOrWhiteSpace(s)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(s => s)) profVals.Add(pv);
            if (!profVals.Contains(_filterProfile, StringComparer.OrdinalIgnoreCase)) _filterProfile = "ALL";

            // Active filters combine with AND, and each one compares without case.
            IEnumerable<BenchmarkReport> filtered = all;
            if (!string.Equals(_filterPreset, "ALL", StringComparison.OrdinalIgnoreCase))
                filtered = filtered.Where(r => string.Equals(r.Preset, _filterPreset, StringComparison.OrdinalIgnoreCase));
            if (!string.Equals(_filterMoon, "ALL", StringComparison.OrdinalIgnoreCase))
                filtered = filtered.Where(r => string.Equals(r.MoonActual, _filterMoon, StringComparison.OrdinalIgnoreCase));
            if (!string.Equals(_filterProfile, "ALL", StringComparison.OrdinalIgnoreCase))
                filtered = filtered.Where(r => string.Equals(r.ProfileName, _filterProfile, StringComparison.OrdinalIgnoreCase));

            // The filtered list is sorted and then turned into a list, so the count in the header
            // matches the rows drawn.
            var filteredList = ApplySort(filtered, _histSort, _histDesc).ToList();

            var statsTxt = Ui.Label(_body, $"HISTORY ({filteredList.Count}/{all.Count})  ·  PROFILE: {ReportStore.CurrentProfileName.ToUpperInvariant()}", 14.5f, Ui.Main, TextAlignmentOptions.TopLeft, false, true);
            Ui.Place(statsTxt, 0, 6, w - 670, 22).overflowMode = TextOverflowModes.Ellipsis;

            float hbx = w;
            // Same right-to-left layout as the RESULTS buttons; the gold flag repaints a button in
            // the gold style used for import actions.
            Func<string, float, Action, bool, BenchButton> Btn = (lbl, bw, fn, gold) =>
            {
                hbx -= bw;
                var btn = Ui.MenuButton(_body, lbl, 12.5f, fn);
                if (gold)
                { btn.Normal = new Color(Ui.Gold.r, Ui.Gold.g, Ui.Gold.b, 0.16f); btn.Hover = new Color(Ui.Gold.r, Ui.Gold.g, Ui.Gold.b, 0.28f); btn.FrameNormal = btn.FrameHover = Ui.Gold; btn.Apply(false); if (btn.Label) btn.Label.color = Ui.Gold; }
                Ui.Place(btn.Fill, hbx, 0, bw, 32);
                hbx -= 7;
                return btn;
            };

            Btn("COPY FOLDER", 122f, delegate { GUIUtility.systemCopyBuffer = ReportStore.RunsDir; _statusNote = $"COPIED RUNS FOLDER · {ReportStore.RunsDir}"; Rebuild(); }, false);
            Btn("EXPORT ALL", 112f, delegate {
                // EXPORT ALL writes every local run to the shared folder and reports the count
                // that ExportAllLocalToShared returns.
                int count = ReportStore.ExportAllLocalToShared();
                _statusNote = $"EXPORTED {count} LOCAL RUN(S) TO SHARED FOLDER · {ReportStore.SharedDir}";
                Rebuild();
            }, false);
            Btn("PASTE IMPORT", 128f, delegate
            {
                BenchmarkReport imp; string note;
                // PASTE IMPORT reads the clipboard through ReportStore, and the resulting note is
                // shown whether or not the import worked. A successful import becomes the shown
                // run when none is shown, and the baseline otherwise; the view stays on HISTORY.
                bool ok = ReportStore.TryImportFromClipboard(out imp, out note);
                _statusNote = note;
                if (ok && imp != null)
                {
                    if (_shown == null) _shown = imp; else _baseline = imp;
                }
                Rebuild();
            }, false);
            // IMPORT SHARED always rescans and resets the drawer's profile filter before opening
            // the drawer.
            Btn("IMPORT SHARED", 148f, delegate { _externalCache = ReportStore.ScanExternalRuns(); _importProfileFilter = "ALL"; _importDrawerOpen = true; Rebuild(); }, true);

            float sy = 40;
            Ui.Place(Ui.Label(_body, "SORT:", 12.5f, Ui.InkSoft, TextAlignmentOptions.TopLeft, false, true), 0, sy + 5, 48, 20);
            float fxh = 50;
            var sortsList = new[]
            {
                (HistorySort.Date, "DATE", 74f),
                (HistorySort.AvgFps, "AVG FPS", 88f),
                (HistorySort.Low1Fps, "1% LOW", 82f),
                (HistorySort.PeakRam, "RAM", 66f),
                (HistorySort.Moon, "MOON", 74f),
                (HistorySort.Preset, "MODE", 74f),
                (HistorySort.Mods, "MODS", 74f)
            };
            foreach (var s in sortsList)
            {
                var sx = s.Item1; var lbl = s.Item2; float sw = s.Item3;
                bool sa = _histSort == sx;
                string sname = sa ? lbl + (_histDesc ? " v" : " ^") : lbl;
                var sortBtn = Ui.MenuButton(_body, sname, 11.5f, delegate
                {
                    // Clicking the active key flips the direction. A new key starts descending,
                    // except MOON, MODE and RAM, which start ascending so names run from A to Z
                    // and the lowest RAM comes first.
                    if (_histSort == sx) _histDesc = !_histDesc;
                    else { _histSort = sx; _histDesc = (sx != HistorySort.Moon && sx != HistorySort.Preset && sx != HistorySort.PeakRam); }
                    Rebuild();
                }, sa);
                Ui.Place(sortBtn.Fill, fxh, sy, sw, 28);
                fxh += sw + 6;
            }

            // Filter buttons are placed right to left from the body edge. RESET is added at the
            // far right only while some filter is active.
            bool anyFilter = (_filterPreset != "ALL" || _filterMoon != "ALL" || _filterProfile != "ALL");
            float flx = w;
            if (anyFilter)
            {
                flx -= 68f;
                var resetBtn = Ui.MenuButton(_body, "RESET", 11.5f, delegate { _filterPreset = _filterMoon = _filterProfile = "ALL"; Rebuild(); });
                Ui.Place(resetBtn.Fill, flx, sy, 68, 28);
                flx -= 6f;
            }

            // Each click moves to the next option and wraps to ALL after the last one. If the
            // current value is not found, FindIndex gives -1 and the click selects index 0, which
            // is ALL. The setter lambda writes the chosen value back to the matching static field.
            Action<string, string, List<string>, float, Action<string>> Cycle = (prefix, cur, opts, bw, set) =>
            {
                flx -= bw;
                bool flt = !string.Equals(cur, "ALL", StringComparison.OrdinalIgnoreCase);
                // Names longer than 15 characters show their first 14 and a period; a 20-character
                // moon name, for example, becomes 14 characters plus ".".
                string dName = cur.Length > 15 ? cur.Substring(0, 14) + "." : cur;
                var b = Ui.MenuButton(_body, $"{prefix}: {dName.ToUpperInvariant()}", 11.5f, delegate
                {
                    int i = opts.FindIndex(o => string.Equals(o, cur, StringComparison.OrdinalIgnoreCase));
                    set(opts[(i + 1) % opts.Count]);
                    Rebuild();
                }, flt);
                Ui.Place(b.Fill, flx, sy, bw, 28);
                flx -= 6f;
            };

            Cycle("PROFILE", _filterProfile, profVals, 186, v => _filterProfile = v);
            Cycle("MOON", _filterMoon, moonVals, 178, v => _filterMoon = v);
            Cycle("MODE", _filterPreset, presetVals, 174, v => _filterPreset = v);

            Ui.Place(Ui.Panel(_body, "HDiv", Ui.Accent(0.24f)), 0, 76, w, 1);

            if (filteredList.Count == 0)
            {
                string emptyTxt = all.Count == 0 ? "No benchmark runs recorded yet.\nRun a benchmark or click IMPORT PROFILES / PASTE IMPORT above." : "No runs match the active filters. Click RESET to show all runs.";
                var emp = Ui.Label(_body, emptyTxt, 17f, Ui.InkSoft, TextAlignmentOptions.Center, true, false);
                Ui.Place(emp, 0, 120, w, h - 160);
            }
            else
            {
                float rowH = 62f, rowGap = 7f;
                // Rows are 62 high with gaps of 7, in a scroller that starts below the divider at
                // 84.
                var sc = Ui.Scroller(_body, 0, 84, w, h - 112, filteredList.Count * (rowH + rowGap) + 12);
                float rowW = w - 10;
                for (int i = 0; i < filteredList.Count; i++)
                {
                    var run = filteredList[i];
                    // active marks the run shown on RESULTS and isBase the baseline; ext means
                    // another profile or an imported run. In the frame colour, active takes
                    // precedence over baseline, and baseline over external.
                    bool active = ReferenceEquals(_shown, run);
                    bool isBase = ReferenceEquals(_baseline, run);
                    bool ext = !string.Equals(run.ProfileName, ReportStore.CurrentProfileName, StringComparison.OrdinalIgnoreCase) || run.Imported;
                    float ry = i * (rowH + rowGap);
                    var box = Ui.Place(Ui.Panel(sc, "RunRow", active ? Ui.Accent(0.12f) : Ui.Surface), 0, ry, rowW, rowH);
                    Ui.Frame(box.transform, active ? Ui.Main : (isBase ? Ui.Gold : (ext ? new Color(Ui.Gold.r, Ui.Gold.g, Ui.Gold.b, 0.42f) : Ui.Line)), active || isBase ? 1.5f : 1f);

                    string accentHex = ext ? "E1AF32" : ColorUtility.ToHtmlStringRGB(Ui.Main);
                    string profPrefix = string.IsNullOrEmpty(run.ProfileName) ? "" : $"<color=#{accentHex}>[{run.ProfileName}]</color>  ";
                    string tagPref = string.IsNullOrEmpty(run.Tag) ? "" : $"[{run.Tag}]  ";
                    string interiorPart = !string.IsNullOrEmpty(run.InteriorName) ? $"  ·  {run.InteriorName}" : "";
                    string l1 = $"{profPrefix}{tagPref}<b>{run.Preset}</b>  ·  {run.MoonActual}{interiorPart}  ·  {run.Weather}  ·  Seed {run.Seed}";
                    string l2 = $"{run.Timestamp}  ·  {run.ModCount} mods  ·  {run.GameRules}  ·  Avg <b>{run.Overall.AvgFps:0.0} FPS</b>  |  1% <b>{run.Overall.Low1Fps:0.0}</b>  |  0.1% <b>{run.Overall.Low01Fps:0.0}</b>  |  Peak <b>{run.PeakWorkingSetMb} MB</b>";

                    var lbl1 = Ui.Label(box.transform, l1, 14.5f, Ui.Ink, TextAlignmentOptions.TopLeft, false, false);
                    Ui.Place(lbl1, 14, 7, rowW - 320, 22).overflowMode = TextOverflowModes.Ellipsis;
                    var lbl2 = Ui.Label(box.transform, l2, 13f, Ui.InkSoft, TextAlignmentOptions.TopLeft, false, false);
                    Ui.Place(lbl2, 14, 34, rowW - 320, 20).overflowMode = TextOverflowModes.Ellipsis;

                    // VIEW shows this run on RESULTS and keeps the baseline as it is.
                    var view = Ui.MenuButton(box.transform, "VIEW", 12.5f, delegate { _shown = run; _tab = Tab.Results; Rebuild(); }, active);
                    Ui.Place(view.Fill, rowW - 86, 14, 76, 34);

                    // COMPARE toggles this run as the baseline and switches to RESULTS. When
                    // nothing is shown, or this run is the one shown, another stored run becomes
                    // the shown run so the two differ. With only one stored run it falls back to
                    // this run itself, and RESULTS then ignores the baseline because it equals the
                    // shown run.
                    var baseBtn = Ui.MenuButton(box.transform, isBase ? "BASELINE" : "COMPARE", 12.5f, delegate { _baseline = isBase ? null : run; if (_shown == null || ReferenceEquals(_shown, run)) { _shown = ReportStore.All.FirstOrDefault(x => !ReferenceEquals(x, run)) ?? run; } _tab = Tab.Results; Rebuild(); }, false);
                    if (isBase)
                    {
                        baseBtn.Normal = new Color(Ui.Gold.r, Ui.Gold.g, Ui.Gold.b, 0.22f); baseBtn.FrameNormal = baseBtn.FrameHover = Ui.Gold; baseBtn.Apply(false);
                        if (baseBtn.Label) baseBtn.Label.color = Ui.Gold;
                    }
                    Ui.Place(baseBtn.Fill, rowW - 196, 14, 102, 34);

                    var exp = Ui.MenuButton(box.transform, "EXPORT", 12f, delegate {
                        // Same export as on RESULTS: the file goes to the shared folder when
                        // possible, and the JSON always goes to the clipboard.
                        string expPath = ReportStore.ExportToShared(run);
                        GUIUtility.systemCopyBuffer = BenchJson.SerializeReport(run);
                        _statusNote = expPath != null ? $"EXPORTED {run.MoonActual} TO SHARED FOLDER + JSON COPIED" : "JSON COPIED TO CLIPBOARD";
                        Rebuild();
                    });
                    Ui.Place(exp.Fill, rowW - 282, 14, 78, 34);
                }
            }

            // HISTORY has no fallback text, so the status line appears only while a note is set.
            if (!string.IsNullOrEmpty(_statusNote))
            {
                var statusLbl = Ui.Label(_body, _statusNote, 13f, Ui.Main, TextAlignmentOptions.TopLeft, false, false);
                Ui.Place(statusLbl, 0, h - 22, w, 20).overflowMode = TextOverflowModes.Ellipsis;
            }

            // full-screen visual import drawer
            if (_importDrawerOpen)
            {
                // The drawer is drawn last so it covers the list. Only this tab draws it, which is
                // why other callers switch to HISTORY before opening it.
                BuildImportDrawerOverlay(w, h);
            }
        }

        private static void BuildImportDrawerOverlay(float w, float h)
        {
            // Lists runs exported by other profiles. The scan is cached in _externalCache and only
            // runs here when nothing is cached. The modal measures 1528-96 = 1432 by 790-40 = 750
            // and sits at (48, 18).
            if (_externalCache == null) _externalCache = ReportStore.ScanExternalRuns();

            var dim = Ui.Panel(_body, "ImpDim", new Color(0f, 0f, 0f, 0.80f));
            dim.raycastTarget = true;
            Ui.Stretch(dim.rectTransform);

            float modalW = w - 96f; float modalH = h - 40f; float modalX = 48f; float modalY = 18f;
            var modal = Ui.Place(Ui.Panel(_body, "ImpModal", Ui.Window), modalX, modalY, modalW, modalH);
            modal.raycastTarget = true;
            Ui.Frame(modal.transform, Ui.Gold, 2f);

            // count is the number of entries not yet imported, across all profiles. It appears in
            // the title and in the IMPORT ALL caption, and count > 0 is passed as both trailing
            // flags of that button.
            int count = _externalCache.Count(e => !e.AlreadyImported);
            var title = Ui.Label(modal.transform, $"SHARED EXPORTS  ·  {_externalCache.Count} FOUND ({count} NEW) IN GAME PERSISTENT EXPORTS", 15f, Ui.Gold, TextAlignmentOptions.TopLeft, false, true);
            Ui.Place(title, 16, 12, modalW - 380, 24).overflowMode = TextOverflowModes.Ellipsis;

            var closeBtn = Ui.MenuButton(modal.transform, "CLOSE [ESC]", 12.5f, delegate { _importDrawerOpen = false; Rebuild(); });
            Ui.Place(closeBtn.Fill, modalW - 130, 8, 114, 32);

            var rescanBtn = Ui.MenuButton(modal.transform, "RESCAN", 12.5f, delegate { _externalCache = ReportStore.ScanExternalRuns(); Rebuild(); });
            Ui.Place(rescanBtn.Fill, modalW - 224, 8, 86, 32);

            var impAllBtn = Ui.MenuButton(modal.transform, $"IMPORT ALL ({count})", 12.5f, delegate {
                int importedCount = 0;
                // Goes through the cached entries and imports those not yet imported that match
                // the profile filter. An entry is counted and flagged only when ImportReport
                // returns a report, so a failed entry stays importable. The drawer closes
                // afterwards.
                foreach (var e in _externalCache)
                {
                    if (!e.AlreadyImported && (string.Equals(_importProfileFilter, "ALL", StringComparison.OrdinalIgnoreCase) || string.Equals(e.SourceProfile, _importProfileFilter, StringComparison.OrdinalIgnoreCase)))
                    {
                        var res = ReportStore.ImportReport(e.Report, e.SourceProfile);
                        if (res != null) { e.AlreadyImported = true; importedCount++; }
                    }
                }
                _statusNote = $"IMPORTED {importedCount} BENCHMARK RUN(S) FROM OTHER PROFILES";
                _importDrawerOpen = false;
                Rebuild();
            }, count > 0, count > 0);
            Ui.Place(impAllBtn.Fill, modalW - 372, 8, 140, 32);

            // profile sub-filters
            var profList = new List<string> { "ALL" };
            foreach (var pv in _externalCache.Select(e => e.SourceProfile).Where(s => !string.IsNullOrWhiteSpace(s)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(s => s)) profList.Add(pv);
            if (!profList.Contains(_importProfileFilter, StringComparer.OrdinalIgnoreCase)) _importProfileFilter = "ALL";

            float pfx = 16f; float pfy = 48f;
            // At most seven profile buttons, ALL included. Each is 9 per character plus 24,
            // clamped to 62..185, so ALL gives 3*9+24 = 51, raised to 62. The loop stops before a
            // button would pass modalW-220, which keeps it clear of the paste button at modalW-196.
            foreach (var p in profList.Take(7))
            {
                bool pa = string.Equals(_importProfileFilter, p, StringComparison.OrdinalIgnoreCase);
                // Profile names longer than 18 characters show their first 17 and a period.
                string dN = p.Length > 18 ? p.Substring(0, 17) + "." : p;
                float pw = Mathf.Clamp(dN.Length * 9f + 24f, 62f, 185f);
                if (pfx + pw > modalW - 220f) break;
                var pb = Ui.MenuButton(modal.transform, dN.ToUpperInvariant(), 11.5f, delegate { _importProfileFilter = p; Rebuild(); }, pa);
                Ui.Place(pb.Fill, pfx, pfy, pw, 28);
                pfx += pw + 6;
            }

            // Same clipboard import as PASTE IMPORT on HISTORY, except that a success also closes
            // the drawer.
            var pasteBtn = Ui.MenuButton(modal.transform, "PASTE JSON / PATH", 12f, delegate {
                BenchmarkReport imp; string note;
                bool ok = ReportStore.TryImportFromClipboard(out imp, out note);
                _statusNote = note;
                if (ok && imp != null)
                {
                    if (_shown == null) _shown = imp; else _baseline = imp;
                    _importDrawerOpen = false;
                }
                Rebuild();
            }, false);
            Ui.Place(pasteBtn.Fill, modalW - 196, pfy, 180, 28);

            Ui.Place(Ui.Panel(modal.transform, "IDiv", Ui.Accent(0.28f)), 16, 84, modalW - 32, 1);

            // external runs filtering
            var filteredList = _externalCache.Where(e => string.Equals(_importProfileFilter, "ALL", StringComparison.OrdinalIgnoreCase) || string.Equals(e.SourceProfile, _importProfileFilter, StringComparison.OrdinalIgnoreCase)).ToList();

            // The empty message names the shared folder, so the user knows where exports are
            // looked for.
            if (filteredList.Count == 0)
            {
                var emp = Ui.Label(modal.transform, "No shared exported runs found yet.\n\nExports folder: " + ReportStore.SharedDir + $"\nTip: Any run completed in v1.3+ auto-exports here (or click EXPORT / EXPORT ALL in another profile), then click RESCAN — or use PASTE JSON / PATH!", 15f, Ui.InkSoft, TextAlignmentOptions.Center, true, false);
                Ui.Place(emp, 30, 120, modalW - 60, modalH - 150);
                return;
            }

            float rowH = 58f, rowGap = 7f;
            var sc = Ui.Scroller(modal.transform, 16, 92, modalW - 32, modalH - 104, filteredList.Count * (rowH + rowGap) + 12);
            float rowW = modalW - 42;
            for (int i = 0; i < filteredList.Count; i++)
            {
                var ext = filteredList[i];
                var run = ext.Report;
                float ry = i * (rowH + rowGap);
                var box = Ui.Place(Ui.Panel(sc, "ExtRow", Ui.Surface), 0, ry, rowW, rowH);
                // Entries not yet imported get a stronger gold frame. The IMPORT button is given
                // !AlreadyImported as its last argument.
                Ui.Frame(box.transform, ext.AlreadyImported ? Ui.Line : new Color(Ui.Gold.r, Ui.Gold.g, Ui.Gold.b, 0.55f), 1f);

                string tagPref = string.IsNullOrEmpty(run.Tag) ? "" : $"[{run.Tag}]  ";
                string l1 = $"<color=#E1AF32>[{ext.SourceProfile}]</color>  {tagPref}<b>{run.Preset}</b>  ·  {run.MoonActual}  ·  {run.Weather}";
                string l2 = $"{run.Timestamp}  ·  {run.ModCount} mods  ·  Avg <b>{run.Overall.AvgFps:0.0} FPS</b>  |  1% <b>{run.Overall.Low1Fps:0.0}</b>  |  Peak <b>{run.PeakWorkingSetMb} MB</b>";

                var lbl1 = Ui.Label(box.transform, l1, 14.5f, Ui.Ink, TextAlignmentOptions.TopLeft, false, false);
                Ui.Place(lbl1, 12, 6, rowW - 250, 22).overflowMode = TextOverflowModes.Ellipsis;
                var lbl2 = Ui.Label(box.transform, l2, 13f, Ui.InkSoft, TextAlignmentOptions.TopLeft, false, false);
                Ui.Place(lbl2, 12, 31, rowW - 250, 20).overflowMode = TextOverflowModes.Ellipsis;

                var impBtn = Ui.MenuButton(box.transform, ext.AlreadyImported ? "IMPORTED" : "IMPORT", 12f, delegate
                {
                    var res = ReportStore.ImportReport(run, ext.SourceProfile);
                    // On success the entry is flagged in the cache, so its button reads IMPORTED
                    // after the rebuild without a rescan.
                    if (res != null) { ext.AlreadyImported = true; _statusNote = $"IMPORTED [{ext.SourceProfile}] {run.MoonActual} ({run.Overall.AvgFps:0.0} FPS)"; }
                    Rebuild();
                }, false, !ext.AlreadyImported);
                Ui.Place(impBtn.Fill, rowW - 230, 12, 98, 34);

                var impVsBtn = Ui.MenuButton(box.transform, "IMPORT & VS", 12f, delegate
                {
                    // Imports the entry and makes the returned report the baseline, then switches
                    // to RESULTS. If nothing is shown, another stored run becomes the shown run.
                    // If the imported report itself ends up as the shown run, the baseline stays
                    // empty. This button also stays available for entries already imported.
                    var res = ReportStore.ImportReport(run, ext.SourceProfile);
                    if (res != null)
                    {
                        ext.AlreadyImported = true;
                        if (_shown == null) _shown = ReportStore.All.FirstOrDefault(x => !ReferenceEquals(x, res)) ?? res;
                        _baseline = ReferenceEquals(res, _shown) ? null : res;
                        _importDrawerOpen = false;
                        _tab = Tab.Results;
                        _statusNote = $"COMPARING AGAINST [{ext.SourceProfile}] {run.MoonActual}";
                    }
                    Rebuild();
                }, !ext.AlreadyImported, true);
                Ui.Place(impVsBtn.Fill, rowW - 124, 12, 114, 34);
            }
        }

        private static IEnumerable<BenchmarkReport> ApplySort(IEnumerable<BenchmarkReport> src, HistorySort sort, bool desc)
        {
            // Returns a lazy ordering; callers turn it into a list. MOON and MODE break ties by
            // AvgFps descending in both directions, so within one moon the fastest run comes
            // first. Null names sort as empty strings. Date order compares Timestamp text without
            // case, using Id when the timestamp is null, so it follows time order only as far as
            // the text does.
            switch (sort)
            {
                case HistorySort.AvgFps: return desc ? src.OrderByDescending(r => r.Overall.AvgFps) : src.OrderBy(r => r.Overall.AvgFps);
                case HistorySort.Low1Fps: return desc ? src.OrderByDescending(r => r.Overall.Low1Fps) : src.OrderBy(r => r.Overall.Low1Fps);
                case HistorySort.PeakRam: return desc ? src.OrderByDescending(r => r.PeakWorkingSetMb) : src.OrderBy(r => r.PeakWorkingSetMb);
                case HistorySort.Moon: return desc ? src.OrderByDescending(r => r.MoonActual ?? "", StringComparer.OrdinalIgnoreCase).ThenByDescending(r => r.Overall.AvgFps) : src.OrderBy(r => r.MoonActual ?? "", StringComparer.OrdinalIgnoreCase).ThenByDescending(r => r.Overall.AvgFps);
                case HistorySort.Preset: return desc ? src.OrderByDescending(r => r.Preset ?? "", StringComparer.OrdinalIgnoreCase).ThenByDescending(r => r.Overall.AvgFps) : src.OrderBy(r => r.Preset ?? "", StringComparer.OrdinalIgnoreCase).ThenByDescending(r => r.Overall.AvgFps);
                case HistorySort.Mods: return desc ? src.OrderByDescending(r => r.ModCount) : src.OrderBy(r => r.ModCount);
                default: return desc ? src.OrderByDescending(r => r.Timestamp ?? r.Id ?? "", StringComparer.OrdinalIgnoreCase) : src.OrderBy(r => r.Timestamp ?? r.Id ?? "", StringComparer.OrdinalIgnoreCase);
            }
        }

        private static string ShortProfile(BenchmarkReport r)
        {
            // Returns "[Profile] " with a trailing space so it can be put directly in front of a
            // label, or an empty string.
            if (r == null || string.IsNullOrEmpty(r.ProfileName)) return "";
            return "[" + r.ProfileName + "] ";
        }

        private static string ShortRunLabel(BenchmarkReport r)
        {
            // Compact label for the VS button. It uses the tag cut to 14 characters; failing that,
            // the moon name with its number prefix stripped, cut to 10; failing that, five
            // characters of Timestamp from index 11 when the timestamp is at least 16 long, or
            // else the Id.
            if (r == null) return "";
            if (!string.IsNullOrEmpty(r.Tag))
            {
                if (r.Tag.Length <= 14)
                    return r.Tag;
                return r.Tag.Substring(0, 14);
            }
            string m = MoonCatalog.StripNumberPrefix(r.MoonActual ?? "");
            if (m.Length > 10) m = m.Substring(0, 10);
            if (string.IsNullOrEmpty(m))
            {
                if (r.Timestamp == null || r.Timestamp.Length < 16) return r.Id;
                return r.Timestamp.Substring(11, 5);
            }
            return m;
        }

        // ------------------------------------------------------------
        //  UI Widget helpers
        // ------------------------------------------------------------
        private static void HeroCard(float x, float y, float w, float h, string title, string big, string sub, string delta, Color accent)
        {
            // The title sits at the top and the large value at y 28. The optional delta is
            // right-aligned at y 38, sharing the value's row, and the subtitle sits 24 from the
            // bottom. accent colours only the delta text.
            var card = Ui.Place(Ui.Panel(_body, "Hero", Ui.Surface), x, y, w, h);
            Ui.Frame(card.transform, Ui.Line, 1.5f);
            var titleLbl = Ui.Label(card.transform, title, 12.5f, Ui.InkSoft, TextAlignmentOptions.TopLeft, false, true);
            Ui.Place(titleLbl, 14, 8, w - 28, 18).characterSpacing = 1.4f;
            var bigLbl = Ui.Label(card.transform, big, 34f, Ui.Ink, TextAlignmentOptions.TopLeft, false, true);
            Ui.Place(bigLbl, 14, 28, w - 28, 40);
            if (!string.IsNullOrEmpty(delta))
            {
                var deltaLbl = Ui.Label(card.transform, delta, 14f, accent, TextAlignmentOptions.Right, false, true);
                Ui.Place(deltaLbl, 14, 38, w - 28, 24);
            }
            var subLbl = Ui.Label(card.transform, sub, 12.5f, Ui.InkSoft, TextAlignmentOptions.TopLeft, false, false);
            Ui.Place(subLbl, 14, h - 24, w - 28, 18).overflowMode = TextOverflowModes.Ellipsis;
        }

        private static void TableHeader(Transform parent, float y, float w, (string, float)[] cols)
        {
            // Columns start at 14 and share w-28 by their fractions; the underline sits 21 below
            // y.
            float cx = 14;
            float cw = w - 28;
            foreach (var c in cols)
            {
                float width = cw * c.Item2;
                Ui.Place(Ui.Label(parent, c.Item1, 12.5f, Ui.InkSoft, TextAlignmentOptions.TopLeft, false, true), cx, y, width, 20);
                cx += width;
            }
            Ui.Place(Ui.Panel(parent, "HLine", Ui.Accent(0.32f)), 14, y + 21, cw, 1.5f);
        }

        private static void TableRow(Transform parent, float y, float w, (string, float, Color)[] cols)
        {
            float cx = 14;
            float cw = w - 28;
            // A faint stripe is drawn when (int)(y/28) is odd. For 32-high moon rows at y 0, 32,
            // 64 and 96 this gives 0, 1, 2 and 3, so every second row is striped.
            int rowIdx = (int)(y / 28f);
            if (rowIdx % 2 == 1)
            {
                var stripe = Ui.Panel(parent, "Stripe", new Color(1f, 1f, 1f, 0.025f));
                Ui.Place(stripe, 8, y - 3, w - 16, 28);
            }

            for (int i = 0; i < cols.Length; i++)
            {
                var c = cols[i];
                float width = cw * c.Item2;
                // The first four cells pass true as the label's last flag, as headings do. Every
                // cell is cut off with an ellipsis, and the row divider sits Pad below y.
                bool bold = i <= 3;
                var txt = Ui.Label(parent, c.Item1, 14.5f, c.Item3, TextAlignmentOptions.TopLeft, false, bold);
                Ui.Place(txt, cx, y, width, 24).overflowMode = TextOverflowModes.Ellipsis;
                cx += width;
            }
            Ui.Place(Ui.Panel(parent, "RLine", Ui.Accent(0.1f)), 14, y + Pad, cw, 1);
        }

        private static void StepperRow(Transform parent, float x, float y, float w, string label, string desc, string val, Action down, Action up)
        {
            // Right-aligned control 210 wide: "<" at its left edge, ">" at its right, and a value
            // box of 210-68-8 = 134 between them. The label and description take the remaining
            // width minus 14. The divider sits 52 below y, so rows stacked at steps of 54 leave a
            // gap of 2.
            float boxW = 210f;
            float btnW = 34f;
            Ui.Place(Ui.Label(parent, label, 16f, Ui.Ink, TextAlignmentOptions.TopLeft, false, true), x, y + 3, w - boxW - 14, 22);
            Ui.Place(Ui.Label(parent, desc, 12.5f, Ui.InkSoft, TextAlignmentOptions.TopLeft, false, false), x, y + Pad, w - boxW - 14, 18).overflowMode = TextOverflowModes.Ellipsis;
            float boxX = x + w - boxW;
            var leftBtn = Ui.MenuButton(parent, "<", 16f, down);
            Ui.Place(leftBtn.Fill, boxX, y + 8, btnW, 34);
            var rightBtn = Ui.MenuButton(parent, ">", 16f, up);
            Ui.Place(rightBtn.Fill, boxX + boxW - btnW, y + 8, btnW, 34);
            var vBox = Ui.Place(Ui.Panel(parent, "Val", Ui.Window), boxX + btnW + 4, y + 8, boxW - btnW * 2 - 8, 34);
            Ui.Frame(vBox.transform, Ui.Line, 1.5f);
            var valueLbl = Ui.Label(vBox.transform, val, 15f, Ui.Main, TextAlignmentOptions.Center, false, true);
            Ui.Stretch(valueLbl.rectTransform);
            Ui.Place(Ui.Panel(parent, "Div", Ui.Accent(0.1f)), x, y + 52, w, 1);
        }

        private static TMP_InputField CreateInputField(Transform parent, float x, float y, float w, float h, string value, string placeholder, Action<string> onChanged)
        {
            // Builds a TMP input field by hand: a framed panel, a viewport inset by 8 horizontally
            // and 4 vertically, and a placeholder and a text label, both stretched to fill the
            // viewport.
            var box = Ui.Place(Ui.Panel(parent, "Input", Ui.Window), x, y, w, h);
            box.raycastTarget = true;
            Ui.Frame(box.transform, Ui.Line, 1.5f);

            var area = Ui.Empty(box.transform, "Area");
            Ui.Stretch(area);
            area.offsetMin = new Vector2(8, 4);
            area.offsetMax = new Vector2(-8, -4);

            var phTxt = Ui.Label(area, placeholder, 14f, Ui.InkFaint, TextAlignmentOptions.MidlineLeft, false, false);
            Ui.Stretch(phTxt.rectTransform);

            var textComp = Ui.Label(area, value ?? "", 14f, Ui.Main, TextAlignmentOptions.MidlineLeft, false, false);
            Ui.Stretch(textComp.rectTransform);

            var input = box.gameObject.AddComponent<TMP_InputField>();
            input.textViewport = area;
            input.textComponent = textComp;
            input.placeholder = phTxt;
            // The text is set before the listener is added, so filling in the stored value does
            // not call onChanged.
            input.characterLimit = 24;
            input.text = value ?? "";
            input.onValueChanged.AddListener(v => onChanged?.Invoke(v));
            return input;
        }

        /// <summary>
        /// Puts "+" in front of zero and positive values: 3.46 gives "+3.5" and -2.4 gives "-2.4".
        /// </summary>
        private static string FormatSign(float d) => (d >= 0 ? "+" : "") + d.ToString("0.0");

        private static string DeltaText(float diff, float baseVal, string unit)
        {
            // The percentage is relative to the baseline value and is 0 when the baseline's
            // magnitude is at most 0.01, so a near-zero base is never divided by. Examples: a diff
            // of 6 on base 60 gives "+6.0 FPS (+10%)"; a RAM diff of -120 on 2400 gives "-120 MB
            // (-5%)", MB values having no decimals.
            float pct = Mathf.Abs(baseVal) > 0.01f ? diff / baseVal * 100f : 0f;
            string sign = diff >= 0 ? "+" : "";
            string num = unit == "MB" ? $"{sign}{diff:0}" : $"{sign}{diff:0.0}";
            return $"{num} {unit} ({(pct >= 0 ? "+" : "")}{pct:0}%)";
        }

        // zone layout for the frametime graph
        private static Ui.GraphZone[] BuildGraphZones(BenchmarkReport r, GraphScope scope, out float totalSec)
        {
            // A single-phase scope yields one untinted zone across the full width.
            if (scope == GraphScope.Orbit || scope == GraphScope.Outside || scope == GraphScope.Inside || scope == GraphScope.ReturnOrbit)
            {
                var ps = scope == GraphScope.Orbit ? r.Orbit :
                        (scope == GraphScope.Outside ? r.Outside :
                        (scope == GraphScope.Inside ? r.Inside : r.ReturnOrbit));
                // The length is the phase's duration with a minimum of 1 second, which also covers
                // a missing phase.
                totalSec = Mathf.Max(1f, ps?.DurationSec ?? 1f);
                string zoneName = ps?.Name ?? scope.ToString();
                return new[] { new Ui.GraphZone { Label = zoneName.ToUpperInvariant(), StartSec = 0, EndSec = totalSec, StartFrac = 0f, EndFrac = 1f, Tint = Color.clear } };
            }

            // For ALL, phases that are missing or shorter than 0.1 s are dropped, and the rest are
            // placed back to back in run order. Example: orbit 10 s, outside 30 s and inside 40 s
            // give a total of 80 and fractions 0-0.125, 0.125-0.5 and 0.5-1.
            var zonesDefs = new[]
            {
                ("ORBIT", r.Orbit, new Color(Ui.Main.r, Ui.Main.g, Ui.Main.b, 0.03f)),
                ("OUTSIDE", r.Outside, new Color(Ui.Good.r, Ui.Good.g, Ui.Good.b, 0.04f)),
                ("INSIDE", r.Inside, new Color(Ui.Gold.r, Ui.Gold.g, Ui.Gold.b, 0.035f)),
                ("RETURN", r.ReturnOrbit, new Color(Ui.Main.r, Ui.Main.g, Ui.Main.b, 0.045f))
            }.Where(x => x.Item2 != null && x.Item2.DurationSec > 0.1f).ToList();

            // If no phase qualifies, a single OVERALL zone covers the overall duration, with a
            // minimum of 1 second.
            if (zonesDefs.Count == 0)
            {
                totalSec = Mathf.Max(1f, r.Overall.DurationSec);
                return new[] { new Ui.GraphZone { Label = "OVERALL", StartSec = 0, EndSec = totalSec, StartFrac = 0f, EndFrac = 1f, Tint = Color.clear } };
            }

            // totalSec is the sum of the durations kept, so the last zone ends at fraction 1 and
            // each zone starts where the previous one ended.
            totalSec = zonesDefs.Sum(x => x.Item2.DurationSec);
            var zones = new List<Ui.GraphZone>(zonesDefs.Count);
            float acc = 0f;
            foreach (var (lab, ps, tint) in zonesDefs)
            {
                float s = acc;
                float e = acc + ps.DurationSec;
                zones.Add(new Ui.GraphZone { Label = lab, StartSec = s, EndSec = e, StartFrac = s / totalSec, EndFrac = e / totalSec, Tint = tint });
                acc = e;
            }
            return zones.ToArray();
        }

        private static Color DeltaColor(float diff, bool higherBetter)
        {
            // Differences smaller than 0.05 in magnitude are neutral. Any other difference is good
            // when it goes in the preferred direction and shown as a warning otherwise.
            if (Mathf.Abs(diff) < 0.05f) return Ui.InkSoft;
            bool good = higherBetter ? diff > 0 : diff < 0;
            return good ? Ui.Good : Ui.Warn;
        }
    }
}
