using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using ExcelDataReader;

namespace FenlaLor
{
    // 真正的 .xls (OLE2 / BIFF8) 读取: 交给 ExcelDataReader, 每行一个 string[], 空行也占位 (行号和表格一致)
    internal static class Biff8
    {
        public static string[] Sheets(byte[] b)
        {
            var names = new List<string>();
            using (var r = ExcelReaderFactory.CreateBinaryReader(new MemoryStream(b)))
                do names.Add(r.Name); while (r.NextResult());
            return names.ToArray();
        }

        public static List<string[]> Read(byte[] b, int sheet)
        {
            var rows = new List<string[]>();
            using (var r = ExcelReaderFactory.CreateBinaryReader(new MemoryStream(b)))
            {
                for (int i = 0; i < sheet; i++) if (!r.NextResult()) return rows;
                while (r.Read())
                {
                    var row = new string[r.FieldCount];
                    for (int c = 0; c < row.Length; c++) row[c] = Str(r.GetValue(c));
                    int n = row.Length; while (n > 0 && row[n - 1] == "") n--;   // 去掉行尾的空格子, 和 Xlsx.Read 一样
                    if (n < row.Length) Array.Resize(ref row, n);
                    rows.Add(row);
                }
            }
            return rows;
        }

        static string Str(object v)
        {
            if (v == null) return "";
            if (v is DateTime d) return d.ToString(d.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }
    }
}
