/*
 * Builds an IMGUI theme entirely in code: RoundedRect and the gear getter rasterize pixels into
 * Texture2D objects, and Ensure wraps them in GUIStyles held in static fields. OnGUI code calls
 * BeginScaled first, which runs Ensure and sets GUI.matrix to a uniform scale, then draws in the
 * returned virtual screen size with the widget helpers, and finally calls EndScaled to restore the
 * saved matrix. Widgets take a value and return the new one; FloatField also keeps the last typed
 * text in static fields, and Dot caches one circle texture per color.
 */
using System.Collections.Generic;
using System;
using System.Globalization;
using UnityEngine;

namespace ModHub
{
    /// <summary>
    /// Procedural, code-built Viking-themed UI (rounded slate panels, gold controls). Sprites are baked
    /// once per theme color, so the GUI loops stay allocation-light. All layout uses a fixed virtual
    /// resolution so screens look the same at every resolution.
    /// </summary>
    public static class HubUI
    {
        /// <summary>
        /// Set once styles are built; Ensure still rebuilds when the window texture compares equal
        /// to null, as a destroyed Unity texture does.
        /// </summary>
        private static bool _ready;

        public static GUIStyle WindowStyle, InnerFrameStyle, SlotStyle, SlotHoverStyle, SlotActiveStyle;
        public static GUIStyle TitleStyle, HeaderStyle, LabelStyle, LabelDimStyle, LabelCenterStyle;
        public static GUIStyle TileLabelStyle, TileLabelHoverStyle, ButtonStyle, TextFieldStyle, ThumbStyle;
        public static Font Font { get; private set; }

        private static Texture2D _trackTex, _trackFillTex, _checkOn, _checkOff;
        private static Texture2D _gear;
        // The text last typed into a FloatField, where, and the value it reads as.
        private static string _floatText;
        /// <summary>
        /// The rect identifies which field the stored text belongs to, so FloatFields drawn at
        /// different rects do not share typed text.
        /// </summary>
        private static Rect _floatRect;
        private static float _floatValue;

        // ---- palette ----
        public static readonly Color Background = new Color32(18, 17, 16, 245);
        public static readonly Color SlotFill = new Color32(42, 36, 30, 255);
        public static readonly Color SlotHover = new Color32(56, 46, 34, 255);
        public static readonly Color SlotActive = new Color32(62, 49, 28, 255);
        public static readonly Color SlotBorder = new Color32(92, 74, 50, 255);
        public static readonly Color Gold = new Color32(201, 164, 92, 255);
        public static readonly Color GoldBright = new Color32(232, 195, 106, 255);
        public static readonly Color GoldDim = new Color32(110, 88, 56, 255);
        public static readonly Color Text = new Color32(230, 216, 184, 255);
        public static readonly Color TextDim = new Color32(150, 138, 116, 255);
        public static readonly Color Danger = new Color32(176, 58, 52, 255);

        /// <summary>GUI scale factor: resolution scaling times the user's UiScale setting.</summary>
        public static float Scale => Mathf.Clamp(Screen.height / 1080f, 0.5f, 4f) * (ModHubPlugin.UiScale?.Value ?? 1f);

        /// <summary>Call at the start of OnGUI: builds styles once and switches GUI drawing to the scaled matrix.</summary>
        public static Vector2 BeginScaled()
        {
            Ensure();
            // At 2160 pixels high with UiScale 1, s is 2 and a 3840x2160 screen becomes a virtual
            // 1920x1080 area; below 540 pixels the clamp holds s at 0.5.
            float s = Scale;
            // One saved slot: EndScaled must follow each BeginScaled, and a nested BeginScaled
            // would overwrite the matrix to restore.
            _savedMatrix = GUI.matrix;
            GUI.matrix = Matrix4x4.Scale(new Vector3(s, s, 1f));
            return new Vector2(Screen.width / s, Screen.height / s);
        }

        public static void EndScaled() => GUI.matrix = _savedMatrix;

