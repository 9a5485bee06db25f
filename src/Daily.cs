/*
 * Builds a read-only end-of-day sales summary from the ticket and payment tables and renders it as
 * a receipt. Load runs three grouped queries for one date and merges their rows by cashier name
 * into DailyCashier entries, adding each amount to the day totals in DailyData as it goes. A query
 * that fails leaves its part at zero, and only the first failure message is kept. BuildReceiptText
 * and BuildReceiptBytes lay out the same lines for the width PaperChars picks. The byte version
 * adds printer command sequences and code page 936 text, and Print hands those bytes to
 * Drawer.Send.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace FenlaLor
{
    // 今日营业数据
    //   数据来源: SQL 的销售流水 (ticket / ticketcobro), 按收银员汇总
    //   只读, 完全不动数据库

    internal class DailyCashier
    {
        /// <summary>
        /// Name is the key Load uses to merge the three queries' rows, so every amount for one name
        /// lands in one entry.
        /// </summary>
        public string Name = "";
        public int Tickets;
        public decimal Total;
        public decimal Cash;
        public decimal Card;
        public decimal Trans;
        public decimal Puntos;
        public decimal Cupon;
        public decimal MP;
        public decimal ST;
    }

    /// <summary>
    /// Result of one Load call: day totals built up alongside the per-cashier sums, Rows sorted by
    /// name, and Error holding the first query failure message or staying empty.
    /// </summary>
    internal class DailyData
    {
        public string Date = "";
        public string Stamp = "";
        public int Tickets;
        public decimal Total;
        public decimal Cash;
        public decimal Card;
        public decimal Trans;
        public decimal Puntos;
        public decimal Cupon;
        public decimal MP;
        public decimal ST;
        public List<DailyCashier> Rows = new List<DailyCashier>();
        /// <summary>
        /// StatFound only reports whether a file exists at StatPath; Load never reads that file.
        /// </summary>
        public bool StatFound;
        public string StatPath = "";
        public string Error = "";
    }

    internal static class Daily
    {
        // ---------------- 纸张宽度 ----------------
        public static int PaperChars()
        {
            // The ini setting wins: 58 gives 32 characters per line and 80 gives 48. Otherwise the
            // printer name is searched for '58' and then '80', so a name containing both gets 32.
            // The result is 48 when neither number matches or when the name lookup throws.
            string v = (Db.IniGet("paper_width") ?? "").Trim(); // 58 或 80
            if (v == "58") return 32;
            if (v == "80") return 48;
            try
            {
                string pn = Drawer.PrinterName() ?? "";
                if (pn.IndexOf("58", StringComparison.Ordinal) >= 0) return 32;
                if (pn.IndexOf("80", StringComparison.Ordinal) >= 0) return 48;
            }
            catch { }
            return 48;
        }

        // 非 ASCII 字符按 2 格算
        public static int Disp(string s)
        {
            // Counts display cells, with each char above 127 taking two and every other char one,
            // so 'Café' measures 5; a null string measures 0.
            int n = 0;
            string t = s ?? "";
            for (int i = 0; i < t.Length; i++)
            {
                char ch = t[i];
                n += (ch > 127) ? 2 : 1;
            }
            return n;
        }

        public static string PadLR(string left, string right, int w)
        {
            // gap is the width left over after both texts, e.g. w=32, '  Venta' at 7 cells and an
            // 8-cell amount give 17 spaces. It never drops below one space, so texts that together
            // overflow w produce a line wider than w.
            int gap = w - Disp(left) - Disp(right);
            if (gap < 1) gap = 1;
            return left + new string(' ', gap) + right;
        }

        public static string Center(string s, int w)
        {
            // Pads on the left only, using half the spare width rounded down: w=32 and the 13-cell
            // 'CORTE DE CAJA' give 9 spaces. Text wider than w gets no padding.
            int pad = (w - Disp(s)) / 2;
            if (pad < 0) pad = 0;
            return new string(' ', pad) + s;
        }

        public static string Rule(int w, char c) { return new string(c, w); }

        // ---------------- 读取 ----------------
        public static DailyData Load() { return Load(DateTime.Today.ToString("yyyy-MM-dd")); }

        public static DailyData Load(string date)
        {
            DailyData d = new DailyData();
            d.Date = date;
            // Stamp records when this load ran, not the queried date, so a past date still shows
            // the current time.
            d.Stamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            // When the ini value is empty, the first of two fixed paths that exists is used. If
            // neither exists, the first path is kept, so StatFound comes out false rather than the
            // path staying blank.
            d.StatPath = Db.IniGet("bhpay_stats");
            if (d.StatPath == "")
            {
                string p1 = @"C:\JalsavikPOS\Tools\bhpay_stats.csv";
                string p2 = @"C:\BritelixSoft\Tools\bhpay_stats.csv";
                if (File.Exists(p1)) d.StatPath = p1;
                else if (File.Exists(p2)) d.StatPath = p2;
                else d.StatPath = p1;
            }
            d.StatFound = File.Exists(d.StatPath);

            // Keyed by cashier name, so the payment and MP/ST queries can add their amounts to the
            // entries the ticket query created.
            Dictionary<string, DailyCashier> byName = new Dictionary<string, DailyCashier>();
            // qd is either a normalized yyyy-MM-dd string or empty, so the caller's raw text is
            // never placed in the SQL.
            string qd = SqlDate(date);

            try
            {
                // First query: ticket count and rounded sales per operator for non-voided tickets,
                // and the only source of d.Tickets and d.Total. Numbers come back as text through
                // CONVERT. A bad count stays 0 via TryParse, and amounts go through Util.ParseDec
                // with 0m as its fallback argument.
                foreach (string[] r in Db.Rows(
                    "SELECT COALESCE(e.Nombre,'?'), CONVERT(COUNT(*),CHAR), CONVERT(ROUND(COALESCE(SUM(t.Total),0),2),CHAR) "
                    + "FROM ticket t LEFT JOIN empleado e ON e.EmpleadoID=t.OperadorID "
                    + "WHERE t.Fecha='" + qd + "' AND t.Anulado=0 "
                    + "GROUP BY t.OperadorID, e.Nombre ORDER BY t.OperadorID", 3))
                {
                    DailyCashier c = new DailyCashier();
                    c.Name = r[0];
                    int.TryParse(r[1], out c.Tickets);
                    c.Total = Util.ParseDec(r[2], 0m);
                    // This is an assignment, so a later group with the same name replaces the
                    // earlier entry in byName, while its counts still go into the day totals.
                    byName[c.Name] = c;
                    d.Tickets += c.Tickets;
                    d.Total += c.Total;
                }
            }
            catch (Exception e) { d.Error = e.Message; }

            try
            {
                // Second query: payment amounts per operator and payment method, restricted to the
                // same day's non-voided tickets.
                foreach (string[] r in Db.Rows(
                    "SELECT COALESCE(e.Nombre,'?'), CONVERT(tc.FormaDePago,CHAR), CONVERT(ROUND(SUM(tc.Importe),2),CHAR) "
                    + "FROM ticketcobro tc JOIN ticket t ON t.DocumentoNo=tc.DocumentoNo LEFT JOIN empleado e ON e.EmpleadoID=t.OperadorID "
                    + "WHERE t.Fecha='" + qd + "' AND t.Anulado=0 "
                    + "GROUP BY t.OperadorID, e.Nombre, tc.FormaDePago", 3))
                {
                    string who = r[0];
                    string forma = r[1].Trim();
                    decimal amt = Util.ParseDec(r[2], 0m);
                    // Only these five exact method strings are counted after trimming. Any other
                    // value, including a case variant, is left out of both the cashier and the day
                    // totals.
                    if (forma != "Efectivo" && forma != "Tarjeta" && forma != "Transferencia" && forma != "Puntos" && forma != "Cupon")
                    {
                        continue;
                    }
                    DailyCashier c;
                    // A cashier who has payments but no row from the first query gets a new entry
                    // with zero tickets and zero sales.
                    if (!byName.TryGetValue(who, out c)) { c = new DailyCashier(); c.Name = who; byName[who] = c; }
                    // The final else books 'Puntos', which is the only method left once the filter
                    // above has run.
                    if (forma == "Efectivo") { c.Cash += amt; d.Cash += amt; }
                    else if (forma == "Tarjeta") { c.Card += amt; d.Card += amt; }
                    else if (forma == "Transferencia") { c.Trans += amt; d.Trans += amt; }
                    else if (forma == "Cupon") { c.Cupon += amt; d.Cupon += amt; }
                    else { c.Puntos += amt; d.Puntos += amt; }
                }
            }
            catch (Exception e) { if (d.Error == "") d.Error = e.Message; }

            try
            {
                // Third query: card payments only, split by the Observacion text. A note
                // containing 'MT' adds to MP, one containing 'ST' adds to ST, and one containing
                // both adds to both.
                foreach (string[] r in Db.Rows(
                    "SELECT COALESCE(e.Nombre,'?'), CONVERT(ROUND(SUM(CASE WHEN tc.Observacion LIKE '%MT%' THEN tc.Importe ELSE 0 END),2),CHAR), "
                    + "CONVERT(ROUND(SUM(CASE WHEN tc.Observacion LIKE '%ST%' THEN tc.Importe ELSE 0 END),2),CHAR) "
                    + "FROM ticketcobro tc JOIN ticket t ON t.DocumentoNo=tc.DocumentoNo LEFT JOIN empleado e ON e.EmpleadoID=t.OperadorID "
                    + "WHERE t.Fecha='" + qd + "' AND t.Anulado=0 AND tc.FormaDePago='Tarjeta' "
                    + "GROUP BY t.OperadorID, e.Nombre", 3))
                {
                    string who = r[0];
                    decimal mp = Util.ParseDec(r[1], 0m);
                    decimal st = Util.ParseDec(r[2], 0m);
                    if (mp == 0 && st == 0) continue;
                    // Day MP and ST take every operator's amounts, but the per-cashier values are
                    // set only for names already in byName, because this query never creates
                    // entries.
                    d.MP += mp; d.ST += st;
                    DailyCashier c;
                    if (byName.TryGetValue(who, out c)) { c.MP += mp; c.ST += st; }
                }
            }
            catch (Exception e) { if (d.Error == "") d.Error = e.Message; }

            // Entries are sorted by ordinal comparison of names, i.e. by character code. This is
            // not culture order, and not the operator-id order the first query used.
            foreach (DailyCashier c in byName.Values) d.Rows.Add(c);
            d.Rows.Sort(delegate(DailyCashier a, DailyCashier b) { return string.CompareOrdinal(a.Name, b.Name); });
            return d;
        }

        // 只接受 yyyy-MM-dd 格式的日期放进 SQL
        private static string SqlDate(string date)
        {
            DateTime dt;
            // The string is trimmed and then parsed exactly with the invariant culture. A
            // single-digit month or an appended time fails, and the method returns empty.
            if (DateTime.TryParseExact((date ?? "").Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
                return dt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            return "";
        }

        // ---------------- 纸上版面 ----------------
        public static string BuildReceiptText(DailyData d)
        {
            // Produces the same lines as BuildReceiptBytes but without printer commands, so a
            // layout change must be made in both. Transfer and points lines appear only when
            // positive, and the cashier MP/ST pair only when either value is positive. The
            // day-level MP and ST lines always print.
            int w = PaperChars();
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(Center("DORNETRA", w));
            sb.AppendLine(Center("CORTE DE CAJA", w));
            sb.AppendLine(Rule(w, '-'));
            sb.AppendLine("Fecha: " + d.Date);
            sb.AppendLine("Impreso: " + d.Stamp);
            foreach (DailyCashier c in d.Rows)
            {
                sb.AppendLine(c.Name);
                sb.AppendLine(PadLR("  Venta", Util.Money(c.Total), w));
                sb.AppendLine(PadLR("  Efectivo", Util.Money(c.Cash), w));
                sb.AppendLine(PadLR("  Tarjeta", Util.Money(c.Card), w));
                if (c.Trans > 0) sb.AppendLine(PadLR("  Transfer.", Util.Money(c.Trans), w));
                if (c.Puntos > 0) sb.AppendLine(PadLR("  Puntos", Util.Money(c.Puntos), w));
                if (c.MP > 0 || c.ST > 0)
                {
                    sb.AppendLine(PadLR("    MP", Util.Money(c.MP), w));
                    sb.AppendLine(PadLR("    ST", Util.Money(c.ST), w));
                }
                sb.AppendLine(Rule(w, '-'));
            }
            sb.AppendLine(PadLR("TOTAL DEL DIA", Util.Money(d.Total), w));
            sb.AppendLine(PadLR("Total efectivo", Util.Money(d.Cash), w));
            sb.AppendLine(PadLR("Total tarjeta", Util.Money(d.Card), w));
            if (d.Trans > 0) sb.AppendLine(PadLR("Total transfer.", Util.Money(d.Trans), w));
            if (d.Puntos > 0) sb.AppendLine(PadLR("Total puntos", Util.Money(d.Puntos), w));
            sb.AppendLine(PadLR("Total MP", Util.Money(d.MP), w));
            sb.AppendLine(PadLR("Total ST", Util.Money(d.ST), w));
            sb.AppendLine(PadLR("Tickets", d.Tickets.ToString(), w));
            sb.AppendLine(Rule(w, '-'));
            return sb.ToString();
        }

        public static byte[] BuildReceiptBytes(DailyData d)
        {
            // All text passes through Wr as code page 936 bytes, while the command arrays below
            // are written raw between text segments.
            Encoding gb = Encoding.GetEncoding(936);
            MemoryStream ms = new MemoryStream();
            byte[] init = { 0x1B, 0x40 };
            byte[] center = { 0x1B, 0x61, 0x01 };
            byte[] left = { 0x1B, 0x61, 0x00 };
            byte[] bigOn = { 0x1B, 0x45, 0x01 };
            byte[] bigOff = { 0x1B, 0x45, 0x00 };
            byte[] cut = { 0x1D, 0x56, 0x42, 0x00 };
            // The init sequence is written before any other byte of the receipt.
            ms.Write(init, 0, init.Length);

            int w = PaperChars();
            // The header goes out with center and bigOn set, then bigOff and left apply for the
            // body. Every later bigOn is followed by bigOff right after its single line.
            ms.Write(center, 0, center.Length);
            ms.Write(bigOn, 0, bigOn.Length);
            Wr(ms, gb, Center("DORNETRA", w) + "\n");
            Wr(ms, gb, Center("CORTE DE CAJA", w) + "\n");
            ms.Write(bigOff, 0, bigOff.Length);

            ms.Write(left, 0, left.Length);
            Wr(ms, gb, Rule(w, '-') + "\n");
            Wr(ms, gb, "Fecha: " + d.Date + "\n");
            Wr(ms, gb, "Impreso: " + d.Stamp + "\n");
            foreach (DailyCashier c in d.Rows)
            {
                ms.Write(bigOn, 0, bigOn.Length);
                Wr(ms, gb, c.Name + "\n");
                ms.Write(bigOff, 0, bigOff.Length);
                Wr(ms, gb, PadLR("  Venta", Util.Money(c.Total), w) + "\n");
                Wr(ms, gb, PadLR("  Efectivo", Util.Money(c.Cash), w) + "\n");
                Wr(ms, gb, PadLR("  Tarjeta", Util.Money(c.Card), w) + "\n");
                if (c.Trans > 0) Wr(ms, gb, PadLR("  Transfer.", Util.Money(c.Trans), w) + "\n");
                if (c.Puntos > 0) Wr(ms, gb, PadLR("  Puntos", Util.Money(c.Puntos), w) + "\n");
                if (c.MP > 0 || c.ST > 0)
                {
                    Wr(ms, gb, PadLR("    MP", Util.Money(c.MP), w) + "\n");
                    Wr(ms, gb, PadLR("    ST", Util.Money(c.ST), w) + "\n");
                }
                Wr(ms, gb, Rule(w, '-') + "\n");
            }
            ms.Write(bigOn, 0, bigOn.Length);
            Wr(ms, gb, PadLR("TOTAL DEL DIA", Util.Money(d.Total), w) + "\n");
            ms.Write(bigOff, 0, bigOff.Length);
            Wr(ms, gb, PadLR("Total efectivo", Util.Money(d.Cash), w) + "\n");
            Wr(ms, gb, PadLR("Total tarjeta", Util.Money(d.Card), w) + "\n");
            if (d.Trans > 0) Wr(ms, gb, PadLR("Total transfer.", Util.Money(d.Trans), w) + "\n");
            if (d.Puntos > 0) Wr(ms, gb, PadLR("Total puntos", Util.Money(d.Puntos), w) + "\n");
            Wr(ms, gb, PadLR("Total MP", Util.Money(d.MP), w) + "\n");
            Wr(ms, gb, PadLR("Total ST", Util.Money(d.ST), w) + "\n");
            Wr(ms, gb, PadLR("Tickets", d.Tickets.ToString(), w) + "\n");
            Wr(ms, gb, Rule(w, '-') + "\n");
            // Three empty lines come before the cut sequence, which is the last thing written.
            Wr(ms, gb, "\n\n\n");
            ms.Write(cut, 0, cut.Length);
            return ms.ToArray();
        }

        private static void Wr(MemoryStream ms, Encoding enc, string s)
        {
            // Encodes one string and appends it; ToArray at the end copies the whole stream into
            // the returned array.
            byte[] b = enc.GetBytes(s);
            ms.Write(b, 0, b.Length);
        }

        public static bool Print(DailyData d, out string err)
        {
            // Rebuilds the bytes from d on every call. The return value and err come straight from
            // Drawer.Send, which is given a fixed label as its second argument.
            return Drawer.Send(BuildReceiptBytes(d), "DORNETRA 营业结账单", out err);
        }
    }
}
