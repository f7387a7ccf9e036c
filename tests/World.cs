using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using ValheimRogue;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace PluginTests
{
    /// <summary>
    /// The host's part for one test, as the game does it: a fresh config folder, a world holding
    /// every item the mod names and the prefabs it spawns, the plugin loaded the way BepInEx loads
    /// it and, unless told not to, the local player. The console is captured into Log. Disposing
    /// quits the game, which unloads the plugin.
    /// </summary>
    public sealed class World : IDisposable
    {
        public readonly Game Game;
        public readonly ObjectDB Db;
        public readonly ZNet Net;
        public readonly ZoneSystem Zone;
        public readonly EnvMan Env;
        public readonly GameObject Plugin;
        public Player Player;
        private readonly StringWriter _log = new StringWriter();
        private readonly TextWriter _console = System.Console.Out;

        public World(bool spawn = true, bool server = true, int seed = 7, string config = null)
        {
            EngineLoop.Quit();
            System.Console.SetOut(_log);
            UnityEngine.Random.InitState(seed);
            Paths.ConfigPath = config ?? NewFolder();
            Directory.CreateDirectory(Paths.ConfigPath);
            Meta.Data = new MetaData();
            Heightmap.m_biome = Heightmap.Biome.Meadows;
            Menu.m_visible = InventoryGui.m_visible = global::Console.m_visible = false;

            var root = new GameObject("World");
            Net = root.AddComponent<ZNet>();
            Net.m_isServer = server;
            root.AddComponent<ZNetScene>();
            Zone = root.AddComponent<ZoneSystem>();
            Env = root.AddComponent<EnvMan>();
            root.AddComponent<Chat>();
            root.AddComponent<GameCamera>();
            Game = root.AddComponent<Game>();
            Game.m_playerProfile.m_playerID = 42;
            Db = root.AddComponent<ObjectDB>();
            foreach (string prefab in ItemNames())
            {
                EquipDef def = Equipment.Find(prefab);
                if (def != null) Db.AddItem(prefab, Shared(prefab), 1, 4, true);
                else Db.AddItem(prefab, Shared(prefab), 100);
            }
            Db.GetItemPrefab("ShieldWood").GetComponent<ItemDrop>().m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Shield;
            Db.GetItemPrefab("ShieldWood").GetComponent<ItemDrop>().m_itemData.m_shared.m_blockPower = 20f;
            StatusEffect rested = ScriptableObject.CreateInstance<StatusEffect>();
            rested.name = "Rested";
            rested.m_ttl = 300f;
            Db.m_StatusEffects.Add(rested);
            Prefab("piece_chest").AddComponent<Container>();
            Prefab("fx_summon_start");
            Prefab("Bat").AddComponent<Animator>().parameters = new[] { new AnimatorControllerParameter { name = "flying", type = AnimatorControllerParameterType.Bool } };
            GameObject crow = Prefab("Crow");
            RandomFlyingBird bird = crow.AddComponent<RandomFlyingBird>();
            bird.m_flyingObject = Child(crow, "crow_flying");
            bird.m_landedObject = Child(crow, "crow_landed");

            Plugin = Chainloader.LoadPlugins(typeof(RoguePlugin).Assembly);
            if (spawn) Spawn();
        }

        /// <summary>A new, empty config folder.</summary>
        public static string NewFolder() { return Path.Combine(Path.GetTempPath(), "rogue-tests", Guid.NewGuid().ToString("N")); }

        public string Log { get { return _log.ToString(); } }

        /// <summary>The shared name that every registered item carries.</summary>
        public static string Shared(string prefab) { return "$item_" + prefab.ToLowerInvariant(); }

        /// <summary>Every item prefab that the mod's tables name.</summary>
        private static IEnumerable<string> ItemNames()
        {
            var names = new HashSet<string> { SealBreaker.FragmentPrefab, SealBreaker.KeyPrefab, "SurtlingCore", "WolfClaw", "ShieldWood" };
            foreach (EquipDef d in Equipment.All()) names.Add(d.Prefab);
            var trinkets = (EquipDef[][])typeof(Equipment).GetField("TrinketsByBiome", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            foreach (EquipDef[] set in trinkets) foreach (EquipDef d in set) names.Add(d.Prefab);
            for (int b = 0; b < Meta.Biomes.Length; b++)
            {
                names.UnionWith(Meta.Biomes[b].Arrows);
                foreach (QuestDef q in BiomeData.QuestPool(b)) if (q.Kind == "collect") names.Add(q.Target);
            }
            bool magic = Meta.PathMagicDone;
            Meta.PathMagicDone = true;
            for (int b = 0; b < Meta.Biomes.Length; b++)
                foreach (ItemReward r in BiomeData.FoodFor(b).Concat(BiomeData.MeadFor(b))) names.Add(r.Prefab);
            Meta.PathMagicDone = magic;
            foreach (BossLoot loot in BossChests.Loot.Values) foreach (LootItem li in loot.Items) names.Add(li.Prefab);
            foreach (HiddenDef h in Hidden.All)
                foreach (HiddenReward r in h.Rewards.Concat(h.Prizes ?? new HiddenReward[0]).Concat(new[] { h.Unlock, h.Fallback }))
                    if (r != null) names.Add(r.Prefab);
            foreach (MagicStage s in MagicPath.Stages) { if (s.Reward != null) names.Add(s.Reward); if (s.Target != null) names.Add(s.Target); }
            names.UnionWith(MagicPath.Dishes);
            return names;
        }

        private GameObject Prefab(string name)
        {
            var go = new GameObject(name);
            ZNetScene.instance.AddPrefab(go);
            return go;
        }

        private static GameObject Child(GameObject parent, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            return go;
        }

        public Player Spawn()
        {
            Player = Game.SpawnPlayer(new Vector3(0f, Zone.m_groundHeight, 0f));
            Step();
            return Player;
        }

        public void Step() { EngineLoop.Step(); }
        public void Run(float seconds, float dt = 1f / 60f) { EngineLoop.Run(seconds, dt); }
        public void Press(KeyCode key) { Input.Press(key); Step(); }

        /// <summary>Holds W for a while, as a player who walks forward.</summary>
        public void Walk(float seconds)
        {
            Input.Hold(KeyCode.W, true);
            Run(seconds);
            Input.Hold(KeyCode.W, false);
        }

        /// <summary>How far the player gets walking for the given seconds.</summary>
        public float Walked(float seconds)
        {
            Vector3 from = Player.transform.position;
            Walk(seconds);
            return Vector3.Distance(from, Player.transform.position);
        }

        /// <summary>Waits out the first-move delay, steps forward and picks a starting weapon.</summary>
        public void StartRun(int pick = 1)
        {
            Run(2.1f);
            Walk(0.1f);
            Run(0.6f);
            Press(KeyCode.Alpha1 + (pick - 1));
            Step();
        }

        /// <summary>Picks option n of the open choice once its input lock is over.</summary>
        public void Choose(int n)
        {
            Run(0.6f);
            Press(KeyCode.Alpha1 + (n - 1));
        }

        public Character Creature(string prefab, Vector3 at, int level = 1)
        {
            var go = new GameObject(prefab);
            go.transform.position = at;
            go.AddComponent<ZNetView>();
            Character c = go.AddComponent<Character>();
            c.m_level = level;
            return c;
        }

        /// <summary>A creature of the prefab killed by the attacker (the player when none is named).</summary>
        public Character Kill(string prefab, Character attacker = null, int level = 1)
        {
            Character c = Creature(prefab, Player.transform.position + new Vector3(3f, 0f, 0f), level);
            c.Damage(new HitData { m_damage = new HitData.DamageTypes { m_slash = 10000f }, m_attacker = attacker ?? Player });
            Step();
            return c;
        }

        /// <summary>Kills the bosses of the biomes before the given one, as a run gets there.</summary>
        public void ReachBiome(int index)
        {
            while (Meta.CurrentBiomeIndex < index)
            {
                Kill(Meta.CurrentBiome.BossPrefab);
                Settle();
            }
        }

        /// <summary>Picks the first option of every open choice, so that the game runs on.</summary>
        public void Settle()
        {
            while (ChoiceQueue.Current != null) Choose(1);
            Step();
        }

        public QuestState Quest(string text) { return Quests.Active.Find(q => q.Text == text); }

        /// <summary>A ground stack of the item next to the player.</summary>
        public GameObject Ground(string prefab, int stack)
        {
            GameObject go = UnityEngine.Object.Instantiate(Db.GetItemPrefab(prefab), Player.transform.position, Quaternion.identity);
            go.GetComponent<ItemDrop>().m_itemData.m_stack = stack;
            return go;
        }

        public void Give(string prefab, int count)
        {
            Meta.GiveItem(Player, prefab, count);
        }

        public int Count(string prefab) { return Player.GetInventory().CountItems(Shared(prefab)); }

        /// <summary>The labels of the last frame, each once, in draw order.</summary>
        public string Screen { get { return string.Join("\n", GUI.Labels.Distinct()); } }

        public string Messages { get { return string.Join("\n", Player.m_messages); } }

        public string RunFile { get { return Path.Combine(Paths.ConfigPath, "ValheimRogue_run_42_World.json"); } }

        public void Dispose()
        {
            EngineLoop.Quit();
            System.Console.SetOut(_console);
        }
    }
}
