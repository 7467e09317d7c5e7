using UnityEngine;

namespace Meltavik
{
    // One line to the player log, tagged like every other line the game writes.
    public static class Trace
    {
        public static void Log(string line)
        {
            Debug.Log("[MELTAVIK] " + line);
        }
    }
}
