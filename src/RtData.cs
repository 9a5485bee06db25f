/*
 * Builds day, analysis and stock reports by running SQL text against the sales database and
 * turning the returned text columns into typed row objects. Dates go through SafeDate and
 * free-text keys through Esc before they are concatenated into the SQL. Numbers are converted to
 * CHAR in SQL and parsed back with Dec or TryParse, so unparsable values become 0. Each query
 * method catches exceptions, puts the message in err and returns what it had built (a possibly
 * partial list, 0m or ""). Callers therefore check err instead of catching.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace FenlaLor
{
    internal static class RtData
    {
        /// <summary>
        /// Row cap used in the LIMIT clause of Tickets, so at most 3000 tickets of one day are
        /// returned, newest document numbers first.
        /// </summary>
        public const int TicketLimit = 3000;

        // --- 展示标签;未知值原样返回 ---
        public static string PagoName(string p)
        {
            // Maps stored payment codes to display labels; a code not listed comes back unchanged,
            // and null becomes "".
            switch (p)
            {
                case "Efectivo": return "现金";
                case "Tarjeta": return "刷卡";
                case "Multi": return "混合";
                case "Vale": return "Vale";
                case "Transferencia": return "转账";
                case "Puntos": return "积分抵扣";
                case "Cheque": return "支票";
                case "Pendiente": return "挂账";
                case "Cupon": return "券";
                default: return p ?? "";
            }
        }
        /// <summary>
        /// Only the exact string "2" gets the first label; any other value, including null, gets
        /// the second.
        /// </summary>
        public static string TipoName(string pu) { return pu == "2" ? "批发" : "零售"; }

        // ---- SQL 用:日期白名单化(只许 yyyy-MM-dd,否则取今天) ----
        public static string SafeDate(string f)
        {
            // Input must match yyyy-MM-dd exactly after trimming, so a value with single-digit
            // month or day, or with a time part, fails parsing. It then silently becomes today's
            // date, and the query still runs.
            f = (f ?? "").Trim();
            DateTime dt;
            if (DateTime.TryParseExact(f, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                                       DateTimeStyles.None, out dt))
                return dt.ToString("yyyy-MM-dd");
            return DateTime.Now.ToString("yyyy-MM-dd");
        }
        /// <summary>
        /// Parses with 0m as the fallback value, which is why NULL or non-numeric SQL results turn
        /// into zero amounts.
        /// </summary>
        private static decimal Dec(string s) { return Util.ParseDec(s, 0m); }

        // ---- SQL 用:字符串字面量转义(反斜杠与引号) ----
        private static string Esc(string s) { return (s ?? "").Replace("\\", "\\\\").Replace("'", "''"); }

        // ==================== 日报 ====================
        public class HourRow { public int Hour; public long Tk; public decimal Amt, Ef, Tar; }

        public static List<HourRow> Hours(string fecha, out long totTk, out decimal totAmt,
                                          out decimal totEf, out decimal totTar, out string err)
        {
            var list = new List<HourRow>();
            // The totals start at zero, so a failed query yields an empty list with zero totals
            // and a non-empty err.
            totTk = 0; totAmt = 0; totEf = 0; totTar = 0; err = "";
            string f = SafeDate(fecha);
            try
            {
                // Cash and card are split per ticket. Efectivo pays the full Total in cash. Multi
                // puts LEAST(Efectivo,Total) in cash and the rest in Tar: Total 100 with Efectivo
                // 30 gives Ef 30 and Tar 70, and Efectivo 120 gives Ef 100 and Tar 0. Tarjeta and
                // Transferencia also subtract LEAST(Efectivo,Total). Other payment types count
                // only in Amt. Voided tickets (Anulado) are excluded, and only hours that have
                // sales appear.
                var rows = Db.Rows(
                    "SELECT CONVERT(HOUR(FechaEntrada),CHAR), CONVERT(COUNT(*),CHAR), " +
                    "CONVERT(ROUND(SUM(Total),2),CHAR), " +
                    "CONVERT(ROUND(SUM(CASE WHEN FormaDePago='Efectivo' THEN Total " +
                    "  WHEN FormaDePago='Multi' THEN LEAST(Efectivo,Total) ELSE 0 END),2),CHAR), " +
                    "CONVERT(ROUND(SUM(CASE WHEN FormaDePago IN ('Tarjeta','Transferencia','Multi') " +
                    "  THEN Total-LEAST(Efectivo,Total) ELSE 0 END),2),CHAR) " +
                    "FROM ticket WHERE Fecha='" + f + "' AND Anulado=0 " +
                    "GROUP BY HOUR(FechaEntrada) ORDER BY HOUR(FechaEntrada)", 5);
                foreach (var r in rows)
                {
                    var h = new HourRow();
                    // An hour that does not parse falls back to 0 and would merge visually with
                    // midnight.
                    int hh; h.Hour = int.TryParse(r[0], out hh) ? hh : 0;
                    long tk; h.Tk = long.TryParse(r[1], out tk) ? tk : 0; h.Amt = Dec(r[2]);
                    h.Ef = Dec(r[3]); h.Tar = Dec(r[4]);
                    // The totals are summed from the parsed rows, so they match exactly the
                    // buckets the list holds.
                    list.Add(h); totTk += h.Tk; totAmt += h.Amt; totEf += h.Ef; totTar += h.Tar;
                }
            }
            catch (Exception ex) { err = ex.Message; }
            return list;
        }

        public class CashierRow { public string Name = ""; public long Tk; public decimal Amt, Ef, Tg; }

        public static List<CashierRow> Cashiers(string fecha, out string err)
        {
            var list = new List<CashierRow>(); err = "";
            try
            {
                // Same cash/card split as Hours, grouped per operator. The LEFT JOIN keeps tickets
                // whose OperadorID has no employee row, labelled '?'. Rows are ordered by
                // turnover, highest first.
                var rows = Db.Rows(
                    "SELECT COALESCE(e.Nombre,'?'), CONVERT(COUNT(*),CHAR), " +
                    "CONVERT(ROUND(SUM(t.Total),2),CHAR), " +
                    "CONVERT(ROUND(SUM(CASE WHEN t.FormaDePago='Efectivo' THEN t.Total " +
                    "  WHEN t.FormaDePago='Multi' THEN LEAST(t.Efectivo,t.Total) ELSE 0 END),2),CHAR), " +
                    "CONVERT(ROUND(SUM(CASE WHEN t.FormaDePago IN ('Tarjeta','Transferencia','Multi') " +
                    "  THEN t.Total-LEAST(t.Efectivo,t.Total) ELSE 0 END),2),CHAR) " +
                    "FROM ticket t LEFT JOIN empleado e ON e.EmpleadoID=t.OperadorID " +
                    "WHERE t.Fecha='" + SafeDate(fecha) + "' AND t.Anulado=0 " +
                    "GROUP BY t.OperadorID, e.Nombre ORDER BY SUM(t.Total) DESC", 5);
                foreach (var r in rows)
                {
                    var c = new CashierRow();
                    c.Name = r[0];
                    long tk; c.Tk = long.TryParse(r[1], out tk) ? tk : 0;
                    c.Amt = Dec(r[2]); c.Ef = Dec(r[3]); c.Tg = Dec(r[4]);
                    list.Add(c);
                }
            }
            catch (Exception ex) { err = ex.Message; }
            return list;
        }

        public class TicketRow
        {
            /// <summary>
            /// Doc, Hora and PU are kept as the raw SQL text; Pago is the stored payment code,
            /// which PagoName can turn into a label.
            /// </summary>
            public string Doc = "", Hora = "", Caj = "", Pago = "", PU = "";
            public decimal Tot, Cant;
        }

        public static List<TicketRow> Tickets(string fecha, out string err)
        {
            var list = new List<TicketRow>(); err = "";
            try
            {
                // Lists one day's non-voided tickets, newest document number first, with the time
                // as HH:mm. The second argument to Db.Rows matches the seven selected columns.
                var rows = Db.Rows(
                    "SELECT CONVERT(t.DocumentoNo,CHAR), DATE_FORMAT(t.FechaEntrada,'%H:%i'), " +
                    "COALESCE(e.Nombre,'?'), CONVERT(t.PrecioUsado,CHAR), t.FormaDePago, " +
                    "CONVERT(ROUND(t.Total,2),CHAR), CONVERT(ROUND(t.CantidadTotal,2),CHAR) " +
                    "FROM ticket t LEFT JOIN empleado e ON e.EmpleadoID=t.OperadorID " +
                    "WHERE t.Fecha='" + SafeDate(fecha) + "' AND t.Anulado=0 " +
                    "ORDER BY t.DocumentoNo DESC LIMIT " + RtData.TicketLimit, 7);
                foreach (var r in rows)
                {
                    var t = new TicketRow();
                    t.Doc = r[0]; t.Hora = r[1]; t.Caj = r[2]; t.PU = r[3]; t.Pago = r[4];
                    t.Tot = Dec(r[5]); t.Cant = Dec(r[6]);
                    list.Add(t);
                }
            }
            catch (Exception ex) { err = ex.Message; }
            return list;
        }

        public class LineRow
        {
            /// <summary>
            /// Cant stays text, as returned by SQL, while price and line amount are parsed to
            /// decimals.
            /// </summary>
            public string Nom = "", Cant = "", Barra = "";
            public decimal Pre, Lin;
        }

        public static bool TicketDetail(string doc, out string[] head,
                                        out List<LineRow> lines, out string err)
        {
            // lines is never null even on failure, and head stays null unless the ticket is found.
            head = null; lines = new List<LineRow>(); err = "";
            string d = (doc ?? "").Trim();
            // Trimming digit characters from both ends leaves text whenever any character is not a
            // digit, so only non-empty all-digit document numbers pass. "12a4" leaves "a" and is
            // rejected with BAD_DOC.
            if (d.Length == 0 || !d.Trim(new[] { '0','1','2','3','4','5','6','7','8','9' }).Equals(""))
            { err = "BAD_DOC"; return false; }
            try
            {
                // Unlike the list queries, the header lookup does not filter on Anulado, so voided
                // tickets can still be opened. The head array holds the eight columns in select
                // order: doc, time, payment code, total, cash, quantity, price type, discount.
                var hd = Db.Rows(
                    "SELECT CONVERT(DocumentoNo,CHAR), DATE_FORMAT(FechaEntrada,'%H:%i'), " +
                    "FormaDePago, CONVERT(ROUND(Total,2),CHAR), CONVERT(ROUND(Efectivo,2),CHAR), " +
                    "CONVERT(ROUND(CantidadTotal,2),CHAR), CONVERT(PrecioUsado,CHAR), " +
                    "CONVERT(ROUND(DescuentoTotal,2),CHAR) FROM ticket WHERE DocumentoNo='" + d + "'", 8);
                if (hd.Count == 0) { err = "NOT_FOUND"; return false; }
                head = hd[0];
                // The line amount applies the percentage discount: Cantidad 3, Precio 2.50 and
                // Descuento 10 give 3 × 2.50 × 0.9 = 6.75. Lines are ordered by OrdenNo.
                var ls = Db.Rows(
                    "SELECT NombreES, CONVERT(ROUND(Cantidad,2),CHAR), CONVERT(ROUND(Precio,2),CHAR), " +
                    "CONVERT(ROUND(Cantidad*Precio*(1-Descuento/100),2),CHAR), " +
                    "CONVERT(CodigoBarra,CHAR(40)), CONVERT(ArticuloID,CHAR(40)) " +
                    "FROM ticketarticulo WHERE DocumentoNo='" + d + "' ORDER BY OrdenNo", 6);
                foreach (var r in ls)
                {
                    var l = new LineRow();
                    l.Nom = r[0]; l.Cant = r[1]; l.Pre = Dec(r[2]); l.Lin = Dec(r[3]);
                    // When the barcode is blank or NULL, the article ID is shown in its place.
                    l.Barra = (r[4] ?? "").Trim() == "" ? (r[5] ?? "").Trim() : (r[4] ?? "").Trim();
                    lines.Add(l);
                }
                return true;
            }
            catch (Exception ex) { err = ex.Message; return false; }
        }

        // ==================== 分析 ====================
        public static decimal TotalVentas(string fecha1, string fecha2, out string err)
        {
            err = "";
            try
            {
                // Sums the discounted line amounts, not ticket Total, over an inclusive date
                // range. COALESCE returns 0 when no lines match.
                return Dec(Db.Text(
                    "SELECT CONVERT(ROUND(COALESCE(SUM(ta.Cantidad*ta.Precio*(1-ta.Descuento/100)),0),2),CHAR) " +
                    "FROM ticket t JOIN ticketarticulo ta ON ta.DocumentoNo=t.DocumentoNo " +
                    "WHERE t.Fecha>='" + SafeDate(fecha1) + "' AND t.Fecha<='" + SafeDate(fecha2) + "' AND t.Anulado=0"));
            }
            catch (Exception ex) { err = ex.Message; return 0m; }
        }

        public class ProvRow
        {
            /// <summary>
            /// Prov is NombreCN unless that is empty, then NombreES.
            /// </summary>
            public string Prov = "";
            public long Productos;
            public decimal Vtas, Imp, Stock;
        }

        public static List<ProvRow> ProviderSales(string fecha1, string fecha2, out string err)
        {
            var list = new List<ProvRow>(); err = "";
            string f1 = SafeDate(fecha1), f2 = SafeDate(fecha2);
            try
            {
                // The inner JOIN to articulo drops providers with no articles, and the LEFT JOINs
                // keep articles with no stock or no sales in range. Stock and sales are
                // pre-aggregated per article in subqueries, so joining them does not multiply
                // rows. Grouping is by the two names, so providers sharing both names collapse
                // into one row. Rows are ordered by sales amount descending, then by the first
                // column.
                var rows = Db.Rows(
                    "SELECT COALESCE(NULLIF(p.NombreCN,''), p.NombreES), " +
                    "CONVERT(COUNT(a.ArticuloID),CHAR), " +
                    "CONVERT(ROUND(COALESCE(SUM(v.vtas),0),2),CHAR), " +
                    "CONVERT(ROUND(COALESCE(SUM(v.imp),0),2),CHAR), " +
                    "CONVERT(ROUND(COALESCE(SUM(s.st),0),2),CHAR) " +
                    "FROM proveedor p " +
                    "JOIN articulo a ON a.EmpresaID = p.EmpresaID " +
                    "LEFT JOIN (SELECT ArticuloID, SUM(stock) st FROM stock GROUP BY ArticuloID) s ON s.ArticuloID=a.ArticuloID " +
                    "LEFT JOIN (SELECT ta.ArticuloID, SUM(ta.Cantidad) vtas, SUM(ta.Cantidad*ta.Precio*(1-ta.Descuento/100)) imp " +
                    "  FROM ticket t JOIN ticketarticulo ta ON ta.DocumentoNo=t.DocumentoNo " +
                    "  WHERE t.Fecha>='" + f1 + "' AND t.Fecha<='" + f2 + "' AND t.Anulado=0 GROUP BY ta.ArticuloID) v ON v.ArticuloID=a.ArticuloID " +
                    "GROUP BY p.NombreCN, p.NombreES ORDER BY COALESCE(SUM(v.imp),0) DESC, 1 ASC", 5);
                foreach (var r in rows)
                {
                    var x = new ProvRow();
                    x.Prov = r[0]; long pr; x.Productos = long.TryParse(r[1], out pr) ? pr : 0;
                    x.Vtas = Dec(r[2]); x.Imp = Dec(r[3]); x.Stock = Dec(r[4]);
                    list.Add(x);
                }
            }
            catch (Exception ex) { err = ex.Message; }
            return list;
        }

        public class ProdRow
        {
            public string Cod = "", Nom = "";
            public decimal Stock, Vtas, Imp;
        }

        public static List<ProdRow> ProviderProducts(string prov, string fecha1, string fecha2,
                                                     string sort, bool desc, bool solo, out string err)
        {
            var list = new List<ProdRow>(); err = "";
            string pe = Esc(prov);
            string f1 = SafeDate(fecha1), f2 = SafeDate(fecha2);
            // Sort keys map to the numbers behind the text columns: stock, imp, and any other
            // value, including null, sorts by quantity sold.
            string sq = sort == "stock" ? "COALESCE(s.st,0)" : (sort == "imp" ? "COALESCE(v.imp,0)" : "COALESCE(v.vtas,0)");
            // Sort direction comes only from the bool, so just DESC or ASC reaches the SQL.
            string dir = desc ? "DESC" : "ASC";
            // With solo set, articles without sales in the date range are dropped, because v.vtas
            // is NULL only when the sales subquery had no row for them.
            string onlySold = solo ? " AND v.vtas IS NOT NULL " : "";
            try
            {
                // The provider is matched against either its Spanish or Chinese name, the same
                // values ProviderSales returns in Prov. The ArticuloID tiebreak keeps the order
                // stable for equal sort values.
                var rows = Db.Rows(
                    "SELECT a.ArticuloID, a.NombreES, CONVERT(ROUND(COALESCE(s.st,0),2),CHAR), " +
                    "CONVERT(ROUND(COALESCE(v.vtas,0),2),CHAR), CONVERT(ROUND(COALESCE(v.imp,0),2),CHAR) " +
                    "FROM articulo a JOIN proveedor p ON p.EmpresaID = a.EmpresaID " +
                    "LEFT JOIN (SELECT ArticuloID, SUM(stock) st FROM stock GROUP BY ArticuloID) s ON s.ArticuloID=a.ArticuloID " +
                    "LEFT JOIN (SELECT ta.ArticuloID, SUM(ta.Cantidad) vtas, SUM(ta.Cantidad*ta.Precio*(1-ta.Descuento/100)) imp " +
                    "  FROM ticket t JOIN ticketarticulo ta ON ta.DocumentoNo=t.DocumentoNo " +
                    "  WHERE t.Fecha>='" + f1 + "' AND t.Fecha<='" + f2 + "' AND t.Anulado=0 GROUP BY ta.ArticuloID) v ON v.ArticuloID=a.ArticuloID " +
                    "WHERE (p.NombreES='" + pe + "' OR p.NombreCN='" + pe + "') " + onlySold +
                    "ORDER BY " + sq + " " + dir + ", a.ArticuloID ASC", 5);
                foreach (var r in rows)
                {
                    var p = new ProdRow();
                    p.Cod = r[0]; p.Nom = r[1]; p.Stock = Dec(r[2]); p.Vtas = Dec(r[3]); p.Imp = Dec(r[4]);
                    list.Add(p);
                }
            }
            catch (Exception ex) { err = ex.Message; }
            return list;
        }

        /// <summary>
        /// One calendar day of an article's sales: quantity and discounted amount.
        /// </summary>
        public class DayRow { public string Fecha = ""; public decimal Cant, Imp; }
        public class ArtDetail
        {
            public string Cod = "", Nom = "";
            public decimal Stock;
            /// <summary>
            /// Prices and the cost date stay as the SQL text for display.
            /// </summary>
            public string Coste = "", FechaCoste = "", Detalle = "", Mayor = "";
            public List<DayRow> Days = new List<DayRow>();
        }

        public static ArtDetail ProductDetail(string art, string fecha1, string fecha2, out string err)
        {
            var d = new ArtDetail(); err = "";
            string ae = Esc(art);
            string f1 = SafeDate(fecha1), f2 = SafeDate(fecha2);
            try
            {
                // Stock comes from a correlated subquery summing every stock row for the article,
                // and is 0 when there are none.
                var hd = Db.Rows(
                    "SELECT a.ArticuloID, a.NombreES, CONVERT(ROUND(a.PrecioCoste,2),CHAR), " +
                    "DATE_FORMAT(a.FechaPrecioCoste,'%Y-%m-%d'), CONVERT(ROUND(a.PrecioDetalle,2),CHAR), " +
                    "CONVERT(ROUND(a.PrecioMayor,2),CHAR), " +
                    "CONVERT(ROUND(COALESCE((SELECT SUM(stock) FROM stock WHERE ArticuloID=a.ArticuloID),0),2),CHAR) " +
                    "FROM articulo a WHERE a.ArticuloID='" + ae + "' LIMIT 1", 7);
                // An unknown article leaves the defaults in place (empty strings, zero stock), but
                // the daily query still runs, so Days can be filled even without a header.
                if (hd.Count > 0)
                {
                    d.Cod = hd[0][0]; d.Nom = hd[0][1]; d.Coste = hd[0][2]; d.FechaCoste = hd[0][3];
                    d.Detalle = hd[0][4]; d.Mayor = hd[0][5]; d.Stock = Dec(hd[0][6]);
                }
                // Only days with non-voided sales of the article appear; days without sales are
                // absent, not zero rows.
                var days = Db.Rows(
                    "SELECT DATE_FORMAT(t.Fecha,'%Y-%m-%d'), CONVERT(ROUND(SUM(ta.Cantidad),2),CHAR), " +
                    "CONVERT(ROUND(SUM(ta.Cantidad*ta.Precio*(1-ta.Descuento/100)),2),CHAR) " +
                    "FROM ticket t JOIN ticketarticulo ta ON ta.DocumentoNo=t.DocumentoNo " +
                    "WHERE ta.ArticuloID='" + ae + "' AND t.Fecha>='" + f1 + "' AND t.Fecha<='" + f2 + "' " +
                    "AND t.Anulado=0 GROUP BY t.Fecha ORDER BY t.Fecha", 3);
                foreach (var r in days)
                {
                    var dr = new DayRow();
                    dr.Fecha = r[0]; dr.Cant = Dec(r[1]); dr.Imp = Dec(r[2]);
                    d.Days.Add(dr);
                }
            }
            catch (Exception ex) { err = ex.Message; }
            return d;
        }

        // ==================== 库存快照 ====================
        public class StockRow
        {
            public string Cod = "", Nom = "", Prov = "";
            /// <summary>
            /// Imp is not filled by StockList and stays 0.
            /// </summary>
            public decimal Stock, StockVal, Vtas, Imp, Coste, Detalle, Mayor;
        }

        public static decimal StockTotal(out string err)
        {
            err = "";
            // Values all stock at cost price with no date filter; stock rows with no matching
            // article drop out of the inner join.
            try { return Dec(Db.Text("SELECT CONVERT(ROUND(COALESCE(SUM(s.stock*a.PrecioCoste),0),2),CHAR) FROM stock s JOIN articulo a ON a.ArticuloID=s.ArticuloID")); }
            catch (Exception ex) { err = ex.Message; return 0m; }
        }

        public static string FirstSaleDate(out string err)
        {
            err = "";
            try
            {
                // MIN over no rows gives NULL, so an empty history returns "".
                string f = Db.Text("SELECT DATE_FORMAT(MIN(Fecha),'%Y-%m-%d') FROM ticket WHERE Anulado=0");
                return (f == null || f == "") ? "" : f;
            }
            catch (Exception ex) { err = ex.Message; return ""; }
        }

        // 单个品的全量销售数量(不分日期,未取消)
        public static decimal ArtTotalVtas(string art, out string err)
        {
            err = "";
            string ae = Esc(art);
            try
            {
                // Sums quantities only, over all dates; the result is 0 when the article has no
                // non-voided lines.
                return Dec(Db.Text(
                    "SELECT CONVERT(ROUND(COALESCE(SUM(ta.Cantidad),0),2),CHAR) " +
                    "FROM ticketarticulo ta JOIN ticket t ON t.DocumentoNo=ta.DocumentoNo " +
                    "WHERE ta.ArticuloID='" + ae + "' AND t.Anulado=0"));
            }
            catch (Exception ex) { err = ex.Message; return 0m; }
        }

        public static List<StockRow> StockList(string prov, string fecha1, string fecha2,
                                               string sort, bool desc, out string err)
        {
            var list = new List<StockRow>(); err = "";
            string f1 = SafeDate(fecha1), f2 = SafeDate(fecha2);
            // An empty prov means every provider. Any other value filters on EmpresaID (the
            // provider key, not a name), so null prov filters on an empty ID.
            string pe = prov == "" ? "" : " AND p.EmpresaID='" + Esc(prov) + "' ";
            try
            {
                // Only articles whose summed stock is positive are listed, always ordered by
                // ArticuloID. The LEFT JOIN to proveedor keeps articles without a provider, with
                // an empty provider name. StockVal is the summed stock times cost price.
                var rows = Db.Rows(
                    "SELECT a.ArticuloID, a.NombreES, COALESCE(p.NombreES,''), " +
                    "CONVERT(ROUND(COALESCE(s.st,0),2),CHAR), CONVERT(ROUND(COALESCE(s.st*a.PrecioCoste,0),2),CHAR), " +
                    "CONVERT(ROUND(COALESCE(v.vtas,0),2),CHAR), CONVERT(ROUND(a.PrecioCoste,2),CHAR), " +
                    "CONVERT(ROUND(a.PrecioDetalle,2),CHAR), CONVERT(ROUND(a.PrecioMayor,2),CHAR) " +
                    "FROM articulo a LEFT JOIN proveedor p ON p.EmpresaID = a.EmpresaID " +
                    "LEFT JOIN (SELECT ArticuloID, SUM(stock) st FROM stock GROUP BY ArticuloID) s ON s.ArticuloID = a.ArticuloID " +
                    "LEFT JOIN (SELECT ta.ArticuloID, SUM(ta.Cantidad) vtas " +
                    "  FROM ticket t JOIN ticketarticulo ta ON ta.DocumentoNo=t.DocumentoNo " +
                    "  WHERE t.Fecha>='" + f1 + "' AND t.Fecha<='" + f2 + "' AND t.Anulado=0 GROUP BY ta.ArticuloID) v ON v.ArticuloID = a.ArticuloID " +
                    "WHERE COALESCE(s.st,0) > 0 " + pe +
                    "ORDER BY a.ArticuloID ASC", 9);
                foreach (var r in rows)
                {
                    var x = new StockRow();
                    x.Cod = r[0]; x.Nom = r[1]; x.Prov = r[2];
                    x.Stock = Dec(r[3]); x.StockVal = Dec(r[4]); x.Vtas = Dec(r[5]);
                    // Coste, Detalle and Mayor are parsed with Dec, so a NULL price becomes 0.
                    x.Coste = Dec(r[6]); x.Detalle = Dec(r[7]); x.Mayor = Dec(r[8]);
                    list.Add(x);
                }
            }
            catch (Exception ex) { err = ex.Message; }
            return list;
        }
    }
}
