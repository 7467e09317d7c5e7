using UnityEngine;

namespace Meltavik
{
    // A node in a branch. Nodes in one branch form a ladder; the CAPSTONE is the top rung (tier 4).
    public class TreeNode
    {
        public Branch Branch;
        public int Tier;
        public string Name;
        public string Desc;
        public string Glyph;
        public int Cost;
        /// <summary>
        /// Only the top tier counts as a capstone.
        /// </summary>
        public bool Capstone { get { return Tier == Meta.TierCount; } }
    }

    // Salvage is the only meta currency and it is spent ONCE. The tree is the single sink
    // and the old flat ladders are retired. Persisted in PlayerPrefs.
    public static class Meta
    {
        const string KTotal = "vf_total";
        const string KBest = "vf_best";
        const string KRuns = "vf_runs";
        const string KMigrated = "vf_tree_migrated";

        /// <summary>
        /// This must equal the second dimension of Tree, because Node clamps against it.
        /// </summary>
        public const int TierCount = 4;

        public static readonly Branch[] Branches = { Branch.Bulwark, Branch.Armament, Branch.Drive };
        public static readonly string[] BranchNames = { "BULWARK", "ARMAMENT", "DRIVE" };
        public static readonly string[] BranchBlurb = { "SURVIVE THE SWARM", "MAKE IT DIE FASTER", "MOVE, DASH, COLLECT" };

        // [branch, tier-1]. The four costs in a branch sum to 3450; capstones (tier 4) cost the most.
        public static readonly TreeNode[,] Tree = new TreeNode[3, 4]
        {
            { new TreeNode { Branch = Branch.Bulwark,  Tier = 1, Glyph = "HUL", Name = "HULL PLATING",       Desc = "+12 max hull",                       Cost = 150 },
              new TreeNode { Branch = Branch.Bulwark,  Tier = 2, Glyph = "PLT", Name = "PLATE WELD",          Desc = "+18 max hull, deploy repaired",      Cost = 400 },
              new TreeNode { Branch = Branch.Bulwark,  Tier = 3, Glyph = "INS", Name = "SALVAGE INSURANCE",   Desc = "Dying keeps 25% of the haul",        Cost = 900 },
              new TreeNode { Branch = Branch.Bulwark,  Tier = 4, Glyph = "2ND", Name = "SECOND WIND",         Desc = "Survive one lethal hit per run",     Cost = 2000 } },
            { new TreeNode { Branch = Branch.Armament, Tier = 1, Glyph = "DMG", Name = "WEAPON CALIBRATION", Desc = "+7% weapon damage",                   Cost = 150 },
              new TreeNode { Branch = Branch.Armament, Tier = 2, Glyph = "OVC", Name = "OVERCHARGE FEED",    Desc = "+8% fire rate",                      Cost = 400 },
              new TreeNode { Branch = Branch.Armament, Tier = 3, Glyph = "CRT", Name = "CRIT MATRIX",        Desc = "+10% crit chance",                   Cost = 900 },
              new TreeNode { Branch = Branch.Armament, Tier = 4, Glyph = "VLY", Name = "VOLLEY",             Desc = "Every 5th shot pierces and seeks",   Cost = 2000 } },
            { new TreeNode { Branch = Branch.Drive,    Tier = 1, Glyph = "SPD", Name = "SERVO THRUSTERS",     Desc = "+5% move speed",                     Cost = 150 },
              new TreeNode { Branch = Branch.Drive,    Tier = 2, Glyph = "MAG", Name = "TRACTOR ARRAY",       Desc = "+14% pickup radius",                 Cost = 400 },
              new TreeNode { Branch = Branch.Drive,    Tier = 3, Glyph = "DSH", Name = "PHASE CAPACITOR",     Desc = "-0.06s dash cooldown",               Cost = 900 },
              new TreeNode { Branch = Branch.Drive,    Tier = 4, Glyph = "WAK", Name = "WAKE",                Desc = "Dashing leaves a damaging trail",    Cost = 2000 } },
        };

        // legacy flat ladders - kept ONLY so they can be refunded, never read as live upgrades
        static readonly int[][] LegacyCosts = {
            new[] { 120, 260, 450, 720, 1050 },  // hull
            new[] { 150, 300, 520, 800, 1150 },  // damage
            new[] { 180, 380, 650 },             // winch
            new[] { 140, 300, 520 },             // rate
            new[] { 200, 420, 700 },             // reroll
            new[] { 300, 700, 1300 },            // field kit
        };

        static bool _migrated;

        public static int Total
        {
            // Migration runs before the first read, so a legacy refund is already in the balance.
            // The setter does not trigger it.
            get { EnsureMigrated(); return Economy.Sanitize(PlayerPrefs.GetInt(KTotal, 0)); }
            set { PlayerPrefs.SetInt(KTotal, Economy.Sanitize(value)); PlayerPrefs.Save(); }
        }

        // the save value exactly as written
        public static int RawTotal { get { return PlayerPrefs.GetInt(KTotal, 0); } set { PlayerPrefs.SetInt(KTotal, value); PlayerPrefs.Save(); } }

        public static int Best { get { return Economy.Sanitize(PlayerPrefs.GetInt(KBest, 0)); } set { PlayerPrefs.SetInt(KBest, Economy.Sanitize(value)); PlayerPrefs.Save(); } }
        public static int Runs { get { return PlayerPrefs.GetInt(KRuns, 0); } set { PlayerPrefs.SetInt(KRuns, value); PlayerPrefs.Save(); } }

        // ---------------------------------------------------------------- tree

