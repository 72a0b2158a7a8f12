/*
 * Builds and drives a full-screen benchmark dashboard on a persistent Unity canvas with three
 * views: run setup, the results of one saved report, and a list of saved reports. Tick polls the
 * keyboard each frame to open or close it. Open and OpenResults reload the moon catalog or report
 * store and then redraw, and EnsureBuilt creates the window chrome only on first use. Rebuild is
 * the single redraw path: it clears the header, tab and body strips and refills them for the
 * current tab. Every button handler changes shared static state (_tab, _shown, _baseline,
 * _confirmDelete, _statusNote or a Settings value) and then calls Rebuild again.
 */
using System;
using System.Linq;
using BepInEx.Bootstrap;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;


namespace BelmeNia
{
    /// <summary>
    /// Benchmark terminal: setup, runs, browsable results and comparison history.
    /// Built once as a persistent modern UI.
    ///
    /// LAYOUT RULES:
    /// - Everything is a CHILD of _body (the content area) or an _win root.
    /// - Screen layouts accumulate explicit y offsets (`r`), so earlier sections
    ///   are never painted over by later ones.
    /// - Rebuild() always clears the header, tab and body strips.
    /// </summary>
    internal static partial class BenchUi
    {
        /// <summary>
        /// The three views; Rebuild's switch sends any value other than Run and Results to the
        /// history view.
        /// </summary>
        private enum Tab { Run, Results, History }

        /// <summary>
        /// Fixed window size in canvas units that every tab layout depends on: the body strip is
        /// 1580 − 2 × 26 = 1528 wide and 940 − 150 = 790 tall.
        /// </summary>
        private const float WinW = 1580f;
        private const float WinH = 940f;
        /// <summary>
        /// Outer margin, also reused as the 26-unit step between a section label and the content
        /// under it.
        /// </summary>
        private const float Pad = 26f;

        /// <summary>
        /// Created once by EnsureBuilt and kept across scene loads; a null check on it is how the
        /// code decides whether the chrome exists.
        /// </summary>
        private static Canvas _canvas;
        private static RectTransform _win;
        private static RectTransform _headerRow;   // title + theme + close
        private static RectTransform _tabRow;
        /// <summary>
        /// All children of this strip are destroyed on every Rebuild, so a body widget is only
        /// reachable between redraws through fields that Rebuild resets.
        /// </summary>
        private static RectTransform _body;        // CONTENT area below tabs

        private static Image _winBg;               // repainted on theme change
        /// <summary>
        /// Kept as fields together with _winBg and _tabLine because these chrome pieces are never
        /// rebuilt; Rebuild only recolours them after the theme is applied.
        /// </summary>
        private static Image _winFrame;
        private static Image _tabLine;

        /// <summary>
        /// The flag alone is not relied on; IsOpen also requires the canvas to exist and be active.
        /// </summary>
        private static bool _open;
        private static Tab _tab = Tab.Run;
        /// <summary>
        /// _shown is the report drawn on the Results tab; _baseline is the optional report it is
        /// compared with, and it is ignored whenever it equals _shown.
        /// </summary>
        private static BenchmarkReport _shown;
        private static BenchmarkReport _baseline;
        /// <summary>
        /// The Results tab shows the confirm state only when this equals the shown report, and most
        /// other actions reset it to null, so an armed delete never carries over.
        /// </summary>
        private static BenchmarkReport _confirmDelete;  // 2-step delete confirm
        /// <summary>
        /// One-line message drawn in the Results or History footer in place of the default text;
        /// cleared on open, on tab switch and by cancel.
        /// </summary>
        private static string _statusNote;
        /// <summary>
        /// Owned here so Rebuild can destroy the previous graph texture before the Results tab
        /// renders a new one.
        /// </summary>
        private static Texture2D _graphTex;
        /// <summary>
        /// Lets Tick detect typing in the run-label field; set to null whenever that widget is
        /// destroyed or the window closes.
        /// </summary>
        private static TMP_InputField _tagInput;

        internal static bool IsOpen => _open && _canvas != null && _canvas.gameObject.activeSelf;

        /// <summary>
        /// Per-frame keyboard poll, and the order of checks matters. While a run is active nothing
        /// is handled. Escape closes an open dashboard even while the tag field has focus. Only
        /// after that is the hotkey ignored during typing, so typing a letter that is bound as the
        /// hotkey does not toggle the window.
        /// </summary>
        internal static void Tick()
        {
            if (BenchRunner.Running) return;
            var kb = Keyboard.current;
            // Keyboard.current is null when no keyboard device exists, so all key handling is
            // skipped.
            if (kb == null) return;

            if (IsOpen && kb.escapeKey.wasPressedThisFrame)
            {
                Close();
                return;
            }

            if (_tagInput != null && _tagInput.isFocused) return;

            // Key.None disables the hotkey. The toggle is honoured only in the scene named
            // MainMenu, while Escape works in any scene.
            var hk = Settings.Hotkey.Value;
            if (hk != Key.None && kb[hk].wasPressedThisFrame &&
                SceneManager.GetActiveScene().name == "MainMenu")
            {
                if (IsOpen) Close(); else Open();
            }
        }

        /// <summary>
        /// Opens on the tab that was last used. The catalog and store are reloaded first so the Run
        /// and History tabs reflect current moons and files. The first stored report is preselected
        /// only if nothing is shown yet.
        /// </summary>
        internal static void Open()
        {
            if (BenchRunner.Running) return; // never replace the active run's overlay (it hides the only Running indicator and orphans the screenshot capture)
            EnsureBuilt();
            MoonCatalog.Refresh();
            ReportStore.Reload();
            if (_shown == null && ReportStore.All.Count > 0) _shown = ReportStore.All[0];
            _open = true;
            // Opening always starts with no armed delete and no status message.
            _confirmDelete = null;
            _statusNote = null;
            _canvas.gameObject.SetActive(true);
            // Frees and shows the cursor so the dashboard can be used with the mouse.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            Rebuild();
        }

        /// <summary>
        /// Shows a finished run: it forces the Results tab and shows the given report, or else the
        /// first stored one. The completion note is set only when there is a report to show.
        /// </summary>
        internal static void OpenResults(BenchmarkReport report)
        {
            EnsureBuilt();
            ReportStore.Reload();
            _shown = report ?? (ReportStore.All.Count > 0 ? ReportStore.All[0] : null);

            // Auto-pick a baseline: the newest other run on the same moon
            if (_baseline == null && _shown != null && ReportStore.All.Count > 1)
            {
                // Fills the baseline only when none is chosen. Example: the shown run is on moon X
                // and the store holds [shown, a run on Y, an older run on X]; the query skips the
                // shown entry and the Y run and picks the older X run. With no other run on the
                // same moon the baseline stays null. Moon names are compared case-insensitively.
                _baseline = ReportStore.All.FirstOrDefault(r => r != _shown && string.Equals(r.MoonActual, _shown.MoonActual, StringComparison.OrdinalIgnoreCase));
            }

            _tab = Tab.Results;
            _open = true;
            _confirmDelete = null;
            _statusNote = _shown != null ? "BENCHMARK COMPLETE · LOG SAVED TO BepInEx/BelmeNia/runs/" : null;
            _canvas.gameObject.SetActive(true);
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            Rebuild();
        }

        /// <summary>
        /// Hides the canvas rather than destroying it, so the next Open reuses the chrome. The tag
        /// input reference is dropped so Tick does not treat a hidden field as focused.
        /// </summary>
        internal static void Close()
        {
            _open = false;
            _confirmDelete = null;
            _tagInput = null;
            if (_canvas != null) _canvas.gameObject.SetActive(false);
        }

        // ================================================================
        //  Chrome (built once; theme colours are reapplied in Rebuild)
        // ================================================================

        private static void EnsureBuilt()
        {
            // Makes building a one-time step; because DontDestroyOnLoad keeps the canvas alive
            // across scene changes, later calls return here.
            if (_canvas != null) return;

            Ui.Prepare();
            _canvas = Ui.Canvas("BelmeNia Dashboard", sort: 95);
            UnityEngine.Object.DontDestroyOnLoad(_canvas.gameObject);

            // Dark dim behind the window: the menu behind must not bleed through.
            var shade = Ui.Panel(_canvas.transform, "Shade", new Color(0f, 0f, 0f, 0.86f));
            shade.raycastTarget = true; // block clicks from reaching the decor Canvas
            Ui.Stretch(shade.rectTransform);

            var root = Ui.Root(_canvas.transform, "Root");
            _win = Ui.Empty(root, "Window");
            // Centre anchors, a centre pivot and a zero position keep the fixed 1580×940 window
            // centred in its parent.
            _win.anchorMin = _win.anchorMax = _win.pivot = new Vector2(0.5f, 0.5f);
            _win.sizeDelta = new Vector2(WinW, WinH);
            _win.anchoredPosition = Vector2.zero;

            _winBg = Ui.Panel(_win, "Bg", Ui.Window);
            Ui.Stretch(_winBg.rectTransform);

            // Scanlines overlay (CRT feel)
            var scanlines = Ui.Empty(_win, "Scanlines");
            var rawImg = scanlines.gameObject.AddComponent<RawImage>();
            Ui.Stretch(rawImg.rectTransform);
            rawImg.texture = Ui.ScanlineTexture();
            // A V range of WinH / 3 repeats the scanline texture about 313 times over the 940-unit
            // height.
            rawImg.uvRect = new Rect(0f, 0f, 1f, WinH / 3f);  // 1 tile = 3 px
            // Purely visual, so the overlay never intercepts clicks meant for the widgets.
            rawImg.raycastTarget = false;
            _winFrame = Ui.Frame(_win, Ui.Line, 2f);

            // Fixed strips stacked inside the window, with y growing downward: header at 16 (44
            // tall), tabs at 68, the accent line at 112, and the body from 124 down to 914. That
            // leaves a 26-unit bottom margin equal to Pad.
            _headerRow = Ui.Place(Ui.Empty(_win, "Header"), Pad, 16f, WinW - Pad * 2f, 44f);
            _tabRow    = Ui.Place(Ui.Empty(_win, "Tabs"), Pad, 68f, WinW - Pad * 2f, 38f);
            _tabLine   = Ui.Place(Ui.Panel(_win, "Line", Ui.Accent(0.32f)), Pad, 112f, WinW - Pad * 2f, 1f);
            _body      = Ui.Place(Ui.Empty(_win, "Body"), Pad, 124f, WinW - Pad * 2f, WinH - 150f);
        }

