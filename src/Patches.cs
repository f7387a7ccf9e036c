/*
 * Harmony patches that turn the local player's buff stacks and EffectStats effects into game
 * numbers. Each patch reads Buffs.Stacks at call time, so a new stack takes effect on the next
 * call. Local-player checks use Player.m_localPlayer, and for SEMan and Humanoid they read private
 * fields through reflection. Damage is changed in a prefix before the game applies it; stamina
 * costs, block power, carry weight and move speed are changed in postfixes.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimRogue
{
    // урон: множители бафов по типу удара
    [HarmonyPatch(typeof(Character), "Damage")]
    public static class DamagePatch
    {
        /// <summary>
        /// Changes the hit in place before Character.Damage processes it.
        /// </summary>
        private static void Prefix(Character __instance, HitData hit)
        {
            Player p = Player.m_localPlayer;
            if (p == null || hit == null)
            {
                return;
            }
            // The player's own hits on themself get none of the attack bonuses, only the armor
            // reduction below.
            bool playerAttacker = hit.GetAttacker() == p;

            // урон по типам оружия/атаки (баффы, только игрок атакует)
            if (playerAttacker && __instance != p)
            {
                // The type buffs change only their own field, and mAll then scales all types. For
                // example, 100 pierce with 10 pierce and 10 all_dmg stacks gives 100 × 1.10 = 110,
                // then × 1.05 = 115.5.
                float mAll = 1f + 0.005f * Buffs.Stacks("all_dmg");
                hit.m_damage.m_pierce *= 1f + Buffs.Step * Buffs.Stacks("pierce");
                hit.m_damage.m_slash *= 1f + Buffs.Step * Buffs.Stacks("slash");
                hit.m_damage.m_blunt *= 1f + Buffs.Step * Buffs.Stacks("blunt");

                // по скиллу удара: лук/арбалет, перчатки, магия
                string skill = hit.m_skill.ToString();
                // Compares the skill enum's name. Magic uses 0.5% per stack, and the skill factor
                // multiplies into mAll.
                float mType = 1f;
                if (skill == "Bows" || skill == "Crossbows")
                {
                    mType += Buffs.Step * Buffs.Stacks("ranged");
                }
                else if (skill == "Unarmed")
                {
                    mType += Buffs.Step * Buffs.Stacks("fists");
                }
                else if (skill == "ElementalMagic" || skill == "BloodMagic")
                {
                    mType += 0.005f * Buffs.Stacks("magic");
                }
                if (mType != 1f)
                {
                    mAll *= mType;
                }

                // Чёрный ворон
                if (EffectStats.Raven && EffectStats.IsMagic(hit))
                {
                    // Applied only to hits that EffectStats.IsMagic accepts, on top of the other
                    // factors.
                    mAll *= EffectStats.RavenMagicDamage;
                }

                // удар в спину: усиливается только бонус бэкстаба.
                int back = Buffs.Stacks("backstab");
                // Only raises a backstab bonus the game has already set above 1: a bonus of 3 with
                // 10 stacks becomes 3 × 1.1 = 3.3.
                if (back > 0 && hit.m_backstabBonus > 1f)
                {
                    hit.m_backstabBonus *= 1f + Buffs.Step * back;
                }

                if (mAll != 1f)
                {
                    Buffs.MultiplyAll(hit, mAll);
                }
            }

            // защита: бафф
            if (__instance == p)
            {
                int armorStacks = Buffs.Stacks("armor");
                if (armorStacks > 0)
                {
                    // Compounds per stack instead of adding: 20 stacks give 0.99^20 ≈ 0.818, an
                    // 18.2% cut.
                    Buffs.MultiplyAll(hit, Mathf.Pow(0.99f, armorStacks));
                }
            }
        }
    }

    //расход выносливости.
    public static class StaminaBuffs
    {
        // m_character в SEMan
        private static readonly FieldInfo CharField = AccessTools.Field(typeof(SEMan), "m_character");

        /// <summary>Уменьшает переданный по ссылке расход выносливости.</summary>
        public static void Reduce(SEMan sm, ref float value, string id)
        {
            // Subtracts 1% of the cost per stack, so 30 stacks give a factor of 0.7; the floor of
            // 0 matters only past 100 stacks. When the reflected field cannot be found, the cost
            // is left unchanged.
            int stacks = Buffs.Stacks(id);
            if (stacks <= 0 || sm == null || CharField == null)
            {
                return;
            }
            Player p = Player.m_localPlayer;
            if (p == null)
            {
                return;
            }
            // только расход локального игрока
            if (CharField.GetValue(sm) != p)
            {
                return;
            }
            // The new value reaches the caller through the ref parameter.
            value *= Mathf.Max(0f, 1f - Buffs.Step * stacks);
        }
    }

    [HarmonyPatch(typeof(SEMan), "ModifyAttackStaminaUsage")]
    public static class StaminaAttackPatch
    {
        /// <summary>
        /// Harmony binds __1 to the patched method's second parameter by position and runs this
        /// after the original method.
        /// </summary>
        private static void Postfix(SEMan __instance, ref float __1)
        {
            StaminaBuffs.Reduce(__instance, ref __1, "stam_attack");
        }
    }

    [HarmonyPatch(typeof(SEMan), "ModifyRunStaminaDrain")]
    public static class StaminaRunPatch
    {
        private static void Postfix(SEMan __instance, ref float __1)
        {
            StaminaBuffs.Reduce(__instance, ref __1, "stam_run");
        }
    }

    [HarmonyPatch(typeof(SEMan), "ModifyJumpStaminaUsage")]
    public static class StaminaJumpPatch
    {
        private static void Postfix(SEMan __instance, ref float __1)
        {
            StaminaBuffs.Reduce(__instance, ref __1, "stam_jump");
        }
    }

    [HarmonyPatch(typeof(SEMan), "ModifyDodgeStaminaUsage")]
    public static class StaminaDodgePatch
    {
        private static void Postfix(SEMan __instance, ref float __1)
        {
            StaminaBuffs.Reduce(__instance, ref __1, "stam_dodge");
        }
    }

    // сила блока предмета в руках игрока
    [HarmonyPatch]
    public static class BlockPowerPatch
    {
        /// <summary>
        /// Private hand slots, read through reflection to check whether an item is held.
        /// </summary>
        private static readonly FieldInfo LeftItem = AccessTools.Field(typeof(Humanoid), "m_leftItem");
        private static readonly FieldInfo RightItem = AccessTools.Field(typeof(Humanoid), "m_rightItem");

        /// <summary>
        /// Patches every public instance overload named GetBlockPower that returns float.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (MethodInfo m in typeof(ItemDrop.ItemData).GetMethods(
                BindingFlags.Public | BindingFlags.Instance))
            {
                if (m.Name == "GetBlockPower" && m.ReturnType == typeof(float))
                {
                    yield return m;
                }
            }
        }

        /// <summary>
        /// Returning false makes Harmony skip this patch when a hand field or every overload is
        /// missing; the loop returns on the first overload found.
        /// </summary>
        private static bool Prepare()
        {
            if (LeftItem == null || RightItem == null)
            {
                return false;
            }
            foreach (MethodBase unused in TargetMethods())
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Only items in the local player's left or right hand are boosted, 1% per stack. Any
        /// exception leaves the result unchanged, since it is only written on the last line.
        /// </summary>
        private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
        {
            int stacks = Buffs.Stacks("block");
            if (stacks <= 0)
            {
                return;
            }
            try
            {
                Player p = Player.m_localPlayer;
                if (p == null)
                {
                    return;
                }
                bool held = LeftItem.GetValue(p) == __instance
                    || RightItem.GetValue(p) == __instance;
                if (!held)
                {
                    return;
                }
                __result *= 1f + Buffs.Step * stacks;
            }
            catch
            {
            }
        }
    }

    // +10 к грузоподъёмности за 1 стак "Лёгкая поклажа"
    [HarmonyPatch(typeof(Player), "GetMaxCarryWeight")]
    public static class CarryWeightPatch
    {
        private static void Postfix(Player __instance, ref float __result)
        {
            int stacks = Buffs.Stacks("carry");
            if (stacks <= 0 || __instance != Player.m_localPlayer)
            {
                return;
            }
            // Flat bonus: 10 stacks add 100.
            __result += 10f * stacks;
        }
    }

    // скорость передвижения: за стак "Быстрая поступь" (+0,5% за стак)
    // и эффект EffectStats.Bats (+2,5%)
    [HarmonyPatch]
    public static class MoveSpeedPatch
    {
        private static readonly FieldInfo CharField = AccessTools.Field(typeof(SEMan), "m_character");

        /// <summary>
        /// Harmony skips this patch through Prepare when the method cannot be found.
        /// </summary>
        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(SEMan), "ApplyStatusEffectSpeedMods");
        }

        private static bool Prepare()
        {
            return TargetMethod() != null;
        }

        /// <summary>
        /// __0 is the patched method's first parameter. The &amp;&amp; in the first check groups
        /// first, so the method returns early when neither effect is active or when the field is
        /// missing. Twenty speed stacks give × 1.10, and Bats multiplies that by BatSpeed.
        /// </summary>
        private static void Postfix(SEMan __instance, ref float __0)
        {
            int stacks = Buffs.Stacks("speed");
            bool bat = EffectStats.Bats;
            if (stacks <= 0 && !bat || CharField == null)
            {
                return;
            }
            Player p = Player.m_localPlayer;
            if (p == null || CharField.GetValue(__instance) != p)
            {
                return;
            }
            if (stacks > 0)
            {
                __0 *= 1f + 0.005f * stacks;
            }
            if (bat)
            {
                __0 *= EffectStats.BatSpeed;
            }
        }
    }
}
