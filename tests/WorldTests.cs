/*
 * Builds an ocean scene in World and runs simulated time in 0.1 s ticks to check the dolphin,
 * shark and whale effects, then checks the start-temple pet and the warning shown to a client.
 * Sail sets the static biome and ground depth and puts the player on a new ship. Count and Where
 * find spawned creatures by GameObject name. RunUntil is the loop shared by the sea tests: after
 * every tick it asserts that at most one of DolphinFx, SharkFx and WhaleFx is active. The long
 * time limits leave room for spawns that come at random times.
 */
using System.Linq;
using UnityEngine;
using ValheimRogue;
using Xunit;

namespace PluginTests
{
    /// <summary>Sea life around a ship, the pet at the start temple and the multiplayer warning.</summary>
    public class WorldTests
    {
        private static Ship Sail(World w, Ship.Speed setting, float speed)
        {
            // Heightmap.m_biome is static, so every position reads as Ocean; ground at -50 under a
            // ship at 30 gives 80 units of water.
            Heightmap.m_biome = Heightmap.Biome.Ocean;
            w.Zone.m_groundHeight = -50f;
            var go = new GameObject("Karve");
            go.transform.position = new Vector3(0f, 30f, 0f);
            Ship ship = go.AddComponent<Ship>();
            ship.m_speedSetting = setting;
            ship.m_speed = speed;
            w.Player.m_standingOnShip = ship;
            w.Player.transform.position = new Vector3(0f, 31f, 0f);
            return ship;
        }

        private static int Count(string name)
        {
            // FindObjectsOfTypeAll also returns inactive objects, so a hidden creature still
            // counts until it is destroyed.
            return Resources.FindObjectsOfTypeAll<GameObject>().Count(g => g.name == name);
        }

        private static Vector3 Where(string name)
        {
            // First throws when no object has the name, which fails the test instead of returning
            // a default position.
            return Resources.FindObjectsOfTypeAll<GameObject>().First(g => g.name == name).transform.position;
        }

        /// <summary>Runs until the condition holds or the time is up; never two sea creatures at once.</summary>
        private static bool RunUntil(World w, System.Func<bool> condition, float seconds)
        {
            // The condition is checked before each tick, so a condition that already holds returns
            // at once; the check after the loop catches one that becomes true on the last tick.
            // With seconds = 60 there are at most 600 ticks.
            for (float t = 0f; t < seconds && !condition(); t += 0.1f)
            {
                w.Run(0.1f, 0.1f);
                Assert.True(new[] { DolphinFx.Active, SharkFx.Active, WhaleFx.Active }.Count(a => a) <= 1);
            }
            return condition();
        }

        [Fact]
        public void DolphinsJoinAShipUnderFullSailInClearOceanWeatherAndLeave()
        {
            using var w = new World();
            w.StartRun();
            Ship ship = Sail(w, Ship.Speed.Full, 6f);
            Assert.True(RunUntil(w, () => DolphinFx.Active, 600f));
            Assert.InRange(Count("BioDolphin"), 2, 4);
            // Dropping from full to half sail must send the dolphins away within 15 s.
            ship.m_speedSetting = Ship.Speed.Half;
            Assert.True(RunUntil(w, () => Count("BioDolphin") == 0, 15f));
        }

        [Fact]
        public void ASharkComesAtNightCirclesTheShipBitesASwimmerAndLeavesByDay()
        {
            using var w = new World();
            w.StartRun();
            w.Env.m_night = true;
            Ship ship = Sail(w, Ship.Speed.Half, 2f);
            Assert.True(RunUntil(w, () => SharkFx.Active, 1200f));
            // The ship sits at the origin, so this waits for the shark to circle within 20 units
            // of it.
            Assert.True(RunUntil(w, () => Vector3.Distance(Where("BioShark"), Vector3.zero) < 20f, 60f));

            Vector3 shark = Where("BioShark");
            w.Player.m_standingOnShip = null;
            // The player is put in the water below the deck height and 5 units from the shark, so
            // the player swims.
            w.Player.transform.position = new Vector3(shark.x + 5f, 28.5f, shark.z);
            Assert.True(RunUntil(w, () => w.Player.GetHealth() < 100f, 30f));
            Assert.True(w.Player.IsSwimming());
            // The loop stops at the first damage, so health of exactly 80 means a single bite of
            // 20 from 100.
            Assert.Equal(80f, w.Player.GetHealth());

            // Back on board by day it leaves, keeping its speed as it turns away.
            w.Player.m_standingOnShip = ship;
            w.Player.transform.position = new Vector3(0f, 31f, 0f);
            w.Env.m_night = false;
            // After 8 s of day, 2 s are measured: 5–24 units of horizontal travel is 2.5–12 per
            // second, so the shark is still moving as it turns.
            w.Run(8f, 0.1f);
            shark = Where("BioShark");
            w.Run(2f, 0.1f);
            Vector3 moved = Where("BioShark") - shark;
            Assert.InRange(new Vector2(moved.x, moved.z).magnitude, 5f, 24f);
        }

