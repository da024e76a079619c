// Stand-in for the engine's UI modules (the Canvas, UnityEngine.UI, UnityEngine.EventSystems,
// TextMeshPro): only the members the mod's HUD uses. Nothing is drawn: a graphic keeps what it was
// told to show, and a drag is whatever calls the handlers, as the engine's EventSystem would.
namespace UnityEngine
{
    /// <summary>The root of a UI tree; scaleFactor is how many screen pixels one layout unit takes.</summary>
    public class Canvas : Behaviour
    {
        public float scaleFactor { get; set; } = 1f;
    }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
        /// <summary>Whether the pointer can hit it; when false, clicks pass through to what lies beneath.</summary>
        public bool raycastTarget { get; set; } = true;
    }

    public class Image : Graphic
    {
        public enum Type { Simple, Filled }
        public enum FillMethod { Horizontal, Radial360 }

        private float _fillAmount = 1f;

        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
        /// <summary>The shown part of a Filled image, 0..1.</summary>
        public float fillAmount { get => _fillAmount; set => _fillAmount = Mathf.Clamp01(value); }
    }
}

namespace UnityEngine.EventSystems
{
    /// <summary>One pointer's event: how far it moved since the last event, in screen pixels.</summary>
    public class PointerEventData
    {
        public Vector2 delta { get; set; }
    }

    public interface IBeginDragHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler { void OnEndDrag(PointerEventData eventData); }
}

namespace TMPro
{
    public enum TextAlignmentOptions { Center }

    public class TextMeshProUGUI : UnityEngine.UI.Graphic
    {
        public string text { get; set; } = "";
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; }
    }
}
