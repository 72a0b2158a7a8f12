// Stand-in for Unity's UI module (UnityEngine.UI) and event interfaces (UnityEngine.EventSystems):
// graphics with a colour, buttons with click listeners, and the layout components the plug-in adds.
using System;
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public class PointerEventData
    {
        public Vector2 position { get; set; }
        public Camera pressEventCamera { get; set; }
    }
    public interface IPointerMoveHandler { void OnPointerMove(PointerEventData eventData); }
    public interface IPointerExitHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerEnterHandler { void OnPointerEnter(PointerEventData eventData); }
}

namespace UnityEngine.Events
{
    public class UnityEvent<T>
    {
        readonly List<Action<T>> _listeners = new List<Action<T>>();
        public void AddListener(Action<T> a) => _listeners.Add(a);
        public void Invoke(T v) { foreach (var a in _listeners.ToArray()) a(v); }
    }
    public class UnityEvent
    {
        readonly List<Action> _listeners = new List<Action>();
        public void AddListener(Action a) => _listeners.Add(a);
        public void Invoke() { foreach (var a in _listeners.ToArray()) a(); }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }
    public class MaskableGraphic : Graphic { }
    public class Image : MaskableGraphic { }
    public class RawImage : MaskableGraphic { public Texture2D texture { get; set; } }

    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, selectedColor, disabledColor;
        public float colorMultiplier;
    }

    public class Selectable : MonoBehaviour
    {
        public Graphic targetGraphic { get; set; }
        public bool interactable { get; set; } = true;
        /// <summary>
        /// Starts as default(ColorBlock), with every colour and the multiplier at zero, whereas
        /// Unity's Selectable starts from ColorBlock.defaultColorBlock.
        /// </summary>
        public ColorBlock colors { get; set; }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEngine.Events.UnityEvent { }
        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();
    }

    /// <summary>
    /// Only stores its settings; nothing here lays out the children as Unity's layout group does.
    /// </summary>
    public class HorizontalLayoutGroup : MonoBehaviour
    {
        public RectOffset padding { get; set; }
        public float spacing { get; set; }
        public TextAnchor childAlignment { get; set; }
        public bool childControlWidth { get; set; }
        public bool childControlHeight { get; set; }
        public bool childForceExpandWidth { get; set; }
        public bool childForceExpandHeight { get; set; }
    }

    public class ContentSizeFitter : MonoBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
    }

    public class Outline : MonoBehaviour
    {
        public Color effectColor { get; set; }
        public Vector2 effectDistance { get; set; }
    }

    /// <summary>
    /// Empty here, so nothing is clipped, unlike Unity's RectMask2D.
    /// </summary>
    public class RectMask2D : MonoBehaviour { }

    public class ScrollRect : MonoBehaviour
    {
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public float scrollSensitivity { get; set; } = 1f;
    }

    public class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; }
        public float matchWidthOrHeight { get; set; }
    }

    /// <summary>
    /// Empty here; Unity's GraphicRaycaster raycasts against graphics.
    /// </summary>
    public class GraphicRaycaster : MonoBehaviour { }
}
