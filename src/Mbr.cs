/*
 * Stores a shop's loyalty program in MySQL tables over ODBC: member profiles, a points ledger, a
 * link from each sale document to its member, and a key/value points configuration table.
 * EnsureTables creates the tables once per process, and the query and save methods call it before
 * their first access. Adjust, EarnInTx and RedeemInTx each read the current balance, write the new
 * absolute balance, and add a ledger row whose Saldo is that new balance. EarnInTx and RedeemInTx
 * run on a connection and transaction that the caller supplies, so the point change commits or
 * rolls back together with the caller's sale. Most methods swallow errors and return an empty
 * list, null, 0 or false, and some also return an err message.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Globalization;
using System.Text;

namespace FenlaLor
{
    /// <summary>会员系统：资料 + 积分账本。</summary>
    internal static class Mbr
    {
        /// <summary>
        /// Set to true before any CREATE runs, so later calls return at once even when one of the
        /// creates failed.
        /// </summary>
        private static bool _ready;
        /// <summary>
        /// Twelve columns whose positions match the indexes read in Row. Numbers and the date are
        /// converted to text in SQL, and a null birthday becomes an empty string.
        /// </summary>
        private const string Sel = "SELECT CONVERT(MemberID,CHAR), CardNo, Nombre, Telefono, IFNULL(DATE_FORMAT(Cumpleano,'%Y-%m-%d'),''), CONVERT(Nivel,CHAR), CONVERT(Puntos,CHAR), CONVERT(TotalCompras,CHAR), CONVERT(Visitas,CHAR), CONVERT(Descuento,CHAR), Nota, CONVERT(Activo,CHAR) FROM hiperpos_member";

        /// <summary>
        /// Each CREATE TABLE IF NOT EXISTS has its own try, so a failure in one table still lets
        /// the others be created. All errors are ignored.
        /// </summary>
        public static void EnsureTables()
        {
            if (_ready) return;
            _ready = true;
            try
            {
                // CardNo has a unique key, so two members cannot share a card number, including
                // the empty one.
                Db.Exec("CREATE TABLE IF NOT EXISTS hiperpos_member (" +
                        "MemberID BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY," +
                        "CardNo VARCHAR(32) NOT NULL DEFAULT ''," +
                        "Nombre VARCHAR(120) NOT NULL DEFAULT ''," +
                        "Telefono VARCHAR(40) NOT NULL DEFAULT ''," +
                        "Cumpleano DATE NULL," +
                        "Nivel TINYINT NOT NULL DEFAULT 0," +
                        "Puntos INT NOT NULL DEFAULT 0," +
                        "TotalCompras DECIMAL(14,2) NOT NULL DEFAULT 0," +
                        "Visitas INT NOT NULL DEFAULT 0," +
                        "Descuento DECIMAL(5,2) NOT NULL DEFAULT 0," +
                        "Nota VARCHAR(255) NOT NULL DEFAULT ''," +
                        "Activo TINYINT(1) NOT NULL DEFAULT 1," +
                        "Creado DATETIME NULL,Actualizado DATETIME NULL," +
                        "UNIQUE KEY uk_mbr_card (CardNo),KEY ix_mbr_name (Nombre),KEY ix_mbr_tel (Telefono)" +
                        ") ENGINE=InnoDB DEFAULT CHARSET=utf8mb4");
            }
            catch { }
            try
            {
                Db.Exec("CREATE TABLE IF NOT EXISTS hiperpos_member_log (" +
                        "LogID BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY," +
                        "MemberID BIGINT NOT NULL DEFAULT 0," +
                        "Tipo VARCHAR(20) NOT NULL DEFAULT ''," +
                        "Puntos INT NOT NULL DEFAULT 0," +
                        "Saldo INT NOT NULL DEFAULT 0," +
                        "DocumentoNo VARCHAR(30) NOT NULL DEFAULT ''," +
                        "Importe DECIMAL(14,2) NOT NULL DEFAULT 0," +
                        "Detalle VARCHAR(200) NOT NULL DEFAULT ''," +
                        "EmpleadoID INT NOT NULL DEFAULT 0,EmpleadoNombre VARCHAR(60) NOT NULL DEFAULT ''," +
                        "FechaHora DATETIME NULL," +
                        "KEY ix_ml_member (MemberID),KEY ix_ml_doc (DocumentoNo),KEY ix_ml_fecha (FechaHora)" +
                        ") ENGINE=InnoDB DEFAULT CHARSET=utf8mb4");
            }
            catch { }
            try
            {
                Db.Exec("CREATE TABLE IF NOT EXISTS hiperpos_sale_member (" +
                        "DocumentoNo VARCHAR(30) NOT NULL PRIMARY KEY,MemberID BIGINT NOT NULL DEFAULT 0," +
                        "CardNo VARCHAR(32) NOT NULL DEFAULT '',Nombre VARCHAR(120) NOT NULL DEFAULT ''," +
                        "PuntosUsados INT NOT NULL DEFAULT 0,ImportePuntos DECIMAL(14,2) NOT NULL DEFAULT 0," +
                        "PuntosGanados INT NOT NULL DEFAULT 0,FechaHora DATETIME NULL,KEY ix_sm_member (MemberID)" +
                        ") ENGINE=InnoDB DEFAULT CHARSET=utf8mb4");
            }
            catch { }
            try
            {
                Db.Exec("CREATE TABLE IF NOT EXISTS hiperpos_points_cfg (K VARCHAR(40) NOT NULL PRIMARY KEY,V VARCHAR(120) NOT NULL DEFAULT '') ENGINE=InnoDB DEFAULT CHARSET=utf8mb4");
            }
            catch { }
        }

        /// <summary>
        /// Levels 1 to 3 have their own names. Every other value, including 0 and negative numbers,
        /// gets the default name.
        /// </summary>
        public static string LevelName(int n)
        {
            switch (n) { case 1: return "银卡"; case 2: return "金卡"; case 3: return "VIP"; default: return "普通"; }
        }

        private static string Esc(string s) { return (s ?? "").Replace("\\", "\\\\").Replace("'", "''"); }
        /// <summary>
        /// Num, Lng and Dec use the invariant culture, so numbers inlined into SQL always use '.'
        /// as the decimal separator, for example 1.5 and never "1,5".
        /// </summary>
        private static string Num(int n) { return n.ToString(CultureInfo.InvariantCulture); }
        private static string Lng(long n) { return n.ToString(CultureInfo.InvariantCulture); }
        private static string Dec(decimal d) { return d.ToString(CultureInfo.InvariantCulture); }
        private static void ExecC(OdbcConnection c, string sql) { using (var cmd = new OdbcCommand(sql, c)) cmd.ExecuteNonQuery(); }

        /// <summary>
        /// ODBC placeholders are positional. The name "?" is ignored, so args must be given in the
        /// same order as the ? marks in sql, and a null argument is sent as DBNull.
        /// </summary>
        private static OdbcCommand Cmd(OdbcConnection c, OdbcTransaction tx, string sql, object[] args)
        {
            var cmd = new OdbcCommand(sql, c);
            if (tx != null) cmd.Transaction = tx;
            foreach (var a in args) cmd.Parameters.AddWithValue("?", a ?? DBNull.Value);
            return cmd;
        }

        private static void ExecP(OdbcConnection c, OdbcTransaction tx, string sql, params object[] args)
        {
            using (var cmd = Cmd(c, tx, sql, args)) cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Builds one array of n strings per row. Extra result columns are dropped and missing ones
        /// stay null, database NULL becomes null, and other values are converted with the invariant
        /// culture.
        /// </summary>
        private static List<string[]> RowsP(OdbcConnection c, string sql, int n, params object[] args)
        {
            var res = new List<string[]>();
            using (var cmd = Cmd(c, null, sql, args))
            using (var rd = cmd.ExecuteReader())
            {
                while (rd.Read())
                {
                    var r = new string[n];
                    for (int i = 0; i < n && i < rd.FieldCount; i++)
                        r[i] = rd.IsDBNull(i) ? null : Convert.ToString(rd.GetValue(i), CultureInfo.InvariantCulture);
                    res.Add(r);
                }
            }
            return res;
        }

        /// <summary>
        /// A failed TryParse leaves 0 in the field. Activo is true only when the trimmed text is
        /// exactly "1", so a null value counts as inactive.
        /// </summary>
        private static Member Row(string[] r)
        {
            var m = new Member();
            long lv; long.TryParse(r[0], out lv); m.Id = lv;
            m.Card = r[1] ?? ""; m.Name = r[2] ?? ""; m.Tel = r[3] ?? ""; m.Cumple = r[4] ?? "";
            int iv; int.TryParse(r[5], out iv); m.Nivel = iv;
            int pv; int.TryParse(r[6], out pv); m.Puntos = pv;
            m.TotalCompras = Util.ParseDec(r[7], 0); int vv; int.TryParse(r[8], out vv); m.Visitas = vv;
            m.Descuento = Util.ParseDec(r[9], 0); m.Nota = r[10] ?? "";
            m.Activo = ((r[11] ?? "0").Trim() == "1");
            return m;
        }

        /// <summary>
        /// A null or whitespace-only q returns all members. Otherwise the trimmed text is matched
        /// as a substring of the card, name or phone.
        /// </summary>
        public static List<Member> Search(string q, int limit)
        {
            var res = new List<Member>();
            try
            {
                EnsureTables();
                var where = "";
                var args = new List<object>();
                if (!string.IsNullOrEmpty(q) && q.Trim().Length > 0)
                {
                    var qq = q.Trim();
                    where = " WHERE (CardNo LIKE CONCAT('%',?,'%') OR Nombre LIKE CONCAT('%',?,'%') OR Telefono LIKE CONCAT('%',?,'%'))";
                    // The same term is added three times because each ? in the WHERE clause
                    // consumes one parameter.
                    args.Add(qq); args.Add(qq); args.Add(qq);
                }
                List<string[]> rows;
                using (var c = Db.Open())
                    rows = RowsP(c, Sel + where + " ORDER BY MemberID DESC LIMIT " + (limit > 0 ? limit : 1000), 12, args.ToArray());
                foreach (var r in rows) res.Add(Row(r));
            }
            catch { }
            return res;
        }

        /// <summary>
        /// Returns null both when no row has this id and when the query fails.
        /// </summary>
        public static Member Get(long id)
        {
            try
            {
                var rows = Db.Rows("SELECT CONVERT(MemberID,CHAR), CardNo, Nombre, Telefono, IFNULL(DATE_FORMAT(Cumpleano,'%Y-%m-%d'),''), CONVERT(Nivel,CHAR), CONVERT(Puntos,CHAR), CONVERT(TotalCompras,CHAR), CONVERT(Visitas,CHAR), CONVERT(Descuento,CHAR), Nota, CONVERT(Activo,CHAR) FROM hiperpos_member WHERE MemberID=" + id + " LIMIT 1", 12);
                if (rows.Count > 0) return Row(rows[0]);
            }
            catch { }
            return null;
        }

        public static Member GetByCard(string card)
        {
            // A blank card returns null without running a query. Otherwise the trimmed card must
            // match CardNo exactly.
            if (string.IsNullOrEmpty(card) || card.Trim().Length == 0) return null;
            try
            {
                List<string[]> rows;
                using (var c = Db.Open())
                    rows = RowsP(c, "SELECT CONVERT(MemberID,CHAR), CardNo, Nombre, Telefono, IFNULL(DATE_FORMAT(Cumpleano,'%Y-%m-%d'),''), CONVERT(Nivel,CHAR), CONVERT(Puntos,CHAR), CONVERT(TotalCompras,CHAR), CONVERT(Visitas,CHAR), CONVERT(Descuento,CHAR), Nota, CONVERT(Activo,CHAR) FROM hiperpos_member WHERE CardNo=? LIMIT 1", 12, card.Trim());
                if (rows.Count > 0) return Row(rows[0]);
            }
            catch { }
            return null;
        }

        public static string NextCardNo()
        {
            try
            {
                // Takes the digits after the leading "M" of every M-card, adds 1 to the largest,
                // and starts at 1 when there are none.
                long n; long.TryParse(Db.Text("SELECT CONVERT(IFNULL(MAX(CAST(SUBSTRING(CardNo,2) AS UNSIGNED)),0)+1,CHAR) FROM hiperpos_member WHERE CardNo LIKE 'M%'"), out n);
                if (n < 1) n = 1;
                // For example, cards M000007 and M000041 give 42, which becomes "M000042". Values
                // above 999999 just get more digits.
                return "M" + n.ToString("000000");
            }
            catch { return "M" + DateTime.Now.ToString("HHmmss"); }
        }

        /// <summary>
        /// An Id of 0 or less inserts a new member and writes the new id back into m. Any other Id
        /// updates that row. Returns the id, or 0 with a detailed err on failure.
        /// </summary>
        public static long Save(Member m, out string err)
        {
            err = "";
            try
            {
                EnsureTables();
                using (var c = Db.Open())
                {
                    // An empty or whitespace birthday is stored as NULL, not as an empty date
                    // string.
                    object cumple = (m.Cumple != null) && m.Cumple.Trim().Length > 0 ? (object)m.Cumple.Trim() : DBNull.Value;
                    if (m.Id <= 0)
                    {
                        // Card must not be null here, because Trim would throw and the error would
                        // be reported through err. A blank card receives the next generated M
                        // number.
                        if (m.Card.Trim().Length == 0) m.Card = NextCardNo();
                        ExecP(c, null, "INSERT INTO hiperpos_member (CardNo,Nombre,Telefono,Cumpleano,Nivel,Puntos,TotalCompras,Visitas,Descuento,Nota,Activo,Creado,Actualizado) VALUES (?,?,?,?," +
                            Num(m.Nivel) + "," + Num(m.Puntos) + "," + Dec(m.TotalCompras) + "," +
                            Num(m.Visitas) + "," + Dec(m.Descuento) + ",?," + (m.Activo ? 1 : 0) + ",NOW(),NOW())",
                            m.Card ?? "", m.Name ?? "", m.Tel ?? "", cumple, m.Nota ?? "");
                        // LAST_INSERT_ID is tracked per connection, so it has to be read on the
                        // same connection c that ran the INSERT.
                        m.Id = long.Parse(Db.Text(c, "SELECT CONVERT(LAST_INSERT_ID(),CHAR)"));
                    }
                    else
                    {
                        // The update does not touch Puntos, TotalCompras or Visitas. In this class
                        // those columns change only through Adjust, EarnInTx and RedeemInTx.
                        ExecP(c, null, "UPDATE hiperpos_member SET CardNo=?, Nombre=?, Telefono=?, Cumpleano=?" +
                            ", Nivel=" + Num(m.Nivel) + ", Descuento=" + Dec(m.Descuento) + ", Nota=?, Activo=" + (m.Activo ? 1 : 0) +
                            ", Actualizado=NOW() WHERE MemberID=" + Lng(m.Id),
                            m.Card ?? "", m.Name ?? "", m.Tel ?? "", cumple, m.Nota ?? "");
                    }
                }
                return m.Id;
            }
            catch (Exception ex)
            {
                // err holds the exception type, message, inner message and stack trace, for
                // display or logging.
                err = ex.GetType().Name + ": [" + ex.Message + "] " + (ex.InnerException != null ? ex.InnerException.Message : "") + " @ " + ex.StackTrace;
                return 0;
            }
        }

        public static bool SetActive(long id, bool on, out string err)
        {
            err = "";
            // true means the statement ran without an error. It is not checked whether any row
            // matched the id.
            try { Db.Exec("UPDATE hiperpos_member SET Activo=" + (on ? 1 : 0) + ", Actualizado=NOW() WHERE MemberID=" + id); return true; }
            catch (Exception ex) { err = ex.Message; return false; }
        }

        public static bool Delete(long id, out string err)
        {
            err = "";
            // Deletes only the member row. Ledger rows keyed by this MemberID are left in place.
            try { Db.Exec("DELETE FROM hiperpos_member WHERE MemberID=" + id); return true; }
            catch (Exception ex) { err = ex.Message; return false; }
        }

        /// <summary>
        /// Applies a manual change, positive or negative, to the balance and logs it inside one
        /// transaction. Nothing is committed unless both the update and the ledger insert succeed.
        /// </summary>
        public static bool Adjust(long memberId, int delta, string reason, int empId, string empName, out string err)
        {
            err = "";
            try
            {
                using (var c = Db.Open())
                {
                    var tx = c.BeginTransaction();
                    string cur = Db.TxText(c, tx, "SELECT CONVERT(Puntos,CHAR) FROM hiperpos_member WHERE MemberID=" + memberId);
                    // An empty result means no member has this id.
                    if (cur.Length == 0) { tx.Rollback(); err = "会员不存在"; return false; }
                    int curV; int.TryParse(cur, out curV);
                    int next = curV + delta;
                    // The balance may not go below zero. For example, a balance of 50 with delta
                    // -80 gives -30 and is refused, while delta -20 leaves 30.
                    if (next < 0) { tx.Rollback(); err = "积分不足 (当前 " + curV + ")"; return false; }
                    Db.Exec(c, tx, "UPDATE hiperpos_member SET Puntos=" + Num(next) + ", Actualizado=NOW() WHERE MemberID=" + Lng(memberId));
                    // The ledger row records the signed delta in Puntos and the resulting balance
                    // in Saldo, with no document number and an amount of 0.
                    ExecP(c, tx, "INSERT INTO hiperpos_member_log (MemberID,Tipo,Puntos,Saldo,DocumentoNo,Importe,Detalle,EmpleadoID,EmpleadoNombre,FechaHora) VALUES (" +
                        Lng(memberId) + ",'调整'," + Num(delta) + "," + Num(next) + ",'',0,?," + Num(empId) + ",?,NOW())", reason ?? "", empName ?? "");
                    tx.Commit();
                }
                return true;
            }
            catch (Exception ex) { err = ex.Message; return false; }
        }

        /// <summary>
        /// Returns up to limit rows, newest first, with 8 columns in the order selected. A limit of
        /// 0 or less becomes 300, and an error returns an empty list.
        /// </summary>
        public static List<string[]> Ledger(long memberId, int limit)
        {
            try
            {
                return Db.Rows("SELECT DATE_FORMAT(FechaHora,'%Y-%m-%d %H:%i'), Tipo, CONVERT(Puntos,CHAR), CONVERT(Saldo,CHAR), DocumentoNo, CONVERT(Importe,CHAR), Detalle, EmpleadoNombre FROM hiperpos_member_log WHERE MemberID=" + memberId + " ORDER BY LogID DESC LIMIT " + (limit > 0 ? limit : 300), 8);
            }
            catch { return new List<string[]>(); }
        }

        /// <summary>会员系统自检（仅创建测试会员 TEST-SELFTEST，跑完清理）。验证：建会员/赚积分/兑换/余额/回滚后账本归零。</summary>
        public static string SelfTest()
        {
            var sb = new StringBuilder();
            try
            {
                EnsureTables(); sb.AppendLine("tables=OK");
                // A test member left over from an earlier run is removed first. CardNo is unique,
                // so creating the test card again would otherwise fail.
                long old = 0; try { long.TryParse(Db.Text("SELECT CONVERT(MemberID,CHAR) FROM hiperpos_member WHERE CardNo='TEST-SELFTEST' LIMIT 1"), out old); } catch { }
                if (old > 0) { try { Db.Exec("DELETE FROM hiperpos_member_log WHERE MemberID=" + old); } catch { } try { Db.Exec("DELETE FROM hiperpos_member WHERE MemberID=" + old); } catch { } }
                string err; long id = Save(new Member { Card = "TEST-SELFTEST", Name = "SELFTEST", Nivel = 0 }, out err);
                sb.AppendLine("create=" + (id > 0 ? ("OK id=" + id) : ("FAIL " + err)));
                if (id <= 0) { sb.AppendLine("RESULT=FAIL"); return sb.ToString(); }
                MbrCfg.Load(); sb.AppendLine("cfg on=" + MbrCfg.On + " per_yuan=" + MbrCfg.PerYuan + " point_value=" + MbrCfg.PointValue + " min_redeem=" + MbrCfg.MinRedeem + " max_pct=" + MbrCfg.MaxPct);
                int earnedRB; int balRB; int bal2RB; int checkLogs;
                using (var c = Db.Open())
                {
                    var tx = c.BeginTransaction();
                    // Earn and redeem run in a transaction that is rolled back afterwards. Their
                    // results are copied out before the rollback so they can be judged later.
                    int earned = EarnInTx(c, tx, id, 100m, "SELFTEST-DOC", 1, "selftest");
                    int bal; int.TryParse(Db.TxText(c, tx, "SELECT CONVERT(Puntos,CHAR) FROM hiperpos_member WHERE MemberID=" + id), out bal);
                    bool used = RedeemInTx(c, tx, id, 30, 3m, "SELFTEST-DOC", 1, "selftest");
                    int bal2; int.TryParse(Db.TxText(c, tx, "SELECT CONVERT(Puntos,CHAR) FROM hiperpos_member WHERE MemberID=" + id), out bal2);
                    sb.AppendLine("earn(100)=" + earned + " balAfterEarn=" + bal + " redeem(30)=" + used + " balAfterRedeem=" + bal2);
                    tx.Rollback(); earnedRB = earned; balRB = bal; bal2RB = bal2;
                }
                // This count runs after the rollback, outside the transaction, so it shows whether
                // the ledger inserts were undone.
                int lg; int.TryParse(Db.Text("SELECT CONVERT(COUNT(*),CHAR) FROM hiperpos_member_log WHERE MemberID=" + id), out lg); checkLogs = lg;
                sb.AppendLine("logsAfterRollback=" + checkLogs + " (expect 0)");
                try { Db.Exec("DELETE FROM hiperpos_member_log WHERE MemberID=" + id); } catch { }
                try { Db.Exec("DELETE FROM hiperpos_member WHERE MemberID=" + id); } catch { }
                sb.AppendLine("cleanup=OK");
                // The expected numbers assume a test member at level 0 with no birthday and a
                // PerYuan of 1 (or 0 or less, which also becomes 1), with points turned on.
                // Earning on 100 then gives 100, and redeeming 30 leaves 70. A PerYuan of 2 would
                // earn 50 and report FAIL.
                bool pass = (earnedRB == 100 && balRB == 100 && bal2RB == 70 && checkLogs == 0);
                sb.AppendLine("RESULT=" + (pass ? "PASS" : "FAIL"));
            }
            catch (Exception ex) { sb.AppendLine("EXCEPTION=" + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace); sb.AppendLine("RESULT=FAIL"); }
            return sb.ToString();
        }

        /// <summary>消费积分倍率(取配置: 银卡/金卡/VIP 倍率，生日可加倍)。</summary>
        public static decimal Multiplier(int nivel, bool bday)
        {
            // Level 1, level 2, and level 3 or above each use their configured rate. Level 0 and
            // negative levels keep 1. For example, a level-2 rate of 1.5 on a birthday with
            // doubling enabled gives 3.
            MbrCfg.Load();
            decimal m = 1m;
            if (nivel == 1) m = MbrCfg.MPlata; else if (nivel == 2) m = MbrCfg.MOro; else if (nivel >= 3) m = MbrCfg.MVip;
            if (bday && MbrCfg.BdayDouble) m *= 2m;
            return m;
        }

        private static bool IsBirthdayInTx(OdbcConnection c, OdbcTransaction tx, long memberId)
        {
            // Compares the day of the year of the stored birthday with today's. A NULL birthday, a
            // missing member or any error counts as not a birthday.
            try { return Db.TxText(c, tx, "SELECT CONVERT(IF(Cumpleano IS NOT NULL AND DAYOFYEAR(Cumpleano)=DAYOFYEAR(CURDATE()),1,0),CHAR) FROM hiperpos_member WHERE MemberID=" + memberId) == "1"; }
            catch { return false; }
        }

        /// <summary>在已开启的事务中按净实付给积分（返回 0 表示未给）。</summary>
        public static int EarnInTx(OdbcConnection c, OdbcTransaction tx, long memberId, decimal total, string docNo, int empId, string empName)
        {
            try
            {
                MbrCfg.Load();
                if (!MbrCfg.On || memberId <= 0 || total <= 0) return 0;
                string nivelS = Db.TxText(c, tx, "SELECT CONVERT(Nivel,CHAR) FROM hiperpos_member WHERE MemberID=" + memberId);
                if (nivelS.Length == 0) return 0;
                int nivel; int.TryParse(nivelS, out nivel);
                bool bday = IsBirthdayInTx(c, tx, memberId);
                decimal mult = Multiplier(nivel, bday);
                decimal per = MbrCfg.PerYuan <= 0 ? 1m : MbrCfg.PerYuan;
                // Complete spending units are counted first, then multiplied, then rounded down
                // again. For example, a total of 57.80 with PerYuan 10 and multiplier 1.5 gives 5
                // units, then 7.5, then 7 points.
                int earned = (int)Math.Floor(Math.Floor(total / per) * mult);
                if (earned <= 0) return 0;
                string curS = Db.TxText(c, tx, "SELECT CONVERT(Puntos,CHAR) FROM hiperpos_member WHERE MemberID=" + memberId);
                int cur; int.TryParse(curS, out cur);
                int next = cur + earned;
                // TotalCompras and Visitas grow only on this path, so a sale that earns no points
                // does not raise them.
                Db.Exec(c, tx, "UPDATE hiperpos_member SET Puntos=" + Num(next) + ", TotalCompras=TotalCompras+" + Dec(total) + ", Visitas=Visitas+1, Actualizado=NOW() WHERE MemberID=" + Lng(memberId));
                // The multiplier is added to the detail text only when it is above 1, formatted
                // with at most two decimals, for example " x1.5".
                string det = "消费获取" + (mult > 1m ? (" x" + mult.ToString("0.##")) : "");
                ExecP(c, tx, "INSERT INTO hiperpos_member_log (MemberID,Tipo,Puntos,Saldo,DocumentoNo,Importe,Detalle,EmpleadoID,EmpleadoNombre,FechaHora) VALUES (" +
                    Lng(memberId) + ",'获取'," + Num(earned) + "," + Num(next) + ",?," + Dec(total) + ",?," + Num(empId) + ",?,NOW())", docNo ?? "", det, empName ?? "");
                return earned;
            }
            catch { return 0; }
        }

        /// <summary>在已开启的事务中扣减积分（余额不足返回 false）。</summary>
        public static bool RedeemInTx(OdbcConnection c, OdbcTransaction tx, long memberId, int pts, decimal importe, string docNo, int empId, string empName)
        {
            try
            {
                // Only the id, a positive point count and the current balance are checked here.
                // Configuration values are not read.
                if (memberId <= 0 || pts <= 0) return false;
                string curS = Db.TxText(c, tx, "SELECT CONVERT(Puntos,CHAR) FROM hiperpos_member WHERE MemberID=" + memberId);
                if (curS.Length == 0) return false;
                int cur; int.TryParse(curS, out cur);
                // Redeeming more than the balance is refused. For example, a balance of 25 cannot
                // cover 30 points.
                if (cur < pts) return false;
                int next = cur - pts;
                Db.Exec(c, tx, "UPDATE hiperpos_member SET Puntos=" + Num(next) + ", Actualizado=NOW() WHERE MemberID=" + Lng(memberId));
                // Points are logged as a negative number, and importe is stored as the ledger
                // amount.
                ExecP(c, tx, "INSERT INTO hiperpos_member_log (MemberID,Tipo,Puntos,Saldo,DocumentoNo,Importe,Detalle,EmpleadoID,EmpleadoNombre,FechaHora) VALUES (" +
                    Lng(memberId) + ",'使用'," + Num(-pts) + "," + Num(next) + ",?," + Dec(importe) + ",'积分抵扣'," + Num(empId) + ",?,NOW())", docNo ?? "", empName ?? "");
                return true;
            }
            catch { return false; }
        }

        /// <summary>记录销售与会员的对应关系（销售管理查看/打印用）。</summary>
        public static void LinkSale(string docNo, Member m, int usado, decimal impUsado, int ganado)
        {
            try
            {
                using (var c = Db.Open())
                    ExecP(c, null, "REPLACE INTO hiperpos_sale_member (DocumentoNo,MemberID,CardNo,Nombre,PuntosUsados,ImportePuntos,PuntosGanados,FechaHora) VALUES (?," +
                        (m != null ? m.Id : 0) + ",?,?," +
                        usado + "," + impUsado.ToString(CultureInfo.InvariantCulture) + "," + ganado + ",NOW())",
                        docNo ?? "", (m != null ? m.Card : "") ?? "", (m != null ? m.Name : "") ?? "");
            }
            catch { }
        }

        /// <summary>返回 会员ID|姓名|用积分|抵扣额|赚积分|当前积分（无则返回 ""）。</summary>
        public static string SaleMemberInfo(string docNo)
        {
            // Reads the sale link by document number, then the member's live balance. The last
            // field shows the points now, not the points at the time of the sale.
            try
            {
                List<string[]> rows;
                using (var c = Db.Open())
                    rows = RowsP(c, "SELECT CONVERT(s.MemberID,CHAR), s.Nombre, CONVERT(s.PuntosUsados,CHAR), CONVERT(s.ImportePuntos,CHAR), CONVERT(s.PuntosGanados,CHAR) FROM hiperpos_sale_member s WHERE s.DocumentoNo=? LIMIT 1", 5, docNo ?? "");
                if (rows.Count == 0) return "";
                long id; long.TryParse(rows[0][0], out id);
                string puntos = id > 0 ? Db.Text("SELECT CONVERT(Puntos,CHAR) FROM hiperpos_member WHERE MemberID=" + id) : "";
                // A member id of 0, a deleted member or an empty balance result all give "0".
                if (puntos == "") puntos = "0";
                // The fields are joined with '|', for example "12|name|30|3.00|57|120", and null
                // counts become "0".
                return rows[0][0] + "|" + rows[0][1] + "|" + (rows[0][2] ?? "0") + "|" + (rows[0][3] ?? "0") + "|" + (rows[0][4] ?? "0") + "|" + puntos;
            }
            catch { return ""; }
        }
    }
}
