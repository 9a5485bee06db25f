using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace FenlaLor
{
    /// <summary>
    /// 离线模式：商品/员工缓存 + 待同步销售队列（文件队列，断网也不丢单）。
    /// </summary>
    internal static class Offline
    {
        // ---- paths ----
        public static string Root { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "offline"); } }
        public static string SalesDir { get { return Path.Combine(Root, "sales"); } }
        public const string CACHE_CLIFlag = "--refresh-cache";
        public const string TASK_NAME = "FenlaLor-RefreshCache";

        private static string F_Prod { get { return Path.Combine(Root, "products.tsv"); } }
        private static string F_Emp { get { return Path.Combine(Root, "emps.tsv"); } }
        private static string F_Store { get { return Path.Combine(Root, "store.tsv"); } }

        public static void Ensure()
        {
            try { Directory.CreateDirectory(Root); Directory.CreateDirectory(SalesDir); } catch { }
        }

        // ---- 刷缓存 ----
        private static string Esc(string s)
        {
            if (s == null) return "";
            // CR is dropped and tab, newline and backslash are escaped. This keeps each record on
            // one line, with tabs as field separators only. Unesc reverses this.
            return s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\r", "").Replace("\n", "\\n");
        }

        private static string Unesc(string s)
        {
            if (s == null) return "";
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                // A trailing lone backslash, or a backslash followed by an unknown character, is
                // copied through literally.
                if (s[i] == '\\' && i + 1 < s.Length)
                {
                    char n = s[i + 1];
                    if (n == 't') { sb.Append('\t'); i++; continue; }
                    if (n == 'n') { sb.Append('\n'); i++; continue; }
                    if (n == '\\') { sb.Append('\\'); i++; continue; }
                }
                sb.Append(s[i]);
            }
            return sb.ToString();
        }

        /// <summary>从 POS 数据库导出商品+员工+门店信息到本地缓存。</summary>
        public static string Refresh(out int prod, out int emp)
        {
            prod = 0; emp = 0;
            Ensure();
            try
            {
                List<string[]> pr = Db.Rows(
                    "SELECT IFNULL(ArticuloID,''), IFNULL(CodigoBarra,''), IFNULL(NombreCN,''), IFNULL(NombreES,''), " +
                    "CONVERT(IFNULL(PrecioDetalle,0),CHAR), CONVERT(IFNULL(PrecioMayor,0),CHAR), CONVERT(IFNULL(PrecioOferta,0),CHAR), " +
                    "IFNULL(DATE_FORMAT(FechaCaducada,'%Y-%m-%d'),''), CONVERT(IFNULL(CantidadPorUnidad,0),CHAR) " +
                    "FROM articulo ORDER BY ArticuloID", 9);
                var sb = new StringBuilder(pr.Count * 64);
                foreach (string[] r in pr)
                {
                    sb.Append(Esc(r[0])).Append('\t').Append(Esc(r[1])).Append('\t').Append(Esc(r[2])).Append('\t')
                      .Append(Esc(r[3])).Append('\t').Append(Esc(r[4])).Append('\t').Append(Esc(r[5])).Append('\t')
                      .Append(Esc(r[6])).Append('\t').Append(Esc(r[7])).Append('\t').Append(Esc(r[8])).Append('\n');
                }
                File.WriteAllText(F_Prod, sb.ToString(), new UTF8Encoding(false));
                prod = pr.Count;

                List<string[]> em = Db.Rows(
                    "SELECT CONVERT(EmpleadoID,CHAR), IFNULL(Nombre,''), CONVERT(IFNULL(ClaseID,0),CHAR), IFNULL(Contrasena,'') FROM empleado WHERE Bloqueado=0 ORDER BY ClaseID, EmpleadoID", 4);
                var sb2 = new StringBuilder(em.Count * 32);
                foreach (string[] r in em)
                    sb2.Append(Esc(r[0])).Append('\t').Append(Esc(r[1])).Append('\t').Append(Esc(r[2])).Append('\t').Append(Esc(r[3])).Append('\n');
                File.WriteAllText(F_Emp, sb2.ToString(), new UTF8Encoding(false));
                emp = em.Count;

                var sb3 = new StringBuilder();
                // Each store field goes through Safe, so one failing lookup writes an empty value
                // instead of aborting the whole refresh.
                sb3.Append("name\t").Append(Esc(Safe(() => Store.Name()))).Append('\n');
                sb3.Append("addr\t").Append(Esc(Safe(() => Store.Addr()))).Append('\n');
                sb3.Append("phone\t").Append(Esc(Safe(() => Store.Phone()))).Append('\n');
                sb3.Append("wa\t").Append(Esc(Safe(() => Store.FacturaWa()))).Append('\n');
                sb3.Append("gracias\t").Append(Esc(Safe(() => Store.Gracias()))).Append('\n');
                sb3.Append("cur\t").Append(Esc(Safe(() => Util.CUR))).Append('\n');
                File.WriteAllText(F_Store, sb3.ToString(), new UTF8Encoding(false));

                // Clearing the in-memory caches makes the next read reload the files that were
                // just written.
                _prod = null; _emp = null; _store = null;
                return "";
            }
            catch (Exception e) { return e.Message; }
        }

        private static string Safe(Func<string> f) { try { return f(); } catch { return ""; } }

        // ---- 读缓存 ----
        private static List<OffProduct> _prod;
        private static List<OffEmp> _emp;
        private static Dictionary<string, string> _store;

        public static List<OffProduct> AllProducts()
        {
            if (_prod != null) return _prod;
            var lst = new List<OffProduct>();
            try
            {
                if (File.Exists(F_Prod))
                {
                    // Any read error leaves a partial or empty list, and that list is still cached
                    // in _prod until the next Refresh.
                    foreach (string line in File.ReadAllLines(F_Prod, Encoding.UTF8))
                    {
                        if (line.Length == 0) continue;
                        string[] f = line.Split('\t');
                        // Rows with fewer than 8 fields are skipped. The 9th field, the minimum
                        // quantity, is optional, and a missing or non-positive value defaults to
                        // 6.
                        if (f.Length < 8) continue;
                        var p = new OffProduct();
                        p.Aid = Unesc(f[0]); p.Barra = Unesc(f[1]); p.NomCN = Unesc(f[2]); p.NomES = Unesc(f[3]);
                        p.Det = Util.ParseDec(f[4], 0); p.May = Util.ParseDec(f[5], 0); p.Oferta = Util.ParseDec(f[6], 0);
                        p.FechaCad = Unesc(f[7]);
                        if (f.Length >= 9) { p.MinQty = Util.ParseDec(f[8], Program.MayoreoMinQty); if (p.MinQty <= 0) p.MinQty = Program.MayoreoMinQty; }
                        lst.Add(p);
                    }
                }
            }
            catch { }
            _prod = lst;
            return lst;
        }

        public static OffProduct Find(string code)
        {
            if (string.IsNullOrEmpty(code)) return null;
            string c = code.Trim();
            // Barcode matches win over article-id matches. Both compare against the trimmed code
            // exactly, case included.
            foreach (OffProduct p in AllProducts()) if (p.Barra == c) return p;
            foreach (OffProduct p in AllProducts()) if (p.Aid == c) return p;
            return null;
        }

        public static List<OffProduct> Search(string q, int max)
        {
            var r = new List<OffProduct>();
            if (string.IsNullOrEmpty(q)) return r;
            string s = q.Trim().ToUpperInvariant();
            foreach (OffProduct p in AllProducts())
            {
                // The id and the Spanish name are compared case-insensitively against the
                // upper-cased query. The barcode and Chinese name are compared as stored, and
                // empty barcodes are skipped.
                if (p.Aid.ToUpperInvariant().IndexOf(s) >= 0 || p.Barra != "" && p.Barra.IndexOf(s) >= 0
                    || p.NomES.ToUpperInvariant().IndexOf(s) >= 0 || p.NomCN.IndexOf(s) >= 0)
                {
                    r.Add(p);
                    // A max of 0 or less still returns at least one match, because the check runs
                    // after each add.
                    if (r.Count >= max) break;
                }
            }
            return r;
        }

        public static List<OffEmp> Emps()
        {
            if (_emp != null) return _emp;
            var lst = new List<OffEmp>();
            try
            {
                if (File.Exists(F_Emp))
                {
                    foreach (string line in File.ReadAllLines(F_Emp, Encoding.UTF8))
                    {
                        if (line.Length == 0) continue;
                        string[] f = line.Split('\t');
                        // Rows need at least id, name and class. Ids that fail to parse become 0,
                        // and the hash is optional.
                        if (f.Length < 3) continue;
                        var e = new OffEmp();
                        int id; int.TryParse(f[0], out id); e.Id = id;
                        e.Nombre = Unesc(f[1]);
                        int cls; int.TryParse(f[2], out cls); e.Clase = cls;
                        if (f.Length >= 4) e.Hash = Unesc(f[3]);
                        lst.Add(e);
                    }
                }
            }
            catch { }
            _emp = lst;
            return lst;
        }

        public static string StoreVal(string key)
        {
            if (_store == null)
            {
                _store = new Dictionary<string, string>();
                try
                {
                    if (File.Exists(F_Store))
                        foreach (string line in File.ReadAllLines(F_Store, Encoding.UTF8))
                        {
                            int t = line.IndexOf('\t');
                            // A line with the tab at position 0 has an empty key and is ignored. A
                            // repeated key keeps its last value.
                            if (t > 0) _store[line.Substring(0, t)] = Unesc(line.Substring(t + 1));
                        }
                }
                catch { }
            }
            string v;
            return _store.TryGetValue(key, out v) ? v : "";
        }

        public static bool HasCache()
        {
            try { return File.Exists(F_Prod) && File.Exists(F_Emp); } catch { return false; }
        }

        public static string CacheInfo()
        {
            try
            {
                if (!HasCache()) return Lang.T("无缓存 (请先联网刷新)");
                DateTime t = File.GetLastWriteTime(F_Prod);
                return Lang.T("缓存于 ") + t.ToString("yyyy-MM-dd HH:mm") + "  ·  " + AllProducts().Count + Lang.T(" 件");
            }
            catch { return ""; }
        }

        // ---- 待同步队列 ----
        public static List<string> PendingFiles()
        {
            var lst = new List<string>();
            // The file names start with yyyyMMdd_HHmmss_fff, so sorting them by name gives the
            // order in which the sales were saved. Sync relies on this to push sales oldest first.
            try { Ensure(); string[] f = Directory.GetFiles(SalesDir, "*.dat"); Array.Sort(f); lst.AddRange(f); } catch { }
            return lst;
        }
        public static int PendingCount() { return PendingFiles().Count; }
        public static List<OffSale> PendingSales()
        {
            var lst = new List<OffSale>();
            foreach (string f in PendingFiles())
            {
                try { OffSale s = Load(f); if (s != null) lst.Add(s); } catch { }
            }
            return lst;
        }

        // 每日定点刷新时刻 (本地时间)
        public static int CacheHour { get { return 21; } }
        /// <summary>缓存是否到点待刷新: 今天已刷新则否; 过了刷新时刻或缓存早于昨天则是。</summary>
        public static bool CacheDue()
        {
            try
            {
                string f = F_Prod;
                // A missing cache file counts as due. Any error counts as not due, so a broken
                // file system does not trigger refresh loops.
                if (!File.Exists(f)) return true;
                DateTime w = File.GetLastWriteTime(f);
                // If the cache was refreshed today, nothing is due. Otherwise it is due from
                // CacheHour onward, or at any hour once the cache is more than a day old. Example:
                // a cache written yesterday at 22:00 is not due at 09:00 today but is due at
                // 21:00.
                if (w.Date >= DateTime.Today) return false;          // 今天已刷新
                if (DateTime.Now.Hour >= CacheHour) return true;     // 已过每日刷新时刻
                if (w.Date < DateTime.Today.AddDays(-1)) return true; // 缓存早于昨天
                return false;
            }
            catch { return false; }
        }

        /// <summary>--refresh-cache 模式入口: 导出后无窗口退出</summary>
        public static int RunCacheCli()
        {
            int p, e; string err = Refresh(out p, out e);
            Console.WriteLine(err == "" ? "CACHE REFRESHED: products=" + p + " emps=" + e : "CACHE REFRESH FAILED: " + err);
            return err == "" ? 0 : 1;
        }

        /// <summary>安装或更新每日刷新缓存的计划任务 (以 SYSTEM 身份运行 exe --refresh-cache)。</summary>
        public static bool InstallDailyTask(string exe, out string output)
        {
            output = "";
            try
            {
                // The exe path is wrapped in escaped quotes inside /TR so that paths with spaces
                // survive schtasks parsing. /F overwrites an existing task of the same name.
                string args = "/Create /TN \"" + TASK_NAME + "\" /TR \"\\\"" + exe + "\\\" " + CACHE_CLIFlag +
                              "\" /SC DAILY /ST " + CacheHour.ToString("00") + ":00 /RU SYSTEM /RL HIGHEST /F";
                var psi = new ProcessStartInfo("schtasks.exe", args);
                psi.UseShellExecute = false; psi.RedirectStandardOutput = true; psi.RedirectStandardError = true; psi.CreateNoWindow = true;
                Process pr = Process.Start(psi);
                // Both streams are read to the end before waiting for exit. Success is decided
                // only by "成功" or "SUCCESS" appearing in the output, not by the exit code.
                output = pr.StandardOutput.ReadToEnd() + pr.StandardError.ReadToEnd();
                pr.WaitForExit(15000);
            }
            catch (Exception ex) { output = ex.Message; }
            return output.IndexOf("成功", StringComparison.OrdinalIgnoreCase) >= 0 || output.IndexOf("SUCCESS", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static bool DbReachable(out string err)
        {
            err = "";
            try { Db.Text("SELECT 1"); return true; }
            catch (Exception ex) { err = ex.Message; return false; }
        }

        /// <summary>存一单离线销售（写到文件队列）。返回队列文件路径或 null(失败)。</summary>
        public static string SaveSale(OffSale s, out string err)
        {
            err = "";
            try
            {
                Ensure();
                DateTime now = DateTime.Now;
                s.Stamp = now.ToString("yyyy-MM-dd HH:mm:ss");
                // The local number's suffix is the queue length plus one. It can repeat after
                // earlier sales have been synced, so it is not unique across sessions. The queue
                // file name, with milliseconds, is what tells entries apart.
                s.LocalNo = "OFF-" + now.ToString("yyMMddHHmmss") + "-" + (PendingCount() + 1);
                string file = Path.Combine(SalesDir, now.ToString("yyyyMMdd_HHmmss_fff") + ".dat");
                var sb = new StringBuilder();
                sb.Append("V1\n");
                sb.Append("NO\t").Append(Esc(s.LocalNo)).Append('\n');
                sb.Append("TS\t").Append(Esc(s.Stamp)).Append('\n');
                // The operator is an int, so it is written without escaping. The line prices and
                // quantities use the invariant culture so that Load can read them back whatever
                // the machine locale.
                sb.Append("OP\t").Append(s.Operador).Append('\n');
                sb.Append("MODE\t").Append(s.Mayoreo ? "1" : "0").Append('\n');
                foreach (string[] c in s.Cobros) sb.Append("COB\t").Append(Esc(c[0])).Append('\t').Append(Esc(c[1])).Append('\t').Append(Esc(c.Length > 2 ? c[2] : "")).Append('\n');
                foreach (OffLine l in s.Lines)
                    sb.Append("LIN\t").Append(Esc(l.Aid)).Append('\t').Append(Esc(l.Barra)).Append('\t')
                      .Append(l.Cantidad.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append('\t')
                      .Append(l.Precio.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append('\t')
                      .Append(l.Descuento.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append('\t')
                      .Append(Esc(l.NomES)).Append('\t').Append(Esc(l.NomCN)).Append('\n');
                // Load skips unknown tags, so the "V1" header and "END" marker are never read
                // back.
                sb.Append("END\n");
                File.WriteAllText(file, sb.ToString(), new UTF8Encoding(false));
                return file;
            }
            catch (Exception e) { err = e.Message; return null; }
        }

        private static OffSale Load(string file)
        {
            var s = new OffSale();
            foreach (string raw in File.ReadAllLines(file, Encoding.UTF8))
            {
                if (raw.Length == 0) continue;
                string[] f = raw.Split('\t');
                switch (f[0])
                {
                    case "NO": s.LocalNo = Unesc(f[1]); break;
                    case "TS": s.Stamp = Unesc(f[1]); break;
                    case "OP": int o; int.TryParse(f[1], out o); s.Operador = o; break;
                    case "MODE": s.Mayoreo = f[1] == "1"; break;
                    case "COB": s.Cobros.Add(new[] { Unesc(f[1]), Unesc(f[2]), f.Length > 3 ? Unesc(f[3]) : "" }); break;
                    case "LIN":
                        var l = new OffLine();
                        l.Aid = Unesc(f[1]); l.Barra = Unesc(f[2]);
                        l.Cantidad = Util.ParseDec(f[3], 0); l.Precio = Util.ParseDec(f[4], 0); l.Descuento = Util.ParseDec(f[5], 0);
                        l.NomES = Unesc(f[6]); l.NomCN = Unesc(f[7]);
                        s.Lines.Add(l);
                        break;
                }
            }
            // Total and Cant are not stored in the file. They are rebuilt from the lines on every
            // load, so they always match the lines written.
            foreach (OffLine l in s.Lines) { s.Total += l.Subtotal; s.Cant += l.Cantidad; }
            return s;
        }

        /// <summary>把队列里的离线销售逐单推送到 POS 数据库, 成功的删掉队列文件。返回成功条数。</summary>
        public static int SyncAll(out string err, out string lastDoc)
        {
            err = ""; lastDoc = "";
            int done = 0;
            foreach (string f in PendingFiles())
            {
                try
                {
                    OffSale s = Load(f);
                    string doc;
                    // The queue file is deleted only after a successful commit. If that delete
                    // fails, the file stays, and the next sync pushes the same sale again under a
                    // new ticket number.
                    if (PushOne(s, out doc)) { try { File.Delete(f); } catch { } done++; lastDoc = doc; }
                    else { err = doc; break; }   // 网络中断, 停下保留队列
                }
                catch (Exception e) { err = e.Message; break; }
            }
            return done;
        }

        // 返回 true=成功, 并把单号放进 docNo
        private static bool PushOne(OffSale s, out string docNo)
        {
            docNo = "";
            decimal eff = 0, aef = 0, crd = 0;
            foreach (string[] c in s.Cobros)
            {
                decimal v = Util.ParseDec(c[1], 0);
                if (c[0] == "Efectivo") { eff += v; aef += v; } else crd += v;
            }
            string fdp = eff > 0 && crd > 0 ? "Multi" : (crd > 0 ? "Tarjeta" : "Efectivo");
            int cobroTipo = fdp == "Efectivo" ? 0 : fdp == "Tarjeta" ? 1 : 11;
            // The cash received is the cash total for "Efectivo" and "Multi" sales and 0 for
            // card-only sales. Example: 10 cash plus 5 card gives "Multi", type 11, cash 10.
            decimal cashRecv = fdp == "Efectivo" ? aef : fdp == "Multi" ? eff : 0;

            try
            {
                using (OdbcConnection conn = Db.Open())
                using (OdbcTransaction tx = conn.BeginTransaction())
                {
                    string sql;
                    // 取号: 用 POS 的 new_ticket_no 函数
                    docNo = (TxText(conn, tx, "SELECT CONVERT(" + "new_ticket_no" + "(CURDATE()),CHAR)") ?? "").Trim();
                    if (docNo == "")
                        throw new Exception(Lang.T("取号失败: new_ticket_no 返回空"));

                    // 主单
                    sql = "REPLACE INTO ticket (DocumentoNo, EmpresaID, SucursalID, ClienteIVAClase, ClienteReglaIVA, UsarClienteReglaIVA, Fecha, FechaEntrada, TiempoUltimoActualizar, FormaDePago, CobrarTipo, Efectivo, Descuento, DescuentoTotal, DescuentoUsarRegla, Total, Ganancias, VolumenPesoTotal, CantidadTotal, LineaTotal, PrecioUsado, CajonID, ReglaIVA, IVASerie, OperadorID, TransportistaID, AgenteID, AlmacenID, CocheNo, Observacion) VALUES (?, 0, 0, 0, 0, 0, NOW(), NOW(), NOW(), ?, ?, ?, 0, 0, 0, ?, 0, 0, ?, ?, ?, 0, 0, 1, ?, 0, 0, 1, '', ?)";
                    using (var cmd = new OdbcCommand(sql, conn, tx))
                    {
                        cmd.Parameters.AddWithValue("?", docNo);
                        cmd.Parameters.AddWithValue("?", fdp);
                        cmd.Parameters.AddWithValue("?", cobroTipo.ToString(System.Globalization.CultureInfo.InvariantCulture));
                        cmd.Parameters.AddWithValue("?", cashRecv.ToString(System.Globalization.CultureInfo.InvariantCulture));
                        cmd.Parameters.AddWithValue("?", s.Total.ToString(System.Globalization.CultureInfo.InvariantCulture));
                        cmd.Parameters.AddWithValue("?", s.Cant.ToString(System.Globalization.CultureInfo.InvariantCulture));
                        cmd.Parameters.AddWithValue("?", s.Lines.Count);
                        cmd.Parameters.AddWithValue("?", s.Mayoreo ? 2 : 1);
                        cmd.Parameters.AddWithValue("?", s.Operador);
                        cmd.Parameters.AddWithValue("?", "OFFLINE " + s.LocalNo);
                        cmd.ExecuteNonQuery();
                    }

                    // 明细 (先删旧明细)
                    using (var cmd = new OdbcCommand("DELETE FROM ticketarticulo WHERE DocumentoNo=?", conn, tx))
                    {
                        cmd.Parameters.AddWithValue("?", docNo);
                        cmd.ExecuteNonQuery();
                    }
                    int ord = 1;
                    foreach (OffLine l in s.Lines)
                    {
                        sql = "INSERT INTO ticketarticulo (DocumentoNo, ArticuloID, PropCount, PropID1, PropID2, Propiedad, NecesitaSerialNo, SerialNo, CodigoBarra, CodigoBarraBalanza, NombreES, NombreCN, Cantidad, Precio, Descuento, DescuentoCambioProhibido, IVA, REQ, Temporal, Comentario, OrdenNo) VALUES (?,?,0,'','','',0,'',?,0,?,?,?,?,?,0,0,0,0,'',?)";
                        using (var cmd = new OdbcCommand(sql, conn, tx))
                        {
                            cmd.Parameters.AddWithValue("?", docNo);
                            cmd.Parameters.AddWithValue("?", l.Aid);
                            cmd.Parameters.AddWithValue("?", l.Barra);
                            cmd.Parameters.AddWithValue("?", l.NomES);
                            cmd.Parameters.AddWithValue("?", l.NomCN);
                            cmd.Parameters.AddWithValue("?", l.Cantidad.ToString(System.Globalization.CultureInfo.InvariantCulture));
                            cmd.Parameters.AddWithValue("?", l.Precio.ToString(System.Globalization.CultureInfo.InvariantCulture));
                            cmd.Parameters.AddWithValue("?", l.Descuento.ToString(System.Globalization.CultureInfo.InvariantCulture));
                            cmd.Parameters.AddWithValue("?", ord++);
                            cmd.ExecuteNonQuery();
                        }
                        // Stock only changes for lines with a real article id and a nonzero
                        // quantity. Free-text lines, with Aid "" or "0", are written to the ticket
                        // but never touch stock.
                        if (l.Aid != "" && l.Aid != "0" && l.Cantidad != 0)
                        {
                            using (var cmd = new OdbcCommand("UPDATE stock SET stock = stock - ? WHERE ArticuloID=? AND AlmacenID=1", conn, tx))
                            {
                                cmd.Parameters.AddWithValue("?", l.Cantidad.ToString(System.Globalization.CultureInfo.InvariantCulture));
                                cmd.Parameters.AddWithValue("?", l.Aid);
                                // When no stock row exists for the article in warehouse 1, one is
                                // created holding minus the sold quantity. Example: selling 3 of
                                // an article with no row inserts stock = -3.
                                if (cmd.ExecuteNonQuery() == 0)
                                {
                                    using (var c2 = new OdbcCommand("INSERT INTO stock (AlmacenID, ArticuloID, stock) VALUES (1, ?, ?)", conn, tx))
                                    {
                                        c2.Parameters.AddWithValue("?", l.Aid);
                                        c2.Parameters.AddWithValue("?", (-l.Cantidad).ToString(System.Globalization.CultureInfo.InvariantCulture));
                                        c2.ExecuteNonQuery();
                                    }
                                }
                            }
                        }
                    }

                    // 收款
                    sql = "INSERT INTO ticketcobro (DocumentoNo, Fecha, FormaDePago, CobroDocNo, Importe, OperadorID, Observacion) VALUES (?, NOW(), ?, '', ?, ?, ?)";
                    foreach (string[] c in s.Cobros)
                    {
                        using (var cmd = new OdbcCommand(sql, conn, tx))
                        {
                            cmd.Parameters.AddWithValue("?", docNo);
                            cmd.Parameters.AddWithValue("?", c[0]);
                            cmd.Parameters.AddWithValue("?", Util.ParseDec(c[1], 0).ToString(System.Globalization.CultureInfo.InvariantCulture));
                            cmd.Parameters.AddWithValue("?", s.Operador);
                            cmd.Parameters.AddWithValue("?", c.Length > 2 ? c[2] : "");
                            cmd.ExecuteNonQuery();
                        }
                    }
                    // Nothing is kept until this commit. Any exception before it disposes the
                    // transaction uncommitted, and PushOne returns false with the error text in
                    // docNo.
                    tx.Commit();
                }
                return true;
            }
            catch (Exception e) { docNo = e.Message; return false; }
        }

        // 取号专用: 返回首列值为 string
        private static string TxText(OdbcConnection c, OdbcTransaction tx, string sql)
        {
            using (var cmd = new OdbcCommand(sql, c, tx))
            {
                object v = cmd.ExecuteScalar();
                return v == null || v is DBNull ? "" : Convert.ToString(v);
            }
        }
    }
}
