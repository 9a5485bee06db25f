/*
 * Restores a zipped database backup into MySQL. Run extracts the archive with 7z into a
 * timestamped temp folder and reads table definitions from STRU.XML via ParseStru. It pairs each
 * table with its .dat file and uses Inspect to pick a charset and count the expected rows. It then
 * builds a one-statement-per-line SQL script and pipes it to mysql.exe, comparing the per-table
 * COUNT(*) results that mysql prints back against those expected counts. Every path through Run
 * deletes the temp folder and the options file afterwards.
 */
using System;
using System.Net;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Management;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Data.Odbc;
using System.Drawing.Printing;
using System.Drawing.Text;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using QRCoder;
namespace FenlaLor;
public static class BritelixFull
{
    /// <summary>
    /// One table from the backup's structure file; DatFile stays empty when the archive holds no
    /// data file for it.
    /// </summary>
    public class Table
    {
        public string Name = "";
        public string CreateSql = "";
        public string DatFile = "";
        public string Charset = "utf8mb4";
        public List<string> Cols = new List<string>();
        public HashSet<string> Blob = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Rows counted in the .dat file by Inspect.
        /// </summary>
        public long Expected;
        /// <summary>
        /// Row count reported back by mysql; -1 means no count line arrived for this table.
        /// </summary>
        public long Got = -1;
    }
    /// <summary>
    /// Lazily captures each CreateSQL attribute; Singleline lets the statement span several lines.
    /// </summary>
    private static readonly Regex ReTable = new Regex("<Table\\s+CreateSQL=\"(.*?)\"", RegexOptions.Singleline);
    private static readonly Regex ReName = new Regex("CREATE\\s+TABLE\\s+(?:IF\\s+NOT\\s+EXISTS\\s+)?`?(\\w+)", RegexOptions.IgnoreCase);
    /// <summary>
    /// Captures the first word of a definition line as the name and the second as the type, e.g.
    /// "`pic` longblob," gives pic and longblob.
    /// </summary>
    private static readonly Regex ReCol = new Regex("^\\s*`?(\\w+)`?\\s+(\\w+)");
    /// <summary>
    /// Leading keywords that mark key, index or constraint lines rather than columns.
    /// </summary>
    private static readonly string[] NotCol = new string[9] { "PRIMARY", "KEY", "UNIQUE", "INDEX", "FULLTEXT", "CONSTRAINT", "SPATIAL", "FOREIGN", "CHECK" };
    /// <summary>
    /// Parses STRU.XML into tables, skipping any statement with no table name or no parenthesised
    /// body.
    /// </summary>
    public static List<Table> ParseStru(string xmlFile)
    {
        string a = File.ReadAllText(xmlFile, Encoding.UTF8);
        List<Table> list = new List<Table>();
        foreach (Match item in ReTable.Matches(a))
        {
            // The attribute text is HTML-entity encoded, so quotes and angle brackets must be
            // decoded before matching.
            string text = WebUtility.HtmlDecode(item.Groups[1].Value);
            Match match = ReName.Match(text);
            if (!match.Success)
            {
                continue;
            }
            // The body runs from the first '(' to the last ')', so table options after the closing
            // parenthesis are ignored.
            int num = text.IndexOf('(');
            int num2 = text.LastIndexOf(')');
            if (num < 0 || num2 <= num)
            {
                continue;
            }
            Table table = new Table
            {
                Name = match.Groups[1].Value,
                CreateSql = text
            };
            // Assumes one column or key definition per line; a line that fails ReCol is dropped.
            string[] array = text.Substring(num + 1, num2 - num - 1).Split('\n');
            foreach (string input in array)
            {
                Match match2 = ReCol.Match(input);
                if (match2.Success)
                {
                    string value = match2.Groups[1].Value;
                    string text2 = match2.Groups[2].Value.ToLowerInvariant();
                    if (Array.IndexOf(NotCol, value.ToUpperInvariant()) < 0)
                    {
                        table.Cols.Add(value);
                        // Any type ending in "blob" (blob, mediumblob, longblob) is loaded as
                        // base64 text and decoded in SQL.
                        if (text2.EndsWith("blob"))
                        {
                            table.Blob.Add(value);
                        }
                    }
                }
            }
            // Sorted case-insensitively, this order becomes the LOAD DATA column list, so the
            // fields in the .dat file are mapped to columns in this order.
            table.Cols.Sort((string x, string y) => string.CompareOrdinal(x.ToLowerInvariant(), y.ToLowerInvariant()));
            list.Add(table);
        }
        return list;
    }
    /// <summary>
    /// Sets the table's Charset and Expected row count from its .dat file.
    /// </summary>
    private static void Inspect(Table t)
    {
        bool flag = true;
        try
        {
            // A strict decode of the whole file; any invalid UTF-8 byte throws, and the file is
            // then read as GBK (code page 936).
            _ = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true).GetString(File.ReadAllBytes(t.DatFile));
        }
        catch (DecoderFallbackException)
        {
            flag = false;
        }
        t.Charset = (flag ? "utf8mb4" : "gbk");
        Encoding encoding = (flag ? Encoding.UTF8 : Encoding.GetEncoding(936));
        long num = 0L;
        using (StreamReader input = new StreamReader(t.DatFile, encoding))
        {
            List<string> list;
            while ((list = PriceBak.ReadDumpRecord(input)) != null)
            {
                // A record that is a single empty field is a blank line and is not counted.
                if (list.Count != 1 || list[0].Length != 0)
                {
                    num++;
                }
            }
        }
        t.Expected = num;
    }
    /// <summary>
    /// Wraps an identifier in backticks after removing any backticks inside it.
    /// </summary>
    private static string Q(string id)
    {
        return "`" + id.Replace("`", "") + "`";
    }
    /// <summary>
    /// Returns true only when every table's count matches, mysql reported no errors, and the
    /// articulo table, if present, loaded a matching non-zero count; summary always receives a
    /// message.
    /// </summary>
    public static bool Run(string file, BackupDb info, Action<int, int, string> progress, Action<string> log, out string summary)
    {
        StringBuilder sqlBuf = new StringBuilder();
        List<string> lineTable = new List<string>();
        string text = Path.Combine(Path.GetTempPath(), "wkpos_britelix_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"));
        // Options-file path; stays empty until written, and is handed to TryDelete in finally
        // either way.
        string text2 = "";
        summary = "";
        try
        {
            string text3 = PriceBak.Find7z();
            if (text3 == null)
            {
                summary = "找不到 7z 解压程序 (7za.exe)。请把 7za.exe 放到收银程序文件夹。";
                return false;
            }
            if (MysqlTools.Client() == "")
            {
                summary = "找不到 mysql.exe, 无法导入。";
                return false;
            }
            progress(0, 0, "正在解压备份…");
            Directory.CreateDirectory(text);
            string lines;
            // Success is judged by STRU.XML existing afterwards, not by the 7z exit code, which
            // only appears in the error text.
            int num = PriceBak.Run(text3, "x -y -o\"" + text + "\" \"" + file + "\"", out lines);
            string text4 = Path.Combine(text, "STRU.XML");
            if (!File.Exists(text4))
            {
                summary = "解压失败或不是博浩备份 (包里没有 STRU.XML)。7z exit=" + num + " " + lines;
                return false;
            }
            List<Table> list = ParseStru(text4);
            List<Table> list2 = new List<Table>();
            foreach (Table item in list)
            {
                string text5 = Path.Combine(text, item.Name + ".dat");
                if (File.Exists(text5))
                {
                    item.DatFile = text5;
                    list2.Add(item);
                }
            }
            if (list2.Count == 0)
            {
                summary = "备份里没有任何表数据 (.dat)。";
                return false;
            }
            log("备份里有 " + list.Count + " 张表结构, " + list2.Count + " 张表数据。");
            for (int i = 0; i < list2.Count; i++)
            {
                progress(i, list2.Count, "正在检查 " + list2[i].Name + " …");
                Inspect(list2[i]);
            }
            long num2 = 0L;
            foreach (Table item2 in list2)
            {
                num2 += item2.Expected;
            }
            log("共 " + num2 + " 行数据, 开始导入…");
            string text7;
            // Each emitted statement becomes exactly one script line, and lineTable records its
            // table at the same index, so mysql's "at line N" maps to lineTable[N-1].
            Action<string, string> emit = delegate(string sql, string tbl)
            {
                sqlBuf.Append(sql).Append('\n');
                lineTable.Add(tbl);
            };
            // Saves the server's global local_infile setting so the last statement can restore it.
            emit("SET @wk_old_li=@@GLOBAL.local_infile;", "");
            emit("SET GLOBAL local_infile=1;", "");
            emit("SET @all_triggers_disable=1;", "");
            emit("SET SESSION sql_mode='';", "");
            emit("SET SESSION foreign_key_checks=0;", "");
            emit("SET SESSION unique_checks=0;", "");
            // Tables with no data file are only created, ahead of the data tables.
            foreach (Table item3 in list)
            {
                if (item3.DatFile == "")
                {
                    // Newlines are flattened so the statement stays on one script line and the
                    // line-to-table mapping holds.
                    emit(item3.CreateSql.Replace("\r", " ").Replace("\n", " ") + ";", item3.Name);
                }
            }
            foreach (Table item4 in list2)
            {
                emit(item4.CreateSql.Replace("\r", " ").Replace("\n", " ") + ";", item4.Name);
                // The table is emptied before loading, so a restore replaces its rows rather than
                // appending to them.
                emit("TRUNCATE TABLE " + Q(item4.Name) + ";", item4.Name);
                if (item4.Expected > 0)
                {
                    List<string> list3 = new List<string>();
                    List<string> list4 = new List<string>();
                    foreach (string col in item4.Cols)
                    {
                        // Blob fields go into a user variable and are decoded into the column in
                        // the SET clause, e.g. Cols [id, pic] gives (`id`,@b_pic) SET
                        // `pic`=FROM_BASE64(@b_pic).
                        if (item4.Blob.Contains(col))
                        {
                            list3.Add("@b_" + col);
                            list4.Add(Q(col) + "=FROM_BASE64(@b_" + col + ")");
                        }
                        else
                        {
                            list3.Add(Q(col));
                        }
                    }
                    // Forward slashes avoid backslash escaping inside the SQL string literal, and
                    // single quotes are escaped for the same literal.
                    string text6 = item4.DatFile.Replace('\\', '/').Replace("'", "\\'");
                    emit("LOAD DATA LOCAL INFILE '" + text6 + "' INTO TABLE " + Q(item4.Name) + " CHARACTER SET " + item4.Charset + " FIELDS TERMINATED BY ',' ESCAPED BY '\\\\' LINES TERMINATED BY '\\r\\n' (" + string.Join(",", list3) + ")" + ((list4.Count > 0) ? (" SET " + string.Join(",", list4)) : "") + ";", item4.Name);
                }
                // With -N -B mysql prints this as "#T<tab>name<tab>count", which the output
                // handler turns into Got and progress.
                emit("SELECT '#T', '" + item4.Name + "', COUNT(*) FROM " + Q(item4.Name) + ";", item4.Name);
            }
            emit("SET GLOBAL local_infile=@wk_old_li;", "");
            // A copy of the script is written to the temp folder; the same text is piped to mysql
            // below and removed with the folder in finally.
            File.WriteAllText(text7 = Path.Combine(text, "_restore.sql"), sqlBuf.ToString(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            text2 = MysqlTools.WriteCnf(info, "utf8mb4");
            // Case-insensitive, so a table name echoed by mysql in different case still finds its
            // table.
            Dictionary<string, Table> dictionary = new Dictionary<string, Table>(StringComparer.OrdinalIgnoreCase);
            {
                foreach (Table item5 in list2)
                {
                    dictionary[item5.Name] = item5;
                }
                int done = 0;
                List<string> errs = new List<string>();
                // --force keeps mysql running after a failed statement, so later tables still load
                // and every error reaches stderr.
                ProcessStartInfo startInfo = new ProcessStartInfo(MysqlTools.Client(), "--defaults-extra-file=\"" + text2 + "\" --local-infile=1 --force -N -B --default-character-set=utf8mb4 \"" + info.DbName + "\"");
                startInfo.UseShellExecute = false;
                startInfo.CreateNoWindow = true;
                startInfo.RedirectStandardInput = true;
                startInfo.RedirectStandardOutput = true;
                startInfo.RedirectStandardError = true;
                startInfo.StandardOutputEncoding = Encoding.UTF8;
                startInfo.StandardErrorEncoding = Encoding.UTF8;
                using (Process process = new Process())
                {
                    process.StartInfo = startInfo;
                    process.OutputDataReceived += delegate (object s, DataReceivedEventArgs e)
                    {
                        if (e.Data != null)
                        {
                            // Only lines of exactly three tab-separated fields starting with "#T"
                            // are counts; other output is ignored.
                            string[] array3 = e.Data.Split('\t');
                            if (array3.Length == 3 && array3[0] == "#T")
                            {
                                if (dictionary.TryGetValue(array3[1], out var value) && long.TryParse(array3[2], out var result))
                                {
                                    value.Got = result;
                                }
                                // done counts every marker line, even one whose name or number
                                // could not be matched.
                                int num5 = done;
                                done = num5 + 1;
                                progress(done, list2.Count, "已导入 " + done + " / " + list2.Count + " 张表 (" + array3[1] + ")");
                            }
                        }
                    };
                    process.ErrorDataReceived += delegate (object s, DataReceivedEventArgs e)
                    {
                        // Lines containing "insecure" are dropped, so the client's
                        // password-on-command-line style warning is not counted as an error.
                        if (e.Data != null && e.Data.IndexOf("insecure", StringComparison.OrdinalIgnoreCase) < 0)
                        {
                            string text8 = e.Data;
                            Match match = Regex.Match(text8, "at line (\\d+)");
                            // Prefixes the error with its table name when the reported line falls
                            // inside the script and belongs to a table statement.
                            if (match.Success && int.TryParse(match.Groups[1].Value, out var result2) && result2 >= 1 && result2 <= lineTable.Count && lineTable[result2 - 1] != "")
                            {
                                text8 = "[" + lineTable[result2 - 1] + "] " + text8;
                            }
                            // The handler runs on a reader thread while the main thread later
                            // reads errs, so access is locked.
                            lock (errs)
                            {
                                errs.Add(text8);
                            }
                        }
                    };
                    process.Start();
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();
                    try
                    {
                        // Raw UTF-8 bytes without a BOM go straight to the base stream, bypassing
                        // the writer's own encoding.
                        byte[] sqlBytes = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetBytes(sqlBuf.ToString());
                        process.StandardInput.BaseStream.Write(sqlBytes, 0, sqlBytes.Length);
                        process.StandardInput.Close();
                    }
                    catch (IOException)
                    {
                    }
                    process.WaitForExit();
                    // No count line at all plus a non-zero exit is treated as failure to connect,
                    // before any statement took effect.
                    if (done == 0 && process.ExitCode != 0)
                    {
                        string text9;
                        lock (errs)
                        {
                            text9 = ((errs.Count > 0) ? errs[0] : "");
                        }
                        summary = "连接数据库导入失败 (mysql exit=" + process.ExitCode + "): " + text9 + "\r\n数据库没有被修改。";
                        foreach (string item6 in errs)
                        {
                            log("✘ " + item6);
                        }
                        return false;
                    }
                }
                long num3 = 0L;
                List<string> list5 = new List<string>();
                foreach (Table item7 in list2)
                {
                    if (item7.Got >= 0)
                    {
                        num3 += item7.Got;
                    }
                    // A table with Expected 120 and Got 118, or Got -1, is listed as a mismatch.
                    if (item7.Got != item7.Expected)
                    {
                        list5.Add(item7.Name + " (备份 " + item7.Expected + ", 导入 " + ((item7.Got < 0) ? "失败" : item7.Got.ToString()) + ")");
                    }
                }
                foreach (string item8 in errs)
                {
                    log("✘ " + item8);
                }
                foreach (string item9 in list5)
                {
                    log("⚠ 行数不符: " + item9);
                }
                // articulo gets extra reporting and decides the result on its own; it is null when
                // that table had no data file.
                dictionary.TryGetValue("articulo", out var value2);
                summary = "导入 " + (list2.Count - list5.Count) + " / " + list2.Count + " 张表, 共 " + num3 + " 行" + ((value2 != null) ? ("; 商品 " + Math.Max(0L, value2.Got) + " 个") : "") + ((list5.Count > 0) ? ("; " + list5.Count + " 张表行数不符 (见日志)") : "") + ((errs.Count > 0) ? ("; " + errs.Count + " 条错误 (见日志)") : "");
                // When present, articulo must load at least one row and match its expected count.
                bool result3 = value2 == null || (value2.Got > 0 && value2.Got == value2.Expected);
                return list5.Count == 0 && errs.Count == 0 && result3;
            }
        }
        catch (Exception ex)
        {
            summary = "恢复出错: " + ex.Message;
            return false;
        }
        finally
        {
            // Removes the options file written by WriteCnf; runs on every return path, including
            // early ones where the path is still empty.
            MysqlTools.TryDelete(text2);
            try
            {
                // Cleanup failures are ignored so they cannot replace the result or summary
                // already set.
                if (Directory.Exists(text))
                {
                    Directory.Delete(text, recursive: true);
                }
            }
            catch
            {
            }
        }
    }
}
