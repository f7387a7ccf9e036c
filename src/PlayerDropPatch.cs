/*
 * Sets CollectTracker.PlayerDropping to true before Humanoid.DropItem runs for the local player,
 * and back to false afterwards for any humanoid.
 */
using HarmonyLib;

namespace ValheimRogue
{
    // бросок из инвентаря
    [HarmonyPatch(typeof(Humanoid), "DropItem")]
    public static class PlayerDropPatch
    {
        private static void Prefix(Humanoid __instance)
        {
            CollectTracker.PlayerDropping = __instance != null && __instance == Player.m_localPlayer;
        }

        private static void Postfix()
        {
            CollectTracker.PlayerDropping = false;
        }
    }
}