        private static Matrix4x4 _savedMatrix;

        /// <summary>A rect of the given size centered on the (scaled) screen.</summary>
        public static Rect Centered(Vector2 screen, float w, float h) =>
            new Rect((screen.x - w) * 0.5f, (screen.y - h) * 0.5f, w, h);

        /// <summary>
        /// Every drawing helper reads the statics set here, so this must run, directly or through
        /// BeginScaled, before any widget is drawn.
        /// </summary>
        public static void Ensure()
        {
            if (_ready && WindowStyle?.normal.background != null) return;
            _ready = true;
            // Cached dot textures are dropped together with the styles so Dot rebuilds them
            // instead of drawing stale ones.
            _dots.Clear();
            // Can be null when no matching font is loaded.
            Font = FindValheimFont();

            // Each nine-slice border covers the corner radius plus a margin (24 for radius 20, 16
            // for 14, 12 for 10), so stretching the panel never distorts the rounded corners.
            WindowStyle = Panel(RoundedRect(64, 20, 3, Background, Gold), 24);
            InnerFrameStyle = Panel(RoundedRect(64, 14, 1, Color.clear, GoldDim), 16);
            SlotStyle = Panel(RoundedRect(48, 10, 2, SlotFill, SlotBorder), 12);
            SlotHoverStyle = Panel(RoundedRect(48, 10, 2, SlotHover, GoldDim), 12);
            SlotActiveStyle = Panel(RoundedRect(48, 10, 3, SlotActive, GoldBright), 12);

            TitleStyle = TextStyle(40, Gold, TextAnchor.MiddleCenter, FontStyle.Bold);
            HeaderStyle = TextStyle(20, Gold, TextAnchor.MiddleLeft, FontStyle.Bold);
            LabelStyle = TextStyle(16, Text, TextAnchor.MiddleLeft, FontStyle.Normal);
            LabelStyle.wordWrap = true;
            LabelDimStyle = TextStyle(14, TextDim, TextAnchor.MiddleLeft, FontStyle.Normal);
            LabelDimStyle.wordWrap = true;
            LabelCenterStyle = TextStyle(14, TextDim, TextAnchor.MiddleCenter, FontStyle.Normal);
            LabelCenterStyle.wordWrap = true;
            TileLabelStyle = TextStyle(15, Text, TextAnchor.MiddleCenter, FontStyle.Bold);
            TileLabelHoverStyle = TextStyle(15, GoldBright, TextAnchor.MiddleCenter, FontStyle.Bold);

            // Reuses the three slot textures for normal, hover and pressed states; the 12 pixel
            // border matches those slot styles.
            ButtonStyle = new GUIStyle
            {
                font = Font, fontSize = 16, fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter, border = new RectOffset(12, 12, 12, 12),
                padding = new RectOffset(12, 12, 6, 6)
            };
            ButtonStyle.normal.background = SlotStyle.normal.background;
            ButtonStyle.normal.textColor = Text;
            ButtonStyle.hover.background = SlotHoverStyle.normal.background;
            ButtonStyle.hover.textColor = GoldBright;
            ButtonStyle.active.background = SlotActiveStyle.normal.background;
            ButtonStyle.active.textColor = GoldBright;

            TextFieldStyle = new GUIStyle
            {
                font = Font, fontSize = 16, alignment = TextAnchor.MiddleLeft,
                border = new RectOffset(8, 8, 8, 8), padding = new RectOffset(10, 10, 4, 4),
                clipping = TextClipping.Clip
            };
            // The focused state swaps only the outline to gold on the same dark fill, so a field
            // being typed in stands out.
            TextFieldStyle.normal.background = RoundedRect(32, 6, 1, new Color32(12, 11, 10, 255), SlotBorder);
            TextFieldStyle.normal.textColor = Text;
            TextFieldStyle.hover.background = TextFieldStyle.normal.background;
            TextFieldStyle.hover.textColor = Text;
            TextFieldStyle.focused.background = RoundedRect(32, 6, 1, new Color32(12, 11, 10, 255), Gold);
            TextFieldStyle.focused.textColor = GoldBright;

            // Fixed 18 pixel size matches the 18 pixel tall track rect that SliderText hands to
            // the slider.
            ThumbStyle = new GUIStyle { fixedWidth = 18, fixedHeight = 18 };
            ThumbStyle.normal.background = RoundedRect(36, 18, 3, GoldBright, GoldDim);
            ThumbStyle.hover.background = ThumbStyle.normal.background;
            ThumbStyle.active.background = ThumbStyle.normal.background;

            // Border width 0 means these are solid fills; they are stretched into thin lines for
            // slider tracks and dividers.
            _trackTex = RoundedRect(16, 3, 0, SlotBorder, SlotBorder);
            _trackFillTex = RoundedRect(16, 3, 0, Gold, Gold);
            _checkOff = RoundedRect(32, 6, 2, SlotFill, SlotBorder);
            _checkOn = RoundedRect(32, 6, 2, Gold, GoldBright);
        }

