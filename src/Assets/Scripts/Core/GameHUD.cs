/*
 * Draws the whole game interface with Unity's immediate-mode GUI: an in-run HUD over play and,
 * while the run state is Hangar, a hub with forge, loadout and codex screens. OnGUI computes one
 * scale factor from the screen size. In the hangar it hands that factor to DrawHangar, which
 * builds screen-pixel rectangles with the factor multiplied in. Otherwise it sets a scaled
 * GUI.matrix and draws the HUD panels in virtual units, with text going through Lbl. Styles, fonts
 * and procedural textures are built lazily on first use and kept in fields. Input comes straight
 * from Event.current through Clicked and Hovering, and clicks change _view or _forgeTab, buy tiers
 * through Meta, or call RunManager to start a run or take a level-up pick.
 */
using System;
using UnityEngine;

namespace Meltavik
{
    // Immediate-mode UI. It reads state every frame and draws nothing but
    // text, rectangles and a handful of buttons.
    public class GameHUD : MonoBehaviour
    {
        /// <summary>
        /// Shared palette, public and static so it can be read outside this class as well. PanelCol
        /// keeps 0.90 alpha, so the scene shows faintly through every panel.
        /// </summary>
        public static readonly Color PanelCol = new Color(0.035f, 0.048f, 0.072f, 0.90f);
        public static readonly Color Cyan = new Color(0.310f, 0.840f, 0.880f, 1f);
        public static readonly Color Violet = new Color(0.690f, 0.550f, 1.000f, 1f);
        public static readonly Color Amber = new Color(1f, 0.810f, 0.360f, 1f);
        public static readonly Color Red = new Color(1f, 0.360f, 0.420f, 1f);
        public static readonly Color Text = new Color(0.84f, 0.88f, 0.93f, 1f);
        public static readonly Color Dim = new Color(0.50f, 0.56f, 0.66f, 1f);
        public static readonly Color Track = new Color(1f, 1f, 1f, 0.10f);

        /// <summary>
        /// The three console arrays are indexed by the same i in DrawHubView. Entry 0 of each
        /// belongs to the forge console, 1 to loadout and 2 to codex, so they must keep that order
        /// and length; the hub loop and LayoutHub both assume exactly three.
        /// </summary>
        static readonly string[] ConsoleNames = { "FORGE", "LOADOUT", "CODEX" };
        static readonly string[] ConsoleKickers = { "CONSOLE 01", "CONSOLE 02", "CONSOLE 03" };
        static readonly string[] ConsoleBlurbs =
        {
            "Permanent upgrades, three branches.\nOne tier opens the next.",
            "What you carry into the next run:\nevery tier you own, by branch.",
            "Everything that wants you dead,\nand how it moves."
        };

        /// <summary>
        /// Amber components used for forge captions and the capstone tag. Callers combine them with
        /// their own alpha, and this colour is not the same as the Amber field above.
        /// </summary>
        static readonly float amberR = 1f;
        static readonly float amberG = 0.7f;
        static readonly float amberB = 0.28f;

        /// <summary>
        /// Each row is code, display name, field note. DrawCodexView draws column 0 as the fallback
        /// glyph when no portrait exists, column 1 as the card title and column 2 as the wrapped
        /// description. It reads rows 0 to 5 by index, so the rows must stay six and keep the same
        /// order as CodexTint and CodexPortraits.Kinds.
        /// </summary>
        static readonly string[,] CodexEntries =
        {
            { "CHS", "CHASER", "Runs straight at you in packs. Fast, fragile, endless. Kill them in the open, never in a corner." },
            { "BRT", "BRUTE", "Slow, 85 hull, 15 a hit. It never stops coming. Range is the answer, not courage." },
            { "SPT", "SPITTER", "Holds 11-16 m and lobs slow bolts. Break the line: close the gap, or put a wall in it." },
            { "BMB", "BOMBER", "Rushes, lights a 0.8 s fuse, detonates and sets off its friends. Kill it early or leave." },
            { "FLY", "FLAYER", "Blinks behind you on a 3 s cycle, telegraphed 0.55 s first. Turn before it lands." },
            { "WRD", "WARDEN", "900 hull elite with a slam and a ring of bolts. The reason a capstone is worth it." }
        };

        /// <summary>
        /// One tint per codex row, matched to CodexEntries by index. It colours that card's border,
        /// left rail, portrait frame and number.
        /// </summary>
        static readonly Color[] CodexTint =
        {
            new Color(1f, 0.3f, 0.38f),
            new Color(1f, 0.6f, 0.26f),
            new Color(0.45f, 1f, 0.5f),
            new Color(1f, 0.46f, 0.2f),
            new Color(0.74f, 0.46f, 1f),
            new Color(0.66f, 0.52f, 1f)
        };

        /// <summary>
        /// Procedural textures created on demand: the white pixel behind every fill, the vignette
        /// and the scanline tile. EnsureOverlays rebuilds the last two whenever they are null.
        /// </summary>
        Texture2D _white, _vignette, _scan;
        /// <summary>
        /// Unscaled time of the last window focus gain. Because it starts at -99, the
        /// quarter-second click guard in DrawLevelUp is already satisfied before any focus event
        /// arrives.
        /// </summary>
        static float _focusGainAt = -99f;

        /// <summary>
        /// Every rectangle in this class is this 1x1 white texture, tinted by Fill through
        /// GUI.color.
        /// </summary>
        Texture2D White
        {
            get
            {
                // Uses UnityEngine.Object's boolean test, which is false both for null and for a
                // destroyed texture, so a lost texture is recreated here instead of drawing
                // nothing.
                if (_white)
                {
                    return _white;
                }
                _white = new Texture2D(1, 1);
                _white.SetPixel(0, 0, Color.white);
                _white.Apply();
                return _white;
            }
        }

        /// <summary>
        /// Set by the first EnsureStyles call. After that the styles below are reused for the
        /// lifetime of this component.
        /// </summary>
        bool _stylesReady;
        /// <summary>
        /// Base styles by size. The C set are the same styles centred, and the wrap pair are the
        /// small size with word wrap on.
        /// </summary>
        GUIStyle _tiny, _small, _label, _big, _huge, _mid;
        GUIStyle _tinyC, _smallC, _labelC, _bigC, _hugeC, _midC;
        GUIStyle _wrap, _wrapDim;
        /// <summary>
        /// Width and height of the HUD's virtual screen: screen pixels divided by the scale factor.
        /// Every HUD panel positions itself against these, so a 2x scale on a 2560-wide screen
        /// gives a 1280-wide layout.
        /// </summary>
        float _vw, _vh;
        // _hudK: how much the in-run HUD has been magnified past its 1:1
        // pixel cells. 1 means no change. Every styled Label routes through
        // Lbl() below so the magnification is one switch, not a separate
        // size at every call site.
        float _hudK = 1f;

        /// <summary>
        /// Must run inside OnGUI, because Make copies GUI.skin.label and Unity only allows GUI
        /// calls there. The flag means all fourteen styles are built once rather than on every GUI
        /// event.
        /// </summary>
        void EnsureStyles()
        {
            if (_stylesReady)
            {
                return;
            }
            _stylesReady = true;

            // Logs the font state once, when the styles are first built. FontState also loads the
            // fonts if nothing has yet.
            Trace.Log("FONTS " + FontState());

            // Sizes are GUI points before any HUD magnification. _tiny and _small use the body
            // face, and the larger four pass display=true to get the display face.
            _tiny = Make(10, FontStyle.Normal, Dim);
            _small = Make(13, FontStyle.Normal, Text);
            _label = Make(15, FontStyle.Normal, Text, true);
            _big = Make(28, FontStyle.Normal, Text, true);
            _mid = Make(21, FontStyle.Normal, Text, true);
            _huge = Make(50, FontStyle.Normal, Text, true);

            // Each centred variant copies its base style, font and colour included, and changes
            // only the alignment.
            _tinyC = Clone(_tiny, TextAnchor.MiddleCenter);
            _smallC = Clone(_small, TextAnchor.MiddleCenter);
            _labelC = Clone(_label, TextAnchor.MiddleCenter);
            _bigC = Clone(_big, TextAnchor.MiddleCenter);
            _midC = Clone(_mid, TextAnchor.MiddleCenter);
            _hugeC = Clone(_huge, TextAnchor.MiddleCenter);
            _wrap = Clone(_small, TextAnchor.UpperLeft);
            _wrap.wordWrap = true;
            // _wrapDim is top-centred rather than top-left and has its text colour overridden to
            // Dim.
            _wrapDim = Clone(_small, TextAnchor.UpperCenter);
            _wrapDim.wordWrap = true;
            _wrapDim.normal.textColor = Dim;
        }

        // Two font families, two roles: a condensed display face for
        // headings and a clean body face for the rest.
        static Font _display, _body;
        /// <summary>
        /// Static, so fonts are loaded once per process and a missing font stays missing for the
        /// whole session.
        /// </summary>
        static bool _fontsTried;

        /// <summary>
        /// Returns a one-line diagnostic that names each loaded font or says MISSING. Calling it
        /// loads the fonts if no style has done so yet.
        /// </summary>
        public static string FontState()
        {
            LoadFonts();
            return (_display != null ? "display=" + _display.name : "display=MISSING")
                + " " + (_body != null ? "body=" + _body.name : "body=MISSING");
        }

        /// <summary>
        /// Resources.Load returns null when no asset of that type sits at the path under a
        /// Resources folder. Either field can therefore stay null, and every consumer checks before
        /// assigning.
        /// </summary>
        static void LoadFonts()
        {
            if (_fontsTried)
            {
                return;
            }
            _fontsTried = true;
            _display = Resources.Load<Font>("Fonts/ChakraPetch-SemiBold");
            _body = Resources.Load<Font>("Fonts/Barlow-Regular");
            // A silent fallback to the default font is how a font ships
            // without anyone noticing it never applied.
            if (_display == null)
            {
                Debug.LogWarning("[MELTAVIK] display font missing");
            }
            if (_body == null)
            {
                Debug.LogWarning("[MELTAVIK] body font missing");
            }
        }

        /// <summary>
        /// Builds a label style from the active skin with the given size, style and colour, and
        /// turns rich text on. If the requested face failed to load, the skin's font is kept, so
        /// text still renders in the default face. Must be called during OnGUI.
        /// </summary>
        public static GUIStyle Make(int size, FontStyle style, Color col, bool display = false)
        {
            LoadFonts();
            GUIStyle s = new GUIStyle(GUI.skin.label);
            s.fontSize = size;
            s.fontStyle = style;
            s.normal.textColor = col;
            s.richText = true;
            Font f = display ? _display : _body;
            if (f != null)
            {
                s.font = f;
            }
            return s;
        }

        /// <summary>
        /// GUIStyle's copy constructor produces an independent style. Callers rely on this to
        /// change size or colour on a clone without touching the cached original.
        /// </summary>
        public static GUIStyle Clone(GUIStyle src, TextAnchor anchor)
        {
            GUIStyle s = new GUIStyle(src);
            s.alignment = anchor;
            return s;
        }

        // Height a label needs at its current width.
        public static float Measure(GUIStyle st, string text, float width)
        {
            if (st == null)
            {
                return 0f;
            }
            // The width is raised to at least 1, so zero or negative widths still measure, and
            // null text measures as empty. The height reflects wrapping only if the style has
            // wordWrap on.
            return st.CalcHeight(new GUIContent(text ?? string.Empty), Mathf.Max(1f, width));
        }

        // Text that fits its box is left to the style's own alignment. Text
        // that comes out taller than its box gets a box of its measured
        // height, grown around the same anchor: middle rows about the
        // centre, lower rows up from the bottom, upper rows down from the top.
        public static Rect TextRect(Rect r, GUIStyle st, string text)
        {
            // Example: a middle-anchored rect 20 tall whose text measures 32 returns y - 6 with
            // height 32, overflowing 6 above and 6 below. Text that fits returns r unchanged.
            float h = Measure(st, text, r.width);
            if (h <= r.height)
            {
                return r;
            }
            switch (st.alignment)
            {
                case TextAnchor.MiddleLeft:
                case TextAnchor.MiddleCenter:
                case TextAnchor.MiddleRight:
                    return new Rect(r.x, r.y + (r.height - h) * 0.5f, r.width, h);
                // Lower anchors keep the bottom edge at r.yMax and grow upward.
                case TextAnchor.LowerLeft:
                case TextAnchor.LowerCenter:
                case TextAnchor.LowerRight:
                    return new Rect(r.x, r.yMax - h, r.width, h);
                // Upper anchors, and any alignment not listed, keep the top edge and grow
                // downward.
                default:
                    return new Rect(r.x, r.y, r.width, h);
            }
        }

