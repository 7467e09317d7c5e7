using System.Collections.Generic;
using UnityEngine;

namespace Meltavik
{
    // Bestiary portraits, rendered out of band.
    //
    // Each foe is built on a lit stage far below the arena, framed from its
    // rendered Body rather than its collider, snapshotted by an orthographic
    // camera and destroyed again.
    public class CodexPortraits : MonoBehaviour
    {
        /// <summary>
        /// Portrait textures are Size × Size pixels.
        /// </summary>
        public const int Size = 256;
        public static readonly Enemy.Kind[] Kinds = { Enemy.Kind.Chaser, Enemy.Kind.Brute, Enemy.Kind.Spitter, Enemy.Kind.Bomber, Enemy.Kind.Flayer, Enemy.Kind.Warden };

        // Far below the arena so the live ground can never intersect the frustum.
        static readonly Vector3 Stage = new Vector3(0f, -800f, 0f);

        /// <summary>
        /// Lazily created singleton that lives across scene loads.
        /// </summary>
        static CodexPortraits _i;
        readonly Dictionary<Enemy.Kind, Texture2D> _tex = new Dictionary<Enemy.Kind, Texture2D>();
        Camera _cam;
        GameObject _rig;
        GameObject _disc;

        // Debug-only: when true, dump each portrait to persistentDataPath and drop
        // two debug markers into the shot. Off by default.
        public static bool DebugMarkers = false;

        public static CodexPortraits I
        {
            get
            {
                if (_i != null) return _i;
                var go = new GameObject("CodexPortraits");
                DontDestroyOnLoad(go);
                _i = go.AddComponent<CodexPortraits>();
                return _i;
            }
        }

        // True once every kind has a baked portrait (a null entry is a failure and
        // still counts as finished, so the flag is about "done", not "succeeded").
        public static bool Ready
        {
            get { var i = I; return i != null && i._tex.Count >= Kinds.Length; }
        }

        public Texture Tex(Enemy.Kind kind)
        {
            Texture2D t;
            return _tex.TryGetValue(kind, out t) ? t : null;
        }

        void Start() { RenderEverything(); }

        /// <summary>
        /// Captures are retried each frame until every kind has an entry. A failure stores null,
        /// which also fills the slot, so that kind is not retried.
        /// </summary>
        void Update()
        {
            if (_tex.Count >= Kinds.Length) return;
            RenderEverything();
        }

        void RenderEverything()
        {
            if (_cam == null) Build();
            for (int k = 0; k < Kinds.Length; k++)
                if (!_tex.ContainsKey(Kinds[k])) Capture(Kinds[k]);
            // Disabling the component stops Update once every kind has an entry.
            if (_tex.Count >= Kinds.Length) enabled = false;
        }

