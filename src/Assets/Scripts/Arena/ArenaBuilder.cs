using UnityEngine;

namespace Meltavik
{
    // The three decks, from code. Each hull is convex but for pillar-walled parts, so a line
    // between stone points that no pillar blocks never crosses void: enemies steering straight
    // at the player stay on the deck.
    public static class ArenaBuilder
    {
        public static readonly string[] LayoutNames = { "OPEN DECK", "SPLIT HULL", "REACTOR RING" };

        // Player spawn and extraction pad cells per layout, the pads 22-23 m out.
        static readonly int[,] Spots = { { 17, 4, 25, 12 }, { 17, 11, 18, 22 }, { 17, 4, 28, 7 } };

        public static ArenaGrid Build(int layout)
        {
            int count = LayoutNames.Length;
            layout = (layout % count + count) % count;
            var c = new byte[36 * 36];
            for (int k = 0; k < c.Length; k++)
            {
                int i = k % 36, j = k / 36;
                float x = i - 17.5f, z = j - 17.5f, ax = Mathf.Abs(x), az = Mathf.Abs(z);
                bool inside = i > 0 && i < 35 && j > 0 && j < 35;
                if (layout == 0)
                {
                    // An octagon with a lattice of 2x2 blocks for cover round an open centre.
                    if (inside && ax + az <= 27f) c[k] = (byte)(Lattice(ax) && Lattice(az) ? 2 : 1);
                }
                else if (layout == 1)
                {
                    // Offset halves split by a bulkhead 4 cells thick (no spawn sits just across
                    // it from the player) with three doors.
                    if (az < 2f) c[k] = (byte)(inside && (ax < 2f || (ax > 9f && ax < 12f)) ? 1 : 2);
                    else if (inside && j > 1 && j < 34 && (z < 0f ? x < 13f : x > -13f))
                        c[k] = (byte)(az > 11f && az < 13f && Lattice(ax) ? 2 : 1);
                }
                else if (ax * ax * ax * ax + az * az * az * az <= 83521f)
                {
                    // A rounded square (17^4) round a reactor well walled by pillars.
                    float r = x * x + z * z;
                    c[k] = (byte)(r <= 9f ? 0 : r <= 30.25f ? 2 : 1);
                }
            }
            if (layout == 2)
            {
                // Eight 2x2 blocks on a ring between the well and the rim.
                for (int n = 0; n < 32; n++)
                {
                    float a = (n / 4 + 0.5f) * Mathf.PI / 4f;
                    c[(Mathf.RoundToInt(17f + 11f * Mathf.Sin(a)) + n % 4 / 2) * 36 + Mathf.RoundToInt(17f + 11f * Mathf.Cos(a)) + n % 2] = 2;
                }
            }
            var g = new ArenaGrid(LayoutNames[layout], c);
            g.PlayerSpawn = g.Center(Spots[layout, 0], Spots[layout, 1]);
            g.PadSpawn = g.Center(Spots[layout, 2], Spots[layout, 3]);
            return g;
        }

        // Block rows and columns 4.5-5.5 and 11.5-12.5 cells out from the middle.
        static bool Lattice(float a)
        {
            return (a > 4f && a < 6f) || (a > 11f && a < 13f);
        }
    }
}
