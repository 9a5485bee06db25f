/*
 * Holds global-sale settings in static fields loaded from and saved to one database row, and uses
 * them to choose tickets for a global invoice. FiltrarVer reads non-voided tickets in a date range
 * with their latest invoice-log status and filters them by the VgCfg limits, so Load should run
 * first. Archivar records the chosen tickets against an invoice folio and Archivo searches that
 * record. SQL is built by concatenation, with text passed through FacturaData.Q and numbers
 * rewritten by ToLong and Num.
 */
using System.Collections.Generic;
using System.Globalization;

namespace FenlaLor;

/// <summary>全局销售 (Venta Global) 参数。</summary>
internal static class VgCfg
{
    /// <summary>
    /// Zero for MontoMax or MaxTickets means no limit in FiltrarVer.
    /// </summary>
    public static decimal MontoMax;
    public static int MinTickets, MaxTickets;
    public static bool Habilitado = true;

    public static void Load()
    {
        try
        {
            // Values come back as text with IFNULL defaults of 0 and enabled; with no row the
            // fields keep their current values, and a database error is swallowed.
            var r = Db.Rows("SELECT CONVERT(IFNULL(monto_max_por_ticket,0),CHAR), CONVERT(IFNULL(min_tickets,0),CHAR), CONVERT(IFNULL(max_tickets,0),CHAR), CONVERT(IFNULL(habilitado,1),CHAR) FROM venta_global_config WHERE id=1 LIMIT 1", 4);
            if (r.Count > 0)
            {
                // A failed parse sets the field to 0, which means no limit.
                decimal.TryParse(r[0][0], NumberStyles.Any, CultureInfo.InvariantCulture, out MontoMax);
                int.TryParse(r[0][1], out MinTickets);
                int.TryParse(r[0][2], out MaxTickets);
                // Only the exact text "0" disables.
                Habilitado = r[0][3] != "0";
            }
        }
        catch { }
    }

    public static void Save(decimal monto, int min, int max, bool hab)
    {
        MontoMax = monto; MinTickets = min; MaxTickets = max; Habilitado = hab;
        // An upsert on id 1 keeps a single settings row; amounts use invariant formatting so
        // the decimal point stays a dot. A failed write is passed on to the caller.
        Db.Exec("INSERT INTO venta_global_config (id, monto_max_por_ticket, min_tickets, max_tickets, habilitado) VALUES (1," +
            monto.ToString("0.00", CultureInfo.InvariantCulture) + "," + min + "," + max + "," + (hab ? 1 : 0) +
            ") ON DUPLICATE KEY UPDATE monto_max_por_ticket=" + monto.ToString("0.00", CultureInfo.InvariantCulture) +
            ", min_tickets=" + min + ", max_tickets=" + max + ", habilitado=" + (hab ? 1 : 0));
    }
}

internal static class VgData
{
    /// <summary>查可并入全局发票的小票：跳过已开票或已并入全局的、超过单票上限的，达到最大张数即止。</summary>
    public static List<string[]> FiltrarVer(System.DateTime desde, System.DateTime hasta)
    {
        var lis = new List<string[]>();
        string a = desde.ToString("yyyy-MM-dd"), b = hasta.ToString("yyyy-MM-dd");
        // Latest status per ticket is taken from the highest log Id; dates are passed as
        // yyyy-MM-dd text and rows come ordered by ticket number.
        var rows = Db.Rows("SELECT CONVERT(t.DocumentoNo,CHAR), DATE_FORMAT(t.FechaEntrada,'%Y-%m-%d %H:%i'), CONVERT(ROUND(t.Total,2),CHAR), COALESCE(e.Nombre,''), IFNULL((SELECT x.Status FROM hiposfactura_log x WHERE x.DocumentoNo=t.DocumentoNo ORDER BY x.Id DESC LIMIT 1),'') FROM ticket t LEFT JOIN empleado e ON e.EmpleadoID=t.OperadorID WHERE t.Anulado=0 AND t.Fecha BETWEEN '" + a + "' AND '" + b + "' ORDER BY t.DocumentoNo", 5);
        foreach (var r in rows)
        {
            if (r[4] == "emitida" || r[4] == "global") continue;
            decimal m;
            decimal.TryParse(r[2], NumberStyles.Any, CultureInfo.InvariantCulture, out m);
            // E.g. with MontoMax 500 a 620.00 ticket is skipped; an unparsable total counts as 0
            // and passes.
            if (VgCfg.MontoMax > 0 && m > VgCfg.MontoMax) continue;
            lis.Add(r);
            // Because rows are ordered by DocumentoNo, the cap keeps the lowest-numbered eligible
            // tickets.
            if (VgCfg.MaxTickets > 0 && lis.Count >= VgCfg.MaxTickets) break;
        }
        return lis;
    }

    /// <summary>
    /// Expects rows shaped like FiltrarVer's: number at index 0, date at 1, amount at 2.
    /// </summary>
    public static void Archivar(string folio, decimal total, decimal iva, List<string[]> tickets)
    {
        // Each ticket becomes one row repeating the invoice totals; an error stops the rest
        // and is passed on to the caller, leaving a partial archive.
        foreach (var t in tickets)
            Db.Exec("INSERT INTO venta_global_archivo (folio_cfdi_global, fecha_generacion, total_monto, total_iva, ticket_id, numero_ticket, monto_ticket, fecha_ticket) VALUES ('" +
                FacturaData.Q(folio) + "', NOW(), " + total.ToString("0.00", CultureInfo.InvariantCulture) + ", " + iva.ToString("0.00", CultureInfo.InvariantCulture) + ", " +
                ToLong(t[0]) + ", '" + FacturaData.Q(t[0]) + "', " + Num(t[2]) + ", '" + FacturaData.Q(t[1]) + "')");
    }

    /// <summary>
    /// An empty argument skips its filter; dates compare on the day part, the folio is a substring
    /// match, and results are newest first, at most 5000 rows.
    /// </summary>
    public static List<string[]> Archivo(string desde, string hasta, string folio)
    {
        string w = " WHERE 1=1";
        if (desde != "") w += " AND DATE(fecha_generacion)>='" + FacturaData.Q(desde) + "'";
        if (hasta != "") w += " AND DATE(fecha_generacion)<='" + FacturaData.Q(hasta) + "'";
        if (folio != "") w += " AND folio_cfdi_global LIKE '%" + FacturaData.Q(folio) + "%'";
        return Db.Rows("SELECT CONVERT(id,CHAR), folio_cfdi_global, DATE_FORMAT(fecha_generacion,'%Y-%m-%d %H:%i'), CONVERT(total_monto,CHAR), CONVERT(total_iva,CHAR), numero_ticket, CONVERT(monto_ticket,CHAR), DATE_FORMAT(fecha_ticket,'%Y-%m-%d %H:%i') FROM venta_global_archivo" + w + " ORDER BY id DESC LIMIT 5000", 8);
    }

    /// <summary>
    /// Unparsable text becomes 0 or 0.00, so the INSERT always receives a numeric literal.
    /// </summary>
    private static string ToLong(string s) { long v; long.TryParse(s, out v); return v.ToString(CultureInfo.InvariantCulture); }
    private static string Num(string s) { decimal v; decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out v); return v.ToString("0.00", CultureInfo.InvariantCulture); }
}
