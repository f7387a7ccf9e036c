/*
 * Keeps the current run in one JSON file per player ID and world name in the BepInEx config
 * folder, written and read with JsonUtility. Begin builds the key, arms the autosave and, if a
 * readable file of a known format exists, pushes its values back into RoguePlugin, Meta, Buffs,
 * Quests, Vigor and ChoiceQueue. While Active, Tick calls Save every three seconds of unscaled
 * time. SaveOnExit writes once more and then turns saving off. OnDeath turns saving off and
 * deletes the file, so the next Begin starts a fresh run.
 */
using BepInEx;
using UnityEngine;

namespace ValheimRogue
{
    /// <summary>
    /// Сохранение забега при выходе и возобновление с той же точки. ПО ОДНОМУ ФАЙЛУ НА ПЕРСОНАЖА И МИРОВОЙ СЕЙВ.
    /// Сохранение удаляется только при гибели, остальное восстановится при повторном входе. Здесь лишь уровень, опыт, баффы,
    /// фляжки, квесты, карточки, путь магии и биом.
    /// Через файл (JsonUtility), а не через настройки: разом пишется один объект.
    /// </summary>
    public static class RunSave
    {
        /// <summary>
        /// Gates Tick, Save and SaveOnExit. Begin sets it; OnDeath and SaveOnExit clear it.
        /// </summary>
        public static bool Active;
        /// <summary>
        /// File key from MakeKey. It stays null until the first Begin, so Save and OnDeath do
        /// nothing before that.
        /// </summary>
        private static string _key;
        /// <summary>
        /// Uses unscaled time, so pausing or slowing the game does not hold back autosaves.
        /// </summary>
        private static float _nextSave;
        /// <summary>
        /// Added to a saved choice title when one of its options is a vigor option, and stripped
        /// again in Restore.
        /// </summary>
        private const string VigorTag = "#v";
        private const int FormatVersion = 1;
        /// <summary>
        /// Quest count at the last logged save. The value -1 makes the first Save after Begin
        /// always log.
        /// </summary>
        private static int _lastLoggedQuests = -1; 

        private static string Dir => Paths.ConfigPath;
        /// <summary>
        /// For key 42_Meadows the file is ValheimRogue_run_42_Meadows.json.
        /// </summary>
        private static string FileFor(string key) => System.IO.Path.Combine(Dir,"ValheimRogue_run_" + key + ".json");

        private static string MakeKey()    // персонаж — по идентификатору профиля, мир — по имени
        {
            long pid = 0L; string world = "world";
            // Each lookup is guarded, so without a profile or network instance the key falls back
            // to ID 0 or the world name world.
            try { pid = Game.instance.GetPlayerProfile().GetPlayerID(); } catch { }
            try { world = ZNet.instance.GetWorldName(); } catch { }
            // Characters not allowed in file names become underscores, so the world name can be
            // part of a path.
            foreach (var c in System.IO.Path.GetInvalidFileNameChars()) world = world.Replace(c,'_');
            return pid + "_" + world;
        }

        public static bool Begin()
        {
            _key = MakeKey(); Active = true; _lastLoggedQuests = -1;
            // The first autosave comes three seconds later, even when no save file is found.
            _nextSave = Time.unscaledTime + 3f;
            try
            {
                string path = FileFor(_key);
                // A missing file means a new run, but Active stays true, so that run autosaves
                // from now on.
                if (!System.IO.File.Exists(path)) { Debug.Log("ValheimRogue: сохранения забега нет (" + System.IO.Path.GetFileName(path) + "), начинается новый забег"); return false; }
                string json = System.IO.File.ReadAllText(path);
                RunData d = JsonUtility.FromJson<RunData>(json);
                // A null result is handled like a missing file: a new run begins and saving stays
                // active.
                if (d == null)
                {
                    Debug.LogWarning("ValheimRogue: файл сохранения пуст или повреждён: " + System.IO.Path.GetFileName(path));
                    return false; 
                }
                // A newer-format file is left unread and not deleted, so the next Save overwrites
                // it with the current format.
                if (d.SaveVersion > FormatVersion) { Debug.LogWarning("ValheimRogue: сохранение создано более новой версией мода, начинается новый забег"); return false; }
                Restore(d);
                Debug.Log("ValheimRogue: забег загружен (" + System.IO.Path.GetFileName(path) + "): биом " + Meta.CurrentBiomeIndex + ", уровень " + RoguePlugin.Level + ", заданий в файле " + d.QuestLines.Count
                    + ", восстановлено " + Quests.Active.Count);
                return true;
            }
            catch (System.Exception ex) { Debug.LogWarning("ValheimRogue: не удалось загрузить забег: " + ex.Message); return false; }
        }

