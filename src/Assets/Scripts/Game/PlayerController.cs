using System.Collections.Generic;
using UnityEngine;

namespace Meltavik
{
    // The ship: WASD moves it, the mouse aims, the guns fire by themselves, SPACE dashes,
    // R puts it back on the deck. Its stats start plain and the forge and augments raise them.
    public class PlayerController : MonoBehaviour
    {
        public const float Radius = 0.5f;
        const float DashDistance = 5.5f;
        const float WakeDps = 60f;

        public static PlayerController I;

        public float Hp, MaxHp, Damage, FireRate, CritChance, MoveSpeed, PickupRadius, DashCooldown, DashCooldownRemaining, RecoverNotice;
        public int Projectiles;
        public bool Volley, HasWake, SecondWind, Overclock;

        // the overclock augment's extra rate, live while the hull is under half
        public bool Overclocked { get { return Overclock && Hp < MaxHp * 0.5f; } }
        /// <summary>
        /// For example, the base 4 shots a second becomes 5.6 under half hull with Overclock.
        /// </summary>
        public float CurrentRate { get { return FireRate * (Overclocked ? 1.4f : 1f); } }

        Vector3 _aim = Vector3.forward;
        float _fireIn, _invulnerable;
        int _shots;
        bool _secondWindUsed;
        readonly List<Vector3> _wake = new List<Vector3>();
        readonly List<float> _wakeLeft = new List<float>();

        void Awake()
        {
            I = this;
            ResetForRun();
        }

        public void ResetForRun()
        {
            MaxHp = 100f;
            Hp = MaxHp;
            Damage = 10f;
            FireRate = 4f;
            CritChance = 0.05f;
            MoveSpeed = 7f;
            PickupRadius = 4f;
            DashCooldown = 1.2f;
            DashCooldownRemaining = 0f;
            RecoverNotice = 0f;
            Projectiles = 1;
            Volley = HasWake = SecondWind = Overclock = false;
            _secondWindUsed = false;
            _shots = 0;
            if (GameBootstrap.I != null)
            {
                transform.position = GameBootstrap.I.Grid.PlayerSpawn;
            }
        }

        void Update()
        {
            RunManager rm = RunManager.I;
            if (rm == null || !rm.IsRunning)
            {
                return;
            }
            float dt = Time.deltaTime;
            ArenaGrid grid = GameBootstrap.I.Grid;
            RecoverNotice = Mathf.Max(0f, RecoverNotice - dt);
            DashCooldownRemaining = Mathf.Max(0f, DashCooldownRemaining - dt);
            _invulnerable -= dt;

            Vector3 move = new Vector3(Axis(KeyCode.D, KeyCode.A), 0f, Axis(KeyCode.W, KeyCode.S));
            // Only inputs longer than 1 are cut to length 1. W and D together give (1, 0, 1), so
            // diagonal speed stays 7 m/s rather than about 9.9.
            if (move.sqrMagnitude > 1f)
            {
                move.Normalize();
            }
            transform.position = grid.Move(transform.position, move * MoveSpeed * dt, Radius);

            if (Input.GetKeyDown(KeyCode.Space) && DashCooldownRemaining <= 0f)
            {
                // With no keys held, the dash follows the aim.
                Dash(grid, move.sqrMagnitude > 0.01f ? move.normalized : _aim);
            }
            if (Input.GetKeyDown(KeyCode.R))
            {
                transform.position = grid.PlayerSpawn;
                RecoverNotice = 2.5f;
                Trace.Log("RECOVER returned to deck");
            }

            Aim();
            _fireIn -= dt;
            if (_fireIn <= 0f)
            {
                // Adding the interval, rather than resetting to it, keeps the cadence exact over
                // time. After a long frame _fireIn can stay negative, so the ship fires once per
                // frame until the timer is back above zero.
                _fireIn += 1f / CurrentRate;
                Fire();
            }
            Wake(dt);
        }

