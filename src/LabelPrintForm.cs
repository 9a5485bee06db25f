/*
 * Provides a product label printing window built from three side-by-side panels. The left panel's
 * filters query products through LabelCore.Search into items. The middle grid lists those products
 * with check boxes. The right panel picks the label type, size, start slot, copies and printer,
 * and shows a preview. Preview and print both turn the checked rows into a queue through MakePlan,
 * so the preview follows the same layout as the printout. Printing runs a PrintDocument whose
 * PrintPage handler draws one page per call from shared fields and records in drawnItems which
 * products reached paper. Only then are those products saved as printed and the grid statuses
 * refreshed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Forms;
using System.Data.Odbc;

namespace FenlaLor
{
    // 价签打印 — 商品多选列表 + 筛选条件 + 预览 + A4 打印 + 留痕 (zcb_etiqueta_print)
    internal class LabelPrintForm : Form
    {
        // 自定义设计 (LabelDesign.All) —— 排在 cboTipo 四种预置类型之后
        private List<LabelDesign> designs = new List<LabelDesign>();
        /// <summary>
        /// Signed-in cashier; its Id is passed with each print record, and 0 is passed when it is
        /// null.
        /// </summary>
        private readonly Cashier admin;
        /// <summary>
        /// Result of the last search. Grid rows hold only display text, so Selected and
        /// ReloadStatus map each row back to its LpHit here by the aid in column 1.
        /// </summary>
        private List<LpHit> items = new List<LpHit>();

        // ---- 筛选 ----
        private DateTimePicker dp1, dp2;
        /// <summary>
        /// When checked, LoadData sends empty date bounds and both pickers are disabled; the
        /// pickers' own change handlers also skip the query while it is checked.
        /// </summary>
        private CheckBox chkNoDate;
        /// <summary>
        /// Applied only in FillGrid to the already loaded items, so toggling it redraws the grid
        /// without querying again.
        /// </summary>
        private CheckBox chkUnprinted;             // 隐藏本类型「已打」
        /// <summary>
        /// Item 0 is a plain string, not a PickItem, so selecting it gives the search an empty
        /// supplier id.
        /// </summary>
        private ComboBox cboProv;                  // 含「全部批发商」
        private ComboBox cboClase;                 // 产品类别
        private TextBox txtKey;
        private Label lblMsg;

        // ---- 列表 ----
        private DataGridView dgv;
        /// <summary>
        /// Shows visible rows against loaded rows; the two differ when printed rows are hidden.
        /// </summary>
        private Label lblCount;

        // ---- 打印设置 ----
        private ComboBox cboTipo;
        /// <summary>
        /// Entries are parallel to curSpecs, index for index; CurSpec relies on that.
        /// </summary>
        private ComboBox cboSize;
        /// <summary>
        /// Entry 0 stands for the system default; installed printers follow in the order
        /// Drawer.Installed returns them.
        /// </summary>
        private ComboBox cboPrinter;
        /// <summary>
        /// Zero-based first slot on the first page; beyond its own ceiling of 39, MakePlan clamps
        /// it to the spec's slots per page.
        /// </summary>
        private NumericUpDown numStart;
        private NumericUpDown numCopies;
        private PictureBox pic;
        private Label lblPvInfo;
        private Button btnPrint;
        /// <summary>
        /// Size specs for the current type, refilled by FillSizes whenever the type changes.
        /// </summary>
        private List<LpSpec> curSpecs = new List<LpSpec>();
        private LpSpec printSpec;                  // 正在打印的规格 (事件处理器用)
        /// <summary>
        /// Queue for the running print job, read by the PrintPage handler and then by the logging
        /// step; DoPreview builds its own local list, so previewing never touches this one.
        /// </summary>
        private List<LpHit> queue = new List<LpHit>();
        /// <summary>
        /// Zero-based page the next PrintPage call draws; reset to 0 before each print.
        /// </summary>
        private int curPage;
        /// <summary>
        /// Layout for the running print job, kept in a field because the PrintPage handler is
        /// called once per page.
        /// </summary>
        private LpPlan printPlan = new LpPlan();
        /// <summary>
        /// Pages actually drawn; DoPrint treats a job as printed, and logs it, only when this is
        /// above zero after Print returns.
        /// </summary>
        private int pagesDrawn;

        // drawnItems[aid] = 本次打印在纸上占的格数; 在纸上才算打印 — 打印框取消不留痕
        private readonly Dictionary<string, int> drawnItems = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Key under which WinGeom restores the window geometry in the constructor and saves it
        /// when the form closes.
        /// </summary>
        const string GeoKey = "win_label";
        /// <summary>
        /// Zero-based preview page; NextPreviewPage advances it, and DoPreview resets it to 0 when
        /// it falls past the plan's page count, e.g. after fewer rows are checked.
        /// </summary>
        private int pvPage;

        // 构建筛选侧 (含日期 / 批发商 / 关键词 等按钮)
        private Control BuildLeft()
        { var pL = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(247, 249, 252), Padding = new Padding(10, 8, 10, 8) };

          var t0 = new Label { Text = "筛选", Font = new Font("Microsoft YaHei", 13f, FontStyle.Bold), ForeColor = ZcbTheme.Primary };
          t0.SetBounds(10, 6, 240, 28); pL.Controls.Add(t0);

          var lb1 = new Label { Text = "起始修改日期" }; lb1.SetBounds(10, 38, 240, 22); pL.Controls.Add(lb1);
          dp1 = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd" };
          dp1.SetBounds(10, 60, 240, 28);
          // The date is set before the ValueChanged handler is attached, so no query runs while
          // building; the handler reads chkNoDate, which is created further down in this method.
          dp1.Value = DateTime.Today;
          dp1.ValueChanged += delegate { if (!chkNoDate.Checked) LoadData(); }; pL.Controls.Add(dp1);

          var lb2 = new Label { Text = "结束修改日期" }; lb2.SetBounds(10, 92, 240, 22); pL.Controls.Add(lb2);
          dp2 = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd" };
          dp2.SetBounds(10, 114, 240, 28);
          dp2.Value = DateTime.Today;
          dp2.ValueChanged += delegate { if (!chkNoDate.Checked) LoadData(); }; pL.Controls.Add(dp2);

          var bToday = new Button { Text = "今天改过的" };
          bToday.SetBounds(10, 148, 114, 30);
          // Clears the no-date box first so the dates apply; the pickers' own handlers may already
          // query on change, and the closing LoadData guarantees a query when nothing changed.
          bToday.Click += delegate { chkNoDate.Checked = false; dp1.Value = DateTime.Today; dp2.Value = DateTime.Today; LoadData(); }; pL.Controls.Add(bToday);
          var bWeek = new Button { Text = "近 7 天" };
          bWeek.SetBounds(130, 148, 120, 30);
          // Seven days including today: AddDays(-6) through today.
          bWeek.Click += delegate { chkNoDate.Checked = false; dp1.Value = DateTime.Today.AddDays(-6); dp2.Value = DateTime.Today; LoadData(); }; pL.Controls.Add(bWeek);
          chkNoDate = new CheckBox { Text = "不限日期 (显示全部)" };
          chkNoDate.SetBounds(10, 182, 240, 26);
          // Every toggle requeries, because the date bounds switch between the picker values and
          // empty.
          chkNoDate.CheckedChanged += delegate { dp1.Enabled = dp2.Enabled = !chkNoDate.Checked; LoadData(); }; pL.Controls.Add(chkNoDate);

          var lbP = new Label { Text = "批发商" }; lbP.SetBounds(10, 214, 240, 22); pL.Controls.Add(lbP);
          cboProv = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
          cboProv.SetBounds(10, 236, 240, 28);
          // Changing the supplier requeries at once, including when LoadProviders sets index 0
          // during startup.
          cboProv.SelectedIndexChanged += delegate { LoadData(); }; pL.Controls.Add(cboProv);

          var lbC = new Label { Text = "产品类别" }; lbC.SetBounds(10, 268, 240, 22); pL.Controls.Add(lbC);
          cboClase = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
          cboClase.SetBounds(10, 290, 240, 28);
          cboClase.SelectedIndexChanged += delegate { LoadData(); }; pL.Controls.Add(cboClase);

          var lbK = new Label { Text = "关键词 (货号/条码/名称)" };
          lbK.SetBounds(10, 322, 240, 22); pL.Controls.Add(lbK);
          txtKey = new TextBox(); txtKey.SetBounds(10, 344, 240, 28);
          // The keyword is applied only on Enter, the query button or F5; SuppressKeyPress keeps
          // the Enter from reaching the text box.
          txtKey.KeyDown += delegate(object s, KeyEventArgs e)
          { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; LoadData(); } }; pL.Controls.Add(txtKey);

          chkUnprinted = new CheckBox { Text = "仅显示未打印 (本类型)" };
          chkUnprinted.SetBounds(10, 378, 250, 26);
          chkUnprinted.CheckedChanged += delegate { FillGrid(); }; pL.Controls.Add(chkUnprinted);

          var bQ = new Button { Text = "查询 (F5)" };
          bQ.SetBounds(10, 410, 240, 38);
          bQ.BackColor = ZcbTheme.Primary; bQ.ForeColor = ZcbTheme.OnPrimary; bQ.FlatStyle = FlatStyle.Flat;
          bQ.Click += delegate { LoadData(); }; pL.Controls.Add(bQ);
          var bC = new Button { Text = "清空条件" };
          bC.SetBounds(10, 452, 240, 30);
          // Each assignment that changes a control fires that control's own handler, so clearing
          // can query more than once, while chkUnprinted only regrids; the final LoadData ensures
          // one query even when nothing changed.
          bC.Click += delegate
          { txtKey.Text = ""; cboProv.SelectedIndex = 0; cboClase.SelectedIndex = 0; chkNoDate.Checked = true; chkUnprinted.Checked = false; LoadData(); };
          pL.Controls.Add(bC);

          lblMsg = new Label { ForeColor = Color.FromArgb(120, 132, 150), Font = new Font("Microsoft YaHei", 10f) };
          // Tall multi-line area for query results, read errors and print results written by
          // LoadData, LoadProviders and DoPrint.
          lblMsg.SetBounds(10, 490, 250, 250); pL.Controls.Add(lblMsg);
            return pL;
        }

        // 构建列表侧 (checkbox + DataGridView + 操作按钮)
        private Control BuildMid()
        { var pM = new Panel { Dock = DockStyle.Fill, Padding = new Padding(6, 4, 6, 4) };

          // 列表操作: 全选 / 全不选 / 反选 + 改价记录查看
          var pOp = new Panel { Dock = DockStyle.Top, Height = 40 };
          var bAll = new Button { Text = "全选" }; bAll.SetBounds(0, 4, 76, 30);
          bAll.Click += delegate { SetAll(true); }; pOp.Controls.Add(bAll);
          var bNone = new Button { Text = "全不选" }; bNone.SetBounds(82, 4, 86, 30);
          bNone.Click += delegate { SetAll(false); }; pOp.Controls.Add(bNone);
          var bInv = new Button { Text = "反选" }; bInv.SetBounds(174, 4, 76, 30);
          bInv.Click += delegate { InvertAll(); }; pOp.Controls.Add(bInv);
          var bLog = new Button { Text = "改价记录" }; bLog.SetBounds(256, 4, 96, 30);
          bLog.Click += delegate { ShowPriceLog(); }; pOp.Controls.Add(bLog);
          lblCount = new Label { ForeColor = Color.FromArgb(90, 100, 115), TextAlign = ContentAlignment.MiddleLeft };
          lblCount.SetBounds(360, 6, 420, 26); pOp.Controls.Add(lblCount);

          dgv = new DataGridView();
          dgv.Dock = DockStyle.Fill; dgv.AllowUserToAddRows = false; dgv.RowHeadersVisible = false;
          dgv.AllowUserToResizeRows = false;
          dgv.Font = new Font("Microsoft YaHei", 11f);
          dgv.RowTemplate.Height = 34;
          dgv.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
          dgv.MultiSelect = false;
          dgv.AutoGenerateColumns = false;
          dgv.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;

          var cSel = new DataGridViewCheckBoxColumn();
          // The check column is read-only so it never enters edit mode; the CellMouseClick handler
          // below toggles it, and SetAll and InvertAll write its value directly.
          cSel.Name = "sel"; cSel.HeaderText = "选"; cSel.Width = 44; cSel.ReadOnly = true;
          dgv.Columns.Add(cSel);
          string[] hdr = { "货号", "条码", "名称", "类别", "零售价", "批发价", "促销价", "修改时间", "打印状态" };
          // Width 0 marks the name column, which fills the remaining space; the others are fixed
          // pixel widths.
          int[] wd = { 78, 96, 0, 110, 74, 74, 74, 132, 80 };
          for (int i = 0; i < hdr.Length; i++)
          { var c = new DataGridViewTextBoxColumn();
            // Text columns are named c1..c9 in header order; c9 is the print status cell restyled
            // by FillGrid and ReloadStatus, and index 1 (c1, the item code) is the aid used to
            // match rows to items.
            c.Name = "c" + (i + 1); c.HeaderText = hdr[i]; c.ReadOnly = true;
            if (wd[i] == 0) c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill; else c.Width = wd[i];
            // Indexes 4 to 6 are the three price columns, aligned right.
            if (i >= 4 && i <= 6) c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            dgv.Columns.Add(c); }
          dgv.Columns[0].HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
          // 点勾选列的单元格即切换这一行的勾选
          dgv.CellMouseClick += delegate (object s, DataGridViewCellMouseEventArgs e)
          {
              if (e.RowIndex < 0 || e.ColumnIndex != 0) return;        // 表头 / 非勾选列 跳过
              object cur = dgv.Rows[e.RowIndex].Cells[0].Value;
              // A bool is used as is; any other non-null value counts as checked only if its text
              // is "True", and null counts as unchecked. InvertAll, Selected and UpdateCount use
              // the same test.
              bool now = cur is bool ? (bool)cur : (cur != null && Convert.ToString(cur) == "True");
              // The column is read-only, so this click is the only toggle; setting Value raises
              // CellValueChanged at once.
              dgv.Rows[e.RowIndex].Cells[0].Value = !now;
              UpdateCount();
          };
          // Commits the current cell's edit at once so CellValueChanged fires without waiting for
          // the cell to lose focus.
          dgv.CurrentCellDirtyStateChanged += delegate
          { if (dgv.IsCurrentCellDirty) dgv.CommitEdit(DataGridViewDataErrorContexts.Commit); };
          dgv.CellValueChanged += delegate (object s, DataGridViewCellEventArgs e)
          { if (e.RowIndex >= 0 && e.ColumnIndex == 0) UpdateCount(); };
          pM.Controls.Add(dgv);
          // Added after the grid so that, in docking order, the top bar claims its 40 pixels first
          // and the grid fills the rest.
          pM.Controls.Add(pOp);
            return pM;
        }

        // 构建右侧打印 / 预览 区 (TableLayoutPanel)
        private Control BuildRight()
        { var tR = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 9, Padding = new Padding(8, 6, 8, 6) };
          tR.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 78));
          tR.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
          tR.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));   // 0 类型
          tR.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));   // 1 尺寸
          tR.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));   // 2 起始格
          tR.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));   // 3 份数
          tR.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));   // 4 打印机
          tR.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));   // 5 预览 标题
          tR.RowStyles.Add(new RowStyle(SizeType.Percent, 100));   // 6 预览 图 (撑满空的部分)
          tR.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));   // 7 打印 按钮
          tR.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));   // 8 状态 label

          cboTipo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
          // The four presets take indexes 0 to 3; Tipo maps them to type codes, and CurDesign
          // treats every index from 4 up as a custom design.
          cboTipo.Items.AddRange(new object[] { "普通价签", "批发价签", "促销价签", "阿根廷价签 (法规)" });
          try { designs = LabelDesign.All();
                // If loading custom designs throws, the error is swallowed and only the presets
                // are offered, with designs left as the empty list it started as.
                foreach (var d in designs) cboTipo.Items.Add("自定义: " + (d.Nombre.Length > 0 ? d.Nombre : "#" + d.Id)); } catch { }
          // Index 0 is set before the change handler is attached, so FillSizes cannot run before
          // cboSize exists.
          cboTipo.SelectedIndex = 0;
          // A type change reloads sizes, rebuilds the grid because printed status is kept per
          // type, and refreshes the preview.
          cboTipo.SelectedIndexChanged += delegate { FillSizes(); FillGrid(); DoPreview(); };
          tR.Controls.Add(MkLabel("类型"), 0, 0); tR.Controls.Add(cboTipo, 1, 0);

          cboSize = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
          cboSize.SelectedIndexChanged += delegate { DoPreview(); };
          tR.Controls.Add(MkLabel("尺寸"), 0, 1); tR.Controls.Add(cboSize, 1, 1);

          numStart = new NumericUpDown { Minimum = 0, Maximum = 39, Value = 0, Dock = DockStyle.Fill };
          numStart.ValueChanged += delegate { DoPreview(); };
          tR.Controls.Add(MkLabel("起始格"), 0, 2); tR.Controls.Add(numStart, 1, 2);

          // Copies per checked product, 1 to 200; MakePlan repeats each product this many times in
          // a row.
          numCopies = new NumericUpDown { Minimum = 1, Maximum = 200, Value = 1, Dock = DockStyle.Fill };
          numCopies.ValueChanged += delegate { DoPreview(); };
          tR.Controls.Add(MkLabel("份数"), 0, 3); tR.Controls.Add(numCopies, 1, 3);

          cboPrinter = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
          tR.Controls.Add(MkLabel("打印机"), 0, 4); tR.Controls.Add(cboPrinter, 1, 4);

          var lp = new Label { Text = "预览 (灰度)", Font = new Font("Microsoft YaHei", 11f, FontStyle.Bold), ForeColor = ZcbTheme.Primary, Dock = DockStyle.Fill };
          tR.Controls.Add(lp, 0, 5); tR.SetColumnSpan(lp, 2);
          // Zoom keeps the page's aspect ratio inside the cell; a click on the picture steps to
          // the next preview page.
          pic = new PictureBox(); pic.Dock = DockStyle.Fill; pic.SizeMode = PictureBoxSizeMode.Zoom;
          pic.BackColor = Color.White; pic.BorderStyle = BorderStyle.FixedSingle;
          pic.Click += delegate { NextPreviewPage(); };
          tR.Controls.Add(pic, 0, 6); tR.SetColumnSpan(pic, 2);

          var pBtn = new Panel { Dock = DockStyle.Fill };
          btnPrint = new Button { Text = "打印 (A4)" };
          btnPrint.SetBounds(0, 6, 150, 36);
          btnPrint.BackColor = ZcbTheme.Primary; btnPrint.ForeColor = ZcbTheme.OnPrimary; btnPrint.FlatStyle = FlatStyle.Flat;
          btnPrint.Click += delegate { DoPrint(); }; pBtn.Controls.Add(btnPrint);
          var bPv = new Button { Text = "预览" };
          bPv.SetBounds(158, 6, 76, 36);
          bPv.Click += delegate { DoPreview(); }; pBtn.Controls.Add(bPv);
          var bPg = new Button { Text = "翻页" };
          bPg.SetBounds(240, 6, 66, 36);
          bPg.Click += delegate { NextPreviewPage(); }; pBtn.Controls.Add(bPg);
          tR.Controls.Add(pBtn, 0, 7); tR.SetColumnSpan(pBtn, 2);

          lblPvInfo = new Label { Dock = DockStyle.Fill, ForeColor = Color.FromArgb(120, 132, 150), Font = new Font("Microsoft YaHei", 10f) };
          lblPvInfo.TextAlign = ContentAlignment.MiddleCenter;
          tR.Controls.Add(lblPvInfo, 0, 8); tR.SetColumnSpan(lblPvInfo, 2);

          // Filled here, once cboSize and cboPrinter exist; the first preview is drawn by LoadData
          // after the form is shown.
          FillPrinters();
          FillSizes(); return tR;
        }

        // 构建方法 ----------------------------------------------------------------
        // ============================================================
        public LabelPrintForm(Cashier c)
        {
            admin = c;
            Text = "标签打印中心 (A4)";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(1210, 770);
            MinimumSize = new Size(980, 600);
            Font = new Font("Microsoft YaHei", 11f);
            MinimizeBox = false;
            // Saved geometry is applied before the layout is built; the same key is saved again in
            // FormClosing.
            WinGeom.ApplyGeom(GeoKey, this);

            // ========== 1. 构建顶层 TableLayoutPanel ==========
            var layout = new TableLayoutPanel();
            layout.Dock = DockStyle.Fill;
            layout.ColumnCount = 3;
            layout.RowCount = 1;
            // 左侧筛选 272, 中间格栅 flex, 右侧 预览 340
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 272));    // 筛选
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));      // 格栅
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 340));    // 预览
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            Controls.Add(layout);

            // ========== 2. 左侧: 筛选 ==========
            var pL = BuildLeft();
            layout.Controls.Add(pL, 0, 0);

            // ========== 3. 中间: 格栅 DataGridView + 操作栏 ==========
            var pM = BuildMid();
            layout.Controls.Add(pM, 1, 0);

            // ========== 4. 右侧: tR ==========
            var tR = BuildRight();
            layout.Controls.Add(tR, 2, 0);

            // ========== 5. 键盘 + 事件 ==========
            KeyPreview = true;
            KeyDown += delegate (object s, KeyEventArgs e)
            { if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; Close(); }
              else if (e.KeyCode == Keys.F5) { e.SuppressKeyPress = true; LoadData(); } };
            FormClosing += delegate (object s, FormClosingEventArgs e) { WinGeom.Save(GeoKey, this); };
            // Lookup lists and the first query wait for Shown, so the window appears before any
            // database call; setting index 0 in LoadProviders and LoadClases can also fire
            // LoadData.
            Shown += delegate (object s, EventArgs e) { LoadProviders(); LoadClases(); LoadData(); };
            Fit.Enable(this);
        }

        private static Label MkLabel(string s)
        { return new Label { Text = s, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }; }

        /// <summary>
        /// Each row gives the id in r[0] and the name in r[1], null taken as empty and both
        /// trimmed; a blank name shows as "#" plus the id, so id 17 without a name shows #17. A
        /// read error goes to lblMsg while the rows returned are still listed.
        /// </summary>
        private void LoadProviders()
        { string err; var rs = LabelCore.Providers(out err);
          cboProv.Items.Clear();
          cboProv.Items.Add("全部批发商");
          foreach (var r in rs) { string id = (r[0] ?? "").Trim(); string nm = (r[1] ?? "").Trim(); cboProv.Items.Add(new PickItem(id, nm == "" ? "#" + id : nm)); }
          cboProv.SelectedIndex = 0;
          if (err != "") lblMsg.Text = "批发商读取失败: " + err; }

        /// <summary>
        /// Same as LoadProviders for product categories, except that a read error is not shown.
        /// </summary>
        private void LoadClases()
        { string err; var rs = LabelCore.Clases(out err);
          cboClase.Items.Clear();
          cboClase.Items.Add("全部类别");
          foreach (var r in rs) { string id = (r[0] ?? "").Trim(); string nm = (r[1] ?? "").Trim(); cboClase.Items.Add(new PickItem(id, nm == "" ? "#" + id : nm)); }
          cboClase.SelectedIndex = 0; 
        }

        /// <summary>
        /// Maps the type combo index to the type code used for specs and printed status; index 0
        /// and every custom design (index 4 and up) map to normal.
        /// </summary>
        private string Tipo()
        { if (cboTipo.SelectedIndex == 1) return "mayoreo";
          if (cboTipo.SelectedIndex == 2) return "oferta";
          if (cboTipo.SelectedIndex == 3) return "arg";
          return "normal"; }

        private void FillSizes()
        {
            curSpecs = LabelCore.Specs(Tipo());
            // The old size index is kept when the new type has enough specs, otherwise the first
            // is chosen; index 2 survives a switch to a type with 3 specs but becomes 0 with only
            // 2.
            int keep = cboSize.SelectedIndex;
            cboSize.Items.Clear();
            foreach (var sp in curSpecs) cboSize.Items.Add(sp.Name + "  (" + sp.Cols + "x" + sp.Rows + "=" + sp.PerPage + "/页)");
            cboSize.SelectedIndex = keep >= 0 && keep < curSpecs.Count ? keep : 0;
        }

        // 当前选中的自定义设计 —— 返回 null 表示四种预置之一
        private LabelDesign CurDesign()
        {
            // Custom designs follow the four presets, so combo index 4 is designs[0]; a preset
            // index gives a negative idx and so null.
            int idx = cboTipo.SelectedIndex - 4;
            if (idx < 0 || idx >= designs.Count) return null;
            return designs[idx];
        }

        private LpSpec CurSpec()
        { if (curSpecs == null || curSpecs.Count == 0) curSpecs = LabelCore.Specs(Tipo());
          int i = cboSize.SelectedIndex;
          if (i < 0 || i >= curSpecs.Count) i = 0;
          return curSpecs[i]; }

        private void FillPrinters()
        { cboPrinter.Items.Clear(); cboPrinter.Items.Add("(系统默认)");
          var names = Drawer.Installed(); foreach (var p in names) cboPrinter.Items.Add(p);
          // Saved and installed names both pass through Drawer.Norm before comparing; a match is
          // shifted by one for the default entry, and no match leaves the default selected.
          string want = Drawer.Norm(Db.IniGet("label_printer"));
          int idx = 0;
          if (want != "") for (int i = 0; i < names.Count; i++) if (Drawer.Norm(names[i]) == want) { idx = i + 1; break; }
          cboPrinter.SelectedIndex = idx; }

        /// <summary>
        /// Empty means the system default, for which DoPrint leaves the PrintDocument's printer
        /// unchanged.
        /// </summary>
        private string PrinterName()
        { if (cboPrinter.SelectedIndex <= 0) return ""; return Convert.ToString(cboPrinter.SelectedItem); }

        // ============================================================
        // 查询
        // ============================================================
        private void LoadData()
        { Cursor = Cursors.WaitCursor;
          string f1 = "", f2 = "";
          // Empty bounds mean no date filter; otherwise both days go as yyyy-MM-dd strings.
          if (!chkNoDate.Checked) { f1 = dp1.Value.ToString("yyyy-MM-dd"); f2 = dp2.Value.ToString("yyyy-MM-dd"); }
          string prov = "";
          var pk = cboProv.SelectedItem as PickItem;
          if (pk != null) prov = pk.Id;
          string clas = "";
          var ck = cboClase.SelectedItem as PickItem;
          if (ck != null) clas = ck.Id;
          string err;
          // Replaces items entirely; the grid is rebuilt right after, even on error, so old rows
          // never stay under a new message.
          items = LabelCore.Search(f1, f2, prov, clas, txtKey.Text, out err);
          Cursor = Cursors.Default;
          FillGrid();
          if (err != "") { lblMsg.Text = "查询失败: " + err; lblMsg.ForeColor = Color.FromArgb(192, 57, 43); return; }
          if (items.Count == 0)
          { lblMsg.Text = chkNoDate.Checked ? "没有符合条件的商品。" :
                "该修改日期范围内没有商品。\n\n说明: 「修改日期」= articulo.FechaModificado,\n只有**改过价的商品**才会有值 (改价即自动写入)。\n没改过的货查不到 —— 请放宽日期, 或勾选\n「不限日期」后按批发商/类别/关键词查。";
            lblMsg.ForeColor = Color.FromArgb(192, 57, 43); }
          else { lblMsg.Text = "共 " + items.Count + " 个商品" + (items.Count >= 500 ? "\n(只取前 500 个, 请细化条件)" : "")
                + "\n已打(本类型): " + CountPrinted() + " / " + items.Count + "\n\n打印后自动记入 zcb_etiqueta_print;\n改价后自动回到「未打」。";
                 lblMsg.ForeColor = Color.FromArgb(120, 132, 150); }
          // 数据一行没有也要刷一次预览, 否则画面一直停在上一个查询的结果上, 看起来像没按查询
          DoPreview(); }

        /// <summary>
        /// Counts loaded items already printed for the current type, whether or not they are
        /// visible in the grid.
        /// </summary>
        private int CountPrinted()
        { int n = 0; string tp = Tipo(); foreach (var h in items) if (h.IsPrinted(tp)) n++; return n; }

        // ------------------------------------------------------------
        // 列表
        // ------------------------------------------------------------
        private void FillGrid()
        { string tp = Tipo();
          // Rows hidden here are not in the grid at all, so they can be neither checked nor
          // printed.
          bool hideDone = chkUnprinted != null && chkUnprinted.Checked;
          dgv.Rows.Clear();
          int shown = 0;
          foreach (var h in items)
          { bool done = h.IsPrinted(tp);
            if (hideDone && done) continue;
            string mod = h.FechaMod == "" ? "-" : h.FechaMod;
            // Keeps at most 16 characters, so a yyyy-MM-dd HH:mm:ss stamp shows down to the
            // minute.
            if (mod.Length > 16) mod = mod.Substring(0, 16);
            // Every row starts checked; values fill sel and c1..c9 in column order, with prices in
            // "0.##" so 12.50 shows as 12.5 and 3 as 3.
            dgv.Rows.Add(true, h.Aid, h.Bar, h.Name, h.ClaseName,
                h.PD.ToString("0.##"), h.PM.ToString("0.##"), h.PO.ToString("0.##"),
                mod, done ? "已打" : "未打");
            int ri = dgv.Rows.Count - 1;
            // Green marks printed and red not printed; printed also gets a bold font.
            dgv.Rows[ri].Cells["c9"].Style.ForeColor = done ? Color.FromArgb(30, 126, 70) : Color.FromArgb(192, 57, 43);
            if (done) dgv.Rows[ri].Cells["c9"].Style.Font = new Font("Microsoft YaHei", 11f, FontStyle.Bold);
            shown++; }
          lblCount.Text = "显示 " + shown + " / 共 " + items.Count + " 个   (勾选的产品才会打)";
          // Rebuilding resets every check to true, so the print button count is refreshed here.
          UpdateCount(); }

        private void SetAll(bool on)
        { foreach (DataGridViewRow r in dgv.Rows) r.Cells[0].Value = on; UpdateCount(); }

        private void InvertAll()
        { foreach (DataGridViewRow r in dgv.Rows)
          { object v = r.Cells[0].Value; bool on = v is bool ? (bool)v : (v != null && Convert.ToString(v) == "True");
            r.Cells[0].Value = !on; } UpdateCount(); }

        /// <summary>
        /// Returns the LpHit of each checked grid row in grid order; a row whose aid is not in
        /// items is dropped, and two rows with the same aid both yield that aid's first hit.
        /// </summary>
        private List<LpHit> Selected()
        { var sel = new List<LpHit>();
          // 按 aid (不分大小写) 建索引, 同一 aid 取第一条
          var byAid = new Dictionary<string, LpHit>(StringComparer.OrdinalIgnoreCase);
          foreach (var h in items) if (!byAid.ContainsKey(h.Aid)) byAid[h.Aid] = h;
          foreach (DataGridViewRow r in dgv.Rows)
          { object v = r.Cells[0].Value;
            bool on = v is bool ? (bool)v : (v != null && Convert.ToString(v) == "True");
            if (!on) continue;
            string aid = Convert.ToString(r.Cells[1].Value);
            LpHit h; if (byAid.TryGetValue(aid, out h)) sel.Add(h); }
          return sel; }

        /// <summary>
        /// Shows the number of checked rows on the print button; with none checked the button shows
        /// its plain caption.
        /// </summary>
        private void UpdateCount()
        { int n = 0;
          foreach (DataGridViewRow r in dgv.Rows)
          { object v = r.Cells["sel"].Value;
            bool on = v is bool ? (bool)v : (v != null && Convert.ToString(v) == "True");
            if (on) n++; }
          btnPrint.Text = n > 0 ? "打印 (A4)  " + n + " 项" : "打印 (A4)"; }

        // 选中一个商品 -> 查看它的改价记录 (改前 / 改后 / 员工 / 来源 / 时间)
        private void ShowPriceLog()
        { if (dgv.CurrentRow == null) { MessageBox.Show(this, "请先选中一个商品。", "改价记录", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
          string aid = Convert.ToString(dgv.CurrentRow.Cells[1].Value);
          string nm = Convert.ToString(dgv.CurrentRow.Cells[3].Value);
          string err;
          // Each returned row supplies six values, placed in the field, before, after, employee,
          // source and time columns.
          var rs = LabelCore.PriceLog(aid, out err);
          // The dialog is disposed when the using block ends after ShowDialog returns.
          using (var f = new Form())
          { f.Text = "改价记录  " + aid + "  " + nm;
            f.StartPosition = FormStartPosition.CenterParent; f.ClientSize = new Size(820, 460);
            f.Font = new Font("Microsoft YaHei", 11f); f.MinimizeBox = false;
            var g = new DataGridView();
            g.SetBounds(10, 10, 800, 400);
            g.AllowUserToAddRows = false; g.RowHeadersVisible = false; g.ReadOnly = true; g.MultiSelect = false;
            g.Font = new Font("Microsoft YaHei", 11f);
            g.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            g.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            g.Columns.Add("c", "字段"); g.Columns[0].FillWeight = 100;
            g.Columns.Add("a", "改前"); g.Columns[1].FillWeight = 90;
            g.Columns.Add("b", "改后"); g.Columns[2].FillWeight = 90;
            g.Columns.Add("e", "员工"); g.Columns[3].FillWeight = 60;
            g.Columns.Add("f", "来源"); g.Columns[4].FillWeight = 70;
            g.Columns.Add("t", "时间"); g.Columns[5].FillWeight = 130;
            foreach (var r in rs) g.Rows.Add(r[0], r[1], r[2], r[3], r[4], r[5]);
            f.Controls.Add(g);
            var lb = new Label { ForeColor = Color.FromArgb(120, 132, 150) };
            lb.SetBounds(10, 414, 800, 40);
            lb.TextAlign = ContentAlignment.MiddleCenter;
            // Shows the read error if any, otherwise an empty-log note or the row count.
            lb.Text = err != "" ? "读取失败: " + err : (rs.Count == 0 ? "没有改价记录 (hiperpos_precio_log)" : "共 " + rs.Count + " 条 (最近 50)");
            f.Controls.Add(lb);
            f.KeyPreview = true;
            f.KeyDown += delegate (object s, KeyEventArgs e) { if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; f.Close(); } };
            Fit.Enable(f);
            f.ShowDialog(this); } }

        // ============================================================
        // 预览 / 打印
        // ============================================================
        private void NextPreviewPage()
        { LpPlan pl = BuildPlanForPreview(); if (pl.Pages <= 1) return;
          pvPage = (pvPage + 1) % pl.Pages; DoPreview(); }

        // 预览和打印统一走这一份排版计划
        private static LpPlan MakePlan(List<LpHit> sel, int perPage, int startSlot, int copies, List<LpHit> queue)
        { queue.Clear();
          foreach (var h in sel) for (int i = 0; i < copies; i++) queue.Add(h);
          return new LpPlan { PerPage = perPage, StartSlot = Math.Max(0, Math.Min(startSlot, perPage - 1)), Total = queue.Count }; }

        /// <summary>
        /// Uses a throwaway queue; only the plan's counts are needed here.
        /// </summary>
        private LpPlan BuildPlanForPreview()
        { var sel = Selected();
          LpSpec sp = CurSpec();
          var q = new List<LpHit>();
          return MakePlan(sel, sp.PerPage, (int)numStart.Value, (int)numCopies.Value, q); }

        private void DoPreview()
        {
            try
            { LabelCore.Active = CurDesign();
              LpSpec sp = CurSpec(); var sel = Selected();
              var queue = new List<LpHit>();
              LpPlan pl = MakePlan(sel, sp.PerPage, (int)numStart.Value, (int)numCopies.Value, queue);
              // Falls back to the first page when checks or settings reduced the page count.
              if (pvPage >= pl.Pages) pvPage = 0;
              var bmp = LabelCore.Preview(sp, pl, queue, pvPage, 470);
              // The old bitmap is disposed only after the new one is assigned, so the picture box
              // never shows a disposed image.
              var old = pic.Image; pic.Image = bmp; if (old != null) try { old.Dispose(); } catch { }
              // The page number shows 0 when the plan has no pages.
              lblPvInfo.Text = "第 " + (pl.Pages <= 0 ? 0 : pvPage + 1) + " / " + pl.Pages + " 页   "
                  + pl.Total + " 份   " + sp.Cod + " " + sp.Formato + "mm   "
                  + sp.Cols + "x" + sp.Rows + "=" + sp.PerPage + "/页"
                  + (pl.StartSlot > 0 ? "   起始格 " + pl.StartSlot : "");
            }
            catch (Exception ex) { lblPvInfo.Text = "预览失败: " + ex.Message; }
        }

        private void DoPrint()
        {
            LabelCore.Active = CurDesign();
            LpSpec sp = CurSpec(); var sel = Selected();
            if (sel.Count == 0) { MessageBox.Show(this, "请先勾选要打印的商品。", "标签打印", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            int copies = (int)numCopies.Value;
            // Multiplied as long so selection size times copies cannot overflow int; above 4000
            // labels the user must confirm.
            long total = (long)sel.Count * copies;
            if (total > 4000 && MessageBox.Show(this, "将打印 " + total + " 份标签, 数量较大, 继续?", "标签打印", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

            // Queue, plan and printSpec go into fields because the PrintPage handler reads them
            // across calls; the counters and drawnItems are reset so nothing from an earlier job
            // is logged.
            queue = new List<LpHit>();
            printPlan = MakePlan(sel, sp.PerPage, (int)numStart.Value, copies, queue);
            printSpec = sp; curPage = 0; pagesDrawn = 0; drawnItems.Clear();

            var doc = new PrintDocument();
            string pn = PrinterName();
            // An empty or rejected printer name leaves the PrintDocument on the system default.
            if (pn != "") try { doc.PrinterSettings.PrinterName = pn; } catch { }
            // Zero margins are requested, and OriginAtMargins false puts the drawing origin at the
            // top-left of the printable page rather than at the margins.
            try { doc.DefaultPageSettings.Margins = new System.Drawing.Printing.Margins(0, 0, 0, 0); } catch { }
            doc.OriginAtMargins = false;
            doc.DocumentName = "价签 " + sp.Cod + " " + sp.Formato;
            // The page count is fixed before printing and decides HasMorePages in the handler.
            int pages = printPlan.Pages;
            doc.PrintPage += delegate (object s, PrintPageEventArgs e)
            {
                // Starts as A4, 827 x 1169 hundredths of an inch; the paper size from the page
                // settings, or else the page bounds, replaces it when its width exceeds 100, and
                // an exception keeps what was set.
                float pw = 827f, ph = 1169f;   // A4 (百分之一英寸)
                try
                { if (e.PageSettings != null && e.PageSettings.PaperSize != null && e.PageSettings.PaperSize.Width > 100)
                  { pw = e.PageSettings.PaperSize.Width; ph = e.PageSettings.PaperSize.Height; }
                  else if (e.PageBounds.Width > 100) { pw = e.PageBounds.Width; ph = e.PageBounds.Height; }
                } catch { }

                // Runs once per printed page. It counts only the queue entries whose page is the
                // one just drawn, so drawnItems reflects what actually reached paper. If the print
                // dialog is cancelled, the handler never runs and nothing is logged.
                // Mono's PostScript printing draws text in points while shapes follow the page
                // unit; in points scaled to 1/100 inch both agree.
                if (Type.GetType("Mono.Runtime") != null) { e.Graphics.PageUnit = GraphicsUnit.Point; e.Graphics.ScaleTransform(0.72f, 0.72f); }
                // Draws page curPage of the shared plan and queue at the paper size found above.
                LabelCore.DrawPage(e.Graphics, printSpec, printPlan, queue, curPage, pw, ph, true, false);
                pagesDrawn++;
                // 在纸上才算打印 — 打印框取消就不会有任何一条进 drawnItems
                for (int ix = 0; ix < printPlan.Total; ix++)
                    if (printPlan.PageOf(ix) == curPage)
                    { string aid = queue[ix].Aid;
                      int n; drawnItems[aid] = drawnItems.TryGetValue(aid, out n) ? n + 1 : 1; }
                // The job goes on until curPage reaches the page count fixed before printing.
                curPage++;
                e.HasMorePages = (curPage < pages);
            };

            // ---------- 打印 ----------
            bool done = false;
            // Print returns after the page handlers have run; done needs at least one drawn page,
            // so a failed job or one that drew nothing is not logged.
            try { doc.Print(); if (pagesDrawn > 0) done = true; }
            catch (Exception ex) { MessageBox.Show(this, "打印失败: " + ex.Message, "标签打印", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            finally { try { doc.Dispose(); } catch { } }
            if (!done) return;
            // ---------- 留痕 ----------
            // 已打印的商品去重后写入
            var priced = new List<LpHit>();
            // Keeps one entry per aid, compared ignoring case and in queue order, for each product
            // with at least one slot on a drawn page.
            foreach (var h in queue) if (drawnItems.ContainsKey(h.Aid) && !HasAid(priced, h.Aid)) priced.Add(h);
            string saveErr;
            // Saves the printed products with the spec's type and format and the copies setting; a
            // save error is only reported.
            LabelCore.SavePrinted(priced, printSpec.Tipo, printSpec.Formato, copies, (admin == null ? 0 : admin.Id), out saveErr);
            // 记住打印机
            try { string pn2 = PrinterName(); if (pn2 != "" && Drawer.Norm(pn2) != Drawer.Norm(Db.IniGet("label_printer"))) { Db.LoadConfig(); Db.IniSet("label_printer", pn2); } } catch { }
            // A save error replaces the success message, although the labels did print.
            if (saveErr != "") lblMsg.Text = "打印成功, 但留痕写入失败: " + saveErr;
            else lblMsg.Text = "已打印 " + pagesDrawn + " 页 / " + queue.Count + " 份, " + priced.Count + " 个商品"
                + (Program.DryRun ? " (演练, 未写库)" : "");
            // Refreshes status cells from drawnItems locally instead of querying again.
            ReloadStatus(); }

        /// <summary>
        /// Linear case-insensitive search, matching the comparer that drawnItems uses.
        /// </summary>
        private static bool HasAid(List<LpHit> l, string aid)
        { foreach (var h in l) if (string.Equals(h.Aid, aid, StringComparison.OrdinalIgnoreCase)) return true; return false; }

        // 打印完把表里所有行按新状态刷一遍 (同一商品可能被多选)
        private void ReloadStatus()
        { string tp = Tipo();
          var byAid = new Dictionary<string, LpHit>(StringComparer.OrdinalIgnoreCase);
          foreach (var h in items)
          { if (drawnItems.ContainsKey(h.Aid)) h.PrintedAt[tp] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            if (!byAid.ContainsKey(h.Aid)) byAid[h.Aid] = h; }
          foreach (DataGridViewRow r in dgv.Rows)
          { string aid = Convert.ToString(r.Cells[1].Value); LpHit h; if (!byAid.TryGetValue(aid, out h)) continue;
            bool done = h.IsPrinted(tp);
            r.Cells["c9"].Value = done ? "已打" : "未打";
            r.Cells["c9"].Style.ForeColor = done ? Color.FromArgb(30, 126, 70) : Color.FromArgb(192, 57, 43); } }

        /// <summary>
        /// Combo entry holding a database id; ToString supplies the shown text, and LoadData reads
        /// Id back through SelectedItem.
        /// </summary>
        private class PickItem
        { public readonly string Id; public readonly string Text;
          public PickItem(string id, string t) { Id = id; Text = t; }
          public override string ToString() { return Text; } }

    }
}
