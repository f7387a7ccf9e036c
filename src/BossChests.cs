/*
 * Keeps a table from boss prefab name to a chest prefab and its reward items, and places that
 * chest where a boss dies. Spawn turns a boss name into a chest set on the ground near the death
 * spot, facing the player, and adds it to the shared _pending list. Tick must be called
 * repeatedly, such as once per frame, to fill each pending chest once its Container has an
 * inventory. If the chest prefab cannot be found, or the chest never gets a usable inventory, the
 * items go to a player through GiveDirectly instead.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ValheimRogue
{
    /// <summary>
    /// После победы над мировым боссом на его месте появляется сундук с наградой.
    /// </summary>
    public static class BossChests
    {
        // префаб босса -> что класть в сундук
        public static readonly Dictionary<string, BossLoot> Loot = new Dictionary<string, BossLoot>
        {
            {
                "Eikthyr",
                new BossLoot
                {
                    ChestPrefab = "piece_chest",
                    Items = new[]
                    {
                        new LootItem { Prefab = "BronzeNails", Count = 80 },
                        new LootItem { Prefab = "DeerHide", Count = 10 },
                        new LootItem { Prefab = "FineWood", Count = 30 },
                        new LootItem { Prefab = "Resin", Count = 20 },
                        new LootItem { Prefab = "PickaxeBronze", Count = 1 },
                        new LootItem { Prefab = "AxeBronze", Count = 1 },
                        new LootItem { Prefab = "DeerStew", Count = 3 },
                        new LootItem { Prefab = "MinceMeatSauce", Count = 3 },
                        new LootItem { Prefab = "CarrotSoup", Count = 3 },
                    }
                }
            },
            {
                "gd_king",
                new BossLoot
                {
                    ChestPrefab = "piece_chest",
                    Items = new[]
                    {
                        new LootItem { Prefab = "MeadPoisonResist", Count = 1 },
                        new LootItem { Prefab = "Sausages", Count = 3 },
                        new LootItem { Prefab = "BlackSoup", Count = 3 },
                        new LootItem { Prefab = "TurnipStew", Count = 3 },
                    }
                }
            },
            {
                "Bonemass",
                new BossLoot
                {
                    ChestPrefab = "piece_chest",
                    Items = new[]
                    {
                        new LootItem { Prefab = "IronNails", Count = 100 },
                        new LootItem { Prefab = "DeerHide", Count = 10 },
                        new LootItem { Prefab = "FineWood", Count = 40 },
                        new LootItem { Prefab = "ElderBark", Count = 40 },
                        new LootItem { Prefab = "AxeIron", Count = 1 },
                        new LootItem { Prefab = "PickaxeIron", Count = 1 },
                        new LootItem { Prefab = "MeadFrostResist", Count = 3 },
                        new LootItem { Prefab = "WolfMeatSkewer", Count = 3 },
                        new LootItem { Prefab = "Eyescream", Count = 3 },
                        new LootItem { Prefab = "WolfJerky", Count = 3 },
                    }
                }
            },
            {
                "Dragon",
                new BossLoot
                {
                    ChestPrefab = "piece_chest",
                    Items = new[]
                    {
                        new LootItem { Prefab = "BarleyWine", Count = 3 },
                        new LootItem { Prefab = "FishWraps", Count = 3 },
                        new LootItem { Prefab = "LoxPie", Count = 3 },
                        new LootItem { Prefab = "BloodPudding", Count = 3 },
                    }
                }
            },
            {
                "GoblinKing",
                new BossLoot
                {
                    ChestPrefab = "piece_chest",
                    Items = new[]
                    {
                        new LootItem { Prefab = "Demister", Count = 1 },
                        new LootItem { Prefab = "PickaxeBlackMetal", Count = 1 },
                        new LootItem { Prefab = "AxeBlackMetal", Count = 1 },
                        new LootItem { Prefab = "MeatPlatter", Count = 3 },
                        new LootItem { Prefab = "MisthareSupreme", Count = 3 },
                        new LootItem { Prefab = "Salad", Count = 3 },
                    }
                }
            },
            {
                "SeekerQueen",
                new BossLoot
                {
                    ChestPrefab = "piece_chest",
                    Items = new[]
                    {
                        new LootItem { Prefab = "IronNails", Count = 100 },
                        new LootItem { Prefab = "CeramicPlate", Count = 30 },
                        new LootItem { Prefab = "FineWood", Count = 50 },
                        new LootItem { Prefab = "YggdrasilWood", Count = 25 },
                        new LootItem { Prefab = "BarleyWine", Count = 3 },
                        new LootItem { Prefab = "MeatPlatter", Count = 3 },
                        new LootItem { Prefab = "MisthareSupreme", Count = 3 },
                        new LootItem { Prefab = "Salad", Count = 3 },
                    }
                }
            },
        };

        /// <summary>
        /// A spawned chest still waiting for its items. FillFrame is the first frame Tick may try
        /// to fill it, and Tries counts the Tick calls after that frame in which its inventory was
        /// still not usable.
        /// </summary>
        private class PendingChest
        {
            public GameObject Chest;
            public BossLoot Loot;
            public int FillFrame;
            public int Tries;
        }

        /// <summary>
        /// Only Spawn adds entries and only Tick removes them; each entry leaves either filled,
        /// destroyed, or paid out through GiveDirectly.
        /// </summary>
        private static readonly List<PendingChest> _pending = new List<PendingChest>();

        public static void Spawn(string bossPrefab, Vector3 position, Player player)
        {
            // A boss name missing from Loot returns silently: no chest, no message, no items.
            if (!Loot.TryGetValue(bossPrefab, out var loot))
            {
                return;
            }

            // A missing ZNetScene is handled the same way as a missing prefab, so the reward still
            // reaches the player.
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(loot.ChestPrefab) : null;
            if (prefab == null)
            {
                Debug.LogWarning("ValheimRogue: сундук не найден: " + loot.ChestPrefab + ", награда выдана игроку");
                // If player is null here, GiveDirectly returns at once and this reward is not
                // handed out.
                GiveDirectly(player, loot);
                return;
            }

            Vector3 spot = GroundPoint(position);
            // лицевой стороной к игроку
            Quaternion rot = Quaternion.identity;
            // Without a player the chest keeps the identity rotation.
            if (player != null)
            {
                Vector3 to = player.transform.position - spot;
                // Zeroing the height keeps the chest upright, so it only turns around the vertical
                // axis.
                to.y = 0f;
                // 0.01 squared is a horizontal distance of 0.1 units; anything closer is too short
                // a vector to normalize into a direction, so the chest keeps the identity
                // rotation.
                if (to.sqrMagnitude > 0.01f)
                {
                    rot = Quaternion.LookRotation(to.normalized);
                }
            }

            GameObject chest = Object.Instantiate(prefab, spot, rot);
            // Filling waits two frames: a chest spawned on frame 1000 is filled by the first Tick
            // on frame 1002 or later.
            _pending.Add(new PendingChest { Chest = chest, Loot = loot, FillFrame = Time.frameCount + 2 });

            if (player != null)
            {
                player.Message(MessageHud.MessageType.TopLeft, "На месте гибели босса появился сундук с наградой");
            }
        }

        /// <summary>Дозаполняет сундуки с задержкой (ZNetView успевает проинициализироваться).</summary>
        public static void Tick()
        {
            // Walks backwards so RemoveAt(i) never shifts an entry that has not been visited yet.
            for (int i = _pending.Count - 1; i >= 0; i--)
            {
                PendingChest p = _pending[i];
                // Unity's == null is also true for a destroyed object, so a chest removed before
                // it was filled is dropped from the list and its items are not handed out.
                if (p.Chest == null)
                {
                    _pending.RemoveAt(i);
                    continue;
                }

                // Tries is not counted while waiting for FillFrame.
                if (Time.frameCount < p.FillFrame)
                {
                    continue;
                }

                Container container = p.Chest.GetComponent<Container>();
                if (container != null && container.GetInventory() != null)
                {
                    // The entry is removed after one Fill even if some items did not fit; Fill
                    // only logs those items.
                    Fill(container.GetInventory(), p.Loot);
                    _pending.RemoveAt(i);
                    continue;
                }

                p.Tries++;
                // Gives up on the 121st Tick after FillFrame that found no inventory; at one Tick
                // per frame that is about two seconds at 60 frames per second.
                if (p.Tries > 120)
                {
                    Debug.LogWarning("ValheimRogue: сундук не заработал, награда выдана игроку");
                    // Pays the local player, who may not be the player passed to Spawn; if there
                    // is no local player, nothing is given.
                    GiveDirectly(Player.m_localPlayer, p.Loot);
                    // Any exception from Destroy is swallowed so the entry is still removed below
                    // and the items are not handed out a second time on later ticks.
                    try
                    {
                        if (ZNetScene.instance != null)
                        {
                            ZNetScene.instance.Destroy(p.Chest);
                        }
                    }
                    catch
                    {
                    }
                    _pending.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Adds items in table order. An entry that MakeItem cannot build is skipped, and an item
        /// that AddItem rejects is only logged and not placed anywhere else.
        /// </summary>
        private static void Fill(Inventory inv, BossLoot loot)
        {
            foreach (LootItem li in loot.Items)
            {
                ItemDrop.ItemData item = MakeItem(li.Prefab, li.Count);
                if (item != null && !inv.AddItem(item))
                {
                    Debug.LogWarning("ValheimRogue: в сундуке не хватило места для " + li.Prefab);
                }
            }
        }

        /// <summary>
        /// Builds one stack of a single item from ObjectDB. It returns null when ObjectDB is not
        /// loaded, the name is unknown, or the prefab has no ItemDrop.
        /// </summary>
        private static ItemDrop.ItemData MakeItem(string prefabName, int count)
        {
            if (ObjectDB.instance == null)
            {
                return null;
            }

            GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName);
            if (prefab == null)
            {
                Debug.LogWarning("ValheimRogue: предмет не найден: " + prefabName);
                return null;
            }
            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            if (drop == null)
            {
                return null;
            }

            // Works on a clone, so the values set below do not change the prefab's own item data.
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            // Clamps the count to the range 1 to the item's max stack. With a max stack of 50, an
            // entry with Count 80 becomes one stack of 50 and the other 30 are never created;
            // Count 0 becomes 1.
            item.m_stack = Mathf.Max(1, Mathf.Min(count, item.m_shared.m_maxStackSize));
            item.m_quality = 1;
            if (item.m_shared.m_useDurability)
            {
                // Items that use durability start at full durability for quality 1.
                item.m_durability = item.GetMaxDurability();
            }

            return item;
        }

        /// <summary>
        /// Unlike Fill, passes each entry's full Count to Meta.GiveItem with no stack clamping
        /// here.
        /// </summary>
        private static void GiveDirectly(Player player, BossLoot loot)
        {
            if (player == null)
            {
                return;
            }
            foreach (LootItem li in loot.Items)
            {
                Meta.GiveItem(player, li.Prefab, li.Count);
            }
        }

        /// <summary>
        /// Casts a ray from 5 units above pos straight down for 60 units, against the Default,
        /// static_solid and terrain layers only. This finds ground between 5 units above and 55
        /// units below the death point. The chest is raised 0.1 units off the hit point; if nothing
        /// is hit, pos is returned unchanged.
        /// </summary>
        private static Vector3 GroundPoint(Vector3 pos)
        {
            int mask = LayerMask.GetMask("Default", "static_solid", "terrain");
            if (Physics.Raycast(pos + Vector3.up * 5f, Vector3.down, out RaycastHit hit, 60f, mask))
            {
                return hit.point + Vector3.up * 0.1f;
            }
            return pos;
        }
    }
}
