using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Text.RegularExpressions;

namespace FenlaLor
{
    // 商品图片入库: 文件名 → 候选键 → 按条码/货号匹配商品 → 统一成 JPEG → 写 dibujo / articulodibujo / articulo.DibujoID
    internal static class ImgImp
    {
        static readonly string[] Exts = { ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".webp", ".tif", ".tiff" };
        const int MaxSide = 800;   // 收银端/PDA 只显示小图, 长边超过就缩

        public static bool IsImage(string path)
        {
            return Array.IndexOf(Exts, Path.GetExtension(path ?? "").ToLowerInvariant()) >= 0;
        }

        /// <summary>一个文件名 (或条码/货号) 可能代表的键, 最可信的在前:
        /// 整个主名 → 去掉副本后缀「 (2)」「_2」 → 按空白/下划线/逗号拆开的各段 → 其中 8 位以上的数字串 (条码)。</summary>
        public static List<string> Candidates(string nameOrCode)
        {
            var list = new List<string>();
            string s = (nameOrCode ?? "").Trim();
            if (IsImage(s)) s = Path.GetFileNameWithoutExtension(s).Trim();
            Action<string> add = k => { k = (k ?? "").Trim(); if (k != "" && !list.Contains(k)) list.Add(k); };
            add(s);
            string core = Regex.Replace(s, @"(\s*\(\d+\)|_\d{1,2})$", "");
            add(core);
            foreach (string part in core.Split(new[] { ' ', '\t', '\n', '\r', '_', ',', ';' }, StringSplitOptions.RemoveEmptyEntries)) add(part);
            foreach (Match m in Regex.Matches(core, @"\d{8,}")) add(m.Value);
            return list;
        }

        /// <summary>读图, 透明底铺白, 长边缩到 800 以内, 存成 JPEG。w/h 是存下去的尺寸。</summary>
        public static byte[] Normalize(string file, out int w, out int h)
        {
            using (var ms = new MemoryStream(File.ReadAllBytes(file)))
            using (var src = Image.FromStream(ms))
            {
                w = src.Width; h = src.Height;
                if (w <= 0 || h <= 0) throw new Exception("空图片");
                double k = Math.Min(1.0, (double)MaxSide / Math.Max(w, h));
                if (k == 1.0 && src.RawFormat.Guid == ImageFormat.Jpeg.Guid) return ms.ToArray();   // 已是不大的 JPEG: 原样存, 再导入时 MD5 不变
                w = Math.Max(1, (int)Math.Round(w * k)); h = Math.Max(1, (int)Math.Round(h * k));
                using (var bmp = new Bitmap(w, h, PixelFormat.Format24bppRgb))
                {
                    using (var g = Graphics.FromImage(bmp))
                    {
                        g.Clear(Color.White);
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        g.DrawImage(src, 0, 0, w, h);
                    }
                    var enc = Array.Find(ImageCodecInfo.GetImageEncoders(), e => e.FormatID == ImageFormat.Jpeg.Guid);
                    var ps = new EncoderParameters(1);
                    ps.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 85L);
                    using (var o = new MemoryStream()) { bmp.Save(o, enc, ps); return o.ToArray(); }
                }
            }
        }

