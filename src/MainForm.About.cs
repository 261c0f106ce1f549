/*
 * Builds the modal settings-and-about dialog and wires the main form's drag, resize, close and
 * first-show handlers. ShowAbout lays out a throwaway PForm using AboutLine, DocBtn and
 * FitToScreen, and AddBiscuit can insert a mascot above any form's existing content. All pixel
 * values go through S so the layout scales with display density. The main form's single tooltip,
 * _tip, is shared with these dialogs, so each dialog clears its entries when it closes. The static
 * tables and patterns hold fixed data for the rest of the class.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace PacaScale
{
    internal partial class MainForm : PForm
    {
        static readonly string[] Cheers = { "Roar! Spike-sized!", "Small in. Spike-sized out.", "Look how big it got!", "Sharp as a dino tooth!" };
        static readonly Random CheerRng = new Random();
        static readonly string[] ImageExts = { ".png", ".jpg", ".jpeg", ".webp", ".bmp", ".tif", ".tiff" };
        /// <summary>
        /// Matches a progress line such as "frame=12/240 (5.0%); fps=3.1; elapsed=00:00:04;
        /// remaining=00:01:13", capturing frames done (pf), total frames (tf), percent, fps,
        /// elapsed and remaining as named groups; the times accept only digits and colons.
        /// </summary>
        static readonly Regex RxProgress = new Regex(@"frame=(?<pf>\d+)/(?<tf>\d+)\s*\((?<pct>[\d.]+)%\);\s*fps=(?<fps>[\d.]+);\s*elapsed=(?<el>[\d:]+);\s*remaining=(?<rem>[\d:]+)", RegexOptions.Compiled);
        /// <summary>
        /// Matches ANSI terminal escape sequences: ESC, '[', optional digits and semicolons, then
        /// one letter, such as a color code.
        /// </summary>
        static readonly Regex RxAnsi = new Regex(@"\x1B\[[0-9;]*[A-Za-z]", RegexOptions.Compiled);
        static readonly int[] ResTargets = { 720, 1080, 1440, 2160 };
        static readonly string[] Mp4AudioOk = { "aac", "mp3", "ac3", "eac3", "alac", "opus", "mp2" };

        /// <summary>
        /// Field order follows the Win32 FLASHWINFO structure, which relies on the default
        /// sequential layout of C# structs; cbSize must hold the structure's byte size.
        /// </summary>
        struct FLASHWINFO
        {
            public uint cbSize;
            public IntPtr hwnd;
            public uint dwFlags;
            public uint uCount;
            public uint dwTimeout;
        }

        void ShowAbout()
        {
            // The dialog is disposed when this block ends, so anything started after it closes
            // must not touch its controls.
            using (var f = new PForm())
            {
                f.Text = "PacaScale settings and about";
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.StartPosition = FormStartPosition.CenterParent;
                f.MaximizeBox = false;
                f.MinimizeBox = false;
                f.ShowInTaskbar = false;
                f.BackColor = UI.Card;
                f.Font = UI.F(14f);
                // W, pad and gap are scaled once here; the positions below are built from them.
                // Unscaled, the client area is 460 wide.
                int W = S(460), pad = S(28), gap = S(10);
                f.ClientSize = new Size(W, S(744));
                try { f.Icon = Icon; } catch { }

                var logo = new LogoView { Logo = _logo };
                logo.SetBounds((W - S(72)) / 2, S(28), S(72), S(72));
                f.Controls.Add(logo);

                // The top and height arguments are unscaled design units; AboutLine scales them.
                AboutLine(f, "PacaScale", 22f, true, UI.Ink, 110, 32);
                AboutLine(f, "Version 1.1.1", 13f, false, UI.Ink2, 146, 20);
                AboutLine(f, "AI video & image upscaling", 13f, false, UI.Ink2, 167, 20);
                AboutLine(f, "A product of Brivavio Private Limited", 13f, false, UI.Ink2, 188, 20);
                AboutLine(f, "© 2026 Brivavio Private Limited. Licensed under GNU AGPL v3.", 12f, false, UI.Ink3, 214, 20);

                AboutLine(f, "MEET THE CREW  ·  FIVE AI MINDS. THREE APPS. ZERO BUSYWORK.", 11f, true, UI.Ink3, 244, 18);
                var keys = new[] { "spike", "pip", "saffy", "biscuit", "mox" };
                // Integer division splits the padded width into five equal columns: unscaled, (460
                // - 56) / 5 = 80, so each 56-pixel mascot sits 12 pixels inside its column.
                int cw = (W - 2 * pad) / keys.Length;
                for (int ci = 0; ci < keys.Length; ci++)
                {
                    string key = keys[ci];
                    var mascot = new MascotView { Surface = SurfCard, Tip = _tip };
                    mascot.SetBounds(pad + ci * cw + (cw - S(56)) / 2, S(266), S(56), S(56));
                    f.Controls.Add(mascot);
                    // Only the first mascot is set to the happy mood; the other four are idle.
                    mascot.SetMood(key, key == "spike" ? Mood.Happy : Mood.Idle);
                    var nm = new PLabel { Text = MascotView.Label(key), FontPx = 13f, Semibold = true, ForeColor = UI.Ink, Centered = true, Surface = SurfCard };
                    nm.SetBounds(pad + ci * cw, S(324), cw, S(18));
                    f.Controls.Add(nm);
                    var ty = new PLabel { Text = MascotView.Title(key), FontPx = 11f, ForeColor = UI.Ink3, Centered = true, Surface = SurfCard };
                    ty.SetBounds(pad + ci * cw, S(342), cw, S(16));
                    f.Controls.Add(ty);
                    _tip.SetToolTip(nm, MascotView.Motto(key));
                    _tip.SetToolTip(ty, MascotView.Motto(key));
                    // The main form's tooltip outlives the dialog, so its entries for these
                    // controls are removed when the dialog closes.
                    f.FormClosed += (s, e) => { _tip.SetToolTip(mascot, null); _tip.SetToolTip(nm, null); _tip.SetToolTip(ty, null); };
                }

                // Two document buttons per row: unscaled bw = (460 - 56 - 10) / 2 = 197, and the
                // second row sits th + gap lower.
                int bw = (W - 2 * pad - gap) / 2, th = S(38), by = S(374);
                f.Controls.Add(DocBtn("License (AGPL-3.0)", pad, by, bw, th, "LICENSE", 0));
                f.Controls.Add(DocBtn("Privacy Policy", pad + bw + gap, by, bw, th, "PRIVACY.txt", 1));
                f.Controls.Add(DocBtn("Terms of Use", pad, by + th + gap, bw, th, "TERMS.txt", 2));
                f.Controls.Add(DocBtn("Third-Party Notices", pad + bw + gap, by + th + gap, bw, th, "THIRD-PARTY-NOTICES.txt", 3));

                var web = new PButton { Text = "Visit upscaler-home.example", Kind = BtnKind.Tinted, Surface = SurfCard, TabIndex = 4 };
                web.SetBounds(pad, by + 2 * (th + gap), W - 2 * pad, th);
                // The default shell handler opens the link; any failure is ignored so the dialog
                // stays open.
                web.Click += (s, e) => { try { Process.Start(new ProcessStartInfo("https://upscaler-home.example") { UseShellExecute = true }); } catch { } };
                f.Controls.Add(web);

                // Quiet support line (not a color fight)
                var mail = new PButton { Text = "Support  ·  help@upscaler-support.example", Kind = BtnKind.Plain, FontPx = 13f, Surface = SurfCard, TabIndex = 5,
                                         AccessibleName = "Email support at help@upscaler-support.example" };
                mail.SetBounds(pad, by + 3 * (th + gap) - S(2), W - 2 * pad, S(32));
                mail.Click += (s, e) => { try { Process.Start(new ProcessStartInfo("mailto:help@upscaler-support.example") { UseShellExecute = true }); } catch { } };
                f.Controls.Add(mail);

                var intro = new PButton
                {
                    Text = "Launch intro: " + (IntroOn() ? "On" : "Off"),
                    Kind = BtnKind.Plain, FontPx = 13f, Surface = SurfCard, TabIndex = 6,
                    AccessibleDescription = "Plays the Brivavio crew intro when PacaScale starts"
                };
                // This button and the ones below are laid out on rows offset from the
                // document-button grid by 3 * (th + gap) plus a fixed amount, each row half the
                // content width.
                intro.SetBounds(pad, by + 3 * (th + gap) + S(32), (W - 2 * pad - gap) / 2, S(32));

                var tour = new PButton { Text = "Take the mascot tour", Kind = BtnKind.Plain, FontPx = 13f, Surface = SurfCard, TabIndex = 7 };
                tour.SetBounds(pad + (W - 2 * pad + gap) / 2, by + 3 * (th + gap) + S(32), (W - 2 * pad - gap) / 2, S(32));
                // The dialog closes first and StartTour is posted to the main form's message
                // queue, so the tour runs after ShowDialog returns instead of inside the modal
                // loop.
                tour.Click += (s, e) => { f.Close(); BeginInvoke(new Action(StartTour)); };
                f.Controls.Add(tour);

                // The setting is flipped from its stored value rather than from the label, and
                // Invalidate requests a repaint with the new text.
                intro.Click += (s, e) => { bool on = !IntroOn(); SetIntroOn(on); intro.Text = "Launch intro: " + (on ? "On" : "Off"); intro.Invalidate(); };
                f.Controls.Add(intro);

                var snd = new PButton { Text = "Interface sounds: " + (Sounds.On ? "On" : "Off"), Kind = BtnKind.Plain, FontPx = 13f, Surface = SurfCard, TabIndex = 8 };
                snd.SetBounds(pad, by + 3 * (th + gap) + S(68), (W - 2 * pad - gap) / 2, S(32));

                var cine = new PButton { Text = "Cinematic moments: " + (FinaleForm.On ? "On" : "Off"), Kind = BtnKind.Plain, FontPx = 13f, Surface = SurfCard, TabIndex = 8 };
                cine.SetBounds(pad + (W - 2 * pad + gap) / 2, by + 3 * (th + gap) + S(68), (W - 2 * pad - gap) / 2, S(32));
                // FinaleForm.On is read again after the toggle, so the label shows the state that
                // was actually stored.
                cine.Click += (s, e) => { FinaleForm.On = !FinaleForm.On; cine.Text = "Cinematic moments: " + (FinaleForm.On ? "On" : "Off"); cine.Invalidate(); };
                f.Controls.Add(cine);

                snd.Click += (s, e) => { Sounds.On = !Sounds.On; snd.Text = "Interface sounds: " + (Sounds.On ? "On" : "Off"); snd.Invalidate(); };
                f.Controls.Add(snd);

                var close = new PButton { Text = "Close", Kind = BtnKind.Primary, Radius = 12, Surface = SurfCard, TabIndex = 9 };
                close.SetBounds((W - S(136)) / 2, by + 3 * (th + gap) + S(118), S(136), S(42) + S(5));
                close.Click += (s, e) => f.Close();
                f.Controls.Add(close);

                // With both accept and cancel set to Close, pressing Enter or Escape closes the
                // dialog.
                f.AcceptButton = close;
                f.CancelButton = close;
                f.ActiveControl = close;
                // Runs after every control is placed, because it only changes the client size and
                // turns on scrolling.
                FitToScreen(f);
                f.ShowDialog(this);
            }
        }

        /// <summary>
        /// Shrinks a form taller than the screen's working area and makes it scroll. Say the work
        /// area is 700, the frame 39 and S(8) is 8: max is 653, so a 744-high client is cut to 653.
        /// Width grows by the scrollbar width so the bar does not cover content, and height never
        /// drops below S(320). Any exception leaves the form unchanged.
        /// </summary>
        void FitToScreen(Form f)
        {
            try
            {
                // The difference between outer and client height is the title bar and borders.
                int frame = f.Height - f.ClientSize.Height;
                int max = Screen.FromControl(this).WorkingArea.Height - frame - S(8);
                if (f.ClientSize.Height <= max) return;
                f.AutoScroll = true;
                f.ClientSize = new Size(f.ClientSize.Width + SystemInformation.VerticalScrollBarWidth, Math.Max(S(320), max));
            }
            catch { }
        }

        /// <summary>
        /// Makes room for a mascot at the top of a built form: the client area grows by S(76), then
        /// every existing control moves down by that amount.
        /// </summary>
        void AddBiscuit(Form f, Mood mood)
        {
            int iSize = S(84), grow = S(76);
            f.ClientSize = new Size(f.ClientSize.Width, f.ClientSize.Height + grow);
            // The shift runs before the mascot is added, so the mascot itself stays at S(12).
            foreach (Control cc in f.Controls) cc.Top += grow;
            var m = new MascotView { Surface = SurfCard, Tip = _tip };
            m.SetBounds((f.ClientSize.Width - iSize) / 2, S(12), iSize, iSize);
            f.Controls.Add(m);
            m.SetMood("biscuit", mood);
            f.FormClosed += (s, e) => _tip.SetToolTip(m, null);
        }

        /// <summary>
        /// Adds a centered label spanning the form's width minus S(16) on each side; it reads the
        /// current client width, so it must run after ClientSize is set.
        /// </summary>
        void AboutLine(Form f, string text, float px, bool semi, Color col, int top, int h)
        {
            var l = new PLabel { Text = text, FontPx = px, Semibold = semi, ForeColor = col, Centered = true, Surface = SurfCard };
            l.SetBounds(S(16), S(top), f.ClientSize.Width - S(32), S(h));
            f.Controls.Add(l);
        }

        PButton DocBtn(string text, int x, int y, int w, int h, string file, int tab)
        {
            var b = new PButton { Text = text, Kind = BtnKind.Outline, FontPx = 13.5f, Surface = SurfCard, TabIndex = tab };
            b.SetBounds(x, y, w, h);
            // The closure captures this button's file name, so each button opens its own document.
            b.Click += (s, e) => OpenDoc(file);
            return b;
        }

        /// <summary>
        /// Opens a document from the application directory in Notepad; the path is quoted so spaces
        /// survive. A missing file shows a message, and any other failure is ignored.
        /// </summary>
        void OpenDoc(string file)
        {
            try
            {
                string path = Path.Combine(_exeDir, file);
                if (File.Exists(path))
                    Process.Start("notepad.exe", "\"" + path + "\"");
                else
                    MessageBox.Show(this, "That document was not found next to the app:\n" + file, "PacaScale");
            }
            catch { }
        }

        private void OnFormDragEnter(object s, DragEventArgs e)
        {
            // The highlight follows whatever Effect the event carries when this handler runs; None
            // leaves it off.
            if (_drop != null) _drop.DragActive = e.Effect != DragDropEffects.None;
        }

        private void OnFormDragLeave(object sender, EventArgs e)
        {
            if (_drop != null) _drop.DragActive = false;
        }

        private void OnFormDragDrop(object sender, DragEventArgs e)
        {
            if (_drop != null) _drop.DragActive = false;
        }

        private void OnFormResize(object sender, EventArgs e)
        {
            // A resize the form did not start itself makes the new height the base. The base is
            // the height minus the log's current growth: Height 800, _logA.Value 0.5 and _logGrow
            // 200 give 700.
            if (!_selfSizing && _logGrow > 0)
                _logBaseH = Height - (int)Math.Round(_logA.Value * _logGrow);
            Relayout();
        }

        private void OnFormClosedUnhook(object sender, FormClosedEventArgs e)
        {
            // SystemEvents is static and keeps a reference to every subscriber, so the handler is
            // removed when the form closes.
            try { SystemEvents.UserPreferenceChanged -= OnSystemPrefs; } catch { }
        }

        private void OnFormShown(object sender, EventArgs e)
        {
            // Layout runs before the install check and the intro, so both see the final control
            // positions.
            Relayout();
            CheckInstall();
            // When the intro is on, StartTourOnce is the intro's completion callback; otherwise it
            // runs at once.
            if (IntroOn())
                IntroForm.Play(this, new Action(StartTourOnce));
            else
                StartTourOnce();
        }
    }
}
