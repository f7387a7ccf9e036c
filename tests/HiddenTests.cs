/*
 * Follows hidden quests from opening to exhaustion. The first kill of a marked creature opens one,
 * later kills finish it and hand out one prize each until Hidden has none left, and a quest closes
 * when its end biome is reached. Also checks the reward rules (pity after misses, one-time drops,
 * independent rolls), the staged magic and lox chains, and boss kills that record progress, place
 * a loot chest and move the run to the next biome.
 */
using System.IO;
using System.Linq;
using ValheimRogue;
using Xunit;

namespace PluginTests
{
    /// <summary>Hidden quests, the magic and lox chains, bosses and biomes.</summary>
    public class HiddenTests
    {
        /// <summary>
        /// The troll quest hands these pieces out, one per completion.
        /// </summary>
        private static readonly string[] TrollArmor = { "HelmetTrollLeather", "ArmorTrollLeatherChest", "ArmorTrollLeatherLegs" };

        [Fact]
        public void ATrollOpensItsHiddenQuestLaterKillsCompleteItUntilItsRewardsAreUsedUp()
        {
            using var w = new World();
            w.StartRun();
            // In biome 1 the first troll kill only opens the quest and gives no armor. The quest
            // shows up in the active list after one step.
            w.ReachBiome(1);
            w.Kill("Troll");
            Assert.Contains("Открыто скрытое задание: Убейте тролля", w.Messages);
            Assert.Equal(0, TrollArmor.Sum(w.Count));
            w.Step();
            Assert.NotNull(w.Quest("Убейте тролля"));

            // Each later troll kill finishes the quest once and adds one piece. Settle lets the
            // world run between kills.
            for (int piece = 1; piece <= 3; piece++)
            {
                w.Kill("Troll");
                Assert.Equal(piece, TrollArmor.Sum(w.Count));
                w.Settle();
            }
            // After three completions the rewards are used up and the quest is no longer listed.
            Assert.Equal(3, w.Player.m_messages.Count(m => m.StartsWith("Скрытое задание выполнено: Убейте тролля\nНаграда: ")));
            Assert.Null(w.Quest("Убейте тролля"));
            // The serpent quest pays on opening: five stews come with the message that opens it.
            w.Kill("Serpent");
            Assert.Equal(5, w.Count("SerpentStew"));
            Assert.Contains("Открыто скрытое задание: Убейте морского змея\nНаграда: ", w.Messages);
        }

        [Fact]
        public void HiddenQuestsEndAtTheirEndBiomeAndTheDvergerRoguesGivePrizesOnce()
        {
            using var w = new World();
            w.StartRun();
            w.ReachBiome(1);
            w.Kill("Bjorn");
            w.Step();
            Assert.NotNull(w.Quest("Убейте медведя"));
            // Reaching biome 2 ends the bear quest, even though it is unfinished.
            w.ReachBiome(2);
            Assert.Null(w.Quest("Убейте медведя"));

            w.ReachBiome(5);
            w.Kill("Dverger");
            Assert.Contains("Открыто скрытое задание: Интересная штуковина", w.Messages);
            w.Settle();
            // Twenty further kills in two batches yield exactly one crossbow and 100 bolts, and
            // then the quest is gone.
            for (int i = 0; i < 10; i++) { w.Kill(i % 2 == 0 ? "Dverger" : "DvergerArbalest"); w.Settle(); }
            Assert.Equal(1, w.Count("CrossbowArbalest"));
            Assert.Equal(100, w.Count("BoltCarapace"));
            for (int i = 0; i < 10; i++) { w.Kill("Dverger"); w.Settle(); }
            Assert.Equal(1, w.Count("CrossbowArbalest"));
            Assert.Null(w.Quest("Интересная штуковина: убейте двергов-разбойников"));
        }

        [Fact]
        public void HiddenRewardRulesPityWeightedPicksAndIndependentRolls()
        {
            using var w = new World();
            w.StartRun();
            HiddenDef fenring = Hidden.FindById("fenring");
            // A recorded second miss forces the next roll to drop an item and clears every miss
            // record for this quest.
            Hidden.Got.Add("miss:fenring:2");
            Assert.DoesNotContain("(вещь не выпала)", Hidden.GiveReward(fenring, w.Player));
            Assert.DoesNotContain(Hidden.Got, g => g.StartsWith("miss:fenring:"));
            // Rolls go on while items remain. A run of misses never exceeds two, so pity always
            // lands by the third roll.
            int misses = 0;
            while (Hidden.Remaining(fenring).Count > 0)
            {
                misses = Hidden.GiveReward(fenring, w.Player).EndsWith("(вещь не выпала)") ? misses + 1 : 0;
                Assert.InRange(misses, 0, 2);
            }
            Assert.Equal(3, w.Count("HelmetFenring") + w.Count("ArmorFenringChest") + w.Count("ArmorFenringLegs"));
            // With all three pieces given, the reward text becomes "нет" and the quest counts as
            // exhausted.
            Assert.Equal("нет", Hidden.GiveReward(fenring, w.Player));
            Assert.True(Hidden.Exhausted(fenring));

            HiddenDef bear = Hidden.FindById("bear_claws");
            // The claw rolls apart from the meat: within 30 tries the claw drops once, and meat
            // always arrives in multiples of three.
            for (int i = 0; i < 30 && w.Count("FistBjornClaw") == 0; i++) Hidden.GiveReward(bear, w.Player);
            Assert.Equal(1, w.Count("FistBjornClaw"));
            Assert.True(w.Count("CookedBjornMeat") % 3 == 0 && w.Count("CookedBjornMeat") > 0);
            Assert.True(Hidden.Exhausted(bear));
        }

