/*
 * Reads and writes billing settings. Get first looks in an in-memory copy of the hiposconfig
 * table, which is reloaded at most every 20 seconds; it then falls back to Db.IniGet and finally
 * to the caller's default. Set writes through Db.IniSet, drops the cached copy and upserts the
 * same pair into hiposconfig, so the next Get reloads fresh data. The properties layer defaults
 * and trimming on top of Get. Serie is the exception: it reads Db.IniGet directly.
 */
using System;
using System.Collections.Generic;

namespace FenlaLor
{
    // Configuracion de facturacion: claves fac_* leidas / escritas por
    // Db.IniGet / Db.IniSet, con espejo en la tabla hiposconfig.
    internal static class FactCfg
    {
        /// <summary>
        /// Keys that Get and Set share across the program; the URL, path and catalog keys further
        /// down are written as literals instead.
        /// </summary>
        public const string K_AMB   = "fac_ambiente";
        public const string K_USR   = "fac_usuario";
        public const string K_PWD   = "fac_password";
        public const string K_SERIE = "fac_serie";
        public const string K_FOLIO = "fac_folio";
        public const string K_EMI_RFC = "fac_emisor_rfc";
        public const string K_EMI_NOM = "fac_emisor_nombre";
        public const string K_EMI_REG = "fac_emisor_regimen";
        public const string K_EMI_CP  = "fac_emisor_cp";
        public const string K_TASA    = "fac_iva_tasa";
        public const string K_SMTP_HOST  = "fac_smtp_host";
        public const string K_SMTP_PORT  = "fac_smtp_port";
        public const string K_SMTP_USER  = "fac_smtp_user";
        public const string K_SMTP_PWD   = "fac_smtp_pwd";
        public const string K_SMTP_FROM  = "fac_smtp_from";
        public const string K_SMTP_SSL   = "fac_smtp_ssl";

        // Cache en memoria de las claves fac_ (se refresca cada 20 segundos).
        private static readonly Dictionary<string, string> _cache = new Dictionary<string, string>();
        /// <summary>
        /// Time of the last reload; MinValue makes the next FillCache reload unconditionally.
        /// </summary>
        private static DateTime _cacheAt = DateTime.MinValue;
        /// <summary>
        /// Set only after CREATE TABLE succeeds; if it throws, the create is retried on every Get.
        /// </summary>
        private static bool _tblReady = false;
        /// <summary>
        /// Resetting _cacheAt to MinValue makes the age check in FillCache exceed 20 seconds,
        /// forcing a reload on the next Get.
        /// </summary>
        public static void InvalidateCache()
        {
            lock (_cache) { _cache.Clear(); _cacheAt = DateTime.MinValue; }
        }
        private static void EnsureTable()
        {
            if (_tblReady) return;
            try { Db.Exec("CREATE TABLE IF NOT EXISTS hiposconfig (k VARCHAR(64) PRIMARY KEY, v TEXT)"); _tblReady = true; } catch { }
        }
        private static void FillCache()
        {
            lock (_cache)
            {
                // Example: loaded 12 s ago, so it returns with the old contents; loaded 25 s ago,
                // so it reloads.
                if ((DateTime.UtcNow - _cacheAt).TotalSeconds < 20) return;
                // Cleared before reloading so that keys deleted from the table disappear from the
                // cache.
                _cache.Clear();
                try
                {
                    // Rows with fewer than two columns are skipped.
                    foreach (string[] r in Db.Rows("SELECT k, CONVERT(v, CHAR(65535)) FROM hiposconfig", 2))
                        if (r.Length >= 2) _cache[r[0]] = r[1];
                }
                catch { }
                // Stamped even when the query failed, so an empty cache is kept for 20 seconds and
                // Get falls back to Db.IniGet during that time.
                _cacheAt = DateTime.UtcNow;
            }
        }
        /// <summary>
        /// Lookup order is cache, then Db.IniGet, then def. An empty string at any level counts as
        /// absent, so a key stored as "" yields def.
        /// </summary>
        public static string Get(string k, string def)
        {
            EnsureTable();
            FillCache();
            lock (_cache)
            {
                string cv;
                if (_cache.TryGetValue(k, out cv) && !string.IsNullOrEmpty(cv)) return cv;
            }
            // Failures of Db.IniGet are swallowed, so reading a setting does not throw from this
            // point.
            try { string l = Db.IniGet(k); if (!string.IsNullOrEmpty(l)) return l; } catch { }
            return def;
        }
        public static void Set(string k, string v)
        {
            // Siempre por la ruta compatible; como espejo, la tabla puente.
            Db.IniSet(k, v == null ? "" : v);
            // Without this, Get could keep returning the previous value for up to 20 seconds.
            InvalidateCache();
            try
            {
                Db.Exec("CREATE TABLE IF NOT EXISTS hiposconfig (k VARCHAR(64) PRIMARY KEY, v TEXT)");
                // Backslashes are doubled first, then single quotes, so O'B\c becomes O''B\\c
                // inside the SQL literal; null keys and values become "".
                string qk = (k == null ? "" : k).Replace("\\", "\\\\").Replace("'", "''");
                string q = (v == null ? "" : v).Replace("\\", "\\\\").Replace("'", "''");
                // k is the primary key, so setting the same key again updates v in place instead
                // of adding a row.
                Db.Exec("INSERT INTO hiposconfig (k, v) VALUES ('" + qk + "', '" + q + "') "
                    + "ON DUPLICATE KEY UPDATE v='" + q + "'");
            }
            catch { }
        }
        /// <summary>
        /// True only for exactly "prod"; a missing value, "Prod" or anything else means sandbox.
        /// </summary>
        public static bool Prod { get { return Get(K_AMB, "sandbox") == "prod"; } }

