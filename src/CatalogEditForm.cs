using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace FenlaLor
{
    // 通用表格编辑 (如 供应商管理: proveedor / EmpresaID): 新增、修改、删除。
    // 主键列没有自增, 新增行由本窗口取 MAX+1 作编号。
    internal class CatalogEditForm : Form
    {
        readonly string table, keyCol;
        DataGridView dgv; Label lblMsg;
        readonly HashSet<DataGridViewRow> dirty = new HashSet<DataGridViewRow>();

        public CatalogEditForm(string title, string table, string keyCol)
        {
            this.table = table; this.keyCol = keyCol;
            Text = Lang.Tr(title);
            ClientSize = new Size(1000, 640);
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Microsoft YaHei", 10.5f);
            Controls.Add(new Label { Text = Lang.Tr(title), Left = 16, Top = 10, Width = 600, Height = 32, Font = new Font("Microsoft YaHei", 15f, FontStyle.Bold) });
            dgv = new DataGridView { Left = 16, Top = 50, Width = 968, Height = 500, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, BackgroundColor = Color.White, SelectionMode = DataGridViewSelectionMode.CellSelect, MultiSelect = false };
            dgv.CellValueChanged += (s, e) => { if (e.RowIndex >= 0) dirty.Add(dgv.Rows[e.RowIndex]); };
            Controls.Add(dgv);
            lblMsg = new Label { Left = 16, Top = 556, Width = 968, Height = 24, ForeColor = Color.FromArgb(91, 102, 118) };
            Controls.Add(lblMsg);
            int x = 16;
            foreach (var bt in new[] { "新增", "保存", "删除", "刷新", "关闭" })
            {
                var b = new Button { Text = Lang.Tr(bt), Left = x, Top = 588, Width = 110, Height = 36, FlatStyle = FlatStyle.Flat };
                string k = bt;
                b.Click += (s, e) => { if (k == "新增") AddRow(); else if (k == "保存") SaveRows(); else if (k == "删除") DelRow(); else if (k == "刷新") LoadRows(); else Close(); };
                if (k == "保存") { b.BackColor = Color.FromArgb(30, 126, 70); b.ForeColor = Color.White; }
                Controls.Add(b); x += 120;
            }
            KeyPreview = true;
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; Close(); } };
            Shown += (s, e) => LoadRows();
            Fit.Enable(this);
        }

        void LoadRows()
        {
            try
            {
                dgv.Rows.Clear(); dgv.Columns.Clear(); dirty.Clear();
                using (var c = Db.Open())
                using (var cmd = new OdbcCommand("SELECT * FROM `" + table + "` ORDER BY `" + keyCol + "`", c))
                using (var r = cmd.ExecuteReader())
                {
                    for (int i = 0; i < r.FieldCount; i++)
                    {
                        int col = dgv.Columns.Add(r.GetName(i), r.GetName(i));
                        dgv.Columns[col].ReadOnly = r.GetName(i) == keyCol;
                        dgv.Columns[col].Tag = r.GetFieldType(i);
                    }
                    while (r.Read())
                    {
                        var v = new object[r.FieldCount];
                        for (int i = 0; i < v.Length; i++) v[i] = r.IsDBNull(i) ? "" : Convert.ToString(r.GetValue(i), CultureInfo.InvariantCulture);
                        dgv.Rows.Add(v);
                    }
                }
                dirty.Clear();
                lblMsg.Text = Lang.Tr("共 ") + dgv.Rows.Count + Lang.Tr(" 条");
            }
            catch (Exception ex) { lblMsg.Text = Lang.Tr("加载失败: ") + ex.Message; }
        }

        // 新增: 编号 = 现有最大编号 + 1, 先写一行空记录, 再在表格里填写
        void AddRow()
        {
            SaveRows();
            try
            {
                string id;
                using (var c = Db.Open())
                {
                    id = Db.TxText(c, null, "SELECT CONVERT(COALESCE(MAX(`" + keyCol + "`),0)+1,CHAR) FROM `" + table + "`");
                    Db.Exec(c, null, "INSERT INTO `" + table + "` (`" + keyCol + "`) VALUES (?)", id);
                }
                LoadRows();
                foreach (DataGridViewRow r in dgv.Rows)
                    if (Convert.ToString(r.Cells[keyCol].Value) == id && dgv.Columns.Count > 1) { dgv.CurrentCell = r.Cells[dgv.Columns[keyCol].Index == 0 ? 1 : 0]; dgv.BeginEdit(true); }
                lblMsg.Text = Lang.Tr("已新增 ") + id;
            }
            catch (Exception ex) { lblMsg.Text = Lang.Tr("新增失败: ") + ex.Message; }
        }

        void SaveRows()
        {
            dgv.EndEdit();
            if (dirty.Count == 0) return;
            try
            {
                int n = 0;
                using (var c = Db.Open())
                    foreach (var r in dirty)
                    {
                        var sets = new List<string>(); var vals = new List<object>();
                        foreach (DataGridViewColumn col in dgv.Columns)
                        {
                            if (col.Name == keyCol) continue;
                            string v = Convert.ToString(r.Cells[col.Index].Value);
                            // 非文本列留空的不写 (保持原值)
                            if (v == "" && (Type)col.Tag != typeof(string)) continue;
                            sets.Add("`" + col.Name + "`=?"); vals.Add(v);
                        }
                        vals.Add(Convert.ToString(r.Cells[keyCol].Value));
                        n += Db.Exec(c, null, "UPDATE `" + table + "` SET " + string.Join(",", sets.ToArray()) + " WHERE `" + keyCol + "`=?", vals.ToArray());
                    }
                dirty.Clear();
                lblMsg.Text = Lang.Tr("已保存 ") + n;
            }
            catch (Exception ex) { lblMsg.Text = Lang.Tr("保存失败: ") + ex.Message; }
        }

        void DelRow()
        {
            if (dgv.CurrentRow == null) return;
            string id = Convert.ToString(dgv.CurrentRow.Cells[keyCol].Value);
            if (MessageBox.Show(this, Lang.Tr("确认删除 ") + id + " ?", Lang.Tr("确认"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            try
            {
                SaveRows();
                using (var c = Db.Open()) Db.Exec(c, null, "DELETE FROM `" + table + "` WHERE `" + keyCol + "`=?", id);
                LoadRows();
            }
            catch (Exception ex) { lblMsg.Text = Lang.Tr("删除失败: ") + ex.Message; }
        }
    }
}
