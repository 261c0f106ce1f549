/*
 * A WinForms control that paints one embedded PNG mascot, moved, rotated and scaled by a
 * time-driven pose, with an optional ring of sparkles. SetMood picks the image and mood, resets
 * the elapsed time and registers a tick callback with Anim; each tick advances _t and repaints,
 * and OnPaint asks Pose for lift, rotation, scale and sparkle from _mood and _t. Start and Stop
 * keep the callback registered only while Anim is enabled and the control is visible and not
 * disposed, and the Sad mood unregisters it once its slump is done. Images are loaded once per
 * name into a static cache shared by every instance.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace PacaScale
{
    /// <summary>A bundled mascot that lives in the studio: it floats at rest
    /// and performs a mood — wave on hover, a hurried bob while working, a hop
    /// on success, a slump on a miss. Drawn direct with eased motion.</summary>
    internal class MascotView : Control
    {
        /// <summary>
        /// Keyed by resource base name; a failed load is stored as null so it is not retried.
        /// </summary>
        static readonly Dictionary<string, Image> Cache = new Dictionary<string, Image>();
        /// <summary>
        /// When set, supplies the background colour on each paint; otherwise the parent's BackColor
        /// is used, or SystemColors.Control without a parent.
        /// </summary>
        public Func<Color> Surface;
        public ToolTip Tip;
        string _name = "spike";
        Mood _mood = Mood.Wave;
        /// <summary>
        /// Elapsed time of the current performance, summed from tick deltas and reset to 0 whenever
        /// a performance restarts.
        /// </summary>
        double _t;
        /// <summary>
        /// Mirrors whether _tick is registered with Anim, so Start and Stop never add or remove it
        /// twice.
        /// </summary>
        bool _ticking;
        /// <summary>
        /// Held once so RemoveTicker receives the same delegate instance that AddTicker got.
        /// </summary>
        readonly Action<double> _tick;

        /// <summary>
        /// Any name other than the four listed falls back to the Spike text, here and in Title and
        /// Motto.
        /// </summary>
        public static string Label(string n) { return n == "mox" ? "Mox" : n == "biscuit" ? "Biscuit" : n == "pip" ? "Pip" : n == "saffy" ? "Saffy" : "Spike"; }
        public static string Title(string n) { return n == "mox" ? "The Engine" : n == "biscuit" ? "The Keeper" : n == "pip" ? "The Detective" : n == "saffy" ? "The Colourist" : "The Grower"; }
        public static string Motto(string n) { return n == "mox" ? "Max effort. Mox effort." : n == "biscuit" ? "Biscuit fetches. You create." : n == "pip" ? "If it's hiding, Pip's finding." : n == "saffy" ? "Every shade, Saffy-made." : "Small in. Spike-sized out."; }

        public MascotView()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            TabStop = false;
            AccessibleRole = AccessibleRole.Graphic;
            _tick = delegate(double dt) { _t += dt; Invalidate(); };
        }

        /// <summary>A mascot image by name, cached.</summary>
        public static Image Load(string name)
        {
            Image img;
            if (Cache.TryGetValue(name, out img)) return img;
            try
            {
                // GDI+ reads the image from its stream for as long as the bitmap lives, so the
                // stream stays open with the cached image.
                Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name + ".png");
                // The resource name is the mascot name plus ".png"; a missing resource gives a
                // null stream and so a null image.
                img = s == null ? null : new Bitmap(s);
            }
            catch { img = null; }
            Cache[name] = img;
            return img;
        }

        /// <summary>Switch character and/or mood (restarts that mood's performance).</summary>
        public void SetMood(string name, Mood mood)
        {
            // Skips only when nothing changes and the animation is running; once stopped, as after
            // Sad, the same call restarts it.
            if (name == _name && mood == _mood && _ticking) return;
            _name = name; _mood = mood; _t = 0;
            AccessibleName = Label(name);
            AccessibleDescription = Title(name) + ": " + Motto(name);
            if (Tip != null) Tip.SetToolTip(this, Label(name) + ", " + Title(name) + ": " + Motto(name));
            Start();
            Invalidate();
        }

        void Start()
        {
            // Hidden, disposed or animation-off controls get their ticker removed instead of
            // added.
            if (!Anim.Enabled || !Visible || IsDisposed) { Stop(); return; }
            if (!_ticking) { _ticking = true; Anim.AddTicker(_tick); }
        }
        void Stop()
        {
            if (!_ticking) return;
            _ticking = false; Anim.RemoveTicker(_tick);
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);
            // Re-hovering restarts the wave only after the current one has settled into its float
            // (t past 1.3, the waggle ends at 1.2) or after the happy hop (past 1.0, the hop ends
            // at 0.9); Working and Sad are never interrupted.
            bool again = (_mood == Mood.Wave && _t > 1.3) || (_mood == Mood.Happy && _t > 1.0);
            if (_mood == Mood.Idle || again) { _mood = Mood.Wave; _t = 0; Start(); Invalidate(); }
        }
        protected override void OnVisibleChanged(EventArgs e) { base.OnVisibleChanged(e); if (Visible) Start(); else Stop(); }
        protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); Start(); }
        protected override void Dispose(bool disposing) { Stop(); base.Dispose(disposing); }

        // --- motion -----------------------------------------------------

        /// <summary>The performance for the current mood:
        /// dy = lift (x size), rot = deg, sx/sy scale, sparkle = burst 0..1.</summary>
        void Pose(out double dy, out double rot, out double sx, out double sy, out double sparkle)
        {
            double t = _t; dy = 0; rot = 0; sx = 1; sy = 1; sparkle = -1;
            // arrive with an overshoot pop
            double a = Math.Min(1, t / 0.35);
            // EaseOutBack(0) is 0, so ease starts at 0.6; at a = 0.7 it is about 1.03,
            // overshooting before settling at 1.0 from t = 0.35 onward.
            double ease = 0.6 + 0.4 * EaseOutBack(a);
            switch (_mood)
            {
                case Mood.Working:
                {   // little hurried lift — "doing the thing"
                    // Negative dy lifts upward; the abs-sine repeats every 0.55 and rises at most
                    // 0.035 of the drawn size.
                    dy = -0.035 * Math.Abs(Math.Sin(t * Math.PI / 0.55));
                    rot = 4.0 * Math.Sin(t * 2.0 * Math.PI / 1.1);
                    break;
                }
                case Mood.Happy:
                {   // hop, wag, little burst of pride
                    const double over = 0.9;
                    if (t < over)
                    {
                        double u = t / over;
                        // The clamp keeps only the positive half of the sine (u below 0.625),
                        // giving a single hop peaking near u = 0.31 at about 0.13 of the size.
                        dy = -0.16 * Math.Max(0, Math.Sin(u * Math.PI * 1.6)) * (1 - u * 0.6);
                        // The squash is one pulse between u = 0.45 and 0.7, peaking at u = 0.575
                        // with width 1.08 and height 0.90.
                        double squash = Math.Max(0, Math.Sin((u - 0.45) * Math.PI * 4.0)) * (u > 0.45 && u < 0.7 ? 1 : 0);
                        sx = 1 + 0.08 * squash; sy = 1 - 0.10 * squash;
                        rot = -6.0 * Math.Sin(u * Math.PI * 2.0) * (1 - u);
                        // Starts at t = 0.12 and reaches only about 0.92 by t = 0.9; after that
                        // sparkle stays -1 and the burst disappears.
                        sparkle = Math.Max(0, Math.Min(1, (t - 0.12) / (over - 0.05)));
                    }
                    else Float(t - over, out dy, out rot);
                    break;
                }
                case Mood.Sad:
                {   // droop with a fading wobble, then hold still
                    double u = Math.Min(1, t / 0.8);
                    // The wobble fades out by t = 0.8, leaving the mascot 0.02 of size lower and
                    // scaled to 0.97.
                    rot = 3.0 * Math.Sin(u * Math.PI * 3.0) * (1 - u);
                    dy = 0.02 * u; sx = sy = 1 - 0.03 * u;
                    break;
                }
                case Mood.Wave:
                {   // briefly waggle, then the quiet float
                    const double hold = 1.2;
                    if (t < hold)
                    {
                        double u = t / hold;
                        // Both terms reach 0 at u = 1, matching Float's start for a seamless
                        // hand-off.
                        rot = -10 * Math.Sin(u * Math.PI * 4.0) * (1 - u);
                        dy = -0.05 * Math.Abs(Math.Sin(u * Math.PI * 2.0)) * (1 - u);
                    }
                    else Float(t - hold, out dy, out rot);
                    break;
                }
                default:
                    Float(t, out dy, out rot);
                    break;
            }
            sx *= ease; sy *= ease;
            // Stopping halts _t, so later repaints keep showing this final slumped pose.
            if (_mood == Mood.Sad && t > 0.9) Stop();   // one-shot: stays slumped
        }

        // The resting life: a slow float with a gentle sway.
        static void Float(double t, out double dy, out double rot)
        {
            double bob = Math.Sin(t * 2.0 * Math.PI / 3.4);
            // Lift eases between 0 and 0.025 of size over a 3.4 period; sway peaks at 1.5 degrees.
            dy = -0.025 * (0.5 - 0.5 * Math.Cos(t * 2.0 * Math.PI / 3.4));
            rot = -1.5 * bob;
        }

        static double EaseOutBack(double x) { return 1 + 2.70158 * Math.Pow(x - 1, 3) + 1.70158 * Math.Pow(x - 1, 2); }

        // --- draw ---------------------------------------------------------

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            // The whole client area is filled before drawing, since the control paints its own
            // background.
            using (var sb = new SolidBrush(Surface != null ? Surface() : (Parent != null ? Parent.BackColor : SystemColors.Control)))
                g.FillRectangle(sb, ClientRectangle);

            var img = Load(_name);
            if (img == null) return;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;

            double dy, rot, sx, sy, sparkle;
            // With animation off the mascot is drawn in its neutral pose with no sparkle.
            if (Anim.Enabled) Pose(out dy, out rot, out sx, out sy, out sparkle);
            else { dy = rot = 0; sx = sy = 1; sparkle = -1; }

            // The mascot takes 78% of the smaller side, e.g. 78 pixels in a 100 by 120 control.
            float size = Math.Min(Width, Height) * 0.78f;
            float ax = Width / 2f, ay = Height - Height * 0.04f;   // feet sit just above the bottom edge

            var st = g.Save();
            // The origin sits at the feet, and the image rectangle spans from -size up to 0, so
            // rotation and scaling pivot about the feet; dy is a fraction of size.
            g.TranslateTransform(ax, (float)(ay + dy * size));
            g.RotateTransform((float)rot);
            g.ScaleTransform((float)sx, (float)sy);
            g.DrawImage(img, new RectangleF(-size / 2f, -size, size, size));
            g.Restore(st);

            // success: a single little burst of pride, then silence
            if (sparkle >= 0 && sparkle < 1)
            {
                Color[] cols = { Color.FromArgb(43, 238, 25), Color.FromArgb(30, 167, 255), Color.FromArgb(255, 200, 61), Color.FromArgb(255, 111, 145) };
                // Sparkles spread out with the square root of progress to 0.55 of size, shrinking
                // to half size while their alpha fades from 255 to 0.
                float rc = (float)(size * 0.55 * Math.Sqrt(sparkle));
                float sz = (float)(size * 0.08 * (1 - sparkle * 0.5));
                float cy = ay - size * 0.55f;
                // Eight dots 45 degrees apart, cycling through the four colours twice.
                for (int i = 0; i < 8; i++)
                {
                    double an = i * Math.PI / 4;
                    int a = (int)(255 * (1 - sparkle));
                    using (var sb = new SolidBrush(Color.FromArgb(a, cols[i % 4])))
                        g.FillEllipse(sb, (float)(ax + Math.Cos(an) * rc - sz / 2), (float)(cy + Math.Sin(an) * rc - sz / 2), sz, sz);
                }
            }
        }
    }
}
