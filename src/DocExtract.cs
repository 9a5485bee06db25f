using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml;
using PdfPigDocument = UglyToad.PdfPig.PdfDocument;

namespace FenlaLor
{
    // 从 xlsx/xlsm/xls/pdf/zip/rar/7z 里取出内嵌图片, 写进 outDir。
    // 表格里的图按所在行命名: RowKeyProvider(表格行号, 从 0 起) 给出该行的键 (条码\n货号);
    // 没有行号可用 (pdf, 未锚定的图) 时按顺序: OrderedKeyProvider(第 n 张) 给键; 都没有就用原名。
    // 多个键用空格连起来做文件名, ImgImp.Candidates 会再拆开。压缩包里的图保留自己的文件名。
    internal static class DocExtract
    {
        public static Func<int, string> RowKeyProvider;
        public static Func<int, string> OrderedKeyProvider;

        public static void ExtractImages(string src, string outDir, out string log)
        {
            Directory.CreateDirectory(outDir);
            string ext = Path.GetExtension(src).ToLowerInvariant();
            // 每张图: {行号 (-1 = 不知道), 原名, 字节}
            var imgs = new List<Tuple<int, string, byte[]>>();
            int n = 0, byRow = 0, byOrder = 0;
            try
            {
                if (ext == ".xlsx" || ext == ".xlsm") Xlsx(src, imgs);
                else if (ext == ".xls") XlsBiff(src, imgs);
                else if (ext == ".pdf") Pdf(src, imgs);
                else if (ext == ".zip" || ext == ".rar" || ext == ".7z") { n = Archive(src, ext, outDir, out log); return; }
                else { log = "不支持的文件类型: " + ext; return; }
                for (int i = 0; i < imgs.Count; i++)
                {
                    var im = imgs[i];
                    string key = im.Item1 >= 0 && RowKeyProvider != null ? RowKeyProvider(im.Item1) : null;
                    if (!string.IsNullOrEmpty(key)) byRow++;
                    else if (OrderedKeyProvider != null && !string.IsNullOrEmpty(key = OrderedKeyProvider(i))) byOrder++;
                    else key = Path.GetFileNameWithoutExtension(im.Item2);
                    string x = Path.GetExtension(im.Item2);
                    File.WriteAllBytes(Free(outDir, Safe(key.Replace('\n', ' ')), x != "" ? x : Ext(im.Item3)), im.Item3);
                    n++;
                }
                log = Path.GetFileName(src) + ": 提取 " + n + " 张图" + (byRow > 0 ? ", " + byRow + " 张按所在行命名" : "") + (byOrder > 0 ? ", " + byOrder + " 张按顺序命名" : "");
            }
            catch (Exception ex) { log = Path.GetFileName(src) + ": 提取出错 (已取出 " + n + " 张): " + ex.Message; }
        }

        // xlsx: xl/drawings/drawingN.xml 的锚点 (from/row) + 关系文件里的 ../media/imageK
        static void Xlsx(string src, List<Tuple<int, string, byte[]>> imgs)
        {
            var found = new List<Tuple<int, int, string, byte[]>>();
            using (var z = ZipFile.OpenRead(src))
                foreach (var e in z.Entries.Where(x => x.FullName.StartsWith("xl/drawings/drawing") && x.FullName.EndsWith(".xml")))
                {
                    var rels = new Dictionary<string, string>();
                    var re = z.GetEntry("xl/drawings/_rels/" + e.Name + ".rels");
                    if (re != null)
                        foreach (XmlNode r in Load(re).SelectNodes("//*[local-name()='Relationship']"))
                            rels[r.Attributes["Id"].Value] = r.Attributes["Target"].Value;
                    foreach (XmlNode a in Load(e).SelectNodes("//*[local-name()='twoCellAnchor' or local-name()='oneCellAnchor' or local-name()='absoluteAnchor']"))
                    {
                        var blip = a.SelectSingleNode(".//*[local-name()='blip']");
                        var emb = blip == null ? null : blip.Attributes.Cast<XmlAttribute>().FirstOrDefault(x => x.LocalName == "embed");
                        string t; if (emb == null || !rels.TryGetValue(emb.Value, out t)) continue;
                        string part = t.StartsWith("/") ? t.Substring(1) : "xl/" + t.Replace("../", "");
                        var me = z.GetEntry(part); if (me == null || !ImgImp.IsImage(me.Name)) continue;   // emf/wmf 不取
                        int row = -1, col = 0;
                        var rn = a.SelectSingleNode("*[local-name()='from']/*[local-name()='row']");
                        var cn = a.SelectSingleNode("*[local-name()='from']/*[local-name()='col']");
                        if (rn != null) int.TryParse(rn.InnerText, out row);
                        if (cn != null) int.TryParse(cn.InnerText, out col);
                        using (var s = me.Open()) using (var ms = new MemoryStream()) { s.CopyTo(ms); found.Add(Tuple.Create(row, col, me.Name, ms.ToArray())); }
                    }
                }
            foreach (var f in found.OrderBy(x => x.Item1).ThenBy(x => x.Item2)) imgs.Add(Tuple.Create(f.Item1, f.Item3, f.Item4));
        }

