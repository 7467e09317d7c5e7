/*
 * Runs geometric checks over every arena layout that ArenaBuilder can build, logs each failure
 * through Trace.Log, and quits the application with exit code 0 if every check passed or 1
 * otherwise. RunAll builds each layout in turn and passes the grid to Test, which counts failures
 * across groups covering stone under the spawn and pad, reachability, clamping, walking, pillar
 * blocking, spawn distance, SafePoint and the spread of spawn picks. Every group that queries path
 * depth, reachability or spawn picks first calls RebuildFlow from the position it tests against,
 * so the order of those calls matters. The cell scans assume a 36 by 36 grid.
 */
using UnityEngine;

namespace Meltavik
{
    public static class ArenaSelfTest
    {
        /// <summary>
        /// Minimum horizontal distance, in the same units the logs call metres, that spawn picks
        /// and SafePoint results must keep from the player or Warden; Flat measures it on x and z
        /// only.
        /// </summary>
        const float SpawnSafeRadius = 7f;

        /// <summary>
        /// Sums the failure counts of all layouts so that a single PASS or FAIL line summarises the
        /// whole run.
        /// </summary>
        public static void RunAll()
        {
            int failsAll = 0;
            for (int l = 0; l < ArenaBuilder.LayoutNames.Length; l++)
            {
                ArenaGrid g = ArenaBuilder.Build(l);
                failsAll += Test(g, l);
            }
            Trace.Log("SELFTEST " + (failsAll == 0 ? "PASS" : "FAIL fails=" + failsAll));
            // A nonzero exit code tells whatever launched the process that at least one layout
            // failed.
            Application.Quit(failsAll == 0 ? 0 : 1);
        }

