using System;
using UnityEngine;

namespace ValheimRogue
{
    // Кит. Изредка всплывает у борта корабля в открытом океане, идёт рядом
    // и уходит на глубину. Модель -- дельфинья, только в разы больше.
    //
    // Появляется только при выполнении условий:
    //   * корабль в океане, глубина под ним не меньше 12 м,
    //   * ясная погода,
    //   * рядом нет ни дельфинов, ни акулы.
    public static class WhaleFx
    {
        private const float Chance = 0.3f;
        private const float Size = 6f;
        private const float Beside = 22f;
        private const float MinDepth = 12f;

        private static GameObject _go;
        private static Mesh _mesh;
        private static Vector3 _flat;
        private static float _side = 1f, _age, _stay, _yOff;
        private static float _okTime, _spawnAt, _rollAt, _nextCheck;
        private static bool _cond, _leaving, _surfaced, _failedOnce;
        private static Ship _ship;

        public static bool Active { get { return _go != null; } }

        public static void Tick(Player lp)
        {
            if (lp == null) return;
            try
            {
                float dt = Time.deltaTime;
                if (Time.time >= _nextCheck)
                {
                    _nextCheck = Time.time + 1f;
                    _cond = Conditions(lp);
                }
                if (_go == null)
                {
                    if (_cond) _okTime += dt; else { _okTime = 0f; _spawnAt = 0f; }
                    // After 15 s of good conditions a 30% roll schedules the whale 10–40 s ahead;
                    // a miss waits 120–300 s for the next roll.
                    if (_cond && _spawnAt == 0f && _okTime >= 15f && Time.time >= _rollAt)
                    {
                        if (UnityEngine.Random.value < Chance)
                            _spawnAt = Time.time + UnityEngine.Random.Range(10f, 40f);
                        else
                            _rollAt = Time.time + UnityEngine.Random.Range(120f, 300f);
                    }
                    // Кит не всплывает, пока рядом дельфины или акула.
                    if (_spawnAt > 0f && Time.time >= _spawnAt && _cond
                        && !DolphinFx.Active && !SharkFx.Active)
                    {
                        _spawnAt = 0f;
                        if (DolphinAssets.Ensure()) Spawn();
                    }
                    return;
                }
                // It dives once its time is up, the ship is gone or the conditions fail.
                if (!_leaving && (_age >= _stay || !_cond || _ship == null))
                {
                    _leaving = true;
                    _age = 0f;
                    DolphinFx.Splash(_go.transform.position);
                }
                UpdateWhale(dt);
            }
            catch (Exception e)
            {
                if (!_failedOnce)
                {
                    _failedOnce = true;
                    Debug.LogWarning("ValheimRogue: кит: " + e.Message + "\n" + e.StackTrace);
                }
                Remove();
            }
        }

        static bool Conditions(Player lp)
        {
            _ship = DolphinFx.FindShip(lp);
            if (_ship == null) return false;
            Vector3 sp = _ship.transform.position;
            float depth = DolphinFx.WaterY(sp) - ZoneSystem.instance.GetGroundHeight(sp);
            return Heightmap.FindBiome(sp).ToString() == "Ocean" && DolphinFx.GoodWeather() && depth >= MinDepth;
        }

        static void Spawn()
        {
            _go = new GameObject("BioWhale");
            _mesh = new Mesh();
            _mesh.vertices = DolphinAssets.Verts;
            _mesh.subMeshCount = 2;
            _mesh.SetTriangles(DolphinAssets.Tris[0], 0);
            _mesh.SetTriangles(DolphinAssets.Tris[1], 1);
            _mesh.RecalculateNormals();
            _go.AddComponent<MeshFilter>().sharedMesh = _mesh;
            _go.AddComponent<MeshRenderer>().sharedMaterials = DolphinAssets.Mats;
            _go.transform.localScale = Vector3.one * Size;
            _side = UnityEngine.Random.value < 0.5f ? 1f : -1f;
            _stay = UnityEngine.Random.Range(25f, 45f);
            _age = 0f;
            _yOff = -8f;
            _leaving = false;
            _surfaced = false;
            _flat = SidePoint();
            Debug.Log("ValheimRogue: кит появился");
        }

        // Место у борта: сбоку от корабля и немного впереди.
        static Vector3 SidePoint()
        {
            Transform st = _ship.transform;
            Vector3 fwd = Vector3.ProjectOnPlane(st.forward, Vector3.up).normalized;
            return st.position + Vector3.Cross(Vector3.up, fwd) * (_side * Beside) + fwd * 6f;
        }

        static void UpdateWhale(float dt)
        {
            _age += dt;
            if (_ship != null) _flat = Vector3.Lerp(_flat, SidePoint(), 1f - Mathf.Exp(-dt * 0.5f));
            // It rises from 8 m down to just under the surface, and sinks to 12 m when it leaves.
            _yOff = Mathf.Lerp(_yOff, _leaving ? -12f : -1.2f, 1f - Mathf.Exp(-dt * 0.6f));
            float wy = DolphinFx.WaterY(new Vector3(_flat.x, 30f, _flat.z));
            Vector3 fwd = _ship != null ? Vector3.ProjectOnPlane(_ship.transform.forward, Vector3.up) : Vector3.forward;
            _go.transform.SetPositionAndRotation(new Vector3(_flat.x, wy + _yOff, _flat.z), Quaternion.LookRotation(fwd, Vector3.up));
            if (!_surfaced && _yOff > -2f)
            {
                _surfaced = true;
                DolphinFx.Splash(new Vector3(_flat.x, wy, _flat.z));
            }
            // After 8 s of the dive it is deep enough to be removed unseen.
            if (_leaving && _age >= 8f) Remove();
        }

        static void Remove()
        {
            if (_mesh != null) UnityEngine.Object.Destroy(_mesh);
            if (_go != null) UnityEngine.Object.Destroy(_go);
            _go = null; _mesh = null;
            _okTime = 0f; _spawnAt = 0f;
            _rollAt = Time.time + UnityEngine.Random.Range(240f, 480f);
            Debug.Log("ValheimRogue: кит ушёл на глубину");
        }
    }
}
