/*
 * Moves a small flock of cloned bat models around the local player. Tick advances by
 * Time.deltaTime: it builds the flock through Create when the list is empty, checks for cover
 * changes through IsInside, and then runs each bat through its own state machine. SetCarry and
 * Burst change states between ticks, and Clear tears the flock down. All of them share the static
 * Bats list and the _wasInside and _failed flags. A bat's list index chooses its orbit parameters
 * and its carry slot.
 */
using HarmonyLib;
using UnityEngine;

namespace ValheimRogue
{
    // Bats on the player. They circle the player while outside and follow when
    // he moves. As he walks under a roof or into an interior, they fly off on
    // their own. When he goes back out, they come back and start circling.
    public static class BatFx
    {
        /// <summary>
        /// Size of the flock. OrbitPos splits the circle into this many phases, and CarryOffsets
        /// has one slot for each bat at this count.
        /// </summary>
        private const int Count = 3;
        private const float Scale = 1f;
        /// <summary>
        /// How long a bat flies off before it is hidden. At the leaving velocity that carries it 9
        /// × 2.2 = 19.8 units out and 4 × 2.2 = 8.8 units up.
        /// </summary>
        private const float LeaveSeconds = 2.2f;

        /// <summary>
        /// Pos is the position each state updates before it is copied to the transform. Dir is a
        /// random horizontal unit vector used as the spawn offset, the heading when flying off and
        /// the side to come back from. Timer counts seconds spent Leaving.
        /// </summary>
        private class Bat
        {
            public GameObject Go;
            public State St;
            public float Timer;
            public Vector3 Dir, Pos;
        }

        private enum State { Orbit, Leaving, Away, Returning, Carry }

        /// <summary>
        /// Component type names passed to VisualFx.CloneVisual along with "Bat" for each clone.
        /// </summary>
        private static readonly string[] Strip =
        {
            "MonsterAI", "BaseAI", "Humanoid", "Character", "CharacterAnimEvent",
            "CharacterDrop", "ZSyncAnimation", "ZSyncTransform", "ZNetView",
            "ZSFX", "AudioSource", "CapsuleCollider", "Rigidbody"
        };

        private static readonly System.Collections.Generic.List<Bat> Bats = new System.Collections.Generic.List<Bat>();
        /// <summary>
        /// Cover state seen by the previous Tick. Bats change state only on a frame when IsInside
        /// differs from it.
        /// </summary>
        private static bool _wasInside;
        /// <summary>
        /// Set when a clone cannot be made. Tick then does nothing until the effect is switched off
        /// or Burst runs, since both reset it.
        /// </summary>
        private static bool _failed;

        // Whether the player is standing under cover: Player.InShelter or
        // Player.InInterior, whichever exists on this build, resolved by reflection.
        private static System.Func<Player, bool> _inside;
        /// <summary>
        /// The lookup runs only once. If neither method exists, _inside stays null and IsInside
        /// always returns false.
        /// </summary>
        private static bool _insideResolved;

