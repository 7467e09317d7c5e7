/*
 * Moves one shot each frame in a straight step, ends it on a pillar or when its life runs out, and
 * tests hits by flat distance rather than by physics. Player bolts hurt contacts from the run's
 * list and hostile ones hurt the player. A volley bolt bends toward contacts it has not hit yet
 * and passes through them.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Meltavik
{
    // A shot, the player's or a contact's. Pillars stop it; the void does not.
    public class Bolt : MonoBehaviour
    {
        Vector3 _velocity;
        float _damage, _life = 2.5f;
        bool _hostile, _volley;
        /// <summary>
        /// Contacts this volley bolt has already hurt, so a piercing bolt hurts each one at most
        /// once and Seek skips them.
        /// </summary>
        readonly HashSet<Enemy> _hit = new HashSet<Enemy>();

        public static void Fire(Vector3 from, Vector3 dir, float speed, float damage, bool hostile, bool volley)
        {
            GameBootstrap gb = GameBootstrap.I;
            GameObject go = GameBootstrap.Block("Bolt", PrimitiveType.Sphere, gb.transform, new Vector3(from.x, 0.6f, from.z), Vector3.one * (volley ? 0.45f : 0.3f), gb.BoltMaterial(hostile));
            Bolt b = go.AddComponent<Bolt>();
            b._velocity = dir * speed;
            b._damage = damage;
            b._hostile = hostile;
            b._volley = volley;
            if (hostile)
            {
                b._life = 4f;
            }
        }

        void Update()
        {
            RunManager rm = RunManager.I;
            // While the run is stopped the bolt freezes, and neither its life nor its position
            // changes.
            if (rm == null || !rm.IsRunning)
            {
                return;
            }
            float dt = Time.deltaTime;
            _life -= dt;
            if (_life <= 0f)
            {
                Destroy(gameObject);
                return;
            }
            if (_volley)
            {
                Seek(rm, dt);
            }
            Vector3 a = transform.position, b = a + _velocity * dt;
            // The whole frame's step is tested against pillars before the bolt moves, so a fast
            // shot can't skip past one. A player bolt at 26 m/s covers about 0.43 m per frame at
            // 60 fps.
            if (GameBootstrap.I.Grid.SegmentHitsPillar(a, b))
            {
                Destroy(gameObject);
                return;
            }
            transform.position = b;

            if (_hostile)
            {
                PlayerController p = PlayerController.I;
                // Counts as a hit within 0.7 m of the player on the deck (ship radius 0.5 plus
                // 0.2), with height ignored.
                if (p != null && ArenaGrid.Dist(b, p.transform.position) < PlayerController.Radius + 0.2f)
                {
                    p.Hurt(_damage);
                    Destroy(gameObject);
                }
                return;
            }
            // Iterates a snapshot array, so the loop doesn't depend on the list staying unchanged
            // while Hurt runs.
            foreach (Enemy e in rm.Enemies.ToArray())
            {
                if (_hit.Contains(e) || ArenaGrid.Dist(b, e.transform.position) > e.Radius + 0.25f)
                {
                    continue;
                }
                e.Hurt(_damage);
                if (!_volley)
                {
                    Destroy(gameObject);
                    return;
                }
                _hit.Add(e);
            }
        }

        // a volley bolt bends toward the nearest contact it has not hit yet
        void Seek(RunManager rm, float dt)
        {
            Enemy best = null;
            float bestD = 14f;
            foreach (Enemy e in rm.Enemies)
            {
                float d = ArenaGrid.Dist(transform.position, e.transform.position);
                if (d < bestD && !_hit.Contains(e))
                {
                    best = e;
                    bestD = d;
                }
            }
            if (best != null)
            {
                Vector3 want = best.transform.position - transform.position;
                want.y = 0f;
                // Turns toward the target at the same speed, blending by Clamp01(6 dt) per frame
                // (about 0.1 at 60 fps), so the turn is gradual.
                _velocity = Vector3.Lerp(_velocity, want.normalized * _velocity.magnitude, Mathf.Clamp01(6f * dt));
            }
        }
    }
}