        static XmlDocument Load(ZipArchiveEntry e)
        {
            var d = new XmlDocument(); using (var s = e.Open()) d.Load(s); return d;
        }

        // xls: Workbook 流里 MsoDrawingGroup (+CONTINUE) 存图 (BSE/BLIP), 各表的 MsoDrawing 存形状: pib = 第几张图, ClientAnchor 的 rwT = 行
        static void XlsBiff(string src, List<Tuple<int, string, byte[]>> imgs)
        {
            byte[] wb = Ole2.ReadStream(src, "Workbook") ?? Ole2.ReadStream(src, "Book");
            if (wb == null) throw new Exception("不是 Excel 97-2003 文件");
            var grp = new MemoryStream(); var drw = new MemoryStream(); int last = 0;
            for (int p = 0; p + 4 <= wb.Length;)
            {
                int t = BitConverter.ToUInt16(wb, p), len = BitConverter.ToUInt16(wb, p + 2);
                if (p + 4 + len > wb.Length) break;
                if (t == 0xEB || (t == 0x3C && last == 0xEB)) grp.Write(wb, p + 4, len);
                else if (t == 0xEC) drw.Write(wb, p + 4, len);
                if (t != 0x3C) last = t;
                p += 4 + len;
            }
            var blips = new List<byte[]>(); var shapes = new List<int[]>();
            byte[] g = grp.ToArray(), d = drw.ToArray();
            Art(g, 0, g.Length, blips, shapes, null);
            Art(d, 0, d.Length, blips, shapes, null);
            if (shapes.Count == 0) for (int i = 0; i < blips.Count; i++) shapes.Add(new[] { i + 1, -1 });
            int k = 0;
            foreach (var s in shapes.OrderBy(x => x[1]))
                if (s[0] >= 1 && s[0] <= blips.Count && blips[s[0] - 1] != null)
                    imgs.Add(Tuple.Create(s[1], "image" + (++k), blips[s[0] - 1]));
        }

        // OfficeArt 记录: 8 字节头 (ver/inst, type, len); ver=0xF 是容器
        static void Art(byte[] b, int p, int end, List<byte[]> blips, List<int[]> shapes, int[] sp)
        {
            while (p + 8 <= end)
            {
                int vi = BitConverter.ToUInt16(b, p), type = BitConverter.ToUInt16(b, p + 2), len = BitConverter.ToInt32(b, p + 4);
                int d = p + 8, e = (int)Math.Min(end, (long)d + Math.Max(0, len));
                if (type == 0xF004) { var s = new[] { 0, -1 }; Art(b, d, e, blips, shapes, s); if (s[0] > 0) shapes.Add(s); }
                else if ((vi & 0xF) == 0xF) Art(b, d, e, blips, shapes, sp);
                else if (type == 0xF007 && d + 36 <= e) { int before = blips.Count; Art(b, d + 36 + b[d + 33], e, blips, shapes, sp); if (blips.Count == before) blips.Add(null); }
                else if (type >= 0xF018 && type <= 0xF117) blips.Add(Sig(b, d, e));
                else if (type == 0xF00B && sp != null)
                    for (int i = 0, np = vi >> 4; i < np && d + i * 6 + 6 <= e; i++)
                    { if ((BitConverter.ToUInt16(b, d + i * 6) & 0x3FFF) == 0x104) sp[0] = BitConverter.ToInt32(b, d + i * 6 + 2); }
                else if (type == 0xF010 && sp != null && d + 8 <= e) sp[1] = BitConverter.ToUInt16(b, d + 6);
                p = e;
                if (len < 0) break;
            }
        }

