/*
 * A window for managing employee permissions. It reads active employees and their stored
 * permission flags into a list of Emp records that matches the grid row by row. The user picks an
 * employee on the left and flips toggles on the right. Toggle states are copied back into the
 * selected record by Stash before any selection change, dialog or save. SaveAll writes every
 * listed employee in one transaction. Whether the signed-in administrator is the master
 * administrator decides which toggles are read-only and which stored values are kept.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace FenlaLor
{
    internal class PermForm : Form
    {
        /// <summary>
        /// The signed-in administrator who opened the window; its Id decides isMaster.
        /// </summary>
        private readonly Cashier admin;
        /// <summary>
        /// One toggle per permission, created in the same index order as HipPerm.KEYS and the Emp.V
        /// arrays.
        /// </summary>
        private readonly List<PermToggle> toggles = new List<PermToggle>();
        /// <summary>
        /// Holds the loaded employees in the grid's row order, so a grid row index is also an index
        /// into this list.
        /// </summary>
        private readonly List<Emp> emps = new List<Emp>();
        private DataGridView dgvEmp;
        private Label lblWho, lblMsg;
        private Button bRegular, bSuper, bAdminLv, bOn, bOff, bs, bc;
        /// <summary>
        /// Index in emps of the employee whose values the toggles currently show, or -1 when none
        /// is shown; Stash writes only to this entry.
        /// </summary>
        private int cur = -1;
        /// <summary>
        /// isMaster is true when the viewer is the master administrator. loading stays true while
        /// LoadAll rebuilds the grid, so RowEnter does not react to rows being added.
        /// </summary>
        private bool isMaster, loading;
        /// <summary>
        /// Captions for the toggles, matched by index to the permission columns in LoadAll's query,
        /// from PDA first through VerVentas last (22 entries).
        /// </summary>
        private static readonly string[] TITLES = {
            "PDA 使用","按批发价开单","打折","退货退款",
            "改数量","删除行","清空购物车","改价 / 产品编辑",
            "单据记录 F4","刷卡机 F11","今日数据 F12","收银结账",
            "管理员模式","Venta Global","高级管理","转账支付",
            "积分抵扣","会员管理","代金券","备份 / 恢复",
            "查看成本","查看销量"
        };
        /// <summary>
        /// Second line of each toggle, matched by index to TITLES.
        /// </summary>
        private static readonly string[] DESCS = {
            "手持机 / 手机查价","批发价开单","给顾客打折","退货退款",
            "免密码改数量","删除某一行","一键清空整单","F7 改价 / 改名称",
            "F4 单据 / 重打印","F11 刷卡机设置","F12 当天营业","结账 / 交班",
            "★ 等于全部放开","全球销售 / 合并开票","数据库维护 / 清库工具","收款窗「转账 Transfer.」",
            "收款窗「积分抵扣 Puntos」","新建会员 / 客户","收款窗「代金券 Cupon」","整库备份 / 恢复",
            "销售数据看进价","销售数据看历史销量"
        };

        /// <summary>
        /// One employee row from the database plus its working permission values, which are edited
        /// in memory until SaveAll.
        /// </summary>
        private class Emp
        {
            public int Id;
            public string Name;
            public int Clase;
            public bool Exists;        // 表里是不是已有这个员工的行
            /// <summary>
            /// Holds 1 or 0 for each permission in HipPerm.KEYS order; index 19 is BackupRestore.
            /// </summary>
            public readonly int[] V = new int[HipPerm.COUNT];
        }

        public PermForm(Cashier a)
        {
            admin = a;
            HipTables.Ensure();
            // Fixed once per window: the viewer's master status controls read-only rules in
            // ShowEmp and the BackupRestore handling in SaveAll.
            isMaster = BackupDb.IsMaster(admin.Id);

            Text = "员工管理";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(1200, 720);
            Font = new Font("Microsoft YaHei", 11f);
            MinimizeBox = false;
            MaximizeBox = false;

            var header = new Panel { Width = 1200, Height = 62, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, BackColor = Color.FromArgb(45, 55, 72) };
            header.Location = new Point(0, 0);
            Controls.Add(header);
            var ht = new Label { Text = "员工管理", Left = 18, Top = 7, Width = 640, Height = 30, Font = new Font("Microsoft YaHei", 15f, FontStyle.Bold), ForeColor = Color.White, BackColor = Color.Transparent };
            header.Controls.Add(ht);
            var hs = new Label { Text = "左边选员工，右边开/关权限。存在本程序自己的表，不影响其它系统。", Left = 20, Top = 36, Width = 1160, Height = 22, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, AutoEllipsis = true, Font = new Font("Microsoft YaHei", 9f), ForeColor = Color.FromArgb(160, 172, 190), BackColor = Color.Transparent };
            header.Controls.Add(hs);

            // ---- 左边: 员工列表 ----
            dgvEmp = new DataGridView
            {
                Left = 14, Top = 76, Width = 300, Height = 530,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Bottom,
                AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false,
                RowHeadersVisible = false, MultiSelect = false, ReadOnly = true,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect, BorderStyle = BorderStyle.FixedSingle,
                BackgroundColor = Color.White, GridColor = Color.FromArgb(226, 230, 236),
                RowTemplate = { Height = 32 }, EnableHeadersVisualStyles = false, ColumnHeadersHeight = 38
            };
            dgvEmp.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(240, 243, 247);
            dgvEmp.ColumnHeadersDefaultCellStyle.Font = new Font("Microsoft YaHei", 10f, FontStyle.Bold);
            dgvEmp.ColumnHeadersDefaultCellStyle.ForeColor = Color.FromArgb(70, 80, 96);
            dgvEmp.Columns.Add("id", "ID"); dgvEmp.Columns[0].Width = 54;
            dgvEmp.Columns.Add("nm", "姓名"); dgvEmp.Columns[1].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            dgvEmp.Columns.Add("pc", "已开权限"); dgvEmp.Columns[2].Width = 92;
            // A grid row index doubles as an emps index, so the rows keep their loaded order.
            foreach (DataGridViewColumn col in dgvEmp.Columns) col.SortMode = DataGridViewColumnSortMode.NotSortable;
            dgvEmp.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.False;
            // Selecting a row shows that employee. ShowEmp first stashes the previous employee's
            // toggles, so switching rows keeps unsaved edits in memory.
            dgvEmp.RowEnter += (s, e) => { if (loading) return; if (e.RowIndex < 0) return; ShowEmp(e.RowIndex); };
            dgvEmp.CellDoubleClick += (s, e) => { if (e.RowIndex < 0) return; EditEmp(e.RowIndex); };
            Controls.Add(dgvEmp);

            var bAdd = new Button { Text = "＋ 添加员工", Left = 14, Top = 616, Width = 150, Height = 40, Anchor = AnchorStyles.Bottom | AnchorStyles.Left, BackColor = Color.FromArgb(30, 126, 70), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            bAdd.FlatAppearance.BorderSize = 0;
            bAdd.Click += (s, e) => AddEmp();
            Controls.Add(bAdd);
            var bDel = new Button { Text = "－ 删除员工", Left = 170, Top = 616, Width = 144, Height = 40, Anchor = AnchorStyles.Bottom | AnchorStyles.Left, BackColor = Color.FromArgb(211, 47, 47), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            bDel.FlatAppearance.BorderSize = 0;
            bDel.Click += (s, e) => DelEmp();
            Controls.Add(bDel);

            // ---- 右边: 权限开关 ----
            lblWho = new Label { Left = 330, Top = 76, Width = 850, Height = 26, Font = new Font("Microsoft YaHei", 11.5f, FontStyle.Bold), ForeColor = Color.FromArgb(47, 57, 73) };
            Controls.Add(lblWho);
            for (int i = 0; i < HipPerm.COUNT; i++)
            {
                // These initial bounds are only provisional; LayoutAll places every toggle again
                // whenever the form is created or resized.
                var t = new PermToggle(TITLES[i], DESCS[i], false, 200);
                int r = i % 4, c = i / 4;
                t.SetBounds(330 + r * 206, 110 + c * 46, 200, 42);
                Controls.Add(t);
                toggles.Add(t);
            }

            var bQuick = new[] { bRegular = new Button { Text = "普通员工", Left = 330, Top = 350, Width = 110, Height = 40, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(235, 240, 245) },
                                 bSuper   = new Button { Text = "主管", Left = 448, Top = 350, Width = 90, Height = 40, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(255, 243, 214) },
                                 bAdminLv = new Button { Text = "管理员", Left = 546, Top = 350, Width = 110, Height = 40, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(255, 228, 228) } };
            // Tiers 0, 1 and 2 are cumulative presets; see SetTier.
            bRegular.Click += (s, e) => SetTier(0);
            bSuper.Click += (s, e) => SetTier(1);
            bAdminLv.Click += (s, e) => SetTier(2);
            foreach (var b in bQuick) Controls.Add(b);

            bOn = new Button { Text = "全部允许", Left = 330, Top = 400, Width = 110, Height = 40, FlatStyle = FlatStyle.Flat };
            bOn.FlatAppearance.BorderColor = Color.FromArgb(200, 208, 218);
            bOn.Click += (s, e) => SetAll(true);
            Controls.Add(bOn);
            bOff = new Button { Text = "全部禁止", Left = 448, Top = 400, Width = 110, Height = 40, FlatStyle = FlatStyle.Flat };
            bOff.FlatAppearance.BorderColor = Color.FromArgb(200, 208, 218);
            bOff.Click += (s, e) => SetAll(false);
            Controls.Add(bOff);
            bs = new Button { Text = "保存权限", Left = 566, Top = 400, Width = 140, Height = 40, BackColor = Color.FromArgb(30, 126, 70), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Microsoft YaHei", 12f, FontStyle.Bold) };
            bs.FlatAppearance.BorderSize = 0;
            bs.Click += (s, e) => SaveAll();
            Controls.Add(bs);
            bc = new Button { Text = "关闭 (Esc)", Left = 714, Top = 400, Width = 110, Height = 40, FlatStyle = FlatStyle.Flat };
            bc.FlatAppearance.BorderColor = Color.FromArgb(200, 208, 218);
            bc.Click += (s, e) => Close();
            Controls.Add(bc);

            lblMsg = new Label { Left = 330, Top = 455, Width = 850, Height = 24, ForeColor = Color.FromArgb(91, 102, 118) };
            Controls.Add(lblMsg);

            // KeyPreview lets the form see Escape before the focused control does, so Esc closes
            // the window from anywhere.
            KeyPreview = true;
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; Close(); } };
            // Data is loaded on Load rather than in the constructor, so the grid and labels
            // already exist when LoadAll fills them.
            Load += (s, e) => LoadAll();
            Resize += (s, e) => LayoutAll();
            Fit.Enable(this);
            LayoutAll();
        }

        /// <summary>
        /// 跟窗口大小走, 按实际宽度自己算每行几个权限开关。
        /// </summary>
        private void LayoutAll()
        {
            int w = ClientSize.Width, h = ClientSize.Height;
            // Very small client sizes (for example while minimized) are ignored, which leaves the
            // last layout in place.
            if (w < 300 || h < 300) return;

            const int pad = 14, leftW = 300, gap2 = 16;
            // With the default width of 1200, rx = 14 + 300 + 16 = 330 and rw = 1200 - 330 - 14 =
            // 856.
            int rx = pad + leftW + gap2;                 // 右侧起点
            int rw = Math.Max(150, w - rx - pad);        // 右侧宽度

            if (lblWho != null) lblWho.SetBounds(rx, 76, rw, 26);

            int toggleW = 200, btnH = 54, rowGap = 6, vGap = 4;
            // A column needs 206 px, with the trailing gap added back. At rw = 856, (856 + 6) /
            // 206 = 4 columns. At a width of 900, rw = 556 gives 2 columns. The count is clamped
            // to 1–4.
            int cols = Math.Max(1, Math.Min(4, (rw + rowGap) / (toggleW + rowGap)));
            // Never uses more columns than there are toggles.
            if (toggles.Count > 0 && cols > toggles.Count) cols = toggles.Count;

            for (int i = 0; i < toggles.Count; i++)
            {
                // Fills left to right, then top to bottom; r is the column index and c the row
                // index.
                int r = i % cols, c = i / cols;
                toggles[i].SetBounds(rx + r * (toggleW + rowGap), 108 + c * (btnH + vGap), toggleW, btnH);
            }
            // Ceiling division: 22 toggles in 2 columns give 11 rows.
            int rows = cols > 0 ? (toggles.Count + cols - 1) / cols : 0;
            // With 4 columns there are 6 rows, so quickTop = 108 + 6 * 58 + 10 = 466.
            int quickTop = 108 + rows * (btnH + vGap) + 10;   // 快捷按钮这一行的 Top
            int px = rx;
            // The preset buttons sit just under the toggle grid, and the action buttons 50 px
            // lower. Null checks cover calls made before the buttons exist.
            foreach (var b in new[] { bRegular, bSuper, bAdminLv })
            { if (b != null) { b.SetBounds(px, quickTop, 110, 40); px += 116; } }

            px = rx;
            foreach (var b in new[] { bOn, bOff, bs, bc })
            { if (b != null) { b.SetBounds(px, quickTop + 50, 110, 40); px += 116; } }
            if (lblMsg != null) lblMsg.SetBounds(rx, quickTop + 100, rw, 24);
        }

        private void LoadAll()
        {
            try
            {
                // A LEFT JOIN keeps employees with no permission row. Each missing flag comes back
                // as -1 and every value arrives as text. Column 0 is the id, 1 the name, 2 the
                // class and 3–24 the permissions in toggle order.
                var rows = Db.Rows(
                    "SELECT CONVERT(e.EmpleadoID,CHAR), e.Nombre, CONVERT(e.ClaseID,CHAR), " +
                    "CONVERT(IFNULL(p.PDA,-1),CHAR), CONVERT(IFNULL(p.Mayoreo,-1),CHAR), CONVERT(IFNULL(p.Descuento,-1),CHAR), " +
                    "CONVERT(IFNULL(p.Devolucion,-1),CHAR), CONVERT(IFNULL(p.CambioCantidad,-1),CHAR), CONVERT(IFNULL(p.BorrarLinea,-1),CHAR), " +
                    "CONVERT(IFNULL(p.VaciarCarrito,-1),CHAR), CONVERT(IFNULL(p.EditarPrecio,-1),CHAR), CONVERT(IFNULL(p.Ordenes,-1),CHAR), " +
                    "CONVERT(IFNULL(p.Tarjeta,-1),CHAR), CONVERT(IFNULL(p.DatosDia,-1),CHAR), CONVERT(IFNULL(p.CierreCaja,-1),CHAR), " +
                    "CONVERT(IFNULL(p.Admin,-1),CHAR), CONVERT(IFNULL(p.VentaGlobal,-1),CHAR), CONVERT(IFNULL(p.AdvAdmin,-1),CHAR), " +
                    "CONVERT(IFNULL(p.Transferencia,-1),CHAR), CONVERT(IFNULL(p.Puntos,-1),CHAR), CONVERT(IFNULL(p.Cliente,-1),CHAR), " +
                    "CONVERT(IFNULL(p.Cupon,-1),CHAR), CONVERT(IFNULL(p.BackupRestore,-1),CHAR), " +
                    "CONVERT(IFNULL(p.VerCosto,-1),CHAR), CONVERT(IFNULL(p.VerVentas,-1),CHAR) " +
                    "FROM empleado e LEFT JOIN hiperpos_permiso p ON p.EmpleadoID=e.EmpleadoID " +
                    // 排除软删除 (Bloqueado=1) —— 删除员工只做标记, 必须在这里挡掉才看不到.
                    "WHERE e.Bloqueado=0 " +
                    "ORDER BY e.ClaseID, e.EmpleadoID", 25);
                emps.Clear();
                // cur is reset before rebuilding. Otherwise the ShowEmp(0) below would stash the
                // old toggle states into whichever new employee now sits at the old index.
                cur = -1;
                loading = true;
                dgvEmp.Rows.Clear();
                foreach (var r in rows)
                {
                    var e = new Emp();
                    // A value that fails to parse leaves Id or Clase at 0.
                    int.TryParse(r[0], out e.Id);
                    e.Name = r[1];
                    int.TryParse(r[2], out e.Clase);
                    // The PDA column doubles as an existence test, because it is -1 only when the
                    // join found no row.
                    e.Exists = Convert.ToInt32(r[3]) >= 0;
                    // IFNULL(x,-1): 没有这一行就是 -1, 按角色给默认值
                    e.V[0] = e.Exists ? Convert.ToInt32(r[3]) : 1;
                    for (int i = 1; i < HipPerm.COUNT; i++)
                        e.V[i] = e.Exists ? Convert.ToInt32(r[3 + i]) : (e.Clase == 1 ? 1 : 0);
                    // Overrides the Clase default for BackupRestore only, so it is on for the
                    // master alone. For example, a Clase 1 employee with no row who is not the
                    // master gets 21 of the 22 permissions.
                    e.V[19] = e.Exists ? Convert.ToInt32(r[22]) : (BackupDb.IsMaster(e.Id) ? 1 : 0);
                    // The master administrator always shows all on, overriding both stored and
                    // default values.
                    if (BackupDb.IsMaster(e.Id)) for (int i = 0; i < HipPerm.COUNT; i++) e.V[i] = 1;
                    emps.Add(e);
                }
                foreach (var e in emps)
                {
                    // The count shown in the grid is simply the sum of the 0/1 flags.
                    int n = 0; for (int i = 0; i < HipPerm.COUNT; i++) n += e.V[i];
                    dgvEmp.Rows.Add(new object[] { System.Convert.ToString(e.Id), e.Name, n + " / " + HipPerm.COUNT });
                }
                loading = false;
                lblMsg.Text = "共 " + emps.Count + " 名员工 (未配置过的按角色给默认值)" + (isMaster ? "  — 您是主管理员: 恒有全部权限, 且可给任何员工开任何权限" : "  — 「数据库备份」仅主管理员可改");
                // Selects the first row and calls ShowEmp directly, because RowEnter was
                // suppressed while loading and may not fire again for an unchanged row.
                if (dgvEmp.Rows.Count > 0) { dgvEmp.Rows[0].Selected = true; dgvEmp.CurrentCell = dgvEmp.Rows[0].Cells[0]; ShowEmp(0); }
            }
            catch (Exception ex) { loading = false; lblMsg.Text = "读取失败: " + ex.Message; }
        }

        /// <summary>改某个员工的账号名(双击那一行)。成功就把左边列表里那一行的名字一起改掉。</summary>
        private void EditEmp(int i)
        {
            if (i < 0 || i >= emps.Count) return;
            // Saves the current toggle states before the dialogs, because ShowEmp below re-renders
            // the toggles from emps.
            Stash();
            var e = emps[i];
            int aId; string aName;
            // A separate administrator authorization is required before the name dialog opens;
            // cancelling it leaves everything unchanged.
            if (!AdminLoginForm.AuthorizeEx(this, "Admin", out aId, out aName)) return;
            using (var f = new EmpEditForm(e.Id, e.Name))
            {
                f.ShowDialog(this);
                if (!f.Saved) return;
                // Only the in-memory record and its grid cell change, with no reload, so unsaved
                // permission edits for other employees stay in place.
                e.Name = f.NewName;
                if (i < dgvEmp.Rows.Count) dgvEmp.Rows[i].Cells[1].Value = f.NewName;
                if (cur == i) ShowEmp(i);
                lblMsg.ForeColor = Color.FromArgb(30, 126, 70);
                lblMsg.Text = "已改 ID " + e.Id + " 的账号: " + f.OldName + " -> " + f.NewName;
            }
        }

        private void AddEmp()
        {
            Stash();  // 先把当前员工改到的开关收起来再关窗
            using (var f = new AddEmpForm()) { f.ShowDialog(this); if (!f.Saved) return; }
            // Reloads from the database so the new employee appears in query order.
            LoadAll();
            lblMsg.ForeColor = Color.FromArgb(30, 126, 70);
            lblMsg.Text = "已添加员工";
        }

        private void DelEmp()
        {
            if (dgvEmp.CurrentRow == null) { lblMsg.Text = "请先选中要删除的员工"; return; }
            // Because the grid is not sortable, the current row index is also the index into emps.
            int i = dgvEmp.CurrentRow.Index;
            if (i < 0 || i >= emps.Count) return;
            var e = emps[i];
            // The master administrator cannot be deleted. This check runs before the confirmation
            // box.
            if (BackupDb.IsMaster(e.Id)) { lblMsg.Text = "主管理员不能删除"; return; }
            if (MessageBox.Show("确定删除员工 " + e.Name + " (ID " + e.Id + ") ?\r\n删除后该账号将无法登录。",
                "删除员工", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) return;
            try
            {
                // 软删除: 员工登录只认 empleado.Bloqueado=0, 没有真正 DELETE 这条路
                // (DELETE 还会把他的历史销售记录孤立掉)。
                Db.Exec("UPDATE empleado SET Bloqueado=1 WHERE EmpleadoID=" + e.Id);
                // Records the deletion in the audit log under Program.AdminId.
                AuditLog.Save(new AuditRec { Tipo = "删除员工", Detalle = "ID " + e.Id + ": " + e.Name,
                    EmpId = Program.AdminId, EmpName = "", CajeroId = Program.AdminId, CajeroName = "", Fuente = "manual", Fecha = DateTime.Now });
                // The reload drops the now-blocked employee, because LoadAll filters on
                // Bloqueado=0. e was captured earlier, so its name is still available for the
                // message.
                LoadAll();
                lblMsg.ForeColor = Color.FromArgb(30, 126, 70);
                lblMsg.Text = "已删除员工 " + e.Name;
            }
            catch (Exception ex) { lblMsg.Text = "删除失败: " + ex.Message; }
        }

        private void ShowEmp(int i)
        {
            if (i < 0 || i >= emps.Count) return;
            Stash();
            cur = i;
            var e = emps[i];
            int n = 0; for (int k = 0; k < HipPerm.COUNT; k++) n += e.V[k];
            // A failure while checking master status is treated as not master.
            bool master = false; try { master = BackupDb.IsMaster(e.Id); } catch { }
            bool isAdmEmp = (e.Clase == 1);
            // The master's header always reads all permissions, whatever the stored flags say.
            if (master) n = HipPerm.COUNT;
            lblWho.Text = "当前员工:  " + e.Name + "    (ID " + e.Id + " · Clase " + e.Clase + " · 已开 " + n + " / " + HipPerm.COUNT + " 项)"
                + (master ? "    ★ 主管理员 — 恒有全部权限 (无需配置)" : (e.Exists ? "" : "    ★ 尚未配置, 显示的是按角色给的默认值"))
                + (isAdmEmp && !isMaster ? "    ★ 管理员的行 — 只有初始管理员能改" : "");
            for (int k = 0; k < HipPerm.COUNT; k++)
            {
                // A toggle is read-only when the shown employee is the master, or when a
                // non-master viewer is looking at a Clase 1 employee. For a non-master viewer,
                // BackupRestore, VerCosto, VerVentas, VentaGlobal and AdvAdmin are also read-only
                // for every employee.
                bool ro = master || (!isMaster && isAdmEmp)
                          || (!isMaster && (HipPerm.KEYS[k] == "BackupRestore" || HipPerm.KEYS[k] == "VerCosto"
                              || HipPerm.KEYS[k] == "VerVentas" || HipPerm.KEYS[k] == "VentaGlobal" || HipPerm.KEYS[k] == "AdvAdmin"));
                toggles[k].SetReadOnly(ro);
                // The master's toggles always display as on.
                toggles[k].Set(master || e.V[k] == 1);
            }
        }

        /// <summary>
        /// Copies the toggles back into the current employee's values. It does nothing when no
        /// employee is shown.
        /// </summary>
        private void Stash()
        {
            if (cur < 0 || cur >= emps.Count) return;
            for (int i = 0; i < HipPerm.COUNT; i++)
                if (!toggles[i].ReadOnlyCell) emps[cur].V[i] = toggles[i].Value ? 1 : 0;
        }

        /// <summary>普通员工 / 主管 / 管理员</summary>
        private void SetTier(int tier)
        {
            // Every preset starts from all off. Then six basic sales permissions are turned on,
            // tier 1 adds wholesale, price editing, orders and daily data, and tier 2 turns every
            // editable toggle on. Read-only toggles keep their state throughout.
            SetAll(false);
            SetPerm("PDA", true); SetPerm("Descuento", true); SetPerm("Devolucion", true);
            SetPerm("CambioCantidad", true); SetPerm("BorrarLinea", true); SetPerm("VaciarCarrito", true);
            if (tier >= 1)
            {
                SetPerm("Mayoreo", true); SetPerm("EditarPrecio", true); SetPerm("Ordenes", true); SetPerm("DatosDia", true);
            }
            if (tier >= 2) SetAll(true);
        }
        private void SetPerm(string key, bool on)
        {
            // An unknown key gives -1 and is ignored.
            int i = Array.IndexOf(HipPerm.KEYS, key);
            if (i >= 0 && i < toggles.Count && !toggles[i].ReadOnlyCell) toggles[i].Set(on);
        }
        private void SetAll(bool v)
        {
            for (int i = 0; i < HipPerm.COUNT; i++)
                if (!toggles[i].ReadOnlyCell) toggles[i].Set(v);
        }

        private void SaveAll()
        {
            try
            {
                // Captures the current employee's on-screen edits, which have not been stashed
                // until a selection change.
                Stash();
                // 「数据库备份」只有主管理员能设置；其它管理员保存时按原值原样写回, 界面上改的那点被忽略
                if (!isMaster)
                {
                    // For a non-master viewer, stored BackupRestore values are reloaded, keyed by
                    // employee id. Employees with no stored row keep their in-memory value.
                    var orig = new Dictionary<int, int>();
                    foreach (var r in Db.Rows("SELECT CONVERT(EmpleadoID,CHAR), CONVERT(BackupRestore,CHAR) FROM hiperpos_permiso", 2))
                    {
                        int id = 0, v = 0; int.TryParse(r[0], out id); int.TryParse(r[1], out v); orig[id] = v;
                    }
                    foreach (var e in emps) { int v; if (orig.TryGetValue(e.Id, out v)) e.V[19] = v; }
                }
                // In dry-run mode nothing is written to the database and Exists flags stay
                // unchanged; only the message and Program.DryRunInfo are set.
                if (Program.DryRun)
                {
                    Program.DryRunInfo = "PermForm.SaveAll (dry-run, 未写库): " + emps.Count + " 名员工";
                    lblMsg.ForeColor = Color.FromArgb(200, 130, 20); lblMsg.Text = "演练模式: 未写库 (" + emps.Count + " 名员工)"; return;
                }
                using (var conn = Db.Open())
                using (var tx = conn.BeginTransaction())
                {
                    string cols = "EmpleadoID"; string marks = "?";
                    // Column order follows HipPerm.KEYS, so V[i] goes to KEYS[i]. With EmpleadoID
                    // first there are COUNT + 1 placeholders in all.
                    for (int i = 0; i < HipPerm.COUNT; i++) { cols += ", " + HipPerm.KEYS[i]; marks += ",?"; }
                    foreach (var e in emps)
                    {
                        var args = new object[HipPerm.COUNT + 1];
                        args[0] = e.Id;
                        for (int i = 0; i < HipPerm.COUNT; i++) args[i + 1] = e.V[i];
                        // REPLACE rewrites the whole row for every listed employee, whether or not
                        // it existed, so all columns must carry real values.
                        Db.Exec(conn, tx, "REPLACE INTO hiperpos_permiso (" + cols + ") VALUES (" + marks + ")", args);
                    }
                    // All rows commit together. If any REPLACE throws, the transaction is disposed
                    // without Commit and the catch below reports the failure.
                    tx.Commit();
                }
                for (int r = 0; r < emps.Count; r++)
                {
                    // Every listed employee now has a stored row, so ShowEmp stops labelling them
                    // as showing default values. The grid counts are refreshed by row index.
                    emps[r].Exists = true;
                    int n = 0; for (int k = 0; k < HipPerm.COUNT; k++) n += emps[r].V[k];
                    dgvEmp.Rows[r].Cells[2].Value = n + " / " + HipPerm.COUNT;
                }
                lblMsg.ForeColor = Color.FromArgb(30, 126, 70);
                lblMsg.Text = "已保存 " + emps.Count + " 名员工的权限";
            }
            catch (Exception ex)
            {
                lblMsg.ForeColor = Color.FromArgb(192, 57, 43);
                lblMsg.Text = "保存失败 (已回滚): " + ex.Message;
            }
        }
    }
}
