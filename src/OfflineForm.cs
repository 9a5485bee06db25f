/*
 * Runs a Windows Forms cashier screen that sells from a local product and employee cache while the
 * database may be unreachable. Scanned or typed codes become OffLine objects in the cart list.
 * Redraw copies that list into the grid in order, so grid row i is cart[i], and discounts, price
 * mode and holds all edit those same line objects. Paying copies the cart into an OffSale, saves
 * it through Offline, prints a receipt as printer command bytes and then clears the cart. A
 * cashier must be picked through Gate first, and queued sales are uploaded on demand, one minute
 * after the form is shown, and after each sale when the database answers.
 */
namespace FenlaLor
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Text;
    using System.Windows.Forms;

    /// <summary>
    /// Wukong POS 离线收银终端 — offline cashier.
    /// Reads products and employees from the local cache; sales are written to the local
    /// queue and synced up when the DB is reachable again.
    /// </summary>
    internal class OfflineForm : Form
    {
        // Cart grid columns: Código / Nombre / Cant / Precio / Desc% / Subtotal.
        const int OCOL_CODE = 0, OCOL_NAME = 1, OCOL_QTY = 2, OCOL_PRICE = 3, OCOL_DISC = 4, OCOL_SUB = 5;

        // ---------- state ----------
        private readonly List<OffLine> cart = new List<OffLine>();
        /// <summary>
        /// Parked carts, oldest first: ToggleHold appends to the end and restores index 0, so held
        /// sales come back in the order they were parked. Nothing in this form writes them to the
        /// Offline queue.
        /// </summary>
        private readonly List<OffSale> holds = new List<OffSale>();
        /// <summary>
        /// Passed to every p.Price call, so it decides which price a product line gets; ToggleMode
        /// flips it and reprices the lines already in the cart.
        /// </summary>
        private bool mayoreo;                 // false=零售 true=批发
        /// <summary>
        /// Stays null until Gate succeeds. DoPay will not save while it is null unless a gate is
        /// then passed, and its Id becomes the sale's Operador.
        /// </summary>
        private OffEmp current;               // 当前收银员 (picked via login gate / F5)
        /// <summary>
        /// Assigned only after Offline.SaveSale succeeds, so F8 and the ribbon label never point at
        /// a sale that failed to save.
        /// </summary>
        private OffSale lastSale;             // most recent saved offline sale (F8 须再印上一单)

        // ---------- designer-style widgets ----------
        private Label lblCajero, lblTotal, lblCnt, lblMode, lblSt, lblCache, lblLast, lblHold;
        private TextBox txtScan;
        private DataGridView dgv;
        private Button btnMode, btnPay;
        private ToolTip tips;
        private Timer tmSync;
        private ToolStripStatusLabel sl;
        private string errDummy = "";

        // ---------- ctor ----------
        public OfflineForm()
        {
            // ---- Form ----
            this.Text = Lang.T("Wukong POS 离线收银终端");
            this.StartPosition = FormStartPosition.CenterScreen;
            this.ClientSize = new Size(1180, 770);
            this.MinimumSize = new Size(1000, 680);
            this.Font = new Font("Microsoft YaHei", 10.5F);
            // Lets Form_KeyDown see each key before the focused control, so function keys and Ctrl
            // shortcuts work while the scan box has focus.
            this.KeyPreview = true;
            this.tips = new ToolTip();

            // ---- top panel (Dock Top) ----
            Panel top = new Panel();
            top.Dock = DockStyle.Top;
            top.Height = 100;
            top.BackColor = Color.FromArgb(245, 247, 251);
            this.Controls.Add(top);

            Label head = new Label();
            head.Text = Lang.T("离线收银 (断网可用)");
            head.Font = new Font("Microsoft YaHei", 16F, FontStyle.Bold);
            head.ForeColor = ZcbTheme.Primary;
            head.SetBounds(16, 8, 420, 34);
            top.Controls.Add(head);

            lblCache = new Label();   // cache line under the title (updated by UpdateHeader)
            lblCache.ForeColor = Color.FromArgb(120, 132, 150);
            lblCache.SetBounds(16, 44, 560, 22);
            top.Controls.Add(lblCache);

            // cashier + switch-user
            Label clab = new Label();
            clab.Text = Lang.T("收银员:");
            clab.SetBounds(648, 12, 70, 24);
            top.Controls.Add(clab);
            lblCajero = new Label();
            lblCajero.Font = new Font("Microsoft YaHei", 12F, FontStyle.Bold);
            lblCajero.ForeColor = Color.FromArgb(30, 126, 70);
            lblCajero.SetBounds(718, 10, 240, 28);
            lblCajero.Text = Lang.T("(未登入)");
            top.Controls.Add(lblCajero);

            Button btnLogout0 = new Button();
            btnLogout0.Text = Lang.T("切换员工");
            btnLogout0.SetBounds(972, 8, 118, 32);
            // This button switches cashier without clearing the cart, unlike F5 / LogoutSwitch,
            // which asks first and then empties it. Cancelling the gate here leaves the current
            // cashier unchanged.
            btnLogout0.Click += (s, e) => { Gate(); };
            top.Controls.Add(btnLogout0);

            // toolbar row
            btnMode = new Button();
            btnMode.Text = Lang.T("零售价 F9");
            btnMode.SetBounds(648, 50, 118, 34);
            btnMode.Click += (s, e) => { ToggleMode(); };
            top.Controls.Add(btnMode);

            Button btnRefresh = new Button();
            btnRefresh.Text = Lang.T("刷新缓存");
            btnRefresh.SetBounds(772, 50, 104, 34);
            btnRefresh.Click += (s, e) => { DoRefresh(); };
            top.Controls.Add(btnRefresh);

            Button btnTask = new Button();
            btnTask.Text = Lang.T("装定时刷新");
            btnTask.SetBounds(882, 50, 104, 34);
            btnTask.Click += (s, e) => { DoInstallTask(); };
            top.Controls.Add(btnTask);

            Button btnSync = new Button();
            btnSync.Text = Lang.T("同步待传");
            btnSync.SetBounds(992, 50, 104, 34);
            btnSync.Click += (s, e) => { DoSync(true); };
            top.Controls.Add(btnSync);

            // ---- scan bar ----
            Panel scanBar = new Panel();
            scanBar.Dock = DockStyle.Top;
            scanBar.Height = 56;
            this.Controls.Add(scanBar);

            Label lblScan = new Label();
            lblScan.Text = Lang.T("扫码 / 输入编号:");
            lblScan.SetBounds(16, 14, 150, 26);
            scanBar.Controls.Add(lblScan);

            txtScan = new TextBox();
            txtScan.Font = new Font("Microsoft YaHei", 16F);
            txtScan.SetBounds(172, 8, 640, 38);
            scanBar.Controls.Add(txtScan);
            txtScan.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Enter)
                {
                    // Enter takes the whole box text and clears the box before adding, so the next
                    // scan starts empty even if the lookup fails. The key is suppressed so it is
                    // not passed on to the box.
                    e.SuppressKeyPress = true;
                    string code = txtScan.Text;
                    txtScan.Clear();
                    AddByCode(code);
                }
            };

            Button btnSearch = new Button();
            btnSearch.Text = Lang.T("搜索 Ctrl+F");
            btnSearch.SetBounds(820, 8, 150, 38);
            btnSearch.Click += (s, e) => { SearchDlg(); };
            scanBar.Controls.Add(btnSearch);

            // ---- cart grid: Dock Fill ----
            dgv = new DataGridView();
            dgv.Dock = DockStyle.Fill;
            // Read-only with single full-row selection: lines change only through the ribbon and
            // keyboard actions, never by editing cells.
            dgv.ReadOnly = true;
            dgv.AllowUserToAddRows = false;
            dgv.AllowUserToResizeRows = false;
            dgv.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            dgv.MultiSelect = false;
            dgv.RowHeadersVisible = false;
            dgv.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            dgv.ColumnHeadersHeight = 52;
            dgv.EnableHeadersVisualStyles = false;
            dgv.ColumnHeadersDefaultCellStyle.Font = new Font("Microsoft YaHei", 11.5F, FontStyle.Bold);
            dgv.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(228, 235, 246);
            dgv.ColumnHeadersDefaultCellStyle.ForeColor = Color.FromArgb(45, 58, 75);
            dgv.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            dgv.ColumnHeadersDefaultCellStyle.Padding = new Padding(4, 0, 4, 0);
            // With Fill sizing the FillWeight values are relative shares. They sum to 107, so the
            // name column gets 42/107, about 39% of the width.
            dgv.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            dgv.Columns.Add("code", Lang.T("编号"));
            dgv.Columns[0].FillWeight = 16;
            dgv.Columns.Add("name", Lang.T("名称 西语 / 中文"));
            dgv.Columns[1].FillWeight = 42;
            dgv.Columns.Add("qty", Lang.T("数量"));
            dgv.Columns[2].FillWeight = 10;
            dgv.Columns.Add("price", Lang.T("单价"));
            dgv.Columns[3].FillWeight = 14;
            dgv.Columns.Add("disc", Lang.T("折扣%"));
            dgv.Columns[4].FillWeight = 9;
            dgv.Columns.Add("sub", Lang.T("小计"));
            dgv.Columns[5].FillWeight = 16;
            foreach (DataGridViewColumn col in dgv.Columns) col.SortMode = DataGridViewColumnSortMode.NotSortable;   // 行号即 cart 下标
            dgv.Columns[2].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            dgv.Columns[3].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            dgv.Columns[4].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            dgv.Columns[5].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            this.Controls.Add(dgv);

            // ---- bottom ribbon (Dock Bottom) ----
            Panel ribbon = new Panel();
            ribbon.Dock = DockStyle.Bottom;
            ribbon.Height = 170;
            ribbon.BackColor = Color.FromArgb(245, 247, 251);
            this.Controls.Add(ribbon);

            // fkeys, facts and ftip are parallel arrays read with the same index i. A key added to
            // one must go at the same position in the other two, because the loop length comes
            // from fkeys alone.
            string[] fkeys = { "F1 帮助", "F2 计算器", "F3 开钱箱", "F4 单据记录",
                               "F5 换账号", "F6 价格查询", "F7 产品编辑", "F8 重打印",
                               "F9 批发价", "F10 系统设置", "F11 刷卡设置" };
            EventHandler[] facts = {
                (s, e) => { Help(); },
                (s, e) => { OpenCalculator(); },
                (s, e) => { OpenDrawer(); },
                (s, e) => { OpenOrders(); },
                (s, e) => { LogoutSwitch(); },
                (s, e) => { OpenPriceQuery(); },
                (s, e) => { OpenProductEdit(); },
                (s, e) => { ShowLast(); },
                (s, e) => { ToggleMode(); },
                (s, e) => { NeedOnline("F10 系统设置"); },
                (s, e) => { NeedOnline("F11 刷卡设置"); }
            };
            string[] ftip = {
                "F1 = 帮助", "F2 = 计算器", "F3 = 开收银箱", "F4 = 单据记录 (本机待传离线单: 查看 / 重打印)",
                "F5 = 注销 / 切换账号", "F6 = 价格查询 (缓存价格 / 名称)", "F7 = 产品编辑 (需联网)",
                "F8 = 重打印上一单 (或 Impr Pant)", "F9 = 零售价 / 批发价 切换",
                "F10 = 系统设置 (需联网 / 管理员)", "F11 = 刷卡机设置 (需联网 / 管理员)"
            };
            int rx = 12;
            for (int i = 0; i < fkeys.Length; i++)
            {
                Button b = new Button();
                // Translation runs first and then each space becomes a line break, so a label such
                // as "F1 帮助" shows the key on one line and the action below it.
                b.Text = Lang.T(fkeys[i]).Replace(" ", "\n");
                b.SetBounds(rx, 6, 84, 48);
                // Buttons are 84 wide on an 88 step. The eleventh starts at 12 + 10*88 = 892 and
                // ends at 976, left of the pay button at x = 990.
                rx += 88;
                b.Font = new Font("Microsoft YaHei", 8.5F);
                b.FlatStyle = FlatStyle.Flat;
                b.BackColor = Color.White;
                b.ForeColor = Color.FromArgb(60, 72, 88);
                b.Click += facts[i];
                tips.SetToolTip(b, Lang.T(ftip[i]));
                ribbon.Controls.Add(b);
            }

            // The tip strings only describe shortcuts; the keys themselves are handled in
            // Form_KeyDown.
            MkBtn(ribbon, "删除行", 12, 58, 130, 40, (s, e) => { DelRow(); }, "Ctrl+-");
            MkBtn(ribbon, "清空购物车", 150, 58, 140, 40, (s, e) => { ClearAll(true); }, "Ctrl+Del");
            MkBtn(ribbon, "全单打折", 298, 58, 130, 40, (s, e) => { DiscAllClick(); }, "数字 + Ctrl+T");
            MkBtn(ribbon, "单品打折", 436, 58, 130, 40, (s, e) => { DiscRowClick(); }, "数字 + Ctrl+P");
            MkBtn(ribbon, "挂账", 574, 58, 110, 40, (s, e) => { ToggleHold(); }, "Ctrl+G");

            lblLast = new Label();
            lblLast.ForeColor = Color.FromArgb(120, 132, 150);
            lblLast.SetBounds(12, 104, 620, 22);
            ribbon.Controls.Add(lblLast);
            lblHold = new Label();
            lblHold.ForeColor = Color.FromArgb(120, 132, 150);
            lblHold.SetBounds(640, 104, 318, 22);
            ribbon.Controls.Add(lblHold);

            lblMode = new Label();
            lblMode.Font = new Font("Microsoft YaHei", 11F, FontStyle.Bold);
            lblMode.SetBounds(12, 128, 150, 28);
            ribbon.Controls.Add(lblMode);
            lblCnt = new Label();
            lblCnt.SetBounds(168, 130, 220, 24);
            ribbon.Controls.Add(lblCnt);
            lblSt = new Label();
            lblSt.ForeColor = Color.FromArgb(120, 132, 150);
            lblSt.SetBounds(394, 130, 300, 24);
            ribbon.Controls.Add(lblSt);
            lblTotal = new Label();
            lblTotal.Font = new Font("Microsoft YaHei", 22F, FontStyle.Bold);
            lblTotal.ForeColor = Color.FromArgb(211, 32, 32);
            lblTotal.TextAlign = ContentAlignment.MiddleRight;
            lblTotal.SetBounds(700, 118, 278, 44);
            ribbon.Controls.Add(lblTotal);
            btnPay = new Button();
            btnPay.Text = Lang.T("收款 AV PAG");
            btnPay.Font = new Font("Microsoft YaHei", 13F, FontStyle.Bold);
            btnPay.SetBounds(990, 6, 166, 156);
            btnPay.BackColor = Color.FromArgb(30, 126, 70);
            btnPay.ForeColor = Color.White;
            btnPay.FlatStyle = FlatStyle.Flat;
            btnPay.Click += (s, e) => { DoPay(); };
            ribbon.Controls.Add(btnPay);

            // ---- status strip (Dock Bottom) ----
            StatusStrip ss = new StatusStrip();
            sl = new ToolStripStatusLabel(Lang.T("离线就绪"));
            sl.Name = "sl";
            ss.Items.Add(sl);
            this.Controls.Add(ss);

            // Fill control to the front so it takes the space left between the docked panels
            dgv.BringToFront();

            // ---- events ----
            this.Load += (s, e) =>
            {
                // Load fires before Shown, so Offline.Ensure is called before the first Redraw and
                // UpdateHeader read from Offline and before Gate opens the login dialog.
                Offline.Ensure();
                ShowMode();
                Redraw();
                UpdateHeader();
                UpdateHold();
            };

            this.Shown += (s, e) =>
            {
                // Pick a cashier first; cancel closes the form.
                if (!Gate())
                {
                    this.Close();
                    return;
                }
                FocusScan();

                // One delayed sync attempt after a minute, plus an immediate one if the DB is reachable.
                tmSync = new Timer();
                tmSync.Interval = 60000;
                // The Tick handler stops the timer before syncing, so it fires once, 60000 ms
                // after the form is shown. Nothing in this form starts it again.
                tmSync.Tick += (s2, e2) => { tmSync.Stop(); DoSync(false); };
                tmSync.Start();
                // Any exception from the reachability check or the sync is swallowed, so a failed
                // attempt cannot stop the form from opening.
                try { if (Offline.DbReachable(out errDummy)) DoSync(false); } catch { }
            };

            this.KeyDown += Form_KeyDown;

            this.SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Fit.Enable(this);
        }

        // ---------- small helpers ----------
        private Button MkBtn(Control host, string text, int x, int y, int w, int h, EventHandler act, string tip)
        {
            Button b = new Button();
            b.Text = Lang.T(text);
            b.SetBounds(x, y, w, h);
            b.FlatStyle = FlatStyle.Flat;
            b.BackColor = Color.White;
            b.ForeColor = Color.FromArgb(60, 72, 88);
            if (act != null) b.Click += act;
            if (tip != null && tips != null) tips.SetToolTip(b, Lang.T(tip));
            host.Controls.Add(b);
            return b;
        }
        /// <summary>
        /// Returns keyboard focus to the scan box after dialogs and actions; the disposed check
        /// lets it be called safely once the box has been disposed.
        /// </summary>
        private void FocusScan() { if (txtScan != null && !txtScan.IsDisposed) txtScan.Focus(); }

        /// <summary>
        /// Checks run top to bottom and each match suppresses the key and returns, so one press
        /// runs at most one action. PageDown is the pay key shown as AV PAG on the button, and
        /// PrintScreen is a second reprint key beside F8.
        /// </summary>
        private void Form_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.PageDown) { e.SuppressKeyPress = true; DoPay(); return; }
            if (e.KeyCode == Keys.F1) { e.SuppressKeyPress = true; Help(); return; }
            if (e.KeyCode == Keys.F2) { e.SuppressKeyPress = true; OpenCalculator(); return; }
            if (e.KeyCode == Keys.F3) { e.SuppressKeyPress = true; OpenDrawer(); return; }
            if (e.KeyCode == Keys.F4) { e.SuppressKeyPress = true; OpenOrders(); return; }
            if (e.KeyCode == Keys.F5) { e.SuppressKeyPress = true; LogoutSwitch(); return; }
            if (e.KeyCode == Keys.F6) { e.SuppressKeyPress = true; OpenPriceQuery(); return; }
            if (e.KeyCode == Keys.F7) { e.SuppressKeyPress = true; OpenProductEdit(); return; }
            if (e.KeyCode == Keys.F8) { e.SuppressKeyPress = true; ShowLast(); return; }
            if (e.KeyCode == Keys.PrintScreen) { e.SuppressKeyPress = true; ShowLast(); return; }
            if (e.KeyCode == Keys.F9) { e.SuppressKeyPress = true; ToggleMode(); return; }
            if (e.KeyCode == Keys.F10) { e.SuppressKeyPress = true; NeedOnline("F10 系统设置"); return; }
            if (e.KeyCode == Keys.F11) { e.SuppressKeyPress = true; NeedOnline("F11 刷卡设置"); return; }
            if (e.KeyCode == Keys.F && e.Control) { e.SuppressKeyPress = true; SearchDlg(); return; }
            if (e.KeyCode == Keys.T && e.Control) { e.SuppressKeyPress = true; DiscAllClick(); return; }
            if (e.KeyCode == Keys.P && e.Control) { e.SuppressKeyPress = true; DiscRowClick(); return; }
            if (e.KeyCode == Keys.G && e.Control) { e.SuppressKeyPress = true; ToggleHold(); return; }
            if ((e.KeyCode == Keys.OemMinus || e.KeyCode == Keys.Subtract) && e.Control) { e.SuppressKeyPress = true; DelRow(); return; }
            if (e.KeyCode == Keys.Delete && e.Control) { e.SuppressKeyPress = true; ClearAll(true); return; }
            // Up/Down move the grid selection
            if (e.KeyCode == Keys.Up) { e.SuppressKeyPress = true; MoveSel(-1); return; }
            if (e.KeyCode == Keys.Down) { e.SuppressKeyPress = true; MoveSel(1); return; }
            // Escape is swallowed here so it does not reach the focused control.
            if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; /* ignore */ return; }
        }

        /// <summary>
        /// Moves the selection by step rows, clamped to the cart. With 3 lines and row 2 selected,
        /// Down gives 3, which clamps to 2. With no row selected, either direction lands on row 0.
        /// </summary>
        private void MoveSel(int step)
        {
            if (cart.Count == 0) return;
            int cur = SelRow();
            int idx = cur < 0 ? 0 : cur + step;
            if (idx < 0) idx = 0;
            if (idx >= cart.Count) idx = cart.Count - 1;
            // An exception from setting the current cell or the scroll position is ignored, and
            // the selection stays where it was.
            try
            {
                dgv.CurrentCell = dgv.Rows[idx].Cells[OCOL_NAME];
                dgv.FirstDisplayedScrollingRowIndex = idx;
            }
            catch { }
        }

        /// <summary>
        /// Maps the grid's current row to a cart index, or -1 when no row is current or the index
        /// is outside the cart, so callers can use cart[r] directly after checking r &gt;= 0.
        /// </summary>
        private int SelRow()
        {
            if (dgv.CurrentRow == null) return -1;
            int i = dgv.CurrentRow.Index;
            return (i >= 0 && i < cart.Count) ? i : -1;
        }

        /// <summary>
        /// Sums line subtotals and rounds once at the end with Util.Round2. This is the amount
        /// given to the payment dialog and stored on saved and held sales.
        /// </summary>
        private decimal Total()
        {
            decimal t = 0;
            foreach (OffLine l in cart) t += l.Subtotal;
            return Util.Round2(t);
        }
        /// <summary>
        /// Adds raw quantities, so fractional and negative quantities count as they are. The result
        /// is stored as Cant and printed as ARTICULOS.
        /// </summary>
        private decimal CountQty()
        {
            decimal n = 0;
            foreach (OffLine l in cart) n += l.Cantidad;
            return n;
        }

        /// <summary>Shows the employee login gate. Sets current on OK; false on cancel (first =>close).</summary>
        private bool Gate()
        {
            // The dialog is disposed on every path. The choice counts only with OK and a non-null
            // Picked; otherwise current keeps its previous value.
            using (OfflineLoginForm lf = new OfflineLoginForm())
            {
                if (lf.ShowDialog(this) == DialogResult.OK && lf.Picked != null)
                {
                    current = lf.Picked;
                    // The label shows Nombre, then " #" and Id; for example, Id 7 ends the label
                    // with "#7".
                    if (lblCajero != null) lblCajero.Text = current.Nombre + " #" + current.Id;
                    UpdateHeader();
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Rebuilds the cache line from Offline on each call, so it is re-run after anything that
        /// changes the cache or the pending queue: a login, a saved sale, a refresh or a sync.
        /// </summary>
        private void UpdateHeader()
        {
            if (lblCache != null)
                lblCache.Text = Offline.CacheInfo() + "  ·  " + Lang.T("待传 ") + Offline.PendingCount() + Lang.T(" 单");
        }

        private void UpdateHold()
        {
            // Each label goes blank when there is nothing to show: no parked sales, or no sale
            // saved in this session.
            if (lblHold != null) lblHold.Text = (holds.Count > 0) ? Lang.T("挂起 ") + holds.Count + Lang.T(" 单 (Ctrl+G 调出)") : "";
            if (lblLast != null) lblLast.Text = (lastSale != null) ? Lang.T("上一单: ") + lastSale.LocalNo : "";
        }

        private void ShowMode()
        {
            if (btnMode != null) btnMode.Text = mayoreo ? Lang.T("批发价 F9") : Lang.T("零售价 F9");
            if (lblMode != null)
            {
                lblMode.Text = mayoreo ? Lang.T("批发价") : Lang.T("零售价");
                lblMode.ForeColor = mayoreo ? Color.FromArgb(30, 126, 70) : ZcbTheme.Primary;
            }
        }

        /// <summary>
        /// A line is promotional only when its cached product has a positive Oferta, the line price
        /// equals that offer after two-place rounding, and FechaCad is empty or parses to today or
        /// later. A FechaCad that does not parse, or a product the cache cannot find, makes it an
        /// ordinary line.
        /// </summary>
        private bool IsPromoLine(OffLine l)
        {
            OffProduct p = Offline.Find(l.Aid);
            if (p == null) return false;
            if (p.Oferta <= 0) return false;
            if (Util.Round2(p.Oferta) != Util.Round2(l.Precio)) return false; // price differs from the offer => not a promo line
            DateTime d;
            // The expiry is compared by date only, so an offer ending today still counts for the
            // whole day.
            return p.FechaCad == "" || (DateTime.TryParse(p.FechaCad, out d) && d.Date >= DateTime.Today);
        }

        // ---------- barcode / code handling ----------
        private void AddByCode(string raw)
        {
            string code = (raw ?? "").Trim();
            if (code.Length == 0) return;
            decimal qty = 1;
            // A '*' after at least one character splits code from quantity: "7501*3" gives code
            // "7501" and quantity 3. Zero or unparsable text after the star leaves the input
            // whole, and a leading '*' (star at 0) is never read as a quantity. "7501*-1" passes
            // and adds a separate line of -1.
            int star = code.IndexOf('*');
            decimal q;
            if (star > 0 && decimal.TryParse(code.Substring(star + 1), out q) && q != 0)
            {
                qty = q;
                code = code.Substring(0, star).Trim();
            }
            OffProduct p = Offline.Find(code);
            if (p == null)
            {
                // maybe a typed amount => manual line
                if (code.IndexOf('.') > 0 && IsPlainNum(code)) { AddManual(Util.ParseDec(code, 0)); return; }
                Sound.Warn();
                Status(Lang.T("未找到: ") + code);
                return;
            }
            AddProduct(p, qty);
        }
        // Positive quantities merge into the first undiscounted row of the same product; otherwise a new line is added.
        private void AddProduct(OffProduct p, decimal qty)
        {
            // A new line is priced for the quantity being added, while the merge branch reprices
            // the existing line for its combined quantity, so a quantity-dependent price can
            // change as scans build up.
            decimal price = p.Price(mayoreo, qty);
            // Negative quantities never merge, so a return entered as code*-1 always gets its own
            // line. A discounted line never absorbs a scan, so its quantity and discount stay as
            // set.
            if (qty > 0)
            {
                foreach (OffLine l in cart)
                {
                    if (l.Aid == p.Aid && l.Descuento == 0)
                    {
                        l.Cantidad += qty;
                        l.Precio = p.Price(mayoreo, l.Cantidad);
                        Redraw();
                        return;
                    }
                }
            }
            OffLine nl = new OffLine();
            nl.Aid = p.Aid; nl.Barra = p.Barra; nl.NomES = p.NomES; nl.NomCN = p.NomCN;
            nl.Cantidad = qty; nl.Precio = price;
            cart.Add(nl);
            Redraw();
        }
        private void AddManual(decimal amount)
        {
            // Manual lines use Aid "0" and an empty Barra; Redraw shows them as "(手输)" and
            // ToggleMode skips them when repricing. Zero or negative amounts are dropped without a
            // message.
            if (amount <= 0) return;
            OffLine nl = new OffLine();
            nl.Aid = "0"; nl.Barra = "";
            nl.NomES = Lang.T("临时商品 (手输金额)");
            nl.Cantidad = 1; nl.Precio = amount;
            cart.Add(nl);
            Redraw();
        }
        /// <summary>
        /// Accepts any mix of digits, '.' and ',', so "1,234.5" passes. The caller parses it with
        /// Util.ParseDec using 0 as the fallback, and AddManual then ignores a zero.
        /// </summary>
        private static bool IsPlainNum(string s)
        {
            if (s.Length == 0) return false;
            foreach (char c in s) if (!char.IsDigit(c) && c != '.' && c != ',') return false;
            return true;
        }

        // ---------- search (Ctrl+F / F6) ----------
        private void SearchDlg()
        {
            // Empty scan bar => open the search dialog; one hit => add it directly; several => pick in the dialog
            string typed = txtScan.Text.Trim();
            if (typed.Length == 0)
            {
                using (OffSearchForm sf = new OffSearchForm(""))
                    if (sf.ShowDialog(this) == DialogResult.OK && sf.Picked != null)
                        AddProduct(sf.Picked, 1);
                FocusScan(); return;
            }
            // At most 60 matches are requested. A single hit is added at quantity 1 and the box is
            // cleared, while no hit keeps the typed text so it can be corrected.
            List<OffProduct> hits = Offline.Search(typed, 60);
            if (hits.Count == 0) { Status(Lang.T("无匹配: ") + typed); FocusScan(); return; }
            if (hits.Count == 1)
            {
                AddProduct(hits[0], 1);
                txtScan.Clear();
                FocusScan(); return;
            }
            // The dialog opens with the typed text, and the scan box is cleared only when a
            // product is actually picked.
            using (OffSearchForm sf2 = new OffSearchForm(typed))
                if (sf2.ShowDialog(this) == DialogResult.OK && sf2.Picked != null)
                {
                    AddProduct(sf2.Picked, 1);
                    txtScan.Clear();
                }
            FocusScan();
        }

        private void OpenPriceQuery()
        {
            // F6 reuses the search flow, so a price query with a single match also adds that
            // product to the cart.
            SearchDlg();
        }

        // ---------- row actions ----------
        private void DelRow()
        {
            // The row index is read before the modal confirmation and used after it; the cart
            // cannot change while the dialog is open.
            int r = SelRow();
            if (r < 0) { Status(Lang.T("没有可删除的行")); return; }
            string nam = cart[r].NomES;
            Sound.Warn();
            if (MessageBox.Show(this, Lang.T("确定删除这一行吗?\n\n「") + nam + Lang.T("」   数量 ") + Store.QtyNum(cart[r].Cantidad)
                + Lang.T("   金额 ") + Util.Money(cart[r].Subtotal),
                Lang.T("删除行"), MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK)
            { Status(Lang.T("已取消删除")); return; }
            cart.RemoveAt(r);
            Redraw();
            Sound.Warn();
            // Speech failures are swallowed so a voice problem does not block the deletion that
            // already happened.
            try { Voice.SayDelRow(); } catch { }
            Status(Lang.T("已删除: ") + nam);
        }

        /// <summary>
        /// With confirm false the dialog is skipped; each call in this form passes true. Parked
        /// holds are not touched.
        /// </summary>
        private void ClearAll(bool confirm)
        {
            if (cart.Count == 0) { Status(Lang.T("已经是空的")); return; }
            Sound.Warn();
            if (confirm)
            {
                if (MessageBox.Show(this, Lang.T("确定删除当前单的全部 ") + cart.Count + Lang.T(" 行产品吗?\n\n合计 ") + Util.Money(Total()) + Lang.T("\n\n此操作不可撤销。"),
                    Lang.T("清空全部"), MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK)
                { Status(Lang.T("已取消清空")); return; }
            }
            cart.Clear();
            Redraw();
            Sound.Warn();
            try { Voice.SayClearAll(); } catch { }
            Status(Lang.T("已清空全部产品"));
        }

        /// <summary>
        /// Writes the same percentage to every line, replacing earlier discounts. Promotional lines
        /// are skipped only when pct is above zero, so entering 0 also clears discounts on promo
        /// lines.
        /// </summary>
        private void DiscAllClick()
        {
            decimal pct;
            if (!AskPct(Lang.T("全单打折"), out pct)) { FocusScan(); return; }
            int skipped = 0;
            foreach (OffLine l in cart)
            {
                if (pct > 0 && IsPromoLine(l)) { skipped++; continue; }
                l.Descuento = pct;
            }
            if (skipped > 0) Status(Lang.T("促销商品已跳过 ") + skipped + Lang.T(" 行"));
            Redraw();
            Status(Lang.T("已全单打折 ") + pct.ToString("0.##") + "%");
            FocusScan();
        }

        /// <summary>
        /// Needs a selected row before asking for a percentage. Promo lines are not checked here,
        /// unlike the whole-order discount.
        /// </summary>
        private void DiscRowClick()
        {
            int r = SelRow();
            if (r < 0) { Sound.Warn(); Status(Lang.T("请先选中一行")); return; }
            decimal pct;
            if (!AskPct(Lang.T("单品打折"), out pct)) { FocusScan(); return; }
            cart[r].Descuento = pct;
            Redraw();
            Status(Lang.T("已对选中行打折 ") + pct.ToString("0.##") + "%");
            FocusScan();
        }

        private bool AskPct(string title, out decimal pct)
        {
            pct = 0;
            using (OffInputForm inp = new OffInputForm(Lang.T(title), Lang.T("折扣百分比 (0-100):"), ""))
            {
                if (inp.ShowDialog(this) != DialogResult.OK) return false;
                decimal d;
                // Trailing '%' signs are trimmed, so "15%" and "15" both give 15. Non-numbers and
                // values outside 0 to 100 warn and return false with pct left at 0.
                if (!decimal.TryParse((inp.Value ?? "").Trim().TrimEnd('%'), out d) || d < 0 || d > 100)
                { Sound.Warn(); Status(Lang.T("折扣范围 0-100, 例如 10 = 10%")); return false; }
                pct = d; return true;
            }
        }

        private void ToggleMode()
        {
            mayoreo = !mayoreo;
            ShowMode();
            foreach (OffLine l in cart)
            {
                // Manual lines and lines with no product id keep their typed price, and a product
                // the cache no longer finds also keeps its price.
                if (l.Aid == "0" || l.Aid == "") continue;
                OffProduct p = Offline.Find(l.Aid);
                // Discount percentages are left as they are and then apply to the new price.
                if (p != null) l.Precio = p.Price(mayoreo, l.Cantidad);
            }
            Redraw();
            try { Voice.SayMayoreo(mayoreo); } catch { }
            Status(Lang.T("价格模式: ") + (mayoreo ? Lang.T("批发") : Lang.T("零售")));
        }

        /// <summary>
        /// One key both parks and restores. With items in the cart it offers to park them; with an
        /// empty cart it restores the oldest parked sale. Line objects move between cart and hold
        /// as they are, so prices and discounts come back unchanged and are not repriced for the
        /// current mode.
        /// </summary>
        private void ToggleHold()
        {
            if (cart.Count == 0)
            {
                if (holds.Count == 0) { Sound.Warn(); Status(Lang.T("没有挂起的单")); return; }
                OffSale back = holds[0];
                holds.RemoveAt(0);
                cart.Clear();
                foreach (OffLine l in back.Lines) cart.Add(l);
                Redraw();
                Status(Lang.T("已调出挂账单 (") + back.Lines.Count + Lang.T(" 行)"));
            }
            else
            {
                Sound.Warn();
                if (MessageBox.Show(this, Lang.T("挂起当前单 (") + cart.Count + Lang.T(" 行, 合计 ") + Util.Money(Total()) + Lang.T(")?\n\n挂起的单可再按 Ctrl+G 调出。"),
                    Lang.T("挂账"), MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
                    return;
                OffSale s = new OffSale();
                foreach (OffLine l in cart) s.Lines.Add(l);
                s.Total = Total();
                s.Cant = CountQty();
                holds.Add(s);
                cart.Clear();
                Redraw();
                Status(Lang.T("已挂账, 当前挂起 ") + holds.Count + Lang.T(" 单"));
            }
            UpdateHold();
        }

        private void Help()
        {
            MessageBox.Show(this,
                Lang.T("扫码 / 输编号 + 回车  -> 加入商品\n") +
                Lang.T("数量: 输 货号*数量 + 回车 (例: 7501*3 = 加 3 件)\n") +
                Lang.T("手输金额: 输 数字.数字 + 回车 -> 临时商品\n") +
                Lang.T("↑ / ↓  -> 上下切换选中商品\n\n") +
                Lang.T("F1 帮助    F2 计算器    F3 开钱箱    F4 单据记录\n") +
                Lang.T("F5 换账号  F6 价格查询  F7 产品编辑(需联网)  F8 重打印\n") +
                Lang.T("F9 零售/批发价  F10 系统设置(需联网)  F11 刷卡设置(需联网)\n") +
                Lang.T("删除行 Ctrl+-    清空购物车 Ctrl+Del\n") +
                Lang.T("全单打折 Ctrl+T  单品打折 Ctrl+P    挂账 Ctrl+G\n") +
                Lang.T("收款 = AV PAG (PageDown)\n\n") +
                Lang.T("离线模式: 商品/员工来自本机缓存, 单据存本机, 联网后自动补传。"),
                Lang.T("离线收银 · 帮助"), MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void OpenCalculator()
        {
            using (CalcForm cf = new CalcForm()) cf.ShowDialog(this);
            FocusScan();
        }

        private void OpenDrawer()
        {
            string msg;
            // Drawer.Kick reports failure through msg, which is shown in a dialog as well as in
            // the status line.
            if (Drawer.Kick(out msg)) { Status(Lang.T("已开收银箱")); return; }
            Sound.Warn();
            Status(Lang.T("开收银箱失败"));
            MessageBox.Show(this, Lang.T("开收银箱失败:\n") + msg, Lang.T("开钱箱"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        private void OpenOrders()
        {
            using (OffOrdersForm of = new OffOrdersForm())
            {
                // The orders dialog returns the chosen sale in ReprintSale; it is printed only
                // when the dialog ends with OK and a sale was chosen.
                if (of.ShowDialog(this) == DialogResult.OK && of.ReprintSale != null)
                {
                    string er;
                    bool ok = PrintReceipt(of.ReprintSale, out er);
                    Status(ok ? Lang.T("已重打印 ") + of.ReprintSale.LocalNo : Lang.T("重打印失败: ") + er);
                }
            }
            FocusScan();
        }

        private void LogoutSwitch()
        {
            // Unlike the top-bar switch button, this path empties the cart before the gate without
            // saving it. Parked holds stay in place.
            string msg = (cart.Count > 0)
                ? Lang.T("确定注销并切换账号吗?\n\n购物车还有 ") + cart.Count + Lang.T(" 行未结账,\n切换会清空购物车 (不会保存)。")
                : Lang.T("确定注销并切换账号吗?");
            Sound.Warn();
            if (MessageBox.Show(this, msg, Lang.T("切换账号"), MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
            {
                FocusScan();
                return;
            }
            cart.Clear();
            Redraw();
            // After the cart has been cleared, cancelling the gate closes the whole form.
            if (!Gate()) { this.Close(); return; }
            FocusScan();
        }

        private void OpenProductEdit()
        {
            NeedOnline("F7 产品编辑");
        }

        private void ShowLast()
        {
            // lastSale starts null and only DoPay sets it, so this reprints the most recent sale
            // saved through this form instance.
            if (lastSale == null) { Sound.Warn(); Status(Lang.T("没有可重打印的离线单")); return; }
            string er;
            bool ok = PrintReceipt(lastSale, out er);
            Status(ok ? Lang.T("已重打印上一单 ") + lastSale.LocalNo : Lang.T("重打印失败: ") + er);
        }

        /// <summary>Anything that needs the server / admin rights: F10, F11, F7.</summary>
        private void NeedOnline(string what)
        {
            Sound.Warn();
            MessageBox.Show(this,
                Lang.T(what) + Lang.T(" 需要联网 (连接服务器) 才能使用。\n\n请先恢复与主机的连接, 或在有网时用「在线收银」操作。"),
                Lang.T("离线模式"), MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void Status(string s)
        {
            // Writes the same text to the ribbon label and the status strip; either may be null if
            // called before the constructor has built it.
            if (lblSt != null) lblSt.Text = s;
            if (sl != null) sl.Text = s;
        }

        private void Redraw()
        {
            // Rebuilds every grid row from cart in order, which keeps grid row i equal to cart[i]
            // for SelRow. The code cell shows "(手输)" for manual lines, else the barcode, else the
            // product id, and the discount cell is blank at 0%.
            dgv.Rows.Clear();
            decimal total = 0, qty = 0;
            foreach (OffLine l in cart)
            {
                dgv.Rows.Add(new object[] {
                    (l.Aid == "0" ? Lang.T("(手输)") : (l.Barra != "" ? l.Barra : l.Aid)),
                    l.NomES + (l.NomCN != "" ? " / " + l.NomCN : ""),
                    Store.QtyNum(l.Cantidad),
                    Util.Money(l.Precio),
                    (l.Descuento > 0 ? l.Descuento.ToString("0.##") : ""),
                    Util.Money(l.Subtotal)
                });
                total += l.Subtotal; qty += l.Cantidad;
            }
            // The total label sums the unrounded subtotals and formats the sum once through
            // Util.Money.
            if (lblTotal != null) lblTotal.Text = Util.Money(total);
            if (lblCnt != null) lblCnt.Text = Lang.T("件数 ") + Store.QtyNum(qty);
        }

        // ---------- payment + offline save ----------
        private void DoPay()
        {
            if (cart.Count == 0) { Status(Lang.T("购物车为空")); return; }
            if (current == null && !Gate()) return; // cashier is required for a sale

            decimal total = Total();
            // The payment dialog receives the rounded total. Cancelling it leaves the cart as it
            // was.
            using (OffPayForm pf = new OffPayForm(total))
            {
                if (pf.ShowDialog(this) != DialogResult.OK) { FocusScan(); return; }
                OffSale s = new OffSale();
                s.Operador = current == null ? 0 : current.Id;
                s.Mayoreo = mayoreo;
                // The sale takes the cart's own line objects, so lastSale still holds them after
                // cart.Clear empties the list.
                foreach (OffLine l in cart) s.Lines.Add(l);
                foreach (PayLine p in pf.Pays)
                    s.Cobros.Add(new string[] { p.Forma, p.Amount.ToString(System.Globalization.CultureInfo.InvariantCulture), p.Channel });
                s.Total = total;
                s.Cant = CountQty();

                string er;
                // A null result means the save failed. The cart is kept so the sale can be paid
                // again, and nothing is printed.
                if (Offline.SaveSale(s, out er) == null)
                {
                    Sound.Warn();
                    MessageBox.Show(Lang.T("保存失败: ") + er);
                    return;
                }
                lastSale = s;
                string perr;
                // A print failure does not undo the save. The cart is cleared either way, and the
                // error appears only in the status text.
                bool printed = PrintReceipt(s, out perr);
                cart.Clear();
                Redraw();
                UpdateHeader();
                UpdateHold();
                Status(Lang.T("已存离线单 ") + s.LocalNo + (printed ? Lang.T(" · 已打印") : Lang.T(" · 未打印: ") + perr));
                // back online right now => push at once
                string cerr;
                if (Offline.DbReachable(out cerr)) DoSync(false);
            }
            FocusScan();
        }

        /// <summary>Prints the offline sale receipt; error text goes to <paramref name="err"/>.</summary>
        private bool PrintReceipt(OffSale s, out string err)
        {
            // Lays out a 42-column text receipt from store values in the cache, with "$" as the
            // default currency and a fixed heading when no name is stored. Any exception becomes
            // err and a false return.
            err = "";
            try
            {
                string cur = Offline.StoreVal("cur"); if (cur == "") cur = "$";
                StringBuilder sb = new StringBuilder();
                string biz = Offline.StoreVal("name"); if (biz == "") biz = "Wukong POS";
                sb.AppendLine(Store.Ctr(biz, 42));
                string addr = Offline.StoreVal("addr");
                if (addr != "") sb.AppendLine(Store.Ctr(addr, 42));
                string phone = Offline.StoreVal("phone");
                if (phone != "") sb.AppendLine(Store.Ctr("Tel: " + phone, 42));
                sb.AppendLine(new string('-', 42));
                sb.AppendLine("Ticket : " + s.LocalNo + "  *OFFLINE*");
                sb.AppendLine("Fecha  : " + s.Stamp);
                sb.AppendLine("Cajero : " + EmpName(s.Operador));
                sb.AppendLine(new string('-', 42));
                sb.AppendLine(Store.Pad("CANT  DESCRIPCION", "IMPORTE", 42));
                foreach (OffLine l in s.Lines)
                {
                    string nm = Store.Fold(l.NomES + (l.NomCN != "" ? " / " + l.NomCN : ""));
                    sb.AppendLine(Store.Pad(" " + Store.QtyNum(l.Cantidad) + " " + nm, Store.Num(l.Subtotal), 42));
                    // The second line of each item gives the unit price and " x", plus "DESC" and
                    // the percent when the line has a discount.
                    sb.AppendLine("      " + Store.Num(l.Precio) + " x" + (l.Descuento > 0 ? "  DESC " + Store.Num(l.Descuento) + "%" : ""));
                }
                sb.AppendLine(new string('-', 42));
                sb.AppendLine(Store.Pad("ARTICULOS", Store.Num(s.Cant), 42));
                sb.AppendLine(Store.Pad("TOTAL", cur + Store.Num(s.Total), 42));
                sb.AppendLine(new string('-', 42));
                decimal efE = 0, efO = 0;
                foreach (string[] c in s.Cobros)
                {
                    decimal p = Util.ParseDec(c[1], 0);
                    // Only the method text "Efectivo" counts as cash; every other method is
                    // totalled under TARJETA.
                    if (c[0] == "Efectivo") efE += p; else efO += p;
                }
                if (efE > 0) sb.AppendLine(Store.Pad("EFECTIVO", cur + Store.Num(efE), 42));
                if (efO > 0) sb.AppendLine(Store.Pad("TARJETA", cur + Store.Num(efO), 42));
                decimal change = efE - (s.Cobros.Count > 1 ? 0 : s.Total);
                // Change is printed only when every payment was cash. For example, a total of
                // 87.50 paid with 100.00 in cash prints CAMBIO 12.50, and an exact cash payment
                // prints no change line.
                if (efE > 0 && efO == 0)
                {
                    change = efE - s.Total;
                    if (change > 0) sb.AppendLine(Store.Pad("CAMBIO", cur + Store.Num(change), 42));
                }
                string thanks = Offline.StoreVal("gracias");
                if (thanks != "") { sb.AppendLine(new string('-', 42)); sb.AppendLine(Store.Ctr(thanks, 42)); }
                sb.AppendLine();
                sb.AppendLine(Store.Ctr("* PENDIENTE DE SINCRONIZAR *", 42));
                // Drawer.ReceiptPrinter receives the sale's wholesale flag, so the printer choice
                // follows the sale's price mode, not the current one.
                string printer = Drawer.ReceiptPrinter(s.Mayoreo);
                if (!Drawer.Send(Bytes(sb.ToString()), "Wukong POS 离线小票", printer, out err)) return false;
                return true;
            }
            catch (Exception e) { err = e.Message; return false; }
        }

        private static byte[] Bytes(string text)
        {
            // Code page 936 encodes the Chinese product names as double-byte text for the printer,
            // and the reset and cut commands frame the receipt.
            Encoding gb = System.Text.Encoding.GetEncoding(936);
            System.IO.MemoryStream ms = new System.IO.MemoryStream();
            byte[] init = { 0x1B, 0x40 };      // ESC @ reset
            byte[] cut = { 0x1D, 0x56, 0x42, 0 }; // GS V full cut
            ms.Write(init, 0, init.Length);
            // Windows line endings from AppendLine are reduced to '\n', so each line ends with
            // exactly one line feed.
            string[] lines = (text ?? "").Replace("\r\n", "\n").Split('\n');
            foreach (string ln in lines) { byte[] b = gb.GetBytes(ln + "\n"); ms.Write(b, 0, b.Length); }
            // Three extra line feeds push the last printed lines out before the cut command.
            ms.Write(new byte[] { 0x0A, 0x0A, 0x0A }, 0, 3);
            ms.Write(cut, 0, cut.Length);
            return ms.ToArray();
        }

        private string EmpName(int id)
        {
            // Looks the operator up in the cached employee list. An id that is not found prints as
            // "#" and the number, e.g. "#0" for a sale saved without a cashier.
            foreach (OffEmp e in Offline.Emps()) if (e.Id == id) return e.Nombre;
            return "#" + id;
        }

        // ---------- cache + sync ----------
        /// <summary>Installs a daily scheduled task (admin) that refreshes the cache with this exe.</summary>
        private void DoInstallTask()
        {
            string msg;
            // Passes this executable's path for the task to run. On failure msg carries the reason
            // and is shown under the admin-rights message.
            if (Offline.InstallDailyTask(Application.ExecutablePath, out msg))
            {
                Status(Lang.T("已装每天 ") + Offline.CacheHour + Lang.T(":00 自动刷新缓存的计划任务"));
                MessageBox.Show(this, Lang.T("已安装定时刷新任务 (") + "FenlaLor-RefreshCache)\n\n" +
                    Lang.T("就算收银程序没打开, 每天 ") + Offline.CacheHour + Lang.T(":00 也会自动刷新商品缓存。"),
                    Lang.T("成功"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                Sound.Warn();
                Status(Lang.T("装任务失败 (可能需要管理员权限)"));
                MessageBox.Show(this, Lang.T("本程序没有管理员权限, 自动安装没成功。\n\n") + msg,
                    Lang.T("需要管理员"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void DoRefresh()
        {
            string perr;
            // Reachability is checked first, so an offline refresh fails at once with the reason.
            // Offline.Refresh signals success with an empty string and returns the product and
            // employee counts.
            if (!Offline.DbReachable(out perr)) { Status(Lang.T("当前离线, 无法刷新: ") + perr); return; }
            Status(Lang.T("正在刷新缓存…"));
            int np, ne;
            string er = Offline.Refresh(out np, out ne);
            if (er != "") { Sound.Warn(); Status(Lang.T("刷新失败: ") + er); return; }
            UpdateHeader();
            Status(Lang.T("缓存已更新: 商品 ") + np + Lang.T(" 件, 员工 ") + ne + Lang.T(" 名"));
        }

        /// <summary>Uploads the pending queue to the database when reachable. announce=show result.</summary>
        private void DoSync(bool announce)
        {
            // The pending count is checked before reachability, so an empty queue never calls
            // DbReachable.
            int pend = Offline.PendingCount();
            if (pend == 0)
            {
                if (announce) Status(Lang.T("没有待传单据"));
                return;
            }
            string msg;
            if (!Offline.DbReachable(out msg))
            {
                if (announce) Status(Lang.T("当前离线, 待传 ") + pend + Lang.T(" 单"));
                return;
            }
            string er, better;
            int ok = Offline.SyncAll(out er, out better);
            // Errors are shown even when announce is false, together with how many sales went up
            // before the failure. A silent run reports success only when at least one sale was
            // uploaded.
            if (er != "")
            {
                Sound.Warn();
                Status(Lang.T("同步出错 (已传 ") + ok + Lang.T("): ") + er);
            }
            else if (announce || ok > 0)
            {
                Status(Lang.T("已同步 ") + ok + Lang.T(" 单; 剩余 ") + Offline.PendingCount());
            }
            // The header is refreshed after every attempt that reached SyncAll, so the pending
            // count shown stays current.
            UpdateHeader();
        }
    }
}
