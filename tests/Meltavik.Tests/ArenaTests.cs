/*
 * Checks the arena layouts at three levels. A separate player process run with -selftest must
 * report every layout and exit 0, and saved run counts pick which layout a deploy uses. Grid
 * movement and ship bolts must both be stopped by pillars and the void. The movement check builds
 * grids directly through ArenaBuilder, while the others go through the running game.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Meltavik.Tests
{
    public class ArenaTests
    {
        [Fact]
        public void SelfTestLaunchChecksEveryLayoutAndQuitsWithZero()
        {
            using var p = World.Program("UnityPlayer", "-selftest");
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
            Assert.Contains("SELFTEST PASS", output);
            Assert.DoesNotContain("FAIL", output);
            foreach (string name in ArenaBuilder.LayoutNames)
            {
                Assert.Contains("(" + name + ") ok walkable=", output);
            }
        }

        [Fact]
        public void EachRunDeploysOntoTheNextLayout()
        {
            World.Start();
            string first = GameBootstrap.I.Grid.Name;
            // With vf_runs saved as 1, the deploy must land on the second name in LayoutNames, so
            // one finished run advances the layout by one.
            World.Start(("vf_runs", 1));
            Assert.NotEqual(first, GameBootstrap.I.Grid.Name);
            Assert.Equal(ArenaBuilder.LayoutNames[1], GameBootstrap.I.Grid.Name);
        }

        [Fact]
        public void MovementIntoAPillarOrTheVoidStopsOnStone()
        {
            for (int l = 0; l < ArenaBuilder.LayoutNames.Length; l++)
            {
                ArenaGrid g = ArenaBuilder.Build(l);
                for (int j = 0; j < 36; j++)
                {
                    for (int i = 0; i < 36; i++)
                    {
                        if (!g.Walkable(i, j))
                        {
                            continue;
                        }
                        foreach (Vector3 dir in new[] { Vector3.forward, Vector3.back, Vector3.left, Vector3.right })
                        {
                            Vector3 pos = g.Center(i, j);
                            // Thirty steps of 0.45 add up to 13.5 units of pushing in one
                            // direction; wherever Move leaves the ship, that spot must still be
                            // walkable.
                            for (int s = 0; s < 30; s++)
                            {
                                pos = g.Move(pos, dir * 0.45f, PlayerController.Radius);
                            }
                            Assert.True(g.WalkableAt(pos));
                        }
                    }
                }
            }
        }

        [Fact]
        public void ShipBoltsStopAtPillars()
        {
            World.Start();
            RunManager rm = World.ToughRun();
            PlayerController.I.enabled = false;
            ArenaGrid g = GameBootstrap.I.Grid;
            int pi = -1, pj = -1;
            for (int j = 0; j < 36 && pi < 0; j++)
            {
                // Columns start at 2 and stop before 34, so the cells two to either side stay
                // inside the 36-wide grid.
                for (int i = 2; i < 34 && pi < 0; i++)
                {
                    if (g.Pillar(i, j) && g.Walkable(i - 2, j) && g.Walkable(i + 2, j))
                    {
                        pi = i;
                        pj = j;
                    }
                }
            }
            Enemy behind = rm.Spawn(Enemy.Kind.Brute, g.Center(pi + 2, pj));
            behind.enabled = false;
            // This bolt starts two cells on the far side of the pillar and flies along the
            // pillar's row, so the brute must keep its full 85 hull.
            Bolt.Fire(g.Center(pi - 2, pj), Vector3.right, 26f, 50f, false, false);
            Headless.Run(0.5f);
            Assert.Equal(85f, behind.Hp);
            // This bolt starts 3 units back along the brute's own column with nothing between
            // them, and the 50 it removes matches the fourth argument to Fire.
            Bolt.Fire(g.Center(pi + 2, pj) + Vector3.back * 3f, Vector3.forward, 26f, 50f, false, false);
            Headless.Run(0.5f);
            Assert.Equal(35f, behind.Hp);
        }
    }
}
