using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;

namespace FenlaLor
{
    // 导出商品图片: 每个带图商品写一张 <条码, 没有就货号>.jpg, 再打一个 zip —— 别的店用「导入商品图片」直接导入
    internal static class ImgExp
    {
        /// <summary>limit = 最多导出几张 (0 = 全部); zip = 是否同时打包。report = 给店员看的结果。返回导出张数。</summary>
        public static int Export(string dir, int limit, bool zip, out string report)
        {
            Directory.CreateDirectory(dir);
            var written = new List<string>();
            int skipped = 0;
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var c = Db.Open())
            using (var cmd = new OdbcCommand("SELECT a.ArticuloID, a.CodigoBarra, d.Dibujo FROM articulo a JOIN dibujo d ON d.DibujoID=a.DibujoID WHERE a.DibujoID>0 ORDER BY a.ArticuloID", c))
            using (var r = cmd.ExecuteReader())
            {
                while (r.Read() && (limit <= 0 || written.Count < limit))
                {
                    string aid = r.IsDBNull(0) ? "" : r.GetString(0).Trim(), bc = r.IsDBNull(1) ? "" : r.GetString(1).Trim();
                    byte[] img = r.IsDBNull(2) ? null : (byte[])r.GetValue(2);
                    string name = Safe(bc != "" && !used.Contains(bc) ? bc : aid);
                    if (img == null || img.Length == 0 || name == "" || !used.Add(name)) { skipped++; continue; }
                    string fp = Path.Combine(dir, name + ".jpg");
                    try
                    {
                        if (img.Length > 2 && img[0] == 0xFF && img[1] == 0xD8) File.WriteAllBytes(fp, img);
                        else using (var ms = new MemoryStream(img)) using (var im = Image.FromStream(ms)) im.Save(fp, ImageFormat.Jpeg);   // 旧数据可能是 png/bmp
                        written.Add(fp);
                    }
                    catch { skipped++; }
                }
            }
            string zp = "";
            if (zip && written.Count > 0)
            {
                zp = Path.Combine(dir, "商品图片_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".zip");
                using (var z = ZipFile.Open(zp, ZipArchiveMode.Create))
                    foreach (string f in written) z.CreateEntryFromFile(f, Path.GetFileName(f));
            }
            report = "已导出 " + written.Count + " 张图片到 " + dir + (skipped > 0 ? " (跳过 " + skipped + " 个: 图坏了或重名)" : "") + (zp != "" ? "\r\n压缩包: " + zp : "");
            return written.Count;
        }

        static string Safe(string s)
        {
            foreach (char ch in Path.GetInvalidFileNameChars()) s = s.Replace(ch, '_');
            return s.Trim();
        }
    }
}
