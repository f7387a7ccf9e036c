/*
 * Turns gamepad and keyboard input into single left/right steps and a confirm press for the choice
 * cards. Init looks up ZInput's button and left-stick methods once by reflection. NavStep and
 * ConfirmDown both call Init first, so either one can be called first. NavStep mixes button
 * presses, which fire once per press, with a stick reading that has to return toward the centre
 * before it can fire again; _prevDir holds that state between calls.
 */
using System.Reflection;
using UnityEngine;

namespace ValheimRogue
{
    // Навигация по картам выбора с джойстика и клавиатуры. Кнопки ZInput и стик берутся через отражение,
    // оси джойстика читаются напрямую.
    public static class Pad
    {
        static readonly string[] LeftButtons = { "JoyDPadLeft", "JoyLStickLeft", "JoyTabLeft" };
        static readonly string[] RightButtons = { "JoyDPadRight", "JoyLStickRight", "JoyTabRight" };
        static readonly string[] ConfirmButtons = { "JoyButtonA" };
        /// <summary>
        /// Unity axis names read alongside the ZInput stick. If reading an axis throws, its
        /// AxisBroken slot is set and that axis is skipped from then on.
        /// </summary>
        static readonly string[] Axes = { "JoyAxis 1", "JoyAxis 6" };
        static readonly bool[] AxisBroken = new bool[2];
        static MethodInfo _btnDown;
        static MethodInfo _stickX;
        static bool _inited;
        static int _prevDir;

        static void Init()
        {
            if (_inited)
            {
                return;
            }
            // Set before the lookups, so a failed lookup is not retried. The MethodInfo fields
            // then stay null, and callers treat that input source as silent.
            _inited = true;
            try
            {
                _btnDown = typeof(ZInput).GetMethod("GetButtonDown", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(string) }, null);
                _stickX = typeof(ZInput).GetMethod("GetJoyLeftStickX", BindingFlags.Public | BindingFlags.Static);
            }
            catch { }
        }

        // 0 нет, -1 влево, +1 вправо, только по краю стика и по новому нажатию
        public static int NavStep()
        {
            Init();
            int dir = 0;
            // Buttons and keys return at once and leave _prevDir unchanged. Left is tested first,
            // so pressing left and right together gives -1.
            if (Down(LeftButtons) || Input.GetKeyDown(KeyCode.JoystickButton4) || Input.GetKeyDown(KeyCode.LeftArrow)) return -1;
            if (Down(RightButtons) || Input.GetKeyDown(KeyCode.JoystickButton5) || Input.GetKeyDown(KeyCode.RightArrow)) return 1;
            float x = Horizontal();
            // The stick fires past 0.6 and rearms only below 0.35. Example: x = 0.7 gives +1 and
            // latches; 0.7 again gives 0; 0.5 keeps the latch; 0.2 clears it; 0.7 then gives +1
            // again. Swinging straight from 0.7 to -0.7 gives -1, because dir differs from the
            // latch.
            if (x < -0.6f) dir = -1; else if (x > 0.6f) dir = 1;
            int edge = dir != 0 && dir != _prevDir ? dir : 0;
            if (Mathf.Abs(x) < 0.35f) { _prevDir = 0; return edge; }
            if (dir != 0) _prevDir = dir;
            return edge;
        }

        // Подтверждение: кнопка A джойстика или Enter.
        public static bool ConfirmDown()
        {
            Init();
            return Down(ConfirmButtons) || Input.GetKeyDown(KeyCode.JoystickButton0) || Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter);
        }

        /// <summary>
        /// Returns true as soon as any name reports a press. Each name is tried separately, so one
        /// name that throws does not stop the rest.
        /// </summary>
        static bool Down(string[] names)
        {
            foreach (string n in names)
            {
                try
                {
                    if (_btnDown != null && (bool)_btnDown.Invoke(null, new object[] { n }))
                    {
                        return true;
                    }
                }
                catch { }
            }
            return false;
        }

        /// <summary>
        /// Returns whichever reading has the largest magnitude, with its sign. For example, stick
        /// 0.3 and an axis at -0.8 give -0.8.
        /// </summary>
        static float Horizontal()
        {
            float v = 0f;
            try
            {
                if (_stickX != null)
                {
                    var ps = _stickX.GetParameters();
                    object[] args = new object[ps.Length];
                    for (int i = 0; i < ps.Length; i++)
                    {
                        // Each parameter gets its declared default, or false where it has none. If
                        // Invoke throws, the catch leaves v at 0 and only the axes count.
                        args[i] = ps[i].HasDefaultValue ? ps[i].DefaultValue : false;
                    }
                    var r = (float)_stickX.Invoke(null, args);
                    if (Mathf.Abs(r) > Mathf.Abs(v))
                    {
                        v = r;
                    }
                }
            }
            catch { }
            for (int a = 0; a < Axes.Length; a++)
            {
                if (AxisBroken[a])
                {
                    continue;
                }
                try
                {
                    float s = Input.GetAxisRaw(Axes[a]);
                    if (Mathf.Abs(s) > Mathf.Abs(v))
                    {
                        v = s;
                    }
                }
                catch
                {
                    AxisBroken[a] = true;
                }
            }
            return v;
        }
    }
}
