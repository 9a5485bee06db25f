// 收银系统: 配置读写、数据库访问、金额工具、收银员与销售行

using System;
using System.Data;
using System.Data.Odbc;
using System.Diagnostics;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using QRCoder;

namespace FenlaLor
{
    /// <summary>
    /// Loads key=value settings from an INI file beside the executable into a case-insensitive
    /// dictionary, and builds an ODBC connection string from them. It also provides helpers that
    /// open a new connection per call to read a scalar, rows, a blob or long text, or to run a
    /// statement; a separate set of helpers works on a caller's connection and transaction. Util
    /// reads the currency symbol and its position from the hipospda row with id 0 once, caches them
    /// until ReloadCurrency is called, and formats, parses and rounds amounts. Line holds one sale
    /// row and derives its subtotal and its bulk and promotion flags from its stored prices.
    /// ConnStr reflects the file only after LoadConfig has filled Ini and the manual dsn/conn
    /// fields, and IniSet rewrites the file and then reloads it.
    /// </summary>
    static class Db
    {
        // 配置文件路径: exe 同目录下的 WukongPOS.ini (兼容读取旧名 FenlaLor.ini)
        public static string ConfigPath
        {
            get
            {
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                string a = Path.Combine(dir, "WukongPOS.ini");
                string o = Path.Combine(dir, "FenlaLor.ini");
                // The new name wins when both files exist. When neither exists, the new name is
                // returned, so the first save creates it.
                if (File.Exists(a)) return a;
                if (File.Exists(o)) return o;
                return a; // 默认新名
            }
        }

        // 加载 INI 配置到内存 Cache
        public static void LoadConfig()
        {
            // Any read error is swallowed, which keeps whatever keys were parsed before the
            // failure.
            try
            {
                Ini.Clear(); ManualDsn = ""; ManualConn = "";   // 删掉的 conn/dsn 不再生效
                // A missing file leaves Ini empty, so ConnStr falls back to its built-in defaults.
                if (!File.Exists(ConfigPath)) return;
                foreach (string line in File.ReadAllLines(ConfigPath))
                {
                    string l = line.Trim();
                    if (l.Length == 0 || l.StartsWith("#") || l.StartsWith(";")) continue;
                    // Only the first '=' splits the line, so "conn=Driver=x;Pwd=a" keeps the value
                    // "Driver=x;Pwd=a". A value of i <= 0 skips lines that have no '=' or that
                    // start with one.
                    int i = l.IndexOf('=');
                    if (i <= 0) continue;
                    string k = l.Substring(0, i).Trim().ToLower();
                    string v = l.Substring(i + 1).Trim();
                    // A line like "printer=" is ignored, so IniGet returns "" for it just as for
                    // an absent key.
                    if (v.Length == 0) continue;
                    Ini[k] = v;
                    if (k == "dsn") ManualDsn = v; else if (k == "conn") ManualConn = v;
                }
            }
            catch { }
        }

        // 读取配置项
        public static string IniGet(string key)
        {
            string v;
            // Lookup is case-insensitive because of the dictionary's comparer. Missing keys return
            // "" rather than null.
            return Ini.TryGetValue(key, out v) ? v : "";
        }

        // 写入单个配置项 (同时保存已知项)
        public static void IniSet(string key, string val)
        {
            // Null becomes "", and SaveConfig drops empty values, so setting "" removes the key
            // from the file.
            Ini[key] = val ?? "";
            SaveConfig();
        }

        private static void SaveConfig()
        {
            var list = new List<string>();
            list.Add("# DORNETRA 收银程序配置");
            list.Add("# dsn / conn : 数据库连接 (conn 优先)");
            list.Add("# printer    : 小票打印机名");
            // Only three fixed header lines are written back. Comments and blank lines from the
            // old file are not kept, and keys appear in dictionary order.
            foreach (var kv in Ini)
                if (!string.IsNullOrEmpty(kv.Value)) list.Add(kv.Key + "=" + kv.Value);
            File.WriteAllLines(ConfigPath, list.ToArray(), Encoding.UTF8);
            // Re-parsing keeps ManualDsn and ManualConn in step with Ini after a call such as
            // IniSet("conn", ...).
            LoadConfig();
        }

