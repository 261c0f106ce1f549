/*
 * Manages the batch queue list, output naming and format choice, encoder selection, pre-run
 * checks, and the launch of the bundled engine for this form. A single file goes StartOrCancel →
 * validation → LaunchEnhance. A queue goes StartOrCancel → StartBatch → RunBatchItem, which starts
 * one item at a time using _batchIndex. LaunchEnhance builds the command through BuildArgs and
 * ProcessorArgs, starts pacascale.exe and hands its pipes and exit to background threads.
 * _inW/_inH are set by ProbeResolution and read by OutputDims, TargetNotAbove, TooLarge,
 * UpdateResHint and BuildArgs, so the probe must run for the current file before those are called.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
namespace PacaScale {
partial class MainForm : PForm {
    // The queue list.
    void RebuildQueueUi() {
        // Returns quietly if called before the queue panel exists.
        if (_queueInner == null) return;
        // Detach the current rows, rebuild, and dispose the old ones on a later message-loop pass.
        var old = new List<Control>();
        // The row buttons' Click handlers reach this method through AfterQueueChange, so the
        // clicked button is one of these rows; keeping references and disposing after the handler
        // returns lets it finish its own event first.
        foreach (Control c in _queueInner.Controls) old.Add(c);
        _queueInner.Controls.Clear();
        if (old.Count > 0) {
            // BeginInvoke needs a window handle; without one the old rows are disposed right away
            // instead.
            if (IsHandleCreated) BeginInvoke((Action)delegate { foreach (Control c in old) { try { c.Dispose(); } catch { } } });
            else foreach (Control c in old) { try { c.Dispose(); } catch { } }
        }
        // Runs on every rebuild, including when the queue is not shown and the method stops at the
        // next line.
        SyncDrop();
        // Outside batch mode the panel is left empty after clearing.
        if (!Batch) return;
        int n = _queue.Count;
        int rh = S(QROW), width = _queueInner.Width;
        // Leave room for the scrollbar once the rows can overflow the visible area.
        if (n * rh > _queueInner.Height) width -= SystemInformation.VerticalScrollBarWidth;
        // 3 uniform-width icons (Up · Down · Remove) per row.
        int bw = S(30), iconSz = S(28), iy = (rh - iconSz) / 2;
        // Layout is suspended so adding five controls per row does not trigger a layout pass for
        // each one.
        _queueInner.SuspendLayout();
        for (int i = 0; i < n; i++) {
            // idx is a per-iteration copy. The shared loop variable i would read as n in every
            // handler once the loop ends. A fixed index stays correct because every queue change
            // rebuilds all rows.
            int idx = i, top = i * rh;
            var num = new PLabel { Text = (i + 1) + ".", FontPx = 13f, ForeColor = UI.Ink3, Surface = SurfCard };
            num.SetBounds(S(10), top, S(28), rh);
            var nm = new PLabel { Text = Path.GetFileName(_queue[i]), FontPx = 13.5f, ForeColor = UI.Ink,
                Surface = SurfCard, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            // The name gets whatever width is left after the number column and the three buttons,
            // but never less than S(40).
            nm.SetBounds(S(40), top, Math.Max(S(40), width - S(40) - 3 * bw - S(14)), rh);
            // Up is disabled on the first row and while a run is active. TabIndex i*3, i*3+1,
            // i*3+2 gives tab order Up, Down, Remove across rows.
            var up  = new PButton { Text = "Move up", Kind = BtnKind.Plain, Quiet = true,
                Icon = Ico.Up, IconOnly = true, Radius = 8, Enabled = !_running && i > 0,
                AccessibleName = "Move " + nm.Text + " up", Surface = SurfCard,
                Anchor = AnchorStyles.Top | AnchorStyles.Right, TabIndex = i * 3 };
            var dn  = new PButton { Text = "Move down", Kind = BtnKind.Plain, Quiet = true,
                Icon = Ico.Down, IconOnly = true, Radius = 8, Enabled = !_running && i < n - 1,
                AccessibleName = "Move " + nm.Text + " down", Surface = SurfCard,
                Anchor = AnchorStyles.Top | AnchorStyles.Right, TabIndex = i * 3 + 1 };
            var rm  = new PButton { Text = "Remove", Kind = BtnKind.Plain, DangerText = true,
                Icon = Ico.Close, IconOnly = true, Radius = 8, Enabled = !_running,
                AccessibleName = "Remove " + nm.Text + " from the queue", Surface = SurfCard,
                Anchor = AnchorStyles.Top | AnchorStyles.Right, TabIndex = i * 3 + 2 };
            // The three buttons are laid out from the right edge of the usable width, so the
            // scrollbar reduction above also moves them left.
            up.SetBounds(width - 3 * bw - S(8), top + iy, bw, iconSz);
            dn.SetBounds(width - 2 * bw - S(6), top + iy, bw, iconSz);
            rm.SetBounds(width - bw - S(4), top + iy, bw, iconSz);
            up.Click += delegate {
                // Swaps with the previous entry, then AfterQueueChange rebuilds every row with
                // fresh indexes.
                if (idx > 0) { string t = _queue[idx]; _queue[idx] = _queue[idx - 1]; _queue[idx - 1] = t; AfterQueueChange(); }
            };
            dn.Click += delegate {
                if (idx < _queue.Count - 1) { string t = _queue[idx]; _queue[idx] = _queue[idx + 1]; _queue[idx + 1] = t; AfterQueueChange(); }
            };
            rm.Click += delegate {
                // Checks the range before removing.
                if (idx >= 0 && idx < _queue.Count) { _queue.RemoveAt(idx); AfterQueueChange(); }
            };
            _tip.SetToolTip(rm, "Remove from the queue");
            _queueInner.Controls.Add(num); _queueInner.Controls.Add(nm);
            _queueInner.Controls.Add(up); _queueInner.Controls.Add(dn); _queueInner.Controls.Add(rm);
        }
        _queueInner.ResumeLayout();
    }
    void AfterQueueChange() {
        if (_queue.Count == 1) { SetInput(_queue[0]); return; }     // single survivor → normal file view
        // An empty queue returns the form to its starting state: video input type, empty input
        // box, output controls re-enabled, progress cleared.
        if (_queue.Count == 0) {
            _inputIsImage = false;
            // The row at index 2 is made available again. Below, it is hidden whenever any queued
            // file is an image.
            if (_rows != null && _rows.Length >= 3) _rows[2].Available = true;
            SetInputTypeUi(ChipKind.Video, false);
            // _suppressInputChange is true only while the text box is written here, and is reset
            // straight after.
            _suppressInputChange = true; _txtInput.Text = ""; _suppressInputChange = false;
            _dzText.Visible = true; _txtOutput.Enabled = true; _btnOut.Enabled = true;
            if (_resHint != null) { _resHint.ForeColor = UI.Ink3; _resHint.Text = "Your original is never changed."; }
            _lblStage.ForeColor = UI.Ink; _lblStage.Text = "Add a video to begin.";
            _lblStatus.Text = "Drop a file above or select Browse, then choose a mode.";
            _donePanel.Visible = false; _btnEnhance.Visible = true; _bar.Value = 0;
            RebuildQueueUi();
            UpdateEnhanceEnabled();
            return;
        }
        bool anyImg = false;
        // One image anywhere in the queue is enough to mark the whole batch as containing images.
        foreach (string qq in _queue) if (IsImagePath(qq)) { anyImg = true; break; }
        if (_rows != null && _rows.Length >= 3) _rows[2].Available = !anyImg;
        // In batch mode the input box holds a count rather than a path, e.g. "3 files selected".
        _suppressInputChange = true; _txtInput.Text = _queue.Count + " files selected"; _suppressInputChange = false;
        _lblStatus.Text = _queue.Count + " files queued.";
        if (_resHint != null) _resHint.Text = _queue.Count + " files queued · each saved next to its original (originals never changed).";
        RebuildQueueUi();
    }
    // ---------- logic ----------
    string AutoOutputName(string inp) {
        // GetDirectoryName returns null for a root path, so "" keeps Path.Combine working.
        // Example: "C:\clips\a.mov" in Upscale at 2× with MP4 chosen gives
        // "C:\clips\a_PacaScale2x.mp4".
        string dir = Path.GetDirectoryName(inp) ?? "";
        string b = Path.GetFileNameWithoutExtension(inp);
        return Path.Combine(dir, b + OutSuffix() + OutExtFor(inp));
    }
    // File-name suffix reflects the CHOSEN target so different resolutions don't overwrite.
    string OutSuffix() {
        // Smooth at Factor 2 gives "_Smooth2x".
        if (_mode == Mode.Smooth) return "_Smooth" + Factor + "x";
        if (!ResSelected) return "_PacaScale" + Factor + "x";
        // Uses the shorter side of the real output size. Example: 1280×720 with target 1080 and
        // Factor 4: s = 1080/720 = 1.5, so output is 1920×1080 and the suffix is
        // "_PacaScale1080p". When the size is unknown, TargetShort is used instead.
        int w, h; OutputDims(out w, out h);
        return "_PacaScale" + (w > 0 ? Math.Min(w, h) : TargetShort) + "p";
    }
    // The image format list has 3 entries, the video list 2.
    bool FormatListIsImage {
        // The two lists are told apart only by item count, so adding an entry to either list would
        // break this test.
        get { return _cboFormat != null && _cboFormat.Items.Count == 3; }
    }
    int FmtIndexFor(bool image) {
        // The live selection is used only when the combo currently shows the requested kind's
        // list. Otherwise the remembered index for that kind is used. Max(0, …) turns a -1 "no
        // selection" into the first entry.
        if (_cboFormat != null && _cboFormat.Items.Count > 0 && FormatListIsImage == image)
            return Math.Max(0, _cboFormat.SelectedIndex);
        return image ? _fmtImage : _fmtVideo;
    }
    string OutExtFor(string p) {
        // Image index 0 gives PNG, and 1 or 2 give JPG. For video, only index 1 gives MKV, and
        // anything else gives MP4.
        if (IsImagePath(p))
            return FmtIndexFor(true) < 1 ? ".png" : ".jpg";
        return FmtIndexFor(false) == 1 ? ".mkv" : ".mp4";
    }
    string OutExt() { return OutExtFor(_txtInput != null ? _txtInput.Text.Trim() : ""); }
    string JpgQArgs() {
        // Index 2, the smaller-file JPG entry, gets the 8–20 range. Any other index gets the 2–6
        // range.
        return FmtIndexFor(true) == 2 ? "--qmin 8 --qmax 20" : "--qmin 2 --qmax 6";
    }

    // Each media type remembers the format the user chose for it; the list shown follows the input.
    void UpdateFormatItems() {
        if (_cboFormat == null) return;
        // Nothing to do when the shown list already matches the input type. This also keeps the
        // current selection.
        if (FormatListIsImage == _inputIsImage) return;    // already set up
        // The selection for the list being replaced is saved before the items are swapped, so
        // switching back restores it.
        if (FormatListIsImage) _fmtImage = Math.Max(0, _cboFormat.SelectedIndex);
        else _fmtVideo = Math.Max(0, _cboFormat.SelectedIndex);
        if (_inputIsImage) _cboFormat.SetItems(new string[] { "PNG (lossless)", "JPG — high quality", "JPG — smaller file" });
        else _cboFormat.SetItems(new string[] { "MP4 (most compatible)", "MKV (best for large / HEVC)" });
        // The restored index is clamped to the new list's length. For example, a saved image index
        // 2 can never point past a two-entry list.
        _cboFormat.SelectedIndex = Math.Min(_inputIsImage ? _fmtImage : _fmtVideo, _cboFormat.Items.Count - 1);
        _cboFormat.Invalidate();
    }
    // HEVC hardware encoder matching the selected GPU's vendor, or "" when there is none.
    string HwEncoderForSelectedGpu() {
        // Matches by substring of the displayed GPU name, checked in order: NVIDIA first, then
        // Radeon/AMD, then Intel. A blank or unrecognized name gives "".
        string gpu = _cboGpu != null ? _cboGpu.SelectedText : "";
        if (gpu.IndexOf("NVIDIA", StringComparison.OrdinalIgnoreCase) >= 0) return "hevc_nvenc";
        if (gpu.IndexOf("Radeon", StringComparison.OrdinalIgnoreCase) >= 0 || gpu.IndexOf("AMD", StringComparison.OrdinalIgnoreCase) >= 0) return "hevc_amf";
        if (gpu.IndexOf("Intel", StringComparison.OrdinalIgnoreCase) >= 0) return "hevc_qsv";
        return "";
    }
    // MP4 outputs up to 4096 px use the vendor's H.264 encoder; everything else uses HEVC.
    string HwCodecForOutput(string outp, int ow, int oh) {
        string enc = HwEncoderForSelectedGpu();
        if (enc.Length == 0) return "";
        bool mp4 = Path.GetExtension(outp).ToLowerInvariant() == ".mp4";
        // Substring(5) drops "hevc_". Example: an MP4 at 3840×2160 on NVIDIA gets "h264_nvenc",
        // while 7680×4320 stays "hevc_nvenc". MKV always keeps HEVC.
        if (mp4 && Math.Max(ow, oh) <= 4096) return "h264_" + enc.Substring(5);
        return enc;
    }
    void UpdateGpuEncState() {
        if (_chkGpuEnc == null) return;
        // For images the box is only disabled; its Checked state is left as it was for the next
        // video.
        if (_inputIsImage) { _chkGpuEnc.Enabled = false; _chkGpuEnc.Text = "Faster GPU video encoding (videos only)"; return; }
        string enc = HwEncoderForSelectedGpu();
        bool avail = enc.Length > 0;
        _chkGpuEnc.Enabled = avail;
        if (!avail) {
            // Unchecking here keeps BuildArgs from asking for a hardware encoder. Clearing
            // _gpuEncApplied lets the block below set Checked again from _gpuEncPref when a
            // supported GPU is picked later.
            _chkGpuEnc.Checked = false;
            _gpuEncApplied = false;
            _chkGpuEnc.Text = "Faster GPU video encoding (not available on this GPU)";
            return;
        }
        // Derived from the encoder name; only the three HEVC names can reach this point.
        string label = enc == "hevc_nvenc" ? "NVIDIA" : enc == "hevc_amf" ? "AMD" : "Intel";
        _chkGpuEnc.Text = "Faster GPU video encoding (" + label + ")";
        if (!_gpuEncApplied) _chkGpuEnc.Checked = _gpuEncPref != 0;   // the saved preference is applied once
        _gpuEncApplied = true;
        // After the first application the saved preference is replaced by -1.
        _gpuEncPref = -1;
    }
    // Source video dimensions via the bundled ffprobe.
    // Leaves 0x0 if unknown (ffprobe missing or an image) so the hint just hides instead of lying.
    void ProbeResolution(string path) {
        // Reset first so that any early return, timeout or exception leaves 0×0.
        _inW = 0; _inH = 0;
        try {
            string fp = Path.Combine(_exeDir, "ffprobe.exe");
            if (!File.Exists(fp)) return;
            // Asks for width and height of the first video stream as bare CSV, so a normal answer
            // looks like "1920,1080". The path is quoted to allow spaces.
            var psi = new ProcessStartInfo(fp, "-v error -select_streams v:0 -show_entries stream=width,height -of csv=p=0 \"" + path + "\"") {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
                CreateNoWindow = true, WorkingDirectory = _exeDir, StandardOutputEncoding = Encoding.UTF8
            };
            using (var p = Process.Start(psi)) {
                string o = ""; var so = p.StandardOutput; var se = p.StandardError;
                // Both pipes are read on background threads so neither fills up and stalls ffprobe
                // while this thread waits for the exit.
                var th = new Thread(delegate () { try { o = so.ReadToEnd(); } catch { } }) { IsBackground = true }; th.Start();
                new Thread(delegate () { try { se.ReadToEnd(); } catch { } }) { IsBackground = true }.Start();
                // Waits at most 6 seconds, then kills the process. After that, Join gives the
                // reader up to one more second to deliver the text.
                if (!p.WaitForExit(6000)) { try { p.Kill(); } catch { } }
                th.Join(1000);
                // Takes the first two comma-separated numbers: "1920,1080" gives 1920 and 1080.
                // With no match, the 0×0 from the top stays.
                var m = Regex.Match(o ?? "", @"(\d+)\s*,\s*(\d+)");
                if (m.Success) { _inW = int.Parse(m.Groups[1].Value); _inH = int.Parse(m.Groups[2].Value); }
            }
        } catch { _inW = 0; _inH = 0; }
    }
    // Actual output pixel size given the input + the chosen Upscale target (or fixed scale).
    // Only ever grow, and clamp to what the chosen scale can reach so the Result hint can't overstate it.
    void OutputDims(out int w, out int h) {
        // An unknown size yields 0×0, which callers read as "unknown" and skip their size checks.
        if (_inW <= 0 || _inH <= 0) { w = 0; h = 0; return; }
        // Smooth keeps the input size.
        if (_mode == Mode.Smooth) { w = _inW; h = _inH; return; }
        if (ResSelected) {
            // The scale is chosen from the shorter side and then limited to between 1 and Factor.
            // Example: 1280×720 with target 2160: s = 3. At Factor 4 that gives 3840×2160; at
            // Factor 2 it gives 2560×1440. A 2560×1440 source with target 1080 gets s = 0.75,
            // raised to 1, so it stays the same size.
            double s = (double)TargetShort / Math.Min(_inW, _inH);
            s = Math.Max(1.0, Math.Min(Factor, s));
            w = Even((int)Math.Round(_inW * s));
            h = Even((int)Math.Round(_inH * s));
        } else { w = _inW * Factor; h = _inH * Factor; }
    }
    bool TooLarge(int ow, int oh) {
        // Tests the larger of the output's long side and the input's long side times the full
        // Factor. So a target-limited size still fails when the Factor size would exceed
        // CODEC_MAX. Example: 3000×2000 at Factor 4 tests 12000.
        return Math.Max(Math.Max(ow, oh), Math.Max(_inW, _inH) * Factor) > CODEC_MAX;
    }
    // Names the common size class of a dimension.
    static string ResTag(int w, int h) {
        int big = Math.Max(w, h);
        // Classifies by the longer side: 3840×2160 gives " (4K)", 1280×720 gives "". The tag
        // includes its own leading space.
        if (big >= 15000) return " (16K)"; if (big >= 7000) return " (8K)";
        if (big >= 3800) return " (4K)"; if (big >= 2500) return " (1440p)"; if (big >= 1900) return " (1080p)";
        return "";
    }

    void UpdateResHint() {
        if (_resHint == null) return;
        // With no known size, only the neutral reassurance text is shown.
        if (_inW <= 0 || _inH <= 0) { _resHint.ForeColor = UI.Ink3; _resHint.Text = "Your original is never changed."; return; }
        int ow, oh; OutputDims(out ow, out oh);
        string s;
        if (_mode == Mode.Smooth) {
            s = _inW + " \u00D7 " + _inH + "  \u00B7  " + Factor + "\u00D7 frame rate";
        } else {
            s = _inW + " \u00D7 " + _inH + ResTag(_inW, _inH) + "   \u2192   " + ow + " \u00D7 " + oh + ResTag(ow, oh);
            // Added when limiting by Factor left the shorter side below the chosen target.
            if (ResSelected && Math.Min(ow, oh) < TargetShort) s += "   \u00B7   4\u00D7 is the most this source can reach";
        }
        // The size warning applies only to video outside Smooth, matching the checks in
        // StartOrCancel and RunBatchItem.
        if (!_inputIsImage && _mode != Mode.Smooth && TooLarge(ow, oh)) {
            _resHint.ForeColor = UI.Err; _resHint.Text = s + "   \u2014  too large to save (max ~8K)";
        } else { _resHint.ForeColor = UI.Ink3; _resHint.Text = s; }
    }
    // Drag & drop.
    void OnDragEnter(object s, DragEventArgs e) {
        // Drops are refused while a run is active.
        if (!_running && e.Data.GetDataPresent(DataFormats.FileDrop)) e.Effect = DragDropEffects.Copy;
        else e.Effect = DragDropEffects.None;
    }
    void OnDragDrop(object s, DragEventArgs e) {
        if (_running) return;
        string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
        if (files == null || files.Length == 0) return;
        // More than one file becomes a queue; a single file takes the normal single-input path.
        if (files.Length > 1) { SetQueue(files); return; }
        SetInput(files[0]);
    }
    // Start or cancel.
    void StartOrCancel() {
        // The same button cancels while a run is active.
        if (_running) { RequestCancel(); return; }
        if (_previewing) return;          // don't race the two subprocesses
        if (Batch) { StartBatch(); return; }
        string inp = _txtInput.Text.Trim(), outp = _txtOutput.Text.Trim();
        // An extensionless output gets the chosen format's extension; both paths are then normalized
        // so the checks see exactly what would be written.
        try {
            // Example: "C:\out\clip" with MKV chosen becomes "C:\out\clip.mkv". GetFullPath throws
            // on invalid names, which lands in the catch below.
            if (outp.Length > 0 && Path.GetExtension(outp).Length == 0) { outp += OutExt(); _txtOutput.Text = outp; }
            if (inp.Length > 0) inp = Path.GetFullPath(inp);
            if (outp.Length > 0) { outp = Path.GetFullPath(outp); _txtOutput.Text = outp; }
        } catch { Warn("That file name or folder isn't valid (it may be too long or contain characters Windows doesn't allow).\nPlease choose a different name or location."); return; }
        // Checks run from cheapest to most costly. The first failure shows a message and stops.
        if (inp.Length == 0) { Warn(_inputIsImage ? "Please choose an image first." : "Please choose a video first."); return; }
        if (!File.Exists(inp)) { Warn("That input file could not be found:\n" + inp); return; }
        if (outp.Length == 0) { Warn("Please choose where to save the result."); return; }
        // Compared case-insensitively, so paths that differ only in letter case count as the same
        // file.
        if (string.Equals(Path.GetFullPath(inp), Path.GetFullPath(outp), StringComparison.OrdinalIgnoreCase)) {
            Warn("The output must be different from the input file."); return;
        }
        if (!File.Exists(PacaExe)) { Warn("Could not find pacascale.exe next to this app."); return; }
        if (!_gpuFound) { Warn("No compatible GPU was found.\n\nPacaScale needs a Vulkan-capable GPU (NVIDIA, AMD, or Intel)\nto enhance your media. Please update your graphics drivers and try again."); return; }
        // A missing output folder is created before the writability probe below, which needs the
        // folder to exist.
        try { string od = Path.GetDirectoryName(outp); if (!string.IsNullOrEmpty(od) && !Directory.Exists(od)) Directory.CreateDirectory(od); }
        catch { Warn("PacaScale can't create the output folder:\n" + Path.GetDirectoryName(outp) + "\n\nPick a different “Save to” location and try again."); return; }
        // Refresh the input resolution in case Upscale/Quality changed after the file was chosen,
        // then guard against a result too large to save.
        if (ResSelected) { ProbeResolution(inp); SyncQualityToFactor(); UpdateResHint(); }
        int tw, th; OutputDims(out tw, out th);
        string why;
        // Refuses a target-size run that would not enlarge the source.
        if (TargetNotAbove(out why)) {
            Warn(why + "\n\nChoose a higher target under “Upscale to”, or pick 2×, 3× or 4×\nto make it bigger than it is now."); return;
        }
        if (!_inputIsImage && _mode != Mode.Smooth && tw > 0 && TooLarge(tw, th)) {
            // TooLarge tests the full Factor size, so the message reports that size too, not the
            // target-limited one.
            if (ResSelected) { tw = _inW * Factor; th = _inH * Factor; }
            Warn("The result would be " + tw + " × " + th + ", which is larger than any\nvideo format can store (the maximum is about 8192 pixels / 8K on a side).\n\nThis happens when the source is already very high-resolution and you\nupscale it further. Try a smaller scale (for example 2× instead of 4×),\nor start from a smaller source video.");
            return;
        }
        if (File.Exists(outp)) {
            if (MessageBox.Show(this, "The output file already exists. Overwrite it?\n\n" + outp, "PacaScale",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // Overwrite-locked (e.g. playing in a player) reads as a mid-run, post-minutes failure — catch it now.
            try { using (new FileStream(outp, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { } }
            catch { Warn("Can't replace the output file — it may be open in another program (for example a video player). Close it and try again."); return; }
        }
        // This probe runs after the overwrite check, so a folder problem is reported even when the
        // file itself is free.
        if (!CanWriteTo(outp)) {
            Warn("PacaScale can't save into that folder:\n" + (Path.GetDirectoryName(outp) ?? "") + "\n\nIt may be read-only (a DVD, a locked or shared folder) or the disk may be full.\nUse the output box to choose another place to save the result.");
            return;
        }
        // When BeginUse returns false, nothing starts.
        if (!BeginUse()) return;
        _inPath = inp;
        _outPath = outp;
        // Each new run starts with GPU encoding allowed. BuildArgs and LaunchEnhance read
        // _forceCpu.
        _forceCpu = false;
        LaunchEnhance();
    }
    // True when the chosen path's folder exists and accepts writes. The new file may not exist yet,
    // so we probe by creating a temporary file in the folder that is deleted as soon as it closes.
    static bool CanWriteTo(string outp) {
        try {
            string dir = Path.GetDirectoryName(outp);
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return false;
            // An 8-hex-digit random name. CreateNew throws if it already exists, and that reads as
            // "not writable".
            string probe = Path.Combine(dir, ".pacascale-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp");
            using (var fs = new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose))
                { }   // DeleteOnClose removes the probe file the moment the stream closes
            return true;
        } catch { return false; }
    }
    // True when the chosen size has nothing to change — the source is already at (or above) the
    // target. Never true when a fixed scale is chosen or the size is unknown.
    bool TargetNotAbove(out string why) {
        why = "";
        // Returns false for a fixed scale, an unknown size, or a non-positive target, so those
        // cases are never blocked here.
        if (!ResSelected || _inW <= 0 || _inH <= 0) return false;
        int t = TargetShort; if (t <= 0) return false;
        // Example with target 1080: 1280×720 returns false and goes ahead, while 1920×1080 returns
        // true because its shorter side already equals the target.
        if (Math.Min(_inW, _inH) < t) return false;   // below target → real upscale path
        why = "This " + (_inputIsImage ? "image" : "video") + " is already " + _inW + " × " + _inH + ", which is " + t + "p or larger.";
        return true;
    }
    void LaunchEnhance() {
        // When the target size isn't an exact multiple of the input, pass the final absolute size
        // to the engine so it resizes exactly.
        _resizeW = 0; _resizeH = 0;
        // Example: 1280×720 with target 2160. At Factor 4, OutputDims gives 3840×2160 rather than
        // 5120×2880, so the resize is set. At Factor 3 the sizes match and it stays 0×0.
        if (ResSelected && _inW > 0 && _inH > 0) {
            int tw, th; OutputDims(out tw, out th);
            if (tw != _inW * Factor || th != _inH * Factor) { _resizeW = tw; _resizeH = th; }
        }
        // BuildArgs also sets _usedHwEnc, _hwCodec and _readdAudioFrom, so it must run before the
        // status text below reads _usedHwEnc.
        string args = BuildArgs(_inPath, _outPath);
        _lastOutput = _outPath;
        // Per-run flags are cleared so results from a previous run or batch item don't carry over.
        _cancelRequested = false; _sawEncoderError = false; _sawInputError = false; _sawProgress = false;
        _runStartTicks = Environment.TickCount;
        // Any existing file is removed first. In single mode the overwrite was already confirmed;
        // in batch the name was chosen to be free.
        try { if (File.Exists(_outPath)) File.Delete(_outPath); } catch { }
        if (!_forceCpu) _txtLog.Clear();    // preserve the GPU attempt's log for the CPU fallback line
        AppendLog("> pacascale " + args);
        // Releases the previous run's process object before _proc is replaced.
        try { if (_proc != null) _proc.Dispose(); } catch { }
        var psi = new ProcessStartInfo(PacaExe, args) {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
            CreateNoWindow = true, WorkingDirectory = _exeDir,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
        };
        try { _proc = Process.Start(psi); }
        catch (Exception ex) { ReleaseUse("failed"); Warn("Could not start PacaScale:\n" + ex.Message); SetRunning(false); _btnEnhance.Visible = true; return; }
        SetRunning(true);
        _bar.Marquee = true;
        // An encode can run for hours: keep the PC from going to sleep (continuous + system required).
        try { SetThreadExecutionState(ES_CONTINUOUS | ES_SYSTEM_REQUIRED); } catch { }
        Taskbar.State(Handle, 1);   // indeterminate
        _lblStage.ForeColor = UI.Ink;
        _lblStage.Text = "Preparing…";
        _lblStatus.Text = _usedHwEnc ? "Starting the engine (GPU encoding)." : "Starting the engine and loading the model.";
        // The CLI writes to both pipes; reading just one lets the other fill up and block the CLI,
        // so drain both.
        _pumpOut = new Thread(delegate () { PumpStream(_proc.StandardOutput); }) { IsBackground = true }; _pumpOut.Start();
        _pumpErr = new Thread(delegate () { PumpStream(_proc.StandardError); }) { IsBackground = true }; _pumpErr.Start();
        // A third background thread runs WaitForExit, so the UI thread never blocks on the engine.
        Thread waiter = new Thread(delegate () { WaitForExit(); }) { IsBackground = true };
        waiter.Start();
    }
    // Batch: same settings, each file in turn -> <name><suffix><ext> beside it.
    void StartBatch() {
        if (!File.Exists(PacaExe)) { Warn("Could not find pacascale.exe next to this app."); return; }
        if (!_gpuFound) { Warn("No compatible GPU was found.\n\nPacaScale needs a Vulkan-capable GPU (NVIDIA, AMD, or Intel)."); return; }
        // Counters and the last good output are reset for the new batch; the log is cleared once
        // here, not per item.
        _batchIndex = 0; _batchOk = 0; _lastGoodOutput = ""; _cancelRequested = false;
        _txtLog.Clear();
        RunBatchItem();
    }
    void RunBatchItem() {
        // Files that vanished since queuing are logged and skipped without stopping the batch.
        while (_batchIndex < _queue.Count && !File.Exists(_queue[_batchIndex])) {
            AppendLog("Skipped (not found): " + _queue[_batchIndex]); _batchIndex++;
        }
        if (_batchIndex >= _queue.Count) { FinishBatch(); return; }
        string inp = _queue[_batchIndex];
        ProbeResolution(inp);                     // -> _inW/_inH for the current item
        SyncQualityToFactor();                    // uses _inW/_inH
        string outp = AutoOutputName(inp);
        try {                                     // never overwrite an earlier + existing file
            string dir = Path.GetDirectoryName(outp) ?? "", b = Path.GetFileNameWithoutExtension(outp), e = Path.GetExtension(outp);
            // Numbered names go "name (2).ext", "name (3).ext" and so on until a free name is
            // found. The counter is capped at 1000, and if that cap is reached the last name
            // tried is used.
            for (int k = 2; File.Exists(outp) && k < 1000; k++) outp = Path.Combine(dir, b + " (" + k + ")" + e);
        } catch { }
        // Skip (don't abort) anything that can't usefully/safely be enhanced, and keep the rest of the queue going.
        int ow, oh; OutputDims(out ow, out oh);
        string why;
        // Each skip calls RunBatchItem again directly, so a long run of skipped files adds one
        // stack frame per file.
        if (TargetNotAbove(out why)) {
            AppendLog("Skipped (already at or above the target size): " + Path.GetFileName(inp));
            _batchIndex++; RunBatchItem(); return;
        }
        if (!IsImagePath(inp) && _mode != Mode.Smooth && ow > 0 && TooLarge(ow, oh)) {
            AppendLog("Skipped (" + ow + "x" + oh + " exceeds ~8K): " + Path.GetFileName(inp));
            _batchIndex++; RunBatchItem(); return;
        }
        // Compared case-insensitively, as in the single-file path.
        if (string.Equals(Path.GetFullPath(inp), Path.GetFullPath(outp), StringComparison.OrdinalIgnoreCase)) {
            AppendLog("Skipped (output == input): " + Path.GetFileName(inp));
            _batchIndex++; RunBatchItem(); return;
        }
        // Unlike the skips above, a BeginUse refusal ends the whole batch and reports how many
        // files were done.
        if (!BeginUse()) { AppendLog("Stopped after " + _batchOk + " file(s): " + (_lastRefusal ?? "this enhancement was not allowed") + "."); FinishBatch(); return; }
        _inPath = inp;
        _outPath = outp;
        _forceCpu = false;
        LaunchEnhance();
        // Set after LaunchEnhance because LaunchEnhance overwrites _lblStatus with its own
        // starting text.
        _lblStatus.Text = "Video " + (_batchIndex + 1) + " of " + _queue.Count + " · " + Path.GetFileName(inp);
    }
    void FinishBatch() {
        SetRunning(false); _bar.Marquee = false;
        // ES_CONTINUOUS alone clears the system-required flag set at launch, letting the PC sleep
        // again.
        try { SetThreadExecutionState(ES_CONTINUOUS); } catch { }
        Taskbar.State(Handle, 0);   // no progress
        // The batch counts as done if at least one file succeeded. The Done panel then offers
        // _lastGoodOutput as the result.
        if (_batchOk > 0) {
            _bar.Value = 100; _lblStage.ForeColor = UI.Ok;
            _lblStage.Text = "Done — " + _batchOk + " of " + _queue.Count + " files enhanced.";
            _lblStatus.Text = "Each is saved next to its original.";
            _lastOutput = _lastGoodOutput;
            _btnEnhance.Visible = false; _donePanel.Visible = true; _donePanel.BringToFront();
        } else {
            _bar.Value = 0; _lblStage.ForeColor = UI.Err; _lblStage.Text = "No videos were enhanced.";
            _lblStatus.Text = "Open “Show details” to see why.";
            _btnEnhance.Visible = true; _donePanel.Visible = false;
            // When nothing succeeded, the log is opened so the skip and error lines are visible.
            if (!_logOpen) ToggleLog();
        }
        NotifyDone(_batchOk > 0);
    }
    string ProcessorArgs() {   // shared by both paths
        StringBuilder sb = new StringBuilder();
        // Upscale maps to realesrgan, Anime to realcugan, and any other mode to rife. Factor is
        // passed as -s for the first two and as -m for rife.
        if (_mode == Mode.Upscale) sb.Append("-p realesrgan -s ").Append(Factor);
        else if (_mode == Mode.Anime) sb.Append("-p realcugan -s ").Append(Factor);
        else sb.Append("-p rife -m ").Append(Factor);
        sb.Append(QualityArgs());
        sb.Append(" -d ").Append(GpuIndex);
        return sb.ToString();
    }
    // Shared command builder.
    string BuildArgs(string inp, string outp) {
        StringBuilder sb = new StringBuilder();
        // Both paths are quoted so spaces survive on the command line.
        sb.Append("-i \"").Append(inp).Append("\" -o \"").Append(outp).Append("\" ");
        sb.Append(ProcessorArgs());
        _usedHwEnc = false;
        if (IsImagePath(outp)) {
            string ext = Path.GetExtension(outp).ToLowerInvariant();
            // ".jpg" and ".jpeg" get the MJPEG settings with the quality range from JpgQArgs.
            // Every other image extension is written as PNG.
            if (ext == ".jpg" || ext == ".jpeg") sb.Append(" -c mjpeg --max-b-frames 0 ").Append(JpgQArgs()).Append(" --pix-fmt yuvj420p");
            else sb.Append(" -c png");
        } else {
            _hwCodec = "";
            // Hardware encoding is used only when CPU mode is not forced and the checkbox is both
            // checked and enabled. If no codec matches, encoding falls back to software.
            if (!_forceCpu && _chkGpuEnc != null && _chkGpuEnc.Checked && _chkGpuEnc.Enabled) {
                // Uses the plain Factor size, not OutputDims. Example: 1920×1080 Upscale at 2×
                // gives 3840×2160, which for MP4 stays within 4096 and selects the H.264 variant.
                int mul = _mode == Mode.Smooth ? 1 : Factor;
                string codec = HwCodecForOutput(outp, _inW * mul, _inH * mul);
                if (codec.Length > 0) { sb.Append(" -c ").Append(codec); _usedHwEnc = true; _hwCodec = codec; }
            }
            // nv12 goes with the hardware encoders and yuv420p with software encoding.
            sb.Append(_usedHwEnc ? " --pix-fmt nv12" : " --pix-fmt yuv420p");
            if (_mode != Mode.Smooth) sb.Append(" --no-recalculate-pts");
            string inExt = Path.GetExtension(inp).ToLowerInvariant();
            string outExt = Path.GetExtension(outp).ToLowerInvariant();
            bool srcMp4 = inExt == ".mp4" || inExt == ".mov" || inExt == ".m4v";
            // Subtitle streams are not copied between MP4-family and other containers.
            if ((outExt == ".mp4" && !srcMp4) || (outExt == ".mkv" && srcMp4)) sb.Append(" --no-copy-subtitle-streams");
            // Reset on each video build, so it is non-null only when this output dropped its
            // audio.
            _readdAudioFrom = null;
            // When the input's audio is not judged MP4-safe, the audio streams are left out and
            // the input path is kept in _readdAudioFrom.
            if (outExt == ".mp4" && !Mp4SafeAudio(inp)) {
                sb.Append(" --no-copy-audio-streams");
                _readdAudioFrom = inp;
            }
        }
        return sb.ToString();
    }
}
}
