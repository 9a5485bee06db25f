/*
 * Lets a POS machine point its database connection at another host. It fills the fields from the
 * saved "conn" value, falling back to NetFind.DsnDefaults, can scan the local network for hosts
 * with the chosen port open, tests a connection and saves it. Testing and saving both build the
 * connection string through ConnOf, which combines the text boxes with PortOf and PwdOf, so the
 * port and password fallbacks apply equally to both. The saved password sits in keepPwd and is
 * used whenever the password box is left empty. Scanning and testing run on the UI thread, with
 * DoEvents called first so the status text paints before the blocking call.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
namespace FenlaLor
{
    /// <summary>
    /// POS 分机上改连接: 不用手填 DSN。
    /// 自动找本局域网开着 MySQL(3307) 的机器, 也可以手输主机 IP / 端口 /
    /// 账号 / 密码, 先测试连接再保存。
    /// </summary>
    internal class ServerFindForm : Form
    {
        TextBox txtServer, txtDb, txtUid, txtPwd, txtPort;
        ListBox lstFound;
        Label lblMsg, lblLocal;
        Button btnScan, btnTest, btnSave;
        /// <summary>
        /// Password taken from the saved connection or the defaults; it is never put into txtPwd,
        /// and PwdOf falls back to it.
        /// </summary>
        string keepPwd = "";
        public ServerFindForm()
        {
            Text = "连接服务器 (分机连主机)";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(640, 560);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            Font = new Font("Microsoft YaHei", 11);
            var h = new Label { Text = "连接服务器", Font = new Font("Microsoft YaHei", 15, FontStyle.Bold),
                ForeColor = ZcbTheme.Primary, Bounds = new Rectangle(0, 10, 640, 32), TextAlign = ContentAlignment.MiddleCenter };
            Controls.Add(h);
            Controls.Add(new Label { Text = "分机上填「主机」的局域网 IP; 广域网就填公网 IP / 域名。",
                ForeColor = Color.FromArgb(91, 102, 118), Bounds = new Rectangle(20, 46, 600, 22) });
            lblLocal = new Label { ForeColor = Color.FromArgb(91, 102, 118), Bounds = new Rectangle(20, 70, 600, 40) };
            Controls.Add(lblLocal);
            Controls.Add(new Label { Text = "服务器 IP / 主机名:", Bounds = new Rectangle(20, 116, 150, 26) });
            txtServer = new TextBox { Font = new Font("Consolas", 12), Bounds = new Rectangle(176, 114, 300, 28) };
            Controls.Add(txtServer);
            Controls.Add(new Label { Text = "端口:", Bounds = new Rectangle(490, 116, 50, 26) });
            txtPort = new TextBox { Font = new Font("Consolas", 12), Bounds = new Rectangle(542, 114, 78, 28) };
            Controls.Add(txtPort);
            Controls.Add(new Label { Text = "数据库名:", Bounds = new Rectangle(20, 154, 150, 26) });
            txtDb = new TextBox { Font = new Font("Consolas", 12), Bounds = new Rectangle(176, 152, 444, 28) };
            Controls.Add(txtDb);
            Controls.Add(new Label { Text = "账号:", Bounds = new Rectangle(20, 192, 150, 26) });
            txtUid = new TextBox { Font = new Font("Consolas", 12), Bounds = new Rectangle(176, 190, 180, 28) };
            Controls.Add(txtUid);
            Controls.Add(new Label { Text = "密码:", Bounds = new Rectangle(370, 192, 50, 26) });
            txtPwd = new TextBox { Font = new Font("Consolas", 12), UseSystemPasswordChar = true, Bounds = new Rectangle(424, 190, 196, 28) };
            Controls.Add(txtPwd);
            btnScan = new Button { Text = "自动查找局域网服务器", Bounds = new Rectangle(20, 232, 240, 36), BackColor = ZcbTheme.Primary,
                ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            btnScan.Click += (s, e) => DoScan();
            Controls.Add(btnScan);
            Controls.Add(new Label { Text = "找到的服务器 (双击选用):", Bounds = new Rectangle(276, 232, 200, 22),
                ForeColor = Color.FromArgb(91, 102, 118) });
            lstFound = new ListBox { Font = new Font("Consolas", 11), Bounds = new Rectangle(276, 256, 344, 74) };
            // lblMsg is assigned further down the constructor, which works because this handler
            // only runs after construction has finished.
            lstFound.DoubleClick += (s, e) =>
            {
                if (lstFound.SelectedItem == null) return;
                // List items look like "ip:port  (端口开着)", so only the ip before the ':' goes into
                // the server box (the port has its own box). An item with no ':' goes in whole.
                var t = Convert.ToString(lstFound.SelectedItem);
                int sp = t.IndexOf(':');
                txtServer.Text = sp > 0 ? t.Substring(0, sp) : t;
                lblMsg.ForeColor = Color.FromArgb(0x1E, 0x7E, 0x46);
                lblMsg.Text = "已填入服务器: " + txtServer.Text + "  (再点「测试连接」确认)";
            };
            Controls.Add(lstFound);
            btnTest = new Button { Text = "测试连接", Bounds = new Rectangle(20, 344, 290, 40) };
            btnTest.Click += (s, e) => DoTest();
            Controls.Add(btnTest);
            btnSave = new Button { Text = "保存并使用", Bounds = new Rectangle(320, 344, 300, 40), BackColor = Color.FromArgb(0x1E, 0x7E, 0x46),
                ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            btnSave.Click += (s, e) => DoSave();
            Controls.Add(btnSave);
            lblMsg = new Label { Bounds = new Rectangle(20, 392, 600, 120), ForeColor = Color.FromArgb(91, 102, 118) };
            Controls.Add(lblMsg);
            var btnCancel = new Button { Text = "取消 (Esc)", Bounds = new Rectangle(20, 512, 600, 34) };
            btnCancel.Click += (s, e) => Close();
            Controls.Add(btnCancel);
            // KeyPreview lets the form see Esc before the focused text box does; SuppressKeyPress
            // keeps the key from reaching that control.
            KeyPreview = true;
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; Close(); } };
            // The fields are filled in Load rather than in the constructor, so they show the saved
            // settings at the moment the dialog opens.
            Load += (s, e) => LoadNet();
            Fit.Enable(this);
        }
        void LoadNet()
        {
            string d1, d2, d3, d4; int d5;
            // The defaults come back in the order server, database, user, password, port; each one
            // is used only when the saved connection lacks that key.
            NetFind.DsnDefaults(out d1, out d2, out d3, out d4, out d5);
            string cs = Db.IniGet("conn");
            string server = NetFind.ParseConnValue(cs, "Server");
            string db = NetFind.ParseConnValue(cs, "Database");
            string uid = NetFind.ParseConnValue(cs, "Uid");
            string port = NetFind.ParseConnValue(cs, "Port");
            txtServer.Text = server != "" ? server : d1;
            txtDb.Text = db != "" ? db : d2;
            txtUid.Text = uid != "" ? uid : d3;
            // The saved password is held in keepPwd and never shown. The box is left empty, so it
            // still connects with the saved password (or the default d4) through PwdOf.
            keepPwd = NetFind.ParseConnValue(cs, "Pwd");
            // Example: no saved Pwd but a default password gives keepPwd the default; if both are
            // empty, keepPwd stays empty and the warning text below is chosen.
            if (keepPwd == "" && d4 != "") keepPwd = d4;
            txtPwd.Text = "";
            // The port falls back from the saved value to d5 when it is positive, and then to
            // 3307.
            txtPort.Text = port != "" ? port : (d5 > 0 ? d5.ToString() : "3307");
            var ips = NetFind.LocalIPv4();
            lblLocal.Text = "本机可用 IP: " + (ips.Count == 0 ? "(未检测到)" : string.Join("  |  ", ips.ToArray()))
                + "\r\n(主机: 把上面的局域网 IP 告诉分机; 分机: 填这个 IP)\r\n当前生效连接: "
                + System.Text.RegularExpressions.Regex.Replace(Db.ConnStr, "(?i)(pwd=)[^;]*", "$1***");
            if (keepPwd == "" && d4 == "")
                lblMsg.Text = "本机没读到数据库口令 —— 只需改服务器 IP 的话可留空沿用;\r\n"
                    + "若提示口令, 请向主机管理员索取一次 (填一次之后就不用再填了)。";
            else
                lblMsg.Text = "填好服务器后点「测试连接」; 通过再点「保存并使用」。";
        }
        void DoScan()
        {
            int port = PortOf();
            // The button stays disabled during the scan so that a click handled by DoEvents cannot
            // start a second scan; it is enabled again at the end.
            btnScan.Enabled = false;
            lstFound.Items.Clear();
            lblMsg.ForeColor = Color.FromArgb(91, 102, 118);
            lblMsg.Text = "正在扫描局域网 " + port + " 端口, 请稍候...";
            // Paints the cleared list and the status text before NetFind.Scan blocks the UI
            // thread.
            Application.DoEvents();
            int tried;
            // tried receives the number of addresses probed, which only feeds the status text.
            List<string> found = NetFind.Scan(port, 250, out tried);
            var open = new List<string>();
            foreach (var ip in found)
            {
                string ep = ip + ":" + port;
                lstFound.Items.Add(Lang.Tr(ep + "  (端口开着)"));
                open.Add(ip);
            }
            // open mirrors found, so its count is the number of hosts listed.
            if (open.Count == 0)
            {
                lblMsg.ForeColor = Color.FromArgb(0xC0, 0x39, 0x2B);
                lblMsg.Text = "扫描了 " + tried + " 个地址, 没找到开 " + port + " 端口的主机。\r\n"
                    + "请确认: ①分机与主机在同一局域网 ②主机 MySQL 已启动 ③主机防火墙放行 " + port + "\r\n"
                    + "也可以直接手输主机 IP 再点「测试连接」。";
            }
            else
            {
                lblMsg.ForeColor = Color.FromArgb(0x1E, 0x7E, 0x46);
                lblMsg.Text = "找到 " + open.Count + " 台 (扫描了 " + tried + " 个地址)。双击某个填入。";
            }
            btnScan.Enabled = true;
        }
        int PortOf()
        {
            // Anything that is not a number from 1 to 65535 becomes 3307, e.g. "" or "70000" both
            // give 3307.
            int p; if (!int.TryParse(txtPort.Text.Trim(), out p) || p <= 0 || p > 65535) p = 3307;
            return p;
        }
        string PwdOf()
        {
            // A typed password wins; an empty box reuses keepPwd, so the saved password never has
            // to be retyped.
            return txtPwd.Text != "" ? txtPwd.Text : keepPwd;
        }
        string ConnOf()
        {
            return NetFind.BuildConn(txtServer.Text.Trim(), PortOf(), txtDb.Text.Trim(), txtUid.Text.Trim(), PwdOf());
        }
        void DoTest()
        {
            // An empty server is rejected before any connection attempt.
            if (txtServer.Text.Trim() == "") { lblMsg.ForeColor = Color.FromArgb(0xC0, 0x39, 0x2B); lblMsg.Text = "请先填服务器 IP / 主机名。"; return; }
            lblMsg.ForeColor = Color.FromArgb(91, 102, 118);
            lblMsg.Text = "正在测试连接...";
            btnTest.Enabled = false;
            Application.DoEvents();
            string detail;
            // The full connection (server, port, database, user, password) is tried first; detail
            // carries the message shown in either outcome.
            if (!NetFind.TryConnect(ConnOf(), out detail))
            {
                // 区分"主机/端口"和"账号/库"哪一步挂了
                string d2;
                // On failure, the same host, port, user and password are tried without the
                // database. If that succeeds, the database name is blamed. The message still shows
                // detail from the first attempt.
                bool srvOk = NetFind.TryServerOnly(txtServer.Text.Trim(), PortOf(), txtUid.Text.Trim(), PwdOf(), out d2);
                if (srvOk)
                {
                    lblMsg.ForeColor = Color.FromArgb(0xC8, 0x78, 0x00);
                    lblMsg.Text = "服务器和账号通了, 但数据库连不上 —— 检查「数据库名」。\r\n(" + detail + ")";
                }
                else
                {
                    lblMsg.ForeColor = Color.FromArgb(0xC0, 0x39, 0x2B);
                    lblMsg.Text = "连接失败: " + detail + "\r\n\r\n常见原因: ①服务器 IP 不对 ②主机 MySQL 没启动 ③账号不允许远程 "
                        + "④分机没装 MySQL ODBC 3.51 驱动 ⑤防火墙挡了 3307。";
                }
            }
            else
            {
                lblMsg.ForeColor = Color.FromArgb(0x1E, 0x7E, 0x46);
                lblMsg.Text = detail + "\r\n可以点「保存并使用」了。";
            }
            btnTest.Enabled = true;
        }
        void DoSave()
        {
            if (txtServer.Text.Trim() == "") { lblMsg.ForeColor = Color.FromArgb(0xC0, 0x39, 0x2B); lblMsg.Text = "请先填服务器 IP / 主机名。"; return; }
            // Any exception from saving or testing is caught and shown in lblMsg instead of
            // propagating.
            try
            {
                // The connection is saved before any test, so saving does not depend on the
                // connection working; the message below says so when the test fails.
                Db.IniSet("conn", ConnOf());
                // keepPwd takes the password just saved, so a later test or save with an empty box
                // reuses it.
                keepPwd = PwdOf();
                Db.IniSet("dsn", "");   // 改成直连, 别再走 DSN
                string detail;
                // Tests Db.ConnStr, the string the dialog shows as the connection in effect,
                // rather than the form's fields.
                bool ok = NetFind.TryConnect(Db.ConnStr, out detail);
                lblMsg.ForeColor = ok ? Color.FromArgb(0x1E, 0x7E, 0x46) : Color.FromArgb(0xC8, 0x78, 0x00);
                lblMsg.Text = "已保存到 FenlaLor.ini\r\n" + detail
                    + (ok ? "\r\n\r\n现在关掉程序重开, 或重新登录即可。" : "\r\n(已保存, 但连接还没通)");
            }
            catch (Exception ex) { lblMsg.ForeColor = Color.FromArgb(0xC0, 0x39, 0x2B); lblMsg.Text = "保存失败: " + ex.Message; }
        }
    }
}