        void Build()
        {
            _rig = new GameObject("CodexRig");
            _rig.transform.SetParent(transform, false);

            _cam = _rig.AddComponent<Camera>();
            // A disabled camera draws only when Render is called explicitly.
            _cam.enabled = false; // rendered on demand
            _cam.orthographic = true;
            _cam.clearFlags = CameraClearFlags.SolidColor;
            _cam.backgroundColor = new Color(0.040f, 0.055f, 0.075f, 1f);
            _cam.nearClipPlane = 0.3f;
            // The far plane must reach the subject, which sits 24 m in front of the camera.
            _cam.farClipPlane = 60f;
            _cam.allowHDR = false;
            _cam.allowMSAA = true;

            var key = new GameObject("Codex Key");
            key.transform.SetParent(_rig.transform, false);
            var kl = key.AddComponent<Light>();
            kl.type = LightType.Directional;
            kl.intensity = 1.3f;
            kl.color = new Color(0.88f, 0.94f, 1f);
            key.transform.rotation = Quaternion.Euler(34f, -38f, 0f);

            var rim = new GameObject("Codex Rim");
            rim.transform.SetParent(_rig.transform, false);
            var rl = rim.AddComponent<Light>();
            rl.type = LightType.Directional;
            rl.intensity = 0.85f;
            rl.color = new Color(0.35f, 0.72f, 1f);
            rim.transform.rotation = Quaternion.Euler(8f, 148f, 0f);

            // A floor disc the foe stands on: gives the backdrop somewhere to go
            // and silhouettes it, without being the backdrop itself.
            _disc = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            GameBootstrap.KillCollider(_disc);
            _disc.name = "Codex Stage";
            _disc.transform.SetParent(_rig.transform, false);
            _disc.transform.position = Stage + Vector3.up * -0.03f;
            _disc.transform.localScale = new Vector3(2.4f, 0.01f, 2.4f);
            var dr = _disc.GetComponent<MeshRenderer>();
            dr.sharedMaterial = GameBootstrap.MakeMat(new Color(0.090f, 0.130f, 0.170f), 0.05f, 0.1f, 0.3f);
            dr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        // Render one foe to a RenderTexture and copy it into a Texture2D.
        void Capture(Enemy.Kind kind)
        {
            Enemy live = null;
            // Create may throw. Storing null marks the kind as finished, so the Update loop does
            // not retry it every frame.
            try { live = Enemy.Create(kind, Stage, 1f, null, false); }
            catch (System.Exception e)
            {
                Debug.LogWarning("[MELTAVIK] codex portrait failed for " + kind + ": " + e.Message);
                _tex[kind] = null;
                return;
            }
            if (live != null) live.enabled = false; // freezes AI
            var root = live != null ? live.gameObject : null;
            if (root == null) { _tex[kind] = null; return; }

            // Frame from the rendered Body's bounds, never the collider.
            float y = root.transform.position.y;
            // Keeps the height offset the foe was spawned with, moved onto the stage.
            root.transform.position = new Vector3(Stage.x, Stage.y + y, Stage.z);
            var bodyT = root.transform.Find("Body");
            var br = bodyT != null ? bodyT.GetComponent<Renderer>() : null;
            var bounds = br != null ? br.bounds : new Bounds(Stage + Vector3.up, Vector3.one);

            // Horizontal extent is weighted by 0.95 and the result is floored at 0.4. For example,
            // extents of (0.5, 1, 0.6) give extent 1 and an orthographic size of 1.24.
            float extent = Mathf.Max(bounds.extents.y, Mathf.Max(bounds.extents.x, bounds.extents.z) * 0.95f);
            extent = Mathf.Max(extent, 0.4f);
            _cam.orthographicSize = extent * 1.24f;

            if (_disc != null)
            {
                // The disc is 2.8 × extent across, at least 1.4, and sits just under the body's
                // lowest point.
                float d = Mathf.Max(1.4f, extent * 2.8f);
                _disc.transform.localScale = new Vector3(d, 0.01f, d);
                _disc.transform.position = new Vector3(Stage.x, bounds.min.y - 0.02f, Stage.z);
            }

            // Centre on the middle of the body, a hair low, and look in from -z
            // turned slightly toward +x for a three-quarter view.
            Vector3 center = bounds.center + Vector3.down * (extent * 0.04f);
            Quaternion rot = Quaternion.LookRotation(new Vector3(0.44f, 0.22f, -1f).normalized, Vector3.up);
            _cam.transform.rotation = rot;
            _cam.transform.position = center - rot * Vector3.forward * 24f;

            // Glow is a camera-facing sprite parented to the enemy; hold it off so
            // nothing can rotate onto the face while we shoot.
            var glow = root.GetComponentInChildren<GlowSprite>(true);
            if (glow != null)
            {
                glow.enabled = false;
                // Matching the camera rotation keeps the sprite edge-on to nothing odd, since its
                // own facing update is off.
                glow.transform.rotation = rot;
            }

            GameObject dotUp = null, dotDown = null;
            if (DebugMarkers)
            {
                dotUp = Marker(center + Vector3.up * (extent * 0.72f));
                dotDown = Marker(center - Vector3.up * (extent * 0.72f));
                SetColor(dotUp, new Color(0f, 1f, 1f));
                SetColor(dotDown, new Color(1f, 0f, 1f));
            }

            // 24-bit depth and 4× MSAA. The render texture is released and destroyed once its
            // pixels are copied.
            var rt = new RenderTexture(Size, Size, 24, RenderTextureFormat.ARGB32);
            rt.filterMode = FilterMode.Bilinear;
            rt.wrapMode = TextureWrapMode.Clamp;
            rt.antiAliasing = 4;
            rt.Create();
            _cam.targetTexture = rt;
            _cam.Render();
            _cam.targetTexture = null;

            // ReadPixels reads from the active RenderTexture. The previous active texture is
            // restored afterwards.
            var prev = RenderTexture.active;
            RenderTexture.active = rt;
            var tex = new Texture2D(Size, Size, TextureFormat.RGB24, false);
            tex.ReadPixels(new Rect(0, 0, Size, Size), 0, 0);
            tex.Apply();
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            RenderTexture.active = prev;
            rt.Release();
            Object.Destroy(rt);
            _tex[kind] = tex;

            if (DebugMarkers)
            {
                string path = System.IO.Path.Combine(Application.persistentDataPath, "codex-" + kind + ".png");
                System.IO.File.WriteAllBytes(path, tex.EncodeToPNG());
                Trace.Log("PORTRAIT dump " + path);
            }

            // DestroyImmediate clears the foe and markers before the next kind is built on the
            // same stage in the same loop.
            if (dotUp != null) DestroyImmediate(dotUp);
            if (dotDown != null) DestroyImmediate(dotDown);
            DestroyImmediate(root);
        }

        GameObject Marker(Vector3 pos)
        {
            var m = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            GameBootstrap.KillCollider(m);
            m.name = "CodexMarker";
            m.transform.SetParent(_rig.transform, false);
            m.transform.position = pos;
            m.transform.localScale = Vector3.one * 0.22f;
            return m;
        }

        static void SetColor(GameObject g, Color c)
        {
            if (g == null) return;
            var r = g.GetComponent<MeshRenderer>();
            if (r != null)
                r.sharedMaterial = GameBootstrap.MakeMat(c, 2.2f, 0f, 0.1f);
        }

        void OnDestroy()
        {
            foreach (var kv in _tex) if (kv.Value != null) Destroy(kv.Value);
            _tex.Clear();
            _i = null;
        }
    }
}
