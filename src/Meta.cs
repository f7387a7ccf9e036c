/*
 * Holds run-wide static state: the class and biome tables, the current biome index, and a small
 * progress record saved as JSON in the BepInEx config folder. On each kill, OnMonsterKilled checks
 * for the current biome's boss and records the defeat. It then spawns boss chests and either
 * advances to the next biome or ends progression at MaxBiome. GiveItem is the shared item-grant
 * helper used by the quest and reward code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using BepInEx;

namespace ValheimRogue
{
    public class ClassDef
    {
        public string Id;
        public string Name;
        public string[] StartItems;
    }

    public class BiomeDef
    {
        public string Id;
        public string Name;
        public string BossPrefab;
        public string UnlockedByBoss;
        public int VigorMinutes;
        public string[] Arrows;
    }

    /// <summary>
    /// Public fields and Serializable let JsonUtility read and write this class. A fresh instance
    /// has only "hunter" unlocked.
    /// </summary>
    [Serializable]
    public class MetaData
    {
        public List<string> DefeatedBosses = new List<string>();
        public List<string> UnlockedClasses = new List<string> { "hunter" };
        public int MaxDifficultyMeadows = 1;
    }

    public static class Meta
    {
        public static readonly ClassDef[] Classes;
        public static readonly BiomeDef[] Biomes;
        public static MetaData Data;
        /// <summary>
        /// Index into Biomes. CurrentBiome does no bounds check, and AdvanceBiome never raises the
        /// index past MaxBiome (Mistlands).
        /// </summary>
        public static int CurrentBiomeIndex;
        public const int MaxBiome = 5;
        public const string VersionText = "0.4.64";
        /// <summary>
        /// Finished, PathMagicDone and MagicCardDone are not part of MetaData, so Meta.Save does
        /// not write them.
        /// </summary>
        public static bool Finished;
        public static bool PathMagicDone;
        public static bool MagicCardDone;

        public static BiomeDef CurrentBiome
        {
            get { return Biomes[CurrentBiomeIndex]; }
        }

        private static string SavePath
        {
            get { return Path.Combine(Paths.ConfigPath, "ValheimRogue_meta.json"); }
        }

        static Meta()
        {
            Classes = new ClassDef[]
            {
                new ClassDef { Id = "hunter", Name = "Охотник", StartItems = new[] { "Bow", "ArrowWood" } },
                new ClassDef { Id = "warrior", Name = "Воин", StartItems = new[] { "Club", "ShieldWood" } },
                new ClassDef { Id = "spear", Name = "Копейщик", StartItems = new[] { "SpearFlint" } }
            };

            // UnlockedByBoss names the biome Id whose boss must be beaten, matching the Ids that
            // RegisterBossKill stores. An empty value means the biome is open from the start.
            Biomes = new BiomeDef[]
            {
                new BiomeDef { Id = "Meadows",    Name = "Луга",            BossPrefab = "Eikthyr", UnlockedByBoss = "",           VigorMinutes = 15, Arrows = new[] { "ArrowWood", "ArrowFlint" } },
                new BiomeDef { Id = "BlackForest", Name = "Чёрный лес",      BossPrefab = "gd_king", UnlockedByBoss = "Meadows",    VigorMinutes = 20, Arrows = new[] { "ArrowBronze" } },
                new BiomeDef { Id = "Swamp",       Name = "Болото",          BossPrefab = "Bonemass", UnlockedByBoss = "BlackForest",VigorMinutes = 25, Arrows = new[] { "ArrowIron" } },
                new BiomeDef { Id = "Mountain",    Name = "Горы",            BossPrefab = "Dragon", UnlockedByBoss = "Swamp",     VigorMinutes = 30, Arrows = new[] { "ArrowFrost" } },
                new BiomeDef { Id = "Plains",      Name = "Равнины",         BossPrefab = "GoblinKing", UnlockedByBoss = "Mountain", VigorMinutes = 30, Arrows = new[] { "ArrowNeedle" } },
                new BiomeDef { Id = "Mistlands",   Name = "Туманные земли",   BossPrefab = "SeekerQueen", UnlockedByBoss = "Plains",   VigorMinutes = 35, Arrows = new[] { "ArrowCarapace" } },
                new BiomeDef { Id = "Ashlands",    Name = "Пепельные земли",  BossPrefab = "Fader", UnlockedByBoss = "Mistlands",  VigorMinutes = 40, Arrows = new[] { "ArrowSilver", "ArrowFrost" } },
                new BiomeDef { Id = "DeepNorth",   Name = "Дальний север",   BossPrefab = "", UnlockedByBoss = "Ashlands",   VigorMinutes = 40, Arrows = new[] { "ArrowSilver", "ArrowFrost" } }
            };

            Data = new MetaData();
            CurrentBiomeIndex = 0;
        }

        /// <summary>
        /// A missing file keeps the current Data. Read or parse errors are logged and also keep it.
        /// </summary>
        public static void Load()
        {
            try
            {
                if (File.Exists(SavePath))
                    Data = JsonUtility.FromJson<MetaData>(File.ReadAllText(SavePath));
            }
            catch (Exception ex)
            {
                Debug.LogWarning("ValheimRogue: не удалось загрузить прогресс: " + ex.Message);
            }
        }

        public static void Save()
        {
            File.WriteAllText(SavePath, JsonUtility.ToJson(Data, true));
        }

        public static bool IsBiomeUnlocked(BiomeDef b)
        {
            return string.IsNullOrEmpty(b.UnlockedByBoss) || Data.DefeatedBosses.Contains(b.UnlockedByBoss);
        }

        /// <summary>
        /// Duplicate kills are ignored and do not rewrite the file.
        /// </summary>
        public static void RegisterBossKill(string biomeId)
        {
            if (!Data.DefeatedBosses.Contains(biomeId))
            {
                Data.DefeatedBosses.Add(biomeId);
                Save();
            }
        }

        /// <summary>
        /// Uses an exact, case-sensitive match against the current biome's boss. After Finished is
        /// set, boss kills do nothing. The defeat is recorded and chests spawn before the MaxBiome
        /// check, so the last boss still gives both.
        /// </summary>
        public static void OnMonsterKilled(string prefabName, Vector3 position, Player player)
        {
            BiomeDef b = CurrentBiome;
            if (string.IsNullOrEmpty(b.BossPrefab) || prefabName != b.BossPrefab) return;
            if (Finished) return;
            RegisterBossKill(b.Id);
            BossChests.Spawn(prefabName, position, player);
            if (CurrentBiomeIndex >= MaxBiome)
            {
                FinishVersion();
                return;
            }
            AdvanceBiome(player);
        }

        /// <summary>
        /// Finished is set first so repeat boss kills stop at the guard in OnMonsterKilled.
        /// </summary>
        public static void FinishVersion()
        {
            Finished = true;
            ChoiceQueue.Enqueue(ChoiceFactory.NoticeChoice("Прогресс версии пройден", "Вы завершили весь доступный прогресс в рамках версии мода " + VersionText + ". Дальше вы можете продолжить игру с имеющейся экипировкой или по оригинальным правилам Valheim.\n\nПриятной игры! Обновления будут анонсироваться на Twitch-канале разработчика Brarino."));
            RunSave.Save();
        }

        /// <summary>
        /// The index is raised first, so Quests.OnBiomeChanged and the message see the new biome.
        /// The message shows that biome's VigorMinutes, while the actual extension uses
        /// Vigor.ExtendSeconds.
        /// </summary>
        public static void AdvanceBiome(Player player)
        {
            if (CurrentBiomeIndex >= MaxBiome) return;
            CurrentBiomeIndex++;
            Quests.OnBiomeChanged();
            Vigor.Extend(Vigor.ExtendSeconds);
            if (player != null)
                player.Message(MessageHud.MessageType.Center,
                    "Активный биом: " + CurrentBiome.Name + "\nНовые задания и награды, бодрость +" + CurrentBiome.VigorMinutes + " мин.");
        }

        /// <summary>
        /// Grants a fresh quality-1 copy at full durability. The count is clamped between 1 and the
        /// stack limit: a count of 0 becomes 1, and one call gives at most one stack. It returns
        /// false only when the player or ObjectDB is missing, the prefab is unknown, or the prefab
        /// has no ItemDrop.
        /// </summary>
        public static bool GiveItem(Player player, string prefabName, int count)
        {
            if (player == null || ObjectDB.instance == null) return false;
            GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName);
            if (prefab == null)
            {
                Debug.LogWarning("ValheimRogue: предмет не найден: " + prefabName);
                return false;
            }
            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            if (drop == null) return false;
            ItemDrop.ItemData data = drop.m_itemData.Clone();
            data.m_dropPrefab = prefab;
            data.m_stack = Mathf.Max(1, Mathf.Min(count, data.m_shared.m_maxStackSize));
            data.m_quality = 1;
            if (data.m_shared.m_useDurability)
                data.m_durability = data.GetMaxDurability();
            // When the inventory refuses the item, it is spawned 1.5 units ahead of and one unit
            // above the player with the same stack and durability, and the method still returns
            // true.
            if (!player.GetInventory().AddItem(data))
            {
                ItemDrop dropped = UnityEngine.Object.Instantiate(prefab, player.transform.position + player.transform.forward * 1.5f + Vector3.up, Quaternion.identity).GetComponent<ItemDrop>();
                if (dropped != null)
                {
                    dropped.m_itemData.m_stack = data.m_stack;
                    dropped.m_itemData.m_durability = data.m_durability;
                }
            }
            return true;
        }
    }
}
