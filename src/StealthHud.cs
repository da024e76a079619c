/*
 * The stealth HUD: a gem that shows how aware the creatures around the local player are of them,
 * and a meter whose fill is the noise the player makes. Both hang under the game's own HUD root,
 * anchored to its lower-left corner at the positions saved in the "UI" settings. The plugin calls
 * Tick every frame after the scheduler: it builds the HUD once the game's HUD exists and
 * EnableStealthUI is on, removes it when the setting goes off, and rebuilds it after the game's HUD
 * has gone and come back, since the widgets are destroyed with it. While a menu has freed the
 * cursor and AllowDrag is on, either widget can be dragged and the drop writes its position back
 * to its two settings. Only then are the widgets raycast targets; the rest of the time the mouse
 * passes through them.
 */
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ShadowsOfMidgard
{
    public static class StealthHud
    {
        /// <summary>The gem's colour per rung, indexed by VanillaAlertness.</summary>
        public static readonly Color[] GemColors =
        {
            new Color(0.35f, 0.7f, 0.35f),   // Unaware
            new Color(0.95f, 0.85f, 0.25f),  // Suspicious
            new Color(1f, 0.5f, 0.1f),       // Alerted
            new Color(0.85f, 0.1f, 0.1f),    // Engaged
        };

        /// <summary>The glyph on the gem per rung, so the rungs differ by more than colour.</summary>
        public static readonly string[] GemGlyphs = { "", "?", "!", "!!" };

        private static GameObject _root;
        private static Image _gem;
        private static TextMeshProUGUI _glyph;
        private static Image _meter;
        private static Image _fill;
        private static HudDrag _gemDrag;
        private static HudDrag _meterDrag;
        private static Sprite _white;

        /// <summary>A menu has freed the cursor and the player lets the widgets be moved.</summary>
        public static bool DragAllowed => SOMConfig.UI_AllowDrag.Value && Menu.IsVisible();

        public static void Tick()
        {
            if (!SOMConfig.EnableStealthUI.Value || Hud.instance == null)
            {
                Remove();
                return;
            }
            // Also true after the game's HUD was destroyed with the widgets under it.
            if (_root == null) Build(Hud.instance.m_rootObject.transform);

            VanillaAlertness state = HighestOnLocalPlayer();
            _gem.color = GemColors[(int)state];
            _glyph.text = GemGlyphs[(int)state];
            _fill.fillAmount = PlayerRegistry.TryGet(PlayerRegistry.LocalPlayerId, out PlayerProfile profile) ? profile.Noise : 0f;

            bool drag = DragAllowed;
            _gem.raycastTarget = drag;
            _meter.raycastTarget = drag;
            _gemDrag.Place();
            _meterDrag.Place();
        }

        public static void Remove()
        {
            if (_root != null) Object.Destroy(_root);
            _root = null;
        }

        // The highest rung any creature holds on the local player: the creature's live track where
        // this peer drives it, else the digest its owner replicated.
        private static VanillaAlertness HighestOnLocalPlayer()
        {
            VanillaAlertness best = VanillaAlertness.Unaware;
            long id = PlayerRegistry.LocalPlayerId;
            if (id == 0L) return best;
            for (int i = 0; i < CreatureRegistry.Count; i++)
            {
                CreatureState cs = CreatureRegistry.At(i);
                if (cs == null || cs.Retired) continue;
                if (TrackDigest.TryResolveTrack(cs.Creature, id, out DigestTrack track) && track.State > best)
                    best = track.State;
            }
            return best;
        }

        private static void Build(Transform hudRoot)
        {
            // A filled image needs a sprite to cut; a white one takes the image's colour.
            if (_white == null) _white = Sprite.Create(Texture2D.whiteTexture, new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f));

            _root = new GameObject("SoM_StealthHud", typeof(RectTransform));
            Stretch(_root, hudRoot);

            _gem = Widget("SoM_StealthGem", new Vector2(28f, 28f), SOMConfig.UI_EyePosX, SOMConfig.UI_EyePosY, out _gemDrag);
            var glyph = new GameObject("Glyph", typeof(RectTransform));
            Stretch(glyph, _gem.transform);
            _glyph = glyph.AddComponent<TextMeshProUGUI>();
            _glyph.fontSize = 20f;
            _glyph.alignment = TextAlignmentOptions.Center;
            _glyph.color = Color.black;
            _glyph.raycastTarget = false;

            _meter = Widget("SoM_NoiseMeter", new Vector2(120f, 10f), SOMConfig.UI_NoisePosX, SOMConfig.UI_NoisePosY, out _meterDrag);
            _meter.color = new Color(0f, 0f, 0f, 0.5f);
            var fill = new GameObject("Fill", typeof(RectTransform));
            Stretch(fill, _meter.transform);
            _fill = fill.AddComponent<Image>();
            _fill.sprite = _white;
            _fill.type = Image.Type.Filled;
            _fill.fillMethod = Image.FillMethod.Horizontal;
            _fill.color = new Color(0.9f, 0.9f, 0.9f);
            _fill.raycastTarget = false;
        }

        // A widget anchored to the lower-left corner, placed by its two settings.
        private static Image Widget(string name, Vector2 size, ConfigEntry<float> x, ConfigEntry<float> y, out HudDrag drag)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(_root.transform, false);
            var rect = (RectTransform)go.transform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.zero;
            rect.sizeDelta = size;
            Image image = go.AddComponent<Image>();
            image.raycastTarget = false;
            drag = go.AddComponent<HudDrag>();
            drag.X = x;
            drag.Y = y;
            drag.Place();
            return image;
        }

        // Fills the parent's rect.
        private static void Stretch(GameObject go, Transform parent)
        {
            go.transform.SetParent(parent, false);
            var rect = (RectTransform)go.transform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.sizeDelta = Vector2.zero;
        }
    }

    /// <summary>
    /// Moves one HUD widget under the pointer while the HUD allows dragging, and saves where it
    /// was dropped into its two settings.
    /// </summary>
    public sealed class HudDrag : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        internal ConfigEntry<float> X;
        internal ConfigEntry<float> Y;
        private bool _dragging;

        private RectTransform RectTf => (RectTransform)transform;

        /// <summary>Puts the widget at its saved position, except in the middle of a drag.</summary>
        internal void Place()
        {
            if (!_dragging) RectTf.anchoredPosition = new Vector2(X.Value, Y.Value);
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            _dragging = StealthHud.DragAllowed;
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (!_dragging) return;
            // The pointer moves in screen pixels; the HUD is laid out in canvas units.
            Canvas canvas = GetComponentInParent<Canvas>();
            float scale = canvas != null && canvas.scaleFactor > 0f ? canvas.scaleFactor : 1f;
            RectTf.anchoredPosition += eventData.delta / scale;
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            if (!_dragging) return;
            _dragging = false;
            X.Value = RectTf.anchoredPosition.x;
            Y.Value = RectTf.anchoredPosition.y;
        }
    }
}