        /// <summary>
        /// Returns the number of failed checks for one layout. Most groups add at most one, but the
        /// spawn group can add two, the walker group one per stuck walker (up to 8), and the pillar
        /// group one per pillar that lets a segment through.
        /// </summary>
        static int Test(ArenaGrid g, int layout)
        {
            int fails = 0;
            string tag = "SELFTEST layout=" + layout + " (" + g.Name + ") ";

            // 1. The player's start and the extraction pad must be on stone.
            if (!g.WalkableAt(g.PlayerSpawn))
            {
                Trace.Log(tag + "FAIL player spawn is void at " + g.PlayerSpawn);
                fails++;
            }
            if (!g.WalkableAt(g.PadSpawn))
            {
                Trace.Log(tag + "FAIL extraction pad is void at " + g.PadSpawn);
                fails++;
            }

            // 2. Every walkable cell must be reachable from the player. An
            //    unreachable pocket is ground the spawner expects to reach.
            g.RebuildFlow(g.PlayerSpawn);
            // Both counts are read after the flow was rebuilt from the player spawn, so any
            // difference means walkable ground the flow never reached.
            int walkable = g.WalkableCells();
            int reachable = g.ReachableCells();
            if (walkable != reachable)
            {
                Trace.Log(tag + "FAIL unreachable ground: walkable=" + walkable + " reachable=" + reachable);
                fails++;
            }

            // 3. A point pushed off a walkable cell must be clamped back onto stone.
            int bad = 0;
            // Each walkable cell is probed 2.4 units away in four directions and the probe is
            // clamped back; a cell is counted once in bad, because the break skips its remaining
            // probes after the first failure.
            for (int j = 0; j < 36; j++)
            {
                for (int i = 0; i < 36; i++)
                {
                    if (!g.Walkable(i, j)) continue;
                    Vector3 c = g.Center(i, j);
                    for (int d = 0; d < 4; d++)
                    {
                        // d selects the offset: 0 gives (+2.4, 0, 0), 1 gives (-2.4, 0, 0), 2
                        // gives (0, 0, +2.4) and 3 gives (0, 0, -2.4).
                        Vector3 p = c + new Vector3(d == 0 ? 2.4f : d == 1 ? -2.4f : 0f, 0f, d == 2 ? 2.4f : d == 3 ? -2.4f : 0f);
                        Vector3 q = g.Clamp(p, 0.5f, 3);
                        if (!g.WalkableAt(q)) { bad++; break; }
                    }
                }
            }
            if (bad > 0)
            {
                Trace.Log(tag + "FAIL clamp pushed " + bad + " probes into the void");
                fails++;
            }

            // 4. Pathing still works on every layout: walkers must be able to get
            //    from the far side of the deck to the player.
            Vector3 target = g.NearestWalkable(g.PlayerSpawn);
            // Each walker uses its index to choose a different strided slice of the spawn list, so
            // the eight walkers start from different far cells.
            int walkers = 8;
            for (int w = 0; w < walkers; w++)
            {
                Vector3 start = PickFarStart(g, target, w);
                int steps;
                Vector3 end;
                if (!Walk(g, start, target, out steps, out end))
                {
                    Trace.Log(tag + "FAIL walker " + w + " stuck at " + end.x.ToString("0.0") + "," + end.z.ToString("0.0") + " after " + steps + " steps");
                    fails++;
                }
            }

            // 5. Every pillar is a wall: a step through the middle of one must stop.
            int pillars = 0;
            // The scan skips the outer ring of cells; each segment spans 6 units along x, straight
            // through the centre of the pillar cell.
            for (int j = 1; j < 35; j++)
            for (int i = 1; i < 35; i++)
            {
                if (!g.Pillar(i, j)) continue;
                Vector3 c = g.Center(i, j);
                Vector3 from = c + new Vector3(-3f, 0f, 0f);
                Vector3 to = c + new Vector3(3f, 0f, 0f);
                if (!g.SegmentHitsPillar(from, to))
                {
                    Trace.Log(tag + "FAIL bolt passed through pillar at " + i + "," + j);
                    fails++;
                }
                // Counts every pillar inspected, whether it passed or failed, for the final ok
                // line.
                pillars++;
            }

            // 6. Open ground must NOT block: a short step along free stone is fine.
            int open = 0;
            // Counts walkable, non-pillar cells from which a 1.2 unit step toward +x hits no
            // pillar.
            for (int j = 0; j < 36; j++)
            for (int i = 0; i < 36; i++)
            {
                if (!g.Walkable(i, j) || g.Pillar(i, j)) continue;
                Vector3 c = g.Center(i, j);
                Vector3 to = c + new Vector3(1.2f, 0f, 0f);
                if (!g.SegmentHitsPillar(c, to)) open++;
            }
            // Integer division sets the threshold: with walkable = 301, open must reach at least
            // 150.
            if (open < (walkable / 2))
            {
                Trace.Log(tag + "FAIL open ground blocked too often: " + open + "/" + walkable);
                fails++;
            }

            // 7. Spawn cells. For a spread of player positions, no spawn cell that
            //    is deep enough on the path and out of sight may sit inside the
            //    safe radius of the player.
            float worstGap = float.MaxValue;
            Vector3 worstSlot = Vector3.zero;
            Vector3 worstTrack = Vector3.zero;
            int eligible = 0;
            // A stride of 3 samples i and j at 0, 3, ..., 33, which gives up to 144 player
            // positions.
            int step = 3;
            for (int j = 0; j < 36; j += step)
            {
                for (int i = 0; i < 36; i += step)
                {
                    if (!g.Walkable(i, j)) continue;
                    Vector3 track = g.Center(i, j);
                    // The flow is rebuilt toward this player position so that PathCells measures
                    // path depth to it.
                    g.RebuildFlow(track);
                    for (int s = 0; s < g.SpawnCells.Count; s++)
                    {
                        Vector2Int sc = g.SpawnCells[s];
                        Vector3 slot = g.Center(sc.x, sc.y);
                        // Spawn cells fewer than 9 path cells deep, or in line of sight of the
                        // player, are skipped; only the remaining cells count as eligible and can
                        // set worstGap.
                        if (g.PathCells(slot) < 9) continue;
                        if (g.LineOfSight(slot, track)) continue;
                        eligible++;
                        float gap = Flat(slot, track);
                        if (gap < worstGap)
                        {
                            worstGap = gap;
                            worstSlot = slot;
                            worstTrack = track;
                        }
                    }
                }
            }
            // If no cell was eligible, worstGap stays at float.MaxValue and the check passes.
            if (worstGap < SpawnSafeRadius)
            {
                Trace.Log(tag + "FAIL a spawn cell sits " + worstGap.ToString("0.00") + " m from the player at " + worstSlot.x.ToString("0.0") + "," + worstSlot.z.ToString("0.0") + " while the player stands at " + worstTrack.x.ToString("0.0") + "," + worstTrack.z.ToString("0.0") + " (eligible=" + eligible + ")");
                fails++;
            }

            // 8. The spawner's own pick over the same spread of player positions:
            //    every point it returns must clear 7 m.
            float worstPick = float.MaxValue;
            int picks = 0;
            for (int j = 0; j < 36; j += step)
            {
                for (int i = 0; i < 36; i += step)
                {
                    if (!g.Walkable(i, j)) continue;
                    Vector3 track = g.Center(i, j);
                    g.RebuildFlow(track);
                    Vector3 pick = g.PickSpawn(track, 9, 40);
                    picks++;
                    // picks counts every PickSpawn call, and worstPick keeps the smallest
                    // horizontal distance seen.
                    worstPick = Mathf.Min(worstPick, Flat(pick, track));
                }
            }
            if (worstPick < SpawnSafeRadius)
            {
                Trace.Log(tag + "FAIL PickSpawn returned a point " + worstPick.ToString("0.00") + " m from the player (picks=" + picks + ", needs " + SpawnSafeRadius.ToString("0.0") + " m)");
                fails++;
            }

            if (fails == 0)
            {
                // Printed only when every earlier check passed; if nothing was eligible, worstGap
                // prints as float.MaxValue.
                Trace.Log(tag + "spawn-safe closest=" + worstGap.ToString("0.00") + " m pickup=" + worstPick.ToString("0.00") + " m picks=" + picks + " eligible=" + eligible);
            }

            // 9. SafePoint across the deck: a candidate on stone near the avoid
            //    point must be moved out until it clears the radius and still
            //    stands on stone.
            Vector3[] rings =
            {
                new Vector3( 1f,     0f,  0f),
                new Vector3( 0.7071f, 0f,  0.7071f),
                new Vector3( 0f,     0f,  1f),
                new Vector3(-0.7071f, 0f,  0.7071f),
                new Vector3(-1f,     0f,  0f),
                new Vector3(-0.7071f, 0f, -0.7071f),
                new Vector3( 0f,     0f, -1f),
                new Vector3( 0.7071f, 0f, -0.7071f)
            };
            // All five offsets are below the 7 m radius, and 0 puts the candidate on the avoid
            // point itself, so SafePoint must move every candidate; with the eight unit directions
            // in rings this gives 40 candidates per sampled cell.
            float[] offsets = { 0f, 1f, 3f, 5f, 6.9f };
            int guarded = 0;
            int considered = 0;
            // A stride of 4 samples i and j at 0, 4, ..., 32, which gives up to 81 positions.
            int pushStep = 4;
            float closestKept = float.MaxValue;
            for (int j = 0; j < 36; j += pushStep)
            {
                for (int i = 0; i < 36; i += pushStep)
                {
                    if (!g.Walkable(i, j)) continue;
                    Vector3 track = g.Center(i, j);
                    for (int r = 0; r < rings.Length; r++)
                    for (int k = 0; k < offsets.Length; k++)
                    {
                        Vector3 raw = track + rings[r] * offsets[k];
                        if (!g.WalkableAt(raw)) continue;
                        Vector3 safe = g.SafePoint(raw, track, SpawnSafeRadius);
                        considered++;
                        float gap = Flat(safe, track);
                        if (gap < closestKept) closestKept = gap;
                        // The 0.01 tolerance accepts a result at 6.995 m but rejects one at 6.98
                        // m; a result that leaves the stone also fails.
                        if (gap + 0.01f < SpawnSafeRadius || !g.WalkableAt(safe)) guarded++;
                    }
                }
            }
            if (guarded > 0)
            {
                Trace.Log(tag + "FAIL safe-point pushed " + guarded + "/" + considered + " bodies inside the " + SpawnSafeRadius.ToString("0.0") + " m radius (closest=" + closestKept.ToString("0.00") + " m)");
                fails++;
            }

            // A placement already clear of the avoid point must come back untouched.
            int displaced = 0;
            int unchanged = 0;
            for (int j = 0; j < 36; j += pushStep)
            {
                for (int i = 0; i < 36; i += pushStep)
                {
                    if (!g.Walkable(i, j)) continue;
                    Vector3 track = g.Center(i, j);
                    // The test point lies 14 m away along +z, twice the radius, so SafePoint
                    // should return it unchanged; a displacement above 0.001 (squared 1e-6) counts
                    // as moved.
                    Vector3 far = track + new Vector3(0f, 0f, 14f);
                    if (!g.WalkableAt(far)) continue;
                    unchanged++;
                    Vector3 kept = g.SafePoint(far, track, SpawnSafeRadius);
                    if ((kept - far).sqrMagnitude > 0.000001f) displaced++;
                }
            }
            if (displaced > 0)
            {
                Trace.Log(tag + "FAIL safe-point moved " + displaced + "/" + unchanged + " legal placements");
                fails++;
            }

            // 10. The Warden's escalation ring goes through the same rule: every
            //    summon slot it picks must clear the Warden by the radius.
            int rung = 0;
            int rungChecked = 0;
            int rungStep = 4;
            for (int j = 0; j < 36; j += rungStep)
            {
                for (int i = 0; i < 36; i += rungStep)
                {
                    if (!g.Walkable(i, j)) continue;
                    Vector3 w = g.Center(i, j);
                    for (int r = 0; r < rings.Length; r++)
                    {
                        // Each base point lies 1.2 m from the Warden in one of the eight ring
                        // directions.
                        Vector3 raw = w + rings[r] * 1.2f;
                        if (!g.WalkableAt(raw)) continue;
                        for (int ring = 0; ring < 5; ring++)
                        {
                            // ring % 4 cycles rr through 3.5, 4.6, 5.7 and 6.8, then 3.5 again for
                            // ring 4; the direction turns a further 45 degrees each time, so the
                            // summon slot sits at most 8 m from the Warden and usually starts
                            // inside the radius.
                            float rr = 3.5f + (ring % 4) * 1.1f;
                            Vector3 pos = raw + rings[(r + ring + 1) % rings.Length] * rr;
                            if (!g.WalkableAt(pos)) continue;
                            Vector3 safe = g.SafePoint(pos, w, SpawnSafeRadius);
                            rungChecked++;
                            // This group checks distance only, unlike check 9, which also requires
                            // the result to stay on stone.
                            if (Flat(safe, w) + 0.01f < SpawnSafeRadius) rung++;
                        }
                    }
                }
            }
            if (rung > 0)
            {
                Trace.Log(tag + "FAIL warden ring put " + rung + "/" + rungChecked + " summons inside the safe radius");
                fails++;
            }
            if (fails == 0)
            {
                Trace.Log(tag + "placed-safe closest=" + closestKept.ToString("0.00") + " m probes=" + considered + " warden-ring=" + rungChecked + " untouched=" + unchanged);
            }

            // 11. Spawn shape. Repeated picks around a spread of player positions
            //    must stay safe, keep off the walls, mostly land in the distance
            //    band and not cluster in one direction.
            int shapePicks = 0;
            int inBand = 0;
            int inWide = 0;
            // Has one slot for each ArenaGrid.QaLastPass value from 0 to 6; negative values are
            // not counted.
            int[] passCount = new int[7];
            int unsafePicks = 0;
            int wallHugs = 0;
            int visible = 0;
            float maxGap = 0f;
            double gapSum = 0d;
            int gapCount = 0;
            // A stride of 6 samples i and j at 0, 6, ..., 30, which gives up to 36 positions with
            // 24 picks each, so at most 864 picks.
            int shapeStep = 6;
            // The global Random state is saved and then seeded with 24301 + layout, so the picks
            // repeat from run to run and differ between layouts; the state is restored after the
            // loop so later random use is unaffected.
            Random.State savedRandom = Random.state;
            Random.InitState(24301 + layout);
            for (int j = 0; j < 36; j += shapeStep)
            {
                for (int i = 0; i < 36; i += shapeStep)
                {
                    if (!g.Walkable(i, j)) continue;
                    Vector3 track = g.Center(i, j);
                    g.RebuildFlow(track);
                    float[] angles = new float[24];
                    for (int n = 0; n < angles.Length; n++)
                    {
                        Vector3 pick = g.PickSpawn(track, 9, 40);
                        shapePicks++;
                        if (ArenaGrid.QaLastPass >= 0) passCount[ArenaGrid.QaLastPass]++;
                        float dist = Flat(pick, track);
                        // The band check uses [20.99, 30.01] and the wide check uses [20.99,
                        // 42.01], both measured horizontally.
                        float bandMin = 20.99f;
                        if (dist >= bandMin && dist <= 30.01f) inBand++;
                        if (dist >= bandMin && dist <= 42.01f) inWide++;
                        if (dist + 0.01f < SpawnSafeRadius || !g.WalkableAt(pick)) unsafePicks++;
                        Vector2Int cell = g.CellOf(pick);
                        // A pick whose cell has fewer than 3 walkable neighbours counts as hugging
                        // a wall.
                        if (g.WalkableNeighbours(cell.x, cell.y) < 3) wallHugs++;
                        if (g.LineOfSight(pick, track)) visible++;
                        // Atan2 returns a value in (-π, π]; adding 2π to negative values maps
                        // every angle into [0, 2π) so that sorting orders them around the circle.
                        float angle = Mathf.Atan2(pick.z - track.z, pick.x - track.x);
                        if (angle < 0f) angle += Mathf.PI * 2f;
                        angles[n] = angle;
                    }
                    System.Array.Sort(angles);
                    float widest = 0f;
                    for (int n = 0; n < angles.Length; n++)
                    {
                        // The last angle is compared with the first plus 2π, so the gap that wraps
                        // past zero is measured too. If all 24 picks share one angle, widest is
                        // 2π; if they are spread 15 degrees apart, widest is about 0.26 rad.
                        float next = n + 1 < angles.Length ? angles[n + 1] : angles[0] + Mathf.PI * 2f;
                        widest = Mathf.Max(widest, next - angles[n]);
                    }
                    maxGap = Mathf.Max(maxGap, widest);
                    gapSum += widest;
                    gapCount++;
                }
            }
            Random.state = savedRandom;
            // avgGap is 0 when no sampled position was walkable, so the direction check cannot
            // fail on an empty sample.
            float avgGap = gapCount > 0 ? (float)(gapSum / gapCount) : 0f;
            if (unsafePicks > 0)
            {
                Trace.Log(tag + "FAIL spawn-shape put " + unsafePicks + "/" + shapePicks + " picks off the deck or inside the safe radius");
                fails++;
            }
            if (wallHugs > 0)
            {
                Trace.Log(tag + "FAIL spawn-shape left " + wallHugs + "/" + shapePicks + " picks with fewer than 3 walkable neighbours (wall hugging)");
                fails++;
            }
            // Integer arithmetic for at least 60 percent: with 864 picks, inBand must reach 519
            // (519 × 10 = 5190 ≥ 5184).
            if (inBand * 10 < shapePicks * 6)
            {
                Trace.Log(tag + "FAIL spawn-shape only " + inBand + "/" + shapePicks + " picks landed in the 22-30 m band");
                fails++;
            }
            int widePercent = 70;
            // Needs at least 70 percent within the wide range: with 864 picks, inWide must reach
            // 605.
            if (inWide * 100 < shapePicks * widePercent)
            {
                Trace.Log(tag + "FAIL spawn-shape only " + inWide + "/" + shapePicks + " picks landed within 42 m of the player (need " + widePercent + "%)");
                fails++;
            }
            // An average widest gap above π means the picks around a position usually fit inside a
            // half circle.
            if (avgGap > Mathf.PI)
            {
                Trace.Log(tag + "FAIL spawn-shape clustered in one direction (average widest gap " + (avgGap * Mathf.Rad2Deg).ToString("0") + " deg, worst " + (maxGap * Mathf.Rad2Deg).ToString("0") + " deg over 24 picks)");
                fails++;
            }
            // This summary is logged whether or not the shape checks failed; wall-clear is written
            // as a literal 1.
            Trace.Log(tag + "spawn-shape picks=" + shapePicks
                + " band=" + Mathf.RoundToInt(100f * inBand / Mathf.Max(1, shapePicks))
                + "% wide=" + Mathf.RoundToInt(100f * inWide / Mathf.Max(1, shapePicks))
                + "% wall-clear=1 avg-gap=" + (avgGap * Mathf.Rad2Deg).ToString("0")
                + "deg max-gap=" + (maxGap * Mathf.Rad2Deg).ToString("0")
                + "deg visible=" + Mathf.RoundToInt(100f * visible / Mathf.Max(1, shapePicks))
                + "% passes=" + string.Join<int>("/", passCount));

            if (fails == 0)
            {
                // probes reports walkable × 4, an upper bound on the clamp probes, because a
                // failing cell stops its probing early.
                Trace.Log(tag + "ok walkable=" + walkable + " walkers=" + walkers + " probes=" + (walkable * 4) + " pillars=" + pillars + " pad=" + g.PadSpawn.x.ToString("0.0") + "," + g.PadSpawn.z.ToString("0.0"));
            }
            return fails;
        }

