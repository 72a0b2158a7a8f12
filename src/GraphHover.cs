/*
 * Maps the pointer's position over a plot lane to a fraction of the run and reads the current
 * frametime curve at that point by linear interpolation. It does the same for an optional baseline
 * curve. It writes the time, phase and frametime into a label and slides a vertical cursor to the
 * pointer. Setup must run before pointer events; until then the null checks in OnPointerMove make
 * it do nothing. Leaving the surface hides the cursor and puts back a hint text.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

namespace BelmeNia
{
    // Full-rect interaction surface over one timeline graph: moving the pointer drives a vertical cross-cursor and
    // a "TIME · PHASE · FRAMETIME" readout for that exact instant.
    internal sealed class GraphHover : MonoBehaviour, IPointerMoveHandler, IPointerExitHandler
    {
        private RectTransform _plot;               // the actual plot lane (cursor travel range)
        private RectTransform _cross;
        private TextMeshProUGUI _label;
        /// <summary>
        /// Added to the cursor's anchored x, so that frac 0 places the cursor at the plot's left
        /// edge in the cursor's own parent space.
        /// </summary>
        private float _gx;
        private float _totalSec;
        private float[] _cur;
        private float[] _base;                     // optional baseline curve
        private Ui.GraphZone[] _zones;

        internal void Setup(RectTransform plot, RectTransform cross, TextMeshProUGUI label,
                            float gx, float[] cur, float[] bas, Ui.GraphZone[] zones, float totalSec)
        {
            _plot = plot; _cross = cross; _label = label;
            _gx = gx; _cur = cur; _base = bas; _zones = zones;
            // The 0.1 s floor keeps the time axis from collapsing when a run of zero or negative
            // length is passed in.
            _totalSec = Mathf.Max(0.1f, totalSec);
        }

        public void OnPointerMove(PointerEventData e)
        {
            if (_plot == null || _cur == null || _cur.Length < 2 || _label == null) return;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(_plot, e.position, e.pressEventCamera, out Vector2 lp)) return;

            // Worked case: xMin -200, width 400 and a pointer at local x 0 give frac 0.5. The
            // Max(1, width) keeps a zero-width plot from dividing by zero.
            float frac = Mathf.Clamp01((lp.x - _plot.rect.xMin) / Mathf.Max(1f, _plot.rect.width));
            float sec = frac * _totalSec;
            // With 201 points and frac 0.5, fIdx is 100, i0 is 100, i1 is 101 and the weight is 0,
            // so ms is cur[100]. At frac 1, i0 and i1 both clamp to 200.
            float fIdx = frac * (_cur.Length - 1);
            int i0 = Mathf.Clamp((int)fIdx, 0, _cur.Length - 1), i1 = Mathf.Min(_cur.Length - 1, i0 + 1);
            float ms = Mathf.Lerp(_cur[i0], _cur[i1], fIdx - i0);
            float fps = ms > 0.01f ? 1000f / ms : 0f;

            string zone = "";
            if (_zones != null)
                foreach (var z in _zones) if (frac >= z.StartFrac && frac <= z.EndFrac + 0.001f) { zone = z.Label; break; }

            string txt = $"@ {sec:0.0} s  ·  {zone}  ·  {ms:0.0} ms ({fps:0.0} FPS)";
            if (_base != null && _base.Length > 1)
            {
                float bIdx = frac * (_base.Length - 1);
                int b0 = Mathf.Clamp((int)bIdx, 0, _base.Length - 1), b1 = Mathf.Min(_base.Length - 1, b0 + 1);
                float bms = Mathf.Lerp(_base[b0], _base[b1], bIdx - b0);
                float diff = ms - bms;
                // The baseline is sampled at the same fraction even if its length differs. For
                // example, ms 20 against bms 15 prints "+5.0 ms", while a negative difference
                // carries its own minus sign.
                txt += $"   |   BASE: {bms:0.0} ms ({(diff >= 0 ? "+" : "")}{diff:0.0} ms)";
            }
            _label.text = txt;
            // 33.33 ms per frame is the 30 FPS line.
            _label.color = ms > 33.33f ? Ui.Warn : Ui.Main;  // tint by frame health at the cursor

            if (_cross != null)
            {
                _cross.gameObject.SetActive(true);
                // Only x is moved; the cursor keeps whatever vertical position it was laid out
                // with.
                _cross.anchoredPosition = new Vector2(_gx + frac * _plot.rect.width, _cross.anchoredPosition.y);
            }
        }

        public void OnPointerExit(PointerEventData _)
        {
            if (_cross != null) _cross.gameObject.SetActive(false);
            if (_label != null) { _label.text = "Hover over graph for exact timestamp, phase & frametime"; _label.color = Ui.InkFaint; }
        }
    }
}
