/*
 * Plain data holders with no logic. QuestDef describes a quest, and QuestState pairs one Def with
 * its own Progress, Count, Text and LastHave values.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace ValheimRogue
{
    public class QuestDef
    {
        public string Kind;
        public string Target;
        public int Count;
        public string Text;
        public bool Rare;
        public bool Hidden;
        public string HiddenId;
        public string Forms;
    }

    public class QuestState
    {
        public QuestDef Def;
        public int Progress;
        public int Count;
        public string Text;
        public int LastHave;
    }
}
