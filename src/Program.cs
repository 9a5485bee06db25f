/*
 * Provides a Windows Forms window for supplier accounts. It shows a per-supplier summary and a
 * document list over a chosen period, and it records payments, manual debts and returns, credit
 * terms, settling, cancelling, in-place edits and exports. The filter combos feed WhereDate and
 * WhereProv, whose fragments LoadSummary and LoadDetail append to each branch of their UNION
 * queries. Reload runs both after every filter change or write. The summary leaves the current
 * debt in _curOwe for the payment helpers. Detail rows keep the supplier id in Tag and fixed
 * column positions that the edit, delete, settle and export methods read back.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Text;
using System.Windows.Forms;

namespace FenlaLor
{
    /// <summary>
    /// 供应商欠款/还款模块（独立窗体）。
    /// 拿货记一笔 compra（金额 = 发票总额），还款记一笔 pago（金额 = 实际转账）。
    /// 欠款 = 进货 - 折扣 - 已付 - 退货。
    /// </summary>
    internal class ProvFinanceForm : Form
    {
        /// <summary>
        /// The main filter combos. cbYear holds an "all years" item at index 0 followed by the
        /// years, and cbMonth an "all year" item at index 0 followed by the months. So a month's
        /// SelectedIndex equals its month number, and index 0 always means no restriction.
        /// </summary>
        private ComboBox cbProv, cbYear, cbMonth;
        private ComboBox cbToYear;          // 开启区间后的结束年（默认当前年）
        private ComboBox cbToMonth;         // 开启区间后的结束月（默认当前月）
        /// <summary>
        /// Chooses what SavePayment inserts. Index 0 is a document-less payment, index 1 a manual
        /// debt (a compra row) and index 2 a manual return header. The button text and placeholders
        /// follow the index through its SelectedIndexChanged handler.
        /// </summary>
        private ComboBox cbPayKind;
        /// <summary>
        /// Holds the credit-term reminder built by BuildDueNotice; LoadSummary hides it whenever
        /// that text comes back empty.
        /// </summary>
        private Label lblDue;
        private Button btnSettle, btnSpan;
        /// <summary>
        /// True only while the end-year combo is visible. RangeBeg, RangeEndExclusive and
        /// RangeLabel switch from the single year/month view to the from-to range whenever this
        /// holds.
        /// </summary>
        private bool SpanOn { get { return cbToYear != null && cbToYear.Visible; } }
        /// <summary>
        /// gSum gets one row per supplier plus a total row. gDetail gets one row per document or
        /// ledger entry, with fixed column positions that many methods below read by index.
        /// </summary>
        private DataGridView gSum, gDetail;
        private Label lblKpi;
        private DateTimePicker dtPay;
        private TextBox tbPayAmt, tbPayNote;
        private Button btnPay, btnExport, btnPayFull, btnPayRound, btnExportSel, btnCancelDebt;
        private Label lblPayHint;
        /// <summary>
        /// Debt total from the last summary load, summed over every row shown. FillPayAmount and
        /// UpdatePayHint read it, so it is only current after LoadSummary has run for the present
        /// filters.
        /// </summary>
        private decimal _curOwe = 0;
        private decimal _oldAmt = 0;        // 明细金额格编辑前的值（按它定位手工欠款行）
        /// <summary>
        /// Index of the detail row under the last right-click, or -1 when none. BuildRowMenu,
        /// IsManualRow and DeleteManualRow all read it, and DeleteManualRow resets it after a
        /// successful delete.
        /// </summary>
        private int ctxRow = -1;

        /// <summary>
        /// Kept parallel to cbProv.Items: entry i is the [id, display name] pair for combo item i.
        /// The all-suppliers entry with id "0" sits at index 0, so any rebuild must clear and
        /// refill both lists together.
        /// </summary>
        private List<string[]> _provs = new List<string[]>();
        private List<string[]> _allProvs = new List<string[]>(); // 缓存全量供应商，打字过滤用
        /// <summary>
        /// Set while the bill dialog writes one of its own textboxes from code. The TextChanged
        /// handlers check it and skip their recomputation, so values don't bounce between the
        /// percentage, discount and payment boxes.
        /// </summary>
        private bool _syncing = false;

        /// <summary>
        /// Builds the top filter bar, the bottom entry bar and the two split grids, and wires every
        /// filter change to Reload. No data is read here; the first load waits for the Load event
        /// at the end.
        /// </summary>
        public ProvFinanceForm()
        {
            Text = "供应商财务 · Finanzas Proveedor";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(1180, 720);
            Font = new Font("Microsoft YaHei", 10.5f);
            MinimizeBox = false;
            BackColor = Color.White;

            // ---------- 顶部筛选 ----------
            var top = new Panel { Dock = DockStyle.Top, Height = 118, BackColor = Color.White, Padding = new Padding(12, 10, 12, 6) };
            var lblProv = MkLabel("供应商 / Proveedor", 12, 8);
            // Editable combo with autocomplete. Typing raises TextUpdate, which narrows the item
            // list through FilterProv. Choosing an item or pressing Enter reloads for whatever
            // item is then selected.
            cbProv = new ComboBox { Left = 12, Top = 28, Width = 300, DropDownStyle = ComboBoxStyle.DropDown,
                AutoCompleteMode = AutoCompleteMode.SuggestAppend, AutoCompleteSource = AutoCompleteSource.ListItems,
                Font = new Font("Microsoft YaHei", 10.5f) };
            cbProv.SelectedIndexChanged += (a, b) => Reload();
            cbProv.TextUpdate += (a, b) => FilterProv();
            // SuppressKeyPress keeps Enter from reaching the combo. The drop-down is closed first,
            // so the reload uses the current selection.
            cbProv.KeyDown += (s3, e3) => { if (e3.KeyCode == Keys.Enter) { e3.SuppressKeyPress = true; cbProv.DroppedDown = false; Reload(); } };

            var lblYear = MkLabel("年 / Ano", 326, 8);
            cbYear = new ComboBox { Left = 326, Top = 28, Width = 110, DropDownStyle = ComboBoxStyle.DropDownList };
            cbYear.Items.Add("全部年份 / Todo");
            // Adds ten years, counting down from next year to eight years back. Index 1 is next
            // year and index 2 the current year, which is why the default selection below is index
            // 2.
            for (int y = DateTime.Today.Year + 1; y >= DateTime.Today.Year - 8; y--) cbYear.Items.Add(y.ToString());
            cbYear.SelectedIndex = 2; // 当年
            cbYear.SelectedIndexChanged += (a, b) => Reload();

            var lblMonth = MkLabel("月 / Mes", 436, 8);
            cbMonth = new ComboBox { Left = 436, Top = 28, Width = 110, DropDownStyle = ComboBoxStyle.DropDownList };
            cbMonth.Items.Add("全年 / Todo");
            // Months are two-digit labels. Because index 0 is the all-year item, a month's index
            // equals its number: March is index 3.
            for (int m = 1; m <= 12; m++) cbMonth.Items.Add(m.ToString("00") + " 月");
            cbMonth.SelectedIndex = 0;
            cbMonth.SelectedIndexChanged += (a, b) => Reload();

            // —— 跨年区间：年 ~ ——
            cbToYear = new ComboBox { Left = 690, Top = 28, Width = 86, DropDownStyle = ComboBoxStyle.DropDownList, Visible = false };
            cbToMonth = new ComboBox { Left = 780, Top = 28, Width = 96, DropDownStyle = ComboBoxStyle.DropDownList, Visible = false };
            // The end-year list has no "all" item. It runs from next year down to six years back,
            // eight entries, so index 0 is next year and index 1 the current year.
            for (int y = DateTime.Today.Year + 1; y >= DateTime.Today.Year - 6; y--) cbToYear.Items.Add(y.ToString());
            cbToYear.SelectedIndex = 1; // 当年
            for (int m = 1; m <= 12; m++) cbToMonth.Items.Add(m.ToString("00") + " 月");
            // Defaults the end month to the current month. With no leading "all" item,
            // SelectedIndex + 1 is the month number, as RangeBeg and RangeEndExclusive compute it.
            cbToMonth.SelectedIndex = DateTime.Today.Month - 1;
            cbToYear.SelectedIndexChanged += (a, b) => Reload();
            cbToMonth.SelectedIndexChanged += (a, b) => Reload();
            // Starts hidden together with the two end combos. The span toggle finds it again by
            // comparing its text, so that text and the compared string must stay identical.
            var lblTo = new Label { Text = "~ 至", Left = 664, Top = 32, AutoSize = true, ForeColor = CMuted, Visible = false };
            top.Controls.AddRange(new Control[] { lblTo, cbToYear, cbToMonth });

            // —— 区间开关按钮（默认关 → 保持单月视图）——
            btnSpan = new Button { Text = "跨年区间", Left = 560, Top = 27, Width = 96, Height = 28, FlatStyle = FlatStyle.Flat, BackColor = CHead };
            btnSpan.FlatAppearance.BorderColor = CLine;
            btnSpan.Click += (a, b) =>
            {
                // Flips on the current visibility of cbToYear, which is also what SpanOn reads.
                // This way the range mode and the visible controls can't disagree.
                bool on = !cbToYear.Visible;  // 开关
                cbToYear.Visible = on;
                cbToMonth.Visible = on;
                // label between 一起显示/隐藏
                foreach (Control c in top.Controls)
                    if (c.Text == "~ 至") c.Visible = on;
                btnSpan.BackColor = on ? Color.FromArgb(220, 235, 255) : CHead;
                // Reload is needed because SpanOn changes what WhereDate and RangeLabel return,
                // even though no combo index changed.
                Reload();
            };

            var btnMonth = new Button { Text = "本月", Left = 560, Top = 27, Width = 70, Height = 28, FlatStyle = FlatStyle.Flat, BackColor = CHead };
            btnMonth.FlatAppearance.BorderColor = CLine;
            // Sets the year by matching its text and the month by index. Today.Month works as an
            // index because of the all-year item at 0. Each change fires its combo's own Reload.
            btnMonth.Click += (a, b) => { cbYear.SelectedItem = DateTime.Today.Year.ToString(); cbMonth.SelectedIndex = DateTime.Today.Month; };

            var btnAll = new Button { Text = "全部", Left = 636, Top = 27, Width = 70, Height = 28, FlatStyle = FlatStyle.Flat, BackColor = CHead };
            btnAll.FlatAppearance.BorderColor = CLine;
            // Resets supplier, year and month to their "all" items at index 0. With the year at 0,
            // YearAll makes SelMonth return 0, so the month setting no longer matters either way.
            btnAll.Click += (a, b) => { cbProv.SelectedIndex = 0; cbYear.SelectedIndex = 0; cbMonth.SelectedIndex = 0; };

            btnExport = new Button { Text = "导出 CSV", Left = 712, Top = 27, Width = 96, Height = 28, FlatStyle = FlatStyle.Flat, BackColor = CHead };
            btnExport.FlatAppearance.BorderColor = CLine;
            btnExport.Click += (a, b) => ExportCsv();
            btnExportSel = new Button { Text = "导出选中", Left = 300, Top = 64, Width = 96, Height = 32, FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(232, 246, 238), ForeColor = Color.FromArgb(15, 110, 60), Font = new Font("Microsoft YaHei", 10f, FontStyle.Bold) };
            btnExportSel.FlatAppearance.BorderColor = Color.FromArgb(170, 215, 190);
            btnExportSel.Click += (a, b) => ExportSelected();

            // 退货按钮（插入到 top 面板）
            var btnReturn = new Button { Text = "退货 / Devolucion", Left = 814, Top = 27, Width = 136, Height = 28, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(255, 243, 224), ForeColor = Color.FromArgb(160, 90, 10), Font = new Font("Microsoft YaHei", 10f, FontStyle.Bold) };
            btnReturn.FlatAppearance.BorderColor = Color.FromArgb(230, 180, 120);
            btnReturn.Click += (a, b) => OpenReturnDialog();
            top.Controls.Add(btnReturn);

            // 账期按钮：设置供应商账期与提前提醒天数
            var btnPlazo = new Button { Text = "账期 / Plazo", Left = 958, Top = 27, Width = 110, Height = 28, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(235, 242, 255), ForeColor = Color.FromArgb(30, 80, 170), Font = new Font("Microsoft YaHei", 10f, FontStyle.Bold) };
            btnPlazo.FlatAppearance.BorderColor = Color.FromArgb(180, 205, 245);
            btnPlazo.Click += (a, b) => OpenPlazoDialog();
            top.Controls.Add(btnPlazo);

            lblDue = new Label { Left = 12, Top = 86, Width = 1140, Height = 22, Font = new Font("Microsoft YaHei", 10f, FontStyle.Bold), ForeColor = Color.FromArgb(200, 80, 20) };
            top.Controls.Add(lblDue);

            lblKpi = new Label { Left = 12, Top = 62, Width = 1140, Height = 26, Font = new Font("Microsoft YaHei", 11f, FontStyle.Bold), ForeColor = Color.FromArgb(40, 48, 60) };
            top.Controls.AddRange(new Control[] { lblProv, cbProv, lblYear, cbYear, lblMonth, cbMonth,
                btnMonth, btnAll, btnExport, lblKpi });

            // ---------- 还款录入条 ----------
            var payBar = new Panel { Dock = DockStyle.Bottom, Height = 56, BackColor = Color.FromArgb(250, 251, 253), Padding = new Padding(12, 10, 12, 10) };
            payBar.Height = 130;
            var lblPay = MkLabel("日期 / 金额 / 备注", 12, 6);
            cbPayKind = new ComboBox { Left = 12, Top = 24, Width = 96, DropDownStyle = ComboBoxStyle.DropDownList };
            cbPayKind.Items.Add("还款"); cbPayKind.Items.Add("录入欠款"); cbPayKind.Items.Add("手工退货");
            cbPayKind.SelectedIndex = 0;
            // Keeps the save button text and the amount and note placeholders in step with the
            // three entry kinds. SavePayment itself reads the index again when saving.
            cbPayKind.SelectedIndexChanged += (a, b) =>
            {
                bool pay = cbPayKind.SelectedIndex == 0;
                btnPay.Text = pay ? "保存还款" : (cbPayKind.SelectedIndex == 1 ? "保存欠款" : "保存退货");
                if (pay) tbPayAmt.PlaceholderText = "还款金额 / Pago";
                else if (cbPayKind.SelectedIndex == 1) tbPayAmt.PlaceholderText = "欠款金额 / Deuda";
                else tbPayAmt.PlaceholderText = "退货金额 / Devolucion";
                tbPayNote.PlaceholderText = pay ? "备注 / Nota（可空）" : "备注（会写进单据）";
            };
            dtPay = new DateTimePicker { Left = 114, Top = 24, Width = 120, Format = DateTimePickerFormat.Short };
            tbPayAmt = new TextBox { Left = 242, Top = 24, Width = 130, Font = new Font("Microsoft YaHei", 11f), TextAlign = HorizontalAlignment.Right, PlaceholderText = "金额 / Importe" };
            tbPayAmt.TextChanged += (a, b) => UpdatePayHint();

            btnPayFull = new Button { Text = "整笔结清", Left = 12, Top = 66, Width = 92, Height = 30, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(232, 246, 238), ForeColor = Color.FromArgb(15, 110, 60), Font = new Font("Microsoft YaHei", 10f, FontStyle.Bold) };
            btnPayFull.FlatAppearance.BorderColor = Color.FromArgb(170, 215, 190);
            // FillPayAmount(true) fills the whole current debt, and FillPayAmount(false) fills
            // only its integer part.
            btnPayFull.Click += (a, b) => FillPayAmount(true);

            btnPayRound = new Button { Text = "付整数", Left = 110, Top = 66, Width = 82, Height = 30, FlatStyle = FlatStyle.Flat, BackColor = CHead, ForeColor = Color.FromArgb(60, 72, 90), Font = new Font("Microsoft YaHei", 10f) };
            btnPayRound.FlatAppearance.BorderColor = CLine;
            btnPayRound.Click += (a, b) => FillPayAmount(false);
            tbPayNote = new TextBox { Left = 378, Top = 24, Width = 480, PlaceholderText = "备注 / Nota（可空）" };

            lblPayHint = new Label { Left = 12, Top = 102, Width = 1000, Height = 20, ForeColor = CMuted, Font = new Font("Microsoft YaHei", 9f) };
            btnPay = new Button { Text = "保存还款", Left = 716, Top = 64, Width = 108, Height = 32,
                FlatStyle = FlatStyle.Flat, BackColor = CAccent, ForeColor = Color.White, Font = new Font("Microsoft YaHei", 10.5f, FontStyle.Bold) };
            btnPay.FlatAppearance.BorderSize = 0;
            btnPay.Click += (a, b) => SavePayment();
            btnSettle = new Button { Text = "结清选中单", Left = 606, Top = 64, Width = 104, Height = 32, FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(255, 243, 224), ForeColor = Color.FromArgb(160, 90, 10), Font = new Font("Microsoft YaHei", 10f, FontStyle.Bold) };
            btnSettle.FlatAppearance.BorderColor = Color.FromArgb(230, 180, 120);
            btnSettle.Click += (a, b) => SettleSelected();

            // 退货单一键取消
            var btnCancelRet = new Button { Text = "取消退货单", Left = 402, Top = 64, Width = 96, Height = 32, FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(255, 240, 235), ForeColor = Color.FromArgb(180, 60, 30), Font = new Font("Microsoft YaHei", 10f) };
            btnCancelRet.FlatAppearance.BorderColor = Color.FromArgb(230, 180, 165);
            btnCancelRet.Click += (a, b) => CancelReturn();

            // 批量取消欠款单（清错单）
            btnCancelDebt = new Button { Text = "取消欠款单", Left = 504, Top = 64, Width = 96, Height = 32, FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(255, 245, 235), ForeColor = Color.FromArgb(170, 90, 20), Font = new Font("Microsoft YaHei", 10f) };
            btnCancelDebt.FlatAppearance.BorderColor = Color.FromArgb(230, 190, 150);
            btnCancelDebt.Click += (a, b) => CancelDebt();

            payBar.Controls.AddRange(new Control[] { lblPay, cbPayKind, dtPay, tbPayAmt, btnPayFull, btnPayRound, tbPayNote,
                btnExportSel, btnCancelRet, btnCancelDebt, btnSettle, btnPay, lblPayHint });

            // ---------- 双表 ----------
            var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterWidth = 6, BackColor = CLine };
            // Double-clicking a summary row switches the supplier filter to that supplier.
            gSum = MkGrid("按月汇总");
            gSum.CellDoubleClick += (s4, e4) => {
                if (e4.RowIndex < 0) return;
                // Column 0 holds the supplier id, or the total label on the last row; both the
                // empty and the total case are ignored.
                string eid = System.Convert.ToString(gSum.Rows[e4.RowIndex].Cells[0].Value);
                if (string.IsNullOrEmpty(eid) || eid == "合计") return;
                SelectProviderById(eid);
            };
            gDetail = MkGrid("明细");
            // Made editable so the amount column can be edited in place; the handlers below write
            // only that column back to the database.
            gDetail.ReadOnly = false;
            // 明细金额改价：单击/回车即编辑，改完直接写回 albaranproveedor.Total / proveedor_fin.Monto
            gDetail.CellBeginEdit += (s9, e9) => { if (e9.RowIndex >= 0) _oldAmt = Num(Convert.ToString(gDetail.Rows[e9.RowIndex].Cells[5].Value).Replace(",", "")); };
            // Only the amount column is written back. BeginInvoke defers EditDetailAmount until
            // the grid has finished its own edit, because that method ends in Reload, which clears
            // and rebuilds these rows.
            gDetail.CellEndEdit += (s9, e9) => { if (e9.RowIndex < 0 || e9.ColumnIndex != 5) return; BeginInvoke(new Action(() => EditDetailAmount(e9.RowIndex))); };
            // Double-clicking the note column opens the note editor, and double-clicking the
            // amount column starts an in-place edit of that cell.
            gDetail.CellDoubleClick += (s6, e6) => { if (e6.RowIndex < 0) return; if (e6.ColumnIndex == 4) EditDetailNote(e6.RowIndex); else if (e6.ColumnIndex == 5) gDetail.BeginEdit(true); };
            // A second handler on the same event runs for every double-click on a data row, after
            // the one above, and opens the bill dialog. That dialog itself refuses rows that are
            // not purchases.
            gDetail.CellDoubleClick += (s6, e6) => { if (e6.RowIndex < 0) return; OpenBillDialog(e6.RowIndex); };
            // A right-click selects only the row under the cursor and records it in ctxRow. The
            // context menu and a later delete then act on that row, not on an earlier
            // multi-selection.
            gDetail.CellMouseDown += (s7, e7) => { if (e7.Button != MouseButtons.Right || e7.RowIndex < 0) return; gDetail.ClearSelection(); gDetail.Rows[e7.RowIndex].Selected = true; ctxRow = e7.RowIndex; };
            // A fresh menu is built on every right-click, so its delete item is enabled or
            // disabled for the clicked row's type. Header cells get no menu.
            gDetail.CellContextMenuStripNeeded += (s8, e8) => { if (e8.RowIndex < 0) { e8.ContextMenuStrip = null; return; } ctxRow = e8.RowIndex; e8.ContextMenuStrip = BuildRowMenu(); };
            gDetail.CellMouseLeave += (a, b) => { try { gDetail.InvalidateRow(Math.Max(0, gDetail.CurrentRow == null ? 0 : gDetail.CurrentRow.Index)); } catch { } };
            gDetail.MouseLeave += (a, b) => { try { gDetail.Invalidate(); } catch { } };
            split.Panel1.Controls.Add(gSum);
            split.Panel2.Controls.Add(gDetail);

            // The Fill container is added before the docked bars. Docking lays out later-added
            // controls first, so the bottom and top bars claim their edges and the split takes the
            // remaining space.
            Controls.Add(split);
            Controls.Add(payBar);
            Controls.Add(top);
            // Providers must be loaded before Reload, because CurProvId reads _provs. Until the
            // handle exists Reload does nothing, so the index changes made during construction run
            // no queries.
            Load += (a, b) => { LoadProviders(); Reload(); };
        }

        // ============================ UI 辅助 ============================

        private static Label MkLabel(string t, int x, int y)
        {
            return new Label { Text = t, Left = x, Top = y, AutoSize = true, ForeColor = CMuted, Font = new Font("Microsoft YaHei", 9f) };
        }
        /// <summary>
        /// Shared grid style: read-only cells, full-row multi-select, no new-row placeholder and no
        /// row headers. The title is only stored in Tag.
        /// </summary>
        private static DataGridView MkGrid(string title)
        {
            return new DataGridView
            {
                Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false, MultiSelect = true, SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                RowHeadersVisible = false, BorderStyle = BorderStyle.None, BackgroundColor = Color.White,
                EnableHeadersVisualStyles = false, ColumnHeadersHeight = 36, GridColor = CLine, ShowCellToolTips = true, ShowCellErrors = false,
                RowTemplate = { Height = 30 },
                ColumnHeadersDefaultCellStyle = { BackColor = CHead, Font = new Font("Microsoft YaHei", 9.5f, FontStyle.Bold), ForeColor = Color.FromArgb(70, 80, 96) },
                DefaultCellStyle = { Font = new Font("Microsoft YaHei", 10f), SelectionBackColor = Color.FromArgb(232, 240, 254), SelectionForeColor = Color.FromArgb(27, 40, 61) },
                Tag = title
            };
        }

        // -------- 从汇总双击 --------
        private void SelectProviderById(string eid)
        {
            // 下拉经打字过滤后可能不含全量;这里确保全量进了 _provs 再找
            if (!_allProvs.Contains(_provs[0]))
            {
                // Refills both _provs and cbProv from the full cache in the same order, so list
                // indexes stay paired before the search by id.
                _provs.Clear();
                cbProv.BeginUpdate();
                cbProv.Items.Clear();
                foreach (var p in _allProvs) { _provs.Add(p); cbProv.Items.Add(p[1]); }
                cbProv.EndUpdate();
            }
            // Searches by id (element 0). A match selects that item and reloads for it.
            for (int i = 0; i < _provs.Count; i++)
            {
                if (_provs[i][0] == eid)
                {
                    cbProv.SelectedIndex = i;
                    Reload();
                    return;
                }
            }
            // 如果 _provs 里没有，从 DB 直接加回来
            try
            {
                // Fallback for an id not in the list: the name is read by id and appended to both
                // lists at the same position. This query returns the Chinese name before the
                // Spanish one, matching NamePair's parameter order.
                var rows = Db.Rows("SELECT CONVERT(EmpresaID,CHAR), NombreCN, NombreES FROM proveedor WHERE EmpresaID=" + eid, 3);
                if (rows.Count > 0)
                {
                    string nm = NamePair(rows[0][1], rows[0][2]);
                    _provs.Add(new[] { eid, nm });
                    cbProv.Items.Add(nm);
                    cbProv.SelectedIndex = cbProv.Items.Count - 1;
                    Reload();
                    return;
                }
            }
            catch { }
            // Reached when no list entry matches and the lookup returned nothing or failed; the
            // failure itself is swallowed.
            MessageBox.Show("该供应商不在当前列表。", "提示");
        }

        // -------- 供应商打字过滤 --------
        private void FilterProv()
        {
            // Nothing is filtered before LoadProviders has filled the cache. Empty typed text
            // keeps the current list as it is.
            if (_allProvs.Count == 0) return;
            string txt = (cbProv.Text ?? "").Trim();
            if (txt.Length == 0) return;
            var filtered = new List<string[]>();
            // Index 0 stays the all-suppliers entry in every filtered list, so CurProvId still
            // maps index 0 to id "0".
            filtered.Add(_allProvs[0]); // 全部供应商
            for (int i = 1; i < _allProvs.Count; i++)
            {
                // Case-insensitive substring match on the display name: typing "ab" keeps any name
                // containing "ab" or "AB", whether in its Chinese or its Spanish part.
                if (_allProvs[i][1].IndexOf(txt, StringComparison.OrdinalIgnoreCase) >= 0)
                    filtered.Add(_allProvs[i]);
            }
            // The list is rebuilt only when the number of matches differs from the number of items
            // now shown.
            if (filtered.Count == _provs.Count) return;
            _provs.Clear();
            cbProv.BeginUpdate();
            cbProv.Items.Clear();
            for (int i = 0; i < filtered.Count; i++) { _provs.Add(filtered[i]); cbProv.Items.Add(filtered[i][1]); }
            cbProv.EndUpdate();
            // Opens the drop-down only when at least one supplier besides the "all" entry matches.
            // The caret is moved back to the end of the typed text.
            if (filtered.Count > 1) { cbProv.DroppedDown = true; cbProv.SelectionStart = cbProv.Text.Length; }
        }

        // ============================ 供应商下拉 ============================

        private void LoadProviders()
        {
            // Rebuilds cbProv, _provs and _allProvs from scratch: first the all-suppliers entry,
            // then every supplier sorted by display name.
            cbProv.Items.Clear();
            _provs.Clear();
            _allProvs.Clear();
            cbProv.Items.Add("全部供应商 / Todos");
            _provs.Add(new[] { "0", "全部供应商" });
            try
            {
                var list = new List<string[]>();
                foreach (var r in Db.Rows("SELECT CONVERT(EmpresaID,CHAR), NombreES, NombreCN FROM proveedor", 3))
                {
                    // This query returns the Spanish name before the Chinese one, so index 2 is
                    // passed as the Chinese name. A row that is too short contributes an empty
                    // name part.
                    string cn = r.Length > 2 ? r[2] : "";
                    string es = r.Length > 1 ? r[1] : "";
                    string nm = NamePair(cn, es);
                    list.Add(new[] { r[0], nm });
                }
                // 按显示名（中文优先）排序
                list.Sort((a, b) => string.Compare(a[1], b[1], CultureInfo.CurrentCulture, CompareOptions.IgnoreCase | CompareOptions.IgnoreWidth));
                foreach (var x in list) { cbProv.Items.Add(x[1]); _provs.Add(x); }
            }
            catch (Exception ex) { MessageBox.Show("读取供应商失败：" + ex.Message); }
            // The cache is filled even when the query failed, and then holds only the
            // all-suppliers entry.
            _allProvs.AddRange(_provs);
            if (cbProv.Items.Count > 0) cbProv.SelectedIndex = 0;
        }

        /// <summary>
        /// Falls back to "0" (all suppliers) whenever no valid item is selected. This happens, for
        /// example, while typed text matches no item and SelectedIndex is -1.
        /// </summary>
        private string CurProvId { get { return _provs.Count > 0 && cbProv.SelectedIndex >= 0 && cbProv.SelectedIndex < _provs.Count ? _provs[cbProv.SelectedIndex][0] : "0"; } }
        private string CurProvName { get { return _provs.Count > 0 && cbProv.SelectedIndex >= 0 && cbProv.SelectedIndex < _provs.Count ? _provs[cbProv.SelectedIndex][1] : ""; } }

        // ============================ 过滤条件 ============================

        // 选了「全部年份」→ 退化成全部（月份条件被无视，避免年+月互相打架）
        private bool YearAll { get { return cbYear.SelectedIndex == 0; } }
        /// <summary>
        /// Resolves the selected year. It uses today's year when "all years" is chosen or the item
        /// can't be parsed, and RangeBeg, ExportCsv and ExportSelected all rely on that fallback.
        /// </summary>
        private int SelYear
        {
            get
            {
                if (YearAll) return DateTime.Today.Year;
                if (cbYear.SelectedItem == null) return DateTime.Today.Year;
                int v; return int.TryParse(cbYear.SelectedItem.ToString(), out v) ? v : DateTime.Today.Year;
            }
        }
        /// <summary>
        /// Returns 1 to 12 for a chosen month, or 0 for the whole year, and also 0 whenever all
        /// years are selected.
        /// </summary>
        private int SelMonth
        {
            get
            {
                if (YearAll) return 0; // 全年→月份失效
                return cbMonth.SelectedIndex > 0 ? cbMonth.SelectedIndex : 0;
            }
        }

        /// <summary>
        /// The summary loads first because it sets _curOwe and the due notice. Any query error
        /// replaces the KPI line with the message rather than escaping to the caller.
        /// </summary>
        private void Reload()
        {
            if (!IsHandleCreated) return;
            try { LoadSummary(); LoadDetail(); }
            catch (Exception ex) { lblKpi.Text = "读取失败：" + ex.Message; }
        }

        // Fecha 是 DATETIME。若单纯用 LIKE '2023%' / '2023-03%' 匹配，
        // 当日单据的时间部分(如 2023-11-30 14:30:00)无法匹配 '2023-11-30%'，
        // 会导致该月明细漏行、与汇总出现差额。改用日期范围做严格判断。
        private string WhereDate()
        {
            string range_beg = RangeBeg();
            string range_end = RangeEndExclusive();
            // Builds a half-open range. For month 03 of year Y it becomes Fecha >= 'Y-03-01' AND
            // Fecha < 'Y-04-01', so rows at any time on the last day are included. The fragment is
            // appended to each query branch.
            return " AND Fecha >= '" + range_beg + "' AND Fecha < '" + range_end + "' ";
        }

        // 年月范围 [beg, end)
        private string RangeBeg()
        {
            // With all years and no range, the start is a fixed early date that lets every row
            // through.
            if (YearAll && !SpanOn) return "1900-01-01";
            int y = SelYear, m = SelMonth;
            // In range mode the earlier of the two ends is the start, so ends picked in reverse
            // still work: from March of Y+1 back to May of Y starts at Y-05-01. With all years
            // chosen, the first end falls back to January of the current year.
            if (SpanOn)
            {
                int ty = cbToYear.SelectedItem == null ? y : Convert.ToInt32(cbToYear.SelectedItem.ToString());
                int tm = cbToMonth.SelectedIndex + 1;
                var b = new DateTime(y, m == 0 ? 1 : m, 1);
                var e = new DateTime(ty, tm, 1);
                return (e < b ? e : b).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            }
            else return m == 0 ? (y.ToString() + "-01-01") : (y.ToString() + "-" + m.ToString("00") + "-01");
        }
        private string RangeEndExclusive()
        {
            // With all years and no range, the end is a fixed late date that lets every row
            // through.
            if (YearAll && !SpanOn) return "2100-01-01";
            if (SpanOn)
            {
                int y = SelYear, m = SelMonth;
                int ty = cbToYear.SelectedItem == null ? y : Convert.ToInt32(cbToYear.SelectedItem.ToString());
                int tm = cbToMonth.SelectedIndex + 1;
                var b = new DateTime(y, m == 0 ? 1 : m, 1);
                var e = new DateTime(ty, tm, 1);
                // 取两端中较晚的那个月；含末月 → 终点+1
                var start = e < b ? b : e;
                // The later month plus one gives the exclusive end: a range from Y-03 to (Y+1)-05
                // ends before (Y+1)-06-01.
                start = start.AddMonths(1);
                return start.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            }
            int yy = SelYear, mm = SelMonth;
            // For a single month, December rolls into the next year: Y-12 ends before (Y+1)-01-01.
            // For a whole year the end is January 1 of the next year.
            DateTime n = mm != 0
                ? new DateTime(yy, mm, 1).AddMonths(1)   // 当月下个月初
                : new DateTime(yy + 1, 1, 1);            // 当年下一年
            return n.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        }

        // 返回人话版日期范围（显示用）
        private string RangeLabel()
        {
            if (YearAll && !SpanOn) return "全部年份（含历史欠款）";
            // The range label shows the inclusive last day, found by subtracting one day from the
            // exclusive end.
            if (SpanOn) return RangeBeg() + " ~ " + DateTime.Parse(RangeEndExclusive(), System.Globalization.CultureInfo.InvariantCulture).AddDays(-1).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            int y = SelYear, m = SelMonth;
            if (m == 0) return y.ToString() + " 全年";
            var beg = new DateTime(y, m, 1);
            // The last day of the month is the first of the next month minus one day, so February
            // gets 28 or 29.
            var end = beg.AddMonths(1).AddDays(-1);
            return y.ToString() + "-" + m.ToString("00") + "-01 ~ " + end.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Adds an equality on the given column for one supplier, or nothing for id "0". The id is
        /// inserted as stored in _provs.
        /// </summary>
        private string WhereProv(string col)
        {
            string id = CurProvId;
            return id == "0" ? " " : " AND " + col + " = " + id + " ";
        }

        // ============================ 加载汇总 ============================

        private void LoadSummary()
        {
            // Both fragments are appended to every UNION branch, since each branch reads a
            // different table with its own Fecha and EmpresaID columns.
            string whereD = WhereDate();
            string whereP = WhereProv("EmpresaID");
            var sb = new StringBuilder();
            // The outer query joins supplier names onto the four unioned sources and sums document
            // count, amount, discount and paid per supplier.
            sb.Append("SELECT p.EmpresaID, COALESCE(p.NombreCN,''), COALESCE(p.NombreES,''), SUM(x.N), SUM(x.Total), SUM(x.Desc1), SUM(x.Pagado) FROM ( ");
            // Branch 1 covers purchase invoices that are not voided. Each counts as one document
            // and brings its total, its discount and the payments already booked on the invoice.
            sb.Append("SELECT EmpresaID, 1 AS N, Total, DescuentoTotal AS Desc1, PagoTotal AS Pagado FROM albaranproveedor WHERE Anulado = 0 ")
              .Append(whereD).Append(whereP);
            sb.Append(" UNION ALL ");
            // Branch 2 covers manual debts (compra rows). They count as documents with their
            // amount and discount but contribute no payment, so their own Pagado column is not
            // read here.
            sb.Append("SELECT EmpresaID, 1 AS N, Monto AS Total, Descuento AS Desc1, 0 AS Pagado FROM proveedor_fin WHERE Tipo='compra' ")
              .Append(whereD).Append(whereP);
            sb.Append(" UNION ALL ");
            // Branch 3 covers document-less payments, which add only to the paid column. Payments
            // that carry an invoice number are left out because their amounts already sit in that
            // invoice's PagoTotal.
            sb.Append("SELECT EmpresaID, 0 AS N, 0 AS Total, 0 AS Desc1, Monto AS Pagado FROM proveedor_fin WHERE Tipo='pago' AND DocumentoNo=0 ")
              .Append(whereD).Append(whereP);
            // 退货单：退货本身要递减欠款(与 LoadDetail 同口径)
            sb.Append(" UNION ALL ");
            // Branch 4 covers returns that are not voided. Their total enters negated into the
            // purchase column, so a return of 100 lowers both the purchase total and the debt by
            // 100.
            sb.Append("SELECT EmpresaID, 0 AS N, -Total AS Total, 0 AS Desc1, 0 AS Pagado FROM devolucionproveedor WHERE Anulado = 0 ")
              .Append(whereD).Append(whereP);
            // Rows are grouped per supplier and sorted by net purchase total, largest first.
            // Source rows whose supplier id has no proveedor row end up under a null id.
            sb.Append(") x LEFT JOIN proveedor p ON p.EmpresaID = x.EmpresaID GROUP BY p.EmpresaID, p.NombreCN, p.NombreES ORDER BY SUM(x.Total) DESC");

            gSum.Rows.Clear();
            // Columns are recreated on each load, so widths set by the user are reset every time.
            gSum.Columns.Clear();
            var hdr = new[] { "编号", "供应商", "单数", "进货金额", "折扣", "已付", "欠款" };
            foreach (var h in hdr) gSum.Columns.Add(h, h);
            gSum.Columns[0].Width = 70;
            gSum.Columns[1].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            for (int i = 2; i < hdr.Length; i++) { gSum.Columns[i].Width = (i == 2 ? 70 : 130); gSum.Columns[i].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight; }

            decimal gTot = 0, gDes = 0, gPaid = 0, gOwe = 0;
            int gN = 0;
            foreach (var r in Db.Rows(sb.ToString(), 7) )
            {
                if (r.Length < 7) continue;
                decimal n = Num(r[3]), tot = Num(r[4]), desc = Num(r[5]), paid = Num(r[6]);
                // Debt per supplier = purchases (returns already negated) - discounts - paid.
                // Example: invoices 1000, a return of 100, discount 50 and paid 300 give 900 - 50
                // - 300 = 550. Rows owing more than half a cent are tinted red, the rest green.
                decimal owe = tot - desc - paid;
                gN += (int)n; gTot += tot; gDes += desc; gPaid += paid; gOwe += owe;
                string nm = NamePair(r[1], r[2]);
                int ri = gSum.Rows.Add(r[0], nm, n.ToString("0"), Money(tot), Money(desc), Money(paid), Money(owe));
                // 欠款格按行上色
                if (owe > 0.005m) { gSum.Rows[ri].DefaultCellStyle.BackColor = Color.FromArgb(255, 240, 238); gSum.Rows[ri].Cells[6].Style.ForeColor = Color.FromArgb(192, 57, 43); }
                else { gSum.Rows[ri].DefaultCellStyle.BackColor = Color.FromArgb(236, 250, 242); if (paid > 0.005m) gSum.Rows[ri].Cells[5].Style.ForeColor = Color.FromArgb(15, 138, 77); }
            }
            // 合计行
            if (gSum.Rows.Count > 0)
            {
                // The total row is added only when at least one supplier row exists. Its first
                // cell holds the total label, which the double-click handler skips.
                int ri = gSum.Rows.Add("合计", "", gN.ToString("0"), Money(gTot), Money(gDes), Money(gPaid), Money(gOwe));
                gSum.Rows[ri].DefaultCellStyle.Font = new Font("Microsoft YaHei", 10f, FontStyle.Bold);
                gSum.Rows[ri].DefaultCellStyle.BackColor = Color.FromArgb(248, 250, 252);
            }

            string range = RangeLabel();
            string prov = CurProvId == "0" ? "全部供应商" : CurProvName;
            // The KPI line repeats the grand totals with the range label and the supplier in view;
            // its colour turns red when anything is owed.
            lblKpi.Text = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}  |  {1}      进货 {2}   折扣 {3}   已付 {4}   欠款 {5}", range, prov,
                Money(gTot), Money(gDes), Money(gPaid), Money(gOwe));
            lblKpi.ForeColor = gOwe > 0.005m ? Color.FromArgb(192, 57, 43) : Color.FromArgb(15, 110, 60);
            // _curOwe is the total over all shown rows. That is one supplier's debt when one is
            // selected and the grand total otherwise; FillPayAmount refuses the latter case.
            _curOwe = gOwe;
            UpdatePayHint();

            // 账期提醒（供应商没设账期就不显示）
            if (lblDue != null)
            {
                // The due notice is rebuilt on every summary load and does not depend on the
                // supplier or date filters.
                string dueTxt = BuildDueNotice();
                lblDue.Text = dueTxt.Length > 0 ? "账期提醒  " + dueTxt : "";
                lblDue.Visible = dueTxt.Length > 0;
            }
        }

        // ============================ 加载明细 ============================

        private void LoadDetail()
        {
            // Lists every row behind the summary, from the same four sources with the same
            // filters. Other methods read these cells by index: 0 date, 1 supplier, 2 type, 3
            // document number, 4 note, 5 amount, 6 discount, 7 paid, 8 payment date, 9 debt.
            string whereD = WhereDate();
            string whereP = WhereProv("EmpresaID");
            var sb = new StringBuilder();
            sb.Append("SELECT CONVERT(x.Fecha,CHAR), COALESCE(p.NombreCN,''), COALESCE(p.NombreES,''), x.Tipo, x.DocNo, x.Nota, x.Total, x.Desc1, x.Pagado, x.PayDate, CONVERT(x.EmpresaID,CHAR) FROM ( ");
            // Branch 1 covers invoices that are not voided, with their note, total, discount, paid
            // amount and latest payment date.
            sb.Append("SELECT a.Fecha, a.EmpresaID, '进货' AS Tipo, CONVERT(a.DocumentoNo,CHAR) AS DocNo, COALESCE(a.Observacion,'') AS Nota, ");
            sb.Append("a.Total, a.DescuentoTotal AS Desc1, a.PagoTotal AS Pagado, ");
            // Latest payment row carrying this invoice number, as text, or an empty string when
            // there is none.
            sb.Append("COALESCE(CONVERT((SELECT MAX(f2.Fecha) FROM proveedor_fin f2 WHERE f2.Tipo='pago' AND f2.DocumentoNo=a.DocumentoNo),CHAR),'') AS PayDate ");
            // The filters are qualified with alias a to match this branch's FROM, which also
            // contains a subquery with its own Fecha.
            sb.Append("FROM albaranproveedor a WHERE a.Anulado = 0 ").Append(whereD.Replace("Fecha", "a.Fecha")).Append(whereP.Replace("EmpresaID", "a.EmpresaID"));
            sb.Append(" UNION ALL ");
            // Manual debts appear as purchases with their DocumentoNo, which SavePayment writes as
            // 0. An empty or 0 number is how the edit, delete and bill methods tell them apart
            // from invoices.
            sb.Append("SELECT Fecha, EmpresaID, '进货' AS Tipo, CONVERT(DocumentoNo,CHAR) AS DocNo, COALESCE(Nota,'') AS Nota, Monto AS Total, Descuento AS Desc1, Pagado AS Pagado, '' AS PayDate FROM proveedor_fin WHERE Tipo='compra' ")
              .Append(whereD).Append(whereP);
            sb.Append(" UNION ALL ");
            // Returns show their total negated, with no discount or paid amount.
            sb.Append("SELECT Fecha, EmpresaID, '退货' AS Tipo, CONVERT(DocumentoNo,CHAR) AS DocNo, COALESCE(Observacion,'') AS Nota, -Total AS Total, 0 AS Desc1, 0 AS Pagado, '' AS PayDate FROM devolucionproveedor WHERE Anulado = 0 ")
              .Append(whereD).Append(whereP);
            // 还款：与汇总同口径，只列未挂单号的 pago（挂单号的已计入进货单 PagoTotal）
            sb.Append(" UNION ALL ");
            // Payment rows put Monto into both amount and paid, so their computed debt is zero;
            // the debt cell is left blank for them in any case.
            sb.Append("SELECT Fecha, EmpresaID, '还款' AS Tipo, CONVERT(DocumentoNo,CHAR) AS DocNo, COALESCE(Nota,'') AS Nota, Monto AS Total, 0 AS Desc1, Monto AS Pagado, '' AS PayDate FROM proveedor_fin WHERE Tipo='pago' AND DocumentoNo=0 ")
              .Append(whereD).Append(whereP);
            // Newest first, and within a day the highest document number first.
            sb.Append(") x LEFT JOIN proveedor p ON p.EmpresaID = x.EmpresaID ORDER BY x.Fecha DESC, x.DocNo DESC");

            gDetail.Rows.Clear();
            gDetail.Columns.Clear();
            var hdr = new[] { "日期", "供应商", "类型", "单号", "备注", "进货金额", "折扣", "已付", "还款日期", "欠款" };
            foreach (var h in hdr) gDetail.Columns.Add(h, h);
            gDetail.Columns[0].Width = 92;
            gDetail.Columns[1].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            gDetail.Columns[2].Width = 58;
            gDetail.Columns[3].Width = 128;
            gDetail.Columns[4].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            gDetail.Columns[5].Width = 104;
            gDetail.Columns[6].Width = 88;
            gDetail.Columns[7].Width = 104;
            gDetail.Columns[8].Width = 92;
            gDetail.Columns[9].Width = 104;
            for (int i = 5; i < hdr.Length; i++) gDetail.Columns[i].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;

            foreach (var r in Db.Rows(sb.ToString(), 11))
            {
                if (r.Length < 11) continue;
                // Only the date part of the DATETIME is kept, the first 10 characters (yyyy-MM-dd, as the
                // manual rows are found by it).
                string fecha = r[0].Length >= 10 ? r[0].Substring(0, 10) : r[0];
                string tipo = r[3];
                decimal tot = Num(r[6]), desc = Num(r[7]), paid = Num(r[8]);
                // Example: a purchase of 1000 with discount 50 and paid 300 shows a debt of 650. A
                // purchase paid beyond its net amount shows a negative debt.
                decimal owe = tot - desc - paid;
                string payDate = r[9].Length >= 10 ? r[9].Substring(0, 10) : r[9];
                // Zero amounts are shown blank. The debt cell stays blank for returns and payments
                // and is shown even when negative for purchases.
                int ri = gDetail.Rows.Add(fecha, NamePair(r[1], r[2]), tipo, r[4], r[5],
                    tot == 0 ? "" : Money(tot), desc == 0 ? "" : Money(desc), paid == 0 ? "" : Money(paid), payDate,
                    tipo == "退货" || tipo == "还款" ? "" : (owe == 0 ? "" : Money(owe)));
                gDetail.Rows[ri].Tag = r[10];   // the row's supplier, also when all suppliers are shown
                // The full note is also put in a tooltip, since the note column may be too narrow.
                if (!string.IsNullOrEmpty(r[5])) gDetail.Rows[ri].Cells[4].ToolTipText = r[5];
                if (tipo == "还款")
                {
                    gDetail.Rows[ri].DefaultCellStyle.ForeColor = Color.FromArgb(15, 110, 60);
                }
                else if (tipo == "退货")
                {
                    gDetail.Rows[ri].DefaultCellStyle.ForeColor = Color.FromArgb(160, 90, 10);
                    gDetail.Rows[ri].DefaultCellStyle.BackColor = Color.FromArgb(255, 249, 240);
                }
                else if (owe > 0.005m)
                {
                    gDetail.Rows[ri].DefaultCellStyle.BackColor = Color.FromArgb(255, 240, 238);
                    gDetail.Rows[ri].Cells[9].Style.ForeColor = Color.FromArgb(192, 57, 43);
                }
                else
                {
                    gDetail.Rows[ri].DefaultCellStyle.BackColor = Color.FromArgb(236, 250, 242);
                    if (paid > 0.005m) gDetail.Rows[ri].Cells[7].Style.ForeColor = Color.FromArgb(15, 138, 77);
                }
                // The debt cell is recoloured after the row styling: red above half a cent, green
                // below minus half a cent.
                if (owe > 0.005m) gDetail.Rows[ri].Cells[9].Style.ForeColor = Color.FromArgb(192, 57, 43);
                else if (owe < -0.005m) gDetail.Rows[ri].Cells[9].Style.ForeColor = Color.FromArgb(15, 138, 77);
            }
        }

        // ============================ 还款录入 ============================

        private void UpdatePayHint()
        {
            // Guards against calls made before lblPayHint exists, since the textbox event is wired
            // earlier in the constructor.
            if (lblPayHint == null) return;
            lblPayHint.Text = _curOwe > 0.005m
                ? "当前欠款  " + Money(_curOwe) + "     整笔结清 = 全部付清      付整数 = 只付整数部分，零头留到下期"
                : "当前欠款  0.00     可手动输入任意金额（含零头）";
        }

        private void FillPayAmount(bool full)
        {
            // Requires a single supplier, since _curOwe otherwise sums every supplier's debt.
            if (CurProvId == "0") { MessageBox.Show("请先选择具体供应商。", "提示"); return; }
            if (_curOwe <= 0.005m) { MessageBox.Show("该供应商当前无欠款。", "提示"); return; }
            if (full)
            {
                // Full payment is the debt to two decimals: 1234.56 fills "1234.56".
                tbPayAmt.Text = _curOwe.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
            }
            else
            {
                // Integer payment is the debt rounded down: 1234.56 fills "1234" and leaves 0.56
                // owed. A debt below 1 has no integer part to fill.
                decimal whole = Math.Floor(_curOwe);
                if (whole <= 0) { MessageBox.Show("欠款不足 1，无法取整数。", "提示"); return; }
                tbPayAmt.Text = whole.ToString("0", System.Globalization.CultureInfo.InvariantCulture);
            }
            // The amount box gets focus with the caret at the end, so the user can adjust the
            // filled value and then save.
            tbPayAmt.Focus();
            tbPayAmt.SelectionStart = tbPayAmt.Text.Length;
        }

        private void SavePayment()
        {
            string eid = CurProvId;
            if (eid == "0") { MessageBox.Show("请先选择具体供应商。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            // Commas are removed and the text is parsed in the invariant culture, so "1,234.50"
            // reads as 1234.50.
            string txt = tbPayAmt.Text.Trim().Replace(",", "");
            decimal amt;
            if (!decimal.TryParse(txt, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out amt))
            {
                MessageBox.Show("请输入有效金额。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                tbPayAmt.Focus();
                return;
            }
            // Zero and negative amounts are rejected for all three kinds.
            if (amt <= 0) { MessageBox.Show("金额必须大于 0。", "提示"); return; }
            // The note is escaped for the single-quoted SQL literals below.
            string note = SqlText(tbPayNote.Text.Trim());
            int kind = cbPayKind.SelectedIndex;
            try
            {
                if (kind == 0)
                {
                    // Records a payment row with type pago and without a document number, which
                    // the summary counts as paid and the detail lists as a payment row.
                    Db.Exec(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                        "INSERT INTO proveedor_fin (EmpresaID, Tipo, Fecha, Monto, Nota) VALUES ({0}, 'pago', '{1:yyyy-MM-dd}', {2}, '{3}')",
                        eid, dtPay.Value, amt, note));
                }
                else if (kind == 1)
                {
                    // Records a manual debt as a compra row with discount, paid and document
                    // number all 0. It is shown as a purchase without a document.
                    Db.Exec(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                        "INSERT INTO proveedor_fin (EmpresaID, Tipo, Fecha, Monto, Descuento, Pagado, DocumentoNo, Nota) VALUES ({0}, 'compra', '{1:yyyy-MM-dd}', {2}, 0, 0, 0, '{3}')",
                        eid, dtPay.Value, amt, note));
                }
                else
                {
                    // Records a manual return as a return header with a new number from NextDocNo
                    // and no article rows, so it lowers the debt by its total.
                    long docNo = NextDocNo();
                    Db.Exec(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                        "INSERT INTO devolucionproveedor (DocumentoNo, EmpresaID, Fecha, Total, PagoTotal, LineaTotal, CantidadTotal, Observacion) VALUES ({0}, {1}, '{2:yyyy-MM-dd}', {3}, 0, 0, 0, '{4}')",
                        docNo, eid, dtPay.Value, amt, note));
                }
                // The inputs are cleared only after the insert succeeded; after a failure the
                // typed values stay for another try.
                tbPayAmt.Text = "";
                tbPayNote.Text = "";
                Reload();
                string msg = kind == 1 ? "已录入欠款。" : (kind == 0 ? "已记录还款。" : "已记录退货。");
                MessageBox.Show(msg, "完成");
            }
            catch (Exception ex) { MessageBox.Show("保存失败：" + ex.Message); }
        }

        // 已过账期仍欠钱 / 即将到期的供应商汇总
        private string BuildDueNotice()
        {
            // Builds the reminder text from every supplier with active credit terms, whatever the
            // screen filters are. An error yields an empty string, which hides the label.
            var parts = new System.Collections.Generic.List<string>();
            try
            {
                // Keeps invoices still owing more than half a cent, where days past due = today -
                // (invoice date + credit days). Invoices count once they are within AvisoAntes
                // days of the due date or later. Example: 30 credit days, a warning of 3 and an
                // invoice 28 days old gives -2 ≥ -3, so it is kept.
                var rows = Db.Rows(
                    "SELECT MAX(COALESCE(p.NombreCN,p.NombreES,CONVERT(p.EmpresaID,CHAR))), "
                    + "CONVERT(MIN(DATEDIFF(CURDATE(), DATE_ADD(a.Fecha, INTERVAL z.DiasCredito DAY))),CHAR), "
                    + "CONVERT(SUM(a.Total - a.DescuentoTotal - a.PagoTotal),CHAR) "
                    + "FROM albaranproveedor a JOIN proveedor_plazo z ON z.EmpresaID=a.EmpresaID AND z.Activo=1 AND z.DiasCredito>0 "
                    + "LEFT JOIN proveedor p ON p.EmpresaID=a.EmpresaID WHERE a.Anulado=0 "
                    + "AND (a.Total - a.DescuentoTotal - a.PagoTotal) > 0.005 "
                    + "AND DATEDIFF(CURDATE(), DATE_ADD(a.Fecha, INTERVAL z.DiasCredito DAY)) >= -z.AvisoAntes "
                    + "GROUP BY a.EmpresaID ORDER BY MIN(DATEDIFF(CURDATE(), DATE_ADD(a.Fecha, INTERVAL z.DiasCredito DAY))) DESC", 3);
                // 分两类：已过账期 vs 账期内（未到期，余额提前预警）
                int elapsed = 0, upcoming = 0; decimal owedElapsed = 0m; string firstElapsed = "";
                // A supplier counts as past due only when the smallest day count among its kept
                // invoices is 0 or more. With invoices at 5 and -2 days the minimum is -2, so it
                // counts as upcoming. The owed sum covers all of its kept invoices.
                foreach (var r in rows)
                {
                    int diff = -999; int.TryParse(r[1], out diff);
                    decimal owe = Num(r[2]);
                    // Rows come sorted by that minimum, highest first, so the example name is the
                    // past-due supplier whose newest kept invoice is furthest past due.
                    if (diff >= 0) { elapsed++; owedElapsed += owe; if (firstElapsed.Length == 0) firstElapsed = r[0]; }
                    else upcoming++;
                }
                if (elapsed > 0)
                    parts.Add("账期已过 " + elapsed + " 家，欠款 " + Money(owedElapsed) + (firstElapsed.Length > 0 ? "（如 " + firstElapsed + "）" : ""));
                if (upcoming > 0)
                    parts.Add(upcoming + " 家即将到期");
            }
            catch { }
            // Returns an empty string when neither group has members; otherwise the one or two
            // parts are joined with a dot separator.
            return parts.Count == 0 ? "" : string.Join("    ·    ", parts);
        }

        // 取消退货单：从明细选中行里收集，批量标记作废
        private void CancelReturn()
        {
            // Works on the selected detail rows and keeps only return rows that carry a document
            // number.
            if (gDetail.SelectedRows.Count == 0) { MessageBox.Show("请先选中要取消的退货单。", "提示"); return; }
            var ids = new List<string>();
            decimal total = 0;
            foreach (DataGridViewRow r in gDetail.SelectedRows)
            {
                if (r.IsNewRow) continue;
                string tipo = Convert.ToString(r.Cells[2].Value);
                string no = Convert.ToString(r.Cells[3].Value);
                if (tipo != "退货" || string.IsNullOrEmpty(no)) continue;
                ids.Add(no);
                // Return amounts show negative in the amount column, so the absolute value gives
                // the total shown in the confirmation.
                total += Math.Abs(Num(Convert.ToString(r.Cells[5].Value).Replace(",", "")));
            }
            if (ids.Count == 0) { MessageBox.Show("选中的行里没有退货单。", "提示"); return; }
            if (MessageBox.Show("确认取消 " + ids.Count + " 张退货单（合计 " + Money(total) + "）？\n取消后该金额会重新计入欠款。",
                "确认取消", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            int n = 0;
            try
            {
                foreach (string no in ids)
                {
                    // 只标记 Anulado=1，保留单据以便审计
                    Db.Exec("UPDATE devolucionproveedor SET Anulado=1 WHERE DocumentoNo=" + DocId(no));
                    n++;
                }
                Reload();
                MessageBox.Show("已取消 " + n + " 张退货单。", "完成");
            }
            catch (Exception ex) { MessageBox.Show("取消失败：" + ex.Message); }
        }

        private void SettleSelected()
        {
            // Settles the selected invoices one by one, each by the debt shown in its row.
            if (gDetail.SelectedRows.Count == 0) { MessageBox.Show("请先在明细里选中要结清的单（可按住 Ctrl 多选）。", "提示"); return; }
            // 收集选中的"进货"单的 DocumentoNo，逐张把剩余欠款记一笔还款
            var docs = new System.Collections.Generic.List<string[]>(); // [docno, amount]
            decimal totalOwe = 0m;
            foreach (DataGridViewRow r in gDetail.SelectedRows)
            {
                if (r.IsNewRow) continue;
                string tipo = Convert.ToString(r.Cells[2].Value), no = Convert.ToString(r.Cells[3].Value);
                // Only invoices with a real document number qualify. Manual debts (number 0),
                // returns and payments are skipped.
                if (tipo != "进货" || string.IsNullOrEmpty(no) || no == "0") continue;
                // col 5 = 进货金额 col 6 = 折扣 col 7 = 已付 col 9 = 欠款
                // 用欠款列算,和界面显示的欠款一致
                decimal owe = Num(Convert.ToString(r.Cells[9].Value).Replace(",", ""));
                if (owe <= 0.005m) continue;
                // Amounts are carried as invariant-culture strings in [number, amount] pairs and
                // parsed back with Num in the write loop.
                docs.Add(new[] { no, owe.ToString(System.Globalization.CultureInfo.InvariantCulture) });
                totalOwe += owe;
            }
            if (docs.Count == 0) { MessageBox.Show("选中的行没有待结清的货款。", "提示"); return; }
            if (MessageBox.Show("确认结清 " + docs.Count + " 张单，合计 " + Money(totalOwe) + " ？", "确认", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            int ok = 0;
            try
            {
                foreach (var dc in docs)
                {
                    string docNo = DocId(dc[0]).ToString(CultureInfo.InvariantCulture);
                    decimal owe = Num(dc[1]);
                    // DocumentoNo 是数值列，按数值比较（不带引号）
                    var rowsTot = Db.Rows("SELECT CONVERT(COALESCE(PagoTotal,0),CHAR), CONVERT(EmpresaID,CHAR) FROM albaranproveedor WHERE DocumentoNo=" + docNo + " LIMIT 1", 2);
                    if (rowsTot.Count == 0) continue;
                    decimal paid = Num(rowsTot[0][0]);
                    string eid = rowsTot[0][1];
                    // Example: 300 already paid and 550 shown as debt give a PagoTotal of 850,
                    // which brings the invoice's debt to 0 when the grid was current.
                    decimal newPaid = paid + owe;
                    Db.Exec("UPDATE albaranproveedor SET PagoTotal=" + newPaid.ToString(System.Globalization.CultureInfo.InvariantCulture) + " WHERE DocumentoNo=" + docNo);
                    string note = ("批量结清 " + docNo).Replace("'", "''");
                    // The matching payment row carries the invoice number. So the summary's
                    // document-less payment branch doesn't count it again; it only feeds the
                    // invoice's payment date and the bill dialog's history.
                    Db.Exec("INSERT INTO proveedor_fin (EmpresaID, Tipo, Fecha, Monto, Descuento, Pagado, DocumentoNo, Nota) VALUES (" + eid + ", 'pago', '" + DateTime.Today.ToString("yyyy-MM-dd") + "', " + owe.ToString(System.Globalization.CultureInfo.InvariantCulture) + ", 0, " + owe.ToString(System.Globalization.CultureInfo.InvariantCulture) + ", " + docNo + ", '" + note + "')");
                    ok++;
                }
                Reload();
                MessageBox.Show("已结清 " + ok + " 张单，合计 " + Money(totalOwe), "完成");
            }
            catch (Exception ex) { MessageBox.Show("结清失败：" + ex.Message); }
        }

        // 右键菜单：仅手工录入行可删除（还款/退货、进货虚拟行）
        private ContextMenuStrip BuildRowMenu()
        {
            // Reads the type and number at ctxRow. The delete item is always present but only
            // enabled for manual rows.
            var menu = new ContextMenuStrip();
            string tipo = ctxRow >= 0 && ctxRow < gDetail.Rows.Count ? Convert.ToString(gDetail.Rows[ctxRow].Cells[2].Value) : "";
            string docNo = ctxRow >= 0 && ctxRow < gDetail.Rows.Count ? Convert.ToString(gDetail.Rows[ctxRow].Cells[3].Value) : "";
            bool isManual = IsManualRow(tipo, docNo);
            var del = new ToolStripMenuItem(isManual ? "删除这笔订单 / Eliminar" : "删除这笔订单（仅限手工录入）");
            del.Enabled = isManual;
            del.Click += (a, b) => DeleteManualRow();
            menu.Items.Add(del);
            return menu;
        }

        // 手工录入行：还款 / 退货 / 进货虚拟行（单据号为空 或 0）
        private bool IsManualRow(string tipo, string docNo)
        {
            // Returns false when ctxRow is out of range, which also covers the reset value -1.
            if (ctxRow < 0 || ctxRow >= gDetail.Rows.Count) return false;
            if (tipo == "还款" || tipo == "退货") return true;
            if (tipo == "进货") { if (string.IsNullOrEmpty(docNo) || docNo == "0") return true; }
            return false;
        }

        private void DeleteManualRow()
        {
            // Re-reads and re-checks the row when the item is clicked, since the grid may have
            // reloaded after the menu opened.
            if (ctxRow < 0 || ctxRow >= gDetail.Rows.Count) return;
            string tipo = Convert.ToString(gDetail.Rows[ctxRow].Cells[2].Value);
            string docNo = Convert.ToString(gDetail.Rows[ctxRow].Cells[3].Value);
            string nota = Convert.ToString(gDetail.Rows[ctxRow].Cells[4].Value);
            decimal amt = Num(Convert.ToString(gDetail.Rows[ctxRow].Cells[5].Value).Replace(",", ""));
            string dt = Convert.ToString(gDetail.Rows[ctxRow].Cells[0].Value).Trim();

            if (!IsManualRow(tipo, docNo)) return;
            // The confirmation shows type, absolute amount and note, so a negative return amount
            // reads as a positive sum.
            string what = tipo + " " + (amt != 0 ? Money(Math.Abs(amt)) : "") + (nota.Length > 0 ? "（" + nota + "）" : "");
            if (MessageBox.Show("确定删除这笔 " + what + " 吗？\n删除后不可恢复。", "确认删除", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;

            // The supplier comes from the row, so "all suppliers" finds it too.
            string eid = Convert.ToString(gDetail.Rows[ctxRow].Tag);
            try
            {
                if (tipo == "退货")
                {
                    // A return with a positive integer number loses its article rows first and
                    // then its header. Any other number deletes nothing.
                    long dn; if (long.TryParse(docNo, out dn) && dn > 0)
                    {
                        Db.Exec("DELETE FROM devolucionproveedorarticulo WHERE DocumentoNo=" + dn);
                        Db.Exec("DELETE FROM devolucionproveedor WHERE DocumentoNo=" + dn);
                    }
                }
                else
                {
                    // 还款 / 手工录入欠款：删 proveedor_fin，按 EmpresaID+Tipo+日期+|金额|+Nota 定位
                    // 用金额+日期精确定位避免误删
                    string tipoFin = tipo == "还款" ? "pago" : "compra";
                    // Rows are matched by absolute amount within a cent, because return rows show
                    // negatives and the grid shows rounded text.
                    decimal mag = Math.Abs(amt);
                    if (mag <= 0.005m)
                    {
                        MessageBox.Show("该行金额为 0，无法定位记录。", "提示"); return;
                    }
                    string notaEsc = SqlText(nota);
                    string cond = "EmpresaID=" + eid + " AND Tipo='" + tipoFin + "' AND ABS(Monto-" + mag.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")<0.01";
                    // The date is the yyyy-MM-dd text that LoadDetail cut from the datetime. Rows
                    // written by this form store only a date, so they compare equal to it.
                    if (dt.Length >= 10) cond += " AND Fecha='" + SqlText(dt.Substring(0, 10)) + "'";
                    if (notaEsc.Length > 0) cond += " AND Nota='" + notaEsc + "'";
                    // LIMIT 1 removes a single row even when several identical entries match.
                    Db.Exec("DELETE FROM proveedor_fin WHERE " + cond + " LIMIT 1");
                }
                // ctxRow is cleared because the reload rebuilds the rows and its old index no
                // longer refers to the deleted one.
                ctxRow = -1;
                Reload();
                MessageBox.Show("已删除。", "完成");
            }
            catch (Exception ex) { MessageBox.Show("删除失败：" + ex.Message); }
        }

        // 双击「备注」列：弹出多行编辑框，保存回 albaranproveedor/ devolucionproveedor/ proveedor_fin
        private void EditDetailNote(int rowIdx)
        {
            // Opens a modal editor for the row's note and writes the result to the table the row
            // came from.
            if (rowIdx < 0 || rowIdx >= gDetail.Rows.Count) return;
            var r = gDetail.Rows[rowIdx];
            string tipo = Convert.ToString(r.Cells[2].Value), no = Convert.ToString(r.Cells[3].Value);
            string cur = Convert.ToString(r.Cells[4].Value) ?? "";
            var dlg = new Form { Text = "备注 / Nota", StartPosition = FormStartPosition.CenterScreen, ClientSize = new Size(560, 260),
                Font = new Font("Microsoft YaHei", 10.5f), MaximizeBox = false, MinimizeBox = false, BackColor = Color.White };
            var lbl = new Label { Text = tipo + "  " + no, Left = 16, Top = 12, Width = 520, Height = 22, Font = new Font("Microsoft YaHei", 11f, FontStyle.Bold), ForeColor = CAccent };
            var tb = new TextBox { Left = 16, Top = 40, Width = 520, Height = 140, Multiline = true, ScrollBars = ScrollBars.Vertical, Text = cur };
            var btnOk = new Button { Text = "保存", Left = 336, Top = 196, Width = 96, Height = 34, FlatStyle = FlatStyle.Flat, BackColor = CAccent, ForeColor = Color.White, Font = new Font("Microsoft YaHei", 10.5f, FontStyle.Bold) };
            btnOk.FlatAppearance.BorderSize = 0;
            var btnNo = new Button { Text = "取消", Left = 440, Top = 196, Width = 96, Height = 34, FlatStyle = FlatStyle.Flat, BackColor = CHead };
            btnNo.FlatAppearance.BorderColor = CLine;
            btnNo.Click += (a, b) => dlg.Close();
            btnOk.Click += (a, b) =>
            {
                string nt = SqlText(tb.Text.Trim());
                try
                {
                    // Invoices and returns with a document number are updated by that number.
                    // Every other row is a proveedor_fin entry located by supplier, type, amount
                    // and date.
                    if (tipo == "进货" && !string.IsNullOrEmpty(no) && no != "0")
                        Db.Exec("UPDATE albaranproveedor SET Observacion='" + nt + "' WHERE DocumentoNo=" + DocId(no));
                    else if (tipo == "退货" && !string.IsNullOrEmpty(no) && no != "0")
                        Db.Exec("UPDATE devolucionproveedor SET Observacion='" + nt + "' WHERE DocumentoNo=" + DocId(no));
                    else
                    {
                        // 还款 / 欠款 / 手工单 → 改 proveedor_fin，按供应商+类型+金额+日期定位
                        string eidN = Convert.ToString(r.Tag);
                        string dt = Convert.ToString(r.Cells[0].Value).Trim();
                        decimal mag = Math.Abs(Num(Convert.ToString(r.Cells[5].Value).Replace(",", "")));
                        // Any type other than a payment is treated as a compra row.
                        string t2 = tipo == "还款" ? "pago" : "compra";
                        string cond = "EmpresaID=" + eidN + " AND Tipo='" + t2 + "' AND ABS(Monto-" + mag.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")<0.01";
                        if (dt.Length >= 10) cond += " AND Fecha='" + SqlText(dt.Substring(0, 10)) + "'";
                        Db.Exec("UPDATE proveedor_fin SET Nota='" + nt + "' WHERE " + cond + " LIMIT 1");
                    }
                    // The dialog closes and the grids reload only after the update succeeded; on
                    // failure the editor stays open.
                    dlg.Close(); Reload();
                }
                catch (Exception ex) { MessageBox.Show("保存失败：" + ex.Message); }
            };
            dlg.Controls.AddRange(new Control[] { lbl, tb, btnOk, btnNo });
            // Focuses the text and selects it all once the dialog is visible, so typing replaces
            // the old note.
            dlg.Shown += (a, b) => { tb.Focus(); tb.SelectAll(); };
            dlg.ShowDialog(this);
        }

        // 「金额」列编辑结束：写回 albaranproveedor.Total（进货单）或 proveedor_fin.Monto（手工欠款），然后 Reload()
        private void EditDetailAmount(int rowIdx)
        {
            if (rowIdx < 0 || rowIdx >= gDetail.Rows.Count) return;
            var r = gDetail.Rows[rowIdx];
            string tipo = Convert.ToString(r.Cells[2].Value), no = Convert.ToString(r.Cells[3].Value);
            string amtStr = Convert.ToString(r.Cells[5].Value).Replace(",", "").Trim();
            decimal v;
            // Rejects text that doesn't parse or is negative, then reloads so the stored value
            // returns to the cell.
            if (!decimal.TryParse(amtStr, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out v) || v < 0)
            { MessageBox.Show("请输入有效金额。", "提示"); Reload(); return; }
            // Only purchase rows can change their amount; any other type is reloaded unchanged.
            if (tipo != "进货") { MessageBox.Show("只有进货行可以改金额。", "提示"); Reload(); return; }

            string eid = Convert.ToString(r.Tag);

            // A manual debt row is found by supplier, type and its amount before editing
            // (_oldAmt), matched within a cent. Its date and note are not part of the match.
            if (string.IsNullOrEmpty(no) || no == "0")
            {
                // 手工录入行：在 proveedor_fin 原地改
                string cond = "EmpresaID=" + eid + " AND Tipo='compra' AND Abs(Monto-" + _oldAmt.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")<0.01";
                try
                {
                    Db.Exec("UPDATE proveedor_fin SET Monto=" + v.ToString(System.Globalization.CultureInfo.InvariantCulture) + " WHERE " + cond + " LIMIT 1");
                    Reload();
                }
                catch (Exception ex) { MessageBox.Show("保存失败：" + ex.Message); }
                return;
            }

            // 真实单据：改 albaranproveedor.Total。折扣/已付保持原样
            try
            {
                // For an invoice only Total changes, so its debt shifts by the same difference:
                // raising Total from 1000 to 1200 raises the debt by 200.
                Db.Exec("UPDATE albaranproveedor SET Total=" + v.ToString(System.Globalization.CultureInfo.InvariantCulture) + " WHERE DocumentoNo=" + DocId(no));
                Reload();
            }
            catch (Exception ex) { MessageBox.Show("保存失败：" + ex.Message); Reload(); }
        }

        // ============================ 欠款单取消(清错单) ============================
        private void CancelDebt()
        {
            // Deletes manual debts of the selected supplier only.
            string eid = CurProvId;
            if (eid == "0") { MessageBox.Show("请先选择具体供应商。", "提示"); return; }
            // 收集手工录入的欠款单
            var dbts = new System.Collections.Generic.List<string[]>();
            // 优先从明细里选中行取（比从最近50条猜准）
            foreach (DataGridViewRow r in gDetail.SelectedRows)
            {
                if (r.IsNewRow) continue;
                string ty = Convert.ToString(r.Cells[2].Value), no = Convert.ToString(r.Cells[3].Value);
                if (ty != "进货" || !(string.IsNullOrEmpty(no) || no == "0")) continue; // 只管手工欠款(没单据号的)
                // Purchase amounts are positive here, so rows without an amount are skipped. Date
                // and note travel with the amount to narrow each delete.
                decimal mag = Num(Convert.ToString(r.Cells[5].Value).Replace(",", "")); // 进货=正数
                if (mag <= 0.005m) continue;
                string dt = Convert.ToString(r.Cells[0].Value).Trim();
                string nt = Convert.ToString(r.Cells[4].Value);
                dbts.Add(new[] { mag.ToString(System.Globalization.CultureInfo.InvariantCulture), dt, nt });
            }
            if (dbts.Count == 0)
            {
                // 没选中则自动抓该供应商最近的手工欠款单
                var auto = Db.Rows("SELECT CONVERT(Monto,CHAR), DATE_FORMAT(Fecha,'%Y-%m-%d'), COALESCE(Nota,'') FROM proveedor_fin WHERE EmpresaID=" + eid + " AND Tipo='compra' ORDER BY Fecha DESC LIMIT 50", 3);
                if (auto.Count == 0) { MessageBox.Show("该供应商没有手工录入的欠款单。", "提示"); return; }
                foreach (var a2 in auto) dbts.Add(a2);
            }
            decimal total = 0m;
            foreach (var a3 in dbts) total += Num(a3[0]);
            if (MessageBox.Show("取消 " + dbts.Count + " 笔欠款单，合计 " + Money(total) + "？\n删除后欠款会相应减少。", "确认取消欠款单",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            int n = 0;
            try
            {
                foreach (var x in dbts)
                {
                    decimal amt = Num(x[0]);
                    string dt = x[1];
                    string nt = SqlText(x[2]);
                    // Each entry deletes at most one row matching supplier, type, amount within a
                    // cent and, when present, date and note.
                    string cond = "EmpresaID=" + eid + " AND Tipo='compra' AND ABS(Monto-" + amt.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")<0.01";
                    if (dt.Length >= 10) cond += " AND Fecha='" + SqlText(dt.Substring(0, 10)) + "'";
                    if (nt.Length > 0) cond += " AND Nota='" + nt + "'";
                    n += Db.Exec("DELETE FROM proveedor_fin WHERE " + cond + " LIMIT 1");
                }
                Reload();
                MessageBox.Show("已取消 " + n + " 笔欠款单，共 " + Money(total), "完成");
            }
            catch (Exception ex) { MessageBox.Show("取消失败：" + ex.Message); }
        }

        // 单笔进货单弹窗：折扣(% / 金额双向) +付款，一处搞定。
        private void OpenBillDialog(int rowIdx)
        {
            // Handles one purchase row. An invoice (with a document number) is read from
            // albaranproveedor, and a manual debt (number empty or 0) from the grid cells.
            if (rowIdx < 0 || rowIdx >= gDetail.Rows.Count) return;
            var gr = gDetail.Rows[rowIdx];
            string tipo = Convert.ToString(gr.Cells[2].Value), docNo = Convert.ToString(gr.Cells[3].Value);
            string provName = Convert.ToString(gr.Cells[1].Value);
            string dt = Convert.ToString(gr.Cells[0].Value);
            if (tipo != "进货") { MessageBox.Show("只有进货/欠款行可以加折扣和付款。", "提示"); return; }

            // 判断是真实单据还是手工欠款虚拟行(DocumentoNo=空或0)
            bool isManual = string.IsNullOrEmpty(docNo) || docNo == "0";
            // docKey is the parsed invoice number, or "0" for a manual debt.
            string docKey = isManual ? "0" : DocId(docNo).ToString(CultureInfo.InvariantCulture);
            // 读单头(原价 + 折扣 + 已付 + 供应商)
            var bRows = isManual ? new List<string[]>() : Db.Rows("SELECT CONVERT(Total,CHAR), CONVERT(DescuentoTotal,CHAR), CONVERT(PagoTotal,CHAR), CONVERT(EmpresaID,CHAR) FROM albaranproveedor WHERE DocumentoNo=" + docKey + " LIMIT 1", 4);
            decimal tot, curDisc, paid; string eid;
            if (bRows.Count == 0 && !isManual) { MessageBox.Show("单据不存在。", "提示"); return; }
            if (isManual)
            {
                // 从明细这行取金额 / 折扣 / 已付
                tot = Num(Convert.ToString(gr.Cells[5].Value).Replace(",", ""));
                curDisc = Num(Convert.ToString(gr.Cells[6].Value).Replace(",", ""));
                paid = Num(Convert.ToString(gr.Cells[7].Value).Replace(",", ""));
                eid = Convert.ToString(gr.Tag);
                // A manual row with no amount can't be found again, since every write for it
                // matches on the amount.
                if (tot <= 0.005m) { MessageBox.Show("该行金额为 0，无法付款。", "提示"); return; }
            }
            else
            {
                tot = Num(bRows[0][0]); curDisc = Num(bRows[0][1]); paid = Num(bRows[0][2]); eid = bRows[0][3];
            }
            // 本单历史付款
            decimal myPaid = 0; int myCnt = 0;
            try
            {
                // 真实单据按 DocumentoNo 匹配；手工欠款的付款 DocumentoNo=0，靠供应商+固定备注识别
                string provWhere = isManual ? " AND EmpresaID=" + eid + " AND DocumentoNo=0 AND Nota='手工欠款付款'" : " AND DocumentoNo=" + docKey;
                // Counts and sums the earlier payments. The count enables the undo button and the
                // sum is what undo takes off the paid amount.
                var pr = Db.Rows("SELECT CONVERT(COALESCE(SUM(Monto),0),CHAR), CONVERT(COUNT(*),CHAR) FROM proveedor_fin WHERE Tipo='pago'" + provWhere, 2);
                if (pr.Count > 0) { myPaid = Num(pr[0][0]); int.TryParse(pr[0][1], out myCnt); }
            }
            catch { }

            var dlg = new Form { Text = "进货单 " + docNo, StartPosition = FormStartPosition.CenterScreen, ClientSize = new Size(600, 400),
                Font = new Font("Microsoft YaHei", 10.5f), FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, BackColor = Color.White };
            var lbl1 = new Label { Text = provName + "   " + dt, Left = 16, Top = 12, Width = 480, Height = 24, Font = new Font("Microsoft YaHei", 12f, FontStyle.Bold), ForeColor = CAccent };
            var lbl2 = new Label { Text = "货品总额", Left = 16, Top = 52, AutoSize = true, ForeColor = CMuted };
            var lblTot = new Label { Text = Money(tot), Left = 16, Top = 72, Width = 140, Height = 28, Font = new Font("Microsoft YaHei", 13f, FontStyle.Bold) };
            // Current discount as a percentage of the total: 50 on 1000 shows 5, and a total of 0
            // shows 0.
            decimal curPct = tot > 0 ? curDisc / tot * 100m : 0m;
            var lbl3 = new Label { Text = "折扣 %（最多三级，累乘）", Left = 176, Top = 52, AutoSize = true, ForeColor = CMuted };
            var tbPct = new TextBox { Left = 176, Top = 72, Width = 52, Font = new Font("Microsoft YaHei", 12f), TextAlign = HorizontalAlignment.Right, Text = curPct.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) };
            var lblPctX = new Label { Text = "%", Left = 230, Top = 76, AutoSize = true, Font = new Font("Microsoft YaHei", 11f), ForeColor = CMuted };
            var tbPct2 = new TextBox { Left = 248, Top = 72, Width = 52, Font = new Font("Microsoft YaHei", 12f), TextAlign = HorizontalAlignment.Right, Text = "" };
            var lblPctX2 = new Label { Text = "%", Left = 302, Top = 76, AutoSize = true, Font = new Font("Microsoft YaHei", 11f), ForeColor = CMuted };
            var tbPct3 = new TextBox { Left = 320, Top = 72, Width = 52, Font = new Font("Microsoft YaHei", 12f), TextAlign = HorizontalAlignment.Right, Text = "" };
            var lblPctX3 = new Label { Text = "%", Left = 374, Top = 76, AutoSize = true, Font = new Font("Microsoft YaHei", 11f), ForeColor = CMuted };
            var lDiscAmt = new Label { Text = "= " + Money(curDisc), Left = 176, Top = 100, Width = 250, Height = 22, Font = new Font("Microsoft YaHei", 11f, FontStyle.Bold), ForeColor = Color.FromArgb(192, 57, 43) };
            var tbDisc = new TextBox { Left = 176, Top = 124, Width = 90, Font = new Font("Microsoft YaHei", 10.5f), TextAlign = HorizontalAlignment.Right, Text = curDisc.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) };
            var lblDiscTip = new Label { Text = "金额（可手改）", Left = 272, Top = 128, AutoSize = true, ForeColor = CMuted, Font = new Font("Microsoft YaHei", 8.5f) };
            var lbl4 = new Label { Text = "本次还款总额（填了自动反算折扣）", Left = 400, Top = 52, AutoSize = true, ForeColor = CMuted };
            var tbPay = new TextBox { Left = 400, Top = 72, Width = 150, Font = new Font("Microsoft YaHei", 13f), TextAlign = HorizontalAlignment.Right };
            var lNet = new Label { Left = 16, Top = 202, Width = 560, Height = 30, Font = new Font("Microsoft YaHei", 12f, FontStyle.Bold), ForeColor = Color.FromArgb(40, 48, 60) };
            // Shows the paid amount and, when present, how many payments this window recorded and
            // their sum.
            var lPaid = new Label { Left = 16, Top = 232, Width = 560, Height = 24, ForeColor = CMuted, Font = new Font("Microsoft YaHei", 9.5f), Text = "已付 " + Money(paid) + (myCnt > 0 ? "      本模块已记 " + myCnt + " 笔，共 " + Money(myPaid) : "") };
            // Undo is only possible when at least one earlier payment was found.
            var btnUndo = new Button { Text = "撤销本单付款", Left = 16, Top = 310, Width = 130, Height = 36, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(255, 240, 235), ForeColor = Color.FromArgb(180, 60, 30), Font = new Font("Microsoft YaHei", 10f, FontStyle.Bold), Enabled = myCnt > 0 };
            btnUndo.FlatAppearance.BorderColor = Color.FromArgb(230, 180, 165);
            btnUndo.Click += (a, b) =>
            {
                if (myCnt <= 0) return;
                if (MessageBox.Show("确定撤销本单已记的 " + myCnt + " 笔付款（共 " + Money(myPaid) + "）？\n单据的已付金额会同步退回。",
                    "确认撤销", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
                try
                {
                    if (isManual)
                    {
                        // 手工单没有 albaranproveedor 可退，只删 proveedor_fin 里 Tipo='pago' & DocumentoNo=0
                        // 再把对应那行"进货"欠款行的 Pagado 相应扣回（按日期+金额+备注定位）
                        string dtN = Convert.ToString(gr.Cells[0].Value).Trim();
                        string ntN = SqlText(Convert.ToString(gr.Cells[4].Value));
                        string eidN = eid;
                        // The manual branch deletes up to myCnt payment rows of this supplier that
                        // carry the fixed manual-payment note. It then finds the debt row by
                        // amount, date and note.
                        decimal totN = tot;
                        // 先删付款记录（共 myCnt 条）
                        Db.Exec("DELETE FROM proveedor_fin WHERE EmpresaID=" + eidN + " AND Tipo='pago' AND DocumentoNo=0 AND Nota='手工欠款付款' LIMIT " + myCnt);
                        // 再改欠款行 Pagado（减回去）
                        decimal paidNewN = paid - myPaid;
                        // Paid goes back by the summed earlier payments, floored at 0: 400 paid
                        // with 300 recorded here leaves 100.
                        if (paidNewN < 0) paidNewN = 0;
                        string condU = "EmpresaID=" + eidN + " AND Tipo='compra' AND ABS(Monto-" + totN.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")<0.01";
                        if (dtN.Length >= 10) condU += " AND Fecha='" + SqlText(dtN.Substring(0, 10)) + "'";
                        if (ntN.Length > 0) condU += " AND Nota='" + ntN + "'";
                        Db.Exec("UPDATE proveedor_fin SET Pagado=" + paidNewN.ToString(System.Globalization.CultureInfo.InvariantCulture) + " WHERE " + condU + " LIMIT 1");
                        dlg.Close(); Reload();
                        MessageBox.Show("已撤销，该欠款行已付恢复为 " + Money(paidNewN), "完成");
                        return;
                    }
                    // 真实单据：删 proveedor_fin 里该单的 pago 并把 albaranproveedor.PagoTotal 退回去
                    Db.Exec("DELETE FROM proveedor_fin WHERE Tipo='pago' AND DocumentoNo=" + docKey);
                    decimal paidNew = paid - myPaid;
                    if (paidNew < 0) paidNew = 0;
                    Db.Exec("UPDATE albaranproveedor SET PagoTotal=" + paidNew.ToString(System.Globalization.CultureInfo.InvariantCulture) + " WHERE DocumentoNo=" + docKey);
                    dlg.Close(); Reload();
                    MessageBox.Show("已撤销，单据已付恢复为 " + Money(paidNew), "完成");
                }
                catch (Exception ex) { MessageBox.Show("撤销失败：" + ex.Message); }
            };

            // —— 双向联动：% ⇄ 金额 ⇄ 还款额 ——
            Action upd = () =>
            {
                // 以折扣金额为准：无论是% 还是付款额带出来的，读回来就是折扣本身
                decimal d = 0, p = 0;
                decimal.TryParse(tbDisc.Text.Trim().Replace(",", ""), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out d);
                decimal.TryParse(tbPay.Text.Trim().Replace(",", ""), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out p);
                if (d < 0) d = 0;
                // The discount is clamped to 0..total, and the debt after this payment = (total -
                // discount) - paid - payment. For example, 1000 - 100 - 300 - 600 = 0.
                if (d > tot) d = tot;
                decimal netAmt = tot - d;
                decimal owe = netAmt - paid - p;
                lDiscAmt.Text = "= " + Money(d);
                lNet.Text = "折后 " + Money(netAmt) + "     本次付款后欠 " + Money(owe);
                lNet.ForeColor = owe > 0.005m ? Color.FromArgb(192, 57, 43) : Color.FromArgb(15, 110, 60);
            };
            Action pctToAmt = () =>
            {
                // 任一框(三个框互乘)改折扣% → 反算金额
                decimal v = 0m, v2 = 0m, v3 = 0m;
                decimal.TryParse(tbPct.Text.Trim().Replace("%", ""), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out v);
                decimal.TryParse(tbPct2.Text.Trim().Replace("%", ""), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out v2);
                decimal.TryParse(tbPct3.Text.Trim().Replace("%", ""), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out v3);
                if (v < 0) v = 0; if (v > 100) v = 100;
                if (v2 < 0) v2 = 0; if (v2 > 100) v2 = 100;
                if (v3 < 0) v3 = 0; if (v3 > 100) v3 = 100;
                // Up to three percentages apply one after another: 10% then 5% leave 0.90 × 0.95 =
                // 0.855 of the total, a discount of 29.00 on 200. Each value is clamped to 0..100,
                // and an empty box counts as 0.
                decimal combo = (1 - v / 100m) * (1 - v2 / 100m) * (1 - v3 / 100m);
                decimal amt = (tot * (1 - combo));
                amt = Math.Round(amt, 2);
                // _syncing stops the discount box's handler from rewriting the percentage boxes,
                // which would clear the second and third levels.
                _syncing = true; tbDisc.Text = amt.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture); _syncing = false;
                upd();
            };
            // 三个折扣框任一变化 → 反算金额（互乘）
            tbPct.TextChanged += (a, b) => { if (!_syncing) pctToAmt(); };
            tbPct2.TextChanged += (a, b) => { if (!_syncing) pctToAmt(); };
            tbPct3.TextChanged += (a, b) => { if (!_syncing) pctToAmt(); };
            tbDisc.TextChanged += (a, b) =>
            {
                // 金额填了 → 反算% 写回上面那个框方便看
                if (!_syncing && tot > 0)
                {
                    decimal d = 0;
                    if (decimal.TryParse(tbDisc.Text.Trim().Replace(",", ""), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out d))
                    {
                        if (d < 0) d = 0; if (d > tot) d = tot;
                        // A discount typed as an amount becomes a single-level percentage: 50 on
                        // 1000 writes 5 and clears the other two boxes.
                        decimal p4 = Math.Round(d / tot * 100m, 2);
                        _syncing = true;
                        tbPct.Text = p4.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
                        tbPct2.Text = ""; tbPct3.Text = ""; // 只单级
                        _syncing = false;
                    }
                }
                upd();
            };
            tbPay.TextChanged += (a, b) =>
            {
                // When a value is being written from code with _syncing set, only the labels are
                // refreshed.
                if (_syncing) { upd(); return; }
                decimal p = 0;
                if (decimal.TryParse(tbPay.Text.Trim().Replace(",", ""), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out p) && p > 0 && tot > 0)
                {
                    // 还款总额 = 折扣金额 + 已付 + 本次 → 反算折扣金额
                    decimal paidAll = p + paid;
                    if (paidAll > tot) paidAll = tot;
                    decimal d = tot - paidAll;
                    if (d < 0) d = 0;
                    decimal p3 = Math.Round(d / tot * 100m, 2);
                    _syncing = true;
                    tbDisc.Text = d.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
                    tbPct.Text = p3.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
                    tbPct2.Text = ""; tbPct3.Text = "";
                    _syncing = false;
                }
                upd();
            };

            var btnFull = new Button { Text = "付清本单", Left = 400, Top = 160, Width = 150, Height = 28, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(232, 246, 238), ForeColor = Color.FromArgb(15, 110, 60), Font = new Font("Microsoft YaHei", 10f) };
            btnFull.FlatAppearance.BorderColor = Color.FromArgb(170, 215, 190);
            btnFull.Click += (a, b) =>
            {
                // 点「付清」= 把当前折扣金额（tbDisc）锁定，按 折后-已付 付清剩余
                decimal dc = 0;
                decimal.TryParse(tbDisc.Text.Trim().Replace(",", ""), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out dc);
                // Pays what remains after the current discount, never below 0: total 1000,
                // discount 50 and paid 300 fill 650.
                decimal netAmt = tot - dc;
                decimal owe = netAmt - paid;
                if (owe < 0) owe = 0;
                tbPay.Text = owe.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
            };
            var btnDlgSave = new Button { Text = "保存", Left = 300, Top = 310, Width = 110, Height = 36, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(200, 16, 46), ForeColor = Color.White, Font = new Font("Microsoft YaHei", 10.5f, FontStyle.Bold) };
            btnDlgSave.FlatAppearance.BorderSize = 0;
            var btnCancel = new Button { Text = "取消", Left = 420, Top = 310, Width = 110, Height = 36, FlatStyle = FlatStyle.Flat, BackColor = CHead };
            btnCancel.FlatAppearance.BorderColor = CLine;
            btnCancel.Click += (a, b) => dlg.Close();
            btnDlgSave.Click += (a, b) =>
            {
                decimal dv = 0, pv = 0;
                decimal.TryParse(tbDisc.Text.Trim().Replace(",", ""), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out dv);
                decimal.TryParse(tbPay.Text.Trim().Replace(",", ""), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out pv);
                // Empty or unparsable boxes count as 0; only negative values are rejected.
                if (dv < 0 || pv < 0) { MessageBox.Show("金额不能为负。", "提示"); return; }
                try
                {
                    if (isManual)
                    {
                        // 手工欠款单：没有 albaranproveedor 可写，直接改 proveedor_fin 里的 compra 行
                        string dt = Convert.ToString(gr.Cells[0].Value).Trim();
                        string nt = SqlText(Convert.ToString(gr.Cells[4].Value));
                        // The manual debt row is found by supplier, amount, date and note and gets
                        // the discount. A payment inserts a row with the fixed note, which the
                        // history query and undo look for, and adds the same amount to the debt
                        // row's Pagado.
                        string cond = "EmpresaID=" + eid + " AND Tipo='compra' AND ABS(Monto-" + tot.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")<0.01";
                        if (dt.Length >= 10) cond += " AND Fecha='" + SqlText(dt.Substring(0, 10)) + "'";
                        if (nt.Length > 0) cond += " AND Nota='" + nt + "'";
                        Db.Exec("UPDATE proveedor_fin SET Descuento=" + dv.ToString(System.Globalization.CultureInfo.InvariantCulture) + " WHERE " + cond + " LIMIT 1");
                        if (pv > 0.005m)
                        {
                            Db.Exec("INSERT INTO proveedor_fin (EmpresaID, Tipo, Fecha, Monto, Descuento, Pagado, DocumentoNo, Nota) VALUES ("
                                + eid + ", 'pago', '" + DateTime.Today.ToString("yyyy-MM-dd") + "', " + pv.ToString(System.Globalization.CultureInfo.InvariantCulture) + ", 0, "
                                + pv.ToString(System.Globalization.CultureInfo.InvariantCulture) + ", 0, '手工欠款付款')");
                            Db.Exec("UPDATE proveedor_fin SET Pagado=COALESCE(Pagado,0)+" + pv.ToString(System.Globalization.CultureInfo.InvariantCulture) + " WHERE " + cond + " LIMIT 1");
                        }
                    }
                    else
                    {
                        // The discount replaces DescuentoTotal. A payment inserts a linked payment
                        // row and sets PagoTotal to the paid amount read when the dialog opened
                        // plus this payment.
                        Db.Exec("UPDATE albaranproveedor SET DescuentoTotal=" + dv.ToString(System.Globalization.CultureInfo.InvariantCulture) + " WHERE DocumentoNo=" + docKey);
                        if (pv > 0.005m)
                        {
                            string note = SqlText("单据付款 " + docNo);
                            Db.Exec("INSERT INTO proveedor_fin (EmpresaID, Tipo, Fecha, Monto, Descuento, Pagado, DocumentoNo, Nota) VALUES ("
                                + eid + ", 'pago', '" + DateTime.Today.ToString("yyyy-MM-dd") + "', " + pv.ToString(System.Globalization.CultureInfo.InvariantCulture) + ", 0, "
                                + pv.ToString(System.Globalization.CultureInfo.InvariantCulture) + ", " + docKey + ", '" + note + "')");
                            // 同步把本单的已付金额写回 albaranproveedor.PagoTotal
                            decimal paidNew = paid + pv;
                            Db.Exec("UPDATE albaranproveedor SET PagoTotal=" + paidNew.ToString(System.Globalization.CultureInfo.InvariantCulture) + " WHERE DocumentoNo=" + docKey);
                        }
                    }
                    dlg.Close(); Reload();
                    MessageBox.Show("已保存。", "完成");
                }
                catch (Exception ex) { MessageBox.Show("保存失败：" + ex.Message); }
            };

            dlg.Controls.AddRange(new Control[] { lbl1, lbl2, lblTot, lbl3, tbPct, lblPctX, tbPct2, lblPctX2, tbPct3, lblPctX3, lDiscAmt, tbDisc, lblDiscTip,
                lbl4, tbPay, btnFull, lNet, lPaid, btnUndo, btnDlgSave, btnCancel });
            // Fills the net and debt labels once before the dialog is shown.
            upd();
            dlg.Shown += (a, b) => { tbDisc.Focus(); tbDisc.SelectAll(); };
            dlg.ShowDialog(this);
        }

        // 账期设置：账期天数 / 每月固定付款日 / 提前提醒天数
        private void OpenPlazoDialog()
        {
            string id = CurProvId;
            if (id == "0") { MessageBox.Show("请先选择具体供应商。", "提示"); return; }
            // Defaults used when the supplier has no terms row: no credit days, no fixed payment
            // day, a warning 3 days ahead and reminders on.
            int dias = 0, diaPago = 0, aviso = 3; string note = ""; bool on = true;
            try
            {
                var rows = Db.Rows("SELECT CONVERT(DiasCredito,CHAR), CONVERT(DiaPago,CHAR), CONVERT(AvisoAntes,CHAR), COALESCE(Nota,''), CONVERT(Activo,CHAR) FROM proveedor_plazo WHERE EmpresaID=" + id + " LIMIT 1", 5);
                if (rows.Count > 0)
                {
                    int.TryParse(rows[0][0], out dias);
                    int.TryParse(rows[0][1], out diaPago);
                    int.TryParse(rows[0][2], out aviso);
                    note = rows[0][3];
                    // Any stored value other than "0" counts as active.
                    on = rows[0][4] != "0";
                }
            }
            catch { }

            var dlg = new Form { Text = "账期设置 · Plazo de credito", StartPosition = FormStartPosition.CenterScreen, ClientSize = new Size(460, 340),
                Font = new Font("Microsoft YaHei", 10.5f), FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, BackColor = Color.White };
            var lblProv = new Label { Text = CurProvName, Left = 16, Top = 12, Width = 420, Height = 24, Font = new Font("Microsoft YaHei", 12f, FontStyle.Bold), ForeColor = CAccent };
            var lblDias = new Label { Text = "账期天数（0 = 不设账期）", Left = 16, Top = 50, AutoSize = true, ForeColor = CMuted };
            var tbDias = new TextBox { Left = 16, Top = 70, Width = 120, Font = new Font("Microsoft YaHei", 12f), TextAlign = HorizontalAlignment.Right, Text = dias.ToString() };
            var lblDiasU = new Label { Text = "天", Left = 142, Top = 76, AutoSize = true, ForeColor = CMuted };
            var lblPago = new Label { Text = "每月固定付款日（0 = 按账期算）", Left = 200, Top = 50, AutoSize = true, ForeColor = CMuted };
            var tbPago = new TextBox { Left = 200, Top = 70, Width = 100, Font = new Font("Microsoft YaHei", 12f), TextAlign = HorizontalAlignment.Right, Text = diaPago.ToString() };
            var lblPagoU = new Label { Text = "号", Left = 306, Top = 76, AutoSize = true, ForeColor = CMuted };
            var lblAviso = new Label { Text = "提前几天提醒", Left = 16, Top = 108, AutoSize = true, ForeColor = CMuted };
            var tbAviso = new TextBox { Left = 16, Top = 128, Width = 120, Font = new Font("Microsoft YaHei", 12f), TextAlign = HorizontalAlignment.Right, Text = aviso.ToString() };
            var cbOn = new CheckBox { Text = "启用提醒", Left = 200, Top = 128, Width = 200, Height = 24, Checked = on, ForeColor = Color.FromArgb(50, 60, 75) };
            var lblNota = new Label { Text = "备注", Left = 16, Top = 166, AutoSize = true, ForeColor = CMuted };
            var tbNota = new TextBox { Left = 16, Top = 186, Width = 420, Text = note };
            var lblHint = new Label { Text = "账期 = 进货日起允许赊账的天数。到期未付清会在这里提醒。", Left = 16, Top = 218, Width = 420, Height = 36, ForeColor = CMuted, Font = new Font("Microsoft YaHei", 9f) };
            var btnSave = new Button { Text = "保存", Left = 200, Top = 272, Width = 110, Height = 36, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(200, 16, 46), ForeColor = Color.White, Font = new Font("Microsoft YaHei", 10.5f, FontStyle.Bold) };
            btnSave.FlatAppearance.BorderSize = 0;
            var btnCancel = new Button { Text = "取消", Left = 326, Top = 272, Width = 110, Height = 36, FlatStyle = FlatStyle.Flat, BackColor = CHead };
            btnCancel.FlatAppearance.BorderColor = CLine;
            btnCancel.Click += (a, b) => dlg.Close();
            btnSave.Click += (a, b) =>
            {
                int d = 0, pd = 0, av = 3;
                int.TryParse(tbDias.Text.Trim(), out d);
                int.TryParse(tbPago.Text.Trim(), out pd);
                int.TryParse(tbAviso.Text.Trim(), out av);
                // Unparsable fields become 0, since that is what TryParse leaves on failure.
                // Negatives also become 0, and a payment day outside 0-31 becomes 0.
                if (d < 0) d = 0;
                if (pd < 0 || pd > 31) pd = 0;
                if (av < 0) av = 0;
                string nt = SqlText(tbNota.Text.Trim());
                try
                {
                    // REPLACE INTO writes the whole row with all five values, not just the fields
                    // that changed.
                    Db.Exec("REPLACE INTO proveedor_plazo (EmpresaID, DiasCredito, DiaPago, AvisoAntes, Activo, Nota) VALUES (" + id + ", " + d + ", " + pd + ", " + av + ", " + (cbOn.Checked ? 1 : 0) + ", '" + nt + "')");
                    dlg.Close();
                    // Reload refreshes the due notice, which reads these terms.
                    Reload();
                    MessageBox.Show("账期已保存。", "完成");
                }
                catch (Exception ex) { MessageBox.Show("保存失败：" + ex.Message); }
            };
            dlg.Controls.AddRange(new Control[] { lblProv, lblDias, tbDias, lblDiasU, lblPago, tbPago, lblPagoU, lblAviso, tbAviso, cbOn,
                lblNota, tbNota, lblHint, btnSave, btnCancel });
            dlg.ShowDialog(this);
        }

        // 给供应商退货录入(和付款一个模式)：扫条码 / 输货号加入清单,挂单/取单/导出
        // 记进 devolucionproveedor(退货单头) + devolucionproveedorarticulo(明细) 两张表
        // 这样明细里的「退货」行能自动扣减欠款，对账单也一张张可追溯
        private void OpenReturnDialog()
        {
            // Opens a modal return editor whose state is the local lines list. The grid is only a
            // view of that list, redrawn by refresh, and each list index equals its grid row
            // index.
            string id = CurProvId;
            if (id == "0") { MessageBox.Show("请先选择具体供应商。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            string provName = CurProvName;
            var lines = new List<RetLine>();

            var dlg = new Form { Text = "退货给供应商 · Devolucion a proveedor", StartPosition = FormStartPosition.CenterScreen, ClientSize = new Size(880, 620),
                Font = new Font("Microsoft YaHei", 10.5f), MinimizeBox = false, BackColor = Color.White };

            // —— 顶部：日期 + 备注（和付款界面一致）——
            var hd = new Panel { Dock = DockStyle.Top, Height = 62, BackColor = Color.FromArgb(255, 250, 243) };
            var lblRight = new Label { Text = provName + "   退货 / Devolucion", Left = 16, Top = 10, Width = 700, Height = 24, Font = new Font("Microsoft YaHei", 12f, FontStyle.Bold), ForeColor = CAccent };
            var lblD = new Label { Text = "退货日期", Left = 16, Top = 38, AutoSize = true, ForeColor = CMuted };
            var dp = new DateTimePicker { Left = 80, Top = 35, Width = 130, Format = DateTimePickerFormat.Short };
            var lblNt = new Label { Text = "备注", Left = 232, Top = 38, AutoSize = true, ForeColor = CMuted };
            var tbNote = new TextBox { Left = 272, Top = 35, Width = 400 };
            hd.Controls.AddRange(new Control[] { lblRight, lblD, dp, lblNt, tbNote });

            // —— 输入区 ——
            var pInput = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = Color.White };
            var lblS = new Label { Text = "扫码 / 输入条码", Left = 16, Top = 8, AutoSize = true, ForeColor = CMuted };
            var tbScan = new TextBox { Left = 16, Top = 28, Width = 320, Font = new Font("Microsoft YaHei", 12f) };
            var tbQty = new TextBox { Left = 348, Top = 28, Width = 80, Font = new Font("Microsoft YaHei", 12f), TextAlign = HorizontalAlignment.Right, Text = "1" };
            var btnAdd = new Button { Text = "加入", Left = 436, Top = 26, Width = 76, Height = 30, FlatStyle = FlatStyle.Flat, BackColor = CHead };
            btnAdd.FlatAppearance.BorderColor = CLine;
            var lblScan = new Label { Left = 526, Top = 32, Width = 250, Height = 22, ForeColor = CMuted };
            // 直接输入金额 → 一笔"金额类退货"（佣金退款、对账差额调整等）
            var lblAmt = new Label { Text = "或直接输入退货金额", Left = 16, Top = 62, AutoSize = true, ForeColor = CMuted };
            var tbFreeAmt = new TextBox { Left = 152, Top = 58, Width = 120, Font = new Font("Microsoft YaHei", 11f), TextAlign = HorizontalAlignment.Right };
            var btnAddAmt = new Button { Text = "加入金额", Left = 280, Top = 56, Width = 84, Height = 28, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(255, 243, 224), ForeColor = Color.FromArgb(160, 90, 10) };
            btnAddAmt.FlatAppearance.BorderColor = Color.FromArgb(230, 180, 120);
            pInput.Height = 96;
            pInput.Controls.AddRange(new Control[] { lblS, tbScan, tbQty, btnAdd, lblScan, lblAmt, tbFreeAmt, btnAddAmt });

            // —— 明细 ——
            var grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = false, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
                MultiSelect = false, SelectionMode = DataGridViewSelectionMode.CellSelect, EditMode = DataGridViewEditMode.EditOnEnter,
                RowHeadersVisible = false, BorderStyle = BorderStyle.None, BackgroundColor = Color.White, EnableHeadersVisualStyles = false, ColumnHeadersHeight = 34, GridColor = CLine };
            grid.RowTemplate.Height = 28;
            grid.ColumnHeadersDefaultCellStyle.BackColor = CHead;
            grid.ColumnHeadersDefaultCellStyle.Font = new Font("Microsoft YaHei", 9.5f, FontStyle.Bold);
            grid.DefaultCellStyle.Font = new Font("Microsoft YaHei", 10f);
            grid.Columns.Add("bar", "条码"); grid.Columns.Add("art", "货号"); grid.Columns.Add("name", "品名"); grid.Columns.Add("qty", "数量");
            grid.Columns.Add("cost", "进价"); grid.Columns.Add("sub", "小计"); grid.Columns.Add("op", "操作");
            grid.Columns[0].Width = 130; grid.Columns[1].Width = 90; grid.Columns[2].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            for (int c = 3; c <= 5; c++) { grid.Columns[c].Width = 88; grid.Columns[c].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight; }
            grid.Columns[6].Width = 96; grid.Columns[6].ReadOnly = true;
            foreach (DataGridViewColumn col in grid.Columns) col.SortMode = DataGridViewColumnSortMode.NotSortable;   // 行号即 lines 下标
            grid.ReadOnly = false;
            grid.Columns[0].ReadOnly = true; grid.Columns[1].ReadOnly = true; grid.Columns[2].ReadOnly = true;
            grid.Columns[3].ReadOnly = false; grid.Columns[4].ReadOnly = false; grid.Columns[4].DefaultCellStyle.BackColor = Color.FromArgb(255, 253, 240); // 进价单价可手改(金额类退货)
            grid.Columns[5].ReadOnly = true; grid.Columns[6].ReadOnly = true;
            grid.Columns[3].DefaultCellStyle.BackColor = Color.FromArgb(255, 253, 240);
            grid.Columns[3].DefaultCellStyle.Font = new Font("Microsoft YaHei", 11f, FontStyle.Bold);

            // —— 操作按钮 ——
            var pBtns = new Panel { Dock = DockStyle.Bottom, Height = 62, BackColor = Color.FromArgb(250, 251, 253) };
            var lblSum = new Label { Left = 16, Top = 20, Width = 336, Height = 26, Font = new Font("Microsoft YaHei", 12f, FontStyle.Bold), ForeColor = Color.FromArgb(40, 48, 60) };
            var btnHold = new Button { Text = "挂单", Left = 360, Top = 16, Width = 84, Height = 32, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(255, 243, 224), ForeColor = Color.FromArgb(160, 90, 10), Font = new Font("Microsoft YaHei", 10f, FontStyle.Bold) };
            btnHold.FlatAppearance.BorderColor = Color.FromArgb(230, 180, 120);
            var btnDelRow = new Button { Text = "删除选中", Left = 452, Top = 16, Width = 96, Height = 32, FlatStyle = FlatStyle.Flat, BackColor = CHead };
            btnDelRow.FlatAppearance.BorderColor = CLine;
            var btnExcel = new Button { Text = "导出 Excel", Left = 560, Top = 16, Width = 110, Height = 32, FlatStyle = FlatStyle.Flat, BackColor = CHead };
            btnExcel.FlatAppearance.BorderColor = CLine;
            var btnSave = new Button { Text = "保存退货", Left = 682, Top = 14, Width = 110, Height = 36, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(200, 16, 46), ForeColor = Color.White, Font = new Font("Microsoft YaHei", 10.5f, FontStyle.Bold) };
            btnSave.FlatAppearance.BorderSize = 0;
            var btnCancel = new Button { Text = "取消", Left = 800, Top = 16, Width = 66, Height = 32, FlatStyle = FlatStyle.Flat, BackColor = CHead };
            btnCancel.FlatAppearance.BorderColor = CLine;
            btnCancel.Click += (a, b) => dlg.Close();
            pBtns.Controls.AddRange(new Control[] { lblSum, btnHold, btnDelRow, btnExcel, btnSave, btnCancel });

            dlg.Controls.Add(grid); dlg.Controls.Add(pInput); dlg.Controls.Add(hd); dlg.Controls.Add(pBtns);

            // —— 刷新表格 ——
            Action refresh = () =>
            {
                // Rebuilds every row from lines, so any edit must change lines first. The total is
                // the sum of cost × quantity.
                grid.Rows.Clear();
                decimal tot = 0;
                foreach (var l in lines)
                {
                    decimal sub = l.Cost * l.Qty;
                    tot += sub;
                    int ri = grid.Rows.Add(l.Bar, l.Art, l.Name, FmtQty(l.Qty), Money(l.Cost), Money(sub), "-   +");
                    grid.Rows[ri].Cells[3].Tag = ri; // 记原始行号备用
                }
                lblSum.Text = "合计 " + lines.Count + " 项    " + Money(tot);
            };

            // —— 编辑（数量 / 单价）直接写回 lines ——
            grid.CellEndEdit += (s7, e7) =>
            {
                // 改进货单价(金额类退货行修正单价)
                if (e7.RowIndex >= 0 && e7.ColumnIndex == 4 && e7.RowIndex < lines.Count)
                {
                    // A cost edit in column 4 parses the cell, floors it at 0 and stores it on the
                    // line; unparsable text becomes 0.
                    decimal pc2; decimal.TryParse(Convert.ToString(grid.Rows[e7.RowIndex].Cells[4].Value).Replace(",", ""), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out pc2);
                    if (pc2 < 0) pc2 = 0;
                    lines[e7.RowIndex].Cost = pc2;
                    // The redraw is deferred so the grid isn't cleared while its own edit event is
                    // still running.
                    BeginInvoke(new Action(() => { refresh(); }));
                    return;
                }
                if (e7.RowIndex < 0 || e7.ColumnIndex != 3) return;
                if (e7.RowIndex >= lines.Count) return;
                string t = Convert.ToString(grid.Rows[e7.RowIndex].Cells[3].Value);
                decimal q; decimal.TryParse(t, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out q);
                // A quantity of 0, a negative one or unparsable text removes the line; otherwise
                // the typed quantity replaces the old one.
                if (q <= 0) lines.RemoveAt(e7.RowIndex); else lines[e7.RowIndex].Qty = q;
                BeginInvoke(new Action(() => { refresh(); }));
            };
            // 单击 操作列 ± 按钮：左半边减、右半边加 1
            grid.CellMouseDown += (s8, e8) =>
            {
                if (e8.RowIndex < 0 || e8.ColumnIndex != 6) return;
                if (e8.RowIndex >= lines.Count) return;
                // The operation cell is split at its middle. A click left of it subtracts 1 and
                // removes the line at 0, and a click right of it adds 1.
                int cellW = grid.Rows[e8.RowIndex].Cells[6].Size.Width;
                bool left = e8.X < cellW / 2;
                var l = lines[e8.RowIndex];
                if (left) { l.Qty -= 1; if (l.Qty <= 0) lines.RemoveAt(e8.RowIndex); }
                else l.Qty += 1;
                BeginInvoke(new Action(() => { refresh(); }));
            };
            // 键盘 + / - 快捷调数量（选中行）
            grid.KeyDown += (s9, e9) =>
            {
                if (grid.CurrentRow == null) return;
                int ri = grid.CurrentRow.Index;
                if (ri < 0 || ri >= lines.Count) return;
                // Keys.Add or key code 187 adds one. Keys.Subtract or key code 189 subtracts one
                // and removes the line at 0, and Delete removes it. SuppressKeyPress keeps the key
                // from reaching the grid.
                if (e9.KeyCode == Keys.Add || (int)e9.KeyCode == 187) { lines[ri].Qty += 1; refresh(); e9.SuppressKeyPress = true; }
                else if (e9.KeyCode == Keys.Subtract || (int)e9.KeyCode == 189) { lines[ri].Qty -= 1; if (lines[ri].Qty <= 0) lines.RemoveAt(ri); refresh(); e9.SuppressKeyPress = true; }
                else if (e9.KeyCode == Keys.Delete) { lines.RemoveAt(ri); refresh(); e9.SuppressKeyPress = true; }
            };
            grid.CellDoubleClick += (s10, e10) => { if (e10.RowIndex < 0) return; if (e10.ColumnIndex == 3) grid.BeginEdit(true); };

            // —— 按条码添加 ——
            Action<string> addByKey = (key) =>
            {
                key = (key ?? "").Trim();
                if (key.Length == 0) return;
                string k2 = SqlText(key);
                // Looks up one article by barcode or by article id and takes its cost price as the
                // return price.
                var rows = Db.Rows("SELECT ArticuloID, CodigoBarra, IF(NombreCN<>'',NombreCN,NombreES), PrecioCoste FROM articulo WHERE CodigoBarra='" + k2 + "' OR ArticuloID='" + k2 + "' LIMIT 1", 4);
                if (rows.Count == 0) { lblScan.Text = "未找到：" + key; lblScan.ForeColor = Color.FromArgb(192, 57, 43); return; }
                string art = rows[0][0], bar = rows[0][1], nm = rows[0][2];
                decimal cost = Num(rows[0][3]);
                decimal add = 1;
                // The quantity comes from tbQty; 0, negative or unparsable values become 1.
                decimal.TryParse((tbQty.Text ?? "1").Trim(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out add);
                if (add <= 0) add = 1;
                bool merged = false; int lastIdx = -1;
                for (int i = 0; i < lines.Count; i++)
                {
                    // A line with the same article id is increased rather than added a second
                    // time.
                    if (lines[i].Art == art) { lines[i].Qty += add; merged = true; lastIdx = i; break; }
                }
                if (!merged)
                {
                    var l = new RetLine { Art = art, Bar = bar, Name = nm, Qty = add, Cost = cost };
                    lines.Add(l);
                }
                lblScan.Text = "已加入：" + nm + "  x" + FmtQty(add);
                lblScan.ForeColor = Color.FromArgb(15, 110, 60);
                tbScan.Clear(); tbQty.Text = "1";
                refresh();
                // Only a merged line is highlighted and scrolled into view; a new line is simply
                // appended at the end.
                if (lastIdx >= 0 && lastIdx < grid.Rows.Count)
                {
                    // 重置所有行底色，再高亮本次改动的那行
                    foreach (DataGridViewRow r in grid.Rows) r.DefaultCellStyle.BackColor = Color.White;
                    grid.Rows[lastIdx].DefaultCellStyle.BackColor = Color.FromArgb(232, 246, 238);
                    grid.FirstDisplayedScrollingRowIndex = lastIdx;
                }
                tbScan.Focus();
            };
            // 扫码枪 / 回车
            tbScan.KeyDown += (s5, e5) =>
            {
                // F2 or the keypad multiply key moves focus to the quantity box for the next scan.
                if (e5.KeyCode == Keys.F2 || e5.KeyCode == Keys.Multiply) { e5.SuppressKeyPress = true; tbQty.Focus(); tbQty.SelectAll(); return; }
                if (e5.KeyCode != Keys.Enter) return;
                e5.SuppressKeyPress = true;
                string k = (tbScan.Text ?? "").Trim();
                tbScan.Clear();
                if (k.Length == 0) return;
                // 支持 "5+" / "+5" / "5-" / "-5" 调整选中行数量；单纯数字(<=4位)仍走设数量
                if (k.Length > 1 && (k[0] == '+' || k[0] == '-' || k[k.Length - 1] == '+' || k[k.Length - 1] == '-'))
                {
                    // "5+" or "+5" adds 5 to the selected line. "5-" or "-5" subtracts 5 and
                    // removes the line at 0 or below. A single "+" or "-" is too short for this
                    // and falls through.
                    bool minus = k[0] == '-' || k[k.Length - 1] == '-';
                    string num = k.Trim('+', '-');
                    decimal delta;
                    if (decimal.TryParse(num, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out delta) && delta > 0)
                    {
                        if (grid.CurrentRow == null || grid.CurrentRow.Index < 0 || grid.CurrentRow.Index >= lines.Count)
                        { lblScan.Text = "请先选中一行"; lblScan.ForeColor = Color.FromArgb(192, 57, 43); return; }
                        var l = lines[grid.CurrentRow.Index];
                        l.Qty = l.Qty + (minus ? -delta : delta);
                        if (l.Qty <= 0) lines.RemoveAt(grid.CurrentRow.Index);
                        refresh();
                        lblScan.Text = (minus ? "减 " : "加 ") + delta.ToString("0.###") + " 件";
                        lblScan.ForeColor = Color.FromArgb(15, 110, 60);
                        return;
                    }
                }
                decimal qtyOnly;
                // A number of at most four characters sets the quantity for the next scan, so "12"
                // sets 12. Longer input, such as a barcode, goes to the article lookup.
                if (k.Length <= 4 && decimal.TryParse(k, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out qtyOnly) && qtyOnly > 0)
                {
                    tbQty.Text = qtyOnly.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
                    lblScan.Text = "下一件数量 = " + tbQty.Text;
                    lblScan.ForeColor = Color.FromArgb(30, 80, 170);
                    return;
                }
                addByKey(k);
            };
            // Enter in the quantity box returns focus to the scan box without adding anything.
            tbQty.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; tbScan.Focus(); } };
            btnAdd.Click += (a, b) => addByKey(tbScan.Text);

            // —— 金额类退货：直接输入金额加一条（佣金退款 / 对账差额调整）——
            Action addFree = () =>
            {
                decimal amt = 0;
                // A free amount line has empty article id and barcode, quantity 1 and the amount
                // as its cost. Saving puts it into the header total but writes no article row for
                // it.
                if (!decimal.TryParse(tbFreeAmt.Text.Trim().Replace(",", ""), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out amt) || amt <= 0)
                {
                    lblScan.Text = "请输入有效金额"; lblScan.ForeColor = Color.FromArgb(192, 57, 43); tbFreeAmt.Focus(); return;
                }
                string nt = (tbNote.Text ?? "").Trim();
                // The note at the time of adding becomes part of the line's name, so the line
                // keeps it even if the note is changed later.
                string label = nt.Length > 0 ? "手输退货 " + nt : "手输退货金额";
                var ln = new RetLine { Art = "", Bar = "", Name = label, Qty = 1, Cost = amt };
                lines.Add(ln);
                lblScan.Text = "已加入金额 " + Money(amt);
                lblScan.ForeColor = Color.FromArgb(15, 110, 60);
                tbFreeAmt.Clear();
                refresh();
                tbScan.Focus();
            };
            btnAddAmt.Click += (a, b) => addFree();
            tbFreeAmt.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; addFree(); } };

            // —— 删除选中 ——
            btnDelRow.Click += (a, b) =>
            {
                if (grid.SelectedRows.Count == 0) return;
                int ri = grid.SelectedRows[0].Index;
                if (ri >= 0 && ri < lines.Count) { lines.RemoveAt(ri); refresh(); }
            };

            // —— 导出 Excel(CSV) ——
            btnExcel.Click += (a, b) =>
            {
                using (var sd = new SaveFileDialog())
                {
                    sd.Filter = "Excel 文件 (*.csv)|*.csv";
                    // The default file name combines the supplier and the return date.
                    sd.FileName = "退货单_" + provName + "_" + dp.Value.ToString("yyyyMMdd") + ".csv";
                    if (sd.ShowDialog(dlg) != DialogResult.OK) return;
                    try
                    {
                        // Writes UTF-8 with a byte-order mark: header lines, the item table and a
                        // total row. Every text field goes through Csv.
                        using (var w = new System.IO.StreamWriter(sd.FileName, false, new System.Text.UTF8Encoding(true)))
                        {
                            w.WriteLine("退货日期," + Csv(dp.Value.ToString("yyyy-MM-dd")));
                            w.WriteLine("供应商," + Csv(provName));
                            w.WriteLine("备注," + Csv(tbNote.Text));
                            w.WriteLine();
                            w.WriteLine("条码,货号,品名,数量,进价,小计");
                            decimal tot = 0;
                            foreach (var l in lines)
                            {
                                decimal sub = l.Cost * l.Qty;
                                tot += sub;
                                w.WriteLine(string.Join(",", new[] { Csv(l.Bar), Csv(l.Art), Csv(l.Name), FmtQty(l.Qty), Money(l.Cost), Money(sub) }));
                            }
                            w.WriteLine(string.Join(",", new[] { "", "", "合计", "", "", Money(tot) }));
                        }
                        MessageBox.Show("已导出：" + sd.FileName, "完成");
                    }
                    catch (Exception ex) { MessageBox.Show("导出失败：" + ex.Message); }
                }
            };

            // —— 挂单：暂存当前清单到 wk_return_hold ——
            btnHold.Click += (a, b) =>
            {
                // The hold table is created on first use; the same statement runs again when the
                // dialog opens.
                if (lines.Count == 0) { MessageBox.Show("清单为空，无需挂单。", "提示"); return; }
                try
                {
                    // 先确保挂单表在
                    Db.Exec("CREATE TABLE IF NOT EXISTS wk_return_hold (HoldID bigint AUTO_INCREMENT PRIMARY KEY, EmpresaID bigint NOT NULL DEFAULT 0, ProvName varchar(200) NOT NULL DEFAULT '', Fecha datetime NOT NULL DEFAULT CURRENT_TIMESTAMP, Note varchar(500) NOT NULL DEFAULT '', Data longtext NOT NULL) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4");
                    // 序列化
                    var ser = new System.Text.StringBuilder();
                    foreach (var l in lines)
                    {
                        // Each line is stored as Art|Bar|Name|Qty|Cost plus a newline, with "|" in
                        // names replaced by a space and numbers in invariant culture. For example:
                        // A1|123|Cup|2|1.5.
                        ser.Append(l.Art).Append('|').Append(l.Bar).Append('|').Append(l.Name.Replace("|", " "))
                            .Append('|').Append(l.Qty.ToString(System.Globalization.CultureInfo.InvariantCulture))
                            .Append('|').Append(l.Cost.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append('\n');
                    }
                    string nt = SqlText(tbNote.Text.Trim());
                    Db.Exec("INSERT INTO wk_return_hold (EmpresaID, ProvName, Note, Data) VALUES (" + id + ", '" + SqlText(provName) + "', '" + nt + "', '" + SqlText(ser.ToString()) + "')");
                    // Holding closes the dialog without writing a return, and the list is offered
                    // again next time the dialog opens for this supplier.
                    dlg.Close();
                    MessageBox.Show("已挂单 " + lines.Count + " 项。", "完成");
                }
                catch (Exception ex) { MessageBox.Show("挂单失败：" + ex.Message); }
            };

            // —— 保存退货（插入 devolucionproveedor + devolucionproveedorarticulo）——
            btnSave.Click += (a, b) =>
            {
                if (lines.Count == 0) { MessageBox.Show("请先扫码或输入条码加入退货商品。", "提示"); tbScan.Focus(); return; }
                decimal total = 0;
                // The header total is the sum of cost × quantity over all lines, free amount lines
                // included.
                foreach (var l in lines) total += l.Cost * l.Qty;
                string nt = SqlText(tbNote.Text.Trim());
                try
                {
                    // The new number comes from NextDocNo, which is also used for manual returns
                    // entered on the main form.
                    long docNo = NextDocNo();
                    string dstr = dp.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                    // 依次插入（devolucionproveedor 头 + 逐条明细）
                    var stmts = new System.Collections.Generic.List<string>();
                    // LineaTotal counts every line, free amount lines included, and CantidadTotal
                    // is written as 0.
                    stmts.Add("INSERT INTO devolucionproveedor (DocumentoNo, EmpresaID, Fecha, Total, PagoTotal, LineaTotal, CantidadTotal, Observacion) VALUES ("
                        + docNo + ", " + id + ", '" + dstr + "', " + total.ToString(System.Globalization.CultureInfo.InvariantCulture) + ", 0, " + lines.Count + ", 0, '" + nt + "')");
                    foreach (var l in lines)
                    {
                        if (l.Art.Length == 0 && l.Bar.Length == 0) continue; // 金额类行没有货品，不写明细
                        stmts.Add("INSERT INTO devolucionproveedorarticulo (DocumentoNo, ArticuloID, CodigoBarra, NombreES, NombreCN, Precio, Cantidad, PrecioCoste) VALUES ("
                            + docNo + ", '" + SqlText(l.Art) + "', '" + SqlText(l.Bar) + "', '" + SqlText(l.Name) + "', '', "
                            + l.Cost.ToString(System.Globalization.CultureInfo.InvariantCulture) + ", " + l.Qty.ToString(System.Globalization.CultureInfo.InvariantCulture) + ", "
                            + l.Cost.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")");
                    }
                    // The statements run in order: the header first, then each article row.
                    foreach (var s in stmts) Db.Exec(s);

                    dlg.Close();
                    Reload();
                    MessageBox.Show("退货已保存：" + lines.Count + " 项，合计 " + Money(total), "完成");
                }
                catch (Exception ex) { MessageBox.Show("保存失败：" + ex.Message); }
            };

            // 自动焦点 + 询问是否取回该供应商最后一张挂单
            dlg.Shown += (a, b) =>
            {
                tbScan.Focus();
                try
                {
                    Db.Exec("CREATE TABLE IF NOT EXISTS wk_return_hold (HoldID bigint AUTO_INCREMENT PRIMARY KEY, EmpresaID bigint NOT NULL DEFAULT 0, ProvName varchar(200) NOT NULL DEFAULT '', Fecha datetime NOT NULL DEFAULT CURRENT_TIMESTAMP, Note varchar(500) NOT NULL DEFAULT '', Data longtext NOT NULL) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4");
                    // Offers the newest held list for this supplier. Accepting replaces the
                    // current lines, restores the note and deletes that hold, so it can be taken
                    // back only once.
                    var h = Db.Rows("SELECT CONVERT(HoldID,CHAR), DATE_FORMAT(Fecha,'%m-%d %H:%i'), Note, Data FROM wk_return_hold WHERE EmpresaID=" + id + " ORDER BY HoldID DESC LIMIT 1", 4);
                    if (h.Count > 0 && h[0][3].Length > 0)
                    {
                        if (MessageBox.Show("发现挂单（" + h[0][1] + (h[0][2].Length > 0 ? "  " + h[0][2] : "") + "）\n是否取回继续？", "挂单", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                        {
                            lines.Clear();
                            foreach (string line in h[0][3].Split('\n'))
                            {
                                if (line.Trim().Length == 0) continue;
                                var seg = line.Split('|');
                                // Lines with fewer than five fields are skipped, and an unparsable
                                // quantity or cost becomes 0.
                                if (seg.Length < 5) continue;
                                decimal q; decimal.TryParse(seg[3], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out q);
                                decimal c; decimal.TryParse(seg[4], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out c);
                                lines.Add(new RetLine { Art = seg[0], Bar = seg[1], Name = seg[2], Qty = q, Cost = c });
                            }
                            tbNote.Text = h[0][2];
                            Db.Exec("DELETE FROM wk_return_hold WHERE HoldID=" + h[0][0]);
                            refresh();
                        }
                    }
                }
                catch { }
            };
            dlg.ShowDialog(this);
        }

        /// <summary>
        /// One line of the return list; an empty Art and Bar marks a free amount line.
        /// </summary>
        private class RetLine
        {
            public string Art = "", Bar = "", Name = "";
            public decimal Qty = 1, Cost = 0;
        }

        /// <summary>
        /// Joins the two names for display. Equal names, ignoring case, give just the first; "A"
        /// and "B" give "A  ·  B"; one empty name gives the other.
        /// </summary>
        private static string NamePair(string cn, string es)
        {
            cn = (cn ?? "").Trim(); es = (es ?? "").Trim();
            if (cn.Length > 0 && es.Length > 0)
            {
                if (string.Equals(cn, es, StringComparison.OrdinalIgnoreCase)) return cn;
                return cn + "  ·  " + es;
            }
            return cn.Length > 0 ? cn : es;
        }

        // 数量展示:整数就没小数点(6 而不是 6.00),有小数按 0.### 显示
        private static string FmtQty(decimal d)
        {
            if (d == Math.Floor(d)) return ((long)d).ToString(System.Globalization.CultureInfo.InvariantCulture);
            return d.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        }

        // 退货单号:yyyyMM + 当月自增
        private static long NextDocNo()
        {
            string prefix = DateTime.Today.ToString("yyyyMM");
            long max = 0;
            try
            {
                // Takes the highest number whose text starts with this month's yyyyMM. With none,
                // or a failed query, the base is yyyyMM followed by six zeros, so the month's
                // first number ends in 000001.
                long.TryParse(Db.Text("SELECT COALESCE(MAX(DocumentoNo),0) FROM devolucionproveedor WHERE DocumentoNo LIKE '" + prefix + "%'"), out max);
            }
            catch { }
            if (max <= 0) max = long.Parse(prefix + "000000");
            return max + 1;
        }

        // 导出选中明细行到 Excel(xls)
        private void ExportSelected()
        {
            if (gDetail.SelectedRows.Count == 0) { MessageBox.Show("请先在明细里选中要导出的行（可按住 Ctrl 多选）。", "提示"); return; }
            var sel = new System.Collections.Generic.List<int>();
            // Selected row indexes are sorted, so lines export in grid order rather than selection
            // order.
            foreach (DataGridViewRow r in gDetail.SelectedRows) sel.Add(r.Index);
            sel.Sort();
            // 从第一条选中行拿供应商名作 sheet 名 和 默认文件名前缀
            string provForSheet = "";
            if (sel.Count > 0) provForSheet = Convert.ToString(gDetail.Rows[sel[0]].Cells[1].Value) ?? "";
            if (provForSheet.Trim().Length == 0) provForSheet = CurProvName ?? "";
            // Only the part before "·", the first name from NamePair, names the file and sheet.
            // Characters not allowed in file names are replaced by "_".
            int dotIdx = provForSheet.IndexOf("·");
            if (dotIdx > 0) provForSheet = provForSheet.Substring(0, dotIdx).Trim();
            foreach (char bad in new[] { '/', '\\', ':', '*', '?', '"', '<', '>', '|' }) provForSheet = provForSheet.Replace(bad, '_');
            if (provForSheet.Length == 0) provForSheet = "供应商";
            string today = DateTime.Today.ToString("yyyy-MM-dd");
            using (var sd = new SaveFileDialog())
            {
                sd.Filter = "Excel 文件 (*.xls)|*.xls";
                // 文件名优先用选中行里的单据号；没单号再用日期
                string fileTag = "";
                // The variable tipo here reads column 3, the document number. The first non-empty,
                // non-zero number becomes the tag, and when more than one row is selected the tag
                // becomes a count instead, so three rows give "多单3张".
                foreach (int ri in sel)
                {
                    string tipo = Convert.ToString(gDetail.Rows[ri].Cells[3].Value);
                    if (!string.IsNullOrEmpty(tipo) && tipo != "0") { fileTag = tipo; if (sel.Count > 1) { fileTag = "多单" + sel.Count + "张"; break; } }
                }
                if (fileTag.Length == 0) fileTag = today;
                // 类型前缀：进货 / 退货 / 还款 —— 方便按类型归档
                string prefixTag = "";
                if (sel.Count > 0)
                {
                    string t0 = Convert.ToString(gDetail.Rows[sel[0]].Cells[2].Value) ?? "";
                    // The type of the first selected row prefixes the file name.
                    if (t0 == "进货") prefixTag = "进货"; else if (t0 == "退货") prefixTag = "退货"; else if (t0 == "还款") prefixTag = "还款";
                }
                if (prefixTag.Length > 0) fileTag = prefixTag + "_" + fileTag;
                sd.FileName = provForSheet + "_" + fileTag + ".xls";
                if (sd.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    var lines = new System.Collections.Generic.List<DocExport.Line>();
                    foreach (int ri in sel)
                    {
                        var gr = gDetail.Rows[ri];
                        string tipo = Convert.ToString(gr.Cells[2].Value);
                        string docNo = Convert.ToString(gr.Cells[3].Value);
                        string nota = Convert.ToString(gr.Cells[4].Value);
                        decimal amt = Num(Convert.ToString(gr.Cells[5].Value).Replace(",", ""));

                        // Invoices expand into their article rows, priced at cost when that is
                        // non-zero and at the line price otherwise. Rows without an article id are
                        // skipped.
                        if (tipo == "进货" && !string.IsNullOrEmpty(docNo) && docNo != "0")
                        {
                            // 从 albaranproveedorarticulo 抽该单明细
                            foreach (var r in Db.Rows(
                                "SELECT i.ArticuloID, i.CodigoBarra, IFNULL(i.NombreCN,''), IFNULL(i.NombreES,''), CONVERT(i.Cantidad,CHAR), CONVERT(IFNULL(NULLIF(i.PrecioCoste,0), i.Precio),CHAR), CONVERT(i.Cantidad*IFNULL(NULLIF(i.PrecioCoste,0), i.Precio),CHAR), IFNULL(CONVERT(a.DibujoID,CHAR),'') FROM albaranproveedorarticulo i LEFT JOIN articulo a ON a.ArticuloID=i.ArticuloID WHERE i.DocumentoNo=" + DocId(docNo) + " ORDER BY i.ArticuloID", 8))
                            {
                                if (string.IsNullOrEmpty(r[0])) continue;
                                var l = new DocExport.Line();
                                l.Aid = r[0]; l.Barra = r[1]; l.NomCN = r[2]; l.NomES = r[3];
                                l.Cant = Num(r[4]); l.Precio = Num(r[5]); l.Total = Num(r[6]);
                                l._did = r[7];
                                lines.Add(l);
                            }
                            continue;
                        }
                        if (tipo == "退货" && !string.IsNullOrEmpty(docNo) && docNo != "0")
                        {
                            // 退货按明细导出，数量/金额取负
                            var ret = Db.Rows("SELECT i.ArticuloID, IFNULL(i.CodigoBarra,''), IFNULL(i.NombreCN,''), IFNULL(i.NombreES,''), CONVERT(i.Cantidad,CHAR), CONVERT(IFNULL(NULLIF(i.Precio,0), IFNULL(i.PrecioCoste,0)),CHAR), CONVERT(i.Cantidad*IFNULL(NULLIF(i.Precio,0), IFNULL(i.PrecioCoste,0)),CHAR), IFNULL(CONVERT(a.DibujoID,CHAR),'') FROM devolucionproveedorarticulo i LEFT JOIN articulo a ON a.ArticuloID=i.ArticuloID WHERE i.DocumentoNo=" + DocId(docNo) + " ORDER BY i.ArticuloID", 8);
                            foreach (var r in ret)
                            {
                                if (string.IsNullOrEmpty(r[0])) continue;
                                var l = new DocExport.Line();
                                l.Aid = r[0]; l.Barra = r[1]; l.NomCN = r[2]; l.NomES = r[3];
                                // Return quantities and totals are negated, while the unit price
                                // stays positive.
                                l.Cant = -Num(r[4]); l.Precio = Num(r[5]); l.Total = -Num(r[6]);
                                l._did = r[7];
                                lines.Add(l);
                            }
                            // 明细取不出来(单头有金额但明细没记) -> 退回写一行汇总
                            if (ret.Count == 0)
                            {
                                var l2 = new DocExport.Line();
                                l2.Aid = docNo;
                                l2.NomCN = tipo + " " + amt.ToString("0.00");
                                l2.Cant = 1; l2.Precio = amt; l2.Total = amt;
                                lines.Add(l2);
                            }
                            continue;
                        }
                        // 还款 / 欠款 / 手工单：退回写一行汇总（只是金额）
                        {
                            var l = new DocExport.Line();
                            // Payments, manual debts and other rows export as one summary line:
                            // number 0 shows as empty, and the name is the note or, without one,
                            // the type, followed by the amount.
                            l.Aid = (docNo == "0" ? "" : docNo); // 单号 0 算没有
                            l.NomCN = (nota.Length > 0 ? nota : tipo) + " " + amt.ToString("0.00");
                            l.Cant = 1; l.Precio = amt; l.Total = amt;
                            lines.Add(l);
                        }
                    }
                    if (lines.Count == 0) { MessageBox.Show("选中的行没有可导出的明细。", "提示"); return; }
                    // sheet 名：供应商  导出日期  年-月 / 年 全年
                    string sheetStr = provForSheet + "  " + today + "  " + (SelMonth != 0 ? SelYear.ToString() + "-" + SelMonth.ToString("00") : SelYear.ToString() + " 全年");
                    // The lines and sheet name go to DocExport.ToExcel, and any non-empty err is
                    // reported as a failure.
                    DocExport.ToExcel(lines, sheetStr, sd.FileName, out string err);
                    if (!string.IsNullOrEmpty(err)) { MessageBox.Show("导出失败：" + err); return; }
                    MessageBox.Show("已导出 " + lines.Count + " 行明细：" + sd.FileName, "完成");
                }
                catch (Exception ex) { MessageBox.Show("导出失败：" + ex.Message); }
            }
        }

        // ============================ 导出 ============================

        private void ExportCsv()
        {
            using (var sd = new SaveFileDialog())
            {
                sd.Filter = "Excel 文件 (*.csv)|*.csv|所有文件 (*.*)|*.*";
                // The file name uses SelYear and SelMonth, so with all years chosen it shows the
                // current year.
                sd.FileName = "供应商财务_" + SelYear.ToString() + (SelMonth == 0 ? "_全年" : "_" + SelMonth.ToString("00") + "月") + ".csv";
                if (sd.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    using (var w = new System.IO.StreamWriter(sd.FileName, false, new UTF8Encoding(true)))
                    {
                        // Writes the summary grid first, including its total row, then a blank
                        // line and the detail grid with its headers. Cells are written as
                        // displayed, so amounts like "1,234.00" are quoted by Csv.
                        w.WriteLine("编号,供应商,单数,进货金额,折扣,已付,欠款");
                        foreach (DataGridViewRow r in gSum.Rows)
                        {
                            var cols = new System.Collections.Generic.List<string>();
                            foreach (DataGridViewCell c in r.Cells) cols.Add(Csv(Convert.ToString(c.Value)));
                            w.WriteLine(string.Join(",", cols));
                        }
                        w.WriteLine();
                        w.WriteLine(string.Join(",", gDetail.Columns.Cast<DataGridViewColumn>().Select(c => Csv(c.HeaderText))));
                        foreach (DataGridViewRow r in gDetail.Rows)
                        {
                            var cols = new System.Collections.Generic.List<string>();
                            foreach (DataGridViewCell c in r.Cells) cols.Add(Csv(Convert.ToString(c.Value)));
                            w.WriteLine(string.Join(",", cols));
                        }
                    }
                    MessageBox.Show("已导出：" + sd.FileName, "完成");
                }
                catch (Exception ex) { MessageBox.Show("导出失败：" + ex.Message); }
            }
        }
        private static string Csv(string s)
        {
            if (s == null) return "";
            // Quotes a value containing a comma, quote or newline and doubles inner quotes: a"b
            // becomes "a""b" and 1,234.00 becomes "1,234.00". Null becomes empty.
            return s.IndexOfAny(new[] { ',', '"', '\n' }) >= 0 ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
        }

        // ============================ 杂项 ============================

        private static decimal Num(string s)
        {
            // Parses in the invariant culture with NumberStyles.Any; null or unparsable text gives
            // 0.
            decimal v; return decimal.TryParse(s, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out v) ? v : 0;
        }

        // 文本放进 SQL 单引号字面量：转义反斜杠与单引号
        private static string SqlText(string s)
        {
            // Examples: O'Brien becomes O''Brien, a\b becomes a\\b, and null becomes an empty
            // string.
            return (s ?? "").Replace("\\", "\\\\").Replace("'", "''");
        }

        // 单据号必须是整数
        private static long DocId(string s)
        {
            // Throws a FormatException for empty or non-integer text, so only whole numbers reach
            // the SQL built from it.
            return long.Parse((s ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture);
        }
        private static string Money(decimal d)
        {
            // Two decimals with comma thousands separators in the invariant culture: 1234.5
            // becomes "1,234.50".
            return d.ToString("#,##0.00", System.Globalization.CultureInfo.InvariantCulture);
        }

        private static readonly Color CAccent = Color.FromArgb(200, 16, 46);
        private static readonly Color CLine = Color.FromArgb(226, 232, 240);
        private static readonly Color CMuted = Color.FromArgb(112, 122, 138);
        private static readonly Color CHead = Color.FromArgb(240, 243, 247);
    }
}