        // BLIP 数据前面是 1~2 个 16 字节 UID 和 1 字节标记, 找到 JPEG/PNG 文件头就从那里截
        static byte[] Sig(byte[] b, int d, int e)
        {
            for (int i = d; i < Math.Min(e - 4, d + 48); i++)
                if ((b[i] == 0xFF && b[i + 1] == 0xD8 && b[i + 2] == 0xFF) || (b[i] == 0x89 && b[i + 1] == 0x50 && b[i + 2] == 0x4E && b[i + 3] == 0x47))
                { var r = new byte[e - i]; Buffer.BlockCopy(b, i, r, 0, r.Length); return r; }
            return null;   // EMF/WMF/DIB 之类不取
        }

        // pdf: 按页、按出现顺序; DCT 的直接是 JPEG, 其余让 PdfPig 转 PNG
        static void Pdf(string src, List<Tuple<int, string, byte[]>> imgs)
        {
            using (var doc = PdfPigDocument.Open(src))
                foreach (var page in doc.GetPages())
                {
                    int k = 0;
                    foreach (var im in page.GetImages())
                    {
                        k++;
                        byte[] raw = im.RawMemory.ToArray(), png;
                        if (raw.Length > 3 && raw[0] == 0xFF && raw[1] == 0xD8) imgs.Add(Tuple.Create(-1, "p" + page.Number + "-" + k, raw));
                        else if (im.TryGetPng(out png)) imgs.Add(Tuple.Create(-1, "p" + page.Number + "-" + k, png));
                    }
                }
        }

        // zip 直接读; rar/7z 交给 7z 解到临时目录。只取图片, 保留文件名 (重名加 (2)…)
        static int Archive(string src, string ext, string outDir, out string log)
        {
            int n = 0;
            if (ext == ".zip")
            {
                using (var z = ZipFile.OpenRead(src))
                    foreach (var en in z.Entries)
                        if (en.Name != "" && ImgImp.IsImage(en.Name))
                        { en.ExtractToFile(Free(outDir, Path.GetFileNameWithoutExtension(en.Name), Path.GetExtension(en.Name)), true); n++; }
                log = Path.GetFileName(src) + ": 解出 " + n + " 张图";
                return n;
            }
            string exe = PriceBak.Find7z();
            if (exe == null) { log = "找不到 7z 解压程序 (7za.exe), 解不开 " + ext + "。请把 7za.exe 放到收银程序文件夹。"; return 0; }
            string tmp = Path.Combine(Path.GetTempPath(), "hipsarc_" + Guid.NewGuid().ToString("N"));
            try
            {
                Directory.CreateDirectory(tmp);
                string o; int rc = PriceBak.Run(exe, "x -y -o\"" + tmp + "\" \"" + src + "\"", out o);
                foreach (string f in Directory.GetFiles(tmp, "*", SearchOption.AllDirectories))
                    if (ImgImp.IsImage(f)) { File.Copy(f, Free(outDir, Path.GetFileNameWithoutExtension(f), Path.GetExtension(f))); n++; }
                log = Path.GetFileName(src) + ": 解出 " + n + " 张图" + (rc != 0 ? " (7z exit=" + rc + " " + o.Trim() + ")" : "");
            }
            finally { try { Directory.Delete(tmp, true); } catch { } }
            return n;
        }

        static string Ext(byte[] b) { return b.Length > 1 && b[0] == 0xFF && b[1] == 0xD8 ? ".jpg" : ".png"; }

        static string Safe(string s)
        {
            foreach (char ch in Path.GetInvalidFileNameChars()) s = s.Replace(ch, '_');
            s = s.Trim();
            return s == "" ? "image" : s;
        }

        // outDir 里还没有的名字: name.ext, name (2).ext, …
        static string Free(string dir, string name, string ext)
        {
            string p = Path.Combine(dir, name + ext);
            for (int k = 2; File.Exists(p); k++) p = Path.Combine(dir, name + " (" + k + ")" + ext);
            return p;
        }
    }
}