        /// <summary>
        /// Returns the rect actually drawn, which may be taller than r, so a caller can place the
        /// next content below the real text.
        /// </summary>
        Rect DrawText(Rect r, string text, GUIStyle st)
        {
            Rect dr = TextRect(r, st, text);
            GUI.Label(dr, text, st);
            return dr;
        }

        /// <summary>
        /// GUI.color is reset afterwards. Without the reset, every later texture and label on the
        /// same pass would carry this tint.
        /// </summary>
        void Fill(Rect r, Color c)
        {
            GUI.color = c;
            GUI.DrawTexture(r, White);
            GUI.color = Color.white;
        }

        /// <summary>
        /// The border sits inside r: top, bottom, left and right strips, each t thick, overlapping
        /// at the corners.
        /// </summary>
        void Bordered(Rect r, Color border, float t = 1f)
        {
            Fill(new Rect(r.x, r.y, r.width, t), border);
            Fill(new Rect(r.x, r.y + r.height - t, r.width, t), border);
            Fill(new Rect(r.x, r.y, t, r.height), border);
            Fill(new Rect(r.x + r.width - t, r.y, t, r.height), border);
        }

        /// <summary>
        /// The fraction is clamped to 0..1, so callers pass raw ratios such as Chaos / Breach. An
        /// overfull value draws a full bar and a negative one draws only the track.
        /// </summary>
        void Bar(Rect r, float t, Color fill)
        {
            Fill(r, Track);
            Fill(new Rect(r.x, r.y, r.width * Mathf.Clamp01(t), r.height), fill);
        }

        /// <summary>
        /// Floors both parts: 125.7 gives m = 2, s = 5 and "02:05". At 100 minutes or more the
        /// minutes take three digits.
        /// </summary>
        static string Clock(float t)
        {
            int m = Mathf.FloorToInt(t / 60f);
            int s = Mathf.FloorToInt(t - m * 60f);
            return m.ToString("00") + ":" + s.ToString("00");
        }

        // Direct mouse input rather than GUI.Button. Unity's GUI controls only
        // register a click on MouseUp while the control still holds hot focus,
        // and the hot control is acquired on MouseDown - so any Update/OnGUI
        // ordering or focus loss in between leaves the button drawn but dead.
        // Reading the mouse position ourselves removes that whole class of
        // failure: a left press is a press.
        static bool Clicked(Rect r)
        {
            // A modal pane above this view owns the mouse. Without this, the
            // click that closes the pane also lands on whatever it sat over.
            if (UiState.Blocking)
            {
                return false;
            }
            Event e = Event.current;
            // Only a left-button MouseDown inside r counts, so a click fires on the press event.
            // Callers then call Use on the event so later controls on the same pass don't also
            // take it.
            return e != null && e.type == EventType.MouseDown && e.button == 0 && r.Contains(e.mousePosition);
        }

        /// <summary>
        /// Follows the same blocking rule as Clicked. It is true on any event type while the
        /// pointer is inside r, so hover styling works on both layout and repaint passes.
        /// </summary>
        static bool Hovering(Rect r)
        {
            if (UiState.Blocking)
            {
                return false;
            }
            Event e = Event.current;
            return e != null && r.Contains(e.mousePosition);
        }

        /// <summary>
        /// Called from DrawScreenFx on every HUD pass, and builds each overlay only while it is
        /// null.
        /// </summary>
        void EnsureOverlays()
        {
            if (_vignette == null)
            {
                _vignette = MakeVignette(192);
            }
            if (_scan == null)
            {
                _scan = MakeScanlines();
            }
        }

        /// <summary>
        /// Builds an S x S alpha map (192 here). Traced: the centre has d = 0 and alpha 0; an edge
        /// midpoint has d = 0.72, t ≈ 0.32, smoothstep ≈ 0.25 and alpha ≈ 0.20; a corner has d ≈
        /// 1.02, t ≈ 0.80, smoothstep ≈ 0.90 and alpha ≈ 0.73. Clamp wrap stops bilinear sampling
        /// at the edges from blending in the opposite side.
        /// </summary>
        static Texture2D MakeVignette(int S)
        {
            Texture2D t = new Texture2D(S, S, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            Color32[] px = new Color32[S * S];
            float mid = S * 0.5f;
            for (int y = 0; y < S; y++)
            {
                for (int x = 0; x < S; x++)
                {
                    // Normalised coordinates run from about -1 to 1 and sample pixel centres. The
                    // 0.72 factor brings the corner radius of √2 down to just over 1.
                    float nx = (x + 0.5f - mid) / mid;
                    float ny = (y + 0.5f - mid) / mid;
                    float d = Mathf.Sqrt(nx * nx + ny * ny) * 0.72f;
                    float a = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((d - 0.52f) / 0.62f)) * 0.82f;
                    px[y * S + x] = new Color(0f, 0f, 0.010f, a);
                }
            }
            t.SetPixels32(px);
            t.Apply(false, false);
            return t;
        }

        // A repeat texcoord is a tile count: 0.5 wide by 0.25 tall puts this
        // 2x4 pattern on a 4 px vertical / 8 px horizontal cell.
        static Texture2D MakeScanlines()
        {
            // Eight texels where i/2 gives the row. Indexes 0 and 1 (row 0) get alpha 0.13 and
            // rows 1 to 3 stay clear, so one texel row in four is darkened. Point filtering keeps
            // that stripe's edges hard.
            Texture2D t = new Texture2D(2, 4, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Repeat;
            t.filterMode = FilterMode.Point;
            Color32[] px = new Color32[8];
            for (int i = 0; i < 8; i++)
            {
                int row = i / 2;
                px[i] = row == 0 ? new Color(0f, 0f, 0f, 0.13f) : new Color(0f, 0f, 0f, 0f);
            }
            t.SetPixels32(px);
            t.Apply(false, false);
            return t;
        }

        // Vignette and scanlines over the whole HUD space.
        void DrawScreenFx()
        {
            // Drawn first on the HUD path so every panel sits above it. GUI.color is set to white
            // on both sides so a leftover tint can't colour the overlays or what follows.
            EnsureOverlays();
            GUI.color = Color.white;
            GUI.DrawTexture(new Rect(0f, 0f, _vw, _vh), _vignette);
            // With Repeat wrap, a texcoord rect larger than 1 tiles the pattern that many times.
            // Because the tile counts come from _vw and _vh, stripe spacing follows HUD units
            // rather than raw pixels.
            GUI.DrawTextureWithTexCoords(new Rect(0f, 0f, _vw, _vh), _scan,
                new Rect(0f, 0f, _vw * 0.5f, _vh * 0.25f));
            GUI.color = Color.white;
        }

        // Card rectangles for the level-up offer: one centred row.
        public static Rect[] CardRects(int n, float screenW, float screenH, float ch = 172f)
        {
            // Cards are 272 wide with 24-unit gaps, a pitch of 296. For n = 3 the row is 864 wide;
            // on a 1280-wide screen x0 = 208, giving cards at 208, 504 and 800. The row is centred
            // vertically on ch, and n = 0 returns an empty array.
            float cols = n * 272f + (n - 1) * 24f;
            float x0 = (screenW - cols) * 0.5f;
            float y = screenH * 0.5f - ch * 0.5f;
            Rect[] r = new Rect[n];
            for (int i = 0; i < n; i++)
            {
                r[i] = new Rect(x0 + i * 296f, y, 272f, ch);
            }
            return r;
        }

        /// <summary>
        /// Unity calls this when the window gains or loses focus. A gain records the time so
        /// DrawLevelUp can ignore clicks for a quarter second afterwards; a loss is only logged.
        /// </summary>
        void OnApplicationFocus(bool hasFocus)
        {
            if (hasFocus)
            {
                _focusGainAt = Time.unscaledTime;
            }
            Trace.Log("focus=" + hasFocus + " t=" + Time.unscaledTime.ToString("0.00"));
        }

        /// <summary>
        /// Recomputed every Update. It is true while the forge view is selected and the run state
        /// is Hangar, and also whenever no RunManager exists.
        /// </summary>
        public static bool ForgeOpen;
        /// <summary>
        /// Parsed once into _view, case-insensitively. A null or unmatched string leaves _view at
        /// Hub, because TryParse writes the default value when it fails.
        /// </summary>
        public static string QaStartView;
        HangarView _view;
        /// <summary>
        /// Selected forge branch tab. It is only ever set from the tab loop, so it stays in 0..2
        /// and starts at 0.
        /// </summary>
        int _forgeTab;
        int _qaForgeLogW;
        int _qaForgeLogH;

        void Update()
        {
            RunManager rm = RunManager.I;
            // Applied on the first Update only, so later view changes made by clicks aren't
            // overwritten.
            if (!_qaViewApplied)
            {
                _qaViewApplied = true;
                Enum.TryParse(QaStartView, true, out _view);
            }
            ForgeOpen = _view == HangarView.Forge && (rm == null || rm.State == RunState.Hangar);
        }

        bool _qaViewApplied;

        /// <summary>
        /// Unity calls OnGUI several times per frame, once per GUI event such as layout, repaint
        /// and input. Everything below redraws on each pass, and Clicked sees the MouseDown pass.
        /// </summary>
        void OnGUI()
        {
            RunManager rm = RunManager.I;
            if (rm == null)
            {
                return;
            }
            GUI.depth = 0;
            Event ev = Event.current;
            // Logs every mouse press with position, run state and time, before any control can
            // consume it.
            if (ev != null && ev.type == EventType.MouseDown)
            {
                Trace.Log("MouseDown btn=" + ev.button + " at " + ev.mousePosition.x.ToString("0") + "," + ev.mousePosition.y.ToString("0") + " state=" + rm.State + " t=" + Time.unscaledTime.ToString("0.00"));
            }

            // One scale for the hangar and the in-run HUD both.
            EnsureStyles();
            // The same call LayoutHub and LayoutBranch make, so the hangar and the HUD agree on
            // one scale. _vw and _vh then become the HUD's virtual screen.
            float k = VfUi.Scale(Screen.width, Screen.height, 2.6f);
            VfUi.UseScale(k);
            _vw = Screen.width / k;
            _vh = Screen.height / k;
            _hudK = k;

            // The hangar returns before GUI.matrix is touched. Its layout works in real screen
            // pixels with k multiplied into every rect, not through the matrix.
            if (rm.State == RunState.Hangar)
            {
                DrawHangar(rm);
                return;
            }

            // The matrix is saved here and restored at the end, so the scale doesn't leak into
            // other scripts' OnGUI or the next event pass.
            Matrix4x4 hudSaved = GUI.matrix;
            // Below this threshold the scale is treated as 1 and the matrix is left alone.
            if (k > 1.001f)
            {
                GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(k, k, 1f));
            }
            DrawScreenFx();

            // Muting is reversible and a player's choice, so it is shown in
            // one place, in the colour that means "look here".
            if (SoundManager.Muted)
            {
                // The style is cloned per call so the shared _tiny keeps its Dim colour.
                GUIStyle mt = Clone(_tiny, TextAnchor.UpperRight);
                mt.normal.textColor = Red;
                Lbl(new Rect(_vw - 214f, 12f, 194f, 16f), "AUDIO MUTED   [M]", mt);
            }

            // Call order is paint order. Panels come first, then the bar over the ship, then the
            // extraction prompts and toasts, and the level-up scrim last so it covers all of them.
            DrawTopBar(rm);
            DrawShipHull(rm);
            DrawLevelBar(rm);
            DrawDash(rm);
            DrawExtraction(rm);
            DrawRecoverToast(rm);
            // DrawIntroHint fades itself out between 12 and 16 seconds; this gate stops drawing it
            // once it is fully transparent.
            if (rm.State == RunState.Running && rm.RunTime < 16f)
            {
                DrawIntroHint(rm);
            }

            if (rm.State == RunState.LevelUp)
            {
                DrawLevelUp(rm);
            }

            GUI.matrix = hudSaved;
        }

