using UnityEngine;

namespace Meltavik
{
    // The six contacts of the codex, one behaviour: each kind's numbers and its one trick.
    public class Enemy : MonoBehaviour
    {
        /// <summary>
        /// The order of Kind is the row order of Stats, Tint and Shape, which are indexed by
        /// (int)kind. A new kind needs an entry in all three.
        /// </summary>
        public enum Kind { Chaser, Brute, Spitter, Bomber, Flayer, Warden }

        // per kind: hull, speed, damage a hit, body size, salvage dropped
        static readonly float[,] Stats =
        {
            { 16f, 5f, 3f, 0.8f, 1f },
            { 85f, 2.4f, 15f, 1.6f, 6f },
            { 30f, 3.6f, 8f, 1.0f, 3f },
            { 24f, 4.6f, 28f, 0.9f, 2f },
            { 40f, 3.8f, 12f, 1.0f, 4f },
            { 900f, 2.2f, 30f, 2.6f, 80f },
        };
        static readonly Color[] Tint =
        {
            new Color(1f, 0.3f, 0.38f), new Color(1f, 0.6f, 0.26f), new Color(0.45f, 1f, 0.5f),
            new Color(1f, 0.46f, 0.2f), new Color(0.74f, 0.46f, 1f), new Color(0.66f, 0.52f, 1f)
        };
        static readonly PrimitiveType[] Shape =
        {
            PrimitiveType.Cube, PrimitiveType.Cube, PrimitiveType.Sphere, PrimitiveType.Sphere, PrimitiveType.Cylinder, PrimitiveType.Cube
        };
        // one body material a kind, made on first use and shared by all its foes
        static readonly Material[] Mats = new Material[Tint.Length];

        public Kind kind;
        public float Hp, Radius;
        float _speed, _damage, _salvage;
        /// <summary>
        /// A negative _fuse or _windup means "not armed". _trickIn starts at 3, so no kind plays
        /// its first trick before 3 s.
        /// </summary>
        float _hitIn, _trickIn = 3f, _fuse = -1f, _windup = -1f, _ringIn = 5f, _summonIn = 8f;
        bool _gone;

        public static Enemy Create(Kind kind, Vector3 pos, float scale, Transform parent, bool register)
        {
            int k = (int)kind;
            // Scale grows the body and the hull only. Speed, damage and salvage stay at the kind's
            // base values.
            float size = Stats[k, 3] * scale;
            GameObject root = new GameObject(kind.ToString());
            root.transform.SetParent(parent, false);
            root.transform.position = pos;
            if (Mats[k] == null)
            {
                Mats[k] = GameBootstrap.MakeMat(Tint[k], 0.6f, 0.3f, 0.5f);
            }
            GameBootstrap.Block("Body", Shape[k], root.transform, pos + Vector3.up * size * 0.5f, Vector3.one * size, Mats[k]);
            GlowSprite.Attach(root.transform, Vector3.up * size * 0.5f, Tint[k], size * 1.8f, 0.5f);
            Enemy e = root.AddComponent<Enemy>();
            e.kind = kind;
            e.Hp = Stats[k, 0] * scale;
            e._speed = Stats[k, 1];
            e._damage = Stats[k, 2];
            e._salvage = Stats[k, 4];
            e.Radius = size * 0.5f;
            if (register && RunManager.I != null)
            {
                RunManager.I.Enemies.Add(e);
            }
            return e;
        }

        void Update()
        {
            RunManager rm = RunManager.I;
            PlayerController p = PlayerController.I;
            if (rm == null || !rm.IsRunning || p == null)
            {
                return;
            }
            float dt = Time.deltaTime;
            ArenaGrid grid = GameBootstrap.I.Grid;
            Vector3 pos = transform.position, target = p.transform.position;
            float dist = ArenaGrid.Dist(pos, target);
            // In plain sight it heads straight for the player; otherwise it follows the grid's
            // flow direction around the pillars.
            Vector3 toward = grid.LineOfSight(pos, target) ? ArenaGrid.Flat(target - pos) : grid.FlowDir(pos);
            float speed = _speed;
            _hitIn -= dt;
            _trickIn -= dt;

            switch (kind)
            {
                case Kind.Spitter:
                    // holds 11-16 m and lobs slow bolts that the pillars stop
                    speed = dist > 16f ? _speed : dist < 11f ? -_speed : 0f;
                    // The timer keeps running while out of range, so a spitter fires the moment it
                    // comes within 18 m.
                    if (_trickIn <= 0f && dist < 18f)
                    {
                        _trickIn = 2.2f;
                        Bolt.Fire(pos, ArenaGrid.Flat(target - pos), 7f, _damage, true, false);
                    }
                    break;
                case Kind.Bomber:
                    // Once lit at 2.6 m the fuse never resets, so stepping away does not stop the
                    // blast 0.8 s later.
                    if (_fuse < 0f && dist < 2.6f)
                    {
                        _fuse = 0.8f;
                    }
                    if (_fuse >= 0f)
                    {
                        speed = 0f;
                        _fuse -= dt;
                        if (_fuse <= 0f)
                        {
                            Detonate();
                            return;
                        }
                    }
                    break;
                case Kind.Flayer:
                    // telegraphed for 0.55 s, then it blinks behind you
                    if (_trickIn <= 0.55f)
                    {
                        speed = 0f;
                    }
                    if (_trickIn <= 0f)
                    {
                        _trickIn = 3f;
                        // Only pos jumps here. Speed is already zero at this point, so grid.Move
                        // leaves the flayer on the new spot.
                        Vector3 behind = target - p.transform.forward * 3f;
                        pos = grid.WalkableAt(behind) ? behind : grid.NearestWalkable(behind);
                    }
                    break;
                case Kind.Warden:
                    Warden(rm, grid, pos, target, dist, dt);
                    break;
            }

            transform.position = grid.Move(pos, toward * speed * dt, Radius);
            // Bombers deal damage only through Detonate. Contact reaches the two radii plus 0.3,
            // at most once a second.
            if (kind != Kind.Bomber && _hitIn <= 0f && dist < Radius + PlayerController.Radius + 0.3f)
            {
                _hitIn = 1f;
                p.Hurt(_damage);
            }
        }

