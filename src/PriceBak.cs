/*
 * Saves articulo's price columns to a CSV and writes them back by ArticuloID. The data can come
 * from such a CSV or from a 7z archive whose STRU.XML supplies the column names for articulo.dat.
 * Both restore paths produce a header list plus string rows and pass them to Apply. Apply keeps
 * only known price columns and existing IDs and updates them in one transaction. Program.DryRun
 * makes Apply count rows without writing.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.IO;
using System.Text;

namespace FenlaLor
{
    /// 价格备份 / 恢复: articulo 的价格列存成 CSV, 按 ArticuloID 写回; 也能从博浩备份 (.BHB/.BMBB) 里取价格。
    internal static class PriceBak
    {
        /// <summary>
        /// Apply restores only header columns named here; any other column is ignored.
        /// </summary>
        static readonly string[] Cols = { "PrecioDetalle", "PrecioMayor", "PrecioOferta", "PrecioSocio", "PrecioDomicilio",
            "PrecioFactura", "PrecioInternet", "PrecioAmigo", "PrecioEspecial", "PrecioCoste" };

        public static bool Dry() { return Program.DryRun; }

        public static string BackupFileDefault()
        {
            return Path.Combine(AutoBackup.LocalDir(), "precios_" + BackupDb.Parse().DbName + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".csv");
        }

        public static bool Backup(string csv, out string msg)
        {
            try
            {
                var rows = Db.Rows("SELECT ArticuloID, " + string.Join(", ", Cols) + " FROM articulo ORDER BY ArticuloID", Cols.Length + 1);
                var sb = new StringBuilder("ArticuloID," + string.Join(",", Cols) + "\r\n");
                foreach (var r in rows)
                {
                    for (int i = 0; i < r.Length; i++)
                    {
                        // Quotes are doubled, and a field containing a comma, quote or line break
                        // is enclosed in quotes, so 1,5 becomes "1,5".
                        string v = r[i].Replace("\"", "\"\"");
                        if (v.IndexOfAny(new[] { ',', '"', '\n', '\r' }) >= 0) v = "\"" + v + "\"";
                        sb.Append(i > 0 ? "," : "").Append(v);
                    }
                    sb.Append("\r\n");
                }
                // Written as UTF-8 with a byte-order mark.
                File.WriteAllText(csv, sb.ToString(), new UTF8Encoding(true));
                msg = "✔ 价格已备份: " + rows.Count + " 个商品 -> " + csv;
                return true;
            }
            catch (Exception e) { msg = "✘ 备份价格失败: " + e.Message; return false; }
        }

        public static bool RestoreCsv(string csv, out string msg)
        {
            try
            {
                var recs = new List<string[]>();
                using (var p = new Microsoft.VisualBasic.FileIO.TextFieldParser(csv, Encoding.UTF8) { Delimiters = new[] { "," }, HasFieldsEnclosedInQuotes = true })
                    while (!p.EndOfData) { var f = p.ReadFields(); if (f != null) recs.Add(f); }
                if (recs.Count == 0) { msg = "✘ 文件是空的: " + csv; return false; }
                // The first record is the header and the rest are data rows.
                return Apply(new List<string>(recs[0]), recs.GetRange(1, recs.Count - 1), csv, out msg);
            }
            catch (Exception e) { msg = "✘ 恢复价格失败: " + e.Message; return false; }
        }

        /// 按表头列名把价格写回 articulo (只写本库有的 ArticuloID)。
        static bool Apply(List<string> head, IEnumerable<string[]> recs, string src, out string msg)
        {
            // Header names match case-insensitively after trimming. at holds each used column's
            // position in a row, parallel to use.
            int idCol = head.FindIndex(h => h.Trim().Equals("ArticuloID", StringComparison.OrdinalIgnoreCase));
            var use = new List<string>(); var at = new List<int>();
            foreach (string c in Cols)
            {
                int i = head.FindIndex(h => h.Trim().Equals(c, StringComparison.OrdinalIgnoreCase));
                if (i >= 0) { use.Add(c); at.Add(i); }
            }
            if (idCol < 0 || use.Count == 0) { msg = "✘ 找不到 ArticuloID 或价格列: " + src; return false; }
            var have = new HashSet<string>();
            // IDs are loaded once into a set, so absent articles count as missing without a query
            // per row.
            foreach (var r in Db.Rows("SELECT ArticuloID FROM articulo", 1)) have.Add(r[0]);
            int ok = 0, missing = 0, bad = 0;
            using (var c = Db.Open())
            using (var tx = c.BeginTransaction())
            {
                var set = new List<string>(); foreach (string u in use) set.Add(u + "=?");
                string sql = "UPDATE articulo SET " + string.Join(", ", set) + " WHERE ArticuloID=?";
                foreach (var r in recs)
                {
                    // Rows too short to hold the ID, and blank lines that parse as one empty
                    // field, are skipped without being counted.
                    if (r.Length <= idCol || r.Length == 1 && (r[0] ?? "") == "") continue;
                    string id = (r[idCol] ?? "").Trim();
                    if (!have.Contains(id)) { missing++; continue; }
                    var args = new List<object>(); decimal v;
                    foreach (int i in at)
                        if (i < r.Length && decimal.TryParse(r[i], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out v)) args.Add(v);
                    if (args.Count != at.Count) { bad++; continue; }
                    // The ID goes last to match the WHERE placeholder.
                    args.Add(id);
                    // In dry run, rows still count as updated and the transaction commits with
                    // nothing written.
                    if (!Dry()) Db.Exec(c, tx, sql, args.ToArray());
                    ok++;
                }
                tx.Commit();
            }
            msg = (Dry() ? "[演练模式] 未写库。" : "") + "价格恢复 <- " + src + "\r\n更新 " + ok + " 个商品 (" + string.Join(", ", use) + ")"
                + (missing > 0 ? "\r\n★ 本库没有的商品 " + missing + " 个 (跳过)" : "") + (bad > 0 ? "\r\n★ 价格读不懂的行 " + bad + " 个 (跳过)" : "");
            // Success means at least one update or nothing skipped, so an input with no data rows
            // also succeeds.
            return ok > 0 || missing + bad == 0;
        }

        /// 从博浩备份 (7z 包: STRU.XML + articulo.dat) 取价格写回。
        public static bool RestoreBritelix(string file, out string log)
        {
            string z = Find7z();
            if (z == null) { log = "找不到 7z 解压程序 (7za.exe)。请把 7za.exe 放到收银程序文件夹。"; return false; }
            string dir = Path.Combine(Path.GetTempPath(), "wkpos_price_" + Guid.NewGuid().ToString("N").Substring(0, 8));
            try
            {
                Directory.CreateDirectory(dir);
                // Only STRU.XML and articulo.dat are extracted, overwriting with -y, into a random
                // temp directory that finally removes.
                string o; int rc = Run(z, "x -y -o\"" + dir + "\" \"" + file + "\" STRU.XML articulo.dat", out o);
                string stru = Path.Combine(dir, "STRU.XML"), dat = Path.Combine(dir, "articulo.dat");
                if (!File.Exists(stru) || !File.Exists(dat)) { log = "解压失败或不是博浩备份 (包里没有 STRU.XML / articulo.dat)。7z exit=" + rc + " " + o; return false; }
                // The table's column list from STRU.XML serves as the header, so Apply finds
                // columns by their position in the data file.
                var t = BritelixFull.ParseStru(stru).Find(x => x.Name.Equals("articulo", StringComparison.OrdinalIgnoreCase));
                if (t == null) { log = "STRU.XML 里没有 articulo 表。"; return false; }
                Encoding enc = Encoding.UTF8;
                // The file is first strictly decoded as UTF-8. Any invalid byte sequence switches
                // reading to code page 936.
                try { new UTF8Encoding(false, true).GetString(File.ReadAllBytes(dat)); } catch (DecoderFallbackException) { enc = Encoding.GetEncoding(936); }
                var recs = new List<string[]>();
                using (var r = new StreamReader(dat, enc))
                {
                    List<string> rec;
                    while ((rec = ReadDumpRecord(r)) != null) recs.Add(rec.ToArray());
                }
                return Apply(t.Cols, recs, Path.GetFileName(file) + " (articulo.dat " + recs.Count + " 行)", out log);
            }
            catch (Exception e) { log = "恢复价格出错: " + e.Message; return false; }
            finally { try { Directory.Delete(dir, true); } catch { } }
        }

        /// 7z 解压程序: 程序目录 / PATH 里的 7za、7z, 再看 Program Files\7-Zip。找不到返回 null。
        public static string Find7z()
        {
            // A null ini key skips the ini lookup.
            string f = MysqlTools.Find(null, "7za", "7z");
            if (f != "") return f;
            string pf = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "7-Zip", "7z.exe");
            return File.Exists(pf) ? pf : null;
        }

        /// 运行外部程序, output = stdout + stderr, 返回退出码。
        public static int Run(string exe, string args, out string output)
        {
            // stdout is captured in memory and decoded as UTF-8, then stderr is appended.
            var ms = new MemoryStream(); string err;
            int rc = MysqlTools.Run(exe, args, null, null, ms, out err);
            output = (Encoding.UTF8.GetString(ms.ToArray()) + "\r\n" + err).Trim();
            return rc;
        }

        /// 读一条 LOAD DATA 格式的记录 (逗号分隔, 反斜杠转义, \r\n 结尾); \N 读成 null; 读完返回 null。
        public static List<string> ReadDumpRecord(StreamReader r)
        {
            // An empty stream returns null instead of a record with one empty field.
            if (r.Peek() < 0) return null;
            var rec = new List<string>(); var sb = new StringBuilder(); bool isNull = false;
            int ch;
            while ((ch = r.Read()) >= 0)
            {
                char c = (char)ch;
                // \N at the start of a field marks null. \n, \r, \t, \0, \b and \Z map to control
                // characters, and any other escaped char, such as a comma or backslash, is kept
                // literally. A backslash at end of stream is kept as it is.
                if (c == '\\' && r.Peek() >= 0)
                {
                    char e = (char)r.Read();
                    if (e == 'N' && sb.Length == 0) isNull = true;
                    else sb.Append(e == 'n' ? '\n' : e == 'r' ? '\r' : e == 't' ? '\t' : e == '0' ? '\0' : e == 'b' ? '\b' : e == 'Z' ? (char)26 : e);
                }
                else if (c == ',') { rec.Add(isNull ? null : sb.ToString()); sb.Clear(); isNull = false; }
                else if (c == '\r' && r.Peek() == '\n') { r.Read(); break; }
                else sb.Append(c);
            }
            rec.Add(isNull ? null : sb.ToString());
            return rec;
        }
    }
}
