using System.Collections.Generic;
using UnityEngine;

namespace Meltavik
{
    // 36x36 cells of 2 m centred on the origin. Pillars stop bodies, sight and bolts; void
    // stops bodies only. Enemies path on a BFS flow field.
    public class ArenaGrid
    {
        const int N = 36;               // cells: 0 void, 1 stone, 2 pillar
        const float SafeDist = 7.5f;    // no spawn lands closer than this to the player
        const float SpreadRad = 0.5f;   // a pick's bearing stays this clear of the last 4 picks

        public static int QaLastPass = -1;

        public string Name;
        public Vector3 PlayerSpawn, PadSpawn;
        public List<Vector2Int> SpawnCells = new List<Vector2Int>();

        readonly byte[] _cells;
        readonly int[] _dist = new int[N * N];
        readonly int[] _queue = new int[N * N];
        readonly float[] _recent = new float[12];
        int _picks;
        Vector3 _target;

        internal ArenaGrid(string name, byte[] cells)
        {
            Name = name;
            _cells = cells;
            System.Array.Fill(_dist, int.MaxValue);
            // Spawn cells keep off the walls, so a wave never appears wedged in a corner.
            for (int k = 0; k < N * N; k++)
                if (WalkableNeighbours(k % N, k / N) >= 6 && Walkable(k % N, k / N)) SpawnCells.Add(new Vector2Int(k % N, k / N));
        }

        byte At(int i, int j)
        {
            return i >= 0 && j >= 0 && i < N && j < N ? _cells[j * N + i] : (byte)0;
        }

        public bool Walkable(int i, int j) { return At(i, j) == 1; }

        public bool Pillar(int i, int j) { return At(i, j) == 2; }

        public bool WalkableAt(Vector3 p)
        {
            Vector2Int c = CellOf(p);
            return Walkable(c.x, c.y);
        }

        public Vector3 Center(int i, int j)
        {
            return new Vector3((i - 17.5f) * 2f, 0f, (j - 17.5f) * 2f);
        }

        public Vector2Int CellOf(Vector3 p)
        {
            return new Vector2Int(Mathf.FloorToInt(p.x * 0.5f + 18f), Mathf.FloorToInt(p.z * 0.5f + 18f));
        }

        public int WalkableNeighbours(int i, int j)
        {
            int n = 0;
            for (int k = 0; k < 9; k++)
                if (k != 4 && Walkable(i + k % 3 - 1, j + k / 3 - 1)) n++;
            return n;
        }

        // Neighbour n (0-8) of cell k, or -1; a diagonal only when both sides are open (no corner cutting).
        int Step(int k, int n)
        {
            int i = k % N, j = k / N, di = n % 3 - 1, dj = n / 3 - 1;
            bool ok = n != 4 && Walkable(i + di, j + dj) && (di == 0 || dj == 0 || (Walkable(i + di, j) && Walkable(i, j + dj)));
            return ok ? k + dj * N + di : -1;
        }

        public void RebuildFlow(Vector3 target)
        {
            _target = target;
            System.Array.Fill(_dist, int.MaxValue);
            Vector2Int s = CellOf(NearestWalkable(target));
            if (!Walkable(s.x, s.y)) return;
            int head = 0, tail = 0;
            _queue[tail++] = s.y * N + s.x;
            _dist[s.y * N + s.x] = 0;
            while (head < tail)
            {
                int k = _queue[head++];
                for (int n = 0; n < 9; n++)
                {
                    int m = Step(k, n);
                    if (m < 0 || _dist[m] != int.MaxValue) continue;
                    _dist[m] = _dist[k] + 1;
                    _queue[tail++] = m;
                }
            }
        }

        public int WalkableCells() { return System.Array.FindAll(_cells, c => c == 1).Length; }

        public int ReachableCells() { return System.Array.FindAll(_dist, d => d != int.MaxValue).Length; }

        public int PathCells(Vector3 p)
        {
            Vector2Int c = CellOf(p);
            return Walkable(c.x, c.y) ? _dist[c.y * N + c.x] : int.MaxValue;
        }

        public Vector3 FlowDir(Vector3 pos)
        {
            Vector2Int c = CellOf(pos);
            if (!Walkable(c.x, c.y)) return Flat(NearestWalkable(pos) - pos);
            int k = c.y * N + c.x, best = _dist[k];
            Vector3 goal = best == 0 ? _target : pos;
            for (int n = 0; n < 9; n++)
            {
                int m = Step(k, n);
                if (m < 0 || _dist[m] >= best) continue;
                best = _dist[m];
                goal = Center(m % N, m / N);
            }
            return Flat(goal - pos);
        }

