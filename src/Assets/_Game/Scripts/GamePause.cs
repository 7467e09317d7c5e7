using UnityEngine;

namespace Meltavik
{
    // The one place every overlay - upgrade pick, milestone banner, death screen, stat slab -
    // asks "should the world stop?". Counted, not boolean: two things can hold the pause at
    // once, and only the last release restores the time scale.
    // Time.timeScale is the hard backstop - anything that forgets to check Held still stops.
    public static class GamePause
    {
        static int _holders;
        static float _prevScale = 1f;

        public static bool Held { get { return _holders > 0; } }
        public static int Holders { get { return _holders; } }

        public static void Hold()
        {
            if (_holders == 0) { _prevScale = Time.timeScale; Time.timeScale = 0f; }
            _holders++;
        }

        public static void Release()
        {
            if (_holders == 0) return;
            _holders--;
            if (_holders == 0) Time.timeScale = _prevScale;
        }

        // a count leaked from a torn-down overlay must not stop the next run's time
        public static void ResetForNewScene()
        {
            _holders = 0;
            Time.timeScale = 1f;
        }
    }
}
