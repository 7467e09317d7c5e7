/*
 * Runs the game against a separate leaderboard server process on a local port and checks posting.
 * It covers the hub's top-five strip, ranking a post while keeping a better earlier best, and name
 * rules. It also covers QA runs that never upload, and deaths or an unreachable board that post
 * nothing. xUnit builds a new instance per test, so each test gets its own server process, killed
 * in Dispose.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using UnityEngine;
using Xunit;

namespace Meltavik.Tests
{
    // The game against the board server stand-in, started on a free loopback port.
    public class LeaderboardTests : IDisposable
    {
        readonly Process _server;
        readonly string _url;

        public LeaderboardTests()
        {
            // Binding to port 0 lets the system pick a free port; the listener is stopped at once
            // so the server can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _server = World.Program("LeaderboardServer", port.ToString());
            // Reading the server's first line blocks until it reports listening, so no test talks
            // to it too early.
            Assert.Contains("listening", _server.StandardOutput.ReadLine());
            _url = "http://127.0.0.1:" + port;
        }

        public void Dispose()
        {
            _server.Kill();
            _server.Dispose();
        }

        void Start(params (string, int)[] save)
        {
            World.Start(save);
            // The base URL is set only after the game has started, and a tenth of a second of
            // frames runs before the test reads the screen.
            AnalyticsClient.ApiBaseUrl = _url;
            Headless.Run(0.1f);
        }

        // an extraction with this haul, then the name typed on the summary and posted
        void ExtractAndPost(float haul, string name)
        {
            RunManager rm = World.ToughRun();
            rm.AddOrbValue(haul);
            World.ExtractNow(rm);
            Rect field = System.Linq.Enumerable.Last(Headless.Screen, d => d.field).rect;
            Headless.Click(field.center.x, field.center.y);
            // Twenty backspaces clear a prefilled name of up to twenty characters before the new
            // one is typed.
            for (int i = 0; i < 20; i++)
            {
                Headless.Tap(KeyCode.Backspace);
            }
            Headless.Type(name);
            Headless.Run(0.05f);
            World.Click("POST TO LEADERBOARD");
        }

        [Fact]
        public void HubStripShowsTheTopFive()
        {
            Start();
            Assert.True(World.Shows("NO RUNS BANKED YET"));
            for (int n = 1; n <= 6; n++)
            {
                // Resetting vf_runs to 0 keeps every post on the same layout. Hauls go from 10 to
                // 60, so after six posts the lowest, pilot1, falls out of the top five.
                Start(("vf_runs", 0));
                ExtractAndPost(n * 10, "pilot" + n);
                Assert.True(World.Shows("#"), Leaderboard.PostNote);
            }
            Start();
            Assert.True(World.Shows("TOP 5 OF 6"));
            Assert.True(World.Shows("pilot6") && World.Shows("pilot2") && World.Shows("LV 1"));
            Assert.False(World.Shows("pilot1"));
        }

        [Fact]
        public void PostingAnExtractionRanksItAndABetterBestStands()
        {
            Start();
            ExtractAndPost(50, "Vesna");
            string layout = RunTelemetry.LastRecord.Layout;
            Assert.True(World.Shows("#1 of 1 on " + layout), Leaderboard.PostNote);
            Assert.Equal("Vesna", Settings.PlayerName);

            // the same deck again, a smaller haul
            PlayerPrefs.SetInt("vf_runs", 0);
            PlayerPrefs.Save();
            World.Relaunch();
            ExtractAndPost(5, "Vesna");
            Assert.True(World.Shows("your best still stands at #1 of 1"), Leaderboard.PostNote);
        }

        [Fact]
        public void RefusedPostsSayWhy()
        {
            Start();
            ExtractAndPost(20, "___");
            Assert.True(World.Shows("a name needs a letter or a digit"), Leaderboard.PostNote);
            // Posting directly skips the summary field; two letters are too short and the long
            // name is too long.
            Leaderboard.Post(RunSummary.I, RunManager.I, "ab");
            Headless.Run(0.1f);
            Assert.Equal("that name is too short", Leaderboard.PostNote);
            Leaderboard.Post(RunSummary.I, RunManager.I, "a name far too long for it");
            Headless.Run(0.1f);
            Assert.Equal("that name is too long", Leaderboard.PostNote);
        }

        [Fact]
        public void QaLaunchNeverPosts()
        {
            Start();
            AnalyticsClient.QaSuppressesUpload = true;
            ExtractAndPost(20, "tester");
            Assert.True(World.Shows("not posted — this is a QA run"));
            Start();
            Assert.True(World.Shows("NO RUNS BANKED YET"));
        }

        [Fact]
        public void DeathCannotPostAndADownBoardSaysSo()
        {
            Start();
            World.Deploy();
            PlayerController.I.Hurt(1e6f);
            Headless.Run(0.1f);
            // After a death the post is refused on screen and PostNote stays null.
            World.Click("POST TO LEADERBOARD");
            Assert.True(World.Shows("nothing here is banked, so nothing is posted"));
            Assert.Null(Leaderboard.PostNote);

            Start();
            // Nothing listens on port 1, so the post fails as unreachable and the board stays
            // empty.
            AnalyticsClient.ApiBaseUrl = "http://127.0.0.1:1";
            ExtractAndPost(20, "nobody");
            Assert.True(World.Shows("the board is not reachable right now"));
            Start();
            Assert.True(World.Shows("NO RUNS BANKED YET"));
        }
    }
}
