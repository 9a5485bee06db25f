/*
 * Turns a CFDI invoice XML file into a printable PDF saved beside it, writing the PDF bytes
 * directly with no external library. Generar reads attributes from the root element and from
 * descendant nodes found by local name, then lays out lines through a Doc. Doc keeps a cursor that
 * moves down each page and opens a new page when the bottom margin is reached. BuildPdf then turns
 * Doc.Pages into PDF objects with two standard Helvetica fonts and a cross-reference table. Text
 * is encoded one byte per character, so Esc must replace anything above U+00FF before encoding.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;

namespace FenlaLor
{
    // ---------------------------------------------------------------
    // CFDI XML -> PDF local (representacion impresa) para el modo lite.
    // PDF minimalista escrito a mano en codificacion WinAnsi/Latin1:
    // las vocales acentuadas y la ñ del español caen como un solo byte
    // y sí se ven bien. Sin librerias externas.
    // ---------------------------------------------------------------
    internal static class CfdiPdf
    {
        /// <summary>
        /// Returns the trimmed attribute value, or an empty string when the node is null, has no
        /// attributes or lacks the attribute, so callers can pass the result of Find without
        /// checking it.
        /// </summary>
        static string A(XmlNode n, string name)
        {
            if (n == null || n.Attributes == null) return "";
            var at = n.Attributes[name];
            return at != null ? (at.Value ?? "").Trim() : "";
        }
        /// <summary>
        /// Depth-first search in document order by local name, which ignores namespace prefixes;
        /// the root itself is never tested, and the first match anywhere in the subtree wins.
        /// </summary>
        static XmlNode Find(XmlNode root, string local)
        {
            if (root == null) return null;
            foreach (XmlNode c in root.ChildNodes)
            {
                if (c.LocalName == local) return c;
                var r = Find(c, local);
                if (r != null) return r;
            }
            return null;
        }
        /// <summary>
        /// Collects every descendant with the given local name in document order, each parent
        /// before its children; a null root yields an empty list.
        /// </summary>
        static List<XmlNode> All(XmlNode root, string local)
        {
            var l = new List<XmlNode>();
            if (root == null) return l;
            foreach (XmlNode c in root.ChildNodes)
            {
                if (c.LocalName == local) l.Add(c);
                l.AddRange(All(c, local));
            }
            return l;
        }
        /// <summary>
        /// A failed parse leaves d at zero, so missing or malformed amounts read as 0;
        /// NumberStyles.Any with the invariant culture reads "1,234.50" as 1234.50.
        /// </summary>
        static decimal Dec(string s)
        {
            decimal d; decimal.TryParse((s ?? "").Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out d); return d;
        }
        /// <summary>
        /// Always two decimals with thousands separators, e.g. 1234.5 becomes "1,234.50".
        /// </summary>
        static string Money(decimal d) { return d.ToString("#,##0.00", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Turns line breaks into spaces and halves runs of double spaces, then cuts the text to n
        /// - 1 characters plus a period. For example, a 12-character string with n = 10 keeps 9
        /// characters and ends in ".". When the text is longer than n, n must be at least 1.
        /// </summary>
        static string Clip(string s, int n)
        {
            s = (s ?? "").Replace("\r", " ").Replace("\n", " ").Replace("  ", " ").Trim();
            return s.Length > n ? s.Substring(0, n - 1) + "." : s;
        }
        /// <summary>
        /// PDF numbers need a dot as decimal separator whatever the machine culture; at most three
        /// decimals are kept, e.g. 748.0 gives "748" and 12.3456 gives "12.346".
        /// </summary>
        static string N(double v) { return v.ToString("0.###", CultureInfo.InvariantCulture); }
        static string Esc(string s)
        {
            // un byte por caracter: recorta lo que WinAnsi no cubre y escapa ()\
            var sb = new StringBuilder();
            string t = s ?? "";
            // Parentheses and backslash would end or break a PDF literal string, so they get a
            // backslash; control characters become spaces.
            for (int i = 0; i < t.Length; i++)
            {
                char c = t[i];
                if (c == '(' || c == ')' || c == '\\') { sb.Append('\\').Append(c); }
                else if (c < 32) sb.Append(' ');
                else if (c > 255) sb.Append('?');
                else sb.Append(c);
            }
            return sb.ToString();
        }

        // ---- estructura de pagina: lista de lineas de texto ya posicionadas ----
        public sealed class Txt
        {
            public string S = "";
            /// <summary>
            /// Font size in points; Doc also uses size + 4 as the line advance.
            /// </summary>
            public double Size = 9;
            public bool Bold;
            public double X = 40, Y;     // coordenada PDF (origen abajo-izquierda)
            public double Rule;           // si >0: linea horizontal en esta Y en vez de texto
        }
        /// <summary>
        /// Keeps a running vertical cursor y that starts at 748 on a 792-point page, and each line
        /// moves it down by its font size plus 4, so a 9-point line takes 13 points. Need opens a
        /// fresh page when the next line would fall below y = 52. Gap does not check this, so the
        /// line after a Gap triggers the page break.
        /// </summary>
        public sealed class Doc
        {
            public readonly List<List<Txt>> Pages = new List<List<Txt>>();
            List<Txt> cur;
            double y;
            /// <summary>
            /// The first page exists from construction, so Pages is never empty.
            /// </summary>
            public Doc() { cur = new List<Txt>(); Pages.Add(cur); y = 748; }
            void NewPage() { cur = new List<Txt>(); Pages.Add(cur); y = 748; }
            void Need(double h) { if (y - h < 52) NewPage(); }
            public void Text(string s, double size, bool bold, double x) { Need(size + 4); cur.Add(new Txt { S = s, Size = size, Bold = bold, X = x, Y = y }); y -= size + 4; }
            public void Row(string left, string right, double size)
            {
                Need(size + 4);
                cur.Add(new Txt { S = left, Size = size, X = 40, Y = y });
                // The right column sits at x = 470 in bold and is skipped when empty, so a Row
                // with "" on the right is a plain left-aligned line.
                if (!string.IsNullOrEmpty(right)) cur.Add(new Txt { S = right, Size = size, X = 470, Y = y, Bold = true });
                y -= size + 4;
            }
            public void Gap(double h) { y -= h; }
            /// <summary>
            /// Need(12) keeps y above 52, so a rule's Rule value is always positive and BuildPdf
            /// can use Rule &gt; 0 to tell lines from text.
            /// </summary>
            public void Rule() { Need(12); cur.Add(new Txt { Rule = y, Y = y }); y -= 9; }
        }

        /// <summary>
        /// Code page 28591 is ISO-8859-1, which maps each char up to U+00FF to one byte, matching
        /// what Esc leaves in the text.
        /// </summary>
        public static byte[] BuildPdfPublic(List<List<Txt>> pages) { return BuildPdf(pages, Encoding.GetEncoding(28591)); }
        /// <summary>
        /// Object numbers are fixed: 1 is the catalog, 2 the page tree, and 3 and 4 the regular and
        /// bold fonts. Page i is object 5 + 2i and its content stream is 6 + 2i, so with two pages
        /// the Kids are 5 and 7 and the streams 6 and 8. offs must be filled in ascending object
        /// order, because the xref lists offsets by object number.
        /// </summary>
        static byte[] BuildPdf(List<List<Txt>> pages, Encoding enc)
        {
            var ms = new MemoryStream();
            var offs = new List<int>();
            // W writes with the same single-byte encoding, so stream lengths and xref offsets are
            // byte counts.
            Action<string> W = s => { var b = enc.GetBytes(s); ms.Write(b, 0, b.Length); };
            Func<int> Pos = () => (int)ms.Position;

            W("%PDF-1.4\n");
            offs.Add(Pos()); W("1 0 obj\n<< /Type /Catalog /Pages 2 0 R >>\nendobj\n");
            var kids = new StringBuilder();
            for (int i = 0; i < pages.Count; i++) kids.Append((5 + i * 2).ToString() + " 0 R ");
            offs.Add(Pos()); W("2 0 obj\n<< /Type /Pages /Kids [" + kids.ToString().Trim() + "] /Count " + pages.Count + " >>\nendobj\n");
            offs.Add(Pos()); W("3 0 obj\n<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>\nendobj\n");
            offs.Add(Pos()); W("4 0 obj\n<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>\nendobj\n");
            for (int i = 0; i < pages.Count; i++)
            {
                int pageObj = 5 + i * 2, contObj = pageObj + 1;
                offs.Add(Pos());
                W(pageObj + " 0 obj\n<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /Font << /F1 3 0 R /F2 4 0 R >> >> /Contents " + contObj + " 0 R >>\nendobj\n");
                var sb = new StringBuilder();
                // Each text item sets its absolute position with a Tm matrix, so the order of
                // items within a page does not affect where they appear.
                foreach (var t in pages[i])
                {
                    // Draws a 0.6-point line from x 40 to 572 at the rule's height, giving equal
                    // 40-point side margins on the 612-point-wide page.
                    if (t.Rule > 0) sb.Append("0.6 w ").Append(N(40.0)).Append(' ').Append(N(t.Rule)).Append(" m ").Append(N(572.0)).Append(' ').Append(N(t.Rule)).Append(" l S\n");
                    else sb.Append("BT /").Append(t.Bold ? "F2" : "F1").Append(' ').Append(N(t.Size)).Append(" Tf 1 0 0 1 ").Append(N(t.X)).Append(' ').Append(N(t.Y)).Append(" Tm (").Append(Esc(t.S)).Append(") Tj ET\n");
                }
                // Length must be the encoded byte count of the stream data, without the newlines
                // around stream and endstream.
                var content = enc.GetBytes(sb.ToString());
                offs.Add(Pos());
                W(contObj + " 0 obj\n<< /Length " + content.Length + " >>\nstream\n");
                ms.Write(content, 0, content.Length);
                W("\nendstream\nendobj\n");
            }
            int xref = Pos();
            var xr = new StringBuilder();
            // The table starts at object 0, so it has one more entry than there are written
            // objects.
            xr.Append("xref\n0 ").Append(offs.Count + 1).Append('\n');
            // Object 0 is the head of the free list, with generation 65535.
            xr.Append("0000000000 65535 f \n");
            // Each entry is a ten-digit offset, a five-digit generation and "n", padded to 20
            // bytes by the trailing space and newline.
            foreach (var o in offs) xr.Append(o.ToString("0000000000")).Append(" 00000 n \n");
            // startxref points at the byte where the xref keyword begins, captured before the
            // table was written.
            xr.Append("trailer\n<< /Size ").Append(offs.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            W(xr.ToString());
            return ms.ToArray();
        }

        // ---------------------------------------------------------------
        public static string Generar(string xmlPath, out string err)
        {
            // Returns the path of the written PDF, or "" with err set; any exception, such as an
            // XML parse or file write error, is caught and its message put in err.
            err = "";
            try
            {
                if (xmlPath == null || !File.Exists(xmlPath)) { err = "No existe el XML."; return ""; }
                var doc = new XmlDocument(); doc.Load(xmlPath);
                var root = doc.DocumentElement; if (root == null) { err = "XML vacio."; return ""; }

                // Serie and Folio are joined and trimmed, so having only one of them, or neither,
                // leaves no stray space.
                string ver = A(root, "Version"), fecha = A(root, "Fecha"), folio = (A(root, "Serie") + " " + A(root, "Folio")).Trim();
                string tipo = A(root, "TipoDeComprobante"), moneda = A(root, "Moneda"), fpago = A(root, "FormaPago"), mpago = A(root, "MetodoPago"), lugar = A(root, "LugarExpedicion");
                string sub = A(root, "SubTotal"), desc = A(root, "Descuento"), tot = A(root, "Total");
                // Find searches the whole tree, so these are the first matches anywhere, such as a
                // stamp nested under another element; a missing node gives null, which A turns
                // into empty strings.
                var em = Find(root, "Emisor"); var re = Find(root, "Receptor"); var tfd = Find(root, "TimbreFiscalDigital"); var imp = root.ChildNodes.Cast<XmlNode>().FirstOrDefault(n => n.LocalName == "Impuestos");   // the Comprobante's own, not a Concepto's
                string uuid = A(tfd, "UUID"), fechaTim = A(tfd, "FechaTimbrado"), prov = A(tfd, "RfcProvCertif");
                string usoCfdi = A(re, "UsoCFDI"), regRec = A(re, "RegimenFiscalReceptor"), cpRec = A(re, "DomicilioFiscalReceptor");
                // Missing tax totals read as 0, and their rows are left out below.
                decimal traslados = Dec(A(imp, "TotalImpuestosTrasladados")), retenidos = Dec(A(imp, "TotalImpuestosRetenidos"));

                var d = new Doc();
                d.Text(Clip(A(em, "Nombre"), 60), 13, true, 40);
                d.Text("RFC: " + A(em, "Rfc") + (A(em, "RegimenFiscal") != "" ? "     Regimen: " + A(em, "RegimenFiscal") : ""), 9, false, 40);
                if (lugar != "") d.Text("Lugar de expedicion: " + lugar, 9, false, 40);
                d.Gap(4);
                d.Text("FACTURA (CFDI " + ver + ")" + "  -  RECIBIDA", 11, true, 40);
                d.Rule();
                d.Row("Comprobante: " + TipoNombre(tipo) + "     Moneda: " + moneda, folio, 9);
                d.Row("Fecha: " + fecha, "", 9);
                if (fpago != "" || mpago != "") d.Row("Forma de pago: " + fpago + "     Metodo: " + mpago, "", 9);
                // Without a TimbreFiscalDigital node uuid is empty and is shown as "(sin timbre)".
                d.Row("UUID: " + (uuid == "" ? "(sin timbre)" : uuid), "", 9);
                if (fechaTim != "") d.Row("Fecha de timbrado: " + fechaTim, "", 9);
                d.Gap(4);
                d.Text("RECEPTOR", 10, true, 40);
                d.Text(Clip(A(re, "Nombre"), 60), 10, false, 40);
                string rline = "RFC: " + A(re, "Rfc");
                if (regRec != "") rline += "     Regimen: " + regRec;
                if (cpRec != "") rline += "     C.P.: " + cpRec;
                if (usoCfdi != "") rline += "     Uso CFDI: " + usoCfdi;
                d.Text(rline, 9, false, 40);
                d.Gap(4);
                d.Rule();
                d.Text("CONCEPTOS", 10, true, 40);
                d.Text("Cant    Unidad        Descripcion                                   Importe", 9, true, 40);
                // Only direct Concepto children of the first Conceptos node are listed; each
                // concept takes two lines, the second in 8 points and indented to x = 52.
                var conceptos = Find(root, "Conceptos");
                if (conceptos != null)
                    foreach (XmlNode c in conceptos.ChildNodes)
                    {
                        if (c.LocalName != "Concepto") continue;
                        string cant = A(c, "Cantidad"), und = Clip(A(c, "Unidad"), 10), dsc = Clip(A(c, "Descripcion"), 46), imp2 = A(c, "Importe");
                        // PadRight never shortens, so a long Cantidad pushes the rest of the line
                        // right; unit and description were already clipped to 10 and 46
                        // characters.
                        d.Text(cant.PadRight(8) + und.PadRight(14) + dsc.PadRight(46), 9, false, 40);
                        d.Text("Importe: $" + Money(Dec(imp2)) + "     Valor unitario: $" + Money(Dec(A(c, "ValorUnitario"))), 8, false, 52);
                    }
                d.Gap(2);
                d.Rule();
                d.Row("SubTotal", "$" + Money(Dec(sub)), 10);
                // Discount, transferred tax and withholding rows appear only for positive amounts;
                // the TOTAL row prints the XML's Total, not a sum of these rows.
                if (Dec(desc) > 0) d.Row("Descuento", "-$" + Money(Dec(desc)), 10);
                if (traslados > 0) d.Row("IVA trasladado", "$" + Money(traslados), 10);
                if (retenidos > 0) d.Row("Retenciones", "-$" + Money(retenidos), 10);
                d.Row("TOTAL", "$" + Money(Dec(tot)), 12);
                d.Rule();
                d.Text("Representacion impresa de un CFDI. Puede verificarse en el portal del SAT con el UUID.", 8, false, 40);
                if (prov != "") d.Text("Proveedor de certificacion: " + prov, 8, false, 40);
                d.Text("Generado por WukongPOS  -  " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"), 8, false, 40);

                var pdfEnc = Encoding.GetEncoding(28591);
                var bytes = BuildPdf(d.Pages, pdfEnc);
                // The PDF goes beside the XML with the extension swapped, replacing any existing
                // file of that name.
                string outPath = Path.ChangeExtension(xmlPath, ".pdf");
                File.WriteAllBytes(outPath, bytes);
                return outPath;
            }
            catch (Exception ex) { err = ex.Message; return ""; }
        }
        /// <summary>
        /// Unknown codes, including an empty one, are returned unchanged.
        /// </summary>
        static string TipoNombre(string t)
        {
            if (t == "I") return "Ingreso";
            if (t == "E") return "Egreso (nota de credito)";
            if (t == "P") return "Pago";
            if (t == "N") return "Nomina";
            if (t == "T") return "Traslado";
            return t;
        }
    }
}
