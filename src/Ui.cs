/*
 * The UI kit that the dashboard, the HUD card and the menu button build from: theme colours read
 * from Settings.Theme, canvases, panels, frames, labels, buttons and scroll areas, and the
 * frametime graph texture. Place lays a widget out from its parent's top-left corner with y
 * growing downward, which is how every caller counts its offsets.
 */
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BelmeNia
{
    internal static class Ui
    {
        internal static Color Main, Line, Window, Surface, SurfaceHover, Track, Ink, InkSoft, InkFaint;
        internal static readonly Color Gold = new Color(0.882f, 0.686f, 0.196f);   // #E1AF32
        internal static readonly Color Warn = new Color(1f, 0.298f, 0.267f);       // #FF4C44
        internal static readonly Color Good = new Color(0.216f, 0.765f, 0.392f);   // #37C364
        static readonly Color BaseCurve = new Color(0.725f, 0.765f, 0.824f);       // #B9C3D2

        /// <summary>The game's TMP font, found by Prepare; null leaves TMP's default.</summary>
        internal static TMP_FontAsset Font { get; private set; }

        internal static Color Accent(float alpha) => new Color(Main.r, Main.g, Main.b, alpha);

        internal static void ApplyTheme()
        {
            switch (Settings.Theme.Value)
            {
                case BenchTheme.TerminalGreen:
                    SetTheme(new Color(0.20f, 1f, 0.45f), new Color(0.08f, 0.45f, 0.20f), new Color(0.01f, 0.05f, 0.02f),
                        new Color(0.03f, 0.09f, 0.04f), new Color(0.05f, 0.16f, 0.07f), new Color(0.85f, 1f, 0.88f));
                    break;
                case BenchTheme.Cyan:
                    SetTheme(new Color(0.20f, 0.85f, 1f), new Color(0.08f, 0.38f, 0.48f), new Color(0.01f, 0.04f, 0.06f),
                        new Color(0.03f, 0.08f, 0.11f), new Color(0.05f, 0.14f, 0.19f), new Color(0.88f, 0.97f, 1f));
                    break;
                default:
                    SetTheme(new Color(1f, 0.42f, 0.13f), new Color(0.55f, 0.18f, 0.08f), new Color(0.05f, 0.025f, 0.02f),
                        new Color(0.10f, 0.05f, 0.035f), new Color(0.17f, 0.08f, 0.05f), new Color(0.96f, 0.90f, 0.85f));
                    break;
            }
        }

        static void SetTheme(Color main, Color line, Color window, Color surface, Color hover, Color ink)
        {
            Main = main; Line = line; Window = window; Surface = surface; SurfaceHover = hover; Track = hover;
            Ink = ink;
            InkSoft = Color.Lerp(window, ink, 0.72f);
            InkFaint = Color.Lerp(window, ink, 0.46f);
        }

        /// <summary>Finds the game's font once and applies the theme; run before building a screen.</summary>
        internal static void Prepare()
        {
            if (Font == null) Font = Resources.FindObjectsOfTypeAll<TMP_FontAsset>().FirstOrDefault();
            ApplyTheme();
        }

        internal static Canvas Canvas(string name, int sort)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = sort;
            var scaler = go.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.matchWidthOrHeight = 0.5f;
            go.AddComponent<GraphicRaycaster>();
            return canvas;
        }

        /// <summary>A child that fills the whole canvas.</summary>
        internal static RectTransform Root(Transform parent, string name) => Stretch(Empty(parent, name));

        internal static RectTransform Empty(Transform parent, string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return (RectTransform)go.transform;
        }

        /// <summary>A flat coloured rectangle that lets clicks through unless raycastTarget is set.</summary>
        internal static Image Panel(Transform parent, string name, Color color)
        {
            var img = Empty(parent, name).gameObject.AddComponent<Image>();
            img.color = color;
            img.raycastTarget = false;
            return img;
        }

        internal static BorderFrame Frame(Transform parent, Color color, float thickness)
        {
            var frame = Stretch(Empty(parent, "Frame")).gameObject.AddComponent<BorderFrame>();
            frame.Build(thickness);
            frame.color = color;
            return frame;
        }

        internal static TextMeshProUGUI Label(Transform parent, string text, float size, Color color,
            TextAlignmentOptions align, bool wrap = false, bool bold = false)
        {
            var t = Empty(parent, "Label").gameObject.AddComponent<TextMeshProUGUI>();
            if (Font != null) t.font = Font;
            t.text = text;
            t.fontSize = size;
            t.color = color;
            t.alignment = align;
            t.enableWordWrapping = wrap;
            t.fontStyle = bold ? FontStyles.Bold : FontStyles.Normal;
            t.raycastTarget = false;
            return t;
        }

        /// <summary>Sets a widget's rect to x, y, w, h from the parent's top-left corner, y down.</summary>
        internal static T Place<T>(T widget, float x, float y, float w, float h) where T : Component
        {
            var rt = (RectTransform)widget.transform;
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(x, -y);
            rt.sizeDelta = new Vector2(w, h);
            return widget;
        }

        internal static RectTransform Stretch(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            return rt;
        }

        /// <summary>A button with a fill, a frame and a centred label. A filled button shows the
        /// accent as the active choice; one that is not interactable is greyed out.</summary>
        internal static BenchButton MenuButton(Transform parent, string label, float size, Action onClick,
            bool filled = false, bool interactable = true)
        {
            var fill = Panel(parent, "Button", Surface);
            fill.raycastTarget = true;
            var button = fill.gameObject.AddComponent<Button>();
            button.interactable = interactable;
            button.onClick.AddListener(() => onClick?.Invoke());
            var b = fill.gameObject.AddComponent<BenchButton>();
            b.Fill = fill;
            b.Frame = Frame(fill.transform, Line, 1.5f);
            b.Label = Label(fill.transform, label, size, filled ? Main : (interactable ? Ink : InkFaint), TextAlignmentOptions.Center, false, true);
            Stretch(b.Label.rectTransform);
            b.Normal = filled ? Accent(0.18f) : Surface;
            b.Hover = filled ? Accent(0.28f) : SurfaceHover;
            b.FrameNormal = filled ? Main : Line;
            b.FrameHover = Main;
            b.Apply(false);
            return b;
        }

        /// <summary>A clipped, vertically scrolling area; returns the content to fill, contentH high.</summary>
        internal static RectTransform Scroller(Transform parent, float x, float y, float w, float h, float contentH)
        {
            var view = Place(Empty(parent, "Scroll"), x, y, w, h);
            view.gameObject.AddComponent<RectMask2D>();
            var content = Empty(view, "Content");
            content.anchorMin = content.pivot = new Vector2(0f, 1f);
            content.anchorMax = Vector2.one;
            content.anchoredPosition = Vector2.zero;
            content.sizeDelta = new Vector2(0f, contentH);
            var scroll = view.gameObject.AddComponent<ScrollRect>();
            scroll.viewport = view;
            scroll.content = content;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.scrollSensitivity = 30f;
            return content;
        }

        /// <summary>One phase's span on the graph's time axis.</summary>
        internal sealed class GraphZone
        {
            internal string Label;
            internal float StartSec, EndSec, StartFrac, EndFrac;
            internal Color Tint;
        }

        /// <summary>Draws the frametime curve (and a dashed baseline) over the zone tints with the
        /// 60 and 30 FPS lines; frames slower than 30 FPS are drawn as spikes. The y axis runs from
        /// 0 to axisMaxMs: the slowest frame plus a tenth, rounded up to 10 ms, never under 40.</summary>
        internal static Texture2D RenderFrametimeGraph(float[] cur, float[] bas, int w, int h, out float axisMaxMs, GraphZone[] zones)
        {
            float max = 0f;
            if (cur != null) foreach (var v in cur) max = Mathf.Max(max, v);
            if (bas != null) foreach (var v in bas) max = Mathf.Max(max, v);
            axisMaxMs = Mathf.Max(40f, Mathf.Ceil(max * 1.1f / 10f) * 10f);
            float top = axisMaxMs;

            var px = new Color[w * h];
            if (zones != null)
                foreach (var z in zones)
                    for (int x = Mathf.Clamp((int)(z.StartFrac * w), 0, w); x < Mathf.Clamp((int)(z.EndFrac * w), 0, w); x++)
                        for (int y = 0; y < h; y++) px[y * w + x] = z.Tint;

            int Row(float ms) => Mathf.Clamp((int)(ms / top * (h - 1)), 0, h - 1);
            for (int x = 0; x < w; x++)
            {
                px[Row(1000f / 60f) * w + x] = new Color(Good.r, Good.g, Good.b, 0.6f);
                px[Row(1000f / 30f) * w + x] = new Color(Gold.r, Gold.g, Gold.b, 0.6f);
            }
            if (bas != null && bas.Length > 1) Curve(px, w, h, bas, Row, _ => BaseCurve, true);
            if (cur != null && cur.Length > 1) Curve(px, w, h, cur, Row, ms => ms > 1000f / 30f ? Warn : Main, false);

            var tex = new Texture2D(w, h);
            tex.SetPixels(px);
            tex.Apply();
            return tex;
        }

        /// <summary>Samples the series at each column and joins neighbouring columns vertically.</summary>
        static void Curve(Color[] px, int w, int h, float[] ms, Func<float, int> row, Func<float, Color> tint, bool dashed)
        {
            int prev = -1;
            for (int x = 0; x < w; x++)
            {
                float f = (float)x / Mathf.Max(1, w - 1) * (ms.Length - 1);
                int i0 = (int)f, i1 = Mathf.Min(ms.Length - 1, i0 + 1);
                float v = Mathf.Lerp(ms[i0], ms[i1], f - i0);
                int y = row(v);
                if (prev < 0) prev = y;
                if (!dashed || (x / 6) % 2 == 0)
                    for (int yy = Mathf.Min(prev, y); yy <= Mathf.Max(prev, y); yy++) px[yy * w + x] = tint(v);
                prev = y;
            }
        }
    }

    /// <summary>The kit's button: its fill and frame take the hover colours while the pointer is over it.</summary>
    internal sealed class BenchButton : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        internal Image Fill;
        internal BorderFrame Frame;
        internal TextMeshProUGUI Label;
        internal Color Normal, Hover, FrameNormal, FrameHover;

        internal void Apply(bool hovered)
        {
            Fill.color = hovered ? Hover : Normal;
            Frame.color = hovered ? FrameHover : FrameNormal;
        }

        public void OnPointerEnter(PointerEventData e) => Apply(true);
        public void OnPointerExit(PointerEventData e) => Apply(false);
    }

    /// <summary>A rectangular outline: four edge strips of the given thickness inside its rect.</summary>
    internal sealed class BorderFrame : MonoBehaviour
    {
        Image[] _edges = new Image[0];
        Color _color;

        internal Color color
        {
            get => _color;
            set { _color = value; foreach (var e in _edges) e.color = value; }
        }

        internal void Build(float thickness)
        {
            var parent = (RectTransform)transform;
            _edges = new Image[4];
            for (int i = 0; i < 4; i++)
            {
                _edges[i] = Ui.Panel(parent, "Edge", _color);
                var rt = _edges[i].rectTransform;
                // bottom, top, left, right
                rt.anchorMin = new Vector2(i == 3 ? 1f : 0f, i == 1 ? 1f : 0f);
                rt.anchorMax = new Vector2(i == 2 ? 0f : 1f, i == 0 ? 0f : 1f);
                rt.pivot = new Vector2(i == 3 ? 1f : 0f, i == 1 ? 1f : 0f);
                rt.anchoredPosition = Vector2.zero;
                rt.sizeDelta = new Vector2(i >= 2 ? thickness : 0f, i < 2 ? thickness : 0f);
            }
        }
    }
}