        // Every styled label in the in-run HUD goes through here. At 1:1 it
        // is a plain Label; at magnification the style is duplicated at the
        // scaled size and drawn in unscaled screen space.
        void Lbl(Rect r, string text, GUIStyle style)
        {
            // At 1:1, or with a null style, this is a plain Label under whatever matrix is
            // current.
            if (_hudK <= 1.001f || style == null)
            {
                GUI.Label(r, text, style);
                return;
            }
            // Example at k = 2: a size-10 style becomes 20, and a rect at (22, 22, 300, 16) is
            // drawn at (44, 44, 600, 32). The text is laid out at its real pixel size instead of
            // having glyphs stretched by the matrix.
            GUIStyle big = Clone(style, style.alignment);
            big.fontSize = Mathf.Max(1, Mathf.RoundToInt(style.fontSize * _hudK));
            // The matrix is restored straight after, so the following Fill and Bar calls are again
            // drawn under the HUD scale.
            Matrix4x4 m = GUI.matrix;
            GUI.matrix = Matrix4x4.identity;
            GUI.Label(new Rect(r.x * _hudK, r.y * _hudK, r.width * _hudK, r.height * _hudK), text, big);
            GUI.matrix = m;
        }

        /// <summary>
        /// Three fixed-size panels across the top: hull on the left, time and chaos centred on _vw,
        /// salvage on the right.
        /// </summary>
        void DrawTopBar(RunManager rm)
        {
            PlayerController p = PlayerController.I;

            Rect a = new Rect(22f, 22f, 300f, 76f);
            Fill(a, PanelCol);
            Bordered(a, new Color(Cyan.r, Cyan.g, Cyan.b, 0.22f), 1f);
            Lbl(new Rect(a.x + 14f, a.y + 9f, 260f, 16f), "HULL INTEGRITY", _tiny);
            // Raising MaxHp to at least 1 avoids division by zero. With no player the bar is empty
            // and the readout is "-". The bar turns red at 35% or below.
            float hp = p != null ? p.Hp / Mathf.Max(1f, p.MaxHp) : 0f;
            Bar(new Rect(a.x + 14f, a.y + 30f, 272f, 13f), hp, hp > 0.35f ? Cyan : Red);
            Lbl(new Rect(a.x + 14f, a.y + 47f, 272f, 20f), p != null ? Mathf.CeilToInt(p.Hp) + " / " + Mathf.CeilToInt(p.MaxHp) : "-", _small);

            // Fire rate and bolt count, amber while overclocked.
            if (p != null)
            {
                // The bolt count is clamped to 1..9 for display only; the player's real value is
                // not changed.
                GUIStyle stat = Clone(_tiny, TextAnchor.UpperLeft);
                stat.fontSize = 10;
                stat.normal.textColor = p.Overclocked ? Amber : Dim;
                Lbl(new Rect(a.x + 150f, a.y + 50f, 134f, 16f),
                    p.CurrentRate.ToString("0.0") + "/s  ·  " + Mathf.Clamp(p.Projectiles, 1, 9) + " BOLT", stat);
            }

            // Time and Chaos share one panel: they are the same fact - how
            // long you have stayed.
            Rect t = new Rect((_vw - 320f) * 0.5f, 22f, 320f, 76f);
            Fill(t, PanelCol);
            Bordered(t, new Color(Violet.r, Violet.g, Violet.b, 0.22f), 1f);
            Lbl(new Rect(t.x + 14f, t.y + 9f, 140f, 16f), "RUN TIME", _tiny);
            Lbl(new Rect(t.x + 14f, t.y + 26f, 140f, 34f), Clock(rm.RunTime), _big);

            // Chaos at 55 or more before the warden appears turns amber. After the warden spawns
            // the bar is drawn full and violet whatever Chaos holds.
            bool spiking = !rm.WardenSpawned && rm.Chaos >= 55f;
            Color chaosCol = rm.WardenSpawned ? Violet : spiking ? Amber : Violet;
            Lbl(new Rect(t.x + 158f, t.y + 9f, 150f, 16f), rm.WardenSpawned ? "BREACH: LIVE" : "CHAOS", _tiny);
            Bar(new Rect(t.x + 158f, t.y + 34f, 148f, 11f),
                rm.WardenSpawned ? 1f : rm.Chaos / RunManager.Breach, chaosCol);
            Lbl(new Rect(t.x + 158f, t.y + 47f, 148f, 18f),
                rm.WardenSpawned ? "WARDEN HUNTING" : Mathf.CeilToInt(rm.Chaos) + " / " + Mathf.RoundToInt(RunManager.Breach), _tiny);

            Rect s = new Rect(_vw - 274f - 22f, 22f, 274f, 76f);
            Fill(s, PanelCol);
            Bordered(s, new Color(Amber.r, Amber.g, Amber.b, 0.25f), 1f);
            Lbl(new Rect(s.x + 14f, s.y + 9f, 240f, 16f), "SALVAGE CARRIED", _tiny);
            Lbl(new Rect(s.x + 14f, s.y + 24f, 240f, 40f), Economy.Format(rm.SalvageCarried), _big);
            // The consequence of the carried number.
            Lbl(new Rect(s.x + 14f, s.y + 58f, 240f, 16f), "LOST IF YOU DIE", _tiny);
        }

        // In-run health, positioned over the ship rather than only at the
        // top of the screen. A bar in the world stays where a player is
        // already looking.
        void DrawShipHull(RunManager rm)
        {
            PlayerController p = PlayerController.I;
            // Drawn only while the run is running. The camera falls back to Camera.main when the
            // bootstrap is absent.
            if (p == null || !rm.IsRunning)
            {
                return;
            }
            Camera cam = GameBootstrap.I != null ? GameBootstrap.I.Cam : Camera.main;
            if (cam == null)
            {
                return;
            }

            // The bar is anchored 1.75 world units above the player's pivot, then lifted a further
            // 30 HUD units.
            Vector3 world = p.transform.position + Vector3.up * 1.75f;
            Vector3 sp = cam.WorldToScreenPoint(world);
            // z is depth along the camera's forward axis. At 0.05 or less the point is at or
            // behind the camera, where the projected x and y would be mirrored.
            if (sp.z <= 0.05f)
            {
                return;
            }

            float w = 104f;
            float h = 8f;
            // WorldToScreenPoint has its origin at the bottom-left and GUI at the top-left, hence
            // the flip. ScreenToGUIPoint then maps through the current GUI.matrix into HUD units,
            // the same space as _vw and _vh.
            Vector2 gp = GUIUtility.ScreenToGUIPoint(new Vector2(sp.x, Screen.height - sp.y));
            float x = gp.x - w * 0.5f;
            float y = gp.y - 30f;
            // Culled when off the HUD. Allowing x down to -w lets a bar hanging partly off the
            // left edge still draw.
            if (x < -w || x > _vw || y < 0f || y > _vh)
            {
                return;
            }

            float frac = Mathf.Clamp01(p.Hp / Mathf.Max(1f, p.MaxHp));
            // These thresholds differ from the top bar: cyan above 55%, amber above 28%, red at
            // 28% or below.
            Color col = frac > 0.55f ? Cyan : frac > 0.28f ? Amber : Red;
            Fill(new Rect(x - 2f, y - 2f, w + 4f, h + 4f), new Color(0.02f, 0.03f, 0.05f, 0.85f));
            Bordered(new Rect(x - 2f, y - 2f, w + 4f, h + 4f), new Color(col.r, col.g, col.b, 0.55f), 1f);
            Fill(new Rect(x, y, w, h), new Color(1f, 1f, 1f, 0.07f));
            Fill(new Rect(x, y, w * frac, h), col);
            // Three dark ticks at 25, 50 and 75% split the bar into quarters.
            for (int i = 1; i < 4; i++)
            {
                Fill(new Rect(x + w * (i / 4f), y, 1f, h), new Color(0f, 0f, 0f, 0.35f));
            }

            // The overclock rate sits in the same place the bar is.
            if (p.Overclocked)
            {
                GUIStyle oc = Clone(_tinyC, TextAnchor.MiddleCenter);
                oc.fontSize = 10;
                oc.normal.textColor = Amber;
                Lbl(new Rect(x - 40f, y - 16f, w + 80f, 14f),
                    "OVERCLOCK " + p.CurrentRate.ToString("0.0") + "/s", oc);
            }
        }

        void DrawLevelBar(RunManager rm)
        {
            float w = 250f;
            Rect a = new Rect(22f, _vh - 84f, w, 62f);
            Fill(a, PanelCol);
            Bordered(a, new Color(Cyan.r, Cyan.g, Cyan.b, 0.20f), 1f);
            Lbl(new Rect(a.x + 12f, a.y + 8f, 120f, 16f), "AUGMENT LV " + rm.Level, _tiny);
            Lbl(new Rect(a.x + 140f, a.y + 8f, 100f, 16f), rm.ChosenUpgrades + " INSTALLED", _tiny);
            Bar(new Rect(a.x + 12f, a.y + 28f, w - 24f, 10f), rm.XpNext > 0f ? rm.Xp / rm.XpNext : 0f, Cyan);
            Lbl(new Rect(a.x + 12f, a.y + 41f, w - 24f, 16f), Mathf.FloorToInt(rm.Xp) + " / " + Mathf.FloorToInt(rm.XpNext) + " XP", _tiny);
        }

        void DrawDash(RunManager rm)
        {
            PlayerController p = PlayerController.I;
            if (p == null)
            {
                return;
            }
            float w = 200f;
            Rect a = new Rect(_vw - w - 22f, _vh - 84f, w, 62f);
            Fill(a, PanelCol);
            Bordered(a, new Color(1f, 1f, 1f, 0.12f), 1f);
            Lbl(new Rect(a.x + 12f, a.y + 8f, 150f, 16f), "PHASE DASH", _tiny);
            // Raising the cooldown to at least 0.01 avoids division by zero. Example: cooldown 2
            // with 0.5 remaining gives 0.75, a dim bar and "CHARGING". Only at exactly 1 does it
            // turn cyan and read READY.
            float frac = 1f - Mathf.Clamp01(p.DashCooldownRemaining / Mathf.Max(0.01f, p.DashCooldown));
            Bar(new Rect(a.x + 12f, a.y + 28f, w - 24f, 10f), frac, frac >= 1f ? Cyan : Dim);
            Lbl(new Rect(a.x + 12f, a.y + 41f, w - 24f, 16f), frac >= 1f ? "SPACE  READY" : "SPACE  CHARGING", _tiny);
        }

        void DrawExtraction(RunManager rm)
        {
            ExtractionZone ex = GameBootstrap.I != null ? GameBootstrap.I.Extraction : null;
            if (ex == null || !rm.IsRunning)
            {
                return;
            }
            // The one-line window status is drawn on every running frame, above whichever of the
            // three prompts below applies.
            DrawWindowStatus(ex, rm);

            float w = 460f;
            float centreY = _vh - 168f;
            Rect a = new Rect((_vw - w) * 0.5f, centreY, w, 74f);

            // Three cases: extracting, standing on the pad (open or shut),
            // or elsewhere, where the distance and window state are shown.
            if (ex.Progress > 0.001f)
            {
                // Progress above 0.001 takes precedence over the other cases, so the extraction
                // bar stays up even if PlayerInside has gone false while progress remains. A
                // progress of 0.456 shows "46%".
                Fill(a, PanelCol);
                Bordered(a, new Color(Cyan.r, Cyan.g, Cyan.b, 0.85f), 2f);
                Lbl(new Rect(a.x, a.y + 10f, w, 18f), "EXTRACTING", _tinyC);
                Bar(new Rect(a.x + 24f, a.y + 34f, w - 48f, 16f), ex.Progress, Cyan);
                Lbl(new Rect(a.x, a.y + 54f, w, 16f),
                    Mathf.RoundToInt(ex.Progress * 100f) + "%  —  HOLD [E]", _tinyC);
            }
            else if (ex.PlayerInside)
            {
                if (ex.WindowOpen)
                {
                    // On the pad with the window open: a cyan-tinted panel with the extract prompt
                    // and the amount that would be banked.
                    Fill(a, new Color(0.031f, 0.102f, 0.122f, 0.92f));
                    Bordered(a, new Color(Cyan.r, Cyan.g, Cyan.b, 0.75f), 2f);
                    Lbl(new Rect(a.x, a.y + 16f, w, 24f), "HOLD  [E]  TO  EXTRACT", _midC);
                    Lbl(new Rect(a.x, a.y + 44f, w, 18f),
                        "BANK " + Economy.Format(rm.SalvageCarried) + " SALVAGE — OR WALK AWAY RICHER", _tinyC);
                }
                else
                {
                    // On the pad while the window is shut: a brown panel counting down to the next
                    // window.
                    Fill(a, new Color(0.102f, 0.06f, 0.03f, 0.92f));
                    Bordered(a, new Color(0.75f, 0.48f, 0.18f, 0.75f), 2f);
                    Lbl(new Rect(a.x, a.y + 16f, w, 24f), "PAD  OFFLINE  ·  WINDOW  IN  " + Mathf.CeilToInt(ex.UntilNext) + "s", _midC);
                    Lbl(new Rect(a.x, a.y + 44f, w, 18f), "THE DOCKING CLAMPS ONLY RELEASE DURING AN EXTRACTION WINDOW", _tinyC);
                }
            }
            else
            {
                // Distance is measured on the XZ plane, so height differences are ignored. With no
                // player it reads 0 m.
                float d = 0f;
                PlayerController p = PlayerController.I;
                if (p != null)
                {
                    d = Vector3.Distance(
                        new Vector3(p.transform.position.x, 0f, p.transform.position.z),
                        new Vector3(ex.transform.position.x, 0f, ex.transform.position.z));
                }

                // Open shows the time left; locked shows when it opens.
                string stamp = ex.WindowOpen
                    ? "OPEN  ·  " + Mathf.CeilToInt(ex.TimeLeft) + "s  ·  HOLD [E] TO EXTRACT"
                    : "LOCKED  ·  WINDOW IN " + Mathf.CeilToInt(ex.UntilNext) + "s";

                Lbl(new Rect(a.x, a.y + 20f, w, 20f),
                    "DOCKING PAD  ·  " + Mathf.RoundToInt(d) + "m  ·  " + stamp, _tinyC);
            }
        }

