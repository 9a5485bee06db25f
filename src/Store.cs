/*
 * Reads and writes the till's shop settings and formats text for screens and receipts. Shop
 * identity fields live in the hipospda row with id 0. Other keys go to a hiposconfig key/value
 * table and are also written with Db.IniSet; reads fall back to Db.IniGet when the table has no
 * value. Money and quantity formatting share a decimal policy that is cached for 20 seconds. Fold
 * reduces text to plain ASCII for the receipt printer, and Ctr and Pad build fixed-width receipt
 * lines with spaces.
 */
using System;
using System.Globalization;
using System.Text;

namespace FenlaLor
{
    // 收银机店铺配置：数据库 hipospda 店资料 + hiposconfig / mysql.ini 文本
    internal static class Store
    {
        public const string K_NAME = "tiendaname", K_ADDR = "calle", K_CP = "cp", K_PROV = "Provincia", K_TEL = "telefono";
        public const string K_WA = "store_factura_wa", K_QUEJAS = "store_quejas_tel", K_GRACIAS = "store_gracias";
        public const string K_RULE = "ticket_rule"; // 价格体系小票规则 1=单价 2=瞒功夫(卖出价+批发优惠) 3=批发差额
        public const string DEF_GRACIAS = "GRACIAS POR SU COMPRA";
        /// <summary>
        /// DB_KEYS and DB_LBL are parallel, as are INI_KEYS and INI_LBL: the same index names a key
        /// and its label, and LoadDb/SaveDb and LoadIni/SaveIni use that order.
        /// </summary>
        public static readonly string[] DB_KEYS = new[] { K_NAME, K_ADDR, K_CP, K_PROV, K_TEL };
        public static readonly string[] DB_LBL  = new[] { "店名 tiendaname", "地址 calle", "邮编 cp", "地区 Provincia", "电话 telefono" };
        public static readonly string[] INI_KEYS = new[] { K_WA, K_QUEJAS, K_GRACIAS };
        public static readonly string[] INI_LBL  = new[] { "开发票 WhatsApp", "投诉电话", "感谢语" };

        /// <summary>
        /// Cached money policy: _moShow false hides decimals, _moDig caps the decimal count, and
        /// _moAt records when the policy was last read.
        /// </summary>
        private static bool _moShow = true;
        private static int _moDig = -1;   // 现金小数位数，-1 全显示
        private static bool _moLoaded;
        private static DateTime _moAt = DateTime.MinValue;

        // 发票用企业 RFC（fac_emisor_rfc），转大写
        public static string Rfc() { try { return (FactCfg.Get("fac_emisor_rfc", "") ?? "").Trim().ToUpper(); } catch { return ""; } }

        /// <summary>
        /// Returns one string per DB_KEYS entry in that order; entries stay null when no row exists
        /// or the query throws.
        /// </summary>
        public static string[] LoadDb()
        {
            string[] v = new string[DB_KEYS.Length];
            try
            {
                var rows = Db.Rows("SELECT IFNULL(tiendaname,''), IFNULL(calle,''), IFNULL(cp,''), IFNULL(Provincia,''), IFNULL(telefono,'') FROM hipospda WHERE id=0 LIMIT 1", DB_KEYS.Length);
                if (rows.Count > 0) for (int i = 0; i < v.Length && i < rows[0].Length; i++) v[i] = rows[0][i];
            }
            catch { }
            return v;
        }

        public static string[] LoadIni()
        {
            string[] v = new string[INI_KEYS.Length];
            for (int i = 0; i < INI_KEYS.Length; i++) v[i] = GetCfg(INI_KEYS[i]);
            return v;
        }

        // 店铺收银币种符号（hipospda.billete_sym），读不到返回空
        public static string LoadCurrency()
        {
            try
            {
                var rows = Db.Rows("SELECT IFNULL(billete_sym,'') FROM hipospda WHERE id=0 LIMIT 1", 1);
                if (rows.Count > 0) return (rows[0][0] ?? "").Trim();
            }
            catch { }
            return "";
        }

