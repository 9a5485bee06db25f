/*
 * Shows each product's current stock with its supplier, prices and sales over a chosen date range,
 * in a virtual-mode grid. Load queries the store-wide stock total and the row list through RtData
 * and fills the summary bar. Render then sorts the loaded rows in memory, applies the search box
 * and the per-column filters, and tells the grid how many rows to draw. The grid pulls each cell
 * from the filtered list on demand. The date pickers, the supplier box, the query button and F5
 * all reload, while the search box, header clicks and column filters only re-render.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace FenlaLor
{
    // 按供应商的**实时库存**（不是销售统计），附统计期内销量。
    internal class StockForm : Form
    {
        /// <summary>
        /// Rows from the last Load. Render sorts this list in place, so its order always follows
        /// the current sort key and direction. CSV export also reads this list, so it ignores the
        /// search box and column filters.
        /// </summary>
        private List<RtData.StockRow> all = new List<RtData.StockRow>();   // Load 结果（不整体显示）
        /// <summary>
        /// The rows that passed the search and column filters. Grid row i is shown[i], so RowCount
        /// must be reset whenever this list is rebuilt.
        /// </summary>
        private List<RtData.StockRow> shown = new List<RtData.StockRow>(); // 渲染过滤+排序后的结果（DataGridView 虚拟模式）
        /// <summary>
        /// Maps a column index (0–8) to a substring. A row is kept only if every entry matches that
        /// column's text as built by ColText.
        /// </summary>
        private Dictionary<int, string> colFilter = new Dictionary<int, string>(); // 每列「包含」筛选（右键表头）
        private List<ComboItem> provAll = new List<ComboItem>();
        private bool provFiltering;
        private const string GeoKey = "win_stock"; // 窗口位置/尺寸记忆
        private DateTimePicker dp1, dp2;
        private ComboBox cboProv;
        private TextBox txtSearch;
        private DataGridView g;
        private Label lblSum, lblMsg;
        /// <summary>
        /// Sort key and direction. With these defaults the first view is sorted by stock value,
        /// highest first.
        /// </summary>
        private string srt = "stockval";
        private bool desc = true;

        public StockForm()
        {
            Text = "库存管理";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(1280, 760);
            MinimumSize = new Size(1000, 540);
            MinimizeBox = false;
            Font = new Font("Microsoft YaHei", 11f);
            WinGeom.ApplyGeom(GeoKey, this);

            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4 };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 60f));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 44f));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 40f));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            Controls.Add(root);

            root.Controls.Add(new Label { Text = "库存管理   STOCK TOTAL", Font = new Font("Microsoft YaHei", 16, FontStyle.Bold), ForeColor = ZcbTheme.Primary, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true }, 0, 0);

            var bar = new Panel { Dock = DockStyle.Fill };
            root.Controls.Add(bar, 0, 1);
            bar.Controls.Add(new Label { Text = "从:", Bounds = new Rectangle(4, 7, 34, 30) });
            // The initial Value is set in the initializer, before the ValueChanged handler is
            // attached, so building the form does not trigger a Load.
            dp1 = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd", Bounds = new Rectangle(40, 7, 125, 30), Value = DateTime.Today.AddMonths(-1) };
            dp1.ValueChanged += (s, e) => Load();
            bar.Controls.Add(dp1);
            bar.Controls.Add(new Label { Text = "至:", Bounds = new Rectangle(170, 7, 34, 30) });
            dp2 = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd", Bounds = new Rectangle(206, 7, 125, 30), Value = DateTime.Today };
            dp2.ValueChanged += (s, e) => Load();
            bar.Controls.Add(dp2);
            bar.Controls.Add(new Label { Text = "供应商:", Bounds = new Rectangle(340, 9, 60, 26) });
            cboProv = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Bounds = new Rectangle(402, 7, 180, 30), Font = new Font("Microsoft YaHei", 10.5f) };
            cboProv.SelectedIndexChanged += (s, e) => Load();
            bar.Controls.Add(cboProv);   // 改内容即时生效，无需点「查询」
            bar.Controls.Add(new Label { Text = "搜索:", Bounds = new Rectangle(590, 9, 50, 26) });
            txtSearch = new TextBox { Bounds = new Rectangle(642, 7, 160, 30) };
            txtSearch.TextChanged += (s, e) => Render();
            bar.Controls.Add(txtSearch);
            var btnQ = new Button { Text = "查询", Bounds = new Rectangle(812, 7, 80, 30) };
            btnQ.Click += (s, e) => Load();
            bar.Controls.Add(btnQ);
            var btnCsv = new Button { Text = "导出 CSV", Bounds = new Rectangle(897, 7, 92, 30) };
            btnCsv.Click += (s, e) => ExportCsv();
            bar.Controls.Add(btnCsv);
            lblMsg = new Label { Bounds = new Rectangle(997, 9, 260, 26), Anchor = AnchorStyles.Top | AnchorStyles.Right, ForeColor = Color.FromArgb(120, 132, 150), TextAlign = ContentAlignment.MiddleRight };
            bar.Controls.Add(lblMsg);

            lblSum = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, BackColor = Color.FromArgb(255, 233, 199), Font = new Font("Microsoft YaHei", 12f, FontStyle.Bold), AutoEllipsis = true };
            root.Controls.Add(lblSum, 0, 2);

            g = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = false, RowHeadersVisible = false, MultiSelect = false, ReadOnly = true, AllowUserToResizeRows = false, Font = new Font("Microsoft YaHei", 11f), SelectionMode = DataGridViewSelectionMode.FullRowSelect, RowTemplate = { Height = 32 }, ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing, ColumnHeadersHeight = 42 };
            root.Controls.Add(g, 0, 3);
            // In virtual mode the grid holds no data of its own. It raises CellValueNeeded for
            // each visible cell and reads from shown.
            g.VirtualMode = true; // 海量库存行仅绘制可见单元格
            g.CellValueNeeded += (s, e) =>
            {
                // Guards against the grid asking for a row or column outside shown, for example
                // between rebuilding shown and resetting RowCount.
                if (e.RowIndex < 0 || e.RowIndex >= shown.Count || e.ColumnIndex < 0 || e.ColumnIndex > 8) return;
                var r = shown[e.RowIndex];
                switch (e.ColumnIndex)
                {
                    case 0: e.Value = r.Cod; break;
                    case 1: e.Value = r.Nom; break;
                    case 2: e.Value = r.Prov; break;
                    case 3: e.Value = Store.QtyNum(r.Stock); break;
                    case 4: e.Value = Util.Money(r.StockVal); break;
                    case 5: e.Value = Util.Money(r.Coste); break;
                    case 6: e.Value = Util.Money(r.Detalle); break;
                    case 7: e.Value = Util.Money(r.Mayor); break;
                    case 8: e.Value = r.Vtas.ToString("0.##"); break;
                }
            };
            g.Columns.Add("cod", "条码"); g.Columns[0].Width = 115;
            g.Columns.Add("nom", "产品"); g.Columns[1].Width = 240;
            g.Columns.Add("prov", "供应商"); g.Columns[2].Width = 150;
            g.Columns.Add("stock", "库存"); g.Columns[3].Width = 90;
            g.Columns.Add("stockval", "库存金额"); g.Columns[4].Width = 120;
            g.Columns.Add("coste", "进货价"); g.Columns[5].Width = 90;
            g.Columns.Add("detalle", "零售价"); g.Columns[6].Width = 90;
            g.Columns.Add("mayor", "批发价"); g.Columns[7].Width = 90;
            g.Columns.Add("vtas", "销量"); g.Columns[8].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            // Columns 3–8 (stock through sales) hold numbers, so they are right-aligned.
            for (int i = 3; i <= 8; i++) g.Columns[i].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            g.Columns[0].DefaultCellStyle.ForeColor = ZcbTheme.Primary;
            g.Columns[0].DefaultCellStyle.Font = new Font("Microsoft YaHei", 11f, FontStyle.Bold);
            g.ColumnHeaderMouseClick += (s, e) =>
            {
                string[] keys = { "cod", "nom", "prov", "stock", "stockval", "coste", "detalle", "mayor", "vtas" };
                if (e.ColumnIndex < 0 || e.ColumnIndex >= keys.Length) return;
                string k = keys[e.ColumnIndex];
                // Clicking the current sort column flips the direction. Clicking another column
                // sorts by it, starting descending. Example: two clicks on 销量 give descending,
                // then ascending.
                if (srt == k) desc = !desc; else { srt = k; desc = true; }
                Render(); // 内存排序（不再往返数据库）
            };
            // 右键表头 = 列筛选（包含匹配）
            g.MouseDown += (s, e) =>
            {
                if (e.Button != MouseButtons.Right) return;
                var hit = g.HitTest(e.X, e.Y);
                if (hit.Type != DataGridViewHitTestType.ColumnHeader) return;
                int ci = hit.ColumnIndex;
                string[] nm = { "条码", "产品", "供应商", "库存", "库存金额", "进货价", "零售价", "批发价", "销量" };
                if (ci < 0 || ci >= nm.Length) return;
                var m = new ContextMenuStrip();
                string curF;
                // The current filter for this column (null if none) is read now and becomes the
                // default text in the prompt.
                colFilter.TryGetValue(ci, out curF);
                // The prompt returns null on cancel, which leaves the filter unchanged. An empty
                // result removes this column's filter. Any other text replaces it.
                m.Items.Add("筛选「" + nm[ci] + "」…", null, (s2, e2) => { string v = PromptText("筛选 - " + nm[ci], curF ?? ""); if (v == null) return; if (v == "") colFilter.Remove(ci); else colFilter[ci] = v; Render(); });
                m.Items.Add("清除全部筛选", null, (s2, e2) => { colFilter.Clear(); Render(); });
                m.Show(g, e.Location);
            };
            // Opens the history form for the row's barcode with the current date range. The dialog
            // is modal and disposed when closed.
            g.CellDoubleClick += (s, e) => { if (e.RowIndex < 0) return; string cod = (e.RowIndex >= 0 && e.RowIndex < shown.Count) ? shown[e.RowIndex].Cod : ""; if (cod != "") using (var f = new StockDetailForm(cod, FromDate(), ToDate())) f.ShowDialog(this); };
            FormClosing += (s, e) => WinGeom.Save(GeoKey, this);
            // KeyPreview lets the form see Esc and F5 before the focused child control does.
            // SuppressKeyPress keeps the key from reaching that control.
            KeyPreview = true; KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; Close(); } else if (e.KeyCode == Keys.F5) { e.SuppressKeyPress = true; Load(); } };
            // BeginInvoke delays the first supplier list and data load until after the window has
            // been shown. The form appears first and then fills.
            Shown += (s, e) => BeginInvoke(new Action(() => { LoadProv(); Load(); }));
            Fit.Enable(this);
        }

        /// <summary>
        /// Produces the same text the grid displays for a column, so column filters match what the
        /// user sees. Any index above 7 falls through to the sales column.
        /// </summary>
        private static string ColText(RtData.StockRow r, int ci)
        {
            switch (ci)
            {
                case 0: return r.Cod;
                case 1: return r.Nom;
                case 2: return r.Prov;
                case 3: return Store.QtyNum(r.Stock);
                case 4: return Util.Money(r.StockVal);
                case 5: return Util.Money(r.Coste);
                case 6: return Util.Money(r.Detalle);
                case 7: return Util.Money(r.Mayor);
                default: return r.Vtas.ToString("0.##");
            }
        }

        /// <summary>
        /// A small modal text prompt. OK (or Enter) returns the trimmed text, and Cancel (or Esc)
        /// returns null. Callers use null to tell cancel apart from an empty entry.
        /// </summary>
        private static string PromptText(string title, string def)
        {
            using (var f = new Form())
            {
                f.Text = title; f.ClientSize = new Size(380, 132); f.StartPosition = FormStartPosition.CenterParent;
                f.FormBorderStyle = FormBorderStyle.FixedDialog; f.MinimizeBox = f.MaximizeBox = false;
                f.Font = new Font("Microsoft YaHei", 11f);
                var tb = new TextBox { Bounds = new Rectangle(16, 18, 348, 30), Text = def };
                f.Controls.Add(tb);
                var ok = new Button { Text = "确定", Bounds = new Rectangle(166, 70, 90, 36), DialogResult = DialogResult.OK };
                var cancel = new Button { Text = "取消", Bounds = new Rectangle(264, 70, 90, 36), DialogResult = DialogResult.Cancel };
                f.Controls.Add(ok); f.Controls.Add(cancel);
                f.AcceptButton = ok; f.CancelButton = cancel;
                return f.ShowDialog() == DialogResult.OK ? tb.Text.Trim() : null;
            }
        }

        private string FromDate() { return dp1.Value.ToString("yyyy-MM-dd"); }
        private string ToDate() { return dp2.Value.ToString("yyyy-MM-dd"); }

        /// <summary>
        /// Rebuilds the supplier list and tries to keep the previous choice. The first item, 全部,
        /// carries an empty value, meaning all suppliers. If the query fails, only that item
        /// remains.
        /// </summary>
        private void LoadProv()
        {
            string keep = cboProv.Text;
            cboProv.Items.Clear();
            cboProv.Items.Add(new ComboItem("", "全部"));
            try
            {
                foreach (var r in Db.Rows("SELECT CONVERT(EmpresaID,CHAR), COALESCE(NULLIF(NombreCN,''), NombreES) FROM proveedor ORDER BY EmpresaID", 2))
                    cboProv.Items.Add(new ComboItem(r[0], r[0] + " - " + r[1]));
            }
            catch { }
            // Changing SelectedIndex raises SelectedIndexChanged, which calls Load, so rebuilding
            // the list can reload the data.
            cboProv.SelectedIndex = 0;
            // Reselects the item whose string form equals the previous text. If none matches, 全部
            // stays selected.
            for (int i = 0; i < cboProv.Items.Count; i++) if (Convert.ToString(cboProv.Items[i]) == keep) cboProv.SelectedIndex = i;
        }

        // 不要只信 SelectedItem：程序化赋值会让显示文本与项不同步。用文本/当前选中回查
        private string ProvVal()
        {
            var ci = cboProv.SelectedItem as ComboItem;
            // If the item is 全部 (empty value) or nothing is selected, the code falls back to
            // parsing the visible text.
            if (ci != null && ci.Val != "") return ci.Val;
            var txt = cboProv.Text.Trim();
            if (txt == "" || txt == "全部") return "";
            int du = txt.IndexOf(" - ");
            // Takes the part before " - " as the supplier id. Example: "12 - 名称" yields "12". Text
            // with no separator, or starting with it, yields "" (all suppliers).
            return du > 0 ? txt.Substring(0, du) : "";
        }

        private void Load()
        {
            Cursor = Cursors.WaitCursor;   // 查库期间显示等待光标
            string err1, err2;
            // The total stock value is queried separately from the list and does not depend on the
            // supplier or the dates.
            decimal total = RtData.StockTotal(out err1);
            string prov = ProvVal();
            // The list is filtered by supplier and date range. Render re-sorts it in memory
            // afterwards using the same key and direction.
            all = RtData.StockList(prov, FromDate(), ToDate(), srt, desc, out err2);
            Cursor = Cursors.Default;
            string sum = "总库存金额: " + Util.Money(total);
            // Total units across the loaded rows, used in the summary.
            decimal units = 0; foreach (var r in all) units += r.Stock;
            if (prov != "")
            {
                // The supplier's stock value is the sum of StockVal over its rows. It is shown
                // only when a specific supplier is selected.
                decimal pv = 0; foreach (var r in all) pv += r.StockVal;
                sum += "    当前供应商[" + cboProv.Text.Trim() + "]库存金额: " + Util.Money(pv);
            }
            // 摘要补上种类/数量与销售区间。
            sum += "    库存商品: " + all.Count.ToString() + " 种 " + units.ToString("0.##") + " 个    双击看历史销售区间: " + FromDate() + " 至 " + ToDate();
            lblSum.Text = sum;
            Render();
            // Each non-empty error gets a ★ prefix and they are joined. Example: err1 "" and err2
            // "x" give "★x". If neither failed, the label is cleared.
            lblMsg.Text = (err1 != "" ? "★" + err1 : "") + (err2 != "" ? "★" + err2 : "");
        }

        private void Render()
        {
            string filter = txtSearch.Text.Trim();
            // Sorts ascending by the chosen key, using ordinal comparison for text. An unknown key
            // sorts by stock value.
            switch (srt)
            {
                case "cod": all.Sort((a, b) => string.Compare(a.Cod, b.Cod, StringComparison.Ordinal)); break;
                case "nom": all.Sort((a, b) => string.Compare(a.Nom, b.Nom, StringComparison.Ordinal)); break;
                case "prov": all.Sort((a, b) => string.Compare(a.Prov, b.Prov, StringComparison.Ordinal)); break;
                case "stock": all.Sort((a, b) => a.Stock.CompareTo(b.Stock)); break;
                case "stockval": all.Sort((a, b) => a.StockVal.CompareTo(b.StockVal)); break;
                case "coste": all.Sort((a, b) => a.Coste.CompareTo(b.Coste)); break;
                case "detalle": all.Sort((a, b) => a.Detalle.CompareTo(b.Detalle)); break;
                case "mayor": all.Sort((a, b) => a.Mayor.CompareTo(b.Mayor)); break;
                case "vtas": all.Sort((a, b) => a.Vtas.CompareTo(b.Vtas)); break;
                default: all.Sort((a, b) => a.StockVal.CompareTo(b.StockVal)); break;
            }
            // Descending order is produced by reversing the ascending sort.
            if (desc) all.Reverse();
            string[] keys = { "cod", "nom", "prov", "stock", "stockval", "coste", "detalle", "mayor", "vtas" };
            string[] names = { "条码", "产品", "供应商", "库存", "库存金额", "进货价", "零售价", "批发价", "销量" };
            // Marks the sorted column's header with ▼ (descending) or ▲ (ascending) and clears the
            // marks on every other column.
            for (int i = 0; i < keys.Length; i++) g.Columns[i].HeaderText = names[i] + (srt == keys[i] ? (desc ? " ▼" : " ▲") : "");
            shown.Clear();
            foreach (var r in all)
            {
                // The search box matches barcode or product name, ignoring case. An empty box lets
                // every row through.
                if (filter != "" && r.Cod.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0 && r.Nom.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0) continue;
                bool ok = true;
                // Column filters combine with AND. Example: filters {2:"abc", 3:"5"} keep a row
                // only if its supplier text contains "abc" and its stock text contains "5".
                foreach (var kv in colFilter) if (ColText(r, kv.Key).IndexOf(kv.Value, StringComparison.OrdinalIgnoreCase) < 0) { ok = false; break; }
                if (ok) shown.Add(r);
            }
            // Setting RowCount resizes the virtual grid. Invalidate then Update force an immediate
            // repaint, so visible cells are fetched again from the new shown list.
            g.RowCount = shown.Count;
            g.Invalidate();
            g.Update();
        }

        private void ExportCsv()
        {
            // Exports every loaded row in the current sort order, no matter what the search box or
            // column filters hide.
            if (all.Count == 0) { MessageBox.Show("没有数据可导出", "导出 CSV"); return; }
            using (var sd = new SaveFileDialog())
            {
                sd.Filter = "CSV 文件 (*.csv)|*.csv";
                sd.FileName = "库存_" + DateTime.Now.ToString("yyyyMMdd_HHmm") + ".csv";
                if (sd.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    var sb = new StringBuilder();
                    sb.AppendLine("条码,产品,供应商,库存,库存金额,进货价,零售价,批发价,销量");
                    // Text fields are quoted when needed. Numbers use "0.##" rather than the
                    // grid's money formatting, so the file holds plain values.
                    foreach (var r in all) sb.AppendLine(string.Join(",", new[] { Quote(r.Cod), Quote(r.Nom), Quote(r.Prov), Store.QtyNum(r.Stock), r.StockVal.ToString("0.##"), r.Coste.ToString("0.##"), r.Detalle.ToString("0.##"), r.Mayor.ToString("0.##"), r.Vtas.ToString("0.##") }));
                    File.WriteAllText(sd.FileName, sb.ToString(), new UTF8Encoding(true));   // UTF-8 BOM → Excel 直接按中文显示
                    MessageBox.Show("已导出 " + all.Count.ToString() + " 条到:\r\n" + sd.FileName, "导出 CSV", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex) { MessageBox.Show("导出失败: " + ex.Message, "导出 CSV"); }
            }
        }

        /// <summary>
        /// Wraps a field in double quotes when it contains a comma, a quote or a line break, and
        /// doubles any inner quotes. Example: a"b,c becomes "a""b,c".
        /// </summary>
        private static string Quote(string s) { return s.IndexOfAny(new[] { ',', '"', '\n', '\r' }) >= 0 ? "\"" + s.Replace("\"", "\"\"") + "\"" : s; }

        /// <summary>
        /// Returns (Imp − cost) / cost, where cost is Coste × Vtas. When that cost is zero or
        /// negative it returns 0, so there is no division by zero.
        /// </summary>
        private static decimal Rate(RtData.StockRow r) { decimal c = r.Coste * r.Vtas; return c > 0 ? (r.Imp - c) / c : 0m; }
    }
}