        /// <summary>
        /// Destroys every child of a strip, walking from the last index down. Unity's Destroy takes
        /// effect at the end of the frame, so the old widgets still exist while Rebuild creates
        /// their replacements in the same frame.
        /// </summary>
        private static void Clear(RectTransform t)
        {
            for (int i = t.childCount - 1; i >= 0; i--)
                UnityEngine.Object.Destroy(t.GetChild(i).gameObject);
        }

        // ================================================================
        //  Header + tab bar (in their STRIPS; body is rebuilt per tab)
        // ================================================================

        private static void Rebuild()
        {
            // Single redraw path, called after every state change. It reapplies the theme to the
            // persistent chrome, drops references to widgets that are about to be destroyed, and
            // clears the three strips. It then redraws the header and tabs and builds the current
            // tab's body. It returns quietly if the chrome was never built.
            if (_canvas == null) return;
            Ui.ApplyTheme();
            if (_winBg != null) _winBg.color = Ui.Window;
            if (_winFrame != null) _winFrame.color = Ui.Line;
            if (_tabLine != null) _tabLine.color = Ui.Accent(0.32f);
            _tagInput = null; // body input fields are destroyed with the body
            // Each Results build renders a new Texture2D, and textures are not reclaimed by the
            // garbage collector, so the previous one is destroyed here before any body is rebuilt.
            if (_graphTex != null) { UnityEngine.Object.Destroy(_graphTex); _graphTex = null; }

            Clear(_headerRow);
            Clear(_tabRow);
            Clear(_body);

            // Header width is 1528, and the right-side controls are positioned from it: the system
            // line at 568 (620 wide), the theme button at 1204 (172 wide), and the close button at
            // 1386 (142 wide), ending flush at 1528.
            float iw = _headerRow.sizeDelta.x;

            // Header strip: title / system line / theme + close.
            var title = Ui.Label(_headerRow, "> BELMENIA  ·  v1.0.0", 24f, Ui.Main, TextAlignmentOptions.TopLeft);
            Ui.Place(title, 0f, 6f, 600f, 32f).characterSpacing = 3f;

            // Shows the GPU name, the current screen size and the number of plugins loaded by
            // BepInEx. It is rebuilt on each redraw, so a resolution change appears after the next
            // Rebuild.
            var sysInfo = Ui.Label(_headerRow, string.Format("{0}  {1}  {2}x{3}  {4}  {5} MODS", 
                SystemInfo.graphicsDeviceName, "·", Screen.width, Screen.height, "·", Chainloader.PluginInfos.Count), 
                13f, Ui.InkSoft, TextAlignmentOptions.Right);
            Ui.Place(sysInfo, iw - 960f, 12f, 620f, 22f).overflowMode = TextOverflowModes.Ellipsis;

            // Three-way label: any theme value other than the two named ones is shown as CYAN.
            string themeLabel = Settings.Theme.Value == BenchTheme.Original ? "ORIGINAL"
                               : Settings.Theme.Value == BenchTheme.TerminalGreen ? "GREEN" : "CYAN";
            var btnTheme = Ui.MenuButton(_headerRow, "THEME: " + themeLabel, 13f, () =>
            {
                // Cycles to the next enum value and wraps: with three values, index 2 becomes (2 +
                // 1) % 3 = 0. An unknown current value gives index −1 and moves to the first
                // value. The HUD is recoloured at once, then the dashboard is redrawn with the new
                // theme.
                var all = (BenchTheme[])Enum.GetValues(typeof(BenchTheme));
                int idx = Array.IndexOf(all, Settings.Theme.Value);
                Settings.Theme.Value = all[(idx + 1) % all.Length];
                BenchHud.ApplyThemeNow();
                Rebuild();
            });
            Ui.Place(btnTheme.Fill, iw - 324f, 2f, 172f, 38f);

            // Passes Close directly, so clicking behaves exactly like Escape.
            var btnClose = Ui.MenuButton(_headerRow, "CLOSE [ESC]", 14f, Close);
            Ui.Place(btnClose.Fill, iw - 142f, 2f, 142f, 38f);

            // Tab strip.
            var tabs = new (Tab t, string label)[] {
                (Tab.Run, "RUN BENCHMARK"),
                (Tab.Results, "RESULTS"),
                (Tab.History, $"HISTORY ({ReportStore.All.Count})")
            };
            // Tab buttons run left to right at a 220-unit pitch (210 wide plus a 10-unit gap). The
            // history label carries the stored report count, refreshed on each Rebuild.
            float tx = 0f;
            // The foreach deconstruction gives each iteration its own t, so each button's lambda
            // switches to its own tab. Switching also discards an armed delete and the status
            // note.
            foreach (var (t, label) in tabs)
            {
                bool active = _tab == t;
                var b = Ui.MenuButton(_tabRow, label, 14f, () =>
                {
                    _tab = t;
                    _confirmDelete = null;
                    _statusNote = null;
                    Rebuild();
                }, active);
                Ui.Place(b.Fill, tx, 0f, 210f, 36f);
                tx += 220f;
            }

            // Only the current tab's body is built; History is the default branch.
            switch (_tab)
            {
                case Tab.Run: BuildRunTab(); break;
                case Tab.Results: BuildResultsTab(); break;
                default: BuildHistoryTab(); break;
            }
        }

        // ================================================================
        //  Run tab (presets, parameters, moons, start) — y accumulates `r`
        // ================================================================