        public static void SaveCurrency(string sym)
        {
            // E.g. "  Q  " is stored as "Q", a 10-character input keeps its first 8 characters,
            // and blank input stores "$".
            sym = (sym ?? "").Trim();
            if (sym.Length > 8) sym = sym.Substring(0, 8);
            if (sym.Length == 0) sym = "$";
            // Backslashes and single quotes are doubled before the value is placed inside the SQL
            // string literal.
            Db.Exec("UPDATE hipospda SET billete_sym='" + sym.Replace("\\", "\\\\").Replace("'", "''") + "' WHERE id=0");
        }

        /// <summary>
        /// v must hold at least DB_KEYS.Length values in DB_KEYS order; nulls are written as empty
        /// strings, and all five columns are set in one UPDATE.
        /// </summary>
        public static void SaveDb(string[] v)
        {
            var sb = new StringBuilder("UPDATE hipospda SET ");
            for (int i = 0; i < DB_KEYS.Length; i++)
            {
                if (i > 0) sb.Append(", ");
                sb.Append(DB_KEYS[i] + "='" + (v[i] ?? "").Replace("\\", "\\\\").Replace("'", "''") + "'");
            }
            sb.Append(" WHERE id=0");
            Db.Exec(sb.ToString());
        }

        public static void SaveIni(string[] v)
        {
            try { Db.Exec("CREATE TABLE IF NOT EXISTS hiposconfig (k VARCHAR(64) PRIMARY KEY, v TEXT)"); } catch { }
            for (int i = 0; i < INI_KEYS.Length; i++)
            {
                string val = v[i] ?? "";
                // The ini is written first, so a failing table write still leaves the value stored
                // locally; table errors are swallowed.
                Db.IniSet(INI_KEYS[i], val);
                string x = val.Replace("\\", "\\\\").Replace("'", "''");
                try { Db.Exec("INSERT INTO " + "hiposconfig (k, v) VALUES ('" + INI_KEYS[i] + "', '" + x + "') ON DUPLICATE KEY UPDATE v='" + x + "'"); } catch { }
            }
        }

        // 前台全局键读 hiposconfig，取不到回退 mysql.ini
        private static string GetCfg(string k)
        {
            try
            {
                // Creates the table on first read so a fresh database does not throw; an empty
                // value in the table counts as missing and, like any error, falls back to the ini
                // value.
                Db.Exec("CREATE TABLE IF NOT EXISTS hiposconfig (k VARCHAR(64) PRIMARY KEY, v TEXT)");
                string v = Db.Text("SELECT CONVERT(v, CHAR(65535)) FROM hiposconfig WHERE k='" + k.Replace("'", "''") + "'");
                if (v != "") return v;
            }
            catch { }
            return Db.IniGet(k);
        }

        private static void ApplyMoneyCfg(bool fresh)
        {
            // 20 秒内走缓存，超时或 fresh 才重查 hiposconfig
            if (!fresh && _moLoaded && (DateTime.Now - _moAt).TotalSeconds < 20) return;
            try
            {
                string d = (GetCfg("money_dec") ?? "").Trim();
                string g = (GetCfg("money_digits") ?? "").Trim();
                // money_dec "0" hides decimals, and any other value, including blank, shows them;
                // a money_digits value that is not an integer becomes -1. On failure the previous
                // values stay but _moAt is still stamped, so the next attempt comes 20 s later.
                _moShow = d != "0";
                int n; _moDig = int.TryParse(g, out n) ? n : -1;
            }
            catch { }
            _moLoaded = true; _moAt = DateTime.Now;
        }

