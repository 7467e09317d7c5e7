/*
 * Plays runs through the headless game and checks the in-run rules: the HUD and its placement on
 * large screens, movement, dash and return, and extraction windows and banking. It also covers
 * death and its insured share, second wind, piercing volleys and wake trails, level-up offers,
 * kill drops, the spawner's growing mix and the warden at the breach. Tests start with chosen
 * tiers saved and deploy. They then advance time with Frame or Run and read state from RunManager,
 * PlayerController and the drawn text.
 */
using UnityEngine;
using Xunit;

namespace Meltavik.Tests
{
    public class RunTests
    {
        [Fact]
        public void DeployShowsTheRunHud()
        {
            // With the tier saved as vf_tree_0_1, the hull starts at 112, and the ship stands on
            // the layout's spawn point.
            World.Start(("vf_tree_0_1", 1));
            World.Deploy();
            PlayerController p = PlayerController.I;
            Assert.Equal(112f, p.MaxHp);
            Assert.Equal(GameBootstrap.I.Grid.PlayerSpawn, p.transform.position);
            foreach (string s in new[] { "HULL INTEGRITY", "112 / 112", "4.0/s  ·  1 BOLT", "RUN TIME", "CHAOS", "SALVAGE CARRIED", "AUGMENT LV 1", "0 / 8 XP", "SPACE  READY", "DOCKING PAD", "WASD MOVE" })
            {
                Assert.True(World.Shows(s), s);
            }

            // on a larger screen the HUD is magnified, and the hull bar still rides over the ship
            Headless.SetScreen(2560, 1440);
            p.Overclock = true;
            p.Hp = 10f;
            Headless.Frame();
            // The label must sit near the screen point 1.75 units above the ship. GUI y runs down
            // from the top, so the camera's y is flipped with Screen.height - sp.y, and the
            // label's bottom must lie within 80 pixels above that point.
            Vector3 sp = GameBootstrap.I.Cam.WorldToScreenPoint(p.transform.position + Vector3.up * 1.75f);
            Rect oc = World.At("OVERCLOCK " + p.CurrentRate.ToString("0.0") + "/s");
            Assert.InRange(oc.center.x, sp.x - 10f, sp.x + 10f);
            Assert.InRange(oc.yMax, Screen.height - sp.y - 80f, Screen.height - sp.y);
        }

        [Fact]
        public void ShipMovesDashesAndReturnsToDeck()
        {
            World.Start();
            World.Deploy();
            PlayerController p = PlayerController.I;
            Vector3 start = p.transform.position;
            Headless.KeyDown(KeyCode.W);
            Headless.Run(0.5f);
            Headless.KeyUp(KeyCode.W);
            // Holding W for half a second must carry the ship more than a unit along +z.
            Assert.True(p.transform.position.z > start.z + 1f);
            World.Press(KeyCode.Space);
            Assert.True(p.DashCooldownRemaining > 0f);
            Assert.True(World.Shows("SPACE  CHARGING"));
            World.Press(KeyCode.R);
            Assert.Equal(GameBootstrap.I.Grid.PlayerSpawn, p.transform.position);
            Assert.True(World.Shows("RETURNED TO DECK"));
        }

        [Fact]
        public void RunThatExtractsBanksTheHaul()
        {
            World.Start(("vf_total", 100));
            RunManager rm = World.ToughRun();
            PlayerController p = PlayerController.I;
            LootOrb.Create(p.transform.position + Vector3.right * 2f, 30f, GameBootstrap.I.transform);
            Headless.Run(1f);
            Assert.True(rm.SalvageCarried >= 30f);
            ExtractionZone ex = GameBootstrap.I.Extraction;
            // One second has already run, so this brings the clock to FirstWindow - 0.5. The
            // window is not open yet but is flagged as soon, and one more second passes
            // FirstWindow.
            Headless.Run(ExtractionZone.FirstWindow - 1.5f);
            Assert.False(ex.WindowOpen);
            Assert.True(ex.WindowSoon);
            Headless.Run(1f);
            Assert.True(ex.WindowOpen);
            Assert.True(World.Shows("EXTRACTION WINDOW OPEN"));
            p.transform.position = ex.transform.position;
            Headless.KeyDown(KeyCode.E);
            // E held on the pad for the hold time plus 0.2 s of margin completes the extraction.
            Headless.Run(ExtractionZone.HoldSeconds + 0.2f);
            Assert.Equal(RunState.Extracted, rm.State);
            int banked = Economy.Credits(rm.FinalSalvage);
            Assert.True(banked >= 30);
            // Banking adds the credits to the 100 saved, records them as the best haul and counts
            // one run.
            Assert.Equal(100 + banked, Meta.Total);
            Assert.Equal(banked, Meta.Best);
            Assert.Equal(1, Meta.Runs);
            Assert.Equal(GameBootstrap.I.Grid.Name, RunTelemetry.LastRecord.Layout);
            Assert.True(GamePause.Held);
            Assert.True(World.Shows("EXTRACTED") && World.Shows("NEW BEST RUN"));
        }

