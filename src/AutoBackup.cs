/*
 * Reads backup settings through Db.IniGet/IniSet, decides when a backup is due, and performs one.
 * A run dumps the database to a temporary .sql file, gzips it, copies the .gz into each checked
 * destination (local folder, removable drives, OneDrive folder), prunes old copies, and then
 * records the run time. The setting readers clamp stored values and fall back to defaults, so
 * callers never see out-of-range numbers. Destinations are resolved again on every run, and each
 * one is write-tested. RunNow collects every step into LastLogText and an appended log file;
 * RunCli wraps it for unattended runs and turns the result into an exit code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace FenlaLor
{
    /// 自动备份: 后台静默跑 mysqldump -> 压缩 -> 拷贝到勾选的目的地。
    /// 触发方式: 直接调 RunNow, 或任务计划调 POS.exe --auto-backup (RunCli)。
    internal static class AutoBackup
    {
        public const string CLIFlag = "--auto-backup";

        public static bool Enabled() { return Db.IniGet("backup_auto") == "1"; }
        public static void SetEnabled(bool on) { Db.IniSet("backup_auto", on ? "1" : "0"); }
        public static int IntervalHours()
        {
            // A missing or non-numeric value, or one below 1, falls back to 24; anything above 720
            // is capped. For example, "0" gives 24 and "1000" gives 720.
            int h; if (!int.TryParse(Db.IniGet("backup_interval_hours"), out h) || h < 1) h = 24;
            if (h > 720) h = 720; return h;
        }
        public static void SetIntervalHours(int h) { Db.IniSet("backup_interval_hours", h.ToString()); }
        public static int KeepOf(string kind)
        {
            // Only the exact names "U盘" and "云盘" select the USB and cloud keys; any other kind,
            // "本机" included, uses the local key. Defaults are 5, 2 and 20, and the result is
            // bounded to 1..365.
            string k = kind == "U盘" ? "backup_keep_usb" : (kind == "云盘" ? "backup_keep_cloud" : "backup_keep_local");
            int d = kind == "U盘" ? 5 : (kind == "云盘" ? 2 : 20);
            int n; if (!int.TryParse(Db.IniGet(k), out n) || n < 1) n = d; if (n > 365) n = 365; return n;
        }
        public static void SetKeepOf(string kind, int n)
        {
            // The count is stored unclamped; KeepOf applies the bounds when it reads the value
            // back.
            Db.IniSet(kind == "U盘" ? "backup_keep_usb" : (kind == "云盘" ? "backup_keep_cloud" : "backup_keep_local"), n.ToString());
        }

        /// 目的地勾选集合 (逗号分隔存 local/usb/cloud)。
        public static string TargetsRaw()
        {
            string r = (Db.IniGet("backup_targets") ?? "").Trim();
            // This default also applies after every target is switched off, because ToggleTarget
            // then stores an empty string.
            if (r == "") r = "local";                   // 默认仅本机
            return r;
        }
        public static void SetTargetsRaw(string s) { Db.IniSet("backup_targets", s); }
        /// <summary>
        /// Stored entries are trimmed and lowercased before comparing, so kind itself must be
        /// passed in lowercase.
        /// </summary>
        private static bool HasTarget(string kind)
        {
            foreach (string t in TargetsRaw().Split(','))
                if (t.Trim().ToLower() == kind) return true;
            return false;
        }
        /// <summary>
        /// Drops blanks and every existing copy of kind, then appends kind when on, so duplicates
        /// collapse and a re-enabled target moves to the end.
        /// </summary>
        private static void ToggleTarget(string kind, bool on)
        {
            List<string> cur = new List<string>();
            foreach (string t in TargetsRaw().Split(','))
            {
                string v = t.Trim().ToLower();
                if (v == "" || v == kind) continue;
                cur.Add(v);
            }
            if (on) cur.Add(kind);
            SetTargetsRaw(string.Join(",", cur.ToArray()));
        }
        public static bool TargetLocal { get { return HasTarget("local"); } set { ToggleTarget("local", value); } }
        public static bool TargetUsb { get { return HasTarget("usb"); } set { ToggleTarget("usb", value); } }
        public static bool TargetCloud { get { return HasTarget("cloud"); } set { ToggleTarget("cloud", value); } }

        // ---------- 目的地解析 ----------

        private static bool Writable(ref string dir)
        {
            try { if (string.IsNullOrEmpty(dir)) return false; Directory.CreateDirectory(dir);
                  string p = Path.Combine(dir, ".wtest"); File.WriteAllText(p, "x"); File.Delete(p); return true; }
            catch { return false; }
        }

        /// 本机备份目录: 设置里的路径 > exe 旁 backups\ > 「我的文档\DORNETRA backups」兜底。
        public static string LocalDir()
        {
            string d = (Db.IniGet("backup_local_dir") ?? "").Trim();
            if (Writable(ref d)) return d;
            string a = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "backups");
            if (Writable(ref a)) return a;
            string f = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "DORNETRA backups");
            if (Writable(ref f)) return f;
            // If no candidate is writable, the exe-folder path is still returned, so callers get a
            // non-empty path and a later copy there may fail.
            return a;
        }

        /// OneDrive 妙招: 设置里的路径 > %OneDrive% > 注册表 UserFolder > %UserProfile%\OneDrive。
        /// 不可用返回空串。
        public static string CloudDir()
        {
            string d = (Db.IniGet("backup_cloud_dir") ?? "").Trim();
            // A configured cloud folder is used as given; otherwise a DORNETRA-BACKUP subfolder is
            // created under the detected OneDrive root.
            if (Writable(ref d)) return d;
            string root = (Environment.GetEnvironmentVariable("OneDrive") ?? "").Trim();
            if (root == "" || !Directory.Exists(root))
            {
                try { object v = Microsoft.Win32.Registry.GetValue(
                          @"HKEY_CURRENT_USER\Software\Microsoft\OneDrive\Accounts\Personal", "UserFolder", null);
                      if (v != null) root = (v.ToString() ?? "").Trim(); } catch { }
            }
            if (root == "" || !Directory.Exists(root))
            {
                string a = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "OneDrive");
                if (Directory.Exists(a)) root = a;
            }
            // An empty string means unavailable; RunNow logs such a destination as skipped rather
            // than failed.
            if (root == "" || !Directory.Exists(root)) return "";
            string dir = Path.Combine(root, "DORNETRA-BACKUP");
            if (Writable(ref dir)) return dir;
            return "";
        }

        /// 可移动磁盘上的备份目录 (Removable 且已就绪, 可写)。
        public static List<string> UsbDirs()
        {
            List<string> r = new List<string>();
            try {
                DriveInfo[] ds = DriveInfo.GetDrives();
                for (int i = 0; i < ds.Length; i++) {
                    // Each drive gets its own try, so one drive that throws does not stop the scan
                    // of the others.
                    try {
                        if (ds[i].DriveType != DriveType.Removable) continue;
                        if (!ds[i].IsReady) continue;
                        // A drive with no volume label and under 1 MiB free is ignored.
                        if (string.IsNullOrEmpty(ds[i].VolumeLabel) && ds[i].AvailableFreeSpace < 1048576L) continue;
                        string dir = Path.Combine(ds[i].RootDirectory.FullName, "DORNETRA-BACKUP");
                        if (Writable(ref dir)) r.Add(dir);
                    } catch { }
                }
            } catch { }
            return r;
        }

        /// 返回 {显示名, 目录} 列表 (包含勾选且可用的目的地)。
        public static List<string[]> ResolveTargets()
        {
            // Entries come in the order local, USB, cloud. Checked USB with no usable drive adds
            // one empty-folder entry so the run reports it; otherwise each usable drive adds its
            // own entry.
            List<string[]> r = new List<string[]>();
            if (TargetLocal) r.Add(new string[] { "本机", LocalDir() });
            if (TargetUsb)
            {
                List<string> us = UsbDirs();
                if (us.Count == 0) r.Add(new string[] { "U盘", "" });       // 空 = 未接入
                for (int i = 0; i < us.Count; i++) r.Add(new string[] { "U盘", us[i] });
            }
            if (TargetCloud) r.Add(new string[] { "云盘", CloudDir() });
            return r;
        }

        // ---------- 运行节律 ----------

        public static DateTime LastRun()
        {
            // A missing or unparseable timestamp becomes MinValue, which Due treats as never run
            // and therefore due at once.
            DateTime d; if (DateTime.TryParse(Db.IniGet("backup_last"), out d)) return d;
            return DateTime.MinValue;
        }
        public static void MarkRun() { Db.IniSet("backup_last", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")); }
        public static bool Due()
        {
            if (!Enabled()) return false;
            DateTime l = LastRun(); if (l == DateTime.MinValue) return true;
            // With an interval of 24 and a last run at 08:00, this turns true at 08:00 the next
            // day.
            return DateTime.Now >= l.AddHours(IntervalHours());
        }
        public static string StatusText()
        {
            if (!Enabled()) return "自动备份: 已关闭";
            DateTime l = LastRun(); string s = "自动备份: 每 " + IntervalHours() + " 小时";
            s += "   上次: " + (l == DateTime.MinValue ? "从未" : l.ToString("yyyy-MM-dd HH:mm"));
            // "Next" is only computed from the last run plus the interval; nothing here checks any
            // scheduler.
            if (l != DateTime.MinValue) s += "   下次: " + l.AddHours(IntervalHours()).ToString("yyyy-MM-dd HH:mm");
            return s;
        }

        // ---------- 执行 ----------

        /// 同步执行一次备份(导出->压缩->分发->修剪)。log 非空时把步骤输出给界面。任一目的地成功即算成功。
        public static bool RunNow(Action<string> log)
        {
            Action<string> userLog = log;
            // Every message is kept in sb and also forwarded to the caller when a callback was
            // given, so a null log from RunCli still captures the steps.
            StringBuilder sb = new StringBuilder(); log = delegate (string s) { sb.AppendLine(s); if (userLog != null) userLog(s); };
            // Every way out, failed or not, leaves its steps in LastLogText and the log file.
            Func<bool, bool> done = delegate (bool ok) { LastLogText = sb.ToString(); WriteLog(LastLogText, ok); return ok; };
            // Stops before any file work when the connection string lacks server, database or
            // user, or when mysqldump is not found.
            BackupDb bd = BackupDb.Parse();
            if (!bd.Ok) { log("✘ 连接串里缺 Server/Database/User, 无法备份。"); return done(false); }
            if (MysqlTools.Dump() == "") { log("✘ 找不到 mysqldump.exe。"); return done(false); }

            // One timestamp names the temporary files and the output, e.g.
            // "shop_yyyyMMdd_HHmmss.sql.gz". Two runs in the same second would share the names,
            // and File.Copy would overwrite.
            string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            string gzName = bd.DbName + "_" + stamp + ".sql" + ".gz";
            string tmpSql = Path.Combine(Path.GetTempPath(), "obsaren_auto_" + stamp + ".sql");

            log("开始导出数据库 " + bd.Display + " …");
            string cs = MysqlTools.DetectCharset(bd);
            string err; int code = MysqlTools.SlimDump(bd, cs, tmpSql, log, out err);
            // A nonzero exit code or a missing output file counts as failure, and any partial
            // temporary file is removed.
            if (code != 0 || !File.Exists(tmpSql))
            {
                log("✘ 导出失败 (exit=" + code + ") " + err);
                MysqlTools.TryDelete(tmpSql); return done(false);
            }
            // Verification and size reading only feed the log line; a failure leaves zeros and the
            // backup continues.
            int tables = 0; bool fk = false; try { MysqlTools.VerifyDump(tmpSql, out tables, out fk); } catch { }
            long raw = 0; try { raw = new FileInfo(tmpSql).Length; } catch { }
            log("导出完成: " + Mb(raw) + " MB, 含 " + tables + " 张表");

            string tmpGz = Path.Combine(Path.GetTempPath(), "obsaren_auto_" + stamp + ".sql.gz");
            try { Gzip(tmpSql, tmpGz); }
            catch (Exception e) { log("✘ 压缩失败: " + e.Message); MysqlTools.TryDelete(tmpSql); MysqlTools.TryDelete(tmpGz); return done(false); }
            // Only the compressed file is distributed, so the raw dump is deleted as soon as gzip
            // succeeds.
            MysqlTools.TryDelete(tmpSql);
            long gsz = 0; try { gsz = new FileInfo(tmpGz).Length; } catch { }
            log("压缩完成: " + Mb(gsz) + " MB (" + gzName + ")");

            List<string[]> targets = ResolveTargets();
            bool any = false;
            for (int i = 0; i < targets.Count; i++)
            {
                string kind = targets[i][0], dir = targets[i][1];
                if (dir == "") { log("· " + kind + ": 跳过 (未接入)"); continue; }
                try {
                    Directory.CreateDirectory(dir);
                    int keep = KeepOf(kind);
                    // Trimming to keep-1 first leaves room so the folder holds at most keep files
                    // after the copy. With keep 5 and five old files, four remain, then the copy
                    // makes five. With keep 1 this step is skipped.
                    if (keep > 1) Prune(dir, keep - 1);       // 先腾一个名额, 不超保留数
                    string fname = Path.Combine(dir, gzName);
                    File.Copy(tmpGz, fname, true);
                    long sz = 0; try { sz = new FileInfo(fname).Length; } catch { }
                    log("✔ " + kind + " -> " + fname + "  (" + Mb(sz) + " MB)");
                    // Applies the limit again after the copy, which also covers keep 1.
                    Prune(dir, KeepOf(kind));
                    any = true;
                } catch (Exception e) { log("✘ " + kind + " -> " + dir + "  失败: " + e.Message); }
            }
            MysqlTools.TryDelete(tmpGz);
            // The run time only advances when at least one copy succeeded, so after a total
            // failure Due stays true.
            if (any) MarkRun();
            return done(any);
        }

        /// <summary>
        /// Sorts every *.sql.gz in the folder newest-first by last write time and deletes from
        /// index keep onward. Unrelated .sql.gz files count toward the limit; all errors are
        /// ignored.
        /// </summary>
        private static void Prune(string dir, int keep)
        {
            try {
                DirectoryInfo di = new DirectoryInfo(dir);
                List<FileInfo> all = new List<FileInfo>(di.GetFiles("*.sql.gz"));
                all.Sort(delegate (FileInfo a, FileInfo b) { return b.LastWriteTime.CompareTo(a.LastWriteTime); });
                for (int i = keep; i < all.Count; i++) { try { all[i].Delete(); } catch { } }
            } catch { }
        }
        /// <summary>
        /// Converts bytes to MiB with one decimal; 1572864 gives "1.5".
        /// </summary>
        private static string Mb(long n) { return (n / 1048576.0).ToString("0.0"); }

        private static void Gzip(string src, string dst)
        {
            using (FileStream fs = new FileStream(src, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (FileStream fo = new FileStream(dst, FileMode.Create, FileAccess.Write, FileShare.None))
            using (GZipStream gz = new GZipStream(fo, CompressionLevel.Optimal))
            {
                // The file is copied in 1 MiB chunks. Disposing the GZipStream before the output
                // stream writes the gzip trailer before the file closes.
                byte[] buf = new byte[1048576]; int n;
                while ((n = fs.Read(buf, 0, buf.Length)) > 0) gz.Write(buf, 0, n);
            }
        }

        /// <summary>
        /// Because the log goes through LocalDir, it lands in the resolved local folder even when
        /// the local target is unchecked.
        /// </summary>
        public static string LogPath() { return Path.Combine(LocalDir(), "backup_auto.log"); }
        private static void WriteLog(string body, bool ok)
        {
            try {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("===== " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + (ok ? "  成功" : "  失败") + " =====");
                sb.AppendLine(body);
                File.AppendAllText(LogPath(), sb.ToString(), Encoding.UTF8);
            } catch { }
        }

        /// 任务计划用: POS.exe --auto-backup。无界面, 退出码 0=成功。
        public static int RunCli()
        {
            // The log text is cleared first so a thrown exception never leaves an earlier run's
            // text behind; on exception it holds only the message.
            LastLogText = "";
            bool ok = false;
            try { ok = RunNow(null); } catch (Exception e) { LastLogText = "✘ 异常: " + e.Message; }
            // This second log beside the exe is written even when RunNow threw, so its own log
            // file was never reached.
            try { File.AppendAllText(
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "backup_auto.cli.log"),
                    "===== " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + (ok ? " 成功" : " 失败") + " =====\r\n"
                    + LastLogText + "\r\n", Encoding.UTF8); } catch { }
            // Exit code 0 means at least one destination received the backup; anything else
            // returns 1.
            return ok ? 0 : 1;
        }

        /// <summary>
        /// This static text is replaced by each run, whether started from the UI or from RunCli.
        /// </summary>
        public static string LastLogText = "";     // 最近一次 RunNow 的完整步骤输出(供「查看最近日志」)
    }
}
