// Stand-in for the game's world: items, inventories and containers, the prefab databases, network
// views with their key-value store, the server, weather, terrain, ships, localization, the game
// windows and the small helpers the plugin calls. Each holds what the host sets and does the plain
// job its callers expect.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        public enum ItemType { Misc, Weapon, Shield, Armor, Consumable, Ammo }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType;
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public float m_blockPower;
            public float m_blockPowerPerLevel;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public float m_durability = 100f;
        public GameObject m_dropPrefab;

        public ItemData Clone() { return (ItemData)MemberwiseClone(); }
        public float GetMaxDurability() { return m_shared.m_maxDurability + Mathf.Max(0, m_quality - 1) * m_shared.m_durabilityPerLevel; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetBlockPower(float skillFactor) { return m_shared.m_blockPower + Mathf.Max(0, m_quality - 1) * m_shared.m_blockPowerPerLevel; }
    }

    /// <summary>A ground copy of the item's prefab holding the amount dropped.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        ItemDrop drop = UnityEngine.Object.Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        return drop;
    }
}

/// <summary>A grid of m_slots places; equal items of the same quality stack up to their maximum.</summary>
public class Inventory
{
    public int m_slots = 32;
    public Action m_onChanged;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems() { return m_inventory; }
    public bool ContainsItem(ItemDrop.ItemData item) { return m_inventory.Contains(item); }
    public void Changed() { if (m_onChanged != null) m_onChanged(); }

    public int CountItems(string name)
    {
        int n = 0;
        foreach (ItemDrop.ItemData it in m_inventory)
            if (it.m_shared.m_name == name) n += it.m_stack;
        return n;
    }

    private static bool Stacks(ItemDrop.ItemData a, ItemDrop.ItemData b)
    {
        return a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality;
    }

    private int Room(ItemDrop.ItemData item)
    {
        int max = Math.Max(1, item.m_shared.m_maxStackSize);
        int room = (m_slots - m_inventory.Count) * max;
        foreach (ItemDrop.ItemData it in m_inventory)
            if (Stacks(it, item)) room += Math.Max(0, max - it.m_stack);
        return room;
    }

    /// <summary>Adds the whole stack, or nothing when it doesn't fit.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (Room(item) < item.m_stack) return false;
        AddPart(item, item.m_stack);
        return true;
    }

    /// <summary>Adds as much of the amount as fits and returns how much that was.</summary>
    public int AddPart(ItemDrop.ItemData item, int amount)
    {
        int max = Math.Max(1, item.m_shared.m_maxStackSize);
        int added = Math.Min(amount, Room(item));
        int left = added;
        foreach (ItemDrop.ItemData it in m_inventory)
        {
            if (left == 0 || !Stacks(it, item) || it.m_stack >= max) continue;
            int n = Math.Min(left, max - it.m_stack);
            it.m_stack += n;
            left -= n;
        }
        while (left > 0)
        {
            ItemDrop.ItemData slot = left == item.m_stack && left <= max && !m_inventory.Contains(item) ? item : item.Clone();
            slot.m_stack = Math.Min(left, max);
            m_inventory.Add(slot);
            left -= slot.m_stack;
        }
        Changed();
        return added;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item) || item.m_stack < amount) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    public void RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData it in m_inventory.ToArray())
        {
            if (amount <= 0 || it.m_shared.m_name != name) continue;
            int n = Math.Min(amount, it.m_stack);
            amount -= n;
            RemoveItem(it, n);
        }
    }
}

public class Container : MonoBehaviour
{
    private Inventory m_inventory;
    private void Awake() { m_inventory = new Inventory(); }
    public Inventory GetInventory() { return m_inventory; }
}

public class ItemStand : MonoBehaviour { }

public class RandomFlyingBird : MonoBehaviour
{
    public GameObject m_flyingObject;
    public GameObject m_landedObject;
}

/// <summary>The item prefabs and status effects of the game.</summary>
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public readonly List<GameObject> m_items = new List<GameObject>();
    public readonly List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    private void Awake() { instance = this; }

    public GameObject GetItemPrefab(string name)
    {
        foreach (GameObject go in m_items)
            if (go != null && go.name == name) return go;
        return null;
    }

    /// <summary>Registers a new item prefab (an ItemDrop with a network view) and returns it.</summary>
    public GameObject AddItem(string prefabName, string sharedName, int maxStack = 1, int maxQuality = 1, bool durability = false)
    {
        var go = new GameObject(prefabName) { Asset = true };
        go.AddComponent<ZNetView>();
        ItemDrop.ItemData data = go.AddComponent<ItemDrop>().m_itemData;
        data.m_shared = new ItemDrop.ItemData.SharedData { m_name = sharedName, m_maxStackSize = maxStack, m_maxQuality = maxQuality, m_useDurability = durability };
        data.m_dropPrefab = go;
        m_items.Add(go);
        if (ZNetScene.instance != null) ZNetScene.instance.AddPrefab(go);
        return go;
    }
}

