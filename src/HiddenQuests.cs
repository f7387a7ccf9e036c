/*
 * Defines a fixed table of hidden kill quests and the reward logic that runs when one of them
 * completes. A static constructor wraps each definition in a hidden kill QuestDef tagged with its
 * Id, so a finished quest can be mapped back here with FindById. Progress lives in two shared
 * string sets. Unlocked holds chain ids. Got holds granted reward prefab names plus bookkeeping
 * keys such as "done:<id>" and "miss:<id>:<n>". GiveReward chooses one of three modes (fixed
 * prizes, weighted single pick, independent rolls) and returns display text for the player.
 * Remaining and Exhausted read Got to decide what can still be obtained.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using HarmonyLib;
using BepInEx;
using BepInEx.Bootstrap;

namespace ValheimRogue
{
    public static class Hidden
    {
        /// <summary>
        /// Weight is a relative share when Weighted is true and an independent drop probability
        /// otherwise. For example, serpent rolls 0.25 and 0.30 separately, so both items, one of
        /// them, or neither can drop. TriggerPrefab is copied unchanged into the quest Target.
        /// </summary>
        public static readonly List<HiddenDef> All = new List<HiddenDef>
        {
            new HiddenDef { Id = "serpent", TriggerPrefab = "Serpent", QuestText = "Убейте морского змея", EndBiome = 6, Weighted = false,
                Unlock = new HiddenReward { Prefab = "SerpentStew", Label = "Рагу из змея" }, UnlockCount = 5,
                Fallback = new HiddenReward { Prefab = "SerpentStew", Label = "Рагу из змея" }, FallbackCount = 5,
                Rewards = new HiddenReward[] {
                    new HiddenReward { Prefab = "ShieldSerpentscale", Label = "Щит из змеиной чешуи", Weight = 0.25f },
                    new HiddenReward { Prefab = "TrinketChitinSwim", Label = "Плавники судьбы", Weight = 0.30f } } },
            new HiddenDef { Id = "bear_claws", TriggerPrefab = "Bjorn", QuestText = "Убейте медведя", EndBiome = 2, Weighted = false, EndWhenExhausted = true,
                Rewards = new HiddenReward[] { new HiddenReward { Prefab = "FistBjornClaw", Label = "Лапы медведя", Weight = 0.30f } },
                Fallback = new HiddenReward { Prefab = "CookedBjornMeat", Label = "Жареная медвежатина" }, FallbackCount = 3 },
            new HiddenDef { Id = "fenring_claws", TriggerPrefab = "Fenring", QuestText = "Убейте ночного Фенринга", EndBiome = 4, Weighted = false, EndWhenExhausted = true,
                Rewards = new HiddenReward[] { new HiddenReward { Prefab = "FistFenrirClaw", Label = "Потрошители", Weight = 0.30f } },
                Fallback = new HiddenReward { Prefab = "WolfClaw", Label = "Коготь Фенриса" }, FallbackCount = 1 },
            new HiddenDef { Id = "vile_claws", TriggerPrefab = "Vile", QuestText = "Убейте гнилолапа", EndBiome = 5, Weighted = false, EndWhenExhausted = true,
                Rewards = new HiddenReward[] { new HiddenReward { Prefab = "FistBjornUndeadClaw", Label = "Гнилокостные когти", Weight = 0.30f } },
                Fallback = new HiddenReward { Prefab = "RottenMeat", Label = "Гнилое мясо" }, FallbackCount = 1 },
            new HiddenDef { Id = "troll", TriggerPrefab = "Troll", QuestText = "Убейте тролля", EndBiome = 2, Weighted = true, EndWhenExhausted = true,
                Rewards = new HiddenReward[] {
                    new HiddenReward { Prefab = "HelmetTrollLeather", Label = "Шлем из шкуры тролля", Weight = 1f },
                    new HiddenReward { Prefab = "ArmorTrollLeatherChest", Label = "Куртка из шкуры тролля", Weight = 1f },
                    new HiddenReward { Prefab = "ArmorTrollLeatherLegs", Label = "Штаны из шкуры тролля", Weight = 1f } } },
            new HiddenDef { Id = "rogue", TriggerPrefab = "Dverger|DvergerArbalest", Title = "Интересная штуковина",
                QuestText = "Интересная штуковина: убейте двергов-разбойников", Count = 10,
                StartBiome = 5, EndBiome = 6, Weighted = true, OneShot = true,
                Rewards = new HiddenReward[0],
                Prizes = new HiddenReward[] {
                    new HiddenReward { Prefab = "CrossbowArbalest", Label = "Арбалет", Count = 1 },
                    new HiddenReward { Prefab = "BoltCarapace", Label = "Панцирный болт", Count = 100 } } },
            new HiddenDef { Id = "abomination", TriggerPrefab = "Abomination", QuestText = "Убейте мерзость", EndBiome = 3, Weighted = true, EndWhenExhausted = true,
                Rewards = new HiddenReward[] {
                    new HiddenReward { Prefab = "HelmetRoot", Label = "Корневая маска", Weight = 40f },
                    new HiddenReward { Prefab = "ArmorRootLegs", Label = "Корневые штаны", Weight = 40f },
                    new HiddenReward { Prefab = "ArmorRootChest", Label = "Корневой нагрудник", Weight = 20f } } },
            new HiddenDef { Id = "fenring", TriggerPrefab = "Fenring_Cultist", QuestText = "Убейте культиста", EndBiome = 4, Weighted = true, EndWhenExhausted = true,
                PieceChance = 0.6f, PityAfter = 2,
                Fallback = new HiddenReward { Prefab = "WolfHairBundle", Label = "Шерсть Фенриса" }, FallbackCount = 1,
                Rewards = new HiddenReward[] {
                    new HiddenReward { Prefab = "HelmetFenring", Label = "Капюшон Фенриса", Weight = 1.00f },
                    new HiddenReward { Prefab = "ArmorFenringChest", Label = "Кафтан Фенриса", Weight = 1.00f },
                    new HiddenReward { Prefab = "ArmorFenringLegs", Label = "Штаны Фенриса", Weight = 1.00f } } }
        };

        /// <summary>
        /// Both sets are shared with the lox and magic chains, which store their own "lox:" and
        /// "magic:" stage keys in Got. Reset clears those keys too.
        /// </summary>
        public static readonly HashSet<string> Unlocked = new HashSet<string>();
        public static readonly HashSet<string> Got = new HashSet<string>();

        /// <summary>
        /// Runs once before Hidden is first used. Each quest gets Hidden = true and HiddenId = the
        /// definition Id, and Count is copied straight from the definition.
        /// </summary>
        static Hidden()
        {
            foreach (HiddenDef d in All)
            {
                d.Quest = new QuestDef
                {
                    Kind = "kill",
                    Target = d.TriggerPrefab,
                    Count = d.Count,
                    Text = d.QuestText,
                    Hidden = true,
                    HiddenId = d.Id
                };
            }
        }

        public static void Reset()
        {
            Unlocked.Clear();
            Got.Clear();
        }

        /// <summary>
        /// Linear search over All. It returns null for an unknown id, so callers must check the
        /// result.
        /// </summary>
        public static HiddenDef FindById(string id)
        {
            foreach (HiddenDef d in All)
            {
                if (d.Id == id) return d;
            }
            return null;
        }

        /// <summary>
        /// Keeps table order and filters by prefab name only. A prefab recorded in Got by any other
        /// definition also counts as already obtained here.
        /// </summary>
        public static List<HiddenReward> Remaining(HiddenDef d)
        {
            var list = new List<HiddenReward>();
            foreach (HiddenReward r in d.Rewards)
            {
                if (!Got.Contains(r.Prefab)) list.Add(r);
            }
            return list;
        }

        /// <summary>
        /// A OneShot quest is exhausted once its "done:" key exists. Otherwise only definitions
        /// with EndWhenExhausted can be exhausted, and only when no reward remains.
        /// </summary>
        public static bool Exhausted(HiddenDef d)
        {
            if (d.OneShot && Got.Contains("done:" + d.Id)) return true;
            return d.EndWhenExhausted && Remaining(d).Count == 0;
        }

        /// <summary>
        /// Prefers the game's localized item name. It returns the given label when ObjectDB or
        /// Localization is not loaded, the prefab or its ItemDrop is missing, localization yields
        /// an empty string, or any step throws.
        /// </summary>
        public static string NameOf(string prefab, string fallback)
        {
            try
            {
                if (ObjectDB.instance == null || Localization.instance == null) return fallback;
                GameObject go = ObjectDB.instance.GetItemPrefab(prefab);
                if (go == null) return fallback;
                ItemDrop drop = go.GetComponent<ItemDrop>();
                if (drop == null) return fallback;
                string n = Localization.instance.Localize(drop.m_itemData.m_shared.m_name);
                return string.IsNullOrEmpty(n) ? fallback : n;
            }
            catch { return fallback; }
        }

        /// <summary>
        /// Returns null when the definition has no Unlock item. The count suffix is added only
        /// above one, so serpent yields its name plus " x5".
        /// </summary>
        public static string GiveUnlock(HiddenDef d, Player p)
        {
            if (d.Unlock == null) return null;
            Meta.GiveItem(p, d.Unlock.Prefab, d.UnlockCount);
            return NameOf(d.Unlock.Prefab, d.Unlock.Label) + (d.UnlockCount > 1 ? " x" + d.UnlockCount : "");
        }

        /// <summary>
        /// Miss counters are stored inside Got, so Reset clears them along with everything else.
        /// The first key that matches the prefix and parses as a number wins, and 0 is returned
        /// when no key matches.
        /// </summary>
        private static int GetMiss(string id)
        {
            string marker = "miss:" + id + ":";
            foreach (string k in Got)
            {
                int n;
                if (k.StartsWith(marker) && int.TryParse(k.Substring(marker.Length), out n)) return n;
            }
            return 0;
        }

        /// <summary>
        /// Old counters are removed before the new one is added, keeping at most one per id.
        /// Storing 0 adds nothing, which GetMiss then reads back as 0.
        /// </summary>
        private static void SetMiss(string id, int n)
        {
            string prefix = "miss:" + id + ":";
            Got.RemoveWhere(g => g.StartsWith(prefix));
            if (n > 0) Got.Add(prefix + n);
        }

        /// <summary>
        /// The modes are checked in order: Prizes first, then the pity gate, then a weighted pick
        /// or independent rolls. Each branch returns the names of the items given, or a fixed
        /// no-reward text.
        /// </summary>
        public static string GiveReward(HiddenDef d, Player p)
        {
            // Prize mode records "done:<id>" before granting, grants every prize at its own Count,
            // and never reads Rewards.
            if (d.Prizes != null)
            {
                Got.Add("done:" + d.Id);
                var prizeNames = new List<string>();
                foreach (HiddenReward r in d.Prizes)
                {
                    Meta.GiveItem(p, r.Prefab, r.Count);
                    Equipment.MarkGranted(r.Prefab);
                    prizeNames.Add(NameOf(r.Prefab, r.Label) + (r.Count > 1 ? " x" + r.Count : ""));
                }
                return string.Join(" и ", prizeNames.ToArray());
            }
            List<HiddenReward> avail = Remaining(d);
            // The pity gate applies only to weighted definitions with a PieceChance and a
            // Fallback, such as fenring. With PityAfter 2, miss 0 rolls against 0.6 and a failure
            // stores 1. Another failure stores 2, and the next call has miss >= 2, so a drop is
            // guaranteed. A drop resets the counter and falls through to the weighted pick below.
            if (d.Weighted && d.PieceChance > 0f && d.Fallback != null)
            {
                if (avail.Count == 0) return "нет";
                int miss = GetMiss(d.Id);
                bool dropped = miss >= d.PityAfter || UnityEngine.Random.value < d.PieceChance;
                if (!dropped)
                {
                    SetMiss(d.Id, miss + 1);
                    // If the fallback cannot be given, one WolfClaw is given instead. Either way
                    // the returned text names the configured fallback.
                    if (!Meta.GiveItem(p, d.Fallback.Prefab, d.FallbackCount)) Meta.GiveItem(p, "WolfClaw", 1);
                    return NameOf(d.Fallback.Prefab, d.Fallback.Label) + " (вещь не выпала)";
                }
                SetMiss(d.Id, 0);
            }

            // The roll is scaled to the total weight, and each weight is subtracted until the roll
            // is zero or below. Example for abomination (40, 40, 20, total 100): a roll of 85 goes
            // to 45, then 5, then -15, selecting the third item. Defaulting pick to the last item
            // covers float rounding that leaves the roll slightly above zero. The chosen prefab is
            // added to Got, so it is never picked again.
            if (d.Weighted)
            {
                if (avail.Count == 0) return "нет";
                float total = 0f;
                foreach (HiddenReward r in avail) total += r.Weight;
                float roll = UnityEngine.Random.value * total;
                HiddenReward pick = avail[avail.Count - 1];
                foreach (HiddenReward r in avail)
                {
                    roll -= r.Weight;
                    if (roll <= 0f) { pick = r; break; }
                }
                Got.Add(pick.Prefab);
                Meta.GiveItem(p, pick.Prefab, 1);
                return NameOf(pick.Prefab, pick.Label);
            }

            // In independent mode each remaining reward rolls against its own Weight, so several
            // can drop in one call and their names are joined. If nothing drops, the Fallback is
            // given at FallbackCount, or the no-reward text is returned when there is no Fallback.
            var parts = new List<string>();
            foreach (HiddenReward r in avail)
            {
                if (UnityEngine.Random.value < r.Weight)
                {
                    Got.Add(r.Prefab);
                    Meta.GiveItem(p, r.Prefab, 1);
                    parts.Add(NameOf(r.Prefab, r.Label));
                }
            }
            if (parts.Count > 0) return string.Join(" и ", parts.ToArray());
            if (d.Fallback == null) return "нет";
            Meta.GiveItem(p, d.Fallback.Prefab, d.FallbackCount);
            return NameOf(d.Fallback.Prefab, d.Fallback.Label) + (d.FallbackCount > 1 ? " x" + d.FallbackCount : "");
        }
    }
}
