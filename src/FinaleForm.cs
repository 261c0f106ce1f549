using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Collections.Generic;

namespace PacaScale {
    // One themed window floats over the host app (the host is NEVER modified): confetti
    // bursts, black bars rise, the cheer + Spike show, then everything fades. The key colour
    // gets punched out by TransparencyKey.
    internal class FinaleForm : Form {
        private const string RegKey = @"Software\Brivavio\PacaScale";
        private static readonly Color Key = Color.FromArgb(255, 0, 255);
        private const double Length = 2.3;
        /// <summary>
        /// Null until first read; caches the registry preference so later reads skip the registry.
        /// </summary>
        private static bool? _on;

        public static bool On {
            get {
                if (_on == null) {
                    try {
                        using (var k = Registry.CurrentUser.OpenSubKey(RegKey)) {
                            var v = k == null ? null : k.GetValue("Cinematic");
                            // A missing value or missing key means on; only a stored 0 turns the
                            // effect off.
                            _on = v == null || Convert.ToInt32(v) != 0;
                        }
                    } catch { _on = true; }
                }
                return _on.Value;
            }
            set {
                // The cache is updated even if the registry write fails, so the choice holds for
                // this session.
                _on = value;
                try {
                    using (var k = Registry.CurrentUser.CreateSubKey(RegKey))
                        if (k != null) k.SetValue("Cinematic", value ? 1 : 0);
                } catch { }
            }
        }

        private static int S(int v) { return UI.S(v); }

        public static void Play(Form host, string cheer) {
            // Also skipped when minimized, because the overlay copies the host's client bounds,
            // which a minimized window does not have.
            if (!On || !Anim.Enabled || host.WindowState == FormWindowState.Minimized) return;
            var f = new FinaleForm(host, cheer);
            f.Show(host);
        }

        private class Bit { public float X, Y, Vx, Vy, W, H, R, Vr; public Color C; }

        private readonly Form _host;
        private readonly string _cheer;
        private readonly List<Bit> _bits = new List<Bit>();
        private readonly Action<double> _tick;
        private bool _ticking;
        private double _t;

        private FinaleForm(Form host, string cheer) {
            _host = host;
            _cheer = cheer;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            BackColor = Key;
            TransparencyKey = Key;
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer, true);
            // Covers only the host's client area in screen coordinates and does not follow later
            // moves.
            Bounds = host.RectangleToScreen(host.ClientRectangle);
            var rnd = new Random();
            var colors = new[] { Color.FromArgb(15, 15, 15), Color.FromArgb(143, 98, 241),
                Color.FromArgb(43, 238, 25), Color.FromArgb(255, 200, 61), Color.FromArgb(252, 234, 219),
                Color.FromArgb(226, 237, 250), Color.FromArgb(236, 232, 251), Color.FromArgb(255, 111, 145) };
            var w = ClientSize.Width;
            var h = ClientSize.Height;
            for (var i = 0; i < 110; i++) {
                // Even bits launch from the left at 20% width and odd bits from the right at 80%,
                // each aimed toward the centre.
                var dir = i % 2 == 0 ? -1 : 1;
                // Launch angle from vertical is 0.12 to 0.62 rad.
                var r = 0.12 + rnd.NextDouble() * 0.5;
                var speed = (11 + rnd.NextDouble() * 9) * UI.Scale;
                _bits.Add(new Bit {
                    X = w / 2f + dir * w * 0.3f, Y = h * 0.95f,
                    Vx = (float)(-dir * Math.Sin(r) * speed),
                    Vy = (float)(-Math.Cos(r) * speed),
                    W = (float)(6 + rnd.NextDouble() * 6) * UI.Scale,
                    H = (float)(3 + rnd.NextDouble() * 4) * UI.Scale,
                    R = (float)(rnd.NextDouble() * 360),
                    Vr = (float)((rnd.NextDouble() - 0.5) * 20),
                    C = colors[i % colors.Length],
                });
            }
            _tick = dt => {
                _t += dt;
                // Steps are scaled to 60 fps frames, so dt = 1/30 s applies each velocity twice.
                var f = (float)(dt * 60);
                foreach (var b in _bits) {
                    b.Vy += 0.32f * UI.Scale * f;
                    b.X += b.Vx * f;
                    b.Y += b.Vy * f;
                    b.R += b.Vr * f;
                }
                // Done may dispose the form, so nothing after it may touch the form.
                if (_t >= Length) { Done(); return; }
                Invalidate();
            };
            _ticking = true;
            Anim.AddTicker(_tick);
        }

        protected override bool ShowWithoutActivation { get { return true; } }

