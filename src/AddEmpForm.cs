/*
 * Two fixed-layout dialogs that add or change a row in the empleado table, which holds account
 * name, password hash and class. Each constructor builds its controls, and the button or key
 * handlers call DoSave. DoSave validates in order, showing the first problem in lblMsg and leaving
 * the dialog open. It then checks that the name is not taken, writes the row unless Program.DryRun
 * is set, saves an AuditRec and closes. The caller reads the public Saved, NewName and NewId
 * fields after the dialog closes to learn what happened.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace FenlaLor
{
    // 添加员工: 账号/密码/角色.
    internal class AddEmpForm : Form
    {
        /// <summary>
        /// Saved becomes true only after a successful save or a dry run; it stays false when the
        /// user cancels or the save fails.
        /// </summary>
        public bool Saved;
        public string NewName = "";
        /// <summary>
        /// Holds the inserted EmpleadoID, but stays 0 after a dry run because nothing is inserted.
        /// </summary>
        public int NewId;

        private TextBox tbName, tbPwd1, tbPwd2;
        private ComboBox cboClase;
        private Label lblMsg;

        public AddEmpForm()
        {
            Text = "添加员工";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(460, 320);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            Font = new Font("Microsoft YaHei", 11);

            Label ttl = new Label { Text = "添加员工",
                Font = new Font("Microsoft YaHei", 15, FontStyle.Bold),
                ForeColor = Color.FromArgb(45, 55, 72),
                TextAlign = ContentAlignment.MiddleCenter };
            ttl.SetBounds(0, 12, 460, 32);
            Controls.Add(ttl);

            Label l1 = new Label { Text = "账号:" }; l1.SetBounds(28, 56, 90, 26);
            Controls.Add(l1);
            tbName = new TextBox(); tbName.SetBounds(120, 54, 310, 28);
            // The same 18-character limit is checked again in DoSave after trimming.
            tbName.MaxLength = 18;
            Controls.Add(tbName);

            Label l2 = new Label { Text = "密码:" }; l2.SetBounds(28, 94, 90, 26);
            Controls.Add(l2);
            tbPwd1 = new TextBox(); tbPwd1.UseSystemPasswordChar = true;
            tbPwd1.SetBounds(120, 92, 310, 28);
            Controls.Add(tbPwd1);

            Label l3 = new Label { Text = "再输一次:" }; l3.SetBounds(28, 132, 90, 26);
            Controls.Add(l3);
            tbPwd2 = new TextBox(); tbPwd2.UseSystemPasswordChar = true;
            tbPwd2.SetBounds(120, 130, 310, 28);
            Controls.Add(tbPwd2);

            Label l4 = new Label { Text = "角色:" }; l4.SetBounds(28, 170, 90, 26);
            Controls.Add(l4);
            // DropDownList lets the user pick only one of the three listed roles, and index 0
            // preselects the first one.
            cboClase = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            cboClase.Items.Add(new ComboItem("4", "普通员工"));
            cboClase.Items.Add(new ComboItem("2", "主管"));
            cboClase.Items.Add(new ComboItem("1", "管理员"));
            cboClase.SelectedIndex = 0;
            cboClase.SetBounds(120, 168, 310, 28);
            Controls.Add(cboClase);

            Button ok = new Button { Text = "添加" };
            ok.SetBounds(120, 224, 150, 42);
            ok.BackColor = Color.FromArgb(30, 126, 70);
            ok.ForeColor = Color.White;
            ok.FlatStyle = FlatStyle.Flat; ok.FlatAppearance.BorderSize = 0;
            ok.Font = new Font("Microsoft YaHei", 11, FontStyle.Bold);
            ok.Click += delegate { DoSave(); };
            Controls.Add(ok);

            Button cancel = new Button { Text = "取消 (Esc)" };
            cancel.SetBounds(280, 224, 150, 42);
            cancel.FlatStyle = FlatStyle.Flat;
            cancel.FlatAppearance.BorderColor = Color.FromArgb(200, 208, 218);
            cancel.Click += delegate { Close(); };
            Controls.Add(cancel);

            lblMsg = new Label();
            lblMsg.SetBounds(20, 274, 420, 20);
            lblMsg.ForeColor = Color.FromArgb(192, 57, 43);
            lblMsg.TextAlign = ContentAlignment.MiddleCenter;
            Controls.Add(lblMsg);

            // KeyPreview lets the form see Escape even while a text box or the combo has focus.
            KeyPreview = true;
            KeyDown += delegate(object s, KeyEventArgs e) {
                if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; Close(); }
            };
            // Focus is set once the form is shown so the cursor starts in the account box.
            Shown += delegate { tbName.Focus(); };
            Fit.Enable(this);
        }

        /// <summary>
        /// Checks run in a fixed order (empty name, name length, password length, password match),
        /// so only the first failure is reported; the database is reached only when all of them
        /// pass.
        /// </summary>
        private void DoSave()
        {
            // The name is trimmed, but the passwords are not, so leading or trailing spaces count
            // as password characters.
            string nm = (tbName.Text ?? "").Trim();
            string p1 = tbPwd1.Text ?? "";
            string p2 = tbPwd2.Text ?? "";
            if (nm.Length == 0) { lblMsg.Text = "账号不能为空"; return; }
            if (nm.Length > 18) { lblMsg.Text = "账号最长 18 个字"; return; }
            if (p1.Length < 3) { lblMsg.Text = "密码至少 3 位"; return; }
            if (p1 != p2) { lblMsg.Text = "两次输的密码不一样"; return; }
            try
            {
                // Backslashes are doubled and single quotes are doubled, so a name like O'Neil is
                // sent as O''Neil inside the quoted literal.
                if (Db.Exists("SELECT 1 FROM empleado WHERE Nombre='" + nm.Replace("\\", "\\\\").Replace("'", "''") + "'"))
                { lblMsg.Text = "这个账号已经有人用了"; return; }
                // The new ID is the current maximum plus one, with IFNULL covering an empty table;
                // for example, a largest ID of 17 gives "18", and an empty table gives "1".
                string newId = Db.Text("SELECT CONVERT(IFNULL(MAX(EmpleadoID),0)+1,CHAR) FROM empleado");
                // Falls back to 1 when the query comes back as an empty string.
                if (newId == "") newId = "1";
                ComboItem ci = cboClase.SelectedItem as ComboItem;
                // Uses the selected item's Val, or "4" if nothing is selected.
                string clase = (ci == null) ? "4" : ci.Val;
                string md5 = Util.Md5(p1);
                // A dry run reports success and closes without the insert or the audit entry, and
                // it leaves NewId at 0.
                if (Program.DryRun) { Program.DryRunInfo = "AddEmpForm (dry-run, 未写库): " + nm; Saved = true; NewName = nm; NewId = 0; Close(); return; }
                // The ID and the hash are placed directly into the statement; the name gets the
                // same escaping as in the duplicate check.
                Db.Exec("INSERT INTO empleado (EmpleadoID, Nombre, Contrasena, ClaseID) VALUES ("
                    + newId + ",'" + nm.Replace("\\", "\\\\").Replace("'", "''") + "','" + md5 + "'," + clase + ")");
                // The audit entry is written only after the insert succeeds, and Program.AdminId
                // is recorded as both the employee and the cashier.
                AuditRec a = new AuditRec();
                a.Tipo = "添加员工"; a.Detalle = "ID " + newId + ": " + nm + " (Clase " + clase + ")";
                a.EmpId = Program.AdminId; a.EmpName = ""; a.CajeroId = Program.AdminId; a.CajeroName = "";
                a.Fuente = "manual"; a.Fecha = DateTime.Now;
                AuditLog.Save(a);
                // int.Parse turns the text ID from the MAX query back into a number for the
                // caller.
                Saved = true; NewName = nm; NewId = int.Parse(newId);
                Close();
            }
            catch (Exception ex) { lblMsg.Text = "添加失败: " + ex.Message; }
        }
    }

    // 改员工账号 = 改 empleado 表.
    // POS 和 PDA 查价用的是同一张表, 所以两边都会改到.
    internal class EmpEditForm : Form
    {
        public bool Saved;
        public string OldName = "";
        public string NewName = "";
        /// <summary>
        /// Identifies the row being edited; it is used in the UPDATE and to exclude this row from
        /// the duplicate-name check.
        /// </summary>
        private readonly int empId;
        private TextBox tbName, tbPwd1, tbPwd2;
        private Label lblMsg;

        public EmpEditForm(int id, string name)
        {
            // A null name becomes "", so the comparisons in DoSave never meet null.
            empId = id; OldName = name ?? "";
            Text = "改员工账号";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(460, 316);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            Font = new Font("Microsoft YaHei", 11);

            Label ttl = new Label { Text = "改员工账号  (ID " + empId + ")",
                Font = new Font("Microsoft YaHei", 15, FontStyle.Bold),
                ForeColor = Color.FromArgb(45, 55, 72),
                TextAlign = ContentAlignment.MiddleCenter };
            ttl.SetBounds(0, 12, 460, 32);
            Controls.Add(ttl);

            Label hint = new Label { Text = "★ 改的是同一套账号: 影响 POS 登入和 PDA 查价登入。",
                Font = new Font("Microsoft YaHei", 9),
                ForeColor = Color.FromArgb(192, 57, 43) };
            hint.SetBounds(20, 48, 420, 22);
            Controls.Add(hint);

            Label l1 = new Label { Text = "当前账号:" }; l1.SetBounds(28, 80, 90, 26);
            Controls.Add(l1);
            Label curName = new Label { Text = OldName,
                Font = new Font("Microsoft YaHei", 11, FontStyle.Bold),
                ForeColor = Color.FromArgb(70, 80, 96) };
            curName.SetBounds(120, 80, 310, 26);
            Controls.Add(curName);

            Label l2 = new Label { Text = "新账号:" }; l2.SetBounds(28, 118, 90, 26);
            Controls.Add(l2);
            tbName = new TextBox { Text = OldName, Font = new Font("Microsoft YaHei", 11) };
            tbName.SetBounds(120, 116, 310, 28);
            tbName.MaxLength = 18;
            Controls.Add(tbName);

            Label l3 = new Label { Text = "新密码:" }; l3.SetBounds(28, 156, 90, 26);
            Controls.Add(l3);
            tbPwd1 = new TextBox { UseSystemPasswordChar = true, Font = new Font("Microsoft YaHei", 11) };
            tbPwd1.SetBounds(120, 154, 310, 28);
            Controls.Add(tbPwd1);

            Label l4 = new Label { Text = "再输一次:" }; l4.SetBounds(28, 194, 90, 26);
            Controls.Add(l4);
            tbPwd2 = new TextBox { UseSystemPasswordChar = true, Font = new Font("Microsoft YaHei", 11) };
            tbPwd2.SetBounds(120, 192, 310, 28);
            // Enter in the second password box saves, the same as clicking the save button.
            tbPwd2.KeyDown += delegate(object s, KeyEventArgs e) {
                if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; DoSave(); }
            };
            Controls.Add(tbPwd2);

            Label pwdHint = new Label { Text = "留空 = 不改密码",
                Font = new Font("Microsoft YaHei", 8.5f),
                ForeColor = Color.FromArgb(140, 150, 165) };
            pwdHint.SetBounds(120, 222, 310, 20);
            Controls.Add(pwdHint);

            Button ok = new Button { Text = "保存" };
            ok.SetBounds(120, 250, 150, 42);
            ok.BackColor = Color.FromArgb(30, 126, 70);
            ok.ForeColor = Color.White;
            ok.FlatStyle = FlatStyle.Flat; ok.FlatAppearance.BorderSize = 0;
            ok.Font = new Font("Microsoft YaHei", 11, FontStyle.Bold);
            ok.Click += delegate { DoSave(); };
            Controls.Add(ok);

            Button cancel = new Button { Text = "取消 (Esc)" };
            cancel.SetBounds(280, 250, 150, 42);
            cancel.FlatStyle = FlatStyle.Flat;
            cancel.FlatAppearance.BorderColor = Color.FromArgb(200, 208, 218);
            cancel.Click += delegate { Close(); };
            Controls.Add(cancel);

            lblMsg = new Label();
            lblMsg.SetBounds(20, 294, 420, 20);
            lblMsg.ForeColor = Color.FromArgb(192, 57, 43);
            lblMsg.TextAlign = ContentAlignment.MiddleCenter;
            Controls.Add(lblMsg);

            KeyPreview = true;
            KeyDown += delegate(object s, KeyEventArgs e) {
                if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; Close(); }
            };
            // Selecting the current name lets typing replace it at once.
            Shown += delegate { tbName.Focus(); tbName.SelectAll(); };
            Fit.Enable(this);
        }

        /// <summary>
        /// Both password boxes left empty means the password stays unchanged. The dialog refuses to
        /// save when neither the name nor the password changes.
        /// </summary>
        private void DoSave()
        {
            string nm = (tbName.Text ?? "").Trim();
            string p1 = tbPwd1.Text ?? "";
            string p2 = tbPwd2.Text ?? "";
            if (nm.Length == 0) { lblMsg.Text = "账号不能为空"; return; }
            if (nm.Length > 18) { lblMsg.Text = "账号最长 18 个字"; return; }
            // Passwords are compared before the length rule, so one empty box and one filled box
            // is reported as a mismatch.
            if (p1 != p2) { lblMsg.Text = "两次输的密码不一样"; return; }
            // For example, "" and "" keeps the old password, "ab" and "ab" is rejected as too
            // short, and "abc" and "abc" changes it.
            bool chgPwd = (p1.Length > 0);
            if (chgPwd && p1.Length < 3) { lblMsg.Text = "密码至少 3 位"; return; }
            // The trimmed new name is compared exactly with OldName, so a change in letter case
            // alone counts as a change.
            if ((nm == OldName) && !chgPwd) { lblMsg.Text = "没有任何修改"; return; }
            try
            {
                // The check runs only when the name changes, and EmpleadoID<>empId keeps the row
                // from matching its own current name.
                if (nm != OldName && Db.Exists("SELECT 1 FROM empleado WHERE Nombre='" + nm.Replace("\\", "\\\\").Replace("'", "''")
                        + "' AND EmpleadoID<>" + empId))
                { lblMsg.Text = "这个账号已经有人用了"; return; }
                // The hash is computed only when the password changes; otherwise md5 is left empty
                // and never used.
                string md5 = chgPwd ? Util.Md5(p1) : "";
                if (Program.DryRun) { Program.DryRunInfo = "EmpEditForm.Save (dry-run, 未写库): ID " + empId + " " + OldName + " -> " + nm + (chgPwd ? " (密码也改)" : ""); Saved = true; NewName = nm; Close(); return; }
                // The SET list always includes Nombre, adds Contrasena only when the password
                // changes, and is limited to this one row by the WHERE clause.
                string sql = "UPDATE empleado SET Nombre='" + nm.Replace("\\", "\\\\").Replace("'", "''") + "'";
                if (chgPwd) sql += ", Contrasena='" + md5 + "'";
                sql += " WHERE EmpleadoID=" + empId;
                Db.Exec(sql);
                AuditRec a = new AuditRec();
                // The detail records the old name, the new name and whether the password changed,
                // but not the password itself.
                a.Tipo = "改员工"; a.Detalle = "ID " + empId + ": " + OldName + " -> " + nm + (chgPwd ? " (改了密码)" : "");
                a.EmpId = Program.AdminId; a.EmpName = ""; a.CajeroId = Program.AdminId; a.CajeroName = "";
                a.Fuente = "manual"; a.Fecha = DateTime.Now;
                AuditLog.Save(a);
                Saved = true; NewName = nm;
                Close();
            }
            catch (Exception ex) { lblMsg.Text = "保存失败: " + ex.Message; }
        }
    }
}
