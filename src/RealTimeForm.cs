/*
 * Shows one day's sales in a window: a summary bar with day totals, a per-cashier grid with a
 * total row, an hourly grid and a sortable ticket list. The constructor builds the layout (a
 * table, then two nested split containers) and wires the date picker, query button, F5 and a
 * 30-second timer to Load. Load reads the chosen day through RtData, fills the summary and the
 * first two grids directly, and keeps the tickets in tkAll for RenderTickets. RenderTickets
 * re-sorts that cached list on each header click without reading the data again. Window size and
 * the outer splitter are restored through WinGeom when the window opens and saved under GeoKey
 * when it closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace FenlaLor
{
    // 实时数据: 当日汇总 + 收银员汇总 + 分时明细 (单数/总收入/客单价/现金/刷卡) + 今日小票流。
    // 上下区域可自由拖动分割线 (放大 小票/小时明细 看更多行)。
    internal class RealTimeForm : Form
    {
        private DateTimePicker dp;
        private Label lblSum, lblMsg;
        private DataGridView gCaj, gHour, gTickets;
        private CheckBox chkAuto;
        /// <summary>
        /// Assigned near the end of the constructor, after the checkbox handler that uses it is
        /// attached, so that handler has to tolerate null.
        /// </summary>
        private System.Windows.Forms.Timer auto;
        /// <summary>
        /// Key under which WinGeom restores and saves this window's size and splitter position.
        /// </summary>
        private const string GeoKey = "win_rt";

        public RealTimeForm()
        {
            Text = "实时数据";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(1020, 660);
            MinimumSize = new Size(780, 470);
            Font = new Font("Microsoft YaHei", 11F);
            MinimizeBox = false;
            // Only the window geometry is applied here; splitter positions are applied in Shown,
            // after layout has run.
            WinGeom.ApplyGeom(GeoKey, this);

            TableLayoutPanel root = new TableLayoutPanel();
            root.Dock = DockStyle.Fill;
            root.ColumnCount = 1; root.RowCount = 4;
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));  // 标题
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 44F));  // 日期 + 查询
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));  // 当日汇总
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));  // 收银明细 + 分时 + 小票
            Controls.Add(root);

            Label title = new Label();
            title.Text = "实时数据   VENTAS POR HORA";
            title.Font = new Font("Microsoft YaHei", 15F, FontStyle.Bold);
            title.ForeColor = ZcbTheme.Primary;
            title.Dock = DockStyle.Fill;
            title.TextAlign = ContentAlignment.MiddleCenter;
            root.Controls.Add(title, 0, 0);

            Panel barP = new Panel(); barP.Dock = DockStyle.Fill;
            root.Controls.Add(barP, 0, 1);
            Label lblDate = new Label(); lblDate.Text = "日期:"; lblDate.SetBounds(4, 7, 44, 30);
            barP.Controls.Add(lblDate);
            dp = new DateTimePicker();
            dp.Format = DateTimePickerFormat.Custom; dp.CustomFormat = "yyyy-MM-dd";
            dp.SetBounds(48, 7, 150, 30);
            // Changing the date reloads at once, so the query button only re-reads the same day.
            dp.ValueChanged += delegate { Load(); };
            barP.Controls.Add(dp);
            Button btnQuery = new Button(); btnQuery.Text = "查询"; btnQuery.SetBounds(206, 7, 90, 30);
            btnQuery.Click += delegate { Load(); };
            barP.Controls.Add(btnQuery);

            chkAuto = new CheckBox();
            chkAuto.Text = "自动刷新 (30 秒)";
            chkAuto.SetBounds(308, 9, 200, 26);
            chkAuto.CheckedChanged += delegate
            {
                // Guards the window before the timer exists; the box starts unchecked, so the
                // timer runs only after the user ticks it.
                if (auto == null) return;
                if (chkAuto.Checked) auto.Start(); else auto.Stop();
            };
            barP.Controls.Add(chkAuto);

            lblMsg = new Label(); lblMsg.SetBounds(516, 9, 480, 26);
            // Right anchoring keeps the status text against the right edge as the window is
            // resized.
            lblMsg.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            lblMsg.ForeColor = Color.FromArgb(120, 132, 150);
            lblMsg.TextAlign = ContentAlignment.MiddleRight;
            barP.Controls.Add(lblMsg);

            lblSum = new Label();
            lblSum.Dock = DockStyle.Fill;
            lblSum.TextAlign = ContentAlignment.MiddleCenter;
            lblSum.BackColor = Color.FromArgb(255, 233, 199);
            lblSum.Font = new Font("Microsoft YaHei", 12F, FontStyle.Bold);
            root.Controls.Add(lblSum, 0, 2);

            // 下半窗: 可上下拖动分割线。▲上 = 收银员汇总; ▼下 = 分时明细 + 小票流
            sp = new SplitContainer();
            sp.Dock = DockStyle.Fill;
            sp.Orientation = Orientation.Horizontal;   // 垂直分割 = 上下两块
            // Keeps the cashier pane's height fixed when the window is resized, so extra height
            // goes to the hourly and ticket panes.
            sp.FixedPanel = FixedPanel.Panel1;          // 拖动总分界, 窗口缩放时上半块需求不变
            sp.Panel1MinSize = 90; sp.Panel2MinSize = 90; sp.SplitterWidth = 8;
            root.Controls.Add(sp, 0, 3);

            // ▲上半窗: 收银员汇总
            gCaj = NewGrid();
            gCaj.Columns.Add("n", "收银员"); gCaj.Columns[0].Width = 200;
            gCaj.Columns.Add("t", "总单数"); gCaj.Columns[1].Width = 150;
            gCaj.Columns.Add("e", "现金"); gCaj.Columns[2].Width = 210;
            gCaj.Columns.Add("g", "刷卡"); gCaj.Columns[3].Width = 210;
            gCaj.Columns.Add("a", "总金额"); gCaj.Columns[4].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            // The grid is added before its Top-docked caption; WinForms docks the later-added
            // label first, so the caption takes the top strip and the grid fills the rest.
            sp.Panel1.Controls.Add(gCaj);
            Label lblCaj = new Label();
            lblCaj.Text = "收银员汇总（当日各收银员业绩）";
            lblCaj.Dock = DockStyle.Top; lblCaj.Height = 26;
            lblCaj.BackColor = Color.FromArgb(232, 238, 247);
            lblCaj.TextAlign = ContentAlignment.MiddleCenter;
            lblCaj.Font = new Font("Microsoft YaHei", 11F, FontStyle.Bold);
            lblCaj.ForeColor = ZcbTheme.Primary;
            sp.Panel1.Controls.Add(lblCaj);

            // ▼下半窗: 分时明细(顶部) + 小票流(底部), 自设可拖分割线
            SplitContainer spHour = new SplitContainer();
            spHour.Dock = DockStyle.Fill;
            spHour.Orientation = Orientation.Horizontal;
            spHour.Panel1MinSize = 60; spHour.Panel2MinSize = 60; spHour.SplitterWidth = 6;
            sp.Panel2.Controls.Add(spHour);

            gHour = NewGrid();
            gHour.Columns.Add("h", "小时"); gHour.Columns[0].Width = 120;
            gHour.Columns.Add("t", "单数"); gHour.Columns[1].Width = 130;
            gHour.Columns.Add("a", "总收入"); gHour.Columns[2].Width = 200;
            gHour.Columns.Add("k", "客单价"); gHour.Columns[3].Width = 180;
            gHour.Columns.Add("e", "现金"); gHour.Columns[4].Width = 180;
            gHour.Columns.Add("g", "刷卡"); gHour.Columns[5].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            spHour.Panel1.Controls.Add(gHour);
            Label lblHr = new Label();
            lblHr.Text = "分时明细（每小时 单数 / 总收入 / 客单价 / 现金 / 刷卡）";
            lblHr.Dock = DockStyle.Top; lblHr.Height = 26;
            lblHr.BackColor = Color.FromArgb(232, 238, 247);
            lblHr.TextAlign = ContentAlignment.MiddleCenter;
            lblHr.Font = new Font("Microsoft YaHei", 11F, FontStyle.Bold);
            lblHr.ForeColor = ZcbTheme.Primary;
            spHour.Panel1.Controls.Add(lblHr);

            gTickets = NewGrid();
            // 每列可点列头排序 (再点=正负序); 双击打开单据明细 (TicketDetailForm)
            gTickets.Columns.Add("doc", "单号"); gTickets.Columns[0].Width = 200;
            gTickets.Columns.Add("hora", "时间"); gTickets.Columns[1].Width = 110;
            gTickets.Columns.Add("caj", "收银员"); gTickets.Columns[2].Width = 150;
            gTickets.Columns.Add("tipo", "类型"); gTickets.Columns[3].Width = 110;
            gTickets.Columns.Add("pago", "支付"); gTickets.Columns[4].Width = 130;
            gTickets.Columns.Add("tot", "金额"); gTickets.Columns[5].Width = 150;
            gTickets.Columns.Add("cant", "件数"); gTickets.Columns[6].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            gTickets.Columns[3].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            gTickets.Columns[4].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            gTickets.Columns[0].DefaultCellStyle.ForeColor = ZcbTheme.Primary;
            gTickets.Columns[0].DefaultCellStyle.Font = new Font("Microsoft YaHei", 11F, FontStyle.Bold);
            spHour.Panel2.Controls.Add(gTickets);
            Label lblT = new Label();
            lblT.Text = "小票流（当天每单 单号 / 时间 / 收银员 / 类型 / 支付 / 金额 / 件数, 双击看明细）";
            lblT.Dock = DockStyle.Top; lblT.Height = 26;
            lblT.BackColor = Color.FromArgb(232, 238, 247);
            lblT.TextAlign = ContentAlignment.MiddleCenter;
            lblT.Font = new Font("Microsoft YaHei", 11F, FontStyle.Bold);
            lblT.ForeColor = ZcbTheme.Primary;
            spHour.Panel2.Controls.Add(lblT);

            // Clicking the current sort column flips its direction. Clicking a new column starts
            // text columns (cashier, type, payment) ascending and the others descending. Example:
            // first click on amount sorts largest first, a second click sorts smallest first.
            gTickets.ColumnHeaderMouseClick += delegate(object s, DataGridViewCellMouseEventArgs e)
            {
                string[] cols = { "doc", "hora", "caj", "tipo", "pago", "tot", "cant" };
                // Indices outside the seven known columns, such as -1 from a header corner, are
                // ignored.
                if (e.ColumnIndex < 0 || e.ColumnIndex >= cols.Length) return;
                string k = cols[e.ColumnIndex];
                if (tkSrt == k) tkDesc = !tkDesc;
                else { tkSrt = k; tkDesc = !(k == "caj" || k == "tipo" || k == "pago"); }
                RenderTickets();
            };
            gTickets.CellDoubleClick += delegate(object s, DataGridViewCellEventArgs e)
            {
                if (e.RowIndex < 0 || e.RowIndex >= gTickets.Rows.Count) return;
                // 按 Cells[0] (单号列) 取单号, 与当前选中的单元格无关
                string doc = Convert.ToString(gTickets.Rows[e.RowIndex].Cells[0].Value);
                // A null cell converts to an empty string and opens no dialog.
                if (doc != "")
                    using (TicketDetailForm f = new TicketDetailForm(doc))
                        f.ShowDialog(this);
            };

            auto = new System.Windows.Forms.Timer();
            // 30000 ms, matching the 30 seconds in the checkbox text.
            auto.Interval = 30000;
            auto.Tick += delegate { Load(); };

            // Only the outer splitter is saved; the inner hourly/ticket splitter is not passed.
            FormClosing += delegate(object s, FormClosingEventArgs e) { WinGeom.Save(GeoKey, this, sp); };
            // With KeyPreview, Esc and F5 reach the form even while a grid has focus.
            KeyPreview = true;
            KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; Close(); return; }
                if (e.KeyCode == Keys.F5) { e.SuppressKeyPress = true; Load(); }
            };
            FormClosed += delegate
            {
                // Stops the timer so no further Tick calls Load after the form is gone.
                if (auto != null) auto.Stop();
            };
            Shown += delegate
            {
                // 分割线位置与首次读取延后一拍 (BeginInvoke), 等窗口布局完成后再执行
                BeginInvoke((Action)delegate
                {
                    WinGeom.ApplySplits(GeoKey, sp);
                    // Sets the outer splitter to 155 px when no split value is stored under
                    // win_rt_split.
                    if (Db.IniGet("win_rt_split") == "") WinGeom.SetSplit(sp, 155);
                    Load();
                });
            };
            Fit.Enable(this);
        }

        /// <summary>
        /// Shared setup for all three grids: read-only, single full-row selection, no row headers,
        /// fixed 30 px rows.
        /// </summary>
        private static DataGridView NewGrid()
        {
            DataGridView g = new DataGridView();
            g.Dock = DockStyle.Fill;
            g.AllowUserToAddRows = false; g.RowHeadersVisible = false;
            g.MultiSelect = false; g.ReadOnly = true; g.AllowUserToResizeRows = false;
            g.Font = new Font("Microsoft YaHei", 11F);
            g.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            g.RowTemplate.Height = 30;
            g.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            return g;
        }

        /// <summary>
        /// Reloads every section for the picked date. The day totals come back as out parameters of
        /// the same RtData.Hours call that returns the hourly rows.
        /// </summary>
        private void Load()
        {
            string dy = dp.Value.ToString("yyyy-MM-dd");
            // The wait cursor covers the three data calls and is reset before the status text is
            // written.
            Cursor = Cursors.WaitCursor;
            lblMsg.Text = "读取中…";
            long nCnt; decimal nTot, nEf, nTg;
            string errH, errC, errT;
            List<RtData.HourRow> hs = RtData.Hours(dy, out nCnt, out nTot, out nEf, out nTg, out errH);
            List<RtData.CashierRow> cs = RtData.Cashiers(dy, out errC);
            // Zero tickets gives a ticket average of 0 instead of a division by zero; for example,
            // 1500 over 30 tickets gives 50.
            decimal avgDay = nCnt > 0 ? nTot / nCnt : 0;
            lblSum.Text = dy + "    总收入：" + Util.Money(nTot) + "    总单数：" + nCnt + "    客单价：" + Util.Money(avgDay)
                + "    现金：" + Util.Money(nEf) + "    刷卡：" + Util.Money(nTg);

            // 收银员汇总 (含合计行)
            gCaj.Rows.Clear();
            // These sums come from the cashier rows themselves, separately from the day totals
            // shown in lblSum.
            long sumTk = 0; decimal sumEf = 0, sumTg = 0, sumAmt = 0;
            foreach (RtData.CashierRow c in cs)
            {
                gCaj.Rows.Add(c.Name, c.Tk, Util.Money(c.Ef), Util.Money(c.Tg), Util.Money(c.Amt));
                sumTk += c.Tk; sumEf += c.Ef; sumTg += c.Tg; sumAmt += c.Amt;
            }
            // The total row is added only when at least one cashier row exists.
            if (cs.Count > 0)
                gCaj.Rows.Add("合计", sumTk, Util.Money(sumEf), Util.Money(sumTg), Util.Money(sumAmt));
            // Resets the base cell colour each time the grid is reloaded.
            gCaj.DefaultCellStyle.BackColor = Color.White;

            gHour.Rows.Clear();
            foreach (RtData.HourRow h in hs)
            {
                // Per-hour average with the same zero guard; 300 over 12 tickets gives 25.
                decimal avg = h.Tk > 0 ? h.Amt / h.Tk : 0;
                // The hour label is the hour value with ":00" appended.
                gHour.Rows.Add(h.Hour + ":00", h.Tk, Util.Money(h.Amt), Util.Money(avg),
                    Util.Money(h.Ef), Util.Money(h.Tar));
            }
            // With no hourly data, one dash row with zeros is shown so the grid is not left empty.
            if (hs.Count == 0)
                gHour.Rows.Add("—", "0", Util.Money(0), Util.Money(0), Util.Money(0), Util.Money(0));

            // The ticket list is cached in tkAll so header clicks can re-sort it without reading
            // it again.
            tkAll = RtData.Tickets(dy, out errT);
            RenderTickets();

            Cursor = Cursors.Default;
            // 读库失败时明示, 不再静默显示 0 充当 "没有数据"
            string es = "";
            if (errH != "") es += " 分时:" + errH;
            if (errC != "") es += " 收银员:" + errC;
            // Shows the update time, followed by any hourly or cashier read error after a ★
            // marker.
            lblMsg.Text = "更新于 " + DateTime.Now.ToString("HH:mm:ss") + (es == "" ? "" : "  ★ " + es);
        }

        // 小票流可点列头排序(箭头 ▲▼) — 重排已加载行 (纯表现层, 双击取的单号不变)
        // 数值: 单号 / 金额 / 件数; 文本: 时间 / 收银员 / 类型 / 支付
        private List<RtData.TicketRow> tkAll = new List<RtData.TicketRow>();
        /// <summary>
        /// The sort starts on ticket number, descending.
        /// </summary>
        private string tkSrt = "doc";
        private bool tkDesc = true;
        /// <summary>
        /// Assigned in the constructor; used again by the deferred split setup in Shown and by the
        /// save on closing.
        /// </summary>
        private SplitContainer sp;

        private void RenderTickets()
        {
            // Sorting a copy leaves tkAll untouched, so each render starts again from the loaded
            // order.
            List<RtData.TicketRow> view = new List<RtData.TicketRow>(tkAll);
            Comparison<RtData.TicketRow> cmp;
            switch (tkSrt)
            {
                case "hora": cmp = delegate(RtData.TicketRow a, RtData.TicketRow b) { return string.Compare(a.Hora, b.Hora, StringComparison.Ordinal); }; break;
                case "caj": cmp = delegate(RtData.TicketRow a, RtData.TicketRow b) { return string.Compare(a.Caj, b.Caj, StringComparison.Ordinal); }; break;
                // Type and payment sort by their display names, the same text shown in the grid,
                // so the order matches what the user sees.
                case "tipo": cmp = delegate(RtData.TicketRow a, RtData.TicketRow b) { return string.Compare(RtData.TipoName(a.PU), RtData.TipoName(b.PU), StringComparison.Ordinal); }; break;
                case "pago": cmp = delegate(RtData.TicketRow a, RtData.TicketRow b) { return string.Compare(RtData.PagoName(a.Pago), RtData.PagoName(b.Pago), StringComparison.Ordinal); }; break;
                case "tot": cmp = delegate(RtData.TicketRow a, RtData.TicketRow b) { return a.Tot.CompareTo(b.Tot); }; break;
                case "cant": cmp = delegate(RtData.TicketRow a, RtData.TicketRow b) { return a.Cant.CompareTo(b.Cant); }; break;
                default:
                    cmp = delegate(RtData.TicketRow a, RtData.TicketRow b)
                    {
                        // Ticket numbers are compared as numbers, so 998 sorts before 1002, which
                        // plain text order would reverse. A number that does not parse counts as
                        // 0.
                        long x, y; long.TryParse(a.Doc, out x); long.TryParse(b.Doc, out y);
                        return x.CompareTo(y);
                    };
                    break;
            }
            // List.Sort is unstable, so rows with equal keys may come out in any order.
            view.Sort(cmp);
            // Descending order is the ascending sort reversed.
            if (tkDesc) view.Reverse();
            string[] cols = { "doc", "hora", "caj", "tipo", "pago", "tot", "cant" };
            string[] names = { "单号", "时间", "收银员", "类型", "支付", "金额", "件数" };
            // Rebuilds every header so only the active column carries an arrow: ▼ for descending,
            // ▲ for ascending.
            for (int i = 0; i < cols.Length; i++)
                gTickets.Columns[i].HeaderText = names[i] + (tkSrt == cols[i] ? (tkDesc ? " ▼" : " ▲") : "");
            // Rows are rebuilt in full from the sorted copy on every render.
            gTickets.Rows.Clear();
            foreach (RtData.TicketRow t in view)
                gTickets.Rows.Add(t.Doc, t.Hora, t.Caj, RtData.TipoName(t.PU), RtData.PagoName(t.Pago), Util.Money(t.Tot), Store.QtyNum(t.Cant));
        }
    }
}
