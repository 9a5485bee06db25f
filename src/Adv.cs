/*
 * Manages a backup folder under the application's base directory and writes files into it: a
 * pipe-separated activity log and CSV exports of query rows. It also turns single text results
 * into integers, including a lookup of the lowest admin employee ID. Log, LogPath and Export all
 * go through BackupDir, so the folder is created again if needed on every call.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace FenlaLor
{
    internal static class Adv
    {
        /// <summary>
        /// Any failure to create the folder is ignored, and the path is still returned.
        /// </summary>
        public static string BackupDir() { string d = Path.Combine(AppContext.BaseDirectory, "_advbackup"); try { Directory.CreateDirectory(d); } catch { } return d; }
        public static string LogPath() { return Path.Combine(BackupDir(), "advadmin.log"); }
        public static void Log(string who, string action, string detail)
        {
            // Each entry is one CRLF-terminated line: local time, who, action and detail, joined
            // by " | ". Every exception is swallowed, so logging never throws.
            try { File.AppendAllText(LogPath(), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " | " + who + " | " + action + " | " + detail + "\r\n", System.Text.Encoding.UTF8); }
            catch { }
        }
        public static string Export(string name, string sql, int cols)
        {
            var rows = Db.Rows(sql, cols);
            string file = Path.Combine(BackupDir(), DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + name + ".csv");
            var sb = new System.Text.StringBuilder();
            foreach (var r in rows)
            {
                for (int i = 0; i < r.Length; i++)
                {
                    // Quotes are doubled first, then the field is wrapped when it contains a
                    // comma, quote or LF; for example a"b,c becomes "a""b,c".
                    string v = (r[i] ?? "").Replace("\"", "\"\"");
                    if (v.IndexOf(',') >= 0 || v.IndexOf('"') >= 0 || v.IndexOf('\n') >= 0) v = "\"" + v + "\"";
                    if (i > 0) sb.Append(',');
                    sb.Append(v);
                }
                sb.Append("\r\n");
            }
            // Passing true makes the encoder write a UTF-8 byte-order mark at the start of the
            // file.
            System.Text.Encoding utf8 = new System.Text.UTF8Encoding(true);
            File.WriteAllText(file, sb.ToString(), utf8);
            return file + "  (" + rows.Count + " 行)";
        }
        /// <summary>
        /// An unparsable result yields 0 because TryParse sets v to 0; -1 is returned only when
        /// Db.Text throws.
        /// </summary>
        public static int Scalar(string sql) { try { int v; int.TryParse(Db.Text(sql), out v); return v; } catch { return -1; } }
        // 第一个管理员ID
        public static int FirstAdminId() { try { int v; int.TryParse(Db.Text("SELECT MIN(EmpleadoID) FROM hiperpos_permiso WHERE Admin<>0"), out v); return v; } catch { return 0; } }
        /// <summary>
        /// An ID of 0 from FirstAdminId (no admin, or an error) makes this false for every
        /// employee, including ID 0.
        /// </summary>
        public static bool IsFirstAdmin(int empId) { int f = FirstAdminId(); return f > 0 && empId == f; }
    }
}
