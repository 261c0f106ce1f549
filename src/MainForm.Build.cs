/*
 * Builds the main window's controls in code, wires their events, and positions the header by hand.
 * BuildUi creates a top header, a bottom footer, and a scrolling body. User changes are routed
 * through SyncDrop, SyncAdvanced, SaveSettings and the layout methods. SyncDrop and SetAdvanced
 * mirror form state into the drop zone and the Advanced disclosure, starting animators whose
 * Changed callbacks re-run layout. Relayout sets the header and footer heights first, then lays
 * out the header, footer and body in that order.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;

namespace PacaScale
{
    internal partial class MainForm : PForm
    {
        // =============================== BUILD ==================================
        private void BuildUi()
        {
            // ----------------------------------------------------------- OBJECTS
            _tip = new ToolTip { AutoPopDelay = 8000, InitialDelay = 500, ReshowDelay = 200 };

            // These are created before any handler is attached, because the TextChanged handlers
            // below reach _dzText and _resHint.
            _txtInput = new TextBox();
            _dzText = new Label();
            _typeChip = new Chip();
            _resHint = new PLabel { Text = "Your original is never changed.", ForeColor = UI.Ink3 };
            _txtInput.TextChanged += (s, e) =>
            {
                // While _suppressInputChange is set, this handler skips the placeholder,
                // output-name and Enhance updates; the separate SyncDrop handler below still runs.
                if (_suppressInputChange) return;
                // The placeholder label shows only while the input box is empty.
                _dzText.Visible = _txtInput.Text.Length == 0;
                RefreshOutputName();
                UpdateEnhanceEnabled();
            };
            // SyncDrop can fire here before _drop exists, which is why SyncDrop returns early when
            // _drop is null.
            _txtInput.TextChanged += (s, e) => SyncDrop();
            // SyncDrop passes the hint's text and colour into the drop zone, so either one
            // changing must re-render it.
            _resHint.TextChanged += (s, e) => SyncDrop();
            _resHint.ForeColorChanged += (s, e) => SyncDrop();

            // ----------------------------------------------------------- HEADER
            _header = new BufferedPanel { Dock = DockStyle.Top, Height = S(HEADER_H), BackColor = UI.Chrome, TabIndex = 0 };
            // The column maths matches LayoutHeader, so the painted logo and wordmark line up with
            // the positioned buttons; for example, cw = 1000 with S(MAX_COL) = 800 gives x0 = 100.
            _header.Paint += delegate(object s, PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                int cw = ClientSize.Width;
                int pw = Math.Min(cw, S(MAX_COL));
                int x0 = Math.Max(0, (cw - pw) / 2);
                int hh = _header.Height;
                int ox = x0 + S(GUT);
                int sz = S(36);
                Brand.DrawLogo(g, new RectangleF(ox, (hh - sz) / 2f, sz, sz), _logo);
                int tx = ox + sz + S(12);
                Font fb = UI.F(19f, false);
                TextFormatFlags trim = TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;
                // "Paca" is measured without padding so that "Scale" starts exactly where it ends,
                // giving a two-tone wordmark in one line.
                int wPac = TextRenderer.MeasureText(g, "Paca", fb, Size.Empty, TextFormatFlags.NoPadding).Width;
                UI.Text(g, "Paca", fb, new Rectangle(tx, hh / 2 - S(23), S(120), S(25)), UI.Ink, trim);
                UI.Text(g, "Scale", fb, new Rectangle(tx + wPac, hh / 2 - S(23), S(120), S(25)), UI.Ink3, trim);
                UI.Text(g, "AI video & image upscaling", UI.F(12.5f, false), new Rectangle(tx, hh / 2 + S(2), S(260), S(18)), UI.Ink2, trim);
                // Drawing at hh - 0.5 puts the one-pixel hairline on the last pixel row of the
                // header.
                using (Pen p = new Pen(UI.Hairline)) g.DrawLine(p, 0, hh - 0.5f, _header.Width, hh - 0.5f);
            };

            _seg = new Segmented { Surface = SurfChrome, TabIndex = 0, AccessibleName = "Media type" };
            _seg.SetItems(new[] { "Video", "Image" });
            _seg.SelectedChanged += (s, e) => OnSegmentChanged();
            _btnTheme = new PButton { Text = "Dark", Kind = BtnKind.Plain, Quiet = true, Icon = Ico.Moon, IconOnly = true, Surface = SurfChrome, TabIndex = 1 };
            _btnTheme.Click += (s, e) => SetTheme(!_dark, true);
            _btnAbout = new PButton { Text = "About", Kind = BtnKind.Plain, Quiet = true, Icon = Ico.Info, IconOnly = true, Surface = SurfChrome, TabIndex = 2, AccessibleName = "Settings and about" };
            _btnAbout.Click += (s, e) => ShowAbout();
            _btnAccount = new PButton { Text = "Account", Kind = BtnKind.Plain, Quiet = true, FontPx = 13f, Surface = SurfChrome, TabIndex = 1, AccessibleName = "Brivavio account" };
            _btnAccount.Click += (s, e) => ShowAccount();
            _btnUpdate = new PButton { Text = "Update available", Kind = BtnKind.Tinted, FontPx = 13f, Surface = SurfChrome, TabIndex = 1, Visible = false, AccessibleName = "Update available" };
            _btnUpdate.Click += (s, e) => OfferUpdate();
            _header.Controls.Add(_seg);
            _header.Controls.Add(_btnTheme);
            _header.Controls.Add(_btnAbout);
            _header.Controls.Add(_btnAccount);
            _header.Controls.Add(_btnUpdate);
            // Account state and update checks start only once the form is first shown.
            Shown += delegate { RefreshAccount(); StartUpdateChecks(); };
            // Each reactivation refreshes the account unless an enhancement run is in progress.
            Activated += delegate { if (!_running) RefreshAccount(); };

            // ----------------------------------------------------------- FOOTER
            _footer = new BufferedPanel { Dock = DockStyle.Bottom, Height = S(FOOTER_H), BackColor = UI.Chrome, TabIndex = 2 };
            _footer.Paint += delegate(object s, PaintEventArgs e)
            {
                using (Pen p = new Pen(UI.Hairline)) e.Graphics.DrawLine(p, 0, 0.5f, _footer.Width, 0.5f);
            };

            _lblStage = new PLabel { Text = "Add a video to begin.", FontPx = 15.0f, Semibold = true, ForeColor = UI.Ink, FadeOnChange = true, Surface = SurfChrome };
            _lblStatus = new PLabel { Text = "Drop a file above or select Browse, then choose a mode.", FontPx = 12.5f, ForeColor = UI.Ink2, FadeOnChange = true, Surface = SurfChrome };
            _bar = new SlimBar { Surface = SurfChrome };
            _mascot = new MascotView { Surface = SurfChrome, Tip = _tip };
            _mascot.SetMood("spike", Mood.Wave);
            _footer.Controls.Add(_mascot);
            _footer.Controls.Add(_lblStage);
            _footer.Controls.Add(_lblStatus);
            _footer.Controls.Add(_bar);

            _btnDetails = new PButton { Text = "Details", Kind = BtnKind.Plain, Quiet = true, Icon = Ico.ChevDown, IconRight = true, FontPx = 13f, Surface = SurfChrome, TabIndex = 0, AccessibleName = "Show details" };
            _btnDetails.Click += (s, e) => ToggleLog();
            _btnPreview = new PButton { Text = "Preview result", Kind = BtnKind.Outline, Surface = SurfChrome, TabIndex = 1, Visible = false, AccessibleName = "Preview the result on one frame" };
            _btnPreview.Click += (s, e) => StartPreview();
            _btnEnhance = new PButton { Text = "Enhance Video", Kind = BtnKind.Primary, Radius = 12, FontPx = 15f, Surface = SurfChrome, TabIndex = 2 };
            _btnEnhance.Click += (s, e) => StartOrCancel();
            _btnPause = new PButton { Text = "Pause", Kind = BtnKind.Tinted, Surface = SurfChrome, TabIndex = 3, Visible = false };
            _btnPause.Click += (s, e) => TogglePause();
            _btnCancel = new PButton { Text = "Cancel", Kind = BtnKind.Danger, Surface = SurfChrome, TabIndex = 4, Visible = false };
            _btnCancel.Click += (s, e) => RequestCancel();

            _donePanel = new BufferedPanel { Visible = false, BackColor = UI.Chrome, TabIndex = 5 };
            _btnAgain = new PButton { Text = "Enhance again", Kind = BtnKind.Plain, Surface = SurfChrome, TabIndex = 0 };
            _btnAgain.Click += (s, e) => BackToReady();
            _btnPlay = new PButton { Text = "Play video", Kind = BtnKind.Tinted, Surface = SurfChrome, TabIndex = 1 };
            _btnPlay.Click += (s, e) => PlayOutput();
            _btnOpenFolder = new PButton { Text = "Open folder", Kind = BtnKind.Primary, Radius = 12, Surface = SurfChrome, TabIndex = 2 };
            _btnOpenFolder.Click += (s, e) => OpenFolder();
            _donePanel.Controls.Add(_btnAgain);
            _donePanel.Controls.Add(_btnPlay);
            _donePanel.Controls.Add(_btnOpenFolder);

            PButton[] footerBtns = new PButton[] { _btnDetails, _btnPreview, _btnEnhance, _btnPause, _btnCancel };
            // Each footer button calls LayoutFooter when its visibility is requested, so the row
            // reflows when Preview, Pause or Cancel appear or disappear.
            foreach (PButton b in footerBtns) { _footer.Controls.Add(b); b.VisibilityRequested = LayoutFooter; }
            _footer.Controls.Add(_donePanel);
            _donePanel.VisibilityRequested = LayoutFooter;

            _logWrap = new BufferedPanel { Visible = false, BackColor = UI.Chrome, TabIndex = 6 };
            _logWrap.Paint += delegate(object s, PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.PixelOffsetMode = PixelOffsetMode.Half;
                RectangleF r = new RectangleF(0.5f, 0.5f, _logWrap.Width - 1f, _logWrap.Height - 1f);
                UI.FillRound(g, LogBg, r, UI.Sf(12f));
                UI.StrokeRound(g, UI.Hairline, r, UI.Sf(12f), 1f);
            };
            _txtLog = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.None, AcceptsReturn = true, WordWrap = true, AccessibleName = "Technical details" };
            _txtLog.HandleCreated += delegate { UI.StyleScrollbars(_txtLog); };
            _logWrap.Controls.Add(_txtLog);
            _footer.Controls.Add(_logWrap);

            _footer.MouseMove += delegate(object s, MouseEventArgs e)
            {
                // The hint shows only while Enhance is disabled, meant to be visible, and under
                // the pointer. The button's Bounds are in footer coordinates, so they compare
                // directly with e.Location.
                bool show = !_btnEnhance.Enabled && _btnEnhance.WantVisible && _btnEnhance.Bounds.Contains(e.Location);
                // _hintShown stops the tooltip from being re-shown on every mouse move while the
                // pointer stays on the button.
                if (show == _hintShown) return;
                _hintShown = show;
                // The tooltip appears 30 scaled pixels above the button and hides after 5000 ms.
                if (show) _tip.Show(MissingHint(), _footer, _btnEnhance.Left, _btnEnhance.Top - S(30), 5000);
                else _tip.Hide(_footer);
            };
            _footer.MouseLeave += delegate { if (_hintShown) { _hintShown = false; _tip.Hide(_footer); } };
            _footer.MouseDown += delegate(object s, MouseEventArgs e)
            {
                // A click on the disabled Enhance button outside a run explains what is missing:
                // it pulses the drop zone, writes the hint into the stage label, and moves focus
                // to Browse.
                if (!_btnEnhance.Enabled && _btnEnhance.WantVisible && _btnEnhance.Bounds.Contains(e.Location) && !_running)
                {
                    _drop.Pulse();
                    _lblStage.Text = MissingHint();
                    // A focus failure here is swallowed so the click handler cannot throw.
                    try { _btnBrowse.Focus(); } catch { }
                }
            };

            // ----------------------------------------------------------- BODY
            _body = new BufferedPanel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = UI.Bg, TabIndex = 1 };
            _body.HandleCreated += delegate { UI.StyleScrollbars(_body); };
            _content = new BufferedPanel { BackColor = UI.Bg };
            _body.Controls.Add(_content);

            _inHeader = SectionHeader("VIDEO");
            _drop = new DropZone { TabIndex = 0 };
            _drop.BrowseRequested += delegate { if (!_running) BrowseInput(); };
            // Surface returns the drop zone's current fill, so the button's background keeps
            // matching the zone as it animates.
            _btnBrowse = new PButton { Text = "Browse…", Kind = BtnKind.Tinted, FontPx = 13.5f, TabIndex = 0, Surface = delegate { return _drop.FillNow; } };
            _btnBrowse.Click += delegate { BrowseInput(); };
            _drop.Browse = _btnBrowse;
            _drop.Controls.Add(_btnBrowse);

            _queueInner = new BufferedPanel { AutoScroll = true, BackColor = UI.Card, Visible = false, TabIndex = 1 };
            _queueInner.HandleCreated += delegate { UI.StyleScrollbars(_queueInner); };
            _drop.Controls.Add(_queueInner);

            _modeHdr = SectionHeader("MODE");
            _modeCard = new Card { TabIndex = 1 };
            _rows = new ModeRow[]
            {
                new ModeRow(Mode.Upscale, "Upscale & sharpen", "Best for films and real-life footage"),
                new ModeRow(Mode.Anime, "Upscale anime", "Highest quality for drawn & animated video"),
                new ModeRow(Mode.Smooth, "Smooth motion", "Adds in-between frames for fluid playback"),
            };
            // Every row shares one handler and reads the chosen mode from the sending row.
            foreach (ModeRow r in _rows) r.Picked += delegate(object s, EventArgs e) { UpdateMode(((ModeRow)s).Mode); };
            _modeList = new ModeList(_rows) { Surface = SurfCard, TabIndex = 0 };
            _modeCard.Controls.Add(_modeList);

            _setHdr = SectionHeader("OUTPUT");
            _setCard = new Card { TabIndex = 2 };
            _lblFactor = RowLabel("Upscale to");
            _cboFactor = new MenuPicker { AlignRight = true, AccessibleName = "Upscale to", Surface = SurfCard, TabIndex = 0 };
            // A new factor cascades in order: the quality list is rebuilt for it, then the output
            // name, the resolution hint, and the saved settings.
            _cboFactor.SelectedChanged += delegate { UpdateQualityItems(); RefreshOutputName(); UpdateResHint(); SaveSettings(); };
            _lblQuality = RowLabel("Quality");
            _cboQuality = new MenuPicker { AlignRight = true, AccessibleName = "Quality / model", Surface = SurfCard, TabIndex = 1 };
            // The chosen quality is remembered per mode, indexed by (int)_mode, so switching modes
            // can restore each mode's own choice.
            _cboQuality.SelectedChanged += delegate { _qualityWanted[(int)_mode] = _cboQuality.SelectedText; SaveSettings(); };
            _lblSaveAs = RowLabel("Save as");
            _cboFormat = new MenuPicker { AlignRight = true, AccessibleName = "Save as file format", Surface = SurfCard, TabIndex = 2 };
            _cboFormat.SetItems(new[] { "MP4 (most compatible)", "MKV (best for large / HEVC)" });
            _cboFormat.SelectedChanged += delegate { RefreshOutputName(); SaveSettings(); };
            _lblSaveTo = RowLabel("Save to");
            _txtOutput = new PathField { Surface = SurfCard, TabIndex = 3 };
            _txtOutput.Box.AccessibleName = "Save enhanced file to";
            // Only edits made while the field has focus count as user edits, so text set by code
            // does not mark the path as edited.
            _txtOutput.TextChanged += delegate { if (_txtOutput.ContainsFocus) _outputEdited = true; };
            _btnOut = new PButton { Text = "Change…", Kind = BtnKind.Outline, FontPx = 13f, Radius = 9, Surface = SurfCard, TabIndex = 4, AccessibleName = "Change where the result is saved" };
            _btnOut.Click += delegate { BrowseOutput(); };
            Control[] srows = new Control[] { _lblFactor, _cboFactor, _lblQuality, _cboQuality, _lblSaveAs, _cboFormat, _lblSaveTo, _txtOutput, _btnOut };
            foreach (Control c in srows) _setCard.Controls.Add(c);

            _advCard = new Card { TabIndex = 3 };
            _advHead = new DisclosureRow { Text = "Advanced", Surface = SurfCard, TabIndex = 0, AccessibleName = "Advanced settings" };
            _advHead.Click += delegate { SetAdvanced(!_advOpen, true); };
            _advBody = new BufferedPanel { BackColor = UI.Card, TabIndex = 1 };
            _advBody.Paint += delegate(object ps, PaintEventArgs pe)
            {
                // The separator sits on the last pixel row of the first row, inset by S(18) - S(6)
                // at each side. It is drawn only when the body is taller than that row plus 2 px,
                // so it stays hidden while the section is collapsed or nearly so.
                int sep = S(ROW_H) - 1, ins = S(18) - S(6);
                if (_advBody.Height > sep + 2)
                    using (Pen p = new Pen(UI.Hairline)) pe.Graphics.DrawLine(p, ins, sep + 0.5f, _advBody.Width - ins, sep + 0.5f);
            };
            _lblGpu = RowLabel("GPU");
            _cboGpu = new MenuPicker { AlignRight = true, AccessibleName = "GPU", Surface = SurfCard, TabIndex = 0 };
            // Changing the GPU can change whether fast encoding is available, so the encoder state
            // is updated before the summary is rebuilt.
            _cboGpu.SelectedChanged += delegate { UpdateGpuEncState(); SaveSettings(); SyncAdvanced(); };
            _chkGpuEnc = new ToggleRow { Text = "Faster GPU video encoding (NVIDIA)", Surface = SurfCard, TabIndex = 1 };
            _chkGpuEnc.CheckedChanged += delegate { SaveSettings(); SyncAdvanced(); };
            // The summary's "fast encoding" suffix depends on the toggle being enabled, so
            // enabling or disabling it must refresh the summary.
            _chkGpuEnc.EnabledChanged += delegate { SyncAdvanced(); };
            _advBody.Controls.Add(_lblGpu);
            _advBody.Controls.Add(_cboGpu);
            _advBody.Controls.Add(_chkGpuEnc);
            _advCard.Controls.Add(_advHead);
            _advCard.Controls.Add(_advBody);

            _note = new PLabel { Text = "Your original file is never changed.", FontPx = 12.5f, ForeColor = UI.Ink3, Icon = Ico.Lock, Surface = SurfBg };

            Control[] bodyKids = new Control[] { _inHeader, _drop, _modeHdr, _modeCard, _setHdr, _setCard, _advCard, _note };
            foreach (Control c in bodyKids) _content.Controls.Add(c);

            _tip.SetToolTip(_btnBrowse, "Choose a video or image to enhance  (Ctrl+O)");
            _tip.SetToolTip(_btnOut, "Change where the result is saved");
            _tip.SetToolTip(_btnEnhance, "Start enhancing  (Enter)");
            _tip.SetToolTip(_btnDetails, "Show the technical log");
            _tip.SetToolTip(_btnPreview, "Try these settings on one frame first");
            _tip.SetToolTip(_btnAbout, "Settings and about: the tour, launch intro, cinematic moments, licences");
            _tip.SetToolTip(_btnCancel, "Stop and discard this run  (Esc)");

            // Animator steps re-run layout: the drop and Advanced animators reflow the body, and
            // the log animator resizes the footer.
            _dropA.Changed = LayoutBody;
            _advA.Changed = LayoutBody;
            _logA.Changed = LayoutLog;
            // All three animators use the same 0.002 threshold.
            _dropA.Eps = _advA.Eps = _logA.Eps = 0.002;

            // The Fill body is added first and the header last, so the header and footer claim
            // their edges when docking runs and the body fills what remains.
            Controls.Add(_body);
            Controls.Add(_footer);
            Controls.Add(_header);
        }

        /// <summary>
        /// The wording follows whether the current input is an image or a video.
        /// </summary>
        private string MissingHint() { return _inputIsImage ? "Add an image first — drop it above or select Browse." : "Add a video first — drop it above or select Browse."; }

        /// <summary>
        /// Returns the footer from the finished state to the ready state: the done buttons are
        /// swapped for Enhance and the mascot, labels and progress bar are reset.
        /// </summary>
        private void BackToReady()
        {
            _donePanel.Visible = false; _btnEnhance.Visible = true;
            if (_mascot != null) _mascot.SetMood("spike", Mood.Idle);
            _lblStage.ForeColor = UI.Ink; _lblStage.Text = "Ready when you are.";
            // In batch mode the status shows the queue count; otherwise it shows the input's file
            // name. The try guards Path.GetFileName against a path it cannot parse.
            try { _lblStatus.Text = Batch ? _queue.Count + " files queued." : Path.GetFileName(_txtInput.Text.Trim()); } catch { }
            _bar.Value = 0; UpdateEnhanceEnabled();
            // Focus is moved in a try so a control that cannot take focus does not break the
            // reset.
            try { _btnEnhance.Focus(); } catch { }
        }

        // ============================ PROCEDURES ==============================

        private void SyncDrop()
        {
            // _drop is created later in BuildUi than the input box's handlers, so early calls must
            // stop here.
            if (_drop == null) return;
            string path = _txtInput.Text.Trim();
            bool has = path.Length > 0;
            string name = path, dir = "";
            // Only a single file is split into name and folder; for example, C:\clips\a.mp4 gives
            // "a.mp4" and "C:\clips". In batch mode the raw text is kept as the name.
            if (has && !Batch)
            {
                try { name = Path.GetFileName(path); dir = Path.GetDirectoryName(path) ?? ""; }
                catch { name = path; dir = ""; }
            }
            _drop.WantImage = _inputIsImage;
            _drop.Kind = Batch ? ChipKind.Files : (_inputIsImage ? ChipKind.Image : ChipKind.Video);
            _drop.SetState(has, name, dir, _resHint.Text, _resHint.ForeColor);
            _btnBrowse.Text = has ? "Change…" : "Browse…";
            _btnBrowse.Kind = has ? BtnKind.Outline : BtnKind.Tinted;
            _btnBrowse.AccessibleName = has ? "Choose a different file" : "Browse for a video or image";
            double want = has ? 1.0 : 0.0;
            // The animator is touched only when its target changes. While the form is on screen it
            // animates toward 1 (file present) or 0 (empty); before that it snaps, so the first
            // layout is already final.
            if (_dropA.Target != want) { if (IsHandleCreated && Visible) _dropA.Set(want); else _dropA.Snap(want); }
            // Layout runs on every call, because the drop zone's content may change height even
            // when the target does not.
            LayoutBody();
        }

        private void SetAdvanced(bool open, bool persist)
        {
            _advOpen = open;
            _advHead.Expanded = open;
            // The same animate-when-visible, otherwise-snap rule as SyncDrop applies here, so
            // settings restored at startup do not animate.
            if (IsHandleCreated && Visible) _advA.Set(open ? 1.0 : 0.0); else _advA.Snap(open ? 1.0 : 0.0);
            SyncAdvanced();
            // persist is false when the state is applied from saved settings, so restoring them
            // does not write them straight back.
            if (persist) SaveSettings();
        }

        private void SyncAdvanced()
        {
            // Handlers can call this before the Advanced controls exist, so it does nothing until
            // both are built.
            if (_advHead == null || _cboGpu == null) return;
            string gpu = _cboGpu.SelectedText;
            int d = gpu.IndexOf('—');
            // Only the text after the first em dash is kept, so "GPU 0 — Card A" becomes "Card A".
            // A dash at the very end leaves the text unchanged.
            if (d >= 0 && d + 1 < gpu.Length) gpu = gpu.Substring(d + 1).Trim();
            // The suffix is added only when fast encoding is both available (enabled) and switched
            // on.
            if (_chkGpuEnc != null && _chkGpuEnc.Enabled && _chkGpuEnc.Checked) gpu += "  ·  fast encoding";
            _advHead.Summary = gpu;
            _advHead.Invalidate();
        }

        private void Relayout()
        {
            // _inLayout blocks re-entry while the heights are set, since resizing docked panels
            // can raise events that call Relayout again. The three Layout calls run after the flag
            // is cleared.
            if (_header == null || _inLayout) return;
            _inLayout = true;
            try
            {
                _header.Height = S(HEADER_H);
                // The footer grows by the log animator's fraction of the log height; for example,
                // a value of 0.5 with S(LOG_H) = 200 adds 100 px.
                _footer.Height = S(FOOTER_H) + (int)Math.Round(_logA.Value * S(LOG_H));
            }
            finally { _inLayout = false; }
            LayoutHeader();
            LayoutFooter();
            LayoutBody();
        }

        private void LayoutHeader()
        {
            int cw = ClientSize.Width;
            int pw = Math.Min(cw, S(MAX_COL));
            int x0 = Math.Max(0, (cw - pw) / 2);
            int hh = S(HEADER_H);
            int eb = S(QROW);
            // The buttons are placed right to left: About sits at the column's right gutter, Theme
            // 4 px to its left, and Account 6 px left of Theme, all vertically centred.
            _btnAbout.SetBounds(x0 + pw - S(GUT) - eb, (hh - eb) / 2, eb, eb);
            _btnTheme.SetBounds(_btnAbout.Left - S(4) - eb, (hh - eb) / 2, eb, eb);
            // The Account button is at least S(84) wide, or its text width plus 28 px if that is
            // larger.
            int accW = Math.Max(S(84), UI.Measure(_btnAccount.Text, UI.F(13f, false)).Width + S(28));
            _btnAccount.SetBounds(_btnTheme.Left - S(6) - accW, (hh - eb) / 2, accW, eb);
            // The brand block is as wide as the wider of the tagline and the wordmark.
            _brandW = Math.Max(UI.Measure("AI video & image upscaling", UI.F(12.5f, false)).Width, UI.Measure("PacaScale", UI.F(18f, true)).Width);
            int segW = S(232), segH = S(QROW);
            int segX = (cw - segW) / 2;
            // The segment control may not start before the gutter, the logo slot, the brand text
            // and a second gutter.
            int segMin = x0 + S(GUT) + S(ROW_H) + _brandW + S(GUT);
            int segMax = _btnAccount.Left;
            // When the update button is visible, it sits left of Account and becomes the segment
            // control's right limit instead.
            if (_btnUpdate != null && _btnUpdate.Visible) { int updW = UI.Measure(_btnUpdate.Text, UI.F(13f, false)).Width + S(28); _btnUpdate.SetBounds(_btnAccount.Left - S(6) - updW, (hh - eb) / 2, updW, eb); segMax = _btnUpdate.Left; }
            segMax -= S(16);
            // The control is centred in the window, then clamped. For example, cw = 1000 and segW
            // = 232 give segX = 384, which moves to 400 if segMin is 400. When the room is too
            // narrow, segMin takes precedence over the right limit.
            segX = Math.Min(Math.Max(segX, segMin), Math.Max(segMin, segMax - segW));
            _seg.SetBounds(segX, (hh - segH) / 2, segW, segH);
            _header.Invalidate();
        }
    }
}
