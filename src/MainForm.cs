/*
 * Builds and runs the main window's shell: construction, DPI-aware sizing, theme and chrome
 * restyling, keyboard shortcuts, the first-run tour and intro flags, completion notification, and
 * settings kept under one current-user registry key. The constructor sets its fields, derives
 * UI.Scale, wires events, builds the controls, sizes the window and then calls LoadSettings.
 * LoadSettings restores mode, factor, GPU, format, quality, theme and the advanced panel, and sets
 * _loaded last. SaveSettings does nothing until _loaded is set, so the defaults chosen during
 * building never overwrite stored values. UI.Scale and the UI theme colours are shared globals:
 * WndProc, Rescale, OnSystemPrefs and SetTheme change them, and ApplyChrome and Relayout then
 * redraw from them.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Media;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace PacaScale
{
    // Main window, drawn edge to edge: a custom header, a settings body with mode cards, the
    // primary action, a results strip and a footer.
    internal partial class MainForm : PForm
    {
        // Layout metrics in design pixels: gutter, column gap, capped content column,
        // header, footer and log heights.
        private const int GUT = 24;
        private const int COLGAP = 20;
        private const int MAX_COL = 1120;
        // Header 64px: Blueprint 3.0's header is 64px tall with no bottom border - the topbar
        // recedes by matching the well's own surface, not by separating them with a line.
        private const int HEADER_H = 64;
        private const int FOOTER_H = 88;
        private const int LOG_H = 176;
        // Design-space minimum and default. The *actual* minimum used for resizing is recomputed
        // from the DPI at runtime (see ApplyWindowSize) so a 150%-scaled display still gets a
        // minimum the scaled layout can actually respect - these constants are just the source.
        private const int MIN_W = 860;
        private const int MIN_H = 600;
        private const int DEF_W = 1000;
        private const int DEF_H = 648;
        // Drop-zone heights. Expanded (no image yet) is 160 so it fills the column and there
        // is never an awkward gap between it and the settings card; compact (92) once an
        // image is loaded out of the way.
        private const int DROP_EMPTY = 160;
        private const int DROP_LOADED = 92;
        // Blueprint 3.0 key/value rows run 48px (48px two-line for Upscale): equal 48px rows are
        // what the settings card's Blueprint spec calls for, and match the tinted mode cards.
        private const int ROW_H = 48;
        // Tinted mode cards are a little taller than the settings rows (Blueprint's .mode-card is
        // 58px) so the icon, title and description all sit comfortably.
        private const int MODE_ROW = 58;
        private const int QROW = 36;

        // Flags for SetThreadExecutionState.
        private const uint ES_CONTINUOUS = 0x80000000;
        /// <summary>
        /// With ES_CONTINUOUS this asks Windows to keep the system from sleeping; OnClosing's call
        /// with ES_CONTINUOUS alone clears any such request.
        /// </summary>
        private const uint ES_SYSTEM_REQUIRED = 0x00000001;

        // Flags for FlashWindowEx.
        private const uint FLASHW_ALL = 3;
        /// <summary>
        /// Combined with FLASHW_ALL this flashes both the caption and the taskbar button until the
        /// window comes to the foreground.
        /// </summary>
        private const uint FLASHW_TIMERNOFG = 12;

        /// <summary>
        /// One current-user key holds every persisted value: the settings from SaveSettings and
        /// LoadSettings and the separate TourDone and Intro flags.
        /// </summary>
        private const string RegKey = @"Software\Brivavio\PacaScale";

        private const int CODEC_MAX = 8192;
        private const string UpdateDismissKey = "UpdateDismissed";

        /// <summary>
        /// Set ahead of a finished run; NotifyDone uses it once for the finale and clears it,
        /// falling back to a random cheer when it is null.
        /// </summary>
        private string _lastCheer;
        /// <summary>
        /// Guards SaveSettings: it stays false while the constructor builds controls and restores
        /// state, so those changes never write defaults back to the registry.
        /// </summary>
        private bool _loaded;
        private readonly string _exeDir;
        private Image _logo;
        private Mode _mode;
        private bool _outputEdited;
        private Process _proc;
        private bool _running;
        private bool _cancelRequested;
        private string _lastOutput;
        private int _inW;
        private int _inH;
        private int _resizeW;
        private int _resizeH;
        private int _qualityFactor;
        private Process _postProc;
        private bool _inputIsImage;
        private string _inPath;
        private string _outPath;
        private bool _forceCpu;
        private bool _usedHwEnc;
        private string _hwCodec;
        private bool _sawEncoderError;
        private bool _sawInputError;
        private bool _gpuEncApplied;
        private int _gpuEncPref;
        private bool _engineRan;
        private Thread _pumpOut;
        private Thread _pumpErr;
        private bool _gpuFound;
        private bool _sawProgress;
        private int _runStartTicks;
        /// <summary>
        /// Files waiting to be processed; a single entry still counts as a single-file run (see
        /// Batch).
        /// </summary>
        private readonly List<string> _queue;
        private int _batchIndex;
        private int _batchOk;
        private string _usageId;
        private PButton _btnAccount;
        private PButton _btnUpdate;
        private Updates.Info _update;
        private string _lastGoodOutput;
        private bool _suppressInputChange;
        private TextBox _txtInput;
        private TextBox _txtLog;
        private PathField _txtOutput;
        private MenuPicker _cboFactor;
        private MenuPicker _cboGpu;
        private MenuPicker _cboFormat;
        private MenuPicker _cboQuality;
        private MascotView _mascot;
        private PLabel _lblFactor;
        private PLabel _lblStatus;
        private PLabel _lblStage;
        private PLabel _resHint;
        private PLabel _lblQuality;
        private PLabel _inHeader;
        private PLabel _modeHdr;
        private PLabel _setHdr;
        private PLabel _note;
        private PLabel _lblSaveAs;
        private PLabel _lblSaveTo;
        private PLabel _lblGpu;
        private Label _dzText;
        private Chip _typeChip;
        private Segmented _seg;
        private ToggleRow _chkGpuEnc;
        private ModeRow[] _rows;
        private ModeList _modeList;
        private PButton _btnEnhance;
        private PButton _btnBrowse;
        private PButton _btnOut;
        private PButton _btnOpenFolder;
        private PButton _btnPlay;
        private PButton _btnAgain;
        private PButton _btnCancel;
        private PButton _btnPause;
        private PButton _btnTheme;
        private PButton _btnAbout;
        private PButton _btnPreview;
        private PButton _btnDetails;
        private bool _paused;
        private bool _dark;
        private bool _previewing;
        private SlimBar _bar;
        private Card _modeCard;
        private Card _setCard;
        private Card _advCard;
        private DropZone _drop;
        private DisclosureRow _advHead;
        private BufferedPanel _header;
        private BufferedPanel _footer;
        private BufferedPanel _body;
        private BufferedPanel _content;
        private BufferedPanel _donePanel;
        private BufferedPanel _advBody;
        private BufferedPanel _queueInner;
        private BufferedPanel _logWrap;
        private ToolTip _tip;
        private readonly List<string[]> _qualityFlags;
        /// <summary>
        /// Animation springs for the drop-zone height, the advanced panel and the log; the
        /// constructor snaps them to their targets so the first frame does not animate.
        /// </summary>
        private readonly Spring _dropA;
        private readonly Spring _advA;
        private readonly Spring _logA;
        private bool _advOpen;
        private bool _logOpen;
        /// <summary>
        /// Set only when PACASCALE_UI_SCALE supplies a valid scale; WndProc then ignores DPI-change
        /// messages so the forced scale holds.
        /// </summary>
        private bool _scaleFixed;
        private bool _inLayout;
        private bool _selfSizing;
        private bool _hintShown;
        /// <summary>
        /// SaveSettings writes Gpu and GpuEnc only when this is true, so a launch that never filled
        /// the GPU list leaves the stored choice untouched.
        /// </summary>
        private bool _gpusDetected;
        private int _logGrow;
        private int _logBaseH;
        private int _brandW;
        /// <summary>
        /// Keyed by the mode's integer value; SaveSettings stores the current mode's entry as
        /// QualityLabel_ followed by that number.
        /// </summary>
        private readonly Dictionary<int, string> _qualityWanted;
        /// <summary>
        /// Remembered format indexes per kind of input; LoadSettings accepts 0 to 1 for video and 0
        /// to 2 for images and ignores anything else.
        /// </summary>
        private int _fmtVideo;
        private int _fmtImage;
        /// <summary>
        /// Volatile because these fields are read outside the UI thread; OnClosing kills
        /// _hiddenProc when a preview is running at exit.
        /// </summary>
        private volatile Process _hiddenProc;
        private volatile string _readdAudioFrom;
        private string _lastRefusal;
        private System.Windows.Forms.Timer _updateTimer;
        private bool _whatsNewChecked;

        [DllImport("kernel32.dll")]
        private static extern uint SetThreadExecutionState(uint esFlags);
        [DllImport("ntdll.dll")] private static extern uint NtSuspendProcess(IntPtr processHandle);
        [DllImport("ntdll.dll")] private static extern uint NtResumeProcess(IntPtr processHandle);
        [DllImport("user32.dll")]
        private static extern bool FlashWindowEx(ref FLASHWINFO pwfi);

        /// <summary>
        /// Gives feedback when a run ends. A failure shows the sad face and plays the error sound.
        /// A success shows the happy face and then plays either the finale or the plain success
        /// sound. In both cases the window flashes if it lacks focus, and the system asterisk plays
        /// when Sounds.On is false. _lastCheer is cleared only on success.
        /// </summary>
        private void NotifyDone(bool ok = true)
        {
            if (!ok)
            {
                // A failed run: a quiet error chime and the mascot's sad face.
                if (_mascot != null) _mascot.SetMood("mox", Mood.Sad);
                Sounds.Play("error");
            }
            else
            {
                if (_mascot != null) _mascot.SetMood("spike", Mood.Happy);
                // The finale needs both FinaleForm.On and Anim.Enabled; if either is off, only the
                // success sound plays.
                if (FinaleForm.On && Anim.Enabled) { Sounds.Play("finale"); FinaleForm.Play(this, _lastCheer ?? SpikeCheer()); }
                else Sounds.Play("success");
                _lastCheer = null;
            }
            try
            {
                // Focus is never stolen
                if (!ContainsFocus)
                {
                    // uCount at its maximum together with FLASHW_TIMERNOFG keeps the window
                    // flashing until the user activates it; a dwTimeout of 0 uses the default
                    // flash rate.
                    FLASHWINFO fi = new FLASHWINFO();
                    fi.cbSize = (uint)Marshal.SizeOf(typeof(FLASHWINFO));
                    fi.hwnd = Handle;
                    fi.dwFlags = FLASHW_ALL | FLASHW_TIMERNOFG;
                    fi.uCount = uint.MaxValue;
                    fi.dwTimeout = 0;
                    FlashWindowEx(ref fi);
                }
            }
            catch { }
            // When the app's own sounds are off, the system asterisk still gives an audible cue
            // that the run ended.
            if (!Sounds.On)
            {
                try { SystemSounds.Asterisk.Play(); } catch { }
            }
        }

        // A random cheer for the success finale.
        private static string SpikeCheer()
        {
            return Cheers[CheerRng.Next(Cheers.Length)];
        }

        /// <summary>
        /// The engine executable is expected beside the app; CheckInstall reports it as missing
        /// when it is absent.
        /// </summary>
        private string PacaExe { get { return Path.Combine(_exeDir, "pacascale.exe"); } }

        // Compared case-insensitively after extracting just the extension, never content-sniffed.
        private static bool IsImagePath(string path)
        {
            // Null or empty gives false; GetExtension can throw on invalid path characters, and
            // that case is also treated as not an image. For example "Photo.JPG" becomes ".jpg"
            // before the compare.
            if (string.IsNullOrEmpty(path)) return false;
            string ext;
            try { ext = Path.GetExtension(path).ToLowerInvariant(); }
            catch { return false; }
            foreach (string e in ImageExts) if (ext == e) return true;
            return false;
        }

        // True once more than one file is queued.
        private bool Batch { get { return _queue.Count > 1; } }

        #region construction

        /// <summary>
        /// Starts with no files, the same as passing null to the main constructor.
        /// </summary>
        public MainForm() : this(null) { }

        /// <summary>
        /// The order matters: fields first, then the scale, then controls, sizing and settings, and
        /// only then any initial files, so SetInput and SetQueue find every control and the
        /// restored mode already in place.
        /// </summary>
        public MainForm(string[] initialFiles)
        {
            // Strings start as "" rather than null; _gpuEncPref of -1 means no stored preference
            // until LoadSettings reads GpuEnc; _gpuFound starts true, so CheckInstall's no-GPU
            // warning needs it to be cleared later.
            _exeDir = Application.StartupPath;
            _lastOutput = "";
            _inPath = "";
            _outPath = "";
            _hwCodec = "";
            _gpuEncPref = -1;
            _gpuFound = true;
            _queue = new List<string>();
            _lastGoodOutput = "";
            _qualityFlags = new List<string[]>();
            _dropA = new Spring(0.36);
            _advA = new Spring(0.34);
            _logA = new Spring(0.36);
            _qualityWanted = new Dictionary<int, string>();

            Text = "PacaScale";
            // The scale is fixed before the font and any control is created, because both are
            // sized from UI.Scale.
            UI.Scale = InitialScale();
            BackColor = UI.Bg;
            Font = UI.F(14f);
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            StartPosition = FormStartPosition.CenterScreen;
            AllowDrop = true;
            KeyPreview = true;
            // Each of DragEnter and DragDrop has two handlers; they run in the order they are
            // subscribed here.
            DragEnter += OnDragEnter;
            DragEnter += OnFormDragEnter;
            DragLeave += OnFormDragLeave;
            DragDrop += OnFormDragDrop;
            DragDrop += OnDragDrop;
            KeyDown += OnKey;
            FormClosing += OnClosing;

            // Prefers the .ico beside the exe and otherwise takes the executable's own icon; any
            // failure keeps the default icon.
            try
            {
                string ico = Path.Combine(_exeDir, "pacascale.ico");
                if (File.Exists(ico)) Icon = new Icon(ico);
                else Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            }
            catch { }
            try
            {
                string png = Path.Combine(_exeDir, "icon.png");
                if (File.Exists(png)) _logo = Image.FromFile(png);
            }
            catch { }

            // The controls must exist before ApplyWindowSize and the GPU list use them. The
            // default size is set before maximizing so restoring the window returns to it. Resize
            // is hooked after this so the initial sizing does not trigger OnFormResize.
            BuildUi();
            ApplyWindowSize(true);
            WindowState = FormWindowState.Maximized;
            Resize += OnFormResize;
            PopulateGpus();

            // Upscale is the default mode; LoadSettings may then replace it with the stored mode.
            UpdateMode(Mode.Upscale);
            LoadSettings();
            SetRunning(false);
            _btnEnhance.Visible = true;
            _donePanel.Visible = false;
            // Two or more files go to the queue, exactly one becomes the input, and null or an
            // empty array loads nothing.
            if (initialFiles != null && initialFiles.Length > 1) SetQueue(initialFiles);
            else if (initialFiles != null && initialFiles.Length == 1)
                SetInput(initialFiles[0]);

            // Snapping puts the drop zone and advanced panel straight at their final heights for
            // the first paint instead of animating open.
            SyncDrop();
            _dropA.Snap(_dropA.Target);
            _advA.Snap(_advOpen ? 1 : 0);
            ApplyChrome();
            Relayout();

            // Enter presses Enhance from anywhere on the form.
            AcceptButton = _btnEnhance;
            // The Browse button has the keyboard focus by default.
            ActiveControl = _btnBrowse;

            // Placed last, only after everything it might reference exists.
            try { SystemEvents.UserPreferenceChanged += OnSystemPrefs; } catch { }
            // SystemEvents is static, so the subscription made above keeps a reference to this
            // form until it is removed.
            FormClosed += OnFormClosedUnhook;
            Shown += OnFormShown;
        }

        protected override Color CaptionColor { get { return UI.Chrome; } }

        /// <summary>
        /// Tries sources in order. A valid PACASCALE_UI_SCALE between 0.75 and 4 wins and sets
        /// _scaleFixed; it is parsed with invariant culture so "1.5" works in any locale. Next
        /// comes the window DPI (144 gives 1.5), then the graphics DpiX, then 1.
        /// </summary>
        private float InitialScale()
        {
            try
            {
                string env = Environment.GetEnvironmentVariable("PACASCALE_UI_SCALE");
                float fixedScale;
                if (!string.IsNullOrEmpty(env) && float.TryParse(env, NumberStyles.Float, CultureInfo.InvariantCulture, out fixedScale) &&
                    fixedScale >= 0.75f && fixedScale <= 4f)
                {
                    _scaleFixed = true;
                    return fixedScale;
                }
            }
            catch { }
            try
            {
                uint dpi = Native.GetDpiForWindow(Handle);
                if (dpi >= 72) return dpi / 96f;
            }
            catch { }
            try { using (Graphics g = CreateGraphics()) return g.DpiX / 96f; } catch { }
            return 1f;
        }

        // Recomputes the minimum window size from the current DPI scale, so a 150%-scaled
        // display still gets a minimum large enough for the actual (scaled) layout.
        private void ApplyWindowSize(bool setSize)
        {
            // 1280x720 is used as the working area only if the screen lookup throws.
            Rectangle wa = new Rectangle(0, 0, 1280, 720);
            try { wa = Screen.FromControl(this).WorkingArea; } catch { }
            // Cleared first so a larger minimum left from an earlier DPI cannot clamp the Size set
            // below.
            MinimumSize = Size.Empty;
            Size cminScaled = SizeFromClientSize(new Size(UI.S(MIN_W), UI.S(MIN_H)));
            Size defaultSize = SizeFromClientSize(new Size(UI.S(DEF_W), UI.S(DEF_H)));
            int margin = UI.S(8);
            // At scale 1.5 the default 1000x648 client area grows to about 1500x972 plus the
            // frame, then is capped at the working area minus the margin.
            if (setSize)
                Size = new Size(Math.Min(defaultSize.Width, wa.Width - margin), Math.Min(defaultSize.Height, wa.Height - margin));
            // Neither minimum dimension exceeds the working area minus the margin, so the window
            // can always fit on its screen.
            MinimumSize = new Size(Math.Min(cminScaled.Width, wa.Width - margin), Math.Min(cminScaled.Height, wa.Height - margin));
        }

        // Live per-monitor DPI: when Windows reports a new DPI (dragging the window to a
        // monitor at a different scale), re-derive the scale, apply the suggested window
        // rectangle and rebuild the chrome/layout. Skipped entirely if PACASCALE_UI_SCALE is set.
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == Native.WM_DPICHANGED && !_scaleFixed && _header != null)
            {
                // WM_DPICHANGED puts the new Y DPI in the high word of wParam and the X DPI in the
                // low word; for example 0x00900090 gives 144, so the scale becomes 1.5.
                int newDpi = ((int)(long)m.WParam >> 16) & 0xffff;
                if (newDpi >= 72)
                {
                    UI.Scale = newDpi / 96f;
                    MinimumSize = Size.Empty;
                    try
                    {
                        // lParam points to the rectangle Windows suggests for the new DPI;
                        // applying it keeps the window's size in proportion on the new monitor.
                        Native.RECT r = (Native.RECT)Marshal.PtrToStructure(m.LParam, typeof(Native.RECT));
                        Native.SetWindowPos(Handle, IntPtr.Zero, r.L, r.T, r.R - r.L, r.B - r.T, Native.SWP_NOZORDER | Native.SWP_NOACTIVATE);
                    }
                    catch { }
                    Rescale();
                    // A zero result marks the message handled, and returning skips the base
                    // handler.
                    m.Result = IntPtr.Zero;
                    return;
                }
            }
            base.WndProc(ref m);
        }

        /// <summary>
        /// Reapplies everything derived from UI.Scale: the form font, the minimum size without
        /// changing the current size, the chrome and its log font, the queue rows and the layout.
        /// </summary>
        private void Rescale()
        {
            Font = UI.F(14f);
            _logGrow = 0;
            ApplyWindowSize(false);
            ApplyChrome();
            RebuildQueueUi();   // recreates each queue row's buttons at the new Scale
            Relayout();
            Invalidate(true);
        }

        // Live system-theme following: re-read the reduced-motion preference and restyle the
        // chrome for the current theme. SaveSettings is deliberately not called - this is
        // automatic following, not a remembered user choice.
        private void OnSystemPrefs(object s, UserPreferenceChangedEventArgs e)
        {
            // BeginInvoke queues the restyle onto the form's UI thread; if it throws, for example
            // because the window handle does not exist yet, the change is skipped.
            try
            {
                BeginInvoke((MethodInvoker)delegate
                {
                    Anim.Refresh();
                    // Passes the stored _dark choice, so following the system only refreshes
                    // colours and motion and does not change the user's theme choice.
                    UI.ApplyTheme(_dark);
                    ApplyChrome();
                    Relayout();
                });
            }
            catch { }
        }

        /// <summary>
        /// Shows at most one warning, by priority: missing files first, then an engine that never
        /// ran, then no GPU found. A complete install with a GPU shows nothing.
        /// </summary>
        private void CheckInstall()
        {
            try
            {
                List<string> missing = new List<string>();
                if (!File.Exists(PacaExe)) missing.Add("pacascale.exe");
                if (!File.Exists(Path.Combine(_exeDir, "ncnn.dll"))) missing.Add("ncnn.dll");
                if (!File.Exists(Path.Combine(_exeDir, "libpacascale.dll"))) missing.Add("libpacascale.dll");
                foreach (string dll in new string[] { "ffmpeg.exe", "ffprobe.exe", "vcruntime140.dll", "vcruntime140_1.dll", "msvcp140.dll", "vcomp140.dll" })
                    if (!File.Exists(Path.Combine(_exeDir, dll))) missing.Add(dll);
                if (!Directory.Exists(Path.Combine(_exeDir, "models"))) missing.Add(@"models\ folder");

                if (missing.Count > 0)
                {
                    MessageBox.Show(this,
                        "This PacaScale copy looks incomplete - these files are missing next to the app:\n\n  • " + string.Join("\n  • ", missing.ToArray()) +
                        "\n\nPlease re-install PacaScale or extract the full package. You can verify your\nfiles against CHECKSUMS.txt included with the download.",
                        "PacaScale", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                else if (!_gpuFound && !_engineRan)
                {
                    MessageBox.Show(this,
                        "The PacaScale engine could not start on this PC.\n\nThis usually means the copy is incomplete or damaged, or a security\nprogram is blocking pacascale.exe. Please re-install PacaScale (or\nextract the full package again), then reopen the app.",
                        "PacaScale", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                else if (!_gpuFound)
                {
                    MessageBox.Show(this,
                        "No compatible GPU was detected on this PC.\n\nPacaScale upscales using the GPU, so it needs a Vulkan-capable\ngraphics chip (NVIDIA, AMD, or Intel) with up-to-date drivers.\n\nTry updating your graphics drivers, then reopen PacaScale.",
                        "PacaScale", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch { }
        }

        #endregion

        #region theme / layout

        /// <summary>
        /// Restoring the theme from LoadSettings passes persist false, so loading never writes back
        /// the value it just read.
        /// </summary>
        private void SetTheme(bool dark, bool persist)
        {
            _dark = dark;
            UI.ApplyTheme(dark);
            ApplyChrome();
            if (persist) SaveSettings();
        }

        /// <summary>
        /// Returns early until the header exists, since every control restyled here is created by
        /// BuildUi.
        /// </summary>
        private void ApplyChrome()
        {
            if (_header == null) return;
            BackColor = UI.Bg;
            _body.BackColor = UI.Bg;
            _content.BackColor = UI.Bg;
            _header.BackColor = UI.Chrome;
            _footer.BackColor = UI.Chrome;
            _donePanel.BackColor = UI.Chrome;
            _logWrap.BackColor = UI.Chrome;
            _advBody.BackColor = UI.Card;
            _queueInner.BackColor = UI.Card;
            // Cards sit on the recessed well - the well's own fill, so the card hairline
            // reads as the only divider.
            foreach (Control c in new Control[] { _modeCard, _setCard, _advCard, _drop }) c.BackColor = UI.Bg;

            _txtOutput.ApplyTheme();
            _txtLog.BackColor = LogBg;
            _txtLog.ForeColor = UI.Ink2;
            // Pixel size is 12 times the scale, with a floor of 8: 0.75 gives 9 and 2 gives 24.
            _txtLog.Font = new Font("Consolas", Math.Max(8f, 12f * UI.Scale), FontStyle.Regular, GraphicsUnit.Pixel);
            // The control label follows the theme that would be switched to: "Dark" while light, "Light" while dark.
            {
                // Reads UI.Dark, the theme actually applied, rather than _dark, so the label
                // matches the colours on screen.
                bool dk = UI.Dark;
                _btnTheme.Text = dk ? "Light" : "Dark";
                _btnTheme.Icon = dk ? Ico.Sun : Ico.Moon;
                _btnTheme.AccessibleName = dk ? "Switch to light theme" : "Switch to dark theme";
                if (_tip != null) _tip.SetToolTip(_btnTheme, dk ? "Switch to light theme" : "Switch to dark theme");
            }
            RestyleWindow();

            UI.StyleScrollbars(_body);                                      // native Windows scrollbar
            UI.StyleScrollbars(_txtLog);
            UI.StyleScrollbars(_queueInner);                                // the queue's own scroll region
            SyncDrop();
            Invalidate(true);
        }

        /// <summary>
        /// High contrast uses the card colour, dark uses the background, and light uses Surface2.
        /// </summary>
        private static Color LogBg { get { return UI.HighContrast ? UI.Card : (UI.Dark ? UI.Bg : UI.Surface2); } }   // native view-background on the recessed well

        /// <summary>
        /// KeyPreview lets the form see keys before the focused control. Escape cancels only while
        /// running; Ctrl+O and Ctrl+V act only while idle.
        /// </summary>
        private void OnKey(object s, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape && _running)
            {
                RequestCancel();
                e.Handled = true;
                return;
            }
            if (e.Control && e.KeyCode == Keys.O && !_running)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                BrowseInput();
                return;
            }
            // Ctrl+V in the output path field or the log keeps its native editing behaviour.
            if (e.Control && e.KeyCode == Keys.V && !_running && !_txtOutput.ContainsFocus && !_txtLog.Focused)
            {
                if (PasteInput()) { e.Handled = true; e.SuppressKeyPress = true; }
            }
        }

        /// <summary>
        /// Returns true only when something was loaded, so an unusable clipboard leaves Ctrl+V
        /// unhandled. Two or more copied files become a queue and one becomes the input. Text is
        /// trimmed of spaces and quotes (as in a quoted path) and must be 3 to 999 characters long
        /// and name an existing file.
        /// </summary>
        private bool PasteInput()
        {
            try
            {
                if (Clipboard.ContainsFileDropList())
                {
                    StringCollection sc = Clipboard.GetFileDropList();
                    string[] files = new string[sc.Count];
                    sc.CopyTo(files, 0);
                    if (files.Length > 1) SetQueue(files);
                    else if (files.Length == 1) SetInput(files[0]);
                    return files.Length > 0;
                }
                if (Clipboard.ContainsText())
                {
                    string t = Clipboard.GetText().Trim().Trim('"');
                    if (t.Length > 2 && t.Length < 1000 && File.Exists(t)) { SetInput(t); return true; }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// While a run is active the user must confirm; any answer but Yes cancels the close. On
        /// Yes the flag is raised before the process is killed, so it is already set when the
        /// process exits; the partial output is then removed and any usage id released.
        /// </summary>
        private void OnClosing(object s, FormClosingEventArgs e)
        {
            if (_running)
            {
                DialogResult dr = MessageBox.Show(this,
                    "PacaScale is still working.\nCancel it and exit?", "PacaScale",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (dr != DialogResult.Yes)
                {
                    e.Cancel = true;
                    return;
                }
                _cancelRequested = true;
                TryKill();
                RemovePartialOutput();
                // The id is copied and the field cleared before Release, so no other path can
                // release the same id again.
                string id = _usageId;
                _usageId = null;
                if (id != null) { try { BrivavioAccount.Release(id, "cancelled", 4000); } catch { } }
            }
            if (_previewing)
            {
                Process pv = _hiddenProc;
                if (pv != null) { try { pv.Kill(); } catch { } }
            }
            SaveSettings();
            // ES_CONTINUOUS alone clears any keep-awake request, so the PC can sleep again once
            // the app exits.
            try { SetThreadExecutionState(ES_CONTINUOUS); } catch { }
        }

        #endregion

        #region settings persistence

        /// <summary>
        /// Writes to the current-user key only after LoadSettings has finished. Quality is stored
        /// per mode: in mode 1 the index goes to Quality_1, and the label to QualityLabel_1 if one
        /// is recorded. Both format indexes are saved whichever list is showing.
        /// </summary>
        private void SaveSettings()
        {
            if (!_loaded) return;
            try
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RegKey))
                {
                    if (k != null)
                    {
                        k.SetValue("Mode", (int)_mode);
                        k.SetValue("Factor", _cboFactor.SelectedIndex);
                        if (_gpusDetected) k.SetValue("Gpu", _cboGpu.SelectedIndex);
                        if (_cboFormat != null)
                        {
                            k.SetValue("FormatVideo", FmtIndexFor(false));
                            k.SetValue("FormatImage", FmtIndexFor(true));
                        }
                        if (_cboQuality != null)
                        {
                            k.SetValue("Quality_" + (int)_mode, _cboQuality.SelectedIndex);
                            string w;
                            if (_qualityWanted.TryGetValue((int)_mode, out w)) k.SetValue("QualityLabel_" + (int)_mode, w);
                        }
                        if (_chkGpuEnc != null && _gpusDetected) k.SetValue("GpuEnc", _chkGpuEnc.Checked ? 1 : 0);
                        k.SetValue("ThemeV2", _dark ? 1 : 0);
                        k.SetValue("Advanced", _advOpen ? 1 : 0);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Targets are delegates, so each control is looked up when its step runs rather than when
        /// the list is built; the first and last steps have no target.
        /// </summary>
        private List<TourStep> TourSteps()
        {
            return new List<TourStep>
            {
                new TourStep(null, "spike", Mood.Wave, "Hi, I'm Spike",
                    "Small in. Spike-sized out. Let me show you around PacaScale in under a minute."),
                new TourStep(delegate { return _seg; }, "spike", Mood.Idle, "Video or image",
                    "Pick what you are upscaling. Each one gets its own settings."),
                new TourStep(delegate { return _drop; }, "spike", Mood.Idle, "Drop it here",
                    "Drag a video or photo onto this area, or click to browse. Your original is never changed."),
                new TourStep(delegate { return _setCard; }, "spike", Mood.Idle, "How big, how sharp",
                    "Choose 2x or 4x, the quality, the format and where the result is saved."),
                new TourStep(delegate { return _btnEnhance; }, "mox", Mood.Working, "I'm Mox",
                    "Max effort. Mox effort. Press Enhance and I do the heavy lifting on your graphics card."),
                new TourStep(delegate { return _btnAccount; }, "biscuit", Mood.Wave, "I'm Biscuit",
                    "Biscuit fetches. You create. I look after your licence and the daily credits shared by all three apps."),
                new TourStep(delegate { return _btnAbout; }, "spike", Mood.Idle, "About and settings",
                    "Licences, the launch intro, and this tour whenever you want it again."),
                new TourStep(null, "spike", Mood.Happy, "Roar! You're ready",
                    "Five AI minds. Three apps. Zero busywork. Drop in a small file and watch it grow.")
            };
        }

        private void StartTour()
        {
            // The tour is marked done only through this callback.
            TourForm.Run(this, TourSteps(), delegate { SetTourDone(); });
        }

        // First launch only; later launches just check the registry and return.
        private void StartTourOnce()
        {
            if (!TourDone()) StartTour();
        }

        /// <summary>
        /// A missing key, a missing value or a read error all count as not done, so the tour will
        /// run.
        /// </summary>
        private static bool TourDone()
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RegKey))
                {
                    object v = k == null ? null : k.GetValue("TourDone");
                    return v != null && Convert.ToInt32(v) != 0;
                }
            }
            catch { }
            return false;
        }

        private static void SetTourDone()
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RegKey))
                    if (k != null) k.SetValue("TourDone", 1);
            }
            catch { }
        }

        /// <summary>
        /// Unlike TourDone, this defaults to true: a missing value or a read error leaves the intro
        /// on.
        /// </summary>
        private static bool IntroOn()
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RegKey))
                {
                    object v = k == null ? null : k.GetValue("Intro");
                    return v == null || Convert.ToInt32(v) != 0;
                }
            }
            catch { return true; }
        }

        private static void SetIntroOn(bool on)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RegKey))
                    if (k != null) k.SetValue("Intro", on ? 1 : 0);
            }
            catch { }
        }

        /// <summary>
        /// Mode is restored first because the quality value name depends on _mode, and
        /// UpdateQualityItems rebuilds the list before the stored index is checked against its
        /// count. Out-of-range values are ignored. The theme is applied after the key is closed,
        /// and _loaded is set last so SaveSettings stays inactive while all of this runs.
        /// </summary>
        private void LoadSettings()
        {
            bool darkVal = false;
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RegKey))
                {
                    if (k != null)
                    {
                        object mo = k.GetValue("Mode");
                        if (mo != null) { int mm = Convert.ToInt32(mo); if (mm >= 0 && mm <= 2) UpdateMode((Mode)mm); }
                        object fo = k.GetValue("Factor");
                        if (fo != null) { int f = Convert.ToInt32(fo); if (f >= 0 && f < _cboFactor.Items.Count) _cboFactor.SelectedIndex = f; }
                        object go = k.GetValue("Gpu");
                        if (go != null) { int gg = Convert.ToInt32(go); if (gg >= 0 && gg < _cboGpu.Items.Count) _cboGpu.SelectedIndex = gg; }
                        // Falls back to a value named Format when FormatVideo is absent.
                        object fvv = k.GetValue("FormatVideo") ?? k.GetValue("Format");
                        if (fvv != null) { int idx = Convert.ToInt32(fvv); if (idx >= 0 && idx <= 1) _fmtVideo = idx; }
                        object fiv = k.GetValue("FormatImage");
                        if (fiv != null) { int idx = Convert.ToInt32(fiv); if (idx >= 0 && idx <= 2) _fmtImage = idx; }
                        // The video index goes to the picker only when it shows the video list;
                        // otherwise it stays in _fmtVideo.
                        if (_cboFormat != null && !FormatListIsImage) _cboFormat.SelectedIndex = _fmtVideo;
                        // Restore the last quality choice for the current mode's own list.
                        UpdateQualityItems();
                        object qo = k.GetValue("Quality_" + (int)_mode);
                        if (qo != null && _cboQuality != null)
                        {
                            int qi = Convert.ToInt32(qo);
                            if (qi >= 0 && qi < _cboQuality.Items.Count) _cboQuality.SelectedIndex = qi;
                        }
                        object eo = k.GetValue("GpuEnc");
                        if (eo != null) _gpuEncPref = Convert.ToInt32(eo);
                        object tv = k.GetValue("ThemeV2");
                        if (tv != null) darkVal = Convert.ToInt32(tv) != 0;
                        object av = k.GetValue("Advanced");
                        if (av != null) SetAdvanced(Convert.ToInt32(av) != 0, false);
                        UpdateGpuEncState();
                    }
                }
            }
            catch { }
            // Theme is applied with persist false; the restored value needs no write-back.
            if (darkVal) SetTheme(true, false);
            SyncAdvanced();
            _loaded = true;
        }

        #endregion

        #region small factories

        /// <summary>
        /// Passed as method groups to the Surface properties, so a label reads the current theme
        /// colour each time, and a theme switch is picked up without recreating the label.
        /// </summary>
        private Color SurfChrome() { return UI.Chrome; }
        private Color SurfCard() { return UI.Card; }
        private Color SurfBg() { return UI.Bg; }
        private static int S(int v) { return UI.S(v); }

        /// <summary>
        /// An 11px semibold label in Ink3 drawn over the page background, used for headings above
        /// the cards.
        /// </summary>
        private PLabel SectionHeader(string text)
        {
            return new PLabel { Text = text, FontPx = 11f, Semibold = true, ForeColor = UI.Ink3, Surface = SurfBg };
        }

        /// <summary>
        /// A 14px label in the main ink colour drawn over the card surface, used for the labels of
        /// settings rows.
        /// </summary>
        private PLabel RowLabel(string text)
        {
            return new PLabel { Text = text, FontPx = 14f, ForeColor = UI.Ink, Surface = SurfCard };
        }

        #endregion
    }
}
