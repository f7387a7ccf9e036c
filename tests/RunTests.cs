/*
 * Covers a run's life cycle. The start choice waits for the player's real first step, the run file
 * is written during play and on leaving, and the next spawn restores the run, clamping bad values.
 * Death, a broken save or a newer save start a new run instead. XP from kills is covered at the
 * end. A second World built on the same config folder reads what the first one saved, while
 * RoguePlugin, Buffs, Quests, Hidden and Fx hold the run state the assertions compare.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using ValheimRogue;
using Xunit;

namespace PluginTests
{
    /// <summary>A new run, its starting weapon, the run save, death and XP.</summary>
    public class RunTests
    {
        [Fact]
        public void NewRunWaitsForTheFirstStepThenGivesTheChosenWeaponAndVigor()
        {
            using var w = new World();
            // Neither the earlier walk nor moving the player 5 units with W held opens the start
            // choice. Only the later short walk does, and the save is not active before it.
            w.Walk(1.5f);
            w.Run(0.6f);
            Assert.Null(ChoiceQueue.Current);
            Assert.False(RunSave.Active);
            Input.Hold(KeyCode.W, true);
            w.Player.transform.position += new Vector3(0f, 0f, 5f);
            w.Step();
            Input.Hold(KeyCode.W, false);
            Assert.Null(ChoiceQueue.Current);

            w.Walk(0.1f);
            Assert.Equal("Выберите стартовое оружие", ChoiceQueue.Current.Title);
            w.Step();
            Assert.Contains("Кремнёвое копьё", w.Screen);
            Assert.Contains("Дубина", w.Screen);
            // Option 2 gives a flint knife and sets Vigor to about 900 s. The run save is then
            // active.
            w.Choose(2);

            Assert.Equal(1, w.Count("KnifeFlint"));
            Assert.InRange(Vigor.Remaining, 890f, 901f);
            Assert.True(RunSave.Active);
            Assert.Null(ChoiceQueue.Current);
        }

        [Fact]
        public void ARunIsSavedWhenThePlayerIsGoneAndResumedOnTheNextSpawn()
        {
            string config = World.NewFolder();
            string quests;
            using (var w = new World(config: config))
            {
                w.StartRun();
                // Nine boar kills reach level 2 with 1 XP left over (threshold 8), and one pickup
                // moves the collect quest to progress 1.
                for (int i = 0; i < 9; i++) w.Kill("Boar");
                Assert.Equal(2, RoguePlugin.Level);
                w.Player.Pickup(w.Ground(Quests.Active.First(q => q.Def.Kind == "collect").Def.Target, 1));
                Buffs.Active["pierce"] = 2;
                Hidden.Unlocked.Add("troll");
                Fx.Grant(Fx.RavenId, w.Player, true);
                // After 3.5 s of play the run file exists on disk.
                w.Run(3.5f);
                Assert.True(File.Exists(w.RunFile));
                quests = string.Join("|", Quests.Active.Select(q => q.Text + " " + q.Progress + "/" + q.Count));
                Assert.Contains("1/", quests);

                // Destroying the player saves the run, logs it and ends the active save.
                Object.Destroy(w.Player.gameObject);
                w.Run(0.1f);
                Assert.Contains("забег сохранён при выходе", w.Log);
                Assert.False(RunSave.Active);
            }
            // The second World must restore level, XP, buffs, hidden unlocks, the effect, Vigor
            // within a second, the pending level choice and every quest's progress.
            float vigor = Vigor.Remaining;
            using (var w = new World(config: config))
            {
                Assert.Equal(2, RoguePlugin.Level);
                Assert.Equal(1, RoguePlugin.Xp);
                Assert.Equal(2, Buffs.Stacks("pierce"));
                Assert.Contains("troll", Hidden.Unlocked);
                Assert.True(Fx.Active(Fx.RavenId));
                Assert.InRange(Vigor.Remaining, vigor - 1f, vigor + 1f);
                Assert.Contains(ChoiceQueue.Pending, c => c.Title == "Уровень 2: выберите усиление");
                Assert.Equal(quests, string.Join("|", Quests.Active.Select(q => q.Text + " " + q.Progress + "/" + q.Count)));
                Assert.True(RunSave.Active);
            }
        }

        [Fact]
        public void ABrokenSaveOrOneOfANewerFormatStartsANewRun()
        {
            string config = World.NewFolder();
            Directory.CreateDirectory(config);
            string file = Path.Combine(config, "ValheimRogue_run_42_World.json");
            // A truncated JSON file is logged as a failed load. A fresh level-1 run starts without
            // an active save.
            File.WriteAllText(file, "{\"Level\": 5, \"Quest");
            using (var w = new World(config: config))
            {
                Assert.Contains("не удалось загрузить забег", w.Log);
                Assert.Equal(1, RoguePlugin.Level);
                Assert.False(RunSave.Active);
            }
            // A SaveVersion of 2 is refused as coming from a newer version. The run starts new,
            // and no choice appears within 2.5 s.
            File.WriteAllText(file, "{\"Level\": 5, \"SaveVersion\": 2}");
            using (var w = new World(config: config))
            {
                Assert.Contains("более новой версией", w.Log);
                Assert.Equal(1, RoguePlugin.Level);
                w.Run(2.5f);
                Assert.Null(ChoiceQueue.Current);
            }
        }

        [Fact]
        public void RestoreRulesClampTheLevelXpBiomeAndBuffsAndRebuildPendingChoices()
        {
            string config = World.NewFolder();
            Directory.CreateDirectory(config);
            // The save holds out-of-range values and a buff list longer than its counts. Quest
            // lines hold the quest id followed by tab-separated fields.
            File.WriteAllText(Path.Combine(config, "ValheimRogue_run_42_World.json"),
                "{\"Level\": 0, \"Xp\": -5, \"Biome\": 9, \"BuffIds\": [\"vampire\", \"old\", \"armor\"], \"BuffCounts\": [9, 3]," +
                " \"QuestLines\": [\"kill|Troll|Убейте тролля\\t0\\t1\\t0\\tУбейте тролля\", \"kill|Nobody|?\\t1\\t2\\t0\\t?\", \"broken\"]," +
                " \"PendingChoices\": [\"Уровень 3: выберите усиление\", \"Награда за задание: выберите улучшение#v\", \"Выберите стартовое оружие\"]}");
            using var w = new World(config: config);
            // Restore clamps level 0 → 1, XP −5 → 0 and biome 9 → 5, and caps vampire at 5 (from
            // 9). It keeps the unknown id "old" with 3 stacks and gives armor, which has no count,
            // 0 stacks.
            Assert.Equal(1, RoguePlugin.Level);
            Assert.Equal(0, RoguePlugin.Xp);
            Assert.Equal(5, Meta.CurrentBiomeIndex);
            Assert.Equal(5, Buffs.Stacks("vampire"));
            Assert.Equal(3, Buffs.Stacks("old"));
            Assert.Equal(0, Buffs.Stacks("armor"));
            // Only the troll line survives: the unknown quest id is logged, and the line without
            // fields is dropped.
            Assert.Equal("Убейте тролля", Quests.Active.Single().Text);
            Assert.Contains("задание из сохранения не найдено: kill|Nobody|?", w.Log);
            // Pending choices are rebuilt from their titles. The "#v" suffix is stripped and puts
            // a vigor option into the reward choice.
            Assert.Equal(new[] { "Уровень 3: выберите усиление", "Награда за задание: выберите улучшение", "Выберите стартовое оружие" },
                ChoiceQueue.Pending.Select(c => c.Title));
            Assert.Contains(ChoiceQueue.Pending[1].Options, o => o.IsVigor);
        }

        [Fact]
        public void TheLocalPlayersDeathDeletesTheSaveAndTheNextSpawnStartsANewRun()
        {
            using var w = new World();
            w.StartRun();
            // Nine kills and one pick make level 2, and the run is saved.
            for (int i = 0; i < 9; i++) w.Kill("Boar");
            w.Choose(1);
            w.Run(3.5f);
            Assert.True(File.Exists(w.RunFile));

            // Death from a 1000-point blunt hit deletes the run file. The next spawn starts at
            // level 1 with no quest progress, no choice and no new file within 2.5 s.
            w.Player.Damage(new HitData { m_damage = new HitData.DamageTypes { m_blunt = 1000f } });
            w.Run(0.1f);
            Assert.False(File.Exists(w.RunFile));

            w.Spawn();
            w.Run(2.5f);
            Assert.Equal(1, RoguePlugin.Level);
            Assert.All(Quests.Active, q => Assert.Equal(0, q.Progress));
            Assert.Null(ChoiceQueue.Current);
            Assert.False(File.Exists(w.RunFile));
        }

        [Fact]
        public void KillsByThePlayerOrATamedCreatureGiveXpByLevelBiomeAndRarity()
        {
            using var w = new World();
            w.StartRun();
            // A level 2 boar gives 2 XP, and a troll gives 5 more.
            w.Kill("Boar", level: 2);
            Assert.Equal(2, RoguePlugin.Xp);
            w.Kill("Troll");
            Assert.Equal(7, RoguePlugin.Xp);

            // Killing a tamed creature gives no XP, and neither does a kill by an untamed
            // creature.
            Character tamedVictim = w.Creature("Boar", Vector3.zero);
            tamedVictim.SetTamed(true);
            tamedVictim.Damage(new HitData { m_damage = new HitData.DamageTypes { m_slash = 1000f }, m_attacker = w.Player });
            w.Kill("Boar", attacker: w.Creature("Greyling", Vector3.zero));
            Assert.Equal(7, RoguePlugin.Xp);

            // A tamed wolf's kill counts for the player: 1 XP brings the total to 8, so the player
            // reaches level 2 with 0 left and a buff choice opens.
            Character pet = w.Creature("Wolf", Vector3.zero);
            pet.SetTamed(true);
            w.Kill("Boar", attacker: pet);
            Assert.Equal(2, RoguePlugin.Level);
            Assert.Equal(0, RoguePlugin.Xp);
            Assert.Contains("Новый уровень: 2!", w.Messages);
            Assert.Equal("Уровень 2: выберите усиление", ChoiceQueue.Current.Title);
        }

        [Fact]
        public void XpRulesLevelThresholdsAndCreatureBiomes()
        {
            // Level thresholds rise by 3, from 8 to 11. So 20 XP gives 20 − 8 − 11 = 1 at level 3,
            // with two choices queued.
            RoguePlugin.ResetRun();
            Assert.Equal(8, RoguePlugin.XpForNextLevel);
            RoguePlugin.AddXp(20);
            Assert.Equal(3, RoguePlugin.Level);
            Assert.Equal(1, RoguePlugin.Xp);
            Assert.Equal(2, ChoiceQueue.Pending.Count);

            // A fixed creature biome overrides the one passed in (BlobTar → 4, Skeleton with 4 →
            // 1). An unknown name keeps the biome passed in.
            Assert.Equal(4, BiomeData.CreatureBiome("BlobTar", 0));
            Assert.Equal(2, BiomeData.CreatureBiome("Skeleton_Poison", 2));
            Assert.Equal(1, BiomeData.CreatureBiome("Skeleton", 4));
            Assert.Equal(3, BiomeData.CreatureBiome("Unknown", 3));
            Assert.Equal(new[] { 0, 0, 1, 2, 2, 3 }, Enumerable.Range(0, 6).Select(BiomeData.XpBonus));
            Assert.True(BiomeData.IsRareMob("Troll"));
            Assert.False(BiomeData.IsRareMob("Boar"));
            // Resets again so the static run state does not carry into other tests.
            RoguePlugin.ResetRun();
        }
    }
}