        // the flat direction of v, or zero
        public static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            return v.sqrMagnitude > 1e-8f ? v.normalized : Vector3.zero;
        }

        // distance on the deck, height aside
        public static float Dist(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        // What takes a body of radius r at p clear of the pillar and void cells it overlaps.
        Vector3 Push(Vector3 p, float r)
        {
            Vector3 sum = Vector3.zero;
            Vector2Int lo = CellOf(p - new Vector3(r, 0f, r)), hi = CellOf(p + new Vector3(r, 0f, r));
            for (int j = lo.y; j <= hi.y; j++)
                for (int i = lo.x; i <= hi.x; i++)
                {
                    if (Walkable(i, j)) continue;
                    Vector3 c = Center(i, j);
                    Vector3 d = new Vector3(p.x - Mathf.Clamp(p.x, c.x - 1f, c.x + 1f), 0f, p.z - Mathf.Clamp(p.z, c.z - 1f, c.z + 1f));
                    float m = d.magnitude;
                    if (m < r) sum += m > 1e-4f ? d * ((r - m) / m) : Flat(p - c) * r;
                }
            return sum;
        }

        bool Free(Vector3 p, float r) { return WalkableAt(p) && Push(p, r) == Vector3.zero; }

        public Vector3 Clamp(Vector3 pos, float radius, int iterations)
        {
            // A push out of a tight corner can tip the point off the stone: put it back.
            Vector3 p = NearestWalkable(pos);
            for (int n = 0; n < iterations; n++) p = NearestWalkable(p + Push(p, radius));
            return p;
        }

        public Vector3 Move(Vector3 pos, Vector3 delta, float radius)
        {
            // Sub-steps of at most 0.5 m, so a dash can't hop a pillar. A body already wedged (a
            // blink, a spawn) may move anywhere on stone to get free.
            int steps = Mathf.Max(1, Mathf.CeilToInt(Dist(delta, Vector3.zero) / 0.5f));
            Vector3 d = delta / steps;
            for (int s = 0; s < steps; s++)
            {
                // The full step, each axis, or the step pushed off what it hit (slides round a
                // corner): whichever fits and gets furthest.
                bool wedged = !Free(pos, radius);
                Vector3 next = pos;
                float gain = 1e-7f;
                for (int c = 0; c < 4; c++)
                {
                    Vector3 t = c == 0 ? d : c == 1 ? new Vector3(d.x, 0f, 0f) : c == 2 ? new Vector3(0f, 0f, d.z) : d + Push(pos + d, radius + 0.01f);
                    float g = Vector3.Dot(t, d);
                    if (g <= gain || !(wedged ? WalkableAt(pos + t) : Free(pos + t, radius))) continue;
                    gain = g;
                    next = pos + t;
                }
                if (next == pos) break;
                pos = next;
            }
            return pos;
        }

        // p itself when on stone, else the closest point well inside a stone cell.
        public Vector3 NearestWalkable(Vector3 p)
        {
            if (WalkableAt(p)) return p;
            Vector3 best = p;
            for (int k = 0; k < N * N; k++)
            {
                Vector3 c = Center(k % N, k / N);
                Vector3 q = new Vector3(Mathf.Clamp(p.x, c.x - 0.5f, c.x + 0.5f), p.y, Mathf.Clamp(p.z, c.z - 0.5f, c.z + 0.5f));
                if (Walkable(k % N, k / N) && (best == p || Dist(p, q) < Dist(p, best))) best = q;
            }
            return best;
        }

        // Touching a pillar's edge or corner counts as a hit: a bolt never squeezes between two.
        public bool SegmentHitsPillar(Vector3 a, Vector3 b)
        {
            Vector2Int ca = CellOf(a), cb = CellOf(b);
            int i0 = Mathf.Max(0, Mathf.Min(ca.x, cb.x)), i1 = Mathf.Min(N - 1, Mathf.Max(ca.x, cb.x));
            int j0 = Mathf.Max(0, Mathf.Min(ca.y, cb.y)), j1 = Mathf.Min(N - 1, Mathf.Max(ca.y, cb.y));
            for (int j = j0; j <= j1; j++)
                for (int i = i0; i <= i1; i++)
                {
                    if (!Pillar(i, j)) continue;
                    Vector3 c = Center(i, j);
                    float t0 = 0f, t1 = 1f;
                    if (Slab(a.x, b.x - a.x, c.x - 1f, c.x + 1f, ref t0, ref t1)
                        && Slab(a.z, b.z - a.z, c.z - 1f, c.z + 1f, ref t0, ref t1)) return true;
                }
            return false;
        }

        static bool Slab(float a, float d, float lo, float hi, ref float t0, ref float t1)
        {
            if (Mathf.Abs(d) < 1e-6f) return a >= lo && a <= hi;
            float u = (lo - a) / d, v = (hi - a) / d;
            t0 = Mathf.Max(t0, Mathf.Min(u, v));
            t1 = Mathf.Min(t1, Mathf.Max(u, v));
            return t0 <= t1;
        }

        public bool LineOfSight(Vector3 a, Vector3 b) { return !SegmentHitsPillar(a, b); }

        // Passes drop rules in turn: 0 all, 1 path depth, 2 out of sight, 3 band 21-42 m, 4 band
        // 7.5-42 m, 5 spread, 6 any legal cell. In a pass the bearing farthest from the last picks
        // wins, so waves come from all sides.
        public Vector3 PickSpawn(Vector3 player, int minPath, int tries)
        {
            for (int pass = 0; pass < 6; pass++)
            {
                float near = pass < 4 ? 21f : SafeDist, far = pass < 3 ? 30f : 42f, bestScore = -1f;
                Vector3 best = player;
                for (int t = 0; t < tries && SpawnCells.Count > 0; t++)
                {
                    Vector2Int s = SpawnCells[Random.Range(0, SpawnCells.Count)];
                    Vector3 p = Center(s.x, s.y);
                    float d = Dist(p, player), recent, score = Spread(p, player, out recent);
                    if (d < near || d > far || score <= bestScore || (pass < 5 && recent < SpreadRad)
                        || (pass < 1 && PathCells(p) < minPath) || (pass < 2 && LineOfSight(p, player))) continue;
                    bestScore = score;
                    best = p;
                }
                if (bestScore >= 0f) return Picked(best, player, pass);
            }
            Vector3 last = player;
            for (int n = 0, start = Random.Range(0, N * N); n < N * N && Dist(last, player) < SafeDist; n++)
            {
                int k = (start + n) % (N * N);
                if (Walkable(k % N, k / N) && WalkableNeighbours(k % N, k / N) >= 3) last = Center(k % N, k / N);
            }
            return Picked(last, player, 6);
        }

        // The bearing gap (radians) from p to the remembered picks; recentGap to the last 4 only.
        float Spread(Vector3 p, Vector3 player, out float recentGap)
        {
            float a = Mathf.Atan2(p.z - player.z, p.x - player.x), gap = Mathf.PI;
            recentGap = gap;
            for (int n = 1; n <= Mathf.Min(_picks, _recent.Length); n++)
            {
                gap = Mathf.Min(gap, Mathf.Abs(Mathf.Repeat(a - _recent[(_picks - n) % _recent.Length] + Mathf.PI, Mathf.PI * 2f) - Mathf.PI));
                if (n <= 4) recentGap = gap;
            }
            return gap;
        }

        Vector3 Picked(Vector3 p, Vector3 player, int pass)
        {
            _recent[_picks++ % _recent.Length] = Mathf.Atan2(p.z - player.z, p.x - player.x);
            QaLastPass = pass;
            return p;
        }

        public Vector3 SafePoint(Vector3 candidate, Vector3 avoid, float radius)
        {
            if (Dist(candidate, avoid) >= radius && WalkableAt(candidate)) return candidate;
            Vector3 away = Flat(candidate - avoid);
            if (away == Vector3.zero) away = Vector3.forward;
            // Out on the same bearing, so a summon keeps its side; else the nearest clear cell.
            Vector3 want = avoid + away * Mathf.Max(radius + 0.5f, Dist(candidate, avoid));
            want.y = candidate.y;
            if (Free(want, 0.5f)) return want;
            Vector3 best = want;
            for (int k = 0; k < N * N; k++)
            {
                Vector3 c = Center(k % N, k / N);
                if (Walkable(k % N, k / N) && Dist(c, avoid) >= radius + 0.5f && (best == want || Dist(c, want) < Dist(best, want))) best = c;
            }
            return best;
        }
    }
}