        // Above the docking prompt. One line, the same wording on every
        // screen: cyan while open (amber in its last 3 s), a blinking amber
        // when a window is about to open, grey while locked.
        static GUIStyle _windowStyle;
        /// <summary>
        /// The style is built lazily and kept as a static. Its text colour is rewritten on every
        /// call before drawing, so callers share one instance.
        /// </summary>
        void DrawWindowStatus(ExtractionZone ex, RunManager rm)
        {
            if (_windowStyle == null)
            {
                _windowStyle = new GUIStyle(_tinyC);
                _windowStyle.alignment = TextAnchor.MiddleCenter;
                _windowStyle.fontSize = 12;
            }

            float w = 520f;
            Rect r = new Rect((_vw - w) * 0.5f, _vh - 196f, w, 22f);

            string line;
            Color col;
            if (ex.WindowOpen)
            {
                line = "EXTRACTION WINDOW OPEN   ·   " + Mathf.CeilToInt(ex.TimeLeft) + "s";
                // In the last three seconds of an open window the line switches from cyan to
                // amber.
                col = ex.TimeLeft <= 3f ? new Color(1f, 0.72f, 0.28f) : new Color(0.36f, 0.96f, 1f);
            }
            else if (ex.WindowSoon)
            {
                line = "EXTRACTION WINDOW IN   " + Mathf.CeilToInt(ex.UntilNext) + "s";
                // sin(t·9) is positive for π/9 ≈ 0.35 s, then negative for as long, so the line
                // alternates bright and dark amber on a roughly 0.70 s cycle.
                col = Mathf.Sin(Time.unscaledTime * 9f) > 0f
                    ? new Color(1f, 0.72f, 0.28f)
                    : new Color(0.62f, 0.4f, 0.16f);
            }
            else
            {
                line = "EXTRACTION LOCKED   ·   NEXT WINDOW IN " + Mathf.CeilToInt(ex.UntilNext) + "s";
                col = new Color(0.42f, 0.55f, 0.66f);
            }

            _windowStyle.normal.textColor = col;
            Lbl(r, line, _windowStyle);
        }

        // Small and low, and fading out - not a banner.
        void DrawRecoverToast(RunManager rm)
        {
            PlayerController p = PlayerController.I;
            // Nothing is drawn unless there is a player with a positive RecoverNotice.
            if (p == null || p.RecoverNotice <= 0f)
            {
                return;
            }
            // At 0.7 or more both lines are fully opaque; at 0.35 they are at half alpha.
            float fade = Mathf.Clamp01(p.RecoverNotice / 0.7f);
            GUIStyle gt = Clone(_tinyC, TextAnchor.MiddleCenter);
            gt.fontSize = 13;
            gt.normal.textColor = new Color(Cyan.r, Cyan.g, Cyan.b, fade);
            Lbl(new Rect(0f, _vh * 0.34f, _vw, 20f), "RETURNED TO DECK", gt);
            GUIStyle gs = Clone(_tinyC, TextAnchor.MiddleCenter);
            gs.fontSize = 10;
            gs.normal.textColor = new Color(Dim.r, Dim.g, Dim.b, fade);
            Lbl(new Rect(0f, _vh * 0.34f + 20f, _vw, 16f),
                "PRESS R ANY TIME YOU ARE STUCK", gs);
        }

        // Controls, shortly after deploy and then out of the way.
        void DrawIntroHint(RunManager rm)
        {
            // Alpha is 1 until 12 s of run time, 0.5 at 14 s and 0 at 16 s. The clamp keeps it at
            // 1 earlier in the run.
            float a = Mathf.Clamp01(1f - (rm.RunTime - 12f) / 4f);
            float w = 640f;
            Rect r = new Rect((_vw - w) * 0.5f, 112f, w, 54f);
            Fill(r, new Color(0.02f, 0.03f, 0.05f, 0.55f * a));
            GUIStyle g = Clone(_tinyC, TextAnchor.MiddleCenter);
            g.normal.textColor = new Color(Dim.r, Dim.g, Dim.b, a);
            Lbl(new Rect(r.x, r.y + 8f, w, 18f),
                "WASD MOVE  ·  SPACE DASH  ·  MOUSE AIM  ·  AUTO-FIRE  ·  ESC MENU  ·  F8 REPORT", g);
            Lbl(new Rect(r.x, r.y + 28f, w, 18f),
                "GREED IS THE ONLY ENEMY YOU CARRY BACK", g);
        }

        /// <summary>
        /// Any rarity other than Common or Rare takes the relic colour here and the RELIC name
        /// below.
        /// </summary>
        static Color RarityColor(Rarity r)
        {
            switch (r)
            {
                case Rarity.Common:
                    return new Color(0.660f, 0.740f, 0.820f);
                case Rarity.Rare:
                    return Cyan;
                default:
                    return new Color(0.860f, 0.620f, 1.000f);
            }
        }

        static string RarityName(Rarity r)
        {
            switch (r)
            {
                case Rarity.Common:
                    return "COMMON";
                case Rarity.Rare:
                    return "RARE";
                default:
                    return "RELIC";
            }
        }

        /// <summary>
        /// Draws a cyan-framed button whose label is vertically centred by measurement. A left
        /// press inside it consumes the event, plays the click sound and returns true for that one
        /// event; any other pass returns false.
        /// </summary>
        bool Button(Rect r, string label)
        {
            bool hover = Hovering(r);
            Fill(r, hover ? new Color(0.09f, 0.20f, 0.23f, 0.95f) : new Color(0.03f, 0.06f, 0.08f, 0.78f));
            Bordered(r, hover ? Cyan : new Color(Cyan.r, Cyan.g, Cyan.b, 0.45f), hover ? 2.5f : 1f);
            GUIStyle ss = Clone(_midC, TextAnchor.MiddleCenter);
            // An idle control pulses rather than sitting at full brightness.
            float pulse = hover ? 1f : 0.55f + Mathf.Sin(Time.unscaledTime * 3.4f) * 0.30f;
            ss.normal.textColor = new Color(Cyan.r, Cyan.g, Cyan.b, pulse);
            // The label is measured and placed in the vertical middle of the rect.
            float lh = Measure(ss, label, r.width);
            GUI.Label(new Rect(r.x, r.y + (r.height - lh) * 0.5f, r.width, lh), label, ss);
            if (Clicked(r))
            {
                if (Event.current != null)
                {
                    Event.current.Use();
                }
                SoundManager.PlayClick();
                return true;
            }
            return false;
        }

        // ---- Hub ------------------------------------------------------------
        //
        // Hub geometry is computed once, and both the drawing and the input
        // read the same rectangles.
        public struct HubGeom
        {
            /// <summary>
            /// The k the rects were built with, so drawing code scales fonts and offsets by the
            /// same factor.
            /// </summary>
            public float Scale;
            public Rect Kicker;
            public Rect Title;
            public Rect Subtitle;
            public Rect Purse;
            // the three consoles, in order: FORGE, LOADOUT, CODEX
            public Rect[] Console;
            /// <summary>
            /// Each strip lies 20·k in from the console's sides and 34·k above its bottom.
            /// </summary>
            public Rect[] ConsoleBar; // a four-segment progress strip, one per console
            public Rect Deploy;
            public Rect Stats;

            // Hard clamp, not modulo: a bad index must never reach past the
            // array that the layout wrote.
            public Rect ConsoleAt(int i)
            {
                // Out-of-range indexes snap to the nearest end: 5 returns console 2 and -1 returns
                // console 0.
                return Console[Mathf.Clamp(i, 0, Console.Length - 1)];
            }
        }

        // Geometry shared by the forge, loadout and codex screens.
        public struct BranchGeom
        {
            public float Scale;
            public Rect Kicker;
            public Rect Title;
            public Rect Subtitle;
            public Rect Purse;
            public Rect[] Tab;
            public Rect[] Row;
            public Rect Back;
            public Rect Progress;
            public Rect Note;
            public Rect Deploy;
        }

        /// <summary>
        /// The values are explicit. Update's TryParse accepts these names case-insensitively and
        /// also numeric strings.
        /// </summary>
        enum HangarView
        {
            Hub = 0,
            Forge = 1,
            Loadout = 2,
            Codex = 3,
        }

        /// <summary>
        /// Every size is multiplied by k. Example at w = 1920 and k = 1: margin 48, gap 16, console
        /// width ≈ 597.3, consoles at x 48, 661.3 and 1274.7, spanning y 186 to 400. Stats sit at y
        /// 434, and Deploy is centred horizontally, 112 above the bottom.
        /// </summary>
        public static HubGeom LayoutHub(float w, float h)
        {
            float k = VfUi.Scale(w, h, 2.6f);
            float margin = 48f * k;

            HubGeom g = new HubGeom();
            g.Scale = k;
            g.Kicker = new Rect(margin, 34f * k, 420f * k, 18f * k);
            g.Title = new Rect(margin, 56f * k, 700f * k, 52f * k);
            g.Subtitle = new Rect(margin, 112f * k, 760f * k, 22f * k);
            g.Purse = new Rect(w - margin - 300f * k, 40f * k, 300f * k, 52f * k);

            float gap = 16f * k;
            // Three columns with two gaps fill the width between the margins.
            float cw = (w - margin * 2f - gap * 2f) / 3f;
            float consoleY = 186f * k;
            float consoleH = 214f * k;
            g.Console = new Rect[3];
            g.ConsoleBar = new Rect[3];
            for (int i = 0; i < 3; i++)
            {
                float x = margin + i * (cw + gap);
                g.Console[i] = new Rect(x, consoleY, cw, consoleH);
                g.ConsoleBar[i] = new Rect(x + 20f * k, consoleY + consoleH - 34f * k, cw - 40f * k, 4f * k);
            }

            g.Stats = new Rect(margin, consoleY + consoleH + 34f * k, w - margin * 2f, 44f * k);
            g.Deploy = new Rect(w * 0.5f - 190f * k, h - 112f * k, 380f * k, 64f * k);
            return g;
        }

