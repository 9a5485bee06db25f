/*
 * An administrator maintenance window whose tiles run bulk database operations on stock, tickets,
 * sales tables, images, discounts, promotion prices and branch settings, and back up or restore
 * prices, stock and images. Most handlers follow one sequence: count the affected rows, ask for
 * confirmation, call Adv.Export for a snapshot, run the change, then call Adv.Log and append a
 * line to the log box. Long jobs go through RunImg, which runs the work on a background thread,
 * disables the tile panel and sets imgBusy, so Esc and closing are refused until the completion
 * callback runs on the UI thread. Code on the worker thread reaches the controls only through the
 * BeginInvoke wrappers SayAsync and ProgAsync.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace FenlaLor
{
    /// <summary>
    /// 【第一管理员专用 / 新店装机 / 老板本机维护】高级管理。
    /// 所有操作都会先导出备份 → 再执行 → 写日志。不可撤销，谨慎使用。
    /// 图片备份 / 恢复在后台线程跑，不会让窗口卡死。
    /// </summary>
    class AdvAdminForm : Form
    {
        readonly int adminId;
        /// <summary>
        /// Passed as the operator name to every Adv.Log call and shown in the window title.
        /// </summary>
        readonly string adminName;
        /// <summary>
        /// Handed to BackupForm and AutoBackupForm. When it is null, those two tiles only print a
        /// message and open nothing.
        /// </summary>
        readonly Cashier adminObj;
        readonly TextBox logBox;
        /// <summary>
        /// One ToolTip shared by every tile. Add stores each tile's longer description here.
        /// </summary>
        readonly ToolTip tips = new ToolTip();
        /// <summary>
        /// The tile panel. RunImg disables it for the length of a background job, and the tile
        /// click handler in Add checks its Enabled flag.
        /// </summary>
        FlowLayoutPanel flMain;
        /// <summary>
        /// True from the start of RunImg until its completion callback runs on the UI thread. While
        /// it is set, both the Esc handler and FormClosing refuse to close the window.
        /// </summary>
        bool imgBusy;
        /// <summary>
        /// The progress panel, bar and label are built once in the constructor. ShowProg makes them
        /// visible, and the RunImg completion callback hides the panel again.
        /// </summary>
        Panel progPanel;
        ProgressBar progBar;
        Label progLbl;

        /// <summary>
        /// Builds every control in code. adm is optional, and without it the database-backup and
        /// auto-backup tiles stay inert.
        /// </summary>
        public AdvAdminForm(int empId, string empName, Cashier adm = null)
        {
            adminId = empId; adminName = empName; adminObj = adm;
            Text = "高级管理（新店装机 / 维护） — " + empName;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(1000, 640);
            Font = new Font("Segoe UI", 9.5f);
            BackColor = Color.White;

            var hint = new Label
            {
                Dock = DockStyle.Top, Height = 46, BackColor = Color.FromArgb(255, 244, 214),
                ForeColor = Color.FromArgb(150, 80, 0), Padding = new Padding(10, 6, 10, 6),
                Text = "⚠ 这些操作会直接改数据库，且不可撤销。仅用于【新店装机】或老板本机维护。\r\n每个操作前会自动导出备份到 _advbackup 目录，并写入日志。"
            };
            Controls.Add(hint);

            // The bottom bar holds the Close and open-backup-folder buttons. Both are docked
            // Right, so they line up from the right edge in the order they are added.
            var bottom = new Panel { Dock = DockStyle.Bottom, Height = 46 };
            var btnClose = new Button { Text = "关闭 (Esc)", Width = 120, Dock = DockStyle.Right };
            btnClose.Click += new System.EventHandler((s, e) => Close());
            var btnDir = new Button { Text = "打开备份目录", Width = 140, Dock = DockStyle.Right };
            // Starts Explorer on the backup directory. Any exception from Process.Start is
            // swallowed, so a missing folder simply does nothing.
            btnDir.Click += new System.EventHandler((s, e) => { try { System.Diagnostics.Process.Start("explorer.exe", Adv.BackupDir()); } catch { } });
            bottom.Controls.Add(btnClose); bottom.Controls.Add(btnDir);
            Controls.Add(bottom);

            // Read-only multiline log that Say appends to. Only UI-thread code writes to it
            // directly.
            logBox = new TextBox
            {
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                Dock = DockStyle.Bottom, Height = 190, Font = new Font("Consolas", 9.5f),
                BackColor = Color.FromArgb(248, 248, 248)
            };
            Controls.Add(logBox);

            // 处理进度条 — 在日志框上方, 平时隐藏
            progPanel = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 34,
                Padding = new Padding(10, 6, 10, 6),
                BackColor = Color.FromArgb(232, 245, 233),
                Visible = false
            };
            // Runs from 0 to 100, matching the clamp in ShowProg. A negative percentage switches
            // it to marquee mode instead.
            progBar = new ProgressBar { Dock = DockStyle.Fill, Minimum = 0, Maximum = 100 };
            progLbl = new Label
            {
                Dock = DockStyle.Right, Width = 560,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(10, 0, 0, 0),
                ForeColor = Color.FromArgb(27, 94, 32),
                Font = new Font("Microsoft YaHei UI", 9.5f, FontStyle.Bold)
            };
            progPanel.Controls.Add(progBar);
            progPanel.Controls.Add(progLbl);
            Controls.Add(progPanel);

            var main = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = true,
                AutoScroll = true, Padding = new Padding(14, 14, 4, 4), BackColor = Color.FromArgb(241, 245, 249)
            };
            flMain = main;
            // Each Add call passes a tile title, a tooltip description, an icon key and a handler.
            // Some icon keys are reused: both bill tiles use adv_delbill, both discount tiles use
            // adv_disc, and branch settings uses adv_zero. The numbers in the descriptions match
            // the prefixes the handlers print with Say.
            Add(main, "数据库备份/恢复", "数据库备份 / 恢复 (不含商品图片, 图片用「备份商品图片」)", "backup", new System.EventHandler(Btn_DbBackup));
            Add(main, "定时自动备份", "定时自动备份设置 (每天自动备份数据库)", "autobk", new System.EventHandler(Btn_AutoBackup));
            Add(main, "库存清零", "1. 商品库存清零", "adv_zero", new System.EventHandler(Btn_ZeroStock));
            Add(main, "清除0/负库存", "2. 清除库存为 0 / 负数的库存记录", "adv_delzero", new System.EventHandler(Btn_DelZeroStock));
            Add(main, "负库存修正为0", "3. 负数库存修正为 0", "adv_fixneg", new System.EventHandler(Btn_FixNeg));
            Add(main, "清除旧账单", "4. 清除指定日期及以前的账单数据", "adv_delbill", new System.EventHandler(Btn_DelBills));
            Add(main, "清除全部营业记录", "4b. 清除全部旧小票和营业记录 (新店开业前用; 先整库备份)", "adv_delbill", new System.EventHandler(Btn_DelAllSales));
            Add(main, "清除某日小票", "5. 清除指定日期的小票（影响该日营业额）", "adv_delticket", new System.EventHandler(Btn_DelTickets));
            Add(main, "清除所有图片", "6. 清除所有商品图片", "adv_delimg", new System.EventHandler(Btn_DelImages));
            Add(main, "备份价格+库存", "7a. 备份 商品价格 + 库存", "adv_bkprice", new System.EventHandler(Btn_BackupPriceStock));
            Add(main, "恢复价格+库存", "7b. 恢复 商品价格 + 库存（从备份文件）", "adv_rsprice", new System.EventHandler(Btn_RestorePriceStock));
            Add(main, "折扣清0", "8. 商品折扣清 0", "adv_disc", new System.EventHandler(Btn_ZeroDiscount));
            Add(main, "清除促销价", "9. 清除所有促销价", "adv_promo", new System.EventHandler(Btn_ClearPromo));
            Add(main, "备份商品图片", "10a. 备份 商品图片（单独存一个 .sql.gz 文件）", "adv_bkimg", new System.EventHandler(Btn_BackupImages));
            Add(main, "恢复商品图片", "10b. 恢复 商品图片（从图片备份文件）", "adv_rsimg", new System.EventHandler(Btn_RestoreImages));
            Add(main, "折扣规则", "11. 全店折扣规则：最高折扣上限 + 有效期（过期自动关）", "adv_disc", new System.EventHandler(Btn_DiscountRule));
            Add(main, "分店设置", "12. 分店设置：分店名 / 网站 / 账号密码 (查价时查分店库存用)", "adv_zero", new System.EventHandler(Btn_BranchSettings));
            // The Fill panel is added last and then brought to the front of the z-order, so
            // WinForms docks it after the Top and Bottom controls and it fills only the space they
            // leave.
            Controls.Add(main); main.BringToFront();

            // KeyPreview lets the form see Esc before the focused child does. Esc is ignored while
            // imgBusy is set.
            KeyPreview = true;
            KeyDown += new KeyEventHandler((s, e) => { if (e.KeyCode == Keys.Escape && !imgBusy) Close(); });
            // Cancelling the close while a background job runs keeps the form alive, so the job's
            // BeginInvoke callback can re-enable the tiles and report its result.
            FormClosing += new FormClosingEventHandler((s, e) =>
            {
                if (imgBusy) { e.Cancel = true; Say("图片备份/恢复进行中, 请等它完成再关闭。"); }
            });

            Say("已登录：" + empName + "（第一管理员）");
            Say("备份目录：" + Adv.BackupDir());
        }

        void Add(FlowLayoutPanel fl, string title, string desc, string icon, EventHandler h)
        {
            // Every tile is a fixed 228x56 with a 12-pixel gap to the right and below, so the
            // FlowLayoutPanel wraps them into a grid. The first QuickTile argument is always empty
            // here.
            var tile = new QuickTile("", title, icon) { Size = new Size(228, 56), Margin = new Padding(0, 0, 12, 12) };
            // Checking fl.Enabled inside the click handler ignores tile clicks while RunImg has
            // the panel disabled.
            tile.Click += new System.EventHandler((s, e) => { if (fl.Enabled) h(s, e); });
            tips.SetToolTip(tile, desc);
            fl.Controls.Add(tile);
        }

        /// <summary>
        /// Appends the text with a CRLF, because a multiline TextBox needs CRLF for line breaks. It
        /// must run on the UI thread; worker code uses SayAsync instead.
        /// </summary>
        void Say(string s) { logBox.AppendText(s + "\r\n"); }

        /// <summary>
        /// The default button is No (Button2), so pressing Enter on any destructive prompt cancels
        /// it.
        /// </summary>
        bool Confirm(string title, string msg)
        {
            return MessageBox.Show(this, msg, title, MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                MessageBoxDefaultButton.Button2) == DialogResult.Yes;
        }

        /// <summary>由操作员输入一个日期 yyyy-MM-dd，返回 null 表示取消。</summary>
        string AskDate(string title, string def)
        {
            // A throwaway modal form with a single text box. OK returns the trimmed text, which
            // may be empty; Cancel or Esc returns null. Callers treat both null and empty as "do
            // nothing" and then run the text through NormDate.
            using (var f = new Form())
            {
                f.Text = title;
                f.StartPosition = FormStartPosition.CenterParent;
                f.ClientSize = new Size(360, 130);
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                var lb = new Label { Text = "日期 (yyyy-MM-dd)：", Left = 14, Top = 16, Width = 200, AutoSize = true };
                var tb = new TextBox { Left = 14, Top = 40, Width = 320, Text = def };
                var ok = new Button { Text = "确定", Left = 178, Top = 78, Width = 74, DialogResult = DialogResult.OK };
                var cancel = new Button { Text = "取消", Left = 258, Top = 78, Width = 74, DialogResult = DialogResult.Cancel };
                f.Controls.Add(lb); f.Controls.Add(tb); f.Controls.Add(ok); f.Controls.Add(cancel);
                f.AcceptButton = ok; f.CancelButton = cancel;
                return f.ShowDialog(this) == DialogResult.OK ? tb.Text.Trim() : null;
            }
        }

        // 把输入的日期规范成 yyyy-MM-dd, 不是日期就返回 null
        static string NormDate(string d)
        {
            // The pattern yyyy-M-d accepts one- or two-digit months and days, so month 3 and day 5
            // come back padded as 03 and 05. Input with a time part, slashes or other separators
            // fails and returns null.
            DateTime v;
            if (!DateTime.TryParseExact(d, "yyyy-M-d", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out v)) return null;
            return v.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        }

        // ================================================================
        // 1 库存清零
        // ================================================================
        void Btn_ZeroStock(object s, EventArgs e)
        {
            // The confirmation comes before anything else, so cancelling leaves no export file and
            // no log entry.
            if (!Confirm("库存清零", "把【全部商品】的库存改成 0？\n\n会先导出当前库存备份。")) return;
            try
            {
                // The export covers every stock row (two columns: ArticuloID and stock), not only
                // the nonzero ones. The returned string is logged and shown as the backup
                // location.
                string f = Adv.Export("stock_before_zero", "SELECT ArticuloID, stock FROM stock", 2);
                // Counts only rows that are not already zero, so the reported number is the number
                // of rows the update actually changes, even though the update itself touches every
                // row.
                int n = Adv.Scalar("SELECT COUNT(*) FROM stock WHERE stock<>0");
                Db.Exec("UPDATE stock SET stock=0");
                Adv.Log(adminName, "库存清零", "影响 " + n + " 行; 备份 " + f);
                Say("1. 库存已清零（影响 " + n + " 行）。备份：" + f);
            }
            catch (Exception ex) { Say("1. 失败：" + ex.Message); }
        }

        // ================================================================
        // 2 清除 0/负 库存记录
        // ================================================================
        void Btn_DelZeroStock(object s, EventArgs e)
        {
            // Counted before the prompt so the dialog can show how many rows will go. The same
            // number is logged afterwards.
            int n = Adv.Scalar("SELECT COUNT(*) FROM stock WHERE stock<=0");
            if (!Confirm("清除零库存记录",
                "删除 stock 表里【库存 <= 0】的记录（" + n + " 行）？\n\n（只是清掉库存记录，不删商品本身）\n会先导出备份。")) return;
            try
            {
                // Uses the same stock<=0 condition as the DELETE below, so the export holds
                // exactly the rows the delete targets at that moment.
                string f = Adv.Export("stock_zero_deleted", "SELECT ArticuloID, stock FROM stock WHERE stock<=0", 2);
                Db.Exec("DELETE FROM stock WHERE stock<=0");
                Adv.Log(adminName, "清除零/负库存记录", "删除 " + n + " 行; 备份 " + f);
                Say("2. 已删除 " + n + " 行零/负库存记录。备份：" + f);
            }
            catch (Exception ex) { Say("2. 失败：" + ex.Message); }
        }

        // ================================================================
        // 3 负数库存归零
        // ================================================================
        void Btn_FixNeg(object s, EventArgs e)
        {
            // This handler alone in the stock group checks the count first and returns without any
            // dialog when there is nothing negative.
            int n = Adv.Scalar("SELECT COUNT(*) FROM stock WHERE stock<0");
            if (n <= 0) { Say("3. 没有负数库存，无需修正。"); return; }
            if (!Confirm("修正负数库存", "把 " + n + " 行【负数库存】改成 0？\n\n会先导出备份。")) return;
            try
            {
                string f = Adv.Export("stock_negative", "SELECT ArticuloID, stock FROM stock WHERE stock<0", 2);
                // Only negative rows change. Zero and positive rows are left alone, unlike the
                // full zeroing in tile 1.
                Db.Exec("UPDATE stock SET stock=0 WHERE stock<0");
                Adv.Log(adminName, "负数库存归零", "修正 " + n + " 行; 备份 " + f);
                Say("3. 已修正 " + n + " 行负数库存。备份：" + f);
            }
            catch (Exception ex) { Say("3. 失败：" + ex.Message); }
        }

        // ================================================================
        // 4 清除指定日期及以前的账单
        // ================================================================
        void Btn_DelBills(object s, EventArgs e)
        {
            string head = "清除账单数据";
            // 默认 6 年前
            string cutoff = AskDate(head, DateTime.Today.AddYears(-6).ToString("yyyy-MM-dd"));
            // Null means Cancel, and empty means OK with a blank box. Both end silently with no
            // log-box message.
            if (string.IsNullOrEmpty(cutoff)) return;
            // Only the string rebuilt by NormDate is spliced into the SQL below, so every
            // statement in this handler sees a yyyy-MM-dd value. Unparseable input is reported and
            // stops the handler.
            string norm = NormDate(cutoff);
            if (norm == null) { Say("4. 日期格式不对：" + cutoff); return; }
            cutoff = norm;
            // Uses the same Fecha<= condition as the export and the delete below, so the count in
            // the prompt, the exported rows and the deleted headers all describe one set of
            // tickets.
            int n = Adv.Scalar("SELECT COUNT(*) FROM ticket WHERE Fecha<='" + cutoff + "'");
            if (!Confirm("清除账单数据",
                "删除【" + cutoff + " 及以前】的全部账单（" + n + " 张）？\n\n" +
                "会连带删除明细与收款记录。\n会先导出备份。\n\n这会改变历史营业额统计！")) return;
            try
            {
                // The export name carries the cutoff date and holds four columns: DocumentoNo,
                // Fecha, Total and Anulado. Only the ticket headers are exported, not their detail
                // or payment rows.
                string f = Adv.Export("ticket_before_" + cutoff, "SELECT DocumentoNo, Fecha, Total, Anulado FROM ticket WHERE Fecha<='" + cutoff + "'", 4);
                // 先删明细 / 收款, 再删主表
                Db.Exec("DELETE FROM ticketarticulo WHERE DocumentoNo IN (SELECT DocumentoNo FROM ticket WHERE Fecha<='" + cutoff + "')");
                Db.Exec("DELETE FROM ticketcobro    WHERE DocumentoNo IN (SELECT DocumentoNo FROM ticket WHERE Fecha<='" + cutoff + "')");
                // The header delete must come last. Both child deletes above find their rows
                // through a subquery on ticket, so removing the headers first would leave those
                // detail and payment rows out of reach.
                Db.Exec("DELETE FROM ticket         WHERE Fecha<='" + cutoff + "'");
                Adv.Log(adminName, "清除账单<=" + cutoff, "删除 " + n + " 张; 备份 " + f);
                Say("4. 已删除 " + n + " 张账单（<= " + cutoff + "）。备份：" + f);
            }
            catch (Exception ex) { Say("4. 失败：" + ex.Message); }
        }

        // 取所有表的行数
        static System.Collections.Generic.Dictionary<string, long> TableRows()
        {
            // Reads row counts for every base table in the current schema from information_schema
            // and keys them case-insensitively. TABLE_ROWS can be NULL, which becomes 0, and for
            // InnoDB it is an estimate. That is why the checkbox labels say "about". Views are
            // excluded by the TABLE_TYPE filter.
            var d = new System.Collections.Generic.Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            using (var cn = Db.Open()) using (var cmd = cn.CreateCommand())
            {
                cmd.CommandText = "SELECT TABLE_NAME, IFNULL(TABLE_ROWS,0) FROM information_schema.TABLES WHERE TABLE_SCHEMA=DATABASE() AND TABLE_TYPE='BASE TABLE'";
                using (var rd = cmd.ExecuteReader())
                    while (rd.Read())
                        d[Convert.ToString(rd.GetValue(0))] = Convert.ToInt64(rd.GetValue(1));
            }
            return d;
        }
        /// <summary>
        /// Clears whole groups of sales tables in one run. A modal dialog lets the operator choose
        /// groups and type a confirmation word. A background job then dumps the entire database and
        /// stops if the dump fails or looks incomplete, and only then empties each chosen table.
        /// The result is reported on the UI thread.
        /// </summary>
        void Btn_DelAllSales(object s, EventArgs e)
        {
            System.Collections.Generic.Dictionary<string, long> rows;
            // Without the table list, nothing can be sized or filtered, so a read failure aborts
            // before any dialog appears.
            try { rows = TableRows(); }
            catch (Exception ex) { Say("4b. 读取表失败：" + ex.Message); return; }
            int nBills = 0;
            // If counting tickets fails, the dialog still opens and shows 0 tickets.
            try { nBills = Adv.Scalar("SELECT COUNT(*) FROM ticket"); } catch { }

            // checkbox 界面 — 用户可以选清某些组, 其它保留
            var boxes = new System.Collections.Generic.List<CheckBox>();
            // One list carries two kinds of entries: group display names for the log, and table
            // names prefixed with "@". They are separated again after the dialog closes.
            var chosen = new System.Collections.Generic.List<string>(); // 选中的显示名 (用于日志)
            using (var f = new Form())
            {
                f.Text = "清除全部营业记录";
                f.StartPosition = FormStartPosition.CenterParent;
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.MaximizeBox = false; f.MinimizeBox = false;
                f.ClientSize = new Size(640, 470);
                f.Font = new Font("Microsoft YaHei UI", 10f);

                var info = new Label
                {
                    Left = 16, Top = 12, Width = 608, Height = 58,
                    ForeColor = Color.FromArgb(183, 28, 28),
                    Text = "清空所勾选的全部记录 (不分日期)。当前共有 " + nBills + " 张小票。\n" +
                           "商品、价格、库存、客户、供应商、员工、设置都不会动。\n" +
                           "删除前会自动把整个数据库备份一份, 备份失败就不删。"
                };
                f.Controls.Add(info);

                // ly is the running vertical position. Checkboxes start at 78 and each one moves
                // it down 32 pixels.
                int ly = 78;
                // Each SalesGroups entry holds three strings: a default-checked flag ("1" or "0"),
                // the display label, and a comma-separated table list with no spaces, because
                // Split(',') does not trim. Only the first two groups are checked by default.
                for (int i = 0; i < SalesGroups.Length; i++)
                {
                    // Adds up the estimated rows of the group's tables that exist in this schema.
                    // Tables missing from the schema add nothing.
                    long groupRows = 0;
                    foreach (var tbl in SalesGroups[i][2].Split(','))
                        if (rows.TryGetValue(tbl, out long nr)) groupRows += nr;
                    var cb = new CheckBox
                    {
                        Left = 20, Top = ly, Width = 600, Height = 28,
                        Checked = SalesGroups[i][0] == "1",
                        Text = SalesGroups[i][1] + "   (约 " + groupRows.ToString("N0") + " 条)",
                        Tag = i
                    };
                    boxes.Add(cb); f.Controls.Add(cb);
                    ly += 32;
                }
                var lbl = new Label { Left = 16, Top = ly + 12, Width = 608, Height = 24, Text = "确认请在下面输入「清除」两个字：" };
                var tb = new TextBox { Left = 20, Top = ly + 40, Width = 200 };
                var ok = new Button { Text = "开始清除", Left = 410, Top = ly + 38, Width = 100, Height = 32,
                    BackColor = Color.FromArgb(198, 40, 40), ForeColor = Color.White };
                var bno = new Button { Text = "取消", Left = 520, Top = ly + 38, Width = 100, Height = 32, DialogResult = DialogResult.Cancel };
                // The start button has no DialogResult of its own. This handler sets OK only after
                // the text box holds exactly 清除 and at least one box is checked; otherwise the
                // dialog stays open with a message.
                ok.Click += new EventHandler((a, b) =>
                {
                    if (tb.Text.Trim() != "清除") { MessageBox.Show(f, "请输入「清除」两个字确认。", "清除全部营业记录"); return; }
                    bool any = false;
                    foreach (var cb in boxes) if (cb.Checked) any = true;
                    if (!any) { MessageBox.Show(f, "至少勾选一项。", "清除全部营业记录"); return; }
                    f.DialogResult = DialogResult.OK;
                });
                f.Controls.AddRange(new Control[] { lbl, tb, ok, bno });
                f.CancelButton = bno;
                // With six groups, ly ends at 78 + 6×32 = 270. The buttons sit at 308 and the
                // client height becomes 360, so the dialog fits its contents.
                f.ClientSize = new Size(640, ly + 90);
                // Cancel or closing the dialog returns here, before any backup, deletion or log
                // entry.
                if (f.ShowDialog(this) != DialogResult.OK) return;

                // 记下选了哪些组的表名
                foreach (var cb in boxes) if (cb.Checked)
                {
                    // Records the group label, then adds "@" plus each of the group's tables that
                    // appears in the information_schema list. Tables missing from the schema never
                    // reach the truncate loop.
                    chosen.Add(SalesGroups[(int)cb.Tag][1]);
                    foreach (var tbl in SalesGroups[(int)cb.Tag][2].Split(','))
                        if (rows.ContainsKey(tbl)) chosen.Add("@" + tbl);
                }
            }

            // 生成真正要清的表清单 (去掉开头的 "@")
            var tables = new System.Collections.Generic.List<string>();
            var groupNames = new System.Collections.Generic.List<string>();
            // Splits the combined list again. None of the group labels starts with "@", so the
            // prefix alone tells table names from labels.
            foreach (var c in chosen)
                if (c.StartsWith("@")) tables.Add(c.Substring(1));
                else groupNames.Add(c);

            // A timestamped .sql file in the backup directory, down to the second, so repeated
            // runs do not overwrite each other's dumps.
            string bkFile = System.IO.Path.Combine(Adv.BackupDir(),
                "清除营业前_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".sql");
            Say("4b. 开始：" + string.Join(" / ", groupNames.ToArray()));
            Say("    第1步 先整库备份 -> " + bkFile);
            DateTime t0 = DateTime.Now;
            // Everything inside runs on the worker thread. The lambda returns "" for success or a
            // message for failure, and the second lambda receives that string on the UI thread.
            RunImg("4b", () =>
            {
                // -1 puts the bar into marquee mode, because the dump reports no percentage.
                ProgAsync("第1步/共2步 整库备份中 … (几分钟, 勿关窗口)", -1);
                BackupDb info = BackupDb.Parse();
                string cs = MysqlTools.DetectCharset(info);
                string err;
                // A nonzero return from SlimDump counts as failure and ends the job before any
                // table is touched.
                if (MysqlTools.SlimDump(info, cs, bkFile, null, out err) != 0)
                    return "备份失败, 没有删除任何数据：" + err;
                int dumpTables; bool complete;
                // Both outputs must pass: a dump with no tables or without the complete flag also
                // stops the job before deletion.
                MysqlTools.VerifyDump(bkFile, out dumpTables, out complete);
                if (!complete || dumpTables < 1) return "备份文件不完整, 没有删除任何数据";
                long sz = 0;
                try { sz = new FileInfo(bkFile).Length; } catch { }
                // sz >> 20 turns bytes into whole megabytes; 52,428,800 bytes shows as 50 MB. If
                // the size cannot be read, it shows 0.
                SayAsync("    ✔ 备份完成 (" + (sz >> 20) + " MB, " + dumpTables + " 张表)");

                // done counts tables handled so far and drives the percentage: table 3 of 12 gives
                // 3*100/12 = 25. The division only runs inside the loop, so an empty table list
                // never divides by zero.
                int done = 0;
                var failed = new System.Collections.Generic.List<string>();
                foreach (string db in tables)
                {
                    done++;
                    ProgAsync("第2步/共2步 清除 " + db + "  (" + done + "/" + tables.Count + ")",
                        done * 100 / tables.Count);
                    // Each table name is wrapped in backticks. A failure on one table is recorded
                    // and the loop moves on, so the remaining tables are still cleared.
                    try { Db.Exec("TRUNCATE TABLE `" + db + "`"); }
                    catch
                    {
                        // 有外键引用时 TRUNCATE 会失败, 用 DELETE 再试一次
                        try { Db.Exec("DELETE FROM `" + db + "`"); }
                        catch (Exception ex) { failed.Add(db + ": " + ex.Message); }
                    }
                }
                // Partial failure is reported with the dump path, so the operator can tell which
                // tables still hold data.
                if (failed.Count > 0)
                    return "部分表没清掉 (备份在 " + bkFile + ")：\n" + string.Join("\n", failed.ToArray());
                return "";
            }, err =>
            {
                // An empty string means the dump passed and every table was emptied. The log entry
                // and the information box are only written on this path.
                if (err == "")
                {
                    // -1 in the message means the follow-up ticket count itself failed.
                    int n = -1; try { n = Adv.Scalar("SELECT COUNT(*) FROM ticket"); } catch { }
                    Say("4b. ✔ 已清除 " + tables.Count + " 张表, 用时 " + (int)(DateTime.Now - t0).TotalSeconds
                        + " 秒。现在小票数：" + n);
                    Say("    清除前的整库备份：" + bkFile + "  (清错了可以用「数据库备份/恢复」恢复)");
                    Adv.Log(adminName, "清除全部营业记录", string.Join(" / ", groupNames.ToArray())
                        + "; 表 " + string.Join(",", tables.ToArray()) + "; 备份 " + bkFile);
                    MessageBox.Show(this, "已清除完成。\n请关掉收银台重新打开。", "清除全部营业记录",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    Say("4b. ✘ " + err);
                    MessageBox.Show(this, err, "清除全部营业记录", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            });
        }
        // ================================================================
        // 5 清除某日小票（会改变该日销售额）
        // ================================================================
        void Btn_DelTickets(object s, EventArgs e)
        {
            // Same flow as tile 4, except it matches a single day with Fecha equality instead of
            // everything up to a cutoff. The prompt defaults to today's date.
            string d = AskDate("清除某日小票", DateTime.Today.ToString("yyyy-MM-dd"));
            if (string.IsNullOrEmpty(d)) return;
            string norm = NormDate(d);
            if (norm == null) { Say("5. 日期格式不对：" + d); return; }
            d = norm;
            int n = Adv.Scalar("SELECT COUNT(*) FROM ticket WHERE Fecha='" + d + "'");
            // The prompt shows how many tickets were counted for that day, and the same count is
            // logged after the deletion.
            if (!Confirm("清除某日小票", "删除【" + d + "】这一天的全部小票（" + n + " 张）？\n\n该日营业额会随之变化。\n会先导出备份。")) return;
            try
            {
                string f = Adv.Export("ticket_day_" + d, "SELECT DocumentoNo, Fecha, Total, Anulado FROM ticket WHERE Fecha='" + d + "'", 4);
                Db.Exec("DELETE FROM ticketarticulo WHERE DocumentoNo IN (SELECT DocumentoNo FROM ticket WHERE Fecha='" + d + "')");
                Db.Exec("DELETE FROM ticketcobro    WHERE DocumentoNo IN (SELECT DocumentoNo FROM ticket WHERE Fecha='" + d + "')");
                // Deleted last for the same reason as in tile 4: the two child deletes find their
                // rows through this table.
                Db.Exec("DELETE FROM ticket         WHERE Fecha='" + d + "'");
                Adv.Log(adminName, "清除小票 " + d, "删除 " + n + " 张; 备份 " + f);
                Say("5. 已删除 " + d + " 的 " + n + " 张小票。备份：" + f);
            }
            catch (Exception ex) { Say("5. 失败：" + ex.Message); }
        }

        // ================================================================
        // 6 清除所有图片
        // ================================================================
        void Btn_DelImages(object s, EventArgs e)
        {
            // Counted before the prompt so the dialog can state how many images will be removed.
            int n = Adv.Scalar("SELECT COUNT(*) FROM dibujo");
            if (!Confirm("清除商品图片", "删除全部商品图片（" + n + " 张）？\n\n会先把图片表完整导出备份。")) return;
            try
            {
                // HEX(Dibujo) writes each image's binary content as hexadecimal text, so the
                // export can hold it beside the ID.
                string f = Adv.Export("dibujo_all", "SELECT DibujoID, HEX(Dibujo) FROM dibujo", 2);
                Db.Exec("DELETE FROM articulodibujo");     // 商品↔图片 关联
                Db.Exec("DELETE FROM dibujo");              // 图片本体
                // Every product's DibujoID is reset to 0, not just those that pointed at a deleted
                // image. After this step, no product refers to the emptied image table.
                Db.Exec("UPDATE articulo SET DibujoID=0"); // 商品不再指向图片
                Adv.Log(adminName, "清除商品图片", "删除 " + n + " 张; 备份 " + f);
                Say("6. 已清除 " + n + " 张图片。备份：" + f);
            }
            catch (Exception ex) { Say("6. 失败：" + ex.Message); }
        }

        // ================================================================
        // 7 备份 / 恢复 商品价格 + 库存
        // ================================================================
        void Btn_BackupPriceStock(object s, EventArgs e)
        {
            try
            {
                // The LEFT JOIN keeps products that have no stock row, and IFNULL writes their
                // stock as 0. The eight columns come in the positions that Btn_RestorePriceStock
                // reads back: prices at 3 to 5, discount at 6, stock at 7.
                string f = Adv.Export("precio_stock",
                    "SELECT a.ArticuloID, a.CodigoBarra, a.NombreES, a.PrecioDetalle, a.PrecioMayor, " +
                    "a.PrecioOferta, a.Descuento, IFNULL(s.stock,0) " +
                    "FROM articulo a LEFT JOIN stock s ON s.ArticuloID=a.ArticuloID", 8);
                // Nothing in the database changes here, which is why this tile asks for no
                // confirmation.
                Adv.Log(adminName, "备份价格库存", f);
                Say("7a. 已备份。文件：" + f);
                Say("    （恢复时请选这个文件）");
            }
            catch (Exception ex) { Say("7a. 失败：" + ex.Message); }
        }

        void Btn_RestorePriceStock(object s, EventArgs e)
        {
            string file;
            using (var fd = new OpenFileDialog
            {
                InitialDirectory = Adv.BackupDir(), Filter = "CSV (*.csv)|*.csv"
            })
            {
                // Choosing no file ends the handler before any export or update.
                if (fd.ShowDialog(this) != DialogResult.OK) return;
                file = fd.FileName;
            }
            if (!Confirm("恢复价格/库存", "用文件恢复商品价格与库存？\n\n" + Path.GetFileName(file) + "\n\n当前值会先备份。")) return;
            try
            {
                // Takes a snapshot of the current values with the same eight-column query as tile
                // 7a, so the export can itself be chosen later to undo this restore.
                string cur = Adv.Export("before_restore",
                    "SELECT a.ArticuloID, a.CodigoBarra, a.NombreES, a.PrecioDetalle, a.PrecioMayor, " +
                    "a.PrecioOferta, a.Descuento, IFNULL(s.stock,0) " +
                    "FROM articulo a LEFT JOIN stock s ON s.ArticuloID=a.ArticuloID", 8);
                int ok = 0, bad = 0;
                // The whole file is read into memory as UTF-8, and each line is handled on its
                // own.
                string[] lines = File.ReadAllLines(file, System.Text.Encoding.UTF8);
                for (int i = 0; i < lines.Length; i++)
                {
                    string ln = lines[i];
                    // Only the very first line is checked for a header, by its ArticuloID prefix.
                    // Blank lines anywhere are skipped without counting as bad.
                    if (i == 0 && ln.StartsWith("ArticuloID")) continue;   // 表头
                    if (ln.Trim() == "") continue;
                    // TextFieldParser splits the line on commas and honours double-quoted fields,
                    // so a product name containing a comma stays one field.
                    string[] f = new Microsoft.VisualBasic.FileIO.TextFieldParser(new StringReader(ln)) { Delimiters = new[] { "," }, HasFieldsEnclosedInQuotes = true }.ReadFields();
                    // A line with fewer than eight fields, or with an empty ID, counts as bad and
                    // changes nothing.
                    if (f.Length < 8) { bad++; continue; }
                    // Doubling single quotes lets the ID sit inside the quoted literal of the
                    // WHERE clause.
                    string id = f[0].Trim().Replace("'", "''");
                    if (id == "") { bad++; continue; }
                    // Only the price and discount fields (3 to 6) are written. The barcode and
                    // name in fields 1 and 2 are read but not applied, and every number goes
                    // through Num.
                    string sql = "UPDATE articulo SET PrecioDetalle=" + Num(f[3]) + ", PrecioMayor=" + Num(f[4]) +
                                 ", PrecioOferta=" + Num(f[5]) + ", Descuento=" + Num(f[6]) +
                                 " WHERE ArticuloID='" + id + "'";
                    // ok counts statements that ran without an exception, whether or not any row
                    // matched the ID.
                    try { Db.Exec(sql); ok++; } catch { bad++; }
                    // The stock update is separate: its failures are ignored and counted nowhere,
                    // and a product with no stock row stays without one because UPDATE matches
                    // nothing.
                    try { Db.Exec("UPDATE stock SET stock=" + Num(f[7]) + " WHERE ArticuloID='" + id + "'"); }
                    catch { }
                }
                Adv.Log(adminName, "恢复价格库存", "文件 " + file + " 成功 " + ok + " 失败 " + bad + "; 恢复前备份 " + cur);
                Say("7b. 恢复完成：成功 " + ok + "，失败 " + bad + "。恢复前备份：" + cur);
            }
            catch (Exception ex) { Say("7b. 失败：" + ex.Message); }
        }

        /// <summary>
        /// Turns CSV text into a numeric SQL literal. Empty or unparseable input becomes "0".
        /// NumberStyles.Any with the invariant culture accepts thousands separators, currency
        /// symbols and parentheses, so " 1,234.5 " becomes "1234.5" and "(5)" becomes "-5". The
        /// output always uses a dot as the decimal separator.
        /// </summary>
        static string Num(string s)
        {
            s = (s ?? "").Trim();
            if (s == "") return "0";
            decimal v; if (!decimal.TryParse(s, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out v)) return "0";
            return v.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        // ================================================================
        // 8 商品折扣清 0
        // ================================================================
        void Btn_ZeroDiscount(object s, EventArgs e)
        {
            // A product counts if any of its seven discount columns is nonzero. The prompt, the
            // export and the log all use this number.
            int n = Adv.Scalar("SELECT COUNT(*) FROM articulo WHERE Descuento<>0 OR Descuento1<>0 OR Descuento2<>0 OR Descuento3<>0 OR Descuento4<>0 OR Descuento5<>0 OR Descuento6<>0");
            if (n <= 0) { Say("8. 没有折扣需要清。"); return; }
            if (!Confirm("折扣清零", "把 " + n + " 个商品的折扣全部清 0？\n\n会先导出备份。")) return;
            try
            {
                string f = Adv.Export("discount_before", "SELECT ArticuloID, Descuento, Descuento1, Descuento2, Descuento3, Descuento4, Descuento5, Descuento6 FROM articulo WHERE Descuento<>0 OR Descuento1<>0 OR Descuento2<>0 OR Descuento3<>0 OR Descuento4<>0 OR Descuento5<>0 OR Descuento6<>0", 8);
                // The update has no WHERE clause, so it writes zeros to every product. Only the
                // counted ones change value.
                Db.Exec("UPDATE articulo SET Descuento=0, Descuento1=0, Descuento2=0, Descuento3=0, Descuento4=0, Descuento5=0, Descuento6=0");
                Adv.Log(adminName, "折扣清零", n + " 个商品; 备份 " + f);
                Say("8. 已清 0（" + n + " 个商品）。备份：" + f);
            }
            catch (Exception ex) { Say("8. 失败：" + ex.Message); }
        }

        // ================================================================
        // 9 清除所有促销价
        // ================================================================
        void Btn_ClearPromo(object s, EventArgs e)
        {
            // IFNULL makes NULL count as zero, so products whose promotion columns are NULL are
            // neither counted nor exported.
            int n = Adv.Scalar("SELECT COUNT(*) FROM articulo WHERE IFNULL(PrecioOferta,0)<>0 OR IFNULL(Oferta,0)<>0");
            if (n <= 0) { Say("9. 没有促销价需要清。"); return; }
            if (!Confirm("清除促销价", "清除 " + n + " 个商品的促销价？\n\n会先导出备份。")) return;
            try
            {
                string f = Adv.Export("promo_before", "SELECT ArticuloID, PrecioOferta, Oferta FROM articulo WHERE IFNULL(PrecioOferta,0)<>0 OR IFNULL(Oferta,0)<>0", 3);
                // Like tile 8, this updates every product, not only the counted ones.
                Db.Exec("UPDATE articulo SET PrecioOferta=0, Oferta=0");
                Adv.Log(adminName, "清除促销价", n + " 个商品; 备份 " + f);
                Say("9. 已清除（" + n + " 个商品）。备份：" + f);
            }
            catch (Exception ex) { Say("9. 失败：" + ex.Message); }
        }

        // ================================================================
        // 打开现有的备份/恢复窗口（不改动它们）
        // ================================================================
        void OpenSub(Form f, string title)
        {
            // Takes ownership of f: it is disposed either here when no admin object exists, or by
            // the using block after the dialog closes.
            if (adminObj == null) { Say("请从管理后台打开高级管理再用这个功能。"); f.Dispose(); return; }
            using (f)
            {
                // Forces a top-level, resizable, undocked window, so the form can be shown with
                // ShowDialog.
                f.TopLevel = true;
                f.FormBorderStyle = FormBorderStyle.Sizable;
                f.Dock = DockStyle.None;
                f.Text = title;
                f.StartPosition = FormStartPosition.CenterParent;
                f.ShowInTaskbar = false;
                // If either dimension is below 900x600, the form is resized to 1000x700; otherwise
                // its own size is kept.
                if (f.Width < 900 || f.Height < 600) f.Size = new Size(1000, 700);
                f.ShowDialog(this);
            }
        }

        /// <summary>
        /// The null check happens before the BackupForm is built, so no form is created when
        /// adminObj is missing.
        /// </summary>
        void Btn_DbBackup(object s, EventArgs e) { if (adminObj != null) OpenSub(new BackupForm(adminObj), "数据库备份 / 恢复"); else Say("请从管理后台打开高级管理再用这个功能。"); }

        // ================================================================
        // 分店设置 / 折扣规则
        // ================================================================
        // ---- 分店设置: 增删改分店的 URL + 账号密码, 查价时用 ----
        void Btn_BranchSettings(object s, EventArgs e)
        {
            // Runs on every open. IF NOT EXISTS makes it do nothing once the table exists, so the
            // grid below can always query it.
            Db.Exec("CREATE TABLE IF NOT EXISTS hiperpos_branch (" +
                "ID INT AUTO_INCREMENT PRIMARY KEY," +
                "Nombre VARCHAR(64) NOT NULL DEFAULT ''," +
                "Url VARCHAR(255) NOT NULL DEFAULT ''," +
                "Usuario VARCHAR(64) NOT NULL DEFAULT ''," +
                "Clave VARCHAR(128) NOT NULL DEFAULT ''," +
                "Activo TINYINT(1) NOT NULL DEFAULT 1," +
                "Orden INT NOT NULL DEFAULT 0" +
                ") ENGINE=InnoDB");
            using (var f = new Form())
            {
                f.Text = Lang.T("分店设置"); f.StartPosition = FormStartPosition.CenterParent;
                f.ClientSize = new Size(900, 560); f.Font = new Font("Microsoft YaHei UI", 10f);
                f.AutoScaleMode = AutoScaleMode.None;
                var tip = new Label
                {
                    Dock = DockStyle.Top, Height = 46,
                    BackColor = Color.FromArgb(236, 244, 255),
                    ForeColor = Color.FromArgb(23, 62, 110),
                    Padding = new Padding(12, 6, 12, 6),
                    AutoSize = false,
                    Text = Lang.T("每分店一行：分店名 + 网站地址 + 管理员账号密码。查价时会按此表逐店去查该商品的价格和库存。")
                };
                var grid = new DataGridView
                {
                    Dock = DockStyle.Fill, AllowUserToAddRows = false, RowHeadersVisible = false,
                    AutoGenerateColumns = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                    MultiSelect = false, AllowUserToResizeRows = false,
                    RowTemplate = { Height = 36 }, ColumnHeadersHeight = 40,
                    Font = new Font("Microsoft YaHei UI", 10f)
                };
                // Column positions 0 to 6 are fixed: the load, add, delete and save handlers all
                // read cells by index. ID is read-only because the database assigns it.
                grid.Columns.Add("id", "ID");      grid.Columns[0].Width = 50;  grid.Columns[0].ReadOnly = true;
                grid.Columns.Add("nm", Lang.T("分店名")); grid.Columns[1].Width = 150;
                grid.Columns.Add("url", Lang.T("网站地址")); grid.Columns[2].Width = 300;
                grid.Columns.Add("us", Lang.T("账号")); grid.Columns[3].Width = 110;
                grid.Columns.Add("pw", Lang.T("密码")); grid.Columns[4].Width = 110;
                grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "ac", HeaderText = Lang.T("启用") }); grid.Columns[5].Width = 60;
                grid.Columns.Add("or", Lang.T("排序")); grid.Columns[6].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;

                var bar = new Panel { Dock = DockStyle.Bottom, Height = 54 };
                var btnAdd = new Button { Text = Lang.T("新增一行"), Left = 12, Top = 10, Width = 110, Height = 34 };
                var btnDel = new Button { Text = Lang.T("删除选中"), Left = 132, Top = 10, Width = 110, Height = 34 };
                var btnSave = new Button { Text = Lang.T("保存"), Left = 660, Top = 10, Width = 220, Height = 34,
                    BackColor = Color.FromArgb(23, 62, 110), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
                btnSave.FlatAppearance.BorderSize = 0;
                var stbar = new Label { Left = 252, Top = 18, Width = 400, Height = 24,
                    ForeColor = Color.FromArgb(110, 116, 124) };
                bar.Controls.Add(btnAdd); bar.Controls.Add(btnDel); bar.Controls.Add(btnSave); bar.Controls.Add(stbar);

                // Clears the grid first, so reloading after a save does not duplicate rows. Activo
                // and Orden are selected as text, and Activo becomes the checkbox value by
                // comparison with "1".
                EventHandler load = (a, b) =>
                {
                    grid.Rows.Clear();
                    try
                    {
                        var rs = Db.Rows("SELECT ID, Nombre, Url, Usuario, Clave, CONVERT(Activo,CHAR), CONVERT(Orden,CHAR) FROM hiperpos_branch ORDER BY Orden, ID", 7);
                        foreach (var r in rs) grid.Rows.Add(new object[] { r[0], r[1], r[2], r[3], r[4], r[5]=="1", r[6] });
                        stbar.Text = Lang.T("共 ") + rs.Count + Lang.T(" 家分店");
                    }
                    catch (Exception ex) { stbar.Text = Lang.T("读取失败: ") + ex.Message; }
                };
                btnAdd.Click += new EventHandler((a, b) =>
                {
                    // A blank ID marks the row as new, so saving inserts it. The sort value is the
                    // row count plus one, times ten; with three rows, the new one gets 40.
                    grid.Rows.Add(new object[] { "", "", "", "", "", true, (grid.Rows.Count + 1) * 10 });
                });
                btnDel.Click += new EventHandler((a, b) =>
                {
                    // A row that was never saved has no ID. It is removed from the grid only, with
                    // no SQL.
                    if (grid.CurrentRow == null) return;
                    string id = Convert.ToString(grid.CurrentRow.Cells[0].Value);
                    if (MessageBox.Show(this, Lang.T("删除这家分店？"), Lang.T("分店设置"),
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
                    try
                    {
                        if (!string.IsNullOrEmpty(id)) Db.Exec("DELETE FROM hiperpos_branch WHERE ID=" + id);
                        grid.Rows.Remove(grid.CurrentRow);
                        stbar.Text = Lang.T("已删除");
                    }
                    catch (Exception ex) { stbar.Text = Lang.T("删除失败: ") + ex.Message; }
                });
                btnSave.Click += new EventHandler((a, b) =>
                {
                    int n = 0;
                    try
                    {
                        // Rows with neither a name nor a URL are skipped. An existing branch left
                        // blank this way keeps its stored values.
                        foreach (DataGridViewRow r in grid.Rows)
                        {
                            string nm = Convert.ToString(r.Cells[1].Value ?? "").Trim();
                            string url = Convert.ToString(r.Cells[2].Value ?? "").Trim();
                            if (nm.Length == 0 && url.Length == 0) continue;
                            string us = Convert.ToString(r.Cells[3].Value ?? "").Trim();
                            // The password is the one field stored without trimming.
                            string pw = Convert.ToString(r.Cells[4].Value ?? "");
                            // Only a cell holding the bool true saves as "1". Null or any other
                            // value saves as "0".
                            string ac = (r.Cells[5].Value is bool) && (bool)r.Cells[5].Value ? "1" : "0";
                            string or = Convert.ToString(r.Cells[6].Value ?? "0").Trim(); if (or.Length == 0) or = "0";
                            // Orden is reduced to an integer literal: " 20 " becomes "20", and
                            // "abc" or an empty cell becomes "0".
                            int ordN; or = int.TryParse(or, out ordN) ? ordN.ToString() : "0";
                            string id = Convert.ToString(r.Cells[0].Value ?? "").Trim();
                            // Rows with an ID are updated in place; the rest are inserted. Text
                            // values pass through ml before being placed in quotes.
                            if (id.Length > 0)
                                Db.Exec("UPDATE hiperpos_branch SET Nombre='" + ml(nm) + "', Url='" + ml(url) + "', " +
                                    "Usuario='" + ml(us) + "', Clave='" + ml(pw) + "', Activo=" + ac + ", Orden=" + or +
                                    " WHERE ID=" + id);
                            else
                                Db.Exec("INSERT INTO hiperpos_branch (Nombre, Url, Usuario, Clave, Activo, Orden) VALUES" +
                                    " ('" + ml(nm) + "','" + ml(url) + "','" + ml(us) + "','" + ml(pw) + "'," + ac + "," + or + ")");
                            n++;
                        }
                        Adv.Log(adminName, Lang.T("分店设置"), Lang.T("保存 ") + n + Lang.T(" 家"));
                        stbar.Text = Lang.T("已保存 ") + n + Lang.T(" 家分店");
                        // Reloading after the save pulls in the IDs the database assigned to
                        // inserted rows. Without it, a second save would insert those rows again.
                        load(null, null);
                    }
                    catch (Exception ex) { stbar.Text = Lang.T("保存失败: ") + ex.Message; }
                });
                f.Controls.Add(grid); f.Controls.Add(bar); f.Controls.Add(tip);
                // Fills the grid once before the modal dialog appears.
                load(null, null);
                f.ShowDialog(this);
            }
        }

        void Btn_DiscountRule(object s, EventArgs e)
        {
            // 折扣规则: 选日期, 默认当天→一个月
            using (var f = new Form
            {
                Text = "折扣规则", StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedSingle, MaximizeBox = false, MinimizeBox = false,
                AutoScaleMode = AutoScaleMode.None, ClientSize = new Size(620, 470),
                Font = new Font("Segoe UI", 10f), BackColor = Color.FromArgb(246, 248, 251),
                Padding = new Padding(1)
            })
            {
                // The dark header band holds the title and a subtitle. It is docked Top, and the
                // white card below it is positioned absolutely.
                var head = new Panel { Dock = DockStyle.Top, Height = 84, BackColor = Color.FromArgb(23, 62, 110) };
                var ht = new Label { Text = "折扣规则", Left = 24, Top = 16, Width = 400, Height = 30, Font = new Font("Microsoft YaHei UI", 15f, FontStyle.Bold),
                    ForeColor = Color.White, BackColor = Color.Transparent, AutoSize = false };
                var hs = new Label { Text = "本机收银生效 · 同一台收银服务器上的收银机共用", Left = 26, Top = 50, Width = 500, Height = 22,
                    Font = new Font("Microsoft YaHei UI", 9.5f), ForeColor = Color.FromArgb(180, 205, 235),
                    BackColor = Color.Transparent, AutoSize = false };
                head.Controls.Add(ht); head.Controls.Add(hs);

                var card = new Panel { Left = 22, Top = 104, Width = 576, Height = 300, BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
                var l1 = new Label { Text = "全店商品基础折扣", Left = 20, Top = 16, Width = 300, Height = 24,
                    Font = new Font("Microsoft YaHei UI", 11f, FontStyle.Bold), ForeColor = Color.FromArgb(33, 37, 41), AutoSize = false };
                var l2 = new Label { Text = "扫码后，每个非促销商品自动按此折扣计价", Left = 20, Top = 42, Width = 460, Height = 20,
                    ForeColor = Color.FromArgb(110, 116, 124), AutoSize = false };
                // The percentage box runs from 0 to 100 in steps of 1, showing one decimal place.
                var num = new NumericUpDown { Left = 20, Top = 70, Width = 110, Height = 30, Minimum = 0, Maximum = 100,
                    DecimalPlaces = 1, Increment = 1, TextAlign = HorizontalAlignment.Right, Font = new Font("Segoe UI", 13f) };
                var lp = new Label { Text = "%", Left = 134, Top = 74, Width = 22, Height = 26, Font = new Font("Segoe UI", 13f),
                    ForeColor = Color.FromArgb(60, 60, 60), AutoSize = false };
                var l0 = new Label { Text = "0 = 不自动折扣", Left = 166, Top = 78, Width = 200, Height = 20,
                    ForeColor = Color.FromArgb(140, 145, 152), AutoSize = false };
                var sep = new Panel { Left = 20, Top = 118, Width = 536, Height = 1, BackColor = Color.FromArgb(226, 232, 240) };
                var chkOn = new CheckBox { Text = "启用有效期（到期后自动恢复「不自动折扣」）", Left = 20, Top = 132, Width = 520, Height = 24,
                    Font = new Font("Microsoft YaHei UI", 10f), ForeColor = Color.FromArgb(33, 37, 41) };
                var l2d = new Label { Text = "开始日期", Left = 20, Top = 168, Width = 72, Height = 22, ForeColor = Color.FromArgb(90, 96, 104), AutoSize = false };
                var dtFrom = new DateTimePicker { Left = 20, Top = 192, Width = 176, Height = 30, Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd", Font = new Font("Segoe UI", 11f) };
                var l3d = new Label { Text = "结束日期", Left = 216, Top = 168, Width = 72, Height = 22, ForeColor = Color.FromArgb(90, 96, 104), AutoSize = false };
                var dtTo = new DateTimePicker { Left = 216, Top = 192, Width = 176, Height = 30, Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd", Font = new Font("Segoe UI", 11f) };
                var l3 = new Label { Text = "默认当天 → 一个月后，可自行修改", Left = 410, Top = 198, Width = 150, Height = 20,
                    ForeColor = Color.FromArgb(150, 155, 162), AutoSize = false };
                card.Controls.Add(l1); card.Controls.Add(l2); card.Controls.Add(num); card.Controls.Add(lp); card.Controls.Add(l0);
                card.Controls.Add(sep); card.Controls.Add(chkOn);
                card.Controls.Add(l2d); card.Controls.Add(dtFrom); card.Controls.Add(l3d); card.Controls.Add(dtTo); card.Controls.Add(l3);

                var l4 = new Label { Left = 22, Top = 420, Width = 576, Height = 0, Text = "", AutoSize = false };
                var ok = new Button { Text = "保存设置", Left = 376, Top = 414, Width = 108, Height = 36, FlatStyle = FlatStyle.Flat,
                    BackColor = Color.FromArgb(23, 62, 110), ForeColor = Color.White,
                    Font = new Font("Microsoft YaHei UI", 10f, FontStyle.Bold), DialogResult = DialogResult.OK,
                    Cursor = Cursors.Hand };
                ok.FlatAppearance.BorderSize = 0;
                var cancel = new Button { Text = "取消", Left = 494, Top = 414, Width = 104, Height = 36, FlatStyle = FlatStyle.Flat,
                    BackColor = Color.FromArgb(255, 255, 255), ForeColor = Color.FromArgb(70, 75, 82),
                    Font = new Font("Microsoft YaHei UI", 10f), DialogResult = DialogResult.Cancel, Cursor = Cursors.Hand };
                cancel.FlatAppearance.BorderColor = Color.FromArgb(205, 212, 222);

                // An unreadable or missing disc_base value falls back to 0, parsed with the
                // invariant culture.
                decimal cur; if (!decimal.TryParse(SharedCfg.Get("disc_base"), System.Globalization.NumberStyles.Number,
                    System.Globalization.CultureInfo.InvariantCulture, out cur)) cur = 0m;
                // The value is clamped to 0..100 before assignment, because NumericUpDown throws
                // if Value is outside its Minimum and Maximum.
                if (cur < 0) cur = 0; if (cur > 100) cur = 100;
                num.Value = cur;
                string df = SharedCfg.Get("disc_from"); string dt = SharedCfg.Get("disc_to");
                chkOn.Checked = SharedCfg.Get("disc_use_dates") == "1";
                // Stored dates are parsed with the current culture. If either is missing or
                // invalid, the pickers default to today and to one month from today.
                DateTime vv; dtFrom.Value = DateTime.TryParse(df, out vv) ? vv : DateTime.Today;
                dtTo.Value = DateTime.TryParse(dt, out vv) ? vv : DateTime.Today.AddMonths(1);
                // The pickers and their labels are enabled only while the expiry checkbox is
                // ticked, and the handler below keeps them in step with later changes.
                dtFrom.Enabled = dtTo.Enabled = chkOn.Checked; l2d.Enabled = l3d.Enabled = chkOn.Checked;
                chkOn.CheckedChanged += new EventHandler((a, b) => { dtFrom.Enabled = dtTo.Enabled = chkOn.Checked; l2d.Enabled = l3d.Enabled = chkOn.Checked; });

                f.Controls.Add(head); f.Controls.Add(card);
                f.Controls.Add(l4); f.Controls.Add(ok); f.Controls.Add(cancel);
                card.BringToFront();
                f.AcceptButton = ok; f.CancelButton = cancel;
                // Cancel, Esc or closing the window returns here, and nothing is saved.
                if (f.ShowDialog(this) != DialogResult.OK) return;
                // The range check runs after the dialog has closed, so an end date before the
                // start date shows a warning and nothing is saved. The dialog has to be reopened.
                if (chkOn.Checked && dtTo.Value.Date < dtFrom.Value.Date)
                { MessageBox.Show(this, "结束日期不能早于开始日期。", "折扣规则", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                try
                {
                    // "0.##" drops trailing zeros: 12.5 is stored as "12.5" and 10.0 as "10". Both
                    // dates are stored even when the expiry checkbox is off.
                    SharedCfg.Set("disc_base", num.Value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
                    SharedCfg.Set("disc_use_dates", chkOn.Checked ? "1" : "0");
                    SharedCfg.Set("disc_from", dtFrom.Value.ToString("yyyy-MM-dd"));
                    SharedCfg.Set("disc_to", dtTo.Value.ToString("yyyy-MM-dd"));
                    Adv.Log(adminName, "折扣规则", "基础折扣 " + num.Value.ToString("0.##") + "%" +
                        (chkOn.Checked ? "，有效期 " + dtFrom.Value.ToString("yyyy-MM-dd") + " ~ " + dtTo.Value.ToString("yyyy-MM-dd") : "，无有效期"));
                    Say("11. 折扣规则已保存（全店共用）：基础折扣 " + num.Value.ToString("0.##") + "%" +
                        (chkOn.Checked
                            ? "（有效期 " + dtFrom.Value.ToString("yyyy-MM-dd") + " ~ " + dtTo.Value.ToString("yyyy-MM-dd") + "）"
                            : "（无有效期）"));
                }
                catch (Exception ex) { Say("11. 保存失败\uFF1A" + ex.Message); }
            }
        }
        /// <summary>
        /// Same pattern as Btn_DbBackup, opening the auto-backup form through OpenSub.
        /// </summary>
        void Btn_AutoBackup(object s, EventArgs e) { if (adminObj != null) OpenSub(new AutoBackupForm(adminObj), "定时自动备份"); else Say("请从管理后台打开高级管理再用这个功能。"); }

        // ================================================================
        // 处理进度条 (后台操作时显示 + 后台线程驱动)
        // ================================================================
        void SayAsync(string m)
        {
            // Posts the text to the UI thread. BeginInvoke throws if the window handle is gone,
            // and that exception is swallowed so the worker thread does not crash.
            try { BeginInvoke((MethodInvoker)(() => Say(m))); } catch { }
        }
        /// <summary>
        /// A negative percentage selects marquee mode. Any other value selects continuous mode and
        /// is clamped to 0..100, so 130 shows as 100. Style is only reassigned when it differs from
        /// the current one. Every call also makes the panel visible.
        /// </summary>
        void ShowProg(string text, int pct)
        {
            if (pct < 0)
            {
                if (progBar.Style != ProgressBarStyle.Marquee)
                {
                    progBar.Style = ProgressBarStyle.Marquee;
                    progBar.MarqueeAnimationSpeed = 30;
                }
            }
            else
            {
                if (progBar.Style != ProgressBarStyle.Continuous) progBar.Style = ProgressBarStyle.Continuous;
                progBar.Value = Math.Max(0, Math.Min(100, pct));
            }
            progLbl.Text = text;
            progPanel.Visible = true;
        }
        /// <summary>
        /// Worker-thread entry point for ShowProg. Like SayAsync, it posts through BeginInvoke and
        /// swallows failures.
        /// </summary>
        void ProgAsync(string text, int pct)
        {
            try { BeginInvoke((MethodInvoker)(() => ShowProg(text, pct))); } catch { }
        }

        // 在后台线程跑耗时操作, 期间锁住按钮, 界面保持可刷新 (进度条在动)
        void RunImg(string tag, Func<string> work, Action<string> done)
        {
            // These UI-state changes happen on the calling UI thread before the worker starts, so
            // no tile can be clicked between the start and the lock.
            imgBusy = true;
            flMain.Enabled = false;
            UseWaitCursor = true;
            ShowProg("处理中 …", -1);
            var th = new System.Threading.Thread(() =>
            {
                string err;
                try { err = work(); }
                catch (Exception ex) { err = ex.Message; }
                try
                {
                    BeginInvoke((MethodInvoker)(() =>
                    {
                        imgBusy = false;
                        flMain.Enabled = true;
                        UseWaitCursor = false;
                        progPanel.Visible = false;
                        done(err);
                    }));
                }
                catch { }
            });
            // A background thread does not keep the process alive if the application exits while a
            // job is still running.
            th.IsBackground = true;
            th.Start();
        }

        void Btn_BackupImages(object s, EventArgs e)
        {
            // The image count is taken up front and used only for the log-box and Adv.Log
            // messages.
            int total = Adv.Scalar("SELECT COUNT(*) FROM dibujo");
            // 默认上次用过的目录, 没有就用 _advbackup
            string initDir = Db.IniGet("img_backup_dir");
            // The last folder used, stored under img_backup_dir, is preferred. If it is empty or
            // no longer exists, the backup directory is used instead.
            if (initDir == "" || !Directory.Exists(initDir)) initDir = Adv.BackupDir();

            string file;
            using (var sd = new SaveFileDialog
            {
                Title = "商品图片备份保存到",
                Filter = "图片备份 (*.sql.gz)|*.sql.gz",
                InitialDirectory = initDir,
                FileName = "商品图片_" + DateTime.Now.ToString("yyyyMMdd_HHmm") + ".sql.gz"
            })
            {
                if (sd.ShowDialog(this) != DialogResult.OK) return;
                file = sd.FileName;
            }
            // 记住这次用的目录
            try { Db.IniSet("img_backup_dir", Path.GetDirectoryName(file)); } catch { }

            Say("10a. 开始备份 " + total + " 张图片 -> " + file + "  (图片多的话要几分钟)");
            DateTime t0 = DateTime.Now;
            RunImg("10a", () =>
            {
                // MysqlTools.BackupImages receives a callback that forwards each progress message
                // to the log box through SayAsync.
                return MysqlTools.BackupImages(file, m => SayAsync(m));
            }, err =>
            {
                if (err == "")
                {
                    long len = 0;
                    try { len = new FileInfo(file).Length; } catch { }
                    // Integer division gives whole megabytes: 5,767,168 bytes shows as 5 MB. If
                    // the file size cannot be read, it shows 0.
                    Say("10a. ✔ 图片备份完成: " + total + " 张, " + (len / 1024 / 1024) + " MB, 用时 " + (int)(DateTime.Now - t0).TotalSeconds + " 秒");
                    Say("     文件: " + file);
                    Adv.Log(adminName, "备份商品图片", total + " 张 -> " + file);
                }
                else
                {
                    Say("10a. ✘ 失败: " + err);
                    // On failure, the partly written file is removed through TryDelete, so no
                    // partial backup is left under the chosen name.
                    MysqlTools.TryDelete(file);
                }
            });
        }

        void Btn_RestoreImages(object s, EventArgs e)
        {
            string file;
            using (var od = new OpenFileDialog
            {
                Title = "选择商品图片备份文件",
                Filter = "图片备份 (*.sql.gz;*.sql)|*.sql.gz;*.sql",
                InitialDirectory = (Db.IniGet("img_backup_dir") != "" && Directory.Exists(Db.IniGet("img_backup_dir")))
                    ? Db.IniGet("img_backup_dir") : Adv.BackupDir()
            })
            {
                if (od.ShowDialog(this) != DialogResult.OK) return;
                file = od.FileName;
            }

            int curN = Adv.Scalar("SELECT COUNT(*) FROM dibujo");
            // The default button is Yes here, so Enter chooses "back up first, then restore". No
            // skips the safety backup, and Cancel stops.
            var pre = MessageBox.Show(this,
                "用这个备份替换当前全部商品图片（现在有 " + curN + " 张）？\n\n" + file + "\n\n" +
                "是 = 先把当前图片备份一份再恢复 (推荐)\n" +
                "否 = 直接恢复 (不备份当前图片)\n" +
                "取消 = 不恢复",
                "恢复商品图片", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
            if (pre == DialogResult.Cancel) return;

            string backupFile = "";
            // A non-empty backupFile is the only signal the worker uses to decide whether to back
            // up the current images first.
            if (pre == DialogResult.Yes)
                backupFile = Path.Combine(Adv.BackupDir(), "恢复前图片_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".sql.gz");

            Say("10b. 开始恢复图片 <- " + file);
            DateTime t0 = DateTime.Now;
            RunImg("10b", () =>
            {
                if (backupFile != "")
                {
                    SayAsync("先备份当前图片 -> " + backupFile);
                    ProgAsync("先备份当前图片 … (导出 + 压缩)", -1);
                    string be = MysqlTools.BackupImages(backupFile, m => SayAsync(m));
                    // If the safety backup fails, its partial file is removed and the job returns
                    // before RestoreImages is called, so the current images are left untouched.
                    if (be != "") { MysqlTools.TryDelete(backupFile); return "恢复前备份当前图片失败, 已中止: " + be; }
                }
                // Messages go to the log box, and the (text, percent) callback drives the progress
                // bar through ProgAsync.
                return MysqlTools.RestoreImages(file, m => SayAsync(m), (t, p) => ProgAsync(t, p));
            }, err =>
            {
                if (err == "")
                {
                    // Counts the images again after the restore, so the log shows what is actually
                    // in the table now.
                    int cnt = Adv.Scalar("SELECT COUNT(*) FROM dibujo");
                    Say("10b. ✔ 恢复完成: 现在有 " + cnt + " 张图片, 用时 " + (int)(DateTime.Now - t0).TotalSeconds + " 秒" +
                        (backupFile != "" ? "。恢复前备份: " + backupFile : ""));
                    Adv.Log(adminName, "恢复商品图片", file + " -> " + cnt + " 张" + (backupFile != "" ? "; 恢复前备份 " + backupFile : ""));
                }
                else
                {
                    Say("10b. ✘ 失败: " + err);
                }
            });
        }

        // ================================================================
        // 清除营业数据 (第一管理员专用, 新店开业前用)
        // ================================================================
        // 哪些表算不同的"一组"。只清在 information_schema 里确实存在的表, 不是用户输入。
        static readonly string[][] SalesGroups = new string[][]
        {
            new[] { "1", "小票 / 销售 (小票、明细、收款、挂单、退货、代金券)",
                "ticket,ticketarticulo,ticketcobro,ticketivatotal,ticketcambio,ticketoferta,ticketsincobrado," +
                "ticketextra,ticketextraarticulo,ticketextraivatotal,ticketextradiariolista,ticketcolgando,ticketcolgandoarticulo," +
                "hiperpos_hold,hiperpos_sale_member," +
                "devolucion,devolucionarticulo,abono,abonoarticulo,abonoivatotal,abonodiariolista,vale,cobro,otrosincobrado" },
            new[] { "1", "日结 / 交班 / 支出 / 营业统计",
                "ticketdiariototal,clientediariototal,gananciadiariototal,extradiariolista," +
                "caja_cierre,caja_gasto,caja_gasto_hist,caja_gasto_log,venta_global_archivo" },
            new[] { "0", "会员积分流水 (积分余额不动)", "puntoentrada,puntosalida,hiperpos_member_log" },
            new[] { "0", "开给客户的发票记录 (CFDI)", "factura,facturaarticulo,facturaivatotal,facturadiariolista,hiposfactura_log" },
            new[] { "0", "进货 / 供应商单据 / 应付款 / 收到的发票",
                "albaranproveedor,albaranproveedorarticulo,devolucionproveedor,devolucionproveedorarticulo," +
                "pedidoproveedor,pedidoproveedorarticulo,abonoproveedor,abonoproveedorarticulo,abonoproveedorivatotal," +
                "proveedor_fin,factura_recibida" },
            new[] { "0", "操作日志 / 改价记录", "hiperpos_audit,hiperpos_precio_log" },
        };

        /// <summary>
        /// Doubles every single quote so the value can sit between single quotes in the SQL built
        /// by the branch-settings save.
        /// </summary>
        internal static string ml(string v) { return v.Replace("'", "''"); }

    }
}