        // 统一小数策略：现金按设置的最多位数展示，带千分位；money_dec=0 或位数为 0 一律整数
        public static string MoneyNum(decimal d)
        {
            ApplyMoneyCfg(false);
            var inv = CultureInfo.InvariantCulture;
            // Examples for 1234.567: hidden or 0 digits give "1,235", 2 digits give "1,234.57",
            // and -1 gives "1,234.567" (at most 4 decimals, trailing zeros dropped).
            if (!_moShow || _moDig == 0) return d.ToString("#,##0", inv);
            if (_moDig > 0) return d.ToString("#,##0." + new string('#', _moDig), inv);
            return d.ToString("#,##0.####", inv);
        }
        // 强制立即重读小数策略
        public static void RefreshMoney() { ApplyMoneyCfg(true); }
        // 商品件数：同一小数策略，不带千分位
        public static string QtyNum(decimal d)
        {
            ApplyMoneyCfg(false);
            var inv = CultureInfo.InvariantCulture;
            // Same cases without grouping, e.g. 1234.5 with 2 digits gives "1234.5".
            if (!_moShow || _moDig == 0) return d.ToString("0", inv);
            if (_moDig > 0) return d.ToString("0." + new string('#', _moDig), inv);
            return d.ToString("0.####", inv);
        }

        /// <summary>
        /// Each accessor goes through One and LoadDb, so every call queries the database; a blank
        /// name falls back to the fixed default.
        /// </summary>
        public static string Name() { return One(0, "DORNETRA"); }
        public static string Addr()
        {
            // Three One calls make three queries; parts are joined with ", " only between
            // non-empty parts, e.g. empty address, cp "100" and province "N" give "CP 100, N".
            string a = One(1, "").Trim(), cp = One(2, "").Trim(), prov = One(3, "").Trim();
            string s = a;
            if (cp != "") s += (s == "" ? "" : ", ") + "CP " + cp;
            if (prov != "") s += (s == "" ? "" : ", ") + prov;
            return Fold(s);
        }
        public static string Phone() { return Fold(One(4, "")); }
        public static string FacturaWa() { return Fold(GetCfg(K_WA)); }
        public static string QuejasTel() { return Fold(GetCfg(K_QUEJAS)); }
        /// <summary>
        /// A thanks line that is blank after folding falls back to DEF_GRACIAS.
        /// </summary>
        public static string Gracias() { string g = Fold(GetCfg(K_GRACIAS)).Trim(); return g == "" ? DEF_GRACIAS : g; }

        // 价格体系小票规则：1=单价（默认）2=瞒功夫（卖出价+批发优惠，小票隐藏折扣行）3=批发差额
        public static string Rule()
        {
            string r = (GetCfg(K_RULE) ?? "").Trim();
            // Any value other than "2" or "3", including blank or missing, means rule 1.
            return (r == "2" || r == "3") ? r : "1";
        }
        public static void SaveRule(string v)
        {
            // Normalised the same way as Rule, then written to both the ini and hiposconfig.
            v = (v == "2" || v == "3") ? v : "1";
            try { Db.Exec("CREATE TABLE IF NOT EXISTS hiposconfig (k VARCHAR(64) PRIMARY KEY, v TEXT)"); } catch { }
            Db.IniSet(K_RULE, v);
            try { Db.Exec("INSERT INTO hiposconfig (k, v) VALUES ('" + K_RULE + "', '" + v.Replace("\\", "\\\\") + "') ON DUPLICATE KEY UPDATE v='" + v + "'"); } catch { }
        }

        private static string One(int i, string def)
        {
            var v = LoadDb();
            // Missing, null or whitespace-only entries return def.
            string s = (i < v.Length && v[i] != null) ? v[i].Trim() : "";
            return s == "" ? def : s;
        }

