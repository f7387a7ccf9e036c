/*
 * BepInEx entry point and run progression. Awake loads Meta, then applies every class in the
 * assembly that has a HarmonyPatch attribute. Classes are patched one at a time, so a failure is
 * logged and the rest still apply. It then adds RogueUI. Level and Xp are the static run state;
 * the death postfix feeds AddXp, and ResetRun restores the run's start.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace ValheimRogue
{
    [BepInPlugin(GUID, NAME, VERSION)]
    public class RoguePlugin : BaseUnityPlugin
    {
        public const string GUID = "com.brarino.bridaro";
        public const string NAME = "Bridaro";
        public const string VERSION = "0.4.64";
        public const float XpRadius = 30f;

        public static int Level = 1;
        public static int Xp = 0;
        /// <summary>
        /// XP needed for the next level: 8 at level 1, 11 at level 2, 14 at level 3.
        /// </summary>
        public static int XpForNextLevel => 5 + Level * 3;

        private Harmony _harmony;

        void Awake()
        {
            Meta.Load();
            _harmony = new Harmony(GUID);
            foreach (Type t in typeof(RoguePlugin).Assembly.GetTypes())
            {
                // Types without HarmonyPatch are skipped.
                if (t.GetCustomAttributes(typeof(HarmonyPatch), true).Length == 0)
                {
                    continue;
                }
                try { _harmony.CreateClassProcessor(t).Patch(); }
                catch (Exception e) { Logger.LogError("Патч " + t.Name + " не применён: " + e.Message); }
            }
            gameObject.AddComponent<RogueUI>();
            Logger.LogInfo(NAME + " BETA " + VERSION + " загружен");
        }

        void OnDestroy()
        {
            if (_harmony != null)
            {
                // Removes every patch applied under this plugin's Harmony ID.
                _harmony.UnpatchSelf();
            }
        }

        public static void AddXp(int amount)
        {
            Xp += amount;
            // Loops so that one large gain can give several levels, checking against the raised
            // threshold each time. Example: at level 1 with Xp 0, adding 20 gives: 20 ≥ 8, so Xp
            // is 12 at level 2; 12 ≥ 11, so Xp is 1 at level 3; 1 < 14 stops. Two buff choices are
            // queued.
            while (Xp >= XpForNextLevel)
            {
                Xp -= XpForNextLevel;
                Level++;
                ChoiceQueue.Enqueue(ChoiceFactory.BuffChoice("Уровень " + Level + ": выберите усиление"));
                if (Player.m_localPlayer != null)
                {
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Новый уровень: " + Level + "!");
                }
            }
        }

        public static void ResetRun()
        {
            Level = 1;
            Xp = 0;
            Meta.CurrentBiomeIndex = 0;
            Meta.Finished = false;
            Meta.PathMagicDone = false; Meta.MagicCardDone = false; ChoiceQueue.Clear();
            Vigor.Reset();
            Buffs.Reset();
            Quests.Reset();
        }
    }

    [HarmonyPatch(typeof(Character), "OnDeath")]
    public static class CharacterDeathPatch
    {
        /// <summary>
        /// Looked up once. It may be null, which KilledByPlayer treats as a player kill.
        /// </summary>
        static readonly FieldInfo LastHitField = AccessTools.Field(typeof(Character), "m_lastHit");

        // Убит ли зверь игроком или приручённым: если атакующего нет, то нет
        static bool KilledByPlayer(Character victim, Player player)
        {
            try
            {
                // A missing field or any exception counts as a player kill; a missing hit or
                // attacker does not. A tamed attacker counts as well as the local player.
                if (LastHitField == null)
                {
                    return true;
                }
                HitData hit = LastHitField.GetValue(victim) as HitData;
                if (hit == null)
                {
                    return false;
                }
                Character attacker = hit.GetAttacker();
                if (attacker == null)
                {
                    return false;
                }
                return attacker == player || attacker.IsTamed();
            }
            catch
            {
                return true;
            }
        }

        static void Postfix(Character __instance)
        {
            // Tamed victims are ignored entirely.
            if (__instance == null || __instance.IsTamed() || Player.m_localPlayer == null)
            {
                return;
            }
            var player = Player.m_localPlayer;
            if (__instance == player)
            {
                RunSave.OnDeath();
                return;
            }
            if (__instance.IsPlayer())
            {
                return;
            }
            // Meta and Quests.OnAnyKill run for every non-player death, whoever the killer. XP,
            // OnKill and the vampire heal need a kill by the player or a tamed creature.
            Meta.OnMonsterKilled(Utils.GetPrefabName(__instance.gameObject), __instance.transform.position, player);
            Quests.OnAnyKill(Utils.GetPrefabName(__instance.gameObject));
            if (!KilledByPlayer(__instance, player))
            {
                return;
            }
            string prefab = Utils.GetPrefabName(__instance.gameObject);
            int mobLevel = 1;
            try
            {
                mobLevel = Mathf.Clamp(__instance.GetLevel(), 1, 3);
            }
            catch
            {
                mobLevel = 1;
            }
            int biomeBonus = BiomeData.XpBonus(BiomeData.CreatureBiome(prefab, Meta.CurrentBiomeIndex));
            // Rare mobs give level×5 plus twice the biome bonus; others give level plus bonus.
            // Example: level 2 with bonus 1 gives 12 if rare, 3 otherwise.
            RoguePlugin.AddXp(BiomeData.IsRareMob(prefab) ? mobLevel * 5 + biomeBonus * 2 : mobLevel + biomeBonus);
            Quests.OnKill(prefab);
            int vampire = Buffs.Stacks("vampire");
            if (vampire > 0)
            {
                // Heals 2 per vampire stack.
                player.Heal(2f * vampire, true);
            }
        }
    }
}
