// Stand-in for the game engine's UI, UI events and pointer events (not the real one): rect
// transforms, canvases, graphics, texts, images, effects and layout groups store the looks they are
// given; buttons keep their click event, and UIInput lets the console click an element by name and
// read the texts on screen. Nothing is drawn or laid out.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine.Events;
using UnityEngine.UI;

namespace UnityEngine
{
    public partial class RectTransform : Transform
    {
        private Vector2 anchorMinValue = new Vector2(0.5f, 0.5f), anchorMaxValue = new Vector2(0.5f, 0.5f);
        private Vector2 pivotValue = new Vector2(0.5f, 0.5f), sizeDeltaValue = new Vector2(100f, 100f), anchoredPos;

        public Vector2 anchorMin { get => anchorMinValue; set => anchorMinValue = value; }
        public Vector2 anchorMax { get => anchorMaxValue; set => anchorMaxValue = value; }
        public Vector2 pivot { get => pivotValue; set => pivotValue = value; }
        public Vector2 sizeDelta { get => sizeDeltaValue; set => sizeDeltaValue = value; }
        public Vector2 anchoredPosition { get => anchoredPos; set => anchoredPos = value; }

        // The corners relative to the anchors: moving one corner changes size and position together.
        public Vector2 offsetMin
        {
            get => anchoredPos - new Vector2(sizeDeltaValue.x * pivotValue.x, sizeDeltaValue.y * pivotValue.y);
            set
            {
                Vector2 d = value - offsetMin;
                sizeDeltaValue -= d;
                anchoredPos += new Vector2(d.x * (1f - pivotValue.x), d.y * (1f - pivotValue.y));
            }
        }
        public Vector2 offsetMax
        {
            get => anchoredPos + new Vector2(sizeDeltaValue.x * (1f - pivotValue.x), sizeDeltaValue.y * (1f - pivotValue.y));
            set
            {
                Vector2 d = value - offsetMax;
                sizeDeltaValue += d;
                anchoredPos += new Vector2(d.x * pivotValue.x, d.y * pivotValue.y);
            }
        }

        // UI components need a RectTransform: a plain Transform is swapped for one in place, keeping
        // its local pose, parent, sibling index and children (the old Transform is gone).
        internal static void Ensure(GameObject go)
        {
            Transform old = go.transform;
            if (old == null || old is RectTransform) return;
            var rt = new RectTransform();
            rt.Attach(go);
            rt.localPosition = old.localPosition;
            rt.localRotation = old.localRotation;
            rt.localScale = old.localScale;
            rt.parentRef = old.parentRef;
            if (old.parentRef != null) old.parentRef.children[old.parentRef.children.IndexOf(old)] = rt;
            foreach (Transform child in old.children) { child.parentRef = rt; rt.children.Add(child); }
            old.children.Clear();
            old.parentRef = null;
            go.components[0] = rt;
            old.destroyed = true;
        }
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public partial class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
        internal override void Attach(GameObject go) { base.Attach(go); RectTransform.Ensure(go); }
    }
}

namespace UnityEngine.Events
{
    [Serializable]
    public partial class UnityEvent
    {
        private List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) { if (call != null) listeners.Add(call); }
        public void Invoke() { foreach (UnityAction call in listeners.ToArray()) call(); }
    }
}

