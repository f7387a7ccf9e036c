/*
 * Drives the choice menu through the World harness. An open choice pauses time and swallows game
 * input. Keys are ignored for a short lock after the menu opens and again after it closes. Options
 * are picked with number keys, or with the arrows plus a confirm key. The level-up offer is also
 * checked for its size, for including buffs already taken, for gating the magic buff and for a
 * stack cap.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using ValheimRogue;
using Xunit;

namespace PluginTests
{
    /// <summary>The choice menu: pause, blocked input, the input lock, keys and highlight.</summary>
    public class ChoiceTests
    {
        [Fact]
        public void AChoicePausesTheGameBlocksInputAndIsPickedWithKeysAfterItsLock()
        {
            using var w = new World();
            w.StartRun();
            Character boar = w.Creature("Boar", new Vector3(10f, 32f, 10f));
            boar.SetMoveDir(Vector3.forward);
            // A level 3 troll gives enough XP for level 2, which queues the buff choice that the
            // next step shows.
            w.Kill("Troll", level: 3);
            w.Step();
            Assert.Equal("Уровень 2: выберите усиление", ChoiceQueue.Current.Title);
            Assert.Equal(0f, Time.timeScale);
            Assert.True(Game.IsPaused());

            // While the menu is open, mouse look, creature movement, hotbar use and direct item
            // use must all have no effect.
            Vector3 boarAt = boar.transform.position;
            float yaw = w.Player.transform.forward.x;
            Input.SetAxis("Mouse X", 40f);
            w.Step();
            Input.SetAxis("Mouse X", 0f);
            Assert.False(w.Player.TakeInput());
            Assert.Equal(yaw, w.Player.transform.forward.x);
            Assert.Equal(boarAt, boar.transform.position);
            w.Player.UseHotbarItem(1);
            w.Player.UseItem(w.Player.GetInventory(), w.Player.GetInventory().GetAllItems()[0], false);
            Assert.Null(w.Player.GetRightItem());

            // A key pressed at once falls inside the opening lock. After 0.6 s it would count, but
            // with the game menu visible the choice is hidden and the key is ignored.
            w.Press(KeyCode.Alpha1);
            Assert.NotNull(ChoiceQueue.Current);
            w.Run(0.6f);
            Menu.m_visible = true;
            w.Press(KeyCode.Alpha1);
            Assert.DoesNotContain("Уровень 2: выберите усиление", w.Screen);
            Menu.m_visible = false;
            Assert.NotNull(ChoiceQueue.Current);

            // The two arrow presses and Return land on the second option. The pick is stored as
            // one stack and written to the run file at once.
            string second = ChoiceQueue.Current.Options[1].Name;
            w.Press(KeyCode.RightArrow);
            w.Press(KeyCode.RightArrow);
            w.Press(KeyCode.Return);
            Assert.Null(ChoiceQueue.Current);
            Assert.Equal(1, Buffs.Stacks(Buffs.Pool.First(b => b.Name == second).Id));
            Assert.Contains("\"BuffIds\": [\n    \"" + Buffs.Pool.First(b => b.Name == second).Id, File.ReadAllText(w.RunFile));

            // The same lock follows closing: Alpha1 does not equip anything until 0.4 s later.
            // After that, time, pause state and the boar all resume.
            w.Press(KeyCode.Alpha1);
            Assert.Null(w.Player.GetRightItem());
            w.Run(0.4f);
            w.Press(KeyCode.Alpha1);
            Assert.NotNull(w.Player.GetRightItem());
            Assert.Equal(1f, Time.timeScale);
            Assert.False(Game.IsPaused());
            Assert.NotEqual(boarAt, boar.transform.position);
        }

        [Fact]
        public void ALevelChoiceOffersThreeBuffsWithATakenOneAndTheMagicBuffOnceAfterTheMagicPath()
        {
            using var w = new World();
            w.StartRun();
            Buffs.Active["carry"] = 10;
            Buffs.Active["armor"] = 3;
            // Eight XP reaches level 2. The offer must hold three different buffs, include one
            // named buff and leave out another named one and the magic buff, which is not yet
            // available.
            RoguePlugin.AddXp(8);
            ChoiceSet set = ChoiceQueue.Current;
            Assert.Equal(3, set.Options.Select(o => o.Name).Distinct().Count());
            Assert.Contains(set.Options, o => o.Name == "Крепкая кожа");
            Assert.DoesNotContain(set.Options, o => o.Name == "Лёгкая поклажа" || o.Name == "Магический урон");

            // Once the path is done, the next offer includes the magic buff. Taking both queued
            // choices marks its one-time card as used.
            Meta.PathMagicDone = true;
            RoguePlugin.AddXp(11);
            Assert.Contains(ChoiceQueue.Pending[1].Options, o => o.Name == "Магический урон");
            w.Choose(1);
            w.Choose(1);
            Assert.True(Meta.MagicCardDone);
            // Later offers still hold three options, and at least one of them is a buff already
            // taken.
            RoguePlugin.AddXp(14);
            Assert.Equal(3, ChoiceQueue.Current.Options.Count);
            Assert.Contains(ChoiceQueue.Current.Options, o => Buffs.Stacks(Buffs.Pool.First(b => b.Name == o.Name).Id) > 0);

            // Vampire already has 5 stacks; applying it again leaves it at 5.
            Buffs.Active["vampire"] = 5;
            Buffs.Apply("vampire");
            Assert.Equal(5, Buffs.Stacks("vampire"));
        }

        [Fact]
        public void ANoticeClosesOnlyWithAConfirmKey()
        {
            using var w = new World();
            w.StartRun();
            // A notice ignores number and arrow keys even after the lock has passed, and closes
            // only on Space.
            ChoiceQueue.Enqueue(ChoiceFactory.NoticeChoice("Заголовок", "Текст"));
            w.Run(0.6f);
            w.Press(KeyCode.Alpha2);
            w.Press(KeyCode.RightArrow);
            Assert.NotNull(ChoiceQueue.Current);
            Assert.Contains("Текст", w.Screen);
            w.Press(KeyCode.Space);
            Assert.Null(ChoiceQueue.Current);
        }
    }
}