        [Fact]
        public void RunThatDiesKeepsOnlyTheInsuredShare()
        {
            World.Start(("vf_tree_0_1", 1), ("vf_tree_0_2", 1), ("vf_tree_0_3", 1));
            RunManager rm = World.Deploy();
            // XpNext is raised so the 40 salvage cannot start a level-up and hold the run.
            rm.XpNext = 1e7f;
            rm.AddOrbValue(40f);
            PlayerController.I.Hurt(1e6f);
            Headless.Run(0.1f);
            Assert.Equal(RunState.Dead, rm.State);
            // Of the 40 carried only 10 are banked, a quarter, with three tiers of branch 0 saved.
            Assert.Equal(10, Meta.Total);
            Assert.Equal(40f, rm.FinalCarried);
            Assert.True(World.Shows("HULL BREACH") && World.Shows("SALVAGE SAVED"));

            // uninsured, the swarm keeps it all
            World.Start();
            rm = World.Deploy();
            rm.AddOrbValue(5f);
            PlayerController.I.Hurt(1e6f);
            // No frames run between the lethal hit and the check, so death takes effect inside
            // Hurt. With no tiers, the 5 carried bank nothing, yet the run is still counted.
            Assert.Equal(RunState.Dead, rm.State);
            Assert.Equal(0, Meta.Total);
            Assert.Equal(1, Meta.Runs);
        }

        [Fact]
        public void SecondWindSavesOneLethalHitARun()
        {
            World.Start(("vf_tree_0_1", 1), ("vf_tree_0_2", 1), ("vf_tree_0_3", 1), ("vf_tree_0_4", 1));
            RunManager rm = World.Deploy();
            PlayerController p = PlayerController.I;
            // The first lethal hit is absorbed and leaves hull above zero; after 1.1 s a second
            // one ends the run.
            p.Hurt(1e6f);
            Assert.Equal(RunState.Running, rm.State);
            Assert.True(p.Hp > 0f);
            Headless.Run(1.1f);
            p.Hurt(1e6f);
            Assert.Equal(RunState.Dead, rm.State);
        }

        [Fact]
        public void VolleyPiercesAndWakeBurnsInPlay()
        {
            World.Start(("vf_tree_1_1", 1), ("vf_tree_1_2", 1), ("vf_tree_1_3", 1), ("vf_tree_1_4", 1),
                ("vf_tree_2_1", 1), ("vf_tree_2_2", 1), ("vf_tree_2_3", 1), ("vf_tree_2_4", 1));
            RunManager rm = World.ToughRun();
            PlayerController p = PlayerController.I;
            Assert.True(p.Volley && p.HasWake);
            // Crits off keep each bolt's damage fixed, so hull values can be compared exactly.
            p.CritChance = 0f;
            Vector3 at = p.transform.position;

            // every fifth bolt passes the first brute and reaches the one behind it
            Enemy front = rm.Spawn(Enemy.Kind.Brute, at + Vector3.right * 4f);
            Enemy back = rm.Spawn(Enemy.Kind.Brute, at + Vector3.right * 7f);
            front.enabled = back.enabled = false;
            front.Hp = 1e6f;
            Vector3 sp = GameBootstrap.I.Cam.WorldToScreenPoint(at + Vector3.right * 10f);
            // The mouse is aimed at a point 10 units to the right; its y is flipped into GUI
            // coordinates.
            Headless.MouseMove(sp.x, Screen.height - sp.y);
            Headless.Run(0.9f);
            // At 0.9 s the rear brute is untouched, with the front one in the way; by 1.5 s a
            // piercing bolt has reached it.
            Assert.Equal(85f, back.Hp);
            Headless.Run(0.6f);
            Assert.True(back.Hp < 85f);

            // a dash through a brute leaves a trail that burns it
            p.FireRate = 0.01f;
            Headless.Run(3f);
            Enemy burnt = rm.Spawn(Enemy.Kind.Brute, at + Vector3.left * 3f);
            burnt.enabled = false;
            Headless.KeyDown(KeyCode.A);
            // Holding A while dashing sends the ship left across the brute 3 units away.
            World.Press(KeyCode.Space);
            Headless.KeyUp(KeyCode.A);
            Headless.Run(0.5f);
            Assert.True(burnt.Hp < 85f);
        }

        [Fact]
        public void LevelUpOfferTakenByKeyAfterTheGuard()
        {
            World.Start();
            RunManager rm = World.Deploy();
            rm.AddOrbValue(rm.XpNext);
            Headless.Frame();
            Assert.Equal(RunState.LevelUp, rm.State);
            Assert.True(GamePause.Held);
            Assert.True(World.Shows("SYSTEM UPGRADE"));
            Assert.Equal(3, rm.Offer.Count);
            string title = rm.Offer[1].Title;
            // The first press lands inside the guard and is ignored; after 0.4 s the same key
            // takes the second offer, index 1.
            World.Press(KeyCode.Alpha2);
            Assert.Equal(RunState.LevelUp, rm.State);
            Headless.Run(0.4f);
            World.Press(KeyCode.Alpha2);
            Assert.Equal(RunState.Running, rm.State);
            Assert.Equal(new[] { title }, rm.TakenTitles);
            Assert.Equal(2, rm.Level);
            Assert.Equal(1, rm.ChosenUpgrades);
            Assert.False(GamePause.Held);
            Assert.Equal(1f, Time.timeScale);
        }

