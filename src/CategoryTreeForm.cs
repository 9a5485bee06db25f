using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace FenlaLor
{
    // 商品类别树 (articuloclase: ClaseID / PadreID / NombreES / NombreCN): 新增、改名、移动、删除
    internal class CategoryTreeForm : Form
    {
        TreeView tv; TextBox tbEs, tbCn; ComboBox cboPadre; Label lblMsg, lblId;
        bool isNew;
        readonly Dictionary<string, string> padre = new Dictionary<string, string>();

        public CategoryTreeForm()
        {
            Text = Lang.Tr("类别管理");
            ClientSize = new Size(900, 620);
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Microsoft YaHei", 10.5f);
            tv = new TreeView { Dock = DockStyle.Fill, HideSelection = false };
            tv.AfterSelect += (s, e) => ShowSel();
            Controls.Add(tv);
            var pr = new Panel { Dock = DockStyle.Right, Width = 410 }; Controls.Add(pr);
            Controls.Add(new Label { Text = Lang.Tr("类别管理"), Dock = DockStyle.Top, Height = 44, Padding = new Padding(10, 6, 0, 0), Font = new Font("Microsoft YaHei", 15f, FontStyle.Bold) });
            lblId = new Label { Left = 20, Top = 14, Width = 380, Height = 24, Font = new Font("Microsoft YaHei", 11f, FontStyle.Bold) };
            pr.Controls.Add(lblId);
            pr.Controls.Add(new Label { Text = Lang.Tr("西文名"), Left = 20, Top = 54, Width = 80, Height = 26 });
            tbEs = new TextBox { Left = 110, Top = 50, Width = 290 }; pr.Controls.Add(tbEs);
            pr.Controls.Add(new Label { Text = Lang.Tr("中文名"), Left = 20, Top = 94, Width = 80, Height = 26 });
            tbCn = new TextBox { Left = 110, Top = 90, Width = 290 }; pr.Controls.Add(tbCn);
            pr.Controls.Add(new Label { Text = Lang.Tr("上级"), Left = 20, Top = 134, Width = 80, Height = 26 });
            cboPadre = new ComboBox { Left = 110, Top = 130, Width = 290, DropDownStyle = ComboBoxStyle.DropDownList }; pr.Controls.Add(cboPadre);
            var bNew = new Button { Text = Lang.Tr("新增子类"), Left = 20, Top = 180, Width = 120, Height = 36, FlatStyle = FlatStyle.Flat };
            bNew.Click += (s, e) => NewUnder(); pr.Controls.Add(bNew);
            var bSave = new Button { Text = Lang.Tr("保存"), Left = 150, Top = 180, Width = 120, Height = 36, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(30, 126, 70), ForeColor = Color.White };
            bSave.Click += (s, e) => Save(); pr.Controls.Add(bSave);
            var bDel = new Button { Text = Lang.Tr("删除"), Left = 280, Top = 180, Width = 120, Height = 36, FlatStyle = FlatStyle.Flat };
            bDel.Click += (s, e) => Del(); pr.Controls.Add(bDel);
            var bClose = new Button { Text = Lang.Tr("关闭"), Left = 280, Top = 494, Width = 120, Height = 36 };
            bClose.Click += (s, e) => Close(); pr.Controls.Add(bClose);
            lblMsg = new Label { Left = 20, Top = 230, Width = 380, Height = 60, ForeColor = Color.FromArgb(91, 102, 118) };
            pr.Controls.Add(lblMsg);
            KeyPreview = true;
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; Close(); } };
            Shown += (s, e) => LoadTree(null);
            Fit.Enable(this);
        }

        static string BothNames(string es, string cn) { return es + (cn != "" ? " / " + cn : ""); }

        void LoadTree(string select)
        {
            try
            {
                var rows = Db.Rows("SELECT CONVERT(ClaseID,CHAR), CONVERT(PadreID,CHAR), NombreES, NombreCN FROM articuloclase ORDER BY ClaseID", 4);
                tv.BeginUpdate(); tv.Nodes.Clear(); padre.Clear();
                cboPadre.Items.Clear(); cboPadre.Items.Add(new ComboItem("0", Lang.Tr("(顶级)")));
                var nodes = new Dictionary<string, TreeNode>();
                foreach (var r in rows) { nodes[r[0]] = new TreeNode(r[0] + "  " + BothNames(r[2], r[3])) { Tag = r }; padre[r[0]] = r[1]; cboPadre.Items.Add(new ComboItem(r[0], r[0] + " - " + BothNames(r[2], r[3]))); }
                // 上级不存在 (或指向自己) 的类别放在顶级
                foreach (var r in rows)
                {
                    TreeNode p;
                    if (r[1] != r[0] && nodes.TryGetValue(r[1], out p)) p.Nodes.Add(nodes[r[0]]); else tv.Nodes.Add(nodes[r[0]]);
                }
                tv.ExpandAll(); tv.EndUpdate();
                TreeNode sel;
                if (select != null && nodes.TryGetValue(select, out sel)) tv.SelectedNode = sel;
                lblMsg.Text = Lang.Tr("共 ") + rows.Count + Lang.Tr(" 个类别");
            }
            catch (Exception ex) { tv.EndUpdate(); lblMsg.Text = Lang.Tr("加载失败: ") + ex.Message; }
        }

        string SelId() { return tv.SelectedNode == null ? "" : ((string[])tv.SelectedNode.Tag)[0]; }

        void SetPadre(string id) { for (int i = 0; i < cboPadre.Items.Count; i++) if (((ComboItem)cboPadre.Items[i]).Val == id) { cboPadre.SelectedIndex = i; return; } cboPadre.SelectedIndex = 0; }

        void ShowSel()
        {
            if (tv.SelectedNode == null) return;
            var r = (string[])tv.SelectedNode.Tag;
            isNew = false;
            lblId.Text = "ID: " + r[0];
            tbEs.Text = r[2]; tbCn.Text = r[3]; SetPadre(r[1]);
        }

        // 在选中类别下新建 (未选中则建顶级)
        void NewUnder()
        {
            isNew = true;
            lblId.Text = Lang.Tr("新增");
            SetPadre(SelId() == "" ? "0" : SelId());
            tbEs.Text = ""; tbCn.Text = ""; tbEs.Focus();
        }

        void Save()
        {
            string es = tbEs.Text.Trim(), cn = tbCn.Text.Trim();
            if (es == "" && cn == "") { lblMsg.Text = Lang.Tr("请填写名称"); return; }
            var pc = cboPadre.SelectedItem as ComboItem; string pid = pc == null ? "0" : pc.Val;
            try
            {
                using (var c = Db.Open())
                {
                    if (isNew)
                    {
                        // ClaseID 没有自增: 取最大编号 + 1
                        string id = Db.TxText(c, null, "SELECT CONVERT(COALESCE(MAX(ClaseID),0)+1,CHAR) FROM articuloclase");
                        Db.Exec(c, null, "INSERT INTO articuloclase (ClaseID, PadreID, NombreES, NombreCN) VALUES (?,?,?,?)", id, pid, es, cn);
                        isNew = false; LoadTree(id); lblMsg.Text = Lang.Tr("已新增 ") + id;
                        return;
                    }
                    string sid = SelId();
                    if (sid == "") { lblMsg.Text = Lang.Tr("请先选择类别"); return; }
                    // 不能移到自己或自己的下级里
                    int g = 0;
                    for (string p = pid; p != "0" && p != "" && g++ < 1000; p = padre.ContainsKey(p) && padre[p] != p ? padre[p] : "")
                        if (p == sid) { lblMsg.Text = Lang.Tr("不能移到自己或下级类别下"); return; }
                    Db.Exec(c, null, "UPDATE articuloclase SET NombreES=?, NombreCN=?, PadreID=? WHERE ClaseID=?", es, cn, pid, sid);
                    LoadTree(sid); lblMsg.Text = Lang.Tr("已保存 ") + sid;
                }
            }
            catch (Exception ex) { lblMsg.Text = Lang.Tr("保存失败: ") + ex.Message; }
        }

        void Del()
        {
            string sid = SelId();
            if (sid == "") return;
            if (tv.SelectedNode.Nodes.Count > 0) { lblMsg.Text = Lang.Tr("该类别下还有子类, 请先移走或删除子类"); return; }
            if (MessageBox.Show(this, Lang.Tr("确认删除类别 ") + tv.SelectedNode.Text + " ?", Lang.Tr("确认"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            try
            {
                using (var c = Db.Open()) Db.Exec(c, null, "DELETE FROM articuloclase WHERE ClaseID=?", sid);
                LoadTree(null); tbEs.Text = ""; tbCn.Text = ""; lblId.Text = "";
            }
            catch (Exception ex) { lblMsg.Text = Lang.Tr("删除失败: ") + ex.Message; }
        }
    }
}