        private void Done() {
            if (_ticking) { _ticking = false; Anim.RemoveTicker(_tick); }
            // Close then Dispose, because a form shown with an owner is not always disposed by
            // Close alone.
            if (!IsDisposed) { Close(); Dispose(); }
        }

        protected override void Dispose(bool disposing) {
            // Unhooks the ticker on any disposal path so the shared animator never calls into a
            // dead form.
            if (disposing && _ticking) { _ticking = false; Anim.RemoveTicker(_tick); }
            base.Dispose(disposing);
        }

        private static double EaseOut(double x) {
            x = Math.Max(0, Math.Min(1, x));
            return 1 - Math.Pow(1 - x, 3);
        }

        protected override void OnPaint(PaintEventArgs e) {
            var g = e.Graphics;
            g.Clear(Key);
            var w = ClientSize.Width;
            var h = ClientSize.Height;
            var reveal = EaseOut(_t / 0.5);
            // Bars open over 0 to 0.5 s and close over 1.9 to 2.3 s, matching Length.
            var fade = _t > 1.9 ? EaseOut((_t - 1.9) / 0.4) : 0;
            // Bars are 11% of the window height, never less than 64px.
            var barH = Math.Max(S(64), (int)(h * 0.11));
            var vis = (int)(barH * reveal * (1 - fade));
            using (var black = new SolidBrush(Color.FromArgb(15, 15, 15))) {
                g.FillRectangle(black, 0, 0, w, vis);
                g.FillRectangle(black, 0, h - vis, w, vis);
            }
            g.SmoothingMode = SmoothingMode.None;
            if (_t < Length - 0.35) {
                foreach (var b in _bits) {
                    // Confetti hidden behind a bar is skipped so it never draws over the black.
                    if (b.Y > h - vis || b.Y < vis) continue;
                    var st = g.Save();
                    g.TranslateTransform(b.X, b.Y);
                    g.RotateTransform(b.R);
                    using (var br = new SolidBrush(b.C))
                        g.FillRectangle(br, -b.W / 2, -b.H / 2, b.W,
                                        Math.Max(1f, b.H * (float)Math.Abs(Math.Cos(b.R * Math.PI / 90))));
                    g.Restore(st);
                }
            }

            // Below 20 px the bottom bar is too thin for the mascot and text.
            if (vis <= S(20)) return;
            var clip = g.Clip;
            // The mascot and text are clipped to the bottom bar so Spike appears to rise out of
            // it.
            g.SetClip(new Rectangle(0, h - vis, w, vis));
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            var img = MascotView.Load("spike");
            var size = barH - S(10);
            using (var font = Fonts.Make("Switzer", S(24), FontStyle.Regular))
            using (var sub = Fonts.Make("Switzer Medium", S(11), FontStyle.Regular)) {
                // Spike and the text group are centred together in the bottom bar; Spike
                // climbs up into place while the text slides in from the right.
                const string sub1 = "SPIKE  ·  THE GROWER";
                var tw = g.MeasureString(_cheer, font);
                var sw2 = g.MeasureString(sub1, sub);
                var gap = S(16);
                var totalW = size + gap + Math.Max(tw.Width, sw2.Width);
                var startX = (w - totalW) / 2f;
                var groupVC = h - vis + (barH - size) / 2f;

                // Spike starts at 0.25 s. The 1.4 factor finishes the climb at about 0.75 s, while
                // the hop arc runs until 0.95 s.
                var climb = (_t - 0.25) / 0.7;
                if (img != null && climb > 0) {
                    var hop = climb < 1 ? Math.Sin(Math.Min(1d, climb) * Math.PI) * S(10) : 0;
                    var dy = (float)((1d - EaseOut(climb * 1.4)) * size * 0.9 + 0) - (float)hop;
                    g.DrawImage(img, new RectangleF(startX, groupVC + dy, size, size));
                }
                var te = EaseOut((_t - 0.4) / 0.5);
                var a = (int)(255 * te);
                using (var tb = new SolidBrush(Color.FromArgb(a, 250, 250, 250)))
                using (var sb2 = new SolidBrush(Color.FromArgb((int)(a * 0.6), 250, 250, 250))) {
                    var tx = startX + size + gap + (float)((1 - te) * S(12));
                    var ty = h - vis + (barH - tw.Height - sw2.Height) / 2f;
                    g.DrawString(_cheer, font, tb, tx, ty);
                    g.DrawString(sub1, sub, sb2, tx + S(2), ty + tw.Height - S(2));
                }
            }
            g.Clip = clip;
        }
    }
}