        private static void BuildRunTab()
        {
            // Builds the setup screen. A 630-wide left column holds presets, parameters, a queue
            // summary and the start button, and a right column holds the moon picker. Each control
            // writes a Settings value and calls Rebuild, so the screen always reflects the saved
            // settings. Vertical positions in the left column accumulate in r.
            float LeftX = 0f;
            float iw = _body.sizeDelta.x;
            float ih = _body.sizeDelta.y;
            const float LeftW = 630f;
            // The right column starts at 630 + 26 = 656 and, with the 1528-wide body, is 872 wide.
            float RightX = LeftW + Pad;
            float RightW = iw - RightX;

            // Section 1: presets
            var l1 = Ui.Label(_body, "1. SELECT PRESET", 14f, Ui.Main, TextAlignmentOptions.TopLeft);
            Ui.Place(l1, LeftX, 0f, LeftW, 20f).characterSpacing = 3f;

            var presets = new BenchPreset[] { 
                BenchPreset.Quick, BenchPreset.Standard, BenchPreset.Stress, BenchPreset.OrbitOnly 
            };
            float presetY = Pad; // Starting y position
            // Two preset cards per row, each (630 − 12) / 2 = 309 wide with a 12-unit gap.
            float cardW = (LeftW - 12f) / 2f;
            float cardH = 74f;
            for (int i = 0; i < presets.Length; i++)
            {
                var p = presets[i];
                var presetTiming = Settings.GetTiming(p);
                bool active = Settings.Preset.Value == p;

                // Grid placement from the index: i % 2 picks the column and i / 2 the row. For i =
                // 3: x = 309 + 12 = 321, y = 26 + 1 × (74 + 8) = 108.
                float cx = LeftX + (i % 2) * (cardW + 12f);
                float cy = presetY + (i / 2) * (cardH + 8f);

                // The button is created without text; its labels are added as children below. p is
                // a fresh local per iteration, so each card selects its own preset.
                var card = Ui.MenuButton(_body, "", 14f, () =>
                {
                    Settings.Preset.Value = p;
                    Rebuild();
                });
                // Selection is shown only by overriding the button's colours after creation and
                // reapplying them.
                card.Normal = active ? Ui.Accent(0.18f) : Ui.Surface;
                card.Hover = active ? Ui.Accent(0.28f) : Ui.SurfaceHover;
                card.FrameNormal = active ? Ui.Main : Ui.Line;
                card.FrameHover = Ui.Main;
                card.Apply(false);
                Ui.Place(card.Fill, cx, cy, cardW, cardH);

                var lbl = Ui.Label(card.Fill.transform, presetTiming.Label + (active ? "  [SELECTED]" : ""), 
                    15f, active ? Ui.Main : Ui.Ink, TextAlignmentOptions.TopLeft);
                Ui.Place(lbl, 12f, 8f, cardW - 24f, 20f);

                var sum = Ui.Label(card.Fill.transform, presetTiming.Summary, 11.5f, Ui.InkSoft, TextAlignmentOptions.TopLeft, true);
                Ui.Place(sum, 12f, 32f, cardW - 24f, 36f);
            }

            // Sets the cursor below the last card row: 26 + (4 / 2) × 82 + 14 = 204. The integer
            // division counts only full rows, so this offset clears the cards only when the preset
            // count is even, as it is with four.
            float r = presetY + (presets.Length / 2) * (cardH + 8f) + 14f;

            // Section 2: parameters (left column)
            var l2 = Ui.Label(_body, "2. BENCHMARK PARAMETERS", 14f, Ui.Main, TextAlignmentOptions.TopLeft);
            Ui.Place(l2, LeftX, r, LeftW, 20f).characterSpacing = 3f;
            // Each parameter row below takes 60 units: label at r + 4, description at r + 26,
            // control at r + 8 and divider at r + 52.
            r += Pad;

            // Weather
            var weathers = (BenchWeather[])Enum.GetValues(typeof(BenchWeather));
            // Position of the saved weather in enum order. The stepper closures step from it with
            // wraparound, and Rebuild recomputes it after each click.
            int wIdx = Array.IndexOf(weathers, Settings.Weather.Value);
            // Adding Length − 1 before the modulo steps backwards without a negative result: from
            // index 0 of three values, (0 + 3 − 1) % 3 = 2, the last value. An unknown value
            // (index −1) moves to the first value on the forward step.
            StepperRow(_body, LeftX, r, LeftW, "Weather override",
                "Force clear or heavy weather for identical runs.",
                Settings.Weather.Value.ToString().ToUpperInvariant(),
                () => { Settings.Weather.Value = weathers[(wIdx + weathers.Length - 1) % weathers.Length]; Rebuild(); },
                () => { Settings.Weather.Value = weathers[(wIdx + 1) % weathers.Length]; Rebuild(); });
            r += 60f;

            // Seed (fair comparisons)
            StepperRow(_body, LeftX, r, LeftW - 108f, "Fixed map seed",
                "Same seed = identical dungeon layout for fair comparisons.",
                Settings.Seed.Value.ToString(),
                () => { Settings.Seed.Value = Mathf.Max(1, Settings.Seed.Value - 1000); Rebuild(); },
                () => { Settings.Seed.Value = Mathf.Min(99_999_999, Settings.Seed.Value + 1000); Rebuild(); });

            // Random seed button
            var btnRand = Ui.MenuButton(_body, "RANDOM", 13f, () =>
            {
                // Gives a seed from 10000 to 999998, because Range's integer upper bound is
                // exclusive. The steppers above move the seed by 1000 and clamp it to
                // 1…99,999,999. Their row is 108 units narrower to make room for this button.
                Settings.Seed.Value = UnityEngine.Random.Range(10000, 999999);
                Rebuild();
            });
            // Fills the 108-unit gap at the right of the narrowed seed stepper with a 98-wide
            // button.
            Ui.Place(btnRand.Fill, LeftW - 98f, r + 8f, 98f, 34f);
            r += 60f;

            // Game Rules (BaconGameRules mod option toggle)
            bool grAvail = Chainloader.PluginInfos.ContainsKey("bacongamerules");
            bool incRules = Settings.IncludeGameRules.Value;

            var rulesLabel = Ui.Label(_body, "Game rules (mines / spawns)", 15f, Ui.Ink, TextAlignmentOptions.TopLeft);
            Ui.Place(rulesLabel, LeftX, r+4f, LeftW - 210f, 20f);

            // Three descriptions: plugin absent, or present with the setting on or off. The saved
            // setting is kept when the plugin is missing, but the label and the queue summary
            // count it as on only when the plugin is present.
            string rulesDesc = grAvail
                ? (incRules ? "ON: includes active BaconGameRules (more mines/spawns) for stress testing."
                            : "OFF: isolated from BaconGameRules (pure vanilla mines, traps & spawns).")
                : "This option works with BaconGameRules. Without it, the game's own rules always apply.";

            var rulesDesc1 = Ui.Label(_body, rulesDesc, 11.5f, Ui.InkSoft, TextAlignmentOptions.TopLeft, false);
            Ui.Place(rulesDesc1, LeftX, r+Pad, LeftW - 210f, 18f).overflowMode = TextOverflowModes.Ellipsis;

            bool rulesOn = incRules;
            // The two trailing arguments are the filled and enabled flags, so the button is
            // clickable only when the plugin is loaded. A click flips the value captured when the
            // tab was built.
            var btnRules = Ui.MenuButton(_body,
                !grAvail ? "NEEDS BACONGAMERULES" : (rulesOn ? "INCLUDE (STRESS)" : "VANILLA (CLEAN)"),
                12f, () => { Settings.IncludeGameRules.Value = !incRules; Rebuild(); }, false, grAvail);
            // Gold styling marks the stress setting and is applied only when the setting will take
            // effect.
            if (grAvail && rulesOn)
            {
                btnRules.Normal = new Color(Ui.Gold.r, Ui.Gold.g, Ui.Gold.b, 0.22f);
                btnRules.Hover = new Color(Ui.Gold.r, Ui.Gold.g, Ui.Gold.b, 0.34f);
                btnRules.FrameNormal = btnRules.FrameHover = Ui.Gold;
                btnRules.Apply(false);
                if (btnRules.Label != null) btnRules.Label.color = Ui.Gold;
            }
            Ui.Place(btnRules.Fill, LeftW - 196f, r+8f, 196f, 34f);

            var gDiv = Ui.Panel(_body, "Div", Ui.Accent(0.08f));
            Ui.Place(gDiv, LeftX, r+52f, LeftW, 1f);
            r += 60f;

            // Camera Pan
            bool pan = Settings.CameraPan.Value;
            var lPan = Ui.Label(_body, "Smooth camera pan", 15f, Ui.Ink, TextAlignmentOptions.TopLeft);
            Ui.Place(lPan, LeftX, r + 4f, LeftW - 180f, 20f);
            var dPan = Ui.Label(_body, "Gently rotates view so culling, lights & shadows are realistically tested.", 
                11.5f, Ui.InkSoft, TextAlignmentOptions.TopLeft);
            Ui.Place(dPan, LeftX, r + Pad, LeftW - 180f, 18f);

            // Same toggle pattern as the rules button: the closure flips the value read at build
            // time and redraws. The accent colours below mark the ON state.
            var btnPan = Ui.MenuButton(_body, pan ? "ON" : "OFF", 14f, () =>
            {
                Settings.CameraPan.Value = !pan;
                Rebuild();
            }, false, true);
            // Override colors if pan is on
            if (pan)
            {
                btnPan.Normal = Ui.Accent(0.18f);
                btnPan.Hover = Ui.Accent(0.30f);
                btnPan.FrameNormal = btnPan.FrameHover = Ui.Main;
                btnPan.Apply(false);
                if (btnPan.Label != null) btnPan.Label.color = Ui.Main;
            }
            Ui.Place(btnPan.Fill, LeftW - 160f, r + 8f, 160f, 34f);

            var div = Ui.Panel(_body, "Div", Ui.Accent(0.08f));
            Ui.Place(div, LeftX, r + 52f, LeftW, 1f);
            r += 60f;

            // Run Label (Before, After, AllModded...)
            var lTag = Ui.Label(_body, "Run label (optional)", 15f, Ui.Ink, TextAlignmentOptions.TopLeft);
            Ui.Place(lTag, LeftX, r + 4f, 240f, 20f);
            var hTag = Ui.Label(_body, "e.g. Before, After, AllModded, Stress", 11.5f, Ui.InkSoft, TextAlignmentOptions.TopLeft);
            Ui.Place(hTag, LeftX, r+Pad, 320f, 18f);

            // The returned field is stored so Tick can see when it has focus. Each keystroke
            // writes the setting at once, there is no separate save step, and the field is limited
            // to 24 characters.
            _tagInput = CreateInputField(_body, LeftW - 280f, r + 8f, 280f, 34f, Settings.RunTag.Value, "Optional tag...", v => { Settings.RunTag.Value = v; });
            r += 60f;

            // Live safety summary (below parameters)
            var moonsList = Settings.SelectedMoonList();
            var timing = Settings.GetTiming(Settings.Preset.Value);
            // One moon shows its name in upper case; otherwise the count plus the first three
            // names, with "..." when there are more. Example with five moons A–E: "5 MOONS (A, B,
            // C...)". An empty list yields "0 MOONS ()".
            string moonSummary = moonsList.Count == 1
                ? moonsList[0].ToUpperInvariant()
                : $"{moonsList.Count} MOONS ({string.Join(", ", moonsList.Take(3))}{(moonsList.Count > 3 ? "..." : "")})";

            var safety = Ui.Panel(_body, "Safety", Ui.Surface);
            Ui.Place(safety, LeftX, r + 4f, LeftW, 66f);
            Ui.Frame(safety.transform, Ui.Line, 1f);
            // The abort hint prints the configured hotkey's enum name.
            var safetyText = Ui.Label(safety.transform,
                "QUEUE: " + timing.Label + "  ·  " + moonSummary + "  ·  " + (grAvail && rulesOn ? "GAME RULES ON" : "VANILLA RULES") + "\n" +
                $"Uses isolated temp save (LCSaveFileBaconBench) — real saves 1-3 are never touched. Press [{Settings.Hotkey.Value}] anytime to abort.",
                12f, Ui.InkSoft, TextAlignmentOptions.TopLeft, true);
            Ui.Place(safetyText, 12f, 10f, LeftW - 24f, 50f);


            // Starting requires the main-menu scene with no round instance alive; otherwise the
            // start button is disabled and asks the player to return to the menu.
            bool atMenu = SceneManager.GetActiveScene().name == "MainMenu" && StartOfRound.Instance == null;
            // The moon count appears in the label only when more than one moon is queued and the
            // preset lands on moons.
            string startLabel = atMenu
                ? (moonsList.Count > 1 && timing.LandOnMoon
                    ? $"START BENCHMARK ({moonsList.Count} MOONS)"
                    : "START BENCHMARK")
                : "RETURN TO MAIN MENU TO RUN";
            var btnStart = Ui.MenuButton(_body, startLabel, 19f, BenchRunner.StartRun, filled: atMenu, enabled: atMenu);
            // Anchored to the bottom of the body (790 − 58 = 732) rather than to r, so it stays
            // put however tall the parameter sections grow.
            Ui.Place(btnStart.Fill, 0f, ih - 58f, LeftW, 54f);

            // ---------------- Moon list (grid) ----------------
            var moons = MoonCatalog.All;
            int selectedCount = moonsList.Count;
            int moddedCount = moons.Count(m => m.Modded);

            // The counts come from the catalog as loaded at Open or by REFRESH, and from the saved
            // selection.
            var l3 = Ui.Label(_body, $"3. CHOOSE MOONS  {"·"}  {selectedCount} SELECTED OF {moons.Count} ({moddedCount} MODDED)", 14f, Ui.Main, TextAlignmentOptions.TopLeft);
            Ui.Place(l3, RightX, LeftX, RightW, 20f).characterSpacing = 2.5f;

            // Quick selection buttons row
            float qx = RightX;
            // Local helper that places quick-selection buttons in one row at y 26, advancing the
            // shared x cursor qx by each button's width plus an 8-unit gap.
            void QButton(string label, float bw, Action onClick)
            {
                var b = Ui.MenuButton(_body, label, 12.5f, onClick);
                Ui.Place(b.Fill, qx, Pad, bw, 30f);
                qx += bw + 8f;
            }
            // Selects every catalog moon except company entries.
            QButton($"ALL MOONS ({moons.Count(m => !m.IsCompany)})", 156f, () =>
            {
                Settings.SetSelectedMoons(moons.Where(m => !m.IsCompany).Select(m => m.Query));
                Rebuild();
            });
            QButton($"ALL MODDED ({moddedCount})", 152f, () =>
            {
                var modded = moons.Where(m => m.Modded).Select(m => m.Query).ToList();
                // Replaces the selection only when at least one modded moon exists, so an empty
                // modded set leaves the current queue unchanged.
                if (modded.Count > 0) Settings.SetSelectedMoons(modded);
                Rebuild();
            });
            // Selects the moons that are neither modded nor company entries.
            QButton("ALL VANILLA (11)", 146f, () =>
            {
                Settings.SetSelectedMoons(moons.Where(m => !m.Modded && !m.IsCompany).Select(m => m.Query));
                Rebuild();
            });
            QButton("RESET TO 1", 112f, () =>
            {
                // Resets the queue to a single moon, given by its query name.
                Settings.SetSelectedMoons(new[] { "Experimentation" });
                Rebuild();
            });
            // Rescans the moon catalog, then redraws with the new list.
            QButton("REFRESH", 92f, () => { MoonCatalog.Refresh(); Rebuild(); });

            var l4 = Ui.Label(_body, "Click moons to add/remove from the test queue (pick 1 moon, a custom list, all modded, or all moons).", 
                12f, Ui.InkSoft, TextAlignmentOptions.TopLeft);
            Ui.Place(l4, RightX, 62f, RightW, 18f);

            // Moon options grid (3 columns)
            int cols = 3;
            float moonGap = 9f;
            // Three equal columns with 9-unit gaps and 6 units spare: with the 872-wide column,
            // (872 − 18 − 6) / 3 ≈ 282.7 per card.
            float moonW = (RightW - moonGap * (cols - 1) - 6f) / cols;
            float moonH = 54f;
            // Ceiling division for the row count, e.g. 10 moons give (10 + 2) / 3 = 4 rows.
            int rows = (moons.Count + cols - 1) / cols;
            // Content height handed to the scroller so every row can be scrolled into view; for 4
            // rows, 4 × 63 + 12 = 264.
            float gridH = rows * (moonH + moonGap) + 12f;

            // Scrollable area holding the moon cards
            var moonScroll = Ui.Scroller(_body, RightX, 86f, RightW, ih - 86f, gridH);

            for (int i = 0; i < moons.Count; i++)
            {
                var m = moons[i];
                // Finds the moon's position in the ordered selection, comparing
                // case-insensitively. Selected cards show it as #1, #2 and so on, which makes the
                // queue order visible.
                int idx = -1;
                for (int j = 0; j < selectedCount; j++)
                {
                    if (string.Equals(moonsList[j], m.Query, StringComparison.OrdinalIgnoreCase))
                    {
                        idx = j;
                        break;
                    }
                }
                bool selected = idx >= 0;

                // Card position inside the scroll content from its index: i % 3 is the column and
                // i / 3 the row.
                float gx = (i % cols) * (moonW + moonGap);
                float gy = (i / cols) * (moonH + moonGap);

                var card = Ui.MenuButton(moonScroll, "", 14f, () =>
                {
                    // Adds this moon to the saved selection or removes it; m is per iteration, so
                    // each card toggles its own moon.
                    Settings.ToggleMoon(m.Query);
                    Rebuild();
                });

                card.Normal = selected ? Ui.Accent(0.22f) : Ui.Surface;
                card.Hover = selected ? Ui.Accent(0.32f) : Ui.SurfaceHover;
                // Frame colour priority: selected, then modded (translucent gold), then the
                // default line colour.
                card.FrameNormal = selected ? Ui.Main : (m.Modded ? new Color(Ui.Gold.r, Ui.Gold.g, Ui.Gold.b, 0.45f) : Ui.Line);
                card.FrameHover = Ui.Main;
                card.Apply(false);
                Ui.Place(card.Fill, gx, gy, moonW, moonH);

                var lblName = Ui.Label(card.Fill.transform, m.Display, 14f, selected ? Ui.Main : Ui.Ink, TextAlignmentOptions.TopLeft);
                Ui.Place(lblName, 10f, 7f, moonW - 44f, 20f).overflowMode = TextOverflowModes.Ellipsis;

                if (selected)
                {
                    var lblIdx = Ui.Label(card.Fill.transform, $"#{idx + 1}", 13f, Ui.Main, TextAlignmentOptions.TopRight);
                    Ui.Place(lblIdx, moonW - 44f, 8f, 34f, 18f);
                }

                // A moon flagged both modded and company is labelled as modded.
                string typeStr = m.Modded ? "MODDED MOON" : (m.IsCompany ? "COMPANY" : "VANILLA");
                var lblType = Ui.Label(card.Fill.transform, typeStr, 11f, 
                    m.Modded ? Ui.Gold : Ui.InkFaint, TextAlignmentOptions.TopLeft);
                Ui.Place(lblType, 10f, 30f, moonW - 20f, 16f);
            }
        }

