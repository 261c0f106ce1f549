/*
 * Handles the side work around an enhancement run: stopping, pausing and cleaning up the external
 * processes held in _proc and _postProc, swapping or deleting output at _lastOutput, and the
 * technical log panel. Credits follow a claim-then-settle pattern: BeginUse stores a request id in
 * _usageId, and CommitUse or ReleaseUse later takes it and clears the field, so a second settle
 * does nothing. Account state is fetched on a thread-pool worker and handed back to the UI thread
 * with BeginInvoke. Update checks run the same way on timers and feed ShowUpdate, which also
 * triggers the once-per-version notes and remembers a dismissed version in the registry.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Text;
using System.Drawing;
using Microsoft.Win32;
using System.Windows.Forms;

namespace PacaScale
{
    internal partial class MainForm : PForm
    {
        // Bin any half-written file (the active one and the resize step's working copy) so the next
        // run gets a clean name. The resize step writes next to its destination with ".resizing" in
        // the name, so the partial has the live name with ".resizing" before the extension.
        void RemovePartialOutput()
        {
            // Waits up to 3 seconds for each process to end so it stops holding the output open
            // before deletion; errors such as an already disposed process are ignored.
            try { if (_proc != null) _proc.WaitForExit(3000); } catch { }
            // Reading _postProc into a local means the null check and the wait act on the same
            // object, even if the field is reset in between.
            try { var p = _postProc; if (p != null) p.WaitForExit(3000); } catch { }
            string f = _lastOutput; if (string.IsNullOrEmpty(f)) return;
            string resizing = "";
            // Example: for C:\out\clip.mp4 the working copy is C:\out\clip.resizing.mp4. If the
            // path cannot be parsed, this stays empty and only the main file is removed.
            try { resizing = Path.Combine(Path.GetDirectoryName(f) ?? "", Path.GetFileNameWithoutExtension(f) + ".resizing" + Path.GetExtension(f)); } catch { }
            // Up to 10 tries, 200 ms apart (about 2 seconds), in case a handle is still open.
            // After the last failure the files are left where they are, without an error.
            for (int attempt = 0; attempt < 10; attempt++)
            {
                try
                {
                    if (File.Exists(f)) File.Delete(f);
                    // Both deletes share one try. If the second one throws, the retry checks the
                    // first file again, but File.Exists skips it once it is gone.
                    if (resizing.Length > 0 && File.Exists(resizing)) File.Delete(resizing);
                    break;
                }
                catch { Thread.Sleep(200); }
            }
        }

        // Swap the finished working file over the source: on success the source name holds the
        // enhanced footage (rename the source aside as ".old" so a locked, still-open source does
        // not throw the move, then drop the backup), on any failure the source is left as it was.
        // Throws on the final move so the caller can record the failure.
        static void SwapInto(string tmp, string src)
        {
            // Example: clip.mp4 is backed up as clip.mp4.old. Any stale backup is removed first
            // because File.Move throws when its destination already exists.
            string bak = src + ".old";
            try { if (File.Exists(bak)) File.Delete(bak); } catch { }
            // This move is not guarded. If the source cannot be renamed, the exception reaches the
            // caller with nothing changed and the working file still in place.
            File.Move(src, bak);
            // If the working file cannot take the source name, the backup is moved back before
            // rethrowing, so the source name again holds the original footage.
            try { File.Move(tmp, src); }
            catch { try { File.Move(bak, src); } catch { } throw; }
            // Failing to delete the backup leaves a .old file beside the result, but the swap
            // still counts as done.
            try { File.Delete(bak); } catch { }
        }

        void TryKill()
        {
            // Only processes still running are killed. Each process has its own try, so a failure
            // on the first does not skip the second.
            try { if (_proc != null && !_proc.HasExited) _proc.Kill(); } catch { }
            try { var p = _postProc; if (p != null) { if (!p.HasExited) p.Kill(); } } catch { }
        }

        void TogglePause()
        {
            // Pausing acts only on _proc; the process in _postProc is not suspended or resumed
            // here.
            if (!_running || _proc == null) return;
            try { if (_proc.HasExited) return; } catch { return; }
            try
            {
                // NtSuspendProcess and NtResumeProcess act on every thread of the process through
                // its handle. _paused is the only record of which state it is in, and it decides
                // both the call and the button text.
                if (!_paused)
                { NtSuspendProcess(_proc.Handle); _paused = true; _btnPause.Text = "Resume";
                  _lblStage.ForeColor = UI.Ink3; _lblStage.Text = "Paused — select Resume to continue.";
                  Taskbar.State(Handle, 0x8); }   // PAUSED
                else
                { NtResumeProcess(_proc.Handle); _paused = false; _btnPause.Text = "Pause"; _lblStage.ForeColor = UI.Ink; _lblStage.Text = "Enhancing…"; Taskbar.State(Handle, 0x2); } // NORMAL
            }
            catch { }
        }

        void OpenFolder()
        {
            try { if (File.Exists(_lastOutput)) Process.Start("explorer.exe", "/select,\"" + _lastOutput + "\""); else Process.Start("explorer.exe", "\"" + Path.GetDirectoryName(_lastOutput) + "\""); }
            catch { }
        }
        void PlayOutput() { try { if (File.Exists(_lastOutput)) Process.Start(new ProcessStartInfo(_lastOutput) { UseShellExecute = true }); } catch { } }

        // The technical log only matters if something goes wrong, so it is hidden by default. When
        // opened, the window grows into the spare room below it if there is enough of it.
        void ToggleLog()
        {
            // Flips the flag first; the button text, accessible name, tooltip and animation target
            // below all follow it.
            _logOpen = !_logOpen;
            _btnDetails.Text = _logOpen ? "Hide" : "Details";
            _btnDetails.AccessibleName = _logOpen ? "Hide details" : "Show details";
            _tip.SetToolTip(_btnDetails, _logOpen ? "Hide the technical log" : "Show the technical log");
            if (_logOpen)
            {
                _logGrow = 0;
                // The window grows only when it is in the normal state; maximized or minimized
                // windows keep their size and the log scrolls inside it.
                if (WindowState == FormWindowState.Normal)
                {
                    try
                    {
                        var wa = Screen.FromControl(this).WorkingArea;
                        // Growth is capped by both the log height and the room left on the work
                        // area. Example: with S(LOG_H) at 200 and 150 pixels free below the window
                        // it grows 150; with 80 free, 80 is under 100, so the line below sets it
                        // to 0.
                        _logGrow = Math.Max(0, Math.Min(S(LOG_H), wa.Bottom - Bottom));
                        if (_logGrow < S(LOG_H) / 2) _logGrow = 0;   // not worth it: scroll instead
                        // Records the height before growing, for LayoutLog to work from.
                        _logBaseH = Height;
                    }
                    catch { _logGrow = 0; }
                }
                // Moves the caret to the end so the newest log lines are in view when the panel
                // opens.
                try { _txtLog.SelectionStart = _txtLog.TextLength; _txtLog.ScrollToCaret(); } catch { }
            }
            _logA.Set(_logOpen ? 1 : 0);
            // When animation is off, nothing drives _logA over time, so the layout is applied at
            // once.
            if (!Anim.Enabled) LayoutLog();
        }
        /// <summary>
        /// Writes to a control, so it has to run on the UI thread; worker code must marshal to it
        /// first.
        /// </summary>
        void AppendLog(string s) { _txtLog.AppendText(s + Environment.NewLine); }
        void Warn(string s) { MessageBox.Show(this, s, "PacaScale", MessageBoxButtons.OK, MessageBoxIcon.Information); }

        // ---- Brivavio account --------------------------------------------

        void RefreshAccount()
        {
            // The licence calls run off the UI thread so network waits do not freeze the window.
            ThreadPool.QueueUserWorkItem(delegate {
                // Retry a licence that could not reach the server when there was no network at launch.
                try { BrivavioAccount.Recover(); } catch { }
                BrivavioAccount.Check();
                // BeginInvoke needs a window handle. The catch covers the form closing between the
                // check and the call.
                try { if (IsHandleCreated) BeginInvoke(new MethodInvoker(UpdateAccountButton)); } catch { }
            });
            // This runs at once from cached data, and the worker's call repeats it with fresh data
            // when the server answers.
            UpdateAccountButton();
        }

        void UpdateAccountButton()
        {
            if (_btnAccount == null) return;
            _btnAccount.Text = BrivavioAccount.Summary();
            string tip = "Brivavio account - one subscription for PacaScale, Chromawood and Clearwood AI";
            var usage = BrivavioAccount.Usage();
            if (usage != null)
            {
                // The tooltip switches to a credits line only when usage has both a limit and a
                // remaining count; a missing bonus counts as 0.
                int? limit = BrivavioAccount.Int(usage, "limit");
                if (limit.HasValue)
                {
                    int? remaining = BrivavioAccount.Int(usage, "remaining");
                    if (remaining.HasValue) tip = BrivavioAccount.CreditsLabel(remaining.Value, limit.Value, BrivavioAccount.Int(usage, "bonus") ?? 0)
                        + " - shared by PacaScale, Chromawood and Clearwood AI";
                }
            }
            _tip.SetToolTip(_btnAccount, tip);
            // The summary text can change length, so the header is laid out again.
            LayoutHeader();
            _btnAccount.Invalidate();
        }

        // Claim a use before spending the machine (and the worker's per-key quota). False = stop.
        bool BeginUse()
        {
            Cursor = Cursors.WaitCursor;
            BrivavioAccount.Decision d;
            // Begin runs on the UI thread and blocks. The finally restores the cursor even if
            // Begin throws, and the exception then reaches the caller.
            try { d = BrivavioAccount.Begin(); }
            finally { Cursor = Cursors.Default; }
            if (d.Allowed)
            {
                // The request id is kept until CommitUse or ReleaseUse settles it. When the
                // decision is allowed while offline, only its message is logged.
                _usageId = d.RequestId;
                if (d.Offline) AppendLog(d.Message);
                RefreshAccount();
                return true;
            }

            // Turns the refusal reason into a short phrase kept in _lastRefusal. An unknown reason
            // uses the server message without trailing periods, or "not allowed" when there is
            // none.
            _lastRefusal = d.Reason == "limit_reached" ? "no free credits left today"
                         : (d.Reason == "plan_limit_reached" ? "today's limit on your plan is reached"
                         : (d.Reason == "offline" ? "can't reach the Brivavio licence server"
                         : (d.Reason == "not_signed_in" ? "not signed in" : (d.Message ?? "not allowed").TrimEnd('.'))));

            // Not signed in, or the key is not usable: off to the account page.
            if (d.Reason == "not_signed_in" || d.Reason == "not_activated" || d.Reason == "revoked")
            {
                // d.Message is shown as given, then the account dialog opens so a key can be
                // entered.
                MessageBox.Show(this, d.Message + "\n\nYour licence key is on your Brivavio account page. Every account gets free credits every day, shared by PacaScale, Chromawood and Clearwood AI.", "PacaScale", MessageBoxButtons.OK, MessageBoxIcon.Information);
                ShowAccount();
                return false;
            }

            // Can't reach the licence server: say so and refresh the account state.
            if (d.Reason == "offline")
            {
                MessageBox.Show(this, d.Message, "PacaScale", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                RefreshAccount();
                return false;
            }

            // Fallback text for the branches below when the server sent no message.
            string msg = d.Message ?? "This enhancement is not available right now.";

            // Free credits used up: refresh the live limit from the server first, then offer an upgrade.
            if (d.Reason == "limit_reached")
            {
                // This refresh runs synchronously, so the header is current while the upgrade
                // dialog is open. RefreshAccount after the dialog then fetches in the background.
                RefreshAccountNow();
                ShowUpgrade(d);
                RefreshAccount();
                return false;
            }

            // Plan cap reached: offer to open the account, not the plans page.
            if (d.Reason == "plan_limit_reached")
            {
                // Falls back to the pricing page when no account URL is known.
                if (MessageBox.Show(this, msg + "\n\nOpen your Brivavio account to manage your plan?", "Today's plan limit reached", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                    OpenUrl(BrivavioAccount.AccountUrl ?? BrivavioAccount.PricingUrl);
                RefreshAccount();
                return false;
            }

            // Every other refused reason ends here, with an offer to open the plans page.
            msg += "\n\nOpen your Brivavio plans page?";
            if (MessageBox.Show(this, msg, "PacaScale", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                OpenUrl(BrivavioAccount.PricingUrl);
            RefreshAccount();
            return false;
        }

        void ReleaseUse(string reason = "failed")
        {
            // Take-and-clear: a repeat call, or a call after CommitUse, finds null and does
            // nothing. Only a release triggers a refresh, because it returns a credit.
            string id = _usageId; _usageId = null;
            if (id != null) { BrivavioAccount.Release(id, reason); RefreshAccount(); }
        }
        void CommitUse()
        {
            string id = _usageId; _usageId = null;
            if (id != null) BrivavioAccount.Commit(id);
        }

        // The cached count can lag the day's reset at local midnight: ask the server once more before
        // offering an upgrade. Blocking is acceptable here - this only runs when a button is clicked.
        void RefreshAccountNow()
        {
            Cursor = Cursors.WaitCursor;
            // Errors from the server check are ignored, and the button is then drawn from whatever
            // state is cached.
            try { BrivavioAccount.Check(); } catch { }
            finally { Cursor = Cursors.Default; }
            UpdateAccountButton();
        }

        // The upgrade dialog shown when today's free credits are used up: one button per plan.
        void ShowUpgrade(BrivavioAccount.Decision d)
        {
            // The dialog grows 58 scaled units per plan. Example: with 2 plans the client height
            // is S(300) + S(116).
            var plans = BrivavioAccount.Plans();

            using (var f = new PForm {
                Text = "Upgrade to Brivavio", FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent,
                MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false, BackColor = UI.Card, Font = UI.F(14) })
            {
                int cardW = S(480), gut = S(28);
                // Falls back to 3 free credits when the decision carries no limit.
                int freeCredits = d.Limit ?? 3;
                f.ClientSize = new Size(cardW, S(300) + S(58) * plans.Count);
                try { f.Icon = Icon; } catch { }

                AboutLine(f, "You've used today's free credits", 19f, true, UI.Ink, 24, 30);
                AboutLine(f, BrivavioAccount.CreditsLabel(d.Remaining ?? 0, freeCredits, d.Bonus ?? 0), 14f, true, UI.Err, 60, 22);
                AboutLine(f, "Your " + freeCredits + " free daily credits are shared by PacaScale, Chromawood and Clearwood AI.", 12.5f, false, UI.Ink2, 90, 20);
                AboutLine(f, "They reset at " + BrivavioAccount.ResetLabel(d.ResetsAt) + ". One subscription unlocks all three apps.", 12.5f, false, UI.Ink2, 112, 20);

                // Plan buttons start at S(148), each 48 units tall on a 58-unit step.
                int by = S(148);
                foreach (var p in plans)
                {
                    // Any billing interval other than "yearly" is labelled Monthly.
                    string interval = BrivavioAccount.Str(p, "billing_interval") == "yearly" ? "Annual" : "Monthly";
                    string per = interval == "Annual" ? "/year" : "/month";
                    string label = interval + " - " + BrivavioAccount.Str(p, "name") + " - "
                        + BrivavioAccount.Money(BrivavioAccount.Int(p, "amount"), BrivavioAccount.Str(p, "currency")) + per;
                    var b = new PButton { Text = label, Kind = BrivavioAccount.Bool(p, "is_featured") ? BtnKind.Primary : BtnKind.Outline, Radius = 12, Surface = SurfCard };
                    b.SetBounds(gut, by, cardW - 2 * gut, S(48));
                    by += S(58);
                    // The URL is captured per iteration, so each button opens its own checkout.
                    // OpenUrl ignores it unless it is https.
                    string url = BrivavioAccount.Str(p, "checkout_url");
                    b.Click += delegate { OpenUrl(url); f.Close(); };
                    f.Controls.Add(b);
                }

                // With no plans to list, this button becomes the primary action and reads "See
                // plans".
                var btnPlans = new PButton { Text = plans.Count > 0 ? "Compare plans" : "See plans", Kind = plans.Count > 0 ? BtnKind.Outline : BtnKind.Primary, Radius = 12, Surface = SurfCard };
                btnPlans.SetBounds(gut, by + S(6), cardW - 2 * gut, S(44));
                by += S(56);
                btnPlans.Click += delegate { OpenUrl(BrivavioAccount.PricingUrl); f.Close(); };
                f.Controls.Add(btnPlans);

                var btnLater = new PButton { Text = "Maybe later", Kind = BtnKind.Plain, FontPx = 13f, Surface = SurfCard };
                btnLater.SetBounds(gut, by + S(4), cardW - 2 * gut, S(34));
                btnLater.Click += delegate { f.Close(); };
                f.Controls.Add(btnLater);
                // Setting CancelButton lets Esc close the dialog the same way as "Maybe later".
                f.CancelButton = btnLater;
                AddBiscuit(f, Mood.Sad);
                FitToScreen(f);
                // Modal call; the using block disposes the form and its buttons once it closes.
                f.ShowDialog(this);
            }
        }

        // ---- Update checks ------------------------------------------------

        void StartUpdateChecks()
        {
            // 6 × 60 × 60 × 1000 = 21,600,000 ms.
            _updateTimer = new System.Windows.Forms.Timer { Interval = 6 * 60 * 60 * 1000 };   // every 6 hours
            _updateTimer.Tick += delegate { CheckUpdateAsync(); };
            _updateTimer.Start();
            var first = new System.Windows.Forms.Timer { Interval = 6000 };                     // check shortly after launch
            // A one-shot timer: on its first tick, about 6 seconds after start, it stops and
            // disposes itself before checking.
            first.Tick += delegate { first.Stop(); first.Dispose(); CheckUpdateAsync(); };
            first.Start();
        }

        void CheckUpdateAsync()
        {
            // _exeDir is read on the UI thread before queuing, and the worker uses the copy.
            var dir = _exeDir;
            ThreadPool.QueueUserWorkItem(delegate {
                // The result goes to ShowUpdate on the UI thread. ShowUpdate and ShowWhatsNewOnce
                // both accept a null info.
                var info = Updates.Check("pacascale", BrivavioAccount.AppVersion, dir);
                try { if (IsHandleCreated && !IsDisposed) BeginInvoke(new MethodInvoker(delegate { ShowUpdate(info); })); } catch { }
            });
        }

        static string Bullets(string[] lines)
        {
            // Example: {"A","B"} becomes "•  A\n•  B"; the trailing newline is trimmed.
            var b = new StringBuilder(); foreach (var l in lines) b.Append("•  ").Append(l).Append('\n');
            return b.ToString().TrimEnd('\n');
        }

        // Once per new version, after the tour is done, show what's in this version. Notes come from
        // the release feed; nothing is shown (and nothing is remembered) if the feed is unreachable.
        void ShowWhatsNewOnce(Updates.Info info)
        {
            // The flag is set before any registry work, so this runs at most once per session even
            // when it returns early below.
            if (_whatsNewChecked || info == null || !info.FeedOk) return;
            _whatsNewChecked = true;

            string last = null;
            try { using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RegKey)) if (k != null) last = k.GetValue("LastVersion") as string; } catch { }
            if (last == info.Current) return;                          // already seen on this version
            // The current version is stored before the checks below, so the notes for a version
            // appear at most once. A null version is stored as an empty string.
            try { using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RegKey)) if (k != null) k.SetValue("LastVersion", info.Current ?? ""); } catch { }

            // First ever launch is the welcome for a new user, not a what's-new headline.
            if (last == null && !TourDone()) return;
            // Nothing is shown when the feed has no notes for this version, though it is already
            // marked as seen.
            if (info.CurrentNotes == null || info.CurrentNotes.Length == 0) return;
            MessageBox.Show(this,
                "PacaScale has been updated to " + info.Current + ".\n\nWhat's new:\n" + Bullets(info.CurrentNotes),
                "What's new in PacaScale " + info.Current, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        void ShowUpdate(Updates.Info info)
        {
            // Kept for OfferUpdate, which works from this last result.
            _update = info;
            ShowWhatsNewOnce(info);

            string dismissed = null;
            try { using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RegKey)) if (k != null) dismissed = k.GetValue(UpdateDismissKey) as string; } catch { }
            // Only the exact dismissed version is hidden; any later version shows the button
            // again.
            bool show = info != null && info.Available && info.Version != dismissed;

            _btnUpdate.Visible = show;
            if (show)
            {
                string tip = info.Name + " " + info.Version + " is available (you have " + info.Current + "). Click to download.";
                _tip.SetToolTip(_btnUpdate, tip);
                _btnUpdate.AccessibleDescription = tip;
            }
            LayoutHeader();   // the title may need the room back
        }

        void OfferUpdate()
        {
            var info = _update;
            // Nothing happens when there is no stored result or no update available.
            if (info == null || !info.Available) return;
            string msg = info.Suite
                ? "Brivavio Suite " + info.Version + " is available. It includes the latest PacaScale."
                : "PacaScale " + info.Version + " is available. You have " + info.Current + ".";
            if (info.Notes != null && info.Notes.Length > 0) msg += "\n\nWhat's new:\n" + Bullets(info.Notes);
            var r = MessageBox.Show(this, msg + "\n\nOpen the download page now?\n\nYes: open the download page.\nNo: remind me when the next version is out.",
                "Update available", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Information);
            // Yes opens the download page. Cancel, handled by neither branch, changes nothing and
            // leaves the button visible.
            if (r == DialogResult.Yes) { OpenUrl(info.Url); return; }
            if (r == DialogResult.No)
            {
                // Records this version as dismissed, so ShowUpdate keeps the button hidden until a
                // different version appears.
                try { using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RegKey)) if (k != null) k.SetValue(UpdateDismissKey, info.Version ?? ""); } catch { }
                _btnUpdate.Visible = false; LayoutHeader();   // give the title its room back
            }
        }

        // Only ever open genuine https:// links - never trust a string blindly with the shell.
        void OpenUrl(string url)
        {
            // The prefix check ignores case; anything else, including an empty string, is dropped
            // without a message.
            if (string.IsNullOrEmpty(url) || !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return;
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
        }

        void ShowAccount()
        {
            using (var f = new PForm {
                Text = "Brivavio account", FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent,
                MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false, BackColor = UI.Card, Font = UI.F(14) })
            {
                int cardW = S(460), gut = S(28);
                f.ClientSize = new Size(cardW, S(372));
                try { f.Icon = Icon; } catch { }

                AboutLine(f, "Brivavio account", 20f, true, UI.Ink, 24, 30);
                AboutLine(f, "One account and one subscription for PacaScale, Chromawood and Clearwood AI.", 12.5f, false, UI.Ink2, 58, 20);

                // The dialog has two layouts: key entry when no key is stored, account details
                // otherwise.
                bool has = !string.IsNullOrEmpty(BrivavioAccount.LicenseKey);
                if (!has)
                {
                    AboutLine(f, "Enter the licence key from your Brivavio account page.", 13f, false, UI.Ink2, 100, 20);
                    // Input is forced to upper case and limited to 32 characters.
                    var box = new TextBox { Font = new Font("Consolas", 12f), CharacterCasing = CharacterCasing.Upper, TabIndex = 0, MaxLength = 32 };
                    box.SetBounds(gut, S(134), cardW - 2 * gut, S(30));
                    f.Controls.Add(box);
                    var err = new PLabel { Text = "", FontPx = 12.5f, ForeColor = UI.Err, Centered = true, Surface = SurfCard };
                    err.SetBounds(gut, S(172), cardW - 2 * gut, S(36)); f.Controls.Add(err);
                    var btnGo = new PButton { Text = "Sign in", Kind = BtnKind.Primary, Radius = 12, Surface = SurfCard, TabIndex = 1 };
                    btnGo.SetBounds(gut, S(214), cardW - 2 * gut, S(44));
                    btnGo.Click += delegate {
                        f.Cursor = Cursors.WaitCursor;
                        // Activate runs on the UI thread and blocks. The dialog closes only when
                        // the call succeeds and the body says valid; otherwise the message appears
                        // inline and the dialog stays open for another try.
                        var r = BrivavioAccount.Activate(box.Text, Environment.MachineName);
                        f.Cursor = Cursors.Default;
                        if (r.Ok && BrivavioAccount.Bool(r.Body, "valid")) { UpdateAccountButton(); f.Close(); }
                        else err.Text = r.Message ?? "Could not sign in.";
                    };
                    f.Controls.Add(btnGo); f.AcceptButton = btnGo;
                    var btnPlans = new PButton { Text = "See plans", Kind = BtnKind.Outline, Surface = SurfCard, TabIndex = 2 };
                    btnPlans.SetBounds(gut, S(268), cardW - 2 * gut, S(40));
                    btnPlans.Click += delegate { OpenUrl(BrivavioAccount.PricingUrl); };
                    f.Controls.Add(btnPlans);
                }
                else
                {
                    var st = BrivavioAccount.LastStatus;
                    // The account counts as paid only when tier is exactly "paid"; anything else
                    // is shown as Free.
                    bool paid = BrivavioAccount.Str(st, "tier") == "paid";
                    var usage = BrivavioAccount.Usage();
                    string plan = paid ? (BrivavioAccount.Str(st, "plan_name") ?? "Brivavio subscription") : "Free";
                    // A credits line appears only when usage has both limit and remaining;
                    // otherwise a generic line is used.
                    string uses = paid ? "Unlimited enhancements"
                        : (usage != null && BrivavioAccount.Int(usage, "limit") != null && BrivavioAccount.Int(usage, "remaining") != null
                            ? BrivavioAccount.CreditsLabel(BrivavioAccount.Int(usage, "remaining").Value, BrivavioAccount.Int(usage, "limit").Value, BrivavioAccount.Int(usage, "bonus") ?? 0)
                              + " (all apps) · resets " + BrivavioAccount.ResetLabel(BrivavioAccount.Str(usage, "resets_at"))
                            : "Free credits every day, shared by all Brivavio apps");
                    string key = BrivavioAccount.LicenseKey;
                    AboutLine(f, "Plan: " + plan, 15f, true, UI.Ink, 104, 24);
                    AboutLine(f, uses, 12.5f, false, UI.Ink2, 132, 20);
                    // Shows the first 8 and last 5 characters of the key, joined by an ellipsis.
                    AboutLine(f, "Licence " + key.Substring(0, 8) + "…" + key.Substring(key.Length - 5), 12.5f, false, UI.Ink3, 156, 20);
                    // The status message is shown in red only when the status exists and says the
                    // key is not valid.
                    if (st != null && !BrivavioAccount.Bool(st, "valid") && BrivavioAccount.Str(st, "message") != null)
                        AboutLine(f, BrivavioAccount.Str(st, "message"), 12.5f, false, UI.Err, 180, 20);

                    // Buttons stack from S(212). The upgrade button appears only on the free tier
                    // and the manage button only when an account URL is known, and each shifts the
                    // next one down.
                    int by = S(212);
                    if (!paid)
                    {
                        var btnUpgrade = new PButton { Text = "Upgrade - see plans", Kind = BtnKind.Primary, Radius = 12, Surface = SurfCard, TabIndex = 0 };
                        btnUpgrade.SetBounds(gut, by, cardW - 2 * gut, S(44)); by += S(52);
                        btnUpgrade.Click += delegate { OpenUrl(BrivavioAccount.PricingUrl); };
                        f.Controls.Add(btnUpgrade);
                    }
                    if (BrivavioAccount.AccountUrl != null)
                    {
                        var btnManage = new PButton { Text = "Manage account", Kind = BtnKind.Outline, Surface = SurfCard, TabIndex = 1 };
                        btnManage.SetBounds(gut, by, cardW - 2 * gut, S(40)); by += S(48);
                        btnManage.Click += delegate { OpenUrl(BrivavioAccount.AccountUrl); };
                        f.Controls.Add(btnManage);
                    }
                    var btnSignOut = new PButton { Text = "Sign out on this computer", Kind = BtnKind.Plain, FontPx = 13f, Surface = SurfCard, TabIndex = 2 };
                    btnSignOut.SetBounds(gut, by, cardW - 2 * gut, S(34));
                    // Signs out, redraws the header button, then closes; the refresh after the
                    // dialog also runs.
                    btnSignOut.Click += delegate { BrivavioAccount.SignOut(); UpdateAccountButton(); f.Close(); };
                    f.Controls.Add(btnSignOut);
                }

                AddBiscuit(f, Mood.Wave);
                FitToScreen(f);
                f.ShowDialog(this);
            }
            // Runs however the dialog closed and fetches fresh account state in the background.
            RefreshAccount();
        }
    }
}