namespace UnityEngine.UI
{
    public abstract partial class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => transform as RectTransform;
        internal override void Attach(GameObject go) { base.Attach(go); RectTransform.Ensure(go); }
    }

    public partial class Text : Graphic
    {
        private static readonly Regex RichTags = new Regex("</?(b|i|size|color|material|quad)(=[^>]*)?>");
        public string text = "";
        public Font font;
        public int fontSize = 14;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool supportRichText = true;
        public HorizontalWrapMode horizontalOverflow;
        public VerticalWrapMode verticalOverflow;
        // What a reader sees: the text with its rich-text tags taken out when they are honoured.
        internal string Shown => supportRichText ? RichTags.Replace(text ?? "", "") : text ?? "";
    }

    public partial class Image : Graphic
    {
        public Sprite sprite;
        public bool preserveAspect;
    }

    public partial class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution = new Vector2(800f, 600f);
        public float matchWidthOrHeight;
        internal override void Attach(GameObject go) { base.Attach(go); RectTransform.Ensure(go); }
    }

    public partial class GraphicRaycaster : MonoBehaviour { }

    public partial class Shadow : MonoBehaviour
    {
        public Color effectColor = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance = new Vector2(1f, -1f);
    }

    public partial class Outline : Shadow { }

    public abstract partial class LayoutGroup : MonoBehaviour
    {
        public TextAnchor childAlignment;
        internal override void Attach(GameObject go) { base.Attach(go); RectTransform.Ensure(go); }
    }

    public partial class HorizontalLayoutGroup : LayoutGroup
    {
        public float spacing;
        public bool childForceExpandWidth = true, childForceExpandHeight = true, childControlWidth, childControlHeight;
    }

    public partial class GridLayoutGroup : LayoutGroup
    {
        public enum Constraint { Flexible, FixedColumnCount, FixedRowCount }
        public Vector2 cellSize = new Vector2(100f, 100f);
        public Vector2 spacing;
        public Constraint constraint;
    }

    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }

    public partial struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor;
    }

    public partial class Selectable : MonoBehaviour
    {
        public bool interactable = true;
        public Graphic targetGraphic;
        public ColorBlock colors = new ColorBlock { normalColor = Color.white, highlightedColor = Color.white, pressedColor = Color.white };
    }

    public partial class Button : Selectable
    {
        [Serializable]
        public partial class ButtonClickedEvent : UnityEvent { }

        private ButtonClickedEvent clicked = new ButtonClickedEvent();
        public ButtonClickedEvent onClick { get => clicked; set => clicked = value; }
    }
}

namespace UnityEngine.EventSystems
{
    public partial class PointerEventData
    {
        public enum InputButton { Left, Right, Middle }
        public InputButton button;
    }

    public interface IPointerClickHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }

    public interface IPointerEnterHandler
    {
        void OnPointerEnter(PointerEventData eventData);
    }

    public interface IPointerExitHandler
    {
        void OnPointerExit(PointerEventData eventData);
    }

    // The console's hands on the UI: clicking an element by name and reading the texts on screen.
    public static class UIInput
    {
        private static GameObject hovered;

        // Clicks the active GameObject of that name. The pointer moves onto it first (exit handlers
        // on the element it leaves, enter handlers on this one); then a left click presses its
        // Button when that is enabled and interactable, and every enabled click handler on it gets
        // OnPointerClick. False when no such object is found.
        public static bool Click(string objectName, bool right)
        {
            GameObject go = GameObject.Find(objectName);
            if (!go) return false;
            var data = new PointerEventData { button = right ? PointerEventData.InputButton.Right : PointerEventData.InputButton.Left };
            if (hovered != go)
            {
                if (hovered) foreach (IPointerExitHandler h in Handlers<IPointerExitHandler>(hovered)) Run(() => h.OnPointerExit(data));
                hovered = go;
                foreach (IPointerEnterHandler h in Handlers<IPointerEnterHandler>(go)) Run(() => h.OnPointerEnter(data));
            }
            Button button = go.GetComponent<Button>();
            if (!right && button && button.isActiveAndEnabled && button.interactable) Run(() => button.onClick.Invoke());
            foreach (IPointerClickHandler h in Handlers<IPointerClickHandler>(go)) Run(() => h.OnPointerClick(data));
            return true;
        }

        private static IEnumerable<T> Handlers<T>(GameObject go) => go.GetComponents<T>().Where(h => h is Behaviour b && b.isActiveAndEnabled);

        private static void Run(Action a)
        {
            try { a(); }
            catch (Exception e) { Debug.LogException(e); }
        }

        // The non-empty texts of every active, enabled Text under an active, enabled Canvas, in
        // hierarchy order (scene roots in the order they were made, then depth first).
        public static IEnumerable<string> ScreenTexts()
        {
            var found = new List<string>();
            foreach (GameObject root in EngineLoop.SceneObjects().Where(g => g.transform.parent == null).ToList())
                Collect(root.transform, false, found);
            return found;
        }

        private static void Collect(Transform t, bool underCanvas, List<string> found)
        {
            GameObject go = t.gameObject;
            if (!go.activeInHierarchy) return;
            underCanvas |= go.GetComponents<Canvas>().Any(c => c.enabled);
            if (underCanvas)
                foreach (Text text in go.GetComponents<Text>())
                    if (text.enabled && !string.IsNullOrWhiteSpace(text.Shown)) found.Add(text.Shown);
            foreach (Transform child in t.children.ToArray()) Collect(child, underCanvas, found);
        }
    }
}
