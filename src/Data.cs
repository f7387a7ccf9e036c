/*
 * Static tables and lookups for per-biome content: quest definitions, rare-monster quests,
 * creature prefab prefixes, and food and mead rewards, all indexed by the biome numbers listed
 * below. Lookups match prefabs by case-insensitive prefix, so one key covers suffixed variants,
 * and a quest target may hold several pipe-separated prefixes. Reward lists are filtered by
 * Meta.PathMagicDone, and quests are identified by a Kind|Target|Text string that FindQuest
 * resolves back to the definition.
 */
using System.Collections.Generic;

namespace ValheimRogue
{
    // Индекс биома: 0 луга, 1 черный лес, 2 болота, 3 горы, 4 равнины,
    // 5 туманные земли, 6 пепельные земли, 7 дальний север.
    public class ItemReward
    {
        /// <summary>
        /// Prefab name of the reward item; Label is its display text.
        /// </summary>
        public string Prefab;
        public string Label;
        public bool Magic; // требует ветку Искусства
    }

    public static class BiomeData
    {
        public const int StackSize = 3;  // базовая порция еды
        public const int MeadStack = 1;  // базовая порция мёда
        public const int MistlandsBiome = 5; // индекс Туманных земель

        /// <summary>
        /// Biomes below Mistlands get the base portion of 3, and Mistlands and later get 5;
        /// negative indices also get 3.
        /// </summary>
        public static int FoodStack(int biomeIndex)
        {
            return biomeIndex < MistlandsBiome ? StackSize : 5;
        }

        /// <summary>
        /// Same split for mead: 1 below Mistlands, 3 from Mistlands on.
        /// </summary>
        public static int MeadStackFor(int biomeIndex)
        {
            return biomeIndex < MistlandsBiome ? MeadStack : 3;
        }

        /// <summary>
        /// R builds a normal reward and RM one flagged Magic, which Available hides until
        /// Meta.PathMagicDone is set.
        /// </summary>
        static ItemReward R(string prefab, string label)
        {
            return new ItemReward { Prefab = prefab, Label = label };
        }

        static ItemReward RM(string prefab, string label)
        {
            return new ItemReward { Prefab = prefab, Label = label, Magic = true };
        }

        /// <summary>
        /// Builds a kill_any quest with an empty target. Text keeps a {0} placeholder followed by
        /// the biome name in the genitive, and Forms holds three pipe-separated noun forms.
        /// </summary>
        static QuestDef Any(int count, string biomeGenitive)
        {
            return new QuestDef
            {
                Kind = "kill_any",
                Target = "",
                Count = count,
                Text = "Убейте {0} " + biomeGenitive,
                Forms = "любое существо|любых существа|любых существ"
            };
        }

        /// <summary>
        /// Target may list several prefixes separated by '|'; IsBiomeCreature and IsRareMob split
        /// it and accept a match on any of them.
        /// </summary>
        static QuestDef Kill(string target, int count, string forms)
        {
            return new QuestDef
            {
                Kind = "kill",
                Target = target,
                Count = count,
                Text = "Убейте {0}",
                Forms = forms
            };
        }

        /// <summary>
        /// Collect quests set no Forms; their text already states the count.
        /// </summary>
        static QuestDef Collect(string target, int count, string text)
        {
            return new QuestDef
            {
                Kind = "collect",
                Target = target,
                Count = count,
                Text = text
            };
        }

        /// <summary>
        /// Like a kill quest, but flagged Rare and with fixed text instead of a placeholder.
        /// </summary>
        static QuestDef Rare(string target, int count, string text)
        {
            return new QuestDef
            {
                Kind = "kill",
                Target = target,
                Count = count,
                Text = text,
                Rare = true
            };
        }

