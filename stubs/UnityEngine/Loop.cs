// Stand-in for Unity's UnityEngine (not the real engine): the headless frame loop, time, screen, coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine;

public struct Drawn { public Rect rect; public string text; public bool field; }

// Drives the game without Unity: a Frame() is 1/60 s; input is queued for the next frame.
public static class Headless {
    public const int FramesPerSecond = 60;
    public static int? ExitCode { get; internal set; }
    internal static readonly List<Drawn> drawn = new();
    public static IReadOnlyList<Drawn> Screen => drawn;
    static readonly List<Event> queue = new();
    public static void Start(Assembly game) {
        Reset();
        const BindingFlags f = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        foreach (var t in game.GetTypes())
            foreach (var m in t.GetMethods(f))
                if (m.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute), false))
                    try { m.Invoke(null, BindingFlags.DoNotWrapExceptions, null, null, null); } catch (Exception e) { Debug.LogError(e.ToString()); }
    }
    public static void Reset() {
        World.Clear(); SceneManager.Clear(); Time.Clear(); Input.Clear(); GUI.Clear(); PlayerPrefs.Clear(); queue.Clear(); drawn.Clear();
        SetScreen(1280, 720); Cursor.lockState = CursorLockMode.None; Cursor.visible = true; RenderTexture.active = null; ExitCode = null;
    }
    public static void Run(float seconds) { for (int i = Mathf.RoundToInt(seconds * FramesPerSecond); i > 0 && ExitCode == null; i--) Frame(); }
    public static void Frame() {
        // 1. input state, and the events for OnGUI
        var events = new List<Event>();
        foreach (var e in queue) {
            int code = e.type < EventType.KeyDown ? (int)KeyCode.Mouse0 + e.button : (int)e.keyCode;
            if (e.type == EventType.Layout) { Input.mouse = e.screen; continue; }
            if (e.type is EventType.KeyUp or EventType.MouseUp) { Input.held.Remove(code); Input.up.Add(code); }
            else if (e.character == 0) { Input.held.Add(code); Input.down.Add(code); }
            e.screen = Input.mouse;
            if (e.type != EventType.KeyUp) events.Add(e);
        }
        queue.Clear();
        // 2. Start (also for those created in a Start), then OnApplicationFocus(true)
        for (int guard = 0; guard < 100 && World.Sorted().Any(b => !b.started && b.Live); guard++)
            foreach (var b in World.Sorted()) if (!b.started && b.Live) { b.started = true; World.Call(b, World.Start); World.Call(b, World.Focus, true); }
        // 3.-5. Update, coroutines, LateUpdate
        foreach (var b in World.Sorted()) if (b.started && b.Live) World.Call(b, World.Update);
        foreach (var c in World.coroutines.ToList()) World.Step(c, false);
        foreach (var b in World.Sorted()) if (b.started && b.Live) World.Call(b, World.LateUpdate);
        // 6. OnGUI: each event front to back (lowest depth first) until used, then Repaint back to front
        var back = World.Sorted().OfType<MonoBehaviour>().OrderByDescending(b => b.depth).ToList();
        foreach (var e in events) {
            if (e.type == EventType.MouseDown && GUI.focus != null && !GUI.focusRect.Contains(e.screen)) GUI.focus = null;
            foreach (var b in Enumerable.Reverse(back)) { if (e.type == EventType.Used) break; Gui(b, e); }
        }
        drawn.Clear();
        var repaint = new Event { type = EventType.Repaint, screen = Input.mouse }; back.ForEach(b => Gui(b, repaint));
        Event.current = null; GUI.matrix = Matrix4x4.identity; GUI.color = Color.white;
        // 7. end of frame
        World.Flush();
        if (SceneManager.pending is int scene) { SceneManager.pending = null; World.Unload(); SceneManager.Loaded(scene); }
        World.Compact(); Time.Advance(); Input.down.Clear(); Input.up.Clear();
    }
    static void Gui(MonoBehaviour b, Event e) {
        if (!b.started || !b.Live) return;
        GUI.matrix = Matrix4x4.identity; GUI.color = Color.white; GUI.depth = b.depth; Event.current = e;
        World.Call(b, World.OnGUI);
        b.depth = GUI.depth;
    }
    static void Q(EventType t, int b = 0, KeyCode k = 0, char c = '\0', Vector2 p = default) => queue.Add(new Event { type = t, button = b, keyCode = k, character = c, screen = p });
    public static void SetScreen(int w, int h) { UnityEngine.Screen.width = w; UnityEngine.Screen.height = h; }
    public static void MouseMove(float x, float y) => Q(EventType.Layout, p: new(x, y));
    public static void MouseDown(int button) => Q(EventType.MouseDown, button);
    public static void MouseUp(int button) => Q(EventType.MouseUp, button);
    public static void Click(float x, float y) { MouseMove(x, y); MouseDown(0); MouseUp(0); }
    public static void KeyDown(KeyCode k) => Q(EventType.KeyDown, k: k);
    public static void KeyUp(KeyCode k) => Q(EventType.KeyUp, k: k);
    public static void Tap(KeyCode k) { KeyDown(k); KeyUp(k); }
    // Each character also presses and releases its key (letters, digits, space), as a keyboard does.
    public static void Type(string text) {
        foreach (char c in text) {
            char l = char.ToLowerInvariant(c); KeyCode k = l is >= 'a' and <= 'z' or >= '0' and <= '9' or ' ' ? (KeyCode)l : KeyCode.None;
            if (k != KeyCode.None) KeyDown(k);
            Q(EventType.KeyDown, c: c);
            if (k != KeyCode.None) KeyUp(k);
        }
    }
}