        [Fact]
        public void AWhaleSurfacesBesideTheShipAndDivesAway()
        {
            using var w = new World();
            w.StartRun();
            Sail(w, Ship.Speed.Half, 2f);
            Assert.True(RunUntil(w, () => WhaleFx.Active, 1500f));
            Assert.Equal(1, Count("BioWhale"));
            Assert.True(RunUntil(w, () => !WhaleFx.Active, 60f));
            // One more step lets the destroyed whale object disappear before it is counted.
            w.Step();
            Assert.Equal(0, Count("BioWhale"));
        }

        [Fact]
        public void TheServerSpawnsTheTamedPetOnceWhichTakesNoDamageNeverGrowsAndWaitsAtTheStand()
        {
            using var w = new World();
            w.Zone.m_locations.Add(new ZoneSystem.LocationInstance { m_name = "StartTemple", m_position = new Vector3(0f, 32f, 0f) });
            var wolf = new GameObject("Wolf");
            wolf.AddComponent<Character>();
            ZNetScene.instance.AddPrefab(wolf);
            var cub = new GameObject("Wolf_cub");
            cub.AddComponent<ZNetView>();
            cub.AddComponent<Character>().m_name = "$enemy_wolfcub";
            cub.AddComponent<Tameable>();
            cub.AddComponent<BaseAI>();
            Growup grow = cub.AddComponent<Growup>();
            // With a 5 s grow time and 40 s of waiting, the cub would become the registered Wolf
            // unless growth is stopped; the Single check on "Wolf" names confirms one pet that
            // never grew.
            grow.m_growTime = 5f;
            grow.m_grownPrefab = wolf;
            cub.AddComponent<Animator>().parameters = new[] { new AnimatorControllerParameter { name = "sit", type = AnimatorControllerParameterType.Bool } };
            ZNetScene.instance.AddPrefab(cub);
            var stand = new GameObject("ItemStandEikthyr");
            stand.transform.position = new Vector3(10f, 32f, 0f);
            stand.AddComponent<ItemStand>();
            // The Boar gives FindEnemy a possible target, so a null result shows that the pet
            // ignores it.
            w.Creature("Boar", new Vector3(3f, 32f, 3f));

            w.Run(3f);
            Character pet = Character.GetAllCharacters().Single(c => Utils.GetPrefabName(c.gameObject) == "Wolf_cub");
            Assert.True(pet.IsTamed());
            // The global key records that the pet was spawned, which keeps it from being spawned
            // again.
            Assert.True(ZoneSystem.instance.GetGlobalKey("bridaro_pet_fliomalio"));
            Assert.Equal("fliomalio", pet.GetHoverName());
            Assert.Equal("fliomalio ( tame )", pet.GetComponent<Tameable>().GetHoverText());
            pet.Damage(new HitData { m_damage = new HitData.DamageTypes { m_slash = 50f } });
            // Both the local Damage call and the RPC path are tried, and health must stay at 100.
            pet.RPC_Damage(1L, new HitData { m_damage = new HitData.DamageTypes { m_slash = 50f } });
            Assert.Equal(100f, pet.GetHealth());
            Assert.Null(pet.GetComponent<BaseAI>().FindEnemy());

            Animator animator = pet.GetComponentInChildren<Animator>();
            Assert.True(RunUntil(w, () => animator.GetBool("sit"), 40f));
            Assert.True(pet != null);
            Assert.Single(Character.GetAllCharacters(), c => Utils.GetPrefabName(c.gameObject).StartsWith("Wolf"));
            // The pet should sit about 1.6 units short of the stand at x = 10 and face along -X,
            // away from the stand.
            Assert.InRange(Vector3.Distance(pet.transform.position, new Vector3(8.4f, 32.2f, 0f)), 0f, 1.3f);
            Assert.True(Vector3.Dot(pet.transform.forward, new Vector3(-1f, 0f, 0f)) > 0.95f);
        }

        [Fact]
        public void OnAClientOfAnothersServerTheSinglePlayerWarningShowsAfterEightSeconds()
        {
            // A client World should show the warning between 7.5 s and 8.5 s, while the host World
            // below never shows it within 9 s.
            using (var w = new World(server: false))
            {
                w.Run(7.5f);
                Assert.DoesNotContain("рассчитан на одиночную игру", w.Messages);
                w.Run(1f);
                Assert.Contains("рассчитан на одиночную игру", w.Messages);
            }
            using (var w = new World())
            {
                w.Run(9f);
                Assert.DoesNotContain("рассчитан на одиночную игру", w.Messages);
            }
        }
    }
}