        private static GUIStyle Panel(Texture2D tex, int border)
        {
            var st = new GUIStyle { border = new RectOffset(border, border, border, border) };
            st.normal.background = tex;
            return st;
        }

        private static GUIStyle TextStyle(int size, Color color, TextAnchor anchor, FontStyle style)
        {
            // Rich text is on, so markup tags inside label strings render as formatting instead of
            // showing literally.
            var st = new GUIStyle { font = Font, fontSize = size, alignment = anchor, fontStyle = style, richText = true };
            st.normal.textColor = color;
            return st;
        }

        /// <summary>
        /// Prefers a font whose name starts with the bold face name; otherwise the first font of
        /// that family found; null if none is loaded.
        /// </summary>
        private static Font FindValheimFont()
        {
            Font fallback = null;
            foreach (Font f in Resources.FindObjectsOfTypeAll<Font>())
            {
                if (f == null) continue;
                if (f.name.StartsWith("AveriaSerifLibre-Bold")) return f;
                if (fallback == null && f.name.StartsWith("AveriaSerifLibre")) fallback = f;
            }
            return fallback;
        }

        // ---------------- drawing helpers ----------------

        private static readonly Dictionary<Color, Texture2D> _dots = new Dictionary<Color, Texture2D>();

        /// <summary>A centered mod window with the double-frame chrome of Valheim menus.</summary>
        public static void Window(Rect r, string title = null, bool titleAtBottom = false)
        {
            GUI.Box(r, GUIContent.none, WindowStyle);
            // Inset by 12 pixels on each side so the gold inner outline sits inside the outer
            // panel border.
            GUI.Box(new Rect(r.x + 12, r.y + 12, r.width - 24, r.height - 24), GUIContent.none, InnerFrameStyle);

            if (!string.IsNullOrEmpty(title))
            {
                // A bottom title sits 84 pixels above the bottom edge, mirroring the 22 pixel top
                // offset plus its 52 pixel height and the inner frame.
                Rect tr = titleAtBottom
                    ? new Rect(r.x, r.yMax - 84, r.width, 52)
                    : new Rect(r.x, r.y + 22, r.width, 52);
                GUI.Label(tr, title.ToUpperInvariant(), TitleStyle);
            }
        }

        /// <summary>Top-right close (X) button inside a window's inner frame. Returns true when clicked.</summary>
        public static bool CloseButton(Rect window) =>
            GUI.Button(new Rect(window.xMax - 52, window.y + 22, 30, 30), "X", ButtonStyle);

        public static bool Button(Rect r, string text) => GUI.Button(r, text, ButtonStyle);
        public static void Label(Rect r, string text) => GUI.Label(r, text, LabelStyle);
        public static void LabelDim(Rect r, string text) => GUI.Label(r, text, LabelDimStyle);
        public static void Header(Rect r, string text) => GUI.Label(r, text, HeaderStyle);

