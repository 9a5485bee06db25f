/*
 * Splits Db.ConnStr into host, port, database, user and password for display. It also decides
 * whether an employee may use backup and restore: the master admin may, which is the
 * lowest-numbered unblocked employee with ClaseID 1. Anyone else needs a BackupRestore=1 row in
 * hiperpos_permiso.
 */
using System;
using System.Data.Odbc;

namespace FenlaLor
{
    public class BackupDb
    {
        /// <summary>从 Db.ConnStr 拆出 host/port/库名/账号/密码, 给界面显示用。</summary>
        public static BackupDb Parse()
        {
            BackupDb o = new BackupDb();
            // Keys are lower-cased and split at the first '=', so a password containing '=' stays
            // whole. Parts with no key are skipped, and a later duplicate key wins. For example
            // "Server=db;Port=3306" gives Host "db" and Port "3306".
            string[] parts = Db.ConnStr.Split(';');
            for (int i = 0; i < parts.Length; i++)
            {
                int eq = parts[i].IndexOf('=');
                if (eq <= 0) continue;
                string k = parts[i].Substring(0, eq).Trim().ToLower();
                string v = parts[i].Substring(eq + 1).Trim();
                if (k == "server" || k == "host" || k == "data source") o.Host = v;
                else if (k == "port") o.Port = v;
                else if (k == "database" || k == "db" || k == "initial catalog") o.DbName = v;
                else if (k == "uid" || k == "user" || k == "user id") o.User = v;
                else if (k == "pwd" || k == "password") o.Pwd = v;
            }
            if (o.Host == "") o.Host = "127.0.0.1";
            if (o.Port == "") o.Port = "3307";
            return o;
        }

        public string Host = "", Port = "3307", DbName = "", User = "", Pwd = "";
        /// <summary>
        /// A password is not required for Ok; host, database name and user are.
        /// </summary>
        public bool Ok { get { return Host != "" && DbName != "" && User != ""; } }
        public string Display { get { return Host + ":" + Port + " / " + DbName; } }

        public static int MasterAdminId()
        {
            try
            {
                int id = 0;
                // Returns 0 when there is no matching row, the text does not parse, or the query
                // throws.
                int.TryParse((Db.Text("SELECT CONVERT(EmpleadoID,CHAR) FROM empleado WHERE ClaseID=1 AND Bloqueado=0 ORDER BY EmpleadoID LIMIT 1") ?? "").Trim(), out id);
                return id;
            }
            catch { return 0; }
        }

        public static bool IsMaster(int empId)
        {
            int m = MasterAdminId();
            // The m > 0 check means id 0 is never treated as the master.
            return m > 0 && empId == m;
        }

        public static bool Allowed(int empId)
        {
            // Non-positive ids are rejected before any query runs.
            if (empId <= 0) return false;
            if (IsMaster(empId)) return true;
            try { return Db.Exists("SELECT 1 FROM hiperpos_permiso WHERE EmpleadoID=" + empId + " AND BackupRestore=1"); }
            catch { return false; }
        }
    }
}
