using UnityEngine;

namespace Meltavik
{
    // Salvage arithmetic in one place: what is banked is whole, never negative and never absurd.
    public static class Economy
    {
        public const int MaxBank = 999999999;

        public static int Sanitize(int v) { return Mathf.Clamp(v, 0, MaxBank); }

        // a sum that cannot wrap round; Meta passes a negative cost
        public static int Add(int a, int b) { return (int)System.Math.Clamp((long)a + b, 0L, MaxBank); }

        public static int Credits(float haul) { return haul >= MaxBank ? MaxBank : Sanitize(Mathf.FloorToInt(haul)); }

        public static string Format(float salvage) { return Credits(salvage).ToString("N0"); }

        // chaos as the share of the breach, the figure the HUD's chaos bar fills to
        public static int BreachPercent(float chaos) { return Mathf.Clamp(Mathf.RoundToInt(chaos / RunManager.Breach * 100f), 0, 100); }
    }
}
