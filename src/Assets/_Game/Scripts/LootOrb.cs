/*
 * Spawns a spinning, bobbing salvage shard with a glow. Each frame it pulls the shard toward the
 * player once they are within pickup range, then banks its value and destroys it on contact.
 * Create registers each orb in RunManager.I.Orbs when a run manager exists, and Update credits
 * RunManager.I.AddOrbValue. Movement uses scaled delta time, so orbs freeze when the time scale is
 * zero.
 */
using UnityEngine;

namespace Meltavik
{
    // A salvage gem - bobs, magnets to you when near, grants its shards on contact.
    public class LootOrb : MonoBehaviour
    {
        public float value = 1f;
        float _bob, _phase, _guard;
        Transform _body;

        public static LootOrb Create(Vector3 pos, float value, Transform parent)
        {
            var root = new GameObject("Salvage");
            root.transform.SetParent(parent, true);
            root.transform.position = new Vector3(pos.x, 0.65f, pos.z);
            var body = GameObject.CreatePrimitive(PrimitiveType.Cube);
            body.name = "Shard";
            GameBootstrap.KillCollider(body);
            body.transform.SetParent(root.transform, false);
            body.transform.localScale = new Vector3(0.24f, 0.34f, 0.24f);
            body.transform.localRotation = Quaternion.Euler(35f, 45f, 12f);
            var mr = body.GetComponent<MeshRenderer>();
            mr.sharedMaterial = GameBootstrap.I.MatLoot;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            var g = GlowSprite.Attach(root.transform, Vector3.zero, new Color(1f, 0.8f, 0.34f), 1.5f, 0.75f);
            g.pulseAmount = 0.16f; g.pulseSpeed = 4.5f;
            var lo = root.AddComponent<LootOrb>();
            lo.value = value;
            lo._phase = Random.value * 6.283f;
            // Grace period in seconds before the orb can be pulled or collected, counted down in
            // Update.
            lo._guard = 0.22f;
            lo._body = body.transform;
            if (RunManager.I != null) RunManager.I.Orbs.Add(lo);
            return lo;
        }

        void Update()
        {
            float dt = Time.deltaTime;
            _bob += dt * 5f;
            _guard -= dt;
            var p = PlayerController.I;
            float targetY = 0.65f + Mathf.Sin(_bob + _phase) * 0.12f;
            if (_body != null) _body.Rotate(0f, 190f * dt, 0f, Space.Self);
            if (p != null)
            {
                Vector3 off = p.transform.position - transform.position;
                off.y = 0f;
                float d = off.magnitude;
                // The d > 0.001 check keeps off / d from dividing by zero when the orb sits
                // exactly on the player.
                if (d < p.PickupRadius && _guard <= 0f && d > 0.001f)
                {
                    // Closer orbs fly faster: with a pickup radius of 4 and a distance of 2, the
                    // speed is 14 + 2 * 5 = 24 units per second.
                    float speed = 14f + (p.PickupRadius - d) * 5f;
                    transform.position += (off / d) * speed * dt;
                    targetY = Mathf.Lerp(transform.position.y, 0.95f, 0.25f);
                }
                if (d < 0.85f && _guard <= 0f)
                {
                    if (RunManager.I != null) RunManager.I.AddOrbValue(value);
                    SoundManager.PlayPickup();
                    Destroy(gameObject);
                    return;
                }
            }
            // Height is rewritten every frame. That applies either the bob of 0.65 ± 0.12, or
            // while magnetised a lift that eases a quarter of the way toward 0.95 each frame (0.65
            // to 0.725 on the first frame).
            transform.position = new Vector3(transform.position.x, targetY, transform.position.z);
        }
    }
}