        public static bool IsInside(Player lp)
        {
            if (!_insideResolved)
            {
                _insideResolved = true;
                var sh = typeof(Player).GetMethod("InShelter",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                var ii = typeof(Player).GetMethod("InInterior",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                if (sh != null || ii != null)
                    _inside = p =>
                    {
                        if (sh != null && (bool)sh.Invoke(p, null)) return true;
                        if (ii != null && (bool)ii.Invoke(p, null)) return true;
                        return false;
                    };
            }
            // Any exception from a reflected call counts as being outside.
            try { return _inside != null && _inside(lp); }
            catch { return false; }
        }

        /// <summary>
        /// Target point for bat i circling center at time t. For example, bat 0 gets phase 0, speed
        /// 1.6, radius 1.4 and height 1.6 ± 0.2. Bat 2 gets phase 4π/3, speed 2.1, radius 2.0 and
        /// height 2.3 ± 0.2, so no two bats share a ring.
        /// </summary>
        private static Vector3 OrbitPos(int i, Vector3 center, float t)
        {
            float phase = i * Mathf.PI * 2f / Count;
            float speed = 1.6f + 0.25f * i;                  // per-bat speed
            float ang = t * speed + phase;
            float radius = 1.4f + 0.3f * i;                  // loose 3D volume
            float height = 1.6f + 0.35f * i + Mathf.Sin(t * 2f + i * 1.7f) * 0.2f;
            return center + new Vector3(Mathf.Cos(ang) * radius, height, Mathf.Sin(ang) * radius);
        }

        // Carry/Orbit toggle: when on, the bats fly to the player's back and
        // crowd his shoulders; when off they peel off again and circle him.
        public static void SetCarry(bool on)
        {
            var lp = Player.m_localPlayer;
            for (int i = 0; i < Bats.Count; i++)
            {
                var b = Bats[i];
                if (b.Go == null) continue;
                if (on)
                {
                    // Hidden bats are switched back on 6 units out and 6 up from the player, or at
                    // their last Pos when there is no player, and then fly in to their slots.
                    if (b.St == State.Away)
                    {
                        float ang = Random.value * Mathf.PI * 2f;
                        b.Pos = (lp != null ? lp.transform.position : b.Pos) +
                                new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * 6f + Vector3.up * 6f;
                        b.Go.SetActive(true);
                        b.Go.transform.position = b.Pos;
                    }
                    // Orbit, Leaving and Returning bats also switch straight to Carry. The only
                    // way out of Carry is SetCarry(false).
                    b.St = State.Carry;
                }
                else if (b.St == State.Carry)
                    b.St = State.Returning;
            }
            // Released bats return; resetting to outside lets the next Tick send them off again
            // when the player is under cover.
            if (!on) _wasInside = false;
        }

        /// <summary>
        /// Replaces the flock with new Returning bats. They start 1.2 units above the player with
        /// no spread and fly out to their orbit points.
        /// </summary>
        public static void Burst()
        {
            Clear();
            _wasInside = false;
            _failed = false;
            var lp = Player.m_localPlayer;
            if (lp == null) return;
            Create(lp, State.Returning, 0f);
        }

        // Shoulder and head slots, relative to the player, used while carried.
        private static readonly Vector3[] CarryOffsets =
        {
            new Vector3(-0.45f, 1.85f, 0f),
            new Vector3(0.45f, 1.85f, 0f),
            new Vector3(0f, 2.45f, 0f)
        };

        private static void Create(Player lp, State st, float spread)
        {
            for (int i = 0; i < Count; i++)
            {
                var go = VisualFx.CloneVisual("Bat", Strip);
                if (go == null)
                {
                    // Destroys the bats already made in this call, so no partial flock is left
                    // behind.
                    Clear();
                    _failed = true;
                    Debug.LogWarning("ValheimRogue: эффект летучих мышей отключён из-за ошибки создания");
                    return;
                }
                go.transform.localScale = Vector3.one * Scale;

                // Switch on every bool animator flag whose name mentions flying,
                // so the clone flaps its wings while the code moves it.
                var animator = go.GetComponentInChildren<Animator>();
                if (animator != null)
                {
                    // With root motion off, the animation cannot move the transform, so the code
                    // alone sets the position.
                    animator.applyRootMotion = false;
                    foreach (var par in animator.parameters)
                    {
                        if (par.type != AnimatorControllerParameterType.Bool)
                            continue;
                        string name = par.name.ToLowerInvariant();
                        if (name.Contains("fly"))
                            animator.SetBool(par.name, true);
                    }
                }

                float ang = Random.value * Mathf.PI * 2f;
                var b = new Bat
                {
                    Go = go, St = st,
                    Dir = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang))
                };
                // Spawn around the player.
                b.Pos = lp.transform.position + Vector3.up * 1.2f + b.Dir * spread;
                go.transform.position = b.Pos;
                Bats.Add(b);
            }
        }