/// <summary>The prefabs that the network can spawn.</summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public readonly List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake() { instance = this; }

    /// <summary>Registers a prefab; it leaves the scene and stays as a template.</summary>
    public void AddPrefab(GameObject prefab)
    {
        prefab.Asset = true;
        m_prefabs.Add(prefab);
    }

    public GameObject GetPrefab(string name)
    {
        foreach (GameObject go in m_prefabs)
            if (go != null && go.name == name) return go;
        return null;
    }

    public void Destroy(GameObject go) { UnityEngine.Object.Destroy(go); }
}

/// <summary>A network view: each live copy gets its own ZDO unless init is disabled.</summary>
public class ZNetView : MonoBehaviour
{
    public static bool m_forceDisableInit;
    private ZDO m_zdo;

    private void Awake() { m_zdo = m_forceDisableInit ? null : new ZDO(); }
    public ZDO GetZDO() { return m_zdo; }
    public bool IsValid() { return m_zdo != null; }
}

public class ZDO
{
    private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();

    public void Set(string name, bool value) { m_values[name] = value; }
    public void Set(string name, string value) { m_values[name] = value; }
    public bool GetBool(string name, bool defaultValue = false) { return m_values.TryGetValue(name, out object v) && v is bool b ? b : defaultValue; }
    public string GetString(string name, string defaultValue = "") { return m_values.TryGetValue(name, out object v) && v is string s ? s : defaultValue; }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public bool m_isServer = true;
    public string m_worldName = "World";

    private void Awake() { instance = this; }
    public bool IsServer() { return m_isServer; }
    public string GetWorldName() { return m_worldName; }
}

public class PlayerProfile
{
    public long m_playerID;
    public long GetPlayerID() { return m_playerID; }
}

public class Game : MonoBehaviour
{
    public static Game instance;
    private static bool m_pause;
    public PlayerProfile m_playerProfile = new PlayerProfile();

    private void Awake() { instance = this; }
    public PlayerProfile GetPlayerProfile() { return m_playerProfile; }

    public static void Pause() { m_pause = true; }
    public static void Unpause() { m_pause = false; }
    public static bool IsPaused() { return m_pause; }

    /// <summary>A paused single-player game stands still; otherwise time runs.</summary>
    private void Update() { Time.timeScale = m_pause ? 0f : 1f; }

    /// <summary>Creates the local player at the point: a body, a network view and the player.</summary>
    public Player SpawnPlayer(Vector3 spawnPoint)
    {
        var go = new GameObject("Player");
        go.transform.position = spawnPoint;
        go.AddComponent<Rigidbody>();
        go.AddComponent<ZNetView>();
        Player.m_localPlayer = go.AddComponent<Player>();
        return Player.m_localPlayer;
    }
}

public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public class Ship : MonoBehaviour
{
    public enum Speed { Stop, Back, Slow, Half, Full }
    public float m_speed;
    public Speed m_speedSetting;

    /// <summary>The ship the local player stands on.</summary>
    public static Ship GetLocalShip() { return Player.m_localPlayer != null ? Player.m_localPlayer.GetStandingOnShip() : null; }
    public float GetSpeed() { return m_speed; }
    public Speed GetSpeedSetting() { return m_speedSetting; }
}

public class EnvSetup
{
    public string m_name = "";
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public bool m_night;
    public EnvSetup m_currentEnv = new EnvSetup { m_name = "Clear" };

    private void Awake() { instance = this; }
    public static bool IsNight() { return instance != null && instance.m_night; }
    public EnvSetup GetCurrentEnvironment() { return m_currentEnv; }
}

public static class Heightmap
{
    public enum Biome { None, Meadows, BlackForest, Swamp, Mountain, Plains, Ocean, Mistlands, AshLands, DeepNorth }

    /// <summary>The biome that the host's world has under every point.</summary>
    public static Biome m_biome = Biome.Meadows;
    /// <summary>
    /// The point is ignored, so every position gives the one biome the host sets in m_biome, unlike
    /// the game, where the biome depends on where the point lies.
    /// </summary>
    public static Biome FindBiome(Vector3 point) { return m_biome; }
}