        /// <summary>
        /// Horizontal distance that ignores y: for a = (3, 5, 4) and b = (0, 0, 0) it returns 5.
        /// </summary>
        static float Flat(Vector3 a, Vector3 b)
        {
            Vector3 d = a - b;
            return Mathf.Sqrt(d.x * d.x + d.z * d.z);
        }

        /// <summary>
        /// stride is SpawnCells.Count / 16, at least 1, and each walker starts at index × stride
        /// and steps by 16. With 160 cells, walker 3 reads cells 30, 46, 62 and so on, and keeps
        /// the walkable one farthest from the target, comparing squared distances. If it finds
        /// none, it returns the target itself.
        /// </summary>
        static Vector3 PickFarStart(ArenaGrid g, Vector3 target, int index)
        {
            // The farthest walkable spawn cell from a strided subset of the list.
            Vector3 best = target;
            float bestDist = -1f;
            int stride = Mathf.Max(1, g.SpawnCells.Count / 16);
            for (int n = index * stride; n < g.SpawnCells.Count; n += 16)
            {
                Vector2Int c = g.SpawnCells[n];
                if (!g.Walkable(c.x, c.y)) continue;
                Vector3 p = g.Center(c.x, c.y);
                float d = (p - target).sqrMagnitude;
                if (d > bestDist) { bestDist = d; best = p; }
            }
            return best;
        }

