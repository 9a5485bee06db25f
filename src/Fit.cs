/*
 * Keeps WinForms windows usable when resized, by one of two means. Enable sets anchors once:
 * grids, lists, trees, multiline text boxes and scrolling panels stretch on all sides, top-level
 * buttons near the right or bottom edge follow that edge, and controls lying under a stretching
 * control move down with the bottom. ScaleToFit instead records each control's bounds, font size
 * and grid sizes in static dictionaries keyed by the control. It then rescales them by one
 * width-based factor on Resize, Activated and Shown, and once more 350 ms after Shown. Every pass
 * starts from the recorded values, so rounding does not build up.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Data.Odbc;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Collections.Generic;

namespace FenlaLor
{
    // 界面大小自适应: 窗口缩到小时, 字与表格列等比缩小, 按钮与各栏不再互相盖住,
    // 底栏/上栏的按钮贴着窗口边继续挂在右边. 只管界面, 不碰数据与流程.
    static class Fit
    {
        public static void Enable(Form f)
        {
            if (f == null) return;
            try
            {
                f.FormBorderStyle = FormBorderStyle.Sizable;
                f.MaximizeBox = true;
                if (f.MinimumSize.Width < 320 || f.MinimumSize.Height < 200) f.MinimumSize = new Size(320, 200);
                // Must run before the loop below, which looks for the Top|Bottom anchors that
                // Attach gives to stretching controls; only top-level controls are passed with
                // direct = true.
                foreach (Control c in f.Controls) Attach(f, c, true);
                // A control whose middle lies under a growing grid or log moves down with the
                // bottom edge, so the grid does not grow over it.
                foreach (Control c in f.Controls)
                    foreach (Control g in f.Controls)
                        if (g != c && g.Dock == DockStyle.None && c.Dock == DockStyle.None
                            && (g.Anchor & (AnchorStyles.Top | AnchorStyles.Bottom)) == (AnchorStyles.Top | AnchorStyles.Bottom)
                            && (c.Anchor & AnchorStyles.Bottom) == 0 && c.Top + c.Height / 2 >= g.Bottom
                            && c.Left < g.Right && g.Left < c.Right)
                            c.Anchor = (c.Anchor & ~AnchorStyles.Top) | AnchorStyles.Bottom;
            }
            catch { }
        }

        /// <summary>
        /// Anchors one control, then recurses with direct = false, so buttons nested in panels keep
        /// their own anchors while nested grids still stretch. The recursion sits outside the try,
        /// so children are visited even if this control threw.
        /// </summary>
        static void Attach(Form f, Control c, bool direct)
        {
            if (c == null) return;
            try
            {
                bool fill = (c is DataGridView) || (c is ListView) ||
                            (c is TextBox && ((TextBox)c).Multiline) ||
                            (c is Panel && ((Panel)c).AutoScroll) || (c is TreeView);
                if (fill && c.Dock == DockStyle.None)
                {
                    c.Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right | AnchorStyles.Bottom;
                }
                else if (direct && c is Button)
                {
                    AnchorStyles a = c.Anchor;
                    // Example: in a 720-wide client a button with Right 706 passes 706 >= 620 and
                    // gains Right. Left is not cleared, so with the default Top|Left anchor the
                    // button widens with the form.
                    if (c.Right >= f.ClientSize.Width - 100) a |= AnchorStyles.Right;
                    // Top is swapped for Bottom so the button moves down instead of stretching; a
                    // button whose Bottom is 444 in a 470-high client passes 444 >= 370.
                    if (c.Bottom >= f.ClientSize.Height - 100 && (a & AnchorStyles.Bottom) == 0) a = (a & ~AnchorStyles.Top) | AnchorStyles.Bottom;
                    c.Anchor = a;
                }
            }
            catch { }
            if (c.HasChildren)
            {
                foreach (Control ch in c.Controls) Attach(f, ch, false);
            }
        }

        static readonly Dictionary<Form, Size> _fdes = new Dictionary<Form, Size>();
        /// <summary>
        /// Bounds, font sizes and the grid sizes below hold the values first captured; Capture
        /// never overwrites an entry, so they stay the baseline for every later pass.
        /// </summary>
        static readonly Dictionary<Control, Rectangle> _fb = new Dictionary<Control, Rectangle>();
        static readonly Dictionary<Control, float> _ff = new Dictionary<Control, float>();
        static readonly Dictionary<DataGridView, int[]> _fcols = new Dictionary<DataGridView, int[]>();
        static readonly Dictionary<DataGridView, int> _frh = new Dictionary<DataGridView, int>();
        static readonly Dictionary<DataGridView, int> _fhh = new Dictionary<DataGridView, int>();
        /// <summary>
        /// Forms already hooked, so a repeated ScaleToFit call rescales at once instead of adding a
        /// second set of handlers.
        /// </summary>
        static readonly HashSet<Form> _fhooked = new HashSet<Form>();

        /// <summary>
        /// Can be called again after adding controls: the design size is replaced, Capture records
        /// only the new controls, and the else branch rescales immediately.
        /// </summary>
        public static void ScaleToFit(Form f, int designW, int designH)
        {
            if (f == null) return;
            try
            {
                f.FormBorderStyle = FormBorderStyle.Sizable;   // 可变大小
                f.MaximizeBox = true;
                f.MinimumSize = new Size(320, 200);
                _fdes[f] = new Size(designW, designH);
                Capture(f);
                if (!_fhooked.Contains(f))
                {
                    _fhooked.Add(f);
                    f.Resize += delegate { ApplyScale(f); };
                    f.Activated += delegate { ApplyScale(f); };
                    f.Shown += delegate
                    {
                        ApplyScale(f);
                        // One-shot timer: its Tick stops and disposes it, then runs a second
                        // scaling pass 350 ms after Shown.
                        try { var tm = new System.Windows.Forms.Timer { Interval = 350 }; tm.Tick += delegate { tm.Stop(); tm.Dispose(); ApplyScale(f); }; tm.Start(); } catch { }
                    };
                }
                else ApplyScale(f);                            // called again: scale the controls added since
            }
            catch { }
        }

        static void Capture(Control c)
        {
            try
            {
                if (!_fb.ContainsKey(c)) _fb[c] = c.Bounds;
                try { if (!_ff.ContainsKey(c)) _ff[c] = c.Font.Size; } catch { }
                var g = c as DataGridView;
                if (g != null && !_fcols.ContainsKey(g))
                {
                    // Widths are kept by column index; columns added after capture have no entry,
                    // and WalkScale stops at the shorter of the two counts.
                    var cols = new int[g.Columns.Count];
                    for (int i = 0; i < g.Columns.Count; i++) cols[i] = g.Columns[i].Width;
                    _fcols[g] = cols; _frh[g] = g.RowTemplate.Height; _fhh[g] = g.ColumnHeadersHeight;
                }
            }
            catch { }
            if (c.HasChildren) foreach (Control ch in c.Controls) Capture(ch);
        }

        // s = 实际可用宽度 / 设计宽度, 高度不参与
        static void ApplyScale(Form f)
        {
            try
            {
                Size des;
                if (!_fdes.TryGetValue(f, out des) || des.Width <= 0) return;
                int aw = 0;
                try { aw = Screen.FromControl(f).WorkingArea.Width; } catch { }
                if (aw <= 100) aw = f.ClientSize.Width;
                // Example: design width 1280, screen 1920 and a client 960 wide that is not
                // maximized give aw = 960 and s = 0.75; when maximized the screen width is used,
                // giving 1.5.
                if (f.WindowState != FormWindowState.Maximized && f.ClientSize.Width > 100) aw = Math.Min(aw, f.ClientSize.Width);
                float s = (float)aw / des.Width;
                // Factors outside (0.05, 8] are ignored, so controls keep the last applied scale.
                if (s <= 0.05f || s > 8f) return;
                WalkScale(f, s);
            }
            catch { }
        }

        static void WalkScale(Control parent, float s)
        {
            foreach (Control c in parent.Controls)
            {
                try
                {
                    Rectangle b;
                    bool rOn = (c.Anchor & AnchorStyles.Right) != 0, bOn = (c.Anchor & AnchorStyles.Bottom) != 0;
                    if (_fb.TryGetValue(c, out b))
                    {
                        if (c.Dock == DockStyle.None)
                        {
                            // Without Right or Bottom anchors, position and size both scale: (100,
                            // 40, 200, 32) at 0.75 becomes (75, 30, 150, 24). Otherwise only the
                            // size scales, at least 1 px, and the anchors place the control.
                            if (!rOn && !bOn) c.Bounds = new Rectangle((int)Math.Round(b.X * s), (int)Math.Round(b.Y * s), (int)Math.Round(b.Width * s), (int)Math.Round(b.Height * s));
                            else c.Size = new Size(Math.Max(1, (int)Math.Round(b.Width * s)), Math.Max(1, (int)Math.Round(b.Height * s)));
                        }
                        else if (c.Dock == DockStyle.Top || c.Dock == DockStyle.Bottom) c.Height = Math.Max(1, (int)Math.Round(b.Height * s));
                        else if (c.Dock == DockStyle.Left || c.Dock == DockStyle.Right) c.Width = Math.Max(1, (int)Math.Round(b.Width * s));
                    }
                    float oF;
                    if (_ff.TryGetValue(c, out oF))
                    {
                        float ns = oF * s; if (ns < 6f) ns = 6f;                 // 只缩放字号, 字体不变
                        // A new Font is made only when the size moves by more than 0.5 pt, so
                        // repeated events with nearly the same factor keep the current one.
                        if (Math.Abs(c.Font.Size - ns) > 0.5f) c.Font = new Font(c.Font.FontFamily, ns, c.Font.Style);
                    }
                    var g = c as DataGridView;
                    if (g != null)
                    {
                        int[] cols; int oRh, oHh;
                        if (_fcols.TryGetValue(g, out cols))
                            for (int i = 0; i < g.Columns.Count && i < cols.Length; i++) try
                            {
                                var mode = g.Columns[i].AutoSizeMode;          // 自动定宽的列, 宽度让表格自己算, 别硬写
                                if (mode == DataGridViewAutoSizeColumnMode.Fill || mode == DataGridViewAutoSizeColumnMode.AllCells) continue;
                                g.Columns[i].Width = Math.Max(20, (int)Math.Round(cols[i] * s));
                            }
                            catch { }
                        // Skipped when nothing was recorded or the value was 0; the floors are 12
                        // for rows and 16 for headers, so a 36 px row at 0.3 gives 11, raised to
                        // 12.
                        if (_frh.TryGetValue(g, out oRh) && oRh > 0) try { g.RowTemplate.Height = Math.Max(12, (int)Math.Round(oRh * s)); } catch { }
                        if (_fhh.TryGetValue(g, out oHh) && oHh > 0) try { g.ColumnHeadersHeight = Math.Max(16, (int)Math.Round(oHh * s)); } catch { }
                    }
                }
                catch { }
                if (c.HasChildren) WalkScale(c, s);
            }
        }
    }
}