        public static void Tick(Player lp)
        {
            // With no player, or with the effect off, the flock is destroyed and both flags are
            // reset, so turning the effect back on starts fresh.
            if (lp == null || !Fx.Active(Fx.BatsId))
            {
                if (Bats.Count > 0) Clear();
                _wasInside = false;
                _failed = false;
                return;
            }
            if (_failed)
                return;
            if (Bats.Count == 0)
            {
                // Builds orbiting bats 2 units around the player. If creation failed, the list is
                // still empty and this tick stops here.
                Create(lp, State.Orbit, 2f);
                if (Bats.Count == 0) return;
            }

            float dt = Time.deltaTime;
            float t = Time.time;
            Vector3 c = lp.transform.position;

            // The moment the player steps under cover, everyone in orbit takes
            // off. When he comes back out, they return from afar.
            bool inside = IsInside(lp);
            if (inside != _wasInside)
            {
                _wasInside = inside;
                // States change only on the frame cover flips. Carry bats match neither branch and
                // stay as they are.
                for (int i = 0; i < Bats.Count; i++)
                {
                    var b = Bats[i];
                    if (b.Go == null) continue;
                    if (inside && (b.St == State.Orbit || b.St == State.Returning))
                    {
                        b.St = State.Leaving;
                        b.Timer = 0f;
                    }
                    else if (!inside && (b.St == State.Away || b.St == State.Leaving))
                    {
                        float ang = Random.value * Mathf.PI * 2f;
                        b.Dir = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
                        // The bat restarts 28 units out and 12 up on a random side, so it visibly
                        // flies back in from a distance.
                        b.Pos = c + b.Dir * 28f + Vector3.up * 12f;
                        b.Go.SetActive(true);
                        b.Go.transform.position = b.Pos;
                        b.St = State.Returning;
                    }
                }
            }

            for (int i = 0; i < Bats.Count; i++)
            {
                var b = Bats[i];
                if (b.Go == null) continue;
                // Saved so the shared tail can turn the bat toward this frame's movement.
                Vector3 prev = b.Pos;

                switch (b.St)
                {
                    case State.Away:
                        continue;

                    case State.Orbit:
                    {
                        b.Pos = OrbitPos(i, c, t);
                        // These must match the speed and phase used in OrbitPos, so the tangent
                        // follows the real circling direction.
                        float speed = 1.6f + 0.25f * i;
                        float phase = i * Mathf.PI * 2f / Count;
                        float ang = t * speed + phase;
                        Vector3 tangent = new Vector3(-Mathf.Sin(ang), 0f, Mathf.Cos(ang));
                        b.Go.transform.position = b.Pos;
                        b.Go.transform.rotation = Quaternion.LookRotation(tangent, Vector3.up);
                        continue;
                    }

                    case State.Carry:
                    {
                        // The slot turns with the player, so the shoulder slots follow his facing,
                        // and it bobs by ±0.08 units.
                        Vector3 slot = c + lp.transform.rotation * CarryOffsets[i % CarryOffsets.Length] +
                                       Vector3.up * (Mathf.Sin(t * 9f + i) * 0.08f);
                        // The 1 − exp(−8·dt) factor keeps the easing independent of frame rate. At
                        // 60 fps it closes about 0.125 of the remaining gap each frame.
                        b.Pos = Vector3.Lerp(b.Pos, slot, 1f - Mathf.Exp(-dt * 8f));
                        b.Go.transform.position = b.Pos;
                        b.Go.transform.rotation = Quaternion.Slerp(b.Go.transform.rotation,
                            lp.transform.rotation, 1f - Mathf.Exp(-dt * 8f));
                        continue;
                    }

                    case State.Leaving:
                    {
                        b.Timer += dt;
                        b.Pos += (b.Dir * 9f + Vector3.up * 4f) * dt;
                        // On the frame the timer runs out, the bat is hidden and skips the
                        // transform write below.
                        if (b.Timer >= LeaveSeconds)
                        {
                            b.St = State.Away;
                            b.Go.SetActive(false);
                            continue;
                        }
                        break;
                    }

                    case State.Returning:
                    {
                        Vector3 target = OrbitPos(i, c, t);
                        Vector3 to = target - b.Pos;
                        // Speed is 12 units per second. At 60 fps the step is 0.2, so a bat within
                        // 0.5 of its moving orbit point switches to Orbit, and from the next tick
                        // OrbitPos places it exactly.
                        float step = 12f * dt;
                        if (to.magnitude <= step + 0.3f)
                        {
                            b.St = State.Orbit;
                            continue;
                        }
                        b.Pos += to.normalized * step;
                        break;
                    }
                }

                // Leaving and Returning bats reach this point: the position is written, then the
                // bat eases toward its movement direction at a rate of 8·dt per frame.
                b.Go.transform.position = b.Pos;
                Vector3 move = b.Pos - prev;
                // For moves shorter than about 0.003 units the current heading is kept.
                if (move.sqrMagnitude > 0.00001f)
                    b.Go.transform.rotation = Quaternion.Slerp(b.Go.transform.rotation,
                        Quaternion.LookRotation(move.normalized, Vector3.up), 8f * dt);
            }
        }

        public static void Clear()
        {
            // Destroys every clone that still exists and empties the list, so the next active Tick
            // builds a new flock.
            foreach (var b in Bats)
                if (b.Go != null) Object.Destroy(b.Go);
            Bats.Clear();
        }
    }
}
