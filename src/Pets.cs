/*
 * Spawns and steers the mod's pets. On the server, each PetDef in All is spawned near the
 * StartTemple, tagged in its ZDO and marked done by a global key. Tick runs every frame: Drive
 * moves the known pets on every call. Once a second, SpawnMissing runs, and Refresh rebuilds the
 * pet list, turns off each pet's BaseAI and looks for the centre and the spot beside the nearest
 * Eikthyr stand. PetState is keyed by Unity instance ID.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimRogue
{
    /// <summary>
    /// One pet to spawn. Key is the world global key that marks it as spawned, Prefab is the
    /// ZNetScene prefab name, and Name is the TamedName written to its ZDO.
    /// </summary>
    public class PetDef
    {
        public string Key;
        public string Prefab;
        public string Name;
    }

    // Питомцы у стартового круга: их собственный ИИ отключён, движение, взгляд и анимации задаются отсюда.
    public static class Pets
    {
        public const string TagKey = "bi0_pet";
        const float SpawnRadius = 40f;
        /// <summary>
        /// IsPet results by instance ID. Only results read from a valid ZDO are stored.
        /// </summary>
        static readonly Dictionary<int, bool> _cache = new Dictionary<int, bool>();
        static bool _loggedStands;
        static bool _hasCenter;
        static bool _hasSpot;
        static Vector3 _center;
        static float _nextCenter;
        static Vector3 _spot;
        static float _nextSpotSearch;
        const float StandOffset = 1.6f;
        static readonly HashSet<string> _warned = new HashSet<string>();
        static float _next;
        static float _nextSpawn;
        static readonly string[] AnimTriggers = { "howl", "scratch", "sit" };
        static readonly Dictionary<int, PetState> _states = new Dictionary<int, PetState>();
        static readonly List<Character> _pets = new List<Character>();
        /// <summary>
        /// Per-pet driving state. Home is the fallback target; LastPos and StuckSince time the
        /// stuck check; NextAnim schedules idle animations; BoolName and BoolOffAt track a sit bool
        /// that is switched off later.
        /// </summary>
        class PetState
        {
            public Vector3 Home;
            public float NextAnim;
            public float BoolOffAt;
            public string BoolName;
            public Vector3 LastPos;
            public float StuckSince;
        }
        static bool _loggedAnim;

        /// <summary>
        /// Null gives false. A component with no valid ZNetView ZDO, or one whose check throws,
        /// also gives false but is not cached, so a pet still being set up is recognised on a later
        /// call.
        /// </summary>
        public static bool IsPet(Component c)
        {
            if (c == null)
            {
                return false;
            }
            int id = c.GetInstanceID();
            bool v;
            if (_cache.TryGetValue(id, out v))
            {
                return v;
            }
            v = false;
            try
            {
                var nv = c.GetComponent<ZNetView>();
                if (nv != null && nv.IsValid())
                {
                    v = nv.GetZDO().GetBool(TagKey, false);
                }
                else
                {
                    return false; // объект ещё без ZDO: кэш не пишем, проверим в следующий раз
                }
            }
            catch { return false; }
            _cache[id] = v;
            return v;
        }

        /// <summary>
        /// Drive runs on every call; the rest is limited to once a second through _next. Only the
        /// first exception message is logged.
        /// </summary>
        public static void Tick(Player lp)
        {
            if (lp == null)
            {
                return;
            }
            try
            {
                Drive(lp, Time.deltaTime);
                if (Time.time < _next)
                {
                    return;
                }
                _next = Time.time + 1f;
                SpawnMissing(lp);
                Refresh();
            }
            catch (Exception e)
            {
                if (_warned.Add("tick"))
                {
                    Debug.LogWarning("ValheimRogue: питомцы: " + e.Message);
                }
            }
        }

        // Спавн сервером у стартового круга.
        static void SpawnMissing(Player lp)
        {
            if (Time.time < _nextSpawn)
            {
                return;
            }
            _nextSpawn = Time.time + 2f;
            // Only the server spawns. Other peers pick the pets up in Refresh through the ZDO tag.
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }
            if (ZoneSystem.instance == null || ZNetScene.instance == null)
            {
                return;
            }
            var missing = new List<PetDef>();
            foreach (var d in All)
            {
                // A set global key means this pet was already spawned in this world, so it is
                // skipped.
                if (!ZoneSystem.instance.GetGlobalKey(d.Key))
                {
                    missing.Add(d);
                }
            }
            if (missing.Count == 0)
            {
                return;
            }
            ZoneSystem.LocationInstance loc;
            if (!ZoneSystem.instance.FindClosestLocation("StartTemple", Vector3.zero, out loc))
            {
                return;
            }
            // Pets spawn only while the local player is within 40 m (3D distance) of the temple.
            if (Vector3.Distance(lp.transform.position, loc.m_position) > SpawnRadius)
            {
                return;
            }
            int n = 0;
            foreach (var d in missing)
            {
                // Pets line up two metres ahead of the player. The first stands two metres to the
                // right, and each successful spawn moves the next one a metre further right.
                Vector3 pos = lp.transform.position + lp.transform.right * (2f + n) + lp.transform.forward * 2f;
                pos.y = ZoneSystem.instance.GetSolidHeight(pos) + 0.3f;
                if (Spawn(d, pos))
                {
                    // The key is set only on success, so a failed spawn is tried again on a later
                    // pass.
                    ZoneSystem.instance.SetGlobalKey(d.Key);
                    n++;
                }
            }
        }

        static void Refresh()
        {
            _pets.Clear();
            foreach (var c in Character.GetAllCharacters())
            {
                if (c == null)
                {
                    continue;
                }
                if (!IsPet(c))
                {
                    continue;
                }
                _pets.Add(c);
                BaseAI ai = c.GetComponent<BaseAI>();
                if (ai != null && ai.enabled)
                {
                    // Checked on every refresh, so a BaseAI that was turned back on is switched
                    // off again. After this, only Drive moves the pet.
                    ai.enabled = false;
                }
                if (!_states.ContainsKey(c.GetInstanceID()))
                {
                    // First sighting: Home is where the pet stands now, and its first idle
                    // animation comes 5–12 s later.
                    _states[c.GetInstanceID()] = new PetState { Home = c.transform.position, LastPos = c.transform.position, NextAnim = Time.time + UnityEngine.Random.Range(5f, 12f) };
                    LogAnimator(c);
                }
            }
            if (_pets.Count == 0 || ZoneSystem.instance == null)
            {
                return;
            }
            // The temple centre is looked up every 5 s until found, then kept.
            if (!_hasCenter && Time.time >= _nextCenter)
            {
                _nextCenter = Time.time + 5f;
                ZoneSystem.LocationInstance loc;
                if (ZoneSystem.instance.FindClosestLocation("StartTemple", Vector3.zero, out loc))
                {
                    _center = loc.m_position;
                    _hasCenter = true;
                }
            }
            // The spot needs the centre. It is searched for every 8 s until a stand is found.
            if (_hasCenter && !_hasSpot && Time.time >= _nextSpotSearch)
            {
                _nextSpotSearch = Time.time + 8f;
                FindSpot();
            }
        }

        // Ближайшая к стартовому кругу подставка Eikthyr; место перед ней, в сторону центра.
        static void FindSpot()
        {
            ItemStand best = null;
            float bestDist = 80f;
            var names = new List<string>();
            foreach (var stand in UnityEngine.Object.FindObjectsByType<ItemStand>(FindObjectsSortMode.None))
            {
                if (stand == null)
                {
                    continue;
                }
                float d = Flat(stand.transform.position - _center).magnitude;
                if (d > 80f)
                {
                    continue;
                }
                string n = stand.gameObject.name;
                // Every stand within 80 m goes into the one-time log with its rounded distance,
                // not only Eikthyr stands.
                names.Add(n + "@" + d.ToString("0"));
                if (n.IndexOf("Eikthyr", StringComparison.OrdinalIgnoreCase) >= 0 && d < bestDist)
                {
                    best = stand;
                    bestDist = d;
                }
            }
            if (!_loggedStands)
            {
                _loggedStands = true;
                Debug.Log("ValheimRogue: питомцы, подставки у стартового круга: " + string.Join(", ", names.ToArray()));
            }
            if (best == null)
            {
                return;
            }
            var toCenter = Flat(_center - best.transform.position);
            // A stand within 0.1 m of the centre gives no usable direction, so world forward is
            // used instead.
            if (toCenter.sqrMagnitude < 0.01f)
            {
                toCenter = Vector3.forward;
            }
            // Example: a stand at (10,0,0) with the centre at the origin gives toCenter (-10,0,0).
            // The spot is then (8.4, y, 0), and y is set to ground height plus 0.2 m.
            _spot = best.transform.position + toCenter.normalized * StandOffset;
            _spot.y = ZoneSystem.instance.GetSolidHeight(_spot) + 0.2f;
            _hasSpot = true;
            Debug.Log("ValheimRogue: питомцы, место у камня Эйктюра " + _spot.ToString());
        }

        static Vector3 Flat(Vector3 v) { v.y = 0f; return v; }

        static void Drive(Player lp, float dt)
        {
            for (int i = 0; i < _pets.Count; i++)
            {
                var c = _pets[i];
                if (c == null)
                {
                    continue;
                }
                PetState st;
                if (!_states.TryGetValue(c.GetInstanceID(), out st))
                {
                    continue;
                }
                DrivePet(c, st);
            }
        }

        // Идти к месту, а если застрял, считать домом текущую точку. На месте стоять лицом к центру и иногда играть анимацию.
        static void DrivePet(Character c, PetState st)
        {
            float now = Time.time;
            Vector3 pos = c.transform.position;
            // Once found, the spot is shared by every pet. Until then, each pet heads for its own
            // Home.
            Vector3 target = _hasSpot ? _spot : st.Home;
            Vector3 delta = Flat(target - pos);
            // More than 1.2 m away horizontally counts as travelling; within that, the pet counts
            // as arrived.
            if (delta.magnitude > 1.2f)
            {
                // Stuck check in 2 s windows. The first far frame stores the time and position.
                // Once more than 2 s pass, a pet that moved less than 0.4 m gets Home set to where
                // it stands, and the window restarts. Example: a window opens at t=100 at P; at
                // t=102.1 the pet is 0.3 m from P, so Home becomes its position.
                if (st.StuckSince == 0f)
                {
                    st.StuckSince = now;
                    st.LastPos = pos;
                }
                else if (now - st.StuckSince > 2f)
                {
                    if (Flat(pos - st.LastPos).magnitude < 0.4f)
                    {
                        st.Home = pos;
                    }
                    st.StuckSince = 0f;
                }
                c.SetMoveDir(delta.normalized);
                c.SetRun(delta.magnitude > 10f);
                return;
            }
            st.StuckSince = 0f;
            c.SetMoveDir(Vector3.zero);
            c.SetRun(false);
            if (_hasCenter)
            {
                Vector3 look = Flat(_center - pos);
                if (look.sqrMagnitude > 0.01f)
                {
                    // Face the temple centre. This is skipped when the pet stands almost on it and
                    // the direction is undefined.
                    c.SetLookDir(look.normalized, 0f);
                }
            }
            Animator an = c.GetComponentInChildren<Animator>();
            if (an == null)
            {
                return;
            }
            // An active sit bool is switched off once its time is up, before a new animation can
            // be picked.
            if (st.BoolName != null && now >= st.BoolOffAt)
            {
                try { an.SetBool(st.BoolName, false); }
                catch { }
                st.BoolName = null;
            }
            if (now < st.NextAnim || st.BoolName != null)
            {
                return;
            }
            // The next idle animation comes 10–25 s after this one starts.
            st.NextAnim = now + UnityEngine.Random.Range(10f, 25f);
            PlayAnim(an, st, now);
        }

        static void LogAnimator(Character c)
        {
            if (_loggedAnim)
            {
                return;
            }
            _loggedAnim = true;
            try
            {
                Animator an = c.GetComponentInChildren<Animator>();
                if (an == null)
                {
                    Debug.Log("ValheimRogue: питомец, Animator не найден");
                    return;
                }
                var names = new List<string>();
                foreach (var p in an.parameters)
                {
                    names.Add(p.name + ":" + p.type.ToString());
                }
                Debug.Log("ValheimRogue: питомец, параметры анимации: " + string.Join(", ", names.ToArray()));
            }
            catch { }
        }

        static void PlayAnim(Animator an, PetState st, float now)
        {
            var triggers = new List<string>();
            var bools = new List<string>();
            foreach (var p in an.parameters)
            {
                // Trigger names must match howl, scratch or sit exactly, ignoring case. Bool names
                // only need to contain sit.
                string n = p.name.ToLower();
                if (p.type == AnimatorControllerParameterType.Trigger && Array.IndexOf(AnimTriggers, n) >= 0)
                {
                    triggers.Add(p.name);
                }
                else if (p.type == AnimatorControllerParameterType.Bool && n.Contains("sit"))
                {
                    bools.Add(p.name);
                }
            }
            int total = triggers.Count + bools.Count;
            if (total == 0)
            {
                return;
            }
            // One even pick across triggers, then bools. Example: triggers [howl] and bools
            // [Sitting] give a total of 2. Pick 0 fires howl; pick 1 turns Sitting on for 6–12 s,
            // and DrivePet turns it off later.
            int pick = UnityEngine.Random.Range(0, total);
            if (pick < triggers.Count)
            {
                an.SetTrigger(triggers[pick]);
                return;
            }
            st.BoolName = bools[pick - triggers.Count];
            st.BoolOffAt = now + UnityEngine.Random.Range(6f, 12f);
            an.SetBool(st.BoolName, true);
        }

        public static readonly PetDef[] All =
        {
            new PetDef { Key = "bridaro_pet_fliomalio", Prefab = "Wolf_cub", Name = "fliomalio" }
        };

        /// <summary>
        /// Returns an empty string when there is no valid ZDO or the read throws; callers treat
        /// this as no name.
        /// </summary>
        public static string NameOf(Component c)
        {
            try
            {
                var nv = c.GetComponent<ZNetView>();
                if (nv != null && nv.IsValid())
                {
                    return nv.GetZDO().GetString("TamedName", "");
                }
            }
            catch { }
            return "";
        }

        static bool Spawn(PetDef d, Vector3 pos)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(d.Prefab);
            if (prefab == null)
            {
                if (_warned.Add(d.Prefab))
                {
                    Debug.LogWarning("ValheimRogue: питомец, префаб не найден: " + d.Prefab);
                }
                return false;
            }
            GameObject go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
            var view = go.GetComponent<ZNetView>();
            // Without a valid ZNetView the pet cannot be tagged, so false is returned and its
            // global key stays unset.
            if (view == null || !view.IsValid())
            {
                return false;
            }
            var z = view.GetZDO();
            z.Set(TagKey, true);
            z.Set("TamedName", d.Name);
            z.Set("TamedNameAuthor", "Bridaro");
            Character ch = go.GetComponent<Character>();
            try
            {
                // A taming failure is only logged. The spawn still counts as a success, and its
                // global key is set.
                if (ch != null && !ch.IsTamed())
                {
                    ch.SetTamed(true);
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("ValheimRogue: питомец, приручение не удалось: " + e.Message);
            }
            Debug.Log("ValheimRogue: создан питомец " + d.Name + " (" + d.Prefab + ")");
            return true;
        }
    }
}
