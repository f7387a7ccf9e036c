/*
 * Checks biome quests through real pickups and kills. It covers what counts toward a collect
 * quest, how a finished kill quest returns with a larger target, that rare quests pay gear, when a
 * reward choice comes first, and the pick order and plural forms of quest text. Quests.Active
 * holds QuestState entries whose Progress and Count the assertions read directly.
 */
using System.Linq;
using UnityEngine;
using ValheimRogue;
using Xunit;

namespace PluginTests
{
    /// <summary>Biome quests: collecting, killing, rewards and the rules behind them.</summary>
    public class QuestTests
    {
        [Fact]
        public void PickupsAdvanceACollectQuestButTheSameStackDroppedByThePlayerDoesNot()
        {
            using var w = new World();
            w.StartRun();
            QuestDef wood = BiomeData.FindQuest("collect|Wood|Соберите 10 единиц дерева");
            // Replaces the run's collect quest with a 10-wood one, so the counts below are exact.
            Quests.Active.RemoveAll(q => q.Def.Kind == "collect");
            Quests.Active.Add(new QuestState { Def = wood, Count = 10, Text = wood.Text });
            QuestState quest = w.Quest(wood.Text);

            // Wood the player drops and picks back up does not count, so the same stack cannot be
            // counted twice.
            w.Give("Wood", 10);
            ItemDrop.ItemData own = w.Player.GetInventory().GetAllItems().Find(i => i.m_shared.m_name == World.Shared("Wood"));
            w.Player.DropItem(w.Player.GetInventory(), own, 10);
            ItemDrop dropped = Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Single();
            Assert.True(w.Player.Pickup(dropped.gameObject));
            Assert.Equal(0, quest.Progress);

            // Wood dropped by another humanoid counts by its stack, here 4.
            Humanoid greydwarf = new GameObject("Greydwarf").AddComponent<Humanoid>();
            ItemDrop.ItemData theirs = w.Db.GetItemPrefab("Wood").GetComponent<ItemDrop>().m_itemData.Clone();
            theirs.m_stack = 4;
            greydwarf.GetInventory().AddItem(theirs);
            greydwarf.DropItem(greydwarf.GetInventory(), theirs, 4);
            w.Step();
            Assert.True(w.Player.Pickup(Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Single().gameObject));
            Assert.Equal(4, quest.Progress);

            // With every slot full and the wood stack at 97, a 5-piece pickup takes only 3 and
            // leaves 2 on the ground. Only those 3 count, giving 4 + 3 = 7.
            Inventory inv = w.Player.GetInventory();
            inv.m_slots = inv.GetAllItems().Count;
            inv.GetAllItems().Find(i => i.m_shared.m_name == World.Shared("Wood")).m_stack = 97;
            GameObject ground = w.Ground("Wood", 5);
            Assert.False(w.Player.Pickup(ground));
            Assert.Equal(2, ground.GetComponent<ItemDrop>().m_itemData.m_stack);
            Assert.Equal(7, quest.Progress);

            // Freeing slots and picking up 3 more reaches 10, which completes the quest and
            // removes it.
            inv.m_slots = 32;
            w.Player.Pickup(w.Ground("Wood", 3));
            Assert.Null(w.Quest(wood.Text));
            Assert.Contains("Задание выполнено: Соберите 10 единиц дерева\nНаграда: ", w.Messages);
        }

        [Fact]
        public void AFinishedKillQuestRewardsAndComesBackWithAHigherTargetAndRareQuestsGiveGear()
        {
            using var w = new World();
            w.StartRun();
            // Five kills finish the meadows kill quest. Once its choices are taken, it returns
            // with a target of 6.
            for (int i = 0; i < 5; i++) w.Kill("Boar");
            Assert.Contains("Задание выполнено: Убейте 5 любых существ Лугов\nНаграда: ", w.Messages);
            while (ChoiceQueue.Current != null) w.Choose(1);
            w.Step();
            Assert.NotNull(w.Quest("Убейте 6 любых существ Лугов"));

            // Biome 1 adds exactly one rare quest, and killing its target adds exactly one new
            // inventory item.
            w.ReachBiome(1);
            QuestState rare = Quests.Active.Single(q => q.Def.Rare);
            int items = w.Player.GetInventory().GetAllItems().Count;
            w.Kill(rare.Def.Target);
            Assert.Contains("Задание выполнено: " + rare.Text + "\nНаграда: ", w.Messages);
            Assert.Equal(items + 1, w.Player.GetInventory().GetAllItems().Count);
        }

        [Fact]
        public void LowVigorOrNearlyBrokenGearPutsARewardChoiceFirst()
        {
            using var w = new World();
            w.StartRun();
            // After Vigor is reset, the kill quest's reward becomes a choice with a vigor option.
            // Taking it restores about 900 s.
            Vigor.Reset();
            for (int i = 0; i < 5; i++) w.Kill("Boar");
            Assert.Contains("Награда: выбор улучшения", w.Messages);
            ChoiceSet set = ChoiceQueue.Current;
            Assert.Equal("Награда за задание: выберите улучшение", set.Title);
            int vigor = set.Options.FindIndex(o => o.IsVigor);
            Assert.True(vigor >= 0);
            w.Choose(vigor + 1);
            Assert.InRange(Vigor.Remaining, 890f, 901f);
        }

        [Fact]
        public void QuestRulesPickOrderRarePoolsAndPluralForms()
        {
            using var w = new World();
            w.StartRun();
            // The meadows start with a kill_any and a collect quest, in that order. Biome 1 adds a
            // kill quest with exactly one rare among the three, while the meadows have no rare
            // pool.
            Assert.Equal(new[] { "kill_any", "collect" }, Quests.Active.Select(q => q.Def.Kind));
            w.ReachBiome(1);
            Assert.Equal(new[] { "kill_any", "collect", "kill" }, Quests.Active.Select(q => q.Def.Kind));
            Assert.Single(Quests.Active, q => q.Def.Rare);
            Assert.Empty(BiomeData.RarePool(0));

            QuestDef boars = BiomeData.QuestPool(0).First(d => d.Target == "Boar");
            // 1, 3 and 21 take the form ending in -а; 5 and 12 take the one ending in -ов.
            Assert.Equal("Убейте 1 кабана", Quests.FormatText(boars, 1));
            Assert.Equal("Убейте 3 кабана", Quests.FormatText(boars, 3));
            Assert.Equal("Убейте 5 кабанов", Quests.FormatText(boars, 5));
            Assert.Equal("Убейте 12 кабанов", Quests.FormatText(boars, 12));
            Assert.Equal("Убейте 21 кабана", Quests.FormatText(boars, 21));
        }
    }
}
