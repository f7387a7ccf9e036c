/*
 * Runs the Bats and Raven effects through the live game loop. It covers how Bats unlocks from
 * gear, that granting one effect turns the other off, the stat changes each one brings, and how
 * their companion objects follow the player, hide, and in the case of Bats catch a fall. Fx holds
 * the active effect. The assertions read its state together with the player's stats, messages and
 * the companions' transforms after timed runs.
 */
using System.Linq;
using UnityEngine;
using ValheimRogue;
using Xunit;

namespace PluginTests
{
    /// <summary>The Bats and Raven effects: unlocking, their stats and their companions.</summary>
    public class EffectTests
    {
        /// <summary>
        /// Returns the root-level companion objects for a prefab. FindObjectsOfTypeAll also returns
        /// inactive objects, so hidden companions are still found and can be checked for
        /// activeSelf.
        /// </summary>
        private static GameObject[] Clones(string prefab)
        {
            return Resources.FindObjectsOfTypeAll<GameObject>().Where(g => g.name == "Bi0heimFx_" + prefab && g.transform.parent == null).ToArray();
        }

        [Fact]
        public void BatsUnlockWithTheFenringGearOnlyOneEffectIsOnAndEachChangesItsStats()
        {
            using var w = new World();
            w.StartRun();
            w.Walk(1f);
            float plain = w.Walked(1f);
            // The three armor pieces alone do not unlock Bats. Only after the claw is also granted
            // does the next check turn the effect on and post its message.
            foreach (string piece in new[] { "HelmetFenring", "ArmorFenringChest", "ArmorFenringLegs" }) Hidden.Got.Add(piece);
            w.Run(1.1f);
            Assert.False(Fx.IsUnlocked(Fx.BatsId));
            Equipment.MarkGranted("FistFenrirClaw");
            w.Run(1.1f);
            Assert.True(Fx.Active(Fx.BatsId));
            Assert.Contains("Тьма дарует тебе силу", w.Messages);

            // Bats sets max and current health to 85 and makes walking 2.5% faster.
            Assert.Equal(85f, w.Player.GetMaxHealth(), 3);
            Assert.Equal(85f, w.Player.GetHealth(), 3);
            Assert.Equal(plain * 1.025f, w.Walked(1f), 2);
            // A 40-point slash hit with a sword heals 0.8 (2%) from 50. The bow hit after it heals
            // nothing.
            w.Player.SetHealth(50f);
            Character boar = w.Creature("Boar", Vector3.zero);
            boar.Damage(new HitData { m_damage = new HitData.DamageTypes { m_slash = 40f }, m_attacker = w.Player, m_skill = Skills.SkillType.Swords });
            Assert.Equal(50.8f, w.Player.GetHealth(), 3);
            boar.Damage(new HitData { m_damage = new HitData.DamageTypes { m_pierce = 40f }, m_attacker = w.Player, m_skill = Skills.SkillType.Bows });
            Assert.Equal(50.8f, w.Player.GetHealth(), 3);

            // Granting Raven turns Bats off. With 60 base eitr, Raven adds 50 max eitr and about
            // 1.5 eitr per second, and the Bats speed bonus is gone.
            w.Player.m_baseEitr = 60f;
            Fx.Grant(Fx.RavenId, w.Player, true);
            w.Run(8f);
            Assert.False(Fx.Active(Fx.BatsId));
            Assert.Equal(110f, w.Player.GetMaxEitr(), 3);
            float eitr = w.Player.GetEitr();
            w.Run(1f);
            Assert.InRange(w.Player.GetEitr(), eitr + 1.45f, eitr + 1.55f);
            Assert.Equal(plain, w.Walked(1f), 2);
            // With Raven on, this elemental magic hit leaves the neck at 93.
            Character neck = w.Creature("Neck", Vector3.zero);
            neck.Damage(new HitData { m_damage = new HitData.DamageTypes { m_fire = 10f }, m_attacker = w.Player, m_skill = Skills.SkillType.ElementalMagic });
            Assert.Equal(93f, neck.GetHealth(), 3);

            // After B and then 2, Raven is off, max eitr drops back to 60, and current eitr grows
            // by no more than one second's regen.
            eitr = w.Player.GetEitr();
            w.Press(KeyCode.B);
            w.Press(KeyCode.Alpha2);
            w.Run(1.1f);
            Assert.False(Fx.Active(Fx.RavenId));
            Assert.Equal(60f, w.Player.GetMaxEitr(), 3);
            Assert.InRange(w.Player.GetEitr(), eitr, eitr + 1.2f);
        }

