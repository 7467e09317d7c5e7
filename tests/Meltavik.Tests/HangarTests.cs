/*
 * Covers the hangar hub and its saved progress: hub text and fonts, forge tiers bought in ladder
 * order, the loadout and codex screens, the one-time refund of old upgrade keys, the mute toggle
 * and Economy's clamping. Each test starts the game with chosen saved values and drives it by
 * clicks and key presses. It then reads back both the drawn text and the stored state, relaunching
 * where a value must last.
 */
using UnityEngine;
using Xunit;

namespace Meltavik.Tests
{
    public class HangarTests
    {
        [Fact]
        public void StartOpensTheHangarHub()
        {
            World.Start(("vf_total", 1234));
            foreach (string s in new[] { "MELTAVIK", "THE HANGAR", "SALVAGE BANKED", "1,234", "FORGE", "LOADOUT", "CODEX", "0 / 12", "0 TIERS", "6 CONTACTS",
                "RUNS 0   ·   BEST HAUL 0   ·   TIERS OWNED 0 / 12", "LEADERBOARD  ·  SALVAGE BANKED", "board unreachable", "DEPLOY" })
            {
                Assert.True(World.Shows(s), s);
            }
            Assert.Equal("display=ChakraPetch-SemiBold body=Barlow-Regular", GameHUD.FontState());
            Assert.Equal(RunState.Hangar, RunManager.I.State);
        }

        [Fact]
        public void ForgeBuysATierThatOpensTheNextAndLasts()
        {
            World.Start(("vf_total", 600));
            World.Click("FORGE");
            Assert.True(World.Shows("BULWARK") && World.Shows("ARMAMENT") && World.Shows("DRIVE"));
            Assert.True(World.Shows("LOCKED · TIER 1 FIRST"));
            // Tier 1 of Bulwark costs 150, so 600 drops to 450. Tier 2 then costs 400 and leaves
            // 50, which is 850 short of the 900 for tier 3.
            World.Click("150 SALVAGE");
            Assert.True(Meta.Owned(Branch.Bulwark, 1));
            Assert.Equal(450, Meta.Total);
            Assert.True(World.Shows("OWNED") && World.Shows("450"));
            World.Click("400 SALVAGE");
            Assert.True(Meta.Owned(Branch.Bulwark, 2));
            Assert.True(World.Shows("NEED 850 MORE"));
            // too dear: the row takes the click but buys nothing
            World.Click("900 SALVAGE");
            Assert.False(Meta.Owned(Branch.Bulwark, 3));
            Assert.Equal(50, Meta.Total);

            World.Click("ARMAMENT");
            Assert.True(World.Shows("WEAPON CALIBRATION"));
            World.Click("< HANGAR");
            Assert.True(World.Shows("TIERS OWNED 2 / 12"));

            // Relaunching reloads from the saved values, so the two tiers and the 50 left must
            // have been written, not only held in memory.
            World.Relaunch();
            Assert.Equal(2, Meta.OwnedTier(Branch.Bulwark));
            Assert.Equal(50, Meta.Total);
        }

        [Fact]
        public void LoadoutListsOwnedTiersByBranch()
        {
            // The key vf_tree_2_1 is shown as the first Drive tier, per the DRIVE 1/4 line below.
            World.Start(("vf_tree_2_1", 1));
            World.Click("LOADOUT");
            Assert.True(World.Shows("WHAT YOU BRING"));
            Assert.True(World.Shows("SERVO THRUSTERS") && World.Shows("+5% move speed"));
            Assert.True(World.Shows("DRIVE  1/4") && World.Shows("BULWARK  0/4"));
            Assert.True(World.Shows("· HULL PLATING") && World.Shows("not yet bought"));
        }

        [Fact]
        public void CodexShowsSixContactsWithBakedPortraits()
        {
            World.Start();
            World.Click("CODEX");
            Headless.Run(0.1f);
            foreach (string s in new[] { "CHASER", "BRUTE", "SPITTER", "BOMBER", "FLAYER", "WARDEN", "Holds 11-16 m and lobs slow bolts. Break the line: close the gap, or put a wall in it." })
            {
                Assert.True(World.Shows(s), s);
            }
            // After a tenth of a second of frames, every kind must have a portrait texture, and
            // the run's enemy list must still be empty.
            Assert.True(CodexPortraits.Ready);
            foreach (Enemy.Kind k in CodexPortraits.Kinds)
            {
                Assert.NotNull(CodexPortraits.I.Tex(k));
            }
            Assert.Empty(RunManager.I.Enemies);
        }

        [Fact]
        public void LegacyUpgradesAreRefundedOnce()
        {
            // Old forge keys turn into salvage: 10 banked grows to 690, so the two keys together
            // refund 680, and vf_forge_0 is left at 0. Writing the old value back and relaunching
            // must not pay out again.
            World.Start(("vf_total", 10), ("vf_forge_0", 2), ("vf_forge_5", 1));
            Assert.True(World.Shows("690"));
            Assert.Equal(0, PlayerPrefs.GetInt("vf_forge_0", -1));
            PlayerPrefs.SetInt("vf_forge_0", 2);
            World.Relaunch();
            Assert.Equal(690, Meta.Total);
        }

        [Fact]
        public void MuteTogglesShowsInRunAndLasts()
        {
            World.Start();
            World.Press(KeyCode.M);
            Assert.True(SoundManager.Muted);
            World.Relaunch();
            Assert.True(SoundManager.Muted);
            World.Deploy();
            Assert.True(World.Shows("AUDIO MUTED   [M]"));
            World.Press(KeyCode.M);
            Assert.False(World.Shows("AUDIO MUTED"));

            // an M typed into the report pane is a letter, not the mute key
            World.Press(KeyCode.F8);
            Rect field = System.Linq.Enumerable.Last(Headless.Screen, d => d.field).rect;
            Headless.Click(field.center.x, field.center.y);
            Headless.Run(0.05f);
            Headless.Type("Mines");
            Headless.Run(0.05f);
            Assert.False(SoundManager.Muted);
        }

        [Fact]
        public void TreeIsALadderBoughtOnce()
        {
            World.Start(("vf_total", 5000));
            // Tier 2 is refused before tier 1, and tier 1 is refused once owned; only the two
            // successful buys are charged, 5000 - 150 - 400 = 4450.
            Assert.False(Meta.TryBuy(Branch.Drive, 2));
            Assert.True(Meta.TryBuy(Branch.Drive, 1));
            Assert.False(Meta.TryBuy(Branch.Drive, 1));
            Assert.True(Meta.TryBuy(Branch.Drive, 2));
            Assert.Equal(5000 - 150 - 400, Meta.Total);
        }

        [Fact]
        public void EconomyKeepsBankedCountsSane()
        {
            // Sanitize clamps into 0..MaxBank, and Add saturates at both ends instead of
            // overflowing or going negative. Credits drops the fraction (12.9 gives 12), and
            // BreachPercent tops out at 100.
            Assert.Equal(0, Economy.Sanitize(-5));
            Assert.Equal(Economy.MaxBank, Economy.Sanitize(int.MaxValue));
            Assert.Equal(Economy.MaxBank, Economy.Add(Economy.MaxBank, int.MaxValue));
            Assert.Equal(0, Economy.Add(100, -150));
            Assert.Equal(12, Economy.Credits(12.9f));
            Assert.Equal(100, Economy.BreachPercent(95f));
            Assert.Equal(50, Economy.BreachPercent(40f));
        }
    }
}