        // Биом убитого существа, определяется по префабу.
        public static int CreatureBiome(string prefab, int currentBiome)
        {
            // An empty prefab falls back to the current biome, clamped to 0 when negative.
            if (string.IsNullOrEmpty(prefab)) return currentBiome < 0 ? 0 : currentBiome;
            int best = 0;
            List<int> matched = new List<int>();
            // The longest prefix wins across all biomes, and ties keep every biome with that
            // length. Example: "BlobTar" matches "Blob" (biome 2, length 4) and "BlobTar" (biome
            // 4, length 7), giving 4. "Skeleton_Poison" matches "Skeleton" in biomes 1 and 2: if
            // the current biome is 2 it returns 2, otherwise 1.
            for (int b = 0; b < BiomeCreatures.Length; b++)
            {
                foreach (string key in BiomeCreatures[b])
                {
                    if (prefab.StartsWith(key, System.StringComparison.OrdinalIgnoreCase))
                    {
                        // A longer match discards the earlier shorter ones before the equal-length
                        // check adds this biome.
                        if (key.Length > best) { best = key.Length; matched.Clear(); }
                        if (key.Length == best && !matched.Contains(b)) matched.Add(b);
                    }
                }
            }
            if (matched.Count == 0) return currentBiome < 0 ? 0 : currentBiome;
            if (matched.Contains(currentBiome)) return currentBiome;
            return matched[0];
        }

        // Бонус опыта за убийство: чем выше биом, тем лучше награда за тот же
        // уровень.
        public static int XpBonus(int biome)
        {
            // Biomes 0–1 give 0, 2 gives 1, 3–4 give 2, and 5 and above give 3; negative indices
            // give 0.
            if (biome <= 1) return 0;
            if (biome == 2) return 1;
            if (biome <= 4) return 2;
            return 3;
        }