        /// <summary>
        /// Tabs sit at 140·k and rows start at 200·k. At k = 1 the four rows start at 200, 302, 404
        /// and 506, and the last ends at 598. Back, Deploy and the progress and note lines share a
        /// band near the bottom.
        /// </summary>
        public static BranchGeom LayoutBranch(float w, float h)
        {
            float k = VfUi.Scale(w, h, 2.6f);
            float margin = 48f * k;

            BranchGeom g = new BranchGeom();
            g.Scale = k;
            g.Kicker = new Rect(margin, 30f * k, 420f * k, 18f * k);
            g.Title = new Rect(margin, 50f * k, 700f * k, 48f * k);
            g.Subtitle = new Rect(margin, 102f * k, 760f * k, 22f * k);
            g.Purse = new Rect(w - margin - 300f * k, 36f * k, 300f * k, 52f * k);

            float tabGap = 10f * k;
            float tabW = (w - margin * 2f - tabGap * 2f) / 3f;
            g.Tab = new Rect[3];
            for (int i = 0; i < 3; i++)
            {
                g.Tab[i] = new Rect(margin + i * (tabW + tabGap), 140f * k, tabW, 46f * k);
            }

            float rowGap = 10f * k;
            float rowH = 92f * k;
            float rowTop = 140f * k + 46f * k + 14f * k;
            g.Row = new Rect[4];
            for (int i = 0; i < 4; i++)
            {
                g.Row[i] = new Rect(margin, rowTop + i * (rowH + rowGap), w - margin * 2f, rowH);
            }

            g.Back = new Rect(margin, h - 78f * k, 150f * k, 44f * k);
            g.Deploy = new Rect(w - margin - 240f * k, h - 78f * k, 240f * k, 44f * k);
            g.Progress = new Rect(margin + 168f * k, h - 72f * k, 520f * k, 18f * k);
            g.Note = new Rect(margin + 168f * k, h - 52f * k, 720f * k, 18f * k);
            return g;
        }

        static Color BranchColour(int branch)
        {
            // Clamped before the cast, so index 0 is Bulwark (cyan), 1 is Armament (amber), and
            // anything else, including out-of-range values, gets violet.
            switch ((Branch)Mathf.Clamp(branch, 0, 2))
            {
                case Branch.Bulwark:
                    return Cyan;
                case Branch.Armament:
                    return Amber;
                default:
                    return Violet;
            }
        }

        void DrawHangar(RunManager rm)
        {
            // The background is drawn first so every screen paints over it. The hub layout is
            // computed on every view to get k; the other views build their own rects with
            // LayoutBranch.
            HangarBackground();
            HubGeom g = LayoutHub(Screen.width, Screen.height);
            float k = g.Scale;

            switch (_view)
            {
                case HangarView.Forge:
                    DrawForgeView(rm, k);
                    break;
                case HangarView.Loadout:
                    DrawLoadoutView(rm, k);
                    break;
                case HangarView.Codex:
                    DrawCodexView(rm, k);
                    break;
                default:
                    DrawHubView(rm, g, k);
                    break;
            }
        }

        // ---- The hangar as a ship's deck ----------------------------------
        //
        // A vertical wash texture, dark at the top and faintly tinted toward
        // the bottom.
        static Texture2D _bgTex;

        /// <summary>
        /// A 1-wide, 128-tall vertical gradient: row 0 gets the first colour and row 127 the darker
        /// second, with f = y/127. Clamp wrap stops the ends blending into each other when
        /// stretched.
        /// </summary>
        static void EnsureHangarTextures()
        {
            if (_bgTex == null)
            {
                _bgTex = new Texture2D(1, 128, TextureFormat.RGBA32, false);
                _bgTex.wrapMode = TextureWrapMode.Clamp;
                for (int y = 0; y < 128; y++)
                {
                    float f = y / 127f;
                    Color shade = Color.Lerp(
                        new Color(0.020f, 0.055f, 0.070f, 1f),
                        new Color(0.008f, 0.012f, 0.020f, 1f), f);
                    _bgTex.SetPixel(0, y, shade);
                }
                _bgTex.Apply();
            }
            EnsureRowWash();
        }

        // Idle every row is a near-invisible tint; under the cursor it lifts
        // to hot. Two cheap textures, swapped per frame.
        static Texture2D _rowTex, _rowHotTex;
        /// <summary>
        /// Both washes fade from left to right. Idle alpha runs 0.30 to 0.04 and hot runs 0.46 to
        /// 0.05, so the left edge of a row carries most of the tint.
        /// </summary>
        static void EnsureRowWash()
        {
            if (_rowTex == null)
            {
                _rowTex = new Texture2D(64, 1, TextureFormat.RGBA32, false);
                _rowTex.wrapMode = TextureWrapMode.Clamp;
                for (int x = 0; x < 64; x++)
                {
                    float t = x / 63f;
                    _rowTex.SetPixel(x, 0, new Color(0.10f, 0.13f, 0.17f, Mathf.Lerp(0.30f, 0.04f, t)));
                }
                _rowTex.Apply();
            }
            if (_rowHotTex == null)
            {
                _rowHotTex = new Texture2D(64, 1, TextureFormat.RGBA32, false);
                _rowHotTex.wrapMode = TextureWrapMode.Clamp;
                for (int x = 0; x < 64; x++)
                {
                    float t = x / 63f;
                    _rowHotTex.SetPixel(x, 0, new Color(0.16f, 0.24f, 0.28f, Mathf.Lerp(0.46f, 0.05f, t)));
                }
                _rowHotTex.Apply();
            }
        }

        void HangarBackground()
        {
            EnsureHangarTextures();
            // A full-screen near-black fill goes first. The gradient then covers the top 85%,
            // leaving the bottom strip plain.
            Fill(new Rect(0f, 0f, Screen.width, Screen.height), new Color(0.006f, 0.010f, 0.016f, 1f));

            // The texcoords are flipped vertically so the texture's row 0
            // lands at the bottom of the drawn rect.
            GUI.color = Color.white;
            GUI.DrawTextureWithTexCoords(new Rect(0f, 0f, Screen.width, Screen.height * 0.85f),
                _bgTex, new Rect(0f, 1f, 1f, -1f));
        }

        // A small label above a heading or card, in the display face.
        void Kicker(Rect r, string text, Color c, float k)
        {
            // The style is cloned per call with a size scaled by k. If the display face failed to
            // load, the clone keeps its own font.
            GUIStyle s = Clone(_tiny, TextAnchor.UpperLeft);
            s.fontSize = Mathf.RoundToInt(11f * k);
            s.normal.textColor = c;
            s.font = _display != null ? _display : s.font;
            DrawText(r, text, s);
        }

        // The bank: a credit readout in the corner of every hangar screen.
        void PurseBlock(Rect r, float k)
        {
            GUIStyle cap = Clone(_tiny, TextAnchor.UpperRight);
            cap.fontSize = Mathf.RoundToInt(10f * k);
            cap.normal.textColor = Dim;
            cap.font = _display != null ? _display : cap.font;
            // The caption's rect height is measured first, so DrawText never has to grow it.
            DrawText(new Rect(r.x, r.y, r.width, Measure(cap, "SALVAGE BANKED", r.width)),
                "SALVAGE BANKED", cap);

            GUIStyle sum = Clone(_label, TextAnchor.UpperRight);
            sum.fontSize = Mathf.RoundToInt(26f * k);
            int banked = Meta.Total;
            sum.normal.textColor = banked > 0 ? Amber : Dim;
            // Height is measured with "0" to get one line's height for the formatted amount. A
            // positive bank is amber and zero is dim.
            DrawText(new Rect(r.x, r.y + 14f * k, r.width, Measure(sum, "0", r.width)),
                Economy.Format(banked), sum);
        }

        // Starts a run from any hangar screen.
        void DeployButton(Rect r, RunManager rm, float k)
        {
            // On hover the drawn rect grows by 2 on each side, but the click is still tested
            // against the original r.
            bool hover = Hovering(r);
            Rect rr = hover
                ? new Rect(r.x - 2f, r.y - 2f, r.width + 4f, r.height + 4f)
                : r;
            Color prim = new Color(Cyan.r, Cyan.g, Cyan.b);
            Fill(rr, hover ? new Color(0.13f, 0.30f, 0.33f, 0.92f) : new Color(0.06f, 0.16f, 0.19f, 0.85f));
            Bordered(rr, hover ? Color.white : new Color(prim.r, prim.g, prim.b, 0.7f), hover ? 2f : 1f);
            GUIStyle cta = Clone(_label, TextAnchor.MiddleCenter);
            cta.fontSize = Mathf.RoundToInt(20f * k);
            cta.normal.textColor = hover ? Color.white : new Color(0.90f, 1.00f, 1.00f, 1f);
            // The label is measured and placed in the vertical middle of the rect.
            float lh = Measure(cta, "DEPLOY", rr.width);
            GUI.Label(new Rect(rr.x, rr.y + (rr.height - lh) * 0.5f, rr.width, lh), "DEPLOY", cta);
            if (Clicked(r))
            {
                // The player is reset before BeginRun. Once the run begins the state is no longer
                // Hangar, so the next OnGUI pass draws the HUD instead.
                SoundManager.PlayDeploy();
                if (PlayerController.I != null)
                {
                    PlayerController.I.ResetForRun();
                }
                rm.BeginRun();
            }
        }

        void BackButton(Rect r, float k)
        {
            bool hover = Hovering(r);
            Fill(r, hover ? new Color(0.09f, 0.14f, 0.18f, 0.95f) : new Color(0.04f, 0.06f, 0.09f, 0.9f));
            Bordered(r, hover ? Cyan : new Color(0.24f, 0.32f, 0.38f, 0.85f), 1f);
            GUIStyle st = Clone(_tiny, TextAnchor.MiddleCenter);
            st.fontSize = Mathf.RoundToInt(11f * k);
            st.normal.textColor = hover ? Text : Dim;
            st.font = _display != null ? _display : st.font;
            float lh = Measure(st, "< HANGAR", r.width);
            GUI.Label(new Rect(r.x, r.y + (r.height - lh) * 0.5f, r.width, lh), "< HANGAR", st);
            if (Clicked(r))
            {
                if (Event.current != null)
                {
                    Event.current.Use();
                }
                SoundManager.PlayClick();
                // Returns to the hub; the next Update then clears ForgeOpen.
                _view = HangarView.Hub;
            }
        }

        // The heading: kicker, title, subtitle and the purse.
        void ScreenHeading(Rect kickerR, Rect titleR, Rect subR, Rect purseR,
            string kicker, string title, string sub, float k)
        {
            // Builds the four-part header shared by every hangar screen: a dim kicker, a 40·k
            // title, a 12·k subtitle in the display face, and the bank readout at the top right.
            Kicker(kickerR, kicker, Dim, k);

            GUIStyle tt = Clone(_huge, TextAnchor.UpperLeft);
            tt.fontSize = Mathf.RoundToInt(40f * k);
            tt.normal.textColor = Text;
            DrawText(titleR, title, tt);

            GUIStyle sb = Clone(_tiny, TextAnchor.UpperLeft);
            sb.fontSize = Mathf.RoundToInt(12f * k);
            sb.normal.textColor = Dim;
            sb.font = _display != null ? _display : sb.font;
            DrawText(subR, sub, sb);

            PurseBlock(purseR, k);
        }

