// Stand-in for the engine's UI modules (UnityEngine.UI, UnityEngine.EventSystems, TextMeshPro):
// only the members the mod's HUD uses.
namespace UnityEngine.UI { public class Image : Behaviour { } }
namespace UnityEngine.EventSystems { public interface IDragHandler { } }
namespace TMPro { public class TextMeshProUGUI : UnityEngine.Behaviour { } }