        static float Axis(KeyCode plus, KeyCode minus)
        {
            return (Input.GetKey(plus) ? 1f : 0f) - (Input.GetKey(minus) ? 1f : 0f);
        }

        // where the mouse meets the deck
        void Aim()
        {
            Camera cam = GameBootstrap.I.Cam;
            Ray ray = cam.ScreenPointToRay(Input.mousePosition);
            float d;
            if (new Plane(Vector3.up, Vector3.zero).Raycast(ray, out d))
            {
                Vector3 to = ray.GetPoint(d) - transform.position;
                to.y = 0f;
                // A point within 0.1 m of the ship gives no reliable direction, so the last aim is
                // kept.
                if (to.sqrMagnitude > 0.01f)
                {
                    _aim = to.normalized;
                    transform.rotation = Quaternion.LookRotation(_aim);
                }
            }
        }

        // the bolts fan out around the aim; every fifth shot of a Volley pierces and seeks
        void Fire()
        {
            _shots++;
            // _shots counts calls, not bolts, so every bolt of each fifth fan is a volley bolt.
            bool volley = Volley && _shots % 5 == 0;
            int n = Mathf.Clamp(Projectiles, 1, 9);
            for (int i = 0; i < n; i++)
            {
                // Bolts sit 8° apart, centred on the aim. Three bolts fly at -8°, 0° and 8°, and
                // two at -4° and 4°.
                float angle = (i - (n - 1) * 0.5f) * 8f;
                // Crits are rolled separately for each bolt and double its damage.
                bool crit = Random.value < CritChance;
                Bolt.Fire(transform.position, Quaternion.Euler(0f, angle, 0f) * _aim, 26f, Damage * (crit ? 2f : 1f), false, volley);
            }
        }

        void Dash(ArenaGrid grid, Vector3 dir)
        {
            DashCooldownRemaining = DashCooldown;
            _invulnerable = 0.25f;
            // The dash is ten 0.55 m moves through the grid, so a pillar or the deck edge stops it
            // part way. Each step can leave a wake point.
            for (int s = 0; s < 10; s++)
            {
                transform.position = grid.Move(transform.position, dir * (DashDistance / 10f), Radius);
                if (HasWake)
                {
                    _wake.Add(transform.position);
                    _wakeLeft.Add(2f);
                }
            }
        }

        // Wake: the dash leaves a burning trail for two seconds
        void Wake(float dt)
        {
            // Walks backwards so RemoveAt does not skip the next point.
            for (int w = _wake.Count - 1; w >= 0; w--)
            {
                _wakeLeft[w] -= dt;
                if (_wakeLeft[w] <= 0f)
                {
                    _wake.RemoveAt(w);
                    _wakeLeft.RemoveAt(w);
                    continue;
                }
                foreach (Enemy e in RunManager.I.Enemies.ToArray())
                {
                    // Each live point hurts on its own, so a contact touching three points takes
                    // 180 a second.
                    if (ArenaGrid.Dist(e.transform.position, _wake[w]) < e.Radius + 0.8f)
                    {
                        e.Hurt(WakeDps * dt);
                    }
                }
            }
        }

        public void Hurt(float damage)
        {
            RunManager rm = RunManager.I;
            // Hits are ignored while invulnerable, which lasts 0.25 s after a dash and 1 s after a
            // second wind.
            if (_invulnerable > 0f || rm == null || !rm.IsRunning)
            {
                return;
            }
            Hp -= damage;
            if (Hp > 0f)
            {
                return;
            }
            if (SecondWind && !_secondWindUsed)
            {
                // once a run, a lethal hit leaves a quarter of the hull instead
                _secondWindUsed = true;
                Hp = MaxHp * 0.25f;
                _invulnerable = 1f;
                Trace.Log("SECOND WIND");
                return;
            }
            Hp = 0f;
            rm.Die();
        }
    }
}
