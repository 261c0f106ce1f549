using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Forms;

namespace PacaScale
{
    /// <summary>
    /// One shared UI-thread ticker for every animation in the app. The timer runs only while at
    /// least one ticker is registered; each ticker receives the seconds since the previous tick.
    /// </summary>
    internal static class Anim
    {
        private const uint SPI_GETCLIENTAREAANIMATION = 0x1042;
        private static readonly List<Action<double>> Tickers = new List<Action<double>>();
        private static readonly Stopwatch Clock = new Stopwatch();
        private static Timer _timer;
        private static bool _enabled = Read();

        /// <summary>False where the system turns client-area animation off; true where that setting can't be read.</summary>
        public static bool Enabled { get { return _enabled; } }

        public static void Refresh() { _enabled = Read(); }

        private static bool Read()
        {
            try
            {
                int on = 1;
                if (Native.SystemParametersInfo(SPI_GETCLIENTAREAANIMATION, 0, ref on, 0)) return on != 0;
            }
            catch { }
            return true;
        }

        public static void AddTicker(Action<double> tick)
        {
            if (tick == null || Tickers.Contains(tick)) return;
            Tickers.Add(tick);
            if (_timer == null)
            {
                // About 60 frames a second; the real interval is measured, so a slow tick only
                // makes a bigger step.
                _timer = new Timer { Interval = 16 };
                _timer.Tick += OnTick;
            }
            if (!_timer.Enabled) { Clock.Restart(); _timer.Start(); }
        }

        public static void RemoveTicker(Action<double> tick)
        {
            Tickers.Remove(tick);
            if (Tickers.Count == 0 && _timer != null) _timer.Stop();
        }

        private static void OnTick(object s, EventArgs e)
        {
            // A step is capped at 50 ms so a stalled message loop doesn't make animations jump.
            double dt = Math.Min(0.05, Clock.Elapsed.TotalSeconds);
            Clock.Restart();
            // A copy, because a ticker may add or remove tickers (its own included) while it runs.
            foreach (Action<double> t in Tickers.ToArray())
            {
                if (!Tickers.Contains(t)) continue;
                try { t(dt); } catch { RemoveTicker(t); }
            }
        }
    }

    /// <summary>
    /// A critically damped spring towards Target. Response is roughly the seconds it takes to
    /// settle; Changed runs after every step so the owner can repaint or relayout.
    /// </summary>
    internal class Spring
    {
        public double Value, Target, Velocity;
        /// <summary>Closer than this to the target, and slower than this, counts as arrived.</summary>
        public double Eps = 0.001;
        public Action Changed;
        private readonly double _omega;
        private readonly Action<double> _tick;
        private bool _ticking;

        public Spring(double response)
        {
            _omega = 2 * Math.PI / Math.Max(0.01, response);
            _tick = Step;
        }

        /// <summary>Animates towards the target; snaps there where animation is off.</summary>
        public void Set(double target)
        {
            Target = target;
            if (!Anim.Enabled) { Value = target; Velocity = 0; Stop(); if (Changed != null) Changed(); return; }
            if (Value == target && Velocity == 0) return;
            if (!_ticking) { _ticking = true; Anim.AddTicker(_tick); }
        }

        /// <summary>Jumps to v with no motion. Changed is not raised; callers repaint themselves.</summary>
        public void Snap(double v)
        {
            Value = Target = v;
            Velocity = 0;
            Stop();
        }

        private void Stop()
        {
            if (_ticking) { _ticking = false; Anim.RemoveTicker(_tick); }
        }

        private void Step(double dt)
        {
            // Small sub-steps keep the explicit integration stable at any frame time.
            int n = Math.Max(1, (int)Math.Ceiling(dt / 0.004));
            double h = dt / n;
            for (int i = 0; i < n; i++)
            {
                double acc = _omega * _omega * (Target - Value) - 2 * _omega * Velocity;
                Velocity += acc * h;
                Value += Velocity * h;
            }
            if (Math.Abs(Target - Value) < Eps && Math.Abs(Velocity) < Eps * 10) { Value = Target; Velocity = 0; Stop(); }
            if (Changed != null) Changed();
        }
    }
}
