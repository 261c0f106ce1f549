/*
 * Lays out the footer and the two-column body by hand, and keeps the input, mode, quality and GPU
 * choices in step with each other. LayoutFooter and LayoutBody compute every bound from the client
 * width and from the animation values _logA, _dropA and _advA. Both share the _inLayout flag, so a
 * call made while a pass is running returns at once. Input arrives through BrowseInput,
 * OnSegmentChanged, SetInput or SetQueue. Each of these resets queue and output state, then
 * re-runs much of the same refresh chain so labels, pickers and buttons match the new input.
 * UpdateMode and UpdateQualityItems rebuild the factor and quality pickers, QualityArgs turns the
 * picked level into engine flags through the parallel _qualityFlags list, and PopulateGpus fills
 * the GPU picker from the engine's --list-devices output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace PacaScale
{
    internal partial class MainForm : PForm
    {
        private void LayoutFooter()  // the pinned footer row's width + height, centred in the client area
        {
            // Returns before the controls exist and while any layout pass is running; the flag is
            // cleared in finally, so an exception cannot leave every later layout blocked.
            if (_footer == null || _btnDetails == null || _logWrap == null || _inLayout) { return; }
            _inLayout = true;
            try
            {
                // Preview is offered only outside Smooth mode, while nothing runs and Enhance is
                // meant to show; Visible is written only when it differs, so an unchanged state
                // causes no extra visibility change.
                bool wantPreview = _mode != Mode.Smooth && !_running && _btnEnhance.WantVisible;
                if (_btnPreview.WantVisible != wantPreview) { _btnPreview.Visible = wantPreview; }

                int pw = ClientSize.Width;
                // The column is capped at S(MAX_COL) and centred; when the window is narrower than
                // that, bw is the full client width and offx is 0.
                int bw = Math.Min(pw, S(MAX_COL));
                int offx = Math.Max(0, (pw - bw) / 2);
                int contentX = offx + S(GUT);
                int contentW = bw - 2 * S(GUT);
                int padY = S(13);
                int btnH = S(44);
                int bot = S(5);
                int gap = S(10);
                // `right` is a cursor that starts at the content's right edge and moves left past
                // each visible button plus a gap, so buttons pack right to left: done panel,
                // Enhance, Cancel, Pause, Preview, then Details.
                int right = contentX + contentW;
                // The done panel holds three buttons side by side: again, then play, then open
                // folder. `doneW` is their widths plus the two gaps between them.
                if (_donePanel.WantVisible)
                {
                    int openW = S(136);
                    int playW = S(128);
                    int againW = S(132);
                    int doneW = openW + playW + againW + 2 * gap;
                    _donePanel.SetBounds(right - doneW, padY, doneW, btnH + bot);
                    // The three done buttons are placed relative to the done panel, so their x
                    // starts at 0 rather than at the panel's position in the footer.
                    _btnAgain.SetBounds(0, 0, againW, btnH);
                    _btnPlay.SetBounds(againW + gap, 0, playW, btnH);
                    _btnOpenFolder.SetBounds(againW + gap + playW + gap, 0, openW, btnH + bot);
                    right -= doneW + gap;
                }
                if (_btnEnhance.WantVisible)
                {
                    int enhanceW = S(188);
                    _btnEnhance.SetBounds(right - enhanceW, padY, enhanceW, btnH + bot);
                    right -= enhanceW + gap;
                }
                if (_btnCancel.WantVisible)
                {
                    int cancelW = S(112);
                    _btnCancel.SetBounds(right - cancelW, padY, cancelW, btnH);
                    right -= cancelW + gap;
                }
                if (_btnPause.WantVisible)
                {
                    int pauseW = S(112);
                    _btnPause.SetBounds(right - pauseW, padY, pauseW, btnH);
                    right -= pauseW + gap;
                }
                if (_btnPreview.WantVisible)
                {
                    int previewW = S(172);
                    _btnPreview.SetBounds(right - previewW, padY, previewW, btnH);
                    right -= previewW + gap;
                }
                // Details is placed whether or not other buttons show, S(4) lower than them and
                // QROW tall, with a wider S(14) gap before the status text.
                int detailsW = S(98);
                _btnDetails.SetBounds(right - detailsW, padY + S(4), detailsW, S(QROW));
                right -= detailsW + S(14);
                // Whatever is left of Details becomes the width of the stage and status labels,
                // and they keep at least S(40) even when buttons crowd them out.
                int statRight = right;
                int mascotW = S(60);
                _mascot.SetBounds(contentX - S(6), S(4), mascotW, S(62));
                int statLeft = contentX + mascotW + S(4);
                _lblStage.SetBounds(statLeft, S(11), Math.Max(S(40), statRight - statLeft), S(24));
                _lblStatus.SetBounds(statLeft, S(36), Math.Max(S(40), statRight - statLeft), S(20));
                _bar.SetBounds(contentX, S(69), contentW, S(6));
                // The log's height scales S(LOG_H) by the _logA value, so a value of 0.5 gives
                // half of it; until the height passes S(28) the log stays hidden rather than
                // showing a thin sliver.
                int curLogH = (int)Math.Round(_logA.Value * S(LOG_H));
                bool showLog = curLogH > S(28);
                if (showLog)
                {
                    // The log panel starts just above the bottom of the footer row, and the text
                    // box inside it is inset and never under 4 pixels tall.
                    _logWrap.SetBounds(contentX, S(FOOTER_H) - S(2), contentW, curLogH - S(12));
                    _txtLog.SetBounds(S(12), S(10), _logWrap.Width - S(18), Math.Max(4, _logWrap.Height - S(20)));
                }
                if (_logWrap.WantVisible != showLog) { _logWrap.Visible = showLog; }
            }
            finally { _inLayout = false; }
        }

        private int QueueListHeight()  // queue list's height: as many rows as fit in _body, between 3 and 6
        {
            // Single-file mode has no queue list, so it takes no height.
            if (!Batch) { return 0; }
            int overhead = S(362) + 2 * Card.ShadowRoom;  // the mode card, headers and gaps below the queue
            int avail = (_body != null ? _body.ClientSize.Height : 0) - overhead;
            // Room is clamped to 3..6 rows, and Math.Max(1, ...) keeps the division off zero; the
            // result is then cut to the queue length, so 2 files give 2 rows and 10 files with
            // room for 8 give 6.
            int maxRows = Math.Max(3, Math.Min(6, avail / Math.Max(1, S(QROW))));
            return Math.Min(_queue.Count, maxRows) * S(QROW);
        }

        private void LayoutBody()  // two columns side by side: left = drop card and mode list, right = settings and details; the layout column is centred and never narrower than MIN_W
        {
            if (_body == null || _content == null || _inLayout) { return; }
            _inLayout = true;
            try
            {
                Size av = _body.ClientSize;
                int cw = av.Width;
                // The column is the client width capped at S(MAX_COL), but never less than
                // S(MIN_W) minus the scroll bar width and S(4), so a narrow body gets a column
                // wider than itself.
                int bw = Math.Max(S(MIN_W) - SystemInformation.VerticalScrollBarWidth - S(4),
                    Math.Min(cw, S(MAX_COL)));
                int offx = Math.Max(0, (cw - bw) / 2);  // centre the layout column in the client area
                int x = S(GUT);  // left edge of the layout column
                int w = bw - 2 * S(GUT);  // its width
                // Integer halving gives the spare pixel to the right column: with w 500 and
                // S(COLGAP) 21, cardW is 239 and rightW is 240.
                int cardW = (w - S(COLGAP)) / 2;  // left column's width
                int rightX = x + cardW + S(COLGAP);  // right column's left edge
                int rightW = w - cardW - S(COLGAP);  // right column's width
                int shadow = Card.ShadowRoom;
                int rowH = S(ROW_H);

                int hdrH = S(18);
                int y = S(14);
                _inHeader.SetBounds(x + S(4), y, cardW - S(8), S(18));
                y += S(24);  // heading-to-card gap

                double dropFactor = _dropA.Value;
                bool loaded = _drop.Loaded;
                // The drop card's height blends from S(DROP_EMPTY) at a factor of 0 to
                // S(DROP_LOADED) at 1, and halfway between them at 0.5.
                int dropH = (int)Math.Round(S(DROP_EMPTY) + (S(DROP_LOADED) - S(DROP_EMPTY)) * dropFactor);
                int queueListH = loaded && Batch ? QueueListHeight() : 0;
                _drop.HeaderH = queueListH > 0 ? dropH : 0;
                // The card's total height adds the queue list and an S(8) spacer only when a list
                // is shown, plus the shadow room.
                _drop.SetBounds(x, y, cardW, dropH + (queueListH > 0 ? queueListH + S(8) : 0) + shadow);
                // The empty card centres Browse horizontally below the gallery area; the loaded
                // card moves it to the right edge, vertically centred in the drop area.
                if (!loaded)
                {
                    int galleryH = S(132);
                    int pv = (dropH - galleryH) / 2;
                    _btnBrowse.SetBounds((cardW - S(116)) / 2, pv + S(100), S(116), S(32));
                }
                else
                {
                    _btnBrowse.SetBounds(cardW - S(18) - S(96), (dropH - S(34)) / 2, S(96), S(34));
                }
                if (queueListH > 0) { _queueInner.SetBounds(S(8), dropH + S(3), cardW - S(16), queueListH); }
                // Visibility is written only when it changes, as in the footer.
                if (_queueInner.WantVisible != (queueListH > 0)) { _queueInner.Visible = queueListH > 0; }
                y += _drop.Height + S(6);

                _modeHdr.SetBounds(x + S(4), y, cardW - S(8), hdrH);
                y += S(24);
                // The mode card holds exactly three MODE_ROW rows plus S(12) padding; the list
                // inside is inset by one pixel at each side.
                _modeCard.SetBounds(x, y, cardW, 3 * S(MODE_ROW) + S(12) + shadow);
                _modeList.SetBounds(1, S(6), cardW - 2, 3 * S(MODE_ROW));
                y += _modeCard.Height;

                // The right column keeps its own y, and the content height at the end takes the
                // taller of the two columns.
                int rightY = S(14);  // right column starts its own header row
                {
                    _setHdr.SetBounds(rightX + S(4), rightY, rightW - S(8), hdrH);
                    rightY += S(24);
                    _setCard.SetBounds(rightX, rightY, rightW, 4 * rowH + shadow);
                    // Divider lines sit after each of the first three of the card's four rows.
                    _setCard.Lines = new[] { rowH, 2 * rowH, 3 * rowH };
                    int lblX = S(18);
                    int lblW = S(92);
                    int pickX = S(112);
                    int pickW = rightW - pickX - S(12);
                    int pickH = S(32);
                    // There are four labels but three pickers, because the fourth row (save
                    // location) uses the output text box and its button instead.
                    PLabel[] labs = new[] { _lblFactor, _lblQuality, _lblSaveAs, _lblSaveTo };
                    MenuPicker[] pickers = new[] { _cboFactor, _cboQuality, _cboFormat };
                    for (int i = 0; i < 4; i++) { labs[i].SetBounds(lblX, i * rowH + S(3), lblW, rowH - S(6)); }
                    for (int j = 0; j < 3; j++) { pickers[j].SetBounds(pickX, j * rowH + (rowH - pickH) / 2, pickW, pickH); }
                    int btnW = S(84);
                    _btnOut.SetBounds(rightW - S(12) - btnW, 3 * rowH + (rowH - pickH) / 2, btnW, pickH);
                    // The output box spans from S(84) to S(8) before the button, so _btnOut must
                    // be placed first for its Left to be current.
                    _txtOutput.SetBounds(S(84), 3 * rowH + (rowH - pickH) / 2, _btnOut.Left - S(8) - S(84), pickH);
                    rightY += _setCard.Height + S(6);
                }
                {
                    double advF = _advA.Value;
                    // The Details body grows from nothing to two rows as _advA goes from 0 to 1;
                    // 0.5 gives one row.
                    int advH = (int)Math.Round(advF * 2 * rowH);
                    _advCard.SetBounds(rightX, rightY, rightW, rowH + advH + shadow);
                    _advHead.Open = advF;
                    _advHead.SetBounds(S(8), S(6), rightW - S(16), rowH - S(12));
                    int advPad = S(6);
                    _advBody.SetBounds(advPad, rowH + 1, rightW - 2 * advPad, Math.Max(0, advH - 1 - S(6)));  // anchored under the Details row itself
                    if (_advBody.WantVisible != (advH > 0)) { _advBody.Visible = advH > 0; }
                    // Dividers appear as the body opens: two once more than a row shows, one once
                    // more than 2 pixels show, none when it is closed.
                    _advCard.Lines = advH > rowH ? new[] { rowH, 2 * rowH } : (advH > 2 ? new[] { rowH } : (int[])null);
                    _lblGpu.SetBounds(S(18) - advPad, S(3) - 1, S(60), rowH - S(6));
                    _cboGpu.SetBounds(S(70) - advPad + 1, (rowH - S(32)) / 2 - 1, rightW - S(70) - S(12) - 1, S(32));
                    _chkGpuEnc.SetBounds(S(18) - advPad, rowH + S(4) - 1, rightW - S(18) - S(14), rowH - S(10));
                    _advHead.Invalidate();
                    _advCard.Invalidate();
                    rightY += _advCard.Height + S(2);
                }
                _note.SetBounds(rightX + S(4), rightY, rightW - S(8), S(20));
                rightY += S(22);
                // The content height is the taller column plus S(6); adding AutoScrollPosition,
                // which WinForms reports as negative when scrolled, keeps the centred column
                // moving with the scroll.
                int natH = Math.Max(y, rightY) + S(6);
                Point sc = _body.AutoScrollPosition;
                _content.SetBounds(offx + sc.X, sc.Y, bw, natH);
            }
            finally { _inLayout = false; }
        }

        private void LayoutLog()  // grow the window with the log's animation, then re-anchor footer and log
        {
            // The window grows only when there is extra height to add and it is in the normal
            // state; _selfSizing marks this resize as coming from here and is cleared in finally.
            if (_logGrow > 0 && WindowState == FormWindowState.Normal)
            {
                _selfSizing = true;
                try { Height = _logBaseH + (int)Math.Round(_logA.Value * _logGrow); }
                finally { _selfSizing = false; }
            }
            // Relayout runs even when the window size was left alone.
            Relayout();
        }

        // ---- behaviour -----------------------------------------------
        private void UpdateMode(Mode m)  // switch the mode and rebuild the factor and quality pickers for it
        {
            _mode = m;
            foreach (ModeRow r in _rows) { r.Selected = r.Mode == m; r.Invalidate(); }
            // In Smooth the factor is a frame-rate multiple with three entries; the other modes
            // add four resolution targets after a separator placed before index 3.
            if (m == Mode.Smooth)
            {
                _lblFactor.Text = "Frame rate";
                _cboFactor.SetItems(new[] { "2×  (30→60)", "3×", "4×" });
                _cboFactor.SeparatorBefore = -1;
            }
            else
            {
                _lblFactor.Text = "Upscale to";
                _cboFactor.SetItems(new[] { "2×", "3×", "4×", "720p (HD)", "1080p (Full HD)", "1440p (2K)", "2160p (4K)" });
                _cboFactor.SeparatorBefore = 3;
            }
            // Every mode switch resets the factor to its first item, then recomputes in order:
            // quality levels (which read Factor), output name, resolution hint and button state,
            // then saves.
            _cboFactor.SelectedIndex = 0;
            _cboFactor.Invalidate();
            UpdateQualityItems();
            RefreshOutputName();
            UpdateResHint();
            UpdateEnhanceEnabled();
            SaveSettings();
        }

        private bool ResSelected  // a resolution target is picked instead of a plain factor
        {
            // Indices 3 and above are the resolution entries; Smooth lists only three items, so it
            // never counts.
            get { return _mode != Mode.Smooth && _cboFactor.SelectedIndex >= 3; }
        }
        private int TargetShort  // target resolution, by the short edge - 0 when a plain factor is selected
        {
            get
            {
                // Index 3 maps to ResTargets[0]; any index outside the table gives 0.
                int t = _cboFactor.SelectedIndex - 3;
                return t < 0 || t >= ResTargets.Length ? 0 : ResTargets[t];
            }
        }

        private static int Even(int n)  // at least 2, rounded down to an even number
        {
            // For example 7 becomes 6, 1 becomes 2 and -5 becomes 2.
            n = Math.Max(2, n);
            return n - n % 2;
        }

        private int Factor  // upscale factor: direct for 2x/3x/4x picks, otherwise the smallest scale whose output reaches the target's short edge
        {
            get
            {
                int i = _cboFactor.SelectedIndex;
                // Plain picks map index 0, 1 and 2 to factors 2, 3 and 4; the clamp turns no
                // selection (-1) into 2.
                if (!ResSelected) { return Math.Max(0, Math.Min(2, i)) + 2; }
                int target = TargetShort;
                int shortEdge = _inW > 0 && _inH > 0 ? Math.Min(_inW, _inH) : 0;
                // Without a known input size the factor is guessed from the target alone: 2160
                // gives 4, 1440 gives 3, anything lower gives 2.
                if (shortEdge <= 0) { return target >= 2160 ? 4 : (target >= 1440 ? 3 : 2); }
                // A 480-pixel short edge with a 1080 target: 960 falls short and 1440 reaches it,
                // so the factor is 3; if even 4× falls short, 4 is used.
                for (int f = 2; f <= 4; f++) { if (shortEdge * f >= target) { return f; } }
                return 4;
            }
        }

        private void SyncQualityToFactor()  // keep the quality pick by its name when a factor change rebuilds the levels
        {
            // The levels depend on Factor, so there is nothing to rebuild when it matches the one
            // recorded at the last rebuild.
            if (_cboQuality == null || Factor == _qualityFactor) { return; }
            // The name is read before SetItems replaces the list; if it is not among the new
            // levels, the pick UpdateQualityItems made stays.
            string named = _cboQuality.SelectedText;
            UpdateQualityItems();
            int found = _cboQuality.Items.IndexOf(named);
            if (found >= 0) { _cboQuality.SelectedIndex = found; _cboQuality.Invalidate(); }
        }

        private void UpdateQualityItems()  // re-build the per-mode quality levels and the CLI args each one maps to
        {
            if (_cboQuality == null) { return; }
            // _qualityFlags runs parallel to the level list, entry i holding the arguments for
            // level i, so each level and its flags are always added together.
            _qualityFlags.Clear();
            _qualityFactor = Factor;
            List<string> levels = new List<string>();
            int defIdx = 0;
            if (_mode == Mode.Upscale)
            {
                _lblQuality.Text = "Quality";
                levels.Add("Balanced");
                _qualityFlags.Add(new[] { "--realesrgan-model", "realesr-animevideov3" });
                // Upscale offers one level, or three at 4×, where the second is the default.
                if (Factor == 4)
                {
                    levels.Add("Real-life detail");
                    _qualityFlags.Add(new[] { "--realesrgan-model", "realesr-generalv3" });
                    levels.Add("Maximum sharpness");
                    _qualityFlags.Add(new[] { "--realesrgan-model", "realesrgan-plus" });
                    defIdx = 1;
                }
            }
            else if (_mode == Mode.Anime)
            {
                _lblQuality.Text = "Denoise";
                levels.Add("None"); _qualityFlags.Add(new[] { "--realcugan-model", "models-se", "-n", "0" });
                // Anime gets None, Light, Medium and Strong at 2× but only None and Strong
                // otherwise, so defIdx 1 means Light at 2× and Strong at other factors.
                if (Factor == 2)
                {
                    levels.Add("Light"); _qualityFlags.Add(new[] { "--realcugan-model", "models-se", "-n", "1" });
                    levels.Add("Medium"); _qualityFlags.Add(new[] { "--realcugan-model", "models-se", "-n", "2" });
                }
                levels.Add("Strong"); _qualityFlags.Add(new[] { "--realcugan-model", "models-se", "-n", "3" });
                defIdx = 1;
            }
            else
            {
                _lblQuality.Text = "Smoothness";
                levels.Add("Fast"); _qualityFlags.Add(new[] { "--rife-model", "rife-v4.25-lite" });
                levels.Add("Balanced"); _qualityFlags.Add(new[] { "--rife-model", "rife-v4.26" });
                levels.Add("Highest quality"); _qualityFlags.Add(new[] { "--rife-model", "rife-v4.6" });
                defIdx = 1;
            }
            _cboQuality.SetItems(levels);
            // A default past the end of a short list falls back to the first level.
            if (defIdx >= levels.Count) { defIdx = 0; }
            // restore the remembered quality pick for this mode rather than the default
            string wanted = WantedQuality();
            // A remembered name missing from the current levels, such as Light in Anime at 3×,
            // falls back to the default.
            int want = wanted != null ? levels.IndexOf(wanted) : -1;
            _cboQuality.SelectedIndex = want >= 0 ? want : defIdx;
            _cboQuality.Invalidate();
        }

        private string WantedQuality()  // this session's pick for _mode if set, else the one saved in the registry
        {
            string name;
            // The session cache, keyed by mode number, is checked first; a registry hit is cached
            // too, while a null is not, so it is read again next time.
            if (_qualityWanted.TryGetValue((int)_mode, out name)) { return name; }
            // LoadSettings holds the key open and restores the pick itself. Under Mono, closing a
            // second handle on that key would leave LoadSettings' handle reading nothing.
            if (!_loaded) { return null; }
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RegKey))
                    name = k != null ? (k.GetValue("QualityLabel_" + (int)_mode) as string) : null;
            }
            catch { name = null; }
            if (name != null) { _qualityWanted[(int)_mode] = name; }
            return name;
        }

        private string QualityArgs()  // the engine's own CLI flags for the currently selected quality level
        {
            int i = _cboQuality != null ? _cboQuality.SelectedIndex : -1;
            // With no valid selection the result is empty; otherwise each flag gets a leading
            // space, e.g. " --rife-model rife-v4.26", ready to append to a command line.
            if (i < 0 || i >= _qualityFlags.Count) { return ""; }
            StringBuilder sb = new StringBuilder();
            foreach (string f in _qualityFlags[i]) { sb.Append(' '); sb.Append(f); }
            return sb.ToString();
        }

        private void RefreshOutputName()
        {
            // A path the user chose is kept; otherwise the output is the input's folder plus stem,
            // OutSuffix() and OutExt(), and a path that throws leaves the box unchanged.
            if (_outputEdited) { return; }
            string inp = _txtInput.Text.Trim();
            if (inp.Length == 0) { _txtOutput.Text = ""; return; }
            try
            {
                string dir = Path.GetDirectoryName(inp);
                string stem = Path.GetFileNameWithoutExtension(inp);
                _txtOutput.Text = Path.Combine(dir ?? "", stem + OutSuffix() + OutExt());
            }
            catch { }
        }

        private void UpdateEnhanceEnabled()
        {
            bool ok = _txtInput.Text.Trim().Length > 0;
            // Enhance needs a non-empty input and neither a run nor a preview in progress.
            _btnEnhance.Enabled = !_running && !_previewing && ok;
            SyncDrop();
            _btnEnhance.Invalidate();
            if (_btnPreview != null)
            {
                // The preview button's visibility is decided in LayoutFooter from mode and run
                // state, so that is re-run before its enabled state is set.
                LayoutFooter();  // shows or hides the preview button
                _btnPreview.Enabled = !_running && !_previewing && ok && _mode != Mode.Smooth;
                _btnPreview.Invalidate();
            }
        }

        private void PopulateGpus()
        {
            int discrete = 0;
            List<string> labels = new List<string>();
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(PacaExe, "--list-devices")
                {
                    UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
                    CreateNoWindow = true, WorkingDirectory = _exeDir,
                    StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
                };
                using (Process p = Process.Start(psi))
                {
                    string so = "", se = "";
                    // Both streams are drained on their own threads so a full pipe on one cannot
                    // stall the engine while the other is being read.
                    StreamReader sro = p.StandardOutput, ser = p.StandardError;
                    Thread r1 = new Thread(delegate() { try { so = sro.ReadToEnd(); } catch { } }) { IsBackground = true };
                    r1.Start();
                    Thread r2 = new Thread(delegate() { try { se = ser.ReadToEnd(); } catch { } }) { IsBackground = true };
                    r2.Start();
                    // The engine gets up to 20 seconds and is killed if it hangs; its exit code is
                    // recorded only after a normal exit, and each reader then gets up to 2
                    // seconds.
                    if (!p.WaitForExit(20000)) { try { p.Kill(); } catch { } }
                    else { try { _engineRan = p.ExitCode == 0; } catch { } }
                    r1.Join(2000); r2.Join(2000);
                    string text = so + "\n" + se;
                    // Lines like "N. name" add a label and remember N; a later line containing
                    // "Discrete GPU" makes that device number the default, and the number is used
                    // directly as the picker index.
                    int cur = -1;  // which enumerated device the next "Discrete GPU" line belongs to
                    foreach (string line in text.Replace("\r", "").Split('\n'))
                    {
                        Match m = Regex.Match(line, @"^\s*(\d+)\.\s*(.+?)\s*$");
                        if (m.Success)
                        {
                            cur = int.Parse(m.Groups[1].Value);
                            labels.Add(m.Groups[2].Value.Trim());
                        }
                        else if (line.IndexOf("Discrete GPU", StringComparison.OrdinalIgnoreCase) >= 0 && cur >= 0)
                        {
                            discrete = cur;
                        }
                    }
                }
            }
            catch { }
            // When nothing was parsed, including when the engine failed to start, both flags are
            // false and a single "Default GPU" entry stands in.
            _gpuFound = labels.Count > 0;
            _gpusDetected = labels.Count > 0;
            if (labels.Count == 0) { labels.Add("Default GPU"); }
            List<string> items = new List<string>();
            // Entries read as "0  —  name", numbered by position in the list.
            for (int i = 0; i < labels.Count; i++) { items.Add(i + "  —  " + labels[i]); }
            _cboGpu.SetItems(items);
            _cboGpu.SelectedIndex = Math.Min(discrete, items.Count - 1);
            _cboGpu.Invalidate();
            UpdateGpuEncState();
            SyncAdvanced();
        }

        /// <summary>
        /// No selection counts as device 0.
        /// </summary>
        private int GpuIndex { get { return Math.Max(0, _cboGpu.SelectedIndex); } }

        private void BrowseInput()
        {
            using (OpenFileDialog dlg = new OpenFileDialog())
            {
                dlg.Title = "Choose a video or image";
                dlg.Filter = "Videos & images|*.mp4;*.mkv;*.mov;*.avi;*.webm;*.m4v;*.wmv;*.flv;*.ts;*.png;*.jpg;*.jpeg;*.webp;*.bmp;*.tif;*.tiff"
                    + "|Videos|*.mp4;*.mkv;*.mov;*.avi;*.webm;*.m4v;*.wmv;*.flv;*.ts"
                    + "|Images|*.png;*.jpg;*.jpeg;*.webp;*.bmp;*.tif;*.tiff|All files|*.*";
                // FilterIndex is 1-based, so 3 is the Images filter and 1 is videos and images
                // together.
                dlg.FilterIndex = _inputIsImage ? 3 : 1;
                dlg.Multiselect = true;
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    // Several files go to the queue; one file takes the single-input path.
                    if (dlg.FileNames.Length > 1) { SetQueue(dlg.FileNames); }
                    else { SetInput(dlg.FileName); }
                }
            }
        }

        private void BrowseOutput()
        {
            using (SaveFileDialog dlg = new SaveFileDialog())
            {
                if (_inputIsImage)
                {
                    dlg.Title = "Save enhanced image as";
                    dlg.Filter = "PNG image|*.png|JPEG image|*.jpg|All files|*.*";
                }
                else
                {
                    dlg.Title = "Save enhanced video as";
                    dlg.Filter = "MP4 video|*.mp4|Matroska|*.mkv|All files|*.*";
                }
                string curOut = _txtOutput.Text;
                if (curOut.Length > 0)
                {
                    try
                    {
                        // The dialog opens on the current output path; a path that throws is
                        // ignored, and picking a file sets _outputEdited so RefreshOutputName
                        // stops replacing it.
                        dlg.InitialDirectory = Path.GetDirectoryName(curOut);
                        dlg.FileName = Path.GetFileName(curOut);
                    }
                    catch { }
                }
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    _txtOutput.Text = dlg.FileName;
                    _outputEdited = true;
                }
            }
        }

        private void SetInputTypeUi(ChipKind kind, bool show)
        {
            if (_typeChip != null) { _typeChip.Kind = kind; _typeChip.Visible = show; _typeChip.Invalidate(); }
            // With show false, every text falls back to its video wording.
            if (_inHeader != null) { _inHeader.Text = show ? (kind == ChipKind.Files ? "FILES" : (kind == ChipKind.Image ? "IMAGE" : "VIDEO")) : "VIDEO"; }
            if (_btnEnhance != null) { _btnEnhance.Text = show ? (kind == ChipKind.Files ? "Enhance All" : (kind == ChipKind.Image ? "Enhance Image" : "Enhance Video")) : "Enhance Video"; _btnEnhance.Invalidate(); }
            if (_btnPlay != null) { _btnPlay.Text = show && kind == ChipKind.Image ? "Open image" : "Play video"; _btnPlay.Invalidate(); }
        }

        private void OnSegmentChanged()
        {
            // Segment index 1 is the image side.
            bool img = _seg != null && _seg.SelectedIndex == 1;
            _queue.Clear();
            _inputIsImage = img;
            _outputEdited = false;
            // The programmatic clear of _txtInput is bracketed by _suppressInputChange, as in
            // SetInput and SetQueue.
            _suppressInputChange = true;
            _txtInput.Text = "";
            _suppressInputChange = false;
            _dzText.Text = img ? "Drop an image here, or select Browse…" : "Drop a video here, or select Browse…";
            _dzText.Visible = true;
            _dzText.BringToFront();
            _txtOutput.Enabled = true;
            _btnOut.Enabled = true;
            _txtOutput.Text = "";
            // The third mode row (Smooth) is unavailable for images, and an active Smooth mode is
            // switched to Upscale.
            if (_rows != null && _rows.Length >= 3) { _rows[2].Available = !img; }
            if (img && _mode == Mode.Smooth) { UpdateMode(Mode.Upscale); }
            UpdateFormatItems();
            UpdateGpuEncState();
            if (_typeChip != null) { _typeChip.Visible = false; }
            if (_inHeader != null) { _inHeader.Text = img ? "IMAGE" : "VIDEO"; }
            if (_btnEnhance != null) { _btnEnhance.Text = img ? "Enhance Image" : "Enhance Video"; _btnEnhance.Invalidate(); }
            if (_btnPlay != null) { _btnPlay.Text = img ? "Open image" : "Play video"; }
            // Clearing the probed size makes Factor fall back to its target-only guess.
            _inW = _inH = 0;
            UpdateResHint();
            UpdateEnhanceEnabled();
            RebuildQueueUi();
            _donePanel.Visible = false;
            _btnEnhance.Visible = true;
            _lblStage.ForeColor = UI.Ink;
            _lblStage.Text = img ? "Add an image to begin." : "Add a video to begin.";
            _lblStatus.Text = "Drop a file above or select Browse, then choose a mode.";
            _bar.Value = 0;
        }

        private void SetInput(string path)
        {
            _queue.Clear();
            // Mode is settled before format and GPU state; ProbeResolution runs before
            // SyncQualityToFactor because Factor reads _inW and _inH for resolution targets.
            _inputIsImage = IsImagePath(path);
            _txtOutput.Enabled = true;
            _btnOut.Enabled = true;
            _outputEdited = false;
            _suppressInputChange = true;
            _txtInput.Text = path;
            _suppressInputChange = false;
            _dzText.Visible = false;
            if (_rows != null && _rows.Length >= 3) { _rows[2].Available = !_inputIsImage; }
            if (_inputIsImage && _mode == Mode.Smooth) { UpdateMode(Mode.Upscale); }
            UpdateFormatItems();
            UpdateGpuEncState();
            if (_seg != null) { _seg.SelectedIndex = _inputIsImage ? 1 : 0; }
            SetInputTypeUi(_inputIsImage ? ChipKind.Image : ChipKind.Video, true);
            ProbeResolution(path);
            SyncQualityToFactor();
            RefreshOutputName();
            UpdateResHint();
            UpdateEnhanceEnabled();
            _donePanel.Visible = false;
            _btnEnhance.Visible = true;
            _lblStage.ForeColor = UI.Ink;
            _lblStage.Text = "Ready when you are.";
            _lblStatus.Text = Path.GetFileName(path);
            _bar.Value = 0;
            RebuildQueueUi();
        }

        private void SetQueue(string[] files)
        {
            _queue.Clear();
            // Only non-empty paths to existing files are kept; none leaves the rest of the UI
            // untouched, and exactly one takes the single-input path.
            foreach (string f in files) { if (!String.IsNullOrEmpty(f) && File.Exists(f)) { _queue.Add(f); } }
            if (_queue.Count == 0) { return; }
            if (_queue.Count == 1) { SetInput(_queue[0]); return; }
            _outputEdited = false;
            bool hasImage = false;
            // Smooth is disabled if any file is an image, while the segment and _inputIsImage
            // follow the first file only.
            foreach (string f in _queue) { if (IsImagePath(f)) { hasImage = true; break; } }
            _inputIsImage = IsImagePath(_queue[0]);
            if (_rows != null && _rows.Length >= 3) { _rows[2].Available = !hasImage; }
            if (hasImage && _mode == Mode.Smooth) { UpdateMode(Mode.Upscale); }
            UpdateFormatItems();
            UpdateGpuEncState();
            if (_seg != null) { _seg.SelectedIndex = _inputIsImage ? 1 : 0; }
            SetInputTypeUi(ChipKind.Files, true);
            _suppressInputChange = true;
            _txtInput.Text = _queue.Count + " files selected";
            _suppressInputChange = false;
            _dzText.Visible = false;
            // Batch output goes beside each original, so the output box shows that note and is
            // disabled along with its button.
            _txtOutput.Text = "Each file is saved next to its original";
            _txtOutput.Enabled = false;
            _btnOut.Enabled = false;
            // Queued files may differ in size, so no single probed size is kept.
            _inW = _inH = 0;
            SyncQualityToFactor();
            if (_resHint != null) { _resHint.ForeColor = UI.Ink3; _resHint.Text = _queue.Count + " files queued · each saved next to its original (originals never changed)."; }
            UpdateEnhanceEnabled();
            _donePanel.Visible = false;
            _btnEnhance.Visible = true;
            _lblStage.ForeColor = UI.Ink;
            _lblStage.Text = "Ready when you are.";
            _lblStatus.Text = _queue.Count + " files queued.";
            _bar.Value = 0;
            RebuildQueueUi();
        }
    }
}
