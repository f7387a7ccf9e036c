/*
 * Loads a shark mesh from embedded Base64 OBJ text and drives a single shark object in the water
 * around the player's ship. Tick checks the spawn conditions once a second and adds up how long
 * they hold. It then rolls a chance and schedules a spawn. Once the shark exists, Tick hands
 * control to UpdateShark, a state machine over a horizontal position with the states Approach,
 * Circle, Chase, Attack and Leave. UpdateShark places and rotates the object, then Animate bends a
 * copy of the vertices into a swim wave. Bite damages a swimming player and leaves blood spots
 * that UpdateBlood ages. All state is static, so at most one shark exists, and Remove resets it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimRogue
{
    // Акула. Подплывает издалека и кружит вокруг корабля; на полных парусах
    // или за плотом идёт следом, а плывущего игрока атакует укусами.
    //
    // Появляется только при выполнении условий:
    //   * глубина воды под кораблём не меньше 4 м,
    //   * ночь,
    //   * паруса не на Full и скорость корабля не меньше 1,
    //   * плот -- в любое время суток, при скорости не меньше 0.5.
    public static class SharkAssets
    {
        /// <summary>
        /// Applied to every parsed vertex after X is negated, so an OBJ vertex (1, 2, 3) becomes
        /// (-0.3, 0.6, 0.9).
        /// </summary>
        public const float Scale = 0.3f;

        /// <summary>
        /// Base vertices from Parse. Animate reads them each frame and writes the bent copy into
        /// its own buffer, so these stay unchanged.
        /// </summary>
        public static Vector3[] Verts;
        /// <summary>
        /// Two index arrays: element 0 feeds submesh 0 and element 1 feeds submesh 1, matching the
        /// order of Mats.
        /// </summary>
        public static int[][] Tris;
        /// <summary>
        /// Extent along Z after scaling; Animate uses it to place each vertex along the body.
        /// </summary>
        public static float ZMin, ZMax;
        public static Material[] Mats;     // 0 верх, 1 брюхо
        /// <summary>
        /// Ready and Failed latch the result, so the data is parsed at most once and a failed load
        /// is never retried.
        /// </summary>
        public static bool Ready;
        public static bool Failed;

        /// <summary>
        /// Returns true at once when already loaded and false forever after a failure. Otherwise it
        /// decodes, parses and builds materials, and any exception sets Failed.
        /// </summary>
        public static bool Ensure()
        {
            if (Ready) return true;
            if (Failed) return false;
            try
            {
                // Base64 to bytes, then UTF-8 to OBJ text.
                string text = System.Text.Encoding.UTF8.GetString(
                    Convert.FromBase64String(SharkData.ObjBase64));
                Parse(text);
                // Палитра: серый верх, светлое брюхо.
                Mats = new[]
                {
                    DolphinAssets.NewMat(new Color(0.30f, 0.36f, 0.42f)),
                    DolphinAssets.NewMat(new Color(0.78f, 0.80f, 0.82f)),
                };
                // A null material is turned into an exception so it reaches the same catch and
                // sets Failed.
                if (Mats[0] == null || Mats[1] == null)
                    throw new Exception("не найден шейдер для материала");
                Ready = true;
                Debug.Log("ValheimRogue: акула, модель загружена (" + Verts.Length + " вершин)");
            }
            catch (Exception e)
            {
                Failed = true;
                Debug.LogWarning("ValheimRogue: акула отключена: " + e.Message);
            }
            return Ready;
        }

        /// <summary>
        /// Reads only vertex, material and face lines and skips all others. A face goes to the list
        /// picked by the last usemtl line: a name ending in "Bottom" picks the bottom list, any
        /// other name picks the top list, and faces before any usemtl go to top.
        /// </summary>
        static void Parse(string text)
        {
            var verts = new List<Vector3>();
            var top = new List<int>();
            var bottom = new List<int>();
            List<int> cur = top;
            foreach (var raw in text.Split('\n'))
            {
                string line = raw.Trim();
                // The trailing space keeps "vn" and "vt" lines out.
                if (line.StartsWith("v "))
                {
                    // Ось X отражается.
                    string[] p = line.Split(new[] { ' ' },
                        StringSplitOptions.RemoveEmptyEntries);
                    verts.Add(new Vector3(
                        -float.Parse(p[1], System.Globalization.CultureInfo.InvariantCulture),
                        float.Parse(p[2], System.Globalization.CultureInfo.InvariantCulture),
                        float.Parse(p[3], System.Globalization.CultureInfo.InvariantCulture)) * Scale);
                }
                else if (line.StartsWith("usemtl"))
                    cur = line.EndsWith("Bottom") ? bottom : top;
                else if (line.StartsWith("f "))
                {
                    string[] p = line.Split(new[] { ' ' },
                        StringSplitOptions.RemoveEmptyEntries);
                    // One slot per vertex token, not counting the leading "f".
                    var idx = new int[p.Length - 1];
                    // Keeps only the part before the first slash and turns OBJ's 1-based index
                    // into 0-based, e.g. "f 5/2/1 6/3/1 7/4/1" gives 4, 5, 6.
                    for (int j = 1; j < p.Length; j++)
                        idx[j - 1] = int.Parse(p[j].Split('/')[0],
                            System.Globalization.CultureInfo.InvariantCulture) - 1;
                    // Порядок обхода зеркален (X отрицательно), поэтому тройки
                    // разворачиваются.
                    for (int v = 1; v < idx.Length - 1; v++)
                    {
                        // Fan triangulation with the last two indices swapped: a quad a,b,c,d
                        // gives (a,c,b) and (a,d,c).
                        cur.Add(idx[0]); cur.Add(idx[v + 1]); cur.Add(idx[v]);
                    }
                }
            }
            Verts = verts.ToArray();
            Tris = new[] { top.ToArray(), bottom.ToArray() };
            // Computed over the scaled vertices, so the bounds are in model units.
            ZMin = float.MaxValue; ZMax = float.MinValue;
            foreach (var v in Verts)
            {
                if (v.z < ZMin) ZMin = v.z;
                if (v.z > ZMax) ZMax = v.z;
            }
        }
    }

    public static class SharkFx
    {
        /// <summary>
        /// Chance that a roll schedules a spawn. When the roll fails, the next roll waits 90–200 s.
        /// </summary>
        private const float Chance = 0.7f;
        /// <summary>
        /// Vertical offsets below the water surface: FinUp when finUp is true, FinDown otherwise.
        /// </summary>
        private const float FinUp = -0.7f;
        private const float FinDown = -1.7f;
        /// <summary>
        /// Radius of the eight-point probe in NearShore.
        /// </summary>
        private const float ShoreDist = 15f;
        /// <summary>
        /// Minimum water height above the ground under the ship.
        /// </summary>
        private const float MinDepth = 4f;

        /// <summary>
        /// A non-null _go is what marks the shark as present; _mesh and _cur belong to it.
        /// </summary>
        private static GameObject _go;
        private static Mesh _mesh;
        private static Vector3[] _cur;
        private enum St { Approach, Circle, Chase, Attack, Leave }
        private static St _state;
        /// <summary>
        /// Horizontal position that the states move. The height drawn is computed from the water
        /// each frame, and _lastFlat holds the previous frame's value for heading and leave
        /// velocity.
        /// </summary>
        private static Vector3 _flat, _lastFlat;
        /// <summary>
        /// Angle in radians of the shark's point on the ring around the ship.
        /// </summary>
        private static float _angle;
        /// <summary>
        /// _dir is the circling direction (±1) and is also used for the side-step while resting in
        /// Attack. _phase offsets the wobble and swim-wave sines.
        /// </summary>
        private static float _dir = 1f, _phase;
        private static float _chaseT, _leaveT;
        /// <summary>
        /// Next time a dive starts in Circle, and the time the current dive ends.
        /// </summary>
        private static float _nextDive;
        private static float _diveUntil;
        /// <summary>
        /// Smoothed vertical offset from the water surface.
        /// </summary>
        private static float _yOff = FinDown;
        private static Quaternion _rot = Quaternion.identity;
        /// <summary>
        /// Ship speed setting as text, compared with "Full".
        /// </summary>
        private static string _setting = "";
        /// <summary>
        /// Copied from _isRaft at spawn, so the raft chase behaviour stays fixed for this shark's
        /// life.
        /// </summary>
        private static bool _raft;
        private static float _atkDmg;           // 15% текущего ХП (если больше 100) или плоский удар 20

        // Цикл атаки: подкрасться к игроку -> рывок с укусом ->
        // отход -> снова подкрадывание.
        private static float _biteCool;        // 0 = можно атаковать, >0 = перезарядка
        private static float _lunge;           // >0 = идёт рывок (0 = готов)
        private static float _notSwimT;        // сколько секунд игрок не плывёт
        private static bool _lungeHit;         // укус этого рывка уже нанесён
        /// <summary>
        /// Set when a lunge starts and kept for it; it is also the hit direction.
        /// </summary>
        private static Vector3 _lungeDir;
        private const float BiteFraction = 0.15f;  // 15% от ХП
        private const float BiteFlat = 20f;     // плоский удар при малом ХП

        /// <summary>
        /// _okTime counts seconds the conditions have held before a spawn. _badTime counts seconds
        /// after spawn with neither conditions nor a swimming player.
        /// </summary>
        private static float _okTime, _badTime;
        /// <summary>
        /// _spawnAt is the scheduled spawn time (0 = none), _rollAt the earliest next chance roll,
        /// and _nextCheck and _nextDiag throttle Conditions and its log.
        /// </summary>
        private static float _spawnAt, _rollAt, _nextCheck, _nextDiag;
        private static bool _cond;
        /// <summary>
        /// When true, spawning needs only depth, 1 s of held conditions and a 1 s delay, with no
        /// chance roll.
        /// </summary>
        private static bool _force;
        /// <summary>
        /// Only the first exception is logged.
        /// </summary>
        private static bool _failedOnce;
        /// <summary>
        /// Refreshed by Conditions once a second and read by Spawn and UpdateShark.
        /// </summary>
        private static Ship _ship;
        private static bool _isRaft;
        private static float _speed;
        public static bool Active { get { return _go != null; } }

        /// <summary>
        /// Runs every frame. Blood spots are aged before anything else, so they keep fading after
        /// the shark is gone.
        /// </summary>
        public static void Tick(Player lp)
        {
            if (lp == null) return;
            try
            {
                float dt = Time.deltaTime;
                UpdateBlood(dt);
                // Conditions queries ground height and may log, so it runs once a second rather
                // than every frame.
                if (Time.time >= _nextCheck)
                {
                    _nextCheck = Time.time + 1f;
                    _cond = Conditions(lp);
                }
                if (_go == null)
                {
                    // Failing conditions also cancel a pending spawn.
                    if (_cond) _okTime += dt; else { _okTime = 0f; _spawnAt = 0f; }
                    // Example: the conditions hold for 10 s and _rollAt has passed; a random value
                    // of 0.5 is below 0.7, so the spawn is set 8–30 s ahead. Checking _spawnAt ==
                    // 0 stops it being rescheduled every frame.
                    if (_cond && _spawnAt == 0f && _okTime >= ((_force) ? 1f : 10f))
                    {
                        if (_force || Time.time >= _rollAt)
                        {
                            if (_force || UnityEngine.Random.value < Chance)
                                _spawnAt = Time.time + (_force ? 1f : UnityEngine.Random.Range(8f, 30f));
                            else
                                _rollAt = Time.time + UnityEngine.Random.Range(90f, 200f);
                        }
                    }
                    // Во время спавна акулы не должен быть ни дельфин, ни кит.
                    if (_spawnAt > 0f && Time.time >= _spawnAt && _cond
                        && !DolphinFx.Active && !WhaleFx.Active)
                    {
                        // Cleared before Ensure, so a failed asset load is not attempted again
                        // each frame.
                        _spawnAt = 0f;
                        if (SharkAssets.Ensure()) Spawn();
                    }
                    return;
                }

                bool swim = lp.IsSwimming() && !lp.IsDead();
                // Grows only while the conditions fail and the player is not swimming.
                if (_cond || swim) _badTime = 0f; else _badTime += dt;
                // Leaves when there is no ship, or after 6 s of bad time. This never happens while
                // the player swims, during Attack, or when already leaving.
                if (_state != St.Leave && _state != St.Attack && !swim
                    && (_ship == null || _badTime > 6f))
                    StartLeave();
                UpdateShark(dt);
            }
            catch (Exception e)
            {
                // Any exception removes the shark, and Remove pushes the next roll 180–420 s
                // ahead.
                if (!_failedOnce)
                {
                    _failedOnce = true;
                    Debug.LogWarning("ValheimRogue: акула: " + e.Message + "\n" + e.StackTrace);
                }
                Remove();
            }
        }

        /// <summary>
        /// Also refreshes _ship, _isRaft, _setting and _speed. The rules in order: force needs only
        /// depth; a raft needs depth and speed 0.5 at any hour; anything else needs night. While a
        /// shark exists the speed floor drops to 0.3 and the sail setting is ignored, so setting
        /// sails to Full does not end its conditions.
        /// </summary>
        static bool Conditions(Player lp)
        {
            _ship = DolphinFx.FindShip(lp);
            if (_ship == null) return false;
            Vector3 sp = _ship.transform.position;
            // A raft is detected by a case-insensitive "raft" in the object name.
            _isRaft = _ship.gameObject.name.ToLower().Contains("raft");
            _setting = _ship.GetSpeedSetting().ToString();
            _speed = Mathf.Abs(_ship.GetSpeed());

            // Water height minus ground height, both taken at the ship's position.
            float depth = DolphinFx.WaterY(sp)
                - ZoneSystem.instance.GetGroundHeight(sp);
            bool deepEnough = depth >= MinDepth;

            // Counts as not night when EnvMan has no instance.
            bool night = EnvMan.instance != null && EnvMan.IsNight();
            bool ok;
            if (_force) ok = deepEnough;
            else if (_isRaft) ok = deepEnough && _speed >= 0.5f;
            else if (!night) ok = false;
            else if (_go != null) ok = deepEnough && _speed >= 0.3f;
            else ok = deepEnough && _setting != "Full" && _speed >= 1f;

            // Logs the inputs and the verdict at most every 30 s.
            if (Time.time >= _nextDiag && _ship != null)
            {
                _nextDiag = Time.time + 30f;
                Debug.Log("ValheimRogue: акула, корабль: " + _ship.gameObject.name
                    + ", плот " + _isRaft + ", паруса " + _setting
                    + ", скорость " + _speed.ToString("0.0")
                    + ", глубина " + depth.ToString("0.0")
                    + ", ночь " + night
                    + " -> " + (ok ? "условия выполнены" : "условия не выполнены"));
            }
            return ok;
        }

        static float Ground(Vector3 p)
        {
            return ZoneSystem.instance.GetGroundHeight(p);
        }

        /// <summary>
        /// Samples eight points 45° apart on a 15 m circle, then the centre. The result is true if
        /// any ground is higher than 1 m below the water level wy; with wy = 30, ground at 29.5
        /// counts. The caller takes wy at the shark's position, not at p.
        /// </summary>
        static bool NearShore(Vector3 p, float wy)
        {
            for (int k = 0; k < 8; k++)
            {
                float a = k * Mathf.PI / 4f;
                Vector3 q = p + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * ShoreDist;
                if (Ground(q) > wy - 1f) return true;
            }
            return Ground(p) > wy - 1f;
        }

        /// <summary>
        /// Needs Ensure to have returned true and a non-null _ship. It places the shark 45–60 m
        /// from the ship on a random heading and reuses that heading as the ring angle, so Approach
        /// swims to the ring point on its own side.
        /// </summary>
        static void Spawn()
        {
            Transform ship = _ship.transform;
            // 6.2832 is roughly 2π.
            float heading = UnityEngine.Random.Range(0f, 6.2832f);
            _angle = heading;
            _dir = UnityEngine.Random.value < 0.5f ? 1f : -1f;
            _flat = ship.position + new Vector3(Mathf.Cos(heading), 0f,
                Mathf.Sin(heading)) * UnityEngine.Random.Range(45f, 60f);
            _lastFlat = _flat;
            _phase = UnityEngine.Random.Range(0f, 10f);
            _state = St.Approach;
            _chaseT = 0f; _leaveT = 0f;
            _yOff = FinDown;
            _nextDive = Time.time + UnityEngine.Random.Range(20f, 40f);
            _diveUntil = 0f;
            _raft = _isRaft;

            DolphinAssets.Ensure();
            _go = new GameObject("BioShark");
            var mf = _go.AddComponent<MeshFilter>();
            var mr = _go.AddComponent<MeshRenderer>();
            _mesh = new Mesh();
            // Marked dynamic because Animate rewrites the vertices every frame.
            _mesh.MarkDynamic();
            _mesh.vertices = SharkAssets.Verts;
            _mesh.subMeshCount = 2;
            _mesh.SetTriangles(SharkAssets.Tris[0], 0);
            _mesh.SetTriangles(SharkAssets.Tris[1], 1);
            _mesh.RecalculateNormals();
            mf.sharedMesh = _mesh;
            // The material order matches the submesh order set above.
            mr.sharedMaterials = SharkAssets.Mats;
            _cur = new Vector3[SharkAssets.Verts.Length];
            Debug.Log("ValheimRogue: акула появилась (плот " + _isRaft + ")");
        }

        /// <summary>
        /// Resetting _leaveT restarts the sinking and the 9 s removal timer.
        /// </summary>
        static void StartLeave()
        {
            _state = St.Leave; _leaveT = 0f;
        }

        /// <summary>
        /// Picks a horizontal target by state, applies the shore check, then sets height, rotation
        /// and swim wave. Without a ship, the shark's own position and world forward stand in for
        /// the ship's position and heading.
        /// </summary>
        static void UpdateShark(float dt)
        {
            if (_go == null) return;
            float t = Time.time;
            Transform ship = _ship != null ? _ship.transform : null;
            Vector3 sp = ship != null ? ship.position : _flat;
            Vector3 fwd = ship != null
                ? Vector3.ProjectOnPlane(ship.forward, Vector3.up).normalized : Vector3.forward;
            Vector3 right = Vector3.Cross(Vector3.up, fwd);
            // Speeds scale with the ship's speed, with a floor of 1 so a slow ship still gives
            // usable speeds.
            float v = Mathf.Max(_speed, 1f);
            // Water height at the shark's horizontal position, also used for every shore check
            // this frame.
            float wy = DolphinFx.WaterY(new Vector3(_flat.x, 30f, _flat.z));

            float swim = 6f;
            bool finUp = true;

            // Атака: игрок плывёт рядом и не у берега.
            Player lp = Player.m_localPlayer;
            bool playerSwims = lp != null && !lp.IsDead() && lp.IsSwimming();
            // A swimming player within 80 m and away from shore pulls the shark into Attack. A
            // leaving shark can still turn back during its first 10 s.
            if (playerSwims && _state != St.Attack
                && (_state != St.Leave || _leaveT < 10f)
                && Vector3.Distance(lp.transform.position, _flat) < 80f
                && !NearShore(lp.transform.position, wy))
            {
                // 15% текущего хп, а при хп не больше 100 -- плоский удар
                float hp = lp.GetHealth();
                // Example: 150 HP gives 22.5 damage; 80 HP gives the flat 20.
                _atkDmg = hp > 100f ? hp * BiteFraction : BiteFlat;
                _state = St.Attack;
                _biteCool = 0f;
                _lunge = 0f;
                _notSwimT = 0f;
                Debug.Log("ValheimRogue: акула атакует, укус " + _atkDmg.ToString("0.0"));
            }

            // Переключение между кружением и преследованием
            bool full = _raft || _setting == "Full";
            // Only a non-raft shark drops back from Chase to Circle.
            if (_state == St.Circle && full) { _state = St.Chase; _chaseT = 0f; }
            else if (_state == St.Chase && !full && !_raft) _state = St.Circle;

            float bite = 0f;
            Vector3 target = _flat;
            switch (_state)
            {
                case St.Approach:
                {
                    // Подход к кольцу вокруг корабля, потом кружение или преследование
                    Vector3 toShip = sp + new Vector3(Mathf.Cos(_angle), 0f,
                        Mathf.Sin(_angle)) * 12f - _flat;
                    toShip.y = 0f;
                    float step = Mathf.Max(v * 1.4f, 8f) * dt;
                    target = _flat + toShip.normalized
                        * Mathf.Min(toShip.magnitude, step);
                    // The fin rises only within 20 m of the ring point, and the state switches
                    // once within 3 m.
                    finUp = toShip.magnitude < 20f;
                    swim = 8f;
                    if (toShip.magnitude < 3f) _state = full ? St.Chase : St.Circle;
                    break;
                }
                case St.Circle:
                {
                    // Radius swings between 8 and 14 m with a period of about 31 s. The angle step
                    // spd/radius keeps the speed along the ring near spd, e.g. 5 m/s at 10 m is
                    // 0.5 rad/s.
                    float radius = 11f + Mathf.Sin(t * 0.2f + _phase) * 3f;
                    float spd = Mathf.Max(5f, v * 1.3f);
                    _angle += _dir * (spd / radius) * dt;
                    Vector3 ringPos = sp + new Vector3(Mathf.Cos(_angle), 0f,
                        Mathf.Sin(_angle)) * radius;
                    // The blend 1 − e^(−4·dt) gives the same easing at any frame rate.
                    target = Vector3.Lerp(_flat, ringPos, 1f - Mathf.Exp(-dt * 4f));
                    swim = spd;
                    // Короткие подныривания
                    if (t >= _nextDive)
                    {
                        _diveUntil = t + 3.5f;
                        _nextDive = t + UnityEngine.Random.Range(20f, 40f);
                    }
                    finUp = t >= _diveUntil;
                    break;
                }
                case St.Chase:
                {
                    _chaseT += dt;
                    // Without a raft the boost falls from 1.1 by 0.02 per second to 0.5 after 30
                    // s, e.g. 0.9 at 10 s, so the shark falls behind. On a raft it stays at 1.05.
                    float boost = _raft ? 1.05f : Mathf.Max(0.5f, 1.1f - _chaseT * 0.02f);
                    float spd = Mathf.Min(12f, v * boost);
                    // Follows 6 m behind the stern (7 m for a raft) and weaves ±3.5 m sideways.
                    Vector3 chasePos = sp - fwd * (_raft ? 7f : 6f)
                        + right * Mathf.Sin(t * 0.8f + _phase) * 3.5f;
                    Vector3 to = chasePos - _flat;
                    to.y = 0f;
                    target = _flat + to.normalized
                        * Mathf.Min(to.magnitude, Mathf.Max(spd, 2f) * dt);
                    swim = Mathf.Max(spd, 6f);
                    // На плоте цели не отпускает. На ходу отстала -- уходит
                    if (!_raft && (_flat - sp).magnitude > 70f) StartLeave();
                    break;
                }
                case St.Attack:
                {
                    // Режим боя. Цикл: подкрадывание -> рывок ->
                    // укус -> отход -> подкрадывание. Корабль не трогать.
                    Vector3 pp = lp != null ? lp.transform.position : _flat;
                    Vector3 toP = pp - _flat;
                    toP.y = 0f;
                    float dist = toP.magnitude;
                    swim = 9f;

                    if (playerSwims) _notSwimT = 0f; else _notSwimT += dt;
                    // After 3 s without swimming the player is taken to be back on board.
                    if (_notSwimT > 3f)
                    {
                        // Вернулся на корабль -- возвращаемся к кружению.
                        // Если корабля нет -- уходим.
                        if (_ship != null) { _state = _raft ? St.Chase : St.Circle; _chaseT = 0f; }
                        else StartLeave();
                        break;
                    }

                    // A lunge lasts 0.7 s at 10 m/s along a fixed direction. The bite lands once
                    // at 0.25 s, and the sine raises the body by up to 0.7 m at 0.35 s. A 2.2 s
                    // rest follows.
                    if (_lunge > 0f)
                    {
                        if (!playerSwims)
                        {
                            // игрок выпрыгнул за время рывка -- отход без укуса
                            _lunge = 0f;
                            // Marking the hit as done stops this lunge from biting, and the rest
                            // is 1.5 s instead.
                            _lungeHit = true;
                            _biteCool = 1.5f;
                            break;
                        }
                        // рывок: быстрый бросок с укусом
                        _lunge += dt;
                        target = _flat + _lungeDir * 10f * dt;
                        bite = Mathf.Sin(Mathf.Clamp01(_lunge / 0.7f) * Mathf.PI);
                        if (!_lungeHit && _lunge >= 0.25f)
                        {
                            _lungeHit = true;
                            Bite(lp, wy);
                        }
                        if (_lunge >= 0.7f) { _lunge = 0f; _biteCool = 2.2f; }
                    }
                    else if (_biteCool > 0f)
                    {
                        // Отдых: кружит вокруг игрока примерно в 4 метрах и ждёт атаку.
                        _biteCool -= dt;
                        // The shark side-steps at 5 m/s and corrects toward 4 m from the player:
                        // at 2 m it pushes out 4 m/s, at 6 m it pulls in 4 m/s.
                        Vector3 fromPlayer = _flat - pp;
                        fromPlayer.y = 0f;
                        // If the shark sits on the player, the ship's right vector gives a
                        // direction.
                        if (fromPlayer.sqrMagnitude < 0.01f) fromPlayer = right;
                        fromPlayer.Normalize();
                        Vector3 side = Vector3.Cross(Vector3.up, fromPlayer) * _dir;
                        target = _flat + (side * 5f + fromPlayer * (4f - dist) * 2f) * dt;
                        swim = 6f;
                    }
                    else if (dist > 3.2f)
                    {
                        // Подкрадывание к цели
                        target = _flat + toP.normalized * Mathf.Min(dist, 9f * dt);
                    }
                    else
                    {
                        // Достаточно близко -- ринуться на укус.
                        _lunge = 0.001f;
                        _lungeHit = false;
                        // Falls back to the ship's forward when the player is almost exactly at
                        // the shark.
                        _lungeDir = toP.sqrMagnitude > 0.01f ? toP.normalized : fwd;
                    }
                    break;
                }
                default:   // Leave
                {
                    // The current velocity, capped at 12 m/s, blends toward 3.5 m/s away from the
                    // ship at rate 0.9, so the shark curves away smoothly. It sinks 0.6 m/s, up to
                    // 4 m, and is removed after 9 s.
                    _leaveT += dt;
                    Vector3 away = _flat - sp;
                    away.y = 0f;
                    if (away.sqrMagnitude < 0.01f) away = right;
                    Vector3 vel0 = (_flat - _lastFlat) / Mathf.Max(dt, 0.0001f);
                    vel0.y = 0f;
                    if (vel0.magnitude > 12f) vel0 = vel0.normalized * 12f;
                    Vector3 vel = Vector3.Lerp(vel0, away.normalized * 3.5f,
                        1f - Mathf.Exp(-dt * 0.9f));
                    target = _flat + vel * dt;
                    finUp = false;
                    swim = 4f;
                    // Return at once, because Remove has destroyed the object the code below uses.
                    if (_leaveT > 9f) { Remove(); return; }   // ушла на глубину
                    break;
                }
            }

            // Ближе 15 м к берегу не подходит, в атаке тоже -- уходит
            if (_state != St.Leave && NearShore(target, wy))
            {
                // The shark holds its position this frame and starts leaving, even in Attack.
                StartLeave();
                target = _flat;
            }
            // The previous position is saved before the update, so heading and leave velocity use
            // this frame's motion.
            _lastFlat = _flat;
            _flat = target;

            // Example: fin up, no bite, not leaving gives −0.7. Leaving for 5 s with the fin down
            // gives −1.7 − 3 = −4.7.
            float yTarget = (finUp ? FinUp : FinDown) + bite * 0.7f
                - (_state == St.Leave ? Mathf.Min(_leaveT * 0.6f, 4f) : 0f);
            _yOff = Mathf.Lerp(_yOff, yTarget, 1f - Mathf.Exp(-dt * 1.5f));
            Vector3 worldPos = new Vector3(_flat.x, wy + _yOff, _flat.z);

            Vector3 dir = _flat - _lastFlat;
            dir.y = 0f;
            // Below a tiny movement the ship's forward is used, so the heading never comes from a
            // zero vector.
            Vector3 heading = dir.sqrMagnitude > 1e-6f ? dir.normalized : fwd;
            Quaternion want = Quaternion.LookRotation(heading, Vector3.up);
            // Turns more slowly while leaving.
            _rot = Quaternion.Slerp(_rot, want,
                1f - Mathf.Exp(-dt * (_state == St.Leave ? 1.5f : 3f)));
            _go.transform.SetPositionAndRotation(worldPos, _rot);

            Animate(t, swim);
        }

        /// <summary>
        /// Sways vertices along X with amplitude 0.35·X², where X is 0 at ZMax and 1 at ZMin. The
        /// ZMax end barely moves and the ZMin end swings up to 0.35 m. The wave speed is swim·0.7
        /// clamped to 3–8, e.g. 4.2 at swim 6.
        /// </summary>
        static void Animate(float t, float swim)
        {
            Vector3[] verts = SharkAssets.Verts;
            float span = SharkAssets.ZMax - SharkAssets.ZMin;
            float s = Mathf.Clamp(swim * 0.7f, 3f, 8f);
            for (int i = 0; i < verts.Length; i++)
            {
                float X = (SharkAssets.ZMax - verts[i].z) / span;
                Vector3 v = verts[i];
                v.x += 0.35f * X * X * Mathf.Sin(s * t - 4f * X + _phase);
                _cur[i] = v;
            }
            // Written from _cur each frame, so offsets never pile up on the base vertices.
            _mesh.vertices = _cur;
            _mesh.RecalculateNormals();
            _mesh.RecalculateBounds();
        }

        /// <summary>
        /// Checks again that the player is alive and swimming. It shows the message when the hit
        /// would leave 0.5 HP or less, before applying 1 m above the player with push 8 along the
        /// lunge.
        /// </summary>
        static void Bite(Player lp, float wy)
        {
            if (lp == null || lp.IsDead() || !lp.IsSwimming()) return;
            Vector3 pp = lp.transform.position;
            DolphinFx.Splash(new Vector3(pp.x, wy, pp.z));
            SpawnBlood(new Vector3(pp.x, wy, pp.z));
            if (lp.GetHealth() - _atkDmg <= 0.5f)
                lp.Message(MessageHud.MessageType.Center,
                    "Акула утащила вас на дно", 0, null, false);
            var hit = new HitData();
            hit.m_damage.m_damage = _atkDmg;
            hit.m_point = pp + Vector3.up;
            hit.m_dir = _lungeDir;
            hit.m_pushForce = 8f;
            lp.Damage(hit);
        }

        // ---------- пятно крови ----------

        static Texture2D _bloodTex;
        /// <summary>
        /// The shader and texture are built once and shared. Each spot owns its material so it can
        /// fade on its own, and _bloodFailed turns spots off for good.
        /// </summary>
        static Shader _bloodShader;
        static bool _bloodFailed;
        const float BloodLife = 5f;
        class Blood { public GameObject Go; public Material Mat; public float Age; }
        static readonly List<Blood> _blood = new List<Blood>();

        static void SpawnBlood(Vector3 pos)
        {
            if (_bloodFailed) return;
            try
            {
                if (_bloodShader == null)
                {
                    // The first shader that Shader.Find returns wins.
                    string[] names = { "Sprites/Default", "UI/Default",
                        "Legacy Shaders/Particles/Alpha Blended", "Particles/Standard Unlit" };
                    foreach (var n in names)
                    {
                        _bloodShader = Shader.Find(n);
                        if (_bloodShader != null) break;
                    }
                    if (_bloodShader == null)
                    {
                        _bloodFailed = true;
                        Debug.LogWarning("ValheimRogue: акула, шейдер для пятна крови не найден");
                        return;
                    }
                }
                if (_bloodTex == null)
                {
                    // Круглое пятно с мягким краем
                    _bloodTex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
                    var col = new Color32[64 * 64];
                    for (int yy = 0; yy < 64; yy++)
                    {
                        for (int xx = 0; xx < 64; xx++)
                        {
                            float dx = xx - 31.5f;
                            float dy = yy - 31.5f;
                            float d = Mathf.Sqrt(dx * dx + dy * dy) / 32f;
                            float v = Mathf.Clamp01(1f - d);
                            v *= v * (3f - 2f * v);
                            // The white RGB lets the material colour set the tint.
                            col[yy * 64 + xx] = new Color32(255, 255, 255, (byte)(v * 255f));
                        }
                    }
                    _bloodTex.SetPixels32(col);
                    _bloodTex.Apply();
                }
                var go = GameObject.CreatePrimitive(PrimitiveType.Quad);
                var col2 = go.GetComponent<Collider>();
                // The collider is removed so the spot has no collision.
                if (col2 != null) UnityEngine.Object.Destroy(col2);
                var mat = new Material(_bloodShader);
                mat.mainTexture = _bloodTex;
                mat.color = new Color(0.75f, 0.02f, 0.02f, 0.85f);
                mat.renderQueue = 3500;   // поверх воды
                go.GetComponent<Renderer>().sharedMaterial = mat;
                go.transform.position = pos + Vector3.up * 0.08f;
                // Quad 1x1, повёрнут лицом вверх: начальный размер 1.5 м
                go.transform.rotation = Quaternion.Euler(90f, UnityEngine.Random.Range(0f, 360f), 0f);
                go.transform.localScale = Vector3.one * 1.5f;
                _blood.Add(new Blood { Go = go, Mat = mat });
            }
            catch (Exception e)
            {
                _bloodFailed = true;
                Debug.LogWarning("ValheimRogue: акула, пятно крови не создано: " + e.Message);
            }
        }

        /// <summary>
        /// Walks backward so RemoveAt skips nothing. Over 5 s a spot grows from 1.5 to 4.5 m along
        /// √f and its alpha falls from 0.85 to 0. Example: at 1.25 s, f = 0.25, giving 3 m and
        /// alpha 0.6375.
        /// </summary>
        static void UpdateBlood(float dt)
        {
            for (int i = _blood.Count - 1; i >= 0; i--)
            {
                var b = _blood[i];
                // Entries whose object was destroyed elsewhere are dropped.
                if (b.Go == null) { _blood.RemoveAt(i); continue; }
                b.Age += dt;
                float f = b.Age / BloodLife;
                if (f >= 1f)
                {
                    UnityEngine.Object.Destroy(b.Go);
                    if (b.Mat != null) UnityEngine.Object.Destroy(b.Mat);
                    _blood.RemoveAt(i);
                    continue;
                }
                // Расходится быстро, потом тает
                b.Go.transform.localScale = Vector3.one
                    * Mathf.Lerp(1.5f, 4.5f, Mathf.Sqrt(f));
                Color c = b.Mat.color;
                c.a = 0.85f * (1f - f);
                b.Mat.color = c;
            }
        }

        /// <summary>
        /// Destroys the mesh and object, cancels any pending spawn and sets the next roll 180–420 s
        /// ahead. Blood spots keep fading through UpdateBlood.
        /// </summary>
        static void Remove()
        {
            if (_mesh != null) UnityEngine.Object.Destroy(_mesh);
            if (_go != null) UnityEngine.Object.Destroy(_go);
            _go = null; _mesh = null;
            _okTime = 0f; _spawnAt = 0f;
            _rollAt = Time.time + UnityEngine.Random.Range(180f, 420f);
        }
    }
}
