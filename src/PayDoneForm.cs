/*
 * Shows a large-print payment summary after checkout (amount due, amount paid as cash plus card,
 * and change) and closes on Enter, Esc or an optional timer. The constructor lays out three rows
 * through BigRow, which shrinks each value's font until it fits the value column. A KeyDown
 * handler, attached with KeyPreview so it sees keys before any control, swallows letters and
 * digits into a buffer and treats fast bursts as a barcode scan. On Enter, a scanned code is
 * passed to the owning MainForm before the form closes. When a document number is given, an extra
 * button exports that document's lines to an .xls file.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace FenlaLor
{
    // 收银完成大字弹框：购买金额 / 付了多少（现 + 卡）/ 找零，定时或按回车 / Esc 关闭
    internal class PayDoneForm : Form
    {
        // 左标签 / 右值两列：标签右缘 336，值左缘 352
        private const int CAP_X = 24, CAP_W = 312, VAL_X = 352, VAL_W = 604;

        // 防误操作窗口：show 后 350ms 才接键
        private DateTime readyAt = DateTime.MaxValue;
        // 本窗体打开时扫码枪打进来的条码，回车时转交主窗体加货
        private bool _scanning;
        /// <summary>
        /// Collects every accepted letter or digit, whether scanned or typed; it is cleared only
        /// when Enter hands a scanned code on.
        /// </summary>
        private string _buf = "";
        /// <summary>
        /// MinValue means no key yet, which makes the first key's gap count as 99999 ms, so a
        /// single key can never start a scan.
        /// </summary>
        private DateTime _scanLastAt = DateTime.MinValue;

        /// <summary>
        /// When empty, no export button is added and ExportLine returns at once.
        /// </summary>
        public string Doc = "";
        /// <summary>
        /// Reads the document's lines through DocExport, asks for a target file, writes it and then
        /// opens it with the shell; a failure to open is ignored because the file has already been
        /// written.
        /// </summary>
        private void ExportLine()
        {
            if (string.IsNullOrEmpty(Doc)) return;
            System.Collections.Generic.List<FenlaLor.DocExport.Line> lines = FenlaLor.DocExport.ReadDoc(Doc);
            if (lines.Count == 0) { MessageBox.Show("该单据没有明细", "导出", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            using (SaveFileDialog sf = new SaveFileDialog())
            {
                sf.Filter = "Excel (*.xls)|*.xls";
                sf.FileName = "购买数据_" + Doc + ".xls";
                if (sf.ShowDialog(this) != DialogResult.OK) return;
                string err;
                // ToExcel returns the written path, or null with err set to the reason shown in
                // the warning.
                string path = FenlaLor.DocExport.ToExcel(lines, "购买数据 " + Doc, sf.FileName, out err);
                if (path == null) { MessageBox.Show("导出失败: " + err, "导出", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                try { System.Diagnostics.Process.Start(path); } catch { }
            }
        }

        public PayDoneForm(decimal total, decimal received, decimal cardApplied, decimal change, int closeMs, string doc = "")
        {
            Doc = doc;
            Text = Lang.T("收款完成"); StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.FromArgb(244, 248, 252); ClientSize = new Size(980, 620);
            Font = new Font("Microsoft YaHei", 12f); MinimizeBox = false; MaximizeBox = false; FormBorderStyle = FormBorderStyle.FixedDialog;

            Label title = new Label { Text = Lang.T("收款完成"), Font = new Font("Microsoft YaHei", 20f, FontStyle.Bold), ForeColor = Color.FromArgb(30, 126, 70), Bounds = new Rectangle(0, 14, 980, 44), TextAlign = ContentAlignment.MiddleCenter };
            Controls.Add(title);
            int y = 78;
            BigRow(Lang.T("购买金额"), "$" + Store.Num(total), Color.FromArgb(211, 32, 32), y);
            y += 114;
            string breakdown = "";
            // The cash/card split is appended only when both parts are positive; e.g. received 50
            // and cardApplied 30 show "$80" followed by the cash 50 + card 30 breakdown.
            if (cardApplied > 0m && received > 0m)
                breakdown = " (" + Lang.T("现") + " " + Store.Num(received) + " + " + Lang.T("卡") + " " + Store.Num(cardApplied) + ")";
            BigRow(Lang.T("付了多少"), "$" + Store.Num(received + cardApplied) + breakdown, Color.FromArgb(30, 126, 70), y);
            y += 114;
            // Negative change is shown as $0; this row uses the huge layout, 150 px high instead
            // of 84.
            BigRow(Lang.T("找零"), "$" + Store.Num(change > 0m ? change : 0m), ZcbTheme.Primary, y, true);

            // Rows start at 78, 192 and 306; the huge last row ends at 456, so the hint sits at
            // 486 and the export button 30 px below it.
            y += 180;
            Label hint = new Label { Text = Lang.T("按 Esc / 回车 关闭, 开始下一单"), Bounds = new Rectangle(0, y, 980, 26), ForeColor = Color.FromArgb(140, 150, 165), TextAlign = ContentAlignment.MiddleCenter };
            Controls.Add(hint);
            if (!string.IsNullOrEmpty(Doc))
            {
                Button btnXls = new Button { Text = "导出 Excel", TabStop = false, Bounds = new Rectangle(420, y + 30, 140, 36), Font = new Font("Microsoft YaHei", 11f, FontStyle.Bold), BackColor = Color.FromArgb(30, 126, 70), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
                btnXls.Click += delegate { ExportLine(); };
                Controls.Add(btnXls);
            }

            KeyPreview = true;
            Shown += delegate { readyAt = DateTime.Now.AddMilliseconds(350); };
            KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (DateTime.Now < readyAt) return;
                // Keys.D0..D9 are 48..57 and NumPad0..9 are 96..105, so D7 (55) and NumPad7 (103)
                // both give 7; any other key gives -1.
                int digit = (e.KeyCode >= Keys.D0 && e.KeyCode <= Keys.D9) ? (int)e.KeyCode - 48
                          : (e.KeyCode >= Keys.NumPad0 && e.KeyCode <= Keys.NumPad9) ? (int)e.KeyCode - 96 : -1;
                // Letters are buffered as the character of their key code, e.g. Keys.A gives 'A';
                // Ctrl combinations skip this branch.
                if ((digit >= 0 || (((int)e.KeyCode >= (int)Keys.A) && ((int)e.KeyCode <= (int)Keys.Z))) && !e.Control)
                {
                    // 扫码枪 = 键间隔极短的快速突发
                    DateTime now = DateTime.Now;
                    double gap = _scanLastAt == DateTime.MinValue ? 99999 : (now - _scanLastAt).TotalMilliseconds;
                    _scanLastAt = now;
                    // Once two keys arrive within 60 ms the form counts as scanning; a scanner
                    // typing "123" at 10 ms gaps sets it on the second key, while a single slow
                    // key press does not.
                    if (gap <= 60) _scanning = true;

                    // 数字/字母键一律吞掉并记入缓冲
                    _buf += digit >= 0 ? digit.ToString() : ((char)e.KeyCode).ToString();
                    e.SuppressKeyPress = true; return;
                }
                if (e.KeyCode == Keys.Enter)
                {
                    e.SuppressKeyPress = true;
                    // 扫到条码：交给主窗体加货后再关闭
                    if (_scanning && _buf.Length > 0)
                    {
                        string s0 = _buf; _buf = ""; _scanning = false;
                        var mf2 = Owner as MainForm;
                        if (mf2 != null) mf2.AcceptScanned(s0);
                    }
                    Close(); return;
                }
                if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; Close(); }
            };
            // With closeMs of 0 or less no timer is created; the timer stops itself before Close
            // so Tick acts only once.
            if (closeMs > 0) { System.Windows.Forms.Timer t = new System.Windows.Forms.Timer { Interval = closeMs }; t.Tick += (s, e) => { t.Stop(); Close(); }; t.Start(); }
            Fit.Enable(this);
        }

        // 左列标签右对齐；右列数值按列宽逐步缩小字号直到放得下
        private void BigRow(string cap, string val, Color c, int y) { BigRow(cap, val, c, y, false); }
        /// <summary>
        /// Row height capY0 is 84, or 150 for the huge row, and the caption is centred in it, e.g.
        /// (84-40)/2 = 22 px down. The value font starts at 54 pt (72 pt huge) and drops 2 pt at a
        /// time until the text measures within 594 px wide and 78 px (144 px) high, stopping at 22
        /// pt even if it still does not fit.
        /// </summary>
        private void BigRow(string cap, string val, Color c, int y, bool huge)
        {
            int capH = huge ? 44 : 40, capY0 = huge ? 150 : 84;
            Label lc = new Label { Text = cap, Font = new Font("Microsoft YaHei", huge ? 22f : 18f, FontStyle.Bold), ForeColor = Color.FromArgb(91, 102, 118), Bounds = new Rectangle(CAP_X, y + Math.Max(0, (capY0 - capH) / 2), CAP_W, capH), TextAlign = ContentAlignment.MiddleRight };
            Controls.Add(lc);
            float size = huge ? 72f : 54f;
            Font m = new Font("Microsoft YaHei", size, FontStyle.Bold);
            try
            {
                Size ms = TextRenderer.MeasureText(val, m);
                while (size > 22f && (ms.Width > VAL_W - 10 || ms.Height > capY0 - 6))
                { size -= 2f; m.Dispose(); m = new Font("Microsoft YaHei", size, FontStyle.Bold); ms = TextRenderer.MeasureText(val, m); }
            }
            finally { m.Dispose(); }
            Label lv = new Label { Text = val, AutoSize = false, Font = new Font("Microsoft YaHei", size, FontStyle.Bold), ForeColor = c, Bounds = new Rectangle(VAL_X, y, VAL_W, capY0), TextAlign = ContentAlignment.MiddleLeft };
            Controls.Add(lv);
        }
    }
}
