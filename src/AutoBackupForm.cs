/*
 * A settings dialog for timed backups. It loads the schedule, the per-destination keep counts, the
 * target switches and the local and cloud folders from AutoBackup, then writes them back on save.
 * It can also run one backup at once on a worker thread, open the destination folders, and
 * register a Windows scheduled task through schtasks. RefreshUI fills every control on Load and
 * again after a save or a finished run. Save and RunOnce push the control values back; folder
 * paths are stored only when non-empty. The busy flag and the disabled buttons stop a second
 * manual run from starting while one is in progress.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace FenlaLor
{
    /// <summary>
    /// 定时自动备份 —— 本机盘 / U盘 / 云盘 (OneDrive)。
    /// </summary>
    internal class AutoBackupForm : Form
    {
        private readonly Cashier admin;
        private Label lblStatus, lblMsg, lblCloudNote;
        private CheckBox chkEnable, chkLocal, chkUsb, chkCloud;
        private NumericUpDown numHours, numKeepLocal, numKeepUsb, numKeepCloud;
        private TextBox txtLocal, txtCloud, txtLog;
        private Button btnSave, btnRun, btnOpen, btnTask, btnClose;
        private ProgressBar bar;
        /// <summary>
        /// Set to true when a manual run starts and cleared only by the worker's completion
        /// callback on the UI thread; RunOnce returns immediately while it is true.
        /// </summary>
        private bool busy;

        public AutoBackupForm(Cashier a)
        {
            admin = a;
            Text = "定时自动备份";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(880, 660);
            Font = new Font("Microsoft YaHei", 10.5f);
            MinimizeBox = false;

            var h = new Label();
            h.Text = "定时自动备份  (本机盘 / U盘 / 云盘)";
            h.Font = new Font("Microsoft YaHei", 15f, FontStyle.Bold);
            h.ForeColor = Color.FromArgb(120, 132, 150);
            h.SetBounds(0, 10, 880, 30);
            h.TextAlign = ContentAlignment.MiddleCenter;
            Controls.Add(h);

            lblStatus = new Label();
            lblStatus.SetBounds(16, 44, 848, 22);
            lblStatus.ForeColor = Color.FromArgb(30, 126, 70);
            lblStatus.Font = new Font("Microsoft YaHei", 10.5f, FontStyle.Bold);
            Controls.Add(lblStatus);

            // ---------- 总开关 + 间隔 ---------
            chkEnable = new CheckBox();
            chkEnable.Text = "启用定时自动备份";
            chkEnable.SetBounds(16, 74, 210, 26);
            chkEnable.Font = new Font("Microsoft YaHei", 11f, FontStyle.Bold);
            Controls.Add(chkEnable);

            var lb1 = new Label(); lb1.Text = "每隔"; lb1.SetBounds(238, 76, 40, 24);
            Controls.Add(lb1);
            numHours = new NumericUpDown();
            numHours.SetBounds(278, 74, 64, 24);
            // Valid range is 1 to 720 hours. RefreshUI assigns the stored interval straight to
            // Value, which throws if the number falls outside Minimum..Maximum, so stored values
            // must stay in this range.
            numHours.Minimum = 1; numHours.Maximum = 720;
            Controls.Add(numHours);
            var lb2 = new Label(); lb2.Text = "小时一次"; lb2.SetBounds(348, 76, 70, 24);
            Controls.Add(lb2);

            // 常用间隔: 一键
            string[] quick = { "1", "6", "12", "24", "48", "168" };
            int x = 424;
            foreach (string q in quick)
            {
                // Per-iteration copy so each click handler keeps its own preset string.
                string qq = q;
                var b = new Button();
                // The label comes from the preset: "24" shows 每天, "168" shows 每周, "48" shows 每2天,
                // and any other value shows as hours, e.g. "6" becomes "6h".
                b.Text = qq == "24" ? "每天" : (qq == "168" ? "每周" : (qq == "48" ? "每2天" : qq + "h"));
                b.SetBounds(x, 73, 62, 26);
                b.FlatStyle = FlatStyle.Flat;
                b.BackColor = Color.FromArgb(238, 242, 248);
                // Every preset lies inside the 1..720 range, so parsing and assigning it cannot go
                // out of bounds.
                b.Click += delegate { numHours.Value = decimal.Parse(qq); };
                Controls.Add(b);
                // Buttons are 62 wide and placed 66 apart, so the six presets run from x=424 to
                // 754, and the last one ends at 816.
                x += 66;
            }

            // ---------- 保留几份 ---------
            var lb3 = new Label(); lb3.Text = "保留最近"; lb3.SetBounds(16, 110, 64, 24);
            Controls.Add(lb3);
            var lb3a = new Label(); lb3a.Text = "本机"; lb3a.SetBounds(84, 110, 36, 24);
            Controls.Add(lb3a);
            numKeepLocal = new NumericUpDown(); numKeepLocal.SetBounds(122, 108, 56, 24);
            // Each destination keeps between 1 and 365 copies; the same rule applies as for the
            // interval, so a stored count outside this range would throw when RefreshUI loads it.
            numKeepLocal.Minimum = 1; numKeepLocal.Maximum = 365;
            Controls.Add(numKeepLocal);
            var lb3b = new Label(); lb3b.Text = "份"; lb3b.SetBounds(182, 110, 20, 24);
            Controls.Add(lb3b);

            var lb4 = new Label(); lb4.Text = "U盘"; lb4.SetBounds(212, 110, 30, 24);
            Controls.Add(lb4);
            numKeepUsb = new NumericUpDown(); numKeepUsb.SetBounds(244, 108, 56, 24);
            numKeepUsb.Minimum = 1; numKeepUsb.Maximum = 365;
            Controls.Add(numKeepUsb);
            var lb4a = new Label(); lb4a.Text = "份";
            lb4a.SetBounds(304, 110, 20, 24);
            Controls.Add(lb4a);

            var lb5 = new Label(); lb5.Text = "云盘"; lb5.SetBounds(334, 110, 38, 24);
            Controls.Add(lb5);
            numKeepCloud = new NumericUpDown(); numKeepCloud.SetBounds(374, 108, 56, 24);
            numKeepCloud.Minimum = 1; numKeepCloud.Maximum = 365;
            Controls.Add(numKeepCloud);
            var lb5a = new Label();
            lb5a.Text = "份 (旧的自动删除, 每个目标目录各保留这么多)";
            lb5a.SetBounds(438, 110, 420, 24);
            Controls.Add(lb5a);

            // ---------- 目标勾选 ---------
            var lbDest = new Label();
            lbDest.Text = "备份到哪些地方:";
            lbDest.SetBounds(16, 146, 200, 24);
            lbDest.Font = new Font("Microsoft YaHei", 11f, FontStyle.Bold);
            Controls.Add(lbDest);

            chkLocal = new CheckBox();
            chkLocal.Text = "本机某个盘";
            chkLocal.SetBounds(28, 176, 130, 24);
            Controls.Add(chkLocal);
            txtLocal = new TextBox();
            txtLocal.SetBounds(164, 175, 590, 26);
            Controls.Add(txtLocal);
            var bL = new Button();
            bL.Text = "浏览…"; bL.SetBounds(760, 174, 100, 28);
            // Browsing only fills the text box; nothing is stored until Save or RunOnce.
            bL.Click += delegate { BrowseInto(txtLocal); };
            Controls.Add(bL);

            chkUsb = new CheckBox();
            chkUsb.Text = "U盘 / 移动硬盘   (插上就自动备份, 没插就跳过)";
            chkUsb.SetBounds(28, 212, 500, 24);
            Controls.Add(chkUsb);

            chkCloud = new CheckBox();
            chkCloud.Text = "云盘 (OneDrive 同步文件夹)";
            chkCloud.SetBounds(28, 244, 300, 24);
            Controls.Add(chkCloud);
            txtCloud = new TextBox();
            txtCloud.SetBounds(344, 243, 410, 26);
            Controls.Add(txtCloud);
            var bC = new Button();
            bC.Text = "浏览…"; bC.SetBounds(760, 242, 100, 28);
            bC.Click += delegate { BrowseInto(txtCloud); };
            Controls.Add(bC);

            lblCloudNote = new Label();
            lblCloudNote.SetBounds(164, 272, 700, 22);
            lblCloudNote.ForeColor = Color.FromArgb(150, 120, 30);
            Controls.Add(lblCloudNote);

            // ---------- 按钮行 ---------
            btnRun = new Button();
            btnRun.Text = "立即备份一次";
            btnRun.SetBounds(16, 302, 200, 44);
            btnRun.BackColor = Color.FromArgb(30, 126, 70);
            btnRun.ForeColor = Color.White;
            btnRun.FlatStyle = FlatStyle.Flat;
            btnRun.Font = new Font("Microsoft YaHei", 11f, FontStyle.Bold);
            btnRun.Click += delegate { RunOnce(); };
            Controls.Add(btnRun);

            btnSave = new Button();
            btnSave.Text = "保存设置";
            btnSave.SetBounds(224, 302, 200, 44);
            btnSave.BackColor = Color.FromArgb(10, 92, 255);
            btnSave.ForeColor = Color.White;
            btnSave.FlatStyle = FlatStyle.Flat;
            btnSave.Font = new Font("Microsoft YaHei", 11f, FontStyle.Bold);
            btnSave.Click += delegate { Save(); };
            Controls.Add(btnSave);

            btnTask = new Button();
            btnTask.Text = "装开机自动备份";
            btnTask.SetBounds(432, 302, 210, 44);
            btnTask.Click += delegate { InstallTask(); };
            Controls.Add(btnTask);

            btnOpen = new Button();
            btnOpen.Text = "打开备份目录";
            btnOpen.SetBounds(650, 302, 210, 44);
            btnOpen.Click += delegate { OpenDirs(); };
            Controls.Add(btnOpen);

            bar = new ProgressBar();
            bar.SetBounds(16, 354, 844, 12);
            bar.Style = ProgressBarStyle.Marquee;
            bar.MarqueeAnimationSpeed = 30;
            bar.Visible = false;
            Controls.Add(bar);

            txtLog = new TextBox();
            txtLog.Multiline = true;
            txtLog.ReadOnly = true;
            txtLog.ScrollBars = ScrollBars.Vertical;
            txtLog.Font = new Font("Consolas", 9.5f);
            txtLog.BackColor = Color.White;
            txtLog.SetBounds(16, 374, 844, 226);
            Controls.Add(txtLog);

            lblMsg = new Label();
            lblMsg.SetBounds(16, 604, 844, 22);
            lblMsg.ForeColor = Color.FromArgb(91, 102, 118);
            Controls.Add(lblMsg);

            btnClose = new Button();
            btnClose.Text = "关闭 (Esc)";
            btnClose.SetBounds(16, 626, 844, 26);
            btnClose.Click += delegate { Close(); };
            Controls.Add(btnClose);

            KeyPreview = true;
            KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; Close(); }
            };
            Load += delegate { RefreshUI(); };
            // Any exception from Fit.Enable is swallowed so the dialog still opens.
            try { Fit.Enable(this); } catch { }
        }

        private static void BrowseInto(TextBox tb)
        {
            using (var dlg = new FolderBrowserDialog())
            {
                dlg.Description = "选择备份保存的文件夹";
                // Pre-selects the current folder only if it exists; the try keeps odd path text
                // from breaking the dialog.
                try { if (Directory.Exists(tb.Text)) dlg.SelectedPath = tb.Text; } catch { }
                // Cancelling leaves the text box unchanged.
                if (dlg.ShowDialog() == DialogResult.OK) tb.Text = dlg.SelectedPath;
            }
        }

        private void RefreshUI()
        {
            // Every control is overwritten from AutoBackup, so unsaved edits on screen are lost
            // whenever this runs.
            chkEnable.Checked = AutoBackup.Enabled();
            numHours.Value = AutoBackup.IntervalHours();
            numKeepLocal.Value = AutoBackup.KeepOf("本机");
            numKeepUsb.Value = AutoBackup.KeepOf("U盘");
            numKeepCloud.Value = AutoBackup.KeepOf("云盘");

            chkLocal.Checked = AutoBackup.TargetLocal;
            chkUsb.Checked = AutoBackup.TargetUsb;
            chkCloud.Checked = AutoBackup.TargetCloud;

            string ld = AutoBackup.LocalDir();
            txtLocal.Text = ld;
            // Puts the caret at the start so a long path shows its drive and first folders rather
            // than its end.
            try { txtLocal.SelectionStart = 0; txtLocal.SelectionLength = 0; } catch { }
            string cd = AutoBackup.CloudDir();
            txtCloud.Text = cd;
            try { txtCloud.SelectionStart = 0; txtCloud.SelectionLength = 0; } catch { }

            string note = "";
            // The warning appears only when no cloud folder was resolved; otherwise the label is
            // cleared.
            if (cd == "")
                note = "★ 没检测到 OneDrive 文件夹。要备份到云端, 请先在电脑上登录 OneDrive (或把云盘目录手工填到上面)。";
            lblCloudNote.Text = note;

            lblStatus.Text = AutoBackup.StatusText();
            lblMsg.Text = "备份格式: .sql.gz (压缩)。收银时也能备, 不锁表。";
        }

        private void Save()
        {
            // Applies every control to AutoBackup, then reloads the form so it shows the stored
            // result.
            AutoBackup.SetEnabled(chkEnable.Checked);
            AutoBackup.SetIntervalHours((int)numHours.Value);
            AutoBackup.SetKeepOf("本机", (int)numKeepLocal.Value);
            AutoBackup.SetKeepOf("U盘", (int)numKeepUsb.Value);
            AutoBackup.SetKeepOf("云盘", (int)numKeepCloud.Value);
            AutoBackup.TargetLocal = chkLocal.Checked;
            AutoBackup.TargetUsb = chkUsb.Checked;
            AutoBackup.TargetCloud = chkCloud.Checked;
            // A blank box does not clear the stored folder; RefreshUI then shows the stored value
            // again.
            if (txtLocal.Text.Trim() != "") Db.IniSet("backup_local_dir", txtLocal.Text.Trim());
            if (txtCloud.Text.Trim() != "") Db.IniSet("backup_cloud_dir", txtCloud.Text.Trim());
            // Records, e.g., "开启 24h" or "关闭"; a logging failure does not stop the save.
            try { AuditLog.Log("自动备份设置", chkEnable.Checked ? "开启 " + numHours.Value + "h" : "关闭"); } catch { }
            RefreshUI();
            MessageBox.Show(this, "已保存。\n\n" + AutoBackup.StatusText(), "自动备份",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Opens an Explorer window for each resolved destination whose folder (element 1 of each
        /// entry) is non-empty. The folder is created first so Explorer has something to open. Each
        /// target's failure is ignored on its own, and the notice shows only if no window was
        /// opened.
        /// </summary>
        private void OpenDirs()
        {
            try
            {
                List<string[]> ts = AutoBackup.ResolveTargets();
                bool any = false;
                for (int i = 0; i < ts.Count; i++)
                {
                    if (ts[i][1] == "") continue;
                    try
                    {
                        Directory.CreateDirectory(ts[i][1]);
                        Process.Start("explorer.exe", "\"" + ts[i][1] + "\"");
                        any = true;
                    }
                    catch { }
                }
                if (!any)
                    MessageBox.Show(this, "还没有可打开的备份目录。", "提示");
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "打不开: " + ex.Message, "提示");
            }
        }

        /// <summary>
        /// Applies the on-screen interval, keep counts, targets and folders (but not the enable
        /// switch), so the run uses what is shown even if Save was never pressed. It then starts
        /// the backup on a background thread.
        /// </summary>
        private void RunOnce()
        {
            if (busy) return;
            // 先把界面上当前值顶回去, 免得没保存就跑
            AutoBackup.SetIntervalHours((int)numHours.Value);
            AutoBackup.SetKeepOf("本机", (int)numKeepLocal.Value);
            AutoBackup.SetKeepOf("U盘", (int)numKeepUsb.Value);
            AutoBackup.SetKeepOf("云盘", (int)numKeepCloud.Value);
            AutoBackup.TargetLocal = chkLocal.Checked;
            AutoBackup.TargetUsb = chkUsb.Checked;
            AutoBackup.TargetCloud = chkCloud.Checked;
            if (txtLocal.Text.Trim() != "") Db.IniSet("backup_local_dir", txtLocal.Text.Trim());
            if (txtCloud.Text.Trim() != "") Db.IniSet("backup_cloud_dir", txtCloud.Text.Trim());

            // These UI changes happen before the thread starts, so a second click cannot pass the
            // busy check.
            busy = true;
            bar.Visible = true;
            btnRun.Enabled = btnSave.Enabled = btnTask.Enabled = false;
            txtLog.Clear();
            lblMsg.Text = "正在备份… 大库可能要几分钟";
            Log("=== 手动备份 ===");
            // AutoBackup.RunNow gets Log as its progress callback and calls it from this worker
            // thread; Log marshals each line onto the UI thread.
            var th = new System.Threading.Thread(delegate()
            {
                bool ok = false;
                try { ok = AutoBackup.RunNow(Log); }
                catch (Exception ex) { Log("✘ 异常: " + ex.Message); }
                bool okf = ok;
                try
                {
                    // The completion step runs on the UI thread to reset busy, re-enable the
                    // buttons and report the result. If the form has already closed, Invoke throws
                    // and the catch drops the update.
                    Invoke(new MethodInvoker(delegate
                    {
                        busy = false;
                        bar.Visible = false;
                        btnRun.Enabled = btnSave.Enabled = btnTask.Enabled = true;
                        lblMsg.Text = okf ? "✔ 备份完成" : "✘ 备份失败 (看上面的日志)";
                        // The audit entry is written only for a successful run, with AutoBackup's
                        // last log text as its detail.
                        if (okf) { try { AuditLog.Log("手动备份", AutoBackup.LastLogText); } catch { } }
                        RefreshUI();
                    }));
                }
                catch { }
            });
            // As a background thread it does not keep the process alive after the application
            // exits.
            th.IsBackground = true;
            th.Start();
        }

        /// <summary>
        /// Builds a schtasks /Create command that runs this executable with --auto-backup under
        /// SYSTEM at the highest run level, and /F replaces any task with the same name. Intervals
        /// up to 23 hours use HOURLY with that many hours; longer ones use DAILY with whole days
        /// rounded down. For example 6 gives HOURLY /MO 6, 30 gives DAILY /MO 1, 48 gives DAILY /MO
        /// 2, and 168 gives DAILY /MO 7.
        /// </summary>
        private void InstallTask()
        {
            int hours = (int)numHours.Value;
            string me = Application.ExecutablePath;
            string task = "FenlaLor-AutoBackup";
            string args = "/Create /TN \"" + task + "\" /TR \"\\\"" + me + "\\\" --auto-backup\" " +
                          "/SC " + (hours <= 23 ? "HOURLY" : "DAILY") + " /MO " +
                          (hours <= 23 ? hours.ToString() : (hours / 24 <= 0 ? "1" : (hours / 24).ToString())) +
                          " /RU SYSTEM /RL HIGHEST /F";
            string outp = "";
            try
            {
                var p = Process.Start(new ProcessStartInfo("schtasks.exe", args)
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                });
                // Standard output is read to the end before standard error, and then the process
                // gets up to 15 seconds to exit.
                outp = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                p.WaitForExit(15000);
            }
            catch (Exception ex) { outp = ex.Message; }

            // Success is judged only by "成功" or "SUCCESS" appearing in the combined output;
            // anything else, including an exception message, takes the batch-file route.
            if (outp.IndexOf("成功", StringComparison.OrdinalIgnoreCase) >= 0 ||
                outp.IndexOf("SUCCESS", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                MessageBox.Show(this, "已安装开机自动备份任务 (" + task + ")。\n\n就算收银程序没打开, 到点也会自动备份。\nPOS 开着时程序自己也会备, 不会重复。",
                    "成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                // 退而求其次: 生成一个批处理让人自己跑 (需要管理员)
                string bat = Path.Combine(AutoBackup.LocalDir(), "install-backup-task.bat");
                try
                {
                    string s = "@echo off\r\necho Installing auto-backup task...\r\nschtasks " + args +
                               "\r\necho.\r\necho Done. Press any key.\r\npause\r\n";
                    // The script is written in the OEM code page that cmd uses to read batch files,
                    // so non-ASCII characters in the executable path are kept.
                    File.WriteAllText(bat, s, System.Text.Encoding.GetEncoding(
                        System.Globalization.CultureInfo.CurrentCulture.TextInfo.OEMCodePage));
                    MessageBox.Show(this,
                        "本程序没有管理员权限, 自动安装没成功。\n\n已生成一个脚本:\n" + bat +
                        "\n\n请右键它 -> 以管理员身份运行。", "需要管理员",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                catch (Exception ex)
                {
                    // Shows both the schtasks output and the reason the script could not be
                    // written.
                    MessageBox.Show(this, "安装失败:\n" + outp + "\n\n" + ex.Message, "提示",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        /// <summary>
        /// Can be called from any thread. Invoke appends a line such as "[14:05:09] text" on the UI
        /// thread and blocks the caller until it is done. Exceptions, e.g. after the form is
        /// closed, are swallowed so the backup continues.
        /// </summary>
        private void Log(string s)
        {
            try
            {
                Invoke(new MethodInvoker(delegate
                {
                    txtLog.AppendText("[" + DateTime.Now.ToString("HH:mm:ss") + "] " + s + "\r\n");
                }));
            }
            catch { }
        }
    }
}
