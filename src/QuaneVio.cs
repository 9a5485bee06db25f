using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.IO;
using System.Text;
using System.Drawing;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Media;
using System.Threading;
using System.Security.Cryptography;

namespace FenlaLor
{
    internal class AutoToast : Form
    {
        public static void ShowMsg(IWin32Window owner)
        {
            ShowMsg(owner, "保存成功！", 1200);
        }
        public static void ShowMsg(IWin32Window owner, string msg, int ms)
        {
            using (var t = new AutoToast(msg, ms))
            {
                if (owner != null) t.ShowDialog(owner); else t.ShowDialog();
            }
        }

        private System.Windows.Forms.Timer t;
        public AutoToast(string msg, int ms)
        {
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            ClientSize = new Size(360, 104);
            BackColor = Color.White;
            Font = new Font("Microsoft YaHei", 11f);
            var lb = new Label();
            lb.Text = msg;
            lb.Dock = DockStyle.Fill;
            lb.TextAlign = ContentAlignment.MiddleCenter;
            lb.Font = new Font("Microsoft YaHei", 15f, FontStyle.Bold);
            lb.ForeColor = Color.FromArgb(30, 126, 70);
            Controls.Add(lb);
            KeyPreview = true;
            KeyDown += delegate (object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Escape || e.KeyCode == Keys.Enter
                    || e.KeyCode == Keys.Space)
                {
                    e.SuppressKeyPress = true;
                    Close();
                }
            };
            // 点击窗体也关闭
            Click += delegate (object s, EventArgs e) { Close(); };
            t = new System.Windows.Forms.Timer();
            t.Interval = ms > 0 ? ms : 1200;
            t.Tick += delegate (object s, EventArgs e) { t.Stop(); Close(); };
            Load += delegate (object s, EventArgs e) { t.Start(); };
        }
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            if (t != null) { t.Stop(); t.Dispose(); t = null; }
            base.OnFormClosed(e);
        }
    }

    // ---------- CIERRE DE CAJA（收银结账）----------
    // 列出所有收银机：系统营收汇总、实收金额，读取 caja_cierre 的保存记录

    internal class CierreMainForm : Form
    {
        private int empId;
        private string empName;
        private DateTimePicker dtp;
        private DataGridView grid;
        private Label lblSys, lblSysCC, lblMT, lblCash;
        private List<CajaRow2> rows;

        public CierreMainForm(int eid, string ename)
        {
            empId = eid; empName = ename;
            Text = "收银结账 - " + ename;
            Width = 1120; Height = 889;
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Microsoft YaHei", 11f);

            var lb = new Label();
            lb.Text = "收银结账  CIERRE DE CAJA";
            lb.Font = new Font("Microsoft YaHei", 22f, FontStyle.Bold);
            lb.SetBounds(0, 12, 1120, 40); lb.TextAlign = ContentAlignment.MiddleCenter;
            Controls.Add(lb);

            // 日期
            dtp = new DateTimePicker();
            dtp.SetBounds(420, 64, 200, 32); dtp.Font = new Font("Microsoft YaHei", 14f);
            dtp.Format = DateTimePickerFormat.Custom; dtp.CustomFormat = "yyyy-MM-dd";
            dtp.Value = DateTime.Today; Controls.Add(dtp);
            var bq = new Button(); bq.Text = "查询"; bq.SetBounds(632, 63, 100, 34);
            bq.Click += delegate (object a, EventArgs b) { LoadData(); };
            Controls.Add(bq);

            // 退出
            var bx = new Button(); bx.Text = "退出 (Esc)"; bx.SetBounds(985, 14, 110, 38);
            bx.Click += delegate (object a, EventArgs b) { Close(); };
            Controls.Add(bx);

            // 系统营收
            lblSys = new Label(); lblSys.SetBounds(27, 112, 1060, 44);
            lblSys.Font = new Font("Microsoft YaHei", 15f, FontStyle.Bold);
            lblSys.BackColor = Color.FromArgb(255, 233, 199);
            lblSys.TextAlign = ContentAlignment.MiddleCenter;
            Controls.Add(lblSys);

            lblSysCC = new Label(); lblSysCC.SetBounds(27, 158, 1060, 34);
            lblSysCC.Font = new Font("Microsoft YaHei", 13f, FontStyle.Bold);
            lblSysCC.BackColor = Color.FromArgb(255, 233, 199);
            lblSysCC.TextAlign = ContentAlignment.MiddleCenter;
            Controls.Add(lblSysCC);

            lblMT = new Label(); lblMT.SetBounds(27, 196, 1060, 40);
            lblMT.Font = new Font("Microsoft YaHei", 14f, FontStyle.Bold);
            lblMT.BackColor = Color.FromArgb(255, 243, 214);
            lblMT.ForeColor = Color.FromArgb(192, 57, 43);
            lblMT.TextAlign = ContentAlignment.MiddleCenter;
            Controls.Add(lblMT);

            lblCash = new Label(); lblCash.SetBounds(27, 240, 1060, 40);
            lblCash.Font = new Font("Microsoft YaHei", 14f, FontStyle.Bold);
            lblCash.BackColor = Color.FromArgb(255, 243, 214);
            lblCash.ForeColor = Color.FromArgb(192, 57, 43);
            lblCash.TextAlign = ContentAlignment.MiddleCenter;
            Controls.Add(lblCash);

            // 表格
            grid = new DataGridView();
            grid.SetBounds(27, 292, 1060, 545);
            grid.ReadOnly = true; grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false; grid.RowHeadersVisible = false;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.MultiSelect = false; grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            grid.Font = new Font("Microsoft YaHei", 13f);
            grid.RowTemplate.Height = 46; grid.ColumnHeadersHeight = 40;
            grid.ColumnHeadersDefaultCellStyle.Font = new Font("Microsoft YaHei", 12f, FontStyle.Bold);
            grid.Columns.Add("caja", "收银台");
            grid.Columns.Add("sys", "系统营收");
            grid.Columns.Add("act", "实收营收");
            grid.Columns.Add("dif", "营收差额");
            grid.Columns.Add("hist", "保存记录");
            grid.Columns["caja"].FillWeight = 70f;
            grid.Columns["hist"].FillWeight = 150f;
            foreach (DataGridViewColumn col in grid.Columns) col.SortMode = DataGridViewColumnSortMode.NotSortable;   // 行号即 rows 下标
            grid.CellClick += delegate (object s, DataGridViewCellEventArgs e)
            {
                if (e.RowIndex >= 0 && rows != null && e.RowIndex < rows.Count)
                {
                    new CierreForm(rows[e.RowIndex], empName, dtp.Value.ToString("yyyy-MM-dd")).ShowDialog(this);
                    LoadData();
                }
            };
            Controls.Add(grid);

            Load += delegate (object a, EventArgs b) { LoadData(); };

            KeyPreview = true;
            KeyDown += delegate (object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; Close(); }
            };
            Fit.Enable(this);
        }

        private void LoadData()
        {
            string d = dtp.Value.ToString("yyyy-MM-dd");
            rows = new List<CajaRow2>();
            decimal totSys = 0, totCash = 0, totCard = 0, totAct = 0, totActMT = 0, totActST = 0, totActCash = 0, totRefund = 0;
            try
            {
                foreach (var r in Db.Rows("SELECT CONVERT(e.EmpleadoID,CHAR), e.Nombre FROM empleado e WHERE e.Nombre LIKE 'CAJA%' OR e.EmpleadoID IN (SELECT DISTINCT OperadorID FROM ticket WHERE Fecha='" + d + "' AND Anulado=0) ORDER BY e.EmpleadoID", 2))
                {
                    int eid; if (!int.TryParse(r[0], out eid)) continue;
                    decimal sysTotal = 0, sysCash = 0, sysCard = 0;
                    var s = Db.Rows("SELECT CONVERT(COALESCE(SUM(Total),0),CHAR), CONVERT(COALESCE(SUM(CASE WHEN FormaDePago='Efectivo' THEN Total WHEN FormaDePago='Multi' THEN LEAST(Efectivo,Total) ELSE 0 END),0),CHAR), CONVERT(COALESCE(SUM(CASE WHEN FormaDePago IN ('Tarjeta','Transferencia','Multi') THEN Total-LEAST(Efectivo,Total) ELSE 0 END),0),CHAR) FROM ticket WHERE OperadorID=" + eid + " AND Fecha='" + d + "' AND Anulado=0", 3);
                    if (s.Count > 0) { sysTotal = CU.Dec(s[0][0]); sysCash = CU.Dec(s[0][1]); sysCard = CU.Dec(s[0][2]); }
                    decimal aef = 0, abase = 0, amt = 0, ast = 0, acup = 0, arem = 0;
                    // 同一天同一收银员可能保存多次(不覆盖)——取最新一份, 并列出全部保存记录
                    string hist = "";
                    var caj = Db.Rows("SELECT CONVERT(COALESCE(amt1000,0)+COALESCE(amt500,0)+COALESCE(amt200,0)+COALESCE(amt100,0)+COALESCE(amt50,0)+COALESCE(amt20,0)+COALESCE(amt10,0)+COALESCE(amt5,0)+COALESCE(amt2,0)+COALESCE(amt1,0)+COALESCE(adv1,0)+COALESCE(adv2,0)+COALESCE(adv3,0)+COALESCE(adv4,0)+COALESCE(adv5,0),CHAR), CONVERT(COALESCE(base,0),CHAR), CONVERT(COALESCE(mt_tarjeta,0),CHAR), CONVERT(COALESCE(st_tarjeta,0),CHAR), CONVERT(COALESCE(cupon,0),CHAR), CONVERT(COALESCE(reembolso,0),CHAR) FROM caja_cierre WHERE fecha='" + d + "' AND empleado_id=" + eid + " ORDER BY id DESC LIMIT 1", 6);
                    if (caj.Count > 0) { var cc = caj[0]; aef = CU.Dec(cc[0]); abase = CU.Dec(cc[1]); amt = CU.Dec(cc[2]); ast = CU.Dec(cc[3]); acup = CU.Dec(cc[4]); arem = CU.Dec(cc[5]); }
                    var hs = new List<string>();
                    foreach (var h in Db.Rows("SELECT IFNULL(saved_by,''), IFNULL(DATE_FORMAT(saved_at,'%H:%i'),'') FROM caja_cierre WHERE fecha='" + d + "' AND empleado_id=" + eid + " ORDER BY id DESC", 2))
                        hs.Add(h[0] + " " + h[1]);
                    hist = string.Join("  ", hs.ToArray());
                    // 实收营收 = 点钞现金 - 底金 + MT刷卡 + ST刷卡
                    decimal actTotal = aef - abase + amt + ast;
                    // 差额另计入 cupon + reembolso
                    decimal difTotal = actTotal + acup + arem;
                    var rw = new CajaRow2();
                    rw.EmpleadoID = eid;
                    rw.Nombre = r[1];
                    rw.SysTotal = sysTotal;
                    rw.SysCash = sysCash;
                    rw.SysCard = sysCard;
                    rw.ActTotal = actTotal;
                    rw.DifTotal = difTotal - sysTotal;
                    rw.Hist = hist;
                    rows.Add(rw);
                    totSys += sysTotal; totCash += sysCash;
                    totCard += sysCard;
                    totAct += actTotal;
                    totActMT += amt; totActST += ast;
                    totActCash += aef - abase;
                    totRefund += acup + arem;
                }
                lblSys.Text = d + "    系统营收：" + CU.Fmt(totSys) + "    实收合计：" + CU.Fmt(totAct);
                lblSysCC.Text = "（现金：" + CU.Fmt(totCash) + "，刷卡：" + CU.Fmt(totCard) + "）";
                lblMT.Text = "MT刷卡：" + CU.Fmt(totActMT) + "    ST刷卡：" + CU.Fmt(totActST);
                lblCash.Text = "现金实收：" + CU.Fmt(totActCash) + "    退款合计：" + CU.Fmt(totRefund);
                grid.Rows.Clear();
                foreach (var rw in rows)
                {
                    string diffStr = rw.DifTotal < 0 ? CU.Fmt(rw.DifTotal) : "+" + CU.Fmt(rw.DifTotal);
                    grid.Rows.Add(rw.Nombre, CU.Fmt(rw.SysTotal), CU.Fmt(rw.ActTotal), diffStr, rw.Hist);
                    grid.Rows[grid.Rows.Count - 1].Cells["dif"].Style.ForeColor = rw.DifTotal < 0 ? Color.FromArgb(34, 197, 94) : Color.FromArgb(192, 57, 43);
                }
            }
            catch (Exception ex) { MessageBox.Show(Lang.Tr("加载失败: " + ex.Message)); }
        }
    }

    internal static class Program
    {
        // 显示屏/标题用的名称 (取自 config.ini 的 app_name, 如 "QuaneVio"; 没设则用英文默认)
        public static string AppName { get { string n = (Db.IniGet("app_name") ?? "").Trim(); return n == "" ? "QuaneVio" : n; } }
        // 窗口标题: 末尾已有 POS 就不再追加 (如 "QuaneVio" / "餐厅 POS")
        public static string AppTitle { get { string n = AppName; return n.EndsWith("POS", StringComparison.OrdinalIgnoreCase) ? n : n + " POS"; } }
        // 登录/锁屏等卡片上显示的品牌 (如 "餐厅  ·  POS")
        public static string AppBrand { get { string n = AppName; return n.EndsWith("POS", StringComparison.OrdinalIgnoreCase) ? n : n + "  ·  POS"; } }

        private static System.Windows.Forms.Timer langTimer;
        private static System.Windows.Forms.Timer autoBkTimer;
        private static System.Windows.Forms.Timer cacheTimer;

        // 调试开关: 环境变量 HIPERPOS_DRYRUN=1
        private static string _dry;
        public static bool DryRun { get { if (_dry == null) _dry = Environment.GetEnvironmentVariable("HIPERPOS_DRYRUN") ?? ""; return _dry == "1"; } }
        public static int AdminId = 0;       // Login principal admin employee id
        public static string AdminName = ""; // display name
        public static string DryRunInfo = ""; // shown on login screen (test exes)

        // Items at least this many units count as "wholesale" and unlock mayoreo price
        public static readonly decimal MayoreoMinQty = 6m;

        [STAThread]
        static void Main()
        {
            // ---------- 自检模式: FenlaLor.exe --selftest ----------
            try
            {
                foreach (var a0 in Environment.GetCommandLineArgs())
                {
                    if (a0 == "--selftest")
                    {
                        var sb = new System.Text.StringBuilder();
                        try { sb.AppendLine("regex=" + System.Text.RegularExpressions.Regex.IsMatch("abc", "^a").ToString()); }
                        catch (Exception ex) { sb.AppendLine("regex FAIL: " + ex.GetType().Name + " " + ex.Message); }
                        try { sb.AppendLine("odbc=" + typeof(System.Data.Odbc.OdbcConnection).FullName); }
                        catch (Exception ex) { sb.AppendLine("odbc FAIL: " + ex.Message); }
                        try { sb.AppendLine("mgmt=" + typeof(System.Management.ManagementObjectSearcher).FullName); }
                        catch (Exception ex) { sb.AppendLine("mgmt FAIL: " + ex.Message); }
                        try { sb.AppendLine("prot=" + typeof(System.Security.Cryptography.ProtectedData).FullName); }
                        catch (Exception ex) { sb.AppendLine("prot FAIL: " + ex.Message); }
                        try { sb.AppendLine("json=" + typeof(System.Text.Json.JsonSerializer).FullName); }
                        catch (Exception ex) { sb.AppendLine("json FAIL: " + ex.Message); }
                        try { sb.AppendLine("mail=" + typeof(System.Net.Mail.SmtpClient).FullName); }
                        catch (Exception ex) { sb.AppendLine("mail FAIL: " + ex.Message); }
                        try { sb.AppendLine("ssl=" + typeof(System.Net.Security.SslStream).FullName); }
                        catch (Exception ex) { sb.AppendLine("ssl FAIL: " + ex.Message); }
                        try { using (var rtb = new RichTextBox()) sb.AppendLine("richtext=OK"); }
                        catch (Exception ex) { sb.AppendLine("richtext FAIL: " + ex.GetType().Name + " " + ex.Message); }
                        try { File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "selftest.txt"), sb.ToString()); }
                        catch { }
                        try { Console.WriteLine(sb.ToString()); } catch { }
                        return;
                    }
                }
            }
            catch { }

            // ---------- 启动 ----------
            try { Encoding.RegisterProvider(CodePagesEncodingProvider.Instance); } catch { }

            // CLI auto-backup: FenlaLor.exe --auto-backup  (no UI)
            {
                try
                {
                    var all = Environment.GetCommandLineArgs();
                    for (int i = 1; i < all.Length; i++)
                    {
                        if (string.Equals(all[i], "--auto-backup", StringComparison.OrdinalIgnoreCase))
                        {
                            Db.LoadConfig();
                            Environment.ExitCode = AutoBackup.RunCli();
                            return;
                        }
                        // CLI 刷新本地商品/员工缓存: FenlaLor.exe --refresh-cache
                        if (string.Equals(all[i], "--refresh-cache", StringComparison.OrdinalIgnoreCase))
                        {
                            Db.LoadConfig();
                            Environment.ExitCode = Offline.RunCacheCli();
                            return;
                        }
                        // CLI 注册码写入: --register <token> (不需要 UI)
                        if (string.Equals(all[i], "--register", StringComparison.OrdinalIgnoreCase))
                        {
                            string tok = (i + 1 < all.Length) ? all[i + 1].Trim() : "";
                            try
                            {
                                if (tok != "") PosLicense.Save(tok);
                                string logp = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "pos_register.log");
                                File.WriteAllText(logp, "token=" + tok.Length + " chars\r\nregistry=" + PosLicense.RegToken().Length + " chars\r\n", Encoding.UTF8);
                            }
                            catch { }
                            Environment.Exit(0);
                            return;
                        }
                        if (string.Equals(all[i], "--unregister", StringComparison.OrdinalIgnoreCase))
                        {
                            try { PosLicense.Clear(); } catch { }
                            Environment.Exit(0);
                            return;
                        }
                        // CLI 安装/补齐数据库结构: FenlaLor.exe --db-install (不需要 GUI)
                        if (string.Equals(all[i], "--db-install", StringComparison.OrdinalIgnoreCase))
                        {
                            Db.LoadConfig();
                            string r1 = Db.EnsureDatabase();
                            string r2 = SchemaInstall.EnsureFull();
                            try
                            {
                                string logp = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "FenlaLor.dbinstall.log");
                                File.WriteAllText(logp, "EnsureDatabase: " + (r1 == "" ? "ok" : r1) + "\r\nSchemaInstall: " + (r2 == "" ? "ok" : r2) + "\r\n", Encoding.UTF8);
                            }
                            catch { }
                            Environment.ExitCode = 0;
                            return;
                        }
                        // CLI 会员系统自检, 结果写日志/控制台
                        if (string.Equals(all[i], "--member-selftest", StringComparison.OrdinalIgnoreCase))
                        {
                            Db.LoadConfig();
                            string rep = Mbr.SelfTest();
                            try { File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "member_selftest.txt"), rep, Encoding.UTF8); } catch { }
                            try { Console.WriteLine(rep); } catch { }
                            Environment.ExitCode = rep.IndexOf("PASS") < 0 ? 1 : 0;
                            return;
                        }
                    }
                }
                catch { }
            }

            try
            {
                Db.LoadConfig();
                // 主题贯穿全部页面
                try { ZcbTheme.Apply(ZcbTheme.TemaServer()); } catch { }
                // 创建 app 自带的表
                try { HipTables.Ensure(); } catch { }
                Sound.EnsureFiles();
                Voice.EnsureDefaultPack();        // make sure default voice set exists
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
                Application.ThreadException += delegate (object s, System.Threading.ThreadExceptionEventArgs e)
                {
                    Fatal(e.Exception, "界面线程");
                };
                AppDomain.CurrentDomain.UnhandledException += delegate (object s, UnhandledExceptionEventArgs e)
                {
                    Fatal(e.ExceptionObject as Exception, "后台线程");
                };

                HookIcons();       // 打开的窗体套用品牌图标
                StartLangSweep();  // live EN/ZH switch
                StartCacheRefreshTimer();  // 每30分钟后台刷新商品/员工缓存 (启动后 25 秒先跑一次)
                StartAutoBackupTimer();     // 每30分钟检查一次是否到点自动备份
                // 注册门: 启动前验证软件注册, 试用期 / 过期锁定
                {
                    string tw, ek, te;
                    if (PosLicense.GateEnabled() && !PosLicense.Registered(out tw, out ek, out te))
                    {
                        int left = PosLicense.TrialDaysLeft();
                        if (left <= 0)
                        {
                            using (var lf = new LicenseForm("Periodo de prueba terminado. " + (te == "" ? "" : "Licencia no valida: " + te)))
                            {
                                if (lf.ShowDialog() != DialogResult.OK)
                                    return;
                            }
                        }
                        else if (MessageBox.Show("软件未注册 (试用版)\r\n剩余试用天数: " + left + " 天\r\n\r\nSin registrar - Version de prueba\r\nDias restantes: " + left + "\r\n\r\n现在注册吗? / Registrar ahora?", "QuaneVio", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                        {
                            using (var lf = new LicenseForm("剩余试用 " + left + " 天。 / Quedan " + left + " dias.")) { if (lf.ShowDialog() != DialogResult.OK) return; }
                        }
                    }
                }

                Application.Run(new LoginForm());
            }
            catch (Exception ex)
            {
                Fatal(ex, "启动");
            }
        }

        // 每 30 分钟检查一次是否到点自动备份 (同一时刻只跑一个备份)
        private static int autoBkBusy = 0;
        private static void StartAutoBackupTimer()
        {
            try
            {
                autoBkTimer = new System.Windows.Forms.Timer();
                autoBkTimer.Interval = 30 * 60 * 1000;
                autoBkTimer.Tick += delegate (object a, EventArgs b) { TryAutoBackup(); };
                autoBkTimer.Start();
                // 启动后稍候 (20s) 跑一次
                var once = new System.Windows.Forms.Timer();
                once.Interval = 20000;
                once.Tick += delegate (object a, EventArgs b) { once.Stop(); once.Dispose(); TryAutoBackup(); };
                once.Start();
            }
            catch { }
        }

        private static void TryAutoBackup()
        {
            try
            {
                if (!AutoBackup.Due()) return;                 // 没到点 / 不需要备份
                if (Interlocked.CompareExchange(ref autoBkBusy, 1, 0) != 0) return;   // 已有一个备份在跑
                new Thread(delegate ()
                {
                    try
                    {
                        AutoBackup.RunNow(delegate (string s)
                        {
                            try { AuditLog.Log("自动备份", s); } catch { }
                        });
                    }
                    catch { }
                    finally { Interlocked.Exchange(ref autoBkBusy, 0); }
                }) { IsBackground = true }.Start();
            }
            catch { }
        }

        // ---------- 每30分钟后台刷新 商品+员工 本地缓存 (门市网络不通时靠它继续开单) ----------
        private static int cacheBusy = 0;
        private static void StartCacheRefreshTimer()
        {
            try
            {
                cacheTimer = new System.Windows.Forms.Timer();
                cacheTimer.Interval = 30 * 60 * 1000;
                cacheTimer.Tick += delegate (object a, EventArgs b) { TryCacheRefresh(); };
                cacheTimer.Start();
                // 启动后 25 秒先跑一次
                var once = new System.Windows.Forms.Timer();
                once.Interval = 25000;
                once.Tick += delegate (object a, EventArgs b) { once.Stop(); once.Dispose(); TryCacheRefresh(); };
                once.Start();
            }
            catch { }
        }

        private static void TryCacheRefresh()
        {
            try
            {
                if (!Offline.CacheDue()) return;                 // 还不需要刷新
                if (Interlocked.CompareExchange(ref cacheBusy, 1, 0) != 0) return;   // 已有一次刷新在跑
                new Thread(delegate ()
                {
                    try
                    {
                        int nItems; int nEmps;
                        string err = Offline.Refresh(out nItems, out nEmps);
                        try { AuditLog.Log("自动刷新商品缓存", err == "" ? ("商品 " + nItems + " 件, 员工 " + nEmps + " 名") : ("失败: " + err)); } catch { }
                    }
                    catch { }
                    finally { Interlocked.Exchange(ref cacheBusy, 0); }
                }) { IsBackground = true }.Start();
            }
            catch { }
        }

        // ---------- 语言监控: 每 0.7 秒扫描一次窗体树 → 双语菜单/按钮自动切换 ----------
        private static void StartLangSweep()
        {
            try
            {
                langTimer = new System.Windows.Forms.Timer();
                langTimer.Interval = 700;
                langTimer.Tick += delegate (object a, EventArgs b) { Lang.Sweep(); };
                langTimer.Start();
            }
            catch { }
        }

        private static void Fatal(Exception ex, string where)
        {
            string msg = ex == null ? "(null)" : ex.GetType().Name + ": " + ex.Message;
            string nl = Environment.NewLine;
            string detail = "----- " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + where + " -----" + nl
                + (ex == null ? "(null)" : ex.ToString()) + nl;
            string logPath = "";
            try
            {
                logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FenlaLor.err.log");
                File.AppendAllText(logPath, detail, Encoding.UTF8);
            }
            catch { }
            try
            {
                MessageBox.Show(Lang.Tr("程序遇到错误, 无法继续。 / Error de la aplicacion:" + nl + nl + msg +
                    (logPath == "" ? "" : nl + nl + "日志 / Registro: " + logPath)), AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch { }
        }

        // ---------- 品牌图标: Idle 时扫一遍打开的窗体 ----------
        private static void HookIcons()
        {
            System.Windows.Forms.Application.Idle += delegate (object sender, EventArgs e)
            {
                try
                {
                    System.Windows.Forms.FormCollection forms = System.Windows.Forms.Application.OpenForms;
                    for (int i = 0; i < forms.Count; i++)
                        BrandImg.ApplyIcon(forms[i]);
                }
                catch { }
            };
        }
    }
}
