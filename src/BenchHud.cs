/*
 * Keeps a benchmark progress card in sync with BenchRunner, driven by a per-frame call to Tick.
 * The card's canvas is built lazily the first time a run is active, then kept and only shown or
 * hidden. Each switch from hidden to shown re-reads the theme first, so colour changes made
 * between runs appear. While a run is active, every frame rewrites the phase, detail, stats and
 * hint text from the runner and resizes the bar fill.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BelmeNia
{
    /// <summary>
    /// The big progress card while the benchmark is running. It owns its
    /// own canvas so it can be shown and hidden as a whole.
    ///
    /// The colours and the building blocks come from Ui. This file only
    /// decides what goes in the card and keeps the numbers up to date.
    /// </summary>
    static partial class BenchHud
    {
        // Built once, then just shown and hidden. Stored as fields so
        // Tick() can change the text without having to hunt for objects
        // by name again.
        static Canvas _canvas;
        static Image _bg;
        static Image _track;
        static Image _barFillImg;
        static BorderFrame _frame;
        static TextMeshProUGUI _phase, _detail, _stats, _hint;
        static RectTransform _barFill;

        /// <summary>Re-reads the theme and re-applies its colours to an
        /// already-built HUD.</summary>
        internal static void ApplyThemeNow()
        {
            // Skips the work until the card exists; the theme is applied anyway whenever the card
            // is next shown.
            if (_canvas == null) return;

            Ui.ApplyTheme();

            // Takes only the theme's RGB and fixes alpha at 0.92, so the card stays slightly
            // see-through; this must match the value used when building.
            if (_bg != null) _bg.color = new Color(Ui.Window.r, Ui.Window.g, Ui.Window.b, 0.92f);
            if (_frame != null) _frame.color = Ui.Line;
            if (_track != null) _track.color = Ui.Track;
            if (_barFillImg != null) _barFillImg.color = Ui.Main;
            if (_phase != null) _phase.color = Ui.Main;
            if (_detail != null) _detail.color = Ui.InkSoft;
            if (_stats != null) _stats.color = Ui.Ink;
            if (_hint != null) _hint.color = Ui.Warn;
        }

        /// <summary>Run once per frame. Builds the canvas the first time a
        /// benchmark runs and after that just shows, hides and updates it.
        /// Asks the runner for anything a panel is supposed to show, so the
        /// layout here never has to care how the run itself works.</summary>
        internal static void Tick()
        {
            if (!BenchRunner.Running)
            {
                // Only calls SetActive when the canvas is visible, so idle frames cost nothing and
                // the built objects are kept for the next run.
                if (_canvas != null && _canvas.gameObject.activeSelf) _canvas.gameObject.SetActive(false);
                return;
            }

            // Must come before any use of _canvas, which is null until the first active frame.
            EnsureBuilt();
            if (!_canvas.gameObject.activeSelf)
            {
                ApplyThemeNow();
                _canvas.gameObject.SetActive(true);
            }

            _phase.text  = "> BENCHMARK  \u00B7  " + BenchRunner.PhaseLabel;
            _detail.text = BenchRunner.PhaseDetail;
            _stats.text  = $"FPS  <b>{BenchRunner.LiveFps:0}</b>    " +
                           $"1% LOW  <b>{BenchRunner.LiveLow1:0}</b>    " +
                           $"RAM  <b>{BenchRunner.LiveRamMb} MB</b>";
            _hint.text   = $"INPUT LOCKED  \u00B7  [{Settings.Hotkey.Value}] ABORT BENCHMARK";

            // The fill's width comes from its right anchor alone; a progress of 0.4 covers the
            // left 40% of the track, and the clamp keeps values below 0 or above 1 inside it.
            _barFill.anchorMax = new Vector2(Mathf.Clamp01(BenchRunner.PhaseProgress), 1f);
        }

        static void EnsureBuilt()
        {
            if (_canvas != null) return;
            Ui.Prepare();

            _canvas = Ui.Canvas("BelmeNia HUD", 96);
            // Keeps the canvas across scene loads so the cached fields stay usable.
            UnityEngine.Object.DontDestroyOnLoad(_canvas.gameObject);

            RectTransform root = Ui.Root(_canvas.transform, "HudRoot");

            // The card sits in the top right corner with a bar of its own in it.
            var card = Ui.Empty(root, "Card");
            // Pivot and both anchors at the top-right corner, so the (-18, -18) position moves the
            // 410 by 118 card inward from that corner.
            card.pivot = card.anchorMax = card.anchorMin = new Vector2(1f, 1f);
            card.anchoredPosition = new Vector2(-18f, -18f);
            card.sizeDelta = new Vector2(410f, 118f);

            _bg = Ui.Panel(card, "Bg", new Color(Ui.Window.r, Ui.Window.g, Ui.Window.b, 0.92f));
            Ui.Stretch(_bg.rectTransform);
            _frame = Ui.Frame(card, Ui.Line, 2f);

            _phase = Ui.Place(Ui.Label(card, "", 17, Ui.Main, TextAlignmentOptions.TopLeft, false, true), 14, 10, 382, 22);
            _phase.characterSpacing = 1.2f;

            _detail = Ui.Place(Ui.Label(card, "", 13.5f, Ui.InkSoft, TextAlignmentOptions.TopLeft, false, false), 14, 34, 382, 18);
            // Long details end in an ellipsis rather than running into the bar below.
            _detail.overflowMode = TextOverflowModes.Ellipsis;

            _track = Ui.Place(Ui.Panel(card, "Track", Ui.Track), 14, 58, 382, 6);
            // Keeps the bar fill as an Image so the theme's colours
            // can be re-applied live.
            _barFillImg = Ui.Panel(_track.transform, "Fill", Ui.Main);
            _barFill = _barFillImg.rectTransform;
            // The fill is pinned to the track's left edge and starts empty; with zero offsets,
            // only anchorMax.x, set in Tick, decides how much is filled.
            _barFill.anchorMin = Vector2.zero;
            _barFill.anchorMax = new Vector2(0, 1);
            _barFill.offsetMax = _barFill.offsetMin = Vector2.zero;

            _stats = Ui.Place(Ui.Label(card, "", 16, Ui.Ink, TextAlignmentOptions.TopLeft, false, true), 14, 70, 382, 22);
            _hint  = Ui.Place(Ui.Label(card, "", 12.5f, Ui.Warn, TextAlignmentOptions.TopLeft, false, true), 14, 94, 382, 18);
        }
    }
}
