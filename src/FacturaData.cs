/*
 * Handles data access for invoicing. It holds fixed code and description catalogs, seeds three of
 * them into tables when those tables are empty, and maps combo boxes to catalog codes. Queries are
 * built as SQL text with string values escaped by Q and run through Db, and rows come back as
 * string arrays whose column order is fixed by each SELECT. Clients live in hiposfactura_cliente,
 * where a new save reuses an existing record with the same RFC or name. Each invoice request is
 * inserted into hiposfactura_log and later updated by the returned id, and ticket queries attach
 * the latest log status for each ticket. GetFile checks the configured folder before falling back
 * to FactPac.Download.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;
using System.IO.Compression;

namespace FenlaLor
{
    // Acceso a datos del modulo de factura: clientes, tickets recientes, log en local
    // (hiposfactura_log) y configuracion.
    internal static class FacturaData
    {
        // Catalogos SAT de CFDI 4.0 (codigo - descripcion).
        public static readonly string[][] USO = new string[][] {
            new string[]{"G01","Adquisicion de mercancias"}, new string[]{"G02","Devoluciones, descuentos o bonificaciones"}, new string[]{"G03","Gastos en general"},
            new string[]{"I01","Construcciones"}, new string[]{"I02","Mobiliario y equipo de oficina por inversiones"}, new string[]{"I03","Equipo de transporte"},
            new string[]{"I04","Equipo de computo y accesorios"}, new string[]{"I05","Dados, troqueles, moldes, matrices y herramental"}, new string[]{"I06","Comunicaciones telefonicas"},
            new string[]{"I07","Comunicaciones satelitales"}, new string[]{"I08","Otra maquinaria y equipo"},
            new string[]{"D01","Honorarios medicos, dentales y gastos hospitalarios"}, new string[]{"D02","Gastos medicos por incapacidad o discapacidad"}, new string[]{"D03","Gastos funerarios"},
            new string[]{"D04","Donativos"}, new string[]{"D05","Intereses reales pagados por creditos hipotecarios"}, new string[]{"D06","Aportaciones voluntarias al SAR"},
            new string[]{"D07","Primas por seguros de gastos medicos"}, new string[]{"D08","Gastos de transportacion escolar obligatoria"}, new string[]{"D09","Depositos en cuentas para el ahorro y planes de pensiones"},
            new string[]{"D10","Pagos por servicios educativos (colegiaturas)"},
            new string[]{"P01","Por definir"}, new string[]{"CP01","Pagos"}, new string[]{"S01","Sin efectos fiscales"}, new string[]{"CN01","Nomina"},
        };
        /// <summary>
        /// Codes are three-digit strings; SelectCat matches them as the prefix "code - " of each
        /// combo item.
        /// </summary>
        public static readonly string[][] REGIMEN = new string[][] {
            new string[]{"601","General de Ley Personas Morales"}, new string[]{"603","Personas Morales con Fines no Lucrativos"}, new string[]{"605","Sueldos y Salarios e Ingresos Asimilados a Salarios"},
            new string[]{"606","Arrendamiento"}, new string[]{"607","Regimen de Enajenacion o Adquisicion de Bienes"}, new string[]{"608","Demas ingresos"},
            new string[]{"610","Residentes en el extranjero sin Establecimiento Permanente"}, new string[]{"611","Ingresos por Dividendos (socios y accionistas)"}, new string[]{"612","Personas Fisicas con Actividades Empresariales y Profesionales"},
            new string[]{"614","Ingresos por intereses"}, new string[]{"615","Regimen de los ingresos por obtencion de premios"}, new string[]{"616","Sin obligaciones fiscales"},
            new string[]{"620","Sociedades Cooperativas de Produccion"}, new string[]{"621","Incorporacion Fiscal"}, new string[]{"622","Actividades Agricolas, Ganaderas, Silvicolas y Pesqueras"},
            new string[]{"623","Opcional para Grupos de Sociedades"}, new string[]{"624","Coordinados"}, new string[]{"625","Actividades Empresariales con ingresos via Plataformas Tecnologicas"},
            new string[]{"626","Regimen Simplificado de Confianza"}, new string[]{"628","Hidrocarburos"}, new string[]{"629","Regimenes Fiscales Preferentes y Empresas Multinacionales"},
            new string[]{"630","Enajenacion de acciones en bolsa de valores"},
        };
        /// <summary>
        /// Codes keep their leading zeros as text, for example "01", so they must not be handled as
        /// numbers.
        /// </summary>
        public static readonly string[][] PAGO = new string[][] {
            new string[]{"01","Efectivo"}, new string[]{"02","Cheque nominativo"}, new string[]{"03","Transferencia electronica de fondos"}, new string[]{"04","Tarjeta de credito"}, new string[]{"05","Monedero electronico"},
            new string[]{"06","Dinero electronico"}, new string[]{"08","Vales de despensa"}, new string[]{"12","Dacion en pago"}, new string[]{"13","Pago por subrogacion"}, new string[]{"14","Pago por consignacion"},
            new string[]{"15","Condonacion"}, new string[]{"17","Compensacion"}, new string[]{"23","Novacion"}, new string[]{"24","Confusion"}, new string[]{"25","Remision de deuda"}, new string[]{"26","Prescripcion o caducidad"},
            new string[]{"27","A satisfaccion del acreedor"}, new string[]{"28","Tarjeta de debito"}, new string[]{"29","Tarjeta de servicios"}, new string[]{"30","Aplicacion de anticipos"}, new string[]{"31","Intermediario pagos"}, new string[]{"99","Por definir"},
        };
        /// <summary>
        /// TIPOCOMP, EXPORT and MONEDA are only held in memory; Seed does not write them to any
        /// table.
        /// </summary>
        public static readonly string[][] TIPOCOMP = new string[][] { new string[]{"I","Ingreso (Factura)"}, new string[]{"E","Egreso (Nota de Credito)"}, new string[]{"P","Pago"}, new string[]{"T","Traslado"} };
        public static readonly string[][] EXPORT = new string[][] { new string[]{"01","No aplica"}, new string[]{"02","Definitiva"}, new string[]{"03","Temporal"}, new string[]{"04","Definitiva con clave distinta"} };
        public static readonly string[][] MONEDA = new string[][] { new string[]{"MXN","Peso Mexicano"}, new string[]{"USD","Dolar Americano"}, new string[]{"EUR","Euro"} };

        /// <summary>
        /// Each table is seeded on its own, so a failure in one does not stop the others.
        /// </summary>
        public static void Seed()
        {
            SeedTable("hiposfactura_uso", USO);
            SeedTable("hiposfactura_regimen", REGIMEN);
            SeedTable("hiposfactura_pago", PAGO);
        }
        private static void SeedTable(string tabla, string[][] rows)
        {
            try
            {
                // If the table has any row at all, it is skipped entirely. Entries added to the
                // arrays later are not inserted into a table that was already seeded.
                if (Db.Exists("SELECT 1 FROM " + tabla + " LIMIT 1")) return; // ya existe: no se repite
                // Only the description has its single quotes doubled; the code is inserted as
                // written in the array.
                foreach (string[] r in rows) Db.Exec("INSERT INTO " + tabla + " (Codigo, Nombre) VALUES ('" + r[0] + "', '" + r[1].Replace("'", "''") + "')");
            }
            catch { }
        }

        // ---- XML/PDF del CFDI almacenado en la carpeta configurada
        //      + descarga desde el PAC si no esta en disco.
        public static byte[] GetFile(string uuid, string kind, string id = null)
        {
            // Lookup order is dir/uuid.kind, then any file in dir whose name contains uuid and
            // ends in .kind, then the download. For example, with uuid "ABC" and kind "pdf" it
            // tries ABC.pdf and then the pattern *ABC*.pdf. An empty or missing folder setting
            // skips the disk lookup.
            try
            {
                string dir = FactCfg.Get("fac_emis_dir", "");
                if (dir != "" && Directory.Exists(dir))
                {
                    string exact = Path.Combine(dir, uuid + "." + kind);
                    if (File.Exists(exact)) return File.ReadAllBytes(exact);
                    // When the exact name is absent the first file containing the uuid with the
                    // requested extension is returned.
                    string[] hits = string.IsNullOrEmpty(uuid) ? new string[0] : Directory.GetFiles(dir, "*" + uuid + "*." + kind);   // cualquier archivo que contenga el uuid
                    // Directory.GetFiles does not guarantee an order, so when several files match,
                    // which one is returned is not fixed.
                    if (hits.Length > 0) return File.ReadAllBytes(hits[0]);
                }
            }
            catch { }
            // Reached when nothing is found on disk or the disk lookup throws. The download uses
            // id when given and uuid otherwise.
            return FactPac.Download(string.IsNullOrEmpty(id) ? uuid : id, kind);
        }

        /// <summary>
        /// Null becomes an empty string, backslashes are doubled and single quotes are doubled. For
        /// example, O'Brien\ becomes O''Brien\\.
        /// </summary>
        public static string Q(string s) { return (s ?? "").Replace("\\", "\\\\").Replace("'", "''"); }

        // ---- Clientes (tabla propia hiposfactura_cliente) ----
        public static List<string[]> Clientes(string filtro)
        {
            // An empty or null filter adds no WHERE clause, so the first 200 clients by name are
            // returned.
            filtro = (filtro ?? "").Trim();
            string w = filtro == "" ? "" : " WHERE Nombre LIKE '%" + Q(filtro) + "%' OR RFC LIKE '%" + Q(filtro) + "%'";
            // Column 0 is ClienteID converted to text, followed by the seven fiscal fields.
            // Results are capped at 200 rows.
            return Db.Rows("SELECT CONVERT(ClienteID,CHAR), Nombre, RFC, UsoCFDI, Regimen, Email, Email2, CP " +
                           "FROM hiposfactura_cliente" + w + " ORDER BY Nombre LIMIT 200", 8);
        }
        public static string[] Cliente(int id)
        {
            // IFNULL turns a null Observacion into an empty string, so index 7 holds text rather
            // than null.
            List<string[]> r = Db.Rows("SELECT Nombre, RFC, UsoCFDI, Regimen, Email, Email2, CP, IFNULL(Observacion,'') " +
                                       "FROM hiposfactura_cliente WHERE ClienteID=" + id + " LIMIT 1", 8);
            // Returns null when no client has that id; LoadCliente then leaves the form blank.
            return r.Count > 0 ? r[0] : null;
        }
        public static int SaveCliente(int id, string nombre, string rfc, string uso, string reg,
                                      string email, string email2, string cp, string obs)
        {
            // Alta nueva: si ya existe un cliente con el mismo RFC (o el mismo nombre cuando aun
            // no se pone RFC), se actualiza ese registro en vez de duplicarlo — asi una misma
            // persona queda UNA vez en la agenda.
            if (id <= 0)
            {
                // Both keys are trimmed and uppercased so they match the UPPER(TRIM(...))
                // comparison in SQL regardless of stored case or spaces.
                string rfcUp = (rfc ?? "").Trim().ToUpperInvariant();
                string nameUp = (nombre ?? "").Trim().ToUpperInvariant();
                int hallado = 0;
                try
                {
                    if (rfcUp != "")
                    {
                        // MIN picks the lowest id when several rows share the RFC. When none
                        // match, the result cannot be parsed, and TryParse leaves hallado at 0.
                        int.TryParse(Db.Text("SELECT CONVERT(MIN(ClienteID),CHAR) FROM hiposfactura_cliente " +
                                             "WHERE UPPER(TRIM(RFC))='" + Q(rfcUp) + "'"), out hallado);
                    }
                    // The name lookup runs whenever the RFC lookup found nothing, including when
                    // an RFC was given but matched no row.
                    if (hallado <= 0 && nameUp != "")
                    {
                        int.TryParse(Db.Text("SELECT CONVERT(MIN(ClienteID),CHAR) FROM hiposfactura_cliente " +
                                             "WHERE UPPER(TRIM(Nombre))='" + Q(nameUp) + "'"), out hallado);
                    }
                }
                catch { }
                // A match turns the insert into an update of that row, overwriting all its fields.
                // For example, a new client with RFC " abc " matches a stored row 7 with RFC "ABC"
                // and returns 7. Lookup exceptions leave hallado at 0, which leads to an insert.
                if (hallado > 0) id = hallado;
            }
            if (id <= 0)
            {
                Db.Exec("INSERT INTO hiposfactura_cliente (Nombre, RFC, UsoCFDI, Regimen, Email, Email2, CP, Observacion) VALUES ('" +
                        Q(nombre) + "','" + Q(rfc) + "','" + Q(uso) + "','" + Q(reg) + "','" + Q(email) + "','" + Q(email2) + "','" + Q(cp) + "','" + Q(obs) + "')");
                // The new id is read as the highest ClienteID after the insert; an unparseable
                // result returns 0.
                int nuevo; int.TryParse(Db.Text("SELECT CONVERT(MAX(ClienteID),CHAR) FROM hiposfactura_cliente"), out nuevo);
                return nuevo;
            }
            // All eight columns are overwritten by id. An id with no row updates nothing and is
            // still returned.
            Db.Exec("UPDATE hiposfactura_cliente SET Nombre='" + Q(nombre) + "', RFC='" + Q(rfc) + "', UsoCFDI='" + Q(uso) + "', Regimen='" + Q(reg) +
                    "', Email='" + Q(email) + "', Email2='" + Q(email2) + "', CP='" + Q(cp) + "', Observacion='" + Q(obs) + "' WHERE ClienteID=" + id);
            return id;
        }
        public static void DeleteCliente(int id)
        {
            // Non-positive ids are ignored, which matches the meaning of "new client" elsewhere.
            if (id <= 0) return;
            Db.Exec("DELETE FROM hiposfactura_cliente WHERE ClienteID=" + id);
        }

        // ---- Tickets recientes del dia (cada fila = 1 ticket, no por artículo) ----
        public static List<string[]> TicketsRecientes(DateTime dia, int max)
        {
            string d = dia.ToString("yyyy-MM-dd");
            // Returns six columns: ticket number, HH:mm time, total rounded to 2 decimals,
            // operator name or empty (the LEFT JOIN keeps tickets without an employee), payment
            // form, and the status of the log row with the highest Id or empty. Voided tickets are
            // excluded, and the newest ticket numbers come first.
            return Db.Rows(
                "SELECT CONVERT(t.DocumentoNo,CHAR), DATE_FORMAT(t.FechaEntrada,'%H:%i'), CONVERT(ROUND(t.Total,2),CHAR), " +
                "COALESCE(e.Nombre,''), t.FormaDePago, IFNULL((SELECT x.Status FROM hiposfactura_log x WHERE x.DocumentoNo=t.DocumentoNo ORDER BY x.Id DESC LIMIT 1),'') " +
                "FROM ticket t LEFT JOIN empleado e ON e.EmpleadoID=t.OperadorID " +
                "WHERE t.Fecha='" + d + "' AND t.Anulado=0 ORDER BY t.DocumentoNo DESC LIMIT " + max, 6);
        }
        public static List<string[]> TicketLineas(string doc)
        {
            // Returns five columns in OrdenNo order. The line amount is Cantidad*Precio rounded
            // after the multiplication, not the product of the rounded values.
            return Db.Rows("SELECT NombreES, CONVERT(ROUND(Cantidad,2),CHAR), CONVERT(ROUND(Precio,2),CHAR), CONVERT(ROUND(Cantidad*Precio,2),CHAR), CONVERT(ROUND(IVA,2),CHAR) " +
                           "FROM ticketarticulo WHERE DocumentoNo='" + Q(doc) + "' ORDER BY OrdenNo", 5);
        }

        // ---- Busqueda amplia: folio o rango (primero exacto) entre TODOS los tickets ----
        public static List<string[]> BuscarTickets(string q)
        {
            // The term is escaped once and reused in both queries.
            q = Q(q);
            // Status del envio mas reciente desde el ledger (subconsulta).
            string baseSql = "SELECT CONVERT(t.DocumentoNo,CHAR), DATE_FORMAT(t.FechaEntrada,'%Y-%m-%d %H:%i'), CONVERT(ROUND(t.Total,2),CHAR), COALESCE(e.Nombre,''), t.FormaDePago, " +
                             "IFNULL((SELECT x.Status FROM hiposfactura_log x WHERE x.DocumentoNo=t.DocumentoNo ORDER BY x.Id DESC LIMIT 1),'') FROM ticket t LEFT JOIN empleado e ON e.EmpleadoID=t.OperadorID ";
            // An exact ticket number returns only that ticket. Otherwise, for example with "12",
            // up to 200 tickets containing 12, such as 112 or 120, are returned newest first.
            List<string[]> exact = Db.Rows(baseSql + "WHERE t.DocumentoNo='" + q + "' AND t.Anulado=0 LIMIT 1", 6);
            if (exact.Count > 0) return exact;
            return Db.Rows(baseSql + "WHERE t.DocumentoNo LIKE '%" + q + "%' AND t.Anulado=0 ORDER BY t.DocumentoNo DESC LIMIT 200", 6);
        }
        public static string[] FacturaDeTicket(string doc)
        {
            // Returns the most recent log row for the ticket (Id, Status, UUID, Nombre, Total), or
            // null if the ticket was never logged.
            List<string[]> r = Db.Rows("SELECT CONVERT(Id,CHAR), Status, UUID, Nombre, CONVERT(Total,CHAR) FROM hiposfactura_log WHERE DocumentoNo='" + Q(doc) + "' ORDER BY Id DESC LIMIT 1", 5);
            return r.Count > 0 ? r[0] : null;
        }
        public static string TicketTotal(string doc) { return Db.Text("SELECT CONVERT(ROUND(Total,2),CHAR) FROM ticket WHERE DocumentoNo='" + Q(doc) + "' LIMIT 1"); }
        public static string TicketFormaPago(string doc) { return Db.Text("SELECT FormaDePago FROM ticket WHERE DocumentoNo='" + Q(doc) + "' LIMIT 1"); }

        // ---- Log persistente de envios (local) ----
        public static int LogFactura(string doc, int empId, string emp, int cliId, string nombre, string rfc, string uso, string reg, string pago, string email, string cp, decimal total, string status, string obs)
        {
            // Total is written with the invariant culture and format "0.00", so 1234.5 becomes
            // 1234.50 with a dot whatever the machine's locale.
            Db.Exec("INSERT INTO hiposfactura_log (DocumentoNo, EmpleadoID, EmpleadoNombre, ClienteID, Nombre, RFC, UsoCFDI, Regimen, FormaPago, Email, CP, Total, Status, Observacion) VALUES ('" +
                Q(doc) + "'," + empId + ",'" + Q(emp) + "'," + cliId + ",'" + Q(nombre) + "','" + Q(rfc) + "','" + Q(uso) + "','" + Q(reg) + "','" + Q(pago) + "','" + Q(email) + "','" + Q(cp) + "'," +
                total.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + ",'" + Q(status) + "','" + Q(obs) + "')");
            // The id is read as the highest log Id after the insert, and callers pass it to
            // SetResult or SetStatus to update the same row.
            int id; int.TryParse(Db.Text("SELECT CONVERT(MAX(Id),CHAR) FROM hiposfactura_log"), out id);
            return id;
        }
        public static void SetResult(int id, string status, string uuid, string payload, string obs)
        {
            // Replaces status, UUID, payload and observation together for the given log row.
            Db.Exec("UPDATE hiposfactura_log SET Status='" + Q(status) + "', UUID='" + Q(uuid) + "', Payload='" + Q(payload) + "', Observacion='" + Q(obs) + "' WHERE Id=" + id);
        }
        public static string[] LogDetalle(int id)
        {
            // Returns eleven columns, with a null Payload turned into an empty string.
            List<string[]> r = Db.Rows("SELECT CONVERT(DocumentoNo,CHAR), Nombre, RFC, UsoCFDI, Regimen, FormaPago, Email, CP, UUID, IFNULL(Payload,''), CONVERT(Total,CHAR) FROM hiposfactura_log WHERE Id=" + id + " LIMIT 1", 11);
            return r.Count > 0 ? r[0] : null;   // 11 = 10 campos + Total
        }

        // ---- Ledger: listado de todas las facturas ya solicitadas (local hiposfactura_log) ----
        // { Id, Ticket, Fecha, Receptor, RFC, Total, Status, UUID, Observacion, Payload }
        public static List<string[]> Ledger()
        {
            // Returns only the 300 newest rows, with the date formatted as yyyy-MM-dd HH:mm.
            return Db.Rows("SELECT CONVERT(Id,CHAR), CONVERT(DocumentoNo,CHAR), DATE_FORMAT(Fecha,'%Y-%m-%d %H:%i'), Nombre, RFC, CONVERT(Total,CHAR), Status, UUID, IFNULL(Observacion,''), IFNULL(Payload,'') FROM hiposfactura_log ORDER BY Id DESC LIMIT 300", 10);
        }
        public static void SetStatus(int id, string status, string obs)
        {
            // Unlike SetResult, this leaves UUID and Payload as they are.
            Db.Exec("UPDATE hiposfactura_log SET Status='" + Q(status) + "', Observacion='" + Q(obs) + "' WHERE Id=" + id);
        }

        // ---- Catalogo en combo y valor seleccionado (guarda solo el codigo, muestra "codigo - descripcion") ----
        public static void FillCat(ComboBox cb, string[][] cat)
        {
            // Clearing first keeps a refill from duplicating items, and item positions follow the
            // catalog's array order.
            cb.Items.Clear();
            foreach (string[] c in cat) cb.Items.Add(c[0] + " - " + c[1]);
        }
        public static string CatCode(ComboBox cb)
        {
            // With no selection the code is an empty string.
            if (cb.SelectedIndex < 0) return "";
            string s = Convert.ToString(cb.SelectedItem);
            int p = s.IndexOf(" - ");
            // Splits at the first " - ", so "G03 - Gastos en general" gives "G03". Text without
            // the separator is returned trimmed.
            return p > 0 ? s.Substring(0, p) : s.Trim();
        }
        public static void SelectCat(ComboBox cb, string code)
        {
            // A null or empty code clears the selection.
            if (string.IsNullOrEmpty(code)) { cb.SelectedIndex = -1; return; }
            for (int i = 0; i < cb.Items.Count; i++)
                if (Convert.ToString(cb.Items[i]).StartsWith(code + " - ")) { cb.SelectedIndex = i; return; }
            cb.SelectedIndex = -1;
        }

        // Valor de configuracion; si falta o esta vacio, se devuelve el valor por defecto.
        public static string Cfg(string k, string def)
        {
            // A missing key, an empty value or an exception from Db.IniGet all fall through to
            // def. For example, Cfg("k", "1") returns "1" when k is unset.
            try { string v = Db.IniGet(k); if (!string.IsNullOrEmpty(v)) return v; } catch { }
            return def;
        }
    }
}