        /// <summary>
        /// A null value is shown as an empty field.
        /// </summary>
        public static string TextField(Rect r, string value) => GUI.TextField(r, value ?? "", TextFieldStyle);

        /// <summary>
        /// Returns the parsed number each frame; text that does not parse returns the incoming
        /// value unchanged.
        /// </summary>
        public static float FloatField(Rect r, float value, string format = "0.##")
        {
            string text = value.ToString(format, CultureInfo.InvariantCulture);
            // Typed text that still reads as the value, such as "1." before "1.5", is shown as
            // typed: formatting the value again would drop the point.
            if (_floatText != null && r.Equals(_floatRect) && value == _floatValue) text = _floatText;
            string s = GUI.TextField(r, text, TextFieldStyle);
            // Commas are read as decimal points. Unparsable text such as an empty field is not
            // stored, so the next frame redraws the formatted value.
            if (!float.TryParse(s.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out float v)) return value;
            // Worked case: value 1 shows "1"; typing "1." parses to 1 and differs from "1", so
            // "1." is stored; next frame the value is still 1 at the same rect, so "1." stays
            // visible until "1.5" is typed.
            if (s != text)
            {
                _floatText = s;
                _floatRect = r;
                _floatValue = v;
            }
            return v;
        }

        /// <summary>
        /// The whole row is an invisible button, so clicking the label toggles as well as the box.
        /// </summary>
        public static bool Toggle(Rect r, bool value, string text)
        {
            var box = new Rect(r.x, r.y + (r.height - 22) * 0.5f, 22, 22);
            GUI.DrawTexture(box, value ? _checkOn : _checkOff);
            // 32 is the 22 pixel box plus the 10 pixel gap before the label.
            GUI.Label(new Rect(box.xMax + 10, r.y, r.width - 32, r.height), text, LabelStyle);
            if (GUI.Button(r, GUIContent.none, GUIStyle.none)) value = !value;
            return value;
        }

        public static float Slider(Rect r, string label, float value, float min, float max, string format = "0.##") =>
            SliderText(r, label, value, min, max, null, format, -1f);

        /// <summary>Labeled slider: optional left label, track in the middle, value text (or valueText) on the right.</summary>
        public static float SliderText(Rect r, string label, float value, float min, float max, string valueText, string format = "0.##", float labelWidth = -1f)
        {
            // A negative labelWidth selects 35 percent of the row; an empty label takes no width
            // at all.
            float labelW = string.IsNullOrEmpty(label) ? 0f : (labelWidth >= 0f ? labelWidth : r.width * 0.35f);
            if (labelW > 0f) GUI.Label(new Rect(r.x, r.y, labelW, r.height), label, LabelStyle);
            // Reserves 64 pixels for the value text plus 20 of spacing after an 8 pixel gap from
            // the label. With a 400 wide row and a default label, labelW is 140 and the track is
            // 176 wide.
            var track = new Rect(r.x + labelW + 8, r.y + (r.height - 18) * 0.5f, r.width - labelW - 64 - 20, 18);
            // InverseLerp clamps to 0..1, so an out-of-range value fills the track fully or not at
            // all.
            float t = Mathf.InverseLerp(min, max, value);
            GUI.DrawTexture(new Rect(track.x, track.center.y - 3, track.width, 6), _trackTex);
            GUI.DrawTexture(new Rect(track.x, track.center.y - 3, track.width * t, 6), _trackFillTex);
            value = GUI.HorizontalSlider(track, value, min, max, GUIStyle.none, ThumbStyle);
            // A supplied valueText replaces the formatted number, for units or custom wording.
            GUI.Label(new Rect(r.xMax - 64, r.y, 64, r.height), valueText ?? value.ToString(format), LabelCenterStyle);
            return value;
        }

