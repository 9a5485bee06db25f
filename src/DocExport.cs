/*
 * Reads the lines of one ticket document from the database and exports them either as an HTML
 * table saved as .xls, with product pictures beside it, or as a PDF table. ReadDoc fills Line
 * objects, including the picture key _did. ToExcel first calls DumpImages, which writes the
 * picture files and sets each Line's Img, and only then builds the rows that refer to them. ToPdf
 * prints text only. ReadDoc returns whatever it has read when an error occurs, while the export
 * methods return null and put the reason in err.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace FenlaLor
{
    /// <summary>
    /// 把单据明细 (货号+条码+中西文名+数量+售价+总价)
    /// 导出成 带图片的 Excel 或 PDF.
    ///
    /// Excel: HTML + .xls. 图片导成 _imgs 子文件夹里的 jpg (一行一图, width=76) + <img src>.
    /// PDF  : 用 CfdiPdf 的页面文本 API 输出全表.
    /// </summary>
    internal static class DocExport
    {
        /// <summary>读取 ticketarticulo 明细; 末尾补 DibujoID 字段以便导出图.</summary>
        public static List<Line> ReadDoc(string doc)
        {
            List<Line> ls = new List<Line>();
            try
            {
                // ticket.EmpresaID 是 wk_customer.CustID (数字本身就是客户号), Name 是客户名.
                string cliExt = Db.Text(
                    "SELECT CONVERT(IFNULL(EmpresaID,0),CHAR) FROM ticket WHERE DocumentoNo=" + Q(doc) + " LIMIT 1");
                string custNo = "", custName = "";
                // An empty result or "0" means the ticket has no customer, so both customer fields
                // stay empty.
                if (!string.IsNullOrEmpty(cliExt) && cliExt != "0")
                {
                    custNo = cliExt;
                    custName = Db.Text("SELECT IFNULL(Name,'') FROM wk_customer WHERE CustID=" + cliExt.Replace("'", "''") + " LIMIT 1");
                }
                // The line total is quantity × price × (1 − discount/100); for example, 3 × 10.00
                // with a 20% discount gives 24.00.
                List<string[]> rows = Db.Rows(
                    "SELECT IFNULL(CONVERT(ta.ArticuloID,CHAR),''), IFNULL(ta.CodigoBarra,''), IFNULL(ta.NombreCN,''), IFNULL(ta.NombreES,''), "
                    + " CONVERT(IFNULL(ta.Cantidad,0),CHAR), CONVERT(IFNULL(ta.Precio,0),CHAR), "
                    + " CONVERT(IFNULL(ta.Cantidad,0)*IFNULL(ta.Precio,0)*(1-IFNULL(ta.Descuento,0)/100),CHAR), "
                    + " IFNULL(CONVERT(a.DibujoID,CHAR),'0') "
                    + " FROM ticketarticulo ta LEFT JOIN articulo a ON a.ArticuloID=ta.ArticuloID "
                    + " WHERE ta.DocumentoNo=" + Q(doc) + " ORDER BY ta.OrdenNo", 8);
                // Rows arrive in OrdenNo order. Every Line carries the same customer number and
                // name, copied from the ticket.
                foreach (string[] r in rows)
                {
                    Line l = new Line();
                    l.Cliente = custNo;
                    l.ClienteName = custName;
                    l.Aid = r[0]; l.Barra = r[1]; l.NomCN = r[2]; l.NomES = r[3];
                    l.Cant = Util.ParseDec(r[4], 0); l.Precio = Util.ParseDec(r[5], 0); l.Total = Util.ParseDec(r[6], 0);
                    l._did = r[7];
                    ls.Add(l);
                }
            }
            catch { }
            // The empty catch means a failure returns an empty or partly filled list.
            return ls;
        }

        /// <summary>
        /// Quotes a value as an SQL literal, doubling single quotes; null becomes ''.
        /// </summary>
        static string Q(string s) { return "'" + (s ?? "").Replace("'", "''") + "'"; }

        /// <returns>写成功的 xls full path; 失败 null. err 输出原因.</returns>
        public static string ToExcel(List<Line> lines, string title, string filePath, out string err)
        {
            err = "";
            try
            {
                // The picture folder sits next to the output file and is named after it; for
                // example, D:\out\pedido.xls uses D:\out\pedido_imgs.
                string dir = Path.GetDirectoryName(filePath);
                string baseName = Path.GetFileNameWithoutExtension(filePath);
                string imgName = baseName + "_imgs";
                string imgDir = Path.Combine(dir, imgName);
                // This must run before the rows are built, because it sets the Img names that the
                // rows link to.
                int nImgs = DumpImages(lines, imgDir);
                StringBuilder sb = new StringBuilder();
                sb.Append("<html xmlns:o=\"urn:schemas-microsoft-com:office:office\" xmlns:x=\"urn:schemas-microsoft-com:office:excel\"><head><meta charset=\"utf-8\">");
                sb.Append("<style>td,th{border:1px solid #999;font-family:'Microsoft YaHei';font-size:11pt;vertical-align:middle}")
                  .Append("th{background:#1f6feb;color:#fff}.t{mso-number-format:'\\@'}")
                  .Append("td.img{width:80px;height:80px;text-align:center;vertical-align:middle}")
                  .Append("tr.rowimg{height:84px}img{border:0}</style></head><body>");
                string cliLine = "";
                // The customer is taken from the first line only, since ReadDoc gives every line
                // the same values.
                if (lines.Count > 0 && (!string.IsNullOrEmpty(lines[0].Cliente) || !string.IsNullOrEmpty(lines[0].ClienteName)))
                    cliLine = "    客户号: " + lines[0].Cliente + (string.IsNullOrEmpty(lines[0].ClienteName) ? "" : "  客户名: " + lines[0].ClienteName);
                sb.Append("<table><tr><td colspan=\"8\" style=\"font-size:14pt;font-weight:bold\">").Append(H(title)).Append(H(cliLine)).Append("</td></tr>");
                sb.Append("<tr><th>图片</th><th>货号</th><th>条码</th><th>中文名</th><th>西文名</th><th>数量</th><th>售价</th><th>总价</th></tr>");
                sb.Append("<colgroup><col width=\"90\"><col width=\"90\"><col width=\"130\"><col width=\"200\"><col width=\"260\"><col width=\"60\"><col width=\"70\"><col width=\"80\"></colgroup>");
                decimal ic=0,it=0;
                foreach (Line l in lines)
                {
                    sb.Append("<tr class=\"rowimg\">");
                    // The src path is relative, so the picture loads only while the _imgs folder
                    // stays beside the .xls file.
                    if (!string.IsNullOrEmpty(l.Img))
                        sb.Append("<td class=\"img\"><img src=\"").Append(H(imgName + "/" + l.Img)).Append("\" width=\"76\" height=\"76\"></td>");
                    else
                        sb.Append("<td class=\"img\"></td>");
                    sb.Append("<td class=\"t\">").Append(H(l.Aid)).Append("</td>");
                    sb.Append("<td class=\"t\">").Append(H(l.Barra)).Append("</td>");
                    sb.Append("<td>").Append(H(l.NomCN)).Append("</td>");
                    sb.Append("<td>").Append(H(l.NomES)).Append("</td>");
                    sb.Append("<td>").Append(N(l.Cant)).Append("</td>");
                    sb.Append("<td>").Append(N(l.Precio)).Append("</td>");
                    sb.Append("<td>").Append(N(l.Total)).Append("</td></tr>");
                    ic += l.Cant; it += l.Total;
                }
                // The label spans five columns, so the quantity and total sums fall under their
                // own columns, and the price cell is left empty.
                sb.Append("<tr><td colspan=\"5\" style=\"text-align:right;font-weight:bold\">合计</td><td style=\"font-weight:bold\">").Append(N(ic)).Append("</td><td></td><td style=\"font-weight:bold\">").Append(N(it)).Append("</td></tr>");
                sb.Append("</table>");
                if (nImgs > 0)
                    sb.Append("<p>图片在同一目录的 ").Append(H(imgName)).Append(" 文件夹 (共 ").Append(nImgs).Append(" 张); 不要移动/删除该文件夹, 否则图会失效。</p>");
                sb.Append("</body></html>");
                byte[] bytes = Encoding.UTF8.GetBytes(sb.ToString());
                // The UTF-8 byte-order mark lets Excel recognise the encoding of the Chinese text.
                byte[] bom = { 0xEF, 0xBB, 0xBF };
                using (FileStream fs = File.Create(filePath)) { fs.Write(bom, 0, bom.Length); fs.Write(bytes, 0, bytes.Length); }
                return filePath;
            }
            catch (Exception ex) { err = ex.Message; return null; }
        }

        /// <summary>把每行的图片取出来写到 imgDir/&lt;货号或条码&gt;.jpg. 返回写出的图数.</summary>
        static int DumpImages(List<Line> lines, string imgDir)
        {
            int n = 0;
            try
            {
                // The folder is created lazily, only when the first non-empty picture is found.
                bool made = false;
                foreach (Line l in lines)
                {
                    if (string.IsNullOrEmpty(l._did) || l._did == "0") continue;
                    try
                    {
                        byte[] img = null;
                        // Each line opens its own connection and reads its picture as a byte
                        // array.
                        using (var cnn = Db.Open()) using (var cmd = cnn.CreateCommand())
                        {
                            cmd.CommandText = "SELECT Dibujo FROM dibujo WHERE DibujoID=" + l._did + " LIMIT 1";
                            object o = cmd.ExecuteScalar();
                            if (o != null && o != DBNull.Value) img = (byte[])o;
                        }
                        if (img == null || img.Length == 0) continue;
                        if (!made) { Directory.CreateDirectory(imgDir); made = true; }
                        // The file name is the article number, or the barcode when there is none,
                        // with invalid filename characters replaced; for example, "A/1" becomes
                        // "A_1.jpg". Lines with the same name write to the same file.
                        string fn = (string.IsNullOrEmpty(l.Aid) ? l.Barra : l.Aid).Trim();
                        foreach (char ch in Path.GetInvalidFileNameChars()) fn = fn.Replace(ch, '_');
                        if (fn.Length == 0) fn = "img";
                        fn += ".jpg";
                        File.WriteAllBytes(Path.Combine(imgDir, fn), img);
                        l.Img = fn;
                        n++;
                    }
                    catch { }
                }
            }
            catch { }
            // Returns the number of files written before any failure.
            return n;
        }

        public static string ToPdf(List<Line> lines, string title, string filePath, out string err)
        {
            err = "";
            try
            {
                CfdiPdf.Doc doc = new CfdiPdf.Doc();
                doc.Text(title, 13, true, 40); doc.Gap(6);
                doc.Text("Cliente: " + (lines.Count > 0 ? lines[0].Cliente : ""), 9, false, 40); doc.Gap(10);
                // Each column's heading and its cells pass the same numeric position argument.
                doc.Text("AID",      8.5, true, 36);
                doc.Text("BARCODE",  8.5, true, 110);
                doc.Text("DESCRIPCION", 8.5, true, 235);
                doc.Text("CANT",     8.5, true, 470);
                doc.Text("PRECIO",   8.5, true, 508);
                doc.Text("TOTAL",    8.5, true, 556);
                doc.Rule();
                decimal ic=0,it=0;
                foreach (Line l in lines)
                {
                    doc.Text(Clip(l.Aid, 15),  8, false, 36);
                    doc.Text(Clip(l.Barra, 18),8, false, 110);
                    // The PDF shows only the Spanish name.
                    doc.Text(Clip(l.NomES, 40),8, false, 235);
                    doc.Text(N(l.Cant),  8, false, 470);
                    doc.Text(N(l.Precio),8, false, 508);
                    doc.Text(N(l.Total), 8, false, 556);
                    doc.Gap(11);
                    ic += l.Cant; it += l.Total;
                }
                doc.Rule();
                doc.Row("TOTAL CANT " + N(ic), "TOTAL " + N(it), 9);
                byte[] pdf = CfdiPdf.BuildPdfPublic(doc.Pages);
                File.WriteAllBytes(filePath, pdf);
                return filePath;
            }
            catch (Exception ex) { err = ex.Message; return null; }
        }

        /// <summary>
        /// Cuts s to n characters, ending with an ellipsis; for example, a 20-character barcode
        /// with n=18 keeps 17 characters and adds "…".
        /// </summary>
        static string Clip(string s, int n) { s = s ?? ""; return s.Length > n ? s.Substring(0, n - 1) + "…" : s; }
        /// <summary>
        /// Drops trailing zeros and uses a dot separator whatever the machine's culture: 10 gives
        /// "10", 3.456 gives "3.46", and 2.5 gives "2.5".
        /// </summary>
        static string N(decimal d) { return d.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture); }
        /// <summary>
        /// Ampersand is replaced first, so the &amp;lt; and &amp;gt; it adds next are not escaped a
        /// second time.
        /// </summary>
        static string H(string s) { return (s ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;"); }

        /// <summary>
        /// One exported row. Img is empty until DumpImages writes that row's picture.
        /// </summary>
        public class Line
        {
            public string Cliente = "", ClienteName = "";
            public string Img = "";        // 导出的图片文件名
            public string Aid = "";        // 货号
            public string Barra = "";      // 条码
            public string NomCN = "";      // 中文名
            public string NomES = "";      // 西文名
            public decimal Cant;           // 数量
            public decimal Precio;         // 单价
            public decimal Total;          // 总价
            public string _did = "";       // DibujoID (内部用)
        }
    }
}
