using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace FenlaLor
{
    // 代金券管理 (cupon): 发券、列表、作废。收银时 PayForm 按券号读取, 用过即标 Usado=1。
    internal class CuponForm : Form
    {
        readonly Cashier admin;
        TextBox tbImp, tbMin; DateTimePicker dtpCad; NumericUpDown nudN; DataGridView dgv; Label lblMsg;

        public CuponForm(Cashier a)
        {
            admin = a;
            Text = Lang.Tr("代金券管理");
            ClientSize = new Size(1000, 660);
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Microsoft YaHei", 10.5f);
            dgv = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, BackgroundColor = Color.White, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
            foreach (var h in new[] { "券号", "面额", "最低消费", "有效期至", "状态", "使用时间" }) dgv.Columns.Add(h, Lang.Tr(h));
            Controls.Add(dgv);
            var pt = new Panel { Dock = DockStyle.Top, Height = 96 }; Controls.Add(pt);
            var pb = new Panel { Dock = DockStyle.Bottom, Height = 48 }; Controls.Add(pb);
            pt.Controls.Add(new Label { Text = Lang.Tr("代金券管理"), Left = 16, Top = 10, Width = 400, Height = 32, Font = new Font("Microsoft YaHei", 15f, FontStyle.Bold) });
            pt.Controls.Add(new Label { Text = Lang.Tr("面额"), Left = 16, Top = 56, Width = 50, Height = 26 });
            tbImp = new TextBox { Left = 66, Top = 54, Width = 100 }; pt.Controls.Add(tbImp);
            pt.Controls.Add(new Label { Text = Lang.Tr("最低消费"), Left = 180, Top = 56, Width = 80, Height = 26 });
            tbMin = new TextBox { Left = 262, Top = 54, Width = 100, Text = "0" }; pt.Controls.Add(tbMin);
            pt.Controls.Add(new Label { Text = Lang.Tr("有效期至"), Left = 376, Top = 56, Width = 80, Height = 26 });
            // 不勾选 = 永不过期
            dtpCad = new DateTimePicker { Left = 458, Top = 54, Width = 160, Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd", ShowCheckBox = true, Checked = false, Value = DateTime.Today.AddMonths(3) };
            pt.Controls.Add(dtpCad);
            pt.Controls.Add(new Label { Text = Lang.Tr("张数"), Left = 630, Top = 56, Width = 50, Height = 26 });
            nudN = new NumericUpDown { Left = 682, Top = 54, Width = 70, Minimum = 1, Maximum = 500, Value = 1 }; pt.Controls.Add(nudN);
            var bIss = new Button { Text = Lang.Tr("发券"), Left = 770, Top = 50, Width = 100, Height = 34, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(30, 126, 70), ForeColor = Color.White };
            bIss.Click += (s, e) => Issue(); pt.Controls.Add(bIss);
            lblMsg = new Label { Left = 16, Top = 10, Width = 600, Height = 26, ForeColor = Color.FromArgb(91, 102, 118) };
            pb.Controls.Add(lblMsg);
            var bVoid = new Button { Text = Lang.Tr("作废"), Left = 640, Top = 6, Width = 100, Height = 36, FlatStyle = FlatStyle.Flat };
            bVoid.Click += (s, e) => VoidSel(); pb.Controls.Add(bVoid);
            var bRef = new Button { Text = Lang.Tr("刷新"), Left = 750, Top = 6, Width = 100, Height = 36, FlatStyle = FlatStyle.Flat };
            bRef.Click += (s, e) => LoadList(); pb.Controls.Add(bRef);
            KeyPreview = true;
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; Close(); } };
            Shown += (s, e) => LoadList();
            Fit.Enable(this);
        }

        void LoadList()
        {
            try
            {
                var rows = Db.Rows("SELECT CONVERT(DocumentoNo,CHAR), CONVERT(Importe,CHAR), CONVERT(MiniImporte,CHAR), IFNULL(DATE_FORMAT(FechaCaducada,'%Y-%m-%d'),''), CONVERT(Usado,CHAR), CONVERT(IFNULL(Bloqueado,0),CHAR), IFNULL(DATE_FORMAT(TiempoUsado,'%Y-%m-%d %H:%i'),'') FROM cupon ORDER BY DocumentoNo DESC LIMIT 1000", 7);
                dgv.Rows.Clear();
                foreach (var r in rows)
                    dgv.Rows.Add(r[0], Util.Money(Util.ParseDec(r[1], 0)), Util.Money(Util.ParseDec(r[2], 0)), r[3],
                        Lang.Tr(r[5] == "1" ? "已作废" : r[4] == "1" ? "已使用" : "未使用"), r[6]);
                lblMsg.Text = Lang.Tr("共 ") + rows.Count + Lang.Tr(" 张");
            }
            catch (Exception ex) { lblMsg.Text = Lang.Tr("加载失败: ") + ex.Message; }
        }

        // 券号 12 位 (收银台扫 12 位即按券号查): 年月 + 6 位流水, 如 202405000001
        void Issue()
        {
            decimal imp = Util.ParseDec(tbImp.Text, 0), min = Util.ParseDec(tbMin.Text, 0);
            if (imp <= 0) { lblMsg.Text = Lang.Tr("请填写面额"); return; }
            try
            {
                string first = "", last = "";
                using (var c = Db.Open())
                {
                    var tx = c.BeginTransaction();
                    string pfx = DateTime.Today.ToString("yyyyMM");
                    long no = Math.Max(long.Parse(pfx + "000000"), long.Parse("0" + Db.TxText(c, tx, "SELECT CONVERT(COALESCE(MAX(CAST(DocumentoNo AS UNSIGNED)),0),CHAR) FROM cupon WHERE CONVERT(DocumentoNo,CHAR) LIKE '" + pfx + "%'")));
                    for (int i = 0; i < (int)nudN.Value; i++)
                    {
                        no++;
                        Db.Exec(c, tx, "INSERT INTO cupon (DocumentoNo, Fecha, Importe, MiniImporte, Usado, Bloqueado, FechaCaducada) VALUES (?,CURDATE(),?,?,0,0,?)",
                            no.ToString(), imp.ToString(CultureInfo.InvariantCulture), min.ToString(CultureInfo.InvariantCulture), dtpCad.Checked ? (object)dtpCad.Value.ToString("yyyy-MM-dd") : null);
                        if (first == "") first = no.ToString(); last = no.ToString();
                    }
                    tx.Commit();
                }
                AuditLog.Log("代金券", "发券 " + first + (last != first ? "-" + last : "") + " " + Util.Money(imp), admin.Id, admin.Name);
                LoadList();
                lblMsg.Text = Lang.Tr("已发券 ") + first + (last != first ? " - " + last : "");
            }
            catch (Exception ex) { lblMsg.Text = Lang.Tr("发券失败: ") + ex.Message; }
        }

        void VoidSel()
        {
            if (dgv.CurrentRow == null) return;
            string no = Convert.ToString(dgv.CurrentRow.Cells[0].Value);
            if (MessageBox.Show(this, Lang.Tr("确认作废代金券 ") + no + " ?", Lang.Tr("确认"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            try
            {
                using (var c = Db.Open()) Db.Exec(c, null, "UPDATE cupon SET Bloqueado=1 WHERE DocumentoNo=?", no);
                AuditLog.Log("代金券", "作废 " + no, admin.Id, admin.Name);
                LoadList();
            }
            catch (Exception ex) { lblMsg.Text = Lang.Tr("作废失败: ") + ex.Message; }
        }
    }
}
