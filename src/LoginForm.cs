/*
 * Shows the cashier sign-in window. It fills a drop-down with unblocked employees from the
 * empleado table, checks the Util.Md5 hash of the typed password against the server, and then
 * opens the cashier main form, or the admin menu through a separate admin login. Each successful
 * database load also rewrites a local account file of id, name and password hash. That file
 * becomes the fallback list and password check whenever a database call throws. The form is hidden
 * while a main window is open, and when that window closes BackToLogin resets it and shows it
 * again. The language choice and the last signed-in cashier id are stored through Db.IniSet.
 */
using System;
using System.Data;
using System.Drawing;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows.Forms;

namespace FenlaLor
{
    // 登录: 列出收银员(ClaseID=4), 收银员从名单中选, 输入密码
    class LoginForm : Form
    {
        ComboBox cbo; ComboBox cboLang; TextBox txtPwd; Label lblMsg, lblTitle2, lblCapUser, lblCapPwd; PictureBox picLogo;
        Label lblBrand;
        Button btnOk; LinkLabel lnkAdmin;
        LinkLabel lnkNet, lnkOffline;
        /// <summary>
        /// Builds every control at fixed pixel positions in a 430×528 client area. Data and
        /// language are only loaded later, in the Load handler.
        /// </summary>
        public LoginForm()
        {
            Text = Program.AppTitle;
            BrandImg.ApplyIcon(this);
            StartPosition = FormStartPosition.CenterScreen;
                ClientSize = new Size(430, 528);
                FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
                Font = new Font("Microsoft YaHei", 11f);

                // 品牌 logo
                picLogo = new PictureBox { Bounds = new Rectangle(171, 18, 88, 88), SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Transparent };
                try { picLogo.Image = BrandImg.LogoEffective(); } catch { }
                Controls.Add(picLogo);
                // 品牌名（logo 下、收银员登录上）
                lblBrand = new Label { Text = Program.AppName, Font = new Font("Microsoft YaHei", 19f, FontStyle.Bold),
                    ForeColor = ZcbTheme.Primary, Bounds = new Rectangle(0, 114, 430, 34), TextAlign = ContentAlignment.MiddleCenter };
                Controls.Add(lblBrand);
                lblTitle2 = new Label { Text = Lang.T("收银员登录  Caja"), ForeColor = Color.FromArgb(120, 132, 150), Bounds = new Rectangle(0, 150, 430, 24), TextAlign = ContentAlignment.MiddleCenter };
                Controls.Add(lblTitle2);
                // 左标签+高框：两个标签 + 两个框 = 4 行，居中排布
                lblCapUser = new Label { Text = Lang.T("收银员:"), Bounds = new Rectangle(4, 200, 66, 28), TextAlign = ContentAlignment.MiddleRight };
                Controls.Add(lblCapUser);
                cbo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Bounds = new Rectangle(76, 198, 278, 30), Font = new Font("Microsoft YaHei", 13f) };
                Controls.Add(cbo);
                lblCapPwd = new Label { Text = Lang.T("密码:"), Bounds = new Rectangle(4, 248, 66, 28), TextAlign = ContentAlignment.MiddleRight };
                Controls.Add(lblCapPwd);
                txtPwd = new TextBox { UseSystemPasswordChar = true, Bounds = new Rectangle(76, 246, 278, 30), Font = new Font("Microsoft YaHei", 13f) };
                // Enter 在密码框里也能登录
                txtPwd.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; DoLogin(); } };
                Controls.Add(txtPwd);
                // 登  录 按钮（在提示区下方）
                btnOk = new Button { Text = Lang.T("登  录"), Bounds = new Rectangle(76, 312, 278, 44), Font = new Font("Microsoft YaHei", 13f, FontStyle.Bold),
                    BackColor = ZcbTheme.Primary, ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
                btnOk.Click += (s, e) => DoLogin();
                Controls.Add(btnOk);
                // lblMsg sits between the password box and the login button and is shared by every
                // error, status and offline message. Its red colour is restored in BackToLogin
                // because an offline load turns it green.
                lblMsg = new Label { Bounds = new Rectangle(40, 282, 350, 22), ForeColor = Color.FromArgb(192, 57, 43), TextAlign = ContentAlignment.MiddleCenter };
                Controls.Add(lblMsg);
                // 语言选择 (保存为 ui_lang)
                var lblLangCap = new Label { Text = "语言 / Idioma:", Bounds = new Rectangle(0, 418, 90, 26), TextAlign = ContentAlignment.MiddleRight, ForeColor = Color.FromArgb(120, 132, 150) };
                Controls.Add(lblLangCap);
                cboLang = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Bounds = new Rectangle(96, 416, 258, 30), Font = new Font("Microsoft YaHei", 11f) };
                cboLang.Items.Add(Lang.Tr("中文 (預設)"));
                cboLang.Items.Add(Lang.Tr("Español (西语)"));
                cboLang.Items.Add(Lang.Tr("中西混合 (中文 / Español)"));
                // The item index maps to the stored code: 0→"cn", 1→"es", 2→"mix". The order of
                // the three Add calls above must match this array.
                cboLang.SelectedIndexChanged += (s, e) => { Db.IniSet("ui_lang", new[] { "cn", "es", "mix" }[cboLang.SelectedIndex]); ApplyLang(); };
                Controls.Add(cboLang);
                // 管理员入口 / 管理员登录
                lnkAdmin = new LinkLabel { Text = Lang.T("管理员"), Font = new Font("Microsoft YaHei", 9f), LinkColor = Color.FromArgb(170, 178, 190), ActiveLinkColor = ZcbTheme.Primary, Bounds = new Rectangle(352, 430, 60, 20), TextAlign = ContentAlignment.MiddleRight };
                lnkAdmin.LinkClicked += (s, e) => EnterAdminMode();
                var btnAdmin = new Button { Text = Lang.T("管理员登录"), Font = new Font("Microsoft YaHei", 11f, FontStyle.Bold), BackColor = Color.White, ForeColor = ZcbTheme.Primary, FlatStyle = FlatStyle.Flat, Bounds = new Rectangle(76, 366, 278, 36) };
                btnAdmin.FlatAppearance.BorderColor = ZcbTheme.Primary;
                btnAdmin.Click += (s, e) => EnterAdminMode();
                Controls.Add(btnAdmin);
                // 连接服务器 / 离线收银
                lnkNet = new LinkLabel { Text = Lang.T("连接服务器"), Font = new Font("Microsoft YaHei", 9f), LinkColor = ZcbTheme.Primary, ActiveLinkColor = Color.FromArgb(30, 126, 70), Bounds = new Rectangle(76, 466, 130, 20), TextAlign = ContentAlignment.MiddleLeft };
                // After the server dialog closes, the cashier list is reloaded so a newly chosen
                // host takes effect at once. LoadCashiers already reports its own errors in
                // lblMsg.
                lnkNet.LinkClicked += (s, e) => { using (var f = new ServerFindForm()) f.ShowDialog(this); try { LoadCashiers(); } catch { } };
                lnkOffline = new LinkLabel { Text = Lang.T("离线收银"), Font = new Font("Microsoft YaHei", 9f), LinkColor = Color.FromArgb(30, 126, 70), ActiveLinkColor = ZcbTheme.Primary, Bounds = new Rectangle(224, 466, 130, 20), TextAlign = ContentAlignment.MiddleLeft };   // Mono 画不出右对齐的 LinkLabel
                lnkOffline.LinkClicked += (s, e) => { using (var f = new OfflineForm()) f.ShowDialog(this); try { LoadCashiers(); } catch { } };
                Controls.Add(lnkOffline);
                Controls.Add(lnkNet);
                var lblVer = new Label { Font = new Font("Microsoft YaHei", 8.5f), ForeColor = Color.Gray, Text = Lang.T("版本 ") + PosUpdate.Version, Bounds = new Rectangle(76, 492, 84, 20), TextAlign = ContentAlignment.MiddleLeft };
                var lnkUpd = new LinkLabel { Font = new Font("Microsoft YaHei", 8.5f), Text = Lang.T("检查更新..."), LinkColor = Color.Gray, ActiveLinkColor = ZcbTheme.Primary, Bounds = new Rectangle(160, 492, 196, 20), TextAlign = ContentAlignment.MiddleLeft };
                // updInfo is shared by the check and the click handler. It holds an update only
                // when a newer version was found and is null otherwise, so a click while it is
                // null starts a fresh check instead of offering an install.
                PosUpdate.Info updInfo = null;
                // This is an async lambda stored as an Action, so callers start it without
                // waiting. The link text and colour change once the check completes or throws.
                Action checkUpd = async () =>
                {
                    lnkUpd.Text = Lang.T("检查更新..."); lnkUpd.LinkColor = Color.Gray;
                    try
                    {
                        updInfo = await PosUpdate.CheckAsync();
                        if (PosUpdate.IsNewer(updInfo))
                        {
                            lnkUpd.Text = Lang.T("新版本 ") + updInfo.Label + Lang.T(" · 点击更新");
                            lnkUpd.LinkColor = ZcbTheme.Primary;
                        }
                        else { lnkUpd.Text = Lang.T("最新版本 ✓"); lnkUpd.LinkColor = Color.FromArgb(30, 126, 70); updInfo = null; }
                    }
                    catch { updInfo = null; lnkUpd.Text = Lang.T("检查更新 (连不上)"); lnkUpd.LinkColor = Color.Gray; }
                };
                lnkUpd.LinkClicked += (s, e) =>
                {
                    if (updInfo == null) { checkUpd(); return; }
                    // Builds the prompt from the new label and the current version, the release
                    // notes (only when non-empty) and the restart notice, separated by blank
                    // lines.
                    string msgU = Lang.T("发现新版本 ") + updInfo.Label + "\r\n" + Lang.T("当前版本 ") + PosUpdate.Version
                        + (string.IsNullOrEmpty(updInfo.Notes) ? "" : "\r\n\r\n" + updInfo.Notes) + "\r\n\r\n" + Lang.T("现在更新? 更新完收银台会自动重新打开。");
                    if (MessageBox.Show(this, msgU, Program.AppTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                        PosUpdate.Run(this, updInfo);
                };
                Controls.Add(lblVer); Controls.Add(lnkUpd);
                Shown += (s, e) => { PosUpdate.Cleanup(); checkUpd(); };  // 首次显示(任何启动方式)才检查;Hide/Show 不再反复弹
                // Esc 关闭登录窗口
                KeyPreview = true;
                // KeyPreview lets the form see Escape before the focused control does, so Esc
                // closes the window from any field.
                KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; Close(); } };
                // Maps the saved mode back to an index ("es"→1, "mix"→2, anything else→0). Setting
                // the index can raise SelectedIndexChanged, which saves ui_lang and applies the
                // language. ApplyLang is also called directly for the case where the index does
                // not change.
                Load += (s, e) => { var _m = Lang.Mode(); cboLang.SelectedIndex = _m == "es" ? 1 : _m == "mix" ? 2 : 0; ApplyLang(); LoadCashiers(); };
                Shown += (s, e) => FocusPwd();
                Fit.Enable(this);
            }
        /// <summary>
        /// Re-reads the translated text for the window title and for the labels, button and links
        /// listed here. The null checks let it run even if a control has not been created yet.
        /// </summary>
        void ApplyLang()
        {
            Text = Program.AppTitle + Lang.T(" - 登录");
            if (lblBrand != null) lblBrand.Text = Program.AppName;
            if (lblTitle2 != null) lblTitle2.Text = Lang.T("收银员登录  Caja");
            if (lblCapUser != null) lblCapUser.Text = Lang.T("收银员:");
            if (lblCapPwd != null) lblCapPwd.Text = Lang.T("密码:");
            if (btnOk != null) btnOk.Text = Lang.T("登  录");
            if (lnkAdmin != null) lnkAdmin.Text = Lang.T("管理员入口");
            if (lnkNet != null) lnkNet.Text = Lang.T("连接服务器");
        }
        void FocusPwd()
        {
            // 把焦点(和选中/插入符)正式交给密码框，让系统输入法(中/中西混合)能直接在此打字
            try { ActiveControl = txtPwd; txtPwd.Select(); txtPwd.Focus(); } catch { }
        }
        void BackToLogin()
        {
            // 返回登录页：清空密码、复位语言选项、重拉收银员清单、还原文字并把焦点给密码框
            txtPwd.Clear(); lblMsg.Text = ""; lblMsg.ForeColor = Color.FromArgb(192, 57, 43);
            // Re-syncs the language combo with Lang.Mode(), using the same mapping as the Load
            // handler.
            var _m = Lang.Mode(); if (cboLang != null) cboLang.SelectedIndex = _m == "es" ? 1 : _m == "mix" ? 2 : 0;
            ApplyLang();
            try { LoadCashiers(); } catch { }
            // The cashier list is reloaded before the form reappears, so the drop-down reflects
            // the current server or cache.
            Show(); FocusPwd();
        }
        void EnterAdminMode()
        {
            int mgrId; string mgrName;
            // Returns with nothing changed if the admin login is cancelled or fails.
            if (!AdminLoginForm.LoginAdmin(this, out mgrId, out mgrName)) return;
            var admin = new Cashier(mgrId, mgrName);
            Program.AdminId = mgrId; Program.AdminName = mgrName;   // 审计 / FactGate / 销售数据权限 用的管理员身份
            Hide();
            // ShowDialog blocks until the admin menu closes. The admin id and name are then reset
            // to 0 and empty before the login form comes back.
            using (var main = new AdminMenuForm(admin)) main.ShowDialog();
            Program.AdminId = 0; Program.AdminName = "";
            BackToLogin();
        }
        /// <summary>
        /// Fills the cashier drop-down from the database. If the query throws, it uses the cached
        /// account file instead, and shows a connection error only when the cache is missing or
        /// empty.
        /// </summary>
        void LoadCashiers()
        {
            try
            {
                // 先尝试只取收银员(ClaseID=4)，若为空则退回全部非锁定用户
                var rows = Db.Rows("SELECT EmpleadoID, Nombre, Contrasena FROM empleado WHERE Bloqueado=0 AND ClaseID=4 ORDER BY EmpleadoID", 3);
                // The fallback list is ordered by ClaseID first, so employees of the lowest class
                // come first.
                if (rows.Count == 0) rows = Db.Rows("SELECT EmpleadoID, Nombre, Contrasena FROM empleado WHERE Bloqueado=0 ORDER BY ClaseID, EmpleadoID", 3);
                cbo.Items.Clear();
                foreach (var r in rows)
                {
                    // A non-numeric id parses as 0, and the row is still added.
                    int id; int.TryParse(r[0], out id);
                    cbo.Items.Add(new Cashier(id, r[1]));
                }
                OffCacheSave(rows);                       // 缓存账号,服务器挂掉也能登
                if (cbo.Items.Count > 0)
                {
                    // Preselects the last cashier who signed in, for example a stored "7" with
                    // item ids 3, 7 and 9 gives index 1. An unknown or empty value keeps the first
                    // item.
                    int pick = 0;
                    string last = Db.IniGet("last_cajero"); int lid;
                    if (!string.IsNullOrEmpty(last) && int.TryParse(last, out lid))
                        for (int i = 0; i < cbo.Items.Count; i++) { var cj = cbo.Items[i] as Cashier; if (cj != null && cj.Id == lid) { pick = i; break; } }
                    cbo.SelectedIndex = pick;
                }
                else lblMsg.Text = Lang.T("没有可用的收银员");
                txtPwd.Focus();
            }
            catch (Exception e)
            {
                if (OffCacheLoad(cbo))                  // 连不上服务器 → 用最后一次成功的账号清单
                {
                    // Green marks offline mode as a working state rather than an error.
                    lblMsg.ForeColor = Color.FromArgb(30, 126, 70);
                    lblMsg.Text = OffHint();
                    txtPwd.Focus();
                }
                else lblMsg.Text = Lang.T("无法连接数据库\r\n") + e.Message + Lang.T("\r\n请点左下角「连接服务器」设置主机 IP");
            }
        }
        // ---- 账号本地缓存(离线登录用; 只保存工号/姓名/密码MD5, 放在程序目录) ----
        static string OffCachePath()
        {
            // Falls back to a bare file name, relative to the current directory, if the base
            // directory cannot be read.
            try { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "offline_users.dat"); } catch { return "offline_users.dat"; }
        }
        static void OffCacheSave(System.Collections.Generic.List<string[]> rows)
        {
            try
            {
                var sb = new System.Text.StringBuilder();
                foreach (var r in rows)
                    if (r != null && r.Length >= 2) sb.AppendLine(r[0] + "|" + r[1].Replace("|", "/") + "|" + (r.Length > 2 ? (r[2] ?? "") : ""));
                // The file is first created empty so the access rules can be applied to an
                // existing file before any account data is written into it.
                File.WriteAllText(OffCachePath(), "", new System.Text.UTF8Encoding(false));
                // Where the file system has no Windows access rules the file keeps its own
                // permissions, and the list is still written for offline login.
                try
                {
                    var sec = new FileSecurity();                 // 仅当前 Windows 用户可读写
                    // Turns off inheritance and drops inherited rules, so the single rule added
                    // next is the only one on the file.
                    sec.SetAccessRuleProtection(true, false);
                    sec.AddAccessRule(new FileSystemAccessRule(WindowsIdentity.GetCurrent().User, FileSystemRights.FullControl, AccessControlType.Allow));
                    File.SetAccessControl(OffCachePath(), sec);
                }
                catch { }
                // The real content is written last, after the rules are in place.
                File.WriteAllText(OffCachePath(), sb.ToString(), new System.Text.UTF8Encoding(false));
            }
            catch { }
        }
        /// <summary>
        /// Returns true if the cache file exists and has at least one line with two or more fields.
        /// A missing file or a read error gives false.
        /// </summary>
        static bool OffCacheHasAccounts()
        {
            try
            {
                string fp = OffCachePath();
                if (!File.Exists(fp)) return false;
                foreach (var line in File.ReadAllLines(fp))
                { var f = line.Split('|'); if (f.Length >= 2) return true; }
            }
            catch { }
            return false;
        }
        static bool OffCacheLoad(ComboBox cbo)
        {
            try
            {
                string fp = OffCachePath();
                if (!File.Exists(fp)) return false;
                // The drop-down is cleared only once the file is known to exist. Lines whose first
                // field is not an integer are skipped.
                cbo.Items.Clear();
                foreach (var line in File.ReadAllLines(fp))
                {
                    var f = line.Split('|'); int id;
                    if (f.Length >= 2 && int.TryParse(f[0], out id)) cbo.Items.Add(new Cashier(id, f[1]));
                }
                // A file with no usable lines counts as no cache, so the caller shows the database
                // error instead.
                if (cbo.Items.Count == 0) return false;
                int pick = 0;
                string last = Db.IniGet("last_cajero"); int lid;
                if (!string.IsNullOrEmpty(last) && int.TryParse(last, out lid))
                    for (int i = 0; i < cbo.Items.Count; i++) { var cj = cbo.Items[i] as Cashier; if (cj != null && cj.Id == lid) { pick = i; break; } }
                cbo.SelectedIndex = pick;
                return true;
            }
            catch { return false; }
        }
        static string OffHint() { return "离线模式: 服务器不可用, 已用本机缓存账号"; }
        // 本地校验: 收银员工号 + 密码(MD5) 对上缓存即可,不联网
        static bool OffCacheCheckPwd(int id, string hash)
        {
            try
            {
                string fp = OffCachePath();
                if (!File.Exists(fp)) return false;
                foreach (var line in File.ReadAllLines(fp))
                {
                    var f = line.Split('|');
                    int cid;
                    // A line matches only if it has all three fields, the id is equal, and the
                    // trimmed stored hash equals the given hash, ignoring case.
                    if (f.Length >= 3 && int.TryParse(f[0], out cid) && cid == id && string.Equals(f[2].Trim(), hash, StringComparison.OrdinalIgnoreCase)) return true;
                }
            }
            catch { }
            return false;
        }
        /// <summary>
        /// Validates the selection and the password, checks the password online or from the cache,
        /// and then runs the cashier session modally before returning to the login page.
        /// </summary>
        void DoLogin()
        {
            var cj = cbo.SelectedItem as Cashier;
            if (cj == null) { lblMsg.Text = Lang.T("请选择收银员"); return; }
            string pwd = txtPwd.Text;
            if (pwd.Length == 0) { lblMsg.Text = Lang.T("请输入密码"); return; }
            try
            {
                string hash = Util.Md5(pwd);
                bool ok;
                // The cache is consulted only when this query throws. A false answer from the
                // server is final.
                try { ok = Db.Exists("SELECT EmpleadoID FROM empleado WHERE EmpleadoID=" + cj.Id + " AND Contrasena='" + hash + "' AND Bloqueado=0 LIMIT 1"); }
                catch { ok = OffCacheCheckPwd(cj.Id, hash); }   // 服务器挂了 -> 用本机缓存离线校验
                if (!ok) { lblMsg.Text = Lang.T("密码错误"); txtPwd.SelectAll(); txtPwd.Focus(); return; }
                // Stored so the next LoadCashiers or OffCacheLoad preselects this cashier.
                Db.IniSet("last_cajero", cj.Id.ToString());
                var main = new MainForm(cj, false);
                Hide();
                // Blocks until the main form closes. BackToLogin then clears the password and
                // shows the login window again.
                main.ShowDialog();
                BackToLogin();
            }
            catch (Exception e) { lblMsg.Text = Lang.T("登录失败: ") + e.Message; }
        }
    }
}
