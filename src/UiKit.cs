/*
 * Builds and caches the IMGUI look for the mod's windows. It picks fonts that contain a Cyrillic
 * glyph, paints frame, line, bar-fill and circle textures pixel by pixel, and derives label and
 * box styles whose font sizes follow screen height. Ensure must run before any drawing call reads
 * the public styles or textures, and it only rebuilds when a texture is gone or the scale has
 * changed. StackHeight and DrawStack lay out a list of UiItem rows with the same per-kind heights
 * and gap, so a caller can size a panel first and then draw into it. Toggle rows record their
 * button rectangles in Hits so the caller can test clicks against them.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ValheimRogue
{
    public static class UiKit
    {
        public static readonly Color Gold = new Color(1f, 0.72f, 0.36f, 1f);
        public static readonly Color GoldDark = new Color(0.62f, 0.4f, 0.14f, 1f);
        public static readonly Color Ink = new Color(0.04f, 0.03f, 0.02f, 1f);
        public static readonly Color TextCol = new Color(0.93f, 0.89f, 0.8f, 1f);
        public static readonly Color Muted = new Color(0.74f, 0.68f, 0.57f, 1f);

        /// <summary>
        /// All of these are rebuilt together by BuildStyles and stay null until the first Ensure
        /// call, which checks Panel to detect a first run.
        /// </summary>
        public static GUIStyle Panel, Card, BarBg,
            Title, Heading, HeadingLeft, Body, BodyCenter, BodyRight, Small, SmallCenter, Number, BarText;

        public static Texture2D LineTex, FillTex, CircleTex;

        /// <summary>
        /// Screen height divided by 1080, clamped to 0.7–1.6. Every pixel size in the styles and
        /// the layout is multiplied by it.
        /// </summary>
        public static float Scale = 1f;
        /// <summary>
        /// Button rectangles of drawn Toggle rows, keyed by item Id. Entries are overwritten each
        /// time the row is drawn.
        /// </summary>
        public static readonly Dictionary<string, Rect> Hits = new Dictionary<string, Rect>();

        /// <summary>
        /// Starts at -1 so the first scale comparison in Ensure can never match.
        /// </summary>
        private static float _builtScale = -1f;
        private static Texture2D _panelTex, _cardTex, _barTex;
        private static Font _titleFont, _bodyFont;
        private static bool _fontsReady;

        /// <summary>
        /// Cheap enough to call every frame: it returns early unless styles were never built, a
        /// texture was destroyed, or screen height moved the scale. Example: a 1440-pixel-high
        /// screen gives 1.333, so a 38-point title becomes 51, and a 2160-pixel screen clamps to
        /// 1.6. Because MakeLabel copies GUI.skin.label, this has to run inside OnGUI.
        /// </summary>
        public static void Ensure()
        {
            if (!_fontsReady) LoadFonts();
            float s = Mathf.Clamp(Screen.height / 1080f, 0.7f, 1.6f);
            bool neededTexMissing = _panelTex == null || _cardTex == null || _barTex == null ||
                                    LineTex == null || FillTex == null || CircleTex == null;
            if (Panel != null && !neededTexMissing && Mathf.Abs(s - _builtScale) < 0.001f) return;
            _builtScale = s;
            Scale = s;
            // Textures don't depend on scale, so they are recreated only when one is missing. A
            // scale change alone just rebuilds the styles.
            if (neededTexMissing) BuildTextures();
            BuildStyles();
        }

        private static void LoadFonts()
        {
            // Set first so that a lookup which finds no suitable font isn't repeated on every
            // call.
            _fontsReady = true;
            Font[] all = Resources.FindObjectsOfTypeAll<Font>();
            string names = "";
            foreach (Font f in all)
                if (f != null) names += f.name + "; ";
            Debug.Log("ValheimRogue: найдены шрифты: " + names);
            _titleFont = PickFont(all, "Norsebold", "Norse", "AveriaSerifLibre-Bold", "AveriaSerifLibre-Regular");
            _bodyFont = PickFont(all, "AveriaSansLibre-Regular", "AveriaSansLibre-Bold", "AveriaSerifLibre-Regular", "AveriaSerifLibre-Bold");
            Debug.Log("ValheimRogue: шрифт заголовков = " + (_titleFont != null ? _titleFont.name : "стандартный") +
                      ", шрифт текста = " + (_bodyFont != null ? _bodyFont.name : "стандартный"));
        }

        /// <summary>
        /// Tries each preferred name in order, case-insensitively, and accepts a font only if it
        /// has the glyph 'Ж', so Cyrillic text can render. If none match, it falls back to the
        /// first loaded font with that glyph whose name doesn't start with LegacyRuntime or Arial.
        /// A null result leaves the style on Unity's default font.
        /// </summary>
        private static Font PickFont(Font[] all, params string[] preferred)
        {
            foreach (string want in preferred)
            {
                foreach (Font f in all)
                {
                    if (f == null) continue;
                    if (string.Equals(f.name, want, System.StringComparison.OrdinalIgnoreCase) &&
                        f.HasCharacter('Ж'))
                        return f;
                }
            }
            foreach (Font f in all)
            {
                if (f == null) continue;
                if (f.name.StartsWith("LegacyRuntime") || f.name.StartsWith("Arial")) continue;
                if (f.HasCharacter('Ж')) return f;
            }
            return null;
        }

        private static Texture2D NewTex(int w, int h)
        {
            var t = new Texture2D(w, h, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            t.hideFlags = HideFlags.HideAndDontSave;
            return t;
        }

        /// <summary>
        /// Paints a square frame for nine-slice boxes, where d is the pixel's distance to the
        /// nearest edge. At 0 it is the dark outline, from 1 to ringWidth the ring colour, the next
        /// pixel a 35% blend from ink toward the fill, and the rest a vertical gradient from
        /// fillBottom at row 0 to fillTop at the last row. With size 24 and ringWidth 2, pixel
        /// (0,5) is ink, (2,5) is ring and (3,5) is the blend.
        /// </summary>
        private static Texture2D MakeFrame(int size, int ringWidth, Color fillTop, Color fillBottom, Color ring)
        {
            var t = NewTex(size, size);
            t.filterMode = FilterMode.Point;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    int dx = Mathf.Min(x, size - 1 - x);
                    int dy = Mathf.Min(y, size - 1 - y);
                    int d = Mathf.Min(dx, dy);
                    Color c;
                    float t01 = y / (size - 1f);
                    Color fill = Color.Lerp(fillBottom, fillTop, t01);
                    if (d == 0) c = Ink;
                    else if (d <= ringWidth) c = ring;
                    else if (d == ringWidth + 1) c = Color.Lerp(Ink, fill, 0.35f);
                    else c = fill;
                    // Clears the corner pixel and its two edge neighbours (dx+dy of 0 or 1), which
                    // slightly rounds each corner.
                    if (dx + dy < 2) c = new Color(0, 0, 0, 0);
                    t.SetPixel(x, y, c);
                }
            }
            // SetPixel changes reach the GPU only after Apply.
            t.Apply();
            return t;
        }

        /// <summary>
        /// Panel and card use 24-pixel frames with a 2-pixel ring, and the bar background uses a
        /// 12-pixel frame with a 1-pixel ring. The borders given in BuildStyles (8 and 3) keep
        /// those rings from stretching.
        /// </summary>
        private static void BuildTextures()
        {
            _panelTex = MakeFrame(24, 2, new Color(0.14f, 0.10f, 0.07f, 0.90f), new Color(0.07f, 0.05f, 0.035f, 0.92f), new Color(0.58f, 0.39f, 0.16f, 1f));
            _cardTex = MakeFrame(24, 2, new Color(0.22f, 0.15f, 0.09f, 0.96f), new Color(0.11f, 0.08f, 0.05f, 0.97f), new Color(0.88f, 0.60f, 0.24f, 1f));
            _barTex = MakeFrame(12, 1, new Color(0.05f, 0.04f, 0.03f, 0.55f), new Color(0.03f, 0.02f, 0.02f, 0.55f), new Color(0.50f, 0.34f, 0.14f, 1f));

            LineTex = NewTex(64, 1);
            LineTex.filterMode = FilterMode.Bilinear;
            for (int x = 0; x < 64; x++)
            {
                // Alpha follows sin^0.6 across the width: near zero at both ends and full in the
                // middle, so the stretched line fades out at its sides.
                float g = Mathf.Pow(Mathf.Sin(Mathf.PI * x / 63f), 0.6f);
                LineTex.SetPixel(x, 0, new Color(Gold.r, Gold.g, Gold.b, g));
            }
            LineTex.Apply();

            FillTex = NewTex(1, 8);
            FillTex.filterMode = FilterMode.Bilinear;
            for (int y = 0; y < 8; y++)
                FillTex.SetPixel(0, y, Color.Lerp(new Color(0.80f, 0.42f, 0.08f, 1f), new Color(1.0f, 0.70f, 0.25f, 1f), y / 7f));
            FillTex.Apply();

            CircleTex = NewTex(64, 64);
            CircleTex.filterMode = FilterMode.Bilinear;
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    // Distance from the centre point 31.5 picks concentric bands: transparent
                    // beyond 31.5, ink down to 28, an amber ring down to 25, ink down to 23, and a
                    // vertical brown gradient inside.
                    float d = Vector2.Distance(new Vector2(x, y), new Vector2(31.5f, 31.5f));
                    Color c;
                    if (d > 31.5f) c = new Color(0, 0, 0, 0);
                    else if (d > 28f) c = Ink;
                    else if (d > 25f) c = new Color(0.88f, 0.60f, 0.24f, 1f);
                    else if (d > 23f) c = Ink;
                    else c = Color.Lerp(new Color(0.10f, 0.07f, 0.04f, 1f), new Color(0.22f, 0.15f, 0.08f, 1f), y / 63f);
                    CircleTex.SetPixel(x, y, c);
                }
            }
            CircleTex.Apply();
        }

        /// <summary>
        /// Font size is scaled and rounded, so 18 at Scale 0.7 becomes 13. Padding and margin are
        /// zeroed so the rectangle handed to Label is the exact text area, and overflow clipping
        /// keeps text from being cut at the rectangle's edges.
        /// </summary>
        private static GUIStyle MakeLabel(Font font, float size, Color color, TextAnchor anchor, bool wrap)
        {
            return new GUIStyle(GUI.skin.label)
            {
                font = font,
                fontSize = Mathf.RoundToInt(size * Scale),
                normal = { textColor = color },
                alignment = anchor,
                wordWrap = wrap,
                richText = false,
                clipping = TextClipping.Overflow,
                padding = new RectOffset(0, 0, 0, 0),
                margin = new RectOffset(0, 0, 0, 0)
            };
        }

        /// <summary>
        /// A style with only a background texture. The border gives how many pixels on each side
        /// stay unscaled when the box is stretched.
        /// </summary>
        private static GUIStyle MakeBox(Texture2D tex, int border)
        {
            return new GUIStyle
            {
                normal = { background = tex },
                border = new RectOffset(border, border, border, border)
            };
        }

        private static void BuildStyles()
        {
            Panel = MakeBox(_panelTex, 8);
            Card = MakeBox(_cardTex, 8);
            BarBg = MakeBox(_barTex, 3);
            Title = MakeLabel(_titleFont, 38f, Gold, TextAnchor.MiddleCenter, true);
            Heading = MakeLabel(_titleFont, 24f, Gold, TextAnchor.MiddleCenter, true);
            HeadingLeft = MakeLabel(_titleFont, 22f, Gold, TextAnchor.MiddleLeft, true);
            Body = MakeLabel(_bodyFont, 18f, TextCol, TextAnchor.MiddleLeft, true);
            BodyCenter = MakeLabel(_bodyFont, 19f, TextCol, TextAnchor.UpperCenter, true);
            BodyRight = MakeLabel(_bodyFont, 18f, Gold, TextAnchor.MiddleRight, false);
            Small = MakeLabel(_bodyFont, 15f, Muted, TextAnchor.MiddleLeft, true);
            SmallCenter = MakeLabel(_bodyFont, 16f, Muted, TextAnchor.MiddleCenter, true);
            Number = MakeLabel(_titleFont, 30f, Gold, TextAnchor.MiddleCenter, false);
            BarText = MakeLabel(_bodyFont, 15f, new Color(1f, 0.97f, 0.88f, 1f), TextAnchor.MiddleCenter, false);
        }

        /// <summary>
        /// Draws a dark outline by repeating the text at five offsets of 1.5 scaled pixels (right,
        /// left, down, up, down-right) in black at 90% of the current alpha. It then restores
        /// GUI.color and draws the real text on top. Because the shadow alpha is taken from the
        /// previous GUI.color, a faded window fades its shadows too.
        /// </summary>
        public static void Label(Rect r, string text, GUIStyle st)
        {
            Color prev = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.9f * prev.a);
            float o = 1.5f * Scale;
            GUI.Label(new Rect(r.x + o, r.y, r.width, r.height), text, st);
            GUI.Label(new Rect(r.x - o, r.y, r.width, r.height), text, st);
            GUI.Label(new Rect(r.x, r.y + o, r.width, r.height), text, st);
            GUI.Label(new Rect(r.x, r.y - o, r.width, r.height), text, st);
            GUI.Label(new Rect(r.x + o, r.y + o, r.width, r.height), text, st);
            GUI.color = prev;
            GUI.Label(r, text, st);
        }

        public static void DrawLine(Rect r)
        {
            GUI.DrawTexture(r, LineTex, ScaleMode.StretchToFill, true);
        }

        /// <summary>
        /// Must agree with what DrawStack draws for each kind. Text kinds measure their wrapped
        /// height at width w. Row and Toggle measure the left text in 62% of the width, a Row also
        /// measures its right text in 38%, and a Toggle never drops below 34 scaled pixels. Unknown
        /// kinds take no height.
        /// </summary>
        private static float ItemHeight(UiItem it, float w)
        {
            switch (it.Kind)
            {
                case UiKind.Heading: return Heading.CalcHeight(new GUIContent(it.Text), w);
                case UiKind.HeadingLeft: return HeadingLeft.CalcHeight(new GUIContent(it.Text), w);
                case UiKind.Text: return Body.CalcHeight(new GUIContent(it.Text), w);
                case UiKind.Small: return Small.CalcHeight(new GUIContent(it.Text), w);
                case UiKind.Bar: return 20f * Scale;
                case UiKind.Line: return 3f * Scale;
                case UiKind.Gap: return 6f * Scale;
                case UiKind.Toggle:
                case UiKind.Row:
                    float left = Body.CalcHeight(new GUIContent(it.Text), w * 0.62f);
                    float right = it.Kind == UiKind.Row ? BodyRight.CalcHeight(new GUIContent(it.Right ?? ""), w * 0.38f) : 0f;
                    return Mathf.Max(left, right, it.Kind == UiKind.Toggle ? 34f * Scale : 0f);
            }
            return 0f;
        }

        /// <summary>
        /// Sums the item heights with a scaled 7-pixel gap after each, then removes the trailing
        /// gap. Example at Scale 1: a Bar (20) and a Line (3) give 20+7+3+7−7 = 30. An empty list
        /// yields 0 rather than −7.
        /// </summary>
        public static float StackHeight(List<UiItem> items, float w)
        {
            float gap = 7f * Scale;
            float h = 0f;
            foreach (UiItem it in items) h += ItemHeight(it, w) + gap;
            return Mathf.Max(0f, h - gap);
        }

        /// <summary>
        /// Walks the items top to bottom from area.y, using ItemHeight and the same gap as
        /// StackHeight, so an area sized by StackHeight fits exactly. Gap items draw nothing and
        /// only advance y.
        /// </summary>
        public static void DrawStack(List<UiItem> items, Rect area)
        {
            float gap = 7f * Scale;
            float y = area.y;
            foreach (UiItem it in items)
            {
                float h = ItemHeight(it, area.width);
                var r = new Rect(area.x, y, area.width, h);
                switch (it.Kind)
                {
                    case UiKind.Heading:
                        Label(r, it.Text, Heading);
                        break;
                    case UiKind.HeadingLeft:
                        Label(r, it.Text, HeadingLeft);
                        break;
                    case UiKind.Text:
                        Label(r, it.Text, Body);
                        break;
                    case UiKind.Small:
                        Label(r, it.Text, Small);
                        break;
                    case UiKind.Line:
                        // The line is 2 scaled pixels tall inside its 3-pixel slot.
                        DrawLine(new Rect(r.x, r.y, r.width, 2f * Scale));
                        break;
                    case UiKind.Row:
                        Label(new Rect(r.x, r.y, r.width * 0.62f, r.height), it.Text, Body);
                        Label(new Rect(r.x + r.width * 0.62f, r.y, r.width * 0.38f, r.height), it.Right ?? "", BodyRight);
                        break;
                    case UiKind.Bar:
                        DrawBar(r, it.Frac, it.Text);
                        break;
                    case UiKind.Toggle:
                        Label(new Rect(r.x, r.y, r.width * 0.62f, r.height), it.Text, Body);
                        // The button starts at 68% of the width, which leaves a 6% space after the
                        // 62% label column.
                        var br = new Rect(r.x + r.width * 0.68f, r.y, r.width * 0.32f, r.height);
                        if (it.Id != null) Hits[it.Id] = br;
                        Color prev = GUI.color;
                        // Full brightness while the mouse is over the button, slightly dimmed
                        // otherwise. Only the tint changes here; click handling is left to
                        // whatever reads Hits.
                        GUI.color = br.Contains(Event.current.mousePosition) ? Color.white : new Color(1f, 1f, 1f, 0.85f);
                        GUI.Box(br, GUIContent.none, Card);
                        GUI.color = prev;
                        Label(br, it.Right ?? "", BodyCenter);
                        break;
                }
                y += h + gap;
            }
        }

        /// <summary>
        /// The fill is inset by 3 scaled pixels on every side, and its width is the inner width
        /// times frac clamped to 0..1. Example: width 200 at Scale 1 with frac 0.5 gives
        /// (200−6)×0.5 = 97. Widths of half a pixel or less are skipped, and a null or empty label
        /// draws no text.
        /// </summary>
        private static void DrawBar(Rect r, float frac, string label)
        {
            GUI.Box(r, GUIContent.none, BarBg);
            float inner = 3f * Scale;
            float w = (r.width - 2f * inner) * Mathf.Clamp01(frac);
            if (w > 0.5f)
                GUI.DrawTexture(new Rect(r.x + inner, r.y + inner, w, r.height - 2f * inner), FillTex, ScaleMode.StretchToFill, true);
            if (!string.IsNullOrEmpty(label))
                LabelThin(r, label, BarText);
        }

        /// <summary>
        /// A lighter version of Label with a single shadow, one scaled pixel down-right, at 85% of
        /// the current alpha.
        /// </summary>
        public static void LabelThin(Rect r, string text, GUIStyle st)
        {
            Color prev = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.85f * prev.a);
            float o = 1f * Scale;
            GUI.Label(new Rect(r.x + o, r.y + o, r.width, r.height), text, st);
            GUI.color = prev;
            GUI.Label(r, text, st);
        }
    }
}
