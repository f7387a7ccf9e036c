/*
 * Builds a dolphin mesh, two materials and sound clips from embedded base64 data once, then drives
 * a small pod of those meshes that escorts the player's ship. Tick is the per-frame entry: it
 * re-evaluates ship, sail setting, speed, biome and weather once a second, accumulates how long
 * they have held, rolls a chance to schedule a spawn, and hands a live pod to UpdatePod. UpdatePod
 * moves each dolphin through Approach, Cruise and Leave in a horizontal position of its own, adds
 * water height plus a vertical offset, and deforms a per-dolphin copy of the vertices in Animate.
 * Splash drops share one static list that every Tick advances, so they keep falling even while no
 * pod exists. All state is static, so only one pod exists at a time, and any exception inside
 * Tick's body clears the pod.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace ValheimRogue
{
    // Дельфинья модель из встроенного .obj, материалы и звуки к ней
    public static class DolphinAssets
    {
        // Масштаб модели
        public const float Scale = 0.3f;

        /// <summary>
        /// Model-space vertices after the x flip and Scale; the shared rest pose for every dolphin,
        /// whose own mesh receives a deformed copy each frame.
        /// </summary>
        public static Vector3[] Verts;
        /// <summary>
        /// Two index arrays: [0] holds faces read before any usemtl or after one not ending in
        /// Bottom, [1] holds faces after a usemtl ending in Bottom; they become submeshes 0 and 1,
        /// matching Mats.
        /// </summary>
        public static int[][] Tris;
        /// <summary>
        /// Z extent of Verts, used by Animate to map each vertex to 0..1 along the body.
        /// </summary>
        public static float ZMin, ZMax;
        public static Material[] Mats;             // [0] спина, [1] брюхо
        /// <summary>
        /// Either clip may stay null if its WAV could not be decoded; MaybeSound skips null clips.
        /// </summary>
        public static AudioClip Cry, Clicks;
        public static AudioClip SplashClip;
        /// <summary>
        /// Latch the first outcome of Ensure: once either is set, later calls return immediately
        /// without retrying.
        /// </summary>
        public static bool Ready, Failed;

        /// <summary>
        /// Lazily builds all assets on the first call and returns whether the model is usable; a
        /// mesh or material failure disables dolphins for the session, while a sound failure only
        /// logs a warning and leaves that clip null.
        /// </summary>
        public static bool Ensure()
        {
            if (Ready) return true;
            if (Failed) return false;
            try
            {
                // A malformed base64 string or .obj number throws here and lands in the outer
                // catch, which sets Failed.
                ParseObj(Encoding.UTF8.GetString(Convert.FromBase64String(DolphinData.ObjBase64)));
                Mats = new Material[2];
                Mats[0] = MakeMat(new Color(0.34f, 0.43f, 0.52f));
                Mats[1] = MakeMat(new Color(0.86f, 0.89f, 0.92f));
                // MakeMat returns null when none of its candidate shaders exist; throwing sends
                // that case down the same Failed path as a parse error.
                if (Mats[0] == null || Mats[1] == null)
                    throw new Exception("не найден шейдер для материала");
                // Sounds are guarded separately, so a bad WAV leaves clips null but the pod can
                // still appear silently.
                try
                {
                    Cry = MakeClip("dolphin_cry", Convert.FromBase64String(DolphinData.CryWavBase64));
                    Clicks = MakeClip("dolphin_clicks", Convert.FromBase64String(DolphinData.ClicksWavBase64));
                }
                catch (Exception e) { Debug.LogWarning("ValheimRogue: дельфины, звуки не созданы: " + e.Message); }
                try { SplashClip = MakeSplashClip(); }
                catch (Exception e) { Debug.LogWarning("ValheimRogue: дельфины, звук плеска не создан: " + e.Message); }
                // Set only after the model and both materials exist.
                Ready = true;
                Debug.Log("ValheimRogue: дельфины, модель загружена (" + Verts.Length + " вершин)");
            }
            catch (Exception e)
            {
                Failed = true;
                Debug.LogWarning("ValheimRogue: дельфины отключены: " + e.Message);
            }
            return Ready;
        }

        /// <summary>
        /// Minimal .obj reader: only v, usemtl and f lines are used; normals, texture coordinates
        /// and other records are ignored. Results overwrite Verts, Tris, ZMin and ZMax.
        /// </summary>
        private static void ParseObj(string text)
        {
            var verts = new List<Vector3>();
            var body = new List<int>();
            var belly = new List<int>();
            // Faces before any usemtl line go to the body (back) list.
            var cur = body;

            foreach (var raw in text.Split('\n'))
            {
                var line = raw.Trim();
                if (line.StartsWith("v "))
                {
                    var p = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    // Negating x mirrors the model; every vertex is also multiplied by Scale, so
                    // Verts, ZMin and ZMax are already scaled.
                    verts.Add(new Vector3(-float.Parse(p[1], CultureInfo.InvariantCulture),
                                          float.Parse(p[2], CultureInfo.InvariantCulture),
                                          float.Parse(p[3], CultureInfo.InvariantCulture)) * Scale);
                }
                else if (line.StartsWith("usemtl"))
                {
                    // Only a material name ending in Bottom selects the belly list; any other name
                    // switches back to body.
                    cur = line.EndsWith("Bottom") ? belly : body;
                }
                else if (line.StartsWith("f "))
                {
                    var p = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    var full = new int[p.Length - 1];
                    for (int i = 1; i < p.Length; i++)
                        full[i - 1] = int.Parse(p[i].Split('/')[0], CultureInfo.InvariantCulture) - 1;
                    // A quad a b c d yields triangles (a, c, b) and (a, d, c): each is reversed
                    // relative to the file so the winding matches the mirrored x. A face with
                    // fewer than three indices adds nothing.
                    for (int i = 1; i < full.Length - 1; i++)   // веер из .obj приводится к треугольникам
                    { cur.Add(full[0]); cur.Add(full[i + 1]); cur.Add(full[i]); }
                }
            }

            Verts = verts.ToArray();
            Tris = new[] { body.ToArray(), belly.ToArray() };
            // Starting at the extremes lets any vertex overwrite them; with no vertices the pair
            // stays at MaxValue and MinValue.
            ZMin = float.MaxValue; ZMax = float.MinValue;
            foreach (var v in Verts) { if (v.z < ZMin) ZMin = v.z; if (v.z > ZMax) ZMax = v.z; }
        }

        /// <summary>
        /// Tries the shaders in order and uses the first one Shader.Find returns; returns null when
        /// none is found. Each call creates a new Material.
        /// </summary>
        private static Material MakeMat(Color c)
        {
            Shader sh = null;
            foreach (var n in new[] { "Standard", "Custom/Creature", "Legacy Shaders/Diffuse", "Unlit/Color" })
            {
                sh = Shader.Find(n);
                if (sh != null) break;
            }
            if (sh == null) return null;
            var m = new Material(sh);
            m.color = c;
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.65f);
            return m;
        }

        /// <summary>
        /// Public wrapper over MakeMat, with the same null result when no shader is found.
        /// </summary>
        public static Material NewMat(Color c) { return MakeMat(c); }

        // Материал для брызг
        public static Material MakeSprayMat()
        {
            return MakeMat(new Color(0.92f, 0.96f, 1f));
        }

        // Плеск: отфильтрованный шум с экспоненциальным затуханием, ~0.7 с
        private static AudioClip MakeSplashClip()
        {
            int rate = 22050;
            // 0.7 s at 22050 Hz gives about 15435 mono samples.
            int n = (int)(rate * 0.7f);
            var data = new float[n];
            // Fixed seed 7 makes the noise, and so the splash, identical on every run.
            var rnd = new System.Random(7);
            float lp = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = (float)i / rate;
                float noise = (float)(rnd.NextDouble() * 2 - 1);
                // Each sample moves 45% of the way toward the new noise value, which smooths the
                // white noise and dulls its high end.
                lp += (noise - lp) * 0.45f;                    // одно-полюсный фильтр
                // Linear rise over the first 0.02 s, then exp(-6.5 t): at 0.35 s the gain is about
                // 0.10, at 0.7 s about 0.011.
                float env = Mathf.Min(1f, t / 0.02f) * Mathf.Exp(-t * 6.5f);
                data[i] = lp * env * 0.8f;
            }
            var clip = AudioClip.Create("dolphin_splash", n, 1, rate, false);
            // SetData is looked up by reflection with the (float[], int) signature; if it is
            // absent the throw is caught in Ensure and only the splash sound is lost.
            MethodInfo set = typeof(AudioClip).GetMethod("SetData",
                new Type[] { typeof(float[]), typeof(int) });
            if (set == null) throw new Exception("AudioClip.SetData не найден");
            set.Invoke(clip, new object[] { data, 0 });
            return clip;
        }

        // 16-битный wav -> AudioClip, вызов через рефлексию
        private static AudioClip MakeClip(string name, byte[] b)
        {
            // These defaults apply when no fmt chunk precedes data; scanning starts at 12, just
            // past the RIFF header and WAVE tag.
            int channels = 1, rate = 22050, pos = 12, dataStart = -1, dataLen = 0;
            // Walks RIFF chunks: each has a 4-byte ASCII id and a 4-byte size, then its payload.
            while (pos + 8 <= b.Length)
            {
                string id = Encoding.ASCII.GetString(b, pos, 4);
                int size = BitConverter.ToInt32(b, pos + 4);
                if (id == "fmt ")
                {
                    // Channel count sits at payload offset 2 and sample rate at offset 4; bits per
                    // sample is not read, so the data is always treated as 16-bit.
                    channels = BitConverter.ToInt16(b, pos + 10);
                    rate = BitConverter.ToInt32(b, pos + 12);
                }
                else if (id == "data") { dataStart = pos + 8; dataLen = Math.Min(size, b.Length - dataStart); break; }
                // Chunks are padded to even length, so an odd size skips one extra byte: size 17
                // advances pos by 8 + 17 + 1 = 26.
                pos += 8 + size + (size & 1);
            }
            if (dataStart < 0) throw new Exception("в wav нет данных");
            // The data length was clamped to the bytes actually present; two bytes per sample, an
            // odd trailing byte is dropped, and dividing by 32768 maps -32768..32767 to -1..about
            // 0.99997.
            int n = dataLen / 2;
            var samples = new float[n];
            for (int i = 0; i < n; i++)
                samples[i] = BitConverter.ToInt16(b, dataStart + i * 2) / 32768f;

            // Length is in frames, samples divided by channels; interleaved stereo samples go into
            // SetData unchanged.
            var clip = AudioClip.Create(name, n / channels, channels, rate, false);
            MethodInfo set = typeof(AudioClip).GetMethod("SetData",
                    new Type[] { typeof(float[]), typeof(int) });
            if (set == null) throw new Exception("AudioClip.SetData не найден");
            set.Invoke(clip, new object[] { samples, 0 });
            return clip;
        }
    }

    // Стая дельфинов, спутницы корабля
    public static class DolphinFx
    {
        // На корабле под всеми парусами, в океане, в ясную погоду -- 80%
        private const float Chance = 0.8f;
        // Отладка: дельфины без всех условий
        private static bool _force;
        public static bool Force { get { return _force; } }

        /// <summary>
        /// Approach swims to the formation slot, Cruise holds it and leaps, Leave veers off and
        /// dives until the dolphin is destroyed.
        /// </summary>
        private enum St { Approach, Cruise, Leave }
        /// <summary>
        /// Per-dolphin state; the GameObject carries renderer and audio source, while Mesh is
        /// created separately and destroyed explicitly in Destroy.
        /// </summary>
        private class Dolphin
        {
            public GameObject Go;
            public Mesh Mesh;
            /// <summary>
            /// Scratch vertex buffer reused by Animate every frame, same length as
            /// DolphinAssets.Verts.
            /// </summary>
            public Vector3[] Cur;
            public AudioSource Src;
            public St State;
            public Vector3 Flat;                    // горизонтальное положение, без качки
            public float SlotX, SlotZ;              // место в строю относительно корабля
            /// <summary>
            /// Random offset 0..10 that desynchronises sway, surfacing rhythm and body wave between
            /// pod members.
            /// </summary>
            public float Phase;
            public float NextLeap;
            /// <summary>
            /// LeapT is -1 when not leaping; otherwise seconds into the current leap of length
            /// LeapDur and height LeapH.
            /// </summary>
            public float LeapT = -1f, LeapDur, LeapH;
            public float LeaveT, LeaveDelay;
            /// <summary>
            /// Previous frame's Flat; the difference from Flat gives the heading used for rotation.
            /// </summary>
            public Vector3 LastFlat;
            public Quaternion Rot = Quaternion.identity;
        }
        // Капли от выныривания: просто падают и гаснут
        private class Drop
        {
            /// <summary>
            /// Transform of a collider-less sphere; Vel is integrated with gravity in UpdateDrops,
            /// and WaterY is the splash height below which a falling drop is removed.
            /// </summary>
            public Transform T;
            public Vector3 Vel;
            public float Age, Life, Size, WaterY;
        }
        /// <summary>
        /// Drops live independently of the pod and survive Clear; UpdateDrops runs on every Tick.
        /// </summary>
        private static readonly List<Drop> _drops = new List<Drop>();

        private static readonly List<Dolphin> _pod = new List<Dolphin>();
        public static bool Active { get { return _pod.Count > 0; } }

        /// <summary>
        /// _podEnd is when an unprompted departure starts; _nextClicks is the next idle click
        /// attempt.
        /// </summary>
        private static float _podEnd, _nextClicks;
        private static bool _leaving;
        /// <summary>
        /// _okTime counts seconds of unbroken good conditions; _spawnAt is 0 when no spawn is
        /// scheduled, otherwise the scheduled time; _rollAt blocks a new chance roll until it
        /// passes; _nextCheck throttles Conditions to once per second.
        /// </summary>
        private static float _okTime, _spawnAt, _rollAt, _nextCheck;
        /// <summary>
        /// Cached results of the last Conditions call, reused by the frames in between.
        /// </summary>
        private static bool _cond;
        private static Ship _ship;
        /// <summary>
        /// Only the first exception is logged, so a recurring error does not fill the log every
        /// frame.
        /// </summary>
        private static bool _failedOnce;

        /// <summary>
        /// Looked up by name through AccessTools; when a method does not exist the field is null
        /// and callers fall back.
        /// </summary>
        private static readonly MethodInfo ControlledShipM =
            AccessTools.Method(typeof(Player), "GetControlledShip");
        private static readonly MethodInfo WaterLevelM =
            AccessTools.Method(typeof(Floating), "GetWaterLevel");

        /// <summary>
        /// Called per frame with the local player; a null player does nothing at all, not even drop
        /// updates.
        /// </summary>
        public static void Tick(Player lp)
        {
            if (lp == null) return;
            try
            {
                UpdateDrops(Time.deltaTime);
                if (Time.time >= _nextCheck)
                {
                    _nextCheck = Time.time + 1.0f;
                    _cond = Conditions(lp, out _ship);
                }
                float dt = Time.deltaTime;
                // Any failed check resets both the streak and a pending spawn, so spawning needs
                // an unbroken run of good conditions.
                if (_cond) _okTime += dt;
                else { _okTime = 0f; _spawnAt = 0f; }

                if (_pod.Count == 0)
                {
                    // After 8 s of good conditions (1 s when forced) and once _rollAt has passed,
                    // a roll succeeds with Chance and schedules the pod 5-30 s later; a miss
                    // blocks rolls for 60-150 s. Example: conditions met at t=100, roll at t≈108
                    // succeeds with delay 12, pod appears at t≈120 if conditions still hold.
                    if (_cond && _spawnAt == 0f)
                    {
                        if (_okTime >= (_force ? 1.0f : 8f))
                        {
                            if (_force || Time.time >= _rollAt)
                            {
                                if (_force || UnityEngine.Random.value < Chance)
                                    _spawnAt = Time.time + (_force ? 1.0f : UnityEngine.Random.Range(5f, 30f));
                                else
                                    _rollAt = Time.time + UnityEngine.Random.Range(60f, 150f);
                            }
                        }
                    }
                    // Skipped while SharkFx or WhaleFx is Active; _spawnAt stays set, so the spawn
                    // fires once both clear, provided conditions still hold.
                    if (_spawnAt > 0f && Time.time >= _spawnAt && _cond && _ship != null &&
                        !SharkFx.Active && !WhaleFx.Active)
                    {
                        // Cleared first, so each scheduled spawn is attempted once; if assets
                        // failed, Ensure keeps returning false through Failed.
                        _spawnAt = 0f;
                        if (DolphinAssets.Ensure()) SpawnPod(_ship);
                    }
                    // While no pod exists nothing else runs this frame.
                    return;
                }

                // Departure starts once, when conditions fail, the ship is lost or _podEnd passes;
                // each dolphin gets a random 0-1.2 s delay so they do not peel off in unison.
                if (!_leaving && (!_cond || _ship == null || Time.time >= _podEnd))
                {
                    _leaving = true;
                    foreach (var d in _pod)
                    { d.State = St.Leave; d.LeaveT = 0f; d.LeaveDelay = UnityEngine.Random.Range(0f, 1.2f); }
                }
                UpdatePod(dt);
            }
            catch (Exception e)
            {
                if (!_failedOnce)
                {
                    _failedOnce = true;
                    Debug.LogWarning("ValheimRogue: дельфины: " + e.Message + "\n" + e.StackTrace);
                }
                // The whole pod is torn down; scheduling fields keep their values, so a later
                // spawn is still possible.
                Clear();
            }
        }

        private static float _nextDiag;
        private static bool _loggedWater;

        /// <summary>
        /// True only for a ship whose sail setting is Full, absolute speed at least 3, in the Ocean
        /// biome and with GoodWeather; enum values are compared by their ToString names. With Force
        /// only a ship is needed.
        /// </summary>
        private static bool Conditions(Player lp, out Ship ship)
        {
            ship = FindShip(lp);
            if (ship == null) return false;
            if (_force) return true;
            string rig = ship.GetSpeedSetting().ToString();
            string biome = Heightmap.FindBiome(ship.transform.position).ToString();
            bool good = GoodWeather();
            float speed = Mathf.Abs(ship.GetSpeed());
            bool ok = rig == "Full" && speed >= 3f && biome == "Ocean" && good;
            // Diagnostic line at most every 20 s.
            if (Time.time >= _nextDiag)
            {
                _nextDiag = Time.time + 20f;
                Debug.Log("ValheimRogue: дельфины, корабль найден: паруса " + rig + ", скорость "
                    + speed.ToString("0.0") + ", биом " + biome + ", погода \"" + WeatherName()
                    + "\" ясная " + good + " -> " + (ok ? "условия выполнены" : "условия не выполнены"));
            }
            return ok;
        }

        // Управляемый корабль, иначе тот, на котором стоит игрок, иначе локальный.
        public static Ship FindShip(Player lp)
        {
            Ship ship = null;
            // Reflection failures are swallowed, so a missing or throwing method just falls
            // through to the next source.
            try { if (ControlledShipM != null) ship = ControlledShipM.Invoke(lp, null) as Ship; }
            catch { }
            if (ship == null) ship = lp.GetStandingOnShip();
            if (ship == null) ship = Ship.GetLocalShip();
            return ship;
        }

        private static string WeatherName()
        {
            try
            {
                // Used only for the diagnostic log; any failure yields "?".
                var env = EnvMan.instance.GetCurrentEnvironment();
                return env == null ? "?" : env.m_name;
            }
            catch { return "?"; }
        }

        // Без погоды или без имени -- считать подходящей.
        // Иначе ясная -- когда имя содержит clear и ни одного из слов ниже.
        public static bool GoodWeather()
        {
            var env = EnvMan.instance;
            if (env == null) return true;
            var cur = env.GetCurrentEnvironment();
            if (cur == null || string.IsNullOrEmpty(cur.m_name)) return true; // пусто: считать подходящей
            string n = cur.m_name.ToLower();
            // Substring match on the lowercased name, bad words first: "Clear" gives true,
            // "LightRain" false at rain, "Heath" false because clear is absent.
            foreach (var bad in new[] { "storm", "rain", "snow", "fog", "mist", "ash", "swamp", "dark" })
                if (n.Contains(bad)) return false;
            return n.Contains("clear");
        }
        public static float WaterY(Vector3 p)
        {
            // Falls back to the zone's flat water level, or 30 without ZoneSystem.
            float def = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            float real = def;
            try
            {
                if (WaterLevelM != null)
                {
                    // GetWaterLevel is invoked with one or two arguments to match the signature
                    // found, null for the second; a result at or below -1000 counts as no reading
                    // and the flat level is kept.
                    int n = WaterLevelM.GetParameters().Length;
                    object[] args = n == 2 ? new object[] { p, null } : new object[] { p };
                    float v = (float)WaterLevelM.Invoke(null, args); // статический метод
                    if (v > -1000f) real = v;
                }
            }
            catch { }
            // Logs only the first reading, as a one-time diagnostic.
            if (!_loggedWater)
            {
                _loggedWater = true;
                Debug.Log("ValheimRogue: дельфины, уровень воды " + real.ToString("0.00")
                    + " (ровный " + def.ToString("0.00") + ", точка y=" + p.y.ToString("0.00") + ")");
            }
            return real;
        }

        private static void SpawnPod(Ship ship)
        {
            // Integer Range excludes the upper bound, so the pod has 2-4 dolphins.
            int n = UnityEngine.Random.Range(2, 5);
            Transform st = ship.transform;
            // Ship forward flattened onto the horizontal plane; right is perpendicular to it on
            // the same plane.
            Vector3 fwd = Vector3.ProjectOnPlane(st.forward, Vector3.up).normalized;
            Vector3 right = Vector3.Cross(Vector3.up, fwd);
            float side = UnityEngine.Random.value < 0.5f ? 1f : -1f;

            for (int i = 0; i < n; i++)
            {
                // Even indices take the chosen side, odd the other, and each further pair sits 3.5
                // farther out: with side +1, i=0 at +6..10, i=1 at -6..10, i=2 at +9.5..13.5, i=3
                // at -9.5..13.5.
                float s = (i % 2 == 0) ? side : -side;
                var d = Create();
                d.SlotX = s * (UnityEngine.Random.Range(6f, 10f) + (i / 2) * 3.5f);
                d.SlotZ = UnityEngine.Random.Range(-4f, 8f);
                d.Phase = UnityEngine.Random.Range(0f, 10f);
                d.NextLeap = Time.time + UnityEngine.Random.Range(6f, 16f);
                // Starts 45-70 out on its slot's side and 5-40 ahead, well away from the slot, so
                // the Approach swim is visible.
                Vector3 baseFlat = st.position + right * (s * UnityEngine.Random.Range(45f, 70f))
                    + fwd * UnityEngine.Random.Range(5f, 40f);
                d.Flat = baseFlat; d.LastFlat = baseFlat;
                d.State = St.Approach;
                _pod.Add(d);
            }
            _leaving = false;
            // The pod stays 70-160 s before leaving on its own; first idle clicks come after 4-9
            // s.
            _podEnd = Time.time + UnityEngine.Random.Range(70f, 160f);
            _nextClicks = Time.time + UnityEngine.Random.Range(4f, 9f);
            Debug.Log("ValheimRogue: дельфины, стая из " + n);
        }

        /// <summary>
        /// Builds one dolphin with its own dynamic mesh so each can be deformed independently; it
        /// reads Verts, Tris and Mats directly, so Ensure must have succeeded.
        /// </summary>
        private static Dolphin Create()
        {
            var d = new Dolphin();
            d.Go = new GameObject("BioDolphin");
            var mf = d.Go.AddComponent<MeshFilter>();
            var mr = d.Go.AddComponent<MeshRenderer>();
            d.Mesh = new Mesh();
            d.Mesh.MarkDynamic();
            d.Mesh.vertices = DolphinAssets.Verts;   // присвоение копирует массив
            d.Mesh.subMeshCount = 2;
            d.Mesh.SetTriangles(DolphinAssets.Tris[0], 0);
            d.Mesh.SetTriangles(DolphinAssets.Tris[1], 1);
            d.Mesh.RecalculateNormals();
            mf.sharedMesh = d.Mesh;
            // All dolphins share the two materials: submesh 0 gets the back colour and submesh 1
            // the belly colour.
            mr.sharedMaterials = DolphinAssets.Mats;
            d.Cur = new Vector3[DolphinAssets.Verts.Length];

            d.Src = d.Go.AddComponent<AudioSource>();
            d.Src.playOnAwake = false;
            // Fully 3D sound, attenuating logarithmically between 4 and 45, with no Doppler pitch
            // shift.
            d.Src.spatialBlend = 1f;
            d.Src.rolloffMode = AudioRolloffMode.Logarithmic;
            d.Src.minDistance = 4f; d.Src.maxDistance = 45f;
            d.Src.dopplerLevel = 0f; d.Src.volume = 0.4f;
            return d;
        }

        /// <summary>
        /// Moves every dolphin in the horizontal plane, places it at water height plus a
        /// state-dependent offset, orients it along its motion and deforms its mesh. The loop runs
        /// backwards so RemoveAt does not skip entries.
        /// </summary>
        private static void UpdatePod(float dt)
        {
            Ship ship = _ship;
            // Defaults if the ship is gone: world axes, origin and speed 6, so leaving dolphins
            // still move.
            Vector3 fwd = new Vector3(0f, 0f, 1f), right = new Vector3(1f, 0f, 0f);
            Vector3 shipPos = Vector3.zero;
            float shipSpeed = 6f;
            if (ship != null)
            {
                Transform st = ship.transform;
                fwd = Vector3.ProjectOnPlane(st.forward, Vector3.up).normalized;
                right = Vector3.Cross(Vector3.up, fwd);
                shipPos = st.position;
                // Speed has a floor of 4, so the pod keeps swimming and animating when the ship
                // slows.
                shipSpeed = Mathf.Max(4f, Mathf.Abs(ship.GetSpeed()));
            }
            float t = Time.time;

            for (int k = _pod.Count - 1; k >= 0; k--)
            {
                Dolphin d = _pod[k];
                // A GameObject destroyed elsewhere drops the entry without calling Destroy.
                if (d.Go == null) { _pod.RemoveAt(k); continue; }

                // Slot relative to the ship with slow sinusoidal drift of ±1.2 sideways and ±2
                // fore-aft, offset per dolphin by Phase.
                Vector3 formation = shipPos + right * (d.SlotX + Mathf.Sin(t * 0.6f + d.Phase) * 1.2f)
                                            + fwd * (d.SlotZ + Mathf.Sin(t * 0.35f + d.Phase * 2f) * 2f);
                // Water is sampled at the dolphin's own x and z with a fixed y of 30.
                float level = WaterY(new Vector3(d.Flat.x, 30f, d.Flat.z));
                float vert = 0f, vy = 0f;

                if (d.State == St.Approach)
                {
                    Vector3 to = formation - d.Flat; to.y = 0f;
                    float remaining = to.magnitude;
                    // At least 9 and 1.35 times ship speed, so dolphins catch up; the step is
                    // capped at the remaining distance to avoid overshoot. Within 4 they switch to
                    // Cruise with a 70% chance of clicks.
                    float sp = Mathf.Max(shipSpeed * 1.35f, 9f);
                    d.Flat += to.normalized * Mathf.Min(remaining, sp * dt);
                    if (remaining < 4f) { d.State = St.Cruise; MaybeSound(d, DolphinAssets.Clicks, 0.7f); }
                    // Period 1/0.6 ≈ 1.67 s: during the first 30% of each cycle the body rises in
                    // a sine hump from -1 to -0.1, otherwise it stays 1 below the surface.
                    float cyc = Mathf.Repeat(t * 0.6f + d.Phase, 1f);
                    vert = -1f + (cyc < 0.3f ? 0.9f * Mathf.Sin(Mathf.PI * cyc / 0.3f) : 0f);
                }
                else if (d.State == St.Cruise)
                {
                    // Frame-rate independent smoothing: each second about 95% (1 - e^-3) of the
                    // gap to the slot closes.
                    d.Flat = Vector3.Lerp(d.Flat, formation, 1f - Mathf.Exp(-dt * 3f));
                    // Leap start: splash at the water line, 40% chance of the cry, duration
                    // 1.1-1.6 s and height 1.6-3.2.
                    if (d.LeapT < 0f && t >= d.NextLeap)
                    {
                        d.LeapT = 0f;
                        d.LeapDur = UnityEngine.Random.Range(1.1f, 1.6f);
                        d.LeapH = UnityEngine.Random.Range(1.6f, 3.2f);
                        Splash(new Vector3(d.Flat.x, level, d.Flat.z));
                        MaybeSound(d, DolphinAssets.Cry, 0.4f);
                    }
                    if (d.LeapT >= 0f)
                    {
                        // Parabola vert = -1 + 4h·u(1-u) peaks at u = 0.5 at LeapH - 0.2: LeapH 2
                        // gives h 2.8 and a peak of 1.8. vy is its time derivative, used only to
                        // pitch the body.
                        float u = d.LeapT / d.LeapDur;
                        float h = d.LeapH + 0.8f;
                        vert = -1f + 4f * h * u * (1f - u);
                        vy = 4f * h * (1f - 2f * u) / d.LeapDur;
                        d.LeapT += dt;
                        // Landing splash and a new wait of 5-14 s before the next leap.
                        if (d.LeapT >= d.LeapDur)
                        {
                            d.LeapT = -1f;
                            d.NextLeap = t + UnityEngine.Random.Range(5f, 14f);
                            Splash(new Vector3(d.Flat.x, level, d.Flat.z));
                        }
                    }
                    else
                    {
                        // Period 2 s, reaching the surface (vert 0) during the first third of each
                        // cycle.
                        float cyc = Mathf.Repeat(t * 0.5f + d.Phase, 1f);
                        vert = -1f + (cyc < 0.33f ? 1f * Mathf.Sin(Mathf.PI * cyc / 0.33f) : 0f);
                    }
                }
                else // Leave
                {
                    // For LeaveDelay the dolphin keeps ship speed along fwd; over the next 3.5 s
                    // velocity blends to half ship speed plus 4 outward on its slot's side and
                    // slightly astern, while over 5.5 s it sinks to 8 below the surface. It is
                    // destroyed after 7.5 s.
                    d.LeaveT += dt;
                    float start = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((d.LeaveT - d.LeaveDelay) / 3.5f));
                    // сначала плывут вместе с кораблём, затем отворачивают в сторону
                    Vector3 away = right * Mathf.Sign(d.SlotX) * 0.8f - fwd * 0.3f;
                    Vector3 swimVel = Vector3.Lerp(fwd * shipSpeed, fwd * shipSpeed * 0.5f + away.normalized * 4f, start);
                    d.Flat += swimVel * dt;
                    float dep = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((d.LeaveT - d.LeaveDelay) / 5.5f));
                    vert = -1f - dep * 7f;
                    if (d.LeaveT > 7.5f) { Destroy(d); _pod.RemoveAt(k); continue; }
                }

                Vector3 pos = new Vector3(d.Flat.x, level + vert, d.Flat.z);

                // курс -- по вектору скорости, без боковых кренов
                Vector3 move = d.Flat - d.LastFlat; move.y = 0f;
                // Heading comes from this frame's displacement; if it moved less than about 0.003,
                // ship forward is used.
                Vector3 hdir = move.sqrMagnitude > 1e-5f ? move.normalized : fwd;
                d.LastFlat = d.Flat;
                // Horizontal magnitude only weights pitch against vy: a larger hspeed flattens the
                // nose-up and nose-down angle of a leap.
                float hspeed = (d.State == St.Cruise) ? shipSpeed : Mathf.Max(shipSpeed, 6f);
                Vector3 v3 = new Vector3(hdir.x * hspeed, vy, hdir.z * hspeed).normalized;
                // While leaving, pitch follows the dive instead: the downward component eases to
                // -1.2 over 4 s after the delay.
                if (d.State == St.Leave)
                    v3 = new Vector3(hdir.x * hspeed,
                        -1.2f * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((d.LeaveT - d.LeaveDelay) / 4f)),
                        hdir.z * hspeed).normalized;
                Quaternion look = Quaternion.LookRotation(v3, Vector3.up);
                // Exponential slerp toward the target, turning more slowly while leaving.
                d.Rot = Quaternion.Slerp(d.Rot, look, 1f - Mathf.Exp(-dt * (d.State == St.Leave ? 2.5f : 6f)));
                d.Go.transform.SetPositionAndRotation(pos, d.Rot);
                Animate(d, t, shipSpeed);
            }

            // изредка поговорят сами с собой
            if (_pod.Count > 0 && t >= _nextClicks)
            {
                // A random pod member gets an attempt with chance 1, so only a missing Clicks clip
                // or source prevents the sound.
                _nextClicks = t + UnityEngine.Random.Range(10f, 22f);
                MaybeSound(_pod[UnityEngine.Random.Range(0, _pod.Count)], DolphinAssets.Clicks, 1f);
            }

            // Pod empty after removals: reset for the next spawn and block chance rolls for
            // 150-360 s.
            if (_pod.Count == 0)
            {
                _leaving = false;
                _rollAt = Time.time + UnityEngine.Random.Range(150f, 360f);
                _spawnAt = 0f;
            }
        }

        // Хребетная волна вдоль тела + изгиб хвоста
        private static void Animate(Dolphin d, float t, float spd)
        {
            // Each frame starts from the rest pose in Verts, so offsets never accumulate.
            Vector3[] v = DolphinAssets.Verts;
            float range = DolphinAssets.ZMax - DolphinAssets.ZMin;
            // Wave frequency follows ship speed, clamped to 4-9 rad/s: speed 6 gives 5.4.
            float freq = Mathf.Clamp(spd * 0.9f, 4f, 9f);
            float amp = d.LeapT >= 0f ? 0.25f : 0.38f;
            for (int i = 0; i < v.Length; i++)
            {
                // Amplitude grows with w squared, so the front barely moves and the far end swings
                // most; the -5w term lags phase along the body, so the wave travels toward larger
                // w. Amplitude is smaller mid-leap.
                float w = (DolphinAssets.ZMax - v[i].z) / range; // 0 у носа, 1 у хвостового основания
                Vector3 p = v[i];
                p.y += amp * w * w * Mathf.Sin(freq * t - 5f * w + d.Phase);
                d.Cur[i] = p;
            }
            d.Mesh.vertices = d.Cur;
            // Normals and bounds are recomputed after each deformation so lighting and culling
            // follow the moved vertices.
            d.Mesh.RecalculateNormals();
            d.Mesh.RecalculateBounds();
        }

        private static void MaybeSound(Dolphin d, AudioClip clip, float chance)
        {
            // chance is the probability of playing; pitch varies by up to ±8%.
            if (clip == null || d.Src == null || UnityEngine.Random.value > chance) return;
            d.Src.pitch = UnityEngine.Random.Range(0.92f, 1.08f);
            d.Src.PlayOneShot(clip);
        }

        // Брызги: несколько мелких сфер без коллайдеров, летят вверх и в стороны.
        private static Material _dropMat;
        /// <summary>
        /// Spawns 14-21 spheres at pos (Range excludes the upper bound); the spray material is
        /// created once and cached. Exceptions are swallowed, so a failing splash does not abort
        /// the caller's update.
        /// </summary>
        public static void Splash(Vector3 pos)
        {
            try
            {
                if (_dropMat == null) _dropMat = DolphinAssets.MakeSprayMat();
                if (_dropMat == null) return;
                int count = UnityEngine.Random.Range(14, 22);
                for (int i = 0; i < count; i++)
                {
                    var go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                    var col = go.GetComponent<Collider>();
                    // Collider removed so drops have no physical contact with anything.
                    if (col != null) UnityEngine.Object.Destroy(col);
                    go.GetComponent<Renderer>().sharedMaterial = _dropMat;

                    // Random direction around the full circle with horizontal speed 0.4-2.4 and
                    // 3-6.5 upward.
                    float a = UnityEngine.Random.Range(0f, 6.2832f);
                    float spread = UnityEngine.Random.Range(0.4f, 2.4f);
                    var drop = new Drop
                    {
                        T = go.transform,
                        Vel = new Vector3(Mathf.Cos(a) * spread,
                                          UnityEngine.Random.Range(3f, 6.5f),
                                          Mathf.Sin(a) * spread),
                        Life = UnityEngine.Random.Range(0.8f, 1.3f),
                        Size = UnityEngine.Random.Range(0.09f, 0.2f),
                        WaterY = pos.y,
                    };
                    drop.T.position = pos + new Vector3(UnityEngine.Random.Range(-0.4f, 0.4f), 0.05f,
                                                        UnityEngine.Random.Range(-0.4f, 0.4f));
                    drop.T.localScale = Vector3.one * drop.Size;
                    _drops.Add(drop);
                }
                if (DolphinAssets.SplashClip != null)
                    AudioSource.PlayClipAtPoint(DolphinAssets.SplashClip, pos, 0.35f);
            }
            catch { }
        }

        /// <summary>
        /// Euler integration with gravity 9.8 and linear shrink with age; a drop is destroyed when
        /// its life ends or when it is falling below its splash height. The loop runs backwards so
        /// RemoveAt does not skip entries.
        /// </summary>
        private static void UpdateDrops(float dt)
        {
            for (int i = _drops.Count - 1; i >= 0; i--)
            {
                var d = _drops[i];
                // Entries whose object was destroyed elsewhere are dropped.
                if (d.T == null) { _drops.RemoveAt(i); continue; }
                d.Age += dt;
                d.Vel.y -= 9.8f * dt;
                d.T.position += d.Vel * dt;
                float f = Mathf.Clamp01(1f - d.Age / d.Life);
                d.T.localScale = Vector3.one * (d.Size * f); // уменьшается к концу жизни
                if (d.Age >= d.Life || (d.Vel.y < 0f && d.T.position.y < d.WaterY))
                {
                    UnityEngine.Object.Destroy(d.T.gameObject);
                    _drops.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// A Mesh created with new Mesh is not freed along with its GameObject, so it is destroyed
        /// explicitly.
        /// </summary>
        private static void Destroy(Dolphin d)
        {
            if (d.Mesh != null) UnityEngine.Object.Destroy(d.Mesh);
            if (d.Go != null) UnityEngine.Object.Destroy(d.Go);
        }

        /// <summary>
        /// Removes all dolphins at once without the leave animation; drops and scheduling fields
        /// are untouched.
        /// </summary>
        private static void Clear()
        {
            foreach (var d in _pod) Destroy(d);
            _pod.Clear();
            _leaving = false;
        }
    }
}
