// Stand-in for the game engine's UI and pointer events (not the real one).
namespace UnityEngine
{
    public partial class RectTransform : Transform { }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public partial class Canvas : Behaviour { }
}
namespace UnityEngine.UI
{
    public partial class Text : Behaviour { }
    public partial class Image : Behaviour { }
    public partial class Button : Behaviour { }
    public partial class CanvasScaler : Behaviour { }
    public partial class Outline : Behaviour { }
    public partial class HorizontalLayoutGroup : Behaviour { }
    public partial class GridLayoutGroup : Behaviour { }
    public partial class GraphicRaycaster : Behaviour { }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }
}
namespace UnityEngine.EventSystems
{
    public partial class PointerEventData { }
    public interface IPointerClickHandler { }
    public interface IPointerEnterHandler { }
    public interface IPointerExitHandler { }
}
