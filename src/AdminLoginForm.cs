/*
 * A modal dialog checks an account name and password against the employee table, either as an
 * admin login or to authorize one action. Each static helper builds a form, sets NeedPerm, What
 * and AsLogin, and calls ApplyPurpose again because the constructor already ran it with defaults.
 * It then shows the form modally and reads EmpId and EmpName once the result is OK. DoLogin runs
 * on the button or on Enter in the password box, and only it sets DialogResult.OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace FenlaLor
{
    internal class AdminLoginForm : Form
    {
        TextBox txtUser, txtPwd;
        Label lblTitle, lblSub, lbl1;
        Button btnOk;
        Label lblMsg;
        /// <summary>
        /// Set only by a successful DoLogin; it stays 0 and EmpName stays empty after a cancel or a
        /// failed attempt.
        /// </summary>
        public int EmpId = 0;
        public string EmpName = "";
        public bool AsLogin = false;          // true=只是登录, false=授权
        public string NeedPerm = "";          // 指定所需权限键（如 "factory"）；空=任意管理员
        public string What = "";
        public static bool Authorize(IWin32Window owner) { return Authorize(owner, ""); }

        // needPerm = 必需权限键（HipPerm.KEYS）或 "" 表示任意管理员(ClaseID=1)
        public static bool Authorize(IWin32Window owner, string needPerm)
        {
            // The using block disposes the form after ShowDialog returns, because closing a modal
            // form does not dispose it.
            using (var f = new AdminLoginForm())
            {
                f.NeedPerm = needPerm;
                f.What = HipPerm.NameOf(needPerm);
                f.AsLogin = false; f.ApplyPurpose();
                // A null owner falls back to the ownerless ShowDialog overload.
                return owner != null ? f.ShowDialog(owner) == DialogResult.OK : f.ShowDialog() == DialogResult.OK;
            }
        }

        /// <summary>授权并返回实际登录的管理员编号和姓名。</summary>
        public static bool AuthorizeEx(IWin32Window owner, out int empId, out string empName)
        {
            // An empty permission key means only ClaseID=1 accounts pass.
            return AuthorizeEx(owner, "", out empId, out empName);
        }

        /// <summary>以管理员身份登录。</summary>
        public static bool LoginAdmin(IWin32Window owner, out int empId, out string empName)
        {
            empId = 0; empName = "";
            using (var f = new AdminLoginForm())
            {
                f.AsLogin = true; f.ApplyPurpose();
                bool ok = owner != null ? f.ShowDialog(owner) == DialogResult.OK : f.ShowDialog() == DialogResult.OK;
                if (!ok) return false;
                empId = f.EmpId; empName = f.EmpName; return true;
            }
        }

        public static bool AuthorizeEx(IWin32Window owner, string needPerm, out int empId, out string empName)
        {
            empId = 0; empName = "";
            using (var f = new AdminLoginForm())
            {
                f.NeedPerm = needPerm;
                f.What = HipPerm.NameOf(needPerm);
                f.AsLogin = false; f.ApplyPurpose();
                bool ok = owner != null ? f.ShowDialog(owner) == DialogResult.OK : f.ShowDialog() == DialogResult.OK;
                if (!ok) return false;
                empId = f.EmpId; empName = f.EmpName; return true;
            }
        }

        // 按用途调整副标题/按钮文字
        public void ApplyPurpose()
        {
            // Must run after AsLogin and What are set, since it is the only place the title,
            // subtitle, label and button texts change.
            if (AsLogin)
            {
                Text = "管理员登录"; lblTitle.Text = "管理员登录";
                lblSub.Text = "输入管理员账号 + 密码"; lbl1.Text = "账号:"; btnOk.Text = "进入管理员";
            }
            else
            {
                // With an empty What, both the window title and the heading read "需要授权".
                string what = What == "" ? "需要授权" : ("授权: " + What);
                Text = what; lblTitle.Text = what;
                lblSub.Text = "此操作需要授权: 请输入有权限的账号 + 密码"; lbl1.Text = "授权账号:"; btnOk.Text = "授    权";
            }
        }

        public AdminLoginForm()
        {
            Text = "需要授权";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(420, 300);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false; this.Font = new Font("Microsoft YaHei", 11);

            lblTitle = new Label { Font = new Font("Microsoft YaHei", 16, FontStyle.Bold), ForeColor = Color.FromArgb(120, 132, 150), Bounds = new Rectangle(0, 14, 420, 34), TextAlign = ContentAlignment.MiddleCenter };
            Controls.Add(lblTitle);
            lblSub = new Label { Font = new Font("Microsoft YaHei", 9.5f), ForeColor = Color.FromArgb(150, 158, 172), Bounds = new Rectangle(10, 50, 400, 22), TextAlign = ContentAlignment.MiddleCenter };
            Controls.Add(lblSub);

            lbl1 = new Label { Bounds = new Rectangle(24, 92, 96, 26), TextAlign = ContentAlignment.MiddleRight };
            Controls.Add(lbl1);
            txtUser = new TextBox { Font = new Font("Microsoft YaHei", 12), Bounds = new Rectangle(126, 90, 270, 28) };
            Controls.Add(txtUser);
            var l2 = new Label { Text = "密码:", Bounds = new Rectangle(24, 132, 96, 26), TextAlign = ContentAlignment.MiddleRight };
            Controls.Add(l2);
            txtPwd = new TextBox { UseSystemPasswordChar = true, Font = new Font("Microsoft YaHei", 12), Bounds = new Rectangle(126, 130, 270, 28) };
            // SuppressKeyPress keeps the Enter key from reaching the text box, so pressing Enter
            // only submits.
            txtPwd.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; DoLogin(); } };
            Controls.Add(txtPwd);

            btnOk = new Button { Bounds = new Rectangle(126, 174, 270, 42), BackColor = Color.FromArgb(120, 132, 150), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Microsoft YaHei", 12, FontStyle.Bold) };
            btnOk.Click += (s, e) => DoLogin();
            Controls.Add(btnOk);
            lblMsg = new Label { Bounds = new Rectangle(20, 224, 380, 48), ForeColor = Color.FromArgb(192, 57, 43), TextAlign = ContentAlignment.MiddleCenter };
            Controls.Add(lblMsg);

            ApplyPurpose();
            // Focus is set on Shown because controls cannot take focus before the form is visible.
            Shown += (s, e) => txtUser.Focus();
            // KeyPreview lets the form's KeyDown handler see Escape even when a text box has
            // focus.
            KeyPreview = true;
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; DialogResult = DialogResult.Cancel; Close(); } };
            Fit.Enable(this);
        }

        void DoLogin()
        {
            // The account name is trimmed but the password is used exactly as typed.
            string u = txtUser.Text.Trim(), p = txtPwd.Text;
            if (u.Length == 0) { lblMsg.Text = AsLogin ? "请输入管理员账号" : "请输入授权账号"; return; }
            if (p.Length == 0) { lblMsg.Text = "请输入密码"; return; }
            try
            {
                // 管理员(ClaseID=1)永远放行; 需要指定权限时, 持有该权限标志的非管理员也放行
                string pwdMd5 = Util.Md5(p);
                // Only keys found in HipPerm.KEYS are kept, because npVal is spliced into the
                // query as a column name.
                string npVal = (NeedPerm ?? "").Trim();
                if (npVal != "" && Array.IndexOf(HipPerm.KEYS, npVal) < 0) npVal = ""; // 未知权限键一律降级为"任意管理员"(防注入)
                // Backslashes and single quotes are doubled before the name is placed inside a
                // quoted SQL literal.
                string safeU = u.Replace("\\", "\\\\").Replace("'", "''");
                string sql;
                // With no key, only unblocked ClaseID=1 accounts match. With a key, the LEFT JOIN
                // still matches admins that have no permission row, and it also matches any
                // unblocked account whose permission column equals 1.
                if (npVal == "")
                    sql = "SELECT CONVERT(EmpleadoID,CHAR), Nombre FROM empleado WHERE Nombre='" + safeU + "' AND Contrasena='" + pwdMd5 + "' AND Bloqueado=0 AND ClaseID=1 LIMIT 1";
                else
                    sql = "SELECT CONVERT(e.EmpleadoID,CHAR), e.Nombre FROM empleado e LEFT JOIN hiperpos_permiso p ON p.EmpleadoID=e.EmpleadoID WHERE e.Nombre='" + safeU + "' AND e.Contrasena='" + pwdMd5 + "' AND e.Bloqueado=0 AND (e.ClaseID=1 OR p." + npVal + "=1) LIMIT 1";
                var rows = Db.Rows(sql, 2);
                if (rows.Count == 0)
                {
                    lblMsg.Text = npVal == "" ? "账号或密码错误, 或该账号不是管理员" : "账号或密码错误, 或该账号没有此权限";
                    // The dialog stays open, with the password selected so the user can retype it.
                    txtPwd.SelectAll(); txtPwd.Focus(); return;
                }
                // The ID is read as text through CONVERT. If parsing fails, eid stays 0, yet the
                // dialog still closes with OK.
                int eid; int.TryParse(rows[0][0], out eid);
                EmpId = eid; EmpName = rows[0][1];
                DialogResult = DialogResult.OK; Close();
            }
            catch (Exception ex) { lblMsg.Text = "登录失败: " + ex.Message; }
        }
    }
}