        // the slam winds up beside you, the ring fans out, and the summons land clear of it
        void Warden(RunManager rm, ArenaGrid grid, Vector3 pos, Vector3 target, float dist, float dt)
        {
            // Update also counts _trickIn down, so the first slam cannot come before 3 s.
            if (_windup < 0f && dist < 5f && _trickIn <= 0f)
            {
                _windup = 0.6f;
            }
            if (_windup >= 0f)
            {
                _windup -= dt;
                if (_windup < 0f)
                {
                    _trickIn = 3.5f;
                    // Distance is taken again from the player's current position, so leaving the 5
                    // m range during the 0.6 s windup avoids the hit.
                    if (ArenaGrid.Dist(pos, PlayerController.I.transform.position) < 5f)
                    {
                        PlayerController.I.Hurt(_damage);
                    }
                }
            }
            _ringIn -= dt;
            if (_ringIn <= 0f)
            {
                _ringIn = 5f;
                for (int i = 0; i < 12; i++)
                {
                    // Twelve bolts 30° apart cover the full circle. Their damage is fixed at 12,
                    // not the warden's own.
                    Bolt.Fire(pos, Quaternion.Euler(0f, i * 30f, 0f) * Vector3.forward, 8f, 12f, true, false);
                }
            }
            _summonIn -= dt;
            if (_summonIn <= 0f)
            {
                _summonIn = 8f;
                for (int i = 0; i < 3; i++)
                {
                    // Three slots 120° apart at 3.5 m. A slot that is not walkable falls back to
                    // the warden's own position.
                    Vector3 slot = pos + Quaternion.Euler(0f, i * 120f, 0f) * Vector3.forward * 3.5f;
                    rm.Spawn(Kind.Chaser, grid.SafePoint(grid.WalkableAt(slot) ? slot : pos, pos, 7f));
                }
            }
        }

        public void Hurt(float damage)
        {
            // Destroy is deferred to the end of the frame, so without this flag a second hit in
            // that frame would count the kill and drop loot again.
            if (_gone)
            {
                return;
            }
            Hp -= damage;
            if (Hp > 0f)
            {
                return;
            }
            RunManager.I.Kills++;
            // Salvage grows with chaos: at Chaos equal to Breach the drop doubles, and at half of
            // it the drop is 1.5 times.
            LootOrb.Create(transform.position, _salvage * (1f + RunManager.I.Chaos / RunManager.Breach), GameBootstrap.I.transform);
            Remove();
        }

        // the blast hurts you and sets off every bomber it reaches
        void Detonate()
        {
            // Removing first marks this bomber gone, so the chain below cannot set it off again.
            // Its transform is still readable until the frame ends.
            Remove();
            Vector3 pos = transform.position;
            if (ArenaGrid.Dist(pos, PlayerController.I.transform.position) < 3.2f)
            {
                PlayerController.I.Hurt(_damage);
            }
            // A snapshot, because chained detonations remove bombers from the list while this loop
            // runs.
            foreach (Enemy e in RunManager.I.Enemies.ToArray())
            {
                if (e.kind == Kind.Bomber && !e._gone && ArenaGrid.Dist(pos, e.transform.position) < 3.2f)
                {
                    // Chained bombers blow at once with no fuse, and each one within 3.2 m of the
                    // player hurts again.
                    e.Detonate();
                }
            }
        }

        void Remove()
        {
            _gone = true;
            RunManager.I.Enemies.Remove(this);
            Destroy(gameObject);
        }
    }
}
