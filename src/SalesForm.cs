/*
 * Shows sales for a date range as a three-level drill-down in one reused grid: level 0 lists
 * providers with totals, double-clicking a provider loads its products (level 1), and
 * double-clicking a product shows its detail and daily sales (level 2). The fields level, curProv
 * and the sort pair srt/desc hold the navigation state. Each Load method sets level first, then
 * rebuilds the grid's columns and rows from scratch. GoBack, the Back button and Backspace move up
 * one level. The date pickers, the query button and F5 always restart at level 0.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace FenlaLor
{
    // ==========================================================
    // 销售数据  Sales report  ZcbStockForm 模式
    // 供应商 -> 产品 -> 单品详情 三级下钻,按日期范围
    // ==========================================================
    internal class SalesForm : Form
    {
        private DateTimePicker dp1, dp2;
        private DataGridView g;
        private Label lblTitle, lblSum, lblMsg;
        private CheckBox chkSolo;
        private Button btnBack;

        /// <summary>
        /// Current drill-down depth: 0 is providers, 1 is the products of curProv, 2 is one
        /// article's detail. The header-click, double-click and checkbox handlers all branch on it.
        /// </summary>
        private int level = 0;
        /// <summary>
        /// curProv is kept while at level 2 so GoBack can reload the same provider's products;
        /// curArt is only recorded.
        /// </summary>
        private string curProv = "", curArt = "";
        /// <summary>
        /// Sort key and direction passed to ProviderProducts and used for the header arrow. Only
        /// "vtas", "imp" and "stock" are ever assigned, and a newly chosen key starts descending.
        /// </summary>
        private string srt = "vtas"; private bool desc = true;   // 当前排序

        /// <summary>
        /// The same key restores the window geometry in the constructor and saves it on
        /// FormClosing, so both calls must keep using it.
        /// </summary>
        private const string GeoKey = "win_sales";

        public SalesForm()
        {
            Text = "销售数据";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(1060, 700);
            MinimumSize = new Size(880, 500);
            Font = new Font("Microsoft YaHei", 11f);
            MinimizeBox = false;
            WinGeom.ApplyGeom(GeoKey, this);

            TableLayoutPanel tb = new TableLayoutPanel(); tb.Dock = DockStyle.Fill;
            tb.ColumnCount = 1; tb.RowCount = 4;
            tb.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            tb.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));   // 标题
            tb.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));   // 查询条
            tb.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));   // 合计条
            tb.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));  // 表格
            Controls.Add(tb);

            lblTitle = new Label();
            lblTitle.Text = "销售数据   VENTAS POR PROVEEDOR";
            lblTitle.Font = new Font("Microsoft YaHei", 15f, FontStyle.Bold);
            lblTitle.ForeColor = ZcbTheme.Primary;
            lblTitle.Dock = DockStyle.Fill;
            lblTitle.TextAlign = ContentAlignment.MiddleCenter;
            tb.Controls.Add(lblTitle, 0, 0);

            // ---- 查询条 (ZcbStockForm 风格) ----
            Panel pf = new Panel(); pf.Dock = DockStyle.Fill; tb.Controls.Add(pf, 0, 1);
            Label lb1 = new Label(); lb1.Text = "从:"; lb1.SetBounds(4, 7, 34, 30); pf.Controls.Add(lb1);
            dp1 = new DateTimePicker(); dp1.Format = DateTimePickerFormat.Custom; dp1.CustomFormat = "yyyy-MM-dd";
            dp1.SetBounds(40, 7, 130, 30);
            // Any date change goes back to the provider level, even while viewing products or a
            // detail, because Load always sets level 0.
            dp1.ValueChanged += (s, e) => { Load(); }; pf.Controls.Add(dp1);

            Label lb2 = new Label(); lb2.Text = "至:"; lb2.SetBounds(176, 7, 34, 30); pf.Controls.Add(lb2);
            dp2 = new DateTimePicker(); dp2.Format = DateTimePickerFormat.Custom; dp2.CustomFormat = "yyyy-MM-dd";
            dp2.SetBounds(212, 7, 130, 30);
            dp2.ValueChanged += (s, e) => { Load(); }; pf.Controls.Add(dp2);

            Button bq = new Button(); bq.Text = "查询"; bq.SetBounds(350, 7, 80, 30);
            bq.Click += (s, e) => { Load(); }; pf.Controls.Add(bq);

            btnBack = new Button(); btnBack.Text = "← 返回"; btnBack.SetBounds(440, 7, 90, 30);
            btnBack.Visible = false; pf.Controls.Add(btnBack);
            btnBack.Click += (s, e) => { GoBack(); };

            // 只看有销量
            chkSolo = new CheckBox(); chkSolo.Text = "只看有销量"; chkSolo.SetBounds(540, 9, 120, 26);
            chkSolo.Visible = false;
            // Reloads only at level 1, the only level where the box is visible. The checked value
            // is passed to ProviderProducts as its filter flag.
            chkSolo.CheckedChanged += (s, e) => { if (level == 1) LoadProducts(curProv); };
            pf.Controls.Add(chkSolo);

            lblMsg = new Label();
            lblMsg.SetBounds(680, 9, 370, 26);
            // Anchored to the right so the message stays at the right edge when the form is
            // widened.
            lblMsg.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            lblMsg.ForeColor = Color.FromArgb(120, 132, 150);
            lblMsg.TextAlign = ContentAlignment.MiddleRight;
            pf.Controls.Add(lblMsg);

            // ---- 合计条 ----
            lblSum = new Label();
            lblSum.Dock = DockStyle.Fill;
            lblSum.TextAlign = ContentAlignment.MiddleCenter;
            lblSum.BackColor = Color.FromArgb(255, 233, 199);
            lblSum.Font = new Font("Microsoft YaHei", 12f, FontStyle.Bold);
            tb.Controls.Add(lblSum, 0, 2);

            g = new DataGridView(); g.Dock = DockStyle.Fill;
            g.AllowUserToAddRows = false; g.RowHeadersVisible = false;
            g.MultiSelect = false; g.ReadOnly = true;  // 只读模式
            g.AllowUserToResizeRows = false;
            g.Font = new Font("Microsoft YaHei", 11f);
            g.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            g.RowTemplate.Height = 34;
            g.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            tb.Controls.Add(g, 0, 3);

            // 点表头排序 (产品级: 条码/产品/销量/营业额/库存)
            g.ColumnHeaderMouseClick += (s, e) =>
            {
                // Sorting applies to the product level only; the provider and detail grids ignore
                // header clicks.
                if (level != 1) return;
                string[] keys = { "cod", "nom", "vtas", "imp", "stock" };   // 与 LoadProducts 列序一致
                if (e.ColumnIndex < 0 || e.ColumnIndex >= keys.Length) return;
                string k0 = keys[e.ColumnIndex];
                // The barcode and product-name columns have no sort key of their own and fall back
                // to "vtas". Example: with srt "vtas" and desc true, clicking the barcode header
                // toggles desc to false. Clicking the turnover header instead sets srt to "imp"
                // and desc to true.
                string k = k0 == "imp" ? "imp" : (k0 == "stock" ? "stock" : "vtas");
                if (srt == k) desc = !desc;
                else { srt = k; desc = true; }
                // Reloads from the data source in the new order rather than sorting the grid rows
                // locally.
                LoadProducts(curProv);
            };

            g.CellDoubleClick += (s, e) =>
            {
                if (e.RowIndex < 0) return;
                if (level == 0)
                {
                    // Column 0 holds the provider name at level 0 and the barcode at level 1.
                    // Convert.ToString turns a null cell into an empty string, which the check
                    // skips. Double-clicks at level 2 do nothing.
                    string prov = Convert.ToString(g.Rows[e.RowIndex].Cells[0].Value);
                    if (prov != "") LoadProducts(prov);
                }
                else if (level == 1)
                {
                    string art = Convert.ToString(g.Rows[e.RowIndex].Cells[0].Value);
                    if (art != "") ShowArt(art);
                }
            };
            g.KeyDown += (s, e) =>
            {
                // SuppressKeyPress keeps the key from reaching the grid. At level 0, GoBack closes
                // the form.
                if (e.KeyCode == Keys.Back) { e.SuppressKeyPress = true; GoBack(); return; }   // 退格 = 返回
            };
            FormClosing += (s, e) =>
            {
                WinGeom.Save(GeoKey, this);
            };
            // KeyPreview lets the form see Esc and F5 before the focused grid or date pickers
            // handle them.
            KeyPreview = true;
            KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; Close(); }
                else if (e.KeyCode == Keys.F5) { e.SuppressKeyPress = true; Load(); }
            };
            // BeginInvoke postpones the first query until after the form has been shown, so the
            // window appears before the wait cursor and the data load.
            Shown += (s, e) => { BeginInvoke(new Action(Load)); };
            Fit.Enable(this);
        }

        /// <summary>
        /// Both dates are sent as yyyy-MM-dd text, so the time part of the pickers is dropped.
        /// </summary>
        private string FromDate() { return dp1.Value.ToString("yyyy-MM-dd"); }
        private string ToDate() { return dp2.Value.ToString("yyyy-MM-dd"); }

        /// <summary>
        /// Resets navigation to the provider level. curProv is cleared and the Back button and
        /// filter box are hidden, since both only apply below level 0.
        /// </summary>
        private void Load()
        {
            level = 0;
            curProv = ""; curArt = "";
            btnBack.Visible = false;
            chkSolo.Visible = false;
            LoadProviders();
        }

        private void LoadProviders()
        {
            Cursor = Cursors.WaitCursor;
            string err;
            // err is reused, so after both calls lblMsg shows the error text set by ProviderSales.
            decimal tot = RtData.TotalVentas(FromDate(), ToDate(), out err);
            List<RtData.ProvRow> rows = RtData.ProviderSales(FromDate(), ToDate(), out err);
            Cursor = Cursors.Default;

            lblTitle.Text = "销售数据   VENTAS POR PROVEEDOR";
            lblSum.Text = "营业额: " + Util.Money(tot) + "   （" + FromDate() + " 至 " + ToDate() + "）";
            g.Columns.Clear();
            g.Columns.Add("prov", "供应商"); g.Columns[0].Width = 250;
            g.Columns.Add("prods", "产品数"); g.Columns[1].Width = 130;
            g.Columns.Add("vtas", "销量"); g.Columns[2].Width = 140;
            g.Columns.Add("imp", "营业额"); g.Columns[3].Width = 160;
            g.Columns.Add("stock", "库存"); g.Columns[4].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            // Right-aligns the numeric columns 1 to 4; the provider name stays left-aligned.
            for (int c = 1; c <= 4; c++)
                g.Columns[c].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            g.Columns[0].DefaultCellStyle.ForeColor = ZcbTheme.Primary;
            g.Columns[0].DefaultCellStyle.Font = new Font("Microsoft YaHei", 11f, FontStyle.Bold);
            g.Rows.Clear();
            foreach (RtData.ProvRow r in rows)
                g.Rows.Add(r.Prov, r.Productos, Store.QtyNum(r.Vtas), Util.Money(r.Imp), Store.QtyNum(r.Stock));
            // An error string replaces the provider count and is marked with a star.
            lblMsg.Text = err != "" ? "★ " + err : ("共 " + rows.Count + " 个供应商  (双击看产品明细)");
        }

        private void LoadProducts(string prov)
        {
            // srt and desc are not reset here, so the chosen order carries over to other providers
            // and survives a return from level 2.
            level = 1; curProv = prov;
            btnBack.Visible = true;
            chkSolo.Visible = true;
            Cursor = Cursors.WaitCursor;
            string err;
            // ProviderProducts receives the sort key, the direction and the filter flag, so the
            // rows arrive already ordered.
            List<RtData.ProdRow> rows = RtData.ProviderProducts(prov, FromDate(), ToDate(), srt, desc, chkSolo.Checked, out err);
            Cursor = Cursors.Default;

            lblTitle.Text = "供应商: " + prov;
            lblSum.Text = "共 " + rows.Count + " 个产品   （双击看商品详情）";
            g.Columns.Clear();
            g.Columns.Add("cod", "条码"); g.Columns[0].Width = 160;
            g.Columns.Add("nom", "产品"); g.Columns[1].Width = 320;
            g.Columns.Add("vtas", "销量"); g.Columns[2].Width = 140;
            g.Columns.Add("imp", "营业额"); g.Columns[3].Width = 160;
            g.Columns.Add("stock", "库存"); g.Columns[4].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            for (int c = 2; c <= 4; c++)
                g.Columns[c].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            g.Columns[0].DefaultCellStyle.ForeColor = ZcbTheme.Primary;
            g.Columns[0].DefaultCellStyle.Font = new Font("Microsoft YaHei", 11f, FontStyle.Bold);
            // 当前排序列加 ▼/▲ 标记 (列序: cod/nom/vtas/imp/stock)
            string[] keys = { "cod", "nom", "vtas", "imp", "stock" };
            string[] ttls = { "条码", "产品", "销量", "营业额", "库存" };
            // Uses the same key mapping as the header click, so the arrow follows whatever srt
            // holds; ▼ means descending and ▲ ascending.
            for (int i = 0; i < keys.Length; i++)
            {
                string k = keys[i] == "imp" ? "imp" : (keys[i] == "stock" ? "stock" : "vtas");
                g.Columns[i].HeaderText = ttls[i] + (srt == k ? (desc ? " ▼" : " ▲") : "");
            }
            g.Rows.Clear();
            foreach (RtData.ProdRow r in rows)
                g.Rows.Add(r.Cod, r.Nom, Store.QtyNum(r.Vtas), Util.Money(r.Imp), Store.QtyNum(r.Stock));
            // Clears any earlier message when the query returns no error.
            lblMsg.Text = err != "" ? "★ " + err : "";
        }

        private void ShowArt(string art)
        {
            level = 2; curArt = art;
            btnBack.Visible = true;
            // The filter box only applies to product lists, so it is hidden on the detail view.
            chkSolo.Visible = false;
            Cursor = Cursors.WaitCursor;
            string err;
            RtData.ArtDetail d = RtData.ProductDetail(art, FromDate(), ToDate(), out err);
            Cursor = Cursors.Default;

            lblTitle.Text = "商品详情   DETALLE ARTICULO";
            // Permission checks for the current admin decide whether the cost fields and the daily
            // history appear.
            bool canCost = HipPerm.Allowed(Program.AdminId, "VerCosto");
            bool canSales = HipPerm.Allowed(Program.AdminId, "VerVentas");
            // Falls back to the barcode that was double-clicked if the detail carries none.
            string sum = "条码 " + (d.Cod != "" ? d.Cod : art) + "    产品 " + d.Nom;
            if (canCost)
                sum += "    进货价 " + Util.Money(DetNum(d.Coste)) + "    进货时间 " + (d.FechaCoste == "" ? "无记录" : d.FechaCoste);
            sum += "    零售价 " + Util.Money(DetNum(d.Detalle)) + "    批发价 " + Util.Money(DetNum(d.Mayor)) + "    库存 " + d.Stock.ToString("0.##");
            lblSum.Text = sum;
            g.Columns.Clear();
            g.Rows.Clear();
            // Without the sales permission the grid is left with no columns, and lblMsg says so.
            if (canSales)
            {
                g.Columns.Add("fecha", "日期"); g.Columns[0].Width = 200;
                g.Columns.Add("cant", "销量"); g.Columns[1].Width = 200;
                g.Columns.Add("imp", "营业额"); g.Columns[2].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                g.Columns[1].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                g.Columns[2].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                foreach (RtData.DayRow r in d.Days)
                    g.Rows.Add(r.Fecha, r.Cant.ToString("0.##"), Util.Money(r.Imp));
            }
            // An error prefix is shown alongside the history or permission note rather than
            // replacing it.
            lblMsg.Text = (err != "" ? "★ " + err + "  " : "") + (canSales ? "每日销量历史 (" + FromDate() + " 至 " + ToDate() + ")" : "无权限查看历史销量");
        }

        private static decimal DetNum(string s)
        {
            // Parses with the invariant culture and NumberStyles.Number, so "1,234.5" gives
            // 1234.5. Null, empty or unparseable text gives 0 instead of throwing.
            decimal v; return decimal.TryParse(s, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out v) ? v : 0;
        }

        private void GoBack()
        {
            // Level 2 returns to the remembered provider's products, level 1 returns to the
            // provider list, and level 0 closes the form.
            if (level == 2) LoadProducts(curProv);
            else if (level == 1) Load();
            else Close();
        }
    }
}
