/*
 * Drives the external processes around an enhance job and reports their results to the window. A
 * preview worker crops a small frame from the video, runs it through the engine and shows the
 * before and after frames side by side. While a job runs, the engine's output is split into lines;
 * progress lines move the bar, other lines set error flags and go to the log. WaitForExit joins
 * the reader threads, then resizes the output and fixes its audio if the job succeeded. Last, it
 * posts OnFinished to the UI thread, which either records success, retries once on the CPU
 * encoder, moves to the next batch item or explains the failure. Background threads do the
 * blocking work, and every UI change is made through BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace PacaScale
{
    internal partial class MainForm : PForm
    {
        // ---------- Preview ----------

        private void StartPreview()
        {
            // Only one preview or enhance can run at a time. _previewing is set on the UI thread
            // before the worker starts, so a second click is ignored until the worker's callback
            // clears it.
            if (_running || _previewing) return;
            // In batch mode the first queued file is previewed. An empty queue gives "", which
            // fails the check below and shows the warning.
            string src = Batch ? (_queue.Count > 0 ? _queue[0] : "") : _txtInput.Text.Trim();
            if (src.Length == 0 || !File.Exists(src)) { Warn("Please choose a video first."); return; }
            string ff = Path.Combine(_exeDir, "ffmpeg.exe");
            string fp = Path.Combine(_exeDir, "ffprobe.exe");
            if (!File.Exists(ff) || !File.Exists(fp) || !File.Exists(PacaExe))
            { Warn("Preview needs ffmpeg, ffprobe and the engine next to the app."); return; }
            if (!_gpuFound) { Warn("Preview needs a Vulkan-capable GPU."); return; }

            // This flag stays set until PreviewWorker's UI callback clears it, whether the preview
            // succeeds or fails.
            _previewing = true;
            UpdateEnhanceEnabled();
            _btnPreview.Text = "Preparing preview…";
            _lblStage.ForeColor = UI.Ink;
            _lblStage.Text = "Generating a quick preview…";

            // The engine arguments are read here on the UI thread, so the worker gets a copy of
            // the current settings and never has to touch the controls.
            string procArgs = ProcessorArgs();

            var t = new Thread(delegate() { PreviewWorker(src, ff, fp, procArgs); });
            t.IsBackground = true;
            t.Start();
        }

        /// <summary>
        /// Runs on the preview thread as a chain of file steps: one cropped frame goes to
        /// before.png, that frame becomes a short clip, the engine upscales the clip, and the first
        /// upscaled frame goes to after.png. RunHidden returns no status, so each step is judged by
        /// whether its output file exists. All errors end up in err.
        /// </summary>
        private void PreviewWorker(string src, string ff, string fp, string procArgs)
        {
            string err = null;
            Bitmap before = null, after = null;
            try
            {
                string work = Path.Combine(Path.GetTempPath(), "pacascale-preview");
                // Old preview files are removed first. If the delete fails it is ignored, and
                // CreateDirectory reuses the folder while ffmpeg's -y overwrites the files.
                try { if (Directory.Exists(work)) Directory.Delete(work, true); } catch { }
                Directory.CreateDirectory(work);

                int w, h;
                ProbeDims(fp, src, out w, out h);
                // If ffprobe gives no usable size, a 1280x720 source is assumed, so the crop
                // becomes 480x270.
                if (w <= 0 || h <= 0) { w = 1280; h = 720; }
                // The crop is at most 480x270, rounded down to even sizes. For example, a
                // 1920x1080 source gives 480x270, and a 321x181 source gives 320x180.
                int pw = Math.Min(w, 480), ph = Math.Min(h, 270);
                pw -= pw % 2; ph -= ph % 2;
                // A source 1 pixel wide or high would round down to 0, so the size is raised to 2.
                if (pw < 2) pw = 2; if (ph < 2) ph = 2;

                string beforePng = Path.Combine(work, "before.png");
                string crop      = Path.Combine(work, "crop.mp4");
                string upscaled  = Path.Combine(work, "up.mp4");
                string afterPng  = Path.Combine(work, "after.png");

                // select=gte(n\,10) takes frame 10 or later, skipping the first frames. The comma
                // is escaped so the filter graph does not split on it. The crop is centered with
                // (iw-pw)/2 and (ih-ph)/2.
                string framePick =
                    "select=gte(n\\,10),crop=" + pw + ":" + ph + ":(iw-" + pw + ")/2:(ih-" + ph + ")/2";

                RunHidden(ff, "-y -v error -i \"" + src + "\" -vf \"" + framePick + "\" -frames:v 1 \"" + beforePng + "\"", 30000);
                // A clip with fewer than 11 frames gives no output from the select filter. This
                // second try drops the filter and takes the first frame.
                if (!File.Exists(beforePng))
                    RunHidden(ff, "-y -v error -i \"" + src + "\" -vf \"crop=" + pw + ":" + ph + ":(iw-" + pw + ")/2:(ih-" + ph + ")/2\" -frames:v 1 \"" + beforePng + "\"", 30000);

                if (!File.Exists(beforePng)) { err = "Couldn't read a frame from this video."; }
                else
                {
                    // The still image is looped into a 10-frame clip at 10 fps, so the engine gets
                    // video input.
                    RunHidden(ff, "-y -v error -loop 1 -i \"" + beforePng + "\" -frames:v 10 -r 10 -pix_fmt yuv420p \"" + crop + "\"", 30000);

                    // procArgs holds the user's chosen settings. The engine gets up to 120 seconds
                    // before it is killed.
                    RunHidden(PacaExe, "-i \"" + crop + "\" -o \"" + upscaled + "\" " + procArgs, 120000);

                    if (File.Exists(upscaled))
                        RunHidden(ff, "-y -v error -i \"" + upscaled + "\" -frames:v 1 \"" + afterPng + "\"", 30000);

                    // If after.png is missing, something in the crop, engine or extract steps
                    // failed. Each of those steps also has its own timeout.
                    if (!File.Exists(afterPng)) { err = "Couldn't generate the preview on this PC."; }
                    else
                    {
                        before = LoadBitmap(beforePng);
                        after  = LoadBitmap(afterPng);
                    }
                }
            }
            catch (Exception ex) { err = ex.Message; }

            // The bitmaps are handed to the UI thread, whose callback disposes them after the
            // dialog closes or the warning is shown.
            try
            {
                BeginInvoke((Action)(delegate()
                {
                    _previewing = false;
                    _btnPreview.Text = "Preview result";
                    _lblStage.Text = "Ready when you are.";
                    UpdateEnhanceEnabled();
                    if (err != null)
                    {
                        Warn("Preview couldn't be created:\n" + err);
                    }
                    else if (before != null && after != null)
                    {
                        using (PreviewDialog dlg = new PreviewDialog(before, after))
                            dlg.ShowDialog(this);
                    }
                    if (before != null) before.Dispose();
                    if (after != null) after.Dispose();
                }));
            }
            catch
            {
                // If BeginInvoke throws, for example after the window's handle is gone, the
                // callback never runs, so the bitmaps are freed here instead.
                if (before != null) before.Dispose();
                if (after != null) after.Dispose();
            }
        }

        /// <summary>
        /// Asks ffprobe for the width and height of the first video stream, printed as plain CSV
        /// such as "1920,1080". Any failure leaves the values at 0, and the caller then falls back
        /// to its default size.
        /// </summary>
        private void ProbeDims(string fp, string src, out int w, out int h)
        {
            w = 0; h = 0;
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(fp,
                    "-v error -select_streams v:0 -show_entries stream=width,height -of csv=p=0 \"" + src + "\"");
                psi.UseShellExecute = false; psi.RedirectStandardOutput = true; psi.RedirectStandardError = true;
                psi.CreateNoWindow = true; psi.WorkingDirectory = _exeDir;
                using (Process p = Process.Start(psi))
                {
                    string outp = p.StandardOutput.ReadToEnd();
                    p.StandardError.ReadToEnd();
                    p.WaitForExit(8000);
                    // The first digits,digits pair is taken, for example "1920,1080" gives w=1920
                    // and h=1080. If h fails to parse, the exception is caught and h stays 0, so
                    // the caller's check treats the size as unknown.
                    Match m = Regex.Match(outp, @"(\d+)\s*,\s*(\d+)");
                    if (m.Success) { w = int.Parse(m.Groups[1].Value); h = int.Parse(m.Groups[2].Value); }
                }
            }
            catch { }
        }

        /// <summary>
        /// Runs a tool with no window and discards everything it writes. After timeoutMs the tool
        /// is killed. The exit code and any start error are ignored, so callers check the files the
        /// tool was supposed to create. _hiddenProc holds the running process only while this
        /// method waits.
        /// </summary>
        private void RunHidden(string exe, string args, int timeoutMs)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(exe, args);
                psi.UseShellExecute = false; psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true; psi.RedirectStandardError = true;
                psi.WorkingDirectory = _exeDir;
                using (Process p = Process.Start(psi))
                {
                    _hiddenProc = p;
                    StreamReader so = p.StandardOutput;
                    StreamReader se = p.StandardError;
                    // Both pipes are drained on their own threads, so a chatty tool cannot stall
                    // on a full pipe while this thread waits for it.
                    var go = new Thread(delegate() { try { so.ReadToEnd(); } catch { } }); go.IsBackground = true; go.Start();
                    var ge = new Thread(delegate() { try { se.ReadToEnd(); } catch { } }); ge.IsBackground = true; ge.Start();
                    if (!p.WaitForExit(timeoutMs)) { try { p.Kill(); } catch { } }
                    _hiddenProc = null;
                }
            }
            catch { }
        }

        /// <summary>
        /// Copies the decoded image into a new Bitmap. The copy does not depend on the stream, so
        /// the stream and the file can be closed before the bitmap is used.
        /// </summary>
        private static Bitmap LoadBitmap(string path)
        {
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
            using (Bitmap img = (Bitmap)Image.FromStream(fs))
                return new Bitmap(img);
        }

        // ---------- PACA-CLI reading ----------

        private void PumpStream(StreamReader reader)
        {
            // Reads one character at a time so that updates ending only in '\r' still become
            // separate lines. Either '\r' or '\n' ends a line, and the empty piece between the two
            // in "\r\n" is skipped.
            StringBuilder sb = new StringBuilder();
            try
            {
                int c;
                while ((c = reader.Read()) != -1)
                {
                    char ch = (char)c;
                    if (ch == '\r' || ch == '\n')
                    {
                        if (sb.Length > 0) { HandleLine(sb.ToString()); sb.Length = 0; }
                    }
                    else sb.Append(ch);
                }
                // Text left over at the end of the stream with no line ending is still delivered.
                if (sb.Length > 0) HandleLine(sb.ToString());
            }
            catch { }
        }

        private void HandleLine(string raw)
        {
            // ANSI color codes are removed before matching, so the patterns and the log only see
            // plain text.
            string line = RxAnsi.Replace(raw, "").Trim();
            if (line.Length == 0) return;

            Match m = RxProgress.Match(line);
            if (m.Success)
            {
                // These are the groups from RxProgress: frames done, total frames, percent, fps
                // and time remaining. The percent is parsed with the invariant culture, so "45.3"
                // works even where the system uses a decimal comma.
                long pf = long.Parse(m.Groups["pf"].Value);
                long tf = long.Parse(m.Groups["tf"].Value);
                double pct = double.Parse(m.Groups["pct"].Value, CultureInfo.InvariantCulture);
                string fps = m.Groups["fps"].Value;
                string rem = m.Groups["rem"].Value;
                // This flag lets OnFinished tell a failure at startup apart from a failure after
                // the engine was already running.
                _sawProgress = true;
                try
                {
                    BeginInvoke((Action)(delegate()
                    {
                        // The bar stops spinning once a total frame count is known.
                        if (_bar.Marquee && tf > 0) _bar.Marquee = false;
                        // The percent is rounded and clamped to 0..100. For example, 99.6 becomes
                        // 100 and 123 becomes 100.
                        int v = (int)Math.Max(0, Math.Min(100, Math.Round(pct)));
                        _bar.Value = v;
                        Taskbar.Value(Handle, v);
                        // In batch mode the label reads, for example, "Video 2/5 · Enhancing…
                        // 40%". The "+ 1" is there because _batchIndex starts at 0.
                        _lblStage.Text = (Batch ? ("Video " + (_batchIndex + 1) + "/" + _queue.Count + "  ·  ") : "")
                            + "Enhancing…  " + v + "%";
                        _lblStatus.Text = "Frame " + pf + " of " + tf
                            + "    ·    " + fps + " fps    ·    about " + rem + " left";
                    }));
                }
                catch { }
                // Progress lines only update the bar and labels. They are never written to the
                // log.
                return;
            }

            // Seeing either encoder message allows OnFinished to retry once with CPU encoding.
            if (line.IndexOf("Cannot open video encoder", StringComparison.OrdinalIgnoreCase) >= 0
                || line.IndexOf("Failed to initialize encoder", StringComparison.OrdinalIgnoreCase) >= 0)
                _sawEncoderError = true;

            // These phrases mark the input as unreadable. "could not find" does not count when the
            // line also contains "tag for codec", and any line containing both "decode" and "fail"
            // does count.
            if (line.IndexOf("Invalid data", StringComparison.OrdinalIgnoreCase) >= 0
                || (line.IndexOf("could not find", StringComparison.OrdinalIgnoreCase) >= 0 && line.IndexOf("tag for codec", StringComparison.OrdinalIgnoreCase) < 0)
                || line.IndexOf("no video stream", StringComparison.OrdinalIgnoreCase) >= 0
                || line.IndexOf("does not contain", StringComparison.OrdinalIgnoreCase) >= 0
                || line.IndexOf("moov atom not found", StringComparison.OrdinalIgnoreCase) >= 0
                || line.IndexOf("Failed to open input", StringComparison.OrdinalIgnoreCase) >= 0
                || (line.IndexOf("decode", StringComparison.OrdinalIgnoreCase) >= 0 && line.IndexOf("fail", StringComparison.OrdinalIgnoreCase) >= 0))
                _sawInputError = true;

            try
            {
                // Every non-progress line is logged, including the lines that set the flags above.
                BeginInvoke((Action)(delegate()
                {
                    AppendLog(line);
                    if (line.IndexOf("Output written to", StringComparison.OrdinalIgnoreCase) >= 0)
                        _lblStage.Text = "Finishing up…";
                }));
            }
            catch { }
        }

        /// <summary>
        /// Blocks until the engine exits. The code stays -999 if waiting or reading the exit code
        /// throws. The reader threads are joined for up to 2 seconds each, so the last lines and
        /// flags are handled before anything is decided. Resize runs before the audio fix, and
        /// OnFinished always runs last on the UI thread.
        /// </summary>
        private void WaitForExit()
        {
            int code = -999;
            try
            {
                _proc.WaitForExit();
                code = _proc.ExitCode;
            }
            catch { }
            try
            {
                if (_pumpOut != null) _pumpOut.Join(2000);
                if (_pumpErr != null) _pumpErr.Join(2000);
            }
            catch { }
            // Resize runs only after a clean exit, with no cancel, and only when a target width
            // was set.
            if (code == 0 && _resizeW > 0 && !_cancelRequested)
            {
                try { ResizeToTarget(); } catch { }
            }
            // The audio fix runs after the resize, so it works on the final resized file.
            if (code == 0 && !_cancelRequested)
            {
                try { FixAudioForMp4(); } catch { }
            }
            try
            {
                BeginInvoke((Action)(delegate() { OnFinished(code); }));
            }
            catch { }
        }

        /// <summary>
        /// Scales _lastOutput to exactly _resizeW x _resizeH with ffmpeg. The result goes to a
        /// sibling temp file, which is swapped in from the first attempt that works. If every
        /// attempt fails, the full-size output is kept and a log line explains why.
        /// </summary>
        private void ResizeToTarget()
        {
            string current = _lastOutput;
            string ff = Path.Combine(_exeDir, "ffmpeg.exe");
            if (!File.Exists(ff) || !File.Exists(current)) return;

            int w = _resizeW, h = _resizeH;
            string ext = Path.GetExtension(current).ToLowerInvariant();
            // For example, clip.mp4 gives clip.resizing.mp4 in the same folder. The extension is
            // kept, so ffmpeg writes the same container.
            string tmp = Path.Combine(Path.GetDirectoryName(current) ?? "",
                Path.GetFileNameWithoutExtension(current) + ".resizing" + ext);

            Thread.Sleep(150);
            try
            {
                BeginInvoke((Action)(delegate()
                {
                    _bar.Marquee = true;
                    Taskbar.State(Handle, 1);
                    _lblStage.ForeColor = UI.Ink;
                    _lblStage.Text = "Resizing to " + w + " × " + h + "…";
                    _lblStatus.Text = "Almost done — fitting the result to your chosen resolution.";
                }));
            }
            catch { }

            // -noautorotate stops ffmpeg from applying rotation metadata, so the scale filter
            // works on the frames exactly as stored.
            string vfOpts = "-y -v error -noautorotate -i \"" + current + "\" "
                          + "-vf \"scale=" + w + ":" + h + ":flags=lanczos\" ";

            List<string> attempts = new List<string>();
            if (IsImagePath(current))
            {
                bool jpg = (ext == ".jpg" || ext == ".jpeg");
                // When FmtIndexFor(true) returns 2, JPEG output uses -q:v 6; otherwise it uses 2.
                // In ffmpeg a lower value means higher quality.
                bool smaller = FmtIndexFor(true) == 2;
                // -update 1 makes ffmpeg write one image to a fixed file name instead of a
                // numbered sequence.
                attempts.Add(vfOpts + (jpg ? "-q:v " + (smaller ? "6" : "2") + " " : "") + "-frames:v 1 -update 1 \"" + tmp + "\"");
            }
            else
            {
                // Keeps the first video stream and copies any audio and subtitle streams
                // unchanged. The "?" makes those maps optional, so files without them still work.
                string copyAV = " -map 0:v:0 -map 0:a? -map 0:s? -c:a copy -c:s copy"
                              + (ext == ".mp4" ? " -movflags +faststart" : "")
                              + " \"" + tmp + "\"";
                // A hardware encoder is tried first only if the main run used one. Its suffix
                // picks the quality flags for that vendor. If the suffix is not recognized, no
                // hardware attempt is added.
                if (_usedHwEnc)
                {
                    string hw = HwCodecForOutput(current, w, h);
                    if (hw.EndsWith("_nvenc")) attempts.Add(vfOpts + "-c:v " + hw + " -preset p5 -rc vbr -cq 20 -b:v 0 -pix_fmt yuv420p" + copyAV);
                    else if (hw.EndsWith("_amf")) attempts.Add(vfOpts + "-c:v " + hw + " -quality quality -rc cqp -qp_i 20 -qp_p 22 -pix_fmt nv12" + copyAV);
                    else if (hw.EndsWith("_qsv")) attempts.Add(vfOpts + "-c:v " + hw + " -global_quality 21 -pix_fmt nv12" + copyAV);
                }
                // libx264 is always the last attempt for video.
                attempts.Add(vfOpts + "-c:v libx264 -preset medium -crf 17 -pix_fmt yuv420p" + copyAV);
            }

            string lastErr = "";
            foreach (string args in attempts)
            {
                if (_cancelRequested) break;
                // Any leftover temp file is removed first, so the size check below cannot pass on
                // an older file.
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                int code = RunPost(ff, args, out lastErr);
                bool ok = false;
                // An attempt counts as successful only if ffmpeg exits with 0 and the temp file is
                // not empty.
                try { ok = (code == 0 && File.Exists(tmp) && new FileInfo(tmp).Length > 0); } catch { }
                if (ok && !_cancelRequested)
                {
                    try
                    {
                        // If the swap throws, its message becomes lastErr and the next attempt is
                        // tried.
                        SwapInto(tmp, current);
                        PostLog("Resized to " + w + "x" + h + ".");
                        return;
                    }
                    catch (Exception ex) { lastErr = ex.Message; }
                }
            }
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            if (!_cancelRequested)
                PostLog("Could not resize to " + w + "x" + h + " (kept the full-size result). " + lastErr.Trim());
        }

        /// <summary>
        /// Returns false only if ffprobe lists an audio codec that is not in Mp4AudioOk. A missing
        /// tool, a missing file, a timeout or any exception all give true.
        /// </summary>
        private bool Mp4SafeAudio(string path)
        {
            string fp = Path.Combine(_exeDir, "ffprobe.exe");
            if (!File.Exists(fp) || !File.Exists(path)) return true;
            string outp = "";
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(fp,
                    "-v error -select_streams a -show_entries stream=codec_name -of csv=p=0 \"" + path + "\"");
                psi.UseShellExecute = false; psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true; psi.RedirectStandardError = true;
                psi.WorkingDirectory = _exeDir;
                using (Process p = Process.Start(psi))
                {
                    StreamReader so = p.StandardOutput;
                    StreamReader se = p.StandardError;
                    var go = new Thread(delegate() { try { outp = so.ReadToEnd(); } catch { } }); go.IsBackground = true; go.Start();
                    var ge = new Thread(delegate() { try { se.ReadToEnd(); } catch { } }); ge.IsBackground = true; ge.Start();
                    // If ffprobe takes more than 6 seconds it is killed, and the audio is treated
                    // as fine.
                    if (!p.WaitForExit(6000)) { try { p.Kill(); } catch { } return true; }
                    // Waits up to 1 second for the reader thread, so outp holds the whole output
                    // before it is parsed.
                    go.Join(1000);
                }
            }
            catch { return true; }
            string[] lines = (outp ?? "").Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < lines.Length; i++)
            {
                // CSV lines can end with a comma. For example, "opus," becomes "opus" before the
                // lookup.
                string codec = lines[i].Trim().Trim(',').ToLowerInvariant();
                if (codec.Length > 0 && Array.IndexOf(Mp4AudioOk, codec) < 0) return false;
            }
            return true;
        }

        /// <summary>
        /// Applies only to MP4 video outputs. If a source to re-add audio from is waiting, that
        /// path is taken instead. Otherwise ffprobe lists the output's audio codecs, and if any is
        /// not AAC or MP3, the audio is re-encoded to 192k AAC while video and subtitles are
        /// copied.
        /// </summary>
        private void FixAudioForMp4()
        {
            string path = _lastOutput;
            if (string.IsNullOrEmpty(path) || !File.Exists(path) || IsImagePath(path)) return;
            string ext = Path.GetExtension(path).ToLowerInvariant();
            if (ext != ".mp4") return;
            string ff = Path.Combine(_exeDir, "ffmpeg.exe");
            string fp = Path.Combine(_exeDir, "ffprobe.exe");
            if (!File.Exists(ff) || !File.Exists(fp)) return;

            string copied = _readdAudioFrom;
            // The source is cleared before use, so it applies to one run only.
            _readdAudioFrom = null;
            if (copied != null && File.Exists(copied))
            {
                ReaddAudio(ff, path, copied, ext);
                return;
            }

            string codecs = "";
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(fp,
                    "-v error -select_streams a -show_entries stream=codec_name -of csv=p=0 \"" + path + "\"");
                psi.UseShellExecute = false; psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true; psi.WorkingDirectory = _exeDir;
                using (Process p = Process.Start(psi))
                {
                    codecs = p.StandardOutput.ReadToEnd();
                    p.WaitForExit(15000);
                }
            }
            catch { return; }

            bool needs = false;
            foreach (string line in codecs.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string c = line.Trim().Trim(',').ToLowerInvariant();
                // For example, "aac\nopus" needs conversion. Output with no audio streams prints
                // nothing, so nothing is converted.
                if (c.Length > 0 && c != "aac" && c != "mp3") needs = true;
            }
            if (!needs) return;

            try
            {
                BeginInvoke((Action)(delegate()
                {
                    _bar.Marquee = true;
                    _lblStage.ForeColor = UI.Ink;
                    _lblStage.Text = "Making the sound compatible…";
                    _lblStatus.Text = "Almost done — converting the audio so the MP4 plays everywhere.";
                }));
            }
            catch { }

            // This uses the same ".resizing" temp name as the resize step. The two steps run one
            // after the other, and each deletes the file before writing it.
            string tmp = Path.Combine(Path.GetDirectoryName(path) ?? "",
                Path.GetFileNameWithoutExtension(path) + ".resizing" + ext);
            string argsAac = "-y -v error -i \"" + path + "\" "
                + "-map 0:v:0 -map 0:a? -map 0:s? -c:v copy "
                + "-c:a aac -b:a 192k -c:s copy -movflags +faststart \"" + tmp + "\"";
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            string err;
            int code = RunPost(ff, argsAac, out err);
            bool ok = false;
            try { ok = (code == 0 && File.Exists(tmp) && new FileInfo(tmp).Length > 0); } catch { }
            if (ok && !_cancelRequested)
            {
                try
                {
                    SwapInto(tmp, path);
                    PostLog("Converted the audio to AAC for MP4 compatibility.");
                    return;
                }
                catch (Exception ex) { err = ex.Message; }
            }
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            if (!_cancelRequested)
                PostLog("Could not convert the audio to AAC (kept the original audio). " + (err ?? "").Trim());
        }

        // Puts the source's audio back into the output, re-encoded as AAC.
        private void ReaddAudio(string ff, string outFile, string source, string ext)
        {
            try
            {
                BeginInvoke((Action)(delegate()
                {
                    _bar.Marquee = true;
                    _lblStage.ForeColor = UI.Ink;
                    _lblStage.Text = "Adding the sound…";
                    _lblStatus.Text = "Almost done — converting the audio so the MP4 plays everywhere.";
                }));
            }
            catch { }

            string tmp = Path.Combine(Path.GetDirectoryName(outFile) ?? "",
                Path.GetFileNameWithoutExtension(outFile) + ".resizing" + ext);
            // Video comes from input 0 and audio from input 1. "1:a?" lets a source without audio
            // still succeed, and -shortest trims the result to the shorter of the two streams.
            string args = "-y -v error -i \"" + outFile + "\" -i \"" + source + "\" "
                         + "-map 0:v:0 -map 1:a? -c:v copy -c:a aac -b:a 192k "
                         + "-shortest -movflags +faststart \"" + tmp + "\"";
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            string err;
            int code = RunPost(ff, args, out err);
            bool ok = false;
            try { ok = (code == 0 && File.Exists(tmp) && new FileInfo(tmp).Length > 0); } catch { }
            if (ok && !_cancelRequested)
            {
                try
                {
                    SwapInto(tmp, outFile);
                    PostLog("Added the source audio as AAC (its original format can't go in an MP4).");
                    return;
                }
                catch (Exception ex) { err = ex.Message; }
            }
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            if (!_cancelRequested)
                PostLog("Could not add the audio back (the video has no sound; choose MKV to keep the original audio). " + (err ?? "").Trim());
        }

        /// <summary>
        /// Runs a tool and returns its exit code, with everything it wrote to stderr in err. It
        /// waits with no timeout. If the process cannot start, it returns -1 with the exception
        /// message. _postProc holds the running process only while this method waits.
        /// </summary>
        private int RunPost(string exe, string args, out string err)
        {
            StringBuilder sb = new StringBuilder();
            err = "";
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(exe, args);
                psi.UseShellExecute = false; psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true; psi.RedirectStandardError = true;
                psi.WorkingDirectory = _exeDir;
                using (Process p = Process.Start(psi))
                {
                    _postProc = p;
                    StreamReader so = p.StandardOutput;
                    StreamReader se = p.StandardError;
                    Thread go = new Thread(delegate() { try { so.ReadToEnd(); } catch { } });
                    go.IsBackground = true; go.Start();
                    // stderr is collected for the failure message, while stdout is drained and
                    // dropped so the tool never blocks on it.
                    Thread ge = new Thread(delegate() { try { sb.Append(se.ReadToEnd()); } catch { } });
                    ge.IsBackground = true; ge.Start();
                    p.WaitForExit();
                    // The join gives the stderr reader up to 2 seconds to finish, so err includes
                    // the end of the tool's output.
                    ge.Join(2000);
                    int code = p.ExitCode;
                    _postProc = null;
                    err = sb.ToString();
                    return code;
                }
            }
            catch (Exception ex)
            {
                _postProc = null;
                err = ex.Message;
                return -1;
            }
        }

        private void PostLog(string s)
        {
            try
            {
                // Log lines can come from worker threads, so they are sent to the UI thread. If
                // BeginInvoke fails, the line is dropped.
                BeginInvoke((Action)(delegate() { AppendLog(s); }));
            }
            catch { }
        }

        /// <summary>
        /// Runs on the UI thread after the engine and all post steps have finished. The checks are
        /// ordered: cancel first, then success, then one GPU-to-CPU retry, then batch skip, then
        /// the failure message. So a cancelled run is never counted as a success, even if a file
        /// was written.
        /// </summary>
        private void OnFinished(int code)
        {
            SetRunning(false);
            _bar.Marquee = false;
            // Calling SetThreadExecutionState with ES_CONTINUOUS alone clears any earlier request
            // to keep the system awake.
            try { SetThreadExecutionState(ES_CONTINUOUS); } catch { }

            bool outputExists = false;
            try { outputExists = File.Exists(_lastOutput) && new FileInfo(_lastOutput).Length > 0; }
            catch { }

            if (_cancelRequested)
            {
                ReleaseUse("cancelled");
                _bar.Value = 0;
                Taskbar.State(Handle, 0);
                _lblStage.ForeColor = UI.Err;
                _lblStage.Text = "Cancelled.";
                if (_mascot != null) _mascot.SetMood("mox", Mood.Sad);
                _lblStatus.Text = (Batch && _batchOk > 0)
                    ? (_batchOk + " of " + _queue.Count + " files were finished and saved before you cancelled.")
                    : "No file was saved.";
                _btnEnhance.Visible = true;
                _donePanel.Visible = false;
                // Only the current item's output is deleted. Files finished earlier in a batch are
                // kept, as the status text says.
                try { if (File.Exists(_lastOutput)) File.Delete(_lastOutput); }
                catch { }
                return;
            }

            if (code == 0 && outputExists)
            {
                // Usage is committed only on success. Cancel and failure call ReleaseUse instead.
                CommitUse();
                RefreshAccount();
                if (Batch)
                {
                    _batchOk++;
                    _lastGoodOutput = _lastOutput;
                    // The index moves past the finished item, and RunBatchItem starts the next
                    // one.
                    _batchIndex++;
                    RunBatchItem();
                }
                else
                {
                    _bar.Value = 100;
                    Taskbar.State(Handle, 0);
                    _lblStage.ForeColor = UI.Ok;
                    _lblStage.Text = (_inputIsImage ? "Done — your image is ready." : "Done — your video is ready.")
                        + "  Spike: “" + (_lastCheer = SpikeCheer()) + "”";
                    _lblStatus.Text = _lastOutput;
                    _btnEnhance.Visible = false;
                    _donePanel.Visible = true;
                    _donePanel.BringToFront();
                    
                    NotifyDone(true);
                }
                return;
            }

            // This retry happens at most once. _forceCpu is now set, so a second encoder error
            // goes to the failure path instead of looping.
            if (_usedHwEnc && !_forceCpu && _sawEncoderError)
            {
                _forceCpu = true;
                Taskbar.State(Handle, 0);
                _lblStage.ForeColor = UI.Ink;
                _lblStage.Text = "Retrying with standard encoding…";
                _lblStatus.Text = "GPU encoding wasn't available for this video.";
                LaunchEnhance();
                return;
            }

            ReleaseUse("failed");

            if (Batch)
            {
                // A failed batch item is logged and skipped, and the batch continues without
                // showing the error screen.
                AppendLog("Failed: " + Path.GetFileName(_inPath) + " (code " + code + ")");
                _batchIndex++;
                RunBatchItem();
                return;
            }

            Taskbar.State(Handle, 4);
            _lblStage.ForeColor = UI.Err;
            if (_mascot != null) _mascot.SetMood("mox", Mood.Sad);
            Sounds.Play("error");
            int dw, dh;
            OutputDims(out dw, out dh);

            // The "too large" text is shown when the encoder failed on a video and either the
            // reported output size or the input size times Factor fails TooLarge. dw > 0 means
            // OutputDims returned a size.
            if (_sawEncoderError && !_inputIsImage && dw > 0 && (TooLarge(dw, dh) || TooLarge(_inW * Factor, _inH * Factor)))
            {
                _lblStage.Text = "Couldn't save at this resolution.";
                _lblStatus.Text = "The result is too large for any video format (max ~8K). Try a smaller scale or source.";
            }
            else if (_sawEncoderError)
            {
                _lblStage.Text = _inputIsImage ? "Couldn't save the image." : "Couldn't save the video.";
                _lblStatus.Text = "The encoder could not start for this file. Try a different “Upscale to” size or save format — “Show details” below has the reason.";
            }
            else if (_sawInputError)
            {
                _lblStage.Text = _inputIsImage ? "Couldn't read this image." : "Couldn't read this video.";
                _lblStatus.Text = "The file may be corrupt, incomplete, or not a supported video format. Try another file.";
            }
            else if (!_sawProgress && (Environment.TickCount - _runStartTicks) < 6000)
            {
                _lblStage.Text = "Couldn't start processing on this PC.";
                _lblStatus.Text = "See “Show details” below. If this happens with every file, update your graphics drivers — PacaScale needs a Vulkan GPU and an AVX2 CPU.";
            }
            else
            {
                _lblStage.Text = "Something went wrong.";
                _lblStatus.Text = "Select “Show details” below to see what happened (code " + code + ").";
            }
            _btnEnhance.Visible = true;
            _donePanel.Visible = false;
            // The log is opened so "Show details" already shows the engine's output.
            if (!_logOpen) ToggleLog();
        }

        /// <summary>
        /// Locks or unlocks every input control for a run. Leaving the running state also clears
        /// pause, so the next run starts unpaused.
        /// </summary>
        private void SetRunning(bool running)
        {
            _running = running;
            if (running) { if (_mascot != null) _mascot.SetMood("mox", Mood.Working); }
            WorkBars.Set(this, running);
            _btnCancel.Visible = running;
            _btnPause.Visible = running;
            if (running) { _btnEnhance.Visible = false; _donePanel.Visible = false; }
            else { _paused = false; _btnPause.Text = "Pause"; }
            _btnBrowse.Enabled = !running;
            if (_btnAccount != null) _btnAccount.Enabled = !running;
            if (_seg != null) _seg.Enabled = !running;
            _btnOut.Enabled = !running;
            _txtInput.Enabled = !running;
            _txtOutput.Enabled = !running;
            _cboFactor.Enabled = !running;
            _cboGpu.Enabled = !running;
            if (_cboFormat != null) _cboFormat.Enabled = !running;
            if (_cboQuality != null) _cboQuality.Enabled = !running;
            foreach (ModeRow r in _rows) r.Enabled = !running;
            if (Batch) RebuildQueueUi();
            UpdateEnhanceEnabled();
        }

        private void RequestCancel()
        {
            if (!_running) return;
            // Cancel requests in the first 800 ms after the start are ignored.
            if ((Environment.TickCount - _runStartTicks) < 800) return;
            // The flag is set before the kill, so WaitForExit and OnFinished see the cancel when
            // the process exits.
            _cancelRequested = true;
            TryKill();
        }
    }
}
