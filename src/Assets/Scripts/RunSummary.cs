/*
 * Draws an end-of-run panel with IMGUI once a run has ended in death or extraction, showing the
 * run's stats, the augments taken, a leaderboard name field with a post button, and buttons that
 * restart or open a report. Show raises the open flag, copies the saved player name into a draft
 * and clears the last leaderboard note; Hide and OnDisable lower the flag, and OnGUI draws only
 * while the flag and RunOver both hold. Layout derives every rectangle from the screen size and
 * one clamped scale, and OnGUI both paints and click-tests from that same struct. Digest reads the
 * same RunManager fields to build a one-line text summary in any run state.
 */
using System.Text;
using UnityEngine;

namespace Meltavik
{
    /// <summary>
    /// End-of-run panel: the run's numbers, the loadout, the leaderboard post and
    /// the way back into the next run.
    /// </summary>
    [DefaultExecutionOrder(-590)]
    public class RunSummary : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake together with _instance; IsOpen and Hide go through _instance, other code
        /// can reach the panel through I.
        /// </summary>
        public static RunSummary I;
        private static RunSummary _instance;

        /// <summary>
        /// Raised by Show, lowered by Hide and OnDisable; OnGUI also checks RunOver, so a flag left
        /// raised during a live run still draws nothing.
        /// </summary>
        private bool _open;

        /// <summary>
        /// Built lazily by BuildStyles on the first drawn frame; a null _title marks them as not
        /// yet built.
        /// </summary>
        private GUIStyle _title, _subtitle, _statLabel, _statValue;
        private GUIStyle _section, _loadout, _footer, _badge, _field;

        // Mid-edit name. Copied out of Settings; only POST writes it back.
        private string _nameDraft;

        /// <summary>
        /// Every rectangle the panel draws, in one place, so the ones that get click
        /// tests come out of the same rect as the ones that get painted.
        /// </summary>
        public struct SummaryGeom
        {
            public Rect Panel, Title, Subtitle, Badge, Stats, Rule, LoadoutLabel, Loadout;
            public Rect LeaderLabel, NameField, PostButton, LeaderNote;
            public Rect Redeploy, Forge, Report, Footer;
            public float Scale;
        }

        /// <summary>True while the end-of-run panel owns the mouse.</summary>
        public static bool IsOpen => _instance != null && _instance._open;

        /// <summary>
        /// True only after death or extraction. Until then OnGUI draws nothing, so
        /// this panel can never cover a live run.
        /// </summary>
        public static bool RunOver
        {
            get
            {
                // With no RunManager the run never counts as over, so the panel stays hidden.
                RunManager r = RunManager.I;
                return r != null && (r.State == RunState.Dead || r.State == RunState.Extracted);
            }
        }

        void Awake()
        {
            // Both statics point at the most recent Awake; a second instance would take them over.
            _instance = this;
            I = this;
        }

        /// <summary>
        /// Disabling closes the panel, so re-enabling it needs a fresh Show before anything is
        /// drawn again.
        /// </summary>
        void OnDisable() => _open = false;