        /// <summary>把一张 JPEG 设为商品 aid 的图。
        /// 返回 0 = 已是这张图 (不动), &lt;0 = 出错 (msg 说明), 1 = 新增, 2 = 替换原图。
        /// dibujoId = 新图的 DibujoID; undoSql = 恢复原图指针、删掉新行的语句。</summary>
        public static int ImportOne(string aid, byte[] img, out string msg, out long dibujoId, out List<string> undoSql)
        {
            msg = ""; dibujoId = 0; undoSql = new List<string>();
            try
            {
                if (string.IsNullOrEmpty(aid) || img == null || img.Length == 0) { msg = "没有商品编号或图片"; return -1; }
                string md5;
                using (var m = System.Security.Cryptography.MD5.Create()) md5 = BitConverter.ToString(m.ComputeHash(img)).Replace("-", "").ToLowerInvariant();
                using (var c = Db.Open())
                {
                    string cur = Scalar(c, "SELECT CONVERT(DibujoID,CHAR) FROM articulo WHERE ArticuloID=? LIMIT 1", aid);
                    if (cur == "") { msg = "库里没有商品 " + aid; return -1; }
                    long old = long.Parse(cur);
                    if (old > 0 && Scalar(c, "SELECT CONVERT(DibujoID,CHAR) FROM articulodibujo WHERE ArticuloID=? AND DibujoMD5=? LIMIT 1", aid, md5) == cur)
                    { dibujoId = old; return 0; }
                    using (var tx = c.BeginTransaction())
                    {
                        Db.Exec(c, tx, "INSERT INTO dibujo (Dibujo) VALUES (?)", img);
                        dibujoId = long.Parse(Db.TxText(c, tx, "SELECT LAST_INSERT_ID()"));
                        Db.Exec(c, tx, "REPLACE INTO articulodibujo (ArticuloID, DibujoMD5, DibujoID, OrdenNo) VALUES (?, ?, ?, 0)", aid, md5, dibujoId);
                        Db.Exec(c, tx, "UPDATE articulo SET DibujoID=? WHERE ArticuloID=?", dibujoId, aid);
                        tx.Commit();
                    }
                    string a = aid.Replace("\\", "\\\\").Replace("'", "''");
                    undoSql.Add("UPDATE articulo SET DibujoID=" + old + " WHERE ArticuloID='" + a + "';");
                    undoSql.Add("DELETE FROM articulodibujo WHERE ArticuloID='" + a + "' AND DibujoID=" + dibujoId + ";");
                    undoSql.Add("DELETE FROM dibujo WHERE DibujoID=" + dibujoId + ";");
                    msg = (old > 0 ? "替换 " : "新增 ") + dibujoId;
                    return old > 0 ? 2 : 1;
                }
            }
            catch (Exception ex) { msg = ex.Message; return -1; }
        }

        /// <summary>条码 → 货号, 货号 → 货号, 货号 → 商品名 (中文名优先)。键不分大小写。</summary>
        public static void LoadIndex(out Dictionary<string, string> byBarcode, out Dictionary<string, string> byCode, out Dictionary<string, string> aidToName)
        {
            byBarcode = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            byCode = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            aidToName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var r in Db.Rows("SELECT ArticuloID, CodigoBarra, NombreCN, NombreES FROM articulo", 4))
            {
                string aid = r[0].Trim(), bc = r[1].Trim();
                if (aid == "") continue;
                byCode[aid] = aid;
                if (bc != "" && !byBarcode.ContainsKey(bc)) byBarcode[bc] = aid;
                aidToName[aid] = r[2].Trim() != "" ? r[2].Trim() : r[3].Trim();
            }
        }

        /// <summary>按候选顺序找: 每个候选先比条码, 再比货号; 都不中再用主名补/去前导 0 比条码 (UPC-A 与 EAN-13)。
        /// 返回 {货号, "barcode"/"code", 对上的文字}, 找不到返回 null。</summary>
        public static string[] Match(List<string> candidates, Dictionary<string, string> byBarcode, Dictionary<string, string> byCode, string stem)
        {
            string aid;
            foreach (string k in candidates)
            {
                if (byBarcode.TryGetValue(k, out aid)) return new[] { aid, "barcode", k };
                if (byCode.TryGetValue(k, out aid)) return new[] { aid, "code", k };
            }
            string s = (stem ?? "").Trim();
            if (Regex.IsMatch(s, @"^\d{8,}$"))
                foreach (string k in new[] { "0" + s, s.TrimStart('0') })
                    if (byBarcode.TryGetValue(k, out aid)) return new[] { aid, "barcode", k };
            return null;
        }

        /// <summary>hipospda.Photo: "1" 开, "0" 关, 读不到返回 ""。</summary>
        public static string PhotoSwitch()
        {
            try { return Db.Text("SELECT IFNULL(Photo,'') FROM hipospda WHERE id=0 LIMIT 1").Trim(); }
            catch { return ""; }
        }

        static string Scalar(OdbcConnection c, string sql, params object[] args)
        {
            using (var cmd = new OdbcCommand(sql, c))
            {
                foreach (var a in args) cmd.Parameters.AddWithValue("?", a);
                object o = cmd.ExecuteScalar();
                return (o == null || o is DBNull) ? "" : Convert.ToString(o);
            }
        }
    }
}
