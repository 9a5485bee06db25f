/*
 * Runs the checkout screen of a point-of-sale till. It builds the header, the payment side panel,
 * the cart grid and the bottom function bar in code, then turns scanner input, shortcut keys and
 * grid edits into changes on the in-memory list of Line objects. The list lines holds the cart;
 * each change shown here ends in RefreshGrid, directly or through PostRefresh, which rebuilds the
 * rows, totals and product panel and writes a cart file that is read back at the next start.
 * Discount, return and wholesale sign-offs are asked once per ticket and kept in fields, and their
 * audit records collect in ticketAudit. DoPay opens the payment dialog, SaveTicket writes
 * everything in one transaction, and then the per-ticket state is reset.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Data;
using System.Windows.Forms;

namespace FenlaLor
{
    /// <summary>
    /// The grid holds no state of its own: row i shows lines[i] and carries it in Tag, so every
    /// handler reads the selected Line as lines[dgv.CurrentRow.Index] only after checking that
    /// index against lines.Count.
    /// </summary>
    class MainForm : Form
    {
        /// <summary>
        /// The logged-in employee whose Id and Name go on every audit record, the saved cart
        /// header, ticket payments and the ticket's OperadorID.
        /// </summary>
        readonly Cashier cashier;
        /// <summary>
        /// Cart contents in display order. Scanning an article already present adds to that line's
        /// quantity instead of appending; manual-amount lines always get a row of their own.
        /// </summary>
        readonly List<Line> lines = new List<Line>();
        /// <summary>
        /// True only while RefreshGridCore is clearing and refilling rows, so dgv_CellEndEdit
        /// ignores edit events raised by the rebuild itself.
        /// </summary>
        bool gridBusy;
        /// <summary>
        /// Wholesale pricing for the whole ticket. ApplyPrice reads it, SaveTicket stores it as
        /// PrecioUsado 2 (retail 1), and ResetModeAfterSale switches it off after a sale is saved.
        /// </summary>
        bool mayoreo;
        /// <summary>
        /// Number of the last saved ticket in this session, reprinted by ShowLast; empty until the
        /// first sale.
        /// </summary>
        string lastDocNo = "";
        /// <summary>
        /// Name of the employee who entered admin mode, logged again when admin mode is left.
        /// </summary>
        string adminModeName = "";

        // 首次授权标记: 一单只授权一次, 同一单里后续的打折/改数量/退货都沿用, 不重复弹窗
        int discAuthId, majAuthId, devAuthId;
        /// <summary>
        /// An id of 0 means no sign-off of that kind on the current ticket yet. EnsureDiscAuth,
        /// EnsureDevAuth and ToggleMode fill them; ResetDiscAuth clears them when a ticket is paid,
        /// cleared, parked or recalled.
        /// </summary>
        string discAuthName = "", majAuthName = "", devAuthName = "";
        // 本单授权/审计暂存, 成交时批量写入
        readonly List<AuditRec> ticketAudit = new List<AuditRec>();

        /// <summary>
        /// These indexes must match the order of dgv.Columns.Add in the constructor and the order
        /// of values passed to Rows.Add in RefreshGridCore.
        /// </summary>
        const int COL_CODE = 0, COL_NAME = 1, COL_QTY = 2, COL_PRICE = 3, COL_DISC = 4, COL_SUB = 5, COL_SPACER = 6;
        const string TEMP_AID = "0";          // 临时商品 (ALMACEN) 的货号
        const int PAY_MARGIN = 12;            // 收款面板内边距

        // ---- controls ----
        TextBox txtScan;
        DataGridView dgv;
        /// <summary>
        /// lblLast and lblLastDetail are filled by DoPay after a sale; lblHoldCount is kept current
        /// by UpdateHoldLabel.
        /// </summary>
        Label lblTotal, lblCount, lblMode, lblClock, lblLast, lblLastDetail, lblHoldCount;
        /// <summary>
        /// Ticks once a second to rewrite lblClock with the current time.
        /// </summary>
        Timer clock;
        /// <summary>
        /// botBar is 150 high for cashiers and 250 in admin mode so pnlNav fits under the function
        /// bar; pnlKeys is cleared and rebuilt by FillKeyRow.
        /// </summary>
        Panel botBar, pnlAdmin, pnlNav, pnlKeys;
        Button btnAdminMode, btnFactura;
        // 管理员模式
        bool isAdmin;

        // 当前收银单上的会员 (null = 非会员)
        Member curMember;
        /// <summary>
        /// Used for the next added product only; each successful add calls ResetQty to put it back
        /// to 1, and a negative value turns the next product into a return that needs the return
        /// sign-off.
        /// </summary>
        decimal pendingQty = 1m;          // 下一件要输入的数量 (扫码框输数字 + 号)
        Label lblQtyMode;
        PictureBox pic;
        Label lblProd;
        Button btnAdmin;
        /// <summary>
        /// ShowImage compares the selected article id with this to skip reloading the same picture;
        /// an empty string stands for no selection.
        /// </summary>
        string lastImgAid = "";           // 上次显示图片的商品, 避免重复取
        /// <summary>
        /// -1 means keep whatever row is current; RefreshGridCore reads it once and sets it back to
        /// -1.
        /// </summary>
        int pendingSelectRow = -1;        // 重绘后要选中的行
        /// <summary>
        /// Holds at most five digits typed while the grid has focus; any key other than a digit,
        /// Backspace or slash empties it.
        /// </summary>
        string discBuf = "";              // 数字键折扣缓冲
        /// <summary>
        /// DateTime.MinValue means no key is being timed, so the next character starts a new
        /// measurement instead of completing a burst.
        /// </summary>
        DateTime _lastScanKeyAt = DateTime.MinValue;   // 上一下字符键时间 (判条码枪连发)
        string _scanPrefix = "";                        // 条码枪连发中已出现的首个字符, 转入扫码框时把它补回
        /// <summary>
        /// 0 means nothing pending. A single-line value is used by the next added product and then
        /// cleared; a whole-ticket value (pendingDiscAll) keeps applying until ResetDiscAuth.
        /// </summary>
        decimal pendingDisc;              // 加购前输入的折扣%, 下个商品扫进来时应用
        bool pendingDiscAll;              // true = 全单折扣, 之后扫码的商品都按此折扣
        bool refreshQueued;               // PostRefresh 已排队
        bool inRefresh;                   // RefreshGrid 重入守卫
        /// <summary>
        /// Set only by LogoutSwitch right before Close, so the FormClosing handler lets the window
        /// close without its unpaid-cart prompt.
        /// </summary>
        bool allowClose;                  // 主动切换账号时不弹退出确认
        bool fittingSub;                  // FitSubtotal 重入守卫: 改列宽会再触发尺寸事件

        /// <summary>
        /// Builds the entire interface in code, restores any saved cart and then scales the form.
        /// The order of control creation matters: the docked panels are added before the Fill grid
        /// is brought to the front, and the StatusStrip is the last top-level control added because
        /// Status looks it up by position.
        /// </summary>
        public MainForm(Cashier c, bool admin)
        {
            cashier = c;
            isAdmin = admin;
            // Outside admin mode this is 0; ToggleAdminMode later replaces it with whichever
            // employee authenticated.
            Program.AdminId = admin ? c.Id : 0;           // 写审计用的管理员员工号
            Text = Program.AppTitle;
            BrandImg.ApplyIcon(this);
            // 分辨率基线 1920*1080; 高分屏按比例放大
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(1040, 730);   // 基础尺寸
            MinimumSize = new Size(900, 580);   // 基础最小尺寸
            WindowState = FormWindowState.Maximized;
            Font = new Font("Microsoft YaHei", 11, FontStyle.Regular);
            KeyPreview = true;

            // ---------- header ----------
            Panel top = new Panel();
            top.Dock = DockStyle.Top;
            top.Height = 68;
            top.BackColor = ZcbTheme.Primary;
            Controls.Add(top);

            Label brand = new Label();
            brand.Text = Program.AppBrand;
            brand.Font = new Font("Microsoft YaHei", 16, FontStyle.Bold);
            brand.ForeColor = Color.White;
            brand.SetBounds(72, 15, 300, 38);
            top.Controls.Add(brand);

            // 左上角品牌图标
            PictureBox topLogo = new PictureBox();
            topLogo.SetBounds(5, 4, 60, 60);
            topLogo.SizeMode = PictureBoxSizeMode.Zoom;
            topLogo.BackColor = Color.Transparent;
            // A failing logo load leaves the picture box empty instead of aborting form
            // construction.
            try { topLogo.Image = BrandImg.Plaque(BrandImg.LogoEffective(), 60, 4, Color.White); }
            catch { }
            top.Controls.Add(topLogo);

            lblMode = new Label();
            lblMode.SetBounds(348, 20, 150, 30);
            lblMode.Font = new Font("Microsoft YaHei", 12, FontStyle.Bold);
            lblMode.ForeColor = Color.FromArgb(255, 236, 179);
            top.Controls.Add(lblMode);

            Button btnToggle = new Button();
            btnToggle.Text = Lang.T("F9 切换价");
            btnToggle.SetBounds(506, 17, 96, 34);
            btnToggle.FlatStyle = FlatStyle.Flat;
            btnToggle.ForeColor = Color.White;
            // Same path as the F9 key, so switching to wholesale can open a sign-off dialog first.
            btnToggle.Click += delegate { ToggleMode(); };
            top.Controls.Add(btnToggle);

            Label lblWho = new Label();
            lblWho.Text = Lang.T("收银员: ") + cashier.Name;
            lblWho.ForeColor = Color.White;
            lblWho.SetBounds(620, 21, 210, 28);
            top.Controls.Add(lblWho);

            lblClock = new Label();
            lblClock.ForeColor = Color.White;
            lblClock.SetBounds(840, 21, 186, 28);
            lblClock.TextAlign = ContentAlignment.MiddleRight;
            top.Controls.Add(lblClock);

            // 右上角标签/时间固定在窗口右侧, 不让它们随客户区变窄被挤出去
            lblMode.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnToggle.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            lblWho.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            lblClock.Anchor = AnchorStyles.Top | AnchorStyles.Right;

            // ---------- right panel ----------
            Panel right = new Panel();
            right.Dock = DockStyle.Right;
            right.Width = 320;     // 收款面板
            right.BackColor = Color.FromArgb(245, 247, 251);
            this.Controls.Add(right);
            // 显式置前 + 可滚动, 避免内容被剁出边界
            right.BringToFront();
            right.AutoScroll = true;

            Label lblTotalTitle = new Label();
            lblTotalTitle.Text = Lang.T("总消费金额");
            lblTotalTitle.Font = new Font("Microsoft YaHei", 12);
            lblTotalTitle.SetBounds(PAY_MARGIN, 4, 296, 20);
            lblTotalTitle.ForeColor = Color.FromArgb(91, 102, 118);
            right.Controls.Add(lblTotalTitle);

            lblTotal = new Label();
            lblTotal.Text = Util.Money(0);
            lblTotal.Font = new Font("Microsoft YaHei", 23, FontStyle.Bold);
            lblTotal.ForeColor = Color.FromArgb(211, 32, 32);
            lblTotal.SetBounds(PAY_MARGIN, 24, 296, 40);
            lblTotal.TextAlign = ContentAlignment.MiddleRight;
            right.Controls.Add(lblTotal);

            Label lblCountTitle = new Label();
            lblCountTitle.Text = Lang.T("总购买数量");
            lblCountTitle.Font = new Font("Microsoft YaHei", 12);
            lblCountTitle.SetBounds(PAY_MARGIN, 66, 296, 20);
            lblCountTitle.ForeColor = Color.FromArgb(91, 102, 118);
            right.Controls.Add(lblCountTitle);

            lblCount = new Label();
            lblCount.Text = "0";
            lblCount.Font = new Font("Microsoft YaHei", 17, FontStyle.Bold);
            lblCount.ForeColor = ZcbTheme.Primary;
            lblCount.SetBounds(PAY_MARGIN, 86, 296, 30);
            lblCount.TextAlign = ContentAlignment.MiddleRight;
            right.Controls.Add(lblCount);

            Label lblScanTitle = new Label();
            lblScanTitle.Text = Lang.T("扫码/输编号/数量+");
            lblScanTitle.Font = new Font("Microsoft YaHei", 12);
            lblScanTitle.SetBounds(PAY_MARGIN, 120, 296, 20);
            right.Controls.Add(lblScanTitle);

            txtScan = new TextBox();
            txtScan.Font = new Font("Microsoft YaHei", 22, FontStyle.Bold);
            // The scan box is the main input: barcode, quantity, return, discount and
            // manual-amount syntax are all parsed in txtScan_KeyDown, and most dialogs hand focus
            // back here when they close.
            txtScan.SetBounds(12, 159, 296, 44);
            txtScan.KeyDown += new KeyEventHandler(txtScan_KeyDown);
            right.Controls.Add(txtScan);

            lblQtyMode = new Label();
            lblQtyMode.Text = Lang.T("下次数量: 1   (扫码框输数字 + 号)");
            lblQtyMode.Font = new Font("Microsoft YaHei", 11, FontStyle.Bold);
            lblQtyMode.SetBounds(PAY_MARGIN, 206, 296, 24);
            lblQtyMode.ForeColor = Color.FromArgb(30, 126, 70);
            right.Controls.Add(lblQtyMode);

            pic = new PictureBox();
            pic.SetBounds(PAY_MARGIN, 290, 296, 180);
            pic.Cursor = Cursors.Hand;
            // Clicking the product picture opens an enlarged copy through ZoomPic, which warns
            // instead when there is no image.
            pic.Click += delegate { ZoomPic(); };
            pic.BorderStyle = BorderStyle.FixedSingle;
            pic.BackColor = Color.White;
            pic.SizeMode = PictureBoxSizeMode.Zoom;
            right.Controls.Add(pic);
            new ToolTip().SetToolTip(pic, Lang.T("点击图片可放大"));

            lblProd = new Label();
            lblProd.SetBounds(PAY_MARGIN, 478, 296, 132);
            lblProd.Font = new Font("Microsoft YaHei", 10.5f);
            lblProd.ForeColor = Color.FromArgb(60, 72, 88);
            lblProd.BackColor = Color.White;
            lblProd.BorderStyle = BorderStyle.FixedSingle;
            lblProd.Padding = new Padding(5, 3, 3, 3);
            right.Controls.Add(lblProd);

            Button btnSearchName = new Button();
            btnSearchName.Text = Lang.T("Ctrl+F 搜索名称");
            btnSearchName.Font = new Font("Microsoft YaHei", 12);
            btnSearchName.SetBounds(PAY_MARGIN, 614, 296, 46);
            btnSearchName.Click += delegate { OpenSearch(""); };
            right.Controls.Add(btnSearchName);

            Label lblHelp = new Label();
            lblHelp.Text = Lang.T("↑↓ 选商品  -2 减  +2 加\r\n手输金额: 数字 + . + 回车");
            lblHelp.SetBounds(PAY_MARGIN, 666, 296, 56);
            lblHelp.Font = new Font("Microsoft YaHei", 10);
            lblHelp.ForeColor = Color.FromArgb(120, 132, 150);
            right.Controls.Add(lblHelp);

            btnAdmin = new Button();
            btnAdmin.Text = Lang.T("★ 系统设置");
            btnAdmin.Font = new Font("Microsoft YaHei", 12);
            btnAdmin.SetBounds(PAY_MARGIN, 728, 296, 44);
            btnAdmin.BackColor = Color.FromArgb(120, 132, 150);
            btnAdmin.ForeColor = Color.White;
            btnAdmin.FlatStyle = FlatStyle.Flat;
            btnAdmin.Click += delegate { OpenAdminMenu(); };
            // Hidden for cashiers; LayoutAdminArea shows or hides it together with pnlNav whenever
            // admin mode changes.
            btnAdmin.Visible = isAdmin;
            right.Controls.Add(btnAdmin);

            // ---------- grid ----------
            dgv = new DataGridView();
            dgv.Dock = DockStyle.Fill;
            dgv.AllowUserToAddRows = false;
            dgv.AllowUserToDeleteRows = false;
            dgv.AllowUserToResizeRows = false;
            dgv.MultiSelect = false;
            dgv.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            dgv.RowHeadersVisible = false;
            dgv.BackgroundColor = Color.White;
            dgv.Font = new Font("Microsoft YaHei", 15, FontStyle.Bold);
            dgv.ColumnHeadersDefaultCellStyle.Font = new Font("Microsoft YaHei", 12, FontStyle.Bold);
            dgv.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.EnableResizing;
            dgv.ColumnHeadersHeight = 58;
            dgv.RowTemplate.Height = 56;
            // Typed quantities, discounts and temporary names are validated here and copied back
            // into the Line; the grid text itself is never kept as state.
            dgv.CellEndEdit += new DataGridViewCellEventHandler(dgv_CellEndEdit);
            dgv.KeyDown += new KeyEventHandler(dgv_KeyDown);
            // Paints the unit price cell of promotional lines with both the old and the new price.
            dgv.CellPainting += new DataGridViewCellPaintingEventHandler(dgv_PromoPricePaint);

            dgv.Columns.Add("c0", Lang.T("编号"));
            dgv.Columns[0].Width = 175;
            dgv.Columns[0].ReadOnly = true;
            dgv.Columns.Add("c1", Lang.T("名称 西语 / 中文"));
            // 名称列是这一排里唯一会变长的东西 (商品名), 把它设成填满剩余空间,
            // 编号/数量/单价/折扣/小计保持固定宽度, 再在末尾补一个空的吸收列.
            dgv.Columns[1].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            dgv.Columns[1].FillWeight = 103f;     // 638 的收银面板里, 103 让名称列落在期望的宽度
            // Editable at column level only so that RefreshGridCore can unlock the name cell on
            // manual-amount rows; all other rows set it read-only per cell.
            dgv.Columns[1].ReadOnly = false;
            dgv.Columns.Add("c2", Lang.T("数量"));
            // Quantity stays editable; dgv_CellEndEdit applies the same permission, sign-off and
            // return rules as the scan box.
            dgv.Columns[2].Width = 114;
            dgv.Columns.Add("c3", Lang.T("单价"));
            dgv.Columns[3].Width = 129;
            dgv.Columns[3].ReadOnly = true;        // 单价由扫码录入/改价自动算出, 不允许手改
            dgv.Columns.Add("c4", Lang.T("折扣%"));
            // Discount stays editable; dgv_CellEndEdit clamps the value and asks for the discount
            // sign-off.
            dgv.Columns[4].Width = 105;
            dgv.Columns.Add("c5", Lang.T("小计"));
            dgv.Columns[5].Width = 200;
            dgv.Columns[5].ReadOnly = true;
            dgv.Columns.Add("c6", "");
            dgv.Columns[6].Width = 12;             // 尾部空列 (不装内容), 吸收多余宽度
            dgv.Columns[6].ReadOnly = true;
            dgv.Columns[6].SortMode = DataGridViewColumnSortMode.NotSortable;
            foreach (DataGridViewColumn col in dgv.Columns)
            {
                col.SortMode = DataGridViewColumnSortMode.NotSortable;   // 行号即 lines 下标, 不许点表头重排
                // Columns 1, 2 and 4 skip the right alignment here; 1 and 2 are set explicitly
                // just below, leaving the discount column at its default.
                if (col.Index != 1 && col.Index != 2 && col.Index != 4)
                    col.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;   // 编号/单价/小计靠右
            }
            dgv.Columns[1].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;   // 名称靠左
            dgv.Columns[2].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;  // 数量靠右
            Controls.Add(dgv);

            // ---------- bottom ----------
            botBar = new Panel();
            botBar.Dock = DockStyle.Bottom;
            botBar.Height = 150;   // 基础高度; 管理员模式下加高放导航条
            botBar.BackColor = Color.FromArgb(245, 247, 251);
            Controls.Add(botBar);

            // 功能栏 (F 键按钮 + 操作按钮), 默认隐藏, 由"功能"按钮切换
            pnlKeys = new Panel();
            // 1520 wide to hold twelve 112-pixel F-key buttons at 118-pixel steps in the first row
            // and four action buttons in the second.
            pnlKeys.SetBounds(108, 0, 1520, 130);
            pnlKeys.Visible = false;
            botBar.Controls.Add(pnlKeys);
            // FillKeyRow runs again from LayoutAdminArea a few lines below and on each admin
            // toggle; it clears the panel first, so repeated calls do not stack buttons.
            FillKeyRow();

            Button btnKeyHandle = new Button();
            btnKeyHandle.Text = "功\n能";
            btnKeyHandle.SetBounds(12, 8, 51, 84);
            btnKeyHandle.FlatStyle = FlatStyle.Flat;
            btnKeyHandle.BackColor = ZcbTheme.Primary;
            btnKeyHandle.ForeColor = Color.White;
            btnKeyHandle.Font = new Font("Microsoft YaHei", 11, FontStyle.Bold);
            btnKeyHandle.Click += delegate
            {
                pnlKeys.Visible = !pnlKeys.Visible;
                btnKeyHandle.Text = "功\n能";
            };
            botBar.Controls.Add(btnKeyHandle);

            lblLast = new Label();
            lblLast.SetBounds(12, 100, 676, 30);
            lblLast.ForeColor = Color.FromArgb(120, 132, 150);
            botBar.Controls.Add(lblLast);

            lblHoldCount = new Label();
            lblHoldCount.SetBounds(700, 100, 228, 30);
            lblHoldCount.TextAlign = ContentAlignment.MiddleRight;
            lblHoldCount.ForeColor = Color.FromArgb(120, 132, 150);
            botBar.Controls.Add(lblHoldCount);

            lblLastDetail = new Label();
            lblLastDetail.SetBounds(110, 8, 700, 54);
            lblLastDetail.Anchor = AnchorStyles.Left | AnchorStyles.Top;
            lblLastDetail.Font = new Font("Microsoft YaHei", 10);
            lblLastDetail.ForeColor = ZcbTheme.Primary;
            botBar.Controls.Add(lblLastDetail);

            btnAdminMode = new Button();
            btnAdminMode.Font = new Font("Microsoft YaHei", 10);
            btnAdminMode.FlatStyle = FlatStyle.Flat;
            btnAdminMode.SetBounds(940, 100, 170, 30);
            btnAdminMode.Click += delegate { ToggleAdminMode(); };
            botBar.Controls.Add(btnAdminMode);

            btnFactura = new Button();
            btnFactura.Text = Lang.T("电子发票");
            btnFactura.Font = new Font("Microsoft YaHei", 10);
            btnFactura.FlatStyle = FlatStyle.Flat;
            btnFactura.BackColor = ZcbTheme.Primary;
            btnFactura.ForeColor = Color.White;
            btnFactura.SetBounds(1120, 100, 170, 30);
            btnFactura.Click += delegate { OpenFactura(); };
            botBar.Controls.Add(btnFactura);

            pnlNav = new Panel();
            // Sits at y=142, below the 150-pixel base height of botBar, so it only shows once
            // LayoutAdminArea raises the bar to 250 and makes it visible.
            pnlNav.SetBounds(12, 142, 1896, 50);
            pnlNav.BackColor = Color.FromArgb(220, 230, 242);
            pnlNav.Visible = false;
            botBar.Controls.Add(pnlNav);
            // Builds one tile per key in nav_items; ToggleAdminMode rebuilds it so a list changed
            // while the till is open appears on the next entry into admin mode.
            BuildNavButtons(pnlNav);

            // Applies the cashier or admin layout for the isAdmin value given to the constructor.
            LayoutAdminArea();

            Button btnPay = new Button();
            btnPay.Text = Lang.T("收款 AV PAG");
            // Anchored to the right so it follows the bar's right edge as the window grows;
            // PageDown runs the same DoPay.
            btnPay.SetBounds(844, 10, 184, 130);
            btnPay.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnPay.BackColor = Color.FromArgb(30, 126, 70);
            btnPay.ForeColor = Color.White;
            btnPay.FlatStyle = FlatStyle.Flat;
            btnPay.Font = new Font("Microsoft YaHei", 12, FontStyle.Bold);
            btnPay.Click += delegate { DoPay(); };
            botBar.Controls.Add(btnPay);

            // Must remain the last control added to the form, because Status finds it as
            // Controls[Controls.Count - 1] and casts it.
            StatusStrip ss = new StatusStrip();
            ToolStripStatusLabel sl = new ToolStripStatusLabel(Lang.T("就绪"));
            sl.Name = "sl";
            ss.Items.Add(sl);
            Controls.Add(ss);

            // ---------- events ----------
            KeyDown += new KeyEventHandler(MainForm_KeyDown);
            // FitSubtotal is called both immediately and through BeginInvoke, which runs it after
            // the messages already queued, including the layout that follows the first display.
            Shown += delegate { ShowMode(); txtScan.Focus(); UpdateHoldLabel(); FitSubtotal(); BeginInvoke((MethodInvoker)(delegate { FitSubtotal(); })); }; // 显示后再按真实客户区补一次
            Activated += delegate {
                // 条码枪扫码的焦点常被弹窗抢走; 表格没拿到焦点时把焦点还给条码框
                if (txtScan == null || txtScan.IsDisposed) return;
                if (dgv != null && dgv.Focused) return;       // 用户正在操作表格, 尊重用户
                txtScan.Focus();
            };

            clock = new Timer();
            clock.Interval = 1000;
            clock.Tick += delegate { lblClock.Text = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"); };
            clock.Start();

            // Every resize recomputes the spacer column; fittingSub keeps the resize caused by
            // that change from recursing.
            dgv.SizeChanged += delegate { FitSubtotal(); };
            dgv.SelectionChanged += delegate { ShowImage(); };   // 选中行变化 -> 右侧产品图片跟着变
            // Bringing the Fill grid to the front of the z-order makes it dock last, so it takes
            // only the area left by the docked header, side panel, bottom bar and status strip.
            dgv.BringToFront();
            // Must run before the first RefreshGrid: RefreshGrid ends in SaveCart, which deletes
            // the cart file when lines is empty, so refreshing first would lose the saved cart.
            string restored = LoadCart();   // 上次异常关闭时自动恢复的购物车
            RefreshGrid();
            if (restored != "") Status(restored);
            // With items in the cart, closing asks for confirmation unless allowClose is set; an
            // empty cart closes silently. Confirming closes with the cart file from the last
            // RefreshGrid still on disk, so LoadCart restores it next time.
            FormClosing += delegate(object sFc, FormClosingEventArgs eFc) {
                if (allowClose) return;
                if (lines.Count == 0) return;
                Sound.Warn();
                if (MessageBox.Show(
                        Lang.T("购物车还有 ") + lines.Count + Lang.T(" 行未结账商品 (合计 ") + Util.Money(Total()) + Lang.T(")。\r\n\r\n确定要退出吗?\r\n(购物车已自动保存, 下次进入会自动恢复)"),
                        Lang.T("退出确认"), MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.OK)
                {
                    eFc.Cancel = true;
                    Status(Lang.T("已取消退出 (购物车已保留)"));
                }
            };
            // 按分辨率整体放大
            Fit.ScaleToFit(this, 1920, 1080);
        }


        /// <summary>
        /// Overload for buttons without a key hint.
        /// </summary>
        static void AddButton(Control parent, string text, int x, int y, EventHandler h) { AddButton(parent, text, x, y, h, ""); }
        /// <summary>
        /// Creates a 196x46 flat white button at (x, y) in parent and wires h to Click. A non-empty
        /// keyTip is appended after two spaces, so a caption with tip Ctrl+- reads "caption
        /// Ctrl+-".
        /// </summary>
        static void AddButton(Control parent, string text, int x, int y, EventHandler h, string keyTip)
        {
            Button b = new Button();
            // 操作按钮: 白底 + 细边线 + 左对齐 + 按键提示
            b.Text = keyTip == "" ? text : (text + "  " + keyTip);
            b.Font = new Font("Microsoft YaHei", 9);
            b.SetBounds(x, y, 196, 46);
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderSize = 1;
            b.FlatAppearance.BorderColor = Color.FromArgb(206, 214, 226);
            b.BackColor = Color.White;
            b.ForeColor = Color.FromArgb(52, 64, 84);
            b.Cursor = Cursors.Hand;
            b.TextAlign = ContentAlignment.MiddleLeft;
            b.Click += h;
            parent.Controls.Add(b);
        }

        /// <summary>
        /// Any exception from HipTables.Ensure or from the admin menu dialog is shown in an error
        /// box rather than escaping the click handler; focus returns to the scan box only when the
        /// dialog closed normally.
        /// </summary>
        void OpenAdminMenu()
        {
            try
            {
                HipTables.Ensure();   // 先建齐管理功能要用的表, 之后菜单项直接打开不落空
                using (AdminMenuForm am = new AdminMenuForm(cashier)) am.ShowDialog(this);
                txtScan.Focus();
            }
            catch (Exception ex)
            {
                MessageBox.Show(Lang.Tr("打开管理员菜单失败:\r\n" + ex.Message), Lang.Tr("错误"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Pairs labels[i] with acts[i], so the two arrays must stay the same length and order.
        /// Buttons sit on a 12-column grid of 156 by 42 pixel cells; index 13 lands in the second
        /// row at (160, 46).
        /// </summary>
        void BuildAdminButtons(Panel host)
        {
            string[] labels = new string[] { "商品管理", "商品导入", "导入商品图片", "员工管理", "查看审计记录", "收银机设置", "店铺设置", "设置服务器地址", "连接服务器",
                "数据库备份", "分店数据", "实时数据", "销售数据", "今日营业数据" };
            EventHandler[] acts = new EventHandler[]
            {
                delegate { OpenAdminWin(new PriceForm(cashier)); },
                delegate { OpenAdminWin(new ImportForm(cashier)); },
                delegate { OpenAdminWin(new ImgImportForm(cashier)); },
                delegate { OpenAdminWin(new PermForm(cashier)); },       // 员工管理
                delegate { OpenAdminWin(new AuditForm()); },
                delegate { OpenAdminWin(new CashierMachineForm()); },
                delegate { OpenAdminWin(new StoreSetForm()); },
                delegate { OpenAdminWin(new ServerForm()); },            // 设置服务器地址
                delegate { OpenAdminWin(new ServerFindForm()); },        // 连接服务器
                delegate { OpenAdminBackup(); },                           // 数据库备份 / 恢复
                delegate { OpenAdminWin(new XcmPanelForm()); },           // 分店数据
                delegate { OpenAdminWin(new RealTimeForm()); },
                delegate { OpenAdminWin(new SalesForm()); },
                delegate { OpenDaily(); }
            };
            for (int i = 0; i < labels.Length; i++)
            {
                Button b = new Button();
                b.Text = Lang.T(labels[i]);
                b.Font = new Font("Microsoft YaHei", 9.5f);
                b.SetBounds(4 + (i % 12) * 156, 4 + (i / 12) * 42, 150, 38);
                b.Click += acts[i];
                host.Controls.Add(b);
            }
        }

        // 底栏第二行的管理员功能入口, 清单来自 nav_items
        // 标签页 key -> 中文名 / 执行动作
        void BuildNavButtons(Panel host)
        {
            // Clearing first makes a repeated call replace the tiles instead of adding to them.
            host.Controls.Clear();
            string items = Db.IniGet("nav_items");
            // A missing or blank nav_items value falls back to a single stock tile.
            if (items == null || items.Trim() == "") items = "allstock";
            // Keys are trimmed and unknown ones are skipped without taking a slot: "sales, daily
            // ,bogus" gives two tiles at x=4 and x=160. A key listed twice gets two tiles.
            string[] keys = items.Split(',');
            int x = 4;
            foreach (string key0 in keys)
            {
                string key = key0.Trim();
                string name = ""; EventHandler act = null;
                switch (key)
                {
                    case "allstock": name = "库存管理"; act = delegate { OpenAdminWin(new StockForm()); }; break;
                    case "sales":    name = "销售数据"; act = delegate { OpenAdminWin(new SalesForm()); }; break;
                    case "realtime": name = "实时数据"; act = delegate { OpenAdminWin(new RealTimeForm()); }; break;
                    case "xiaocaimi": name = "分店数据"; act = delegate { OpenAdminWin(new XcmPanelForm()); }; break;
                    case "daily":    name = "今日营业数据"; act = delegate { OpenDaily(); }; break;
                    case "audit":    name = "查看审计记录"; act = delegate { OpenAdminWin(new AuditForm()); }; break;
                    case "goods":    name = "商品管理"; act = delegate { OpenAdminWin(new PriceForm(cashier)); }; break;
                    case "import":   name = "商品导入"; act = delegate { OpenAdminWin(new ImportForm(cashier)); }; break;
                    case "importimg": name = "导入商品图片"; act = delegate { OpenAdminWin(new ImgImportForm(cashier)); }; break;
                    case "perm":     name = "员工管理"; act = delegate { OpenAdminWin(new PermForm(cashier)); }; break;
                    case "cashier":  name = "收银机设置"; act = delegate { OpenAdminWin(new CashierMachineForm()); }; break;
                    case "store":    name = "店铺设置"; act = delegate { OpenAdminWin(new StoreSetForm()); }; break;
                    case "factura":  name = "电子发票"; act = delegate { OpenAdminWin(new FacturaForm()); }; break;
                    case "server":   name = "设置服务器地址"; act = delegate { OpenAdminWin(new ServerForm()); }; break;
                    case "connect":  name = "连接服务器"; act = delegate { OpenAdminWin(new ServerFindForm()); }; break;
                    case "backup":   name = "数据库备份"; act = delegate { OpenAdminBackup(); }; break;   // 数据库备份 / 恢复
                    case "autobk":   name = "定时自动备份"; act = delegate { OpenAdminWin(new AutoBackupForm(cashier)); }; break;
                    default: break;
                }
                if (name == "") continue;
                // The icon is looked up by the same key; the handler is attached to the tile
                // panel, its picture and its label so a click anywhere on the tile runs it.
                IconDef ic = GarlelixIcon.For(key);
                Panel pb = new Panel();
                pb.SetBounds(x, 6, 150, 38);
                pb.BackColor = Color.White;
                pb.BorderStyle = BorderStyle.FixedSingle;
                pb.Cursor = Cursors.Hand;
                pb.Click += act;
                PictureBox pi = new PictureBox();
                pi.Image = GarlelixIcon.Bmp(ic.Emoji, ic.Color, 26, 10f);
                pi.SizeMode = PictureBoxSizeMode.Zoom;
                pi.SetBounds(8, 6, 26, 26);
                pi.Click += act;
                pb.Controls.Add(pi);
                Label l = new Label();
                l.Text = Lang.T(name);
                l.Font = new Font("Microsoft YaHei", 9.5f);
                l.ForeColor = Color.FromArgb(45, 52, 64);
                l.TextAlign = ContentAlignment.MiddleLeft;
                l.SetBounds(40, 0, 104, 36);
                l.Click += act;
                pb.Controls.Add(l);
                host.Controls.Add(pb);
                x += 156;
            }
        }

        // 管理员功能窗: 仅管理员模式可开; 关闭后焦点归条码框.
        void OpenAdminWin(Form f)
        {
            // Does nothing outside admin mode; otherwise the form is shown modally and disposed by
            // the using block when it closes.
            if (!isAdmin) return;
            using (f) f.ShowDialog(this);
            if (txtScan != null) txtScan.Focus();
        }

        // 数据库备份/恢复: 仅主管理员可操作, 其他账号只收到说明.
        void OpenAdminBackup()
        {
            // Receives Program.AdminId, which is 0 outside admin mode and otherwise the employee
            // who entered admin mode.
            if (!BackupDb.Allowed(Program.AdminId))
            {
                Status(Lang.T("数据库备份 / 恢复 只有主管理员可用"));
                return;
            }
            OpenAdminWin(new BackupForm(cashier));
        }

        // ---------- 功能栏: F 键按钮文字按界面语言切换 ----------
        static string KeyLabel(int i)
        {
            // Chooses the caption for key i from parallel Chinese and Spanish arrays by
            // Lang.Mode(): "es" gives Spanish, "mix" joins both with " / ", any other mode gives
            // Chinese. An index outside 0 to 11 returns an empty string.
            string[] z = new string[] { "F1 帮助", "F2 计算器", "F3 开钱箱", "F4 单据记录", "F5 换账号", "F6 价格查询", "F7 产品编辑", "F8 重打印", "F9 批发价", "F10 系统设置", "F11 刷卡设置", "FIN 选会员" };
            string[] e = new string[] { "F1 Ayuda", "F2 Calculadora", "F3 Cajon", "F4 Tickets", "F5 Cambiar", "F6 Precios", "F7 Editar prod.", "F8 Reimprimir", "F9 Mayoreo", "F10 Ajustes", "F11 Tarjeta", "FIN Cliente" };
            if (i < 0 || i >= z.Length) return "";
            string m = Lang.Mode();
            if (m == "es") return e[i]; if (m == "mix") return z[i] + " / " + e[i]; return z[i];
        }
        /// <summary>
        /// Rebuilds the function bar from scratch. caps, acts and tips are parallel arrays walked
        /// by the same index, and KeyLabel holds matching captions, so adding a key means extending
        /// all four in the same position. Captions come from KeyLabel, so each rebuild follows the
        /// current interface language.
        /// </summary>
        void FillKeyRow()
        {
            if (pnlKeys == null) return;
            pnlKeys.Controls.Clear();
            string[] caps = new string[] { "F1 帮助", "F2 计算器", "F3 开钱箱", "F4 单据记录", "F5 换账号", "F6 价格查询", "F7 产品编辑", "F8 重打印", "F9 批发价", "F10 系统设置", "F11 刷卡设置", "FIN 选择会员" };
            // The F10 entry only opens the admin menu in admin mode and otherwise shows a status
            // hint; the other entries run their action directly.
            EventHandler[] acts = new EventHandler[]
            {
                delegate { Help(); }, delegate { OpenCalculator(); }, delegate { OpenDrawer(); },
                delegate { OpenOrders(); }, delegate { LogoutSwitch(); }, delegate { OpenPriceQuery(txtScan.Text.Trim()); },
                delegate { OpenProductEdit(); }, delegate { ShowLast(); }, delegate { ToggleMode(); },
                delegate { if (isAdmin) OpenAdminMenu(); else Status(Lang.T("需要管理员身份: 请用「★ 管理员模式」按钮登录")); },
                delegate { OpenMpConfig(); },
                delegate { OpenMemberFromScan(); }
            };
            string[] tips = new string[] { "F1 = 帮助", "F2 = 计算器", "F3 = 开收银箱", "F4 = 单据记录 (今日订单 / 查看 / 重新打印)", "F5 = 注销 / 切换账号", "F6 = 价格查询 (价格 / 库存 / 产品图片)", "F7 = 产品编辑 (改价 / 改名)", "重打印: F8 或键盘上的 Impr Pant (Pet Sis) 键", "F9 = 零售价 / 批发价 切换", "F10 = 系统设置 (需管理员)", "F11 = 刷卡机设置 (需管理员)", "FIN = 选择会员 (扫码框输客户号 + FIN = 直接选中该客户)" };
            // One ToolTip instance serves all twelve buttons.
            ToolTip tp = new ToolTip();
            int px = 12;   // 功能栏左侧内边距
            for (int i = 0; i < caps.Length; i++)
            {
                Button b = new Button();
                b.Text = KeyLabel(i);
                // x grows by 118 per button (112 width plus a 6-pixel gap), so the twelfth button
                // starts at 12 + 11 * 118 = 1310 and ends at 1422, inside the 1520-wide panel.
                b.SetBounds(px, 6, 112, 40);
                px += 118;
                b.Font = new Font("Microsoft YaHei", 8.2f);
                b.Padding = new Padding(0);
                b.TextAlign = ContentAlignment.MiddleLeft;
                b.FlatStyle = FlatStyle.Flat;
                b.BackColor = Color.White;
                b.ForeColor = Color.FromArgb(60, 72, 88);
                b.Click += acts[i];
                tp.SetToolTip(b, Lang.T(tips[i]));
                pnlKeys.Controls.Add(b);
            }
            // 第二行: 删除行 / 清空购物车 / 全单打折 / 单品打折
            int ox = 12;
            // The second row starts at y=54, below the 40-high F-key row, with buttons 176 pixels
            // apart.
            AddButton(pnlKeys, Lang.T("删除行"), ox, 54, delegate { DelRow(); }, "Ctrl+-");
            ox += 176;
            AddButton(pnlKeys, Lang.T("清空购物车"), ox, 54, delegate { ClearAll(true); }, "Ctrl+Del");
            ox += 176;
            AddButton(pnlKeys, Lang.T("全单打折"), ox, 54, delegate { DiscAllClick(); }, Lang.T("数字 + Ctrl+T"));
            ox += 176;
            AddButton(pnlKeys, Lang.T("单品打折"), ox, 54, delegate { DiscRowClick(); }, Lang.T("数字 + Ctrl+P"));
        }

        /// <summary>
        /// Applies the current isAdmin to the bottom bar. Before the form handle exists, the
        /// constructor's own final ScaleToFit covers the new controls; after that, each call
        /// rescales here.
        /// </summary>
        void LayoutAdminArea()
        {
            if (botBar == null) return;
            bool show = isAdmin;
            FillKeyRow();
            if (IsHandleCreated) Fit.ScaleToFit(this, 1920, 1080);   // the rebuilt key row and nav bar scale with the till, before the bar's height
            botBar.Height = show ? 250 : 150;   // 管理员模式多出导航条
            if (pnlNav != null) pnlNav.Visible = show;
            if (btnAdmin != null) btnAdmin.Visible = show;
            if (btnAdminMode != null)
            {
                btnAdminMode.Text = Lang.T(show ? "★ 退出管理员" : "★ 管理员模式");
                btnAdminMode.BackColor = show ? Color.FromArgb(192, 57, 43) : Color.FromArgb(120, 132, 150);
                btnAdminMode.ForeColor = Color.White;
            }
        }

        /// <summary>
        /// Leaving admin mode asks for confirmation, logs it under the name that entered, and
        /// clears Program.AdminId and Program.AdminName. Entering needs either the cashier's own
        /// Admin permission or a separate admin login, and the employee who authenticated, not
        /// necessarily the cashier, becomes Program.AdminId.
        /// </summary>
        void ToggleAdminMode()
        {
            if (isAdmin)
            {
                if (MessageBox.Show(Lang.T("确定退出管理员模式吗?"), Lang.T("管理员模式"),
                    MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
                isAdmin = false;
                AuditLog.Log("退出管理员模式", adminModeName);
                adminModeName = "";
                Program.AdminId = 0; Program.AdminName = "";       // 退出管理员模式 -> 审计回落到收银员
                LayoutAdminArea();
                Status(Lang.T("已退出管理员模式 (收银员: ") + cashier.Name + ")");
                txtScan.Focus();
                return;
            }
            // 收银员本人有 Admin 权限直接进入, 否则用账户 + 密码登录
            int eid; string eName;
            // isAdmin is false at this point, so PermOk asks HipPerm about the cashier's own Admin
            // permission.
            if (PermOk("Admin")) { eid = cashier.Id; eName = cashier.Name; }
            else
            if (!AdminLoginForm.LoginAdmin(this, out eid, out eName)) { txtScan.Focus(); return; }
            isAdmin = true;
            Program.AdminId = eid;                              // 此后本机审计写入身份号 = 该管理员
            Program.AdminName = eName;
            AuditLog.Log("进入管理员模式", eName);              // 记"谁凭自己的账户进入管理员模式"
            adminModeName = eName;
            BuildNavButtons(pnlNav);                            // nav_items saved in NavSetForm since the till opened
            LayoutAdminArea();
            Status(Lang.T("已进入管理员模式: ") + eName);
            txtScan.Focus();
        }

        /// <summary>
        /// Finds the StatusStrip as the form's last child and sets the item named "sl"; a top-level
        /// control added after the strip would break this lookup.
        /// </summary>
        void Status(string s)
        {
            StatusStrip ss = (StatusStrip)Controls[Controls.Count - 1];
            foreach (ToolStripItem si in ss.Items) if (si.Name == "sl") si.Text = s;
        }

        void ShowMode() { lblMode.Text = mayoreo ? Lang.T("★ 批发价 Mayor") : Lang.T("零售价 Menudeo"); }

        /// <summary>
        /// Retail to wholesale needs a sign-off unless Db.IniGet("mode_auth") returns "0", the
        /// cashier has Mayoreo permission or admin mode, or a wholesale sign-off already exists on
        /// this ticket; switching back to retail never asks. After the flag flips every line is
        /// repriced and the grid rebuilt.
        /// </summary>
        void ToggleMode()
        {
            // 没有 Mayoreo 权限的员工要切批发价得凭授权 (mode_auth=0 时免授权)
            if (!mayoreo && Db.IniGet("mode_auth") != "0" && !MayoreoAllowed() && majAuthId == 0)
            {
                int eid; string en;
                if (!AskAuth("开启批发价", Lang.T("零售 -> 批发"), out eid, out en))
                {
                    Sound.Warn();
                    Status(Lang.T("批发价已取消 (授权未通过)"));
                    return;
                }
                // Kept so later toggles on the same ticket skip the prompt; ResetDiscAuth clears
                // it.
                majAuthId = eid; majAuthName = en;
            }
            mayoreo = !mayoreo;
            ShowMode();
            // Repricing runs on every line; manual-amount lines return from ApplyPrice unchanged.
            foreach (Line l in lines) ApplyPrice(l);
            RefreshGrid();
            Voice.SayMayoreo(mayoreo);
            Status(Lang.T("价格模式: ") + (mayoreo ? Lang.T("批发") : Lang.T("零售")));
        }

        // ---------- 权限判定 ----------
        // 管理员模式免授权; 其他按收银员本人的权限行判定
        bool PermOk(string col)
        {
            // Admin mode grants every permission without asking HipPerm.
            if (isAdmin) return true;
            return HipPerm.Allowed(cashier.Id, col);
        }
        // 批发价模式开关: 员工看 Mayoreo 权限
        bool MayoreoAllowed()
        {
            return PermOk("Mayoreo");
        }

        // 按当前价格模式给一行选定实际 Precio
        // 促销有效时用促销价; 否则批发模式或数量 >= MinQty (整箱) 用批发价
        void ApplyPrice(Line l)
        {
            // Manual-amount lines keep their typed amount and are never repriced.
            if (l == null || l.Temp) return;   // 临时商品保持手输金额
            if (l.PromoValid) { l.Precio = l.PrecioOferta; return; }
            // Uses the absolute quantity, so returns cross the box threshold too. Example:
            // PrecioDet 10, PrecioMay 8, MinQty 12 in retail mode: quantity 5 gives 10, quantity
            // 12 or -12 gives 8.
            bool bulk = mayoreo || Math.Abs(l.Cantidad) >= l.MinQty;
            decimal det = l.PrecioDet, may = l.PrecioMay;
            decimal want = bulk ? may : det;
            // A zero or missing price falls back to the other one; when both are 0, Precio is left
            // as it was.
            if (want <= 0) want = bulk ? det : may;
            if (want > 0) l.Precio = want;
        }

        // 成交后整单模式回零售; 不重算行价, 只改全局模式标志
        void ResetModeAfterSale()
        {
            // Nothing to do in retail mode, which also skips the voice announcement.
            if (!mayoreo) return;
            mayoreo = false;
            ShowMode();
            Voice.SayMayoreo(false);
        }

        // 仓库正价 (零售/批发)
        decimal PriceOf(string aid, bool mayor)
        {
            // Any failure, a missing row or unparsable text all give 0.
            try
            {
                string col = mayor ? "PrecioMayor" : "PrecioDetalle";
                return Util.ParseDec(QueryText("SELECT " + col + " FROM articulo WHERE ArticuloID=? LIMIT 1", aid), 0m);
            }
            catch { return 0m; }
        }

        // ---------- code scanner / numeric keypad ----------
        void txtScan_KeyDown(object sender, KeyEventArgs e)
        {
            // Because the form has KeyPreview on, MainForm_KeyDown sees each key first, and keys
            // it suppresses there (End, arrows, F-keys, Ctrl shortcuts) do not arrive here. The
            // checks below run in order and the first match wins.
            if (e.KeyCode == Keys.End)
            {
                e.SuppressKeyPress = true; e.Handled = true;
                return;
            }
            if (HandleScanDiscKey(e)) return;   // "数字 /" = N% 折扣
            bool empty = txtScan.Text.Trim().Length == 0;
            // Plus with text in the box commits that text as the next quantity; on an empty box it
            // only places a "+" so that Enter can later reset the quantity to 1.
            if ((e.KeyCode == Keys.Oemplus || e.KeyCode == Keys.Add) && !e.Control)          // 数字 + "+" = 设下一件数量
            {
                e.SuppressKeyPress = true;
                if (!empty) { ApplyQtyFromScan(); return; }
                txtScan.Text = "+";
                txtScan.SelectionStart = txtScan.Text.Length;
                return;
            }
            // Minus is intercepted only on an empty box, to begin a "-N" entry; after digits it is
            // typed normally so "3-" can mark a return.
            if ((e.KeyCode == Keys.OemMinus || e.KeyCode == Keys.Subtract) && empty && !e.Control)
            {
                e.SuppressKeyPress = true;       // keep the "-" out of the box too
                txtScan.Text = "-";
                txtScan.SelectionStart = txtScan.Text.Length;
                return;
            }
            if (e.KeyCode != Keys.Return) return;

            e.SuppressKeyPress = true;
            string code = txtScan.Text.Trim();
            // Cleared before parsing, so every branch below leaves an empty box for the next
            // entry.
            txtScan.Clear();
            if (code.Length == 0) return;

            // 退货语法: 数字 + 减号 + 回车 (如 "1-") -> 下一件记入负数量, 打成退货明细
            if (code.Length > 1 && code[code.Length - 1] == '-'
                && IsPlainNumber(code.Substring(0, code.Length - 1)))
            {
                // Example: "3-" sets pendingQty to -3 and shows it in red, so the next scan is a
                // return of 3 units. A trailing minus on a positive number always ends here; "0-"
                // falls through to TryParseDelta, which rejects zero, and then to AddByCode.
                decimal rq = Util.ParseDec(code.Substring(0, code.Length - 1), 0m);
                if (rq > 0)
                {
                    pendingQty = -rq;
                    lblQtyMode.Text = Lang.T("下次数量: ") + (-rq).ToString("0.###") + Lang.T("  (退货)");
                    lblQtyMode.ForeColor = Color.FromArgb(211, 32, 32);
                    Status(Lang.T("退货 ") + rq.ToString("0.###") + Lang.T(" 件, 请刷产品"));
                    txtScan.Focus();
                    return;
                }
            }

            // +N / -N + 回车 -> 选中产品 加/减 N 件
            decimal deltaPost;
            // "-2" subtracts 2 from the selected line and "+2" or "2+" adds 2; a bare sign is
            // handled just below.
            if (TryParseDelta(code, out deltaPost)) { AdjustSelectedQty(deltaPost); txtScan.Focus(); return; }

            if (code == "+")                       // bare + resets the next quantity back to 1
            {
                ResetQty();
                Status(Lang.T("下次数量已复位为 1"));
                txtScan.Focus();
                return;
            }
            if (code == "-")                       // lone "-" -> tell the user
            {
                Status(Lang.T("请输入要减的件数, 例如 -2"));
                txtScan.Focus();
                return;
            }

            // 数字 + . + 回车 = 手输金额 (临时商品)
            if (code.EndsWith(".") && code.Length > 1 && IsPlainNumber(code.Substring(0, code.Length - 1)))
            {
                // The text before the final dot becomes the amount of a manual line;
                // AddManualAmount refuses values that come out as 0 or less.
                AddManualAmount(Util.ParseDec(code.Substring(0, code.Length - 1), 0m));
                return;
            }
            // Anything not matched above is looked up as a barcode, then as an article id.
            AddByCode(code);
        }

        // 扫码框输 数字 + 号 = 设下一件数量 (退货用负数), 空 + 号 复位为 1
        void ApplyQtyFromScan()
        {
            // Reached when plus is pressed with text in the box; the text sets the quantity of the
            // next product only, and a negative value such as -2 marks a return and turns the
            // label red.
            string code = txtScan.Text.Trim();
            txtScan.Clear();
            if (code.Length == 0) { ResetQty(); Status(Lang.T("数量已复位为 1")); txtScan.Focus(); return; }
            // Text that Util.ParseDec turns into 0 is refused the same way as a typed zero.
            decimal d = Util.ParseDec(code, 0m);
            if (d == 0)
            {
                Sound.Warn();
                Status(Lang.T("数量不能为 0 (退货请输入负数, 如 -1)"));
                txtScan.Focus();
                return;
            }
            pendingQty = d;
            lblQtyMode.Text = Lang.T("下次数量: ") + d.ToString("0.###") + (d < 0 ? Lang.T("  (退货)") : "");
            lblQtyMode.ForeColor = d < 0 ? Color.FromArgb(211, 32, 32) : Color.FromArgb(30, 126, 70);
            Status(Lang.T("下一件按 ") + d.ToString("0.###") + Lang.T(" 件") + (d < 0 ? Lang.T(" (退货)") : ""));
            txtScan.Focus();
        }

        // "N/" / "N%" / "/N" 指定折扣%
        // proper percent only: 5 = 5%, 20 = 20%; max 100
        static bool TryParseDiscount(string code, out decimal pct)
        {
            // Accepts a number with a trailing slash or percent sign or a leading slash: "15/",
            // "15%" and "/15" all give 15. Values above 100, a lone "/", or any other character
            // fail. Callers holding a bare number append "/" to reuse this parser.
            pct = 0;
            string s = (code ?? "").Trim();
            if (s.Length < 2) return false;
            if (s.EndsWith("/") || s.EndsWith("%")) s = s.Substring(0, s.Length - 1);
            else if (s.StartsWith("/")) s = s.Substring(1);
            else return false;
            if (!IsPlainNumber(s)) return false;
            pct = Util.ParseDec(s, 0m);
            return pct >= 0 && pct <= 100m;
        }

        // 单品打折: 把折扣%写到当前行
        void ApplyDiscountPct(decimal pct)
        {
            // Without a valid selected row the percentage is held as a pending single-line
            // discount for the next product, after the discount sign-off check. Otherwise it goes
            // on the selected line: promotional lines refuse any non-zero value, and the value the
            // line already has changes nothing.
            if (dgv.CurrentRow == null || dgv.CurrentRow.Index < 0 || dgv.CurrentRow.Index >= lines.Count)
            {
                // 加购前打折: 暂记待应用折扣, 下个商品扫进来时自动打折
                bool pendAuth;
                if (!EnsureDiscAuth(Lang.T("单行 (待加购) ") + pct.ToString("0.##") + "%", out pendAuth)) { Sound.Warn(); Status(Lang.T("打折已取消 (授权未通过)")); return; }
                pendingDisc = pct; pendingDiscAll = false;
                Sound.Note();
                Status(Lang.T("折扣 ") + pct.ToString("0.##") + Lang.T("% 已就绪, 下个商品自动打折"));
                return;
            }
            Line l = lines[dgv.CurrentRow.Index];
            // 促销价商品不可打折
            if (pct > 0 && l.PromoValid) { Sound.Warn(); Status(Lang.T("促销商品不可打折: ") + l.NomES); return; }
            decimal before = l.Descuento;
            if (pct == before) { Status(Lang.T("该行已是 ") + pct.ToString("0.##") + "%"); return; }
            bool auth;
            if (!EnsureDiscAuth(RowInfo(pct.ToString("0.##") + "%"), out auth)) { Sound.Warn(); Status(Lang.T("打折已取消 (授权未通过)")); return; }
            l.Descuento = pct;
            // auth is true only when AskAuth has just recorded this change, so the extra audit
            // record is written only when no new sign-off was shown.
            if (!auth) NoteDiscWithMemo(l.Aid, before.ToString("0.##") + "%", pct.ToString("0.##") + "%", RowInfo(pct.ToString("0.##") + "%"));
            // Deferred through PostRefresh because this can run inside a key event of the grid.
            PostRefresh();
            Status(Lang.T("折扣 ") + pct.ToString("0.##") + "%   " + l.NomES);
        }

        // -------- 共享设置缓存 --------
        // 设置反复读 DB 太费, 缓存 30 秒
        static readonly Dictionary<string, string> _shared = new Dictionary<string, string>();
        static DateTime _sharedAt = DateTime.MinValue;
        /// <summary>
        /// All settings are reloaded together from hiperpos_setting when the cache is older than 30
        /// seconds or the key is not cached, so a key absent from the table reloads everything on
        /// each call. Absent keys and any error give an empty string. The cache is static and
        /// shared by every MainForm.
        /// </summary>
        static string SharedGet(string key)
        {
            try
            {
                if ((DateTime.Now - _sharedAt).TotalSeconds > 30 || !_shared.ContainsKey(key))
                {
                    _shared.Clear(); _sharedAt = DateTime.Now;
                    foreach (string[] r in Db.Rows("SELECT Skey, IFNULL(Sval,'') FROM hiperpos_setting", 2)) _shared[r[0]] = r[1];
                }
                string v; return _shared.TryGetValue(key, out v) ? v : "";
            }
            catch { return ""; }
        }
        public static string SharedGetPublic(string key) { return SharedGet(key); }
        public static void SharedSetPublic(string key, string val) { SharedSet(key, val); }
        /// <summary>
        /// Inserts the key or updates it in place with the current time. On success the cached
        /// value and timestamp are renewed, which also postpones the next full reload by 30
        /// seconds; on failure nothing changes and the error is swallowed.
        /// </summary>
        static void SharedSet(string key, string val)
        {
            try
            {
                using (OdbcConnection cn = Db.Open())
                using (OdbcCommand cmd = new OdbcCommand("INSERT INTO hiperpos_setting (Skey, Sval, Actualizado) VALUES (?, ?, NOW()) ON DUPLICATE KEY UPDATE Sval=VALUES(Sval), Actualizado=NOW()", cn))
                {
                    cmd.Parameters.AddWithValue("?", key);
                    cmd.Parameters.AddWithValue("?", val ?? "");
                    cmd.ExecuteNonQuery();
                }
                _shared[key] = val ?? ""; _sharedAt = DateTime.Now;
            }
            catch { }
        }

        // 带输入值的查询: 值走 ? 参数, 不拼进 SQL
        static List<string[]> QueryRows(string sql, int cols, params object[] args)
        {
            // Each arg binds to the next "?" in order, since ODBC parameters are positional, and
            // null is sent as an empty string. Every row becomes exactly cols strings: DBNull and
            // columns past FieldCount are empty, other values are converted with the invariant
            // culture so decimals use a dot. Exceptions are left to the caller.
            List<string[]> res = new List<string[]>();
            using (OdbcConnection cn = Db.Open())
            using (OdbcCommand cmd = new OdbcCommand(sql, cn))
            {
                foreach (object a in args) cmd.Parameters.AddWithValue("?", a ?? "");
                using (OdbcDataReader rd = cmd.ExecuteReader())
                {
                    while (rd.Read())
                    {
                        string[] r = new string[cols];
                        for (int i = 0; i < cols; i++)
                            r[i] = (i < rd.FieldCount && !rd.IsDBNull(i)) ? Convert.ToString(rd.GetValue(i), CultureInfo.InvariantCulture) : "";
                        res.Add(r);
                    }
                }
            }
            return res;
        }
        /// <summary>
        /// First column of the first row, or an empty string when no row matches.
        /// </summary>
        static string QueryText(string sql, params object[] args)
        {
            List<string[]> r = QueryRows(sql, 1, args);
            return r.Count > 0 ? r[0][0] : "";
        }

        // 基础折扣 (disc_base 百分比 0-100, 默认 0): disc_use_dates=1 时只在 disc_from..disc_to 期间有效
        decimal BaseDisc()
        {
            // Example: disc_base 15 with disc_use_dates "1" and a disc_from..disc_to range that
            // includes today gives 15, a day outside it gives 0. Missing or unparsable dates, or
            // an end before the start, make it apply every day; values above 100 are capped at
            // 100.
            decimal pct;
            // An empty or unparsable setting means no base discount.
            if (!decimal.TryParse(SharedGet("disc_base"), NumberStyles.Any, CultureInfo.InvariantCulture, out pct)) return 0m;
            if (pct <= 0) return 0m;
            if (pct > 100m) pct = 100m;
            if (SharedGet("disc_use_dates") != "1") return pct;
            DateTime fr, to;
            if (!DateTime.TryParse(SharedGet("disc_from"), out fr)) return pct;
            if (!DateTime.TryParse(SharedGet("disc_to"), out to)) return pct;
            if (to.Date < fr.Date) return pct;
            DateTime now = DateTime.Today;
            if (now < fr.Date || now > to.Date) return 0m;
            return pct;
        }

        // 打折免授权: 有 Descuento 权限
        bool DiscountAllowed()
        {
            return PermOk("Descuento");
        }

        // 退货免授权: 有 Devolucion 权限
        bool DevAllowed()
        {
            return PermOk("Devolucion");
        }

        // 负数量 = 退货, 走退货授权 (一单只弹一次); false when the sign-off is refused
        bool ReturnSignedOff(Line l)
        {
            // Zero and positive quantities pass without a check.
            if (l.Cantidad >= 0) return true;
            bool devAuth;
            // A refused return also resets pendingQty, so the following scan is not silently
            // another return.
            if (!EnsureDevAuth(Lang.T("退货 ") + Math.Abs(l.Cantidad).ToString("0.###") + Lang.T(" 件  ") + l.Display, out devAuth))
            {
                Sound.Warn();
                Status(Lang.T("退货已取消 (授权未通过)"));
                ResetQty();
                return false;
            }
            // When no new sign-off was shown (permission, an earlier sign-off on this ticket, or
            // dev_auth off) the return is still audited here.
            if (!devAuth) NoteDevWithMemo(l.Aid, l.Cantidad, Lang.T("退货 ") + Math.Abs(l.Cantidad).ToString("0.###") + Lang.T(" 件  ") + l.NomES);
            return true;
        }

        // 退货授权: 弹认证窗口, 通过记一条"退货"审计。一单只授权一次
        bool EnsureDevAuth(string detalle, out bool justAuthed)
        {
            // Passes without asking when dev_auth is "0", the cashier has Devolucion permission or
            // admin mode, or this ticket already has a return sign-off. justAuthed is true only
            // when the dialog was shown and passed, which tells the caller AskAuth already wrote
            // the audit record.
            justAuthed = false;
            if (Db.IniGet("dev_auth") == "0") return true;
            if (DevAllowed()) return true;
            if (devAuthId != 0) return true;
            int eid; string en;
            if (!AskAuth("退货", detalle, out eid, out en)) return false;
            devAuthId = eid; devAuthName = en; justAuthed = true;
            return true;
        }

        /// <summary>
        /// Without a ticket sign-off the return is written as a record without approver; with one,
        /// it is attributed to the earlier approver and marked as reusing that sign-off. Both paths
        /// add the record to ticketAudit so it is bound to the ticket number after the sale.
        /// </summary>
        void NoteDevWithMemo(string articuloID, decimal qty, string detalle)
        {
            if (devAuthId == 0)
            {
                AuditNoAuth("退货", articuloID, "", qty.ToString("0.###"), detalle);
                return;
            }
            AuditRec rec = new AuditRec();
            rec.Tipo = "退货"; rec.ArticuloID = articuloID ?? ""; rec.ValorAntes = ""; rec.ValorDespues = qty.ToString("0.###");
            rec.Detalle = (detalle ?? "") + Lang.T(" (沿用本单授权)"); rec.EmpId = devAuthId; rec.EmpName = devAuthName;
            rec.CajeroId = cashier.Id; rec.CajeroName = cashier.Name;
            rec.Fuente = "caja"; rec.Fecha = DateTime.Now;
            ticketAudit.Add(rec);
            AuditLog.Save(rec);
        }

        // "-N" 减件 / "+N" 加件 (符号在前或在后)
        static bool TryParseDelta(string code, out decimal d)
        {
            // The sign may lead or trail: "-2" and "2-" give -2, "+3" and "3+" give 3. Zero, a
            // bare sign or any other character return false.
            d = 0;
            if (code.Length < 2) return false;
            char sign = '\0';
            string rest;
            if (code[0] == '-' || code[0] == '+') { sign = code[0]; rest = code.Substring(1); }
            else if (code[code.Length - 1] == '-' || code[code.Length - 1] == '+') { sign = code[code.Length - 1]; rest = code.Substring(0, code.Length - 1); }
            else return false;
            if (!IsPlainNumber(rest)) return false;
            decimal n = Util.ParseDec(rest, 0m);
            if (n == 0) return false;
            d = sign == '-' ? -n : n;
            return true;
        }

        // 选中产品 加/减 N 件; 结果不能为 0, 要删请用 Ctrl+- 键
        void AdjustSelectedQty(decimal delta)
        {
            // Needs a selected row. Example: a line at 2 with "-5" becomes -3 and needs the return
            // sign-off; with "+3" it becomes 5 and, unless qty_auth is "0", needs CambioCantidad
            // permission (audit only) or a sign-off. A result of 0 is refused. Sign-off and audit
            // happen before the final confirmation dialog, and the quantity changes only after
            // that dialog.
            if (dgv.CurrentRow == null || dgv.CurrentRow.Index < 0 || dgv.CurrentRow.Index >= lines.Count)
            {
                Sound.Warn();
                Status(Lang.T("请先用 ↑ / ↓ 选中一行, 再输入 ") + (delta < 0 ? Lang.T("-件数") : Lang.T("+件数")));
                return;
            }
            int idx = dgv.CurrentRow.Index;
            Line l = lines[idx];
            decimal before = l.Cantidad;
            decimal nv = before + delta;
            if (nv == 0)                       // 删除只能用 Ctrl+- 键
            {
                Sound.Warn();
                Status(Lang.T("数量不能为 0 (退货请输入负数, 如 -1)"));
                MessageBox.Show(Lang.Tr("「" + l.Display + Lang.T("」当前 ") + before.ToString("0.###") + ", " + (delta < 0 ? Lang.T("减 ") : Lang.T("加 ")) + Math.Abs(delta).ToString("0.###") + Lang.T(" 后会变成 ") + nv.ToString("0.###") + Lang.T("。\r\n数量不能为 0; 要退货请改为负数, 要删除请用 Ctrl+- 键。")),
                    Lang.T("改数量"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (nv < 0)                        // 负数 = 退货, 走退货授权 + 审计
            {
                bool auth0;
                if (!EnsureDevAuth(RowInfo(before.ToString("0.###") + " -> " + nv.ToString("0.###")), out auth0))
                {
                    Sound.Warn();
                    Status(Lang.T("退货已取消 (授权未通过)"));
                    return;
                }
                if (!auth0) NoteDevWithMemo(l.Aid, nv, Lang.T("该行数量改为退货 ") + nv.ToString("0.###"));
            }
            else if (Db.IniGet("qty_auth") != "0")    // 改数量: 有 CambioCantidad 权限只记审计, 否则弹授权
            {
                // A quantity sign-off is not remembered for the ticket, so each change by a
                // cashier without CambioCantidad asks again.
                if (PermOk("CambioCantidad")) AuditNoAuth("改数量", l.Aid, before.ToString("0.###"), nv.ToString("0.###"), RowInfo(before.ToString("0.###") + " -> " + nv.ToString("0.###")));
                else if (!AskAuth("改数量", RowInfo(before.ToString("0.###") + " -> " + nv.ToString("0.###"))))
                {
                    Sound.Warn();
                    Status(Lang.T("改数量已取消 (授权未通过)"));
                    return;
                }
            }
            string dir = delta < 0 ? Lang.T("减 ") + Math.Abs(delta).ToString("0.###") : Lang.T("加 ") + delta.ToString("0.###");
            if (MessageBox.Show(Lang.T("确定把「") + l.Display + Lang.T("」的数量 ") + before.ToString("0.###") + " " + dir + Lang.T(" 件, 改为 ") + nv.ToString("0.###") + Lang.T(" 吗?"),
                Lang.T("确认改数量"), MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
            {
                Status(Lang.T("已取消改数量"));
                return;
            }
            l.Cantidad = nv;
            ApplyPrice(l);                    // 数量跨过整箱线时自动切批发价
            Voice.QtyChange(before, nv);
            // Keeps the edited row selected after the rebuild.
            pendingSelectRow = idx;
            RefreshGrid();
            Status(Lang.T("数量 ") + before.ToString("0.###") + " -> " + nv.ToString("0.###") + "  (" + Voice.QtyText(nv - before) + ")");
        }

        /// <summary>
        /// True for non-empty text made only of digits, dots and commas, so signs, spaces and
        /// letters fail.
        /// </summary>
        static bool IsPlainNumber(string s)
        {
            if (s.Length == 0) return false;
            foreach (char ch in s) if (!char.IsDigit(ch) && ch != '.' && ch != ',') return false;
            return true;
        }

        // 外部扫码触发: 按条码查商品并加单
        public void AcceptScanned(string code)
        {
            // Entry point for codes coming from outside the key handlers; empty codes are ignored
            // and exceptions swallowed, while AddByCode reports its own errors on screen.
            if (string.IsNullOrEmpty(code)) return;
            try { AddByCode(code); } catch { }
        }

        // ---------- add a product by barcode or article id ----------
        void AddByCode(string code)
        {
            // Looks the code up first as a barcode, then as an article id. Not found: a number
            // containing a dot such as "3.5" becomes a manual amount, anything else raises the
            // not-found alert. Found: a Line is built, takes pendingQty, a negative quantity must
            // pass the return sign-off, articles with no price at all are refused, and the rest is
            // priced, added and the next quantity reset to 1.
            try
            {
                string want = mayoreo ? "PrecioMayor" : "PrecioDetalle";
                // The result is read back by position (0 id, 1 barcode, 2 and 3 names, 5 retail, 6
                // wholesale, 7 discount, 8 cost, 9 the MinQty source, 10 offer price, 11 expiry as
                // text), so this select list and the indexes below must change together.
                string sp = "SELECT ArticuloID, CodigoBarra, NombreES, NombreCN, " + want + ", PrecioDetalle, PrecioMayor, Descuento, PrecioCoste, CantidadPorUnidad, PrecioOferta, IFNULL(CONVERT(FechaCaducada,CHAR),'') FROM articulo WHERE ";

                List<string[]> data = QueryRows(sp + "CodigoBarra=? LIMIT 1", 12, code);
                if (data.Count == 0) data = QueryRows(sp + "ArticuloID=? LIMIT 1", 12, code);
                if (data.Count == 0)
                {
                    if (code.IndexOf('.') > 0 && IsPlainNumber(code)) { AddManualAmount(Util.ParseDec(code, 0m)); return; }
                    if (!Voice.SayNoPrice()) Sound.Warn();
                    Status(Lang.T("未找到: ") + code);
                    NoPriceAlert.ShowNotFound(this, code);
                    return;
                }

                Line l = new Line();
                l.Aid = data[0][0]; l.Barra = data[0][1]; l.NomES = data[0][2]; l.NomCN = data[0][3];
                l.PrecioDet = Util.ParseDec(data[0][5], 0m);
                l.PrecioMay = Util.ParseDec(data[0][6], 0m);
                l.PrecioOferta = Util.ParseDec(data[0][10], 0m);
                l.FechaCad = data[0][11];
                l.Precio = mayoreo ? l.PrecioMay : l.PrecioDet;
                if (l.Precio <= 0) l.Precio = mayoreo ? l.PrecioDet : l.PrecioMay;
                // An article with a valid promotion starts at discount 0 instead of its catalog
                // discount.
                l.Descuento = l.PromoValid ? 0m : Util.ParseDec(data[0][7], 0m);
                l.Coste = Util.ParseDec(data[0][8], 0m);
                // A missing or non-positive value falls back to Program.MayoreoMinQty.
                l.MinQty = Util.ParseDec(data[0][9], Program.MayoreoMinQty);
                if (l.MinQty <= 0) l.MinQty = Program.MayoreoMinQty;
                l.Cantidad = pendingQty;
                // The return sign-off comes before the price check, so a refused return stops here
                // without touching the cart.
                if (!ReturnSignedOff(l)) return;

                if (l.PrecioDet <= 0 && l.PrecioMay <= 0)
                {
                    if (!Voice.SayNoPrice()) Sound.Warn();
                    Status(Lang.T("SIN PRECIOS: ") + l.Display);
                    NoPriceAlert.ShowNoPrice(this, l.Aid, l.NomES);     // 大弹窗: 提示去商品管理改价
                    ResetQty();
                    return;
                }
                ApplyPrice(l);       // 促销价优先 -> 计算最终单价
                AddLine(l);
                ResetQty();
                Status(Lang.T("已加入: ") + l.Display);
            }
            catch (Exception ex)
            {
                // Query errors show the error alert with the code; pendingQty is kept for the next
                // attempt.
                Sound.Warn();
                Status(Lang.T("查询失败: ") + ex.Message);
                NoPriceAlert.ShowError(this, code, ex.Message);
            }
        }

        /// <summary>
        /// Creates a temporary ALMACEN line with the typed amount as unit price and zero cost. Zero
        /// or negative amounts are refused; a return is made through a negative pendingQty instead.
        /// </summary>
        void AddManualAmount(decimal amount)
        {
            if (amount <= 0)
            {
                Sound.Warn();
                Status(Lang.T("金额必须大于 0"));
                return;
            }
            Line l = new Line();
            l.Aid = "0"; l.Barra = ""; l.NomES = "ALMACEN"; l.NomCN = "";
            l.Precio = amount; l.Descuento = 0; l.Coste = 0;
            l.Cantidad = pendingQty;               // 数量可直接输入 (支持负数退货)
            if (l.Cantidad < 0)                    // 退货授权只弹一次
            { bool devAuth1; if (!EnsureDevAuth(Lang.T("退货 ALMACEN ") + Math.Abs(l.Cantidad).ToString("0.###") + "  " + Util.Money(amount), out devAuth1)) { Sound.Warn(); Status(Lang.T("退货已取消 (授权未通过)")); ResetQty(); return; } if (!devAuth1) NoteDevWithMemo("0", l.Cantidad, Lang.T("退货 ALMACEN ") + Util.Money(amount)); }
            // Temp must be set before ApplyPrice and AddLine: ApplyPrice then leaves the price
            // alone and AddLine gives the line its own row instead of merging.
            l.Temp = true;
            ApplyPrice(l);                         // 临时行 ApplyPrice 直接跳过, 保持手输金额
            AddLine(l);
            ResetQty();
            Status(Lang.T("临时商品 ALMACEN ") + Util.Money(amount) + Lang.T("  (Ctrl+N 可改名)"));
        }

        // 新单 (清空/成交后) 时清掉本单的折扣/改价/退货授权, 下一单重新授权
        void ResetDiscAuth()
        {
            // Called when a ticket ends: sale saved, cart cleared, ticket parked or recalled.
            // Besides the sign-offs it drops the unbound audit buffer, the grid digit buffer and
            // any pending discount.
            discAuthId = 0; discAuthName = "";
            majAuthId = 0; majAuthName = "";
            devAuthId = 0; devAuthName = "";
            ticketAudit.Clear();
            discBuf = "";
            pendingDisc = 0m; pendingDiscAll = false;
        }

        /// <summary>
        /// Top-row and keypad digits map to 0-9; any other key gives -1.
        /// </summary>
        static int KeyToDigit(KeyEventArgs e)
        {
            if (e.KeyCode >= Keys.D0 && e.KeyCode <= Keys.D9) return (int)e.KeyCode - (int)Keys.D0;
            if (e.KeyCode >= Keys.NumPad0 && e.KeyCode <= Keys.NumPad9) return (int)e.KeyCode - (int)Keys.NumPad0;
            return -1;
        }

        // "/" 折扣键 (OEM2 / 小键盘除号 / Shift+7)
        static bool IsSlashKey(KeyEventArgs e)
        {
            return e.KeyCode == Keys.Oem2 || e.KeyCode == Keys.Divide || (e.KeyCode == Keys.D7 && e.Shift);
        }

        // 表格有焦点时的数字缓冲: 数字键累计, "/" 应用折扣
        // returns false -> not my key, let the normal flow continue
        bool HandledDiscKey(KeyEventArgs e)
        {
            // Only consulted while the grid has focus. Digits are appended up to five characters,
            // Backspace removes one, and slash applies the buffer to the selected row, or with
            // Ctrl to the whole ticket. Example: 1, 5, / gives 15% on the selected row.
            int d = KeyToDigit(e);
            if (d >= 0 && !e.Control)
            {
                if (discBuf.Length < 5) discBuf += d;
                e.SuppressKeyPress = true;
                ShowDiscHint();
                return true;
            }
            if (e.KeyCode == Keys.Back && discBuf.Length > 0)
            {
                discBuf = discBuf.Substring(0, discBuf.Length - 1);
                e.SuppressKeyPress = true;
                ShowDiscHint();
                return true;
            }
            if (IsSlashKey(e)) { e.SuppressKeyPress = true; ApplyDiscBuffer(e.Control); return true; }
            // Any other key discards the collected digits and lets normal handling continue.
            if (discBuf != "") discBuf = "";
            return false;
        }

        // 扫码框"数字 /" = 折扣 N%: 数字已在框里, "/" 就地把它解读成 N%
        bool HandleScanDiscKey(KeyEventArgs e)
        {
            // Runs before the other scan-box keys. If the box holds only a number, slash turns it
            // into that percentage (Ctrl+slash for the whole ticket); a number above 100 is
            // rejected with a hint and stays in the box. Any other text lets the slash be typed
            // normally.
            if (txtScan == null || !IsSlashKey(e)) return false;
            string s = txtScan.Text.Trim();
            if (s.Length == 0 || !IsPlainNumber(s)) return false;
            decimal pct;
            if (!TryParseDiscount(s + "/", out pct)) { e.SuppressKeyPress = true; Sound.Warn(); Status(Lang.T("折扣范围 0-100, 例如 10/ = 10%")); return true; }
            e.SuppressKeyPress = true;
            txtScan.Clear();
            discBuf = "";
            if (e.Control) ApplyDiscountAll(pct); else ApplyDiscountPct(pct);
            return true;
        }

        // 全局折扣快捷键: Ctrl+P (当前行) / Ctrl+T (全单)
        // 扫码框或数字缓冲里有数字就直接用; 否则弹输入框
        bool HandleDiscShortcut(KeyEventArgs e)
        {
            // Ctrl+P targets the selected row and Ctrl+T the whole ticket. The number comes from
            // the scan box first, then from the grid digit buffer; with neither, the input dialog
            // is opened through BeginInvoke so it appears after this key event has finished. A box
            // value over 100 is left in the box and the buffer or dialog is used instead.
            if (!e.Control) return false;
            bool allLines;
            if (e.KeyCode == Keys.T) allLines = true;
            else if (e.KeyCode == Keys.P) allLines = false;
            else return false;
            e.SuppressKeyPress = true;
            decimal pct = 0m;
            bool fromBox = false;
            string boxText = txtScan == null ? "" : txtScan.Text.Trim();
            if (txtScan != null && boxText.Length > 0 && IsPlainNumber(boxText) && TryParseDiscount(boxText + "/", out pct))
            { fromBox = true; txtScan.Clear(); }
            else if (discBuf != "" && TryParseDiscount(discBuf + "/", out pct)) fromBox = true;   // 数字键缓冲
            if (fromBox)
            {
                discBuf = "";
                if (allLines) ApplyDiscountAll(pct); else ApplyDiscountPct(pct);
            }
            else
            {
                BeginInvoke((MethodInvoker)(delegate {
                    if (allLines) DiscAllClick(); else DiscRowClick();
                }));
            }
            return true;
        }

        void ShowDiscHint()
        {
            if (discBuf == "") { Status(Lang.T("折扣: 输入数字 再按 Ctrl+P (单品) / Ctrl+T (全单)")); return; }
            Status(Lang.T("折扣 ") + discBuf + Lang.T("%  —— Ctrl+P 用在选中行,  Ctrl+T 用在全单"));
        }

        /// <summary>
        /// Slash with nothing typed only warns; a value over 100 such as 150 is discarded with a
        /// hint. The buffer is emptied before the discount is applied.
        /// </summary>
        void ApplyDiscBuffer(bool allLines)
        {
            if (discBuf == "")
            {
                Sound.Warn();
                Status(Lang.T("折扣: 请先输入数字, 再按 Ctrl+P 或 Ctrl+T"));
                return;
            }
            decimal pct;
            if (!TryParseDiscount(discBuf + "/", out pct))
            {
                discBuf = "";
                Sound.Warn();
                Status(Lang.T("折扣范围 0-100, 例如 10/ = 10%"));
                return;
            }
            discBuf = "";
            if (allLines) ApplyDiscountAll(pct); else ApplyDiscountPct(pct);
        }

        // 打折授权: 有 Descuento 权限免授权; 一单只授权一次
        bool EnsureDiscAuth(string detalle, out bool justAuthed)
        {
            // Descuento permission or admin mode skip the dialog, and one sign-off covers every
            // later discount on the ticket; unlike returns there is no setting that switches it
            // off. justAuthed tells the caller whether AskAuth already recorded the change.
            justAuthed = false;
            if (DiscountAllowed()) return true;
            if (discAuthId != 0) return true;
            int eid; string en;
            if (!AskAuth("打折", detalle, out eid, out en)) return false;
            discAuthId = eid; discAuthName = en; justAuthed = true;
            return true;
        }

        /// <summary>
        /// Same scheme as NoteDevWithMemo: without a ticket sign-off the record has no approver,
        /// with one it names the earlier approver and is marked as reusing it.
        /// </summary>
        void NoteDiscWithMemo(string articuloID, string antes, string despues, string detalle)
        {
            if (discAuthId == 0)
            {
                AuditNoAuth("打折", articuloID, antes, despues, detalle);
                return;
            }
            AuditRec rec = new AuditRec();
            rec.Tipo = "打折"; rec.ArticuloID = articuloID ?? ""; rec.ValorAntes = antes ?? ""; rec.ValorDespues = despues ?? "";
            rec.Detalle = (detalle ?? "") + Lang.T(" (沿用本单授权)"); rec.EmpId = discAuthId; rec.EmpName = discAuthName;
            rec.CajeroId = cashier.Id; rec.CajeroName = cashier.Name;
            rec.Fuente = "caja"; rec.Fecha = DateTime.Now;
            ticketAudit.Add(rec);
            AuditLog.Save(rec);
        }

        // 全单打折: 购物车为空时记为待应用; 促销商品跳过
        void ApplyDiscountAll(decimal pct)
        {
            // On an empty cart the percentage becomes a standing pending discount for every
            // product scanned afterwards. Otherwise each line receives it except promotional lines
            // when it is above 0, so 0 also clears discounts on promotional lines. Example: three
            // lines, one on promotion, at 10%: two change, one is skipped.
            if (lines.Count == 0)
            {
                bool pendAuth;
                if (!EnsureDiscAuth(Lang.T("全单 (待加购) ") + pct.ToString("0.##") + "%", out pendAuth)) { Sound.Warn(); Status(Lang.T("打折已取消 (授权未通过)")); return; }
                pendingDisc = pct; pendingDiscAll = true;
                Sound.Note();
                Status(Lang.T("全单折扣 ") + pct.ToString("0.##") + Lang.T("% 已生效, 之后扫码的商品都按此折扣 (促销商品除外)"));
                return;
            }
            bool auth;
            if (!EnsureDiscAuth(Lang.T("全单 ") + lines.Count + Lang.T(" 行 ") + pct.ToString("0.##") + "%", out auth)) { Sound.Warn(); Status(Lang.T("打折已取消 (授权未通过)")); return; }
            int changed = 0, skipped = 0;
            foreach (Line l in lines)
            {
                if (pct > 0 && l.PromoValid) skipped++;
                else if (l.Descuento != pct) { l.Descuento = pct; changed++; }
            }
            if (skipped > 0) Status(Lang.T("促销商品已跳过 ") + skipped + Lang.T(" 行"));
            // One summary record with article id "*" covers the whole change, written only when a
            // line changed and no new sign-off was shown.
            if (changed > 0 && !auth) NoteDiscWithMemo("*", "全单", pct.ToString("0.##") + "%", Lang.T("全单 ") + lines.Count + Lang.T(" 行"));
            PostRefresh();
            Status(Lang.T("全单折扣 ") + pct.ToString("0.##") + Lang.T("%已应用到 ") + changed + Lang.T(" 行"));
        }

        /// <summary>
        /// A trailing percent sign is trimmed before parsing, so "10" and "10%" both give 10;
        /// Cancel returns null and changes nothing.
        /// </summary>
        void DiscAllClick()
        {
            string s = InputBox(Lang.T("全单打折"), Lang.T("折扣百分比 (0-100):"), "");
            if (s == null) return;
            decimal pct;
            if (!TryParseDiscount(s.Trim().TrimEnd('%') + "/", out pct))
            {
                Sound.Warn();
                Status(Lang.T("折扣范围 0-100, 例如 10 = 10%"));
                txtScan.Focus();
                return;
            }
            ApplyDiscountAll(pct);
            txtScan.Focus();
        }

        /// <summary>
        /// Same input handling as DiscAllClick, but the result goes to the selected row or becomes
        /// a pending single-line discount.
        /// </summary>
        void DiscRowClick()
        {
            string s = InputBox(Lang.T("单品打折"), Lang.T("折扣百分比 (0-100):"), "");
            if (s == null) return;
            decimal pct;
            if (!TryParseDiscount(s.Trim().TrimEnd('%') + "/", out pct))
            {
                Sound.Warn();
                Status(Lang.T("折扣范围 0-100, 例如 10 = 10%"));
                txtScan.Focus();
                return;
            }
            ApplyDiscountPct(pct);
            txtScan.Focus();
        }

        // 加购前输入的单品折扣: 用在这一行后清掉
        void UsePendingDisc(Line l, decimal pct)
        {
            // Only for single-line pending discounts: the value is used once, cleared, and audited
            // as a change from 0%.
            l.Descuento = pct;
            pendingDisc = 0m;
            NoteDiscWithMemo(l.Aid, "0%", pct.ToString("0.##") + "%", Lang.T("加购前输入"));
            Status(Lang.T("已按加购前折扣 ") + pct.ToString("0.##") + "%  " + l.NomES);
        }

        /// <summary>
        /// Adds a priced Line, merging it into an existing line of the same article or appending
        /// it. A pending discount reaches a line only when that line has no discount and no
        /// promotion; without a pending discount, the base discount fills a zero discount. The
        /// rebuilt grid selects the touched row.
        /// </summary>
        void AddLine(Line l)
        {
            // Copied first because UsePendingDisc clears pendingDisc while this method still needs
            // the value.
            decimal dp = pendingDisc; bool dpAll = pendingDiscAll;
            // 同一商品已在单上: 数量累加到那一行 (临时商品每次单独一行)
            if (!l.Temp)
            {
            for (int i = 0; i < lines.Count; i++)
            {
                Line x = lines[i];
                // Merging is by article id alone. The merged line is repriced because the summed
                // quantity may cross MinQty: 5 in the cart plus 7 scanned with MinQty 12 moves it
                // to the wholesale price.
                if (x.Aid == l.Aid)
                {
                    x.Cantidad += l.Cantidad;
                    // pending discount on existing line: apply unless it already has one or it's on promo
                    if (dp > 0 && x.Descuento == 0 && !x.PromoValid)
                    { if (dpAll) x.Descuento = dp; else UsePendingDisc(x, dp); }
                    // base discount fallback (only if no pending discount)
                    else if (dp <= 0 && x.Descuento == 0 && !x.PromoValid) { decimal b = BaseDisc(); if (b > 0) x.Descuento = b; }
                    ApplyPrice(x);
                    pendingSelectRow = i;
                    RefreshGrid();
                    return;
                }
            }
            }
            // new line: pending discount applies once (全单 or 单品)
            if (dp > 0 && l.Descuento == 0 && !l.PromoValid)
            { if (dpAll) l.Descuento = dp; else UsePendingDisc(l, dp); }
            else if (dp > 0 && l.PromoValid && !dpAll) { pendingDisc = 0m; pendingDiscAll = false; }   // 促销商品不可打折, 单品折扣作废
            else if (dp <= 0 && l.Descuento == 0)
            {
                decimal d = BaseDisc();
                if (d > 0 && !l.PromoValid) l.Descuento = d;
            }
            lines.Add(l);
            pendingSelectRow = lines.Count - 1;
            RefreshGrid();
        }

        // 编辑事件里不能直接重建表格: 排到消息队列末尾再刷, 之后焦点还给条码框
        void PostRefresh()
        {
            // Several calls before the queued refresh runs collapse into one. Before the window
            // handle exists BeginInvoke cannot be used, so it refreshes at once instead.
            if (refreshQueued) return;
            if (!IsHandleCreated) { RefreshGrid(); return; }
            refreshQueued = true;
            BeginInvoke((MethodInvoker)(delegate {
                refreshQueued = false;
                if (!IsDisposed) RefreshGrid();
                if (!IsDisposed && txtScan != null && !txtScan.Focused && (dgv == null || !dgv.Focused)) txtScan.Focus();
            }));
        }

        void RefreshGrid()
        {
            if (inRefresh) return;
            inRefresh = true;
            try { RefreshGridCore(); }
            finally { inRefresh = false; }
        }

        /// <summary>
        /// Rebuilds every row from lines. The row to select is pendingSelectRow if set, else the
        /// current row, and it is range-checked after the rebuild. Totals, the product panel and
        /// the cart file are updated afterwards, so each rebuild also saves the cart to disk.
        /// </summary>
        void RefreshGridCore()
        {
            gridBusy = true;
            int sel = pendingSelectRow >= 0 ? pendingSelectRow : (dgv.CurrentRow != null ? dgv.CurrentRow.Index : -1);
            pendingSelectRow = -1;
            dgv.Rows.Clear();
            foreach (Line l in lines)
            {
                // Values follow the column order COL_CODE to COL_SPACER; the Tag links the row to
                // its Line for painting.
                int ri = dgv.Rows.Add(l.Aid, l.DisplayRow, l.Cantidad.ToString("0.###"), l.Precio.ToString("0.##"), l.Descuento.ToString("0.##"), l.Subtotal.ToString("0.##"), "");
                dgv.Rows[ri].Tag = l;
                dgv.Rows[ri].Cells[COL_NAME].ReadOnly = !l.Temp;     // 只有临时行可直接改名
                if (l.Temp) dgv.Rows[ri].Cells[COL_NAME].Style.BackColor = Color.FromArgb(255, 248, 220);
            }
            gridBusy = false;
            // ShowImage runs after the selection is restored so the product panel matches the
            // selected row.
            if (sel >= 0 && sel < dgv.Rows.Count) dgv.CurrentCell = dgv.Rows[sel].Cells[COL_NAME];
            UpdateTotals();
            ShowImage();
            SaveCart();
        }

        // 促销价行: 单价显示改为 原价(小号删除线) 上 + 折后价(粗体) 下
        // 非促销行与非单价列照常默认绘制. 仅绘制, 不改任何数据与小计.
        void dgv_PromoPricePaint(object sender, DataGridViewCellPaintingEventArgs e)
        {
            // For rows whose Line reports IsPromo, the unit price cell is drawn in two halves: the
            // struck-out retail price on top and the current price in bold below. Every other cell
            // keeps default painting, and no data is changed.
            if (e.RowIndex < 0 || e.ColumnIndex != 3) return;
            Line l = dgv.Rows[e.RowIndex].Tag as Line;
            if (l == null || !l.IsPromo) return;
            // 单元格处于编辑状态时不绘制, 让编辑框正常显示
            if (dgv.IsCurrentCellInEditMode && dgv.CurrentCell != null &&
                dgv.CurrentCell.RowIndex == e.RowIndex && dgv.CurrentCell.ColumnIndex == e.ColumnIndex) return;

            e.PaintBackground(e.CellBounds, true);
            bool selected = (e.State & DataGridViewElementStates.Selected) != 0;
            Rectangle r = e.CellBounds;
            Font baseF = e.CellStyle.Font ?? dgv.Font;
            // The top label uses 72% of the cell font, never below 8 points: a 15-point grid gives
            // 10.8 points.
            using (Font labelF = new Font(baseF.FontFamily, Math.Max(8f, baseF.Size * 0.72f), FontStyle.Strikeout))
            using (Font priceF = new Font(baseF.FontFamily, baseF.Size, FontStyle.Bold))
            {
                Color labelC = selected ? Color.FromArgb(225, 225, 225) : Color.Gray;
                Color priceC = selected ? Color.Yellow : Color.FromArgb(200, 0, 0);   // 折后价: 未选中红色, 选中用黄色
                TextFormatFlags fl = TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix;
                int halfH = r.Height / 2;
                Rectangle rTop = new Rectangle(r.X + 2, r.Y + 2, r.Width - 8, halfH - 2);
                Rectangle rBot = new Rectangle(r.X + 2, r.Y + halfH - 2, r.Width - 8, r.Height - halfH);
                TextRenderer.DrawText(e.Graphics, Lang.T("原价 ") + l.PrecioDet.ToString("0.##"), labelF, rTop, labelC, fl);
                TextRenderer.DrawText(e.Graphics, l.Precio.ToString("0.##"), priceF, rBot, priceC, fl);
            }
            // Handled stops the default drawing of the cell text over the custom one.
            e.Handled = true;
        }

        // ---------- cart persistence across application close/reopen ----------
        // 每次 RefreshGrid 自动写盘; 启动时逐行恢复
        static string CartPath
        {
            // Stored next to the executable, so one cart file serves the whole installation
            // whoever logs in.
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FenlaLor.cart"); }
        }
        /// <summary>
        /// Tabs and line breaks become spaces because the file uses one record per line with
        /// tab-separated fields; null becomes empty.
        /// </summary>
        static string CartEsc(string s) { return (s ?? "").Replace("\t", " ").Replace("\r", " ").Replace("\n", " "); }

        /// <summary>
        /// Writes a "v1" line, a header with cashier id, name and time, then one 11-field line per
        /// cart line. An empty cart deletes the file instead. Errors are ignored so a failed write
        /// never stops selling. Promotion and MinQty data are not written; LoadCart fetches them
        /// again.
        /// </summary>
        void SaveCart()
        {
            try
            {
                if (lines.Count == 0)
                {
                    if (File.Exists(CartPath)) File.Delete(CartPath);
                    return;
                }
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("v1");
                sb.AppendLine(cashier.Id + "\t" + CartEsc(cashier.Name) + "\t" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                foreach (Line l in lines)
                    sb.AppendLine(CartEsc(l.Aid) + "\t" + CartEsc(l.Barra) + "\t" + CartEsc(l.NomES) + "\t" + CartEsc(l.NomCN) + "\t" +
                        l.PrecioDet.ToString("0.####") + "\t" + l.PrecioMay.ToString("0.####") + "\t" + l.Precio.ToString("0.####") + "\t" +
                        l.Descuento.ToString("0.####") + "\t" + l.Coste.ToString("0.####") + "\t" + l.Cantidad.ToString("0.####") + "\t" + (l.Temp ? "1" : "0"));
                File.WriteAllText(CartPath, sb.ToString(), Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Needs the "v1" marker and at least one line after the header; lines with fewer than 11
        /// fields are skipped. Prices, discount and quantity come from the file as saved, while
        /// MinQty, offer price and expiry of real articles are read again from articulo. Returns a
        /// status message with who saved it and when, or an empty string when nothing was restored.
        /// </summary>
        string LoadCart()
        {
            try
            {
                if (!File.Exists(CartPath)) return "";
                string[] rows = File.ReadAllLines(CartPath, Encoding.UTF8);
                if (rows.Length < 3 || rows[0].Trim() != "v1") return "";
                string[] h = rows[1].Split('\t');
                string who = h.Length > 1 ? h[1] : "", when = h.Length > 2 ? h[2] : "";
                lines.Clear();
                for (int i = 2; i < rows.Length; i++)
                {
                    if (rows[i].Trim().Length == 0) continue;
                    string[] f = rows[i].Split('\t');
                    if (f.Length < 11) continue;
                    Line l = new Line();
                    l.Aid = f[0]; l.Barra = f[1]; l.NomES = f[2]; l.NomCN = f[3];
                    l.PrecioDet = Util.ParseDec(f[4], 0m); l.PrecioMay = Util.ParseDec(f[5], 0m);
                    l.Precio = Util.ParseDec(f[6], 0m); l.Descuento = Util.ParseDec(f[7], 0m);
                    // Quantity falls back to 1 when the field cannot be parsed.
                    l.Coste = Util.ParseDec(f[8], 0m); l.Cantidad = Util.ParseDec(f[9], 1m);
                    l.Temp = (f[10] == "1");
                    if (!l.Temp)
                    {
                        try
                        {
                            List<string[]> d = QueryRows("SELECT CantidadPorUnidad, PrecioOferta, IFNULL(CONVERT(FechaCaducada,CHAR),'') FROM articulo WHERE ArticuloID=? LIMIT 1", 3, l.Aid);
                            if (d.Count > 0) { l.MinQty = Util.ParseDec(d[0][0], Program.MayoreoMinQty); l.PrecioOferta = Util.ParseDec(d[0][1], 0m); l.FechaCad = d[0][2]; }
                        }
                        catch { }
                    }
                    if (l.MinQty <= 0) l.MinQty = Program.MayoreoMinQty;
                    lines.Add(l);
                }
                if (lines.Count == 0)
                {
                    try { File.Delete(CartPath); } catch { }
                    return "";
                }
                return Lang.T("已恢复上次未结账的 ") + lines.Count + Lang.T(" 行商品 (") + who + " " + when + ")";
            }
            catch { return ""; }
        }

        /// <summary>
        /// The unit count adds signed quantities, so returns reduce it: 3 sold and 1 returned on
        /// two lines shows 2 units on 2 lines.
        /// </summary>
        void UpdateTotals()
        {
            decimal t = 0, n = 0;
            foreach (Line l in lines) { t += l.Subtotal; n += l.Cantidad; }
            lblTotal.Text = Util.Money(t);
            lblCount.Text = n.ToString("0.###") + Lang.T(" 件 / ") + lines.Count + Lang.T(" 行");
        }

        void ResetQty()
        {
            pendingQty = 1m;
            if (lblQtyMode != null)
            {
                lblQtyMode.Text = Lang.T("下次数量: 1   (扫码框输数字 + 号)");
                lblQtyMode.ForeColor = Color.FromArgb(30, 126, 70);
            }
        }

        // 名称列为 Fill, 宽度会随滚动条/字体变化; 尺寸变化后按像素重算尾部列
        void FitSubtotal()
        {
            // Only adjusts the spacer column: it takes how far all seven columns overflow the
            // grid's client width, plus 12, clamped to 0-600. Nothing happens until all seven
            // columns exist and the grid has a handle.
            if (fittingSub || dgv == null || dgv.Columns.Count <= 6) return;
            if (!dgv.IsHandleCreated) return;
            fittingSub = true;
            try
            {
            // 只微调最末列 (尾部空列) 的吸收量, 让各列累计宽度落在可见区内
            int idle = dgv.Columns[0].Width + dgv.Columns[2].Width + dgv.Columns[3].Width +
                       dgv.Columns[4].Width + dgv.Columns[5].Width + dgv.Columns[1].Width + dgv.Columns[6].Width
                       - dgv.ClientSize.Width + 12;
            // Example: columns 0-5 summing 1288 plus a 12-wide spacer in a 1290-wide client give
            // 1300 - 1290 + 12 = 22.
            if (idle < 0) idle = 0;
            if (idle > 600) idle = 600;
            if (idle != dgv.Columns[6].Width) dgv.Columns[6].Width = idle;   // 只有变化时才改, 避免无谓的重排
            }
            finally { fittingSub = false; }
        }

        // 选中当前行 -> 右侧显示产品信息与图片 (从 dibujo 表按 DibujoID 取 BLOB)
        void ShowImage()
        {
            // The text panel is rewritten from the selected Line on each call, including a stock
            // query for real articles, but the picture reloads only when the selected article id
            // changes. The image is found through the article's DibujoID and then the blob in
            // dibujo; any failure clears it.
            try
            {
                string aid = ""; Line sel = null;
                if (dgv.CurrentRow != null && dgv.CurrentRow.Index >= 0 && dgv.CurrentRow.Index < lines.Count)
                { sel = lines[dgv.CurrentRow.Index]; aid = sel.Aid; }

                if (sel == null) lblProd.Text = Lang.T("（未选中商品）");
                else lblProd.Text = sel.NomES
                    + (sel.NomCN != "" ? "\r\n" + sel.NomCN : "")
                    + Lang.T("\r\n货号 ") + (sel.Aid == "0" ? Lang.T("ALMACEN (临时)") : sel.Aid)
                    + (sel.Barra != "" ? Lang.T("\r\n条码 ") + sel.Barra : "")
                    + Lang.T("\r\n单价 ") + Util.Money(sel.Precio) + Lang.T("   数量 ") + sel.Cantidad.ToString("0.###")
                    + (sel.Aid != "0" ? Lang.T("\r\n库存 ") + StockOf(sel.Aid) : "")
                    + (sel.IsBulk ? Lang.T("\r\n★ 批发价 ") + Util.Money(sel.PrecioMay) : "")
                    // 促销: 原价 -> 现价 (及截止日期)
                    + (sel.IsPromo
                        ? Lang.T("\r\n★ 促销: 原价 ") + Util.Money(sel.PrecioDet)
                            + Lang.T(" → 现价 ") + Util.Money(sel.Precio)
                            + (sel.FechaCad != "" ? Lang.T("  (至 ") + sel.FechaCad + ")" : "")
                        : "")
                    + (sel.Descuento > 0 ? Lang.T("\r\n折扣 ") + sel.Descuento.ToString("0.##") + "%" : "");

                // Same article as last time: the picture already shown is kept.
                if (aid == lastImgAid) return;
                lastImgAid = aid;
                pic.Image = null;
                if (aid == "") return;

                int dg = 0;
                // A missing, non-numeric or non-positive DibujoID means the article has no
                // picture.
                if (!int.TryParse(QueryText("SELECT CONVERT(DibujoID,CHAR) FROM articulo WHERE ArticuloID=? LIMIT 1", aid).Trim(), out dg) || dg <= 0) return;

                byte[] bin = Db.Blob("SELECT Dibujo FROM dibujo WHERE DibujoID=" +
                    dg.ToString(CultureInfo.InvariantCulture) + " LIMIT 1");
                if (bin == null || bin.Length == 0) return;
                using (MemoryStream ms = new MemoryStream(bin))
                using (Image im = Image.FromStream(ms))
                    pic.Image = new Bitmap(im);      // detach so stream can close
            }
            catch { pic.Image = null; }
        }

        // 查仓库 1 的库存; 读不到返回 ""
        string StockOf(string aid)
        {
            // Sums all stock rows of the article; none gives 0, and a result such as "12.500" is
            // shown as 12.5. Empty or temp ids and any error give an empty string.
            if (string.IsNullOrEmpty(aid) || aid == "0") return "";
            try
            {
                string sql = "SELECT CONVERT(COALESCE((SELECT SUM(stock) FROM stock WHERE ArticuloID=? AND AlmacenID=1),0),CHAR)";
                string s = QueryText(sql, aid);
                decimal d;
                if (decimal.TryParse((s ?? "").Trim(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out d))
                    return d.ToString("0.##");
                return (s ?? "").Trim();
            }
            catch { return ""; }
        }

        // 点右侧图片放大, 复用共享放大窗口 (ZoomImgForm)
        void ZoomPic()
        {
            try
            {
                if (pic == null || pic.Image == null) { Sound.Warn(); Status(Lang.T("（该商品没有图片）")); return; }
                using (ZoomImgForm z = new ZoomImgForm(pic.Image, Lang.T("商品图片"))) z.ShowDialog(this);
            }
            catch (Exception ex) { Status(Lang.T("放大查看失败: ") + ex.Message); }
            finally { if (txtScan != null) txtScan.Focus(); }
        }

        /// <summary>
        /// Sum of line subtotals passed through Util.Round2; DoPay charges this amount and
        /// SaveTicket stores it as the ticket total.
        /// </summary>
        decimal Total()
        {
            decimal t = 0;
            foreach (Line l in lines) t += l.Subtotal;
            return Util.Round2(t);
        }

        /// <summary>
        /// Validates a direct edit in the quantity, discount or temp-name cell and copies it into
        /// the Line. PostRefresh at the end redraws every cell from lines, which also puts back the
        /// old value after a rejected edit.
        /// </summary>
        void dgv_CellEndEdit(object sender, DataGridViewCellEventArgs e)
        {
            // Ignores events raised during a rebuild and rows without a Line.
            if (gridBusy || e.RowIndex < 0 || e.RowIndex >= lines.Count) return;
            Line l = lines[e.RowIndex];
            DataGridViewRow row = dgv.Rows[e.RowIndex];

            if (e.ColumnIndex == COL_QTY)
            {
                // Zero is refused like in the scan box; a changed quantity then passes the
                // qty_auth check, and a negative one also needs the return sign-off.
                decimal q = Util.ParseDec(Convert.ToString(row.Cells[COL_QTY].Value), 0m);
                if (q == 0) { Sound.Warn(); Status(Lang.T("数量不能为 0 (退货请输入负数, 如 -1)")); PostRefresh(); return; }   // 删除请用 Ctrl+-
                decimal before = l.Cantidad;
                if (q != before && Db.IniGet("qty_auth") != "0")      // 手改数量要授权 + 审计
                {
                    if (PermOk("CambioCantidad")) AuditNoAuth("改数量", l.Aid, before.ToString("0.###"), q.ToString("0.###"), RowInfo(before.ToString("0.###") + " -> " + q.ToString("0.###")));
                    else if (!AskAuth("改数量", RowInfo(before.ToString("0.###") + " -> " + q.ToString("0.###"))))
                    {
                        Status(Lang.T("改数量已取消 (授权未通过)"));
                        PostRefresh();
                        return;
                    }
                }
                // 单元格改负数 (如 -1) = 退货, 走退货授权 + 审计
                if (q < 0 && q != before)
                {
                    bool devAuth2; if (!EnsureDevAuth(RowInfo(before.ToString("0.###") + " -> " + q.ToString("0.###")), out devAuth2)) { Sound.Warn(); Status(Lang.T("退货已取消 (授权未通过)")); PostRefresh(); return; }
                    if (!devAuth2) NoteDevWithMemo(l.Aid, q, Lang.T("该行数量改为退货 ") + q.ToString("0.###"));
                }
                if (q != before)
                {
                    l.Cantidad = q;
                    ApplyPrice(l);        // 数量跨过整箱线时自动改批发价;
                                            // 临时商品由 ApplyPrice 内部跳过
                    Voice.QtyChange(before, q);
                    Status(Lang.T("数量 ") + before.ToString("0.###") + " -> " + q.ToString("0.###") + "  (" + Voice.QtyText(q - before) + ")");
                }
            }
            else if (e.ColumnIndex == COL_DISC)
            {
                // Unparsable text becomes 0, and the value is clamped, so 150 becomes 100 and -5
                // becomes 0.
                decimal d = Util.ParseDec(Convert.ToString(row.Cells[COL_DISC].Value), 0m);
                if (d < 0) d = 0;
                if (d > 100) d = 100;
                // 单元格改折扣, 走折扣授权 + 审计 (杜绝手改绕过授权)
                bool authDisc = false;
                if (d != l.Descuento && !EnsureDiscAuth(RowInfo(d.ToString("0.##") + "%"), out authDisc))
                { Sound.Warn(); Status(Lang.T("打折已取消 (授权未通过)")); PostRefresh(); return; }   // 授权失败不改折扣, 刷回原值
                decimal antesD = l.Descuento;
                l.Descuento = d;
                if (d != antesD && !authDisc) NoteDiscWithMemo(l.Aid, antesD.ToString("0.##") + "%", d.ToString("0.##") + "%", RowInfo(d.ToString("0.##") + "%"));
                if (d > 0) Status(Lang.T("折扣 ") + d.ToString("0.##") + "%");
            }
            else if (e.ColumnIndex == COL_NAME && l.Temp)
            {
                // 临时行(ALMACEN) 打字即改名
                string nn = Convert.ToString(row.Cells[COL_NAME].Value).Trim();
                // Clearing the name puts back "ALMACEN".
                if (nn.Length == 0) nn = "ALMACEN";
                l.NomES = nn;
            }
            PostRefresh();
        }

        // Ctrl+N 给选中行改临时名称 (只影响本单)
        void RenameTemp()
        {
            // Works on any selected line, not only temp ones; the new name goes to the ticket line
            // while articulo is not touched. A cancelled or blank name changes nothing.
            if (dgv.CurrentRow == null || dgv.CurrentRow.Index < 0 || dgv.CurrentRow.Index >= lines.Count)
            { Status(Lang.T("请先选中一行")); return; }
            Line l = lines[dgv.CurrentRow.Index];
            string n = InputBox(Lang.T("临时名称 (只影响本单)"), l.NomES);
            if (n == null) return;
            n = n.Trim();
            if (n.Length == 0) return;
            l.NomES = n;
            RefreshGrid();
            Status(Lang.T("临时名称已改为: ") + n);
        }

        static string InputBox(string label, string def) { return InputBox(Lang.T("改名"), label, def); }
        /// <summary>
        /// Modal text prompt. OK or Enter return the text, Cancel or Escape return null, and
        /// closing the window any other way also returns null because result starts as null.
        /// </summary>
        static string InputBox(string title, string label, string def)
        {
            using (Form f = new Form())
            {
                f.Text = title;
                f.StartPosition = FormStartPosition.CenterParent;
                f.ClientSize = new Size(400, 150);
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.MaximizeBox = false; f.MinimizeBox = false;
                f.Font = new Font("Microsoft YaHei", 11);
                Label l = new Label();
                l.Text = label;
                l.SetBounds(16, 14, 368, 24);
                f.Controls.Add(l);
                TextBox t = new TextBox();
                t.Font = new Font("Microsoft YaHei", 13);
                t.SetBounds(16, 42, 368, 30);
                t.Text = def;
                f.Controls.Add(t);
                string result = null;
                Button ok = new Button();
                ok.Text = Lang.T("确定");
                ok.SetBounds(16, 88, 180, 38);
                ok.BackColor = Color.FromArgb(30, 126, 70);
                ok.ForeColor = Color.White;
                ok.FlatStyle = FlatStyle.Flat;
                ok.Click += delegate { result = t.Text; f.Close(); };
                f.Controls.Add(ok);
                Button no = new Button();
                no.Text = Lang.T("取消 (Esc)");
                no.SetBounds(204, 88, 180, 38);
                no.Click += delegate { result = null; f.Close(); };
                f.Controls.Add(no);
                t.KeyDown += delegate(object s, KeyEventArgs e) {
                    if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; result = t.Text; f.Close(); }
                    if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; result = null; f.Close(); }
                };
                f.Shown += delegate { t.Focus(); t.SelectAll(); };
                f.ShowDialog();
                return result;
            }
        }

        void dgv_KeyDown(object sender, KeyEventArgs e)
        {
            if ((e.KeyCode == Keys.OemMinus || e.KeyCode == Keys.Subtract) && e.Control)   // Ctrl+- deletes selected row
            {
                e.SuppressKeyPress = true; DelRow(); return;
            }
            if (e.KeyCode == Keys.Delete && e.Control)            // Ctrl+Del = 清空购物车
            {
                e.SuppressKeyPress = true; ClearAll(true); return;
            }
            if (e.KeyCode == Keys.Delete)                         // Del 不直接删行, 只提示
            {
                e.SuppressKeyPress = true;
                Status(Lang.T("请用【删除行】按钮删除选中行"));
            }
        }

        /// <summary>
        /// Needs a selected row. When del_auth is "1" the deletion needs BorrarLinea permission
        /// (audit only) or a sign-off, asked again on each deletion; the confirmation dialog
        /// follows in every case.
        /// </summary>
        void DelRow()
        {
            if (dgv.CurrentRow == null || dgv.CurrentRow.Index < 0 || dgv.CurrentRow.Index >= lines.Count)
            { Status(Lang.T("没有可删除的行")); return; }
            int idx = dgv.CurrentRow.Index;
            string name = lines[idx].Display;
            if (Db.IniGet("del_auth") == "1")      // 删行需授权 + 审计
            {
                if (PermOk("BorrarLinea")) AuditNoAuth("删除行", lines[idx].Aid, "", "", name + "  数量 " + lines[idx].Cantidad.ToString("0.###"));
                else
                if (!AskAuth("删除行", name)) { Sound.Warn(); Status(Lang.T("删除行已取消 (授权未通过)")); return; }
            }
            Sound.Warn();
            if (MessageBox.Show(Lang.T("确定删除这一行吗?\r\n\r\n「") + name + Lang.T("」   数量 ") + lines[idx].Cantidad.ToString("0.###") + Lang.T("   金额 ") + Util.Money(lines[idx].Subtotal),
                Lang.T("删除行"), MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK)
            {
                Status(Lang.T("已取消删除"));
                return;
            }
            lines.RemoveAt(idx);
            RefreshGrid();
            Sound.Warn();
            Voice.SayDelRow();
            Status(Lang.T("已删除: ") + name);
        }

        // confirm: true = 带确认弹框; false = 不弹确认
        void ClearAll(bool confirm)
        {
            // Same pattern as DelRow with clear_auth and VaciarCarrito. After clearing, sign-offs,
            // audit buffer and pending discounts reset as for a new ticket; the selected member
            // stays.
            if (lines.Count == 0)
            {
                Status(Lang.T("已经是空的"));
                return;
            }
            if (Db.IniGet("clear_auth") == "1")   // 清空购物车需授权 + 审计
            {
                if (PermOk("VaciarCarrito")) AuditNoAuth("清空", "", "", "", lines.Count.ToString() + Lang.T(" 行"));
                else
                if (!AskAuth("清空", lines.Count.ToString() + Lang.T(" 行"))) { Sound.Warn(); Status(Lang.T("清空已取消 (授权未通过)")); return; }
            }
            Sound.Warn();
            if (confirm &&
                MessageBox.Show(Lang.T("确定删除当前单的全部 ") + lines.Count + Lang.T(" 行产品吗?\r\n\r\n合计 ") + Util.Money(Total()) + Lang.T("\r\n\r\n此操作不可撤销。"),
                Lang.T("清空全部"), MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK)
            {
                Status(Lang.T("已取消清空"));
                return;
            }
            lines.Clear();
            ResetDiscAuth();
            RefreshGrid();
            Sound.Warn();
            Voice.SayClearAll();
            Status(Lang.T("已清空全部产品"));
        }

        // ↑ / ↓ 切换选中行
        void MoveSelection(int step)
        {
            // Moves the current row by step, clamped to the list; with no current row it goes to
            // row 0. pendingSelectRow survives a rebuild queued elsewhere, and scrolling errors
            // are ignored.
            if (dgv.IsCurrentCellInEditMode) return;   // 正在改数量/折扣时, 让 Up/Down 留给编辑
            if (lines.Count == 0) { Status(Lang.T("购物车是空的")); return; }
            int idx = dgv.CurrentRow != null ? dgv.CurrentRow.Index : -1;
            if (idx < 0) idx = 0; else idx += step;
            if (idx < 0) idx = 0;
            if (idx >= lines.Count) idx = lines.Count - 1;
            pendingSelectRow = idx;   // survive grid rebuild triggered elsewhere
            try
            {
                dgv.CurrentCell = dgv.Rows[idx].Cells[COL_NAME];
                dgv.FirstDisplayedScrollingRowIndex = idx;
            }
            catch { }
            ShowImage();              // 同步右侧商品信息与图片
            Line l = lines[idx];
            Status(Lang.T("已选: ") + l.Display + Lang.T("   数量 ") + l.Cantidad.ToString("0.###"));
        }

        /// <summary>
        /// Runs before any control's own KeyDown because KeyPreview is on, so these shortcuts work
        /// from any focus, and SuppressKeyPress keeps a handled key away from the focused control.
        /// Order: discount shortcuts, scanner-burst detection, the grid digit buffer, then the
        /// fixed key table.
        /// </summary>
        void MainForm_KeyDown(object sender, KeyEventArgs e)
        {
            if (HandleDiscShortcut(e)) return;

            // 条码枪连发的字符在焦点不在扫码框时也会到这里: 60ms 内的连击判为扫码,
            // 把字符 (连同首个字符) 补进扫码框; 扫码框或表格编辑中时让它们自己处理
            bool testScanFocused = (txtScan != null && !txtScan.IsDisposed && txtScan.Focused);
            bool gridEditing = (dgv != null && dgv.IsCurrentCellInEditMode);
            int digit = KeyToDigit(e);
            bool isDigitKey = ((digit >= 0) || (e.KeyCode >= Keys.A && e.KeyCode <= Keys.Z));
            // Letters and digits typed outside the scan box are timed. The first is remembered in
            // _scanPrefix; a second within 60 ms moves focus to the scan box and writes both
            // there, and later characters of the burst then find the box focused and are typed
            // normally. A slower key restarts timing with itself as prefix.
            if (isDigitKey && !e.Control)
            {
                if (testScanFocused || gridEditing) { _lastScanKeyAt = DateTime.MinValue; _scanPrefix = ""; }
                else
                {
                    DateTime now = DateTime.Now;
                    double ms = (_lastScanKeyAt == DateTime.MinValue) ? 99999d : (now - _lastScanKeyAt).TotalMilliseconds;
                    if (ms <= 60d)          // 60ms 内的连击 = 条码枪
                    {
                        e.SuppressKeyPress = true; e.Handled = true;
                        string start = _scanPrefix; _scanPrefix = ""; discBuf = ""; _lastScanKeyAt = DateTime.MinValue;
                        txtScan.Focus();
                        // Letters are written in upper case because the key code itself is used as
                        // the character. discBuf was cleared above since the first character of
                        // the burst may already have gone into the grid buffer.
                        txtScan.AppendText(start + (digit >= 0 ? digit.ToString() : ((char)e.KeyCode).ToString()));
                        txtScan.SelectionStart = txtScan.Text.Length;
                        txtScan.ScrollToCaret();
                        return;
                    }
                    _lastScanKeyAt = now;
                    // prefix = first char of the burst, appended to the box once the burst is recognised
                    _scanPrefix = (digit >= 0 ? digit.ToString() : ((char)e.KeyCode).ToString());
                }
            }
            else { _lastScanKeyAt = DateTime.MinValue; _scanPrefix = ""; }

            // 表格有焦点时数字/"/" 走折扣缓冲
            if (dgv != null && dgv.Focused && HandledDiscKey(e)) return;

            // The remaining keys are matched in this fixed order, so a key listed twice only runs
            // the first match.
            if (e.KeyCode == Keys.End) { e.SuppressKeyPress = true; e.Handled = true; OpenMemberFromScan(); return; }   // FIN 选会员
            if (e.KeyCode == Keys.PageDown) { e.SuppressKeyPress = true; DoPay(); return; }
            if (e.KeyCode == Keys.Up) { e.SuppressKeyPress = true; MoveSelection(-1); return; }
            if (e.KeyCode == Keys.Down) { e.SuppressKeyPress = true; MoveSelection(+1); return; }
            if (e.KeyCode == Keys.F3) { e.SuppressKeyPress = true; OpenDrawer(); return; }
            if (e.KeyCode == Keys.F9) { e.SuppressKeyPress = true; ToggleMode(); return; }
            if (e.KeyCode == Keys.F7) { e.SuppressKeyPress = true; OpenProductEdit(); return; }
            if (e.KeyCode == Keys.F12) { e.SuppressKeyPress = true; OpenDaily(); return; }
            if (e.KeyCode == Keys.N && e.Control) { e.SuppressKeyPress = true; RenameTemp(); return; }
            if (e.KeyCode == Keys.G && e.Control) { e.SuppressKeyPress = true; OpenHold(); return; }   // Ctrl+G = 挂单 / 调出
            if (e.KeyCode == Keys.F2) { e.SuppressKeyPress = true; OpenCalculator(); return; }
            if (e.KeyCode == Keys.F && e.Control) { e.SuppressKeyPress = true; OpenSearch(txtScan.Text.Trim()); return; }
            if (e.KeyCode == Keys.F4) { e.SuppressKeyPress = true; OpenOrders(); return; }
            if (e.KeyCode == Keys.F6) { e.SuppressKeyPress = true; OpenPriceQuery(txtScan.Text.Trim()); return; }
            if (e.KeyCode == Keys.F8) { e.SuppressKeyPress = true; ShowLast(); return; }
            if (e.KeyCode == Keys.PrintScreen) { e.SuppressKeyPress = true; ShowLast(); return; }
            if (e.KeyCode == Keys.F11) { e.SuppressKeyPress = true; OpenMpConfig(); return; }
            if ((e.KeyCode == Keys.OemMinus || e.KeyCode == Keys.Subtract) && e.Control)   // Ctrl+- deletes selected row
            { e.SuppressKeyPress = true; DelRow(); return; }
            if (e.KeyCode == Keys.Delete && e.Control) { e.SuppressKeyPress = true; ClearAll(true); return; }   // Ctrl+Del = 清空购物车
            if (e.KeyCode == Keys.Delete) { e.SuppressKeyPress = true; Status(Lang.T("请用【删除行】按钮删除选中行")); return; }   // Del 不直接删行
            if (e.KeyCode == Keys.F5) { e.SuppressKeyPress = true; LogoutSwitch(); return; }
            if (e.KeyCode == Keys.Z && e.Control)           // Ctrl+Z -> local VG archive screen
            {
                e.SuppressKeyPress = true; OpenVgArchivo(); return;
            }
            if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; return; }   // 收银界面 Esc 不关窗口
            if (e.KeyCode == Keys.F1)
            {
                e.SuppressKeyPress = true;
                Help();
                return;
            }
            if (e.KeyCode == Keys.F10)
            {
                e.SuppressKeyPress = true;
                if (isAdmin) OpenAdminMenu();
                else Status(Lang.T("需要管理员身份: 请用左下角「系统设置」登录"));
                return;
            }
        }

        // FIN 键选会员: 扫码框里有内容时先按卡号 / 电话 / 名字精确找, 找到直接选中;
        // 否则打开会员列表
        void OpenMemberFromScan()
        {
            // With text in the scan box, looks for an exact card, then among up to five search
            // results a phone equal to the text or a name equal ignoring case; a hit selects the
            // member without opening the list. A miss warns and then opens the list anyway. OK
            // with nothing picked clears the member.
            MbrCfg.Load();
            string seed = txtScan.Text.Trim();
            if (seed.Length > 0)
            {
                Member exact = Mbr.GetByCard(seed);
                // 电话或名字完全一致 -> 就该会员
                if (exact == null)
                {
                    foreach (Member cm in Mbr.Search(seed, 5))
                        if ((cm.Tel ?? "").Trim() == seed || (cm.Name ?? "").Trim().Equals(seed, StringComparison.OrdinalIgnoreCase))
                        { exact = cm; break; }
                }
                if (exact != null)
                {
                    txtScan.Clear();
                    SetMember(exact);
                    txtScan.Focus();
                    return;
                }
                Sound.Warn();
                Status(Lang.T("找不到客户号: ") + seed + Lang.T("  (FIN 打开列表)"));
                MessageBox.Show(Lang.T("找不到客户号: ") + seed + "\r\n" + Lang.T("点确定打开会员列表。"), Lang.T("选择会员"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            using (MemberPickForm f = new MemberPickForm(delegate(string p) { return AuthForPay(p); }))
            {
                if (f.ShowDialog(this) == DialogResult.OK)
                {
                    txtScan.Clear();
                    if (f.Picked != null) SetMember(f.Picked); else ClearMember();
                }
            }
            txtScan.Focus();
        }

        /// <summary>
        /// The window title and a light green scan box mark a member ticket; the member's discount
        /// is applied later by DoPay, not here.
        /// </summary>
        void SetMember(Member m)
        {
            curMember = m;
            if (m == null) { ClearMember(); return; }
            string card = m.Card;
            Text = Program.AppTitle + "   -   " + Lang.T("会员") + ": " + m.Name + "  " + card + "   " + Lang.T("积分 ") + m.Puntos;
            if (txtScan != null) txtScan.BackColor = Color.FromArgb(232, 245, 233);   // 会员单浅绿提示
            Status(Lang.T("会员: ") + m.Name + "  " + card + "  " + Lang.T("积分 ") + m.Puntos + "   (" + Lang.T("收款窗 F4 积分抵扣") + ")");
        }
        void ClearMember()
        {
            curMember = null;
            this.Text = Program.AppTitle;
            if (txtScan != null) txtScan.BackColor = Color.White;
        }

        // F3 开收银箱 (CAJON)
        void OpenDrawer()
        {
            // On failure the status shows the printer name from Drawer.PrinterName, or "(空)" when
            // it is empty.
            string err;
            if (Drawer.Kick(out err))
            {
                Status(Lang.T("已开收银箱"));
                return;
            }
            Sound.Warn();
            string pn = Drawer.PrinterName();
            Status(Lang.T("开收银箱失败") + " [" + (pn == "" ? "(空)" : pn) + "]");
            MessageBox.Show(Lang.T("开收银箱失败:\r\n") + err + Lang.T("\r\n\r\n请到 管理员 → 收银台/钱箱 设置里检查打印机。"),
                Lang.T("开钱箱"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        // F5 注销并切换账号: 有未结账行则确认提示 (避免误操作丢单)
        void LogoutSwitch()
        {
            // Confirms, deletes the cart file so nothing is restored next start, and closes with
            // allowClose set so FormClosing does not ask again; unpaid lines are lost.
            if (MessageBox.Show(
                    lines.Count > 0 ? Lang.T("确定注销并切换账号吗?\r\n\r\n购物车还有 ") + lines.Count + Lang.T(" 行未结账,\r\n切换会清空购物车 (不会保存)。")
                                    : Lang.T("确定注销并切换账号吗?"),
                    Lang.T("注销 / 切换账号"), MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
                return;
            allowClose = true;             // 主动切换不提示退出 (购物车反正要丢)
            // 主动切换属正常清场, 清掉购物车快照, 否则下次启动会错误提示"已恢复购物车"
            try { if (File.Exists(CartPath)) File.Delete(CartPath); } catch { }
            Close();
        }

        // ---------- 权限授权 ----------
        // 弹认证窗口 (按操作对应的权限列筛选), 通过后记一条审计, 以便追查谁授权了改价/折扣/退货
        bool AskAuth(string tipo, string detalle) { int a; string b; return AskAuth(tipo, detalle, out a, out b); }
        /// <summary>
        /// Opens the sign-off dialog limited to the permission column HipPerm.ColOfTipo gives for
        /// tipo; success writes one audit record naming the approver.
        /// </summary>
        bool AskAuth(string tipo, string detalle, out int empId, out string empName)
        {
            empId = 0; empName = "";
            if (!AdminLoginForm.AuthorizeEx(this, HipPerm.ColOfTipo(tipo), out empId, out empName)) return false;
            NoteAudit(tipo, detalle, empId, empName);
            return true;
        }

        /// <summary>
        /// The article id is whatever row is selected at that moment, or empty. The record stays in
        /// ticketAudit whether or not AuditLog.Save succeeds, and the status shows the outcome and
        /// how many records the ticket now holds.
        /// </summary>
        void NoteAudit(string tipo, string detalle, int empId, string empName)
        {
            AuditRec rec = new AuditRec();
            rec.Tipo = tipo;
            rec.Detalle = detalle;
            rec.EmpId = empId; rec.EmpName = empName;              // 授权人
            rec.CajeroId = cashier.Id; rec.CajeroName = cashier.Name;
            rec.ArticuloID = CurAid();
            rec.Fuente = "caja"; rec.Fecha = DateTime.Now;
            ticketAudit.Add(rec);                                  // 暂存, 成交后绑到单号
            bool ok = AuditLog.Save(rec);
            Status((ok ? Lang.T("已授权 (") : Lang.T("已授权但记录失败 (")) + tipo + " / " + empName + Lang.T("); 本单审计 ") + ticketAudit.Count + Lang.T(" 条"));
        }

        // 免授权的操作直接登记审计
        void AuditNoAuth(string tipo, string articuloID, string antes, string despues, string detalle)
        {
            // For changes that needed no sign-off; EmpId is not set, and AuthNote labels records
            // without a positive EmpId as the cashier.
            AuditRec rec = new AuditRec();
            rec.Tipo = tipo;
            rec.ArticuloID = articuloID ?? "";
            rec.ValorAntes = antes ?? ""; rec.ValorDespues = despues ?? "";
            rec.Detalle = detalle ?? "";
            rec.CajeroId = cashier.Id; rec.CajeroName = cashier.Name;
            rec.Fuente = "caja"; rec.Fecha = DateTime.Now;
            ticketAudit.Add(rec);
            AuditLog.Save(rec);
        }

        string CurAid()
        {
            if (dgv.CurrentRow != null && dgv.CurrentRow.Index >= 0 && dgv.CurrentRow.Index < lines.Count)
                return lines[dgv.CurrentRow.Index].Aid;
            return "";
        }
        /// <summary>
        /// Builds the row label from the 1-based row number and the Spanish name, then adds extra
        /// after two spaces; with no valid row only extra is returned.
        /// </summary>
        string RowInfo(string extra)
        {
            string d = "";
            if (dgv.CurrentRow != null && dgv.CurrentRow.Index >= 0 && dgv.CurrentRow.Index < lines.Count)
                d = Lang.T("第") + (dgv.CurrentRow.Index + 1) + Lang.T("行 ") + lines[dgv.CurrentRow.Index].NomES;
            if (extra != null && extra != "") d += (d == "" ? "" : "  ") + extra;
            return d;
        }
        /// <summary>
        /// One "tipo:approver[id]" token per record, separated by spaces, e.g. "打折:&lt;name&gt;[7]"
        /// for a discount approved by employee 7; the whole string is cut to 80 characters.
        /// </summary>
        string AuthNote()
        {
            if (ticketAudit.Count == 0) return "";
            string s = "";
            foreach (AuditRec r in ticketAudit)
                s += (s == "" ? "" : " ") + r.Tipo + ":" + (r.EmpId > 0 ? r.EmpName + "[" + r.EmpId + "]" : Lang.T("收银员"));
            if (s.Length > 80) s = s.Substring(0, 80);            // ticket.Observacion 有长度限制
            return s;
        }
        // 成交落库得了单号后, 把这单的审计记录一次绑上去
        void BindTicketAuth(string docNo)
        {
            // Runs only after commit, so records are bound to a ticket that exists; a binding
            // error is reported but the sale stands, and the buffer is emptied either way.
            if (ticketAudit.Count == 0) return;
            int n = AuditLog.Bind(ticketAudit, docNo);
            if (AuditLog.Err != "") Status(Lang.T("审计记录绑定失败(单据已成交): ") + AuditLog.Err);
            else
            if (n > 0) Status(Lang.T("本单审计记录 ") + n + Lang.T(" 条已绑定到单号 ") + docNo);
            ticketAudit.Clear();
        }

        // 管理员身份: 当前就是管理员 / 授权验证通过
        bool EnsureAdmin(out int empId, out string empName)
        {
            // In admin mode returns Program.AdminId with the cashier's name without asking;
            // otherwise shows the login dialog.
            if (isAdmin) { empId = Program.AdminId; empName = cashier.Name; return true; }
            return EnsureAdminAlways(out empId, out empName);
        }

        // 授权闸门: 本人有该权限直接放行; 否则弹授权窗, 通过后记审计
        bool AuthForPay(string perm)
        {
            // Given to PayForm and MemberPickForm as their permission check. It writes through
            // AuditLog.Log rather than into ticketAudit, so these sign-offs are not bound to the
            // ticket number.
            if (PermOk(perm)) return true;
            int eid; string ename;
            if (!AdminLoginForm.AuthorizeEx(this, perm, out eid, out ename)) return false;
            try { AuditLog.Log("授权" + HipPerm.NameOf(perm), ename); } catch { }   // 监督由谁授权
            Status(Lang.T("已授权: ") + HipPerm.NameOf(perm) + "  (" + ename + ")");
            return true;
        }

        // 无视 isAdmin 再确认一次账户, 通过后返回所登账户
        bool EnsureAdminAlways(out int empId, out string empName) { return EnsureAdminAlways("", out empId, out empName); }
        /// <summary>
        /// Shows AdminLoginForm in authorisation-only mode limited to needPerm; cancel returns
        /// false with id 0 and an empty name.
        /// </summary>
        bool EnsureAdminAlways(string needPerm, out int empId, out string empName)
        {
            using (AdminLoginForm l = new AdminLoginForm())
            {
                l.AsLogin = false;                            // 只做授权, 不切换登录
                l.NeedPerm = needPerm ?? "";                  // 只认有这个权限的账户
                l.What = HipPerm.NameOf(needPerm);            // 说明这次授权是干嘛用的
                l.ApplyPurpose();
                if (l.ShowDialog(this) != DialogResult.OK) { empId = 0; empName = ""; return false; }
                empId = l.EmpId; empName = l.EmpName;
                return true;
            }
        }

        // F11 刷卡机设置
        void OpenMpConfig()
        {
            // A cashier with Tarjeta permission opens it directly outside admin mode; in admin
            // mode, or without the permission, a Tarjeta login is asked each time.
            int eid; string ename;
            if (!isAdmin && PermOk("Tarjeta")) { eid = cashier.Id; ename = cashier.Name; }
            else if (!EnsureAdminAlways("Tarjeta", out eid, out ename)) { txtScan.Focus(); return; }
            using (MpConfigForm f = new MpConfigForm()) f.ShowDialog(this);
            txtScan.Focus();
        }

        // F7 产品编辑 (改价/改名), 光标在商品行自动取该商品, 通过授权后打开产品编辑窗口
        void OpenProductEdit()
        {
            // The selected real article id is passed so the editor opens on it; temp lines pass
            // empty. The editor receives a Cashier built from whoever passed the gate, so edits
            // are attributed to that employee.
            string aid = "";
            if (dgv.CurrentRow != null && dgv.CurrentRow.Index >= 0 && dgv.CurrentRow.Index < lines.Count)
            {
                string a = lines[dgv.CurrentRow.Index].Aid;
                if (a != "" && a != "0") aid = a;
            }
            int eid; string ename;
            if (!isAdmin && PermOk("EditarPrecio")) { eid = cashier.Id; ename = cashier.Name; }
            else if (!EnsureAdmin(out eid, out ename)) return;
            using (PriceForm f = new PriceForm(new Cashier(eid, ename), aid)) f.ShowDialog(this);
            txtScan.Focus();
        }

        // 电子发票窗口 (非模态)
        void OpenFactura()
        {
            // Shown modeless with this form as owner, so selling continues while it is open; each
            // call opens a new window.
            try
            {
                FacturaForm fac = new FacturaForm();
                fac.Show(this);
            }
            catch (Exception ex) { Status("Error al abrir facturacion: " + ex.Message); }
            txtScan.Focus();
        }

        // Ctrl+Z 本机 VG 存档
        void OpenVgArchivo()
        {
            // Same gate pattern as OpenMpConfig, with a VentaGlobal login when the direct route
            // does not apply.
            int eid; string ename;
            if (!isAdmin && PermOk("Ordenes")) { eid = cashier.Id; ename = cashier.Name; }
            else if (!EnsureAdminAlways("VentaGlobal", out eid, out ename)) { txtScan.Focus(); return; }
            using (VentaGlobalArchivoForm f = new VentaGlobalArchivoForm()) f.ShowDialog(this);
            txtScan.Focus();
        }

        // F12 今日营业数据, 可从这里进入收银结账
        void OpenDaily()
        {
            // After the daily report closes, its WantCierre flag opens the cash closing form under
            // the same authorised employee.
            int eid; string ename;
            if (!isAdmin && PermOk("DatosDia")) { eid = cashier.Id; ename = cashier.Name; }
            else if (!EnsureAdminAlways("DatosDia", out eid, out ename)) { txtScan.Focus(); return; }
            using (DailyForm f = new DailyForm()) { f.ShowDialog(this); if (f.WantCierre) { using (CierreMainForm c = new CierreMainForm(eid, ename)) c.ShowDialog(this); } }

            txtScan.Focus();
        }

        // 收银结账
        void OpenCierre()
        {
            // Same gate pattern with CierreCaja.
            int eid; string ename;
            if (!isAdmin && PermOk("CierreCaja")) { eid = cashier.Id; ename = cashier.Name; }
            else if (!EnsureAdminAlways("CierreCaja", out eid, out ename)) return;
            using (CierreMainForm f = new CierreMainForm(eid, ename)) f.ShowDialog(this);
            txtScan.Focus();
        }

        /// <summary>
        /// The text is built on each call, so the wholesale line reflects Program.MayoreoMinQty and
        /// mode_auth at that moment.
        /// </summary>
        void Help()
        {
            MessageBox.Show(
                Lang.T("扫码 / 输编号 + 回车  -> 加入商品\r\n") +
                Lang.T("      有条码找条码, 没条码找货号\r\n") +
                Lang.T("数量: 在扫码框输数字 + 按 [ + ] -> 下一件按该数量计 (一次性)\r\n") +
                Lang.T("      负数 = 退货, 例如 -1 退 1 件, -3 退 3 件\r\n") +
                Lang.T("      单独 + 回车 = 下次数量复位 1\r\n") +
                Lang.T("↑ / ↓  -> 上下切换选中商品 (左侧显示该商品详情与图片)\r\n") +
                Lang.T("-2 + 回车  -> 给选中商品减 2 件 (跳确认框)\r\n") +
                Lang.T("+2 + 回车  -> 给选中商品加 2 件 (跳确认框)\r\n") +
                Lang.T("      确认后才改, 并语音报「减2」「加2」\r\n") +
                Lang.T("手输金额: 输数字 + . + 回车 -> 临时商品 ALMACEN\r\n") +
                Lang.T("Ctrl+N 给选中行改临时名称\r\n") +
                Lang.T("F2  计算器\r\n") +
                Lang.T("F4  单据记录 (今日订单: 查看 / 重新打印)\r\n") +
                Lang.T("F6  价格查询 (价格 / 库存 / 产品图片)\r\n") +
                Lang.T("F9  零售价 / 批发价 切换 (零售满 ") + Program.MayoreoMinQty.ToString() + Lang.T(" 件自动批发") + (Db.IniGet("mode_auth") != "0" ? Lang.T("; 开启批发价需授权") : "") + Lang.T(")\r\n") +
                Lang.T("F3  开收银箱 (CAJON)\r\n") +
                Lang.T("F7  管理员登录 -> 产品编辑 (改价 / 改名称)\r\n") +
                Lang.T("收款窗刷卡: 按 1 = MT 刷卡机 / 按 2 = ST (Getnet) -> 手刷\r\n") +
                Lang.T("      刷卡机不在线时 MT 也会自动转手刷; 结账需管理员账号+密码\r\n") +
                Lang.T("F5   注销并切换账号 (切换前会询问)\r\n") +
                Lang.T("数量 / 折扣% 可直接双击修改\r\n") +
                Lang.T("Shift+Del 改为: Ctrl+-  -> 删除选中行 (跳确认框, 语音「删除产品」)\r\n") +
                Lang.T("清空购物车   -> 无快捷键, 用鼠标点【清空购物车】按钮 (跳确认框)\r\n") +
                Lang.T("AV PAG (PgDn)  收款  (现金 / 刷卡 / 转账 / 积分抵扣, + 切换)\r\n") +
                Lang.T("FIN (End)  选择会员  (扫码框输客户号 + FIN = 直接选该客户)\r\n") +
                Lang.T("F11 刷卡机设置 (需管理员账号+密码)\r\n") +
                Lang.T("F8  重看上一单 / 重打印   (也可按键盘上的 Impr Pant (Pet Sis) 键)\r\n") +
                Lang.T("F12 今日营业数据 (+ 可进收银结账; 需管理员授权或员工有此权限)\r\n") +
                Lang.T("折扣: 鼠标点一下商品行, 再敲数字 + Ctrl+P -> 该行打折; Ctrl+T -> 全单\r\n") +
                Lang.T("默认走 Dsn=conn。"),
                Lang.T("帮助"), MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        // F2 计算器
        void OpenCalculator()
        {
            using (CalcForm f = new CalcForm()) f.ShowDialog(this);
            txtScan.Focus();
        }

        // Ctrl+F 按名称搜索商品, 选中后按下次数量加入
        void OpenSearch(string seed)
        {
            // A picked Line goes through the scan steps: pendingQty, return sign-off, ApplyPrice,
            // AddLine, ResetQty.
            using (SearchForm f = new SearchForm(seed))
            {
                if (f.ShowDialog(this) == DialogResult.OK && f.Picked != null)
                {
                    // A picked item takes the pending quantity and goes through the same return
                    // sign-off that scanning asks for.
                    f.Picked.Cantidad = pendingQty;
                    if (ReturnSignedOff(f.Picked))
                    {
                        ApplyPrice(f.Picked);
                        AddLine(f.Picked);
                        ResetQty();
                        Status(Lang.T("已加入: ") + f.Picked.Display);
                    }
                }
            }
            txtScan.Focus();
        }

        // 收款: 会员折扣先套到全单, 收款窗确认后落库, 打印小票, 显示找零
        void DoPay()
        {
            // Applies the member's discount to the whole ticket before taking the total. If
            // PayForm returns OK and SaveTicket succeeds, cart, wholesale mode, sign-offs and
            // member are reset, the ticket may print, the last-sale labels fill, the drawer opens
            // unless drawer_auto_sale is "0", and a completion dialog shows. On failure the cart
            // stays for another attempt.
            if (lines.Count == 0) { Status(Lang.T("单是空的")); return; }
            if (curMember != null && curMember.Descuento > 0) ApplyDiscountAll(curMember.Descuento);
            decimal total = Total();
            bool wasMayoreo = mayoreo;      // 成交后回零售, 小票仍按本单的价格模式打印
            using (PayForm pf = new PayForm(total, curMember, new Func<string, bool>(AuthForPay)))
            {
                if (pf.ShowDialog(this) != DialogResult.OK) { txtScan.Focus(); return; }
                string docNo = "", err = "";
                if (SaveTicket(pf.Pays, total, pf.M, out docNo, out err))
                {
                    lines.Clear();
                    ResetModeAfterSale();
                    ResetDiscAuth();
                    ClearMember();
                    RefreshGrid();
                    lastDocNo = docNo;
                    Status(Lang.T("已保存 ") + docNo);
                    if (SalePrint.Auto())
                    {
                        string perr = "";
                        if (!SalePrint.Print(docNo, wasMayoreo, out perr))
                            Status(Lang.T("已保存 ") + docNo + Lang.T("  (小票打印失败: ") + perr + ")");
                    }
                    // Received falls back to the amount when it is 0, and change never goes below
                    // 0. Example: 50 cash due paid with 100 gives 50 change; 30 card plus 20 cash
                    // paid with exactly 20 gives 0.
                    decimal cash = 0, cashIn = 0, card = 0, transfer = 0, points = 0;
                    foreach (PayLine p in pf.Pays)
                    {
                        if (p.Forma == "Efectivo") { cash += p.Amount; cashIn += p.Received > 0 ? p.Received : p.Amount; }
                        else if (p.Forma == "Tarjeta") card += p.Amount;
                        else if (p.Forma == "Transferencia") transfer += p.Amount;
                        else if (p.Forma == "Puntos") points += p.Amount;
                    }
                    decimal change = cashIn - cash;
                    if (change < 0) change = 0;
                    string how = "";
                    if (cash > 0) how += "现金+";
                    if (card > 0) how += "刷卡+";
                    if (transfer > 0) how += "转账+";
                    if (points > 0) how += "积分+";
                    // Drops the trailing "+"; a sale with none of the four kinds is shown as cash.
                    how = how.Length > 0 ? how.Substring(0, how.Length - 1) : "现金";
                    lblLast.Text = Lang.T("上一单 ") + docNo;
                    lblLastDetail.Text = Lang.T("上一单 ") + docNo + "  " + Lang.T("金额") + " " + Util.Money(total) + "  " + Lang.T("应收") + " " + Util.Money(total) + "\r\n"
                        + Lang.T("实收") + " " + Util.Money(cashIn + card) + "  " + Lang.T("找零") + " " + Util.Money(change) + "  " + Lang.T("支付") + " " + how
                        + (points > 0 ? "\r\n" + Lang.T("积分抵扣") + " " + Util.Money(points) + "  " + Lang.T("剩余积分") + " "
                            + (pf.M != null ? Db.Text("SELECT CONVERT(Puntos,CHAR) FROM hiperpos_member WHERE MemberID=" + pf.M.Id) : "0") : "");
                    if (Db.IniGet("drawer_auto_sale") != "0") { string derr = ""; Drawer.Kick(out derr); }
                    int closeMs = 0;
                    // A non-numeric or negative setting gives an auto-close time of 0.
                    int.TryParse(Db.IniGet("paydone_autoclose_ms"), out closeMs);
                    if (closeMs < 0) closeMs = 0;
                    using (PayDoneForm done = new PayDoneForm(total, cashIn, card, change, closeMs, docNo)) done.ShowDialog(this);
                }
                else
                {
                    MessageBox.Show(Lang.T("保存失败:\r\n") + err, Lang.T("错误"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                    Status(Lang.T("保存失败"));
                }
            }
            txtScan.Focus();
        }

        // 成交落库: ticket 头 + ticketarticulo 明细 + 扣库存 + ticketcobro 收款 + 会员积分, 同一事务
        bool SaveTicket(List<PayLine> pays, decimal total, Member mbr, out string docNo, out string err)
        {
            // One connection and one transaction cover ticket number, header, lines, stock,
            // payments and member points; any exception returns false with its message and nothing
            // is committed. Audit binding and the member sale link run only after commit. In
            // DryRun mode the written data is read back into Program.DryRunInfo and rolled back
            // while still returning true.
            docNo = ""; err = "";
            decimal qtyTotal = 0;
            foreach (Line l in lines) qtyTotal += l.Cantidad;
            decimal cash = 0, cashIn = 0, card = 0, transfer = 0, points = 0;
            int pts = 0;
            foreach (PayLine p in pays)
            {
                if (p.Forma == "Efectivo") { cash += p.Amount; cashIn += p.Received > 0 ? p.Received : p.Amount; }
                else if (p.Forma == "Tarjeta") card += p.Amount;
                else if (p.Forma == "Transferencia") transfer += p.Amount;
                else if (p.Forma == "Puntos") { points += p.Amount; pts += p.Pts; }
            }
            // Example: 40 cash plus 60 card is two kinds, giving Multi, CobrarTipo 11 and Efectivo
            // 40; 100 cash paid with 120 gives Efectivo, CobrarTipo 0 and Efectivo 120.
            int kinds = (cash > 0 ? 1 : 0) + (card > 0 ? 1 : 0) + (transfer > 0 ? 1 : 0) + (points > 0 ? 1 : 0);
            string forma;
            // With a single kind, card wins over transfer, transfer over points, and cash is the
            // fallback.
            if (kinds >= 2) forma = "Multi";
            else if (card > 0) forma = "Tarjeta";
            else if (transfer > 0) forma = "Transferencia";
            else if (points > 0) forma = "Puntos";
            else forma = "Efectivo";
            int cobrarTipo = forma == "Efectivo" ? 0 : forma == "Tarjeta" ? 1 : forma == "Transferencia" ? 2 : forma == "Puntos" ? 3 : 11;
            decimal efectivo = cash > 0 ? (kinds >= 2 ? cash : cashIn) : 0m;   // 单一现金记实收, 混合支付记现金部分
            try
            {
                using (OdbcConnection cn = Db.Open())
                {
                    OdbcTransaction tx = cn.BeginTransaction();
                    // Store.Rule() "2" picks the alternative numbering function; either one
                    // receives today's date.
                    string fn = Store.Rule() == "2" ? "new_ticket_no2" : "new_ticket_no";
                    docNo = (TxText(cn, tx, "SELECT CONVERT(" + fn + "(CURDATE()),CHAR)") ?? "").Trim();
                    if (docNo == "") throw new Exception(Lang.T("取号失败: new_ticket_no 返回空"));

                    // REPLACE overwrites any ticket row with the same number, and the following
                    // DELETE removes that number's detail rows before the new lines go in.
                    using (OdbcCommand cmd = new OdbcCommand("REPLACE INTO ticket (DocumentoNo, EmpresaID, SucursalID, ClienteIVAClase, ClienteReglaIVA, UsarClienteReglaIVA, Fecha, FechaEntrada, TiempoUltimoActualizar, FormaDePago, CobrarTipo, Efectivo, Descuento, DescuentoTotal, DescuentoUsarRegla, Total, Ganancias, VolumenPesoTotal, CantidadTotal, LineaTotal, PrecioUsado, CajonID, ReglaIVA, IVASerie, OperadorID, TransportistaID, AgenteID, AlmacenID, CocheNo, Observacion) VALUES (?, 0, 0, 0, 0, 0, NOW(), NOW(), NOW(), ?, ?, ?, 0, 0, 0, ?, 0, 0, ?, ?, ?, 0, 0, 1, ?, 0, 0, 1, '', ?)", cn, tx))
                    {
                        cmd.Parameters.AddWithValue("?", docNo);
                        cmd.Parameters.AddWithValue("?", forma);
                        cmd.Parameters.AddWithValue("?", cobrarTipo.ToString(CultureInfo.InvariantCulture));
                        cmd.Parameters.AddWithValue("?", efectivo.ToString(CultureInfo.InvariantCulture));
                        cmd.Parameters.AddWithValue("?", total.ToString(CultureInfo.InvariantCulture));
                        cmd.Parameters.AddWithValue("?", qtyTotal.ToString(CultureInfo.InvariantCulture));
                        cmd.Parameters.AddWithValue("?", lines.Count);
                        cmd.Parameters.AddWithValue("?", mayoreo ? 2 : 1);
                        cmd.Parameters.AddWithValue("?", cashier.Id);
                        cmd.Parameters.AddWithValue("?", AuthNote());
                        cmd.ExecuteNonQuery();
                    }
                    using (OdbcCommand del = new OdbcCommand("DELETE FROM ticketarticulo WHERE DocumentoNo=" + docNo, cn, tx))
                        del.ExecuteNonQuery();

                    // OrdenNo numbers the lines from 1 in cart order.
                    int orden = 1;
                    foreach (Line l in lines)
                    {
                        using (OdbcCommand ins = new OdbcCommand("INSERT INTO ticketarticulo (DocumentoNo, ArticuloID, PropCount, PropID1, PropID2, Propiedad, NecesitaSerialNo, SerialNo, CodigoBarra, CodigoBarraBalanza, NombreES, NombreCN, Cantidad, Precio, Descuento, DescuentoCambioProhibido, IVA, REQ, Temporal, Comentario, OrdenNo) VALUES (?,?,0,'','','',0,'',?,0,?,?,?,?,?,0,0,0,0,'',?)", cn, tx))
                        {
                            ins.Parameters.AddWithValue("?", docNo);
                            ins.Parameters.AddWithValue("?", l.Aid);
                            ins.Parameters.AddWithValue("?", l.Barra);
                            ins.Parameters.AddWithValue("?", l.NomES);
                            ins.Parameters.AddWithValue("?", l.NomCN);
                            ins.Parameters.AddWithValue("?", l.Cantidad.ToString(CultureInfo.InvariantCulture));
                            ins.Parameters.AddWithValue("?", l.Precio.ToString(CultureInfo.InvariantCulture));
                            ins.Parameters.AddWithValue("?", l.Descuento.ToString(CultureInfo.InvariantCulture));
                            ins.Parameters.AddWithValue("?", orden++);
                            ins.ExecuteNonQuery();
                        }
                        // 扣库存 (临时商品不扣); 没有库存行时补一行负数
                        if (!l.Temp && l.Cantidad != 0)
                        {
                            // Subtracting a negative return quantity adds stock back. With no
                            // stock row for the article, one is created with the negated quantity:
                            // selling 3 creates -3.
                            using (OdbcCommand upd = new OdbcCommand("UPDATE stock SET stock = stock - ? WHERE ArticuloID=? AND AlmacenID=1", cn, tx))
                            {
                                upd.Parameters.AddWithValue("?", l.Cantidad.ToString(CultureInfo.InvariantCulture));
                                upd.Parameters.AddWithValue("?", l.Aid);
                                if (upd.ExecuteNonQuery() == 0)
                                {
                                    using (OdbcCommand add = new OdbcCommand("INSERT INTO stock (AlmacenID, ArticuloID, stock) VALUES (1, ?, ?)", cn, tx))
                                    {
                                        add.Parameters.AddWithValue("?", l.Aid);
                                        add.Parameters.AddWithValue("?", (-l.Cantidad).ToString(CultureInfo.InvariantCulture));
                                        add.ExecuteNonQuery();
                                    }
                                }
                            }
                        }
                    }

                    // One payment row per PayLine; Observacion carries the card channel, the
                    // transfer reference, the points as "N 分" or the coupon reference.
                    string cobroSql = "INSERT INTO ticketcobro (DocumentoNo, Fecha, FormaDePago, CobroDocNo, Importe, OperadorID, Observacion) VALUES (?, NOW(), ?, '', ?, ?, ?)";
                    foreach (PayLine p in pays)
                    {
                        using (OdbcCommand pc = new OdbcCommand(cobroSql, cn, tx))
                        {
                            pc.Parameters.AddWithValue("?", docNo);
                            pc.Parameters.AddWithValue("?", p.Forma);
                            pc.Parameters.AddWithValue("?", p.Amount.ToString(CultureInfo.InvariantCulture));
                            pc.Parameters.AddWithValue("?", cashier.Id);
                            string obs = p.Forma == "Tarjeta" ? p.Channel
                                : p.Forma == "Transferencia" ? p.Ref
                                : p.Forma == "Puntos" ? p.Pts + " 分"
                                : p.Forma == "Cupon" ? "券:" + p.Ref : "";
                            pc.Parameters.AddWithValue("?", obs);
                            pc.ExecuteNonQuery();
                        }
                    }

                    // 会员: 先扣抵扣积分, 再按本单金额发积分
                    int earned = 0;
                    // Redeemed points are deducted before points are earned on the full total,
                    // both inside the transaction.
                    if (mbr != null && mbr.Id > 0)
                    {
                        if (pts > 0) Mbr.RedeemInTx(cn, tx, mbr.Id, pts, points, docNo, cashier.Id, cashier.Name);
                        earned = Mbr.EarnInTx(cn, tx, mbr.Id, total, docNo, cashier.Id, cashier.Name);
                    }

                    // 试运行: 读回刚写入的数据供核对, 然后回滚
                    if (Program.DryRun)
                    {
                        string tTotal = TxText(cn, tx, "SELECT CONVERT(Total,CHAR) FROM ticket WHERE DocumentoNo=" + docNo);
                        string nLines = TxText(cn, tx, "SELECT CONVERT(COUNT(*),CHAR) FROM ticketarticulo WHERE DocumentoNo=" + docNo);
                        string calc = TxText(cn, tx, "SELECT CONVERT(ROUND(SUM(ROUND(Cantidad*Precio*(1-Descuento/100),2)),2),CHAR) FROM ticketarticulo WHERE DocumentoNo=" + docNo);
                        string quoteName = TxText(cn, tx, "SELECT NombreES FROM ticketarticulo WHERE DocumentoNo=" + docNo + " AND ArticuloID='T''EST'");
                        string precioUsado = TxText(cn, tx, "SELECT CONVERT(PrecioUsado,CHAR) FROM ticket WHERE DocumentoNo=" + docNo);
                        string cobroImporte = TxText(cn, tx, "SELECT CONVERT(Importe,CHAR) FROM ticketcobro WHERE DocumentoNo=" + docNo + " LIMIT 1");
                        string fPago = TxText(cn, tx, "SELECT CONVERT(FormaDePago,CHAR) FROM ticket WHERE DocumentoNo=" + docNo);
                        string cTipo = TxText(cn, tx, "SELECT CONVERT(CobrarTipo,CHAR) FROM ticket WHERE DocumentoNo=" + docNo);
                        string efect = TxText(cn, tx, "SELECT CONVERT(Efectivo,CHAR) FROM ticket WHERE DocumentoNo=" + docNo);
                        string cobroRows = TxText(cn, tx, "SELECT CONVERT(COUNT(*),CHAR) FROM ticketcobro WHERE DocumentoNo=" + docNo);
                        string cobroSum = TxText(cn, tx, "SELECT CONVERT(ROUND(SUM(Importe),2),CHAR) FROM ticketcobro WHERE DocumentoNo=" + docNo);
                        string cobroObs = TxText(cn, tx, "SELECT CONVERT(GROUP_CONCAT(IFNULL(Observacion,'')),CHAR(255)) FROM ticketcobro WHERE DocumentoNo=" + docNo);
                        Program.DryRunInfo = "docNo=" + docNo + " ticket.Total=" + tTotal + " lines=" + nLines + " calc=" + calc
                            + " PrecioUsado=" + precioUsado + " cobro.Importe=" + cobroImporte + " quoteName=[" + quoteName + "]"
                            + " | FormaDePago=" + fPago + " CobrarTipo=" + cTipo + " Efectivo=" + efect
                            + " cobroRows=" + cobroRows + " cobroSum=" + cobroSum + " Observacion=[" + cobroObs + "]";
                        tx.Rollback();
                        return true;
                    }
                    // Commit comes before audit binding and the member link, which therefore run
                    // outside the transaction.
                    tx.Commit();
                    BindTicketAuth(docNo);
                    if (mbr != null && mbr.Id > 0) Mbr.LinkSale(docNo, mbr, pts, points, earned);
                }
                return true;
            }
            catch (Exception ex)
            {
                err = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Scalar query on the open transaction; null and DBNull become an empty string.
        /// </summary>
        static string TxText(OdbcConnection c, OdbcTransaction tx, string sql)
        {
            using (OdbcCommand cmd = new OdbcCommand(sql, c, tx))
            {
                object o = cmd.ExecuteScalar();
                return o == null || o is DBNull ? "" : Convert.ToString(o);
            }
        }

        // F8 / Impr Pant 重打印上一单
        void ShowLast()
        {
            // Reprints lastDocNo with the current mayoreo flag; before the first sale of the
            // session it only shows a status message.
            if (lastDocNo != "")
            {
                string err;
                if (SalePrint.Print(lastDocNo, mayoreo, out err)) { Status(Lang.T("已重打印 ") + lastDocNo); return; }
                Sound.Warn();
                Status(Lang.T("重打印失败: ") + err);
                return;
            }
            Status(Lang.T("还没有单据"));
        }

        // Ctrl+G 挂单 / 调出挂单
        void OpenHold()
        {
            // HoldForm gets three callbacks: listing held tickets, parking the current cart and
            // recalling one. Errors from the dialog go to the status bar, and the held-count label
            // is refreshed afterwards.
            try
            {
                using (HoldForm f = new HoldForm(new Func<List<HoldRec>>(Hold.List), new Func<string, bool>(ParkCurrent), new Action<HoldRec>(RecallHold)))
                    f.ShowDialog(this);
            }
            catch (Exception ex) { Status(Lang.T("挂账失败: ") + ex.Message); }
            UpdateHoldLabel();
            if (txtScan != null) txtScan.Focus();
        }

        // 把当前购物车挂起, 清出新单
        bool ParkCurrent(string memo)
        {
            // Saves the cart with the memo under the cashier, then clears the cart and per-ticket
            // state like a finished sale; the member stays selected. An exception from Hold.Save
            // reaches OpenHold before anything is cleared.
            if (lines.Count == 0)
            {
                Sound.Warn();
                Status(Lang.T("购物车是空的, 没有可挂的单"));
                return false;
            }
            Hold.Save(lines, memo ?? "", cashier.Id, cashier.Name);
            int n = lines.Count;
            decimal t = Total();
            lines.Clear();
            ResetDiscAuth();
            RefreshGrid();
            Sound.Note();
            Status(Lang.T("已挂起 ") + n + Lang.T(" 行  ") + Util.Money(t) + Lang.T("  (Ctrl+G 调出)"));
            return true;
        }

        // 调出挂单: 当前购物车有货时先自动挂起
        void RecallHold(HoldRec r)
        {
            // A non-empty cart is parked first under an automatic memo; refusing or a failed save
            // cancels the recall. The held lines replace the cart, the held record is deleted and
            // the first row selected. Sign-offs reset, so later changes on recalled lines ask
            // again.
            if (lines.Count > 0)
            {
                if (MessageBox.Show(Lang.T("购物车还有 ") + lines.Count + Lang.T(" 行 (") + Util.Money(Total()) + Lang.T(")。\r\n\r\n先把它挂起, 再调出这张挂单吗?"),
                    Lang.T("调出挂单"), MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
                try { Hold.Save(lines, Lang.T("自动挂起(调出前)"), cashier.Id, cashier.Name); }
                catch (Exception ex)
                {
                    MessageBox.Show(Lang.T("自动挂起失败, 已取消调出: ") + ex.Message, Lang.T("挂账"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }
            List<Line> held;
            try { held = Hold.Load(r.Id); }
            catch (Exception ex) { Status(Lang.T("调出失败: ") + ex.Message); return; }
            lines.Clear();
            lines.AddRange(held);
            Hold.Delete(r.Id);
            ResetDiscAuth();
            pendingSelectRow = lines.Count > 0 ? 0 : -1;
            RefreshGrid();
            Sound.Note();
            Status(Lang.T("已调出挂单: ") + r.Fecha + " " + r.Memo + "  " + lines.Count + Lang.T(" 行"));
        }

        /// <summary>
        /// Queries the held count on each call and turns the label orange when at least one ticket
        /// is parked.
        /// </summary>
        void UpdateHoldLabel()
        {
            if (lblHoldCount == null) return;
            int n = Hold.Count();
            if (n <= 0)
            {
                lblHoldCount.Text = Lang.T("挂账: 无");
                lblHoldCount.ForeColor = Color.FromArgb(120, 132, 150);
                return;
            }
            lblHoldCount.Text = Lang.T("挂账: ") + n + Lang.T(" 单  (Ctrl+G 调出)");
            lblHoldCount.ForeColor = Color.FromArgb(200, 120, 20);
        }

        // F4 单据记录
        void OpenOrders()
        {
            // The orders form receives its admin level from the employee id that passed the gate,
            // not from isAdmin.
            int eid; string ename;
            if (!isAdmin && PermOk("Ordenes")) { eid = cashier.Id; ename = cashier.Name; }
            else if (!EnsureAdminAlways("Ordenes", out eid, out ename)) { txtScan.Focus(); return; }
            using (OrdersForm f = new OrdersForm(OrdersForm.IsAdminLevel(eid))) f.ShowDialog(this);
            txtScan.Focus();
        }

        void OpenTkQuery()
        {
            int eid; string ename;
            if (!isAdmin && PermOk("Ordenes")) { eid = cashier.Id; ename = cashier.Name; }
            else if (!EnsureAdminAlways("Ordenes", out eid, out ename)) { txtScan.Focus(); return; }
            using (TkQueryForm f = new TkQueryForm()) f.ShowDialog(this);
            txtScan.Focus();
        }

        // F6 价格查询
        void OpenPriceQuery(string seed)
        {
            // Seeded with the scan box text; opens without a permission check.
            using (PriceQueryForm f = new PriceQueryForm(seed)) f.ShowDialog(this);
        }
    }
}
