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
                            for (int s = 0; s < 30; s++)
                            {
                                pos = g.Move(pos, dir * 0.45f, PlayerController.Radius);
                            }
                            Assert.True(g.WalkableAt(pos));
                            Assert.False(g.Pillar(g.CellOf(pos).x, g.CellOf(pos).y));
                        }
                    }
                }
            }
        }

        [Fact]
        public void FlowLeadsWalkersToTheTarget()
        {
            ArenaGrid g = ArenaBuilder.Build(0);
            g.RebuildFlow(g.PadSpawn);
            Vector2Int far = g.SpawnCells.OrderByDescending(c => g.PathCells(g.Center(c.x, c.y))).First();
            Vector3 pos = g.Center(far.x, far.y);
            int before = g.PathCells(pos);
            for (int s = 0; s < 2000 && g.PathCells(pos) > 0; s++)
            {
                pos = g.Move(pos, g.FlowDir(pos) * 0.2f, 0.5f);
            }
            Assert.True(before > 9);
            Assert.Equal(0, g.PathCells(pos));
        }
    }
}
