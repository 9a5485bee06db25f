/*
 * Holds the member record and the loyalty-point settings, which are cached in static fields.
 * MbrCfg.Load reads key/value rows from the points configuration table once per process. It
 * overwrites a default only for a recognized key, then clamps the rates and limits into valid
 * ranges. Reload forces a fresh read, and Save writes every field back as one row per key. Save
 * also marks the cache as loaded, so a later Load does not overwrite the values just saved.
 */
using System;
using System.Globalization;
using System.Windows.Forms;

namespace FenlaLor
{
    // ============== socio ==============
    internal class Member
    {
        public long Id;
        public string Card = "";
        public string Name = "";
        public string Tel = "";
        public string Cumple = "";
        public string Nota = "";
        public int Nivel;
        public int Puntos;
        public decimal TotalCompras;
        public int Visitas;
        public decimal Descuento;
        public bool Activo = true;

        public override string ToString()
        {
            // Display text for lists: the card and name separated by two spaces, or just the name
            // when there is no card.
            return (Card.Length > 0 ? Card + "  " : "") + Name;
        }
    }

    // ============== configuracion de puntos ==============
    internal static class MbrCfg
    {
        public static bool On = true;
        public static decimal PerYuan = Decimal.One;                 // 1 ¥ = N puntos
        /// <summary>
        /// The Decimal(lo, mid, hi, negative, scale) constructor with 10 and scale 2 gives 0.10;
        /// the same form gives 1.5 for MPlata.
        /// </summary>
        public static decimal PointValue = new Decimal(10, 0, 0, false, 2); // 1 punto = 0.10 ¥ para descontar
        public static int MinRedeem = 100;
        public static int MaxPct = 100;                              // tope de descuento en % (0-100)
        public static bool BdayDouble = true;
        public static decimal MPlata = new Decimal(15, 0, 0, false, 1); // 1.5 = +50%
        public static decimal MOro = new Decimal(2);
        public static decimal MVip = new Decimal(3);                 // 3 = triple

        private static bool _loaded = false;

        public static void Load()
        {
            // The flag is set before reading, so a failed query is not retried on later calls; the
            // defaults or any partly read values stay in place.
            if (_loaded) return; _loaded = true;
            try
            {
                foreach (string[] r in Db.Rows("SELECT K, V FROM hiperpos_points_cfg", 2))
                {
                    // Keys match after trimming and lowercasing; rows with unknown keys are
                    // ignored.
                    string k = (r[0] ?? "").Trim().ToLower();
                    string v = (r[1] ?? "").Trim();
                    switch (k)
                    {
                        case "on": On = v != "0"; break;
                        case "per_yuan": PerYuan = Util.ParseDec(v, Decimal.One); break;
                        case "point_value": PointValue = Util.ParseDec(v, new Decimal(10, 0, 0, false, 2)); break;
                        // TryParse writes 0 into the field when the text is not an integer, so an
                        // invalid min_redeem or max_pct becomes 0 instead of keeping the default.
                        case "min_redeem": int.TryParse(v, out MinRedeem); break;
                        case "max_pct": int.TryParse(v, out MaxPct); break;
                        case "bday_double": BdayDouble = v != "0"; break;
                        case "m_plata": MPlata = Util.ParseDec(v, new Decimal(15, 0, 0, false, 1)); break;
                        case "m_oro": MOro = Util.ParseDec(v, new Decimal(2)); break;
                        case "m_vip": MVip = Util.ParseDec(v, new Decimal(3)); break;
                    }
                }
            }
            catch { }
            // Clamping runs even when the query failed. Rates that are zero or negative fall back
            // to their defaults, and MaxPct is held to 0–100, so a stored 150 becomes 100.
            if (PerYuan <= Decimal.Zero) PerYuan = Decimal.One;
            if (PointValue <= Decimal.Zero) PointValue = new Decimal(10, 0, 0, false, 2);
            if (MinRedeem < 0) MinRedeem = 0;
            if (MaxPct < 0) MaxPct = 0;
            if (MaxPct > 100) MaxPct = 100;
        }

        public static void Reload() { _loaded = false; Load(); }

        public static void Save()
        {
            _loaded = true;
            Kv("on", On ? "1" : "0");
            // Invariant culture writes a period as the decimal separator whatever the system
            // locale is.
            Kv("per_yuan", PerYuan.ToString(CultureInfo.InvariantCulture));
            Kv("point_value", PointValue.ToString(CultureInfo.InvariantCulture));
            Kv("min_redeem", MinRedeem.ToString(CultureInfo.InvariantCulture));
            Kv("max_pct", MaxPct.ToString(CultureInfo.InvariantCulture));
            Kv("bday_double", BdayDouble ? "1" : "0");
            Kv("m_plata", MPlata.ToString(CultureInfo.InvariantCulture));
            Kv("m_oro", MOro.ToString(CultureInfo.InvariantCulture));
            Kv("m_vip", MVip.ToString(CultureInfo.InvariantCulture));
        }

        private static void Kv(string k, string v)
        {
            // REPLACE INTO overwrites the row for an existing key. Single quotes are doubled so
            // both strings stay inside their SQL literals. Errors are swallowed, so a failed write
            // goes unreported.
            try { Db.Exec("REPLACE INTO hiperpos_points_cfg (K, V) VALUES ('" + k.Replace("'", "''") + "', '" + v.Replace("'", "''") + "')"); }
            catch { }
        }
    }
}
