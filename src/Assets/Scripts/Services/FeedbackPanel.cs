/*
 * A modal pane for writing a note about the current run and saving it as a timestamped text file
 * under the persistent data folder. F8 in Update or the static OpenPanel opens it through the one
 * instance kept in _i. OnGUI draws it each GUI event and holds UiState.Blocking while it is open
 * so other views ignore clicks. SEND writes tester id, build, run digest and note, then shows the
 * saved path along the bottom for six seconds.
 */
using System;
using System.IO;
using UnityEngine;

namespace Meltavik
{
    // F8 or REPORT THIS RUN: a note about the run, saved as a text file the tester can send on.
    public class FeedbackPanel : MonoBehaviour
    {
        const string Build = "0.16.3";

        /// <summary>
        /// The most recently woken panel; OpenPanel does nothing when there is none or it is
        /// already open.
        /// </summary>
        static FeedbackPanel _i;
        bool _open;
        string _note = "";
        string _saved;
        /// <summary>
        /// Starting far in the past keeps the saved-path line hidden until a first SEND.
        /// </summary>
        float _savedAt = -99f;
        GUIStyle _title, _body, _field;

        void Awake() { _i = this; }

        /// <summary>
        /// A pane destroyed while open would otherwise leave the other views blocked.
        /// </summary>
        void OnDestroy() { UiState.Blocking = false; }

        void Update()
        {
            if (Input.GetKeyDown(KeyCode.F8))
            {
                OpenPanel();
            }
        }

        public static void OpenPanel()
        {
            if (_i == null || _i._open)
            {
                return;
            }
            _i._open = true;
            _i._note = "";
            UiState.Blocking = true;
            Trace.Log("REPORT open");
        }

        void OnGUI()
        {
            // In OnGUI a lower depth draws on top, so the pane covers other GUI.
            GUI.depth = -1000;
            float s = VfUi.Scale(Screen.width, Screen.height, 2.2f);
            VfUi.UseScale(s);
            // Styles are made once on the first GUI call; their sizes are set again on every call
            // below, so they follow window resizes.
            if (_title == null)
            {
                _title = VfUi.Make(22, FontStyle.Bold, VfUi.Text);
                _body = VfUi.Make(12, FontStyle.Normal, VfUi.Dim);
                _body.wordWrap = true;
                _field = VfUi.Make(14, FontStyle.Normal, VfUi.Text);
                _field.padding = new RectOffset(8, 8, 4, 4);
            }
            // At 1920x1080, s is 1.5: title 33, body and field 20.
            _title.fontSize = Mathf.RoundToInt(22f * s);
            _body.fontSize = _field.fontSize = Mathf.RoundToInt(13f * s);

            if (!_open)
            {
                // where the last report went, for a few seconds after SEND
                if (_saved != null && Time.unscaledTime - _savedAt < 6f)
                {
                    GUI.Label(new Rect(24f * s, Screen.height - 40f * s, Screen.width - 48f * s, 20f * s), "REPORT SAVED  ·  " + _saved, _body);
                }
                return;
            }

            // the pane's own controls are the ones on top of the block
            UiState.Blocking = false;
            Rect p = new Rect((Screen.width - 600f * s) * 0.5f, (Screen.height - 300f * s) * 0.5f, 600f * s, 300f * s);
            float m = 24f * s;
            VfUi.Scrim(0.6f);
            VfUi.Frame(p, VfUi.Cyan);
            GUI.Label(new Rect(p.x + m, p.y + 20f * s, p.width - m * 2f, 30f * s), "REPORT THIS RUN", _title);
            string digest = RunSummary.Digest();
            GUI.Label(new Rect(p.x + m, p.y + 58f * s, p.width - m * 2f, 36f * s), digest.Length > 0 ? digest : "in the hangar", _body);
            GUI.Label(new Rect(p.x + m, p.y + 100f * s, p.width - m * 2f, 18f * s), "WHAT HAPPENED? (TESTER " + Settings.TesterId + ", BUILD " + Build + ")", _body);
            Rect f = new Rect(p.x + m, p.y + 122f * s, p.width - m * 2f, 64f * s);
            VfUi.Fill(f, new Color(0.03f, 0.05f, 0.07f, 0.95f));
            VfUi.Bordered(f, new Color(1f, 1f, 1f, 0.22f), 1f);
            GUI.SetNextControlName("fbnote");
            // The note is capped at 500 characters.
            _note = GUI.TextField(f, _note, 500, _field);

            float bw = (p.width - m * 2f - 16f) * 0.5f;
            Rect send = new Rect(p.x + m, p.yMax - 70f * s, bw, 44f * s);
            if (VfUi.Button(send, "SEND", true))
            {
                Send();
            }
            else if (VfUi.Button(new Rect(send.xMax + 16f, send.y, bw, send.height), "CANCEL", false))
            {
                _open = false;
                Trace.Log("REPORT cancelled");
            }
            // Restores the block for views drawn after this; once SEND or CANCEL closes the pane,
            // this writes false.
            UiState.Blocking = _open;
        }

        void Send()
        {
            string dir = Path.Combine(Application.persistentDataPath, "reports");
            Directory.CreateDirectory(dir);
            // The millisecond UTC stamp gives two sends within one second different names.
            string path = Path.Combine(dir, "report-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff") + ".txt");
            File.WriteAllText(path, "tester: " + Settings.TesterId + "\nbuild: " + Build + "\nrun: " + RunSummary.Digest() + "\nnote: " + _note + "\n");
            _open = false;
            _saved = path;
            _savedAt = Time.unscaledTime;
            Trace.Log("REPORT saved " + path);
        }
    }
}
