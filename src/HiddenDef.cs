/*
 * Plain data classes describing hidden rewards and their trigger, biome range and quest. They hold
 * no logic. Every count defaults to 1, and Weight and PieceChance default to zero when left unset.
 */
using UnityEngine;

namespace ValheimRogue
{
    public class HiddenReward
    {
        public string Prefab;
        public string Label;
        /// <summary>
        /// Starts at 1, so an entry that does not set a count means a single item.
        /// </summary>
        public int Count = 1;
        public float Weight;
    }

    public class HiddenDef
    {
        public string Id;
        public string TriggerPrefab;
        public string Title;
        public int StartBiome;
        public bool OneShot;
        public HiddenReward[] Prizes;
        public string QuestText;
        public int EndBiome;
        public bool Weighted;
        public bool EndWhenExhausted;
        public HiddenReward[] Rewards;
        public HiddenReward Unlock;
        public int Count = 1;
        public int UnlockCount = 1;
        public float PieceChance;
        public int PityAfter;
        public HiddenReward Fallback;
        public int FallbackCount = 1;
        public QuestDef Quest;
    }
}
