/*
 * Builds a glow quad under a parent and makes it pulse in size. Attach creates and configures the
 * quad, then records its starting size and a random phase. LateUpdate copies the camera's rotation
 * onto the quad each frame and, unless pulsing is off, rescales it around that recorded size using
 * unscaled time.
 */
using UnityEngine;

namespace Meltavik
{
    // A soft glow that always faces the camera, driving the emissive glow material.
    public class GlowSprite : MonoBehaviour
    {
        Vector3 _size;
        float _phase;
        /// <summary>
        /// Shared by every glow. It is looked up from GameBootstrap.I.Cam, or from Camera.main when
        /// there is no bootstrap, and is looked up again only while it is null.
        /// </summary>
        static Camera _cam;

        public static GlowSprite Attach(Transform parent, Vector3 localPos, Color color, float size, float intensity)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Quad);
            go.name = "Glow";
            GameBootstrap.KillCollider(go);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            go.transform.localRotation = Quaternion.identity;
            go.transform.localScale = Vector3.one * size;
            var mr = go.GetComponent<MeshRenderer>();
            mr.sharedMaterial = GameBootstrap.I.GlowMaterial(color, intensity);
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            var g = go.AddComponent<GlowSprite>();
            g.baseSize = size;
            g.intensity = intensity;
            g._size = Vector3.one * size;
            g._phase = Random.value * 6.283f;
            return g;
        }

        public float baseSize = 1f, pulseAmount = 0.12f, pulseSpeed = 3.2f, intensity = 1f;

        void LateUpdate()
        {
            if (_cam == null) _cam = GameBootstrap.I != null ? GameBootstrap.I.Cam : Camera.main;
            if (_cam != null) transform.rotation = _cam.transform.rotation;
            if (pulseAmount > 0.0001f)
            {
                // Scale swings between 1 - pulseAmount and 1 + pulseAmount times the starting
                // size, so with 0.12 a size-1.5 glow ranges from 1.32 to 1.68. Unscaled time keeps
                // it pulsing while the time scale is zero.
                float p = 1f + Mathf.Sin(Time.unscaledTime * pulseSpeed + _phase) * pulseAmount;
                transform.localScale = _size * p;
            }
        }
    }
}
