/*
 * Runs the pad's open/closed cycle and the hold-to-extract meter each frame while a run is going.
 * The first window opens 45 s in and stays open 20 s, then shuts for 50 s, and the cycle repeats.
 * The meter fills only while a window is open, the player stands within 3 m and E is held, and at
 * full it calls the run's Extract.
 */
using UnityEngine;

namespace Meltavik
{
    // The docking pad. Its clamps release only in a timed window; stand on it and hold E to bank the haul.
    public class ExtractionZone : MonoBehaviour
    {
        public const float FirstWindow = 45f, Between = 50f, WindowLength = 20f, Soon = 8f, HoldSeconds = 2.5f, Radius = 3f;

        public float Progress, TimeLeft, UntilNext = FirstWindow;
        public bool PlayerInside, WindowOpen, WindowSoon;

        void Update()
        {
            RunManager rm = RunManager.I;
            PlayerController p = PlayerController.I;
            if (rm == null || !rm.IsRunning || p == null)
            {
                return;
            }
            float dt = Time.deltaTime;
            if (WindowOpen)
            {
                TimeLeft -= dt;
                if (TimeLeft <= 0f)
                {
                    WindowOpen = false;
                    UntilNext = Between;
                    Trace.Log("EXTRACT window closed");
                }
            }
            else
            {
                UntilNext -= dt;
                if (UntilNext <= 0f)
                {
                    WindowOpen = true;
                    TimeLeft = WindowLength;
                    Trace.Log("EXTRACT window open t=" + rm.RunTime.ToString("0"));
                }
            }
            // WindowSoon covers the last 8 s of each closed stretch.
            WindowSoon = !WindowOpen && UntilNext <= Soon;
            PlayerInside = ArenaGrid.Dist(p.transform.position, transform.position) <= Radius;

            // letting go, stepping off or the window shutting drains it again
            if (WindowOpen && PlayerInside && Input.GetKey(KeyCode.E))
            {
                // Filling takes 2.5 s of holding. Draining runs at twice that pace, so a half-full
                // meter empties in 0.625 s.
                Progress += dt / HoldSeconds;
            }
            else
            {
                Progress = Mathf.Max(0f, Progress - dt * 2f / HoldSeconds);
            }
            if (Progress >= 1f)
            {
                Progress = 1f;
                rm.Extract();
            }
        }
    }
}