        void DrawHubView(RunManager rm, HubGeom g, float k)
        {
            ScreenHeading(g.Kicker, g.Title, g.Subtitle, g.Purse,
                "MELTAVIK", "THE HANGAR", "SPEND WHAT YOU BANKED  ·  THEN DEPLOY", k);

            // --- the three consoles
            // Cyan / violet / amber, one colour per console.
            Color[] tint = { Cyan, Violet, Amber };

            for (int i = 0; i < 3; i++)
            {
                Rect c = g.Console[i];
                bool hover = Hovering(c);
                // Tint index i matches ConsoleNames, ConsoleKickers and ConsoleBlurbs.
                Color tc = tint[i];
                Fill(c, hover
                    ? new Color(0.07f, 0.105f, 0.135f, 0.97f)
                    : new Color(0.038f, 0.052f, 0.07f, 0.97f));
                Bordered(c, hover ? Color.white : new Color(tc.r, tc.g, tc.b, 0.38f),
                    hover ? 2f : 1f);
                // The colour band says "this one" at a glance, before a
                // player has read either word.
                Fill(new Rect(c.x, c.y, c.width, 2f * k),
                    new Color(tc.r, tc.g, tc.b, hover ? 1f : 0.75f));

                Kicker(new Rect(c.x + 20f * k, c.y + 18f * k, c.width - 40f * k, 16f * k),
                    ConsoleKickers[i], new Color(tc.r, tc.g, tc.b, 0.9f), k);

                GUIStyle num = Clone(_tiny, TextAnchor.UpperRight);
                num.fontSize = Mathf.RoundToInt(10f * k);
                num.normal.textColor = Dim;
                num.font = _display != null ? _display : num.font;
                // Forge shows owned out of branches × tiers, loadout shows the owned tier count,
                // and codex a fixed contact count.
                string figure = i == 1
                    ? Meta.OwnedCount() + " TIERS"
                    : i == 0 ? Meta.OwnedCount() + " / " + (Meta.Branches.Length * Meta.TierCount)
                    : "6 CONTACTS";
                // Uses the same rect as the kicker but right-aligned, so both sit on one line at
                // opposite ends.
                DrawText(new Rect(c.x + 20f * k, c.y + 18f * k, c.width - 40f * k, 16f * k),
                    figure, num);

                GUIStyle nm = Clone(_mid, TextAnchor.UpperLeft);
                nm.fontSize = Mathf.RoundToInt(26f * k);
                nm.normal.textColor = Text;
                DrawText(new Rect(c.x + 20f * k, c.y + 62f * k, c.width - 40f * k, 30f * k * 1.4f),
                    ConsoleNames[i], nm);

                GUIStyle ds = Clone(_small, TextAnchor.UpperLeft);
                ds.fontSize = Mathf.RoundToInt(12.5f * k);
                ds.wordWrap = true;
                ds.normal.textColor = Dim;
                // The blurb's height is measured at the wrapped width so the label's rect fits all
                // of its lines.
                float dh = Measure(ds, ConsoleBlurbs[i], c.width - 40f * k);
                GUI.Label(new Rect(c.x + 20f * k, c.y + 100f * k, c.width - 40f * k, dh), ConsoleBlurbs[i], ds);

                // A four-segment strip on every console; the owned count is
                // taken out of the twelve tiers across all branches.
                Rect bar = g.ConsoleBar[i];
                int segs = 4;
                float gap = 5f * k;
                float segw = (bar.width - (segs - 1) * gap) / segs;
                // Lit segments are the owned count out of twelve, scaled to four and rounded: 5
                // owned gives 1.67, so 2 lit; 12 gives 4. The codex console always shows 3.
                int lit = i == 1
                    ? Mathf.RoundToInt(Meta.OwnedCount() / 12f * segs)
                    : i == 0 ? Mathf.RoundToInt(Meta.OwnedCount() / 12f * segs) : 3;
                for (int s = 0; s < segs; s++)
                {
                    Fill(new Rect(bar.x + s * (segw + gap), bar.y, segw, bar.height),
                        s < lit ? new Color(tc.r, tc.g, tc.b, 0.9f) : new Color(1f, 1f, 1f, 0.10f));
                }

                // A press anywhere on a console opens the view with the same index: 0 forge, 1
                // loadout, 2 codex.
                if (Clicked(c))
                {
                    if (Event.current != null)
                    {
                        Event.current.Use();
                    }
                    SoundManager.PlayClick();
                    _view = i == 0 ? HangarView.Forge : i == 1 ? HangarView.Loadout : HangarView.Codex;
                }
            }

            GUIStyle st = Clone(_tiny, TextAnchor.UpperLeft);
            st.fontSize = Mathf.RoundToInt(11f * k);
            st.normal.textColor = Dim;
            st.font = _display != null ? _display : st.font;
            DrawText(g.Stats,
                "RUNS " + Meta.Runs + "   ·   BEST HAUL " + Meta.Best.ToString("N0") + "   ·   TIERS OWNED " + Meta.OwnedCount() + " / " + (Meta.Branches.Length * Meta.TierCount), st);

            // Between the stats above and the deploy action below.
            DrawLeaderboardStrip(new Rect(g.Stats.x, g.Stats.y + 50f * k, g.Stats.width, 96f * k), k);
            // Drawn last, so the deploy button paints over the stats and leaderboard strip.
            DeployButton(g.Deploy, rm, k);
        }

        // All-time top five, full width under the hub stats.
        void DrawLeaderboardStrip(Rect area, float k)
        {
            // Asks Leaderboard for the ALL board on every pass. What is shown below depends only
            // on its Loaded, Unavailable, Total and Board fields.
            Leaderboard.Refresh(this, "ALL", false);

            GUIStyle head = Clone(_tiny, TextAnchor.UpperLeft);
            head.fontSize = Mathf.RoundToInt(10.5f * k);
            head.normal.textColor = new Color(Cyan.r, Cyan.g, Cyan.b, 0.85f);
            head.font = _display != null ? _display : head.font;
            DrawText(new Rect(area.x, area.y, area.width * 0.6f, 16f * k), "LEADERBOARD  ·  SALVAGE BANKED", head);

            GUIStyle sub = Clone(_tiny, TextAnchor.UpperRight);
            sub.fontSize = Mathf.RoundToInt(10.5f * k);
            sub.normal.textColor = Dim;
            sub.font = _display != null ? _display : sub.font;
            // Three states: not loaded shows the unavailable message or LOADING…; loaded with a
            // zero total shows NO RUNS BANKED YET; otherwise it shows TOP n OF total with n at
            // most 5.
            string subLine = !Leaderboard.Loaded ? (Leaderboard.Unavailable ?? "LOADING…")
                : Leaderboard.Total <= 0 ? "NO RUNS BANKED YET"
                : "TOP " + Mathf.Min(5, Leaderboard.Board.Count) + " OF " + Leaderboard.Total;
            DrawText(new Rect(area.x + area.width * 0.4f, area.y, area.width * 0.6f, 16f * k), subLine, sub);

            Fill(new Rect(area.x, area.y + 18f * k, area.width, 1f), new Color(1f, 1f, 1f, 0.08f));

            // With nothing to list the strip returns early. While loading with no error the
            // message is an empty string, so only the header and rule are shown.
            if (!Leaderboard.Loaded || Leaderboard.Board.Count == 0)
            {
                GUIStyle empty = Clone(_small, TextAnchor.UpperLeft);
                empty.fontSize = Mathf.RoundToInt(12f * k);
                empty.normal.textColor = new Color(Dim.r, Dim.g, Dim.b, 0.9f);
                string msg = Leaderboard.Loaded
                    ? "extract with salvage and post your name on the summary screen"
                    : Leaderboard.Unavailable != null ? "the board is not reachable right now" : "";
                GUI.Label(new Rect(area.x, area.y + 28f * k, area.width, 20f * k), msg, empty);
                return;
            }

            // One row per entry: rank, name, salvage banked, run time, level.
            int n = Mathf.Min(5, Leaderboard.Board.Count);
            // Rows are 14·k apart, starting 26·k below the strip's top, under the divider rule.
            float rowH = 14f * k;
            for (int i = 0; i < n; i++)
            {
                LbEntry e = Leaderboard.Board[i];
                // A null entry is skipped but keeps its row slot, leaving a blank line where it
                // would be.
                if (e == null)
                {
                    continue;
                }

                float y = area.y + 26f * k + i * rowH;
                // The first row's rank and amount are drawn in amber.
                bool top = i == 0;

                GUIStyle rank = Clone(_tiny, TextAnchor.MiddleLeft);
                rank.fontSize = Mathf.RoundToInt(11f * k);
                rank.normal.textColor = top ? Amber : Dim;
                rank.font = _display != null ? _display : rank.font;
                // Columns by width fraction: rank at the left edge, name from about 0 to 0.40,
                // amount right-aligned in 0.46 to 0.66, time in 0.68 to 0.86, level in 0.87 to 1.
                GUI.Label(new Rect(area.x, y, 34f * k, rowH), e.rank.ToString(), rank);

                GUIStyle nm = Clone(_small, TextAnchor.MiddleLeft);
                nm.fontSize = Mathf.RoundToInt(12f * k);
                nm.normal.textColor = Text;
                GUI.Label(new Rect(area.x + 36f * k, y, area.width * 0.40f, rowH), e.name, nm);

                GUIStyle num = Clone(_small, TextAnchor.MiddleRight);
                num.fontSize = Mathf.RoundToInt(12f * k);
                num.normal.textColor = top ? Amber : new Color(Text.r, Text.g, Text.b, 0.85f);
                GUI.Label(new Rect(area.x + area.width * 0.46f, y, area.width * 0.20f, rowH), e.bank.ToString("N0"), num);

                GUIStyle aux = Clone(_tiny, TextAnchor.MiddleRight);
                aux.fontSize = Mathf.RoundToInt(11f * k);
                aux.normal.textColor = Dim;
                aux.font = _display != null ? _display : aux.font;
                // Shown as minutes, a colon, then seconds padded to two digits.
                GUI.Label(new Rect(area.x + area.width * 0.68f, y, area.width * 0.18f, rowH), (e.seconds / 60) + ":" + (e.seconds % 60).ToString("00"), aux);

                GUIStyle dash = Clone(_tiny, TextAnchor.MiddleRight);
                dash.fontSize = Mathf.RoundToInt(11f * k);
                dash.normal.textColor = Dim;
                dash.font = _display != null ? _display : dash.font;
                GUI.Label(new Rect(area.x + area.width * 0.87f, y, area.width * 0.13f, rowH), "LV " + e.level, dash);
            }
        }

        void DrawForgeView(RunManager rm, float k)
        {
            BranchGeom g = LayoutBranch(Screen.width, Screen.height);
            // Clamped here even though tab clicks keep _forgeTab in 0..2.
            Branch branch = Meta.Branches[Mathf.Clamp(_forgeTab, 0, 2)];
            Color accent = BranchColour(_forgeTab);
            int owned = Meta.OwnedTier(branch);

            ScreenHeading(g.Kicker, g.Title, g.Subtitle, g.Purse,
                "THE FORGE", Meta.BranchNames[_forgeTab], Meta.BranchBlurb[_forgeTab] + "  ·  ONE TIER OPENS THE NEXT", k);

            // One tab per branch. The active tab takes a darkened fill of its own colour, a
            // thicker border, the name on the top 55% and the owned count at the bottom right.
            for (int i = 0; i < 3; i++)
            {
                Rect tr = g.Tab[i];
                bool active = i == _forgeTab;
                bool hov = Hovering(tr);
                Color tc = BranchColour(i);
                Fill(tr, active ? new Color(tc.r * 0.18f, tc.g * 0.18f, tc.b * 0.18f, 0.95f)
                    : hov ? new Color(0.07f, 0.09f, 0.12f, 0.95f)
                    : new Color(0.035f, 0.045f, 0.06f, 0.95f));
                Bordered(tr, active ? new Color(tc.r, tc.g, tc.b, 0.85f) : new Color(0.20f, 0.27f, 0.33f, 0.8f), active ? 2f : 1f);
                GUIStyle nm = Clone(_label, TextAnchor.MiddleLeft);
                nm.fontSize = Mathf.RoundToInt(14f * k);
                nm.normal.textColor = active ? Color.Lerp(Color.white, tc, 0.35f) : hov ? Text : Dim;
                GUI.Label(new Rect(tr.x + 16f * k, tr.y, tr.width - 90f * k, tr.height * 0.55f),
                    Meta.BranchNames[i], nm);
                GUIStyle sub = Clone(_tiny, TextAnchor.LowerRight);
                sub.fontSize = Mathf.RoundToInt(10f * k);
                sub.normal.textColor = active ? tc : Dim;
                sub.font = _display != null ? _display : sub.font;
                GUI.Label(new Rect(tr.x + 16f * k, tr.y + tr.height * 0.5f, tr.width - 32f * k, tr.height * 0.42f),
                    Meta.OwnedTier(Meta.Branches[i]) + " / " + Meta.TierCount, sub);
                if (Clicked(tr))
                {
                    if (Event.current != null)
                    {
                        Event.current.Use();
                    }
                    SoundManager.PlayClick();
                    // Switching tabs takes effect on the next pass; this pass has already read
                    // branch, accent and owned.
                    _forgeTab = i;
                }
            }

            // g.Row holds four rects, so this loop needs Meta.TierCount to be at most four.
            for (int tier = 1; tier <= Meta.TierCount; tier++)
            {
                DrawTierRow(g.Row[tier - 1], branch, tier, accent, k, rm);
            }

            BackButton(g.Back, k);

            GUIStyle st = Clone(_tiny, TextAnchor.UpperLeft);
            st.fontSize = Mathf.RoundToInt(11f * k);
            st.normal.textColor = Dim;
            st.font = _display != null ? _display : st.font;
            // The overall count is out of a fixed 12, the same figure the hub's segment strip
            // uses.
            DrawText(g.Progress, owned + " OF " + Meta.TierCount + " " + Meta.BranchNames[_forgeTab] +
                " TIERS   ·   " + Meta.OwnedCount() + " OF 12 OVERALL", st);

            GUIStyle cap = Clone(_tiny, TextAnchor.UpperLeft);
            cap.fontSize = Mathf.RoundToInt(10f * k);
            cap.normal.textColor = new Color(amberR, amberG, amberB, 0.85f);
            cap.font = _display != null ? _display : cap.font;
            DrawText(g.Note, "A CAPSTONE CHANGES HOW A RUN PLAYS, NOT A NUMBER", cap);

            DeployButton(g.Deploy, rm, k);
        }

