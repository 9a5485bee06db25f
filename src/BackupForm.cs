/*
 * A Windows Forms dialog that backs up and restores a MySQL database through external mysqldump
 * and mysql tools, and backs up or restores price data through PriceBak. It can also run a full
 * import from a .BHB/.BMBB backup through BritelixFull.Run. Each long job follows the same path:
 * checks and confirmations run on the UI thread, the work runs on a background thread, and
 * progress and log lines come back through Invoke/BeginInvoke. SetBusy brackets every job, and
 * RefreshInfo runs after each one so the summary label shows the database's new state. Full
 * restores need a second authorization step and a typed YES, and they dump the current data to a
 * safety file before anything is overwritten.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;

namespace FenlaLor {
    /// <summary>
    /// ★ 主管理员备份 / 恢复数据库。
    /// 所有重活(mysqldump / mysql 导入)都在后台线程, 不阻塞 UI。
    /// </summary>
    internal class BackupForm : Form {
        Cashier admin;
        /// <summary>
        /// Holds the connection details, parsed once in the constructor and never parsed again
        /// here. Every operation checks info.Ok before it passes info to MysqlTools, so a
        /// connection string changed while the form is open is not picked up until the form is
        /// reopened.
        /// </summary>
        BackupDb info;
        TextBox txtLog;
        Label lblInfo, lblMsg;
        /// <summary>
        /// SetBusy enables and disables these buttons, except btnClose. A new action button must be
        /// added to SetBusy, or it stays clickable while a background job is running.
        /// </summary>
        Button btnBackup, btnRestore, btnOpen, btnClose, btnPrecioBak, btnPrecioRes, btnPrecioBhb, btnBritelixFull;
        /// <summary>
        /// Starts hidden in Marquee style. ShowPct, the full-import progress callback and the
        /// restore feed callback switch it between Marquee and Continuous while a job runs.
        /// </summary>
        ProgressBar bar;

        public BackupForm(Cashier a) {
            admin = a;
            // Parsed before the controls are built because the Load handler (RefreshInfo) reads it
            // straight away.
            info = BackupDb.Parse();

            Text = "数据库备份 / 恢复";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(820, 612);
            Font = new Font("Microsoft YaHei", 11f);
            MinimizeBox = false;

            var title = new Label(); title.Text = "数据库备份 / 恢复  (仅主管理员)";
            title.Font = new Font("Microsoft YaHei", 15f, FontStyle.Bold);
            title.ForeColor = Color.FromArgb(120, 132, 150);
            title.SetBounds(0, 10, 820, 32); title.TextAlign = ContentAlignment.MiddleCenter;
            Controls.Add(title);

            lblInfo = new Label();
            lblInfo.SetBounds(16, 48, 788, 78);
            lblInfo.ForeColor = Color.FromArgb(91, 102, 118);
            Controls.Add(lblInfo);

            btnBackup = new Button(); btnBackup.Text = "立即备份";
            btnBackup.SetBounds(16, 132, 250, 46);
            btnBackup.BackColor = Color.FromArgb(30, 126, 70); btnBackup.ForeColor = Color.White;
            btnBackup.FlatStyle = FlatStyle.Flat;
            btnBackup.Font = new Font("Microsoft YaHei", 11f, FontStyle.Bold);
            btnBackup.Click += (s, e) => DoBackup();
            Controls.Add(btnBackup);

            btnRestore = new Button(); btnRestore.Text = "从备份恢复…";
            btnRestore.SetBounds(280, 132, 250, 46);
            btnRestore.BackColor = Color.FromArgb(192, 57, 43); btnRestore.ForeColor = Color.White;
            btnRestore.FlatStyle = FlatStyle.Flat;
            btnRestore.Font = new Font("Microsoft YaHei", 11f, FontStyle.Bold);
            btnRestore.Click += (s, e) => DoRestore();
            Controls.Add(btnRestore);

            btnOpen = new Button(); btnOpen.Text = "打开备份目录";
            btnOpen.SetBounds(544, 132, 260, 46);
            btnOpen.Click += (s, e) => OpenDir();
            Controls.Add(btnOpen);

            btnPrecioBak = new Button();
            btnPrecioBak.Text = "备份价格数据";
            btnPrecioBak.SetBounds(16, 186, 250, 44);
            btnPrecioBak.BackColor = Color.FromArgb(41, 98, 168); btnPrecioBak.ForeColor = Color.White;
            btnPrecioBak.FlatStyle = FlatStyle.Flat;
            btnPrecioBak.Font = new Font("Microsoft YaHei", 11f, FontStyle.Bold);
            btnPrecioBak.Click += (s, e) => DoPrecioBak();
            Controls.Add(btnPrecioBak);

            btnPrecioRes = new Button();
            btnPrecioRes.Text = "恢复价格数据…";
            btnPrecioRes.SetBounds(280, 186, 250, 44);
            btnPrecioRes.BackColor = Color.FromArgb(41, 98, 168); btnPrecioRes.ForeColor = Color.White;
            btnPrecioRes.FlatStyle = FlatStyle.Flat;
            btnPrecioRes.Font = new Font("Microsoft YaHei", 11f, FontStyle.Bold);
            btnPrecioRes.Click += (s, e) => DoPrecioRes();
            Controls.Add(btnPrecioRes);

            btnPrecioBhb = new Button();
            btnPrecioBhb.Text = "从博浩备份恢复价格 (BMBB/BHB)…";
            btnPrecioBhb.SetBounds(544, 186, 260, 44);
            btnPrecioBhb.BackColor = Color.FromArgb(106, 74, 156); btnPrecioBhb.ForeColor = Color.White;
            btnPrecioBhb.FlatStyle = FlatStyle.Flat;
            btnPrecioBhb.Font = new Font("Microsoft YaHei", 11f, FontStyle.Bold);
            btnPrecioBhb.Click += (s, e) => DoPrecioBhb();
            Controls.Add(btnPrecioBhb);

            btnBritelixFull = new Button();
            btnBritelixFull.Text = "从博浩备份整库恢复 (BHB/BMBB) — 商品、库存、客户、小票等全部数据…";
            btnBritelixFull.SetBounds(16, 238, 788, 44);
            btnBritelixFull.BackColor = Color.FromArgb(150, 40, 40); btnBritelixFull.ForeColor = Color.White;
            btnBritelixFull.FlatStyle = FlatStyle.Flat;
            btnBritelixFull.Font = new Font("Microsoft YaHei", 11f, FontStyle.Bold);
            btnBritelixFull.Click += (s, e) => DoBritelixFull();
            Controls.Add(btnBritelixFull);

            bar = new ProgressBar();
            bar.SetBounds(16, 290, 788, 12);
            bar.Style = ProgressBarStyle.Marquee; bar.MarqueeAnimationSpeed = 30;
            // Hidden until SetBusy(true) shows it. ShowPct checks this visibility to drop updates
            // that arrive after a job has ended.
            bar.Visible = false;
            Controls.Add(bar);

            txtLog = new TextBox();
            txtLog.Multiline = true; txtLog.ReadOnly = true; txtLog.ScrollBars = ScrollBars.Vertical;
            txtLog.Font = new Font("Consolas", 10f); txtLog.BackColor = Color.White;
            txtLog.SetBounds(16, 310, 788, 240);
            Controls.Add(txtLog);

            lblMsg = new Label();
            lblMsg.SetBounds(16, 556, 788, 24);
            lblMsg.ForeColor = Color.FromArgb(91, 102, 118);
            Controls.Add(lblMsg);

            btnClose = new Button(); btnClose.Text = "关闭 (Esc)";
            btnClose.SetBounds(16, 578, 788, 28);
            btnClose.Click += (s, e) => Close();
            Controls.Add(btnClose);

            // KeyPreview lets the form see Escape even when a TextBox or Button has focus. Close
            // stays available during a job because SetBusy never disables it.
            KeyPreview = true;
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; Close(); } };
            // RefreshInfo ends with SetBusy(false, ""), so the buttons start out enabled once the
            // form loads.
            Load += (s, e) => RefreshInfo();

            Fit.Enable(this);
        }

        /// <summary>
        /// Picks the first writable folder from a fallback chain: the backup_local_dir setting,
        /// then "backups" under the program folder, then "DORNETRA backups" in My Documents. For
        /// example, if the setting is blank, the chain goes straight to the program folder. If no
        /// folder passes the write test, it still returns the program-folder path, so callers hit
        /// the error themselves. Each call writes a probe file to disk, and it is called from both
        /// the UI thread and worker threads.
        /// </summary>
        string BackupDir() {
            string d = (Db.IniGet("backup_local_dir") ?? "").Trim();
            if (d != "" && EnsureWritable(ref d)) return d;
            string bin = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "backups");
            if (EnsureWritable(ref bin)) return bin;
            string doc = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                                      "DORNETRA backups");
            if (EnsureWritable(ref doc)) return doc;
            return bin;
        }
        /// <summary>
        /// Creates the folder, then writes and deletes a ".wtest" probe file. Any exception counts
        /// as not writable. The ref parameter is never reassigned.
        /// </summary>
        static bool EnsureWritable(ref string dir) {
            try {
                Directory.CreateDirectory(dir);
                string t = Path.Combine(dir, ".wtest");
                File.WriteAllText(t, "x"); File.Delete(t);
                return true;
            } catch { return false; }
        }

        /// <summary>
        /// Builds the summary label: the connection and detected charset, the backup folder, the
        /// tool paths (an empty string means not found), and the table count and size from
        /// information_schema. A failed query is added to the text instead of being thrown. It ends
        /// with SetBusy(false), which is why every background job calls it last to re-enable the
        /// buttons.
        /// </summary>
        void RefreshInfo() {
            string s = "";
            if (info.Ok) s += "数据库: " + info.Display + "   字符集: " + MysqlTools.DetectCharset(info);
            else         s += "数据库: 读不到 conn= 里的 Server/Database/User (请先到「设置服务器地址」填连接串)";
            s += "\r\n备份目录: " + BackupDir();
            string dmp = MysqlTools.Dump(), cli = MysqlTools.Client();
            s += "\r\nmysqldump: " + (dmp == "" ? "★ 未找到 (备份不可用)" : dmp);
            s += "\r\nmysql 客户端: " + (cli == "" ? "★ 未找到 (恢复不可用)" : cli);
            try {
                if (info.Ok) {
                    // Counts the tables and adds data_length + index_length, converted to whole
                    // MB. For example, 157286400 bytes gives 150. Both values are converted to
                    // CHAR so they come back as text. Single quotes in the database name are
                    // doubled to keep the literal intact.
                    var r = Db.Rows("SELECT CONVERT(COUNT(*),CHAR), CONVERT(ROUND(SUM(data_length+index_length)/1024/1024),CHAR) " +
                                    "FROM information_schema.tables WHERE table_schema='" + info.DbName.Replace("'", "''") + "'", 2);
                    if (r.Count > 0) s += "\r\n当前库: " + r[0][0] + " 张表 / " + r[0][1] + " MB";
                }
            } catch (Exception e) { s += "\r\n读表信息失败: " + e.Message; }
            lblInfo.Text = s;
            lblMsg.Text = "备份文件放在上面的「备份目录」里 (.sql)";
            SetBusy(false, "");
        }

        /// <summary>
        /// Stamps each line with HH:mm:ss. It touches txtLog, so worker threads must reach it
        /// through Invoke or BeginInvoke.
        /// </summary>
        void Log(string s) {
            txtLog.AppendText("[" + DateTime.Now.ToString("HH:mm:ss") + "] " + s + "\r\n");
        }

        /// <summary>
        /// When the job ends, the bar goes back to Marquee so the next job starts out
        /// indeterminate. An empty msg leaves lblMsg as it was.
        /// </summary>
        void SetBusy(bool on, string msg) {
            btnBackup.Enabled = !on; btnRestore.Enabled = !on; btnOpen.Enabled = !on;
            btnPrecioBak.Enabled = !on; btnPrecioRes.Enabled = !on; btnPrecioBhb.Enabled = !on; btnBritelixFull.Enabled = !on;
            if (!on) bar.Style = ProgressBarStyle.Marquee;
            bar.Visible = on;
            if (msg != "") lblMsg.Text = msg;
        }

        /// <summary>
        /// Bytes to MiB with one decimal, for example 1572864 gives "1.5".
        /// </summary>
        static string Mb(long n) { return (n / 1048576.0).ToString("0.0"); }

        /// <summary>
        /// 进度显示: 有「总大小」就算 % 和预计剩余;
        /// 总大小未知就只显示已完成量 + 已用时间, 不乱猜。
        /// estimate=true 表示 total 是预估值, 别报 100% 以免误导。
        /// </summary>
        void ShowPct(string label, long done, long total, DateTime t0, bool estimate) {
            // pct stays -1 when the total is unknown, and the UI part below reads that as "use
            // Marquee".
            int pct = -1;
            string s;
            double el = (DateTime.Now - t0).TotalSeconds;
            if (total > 0) {
                // Math.Min caps the value at 100 because a file can grow past its estimated size.
                // For example, done 50 MB of total 200 MB gives 25.
                pct = (int)Math.Min(100, done * 100 / total);
                if (estimate && pct > 99) pct = 99;
                // The time left is shown only after 3 s and while 0 < done < total, which avoids
                // dividing by zero and wild early guesses. For example, 50 of 200 MB after 10 s
                // gives 150*10/50 = 30 s left.
                string eta = (done > 0 && done < total && el > 3) ? ("  预计还剩 " + MysqlTools.Mmss((total - done) * el / done)) : "";
                s = label + " " + pct + "%  (" + Mb(done) + " / " + (estimate ? "约 " : "") + Mb(total) + " MB)"
                  + "  已用 " + MysqlTools.Mmss(el) + eta;
            } else {
                s = label + " …  (" + Mb(done) + " MB)  已用 " + MysqlTools.Mmss(el);
            }
            // The text is built on the calling worker thread, and only these copies are posted to
            // the UI thread.
            int p2 = pct; string t2 = s;
            try {
                BeginInvoke(new MethodInvoker(() => {
                    // Once SetBusy(false) has hidden the bar, late timer ticks are dropped so they
                    // can't overwrite the final message.
                    if (!bar.Visible) return;
                    if (p2 < 0) { if (bar.Style != ProgressBarStyle.Marquee) bar.Style = ProgressBarStyle.Marquee; }
                    else {
                        // Minimum and Maximum are set only when switching to Continuous, not on
                        // every tick.
                        if (bar.Style != ProgressBarStyle.Continuous) { bar.Style = ProgressBarStyle.Continuous; bar.Minimum = 0; bar.Maximum = 100; }
                        bar.Value = Math.Max(0, Math.Min(100, p2));
                    }
                    lblMsg.Text = t2;
                }));
            } catch { }
        }

        /// <summary>
        /// Polls the size of a file being written and reports it against an estimated total, with
        /// estimate=true so the display stops at 99%. The callbacks run on thread-pool threads
        /// until the caller disposes the returned timer, so every caller disposes it in a finally.
        /// </summary>
        System.Threading.Timer WatchFile(string label, string file, long est) {
            DateTime t0 = DateTime.Now;
            return new System.Threading.Timer(o => {
                long n = 0;
                try { if (File.Exists(file)) n = new FileInfo(file).Length; } catch { }
                ShowPct(label, n, est, t0, true);
            }, null, 300, 700);                  // 先 300ms 亮一下, 之后每 0.7s 看一次大小
        }

        /// <summary>
        /// Creates the folder first so Explorer always has a target. The path is quoted so spaces
        /// in it survive.
        /// </summary>
        void OpenDir() {
            try {
                string d = BackupDir();
                Directory.CreateDirectory(d);
                Process.Start("explorer.exe", "\"" + d + "\"");
            } catch (Exception e) { MessageBox.Show(Lang.Tr("打不开目录: " + e.Message), Lang.Tr("提示")); }
        }

        // ★手动 备份/恢复价格数据 — 管理员工具, 用 PriceBak
        void DoPrecioBak() {
            try {
                using (SaveFileDialog d = new SaveFileDialog()) {
                    d.Title = "保存价格备份";
                    d.Filter = "CSV (*.csv)|*.csv|所有文件 (*.*)|*.*";
                    d.FileName = Path.GetFileName(PriceBak.BackupFileDefault());
                    d.InitialDirectory = Path.GetDirectoryName(PriceBak.BackupFileDefault());
                    if (d.ShowDialog(this) != DialogResult.OK) return;
                    string msg;
                    bool ok = PriceBak.Backup(d.FileName, out msg);
                    Log(msg);
                    lblMsg.Text = ok ? "价格已备份。" : "备份价格失败。";
                }
            } catch (Exception e) { MessageBox.Show(Lang.Tr("备份价格失败: " + e.Message), Lang.Tr("提示")); }
        }

        /// <summary>
        /// Also synchronous on the UI thread, so the window does not respond while RestoreCsv runs.
        /// The finally re-enables the buttons even if RestoreCsv throws.
        /// </summary>
        void DoPrecioRes() {
            using (var d = new OpenFileDialog()) {
                d.Title = "选择价格备份文件";
                d.Filter = "CSV (*.csv)|*.csv|所有文件 (*.*)|*.*";
                if (d.ShowDialog(this) != DialogResult.OK) return;
                // The confirmation text follows PriceBak.Dry() at the moment it is asked.
                string dry = PriceBak.Dry() ? "[演练模式] 只统计、不写库。" : "将按 ArticuloID 覆盖本库 articulo 的价格列。";
                if (MessageBox.Show(Lang.Tr("从价格备份恢复:\r\n" + d.FileName + "\r\n\r\n" + dry + "\r\n\r\n现在开始吗?"),
                        Lang.Tr("确认恢复价格"), MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) return;
                SetBusy(true, "正在恢复价格…");
                try {
                    string msg; bool ok = PriceBak.RestoreCsv(d.FileName, out msg);
                    Log(msg); lblMsg.Text = ok ? "价格恢复完成。" : "恢复价格失败。";
                } finally { SetBusy(false, ""); }
            }
        }

        // ★从博浩备份恢复价格 — .BMBB/.BHB 在后台线程做, 不阻塞 UI
        void DoPrecioBhb() {
            using (var d = new OpenFileDialog()) {
                d.Title = "选择博浩备份文件";
                d.Filter = "博浩备份 (*.BMBB;*.BHB)|*.BMBB;*.BHB|BMBB (*.BMBB)|*.BMBB|BHB (*.BHB)|*.BHB|所有文件 (*.*)|*.*";
                if (d.ShowDialog(this) != DialogResult.OK) return;
                string dry = PriceBak.Dry() ? "[演练模式] 只统计、不写库。" : "将从备份里的 articulo.dat 取价格, 按 ArticuloID 覆盖本库价格列。";
                if (MessageBox.Show(Lang.Tr("从博浩备份恢复价格:\r\n" + d.FileName + "\r\n\r\n" + dry + "\r\n\r\n现在开始吗?"),
                        Lang.Tr("确认恢复价格"), MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) return;
                // The file name is copied to a local because the dialog is disposed when the using
                // block ends, while the thread still needs the name.
                string file = d.FileName;
                SetBusy(true, "正在从博浩备份恢复价格… 8 万商品约需 1 分钟, 请勿关闭窗口");
                Log("开始从博浩备份恢复价格 <- " + file);
                new Thread(() => {
                    string log; bool ok = false;
                    try { ok = PriceBak.RestoreBritelix(file, out log); }
                    catch (Exception e) { ok = false; log = "恢复价格出错: " + e.Message; }
                    try {
                        // Invoke blocks the worker until the UI has shown the result. If the form
                        // is already closed, the exception is ignored.
                        Invoke(new MethodInvoker(() => {
                            SetBusy(false, "");
                            Log(log);
                            lblMsg.Text = ok ? "博浩备份价格恢复完成。" : "博浩备份价格恢复失败。";
                            MessageBox.Show(this, Lang.Tr((ok ? "✔ 完成\r\n\r\n" : "✘ 失败\r\n\r\n") + log),
                                Lang.Tr("从博浩备份恢复价格"), MessageBoxButtons.OK,
                                (ok && log.IndexOf("★") < 0) ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                        }));
                    } catch { }
                }) { IsBackground = true }.Start();
            }
        }

        // ★整库恢复 — 先自动备份当前数据(安全网), 再从博浩备份导入
        void DoBritelixFull() {
            // The steps run in this order: check the connection, mysql.exe and 7-Zip; authorize an
            // admin; check the role; pick a file; confirm; type YES. Only then does a worker dump
            // the current data and call BritelixFull.Run.
            if (!info.Ok) { MessageBox.Show(Lang.Tr("连接串里缺 Server / Database / User, 无法恢复。"), Lang.Tr("整库恢复")); return; }
            if (MysqlTools.Client() == "") { MessageBox.Show(Lang.Tr("找不到 mysql.exe。\r\n可在 FenlaLor.ini 里加一行: mysql=<完整路径>"), Lang.Tr("整库恢复")); return; }
            if (PriceBak.Find7z() == null) { MessageBox.Show(Lang.Tr("找不到 7z 解压程序 (7za.exe)。\r\n请把 7za.exe 放到收银程序文件夹。"), Lang.Tr("整库恢复")); return; }
            int masterId = BackupDb.MasterAdminId();
            int aid = 0; string an = "";
            if (!AdminLoginForm.AuthorizeEx(this, "BackupRestore", out aid, out an)) return;
            // A master ID of 0 or less blocks everyone. Otherwise the signed-in ID must be the
            // master or be granted access by BackupDb.Allowed. For example, with master 1, ID 5 is
            // refused unless Allowed(5) returns true.
            if (masterId <= 0 || (aid != masterId && !BackupDb.Allowed(aid))) {
                MessageBox.Show(Lang.Tr("只有主管理员(" + (masterId > 0 ? ("ID " + masterId) : "?") + "), 或已获「数据库备份 / 恢复」权限的员工, 可以恢复数据库。"),
                    Lang.Tr("整库恢复"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            string file;
            using (var d = new OpenFileDialog()) {
                d.Title = "选择博浩备份文件";
                d.Filter = "博浩备份 (*.BHB;*.BMBB)|*.BHB;*.BMBB|所有文件 (*.*)|*.*";
                if (d.ShowDialog(this) != DialogResult.OK) return;
                file = d.FileName;
            }
            // The size is used only for the confirmation text. If it can't be read, the text shows
            // "0.0 MB".
            long sz = 0; try { sz = new FileInfo(file).Length; } catch { }

            if (MessageBox.Show(Lang.Tr("★ 整库恢复会用博浩备份【覆盖】当前数据库:\r\n" + info.Display +
                    "\r\n\r\n来源: " + Path.GetFileName(file) + "  (" + Mb(sz) + " MB)\r\n\r\n商品、库存、客户、供应商、员工、小票、参数等博浩的表全部换成备份里的数据;\r\n收银程序自己的表 (hiperpos_*) 不动。\r\n\r\n· 请先确认其它收银台已退出收银程序\r\n· 程序会先自动备份当前数据, 再开始恢复\r\n\r\n确定继续吗?"),
                    Lang.Tr("确认整库恢复"), MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) return;
            string kw = Prompt("这是不可逆操作。请输入 YES 确认整库恢复:", "");
            // Prompt returns null on cancel. The text is trimmed and upper-cased, so " yes " is
            // accepted.
            if (kw == null || kw.Trim().ToUpper() != "YES") { Log("已取消整库恢复 (未输入 YES)"); return; }

            // SetBusy shows a marquee bar, so it is switched to Continuous here for the percentage
            // reports from BritelixFull.Run.
            SetBusy(true, "正在整库恢复… 请勿关闭窗口");
            bar.Style = ProgressBarStyle.Continuous; bar.Minimum = 0; bar.Maximum = 100; bar.Value = 0;
            Log("开始从博浩备份整库恢复 <- " + file);

            new Thread(() => {
                // Both callbacks use BeginInvoke, so the import never waits for the UI, and they
                // swallow errors after the form closes.
                Action<string> log = s => { try { BeginInvoke(new MethodInvoker(() => Log(s))); } catch { } };
                Action<int, int, string> prog = (done, total, msg) => {
                    try {
                        BeginInvoke(new MethodInvoker(() => {
                            // The percent is done*100/total, so for example 3 of 12 gives 25. A
                            // total of 0 switches the bar to Marquee.
                            if (total > 0) { bar.Style = ProgressBarStyle.Continuous; bar.Value = Math.Max(0, Math.Min(100, done * 100 / total)); }
                            else bar.Style = ProgressBarStyle.Marquee;
                            lblMsg.Text = msg;
                        }));
                    } catch { }
                };
                bool ok = false; string msgR = "";
                string safetyF = "";
                try {
                    prog(0, 0, "正在备份当前数据 (安全网)…");
                    string cs0 = MysqlTools.DetectCharset(info);
                    // The safety file gets a timestamped name in the backup folder, so repeated
                    // runs don't overwrite each other.
                    safetyF = Path.Combine(BackupDir(), "before-britelix_" + info.DbName + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".sql");
                    string dmsg;
                    int drc = MysqlTools.SlimDump(info, cs0, safetyF, null, out dmsg);
                    // A failed safety dump stops the job before the import starts. safetyF is
                    // cleared so the final message does not point to an incomplete file.
                    if (drc != 0) { msgR = "恢复前自动备份失败, 已中止 (数据库没有动): " + dmsg; safetyF = ""; }
                    else { log("已自动备份当前数据 -> " + safetyF); ok = BritelixFull.Run(file, info, prog, log, out msgR); }
                } catch (Exception e) { ok = false; msgR = "恢复出错: " + e.Message; }

                // The results are copied into locals that the UI closure reads after the worker
                // has finished.
                bool ok2 = ok; string s2 = msgR; string sf = safetyF;
                try {
                    Invoke(new MethodInvoker(() => {
                        SetBusy(false, "");
                        // Resets the bar after DoBritelixFull set it to Continuous, so the next
                        // job starts at 0.
                        bar.Value = 0;
                        Log((ok2 ? "✔ 整库恢复完成: " : "✘ 整库恢复未完全成功: ") + s2);
                        if (sf != "") Log("   (恢复前数据已备份: " + sf + ")");
                        lblMsg.Text = ok2 ? "整库恢复完成。请关闭并重新打开收银程序。" : "整库恢复未完全成功, 详见日志。";
                        MessageBox.Show(this, Lang.Tr((ok2 ? "✔ 整库恢复完成\r\n\r\n" : "✘ 整库恢复未完全成功\r\n\r\n") + s2
                            + (sf != "" ? "\r\n\r\n恢复前数据已备份:\r\n" + sf : "")
                            + (ok2 ? "\r\n\r\n请关闭并重新打开收银程序。" : "")),
                            Lang.Tr("从博浩备份整库恢复"), MessageBoxButtons.OK,
                            ok2 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                        // Refreshes the table count and size, which the import has changed, and
                        // re-enables the buttons again.
                        RefreshInfo();
                    }));
                } catch { }
            }) { IsBackground = true }.Start();
        }

        // ---------------- 备份 ----------------
        void DoBackup() {
            // Unlike the restores, a backup asks for no admin authorization here. It only needs a
            // valid connection and mysqldump.
            if (!info.Ok) { MessageBox.Show(Lang.Tr("连接串里缺 Server / Database / User, 无法备份。\r\n请先到「设置服务器地址」填写。"), Lang.Tr("备份")); return; }
            if (MysqlTools.Dump() == "") { MessageBox.Show(Lang.Tr("找不到 mysqldump.exe。\r\n可在 FenlaLor.ini 里加一行: mysqldump=<完整路径>"), Lang.Tr("备份")); return; }

            string dir;
            try { dir = BackupDir(); Directory.CreateDirectory(dir); }
            catch (Exception e) { MessageBox.Show(Lang.Tr("建不了备份目录: " + e.Message), Lang.Tr("备份")); return; }

            // The file name follows the pattern <database>_yyyyMMdd_HHmmss.sql in the folder
            // chosen by BackupDir.
            string file = Path.Combine(dir, info.DbName + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".sql");
            if (MessageBox.Show(Lang.Tr("即将备份数据库 (不含商品图片, 图片在「高级管理」单独备份):\r\n" + info.Display +
                    "\r\n\r\n保存到:\r\n" + file + "\r\n\r\n(不锁表, 收银不受影响) 现在开始吗?"),
                    Lang.Tr("确认备份"), MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;

            SetBusy(true, "正在备份… 大库可能要几分钟, 请勿关闭窗口");
            Log("开始备份 -> " + file);
            // The audit entry is written once the user confirms, before the worker starts, so it
            // is recorded even if the dump later fails.
            AuditLog.Log("备份", file);

            new Thread(() => {
                string tmp = "";
                string serr = "";
                int rc = -1;
                int tn = 0; bool clean = false;
                string csTag = MysqlTools.DetectCharset(info);

                // The estimated dump size gives the watcher a total, so the user sees a percentage
                // while mysqldump writes the file.
                var bw = WatchFile("正在备份", file, MysqlTools.EstimateDump(info.DbName, BackupDir()));
                try {
                    // SlimDump's progress messages are passed to the UI log without blocking the
                    // dump.
                    rc = MysqlTools.SlimDump(info, csTag, file, m => { try { BeginInvoke(new MethodInvoker(() => Log(m))); } catch { } }, out serr);
                    // Verification runs only after a zero exit code. It reports the table count
                    // and whether the dump ended normally.
                    if (rc == 0) MysqlTools.VerifyDump(file, out tn, out clean);
                } catch (Exception e) { rc = -1; serr = e.Message; }
                finally { MysqlTools.TryDelete(tmp); try { bw.Dispose(); } catch { } }

                long sz = 0;
                try { if (File.Exists(file)) sz = new FileInfo(file).Length; } catch { }
                int rc2 = rc; string err = serr; string f = file; long s2 = sz; int ctables = tn; bool cpass = clean; string cs2 = csTag;
                try {
                    Invoke(new MethodInvoker(() => {
                        SetBusy(false, "");
                        // Success needs both exit code 0 and a non-empty file. An empty file
                        // counts as a failure.
                        if (rc2 == 0 && s2 > 0) {
                            Log("✔ 备份完成: " + f + "  (" + Mb(s2) + " MB, " + cs2 + ")");
                            Log("   自检: 内含 " + ctables + " 张表 / 正常收尾=" + cpass);
                        } else {
                            Log("✘ 备份失败 (exit=" + rc2 + ")  " + err);
                        }
                        RefreshInfo();
                    }));
                } catch { }
            }) { IsBackground = true }.Start();
        }

        // ---------------- 恢复 ----------------
        void DoRestore() {
            // The restore has three steps: dump the current data to a safety file, unpack gzip
            // input if needed, then feed the SQL to the mysql client.
            if (!info.Ok) { MessageBox.Show(Lang.Tr("连接串里缺 Server / Database / User, 无法恢复。"), Lang.Tr("恢复")); return; }
            if (MysqlTools.Client() == "") { MessageBox.Show(Lang.Tr("找不到 mysql.exe。\r\n可在 FenlaLor.ini 里加一行: mysql=<完整路径>"), Lang.Tr("恢复")); return; }
            int masterId = BackupDb.MasterAdminId();
            int aid = 0; string an = "";
            if (!AdminLoginForm.AuthorizeEx(this, "BackupRestore", out aid, out an)) return;
            if (masterId <= 0 || (aid != masterId && !BackupDb.Allowed(aid))) {
                MessageBox.Show(Lang.Tr("只有主管理员(" + (masterId > 0 ? ("ID " + masterId) : "?") + "), 或已获「数据库备份 / 恢复」权限的员工, 可以恢复数据库。"),
                    Lang.Tr("恢复"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            string file;
            using (var d = new OpenFileDialog()) {
                d.Title = "选择备份文件 (.sql)";
                // The filter only affects what the dialog lists. Whether the file is unpacked is
                // decided by MysqlTools.IsGzip.
                d.Filter = "SQL 备份 (*.sql;*.sql.gz;*.gz)|*.sql;*.sql.gz;*.gz|所有文件 (*.*)|*.*";
                d.InitialDirectory = BackupDir();
                if (d.ShowDialog(this) != DialogResult.OK) return;
                file = d.FileName;
            }

            long sz = 0; try { sz = new FileInfo(file).Length; } catch { }
            if (MessageBox.Show(Lang.Tr("★ 恢复会【覆盖】当前数据库的全部数据:\r\n" + info.Display +
                    "\r\n\r\n来源: " + Path.GetFileName(file) + "  (" + Mb(sz) + " MB)" +
                    "\r\n\r\n· 请先确认其它收银台已退出收银程序" +
                    "\r\n· 程序会先自动备份当前数据, 再开始恢复\r\n\r\n确定继续吗?"),
                    Lang.Tr("确认恢复"), MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) return;
            string kw = Prompt("这是不可逆操作。请输入 YES 确认恢复:", "");
            if (kw == null || kw.Trim().ToUpper() != "YES") { Log("已取消恢复 (未输入 YES)"); return; }

            SetBusy(true, "正在恢复… 请勿关闭窗口");
            Log("开始恢复 <- " + file);
            AuditLog.Log("恢复", file, aid, an);

            new Thread(() => {
                string msg = "";
                string safety = "";
                int rc = -1;
                string csTag = MysqlTools.DetectCharset(info);

                try {
                    // The file from WriteCnf is deleted in the finally below, and a separate one
                    // is written for the import step.
                    string cnf = MysqlTools.WriteCnf(info, csTag);
                    try {
                        safety = Path.Combine(BackupDir(), "before-restore_" + info.DbName + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".sql");
                        int sr;
                        var bwSb = WatchFile("第1步/共3步 先备份当前数据", safety, MysqlTools.EstimateDump(info.DbName, BackupDir()));
                        try { sr = MysqlTools.SlimDump(info, csTag, safety, null, out msg); }
                        finally { try { bwSb.Dispose(); } catch { } }
                        // A failed safety dump logs the error, re-enables the buttons and returns.
                        // The inner finally still removes the cnf file, and the final result block
                        // is skipped.
                        if (sr != 0) { string m = msg; Invoke(new MethodInvoker(() => { Log("✘ 恢复前自动备份失败, 已中止: " + m); SetBusy(false, ""); })); return; }
                        Invoke(new MethodInvoker(() => Log("已自动备份当前数据 -> " + safety)));
                    } finally { MysqlTools.TryDelete(cnf); }

                    string src = file;
                    string tmp = "";
                    if (MysqlTools.IsGzip(file)) {
                        Invoke(new MethodInvoker(() => Log("压缩备份, 先解压 …")));
                        // Unpacks to a temp file with 8 random hex characters in its name, and
                        // later feeds that file instead of the original.
                        tmp = Path.Combine(Path.GetTempPath(), "hipos_restore_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".sql");
                        int lastZ = -1; DateTime tz = DateTime.Now;
                        MysqlTools.GunzipFile(file, tmp, (dn, tot) => {
                            // tot=0: 拿不到总数 -> 只报已解多少MB
                            int zp = tot > 0 ? (int)(dn * 100 / tot) : 0;
                            // Passes on an update only when the whole percent changes, for example
                            // going from 41 to 42, so the UI is not flooded by every chunk.
                            if (zp == lastZ) return; lastZ = zp;
                            ShowPct("第2步/共3步 解压", dn, tot, tz, false);
                        });
                        src = tmp;
                        long usz = 0; try { usz = new FileInfo(tmp).Length; } catch { }
                        Invoke(new MethodInvoker(() => Log("解压完成 (" + Mb(usz) + " MB), 开始导入 …")));
                    }

                    string cnf2 = MysqlTools.WriteCnf(info, csTag);
                    try {
                        DateTime ti = DateTime.Now;
                        int lastI = -1;
                        // The import uses its own cnf file and the same charset tag as the safety
                        // dump.
                        rc = MysqlTools.RunClientFeed(info, cnf2, csTag, src, (w, tot) => {
                            int ip = tot > 0 ? (int)(w * 100 / tot) : 0;
                            // The same whole-percent throttle as the unpacking step.
                            if (ip == lastI) return; lastI = ip;
                            if (w >= tot) {                                  // 数据已全部送进 mysql 了, 但它自己还在建索引/提交, 不能显示停住
                                try { BeginInvoke(new MethodInvoker(() => { bar.Style = ProgressBarStyle.Marquee; lblMsg.Text = "数据已全部送进 MySQL, 正在收尾 (建索引) … 请稍等, 勿关窗口"; })); } catch { }
                            } else ShowPct("第3步/共3步 导入数据", w, tot, ti, false);
                        }, out msg);
                    } finally { MysqlTools.TryDelete(cnf2); if (tmp != "") MysqlTools.TryDelete(tmp); }
                } catch (Exception e) { rc = -1; msg = e.Message; }

                int rc2 = rc; string err = msg; string sf = safety;
                try {
                    Invoke(new MethodInvoker(() => {
                        SetBusy(false, "");
                        // Only exit code 0 counts as success. The safety file path is logged so
                        // the user can roll back by hand.
                        if (rc2 == 0) {
                            Log("✔ 恢复完成。请关闭并重新打开收银程序。");
                            Log("   (恢复前数据已备份: " + sf + ")");
                        } else {
                            Log("✘ 恢复失败 (exit=" + rc2 + ")  " + err);
                        }
                        RefreshInfo();
                    }));
                } catch { }
            }) { IsBackground = true }.Start();
        }

        // 简易输入框
        static string Prompt(string text, string def) {
            using (var f = new Form()) {
                f.Text = "确认"; f.StartPosition = FormStartPosition.CenterParent;
                f.ClientSize = new Size(460, 160); f.Font = new Font("Microsoft YaHei", 11f);
                f.FormBorderStyle = FormBorderStyle.FixedDialog; f.MaximizeBox = false; f.MinimizeBox = false;
                var l = new Label(); l.Text = text; l.SetBounds(16, 14, 428, 60); f.Controls.Add(l);
                var t = new TextBox(); t.Text = def; t.SetBounds(16, 78, 428, 28); f.Controls.Add(t);
                var ok = new Button(); ok.Text = "确定"; ok.DialogResult = DialogResult.OK;
                ok.SetBounds(16, 116, 200, 32); f.Controls.Add(ok);
                var no = new Button(); no.Text = "取消"; no.DialogResult = DialogResult.Cancel;
                no.SetBounds(244, 116, 200, 32); f.Controls.Add(no);
                f.AcceptButton = ok; f.CancelButton = no;
                return f.ShowDialog() == DialogResult.OK ? t.Text : null;
            }
        }
    }
}