        // ================================================================
        //  Results tab: hero summary, fps graph, phase + memory tables
        // ================================================================

        private static void BuildResultsTab()
        {
            // Draws one report: an identity line with action buttons, five summary cards, a
            // frametime graph, and two tables (phases or per-moon stats on the left, memory stages
            // on the right). When a baseline other than the shown report exists, deltas and the
            // baseline curve are added. Sections stack downward from y 54, and the footer sits 22
            // units above the body bottom.
            float iw = _body.sizeDelta.x;
            float ih = _body.sizeDelta.y;

            // Falls back to the first stored report. If the store is empty, it draws an
            // instruction message and stops.
            if (_shown == null && ReportStore.All.Count > 0) _shown = ReportStore.All[0];
            if (_shown == null)
            {
                var empty = Ui.Label(_body, "No benchmark runs saved yet.\nOpen RUN BENCHMARK, pick a preset & moon(s), and click START BENCHMARK.", 
                    20f, Ui.InkSoft, TextAlignmentOptions.Center, true);
                Ui.Stretch(empty.rectTransform);
                return;
            }

            var r = _shown;
            // A baseline equal to the shown report is treated as none, so a run is never compared
            // with itself.
            var baseRun = _baseline != null && _baseline != r ? _baseline : null;
            // The confirm buttons appear only when the armed delete targets this report.
            bool confirming = _confirmDelete == r;

            // Slim top row: identity + (right aligned) actions.
            string ident = $"{r.Preset}  {"·"}  {r.MoonActual.ToUpperInvariant()}  {"·"}  {r.Weather.ToUpperInvariant()}  {"·"}  SEED {r.Seed}  {"·"}  {r.GameRules.ToUpperInvariant()}";
            // A run tag, if present, is prefixed in brackets.
            if (!string.IsNullOrEmpty(r.Tag)) ident = "[" + r.Tag.ToUpperInvariant() + "]  " + ident;
            var idLabel = Ui.Label(_body, ident, 15.5f, Ui.Main, TextAlignmentOptions.TopLeft);
            // Leaves 700 units on the right for the action buttons.
            Ui.Place(idLabel, 0f, 4f, iw - 700f, 24f).overflowMode = TextOverflowModes.Ellipsis;

            var whoSys = Ui.Label(_body, 
                $"{r.Timestamp}  {"·"}  {r.Cpu}  {"·"}  {r.Gpu} @ {r.Resolution} ({r.ModCount} mods)", 
                12f, Ui.InkSoft, TextAlignmentOptions.TopLeft);
            Ui.Place(whoSys, 0f, 28f, iw - 700f, 18f).overflowMode = TextOverflowModes.Ellipsis;

            float rx = iw;
            // Lays buttons out from the right edge leftwards. Each call subtracts the button's
            // width, places it, then subtracts an 8-unit gap, so the first call is rightmost. For
            // example, DELETE spans 1436–1528 and the next button ends at 1428.
            BenchButton BtnRight(string label, float bw, Action onClick, bool filled = false)
            {
                rx -= bw;
                var b = Ui.MenuButton(_body, label, 13f, onClick, filled);
                Ui.Place(b.Fill, rx, 2f, bw, 36f);
                rx -= 8f;
                return b;
            }

            if (confirming)
            {
                // Second click of the delete flow. It clears the baseline if that is the deleted
                // run, removes the report through the store, and then shows the first remaining
                // report or nothing.
                var del = BtnRight("CONFIRM DELETE", 160f, () =>
                {
                    var target = r;
                    if (_baseline == target) _baseline = null;
                    _confirmDelete = null;
                    ReportStore.Delete(target);
                    _shown = ReportStore.All.Count > 0 ? ReportStore.All[0] : null;
                    _statusNote = "BENCHMARK RUN DELETED";
                    Rebuild();
                }, filled: true);
                // The armed delete fill is 85% of the way from the window colour to the warning
                // colour.
                del.Normal = Color.Lerp(Ui.Window, Ui.Warn, 0.85f);
                del.Hover = Ui.Warn;
                del.FrameNormal = del.FrameHover = Ui.Warn;
                del.Apply(false);
                BtnRight("CANCEL", 92f, () =>
                {
                    _confirmDelete = null; _statusNote = null; Rebuild();
                });
            }
            else
            {
                // The first click only arms the delete and shows the confirmation hint; nothing is
                // removed yet.
                var del = BtnRight("DELETE", 92f, () =>
                {
                    _confirmDelete = r;
                    _statusNote = "CLICK CONFIRM TO PERMANENTLY DELETE THIS RUN";
                    Rebuild();
                });
                del.Normal = new Color(Ui.Warn.r, Ui.Warn.g, Ui.Warn.b, 0.12f);
                del.Hover = new Color(Ui.Warn.r, Ui.Warn.g, Ui.Warn.b, 0.26f);
                del.FrameNormal = del.FrameHover = Ui.Warn;
                del.Apply(false);
                if (del.Label != null) del.Label.color = Ui.Warn;
            }
            // Offered only when the report has a log path; the path goes to the system clipboard.
            if (!string.IsNullOrEmpty(r.LogPath))
                BtnRight("COPY LOG PATH", 148f, () => 
                { 
                    _confirmDelete = null; 
                    GUIUtility.systemCopyBuffer = r.LogPath; 
                    _statusNote = "LOG PATH COPIED · " + r.LogPath; 
                    Rebuild(); 
                });
            // Copies a Markdown summary that includes the comparison when a baseline is active;
            // the footer note says which variant was copied.
            BtnRight("COPY REPORT", 136f, () =>
            {
                _confirmDelete = null;
                GUIUtility.systemCopyBuffer = ReportStore.FormatMarkdown(r, baseRun);
                _statusNote = baseRun != null ? "BEFORE/AFTER MARKDOWN REPORT COPIED (READY FOR DISCORD)" : "MARKDOWN BENCHMARK REPORT COPIED (READY FOR DISCORD)";
                Rebuild();
            }, filled: true);

            // Comparison is offered only when at least two reports exist.
            if (ReportStore.All.Count > 1)
            {
                // Without a tag, the label takes five characters from index 11 of the baseline's
                // timestamp string.
                string baseLabel = baseRun != null 
                    ? "VS: " + (string.IsNullOrEmpty(baseRun.Tag) ? baseRun.Timestamp.Substring(11, 5) : baseRun.Tag) 
                    : "COMPARE: OFF";
                var btnBase = BtnRight(baseLabel, 170f, () =>
                {
                    _confirmDelete = null;
                    // Each click advances through the other reports in store order and then
                    // switches comparison off. With others [A, B] the cycle is off → A → B → off.
                    // A baseline that is no longer in the list also switches it off.
                    var others = ReportStore.All.Where(x => x != r).ToList();
                    if (others.Count == 0) _baseline = null;
                    else if (_baseline == null) _baseline = others[0];
                    else
                    {
                        int idx = others.IndexOf(_baseline);
                        _baseline = (idx < 0 || idx + 1 >= others.Count) ? null : others[idx + 1];
                    }
                    Rebuild();
                });
                if (baseRun != null)
                {
                    btnBase.Normal = Ui.Accent(0.18f);
                    btnBase.Hover = Ui.Accent(0.30f);
                    btnBase.FrameNormal = btnBase.FrameHover = Ui.Main;
                    btnBase.Apply(false);
                    if (btnBase.Label != null) btnBase.Label.color = Ui.Main;
                }
            }

            // Hero cards
            float y = 54f;
            float gap = 12f;
            // Five cards with four 12-unit gaps, (1528 − 48) / 5 = 296 wide, at x multiples of
            // 308. DeltaColor treats higher FPS and lower RAM or load time as better. The landing
            // delta text appears only when both runs landed, because an orbit-only run has a load
            // time of zero.
            float cardW = (iw - gap * 4f) / 5f;
            float cardH = 102f;

            // 1. Avg FPS
            HeroCard(0f, y, cardW, cardH, "AVERAGE FPS",
                $"{r.Overall.AvgFps:0.0}",
                $"Avg {r.Overall.AvgMs:0.0} ms  {"·"}  Med {r.Overall.MedianFps:0.0}",
                baseRun != null ? DeltaText(r.Overall.AvgFps - baseRun.Overall.AvgFps, baseRun.Overall.AvgFps, "FPS") : null,
                baseRun != null ? DeltaColor(r.Overall.AvgFps - baseRun.Overall.AvgFps, true) : Ui.Main);

            // 2. 1% Low FPS
            HeroCard(1f * (cardW + gap), y, cardW, cardH, "1% LOW FPS",
                $"{r.Overall.Low1Fps:0.0}",
                $"P99 {r.Overall.P99Ms:0.0} ms  {"·"}  >33ms: {r.Overall.Over33Ms}",
                baseRun != null ? DeltaText(r.Overall.Low1Fps - baseRun.Overall.Low1Fps, baseRun.Overall.Low1Fps, "FPS") : null,
                baseRun != null ? DeltaColor(r.Overall.Low1Fps - baseRun.Overall.Low1Fps, true) : Ui.Good);

            // 3. 0.1% Low FPS
            HeroCard(2f * (cardW + gap), y, cardW, cardH, "0.1% LOW FPS",
                $"{r.Overall.Low01Fps:0.0}",
                $"P99.9 {r.Overall.P999Ms:0.0} ms  {"·"}  Max {r.Overall.MaxMs:0.0} ms",
                baseRun != null ? DeltaText(r.Overall.Low01Fps - baseRun.Overall.Low01Fps, baseRun.Overall.Low01Fps, "FPS") : null,
                baseRun != null ? DeltaColor(r.Overall.Low01Fps - baseRun.Overall.Low01Fps, true) : Ui.Gold);

            // 4. Peak RAM
            HeroCard(3f * (cardW + gap), y, cardW, cardH, "PEAK RAM (UNITY+C#)",
                $"{r.PeakWorkingSetMb} MB",
                $"Audio: {r.MemLanded.UnpackedAudioMb} MB  {"·"}  Delta: {(r.RoundRamDeltaMb >= 0 ? "+" : "")}{r.RoundRamDeltaMb} MB",
                baseRun != null ? DeltaText(r.PeakWorkingSetMb - baseRun.PeakWorkingSetMb, baseRun.PeakWorkingSetMb, "MB") : null,
                baseRun != null ? DeltaColor(r.PeakWorkingSetMb - baseRun.PeakWorkingSetMb, false) : Ui.Main);

            // 5. Landing / Hitches
            HeroCard(4f * (cardW + gap), y, cardW, cardH, "LANDING / HITCHES",
                r.LandingLoadSec > 0f ? $"{r.LandingLoadSec:0.0} s" : "ORBIT ONLY",
                $"Gameplay >100ms: {r.Overall.Over100Ms}  {"·"}  Load max: {r.LandingSlowestMs:0} ms",
                baseRun != null && r.LandingLoadSec > 0f && baseRun.LandingLoadSec > 0f 
                    ? DeltaText(r.LandingLoadSec - baseRun.LandingLoadSec, baseRun.LandingLoadSec, "s") : null,
                baseRun != null ? DeltaColor(r.LandingLoadSec - baseRun.LandingLoadSec, false) : Ui.Ink);

            // The graph starts at 54 + 102 + 14 = 170.
            y += cardH + 14f;

            // ---------------- FPS TIMELINE GRAPH ----------------
            float graphH = 180f;
            // The graph panel is 180 tall, so the tables start at 170 + 180 + 14 = 364.
            var graphBox = Ui.Panel(_body, "GraphBox", Ui.Surface);
            Ui.Place(graphBox, 0f, y, iw, graphH);
            Ui.Frame(graphBox.transform, Ui.Line, 1f);

            // Renders the current timeline, and the baseline's when comparing, into a 960×146
            // texture; maxMs returns the plotted ceiling for the legend. The texture is kept in
            // _graphTex so the next Rebuild destroys it.
            _graphTex = Ui.RenderFrametimeGraph(r.Overall.TimelineMs, baseRun?.Overall.TimelineMs, 960, 146, out float maxMs);
            var rawImg = Ui.Empty(graphBox.transform, "GraphImg").gameObject.AddComponent<RawImage>();
            rawImg.texture = _graphTex;
            rawImg.raycastTarget = false;
            // Stretched to the panel width minus 16 and the height minus 34 below the legend row,
            // so the texture is scaled to fit.
            Ui.Place(rawImg.rectTransform, 8f, Pad, iw - 16f, graphH - 34f);

            // The legend uses TextMeshPro rich-text colour tags; the curve colour follows the
            // current theme, while the reference-line colours are fixed.
            string htmlMain = ColorUtility.ToHtmlStringRGB(Ui.Main);
            string legendText = string.Format("FRAMETIME TIMELINE (0 - {0:0} ms)   {1}   <color=#{2}>CURVE = CURRENT</color>   <color=#37C364>GREEN = 16.7ms (60 FPS)</color>   <color=#E1AF32>GOLD = 33.3ms (30 FPS)</color>   <color=#FF4C44>RED = SPIKE</color>", maxMs, "·", htmlMain);
            if (baseRun != null) legendText += "   <color=#B9C3D2>DASHED = BASELINE</color>";

            var graphLegend = Ui.Label(graphBox.transform, legendText, 12f, Ui.InkSoft, TextAlignmentOptions.TopLeft);
            Ui.Place(graphLegend, 12f, 5f, iw - 24f, 18f);

            y += graphH + 14f;

            // ---------------- Tables ----------------
            float tableGap = 16f;
            // The left table takes 57% of the width (≈871); the memory table takes the rest after
            // a 16-unit gap (≈641).
            float leftW = iw * 0.57f;
            float rightX = leftW + tableGap;
            float rightW = iw - rightX;
            // Both tables fill the remaining height, 790 − 364 − 32 = 394, which leaves room for
            // the footer.
            float tableH = ih - y - 32f;

            // A report covering more than one moon shows the per-moon table in place of the phase
            // table.
            bool hasMulti = r.Moons != null && r.Moons.Length > 1;

            var pBox = Ui.Panel(_body, "PhaseBox", Ui.Surface);
            Ui.Place(pBox, 0f, y, leftW, tableH);
            Ui.Frame(pBox.transform, Ui.Line, 1f);

            if (hasMulti)
            {
                var title = Ui.Label(pBox.transform, $"PER-MOON BREAKDOWN ({r.Moons.Length} MOONS BENCHMARKED)", 13f, Ui.Main, TextAlignmentOptions.TopLeft);
                Ui.Place(title, 14f, 10f, leftW - 28f, 18f).characterSpacing = 3f;

                // The column fractions sum to 1.0, so the columns span exactly the row width.
                TableHeader(pBox.transform, 34f, leftW, new[] { ("MOON", 0.24f), ("LOAD", 0.10f), ("AVG", 0.11f), ("1% LOW", 0.11f), ("0.1%", 0.11f), ("MAX ms", 0.11f), (">100ms", 0.10f), ("RAM", 0.12f) });
                // Rows are 32 apart; the scroll content is sized to hold all of them plus 8.
                var mBody = Ui.Scroller(pBox.transform, 0f, 60f, leftW, tableH - 68f, r.Moons.Length * 32f + 8f);

                for (int i = 0; i < r.Moons.Length; i++)
                {
                    var mStats = r.Moons[i];
                    // Cells switch to the warning colour past thresholds: a maximum frametime over
                    // 100 ms, or any frame counted over 100 ms.
                    TableRow(mBody, i * 32f, leftW, new[] {
                        (mStats.Moon, 0.24f, Ui.Ink),
                        ($"{mStats.LandingLoadSec:0.0}s", 0.10f, Ui.InkSoft),
                        ($"{mStats.AvgFps:0.0}", 0.11f, Ui.Main),
                        ($"{mStats.Low1Fps:0.0}", 0.11f, Ui.Good),
                        ($"{mStats.Low01Fps:0.0}", 0.11f, Ui.Gold),
                        ($"{mStats.MaxMs:0.0}", 0.11f, mStats.MaxMs > 100f ? Ui.Warn : Ui.InkSoft),
                        ($"{mStats.Over100Ms}", 0.10f, mStats.Over100Ms > 0 ? Ui.Warn : Ui.Good),
                        ($"{mStats.RamEndMb}M", 0.12f, Ui.InkSoft)
                    });
                }
            }
            else
            {
                var title = Ui.Label(pBox.transform, "PHASE PERFORMANCE BREAKDOWN", 13f, Ui.Main, TextAlignmentOptions.TopLeft);
                Ui.Place(title, 14f, 10f, leftW - 28f, 18f).characterSpacing = 3f;

                float py = 36f;
                // These phase columns also sum to 1.0.
                TableHeader(pBox.transform, py, leftW, new[] { ("PHASE", 0.18f), ("DUR", 0.08f), ("AVG FPS", 0.14f), ("1% LOW", 0.14f), ("0.1% LOW", 0.12f), ("P99 ms", 0.11f), ("MAX ms", 0.11f), (">100ms", 0.12f) });
                py += Pad;

                // Phases are drawn in this fixed order. CompTableRow skips missing or empty phases
                // and advances py only for drawn rows, so the rows stay contiguous.
                CompTableRow(r.Orbit, baseRun?.Orbit, pBox.transform, ref py, leftW);
                CompTableRow(r.Outside, baseRun?.Outside, pBox.transform, ref py, leftW);
                CompTableRow(r.Inside, baseRun?.Inside, pBox.transform, ref py, leftW);
                CompTableRow(r.ReturnOrbit, baseRun?.ReturnOrbit, pBox.transform, ref py, leftW);

                // Interior details sit at the bottom of the panel, 26 units above its lower edge.
                if (!string.IsNullOrEmpty(r.InteriorName))
                {
                    var notes = Ui.Label(pBox.transform, $"Interior: {r.InteriorName} ({r.InteriorNodes} AI nodes, {r.TrapsCount} traps, {r.EnemiesSpawned} enemies)", 12f, Ui.InkFaint, TextAlignmentOptions.TopLeft);
                    Ui.Place(notes, 14f, tableH - Pad, leftW - 28f, 20f);
                }
            }

            // ---- Memory timeline ----
            var mBox = Ui.Panel(_body, "MemBox", Ui.Surface);
            Ui.Place(mBox, rightX, y, rightW, tableH);
            Ui.Frame(mBox.transform, Ui.Line, 1f);

            var mTitle = Ui.Label(mBox.transform, "MEMORY & AUDIO TIMELINE (UNITY + C#)", 13f, Ui.Main, TextAlignmentOptions.TopLeft);
            Ui.Place(mTitle, 14f, 10f, rightW - 28f, 18f).characterSpacing = 3f;

            float my = 36f;
            // The memory columns sum to 1.0 as well.
            TableHeader(mBox.transform, my, rightW, new[] { ("STAGE", 0.22f), ("USED RAM", 0.18f), ("UNITY", 0.16f), ("RESERVED", 0.15f), ("C# HEAP", 0.13f), ("AUDIO", 0.16f) });
            my += Pad;

            // Stages appear in this fixed order; CompMemRow skips snapshots without data.
            CompMemRow(r.MemMenu, baseRun?.MemMenu, mBox.transform, ref my, rightW);
            CompMemRow(r.MemOrbit, baseRun?.MemOrbit, mBox.transform, ref my, rightW);
            CompMemRow(r.MemLanded, baseRun?.MemLanded, mBox.transform, ref my, rightW);
            CompMemRow(r.MemMoonEnd, baseRun?.MemMoonEnd, mBox.transform, ref my, rightW);
            CompMemRow(r.MemReturnOrbit, baseRun?.MemReturnOrbit, mBox.transform, ref my, rightW);

            var perfLbl = Ui.Label(mBox.transform, "Perf mods: " + r.PerfMods, 12f, Ui.InkFaint, TextAlignmentOptions.TopLeft);
            Ui.Place(perfLbl, 14f, tableH - Pad, rightW - 28f, 20f).overflowMode = TextOverflowModes.Ellipsis;

            // Log path footnote
            string foot = !string.IsNullOrEmpty(_statusNote) ? _statusNote : "Report log: " + r.LogPath;
            var footer = Ui.Label(_body, foot, 13f, !string.IsNullOrEmpty(_statusNote) ? Ui.Main : Ui.InkFaint, TextAlignmentOptions.TopLeft);
            Ui.Place(footer, 0f, ih - 22f, iw, 20f).overflowMode = TextOverflowModes.Ellipsis;
        }

