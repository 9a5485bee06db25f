// 选择会员（结账时用）
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace FenlaLor
{
    /// <summary>
    /// Lets a cashier search members and return one through Picked, and holds the add/edit dialog
    /// that the customer screen also uses. The picker has three outcomes: OK with a member, OK with
    /// Picked null when the member is dropped, or Cancel. Pick maps the current row back to items
    /// and re-reads that member. The new-member button can be gated by Auth, and a successful save
    /// becomes the pick. The edit dialog builds a Member from its fields, keeps the source's
    /// counters and exposes the stored result in Saved.
    /// </summary>
    internal class MemberPickForm : Form
    {
        /// <summary>
        /// After OK, a null value means the member was dropped on purpose, so callers must check
        /// DialogResult before reading this.
        /// </summary>
        public Member Picked;                 // 结果
        public Func<string, bool> Auth;        // 非 null 时，【新会员】按钮需要先通过授权（返回 true=放行）
        TextBox txtQ; DataGridView dgv;
        /// <summary>
        /// This list is filled in the same order as the grid rows, so Pick can index it with the
        /// current row.
        /// </summary>
        List<Member> items = new List<Member>();

        public MemberPickForm(Func<string, bool> auth = null)
        {
            Auth = auth;
            Text = Lang.T("选择会员") + " / Cliente"; StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(720, 520); FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            Font = new Font("Microsoft YaHei", 11f); KeyPreview = true;

            var lb = new Label { Text = Lang.T("卡号 / 姓名 / 电话"), Location = new Point(16, 14), Size = new Size(300, 24) }; Controls.Add(lb);
            txtQ = new TextBox { Font = new Font("Microsoft YaHei", 14f), Location = new Point(16, 40), Size = new Size(480, 34) };
            txtQ.KeyDown += (s, e) =>
            {
                // Enter runs the search. Down moves focus into the grid only when it has rows, so
                // the arrow keys then move the selection there.
                if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Reload(); }
                else if (e.KeyCode == Keys.Down && dgv.Rows.Count > 0) { dgv.Focus(); }
            };
            Controls.Add(txtQ);
            var btnQ = new Button { Text = Lang.T("搜索"), Location = new Point(504, 40), Size = new Size(90, 34) };
            btnQ.Click += (a, b) => Reload();
            Controls.Add(btnQ);
            // +新会员：方便收银时直接现场开一个（不用先退出结账）
            var btnNew = new Button { Text = Lang.T("新会员"), Location = new Point(602, 40), Size = new Size(102, 34) };
            btnNew.Click += (a, b) =>
            {
                // Auth receives "Cliente", and when it returns false nothing opens.
                if (Auth != null && !Auth("Cliente")) return;   // 需要授权
                var edit = new MemberEditForm(null);
                // A saved new member becomes the pick right away and the picker closes with OK. A
                // cancelled or failed edit leaves Saved null, so the picker stays open.
                if (edit.ShowDialog(this) == DialogResult.OK && edit.Saved != null) { Picked = edit.Saved; DialogResult = DialogResult.OK; Close(); }
            };
            Controls.Add(btnNew);

            dgv = new DataGridView { Location = new Point(16, 86), Size = new Size(688, 360),
                AllowUserToAddRows = false, AllowUserToDeleteRows = false, ReadOnly = true, MultiSelect = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect, RowHeadersVisible = false, BackgroundColor = Color.White,
                Font = new Font("Microsoft YaHei", 11f) };
            dgv.RowTemplate.Height = 34; dgv.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            // These five columns match, in order, the five values each row gets in Reload.
            Col(dgv, Lang.T("卡号"), 22); Col(dgv, Lang.T("姓名"), 34); Col(dgv, Lang.T("电话"), 22); Col(dgv, Lang.T("等级"), 12); Col(dgv, Lang.T("积分"), 12);
            dgv.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) Pick(); };
            Controls.Add(dgv);

            var btnPick = new Button { Text = Lang.T("选择") + " (Enter)", Location = new Point(16, 460), Size = new Size(300, 44), BackColor = Color.FromArgb(30, 126, 70), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Microsoft YaHei", 12f, FontStyle.Bold) };
            btnPick.Click += (a, b) => Pick();
            Controls.Add(btnPick);
            var btnNone = new Button { Text = Lang.T("放弃会员"), Location = new Point(324, 460), Size = new Size(180, 44), FlatStyle = FlatStyle.Flat };
            // OK with Picked null tells the caller to go on without a member, which is different
            // from Cancel.
            btnNone.Click += (a, b) => { Picked = null; DialogResult = DialogResult.OK; Close(); };
            Controls.Add(btnNone);
            var btnCancel = new Button { Text = Lang.T("取消 (Esc)"), Location = new Point(512, 460), Size = new Size(192, 44), FlatStyle = FlatStyle.Flat };
            btnCancel.Click += (a, b) => { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(btnCancel);
            // With KeyPreview set, the form sees keys before the focused control. Escape cancels
            // from anywhere, and Enter picks only while the grid has focus, so Enter in the search
            // box still searches.
            KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; DialogResult = DialogResult.Cancel; Close(); }
                else if (e.KeyCode == Keys.Enter && dgv.Focused) { e.SuppressKeyPress = true; Pick(); }
            };
            // The first search runs when the dialog is shown, not in the constructor, and then
            // focus goes to the search box for typing.
            Shown += (a, b) => { Reload(); txtQ.Focus(); };
            Fit.Enable(this);   // 96/120DPI 触摸屏 / 1366x768 轻薄本自适应
        }

        static void Col(DataGridView g, string head, int fill) { g.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = head, FillWeight = fill, SortMode = DataGridViewColumnSortMode.NotSortable }); }

        void Reload()
        {
            items = Mbr.Search(txtQ.Text, 500);
            dgv.Rows.Clear();
            foreach (var m in items) dgv.Rows.Add(m.Card, m.Name, m.Tel, Mbr.LevelName(m.Nivel), m.Puntos.ToString());
            // Highlights the first result after each search so a match is visibly marked.
            if (dgv.Rows.Count > 0) dgv.Rows[0].Selected = true;
        }
        void Pick()
        {
            if (dgv.CurrentRow == null) return;
            int i = dgv.CurrentRow.Index;
            if (i < 0 || i >= items.Count) return;
            // Prefers a freshly read record, and falls back to the row from the last search when
            // Mbr.Get returns null.
            Picked = Mbr.Get(items[i].Id) ?? items[i];
            DialogResult = DialogResult.OK; Close();
        }
    }

    // 新增 / 编辑会员
    internal class MemberEditForm : Form
    {
        /// <summary>
        /// This is set only after a successful save. It holds the stored row when Mbr.Get finds it,
        /// otherwise the Member built from the fields.
        /// </summary>
        public Member Saved;
        /// <summary>
        /// This is the member being edited, or null in add mode. It supplies the Id and the
        /// counters that this form does not edit.
        /// </summary>
        readonly Member _src;
        TextBox txtCard, txtName, txtTel, txtNota, txtDesc;
        DateTimePicker dtp;
        CheckBox ckCumple, ckActivo;
        ComboBox cbNivel;

        public MemberEditForm(Member m)
        {
            _src = m;
            Text = (m == null ? "新增会员" : "编辑会员") + "  -  QuaneVio";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(520, 470); FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            Font = new Font("Microsoft YaHei", 11f);

            int y = 18;
            txtCard = Field("卡号 (留空自动生成)", ref y);
            txtCard.Text = m != null ? m.Card : ""; 
            txtName = Field("姓名 *", ref y);
            txtName.Text = m != null ? m.Name : ""; 
            txtTel = Field("电话", ref y);
            txtTel.Text = m != null ? m.Tel : ""; 

            var lb2 = new Label { Text = "生日", Location = new Point(18, y + 2), Size = new Size(130, 26) }; Controls.Add(lb2);
            ckCumple = new CheckBox { Text = "有", Location = new Point(150, y), Size = new Size(50, 26) }; Controls.Add(ckCumple);
            dtp = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd", Location = new Point(206, y), Size = new Size(150, 26) };
            Controls.Add(dtp);
            // A stored birthday that does not parse still ticks 有 and leaves the picker at its
            // initial value. Save writes the picker's value whenever 有 is ticked.
            if (m != null && m.Cumple.Trim().Length > 0) { DateTime d; if (DateTime.TryParse(m.Cumple, out d)) dtp.Value = d; ckCumple.Checked = true; }
            y += 40;

            var lb3 = new Label { Text = "等级", Location = new Point(18, y + 2), Size = new Size(130, 26) }; Controls.Add(lb3);
            cbNivel = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(150, y), Size = new Size(150, 26) };
            cbNivel.Items.AddRange(new object[] { "0 普通", "1 银卡", "2 金卡", "3 VIP" });
            // Levels outside 0 to 3 are clamped to the four entries, so 5 shows as 3 VIP and -1 as
            // 0 普通. Save stores the index, which means saving writes the clamped level.
            cbNivel.SelectedIndex = m != null ? Math.Max(0, Math.Min(3, m.Nivel)) : 0;
            Controls.Add(cbNivel);
            y += 40;

            txtDesc = Field("会员折扣 %", ref y);
            txtDesc.Text = m != null ? m.Descuento.ToString("0.##") : "0"; 
            txtNota = Field("备注", ref y);
            txtNota.Text = m != null ? m.Nota : ""; 
            ckActivo = new CheckBox { Text = "启用", Location = new Point(150, y), Size = new Size(120, 26) };
            // New members start out enabled.
            ckActivo.Checked = m == null || m.Activo;
            Controls.Add(ckActivo);
            y += 40;

            // The counters are shown read-only only in edit mode. y moves down 34 so the buttons
            // sit below them.
            if (m != null)
            {
                var info = new Label { Text = "当前积分: " + m.Puntos + "   累计消费: " + Util.Money(m.TotalCompras) + "   到店: " + m.Visitas + " 次", Location = new Point(18, y), Size = new Size(480, 24), ForeColor = Color.FromArgb(100, 116, 139) };
                Controls.Add(info); y += 34;
            }

            var btnSave = new Button { Text = "保存", Location = new Point(18, y + 6), Size = new Size(300, 44), BackColor = Color.FromArgb(30, 126, 70), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Microsoft YaHei", 12f, FontStyle.Bold) };
            btnSave.Click += (a, b) => Save(); Controls.Add(btnSave);
            var btnCancel = new Button { Text = "取消 (Esc)", Location = new Point(326, y + 6), Size = new Size(176, 44), FlatStyle = FlatStyle.Flat };
            btnCancel.Click += (a, b) => { DialogResult = DialogResult.Cancel; Close(); }; Controls.Add(btnCancel);
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); } };
            Fit.Enable(this);   // 96/120DPI 触摸屏 / 1366x768 轻薄本自适应
        }

        /// <summary>
        /// Adds a caption and a text box at row y and then moves y down 40, so the order of calls
        /// sets the vertical layout.
        /// </summary>
        TextBox Field(string cap, ref int y)
        {
            var lb = new Label { Text = cap, Location = new Point(18, y + 2), Size = new Size(130, 26) }; Controls.Add(lb);
            var t = new TextBox { Font = new Font("Microsoft YaHei", 12f), Location = new Point(150, y), Size = new Size(340, 30) };
            Controls.Add(t); y += 40; return t;
        }

        void Save()
        {
            if (txtName.Text.Trim().Length == 0) { MessageBox.Show("请填姓名"); txtName.Focus(); return; }
            var nm = new Member();
            // An Id of 0 marks a new record.
            nm.Id = _src != null ? _src.Id : 0;
            nm.Card = txtCard.Text.Trim();
            nm.Name = txtName.Text.Trim();
            nm.Tel = txtTel.Text.Trim();
            // The birthday is stored as yyyy-MM-dd text, or as an empty string when 有 is unticked.
            nm.Cumple = ckCumple.Checked ? dtp.Value.ToString("yyyy-MM-dd") : "";
            nm.Nivel = cbNivel.SelectedIndex;
            nm.Descuento = Util.ParseDec(txtDesc.Text, 0);
            nm.Nota = txtNota.Text.Trim();
            nm.Activo = ckActivo.Checked;
            // Points, spending and visits are copied from the source so an edit cannot overwrite
            // them. In add mode they keep Member's defaults.
            if (_src != null) { nm.Puntos = _src.Puntos; nm.TotalCompras = _src.TotalCompras; nm.Visitas = _src.Visitas; }
            string err;
            long id = Mbr.Save(nm, out err);
            // An id of 0 or less means failure, with the message in err. The dialog stays open so
            // the user can correct the fields.
            if (id <= 0) { MessageBox.Show("保存失败:\r\n" + err); return; }
            var row = Mbr.Get(id);
            Saved = row != null ? row : nm;
            DialogResult = DialogResult.OK; Close();
        }
    }
}