        [Fact]
        public void LevelUpOfferTakenByClick()
        {
            World.Start();
            RunManager rm = World.Deploy();
            rm.AddOrbValue(rm.XpNext);
            // Half a second of frames gets past the guard before the click.
            Headless.Run(0.5f);
            string title = rm.Offer[0].Title;
            World.Click(title);
            Assert.Equal(RunState.Running, rm.State);
            Assert.Equal(title, rm.TakenTitles[0]);
            Assert.True(World.Shows("1 INSTALLED"));
        }

        [Fact]
        public void KillsDropSalvageThatComesToTheShip()
        {
            World.Start();
            RunManager rm = World.ToughRun();
            PlayerController p = PlayerController.I;
            Enemy e = rm.Spawn(Enemy.Kind.Brute, p.transform.position + Vector3.forward * 3f);
            // A hit of 1000 kills at once: the kill counts and the enemy leaves the list without
            // waiting for a frame.
            e.Hurt(1000f);
            Assert.Equal(1, rm.Kills);
            Assert.DoesNotContain(e, rm.Enemies);
            Headless.Run(1.5f);
            Assert.True(rm.SalvageCarried >= 6f);
            // Collected salvage also counts as XP, one for one.
            Assert.Equal(rm.SalvageCarried, rm.Xp);
        }

        [Fact]
        public void SpawnerBringsMoreKindsInClearOfTheShip()
        {
            World.Start();
            RunManager rm = World.ToughRun();
            var seen = new System.Collections.Generic.HashSet<Enemy>();
            var kinds = new System.Collections.Generic.HashSet<Enemy.Kind>();
            // Runs 2400 frames. For the first 480 only chasers may appear; chaos is then set to
            // 60, and by the end at least four kinds must have come, each first seen 5 or more
            // units from the ship.
            for (int f = 0; f < 60 * 40; f++)
            {
                Headless.Frame();
                foreach (Enemy e in rm.Enemies)
                {
                    if (seen.Add(e))
                    {
                        kinds.Add(e.kind);
                        Assert.True(ArenaGrid.Dist(e.transform.position, PlayerController.I.transform.position) >= 5f);
                    }
                }
                if (f == 60 * 8)
                {
                    Assert.Equal(new[] { Enemy.Kind.Chaser }, kinds);
                    rm.Chaos = 60f;
                }
            }
            Assert.True(kinds.Count >= 4);
        }

        [Fact]
        public void ChaosRisesToTheBreachAndTheWardenComes()
        {
            World.Start();
            RunManager rm = World.ToughRun();
            // Chaos just under Breach is pushed over within 0.2 s, and the peak reads exactly
            // Breach, so it does not climb past it.
            rm.Chaos = RunManager.Breach - 0.01f;
            Headless.Run(0.2f);
            Assert.True(rm.WardenSpawned);
            Assert.Contains(rm.Enemies, e => e.kind == Enemy.Kind.Warden);
            Assert.Equal(RunManager.Breach, rm.PeakChaos);
            Assert.True(World.Shows("BREACH: LIVE") && World.Shows("WARDEN HUNTING"));
        }

        [Fact]
        public void WindowOnlyCountsWhileOpenAndOnThePad()
        {
            World.Start();
            RunManager rm = World.ToughRun();
            ExtractionZone ex = GameBootstrap.I.Extraction;
            PlayerController.I.transform.position = ex.transform.position;
            Headless.KeyDown(KeyCode.E);
            Headless.Run(3f);
            // Holding E on the pad before any window counts nothing, and the pad shows offline.
            Assert.Equal(0f, ex.Progress);
            Assert.True(ex.PlayerInside && World.Shows("PAD  OFFLINE"));
            // Forcing the countdown to 0.05 opens a window almost at once, and a second of holding
            // fills more than 0.3 of the bar.
            ex.UntilNext = 0.05f;
            Headless.Run(1f);
            Assert.True(ex.Progress > 0.3f);
            Headless.KeyUp(KeyCode.E);
            Headless.Run(ExtractionZone.WindowLength);
            Assert.False(ex.WindowOpen);
            Assert.Equal(0f, ex.Progress);
            // After E is released and the window is waited out, it closes and progress resets. The
            // next countdown has restarted, within 2 s of Between, and the run goes on.
            Assert.InRange(ex.UntilNext, ExtractionZone.Between - 2f, ExtractionZone.Between);
            Assert.Equal(RunState.Running, rm.State);
        }
    }
}
