/*
 * Keeps a mod-side countdown for the game's Rested status effect and makes the game effect last
 * exactly as long. The countdown is stored as an end time in Time.time; Restore, Extend and Reset
 * move it, and Apply adds the effect to the local player and sets its ttl to match. Tick checks
 * once per real second. It adopts a longer timer that the game started on its own, and reapplies
 * the effect if it vanished while time remains.
 */
using HarmonyLib;
using UnityEngine;

namespace ValheimRogue
{
    public static class Vigor
    {
        /// <summary>
        /// Vigor counts as low with fewer seconds than this left.
        /// </summary>
        public const float LowThreshold = 60f;

        /// <summary>
        /// End moment in Time.time seconds. Zero or any past value means no time is left.
        /// </summary>
        private static float _endTime;
        private static float _nextCheck;
        private static bool _warned;

        public static int Minutes => Meta.CurrentBiome.VigorMinutes;
        public static float ExtendSeconds => Minutes * 60f;
        public static float Remaining => Mathf.Max(0f, _endTime - Time.time);
        public static bool IsLow => Remaining < LowThreshold;

        /// <summary>
        /// Rounds up, so 0:00 appears only when nothing is left. For example, 125.2 s becomes 126
        /// and shows as "2:06".
        /// </summary>
        public static string Format()
        {
            int t = Mathf.CeilToInt(Remaining);
            return (t / 60) + ":" + (t % 60).ToString("00");
        }

        public static void Reset()
        {
            _endTime = 0f;
        }

        public static void Restore(float seconds)
        {
            // Zero or negative seconds clear the timer without touching the game effect.
            if (seconds <= 0f) { _endTime = 0f; return; }
            _endTime = Time.time + seconds;
            Apply();
        }

        public static void Extend(float seconds)
        {
            // Counts from now if the timer has already run out, otherwise adds to what is left: 30
            // s left plus 300 gives 330.
            _endTime = Mathf.Max(_endTime, Time.time) + seconds;
            Debug.Log("ValheimRogue: бодрость продлена на " + Mathf.RoundToInt(seconds / 60f) + " мин., всего осталось " +
                      Format());
            Apply();
        }

        private static void Apply()
        {
            try
            {
                Player p = Player.m_localPlayer;
                if (p == null) return;
                SEMan se = p.GetSEMan();
                int h = "Rested".GetStableHashCode();
                se.AddStatusEffect(h, true);
                var status = se.GetStatusEffect(h);
                if (status != null) SyncTtl(status);
            }
            catch (System.Exception e)
            {
                // Only the first failure is logged.
                if (!_warned)
                {
                    _warned = true;
                    Debug.LogWarning("ValheimRogue: не удалось наложить эффект бодрости: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Sets ttl to the effect's elapsed time plus Remaining. That way ttl minus elapsed, which
        /// Tick reads back as the game's remaining time, equals the mod's timer.
        /// </summary>
        private static void SyncTtl(StatusEffect se)
        {
            se.m_ttl = Elapsed(se) + Remaining;
        }

        private static float Elapsed(StatusEffect se)
        {
            // Reads the effect's m_time field through Harmony's Traverse reflection helper.
            return Traverse.Create(se).Field("m_time").GetValue<float>();
        }

        private static float _nextLog;

        private static void LogThrottled(string text)
        {
            if (Time.unscaledTime < _nextLog) return;
            _nextLog = Time.unscaledTime + 5f;
            Debug.Log("ValheimRogue: бодрость: " + text);
        }

        public static void Tick()
        {
            if (Time.unscaledTime < _nextCheck) return;
            _nextCheck = Time.unscaledTime + 1f;
            Player p = Player.m_localPlayer;
            if (p == null) return;
            try
            {
                int h = "Rested".GetStableHashCode();
                var se = p.GetSEMan().GetStatusEffect(h);
                if (se != null)
                {
                    float gameRemaining = se.m_ttl - Elapsed(se);
                    // A game-side timer more than 2 s longer than the mod's wins. For example,
                    // game 600 s against mod 120 s sets the end to now + 600. The margin keeps
                    // small drift from being adopted.
                    if (gameRemaining > Remaining + 2f)
                    {
                        _endTime = Time.time + gameRemaining;
                        Debug.Log("ValheimRogue: бодрость от игры принята в таймер мода: " +
                                  Mathf.RoundToInt(gameRemaining) + " с");
                    }
                    SyncTtl(se);
                }
                else if (Remaining > 0f)
                {
                    LogThrottled("эффект игры пропал, остаток " + Mathf.RoundToInt(Remaining) + " с, накладываем заново");
                    Apply();
                }
            }
            catch { }
        }
    }
}
