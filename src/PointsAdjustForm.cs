/*
 * Three member-points screens. PointsAdjustForm takes a positive whole number and an add or
 * subtract choice, turns them into a signed delta and passes it with the reason and operator to
 * Mbr.Adjust, closing with OK only on success. MemberLedgerForm fills a read-only eight-column
 * grid from up to 500 Mbr.Ledger rows. PointsRuleForm loads MbrCfg into its fields, lets them be
 * edited, and on save writes them back with range checks before calling MbrCfg.Save.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace FenlaLor
{
    // 人工调整积分（+/-），记录原因与操作员。
    internal class PointsAdjustForm : Form
    {
        private readonly Member _m;
        private readonly Cashier _admin;
        private TextBox txtDelta, txtReason;
        private RadioButton rbAdd, rbSub;
        public PointsAdjustForm(Member m, Cashier admin)
        {
            // _admin may be null, in which case Do records operator id 0 and an empty name.
            _m = m; _admin = admin;
            Text = "调整积分 - " + m.Name;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(460, 300);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            Font = new Font("Microsoft YaHei", 11f);
            Label lh = new Label();
            lh.SetBounds(18, 16, 420, 24);
            lh.Text = "客户: " + m.Name + " (" + m.Card + ")   当前积分: " + m.Puntos;
            lh.Font = new Font("Microsoft YaHei", 11f, FontStyle.Bold);
            Controls.Add(lh);
            rbAdd = new RadioButton(); rbAdd.Text = "增加"; rbAdd.Checked = true; rbAdd.SetBounds(18, 56, 90, 26); Controls.Add(rbAdd);
            rbSub = new RadioButton(); rbSub.Text = "扣减"; rbSub.SetBounds(114, 56, 90, 26); Controls.Add(rbSub);
            Label l2 = new Label(); l2.Text = "积分数量"; l2.SetBounds(18, 96, 110, 26); Controls.Add(l2);
            txtDelta = new TextBox(); txtDelta.Font = new Font("Microsoft YaHei", 14f); txtDelta.SetBounds(140, 92, 300, 32); Controls.Add(txtDelta);
            Label l3 = new Label(); l3.Text = "原因"; l3.SetBounds(18, 140, 110, 26); Controls.Add(l3);
            txtReason = new TextBox(); txtReason.Font = new Font("Microsoft YaHei", 12f); txtReason.SetBounds(140, 136, 300, 30); txtReason.Text = "手动调整"; Controls.Add(txtReason);
            Button ok = new Button(); ok.Text = "确定"; ok.SetBounds(18, 200, 300, 44);
            ok.BackColor = Color.FromArgb(30, 126, 70); ok.ForeColor = Color.White; ok.FlatStyle = FlatStyle.Flat;
            ok.Font = new Font("Microsoft YaHei", 12f, FontStyle.Bold);
            ok.Click += delegate { Do(); };
            Controls.Add(ok);
            Button no = new Button(); no.Text = "取消 (Esc)"; no.SetBounds(326, 200, 116, 44); no.FlatStyle = FlatStyle.Flat;
            // The cancel button and Escape both set Cancel explicitly, so the caller can tell a
            // cancel apart from a completed adjustment.
            no.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(no);
            KeyDown += delegate (object s, KeyEventArgs e) { if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); } };
            Fit.Enable(this);
        }
        private void Do()
        {
            int v;
            // The amount must be a positive integer whatever the direction, so "0", "-5" and "2.5"
            // are rejected. The sign comes only from the radio buttons.
            if (!int.TryParse(txtDelta.Text.Trim(), out v) || v <= 0) { MessageBox.Show("请输入正整数"); return; }
            // Example: 25 with subtract selected becomes -25 before it is passed on.
            if (rbSub.Checked) v = -v;
            string err;
            // On failure the message is shown and the dialog stays open with no DialogResult set,
            // so the caller sees OK only after Mbr.Adjust succeeds.
            if (!Mbr.Adjust(_m.Id, v, txtReason.Text.Trim(), _admin != null ? _admin.Id : 0, _admin != null ? _admin.Name : "", out err))
            { MessageBox.Show("调整失败:\r\n" + err); return; }
            DialogResult = DialogResult.OK;
            Close();
        }
    }

    // 会员积分明细 (表格, 8 列)。
    internal class MemberLedgerForm : Form
    {
        public MemberLedgerForm(Member m)
        {
            Text = "积分明细 - " + m.Name + " (" + m.Card + ")";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(860, 520);
            Font = new Font("Microsoft YaHei", 10f);
            Label title = new Label();
            title.Dock = DockStyle.Top; title.Height = 34;
            title.Text = "  客户: " + m.Name + " (" + m.Card + ")    当前积分: " + m.Puntos;
            title.TextAlign = ContentAlignment.MiddleLeft;
            title.Font = new Font("Microsoft YaHei", 11f, FontStyle.Bold);
            Controls.Add(title);
            DataGridView lv = new DataGridView();
            lv.Dock = DockStyle.Fill; lv.AllowUserToAddRows = false; lv.AllowUserToDeleteRows = false; lv.ReadOnly = true; lv.RowHeadersVisible = false; lv.BackgroundColor = Color.White;
            lv.Font = new Font("Microsoft YaHei", 10f); lv.RowTemplate.Height = 28; lv.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            string[] H = new string[] { "时间", "类型", "积分", "余额", "单号", "金额", "说明", "操作员" };
            // Fill weights are relative, so each column gets its weight's share of the width. H
            // and W must stay the same length.
            int[] W = new int[] { 16, 9, 8, 8, 13, 10, 20, 14 };
            for (int i = 0; i < H.Length; i++) {
                DataGridViewTextBoxColumn cl = new DataGridViewTextBoxColumn();
                cl.HeaderText = H[i]; cl.FillWeight = W[i]; cl.SortMode = DataGridViewColumnSortMode.NotSortable;
                lv.Columns.Add(cl);
            }
            // At most 500 entries are requested. Each row array is read at indexes 0 to 7,
            // matching the eight headers in order.
            foreach (string[] it in Mbr.Ledger(m.Id, 500)) {
                lv.Rows.Add(new object[] { it[0], it[1], it[2], it[3], it[4], it[5], it[6], it[7] });
            }
            Controls.Add(lv);
            // Docking lays out front controls last, so bringing the grid forward lets the title
            // keep the top 34 px while the grid fills what remains.
            lv.BringToFront();
            Fit.Enable(this);
        }
    }

    // 积分制度编辑 (嵌入显示)。
    internal class PointsRuleForm : Form
    {
        private TextBox txtPer, txtVal, txtMin, txtMax, txtPlata, txtOro, txtVip;
        private CheckBox ckOn, ckBday;
        public PointsRuleForm()
        {
            Text = "积分制度";
            Dock = DockStyle.Fill;
            Font = new Font("Microsoft YaHei", 10f);
            BackColor = Color.FromArgb(240, 242, 245);
            // The configuration is loaded before any field is built, because every initial value
            // below is read from MbrCfg.
            MbrCfg.Load();
            Panel box = new Panel(); box.Dock = DockStyle.Top; box.Height = 560; box.BackColor = Color.White; Controls.Add(box);
            Label Tl = new Label(); Tl.Text = "积分制度 (Points)"; Tl.Font = new Font("Microsoft YaHei", 14f, FontStyle.Bold);
            Tl.SetBounds(18, 14, 500, 30); Tl.ForeColor = Color.FromArgb(30, 41, 59); box.Controls.Add(Tl);
            ckOn = new CheckBox(); ckOn.Text = "启用积分制度"; ckOn.SetBounds(18, 56, 240, 26);
            ckOn.Font = new Font("Microsoft YaHei", 11f, FontStyle.Bold); ckOn.Checked = MbrCfg.On; box.Controls.Add(ckOn);
            // y advances 42 per Row and 40 for the birthday checkbox. Rows start at 96, 138, 180
            // and 222, the checkbox at 264, then rows at 304, 346 and 388, leaving y at 430. The
            // note then sits at 434 and the button spans 500 to 544, inside the 560-high panel.
            int y = 96;
            txtPer = Row(box, "获取: 每消费  X  元 = 1 积分", ref y, MbrCfg.PerYuan.ToString("0.####"));
            txtVal = Row(box, "抵扣: 1 积分 =  X  元  (1 毛 = 0.1)", ref y, MbrCfg.PointValue.ToString("0.####"));
            txtMin = Row(box, "单笔最少使用积分", ref y, MbrCfg.MinRedeem.ToString());
            txtMax = Row(box, "单笔最多抵扣占应收的 % (0-100)", ref y, MbrCfg.MaxPct.ToString());
            ckBday = new CheckBox(); ckBday.Text = "会员生日当天 双倍积分"; ckBday.SetBounds(240, y, 400, 26); ckBday.Checked = MbrCfg.BdayDouble; box.Controls.Add(ckBday); y += 40;
            txtPlata = Row(box, "银卡 积分倍率 (0 普通)", ref y, MbrCfg.MPlata.ToString("0.##"));
            txtOro = Row(box, "金卡 积分倍率", ref y, MbrCfg.MOro.ToString("0.##"));
            txtVip = Row(box, "VIP 积分倍率", ref y, MbrCfg.MVip.ToString("0.##"));
            Label note = new Label(); note.SetBounds(18, y + 4, 900, 60); note.ForeColor = Color.FromArgb(100, 116, 139);
            note.Text = "说明: 获取按单据金额 (Total) 向下取整 乘 等级倍率; 抵扣按 1 分 = 上面金额, 在收款窗「积分抵扣」页使用。\r\n例: 每消费 1 元 = 1 分, 1 分 = 0.1 元 -> 消费 100 元得 100 分, 100 分可抵 10 元。";
            box.Controls.Add(note);
            Button save = new Button(); save.Text = "保存制度"; save.SetBounds(18, y + 70, 260, 44);
            save.BackColor = Color.FromArgb(30, 126, 70); save.ForeColor = Color.White; save.FlatStyle = FlatStyle.Flat;
            save.Font = new Font("Microsoft YaHei", 12f, FontStyle.Bold); save.Click += delegate { Save(); };
            box.Controls.Add(save);
        }
        /// <summary>
        /// Adds a caption at x 18 and an input at x 370 on the same row, with the label 4 px lower
        /// to line up with the taller text box. It then moves y down for the next row and returns
        /// the box.
        /// </summary>
        private TextBox Row(Control p, string cap, ref int y, string val)
        {
            Label l = new Label(); l.Text = cap; l.SetBounds(18, y + 4, 340, 26); p.Controls.Add(l);
            TextBox t = new TextBox(); t.Font = new Font("Microsoft YaHei", 12f); t.SetBounds(370, y, 160, 30); t.Text = val; p.Controls.Add(t);
            y += 42;
            return t;
        }
        private void Save()
        {
            MbrCfg.On = ckOn.Checked;
            MbrCfg.PerYuan = Util.ParseDec(txtPer.Text, 1m);
            MbrCfg.PointValue = Util.ParseDec(txtVal.Text, 0.1m);
            int v;
            // An unparsable minimum leaves the previous MinRedeem in place. The percentage is
            // clamped, so 150 becomes 100 and -5 becomes 0.
            if (int.TryParse(txtMin.Text.Trim(), out v)) MbrCfg.MinRedeem = v;
            if (int.TryParse(txtMax.Text.Trim(), out v)) MbrCfg.MaxPct = Math.Max(0, Math.Min(100, v));
            MbrCfg.BdayDouble = ckBday.Checked;
            MbrCfg.MPlata = Util.ParseDec(txtPlata.Text, 1.5m);
            MbrCfg.MOro = Util.ParseDec(txtOro.Text, 2m);
            MbrCfg.MVip = Util.ParseDec(txtVip.Text, 3m);
            // The earning rate and point value must stay positive. Zero or negative results reset
            // them to 1 and 0.1, the same values passed to ParseDec above.
            if (MbrCfg.PerYuan <= 0) MbrCfg.PerYuan = 1m;
            if (MbrCfg.PointValue <= 0) MbrCfg.PointValue = 0.1m;
            // Every field is assigned to MbrCfg first, and then one Save call persists them
            // together.
            MbrCfg.Save();
            MessageBox.Show("积分制度已保存");
        }
    }
}
