using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PacaScale
{
    /// <summary>
    /// The input card. Empty, it shows the three media icons, a prompt and the Browse button it
    /// hosts; loaded, a type chip, the file name, its folder and the resolution hint sit left of
    /// that button. A click on the empty card asks for Browse, and a drag over it tints it.
    /// </summary>
    internal class DropZone : Card
    {
        public event EventHandler BrowseRequested;
        public PButton Browse;
        public bool WantImage;
        public ChipKind Kind;
        /// <summary>Height of the file header when the queue list shows under it; 0 for the whole card.</summary>
        public int HeaderH;
        private bool _drag, _has;
        private string _name = "", _dir = "", _hint = "";
        private Color _hintColor;
        private readonly Spring _dragA = new Spring(0.22);
        private readonly Spring _pulse = new Spring(0.5);

        public DropZone()
        {
            _dragA.Changed = Repaint;
            _pulse.Changed = Repaint;
            AccessibleRole = AccessibleRole.Grouping;
            AccessibleName = "Input";
            Cursor = Cursors.Hand;
        }

        public bool Loaded { get { return _has; } }

        public bool DragActive
        {
            get { return _drag; }
            set { if (_drag == value) return; _drag = value; _dragA.Set(value ? 1 : 0); Repaint(); }
        }

        /// <summary>The card's current fill, which the hosted Browse button paints over.</summary>
        public Color FillNow
        {
            get
            {
                if (UI.HighContrast) return UI.Card;
                return UI.Over(UI.Card, UI.A(UI.Tint, Math.Min(1, _dragA.Value + 0.6 * _pulse.Value)));
            }
        }

        public void SetState(bool has, string name, string dir, string hint, Color hintColour)
        {
            _has = has; _name = name ?? ""; _dir = dir ?? ""; _hint = hint ?? ""; _hintColor = hintColour;
            Cursor = has ? Cursors.Default : Cursors.Hand;
            AccessibleDescription = has ? _name + ". " + _hint : (WantImage ? "No image chosen" : "No video chosen");
            Repaint();
        }

        /// <summary>A brief accent wash that points at the card.</summary>
        public void Pulse()
        {
            if (!Anim.Enabled) return;
            _pulse.Snap(1);
            _pulse.Set(0);
        }

        private void Repaint()
        {
            if (IsDisposed) return;
            Invalidate();
            if (Browse != null) Browse.Invalidate();
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            if (!_has && e.Button == MouseButtons.Left && BrowseRequested != null) BrowseRequested(this, EventArgs.Empty);
        }

        protected override Color Fill { get { return FillNow; } }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            RectangleF r = new RectangleF(0.5F, 0.5F, Width - 1F, Height - 1F - ShadowRoom);
            float rr = UI.Sf(Radius);
            Color edge = UI.Mix(UI.Hairline, UI.A(Color.FromArgb(255, UI.Accent), 0.8), Math.Max(_dragA.Value, _pulse.Value));
            if (_has) UI.StrokeRound(g, edge, r, rr, 1F);
            else
                using (GraphicsPath p = UI.Round(RectangleF.Inflate(r, -UI.Sf(6), -UI.Sf(6)), rr - UI.Sf(4)))
                using (Pen pen = new Pen(UI.Mix(UI.Over(UI.Card, UI.A(UI.Hairline, 2.5)), edge, _dragA.Value), Math.Max(1F, UI.Sf(1.5F))) { DashPattern = new float[] { 4, 3 } })
                    g.DrawPath(pen, p);

            int head = HeaderH > 0 ? HeaderH : Height - ShadowRoom;
            if (!_has)
            {
                // The same 132 px gallery LayoutBody centres the Browse button in.
                int top = (head - UI.S(132)) / 2, isz = UI.S(30), gap = UI.S(18);
                Ico[] icons = { Ico.Video, Ico.Image, Ico.Files };
                int x = (Width - (3 * isz + 2 * gap)) / 2;
                for (int i = 0; i < icons.Length; i++)
                {
                    bool main = (i == 0 && !WantImage) || (i == 1 && WantImage);
                    Icons.Draw(g, icons[i], new RectangleF(x + i * (isz + gap), top + UI.S(8), isz, isz), main ? UI.AccentInk : UI.Ink3);
                }
                UI.Text(g, WantImage ? "Drop an image here, or select Browse…" : "Drop a video here, or select Browse…", UI.F(14, true),
                    new Rectangle(UI.S(12), top + UI.S(52), Width - UI.S(24), UI.S(22)), UI.Ink,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
                UI.Text(g, "Videos and images · several files make a queue", UI.F(12.5F),
                    new Rectangle(UI.S(12), top + UI.S(74), Width - UI.S(24), UI.S(18)), UI.Ink3,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
                return;
            }

            // Loaded: chip, then name / folder / hint in three lines, clipped before the button.
            int chip = UI.S(44), cx = UI.S(18), cy = (head - chip) / 2;
            RectangleF well = new RectangleF(cx, cy, chip, chip);
            if (UI.HighContrast) UI.StrokeRound(g, UI.Ink, well, UI.Sf(10), 1F);
            else using (GraphicsPath p = UI.Round(well, UI.Sf(10))) using (Brush b = UI.AccentGradient(well, 1)) g.FillPath(b, p);
            Ico ico = Kind == ChipKind.Files ? Ico.Files : (Kind == ChipKind.Image ? Ico.Image : Ico.Video);
            Icons.Draw(g, ico, RectangleF.Inflate(well, -UI.Sf(11), -UI.Sf(11)), UI.HighContrast ? UI.Ink : Color.White);
            int tx = cx + chip + UI.S(14);
            int right = Browse != null && Browse.Visible ? Browse.Left - UI.S(12) : Width - UI.S(18);
            int tw = Math.Max(0, right - tx), mid = head / 2;
            TextFormatFlags one = TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis;
            UI.Text(g, _name, UI.F(14.5F, true), new Rectangle(tx, mid - UI.S(29), tw, UI.S(20)), UI.Ink, one);
            UI.Text(g, _dir, UI.F(12F), new Rectangle(tx, mid - UI.S(9), tw, UI.S(17)), UI.Ink3, one | TextFormatFlags.PathEllipsis);
            UI.Text(g, _hint, UI.F(12.5F), new Rectangle(tx, mid + UI.S(9), tw, UI.S(18)), _hintColor, one);
        }
    }

    /// <summary>The line icons, drawn from a 16-unit design grid scaled into the given box.</summary>
    internal static class Icons
    {
        /// <summary>
        /// Sets up a round-capped pen and a brush in colour c, and grid-to-box mappers for points
        /// (P) and rectangles (R), with antialiasing on only for the drawing itself.
        /// </summary>
        private static void Grid(Graphics g, RectangleF r, Color c,
            Action<Pen, SolidBrush, Func<float, float, PointF>, Func<float, float, float, float, RectangleF>> draw)
        {
            if (r.Width <= 0) return;
            float k = r.Width / 16F;
            SmoothingMode sm = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (Pen p = new Pen(c, Math.Max(1.2F, 1.6F * k)) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
            using (SolidBrush b = new SolidBrush(c))
                draw(p, b, (x, y) => new PointF(r.X + x * k, r.Y + y * k), (x, y, w, h) => new RectangleF(r.X + x * k, r.Y + y * k, w * k, h * k));
            g.SmoothingMode = sm;
        }

        public static void Draw(Graphics g, Ico ico, RectangleF r, Color c)
        {
            if (ico == Ico.None) return;
            float k = r.Width / 16F;
            Grid(g, r, c, (p, b, P, R) =>
            {
                switch (ico)
                {
                    case Ico.ChevDown: g.DrawLines(p, new[] { P(4, 6), P(8, 10), P(12, 6) }); break;
                    case Ico.ChevRight: g.DrawLines(p, new[] { P(6, 4), P(10, 8), P(6, 12) }); break;
                    case Ico.UpDown:
                        g.DrawLines(p, new[] { P(5, 6.5F), P(8, 3.5F), P(11, 6.5F) });
                        g.DrawLines(p, new[] { P(5, 9.5F), P(8, 12.5F), P(11, 9.5F) });
                        break;
                    case Ico.Up: g.DrawLine(p, P(8, 13), P(8, 3)); g.DrawLines(p, new[] { P(4, 7), P(8, 3), P(12, 7) }); break;
                    case Ico.Down: g.DrawLine(p, P(8, 3), P(8, 13)); g.DrawLines(p, new[] { P(4, 9), P(8, 13), P(12, 9) }); break;
                    case Ico.Close: g.DrawLine(p, P(4, 4), P(12, 12)); g.DrawLine(p, P(12, 4), P(4, 12)); break;
                    case Ico.Check: g.DrawLines(p, new[] { P(3, 8.5F), P(6.5F, 12), P(13, 4.5F) }); break;
                    case Ico.Info:
                        g.DrawEllipse(p, R(1.5F, 1.5F, 13, 13));
                        g.DrawLine(p, P(8, 7.5F), P(8, 11.5F));
                        g.FillEllipse(b, R(7.1F, 3.8F, 1.8F, 1.8F));
                        break;
                    case Ico.Sun:
                        g.DrawEllipse(p, R(5, 5, 6, 6));
                        for (int i = 0; i < 8; i++)
                        {
                            double a = i * Math.PI / 4;
                            g.DrawLine(p, P(8 + 5 * (float)Math.Cos(a), 8 + 5 * (float)Math.Sin(a)), P(8 + 6.8F * (float)Math.Cos(a), 8 + 6.8F * (float)Math.Sin(a)));
                        }
                        break;
                    case Ico.Moon:
                        using (GraphicsPath outer = new GraphicsPath())
                        using (GraphicsPath inner = new GraphicsPath())
                        {
                            outer.AddEllipse(R(2, 2, 12, 12));
                            inner.AddEllipse(R(6, -0.5F, 10.5F, 10.5F));
                            using (Region rg = new Region(outer)) { rg.Exclude(inner); g.FillRegion(b, rg); }
                        }
                        break;
                    case Ico.Tray:
                        g.DrawLines(p, new[] { P(2, 9), P(5, 9), P(6, 11), P(10, 11), P(11, 9), P(14, 9) });
                        g.DrawLines(p, new[] { P(2, 9), P(3.5F, 3.5F), P(12.5F, 3.5F), P(14, 9), P(14, 13), P(2, 13), P(2, 9) });
                        break;
                    case Ico.Video:
                        using (GraphicsPath rp = UI.Round(R(1, 4, 10, 8), 2 * k)) g.DrawPath(p, rp);
                        g.DrawPolygon(p, new[] { P(11, 7.5F), P(15, 5), P(15, 11), P(11, 8.5F) });
                        break;
                    case Ico.Image:
                        using (GraphicsPath rp = UI.Round(R(1.5F, 2.5F, 13, 11), 2 * k)) g.DrawPath(p, rp);
                        g.DrawLines(p, new[] { P(2, 12), P(6, 8), P(9, 11), P(11, 9), P(14, 12) });
                        g.FillEllipse(b, R(9.5F, 4.5F, 2.5F, 2.5F));
                        break;
                    case Ico.Files:
                        using (GraphicsPath rp = UI.Round(R(4.5F, 1.5F, 10, 11), 1.5F * k)) g.DrawPath(p, rp);
                        g.DrawLines(p, new[] { P(2, 4.5F), P(2, 14.5F), P(11, 14.5F) });
                        break;
                    case Ico.Lock:
                        g.DrawArc(p, R(5, 2, 6, 8), 180, 180);
                        g.DrawLine(p, P(5, 6), P(5, 7.5F));
                        g.DrawLine(p, P(11, 6), P(11, 7.5F));
                        using (GraphicsPath rp = UI.Round(R(3.5F, 7.5F, 9, 7), 1.5F * k)) g.FillPath(b, rp);
                        break;
                }
            });
        }

        /// <summary>The mode glyphs: outward corners for Upscale, a sparkle for Anime, motion lines for Smooth.</summary>
        public static void DrawMode(Graphics g, Mode mode, RectangleF r, Color c)
        {
            Grid(g, r, c, (p, b, P, R) =>
            {
                if (mode == Mode.Upscale)
                {
                    g.DrawLines(p, new[] { P(9.5F, 1.5F), P(14.5F, 1.5F), P(14.5F, 6.5F) });
                    g.DrawLine(p, P(14.5F, 1.5F), P(9, 7));
                    g.DrawLines(p, new[] { P(1.5F, 9.5F), P(1.5F, 14.5F), P(6.5F, 14.5F) });
                    g.DrawLine(p, P(1.5F, 14.5F), P(7, 9));
                }
                else if (mode == Mode.Anime)
                {
                    g.FillPolygon(b, new[] { P(8, 0.5F), P(9.8F, 6.2F), P(15.5F, 8), P(9.8F, 9.8F), P(8, 15.5F), P(6.2F, 9.8F), P(0.5F, 8), P(6.2F, 6.2F) });
                }
                else
                {
                    g.DrawEllipse(p, R(8, 4.5F, 7, 7));
                    g.DrawLine(p, P(1, 5), P(6, 5));
                    g.DrawLine(p, P(0.5F, 8), P(6, 8));
                    g.DrawLine(p, P(1, 11), P(6, 11));
                }
            });
        }
    }

    /// <summary>The app mark: icon.png beside the app when there is one, else a drawn accent tile.</summary>
    internal static class Brand
    {
        public static void DrawLogo(Graphics g, RectangleF r, Image logo)
        {
            SmoothingMode sm = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            if (logo != null)
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(logo, r);
            }
            else
            {
                using (GraphicsPath p = UI.Round(r, r.Width * 0.28F))
                using (Brush b = UI.AccentGradient(r, 1)) g.FillPath(b, p);
                Icons.DrawMode(g, Mode.Upscale, RectangleF.Inflate(r, -r.Width * 0.27F, -r.Height * 0.27F), UI.HighContrast ? UI.OnTint : Color.White);
            }
            g.SmoothingMode = sm;
        }
    }

    /// <summary>The logo on its own, for the About dialog.</summary>
    internal class LogoView : Control
    {
        public Image Logo;

        public LogoView()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            AccessibleRole = AccessibleRole.Graphic;
            AccessibleName = "PacaScale";
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            using (SolidBrush b = new SolidBrush(Parent != null ? Parent.BackColor : UI.Card)) e.Graphics.FillRectangle(b, ClientRectangle);
            Brand.DrawLogo(e.Graphics, new RectangleF(0, 0, Width, Height), Logo);
        }
    }
}
