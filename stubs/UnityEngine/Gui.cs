// Stand-in for Unity's UnityEngine (not the real engine): immediate-mode GUI, events, input, key codes.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace UnityEngine;

public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
public enum TextClipping { Overflow, Clip }
public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
public enum EventType { MouseDown = 0, MouseUp = 1, KeyDown = 4, KeyUp = 5, Repaint = 7, Layout = 8, Used = 12 }

public class GUIContent { public string text; public GUIContent() { } public GUIContent(string text) => this.text = text; }

public class GUIStyleState { public Color textColor; }

public class GUIStyle {
    public int fontSize; public FontStyle fontStyle; public bool richText, wordWrap; public Font font;
    public TextAnchor alignment; public TextClipping clipping; public GUIStyleState normal = new(); public RectOffset padding = new();
    public GUIStyle() { }
    public GUIStyle(GUIStyle other) {
        foreach (var f in typeof(GUIStyle).GetFields()) f.SetValue(this, f.GetValue(other));
        normal = new() { textColor = other.normal.textColor }; padding = new(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
    }
    // Lines of round(1.3 * size) px; wrapping is greedy with an average glyph 0.55 * size wide.
    public float CalcHeight(GUIContent content, float width) {
        int size = fontSize > 0 ? fontSize : 13, lines = 0;
        string text = content?.text ?? "";
        if (richText) text = GUI.Plain(text);
        int cap = Math.Max(1, (int)Math.Floor((width - padding.left - padding.right) / (0.55 * size)));
        foreach (string hard in text.Split('\n')) {
            lines++;
            if (!wordWrap) continue;
            int cur = 0;
            foreach (string word in hard.Split(' ')) {
                int w = word.Length;
                if (cur > 0 && cur + 1 + w <= cap) { cur += 1 + w; continue; }
                if (cur > 0) lines++;
                for (; w > cap; w -= cap) lines++;
                cur = w;
            }
        }
        return lines * (float)Math.Round(1.3 * size) + padding.top + padding.bottom;
    }
}

public class GUISkin { public GUIStyle label = new GUIStyle { wordWrap = true }; }

public class Event {
    public static Event current { get; set; }
    public EventType type; public int button; public KeyCode keyCode; public char character;
    internal Vector2 screen;
    // In GUI space: the screen point through the inverse GUI.matrix.
    public Vector2 mousePosition { get => GUI.matrix.inverse.MultiplyPoint3x4(screen); set => screen = GUI.matrix.MultiplyPoint3x4(value); }
    public void Use() => type = EventType.Used;
}

public static class GUI {
    public static int depth; public static Color color = Color.white;
    public static Matrix4x4 matrix = Matrix4x4.identity; public static GUISkin skin = new();
    internal static string focus, nextName; internal static Rect focusRect;
    static readonly Regex tags = new Regex("</?(b|i|color|size|material|quad)(=[^>]*)?>");
    internal static string Plain(string s) => s == null ? "" : tags.Replace(s, "");
    static bool Repaint => Event.current != null && Event.current.type == EventType.Repaint;
    static Rect ToScreen(Rect r) {
        Vector3 a = matrix.MultiplyPoint3x4(new(r.x, r.y, 0)), b = matrix.MultiplyPoint3x4(new(r.xMax, r.yMax, 0));
        return new(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Abs(b.x - a.x), Math.Abs(b.y - a.y));
    }
    public static void Label(Rect position, string text) => Label(position, text, skin.label);
    public static void Label(Rect position, string text, GUIStyle style) {
        // The style argument is ignored: Unity renders the text with the style's font, colour and
        // alignment, while this stub only records the screen rectangle and tag-stripped text, and
        // only during Repaint.
        if (Repaint) Headless.drawn.Add(new Drawn { rect = ToScreen(position), text = Plain(text) });
    }
    /// <summary>
    /// Draws and records nothing, unlike Unity, which renders the texture.
    /// </summary>
    public static void DrawTexture(Rect position, Texture image) { }
    public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }
    public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { }
    public static void SetNextControlName(string name) => nextName = name;
    // Focused by a left press inside; typed characters append up to maxLength, Backspace removes one.
    public static string TextField(Rect position, string text, int maxLength, GUIStyle style) {
        text ??= ""; Rect sr = ToScreen(position);
        string key = nextName != null ? "n:" + nextName : "r:" + (sr.x, sr.y, sr.width, sr.height);
        nextName = null; Event e = Event.current;
        if (e == null) return text;
        if (e.type == EventType.MouseDown && e.button == 0 && position.Contains(e.mousePosition)) { focus = key; focusRect = sr; e.Use(); } else if (e.type == EventType.KeyDown && focus == key) {
            // Only Backspace and printable characters are handled here; Unity's text field also
            // moves a caret, selects text and handles the arrow keys and Delete.
            if (e.keyCode == KeyCode.Backspace) { if (text.Length > 0) text = text.Substring(0, text.Length - 1); e.Use(); } else if (e.character != '\0' && !char.IsControl(e.character)) { if (maxLength <= 0 || text.Length < maxLength) text += e.character; e.Use(); }
        } else if (e.type == EventType.Repaint) {
            if (focus == key) focusRect = sr;
            Headless.drawn.Add(new Drawn { rect = sr, text = text, field = true });
        }
        return text;
    }
    internal static void Clear() { depth = 0; color = Color.white; matrix = Matrix4x4.identity; skin = new(); focus = nextName = null; Event.current = null; }
}

public static class GUIUtility {
    // Nonzero while a text field has the keyboard.
    public static int keyboardControl => GUI.focus == null ? 0 : 1;
    public static Vector2 ScreenToGUIPoint(Vector2 screenPoint) => GUI.matrix.inverse.MultiplyPoint3x4(screenPoint);
}

public static class Input {
    // Keys and buttons (KeyCode.Mouse0 + button) held, pressed and released this frame.
    internal static readonly HashSet<int> held = new(), down = new(), up = new();
    internal static Vector2 mouse;
    public static bool GetKey(KeyCode key) => held.Contains((int)key) || down.Contains((int)key);
    public static bool GetKeyDown(KeyCode key) => down.Contains((int)key);
    public static bool GetKeyUp(KeyCode key) => up.Contains((int)key);
    public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
    public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
    public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);
    public static Vector3 mousePosition => new(mouse.x, Screen.height - mouse.y, 0f);
    internal static void Clear() { held.Clear(); down.Clear(); up.Clear(); mouse = default; }
}

public enum KeyCode {
    None = 0, Backspace = 8, Return = 13, Escape = 27, Space = 32, Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
    A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, UpArrow = 273, DownArrow, RightArrow, LeftArrow,
    F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, Mouse0 = 323, Mouse1, Mouse2
}