public class ZoneSystem : MonoBehaviour
{
    public struct LocationInstance
    {
        public string m_name;
        public Vector3 m_position;
    }

    public static ZoneSystem instance;
    public float m_waterLevel = 30f;
    /// <summary>The height of the terrain, flat across the host's world.</summary>
    public float m_groundHeight = 32f;
    public readonly List<LocationInstance> m_locations = new List<LocationInstance>();
    private readonly HashSet<string> m_globalKeys = new HashSet<string>();

    private void Awake() { instance = this; }
    public bool GetGlobalKey(string name) { return m_globalKeys.Contains(name.ToLowerInvariant()); }
    public void SetGlobalKey(string name) { m_globalKeys.Add(name.ToLowerInvariant()); }
    /// <summary>
    /// This height and GetSolidHeight both ignore the point and give the single flat
    /// m_groundHeight, while the game samples its terrain at the given position.
    /// </summary>
    public float GetGroundHeight(Vector3 p) { return m_groundHeight; }
    public float GetSolidHeight(Vector3 p) { return m_groundHeight; }

    public bool FindClosestLocation(string name, Vector3 point, out LocationInstance closest)
    {
        closest = default(LocationInstance);
        bool found = false;
        foreach (LocationInstance l in m_locations)
        {
            if (l.m_name != name) continue;
            if (!found || Vector3.Distance(l.m_position, point) < Vector3.Distance(closest.m_position, point)) closest = l;
            found = true;
        }
        return found;
    }
}

public static class Floating
{
    public static float GetWaterLevel(Vector3 p)
    {
        // Every point gets the same still level from ZoneSystem, or -10000 when there is no
        // ZoneSystem; the game's water surface varies with the waves.
        return ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : -10000f;
    }
}

/// <summary>Turns $tokens into the words the host registered; an unknown token shows as [token].</summary>
public class Localization
{
    public static Localization instance { get; set; } = new Localization();
    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>();

    public void AddWord(string key, string text) { m_words[key] = text; }

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || text[0] != '$') return text;
        return m_words.TryGetValue(text.Substring(1), out string w) ? w : "[" + text.Substring(1) + "]";
    }
}

public static class Menu { public static bool m_visible; public static bool IsVisible() { return m_visible; } }
public static class InventoryGui { public static bool m_visible; public static bool IsVisible() { return m_visible; } }
public static class Minimap { public static bool m_open; public static bool IsOpen() { return m_open; } }
public static class StoreGui { public static bool m_visible; public static bool IsVisible() { return m_visible; } }
public static class Hud { public static bool m_pieceSelection; public static bool IsPieceSelectionVisible() { return m_pieceSelection; } }
public static class Console { public static bool m_visible; public static bool IsVisible() { return m_visible; } }

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_focus;
    private void Awake() { instance = this; }
    public bool HasFocus() { return m_focus; }
}

/// <summary>Locks and hides the cursor while the player plays, frees it while a game window is open.</summary>
public class GameCamera : MonoBehaviour
{
    private void LateUpdate() { UpdateMouseCapture(); }

    private void UpdateMouseCapture()
    {
        bool free = Menu.IsVisible() || InventoryGui.IsVisible() || Minimap.IsOpen() || Console.IsVisible();
        Cursor.lockState = free ? CursorLockMode.None : CursorLockMode.Locked;
        Cursor.visible = free;
    }
}

/// <summary>The game's input layer over the engine's buttons and axes.</summary>
public static class ZInput
{
    public static bool GetButtonDown(string name) { return Input.GetButtonDown(name); }
    public static float GetJoyLeftStickX(bool smooth = true) { return Input.GetAxisRaw("JoyLeftStickX"); }
}

public static class Utils
{
    /// <summary>The object's name without the "(Clone)" that Instantiate adds.</summary>
    public static string GetPrefabName(GameObject go)
    {
        string n = go.name;
        int i = n.IndexOf("(Clone)", StringComparison.Ordinal);
        return (i >= 0 ? n.Substring(0, i) : n).Trim();
    }
}

public static class StringExtensionMethods
{
    /// <summary>FNV-1a over the characters: the same text gives the same number in every run.</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint h = 2166136261;
            // These numbers are not the ones the game's own stable hash gives for the same text,
            // so a hash stored by the game would not match one computed here.
            foreach (char c in str) h = (h ^ c) * 16777619;
            return (int)h;
        }
    }
}
