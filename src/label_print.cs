/*
 * Supplies the data and layout rules for printing product labels. LpSpec describes a sheet by its
 * size in mm and its label grid. LpPlan maps a running label index to a page and slot when the
 * first page starts partway through. LpHit holds one product's label data and print history, and
 * LpCfg loads store-wide settings from a single database row. LabelDesign reads line-based
 * templates and turns each template into text lines and style entries for a product. Styles and
 * Lines walk the same Items, but Lines skips empty values, so the two lists can differ in length.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Globalization;
using System.Windows.Forms;


namespace FenlaLor
{
    /// <summary>一种纸张 (对应一行 hipo_label_format)</summary>
    public class LpSpec
    {
        public string Tipo = "normal"; // normal/oferta
        public string Cod = "N1";      // 锁标签号: N1/N2/O1/O2/P1/P2
        public string Name = "";
        public int W = 100, H = 60;    // mm
        public int Cols = 2, Rows = 4;
        public LpSpec(string tipo, string cod, string name, int w, int h, int cols, int rows)
        { Tipo = tipo; Cod = cod; Name = name; W = w; H = h; Cols = cols; Rows = rows; }
        /// <summary>
        /// Number of labels on one sheet: 2 columns by 4 rows gives 8.
        /// </summary>
        public int PerPage { get { return Cols * Rows; } }
        /// <summary>
        /// Invariant formatting keeps the digits culture-neutral, for example "100x60".
        /// </summary>
        public string Formato { get { return W.ToString(CultureInfo.InvariantCulture) + "x" + H.ToString(CultureInfo.InvariantCulture); } }
    }

    /// <summary>一个商品的标签数据</summary>
    public class LpHit
    {   public bool IsPrinted(string tipo)
        {
            // A label counts as printed only if a print time exists for this scope and is not
            // earlier than FechaMod. A missing or unparseable FechaMod counts as printed, and an
            // unparseable print time counts as not printed.
            string wk;
            if (!PrintedAt.TryGetValue(tipo, out wk) || wk == null || wk.Trim() == "") return false;
            if (FechaMod == null || FechaMod.Trim() == "") return true;
            DateTime wf, wl;
            if (!DateTime.TryParse(FechaMod, out wf)) return true;
            if (!DateTime.TryParse(wk, out wl)) return false;
            return wl >= wf;
        }
        public string Aid = "", Bar = "", Name = "", NameCN = "", FechaMod = "";
        public string FechaCad = "";        // 保质期到 (空=没填)
        public string Unidad = "";          // 单位 (PIEZA / KG / ...)
        public decimal CantPU = 1;          // 一个单位=几件 (10 代表一箱装10件)
        public Dictionary<string, string> PrintedAt = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); // scope(normal/oferta) → 打印时间
        public decimal PD, PM, PO;      // 探亲价 / 批发价 / 特价
        public decimal BulkMin;         // 散买要买的件数；没写就按整箱算
        /// <summary>
        /// BulkMin wins when positive; otherwise a whole pack is used, so BulkMin 0 with CantPU 12
        /// gives 12.
        /// </summary>
        public decimal Bulk { get { return BulkMin > 0 ? BulkMin : CantPU; } }
        public decimal IvaPct = 16; // 税率 %
        public string ClaseID = "", ClaseName = "";
        public decimal VolPeso;         // 体积重量 (0=不显示)
        public bool Oferta;
        public decimal NetPrice(decimal gross)
        {
            decimal wp;
            // Rates outside the open range 0 to 100 return the gross price unchanged. Otherwise
            // tax is removed and the result rounded to 2 decimals with banker's rounding, so 116
            // at 16% gives 116 / 1.16 = 100.00.
            if (IvaPct <= 0 || IvaPct >= 100) return gross;
            wp = Math.Round(gross / (decimal.One + IvaPct / 100m), 2);
            return wp;
        }
    }

    public class LpPlan
    {
        public int StartSlot;           // 第 1 页从第几格开始 (0 起)
        public int PerPage = 8;
        public int Total;
        /// <summary>
        /// Slots left on the first page. With PerPage 8 and StartSlot 3, Cap0 is 5, so index 4 goes
        /// to page 0 slot 7, index 5 to page 1 slot 0, and index 13 to page 2 slot 0; a Total of 6
        /// gives 2 Pages.
        /// </summary>
        public int Cap0 { get { return Math.Max(0, PerPage - StartSlot); } }
        public int PageOf(int i) { if (i < Cap0) return 0; return 1 + (i - Cap0) / PerPage; }
        public int SlotOf(int i) { if (i < Cap0) return StartSlot + i; return (i - Cap0) % PerPage; }
        public int Pages { get { return Total > 0 ? PageOf(Total - 1) + 1 : 0; } }
    }

    /// <summary>标签要用的店家设置 (对应 hipospda id=0)</summary>
    public class LpCfg
    {
        public string TiendaName = "";
        public string BilleteSym = "$";
        public string Before = "0";          // 货币放前面(0=后面)
        public string EName1Max = "20", EName2Max = "20", EName2IgualEName1 = "0";
        public string PName1Max = "20", PName2Max = "20", PName2IgualPName1 = "0";

        public static LpCfg Load()
        {
            var c = new LpCfg();
            try
            {
                // The column indices used below depend on this SELECT order, with billete at 8 and
                // BilleteAntes at 9; on a query error or when there is no row, the field defaults
                // are kept.
                var q = Db.Rows("SELECT IFNULL(tiendaname,''), IFNULL(billete_sym,''), IFNULL(EName1MAX,'20'), IFNULL(EName2MAX,'20'), IFNULL(EName2IgualEName1,'0'), IFNULL(PName1MAX,'20'), IFNULL(PName2MAX,'20'), IFNULL(PName2IgualPName1,'0'), IFNULL(billete,'2'), IFNULL(BilleteAntes,'0') FROM hipospda WHERE id=0 LIMIT 1", 10);
                if (q.Count > 0)
                {
                    c.TiendaName = (q[0][0] ?? "").Trim();
                    string sym = (q[0][1] ?? "").Trim();
                    // When no symbol is stored, the billete flag chooses one: "1" gives the
                    // alternate symbol and anything else gives "$".
                    c.BilleteSym = sym.Length > 0 ? sym : ((q[0][8] ?? "").Trim() == "1" ? "₱" : "$");
                    c.EName1Max = (q[0][2] ?? "20").Trim(); c.EName2Max = (q[0][3] ?? "20").Trim(); c.EName2IgualEName1 = (q[0][4] ?? "0").Trim();
                    c.PName1Max = (q[0][5] ?? "20").Trim(); c.PName2Max = (q[0][6] ?? "20").Trim(); c.PName2IgualPName1 = (q[0][7] ?? "0").Trim();
                    c.Before = (q[0][9] ?? "0").Trim();
                }
            }
            catch { }
            return c;
        }
        public string Money(decimal v) { return LabelCore.Amt(BilleteSym, Store.MoneyNum(v), Before); }
    }


    /// <summary>标签模板化设计 (print_layout——字段+文字顺序+放大比例都可配)</summary>
    public class LabelDesign
    {
        public int Id;
        public string Nombre = "";
        // 每项: field|label|size(高度/字号px)|align(left/center/right)|bold(0/1)
        public List<string[]> Items = new List<string[]>();

        public static List<LabelDesign> All()
        {
            var r = new List<LabelDesign>();
            try
            {
                // Only rows with a non-empty Diseno are read; a row with a non-numeric Id, or one
                // where no line parses, is left out.
                foreach (var x in Db.Rows("SELECT CONVERT(Id,CHAR), IFNULL(Nombre,''), IFNULL(Diseno,'') FROM zcb_print_layout WHERE IFNULL(Diseno,'') <> '' ORDER BY Id", 3))
                {
                    var d = new LabelDesign();
                    int id; if (!int.TryParse((x[0] ?? "").Trim(), out id)) continue;
                    d.Id = id; d.Nombre = (x[1] ?? "").Trim();
                    foreach (string raw in (x[2] ?? "").Replace("\r", "").Split('\n'))
                    {
                        string ln = raw.Trim(); if (ln.Length == 0) continue;
                        var f = ln.Split('|');
                        // Lines with fewer than five '|' fields are ignored and fields after the
                        // fifth are dropped; the caption in f[1] is not trimmed, so its spaces are
                        // kept.
                        if (f.Length >= 5) d.Items.Add(new string[] { f[0].Trim(), f[1], f[2].Trim(), f[3].Trim(), f[4].Trim() });
                    }
                    if (d.Items.Count > 0) r.Add(d);
                }
            }
            catch { }
            return r;
        }

        /// <summary>把配置换成文字块样式 (字号按画布比例)</summary>
        public List<LabelCore.Lpl> Styles()
        {
            var st = new List<LabelCore.Lpl>();
            foreach (var it in Items)
            {
                // A failed TryParse sets sz to 0, which the clamp raises to 8, so "abc" gives 8
                // and not 22. The size becomes a fraction of the canvas: 22 gives about 0.076, 120
                // about 0.41, and 8 gives 0.028, which is raised to 0.05.
                int sz = 22; int.TryParse(it[2], out sz); if (sz < 8) sz = 8; if (sz > 120) sz = 120;
                float frac = sz / 290f; if (frac < 0.05f) frac = 0.05f; if (frac > 0.55f) frac = 0.55f;
                // Any alignment other than "center" or "right" is left-aligned.
                StringAlignment sa = it[3] == "center" ? StringAlignment.Center : (it[3] == "right" ? StringAlignment.Far : StringAlignment.Near);
                st.Add(new LabelCore.Lpl(frac, it[4] == "1", sa, false, false));
            }
            // A design with no items still yields one centred bold style.
            if (st.Count == 0) st.Add(new LabelCore.Lpl(0.13f, true, StringAlignment.Center, false, false));
            return st;
        }

        /// <summary>按这款设计把一个商品的标签行排好</summary>
        public List<string> Lines(LpHit h, LpCfg cfg)
        {
            var r = new List<string>();
            foreach (var it in Items)
            {
                // Empty values are skipped, so the i-th line need not match the i-th entry from
                // Styles; if every value is empty, the product name is used as the only line.
                string v = ValueOf(it[0], it[1] ?? "", h, cfg);
                if (v == null || v.Trim().Length == 0) continue;
                r.Add(v);
            }
            if (r.Count == 0) r.Add(LabelCore.NameOf(h));
            return r;
        }

        /// <summary>
        /// A caption "Precio" with the value "$10" gives "Precio: $10"; when either part is empty,
        /// the other is returned alone.
        /// </summary>
        static string Wrap(string lab, string val) { if (lab.Length == 0) return val; if (val.Length == 0) return lab; return lab + ": " + val; }
        static string ValueOf(string f, string lab, LpHit h, LpCfg cfg)
        {
            string f2 = (f ?? "").Trim();
            switch (f2)
            {
                case "text": return lab;
                // For "tienda" a non-empty caption replaces the store name instead of prefixing
                // it.
                case "tienda": return lab.Length > 0 ? lab : (cfg.TiendaName ?? "");
                case "name": return Wrap(lab, LabelCore.NameOf(h));
                case "name1": return Wrap(lab, LabelCore.NameOf(h));
                case "name2": return Wrap(lab, (h.NameCN ?? "").Trim());
                case "code": return Wrap(lab, LabelCore.CodeOf(h, cfg));
                // A product with no barcode falls back to its code.
                case "barcode": { string bc = (h.Bar ?? "").Trim(); return Wrap(lab, bc.Length > 0 ? bc : LabelCore.CodeOf(h, cfg)); }
                case "price": return Wrap(lab, cfg.Money(h.PD));
                case "mayor": return Wrap(lab, cfg.Money(h.PM));
                case "oferta": return Wrap(lab, cfg.Money(h.PO));
                case "antes": return Wrap(lab.Length > 0 ? lab : "ANTES", cfg.Money(h.PD));
                case "siniva": return Wrap(lab.Length > 0 ? lab : "PRECIO SIN IMPUESTOS NACIONALES", cfg.Money(h.NetPrice(h.PD)));
                // The caption is ignored here; LabelCore.UnitLine builds the whole line.
                case "unitprice": return LabelCore.UnitLine(h, h.PD, cfg.BilleteSym, cfg.Before);
                case "unit":
                    {
                        string un = (h.Unidad ?? "").Trim(); if (un.Length == 0) un = "PIEZA";
                        // The count prefix appears only when CantPU formats to something other
                        // than "1", so CantPU 10 with Unidad "caja" gives "10 CAJA"; a blank unit
                        // becomes PIEZA.
                        string pre = ""; string ns = LabelCore.Num(h.CantPU); if (ns.Length > 0 && ns != "1") pre = ns + " ";
                        return Wrap(lab, pre + un.ToUpperInvariant());
                    }
                case "cantmin": return Wrap(lab.Length > 0 ? lab : "CANT. MIN", LabelCore.Num(h.Bulk));
                // When there is no date, the whole line is dropped, even if a caption is set.
                case "fecha": { string d = LabelCore.DdMm(h.FechaCad); return d.Length == 0 ? "" : Wrap(lab.Length > 0 ? lab : "VIGENCIA", d); }
                // Unknown field names give "", which Lines then skips.
                default: return "";
            }
        }
    }
}