        public static void OnDeath()    // гибель — файл удаляется, следующий вход начинает новый забег
        {
            Active = false;
            try 
            { 
                if (_key != null && System.IO.File.Exists(FileFor(_key))) 
                    System.IO.File.Delete(FileFor(_key));
            }
            catch (System.Exception ex) { Debug.LogWarning("ValheimRogue: не удалось удалить сохранение: " + ex.Message); }
        }

        /// <summary>
        /// Reschedules before saving, so saves happen at most once every three seconds even if one
        /// fails.
        /// </summary>
        public static void Tick() { if (Active && Time.unscaledTime >= _nextSave) { _nextSave = Time.unscaledTime + 3f; Save(); } }

        public static void SaveOnExit()
        {
            if (!Active || _key == null) return;
            Save();
            Debug.Log("ValheimRogue: забег сохранён при выходе: биом " + Meta.CurrentBiomeIndex + ", уровень " + RoguePlugin.Level + ", заданий " + Quests.Active.Count);
            // Cleared after the last write, so later Tick or Save calls cannot overwrite the state
            // saved at exit.
            Active = false;
        }

        public static void Save()
        {
            if (!Active || _key == null) return;
            try
            {
                var d = Capture();
                System.IO.File.WriteAllText(FileFor(_key), JsonUtility.ToJson(d,true));
                // Logs only when the quest count changed, so the three-second autosaves do not
                // flood the log.
                if (d.QuestLines.Count != _lastLoggedQuests) { _lastLoggedQuests = d.QuestLines.Count; Debug.Log("ValheimRogue: сохранено: заданий " + d.QuestLines.Count + ", биом " + d.Biome + ", уровень " + d.Level + ", файл " + System.IO.Path.GetFileName(FileFor(_key))); }
            }
            catch (System.Exception ex) { Debug.LogWarning("ValheimRogue: не удалось сохранить забег: " + ex.Message); }
        }

        private static RunData Capture()
        {
            var d = new RunData{Level=RoguePlugin.Level,Xp=RoguePlugin.Xp,SaveVersion=FormatVersion,Finished=Meta.Finished,PathMagicDone=Meta.PathMagicDone,MagicCardDone=Meta.MagicCardDone,Biome=Meta.CurrentBiomeIndex,VigorRemaining=Vigor.Remaining};
            // Buffs are stored as two parallel lists of IDs and stack counts in the same order,
            // because JsonUtility cannot serialize dictionaries.
            foreach (var kv in Buffs.Active) { d.BuffIds.Add(kv.Key); d.BuffCounts.Add(kv.Value); }
            Quests.Export(d);
            foreach (var c in ChoiceQueue.Pending)
                if (c.Message == null)      // карточки с сообщением не сохраняются
                {
                    // Only the title is kept, plus the vigor tag if any option is vigor. A reward
                    // card with a vigor option is saved as its title followed by #v.
                    string tag = c.Title; foreach (var o in c.Options) if (o.IsVigor) { tag += VigorTag; break; }
                    d.PendingChoices.Add(tag);
                }
            return d;
        }

        private static void Restore(RunData d)
        {
            // Level is at least 1 and experience at least 0, whatever the file holds.
            RoguePlugin.Level = Mathf.Max(1, d.Level); RoguePlugin.Xp = Mathf.Max(0,d.Xp);
            // An out-of-range index is clamped. For example, 9 with MaxBiome 5 becomes 5.
            Meta.CurrentBiomeIndex = Mathf.Clamp(d.Biome, 0, Meta.MaxBiome);     // биом восстанавливается из сохранения
            Meta.Finished = d.Finished; Meta.PathMagicDone = d.PathMagicDone; Meta.MagicCardDone = d.MagicCardDone;
            // Pairs entries only up to the shorter list. Known buffs are capped at their Max, so 7
            // stacks with Max 5 restore as 5. Unknown IDs are kept uncapped.
            Buffs.Active.Clear(); for (int i=0;i<d.BuffIds.Count&&i<d.BuffCounts.Count;i++) { var def=Buffs.Find(d.BuffIds[i]); int n=d.BuffCounts[i]; if (def!=null && n>def.Max) n=def.Max; Buffs.Active[d.BuffIds[i]]=n; }
            Quests.Import(d); Vigor.Restore(d.VigorRemaining);                                              
            // Cards are rebuilt from their titles. The Уровень prefix gives a buff choice, and
            // Награда gives a reward with the vigor tag stripped and passed as a flag. Any other
            // title becomes a starting weapon choice.
            foreach (var tag in d.PendingChoices)
            {
                if (tag.StartsWith("Уровень")) ChoiceQueue.Enqueue(ChoiceFactory.BuffChoice(tag));
                else if (tag.StartsWith("Награда")) { bool v = tag.EndsWith(VigorTag); ChoiceQueue.Enqueue(ChoiceFactory.RewardChoice(v ? tag.Substring(0,tag.Length-VigorTag.Length) : tag, v)); }
                else ChoiceQueue.Enqueue(ChoiceFactory.StartWeaponChoice());
            }
        }
    }
}