        // ---------------- Row Rendering Helpers ----------------

        private static void HeroCard(float x, float y, float w, float h, string title, string big, string sub, string delta, Color accent)
        {
            // Draws one summary card: a small title, a large value, an optional right-aligned
            // delta and a footnote pinned to the card bottom. The accent colour is used only for
            // the delta line.
            var card = Ui.Panel(_body, "Hero", Ui.Surface);
            Ui.Place(card, x, y, w, h);
            Ui.Frame(card.transform, Ui.Line, 1f);

            var lblT = Ui.Label(card.transform, title, 12f, Ui.InkSoft, TextAlignmentOptions.TopLeft);
            Ui.Place(lblT, 14f, 10f, w - 28f, 16f).characterSpacing = 2.5f;
            
            var lblB = Ui.Label(card.transform, big, 30f, Ui.Ink, TextAlignmentOptions.TopLeft);
            Ui.Place(lblB, 14f, 30f, w - 28f, 36f);

            if (!string.IsNullOrEmpty(delta))
            {
                var lblD = Ui.Label(card.transform, delta, 13.5f, accent, TextAlignmentOptions.Right);
                // The delta shares the vertical band of the big value but is right-aligned.
                Ui.Place(lblD, 14f, 38f, w - 28f, 22f);
            }

            var lblS = Ui.Label(card.transform, sub, 11.5f, Ui.InkFaint, TextAlignmentOptions.TopLeft);
            Ui.Place(lblS, 14f, h - 22f, w - 28f, 18f).overflowMode = TextOverflowModes.Ellipsis;
        }

