/*
 * Defines choice screens and the queue that presents them one at a time. A ChoiceOption carries
 * display text, an optional Details callback evaluated for current values, and an OnPick action; a
 * ChoiceSet groups options under a title. ChoiceQueue is first-in first-out: Current is the head,
 * and Pick removes it and then runs the chosen option's action. ChoiceFactory builds the concrete
 * sets: notices, buff offers, reward offers with repair, vigor and upgrades, and the starting
 * weapon.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimRogue
{
    public class ChoiceOption
    {
        public string Name;
        public string Description;
        public Func<string> Details;   // живой блок под описанием (с текущими значениями)
        /// <summary>
        /// May be null, as in the notice set, where picking only dismisses the set.
        /// </summary>
        public Action OnPick;
        /// <summary>
        /// IsVigor and IsRepair let HasVigorOffer and HasRepairOffer find such options anywhere in
        /// the queue.
        /// </summary>
        public bool IsVigor;
        public bool IsRepair;
    }

    public class ChoiceSet
    {
        public string Title;
        public string Message;         // доп. текст выше кнопок
        public List<ChoiceOption> Options = new List<ChoiceOption>();
    }

    /// <summary>
    /// Очередь выборов по наборам (ChoiceSet).
    /// </summary>
    public static class ChoiceQueue
    {
        /// <summary>
        /// Index 0 is the set being shown; new sets are added at the end.
        /// </summary>
        public static readonly List<ChoiceSet> Pending = new List<ChoiceSet>();

        public static ChoiceSet Current
        {
            get { return Pending.Count > 0 ? Pending[0] : null; }
        }

        /// <summary>
        /// Null or empty sets are dropped, so a set added through Enqueue always has at least one
        /// option to pick.
        /// </summary>
        public static void Enqueue(ChoiceSet set)
        {
            if (set != null && set.Options.Count > 0)
                Pending.Add(set);
        }

        public static void Clear()
        {
            Pending.Clear();
        }

        /// <summary>
        /// Checks every queued set, not only Current.
        /// </summary>
        public static bool HasRepairOffer()
        {
            foreach (ChoiceSet set in Pending)
            {
                foreach (ChoiceOption o in set.Options)
                {
                    if (o.IsRepair) return true;
                }
            }
            return false;
        }

        public static bool HasVigorOffer()
        {
            foreach (ChoiceSet set in Pending)
            {
                foreach (ChoiceOption o in set.Options)
                {
                    if (o.IsVigor) return true;
                }
            }
            return false;
        }

        public static void Pick(int index)
        {
            ChoiceSet set = Current;
            // An out-of-range index leaves the set queued, so the same set can be picked again.
            if (set == null || index < 0 || index >= set.Options.Count)
                return;

            ChoiceOption opt = set.Options[index];
            // Removing before OnPick means sets enqueued by the action go behind the remaining
            // ones, and an action that throws still uses up the set.
            Pending.RemoveAt(0);
            try
            {
                if (opt.OnPick != null)
                { 
                    opt.OnPick();
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged; the stack trace is lost.
                Debug.LogWarning("ValheimRogue: ошибка при выборе: " + ex.Message);
            }
        }
    }

    public static class ChoiceFactory
    {
        public static ChoiceSet NoticeChoice(string title, string message)
        {
            return new ChoiceSet
            {
                Title = title,
                Message = message,
                Options = { new ChoiceOption { Name = "OK", Description = "" } }
            };
        }

        public static ChoiceSet BuffChoice(string title)
        {
            ChoiceSet set = new ChoiceSet { Title = title };
            // Decided once when the set is built; the flag stays fixed for this set's options even
            // if Meta changes before the pick.
            bool force = Meta.PathMagicDone && !Meta.MagicCardDone;
            List<BuffDef> selection = Buffs.RollChoices(3, force);
            foreach (BuffDef d in selection)
            {
                // Each option's delegates capture their own buff.
                BuffDef bd = d;
                set.Options.Add(new ChoiceOption
                {
                    Name = bd.Name,
                    Description = bd.Description,
                    Details = delegate { return "(сейчас: " + Buffs.Stacks(bd.Id) + " / " + bd.Max + ")"; },
                    OnPick = delegate
                    {
                        Buffs.Apply(bd.Id);
                        // In a forced set, picking any option, not only the magic one, sets
                        // MagicCardDone.
                        if (force)
                        {
                            Meta.MagicCardDone = true;
                        }
                        if (Player.m_localPlayer != null)
                        {
                            Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                                bd.Name + ": " + Buffs.Stacks(bd.Id) + " / " + bd.Max);
                        }
                    }
                });
            }
            return set;
        }

        public static bool CanOfferRewardChoice(Player p)
        {
            if (p == null)
            {
                return false;
            }
            // True when at least one item can be upgraded or something needs repair.
            return Equipment.Upgradeable(p).Count > 0 || Equipment.NeedsRepair(p);
        }

        /// <summary>
        /// Repair goes in first when needed. Vigor is either placed directly (forceVigor) or put in
        /// the draw with the upgrades, then random picks fill up to three options. For example,
        /// repair needed, forceVigor set and 4 upgrades gives repair, vigor and one upgrade; no
        /// repair, no force and no upgrades gives vigor alone.
        /// </summary>
        public static ChoiceSet RewardChoice(string title, bool forceVigor)
        {
            Player p = Player.m_localPlayer;
            var ups = new List<ChoiceOption>();
            foreach (EquipDef d in Equipment.Upgradeable(p))
            {
                ups.Add(UpgradeOption(d));
            }

            ChoiceSet set = new ChoiceSet { Title = title };
            if (Equipment.NeedsRepair(p))
            {
                set.Options.Add(RepairOption());
            }
            ChoiceOption vigor = VigorOption();
            if (forceVigor)
            {
                set.Options.Add(vigor);
            }
            else
            {
                ups.Add(vigor);
            }
            while (set.Options.Count < 3 && ups.Count > 0)
            {
                int i = UnityEngine.Random.Range(0, ups.Count);
                set.Options.Add(ups[i]);
                ups.RemoveAt(i);
            }

            // Shuffles so that repair and forced vigor do not always appear first.
            for (int i = set.Options.Count - 1; i > 0; i--)
            {
                int j = UnityEngine.Random.Range(0, i + 1);
                ChoiceOption t = set.Options[i];
                set.Options[i] = set.Options[j];
                set.Options[j] = t;
            }
            return set;
        }

        /// <summary>
        /// Details and OnPick look up Player.m_localPlayer when they run, not when the option is
        /// built.
        /// </summary>
        private static ChoiceOption UpgradeOption(EquipDef d)
        {
            return new ChoiceOption
            {
                Name = "Улучшение: " + d.Label,
                Description = "+1 уровень экипировки",
                Details = delegate { return Equipment.UpgradeInfo(Player.m_localPlayer, d.Prefab); },
                OnPick = delegate { Equipment.Upgrade(Player.m_localPlayer, d); }
            };
        }

        private static ChoiceOption RepairOption()
        {
            return new ChoiceOption
            {
                Name = "Починка",
                IsRepair = true,
                Description = "Полностью чинит всю экипировку",
                Details = delegate { return "(повреждено предметов: " + Equipment.DamagedCount(Player.m_localPlayer) + ")"; },
                OnPick = delegate { Equipment.RepairAll(Player.m_localPlayer); }
            };
        }

        private static ChoiceOption VigorOption()
        {
            return new ChoiceOption
            {
                Name = "Бодрость",
                Description = "+" + Vigor.Minutes + " мин. бодрости",
                IsVigor = true,
                Details = delegate { return "(осталось: " + Vigor.Format() + ")"; },
                OnPick = delegate { Vigor.Extend(Vigor.ExtendSeconds); }
            };
        }

        /// <summary>
        /// Weapons that Equipment.Find does not know are skipped, so the set can have fewer than
        /// three options. An empty set would be dropped by Enqueue.
        /// </summary>
        public static ChoiceSet StartWeaponChoice()
        {
            ChoiceSet set = new ChoiceSet { Title = "Выберите стартовое оружие" };
            string[] items = { "SpearFlint", "KnifeFlint", "Club" };
            foreach (string prefab in items)
            {
                EquipDef d = Equipment.Find(prefab);
                if (d != null)
                {
                    set.Options.Add(new ChoiceOption
                    {
                        Name = d.Label,
                        Description = d.Description + "\n+" + Vigor.Minutes + " мин. бодрости",
                        OnPick = delegate
                        {
                            Player p = Player.m_localPlayer;
                            // Pick has already removed the set, so without a local player this
                            // choice is lost and gives nothing.
                            if (p == null)
                            {
                                return;
                            }
                            Meta.GiveItem(p, d.Prefab, 1);
                            Vigor.Extend(Vigor.ExtendSeconds);
                        }
                    });
                }
            }
            return set;
        }
    }
}
