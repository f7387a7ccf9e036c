/*
 * Drives a started run through World steps and reads the drawn text back from w.Screen. Game state
 * is set directly through static fields such as Buffs.Active, Fx, InventoryGui.m_visible and
 * Chat.instance.m_focus, and key presses and clicks go through Input. Each change shows only after
 * the next Step, because Screen holds the last frame that was drawn.
 */
using UnityEngine;
using ValheimRogue;
using Xunit;

namespace PluginTests
{
    /// <summary>The side HUD and the buffs panel, read back from the labels of the frame.</summary>
    public class UiTests
    {
        [Fact]
        public void TheHudShowsBiomeLevelXpVigorQuestsAndBuffsUnlessAGameWindowIsOpen()
        {
            using var w = new World();
            w.StartRun();
            // One buff at level 2, which the panel button is expected to show as "(2)".
            Buffs.Active["slash"] = 2;
            // One Boar kill should appear as 1 on both the 8-point level bar and the 5-kill quest.
            w.Kill("Boar");
            w.Step();
            string screen = w.Screen;
            foreach (string text in new[] { "Луга", "Уровень", "1 / 8", "Бодрость", "15:00", "Убейте 5 любых существ Лугов", "1 / 5", "[B] Усиления (2)" })
                Assert.Contains(text, screen);

            // The flag is cleared before Screen is read, which works because Screen still holds
            // the frame drawn while the inventory was open.
            InventoryGui.m_visible = true;
            w.Step();
            InventoryGui.m_visible = false;
            Assert.DoesNotContain("Уровень", w.Screen);
        }

        [Fact]
        public void TheBuffsPanelOpensWithBListsBuffsAndTogglesEffectsByKeyAndClick()
        {
            using var w = new World();
            w.StartRun();
            w.Press(KeyCode.B);
            w.Step();
            Assert.Contains("Пока нет усилений.", w.Screen);
            // While the panel is open the player gets no input and the cursor is freed; Escape
            // restores both.
            Assert.False(w.Player.TakeInput());
            Assert.True(Cursor.visible);
            Assert.Equal(CursorLockMode.None, Cursor.lockState);
            w.Press(KeyCode.Escape);
            w.Step();
            Assert.DoesNotContain("Пока нет усилений.", w.Screen);
            Assert.True(w.Player.TakeInput());
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);

            Buffs.Active["pierce"] = 5;
            // Of the two granted effects, the first listed is expected off and the second on, with
            // keys 1 and 2 following that list order.
            Fx.Grant(Fx.BatsId, w.Player, true);
            Fx.Grant(Fx.RavenId, w.Player, true);
            w.Press(KeyCode.B);
            w.Step();
            Assert.Contains("Острие 5 / 30", w.Screen);
            Assert.Contains("+5% колющего урона", w.Screen);
            Assert.Contains("ВЫКЛ  [1]", w.Screen);
            Assert.Contains("ВКЛ  [2]", w.Screen);

            w.Press(KeyCode.Alpha1);
            w.Step();
            // Pressing 1 turns bats on and ravens off, so at most one effect is active at a time.
            Assert.True(Fx.Active(Fx.BatsId));
            Assert.False(Fx.Active(Fx.RavenId));
            Rect toggle = UiKit.Hits["fx_raven"];
            // UiKit.Hits rects use a top-left origin while mouse positions use bottom-left, so y
            // is flipped with Screen.height; the 2-pixel offset puts the click just inside the
            // toggle's corner.
            Input.Click(0, new Vector3(toggle.x + 2f, UnityEngine.Screen.height - toggle.y - 2f, 0f));
            w.Step();
            Assert.True(Fx.Active(Fx.RavenId));
            Assert.False(Fx.Active(Fx.BatsId));

            w.Press(KeyCode.B);
            w.Step();
            Assert.DoesNotContain("Острие 5 / 30", w.Screen);
            // Chat focus must stop B from opening the panel.
            Chat.instance.m_focus = true;
            w.Press(KeyCode.B);
            w.Step();
            Assert.DoesNotContain("Острие 5 / 30", w.Screen);
            Chat.instance.m_focus = false;
            // After 8 XP, enough to fill the bar shown as "x / 8", B also leaves the panel closed.
            RoguePlugin.AddXp(8);
            w.Press(KeyCode.B);
            w.Step();
            Assert.DoesNotContain("Острие 5 / 30", w.Screen);
        }
    }
}
