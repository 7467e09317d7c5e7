// Stand-in for Unity's UnityEngine (not the real engine): scenes, UnityAction, ShadowCastingMode.
using System;

namespace UnityEngine.Rendering { public enum ShadowCastingMode { Off, On } }
namespace UnityEngine.Events { public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1); }

namespace UnityEngine.SceneManagement {
    public struct Scene { public int buildIndex { get; internal set; } }
    public enum LoadSceneMode { Single }
    public static class SceneManager {
        internal static int? pending; static Scene active;
        public static event Events.UnityAction<Scene, LoadSceneMode> sceneLoaded;
        // At the end of the frame: all but DontDestroyOnLoad objects go, then sceneLoaded fires.
        public static void LoadScene(int sceneBuildIndex) => pending = sceneBuildIndex;
        public static Scene GetActiveScene() => active;
        internal static void Loaded(int index) { active = new Scene { buildIndex = index }; try { sceneLoaded?.Invoke(active, LoadSceneMode.Single); } catch (Exception e) { Debug.LogError(e.ToString()); } }
        internal static void Clear() { pending = null; active = default; sceneLoaded = null; }
    }
}
