/*
 * Shows the totals and a per-cashier grid for the date chosen in dtp, getting data from Daily.Load
 * and printing through Daily.Print. Reload runs on first show, on each date change and on F5, and
 * replaces the cached DailyData along with all label and grid contents. F12 prints the cached
 * data, reloading first when its date no longer matches the picker. F8 or a double-click on a grid
 * row sets WantCierre and closes the form, so the caller must read that flag after the form
 * returns; Esc closes without setting it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace FenlaLor
{
    internal class DailyForm : Form
    {
        /// <summary>
        /// Only ever set to true, right before Close, so it is meaningful only once the form has
        /// closed.
        /// </summary>
        public bool WantCierre = false; // F8 或双击收银员
        /// <summary>
        /// Holds the last Reload result; it is null until the first Reload, and DoPrint checks for
        /// that.
        /// </summary>
        private DailyData data;
        private Label lblHead;
        private Label lblMsg;
        private DataGridView dgv;
        private Label lblTotal;
        private Label lblTickets;
        private Label lblCash;
        private Label lblCard;
        private Label lblMP;
        private Label lblST;
        private Label lblNote;
        private DateTimePicker dtp;

        public DailyForm()
        {
            Text = Lang.T("今日营业数据");
            // W and H are the client size that every SetBounds below is laid out against.
            // Fit.Enable is called last, after all controls exist.
            int W = 880, H = 668;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(W, H);
            Font = new Font("Microsoft YaHei", 11F);
            MinimizeBox = false;

            Label lblT = new Label();
            lblT.Text = Lang.T("今日营业数据"); lblT.Font = new Font("Microsoft YaHei", 17F, FontStyle.Bold);
            lblT.ForeColor = ZcbTheme.Primary; lblT.SetBounds(0, 10, W, 34); lblT.TextAlign = ContentAlignment.MiddleCenter; Controls.Add(lblT);

            lblHead = new Label();
            lblHead.SetBounds(20, 48, 650, 22); lblHead.ForeColor = Color.FromArgb(120, 132, 150); lblHead.Font = new Font("Microsoft YaHei", 9.5F);
            lblHead.TextAlign = ContentAlignment.MiddleCenter; Controls.Add(lblHead);

            // 日期切换 - 可查看历史日期的销售
            dtp = new DateTimePicker();
            dtp.Format = DateTimePickerFormat.Custom;
            dtp.CustomFormat = "yyyy-MM-dd";
            // Value is set before ValueChanged is hooked, so construction does not trigger a load;
            // the first load waits for Shown.
            dtp.Value = DateTime.Today;
            dtp.SetBounds(690, 44, 170, 30);
            dtp.Font = new Font("Microsoft YaHei", 11F);
            // Each date change reloads immediately, running all three queries again.
            dtp.ValueChanged += delegate { Reload(); };
            Controls.Add(dtp);

            Panel pnl = new Panel();
            pnl.SetBounds(20, 76, 840, 138);
            pnl.BackColor = Color.FromArgb(245, 247, 251); Controls.Add(pnl);

            // 总营业额 (左上, 大字)
            lblTotal = Big(pnl, 16, 10, Lang.T("总营业额"), Color.FromArgb(211, 32, 32));
            // 单数 (左下, 大字)
            lblTickets = Big(pnl, 16, 78, Lang.T("单数"), ZcbTheme.Primary);
            // 现金 + 刷卡合计 (中间, 大字)
            lblCash = Big(pnl, 310, 10, Lang.T("现金"), Color.FromArgb(30, 126, 70));
            lblCard = Big(pnl, 310, 78, Lang.T("刷卡合计"), ZcbTheme.Primary);
            // MP / ST (右侧, 小字)
            lblMP = Small(pnl, 620, 16, Lang.T("  其中 MP"), Color.FromArgb(91, 102, 118));
            lblST = Small(pnl, 620, 50, Lang.T("  其中 ST"), Color.FromArgb(91, 102, 118));
            lblNote = Small(pnl, 620, 88, "", Color.FromArgb(170, 178, 190));

            Label lblH = new Label(); lblH.Text = Lang.T("各收银员营业额"); lblH.SetBounds(20, 222, 840, 24);
            lblH.Font = new Font("Microsoft YaHei", 11F, FontStyle.Bold); lblH.ForeColor = Color.FromArgb(60, 72, 88); Controls.Add(lblH);

            dgv = new DataGridView();
            dgv.SetBounds(20, 248, 840, 330);
            dgv.AllowUserToAddRows = false; dgv.AllowUserToDeleteRows = false; dgv.AllowUserToResizeRows = false;
            dgv.ReadOnly = true; dgv.MultiSelect = false; dgv.SelectionMode = DataGridViewSelectionMode.FullRowSelect; dgv.RowHeadersVisible = false;
            dgv.BackgroundColor = Color.White; dgv.Font = new Font("Microsoft YaHei", 11F);
            dgv.ColumnHeadersDefaultCellStyle.Font = new Font("Microsoft YaHei", 10.5F, FontStyle.Bold);
            dgv.RowTemplate.Height = 28;
            dgv.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            AddCol(dgv, Lang.T("收银员"), 2); AddCol(dgv, Lang.T("单数"), 1); AddCol(dgv, Lang.T("营业额"), 2);
            AddCol(dgv, Lang.T("现金"), 2); AddCol(dgv, Lang.T("刷卡"), 2); AddCol(dgv, "MP", 1); AddCol(dgv, "ST", 1);
            Controls.Add(dgv);
            dgv.CellDoubleClick += delegate(object sender, DataGridViewCellEventArgs e)
            {
                // Header double-clicks give RowIndex -1 and are ignored. Any data row closes the
                // form with WantCierre set, whichever cashier it shows.
                if (e.RowIndex < 0) return;
                // 双击行 = 收银员结账 (交班)
                WantCierre = true; Close();
            };

            lblMsg = new Label();
            lblMsg.SetBounds(20, 588, 840, 70); lblMsg.ForeColor = Color.FromArgb(91, 102, 118); lblMsg.Font = new Font("Microsoft YaHei", 9.5F);
            lblMsg.TextAlign = ContentAlignment.TopLeft; Controls.Add(lblMsg);

            // KeyPreview lets the form handle these keys before the focused grid or date picker
            // does. SuppressKeyPress then stops the key from also reaching that control.
            KeyPreview = true;
            KeyDown += delegate(object sender, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.F12)
                {
                    // F12 打印今日营业结账单
                    e.SuppressKeyPress = true;
                    DoPrint();
                }
                else if (e.KeyCode == Keys.F8)
                {
                    e.SuppressKeyPress = true;
                    WantCierre = true; Close();
                }
                else if (e.KeyCode == Keys.F5) { e.SuppressKeyPress = true; Reload(); }
                else if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; Close(); }
            };
            // Loading on Shown rather than in the constructor lets the window appear before the
            // queries run.
            Shown += delegate { Reload(); };
            Fit.Enable(this);
        }

        /// <summary>
        /// Adds a small caption, and 20 pixels below it a bold value label that shows Util.Money(0)
        /// until Reload. Only the value label is returned, since that is the one Reload updates.
        /// </summary>
        private static Label Big(Control p, int x, int y, string cap, Color c)
        {
            Label cl = new Label(); cl.Text = cap; cl.SetBounds(x, y, 270, 20);
            cl.ForeColor = Color.FromArgb(91, 102, 118); cl.Font = new Font("Microsoft YaHei", 9.5F); p.Controls.Add(cl);
            Label vl = new Label(); vl.Text = Util.Money(0); vl.SetBounds(x, y + 20, 270, 36);
            vl.ForeColor = c; vl.Font = new Font("Microsoft YaHei", 18F, FontStyle.Bold);
            vl.TextAlign = ContentAlignment.MiddleLeft; p.Controls.Add(vl); return vl;
        }
        /// <summary>
        /// Returns a single label whose initial text is the caption. Reload overwrites the whole
        /// text, which is why it passes the caption again along with the amount.
        /// </summary>
        private static Label Small(Control p, int x, int y, string cap, Color c)
        {
            Label l = new Label(); l.Text = cap; l.SetBounds(x, y, 220, 26);
            l.ForeColor = c; l.Font = new Font("Microsoft YaHei", 10F);
            l.TextAlign = ContentAlignment.MiddleLeft; p.Controls.Add(l); return l;
        }
        private static void AddCol(DataGridView g, string head, int fill)
        {
            DataGridViewTextBoxColumn col = new DataGridViewTextBoxColumn();
            col.HeaderText = head; col.FillWeight = fill;
            col.SortMode = DataGridViewColumnSortMode.NotSortable;
            g.Columns.Add(col);
        }

        private void Reload()
        {
            // Query failures arrive in data.Error rather than as exceptions. This catch covers
            // anything else thrown inside Load or while filling the controls.
            try
            {
                data = Daily.Load(dtp.Value.ToString("yyyy-MM-dd"));
                lblHead.Text = Lang.T("日期: ") + data.Date + "     " + Lang.T("实时") + "     " + data.Stamp;
                lblTotal.Text = Util.Money(data.Total);
                lblTickets.Text = data.Tickets.ToString();
                lblCash.Text = Util.Money(data.Cash);
                lblCard.Text = Util.Money(data.Card);
                lblMP.Text = Lang.T("  其中 MP") + "  " + Util.Money(data.MP);
                lblST.Text = Lang.T("  其中 ST") + "  " + Util.Money(data.ST);
                // The note depends only on whether the stats file exists: it shows the paper width
                // when the file is there and a not-found message otherwise.
                lblNote.Text = data.StatFound ? (Lang.T("纸张宽度: ") + Daily.PaperChars().ToString()) : Lang.T("MP / ST 记录文件未找到");
                // The grid is cleared before refilling, so a date change never keeps the previous
                // date's rows.
                dgv.Rows.Clear();
                foreach (DailyCashier c in data.Rows)
                {
                    dgv.Rows.Add(c.Name, c.Tickets, Util.Money(c.Total), Util.Money(c.Cash),
                        Util.Money(c.Card), Util.Money(c.MP), Util.Money(c.ST));
                }
                // The error message takes priority, so a failed first query that leaves no rows
                // reports the error rather than the empty-day message.
                if (data.Error != "") lblMsg.Text = Lang.T("读不到营业数据: ") + data.Error;
                else if (data.Rows.Count == 0) lblMsg.Text = Lang.T("今天还没有销售");
                else
                {
                    lblMsg.Text = Lang.T("F12 打印结账单 / F8 收银结账(或双击收银员) / F5 刷新 / Esc 关闭") + "   —   " + Lang.T("打印内容为当日总收入汇总");
                    // 核对: 收款合计应等于总营业额, 不等时加一句提示
                    decimal diff = (data.Cash + data.Card) - data.Total;
                    if (diff > 0.005m || diff < -0.005m)
                        lblMsg.Text += "\r\n" + Lang.T("实收合计 ") + Util.Money(data.Cash + data.Card) + Lang.T(" (与营业额差 ") + (diff > 0 ? "+" : "") + Util.Money(diff) + Lang.T(", 本店收款取整到整比索所致)");
                }
            }
            catch (Exception e)
            {
                lblMsg.Text = Lang.T("读不到营业数据: ") + e.Message;
            }
        }

        private void DoPrint()
        {
            try
            {
                // The shown data is reused only when its date matches the picker. A missing or
                // stale load is replaced here, which updates the cache without refreshing the
                // labels.
                if (data == null || data.Date != dtp.Value.ToString("yyyy-MM-dd")) data = Daily.Load(dtp.Value.ToString("yyyy-MM-dd"));
                string err;
                // The sound and message depend only on Print's result. Exceptions from loading or
                // from building the bytes go to the catch, which plays no sound.
                if (Daily.Print(data, out err))
                {
                    Sound.Note();
                    lblMsg.Text = Lang.T("已发送到打印机");
                }
                else
                {
                    Sound.Warn();
                    lblMsg.Text = Lang.T("打印失败: ") + err;
                }
            }
            catch (Exception e)
            {
                lblMsg.Text = Lang.T("打印失败: ") + e.Message;
            }
        }
    }
}
