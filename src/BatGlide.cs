/*
 * Catches the local player during a long fall while the bats effect is active, caps how fast they
 * sink, cancels fall damage during the glide and briefly after it, and shows the cooldown as a
 * status-effect icon. Tick drives everything: it tracks the highest airborne point, starts a glide
 * once the drop from it reaches MinFall while moving down, and ends the glide on landing, a
 * blocking state, timeout, or when the effect stops. The two Harmony patches read the shared
 * static state: the FixedUpdate postfix calls Clamp and the Damage prefix consults NoFallNow. The
 * icon is a status effect built at runtime, registered into ObjectDB and restored by SyncIcon.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using HarmonyLib;

namespace ValheimRogue
{
    // Летучие мыши: при падении с высоты подхватывают игрока, и в полёте
    // скорость снижения ограничена. Таймер отката показывается значком
    // в строке эффектов, откат 3 минуты.
    public static class BatGlide
    {
        // Высота падения, с которой мыши подхватывают игрока.
        public const float MinFall = 8.0f;
        /// <summary>
        /// Seconds before another pickup. Start sets the ready time at the moment of pickup, so the
        /// countdown runs during the glide itself, not from landing.
        /// </summary>
        public const float Cooldown = 180.0f;
        // Предельная скорость снижения в полёте.
        public const float SinkSpeed = 2.5f;
        // Максимальная длительность полёта.
        public const float MaxDuration = 25.0f;

        /// <summary>
        /// True while a glide is in progress; both Harmony patches and NoFallNow read it.
        /// </summary>
        public static bool Active;

        /// <summary>
        /// Time.time at which a new pickup is allowed; also the moment the cooldown icon should
        /// expire.
        /// </summary>
        static float _nextReady;
        /// <summary>
        /// Time.time of the current pickup, used for the MaxDuration cutoff.
        /// </summary>
        static float _startTime;
        /// <summary>
        /// End of the grace period after a glide during which fall hits are still cancelled.
        /// </summary>
        static float _noFallUntil;
        /// <summary>
        /// Highest height seen since the player was last grounded or blocked; the drop is measured
        /// from here.
        /// </summary>
        static float _peakY;
        /// <summary>
        /// Height from the previous Tick, used to detect sudden jumps in position.
        /// </summary>
        static float _lastY;
        static float _nextIconCheck;
        /// <summary>
        /// False until the first sample after the effect comes on, so that reading seeds the peak
        /// instead of being compared with stale data.
        /// </summary>
        static bool _hasLast;

        /// <summary>
        /// Used both as the ScriptableObject name and, through GetStableHashCode, as the hash that
        /// finds the effect in the player's SEMan.
        /// </summary>
        const string SeName = "Bi0BatGlideCooldown";
        /// <summary>
        /// Built once and reused; _registeredDb remembers which ObjectDB instance already received
        /// it.
        /// </summary>
        static StatusEffect _se;
        static ObjectDB _registeredDb;
        /// <summary>
        /// Cached icon sprite. After one failed attempt, _iconFailed stops further attempts and the
        /// sprite stays null.
        /// </summary>
        static Sprite _icon;
        static bool _iconFailed;

        /// <summary>
        /// Private fields reached by reflection. Each may be null if not found, and every use
        /// checks for that first.
        /// </summary>
        static readonly FieldInfo BodyField = AccessTools.Field(typeof(Character), "m_body");
        static readonly FieldInfo MaxAirField = AccessTools.Field(typeof(Character), "m_maxAirAltitude");
        static readonly FieldInfo HitTypeField = AccessTools.Field(typeof(HitData), "m_hitType");
        static bool _loggedNoBody;

        // Состояние, при котором игрок не получает урон от падения.
        public static bool NoFallNow
        {
            // Example: End at Time.time 100 sets the grace end to 101.5, so a fall hit at 101.2 is
            // still cancelled.
            get { return Active || Time.time < _noFallUntil; }
        }

        public static bool IsFallHit(HitData hit)
        {
            // Compares the hit type's name as text, so the code needs no reference to the enum. A
            // null hit or an unresolved field never counts as a fall.
            if (hit == null || HitTypeField == null) return false;
            object ht = HitTypeField.GetValue(hit);
            return ht != null && ht.ToString() == "Fall";
        }

        public static void Tick(Player lp)
        {
            if (lp == null) return;
            try
            {
                // Without the bats effect, any glide ends, the icon is removed and tracking
                // resets, so stale peak data can't trigger a pickup when the effect returns.
                if (!Fx.Active(Fx.BatsId))
                {
                    if (Active) End(lp);
                    RemoveIcon(lp);
                    _hasLast = false;
                    return;
                }
                float y = lp.transform.position.y;
                bool grounded = lp.IsOnGround();
                bool blocked = lp.IsDead() || lp.IsTeleporting() || lp.IsAttached() || lp.IsSwimming();
                // Смена высоты больше 6 м между тиками значит телепорт или
                // перенос, пик сбрасывается, иначе полёт подхватился бы высоко.
                if (!_hasLast || Mathf.Abs(y - _lastY) > 6.0f) _peakY = y;
                _hasLast = true;
                _lastY = y;
                // Landing or a blocking state (dead, teleporting, attached, swimming) pulls the
                // peak down to the current height, so only a fresh drop counts afterwards.
                if (grounded || blocked)
                {
                    _peakY = y;
                    if (Active) End(lp);
                }
                else
                {
                    _peakY = Mathf.Max(_peakY, y);
                    if (!Active)
                    {
                        // All three must hold: the cooldown is over, the player is at least
                        // MinFall below the peak, and they are moving down faster than 4 m/s.
                        // Example: peak 50, now 41.5, falling at −7 gives a drop of 8.5 ≥ 8 and
                        // starts the glide; at 43 the drop is only 7 and nothing happens.
                        if (Time.time >= _nextReady && _peakY - y >= MinFall && VerticalSpeed(lp) < -4.0f)
                        {
                            Start(lp);
                        }
                    }
                    else if (Time.time - _startTime > MaxDuration)
                    {
                        // Timeout after MaxDuration seconds. The player then falls normally, with
                        // only End's short grace window against fall damage.
                        End(lp);
                    }
                }
                // While gliding, the current height is written into m_maxAirAltitude on every
                // tick, so the stored airborne height follows the player down instead of staying
                // at the original peak.
                if (Active) SetMaxAir(lp, y);
                // Runs on every Tick, including ground time, so the icon can be restored
                // throughout the cooldown.
                SyncIcon(lp);
            }
            catch (Exception ex)
            {
                // Logs the exception's message and clears the glide flag, so the patches stop
                // acting.
                Debug.LogWarning("ValheimRogue: планирование на мышах: " + ex.Message);
                Active = false;
            }
        }

        /// <summary>
        /// Returns the rigidbody's vertical velocity; a negative value means falling.
        /// </summary>
        static float VerticalSpeed(Player lp)
        {
            Rigidbody body = BodyField != null ? BodyField.GetValue(lp) as Rigidbody : null;
            if (body != null) return body.velocity.y;
            if (!_loggedNoBody)
            {
                _loggedNoBody = true;
                Debug.LogWarning("ValheimRogue: у персонажа не найдено тело (m_body), планирование на мышах ограничено");
            }
            // Without a rigidbody, a fixed −10 is returned. That always passes the "faster than 4
            // m/s down" test, so pickups then depend on fall height alone. The warning is logged
            // once.
            return -10.0f;
        }

        static void SetMaxAir(Player lp, float y)
        {
            if (MaxAirField != null) MaxAirField.SetValue(lp, y);
        }

        /// <summary>
        /// The cooldown is set before AddIcon runs, because AddIcon computes the remaining time
        /// from _nextReady.
        /// </summary>
        static void Start(Player lp)
        {
            Active = true;
            _startTime = Time.time;
            _nextReady = Time.time + Cooldown;
            BatFx.SetCarry(true);
            lp.Message(MessageHud.MessageType.Center, "Летучие мыши подхватили вас");
            Debug.Log("ValheimRogue: мыши подхватили игрока при падении, откат " + Cooldown.ToString("0") + " с");
            AddIcon(lp);
        }

        static void End(Player lp)
        {
            Active = false;
            // Keeps NoFallNow true for 1.5 s after the glide, covering a landing hit processed
            // just after End.
            _noFallUntil = Time.time + 1.5f;
            BatFx.SetCarry(false);
        }

        /// <summary>
        /// Caps only downward speed: −9 becomes −2.5, while −1 or any upward velocity is left
        /// alone. With no active glide or no body, the character is unchanged.
        /// </summary>
        public static void Clamp(Character c)
        {
            if (!Active || BodyField == null) return;
            Rigidbody body = BodyField.GetValue(c) as Rigidbody;
            if (body == null) return;
            Vector3 v = body.velocity;
            if (v.y < -SinkSpeed)
            {
                v.y = -SinkSpeed;
                body.velocity = v;
            }
        }

        static Sprite Icon()
        {
            // Returns the cached sprite, or null after a failure; the status effect is then built
            // without an icon.
            if (_icon != null || _iconFailed) return _icon;
            try { _icon = MakeIcon(); }
            catch (Exception ex)
            {
                _iconFailed = true;
                Debug.LogWarning("ValheimRogue: значок мышей не создан: " + ex.Message);
            }
            return _icon;
        }

        static StatusEffect EnsureEffect()
        {
            // Without an ObjectDB there is nowhere to register the effect, so callers skip the
            // icon.
            if (ObjectDB.instance == null) return null;
            if (_se == null)
            {
                _se = ScriptableObject.CreateInstance<StatusEffect>();
                _se.name = SeName;
                _se.m_name = "Летучие мыши: откат";
                _se.m_tooltip = "Летучие мыши снова подхватят вас при падении, когда таймер закончится";
                _se.m_icon = Icon();
                // m_nameHash is set only when it exists as an int, making it match the hash that
                // AddIcon and SyncIcon look up.
                FieldInfo hash = AccessTools.Field(typeof(StatusEffect), "m_nameHash");
                if (hash != null && hash.FieldType == typeof(int)) hash.SetValue(_se, SeName.GetStableHashCode());
            }
            // Registration follows the ObjectDB instance: a different instance gets the effect
            // added again, and Contains prevents a duplicate entry in the same list.
            if (!object.ReferenceEquals(_registeredDb, ObjectDB.instance))
            {
                if (!ObjectDB.instance.m_StatusEffects.Contains(_se)) ObjectDB.instance.m_StatusEffects.Add(_se);
                _registeredDb = ObjectDB.instance;
            }
            return _se;
        }

        static void AddIcon(Player lp)
        {
            try
            {
                if (EnsureEffect() == null) return;
                // Remaining cooldown in seconds; nothing is shown once it has run out.
                float left = _nextReady - Time.time;
                if (left <= 0) return;
                SEMan se = lp.GetSEMan();
                int hash = SeName.GetStableHashCode();
                se.AddStatusEffect(hash, true, 0, 0f);
                StatusEffect added = se.GetStatusEffect(hash);
                if (added != null)
                {
                    // The ttl is extended by the effect's current m_time, so it ends when the
                    // cooldown does. Example: ready at 300, now 130, m_time 0 gives a ttl of 170.
                    added.m_ttl = left + Traverse.Create(added).Field("m_time").GetValue<float>();
                }
                else
                {
                    Debug.LogWarning("ValheimRogue: значок отката мышей не добавился в строку усилений");
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("ValheimRogue: значок отката мышей: " + ex.Message);
            }
        }

        static void RemoveIcon(Player lp)
        {
            try
            {
                // Nothing to remove if the effect was never built; errors during removal are
                // ignored.
                if (_se == null) return;
                SEMan se = lp.GetSEMan();
                StatusEffect st = se.GetStatusEffect(SeName.GetStableHashCode());
                if (st != null) se.RemoveStatusEffect(st, true);
            }
            catch { }
        }

        static void SyncIcon(Player lp)
        {
            // Раз в секунду значок отката восстанавливается, если он пропал.
            if (Time.unscaledTime < _nextIconCheck) return;
            // unscaledTime keeps the once-a-second throttle independent of time scale, while the
            // cooldown itself is compared against Time.time.
            _nextIconCheck = Time.unscaledTime + 1.0f;
            // No icon is needed once the cooldown has ended.
            if (Time.time >= _nextReady) return;
            if (EnsureEffect() == null) return;
            if (lp.GetSEMan().GetStatusEffect(SeName.GetStableHashCode()) == null) AddIcon(lp);
        }

        static Sprite MakeIcon()
        {
            // Outline points for one half of the shape, as offsets from the vertical centre line x
            // = 32.
            float[][] left = new float[][] {
                new float[]{0,47}, new float[]{1.5f,52}, new float[]{3,56}, new float[]{5,49}, new float[]{9,48},
                new float[]{16,52}, new float[]{24,56}, new float[]{29,52}, new float[]{31,45}, new float[]{27,35},
                new float[]{24,39}, new float[]{22,29}, new float[]{18,33}, new float[]{14,22}, new float[]{10,28},
                new float[]{7,19}, new float[]{3,17}, new float[]{0,13} };
            List<Vector2> poly = new List<Vector2>();
            foreach (float[] q in left) poly.Add(new Vector2(32f + q[0], q[1]));
            // The same points are appended in reverse order with mirrored x, so the outline runs
            // back along the other side and closes into a symmetric polygon.
            for (int i = left.Length - 1; i >= 0; i--) poly.Add(new Vector2(32f - left[i][0], left[i][1]));
            Texture2D tex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            Color32[] pix = new Color32[64 * 64];
            Color membrane = new Color(0.30f, 0.22f, 0.50f, 1);
            Color body = new Color(0.04f, 0.03f, 0.07f, 1);
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    float bodyC = 0, memC = 0;
                    // 3×3 supersampling. Each subsample inside the polygon adds 1/9 to body
                    // coverage; otherwise, one within radius 31 of the centre adds 1/9 to membrane
                    // coverage.
                    for (int a = 0; a < 3; a++)
                    for (int b = 0; b < 3; b++)
                    {
                        Vector2 p = new Vector2(x + (b + 0.5f) / 3f, y + (a + 0.5f) / 3f);
                        if (Inside(poly, p)) bodyC += 1f / 9f;
                        else if ((p - new Vector2(32, 32)).magnitude <= 31f) memC += 1f / 9f;
                    }
                    Color px = new Color(0, 0, 0, 0);
                    // The colour is the coverage-weighted mix and alpha is the total coverage.
                    // Example: 6 body and 3 membrane subsamples give full alpha with two-thirds
                    // body colour; 4 membrane subsamples at the rim give alpha 4/9.
                    float aa = Mathf.Clamp01(bodyC + memC);
                    if (aa > 0f)
                    {
                        px = (body * bodyC + membrane * memC) / aa;
                        px.a = aa;
                    }
                    // Row-major index; Unity's SetPixels32 fills from the bottom row up.
                    pix[y * 64 + x] = px;
                }
            }
            tex.SetPixels32(pix);
            tex.Apply();
            tex.filterMode = FilterMode.Bilinear;
            // Pivot at the centre, 100 pixels per unit.
            return Sprite.Create(tex, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f), 100f);
        }

        /// <summary>
        /// Even-odd ray test: each polygon edge crossed by a horizontal ray to the right of p flips
        /// the result.
        /// </summary>
        static bool Inside(List<Vector2> poly, Vector2 p)
        {
            bool inside = false;
            int j = poly.Count - 1;
            // j trails i, so the first pass tests the closing edge from the last vertex to the
            // first.
            for (int i = 0; i < poly.Count; j = i++)
            {
                Vector2 pi = poly[i], pj = poly[j];
                // The straddle check runs first, so the division only happens when the edge's ends
                // differ in y and never divides by zero.
                if (((pi.y > p.y) != (pj.y > p.y)) && (p.x < (pj.x - pi.x) * (p.y - pi.y) / (pj.y - pi.y) + pi.x))
                    inside = !inside;
            }
            return inside;
        }
    }

    // Ограничивает скорость снижения локального игрока во время полёта.
    [HarmonyPatch(typeof(Character), "FixedUpdate")]
    public static class BatGlideFixedPatch
    {
        /// <summary>
        /// Runs after every character's FixedUpdate, but only the local player is clamped; other
        /// characters keep their normal physics.
        /// </summary>
        static void Postfix(Character __instance)
        {
            if (!BatGlide.Active) return;
            if (!object.ReferenceEquals(__instance, Player.m_localPlayer)) return;
            BatGlide.Clamp(__instance);
        }
    }

    // Отменяет урон от падения локальному игроку во время полёта и сразу после него.
    [HarmonyPatch(typeof(Character), "Damage")]
    public static class BatGlideNoFallPatch
    {
        static bool Prefix(Character __instance, HitData hit)
        {
            // Returning false skips Damage entirely. That happens only for the local player, only
            // while NoFallNow holds, and only for fall hits; all other damage passes through.
            if (!BatGlide.NoFallNow) return true;
            if (!object.ReferenceEquals(__instance, Player.m_localPlayer)) return true;
            if (BatGlide.IsFallHit(hit)) return false;
            return true;
        }
    }
}
