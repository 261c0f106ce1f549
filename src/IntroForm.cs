/*
 * Plays a timed intro over the host window's client area. A ticker registered with Anim adds each
 * dt to _t, fires sounds as _t crosses set marks, and starts fading the form once the end draws
 * near. OnPaint draws the whole frame from _t alone: a blocky-to-crisp wordmark, a resolution
 * label, the mascot row, Spike's speech bubble and letterbox bars. Done unhooks the ticker and
 * host events, closes the form and posts the caller's callback to the host. Word and Blocky cache
 * their bitmaps, and Dispose frees them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Windows.Forms;

namespace PacaScale {
  /// <summary>
  /// A short animated intro played over the host window. The wordmark sharpens
  /// from blocky to crisp while a resolution ladder counts up beneath it, the
  /// mascots drop in, and the window then fades away to reveal the app.
  /// Any key or click cuts it short.
  /// </summary>
  internal class IntroForm : Form {

    /// <summary>
    /// Total run time in the same units as _t; the fade starts at Length - FadeOut, which is 2.98.
    /// </summary>
    private const double Length = 3.3;
    /// <summary>
    /// Seconds the fade from full opacity to zero takes, since each tick removes dt / FadeOut of
    /// opacity.
    /// </summary>
    private const double FadeOut = 0.32;

    /// <summary>
    /// Drawn left to right in this order; the third slot is sized and timed by its name, not by its
    /// index.
    /// </summary>
    private static readonly string[] Crew = new string[] { "pip", "saffy", "spike", "biscuit", "mox" };

    /// <summary>
    /// The window this overlay tracks and covers; its Move and Resize handlers are detached in
    /// Done.
    /// </summary>
    private readonly Form _host;
    private readonly Action<double> _tick;
    /// <summary>
    /// Elapsed intro time, built up only by the ticker; every painted value is derived from it.
    /// </summary>
    private double _t;
    /// <summary>
    /// _ticking lets both Done and Dispose remove the ticker without removing it twice.
    /// </summary>
    private bool _closing, _ticking;
    private Bitmap _word;
    /// <summary>
    /// Downscaled wordmark bitmaps, keyed by the divisor passed to Blocky.
    /// </summary>
    private readonly Dictionary<int, Bitmap> _blocky = new Dictionary<int, Bitmap>();

    /// <summary>
    /// Play the intro over the host window, calling <paramref name="after"/> once the
    /// host has been revealed (or immediately, when animation is disabled or the host is minimized).
    /// </summary>
    public static void Play(Form host, Action after = null) {
      // With animation disabled, or over a minimized host that has no area to cover, the callback
      // runs synchronously before Play returns, and no form is created.
      if (!Anim.Enabled || host.WindowState == FormWindowState.Minimized) { if (after != null) after(); return; }
      // Showing with the host as owner keeps the overlay above it.
      new IntroForm(host) { _after = after }.Show(host);
    }

    /// <summary>
    /// Taken and cleared in Done, so the callback is posted at most once.
    /// </summary>
    private Action _after;

    private IntroForm(Form host) {
      _host = host;
      FormBorderStyle = FormBorderStyle.None;
      ShowInTaskbar = false;
      StartPosition = FormStartPosition.Manual;
      BackColor = Color.FromArgb(250, 250, 250);
      // KeyPreview lets the form itself see every key, whichever control has focus.
      KeyPreview = true;
      Text = "PacaScale";
      AccessibleName = "PacaScale. Spike, The Grower: " + MascotView.Motto("spike");
      // The whole frame is repainted on every tick, so double buffering is on.
      SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
      // Sizes the overlay before it is shown; the handlers below keep it aligned afterwards.
      Follow();
      _host.Move += OnHostMoved;
      _host.Resize += OnHostMoved;
      MouseDown += (s, e) => Finish();
      // Skipping only starts the fade, so the reveal still eases out from the current opacity.
      KeyDown += (s, e) => { e.Handled = true; Finish(); };
      _tick = dt => {
        double prev = _t;
        _t += dt;
        // The checks test a crossing, not equality, so each sound plays once even if a large dt
        // jumps past the mark.
        if (prev < 0.15 && _t >= 0.15) Sounds.Play("whoosh");
        if (prev < 1.35 && _t >= 1.35) Sounds.Play("intro");
        if (!_closing && _t >= Length - FadeOut) _closing = true;
        if (_closing) {
          // With opacity 1 and dt 0.016 the fade loses 0.05 per tick, so it takes about 20 ticks.
          double o = Math.Max(0, Opacity - dt / FadeOut);
          Opacity = o;
          if (o <= 0.01) { Done(); return; }
        }
        Invalidate();
      };
      _ticking = true;
      Anim.AddTicker(_tick);
    }

    private void OnHostMoved(object s, EventArgs e) { Follow(); }

    private void Follow() {
      if (_host.IsDisposed) return;
      // A minimized host has nothing to cover, so the intro ends at once.
      if (_host.WindowState == FormWindowState.Minimized) { Done(); return; }
      // Covers only the host's client area, converted to screen coordinates.
      Bounds = _host.RectangleToScreen(_host.ClientRectangle);
    }

    private void Finish() { _closing = true; }

    private void Done() {
      // The _ticking guard makes this step safe to repeat, since Dispose runs the same removal.
      if (_ticking) { _ticking = false; Anim.RemoveTicker(_tick); }
      _host.Move -= OnHostMoved;
      _host.Resize -= OnHostMoved;
      if (!IsDisposed) { Close(); Dispose(); }
      // Hands focus back to the host after the overlay closes; a failure here is ignored.
      try { _host.Activate(); } catch { }
      var after = _after; _after = null;
      // BeginInvoke queues the callback on the host's message loop, so it runs after the current
      // tick and the disposal have finished.
      if (after != null) { try { _host.BeginInvoke(after); } catch { } }
    }

    protected override void Dispose(bool disposing) {
      if (disposing) {
        if (_ticking) { _ticking = false; Anim.RemoveTicker(_tick); }
        if (_word != null) _word.Dispose();
        // Only these cached bitmaps are freed here; mascot images come from MascotView.Load.
        foreach (var b in _blocky.Values) b.Dispose();
        _blocky.Clear();
      }
      base.Dispose(disposing);
    }

    // ---------------------------------------------------------------- timing

    static float S(float v) { return v * UI.Scale; }
    static double Clamp01(double x) { return x < 0 ? 0 : (x > 1 ? 1 : x); }
    /// <summary>
    /// Cubic ease-out, for example x = 0.5 gives 1 - 0.125 = 0.875.
    /// </summary>
    static double EaseOut(double x) { x = Clamp01(x); return 1 - Math.Pow(1 - x, 3); }
    /// <summary>
    /// Back ease-out: it starts at 0, goes past 1 mid-way and settles at 1, which gives the landing
    /// bounce.
    /// </summary>
    static double EaseOutBack(double x) {
      x = Clamp01(x);
      const double c = 1.70158;
      return 1 + (c + 1) * Math.Pow(x - 1, 3) + c * Math.Pow(x - 1, 2);
    }

    /// <summary>
    /// Builds the wordmark once and returns the same bitmap afterwards; the TextRenderer
    /// measurements only decide the bitmap size and where "Scale" begins.
    /// </summary>
    private Bitmap Word() {
      if (_word != null) return _word;
      using (var font = Fonts.Make("Switzer Light", S(80f), FontStyle.Regular)) {
        Size a, b;
        using (var probe = new Bitmap(1, 1))
        using (var g0 = Graphics.FromImage(probe)) {
          a = TextRenderer.MeasureText(g0, "Paca", font, Size.Empty, TextFormatFlags.NoPadding);
          b = TextRenderer.MeasureText(g0, "Scale", font, Size.Empty, TextFormatFlags.NoPadding);
        }
        int w = a.Width + b.Width + (int)S(8f), h = Math.Max(a.Height, b.Height) + (int)S(8f);
        _word = new Bitmap(w, h, PixelFormat.Format32bppPArgb);
        using (var g = Graphics.FromImage(_word)) {
          g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
          g.SmoothingMode = SmoothingMode.AntiAlias;
          using (var p = new GraphicsPath()) {
            p.AddString("Paca", font.FontFamily, 0, font.Size, new PointF(0, 0), StringFormat.GenericTypographic);
            using (var br = new SolidBrush(Color.FromArgb(15, 15, 15))) g.FillPath(br, p);
          }
          using (var p = new GraphicsPath()) {
            // "Scale" starts S(4) before the end of "Paca", so the two words sit tight together.
            p.AddString("Scale", font.FontFamily, 0, font.Size, new PointF(a.Width - S(4f), 0), StringFormat.GenericTypographic);
            // Same ink as "Paca" at alpha 89, so the second word reads lighter.
            using (var br = new SolidBrush(Color.FromArgb(89, 15, 15, 15))) g.FillPath(br, p);
          }
        }
      }
      return _word;
    }

    private Bitmap Blocky(int level) {
      Bitmap b;
      if (_blocky.TryGetValue(level, out b)) return b;
      Bitmap src = Word();
      // A divisor of 16 turns a 640×120 wordmark into 40×7. Max(1, …) keeps any side from reaching
      // zero.
      int w = Math.Max(1, src.Width / level), h = Math.Max(1, src.Height / level);
      b = new Bitmap(w, h, PixelFormat.Format32bppPArgb);
      using (var g = Graphics.FromImage(b)) {
        g.InterpolationMode = InterpolationMode.HighQualityBilinear;
        g.DrawImage(src, new Rectangle(0, 0, w, h));
      }
      _blocky[level] = b;
      return b;
    }

    protected override void OnPaint(PaintEventArgs e) {
      var g = e.Graphics;
      int W = ClientSize.Width, H = ClientSize.Height;
      g.Clear(Color.FromArgb(250, 250, 250));

      // A quiet violet glow behind the wordmark, breathing.
      double glow = 0.5 + 0.5 * Math.Sin(_t * 2 * Math.PI / 3.2);
      // The radius swings between 0.55 and 0.59 of the short side over a 3.2-second cycle.
      float m = (float)(Math.Min(W, H) * (0.55 + 0.04 * glow));
      using (GraphicsPath gp = new GraphicsPath()) {
        gp.AddEllipse(W / 2f - m, H * 0.42f - m, m * 2, m * 2);
        using (PathGradientBrush pg = new PathGradientBrush(gp) {
          CenterColor = Color.FromArgb(26, 143, 98, 241),
          SurroundColors = new Color[] { Color.FromArgb(0, 143, 98, 241) }
        }) g.FillPath(pg, gp);
      }

      float wordY = H * 0.36f;
      Bitmap word = Word();

      // The wordmark grows into place while it fades in.
      double t0 = EaseOut((_t - 0.15) / 1.00);
      // The scale grows from 0.42 to 1 over one second, starting at 0.15.
      float s = (float)(0.42 + (1 - 0.42) * t0);
      float ww = word.Width * s, wh = word.Height * s;
      float max = W * 0.86f;
      // Shrinks both sides by the same ratio when the scaled width exceeds 86% of the window, so
      // the aspect stays fixed.
      if (ww > max) { wh *= max / ww; ww = max; }
      RectangleF dest = new RectangleF((W - ww) / 2f, wordY - wh / 2f, ww, wh);
      float fade = (float)Clamp01(_t / 0.25);

      // The blocky ladder, one rung at a time, and then the real crisp wordmark.
      int[] steps = new int[] { 16, 10, 6, 3 };
      // Moves up one rung every 0.24 seconds. Before 0.15 idx is negative and clamps to the 16
      // rung. It reaches 4, the crisp image, at 0.15 + 0.96 = 1.11, the same moment the pulse
      // below starts.
      int idx = (int)Math.Floor((_t - 0.15) / 0.24);
      using (ImageAttributes ia = new ImageAttributes()) {
        ia.SetColorMatrix(new ColorMatrix { Matrix33 = fade });
        if (idx < steps.Length) {
          Bitmap bl = Blocky(steps[Math.Max(0, idx)]);
          g.InterpolationMode = InterpolationMode.NearestNeighbor;
          // Nearest-neighbour sampling with a half-pixel offset keeps the enlarged pixels as hard
          // square blocks.
          g.PixelOffsetMode = PixelOffsetMode.Half;
          g.DrawImage(bl, Rect(dest), 0, 0, bl.Width, bl.Height, GraphicsUnit.Pixel, ia);
          g.PixelOffsetMode = PixelOffsetMode.Default;
        } else {
          g.InterpolationMode = InterpolationMode.HighQualityBicubic;
          g.DrawImage(word, Rect(dest), 0, 0, word.Width, word.Height, GraphicsUnit.Pixel, ia);
          // One pulse as the wordmark resolves, then it rests.
          double pop = Clamp01((_t - 1.11) / 0.45);
          if (pop > 0 && pop < 1) {
            // The ring grows outward from a margin around the word while its alpha drops from 110
            // to 0 over 0.45 seconds.
            RectangleF ring = new RectangleF(dest.X - S(16f) - (float)pop * S(22f), dest.Y - (float)pop * S(14f),
              dest.Width + S(32f) + (float)pop * S(44f), dest.Height + (float)pop * S(28f));
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (GraphicsPath rp = Pill(ring))
            using (Pen pen = new Pen(Color.FromArgb((int)(110 * (1 - pop)), 15, 15, 15), S(1.5f)))
              g.DrawPath(pen, rp);
          }
        }
      }

      // The rung's name underneath, changing as the wordmark sharpens up.
      string[] names = new string[] { "240p", "480p", "720p", "1080p", "4K" };
      int next = idx + 1;
      // The label runs one rung ahead of the image: idx -1 shows "240p", idx 3 shows "4K", and
      // later values stay clamped to "4K".
      string rung = names[Math.Max(0, Math.Min(names.Length - 1, next))];
      DrawCentered(g, rung + "  ·  AI video & image upscaling", UI.F(14f, false),
        Color.FromArgb((int)(160 * Clamp01((_t - 0.3) / 0.3)), 15, 15, 15), wordY + wh / 2f + S(14f));

      // ------------------------------------------------------------ the crew
      // Five mascots, each dropping in; Spike is the larger one in the middle.
      float baseY = H * 0.72f;
      float crewSide = S(64f), spikeSide = S(112f), gap = S(14f);
      // Four small slots, one large slot and four gaps, all centred across the window.
      float rowW = crewSide * 4 + spikeSide + gap * 4;
      float x = (W - rowW) / 2f;
      g.InterpolationMode = InterpolationMode.HighQualityBicubic;
      for (int i = 0; i < Crew.Length; i++) {
        string c = Crew[i];
        bool spike = c == "spike";
        float side = spike ? spikeSide : crewSide;
        // Outer mascots start at 1.51, inner ones at 1.43 and Spike at 1.65; Spike's entrance also
        // lasts longer, 0.75 seconds instead of 0.5.
        double start = 1.35 + (spike ? 0.30 : Math.Abs(i - 2) * 0.08);
        double u = (_t - start) / (spike ? 0.75 : 0.5);
        if (u > 0) {
          Image img = MascotView.Load(c);
          if (img != null) {
            double s2 = spike ? 1 : EaseOutBack(u);
            double drop = spike
              ? (u < 1 ? -S(26f) * Math.Sin(Math.Min(1, u) * Math.PI) + S(40f) * (1 - EaseOut(u * 1.6)) : 0)
              : S(40f) * (1 - EaseOut(u));
            // A damped wobble of up to 8 degrees that fades to zero as u reaches 1.
            double tilt = spike && u < 1 ? -8 * Math.Sin(u * Math.PI * 2) * (1 - u) : 0;
            float pop = (float)(spike ? 0.6 + 0.4 * EaseOutBack(u * 1.4) : 0.6 + 0.4 * s2);
            GraphicsState st = g.Save();
            g.TranslateTransform(x + side / 2f, (float)(baseY + drop));
            g.RotateTransform((float)tilt);
            g.ScaleTransform(pop, pop);
            using (ImageAttributes ia = new ImageAttributes()) {
              ia.SetColorMatrix(new ColorMatrix { Matrix33 = (float)Clamp01(u * 3) });
              // The image's bottom-centre sits at the origin, so rotation and scaling pivot around
              // its feet.
              g.DrawImage(img, new Rectangle((int)(-side / 2f), (int)(-side), (int)side, (int)side),
                0, 0, img.Width, img.Height, GraphicsUnit.Pixel, ia);
            }
            g.Restore(st);
          }
        }
        // The slot is advanced even when no image loaded, so the others keep their places.
        x += side + gap;
      }

      // Spike's line shortly after his own drop-in.
      double spikeStart = 1.35 + 0.30;
      // The bubble starts 0.4 seconds after Spike and grows in over 0.4 seconds, from 2.05.
      double lineU = (_t - (spikeStart + 0.4)) / 0.40;
      if (lineU > 0) {
        string line = "Spike:  “" + MascotView.Motto("spike") + "”";
        Font f = UI.F(15f, true);
        Size tx = TextRenderer.MeasureText(line, f);
        float pad = S(16f), padY = S(7f);
        float bw = tx.Width + pad * 2, bh = tx.Height + padY * 2;
        float pop = (float)(0.9 + 0.1 * EaseOutBack(lineU));
        // The bubble is centred horizontally and sits just under the mascots' feet.
        RectangleF r = new RectangleF((W - bw * pop) / 2f, baseY + S(18f), bw * pop, bh * pop);
        int a = (int)(255 * Clamp01(lineU * 2));
        using (GraphicsPath gp = Pill(r))
        using (SolidBrush bg = new SolidBrush(Color.FromArgb(a, 15, 15, 15))) {
          g.SmoothingMode = SmoothingMode.AntiAlias;
          g.FillPath(bg, gp);
        }
        using (SolidBrush br = new SolidBrush(Color.FromArgb(a, 250, 250, 250)))
        using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center }) {
          g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
          g.DrawString(line, f, br, r, sf);
        }
        DrawCentered(g, "FIVE AI MINDS.  THREE APPS.  ZERO BUSYWORK.", UI.F(11.5f, true),
          Color.FromArgb((int)(90 * Clamp01((_t - 2.30) / 0.40)), 15, 15, 15), r.Bottom + S(14f));
      }

      // Cinematic bars top and bottom, which open at the start and close away
      // as the window is handed over.
      double opening = _t < 0.70 ? EaseOut(_t / 0.70) : 1;
      double closing = _t > 2.75 ? Clamp01((_t - 2.75) / 0.40) : 0;
      float barTarget = Math.Max(S(40f), H * 0.08f);
      // At _t = 0 each bar is H/2 tall, so together they cover the window. By 0.70 they shrink to
      // barTarget, and from 2.75 they close away to zero over 0.4 seconds.
      float barH = (float)(H / 2f * (1 - opening) + barTarget * opening) * (float)(1 - closing);
      using (var bar = new SolidBrush(Color.FromArgb(15, 15, 15))) {
        g.FillRectangle(bar, 0, 0, W, barH);
        g.FillRectangle(bar, 0, H - barH, W, barH);
      }
      // The skip hint appears only while the bottom bar is tall enough to hold it.
      if (barH > S(24f)) {
        DrawCentered(g, "Click or press any key to skip", UI.F(12f, false),
          Color.FromArgb(150, 250, 250, 250), H - barH / 2f - S(9f));
      }
    }

    private static Rectangle Rect(RectangleF r) {
      return new Rectangle((int)Math.Round(r.X), (int)Math.Round(r.Y), (int)Math.Round(r.Width), (int)Math.Round(r.Height));
    }

    private void DrawCentered(Graphics g, string text, Font f, Color c, float top) {
      // Fully transparent text is skipped rather than drawn.
      if (c.A <= 0) return;
      using (SolidBrush br = new SolidBrush(c))
      using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center }) {
        g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
        g.DrawString(text, f, br, new RectangleF(0, top, ClientSize.Width, f.Height * 1.6f), sf);
      }
    }

    private static GraphicsPath Pill(RectangleF r) {
      GraphicsPath gp = new GraphicsPath();
      // The end caps are half-circles with the rectangle's height as their diameter. CloseFigure
      // joins them with the straight top and bottom edges.
      float d = r.Height;
      gp.AddArc(r.X, r.Y, d, d, 90, 180);
      gp.AddArc(r.Right - d, r.Y, d, d, 270, 180);
      gp.CloseFigure();
      return gp;
    }
  }
}
