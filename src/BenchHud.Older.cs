/*
 * Shows a benchmark status card while BenchRunner reports a run in progress and hides it
 * otherwise. Each Tick call builds the card lazily on first need, reapplies the theme whenever the
 * card goes from hidden to shown, then copies the phase, detail, live stats and abort hotkey into
 * four labels and sizes the progress bar. The widgets sit in static fields shared by Tick,
 * EnsureBuilt and ApplyThemeNow, and a non-null _canvas marks the card as built.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BelmeNia
{
    // The benchmark's own on-screen readout, anchored top-right.
    //
    // The card is re-skinned off the game's own UI (Ui.ApplyTheme). It is built once and kept
    // alive - ApplyThemeNow() recolours it for a live theme change, and that is a no-op until the
    // HUD has been built.
    internal static partial class BenchHud
    {
        private static Canvas  _canvas;
        private static Image   _bg;
        private static Image   _frame;
        private static Image   _track;
        private static Image   _barFillImg;
        private static TextMeshProUGUI _phase, _detail, _stats, _hint;
        private static RectTransform   _barFill;

        // Recolour the HUD for a live theme change. No-op until the HUD has been built.
        internal static void ApplyThemeNow()
        {
            if (_canvas == null) return;
            Ui.ApplyTheme();
            // The 0.92 alpha must match the one used at build time, or a theme change would alter
            // the card's translucency.
            if (_bg       != null) _bg.color       = new Color(Ui.Window.r, Ui.Window.g, Ui.Window.b, 0.92f);
            if (_frame    != null) _frame.color    = Ui.Line;
            if (_track    != null) _track.color    = Ui.Track;
            if (_barFillImg != null) _barFillImg.color = Ui.Main;
            if (_phase    != null) _phase.color    = Ui.Main;
            if (_detail   != null) _detail.color   = Ui.InkSoft;
            if (_stats    != null) _stats.color    = Ui.Ink;
            if (_hint     != null) _hint.color     = Ui.Warn;
        }

        internal static void Tick()
        {
            // When idle, the card is only deactivated, never destroyed, so the next run reuses it.
            if (!BenchRunner.Running)
            {
                if (_canvas != null && _canvas.gameObject.activeSelf) _canvas.gameObject.SetActive(false);
                return;
            }

            EnsureBuilt();
            // The theme is reapplied before each reveal, so a theme change made while the card was
            // hidden still shows.
            if (!_canvas.gameObject.activeSelf)
            {
                ApplyThemeNow();
                _canvas.gameObject.SetActive(true);
            }

            _phase.text  = "> BENCHMARK  ·  " + BenchRunner.PhaseLabel;
            _detail.text = BenchRunner.PhaseDetail;
            // The "0" format rounds FPS and 1% low to whole numbers.
            _stats.text  = $"FPS  <b>{BenchRunner.LiveFps:0}</b>    1% LOW  <b>{BenchRunner.LiveLow1:0}</b>    RAM  <b>{BenchRunner.LiveRamMb} MB</b>";
            _hint.text   = $"[{Settings.Hotkey.Value}] ABORT BENCHMARK";

            // The track stretches across the card, so progress is one anchor write - nothing is
            // allocated, nothing marks dirty.
            _barFill.anchorMax = new Vector2(Mathf.Clamp01(BenchRunner.PhaseProgress), 1f);
        }

        private static void EnsureBuilt()
        {
            // The non-null canvas is the built flag, so the card is built only once.
            if (_canvas != null) return;
            Ui.Prepare();

            _canvas = Ui.Canvas("BelmeNia HUD", 96);
            // The canvas survives scene loads, keeping every cached static reference valid.
            Object.DontDestroyOnLoad(_canvas.gameObject);

            var root = Ui.Root(_canvas.transform, "HudRoot");
            var card = Ui.Empty(root, "Card");
            card.pivot        = new Vector2(1f, 1f);   // top-right
            card.anchorMin    = card.anchorMax = new Vector2(1f, 1f);
            card.anchoredPosition = new Vector2(-18f, -18f);
            card.sizeDelta    = new Vector2(410f, 118f);

            _bg    = Ui.Panel(card, "Bg", new Color(Ui.Window.r, Ui.Window.g, Ui.Window.b, 0.92f));
            Ui.Stretch(_bg.rectTransform);
            _frame = Ui.Frame(card, Ui.Line, 2f);

            // Each row starts 14 in and is 382 wide, leaving 14 on either side of the 410-wide
            // card.
            _phase  = Ui.Place(Ui.Label(card, "", 16f, Ui.Main, TextAlignmentOptions.TopLeft, false), 14f, 10f, 382f, 22f);
            _phase.characterSpacing = 2f;
            _detail = Ui.Place(Ui.Label(card, "", 13f, Ui.InkSoft, TextAlignmentOptions.TopLeft, false), 14f, 34f, 382f, 18f);
            _detail.overflowMode = TextOverflowModes.Ellipsis;

            _track    = Ui.Place(Ui.Panel(card, "Track", Ui.Track), 14f, 58f, 382f, 6f);
            _barFillImg = Ui.Panel(_track.transform, "Fill", Ui.Main);
            _barFill  = _barFillImg.rectTransform;
            _barFill.anchorMin = Vector2.zero;
            // The fill starts at zero width, and Tick moves only anchorMax.x: at progress 0.5 it
            // covers the left half of the track.
            _barFill.anchorMax = new Vector2(0f, 1f);
            // Zero offsets make the fill's edges follow its anchors exactly.
            _barFill.offsetMin = _barFill.offsetMax = Vector2.zero;

            _stats  = Ui.Place(Ui.Label(card, "", 15f, Ui.Ink,  TextAlignmentOptions.TopLeft, false), 14f, 70f, 382f, 22f);
            _hint   = Ui.Place(Ui.Label(card, "", 12f, Ui.Warn, TextAlignmentOptions.TopLeft, false), 14f, 94f, 382f, 18f);
        }
    }
}
