/*
 * Tracks the quests of a run: normal and rare quests drawn from the current biome's pools, hidden
 * quests unlocked by kills, and quest stages handed off to MagicPath and LoxPath. Tick keeps the
 * active list topped up, while OnAnyKill, OnKill and OnPickup advance progress and call Complete,
 * which removes the quest and grants a reward. Completed collect quests are never offered again,
 * and each completed normal non-collect quest raises its own target count for later offers. Export
 * and Import turn this state, plus hidden, granted-equipment and Fx state, into tab-separated
 * lines on RunData and back.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ValheimRogue
{
    public static class Quests
    {
        /// <summary>
        /// Number of non-hidden, non-rare quests FillNormal keeps active.
        /// </summary>
        public const int NormalCount = 2;
        /// <summary>
        /// Chance that a rare quest's reward is a cape or trinket the player lacks, before the
        /// other reward rules are tried.
        /// </summary>
        public const float SpecialChance = 0.5f;
        public const int ArrowCount = 100;
        /// <summary>
        /// Amount added to a normal non-collect quest's target count each time it is completed.
        /// </summary>
        public const int KillGrowth = 1;

        /// <summary>
        /// Every running quest, hidden ones included. Loops that may call Complete walk it
        /// backwards, because Complete removes the entry.
        /// </summary>
        public static List<QuestState> Active = new List<QuestState>();

        /// <summary>
        /// Collect quests already completed this run; PickNew skips them, so each is done at most
        /// once.
        /// </summary>
        private static readonly HashSet<QuestDef> _doneCollect = new HashSet<QuestDef>();
        /// <summary>
        /// Extra target count per normal quest definition, grown by Complete and applied by
        /// AddQuest.
        /// </summary>
        private static readonly Dictionary<QuestDef, int> _bonus = new Dictionary<QuestDef, int>();

        /// <summary>
        /// Clears every piece of quest-related run state, including hidden, granted-equipment and
        /// Fx state. The set of logged prefab names is not cleared.
        /// </summary>
        public static void Reset()
        {
            Hidden.Reset();
            Active.Clear();
            _doneCollect.Clear();
            _bonus.Clear();
            Equipment.Granted.Clear();
            Fx.Reset();
        }

        /// <summary>
        /// Appends to the lists on d rather than replacing them. Each active quest becomes key,
        /// progress, count, last-have and text joined by tabs; text goes last so Import can keep
        /// tabs inside it.
        /// </summary>
        public static void Export(RunData d)
        {
            d.HiddenOpen.AddRange(Hidden.Unlocked);
            d.HiddenGot.AddRange(Hidden.Got);
            d.GrantedItems.AddRange(Equipment.Granted);
            Fx.Export(d);
            foreach (QuestState q in Active)
            {
                d.QuestLines.Add(BiomeData.KeyOf(q.Def) + "\t" + q.Progress + "\t" + q.Count + "\t" + q.LastHave + "\t" + q.Text);
            }
            foreach (QuestDef def in _doneCollect)
            {
                d.DoneCollect.Add(BiomeData.KeyOf(def));
            }
            foreach (KeyValuePair<QuestDef, int> kv in _bonus)
            {
                d.BonusLines.Add(BiomeData.KeyOf(kv.Key) + "\t" + kv.Value);
            }
        }

        /// <summary>
        /// Rebuilds all state from d, returning how many active quest lines were restored.
        /// Malformed quest lines are skipped silently; lines whose key resolves to no quest are
        /// skipped with a warning.
        /// </summary>
        public static int Import(RunData d)
        {
            int imported = 0;
            Active.Clear();
            _doneCollect.Clear();
            _bonus.Clear();
            Hidden.Reset();
            foreach (string id in d.HiddenOpen)
            {
                Hidden.Unlocked.Add(id);
            }
            foreach (string id in d.HiddenGot)
            {
                Hidden.Got.Add(id);
            }
            Equipment.Granted.Clear();
            foreach (string name in d.GrantedItems)
            {
                Equipment.Granted.Add(name);
            }
            Fx.Import(d);
            // These boolean flags on d add fixed ids on top of the id lists read above.
            if (d.HiddenUnlocked)
            {
                Hidden.Unlocked.Add("serpent");
            }
            if (d.ShieldGot)
            {
                Hidden.Got.Add("ShieldSerpentscale");
            }
            if (d.FinsGot)
            {
                Hidden.Got.Add("TrinketChitinSwim");
            }
            foreach (string key in d.DoneCollect)
            {
                // Keys with no matching definition are dropped, as are bonus lines that fail to
                // parse.
                QuestDef def = BiomeData.FindQuest(key);
                if (def != null)
                {
                    _doneCollect.Add(def);
                }
            }
            foreach (string line in d.BonusLines)
            {
                string[] parts = line.Split('\t');
                int value;
                if (parts.Length >= 2 && int.TryParse(parts[1], out value))
                {
                    QuestDef def = BiomeData.FindQuest(parts[0]);
                    if (def != null)
                    {
                        _bonus[def] = value;
                    }
                }
            }
            foreach (string line in d.QuestLines)
            {
                // Split into at most five parts so any tabs in the quest text stay in p[4].
                string[] p = line.Split(new[] { '\t' }, 5);
                int progress;
                int count;
                int lastHave;
                if (p.Length < 5 || !int.TryParse(p[1], out progress) || !int.TryParse(p[2], out count) || !int.TryParse(p[3], out lastHave))
                {
                    continue;
                }
                QuestDef def = BiomeData.FindQuest(p[0]);
                // A hidden quest with the same key replaces whatever FindQuest returned; MagicPath
                // and LoxPath are only searched when nothing matched yet.
                for (int h = 0; h < Hidden.All.Count; h++)
                {
                    HiddenDef hd = Hidden.All[h];
                    if (BiomeData.KeyOf(hd.Quest) == p[0])
                    {
                        def = hd.Quest;
                    }
                }
                if (def == null)
                {
                    def = MagicPath.FindByKey(p[0]);
                }
                if (def == null)
                {
                    def = LoxPath.FindByKey(p[0]);
                }
                if (def == null)
                {
                    Debug.LogWarning("ValheimRogue: задание из сохранения не найдено: " + p[0]);
                    continue;
                }
                imported++;
                Active.Add(new QuestState
                {
                    Def = def,
                    Progress = progress,
                    Count = count,
                    Text = p[4],
                    LastHave = lastHave
                });
            }
            return imported;
        }

        /// <summary>
        /// Drops every non-hidden quest so the next Tick refills from the new biome's pools; hidden
        /// quests stay until UpdateHidden retires them.
        /// </summary>
        public static void OnBiomeChanged()
        {
            Active.RemoveAll(delegate (QuestState q) { return !q.Def.Hidden; });
        }

        /// <summary>
        /// Runs only with a local player and a loaded ObjectDB. Hidden quests are settled first so
        /// their entries exist before the normal and rare slots are counted. Rare quests are wanted
        /// only when the current biome has a rare pool; with an empty pool want is 0 and nothing is
        /// added.
        /// </summary>
        public static void Tick()
        {
            Player player = Player.m_localPlayer;
            if (player == null || ObjectDB.instance == null)
            {
                return;
            }
            bool needRare = BiomeData.RarePool(Meta.CurrentBiomeIndex).Length > 0;
            UpdateHidden(player);
            FillNormal(player);
            FillQuests(player, true, needRare ? 1 : 0);
        }

        /// <summary>
        /// Lets both paths sync first, then for each hidden definition removes its entries once the
        /// biome index reaches EndBiome or the quest is exhausted. An unlocked, still-valid hidden
        /// quest with no entry is added fresh with zero progress.
        /// </summary>
        private static void UpdateHidden(Player player)
        {
            MagicPath.Sync(player);
            LoxPath.Sync(player);
            foreach (HiddenDef hd in Hidden.All)
            {
                bool active = false;
                for (int i = Active.Count - 1; i >= 0; i--)
                {
                    if (Active[i].Def != hd.Quest)
                    {
                        continue;
                    }
                    active = true;
                    if (Meta.CurrentBiomeIndex >= hd.EndBiome || Hidden.Exhausted(hd))
                    {
                        Active.RemoveAt(i);
                        active = false;
                    }
                }
                if (!active && Hidden.Unlocked.Contains(hd.Id) && Meta.CurrentBiomeIndex < hd.EndBiome && !Hidden.Exhausted(hd))
                {
                    Active.Add(new QuestState { Def = hd.Quest, Count = hd.Quest.Count, Text = hd.Quest.Text });
                }
            }
        }

        private static readonly HashSet<string> _seenMobs = new HashSet<string>();

        /// <summary>
        /// Each prefab name is logged once per process, the first time it is killed.
        /// </summary>
        public static void OnAnyKill(string prefabName)
        {
            if (_seenMobs.Add(prefabName))
            {
                Debug.Log("ValheimRogue: убит моб с именем префаба \"" + prefabName + "\"");
            }
            MagicPath.OnKill(prefabName);
            LoxPath.OnKill(prefabName);
            // Rare kill quests match by prefix, so a target part "Wolf" also counts a prefab
            // "Wolf_Elite".
            if (Meta.CurrentBiomeIndex >= 0)
            {
                for (int i = Active.Count - 1; i >= 0; i--)
                {
                    QuestState q = Active[i];
                    if (q.Def.Rare && q.Def.Kind == "kill" && MatchesPrefix(q.Def.Target, prefabName))
                    {
                        q.Progress++;
                        if (q.Progress >= q.Count)
                        {
                            Complete(q);
                        }
                    }
                }
            }
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }
            // A hidden quest is considered only when its trigger prefab matches exactly and the
            // biome index lies in [StartBiome, EndBiome). The first such kill only unlocks it and
            // grants the unlock reward; progress starts counting once the next Tick has added its
            // entry.
            for (int h = 0; h < Hidden.All.Count; h++)
            {
                HiddenDef hd = Hidden.All[h];
                if (!Matches(hd.TriggerPrefab, prefabName) || Meta.CurrentBiomeIndex >= hd.EndBiome || Meta.CurrentBiomeIndex < hd.StartBiome || Hidden.Exhausted(hd))
                {
                    continue;
                }
                if (!Hidden.Unlocked.Contains(hd.Id))
                {
                    Hidden.Unlocked.Add(hd.Id);
                    string granted = Hidden.GiveUnlock(hd, player);
                    player.Message(MessageHud.MessageType.Center, "Открыто скрытое задание: " + (string.IsNullOrEmpty(hd.Title) ? hd.QuestText : hd.Title) + (granted != null ? "\nНаграда: " + granted : ""));
                }
                else
                {
                    for (int i = Active.Count - 1; i >= 0; i--)
                    {
                        if (Active[i].Def == hd.Quest)
                        {
                            Active[i].Progress++;
                            if (Active[i].Progress >= Active[i].Count)
                            {
                                Complete(Active[i]);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Matches collect quests by the item's shared name, not the prefab name, and adds the
        /// picked-up amount. A pickup of 3 on a 5/10 quest makes it 8/10; overshooting still
        /// completes.
        /// </summary>
        public static void OnPickup(string sharedName, int amount)
        {
            for (int i = Active.Count - 1; i >= 0; i--)
            {
                QuestState q = Active[i];
                if (q.Def.Kind != "collect" || Equipment.SharedName(q.Def.Target) != sharedName)
                {
                    continue;
                }
                q.Progress += amount;
                if (q.Progress >= q.Count)
                {
                    Complete(q);
                }
            }
        }

        /// <summary>
        /// Handles only normal quests; hidden and rare quests are counted in OnAnyKill. kill_any
        /// counts any creature the current biome lists, while kill needs an exact, case-insensitive
        /// match with one of the '|'-separated targets.
        /// </summary>
        public static void OnKill(string prefabName)
        {
            for (int i = Active.Count - 1; i >= 0; i--)
            {
                QuestState q = Active[i];
                if (q.Def.Hidden || q.Def.Rare)
                {
                    continue;
                }
                if (q.Def.Kind == "kill_any" && !BiomeData.IsBiomeCreature(Meta.CurrentBiomeIndex, prefabName))
                {
                    continue;
                }
                if (q.Def.Kind == "kill_any" || (q.Def.Kind == "kill" && Matches(q.Def.Target, prefabName)))
                {
                    q.Progress++;
                    if (q.Progress >= q.Count)
                    {
                        Complete(q);
                    }
                }
            }
        }

        /// <summary>
        /// True when prefab starts with any '|'-separated part of target, ignoring case; an empty
        /// or null target matches nothing.
        /// </summary>
        private static bool MatchesPrefix(string target, string prefab)
        {
            if (string.IsNullOrEmpty(target))
            {
                return false;
            }
            string[] parts = target.Split('|');
            for (int i = 0; i < parts.Length; i++)
            {
                if (prefab.StartsWith(parts[i], System.StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Same as MatchesPrefix but each part must equal the whole prefab name.
        /// </summary>
        private static bool Matches(string target, string prefab)
        {
            if (string.IsNullOrEmpty(target))
            {
                return false;
            }
            string[] parts = target.Split('|');
            for (int i = 0; i < parts.Length; i++)
            {
                if (string.Equals(parts[i], prefab, System.StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Clamps the shown progress to the target, so 7 of 5 displays as "(5/5)".
        /// </summary>
        public static string Describe(QuestState q)
        {
            int current = Mathf.Min(q.Progress, q.Count);
            return q.Text + " (" + current + "/" + q.Count + ")";
        }

        /// <summary>
        /// Adds random picks from the chosen pool until want quests of that rarity are active,
        /// stopping early when PickNew finds nothing free.
        /// </summary>
        private static void FillQuests(Player player, bool rare, int want)
        {
            while (CountActive(rare) < want)
            {
                QuestDef pick = PickNew(rare, 0);
                if (pick == null)
                {
                    break;
                }
                AddQuest(player, pick);
            }
        }

        /// <summary>
        /// Each round recounts the active normal quests, then prefers a kill_any quest if none is
        /// active, then a collect quest if none is active, then a kill quest, then anything from
        /// the pool. The loop ends when the slots are full or no pick is possible.
        /// </summary>
        private static void FillNormal(Player player)
        {
            while (CountActive(false) < NormalCount)
            {
                bool haveMobs = false;
                bool haveCollect = false;
                foreach (QuestState q in Active)
                {
                    if (q.Def.Hidden || q.Def.Rare)
                    {
                        continue;
                    }
                    if (q.Def.Kind == "kill_any")
                    {
                        haveMobs = true;
                    }
                    if (q.Def.Kind == "collect")
                    {
                        haveCollect = true;
                    }
                }
                QuestDef pick = null;
                if (!haveMobs)
                {
                    pick = PickNew(false, 3);
                }
                if (pick == null && !haveCollect)
                {
                    pick = PickNew(false, 1);
                }
                if (pick == null)
                {
                    pick = PickNew(false, 2);
                }
                if (pick == null)
                {
                    pick = PickNew(false, 0);
                }
                if (pick == null)
                {
                    break;
                }
                AddQuest(player, pick);
            }
        }

        /// <summary>
        /// Chooses between three '|'-separated word forms by count: the third when count mod 100 is
        /// 11 to 14, otherwise the first when the last digit is 1 and the second when it is 2 to 4,
        /// else the third. So 21 takes the first form, 3 the second, 12 and 25 the third. Forms
        /// needs at least three parts when it is set.
        /// </summary>
        public static string FormatText(QuestDef d, int count)
        {
            if (string.IsNullOrEmpty(d.Forms))
            {
                return d.Text;
            }
            string[] f = d.Forms.Split('|');
            int m100 = count % 100;
            int m10 = count % 10;
            string word = f[2];
            if (m100 < 11 || m100 > 14)
            {
                if (m10 == 1)
                {
                    word = f[0];
                }
                else if (m10 >= 2 && m10 <= 4)
                {
                    word = f[1];
                }
            }
            return d.Text.Replace("{0}", count + " " + word);
        }

        private static void AddQuest(Player player, QuestDef def)
        {
            // The new state starts with zero progress and the definition's own count.
            QuestState q = new QuestState { Def = def, Count = def.Count, Text = FormatText(def, def.Count) };
            if (def.Kind == "collect")
            {
                // Records how many of the target item the player already holds when the quest
                // starts.
                q.LastHave = CountItem(player, def.Target);
            }
            else
            {
                int bonus;
                // A normal non-collect quest completed twice with KillGrowth 1 gets bonus 2, so a
                // base count of 5 becomes 7 and the text is rebuilt with 7.
                if (!def.Rare && _bonus.TryGetValue(def, out bonus) && bonus > 0)
                {
                    q.Count = def.Count + bonus;
                    q.Text = FormatText(def, q.Count);
                }
            }
            Active.Add(q);
        }

        /// <summary>
        /// Counts non-hidden quests of the given rarity; hidden quests never take normal or rare
        /// slots.
        /// </summary>
        private static int CountActive(bool rare)
        {
            int n = 0;
            foreach (QuestState q in Active)
            {
                if (!q.Def.Hidden && q.Def.Rare == rare)
                {
                    n++;
                }
            }
            return n;
        }

        /// <summary>
        /// Mode filters by kind: 1 collect only, 2 kill only, 3 kill_any only, 4 anything but
        /// kill_any, 0 no kind filter. Completed collect quests and quests already active are
        /// always excluded.
        /// </summary>
        private static QuestDef PickNew(bool rare, int mode)
        {
            QuestDef[] pool = rare ? BiomeData.RarePool(Meta.CurrentBiomeIndex) : BiomeData.QuestPool(Meta.CurrentBiomeIndex);
            List<QuestDef> free = new List<QuestDef>();
            foreach (QuestDef d in pool)
            {
                bool skip = false;
                if (d.Kind == "collect" && _doneCollect.Contains(d))
                {
                    skip = true;
                }
                if (mode == 1 && d.Kind != "collect")
                {
                    skip = true;
                }
                if (mode == 2 && d.Kind != "kill")
                {
                    skip = true;
                }
                if (mode == 3 && d.Kind != "kill_any")
                {
                    skip = true;
                }
                if (mode == 4 && d.Kind == "kill_any")
                {
                    skip = true;
                }
                foreach (QuestState q in Active)
                {
                    if (q.Def == d)
                    {
                        skip = true;
                    }
                    // A kill quest is also excluded when a non-hidden kill quest of the other
                    // rarity already targets the same non-empty target, so one creature is not
                    // both a normal and a rare target at once.
                    if (!q.Def.Hidden && d.Kind == "kill" && q.Def.Kind == "kill" && d.Rare != q.Def.Rare && !string.IsNullOrEmpty(d.Target) && d.Target == q.Def.Target)
                    {
                        skip = true;
                    }
                }
                if (!skip)
                {
                    free.Add(d);
                }
            }
            if (free.Count == 0)
            {
                return null;
            }
            // Uniform choice among the remaining candidates; null when none remain.
            return free[Random.Range(0, free.Count)];
        }

        public static void CompleteHidden(QuestState q)
        {
            Complete(q);
        }

        /// <summary>
        /// The quest is removed before any handling, so no path leaves it active. Magic and lox
        /// quests go entirely to their path's stage handler, and hidden quests get only the reward
        /// from Hidden.
        /// </summary>
        private static void Complete(QuestState q)
        {
            Active.Remove(q);
            if (MagicPath.IsMagicQuest(q.Def))
            {
                MagicPath.OnStageDone(q);
                return;
            }
            if (LoxPath.IsLoxQuest(q.Def))
            {
                LoxPath.OnStageDone(q);
                return;
            }
            if (q.Def.Hidden)
            {
                Player lp = Player.m_localPlayer;
                if (lp == null)
                {
                    return;
                }
                HiddenDef hd = Hidden.FindById(q.Def.HiddenId);
                string hiddenReward = hd != null ? Hidden.GiveReward(hd, lp) : "нет";
                lp.Message(MessageHud.MessageType.Center, "Скрытое задание выполнено: " + q.Text + "\nНаграда: " + hiddenReward);
                return;
            }
            // Bookkeeping happens before the player check, so it is kept even when no local player
            // exists to receive a reward.
            if (q.Def.Kind == "collect")
            {
                _doneCollect.Add(q.Def);
            }
            else if (!q.Def.Rare)
            {
                int prev;
                _bonus.TryGetValue(q.Def, out prev);
                _bonus[q.Def] = prev + KillGrowth;
            }
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }
            string reward = GiveReward(player, q.Def);
            player.Message(MessageHud.MessageType.Center, "Задание выполнено: " + q.Text + "\nНаграда: " + reward);
        }

        /// <summary>
        /// Returns the reward's display text. A pending need comes first: low vigor or critical
        /// equipment, when no matching offer is already queued, turns the reward into a queued
        /// choice.
        /// </summary>
        private static string GiveReward(Player p, QuestDef def)
        {
            bool rareQuest = def.Rare;
            bool wantVigor = Vigor.IsLow && !ChoiceQueue.HasVigorOffer();
            bool wantRepair = Equipment.HasCritical(p) && !ChoiceQueue.HasRepairOffer();
            if (wantVigor || wantRepair)
            {
                return QueueRewardChoice(wantVigor);
            }
            if (rareQuest && Random.value < SpecialChance)
            {
                List<EquipDef> capes = Equipment.CapesNotOwned(p);
                List<EquipDef> trinkets = Equipment.TrinketsNotOwned(p);
                EquipDef toy = null;
                // When both capes and trinkets are missing, each is chosen with a 50% chance;
                // otherwise whichever list is non-empty is used.
                if (capes.Count > 0 && (trinkets.Count == 0 || Random.value < 0.5f))
                {
                    toy = capes[Random.Range(0, capes.Count)];
                }
                else if (trinkets.Count > 0)
                {
                    toy = trinkets[Random.Range(0, trinkets.Count)];
                }
                if (toy != null)
                {
                    Meta.GiveItem(p, toy.Prefab, 1);
                    Equipment.MarkGranted(toy.Prefab);
                    return toy.Label;
                }
            }
            List<EquipDef> missing = Equipment.NotOwned(p);
            // A rare quest that did not give a cape or trinket gives missing equipment whenever
            // any exists, skipping the weighted roll.
            if (rareQuest && missing.Count > 0)
            {
                return GiveNewEquipment(p, missing);
            }
            float weightEquip;
            float weightChoice;
            float weightFood;
            float weightMead;
            // Each weight set totals 100; the kill set is 70 + 90/7 + 60/7 + 60/7. Only weights of
            // reward types that are currently available are kept, so shares are taken among those:
            // a kill quest with no missing equipment rolls over 30, giving food 60/7 of 30.
            if (!rareQuest && def.Kind == "collect")
            {
                weightEquip = 15f;
                weightChoice = 15f;
                weightFood = 35f;
                weightMead = 35f;
            }
            else if (!rareQuest && def.Kind == "kill")
            {
                weightEquip = 70f;
                weightChoice = 90f / 7f;
                weightFood = 60f / 7f;
                weightMead = 60f / 7f;
            }
            else
            {
                weightEquip = 30f;
                weightChoice = 30f;
                weightFood = 20f;
                weightMead = 20f;
            }
            List<float> weights = new List<float>();
            List<System.Func<string>> handlers = new List<System.Func<string>>();
            if (missing.Count > 0)
            {
                weights.Add(weightEquip);
                handlers.Add(delegate { return GiveNewEquipment(p, missing); });
            }
            if (ChoiceFactory.CanOfferRewardChoice(p))
            {
                weights.Add(weightChoice);
                handlers.Add(delegate { return QueueRewardChoice(false); });
            }
            if (BiomeData.FoodFor(Meta.CurrentBiomeIndex).Length > 0)
            {
                weights.Add(weightFood);
                handlers.Add(delegate { return GiveFromList(p, BiomeData.FoodFor(Meta.CurrentBiomeIndex), BiomeData.FoodStack(Meta.CurrentBiomeIndex)); });
            }
            if (BiomeData.MeadFor(Meta.CurrentBiomeIndex).Length > 0)
            {
                weights.Add(weightMead);
                handlers.Add(delegate { return GiveFromList(p, BiomeData.MeadFor(Meta.CurrentBiomeIndex), BiomeData.MeadStackFor(Meta.CurrentBiomeIndex)); });
            }
            // With no possible reward type, a vigor choice is queued instead.
            if (handlers.Count == 0)
            {
                return QueueRewardChoice(true);
            }
            float total = 0f;
            foreach (float w in weights)
            {
                total += w;
            }
            // Walks the weights, subtracting each from the roll. For a kill quest with all four
            // types present, a roll of 75 leaves 5 after equipment and goes negative on the choice
            // weight, so the choice is given.
            float roll = Random.value * total;
            for (int i = 0; i < handlers.Count; i++)
            {
                roll -= weights[i];
                if (roll <= 0f)
                {
                    return handlers[i]();
                }
            }
            // Reached only if rounding leaves the roll above zero after every weight.
            return handlers[handlers.Count - 1]();
        }

        /// <summary>
        /// Queues the choice for later and returns the text shown as the reward.
        /// </summary>
        private static string QueueRewardChoice(bool forceVigor)
        {
            ChoiceQueue.Enqueue(ChoiceFactory.RewardChoice("Награда за задание: выберите улучшение", forceVigor));
            return "выбор улучшения";
        }

        /// <summary>
        /// Picks one missing item at random and marks it as granted; bows come with a stack of
        /// arrows.
        /// </summary>
        private static string GiveNewEquipment(Player p, List<EquipDef> missing)
        {
            EquipDef ed = missing[Random.Range(0, missing.Count)];
            Meta.GiveItem(p, ed.Prefab, 1);
            Equipment.MarkGranted(ed.Prefab);
            if (ed.Bow)
            {
                return ed.Label + " и " + GiveArrows(p);
            }
            return ed.Label;
        }

        /// <summary>
        /// Display text for known arrow prefabs; other prefabs are shown by name.
        /// </summary>
        private static readonly Dictionary<string, string> ArrowLabels = new Dictionary<string, string>
        {
            { "ArrowWood", "деревянных стрел" },
            { "ArrowFlint", "кремнёвых стрел" },
            { "ArrowBronze", "бронзовых стрел" },
            { "ArrowIron", "железных стрел" },
            { "ArrowSilver", "серебряных стрел" },
            { "ArrowFrost", "ледяных стрел" },
            { "ArrowNeedle", "игольных стрел" },
            { "ArrowCarapace", "панцирных стрел" }
        };

        /// <summary>
        /// Gives ArrowCount of a random arrow type from the current biome's list, which must be
        /// non-empty.
        /// </summary>
        private static string GiveArrows(Player p)
        {
            string[] arrows = Meta.CurrentBiome.Arrows;
            string prefab = arrows[Random.Range(0, arrows.Length)];
            Meta.GiveItem(p, prefab, ArrowCount);
            string label;
            if (!ArrowLabels.TryGetValue(prefab, out label))
            {
                label = prefab;
            }
            return ArrowCount + " " + label;
        }

        /// <summary>
        /// Gives count of one random entry; the "x count" suffix is added only when count is above
        /// 1.
        /// </summary>
        private static string GiveFromList(Player p, ItemReward[] list, int count)
        {
            ItemReward it = list[Random.Range(0, list.Length)];
            Meta.GiveItem(p, it.Prefab, count);
            if (count <= 1)
            {
                return it.Label;
            }
            return it.Label + " x" + count;
        }

        /// <summary>
        /// Counts by shared name in the player's inventory; returns 0 when the prefab has no shared
        /// name.
        /// </summary>
        private static int CountItem(Player player, string prefabName)
        {
            string shared = Equipment.SharedName(prefabName);
            if (shared == null)
            {
                return 0;
            }
            return player.GetInventory().CountItems(shared);
        }
    }
}
