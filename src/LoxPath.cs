/*
 * Runs a three-stage hidden kill chain against Lox, active only while the current biome index is
 * 4. The first qualifying kill only unlocks the chain. Later kills advance the current stage,
 * which is the first stage without a "lox:<id>" key in Hidden.Got. Sync keeps one quest for that
 * stage in Quests.Active. OnStageDone records the stage key, grants the reward and saves, which
 * moves Current on to the next stage.
 */
using System;
using UnityEngine;
using HarmonyLib;

namespace ValheimRogue
{
    public class LoxStage
    {
        public string Id;
        public int Count;
        public string Text;
        public string Reward;
        public QuestDef Quest;
    }

    public static class LoxPath
    {
        public const string ChainId = "lox";
        public const string Mob = "Lox";
        public const int PlainsBiome = 4;
        public const string OpenedText = "Открыто скрытое задание: Меховая охота";

        /// <summary>
        /// Stages complete in array order because Current returns the first unfinished one. Each
        /// stage grants exactly one reward item.
        /// </summary>
        public static readonly LoxStage[] Stages = new LoxStage[]
        {
            new LoxStage { Id = "l1", Count = 5, Text = "Меховая охота I: убейте быкоящеров", Reward = "HelmetLox" },
            new LoxStage { Id = "l2", Count = 8, Text = "Меховая охота II: убейте быкоящеров", Reward = "ArmorLoxLegs" },
            new LoxStage { Id = "l3", Count = 10, Text = "Меховая охота III: убейте быкоящеров", Reward = "ArmorLoxChest" }
        };

        /// <summary>
        /// All stage quests share HiddenId "lox", so the id identifies the chain but not the stage.
        /// StageOf compares QuestDef references to find the stage.
        /// </summary>
        static LoxPath()
        {
            foreach (LoxStage s in Stages)
            {
                s.Quest = new QuestDef
                {
                    Kind = "kill",
                    Target = Mob,
                    Count = s.Count,
                    Text = s.Text,
                    Hidden = true,
                    HiddenId = ChainId
                };
            }
        }

        public static bool IsLoxQuest(QuestDef d)
        {
            return d != null && d.Hidden && d.HiddenId == ChainId;
        }

        /// <summary>
        /// Compares BiomeData.KeyOf of each stage quest with the given key, and returns null when
        /// none matches.
        /// </summary>
        public static QuestDef FindByKey(string key)
        {
            foreach (LoxStage s in Stages)
            {
                if (BiomeData.KeyOf(s.Quest) == key) return s.Quest;
            }
            return null;
        }

        private static LoxStage StageOf(QuestDef d)
        {
            foreach (LoxStage s in Stages)
            {
                if (s.Quest == d) return s;
            }
            return null;
        }

        private static bool Available()
        {
            return Meta.CurrentBiomeIndex == PlainsBiome;
        }

        public static LoxStage Current()
        {
            foreach (LoxStage s in Stages)
            {
                if (!Hidden.Got.Contains("lox:" + s.Id)) return s;
            }
            return null;
        }

        /// <summary>
        /// The name match ignores case. The unlocking kill does not count toward stage I. A kill
        /// only counts when the current stage's quest is already in Quests.Active, and only the
        /// first matching quest is advanced.
        /// </summary>
        public static void OnKill(string prefabName)
        {
            if (!Available() || prefabName == null || !string.Equals(prefabName, Mob, StringComparison.OrdinalIgnoreCase)) return;
            Player p = Player.m_localPlayer;
            if (p == null) return;
            if (!Hidden.Unlocked.Contains(ChainId))
            {
                Hidden.Unlocked.Add(ChainId);
                p.Message(MessageHud.MessageType.Center, OpenedText);
                return;
            }
            LoxStage s = Current();
            if (s == null) return;
            foreach (QuestState q in Quests.Active)
            {
                if (q.Def == s.Quest)
                {
                    q.Progress++;
                    if (q.Progress >= q.Count) Quests.CompleteHidden(q);
                    return;
                }
            }
        }

        /// <summary>
        /// Walks Active backwards so RemoveAt does not skip entries. The first quest found for the
        /// current stage is kept, and duplicates and every other lox quest are removed. If nothing
        /// was kept, a fresh state is added. Outside the biome or before unlock, s is null, so
        /// every lox quest is removed.
        /// </summary>
        public static void Sync(Player player)
        {
            LoxStage s = Available() && Hidden.Unlocked.Contains(ChainId) ? Current() : null;
            bool added = false;
            for (int i = Quests.Active.Count - 1; i >= 0; i--)
            {
                QuestState q = Quests.Active[i];
                if (!IsLoxQuest(q.Def)) continue;
                if (s != null && q.Def == s.Quest && !added)
                {
                    added = true;
                    continue;
                }
                Quests.Active.RemoveAt(i);
            }
            if (s == null || added) return;
            Quests.Active.Add(new QuestState { Def = s.Quest, Count = s.Count, Text = s.Text });
        }

        public static void OnStageDone(QuestState q)
        {
            Player p = Player.m_localPlayer;
            LoxStage s = StageOf(q.Def);
            if (p == null || s == null) return;
            Hidden.Got.Add("lox:" + s.Id);
            Meta.GiveItem(p, s.Reward, 1);
            Equipment.MarkGranted(s.Reward);
            // Checked after the stage key is added, so done is true only once the last stage is
            // recorded.
            bool done = Current() == null;
            p.Message(MessageHud.MessageType.Center, (done ? "Меховая охота завершена" : "Этап меховой охоты пройден") + "\nНаграда: " + Hidden.NameOf(s.Reward, s.Reward));
            RunSave.Save();
        }
    }
}
