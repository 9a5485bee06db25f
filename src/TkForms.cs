/*
 * Implements a ticket lookup window in which typed text is reduced to its digits and loaded
 * through RtData.TicketDetail into a summary line and a grid of sale lines. When that lookup
 * reports NOT_FOUND, the ticket table is searched for numbers containing those digits; a single
 * match is used directly, and several matches open TkPickForm so the user can choose one. Once a
 * query succeeds, curDoc holds the loaded document number, and viewing, confirmed reprint and F8
 * printing all act on it. Window size and position are restored on open and saved on close under
 * one key.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace FenlaLor
{
    // Ticket query / pick: DataGridView picker.
    internal class TkPickForm : Form
    {
        /// <summary>
        /// Set only by Take: true when the row was taken with F8, so the caller also prints after
        /// loading.
        /// </summary>
        public bool WantPrint;      // F8 → pick and print in one step

        private DataGridView g;
        /// <summary>
        /// The caller's list, used by Take only as an index bound; each row needs at least three
        /// entries (number, time, total text).
        /// </summary>
        private List<string[]> rows;
        /// <summary>
        /// Text of the first cell of the chosen row; it stays empty unless the dialog closes with
        /// OK.
        /// </summary>
        public string Picked = "";

        public TkPickForm(List<string[]> rs)
        {
            rows = rs;
            Text = "选择小票 / Elegir ticket";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(620, 440);
            Font = new Font("Microsoft YaHei", 11);
            MinimizeBox = false; MaximizeBox = false;
            TableLayoutPanel lay = new TableLayoutPanel();
            lay.Dock = DockStyle.Fill; lay.ColumnCount = 1; lay.RowCount = 3;
            lay.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
            lay.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            lay.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            Controls.Add(lay);
            Label h = new Label(); h.Text = "匹配到 " + rs.Count + " 张小票: 双击选中, 或按 F8 选中并直接打印";
            h.Dock = DockStyle.Fill; h.TextAlign = ContentAlignment.MiddleCenter; h.ForeColor = ZcbTheme.Primary;
            lay.Controls.Add(h, 0, 0);
            g = new DataGridView();
            g.Dock = DockStyle.Fill; g.AllowUserToAddRows = false; g.RowHeadersVisible = false;
            g.MultiSelect = false; g.ReadOnly = true; g.AllowUserToResizeRows = false;
            g.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            g.RowTemplate.Height = 30;
            g.Columns.Add("d", "单号"); g.Columns[0].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            g.Columns.Add("t", "时间"); g.Columns[1].Width = 160;
            g.Columns.Add("m", "金额"); g.Columns[2].Width = 110;
            foreach (DataGridViewColumn c in g.Columns)
                c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            g.Columns[0].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            foreach (string[] r in rs)
                g.Rows.Add(r[0], r[1], Util.Money(Util.ParseDec(r[2], 0)));
            // A double-click on a column header gives RowIndex -1, which Take rejects.
            g.CellDoubleClick += delegate(object o3, DataGridViewCellEventArgs e3) { Take(e3.RowIndex, false); };
            lay.Controls.Add(g, 0, 1);
            Button b = new Button(); b.Text = "确定 (双击行)"; b.Dock = DockStyle.Fill;
            b.Font = new Font("Microsoft YaHei", 11, FontStyle.Bold);
            b.BackColor = ZcbTheme.Primary; b.ForeColor = Color.White; b.FlatStyle = FlatStyle.Flat;
            b.Click += delegate(object o3, EventArgs e3) { Take(g.CurrentRow == null ? -1 : g.CurrentRow.Index, false); };
            lay.Controls.Add(b, 0, 2);
            KeyPreview = true;
            KeyDown += delegate(object o3, KeyEventArgs e3)
            {
                if (e3.KeyCode == Keys.Escape) { e3.SuppressKeyPress = true; DialogResult = DialogResult.Cancel; Close(); return; }
                if (e3.KeyCode == Keys.F8) { e3.SuppressKeyPress = true; Take(g.CurrentRow == null ? -1 : g.CurrentRow.Index, true); }
            };
            // Preselecting the first row lets the button and F8 act without a click; an empty list
            // leaves CurrentRow null, which those handlers pass to Take as -1.
            if (g.Rows.Count > 0) g.CurrentCell = g.Rows[0].Cells[0];
        }

        /// <summary>
        /// Ignores indexes outside both the source list and the grid, then records the first cell
        /// and print choice and closes with OK.
        /// </summary>
        private void Take(int i, bool print)
        {
            if (i < 0 || i >= rows.Count || i >= g.Rows.Count) return;
            Picked = Convert.ToString(g.Rows[i].Cells[0].Value) ?? "";
            WantPrint = print;
            DialogResult = DialogResult.OK;
            Close();
        }
    }

    internal class TkQueryForm : Form
    {
        private TextBox txt;
        private DataGridView g;
        private Label msg;
        private Label sum;
        /// <summary>
        /// Ticket header from TicketDetail; the summary reads entries 0, 1, 2, 3, 5 and 6.
        /// </summary>
        private string[] head;
        private List<RtData.LineRow> lines;
        /// <summary>
        /// Empty until a query succeeds; view, reprint and print all refuse to act while it is
        /// empty.
        /// </summary>
        private string curDoc = "";

        public TkQueryForm()
        {
            Text = "小票查询 / Ticket";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(980, 620);
            MinimumSize = new Size(780, 460);
            Font = new Font("Microsoft YaHei", 11);
            MinimizeBox = false;
            // Uses the same key that OnFormClosing saves under, so the last window geometry comes
            // back.
            WinGeom.ApplyGeom("win_tkq", this);

            TableLayoutPanel lay = new TableLayoutPanel();
            lay.Dock = DockStyle.Fill; lay.ColumnCount = 1; lay.RowCount = 4;
            lay.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            lay.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            lay.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            lay.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            lay.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            Controls.Add(lay);
            Label ttl = new Label(); ttl.Text = "小票查询   (输入票号看买了什么 / 重新打印)"; ttl.Font = new Font("Microsoft YaHei", 14, FontStyle.Bold);
            ttl.ForeColor = ZcbTheme.Primary; ttl.Dock = DockStyle.Fill; ttl.TextAlign = ContentAlignment.MiddleCenter;
            lay.Controls.Add(ttl, 0, 0);

            // row 1: toolbar
            Panel bar = new Panel(); bar.Dock = DockStyle.Fill;
            lay.Controls.Add(bar, 0, 1);
            Label l1 = new Label(); l1.Text = "票号:"; l1.SetBounds(6, 11, 48, 26); bar.Controls.Add(l1);
            txt = new TextBox(); txt.Font = new Font("Microsoft YaHei", 14); txt.SetBounds(58, 7, 300, 32); bar.Controls.Add(txt);
            Button b1 = new Button(); b1.Text = "查询 (Enter)"; b1.SetBounds(372, 7, 140, 32); b1.Font = new Font("Microsoft YaHei", 10);
            b1.BackColor = ZcbTheme.Primary; b1.ForeColor = Color.White; b1.FlatStyle = FlatStyle.Flat;
            b1.Click += delegate { Query(); }; bar.Controls.Add(b1);
            Button b2 = new Button(); b2.Text = "查看小票"; b2.SetBounds(520, 7, 110, 32); b2.Font = new Font("Microsoft YaHei", 10);
            b2.Click += delegate { ViewR(); }; bar.Controls.Add(b2);
            Button b3 = new Button(); b3.Text = "重新打印"; b3.SetBounds(638, 7, 110, 32); b3.Font = new Font("Microsoft YaHei", 10);
            b3.BackColor = Color.FromArgb(30, 126, 70); b3.ForeColor = Color.White; b3.FlatStyle = FlatStyle.Flat;
            b3.Click += delegate { Reprint(); }; bar.Controls.Add(b3);
            msg = new Label(); msg.SetBounds(760, 11, 210, 26); msg.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            msg.ForeColor = Color.FromArgb(120, 132, 150); msg.TextAlign = ContentAlignment.MiddleRight; bar.Controls.Add(msg);

            // row 2: summary
            sum = new Label(); sum.Dock = DockStyle.Fill; sum.Font = new Font("Microsoft YaHei", 12);
            sum.ForeColor = Color.FromArgb(16, 40, 90); sum.TextAlign = ContentAlignment.MiddleLeft;
            sum.Padding = new Padding(10, 0, 10, 0);
            lay.Controls.Add(sum, 0, 2);

            // row 3: lines
            g = new DataGridView();
            g.Dock = DockStyle.Fill; g.AllowUserToAddRows = false; g.RowHeadersVisible = false;
            g.MultiSelect = false; g.ReadOnly = true; g.AllowUserToResizeRows = false;
            g.Font = new Font("Microsoft YaHei", 11);
            g.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            g.RowTemplate.Height = 32;
            g.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            g.Columns.Add("n", "商品 Nombre"); g.Columns[0].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            g.Columns.Add("b", "条码/货号"); g.Columns[1].Width = 160;
            g.Columns.Add("c", "数量"); g.Columns[2].Width = 80;
            g.Columns.Add("p", "单价"); g.Columns[3].Width = 100;
            g.Columns.Add("l", "金额"); g.Columns[4].Width = 110;
            foreach (DataGridViewColumn c in g.Columns) c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            g.Columns[0].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            g.Columns[1].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            g.Columns[1].DefaultCellStyle.ForeColor = Color.FromArgb(60, 72, 96);
            lay.Controls.Add(g, 0, 3);

            KeyPreview = true;
            KeyDown += delegate(object o3, KeyEventArgs e3)
            {
                if (e3.KeyCode == Keys.Escape) { e3.SuppressKeyPress = true; Close(); return; }
                // KeyPreview routes Enter here before the text box, so pressing Enter while typing
                // runs Query.
                if (e3.KeyCode == Keys.Enter) { e3.SuppressKeyPress = true; Query(); return; }
                if (e3.KeyCode == Keys.F5) { e3.SuppressKeyPress = true; Query(); return; }
                if (e3.KeyCode == Keys.F8) { e3.SuppressKeyPress = true; PrintNow(); }
            };
            // BeginInvoke delays focusing until the Shown handling has finished, so the cursor
            // lands in the ticket box.
            Shown += delegate { BeginInvoke(new Action(delegate { txt.Focus(); })); };
            // after first show: switch headers from auto-size to resizable, at 1.5x the auto-sized height
            Shown += delegate
            {
                try
                {
                    // Example: an auto-sized header of 30 becomes Math.Round(45.0) = 45 after the
                    // switch to EnableResizing.
                    int w = g.ColumnHeadersHeight;
                    g.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.EnableResizing;
                    if (w > 0) g.ColumnHeadersHeight = (int)Math.Round(w * 1.5);
                }
                catch { }
            };
            Fit.Enable(this);
        }

        /// <summary>
        /// Keeps only ASCII digits, in order: " A-00123 " gives "00123"; text with no digits gives
        /// "", which Query rejects.
        /// </summary>
        private string Tk()
        {
            string s = (txt.Text ?? "").Trim();
            string d = "";
            foreach (char c in s) if (c >= '0' && c <= '9') d += c;
            return d;
        }

        private void Query()
        {
            string want = Tk();
            if (want == "") { msg.Text = "请输入票号"; return; }
            Cursor = Cursors.WaitCursor;
            string err;
            // Exact lookup first; head and lines are overwritten by each call.
            bool ok = RtData.TicketDetail(want, out head, out lines, out err);
            bool wantPrint = false;
            // The fuzzy fallback runs only for the NOT_FOUND error; any other error goes straight
            // to the failure message.
            if (!ok && err == "NOT_FOUND")
            {
                string real = PickDoc(want, out wantPrint);   // fuzzy: substring match; may print too
                if (real != "")
                {
                    ok = RtData.TicketDetail(real, out head, out lines, out err);
                    // want takes the matched number only if its own lookup succeeds, so curDoc
                    // always names a ticket that loaded.
                    if (ok) want = real;
                }
            }
            Cursor = Cursors.Default;
            // The grid, summary and curDoc are cleared whatever the outcome, so a failed query
            // leaves nothing to view or reprint.
            g.Rows.Clear();
            sum.Text = "";
            curDoc = "";
            if (!ok)
            {
                msg.Text = err == "NOT_FOUND" ? "未找到该小票" : "查询失败: " + err;
                return;
            }
            curDoc = want;
            decimal tot = 0;
            foreach (RtData.LineRow l in lines)
            {
                g.Rows.Add(l.Nom, l.Barra, l.Cant, Util.Money(l.Pre), Util.Money(l.Lin));
                // The sum of line amounts is shown beside the header total (entry 3) so the two
                // can be compared.
                tot += l.Lin;
            }
            sum.Text = "票号 " + head[0] + "   时间 " + head[1] + "   支付 " + RtData.PagoName(head[2])
                       + "   类型 " + RtData.TipoName(head[6]) + "   件数 " + head[5]
                       + "   应收 " + Util.Money(Util.ParseDec(head[3], 0)) + "   (明细合计 " + Util.Money(tot) + ")";
            msg.Text = "共 " + g.Rows.Count + " 项";
            // Printing waits until the ticket is loaded, because PrintNow works from curDoc.
            if (wantPrint) PrintNow();
        }

        // pick which ticket when typed digits match part of a DocumentoNo. F8 = pick & print.
        private string PickDoc(string digits, out bool wantPrint)
        {
            // Returns "" when the search throws, finds nothing or the picker is cancelled; a
            // single match is returned without a dialog and leaves wantPrint false.
            wantPrint = false;
            List<string[]> rs;
            try
            {
                // Single quotes are doubled before the digits go into the LIKE pattern; the newest
                // 50 matches come back as three text columns: number, minute-precision time and
                // total rounded to 2 places.
                rs = Db.Rows("SELECT CONVERT(DocumentoNo,CHAR), DATE_FORMAT(FechaEntrada,'%Y-%m-%d %H:%i'), CONVERT(ROUND(Total,2),CHAR) FROM ticket WHERE CAST(DocumentoNo AS CHAR) LIKE '%" + digits.Replace("'", "''") + "%' ORDER BY FechaEntrada DESC LIMIT 50", 3);
            }
            catch { return ""; }
            if (rs.Count == 0) return "";
            if (rs.Count == 1) return rs[0][0];
            using (TkPickForm pf = new TkPickForm(rs))
            {
                if (pf.ShowDialog(this) != DialogResult.OK) return "";
                wantPrint = pf.WantPrint;
                return pf.Picked;
            }
        }

        private void ViewR()
        {
            if (curDoc == "") { msg.Text = "请先查询"; return; }
            using (ReceiptForm rf = new ReceiptForm(curDoc)) rf.ShowDialog(this);
        }

        private void Reprint()
        {
            if (curDoc == "") { msg.Text = "请先查询"; return; }
            // Asks first; only OK proceeds to printing.
            if (MessageBox.Show(Lang.Tr("重新打印单据 " + curDoc + " ?"), Lang.Tr("重新打印"), MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
            PrintNow();
        }

        // reprint the document already on screen (no confirmation, no re-query)
        private void PrintNow()
        {
            // Needs a loaded ticket; it reads the flag fresh from the ticket table instead of
            // relying on the earlier query.
            if (curDoc == "") return;
            string err;
            bool br = false;
            // br becomes true only when PrecioUsado reads exactly "2" after trimming; a null
            // result or an exception leaves it false.
            try { br = (Db.Text("SELECT CONVERT(PrecioUsado,CHAR) FROM ticket WHERE DocumentoNo=" + curDoc + " LIMIT 1") ?? "").Trim() == "2"; } catch { }
            bool ok = SalePrint.Print(curDoc, br, out err);
            // The outcome goes to the status label, with no message box either way.
            msg.Text = ok ? "已发送到小票机 " + curDoc : "打印失败: " + err;
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Geometry is saved before the base class raises FormClosing.
            WinGeom.Save("win_tkq", this); base.OnFormClosing(e);
        }
    }
}