        private static void TableHeader(Transform parent, float y, float w, (string txt, float pct)[] cols)
        {
            // Columns start 14 units in and share w − 28 by fraction, each placed after the
            // previous one. For w = 871 the row width is 843, so a 0.24 column is about 202 wide.
            // A divider is drawn 20 units below.
            float curr = 14f;
            float rowW = w - 28f;
            foreach (var (txt, pct) in cols)
            {
                float colW = rowW * pct;
                var lbl = Ui.Label(parent, txt, 11.5f, Ui.InkFaint, TextAlignmentOptions.TopLeft);
                Ui.Place(lbl, curr, y, colW, 18f);
                curr += colW;
            }
            var line = Ui.Panel(parent, "HLine", Ui.Accent(0.22f));
            Ui.Place(line, 14f, y + 20f, rowW, 1f);
        }

        private static void TableRow(Transform parent, float y, float w, (string txt, float pct, Color col)[] cols)
        {
            // Uses the same fractional column layout as TableHeader, with a colour per cell,
            // ellipsis on overflow and a faint divider 26 units below.
            float curr = 14f;
            float rowW = w - 28f;
            foreach (var (txt, pct, col) in cols)
            {
                float colW = rowW * pct;
                var lbl = Ui.Label(parent, txt, 13.5f, col, TextAlignmentOptions.TopLeft);
                Ui.Place(lbl, curr, y, colW, 22f).overflowMode = TextOverflowModes.Ellipsis;
                curr += colW;
            }
            var line = Ui.Panel(parent, "RLine", Ui.Accent(0.08f));
            Ui.Place(line, 14f, y + Pad, rowW, 1f);
        }

