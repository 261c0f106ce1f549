/*
 * Painted WinForms controls that draw with the shared UI palette and helpers. PLabel stores its
 * foreground as a role index, so each paint resolves the role's current palette color, and it can
 * fade new text in through a Spring. MenuPicker draws a capsule and, when activated, builds a
 * fresh ContextMenuStrip that PMenuRenderer paints. Choosing an item feeds back through Pick,
 * which raises SelectedChanged. BufferedPanel tells its host when its requested visibility
 * changes, and Card builds on it to paint a rounded, shadowed container. ModeRow is plain data
 * whose Invalidate defers to its owning ModeList's Sync.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PacaScale
{
    /// <summary>Painted label with optional cross-fade when its text changes.</summary>
    internal class PLabel : Control
    {
        /// <summary>
        /// When set, this supplies the background at paint time; otherwise the parent's BackColor
        /// is used, or UI.Bg when there is no parent.
        /// </summary>
        public Func<Color> Surface;
        public float FontPx = 14F;
        public bool Semibold;
        public bool Centered;
        public bool Wrap;
        /// <summary>When set, changing the text cross-fades it in.</summary>
        public bool FadeOnChange;
        public Ico Icon;
        /// <summary>
        /// The getter of ForeColor derives the color from this index on every call, so a palette
        /// change is picked up without reassigning ForeColor.
        /// </summary>
        private int _role;  // 0 body,1 2°,2 3°,3 ok,4 err,5 warn,6 ink@accent

        private readonly Spring _fade = new Spring(0.28);
        public PLabel()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            TabStop = false;
            AccessibleRole = AccessibleRole.StaticText;
            // The label starts fully faded in, so the first paint shows full-strength text. Each
            // spring step invalidates, but only while the control is not disposed.
            _fade.Value = 1; _fade.Target = 1;
            _fade.Changed = () => { if (!IsDisposed) Invalidate(); };
        }

        private static Color RoleColor(int r)
        {
            switch (r)
            {
                case 1: return UI.Ink2; case 2: return UI.Ink3; case 3: return UI.Ok;
                case 4: return UI.Err; case 5: return UI.Warn; case 6: return UI.AccentInk;
                default: return UI.Ink;
            }
        }
        /// <summary>Map tokens in the current phase to semantic roles so HC repaints keep state color.</summary>
        public override Color ForeColor
        {
            get { return RoleColor(_role); }
            set
            {
                // The incoming color is matched by ARGB against the current palette tokens in this
                // order, so if two tokens share a value the earlier check wins. Accent and
                // AccentInk both map to role 6. A color that matches no token becomes role 0, so
                // setting, say, Color.Red makes the getter return UI.Ink. In high contrast,
                // reassigning the current role's own color keeps that role.
                int a = value.ToArgb(); int r = 0;
                if (a == UI.Ok.ToArgb()) r = 3; else if (a == UI.Err.ToArgb()) r = 4;
                else if (a == UI.Warn.ToArgb()) r = 5;
                else if (a == UI.AccentInk.ToArgb() || a == UI.Accent.ToArgb()) r = 6;
                else if (a == UI.Ink3.ToArgb()) r = 2; else if (a == UI.Ink2.ToArgb()) r = 1;
                else if (UI.HighContrast && _role != 0 && a == RoleColor(_role).ToArgb()) r = _role;
                // Nothing happens when the role is unchanged, so repeated assignments neither
                // repaint nor raise ForeColorChanged.
                if (r != _role) { _role = r; Invalidate(); OnForeColorChanged(EventArgs.Empty); }
            }
        }

        protected override void OnTextChanged(EventArgs e)
        {
            // The fade restarts from 0.25 with zero velocity toward 1. Paint mixes from background
            // to foreground by this value, so new text appears at a quarter strength and eases in.
            // Without animation, or when hidden, the text just switches.
            if (FadeOnChange && Anim.Enabled && Visible) { _fade.Value = 0.25; _fade.Velocity = 0; _fade.Set(1); }
            Invalidate();
            base.OnTextChanged(e);
            // Screen readers are told the name changed. Any exception from the notification is
            // swallowed.
            try { if (IsHandleCreated) AccessibilityNotifyClients(AccessibleEvents.NameChange, -1); } catch { }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // The whole client area is filled first because AllPaintingInWmPaint with UserPaint
            // leaves no separate background erase.
            Color bg = Surface != null ? Surface() : (Parent != null ? Parent.BackColor : UI.Bg);
            using (SolidBrush b = new SolidBrush(bg)) g.FillRectangle(b, ClientRectangle);
            Color fg = UI.Mix(bg, ForeColor, _fade.Value);
            Rectangle tr = ClientRectangle;
            if (Icon != Ico.None)
            {
                int s = UI.S(14);
                g.PixelOffsetMode = PixelOffsetMode.Half;
                Icons.Draw(g, Icon, new RectangleF(0, (Height - s) / 2F, s, s), fg);
                // The icon takes a square at the left edge and the text rectangle starts after it
                // plus a gap.
                tr = new Rectangle(s + UI.S(6), 0, Width - s - UI.S(6), Height);
            }
            TextFormatFlags f = TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter
                              | (Centered ? TextFormatFlags.HorizontalCenter : TextFormatFlags.Left);
            // Wrap replaces the flags entirely, dropping SingleLine and VerticalCenter, so wrapped
            // text is top-aligned and breaks at words.
            if (Wrap) f = (Centered ? TextFormatFlags.HorizontalCenter : TextFormatFlags.Left) | TextFormatFlags.Top | TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis;
            UI.Text(g, Text, UI.F(FontPx, Semibold), tr, fg, f);
        }
    }

    /// <summary>The one display-pair dropdown: capsule + custom menu (combo selection model).</summary>
    internal class MenuPicker : PControl
    {
        public event EventHandler SelectedChanged;
        /// <summary>
        /// Assigning Items directly does not clamp the selection; SetItems does.
        /// </summary>
        public List<string> Items = new List<string>();
        /// <summary>
        /// This is the index of the item that gets a separator above it. A value of 0 or -1 adds
        /// none.
        /// </summary>
        public int SeparatorBefore = -1;
        public bool AlignRight;
        private int _sel = -1;
        private RectangleF _capsule;

        public MenuPicker()
        {
            AccessibleRole = AccessibleRole.ComboBox;
            TabStop = true;
        }
        public int SelectedIndex
        {
            get { return _sel; }
            // The setter neither range-checks nor raises SelectedChanged; only Pick does both. An
            // out-of-range index shows as empty text.
            set { _sel = value; Invalidate(); }
        }
        public string SelectedText { get { return _sel >= 0 && _sel < Items.Count ? Items[_sel] : ""; } }
        public override string AccValue { get { return SelectedText; } }
        public override string AccAction { get { return "Open"; } }

        public void SetItems(IEnumerable<string> items)
        {
            Items = new List<string>(items);
            // The selection is kept by index and clamped to the new list without raising events.
            // For example, index 4 with a new 3-item list becomes 2, -1 with any items becomes 0,
            // and an empty list gives -1.
            if (_sel < 0 && Items.Count > 0) _sel = 0;
            if (_sel >= Items.Count) _sel = Items.Count - 1;
            Invalidate();
        }

        private void Pick(int idx)
        {
            // Out-of-range and unchanged indices are ignored, so Up on the first item or Down on
            // the last does nothing and raises no event.
            if (idx < 0 || idx >= Items.Count || idx == _sel) return;
            _sel = idx;
            Invalidate();
            try { if (IsHandleCreated) AccessibilityNotifyClients(AccessibleEvents.ValueChange, -1); } catch { }
            if (SelectedChanged != null) SelectedChanged(this, EventArgs.Empty);
        }

        protected override void Activate() { ShowMenu(); }
        protected override bool IsInputKey(Keys keyData)
        {
            Keys k = keyData & Keys.KeyCode;
            // Up and Down are claimed as input keys so they reach OnKeyDown instead of moving
            // focus.
            if (k == Keys.Up || k == Keys.Down) return true;
            return base.IsInputKey(keyData);
        }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            // F4 or Alt+Down opens the menu, while plain Down and Up step the selection directly
            // without opening it.
            if (Enabled && (e.KeyCode == Keys.F4 || (e.Alt && e.KeyCode == Keys.Down)))
            {
                e.Handled = true; ShowMenu();
            }
            else if (Enabled && e.KeyCode == Keys.Down) { e.Handled = true; Pick(_sel + 1); }
            else if (Enabled && e.KeyCode == Keys.Up) { e.Handled = true; Pick(_sel - 1); }
            else base.OnKeyDown(e);
        }

        private void ShowMenu()
        {
            if (!Enabled || Items.Count == 0) return;
            // A new menu is built on every open and disposed after it closes, so it always
            // reflects the current Items and selection.
            ContextMenuStrip cms = new ContextMenuStrip
            {
                Font = UI.F(14, false), ShowImageMargin = false, ShowCheckMargin = true,
                Renderer = new PMenuRenderer(), Padding = new Padding(UI.S(4)),
                BackColor = PMenuRenderer.MenuBg
            };
            for (int i = 0; i < Items.Count; i++)
            {
                // The index is copied so each Click handler captures its own value rather than the
                // shared loop variable.
                int idx = i;
                if (i == SeparatorBefore && i > 0) cms.Items.Add(new ToolStripSeparator());
                ToolStripMenuItem it = new ToolStripMenuItem(Items[i])
                {
                    Padding = new Padding(UI.S(2), UI.S(5), UI.S(8), UI.S(5)),
                    ForeColor = UI.Ink
                };
                it.Checked = (i == _sel);
                it.Click += (s2, e2) => Pick(idx);
                cms.Items.Add(it);
            }
            cms.HandleCreated += (s2, e2) =>
            {
                try
                {
                    // Window attribute 33 is set once the menu handle exists. Any failure is
                    // ignored and the menu keeps default corners.
                    int d = 2; // DWMWCP_ROUND
                    Native.DwmSetWindowAttribute(cms.Handle, 33, ref d, 4);
                }
                catch { }
            };
            cms.Closed += delegate
            {
                // Dispose is posted to run later, not inside the menu's own Closed event. Errors
                // from posting are ignored.
                try { BeginInvoke((Action)(() => cms.Dispose())); } catch { }
            };
            // The menu is measured before showing so it can be right-aligned to the capsule. The
            // capsule comes from the last paint and is empty before the first one.
            int w = cms.GetPreferredSize(Size.Empty).Width;
            int x = AlignRight ? (int)_capsule.Right - w : (int)_capsule.Left;
            cms.Show(this, new Point(x, Height + UI.S(4)));
            // When keyboard focus is shown, the checked item is preselected so arrow keys start
            // from the current choice.
            if (UI.KbFocus && cms.Items.Count > 0)
                foreach (ToolStripItem it in cms.Items)
                    if (it is ToolStripMenuItem m && m.Checked) { m.Select(); break; }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = Begin(e);
            Font f = UI.F(14, false);
            Size ts = UI.Measure(SelectedText, f);
            int pad = UI.S(12), chev = UI.S(14), gap = UI.S(8), inner = UI.S(6);
            // The capsule width is the text width plus padding, inner gap, chevron and trailing
            // gap, capped at Width - 1. For example, text 60 wide with spacings 12, 6, 14 and 8
            // gives 100.
            int capW = Math.Min(Width - 1, ts.Width + pad + inner + chev + gap);
            float cx = AlignRight ? Width - capW - 0.5F : 0.5F;
            // The rectangle is kept in a field so ShowMenu can position the dropdown under it.
            _capsule = new RectangleF(cx, 0.5F, capW, Height - 1F);
            float r = UI.Sf(9);
            double hov = HoverA.Value, pr = PressA.Value;
            Color fill = UI.Surface2;
            if (!UI.HighContrast)
            {
                // Hover and press each add up to 10% accent over the fill, so both at full give
                // 20%.
                fill = UI.Over(fill, UI.A(Color.FromArgb(255, UI.Accent), 0.10 * hov + 0.10 * pr));
                UI.FillRound(g, fill, _capsule, r);
                UI.StrokeRound(g, UI.Mix(UI.Hairline, UI.A(Color.FromArgb(255, UI.Accent), 0.55), hov * 0.8), _capsule, r, 1F);
            }
            else
            {
                // High contrast draws only an outline, switching to a 2px Highlight stroke once
                // hover passes halfway.
                UI.StrokeRound(g, hov > 0.5 ? SystemColors.Highlight : SystemColors.WindowText, _capsule, r, hov > 0.5 ? 2F : 1F);
            }
            Color ink = Enabled ? UI.Ink : UI.Ink3;
            UI.Text(g, SelectedText, f, new Rectangle((int)cx + pad, 0, capW - pad - inner - chev - gap, Height),
                ink, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            Icons.Draw(g, Ico.UpDown, new RectangleF(cx + capW - gap - chev, (Height - chev) / 2F, chev, chev),
                Enabled ? UI.Ink2 : UI.Ink3);
            if (ShowFocus) UI.FocusRing(g, _capsule, r, false);
        }
    }

    internal class PMenuRenderer : ToolStripRenderer
    {
        /// <summary>
        /// Dark mode without high contrast uses the raised color; every other mode uses the card
        /// color.
        /// </summary>
        public static Color MenuBg { get { return UI.Dark && !UI.HighContrast ? UI.Raised : UI.Card; } }
        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
        {
            using (SolidBrush b = new SolidBrush(MenuBg)) e.Graphics.FillRectangle(b, e.AffectedBounds);
        }
        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
        {
            using (Pen p = new Pen(UI.Over(MenuBg, UI.A(UI.Hairline, 1.4)))) e.Graphics.DrawRectangle(p, 0, 0, e.ToolStrip.Width - 1, e.ToolStrip.Height - 1);
        }
        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
        {
            Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias; g.PixelOffsetMode = PixelOffsetMode.Half;
            // Each item repaints the menu color first, so a previously selected item loses its
            // pill; the rounded highlight is drawn only for selected, enabled items.
            using (SolidBrush b = new SolidBrush(MenuBg)) g.FillRectangle(b, new Rectangle(Point.Empty, e.Item.Size));
            if (e.Item.Selected && e.Item.Enabled)
                UI.FillRound(g, UI.HighContrast ? SystemColors.Highlight : UI.Over(MenuBg, UI.Tint),
                    new RectangleF(1, 0.5F, e.Item.Width - 2, e.Item.Height - 1), UI.Sf(7));
        }
        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            // Selected items take the on-tint color so text stays readable over the highlight
            // pill.
            e.TextColor = e.Item.Selected && e.Item.Enabled ? UI.OnTint : UI.Ink;
            base.OnRenderItemText(e);
        }
        protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e)
        {
            Rectangle r = e.ImageRectangle; int s = UI.S(14);
            // The check glyph is centered in the check rectangle; it switches to the on-tint color
            // only when the item is selected in high contrast.
            Icons.Draw(e.Graphics, Ico.Check, new RectangleF(r.X + (r.Width - s) / 2F, r.Y + (r.Height - s) / 2F, s, s),
                e.Item.Selected && UI.HighContrast ? UI.OnTint : UI.AccentInk);
        }
        protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
        {
            using (SolidBrush b = new SolidBrush(MenuBg)) e.Graphics.FillRectangle(b, new Rectangle(Point.Empty, e.Item.Size));
            int y = e.Item.Height / 2;
            using (Pen p = new Pen(UI.Over(MenuBg, UI.Hairline)))
                e.Graphics.DrawLine(p, UI.S(8), y, e.Item.Width - UI.S(8), y);
        }
    }

    /// <summary>Double-buffered, user-painted panel that reports changes of its requested visibility.</summary>
    internal class BufferedPanel : Panel
    {
        /// <summary>
        /// This tracks the last value requested through Visible, which can differ from actual
        /// visibility while an ancestor is hidden.
        /// </summary>
        public bool WantVisible = true;
        public Action VisibilityRequested;
        public BufferedPanel()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }
        protected override void SetVisibleCore(bool value)
        {
            // The change is detected before storing the new value, so the callback runs only when
            // the request actually changes, and only after the base call has applied it.
            bool pending = WantVisible != value;
            WantVisible = value;
            base.SetVisibleCore(value);
            // Ask the host to reflow whenever the requested visibility changes.
            if (pending && VisibilityRequested != null) VisibilityRequested();
        }
    }

    /// <summary>Elevated stage-page container: card fill, soft shadow, hairline, continuous radius.</summary>
    internal class Card : BufferedPanel
    {
        public int Radius = 16;
        /// <summary>Bottom inset so the soft shadow halo has room to breathe instead of being clipped.</summary>
        public static int ShadowRoom { get { return UI.S(8); } }
        /// <summary>
        /// These y values are client pixels. Each is drawn half a pixel down and inset 18 scaled
        /// units from both sides.
        /// </summary>
        public int[] Lines;   // hairline ys for stage separators
        public Card() { BackColor = UI.Bg; }
        /// <summary>The card's own fill; the drop zone tints it.</summary>
        protected virtual Color Fill { get { return UI.Card; } }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias; g.PixelOffsetMode = PixelOffsetMode.Half;
            // The page background is filled first so the corners outside the rounded shape and the
            // shadow room match the surroundings.
            using (SolidBrush b = new SolidBrush(UI.Bg)) g.FillRectangle(b, ClientRectangle);
            // The card shape stops ShadowRoom above the bottom edge, leaving that strip for the
            // shadow drawn below it.
            RectangleF r = new RectangleF(0.5F, 0.5F, Width - 1F, Height - 1F - ShadowRoom);
            float rr = UI.Sf(Radius);
            UI.SoftShadow(g, r, rr, 1.0);
            UI.FillRound(g, Fill, r, rr);
            UI.StrokeRound(g, UI.Hairline, r, rr, 1F);
            if (Lines != null)
                using (Pen p = new Pen(UI.Hairline))
                    foreach (int y in Lines) g.DrawLine(p, UI.S(18), y + 0.5F, Width - UI.S(18), y + 0.5F);
        }
    }

    /// <summary>One target option: radio row with title + support line.</summary>
    internal class ModeRow
    {
        public Mode Mode;
        public readonly string Title;
        public readonly string Desc;
        public bool Selected;
        public event EventHandler Picked;
        internal ModeList Owner;
        /// <summary>
        /// ModeRow is not a control, so redraw requests go to the owning list's Sync; without an
        /// owner this does nothing.
        /// </summary>
        public void Invalidate()
        {
            // Rows participate in the list Sync pass: they cannot become available/selected independently of their visual list.
            if (Owner != null) Owner.Sync();
        }
        /// <summary>
        /// Picked is raised only while the row is both available and enabled.
        /// </summary>
        internal void RaisePicked() { if (_available && _enabled && Picked != null) Picked(this, EventArgs.Empty); }
        private bool _available = true, _enabled = true;
        /// <summary>
        /// Both setters call Invalidate even when the value is unchanged, so each assignment
        /// triggers a full Sync.
        /// </summary>
        public bool Available { get { return _available; } set { _available = value; Invalidate(); } }
        public bool Enabled { get { return _enabled; } set { _enabled = value; Invalidate(); } }
        public ModeRow(Mode mode, string title, string desc) { Mode = mode; Title = title; Desc = desc; }
        public bool ShowSeparator = true;
    }
}
