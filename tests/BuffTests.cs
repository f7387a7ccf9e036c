/*
 * Checks that buff stacks written straight into Buffs.Active change the game's own results:
 * Character.Damage, the SEMan stamina hooks, carry weight, shield block power, walking speed and
 * healing on kills. Each test builds a World, starts a run, sets stack counts by id and then
 * compares what the game returns with figures worked out by hand. A creature's own SEMan or hits
 * are checked alongside, to show that only the player is affected.
 */
using UnityEngine;
using ValheimRogue;
using Xunit;

namespace PluginTests
{
    /// <summary>Each buff acting through the game method that the plugin patches.</summary>
    public class BuffTests
    {
        /// <summary>
        /// Spawns a fresh boar, makes the player the attacker and reads the damage as the drop from
        /// 100 health, so each call measures one hit on an untouched target. The HitData is passed
        /// through as given, so any change the damage code makes to it stays visible to the caller.
        /// </summary>
        private static float Dealt(World w, HitData hit)
        {
            Character target = w.Creature("Boar", new Vector3(5f, 32f, 5f));
            hit.m_attacker = w.Player;
            target.Damage(hit);
            return 100f - target.GetHealth();
        }

        private static HitData.DamageTypes Pierce(float v) { return new HitData.DamageTypes { m_pierce = v }; }

        [Fact]
        public void DamageBuffsScaleThePlayersHitsByTypeAndArmorCutsDamageTaken()
        {
            using var w = new World();
            w.StartRun();
            // The expected figures below show all_dmg adding 5% at ten stacks and each type buff
            // adding 10%, all multiplied together.
            foreach (string id in new[] { "pierce", "slash", "blunt", "all_dmg", "ranged", "fists", "magic", "backstab" })
                Buffs.Active[id] = 10;
            Buffs.Active["armor"] = 20;

            // Spear pierce gives 10 × 1.10 (pierce) × 1.05 (all_dmg) = 11.55. The slash hit with
            // no skill comes out the same.
            Assert.Equal(11.55f, Dealt(w, new HitData { m_damage = Pierce(10f), m_skill = Skills.SkillType.Spears }), 3);
            Assert.Equal(11.55f, Dealt(w, new HitData { m_damage = new HitData.DamageTypes { m_slash = 10f } }), 3);
            // A bow adds ranged on top: 11.55 × 1.10 = 12.705. Unarmed blunt adds fists in the
            // same way.
            Assert.Equal(12.705f, Dealt(w, new HitData { m_damage = Pierce(10f), m_skill = Skills.SkillType.Bows }), 3);
            Assert.Equal(12.705f, Dealt(w, new HitData { m_damage = new HitData.DamageTypes { m_blunt = 10f }, m_skill = Skills.SkillType.Unarmed }), 3);
            // Fire with elemental magic gives 10 × 1.05 (magic) × 1.05 (all_dmg) = 11.025.
            Assert.Equal(11.025f, Dealt(w, new HitData { m_damage = new HitData.DamageTypes { m_fire = 10f }, m_skill = Skills.SkillType.ElementalMagic }), 3);
            // Chop has no type buff, so only all_dmg applies (10.5). Backstab raises the bonus
            // from 3 to 3.3 on the hit itself, which the next assert reads back.
            var back = new HitData { m_damage = new HitData.DamageTypes { m_chop = 10f }, m_backstabBonus = 3f };
            Assert.Equal(10.5f * 3.3f, Dealt(w, back), 3);
            Assert.Equal(3.3f, back.m_backstabBonus, 3);

            // One creature hitting another ignores the player's buffs, so the 10 pierce lands as
            // 10.
            Character boar = w.Creature("Boar", Vector3.zero);
            Character other = w.Creature("Neck", Vector3.zero);
            other.Damage(new HitData { m_damage = Pierce(10f), m_attacker = boar });
            Assert.Equal(90f, other.GetHealth(), 3);
            // Armor compounds: each of the 20 stacks keeps 99% of the damage, so the player loses
            // 10 × 0.99^20 ≈ 8.18.
            w.Player.Damage(new HitData { m_damage = new HitData.DamageTypes { m_blunt = 10f }, m_attacker = boar });
            Assert.Equal(100f - 10f * Mathf.Pow(0.99f, 20), w.Player.GetHealth(), 3);
        }

        [Fact]
        public void UtilityBuffsCutStaminaRaiseBlockAndCarryHealOnKillsAndSpeedUp()
        {
            using var w = new World();
            w.StartRun();
            w.Walk(1f);
            float plain = w.Walked(1f);

            Buffs.Active["stam_attack"] = 10;
            Buffs.Active["stam_run"] = 20;
            Buffs.Active["stam_jump"] = 30;
            Buffs.Active["stam_dodge"] = 5;
            Buffs.Active["carry"] = 3;
            Buffs.Active["block"] = 10;
            Buffs.Active["speed"] = 20;
            Buffs.Active["vampire"] = 5;
            SEMan se = w.Player.GetSEMan();
            float attack = 10f, run = 10f, jump = 10f, dodge = 10f;
            // Each stamina stack cuts 1%: attack 10 → 9, run 20 → 8, jump 30 → 7, dodge 5 → 9.5.
            se.ModifyAttackStaminaUsage(10f, ref attack);
            se.ModifyRunStaminaDrain(10f, ref run);
            se.ModifyJumpStaminaUsage(10f, ref jump);
            se.ModifyDodgeStaminaUsage(10f, ref dodge);
            Assert.Equal(new[] { 9f, 8f, 7f, 9.5f }, new[] { attack, run, jump, dodge }, (a, b) => Mathf.Abs(a - b) < 1e-4f);
            float otherAttack = 10f;
            // Only the player's SEMan is changed, so the boar's attack cost stays 10.
            w.Creature("Boar", Vector3.zero).GetSEMan().ModifyAttackStaminaUsage(10f, ref otherAttack);
            Assert.Equal(10f, otherAttack);

            Assert.Equal(330f, w.Player.GetMaxCarryWeight());

            w.Give("ShieldWood", 1);
            ItemDrop.ItemData shield = w.Player.GetInventory().GetAllItems().Find(i => i.m_shared.m_name == World.Shared("ShieldWood"));
            // Block counts only once the shield is equipped: 20 before, 22 after, which is +10%
            // from ten stacks.
            Assert.Equal(20f, shield.GetBlockPower(1f));
            w.Player.UseItem(w.Player.GetInventory(), shield, false);
            Assert.Equal(22f, shield.GetBlockPower(1f), 3);

            // Twenty speed stacks make the same one-second walk 10% longer.
            Assert.Equal(plain * 1.1f, w.Walked(1f), 2);

            // Five vampire stacks heal 10 on the kill, taking health from 50 to 60.
            w.Player.SetHealth(50f);
            w.Kill("Boar");
            Assert.Equal(60f, w.Player.GetHealth());
        }
    }
}
