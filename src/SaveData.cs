/*
 * Plain serializable containers for a run snapshot. RunData holds level, XP, biome, vigor,
 * progress flags and string lists for buffs, quests, effects, granted items and pending choices.
 * SavedQuest and SavedBonus each describe a single entry.
 */
using System.Collections.Generic;

namespace ValheimRogue
{
    // данные снимка забега
    [System.Serializable]
    public class SavedQuest
    {
        public string Key;
        public int Progress;
        public int Count;
        public string Text;
        public int LastHave;
    }

    [System.Serializable]
    public class SavedBonus
    {
        public string Key;
        public int Value;
    }

    [System.Serializable]
    public class RunData
    {
        public int Xp;
        /// <summary>
        /// A new RunData starts at level 1 rather than 0; all other numbers start at 0.
        /// </summary>
        public int Level = 1;
        public int Biome;
        public float VigorRemaining;
        public bool Finished;
        public bool MagicCardDone;
        public bool PathMagicDone;
        public bool HiddenUnlocked;
        public bool ShieldGot;
        public bool FinsGot;

        /// <summary>
        /// Every list starts empty rather than null on construction.
        /// </summary>
        public List<string> BuffIds = new List<string>();
        public List<int> BuffCounts = new List<int>();
        public List<string> QuestLines = new List<string>();
        public List<string> DoneCollect = new List<string>();
        public List<string> BonusLines = new List<string>();
        public List<string> HiddenOpen = new List<string>();
        public List<string> HiddenGot = new List<string>();
        public List<string> FxUnlocked = new List<string>();
        public List<string> FxOff = new List<string>();
        public List<string> GrantedItems = new List<string>();
        /// <summary>
        /// SaveVersion defaults to 1.
        /// </summary>
        public int SaveVersion = 1;

        // ещё не сыгранные очереди выборов
        public List<string> PendingChoices = new List<string>();
    }
}
