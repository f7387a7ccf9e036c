/*
 * Holds a fixed catalogue of equipment per biome tier and answers questions about a player's
 * inventory against it. ForBiome and Meta.CurrentBiomeIndex pick a tier, and FindItem matches
 * catalogue entries to inventory items through the shared item name from ObjectDB. The Granted set
 * is shared state: the NotOwned-style queries skip any prefab recorded there even when it is
 * absent from the inventory. Upgrade and RepairAll change item data in place and then call
 * RefreshInventory, so the inventory's change handling runs after each edit.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace ValheimRogue
{
    /// <summary>
    /// Static tables are initialised top to bottom in textual order, so every table must be
    /// declared above any table that reads it.
    /// </summary>
    public static class Equipment
    {
        /// <summary>
        /// Fixed at 3. Nothing reads it.
        /// </summary>
        public const int MinOwned = 3;

        /// <summary>
        /// Tier 0. Entries without NoDrop can be offered by NotOwned and counted by OwnedCount.
        /// NoDrop entries are skipped by both.
        /// </summary>
        private static readonly EquipDef[] Meadows = new EquipDef[]
        {
            new EquipDef { Prefab = "SpearFlint",       Label = "Кремнёвое копьё",        Description = "Колющее оружие, можно метать" },
            new EquipDef { Prefab = "KnifeFlint",       Label = "Кремнёвый нож",          Description = "Лёгкое и быстрое оружие" },
            new EquipDef { Prefab = "Club",             Label = "Дубина",                 Description = "Дробящее оружие" },
            new EquipDef { Prefab = "Bow",              Label = "Лук",                    Description = "Дальнобойное оружие", Bow = true },
            new EquipDef { Prefab = "ArmorLeatherChest", Label = "Кожаная куртка",        Description = "Броня", Armor = true },
            new EquipDef { Prefab = "ArmorLeatherLegs", Label = "Кожаные штаны",          Description = "Броня", Armor = true },
            new EquipDef { Prefab = "HelmetLeather",    Label = "Кожаный шлем",           Description = "Броня", Armor = true },
        };

        /// <summary>
        /// Tier 1. The NoDrop entries here are never offered by NotOwned. Only the cape among them
        /// can come back from CapesNotOwned.
        /// </summary>
        private static readonly EquipDef[] BlackForest = new EquipDef[]
        {
            new EquipDef { Prefab = "SwordBronze",      Label = "Бронзовый меч",          Description = "Рубящее оружие" },
            new EquipDef { Prefab = "MaceBronze",       Label = "Бронзовая булава",       Description = "Дробящее оружие" },
            new EquipDef { Prefab = "SpearBronze",      Label = "Бронзовое копьё",        Description = "Колющее оружие" },
            new EquipDef { Prefab = "AtgeirBronze",     Label = "Бронзовая алебарда",     Description = "Древковое оружие" },
            new EquipDef { Prefab = "BowFineWood",      Label = "Лук из тонкой древесины", Description = "Дальнобойное оружие", Bow = true },
            new EquipDef { Prefab = "ArmorBronzeChest", Label = "Бронзовая кираса",       Description = "Броня", Armor = true },
            new EquipDef { Prefab = "ArmorBronzeLegs",  Label = "Бронзовые поножи",       Description = "Броня", Armor = true },
            new EquipDef { Prefab = "HelmetBronze",     Label = "Бронзовый шлем",         Description = "Броня", Armor = true },
            new EquipDef { Prefab = "ArmorTrollLeatherChest", Label = "Куртка из шкуры тролля", Description = "Броня", Armor = true, NoDrop = true },
            new EquipDef { Prefab = "ArmorTrollLeatherLegs",  Label = "Штаны из шкуры тролля",  Description = "Броня", Armor = true, NoDrop = true },
            new EquipDef { Prefab = "HelmetTrollLeather",     Label = "Шлем из шкуры тролля",   Description = "Броня", Armor = true, NoDrop = true },
            new EquipDef { Prefab = "FistBjornClaw",    Label = "Лапы медведя",           Description = "Боевые перчатки", NoDrop = true },
            new EquipDef { Prefab = "CapeTrollHide",    Label = "Плащ из шкуры тролля",    Description = "Плащ", NoDrop = true },
        };

        private static readonly EquipDef[] Swamp = new EquipDef[]
        {
            new EquipDef { Prefab = "SwordIron",        Label = "Железный меч",           Description = "Рубящее оружие" },
            new EquipDef { Prefab = "MaceIron",         Label = "Железная булава",        Description = "Дробящее оружие" },
            new EquipDef { Prefab = "SpearElderbark",   Label = "Копьё из древней коры",  Description = "Колющее оружие" },
            new EquipDef { Prefab = "BowHuntsman",      Label = "Охотничий лук",          Description = "Дальнобойное оружие", Bow = true },
            new EquipDef { Prefab = "ArmorIronChest",   Label = "Железная кираса",        Description = "Броня", Armor = true },
            new EquipDef { Prefab = "ArmorIronLegs",    Label = "Железные поножи",        Description = "Броня", Armor = true },
            new EquipDef { Prefab = "HelmetIron",       Label = "Железный шлем",          Description = "Броня", Armor = true },
            new EquipDef { Prefab = "HelmetRoot",       Label = "Корневая маска",         Description = "Броня", Armor = true, NoDrop = true },
            new EquipDef { Prefab = "ArmorRootChest",   Label = "Корневой нагрудник",     Description = "Броня", Armor = true, NoDrop = true },
            new EquipDef { Prefab = "ArmorRootLegs",    Label = "Корневые штаны",         Description = "Броня", Armor = true, NoDrop = true },
        };
        private static readonly EquipDef[] Mountain = new EquipDef[]
        {
            new EquipDef { Prefab = "SwordSilver",      Label = "Серебряный меч",         Description = "Рубящее оружие" },
            new EquipDef { Prefab = "MaceSilver",       Label = "Серебряная булава",      Description = "Дробящее оружие" },
            new EquipDef { Prefab = "SpearWolfFang",    Label = "Копьё из клыка волка",   Description = "Колющее оружие" },
            new EquipDef { Prefab = "BowDraugrFang",    Label = "Клык Драугра",           Description = "Дальнобойное оружие", Bow = true },
            new EquipDef { Prefab = "ArmorWolfChest",   Label = "Волчья кираса",          Description = "Броня", Armor = true },
            new EquipDef { Prefab = "ArmorWolfLegs",    Label = "Волчьи поножи",          Description = "Броня", Armor = true },
            new EquipDef { Prefab = "HelmetDrake",      Label = "Шлем дракона",           Description = "Броня", Armor = true },
            new EquipDef { Prefab = "HelmetFenring",       Label = "Капюшон Фенриса",     Description = "Броня", Armor = true, NoDrop = true },
            new EquipDef { Prefab = "ArmorFenringChest",   Label = "Кафтан Фенриса",      Description = "Броня", Armor = true, NoDrop = true },
            new EquipDef { Prefab = "ArmorFenringLegs",    Label = "Штаны Фенриса",       Description = "Броня", Armor = true, NoDrop = true },
            new EquipDef { Prefab = "FistFenrirClaw",      Label = "Потрошители",         Description = "Боевые перчатки", NoDrop = true },
            new EquipDef { Prefab = "CapeWolf",            Label = "Волчий плащ",         Description = "Плащ", NoDrop = true },
        };
        /// <summary>
        /// A shared zero-length array. ForBiome returns it for out-of-range indexes, and it fills
        /// the tiers with no own gear in Sets and TrinketsByBiome. It sits above Plains but below
        /// Meadows through Mountain, which is still ahead of both tables that read it.
        /// </summary>
        private static readonly EquipDef[] Empty = new EquipDef[0];

        private static readonly EquipDef[] Plains = new EquipDef[]
        {
            new EquipDef { Prefab = "MaceNeedle",            Label = "Дикобраз",                    Description = "Дробящее оружие" },
            new EquipDef { Prefab = "SwordBlackmetal",       Label = "Меч из чёрного металла",      Description = "Рубящее оружие" },
            new EquipDef { Prefab = "AtgeirBlackmetal",      Label = "Алебарда из чёрного металла", Description = "Древковое оружие" },
            new EquipDef { Prefab = "KnifeBlackMetal",       Label = "Нож из чёрного металла",      Description = "Лёгкое и быстрое оружие" },
            new EquipDef { Prefab = "HelmetPadded",          Label = "Обитый шлем",                 Description = "Броня", Armor = true },
            new EquipDef { Prefab = "ArmorPaddedCuirass",    Label = "Обитая кираса",               Description = "Броня", Armor = true },
            new EquipDef { Prefab = "ArmorPaddedGreaves",    Label = "Обитые наголенники",           Description = "Броня", Armor = true },
            new EquipDef { Prefab = "HelmetLox",             Label = "Капюшон из меха быкоящера",   Description = "Броня", Armor = true, NoDrop = true },
            new EquipDef { Prefab = "ArmorLoxChest",         Label = "Куртка из меха быкоящера",    Description = "Броня", Armor = true, NoDrop = true },
            new EquipDef { Prefab = "ArmorLoxLegs",          Label = "Штаны из меха быкоящера",     Description = "Броня", Armor = true, NoDrop = true },
            new EquipDef { Prefab = "CapeLinen",             Label = "Льняной плащ",                Description = "Плащ", NoDrop = true },
            new EquipDef { Prefab = "FistBjornUndeadClaw",   Label = "Гнилокостные когти",          Description = "Боевые перчатки", NoDrop = true },
        };

        /// <summary>
        /// Magic entries are offered by NotOwned only once Meta.PathMagicDone is true.
        /// StaffFireball carries NoDrop instead, so NotOwned never offers it.
        /// </summary>
        private static readonly EquipDef[] Mistlands = new EquipDef[]
        {
            new EquipDef { Prefab = "SwordMistwalker",        Label = "Странник туманов",          Description = "Рубящее оружие" },
            new EquipDef { Prefab = "THSwordKrom",            Label = "Кром",                      Description = "Рубящее оружие" },
            new EquipDef { Prefab = "SpearCarapace",          Label = "Панцирное копьё",           Description = "Колющее оружие" },
            new EquipDef { Prefab = "AtgeirHimminAfl",        Label = "Химминафль",                Description = "Древковое оружие" },
            new EquipDef { Prefab = "BowSpineSnap",           Label = "Хребтолом",                 Description = "Дальнобойное оружие", Bow = true },
            new EquipDef { Prefab = "HelmetCarapace",         Label = "Панцирный шлем",            Description = "Броня", Armor = true },
            new EquipDef { Prefab = "ArmorCarapaceChest",     Label = "Панцирный нагрудник",       Description = "Броня", Armor = true },
            new EquipDef { Prefab = "ArmorCarapaceLegs",      Label = "Панцирные поножи",          Description = "Броня", Armor = true },
            new EquipDef { Prefab = "StaffIceShards",         Label = "Посох льда",                Description = "Магическое оружие", Magic = true },
            new EquipDef { Prefab = "StaffShield",            Label = "Посох защиты",              Description = "Магическое оружие", Magic = true },
            new EquipDef { Prefab = "StaffSkeleton",          Label = "Воскрешатель",              Description = "Магическое оружие", Magic = true },
            new EquipDef { Prefab = "StaffFireball",          Label = "Посох огня",                Description = "Магическое оружие", NoDrop = true },
            new EquipDef { Prefab = "HelmetMage",             Label = "Сшитый из Эйтра капюшон",   Description = "Броня", Armor = true, NoDrop = true },
            new EquipDef { Prefab = "ArmorMageChest",         Label = "Сшитое из Эйтра одеяние",   Description = "Броня", Armor = true, NoDrop = true },
            new EquipDef { Prefab = "ArmorMageLegs",          Label = "Сшитые из Эйтра штаны",     Description = "Броня", Armor = true, NoDrop = true },
            new EquipDef { Prefab = "CrossbowArbalest",       Label = "Арбалет",                   Description = "Дальнобойное оружие", NoDrop = true },
            new EquipDef { Prefab = "CapeFeather",            Label = "Накидка из перьев",         Description = "Плащ", NoDrop = true },
        };

        /// <summary>
        /// Shields get no flags, so they act as ordinary drops: NotOwned can offer them and
        /// OwnedCount counts them.
        /// </summary>
        private static EquipDef Shield(string prefab, string label)
        {
            return new EquipDef { Prefab = prefab, Label = label, Description = "Щит" };
        }

        /// <summary>
        /// Indexed by tier, 0 to 7, in the same order as Sets. Tiers differ in size: index 3 has
        /// one shield and index 7 has three.
        /// </summary>
        private static readonly EquipDef[][] ShieldsByBiome = new EquipDef[][]
        {
            new EquipDef[] { Shield("ShieldWood", "Деревянный щит"), Shield("ShieldWoodTower", "Деревянный башенный щит") },
            new EquipDef[] { Shield("ShieldBronzeBuckler", "Бронзовый баклер"), Shield("ShieldBoneTower", "Костяной башенный щит") },
            new EquipDef[] { Shield("ShieldIronBuckler", "Железный баклер"), Shield("ShieldIronTower", "Железный башенный щит") },
            new EquipDef[] { Shield("ShieldSilver", "Серебряный щит") },
            new EquipDef[] { Shield("ShieldBlackmetal", "Щит из чёрного металла"), Shield("ShieldBlackmetalTower", "Башенный щит из чёрного металла") },
            new EquipDef[] { Shield("ShieldCarapace", "Щит из панциря"), Shield("ShieldCarapaceBuckler", "Баклер из панциря") },
            new EquipDef[] { Shield("ShieldFlametal", "Щит из пламенного металла"), Shield("ShieldFlametalTower", "Башенный щит из пламенного металла") },
            new EquipDef[] { Shield("ShieldGoldBuckler", "Нордский баклер"), Shield("ShieldGold", "Нордский щит"), Shield("ShieldGoldTower", "Нордский большой щит") },
        };

        /// <summary>
        /// Trinkets are never joined into Sets. All, Find, OwnedCount and Upgradeable therefore
        /// never see them, and UpgradeInfo returns an empty string for a trinket prefab.
        /// </summary>
        private static EquipDef Trinket(string prefab, string label)
        {
            return new EquipDef { Prefab = prefab, Label = label, Description = "Аксессуар" };
        }

        /// <summary>
        /// Read directly by TrinketsNotOwned with the current biome index. Index 0 is Empty, so
        /// tier 0 yields no trinkets.
        /// </summary>
        private static readonly EquipDef[][] TrinketsByBiome = new EquipDef[][]
        {
            Empty,
            new EquipDef[] { Trinket("TrinketBronzeHealth", "Сердце леса"), Trinket("TrinketBronzeStamina", "Бронзовый кулон") },
            new EquipDef[] { Trinket("TrinketIronHealth", "Железная брошь"), Trinket("TrinketIronStamina", "Проворный браслет") },
            new EquipDef[] { Trinket("TrinketSilverDamage", "Волчий взгляд"), Trinket("TrinketSilverResist", "Хрустальное сердце") },
            new EquipDef[] { Trinket("TrinketBlackDamageHealth", "Браслеты храбреца"), Trinket("TrinketBlackStamina", "Плащ уклонения") },
            new EquipDef[] { Trinket("TrinketCarapaceEitr", "Пульсирующие серьги"), Trinket("TrinketScaleStaminaDamage", "Звенящие оковы") },
            new EquipDef[] { Trinket("TrinketFlametalEitr", "Йормундлинг"), Trinket("TrinketFlametalStaminaHealth", "Жар преисподней") },
            new EquipDef[] { Trinket("TrinketBloodGoldHealth", "Шеекол"), Trinket("TrinketBloodGoldStamina", "Корона ведьмы") },
        };

        /// <summary>
        /// Concatenates the arrays in argument order, so each tier lists its biome gear first and
        /// its shields after.
        /// </summary>
        private static EquipDef[] Join(params EquipDef[][] parts)
        {
            List<EquipDef> all = new List<EquipDef>();
            foreach (EquipDef[] part in parts)
            {
                all.AddRange(part);
            }
            return all.ToArray();
        }

        /// <summary>
        /// Eight tiers, where the position is the biome index used by ForBiome. Tiers 6 and 7 hold
        /// only shields. This must stay below the arrays it joins; if it were placed above them,
        /// those fields would still be null when Join ran and AddRange would throw during type
        /// initialisation.
        /// </summary>
        private static readonly EquipDef[][] Sets = new EquipDef[][]
        {
            Join(Meadows, ShieldsByBiome[0]),
            Join(BlackForest, ShieldsByBiome[1]),
            Join(Swamp, ShieldsByBiome[2]),
            Join(Mountain, ShieldsByBiome[3]),
            Join(Plains, ShieldsByBiome[4]),
            Join(Mistlands, ShieldsByBiome[5]),
            Join(Empty, ShieldsByBiome[6]),
            Join(Empty, ShieldsByBiome[7])
        };

        /// <summary>
        /// Prefab names already handed out. NotOwned, CapesNotOwned and TrinketsNotOwned exclude
        /// them even if the item has since left the inventory. Nothing here removes entries.
        /// </summary>
        public static readonly HashSet<string> Granted = new HashSet<string>();

        /// <summary>
        /// Adding a name that is already present leaves the set unchanged.
        /// </summary>
        public static void MarkGranted(string prefab)
        {
            Granted.Add(prefab);
        }

        /// <summary>
        /// Only NoDrop entries of the current tier whose Description equals the cape string
        /// qualify. For example, tier 1 yields CapeTrollHide unless the player holds it or it was
        /// granted, while tiers 0 and 2 have no cape and yield an empty list.
        /// </summary>
        public static List<EquipDef> CapesNotOwned(Player p)
        {
            List<EquipDef> result = new List<EquipDef>();
            foreach (EquipDef d in ForBiome(Meta.CurrentBiomeIndex))
            {
                if (d.NoDrop && d.Description == "Плащ" && FindItem(p, d) == null && !Granted.Contains(d.Prefab))
                {
                    result.Add(d);
                }
            }
            return result;
        }

        /// <summary>
        /// Unlike ForBiome, this indexes an array directly, so the bounds check is what keeps an
        /// index of -1 or 8 from throwing; both give an empty list.
        /// </summary>
        public static List<EquipDef> TrinketsNotOwned(Player p)
        {
            List<EquipDef> result = new List<EquipDef>();
            int biome = Meta.CurrentBiomeIndex;
            if (biome < 0 || biome >= TrinketsByBiome.Length)
            {
                return result;
            }
            foreach (EquipDef d in TrinketsByBiome[biome])
            {
                if (FindItem(p, d) == null && !Granted.Contains(d.Prefab))
                {
                    result.Add(d);
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the stored array itself rather than a new one, and Empty for any index outside 0
        /// to 7.
        /// </summary>
        public static EquipDef[] ForBiome(int index)
        {
            if (index < 0 || index >= Sets.Length)
            {
                return Empty;
            }
            return Sets[index];
        }

        /// <summary>
        /// Builds a new list on each call, in tier order from 0 to 7, so the two loops that use it
        /// do a full scan every time.
        /// </summary>
        public static List<EquipDef> All()
        {
            List<EquipDef> all = new List<EquipDef>();
            foreach (EquipDef[] set in Sets)
            {
                all.AddRange(set);
            }
            return all;
        }

        /// <summary>
        /// Linear search across every tier that returns the first match, or null when no tier lists
        /// the prefab.
        /// </summary>
        public static EquipDef Find(string prefab)
        {
            foreach (EquipDef[] set in Sets)
            {
                foreach (EquipDef d in set)
                {
                    if (d.Prefab == prefab)
                    {
                        return d;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Maps a prefab name to its shared item name. Null results are stored as well, so a
        /// missing prefab logs its warning only once.
        /// </summary>
        private static readonly Dictionary<string, string> _shared = new Dictionary<string, string>();

        public static string SharedName(string prefabName)
        {
            // Before the object database exists, nothing is cached, so the lookup is retried on a
            // later call.
            if (ObjectDB.instance == null)
            {
                return null;
            }
            string cached;
            if (_shared.TryGetValue(prefabName, out cached))
            {
                return cached;
            }
            string result = null;
            GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName);
            if (prefab != null)
            {
                ItemDrop drop = prefab.GetComponent<ItemDrop>();
                if (drop != null)
                {
                    // The shared name is what inventory items carry, so FindItem compares against
                    // this rather than the prefab name.
                    result = drop.m_itemData.m_shared.m_name;
                }
            }
            if (result == null)
            {
                Debug.LogWarning("ValheimRogue: предмет не найден: " + prefabName);
            }
            _shared[prefabName] = result;
            return result;
        }

        /// <summary>
        /// Returns null for a null player or an unknown prefab. Otherwise it scans the whole
        /// inventory and keeps the matching item with the highest quality.
        /// </summary>
        public static ItemDrop.ItemData FindItem(Player p, EquipDef d)
        {
            if (p == null)
            {
                return null;
            }
            string shared = SharedName(d.Prefab);
            if (shared == null)
            {
                return null;
            }
            ItemDrop.ItemData best = null;
            foreach (ItemDrop.ItemData item in p.GetInventory().GetAllItems())
            {
                if (item.m_shared.m_name != shared)
                {
                    continue;
                }
                // The strict comparison keeps the earlier item on a tie. With copies at quality 2,
                // 3 and 3, the first quality-3 copy is returned.
                if (best == null || item.m_quality > best.m_quality)
                {
                    best = item;
                }
            }
            return best;
        }

        /// <summary>
        /// Counts catalogue entries, not items: two copies of one prefab add 1. NoDrop entries and
        /// trinkets are never counted.
        /// </summary>
        public static int OwnedCount(Player p)
        {
            int count = 0;
            foreach (EquipDef d in All())
            {
                if (!d.NoDrop && FindItem(p, d) != null)
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Offers current-tier entries that are not NoDrop, not in the inventory and not yet
        /// granted. Magic entries are held back until the magic path is done.
        /// </summary>
        public static List<EquipDef> NotOwned(Player p)
        {
            List<EquipDef> result = new List<EquipDef>();
            foreach (EquipDef d in ForBiome(Meta.CurrentBiomeIndex))
            {
                if (d.NoDrop || FindItem(p, d) != null || Granted.Contains(d.Prefab))
                {
                    continue;
                }
                if (d.Magic && !Meta.PathMagicDone)
                {
                    continue;
                }
                result.Add(d);
            }
            return result;
        }

        /// <summary>
        /// Covers every tier, including NoDrop entries, and looks only at the best copy. A
        /// quality-3 sword with a maximum of 4 qualifies; at quality 4 it does not.
        /// </summary>
        public static List<EquipDef> Upgradeable(Player p)
        {
            List<EquipDef> result = new List<EquipDef>();
            foreach (EquipDef d in All())
            {
                ItemDrop.ItemData it = FindItem(p, d);
                if (it != null && it.m_quality < it.m_shared.m_maxQuality)
                {
                    result.Add(d);
                }
            }
            return result;
        }

        /// <summary>
        /// Returns an empty string when the prefab is not catalogued or not held. For example,
        /// quality 2 with a maximum of 4 gives level 2, next 3, maximum 4.
        /// </summary>
        public static string UpgradeInfo(Player p, string prefab)
        {
            EquipDef d = Find(prefab);
            if (d == null)
            {
                return "";
            }
            ItemDrop.ItemData it = FindItem(p, d);
            if (it == null)
            {
                return "";
            }
            return "(сейчас уровень " + it.m_quality + ", станет " + (it.m_quality + 1) + ", максимум " + it.m_shared.m_maxQuality + ")";
        }

        /// <summary>
        /// Returns false when the item is missing or already at its maximum. A null player also
        /// ends here, because FindItem returns null, so the calls below never see a null player.
        /// </summary>
        public static bool Upgrade(Player p, EquipDef d)
        {
            ItemDrop.ItemData it = FindItem(p, d);
            if (it == null || it.m_quality >= it.m_shared.m_maxQuality)
            {
                return false;
            }
            it.m_quality++;
            if (it.m_shared.m_useDurability)
            {
                // The maximum is read after the quality increase, so the refill uses the new
                // level's value.
                it.m_durability = it.GetMaxDurability();
            }
            // Runs before the message so the inventory reflects the edited item first.
            RefreshInventory(p);
            p.Message(MessageHud.MessageType.Center, d.Label + ": уровень " + it.m_quality);
            return true;
        }

        /// <summary>
        /// Counts items whose durability is at or below half of their maximum. With a maximum of
        /// 200, a durability of 100 counts and 101 does not. Items with a maximum of zero or less
        /// are skipped.
        /// </summary>
        public static int DamagedCount(Player p)
        {
            if (p == null)
            {
                return 0;
            }
            int damaged = 0;
            foreach (ItemDrop.ItemData item in p.GetInventory().GetAllItems())
            {
                if (!item.m_shared.m_useDurability)
                {
                    continue;
                }
                float max = item.GetMaxDurability();
                if (max <= 0f)
                {
                    continue;
                }
                if (item.m_durability <= max * 0.5f)
                {
                    damaged++;
                }
            }
            return damaged;
        }

        /// <summary>
        /// Stops at the first item strictly below 20 percent. With a maximum of 200, a durability
        /// of 39.9 returns true and 40 does not.
        /// </summary>
        public static bool HasCritical(Player p)
        {
            if (p == null)
            {
                return false;
            }
            foreach (ItemDrop.ItemData item in p.GetInventory().GetAllItems())
            {
                if (!item.m_shared.m_useDurability)
                {
                    continue;
                }
                float max = item.GetMaxDurability();
                if (max <= 0f)
                {
                    continue;
                }
                if (item.m_durability < max * 0.2f)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Uses the same 50 percent rule as DamagedCount, so one half-worn item is enough.
        /// </summary>
        public static bool NeedsRepair(Player p)
        {
            return DamagedCount(p) > 0;
        }

        /// <summary>
        /// Refills every item that uses durability, whatever its wear, unlike the thresholds in
        /// DamagedCount and HasCritical.
        /// </summary>
        public static void RepairAll(Player p)
        {
            if (p == null)
            {
                return;
            }
            foreach (ItemDrop.ItemData item in p.GetInventory().GetAllItems())
            {
                if (!item.m_shared.m_useDurability)
                {
                    continue;
                }
                item.m_durability = item.GetMaxDurability();
            }
            RefreshInventory(p);
            p.Message(MessageHud.MessageType.Center, "Вся экипировка починена");
        }

        /// <summary>
        /// Calls the inventory's method named Changed by reflection, whether public or not. If the
        /// method is absent nothing happens, and any exception from the call is swallowed. Callers
        /// must pass a non-null player, because GetInventory is called on it.
        /// </summary>
        private static void RefreshInventory(Player p)
        {
            try
            {
                MethodInfo m = typeof(Inventory).GetMethod("Changed", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (m != null)
                {
                    m.Invoke(p.GetInventory(), null);
                }
            }
            catch
            {
            }
        }
    }
}
