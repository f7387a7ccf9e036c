using HarmonyLib;
using UnityEngine;

namespace ValheimRogue
{
    /// <summary>
    /// Shared state of the collect-quest patches: whether the local player is dropping an item
    /// right now, and what a pickup looked like before it ran.
    /// </summary>
    public static class CollectTracker
    {
        /// <summary>
        /// True only while the local player's Humanoid.DropItem runs. PlayerDropPatch sets it.
        /// </summary>
        public static bool PlayerDropping;

        /// <summary>
        /// Passed from PickupCountPatch's prefix to its postfix.
        /// </summary>
        public class PickState
        {
            public ItemDrop Drop;
            public string Name;
            public int Before;
            public bool Flagged;
        }
    }

    [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.DropItem))]
    public static class MarkDroppedPatch
    {
        private static void Postfix(ItemDrop __result)
        {
            // Drops made outside a player drop stay unmarked and still count.
            if (!CollectTracker.PlayerDropping || __result == null) return;
            var nv = __result.GetComponent<ZNetView>();
            if (nv == null) return;
            var zdo = nv.GetZDO();
            if (zdo != null) zdo.Set("rogue_dropped", true);
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.Pickup))]
    public static class PickupCountPatch
    {
        /// <summary>
        /// Stack size and flag are read before pickup, since pickup changes the ground item's
        /// stack.
        /// </summary>
        private static void Prefix(Humanoid __instance, GameObject __0, out CollectTracker.PickState __state)
        {
            __state = null;
            // Only the local player's pickups count.
            if (__instance == null || __instance != Player.m_localPlayer) return;
            if (__0 == null) return;
            var drop = __0.GetComponent<ItemDrop>();
            if (drop == null || drop.m_itemData == null) return;
            // Ignore items that originated from a player drop.
            bool flagged = false;
            var nv = drop.GetComponent<ZNetView>();
            if (nv != null && nv.GetZDO() != null)
                flagged = nv.GetZDO().GetBool("rogue_dropped", false);
            __state = new CollectTracker.PickState
            {
                Drop = drop,
                Name = drop.m_itemData.m_shared.m_name,
                Before = drop.m_itemData.m_stack,
                Flagged = flagged
            };
        }

        private static void Postfix(bool __result, CollectTracker.PickState __state)
        {
            if (__state == null || __state.Flagged) return;
            int taken;
            // True means the whole stack was taken; false may still mean part was taken, so the
            // amount left behind is subtracted, e.g. 50 before and 20 left gives 30.
            if (__result)
                taken = __state.Before;
            else
                taken = __state.Drop != null && __state.Drop.m_itemData != null ? __state.Before - __state.Drop.m_itemData.m_stack : 0;
            if (taken > 0) Quests.OnPickup(__state.Name, taken);
        }
    }
}
