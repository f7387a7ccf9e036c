/*
 * Holds the buff catalogue and how many times the run has taken each buff. Pool defines every
 * offerable buff with its text, display step and stack cap. Active maps ids to stack counts, and
 * other code reads those counts through Stacks. RollChoices builds the random offers, respecting
 * IsAvailable, and Apply records a pick up to the buff's Max; Reset clears all stacks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace ValheimRogue
{
    /// <summary>
    /// Max caps stacks both in IsAvailable and in Apply. With Enabled false, a buff is offered only
    /// through the "magic" exception in IsAvailable.
    /// </summary>
    public class BuffDef
    {
        public string Id;
        public string Name;
        public string Description;
        /// <summary>Запись суммарного эффекта, {0} - суммарное значение (стаки * PerStack), без знака.</summary>
        public string TotalFormat;
        /// <summary>
        /// In this file only TotalText reads PerStack; the damage and stat patches use their own
        /// per-stack constants, so changing it changes only the displayed total.
        /// </summary>
        public float PerStack = 1f;
        public int Max = 30;
        public bool Enabled = true;
    }

    public static class Buffs
    {
        /// <summary>
        /// One percent per stack, as a fraction: 10 stacks give a factor of 1 + 0.01 × 10 = 1.1.
        /// </summary>
        public const float Step = 0.01f;

        // id -> сколько раз взято
        public static Dictionary<string, int> Active = new Dictionary<string, int>();

        // Бафы, которые можно выбирать игроком. magic - только через карту «Путь магии».
        public static readonly BuffDef[] Pool = new BuffDef[]
        {
            // урон по типам
            new BuffDef { Id = "pierce", Name = "Острие", Description = "+1% колющего урона", TotalFormat = "+{0}% колющего урона" },
            new BuffDef { Id = "slash", Name = "Лезвие", Description = "+1% рубящего урона", TotalFormat = "+{0}% рубящего урона" },
            new BuffDef { Id = "blunt", Name = "Тяжёлый удар", Description = "+1% дробящего урона", TotalFormat = "+{0}% дробящего урона" },
            new BuffDef { Id = "all_dmg", Name = "Ярость", Description = "+0,5% всего урона", TotalFormat = "+{0}% всего урона", PerStack = 0.5f },
            // защита
            new BuffDef { Id = "armor", Name = "Крепкая кожа", Description = "-1% получаемого урона", TotalFormat = "-{0}% получаемого урона", Max = 20 },
            // прочее
            new BuffDef { Id = "vampire", Name = "Жажда крови", Description = "+2 здоровья за каждое убийство", TotalFormat = "+{0} здоровья за убийство", PerStack = 2f, Max = 5 },
            // выносливость
            new BuffDef { Id = "stam_attack", Name = "Экономный удар", Description = "-1% расхода выносливости на атаку", TotalFormat = "-{0}% выносливости на атаку" },
            new BuffDef { Id = "stam_run", Name = "Лёгкий бег", Description = "-1% расхода выносливости на бег", TotalFormat = "-{0}% выносливости на бег" },
            new BuffDef { Id = "stam_jump", Name = "Лёгкий прыжок", Description = "-1% расхода выносливости на прыжки", TotalFormat = "-{0}% выносливости на прыжки" },
            new BuffDef { Id = "stam_dodge", Name = "Ловкий уворот", Description = "-1% расхода выносливости на увороты", TotalFormat = "-{0}% выносливости на увороты" },
            // урон по оружию/типу боя
            new BuffDef { Id = "ranged", Name = "Дальний бой", Description = "+1% урона из лука и арбалета", TotalFormat = "+{0}% урона из лука и арбалета" },
            new BuffDef { Id = "fists", Name = "Кулачный бой", Description = "+1% урона перчатками и когтями", TotalFormat = "+{0}% урона перчатками и когтями" },
            new BuffDef { Id = "backstab", Name = "Удар в спину", Description = "+1% урона по не заметившим вас врагам", TotalFormat = "+{0}% урона по не заметившим врагам" },
            new BuffDef { Id = "block", Name = "Мощь блока", Description = "+1% силы блока щитом", TotalFormat = "+{0}% силы блока" },
            new BuffDef { Id = "magic", Name = "Магический урон", Description = "+0,5% магического урона", TotalFormat = "+{0}% магического урона", PerStack = 0.5f, Enabled = false },
            // утилита
            new BuffDef { Id = "carry", Name = "Лёгкая поклажа", Description = "+10 к грузоподъёмности", TotalFormat = "+{0} к грузоподъёмности", PerStack = 10f, Max = 10 },
            new BuffDef { Id = "speed", Name = "Быстрая поступь", Description = "+0,5% к скорости передвижения", TotalFormat = "+{0}% к скорости", PerStack = 0.5f, Max = 20 },
        };

        public static int Stacks(string id)
        {
            // An id that was never taken reads as 0.
            return Active.TryGetValue(id, out int v) ? v : 0;
        }

        public static void Add(string id)
        {
            // TryGetValue leaves cur at 0 for a missing id, so the first Add stores 1. There is no
            // cap check here; Apply does that.
            int cur;
            Active.TryGetValue(id, out cur);
            Active[id] = cur + 1;
        }

        public static void Reset()
        {
            Active.Clear();
        }

        public static BuffDef Find(string id)
        {
            foreach (BuffDef b in Pool)
            {
                if (b.Id == id)
                {
                    return b;
                }
            }
            return null;
        }

        /// <summary>Запись суммарного эффекта бафа, напр. «+5% колющего урона».</summary>
        public static string TotalText(BuffDef b, int stacks)
        {
            // Formats with at most one decimal and a comma separator. For example, all_dmg at 5
            // stacks gives 0.5 × 5 = 2.5, then "2,5", so the text reads "+2,5% всего урона";
            // pierce at 30 stacks gives "30".
            string val = (b.PerStack * stacks)
                .ToString("0.#", CultureInfo.InvariantCulture).Replace('.', ',');
            return string.Format(b.TotalFormat, val);
        }

        /// <summary>Сколько бафов взято всего.</summary>
        public static int TotalStacks()
        {
            // Sums every entry in Active, including ids that are not in Pool.
            int total = 0;
            foreach (var kv in Active)
            {
                total += kv.Value;
            }
            return total;
        }

        public static bool IsAvailable(BuffDef b)
        {
            // "magic" is the one disabled buff that can still be offered once Meta.PathMagicDone
            // is set. Any buff at its Max is never available.
            return (b.Enabled || (b.Id == "magic" && Meta.PathMagicDone)) && Stacks(b.Id) < b.Max;
        }

        /// <summary>count случайных доступных бафов; среди них хотя бы один уже взятый, если такой есть.</summary>
        public static List<BuffDef> RollChoices(int count, bool forceMagic = false)
        {
            List<BuffDef> avail = new List<BuffDef>();
            foreach (BuffDef b in Pool)
            {
                if (IsAvailable(b))
                {
                    avail.Add(b);
                }
            }

            List<BuffDef> chosen = new List<BuffDef>();

            // Хотя бы один уже взятый бафф (если еще есть доступный).
            var taken = avail.FindAll(b => Stacks(b.Id) > 0);
            // The first slot goes to a random buff already taken, when one is still below its cap.
            if (taken.Count > 0 && count > 0)
            {
                BuffDef t = taken[UnityEngine.Random.Range(0, taken.Count)];
                chosen.Add(t);
                // Removed from avail so the fill loop below cannot offer it twice.
                avail.Remove(t);
            }

            // остальные - любые доступные
            while (chosen.Count < count && avail.Count > 0)
            {
                // Draws without replacement, so the result has fewer than count entries when not
                // enough buffs are available.
                int i = UnityEngine.Random.Range(0, avail.Count);
                chosen.Add(avail[i]);
                avail.RemoveAt(i);
            }

            // Forcing puts the magic buff in the list even when the roll missed it. If the list is
            // full, a random entry makes room for it, and that entry may be the guaranteed taken
            // buff.
            if (forceMagic && count > 0)
            {
                // Returns null when magic is not available (path not done or at Max), in which
                // case the roll stays as it is.
                BuffDef magic = FindAvailable("magic");
                if (magic != null && !chosen.Contains(magic))
                {
                    if (chosen.Count >= count)
                    {
                        chosen.RemoveAt(UnityEngine.Random.Range(0, chosen.Count));
                    }
                    chosen.Add(magic);
                }
            }

            // перемешать, чтобы кнопки были в случайном порядке
            for (int i = chosen.Count - 1; i > 0; i--)
            {
                // Fisher–Yates shuffle: each position i swaps with a random j from 0 to i,
                // inclusive.
                int j = UnityEngine.Random.Range(0, i + 1);
                BuffDef t = chosen[i];
                chosen[i] = chosen[j];
                chosen[j] = t;
            }

            return chosen;
        }

        private static BuffDef FindAvailable(string id)
        {
            foreach (BuffDef b in Pool)
            {
                if (b.Id == id && IsAvailable(b))
                {
                    return b;
                }
            }
            return null;
        }

        /// <summary>Выбор игрока в меню бафов - сразу применяется на игрока.</summary>
        public static void Apply(string id)
        {
            // An id not in Pool has no cap and is still counted by Add.
            BuffDef d = Find(id);
            if (d != null && Stacks(id) >= d.Max)
            {
                return;
            }
            Add(id);
        }

        /// <summary>Множит весь урон удара.</summary>
        public static void MultiplyAll(HitData hit, float m)
        {
            // Scales each of the listed damage types by the same factor: m = 1.1 turns 50 slash
            // into 55.
            hit.m_damage.m_damage *= m;
            hit.m_damage.m_blunt *= m;
            hit.m_damage.m_slash *= m;
            hit.m_damage.m_pierce *= m;
            hit.m_damage.m_chop *= m;
            hit.m_damage.m_pickaxe *= m;
            hit.m_damage.m_fire *= m;
            hit.m_damage.m_frost *= m;
            hit.m_damage.m_lightning *= m;
            hit.m_damage.m_poison *= m;
            hit.m_damage.m_spirit *= m;
        }
    }
}