        void DrawTierRow(Rect r, Branch branch, int tier, Color accent, float k, RunManager rm)
        {
            // Ownership, unlock and affordability are read once at the top. If a click buys the
            // tier below, the row still draws in its old state until the next pass.
            TreeNode node = Meta.Node(branch, tier);
            bool owned = Meta.Owned(branch, tier);
            bool unlocked = Meta.Unlocked(branch, tier);
            bool affordable = Meta.CanBuy(branch, tier);
            bool hover = Hovering(r);
            EnsureHangarTextures();

            // A flat fill, then the idle or hot row wash over it.
            Fill(r, new Color(0.03f, 0.042f, 0.058f, 0.97f));
            GUI.color = Color.white;
            // The hot wash appears only when the row is both hovered and affordable, so owned,
            // locked or unaffordable rows don't react to the cursor.
            GUI.DrawTexture(new Rect(r.x + 1f, r.y + 1f, r.width - 2f, r.height - 2f),
                hover && affordable ? _rowHotTex : _rowTex, ScaleMode.StretchToFill, true);
            // Border priority: owned, then locked, then affordable, then too expensive.
            Color edge = owned ? new Color(accent.r, accent.g, accent.b, 0.45f)
                : !unlocked ? new Color(0.22f, 0.28f, 0.34f, 0.7f)
                : affordable ? new Color(accent.r, accent.g, accent.b, 0.65f)
                : new Color(0.34f, 0.40f, 0.46f, 0.6f);
            Bordered(r, hover && affordable ? Color.white : edge, hover && affordable ? 2f : 1f);
            // The accent rail on the left edge.
            Fill(new Rect(r.x, r.y, 3f * k, r.height),
                (owned || affordable)
                    ? new Color(accent.r, accent.g, accent.b, owned ? 0.95f : 0.55f)
                    : new Color(0.30f, 0.36f, 0.42f, 0.35f));

            // Locked rows draw their glyph and description at 0.52 alpha.
            float fade = unlocked ? 1f : 0.52f;

            // The glyph plate.
            Rect gly = new Rect(r.x + 20f * k, r.y + (r.height - 46f * k) * 0.5f, 52f * k, 46f * k);
            Fill(gly, owned ? new Color(accent.r, accent.g, accent.b, 0.16f) : new Color(1f, 1f, 1f, 0.04f));
            Bordered(gly, new Color(accent.r, accent.g, accent.b, owned ? 0.70f : 0.30f), 1f);
            GUIStyle gs = Clone(_tiny, TextAnchor.MiddleCenter);
            gs.fontSize = Mathf.RoundToInt(10f * k);
            gs.normal.textColor = new Color(accent.r, accent.g, accent.b, fade);
            gs.font = _display != null ? _display : gs.font;
            DrawText(gly, node.Glyph, gs);

            float tx = gly.xMax + 18f * k;
            // The text column leaves room for the 230·k action column and a 20·k gap on the right.
            float textW = r.xMax - tx - 230f * k - 20f * k;
            // Name and description are measured and centred as a block in the row.
            GUIStyle ts = Clone(_label, TextAnchor.UpperLeft);
            ts.fontSize = Mathf.RoundToInt(17f * k);
            ts.normal.textColor = owned ? Color.Lerp(Color.white, accent, 0.2f)
                : unlocked ? Text : new Color(Text.r, Text.g, Text.b, 0.78f);
            float th = Measure(ts, node.Name, textW);

            // The name and the first line of the description are centred as one block. At k = 1, a
            // 92-tall row with a 22-tall name and a 16-tall description gives a block of 22 + 4 +
            // 12 = 38, so the name starts 27 below the row's top.
            float nameY = r.y + (r.height - (th + 4f * k + Measure(ts, node.Desc, textW) * 0.75f)) * 0.5f;
            DrawText(new Rect(tx, nameY, textW, th), node.Name, ts);

            GUIStyle bs = Clone(_small, TextAnchor.UpperLeft);
            bs.fontSize = Mathf.RoundToInt(12.5f * k);
            // The description is one unwrapped line, clipped at the text column's width.
            bs.wordWrap = false;
            bs.clipping = TextClipping.Clip;
            bs.normal.textColor = new Color(Dim.r, Dim.g, Dim.b, fade);
            float dh = Measure(bs, node.Desc, textW);
            Rect dr = new Rect(tx, nameY + th + 3f * k, textW, dh);
            DrawText(dr, node.Desc, bs);

            // The action column: owned / locked / affordable / short.
            float rx = r.xMax - 230f * k - 18f * k;
            // The action column has four cases in the same priority as the border: OWNED, the cost
            // with a locked note, the cost with an unlock prompt, or the cost with the shortfall.
            if (owned)
            {
                GUIStyle ow = Clone(_tiny, TextAnchor.MiddleRight);
                ow.fontSize = Mathf.RoundToInt(12f * k);
                ow.normal.textColor = accent;
                ow.font = _display != null ? _display : ow.font;
                DrawText(new Rect(rx, r.y + (r.height - 24f * k) * 0.5f, 230f * k, 24f * k), "OWNED", ow);
            }
            else if (!unlocked)
            {
                GUIStyle lk = Clone(_tiny, TextAnchor.MiddleRight);
                lk.fontSize = Mathf.RoundToInt(11f * k);
                lk.normal.textColor = Dim;
                lk.font = _display != null ? _display : lk.font;
                DrawText(new Rect(rx, r.y + 18f * k, 230f * k, 22f * k), node.Cost.ToString("N0"), lk);
                GUIStyle rq = Clone(_tiny, TextAnchor.MiddleRight);
                rq.fontSize = Mathf.RoundToInt(9f * k);
                rq.normal.textColor = new Color(amberR, amberG, amberB, 0.85f);
                rq.font = _display != null ? _display : rq.font;
                DrawText(new Rect(rx, r.y + r.height - 40f * k, 230f * k, 18f * k),
                    "LOCKED · TIER " + (tier - 1) + " FIRST", rq);
            }
            else if (affordable)
            {
                GUIStyle cs = Clone(_label, TextAnchor.MiddleRight);
                cs.fontSize = Mathf.RoundToInt(17f * k);
                cs.normal.textColor = new Color(amberR, amberG, amberB, 1f);
                DrawText(new Rect(rx, r.y + (r.height - 34f * k) * 0.5f, 230f * k, 30f * k),
                    node.Cost.ToString("N0") + " SALVAGE", cs);
                GUIStyle go = Clone(_tiny, TextAnchor.MiddleRight);
                go.fontSize = Mathf.RoundToInt(9f * k);
                go.normal.textColor = hover ? Color.white : new Color(accent.r, accent.g, accent.b, 0.9f);
                go.font = _display != null ? _display : go.font;
                DrawText(new Rect(rx, r.y + r.height - 34f * k, 230f * k, 18f * k),
                    hover ? "CLICK TO UNLOCK" : "UNLOCK", go);
            }
            else
            {
                // Example: a cost of 1,200 against 450 banked reads "NEED 750 MORE".
                int shortBy = node.Cost - Meta.Total;
                GUIStyle cs = Clone(_label, TextAnchor.MiddleRight);
                cs.fontSize = Mathf.RoundToInt(15f * k);
                cs.normal.textColor = new Color(Dim.r, Dim.g, Dim.b, 0.95f);
                DrawText(new Rect(rx, r.y + 14f * k, 230f * k, 28f * k),
                    node.Cost.ToString("N0") + " SALVAGE", cs);
                GUIStyle sf = Clone(_tiny, TextAnchor.MiddleRight);
                sf.fontSize = Mathf.RoundToInt(10f * k);
                sf.normal.textColor = new Color(amberR, amberG, amberB, 0.9f);
                sf.font = _display != null ? _display : sf.font;
                DrawText(new Rect(rx, r.y + r.height - 42f * k, 230f * k, 18f * k),
                    "NEED " + shortBy.ToString("N0") + " MORE", sf);
            }

            if (node.Capstone)
            {
                // A framed cell under the description.
                const string tag = "CAPSTONE";
                GUIStyle cst = Clone(_tiny, TextAnchor.MiddleCenter);
                cst.fontSize = Mathf.RoundToInt(9f * k);
                cst.normal.textColor = new Color(amberR, amberG, amberB, unlocked ? 0.95f : 0.60f);
                cst.font = _display != null ? _display : cst.font;
                // The capstone tag sits 5·k below the description's drawn rect, so it follows the
                // description wherever that lands.
                Rect cell = new Rect(tx, dr.yMax + 5f * k, 92f * k, 17f * k);
                Fill(cell, new Color(amberR, amberG, amberB, 0.10f));
                Bordered(cell, new Color(amberR, amberG, amberB, 0.55f), 1f);
                DrawText(cell, tag, cst);
            }

            // Hover and affordability are checked first, so only a buyable row tests for a click.
            // The purchase itself is still decided by TryBuy in BuyNode.
            if (hover && affordable && Clicked(r))
            {
                if (Event.current != null)
                {
                    Event.current.Use();
                }
                BuyNode(branch, tier, rm);
            }
        }

        void DrawLoadoutView(RunManager rm, float k)
        {
            BranchGeom g = LayoutBranch(Screen.width, Screen.height);
            ScreenHeading(g.Kicker, g.Title, g.Subtitle, g.Purse,
                "LOADOUT", "WHAT YOU BRING",
                "EVERY TIER YOU OWN, BY BRANCH  ·  CHANGES ON DEPLOY", k);

            // One card per branch, sized to this screen.
            float margin = 48f * k;
            float gap = 16f * k;
            // Three equal cards with two gaps span the width between the margins.
            float cw = (Screen.width - margin * 2f - gap * 2f) / 3f;
            float cy = 150f * k;
            // Card height is whatever remains between 150·k from the top and 120·k from the
            // bottom.
            float ch = Screen.height - cy - 120f * k;

            for (int i = 0; i < 3; i++)
            {
                Branch b = Meta.Branches[i];
                Color accent = BranchColour(i);
                int owned = Meta.OwnedTier(b);
                Rect card = new Rect(margin + i * (cw + gap), cy, cw, ch);
                Fill(card, new Color(0.030f, 0.042f, 0.058f, 0.95f));
                Bordered(card, new Color(accent.r, accent.g, accent.b, 0.3f), 1f);
                Kicker(new Rect(card.x + 16f * k, card.y + 14f * k, card.width - 32f * k, 16f * k),
                    Meta.BranchNames[i] + "  " + owned + "/" + Meta.TierCount, accent, k);

                // Tiers are packed top-down and stop at what will actually fit.
                float ty = card.y + 44f * k;
                // Tiers are stacked from 44·k below the card's top, each a name over a wrapped
                // description.
                for (int tier = 1; tier <= Meta.TierCount; tier++)
                {
                    TreeNode node = Meta.Node(b, tier);
                    bool bought = Meta.Owned(b, tier);

                    GUIStyle nm = Clone(_label, TextAnchor.UpperLeft);
                    nm.fontSize = Mathf.RoundToInt(13f * k);
                    nm.normal.textColor = bought ? Text : new Color(Dim.r, Dim.g, Dim.b, 0.55f);
                    float nh = Measure(nm, node.Name, card.width - 32f * k);

                    GUIStyle ds = Clone(_small, TextAnchor.UpperLeft);
                    ds.fontSize = Mathf.RoundToInt(11f * k);
                    ds.wordWrap = true;
                    ds.normal.textColor = bought ? Dim : new Color(Dim.r, Dim.g, Dim.b, 0.4f);
                    float dh = Measure(ds, bought ? node.Desc : "not yet bought", card.width - 32f * k);

                    // When the next tier would pass 10·k above the card's bottom the loop stops,
                    // so lower tiers are dropped rather than squeezed.
                    if (ty + nh + dh + 16f * k > card.yMax - 10f * k)
                    {
                        break;
                    }

                    // An unbought tier gets a "· " prefix and the placeholder text "not yet
                    // bought" instead of its description.
                    DrawText(new Rect(card.x + 16f * k, ty, card.width - 32f * k, nh), (bought ? "" : "· ") + node.Name, nm);
                    DrawText(new Rect(card.x + 16f * k, ty + nh, card.width - 32f * k, dh),
                        bought ? node.Desc : "not yet bought", ds);
                    // Moves down by the measured name and description heights plus a 12·k gap.
                    ty += nh + dh + 12f * k;
                }
            }

            BackButton(g.Back, k);
            DeployButton(g.Deploy, rm, k);
        }

