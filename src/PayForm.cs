/*
 * Runs a modal checkout dialog that splits one order total across several payment lines (cash,
 * card, voucher, transfer, member points) kept in the public Pays list. Each add method checks the
 * typed value, clips it to what is still owed (Remaining), appends a PayLine and calls Recalc.
 * Recalc redraws the paid/remaining/change boxes and the grid, and enables the confirm button once
 * Settled holds. SetTab shows one input panel and prefills it with the remainder. The card path
 * runs its terminal call on a worker thread while the UI thread pumps messages under the busy
 * flag, which the add, delete, confirm and keyboard handlers check before doing anything.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace FenlaLor
{
    // 收款窗: 能多笔混合收款 (现金/刷卡/代金券/转账/积分抵扣), 现金收多了自动算找零。
    internal class PayForm : Form
    {
        /// <summary>
        /// Order total fixed at construction. Its sign picks the direction: with a negative total,
        /// cash, voucher and transfer lines are stored with negative amounts, and Settled compares
        /// the other way.
        /// </summary>
        private readonly decimal total;

        /// <summary>
        /// Collected payment lines, in the same order as the grid rows. DelSel relies on that order
        /// to map a selected row back to its line. The list stays readable after the dialog closes.
        /// </summary>
        public List<PayLine> Pays = new List<PayLine>();
        /// <summary>
        /// Member used for points redemption. It can start null and is replaced only when
        /// PickMember's dialog returns OK.
        /// </summary>
        public Member M;                 // 当前会员(开单时带进来; 积分抵扣也用它)
        /// <summary>
        /// Called with "Cupon", "Transferencia" or "Puntos" before those methods add a line. When
        /// null, no authorisation is asked.
        /// </summary>
        public Func<string, bool> Auth;  // 授权回调(用代金券/转账/积分前要密码); 返回是否放行
        /// <summary>
        /// True only while CardViaMT waits for its worker thread. It keeps the re-entrant clicks
        /// that Application.DoEvents allows from adding, deleting or confirming during the wait.
        /// </summary>
        private bool busy;

        private Label lblDue, lblPaid, lblRemain, lblChg, lblTerminal, lblCardStatus, lblHint;
        private Panel pnlCash, pnlCard, pnlTrans, pnlPts, pnlGrid, pnlCupon;
        private TextBox txtCash, txtCardAmt, txtTrans, txtTransRef, txtPts, txtCupon, txtCuponNo;
        private Label lblMbr, lblPtsInfo;
        private DataGridView dgv;
        private Button btnOk;
        private Button btnTabCash, btnTabCard, btnTabTrans, btnTabPts, btnTabCupon;
        private Button btnMT, btnST, btnCardCancel;
        private bool cancelReq;   // 取消刷卡: 按钮置位, Mp.Pay 通过回调读取

        /// <summary>
        /// Index of the visible panel, written only by SetTab. The '+' shortcut cycles it modulo 5.
        /// </summary>
        private int tab;         // 0=现金 1=刷卡 2=代金券 3=转账 4=积分抵扣
        /// <summary>
        /// Mirrors tab == 1. Recalc uses it to refill an empty card amount box.
        /// </summary>
        private bool cardMode;

        /// <summary>
        /// Builds every panel up front and shows or hides them in SetTab. KeyPreview lets the
        /// form-level KeyDown see shortcuts before the focused text box. Nothing is selected until
        /// Shown calls SetCard(false).
        /// </summary>
        public PayForm(decimal total, Member initialMember = null, Func<string, bool> auth = null)
        {
            this.total = total;
            this.M = initialMember;
            this.Auth = auth;
            Text = Lang.T("收款");
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(660, 706);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            Font = new Font("Microsoft YaHei", 11F);
            KeyPreview = true;

            Label t1 = new Label { Text = Lang.T("应收"), Bounds = new Rectangle(24, 14, 70, 30) };
            Controls.Add(t1);
            lblDue = new Label { Text = Util.Money(total), Font = new Font("Microsoft YaHei", 26F, FontStyle.Bold),
                ForeColor = Color.FromArgb(211, 32, 32), Bounds = new Rectangle(96, 6, 540, 44), TextAlign = ContentAlignment.MiddleRight };
            Controls.Add(lblDue);

            Panel boxes = new Panel { Bounds = new Rectangle(20, 56, 620, 56), BackColor = Color.FromArgb(245, 247, 251) };
            Controls.Add(boxes);
            // Kv returns only the value labels, which Recalc and UpdateChg rewrite. The three
            // boxes sit at x = 8, 212 and 416 inside the strip.
            lblPaid = Kv(boxes, 8, Lang.T("已收"), Color.FromArgb(30, 126, 70));
            lblRemain = Kv(boxes, 212, Lang.T("待收"), Color.FromArgb(211, 32, 32));
            lblChg = Kv(boxes, 416, Lang.T("找零"), ZcbTheme.Primary);

            // 支付方式切换
            btnTabCash = new Button { Text = Lang.T("现金 Efectivo"), Bounds = new Rectangle(20, 120, 118, 40), FlatStyle = FlatStyle.Flat, Font = new Font("Microsoft YaHei", 11F, FontStyle.Bold) };
            // SetCard(false) means SetTab(0), the cash panel.
            btnTabCash.Click += (s, e) => SetCard(false);
            Controls.Add(btnTabCash);
            btnTabCard = new Button { Text = Lang.T("刷卡 Tarjeta"), Bounds = new Rectangle(143, 120, 118, 40), FlatStyle = FlatStyle.Flat, Font = new Font("Microsoft YaHei", 11F, FontStyle.Bold) };
            btnTabCard.Click += (s, e) => SetCard(true);
            Controls.Add(btnTabCard);
            btnTabCupon = new Button { Text = Lang.T("代金券 Cupon"), Bounds = new Rectangle(267, 120, 118, 40), FlatStyle = FlatStyle.Flat, Font = new Font("Microsoft YaHei", 10.5F, FontStyle.Bold) };
            btnTabCupon.Click += (s, e) => SetTab(2);   // 2=代金券
            Controls.Add(btnTabCupon);
            btnTabTrans = new Button { Text = Lang.T("转账 Transfer."), Bounds = new Rectangle(391, 118, 118, 40), FlatStyle = FlatStyle.Flat, Font = new Font("Microsoft YaHei", 11F, FontStyle.Bold) };
            btnTabTrans.Click += (s, e) => SetTab(3);
            Controls.Add(btnTabTrans);
            btnTabPts = new Button { Text = Lang.T("积分抵扣 Puntos"), Bounds = new Rectangle(515, 120, 125, 40), FlatStyle = FlatStyle.Flat, Font = new Font("Microsoft YaHei", 10F, FontStyle.Bold) };
            btnTabPts.Click += (s, e) => SetTab(4);
            Controls.Add(btnTabPts);
            lblHint = new Label { Bounds = new Rectangle(20, 164, 620, 18), Font = new Font("Microsoft YaHei", 9F),
                ForeColor = Color.FromArgb(120, 132, 150), TextAlign = ContentAlignment.MiddleCenter,
                Text = Lang.T("输金额按回车加入; 已收满后按回车 = 确认收款; 可现金+刷卡+转账+积分混合") };
            Controls.Add(lblHint);

            // ---------------- 现金面板 ----------------
            pnlCash = new Panel { Bounds = new Rectangle(20, 186, 620, 150) };
            Controls.Add(pnlCash);
            Label l1 = new Label { Text = Lang.T("收到现金"), Bounds = new Rectangle(10, 10, 110, 30) };
            pnlCash.Controls.Add(l1);
            txtCash = new TextBox { Font = new Font("Microsoft YaHei", 18F), Bounds = new Rectangle(124, 6, 486, 42) };
            // Enter adds the typed cash. Once the order is settled, Enter confirms instead (see
            // EnterOrConfirm). SuppressKeyPress stops the beep and any further Enter handling.
            txtCash.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; EnterOrConfirm(); } };
            // Live change preview while typing, before the cash is added as a line.
            txtCash.TextChanged += (s, e) => UpdateChg();
            pnlCash.Controls.Add(txtCash);
            Button bAll = new Button { Text = Lang.T("正好待收"), Bounds = new Rectangle(10, 60, 230, 40), Font = new Font("Microsoft YaHei", 11F) };
            // Prefills exactly the amount still owed, formatted "0.##" (45.50 becomes "45.5").
            bAll.Click += (s, e) => { txtCash.Text = Remaining().ToString("0.##"); txtCash.Focus(); };
            pnlCash.Controls.Add(bAll);
            Button bAddCash = new Button { Text = Lang.T("加入这笔现金"), Bounds = new Rectangle(250, 60, 360, 40),
                BackColor = Color.FromArgb(30, 126, 70), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Microsoft YaHei", 12F, FontStyle.Bold) };
            bAddCash.Click += (s, e) => AddCash();
            pnlCash.Controls.Add(bAddCash);
            Label nc = new Label { Bounds = new Rectangle(10, 108, 600, 34), Font = new Font("Microsoft YaHei", 9F),
                ForeColor = Color.FromArgb(120, 132, 150),
                Text = Lang.T("收多了会自动算找零; 只按实收金额计入本单") };
            pnlCash.Controls.Add(nc);

            // ---------------- 刷卡面板 ----------------
            pnlCard = new Panel { Bounds = new Rectangle(20, 186, 620, 150), Visible = false };
            Controls.Add(pnlCard);
            Label l2 = new Label { Text = Lang.T("刷卡金额"), Bounds = new Rectangle(10, 6, 110, 28) };
            pnlCard.Controls.Add(l2);
            txtCardAmt = new TextBox { Font = new Font("Microsoft YaHei", 17F), Bounds = new Rectangle(124, 4, 486, 38) };
            // Enter here either confirms a settled order or starts the CardViaMT path, through
            // CardAmountEnter.
            txtCardAmt.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; CardAmountEnter(); } };
            pnlCard.Controls.Add(txtCardAmt);

            lblTerminal = new Label { Font = new Font("Microsoft YaHei", 9F), ForeColor = Color.FromArgb(120, 132, 150), Bounds = new Rectangle(10, 44, 600, 18) };
            pnlCard.Controls.Add(lblTerminal);
            btnMT = new Button { Text = "[1]", TextAlign = ContentAlignment.MiddleLeft, ImageAlign = ContentAlignment.MiddleRight, Padding = new Padding(8, 0, 10, 0), Bounds = new Rectangle(10, 64, 298, 48), FlatStyle = FlatStyle.Flat, BackColor = Color.White, Font = new Font("Microsoft YaHei", 15F, FontStyle.Bold), ForeColor = Color.FromArgb(40, 52, 70), Image = BrandImg.Fit(BrandImg.MT(), 150, 40) };
            btnMT.Click += (s, e) => CardViaMT();
            pnlCard.Controls.Add(btnMT);
            btnST = new Button { Text = "[2]", TextAlign = ContentAlignment.MiddleLeft, ImageAlign = ContentAlignment.MiddleRight, Padding = new Padding(8, 0, 10, 0), Bounds = new Rectangle(320, 64, 290, 48), FlatStyle = FlatStyle.Flat, BackColor = Color.White, Font = new Font("Microsoft YaHei", 15F, FontStyle.Bold), ForeColor = Color.FromArgb(40, 52, 70), Image = BrandImg.Fit(BrandImg.GETNET(), 150, 40) };
            btnST.Click += (s, e) => CardViaST();
            pnlCard.Controls.Add(btnST);
            btnCardCancel = new Button { Text = Lang.T("取消刷卡  Cancelar"), Bounds = new Rectangle(10, 64, 600, 48), BackColor = Color.FromArgb(192, 57, 43), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Microsoft YaHei", 15F, FontStyle.Bold), Visible = false };
            // This handler does not check busy, so it stays usable during the card wait. It only
            // raises cancelReq, which the worker's lambda reads. The button is disabled so the
            // request is sent once.
            btnCardCancel.Click += (s, e) => { cancelReq = true; lblCardStatus.ForeColor = Color.FromArgb(200, 130, 20); lblCardStatus.Text = Lang.T("正在取消刷卡… 请稍候"); btnCardCancel.Enabled = false; };
            pnlCard.Controls.Add(btnCardCancel);
            lblCardStatus = new Label { Bounds = new Rectangle(10, 116, 600, 32), Font = new Font("Microsoft YaHei", 9.5F),
                ForeColor = Color.FromArgb(120, 132, 150), TextAlign = ContentAlignment.MiddleLeft,
                Text = Lang.T("未刷卡") };
            pnlCard.Controls.Add(lblCardStatus);

            // ---------------- 转账面板 ----------------
            pnlTrans = new Panel { Bounds = new Rectangle(20, 186, 620, 150), Visible = false };
            Controls.Add(pnlTrans);
            Label lt1 = new Label { Text = Lang.T("转账金额"), Bounds = new Rectangle(10, 6, 110, 28) };
            pnlTrans.Controls.Add(lt1);
            txtTrans = new TextBox { Font = new Font("Microsoft YaHei", 18F), Bounds = new Rectangle(124, 4, 486, 42) };
            // First Enter adds the transfer line. Once the order is settled with at least one
            // line, Enter confirms.
            txtTrans.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; if (Settled() && Pays.Count > 0) Confirm(); else AddTrans(); } };
            pnlTrans.Controls.Add(txtTrans);
            Label lt2 = new Label { Text = Lang.T("参考号"), Bounds = new Rectangle(10, 56, 110, 26) };
            pnlTrans.Controls.Add(lt2);
            txtTransRef = new TextBox { Font = new Font("Microsoft YaHei", 12F), Bounds = new Rectangle(124, 54, 486, 30) };
            pnlTrans.Controls.Add(txtTransRef);
            Button bAddTr = new Button { Text = Lang.T("加入这笔转账"), Bounds = new Rectangle(124, 92, 486, 44),
                BackColor = Color.FromArgb(200, 130, 20), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Microsoft YaHei", 12F, FontStyle.Bold) };
            bAddTr.Click += (s, e) => AddTrans();
            pnlTrans.Controls.Add(bAddTr);

            // ---------------- 代金券面板 ----------------
            pnlCupon = new Panel { Bounds = new Rectangle(20, 186, 620, 150), Visible = false };
            Controls.Add(pnlCupon);
            Label l3 = new Label { Text = Lang.T("券面金额"), Bounds = new Rectangle(10, 6, 110, 28) };
            pnlCupon.Controls.Add(l3);
            txtCupon = new TextBox { Font = new Font("Microsoft YaHei", 18F), Bounds = new Rectangle(124, 4, 486, 42) };
            // Enter with a 12-character code and no '*' is treated as a voucher number: a valid
            // one is added at once and marked used (TryApplyCupon); a rejected one shows why and stops
            // there.
            txtCupon.KeyDown += (s2, e) => {   // 12 位券号(不含*): 扫/打进来就自动查出金额, 不用手输
                if (e.KeyCode != Keys.Enter) return;
                e.SuppressKeyPress = true;
                string cc = (txtCupon.Text ?? "").Trim();
                // Length 12 with no '*' counts as a voucher code. When LookupCupon rejects the
                // code it always sets cerr, so such a code ends at the warning and never falls
                // through to the manual amount path.
                if (cc.Length == 12 && cc.Replace("*", "").Length == 12) {
                    decimal camt; string cerr;
                    // A valid code is looked up twice. TryApplyCupon re-reads the row and does its
                    // own checks before adding.
                    if (LookupCupon(cc, out camt, out cerr)) { TryApplyCupon(cc); txtCupon.Clear(); return; }
                    if (cerr != null) { MessageBox.Show(cerr, Lang.T("代金券"), MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                }
                // Any other text is taken as a voucher face amount.
                if (Settled() && Pays.Count > 0) Confirm(); else AddCupon();
            };
            pnlCupon.Controls.Add(txtCupon);
            Label l4 = new Label { Text = Lang.T("券号"), Bounds = new Rectangle(10, 56, 110, 26) };
            pnlCupon.Controls.Add(l4);
            txtCuponNo = new TextBox { Font = new Font("Microsoft YaHei", 12F), Bounds = new Rectangle(124, 54, 486, 30) };
            pnlCupon.Controls.Add(txtCuponNo);
            Button bAddCp = new Button { Text = Lang.T("加入这笔代金券"), Bounds = new Rectangle(124, 92, 486, 44),
                BackColor = Color.FromArgb(108, 76, 158), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Microsoft YaHei", 12F, FontStyle.Bold) };
            bAddCp.Click += (s, e) => AddCupon();
            pnlCupon.Controls.Add(bAddCp);

            // ---------------- 积分抵扣面板 ----------------
            pnlPts = new Panel { Bounds = new Rectangle(20, 186, 620, 150), Visible = false };
            Controls.Add(pnlPts);
            lblMbr = new Label { Bounds = new Rectangle(10, 4, 600, 30), Font = new Font("Microsoft YaHei", 11F, FontStyle.Bold),
                ForeColor = Color.FromArgb(60, 72, 88), Text = Lang.T("未选会员") };
            pnlPts.Controls.Add(lblMbr);
            lblPtsInfo = new Label { Bounds = new Rectangle(10, 34, 600, 40), Font = new Font("Microsoft YaHei", 9.5F),
                ForeColor = Color.FromArgb(120, 132, 150), Text = "" };
            pnlPts.Controls.Add(lblPtsInfo);
            Label lp2 = new Label { Text = Lang.T("使用积分"), Bounds = new Rectangle(10, 78, 110, 28) };
            pnlPts.Controls.Add(lp2);
            txtPts = new TextBox { Font = new Font("Microsoft YaHei", 16F), Bounds = new Rectangle(124, 74, 200, 38) };
            // Same pattern as the transfer box: add points until settled, then Enter confirms.
            txtPts.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; if (Settled() && Pays.Count > 0) Confirm(); else AddPoints(); } };
            pnlPts.Controls.Add(txtPts);
            Button bPick = new Button { Text = Lang.T("选择会员"), Bounds = new Rectangle(334, 74, 130, 38), FlatStyle = FlatStyle.Flat };
            bPick.Click += (s, e) => PickMember();
            pnlPts.Controls.Add(bPick);
            Button bMax = new Button { Text = Lang.T("全部可用"), Bounds = new Rectangle(470, 74, 140, 38), FlatStyle = FlatStyle.Flat };
            bMax.Click += (s, e) => FillMaxPoints();
            pnlPts.Controls.Add(bMax);
            Button bAddPts = new Button { Text = Lang.T("加入积分抵扣"), Bounds = new Rectangle(124, 114, 486, 32),
                BackColor = Color.FromArgb(103, 58, 183), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Microsoft YaHei", 11F, FontStyle.Bold) };
            bAddPts.Click += (s, e) => AddPoints();
            pnlPts.Controls.Add(bAddPts);

            // ---------------- 已收列表 ----------------
            Label lg = new Label { Text = Lang.T("已收明细"), Bounds = new Rectangle(20, 342, 620, 22), Font = new Font("Microsoft YaHei", 11F, FontStyle.Bold), ForeColor = Color.FromArgb(60, 72, 88) };
            Controls.Add(lg);
            pnlGrid = new Panel { Bounds = new Rectangle(20, 366, 620, 186) };
            Controls.Add(pnlGrid);
            dgv = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false, ReadOnly = true, MultiSelect = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                RowHeadersVisible = false, BackgroundColor = Color.White, Font = new Font("Microsoft YaHei", 12F),
                ColumnHeadersDefaultCellStyle = { Font = new Font("Microsoft YaHei", 11F, FontStyle.Bold) },
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.EnableResizing, ColumnHeadersHeight = 48, RowTemplate = { Height = 40 },
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
            // Fill weights 2:2:4 give the columns 25%, 25% and 50% of the width. Sorting is off so
            // row indexes keep matching Pays indexes.
            Col(dgv, Lang.T("方式"), 2); Col(dgv, Lang.T("金额"), 2); Col(dgv, Lang.T("备注"), 4);
            pnlGrid.Controls.Add(dgv);

            Button bDel = new Button { Text = Lang.T("删除选中"), Bounds = new Rectangle(20, 558, 200, 38), FlatStyle = FlatStyle.Flat, Font = new Font("Microsoft YaHei", 11F) };
            bDel.Click += (s, e) => DelSel(); Controls.Add(bDel);
            Button bClr = new Button { Text = Lang.T("清空已收"), Bounds = new Rectangle(228, 558, 200, 38), FlatStyle = FlatStyle.Flat, Font = new Font("Microsoft YaHei", 11F) };
            // Clears every line and resets the card status. It does not check busy.
            bClr.Click += (s, e) => { Pays.Clear(); Recalc(); lblCardStatus.Text = Lang.T("未刷卡"); }; Controls.Add(bClr);

            btnOk = new Button { Text = Lang.T("确认收款并保存"), Bounds = new Rectangle(20, 604, 408, 48),
                BackColor = Color.FromArgb(30, 126, 70), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Microsoft YaHei", 13F, FontStyle.Bold) };
            btnOk.Click += (s, e) => Confirm(); Controls.Add(btnOk);
            Button bCancel = new Button { Text = Lang.T("取消 (Esc)"), Bounds = new Rectangle(436, 604, 204, 48), FlatStyle = FlatStyle.Flat, Font = new Font("Microsoft YaHei", 12F) };
            // Ignored while a card payment is in flight, so the dialog cannot close under the
            // worker thread.
            bCancel.Click += (s, e) => { if (busy) return; DialogResult = DialogResult.Cancel; Close(); }; Controls.Add(bCancel);

            // 快捷键: Esc 取消; F1..F5 切换方式; +/= 轮换; 刷卡页 (或 Ctrl) 按 1/2 选刷卡机
            KeyDown += (s, e) => {
                // While busy, every shortcut is ignored, Esc included.
                if (busy) return;
                // alt holds e.Control, so Ctrl+1 or Ctrl+2 starts a card payment from any tab.
                bool alt = e.Control;
                if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; DialogResult = DialogResult.Cancel; Close(); return; }
                if (e.KeyCode == Keys.F1) { e.SuppressKeyPress = true; SetTab(0); return; }
                if (e.KeyCode == Keys.F2) { e.SuppressKeyPress = true; SetTab(1); return; }
                if (e.KeyCode == Keys.F3) { e.SuppressKeyPress = true; SetTab(2); return; }
                if (e.KeyCode == Keys.F4) { e.SuppressKeyPress = true; SetTab(4); return; }
                if (e.KeyCode == Keys.F5) { e.SuppressKeyPress = true; SetTab(3); return; }
                // Cycles 0→1→2→3→4→0, the panel order, not the F-key order.
                if (e.KeyCode == Keys.Add || e.KeyCode == Keys.Oemplus) { e.SuppressKeyPress = true; SetTab((tab + 1) % 5); return; }
                // Without Ctrl, the digit shortcuts work only on the card tab when no amount box
                // has focus, so typing 1 or 2 into an amount is not taken as a shortcut.
                if ((e.KeyCode == Keys.D1 || e.KeyCode == Keys.NumPad1) && (alt || (!InAmountBox() && tab == 1))) {
                    e.SuppressKeyPress = true; if (!cardMode) SetCard(true); CardViaMT(); return;
                }
                if ((e.KeyCode == Keys.D2 || e.KeyCode == Keys.NumPad2) && (alt || (!InAmountBox() && tab == 1))) {
                    e.SuppressKeyPress = true; if (!cardMode) SetCard(true); CardViaST(); return;
                }
            };

            // Selecting the cash tab here, not in the constructor, sets the tab colors and focus
            // once the window exists. The hint line shows the preloaded member and balance.
            Shown += (s, e) => { SetCard(false); Recalc(); txtCash.Focus(); if (M != null) lblHint.Text = Lang.T("会员: ") + M.Name + "  " + M.Card + "  " + Lang.T("积分 ") + M.Puntos.ToString() + Lang.T("   (F4 积分抵扣)"); };
            Fit.Enable(this);
        }

        /// <summary>
        /// Adds a small gray caption and a large colored value label at column x of panel p, and
        /// returns the value label, which starts at Money(0).
        /// </summary>
        private static Label Kv(Control p, int x, string cap, Color c)
        {
            Label lc = new Label { Text = cap, Bounds = new Rectangle(x, 4, 200, 18), ForeColor = Color.FromArgb(120, 132, 150), Font = new Font("Microsoft YaHei", 9F) };
            p.Controls.Add(lc);
            Label lv = new Label { Text = Util.Money(0), Bounds = new Rectangle(x, 22, 200, 30), ForeColor = c,
                Font = new Font("Microsoft YaHei", 15F, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft };
            p.Controls.Add(lv);
            return lv;
        }
        private static void Col(DataGridView g, string head, int fill)
        { var c = new DataGridViewTextBoxColumn { HeaderText = head, FillWeight = fill, SortMode = DataGridViewColumnSortMode.NotSortable }; g.Columns.Add(c); }

        /// <summary>
        /// Sums Amount only. For cash, Amount is the part applied to the order, not what was handed
        /// over.
        /// </summary>
        private decimal Paid() { decimal s = 0; foreach (PayLine p in Pays) s += p.Amount; return s; }
        private decimal Remaining() { return total - Paid(); }
        /// <summary>
        /// A 0.0005 tolerance absorbs sub-cent leftovers. For total 10 with 9.9996 paid, the
        /// remainder is 0.0004, so the order counts as settled. For a negative total the test
        /// flips: remainder ≥ -0.0005.
        /// </summary>
        private bool Settled() { return total >= 0 ? Remaining() <= 0.0005m : Remaining() >= -0.0005m; }
        /// <summary>
        /// Sums the cash actually handed over. Negative-total cash lines store Received = 0, so
        /// they add nothing.
        /// </summary>
        private decimal CashIn() { decimal s = 0; foreach (PayLine p in Pays) if (p.Forma == "Efectivo") s += p.Received; return s; }

        // 找零 = (现金实收合计) 还没扣掉的现金
        private void UpdateChg()
        {
            // Unparseable or empty text counts as 0.
            decimal now = Util.ParseDec(txtCash != null ? txtCash.Text : "", 0);
            // Treats the typed cash as if added now. With total 100, no lines and 120 typed: 0 +
            // 120 − 0 − min(120, 100) = 20 change.
            decimal ch = CashIn() + now - Paid() - Math.Min(now, Remaining() > 0 ? Remaining() : 0);
            if (ch < 0) ch = 0;
            if (lblChg != null) lblChg.Text = Util.Money(ch);
        }

        /// <summary>
        /// Single refresh point after any change to Pays. It rebuilds the grid from scratch, so
        /// Pays is the only source of truth.
        /// </summary>
        private void Recalc()
        {
            decimal paid = Paid(), rem = Remaining();
            lblPaid.Text = Util.Money(paid);
            lblRemain.Text = Util.Money(rem > 0 ? rem : 0);
            decimal ch = 0;
            // Committed change is the overpaid part of each cash line. Total 100 with 120 received
            // gives Amount 100, Received 120, change 20.
            foreach (PayLine p in Pays) if (p.Forma == "Efectivo" && p.Received > p.Amount) ch += p.Received - p.Amount;
            lblChg.Text = Util.Money(ch);
            dgv.Rows.Clear();
            foreach (PayLine p in Pays) dgv.Rows.Add(FormaName(p.Forma), Util.Money(p.Amount), FormaNota(p));
            // Confirm stays disabled during a card wait, with no lines, or while any amount is
            // still owed.
            btnOk.Enabled = !busy && Settled() && Pays.Count > 0;
            // Refills an empty card amount box with the remainder, but not while busy, so the
            // amount being charged is not replaced.
            if (!busy && cardMode && txtCardAmt != null && txtCardAmt.Text.Trim() == "") txtCardAmt.Text = (rem > 0 ? rem : 0).ToString("0.##");
        }

        private void SetCard(bool card) { SetTab(card ? 1 : 0); }
        /// <summary>
        /// Shows only the panel for idx: 0 cash, 1 card, 2 voucher, 3 transfer, 4 points. It colors
        /// the matching tab button, prefills the panel's amount with the remainder (never below 0)
        /// and focuses it.
        /// </summary>
        private void SetTab(int idx)
        {
            tab = idx;
            cardMode = (idx == 1);
            pnlCash.Visible = (idx == 0);
            pnlCard.Visible = (idx == 1);
            pnlTrans.Visible = (idx == 3);
            pnlPts.Visible = (idx == 4);
            if (pnlCupon != null) pnlCupon.Visible = (idx == 2);
            btnTabCash.BackColor = (idx == 0 ? Color.FromArgb(46, 160, 67) : Color.FromArgb(236, 236, 233));
            btnTabCard.BackColor = (idx == 1 ? Color.FromArgb(37, 99, 235) : Color.FromArgb(236, 236, 233));
            btnTabTrans.BackColor = (idx == 3 ? Color.FromArgb(217, 119, 6) : Color.FromArgb(236, 236, 233));
            btnTabPts.BackColor = (idx == 4 ? Color.FromArgb(124, 58, 237) : Color.FromArgb(236, 236, 233));
            if (btnTabCupon != null) btnTabCupon.BackColor = (idx == 2 ? Color.FromArgb(190, 24, 93) : Color.FromArgb(236, 236, 233));
            // Despite the names, badBtn (white) is the text color of the selected tab and goodBtn
            // that of the others.
            Color badBtn = Color.White, goodBtn = Color.FromArgb(60, 72, 88);
            btnTabCash.ForeColor = (idx == 0 ? badBtn : goodBtn);
            btnTabCard.ForeColor = (idx == 1 ? badBtn : goodBtn);
            btnTabTrans.ForeColor = (idx == 3 ? badBtn : goodBtn);
            btnTabPts.ForeColor = (idx == 4 ? badBtn : goodBtn);
            if (btnTabCupon != null) btnTabCupon.ForeColor = (idx == 2 ? badBtn : goodBtn);
            // Transfer, points and voucher each return early after their own Recalc, so the card
            // and cash setup below runs only for idx 0 and 1.
            if (idx == 3) { txtTrans.Text = (Remaining() > 0 ? Remaining() : 0).ToString("0.##"); txtTrans.Focus(); txtTrans.SelectAll(); Recalc(); return; }
            if (idx == 4) { RefreshPts(); if (txtPts != null) { txtPts.Focus(); txtPts.SelectAll(); } Recalc(); return; }
            if (idx == 2) { if (txtCupon != null) { txtCupon.Text = (Remaining() > 0 ? Remaining() : 0).ToString("0.##"); txtCupon.Focus(); txtCupon.SelectAll(); } Recalc(); return; }
            if (cardMode)
            {
                txtCardAmt.Text = (Remaining() > 0 ? Remaining() : 0).ToString("0.##");
                // An empty string from Mp.TerminalId is shown as "(未设置)".
                lblTerminal.Text = Lang.T("终端: ") + (Mp.TerminalId() == "" ? Lang.T("(未设置)") : Mp.TerminalId());
                if (btnMT != null) btnMT.Focus(); else { txtCardAmt.Focus(); txtCardAmt.SelectAll(); }   // 两个品牌键都在可见焦点上; 金额框回车也能直接刷
                lblCardStatus.ForeColor = Color.FromArgb(120, 132, 150);
                lblCardStatus.Text = Lang.T("按 1 = MT 刷卡机 / 按 2 = ST (Getnet); 也可点上面按钮");
            }
            else txtCash.Focus();
            Recalc();
        }

        // ---------------- 现金 ----------------
        private void AddCash()
        {
            if (busy) return;
            // Parse failures give 0, which is rejected below with a prompt.
            decimal amt = Util.ParseDec(txtCash.Text, 0);
            if (amt <= 0) { MessageBox.Show(Lang.T("请输入收到现金"), Lang.T("提示"), MessageBoxButtons.OK, MessageBoxIcon.Warning); txtCash.Focus(); txtCash.SelectAll(); return; }
            decimal rem = Remaining();
            // Extra cash after the order is settled is refused, so change is only ever computed
            // within one line.
            if (Settled()) { Sound.Warn(); MessageBox.Show(Lang.T("本单已收够了"), Lang.T("提示"), MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            decimal use, received;
            // Positive total: apply at most the remainder and keep the full handed amount. Total
            // 100, 30 paid, 120 handed in: use 70, received 120, change 50.
            if (total >= 0) { use = amt < rem ? amt : rem; received = amt; }
            else { decimal need = -rem; use = -(amt < need ? amt : need); received = 0; }
            PayLine p = new PayLine { Forma = "Efectivo", Amount = use, Received = received };
            Pays.Add(p);
            txtCash.Clear();
            // Resets any leftover card result text, since the latest line is now cash.
            lblCardStatus.Text = Lang.T("未刷卡");
            Sound.Note();
            Recalc();
            txtCash.Focus();
        }

        // ---------------- 刷卡 (MT 真 API / ST) ----------------
        private bool InAmountBox()
        {
            return (txtCardAmt != null && txtCardAmt.Focused) || (txtCash != null && txtCash.Focused)
                || (txtTrans != null && txtTrans.Focused) || (txtTransRef != null && txtTransRef.Focused)
                || (txtPts != null && txtPts.Focused);
        }

        /// <summary>
        /// Validates the card amount without adding anything. It must be positive and no more than
        /// the remainder plus the 0.0005 tolerance. With a negative total the remainder is
        /// negative, so every positive amount is refused.
        /// </summary>
        private bool CardAmtOk(out decimal amt)
        {
            amt = Util.ParseDec(txtCardAmt.Text, 0);
            if (amt <= 0) { MessageBox.Show(Lang.T("请输入刷卡金额"), Lang.T("提示"), MessageBoxButtons.OK, MessageBoxIcon.Warning); txtCardAmt.Focus(); txtCardAmt.SelectAll(); return false; }
            if (amt > Remaining() + 0.0005m) { Sound.Warn(); MessageBox.Show(Lang.T("刷卡金额不能超过待收 ") + Util.Money(Remaining()), Lang.T("提示"), MessageBoxButtons.OK, MessageBoxIcon.Warning); txtCardAmt.Focus(); txtCardAmt.SelectAll(); return false; }
            return true;
        }

        // ---------------- 刷卡动作必须"能退出" (刷卡机读不到/没反应): ----------------
        //  a) 在后台线程里跑 Mp.Pay, 取消按钮置位 cancelReq, 由回调传给 Mp.Pay;
        //  b) 主线程泵消息, 最多等 200 秒 -> 完成 / 取消 / 超时都立刻返回, 界面不会卡死;
        //  c) 发送期间只留一个大的"取消刷卡"按钮;
        //  d) 终端或令牌未设置时转到手刷, 手动输入授权号入账。
        private void CardViaMT()
        {
            if (busy) return;
            decimal amt; if (!CardAmtOk(out amt)) return;

            string tid = Mp.TerminalId();
            // With no terminal id or token, it goes straight to manual entry for the same amount.
            if (tid == "" || !Mp.TokenSet())
            {
                lblCardStatus.ForeColor = Color.FromArgb(200, 130, 20);
                lblCardStatus.Text = Lang.T("未找到刷卡机 (") + (tid == "" ? Lang.T("终端未设置") : Lang.T("令牌未设置")) + Lang.T(") -> 转到手刷");
                Sound.Warn();
                HandSwipe("MT", amt);
                return;
            }

            // busy must be set before the pump loop starts. Otherwise DoEvents would let the add,
            // delete, confirm and Esc handlers run in the middle of the payment.
            busy = true;
            // Clears any cancel left over from an earlier attempt.
            cancelReq = false;
            btnOk.Enabled = false;
            // 刷卡机发送期间: 切换键藏掉, 只留一个大的"取消刷卡"按钮
            if (btnMT != null) btnMT.Visible = false;
            if (btnST != null) btnST.Visible = false;
            if (btnCardCancel != null) { btnCardCancel.Enabled = true; btnCardCancel.Visible = true; }
            lblCardStatus.ForeColor = Color.FromArgb(226, 59, 46);
            lblCardStatus.Text = Lang.T("正在送金额到刷卡机…请顾客刷卡");

            string raw = null;
            // raw is written on the worker and read on the UI thread only after the loop. An
            // exception is turned into an ok:false text so the normal failure branch below reports
            // its message.
            Thread th = new Thread(() => { try { raw = Mp.Pay(amt, "POS", true, () => cancelReq); } catch (Exception x) { raw = "{\"ok\":false,\"error\":\"" + x.Message + "\"}"; } });
            // A background thread does not keep the process alive if the app exits mid-wait.
            th.IsBackground = true;
            th.Start();
            // 200s: 顾客有时慢 (大额/插卡/PIN)
            DateTime t0 = DateTime.Now;
            // Polls every 80 ms and keeps the window responsive. The loop ends when the worker
            // finishes or after 200 s.
            while (th.IsAlive && (DateTime.Now - t0).TotalSeconds < 200) { Application.DoEvents(); Thread.Sleep(80); }
            // On timeout, the flag is raised so the still-running call can see it. raw is still
            // null, which leads to the timeout branch.
            if (th.IsAlive) cancelReq = true;

            // UI state is restored before the result is checked, so every branch below leaves the
            // brand buttons visible again.
            busy = false;
            if (btnCardCancel != null) btnCardCancel.Visible = false;
            if (btnMT != null) btnMT.Visible = true;
            if (btnST != null) btnST.Visible = true;

            if (raw == null)
            {
                lblCardStatus.ForeColor = Color.FromArgb(192, 57, 43);
                lblCardStatus.Text = Lang.T("超时: 未收到刷卡结果");
                Sound.Warn();
                Recalc();
                return;
            }
            string rawStatus = Mp.Json(raw, "status");
            if (rawStatus == "canceled")
            {
                lblCardStatus.ForeColor = Color.FromArgb(120, 132, 150);
                lblCardStatus.Text = Lang.T("刷卡已取消 (刷卡机同步取消)");
                Sound.Warn();
                Recalc();
                return;
            }
            if (Mp.JsonOk(raw))
            {
                string order = Mp.Json(raw, "orderId");
                AddCard(amt, "MT", order);
                lblCardStatus.ForeColor = Color.FromArgb(30, 126, 70);
                lblCardStatus.Text = Lang.T("刷卡成功 (MT)") + (rawStatus == "" ? "" : " (" + rawStatus + ")") + Lang.T("  单号 ") + order;
                Sound.Note();
                txtCardAmt.Clear();
                // The order is fully paid, so after about 0.9 s of repainting it confirms without
                // a key press. Any shortfall keeps the dialog open.
                if (Remaining() <= 0.0005m) { PumpFor(900); Confirm(); return; }   // 扣清了就自动过账, 跟收现金一样
                Recalc();
            }
            else
            {
                string err = Mp.Json(raw, "reason");
                // Falls back from reason, to detail, to error.
                string reason = err != "" ? err : (Mp.Json(raw, "detail") != "" ? Mp.Json(raw, "detail") : Mp.Json(raw, "error"));
                // With no usable field, up to 200 characters of the raw reply are shown.
                if (reason == "") reason = raw.Length > 200 ? raw.Substring(0, 200) : raw;
                lblCardStatus.ForeColor = Color.FromArgb(192, 57, 43);
                lblCardStatus.Text = Lang.T("刷卡失败: ") + reason;
                Sound.Warn();
                Recalc();
            }
        }

        // 把消息泵完, 给窗口一点点时间重绘 (刷卡成功后先让界面显示已收够再过账)
        private void PumpFor(int ms)
        {
            DateTime t0 = DateTime.Now;
            // Sleeps 40 ms per loop and runs DoEvents so paint messages are processed before
            // Confirm closes the form.
            while ((DateTime.Now - t0).TotalMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(40); }
        }

        // ST = Getnet 刷卡机: 尚未对接, 走手刷。
        private void CardViaST()
        {
            if (busy) return;
            // It shares the amount checks with CardViaMT but never touches the worker path.
            decimal amt; if (!CardAmtOk(out amt)) return;
            lblCardStatus.ForeColor = Color.FromArgb(200, 130, 20);
            lblCardStatus.Text = Lang.T("ST (Getnet) 刷卡机尚未对接 -> 手刷");
            HandSwipe("ST", amt);
        }

        private void AddCard(decimal amt, string obs, string refv)
        {
            // Null channel and reference become "", which FormaNota's == "" tests rely on.
            PayLine p = new PayLine { Forma = "Tarjeta", Amount = amt, Ref = refv ?? "", Channel = obs ?? "" };
            Pays.Add(p);
            Recalc();
        }

        /// <summary>
        /// Records a card line from a modal form instead of a terminal reply. The channel is tagged
        /// "-manual" and hf.Auth is stored as the reference. Unlike CardViaMT it never confirms by
        /// itself, only moves focus to the OK button.
        /// </summary>
        private void HandSwipe(string channel, decimal amt)
        {
            using (HandSwipeForm hf = new HandSwipeForm(channel, amt))
            {
                if (hf.ShowDialog(this) == DialogResult.OK)
                {
                    AddCard(amt, channel + "-manual", hf.Auth);
                    lblCardStatus.ForeColor = Color.FromArgb(30, 126, 70);
                    lblCardStatus.Text = Lang.T("已手刷入账 (") + channel + ")" + (hf.Auth == "" ? "" : Lang.T("  授权号 ") + hf.Auth) + (Remaining() <= 0.0005m ? Lang.T("  按回车过账 / Enter para cobrar") : "");
                    Sound.Note();
                    FocusAfterCard();
                    // FocusAfterCard runs before this Clear. The card box has no TextChanged
                    // handler, so clearing has no other effect.
                    txtCardAmt.Clear();   // 手刷入账后清金额框 -> 不会残留上一次的数字(模式切换会回填 Remaining)
                }
                else
                {
                    lblCardStatus.ForeColor = Color.FromArgb(120, 132, 150);
                    lblCardStatus.Text = Lang.T("未刷卡");
                }
            }
        }

        private void CardAmountEnter()
        {
            // One Enter handler serves both steps: confirm once settled, otherwise charge the
            // typed amount.
            if (Settled() && Pays.Count > 0) { Confirm(); return; }
            CardViaMT();
        }

        private void FocusAfterCard()
        {
            // Moves focus only when Confirm would actually succeed. Otherwise focus stays where it
            // was.
            if (Remaining() <= 0.0005m && Pays.Count > 0 && btnOk != null && btnOk.Enabled)
            {
                btnOk.Focus();
                ActiveControl = btnOk;
            }
        }

        // ---------------- 通用 ----------------
        private void DelSel()
        {
            if (busy) return;
            // Grid rows are added in Pays order and cannot be sorted, so the row index is also the
            // Pays index. Out-of-range or no selection does nothing.
            int i = dgv.CurrentRow != null ? dgv.CurrentRow.Index : -1;
            if (i < 0 || i >= Pays.Count) return;
            // Card lines need an extra OK/Cancel prompt before removal. Other types are removed at
            // once.
            if (Pays[i].Forma == "Tarjeta" && MessageBox.Show(Lang.T("这笔刷卡已经成功, 确定删除吗?"), Lang.T("提示"), MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) return;
            Pays.RemoveAt(i);
            Recalc();
        }

        private static string FormaName(string f)
        {
            // Any other value, such as "Cupon", is shown as stored. Null shows as "".
            switch (f) { case "Efectivo": return Lang.T("现金 Efectivo");
                case "Tarjeta": return Lang.T("刷卡 Tarjeta");
                case "Transferencia": return Lang.T("转账 Transfer.");
                case "Puntos": return Lang.T("积分抵扣");
            }
            return f ?? "";
        }

        private static string FormaNota(PayLine p)
        {
            // Cash shows its change. Card joins channel and reference. Other types show Ref.
            if (p.Forma == "Efectivo") return p.Received > p.Amount ? Lang.T("找零 ") + Util.Money(p.Received - p.Amount) : "";
            if (p.Forma == "Tarjeta") return ((p.Channel == "" ? "" : p.Channel + "  ") + (p.Ref == "" ? "" : Lang.T("单号 ") + p.Ref)).Trim();
            return p.Ref ?? "";
        }

        // 单引号内的 MySQL 字符串: 反斜杠和单引号都要转义
        private static string SqlText(string s)
        {
            // Doubles backslashes and single quotes, so a\b'c becomes a\\b''c.
            return (s ?? "").Replace("\\", "\\\\").Replace("'", "''");
        }

        // 代金券读 (只读): 存在/未用/未作废/未过期/消费够最低
        private bool LookupCupon(string no, out decimal importe, out string err)
        {
            importe = 0; err = null;
            try {
                string q = SqlText(no);
                // Column order read below: 0 amount, 1 used flag, 2 blocked flag, 3 minimum spend,
                // 4 expiry as yyyy-MM-dd or "".
                var rows = Db.Rows("SELECT CONVERT(Importe,CHAR), CONVERT(Usado,CHAR), CONVERT(IFNULL(Bloqueado,0),CHAR), CONVERT(MiniImporte,CHAR), IFNULL(DATE_FORMAT(FechaCaducada,'%Y-%m-%d'),'') FROM cupon WHERE DocumentoNo='" + q + "' LIMIT 1", 5);
                if (rows.Count == 0) { err = Lang.T("券号不存在: ") + no; return false; }
                string[] r = rows[0];
                if (r[1] == "1") { err = Lang.T("该券已使用过"); return false; }
                if (r[2] == "1") { err = Lang.T("该券已作废"); return false; }
                // yyyy-MM-dd strings sort like dates, so a voucher expiring today is still valid.
                // One dated yesterday fails.
                if (r[4] != "" && String.Compare(r[4], DateTime.Today.ToString("yyyy-MM-dd")) < 0) { err = Lang.T("该券已过期"); return false; }
                decimal mn = Util.ParseDec(r[3], 0);
                // The minimum applies to the whole order total, not the remainder.
                if (mn > 0 && total < mn) { err = Lang.T("未达最低消费 ") + Util.Money(mn); return false; }
                importe = Util.ParseDec(r[0], 0); return true;
            } catch (Exception x) { err = Lang.T("读取失败: ") + x.Message; return false; }
        }

        /// <summary>
        /// Adds a voucher line by code and marks the row used. It returns false only when no row is
        /// found. Every other outcome, including rejection, returns true with a reason in lblHint.
        /// </summary>
        private bool TryApplyCupon(string code)
        {
            try {
                string q = SqlText(code);
                // Column order differs from LookupCupon: 0 code, 1 amount, 2 minimum, 3 used, 4
                // blocked, 5 expiry.
                var rows = Db.Rows("SELECT CONVERT(DocumentoNo,CHAR), CONVERT(Importe,CHAR), CONVERT(MiniImporte,CHAR), CONVERT(Usado,CHAR), CONVERT(IFNULL(Bloqueado,0),CHAR), IFNULL(DATE_FORMAT(FechaCaducada,'%Y-%m-%d'),'') FROM cupon WHERE DocumentoNo='" + q + "' LIMIT 1", 6);
                if (rows.Count == 0) return false;
                string[] r = rows[0];
                if (r[3] == "1") { Sound.Warn(); lblHint.Text = Lang.T("该代金券已使用过"); return true; }
                if (r[4] == "1") { Sound.Warn(); lblHint.Text = Lang.T("该代金券已作废"); return true; }
                if (r[5] != "" && String.Compare(r[5], DateTime.Today.ToString("yyyy-MM-dd")) < 0) { Sound.Warn(); lblHint.Text = Lang.T("该代金券已过期"); return true; }
                decimal imp = Util.ParseDec(r[1], 0);
                decimal minimo = Util.ParseDec(r[2], 0);
                if (minimo > 0 && total < minimo) { Sound.Warn(); lblHint.Text = Lang.T("未达最低消费 ") + Util.Money(minimo); return true; }
                // Authorisation is asked only after the voucher passes its checks. A refusal adds
                // nothing.
                if (Auth != null && !Auth("Cupon")) return true;
                decimal rem = Remaining();
                // No positive remainder, so a negative total never takes a code voucher.
                if (rem <= 0) { Sound.Warn(); lblHint.Text = Lang.T("本单已收够了"); return true; }
                // Applies at most the remainder. A 50 voucher on 30 owed adds 30.
                decimal use = imp < rem ? imp : rem;
                PayLine p = new PayLine { Forma = "Cupon", Amount = use, Ref = code };
                Pays.Add(p);
                // The used flag is written here, when the line is added, not in Confirm.
                Db.Exec("UPDATE cupon SET Usado=1, TiempoUsado=NOW() WHERE DocumentoNo='" + q + "'");
                Sound.Note();
                lblHint.Text = Lang.T("代金券 ") + code + "  抵扣 " + Util.Money(use);
                Recalc();
                if (Settled() && Pays.Count > 0 && btnOk != null && btnOk.Enabled) btnOk.Focus();
                return true;
            
            } catch (Exception x) { lblHint.Text = Lang.T("代金券读取失败: ") + x.Message; return true; }
        }

        private void AddCupon()
        {
            if (busy) return;
            // Authorisation comes before the amount is even parsed.
            if (Auth != null && !Auth("Cupon")) return;
            decimal amt = Util.ParseDec(txtCupon.Text, 0);
            if (amt <= 0) { MessageBox.Show(Lang.T("请输入代金券金额"), Lang.T("提示"), MessageBoxButtons.OK, MessageBoxIcon.Warning); txtCupon.Focus(); txtCupon.SelectAll(); return; }
            decimal rem = Remaining();
            if (Settled()) { Sound.Warn(); MessageBox.Show(Lang.T("本单已收够了"), Lang.T("提示"), MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            decimal use;
            // Same clipping as AddCash, minus the received amount. The voucher number is free text
            // and is not looked up.
            if (total >= 0) { use = amt < rem ? amt : rem; }
            else { decimal need = -rem; use = -(amt < need ? amt : need); }
            PayLine p = new PayLine { Forma = "Cupon", Amount = use, Ref = txtCuponNo.Text.Trim() };
            Pays.Add(p);
            txtCupon.Clear(); txtCuponNo.Clear();
            Sound.Note();
            Recalc();
            if (Settled() && Pays.Count > 0 && btnOk != null && btnOk.Enabled) btnOk.Focus();
        }

        private void AddTrans()
        {
            if (busy) return;
            // Asks authorisation before any amount check.
            if (Auth != null && !Auth("Transferencia")) return;
            decimal amt = Util.ParseDec(txtTrans.Text, 0);
            if (amt <= 0) { MessageBox.Show(Lang.T("请输入转账金额"), Lang.T("提示"), MessageBoxButtons.OK, MessageBoxIcon.Warning); txtTrans.Focus(); txtTrans.SelectAll(); return; }
            decimal rem = Remaining();
            if (Settled()) { Sound.Warn(); MessageBox.Show(Lang.T("本单已收够了"), Lang.T("提示"), MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            decimal use;
            if (total >= 0) { use = amt < rem ? amt : rem; }
            else { decimal need = -rem; use = -(amt < need ? amt : need); }
            PayLine p = new PayLine { Forma = "Transferencia", Amount = use, Ref = txtTransRef.Text.Trim() };
            Pays.Add(p);
            txtTrans.Clear(); txtTransRef.Clear();
            Sound.Note();
            Recalc();
            // Focus goes to confirm once settled, otherwise back to the amount box for another
            // transfer.
            if (Settled() && Pays.Count > 0) { if (btnOk != null && btnOk.Enabled) { btnOk.Focus(); } }
            else txtTrans.Focus();
        }

        // ---------------- 积分抵扣 ----------------
        private int MaxUsablePts()
        {
            // Returns 0 with no member or when points are off.
            if (M == null || !MbrCfg.On) return 0;
            // A non-positive configured point value falls back to 0.10 per point.
            decimal pv = MbrCfg.PointValue > 0 ? MbrCfg.PointValue : 0.10m;
            // The points discount is capped both by MaxPct of the total, less points lines already
            // added, and by the remainder. Example: total 80, MaxPct 50, remainder 30, value 0.10:
            // min(40, 30) = 30 gives 300 points, then limited to the member's unused balance.
            decimal capD = total * ((decimal)MbrCfg.MaxPct / 100m) - PointsAmount();
            decimal cap = Remaining() > 0 ? Remaining() : 0;
            decimal d = capD < cap ? capD : cap;
            if (d < 0) d = 0;
            // Flooring keeps the points' value at or below the cap: d = 30.05 at 0.10 gives 300,
            // not 301.
            int maxpts = (int)Math.Floor(d / pv);
            // Points already placed in lines are taken off the member's balance.
            maxpts = Math.Min(maxpts, M.Puntos - PointsUsed());
            if (maxpts < 0) maxpts = 0;
            return maxpts;
        }

        private void FillMaxPoints()
        {
            // Opens the member picker first and stops if the picker leaves M null.
            if (M == null) { PickMember(); if (M == null) return; }
            txtPts.Text = MaxUsablePts().ToString();
            txtPts.Focus(); txtPts.SelectAll();
        }

        private void RefreshPts()
        {
            if (lblMbr == null) return;
            // pv uses the same 0.10 fallback as MaxUsablePts, while the text shows the configured
            // PointValue as is.
            decimal pv = MbrCfg.PointValue > 0 ? MbrCfg.PointValue : 0.10m;
            if (M == null)
            {
                lblMbr.Text = Lang.T("未选会员") + "  -  " + Lang.T("点「选择会员」");
                lblPtsInfo.Text = MbrCfg.On ? Lang.T("1 积分 = ") + MbrCfg.PointValue.ToString("0.####") + Lang.T(" 元") : Lang.T("积分制度未启用");
                return;
            }
            lblMbr.Text = M.Name + "   " + M.Card + "   " + Mbr.LevelName(M.Nivel);
            lblPtsInfo.Text = Lang.T("可用积分: ") + M.Puntos.ToString() + "   " + Lang.T("最多可抵 ") + Util.Money((decimal)MaxUsablePts() * pv) + "    1 " + Lang.T("积分 = ") + MbrCfg.PointValue.ToString("0.####") + Lang.T(" 元");
        }

        private void PickMember()
        {
            // The picker receives the same Auth callback.
            using (MemberPickForm f = new MemberPickForm(Auth))
            {
                if (f.ShowDialog(this) == DialogResult.OK)
                {
                    M = f.Picked;
                    RefreshPts();
                    if (M != null && txtPts != null) { txtPts.Focus(); txtPts.SelectAll(); }
                }
            }
        }

        // 积分抵扣: 需授权, 受最低使用量、会员积分和本单上限限制
        private void AddPoints()
        {
            // The checks run in this order: points on, authorisation, member, a positive integer,
            // the MinRedeem floor, the member's unused balance, then the order cap.
            if (busy) return;
            if (!MbrCfg.On) { MessageBox.Show(Lang.T("积分制度未启用"), Lang.T("提示"), MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            if (Auth != null && !Auth("Puntos")) return;
            if (M == null) { PickMember(); if (M == null) return; }
            int use;
            if (!Int32.TryParse(txtPts.Text.Trim(), out use) || use <= 0)
            { MessageBox.Show(Lang.T("请输入使用积分"), Lang.T("提示"), MessageBoxButtons.OK, MessageBoxIcon.Warning); txtPts.Focus(); txtPts.SelectAll(); return; }
            if (use < MbrCfg.MinRedeem) { MessageBox.Show(Lang.T("最少使用 ") + MbrCfg.MinRedeem.ToString() + Lang.T(" 积分"), Lang.T("提示"), MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            int left = M.Puntos - PointsUsed();
            if (use > left) { MessageBox.Show(Lang.T("积分不足, 当前 ") + left.ToString(), Lang.T("提示"), MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            int maxpts = MaxUsablePts();
            if (use > maxpts) { MessageBox.Show(Lang.T("本单最多可用 ") + maxpts.ToString() + Lang.T(" 积分"), Lang.T("提示"), MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            decimal pv = MbrCfg.PointValue > 0 ? MbrCfg.PointValue : 0.10m;
            // Points to money, rounded by Util.Round2, then clipped to the remainder: 300 points
            // at 0.10 make 30.00, and with 25 owed the line is 25.
            decimal amt = Util.Round2(use * pv);
            decimal rem = Remaining();
            if (amt > rem) amt = rem;
            if (amt <= 0) { MessageBox.Show(Lang.T("本单已收够了"), Lang.T("提示"), MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            // Pts keeps the requested count even when the amount was clipped. PointsUsed sums that
            // count.
            PayLine p = new PayLine { Forma = "Puntos", Amount = amt, Pts = use, Ref = use.ToString() + Lang.T(" 分") };
            Pays.Add(p);
            txtPts.Clear();
            Sound.Note();
            Recalc();
            RefreshPts();
            if (Settled() && Pays.Count > 0 && btnOk != null && btnOk.Enabled) btnOk.Focus();
        }

        public int PointsUsed()
        {
            int s = 0;
            // Counts points across all "Puntos" lines, so repeated redemptions in one order add
            // up.
            foreach (PayLine p in Pays) if (p.Forma == "Puntos") s += p.Pts;
            return s;
        }

        public decimal PointsAmount()
        {
            decimal s = 0;
            // The money value of points lines. MaxUsablePts subtracts it from the percentage cap.
            foreach (PayLine p in Pays) if (p.Forma == "Puntos") s += p.Amount;
            return s;
        }

        /// <summary>
        /// The only path to DialogResult.OK. It needs at least one line and a settled order. The
        /// shortfall is shown as an absolute value, so negative totals read the same.
        /// </summary>
        private void Confirm()
        {
            if (busy) return;
            if (Pays.Count == 0) { MessageBox.Show(Lang.T("还没有收到任何付款"), Lang.T("提示"), MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            if (!Settled()) { Sound.Warn(); decimal rem = Remaining(); MessageBox.Show(Lang.T("还差 ") + Util.Money(Math.Abs(rem)) + Lang.T(", 请继续收款"), Lang.T("提示"), MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            DialogResult = DialogResult.OK;
            Close();
        }

        public void EnterOrConfirm()
        {
            // One Enter in the cash box both adds cash and, once settled, confirms.
            if (Settled() && Pays.Count > 0) { Confirm(); return; }   // 已收够了再按回车 = 结账
            AddCash();
        }
    }
}
