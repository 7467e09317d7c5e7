/*
 * Tests the run summary shown after the ship dies: redeploying, returning to the forge, saving a
 * run report, and the F8 report pane. Each test launches a fresh world through World.Start. Dead
 * kills the ship in a deployed run and waits until the summary is open. The tests share one
 * headless engine and its statics, so they run one at a time.
 */
using System.IO;
using UnityEngine;
using Xunit;

namespace Meltavik.Tests
{
    public class SummaryTests
    {
        /// <summary>
        /// Returns the killed run's RunManager so a caller can check that a redeploy replaces it.
        /// </summary>
        static RunManager Dead()
        {
            World.Start();
            RunManager rm = World.Deploy();
            // One huge hit ends the run; the tenth of a second that follows lets the summary open.
            PlayerController.I.Hurt(1e6f);
            Headless.Run(0.1f);
            Assert.True(RunSummary.IsOpen);
            return rm;
        }

        [Fact]
        public void RedeployStartsAFreshRunAtOnce()
        {
            RunManager old = Dead();
            World.Click("REDEPLOY");
            Assert.NotSame(old, RunManager.I);
            Assert.Equal(RunState.Running, RunManager.I.State);
            Assert.False(RunSummary.IsOpen);
            Assert.False(GamePause.Held);
            Assert.Equal(1f, Time.timeScale);
            Assert.True(World.Shows("RUN TIME"));
        }

        [Fact]
        public void OpenTheForgeReturnsToTheHangarInTheForgeEveryTime()
        {
            Dead();
            // Two rounds show that the button still works after a second death, not only after the
            // first.
            for (int round = 0; round < 2; round++)
            {
                World.Click("OPEN THE FORGE");
                Assert.Equal(RunState.Hangar, RunManager.I.State);
                Assert.True(GameHUD.ForgeOpen);
                Assert.True(World.Shows("THE FORGE") && World.Shows("HULL PLATING"));
                World.Deploy();
                PlayerController.I.Hurt(1e6f);
                Headless.Run(0.1f);
            }
        }

        [Fact]
        public void ReportThisRunSavesTheNoteAndTheDigest()
        {
            Dead();
            World.Click("REPORT THIS RUN");
            Assert.True(UiState.Blocking);
            Assert.True(World.Shows("SEND") && World.Shows("CANCEL"));
            // Clicks the centre of the last drawn text field to focus it before typing the note.
            Rect field = System.Linq.Enumerable.Last(Headless.Screen, d => d.field).rect;
            Headless.Click(field.center.x, field.center.y);
            Headless.Type("died by the pad");
            Headless.Run(0.05f);
            World.Click("SEND");
            Assert.False(UiState.Blocking);
            string[] files = Directory.GetFiles(Path.Combine(World.Data, "reports"));
            // The data folder is new for each test, so exactly one report file must be there.
            Assert.Single(files);
            string text = File.ReadAllText(files[0]);
            Assert.Contains("tester: " + Settings.TesterId, text);
            Assert.Contains("build: 0.16.3", text);
            Assert.Contains("run: " + RunSummary.Digest(), text);
            Assert.Contains("HULL BREACH", text);
            Assert.Contains("note: died by the pad", text);
            Assert.True(World.Shows("REPORT SAVED"));
        }

        [Fact]
        public void F8PaneBlocksThePanesBeneathUntilCancelled()
        {
            World.Start();
            World.Press(KeyCode.F8);
            Assert.True(World.Shows("REPORT THIS RUN"));
            // The click falls on DEPLOY, yet the state stays Hangar, which shows the pane is
            // taking the input.
            World.Click("DEPLOY");
            Assert.Equal(RunState.Hangar, RunManager.I.State);
            World.Click("CANCEL");
            Assert.False(World.Shows("SEND"));
            // After CANCEL, deploying works again.
            World.Deploy();
        }
    }
}
