using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace PacaScale {
    // Cheap while-working cue: at most one bar pair exists for the whole process, it follows
    // the window (Move/Resize) while it lives and retires when the work ends or the host is
    // minimized. Never reads, writes or focuses anything in the host.
    internal class WorkBars : Form {
        private static readonly Color Key = Color.FromArgb(255, 0, 255);
        private static WorkBars _current;

        public static void Set(Form host, bool working) {
            if (working) {
                if (!FinaleForm.On || !Anim.Enabled || host.WindowState == FormWindowState.Minimized) return;
                // Reuses the live pair; clearing _leaving reverses a fade-out already in progress.
                if (_current != null && !_current.IsDisposed) { _current._leaving = false; _current.Run(); return; }
                _current = new WorkBars(host);
                _current.Show(host);
                _current.Run();
            } else if (_current != null && !_current.IsDisposed) {
                _current._leaving = true;
                _current.Run();
            }
        }

        private readonly Form _host;
        private readonly Action<double> _tick;
        private bool _ticking, _leaving;
        private double _p; // 0 = gone, 1 = fully open

        private WorkBars(Form host) {
            _host = host;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            BackColor = Key;
            TransparencyKey = Key;
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer, true);
            Follow();
            _host.Move += OnHost;
            _host.Resize += OnHost;
            _tick = dt => {
                // Opens over 0.7 s and closes over 0.5 s, starting from wherever _p currently is.
                _p = _leaving ? Math.Max(0, _p - dt / 0.5) : Math.Min(1, _p + dt / 0.7);
                Invalidate();
                // Stop comes before Dispose so the ticker is removed while the form still exists.
                if (_leaving && _p <= 0) { Stop(); Close(); Dispose(); return; }
                if (!_leaving && _p >= 1) Stop();
            };
        }

        protected override bool ShowWithoutActivation { get { return true; } }

        private void Run() { if (!_ticking) { _ticking = true; Anim.AddTicker(_tick); } }
        private void Stop() { if (_ticking) { _ticking = false; Anim.RemoveTicker(_tick); } }

        private void OnHost(object s, EventArgs e) {
            if (_host.WindowState == FormWindowState.Minimized) {
                // Minimized: retire instantly — no animating a window nobody can see.
                _leaving = true; _p = 0; Stop(); Close();
                return;
            }
            Follow();
        }

        private void Follow() {
            if (!_host.IsDisposed) Bounds = _host.RectangleToScreen(_host.ClientRectangle);
        }

        protected override void Dispose(bool disposing) {
            if (disposing) {
                Stop();
                _host.Move -= OnHost;
                _host.Resize -= OnHost;
                // Only the current instance clears _current, so a stale pair never clears a newer
                // one.
                if (ReferenceEquals(_current, this)) _current = null;
            }
            base.Dispose(disposing);
        }

        protected override void OnPaint(PaintEventArgs e) {
            var g = e.Graphics;
            g.Clear(Key);
            var ease = 1 - Math.Pow(1 - _p, 3);
            // At full open each bar is 10 scaled px. An ease of 0.05 rounds to 0, and the paint
            // exits early.
            var thick = (int)Math.Round(UI.S(10) * ease);
            if (thick <= 0) return;
            using (var b = new SolidBrush(Color.FromArgb(15, 15, 15))) {
                g.FillRectangle(b, 0, 0, ClientSize.Width, thick);
                g.FillRectangle(b, 0, ClientSize.Height - thick, ClientSize.Width, thick);
            }
        }
    }
}