        public static TreeNode Node(Branch b, int tier)
        {
            // Out-of-range input is clamped to the nearest node instead of throwing, so Node(b, 0)
            // gives tier 1 and Node(b, 9) gives tier 4. Rows are indexed by the enum's integer
            // value and must follow that order.
            int i = Mathf.Clamp((int)b, 0, Branches.Length - 1);
            int t = Mathf.Clamp(tier - 1, 0, TierCount - 1);
            return Tree[i, t];
        }

        /// <summary>
        /// The key embeds the enum's integer value, so renumbering Branch would orphan every saved
        /// purchase.
        /// </summary>
        static string Key(Branch b, int tier) { return "vf_tree_" + (int)b + "_" + tier; }

        public static bool Owned(Branch b, int tier)
        {
            EnsureMigrated();
            return PlayerPrefs.GetInt(Key(b, tier), 0) != 0;
        }

        // highest tier owned in a branch - what in-run gameplay checks, not Unlocked()
        public static int OwnedTier(Branch b)
        {
            // Purchases need the rung below, so the top owned tier implies every lower one.
            for (int t = TierCount; t >= 1; t--) if (Owned(b, t)) return t;
            return 0;
        }

        // a node is reachable once the rung directly under it is owned - nodes in one
        // branch form a contiguous ladder, so this is "the previous rung", not "the max in branch"
        public static bool Unlocked(Branch b, int tier) { return tier <= 1 || Owned(b, tier - 1); }

        // the full purchase gate: not yet owned, reachable, and affordable
        public static bool CanBuy(Branch b, int tier) { return !Owned(b, tier) && Unlocked(b, tier) && Total >= Node(b, tier).Cost; }

        public static bool TryBuy(Branch b, int tier)
        {
            // This repeats the CanBuy gate and reads Total once, so the check and the debit use
            // the same balance.
            if (Owned(b, tier) || !Unlocked(b, tier)) return false;
            int cost = Node(b, tier).Cost;
            int t = Total;
            if (t < cost) return false;
            // Writes the key directly and saves once, so the debit and the ownership flag are
            // persisted together by the single Save below.
            PlayerPrefs.SetInt(KTotal, Economy.Add(t, -cost));
            PlayerPrefs.SetInt(Key(b, tier), 1);
            PlayerPrefs.Save();
            return true;
        }

        public static bool HasCapstone(Branch b) { return Owned(b, TierCount); }

        public static int OwnedCount()
        {
            int n = 0;
            for (int i = 0; i < Branches.Length; i++)
                for (int t = 1; t <= TierCount; t++)
                    if (Owned(Branches[i], t)) n++;
            return n;
        }

        // ---------------------------------------------------------------- effect

        // Folds the tree into a deploy's starting stats.
        // rm may be null - the insurance node then simply has nothing to act on.
        public static void ApplyTree(PlayerController p, RunManager rm)
        {
            if (p == null) return;

            // Every boost builds on the player's current values, so calling this twice on one
            // player stacks the bonuses, e.g. hull +60 instead of +30.
            int bulwark = OwnedTier(Branch.Bulwark);
            if (bulwark >= 1) p.MaxHp += 12f;
            if (bulwark >= 2) p.MaxHp += 18f;
            if (bulwark >= 3 && rm != null) rm.DeathRetain = 0.25f;
            if (bulwark >= 4) p.SecondWind = true;
            // Runs after both hull boosts so the deploy starts at the raised maximum, e.g. 100 max
            // becomes 130 with 130 hp.
            if (bulwark >= 1) p.Hp = p.MaxHp;

            int arm = OwnedTier(Branch.Armament);
            if (arm >= 1) p.Damage *= 1.07f;
            if (arm >= 2) p.FireRate *= 1.08f;
            // Crit is capped at 0.85: 0.80 becomes 0.85, not 0.90.
            if (arm >= 3) p.CritChance = Mathf.Min(0.85f, p.CritChance + 0.10f);
            if (arm >= 4) p.Volley = true;

            int drive = OwnedTier(Branch.Drive);
            if (drive >= 1) p.MoveSpeed *= 1.05f;
            if (drive >= 2) p.PickupRadius *= 1.14f;
            // Cooldown never drops below 0.35s: 0.38 becomes 0.35.
            if (drive >= 3) p.DashCooldown = Mathf.Max(0.35f, p.DashCooldown - 0.06f);
            if (drive >= 4) p.HasWake = true;
        }

        // ---------------------------------------------------------------- migrate

        // The legacy ladders are RETIRED, not deleted: any already bought is paid out as salvage
        // once, so nobody loses anything by the rework.
        public static void EnsureMigrated()
        {
            if (_migrated) return;
            _migrated = true;   // set first - guard re-entry
            DoMigrate();
        }

        static void DoMigrate()
        {
            // The save-wide flag makes the refund happen at most once per save, while _migrated
            // only skips this read for the rest of the process.
            if (PlayerPrefs.GetInt(KMigrated, 0) != 0) return;
            int refund = 0;
            for (int k = 0; k < LegacyCosts.Length; k++)
            {
                // Clamping keeps a corrupt or oversized saved level from reading past the ladder.
                // For example, hull level 2 refunds 120 + 260 = 380.
                int lvl = Mathf.Clamp(PlayerPrefs.GetInt("vf_forge_" + k, 0), 0, LegacyCosts[k].Length);
                for (int i = 0; i < lvl; i++) refund += LegacyCosts[k][i];
                if (lvl > 0) PlayerPrefs.SetInt("vf_forge_" + k, 0);
            }
            if (refund > 0)
            {
                PlayerPrefs.SetInt(KTotal, Economy.Add(PlayerPrefs.GetInt(KTotal, 0), refund));
                Debug.Log("[MELTAVIK] Forge migrated — refunded " + refund + " salvage from the old flat upgrades");
            }
            PlayerPrefs.SetInt(KMigrated, 1);
            PlayerPrefs.Save();
        }
    }
}
