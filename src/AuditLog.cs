/*
 * Records audit entries in the hiperpos_audit table. Log fills an AuditRec and hands it to Save,
 * which opens its own connection, runs a parameterized INSERT, then reads LAST_INSERT_ID on that
 * same connection to fill AuditID. Price instead writes inside the caller's connection and
 * transaction. Bind later stamps a document number onto records that Save already stored, so Save
 * must run first for each record. The static Err holds the last caught exception message; Save and
 * Bind clear it when they start, while Price only sets it.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;

namespace FenlaLor
{
    /// <summary>要写入审计表 hiperpos_audit 的一条记录。</summary>
    internal class AuditRec
    {
        /// <summary>
        /// Stays 0 when the ID could not be read or in dry-run; Bind skips any record with AuditID
        /// of 0 or less.
        /// </summary>
        public long AuditID;            // 保存成功后回填新行 ID（Bind 时用它绑到单据号）
        public int EmpId;               // EmpleadoID
        public int CajeroId;            // EmpleadoCajeroID
        public string Tipo = "";
        public string DocumentoNo = "";
        public string ArticuloID = "";
        public string Campo = "";
        public string ValorAntes = "";
        public string ValorDespues = "";
        public string Detalle = "";
        public string EmpName = "";
        public string CajeroName = "";
        public string Fuente = "";
        /// <summary>
        /// Defaults to the moment the record object is created, not the moment it is saved.
        /// </summary>
        public DateTime Fecha = DateTime.Now;
    }

    // 审计日志
    internal static class AuditLog
    {
        public const string Table = "hiperpos_audit";

        public static string Err = "";

        /// <summary>写一条独立的审计日志（独立连接、独立提交，不参与订单事务）。
        /// 不传员工时用当前登录员工。</summary>
        public static bool Log(string tipo, string detalle)
        {
            return Log(tipo, detalle, Program.AdminId, Program.AdminName);
        }

        /// <summary>
        /// CajeroId stays 0 and the document, article and value fields stay empty; Fuente is always
        /// "后台".
        /// </summary>
        public static bool Log(string tipo, string detalle, int empId, string empName)
        {
            return Save(new AuditRec
            {
                Tipo = tipo ?? "",
                Detalle = detalle ?? "",
                EmpId = empId,
                EmpName = empName ?? "",
                Fuente = "后台",
                Fecha = DateTime.Now
            });
        }

        /// <summary>保存一条审计记录；参数化写入。成功返回 true（可回填 rec.AuditID）。
        /// DryRun 下不落库（只记下内容）。</summary>
        public static bool Save(AuditRec r)
        {
            // A null record returns false without clearing or setting Err.
            if (r == null) return false;
            // Returns true but leaves AuditID untouched, so a later Bind on the same records
            // updates nothing.
            if (Program.DryRun) { Program.DryRunInfo = "AuditLog.Save (dry-run, 未写库): " + r.Tipo + " / " + r.Detalle; return true; }
            Err = "";
            try
            {
                using (OdbcConnection c = Db.Open())
                {
                    // The thirteen placeholders are bound by position, so the AddWithValue calls
                    // below must keep this exact column order.
                    string sql = "INSERT INTO hiperpos_audit (Tipo, DocumentoNo, ArticuloID, Campo, ValorAntes, ValorDespues,"
                        + " Detalle, EmpleadoID, EmpleadoNombre, CajeroID, CajeroNombre, Fuente, FechaHora)"
                        + " VALUES (?,?,?,?,?,?,?,?,?,?,?,?,?)";
                    using (OdbcCommand cmd = new OdbcCommand(sql, c))
                    {
                        // Tipo is the only text field passed without Trim, so it keeps CR/LF and
                        // its full length.
                        cmd.Parameters.AddWithValue("?", r.Tipo);
                        cmd.Parameters.AddWithValue("?", Trim(r.DocumentoNo, 30));
                        cmd.Parameters.AddWithValue("?", Trim(r.ArticuloID, 20));
                        cmd.Parameters.AddWithValue("?", Trim(r.Campo, 40));
                        cmd.Parameters.AddWithValue("?", Trim(r.ValorAntes, 60));
                        cmd.Parameters.AddWithValue("?", Trim(r.ValorDespues, 60));
                        cmd.Parameters.AddWithValue("?", Trim(r.Detalle, 160));
                        // Both employee IDs are sent as strings.
                        cmd.Parameters.AddWithValue("?", r.EmpId.ToString());
                        cmd.Parameters.AddWithValue("?", Trim(r.EmpName, 60));
                        cmd.Parameters.AddWithValue("?", r.CajeroId.ToString());
                        cmd.Parameters.AddWithValue("?", Trim(r.CajeroName, 60));
                        cmd.Parameters.AddWithValue("?", Trim(r.Fuente, 20));
                        cmd.Parameters.AddWithValue("?", r.Fecha.ToString("yyyy-MM-dd HH:mm:ss"));
                        cmd.ExecuteNonQuery();
                    }
                    // LAST_INSERT_ID is tracked per connection, so it must be read on c right
                    // after the INSERT. It is converted to CHAR and parsed, and a failed parse
                    // leaves AuditID as it was.
                    using (OdbcCommand id = new OdbcCommand("SELECT CONVERT(LAST_INSERT_ID(),CHAR)", c))
                    using (OdbcDataReader rr = id.ExecuteReader())
                    {
                        long nid;
                        if (rr.Read() && !rr.IsDBNull(0) && long.TryParse(Convert.ToString(rr.GetValue(0)).Trim(), out nid)) r.AuditID = nid;
                    }
                }
                // True means the INSERT ran, even if the new ID could not be read back.
                return true;
            }
            catch (Exception ex) { Err = ex.Message; return false; }
        }

        /// <summary>改价审计（在调用方给的连接和事务内写一条）。</summary>
        public static void Price(OdbcConnection c, OdbcTransaction tx, string aid, string campo, string antes, string despues, int empId, string empName, string fuente)
        {
            // Exceptions are caught here and only recorded in Err, so the caller's transaction
            // continues and the caller decides whether to commit.
            try
            {
                // Tipo is fixed, DocumentoNo and both cashier fields are empty strings, and the
                // timestamp comes from the database's NOW() rather than the client clock.
                Db.Exec(c, tx, "INSERT INTO hiperpos_audit (Tipo, DocumentoNo, ArticuloID, Campo, ValorAntes, ValorDespues, Detalle, EmpleadoID, EmpleadoNombre, CajeroID, CajeroNombre, Fuente, FechaHora) VALUES ('改价','',?,?,?,?,'',?,?,'','',?,NOW())",
                    Trim(aid, 20), Trim(campo, 40), Trim(antes, 60), Trim(despues, 60), empId.ToString(), Trim(empName, 60), Trim(fuente, 20));
            }
            catch (Exception ex) { Err = ex.Message; }
        }

        /// <summary>用 AuditID 把之前就落库的记录绑到指定单据号（独立连接，独立提交）。返回影响行数。
        /// DryRun 下不落库。</summary>
        public static int Bind(List<AuditRec> list, string docNo)
        {
            if (list == null || list.Count == 0 || docNo == "") return 0;
            if (Program.DryRun) return 0;
            int n = 0;
            Err = "";
            try
            {
                using (OdbcConnection c = Db.Open())
                {
                    foreach (AuditRec r in list)
                    {
                        // Records that were never saved, or whose ID was not read back, are
                        // skipped.
                        if (r.AuditID <= 0) continue;
                        using (OdbcCommand cmd = new OdbcCommand("UPDATE hiperpos_audit SET DocumentoNo=? WHERE AuditID=?", c))
                        {
                            cmd.Parameters.AddWithValue("?", docNo);
                            cmd.Parameters.AddWithValue("?", r.AuditID.ToString());
                            // n adds up the rows each UPDATE reports. If an exception stops the
                            // loop, the count returned covers only the updates made before it.
                            n += cmd.ExecuteNonQuery();
                        }
                    }
                }
            }
            catch (Exception ex) { Err = ex.Message; }
            return n;
        }

        /// <summary>
        /// Replaces CR and LF with spaces, then cuts to max characters. Null becomes "". For
        /// example, "a\r\nb" with max 2 becomes "a " followed by a space, and is then cut to "a ".
        /// </summary>
        private static string Trim(string s, int max)
        {
            s = (s ?? "").Replace("\r", " ").Replace("\n", " ");
            return s.Length <= max ? s : s.Substring(0, max);
        }
    }
}
