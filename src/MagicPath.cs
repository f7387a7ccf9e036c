/*
 * Runs the seven-stage hidden magic chain, active only in the Mistlands biome until PathMagicDone
 * is set. The first three stages are kills of prefabs whose names start with DvergerMage, and the
 * last four are collect stages. It follows the lox chain's pattern: the first qualifying kill
 * unlocks it, and Current is the first stage without a "magic:<id>" key in Hidden.Got. Sync keeps
 * one quest for that stage active, and OnStageDone records, rewards and saves. OnKill never
 * advances collect stages.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using HarmonyLib;

namespace ValheimRogue
{
    public class MagicStage
    {
        public string Id;
        public bool Collect;
        public string Target;
        public int Count;
        public string Text;
        public string Reward;
        public int DishCount;
        public bool Final;
        public QuestDef Quest;
    }

    public static class MagicPath
    {
        public const string ChainId = "magic";
        public const string MageBase = "DvergerMage";
        public const string Opened = "Убив Двергов, вас заинтересовал странный магический предмет";

        /// <summary>
        /// Each stage that has a Reward also hands out every dish in this list at that stage's
        /// DishCount.
        /// </summary>
        public static readonly string[] Dishes = { "MagicallyStuffedShroom", "YggdrasilPorridge", "SeekerAspic" };

        /// <summary>
        /// Stages f1 to f3 have no Reward, so completing them only shows a progress message. The
        /// Final flag on f4 ends the chain.
        /// </summary>
        public static readonly MagicStage[] Stages = new MagicStage[]
        {
            new MagicStage { Id = "m1", Count = 2, Text = "Путь магии I: убейте двергов-магов", Reward = "HelmetMage", DishCount = 3 },
            new MagicStage { Id = "m2", Count = 3, Text = "Путь магии II: убейте двергов-магов", Reward = "ArmorMageLegs", DishCount = 3 },
            new MagicStage { Id = "m3", Count = 4, Text = "Путь магии III: убейте двергов-магов", Reward = "ArmorMageChest", DishCount = 3 },
            new MagicStage { Id = "f1", Collect = true, Target = "YggdrasilWood", Count = 20, Text = "Путь магии IV: соберите 20 древесины Иггдрасиля" },
            new MagicStage { Id = "f2", Collect = true, Target = "MushroomMagecap", Count = 10, Text = "Путь магии V: соберите 10 магических грибов" },
            new MagicStage { Id = "f3", Collect = true, Target = "Softtissue", Count = 20, Text = "Путь магии VI: соберите 20 мягких тканей" },
            new MagicStage { Id = "f4", Collect = true, Target = "SurtlingCore", Count = 2, Text = "Путь магии VII: соберите 2 ядра суртлинга", Reward = "StaffFireball", DishCount = 1, Final = true }
        };

        static MagicPath()
        {
            foreach (MagicStage s in Stages)
            {
                // Collect stages target their own item, while kill stages target the MageBase
                // name.
                s.Quest = new QuestDef
                {
                    Kind = s.Collect ? "collect" : "kill",
                    Target = s.Collect ? s.Target : MageBase,
                    Count = s.Count,
                    Text = s.Text,
                    Hidden = true,
                    HiddenId = ChainId
                };
            }
        }

        public static bool IsMagicQuest(QuestDef d)
        {
            return d != null && d.Hidden && d.HiddenId == ChainId;
        }

        public static QuestDef FindByKey(string key)
        {
            foreach (MagicStage s in Stages)
            {
                if (BiomeData.KeyOf(s.Quest) == key) return s.Quest;
            }
            return null;
        }

        private static MagicStage StageOf(QuestDef d)
        {
            foreach (MagicStage s in Stages)
            {
                if (s.Quest == d) return s;
            }
            return null;
        }

        /// <summary>
        /// Once PathMagicDone is true, Available is false, so the chain stops and Sync removes any
        /// magic quest.
        /// </summary>
        private static bool Available()
        {
            return Meta.CurrentBiomeIndex == BiomeData.MistlandsBiome && !Meta.PathMagicDone;
        }

        public static MagicStage Current()
        {
            foreach (MagicStage s in Stages)
            {
                if (!Hidden.Got.Contains("magic:" + s.Id)) return s;
            }
            return null;
        }

        public static void OnKill(string prefabName)
        {
            // A case-sensitive prefix match, so any prefab name beginning with DvergerMage counts.
            if (!Available() || prefabName == null || !prefabName.StartsWith(MageBase)) return;
            Player p = Player.m_localPlayer;
            if (p == null) return;
            if (!Hidden.Unlocked.Contains(ChainId))
            {
                Hidden.Unlocked.Add(ChainId);
                p.Message(MessageHud.MessageType.Center, Opened);
                return;
            }
            MagicStage s = Current();
            // Kills never advance a collect stage.
            if (s == null || s.Collect) return;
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
        /// Same reconciliation as the lox chain: a backward walk keeps one quest for the current
        /// stage, removes the rest, and adds one if none was found.
        /// </summary>
        public static void Sync(Player player)
        {
            MagicStage s = Available() && Hidden.Unlocked.Contains(ChainId) ? Current() : null;
            bool added = false;
            for (int i = Quests.Active.Count - 1; i >= 0; i--)
            {
                QuestState q = Quests.Active[i];
                if (!IsMagicQuest(q.Def)) continue;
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
            MagicStage s = StageOf(q.Def);
            if (p == null || s == null) return;
            Hidden.Got.Add("magic:" + s.Id);
            // Stages without a Reward return early and skip the item and dish grants, but they
            // still call RunSave.Save.
            if (string.IsNullOrEmpty(s.Reward))
            {
                p.Message(MessageHud.MessageType.Center, "Путь магии продолжается");
                RunSave.Save();
                return;
            }
            var parts = new List<string>();
            Meta.GiveItem(p, s.Reward, 1);
            Equipment.MarkGranted(s.Reward);
            parts.Add(Hidden.NameOf(s.Reward, s.Reward));
            // Example: stage m1 gives HelmetMage plus three of each dish, so the message lists
            // four entries.
            foreach (string d in Dishes)
            {
                Meta.GiveItem(p, d, s.DishCount);
                parts.Add(Hidden.NameOf(d, d) + " x" + s.DishCount);
            }
            // The final stage sets PathMagicDone, which ends the chain through Available, and
            // calls Fx.Grant with RavenId before showing the completion message.
            if (s.Final)
            {
                Meta.PathMagicDone = true;
                Fx.Grant(Fx.RavenId, p, true);
                p.Message(MessageHud.MessageType.Center, "Путь магии пройден\nНаграда: " + string.Join(", ", parts.ToArray()) + "\nВорон выбрал тебя, твоя мудрость вознаграждена");
            }
            else
            {
                p.Message(MessageHud.MessageType.Center, "Этап пути магии пройден\nНаграда: " + string.Join(", ", parts.ToArray()));
            }
            RunSave.Save();
        }
    }
}