        // 发到小票机前的文本折叠：带重音字母换 ASCII 近似，控制字符压成空格，其余非 ASCII 换 ?
        public static string Fold(string s)
        {
            // E.g. "Año ¿sí?" becomes "Ano ?si?"; null or empty input gives "".
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length);
            string t = s;
            for (int i = 0; i < t.Length; i++)
            {
                char ch = t[i];
                switch (ch)
                {
                    case 'à': case 'á': case 'â': case 'ã': case 'ä': sb.Append('a'); continue;
                    case 'À': case 'Á': case 'Â': case 'Ã': case 'Ä': sb.Append('A'); continue;
                    case 'è': case 'é': case 'ê': case 'ë': sb.Append('e'); continue;
                    case 'È': case 'É': case 'Ê': case 'Ë': sb.Append('E'); continue;
                    case 'ì': case 'í': case 'î': case 'ï': sb.Append('i'); continue;
                    case 'Ì': case 'Í': case 'Î': case 'Ï': sb.Append('I'); continue;
                    case 'ò': case 'ó': case 'ô': case 'õ': case 'ö': sb.Append('o'); continue;
                    case 'Ò': case 'Ó': case 'Ô': case 'Õ': case 'Ö': sb.Append('O'); continue;
                    case 'ù': case 'ú': case 'û': case 'ü': sb.Append('u'); continue;
                    case 'Ù': case 'Ú': case 'Û': case 'Ü': sb.Append('U'); continue;
                    case 'ñ': sb.Append('n'); continue; case 'Ñ': sb.Append('N'); continue;
                    case '¿': sb.Append('?'); continue; case '¡': sb.Append('!'); continue;
                    case '€': sb.Append('$'); continue;
                    case '\t': sb.Append(' '); continue;
                    case '¢': case '£': case '¤': case '¥': case '¦': case '§': case '¨': case '©': case 'ª':
                    case '«': case '¬': case '\u00AD': case '®': case '¯': case '°': case '±': case '²': case '³':
                    case '´': case 'µ': case '¶': case '·': case '¸': case '¹': case 'º': case '»': case '¼': case '½':
                    case '¾': case 'Å': case 'Æ': case 'Ç': case 'Ð': case '×': case 'Ø': case 'Ý': case 'Þ': case 'ß':
                    // These symbols leave the switch without appending, so they reach the
                    // non-ASCII branch below and become '?'.
                    case 'å': case 'æ': case 'ç': case 'ð': case '÷': case 'ø': break; // 无近似 → 按下面的 ? 处理
                }
                // ASCII 控制字符/DEL 一律压成空格
                if (ch < ' ' || ch == 0x7F) sb.Append(' ');
                else if (ch < 128) sb.Append(ch);
                // Unicode 空白/连字号段 → '-'，智能引号 → ASCII 引号
                else if (ch >= 0x2000 && ch <= 0x2010) sb.Append('-');
                else if (ch >= 0x2018 && ch <= 0x201D) sb.Append(ch == 0x2018 || ch == 0x2019 ? '\'' : '"');
                else sb.Append('?');
            }
            return sb.ToString();
        }

        // 数字最多显示 2 位小数，非数字原样返回
        public static string Num(string s)
        {
            decimal d;
            // Stored numbers are read with '.' whatever the system culture; the output uses the
            // current culture. Non-numeric text returns as is, and null returns "".
            return decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out d) ? d.ToString("0.##") : (s ?? "");
        }
        // 数量显示：最多 2 位小数、去尾零（20.5 就是 20.5，不显示 20.50），比较框等处共用
        public static string Num(decimal d)
        {
            // Uses the current culture; e.g. 3.456 gives "3.46", 20.50 gives "20.5" and 7 gives
            // "7".
            return d.ToString("0.##");
        }

        // 80mm 小票排版：居中、左右两端对齐，都靠补空格
        public static string Ctr(string s, int w)
        {
            s = s ?? "";
            if (s.Length >= w) return s;
            // Pads only on the left, with any odd space left off, e.g. w 10 and "abc" give 3
            // spaces then "abc"; text as long as w or longer is returned unchanged, not cut.
            int pad = (w - s.Length) / 2;
            return new string(' ', pad) + s;
        }
        public static string Pad(string left, string right, int w)
        {
            left = left ?? ""; right = right ?? "";
            // At least one space always separates the parts, so overlong pairs run past w; e.g. w
            // 32 with "Total" and "12.00" puts 22 spaces between them.
            int gap = w - left.Length - right.Length;
            if (gap < 1) gap = 1;
            return left + new string(' ', gap) + right;
        }
    }
}