        // ---- layout-flow convenience (widgets inside GUILayout areas) ----
        public static bool LayoutToggle(bool value, string text, float height = 28f) =>
            Toggle(GUILayoutUtility.GetRect(100f, height, GUILayout.ExpandWidth(true)), value, text);

        /// <summary>
        /// Reserves a full-width row from the current GUILayout area with a 100 pixel minimum, then
        /// draws with the absolute-rect widget.
        /// </summary>
        public static float LayoutSlider(string label, float value, float min, float max, string valueText = null, float height = 28f, float labelWidth = -1f) =>
            SliderText(GUILayoutUtility.GetRect(100f, height, GUILayout.ExpandWidth(true)), label, value, min, max, valueText, "0.##", labelWidth);

        public static void LayoutDivider(float space = 8f)
        {
            GUILayout.Space(space);
            var r = GUILayoutUtility.GetRect(1f, 1f, GUILayout.ExpandWidth(true));
            // Draws the solid track texture as a one pixel line between two spacers.
            GUI.DrawTexture(new Rect(r.x, r.y, r.width, 1f), _trackTex);
            GUILayout.Space(space);
        }

        /// <summary>
        /// Copies the style so the shared one is not changed.
        /// </summary>
        public static GUIStyle NoWrap(GUIStyle st) => new GUIStyle(st) { wordWrap = false };

        /// <summary>A framed slot/tile background (hover or active highlighted).</summary>
        public static void Slot(Rect r, bool hover = false, bool active = false) =>
            GUI.Box(r, GUIContent.none, active ? SlotActiveStyle : hover ? SlotHoverStyle : SlotStyle);

        /// <summary>Draws a sprite aspect-fit inside r (no clipping for non-square icons like boots/torches).</summary>
        public static void DrawSprite(Rect r, Sprite sprite)
        {
            // Missing sprites draw nothing.
            if (sprite == null || sprite.texture == null) return;
            Texture2D tex = sprite.texture;
            Rect tr = sprite.textureRect;
            // Converts the sprite's pixel rect into 0..1 texture coordinates so a sprite packed in
            // an atlas draws only its own region.
            var uv = new Rect(tr.x / tex.width, tr.y / tex.height, tr.width / tex.width, tr.height / tex.height);
            float aspect = tr.width / tr.height;
            Rect dest = r;
            // A 64x32 sprite in a 48x48 rect has aspect 2, giving a 48x24 destination shifted down
            // by 12 to center it.
            if (aspect > 1f) { float h = r.width / aspect; dest = new Rect(r.x, r.y + (r.height - h) * 0.5f, r.width, h); }
            else if (aspect < 1f) { float w = r.height * aspect; dest = new Rect(r.x + (r.width - w) * 0.5f, r.y, w, r.height); }
            GUI.DrawTextureWithTexCoords(dest, tex, uv);
        }

        /// <summary>Filled circle, e.g. a team-color marker dot.</summary>
        public static void Dot(Vector2 center, float size, Color color)
        {
            // One texture per exact color; a null or destroyed entry is rebuilt and replaced.
            if (!_dots.TryGetValue(color, out Texture2D tex) || tex == null)
            {
                // Radius 32 on a 64 pixel texture makes the rounded corners meet, forming a
                // circle.
                tex = RoundedRect(64, 32, 0, color, color);  // radius=half => circle
                _dots[color] = tex;
            }
            GUI.DrawTexture(new Rect(center.x - size * 0.5f, center.y - size * 0.5f, size, size), tex);
        }

