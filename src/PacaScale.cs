/*
 * Implements four owner-drawn controls for a settings panel: a vertical mode picker, a segmented
 * switcher, a toggle switch and a disclosure header. Each one paints in OnPaint from Spring
 * values, and the Changed callback of each Spring is wired to Repaint. Input therefore only sets a
 * target, and repeated painting shows the movement. ModeList never changes selection itself; it
 * asks a row to RaisePicked, then re-reads the rows' Selected flags when Sync is called. Segmented
 * and ToggleRow change their own state and raise their own events, and in high-contrast mode every
 * control swaps gradients and washes for system colours and outlines.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PacaScale
{

    // ----------------------------------------------------------------- mode pick
    // Mode picker drawn as plain list rows: `Tint` highlight behind the
    // chosen row, soft hover wash, pick indicator on the right.
    internal class ModeList : PControl
    {
        // Row height comes from Height; Sync() is also called from
        // OnHandleCreated so the first layout snaps instead of animating.
        private readonly ModeRow[] _rows;
        /// <summary>
        /// Selection amount per row, 1 on the selected row and fading to 0 elsewhere; it drives the
        /// icon gradient and pick indicator, and the hover wash is scaled by (1 - value).
        /// </summary>
        private readonly Spring[] _selA;   // 0/1 per row
        /// <summary>
        /// Hover amount per row; only the hot row that is also usable gets a target of 1.
        /// </summary>
        private readonly Spring[] _hov;    // 0/1 per row
        /// <summary>
        /// Vertical highlight position, multiplied by RowH when painting, so moving from row 0 to
        /// row 2 passes through 1.0 and the highlight slides across row 1.
        /// </summary>
        private readonly Spring   _selY = new Spring(0.32); // row units
        /// <summary>
        /// Row under the mouse, or -1; it may be an unusable row, which then gets no wash and no
        /// hand cursor.
        /// </summary>
        private int  _hot = -1;
        /// <summary>
        /// Usable row where the button went down; a pick needs the release on this same row.
        /// </summary>
        private int  _pressRow = -1;
        /// <summary>
        /// Stays true until the handle exists, so every Sync before that snaps the springs.
        /// </summary>
        private bool _first = true;

        /// <summary>
        /// Keeps the caller's array and creates one selection spring and one hover spring per row,
        /// so the row count is fixed for the life of the list.
        /// </summary>
        public ModeList(ModeRow[] rows)
        {
            _rows = rows;
            _selA = new Spring[rows.Length];
            _hov  = new Spring[rows.Length];
            for (int i = 0; i < rows.Length; i++)
            {
                rows[i].Owner = this;
                _selA[i]   = new Spring(0.26); _selA[i].Changed = Repaint;
                _hov[i]    = new Spring(0.16); _hov[i].Changed  = Repaint;
            }
            _selY.Changed = Repaint;
            AccessibleRole = AccessibleRole.Grouping;
            AccessibleName = "Mode";
            TabStop = true;
        }

        /// <summary>
        /// First row whose Selected flag is set, or -1; if several rows are selected, the lowest
        /// index wins.
        /// </summary>
        private int SelIndex
        {
            get { for (int i = 0; i < _rows.Length; i++) if (_rows[i].Selected) return i; return -1; }
        }
        /// <summary>
        /// Integer division of Height: 250 pixels over 3 rows gives 83, leaving 1 pixel unused;
        /// both Max calls keep zero rows or zero height from dividing by zero or giving a 0 row.
        /// </summary>
        private int RowH { get { return Math.Max(1, Height / Math.Max(1, _rows.Length)); } }
        /// <summary>
        /// The one gate for hover, cursor, click, arrow keys and accessible default action: index
        /// in range, list enabled, row Available and row Enabled.
        /// </summary>
        private bool Usable(int i) { return i >= 0 && i < _rows.Length && Enabled && _rows[i].Available && _rows[i].Enabled; }

        /// <summary>
        /// Client-space row rectangle; RowAcc converts it to screen coordinates.
        /// </summary>
        public Rectangle RowBounds(int i) { return new Rectangle(0, i * RowH, Width, RowH); }
        public ModeRow[] Rows { get { return _rows; } }

        /// <summary>
        /// Call after changing any row's Selected, Available or Enabled flag, because painting
        /// reads the springs, not the rows. Rows that became unusable lose their hover wash, and
        /// with no selection the highlight keeps its last position.
        /// </summary>
        public void Sync()
        {
            int s = SelIndex;
            for (int i = 0; i < _rows.Length; i++)
            {
                if (_first) _selA[i].Snap(i == s ? 1 : 0); else _selA[i].Set(i == s ? 1 : 0);
                if (!Usable(i)) _hov[i].Set(0);
            }
            if (s >= 0) { if (_first) _selY.Snap(s); else _selY.Set(s); }
            // _first is cleared only once a handle exists, so calls made while the control is
            // unshown keep jumping instead of animating.
            if (IsHandleCreated) _first = false;
            Invalidate();
            UpdateCursor();
        }

        protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); Sync(); _first = false; }

        /// <summary>
        /// Returns -1 left or right of the control, above it, or below the last row; with RowH 60
        /// and 3 rows, y 130 gives row 2 and y 185 gives 3, which maps to -1.
        /// </summary>
        private int HitRow(Point p)
        {
            if (p.X < 0 || p.X >= Width || p.Y < 0) return -1;
            int i = p.Y / RowH;
            return i >= _rows.Length ? -1 : i;
        }
        private void UpdateCursor() { Cursor = Usable(_hot) ? Cursors.Hand : Cursors.Default; }
        /// <summary>
        /// Acts only when the hot row changes, and retargets every hover spring so the old row
        /// fades out while the new one fades in.
        /// </summary>
        private void SetHot(int i)
        {
            if (i == _hot) return;
            _hot = i;
            for (int k = 0; k < _rows.Length; k++) _hov[k].Set(k == i && Usable(k) ? 1 : 0);
            UpdateCursor();
        }
        protected override void OnMouseMove(MouseEventArgs e) { SetHot(HitRow(e.Location)); base.OnMouseMove(e); }
        protected override void OnMouseLeave(EventArgs e) { SetHot(-1); base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            int r = HitRow(e.Location);
            // A press on an unusable row records -1, so its release can never pick.
            _pressRow = Usable(r) ? r : -1;
            base.OnMouseDown(e);
        }
        protected override void OnMouseUp(MouseEventArgs e)
        {
            // The pressed row is read and cleared first, so each press can produce at most one
            // pick.
            int r = _pressRow;
            _pressRow = -1;
            // Clears the shared Down and PressA state here without calling the base handler; a
            // pick also needs Down, the release over the pressed row, and that row still usable,
            // so dragging off cancels.
            bool was = Down; Down = false; PressA.Set(0);
            if (was && r >= 0 && HitRow(e.Location) == r && Usable(r)) _rows[r].RaisePicked();
        }
        protected override bool IsInputKey(Keys keyData)
        {
            // Claiming Up and Down as input keys sends them to OnKeyDown instead of letting
            // WinForms use them to move focus.
            Keys k = keyData & Keys.KeyCode;
            if (k == Keys.Up || k == Keys.Down) return true;
            return base.IsInputKey(keyData);
        }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Up || e.KeyCode == Keys.Down)
            {
                e.Handled = true;
                // Steps from the current selection past unusable rows and stops at either end
                // without wrapping; with no selection, Down starts at row 0 and Up starts at -2,
                // so it does nothing.
                int dir = e.KeyCode == Keys.Down ? 1 : -1, i = SelIndex + dir;
                while (i >= 0 && i < _rows.Length)
                {
                    if (Usable(i)) { _rows[i].RaisePicked(); return; }
                    i += dir;
                }
            }
            else if (e.KeyCode == Keys.Space || e.KeyCode == Keys.Return) { e.Handled = true; e.SuppressKeyPress = true; }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Begin (from the base control) supplies the Graphics; Sf and S scale design units for
            // the current display.
            Graphics g = Begin(e);
            int rh = RowH;
            int n = _rows.Length;
            float gap = UI.Sf(6), vgap = UI.Sf(3), rad = UI.Sf(12);

            // Selection highlight first; rows paint over it.
            if (SelIndex >= 0)
            {
                // Top edge is _selY times the row height plus the vertical gap, so fractional
                // _selY values put the highlight between rows.
                RectangleF hi = new RectangleF(gap, (float)(_selY.Value * rh) + vgap, Width - 2 * gap, rh - 2 * vgap);
                if (UI.HighContrast) UI.FillRound(g, SystemColors.Highlight, hi, rad);
                else UI.FillRound(g, UI.Tint, hi, rad);
                if (ShowFocus) UI.FocusRing(g, hi, rad, false);
            }

            Font tf = UI.F(15, true), df = UI.F(12.5f, false);
            for (int i = 0; i < n; i++)
            {
                ModeRow row = _rows[i];
                int y = i * rh;
                double a = _selA[i].Value, h = _hov[i].Value;
                bool avail = row.Available;

                // Soft hover highlight.
                if (h > 0.01 && !UI.HighContrast)
                {
                    // The extra press deepening applies only to the row pressed while the button
                    // is still down.
                    double sh = (Down && _pressRow == i) ? PressA.Value : 0;
                    // Alpha is (0.045 + 0.04 * press) * hover * (1 - selection): a fully hovered,
                    // unpressed, unselected row gets 0.045, and a fully selected row gets 0, so
                    // the wash never covers the highlight.
                    UI.FillRound(g, UI.A(Color.FromArgb(255, UI.Dark ? Color.White : UI.Ink), (0.045 + 0.04 * sh) * h * (1 - a)),
                        new RectangleF(gap, y + vgap, Width - 2 * gap, rh - 2 * vgap), rad);
                }

                // Icon well: outlined in forced colours, otherwise a
                // Surface2 chip that fades into the accent gradient as the
                // row gets selected.
                float wsz = UI.Sf(40);
                // A fixed 40-unit square, 18 units from the left and centred vertically in its
                // row.
                RectangleF well = new RectangleF(UI.Sf(18), y + (rh - wsz) / 2f, wsz, wsz);
                // Captured once per row for the ring colour of the pick indicator.
                Color back = Back;
                if (UI.HighContrast)
                {
                    // Past half selection the row sits on the Highlight fill, so outlines and
                    // glyphs switch to OnTint to stay legible.
                    if (a > 0.5) UI.StrokeRound(g, UI.OnTint, well, UI.Sf(10), 1f);
                    else UI.StrokeRound(g, UI.Ink, well, UI.Sf(10), 1f);
                    Icons.DrawMode(g, row.Mode, RectangleF.Inflate(well, -UI.Sf(11), -UI.Sf(11)),
                        a > 0.5 ? UI.OnTint : (avail ? UI.Ink : UI.Ink3));
                }
                else
                {
                    UI.FillRound(g, UI.Surface2, well, UI.Sf(10));
                    if (a > 0.01)
                        using (GraphicsPath p = UI.Round(well, UI.Sf(10)))
                        using (Brush grad = UI.AccentGradient(well, a)) g.FillPath(grad, p);
                    Icons.DrawMode(g, row.Mode, RectangleF.Inflate(well, -UI.Sf(11), -UI.Sf(11)),
                        avail ? UI.Mix(UI.AccentInk, Color.White, a) : UI.Ink3);
                }

                // Text
                int textX = UI.S(72), textW = Width - textX - UI.S(54);
                // Unavailable rows are greyed whatever their selection; in high contrast, rows
                // past half selection use OnTint.
                Color title = !avail ? UI.Ink3 : (UI.HighContrast && a > 0.5 ? UI.OnTint : UI.Ink);
                Color sub   = !avail ? UI.Ink3 : (UI.HighContrast && a > 0.5 ? UI.OnTint : UI.Ink2);
                int midY = y + rh / 2;
                UI.Text(g, row.Title, tf, new Rectangle(textX, midY - UI.S(21), textW, UI.S(22)), title,
                    TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
                // An unavailable row shows a fixed explanation in place of its own description.
                UI.Text(g, avail ? row.Desc : "For videos only (needs multiple frames)", df,
                    new Rectangle(textX, midY + UI.S(1), textW, UI.S(18)), sub,
                    TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);

                // Pick indicator: empty ring → filled accent disc + check.
                if (avail)
                {
                    float isz = UI.Sf(20);
                    RectangleF ir = new RectangleF(Width - UI.Sf(22) - isz, y + (rh - isz) / 2f, isz, isz);
                    // The empty ring fades as selection rises and is skipped from 0.99 on; its pen
                    // is at least 1.5 pixels wide.
                    if (a < 0.99) using (Pen pen = new Pen(UI.A(UI.HighContrast ? UI.Ink : UI.Over(back, UI.A(Color.FromArgb(255, UI.Ink3), 0.6)), 1 - a), Math.Max(1.5f, UI.Sf(1.5f))))
                            g.DrawEllipse(pen, RectangleF.Inflate(ir, -1, -1));
                    if (a > 0.01)
                    {
                        // The disc grows from 55% to full size: at selection 0.5, s is 0.775, so a
                        // 20-unit indicator gets a 15.5-unit disc inset 2.25 on each side.
                        float s = (float)(0.55 + 0.45 * a);
                        RectangleF dr = RectangleF.Inflate(ir, -(isz - isz * s) / 2, -(isz - isz * s) / 2);
                        if (UI.HighContrast)
                        {
                            using (SolidBrush b = new SolidBrush(UI.OnTint)) g.FillEllipse(b, dr);
                            Icons.Draw(g, Ico.Check, RectangleF.Inflate(dr, -UI.Sf(3.5f), -UI.Sf(3.5f)), SystemColors.Highlight);
                        }
                        else
                        {
                            using (Brush b = UI.AccentGradient(dr, a)) g.FillEllipse(b, dr);
                            Icons.Draw(g, Ico.Check, RectangleF.Inflate(dr, -UI.Sf(3.5f) * s, -UI.Sf(3.5f) * s), UI.A(Color.White, a));
                        }
                    }
                }
            }
        }

        protected override AccessibleObject CreateAccessibilityInstance() { return new ListAcc(this); }

        /// <summary>
        /// Exposes the list as a group whose children are built fresh on each GetChild call; each
        /// child keeps only an index and reads the live row.
        /// </summary>
        private class ListAcc : ControlAccessibleObject
        {
            private readonly ModeList _o;
            public ListAcc(ModeList o) : base(o) { _o = o; }
            public override AccessibleRole Role { get { return AccessibleRole.Grouping; } }
            public override int GetChildCount() { return _o._rows.Length; }
            public override AccessibleObject GetChild(int index)
            {
                return index >= 0 && index < _o._rows.Length ? new RowAcc(_o, index, this) : null;
            }
        }
        private class RowAcc : AccessibleObject
        {
            private readonly ModeList _o; private readonly int _i;
            private readonly AccessibleObject _parent;
            public RowAcc(ModeList o, int i, AccessibleObject parent) { _o = o; _i = i; _parent = parent; }
            public override string Name { get { return _o._rows[_i].Title; } set { } }
            public override string Description { get { return _o._rows[_i].Desc; } }
            public override AccessibleRole Role { get { return AccessibleRole.RadioButton; } }
            public override AccessibleObject Parent { get { return _parent; } }
            public override Rectangle Bounds { get { return _o.RectangleToScreen(_o.RowBounds(_i)); } }
            public override string DefaultAction { get { return "Select"; } }
            /// <summary>
            /// Follows the same usability rule as a mouse click before asking the row to pick.
            /// </summary>
            public override void DoDefaultAction() { if (_o.Usable(_i)) _o._rows[_i].RaisePicked(); }
            public override AccessibleStates State
            {
                get
                {
                    AccessibleStates s = AccessibleStates.Selectable;
                    // A selected row reports both Selected and Checked, matching its radio-button
                    // role.
                    if (_o._rows[_i].Selected) s |= AccessibleStates.Selected | AccessibleStates.Checked;
                    if (!_o.Usable(_i)) s |= AccessibleStates.Unavailable;
                    return s;
                }
            }
        }
    }

    // ------------------------------------------------------------- chip stack
    internal class Chip
    {
        public ChipKind Kind;
        public bool Visible;
        public void Invalidate() { }
    }

    /// <summary>
    /// Equal-width segments with a pill that slides between them; _pos is measured in segment
    /// units.
    /// </summary>
    internal class Segmented : PControl
    {
        private string[] _items = new string[0];
        private int _sel, _hot = -1;
        private readonly Spring _pos = new Spring(0.34);

        public event EventHandler SelectedChanged;
        public Segmented()
        {
            AccessibleRole = AccessibleRole.PageTabList;
            TabStop = true;
            _pos.Changed = Repaint;
        }
        /// <summary>
        /// Null becomes an empty list and an out-of-range selection resets to 0; the pill jumps and
        /// no event is raised.
        /// </summary>
        public void SetItems(string[] items) { _items = items ?? new string[0]; if (_sel >= _items.Length) _sel = 0; _pos.Snap(_sel); Invalidate(); }
        public int SelectedIndex
        {
            get { return _sel; }
            // Ignores out-of-range and unchanged values, animates only when the control is visible
            // with a handle, and raises neither SelectedChanged nor an accessibility notice, which
            // only Choose does.
            set { if (value >= 0 && value < _items.Length && value != _sel) { _sel = value; if (IsHandleCreated && Visible) _pos.Set(_sel); else _pos.Snap(_sel); Invalidate(); } }
        }
        public override string AccValue { get { return _sel >= 0 && _sel < _items.Length ? _items[_sel] : ""; } }
        public override string AccAction { get { return "Switch"; } }
        /// <summary>
        /// Cycles forward with wrap: with 3 items, selection 2 goes to 0.
        /// </summary>
        public override void AccDo() { if (_items.Length > 0) Choose((_sel + 1) % _items.Length); }

        private void Choose(int seg)
        {
            // The single path for user-driven changes; a disabled control, an out-of-range segment
            // or the current segment is ignored.
            if (!Enabled || seg < 0 || seg >= _items.Length || seg == _sel) return;
            _sel = seg; _pos.Set(_sel); Invalidate();
            // Failures from the accessibility notification are swallowed, so they cannot block
            // SelectedChanged.
            try { if (IsHandleCreated) AccessibilityNotifyClients(AccessibleEvents.ValueChange, -1); } catch { }
            if (SelectedChanged != null) SelectedChanged(this, EventArgs.Empty);
        }
        private int Hit(int x)
        {
            if (_items.Length == 0) return -1;
            // Maps x proportionally over the full width and clamps: width 300 with 3 items makes x
            // 250 give 2.5, then 2, and negative x gives 0.
            int i = (int)((float)x / Math.Max(1, Width) * _items.Length);
            return Math.Max(0, Math.Min(_items.Length - 1, i));
        }
        protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); if (e.Button == MouseButtons.Left) Choose(Hit(e.X)); }
        protected override void OnMouseMove(MouseEventArgs e) { int h = Hit(e.X); if (h != _hot) { _hot = h; Invalidate(); } base.OnMouseMove(e); }
        protected override void OnMouseLeave(EventArgs e) { _hot = -1; base.OnMouseLeave(e); }
        /// <summary>
        /// Activate does nothing here; Space and Return reach AccDo through OnKeyDown instead.
        /// </summary>
        protected override void Activate() { }
        protected override bool IsInputKey(Keys keyData)
        {
            Keys k = keyData & Keys.KeyCode;
            if (k == Keys.Left || k == Keys.Right) return true;
            return base.IsInputKey(keyData);
        }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Left and Right do not wrap, because Choose rejects -1 and the item count.
            if (e.KeyCode == Keys.Left) { e.Handled = true; Choose(_sel - 1); }
            else if (e.KeyCode == Keys.Right) { e.Handled = true; Choose(_sel + 1); }
            else if (e.KeyCode == Keys.Space || e.KeyCode == Keys.Return) { e.Handled = true; e.SuppressKeyPress = true; AccDo(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = Begin(e);
            RectangleF r = new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f);
            float rad = UI.Sf(11);
            UI.FillRound(g, UI.Dark ? UI.Bg : UI.Surface2, r, rad);
            UI.StrokeRound(g, UI.Hairline, r, rad, 1f);
            if (_items.Length == 0) return;
            float pad = UI.Sf(3), segw = (r.Width - 2 * pad) / _items.Length;
            // As press rises, the pill shrinks inward by up to 1.5 scaled units on every side.
            float grow = (float)(PressA.Value * UI.Sf(1.5f));
            RectangleF pill = new RectangleF(r.X + pad + (float)_pos.Value * segw + grow, r.Y + pad + grow,
                segw - 2 * grow, r.Height - 2 * pad - 2 * grow);
            float pr = UI.Sf(8);
            if (UI.HighContrast) UI.FillRound(g, SystemColors.Highlight, pill, pr);
            else
            {
                UI.FillRound(g, UI.A(UI.Shadow, UI.Dark ? 0.3 : 0.1), new RectangleF(pill.X, pill.Y + UI.Sf(1.5f), pill.Width, pill.Height), pr);
                UI.FillRound(g, UI.Dark ? UI.Raised : Color.White, pill, pr);
                UI.StrokeRound(g, UI.Hairline, pill, pr, 1f);
            }
            Font f = UI.F(14, true);
            for (int i = 0; i < _items.Length; i++)
            {
                // Text blend is 1 at the pill centre and falls to 0 one segment away: with _pos
                // 0.3, item 0 gets 0.7 and item 1 gets 0.3.
                double sel = Math.Max(0, 1 - Math.Abs(_pos.Value - i));
                // The darker hover ink applies only to a segment that is not the current one.
                Color ink = !Enabled ? UI.Ink3 : (i == _hot && i != _sel ? UI.Ink : UI.Ink2);
                Color onPill = UI.HighContrast ? UI.OnTint : (UI.Dark ? UI.Ink : UI.Royal);
                Rectangle cell = new Rectangle((int)(r.X + pad + i * segw), 0, (int)segw, Height);
                UI.Text(g, _items[i], f, cell, UI.Mix(ink, Enabled ? onPill : UI.Ink2, sel),
                    TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
            }
            if (ShowFocus) UI.FocusRing(g, r, rad, false);
        }
    }

    // ------------------------------------------------------------------ toggle
    internal class ToggleRow : PControl
    {
        public event EventHandler CheckedChanged;
        private bool _checked;
        private readonly Spring _knob = new Spring(0.26);

        public ToggleRow()
        {
            AccessibleRole = AccessibleRole.CheckButton;
            TabStop = true;
            _knob.Changed = Repaint;
        }
        public bool Checked
        {
            get { return _checked; }
            set
            {
                // Only a real change goes on, and CheckedChanged is raised whether the change
                // comes from code or from the user.
                if (_checked == value) return;
                _checked = value;
                // Animates only when visible with a handle; otherwise the knob jumps so it shows
                // the right side the first time it is drawn.
                if (IsHandleCreated && Visible) _knob.Set(value ? 1 : 0); else _knob.Snap(value ? 1 : 0);
                Invalidate();
                try { if (IsHandleCreated) AccessibilityNotifyClients(AccessibleEvents.StateChange, -1); } catch { }
                if (CheckedChanged != null) CheckedChanged(this, EventArgs.Empty);
            }
        }
        public override bool AccChecked { get { return _checked; } }
        public override string AccAction { get { return _checked ? "Turn off" : "Turn on"; } }
        /// <summary>
        /// Keyboard or accessible activation simply flips Checked, so it raises the same event as
        /// any other change.
        /// </summary>
        protected override void Activate() { Checked = !Checked; }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = Begin(e);
            float w = UI.Sf(40), h = UI.Sf(24);
            RectangleF track = new RectangleF(Width - w - UI.Sf(2), (Height - h) / 2f, w, h);
            double k = _knob.Value, hov = HoverA.Value, pr = PressA.Value;
            bool en = Enabled;
            Color cOff = UI.HighContrast ? UI.Card : UI.Mix(UI.Track, UI.Ink3, 0.18 + 0.12 * hov);
            Color cOn = UI.HighContrast ? SystemColors.Highlight : UI.Mix(UI.Accent, UI.Royal, 0.35 + 0.25 * pr);
            // Track colour blends from the off colour to the on colour by knob position, so it
            // changes colour as the knob slides.
            Color col = UI.Mix(cOff, cOn, k);
            // Outside high contrast, a disabled track is blended with the control background to
            // look faded.
            if (!en && !UI.HighContrast) col = UI.Mix(Back, col, 0.45);
            UI.FillRound(g, col, track, h / 2f);
            if (UI.HighContrast) UI.StrokeRound(g, UI.Ink, track, h / 2f, 1f);
            // The knob widens by up to 3 scaled units while pressed.
            float dw = h - UI.Sf(6) + (float)(pr * UI.Sf(3));
            // Travel keeps a 3-unit inset at both ends: at 0 the knob's left edge is track.X + 3,
            // and at 1 its right edge is 3 units inside the track's right edge.
            float dx = track.X + UI.Sf(3) + (float)k * (w - UI.Sf(6) - dw);
            RectangleF dot = new RectangleF(dx, track.Y + UI.Sf(3), dw, h - UI.Sf(6));
            if (!UI.HighContrast)
                UI.FillRound(g, UI.A(UI.Shadow, 0.18), new RectangleF(dot.X, dot.Y + UI.Sf(1), dot.Width, dot.Height), dot.Height / 2f);
            UI.FillRound(g, UI.HighContrast ? (k > 0.5 ? UI.OnTint : UI.Ink) : (en ? Color.White : UI.Mix(col, Color.White, 0.7)), dot, dot.Height / 2f);
            // The label fills the space left of the track minus a 12-unit gap.
            UI.Text(g, Text, UI.F(14, false), new Rectangle(0, 0, (int)track.X - UI.S(12), Height), en ? UI.Ink : UI.Ink3,
                TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
            if (ShowFocus) UI.FocusRing(g, RectangleF.Inflate(track, UI.Sf(2), UI.Sf(2)), h / 2f + UI.Sf(2), false);
        }
    }

    // ------------------------------------------------------- disclosure header
    internal class DisclosureRow : PControl
    {
        /// <summary>
        /// Set by the owner and not animated here; it drives the chevron angle and the summary
        /// fade, while Expanded only feeds the accessible text.
        /// </summary>
        public double Open;              // 0..1
        public bool Expanded;
        public string Summary = "";

        public DisclosureRow() { AccessibleRole = AccessibleRole.PushButton; TabStop = true; }
        public override string AccAction { get { return Expanded ? "Collapse" : "Expand"; } }
        public override string AccValue { get { return Expanded ? "Expanded" : "Collapsed"; } }
        /// <summary>
        /// Activation raises Click, so keyboard, accessibility and mouse all reach the same Click
        /// handlers.
        /// </summary>
        protected override void Activate() { OnClick(EventArgs.Empty); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = Begin(e);
            RectangleF r = new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f);
            double hov = HoverA.Value, pr = PressA.Value;
            if (!UI.HighContrast)
                UI.FillRound(g, UI.A(Color.FromArgb(255, UI.Dark ? Color.White : UI.Ink), 0.04 * hov + 0.04 * pr), r, UI.Sf(11));
            else if (hov > 0.5)
                UI.StrokeRound(g, UI.Ink, r, UI.Sf(11), 1f);

            // Chevron pointing right and rotating to down as it opens.
            int sz = UI.S(14);
            float cx = Width - UI.Sf(12) - sz / 2f, cy = Height / 2f;
            // The transform is saved and restored so only the chevron rotates, about its own
            // centre: Open 0.5 gives 45 degrees.
            GraphicsState st = g.Save();
            g.TranslateTransform(cx, cy);
            g.RotateTransform((float)(90 * Open));
            g.TranslateTransform(-cx, -cy);
            Icons.Draw(g, Ico.ChevRight, new RectangleF(cx - sz / 2f, cy - sz / 2f, sz, sz), UI.Ink2);
            g.Restore(st);

            Font tf = UI.F(14, false), sf = UI.F(12.5f, false);
            // The title is measured so the summary can start just after it.
            int titleW = UI.Measure(Text, tf).Width + UI.S(4);
            UI.Text(g, Text, tf, new Rectangle(UI.S(10), 0, titleW, Height), Enabled ? UI.Ink : UI.Ink3,
                TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);

            // Summary fades out as the panel opens and is clipped to the
            // space between the title and the chevron.
            int sumX = UI.S(10) + titleW + UI.S(12);
            // The summary is right-aligned before the chevron, moves from Ink3 toward the
            // background as Open rises, and is skipped above 0.98.
            if (Open < 0.98)
                UI.Text(g, Summary, sf, new Rectangle(sumX, 0, (int)cx - sz - UI.S(4) - sumX, Height),
                    UI.Mix(UI.Ink3, Back, Open), TextFormatFlags.VerticalCenter | TextFormatFlags.Right | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
            if (ShowFocus) UI.FocusRing(g, r, UI.Sf(11), false);
        }
    }
}