        // 连接串: conn > dsn > host/port/name/user/pwd 组合
        public static string ConnStr
        {
            get
            {
                string cs;
                // A conn value takes priority over dsn and is passed through NetFind.FixDriver. A
                // dsn value is wrapped as "Dsn=".
                if (ManualConn != "") cs = NetFind.FixDriver(ManualConn);
                else if (ManualDsn != "") cs = "Dsn=" + ManualDsn;
                else
                {
                    // Each part missing from the INI falls back to its fixed default. The password
                    // has no default and may be empty.
                    string h = IniGet("dbhost"); if (h == "") h = "127.0.0.1";
                    string p = IniGet("dbport"); if (p == "") p = "3307";
                    string n = IniGet("dbname"); if (n == "") n = "zhaocaipos";
                    string u = IniGet("dbuid"); if (u == "") u = "zhaocai";
                    string w = IniGet("dbpwd");
                    cs = "Driver=" + NetFind.DriverName() + ";Server=" + h + ";Port=" + p +
                         ";Database=" + n + ";Uid=" + u + ";Pwd=" + w;
                }
                // 未指定字符集时补上 charset=gb2312
                if (cs.IndexOf("charset", StringComparison.OrdinalIgnoreCase) < 0)
                    cs += (cs.EndsWith(";") ? "" : ";") + "charset=gb2312";
                // At this point, a string that mentions no charset has had "charset=gb2312"
                // appended. For example, "Dsn=shop" becomes "Dsn=shop;charset=gb2312", and a
                // string already ending in ';' gets no extra separator.
                return cs;
            }
        }

        public static OdbcConnection Open()
        {
            // The time to open a connection is recorded under "conn" only when Perf.On is set. The
            // caller owns the returned open connection and must dispose it.
            Stopwatch swc = Perf.On ? Stopwatch.StartNew() : null;
            var c = new OdbcConnection(ConnStr);
            c.Open();
            if (swc != null) Perf.Mark("conn", swc.ElapsedMilliseconds);
            return c;
        }

        // 建库: 若连接串指定的数据库不存在则自动创建 (utf8mb4)
        public static string EnsureDatabase()
        {
            try
            {
                string b = "`";
                // 从连接串抓 Database 名
                var mm = Regex.Match(ConnStr, @"Database=([^;]*)", RegexOptions.IgnoreCase);
                // An empty return means either success or that there was nothing to do. A
                // non-empty return is the exception message.
                if (!mm.Success) return "";
                string dbname = mm.Groups[1].Value.Trim();
                if (dbname == "") return "";
                // 用不含 Database 的连接创建库
                string noDb = Regex.Replace(ConnStr, @"Database=[^;]*;?", "", RegexOptions.IgnoreCase);
                // The Database part is stripped because the target database may not exist yet; for
                // example, "Driver=x;Database=shop;Uid=u" connects with "Driver=x;Uid=u".
                // Backticks are removed from the name before it is quoted.
                using (var c = new OdbcConnection(noDb)) { c.Open(); using (var cmd = new OdbcCommand("CREATE DATABASE IF NOT EXISTS " + b + dbname.Replace(b, "") + b + " DEFAULT CHARACTER SET utf8mb4 COLLATE utf8mb4_unicode_ci", c)) cmd.ExecuteNonQuery(); }
                return ""; // ok
            }
            catch (Exception ex) { return ex.Message; }
        }

        /// <summary>
        /// Returns the first column of the first row, or "" when there is no row or the value is
        /// NULL. It opens and closes its own connection.
        /// </summary>
        public static string Text(string sql)
        {
            using (var c = Open())
            using (var cmd = new OdbcCommand(sql, c))
            using (var r = cmd.ExecuteReader())
                return (r.Read() && !r.IsDBNull(0)) ? Convert.ToString(r.GetValue(0)) : "";
        }

