/*
 * Once per second of game time, checks the local player's inventory. When it holds at least nine
 * key fragments and no key, removes nine fragments, gives one key, shows a centre message and
 * saves the run. If the item definitions are not found or an exception occurs, it logs one warning
 * and then stays quiet.
 */
using HarmonyLib;
using UnityEngine;

namespace ValheimRogue
{
    // Девять фрагментов ключа в инвентаре автоматически собираются в разрушитель печатей.
    public static class SealBreaker
    {
        public const string FragmentPrefab="DvergrKeyFragment";
        public const string KeyPrefab="DvergrKey";
        public const int Needed=9;
        /// <summary>
        /// Game-time moment of the next check. Tick returns early until it is reached.
        /// </summary>
        private static float _next;
        /// <summary>
        /// Shared by both warnings, so only one warning of either kind is ever logged.
        /// </summary>
        private static bool _warned;

        public static void Tick(Player lp) { if (lp == null || Time.time < _next) return; _next = Time.time+1f;
            try
            {
                if (ObjectDB.instance == null) return;                  // в меню
                var inv = lp.GetInventory(); if (inv == null) return;
                // Items are counted and removed by their shared name, not by prefab name.
                var fragName = Equipment.SharedName(FragmentPrefab);
                var keyName = Equipment.SharedName(KeyPrefab);
                if (fragName==null || keyName==null)
                {
                    if (!_warned) { _warned = true; Debug.LogWarning("ValheimRogue: разрушитель печатей, предметы не найдены: " + FragmentPrefab + " / " + KeyPrefab); }
                    return;
                }
                if (inv.CountItems(fragName) < Needed) return;         // требуются все девять
                // While a key is held, fragments are left alone even past nine, so a second key is
                // never made.
                if (inv.CountItems(keyName) > 0) return;               // ключ уже есть — молча
                inv.RemoveItem(fragName, Needed);
                Meta.GiveItem(lp, KeyPrefab, 1);
                lp.Message(MessageHud.MessageType.Center, "Фрагменты собраны в разрушитель печатей", 0, null);
                // Saves the run right after assembly instead of waiting for the next autosave.
                RunSave.Save();
            } catch (System.Exception ex) { if (!_warned) { _warned = true; Debug.LogWarning("ValheimRogue: разрушитель печатей: " + ex.Message); } }
        }
    }
}
