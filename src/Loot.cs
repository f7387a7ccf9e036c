/*
 * Plain data for boss rewards: a chest prefab and the item stacks it holds.
 */
using HarmonyLib;
using UnityEngine;

namespace ValheimRogue
{
    public class LootItem
    {
        public string Prefab;
        public int Count;
    }

    public class BossLoot
    {
        public string ChestPrefab; // префаб сундука
        public LootItem[] Items;   // предметы в сундуке
    }
}
