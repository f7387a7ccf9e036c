/*
 * Runs a roguelike layer on top of the game. Each frame, Update ticks the run save, effects,
 * quests and vigor, and starts or resumes a run when a new local player appears. While
 * ChoiceQueue.Current holds a set, Update pauses the game and reads keyboard or gamepad input to
 * pick an option. OnGUI draws a side HUD, a toggleable buffs panel and the choice cards or notice
 * from the same static state. The pause is held from Update, LateUpdate and a Game.Update postfix,
 * and released with a short restore window. Harmony patches below skip character updates, mouse
 * look, cursor capture, item use and player input while IsOpen, BuffsOpen or HotbarBlocked is
 * true.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimRogue
{
    // Рендер меню выбора. Игра замораживается через Game.Pause и Time.timeScale = 0.
    public class RogueUI : MonoBehaviour
    {
        // Клавиша панели усилений. Панель видна только во время игры и скрыта на время выбора.
        public const KeyCode BuffsKey = KeyCode.B;

        // Задержка после открытия выбора, до которой ввод не принимается.
        public const float InputLockSeconds = 0.5f;
        // После выбора хотбар ещё недолго заблокирован, чтобы нажатая клавиша не применила предмет.
        public static float HotbarSuppressUntil;

        /// <summary>
        /// Uses unscaled time, which keeps running while timeScale is 0. After a pick, Update sets
        /// HotbarSuppressUntil 0.35 s ahead, so the block outlasts the closed choice by that long.
        /// </summary>
        public static bool HotbarBlocked => IsOpen || Time.unscaledTime < HotbarSuppressUntil;

        /// <summary>
        /// Runs only while the buffs panel is open. Digit keys toggle effects by list position. A
        /// left click toggles the effect whose rect in UiKit.Hits, keyed "fx_" + Id as in
        /// DrawBuffsMenu, contains the cursor.
        /// </summary>
        private void HandleEffectButtons() {
            var unlocked = Fx.UnlockedList();
            // Only the first nine unlocked effects get a digit; with 12 unlocked, effects 10 to 12
            // can be toggled only by clicking.
            for (int i = 0; i < unlocked.Count && i < 9; i++) {
                // Alpha1..Alpha9 and Keypad1..Keypad9 are consecutive KeyCode values, so adding i
                // selects the i-th digit; for example, i = 2 checks Alpha3 and Keypad3.
                if (Input.GetKeyDown((KeyCode)((int)KeyCode.Alpha1 + i)) ||
                    Input.GetKeyDown((KeyCode)((int)KeyCode.Keypad1 + i)))
                    Fx.Toggle(unlocked[i].Id);
            }
            if (Input.GetMouseButtonDown(0)) {
                Vector2 m = Input.mousePosition;
                // Input.mousePosition counts y up from the bottom, while GUI rects count down from
                // the top; on a 1080-pixel screen, mouse y 1000 becomes 80.
                m.y = Screen.height - m.y;
                foreach (var fx in unlocked) {
                    if (UiKit.Hits.TryGetValue("fx_" + fx.Id, out var r) && r.Contains(m)) {
                        Fx.Toggle(fx.Id);
                        // Stops after the first hit, so one click toggles at most one effect.
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// A queued set counts as open only while a local player exists, so with no player nothing
        /// pauses and no choice is drawn.
        /// </summary>
        public static bool IsOpen
        {
            get { return ChoiceQueue.Current != null && Player.m_localPlayer != null; }
        }

        /// <summary>
        /// Update compares this with the current player; a change to a different non-null player
        /// calls StartRun.
        /// </summary>
        private Player _lastPlayer;
        /// <summary>
        /// _showBuffs is the panel toggle; the static BuffsOpen mirrors it each frame for the input
        /// and cursor patches.
        /// </summary>
        private bool _showBuffs;
        public static bool BuffsOpen;

        // отслеживаем открытие новой очереди, чтобы сбрасывать защиту от случайного клика
        private ChoiceSet _shownSet;
        /// <summary>
        /// _sel is the highlighted card index, and _navUsed becomes true once navigation or a first
        /// gamepad confirm has revealed the highlight.
        /// </summary>
        private int _sel;
        private bool _navUsed;
        private float _openedAt;
        /// <summary>
        /// Set while a player exists so that SaveOnExit runs once, on the frame the player
        /// disappears.
        /// </summary>
        private bool _hadPlayer;

        // первый ход — отдельно
        private bool _awaitFirstMove;
        /// <summary>
        /// Set in StartRun and read by CheckFirstMove to wait 2 s after spawn and to measure
        /// per-frame movement.
        /// </summary>
        private float _spawnTime;
        private Vector3 _lastPos;

        /// <summary>
        /// Unscaled time at which to show the server warning; 0 means none is pending.
        /// </summary>
        private float _multiplayerWarnAt;

        /// <summary>
        /// Static so that EnforcePause and the Harmony patches share one pause state: _paused marks
        /// a pause taken here, _prevTimeScale is restored on release, and _resumeFrames counts down
        /// the restore window.
        /// </summary>
        private static bool _warned;
        private static bool _paused;
        private static float _prevTimeScale = 1f;
        private static int _resumeFrames;

        private void Update()
        {
            var lp = Player.m_localPlayer;
            if (lp != null) {
                RunSave.Tick(); // держим снимок в памяти
            }
            // запись на диск — и пока живой, и когда игрока уже нет
            BossChests.Tick();

            // Runs on the first frame without a player; clearing _hadPlayer first keeps SaveOnExit
            // from repeating on later frames.
            if (lp == null && _hadPlayer) {
                _hadPlayer = false;
                RunSave.SaveOnExit(); // смерть / выход в меню — пишем на диск (можно подождать)
            }
            if (lp != null) _hadPlayer = true;

            // Triggers once for each distinct non-null player object, not on every frame.
            if (lp != _lastPlayer) {
                _lastPlayer = lp;
                if (lp != null) {
                    StartRun(lp);
                }
            }

            // эффекты и постоянные визуалы
            VisualFx.TickAll(lp);
            Fx.Tick(lp);

            // предупреждение о мультиплеере с задержкой, чтобы не перекрыло загрузку мира
            if (_multiplayerWarnAt > 0f && lp != null && Time.unscaledTime >= _multiplayerWarnAt) {
                // Cleared before showing the message, so it is shown once per run start.
                _multiplayerWarnAt = 0f;
                lp.Message(MessageHud.MessageType.Center, "Bi0heim 0.4.64 (BETA) рассчитан на одиночную игру.\nВ мультиплеере мод может работать некорректно.");
            }

            // первый выбор — только когда игрок двинулся
            if (_awaitFirstMove && lp != null) {
                CheckFirstMove(lp);
            }

            // Read once, so the reset, pause and input below all see the same set.
            var cur = ChoiceQueue.Current;

            // новая очередь выбора: сбрасываем защиту и подсветку
            if (cur != _shownSet) {
                // A change includes moving to the next queued set after a pick, so every new set
                // restarts the input lock and hides the highlight.
                _shownSet = cur;
                _openedAt = Time.unscaledTime;
                _sel = 0;
                _navUsed = false;
            }

            // The buffs key is ignored during a choice and while chat or the console has focus;
            // Escape only closes an already shown panel.
            if (lp != null && !IsOpen)
            {
                if (Input.GetKeyDown(BuffsKey) && !IsTyping()) _showBuffs = !_showBuffs;
                else if (_showBuffs && Input.GetKeyDown(KeyCode.Escape)) _showBuffs = false;
            }
            // Opening a choice closes the panel, and it stays closed after the choice until
            // toggled again.
            if (IsOpen) _showBuffs = false;
            BuffsOpen = _showBuffs && lp != null;

            if (BuffsOpen) {
                HandleEffectButtons();
            }

            // Quests and vigor tick only when no choice is open, so they stop along with the game.
            if (!IsOpen) {
                SetPaused(false);
                Quests.Tick();
                Vigor.Tick();
                return;
            }

            // Called every open frame rather than once, because SetPaused also forces timeScale
            // back to 0 if something reset it.
            SetPaused(true);

            // защита от залипания клавиши или двойного засчёта
            if (Time.unscaledTime - _openedAt < InputLockSeconds) return;

            // если открыто игровое меню выхода — игнорируем ввод мода, чтобы не мешать E/Esc
            if (MainMenuOpen()) return;

            // Digits 1 to 3 map to indices 0 to 2; -1 means nothing picked this frame.
            int choice = -1;
            // цифры с основной клавиатуры и цифрового блока
            if (Input.GetKeyDown(KeyCode.Alpha1) || Input.GetKeyDown(KeyCode.Keypad1)) choice = 0;
            else if (Input.GetKeyDown(KeyCode.Alpha2) || Input.GetKeyDown(KeyCode.Keypad2)) choice = 1;
            else if (Input.GetKeyDown(KeyCode.Alpha3) || Input.GetKeyDown(KeyCode.Keypad3)) choice = 2;

            // Notice sets ignore digits 2 and 3 and any navigation; any confirm key picks index 0.
            if (cur.Message != null) {
                // уведомление — только подтверждение, перемещения нет
                choice = -1;
                if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)
                    || Input.GetKeyDown(KeyCode.Space) || Input.GetKeyDown(KeyCode.Alpha1)
                    || Input.GetKeyDown(KeyCode.Keypad1) || Pad.ConfirmDown())
                    choice = 0;
            } else {
                // навигация стрелками/DPad и подтверждение A
                int step = Pad.NavStep();
                if (step != 0) {
                    // The first navigation press only reveals the highlight on card 0; later
                    // presses move it, clamped to the ends. With 3 options, _sel 2 plus step 1
                    // stays 2.
                    if (_navUsed) _sel = Mathf.Clamp(_sel + step, 0, cur.Options.Count - 1);
                    _navUsed = true;
                } else if (choice < 0 && Pad.ConfirmDown()) {
                    // A gamepad confirm picks only after the highlight is visible, so the first A
                    // press just shows which card is selected.
                    if (_navUsed) choice = _sel;
                    else _navUsed = true; // первый A только подсвечивает варианты
                }
            }

            if (choice >= 0) {
                // Picks, then saves at once so the snapshot on disk already reflects this pick.
                HotbarSuppressUntil = Time.unscaledTime + 0.35f;
                ChoiceQueue.Pick(choice);
                RunSave.Save();
            }
        }

        // Открыто ли игровое меню выхода (ESC/пауза)
        private static bool MainMenuOpen()
        {
            // Any exception from the game's menu check is treated as the menu being closed.
            try { return Menu.IsVisible(); } catch { return false; }
        }

        // Открыто ли любое окно игры (меню выхода, инвентарь, карта, торговец, выбор построек)
        private static bool GameWindowOpen()
        {
            // Stops at the first visible window; any exception counts as no window open.
            try {
                if (Menu.IsVisible()) return true;
                if (InventoryGui.IsVisible()) return true;
                if (Minimap.IsOpen()) return true;
                if (StoreGui.IsVisible()) return true;
                if (Hud.IsPieceSelectionVisible()) return true;
            } catch { }
            return false;
        }

        private static bool IsTyping()
        {
            // чат и консоль прячут наши клавиши
            try {
                // While typing, the buffs key must not toggle the panel.
                if (Chat.instance != null && Chat.instance.HasFocus()) return true;
                if (Console.IsVisible()) return true;
            } catch { }
            return false;
        }

        private void StartRun(Player lp)
        {
            // Run state is reset before Begin, which reports whether a saved run was resumed.
            RoguePlugin.ResetRun();

            bool resumed = RunSave.Begin();
            // Only a fresh run waits for the first move to offer the start weapon; Active stays
            // false until CheckFirstMove sets it.
            _awaitFirstMove = !resumed;
            if (!resumed) RunSave.Active = false;

            _spawnTime = Time.unscaledTime;
            _lastPos = lp.transform.position;

            // предупреждение о мультиплеере откладываем — иначе оно перекрывает
            // загрузку мира, и игрок не видит, что произошло при создании персонажа
            _multiplayerWarnAt = 0f;
            try {
                // Only a client on a server it does not host gets the warning, delayed by 8 s of
                // unscaled time.
                if (ZNet.instance != null && !ZNet.instance.IsServer()) {
                    _multiplayerWarnAt = Time.unscaledTime + 8f;
                    Debug.LogWarning("ValheimRogue: вход на чужой сервер, мод рассчитан на одиночную игру");
                }
            } catch { }
        }

        // Первый выбор (стартовое оружие) выдаётся, когда игрок сам пошёл клавишами WASD.
        private void CheckFirstMove(Player lp)
        {
            // _lastPos is updated before the early returns, so moved is always a single-frame
            // delta, even right after the 2 s wait.
            Vector3 pos = lp.transform.position;
            float moved = Vector3.Distance(pos, _lastPos);
            _lastPos = pos;

            // During the first 2 s after spawn, movement is measured but never triggers the
            // choice.
            if (Time.unscaledTime - _spawnTime < 2f) return; // не сразу после входа
            if (IsOpen) return;

            bool walking = Input.GetKey(KeyCode.W) || Input.GetKey(KeyCode.A)
                || Input.GetKey(KeyCode.S) || Input.GetKey(KeyCode.D);
            // слишком большой сдвиг — телепорт, а не шаг
            if (walking && moved > 0.005f && moved < 2f) {
                // A WASD key must be held and the frame's move must be between 0.005 and 2 units.
                // A move of 0.1 counts; 0 (pushing against a wall) or 5 (a teleport) does not.
                _awaitFirstMove = false;
                ChoiceQueue.Enqueue(ChoiceFactory.StartWeaponChoice());
                RunSave.Active = true;
            }
        }

        /// <summary>
        /// Called from LateUpdate and from the Game.Update postfix, so the pause is restored after
        /// code that might lift it.
        /// </summary>
        public static void EnforcePause()
        {
            if (IsOpen) SetPaused(true);
        }

        // при выходе из игры пишем снимок на диск
        private void OnApplicationQuit()
        {
            // Writes the snapshot when the application closes, apart from the exit save in Update.
            RunSave.Save();
        }

        private void LateUpdate()
        {
            // Runs after all Update calls: first re-pause if a choice is open, then continue any
            // restore countdown.
            EnforcePause();
            CheckResume();
        }

        /// <summary>
        /// Repeated calls with the same value do no extra work, apart from forcing timeScale back
        /// to 0 while paused.
        /// </summary>
        private static void SetPaused(bool pause)
        {
            if (pause) {
                if (!_paused) {
                    // If timeScale is already 0, 1 is stored instead, so unpausing never restores
                    // a frozen scale.
                    _prevTimeScale = Time.timeScale > 0 ? Time.timeScale : 1f;
                    _paused = true;
                    try {
                        // Game.Pause is found by reflection; if it is missing or throws, the call
                        // is skipped and only timeScale freezes the game.
                        MethodInfo m = typeof(Game).GetMethod("Pause", BindingFlags.Public | BindingFlags.Static);
                        if (m != null) m.Invoke(null, null);
                    } catch { }
                }
                // игра со своей паузой часто снимает Time.timeScale обратно — перехватываем кадр
                if (Time.timeScale != 0f) {
                    // The warning is logged only the first time the scale had to be forced back.
                    Time.timeScale = 0f;
                    if (!_warned) {
                        _warned = true;
                        Debug.LogWarning("ValheimRogue: игра сбрасывала паузу, удерживаем принудительно");
                    }
                }
            } else if (_paused) {
                _paused = false;
                try {
                    MethodInfo m = typeof(Game).GetMethod("Unpause", BindingFlags.Public | BindingFlags.Static);
                    if (m != null) m.Invoke(null, null);
                } catch { }
                // Restores the remembered scale, falling back to 1.
                Time.timeScale = _prevTimeScale > 0 ? _prevTimeScale : 1f;
                // For the next 30 LateUpdate frames, CheckResume undoes any timeScale of 0 left
                // behind by the game.
                _resumeFrames = 30;
            }
        }

        private static void CheckResume()
        {
            // The countdown runs only while not paused; pausing again halts it with the count
            // intact.
            if (_resumeFrames <= 0 || _paused) return;
            _resumeFrames--;
            if (Time.timeScale == 0f)
                Time.timeScale = _prevTimeScale > 0f ? _prevTimeScale : 1f;
        }

        private void OnDestroy()
        {
            // Releases the pause if this component is destroyed while a choice is open.
            SetPaused(false);
        }

        // --- отрисовка -------------------------------------------------
        private void OnGUI()
        {
            // Draws only on Repaint events, so all clicks and keys are read in Update rather than
            // through GUI controls.
            if (Event.current.type != EventType.Repaint) return;
            if (Player.m_localPlayer == null) return;
            UiKit.Ensure();
            var cur = ChoiceQueue.Current;
            // при открытых окнах игры (инвентарь, карта, меню) наш HUD убираем;
            // меню усилений и выбор скрываются только ESC-меню
            bool gameMenu = MainMenuOpen();
            // Other game windows hide only the HUD; the buffs panel and choice are hidden only by
            // the ESC menu.
            if (!GameWindowOpen())
                DrawHud();
            if (cur == null && _showBuffs && !gameMenu)
                DrawBuffsMenu();
            if (cur != null && !gameMenu) DrawChoice(cur);
        }

        private void DrawHud()
        {
            // Every pixel size is multiplied by UiKit.Scale.
            float s = UiKit.Scale;
            float w = 310f * s, pad = 16f * s;
            float inner = w - 2f * pad;

            var items = new List<UiItem>();
            items.Add(new UiItem { Kind = UiKind.Heading, Text = Meta.CurrentBiome.Name });
            items.Add(new UiItem { Kind = UiKind.Line });
            items.Add(new UiItem { Kind = UiKind.Row, Text = "Уровень", Right = RoguePlugin.Level.ToString() });
            items.Add(new UiItem { Kind = UiKind.Bar,
                Frac = RoguePlugin.Xp / (float)Mathf.Max(1, RoguePlugin.XpForNextLevel),
                Text = RoguePlugin.Xp.ToString() + " / " + RoguePlugin.XpForNextLevel });
            items.Add(new UiItem { Kind = UiKind.Row, Text = "Бодрость",
                Right = Vigor.Remaining > 0 ? Vigor.Format() : "нет" });
            items.Add(new UiItem { Kind = UiKind.Line });
            items.Add(new UiItem { Kind = UiKind.HeadingLeft, Text = "Задания" });
            if (Quests.Active.Count == 0)
                items.Add(new UiItem { Kind = UiKind.Small, Text = "Нет активных заданий" });
            foreach (var q in Quests.Active)
            {
                // Progress is capped at Count, so 7 of 5 shows as 5 / 5 with a full bar.
                int shown = Mathf.Min(q.Progress, q.Count);
                items.Add(new UiItem { Kind = UiKind.Text, Text = q.Text });
                items.Add(new UiItem { Kind = UiKind.Bar, Frac = shown / (float)Mathf.Max(1, q.Count),
                    Text = shown.ToString() + " / " + q.Count.ToString() });
            }
            items.Add(new UiItem { Kind = UiKind.Line });
            items.Add(new UiItem { Kind = UiKind.Small,
                Text = "[" + BuffsKey.ToString() + "] Усиления (" + Buffs.TotalStacks() + ")" });

            float height = UiKit.StackHeight(items, inner) + 2f * pad;
            // The panel top sits 200 scaled units above screen centre, but never closer than 20 to
            // the top edge.
            float y = Mathf.Max(20f * s, Screen.height * 0.5f - 200f * s);
            // Anchored to the right edge with an 18-unit margin.
            Rect rect = new Rect(Screen.width - w - 18f * s, y, w, height);
            UiKit.DrawStack(items, new Rect(rect.x + pad, rect.y + pad, inner, height - 2f * pad));
        }

        private void DrawBuffsMenu()
        {
            float s = UiKit.Scale;
            float w = 480f * s, pad = 22f * s, inner = w - 2f * pad;

            var items = new List<UiItem>();
            items.Add(new UiItem { Kind = UiKind.Heading, Text = "Усиления" });
            items.Add(new UiItem { Kind = UiKind.Line });
            int n = 0;
            foreach (var b in Buffs.Pool)
            {
                // Only buffs with at least one stack are listed, in pool order; n counts them for
                // the empty message.
                int st = Buffs.Stacks(b.Id);
                if (st <= 0) continue;
                n++;
                items.Add(new UiItem { Kind = UiKind.Row, Text = b.Name + " " + st.ToString() + " / " + b.Max, Right = Buffs.TotalText(b, st) });
            }
            if (n == 0) {
                items.Add(new UiItem { Kind = UiKind.Text, Text = "Пока нет усилений." });
                items.Add(new UiItem { Kind = UiKind.Small, Text = "Они выбираются при получении нового уровня." });
            }

            var fxs = Fx.UnlockedList();
            // Cleared before the stack is rebuilt, so the click rects match this frame's layout.
            UiKit.Hits.Clear();
            if (fxs.Count > 0) {
                items.Add(new UiItem { Kind = UiKind.Line });
                items.Add(new UiItem { Kind = UiKind.HeadingLeft, Text = "Эффекты" });
                items.Add(new UiItem { Kind = UiKind.Small,
                    Text = "Одновременно работает только один эффект" });
                for (int i = 0; i < fxs.Count; i++) {
                    items.Add(new UiItem { Kind = UiKind.Toggle,
                        Id = "fx_" + fxs[i].Id,
                        Text = fxs[i].Name,
                        Right = (Fx.IsEnabled(fxs[i].Id) ? "ВКЛ" : "ВЫКЛ") + "  [" + (i + 1) + "]" });
                    if (!string.IsNullOrEmpty(fxs[i].Perks))
                        items.Add(new UiItem { Kind = UiKind.Small, Text = fxs[i].Perks });
                }
            }
            items.Add(new UiItem { Kind = UiKind.Line });
            items.Add(new UiItem { Kind = UiKind.Small, Text = "[" + BuffsKey.ToString() + "] или [Esc]: закрыть" });

            float height = UiKit.StackHeight(items, inner) + 2f * pad;
            // The panel is centred on both axes, and its height follows the item count.
            Rect rect = new Rect((Screen.width - w) / 2f, (Screen.height - height) / 2f, w, height);
            GUI.Box(rect, GUIContent.none, UiKit.Panel);
            UiKit.DrawStack(items, new Rect(rect.x + pad, rect.y + pad, inner, height - 2f * pad));
        }

        private void DrawNotice(ChoiceSet cur)
        {
            float s = UiKit.Scale;
            Color prev = GUI.color;

            // A 60% black overlay dims the whole screen behind the notice.
            GUI.color = new Color(0f, 0f, 0f, 0.6f);
            GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), Texture2D.whiteTexture);
            GUI.color = Color.white;

            float w = 720f * s, h = 380f * s;
            Rect box = new Rect((Screen.width - w) / 2f, (Screen.height - h) / 2f, w, h);
            GUI.Box(box, GUIContent.none, UiKit.Card);

            float pad = 36f * s;
            UiKit.Label(new Rect(box.x + pad, box.y + 22f * s, w - 2f * pad, 56f * s), cur.Title, UiKit.Title);
            UiKit.DrawLine(new Rect(box.x + pad, box.y + 82f * s, w - 2f * pad, 2f * s));
            UiKit.Label(new Rect(box.x + pad, box.y + 98f * s, w - 2f * pad, 190f * s), cur.Message, UiKit.BodyCenter);

            // одна кнопка «ОК»
            float bw = 160f * s, bh = 50f * s;
            // The button is centred horizontally, 28 scaled units above the box bottom.
            Rect btn = new Rect(box.x + (w - bw) / 2f, box.yMax - bh - 28f * s, bw, bh);
            GUI.color = new Color(1f, 0.78f, 0.3f, 1f);
            // A gold rectangle 3 units larger on each side, drawn behind the button, forms its
            // border.
            GUI.DrawTexture(new Rect(btn.x - 3f * s, btn.y - 3f * s, btn.width + 6f * s, btn.height + 6f * s), Texture2D.whiteTexture);
            GUI.color = Color.white;
            GUI.Box(btn, GUIContent.none, UiKit.Card);
            UiKit.Label(btn, "OK", UiKit.Heading);
            UiKit.Label(new Rect(box.x, btn.yMax + 2f * s, w, 22f * s), "Enter, пробел или A на геймпаде", UiKit.SmallCenter);

            GUI.color = prev;
        }

        private void DrawChoice(ChoiceSet cur)
        {
            // Sets with a Message use the single-button notice layout instead of cards.
            if (cur.Message != null) {
                DrawNotice(cur);
                return;
            }
            float s = UiKit.Scale;
            Color prev = GUI.color;

            GUI.color = new Color(0f, 0f, 0f, 0.6f);
            GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), Texture2D.whiteTexture);
            GUI.color = prev;

            int n = cur.Options.Count;
            float cardW = 310f * s, cardH = 250f * s, gap = 28f * s;
            // Total row width: with n = 3 and scale 1, 3 × 310 + 2 × 28 = 986, so on a 1920-wide
            // screen startX = 467.
            float groupW = n * cardW + (n - 1) * gap;
            float startX = (Screen.width - groupW) / 2f;
            // Cards sit 30 units below true centre, leaving room for the title and hint above.
            float cy = (Screen.height - cardH) / 2f + 30f * s;

            UiKit.Label(new Rect(0f, cy - 125f * s, Screen.width, 56f * s), cur.Title, UiKit.Title);
            UiKit.DrawLine(new Rect((Screen.width - 460f * s) / 2f, cy - 62f * s, 460f * s, 2f * s));
            string numList = n >= 3 ? "1, 2 или 3" : n == 2 ? "1 или 2" : "1";
            UiKit.Label(new Rect(0f, cy - 56f * s, Screen.width, 26f * s), "Нажмите " + numList + "  (геймпад: влево/вправо и A)", UiKit.SmallCenter);

            float bubbleSize = 48f * s, side = 18f * s;

            for (int i = 0; i < n; i++)
            {
                var opt = cur.Options[i];
                Rect card = new Rect(startX + i * (cardW + gap), cy, cardW, cardH);

                GUI.color = Color.white;
                GUI.Box(card, GUIContent.none, UiKit.Card);

                // подсветка выбора стрелками/DPad
                if (_navUsed && i == _sel)
                {
                    // Four strips of thickness bth around the card draw the highlight frame.
                    float bth = 3f * s;
                    GUI.color = new Color(1f, 0.78f, 0.3f, 1f);
                    GUI.DrawTexture(new Rect(card.x - bth, card.y - bth, card.width + 2f * bth, bth), Texture2D.whiteTexture);
                    GUI.DrawTexture(new Rect(card.x - bth, card.yMax, card.width + 2f * bth, bth), Texture2D.whiteTexture);
                    GUI.DrawTexture(new Rect(card.x - bth, card.y, bth, card.height), Texture2D.whiteTexture);
                    GUI.DrawTexture(new Rect(card.xMax, card.y, bth, card.height), Texture2D.whiteTexture);
                    GUI.color = Color.white;
                }

                // The number bubble is centred on the card's top edge, with half of it above the
                // card.
                Rect bubble = new Rect(card.x + (cardW - bubbleSize) / 2f, card.y - bubbleSize / 2f, bubbleSize, bubbleSize);
                GUI.DrawTexture(bubble, UiKit.CircleTex, ScaleMode.StretchToFill, true);
                UiKit.Label(bubble, (i + 1).ToString(), UiKit.Number);

                float ny = card.y + bubbleSize / 2f + 10f * s;
                Rect nameRect = new Rect(card.x + side, ny, cardW - 2f * side, 60f * s);
                UiKit.Label(nameRect, opt.Name, UiKit.Heading);
                UiKit.DrawLine(new Rect(card.x + side, nameRect.yMax + 4f * s, cardW - 2f * side, 2f * s));
                UiKit.Label(new Rect(card.x + side, nameRect.yMax + 14f * s, cardW - 2f * side, 84f * s), opt.Description, UiKit.BodyCenter);
                // Details is an optional delegate called on every repaint, so its text can change
                // while the choice is shown.
                string extra = opt.Details != null ? opt.Details() : null;
                if (!string.IsNullOrEmpty(extra))
                    UiKit.Label(new Rect(card.x + side, card.yMax - 54f * s, cardW - 2f * side, 44f * s), extra, UiKit.SmallCenter);

                GUI.color = prev;
            }

            // Shown only when more than one set is pending; the number shown is Pending.Count
            // minus one, so 3 pending shows 2.
            if (ChoiceQueue.Pending.Count > 1) {
                UiKit.Label(new Rect(0f, cy + cardH + 20f * s, Screen.width, 28f * s),
                    "Ещё выборов в очереди: " + (ChoiceQueue.Pending.Count - 1), UiKit.SmallCenter);
            }
        }
    }

    // игра может снять паузу в своём Update — возвращаем её сразу после
    [HarmonyPatch(typeof(Game), "Update")]
    public static class GameUpdatePausePatch
    {
        /// <summary>
        /// Runs after each Game.Update, putting the pause back if that update lifted it.
        /// </summary>
        private static void Postfix()
        {
            RogueUI.EnforcePause();
        }
    }

    // пока открыт выбор, не даём игре обновлять персонажей
    [HarmonyPatch]
    public static class FreezeCharacterFixedPatch
    {
        /// <summary>
        /// Filled in Prepare; if Character declares neither method, Prepare returns false and the
        /// patch is not applied.
        /// </summary>
        private static MethodBase _target;

        private static bool Prepare()
        {
            _target = Find();
            return _target != null;
        }

        private static MethodBase TargetMethod()
        {
            return _target ?? Find();
        }

        private static MethodBase Find()
        {
            // CustomFixedUpdate is tried first; only methods declared directly on Character are
            // considered.
            foreach (var name in new[] { "CustomFixedUpdate", "FixedUpdate" }) {
                var m = AccessTools.DeclaredMethod(typeof(Character), name);
                if (m != null) return m;
            }
            return null;
        }

        private static bool Prefix()
        {
            // Returning false skips the original, so no character runs its fixed update while a
            // choice is open.
            return !RogueUI.IsOpen;
        }
    }

    [HarmonyPatch(typeof(Player), "FixedUpdate")]
    public static class FreezePlayerFixedPatch
    {
        private static bool Prefix()
        {
            // The player's own FixedUpdate is skipped while a choice is open.
            return !RogueUI.IsOpen;
        }
    }

    [HarmonyPatch(typeof(Player), "SetMouseLook")]
    public static class MouseLookPatch
    {
        /// <summary>
        /// Camera turning is skipped while a choice is open.
        /// </summary>
        private static bool Prefix() { return !RogueUI.IsOpen; }
    }

    [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
    public static class MouseCapturePatch
    {
        /// <summary>
        /// Skipping mouse capture while a choice is open leaves the cursor state as it was.
        /// </summary>
        private static bool Prefix() { return !RogueUI.IsOpen; }
    }

    // блокируем хотбар и применение предметов на время выбора и сразу после него
    [HarmonyPatch(typeof(Player), "UseHotbarItem")]
    public static class HotbarUsePatch
    {
        private static bool Prefix()
        {
            // Blocks hotbar use during a choice and for 0.35 s after a pick.
            return !RogueUI.HotbarBlocked;
        }
    }

    [HarmonyPatch(typeof(Humanoid), "UseItem")]
    public static class HumanoidUseItemPatch
    {
        private static bool Prefix(Humanoid __instance)
        {
            // Only the local player's item use is blocked; other humanoids run the original.
            if (__instance != Player.m_localPlayer) return true;
            return !RogueUI.HotbarBlocked;
        }
    }

    // во время выбора игрок не получает игровой ввод
    [HarmonyPatch(typeof(Player), "TakeInput")]
    public static class TakeInputPatch
    {
        private static void Postfix(ref bool __result)
        {
            // Overrides whatever TakeInput computed, so the player gets no game input during a
            // choice.
            if (RogueUI.IsOpen) __result = false;
        }
    }

    [HarmonyPatch(typeof(Player), "TakeInput")]
    public static class MenuTakeInputPatch
    {
        private static void Postfix(ref bool __result)
        {
            // A separate patch on the same method also blocks input while the buffs panel is open.
            if (RogueUI.BuffsOpen) __result = false;
        }
    }

    [HarmonyPatch]
    public static class MenuCursorPatch
    {
        /// <summary>
        /// Prepare skips the patch if GameCamera has no UpdateMouseCapture method.
        /// </summary>
        private static bool Prepare() { return AccessTools.Method(typeof(GameCamera), "UpdateMouseCapture") != null; }
        private static MethodBase TargetMethod() { return AccessTools.Method(typeof(GameCamera), "UpdateMouseCapture"); }
        private static void Postfix()
        {
            if (!RogueUI.BuffsOpen) return;
            // Runs after the game's own capture logic, so the cursor stays free and visible for
            // clicking effects.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }
    }
}
