/*
 * Covers how Vigor is tied to the game's Rested effect, the repair and upgrade options of a reward
 * choice, and the seal breaker that merges fragments into a key. Vigor.Remaining is the run's own
 * timer. The first test shows it kept equal to Rested's remaining time (ttl minus elapsed), in
 * both directions, on each periodic check.
 */
using System.Linq;
using UnityEngine;
using ValheimRogue;
using Xunit;

namespace PluginTests
{
    /// <summary>Vigor and the Rested effect, upgrade and repair choices, the seal breaker.</summary>
    public class GearTests
    {
        /// <summary>
        /// Looks up Rested by the stable hash of its name, as the SEMan keys it.
        /// </summary>
        private static StatusEffect Rested(World w) { return w.Player.GetSEMan().GetStatusEffect("Rested".GetStableHashCode()); }

        [Fact]
        public void VigorKeepsTheRestedEffectInStepAdoptsALongerOneAndReappliesIt()
        {
            using var w = new World();
            w.StartRun();
            w.Run(5f);
            StatusEffect rested = Rested(w);
            Assert.Equal(Vigor.Remaining, rested.m_ttl - rested.m_time, 1);

            // After Rested is lengthened to 2000 s left, Vigor takes over that longer time within
            // one check.
            rested.m_ttl = rested.m_time + 2000f;
            w.Run(1.1f);
            Assert.InRange(Vigor.Remaining, 1997f, 2001f);

            // When Rested is removed, the next check reapplies it with Vigor's time and logs that
            // the effect was gone.
            w.Player.GetSEMan().RemoveStatusEffect(Rested(w));
            w.Run(1.1f);
            Assert.Equal(Vigor.Remaining, Rested(w).m_ttl - Rested(w).m_time, 1);
            Assert.Contains("эффект игры пропал", w.Log);
        }

        [Fact]
        public void RewardChoicesUpgradeAnOwnedItemAndRepairAllGear()
        {
            using var w = new World();
            w.StartRun();
            ItemDrop.ItemData spear = w.Player.GetInventory().GetAllItems().Single();
            spear.m_durability = 10f;
            // Five boar kills finish the starting kill quest. With the spear at 10 durability, the
            // reward offers a repair that reports one damaged item and restores it to 100.
            for (int i = 0; i < 5; i++) w.Kill("Boar");
            ChoiceSet set = ChoiceQueue.Current;
            Assert.Equal("Награда за задание: выберите улучшение", set.Title);
            int repair = set.Options.FindIndex(o => o.IsRepair);
            Assert.Equal("(повреждено предметов: 1)", set.Options[repair].Details());
            w.Choose(repair + 1);
            Assert.Equal(100f, spear.m_durability);
            Assert.Contains("Вся экипировка починена", w.Messages);

            spear.m_durability = 60f;
            // Upgrading the spear from level 1 to 2, of a maximum of 4, also refills its
            // durability to the new maximum of 150.
            ChoiceQueue.Enqueue(ChoiceFactory.RewardChoice("Награда за задание: выберите улучшение", false));
            int upgrade = ChoiceQueue.Current.Options.FindIndex(o => o.Name == "Улучшение: Кремнёвое копьё");
            Assert.Equal("(сейчас уровень 1, станет 2, максимум 4)", ChoiceQueue.Current.Options[upgrade].Details());
            w.Choose(upgrade + 1);
            Assert.Equal(2, spear.m_quality);
            Assert.Equal(150f, spear.m_durability);
            Assert.Contains("Кремнёвое копьё: уровень 2", w.Messages);
        }

        [Fact]
        public void NineKeyFragmentsBecomeAKeyUnlessAKeyIsHeld()
        {
            using var w = new World();
            w.StartRun();
            // Nine fragments make one key, so 11 leave 2. With a key already held, 9 fragments
            // stay unmerged.
            w.Give(SealBreaker.FragmentPrefab, 11);
            w.Run(1.1f);
            Assert.Equal(2, w.Count(SealBreaker.FragmentPrefab));
            Assert.Equal(1, w.Count(SealBreaker.KeyPrefab));
            Assert.Contains("Фрагменты собраны в разрушитель печатей", w.Messages);

            w.Give(SealBreaker.FragmentPrefab, 7);
            w.Run(1.1f);
            Assert.Equal(9, w.Count(SealBreaker.FragmentPrefab));
            Assert.Equal(1, w.Count(SealBreaker.KeyPrefab));
        }
    }
}
