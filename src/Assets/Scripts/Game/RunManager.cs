/*
 * Runs one run as a small state machine: Hangar, then Running with pauses into LevelUp and back,
 * and finally Dead or Extracted. While Running, Update advances the clock and chaos, rebuilds the
 * flow field, sends the warden once at the breach, and spawns waves faster as chaos climbs. Orb
 * pickups feed salvage and XP together; enough XP opens a three-card offer, held under GamePause
 * until Choose applies one. End banks into Meta through Economy and shows the summary.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Meltavik
{
    // An augment offered at a level up.
    public class UpgradeOption
    {
        public string Title, Desc, Glyph;
        public Rarity Rarity;
        public Action<PlayerController> Apply;
    }

    // One run from deploy to its end: the clock, chaos and the spawner, salvage and XP, the
    // level-up offer, and the bookkeeping when the run is extracted or lost.
    [DefaultExecutionOrder(-500)]
    public class RunManager : MonoBehaviour
    {
        /// <summary>
        /// The chaos ceiling: Update clamps Chaos to it, reaching it sends the warden, and wave
        /// pacing, the swarm cap and Economy.BreachPercent all scale by Chaos / Breach.
        /// </summary>
        public const float Breach = 80f;
        const float ChaosPerSecond = Breach / 240f;   // the breach comes four minutes in

        public static RunManager I;
        // set by REDEPLOY: the next world starts its run without stopping in the hangar
        public static bool AutoDeploy;

        public RunState State = RunState.Hangar;
        public bool IsRunning { get { return State == RunState.Running; } }

        /// <summary>
        /// DeathRetain is the share of carried salvage banked on death; nothing in this class
        /// assigns it, so at its default of 0 a death banks nothing.
        /// </summary>
        public float RunTime, Chaos, PeakChaos, Xp, XpNext = 8f, Pulse, SalvageCarried, DeathRetain;
        public bool WardenSpawned, CanChoose;
        public int Level = 1, Kills, ChosenUpgrades, Runs, BestRunSalvage, TotalSalvage;
        /// <summary>
        /// End fills these for the summary; BestBeforeRun is read before Meta.Best can rise, so it
        /// still holds the old best.
        /// </summary>
        public float FinalTime, FinalSalvage, FinalCarried, BestBeforeRun;
        public int FinalLevel, FinalKills;
        public readonly List<UpgradeOption> Offer = new List<UpgradeOption>();
        public readonly List<string> TakenTitles = new List<string>();
        public readonly List<LootOrb> Orbs = new List<LootOrb>();
        public readonly List<Enemy> Enemies = new List<Enemy>();

        float _spawnIn, _flowIn, _offeredAt;

        /// <summary>
        /// Draws are uniform over these eight; rarity only matters for the relic, which LevelUp
        /// rejects unless a roll passes.
        /// </summary>
        static readonly UpgradeOption[] Pool =
        {
            new UpgradeOption { Title = "RAPID CYCLER", Desc = "+15% fire rate", Glyph = "RTE", Rarity = Rarity.Common, Apply = p => p.FireRate *= 1.15f },
            new UpgradeOption { Title = "HARDENED HULL", Desc = "+20 max hull, and 20 repaired", Glyph = "HUL", Rarity = Rarity.Common, Apply = p => { p.MaxHp += 20f; p.Hp = Mathf.Min(p.MaxHp, p.Hp + 20f); } },
            new UpgradeOption { Title = "SERVO BOOST", Desc = "+10% move speed", Glyph = "SPD", Rarity = Rarity.Common, Apply = p => p.MoveSpeed *= 1.10f },
            new UpgradeOption { Title = "TRACTOR COIL", Desc = "+25% pickup radius", Glyph = "MAG", Rarity = Rarity.Common, Apply = p => p.PickupRadius *= 1.25f },
            new UpgradeOption { Title = "HOLLOW POINTS", Desc = "+20% weapon damage", Glyph = "DMG", Rarity = Rarity.Rare, Apply = p => p.Damage *= 1.20f },
            new UpgradeOption { Title = "SPLIT BARREL", Desc = "+1 bolt per shot", Glyph = "BLT", Rarity = Rarity.Rare, Apply = p => p.Projectiles++ },
            new UpgradeOption { Title = "TARGETING LENS", Desc = "+8% crit chance", Glyph = "CRT", Rarity = Rarity.Rare, Apply = p => p.CritChance = Mathf.Min(0.85f, p.CritChance + 0.08f) },
            new UpgradeOption { Title = "OVERCLOCK", Desc = "+40% fire rate while the hull is under half", Glyph = "OVC", Rarity = Rarity.Relic, Apply = p => p.Overclock = true },
        };

        void Awake()
        {
            I = this;
            TotalSalvage = Meta.Total;
            BestRunSalvage = Meta.Best;
            Runs = Meta.Runs;
        }

        void Start()
        {
            // AutoDeploy is static, so it survives Restart's scene reload; this class never clears
            // it.
            if (AutoDeploy)
            {
                PlayerController.I.ResetForRun();
                BeginRun();
            }
        }

        public void BeginRun()
        {
            // Nothing here sets State back to Hangar, so a manager runs at most one run; repeat
            // calls while running or after an end do nothing.
            if (State != RunState.Hangar)
            {
                return;
            }
            State = RunState.Running;
            _spawnIn = 3f;
            Meta.ApplyTree(PlayerController.I, this);
            Trace.Log("RUN begin layout=" + GameBootstrap.I.Grid.Name + " hull=" + PlayerController.I.MaxHp + " retain=" + DeathRetain);
        }

        void Update()
        {
            // Unscaled time keeps Pulse and the choice guard counting whatever Time.timeScale is
            // during the offer.
            if (State == RunState.LevelUp)
            {
                // the guard keeps a click or key meant for the fight from taking a card
                Pulse += Time.unscaledDeltaTime;
                CanChoose = Time.unscaledTime - _offeredAt >= 0.35f;
                for (int k = 0; k < 3; k++)
                {
                    // Keys 1, 2 and 3 pick cards 0, 1 and 2; after one pick the state is Running,
                    // so Choose rejects any further key that frame.
                    if (Input.GetKeyDown(KeyCode.Alpha1 + k))
                    {
                        Choose(k, "KEY");
                    }
                }
                return;
            }
            if (State != RunState.Running)
            {
                return;
            }

            float dt = Time.deltaTime;
            Vector3 player = PlayerController.I.transform.position;
            ArenaGrid grid = GameBootstrap.I.Grid;
            RunTime += dt;
            // Chaos grows linearly: 20 after a minute, 80 at four minutes, then held there.
            Chaos = Mathf.Min(Breach, Chaos + ChaosPerSecond * dt);
            PeakChaos = Mathf.Max(PeakChaos, Chaos);

            _flowIn -= dt;
            if (_flowIn <= 0f)
            {
                _flowIn = 0.25f;
                grid.RebuildFlow(player);
                Orbs.RemoveAll(o => o == null);
            }

            if (Chaos >= Breach && !WardenSpawned)
            {
                WardenSpawned = true;
                Spawn(Enemy.Kind.Warden, grid.PickSpawn(player, 9, 40));
                Trace.Log("BREACH warden hunting t=" + RunTime.ToString("0"));
            }

            _spawnIn -= dt;
            if (_spawnIn <= 0f)
            {
                // Interval: 3.6 s at chaos 0, 2.2 s at 40, 0.8 s at the breach; it is reset before
                // SpawnWave, so a wave skipped at the cap still waits a full interval.
                _spawnIn = Mathf.Lerp(3.6f, 0.8f, Chaos / Breach);
                SpawnWave(grid, player);
            }

            // At most one level per frame; if leftover XP still covers the new threshold, the next
            // running frame levels again.
            if (Xp >= XpNext)
            {
                LevelUp();
            }
        }

        // more kinds join as chaos rises; chasers always come in packs
        void SpawnWave(ArenaGrid grid, Vector3 player)
        {
            // the swarm's ceiling rises with chaos: a fresh deck is never buried
            if (Enemies.Count >= 12 + Mathf.RoundToInt(58f * Chaos / Breach))
            {
                // Cap example: 12 enemies at chaos 0, 41 at 40, 70 at the breach; a wave at the
                // cap spawns nothing.
                return;
            }
            Vector3 at = grid.PickSpawn(player, 9, 40);
            // Kinds unlock in enum order: only index 0 below chaos 8, then one more at 8, 18, 30
            // and 45; the upper int bound of Random.Range is exclusive.
            int kinds = Chaos < 8f ? 1 : Chaos < 18f ? 2 : Chaos < 30f ? 3 : Chaos < 45f ? 4 : 5;
            Enemy.Kind kind = (Enemy.Kind)UnityEngine.Random.Range(0, kinds);
            // Chaser packs: 2 to 3 at chaos 0, 2 to 5 at 40, 2 to 7 at the breach; other kinds
            // come singly.
            int count = kind == Enemy.Kind.Chaser ? UnityEngine.Random.Range(2, 4 + Mathf.FloorToInt(Chaos / 20f)) : 1;
            for (int n = 0; n < count; n++)
            {
                Vector3 off = new Vector3(UnityEngine.Random.Range(-1.2f, 1.2f), 0f, UnityEngine.Random.Range(-1.2f, 1.2f));
                // Each member is jittered up to 1.2 units on x and z; an unwalkable spot falls
                // back to the centre, so members can stack on one point.
                Spawn(kind, grid.WalkableAt(at + off) ? at + off : at);
            }
        }

        public Enemy Spawn(Enemy.Kind kind, Vector3 at)
        {
            return Enemy.Create(kind, at, 1f, GameBootstrap.I.transform, true);
        }

        /// <summary>
        /// One orb's value counts twice: an orb of 2 adds 2 to carried salvage and 2 to XP; the
        /// level check waits for Update.
        /// </summary>
        public void AddOrbValue(float v)
        {
            SalvageCarried += v;
            Xp += v;
        }

        void LevelUp()
        {
            State = RunState.LevelUp;
            // Overflow carries over: Xp 10 against 8 leaves 2. Thresholds run 8, 12, 17, 25, 36.
            Xp -= XpNext;
            XpNext = Mathf.Round(XpNext * 1.45f);
            CanChoose = false;
            _offeredAt = Time.unscaledTime;
            Offer.Clear();
            PlayerController p = PlayerController.I;
            // Seven non-relic cards exist, so three distinct ones are always found; && binds
            // before ||, so a relic draw survives with chance 0.3, and never once Overclock is
            // owned.
            while (Offer.Count < 3)
            {
                // a relic throws most of its rolls back, and comes once a run; each card once per offer
                UpgradeOption o = Pool[UnityEngine.Random.Range(0, Pool.Length)];
                if (o.Rarity == Rarity.Relic && (p.Overclock || UnityEngine.Random.value > 0.3f) || Offer.Contains(o))
                {
                    continue;
                }
                Offer.Add(o);
            }
            GamePause.Hold();
            Trace.Log("LEVELUP lv=" + Level + " offer=" + Offer[0].Title + "|" + Offer[1].Title + "|" + Offer[2].Title);
        }

        public void Choose(int index, string source)
        {
            if (State != RunState.LevelUp || !CanChoose || index < 0 || index >= Offer.Count)
            {
                return;
            }
            UpgradeOption o = Offer[index];
            o.Apply(PlayerController.I);
            TakenTitles.Add(o.Title);
            ChosenUpgrades++;
            Level++;
            Offer.Clear();
            State = RunState.Running;
            GamePause.Release();
            Trace.Log("UPGRADE " + o.Title + " via " + source + " lv=" + Level);
        }

        public void Extract() { End(RunState.Extracted); }

        public void Die() { End(RunState.Dead); }

        // Both ends bank the same way: an extraction all it carried, a death only the insured share.
        void End(RunState how)
        {
            // Calls after an end, or while an offer is open, are ignored.
            if (!IsRunning)
            {
                return;
            }
            State = how;
            FinalTime = RunTime;
            FinalKills = Kills;
            FinalLevel = Level;
            FinalCarried = SalvageCarried;
            // Example: 120 carried banks 120 on extraction, and 30 on death with DeathRetain 0.25.
            FinalSalvage = how == RunState.Extracted ? SalvageCarried : SalvageCarried * DeathRetain;
            BestBeforeRun = Meta.Best;
            // Credits floors and clamps to 0..MaxBank, Add saturates instead of wrapping, and Best
            // compares whole banked credits.
            int banked = Economy.Credits(FinalSalvage);
            Meta.Total = Economy.Add(Meta.Total, banked);
            Meta.Best = Mathf.Max(Meta.Best, banked);
            Meta.Runs = Meta.Runs + 1;
            TotalSalvage = Meta.Total;
            BestRunSalvage = Meta.Best;
            Runs = Meta.Runs;
            RunTelemetry.LastRecord = new RunRecord { Id = Guid.NewGuid().ToString("N"), Layout = GameBootstrap.I.Grid.Name };
            GamePause.Hold();
            RunSummary.I.Show();
            Trace.Log("RUN " + how + " t=" + FinalTime.ToString("0") + " kills=" + Kills + " banked=" + banked + " bank=" + TotalSalvage);
        }

        // A fresh world: the scene reloads and the bootstrap builds it again.
        public void Restart()
        {
            GamePause.ResetForNewScene();
            GameHUD.QaStartView = AutoDeploy ? null : "Forge";
            SceneManager.LoadScene(0);
        }
    }
}