        /// <summary>
        /// Same result as the overload above, but it runs on the caller's already-open connection.
        /// </summary>
        public static string Text(OdbcConnection c, string sql)
        {
            using (var cmd = new OdbcCommand(sql, c))
            using (var r = cmd.ExecuteReader())
                return (r.Read() && !r.IsDBNull(0)) ? Convert.ToString(r.GetValue(0)) : "";
        }

        /// <summary>
        /// Returns the affected-row count reported by ExecuteNonQuery.
        /// </summary>
        public static int Exec(string sql)
        {
            using (var c = Open())
            using (var cmd = new OdbcCommand(sql, c))
                return cmd.ExecuteNonQuery();
        }

        // 行存在性检查 (避免读 blob 拉取大数据)
        public static bool Exists(string sql)
        {
            // True as soon as one row exists. No column is read, so large columns are not fetched.
            using (var c = Open())
            using (var cmd = new OdbcCommand(sql, c))
            using (var r = cmd.ExecuteReader())
                return r.Read();
        }

        // 读取二进制列为 byte[]: 分块读取到缓冲区
        public static byte[] Blob(string sql)
        {
            using (var c = Open())
            using (var cmd = new OdbcCommand(sql, c))
            using (var r = cmd.ExecuteReader())
            {
                if (!r.Read()) return null;
                // Passing a null buffer asks only for the column's length. A missing row or a
                // reported length of 0 yields null.
                long total = r.GetBytes(0, 0, null, 0, 0);
                if (total <= 0) return null;
                var buf = new byte[total];
                long n = 0;
                while (n < total)
                {
                    long got = r.GetBytes(0, n, buf, (int)n, (int)(total - n));
                    // If a chunk returns nothing early, the loop stops and the buffer keeps its
                    // full length, with the unread tail left as zeros.
                    if (got <= 0) break;
                    n += got;
                }
                return buf;
            }
        }

        // 读取长文本列 (TEXT/MEDIUMTEXT/LONGTEXT), 分块读
        public static string TextLong(string sql)
        {
            using (var c = Open())
            using (var cmd = new OdbcCommand(sql, c))
            using (var r = cmd.ExecuteReader())
            {
                if (!r.Read()) return "";
                try
                {
                    // Uses the same length-then-chunks pattern as Blob. Unlike Blob, only the n
                    // characters actually read are returned, and any error while reading yields
                    // "".
                    long total = r.GetChars(0, 0, null, 0, 0);
                    if (total <= 0) return "";
                    var buf = new char[total];
                    long n = 0;
                    while (n < total)
                    {
                        long got = r.GetChars(0, n, buf, (int)n, (int)(total - n));
                        if (got <= 0) break;
                        n += got;
                    }
                    return new string(buf, 0, (int)n);
                }
                catch { return ""; }
            }
        }

        // 参数化执行 (事务内)
        public static int Exec(OdbcConnection c, OdbcTransaction tx, string sql, params object[] args)
        {
            using (var cmd = new OdbcCommand(sql, c, tx))
            {
                // Each argument binds positionally to the next '?' placeholder in order, and null
                // is sent as DBNull.
                foreach (var a in args) cmd.Parameters.AddWithValue("?", a == null ? (object)DBNull.Value : a);
                return cmd.ExecuteNonQuery();
            }
        }

        public static string TxText(OdbcConnection c, OdbcTransaction tx, string sql)
        {
            using (var cmd = new OdbcCommand(sql, c, tx))
            {
                // Runs inside the caller's transaction. A null or DBNull scalar becomes "".
                object o = cmd.ExecuteScalar();
                return (o == null || o is DBNull) ? "" : Convert.ToString(o);
            }
        }