        // Существо "родное" для биома: префабы из BiomeCreatures и цели
        // убийств в обычных и редких квестах биома.
        public static bool IsBiomeCreature(int biomeIndex, string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return false;
            // Indices outside the BiomeCreatures table have no native creatures.
            if (biomeIndex < 0 || biomeIndex >= BiomeCreatures.Length) return false;
            foreach (string key in BiomeCreatures[biomeIndex])
            {
                if (prefab.StartsWith(key, System.StringComparison.OrdinalIgnoreCase)) return true;
            }
            // Kill targets of both regular and rare quests also count; kill_any and collect
            // entries are skipped.
            foreach (QuestDef[] pool in new QuestDef[][] { QuestPool(biomeIndex), RarePool(biomeIndex) })
            {
                foreach (QuestDef d in pool)
                {
                    if (d.Kind != "kill") continue;
                    foreach (string variant in d.Target.Split('|'))
                    {
                        if (prefab.StartsWith(variant, System.StringComparison.OrdinalIgnoreCase)) return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// The key is Kind|Target|Text. FindQuest searches the regular pools before the rare ones
        /// and returns the first definition with an equal key.
        /// </summary>
        public static string KeyOf(QuestDef d)
        {
            return d.Kind + "|" + d.Target + "|" + d.Text;
        }

        public static QuestDef FindQuest(string key)
        {
            foreach (QuestDef[] pool in QuestPools)
                foreach (QuestDef d in pool)
                    if (KeyOf(d) == key) return d;
            foreach (QuestDef[] pool in RarePools)
                foreach (QuestDef d in pool)
                    if (KeyOf(d) == key) return d;
            return null;
        }

        public static QuestDef[] QuestPool(int biomeIndex)
        {
            // Out-of-range indices are clamped: a negative biome gets pool 0, and one past the end
            // gets the last pool.
            if (biomeIndex < 0) biomeIndex = 0;
            if (biomeIndex >= QuestPools.Length) biomeIndex = QuestPools.Length - 1;
            return QuestPools[biomeIndex];
        }

        // Редкий монстр: цель убийства в одном из редких квестов.
        public static bool IsRareMob(string prefab)
        {
            // Searches the rare pools of every biome, not just the current one, by prefix, so
            // suffixed variants count too.
            if (string.IsNullOrEmpty(prefab)) return false;
            foreach (QuestDef[] pool in RarePools)
            {
                foreach (QuestDef d in pool)
                {
                    if (d.Kind != "kill") continue;
                    foreach (string variant in d.Target.Split('|'))
                    {
                        if (prefab.StartsWith(variant, System.StringComparison.OrdinalIgnoreCase)) return true;
                    }
                }
            }
            return false;
        }

        public static QuestDef[] RarePool(int biomeIndex)
        {
            // Unlike QuestPool, an out-of-range index gets an empty array instead of a clamped
            // pool.
            if (biomeIndex < 0 || biomeIndex >= RarePools.Length) return NoQuests;
            return RarePools[biomeIndex];
        }

        static ItemReward[] Available(ItemReward[] list)
        {
            // Once Meta.PathMagicDone is set, every item is offered; otherwise Magic items are
            // removed.
            if (Meta.PathMagicDone) return list;
            bool hasMagic = false;
            foreach (ItemReward r in list) if (r.Magic) hasMagic = true;
            // A list with no Magic items is returned as the same static array, not a copy; only a
            // filtered list is a new array.
            if (!hasMagic) return list;
            List<ItemReward> basic = new List<ItemReward>();
            foreach (ItemReward r in list) if (!r.Magic) basic.Add(r);
            return basic.ToArray();
        }

        public static ItemReward[] FoodFor(int biomeIndex)
        {
            // Index 0 maps to an empty list, so biome 0 yields no food.
            if (biomeIndex < 0 || biomeIndex >= Foods.Length) return NoItems;
            return Available(Foods[biomeIndex]);
        }

        public static ItemReward[] MeadFor(int biomeIndex)
        {
            if (biomeIndex < 0 || biomeIndex >= Meads.Length) return NoItems;
            return Available(Meads[biomeIndex]);
        }

        // Основные существа биома по префиксу префаба: побеждает самый длинный
        // префикс, при равенстве текущий биом, иначе первый найденный.
        static readonly string[][] BiomeCreatures = new string[][]
        {
            new string[] { "Boar", "Neck", "Greyling", "Deer", "Eikthyr" },
            new string[] { "Greydwarf", "Troll", "Skeleton", "Bjorn", "Ghost", "gd_king" },
            new string[] { "Draugr", "Blob", "Leech", "Surtling", "Wraith", "Abomination", "Kvastur", "Skeleton", "Bonemass" },
            new string[] { "Wolf", "Hatchling", "Fenring", "StoneGolem", "Bat", "Ulv", "Dragon" },
            new string[] { "Goblin", "Deathsquito", "Lox", "Vile", "Growth", "BlobTar" },
            new string[] { "Seeker", "SeekerBrood", "Tick", "Gjall", "Hare", "Dverger" },
            new string[] { "Asksvin", "Charred", "Morgen", "FallenValkyrie", "Volture", "Bonemaw", "BlobLava", "Fader" },
            new string[] { "Jotun", "Barka", "Hexen", "Krigen" }
        };

        /// <summary>
        /// Shared empty array, also used as index 0 of RarePools, so biome 0 has no rare quests.
        /// Static initializers run top to bottom, so it must be declared before RarePools.
        /// </summary>
        static readonly QuestDef[] NoQuests = new QuestDef[0];

        // Редкие монстры по биомам.
        static readonly QuestDef[][] RarePools = new QuestDef[][]
        {
            NoQuests,
            new QuestDef[] { Rare("Troll", 1, "Редкий монстр: убейте тролля"), Rare("Bjorn", 1, "Редкий монстр: убейте медведя") },
            new QuestDef[] { Rare("Abomination", 1, "Редкий монстр: убейте мерзость"), Rare("Wraith", 1, "Редкий монстр: убейте призрака") },
            new QuestDef[] { Rare("StoneGolem", 1, "Редкий монстр: убейте каменного голема"), Rare("Fenring_Cultist", 1, "Редкий монстр: убейте культиста") },
            new QuestDef[] { Rare("BlobTar", 3, "Редкий монстр: убейте 3 поросли"), Rare("GoblinBrute", 1, "Редкий монстр: убейте фулинга-берсерка") },
            new QuestDef[] { Rare("Gjall", 1, "Редкий монстр: убейте гьялля"), Rare("SeekerBrute", 1, "Редкий монстр: убейте искателя-солдата") },
            new QuestDef[] { Rare("Morgen", 1, "Редкий монстр: убейте моргена"), Rare("FallenValkyrie", 1, "Редкий монстр: убейте падшую валькирию") },
            new QuestDef[] { Rare("Barka", 1, "Редкий монстр: убейте барку"), Rare("JotunWarrior|JotunWarriorDualWield", 2, "Редкий монстр: убейте 2 кригена"), Rare("JotunWitch", 1, "Редкий монстр: убейте хексена") }
        };

        /// <summary>
        /// One pool per biome index 0–7, each starting with a kill_any quest. Index 7 holds only
        /// kill_any quests, for 10, 20 and 30 kills.
        /// </summary>
        static readonly QuestDef[][] QuestPools = new QuestDef[][]
        {
            new QuestDef[] { Any(5, "Лугов"), Kill("Boar", 2, "кабана|кабана|кабанов"), Kill("Neck", 3, "никса|никса|никсов"), Kill("Greyling", 3, "грейлинга|грейлинга|грейлингов"), Kill("Deer", 1, "оленя|оленя|оленей"), Collect("Wood", 10, "Соберите 10 единиц дерева"), Collect("Stone", 10, "Соберите 10 камней"), Collect("Flint", 5, "Соберите 5 кремней"), Collect("Raspberry", 6, "Соберите 6 ягод малины"), Collect("Mushroom", 4, "Соберите 4 гриба") },
            new QuestDef[] { Any(8, "Чёрного леса"), Kill("Greydwarf|Greydwarf_Elite|Greydwarf_Shaman", 6, "грейдворфа|грейдворфа|грейдворфов"), Kill("Skeleton|Skeleton_Poison", 3, "скелета|скелета|скелетов"), Collect("CopperOre", 8, "Соберите 8 единиц медной руды"), Collect("TinOre", 8, "Соберите 8 единиц оловянной руды"), Collect("Blueberries", 8, "Соберите 8 ягод черники"), Collect("Thistle", 5, "Соберите 5 единиц чертополоха"), Collect("Resin", 10, "Соберите 10 единиц смолы"), Collect("RoundLog", 10, "Соберите 10 единиц цельной древесины") },
            new QuestDef[] { Any(10, "Болот"), Kill("Draugr|Draugr_Elite|Draugr_Ranged", 5, "драугра|драугра|драугров"), Kill("Blob|BlobElite", 4, "слизняк|слизняка|слизняков"), Kill("Leech", 4, "пиявку|пиявки|пиявок"), Kill("Surtling", 3, "суртлинга|суртлинга|суртлингов"), Collect("Ooze", 8, "Соберите 8 единиц жижи"), Collect("Bloodbag", 5, "Соберите 5 мешков с кровью"), Collect("Entrails", 6, "Соберите 6 потрохов"), Collect("IronScrap", 8, "Соберите 8 единиц железного лома"), Collect("WitheredBone", 2, "Соберите 2 иссохшие кости") },
            new QuestDef[] { Any(12, "Гор"), Kill("Wolf", 4, "волка|волка|волков"), Kill("Ulv", 4, "ульв|ульва|ульвов"), Kill("Hatchling", 2, "дракончика|дракончика|дракончиков"), Kill("Bat", 5, "летучую мышь|летучие мыши|летучих мышей"), Collect("SilverOre", 8, "Соберите 8 единиц серебряной руды"), Collect("Obsidian", 10, "Соберите 10 единиц обсидиана"), Collect("Crystal", 6, "Соберите 6 кристаллов"), Collect("FreezeGland", 4, "Соберите 4 ледяные железы"), Collect("WolfPelt", 4, "Соберите 4 волчьи шкуры") },
            new QuestDef[] { Any(12, "Равнин"), Kill("Goblin|GoblinArcher|GoblinShaman", 6, "фулинга|фулинга|фулингов"), Kill("Deathsquito", 3, "смертожала|смертожала|смертожалов"), Kill("Lox", 2, "быкоящера|быкоящера|быкоящеров"), Collect("Barley", 10, "Соберите 10 единиц ячменя"), Collect("Flax", 10, "Соберите 10 единиц льна"), Collect("BlackMetalScrap", 8, "Соберите 8 единиц чёрного металлолома"), Collect("Needle", 5, "Соберите 5 игл"), Collect("LoxMeat", 4, "Соберите 4 куска мяса быкоящера"), Collect("LoxPelt", 3, "Соберите 3 шкуры быкоящера") },
            new QuestDef[] { Any(15, "Туманных земель"), Kill("Seeker", 5, "искателя|искателя|искателей"), Kill("Tick", 4, "клеща|клеща|клещей"), Kill("Hare", 4, "зайца|зайца|зайцев"), Kill("SeekerBrood", 5, "выводок искателя|выводка искателя|выводков искателя"), Collect("Carapace", 8, "Соберите 8 панцирей"), Collect("Softtissue", 6, "Соберите 6 единиц мягкой ткани"), Collect("YggdrasilWood", 10, "Соберите 10 единиц древесины Иггдрасиля"), Collect("BlackMarble", 10, "Соберите 10 единиц чёрного мрамора"), Collect("MushroomJotunPuffs", 6, "Соберите 6 грибов Йотунов"), Collect("MushroomMagecap", 6, "Соберите 6 волшебных грибов"), Collect("BlackCore", 5, "Соберите 5 чёрных ядер") },
            new QuestDef[] { Any(15, "Пепельных земель"), Kill("Charred_Melee|Charred_Archer|Charred_Mage|Charred_Twitcher", 6, "обугленного воина|обугленных воина|обугленных воинов"), Kill("Asksvin", 3, "асквина|асквина|асквинов"), Collect("CharredBone", 8, "Соберите 8 обугленных костей"), Collect("FlametalOreNew", 6, "Соберите 6 единиц руды пламенного металла"), Collect("SulfurStone", 8, "Соберите 8 единиц серы"), Collect("Grausten", 10, "Соберите 10 единиц грауштена"), Collect("AskHide", 4, "Соберите 4 шкуры асквина") },
            new QuestDef[] { Any(10, "Дальнего севера"), Any(20, "Дальнего севера"), Any(30, "Дальнего севера") }
        };

        /// <summary>
        /// Declared before Foods and Meads for the same initialization-order reason as NoQuests;
        /// the per-biome arrays below likewise come before the tables that list them.
        /// </summary>
        static readonly ItemReward[] NoItems = new ItemReward[0];

        // Еда по биомам.
        static readonly ItemReward[] FoodBlackForest = new ItemReward[]
        {
            R("DeerStew", "Рагу из оленины"), R("MinceMeatSauce", "Соус с мясным фаршем"), R("CarrotSoup", "Морковный суп")
        };
        static readonly ItemReward[] FoodSwamp = new ItemReward[]
        {
            R("Sausages", "Колбаски"), R("BlackSoup", "Чёрный суп"), R("TurnipStew", "Рагу из репы")
        };
        static readonly ItemReward[] FoodMountain = new ItemReward[]
        {
            R("WolfMeatSkewer", "Волк на шпажке"), R("Eyescream", "Глазированное мороженое"), R("WolfJerky", "Вяленая волчатина")
        };
        static readonly ItemReward[] FoodPlains = new ItemReward[]
        {
            R("FishWraps", "Рыбные рулетики"), R("LoxPie", "Пирог из мяса быкоящера"), R("BloodPudding", "Кровяная колбаса")
        };
        /// <summary>
        /// The three RM entries stay hidden until Meta.PathMagicDone is set.
        /// </summary>
        static readonly ItemReward[] FoodMistlands = new ItemReward[]
        {
            R("MeatPlatter", "Мясное ассорти"), R("MisthareSupreme", "Гуляш из зайчатины"), R("Salad", "Салат"),
            RM("MagicallyStuffedShroom", "Фаршированный гриб"), RM("YggdrasilPorridge", "Иггдрасильская каша"), RM("SeekerAspic", "Холодец из искателя")
        };

        /// <summary>
        /// Indices 6 and 7 reuse the Plains array itself.
        /// </summary>
        static readonly ItemReward[][] Foods = new ItemReward[][]
        {
            NoItems, // 0 луга
            FoodBlackForest, // 1
            FoodSwamp, // 2
            FoodMountain, // 3
            FoodPlains, // 4
            FoodMistlands, // 5
            FoodPlains, // 6 пепельные
            FoodPlains  // 7 дальний север
        };

        // Медовухи по биомам.
        static readonly ItemReward[] MeadBlackForest = new ItemReward[]
        {
            R("MeadPoisonResist", "Медовуха-антидот"), R("MeadTasty", "Вкусная медовуха"), R("MeadHealthMinor", "Малая медовуха лечения")
        };
        static readonly ItemReward[] MeadSwamp = new ItemReward[]
        {
            R("MeadHealthMedium", "Средняя медовуха лечения"), R("MeadStaminaMedium", "Средняя медовуха выносливости"),
            R("MeadPoisonResist", "Медовуха-антидот"), R("MeadFrostResist", "Морозоустойчивая медовуха")
        };
        static readonly ItemReward[] MeadMountain = new ItemReward[]
        {
            R("MeadHealthMedium", "Средняя медовуха лечения"), R("MeadStaminaMedium", "Средняя медовуха выносливости"),
            R("MeadFrostResist", "Морозоустойчивая медовуха"), R("MeadHasty", "Эликсир Рататоска"), R("MeadBzerker", "Медовуха берсеркира")
        };
        static readonly ItemReward[] MeadPlains = new ItemReward[]
        {
            R("MeadHealthMedium", "Средняя медовуха лечения"), R("MeadStaminaMedium", "Средняя медовуха выносливости"),
            R("MeadHasty", "Эликсир Рататоска"), R("MeadBzerker", "Медовуха берсеркира"), R("BarleyWine", "Огненное ячменное вино")
        };
        /// <summary>
        /// Only MeadEitrMinor is Magic here; the Ashlands and Deep North lists have none, so
        /// Available returns them unfiltered.
        /// </summary>
        static readonly ItemReward[] MeadMistlands = new ItemReward[]
        {
            R("MeadHealthMajor", "Большая медовуха лечения"), R("MeadStaminaLingering", "Большая медовуха выносливости"),
            R("MeadHasty", "Эликсир Рататоска"), R("MeadBzerker", "Медовуха берсеркира"),
            RM("MeadEitrMinor", "Малая медовуха Эйтра"), R("BarleyWine", "Огненное ячменное вино"), R("MeadLightfoot", "Медовуха Легкоступа")
        };
        static readonly ItemReward[] MeadAshlands = new ItemReward[]
        {
            R("MeadHealthLingering", "Мощная медовуха лечения"), R("MeadStaminaLingering", "Большая медовуха выносливости"),
            R("MeadHasty", "Эликсир Рататоска"), R("MeadBzerker", "Медовуха берсеркира"),
            R("MeadEitrLingering", "Мощная медовуха Эйтра"), R("BarleyWine", "Огненное ячменное вино"), R("MeadLightfoot", "Медовуха Легкоступа")
        };
        static readonly ItemReward[] MeadDeepNorth = new ItemReward[]
        {
            R("MeadHealthLingering", "Мощная медовуха лечения"), R("MeadStaminaLingering", "Большая медовуха выносливости"),
            R("MeadFrostResist", "Морозоустойчивая медовуха"), R("MeadHasty", "Эликсир Рататоска"), R("MeadBzerker", "Медовуха берсеркира"),
            R("MeadEitrLingering", "Мощная медовуха Эйтра")
        };

        static readonly ItemReward[][] Meads = new ItemReward[][]
        {
            NoItems, // 0 луга
            MeadBlackForest, // 1
            MeadSwamp, // 2
            MeadMountain, // 3
            MeadPlains, // 4
            MeadMistlands, // 5
            MeadAshlands, // 6
            MeadDeepNorth  // 7
        };
    }
}