public static class Time {
    internal static double t, ut; public static float timeScale { get; set; } = 1f;
    /// <summary>
    /// A fixed 1/60 s step scaled by timeScale, whatever the wall-clock time; Unity measures the
    /// real time between frames.
    /// </summary>
    public static float deltaTime => 1f / Headless.FramesPerSecond * timeScale;
    public static float unscaledDeltaTime => 1f / Headless.FramesPerSecond;
    public static float time => (float)t; public static float unscaledTime => (float)ut;
    public static int frameCount { get; private set; }
    internal static void Advance() { t += deltaTime; ut += unscaledDeltaTime; frameCount++; }
    internal static void Clear() { t = ut = 0; timeScale = 1f; frameCount = 0; }
}

/// <summary>
/// Defaults to 1280x720 and changes only through Headless.SetScreen; Unity reports the real window
/// size.
/// </summary>
public static class Screen { public static int width { get; internal set; } = 1280; public static int height { get; internal set; } = 720; }

public enum CursorLockMode { None, Locked, Confined }
/// <summary>
/// The values are only stored and move or hide no real cursor, unlike Unity.
/// </summary>
public static class Cursor { public static CursorLockMode lockState { get; set; } public static bool visible { get; set; } = true; }

public static class Application {
    public static void Quit() => Quit(0);
    // The player ends after the current frame with this code.
    public static void Quit(int exitCode) { if (Headless.ExitCode == null) Headless.ExitCode = exitCode; }
    /// <summary>
    /// Uses the PERSISTENT_DATA_PATH environment variable when it is set and creates the folder on
    /// every read; Unity does not read such a variable.
    /// </summary>
    public static string persistentDataPath => Directory.CreateDirectory(Environment.GetEnvironmentVariable("PERSISTENT_DATA_PATH") is { Length: > 0 } p
        ? p : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "unity3d", "Meltavik")).FullName;
}

public class YieldInstruction { }
public sealed class WaitForSeconds : YieldInstruction { internal readonly float seconds; public WaitForSeconds(float seconds) { this.seconds = seconds; } }
public class AsyncOperation : YieldInstruction { public bool isDone { get; internal set; } }
public sealed class Coroutine : YieldInstruction {
    internal readonly Stack<IEnumerator> stack = new();
    internal MonoBehaviour owner; internal object wait; internal double until; internal int frame; internal bool done;
}