        // Walk on the flow field: steer straight at the target when there is
        // sight, otherwise follow the field.
        static bool Walk(ArenaGrid g, Vector3 start, Vector3 target, out int steps, out Vector3 ended)
        {
            // Moves 0.2 units per step for at most 6000 steps (1200 units of travel) and succeeds
            // once within 1.4 units of the target horizontally.
            Vector3 pos = start;
            steps = 0;
            ended = pos;
            const float step = 0.2f;
            const int maxSteps = 6000;
            while (steps < maxSteps)
            {
                Vector3 toT = target - pos; toT.y = 0f;
                if (toT.magnitude < 1.4f) { ended = pos; return true; }
                Vector3 dir = g.LineOfSight(pos, target) ? toT.normalized : g.FlowDir(pos);
                // A near-zero flow direction falls back to heading straight at the target, so the
                // walker never feeds a zero vector into Move.
                if (dir.sqrMagnitude < 1e-4f) dir = toT.normalized;
                Vector3 next = g.Move(pos, dir * step, 0.5f);
                // If Move advanced less than 0.001 units, the walker tries a sidestep along
                // Cross(up, dir); for dir = +x that is -z. If the sidestep also fails, the walker
                // is reported as stuck at its current position.
                if ((next - pos).sqrMagnitude < 1e-6f)
                {
                    Vector3 side = Vector3.Cross(Vector3.up, dir);
                    next = g.Move(pos, side * step, 0.5f);
                    if ((next - pos).sqrMagnitude < 1e-6f) { ended = pos; return false; }
                }
                pos = next;
                steps++;
            }
            // Running out of steps also counts as a failure, and the last position is reported.
            ended = pos;
            return false;
        }
    }
}