        /// <summary>Numeric stepper with built-in minus/plus buttons. Returns the new value.</summary>
        public static float Stepper(Rect r, string label, float value, float step, float min, float max, string format = "0.##")
        {
            // The label takes the left half; minus and plus buttons are square, sized by the row
            // height, around the value.
            float labelW = r.width * 0.5f;
            GUI.Label(new Rect(r.x, r.y, labelW, r.height), label, LabelStyle);
            float bx = r.x + labelW, bw = r.height;
            if (GUI.Button(new Rect(bx, r.y, bw, r.height), "-", ButtonStyle)) value -= step;
            GUI.Label(new Rect(bx + bw, r.y, r.xMax - bx - bw * 2, r.height), value.ToString(format), TileLabelStyle);
            if (GUI.Button(new Rect(r.xMax - bw, r.y, bw, r.height), "+", ButtonStyle)) value += step;
            // Rounding to 3 decimals keeps repeated steps like 0.1 from collecting float error;
            // the clamp also applies when no button was pressed, so an out-of-range input comes
            // back clamped.
            return Mathf.Clamp((float)Math.Round(value, 3), min, max);
        }

        // ---------------- gear glyph ----------------

        /// <summary>Rounded gold gear (cog) icon with a transparent hub hole.</summary>
        public static Texture2D GearIcon
        {
            get
            {
                // Built once and flagged HideAndDontSave, so the same texture is reused for the
                // session.
                if (_gear != null) return _gear;
                var t = new Texture2D(64, 64, TextureFormat.ARGB32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, hideFlags = HideFlags.HideAndDontSave };
                _gear = t;
                var px = new Color[64 * 64];
                float c = 32f;
                for (int y = 0; y < 64; y++)
                    for (int x = 0; x < 64; x++)
                    {
                        float dx = x + 0.5f - c, dy = y + 0.5f - c;
                        float r = Mathf.Sqrt(dx * dx + dy * dy);
                        float ang = Mathf.Atan2(dy, dx);
                        // rounded teeth: wide flat bands blended into soft arcs
                        float band = Mathf.Clamp01((Mathf.Cos(ang * 8f) + 0.15f) * 3f);
                        float outer = 21f + 8f * band;          // tip radius 21-29, skirt ~21
                        float inner = 9f;                       // hub hole radius (transparent center)
                        float aa = 0.5f;                        // 1px anti-aliasing
                        // Each factor ramps from 0 to 1 over one pixel at its edge, so only alpha
                        // varies and the whole gear is GoldBright.
                        float shape = Mathf.Clamp01(outer - r + aa) * Mathf.Clamp01(r - inner + aa);
                        var col = GoldBright;
                        col.a = shape;
                        px[y * 64 + x] = col;
                    }
                t.SetPixels(px);
                t.Apply();
                return t;
            }
        }

        /// <summary>
        /// Computes a signed distance to a rounded square for each pixel center: negative inside,
        /// zero on the edge, positive outside.
        /// </summary>
        public static Texture2D RoundedRect(int size, int radius, int borderWidth, Color fill, Color border)
        {
            var tex = new Texture2D(size, size, TextureFormat.ARGB32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, hideFlags = HideFlags.HideAndDontSave };
            var px = new Color[size * size];
            float c = size * 0.5f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = Mathf.Abs(x + 0.5f - c) - (c - radius);
                    float dy = Mathf.Abs(y + 0.5f - c) - (c - radius);
                    float dist = new Vector2(Mathf.Max(dx, 0f), Mathf.Max(dy, 0f)).magnitude +
                                 Mathf.Min(Mathf.Max(dx, dy), 0f) - radius;
                    // Alpha is 1 where dist is -0.5 or less and 0 at 0.5 or more, blending over
                    // one pixel.
                    float a = Mathf.Clamp01(0.5f - dist);                       // 1px anti-aliased edge
                    // With borderWidth 2, a pixel at dist -1 gets factor 0 (border color) and one
                    // at dist -3 gets factor 1 (fill).
                    Color col = borderWidth <= 0 ? fill :
                        Color.Lerp(border, fill, Mathf.Clamp01(-dist - borderWidth + 0.5f));
                    // Multiplies into the color's own alpha, so a clear fill, as the inner frame
                    // uses, leaves only the outline.
                    col.a *= a;
                    px[y * size + x] = col;
                }
            }
            tex.SetPixels(px);
            tex.Apply();
            return tex;
        }
    }
}
