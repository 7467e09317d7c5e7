/*
 * Static drawing helpers for IMGUI panels outside the HUD: colours and style factories forward to
 * GameHUD, Fill paints through one lazily made 1x1 white texture tinted by GUI.color, and
 * Bordered, Scrim, Frame and Button are built from Fill. A panel calls UseScale in its OnGUI
 * first, so Frame's accent strip and Button's font follow its scale.
 */
using UnityEngine;

namespace Meltavik
{
    // The drawing kit the panels outside the HUD share: GameHUD's colours and styles, one scale, and a button.
    public static class VfUi
    {
        /// <summary>
        /// Copied once when this class initialises; later changes to GameHUD's values do not reach
        /// these.
        /// </summary>
        public static readonly Color Text = GameHUD.Text;
        public static readonly Color Dim = GameHUD.Dim;
        public static readonly Color Amber = GameHUD.Amber;
        public static readonly Color Cyan = GameHUD.Cyan;
        public static readonly Color Red = GameHUD.Red;
        public static readonly Color Violet = GameHUD.Violet;

        static float _scale = 1f;
        static Texture2D _white;

        // 1 at 1280x720, growing with the smaller side, capped at max
        public static float Scale(float w, float h, float max)
        {
            // Examples with max 2.2: 1920x1080 gives 1.5, 2560x1080 also 1.5, 3840x2160 is capped
            // at 2.2; there is no floor, so 640x360 gives 0.5.
            return Mathf.Min(max, Mathf.Min(w / 1280f, h / 720f));
        }

        public static void UseScale(float s) { _scale = s; }

        public static GUIStyle Make(int size, FontStyle style, Color col) { return GameHUD.Make(size, style, col); }

        public static GUIStyle Clone(GUIStyle src, TextAnchor anchor) { return GameHUD.Clone(src, anchor); }

        public static void Fill(Rect r, Color c)
        {
            if (_white == null)
            {
                _white = new Texture2D(1, 1);
                _white.SetPixel(0, 0, Color.white);
                _white.Apply();
            }
            // GUI.color is set back to white afterwards, so any tint a caller set before is lost.
            GUI.color = c;
            GUI.DrawTexture(r, _white);
            GUI.color = Color.white;
        }

        public static void Bordered(Rect r, Color border, float t)
        {
            // Four strips of thickness t drawn inside the rect; the corners overlap.
            Fill(new Rect(r.x, r.y, r.width, t), border);
            Fill(new Rect(r.x, r.yMax - t, r.width, t), border);
            Fill(new Rect(r.x, r.y, t, r.height), border);
            Fill(new Rect(r.xMax - t, r.y, t, r.height), border);
        }

        public static void Scrim(float alpha)
        {
            Fill(new Rect(0f, 0f, Screen.width, Screen.height), new Color(0f, 0f, 0f, alpha));
        }

        public static void Frame(Rect r, Color accent)
        {
            Fill(r, GameHUD.PanelCol);
            Bordered(r, new Color(accent.r, accent.g, accent.b, 0.55f), 1f);
            Fill(new Rect(r.x, r.y, r.width, 3f * _scale), accent);
        }

        // A left press inside it is a click, as in the HUD; `primary` is only the look.
        public static bool Button(Rect r, string label, bool primary)
        {
            Event e = Event.current;
            // No hover while UiState.Blocking, so a blocked button neither highlights nor clicks;
            // e.Use below consumes the press so later controls do not see it.
            bool hover = !UiState.Blocking && e != null && r.Contains(e.mousePosition);
            Color c = primary ? Cyan : Text;
            Fill(r, hover ? new Color(0.09f, 0.20f, 0.23f, 0.95f) : new Color(0.03f, 0.06f, 0.08f, primary ? 0.9f : 0.78f));
            Bordered(r, hover ? Color.white : new Color(c.r, c.g, c.b, primary ? 0.8f : 0.4f), hover ? 2f : 1f);
            GUIStyle st = Clone(Make(Mathf.RoundToInt(14f * _scale), FontStyle.Bold, c), TextAnchor.MiddleCenter);
            GUI.Label(r, label, st);
            if (!hover || e.type != EventType.MouseDown || e.button != 0)
            {
                return false;
            }
            e.Use();
            SoundManager.PlayClick();
            return true;
        }
    }
}
