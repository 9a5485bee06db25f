/*
 * Opens one ticket by its document number, asks RtData.TicketDetail for a header array and a line
 * list, and builds a fixed-position layout from the result. On failure it shows only a title, an
 * error line and a close button. On success it adds a grid of lines and a footer whose payment
 * breakdown depends on the payment type. Esc closes the form in both cases.
 */
using System.Drawing;
using System.Windows.Forms;

namespace FenlaLor
{
    internal class TicketDetailForm : Form
    {
        public TicketDetailForm(string doc)
        {
            Text = "小票明细";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(820, 620);
            Font = new Font("Microsoft YaHei", 11f);
            MinimizeBox = false;

            string[] h; System.Collections.Generic.List<RtData.LineRow> lines; string err;
            // When ok is false, h and lines are never read. An err of "NOT_FOUND" gets its own
            // message, and any other value is shown as a read failure.
            bool ok = RtData.TicketDetail(doc, out h, out lines, out err);

            Label lt = new Label(); lt.SetBounds(0, 8, 820, 34); lt.TextAlign = ContentAlignment.MiddleCenter;
            lt.Font = new Font("Microsoft YaHei", 14f, FontStyle.Bold); lt.ForeColor = ZcbTheme.Primary; Controls.Add(lt);
            Label lh = new Label(); lh.SetBounds(12, 46, 796, 32); lh.TextAlign = ContentAlignment.MiddleCenter;
            lh.BackColor = Color.FromArgb(240, 240, 240);
            Controls.Add(lh);

            if (!ok)
            {
                lt.Text = "小票明细";
                lh.Text = err == "NOT_FOUND" ? "找不到该小票" : ("读取失败: " + err);
                Button b0 = new Button(); b0.Text = "关闭 (Esc)"; b0.SetBounds(330, 520, 160, 40);
                b0.Click += (s, e) => { Close(); }; Controls.Add(b0);
            }
            else
            {
                // The header array is read by position: 0 document, 1 time, 2 payment type, 3
                // total, 4 amount received, 5 item count, 6 sale-type flag, 7 discount. Numeric
                // fields that fail to parse become 0.
                string doc2 = h[0], hora = h[1], pago = h[2];
                decimal tot = Util.ParseDec(h[3], 0), rec = Util.ParseDec(h[4], 0); string cnt = h[5], mayor = h[6];
                decimal dsc = Util.ParseDec(h[7], 0);
                lt.Text = "小票明细   " + doc2;
                // Flag "2" marks a wholesale sale and any other value a retail one. The discount
                // text appears only when the discount is above zero.
                lh.Text = "时间 " + hora + "    类型 " + (mayor == "2" ? "批发" : "零售") + "    支付 " + RtData.PagoName(pago) + (dsc > 0 ? "    折扣 " + Util.Money(dsc) : "");

                DataGridView g = new DataGridView(); g.SetBounds(12, 86, 796, 400);
                g.AllowUserToAddRows = false; g.RowHeadersVisible = false; g.MultiSelect = false;
                g.ReadOnly = true; g.AllowUserToResizeRows = false;
                g.Font = new Font("Microsoft YaHei", 11f); g.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
                g.RowTemplate.Height = 30; g.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
                g.Columns.Add("n", "产品"); g.Columns[0].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                g.Columns.Add("c", "数量"); g.Columns[1].Width = 110;
                g.Columns.Add("p", "单价"); g.Columns[2].Width = 130;
                g.Columns.Add("l", "小计"); g.Columns[3].Width = 140;
                for (int c = 1; c <= 3; c++) g.Columns[c].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                foreach (RtData.LineRow ln in lines)
                    g.Rows.Add(ln.Nom, ln.Cant, Util.Money(ln.Pre), Util.Money(ln.Lin));
                Controls.Add(g);

                Label lf = new Label(); lf.SetBounds(12, 496, 796, 76); lf.TextAlign = ContentAlignment.MiddleCenter;
                lf.BackColor = Color.FromArgb(255, 233, 199);
                lf.Font = new Font("Microsoft YaHei", 12f, FontStyle.Bold);
                string fTxt = "合计 " + cnt + " 件    " + Util.Money(tot) + "\r\n";
                // For a card payment the whole total is shown as the card amount.
                if (pago == "Tarjeta") fTxt += "刷卡金额 " + Util.Money(tot);
                else if (pago == "Multi") { decimal cashPart = rec > tot ? tot : rec, cardPart = tot - cashPart; if (cashPart < 0) cashPart = 0; if (cardPart < 0) cardPart = 0; fTxt += "现金部分 " + Util.Money(cashPart) + "    刷卡部分 " + Util.Money(cardPart); }
                else fTxt += "实收 " + Util.Money(rec) + "    找零 " + Util.Money(rec - tot);
                lf.Text = fTxt;
                Controls.Add(lf);

                Button b = new Button(); b.Text = "关闭 (Esc)"; b.SetBounds(330, 578, 160, 34);
                b.Click += (s, e) => { Close(); }; Controls.Add(b);
            }
            // KeyPreview lets Esc close the form even when the grid has focus.
            KeyPreview = true;
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; Close(); } };
            Fit.Enable(this);
        }
    }
}
