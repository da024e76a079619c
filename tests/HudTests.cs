// Job 27: the stealth gem and the noise meter in the game's HUD, dragged while a menu frees the cursor.
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace ShadowsOfMidgard.Tests
{
    /// <summary>
    /// Joins the "plugin" collection, so these tests share the one loaded plugin and each test
    /// opens and closes its own world through WorldTest.
    /// </summary>
    [Collection("plugin")]
    public class HudTests : WorldTest
    {
        public HudTests(LoadedPlugin plugin) : base(plugin) { }

        /// <summary>
        /// Searches every Image in the scene by GameObject name. It returns null when none exists,
        /// and SingleOrDefault throws when two share the name, so a duplicated HUD widget also
        /// fails the test.
        /// </summary>
        private static Image Widget(string name) => Object.FindObjectsOfType<Image>().SingleOrDefault(i => i.name == name);

        /// <summary>
        /// Calls the HudDrag handlers directly in begin, drag, end order with one shared event. The
        /// event's delta is in screen pixels, so the handler has to convert it to HUD units itself.
        /// </summary>
        private static void Drag(Image widget, float dx, float dy)
        {
            var drag = widget.GetComponent<HudDrag>();
            var e = new PointerEventData { delta = new Vector2(dx, dy) };
            drag.OnBeginDrag(e);
            drag.OnDrag(e);
            drag.OnEndDrag(e);
        }

        [Fact]
        public void TheGemShowsTheHighestAwarenessOnTheLocalPlayerAndTheMeterTheirNoise()
        {
            Player player = W.SpawnPlayer(Vector3.zero);
            W.SpawnMonster("Greyling", "$enemy_greyling", new Vector3(0f, 0f, 6f), Vector3.back);
            player.SetMoveDir(Vector3.left);
            player.SetRun(true);
            W.Step(3f);

            // The gem and the meter's "Fill" image are found by name, so renaming either widget
            // breaks these lookups.
            Image gem = Widget("SoM_StealthGem");
            Image fill = Widget("Fill");
            Assert.NotNull(Hud.instance.m_rootObject.GetComponentInChildren<HudDrag>());
            // The running player is spotted by the creature facing it, so the gem takes the colour
            // stored at the Engaged index of GemColors.
            Assert.Equal(StealthHud.GemColors[(int)VanillaAlertness.Engaged], gem.color);
            float noise = PlayerRegistry.Get(PlayerRegistry.LocalPlayerId).Noise;
            Assert.True(noise > 0f);
            // The fill amount is compared with the raw noise value. Equality can only hold while
            // noise stays within Unity's 0 to 1 fill range.
            Assert.Equal(noise, fill.fillAmount);
        }

        [Fact]
        public void WhileAMenuIsOpenADragMovesTheGemAndSavesItsPositionOtherwiseNothingMoves()
        {
            // Set records the old values, and WorldTest restores them in reverse order when the
            // test is disposed.
            Set(SOMConfig.UI_EyePosX, 100f);
            Set(SOMConfig.UI_EyePosY, 200f);
            Hud.instance.GetComponent<Canvas>().scaleFactor = 2f;
            // Opening the menu is what frees the cursor. Only then does the gem become a raycast
            // target that can take a drag.
            Menu.instance.Show();
            W.Step(0.1f);
            Image gem = Widget("SoM_StealthGem");
            var rect = (RectTransform)gem.transform;
            Assert.True(gem.raycastTarget);

            // 40 by -20 screen pixels on a canvas scaled by 2 is 20 by -10 HUD units.
            Drag(gem, 40f, -20f);
            // The deltas are added to the saved position: X becomes 100 + 20 = 120 and Y becomes
            // 200 - 10 = 190. The saved values change at once, before any step.
            Assert.Equal(120f, SOMConfig.UI_EyePosX.Value);
            Assert.Equal(190f, SOMConfig.UI_EyePosY.Value);
            // The anchored position only follows the saved values after a step.
            W.Step(0.1f);
            Assert.Equal(new Vector2(120f, 190f), rect.anchoredPosition);

            // With dragging switched off, the gem stops taking raycasts even though the menu is
            // still open. The same drag then changes neither the setting nor the position.
            Set(SOMConfig.UI_AllowDrag, false);
            W.Step(0.1f);
            Assert.False(gem.raycastTarget);
            Drag(gem, 40f, -20f);
            W.Step(0.1f);
            Assert.Equal(120f, SOMConfig.UI_EyePosX.Value);
            Assert.Equal(new Vector2(120f, 190f), rect.anchoredPosition);

            // This is assigned directly because the earlier Set already queued the restore of the
            // original value.
            SOMConfig.UI_AllowDrag.Value = true;
            // With dragging allowed but the menu closed, the gem still takes no raycasts. Both
            // conditions are needed before a drag can move it.
            Menu.instance.Hide();
            W.Step(0.1f);
            Assert.False(gem.raycastTarget);
            Drag(gem, 40f, -20f);
            Assert.Equal(120f, SOMConfig.UI_EyePosX.Value);

            // A position edited by hand moves the gem.
            SOMConfig.UI_EyePosX.Value = 300f;
            W.Step(0.1f);
            // The position is read back from the setting on the next step, whether the value came
            // from a drag or was edited by hand.
            Assert.Equal(300f, rect.anchoredPosition.x);
        }

        [Fact]
        public void TheHudGoesWithItsSettingAndFollowsTheGameHudAway()
        {
            W.Step(0.1f);
            Assert.NotNull(Widget("SoM_StealthGem"));

            // Switching the setting off removes both widgets, not just hides them, so the name
            // lookups return null.
            Set(SOMConfig.EnableStealthUI, false);
            W.Step(0.1f);
            Assert.Null(Widget("SoM_StealthGem"));
            Assert.Null(Widget("SoM_NoiseMeter"));

            SOMConfig.EnableStealthUI.Value = true;
            // Destroying the game's Hud takes the stealth widgets with it. The stealth HUD must
            // then rebuild itself under whichever Hud appears next.
            Object.Destroy(Hud.instance.gameObject);
            W.Step(0.1f);
            Assert.Null(Widget("SoM_StealthGem"));
            // The replacement carries a RectTransform and a Canvas, the same parts the drag test
            // scales through the game Hud's Canvas.
            Hud hud = new GameObject("IngameGui", typeof(RectTransform), typeof(Canvas)).AddComponent<Hud>();
            W.Step(0.1f);
            // The gem's grandparent is the new Hud's root object, so the widgets sit inside one
            // container below that root.
            Assert.Same(hud.m_rootObject.transform, Widget("SoM_StealthGem").transform.parent.parent);
            // No log line mentions StealthHud, so the teardown and rebuild ran without reporting
            // anything.
            Assert.DoesNotContain(Log, l => l.Contains("StealthHud"));
        }
    }
}