        private static void CompTableRow(PhaseStats p, PhaseStats bp, Transform parent, ref float py, float w)
        {
            // Adds a row only for a phase with frames. When the baseline phase also has frames,
            // average and 1% low show the signed difference in brackets: 72.4 now against 70.0
            // before gives "72.4 (+2.4)".
            if (p == null || p.Frames == 0) return;

            string avgFps = bp != null && bp.Frames > 0 ? $"{p.AvgFps:0.0} ({FormatSign(p.AvgFps - bp.AvgFps)})" : $"{p.AvgFps:0.0}";
            string lowFps = bp != null && bp.Frames > 0 ? $"{p.Low1Fps:0.0} ({FormatSign(p.Low1Fps - bp.Low1Fps)})" : $"{p.Low1Fps:0.0}";

            TableRow(parent, py, w, new[] {
                    (p.Name.ToUpperInvariant(), 0.18f, Ui.Ink),
                    ($"{p.DurationSec:0}s", 0.08f, Ui.InkSoft),
                    (avgFps, 0.14f, Ui.Main),
                    (lowFps, 0.14f, Ui.Good),
                    ($"{p.Low01Fps:0.0}", 0.12f, Ui.Gold),
                    ($"{p.P99Ms:0.0}", 0.11f, Ui.InkSoft),
                    ($"{p.MaxMs:0.0}", 0.11f, p.MaxMs > 100f ? Ui.Warn : Ui.InkSoft),
                    ($"{p.Over100Ms}", 0.12f, p.Over100Ms > 0 ? Ui.Warn : Ui.Good)
                });
            // The shared cursor advances by the 34-unit row pitch only when a row was drawn.
            py += 34f;
        }

        private static void CompMemRow(MemorySnapshot m, MemorySnapshot bm, Transform parent, ref float my, float w)
        {
            // A snapshot counts as empty when both its used and Unity-allocated sizes are zero.
            if (m == null || (m.TotalUsedMb == 0 && m.UnityAllocMb == 0)) return;

            // The custom format "+#;-#;0" prints a signed difference: 1520 against 1480 gives
            // "1520 (+40)", a drop prints with "-", and an equal value prints "0". Without
            // baseline data, the plain value with MB is shown.
            string usedRam = bm != null && bm.TotalUsedMb > 0 ? $"{m.TotalUsedMb} ({m.TotalUsedMb - bm.TotalUsedMb:+#;-#;0})" : $"{m.TotalUsedMb} MB";

            TableRow(parent, my, w, new[] {
                (m.Label.ToUpperInvariant(), 0.22f, Ui.Ink),
                (usedRam, 0.18f, Ui.Main),
                ($"{m.UnityAllocMb} MB", 0.16f, Ui.InkSoft),
                ($"{m.UnityReservedMb} MB", 0.15f, Ui.InkSoft),
                ($"{m.MonoUsedMb} MB", 0.13f, Ui.InkSoft),
                ($"{m.UnpackedAudioMb} MB", 0.16f, Ui.Gold)
            });
            my += 32f;
        }

        private static void StepperRow(Transform parent, float x, float y, float w, string label, string desc, string val, Action down, Action up)
        {
            // Label and description on the left and a 210-unit stepper on the right: a "<" button,
            // a value box 210 − 68 − 8 = 134 wide between 4-unit gaps, and a ">" button. A divider
            // is drawn 52 units below. Redrawing is left to the caller's callbacks.
            float stepW = 210f;
            float btnW = 34f;

            var lbl = Ui.Label(parent, label, 15f, Ui.Ink, TextAlignmentOptions.TopLeft);
            Ui.Place(lbl, x, y + 4f, w - stepW - 14f, 20f);

            var dlbl = Ui.Label(parent, desc, 11.5f, Ui.InkSoft, TextAlignmentOptions.TopLeft);
            Ui.Place(dlbl, x, y + Pad, w - stepW - 14f, 18f).overflowMode = TextOverflowModes.Ellipsis;

            float sx = x + w - stepW;
            var btnLeft = Ui.MenuButton(parent, "<", 15f, down);
            Ui.Place(btnLeft.Fill, sx, y + 8f, btnW, 34f);

            var btnRight = Ui.MenuButton(parent, ">", 15f, up);
            Ui.Place(btnRight.Fill, sx + stepW - btnW, y + 8f, btnW, 34f);

            var valCont = Ui.Panel(parent, "Val", Ui.Window);
            Ui.Place(valCont, sx + btnW + 4f, y + 8f, stepW - btnW * 2f - 8f, 34f);
            Ui.Frame(valCont.transform, Ui.Line, 1f);

            var vlbl = Ui.Label(valCont.transform, val, 14f, Ui.Main, TextAlignmentOptions.Center);
            Ui.Stretch(vlbl.rectTransform);

            var div = Ui.Panel(parent, "Div", Ui.Accent(0.08f));
            Ui.Place(div, x, y + 52f, w, 1f);
        }

