/*
 * Builds the whole game world in code when the program loads and again on each scene load, unless
 * the -selftest argument runs the arena self test instead. Awake makes the shared materials,
 * camera and light, then builds the deck grid and draws a tile for each cell. It then places the
 * extraction pad and the player before adding the run, HUD, sound and summary components to the
 * same object. Other scripts reach it through the static I, using its Grid for movement and hits
 * and its helpers for new objects.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Meltavik
{
    // The program's start. There is no authored scene: the world is built here in code, once at
    // launch and again on every scene reload (a restart), and always opens in the hangar.
    public class GameBootstrap : MonoBehaviour
    {
        /// <summary>
        /// The most recently woken instance. Each scene load makes a new one, which replaces it.
        /// </summary>
        public static GameBootstrap I;

        public Camera Cam;
        public ExtractionZone Extraction;
        public Material MatLoot;
        public ArenaGrid Grid;

        Material _matBolt, _matHostile;
        readonly Dictionary<string, Material> _glow = new Dictionary<string, Material>();

        [RuntimeInitializeOnLoadMethod]
        static void Boot()
        {
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-selftest") >= 0)
            {
                ArenaSelfTest.RunAll();
                return;
            }
            // Subscribed once, because Boot runs only at load. Every later scene load then builds
            // a fresh bootstrap object.
            SceneManager.sceneLoaded += (scene, mode) => Build();
            Build();
        }

        static void Build()
        {
            new GameObject("Meltavik").AddComponent<GameBootstrap>();
        }

        void Awake()
        {
            I = this;
            MatLoot = MakeMat(new Color(1f, 0.8f, 0.34f), 1.6f, 0.2f, 0.7f);
            _matBolt = MakeMat(GameHUD.Cyan, 2.4f, 0f, 0.5f);
            _matHostile = MakeMat(new Color(0.62f, 1f, 0.36f), 2.4f, 0f, 0.5f);

            Cam = new GameObject("Main Camera").AddComponent<Camera>();
            Cam.clearFlags = CameraClearFlags.SolidColor;
            Cam.backgroundColor = new Color(0.006f, 0.010f, 0.016f, 1f);
            Cam.fieldOfView = 50f;
            Cam.transform.rotation = Quaternion.Euler(62f, 0f, 0f);
            Light sun = new GameObject("Sun").AddComponent<Light>();
            sun.type = LightType.Directional;
            sun.transform.rotation = Quaternion.Euler(50f, -30f, 0f);

            // the deck: a run's layout follows the number of runs so far
            Grid = ArenaBuilder.Build(Meta.Runs % ArenaBuilder.LayoutNames.Length);
            Material stone = MakeMat(new Color(0.10f, 0.13f, 0.16f), 0f, 0.3f, 0.35f);
            Material pillar = MakeMat(new Color(0.20f, 0.25f, 0.30f), 0f, 0.5f, 0.4f);
            for (int j = 0; j < 36; j++)
            {
                for (int i = 0; i < 36; i++)
                {
                    Vector3 c = Grid.Center(i, j);
                    if (Grid.Pillar(i, j))
                    {
                        // Pillars are 3 m tall cubes standing on y 0. Deck slabs are 0.5 m thick
                        // with their top at y 0, so bolts at 0.6 m fly just above the deck. Void
                        // cells get nothing.
                        Block("Pillar", PrimitiveType.Cube, transform, c + Vector3.up * 1.5f, new Vector3(2f, 3f, 2f), pillar);
                    }
                    else if (Grid.Walkable(i, j))
                    {
                        Block("Deck", PrimitiveType.Cube, transform, c + Vector3.down * 0.25f, new Vector3(2f, 0.5f, 2f), stone);
                    }
                }
            }

            // The 6 m wide disc matches ExtractionZone.Radius of 3 m.
            GameObject pad = Block("Extraction Pad", PrimitiveType.Cylinder, transform, Grid.PadSpawn, new Vector3(6f, 0.05f, 6f), MakeMat(GameHUD.Cyan, 0.8f, 0f, 0.6f));
            Extraction = pad.AddComponent<ExtractionZone>();

            GameObject player = new GameObject("Player");
            player.transform.SetParent(transform, false);
            player.transform.position = Grid.PlayerSpawn;
            Block("Body", PrimitiveType.Cube, player.transform, Grid.PlayerSpawn + Vector3.up * 0.5f, new Vector3(1f, 0.6f, 1.4f), MakeMat(GameHUD.Text, 0.3f, 0.6f, 0.6f));
            player.AddComponent<PlayerController>();

            gameObject.AddComponent<SoundManager>();
            gameObject.AddComponent<RunManager>();
            gameObject.AddComponent<GameHUD>();
            gameObject.AddComponent<RunSummary>();
            gameObject.AddComponent<FeedbackPanel>();
            Trace.Log("BOOT layout=" + Grid.Name + " runs=" + Meta.Runs + " bank=" + Meta.Total);
        }

        // the camera rides above and behind the player
        void LateUpdate()
        {
            if (PlayerController.I != null)
            {
                // The offset of 26 up and 13.8 back lies about 62° below level, the same as the
                // camera's pitch, so the player stays in the middle of the view. It is set in
                // LateUpdate so it follows the position from this frame's Update.
                Cam.transform.position = PlayerController.I.transform.position + new Vector3(0f, 26f, -13.8f);
            }
        }

        public Material BoltMaterial(bool hostile) { return hostile ? _matHostile : _matBolt; }

        public Material GlowMaterial(Color c, float intensity)
        {
            // Materials are shared per colour and intensity, keyed by their text forms. The
            // emission is twice the given intensity, with no metal or gloss.
            string key = c + "/" + intensity;
            Material m;
            if (!_glow.TryGetValue(key, out m))
            {
                m = MakeMat(c, intensity * 2f, 0f, 0f);
                _glow[key] = m;
            }
            return m;
        }

        // A primitive with no collider: movement and hits run on the deck's grid, not on physics.
        public static GameObject Block(string name, PrimitiveType shape, Transform parent, Vector3 pos, Vector3 scale, Material mat)
        {
            GameObject go = GameObject.CreatePrimitive(shape);
            go.name = name;
            // Unity defers Destroy to the end of the frame, so the collider is still present when
            // this returns.
            KillCollider(go);
            go.transform.SetParent(parent, false);
            go.transform.position = pos;
            go.transform.localScale = scale;
            go.GetComponent<MeshRenderer>().sharedMaterial = mat;
            return go;
        }

        public static void KillCollider(GameObject go)
        {
            Collider c = go.GetComponent<Collider>();
            if (c != null)
            {
                Destroy(c);
            }
        }

        public static Material MakeMat(Color c, float emission, float metallic, float smoothness)
        {
            Material m = new Material(Shader.Find("Standard"));
            m.color = c;
            m.SetFloat("_Metallic", metallic);
            m.SetFloat("_Glossiness", smoothness);
            // Emission is turned on only for a positive strength, and its colour is the base
            // colour scaled by that strength.
            if (emission > 0f)
            {
                m.EnableKeyword("_EMISSION");
                m.SetColor("_EmissionColor", c * emission);
            }
            return m;
        }
    }
}