        // Field notes on the six enemy kinds: nothing here spends salvage.
        void DrawCodexView(RunManager rm, float k)
        {
            BranchGeom g = LayoutBranch(Screen.width, Screen.height);
            ScreenHeading(g.Kicker, g.Title, g.Subtitle, g.Purse,
                "CODEX", "FIELD NOTES",
                "SIX CONTACTS  ·  WHAT THEY ARE, AND HOW TO ANSWER THEM", k);

            // Six entries in two columns of three rows.
            float margin = 48f * k;
            float gap = 16f * k;
            // Two columns with one gap fill the width between the margins.
            float cw = (Screen.width - margin * 2f - gap) / 2f;
            float cy = 150f * k;
            float rows = 3f;
            // Three rows share the height between 150·k and 110·k from the bottom. Rows are placed
            // rh + 10·k apart, which spends 20·k of the 16·k gap taken out here.
            float rh = (Screen.height - cy - 110f * k - gap) / rows;

            // Portrait textures, when available; otherwise a glyph code.
            CodexPortraits pack = CodexPortraits.I;

            for (int i = 0; i < 6; i++)
            {
                // Index to grid: even indexes go in the left column, and i/2 is the row, so entry
                // 3 is right column, middle row.
                int col = i % 2;
                int row = i / 2;
                Rect r = new Rect(margin + col * (cw + gap), cy + row * (rh + 10f * k), cw, rh);
                Color tint = CodexTint[i];

                bool hov = Hovering(r);
                Fill(r, new Color(0.030f, 0.042f, 0.058f, 0.96f));
                Bordered(r, hov
                    ? Color.white
                    : new Color(tint.r, tint.g, tint.b, 0.30f), hov ? 2f : 1f);
                Fill(new Rect(r.x, r.y, 3f * k, r.height), new Color(tint.r, tint.g, tint.b, hov ? 0.95f : 0.7f));

                // The portrait: a dark plate with the creature's texture on it.
                float pw = Mathf.Max(64f, Mathf.Min(rh - 26f * k, cw * 0.34f));
                // The portrait square is at least 64 units wide and otherwise the smaller of the
                // row height less 26·k and a third of the column width. It is centred vertically
                // in the card.
                Rect port = new Rect(r.x + 14f * k, r.y + (r.height - pw) * 0.5f, pw, pw);
                Fill(port, new Color(0.018f, 0.026f, 0.036f, 1f));
                // The portrait comes from CodexPortraits by the same index as CodexEntries.
                // Without the pack or a texture, the entry's code is drawn in the plate instead.
                Texture portrait = pack != null
                    ? pack.Tex(CodexPortraits.Kinds[i])
                    : null;
                if (portrait != null)
                {
                    GUI.color = new Color(1f, 1f, 1f, 0.98f);
                    GUI.DrawTexture(new Rect(port.x + 1f, port.y + 1f, port.width - 2f, port.height - 2f),
                        portrait, ScaleMode.ScaleAndCrop, false);
                    GUI.color = Color.white;
                }
                else
                {
                    GUIStyle glyph = Clone(_tiny, TextAnchor.MiddleCenter);
                    glyph.fontSize = Mathf.RoundToInt(11f * k);
                    glyph.normal.textColor = new Color(tint.r, tint.g, tint.b, 0.85f);
                    glyph.font = _display != null ? _display : glyph.font;
                    DrawText(port, CodexEntries[i, 0], glyph);
                }
                Bordered(port, new Color(tint.r, tint.g, tint.b, 0.42f), 1f);

                float tx = port.xMax + 16f * k;
                float textW = r.xMax - tx - 14f * k;
                GUIStyle tt = Clone(_label, TextAnchor.UpperLeft);
                tt.fontSize = Mathf.RoundToInt(16f * k);
                tt.normal.textColor = Color.Lerp(Color.white, tint, 0.18f);
                float th = Measure(tt, CodexEntries[i, 1], textW);
                DrawText(new Rect(tx, r.y + 12f * k, textW, th), CodexEntries[i, 1], tt);

                GUIStyle no = Clone(_tiny, TextAnchor.UpperRight);
                no.fontSize = Mathf.RoundToInt(10f * k);
                no.normal.textColor = new Color(tint.r, tint.g, tint.b, 0.55f);
                no.font = _display != null ? _display : no.font;
                // Numbers the cards "01" to "06" from the loop index.
                DrawText(new Rect(r.xMax - 54f * k, r.y + 12f * k, 40f * k, 16f * k),
                    "0" + (i + 1), no);

                // The description, clipped to what is left of the card.
                GUIStyle gt = Clone(_small, TextAnchor.UpperLeft);
                gt.fontSize = Mathf.RoundToInt(11.5f * k);
                gt.wordWrap = true;
                gt.normal.textColor = Dim;
                // The description's height is the smaller of its measured height and the space
                // left below the title, so long text is cut at the card's bottom edge.
                float gh = Mathf.Min(Measure(gt, CodexEntries[i, 2], textW),
                    r.yMax - (r.y + 12f * k + th + 4f * k) - 8f * k);
                GUI.Label(new Rect(tx, r.y + 12f * k + th + 4f * k, textW, gh),
                    CodexEntries[i, 2], gt);
            }

            BackButton(g.Back, k);
            DeployButton(g.Deploy, rm, k);
        }

        /// <summary>
        /// TryBuy decides the purchase. On success the run manager's salvage total is synced from
        /// Meta.Total, so both show the same remaining bank.
        /// </summary>
        void BuyNode(Branch branch, int tier, RunManager rm)
        {
            if (!Meta.TryBuy(branch, tier))
            {
                SoundManager.PlayDeny();
                return;
            }

            SoundManager.PlayBuy();
            if (rm != null)
            {
                rm.TotalSalvage = Meta.Total;
            }
            Trace.Log("FORGE buy " + branch + " t" + tier + " left=" + Meta.Total);
        }

        /// <summary>
        /// Finds the card height that fits the tallest offer, measured at width 244, the card width
        /// less 28 of padding. Each card needs 44 above the title, the title, a 4 gap, the body and
        /// 34 below. Example: title 22 and body 60 need 164, so the minimum 172 is kept; title 44
        /// and body 120 need 246. The result never exceeds 268.
        /// </summary>
        static float CardHeight(System.Collections.Generic.List<UpgradeOption> offer)
        {
            // Measures with skin label styles: the title at a fixed 18 bold with wrap, the body
            // with wrap at the skin's size.
            GUIStyle title = new GUIStyle(GUI.skin.label);
            title.fontSize = 18;
            title.fontStyle = FontStyle.Bold;
            title.wordWrap = true;
            GUIStyle body = new GUIStyle(GUI.skin.label);
            body.wordWrap = true;

            float h = 172f;
            for (int i = 0; i < offer.Count; i++)
            {
                float th = Measure(title, offer[i].Title, 244f);
                float bh = Measure(body, offer[i].Desc, 244f);
                float need = 44f + th + 4f + bh + 34f;
                if (need > h)
                {
                    h = need;
                }
            }
            return Mathf.Clamp(h, 172f, 268f);
        }

        void DrawLevelUp(RunManager rm)
        {
            // A scrim holds the screen until the choice is taken.
            Fill(new Rect(0f, 0f, _vw, _vh), new Color(0f, 0f, 0f, 0.74f));

            const string title = "SYSTEM UPGRADE";
            // The title is measured across the full virtual width so the hint can sit 4 units
            // below its real height.
            float titleH = Measure(_hugeC, title, _vw);
            float titleY = _vh * 0.13f;
            Lbl(new Rect(0f, titleY, _vw, titleH), title, _hugeC);

            string hint = "AUGMENT LV " + rm.Level + "  ·  CLICK A CARD  OR  PRESS 1 / 2 / 3";
            float hintH = Measure(_tinyC, hint, _vw);
            Lbl(new Rect(0f, titleY + titleH + 4f, _vw, hintH), hint, _tinyC);

            // With an empty offer only the scrim, title and hint are drawn.
            int n = rm.Offer.Count;
            if (n == 0)
            {
                return;
            }

            // Every card shares the height computed from the tallest offer.
            Rect[] cards = CardRects(n, _vw, _vh, CardHeight(rm.Offer));

            // Click-through guard: no pick is taken until the run allows a
            // choice and a quarter second has passed since the window
            // regained focus.
            bool ready = rm.CanChoose && Time.unscaledTime - _focusGainAt > 0.25f;

            // Idle borders pulse between 0.35 and 0.75 alpha, driven by the run's Pulse value
            // rather than wall time.
            float pulse = 0.55f + Mathf.Sin(rm.Pulse * 3f) * 0.20f;
            int clicked = -1;
            for (int i = 0; i < n; i++)
            {
                UpgradeOption opt = rm.Offer[i];
                Rect card = cards[i];
                bool hover = Hovering(card);

                if (hover)
                {
                    // A hovered card grows by 4 on each side and 6 at top and bottom. The click
                    // below is tested against this larger rect.
                    card = new Rect(card.x - 4f, card.y - 6f, card.width + 8f, card.height + 12f);
                }

                Color rar = RarityColor(opt.Rarity);
                Fill(card, hover ? new Color(0.085f, 0.135f, 0.185f, 0.98f) : new Color(0.055f, 0.075f, 0.11f, 0.97f));
                Bordered(card, hover ? Color.white : new Color(rar.r, rar.g, rar.b, pulse), hover ? 2.5f : 1f);
                Fill(new Rect(card.x, card.y, card.width, 3f), hover ? rar : new Color(rar.r, rar.g, rar.b, 0.85f));

                if (hover)
                {
                    // A bottom-anchored wash on the card under the cursor.
                    Fill(new Rect(card.x, card.y + card.height - 26f, card.width, 26f), new Color(Cyan.r, Cyan.g, Cyan.b, 0.16f));
                }

                // The pick number, the offer's glyph and its rarity name sit across the top; the
                // title starts 44 below the card's top.
                DrawText(new Rect(card.x + 14f, card.y + 14f, 60f, 22f), "[" + (i + 1) + "]", _mid);
                DrawText(new Rect(card.x + card.width - 90f, card.y + 17f, 76f, 18f), opt.Glyph, _tinyC);

                GUIStyle rs = Clone(_tiny, TextAnchor.UpperRight);
                rs.fontSize = 10;
                rs.normal.textColor = rar;
                DrawText(new Rect(card.x + card.width - 110f, card.y + 36f, 96f, 16f), RarityName(opt.Rarity), rs);

                GUIStyle ts = Clone(_label, TextAnchor.UpperLeft);
                ts.fontSize = 18;
                ts.wordWrap = true;
                ts.normal.textColor = hover ? Color.white : Text;

                // 14 of padding on each side. The title's measured height sets where the body
                // begins.
                float innerW = card.width - 28f;
                float th = Measure(ts, opt.Title, innerW);
                float tTop = card.y + 44f;

                // The title's measured height is reserved before the body starts.
                Rect tRect = new Rect(card.x + 14f, tTop, innerW, th);
                Lbl(tRect, opt.Title, ts);

                GUIStyle body = Clone(_small, TextAnchor.UpperLeft);
                body.wordWrap = true;
                body.normal.textColor = hover ? Text : Dim;

                float bodyTop = tTop + th + 4f;
                float bh = Measure(body, opt.Desc, innerW);
                Rect dRect = new Rect(card.x + 14f, bodyTop, innerW, bh);
                Lbl(dRect, opt.Desc, body);

                // The install prompt appears only once picks are accepted, so it never shows
                // during the focus guard.
                if (hover && ready)
                {
                    GUIStyle go = Clone(_tinyC, TextAnchor.MiddleCenter);
                    go.normal.textColor = Cyan;
                    DrawText(new Rect(card.x, card.y + card.height - 24f, card.width, 20f), "CLICK TO INSTALL", go);
                }

                // Once one card has taken the click, later cards don't test for it.
                if (ready && clicked < 0 && Clicked(card))
                {
                    // Consumed here so only one card takes the click.
                    if (Event.current != null)
                    {
                        Event.current.Use();
                    }
                    clicked = i;
                }
            }

            if (clicked >= 0)
            {
                // The pick is applied after the loop, so every card finishes drawing on this pass
                // before the offer changes.
                rm.Choose(clicked, "CLICK");
            }
        }
    }
}