        [Fact]
        public void BatsCircleOutdoorsLeaveUnderARoofAndCatchAFallWithACooldown()
        {
            using var w = new World();
            w.StartRun();
            // Three bats spawn and circle 1–4 units from the player. Under shelter they are hidden
            // within 2.5 s, and they return within 4 s of leaving it.
            Fx.Grant(Fx.BatsId, w.Player, true);
            w.Run(3f);
            GameObject[] bats = Clones("Bat");
            Assert.Equal(3, bats.Length);
            Assert.All(bats, b => Assert.InRange(Vector3.Distance(b.transform.position, w.Player.transform.position), 1f, 4f));
            w.Player.m_inShelter = true;
            w.Run(2.5f);
            Assert.All(bats, b => Assert.False(b.activeSelf));
            w.Player.m_inShelter = false;
            w.Run(4f);
            Assert.All(bats, b => Assert.True(b.activeSelf && Vector3.Distance(b.transform.position, w.Player.transform.position) < 4f));

            // A 30-unit drop triggers the glide: a message, a sink no faster than SinkSpeed (with
            // 0.2 of slack), and a cooldown effect whose remaining time is within 3 s of its full
            // length.
            w.Player.transform.position += new Vector3(0f, 30f, 0f);
            w.Run(3f);
            Assert.Contains("Летучие мыши подхватили вас", w.Messages);
            Assert.True(BatGlide.Active);
            Assert.True(w.Player.GetComponent<Rigidbody>().velocity.y >= -BatGlide.SinkSpeed - 0.2f);
            StatusEffect cooldown = w.Player.GetSEMan().GetStatusEffect("Bi0BatGlideCooldown".GetStableHashCode());
            Assert.InRange(cooldown.m_ttl - cooldown.m_time, BatGlide.Cooldown - 3f, BatGlide.Cooldown);
            while (!w.Player.IsOnGround()) w.Step();
            // After the glide lands, this explicit 40-point fall hit leaves health at the Bats
            // maximum of 85.
            w.Player.Damage(new HitData { m_damage = new HitData.DamageTypes { m_damage = 40f }, m_hitType = HitData.HitType.Fall });
            Assert.Equal(85f, w.Player.GetHealth(), 3);

            // A second drop while the cooldown runs is not caught, and the fall kills the player.
            w.Player.transform.position += new Vector3(0f, 30f, 0f);
            w.Run(4f);
            Assert.False(BatGlide.Active);
            Assert.True(w.Player.IsDead());
        }

        [Fact]
        public void TheRavenPerchesOnTheShoulderFollowsARunnerAndLeavesIndoors()
        {
            using var w = new World();
            w.StartRun();
            Fx.Grant(Fx.RavenId, w.Player, true);
            w.Step();
            // Raven spawns perched 1.4 above the player and 0.2 to the left, with the landed model
            // shown and the flying model hidden.
            GameObject raven = Clones("Crow").Single();
            Transform t = w.Player.transform;
            Assert.Equal(t.position + Vector3.up * 1.4f - t.right * 0.2f, raven.transform.position);
            Transform landed = raven.GetComponentsInChildren<Transform>(true).First(x => x.name == "crow_landed");
            Transform flying = raven.GetComponentsInChildren<Transform>(true).First(x => x.name == "crow_flying");
            Assert.True(landed.gameObject.activeSelf);
            Assert.False(flying.gameObject.activeSelf);

            // Walking makes the raven fly and follow within 1–6 units. Standing still for 4 s lets
            // it land again.
            w.Walk(2f);
            Assert.True(flying.gameObject.activeSelf);
            Assert.InRange(Vector3.Distance(raven.transform.position, t.position), 1f, 6f);
            w.Run(4f);
            Assert.True(landed.gameObject.activeSelf);

            // Indoors the raven hides within 2.5 s, and it comes back within 6 s of going outside.
            w.Player.m_inInterior = true;
            w.Run(2.5f);
            Assert.False(raven.activeSelf);
            w.Player.m_inInterior = false;
            w.Run(6f);
            Assert.True(raven.activeSelf);
        }
    }
}