        public static List<string[]> Rows(string sql, int maxCols)
        {
            Stopwatch swq = Perf.On ? Stopwatch.StartNew() : null;
            var list = new List<string[]>();
            using (var c = Open())
            using (var cmd = new OdbcCommand(sql, c))
            using (var r = cmd.ExecuteReader())
            {
                while (r.Read())
                {
                    // Every row becomes an array of exactly maxCols strings with NULL turned into
                    // "", so the query must return at least maxCols columns.
                    var row = new string[maxCols];
                    for (int i = 0; i < maxCols; i++)
                        row[i] = r.IsDBNull(i) ? "" : Convert.ToString(r.GetValue(i));
                    list.Add(row);
                }
            }
            if (swq != null)
            {
                // The timing key is the first 40 characters of the SQL, with line breaks flattened
                // to spaces.
                string key = (sql ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
                if (key.Length > 40) key = key.Substring(0, 40);
                Perf.Mark("q:" + key, swq.ElapsedMilliseconds);
            }
            return list;
        }

        /// <summary>
        /// Set only by LoadConfig, from the dsn and conn keys.
        /// </summary>
        public static string ManualDsn = "";
        public static string ManualConn = "";
        public static readonly Dictionary<string, string> Ini = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    static class Util
    {
        /// <summary>
        /// Null means not yet loaded, which is what triggers the lazy query.
        /// </summary>
        static string _cur, _before;
        // 币种符号: 优先用 hipospda.billete_sym, 否则按 billete 取 ₱ 或 $
        public static string CUR
        {
            get
            {
                // The query runs once, and the result is cached even when it fails and falls back
                // to "$". For example, an empty billete_sym with billete "1" gives "₱", and any
                // other billete value gives "$".
                if (_cur == null)
                {
                    _cur = "$";
                    try
                    {
                        var r = Db.Rows("SELECT IFNULL(billete_sym,''), IFNULL(billete,'2') FROM hipospda WHERE id=0 LIMIT 1", 2);
                        if (r.Count > 0)
                        {
                            string sym = (r[0][0] ?? "").Trim();
                            _cur = sym.Length > 0 ? sym : ((r[0][1] ?? "").Trim() == "1" ? "₱" : "$");
                        }
                    }
                    catch { }
                }
                return _cur;
            }
        }
        // 币种符号位置: BilleteAntes=1 前缀(如 $12.50), 0 后缀(如 12.50$)
        public static string Before
        {
            get
            {
                if (_before == null)
                {
                    // Defaults to "0", which is suffix placement, when the row or column cannot be
                    // read.
                    _before = "0";
                    try
                    {
                        var r = Db.Rows("SELECT IFNULL(BilleteAntes,'0') FROM hipospda WHERE id=0 LIMIT 1", 1);
                        if (r.Count > 0) _before = (r[0][0] ?? "0").Trim();
                    }
                    catch { }
                }
                return _before;
            }
        }
        /// <summary>
        /// Clearing both caches makes the next CUR or Before access query the database again.
        /// </summary>
        public static void ReloadCurrency() { _cur = null; _before = null; }

        public static string Md5(string s)
        {
            using (var md5 = MD5.Create())
            {
                // Encoding.ASCII replaces non-ASCII characters with '?' before hashing. The result
                // is 32 lowercase hex characters.
                byte[] h = md5.ComputeHash(Encoding.ASCII.GetBytes(s));
                var sb = new StringBuilder();
                for (int i = 0; i < h.Length; i++) sb.Append(h[i].ToString("x2"));
                return sb.ToString();
            }
        }

        // 显示金额: 按币种符号前缀/后缀
        public static string Money(decimal d)
        {
            // Only Before equal to "1" puts the symbol in front; any other value places it after
            // the number from Store.MoneyNum.
            return Before == "1" ? CUR + Store.MoneyNum(d) : Store.MoneyNum(d) + CUR;
        }

        // 数字解析: 去掉逗号后先按不变区域, 再按当前区域解析
        public static decimal ParseDec(string s) { return ParseDec(s, 0m); }

        public static decimal ParseDec(string s, decimal def)
        {
            if (s == null) return def;
            // Commas are removed before parsing, so "1,234.50" gives 1234.50, but "12,5" becomes
            // "125" and parses as 125.
            s = s.Trim().Replace(",", "");
            decimal v;
            // The invariant culture is tried first, so '.' is always read as the decimal point.
            // The current culture is tried only if that fails, and def is returned if both fail.
            if (decimal.TryParse(s, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out v)) return v;
            if (decimal.TryParse(s, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out v)) return v;
            return def;
        }

        public static decimal Round2(decimal d)
        {
            // Midpoints round away from zero, so 2.345 becomes 2.35 and -2.345 becomes -2.35.
            return Math.Round(d, 2, MidpointRounding.AwayFromZero);
        }
    }

    // 共享配置: 转发到主窗体
    static class SharedCfg
    {
        /// <summary>
        /// Both methods only delegate to MainForm's shared get and set.
        /// </summary>
        public static string Get(string key) { return MainForm.SharedGetPublic(key); }
        public static void Set(string key, string val) { MainForm.SharedSetPublic(key, val); }
    }

    class Cashier
    {
        public int Id;
        public string Name;
        public Cashier(int id, string name) { Id = id; Name = name; }
        /// <summary>
        /// Returning Name lets list controls display the cashier directly.
        /// </summary>
        public override string ToString() { return Name; }
    }

    class Line
    {
        public string Aid = "";
        public string Barra = "";
        public string NomES = "";
        public string NomCN = "";
        public decimal Cantidad = 1;
        public decimal Precio;        // 当前售价
        public decimal Descuento;     // 折扣%
        public decimal Coste;         // 成本
        public decimal PrecioDet;     // 零售价
        public decimal PrecioMay;     // 批发价
        public decimal PrecioOferta;  // 促销价 (<=0=无促销)
        public string FechaCad = "";  // 促销截止日
        /// <summary>
        /// Copied from Program.MayoreoMinQty when each Line is constructed.
        /// </summary>
        public decimal MinQty = Program.MayoreoMinQty;    // 起订量
        public bool Temp;             // 临时商品/折扣
        public decimal Subtotal
        {
            // The discount is a percentage applied after quantity times price. For example, 3 × 10
            // with Descuento 15 gives 3 × 10 × 0.85 = 25.50.
            get { return Util.Round2(Cantidad * Precio * (1 - Descuento / 100)); }
        }
        public string Display { get { return NomES + (NomCN != "" ? " / " + NomCN : ""); } }
        // 当前价=批发价 (且批发价≠零售价)
        // PrecioMay<=0 时不算批发
        public bool IsBulk
        {
            // Prices are compared after rounding to two decimals. For example, PrecioDet 10,
            // PrecioMay 8 and Precio 8 give true, but if PrecioMay equals PrecioDet the result is
            // false.
            get { return !Temp && PrecioMay > 0 && Util.Round2(PrecioMay) != Util.Round2(PrecioDet) && Util.Round2(Precio) == Util.Round2(PrecioMay); }
        }
        public bool PromoValid
        {
            get
            {
                // No offer price means no promotion. An empty date means the offer never ends.
                if (PrecioOferta <= 0) return false;
                if (string.IsNullOrEmpty(FechaCad)) return true;
                DateTime d;
                // The date is parsed with the current culture. An unparseable date gives false,
                // and the offer is still valid on its end date itself.
                return DateTime.TryParse(FechaCad, out d) && d.Date >= DateTime.Today;
            }
        }
        public bool IsPromo
        {
            // Depends only on prices, not on FechaCad. It is true when the current price equals an
            // offer price that is below retail, e.g. PrecioDet 10, PrecioOferta 7 and Precio 7.
            get { return !Temp && PrecioOferta > 0 && PrecioDet > 0 && Util.Round2(Precio) == Util.Round2(PrecioOferta) && Util.Round2(PrecioDet) > Util.Round2(PrecioOferta); }
        }
        /// <summary>
        /// Both markers can appear when the bulk and offer prices coincide. The label text is
        /// passed through Lang.T.
        /// </summary>
        public string DisplayRow { get { return Display + (IsBulk ? "   ★" + Lang.T("批发") : "") + (IsPromo ? "   ★" + Lang.T("促销") : ""); } }
    }
}
