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
        // 改过的格子: 行 -> 列号 (只写改过的列)
        readonly Dictionary<DataGridViewRow, HashSet<int>> dirty = new Dictionary<DataGridViewRow, HashSet<int>>();

        public CatalogEditForm(string title, string table, string keyCol)
        {
            this.table = table; this.keyCol = keyCol;
            Text = Lang.Tr(title);
            ClientSize = new Size(1000, 640);
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Microsoft YaHei", 10.5f);
            dgv = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, BackgroundColor = Color.White, SelectionMode = DataGridViewSelectionMode.CellSelect, MultiSelect = false };
            dgv.CellValueChanged += (s, e) => { if (e.RowIndex < 0) return; var r = dgv.Rows[e.RowIndex]; if (!dirty.ContainsKey(r)) dirty[r] = new HashSet<int>(); dirty[r].Add(e.ColumnIndex); };
            Controls.Add(dgv);
            var pb = new Panel { Dock = DockStyle.Bottom, Height = 76 };
            Controls.Add(pb);
            Controls.Add(new Label { Text = Lang.Tr(title), Dock = DockStyle.Top, Height = 44, Padding = new Padding(10, 6, 0, 0), Font = new Font("Microsoft YaHei", 15f, FontStyle.Bold) });
            lblMsg = new Label { Left = 16, Top = 4, Width = 960, Height = 26, ForeColor = Color.FromArgb(91, 102, 118) };
            pb.Controls.Add(lblMsg);
            int x = 16;
            foreach (var bt in new[] { "新增", "保存", "删除", "刷新", "关闭" })
            {
                var b = new Button { Text = Lang.Tr(bt), Left = x, Top = 32, Width = 110, Height = 36, FlatStyle = FlatStyle.Flat };
                string k = bt;
                b.Click += (s, e) => { if (k == "新增") AddRow(); else if (k == "保存") SaveRows(); else if (k == "删除") DelRow(); else if (k == "刷新") LoadRows(); else Close(); };
                if (k == "保存") { b.BackColor = Color.FromArgb(30, 126, 70); b.ForeColor = Color.White; }
                pb.Controls.Add(b); x += 120;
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
                    if (Convert.ToString(r.Cells[keyCol].Value) == id && dgv.Columns.Count > 1) { dgv.Focus(); dgv.CurrentCell = r.Cells[dgv.Columns[keyCol].Index == 0 ? 1 : 0]; dgv.BeginEdit(true); }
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
                    foreach (var kv in dirty)
                    {
                        var sets = new List<string>(); var vals = new List<object>();
                        foreach (int ci in kv.Value)
                        {
                            var col = dgv.Columns[ci];
                            if (col.Name == keyCol) continue;
                            string v = Convert.ToString(kv.Key.Cells[ci].Value);
                            sets.Add("`" + col.Name + "`=?");
                            // 非文本列清空 = NULL
                            vals.Add(v == "" && (Type)col.Tag != typeof(string) ? null : v);
                        }
                        if (sets.Count == 0) continue;
                        vals.Add(Convert.ToString(kv.Key.Cells[keyCol].Value));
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
