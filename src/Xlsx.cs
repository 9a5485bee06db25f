/*
 * Reads sheet names and cell text from an .xlsx file by opening it as a zip archive and parsing
 * its XML parts directly. Sheets takes names in workbook order. Read loads the shared-string
 * table, picks a worksheet part by its position after sorting the parts by the number in their
 * file names, and returns each row element as a string array with cells placed at their column
 * positions. Sheets and Read order sheets differently, so an index from one matches the other only
 * when the file numbers follow workbook order.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Xml;

namespace FenlaLor
{
    // 纯代码读取 .xlsx (不依赖 COM/ClosedXML)
    internal static class Xlsx
    {
        public static string[] Sheets(string p)
        {
            var list = new List<string>();
            using (var z = ZipFile.OpenRead(p))
            {
                var wb = z.GetEntry("xl/workbook.xml");
                // With no workbook part the result is empty; a workbook that lists no sheets
                // instead gets the single name "Sheet1" below.
                if (wb == null) return new string[0];
                var doc = new XmlDocument(); using (var s = wb.Open()) doc.Load(s);
                var ns = new XmlNamespaceManager(doc.NameTable);
                ns.AddNamespace("m", "http://schemas.openxmlformats.org/spreadsheetml/2006/main");
                foreach (XmlNode n in doc.SelectNodes("//m:sheet", ns)) list.Add(n.Attributes["name"] != null ? n.Attributes["name"].Value : "Sheet");
            }
            if (list.Count == 0) list.Add("Sheet1");
            return list.ToArray();
        }

        public static List<string[]> Read(string p, int sheetIndex)
        {
            var shared = new Dictionary<int, string>();
            var rows = new List<string[]>();
            using (var z = ZipFile.OpenRead(p))
            {
                // shared strings
                var ss = z.GetEntry("xl/sharedStrings.xml");
                if (ss != null)
                {
                    var doc = new XmlDocument(); using (var s = ss.Open()) doc.Load(s);
                    // i counts every child of the root, matching the zero-based indexes that cells
                    // with t="s" refer to.
                    int i = 0;
                    foreach (XmlNode si in doc.DocumentElement.ChildNodes)
                    {
                        var sb = new System.Text.StringBuilder();
                        // All t descendants are joined, so rich-text runs come back as one plain
                        // string.
                        foreach (XmlNode t in si.SelectNodes(".//*[local-name()='t']")) sb.Append(t.InnerText);
                        shared[i++] = sb.ToString();
                    }
                }
                // find sheet file (按工作表顺序)
                var sheetFiles = new List<string>();
                foreach (var e in z.Entries) if (e.FullName.StartsWith("xl/worksheets/sheet") && e.FullName.EndsWith(".xml")) sheetFiles.Add(e.FullName);
                // Sorting by number puts sheet10.xml after sheet2.xml, which plain string order
                // would not. A name with no digits counts as 0.
                sheetFiles.Sort((a, b) => CompareSheetName(a, b));
                if (sheetIndex < 0 || sheetIndex >= sheetFiles.Count) return rows;
                var ws = new XmlDocument(); using (var s = z.GetEntry(sheetFiles[sheetIndex]).Open()) ws.Load(s);
                // Rows are taken in document order and their r attribute is ignored, so row i of
                // the result is the i-th row element, not spreadsheet row i+1.
                foreach (XmlNode rn in ws.SelectNodes("//*[local-name()='row']"))
                {
                    int maxIdx = 0;
                    var cells = new List<KeyValuePair<int, string>>();
                    foreach (XmlNode cn in rn.SelectNodes("*[local-name()='c']"))
                    {
                        // For example, "AB12" gives A=1, then 1*26+2=28, so index 27. A missing
                        // reference gives -1, and that cell is dropped below.
                        int idx = ColIndex(cn.Attributes["r"] != null ? cn.Attributes["r"].Value : "");
                        string t = cn.Attributes["t"] != null ? cn.Attributes["t"].Value : "";
                        string val = "";
                        var v = cn.SelectSingleNode("*[local-name()='v']");
                        var isn = cn.SelectSingleNode("*[local-name()='is']");
                        // A shared-string index that does not parse or is not in the table leaves
                        // the value "".
                        if (t == "s" && v != null) { int si; if (int.TryParse(v.InnerText, out si)) { string xs; if (shared.TryGetValue(si, out xs)) val = xs; } }
                        else if (t == "inlineStr" && isn != null)
                        { var sb = new System.Text.StringBuilder(); foreach (XmlNode tt in isn.SelectNodes(".//*[local-name()='t']")) sb.Append(tt.InnerText); val = sb.ToString(); }
                        else if (v != null) val = v.InnerText;
                        cells.Add(new KeyValuePair<int, string>(idx, val));
                        if (idx + 1 > maxIdx) maxIdx = idx + 1;
                    }
                    // The array spans up to the highest column seen, and gaps before it are filled
                    // with "". A row with no cells yields an empty array.
                    var arr = new string[maxIdx];
                    for (int i = 0; i < maxIdx; i++) arr[i] = "";
                    // When two cells share a column, the later one wins.
                    foreach (var kv in cells) if (kv.Key >= 0 && kv.Key < maxIdx) arr[kv.Key] = kv.Value;
                    rows.Add(arr);
                }
            }
            return rows;
        }

        private static int CompareSheetName(string a, string b)
        {
            int na = Num(a), nb = Num(b);
            return na.CompareTo(nb);
        }
        private static int Num(string s) { var sb = new System.Text.StringBuilder(); foreach (var ch in s) if (char.IsDigit(ch)) sb.Append(ch); int n; return int.TryParse(sb.ToString(), out n) ? n : 0; }

        private static int ColIndex(string cellRef)
        {
            int idx = 0;
            foreach (char ch in cellRef) { if (!char.IsLetter(ch)) break; idx = idx * 26 + (char.ToUpper(ch) - 'A' + 1); }
            return idx - 1;
        }
    }
}
