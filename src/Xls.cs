/*
 * Reads order tables into lists of string rows, choosing the parser from the file's bytes rather
 * than its extension. A file starting with the OLE2 signature goes to Biff8. Anything else is
 * decoded to text by Decode, then parsed as HTML table markup if it starts with '<', otherwise as
 * delimited lines. Sheets and Dump use the same detection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace FenlaLor
{
    // 读订单表：.xls（OLE2 / BIFF8）/ .html（很多电商把订单导成网页型的表格）/ .csv / .txt 都试
    internal static class Xls
    {
        /// <summary>
        /// Requires more than eight bytes and compares the first eight with the compound-document
        /// signature.
        /// </summary>
        public static bool IsOle2(byte[] b) { return b.Length > 8 && b[0] == 0xD0 && b[1] == 0xCF && b[2] == 0x11 && b[3] == 0xE0 && b[4] == 0xA1 && b[5] == 0xB1 && b[6] == 0x1A && b[7] == 0xE1; }

        public static string[] Sheets(string p)
        {
            // Any read or parse failure, and every non-OLE2 file, yields the single name "Sheet1",
            // matching the one table that Read returns for text formats.
            try
            {
                byte[] b = File.ReadAllBytes(p);
                if (IsOle2(b)) return Biff8.Sheets(b);
            }
            catch { }
            return new string[] { "Sheet1" };
        }

        public static List<string[]> Read(string p, int sheetIndex)
        {
            // Unlike Sheets, Read lets file errors propagate to the caller, and sheetIndex matters
            // only for OLE2 files.
            byte[] b = File.ReadAllBytes(p);
            if (IsOle2(b)) return Biff8.Read(b, sheetIndex);          // 真正的 .xls（BIFF8）
            string t = Decode(b);
            // Leading whitespace is ignored, so markup that starts after blank lines is still
            // parsed as HTML.
            if (t.TrimStart().StartsWith("<")) return Html(t);        // 网页型表格（.xls / .html 都可能）
            return Delim(t);                                          // CSV / TSV / TXT
        }

        // 调试用转储：文件概况与前 15 行
        public static string Dump(string p)
        {
            StringBuilder sb = new StringBuilder();
            byte[] b = File.ReadAllBytes(p);
            sb.AppendLine("bytes=" + b.Length + " ole2=" + IsOle2(b));
            string[] sh = Sheets(p);
            sb.AppendLine("sheets(" + sh.Length + ")=" + string.Join(",", sh));
            List<string[]> rs = Read(p, 0);
            sb.AppendLine("rows=" + rs.Count);
            for (int i = 0; i < rs.Count && i < 15; i++) sb.AppendLine("[" + i + "] " + string.Join(" | ", rs[i]));
            return sb.ToString();
        }

        // 编码：UTF-8(带 BOM) → UTF-16 → UTF-8 试验 → 936 → UTF-8。
        public static string Decode(byte[] b)
        {
            if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF) return Encoding.UTF8.GetString(b, 3, b.Length - 3);
            if (b.Length >= 2 && b[0] == 0xFF && b[1] == 0xFE) return Encoding.Unicode.GetString(b, 2, b.Length - 2);
            if (b.Length >= 2 && b[0] == 0xFE && b[1] == 0xFF) return Encoding.BigEndianUnicode.GetString(b, 2, b.Length - 2);
            // The strict decoder throws on any invalid byte sequence, so GBK text falls through to
            // code page 936. The final lenient UTF-8 decode runs only if that code page can't be
            // loaded.
            try { return new UTF8Encoding(false, true).GetString(b); } catch { }
            try { return Encoding.GetEncoding(936).GetString(b); } catch { }
            return Encoding.UTF8.GetString(b);
        }

        // ------------------------------------------------------------- HTML 表格
        static List<string[]> Html(string s)
        {
            List<string[]> rows = new List<string[]>();
            int p = 0;
            while (p < s.Length)
            {
                // Each span from <tr up to </tr becomes one row. Setting p just past the start of
                // </tr makes the next search begin after it. A missing </tr takes the rest of the
                // text as the last row.
                int tr = Idx(s, "<tr", p);
                if (tr < 0) break;
                int trEnd = Idx(s, "</tr", tr);
                string row = trEnd < 0 ? s.Substring(tr) : s.Substring(tr, trEnd - tr);
                p = trEnd < 0 ? s.Length : trEnd + 1;
                List<string> cells = new List<string>();
                int q = 0;
                while (q < row.Length)
                {
                    // Whichever of <td and <th comes first starts the next cell. tag holds its two
                    // letters, so end + 4 skips "</td" or "</th". A cell without a closing tag
                    // yields "" and ends the row, and rows with no cells are dropped.
                    int td = Idx(row, "<td", q), th = Idx(row, "<th", q);
                    int next = td < 0 ? th : (th < 0 ? td : Math.Min(td, th));
                    if (next < 0) break;
                    int gt = row.IndexOf('>', next);
                    if (gt < 0) break;
                    string tag = row.Substring(next + 1, 2).ToLower();
                    int end = Idx(row, "</" + tag, gt);
                    string inner = end < 0 ? "" : row.Substring(gt + 1, end - gt - 1);
                    cells.Add(Txt(inner));
                    q = end < 0 ? row.Length : end + 4;
                }
                if (cells.Count > 0) rows.Add(cells.ToArray());
            }
            return rows;
        }

        static int Idx(string s, string t, int from) { if (from < 0) from = 0; return s.IndexOf(t, from, StringComparison.OrdinalIgnoreCase); }

        /// <summary>
        /// Removes everything between '&lt;' and '&gt;', decodes a few entities and trims. When
        /// nothing is left, the first value="…" or value='…' in the markup is used instead; for
        /// example, &lt;input value="12"&gt; gives "12".
        /// </summary>
        static string Txt(string h)
        {
            StringBuilder sb = new StringBuilder();
            bool tag = false;
            for (int i = 0; i < h.Length; i++)
            {
                char c = h[i];
                if (c == '<') { tag = true; continue; }
                if (c == '>') { tag = false; continue; }
                if (!tag) sb.Append(c);
            }
            string s = Ent(sb.ToString()).Trim();
            if (s == "")
            {   // 输入框等取不出文字时：读 value="…"
                int vp = Idx(h, "value=", 0);
                if (vp >= 0)
                {
                    int q = vp + 6;
                    if (q < h.Length && (h[q] == '"' || h[q] == '\'')) { char qc = h[q]; int qe = h.IndexOf(qc, q + 1); if (qe > q) s = Ent(h.Substring(q + 1, qe - q - 1)).Trim(); }
                }
            }
            return s;
        }

        /// <summary>
        /// Only these six entities are decoded, and any others stay as written.
        /// </summary>
        static string Ent(string x) { return x.Replace("&nbsp;", " ").Replace("&amp;", "&").Replace("&lt;", "<").Replace("&gt;", ">").Replace("&quot;", "\"").Replace("&#39;", "'"); }

        // ------------------------------------------------------------- 逗号 / 分号 / 制表符
        static List<string[]> Delim(string txt)
        {
            List<string[]> rows = new List<string[]>();
            // Line endings are normalised so that \r\n, \r and \n all split lines, and blank lines
            // are skipped.
            foreach (string ln in txt.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n'))
            {
                if (ln.Trim() == "") continue;
                // Decided line by line: a tab makes the line tab-separated, semicolons are used
                // only when the line has no comma, and everything else goes through CsvLine. Lines
                // of one file can therefore split differently.
                if (ln.IndexOf('\t') >= 0) { rows.Add(ln.Split('\t')); continue; }
                if (ln.IndexOf(',') < 0 && ln.IndexOf(';') >= 0) { rows.Add(ln.Split(';')); continue; }
                rows.Add(CsvLine(ln));
            }
            return rows;
        }

        /// <summary>
        /// A quote switches to quoted mode, where commas are kept and "" yields one quote; for
        /// example, a,"b,""c""" gives a and b,"c". The last field is always added, so "a," gives
        /// two fields.
        /// </summary>
        static string[] CsvLine(string ln)
        {
            List<string> f = new List<string>();
            StringBuilder cur = new StringBuilder();
            bool q = false;
            for (int i = 0; i < ln.Length; i++)
            {
                char c = ln[i];
                if (q)
                {
                    if (c == '"') { if (i + 1 < ln.Length && ln[i + 1] == '"') { cur.Append('"'); i++; } else q = false; }
                    else cur.Append(c);
                }
                else if (c == '"') q = true;
                else if (c == ',') { f.Add(cur.ToString()); cur.Length = 0; }
                else cur.Append(c);
            }
            f.Add(cur.ToString());
            return f.ToArray();
        }
    }
}
