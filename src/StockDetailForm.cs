/*
 * Shows one product's sales history for a date range: a header with barcode, name, prices, stock,
 * all-time sales and the total for the range, a grid of daily quantity and turnover, and a footer
 * with the range and any notice. All data is fetched from RtData once, in the constructor, when
 * the dialog opens. Esc or the close button dismisses it.
 */
using System.Drawing;
using System.Windows.Forms;

namespace FenlaLor
{
    // F3: 前台 4 区卡（历史总销量/每天销量柱）的货品历史销售明细弹框
    internal class StockDetailForm : Form
    {
        public StockDetailForm(string art, string fecha1, string fecha2)
        {
            Text = "商品历史销售记录"; StartPosition = FormStartPosition.CenterParent; ClientSize = new Size(760, 640);
            Font = new Font("Microsoft YaHei", 11f); MinimizeBox = false;
            string aviso;
            RtData.ArtDetail d = RtData.ProductDetail(art, fecha1, fecha2, out aviso);
            decimal totalSold = RtData.ArtTotalVtas(art, out aviso);
            decimal periodSold = 0m;
            // The range total is summed from the day rows, e.g. days with 2, 3.5 and 1 give 6.5.
            foreach (RtData.DayRow rr in d.Days) periodSold += rr.Cant;

            Label t = new Label { Text = "商品历史销售记录", Bounds = new Rectangle(0, 8, 760, 34), TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Microsoft YaHei", 15f, FontStyle.Bold), ForeColor = ZcbTheme.Primary };
            Controls.Add(t);
            Label info = new Label { Bounds = new Rectangle(12, 46, 736, 74), TextAlign = ContentAlignment.MiddleCenter, BackColor = Color.FromArgb(255, 233, 199), Font = new Font("Microsoft YaHei", 11f, FontStyle.Bold),
                Text = "条码 " + (d.Cod != "" ? d.Cod : art) + "    产品 " + d.Nom + "\r\n进货价 " + Util.Money(Num(d.Coste)) + "    零售价 " + Util.Money(Num(d.Detalle)) + "    批发价 " + Util.Money(Num(d.Mayor)) + "    当前库存 " + d.Stock.ToString("0.##") +
                    "\r\n历史总销量 " + totalSold.ToString("0.##") + " 件    选中时间销量 " + periodSold.ToString("0.##") + " 件" };
            Controls.Add(info);

            DataGridView g = new DataGridView { Bounds = new Rectangle(12, 130, 736, 390), AllowUserToAddRows = false, RowHeadersVisible = false, MultiSelect = false, ReadOnly = true,
                AllowUserToResizeRows = false, Font = new Font("Microsoft YaHei", 11f), SelectionMode = DataGridViewSelectionMode.FullRowSelect };
            g.RowTemplate.Height = 32;
            g.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            // Date and quantity columns are fixed at 200 and 180 px and turnover fills the rest;
            // the two numeric columns are right-aligned.
            g.Columns.Add("fecha", "日期"); g.Columns[0].Width = 200;
            g.Columns.Add("cant", "销量"); g.Columns[1].Width = 180;
            g.Columns.Add("imp", "营业额"); g.Columns[2].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            g.Columns[1].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            g.Columns[2].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            // Quantities go through Store.QtyNum so they follow the shop's decimal setting.
            foreach (RtData.DayRow rr in d.Days) g.Rows.Add(rr.Fecha, Store.QtyNum(rr.Cant), Util.Money(rr.Imp));
            Controls.Add(g);

            // The star and notice are appended only when aviso is non-empty.
            Label r = new Label { Bounds = new Rectangle(12, 528, 736, 26), Text = "销量区间: " + fecha1 + " 至 " + fecha2 + (aviso != "" ? "   ★" + aviso : ""), ForeColor = Color.FromArgb(120, 132, 150), TextAlign = ContentAlignment.MiddleCenter };
            Controls.Add(r);

            Button close = new Button { Text = "关闭 (Esc)", Bounds = new Rectangle(290, 566, 180, 40) };
            close.Click += (s, e) => Close();
            Controls.Add(close);

            KeyPreview = true;
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; Close(); } };
            Fit.Enable(this);
        }

        /// <summary>
        /// Parses with '.' as the decimal separator regardless of culture; null, empty or
        /// non-numeric text gives 0.
        /// </summary>
        private static decimal Num(string s) { decimal x; return decimal.TryParse(s, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out x) ? x : 0m; }
    }
}