        private static TMP_InputField CreateInputField(Transform parent, float x, float y, float w, float h, string value, string placeholder, Action<string> onChanged)
        {
            // Assembles a TextMeshPro input field from plain widgets: a framed background that
            // takes clicks, a viewport inset 8 horizontally and 4 vertically, a placeholder label
            // and a text label. The component is added after these children exist so it can be
            // wired to them, and a null value becomes empty text.
            var bg = Ui.Panel(parent, "Input", Ui.Window);
            Ui.Place(bg, x, y, w, h);
            bg.raycastTarget = true;
            Ui.Frame(bg.transform, Ui.Line, 1f);

            var area = Ui.Empty(bg.transform, "Area");
            Ui.Stretch(area);
            area.offsetMin = new Vector2(8f, 4f);
            area.offsetMax = new Vector2(-8f, -4f);

            var ph = Ui.Label(area, placeholder, 14f, Ui.InkFaint, TextAlignmentOptions.MidlineLeft);
            Ui.Stretch(ph.rectTransform);

            var txt = Ui.Label(area, value ?? "", 14f, Ui.Main, TextAlignmentOptions.MidlineLeft);
            Ui.Stretch(txt.rectTransform);

            var inputField = bg.gameObject.AddComponent<TMP_InputField>();
            inputField.textViewport = area;
            inputField.textComponent = txt;
            inputField.placeholder = ph;
            inputField.characterLimit = 24;
            // The text is set before the listener is added, so the initial value does not trigger
            // onChanged.
            inputField.text = value ?? "";

            inputField.onValueChanged.AddListener(v => onChanged?.Invoke(v));
            return inputField;
        }

        /// <summary>
        /// Adds "+" for zero and positive values; negatives already carry a minus from ToString.
        /// For example, 2.5 gives "+2.5" and −1.2 gives "-1.2".
        /// </summary>
        private static string FormatSign(float d) => (d >= 0 ? "+" : "") + d.ToString("0.0");

        private static string DeltaText(float diff, float baseVal, string unit)
        {
            // A baseline within 0.01 of zero gives 0% to avoid dividing by it. For example, 66
            // against 60 FPS gives diff 6 and pct 10, so "+6.0 FPS (+10%)". MB values print as
            // whole numbers.
            float pct = Mathf.Abs(baseVal) > 0.01f ? (diff / baseVal * 100f) : 0f;
            string sign = diff >= 0 ? "+" : "";
            string pctSign = pct >= 0 ? "+" : "";
            string valStr = unit == "MB" ? $"{sign}{diff:0}" : $"{sign}{diff:0.0}";
            return $"{valStr} {unit} ({pctSign}{pct:0}%)";
        }

        private static Color DeltaColor(float diff, bool higherBetter)
        {
            // Changes smaller than 0.05 count as unchanged and get the neutral colour; otherwise
            // the direction flag picks good or warning.
            if (Mathf.Abs(diff) < 0.05f) return Ui.InkSoft;
            bool better = higherBetter ? (diff > 0) : (diff < 0);
            return better ? Ui.Good : Ui.Warn;
        }

        // ================================================================
        //  History tab
        // ================================================================

        private static void BuildHistoryTab()
        {
            // Lists every stored report in store order inside a scroll area, with a view button
            // and a compare toggle on each row. The viewed report gets accent fill and the main
            // frame; the baseline gets a gold frame. Both row actions switch to the Results tab.
            float iw = _body.sizeDelta.x;
            float ih = _body.sizeDelta.y;

            var runs = ReportStore.All;
            var hdr = Ui.Label(_body, $"SAVED BENCHMARK RUNS ({runs.Count})  {"·"}  STORED IN BepInEx/BelmeNia/runs/", 14f, Ui.Main, TextAlignmentOptions.TopLeft);
            Ui.Place(hdr, 0f, 4f, iw - 220f, 22f).characterSpacing = 2f;

            var btnCopyFolder = Ui.MenuButton(_body, "COPY RUNS FOLDER", 13f, () =>
            {
                // Copies the runs directory path to the clipboard and shows it in the footer.
                GUIUtility.systemCopyBuffer = ReportStore.RunsDir;
                _statusNote = "COPIED · " + ReportStore.RunsDir;
                Rebuild();
            });
            Ui.Place(btnCopyFolder.Fill, iw - 196f, 0f, 196f, 32f);

            // With no reports, only the header, the copy button, a centred message and any status
            // note are drawn.
            if (runs.Count == 0)
            {
                var empty = Ui.Label(_body, "No benchmark runs recorded yet.", 18f, Ui.InkSoft, TextAlignmentOptions.Center);
                Ui.Stretch(empty.rectTransform);
                if (!string.IsNullOrEmpty(_statusNote)) Ui.Place(Ui.Label(_body, _statusNote, 13f, Ui.Main, TextAlignmentOptions.TopLeft), 0f, ih - 22f, iw, 20f);
                return;
            }

            float rowH = 58f;
            float rowGap = 8f;
            // Each row takes 58 + 8 = 66 units, so 10 runs need 672. The view area starts at 42
            // and is 790 − 72 = 718 tall, which keeps the footer line free.
            float listH = runs.Count * (rowH + rowGap) + 12f;
            var scroll = Ui.Scroller(_body, 0f, 42f, iw, ih - 72f, listH);

            for (int i = 0; i < runs.Count; i++)
            {
                var run = runs[i];
                // Compares by reference against the shared state, so the highlighting follows the
                // same objects the Results tab uses.
                bool isView = _shown == run;
                bool isBase = _baseline == run;

                float ry = i * (rowH + rowGap);
                var row = Ui.Panel(scroll, "RunRow", isView ? Ui.Accent(0.12f) : Ui.Surface);
                Ui.Place(row, 0f, ry, iw - 8f, rowH);
                // Frame priority: viewed run, then baseline; either one is drawn thicker than
                // normal rows.
                Ui.Frame(row.transform, isView ? Ui.Main : (isBase ? Ui.Gold : Ui.Line), (isView || isBase) ? 1.5f : 1f);

                string tag = string.IsNullOrEmpty(run.Tag) ? "" : "[" + run.Tag + "]  ";
                string runLabel = $"{tag}{run.Preset}  {"·"}  {run.MoonActual}  {"·"}  {run.Weather}  {"·"}  Seed {run.Seed}  {"·"}  {run.GameRules}";
                string runSub = $"{run.Timestamp}  {"·"}  {run.ModCount} mods  {"·"}  Avg {run.Overall.AvgFps:0.0} FPS  |  1% {run.Overall.Low1Fps:0.0}  |  0.1% {run.Overall.Low01Fps:0.0}  |  Peak {run.PeakWorkingSetMb} MB  |  Audio {run.MemLanded.UnpackedAudioMb} MB";

                var lblRow = Ui.Label(row.transform, runLabel, 14.5f, Ui.Ink, TextAlignmentOptions.TopLeft);
                Ui.Place(lblRow, 14f, 8f, iw - 380f, 22f).overflowMode = TextOverflowModes.Ellipsis;

                var lblSub = Ui.Label(row.transform, runSub, 12.5f, Ui.InkSoft, TextAlignmentOptions.TopLeft);
                Ui.Place(lblSub, 14f, 32f, iw - 380f, 18f).overflowMode = TextOverflowModes.Ellipsis;

                // Changes only the shown report; the baseline stays as it is.
                var btnView = Ui.MenuButton(row.transform, "VIEW", 13f, () =>
                {
                    _shown = run;
                    _tab = Tab.Results;
                    Rebuild();
                }, filled: isView);
                Ui.Place(btnView.Fill, iw - 122f, 12f, 102f, 34f);

                // Toggles this run as the baseline. If it was the shown run, or nothing was shown,
                // another report becomes shown so the comparison has a different subject. When it
                // is the only report it stays shown, and the Results tab then ignores it as a
                // baseline.
                var btnBaseRow = Ui.MenuButton(row.transform, isBase ? "BASELINE" : "COMPARE", 13f, () =>
                {
                    _baseline = isBase ? null : run;
                    if (_shown == null || _shown == run)
                        _shown = ReportStore.All.FirstOrDefault(x => x != run) ?? run;
                    _tab = Tab.Results;
                    Rebuild();
                });
                if (isBase)
                {
                    btnBaseRow.Normal = new Color(Ui.Gold.r, Ui.Gold.g, Ui.Gold.b, 0.22f);
                    btnBaseRow.FrameNormal = btnBaseRow.FrameHover = Ui.Gold;
                    btnBaseRow.Apply(false);
                    if (btnBaseRow.Label != null) btnBaseRow.Label.color = Ui.Gold;
                }
                Ui.Place(btnBaseRow.Fill, iw - 246f, 12f, 114f, 34f);
            }

            // The status note goes at the bottom, for example after the folder path is copied.
            if (!string.IsNullOrEmpty(_statusNote))
            {
                var confirm = Ui.Label(_body, _statusNote, 13f, Ui.Main, TextAlignmentOptions.TopLeft);
                Ui.Place(confirm, 0f, ih - 22f, iw, 20f);
            }
        }
    }
}
