/*
 * Imports supplier CFDI XML invoices into factura_recibida, keyed by the UUID of their fiscal
 * stamp, and lists or deletes them. Importar reads the file as text and pulls values with TagAttr
 * and Attr, plain string searches rather than an XML parser. It optionally copies the file into
 * Dir, then inserts one row unless that UUID is already stored. Lista filters by whole days of
 * Fecha and Borrar deletes by id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

namespace FenlaLor
{
    // ---------------- facturas recibidas de proveedores ----------------
    // guarda el XML CFDI de cada factura que te da un proveedor, para poder
    // consultarlas despues (reclamos, comparativos, etc.)
    static class FactRec
    {
        public static string Dir
        {
            get
            {
                // Recomputed on every read: the configured fac_rec_dir, else FacturasRecibidas
                // under My Documents.
                string d = FactCfg.Get("fac_rec_dir", "");
                if (d == "") d = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "FacturasRecibidas");
                return d;
            }
        }

        public static string Attr(string seg, string name)
        {
            // the name must start an attribute, so "Total" is not found inside "SubTotal"
            int p = -1;
            // Retries while the match is not preceded by whitespace; for name "Total" in `<x
            // SubTotal="10" Total="11.6"`, the hit inside SubTotal follows 'b' and is skipped, the
            // next follows a space and is kept; a match at index 0 is kept as is.
            do p = seg.IndexOf(name + "=\"", p + 1, StringComparison.OrdinalIgnoreCase); while (p > 0 && !char.IsWhiteSpace(seg[p - 1]));
            if (p < 0) return "";
            // Skips the name plus the `="` that follows it.
            p += name.Length + 2;
            int e = seg.IndexOf('"', p);
            // An empty value or a missing closing quote gives "".
            return e > p ? seg.Substring(p, e - p) : "";
        }
        // saca un atributo del tag que contiene el nombre dado (emisor, receptor, timbre, comprobante)
        public static string TagAttr(string xml, string tag, string attrVal)
        {
            int p = xml.IndexOf("<" + tag, StringComparison.OrdinalIgnoreCase);
            // Falls back to the first bare occurrence, e.g. "Comprobante" inside
            // "<cfdi:Comprobante"; only text up to the next '>' is searched, so attributes come
            // from that opening tag alone.
            if (p < 0) p = xml.IndexOf(tag, StringComparison.OrdinalIgnoreCase);
            if (p < 0) return "";
            int q = xml.IndexOf('>', p);
            if (q < 0) return "";
            return Attr(xml.Substring(p, q - p), attrVal);
        }

        // parsea un XML CFDI y lo guarda. devuelve "" si se guardo o si ya estaba (UUID repetido)
        public static string Importar(string path, bool copiar)
        {
            try
            {
                string x = File.ReadAllText(path, System.Text.Encoding.UTF8);
                string uuid = TagAttr(x, "TimbreFiscalDigital", "UUID");
                // Any non-empty return is an error message; callers treat "" as success.
                if (uuid == "") return "no es un CFDI con timbre (sin UUID)";
                // Tries the cfdi-prefixed tag first, then the unprefixed one.
                string rfce = TagAttr(x, "cfdi:Emisor", "Rfc"); if (rfce == "") rfce = TagAttr(x, "Emisor", "Rfc");
                string nome = TagAttr(x, "cfdi:Emisor", "Nombre"); if (nome == "") nome = TagAttr(x, "Emisor", "Nombre");
                string rfcr = TagAttr(x, "cfdi:Receptor", "Rfc"); if (rfcr == "") rfcr = TagAttr(x, "Receptor", "Rfc");
                string fecha = TagAttr(x, "Comprobante", "Fecha");
                string sub = TagAttr(x, "Comprobante", "SubTotal");
                string total = TagAttr(x, "Comprobante", "Total");
                string tipo = TagAttr(x, "Comprobante", "TipoDeComprobante");
                string dest = path;
                if (copiar)
                {
                    try
                    {
                        if (!Directory.Exists(Dir)) Directory.CreateDirectory(Dir);
                        // Named RFC_UUID.xml; an existing copy is not overwritten, and a copy
                        // failure stores the original path instead.
                        dest = System.IO.Path.Combine(Dir, rfce + "_" + uuid + ".xml");
                        if (!File.Exists(dest)) File.Copy(path, dest, false);
                    }
                    catch { dest = path; }
                }
                // Checked after copying, so a re-import can still create a missing copy but adds
                // no second row and still returns "".
                if (Db.Exists("SELECT 1 FROM factura_recibida WHERE UUID='" + FacturaData.Q(uuid) + "' LIMIT 1")) return "";
                Db.Exec("INSERT INTO factura_recibida (UUID, RFCEmisor, NombreEmisor, RFCReceptor, Fecha, SubTotal, Total, Tipo, ArchivoXML) VALUES ('" +
                    FacturaData.Q(uuid) + "','" + FacturaData.Q(rfce) + "','" + FacturaData.Q(nome) + "','" + FacturaData.Q(rfcr) + "','" +
                    FacturaData.Q(fecha) + "'," + Num(sub) + "," + Num(total) + ",'" + FacturaData.Q(tipo) + "','" + FacturaData.Q(dest) + "')");
                return "";
            }
            catch (Exception ex) { return ex.Message; }
        }

        static string Num(string s)
        {
            // Invariant culture with NumberStyles.Any, so "1,234.5" becomes "1234.50"; empty or
            // unparsable text becomes "0.00".
            decimal d; decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out d);
            return d.ToString("0.00", CultureInfo.InvariantCulture);
        }

        public static List<string[]> Lista(DateTime a, DateTime b)
        {
            // Covers day a from midnight through day b at 23:59:59, newest first, capped at 5000
            // rows; a null ArchivoXML comes back as "".
            return Db.Rows("SELECT CONVERT(id,CHAR), UUID, RFCEmisor, NombreEmisor, Fecha, CONVERT(SubTotal,CHAR), CONVERT(Total,CHAR), Tipo, IFNULL(ArchivoXML,'') FROM factura_recibida " +
                "WHERE Fecha >= '" + a.ToString("yyyy-MM-dd") + "' AND Fecha <= '" + b.ToString("yyyy-MM-dd") + " 23:59:59' ORDER BY Fecha DESC, id DESC LIMIT 5000", 9);
        }

        public static void Borrar(int id)
        {
            // Errors are swallowed, so a failed delete is not reported.
            try { Db.Exec("DELETE FROM factura_recibida WHERE id=" + id.ToString()); }
            catch { }
        }
    }
}
