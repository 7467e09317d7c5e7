using UnityEngine;

namespace Meltavik
{
    // The game's few cues, synthesised once and played through one source. M mutes, and it sticks.
    public class SoundManager : MonoBehaviour
    {
        const string KMuted = "vf_muted";

        static SoundManager _i;
        static AudioClip _click, _pickup, _deploy, _deny, _buy;
        AudioSource _src;

        public static bool Muted
        {
            get { return PlayerPrefs.GetInt(KMuted, 0) != 0; }
            set { PlayerPrefs.SetInt(KMuted, value ? 1 : 0); PlayerPrefs.Save(); }
        }

        void Awake()
        {
            // The last SoundManager to wake serves every static Play call. Until one wakes, Play
            // does nothing.
            _i = this;
            _src = gameObject.AddComponent<AudioSource>();
            _src.playOnAwake = false;
        }

        void Update()
        {
            // keyboardControl is zero only while no text field has focus, so typing an M into a
            // field does not toggle mute.
            if (Input.GetKeyDown(KeyCode.M) && GUIUtility.keyboardControl == 0)
            {
                Muted = !Muted;
                Trace.Log("AUDIO muted=" + Muted);
            }
        }

        public static void PlayClick() { Play(ref _click, 880f, 0.04f); }
        public static void PlayPickup() { Play(ref _pickup, 1320f, 0.05f); }
        public static void PlayDeploy() { Play(ref _deploy, 220f, 0.3f); }
        public static void PlayDeny() { Play(ref _deny, 140f, 0.15f); }
        public static void PlayBuy() { Play(ref _buy, 660f, 0.2f); }

        static void Play(ref AudioClip clip, float hz, float seconds)
        {
            if (_i == null || Muted)
            {
                return;
            }
            if (clip == null)
            {
                // Each cue is synthesised on its first play and kept in its static field through
                // the ref, so later plays reuse it.
                clip = Tone(hz, seconds);
            }
            _i._src.PlayOneShot(clip, 0.5f);
        }

        // a sine that fades out over its length
        static AudioClip Tone(float hz, float seconds)
        {
            const int rate = 44100;
            // For example, 0.04 s at 44100 Hz gives 1764 samples.
            int n = Mathf.RoundToInt(rate * seconds);
            float[] data = new float[n];
            for (int i = 0; i < n; i++)
            {
                data[i] = Mathf.Sin(2f * Mathf.PI * hz * i / rate) * (1f - (float)i / n) * 0.6f;
            }
            AudioClip c = AudioClip.Create("tone" + hz, n, 1, rate, false);
            c.SetData(data, 0);
            return c;
        }
    }
}
