// 客户管理（会员维护 + 积分调整 + 积分明细）
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace FenlaLor
{
    /// <summary>
    /// Shows the customer list in a grid and sends each toolbar action for the selected customer to
    /// a dialog. Reload queries Mbr.Search with the search box text, refills the grid from the
    /// returned list and totals points and spending into the summary label. The items list and the
    /// grid rows stay in the same order, and Sel relies on that to map the current row back to a
    /// member. Adding, editing or adjusting points reloads after the dialog returns OK, and
    /// toggling the active flag always reloads.
    /// </summary>
    internal class MemberForm : Form
    {
        /// <summary>
        /// The operator passed in here is handed on to the points adjustment dialog and is not used
        /// anywhere else in this form.
        /// </summary>
        readonly Cashier admin;
        TextBox txtQ; DataGridView dgv; Label lblSum;
        /// <summary>
        /// These are the members from the last Reload. Grid row i matches items[i] because only
        /// Reload adds rows, in list order, and no column can be sorted.
        /// </summary>
        List<Member> items = new List<Member>();

        public MemberForm(Cashier c)
        {
            admin = c;
            Text = "客户管理"; Dock = DockStyle.Fill; Font = new Font("Microsoft YaHei", 10f); BackColor = Color.FromArgb(240, 242, 245);

            var bar = new Panel { Dock = DockStyle.Top, Height = 120, BackColor = Color.White }; Controls.Add(bar);
            var ti = new Label { Text = "客户 / 会员 (积分制度)", Font = new Font("Microsoft YaHei", 14f, FontStyle.Bold), Location = new Point(16, 12), Size = new Size(500, 28), ForeColor = Color.FromArgb(30, 41, 59) };
            bar.Controls.Add(ti);

            txtQ = new TextBox { Font = new Font("Microsoft YaHei", 12f), Location = new Point(16, 52), Size = new Size(320, 30) };
            txtQ.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Reload(); } };
            bar.Controls.Add(txtQ);
            var bSearch = Tb(bar, "搜索", 344, 52, 88); bSearch.Click += (a, b) => Reload();
            var bNew = Tb(bar, "新增会员", 440, 52, 120); bNew.BackColor = Color.FromArgb(30, 126, 70); bNew.ForeColor = Color.White; bNew.Click += (a, b) => NewMember();
            var bEdit = Tb(bar, "编辑", 568, 52, 88); bEdit.Click += (a, b) => EditMember();
            var bTog = Tb(bar, "停用/启用", 664, 52, 120); bTog.Click += (a, b) => ToggleActive();
            var bAdj = Tb(bar, "调整积分", 792, 52, 110); bAdj.Click += (a, b) => AdjustPoints();
            var bLed = Tb(bar, "积分明细", 910, 52, 110); bLed.Click += (a, b) => ShowLedger();
            var bRef = Tb(bar, "刷新", 1028, 52, 88); bRef.Click += (a, b) => Reload();

            lblSum = new Label { Location = new Point(16, 92), Size = new Size(1000, 22), ForeColor = Color.FromArgb(100, 116, 139), Text = "" };
            bar.Controls.Add(lblSum);

            dgv = new DataGridView { Dock = DockStyle.Fill,
                AllowUserToAddRows = false, AllowUserToDeleteRows = false, ReadOnly = true, MultiSelect = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect, RowHeadersVisible = false, BackgroundColor = Color.White,
                Font = new Font("Microsoft YaHei", 11f) };
            dgv.RowTemplate.Height = 34; dgv.ColumnHeadersHeight = 40;
            dgv.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            // There are twelve columns, and their order must match the twelve values each row gets
            // in Reload. The numbers are fill weights, so 姓名 at 22 is drawn a little over twice as
            // wide as 积分 at 10.
            C(dgv, "编号", 6); C(dgv, "卡号", 14); C(dgv, "姓名", 22); C(dgv, "电话", 14); C(dgv, "生日", 12);
            C(dgv, "等级", 9); C(dgv, "积分", 10); C(dgv, "累计消费", 14); C(dgv, "到店", 8); C(dgv, "折扣", 8); C(dgv, "状态", 8); C(dgv, "备注", 20);
            dgv.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) EditMember(); };
            // Docked controls are laid out from back to front, so bringing the Fill grid to the
            // front makes it take only the space left below the Top bar.
            Controls.Add(dgv); dgv.BringToFront();

            Reload();
        }

        static Button Tb(Control p, string t, int x, int y, int w)
        {
            var b = new Button { Text = t, Location = new Point(x, y), Size = new Size(w, 30), FlatStyle = FlatStyle.Flat, Font = new Font("Microsoft YaHei", 10f) };
            p.Controls.Add(b); return b;
        }
        static void C(DataGridView g, string head, int fill) { g.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = head, FillWeight = fill, SortMode = DataGridViewColumnSortMode.NotSortable }); }

        void Reload()
        {
            items = Mbr.Search(txtQ.Text, 1000);
            dgv.Rows.Clear();
            // These are running totals over every loaded member. For two members with 120 and 30
            // points, the label shows 积分合计 150.
            int pt = 0; decimal tot = 0;
            foreach (var m in items)
            {
                pt += m.Puntos; tot += m.TotalCompras;
                dgv.Rows.Add(m.Id, m.Card, m.Name, m.Tel, m.Cumple, Mbr.LevelName(m.Nivel), m.Puntos, Util.Money(m.TotalCompras), m.Visitas, m.Descuento.ToString("0.##"), m.Activo ? "启用" : "停用", m.Nota);
            }
            lblSum.Text = "共 " + items.Count + " 位客户   积分合计 " + pt + "   累计消费合计 " + Util.Money(tot);
        }

        /// <summary>
        /// Re-reads the selected member through Mbr.Get so dialogs get current values, not the copy
        /// from the last Reload. Returns null when no row is current or the index is outside items.
        /// </summary>
        Member Sel()
        {
            if (dgv.CurrentRow == null) return null;
            int i = dgv.CurrentRow.Index;
            if (i < 0 || i >= items.Count) return null;
            return Mbr.Get(items[i].Id);
        }

        void NewMember()
        {
            var f = new MemberEditForm(null);
            if (f.ShowDialog(this) == DialogResult.OK) Reload();
        }
        void EditMember()
        {
            var m = Sel(); if (m == null) { MessageBox.Show("请先选一位客户"); return; }
            var f = new MemberEditForm(m);
            if (f.ShowDialog(this) == DialogResult.OK) Reload();
        }
        void ToggleActive()
        {
            var m = Sel(); if (m == null) { MessageBox.Show("请先选一位客户"); return; }
            // Sets the stored flag to the opposite of the freshly read value, then reloads so the
            // 状态 column updates.
            string err; Mbr.SetActive(m.Id, !m.Activo, out err); Reload();
        }
        void AdjustPoints()
        {
            var m = Sel(); if (m == null) { MessageBox.Show("请先选一位客户"); return; }
            // The using block disposes the dialog once it closes, and the list reloads only when
            // it returns OK.
            using (var f = new PointsAdjustForm(m, admin))
            {
                if (f.ShowDialog(this) == DialogResult.OK) Reload();
            }
        }
        void ShowLedger()
        {
            var m = Sel(); if (m == null) { MessageBox.Show("请先选一位客户"); return; }
            using (var f = new MemberLedgerForm(m))
                f.ShowDialog(this);
        }
    }
}
