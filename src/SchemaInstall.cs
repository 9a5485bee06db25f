/*
 * Installs the database structure from an embedded text resource whose statements are separated by
 * a marker string, running them one by one over an ODBC connection. EnsureFull runs every
 * statement unless the current schema already has an articulo table. EnsureFunctions runs only the
 * routine-creating statements, dropping any routine of the same name first, and only when the
 * current schema has fewer than six routines. Both use LoadResource and Split, append a summary to
 * a log file beside the executable, and return an empty string when there is nothing to report.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

namespace FenlaLor
{
    /// <summary>
    /// 结构安装器：让安装器自包含(不再依赖随附 SQL 文件)。
    /// 把嵌入资源 schema_full.txt 按分隔符拆成语句，逐条在当前库执行，
    /// 装入全部表、视图和初始数据；库里已有 articulo 表时不做任何事。
    /// </summary>
    static class SchemaInstall
    {
        /// <summary>
        /// Split matches this marker ordinally, so case matters, and the marker itself never
        /// appears inside a statement.
        /// </summary>
        const string SEP = "--@@##STMT##@@--";

        public static string EnsureFull()
        {
            try {
                // Only the articulo table is checked, so a database that has it but lacks other
                // tables is left unchanged.
                if (Db.Exists("SELECT 1 FROM information_schema.tables WHERE table_schema=DATABASE() AND table_name='articulo' LIMIT 1"))
                    return "";
                string body = LoadResource();
                if (body == null || body.Trim() == "") return "内嵌结构 schema_full.txt 缺失或为空";
                // The total reported at 38 counts blank pieces too. For example, a body ending
                // with the marker yields a trailing empty piece that is counted but skipped.
                string[] parts = Split(body);
                int ok = 0; var fails = new List<string>();
                using (var c = Db.Open())
                    foreach (string raw in parts) {
                        string s = raw.Trim();
                        if (s == "") continue;
                        // Each statement has its own try, so one failure does not stop the rest,
                        // and ok counts only successes.
                        try { using (var cmd = new OdbcCommand(s, c)) cmd.ExecuteNonQuery(); ok++; }
                        catch (Exception e) { fails.Add(FirstLine(s) + " :: " + e.Message); }
                    }
                var sb = new StringBuilder();
                sb.Append("全量装机: 成功 " + ok + "/" + parts.Length + " 条");
                if (fails.Count > 0) {
                    sb.Append(", 失败 " + fails.Count + " 条:");
                    // At most the first 25 failures are written to the log, while the returned
                    // message gives the full count.
                    for (int i = 0; i < fails.Count && i < 25; i++) sb.Append("\r\n  - " + fails[i]);
                }
                TxtLog(sb.ToString());
                return fails.Count == 0 ? "" : (fails.Count + " 条失败(见 FenlaLor.schema.log)");
            } catch (Exception e) { return e.Message; }
        }

        /// <summary>
        /// 存储过程/函数安装：当前库的存储过程和函数少于 6 个时，
        /// 从同一份内嵌结构里挑出 CREATE FUNCTION / CREATE PROCEDURE 语句，
        /// 同名对象先 DROP 再 CREATE，逐条执行。
        /// </summary>
        public static string EnsureFunctions()
        {
            try {
                // 用 INFORMATION_SCHEMA.ROUTINES 的计数作为幂等性判断。
                int have = 0;
                // If the query throws or its text does not parse, have stays 0, which forces the
                // install.
                try { int.TryParse(Db.Text("SELECT COUNT(*) FROM information_schema.routines WHERE routine_schema=DATABASE()"), out have); } catch { have = 0; }
                if (have >= 6) return "";
                string body = LoadResource();
                if (body == null || body.Trim() == "") return "schema missing";
                var parts = Split(body);
                int ok = 0, fail = 0;
                using (var c = Db.Open())
                    foreach (var raw in parts) {
                        var s = raw.Trim();
                        if (s.Length == 0) continue;
                        // This is a case-insensitive substring test anywhere in the statement, not
                        // only at its start.
                        if (s.IndexOf("CREATE FUNCTION", System.StringComparison.OrdinalIgnoreCase) < 0
                            && s.IndexOf("CREATE PROCEDURE", System.StringComparison.OrdinalIgnoreCase) < 0) continue;
                        // 先取语句里的对象名，删掉同名对象，再 CREATE。
                        string name = RoutineName(s);
                        if (name != "") {
                            // A statement containing CREATE PROCEDURE anywhere is treated as a
                            // procedure; otherwise it is treated as a function.
                            string kind = s.IndexOf("CREATE PROCEDURE", System.StringComparison.OrdinalIgnoreCase) >= 0 ? "PROCEDURE" : "FUNCTION";
                            // Drop errors are ignored, and the CREATE still runs.
                            try { using (var padd = new OdbcCommand("DROP " + kind + " IF EXISTS " + name, c)) padd.ExecuteNonQuery(); }
                            catch { }
                        }
                        try { using (var cmd = new OdbcCommand(s, c)) cmd.ExecuteNonQuery(); ok++; }
                        catch { fail++; }
                    }
                // The log is written only when at least one routine statement was attempted.
                if (ok > 0 || fail > 0) TxtLog("functions: ok=" + ok + " fail=" + fail);
                return "";
            } catch (Exception e) { return e.Message; }
        }

        // 语句里第一对反引号中的名字，供 DROP ... IF EXISTS 使用。
        static string RoutineName(string stmt)
        {
            try {
                // Whatever the first backtick pair encloses is used. For example, "CREATE FUNCTION
                // `f_x`(a INT)" gives "`f_x`".
                int m = stmt.IndexOf('`');
                if (m < 0) return "";
                int n = stmt.IndexOf('`', m + 1);
                if (n < 0) return "";
                string name = stmt.Substring(m + 1, n - m - 1);
                return "`" + name + "`";
            } catch { return ""; }
        }

        // 异常摘要：取第一行，最多 90 个字符。
        static string FirstLine(string s)
        {
            int i = s.IndexOf('\n');
            string head = i >= 0 ? s.Substring(0, i) : s;
            head = head.Trim();
            return head.Length <= 90 ? head : head.Substring(0, 90);
        }

        /// <summary>
        /// A body without the marker yields one piece, and an empty body yields one empty piece, so
        /// the array always has at least one element.
        /// </summary>
        static string[] Split(string body)
        {
            var list = new List<string>();
            int st = 0;
            while (true) {
                int idx = body.IndexOf(SEP, st, StringComparison.Ordinal);
                if (idx < 0) { list.Add(body.Substring(st)); break; }
                list.Add(body.Substring(st, idx - st));
                st = idx + SEP.Length;
            }
            return list.ToArray();
        }

        // schema_full.txt 须已声明为「嵌入资源」。资源名随项目目录结构变化,不写死全名。
        static string LoadResource()
        {
            var asm = Assembly.GetExecutingAssembly();
            string found = null;
            foreach (string n in asm.GetManifestResourceNames())
                if (n.EndsWith("schema_full.txt", StringComparison.OrdinalIgnoreCase)) { found = n; break; }
            if (found == null) return null;
            using (var st = asm.GetManifestResourceStream(found)) {
                if (st == null) return null;
                using (var r = new StreamReader(st, Encoding.UTF8)) return r.ReadToEnd();
            }
        }

        static void TxtLog(string s)
        {
            try {
                // Logging failures are swallowed so they cannot affect the install result.
                File.AppendAllText(Path.Combine(
                    Path.GetDirectoryName(Application.ExecutablePath), "FenlaLor.schema.log"),
                    "== SchemaInstall " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " ==\r\n" + s + "\r\n",
                    Encoding.UTF8);
            } catch { }
        }
    }
}
