using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

// The engine stand-in is one shared world: the tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Meltavik.Tests
{
    // A fresh world for each test: an empty data folder, the game's statics as at launch, then the start.
    static class World
    {
        public static string Data;

        public static void Start(params (string key, int value)[] save)
        {
            // A unique folder per test, so no save carries over between tests.
            Data = Path.Combine(Path.GetTempPath(), "meltavik-tests", Guid.NewGuid().ToString("N"));
            // This is set first, before anything below reads or writes save data.
            Environment.SetEnvironmentVariable("PERSISTENT_DATA_PATH", Data);
            Headless.Reset();
            foreach (var kv in save)
            {
                // The keys are written before the launch, so the game reads them at start.
                PlayerPrefs.SetInt(kv.key, kv.value);
            }
            PlayerPrefs.Save();
            GamePause.ResetForNewScene();
            Leaderboard.Reset();
            RunManager.AutoDeploy = false;
            RunTelemetry.LastRecord = null;
            GameHUD.QaStartView = null;
            UiState.Blocking = false;
            AnalyticsClient.QaSuppressesUpload = false;
            // Uploads point at the local machine, never off it.
            AnalyticsClient.ApiBaseUrl = "http://127.0.0.1:1";
            Relaunch();
        }

        // the same save, a new launch
        public static void Relaunch()
        {
            // Meta's private _migrated flag is cleared so the new launch treats the save as not
            // yet migrated.
            typeof(Meta).GetField("_migrated", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            Headless.Start(typeof(GameBootstrap).Assembly);
            // A tenth of a second lets the hangar come up before a test acts.
            Headless.Run(0.1f);
        }

        public static bool Shows(string text) { return Headless.Screen.Any(d => d.text.Contains(text)); }

        public static Rect At(string text)
        {
            Drawn[] hits = Headless.Screen.Where(d => d.text == text).ToArray();
            Assert.True(hits.Length > 0, "not on screen: " + text);
            // When the text is drawn more than once, the last one drawn is taken as the topmost.
            return hits[hits.Length - 1].rect;
        }

        public static void Click(string text)
        {
            Rect r = At(text);
            Headless.Click(r.center.x, r.center.y);
            Headless.Run(0.05f);
        }

        public static void Press(KeyCode key)
        {
            Headless.Tap(key);
            Headless.Run(0.05f);
        }

        public static RunManager Deploy()
        {
            Click("DEPLOY");
            Assert.Equal(RunState.Running, RunManager.I.State);
            return RunManager.I;
        }

        // a run whose ship cannot be killed by the swarm and whose XP never levels
        public static RunManager ToughRun()
        {
            RunManager rm = Deploy();
            PlayerController.I.MaxHp = PlayerController.I.Hp = 1e7f;
            rm.XpNext = 1e7f;
            return rm;
        }

        // stand on the pad through an open window and hold E until the haul is banked
        public static void ExtractNow(RunManager rm)
        {
            ExtractionZone ex = GameBootstrap.I.Extraction;
            ex.UntilNext = 0.05f;
            Headless.KeyDown(KeyCode.E);
            // At most 400 frames. The ship is pinned to the pad each frame and the loop stops once
            // the state leaves Running.
            for (int i = 0; i < 400 && rm.State == RunState.Running; i++)
            {
                PlayerController.I.transform.position = ex.transform.position;
                Headless.Frame();
            }
            Headless.KeyUp(KeyCode.E);
            Headless.Run(0.1f);
            Assert.Equal(RunState.Extracted, rm.State);
        }

        // one of the stubs' programs, run from the test's output folder
        public static Process Program(string name, string args)
        {
            var psi = new ProcessStartInfo("dotnet", name + ".dll " + args)
            {
                WorkingDirectory = AppContext.BaseDirectory,
                RedirectStandardOutput = true,
                RedirectStandardInput = true,
                UseShellExecute = false,
            };
            // Each program gets its own data folder, apart from the test's save.
            psi.Environment["PERSISTENT_DATA_PATH"] = Path.Combine(Path.GetTempPath(), "meltavik-tests", Guid.NewGuid().ToString("N"));
            return Process.Start(psi);
        }
    }
}