        [Fact]
        public void TheMagicPathGivesMageArmorAndDishesThenTheMagicBuffAndTheRaven()
        {
            using var w = new World();
            w.StartRun();
            w.ReachBiome(5);
            // The first mage kill opens the path. The next 2, 3 and 4 kills finish three kill
            // stages, giving three mage armor pieces and 9 aspic in all.
            w.Kill("DvergerMage");
            Assert.Contains(MagicPath.Opened, w.Messages);
            for (int i = 0; i < 2 + 3 + 4; i++) { w.Settle(); w.Kill("DvergerMage"); }
            Assert.Equal(3, w.Count("HelmetMage") + w.Count("ArmorMageLegs") + w.Count("ArmorMageChest"));
            Assert.Equal(9, w.Count("SeekerAspic"));

            // After a settle, each collect stage becomes an active quest and is finished by
            // picking up its target count.
            foreach (MagicStage stage in MagicPath.Stages.Where(s => s.Collect))
            {
                w.Settle();
                Assert.NotNull(w.Quest(stage.Text));
                w.Player.Pickup(w.Ground(stage.Target, stage.Count));
            }
            // The last stage gives the fireball staff, marks the path done, turns on Raven and
            // makes the magic buff available.
            Assert.Equal(1, w.Count("StaffFireball"));
            Assert.True(Meta.PathMagicDone);
            Assert.True(Fx.Active(Fx.RavenId));
            Assert.StartsWith("Путь магии пройден", w.Player.m_messages.Last());
            Assert.True(Buffs.IsAvailable(Buffs.Find("magic")));
        }

        [Fact]
        public void TheLoxHuntInThePlainsGivesLoxArmorInThreeStages()
        {
            using var w = new World();
            w.StartRun();
            w.ReachBiome(4);
            w.Kill("Lox");
            Assert.Contains(LoxPath.OpenedText, w.Messages);
            // Lox stages need 5, 8 and 10 kills after the opening one and give three lox armor
            // pieces in all.
            for (int i = 0; i < 5 + 8 + 10; i++) { w.Settle(); w.Kill("Lox"); }
            Assert.Equal(3, w.Count("HelmetLox") + w.Count("ArmorLoxLegs") + w.Count("ArmorLoxChest"));
            Assert.StartsWith("Меховая охота завершена", w.Player.m_messages.Last());
        }

        [Fact]
        public void ABossKillIsRecordedLeavesAFilledChestOrItsLootAndMovesToTheNextBiome()
        {
            using var w = new World();
            w.StartRun();
            // Eikthyr's kill is written to the meta file, the biome index goes from 0 to 1, and
            // Vigor gains 20 minutes (1200 s, within a second).
            float vigor = Vigor.Remaining;
            UnityEngine.Vector3 at = w.Player.transform.position + new UnityEngine.Vector3(3f, 0f, 0f);
            w.Kill("Eikthyr");
            Assert.Contains("\"Meadows\"", File.ReadAllText(Path.Combine(BepInEx.Paths.ConfigPath, "ValheimRogue_meta.json")));
            Assert.Equal(1, Meta.CurrentBiomeIndex);
            Assert.Contains("Активный биом: Чёрный лес\nНовые задания и награды, бодрость +20 мин.", w.Messages);
            Assert.InRange(Vigor.Remaining, vigor + 1190f, vigor + 1201f);
            // The chest sits 3 units along x from where the player stood. It is filled over the
            // next two steps, and a step later the quest list holds only biome 1 pool quests.
            Container chest = UnityEngine.Object.FindObjectsByType<Container>(UnityEngine.FindObjectsSortMode.None).Single();
            Assert.Equal(at, chest.transform.position);
            w.Step();
            w.Step();
            Assert.Equal(80, chest.GetInventory().CountItems(World.Shared("BronzeNails")));
            w.Step();
            Assert.All(Quests.Active, q => Assert.Contains(q.Def, BiomeData.QuestPool(1).Concat(BiomeData.RarePool(1))));

            // With the chest prefab removed from the scene, the boss loot goes straight to the
            // player instead.
            ZNetScene.instance.m_prefabs.Remove(ZNetScene.instance.GetPrefab("piece_chest"));
            w.Kill("gd_king");
            Assert.Equal(3, w.Count("Sausages"));

            // The last boss opens the final notice, and the biome index stays at 5.
            w.ReachBiome(5);
            w.Kill("SeekerQueen");
            Assert.Equal("Прогресс версии пройден", ChoiceQueue.Current.Title);
            Assert.Equal(5, Meta.CurrentBiomeIndex);
        }
    }
}