        // BASE. Facturama tiene dos dominios (sandbox y produccion); la URL
        // tambien se puede fijar por configuracion.
        public static string Base
        {
            get
            {
                // fac_url takes precedence over fac_base_url. Trailing slashes are removed so that
                // a path starting with "/" can be appended directly.
                string c = Get("fac_url", "").Trim();
                if (c == "") c = Get("fac_base_url", "").Trim();   // clave heredada
                if (c != "") return c.TrimEnd('/');
                return Prod ? "https://api.facturama.mx" : "https://apisandbox.facturama.mx";
            }
        }

        // RUTA WEB SERVICE
        public static string Ws
        {
            get
            {
                // Normalizes the path: "3/cfdis" becomes "/3/cfdis", and a blank value becomes the
                // default.
                string s = Get("fac_ws", "/3/cfdis").Trim();
                if (s == "") s = "/3/cfdis";
                if (!s.StartsWith("/")) s = "/" + s;
                return s;
            }
        }
        public static string AuthHeader
        {
            get
            {
                // Name of the header that carries the Basic credentials built in FactPac.Req.
                string h = Get("fac_auth_header", "Authorization").Trim();
                return h == "" ? "Authorization" : h;
            }
        }
        /// <summary>
        /// Get already returns the default for "", but a whitespace-only value survives Get, hence
        /// the extra check after Trim.
        /// </summary>
        public static string Cps { get { string v = Get("fac_claveprodserv", "01010101").Trim(); return v == "" ? "01010101" : v; } }
        public static string Cu  { get { string v = Get("fac_claveunidad", "H87").Trim(); return v == "" ? "H87" : v; } }
        public static string Uni { get { string v = Get("fac_unidad", "PIEZA").Trim(); return v == "" ? "PIEZA" : v; } }
        public static string Usuario  { get { return Get(K_USR, ""); } }
        public static string Password { get { return Get(K_PWD, ""); } }
        /// <summary>
        /// Requires both the user and the password to be non-empty.
        /// </summary>
        public static bool   Configured { get { return Usuario != "" && Password != ""; } }
        // Serie de la sucursal
        public static string Serie { get { return (Db.IniGet(K_SERIE) ?? "").Trim(); } }
        public static string Folio { get { return Get(K_FOLIO, ""); } }
        public static string EmisorRfc    { get { return Get(K_EMI_RFC, ""); } }
        public static string EmisorNombre { get { return Get(K_EMI_NOM, ""); } }
        public static string EmisorRegimen { get { return Get(K_EMI_REG, "601"); } }
        public static string EmisorCp     { get { return Get(K_EMI_CP, ""); } }
        /// <summary>
        /// A value that does not parse falls back to 0.16.
        /// </summary>
        public static double Tasa { get { double t; return double.TryParse(Get(K_TASA, "0.16"), out t) ? t : 0.16; } }
    }
}