        /// <summary>Opens the panel and frees the cursor.</summary>
        public void Show()
        {
            _open = true;
            // The draft starts from the stored name each time the panel opens, dropping any
            // unposted edits from the last showing.
            _nameDraft = Settings.PlayerName;
            // The last board's note is about the last run. Don't carry it forward.
            Leaderboard.PostNote = null;

            Trace.Log("SUMMARY show runOver=" + RunOver + " screen=" + Screen.width + "x" + Screen.height);
            // Hide does not touch the cursor; whatever runs next decides whether to lock it again.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        public static void Hide()
        {
            // Safe to call before any instance exists; it then does nothing.
            if (_instance != null) _instance._open = false;
        }

        /// <summary>
        /// The panel's whole geometry, in one place so the hit tests cannot drift from
        /// the layout and because it can be checked without a GUI pass. Derived from
        /// the live screen size with one shared scale.
        /// </summary>
        public static SummaryGeom Layout(float w, float h)
        {
            SummaryGeom g;
            // The scale is the smallest of the VfUi suggestion and the two fits that keep the
            // 760x524 panel inside the window with 40 and 24 pixels to spare, then clamped to 0.62
            // to 2.2. At 1920x1080 the fits are 2.015 and 2.47, so s is at most 2.015; at 800x600
            // they are 1.099 and 1.0, so s is at most 1.0. Below about 511x349 the 0.62 floor wins
            // and the panel runs past the window edges.
            float s = Mathf.Clamp(Mathf.Min(VfUi.Scale(w, h, 2.2f), (h - 24f) / 524f, (w - 40f) / 760f), 0.62f, 2.2f);
            g.Scale = s;

            float pw = 760f * s;
            float ph = 524f * s;
            // Centres the panel; px and py go negative when the floor scale makes the panel larger
            // than the window.
            float px = (w - pw) * 0.5f;
            float py = (h - ph) * 0.5f;
            float m = 24f * s; // inner margin

            g.Panel = new Rect(px, py, pw, ph);
            g.Title = new Rect(px + m, py + 24f * s, pw - m * 2f, 44f * s);
            g.Subtitle = new Rect(px + m, py + 70f * s, pw - m * 2f, 20f * s);
            // Right-aligned inside the margin, on the title's row, so it shares the top line with
            // the title text.
            g.Badge = new Rect(px + pw - m - 116f * s, py + 30f * s, 116f * s, 22f * s);
            g.Stats = new Rect(px + m, py + 104f * s, pw - m * 2f, 104f * s);
            g.Rule = new Rect(px + m, py + 216f * s, pw - m * 2f, 1f);
            g.LoadoutLabel = new Rect(px + m, py + 230f * s, pw - m * 2f, 18f * s);
            g.Loadout = new Rect(px + m, py + 254f * s, pw - m * 2f, 88f * s);

            g.LeaderLabel = new Rect(px + m, py + 348f * s, pw - m * 2f, 16f * s);
            g.NameField = new Rect(px + m, py + 366f * s, 272f * s, 32f * s);
            g.PostButton = new Rect(px + m + 284f * s, py + 366f * s, 340f * s, 32f * s);
            g.LeaderNote = new Rect(px + m, py + 402f * s, pw - m * 2f, 16f * s);

            // Three equal buttons with two fixed 16-pixel gaps that do not scale, so the row
            // always spans exactly pw minus both margins. At s = 1: (760 - 48 - 32) / 3 = 226.67
            // each.
            float bw = (pw - m * 2f - 32f) / 3f;
            float bh = 46f * s;
            // The button row sits 100*s above the panel bottom and the footer 38*s above it,
            // leaving 8*s between them for a 46*s button.
            float by = py + ph - 100f * s;
            g.Redeploy = new Rect(px + m, by, bw, bh);
            g.Forge = new Rect(g.Redeploy.xMax + 16f, by, bw, bh);
            g.Report = new Rect(g.Forge.xMax + 16f, by, bw, bh);
            g.Footer = new Rect(px, py + ph - 38f * s, pw, 18f * s);
            return g;
        }

        private void BuildStyles()
        {
            // Runs every frame but builds only once.
            if (_title != null) return;
            _title = VfUi.Make(40, FontStyle.Bold, VfUi.Text);
            _subtitle = VfUi.Make(12, FontStyle.Bold, VfUi.Dim);
            _statLabel = VfUi.Make(11, FontStyle.Bold, VfUi.Dim);
            _statValue = VfUi.Make(26, FontStyle.Bold, VfUi.Text);
            _section = VfUi.Make(12, FontStyle.Bold, VfUi.Dim);
            _loadout = VfUi.Make(14, FontStyle.Normal, VfUi.Text);
            _footer = VfUi.Make(11, FontStyle.Normal, VfUi.Dim);
            _badge = VfUi.Make(11, FontStyle.Bold, VfUi.Amber);
            _field = VfUi.Make(15, FontStyle.Bold, VfUi.Text);
            _field.alignment = TextAnchor.MiddleLeft;
            _field.padding = new RectOffset(10, 10, 4, 4);
        }

        void OnGUI()
        {
            if (!_open || !RunOver) return;
            RunManager rm = RunManager.I;
            if (rm == null) return;

            // A lower depth draws on top of IMGUI content with a higher depth, keeping this panel
            // above other OnGUI layers.
            GUI.depth = -900;
            BuildStyles();

            // One figure, sized to the window, so the text and the panel behind it
            // cannot scale against each other. Every position below multiplies by it.
            bool extracted = rm.State == RunState.Extracted;
            Color accent = extracted ? VfUi.Cyan : VfUi.Red;
            SummaryGeom g = Layout(Screen.width, Screen.height);
            float s = g.Scale;
            VfUi.UseScale(s);

            VfUi.Scrim(0.82f);
            VfUi.Frame(g.Panel, accent);

            GUIStyle title = VfUi.Clone(_title, TextAnchor.MiddleLeft);
            // Font sizes are given in base units times the shared scale, e.g. 38 at s = 1.5 gives
            // 57.
            title.fontSize = Mathf.RoundToInt(38 * s);
            title.normal.textColor = accent;
            GUI.Label(g.Title, extracted ? "EXTRACTED" : "HULL BREACH", title);

            GUIStyle sub = VfUi.Clone(_subtitle, TextAnchor.MiddleLeft);
            sub.fontSize = Mathf.RoundToInt(12 * s);
            sub.normal.textColor = extracted ? VfUi.Dim : new Color(VfUi.Red.r, VfUi.Red.g, VfUi.Red.b, 0.85f);
            GUI.Label(g.Subtitle, extracted ? "SALVAGE BANKED · THE ANCHOR GROWS" : "SALVAGE LOST · THE SWARM KEEPS IT", sub);

            // Only a strictly higher salvage than the previous best counts; a tie is not a new best.
            if (rm.FinalSalvage > rm.BestBeforeRun && rm.FinalSalvage > 0f)
            {
                VfUi.Fill(g.Badge, new Color(VfUi.Amber.r, VfUi.Amber.g, VfUi.Amber.b, 0.14f));
                VfUi.Bordered(g.Badge, new Color(VfUi.Amber.r, VfUi.Amber.g, VfUi.Amber.b, 0.70f), 1f);
                GUIStyle b = VfUi.Clone(_badge, TextAnchor.MiddleCenter);
                b.fontSize = Mathf.RoundToInt(11 * s);
                b.normal.textColor = VfUi.Amber;
                GUI.Label(g.Badge, "NEW BEST RUN", b);
            }

            // statName, statText and statColor are parallel arrays of eight; index i of each
            // describes the same cell. BEST RUN shows the larger of the stored best and this run's
            // credited salvage, so the new best appears even if the stored value has not caught
            // up.
            string[] statName = new[] { "TIME SURVIVED", "SWARM DESTROYED", "AUGMENT LEVEL", "PEAK CHAOS / BREACH", extracted ? "SALVAGE BANKED" : "SALVAGE SAVED", "RUN TOTAL", "BEST RUN", "RUNS" };
            string[] statText = new[]
            {
                Clock(rm.FinalTime),
                rm.FinalKills.ToString(),
                rm.FinalLevel.ToString(),
                Economy.BreachPercent(rm.PeakChaos) + "%",
                Economy.Format(rm.FinalSalvage),
                Economy.Format(rm.TotalSalvage),
                Economy.Format(Mathf.Max(rm.BestRunSalvage, Economy.Credits(rm.FinalSalvage))),
                rm.Runs.ToString()
            };
            Color[] statColor = new[]
            {
                VfUi.Text, VfUi.Text, VfUi.Text, VfUi.Violet,
                extracted ? VfUi.Amber : new Color(VfUi.Amber.r, VfUi.Amber.g, VfUi.Amber.b, 0.6f),
                VfUi.Text, VfUi.Cyan, VfUi.Text
            };

            // Four columns across the panel, two rows.
            float cw = g.Stats.width / 4f;
            // col = i % 4 and row = i / 4, so i = 5 lands in column 1 of the second row, 52*s
            // lower; two rows fit the 104*s Stats rect.
            for (int i = 0; i < statName.Length; i++)
            {
                int col = i % 4;
                int row = i / 4;
                float cx = g.Stats.x + col * cw;
                float cy = g.Stats.y + row * 52f * s;

                GUIStyle l = VfUi.Clone(_statLabel, TextAnchor.UpperLeft);
                l.fontSize = Mathf.RoundToInt(10 * s);
                l.normal.textColor = VfUi.Dim;
                GUI.Label(new Rect(cx, cy, cw - 8f, 14f * s), statName[i], l);

                GUIStyle v = VfUi.Clone(_statValue, TextAnchor.UpperLeft);
                v.fontSize = Mathf.RoundToInt(25 * s);
                v.normal.textColor = statColor[i];
                GUI.Label(new Rect(cx, cy + 15f * s, cw - 8f, 32f * s), statText[i], v);
            }

            // What was taken this run, so a build you didn't plan out is at least named.
            VfUi.Fill(g.Rule, new Color(1f, 1f, 1f, 0.10f));
            GUIStyle sec = VfUi.Clone(_section, TextAnchor.MiddleLeft);
            sec.fontSize = Mathf.RoundToInt(11 * s);
            sec.normal.textColor = VfUi.Dim;
            GUI.Label(g.LoadoutLabel, "LOADOUT", sec);

            // The list is read live from RunManager; only its first eight entries are drawn.
            System.Collections.Generic.List<string> taken = rm.TakenTitles;
            if (taken.Count == 0)
            {
                GUIStyle e = VfUi.Clone(_loadout, TextAnchor.MiddleLeft);
                e.fontSize = Mathf.RoundToInt(13 * s);
                e.normal.textColor = new Color(VfUi.Dim.r, VfUi.Dim.g, VfUi.Dim.b, 0.8f);
                GUI.Label(g.Loadout, "no augments installed", e);
            }
            else
            {
                // Two columns, capped. More than eight dumped lines reads as noise on a
                // screen that is supposed to end on the salvage total.
                int shown = Mathf.Min(taken.Count, 8);
                // Four rows of 21*s take 84*s, inside the 88*s Loadout rect.
                float rowH = 21f * s;
                float colW = g.Loadout.width * 0.5f;
                for (int i = 0; i < shown; i++)
                {
                    GUIStyle l = VfUi.Clone(_loadout, TextAnchor.MiddleLeft);
                    l.fontSize = Mathf.RoundToInt(13 * s);
                    l.normal.textColor = VfUi.Text;
                    // c = i / 4 fills the left column top to bottom first: entries 0 to 3 left, 4
                    // to 7 right.
                    int c = i / 4;
                    int r = i % 4;
                    GUI.Label(new Rect(g.Loadout.x + c * colW, g.Loadout.y + r * rowH, colW - 12f, rowH), "▸  " + taken[i], l);
                }
                // The overflow count is drawn into the LOADOUT header rect, right-aligned, so it
                // shares that line; eleven entries show "+3 MORE".
                if (taken.Count > shown)
                {
                    GUIStyle more = VfUi.Clone(_footer, TextAnchor.LowerRight);
                    more.fontSize = Mathf.RoundToInt(11 * s);
                    more.normal.textColor = VfUi.Dim;
                    GUI.Label(g.LoadoutLabel, "+" + (taken.Count - shown) + " MORE", more);
                }
            }

            // Called on every OnGUI pass while the panel is drawn, with this component as its
            // first argument.
            Leaderboard.Refresh(this, "ALL", false);

            GUIStyle ln = VfUi.Clone(_section, TextAnchor.MiddleLeft);
            ln.fontSize = Mathf.RoundToInt(11 * s);
            ln.normal.textColor = VfUi.Dim;
            GUI.Label(g.LeaderLabel,
                extracted ? "LEADERBOARD  ·  SALVAGE BANKED" : "LEADERBOARD  ·  EXTRACTIONS ONLY", ln);

            // Name field and the post button.
            GUIStyle fieldStyle = VfUi.Clone(_field, TextAnchor.MiddleLeft);
            fieldStyle.fontSize = Mathf.RoundToInt(15 * s);
            fieldStyle.normal.textColor = VfUi.Text;
            VfUi.Fill(g.NameField, new Color(0.03f, 0.05f, 0.07f, 0.95f));
            VfUi.Bordered(g.NameField, extracted ? new Color(1f, 1f, 1f, 0.22f) : new Color(1f, 1f, 1f, 0.10f), 1f);
            GUI.SetNextControlName("lbname");
            // The text field caps input at 16 characters, a null draft is shown as empty, and
            // CleanName is applied to the result on every pass.
            _nameDraft = GUI.TextField(g.NameField, _nameDraft ?? "", 16, fieldStyle);
            _nameDraft = Leaderboard.CleanName(_nameDraft);

            string postText = Leaderboard.Posting ? "POSTING…" : "POST TO LEADERBOARD";
            // canPost is passed to the button and also checked on its result, so a click never
            // posts when the run was not extracted or a post is still in flight, whatever the
            // button returns.
            bool canPost = extracted && !Leaderboard.Posting;
            if (VfUi.Button(g.PostButton, postText, canPost) && canPost)
            {
                // The name is saved to Settings before the post starts, so it is kept even if the
                // post fails.
                Settings.PlayerName = _nameDraft;
                Leaderboard.Post(this, rm, _nameDraft);
            }

            GUIStyle note = VfUi.Clone(_footer, TextAnchor.MiddleLeft);
            note.fontSize = Mathf.RoundToInt(11 * s);
            // A note starting with "#" is coloured amber; the text is shown unchanged, "#"
            // included.
            bool error = Leaderboard.PostNote != null && Leaderboard.PostNote.StartsWith("#");
            note.normal.textColor = error ? VfUi.Amber : new Color(VfUi.Dim.r, VfUi.Dim.g, VfUi.Dim.b, 0.9f);
            string noteText;
            // Checks run in priority order: a death always shows the not-banked line, and an
            // extracted run with a name under three characters shows the length hint even when the
            // board has a note to show.
            if (!extracted) noteText = "nothing here is banked, so nothing is posted";
            else if (_nameDraft.Length < 3) noteText = "a name of 3 to 16 characters";
            else if (!string.IsNullOrEmpty(Leaderboard.PostNote)) noteText = Leaderboard.PostNote;
            else noteText = "your name is only sent if you post";
            GUI.Label(g.LeaderNote, noteText, note);

            // Redeploy and the forge both close this panel and restart the run.
            if (VfUi.Button(g.Redeploy, "REDEPLOY", true)) { RunManager.AutoDeploy = true; Hide(); rm.Restart(); return; }

            // REDEPLOY sets AutoDeploy true and the forge sets it false; both close the panel
            // before Restart and return at once, so nothing more is drawn or clicked in this pass
            // after the restart.
            if (VfUi.Button(g.Forge, "OPEN THE FORGE", false)) { RunManager.AutoDeploy = false; Hide(); rm.Restart(); return; }

            // Reporting opens the feedback panel but leaves this one open.
            if (VfUi.Button(g.Report, "REPORT THIS RUN", false)) FeedbackPanel.OpenPanel();

            GUIStyle foot = VfUi.Clone(_footer, TextAnchor.MiddleCenter);
            foot.fontSize = Mathf.RoundToInt(11 * s);
            foot.normal.textColor = VfUi.Dim;
            GUI.Label(g.Footer, "REDEPLOY DROPS YOU STRAIGHT BACK IN   ·   F8 REPORTS THIS RUN", foot);
        }

        private static string Clock(float seconds)
        {
            // Negative times clamp to zero and fractions drop, so 125.7 gives "2:05"; minutes are
            // not wrapped into hours, so 3600 gives "60:00".
            int t = Mathf.Max(0, Mathf.FloorToInt(seconds));
            return (t / 60) + ":" + (t % 60).ToString("00");
        }

        /// <summary>One line about the run, for the feedback report's attachment.</summary>
        public static string Digest()
        {
            // With no RunManager the digest is empty. Time, wave and kills come from the live
            // counters rather than the Final values, so a report filed mid-run still describes
            // that run.
            RunManager rm = RunManager.I;
            if (rm == null) return "";
            // 240 is only the starting capacity; the builder grows for long augment lists.
            StringBuilder sb = new StringBuilder(240);
            // Any state other than Extracted or Dead is labelled IN RUN.
            sb.Append(rm.State == RunState.Extracted ? "EXTRACTED" : rm.State == RunState.Dead ? "HULL BREACH" : "IN RUN");
            sb.Append(" · ").Append(Clock(rm.RunTime));
            sb.Append(" · wave ").Append(rm.Level);
            sb.Append(" · ").Append(rm.Kills).Append(" kills");
            sb.Append(" · chaos ").Append(Economy.BreachPercent(rm.PeakChaos)).Append("% of breach");
            // Extraction reports the banked total, death both carried and banked amounts, and a
            // live run the salvage currently carried.
            if (rm.State == RunState.Extracted) sb.Append(" · salvage ").Append(Economy.Format(rm.FinalSalvage)).Append(" banked");
            else if (rm.State == RunState.Dead) sb.Append(" · salvage ").Append(Economy.Format(rm.FinalCarried)).Append(" carried / ")
                                                 .Append(Economy.Format(rm.FinalSalvage)).Append(" banked");
            else sb.Append(" · salvage ").Append(Economy.Format(rm.SalvageCarried)).Append(" carried");
            sb.Append(" · ").Append(rm.TakenTitles.Count).Append(" augments");
            if (rm.TakenTitles.Count > 0)
            {
                sb.Append(" (");
                // At most six titles are listed, with the rest as a count; nine taken gives six
                // names then ", +3".
                int n = Mathf.Min(rm.TakenTitles.Count, 6);
                for (int i = 0; i < n; i++)
                {
                    if (i > 0) sb.Append(", ");
                    sb.Append(rm.TakenTitles[i]);
                }
                if (rm.TakenTitles.Count > n) sb.Append(", +").Append(rm.TakenTitles.Count - n);
                sb.Append(')');
            }
            return sb.ToString();
        }
    }
}
