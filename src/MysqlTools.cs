/*
 * Locates the mysqldump and mysql command-line clients and runs them to dump, check and restore
 * the database described by BackupDb, with the image table dibujo handled as a separate gzip file.
 * Account details go into a temporary [client] option file from WriteCnf. The dump and restore
 * methods pass that file through --defaults-extra-file and remove it with TryDelete in a finally
 * block. Run is the single process launcher: it streams a file into stdin, copies stdout into an
 * optional stream on a background task and collects stderr. SlimDump, BackupImages and
 * RestoreImages all rely on its exit code and error text. DetectCharset and EstimateDump query
 * information_schema over ODBC.
 */
using System;
using System.Data.Odbc;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace FenlaLor
{
    /// 调 mysqldump / mysql 客户端做备份、恢复 (数据库连接信息取自 BackupDb)。
    internal static class MysqlTools
    {
        /// mysqldump 路径: ini mysqldump= > 程序目录 > PATH。找不到返回 ""。
        public static string Dump() { return Find("mysqldump", "mysqldump", "mariadb-dump"); }
        /// mysql 客户端路径: ini mysql= > 程序目录 > PATH。找不到返回 ""。
        public static string Client() { return Find("mysql", "mysql", "mariadb"); }

        /// <summary>
        /// Search order is the ini path first, with spaces and quotes trimmed and skipped when
        /// iniKey is null. Then comes the program's base directory, then each PATH entry. Inside
        /// one directory each name is tried with .exe and then bare, so for mysqldump, mariadb-dump
        /// the candidates run mysqldump.exe, mysqldump, mariadb-dump.exe, mariadb-dump before the
        /// next directory.
        /// </summary>
        internal static string Find(string iniKey, params string[] names)
        {
            string p = iniKey == null ? "" : (Db.IniGet(iniKey) ?? "").Trim().Trim('"');
            if (p != "" && File.Exists(p)) return p;
            var dirs = new System.Collections.Generic.List<string> { AppDomain.CurrentDomain.BaseDirectory };
            // A missing PATH gives one empty entry, which the loop skips through its d != ""
            // check.
            dirs.AddRange((Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator));
            foreach (string d in dirs)
                foreach (string n in names)
                    foreach (string ext in new[] { ".exe", "" })
                    {
                        // An exception from a malformed directory entry is swallowed, so one bad
                        // PATH entry does not stop the search.
                        try { string f = Path.Combine(d.Trim('"'), n + ext); if (d != "" && File.Exists(f)) return f; } catch { }
                    }
            return "";
        }

        /// 库的默认字符集 (utf8/utf8mb3 按 utf8mb4 导), 读不到就 utf8mb4。
        public static string DetectCharset(BackupDb info)
        {
            // Any connection or query failure falls back to utf8mb4.
            try
            {
                using (var c = Db.Open())
                using (var cmd = new OdbcCommand("SELECT DEFAULT_CHARACTER_SET_NAME FROM information_schema.SCHEMATA WHERE SCHEMA_NAME=?", c))
                {
                    cmd.Parameters.AddWithValue("?", info.DbName);
                    string cs = Convert.ToString(cmd.ExecuteScalar()) ?? "";
                    // A null or empty result and any name beginning with utf8 (utf8, utf8mb3,
                    // utf8mb4) all become utf8mb4, while a name such as latin1 is returned
                    // unchanged.
                    if (cs == "" || cs.StartsWith("utf8")) return "utf8mb4";
                    return cs;
                }
            }
            catch { return "utf8mb4"; }
        }

        /// 临时 [client] 选项文件 (账号密码不上命令行), 调用方用完 TryDelete。
        public static string WriteCnf(BackupDb info, string cs)
        {
            // A random eight-hex-character name in the temp directory keeps separate calls from
            // sharing one file.
            string f = Path.Combine(Path.GetTempPath(), "hipos_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".cnf");
            // Each value is wrapped in double quotes with backslashes and quotes
            // backslash-escaped, so a password p"w\ is written as "p\"w\\".
            Func<string, string> q = v => "\"" + v.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
            // Port and charset are written unquoted, and the file is UTF-8 without a byte-order
            // mark.
            File.WriteAllText(f, "[client]\nhost=" + q(info.Host) + "\nport=" + info.Port + "\nuser=" + q(info.User) +
                "\npassword=" + q(info.Pwd) + "\ndefault-character-set=" + cs + "\n", new UTF8Encoding(false));
            return f;
        }

        /// 不锁表导出整库 (不含图片表 dibujo, 图片用 BackupImages 单独备)。返回 mysqldump 退出码。
        public static int SlimDump(BackupDb info, string cs, string outFile, Action<string> log, out string err)
        {
            // Three attempts run in order: the given charset with routines, events and triggers;
            // the same charset with triggers only; then gb2312 with triggers. Each entry packs
            // charset and extra options around a | separator.
            string[] tries = { cs + "|--routines --events --triggers", cs + "|--triggers", "gb2312|--triggers" };
            int rc = -1; err = "";
            for (int i = 0; i < tries.Length; i++)
            {
                string c = tries[i].Split('|')[0], extra = tries[i].Split('|')[1];
                // rc here still holds the exit code of the attempt that just failed.
                if (i == 1 && log != null) log("按 " + cs + " 带 --routines/--events 失败 (exit=" + rc + "), 改用基本参数重试…");
                if (i == 2 && log != null) log("按 " + cs + " 仍失败, 回落 gb2312 再试一次…");
                // Each attempt gets its own option file carrying that attempt's charset, and the
                // file is deleted even if Run throws.
                string cnf = WriteCnf(info, c);
                try
                {
                    // --single-transaction with --skip-lock-tables dumps without table locks, and
                    // --quick streams rows instead of buffering them. --result-file makes
                    // mysqldump write outFile itself, so Run gets no output stream.
                    rc = Run(Dump(), "--defaults-extra-file=\"" + cnf + "\" --single-transaction --skip-lock-tables --quick " + extra +
                        " --default-character-set=" + c + " --ignore-table=\"" + info.DbName + ".dibujo\" --result-file=\"" + outFile + "\" \"" + info.DbName + "\"",
                        null, null, null, out err);
                }
                finally { TryDelete(cnf); }
                // The first zero exit code ends the loop.
                if (rc == 0) return 0;
            }
            // After three failures, the last attempt's code is returned along with its stderr in
            // err.
            return rc;
        }

        /// 自检: 数 CREATE TABLE, 看最后一行是不是 mysqldump 的收尾 "-- Dump completed"。
        public static void VerifyDump(string file, out int tables, out bool complete)
        {
            // last keeps the last non-blank line, so trailing blank lines do not hide the
            // completion marker. An empty file gives 0 tables and complete false.
            tables = 0; string last = "";
            using (var r = new StreamReader(file, Encoding.UTF8))
            {
                string ln;
                while ((ln = r.ReadLine()) != null)
                {
                    if (ln.StartsWith("CREATE TABLE")) tables++;
                    if (ln.Trim() != "") last = ln;
                }
            }
            complete = last.StartsWith("-- Dump completed");
        }

        /// 预估导出大小: 备份目录里本库上一份 .sql 的大小, 没有就按库的数据量 (不含 dibujo)。
        public static long EstimateDump(string dbName, string backupDir)
        {
            try
            {
                FileInfo best = null;
                // The newest file by write time matching dbName_*.sql wins.
                foreach (var f in new DirectoryInfo(backupDir).GetFiles(dbName + "_*.sql"))
                    if (best == null || f.LastWriteTime > best.LastWriteTime) best = f;
                // A zero-length previous dump falls through to the summed data_length.
                if (best != null && best.Length > 0) return best.Length;
                // A missing backup directory or a failed query ends in the catch and returns 0.
                using (var c = Db.Open())
                using (var cmd = new OdbcCommand("SELECT IFNULL(SUM(data_length),0) FROM information_schema.tables WHERE table_schema=? AND table_name<>'dibujo'", c))
                {
                    cmd.Parameters.AddWithValue("?", dbName);
                    return Convert.ToInt64(cmd.ExecuteScalar());
                }
            }
            catch { return 0; }
        }

        /// 秒 -> "mm:ss" (一小时以上 "h:mm:ss")。
        public static string Mmss(double seconds)
        {
            // Negative input clamps to 0 and fractions are truncated. For example, 3725.9 s gives
            // 1:02:05 and 125 s gives 02:05.
            long s = (long)Math.Max(0, seconds);
            return s >= 3600 ? (s / 3600) + ":" + (s / 60 % 60).ToString("00") + ":" + (s % 60).ToString("00")
                             : (s / 60).ToString("00") + ":" + (s % 60).ToString("00");
        }

        /// <summary>
        /// Compares the first two bytes with the gzip magic number 1F 8B. A file shorter than two
        /// bytes yields -1 and so false, and an unreadable file also gives false.
        /// </summary>
        public static bool IsGzip(string file)
        {
            try
            {
                using (var fs = File.OpenRead(file))
                    return fs.ReadByte() == 0x1f && fs.ReadByte() == 0x8b;
            }
            catch { return false; }
        }

        /// 解压 .gz; progress(已读压缩字节, 压缩文件总字节)。
        public static void GunzipFile(string src, string dst, Action<long, long> progress)
        {
            using (var fs = File.OpenRead(src))
            using (var gz = new GZipStream(fs, CompressionMode.Decompress))
            using (var fo = File.Create(dst))
            {
                // Copies in 1 MiB chunks. Progress reports the position in the compressed source,
                // not the number of bytes written.
                byte[] buf = new byte[1048576]; int n;
                while ((n = gz.Read(buf, 0, buf.Length)) > 0)
                {
                    fo.Write(buf, 0, n);
                    if (progress != null) progress(fs.Position, fs.Length);
                }
            }
        }

        /// 把 .sql 文件灌进 mysql 的标准输入; progress(已送字节, 总字节)。返回 mysql 退出码。
        public static int RunClientFeed(BackupDb info, string cnf, string cs, string srcSql, Action<long, long> progress, out string err)
        {
            // The mysql client reads the SQL from stdin, which Run feeds from srcSql. The caller
            // owns cnf and deletes it.
            return Run(Client(), "--defaults-extra-file=\"" + cnf + "\" --default-character-set=" + cs + " \"" + info.DbName + "\"",
                srcSql, progress, null, out err);
        }

        /// 运行外部程序: stdin 从 feedFile 喂 (可空), stdout 写进 outStream (可空), 收 stderr。
        internal static int Run(string exe, string args, string feedFile, Action<long, long> progress, Stream outStream, out string err)
        {
            // stdin and stdout are redirected only when a feed file or output stream is given.
            // stderr is always redirected so its text can be returned.
            var psi = new ProcessStartInfo(exe, args)
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true,
                RedirectStandardInput = feedFile != null, RedirectStandardOutput = outStream != null
            };
            var sb = new StringBuilder();
            using (var p = new Process { StartInfo = psi })
            {
                // stderr lines arrive on another thread, hence the lock. Lines containing
                // "insecure" in any case are dropped from err.
                p.ErrorDataReceived += (s, e) => { if (e.Data != null && e.Data.IndexOf("insecure", StringComparison.OrdinalIgnoreCase) < 0) lock (sb) sb.AppendLine(e.Data); };
                p.Start();
                p.BeginErrorReadLine();
                // stdout is drained on a background task so the child cannot stall on a full
                // stdout pipe while this thread is writing stdin.
                var pump = outStream == null ? null : System.Threading.Tasks.Task.Run(() => p.StandardOutput.BaseStream.CopyTo(outStream));
                if (feedFile != null)
                {
                    // An IOException while feeding, such as the child closing its end of the pipe,
                    // ends the feed silently. The failure then shows only through the exit code
                    // and stderr.
                    try
                    {
                        using (var fs = File.OpenRead(feedFile))
                        {
                            var sin = p.StandardInput.BaseStream;
                            byte[] buf = new byte[1048576]; int n;
                            while ((n = fs.Read(buf, 0, buf.Length)) > 0)
                            {
                                sin.Write(buf, 0, n);
                                if (progress != null) progress(fs.Position, fs.Length);
                            }
                        }
                    }
                    catch (IOException) { }
                    // Closing stdin signals end of input to the child.
                    try { p.StandardInput.Close(); } catch { }
                }
                // The stdout copy must finish before outStream is used by the caller.
                if (pump != null) pump.Wait();
                p.WaitForExit();
                // WaitForExit without a timeout also waits for the asynchronous stderr reads to
                // end, so err is complete here.
                lock (sb) err = sb.ToString().Trim();
                return p.ExitCode;
            }
        }

        /// 图片表 dibujo 单独导出成 .sql.gz。成功返回 ""。
        public static string BackupImages(string gzFile, Action<string> log)
        {
            BackupDb info = BackupDb.Parse();
            if (Dump() == "") return "找不到 mysqldump.exe";
            // The option file uses utf8mb4 whatever the database's own charset.
            string cnf = WriteCnf(info, "utf8mb4"), err; int rc;
            try
            {
                if (log != null) log("导出 dibujo -> " + gzFile);
                // mysqldump's stdout goes through Run into a GZipStream over gzFile, and
                // --hex-blob writes binary columns as hex literals. Disposing both streams writes
                // the gzip trailer before rc is checked.
                using (var fo = File.Create(gzFile))
                using (var gz = new GZipStream(fo, CompressionLevel.Optimal))
                    rc = Run(Dump(), "--defaults-extra-file=\"" + cnf + "\" --single-transaction --skip-lock-tables --quick --hex-blob \"" + info.DbName + "\" dibujo",
                        null, null, gz, out err);
            }
            catch (Exception e) { return e.Message; }
            finally { TryDelete(cnf); }
            // Returns an empty string only for exit code 0; otherwise it returns the code plus
            // stderr. An exception returns its message.
            return rc == 0 ? "" : "mysqldump exit=" + rc + " " + err;
        }

        /// 从图片备份 (.sql.gz 或 .sql) 恢复 dibujo。progress(说明, 百分比)。成功返回 ""。
        public static string RestoreImages(string file, Action<string> log, Action<string, int> progress)
        {
            BackupDb info = BackupDb.Parse();
            if (Client() == "") return "找不到 mysql.exe";
            // cnf and tmp start empty so the TryDelete calls in finally do nothing when an early
            // step fails.
            string src = file, tmp = "", cnf = "", err;
            try
            {
                // A gzip file is first expanded into a random temp .sql because the client is fed
                // from a file path. A plain .sql is fed as it is.
                if (IsGzip(file))
                {
                    tmp = Path.Combine(Path.GetTempPath(), "hipos_img_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".sql");
                    if (log != null) log("解压 " + file);
                    // Percent is bytes read over total, so 50 MB of 200 MB gives 25. A zero total
                    // reports -1.
                    GunzipFile(file, tmp, (d, t) => { if (progress != null) progress("解压 …", t > 0 ? (int)(d * 100 / t) : -1); });
                    src = tmp;
                }
                cnf = WriteCnf(info, "utf8mb4");
                if (log != null) log("导入图片 …");
                int rc = RunClientFeed(info, cnf, "utf8mb4", src, (w, t) => { if (progress != null) progress("导入图片 …", t > 0 ? (int)(w * 100 / t) : -1); }, out err);
                return rc == 0 ? "" : "mysql exit=" + rc + " " + err;
            }
            catch (Exception e) { return e.Message; }
            finally { TryDelete(cnf); TryDelete(tmp); }
        }

        /// <summary>
        /// Ignores null or empty paths, missing files and delete errors, so it can run in finally
        /// blocks without replacing the original exception.
        /// </summary>
        public static void TryDelete(string path)
        {
            try { if (!string.IsNullOrEmpty(path) && File.Exists(path)) File.Delete(path); } catch { }
        }
    }
}
