/*
 * Windows Forms dialogs for working offline: a list of pending offline sales with reprint, a
 * single-value prompt, a cash/card payment split, a product search, and an employee login checked
 * against cached data. Each dialog is shown modally by a caller, which reads the outcome from
 * DialogResult and then from one public field: ReprintSale, Value, Pays or Picked. Those fields
 * are filled only on the OK path, so on Cancel they keep their starting values. Data is pulled
 * from the static Offline and Db helpers during Load or when the user acts. The list and combo
 * dialogs fill a control and a backing list in the same order, so SelectedIndex picks the matching
 * object directly.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace FenlaLor
{
    /// <summary>Local pending offline orders list + reprint.</summary>
    internal class OffOrdersForm : Form
    {
        /// <summary>
        /// Backing list in the same order as the rows of lst, so lst.SelectedIndex indexes it
        /// directly; the Load handler replaces it.
        /// </summary>
        private List<OffSale> list = new List<OffSale>();
        private ListBox lst;
        private Label lbl;
        /// <summary>
        /// Stays null unless DoReprint closes the form with DialogResult.OK.
        /// </summary>
        public OffSale ReprintSale;

        public OffOrdersForm()
        {
            Text = Lang.T("单据记录 (离线)");
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(780, 480);
            Font = new Font("Microsoft YaHei", 11);
            MinimizeBox = false;

            var t = new Label { Text = Lang.T("本机待传离线单 (联网后自动补传)"), Font = new Font("Microsoft YaHei", 13, FontStyle.Bold), ForeColor = ZcbTheme.Primary };
            t.SetBounds(14, 10, 640, 30);
            Controls.Add(t);

            lst = new ListBox { Font = new Font("Microsoft YaHei", 11) };
            lst.SetBounds(14, 46, 752, 366);
            lst.DoubleClick += (s, e) => DoReprint();
            Controls.Add(lst);

            lbl = new Label { ForeColor = Color.FromArgb(120, 132, 150) };
            lbl.SetBounds(14, 418, 480, 24);
            Controls.Add(lbl);
            var btnR = new Button { Text = Lang.T("重打印选中"), BackColor = ZcbTheme.Primary, ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            btnR.SetBounds(500, 416, 150, 40);
            btnR.Click += (s, e) => DoReprint();
            Controls.Add(btnR);
            var btnX = new Button { Text = Lang.T("关闭 Esc") };
            btnX.SetBounds(658, 416, 108, 40);
            btnX.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(btnX);
            // Escape closes with Cancel, the same as the close button; SuppressKeyPress stops the
            // key from going on to a control.
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; DialogResult = DialogResult.Cancel; Close(); } };
            Load += (s, e) =>
            {
                // Pending sales are read when the form loads, not in the constructor. Each row
                // shows the local number, stamp, formatted total and line count.
                list = Offline.PendingSales();
                foreach (var f in list)
                    lst.Items.Add(f.LocalNo + "   " + f.Stamp + "   " + Util.Money(f.Total) + "   " + f.Lines.Count + Lang.T(" 项"));
                lbl.Text = Lang.T("共 ") + list.Count + Lang.T(" 单待传 (双击任一单可重打印)");
                // Preselects the last row. With 3 pending sales that is index 2, so the button or
                // Enter-free double-click acts on it without a manual pick.
                if (lst.Items.Count > 0) lst.SelectedIndex = list.Count - 1;
            };
            Fit.Enable(this);
        }

        /// <summary>
        /// Both the double-click and the button end up here. SelectedIndex is -1 when nothing is
        /// selected, so the bounds check makes the click do nothing instead of indexing out of
        /// range.
        /// </summary>
        private void DoReprint()
        {
            int i = lst.SelectedIndex;
            if (i < 0 || i >= list.Count) return;
            ReprintSale = list[i];
            DialogResult = DialogResult.OK;
            Close();
        }
    }

    /// <summary>Single value input.</summary>
    internal class OffInputForm : Form
    {
        private TextBox txt;
        /// <summary>
        /// Starts empty and is overwritten only by Ok, so callers must check DialogResult before
        /// using it.
        /// </summary>
        public string Value = "";

        public OffInputForm(string title, string label, string def)
        {
            Text = title;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(420, 168);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            Font = new Font("Microsoft YaHei", 11);

            var lb = new Label { Text = label };
            lb.SetBounds(20, 18, 380, 26); Controls.Add(lb);
            txt = new TextBox { Font = new Font("Microsoft YaHei", 13) };
            txt.SetBounds(20, 52, 380, 32); txt.Text = def; Controls.Add(txt);
            txt.KeyDown += (s, e) =>
            {
                // Enter confirms from inside the textbox. SuppressKeyPress keeps the key from also
                // reaching the TextBox.
                if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Ok(); }
                if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; DialogResult = DialogResult.Cancel; Close(); }
            };
            var b1 = new Button { Text = Lang.T("确定"), BackColor = ZcbTheme.Primary, ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            b1.SetBounds(120, 106, 120, 44); b1.Click += (s, e) => Ok(); Controls.Add(b1);
            var b2 = new Button { Text = Lang.T("取消") };
            b2.SetBounds(252, 106, 120, 44); b2.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); }; Controls.Add(b2);
            // Runs on Shown, after the form is visible, so the default text is selected and the
            // first keystroke replaces it.
            Shown += (s, e) => { txt.SelectAll(); txt.Focus(); };
            Fit.Enable(this);
        }

        private void Ok()
        {
            // Takes the raw text without trimming or validation; any parsing is left to the
            // caller.
            Value = txt.Text;
            DialogResult = DialogResult.OK;
            Close();
        }
    }

    /// <summary>Offline payment input (cash / card split).</summary>
    internal class OffPayForm : Form
    {
        /// <summary>
        /// Used only to show the amount due and to prefill the cash box. Build does not compare the
        /// entered amounts against it.
        /// </summary>
        private readonly decimal total;
        public List<PayLine> Pays = new List<PayLine>();

        public OffPayForm(decimal total)
        {
            this.total = total;
            Text = Lang.T("收款 (离线)");
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(460, 320);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            Font = new Font("Microsoft YaHei", 11);
            // KeyPreview lets the form's KeyDown see F8, Enter and Escape even while a textbox has
            // focus.
            KeyPreview = true;

            var l1 = new Label { Text = Lang.T("应收") }; l1.SetBounds(24, 18, 90, 30); Controls.Add(l1);
            var lamt = new Label { Text = Util.Money(total), Font = new Font("Microsoft YaHei", 24, FontStyle.Bold), ForeColor = Color.FromArgb(211, 32, 32), TextAlign = ContentAlignment.MiddleRight };
            lamt.SetBounds(120, 10, 316, 44); Controls.Add(lamt);
            var l2 = new Label { Text = Lang.T("现金") }; l2.SetBounds(24, 74, 90, 26); Controls.Add(l2);
            var txtCash = new TextBox { Font = new Font("Microsoft YaHei", 15) };
            // The "0.##" format drops trailing zeros: a total of 12.50 prefills "12.5", and 10
            // prefills "10".
            txtCash.SetBounds(120, 70, 200, 34); txtCash.Text = total.ToString("0.##"); Controls.Add(txtCash);
            var l3 = new Label { Text = Lang.T("刷卡") }; l3.SetBounds(24, 122, 90, 26); Controls.Add(l3);
            var txtCard = new TextBox { Font = new Font("Microsoft YaHei", 15) };
            txtCard.SetBounds(120, 118, 200, 34); txtCard.Text = "0.00"; Controls.Add(txtCard);
            var hint = new Label { ForeColor = Color.FromArgb(120, 132, 150) };
            hint.SetBounds(24, 162, 412, 44);
            hint.Text = Lang.T("现金 + 刷卡 两者都填则为混合支付; 找零按现金计。");
            Controls.Add(hint);

            var btnOk = new Button { Text = Lang.T("确定 F8"), BackColor = ZcbTheme.Primary, ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            btnOk.SetBounds(120, 226, 130, 48);
            btnOk.Click += (s, e) => Build(txtCash.Text, txtCard.Text);
            Controls.Add(btnOk);
            var btnNo = new Button { Text = Lang.T("取消 Esc") };
            btnNo.SetBounds(268, 226, 130, 48);
            btnNo.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(btnNo);

            KeyDown += (s, e) =>
            {
                // Enter is treated the same as F8, so pressing Enter in either amount box submits
                // the current split.
                if (e.KeyCode == Keys.F8 || e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Build(txtCash.Text, txtCard.Text); }
                if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; DialogResult = DialogResult.Cancel; Close(); }
            };
            Shown += (s, e) => { txtCash.SelectAll(); txtCash.Focus(); };
            Fit.Enable(this);
        }

        /// <summary>
        /// Parses both boxes with a fallback of 0, rounds each with Round2, clamps negatives to 0,
        /// then rejects a zero sum. For example, cash "abc" and card "-5" both become 0, so the
        /// message shows and the form stays open. Cash "30" and card "20" give two pay lines.
        /// </summary>
        private void Build(string cashS, string cardS)
        {
            decimal cash = Util.ParseDec(cashS, 0);
            decimal card = Util.ParseDec(cardS, 0);
            cash = Util.Round2(cash);
            card = Util.Round2(card);
            if (cash < 0) cash = 0;
            if (card < 0) card = 0;
            if (cash + card <= 0) { MessageBox.Show(Lang.T("请输入金额")); return; }
            // Pays is rebuilt from scratch on every successful call, and a zero-valued method adds
            // no line.
            Pays.Clear();
            if (cash > 0)
            {
                var p = new PayLine();
                // For cash, Received is set equal to Amount. The card line below leaves Received
                // at its default.
                p.Forma = "Efectivo"; p.Amount = cash; p.Received = cash;
                Pays.Add(p);
            }
            if (card > 0)
            {
                var p = new PayLine();
                p.Forma = "Tarjeta"; p.Amount = card;
                Pays.Add(p);
            }
            DialogResult = DialogResult.OK;
            Close();
        }
    }

    /// <summary>Offline product search.</summary>
    internal class OffSearchForm : Form
    {
        /// <summary>
        /// The initial query; a null argument is stored as an empty string.
        /// </summary>
        private readonly string seed;
        private TextBox txt;
        private ListBox lst;
        private Label msg;
        /// <summary>
        /// Kept in the same order as the rows of lst, so Pick can map the selected index back to a
        /// product.
        /// </summary>
        private List<OffProduct> hits = new List<OffProduct>();
        public OffProduct Picked;

        public OffSearchForm(string seed)
        {
            this.seed = seed ?? "";
            Text = Lang.T("搜索商品 (离线)");
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(720, 470);
            Font = new Font("Microsoft YaHei", 11);
            MinimizeBox = false;

            txt = new TextBox { Font = new Font("Microsoft YaHei", 15) };
            txt.SetBounds(12, 12, 600, 36);
            txt.Text = this.seed;
            Controls.Add(txt);
            txt.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Run(); } };
            var btnS = new Button { Text = Lang.T("查找") };
            btnS.SetBounds(622, 12, 86, 36);
            btnS.Click += (s, e) => Run();
            Controls.Add(btnS);

            lst = new ListBox { Font = new Font("Microsoft YaHei", 11) };
            lst.SetBounds(12, 58, 696, 366);
            lst.DoubleClick += (s, e) => Pick();
            lst.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Pick(); } };
            Controls.Add(lst);

            msg = new Label { ForeColor = Color.FromArgb(120, 132, 150) };
            msg.SetBounds(12, 430, 696, 24);
            Controls.Add(msg);

            // Searches straight away with the seed text. An empty seed only shows the prompt
            // message and leaves the list empty.
            Load += (s, e) => { Run(); txt.SelectAll(); txt.Focus(); };
            Fit.Enable(this);
        }

        private void Run()
        {
            // Input is trimmed, so whitespace-only counts as empty. In that case the previous
            // results and list stay as they were.
            string q = txt.Text.Trim();
            if (q.Length == 0) { msg.Text = Lang.T("请输入关键字"); return; }
            // Passes 200 as the second argument to Offline.Search, and replaces both hits and the
            // list rows with the new results.
            hits = Offline.Search(q, 200);
            lst.Items.Clear();
            foreach (var p in hits)
                lst.Items.Add((p.Barra != "" ? p.Barra : p.Aid) + "   " + p.Display + "   " + Util.Money(p.Price(false, 1m)));
            msg.Text = Lang.T("找到 ") + hits.Count + Lang.T(" 个结果 (双击加入)");
            // Selects the first hit, so pressing Enter in the list picks it right away.
            if (lst.Items.Count > 0) lst.SelectedIndex = 0;
        }

        private void Pick()
        {
            // Same bounds guard as DoReprint: no selection, or an index past hits, does nothing.
            if (lst.SelectedIndex < 0 || lst.SelectedIndex >= hits.Count) return;
            Picked = hits[lst.SelectedIndex];
            DialogResult = DialogResult.OK;
            Close();
        }
    }

    /// <summary>Offline login by cached employee + password.</summary>
    internal class OfflineLoginForm : Form
    {
        private ComboBox cbo;
        private TextBox txtPwd;
        private Label lblMsg;
        /// <summary>
        /// In the same order as the combo items; DoLogin reads emps[cbo.SelectedIndex].
        /// </summary>
        private List<OffEmp> emps = new List<OffEmp>();
        public OffEmp Picked;

        public OfflineLoginForm()
        {
            Text = Lang.T("离线收银 · 员工登入");
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(440, 306);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            Font = new Font("Microsoft YaHei", 11);
            KeyPreview = true;

            var lblT = new Label { Text = "Wukong POS", Font = new Font("Microsoft YaHei", 18, FontStyle.Bold), ForeColor = ZcbTheme.Primary, TextAlign = ContentAlignment.MiddleCenter };
            lblT.SetBounds(20, 14, 400, 36); Controls.Add(lblT);
            var lbl2 = new Label { Text = Lang.T("离线收银 · 员工登入"), ForeColor = Color.FromArgb(120, 132, 150), TextAlign = ContentAlignment.MiddleCenter };
            lbl2.SetBounds(20, 52, 400, 24); Controls.Add(lbl2);

            var l1 = new Label { Text = Lang.T("员工:") }; l1.SetBounds(40, 100, 64, 26); Controls.Add(l1);
            cbo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Microsoft YaHei", 12) };
            cbo.SetBounds(108, 96, 292, 30);
            Controls.Add(cbo);
            var l2 = new Label { Text = Lang.T("密码:") }; l2.SetBounds(40, 146, 64, 26); Controls.Add(l2);
            txtPwd = new TextBox { UseSystemPasswordChar = true, Font = new Font("Microsoft YaHei", 12) };
            txtPwd.SetBounds(108, 142, 292, 30);
            Controls.Add(txtPwd);
            txtPwd.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; DoLogin(); } };

            lblMsg = new Label { ForeColor = Color.FromArgb(192, 57, 43), TextAlign = ContentAlignment.MiddleCenter };
            lblMsg.SetBounds(40, 180, 360, 26);
            Controls.Add(lblMsg);

            var btnOk = new Button { Text = Lang.T("登  入"), Font = new Font("Microsoft YaHei", 12, FontStyle.Bold), BackColor = ZcbTheme.Primary, ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            btnOk.SetBounds(108, 218, 140, 46);
            btnOk.Click += (s, e) => DoLogin();
            Controls.Add(btnOk);
            var btnBack = new Button { Text = Lang.T("返回") };
            btnBack.SetBounds(260, 218, 140, 46);
            btnBack.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(btnBack);

            KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; DialogResult = DialogResult.Cancel; Close(); }
            };
            Load += (s, e) =>
            {
                // Only employees with Clase 4 are offered; if none have it, the whole cached list
                // is used. With 5 cached employees of which 2 are Clase 4, the combo shows 2. With
                // none of Clase 4, it shows all 5.
                var all = Offline.Emps();
                var caj = new List<OffEmp>();
                foreach (var em in all)
                    if (em.Clase == 4) caj.Add(em);
                emps = caj.Count > 0 ? caj : all;
                foreach (var em in emps)
                    cbo.Items.Add(em.Nombre + "  #" + em.Id);
                int idx = 0;
                // Preselects the employee whose Id matches the stored last_cajero value. A
                // missing, unparseable or unmatched value leaves index 0.
                string last = Db.IniGet("last_cajero");
                int lid;
                if (!string.IsNullOrEmpty(last) && int.TryParse(last, out lid))
                    for (int i = 0; i < emps.Count; i++) if (emps[i].Id == lid) { idx = i; break; }
                // With no cached employees nothing is selected and the message asks for a cache
                // refresh; DoLogin repeats that check.
                if (cbo.Items.Count > 0) cbo.SelectedIndex = idx;
                else lblMsg.Text = Lang.T("无员工缓存, 请先联网刷新缓存");
            };
            Shown += (s, e) => txtPwd.Focus();
            Fit.Enable(this);
        }

        /// <summary>
        /// Checks run in order: the cache is non-empty, an employee is selected, the password is
        /// non-empty, then the hash. Each failure writes lblMsg and returns, leaving the form open.
        /// </summary>
        private void DoLogin()
        {
            if (emps.Count == 0) { lblMsg.Text = Lang.T("无员工缓存, 请先联网刷新缓存"); return; }
            int sel = cbo.SelectedIndex;
            if (sel < 0 || sel >= emps.Count) { lblMsg.Text = Lang.T("请选择员工"); return; }
            string pwd = txtPwd.Text ?? "";
            if (pwd.Length == 0) { lblMsg.Text = Lang.T("请输入密码"); txtPwd.Focus(); return; }
            // The hash comparison is skipped when the cached Hash is empty. When it is checked,
            // Md5 of the typed password is compared case-insensitively, so hex digests in either
            // case match.
            OffEmp emp = emps[sel];
            // Check against the cached password hash.
            if (emp.Hash.Length > 0
                && !string.Equals(Util.Md5(pwd), emp.Hash, StringComparison.OrdinalIgnoreCase))
            {
                Sound.Warn();
                lblMsg.Text = Lang.T("密码错误");
                // Selecting the wrong password lets the user retype it in full without clearing
                // the box first.
                txtPwd.SelectAll(); txtPwd.Focus();
                return;
            }
            // Remember the last offline cajero by employee id.
            try { Db.IniSet("last_cajero", emp.Id.ToString()); } catch { }
            // Set only after the checks pass; on Cancel it stays null.
            Picked = emp;
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
