/*
 * Loads per-branch sales summaries and shows them in a grid. For each branch read by Branches,
 * XcmApi.Load tries three sources in turn: the summary endpoint on the LAN address, the same
 * endpoint on the internet address, then a cookie-based login to the older web pages. That last
 * path counts tickets itself and rebuilds the same "count|amount|count|amount" text, so every path
 * ends in ParseSummary, which fills the Info object in place. Fetch writes the shared static
 * LastUrl and LastDebug, which Load copies into the branch right after each call. XcmPanelForm
 * calls Branches, then Load for each branch, and adds one grid row per branch.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace FenlaLor
{
    // 分店数据 HTTP 客户端（对接 xcm_api.asp）
    //   GET /xcm_api.asp?m=summary&key=… → "今日单数|今日营业额|昨日单数|昨日营业额"
    // 查询顺序：① 局域网地址 → ② 网上地址 → ③ 旧站网页登录（见 OldSiteSummary）
    internal static class XcmApi
    {
        /// <summary>
        /// Appended unescaped as the key parameter of the summary query built in Load.
        /// </summary>
        public const string KEY = "YOUR_XCM_API_KEY";

        // 分店清单：从数据库表 xcm_tiendas 读取
        public static List<Info> Branches()
        {
            List<Info> a = new List<Info>();
            // Rows come back ordered by orden, then id, which fixes the grid order. r[1] to r[5]
            // map to name, internet address, LAN address, user and password, following the column
            // order of the SELECT.
            foreach (string[] r in Db.Rows("SELECT id, nombre, ip, lan, username, password FROM xcm_tiendas ORDER BY orden, id", 6))
            {
                Info i = new Info();
                i.Nombre = r[1]; i.Ip = r[2]; i.Lan = r[3]; i.User = r[4]; i.Pw = r[5];
                a.Add(i);
            }
            return a;
        }

        // 带 cookie 的请求（旧站网页登录用）：失败返回 null
        static string FetchCookie(string url, CookieContainer cc, string method, string body, int timeoutMs)
        {
            // Serves the login GET, the login POST and the ticket queries of one old-site session.
            // The caller's CookieContainer carries the session cookie between them, so all calls
            // must reuse the same instance. Any exception, including a timeout or an error status
            // raised by GetResponse, yields null.
            try
            {
                HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url);
                r.Method = method; r.Timeout = timeoutMs; r.ReadWriteTimeout = timeoutMs;
                r.UserAgent = "FenlaLor"; r.CookieContainer = cc;
                if (method == "POST")
                {
                    r.ContentType = "application/x-www-form-urlencoded";
                    // A null body is sent as an empty form, and ContentLength is set before the
                    // request stream is opened.
                    byte[] b = Encoding.UTF8.GetBytes(body == null ? "" : body);
                    r.ContentLength = b.Length;
                    using (Stream rs = r.GetRequestStream()) rs.Write(b, 0, b.Length);
                }
                using (HttpWebResponse resp = (HttpWebResponse)r.GetResponse())
                using (Stream st = resp.GetResponseStream())
                using (StreamReader sr = new StreamReader(st, Encoding.GetEncoding("GB2312")))
                    return sr.ReadToEnd();   // GB2312 是 CP936 子集
            }
            catch { return null; }
        }

        // POS「操作员」ID = 登录页下拉框的 value=、所显示的名字 = 操作员姓名
        static string MatchEmpId(string loginHtml, string user)
        {
            string u = user == null ? "" : user.Trim();
            if (u == "") return "";
            // The option text must equal the trimmed user name, ignoring case, and the first match
            // wins. For example, user " op " against <option value="12">OP</option> gives "12".
            // With no match, "15" is returned as is, while "op1" gives "" and OldSiteSummary stops
            // there.
            foreach (Match m in Regex.Matches(loginHtml, "<option[^>]*value=\"([^\"]*)\"[^>]*>([^<]*)</option>", RegexOptions.IgnoreCase))
                if (m.Groups[2].Value.Trim().Equals(u, StringComparison.OrdinalIgnoreCase)) return m.Groups[1].Value.Trim();
            bool digits = true;
            foreach (char c in u) if (!char.IsDigit(c)) { digits = false; break; }
            return digits ? u : "";   // 没有明文匹配项：纯数字就当 ID 用
        }

        // 某一天的单数与合计金额（逐张单据）
        static bool CountTickets(string baseUrl, CookieContainer cc, string fecha, out long n, out decimal sum)
        {
            // The outputs start at zero, so a failed fetch leaves 0 tickets and a 0 sum behind.
            n = 0; sum = 0;
            // Posts the date as yyyy-MM-dd together with the submit button caption, matching the
            // fields of the query page's form.
            string q = "fecha=" + Uri.EscapeDataString(fecha) + "&Submit2=" + Uri.EscapeDataString("查询");
            string html = FetchCookie(baseUrl + "/ticket.asp?get=consulta", cc, "POST", q, 20000);
            if (html == null) return false;
            // 数详情行 id=…&FECHA=…&FormaDePago=…&CantidadTotal=…&Total=…&OperadorID=…
            foreach (Match r in Regex.Matches(html, "id=(\\d+)&FECHA=([^&\"]*)&FormaDePago=([^&\"]*)&CantidadTotal=([^&\"]*)&Total=([^&\"]*)&OperadorID=([^&\"]*)"))
            {
                // Each matched detail link counts as one ticket. Commas are removed before
                // parsing, so "1,234.50" adds 1234.50. A ticket whose Total fails to parse is
                // counted in neither n nor sum.
                decimal t; if (decimal.TryParse(r.Groups[5].Value.Replace(",", ""), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out t)) { sum += t; n++; }
            }
            return true;
        }

        /// <summary>
        /// Returns null when the login page can't be read, no employee ID is found, the login POST
        /// fails or its reply contains either failure marker, or today's query fails. Otherwise it
        /// returns the same four-field text as the summary endpoint.
        /// </summary>
        public static string OldSiteSummary(string baseUrl, string user, string pw)
        {
            CookieContainer cc = new CookieContainer();
            // This GET yields the operator dropdown for MatchEmpId and lets the server set its
            // session cookie in cc before the POST.
            string html = FetchCookie(baseUrl + "/login.asp", cc, "GET", null, 6000);
            if (html == null) return null;
            string emp = MatchEmpId(html, user);
            if (emp == "") return null;
            string body = "EmpleadoID=" + Uri.EscapeDataString(emp) + "&pass=" + Uri.EscapeDataString(pw == null ? "" : pw) + "&Submit=ENTRAR";
            string post = FetchCookie(baseUrl + "/login.asp?ac=login", cc, "POST", body, 10000);
            if (post == null) return null;
            // A failed login still returns a page, so it is detected by the two error strings
            // rather than by the HTTP status.
            if (post.IndexOf("密码错误") >= 0 || post.IndexOf("CONTRACENA") >= 0) return null;

            // Both dates come from this machine's local clock, not from the branch server.
            string today = DateTime.Now.ToString("yyyy-MM-dd");
            string yest = DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd");
            long ntk; decimal amt;
            if (!CountTickets(baseUrl, cc, today, out ntk, out amt)) return null;
            long ytk; decimal yamt;
            // Yesterday's result is not checked. If that query fails, ytk and yamt keep the zeros
            // set by CountTickets and the summary still succeeds.
            CountTickets(baseUrl, cc, yest, out ytk, out yamt);
            System.Globalization.CultureInfo ci = System.Globalization.CultureInfo.InvariantCulture;
            // The invariant culture and "0.00" keep '.' as the decimal mark. For example, 12
            // tickets totalling 345.5 become "12|345.50|…", the form that ParseSummary and Money
            // read.
            return ntk.ToString(ci) + "|" + amt.ToString("0.00", ci) + "|" + ytk.ToString(ci) + "|" + yamt.ToString("0.00", ci);
        }

        /// <summary>
        /// Holds one branch's settings from the table plus the result of Load. The four figure
        /// strings start as "-", so an unreachable branch shows dashes. Online, ViaLan and ViaOld
        /// record which source succeeded.
        /// </summary>
        public class Info
        {
            public bool Online, ViaLan, ViaOld;
            public string Nombre = "", Ip = "", Lan = "", User = "", Pw = "";
            public string TodayTk = "-", TodayAmt = "-", YestTk = "-", YestAmt = "-";
            public string Dbg = "";
        }
        /// <summary>
        /// Static and overwritten by every Fetch call, so Load copies it into Info.Dbg immediately
        /// after each call.
        /// </summary>
        public static string LastDebug = "";   // 最近一次 Fetch 的结果（调试用）
        public static string LastUrl = "";

        // 只写 IP 也行：自动补上 http://
        public static string Base(string s)
        {
            s = (s ?? "").Trim();
            if (s.Length == 0) return "";
            if (s.EndsWith("/")) s = s.Substring(0, s.Length - 1);
            if (!s.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !s.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                s = "http://" + s;
            return s;
        }

        /// <summary>
        /// Plain GET with optional credentials, decoded as UTF-8. It returns the body, or null on
        /// any exception. Either way, LastDebug ends up describing the outcome: the status code and
        /// trimmed body, or the exception type and message plus the inner exception's message.
        /// </summary>
        static string Fetch(string url, string user, string pw, int timeoutMs)
        {
            LastUrl = url; LastDebug = "";
            try
            {
                HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url);
                r.Method = "GET"; r.Timeout = timeoutMs; r.ReadWriteTimeout = timeoutMs;
                r.UserAgent = "FenlaLor";
                // Credentials are attached only when a user name is set, and a null password
                // becomes "".
                if ((user ?? "") != "") r.Credentials = new NetworkCredential(user, pw ?? "");
                using (HttpWebResponse resp = (HttpWebResponse)r.GetResponse())
                using (Stream st = resp.GetResponseStream())
                using (StreamReader sr = new StreamReader(st, Encoding.UTF8))
                {
                    string t = sr.ReadToEnd();
                    LastDebug = "http " + ((int)resp.StatusCode).ToString() + " body=[" + t.Trim() + "]";
                    return t;
                }
            }
            catch (Exception e)
            {
                string m = e.GetType().Name + ": " + e.Message;
                if (e.InnerException != null) m += " << " + e.InnerException.Message;
                LastDebug = "EXC " + m;
                return null;
            }
        }

        /// <summary>
        /// Accepts any text with at least four '|'-separated fields and ignores extra ones. Fields
        /// are trimmed but not checked as numbers. "12|345.50|10|300.00" sets TodayTk 12, TodayAmt
        /// 345.50, YestTk 10 and YestAmt 300.00. Null, blank or "ERR…" text leaves i untouched and
        /// returns false.
        /// </summary>
        static bool ParseSummary(string body, Info i)
        {
            if (body == null) return false;
            string b = body.Trim();
            if (b.Length == 0) return false;
            if (b.StartsWith("ERR")) return false;
            string[] p = b.Split('|');
            if (p.Length < 4) return false;
            i.TodayTk = p[0].Trim(); i.TodayAmt = p[1].Trim();
            i.YestTk = p[2].Trim(); i.YestAmt = p[3].Trim();
            return true;
        }

        // 先内网 2.5 秒、再网上地址 8 秒、再网页登录 → 成功判定：文本符合「单数|金额|单数|金额」
        public static void Load(Info i)
        {
            // Each attempt below overwrites i.Dbg, so it ends up describing the last source tried.
            i.Online = false; i.ViaLan = false;
            string lan = Base(i.Lan);
            string net = Base(i.Ip);
            string api = "/xcm_api.asp?m=summary&key=" + KEY;

            if (lan != "")
            {
                // The LAN attempt gets a 2.5 s timeout, so an unreachable local address delays the
                // internet attempt only briefly.
                string s = Fetch(lan + api, i.User, i.Pw, 2500);
                i.Dbg = LastDebug;
                if (ParseSummary(s, i)) { i.Online = true; i.ViaLan = true; return; }
            }
            if (net != "")
            {
                string s = Fetch(net + api, i.User, i.Pw, 8000);
                i.Dbg = LastDebug;
                if (ParseSummary(s, i)) { i.Online = true; return; }
            }
            // The old-site login goes to the internet address when one is set, otherwise to the
            // LAN address. Its debug text is only "old:" plus the returned summary or "fail".
            string login = net != "" ? net : lan;   // 旧站一般只在网上地址上
            if (login != "")
            {
                string s = OldSiteSummary(login, i.User, i.Pw);
                i.Dbg = "old:" + (s == null ? "fail" : s);
                if (ParseSummary(s, i)) { i.Online = true; i.ViaOld = true; return; }
            }
        }

        // 数字 → 金额格式；不是数字就原样返回
        public static string Money(string s)
        {
            decimal d;
            // The amounts are written with '.', so they are parsed with the invariant culture
            // whatever the system culture is.
            if (decimal.TryParse((s ?? "").Trim(), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out d)) return Util.Money(d);
            // Non-numeric text, such as the "-" of a branch that never loaded, comes back trimmed,
            // and null becomes "".
            return (s ?? "").Trim();
        }
    }

    // ================================================================ 分店面板
    internal class XcmPanelForm : Form
    {
        DataGridView dgv;
        Label msg;
        Button btnRefresh;
        /// <summary>
        /// Runs Load every 30 s while the checkbox is ticked, and is stopped when the form closes.
        /// </summary>
        Timer auto;
        /// <summary>
        /// Key under which WinGeom applies the saved window geometry in the constructor and saves
        /// it on closing.
        /// </summary>
        const string GeoKey = "win_xcm";

        public XcmPanelForm()
        {
            Text = "分店数据";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(1000, 560);
            MinimumSize = new Size(820, 420);
            Font = new Font("Microsoft YaHei", 11f);
            MinimizeBox = false;
            WinGeom.ApplyGeom(GeoKey, this);

            // Three rows: a 34-pixel title, a 44-pixel button bar, and the grid filling the rest.
            TableLayoutPanel tp = new TableLayoutPanel();
            tp.Dock = DockStyle.Fill; tp.ColumnCount = 1; tp.RowCount = 3;
            tp.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            tp.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            tp.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            tp.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            Controls.Add(tp);

            Label head = new Label();
            head.Text = "分店数据   PANEL DE SUCURSALES";
            head.Font = new Font("Microsoft YaHei", 15f, FontStyle.Bold);
            head.ForeColor = ZcbTheme.Primary;
            head.Dock = DockStyle.Fill; head.TextAlign = ContentAlignment.MiddleCenter;
            tp.Controls.Add(head, 0, 0);

            Panel bar = new Panel(); bar.Dock = DockStyle.Fill; tp.Controls.Add(bar, 0, 1);
            btnRefresh = new Button(); btnRefresh.Text = "刷新 (F5)"; btnRefresh.SetBounds(4, 7, 130, 30);
            btnRefresh.Click += delegate { Load(); };
            bar.Controls.Add(btnRefresh);
            CheckBox chk = new CheckBox(); chk.Text = "自动刷新 (30 秒)"; chk.SetBounds(146, 9, 200, 26); chk.Checked = false;
            chk.CheckedChanged += delegate { if (auto == null) return; if (chk.Checked) auto.Start(); else auto.Stop(); };
            bar.Controls.Add(chk);
            msg = new Label(); msg.SetBounds(360, 9, 620, 26); msg.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            msg.ForeColor = Color.FromArgb(120, 132, 150); msg.TextAlign = ContentAlignment.MiddleLeft;
            bar.Controls.Add(msg);

            dgv = new DataGridView();
            dgv.Dock = DockStyle.Fill; dgv.AllowUserToAddRows = false; dgv.RowHeadersVisible = false;
            dgv.MultiSelect = false; dgv.ReadOnly = true; dgv.AllowUserToResizeRows = false;
            dgv.Font = new Font("Microsoft YaHei", 12f);
            dgv.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            dgv.RowTemplate.Height = 44;
            // Yesterday's columns come before today's, and the Rows.Add call in Load passes its
            // values in this same order.
            dgv.Columns.Add("nm", "分店"); dgv.Columns[0].Width = 200;
            dgv.Columns.Add("yt", "昨日单数"); dgv.Columns[1].Width = 140;
            dgv.Columns.Add("ya", "昨日营业额"); dgv.Columns[2].Width = 190;
            dgv.Columns.Add("tt", "今日单数"); dgv.Columns[3].Width = 140;
            dgv.Columns.Add("ta", "今日营业额"); dgv.Columns[4].Width = 190;
            dgv.Columns.Add("st", "连接"); dgv.Columns[5].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            dgv.Columns[0].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            dgv.Columns[0].DefaultCellStyle.Font = new Font("Microsoft YaHei", 12f, FontStyle.Bold);
            for (int i = 1; i <= 4; i++) dgv.Columns[i].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            dgv.Columns[3].DefaultCellStyle.ForeColor = Color.FromArgb(192, 57, 43);
            dgv.Columns[4].DefaultCellStyle.ForeColor = Color.FromArgb(192, 57, 43);
            dgv.Columns[3].DefaultCellStyle.Font = new Font("Microsoft YaHei", 12f, FontStyle.Bold);
            dgv.Columns[4].DefaultCellStyle.Font = new Font("Microsoft YaHei", 12f, FontStyle.Bold);
            tp.Controls.Add(dgv, 0, 2);

            auto = new Timer(); auto.Interval = 30000; auto.Tick += delegate { Load(); };
            FormClosing += delegate { WinGeom.Save(GeoKey, this); };
            // KeyPreview lets the form receive Esc and F5 even while the grid has focus.
            KeyPreview = true;
            KeyDown += delegate(object s2, KeyEventArgs e2) { if (e2.KeyCode == Keys.Escape) { e2.SuppressKeyPress = true; Close(); return; } if (e2.KeyCode == Keys.F5) { e2.SuppressKeyPress = true; Load(); } };
            // The first load is queued with BeginInvoke so the window is painted before the
            // blocking network calls start.
            Shown += delegate { BeginInvoke(new Action(Load)); };
            FormClosed += delegate { if (auto != null) auto.Stop(); };
            Fit.Enable(this);
        }

        /// <summary>
        /// Queries the branches one after another on the UI thread, so the grid fills only after
        /// every branch has answered or timed out. The button is disabled meanwhile. If the branch
        /// list can't be read, the cursor and button are restored and the previous rows stay.
        /// </summary>
        void Load()
        {
            btnRefresh.Enabled = false; msg.Text = "读取中…"; Cursor = Cursors.WaitCursor;
            List<XcmApi.Info> list;
            try { list = XcmApi.Branches(); }
            catch (Exception e) { Cursor = Cursors.Default; btnRefresh.Enabled = true; msg.Text = "读分店清单失败: " + e.Message; return; }
            dgv.Rows.Clear();
            int online = 0;
            foreach (XcmApi.Info i in list)
            {
                XcmApi.Load(i);
                if (i.Online) online++;
                // Names the source that succeeded (web login, LAN or domain), or shows the branch
                // as offline.
                string link = i.Online ? (i.ViaOld ? "✔ 网页" : (i.ViaLan ? "✔ 局域网" : "✔ 域名")) : "✘ 离线";
                dgv.Rows.Add(i.Nombre, i.YestTk, XcmApi.Money(i.YestAmt), i.TodayTk, XcmApi.Money(i.TodayAmt), link);
            }
            Cursor = Cursors.Default; btnRefresh.Enabled = true;
            msg.Text = "共 " + list.Count + " 家分店, 在线 " + online + "  |  " + DateTime.Now.ToString("HH:mm:ss");
        }
    }
}
