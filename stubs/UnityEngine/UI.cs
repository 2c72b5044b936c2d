// Stand-in for the game engine's UI and pointer events (not the real one).
namespace UnityEngine
{
    public class RectTransform : Transform { }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public class Canvas : Behaviour { }
}
namespace UnityEngine.UI
{
    public class Text : Behaviour { }
    public class Image : Behaviour { }
    public class Button : Behaviour { }
    public class CanvasScaler : Behaviour { }
    public class Outline : Behaviour { }
    public class HorizontalLayoutGroup : Behaviour { }
    public class GridLayoutGroup : Behaviour { }
    public class GraphicRaycaster : Behaviour { }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }
}
namespace UnityEngine.EventSystems
{
    public class PointerEventData { }
    public interface IPointerClickHandler { }
    public interface IPointerEnterHandler { }
    public interface IPointerExitHandler { }
}
