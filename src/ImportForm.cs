/*
 * Imports product rows from a CSV or xlsx sheet, or from an order returned by JdOrderForm, into
 * the articulo and stock tables. Pick/LoadFile (or JdImport) fill data, AutoMap or the user choose
 * which column feeds each of the 15 fields in maps, and ApplyPrices can optionally recompute
 * retail and wholesale prices from cost. PreviewImport then classifies every row against the
 * database into conflict, price-change, unchanged and new grids. ConfirmImport writes only the
 * checked rows. PreviewImport saves the mapping in pendMap and fills the parallel pending lists
 * that each grid row points into through its Tag, so every confirm needs a fresh preview first.
 * Updated items leave their previous values in oldData, which RecordImport stores together with
 * the new item ids and any purchase document number.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace FenlaLor
{
    // =============================================================
    // 商品 Excel/CSV 导入: 读表格 → 选工作表 → 手动映射每一列对应哪个字段
    // → 按货号/条码匹配数据库里的商品(改成新进价/售价/批发价/起批量) → 填实际库存
    // → 每次导入进历史, 可恢复改前数据。
    // =============================================================
    class ImportForm : Form
    {
        /// <summary>
        /// The cashier running the import. Its Id and Name go into every price audit entry, and its
        /// Id becomes the purchase document's OperadorID.
        /// </summary>
        readonly Cashier admin;
        ComboBox cboSheet; DataGridView dgv; DataGridView dgvOld;
        Label lblMsg, lblFile; TextBox txtPath;
        ComboBox cboFilter;   // 预览的筛选下拉
        ComboBox cboProv;
        ComboBox cboStockMode;   // 库存方式: "add"=添加库存(默认) / "sub"=减少库存
        bool provFiltering;      // cboProv 文本变化时的防递归标志
        /// <summary>
        /// Column index for each field, saved by PreviewImport (-1 means the field is not
        /// imported). ConfirmImport, ShowOldCompare and ExtractImgs read this saved copy, not the
        /// combo boxes, so a mapping change made after a preview has no effect until the preview is
        /// run again.
        /// </summary>
        int[] pendMap;
        /// <summary>
        /// Rows accepted by the last preview, in grid order (conflicts, changes, unchanged, new).
        /// pendingFound, pendingChecked and pendingLine use the same index, and each result-grid
        /// row keeps that index in its Tag.
        /// </summary>
        List<string[]> pending = new List<string[]>();
        /// <summary>
        /// For each pending row, the existing ArticuloID it matched, or an empty string when
        /// confirming it will create a new item.
        /// </summary>
        List<string> pendingFound = new List<string>();
        bool cmpSync;          // 两个对比表选行同步防递归
        List<bool> pendingChecked = new List<bool>();  // 勾选入库 (与 pending 平行)
        List<string> pendingLine = new List<string>(); // 每行在文件里的行号 (与 pending 平行)
        int pendSkip;     // 预览时跳过的空行数
        int pendImg;      // 预览时能匹配到图片的个数
        Button btnConfirm;
        TabControl tabMain;   // 预览 / 冲突 / 变价 / 新建 / 可导入 / 失败 六个分页
        TabPage tpFail;       // 导入失败页
        DataGridView dgvBad, dgvChg, dgvNew, dgvGood;   // 冲突 / 变价 / 新建 / 干净 四个表
        DataGridView dgvFail;   // 导入失败的行(原因写清楚)
        Button btnExpBad, btnExpChg;
        ComboBox cbRound;
        /// <summary>
        /// One combo per TLBL field. Item 0 means "not imported" and item c+1 means sheet column c,
        /// which is why every reader subtracts 1.
        /// </summary>
        ComboBox[] maps = new ComboBox[TLBL.Length];      // 每个字段取哪一列
        Dictionary<string, string> imgMap = new Dictionary<string, string>();   // 图片名(大写) → 提取出的本地文件
        /// <summary>
        /// UpdateOne appends one entry per updated item in the form aid|nine previous field
        /// values|previous stock; it is cleared at the start of each ConfirmImport and saved by
        /// RecordImport.
        /// </summary>
        StringBuilder oldData = new StringBuilder();      // 改前数据(撤销用)

        /// <summary>
        /// The position of each label is the field number used by maps, pendMap and the fixed
        /// indices in the rest of the class: 0 barcode, 1 code, 2 Spanish name, 3 Chinese name, 4
        /// class, 5 supplier, 6 quantity, 7 cost, 8 retail, 9 wholesale, 10 member, 11 online, 12
        /// CantidadPorUnidad, 13 CantidadPorUnidad2, 14 image.
        /// </summary>
        static readonly string[] TLBL = new string[] { "条码 CodigoBarra", "货号 ArticuloID", "西文名称 NombreES", "中文名称 NombreCN", "产品分类 ClaseID", "供应商 EmpresaID", "进货数量 stock", "进货价 PrecioCoste", "零售价 PrecioDetalle", "批发价 PrecioMayor", "会员价 PrecioSocio", "网络价 PrecioInternet", "起批量 CantidadPorUnidad", "箱价 CANT.CAJA", "图片 Imagen" };   // 15 个字段, 全都可选
        /// <summary>
        /// Database column names for the first 14 fields, in the same order as TLBL.
        /// </summary>
        static readonly string[] TKEY = new string[] { "CodigoBarra", "ArticuloID", "NombreES", "NombreCN", "ClaseID", "EmpresaID", "stock", "PrecioCoste", "PrecioDetalle", "PrecioMayor", "PrecioSocio", "PrecioInternet", "CantidadPorUnidad", "CantidadPorUnidad2" };

        /// <summary>
        /// Builds the whole window in code: file and sheet pickers, supplier, stock mode, date and
        /// purchase-document options, the 15 mapping combos, the pricing controls and a six-page
        /// result tab control. Everything below the mapping block is placed relative to y, the row
        /// where the mapping layout ends.
        /// </summary>
        public ImportForm(Cashier a)
        {
            admin = a;
            HipTables.Ensure();   // 进货/上货设置表也补上
            Text = "\u5546\u54c1\u5bfc\u5165";   // 商品导入
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(1300, 900);
            Font = new Font("Microsoft YaHei", 11.5f, FontStyle.Bold);
            MinimizeBox = false;

            // ---- 顶部: 选文件 / 选工作表 ----
            Label l0 = new Label { Text = "文件:", Bounds = new Rectangle(14, 14, 50, 26) }; Controls.Add(l0);
            txtPath = new TextBox { ReadOnly = true, Bounds = new Rectangle(64, 12, 556, 28) }; Controls.Add(txtPath);
            Button bPick = new Button { Text = "选择 Excel/CSV...", Bounds = new Rectangle(626, 12, 140, 28) };
            bPick.Click += (s, e) => Pick(); Controls.Add(bPick);
            Button bRe = new Button { Text = "刷新", Bounds = new Rectangle(772, 12, 62, 28) };
            // Refresh rereads the current path, so edits saved to the file after loading are
            // picked up. It does nothing beyond a message when no file has been chosen.
            bRe.Click += (s, e) => { if (path == "") { lblMsg.Text = "请先选择文件"; return; } LoadFile(); }; Controls.Add(bRe);
            Label l1 = new Label { Text = "工作表:", Bounds = new Rectangle(840, 14, 60, 26) }; Controls.Add(l1);
            cboSheet = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Bounds = new Rectangle(900, 12, 74, 28) };
            // Changing the sheet rereads data for that sheet through ReloadSheet, which rebuilds
            // the preview grid and resets every mapping combo.
            cboSheet.SelectedIndexChanged += (s, e) => ReloadSheet(); Controls.Add(cboSheet);

            // ---- 供应商 / 库存方式 ----
            Label l3g = new Label { Text = "列映射 (选\"不导入\"= 不写该字段):", Bounds = new Rectangle(14, 48, 320, 24), ForeColor = Color.FromArgb(91, 102, 118) }; Controls.Add(l3g);
            Label l3 = new Label { Text = "供应商 *:", Bounds = new Rectangle(360, 48, 100, 24), ForeColor = Color.FromArgb(91, 102, 118) }; Controls.Add(l3);
            // DropDown style allows free text. Built-in autocomplete is off because ProvFilter
            // filters the list itself on each keystroke.
            cboProv = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown, AutoCompleteMode = AutoCompleteMode.None, Bounds = new Rectangle(462, 46, 220, 26), Font = new Font("Microsoft YaHei", 11f, FontStyle.Bold) };
            cboProv.TextUpdate += (s, e) => { ProvFilter(); cboProv.DroppedDown = true; };  // 打字联想
            cboProv.Validated += (s, e) => ProvResolve();                                    // 离开时, 唯一命中就选中
            // Enter resolves the typed text at once; SuppressKeyPress keeps the key from going on
            // to the form.
            cboProv.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; ProvResolve(); } };
            Controls.Add(cboProv);
            // FillProv has to run after cboProv exists, because it fills the combo and selects the
            // "unspecified" entry.
            FillProv();
            Label l4 = new Label { Text = "库存方式:", Bounds = new Rectangle(700, 48, 70, 24), ForeColor = Color.FromArgb(91, 102, 118) }; Controls.Add(l4);
            cboStockMode = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Bounds = new Rectangle(772, 46, 160, 26), Font = new Font("Microsoft YaHei", 11f, FontStyle.Bold) };
            cboStockMode.Items.Add(new ComboItem("add", "添加库存 (默认)"));
            cboStockMode.Items.Add(new ComboItem("sub", "减少库存"));
            // Index 0 ("add") is the default, and StockMode also falls back to "add" when nothing
            // is selected.
            cboStockMode.SelectedIndex = 0; Controls.Add(cboStockMode);
            Label l5 = new Label { Text = "进货日期:", Bounds = new Rectangle(944, 48, 80, 24), ForeColor = Color.FromArgb(91, 102, 118) }; Controls.Add(l5);
            dtpFecha = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd", Bounds = new Rectangle(1024, 46, 120, 26), Font = new Font("Microsoft YaHei", 11f, FontStyle.Bold) };
            dtpFecha.Value = DateTime.Now; Controls.Add(dtpFecha);
            chkDoc = new CheckBox { Text = "生成进货单", Checked = true, Bounds = new Rectangle(1152, 46, 130, 28), Font = new Font("Microsoft YaHei", 10.5f, FontStyle.Bold) }; Controls.Add(chkDoc);

            // ---- 列映射 ----
            int x = 14, y = 74;
            // x moves by 250 and wraps once it passes 800, so the fields sit four to a row at x =
            // 14, 264, 514, 764. With 15 fields the last row starts at y = 74 + 3 × 30 = 164, and
            // every control below is offset from that y.
            for (int i = 0; i < TLBL.Length; i++)
            {
                Label l = new Label { Text = TLBL[i], Bounds = new Rectangle(x, y, 145, 24), Font = new Font("Microsoft YaHei", 10.5f, FontStyle.Bold) }; Controls.Add(l);
                maps[i] = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Microsoft YaHei", 10.5f), Bounds = new Rectangle(x + 146, y, 90, 24) }; Controls.Add(maps[i]);
                x += 250; if (x > 800) { x = 14; y += 30; }
            }
            // 统一批发价 / 起批量
            chkMayoreo = new CheckBox { Text = "统一设置批发价(起批量)", Checked = true,
                Bounds = new Rectangle(986, y + 30, 206, 32), Font = new Font("Microsoft YaHei", 10.5f, FontStyle.Bold) };
            Controls.Add(chkMayoreo);
            numMayoreo = new NumericUpDown { Minimum = 1, Maximum = 9999, Value = 6,
                Bounds = new Rectangle(1196, y + 32, 62, 28), Font = new Font("Microsoft YaHei", 11.5f, FontStyle.Bold), TextAlign = HorizontalAlignment.Center };
            Controls.Add(numMayoreo);
            Label lMduom = new Label { Text = "个", Bounds = new Rectangle(1260, y + 34, 28, 24),
                Font = new Font("Microsoft YaHei", 10.5f, FontStyle.Bold) };
            Controls.Add(lMduom);
            // 预处理: 与库内商品对比, 生成预览
            Button bPrice = new Button { Text = "预处理",
                Bounds = new Rectangle(14, y + 30, 140, 34), BackColor = Color.FromArgb(30, 126, 70), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            // PreviewImport only reads the database; nothing is written until the confirm button
            // is used.
            bPrice.Click += (s, e) => PreviewImport(); Controls.Add(bPrice);
            // 导入商品图片
            Button bImgPick = new Button { Text = "导入商品图片...",
                Bounds = new Rectangle(306, y + 30, 150, 34), BackColor = ZcbTheme.Primary, ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            bImgPick.Click += (s, e) => { using (ImgImportForm f = new ImgImportForm(admin)) f.ShowDialog(this); }; Controls.Add(bImgPick);
            // 导入记录(可撤销)
            Button bHist = new Button { Text = "导入记录",
                Bounds = new Rectangle(462, y + 30, 120, 34), BackColor = Color.FromArgb(120, 132, 150), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            bHist.Click += (s, e) => { using (ImportLogForm f = new ImportLogForm()) f.ShowDialog(this); }; Controls.Add(bHist);
            // ---- 从筋斗云取订单 ----
            Button bJd = new Button { Text = "筋斗云订单...", Bounds = new Rectangle(982, 12, 158, 28), BackColor = Color.FromArgb(0, 110, 190), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            bJd.Click += (s, e) => JdImport(); Controls.Add(bJd);

            // ---- 零售/批发价重算 ----
            //      按「成本 × (1 + 利润%)」算, 覆盖已取到各行的零售/批发价
            Label lSetP = new Label { Text = "统一设置价格:   零售利润%", Bounds = new Rectangle(14, y + 80, 236, 26),
                Font = new Font("Microsoft YaHei", 10.5f, FontStyle.Bold) }; Controls.Add(lSetP);
            // Retail margin percent read by MarginVal; the default of 100 sets retail to twice the
            // cost before rounding.
            tbMargin = new TextBox { Bounds = new Rectangle(252, y + 76, 62, 30), Text = "100", TextAlign = HorizontalAlignment.Center,
                Font = new Font("Microsoft YaHei", 12f, FontStyle.Bold) }; Controls.Add(tbMargin);
            Label lp1 = new Label { Text = "%", Bounds = new Rectangle(316, y + 80, 20, 24),
                Font = new Font("Microsoft YaHei", 10.5f, FontStyle.Bold) }; Controls.Add(lp1);
            Label lp2 = new Label { Text = "批发利润%", Bounds = new Rectangle(342, y + 80, 92, 24),
                Font = new Font("Microsoft YaHei", 10.5f, FontStyle.Bold) }; Controls.Add(lp2);
            // Wholesale margin percent read by MarginMayVal; the default of 60 gives cost × 1.6
            // before rounding.
            tbMarginM = new TextBox { Bounds = new Rectangle(436, y + 76, 62, 30), Text = "60", TextAlign = HorizontalAlignment.Center,
                Font = new Font("Microsoft YaHei", 12f, FontStyle.Bold) }; Controls.Add(tbMarginM);
            Label lp3 = new Label { Text = "%", Bounds = new Rectangle(500, y + 80, 20, 24),
                Font = new Font("Microsoft YaHei", 10.5f, FontStyle.Bold) }; Controls.Add(lp3);
            // 凑整选项
            Label l4b = new Label { Text = "凑整", Bounds = new Rectangle(528, y + 80, 44, 24),
                Font = new Font("Microsoft YaHei", 10.5f, FontStyle.Bold) }; Controls.Add(l4b);
            // The position of each item is the mode number RoundPrice switches on, so inserting or
            // reordering items changes which rounding each choice applies.
            cbRound = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Bounds = new Rectangle(574, y + 74, 150, 30), Font = new Font("Microsoft YaHei", 10.5f) };
            cbRound.Items.Add("不凑整");
            cbRound.Items.Add("四舍五入到整数");
            cbRound.Items.Add("进位到 0.5");
            cbRound.Items.Add("进位到整数");
            cbRound.Items.Add("进位到 5");
            cbRound.Items.Add("进位到 10");
            cbRound.Items.Add("尾数 .90");
            cbRound.Items.Add("尾数 .99");
            // Index 3 (round up to a whole unit) is the default mode used by ApplyPrices.
            cbRound.SelectedIndex = 3; Controls.Add(cbRound);
            Button bApplyP = new Button { Text = "重新计算价格",
                Bounds = new Rectangle(738, y + 72, 132, 34), BackColor = Color.FromArgb(30, 126, 70), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            // Passing false makes ApplyPrices report its result, and rerun the preview when a
            // supplier is set.
            bApplyP.Click += (s, e) => ApplyPrices(false); Controls.Add(bApplyP);
            Label lp4 = new Label { Text = "(只改已取到的行, 可反复调整后再预处理)",
                Bounds = new Rectangle(880, y + 80, 330, 24), ForeColor = Color.FromArgb(140, 148, 160), Font = new Font("Microsoft YaHei", 9.5f) };
            Controls.Add(lp4);
            Button bClose = new Button { Text = "关闭 (Esc)", Bounds = new Rectangle(856, y + 30, 128, 34) };
            bClose.Click += (s, e) => Close(); Controls.Add(bClose);
            lblFile = new Label { Bounds = new Rectangle(14, y + 112, 1260, 22), ForeColor = Color.FromArgb(120, 132, 150), Font = new Font("Microsoft YaHei", 9f) }; Controls.Add(lblFile);
            lblMsg = new Label { Bounds = new Rectangle(14, y + 136, 1260, 56), ForeColor = Color.FromArgb(91, 102, 118), Font = new Font("Microsoft YaHei", 10f) }; Controls.Add(lblMsg);

            // ---- 预览表格(分页) ----
            tabMain = new TabControl { Bounds = new Rectangle(14, y + 196, 1272, 462) };
            // Page order matters: PreviewImport selects pages by index (0 preview, 1 conflicts, 2
            // changes, 3 new, 4 unchanged) and TabMainDraw picks colours by page text.
            TabPage tp0 = new TabPage("商品预览"); TabPage tp1 = new TabPage("冲突商品"); TabPage tp2 = new TabPage("变价商品"); TabPage tp3 = new TabPage("新建商品"); TabPage tp4 = new TabPage("可导入的商品"); tpFail = new TabPage("导入失败 (0)");
            tabMain.TabPages.Add(tp0); tabMain.TabPages.Add(tp1); tabMain.TabPages.Add(tp2); tabMain.TabPages.Add(tp3); tabMain.TabPages.Add(tp4); tabMain.TabPages.Add(tpFail);
            Controls.Add(tabMain);
            // 文件原样预览 (放在「商品预览」分页)
            dgv = new DataGridView { Bounds = new Rectangle(0, 0, 1250, 440), AllowUserToAddRows = false, ReadOnly = true, RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect, Font = new Font("Microsoft YaHei", 12f, FontStyle.Bold) };
            dgv.DefaultCellStyle.Font = new Font("Microsoft YaHei", 12f, FontStyle.Bold);
            dgv.ColumnHeadersDefaultCellStyle.Font = new Font("Microsoft YaHei", 15f, FontStyle.Bold);
            dgv.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(214, 228, 245);
            dgv.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.EnableResizing;
            // Headers show the column letter plus the sheet's own header text, so they are given
            // extra height to wrap.
            dgv.ColumnHeadersHeight = 112;
            dgv.RowTemplate.Height = 46;   // 行也随之放大, 零售/批发等数字能清楚看到
            dgv.AllowUserToResizeRows = false;
            tp0.Controls.Add(dgv);
            // 异常商品表 (冲突/条码不一致/货号不一致，带勾选)
            dgvBad = MakeGrid();
            dgvBad.SetBounds(0, 0, 1250, 230);
            dgvBad.Columns["status"].Width = 345;
            dgvBad.BackgroundColor = Color.FromArgb(255, 233, 233);
            dgvBad.DefaultCellStyle.BackColor = Color.FromArgb(255, 233, 233);
            dgvBad.DefaultCellStyle.ForeColor = Color.FromArgb(183, 28, 28);
            tp1.Controls.Add(dgvBad);
            // Selecting a conflict row selects the matching row in the comparison grid below
            // through HighlightCompare.
            dgvBad.SelectionChanged += (s,e) => HighlightCompare();
            // The immediate commit set up in MakeGrid makes this event fire as soon as a box is
            // toggled, so pendingChecked follows each click.
            dgvBad.CellValueChanged += (s,e) => SyncChk(dgvBad, e.RowIndex);
            // 对比表 (异常时显示文件值 vs 库内当前值)
            dgvOld = new DataGridView { Bounds = new Rectangle(0, 238, 1250, 162), AllowUserToAddRows = false, ReadOnly = true, RowHeadersVisible = false,
                Font = new Font("Microsoft YaHei", 10f), SelectionMode = DataGridViewSelectionMode.FullRowSelect };
            dgvOld.ColumnHeadersDefaultCellStyle.Font = new Font("Microsoft YaHei", 12f, FontStyle.Bold);
            dgvOld.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(214, 228, 245);
            dgvOld.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.EnableResizing;
            dgvOld.ColumnHeadersHeight = 50;
            dgvOld.BackgroundColor = Color.FromArgb(232, 240, 254);
            dgvOld.DefaultCellStyle.SelectionBackColor = Color.FromArgb(255, 214, 102);
            dgvOld.DefaultCellStyle.SelectionForeColor = Color.Black;
            dgvOld.Columns.Add("faid", "文件货号"); dgvOld.Columns["faid"].Width = 110;
            dgvOld.Columns.Add("fbar", "文件条码"); dgvOld.Columns["fbar"].Width = 173;
            dgvOld.Columns.Add("dbid", "库内货号"); dgvOld.Columns["dbid"].Width = 173;
            dgvOld.Columns.Add("dbbar", "库内条码"); dgvOld.Columns["dbbar"].Width = 173;
            dgvOld.Columns.Add("barbind", "条码指向"); dgvOld.Columns["barbind"].Width = 105;   // 文件条码在库里对应的货号
            dgvOld.Columns.Add("aidbind", "货号指向"); dgvOld.Columns["aidbind"].Width = 105;   // 文件货号在库里对应的货号
            dgvOld.Columns.Add("cnm", "库内名称"); dgvOld.Columns["cnm"].Width = 160;
            dgvOld.Columns.Add("creason", "冲突点"); dgvOld.Columns["creason"].Width = 230;
            tp1.Controls.Add(dgvOld);
            // A click in the comparison grid selects the matching conflict row above through
            // HighlightUpper; check states are left alone.
            dgvOld.SelectionChanged += (s,e) => HighlightUpper();
            btnExpBad = new Button { Text = "导出 Excel", Bounds = new Rectangle(14, 410, 130, 30), Anchor = AnchorStyles.Left | AnchorStyles.Bottom };
            btnExpBad.Click += (s,e) => ExportGrid(dgvBad, "异常商品");
            tp1.Controls.Add(btnExpBad);
            // 有变化的商品表(进价/售价/批发价有改动, 橙色高亮)
            dgvChg = MakeGrid();
            dgvChg.SetBounds(0, 0, 1250, 400);
            dgvChg.BackgroundColor = Color.FromArgb(255, 240, 214);
            dgvChg.DefaultCellStyle.BackColor = Color.FromArgb(255, 240, 214);
            dgvChg.DefaultCellStyle.ForeColor = Color.FromArgb(191, 87, 0);
            tp2.Controls.Add(dgvChg);
            dgvChg.CellValueChanged += (s,e) => SyncChk(dgvChg, e.RowIndex);
            btnExpChg = new Button { Text = "导出 Excel", Bounds = new Rectangle(14, 410, 130, 30), Anchor = AnchorStyles.Left | AnchorStyles.Bottom };
            btnExpChg.Click += (s,e) => ExportGrid(dgvChg, "变价商品");
            tp2.Controls.Add(btnExpChg);
            // 新建商品表(绿色高亮, 货号/条码都不在库内)
            dgvNew = MakeGrid();
            dgvNew.SetBounds(0, 0, 1250, 400);
            dgvNew.BackgroundColor = Color.FromArgb(230, 247, 236);
            dgvNew.DefaultCellStyle.BackColor = Color.FromArgb(230, 247, 236);
            dgvNew.DefaultCellStyle.ForeColor = Color.FromArgb(27, 94, 32);
            tp3.Controls.Add(dgvNew);
            dgvNew.CellValueChanged += (s,e) => SyncChk(dgvNew, e.RowIndex);
            Button btnExpNew = new Button { Text = "导出 Excel", Bounds = new Rectangle(14, 410, 130, 30), Anchor = AnchorStyles.Left | AnchorStyles.Bottom };
            btnExpNew.Click += (s,e) => ExportGrid(dgvNew, "新建商品");
            tp3.Controls.Add(btnExpNew);
            // 没有变化的商品表(蓝色高亮: 商品已在库, 进价/售价都不变, 只有库存会增加)
            dgvGood = MakeGrid();
            dgvGood.SetBounds(0, 0, 1250, 400);
            dgvGood.BackgroundColor = Color.FromArgb(230, 240, 254);
            dgvGood.DefaultCellStyle.BackColor = Color.FromArgb(230, 240, 254);
            dgvGood.DefaultCellStyle.ForeColor = Color.FromArgb(13, 71, 161);
            tp4.Controls.Add(dgvGood);
            dgvGood.CellValueChanged += (s,e) => SyncChk(dgvGood, e.RowIndex);
            // 导入失败的行 (原因写清楚)
            dgvFail = new DataGridView { Bounds = new Rectangle(0, 0, 1250, 400), AllowUserToAddRows = false, ReadOnly = true, RowHeadersVisible = false, Font = new Font("Microsoft YaHei", 10f), SelectionMode = DataGridViewSelectionMode.FullRowSelect };
            dgvFail.ColumnHeadersDefaultCellStyle.Font = new Font("Microsoft YaHei", 12f, FontStyle.Bold);
            dgvFail.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(214, 228, 245);
            dgvFail.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.EnableResizing;
            dgvFail.ColumnHeadersHeight = 50;
            dgvFail.BackgroundColor = Color.FromArgb(255, 235, 238);
            dgvFail.DefaultCellStyle.BackColor = Color.FromArgb(255, 235, 238);
            dgvFail.DefaultCellStyle.ForeColor = Color.FromArgb(136, 14, 79);
            dgvFail.Columns.Add("fline", "行号"); dgvFail.Columns["fline"].Width = 80;
            dgvFail.Columns.Add("faid", "货号"); dgvFail.Columns["faid"].Width = 130;
            dgvFail.Columns.Add("fbarra", "条码"); dgvFail.Columns["fbarra"].Width = 130;
            dgvFail.Columns.Add("fnom", "名称"); dgvFail.Columns["fnom"].Width = 150;
            // Fill lets the reason column take whatever width the four fixed columns leave.
            dgvFail.Columns.Add("fwhy", "失败原因"); dgvFail.Columns["fwhy"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            tpFail.Controls.Add(dgvFail);
            Button btnExpFail = new Button { Text = "导出 Excel", Bounds = new Rectangle(14, 410, 130, 30), Anchor = AnchorStyles.Left | AnchorStyles.Bottom };
            btnExpFail.Click += (s,e) => ExportGrid(dgvFail, "导入失败");
            tpFail.Controls.Add(btnExpFail);
            // Starts disabled. PreviewImport enables it only when at least one row is pending, and
            // ConfirmImport disables it again after writing.
            btnConfirm = new Button { Text = "确认导入", Bounds = new Rectangle(596, y + 30, 130, 34),
                Font = new Font("Microsoft YaHei", 12f, FontStyle.Bold), BackColor = Color.FromArgb(220, 120, 30), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Enabled = false };
            btnConfirm.Click += (s, e) => ConfirmImport(); Controls.Add(btnConfirm);
            // KeyPreview lets the form see Escape even while a grid or text box has focus.
            KeyPreview = true;
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; Close(); } };
            Fit.Enable(this);
            // ---- 分页控件的宽度: 必须在布局完成后再设(构造里设完会被覆盖) ----
            Shown += (s,e) => FixGridWidths();
            Resize += (s,e) => FixGridWidths();
            tabMain.Resize += (s,e) => FixGridWidths();
            tabMain.SelectedIndexChanged += (s,e) => FixGridWidths();
            // 异常表只横向拉伸, 对比表四边跟随
            dgvBad.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            dgvOld.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            // 分页表头自己画成按钮样
            tabMain.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;   // 随窗口一起拉伸
            // OwnerDrawFixed with a fixed ItemSize hands all tab painting to TabMainDraw.
            tabMain.DrawMode = TabDrawMode.OwnerDrawFixed;
            tabMain.ItemSize = new Size(126, 30);
            tabMain.DrawItem += TabMainDraw;
            // 各页的导出按钮钉在页底
            PinRow(tp1, new Control[] { btnExpBad });
            PinRow(tp2, new Control[] { btnExpChg });
            PinRow(tp3, new Control[] { btnExpNew });
            PinRow(tpFail, new Control[] { btnExpFail });
        }

        // ------------------------ 读文件 ------------------------
        void Pick()
        {
            // The filter still offers .xls so that LoadFile can explain that this format is not
            // read here.
            using (OpenFileDialog d = new OpenFileDialog())
            {
                d.Filter = "表格 (*.xlsx;*.csv)|*.xlsx;*.csv|Excel 2003 (*.xls)|*.xls|所有文件 (*.*)|*.*";
                if (d.ShowDialog(this) != DialogResult.OK) return;
                path = d.FileName; txtPath.Text = path;
                LoadFile();
            }
        }
        /// <summary>
        /// Path of the loaded file. An empty string means nothing is loaded; JdImport stores a
        /// label for the order here instead of a file path.
        /// </summary>
        string path = "";
        /// <summary>
        /// Raw cells of the current sheet: row 0 is the header and rows 1 onward are data, and rows
        /// may differ in length. ApplyPrices edits these arrays in place.
        /// </summary>
        List<string[]> data = new List<string[]>();
        string[] sheets = new string[0];

        /// <summary>
        /// Dispatches on extension: .xls is refused with a message, .csv becomes a single
        /// pseudo-sheet, .xlsx lists its sheets and reads the first. Any exception from reading is
        /// shown in lblMsg instead of being thrown.
        /// </summary>
        void LoadFile()
        {
            try
            {
                lblMsg.ForeColor = Color.FromArgb(91, 102, 118); lblMsg.Text = "读取中...";
                // DoEvents lets the "reading" message paint before the blocking read starts.
                Application.DoEvents();
                string ext = System.IO.Path.GetExtension(path).ToLower();
                if (ext == ".xls")
                {
                    lblMsg.ForeColor = Color.FromArgb(192, 57, 43);
                    lblMsg.Text = "Excel 2003 (.xls) 本程序读不了 (本机没装 Excel)。\r\n请用 WPS 打开后另存为 .xlsx, 再选一次。";
                    return;
                }
                else if (ext == ".csv")
                {
                    sheets = new string[] { "CSV" };
                    cboSheet.Items.Clear(); cboSheet.Items.Add("CSV"); cboSheet.SelectedIndex = 0;
                    data = ReadCsv(path);
                }
                else if (ext == ".xlsx")
                {
                    sheets = Xlsx.Sheets(path);
                    cboSheet.Items.Clear(); foreach (string n in sheets) cboSheet.Items.Add(n);
                    if (sheets.Length == 0) { lblMsg.Text = "xlsx 里没有工作表"; return; }
                    cboSheet.SelectedIndex = 0;   // 会触发 ReloadSheet 读数据
                    data = Xlsx.Read(path, 0);
                }
                else { lblMsg.Text = "不支持的文件类型: " + ext; return; }
                AfterLoad();
            }
            catch (Exception ex)
            {
                lblMsg.ForeColor = Color.FromArgb(192, 57, 43);
                lblMsg.Text = "读取失败: " + ex.Message;
            }
        }

        /// <summary>
        /// Only xlsx files have real sheets; for CSV the single "CSV" entry has nothing to reload.
        /// </summary>
        void ReloadSheet()
        {
            if (path == "" || sheets.Length == 0) return;
            if (System.IO.Path.GetExtension(path).ToLower() != ".xlsx") return;
            try { data = Xlsx.Read(path, cboSheet.SelectedIndex); AfterLoad(); }
            catch (Exception ex) { lblMsg.Text = "读取失败: " + ex.Message; }
        }

        /// <summary>
        /// Sizes the preview grid to the widest row, fills it with data rows padded with empty
        /// cells, and resets every mapping combo to "not imported" before AutoMap guesses. An
        /// all-empty file stops with a message and leaves the grids as they were.
        /// </summary>
        void AfterLoad()
        {
            int cols = 0;
            foreach (string[] r in data) if (r.Length > cols) cols = r.Length;
            if (cols == 0) { lblMsg.Text = "文件是空的"; return; }
            dgv.Columns.Clear(); dgv.Rows.Clear();
            for (int c = 0; c < cols; c++)
            {
                string head = ColLetter(c);
                // For example, column 2 with header text "Precio" is titled "C Precio"; a blank
                // header leaves just "C".
                if (data.Count > 0 && c < data[0].Length && data[0][c] != "") head = ColLetter(c) + " " + data[0][c];
                dgv.Columns.Add("c" + c, head);
                dgv.Columns[c].Width = 160;
            }
            int rows = data.Count;
            // Starts at 1 because row 0 is the header, which only appears in the column titles.
            for (int r = 1; r < rows; r++)
            {
                string[] row = new string[cols];
                // Short rows are padded with "" so every grid row has cols cells.
                for (int c = 0; c < cols; c++) row[c] = c < data[r].Length ? data[r][c] : "";
                dgv.Rows.Add(row);
            }
            // 下拉菜单: 默认"不导入", 只列出表头
            for (int i = 0; i < maps.Length; i++)
            {
                maps[i].Items.Clear();
                maps[i].Items.Add(Lang.Tr("不导入"));
                for (int c = 0; c < cols; c++)
                    maps[i].Items.Add(ColLetter(c) + " " + (c < data[0].Length ? data[0][c] : ""));
                maps[i].SelectedIndex = 0;
            }
            AutoMap(cols);   // 能猜就直接选上
            lblFile.Text = "共 " + Math.Max(0, data.Count - 1) + " 行数据, " + cols + " 列  |  " + path;
            lblMsg.ForeColor = Color.FromArgb(91, 102, 118);
            lblMsg.Text = "请在\"列映射\"里指定每个字段取哪一列 (没有的字段保持\"不导入\")。";
        }

        /// <summary>
        /// Guesses a field for each header by keyword, with no database access. The if/else order
        /// decides ties, and the first column that claims a field keeps it. Field 14 (image) is
        /// never guessed.
        /// </summary>
        void AutoMap(int cols)
        {
            // 第一行表头里找关键字来猜 (找不到就留给人手动选)
            for (int c = 0; c < cols; c++)
            {
                // Lowercasing lets Latin keywords such as "clase" match headers in any case.
                string h = c < data[0].Length ? data[0][c].Trim().ToLower() : "";
                if (h == "") continue;
                int target = -1;
                // Headers containing "1" are excluded, so a header like "条码1" is not taken as the
                // barcode column.
                if (h.Contains("条码") && !h.Contains("1")) target = 0;
                else if (h.Contains("货号") || h.Contains("编码")) target = 1;
                // 西文也叫“产品名称”，所以要在中文判定“产品名称”之前就找到
                else if (h.Contains("中文") || h.Contains("产品名称1")) target = 3;
                else if (h.Contains("名称2") || h.Contains("西文") || h.Contains("产品名称")) target = 2;
                else if (h.Contains("分类") || h.Contains("类别") || h.Contains("clase")) target = 4;   // 必须在“供应商”之前判
                else if (h.Contains("供应商") || h.Contains("供货") || h.Contains("厂商")) target = 5;
                else if (h.Contains("总数") || h.Contains("进货数") || h.Contains("数量") || h.Contains("库存")) target = 6;   // 必须在"成本"之前判
                else if (h.Contains("原价") || h.Contains("进货价") || h.Contains("成本")) target = 7;
                else if (h.Contains("零售")) target = 8;
                else if (h.Contains("批发")) target = 9;
                else if (h.Contains("会员")) target = 10;
                else if (h.Contains("网络") || h.Contains("网价") || h.Contains("线上")) target = 11;
                else if (h.Contains("起批") || h.Contains("起订") || h.Contains("包价") || h.Contains("整包")) target = 12;
                else if (h.Contains("箱价") || h.Contains("整箱")) target = 13;
                // The SelectedIndex == 0 check keeps an earlier column's claim; a later column
                // with the same keyword is ignored.
                if (target >= 0 && maps[target].SelectedIndex == 0)
                    maps[target].SelectedIndex = c + 1;   // 下标 0 是"不导入", +1 才是第 c 列
            }
        }

        /// <summary>
        /// Spreadsheet-style letters in bijective base 26: 0 → A, 25 → Z, 26 → AA (i = 27, m = 0
        /// gives A, i = 1, m = 0 gives A), 27 → AB.
        /// </summary>
        static string ColLetter(int i)
        {
            string s = "";
            i++;
            while (i > 0) { int m = (i - 1) % 26; s = (char)('A' + m) + s; i = (i - 1) / 26; }
            return s;
        }

        // 读出当前"库存方式"选项的值("add" 或 "sub")
        string StockMode()
        {
            // With no selected ComboItem the mode falls back to "add", the same as the default
            // entry.
            ComboItem ci = cboStockMode.SelectedItem as ComboItem;
            return ci == null ? "add" : ci.Val;
        }

        // ---------- 供应商: 可打字+联想 ----------
        List<ComboItem> provAll = new List<ComboItem>();   // 全量(做联想的底表)

        // 读供应商列表, 全量灌进下拉
        void FillProv()
        {
            // Entry 0 has an empty value, which ProvVal reports as no supplier. Suppliers follow
            // in id order with text such as "12 - NombreES / NombreCN". A failed query leaves only
            // entry 0.
            provAll.Clear();
            provAll.Add(new ComboItem("", "(不指定)"));
            try
            {
                foreach (string[] r in Db.Rows("SELECT CONVERT(EmpresaID,CHAR), NombreES, NombreCN FROM proveedor ORDER BY EmpresaID", 3))
                    provAll.Add(new ComboItem(r[0], r[0] + " - " + r[1] + (r[2] != "" ? " / " + r[2] : "")));
            }
            catch { }
            cboProv.Items.Clear();
            foreach (ComboItem it in provAll) cboProv.Items.Add(it);
            cboProv.SelectedIndex = 0;
        }

        // 打字时按字面前缀/子串把下拉过滤, 保留可手输新值
        void ProvFilter()
        {
            // provFiltering blocks re-entry while Items and Text are rewritten, and also makes
            // ProvResolve ignore calls made in that window.
            if (provFiltering) return;
            provFiltering = true;
            try
            {
                string t = cboProv.Text.Trim();
                // The caret position is saved because clearing and refilling Items can move it or
                // replace the text.
                int start = cboProv.SelectionStart;
                cboProv.Items.Clear();
                foreach (ComboItem it in provAll)
                {
                    // Empty text restores the full list so the user can browse every supplier
                    // again.
                    if (t == "") { cboProv.Items.Add(it); continue; }
                    // Typing "1" keeps id 1, ids that start with 1 such as 12, and any entry whose
                    // text contains "1" in any case.
                    bool hit = it.Val == t || it.Val.StartsWith(t)
                        || it.Text.IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0;
                    if (hit) cboProv.Items.Add(it);
                }
                if (cboProv.Text != t) cboProv.Text = t;   // 重灌可能会顶掉光标位文本
                // The caret is restored only when it still falls inside the trimmed text.
                if (start <= t.Length) cboProv.SelectionStart = start;
            }
            finally { provFiltering = false; }
        }

        // 当前供应商值
        string ProvVal()
        {
            // Returns the picked entry's id, or else the trimmed typed text. The result can be an
            // id, an "id - name" string or a plain name, and ProvID resolves all three.
            ComboItem it = cboProv.SelectedItem as ComboItem;
            return it != null ? it.Val : (cboProv.Text ?? "").Trim();
        }

        // 离开时落实: 唯一命中就选中, 否则保持自由文本
        void ProvResolve()
        {
            // Ignored while a filter rebuild is in progress, so the rebuild's own events cannot
            // select an entry.
            if (provFiltering) return;
            string t = (cboProv.Text ?? "").Trim();
            if (t == "") return;
            ComboItem hit = null; int n = 0;
            foreach (ComboItem it in provAll)
            {
                // An exact id match wins at once, even if other entries' text also contains the
                // typed value.
                if (it.Val == t) { hit = it; n = 1; break; }   // 直接数字
                // Substring hits are counted; with two or more the typed text is left as free text
                // for ProvID to resolve later.
                if (it.Text.IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0) { hit = it; n++; }
            }
            if (n == 1 && hit != null)
            {
                // The full list is restored under the flag so the rebuild does not start another
                // filter pass before the hit is selected.
                provFiltering = true;
                try
                {
                    cboProv.Items.Clear();
                    foreach (ComboItem it in provAll) cboProv.Items.Add(it);
                    cboProv.SelectedItem = hit;
                }
                finally { provFiltering = false; }
            }
        }

        // 手填的供应商文本 → EmpresaID (查不到返回 0)
        long ProvID(string v)
        {
            // Resolves in order: a positive number, the number before " - " (so "12 - X / Y" gives
            // 12 with no query), an exact Spanish or Chinese name, then a LIKE substring match;
            // the first supplier returned wins. Returns 0 for empty input, no match or any query
            // error.
            v = (v ?? "").Trim();
            if (v == "") return 0;
            long id;
            if (long.TryParse(v, out id) && id > 0) return id;
            int sep = v.IndexOf(" - ");
            if (sep > 0 && long.TryParse(v.Substring(0, sep).Trim(), out id) && id > 0) return id;
            try
            {
                using (OdbcConnection c = Db.Open())
                {
                    string s = Scalar(c, null, "SELECT CONVERT(EmpresaID,CHAR) FROM proveedor WHERE NombreES=? OR NombreCN=? LIMIT 1", v, v);
                    if (!string.IsNullOrEmpty(s) && long.TryParse(s.Trim(), out id) && id > 0) return id;
                    s = Scalar(c, null, "SELECT CONVERT(EmpresaID,CHAR) FROM proveedor WHERE NombreES LIKE ? OR NombreCN LIKE ? LIMIT 1", "%" + v + "%", "%" + v + "%");
                    if (!string.IsNullOrEmpty(s) && long.TryParse(s.Trim(), out id) && id > 0) return id;
                }
            }
            catch { }
            return 0;
        }

        // 选中差异表当前行时的对比显示
        void ShowOldCompare(int pIdx)
        {
            // Reads the matched item's stored cost, retail, warehouse-1 stock, name and barcode
            // for one pending row and adds them with the file's cost, retail and quantity as one
            // row of dgvOld.
            if (pIdx < 0 || pendMap == null || pIdx >= pending.Count) { dgvOld.Rows.Clear(); return; }
            int[] mp = pendMap; string[] row = pending[pIdx]; string fid = pendingFound[pIdx];
            string a = mp[0] >= 0 ? Cell(row, mp[0]) : "";
            string b = mp[1] >= 0 ? Cell(row, mp[1]) : "";
            // When the row has neither barcode nor code, the comparison grid is left unchanged.
            if (a == "" && b == "") return;
            dgvOld.Rows.Clear();
            if (fid == "")
            {
                // A row with no match gets one placeholder line marking it as a new item instead
                // of database values.
                dgvOld.Rows.Add((b != "" ? b : a), "(库内无此条码)", "(新商品)", "", "", "", "", "", "");
                return;
            }
            string oldCost, oldRet, oldStk, oldNm, fCost, fRet, fQty, fBar;
            using (OdbcConnection c = Db.Open())
            {
                oldCost = Scalar(c, null, "SELECT CONVERT(PrecioCoste,CHAR) FROM articulo WHERE ArticuloID=?", fid);
                oldRet = Scalar(c, null, "SELECT CONVERT(PrecioDetalle,CHAR) FROM articulo WHERE ArticuloID=?", fid);
                oldStk = Scalar(c, null, "SELECT CONVERT(stock,CHAR) FROM stock WHERE ArticuloID=? AND AlmacenID=1", fid);
                oldNm = Scalar(c, null, "SELECT IFNULL(NombreES,'') FROM articulo WHERE ArticuloID=?", fid);
                fCost = mp[7] >= 0 ? Cell(row, mp[7]) : "";
                fRet = mp[8] >= 0 ? Cell(row, mp[8]) : "";
                fQty = mp[6] >= 0 ? Cell(row, mp[6]) : "";
                fBar = Scalar(c, null, "SELECT IFNULL(CodigoBarra,'') FROM articulo WHERE ArticuloID=?", fid);  // 库内条码
            }
            dgvOld.Rows.Add(fid, fBar, oldNm, FmtMoney(oldCost), FmtMoney(fCost), FmtMoney(oldRet), FmtMoney(fRet), oldStk, fQty);
        }

        void ShowCompareFor(DataGridView g)   // 两个差异表共用: 取当前选中行
        {
            try
            {
                if (g == null || dgvOld == null) return;
                // Result-grid rows carry their pending index in Tag; a row without one clears the
                // comparison grid.
                if (g.CurrentRow == null || g.CurrentRow.Tag == null) { dgvOld.Rows.Clear(); return; }
                ShowOldCompare((int)g.CurrentRow.Tag);
            }
            catch { }
        }

        void SetAllChk(bool on)   // 冲突/变价两个表的“选入”全选/全清
        {
            SetAllChkGrid(dgvBad, on); SetAllChkGrid(dgvChg, on);
        }

        // 选中“冲突商品”某行时, 下方对照表跟着标出同一行
        void HighlightCompare()
        {
            // Selecting a row in dgvOld raises its SelectionChanged, which calls HighlightUpper;
            // cmpSync stops the two grids from calling each other back and forth.
            if (cmpSync) return; cmpSync = true;
            try
            {
                if (dgvOld == null) return;
                dgvOld.ClearSelection();
                if (dgvBad.CurrentRow == null) return;
                string fmid = Convert.ToString(dgvBad.CurrentRow.Cells["aid"].Value);
                string fbar = Convert.ToString(dgvBad.CurrentRow.Cells["barra"].Value);
                for (int r = 0; r < dgvOld.Rows.Count; r++)
                {
                    string rid = Convert.ToString(dgvOld.Rows[r].Cells["faid"].Value);
                    string rbar = Convert.ToString(dgvOld.Rows[r].Cells["fbar"].Value);
                    // Rows are matched on file code and file barcode, the two values both grids
                    // carry. The first match is selected and scrolled into view.
                    if (rid == fmid && rbar == fbar)
                    {
                        dgvOld.Rows[r].Selected = true;
                        if (r < dgvOld.Rows.Count) dgvOld.FirstDisplayedScrollingRowIndex = r;
                        break;
                    }
                }
            }
            catch { }
            finally { cmpSync = false; }
        }

        // 对照表的选中行点回去 → 上半表同样定位; 不写回勾选
        void HighlightUpper()
        {
            // Same guard as HighlightCompare, for the other direction.
            if (cmpSync) return; cmpSync = true;
            try
            {
                if (dgvBad == null || dgvOld == null) return;
                if (dgvOld.CurrentRow == null) return;
                string oid = Convert.ToString(dgvOld.CurrentRow.Cells["faid"].Value);
                string obar = Convert.ToString(dgvOld.CurrentRow.Cells["fbar"].Value);
                dgvBad.ClearSelection();
                for (int r = 0; r < dgvBad.Rows.Count; r++)
                {
                    string rid = Convert.ToString(dgvBad.Rows[r].Cells["aid"].Value);
                    string rbar = Convert.ToString(dgvBad.Rows[r].Cells["barra"].Value);
                    if (rid == oid && rbar == obar)
                    {
                        dgvBad.Rows[r].Selected = true;
                        // Setting CurrentCell moves the current row as well as the selection, so
                        // keyboard navigation continues from the matched row.
                        dgvBad.CurrentCell = dgvBad.Rows[r].Cells["aid"];
                        dgvBad.FirstDisplayedScrollingRowIndex = r;
                        break;
                    }
                }
            }
            catch { }
            finally { cmpSync = false; }
        }

        void InvChkGrid(DataGridView g)  // 反选
        {
            try
            {
                if (g == null) return;
                for (int r = 0; r < g.Rows.Count; r++)
                {
                    object tv = g.Rows[r].Tag;
                    if (tv == null) continue;
                    object cv = g.Rows[r].Cells["chk"].Value;
                    // An unset (null) cell counts as unchecked and becomes checked.
                    bool on = cv == null ? true : !(bool)cv;
                    g.Rows[r].Cells["chk"].Value = on;
                    int pidx = (int)tv;
                    // The pending index comes from the row Tag; out-of-range indices update only
                    // the grid cell.
                    if (pidx >= 0 && pidx < pendingChecked.Count) pendingChecked[pidx] = on;
                }
            }
            catch { }
        }

        void SetAllChkGrid(DataGridView g, bool on)
        {
            try
            {
                if (g == null) return;
                for (int r = 0; r < g.Rows.Count; r++)
                {
                    object tv = g.Rows[r].Tag;
                    if (tv == null) continue;
                    // Rows without a Tag are skipped, so only rows tied to a pending entry change.
                    g.Rows[r].Cells["chk"].Value = on;   // UI 与 pendingChecked 同步写
                    int pidx = (int)tv;
                    if (pidx >= 0 && pidx < pendingChecked.Count) pendingChecked[pidx] = on;
                }
            }
            catch { }
        }

        // 用户手动勾选后, 同步到 pendingChecked
        void SyncChk(DataGridView g, int ri)
        {
            try
            {
                // Reads the committed checkbox of row ri and stores it at the pending index held
                // in the row's Tag. A null value is stored as false, and rows without a Tag or
                // with an out-of-range index are ignored.
                if (g == null || ri < 0 || ri >= g.Rows.Count) return;
                object tv = g.Rows[ri].Tag;
                if (tv == null) return;
                int pidx = (int)tv;
                if (pidx < 0 || pidx >= pendingChecked.Count) return;
                object cv = g.Rows[ri].Cells["chk"].Value;
                pendingChecked[pidx] = cv != null && (bool)cv;
            }
            catch { }
        }

        static string FmtMoney(string s)
        {
            // Normalises numeric text so equal amounts compare equal as strings: "12.50" → "12.5",
            // "3.000" → "3", "0.125" → "0.13". Non-numeric text is returned unchanged.
            if (string.IsNullOrEmpty(s)) return "";
            decimal d;
            if (decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out d))
                return d.ToString("0.##", CultureInfo.InvariantCulture);
            return s;
        }

        // 按筛选下拉显示预览行; 行的 Tag 是分类号, 没有 Tag 当 2
        void ApplyFilter()
        {
            // Filter index to row category: 0 shows all, 1 → 0 (conflict), 2 → 1 (price change), 3
            // → 3 (new), 4 → 2 (unchanged). Rows without a Tag count as 2.
            if (cboFilter == null || dgv.Rows.Count == 0) return;
            int f = cboFilter.SelectedIndex;
            for (int r = 0; r < dgv.Rows.Count; r++)
            {
                int cat = dgv.Rows[r].Tag != null ? (int)dgv.Rows[r].Tag : 2;
                bool show;
                if (f == 0) show = true;                       // 全部
                else if (f == 1 && cat == 0) show = true;
                else if (f == 2 && cat == 1) show = true;
                else if (f == 3 && cat == 3) show = true;
                else if (f == 4 && cat == 2) show = true;
                else show = false;
                dgv.Rows[r].Visible = show;
            }
        }

        // ------------------------ 导入 ------------------------

        // 预览用的表格: 第一列是可勾选的"选入", 其余列只读
        DataGridView MakeGrid()
        {
            // Only the "chk" column is editable. Column order must match the Rows.Add call in
            // PreviewImport: chk, aid, barra, nom, status, old/new cost, old/new retail, old/new
            // wholesale.
            DataGridView g = new DataGridView { Bounds = new Rectangle(0, 0, 1250, 480), AllowUserToAddRows = false, ReadOnly = false, RowHeadersVisible = false, Font = new Font("Microsoft YaHei", 10f),
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                ColumnHeadersDefaultCellStyle = { Font = new Font("Microsoft YaHei", 12f, FontStyle.Bold), BackColor = Color.FromArgb(214, 228, 245) },
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.EnableResizing,
                ColumnHeadersHeight = 50 };
            // 选入列: 表头画两个按钮(全选 / 反选)
            DataGridViewCheckBoxColumn ck = new DataGridViewCheckBoxColumn { Name = "chk", HeaderText = "选入", Width = 180,
                SortMode = DataGridViewColumnSortMode.NotSortable };
            // The 180-pixel check column is wide enough for the two header buttons drawn by
            // GridChkHeaderPaint.
            g.Columns.Add(ck);
            g.CellPainting += GridChkHeaderPaint;
            g.CellMouseClick += GridChkHeaderClick;
            g.Columns.Add("aid", "货号"); g.Columns["aid"].Width = 133;
            g.Columns.Add("barra", "条码"); g.Columns["barra"].Width = 133;
            g.Columns.Add("nom", "名称"); g.Columns["nom"].Width = 130;
            g.Columns.Add("status", "状态"); g.Columns["status"].Width = 115;
            g.Columns.Add("ocost", "旧进价"); g.Columns["ocost"].Width = 68;
            g.Columns.Add("ncost", "新进价"); g.Columns["ncost"].Width = 68;
            g.Columns.Add("oret", "旧零售价"); g.Columns["oret"].Width = 72;
            g.Columns.Add("nret", "新零售价"); g.Columns["nret"].Width = 72;
            g.Columns.Add("omay", "旧批发价"); g.Columns["omay"].Width = 72;
            g.Columns.Add("nmay", "新批发价"); g.Columns["nmay"].Width = 72;
            // 复选列单独可编辑, 文本列锁住
            foreach (DataGridViewColumn c in g.Columns) c.ReadOnly = (c.Name != "chk");
            // A checkbox edit is committed as soon as the cell turns dirty, so CellValueChanged,
            // and through it SyncChk, fires on the click rather than when the cell loses focus.
            g.CurrentCellDirtyStateChanged += (s, e) => { if (g.IsCurrentCellDirty) g.CommitEdit(DataGridViewDataErrorContexts.Commit); };
            return g;
        }

        void AddFail(string line, string aid, string barra, string nom, string why)
        {
            // Adds one failure row and keeps the tab caption's count equal to the number of
            // failure rows.
            if (dgvFail == null) return;
            dgvFail.Rows.Add(line, aid, barra, nom, why);
            if (tpFail != null) tpFail.Text = "导入失败 (" + dgvFail.Rows.Count + ")";
        }

        // ---------- 选入列表头的"全选 / 反选"按钮 ----------
        static readonly string[] ChkHdr = new string[] { "全选", "反选" };
        void GridChkHeaderPaint(object s, DataGridViewCellPaintingEventArgs e)
        {
            try
            {
                DataGridView g = (DataGridView)s;
                // Only the header cell (row -1) of the "chk" column is custom-painted; every other
                // cell uses default painting.
                if (e.RowIndex != -1 || e.ColumnIndex < 0) return;
                if (g.Columns[e.ColumnIndex].Name != "chk") return;
                e.PaintBackground(e.CellBounds, true);
                Rectangle r = e.CellBounds;
                Color[] btnCol = new Color[] { Color.FromArgb(30, 126, 70), Color.FromArgb(60, 90, 140) };
                // The header is split in two halves, with the right half taking the remainder: a
                // 181-pixel cell gives buttons of 90 and 91 pixels.
                int half = r.Width / 2;
                for (int i = 0; i < 2; i++)
                {
                    int x1 = r.X + i * half;
                    int w = (i == 1) ? (r.Right - x1) : half;
                    Rectangle b = new Rectangle(x1, r.Y, w, r.Height);
                    using (Brush br = new SolidBrush(btnCol[i])) e.Graphics.FillRectangle(br, b);
                    using (Pen pen = new Pen(Color.White)) e.Graphics.DrawLine(pen, b.Left, b.Top + 3, b.Left, b.Bottom - 3);
                    TextRenderer.DrawText(e.Graphics, ChkHdr[i], new Font("Microsoft YaHei", 10f, FontStyle.Bold), b, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                }
                // Handled stops the grid from painting its default header text over the buttons.
                e.Handled = true;
            }
            catch { }
        }

        void GridChkHeaderClick(object s, DataGridViewCellMouseEventArgs e)
        {
            try
            {
                DataGridView g = (DataGridView)s;
                if (e.RowIndex != -1 || e.ColumnIndex < 0) return;
                if (g.Columns[e.ColumnIndex].Name != "chk") return;
                Rectangle r = g.GetCellDisplayRectangle(e.ColumnIndex, -1, false);
                // When the header is scrolled out of view the display rectangle is empty, so the
                // column width is used instead.
                if (r.Width <= 0) r = new Rectangle(0, 0, g.Columns[e.ColumnIndex].Width, 1);
                int rel = e.X - r.X;
                if (rel < 0) rel = e.X;
                // Left half selects all, right half inverts: with width 180, a click at 89 gives
                // 178 / 180 = 0 (select all) and a click at 90 gives 1 (invert).
                if (rel * 2 / Math.Max(1, r.Width) <= 0) SetAllChkGrid(g, true);
                else InvChkGrid(g);
            }
            catch { }
        }

        // ---------- 分页: 带颜色的选项卡 ----------
        void TabMainDraw(object s, DrawItemEventArgs e)
        {
            try
            {
                TabControl tc = (TabControl)s;
                // Tab text decides the colour. The failure page is matched by prefix because its
                // caption carries a changing count.
                if (e.Index < 0 || e.Index >= tc.TabPages.Count) return;
                string t = tc.TabPages[e.Index].Text;
                Color fore = Color.FromArgb(70, 70, 70);
                if (t == "冲突商品") fore = Color.FromArgb(183, 28, 28);
                else if (t == "变价商品") fore = Color.FromArgb(191, 87, 0);
                else if (t == "新建商品") fore = Color.FromArgb(27, 94, 32);
                else if (t == "可导入的商品") fore = Color.FromArgb(13, 71, 161);
                else if (t.StartsWith("导入失败")) fore = Color.FromArgb(136, 14, 79);
                Rectangle r = tc.GetTabRect(e.Index);
                bool sel = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
                using (Brush br = new SolidBrush(sel ? Color.White : Color.FromArgb(238, 238, 238))) e.Graphics.FillRectangle(br, r);
                using (Pen pen = new Pen(Color.FromArgb(180, 190, 205))) e.Graphics.DrawRectangle(pen, r.X, r.Y, r.Width - 1, r.Height - 1);
                TextRenderer.DrawText(e.Graphics, t, new Font("Microsoft YaHei", 10f, FontStyle.Bold), r, fore,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            }
            catch { }
        }

        /// <summary>
        /// Changing grid sizes raises Resize events that call FixGridWidths again; this flag makes
        /// those nested calls return at once.
        /// </summary>
        bool _fixingW;      // 防递归
        void FixGridWidths()
        {
            if (_fixingW) return; _fixingW = true;
            try
            {
                if (tabMain == null) return;
                // 分页控件宽度 = 它的可用内区(DisplayRectangle)
                Rectangle dr = tabMain.DisplayRectangle; int dw = dr.Width;
                if (dw < 120) dw = tabMain.ClientSize.Width - 8;
                if (dw < 120) return;
                DataGridView[] all = new DataGridView[] { dgv, dgvBad, dgvOld, dgvChg, dgvNew, dgvGood, dgvFail };
                // 「冲突商品」页: 上面异常表占 42%, 下面对比表占剩下的, 底部留按钮行
                if (dgvBad != null && dgvOld != null && dgvBad.Parent != null)
                {
                    // The conflict page splits its height: with a 420-pixel page, total is 380,
                    // dgvBad gets 380 × 42 / 100 = 159, dgvOld starts at 167 with height 213, and
                    // 40 pixels stay free for the button.
                    int total = dgvBad.Parent.ClientSize.Height - 40;
                    if (total > 120)
                    {
                        int th = total * 42 / 100;
                        if (th < 60) th = 60;
                        if (th > total - 70) th = Math.Max(50, total - 70);
                        dgvBad.Height = th;
                        dgvOld.Top = th + 8;
                        dgvOld.Height = Math.Max(50, total - dgvOld.Top);
                    }
                }
                // 各表宽度 = 可用区 - 两侧边; 高度铺到页底(预览表不留按钮行)
                foreach (DataGridView g in all)
                {
                    if (g == null) continue;
                    if (g.Width != dw - 6) g.Width = dw - 6;
                    if (g.Parent != null && g != dgvBad && g != dgvOld)   // 两个上下分布的表各管各的高度
                    {
                        // The preview grid has no export button, so it keeps only a 6-pixel
                        // margin; the other grids leave 42 for the button row.
                        int reserve = g == dgv ? 6 : 42;   // 按钮高度(30) + 下边距
                        int h = g.Parent.ClientSize.Height - g.Top - reserve; if (h < 60) h = 60;
                        if (g.Height != h) g.Height = h;
                    }
                    g.ScrollBars = ScrollBars.Both;
                }
                foreach (DataGridView g in all) if (g != null) g.PerformLayout();
            }
            catch { }
            finally { _fixingW = false; }
        }

        // 把一行按钮"钉"到指定页: 挂 Resize 做动态放置, 切页尺寸一变立刻再摆一次
        void PinRow(TabPage tp, Control[] btns)
        {
            // Placing once now and again on every page resize keeps the buttons at the bottom as
            // the window or selected tab changes size.
            tp.Resize += (s, e) => PlaceRow(tp, btns);
            PlaceRow(tp, btns);
        }

        void PlaceRow(TabPage tp, Control[] btns)
        {
            try
            {
                if (tp == null || btns == null) return;
                const int H = 30;                                   // 按钮高度
                // Buttons sit 6 pixels above the page bottom, clamped at 0 for very short pages.
                int y = tp.ClientSize.Height - H - 6; if (y < 0) y = 0;
                DataGridView g = null;
                // The last DataGridView in the page's Controls is the one resized; on the conflict
                // page that is dgvOld.
                foreach (Control c in tp.Controls) if (c is DataGridView) g = (DataGridView)c;
                // The grid is shortened to end 6 pixels above the buttons only when the page is
                // taller than 200 and the new height stays above 60.
                if (g != null) { if (tp.ClientSize.Height > 200) { int hh = y - g.Top - 6; if (hh > 60) g.Height = hh; } }
                foreach (Control b in btns) if (b != null) { b.Anchor = AnchorStyles.Top | AnchorStyles.Left; b.Top = y; b.BringToFront(); }
            }
            catch { }
        }

        // 导出表格(含表头, 带勾选列)
        void ExportGrid(DataGridView g, string name)
        {
            // Writes the grid's header texts and cell values as comma-separated lines, including
            // the check column as True/False or empty.
            if (g == null || g.Rows.Count == 0)
            {
                MessageBox.Show("没有可导出的数据。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            using (SaveFileDialog d = new SaveFileDialog())
            {
                d.Filter = "CSV (*.csv)|*.csv";
                d.FileName = name + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".csv";
                if (d.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    StringBuilder sb = new StringBuilder();
                    // 表头
                    for (int c = 0; c < g.Columns.Count; c++) { if (c > 0) sb.Append(","); sb.Append(g.Columns[c].HeaderText); }
                    sb.Append(Environment.NewLine);
                    foreach (DataGridViewRow row in g.Rows)
                    {
                        // Values are not quoted, so commas inside them are turned into full-width
                        // commas to keep the column count intact.
                        for (int c = 0; c < g.Columns.Count; c++) { if (c > 0) sb.Append(","); string v = row.Cells[c].Value == null ? "" : row.Cells[c].Value.ToString().Replace(",", "，"); sb.Append(v); }
                        sb.Append(Environment.NewLine);
                    }
                    // Encoding.UTF8 writes a byte-order mark, which lets spreadsheet programs
                    // detect UTF-8 when opening the CSV.
                    File.WriteAllText(d.FileName, sb.ToString(), Encoding.UTF8);
                    MessageBox.Show("已导出: " + d.FileName, "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex) { MessageBox.Show("导出失败: " + ex.Message, "提示", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            }
        }

        // ------------------------ 筋斗云订单 → 导入表 ------------------------
        // 拿到订单行后, 直接落进导入表的 data 结构, 之后预处理/对比/确认入库
        // 全部走和 Excel 一样的那条主路。
        void JdImport()
        {
            // Turns a chosen order into the same data table a file would produce, so preview,
            // comparison and confirm run unchanged. Cancelling the dialog or an empty item list
            // leaves the current data untouched.
            using (var f = new JdOrderForm())
            {
                if (f.ShowDialog(this) != DialogResult.OK) return;
                var items = f.Items;
                if (items == null || items.Count == 0) return;

                path = "筋斗云订单 " + f.OrderNo;
                txtPath.Text = path;
                data = new List<string[]>();

                // 表头行: 与 TLBL 同样 15 列
                string[] hdr = new string[TLBL.Length];
                for (int i = 0; i < TLBL.Length; i++) hdr[i] = TLBL[i];
                data.Add(hdr);

                foreach (var it in items)
                {
                    string[] r = new string[TLBL.Length];
                    r[0] = it.Barcode;                                   // 条码
                    r[1] = (it.Code ?? "").Trim();                       // 货号
                    r[2] = it.Es;                                        // 西文名
                    r[3] = it.Cn;                                        // 中文名
                    r[4] = "";                                           // 分类
                    r[5] = "";                                           // 供应商(导入框里另选)
                    // Invariant formatting keeps "." as the decimal separator whatever the
                    // machine's culture.
                    r[6] = it.Qty.ToString("0.###", CultureInfo.InvariantCulture);   // 数量
                    r[7] = it.Price.ToString("0.####", CultureInfo.InvariantCulture); // 进货价
                    r[8] = "";                                           // 零售价(空 → 下面按利润重算)
                    r[9] = it.Price.ToString("0.####", CultureInfo.InvariantCulture); // 批发价
                    for (int i = 10; i < TLBL.Length; i++) r[i] = "";
                    // An image URL is set only for a positive image id; ImportRowImage downloads
                    // it when the row is confirmed.
                    if (it.Img > 0)
                        r[TLBL.Length - 1] = JdOrderApi.BaseUrl + "/api/jd/photo?id=" + it.Img;  // 图片
                    data.Add(r);
                }

                // ---- 表头映射: 列和字段一一对上 ----
                for (int i = 0; i < maps.Length; i++)
                {
                    maps[i].Items.Clear();
                    maps[i].Items.Add("不导入");
                    for (int c = 0; c < hdr.Length; c++)
                        maps[i].Items.Add((c + 1).ToString(CultureInfo.InvariantCulture) + ": " + TLBL[c]);
                    maps[i].SelectedIndex = 0;
                }
                // Only barcode, code, both names, quantity, cost, retail, wholesale and image get
                // mapped; class, supplier, member, online and fields 12–13 stay "not imported".
                foreach (int src2 in new int[] { 0, 1, 2, 3, 6, 7, 8, 9, TLBL.Length - 1 })
                    maps[src2].SelectedIndex = src2 + 1;
                if (chkMayoreo != null) chkMayoreo.Checked = false;   // 订单自带批发价, 不统一设置

                lblFile.Text = "筋斗云订单 " + f.OrderNo + " | " + f.Merch + " | " + items.Count.ToString()
                    + " 行 | 订单金额 " + f.Total.ToString("0.00") + " | 按利润比 " + MarginVal().ToString("0.##") + "% 算零售价";

                // 直接按"进货价 × (1+利润%)"算出零售价 + 凑整, 不用再手点一次
                ApplyPrices(true);

                // ---- 预览页铺一遍表格 ----
                dgv.Columns.Clear(); dgv.Rows.Clear();
                for (int i = 0; i < TLBL.Length; i++) { dgv.Columns.Add("c" + i, TLBL[i]); dgv.Columns[i].Width = 140; }
                for (int r = 1; r < data.Count; r++) dgv.Rows.Add(data[r]);

                // ---- 没选供应商时下一步会被拦下, 这里提前亮出来 ----
                if (ProvVal() == "")
                {
                    lblMsg.ForeColor = Color.FromArgb(192, 57, 43);
                    lblMsg.Text = "筋斗云订单 " + f.OrderNo + " 已取到 " + items.Count + " 个商品。\r\n请先选上面的「供应商」, 再点「预处理」查看新旧对比。";
                    return;
                }

                // ---- 有供应商就自动跑一遍预处理 ----
                PreviewImport();
            }
        }

        // 统一价格设置里的两个百分比, 读不到就当 0
        decimal MarginVal()
        {
            // Empty or unparseable text, or any exception, gives 0%, so retail then falls back to
            // cost after rounding.
            try { return Util.ParseDec(tbMargin == null ? "" : tbMargin.Text.Trim(), 0m); }
            catch { return 0m; }
        }

        decimal MarginMayVal()
        {
            try { return Util.ParseDec(tbMarginM == null ? "" : tbMarginM.Text.Trim(), 0m); }
            catch { return 0m; }
        }

        // ---- 「重新计算价格」: 进货价 ×(1+利润%) = 零售价 / 批发价 ----
        //      quiet=true 用在取到筋斗云订单后的自动重算, 不改状态框, 也不自动预处理。
        void ApplyPrices(bool quiet)
        {
            // Needs at least a header plus one data row.
            if (data.Count < 2) { if (!quiet) lblMsg.Text = "没有数据: 先选 Excel 文件或筋斗云订单。"; return; }
            decimal rm = MarginVal(), mm = MarginMayVal();   // 零售利润%, 批发利润%
            int round = cbRound == null ? 0 : Math.Max(0, cbRound.SelectedIndex);
            int changed = 0;
            // Combo indices minus 1 give the source columns; -1 means unmapped. Without a cost
            // column (cc < 0) every row is skipped.
            int cc = maps[7].SelectedIndex - 1, rc = maps[8].SelectedIndex - 1, mc = maps[9].SelectedIndex - 1;   // 进货价/零售价/批发价映射到的列
            for (int r = 1; r < data.Count; r++)
            {
                string[] row = data[r];
                // Rows too short for the mapped cost, retail and wholesale columns are left unchanged.
                if (row == null || cc < 0 || row.Length <= Math.Max(cc, Math.Max(rc, mc))) continue;
                decimal cost = Util.ParseDec(row[cc], 0m);   // 按 Excel 里的进货价算
                // Rows whose cost parses to 0 or less keep their prices. For example, cost 2.35
                // with margins 100% and 60% and mode 3 gives retail ceil(4.70) = 5 and wholesale
                // ceil(3.76) = 4.
                if (cost <= 0) continue;
                if (rc >= 0) row[rc] = RoundPrice(cost * (1 + rm / 100m), round).ToString("0.##", CultureInfo.InvariantCulture);
                         // 零售价 = 进货价 × (1 + 零售利润%)
                if (mc >= 0) row[mc] = RoundPrice(cost * (1 + mm / 100m), round).ToString("0.##", CultureInfo.InvariantCulture);
                         // 批发价 = 进货价 × (1 + 批发利润%)
                changed++;
            }
            if (!quiet)
            {
                lblMsg.ForeColor = Color.FromArgb(30, 126, 70);
                lblMsg.Text = "已重算 " + changed + " 个商品: 零售价 = 成本+" + rm.ToString("0.##") + "%, 批发价 = 成本+" + mm.ToString("0.##") + "%, " + (cbRound == null ? "不凑整" : cbRound.Text) + "。";
                // A quiet call neither reports nor previews; an interactive one reruns the preview
                // when a supplier is set, so the grids show the new prices.
                if (ProvVal() != "") PreviewImport();
            }
        }

        // 价格凑整: 让零售价/批发价落到好看的数字上
        static decimal RoundPrice(decimal v, int mode)
        {
            // Zero or negative input always gives 0, whatever the mode.
            if (v <= 0) return 0;
            switch (mode)
            {
                case 1: return Math.Round(v, 0, MidpointRounding.AwayFromZero);        // 四舍五入到整数
                // For 12.34: mode 2 gives ceil(24.68) / 2 = 12.5, mode 4 gives 15, mode 5 gives
                // 20, mode 1 gives 12.
                case 2: return Math.Ceiling(v * 2) / 2;                                // 进位到 0.5
                case 3: return Math.Ceiling(v);                                        // 进位到整数
                case 4: return Math.Ceiling(v / 5) * 5;                                // 进位到 5
                case 5: return Math.Ceiling(v / 10) * 10;                              // 进位到 10
                case 6:   // 尾数 .90 (别低于原价)
                {
                    // 12.34 gives 12.9 because that is not below the price; 12.95 would give 12.9,
                    // which is below, so 13.9 is returned.
                    decimal x = Math.Floor(v) + 0.9m;
                    return x >= v ? x : x + 1;
                }
                case 7:   // 尾数 .99 (别低于原价)
                {
                    decimal x = Math.Floor(v) + 0.99m;
                    return x >= v ? x : x + 1;
                }
                // Mode 0 and any unknown index just round to cents.
                default: return Math.Round(v, 2, MidpointRounding.AwayFromZero);
            }
        }

        // -- 扫描文件生成本次要做的事(不写库): 按货号/条码匹配库内商品, 分成冲突/变价/更新/新增
        void PreviewImport()
        {
            // Needs a header plus at least one data row.
            if (data.Count < 2) { lblMsg.Text = "没有数据"; return; }
            int[] map = new int[TLBL.Length];
            // Combo index minus 1 gives the source column, so "not imported" (index 0) becomes -1.
            for (int i = 0; i < maps.Length; i++) map[i] = maps[i].SelectedIndex - 1;   // -1 = 不导入
            // A row can only be located by barcode or code, so at least one of them must be
            // mapped.
            if (map[0] < 0 && map[1] < 0)
            {
                MessageBox.Show(Lang.Tr("至少要映射\"条码\"或\"货号\"其中一列, 否则无法定位商品。"), Lang.Tr("提示"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The supplier must resolve to a positive EmpresaID, because every written row and the
            // purchase document use it.
            if (ProvVal() == "" || ProvID(ProvVal()) <= 0)
            {
                MessageBox.Show("请先选择供应商 (手输名称时要能对上供应商资料)。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                cboProv.Focus();
                return;
            }

            // All pending state is rebuilt from scratch, so checks and failures from an earlier
            // preview do not carry over.
            pendMap = map;
            pending.Clear();
            pendingFound.Clear();
            pendingChecked.Clear();
            pendingLine.Clear();
            pendSkip = 0;
            dgvBad.Rows.Clear(); dgvChg.Rows.Clear(); dgvNew.Rows.Clear(); dgvGood.Rows.Clear(); dgvOld.Rows.Clear();
            dgvFail.Rows.Clear();
            if (tpFail != null) tpFail.Text = "导入失败 (0)";
            int bad = 0, chg = 0;
            List<string[]> cmpRows = new List<string[]>();   // 冲突行的对照数据, 供下方对比表
            try
            {
                using (OdbcConnection c = Db.Open())
                {
                    // 先把各行放进分开的列表，最后再按分组排在一起显示。
                    List<string[]> tRow = new List<string[]>();
                    List<string> tFound = new List<string>();
                    List<int> tCat = new List<int>();
                    List<string> tAid = new List<string>();
                    List<string> tBarra = new List<string>();
                    List<string> tNom = new List<string>();
                    List<string> tLineText = new List<string>();
                    List<string> tReason = new List<string>();
                    List<string> tOcost = new List<string>();
                    List<string> tNcost = new List<string>();
                    List<string> tOret = new List<string>();
                    List<string> tNret = new List<string>();
                    List<string> tOmay = new List<string>();
                    List<string> tNmay = new List<string>();
                    for (int r = 1; r < data.Count; r++)
                    {
                        string[] row = data[r];
                        // Fully empty rows are dropped silently; they go neither to the failure
                        // list nor into pendSkip.
                        if (RowEmpty(row)) continue;
                        string barra = map[0] >= 0 ? Cell(row, map[0]) : "";          // 条码
                        string aid = map[1] >= 0 ? Cell(row, map[1]) : "";            // 货号
                        // Rows whose mapped barcode and code are both blank are listed as
                        // failures; the line number is r + 1 because the header is row 1.
                        if (barra == "" && aid == "")
                        {
                            pendSkip++;                                   // 两列都没映射(或该行为空), 没法定位商品
                            AddFail((r + 1).ToString(), aid, barra,
                                map[2] >= 0 ? Cell(row, map[2]) : "",
                                "条码和货号都是空的, 无法定位商品 (没映射到 / 该行为空)");
                            continue;
                        }
                        // The lookups run separately by code and by barcode. The code's match
                        // takes priority, and a conflict means both matched but to different
                        // items.
                        string foundA = aid != "" ? Scalar(c, null, "SELECT ArticuloID FROM articulo WHERE ArticuloID=? LIMIT 1", aid) : "";
                        string foundB = barra != "" ? Scalar(c, null, "SELECT ArticuloID FROM articulo WHERE CodigoBarra=? LIMIT 1", barra) : "";
                        string found = foundA != "" ? foundA : foundB;
                        bool conflict = foundA != "" && foundB != "" && foundA != foundB;

                        string cat; int catId;
                        string curOCost = "", fCost = "", curNm = "", curORet = "", fRet = "", curOMay = "", fMay = "", curCodeBar = "";
                        if (found == "")
                        {
                            cat = "新增"; catId = 3;
                        }
                        else
                        {
                            // 找到已有商品 —— 比对进货价/零售价/批发价三个关键字段
                            curOCost = Scalar(c, null, "SELECT CONVERT(PrecioCoste,CHAR) FROM articulo WHERE ArticuloID=?", found);
                            curNm = Scalar(c, null, "SELECT IFNULL(NombreES,'') FROM articulo WHERE ArticuloID=?", found);
                            fCost = map[7] >= 0 ? Cell(row, map[7]) : "";
                            // Prices count as changed only when both the stored and file values
                            // are present and differ after FmtMoney, so "5.00" against "5" is no
                            // change.
                            bool costDiff = curOCost != "" && fCost != "" && FmtMoney(curOCost) != FmtMoney(fCost);
                            curORet = map[8] >= 0 ? Scalar(c, null, "SELECT CONVERT(PrecioDetalle,CHAR) FROM articulo WHERE ArticuloID=?", found) : "";
                            fRet = map[8] >= 0 ? Cell(row, map[8]) : "";
                            bool retDiff = curORet != "" && fRet != "" && FmtMoney(curORet) != FmtMoney(fRet);
                            // 批发价
                            curOMay = map[9] >= 0 ? Scalar(c, null, "SELECT CONVERT(PrecioMayor,CHAR) FROM articulo WHERE ArticuloID=?", found) : "";
                            fMay = map[9] >= 0 ? Cell(row, map[9]) : "";
                            bool mayDiff = curOMay != "" && fMay != "" && FmtMoney(curOMay) != FmtMoney(fMay);
                            // 库内这条商品现在绑的条码，用于判断“条码冲突”
                            curCodeBar = barra != "" ? Scalar(c, null, "SELECT IFNULL(CodigoBarra,'') FROM articulo WHERE ArticuloID=?", found) : "";
                            // 文件条码 vs 库内绑的条码不一致
                            bool barMismatch = barra != "" && curCodeBar != "" && curCodeBar != barra;
                            // idMismatch covers a code not found while its barcode points to an
                            // item with a different id.
                            bool idMismatch = foundA == "" && aid != "" && foundB != "" && aid != foundB;

                            string varparts = "";
                            if (costDiff) varparts += "进价变 ";
                            if (retDiff) varparts += "零售变 ";
                            if (mayDiff) varparts += "批发变 ";

                            // Checks run in priority order: code/barcode conflict, barcode
                            // mismatch, code mismatch, then price changes, otherwise unchanged.
                            // Only the first three count as bad.
                            if (conflict)
                            {
                                cat = "冲突(条码→一品,货号→另一品)"; catId = 0; bad++;
                            }
                            else if (barMismatch)
                            {
                                cat = "条码与库不一致"; catId = 0; bad++;
                            }
                            else if (idMismatch)
                            {
                                cat = "货号与库不一致"; catId = 0; bad++;
                            }
                            else if (varparts != "")
                            {
                                cat = varparts.Trim(); catId = 1; chg++;
                            }
                            else
                            {
                                cat = "更新"; catId = 2;
                            }
                        }

                        tRow.Add(row);
                        tFound.Add(found);
                        tCat.Add(catId);
                        tAid.Add(aid);
                        tBarra.Add(barra);
                        tNom.Add(curNm);
                        tLineText.Add((r + 1).ToString());
                        tReason.Add(cat);
                        tOcost.Add(curOCost);
                        tNcost.Add(fCost);
                        tOret.Add(curORet);
                        tNret.Add(fRet);
                        tOmay.Add(curOMay);
                        tNmay.Add(fMay);
                        // Each conflict row also queues one line for the comparison grid, filled
                        // after the main loop.
                        if (catId == 0) cmpRows.Add(new string[] { aid, barra, found, curCodeBar, foundB, foundA, curNm, cat });
                    }
                    // 按「冲突 → 变价 → 更新 → 新增」排序
                    int[] order = new int[tRow.Count];
                    for (int k = 0; k < order.Length; k++) order[k] = k;
                    // Rows are ordered by category number: 0 conflicts, 1 price changes, 2
                    // unchanged, 3 new.
                    Array.Sort(order, delegate (int p, int q) { return tCat[p].CompareTo(tCat[q]); });

                    // 按排序结果放进对应表格, 行的 Tag 记 pending 下标
                    for (int k = 0; k < order.Length; k++)
                    {
                        int o = order[k];
                        pending.Add(tRow[o]);
                        pendingFound.Add(tFound[o]);
                        // 冲突默认不勾选(人工确认), 其他默认勾选
                        pendingChecked.Add(tCat[o] != 0);
                        pendingLine.Add(tLineText[o]);
                        // Category picks the grid: 3 new, 2 unchanged, 1 price change, 0 conflict.
                        DataGridView g2 = tCat[o] == 3 ? dgvNew : tCat[o] == 2 ? dgvGood : tCat[o] == 1 ? dgvChg : dgvBad;
                        int idx = g2.Rows.Add(null, tAid[o], tBarra[o], tNom[o], tReason[o], FmtMoney(tOcost[o]), FmtMoney(tNcost[o]), FmtMoney(tOret[o]), FmtMoney(tNret[o]), FmtMoney(tOmay[o]), FmtMoney(tNmay[o]));
                        // The Tag is the index just added to pending, which SyncChk, the check
                        // helpers and ShowCompareFor rely on.
                        g2.Rows[idx].Tag = pending.Count - 1;   // 存 pending 下标
                        g2.Rows[idx].Cells["chk"].Value = (tCat[o] != 0);
                    }
                }
                foreach (string[] cr in cmpRows)
                    dgvOld.Rows.Add(cr[0], cr[1], cr[2], cr[3], cr[4], cr[5], cr[6], cr[7]);
                lblMsg.ForeColor = Color.FromArgb(30, 126, 70);
                // Price-change rows are counted as abnormal together with conflicts; "importable"
                // is everything else pending.
                lblMsg.Text = "预处理完成: 异常商品 " + (bad + chg) + " 个, 可导入 " + (pending.Count - bad - chg) + " 个, 跳过空行 " + pendSkip + " 个。"
                            + "\r\n请到下方「冲突商品」「变价商品」「可导入的商品」分页查看: 勾选决定导不导。"
                            + (dgvFail.Rows.Count > 0 ? "\r\n另有 " + dgvFail.Rows.Count + " 行无法处理, 见「导入失败」页。" : "");
                btnConfirm.Enabled = pending.Count > 0;
                // 自动切到有内容的分页
                if (tabMain != null && tabMain.TabPages.Count >= 6)
                {
                    // The first page with rows is shown, checked in the order unchanged, changes,
                    // new, conflicts; with none, the file preview.
                    int tIdx = dgvGood.Rows.Count > 0 ? 4 : (dgvChg.Rows.Count > 0 ? 2 : (dgvNew.Rows.Count > 0 ? 3 : (dgvBad.Rows.Count > 0 ? 1 : 0)));
                    tabMain.SelectedIndex = tIdx;
                }
            }
            catch (Exception ex)
            {
                lblMsg.ForeColor = Color.FromArgb(192, 57, 43);
                lblMsg.Text = "预览失败: " + ex.Message;
            }
        }

        // -- 确认导入: 勾选的行里, 新商品 INSERT, 已有商品 UPDATE, 改前值记进 oldData
        void ConfirmImport()
        {
            // Works from the last preview's pending lists and pendMap, not from the current
            // combos.
            if (pending.Count == 0) { lblMsg.Text = "没有待导入的商品, 请先「预览导入」。"; return; }
            if (ProvVal() == "") { MessageBox.Show("请先选择供应商。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            int[] map = pendMap;
            int added = 0, updated = 0, failed = 0;
            try
            {
                // Images embedded in the source file are extracted first, so rows without an
                // explicit image can still be matched by barcode or code. Extraction errors are
                // ignored and the import goes on without them.
                imgMap.Clear();
                foreach (var kv in ExtractImgs()) imgMap[kv.Key] = kv.Value;
                if (imgMap.Count > 0)
                {
                    lblMsg.ForeColor = Color.FromArgb(91, 102, 118);
                    lblMsg.Text = "已提取内嵌图片 " + imgMap.Count + " 个候选, 正在导入...";
                    Application.DoEvents();
                }
            }
            catch { }

            if (tpFail != null) tpFail.Text = "导入失败 (" + dgvFail.Rows.Count + ")";
            List<string> ids = new List<string>();
            List<string[]> okLines = new List<string[]>();
            // Old values from a previous import are cleared so the history entry holds only this
            // run's changes.
            oldData.Length = 0;
            try
            {
                using (OdbcConnection c = Db.Open())
                {
                    for (int i = 0; i < pending.Count; i++)
                    {
                        // 只有被勾选的行才真正入库
                        if (i < pendingChecked.Count && !pendingChecked[i]) continue;
                        string[] row = pending[i];
                        string found = pendingFound[i];
                        // The file line recorded at preview time is used in failure rows, falling
                        // back to i + 1.
                        string rowText = i < pendingLine.Count ? pendingLine[i] : (i + 1).ToString();
                        // 匹配用条码(map[0])+货号(map[1]); 新建时没有货号就拿条码当 ArticuloID
                        string barIn = map[0] >= 0 ? Cell(row, map[0]) : "";   // 文件条码
                        string idIn = map[1] >= 0 ? Cell(row, map[1]) : "";   // 文件货号
                        // A new item without a code uses its barcode as ArticuloID, and the same
                        // id is recorded for undo and the purchase document.
                        string aid = idIn != "" ? idIn : barIn;
                        if (found == "")
                        {
                            string err;
                            if (CreateArticle(c, row, map, aid, barIn, out err)) { added++; ids.Add(aid); okLines.Add(EntLine(aid, barIn, row, map)); }
                            else
                            {
                                failed++;
                                AddFail(rowText, aid, barIn, "", "新建商品失败: " + (err == null ? "未知错误" : err));
                            }
                        }
                        else
                        {
                            // 更新放事务里, 失败就整条回滚
                            OdbcTransaction tranA = c.BeginTransaction();
                            try
                            {
                                StringBuilder det = new StringBuilder();
                                UpdateOne(c, tranA, found, row, map, "excel", det);
                                // Successful rows are added to okLines with the matched id, so the
                                // purchase document references the existing item.
                                tranA.Commit(); updated++; okLines.Add(EntLine(found, barIn, row, map));
                            }
                            catch (Exception ex)
                            {
                                try { tranA.Rollback(); } catch { }
                                failed++;
                                AddFail(rowText, found, barIn, "", "更新商品失败: " + ex.Message);
                            }
                        }
                        // 附带图片 —— 优先用这行显式给的图片, 没有再按条码/货号在提取的图片里找
                        // 放在事务外面, 图片失败不影响价格
                        try
                        {
                            // Images attach to the matched id for existing items and to the new id
                            // for created ones. An explicit image column is tried first, and the
                            // extracted images only when that fails.
                            string actAid = (found == "" ? aid : found);
                            bool imgOk = false;
                            int imgCol = TLBL.Length - 1;   // 图片列 = 最后一列
                            if (map.Length > imgCol && map[imgCol] >= 0)
                                imgOk = ImportRowImage(actAid, Cell(row, map[imgCol]));
                            string imgFp;
                            if (!imgOk && imgMap.Count > 0 && TryImgMap(actAid, barIn, out imgFp))
                                ImportRowImage(actAid, imgFp);
                        }
                        catch { }
                    }
                }
                // ---- 生成进货单: 勾了「生成进货单」就按导入成功的行建一张进货单 ----
                string purchaseDocNo = "", docWarn = "";
                // A purchase document is built only when the option is checked and at least one
                // row succeeded; "sub" mode skips it with a warning.
                if (chkDoc != null && chkDoc.Checked && okLines.Count > 0)
                {
                    if (StockMode() == "sub")
                        docWarn = "库存方式是「减少库存」, 不是进货, 已跳过生成进货单";
                    else
                    {
                        try { purchaseDocNo = MakePurchaseDoc(okLines); }
                        catch (Exception ex) { docWarn = ex.Message; }
                    }
                }
                // History is written even when every row failed, recording the new ids, the old
                // values of updated items and the document number.
                RecordImport(ids, oldData.ToString(), purchaseDocNo);
                lblMsg.ForeColor = Color.FromArgb(30, 126, 70);
                lblMsg.Text = "导入完成: 新增 " + added + " 个, 更新 " + updated + " 个, 失败 " + failed + " 个。\r\n"
                    + (failed > 0 ? "失败的 " + failed + " 个已列在「导入失败」页(含原因)。\r\n" : "")
                    + (purchaseDocNo != "" ? "已生成进货单 " + purchaseDocNo + " (进货日期 " + FechaVal() + ", " + okLines.Count + " 行)。\r\n" : "")
                    + (docWarn != "" ? ("进货单未生成: " + docWarn + "\r\n") : "")
                    + "已记入导入历史, 可在「导入记录」里恢复。";
                if (failed > 0 && tabMain != null) { tabMain.SelectedTab = tpFail; }
                string docPart = purchaseDocNo != "" ? ("\r\n\r\n已生成进货单: " + purchaseDocNo + "\r\n(进货日期 " + FechaVal() + ", " + okLines.Count + " 行)") : "";
                string warnPart = docWarn != "" ? ("\r\n\r\n进货单未生成: " + docWarn) : "";
                string failPart = failed > 0 ? "\r\n\r\n失败的明细见「导入失败」分页。" : "";
                MessageBox.Show("导入完成!" + "\r\n新增 " + added + " 个, 更新 " + updated + " 个, 失败 " + failed + " 个。" + docPart + warnPart + failPart, "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Clearing pending and disabling confirm makes a second confirm require another
                // preview.
                pending.Clear();
                btnConfirm.Enabled = false;
            }
            catch (Exception ex)
            {
                lblMsg.ForeColor = Color.FromArgb(192, 57, 43);
                lblMsg.Text = "导入失败: " + ex.Message;
            }
        }

        // ---------- 生成进货单 ----------
        DateTimePicker dtpFecha;
        CheckBox chkDoc;

        string FechaVal()
        {
            // Formats the chosen purchase date as yyyy-MM-dd, falling back to today if reading the
            // picker throws.
            try { return dtpFecha.Value.ToString("yyyy-MM-dd"); }
            catch { return DateTime.Now.ToString("yyyy-MM-dd"); }
        }

        // 统一填在每个商品上的起批量; 不统一就沿用 Excel 里的值
        NumericUpDown numMayoreo;
        CheckBox chkMayoreo;
        TextBox tbMargin;
        TextBox tbMarginM;

        decimal MayoreoVal()
        {
            // 6 is the fallback, the same as numMayoreo's initial value.
            try { return numMayoreo == null ? 6m : numMayoreo.Value; } catch { return 6m; }
        }

        // 进货单的一行: {货号, 条码, 名称, 进价, 数量}
        string[] EntLine(string aid, string barra, string[] row, int[] map)
        {
            // Order matters: MakePurchaseDoc reads v[0] id, v[1] barcode, v[2] name, v[3] cost and
            // v[4] quantity.
            return new string[] {
                aid == null ? "" : aid,
                barra == null ? "" : barra,
                (map[2] >= 0 ? Cell(row, map[2]) : ""),   // 列2=西文名
                (map[7] >= 0 ? Cell(row, map[7]) : ""),   // 列7=进价
                (map[6] >= 0 ? Cell(row, map[6]) : "") }; // 列6=数量
        }

        // 进货单号 = "进货日期年月 + 顺序"  如 202605000001
        string MakePurchaseDoc(List<string[]> okLines)
        {
            // Takes the next number in the purchase month's range and inserts the header and every
            // line in one transaction, returning the number. On any error it rolls back and
            // rethrows, which ConfirmImport shows as the document warning.
            string doc = "";
            string fecha = FechaVal();
            using (OdbcConnection c = Db.Open())
            {
                OdbcTransaction t = c.BeginTransaction();
                try
                {
                    // 取号 + INSERT 同一事务
                    long ym = 0;
                    // The first six digits of yyyy-MM-dd are the year and month; if they do not
                    // parse, the current month is used.
                    long.TryParse(fecha.Replace("-", "").Substring(0, 6), out ym);
                    if (ym <= 0) { long tmp = 0; long.TryParse(DateTime.Now.ToString("yyyyMM"), out tmp); ym = tmp; }
                    // Each month owns a block of one million numbers starting at year-month ×
                    // 1,000,000.
                    long rangeLo = ym * 1000000L;             // 本月区间下界
                    long rangeHi = (ym + 1) * 1000000L;       // 本月区间上界
                    string sMax = Db.TxText(c, t, "SELECT CONVERT(MAX(DocumentoNo),CHAR) FROM albaranproveedor WHERE DocumentoNo >= " + rangeLo + " AND DocumentoNo < " + rangeHi);
                    long seq = 1;   // 本月第一单 = 序号 1
                    if (!string.IsNullOrEmpty(sMax))
                    {
                        long maxv = 0;
                        // With the month's highest number at rangeLo + 41, seq becomes 42; an
                        // empty month starts at rangeLo + 1.
                        if (long.TryParse((sMax ?? "").Trim(), out maxv) && maxv >= rangeLo)
                            seq = maxv - rangeLo + 1;      // 本月已有号中最大序号 + 1 = 下一个序号
                    }
                    long doc2 = rangeLo + seq;
                    doc = doc2.ToString(CultureInfo.InvariantCulture);
                    if (doc == "") throw new Exception("取号失败");
                    decimal totalAmt = 0, totalQty = 0;
                    foreach (string[] v in okLines)
                    {
                        // Total is the sum of cost × quantity, e.g. lines (2.5 × 4) and (3 × 2)
                        // give 16 with quantity 6; unparseable values take part as whatever
                        // Util.ParseDec returns with 0m.
                        totalAmt += Util.ParseDec(v[3], 0m) * Util.ParseDec(v[4], 0m);
                        totalQty += Util.ParseDec(v[4], 0m);
                    }
                    string obs = "招财宝导入 " + Path.GetFileName(path);
                    // Observacion is cut to 200 characters.
                    if (obs.Length > 200) obs = obs.Substring(0, 200);
                    // 单据表头
                    Db.Exec(c, t, "INSERT INTO albaranproveedor (DocumentoNo, EmpresaID, SucursalID, ReglaIVA, IVASerie, PrecioUsado, Total, CantidadTotal, LineaTotal, Fecha, FechaEntrada, TiempoUltimoActualizar, AlmacenID, OperadorID, Observacion) VALUES (?, ?, 0, 0, 1, 10, ?, ?, ?, ?, NOW(), NOW(), 1, ?, ?)",
                        doc, ProvID(ProvVal()).ToString(CultureInfo.InvariantCulture), totalAmt.ToString(CultureInfo.InvariantCulture), totalQty.ToString(CultureInfo.InvariantCulture), okLines.Count.ToString(CultureInfo.InvariantCulture), fecha, admin.Id.ToString(CultureInfo.InvariantCulture), obs);
                    // Lines get OrdenNo 0, 1, 2… in okLines order, and empty cost or quantity are
                    // written as "0".
                    int idx = 0;
                    foreach (string[] v in okLines)
                    {
                        // 单据明细: 货号为空就记 "-" 占位(表体 ArticuloID 不能空)
                        Db.Exec(c, t, "INSERT INTO albaranproveedorarticulo (DocumentoNo, ArticuloID, PropCount, PropID1, PropID2, Propiedad, SerialNo, CodigoBarra, CodigoBarraBalanza, NombreES, NombreCN, Precio, Cantidad, IVA, REQ, Descuento, DescuentoCambioProhibido, PrecioCoste, Comentario, NecesitaSerialNo, Temporal, OrdenNo) VALUES (?, ?, 0, '', '', '', '', ?, 0, ?, '', ?, ?, 0, 0, 0, 0, 0, '', 0, 0, ?)",
                            doc, v[0] == "" ? "-" : v[0], v[1], v[2], v[3] == "" ? "0" : v[3], v[4] == "" ? "0" : v[4], idx.ToString(CultureInfo.InvariantCulture));
                        idx++;
                    }
                    t.Commit();
                }
                catch { try { t.Rollback(); } catch { } throw; }
            }
            return doc;
        }

        // 导入记录(可撤销): 这次导入的新商品货号、改前数据和进货单号
        void RecordImport(List<string> ids, string od, string purchaseDocNo = "")
        {
            // Creates the history table when missing and adds the OldData and DocNo columns; the
            // ALTERs fail harmlessly when the columns already exist. Any failure leaves the import
            // without a history entry and no message.
            try
            {
                Db.Exec("CREATE TABLE IF NOT EXISTS hiperpos_import (ID INT AUTO_INCREMENT PRIMARY KEY, FechaHora DATETIME, FileName VARCHAR(255), Added INT, Ids TEXT, OldData TEXT, Status VARCHAR(20))");
                try { Db.Exec("ALTER TABLE hiperpos_import ADD COLUMN OldData TEXT"); } catch { }
                try { Db.Exec("ALTER TABLE hiperpos_import ADD COLUMN DocNo VARCHAR(32) DEFAULT ''"); } catch { }  // 这次生成的进货单号, 撤销时用
                // Only ids of newly created items are listed; updated items are known through
                // OldData.
                string idStr = string.Join(",", ids.ToArray());
                string fname = path != "" ? Path.GetFileName(path) : "";
                using (OdbcConnection c = Db.Open())
                using (OdbcCommand cmd = Cmd(c, null, "INSERT INTO hiperpos_import (FechaHora, FileName, Added, Ids, OldData, Status, DocNo) VALUES (NOW(), ?, ?, ?, ?, 'done', ?)",
                    fname, ids.Count, idStr, od ?? "", purchaseDocNo ?? ""))
                    cmd.ExecuteNonQuery();
            }
            catch { }
        }

        // ==================== 图片匹配与导入 ====================

        // 依映射由 data 行拿出用于识别图片的键(条码 + 货号)
        string RowKeyOf(int[] mp, int idx)
        {
            // Joins the trimmed barcode and code with a newline, leaving the code out when it
            // equals the barcode: ("123", "A7") gives "123\nA7", ("123", "123") gives "123".
            // Out-of-range rows give "".
            if (idx < 0 || idx >= data.Count) return "";
            StringBuilder sb = new StringBuilder();
            string b = mp[0] >= 0 ? Cell(data[idx], mp[0]) : "";
            string c = mp[1] >= 0 ? Cell(data[idx], mp[1]) : "";
            if (!string.IsNullOrEmpty(b)) sb.Append(b.Trim());
            if (!string.IsNullOrEmpty(c) && c.Trim() != b.Trim())
            {
                if (sb.Length > 0) sb.Append('\n');
                sb.Append(c.Trim());
            }
            return sb.ToString();
        }

        // 展开文档/压缩包/Excel 里嵌入的图片
        // 返回 图片名(大写) → 提取出来的本地文件路径
        Dictionary<string, string> ExtractImgs()
        {
            // Returns an uppercase image key → extracted file map, built from candidate names for
            // each extracted image. Only the listed archive, document and spreadsheet extensions
            // are extracted; others, including CSV, give an empty map.
            Dictionary<string, string> map = new Dictionary<string, string>();
            if (path == "") return map;
            string ext = Path.GetExtension(path).ToLower();
            bool needExtract = ext == ".xls" || ext == ".xlsx" || ext == ".xlsm" || ext == ".pdf"
                            || ext == ".zip" || ext == ".rar" || ext == ".7z";
            if (!needExtract) return map;   // 只有 pdf/xls/xlsx/zip/rar/7z 才抽取

            // Each run extracts into a fresh timestamped folder under the temp path; if it cannot
            // be created, no images are used.
            string outDir = Path.Combine(Path.GetTempPath(), "hipsdoc_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"));
            try { Directory.CreateDirectory(outDir); } catch { return map; }
            try
            {
                // 让抽图按"行键"给图片命名, 图片按行的条码/货号对上
                int[] mp = pendMap;
                // Before any preview, the current combo selections stand in for pendMap.
                if (mp == null && maps != null)
                {
                    // 还没预处理时, 临时按当前映射
                    mp = new int[maps.Length];
                    for (int i = 0; i < maps.Length; i++) mp[i] = (maps[i] != null ? maps[i].SelectedIndex - 1 : -1);
                }
                if (mp != null && mp.Length >= 2 && (mp[0] >= 0 || mp[1] >= 0))
                {
                    // The static providers let DocExtract name images by the barcode/code key of
                    // the sheet row they sit on, with the ordered list as a fallback for the n-th
                    // image.
                    DocExtract.RowKeyProvider = (int r) => RowKeyOf(mp, r);
                    // 有序行键: 用作"按顺序第 n 张"的兜底
                    List<string> ordered = new List<string>();
                    for (int i = 1; i < data.Count; i++)
                    {
                        string ck = RowKeyOf(mp, i);
                        if (!string.IsNullOrEmpty(ck)) ordered.Add(ck);
                    }
                    DocExtract.OrderedKeyProvider = (int r) =>
                    {
                        if (r < 0 || r >= ordered.Count) return null;
                        return ordered[r];
                    };
                }
            }
            catch { }
            string extractNote;
            DocExtract.ExtractImages(path, outDir, out extractNote);
            // Both providers are cleared once extraction finishes, so no later extraction uses
            // this import's keys.
            DocExtract.RowKeyProvider = null;
            DocExtract.OrderedKeyProvider = null;
            // 列出抽出的文件实际名称
            foreach (string f in Directory.GetFiles(outDir))
            {
                if (Path.GetExtension(f).ToLower() == ".txt") continue;   // 跳过说明文件(.txt)
                if (!ImgImp.IsImage(f)) continue;
                // Keys are uppercased, and when two files give the same candidate key the first
                // file listed keeps it.
                foreach (string ck in ImgImp.Candidates(Path.GetFileName(f)))
                {
                    string k = ck.Trim().ToUpper();
                    if (!map.ContainsKey(k)) map[k] = f;
                }
            }
            return map;
        }

        // 一行的图片: 可以是文件名(相对导入文件所在目录)、完整路径或 http(s) 地址
        bool ImportRowImage(string aid, string imgName)
        {
            // Accepts a path relative to the import file's folder, an absolute path or an http(s)
            // URL, and returns true only when ImgImp.ImportOne reports a positive result. Empty
            // arguments or any exception give false.
            if (string.IsNullOrEmpty(aid) || string.IsNullOrEmpty(imgName)) return false;
            try
            {
                string fp = imgName.Trim();
                // A relative name is resolved next to the import file only if that file exists;
                // otherwise the name is used as given.
                if (!Path.IsPathRooted(fp) && path != "")
                {
                    string near = Path.Combine(Path.GetDirectoryName(path), fp);
                    if (File.Exists(near)) fp = near;
                }
                string msg; long gid; List<string> usedIds; int w, h;
                if (fp.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || fp.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    // A download goes to a uniquely named temp file that is deleted in the finally
                    // block, whether or not the import succeeds.
                    string tmp = Path.Combine(Path.GetTempPath(), "wkimg_" + Guid.NewGuid().ToString("N") + ".jpg");
                    try
                    {
                        byte[] raw = JdOrderApi.FetchBytes(fp);
                        if (raw == null || raw.Length == 0) return false;
                        File.WriteAllBytes(tmp, raw);
                        byte[] jpg = ImgImp.Normalize(tmp, out w, out h);
                        return ImgImp.ImportOne(aid, jpg, out msg, out gid, out usedIds) > 0;
                    }
                    finally
                    {
                        try { File.Delete(tmp); } catch { }
                    }
                }
                if (!File.Exists(fp)) return false;
                byte[] bytes = ImgImp.Normalize(fp, out w, out h);
                return ImgImp.ImportOne(aid, bytes, out msg, out gid, out usedIds) > 0;
            }
            catch { return false; }
        }

        // 在提取出的图片里按 条码 → 货号 找候选
        bool TryImgMap(string aid, string barra, out string fp)
        {
            // Tries barcode candidates before code candidates and returns the first key present in
            // imgMap.
            fp = null;
            if (imgMap.Count == 0) return false;
            List<string> keys = new List<string>();
            if (!string.IsNullOrEmpty(barra)) keys.AddRange(ImgImp.Candidates(barra));
            if (!string.IsNullOrEmpty(aid) && aid != barra) keys.AddRange(ImgImp.Candidates(aid));
            foreach (string k0 in keys)
            {
                string k = k0.Trim().ToUpper();
                if (imgMap.ContainsKey(k)) { fp = imgMap[k]; return true; }
            }
            return false;
        }

        // 先在提取出的图片里找, 没有再用行里给的图片文件
        bool ImgSyncOk(string aid, string barra, string img)
        {
            // Opposite order from ConfirmImport: extracted images are searched first, and the
            // row's own image name only when none match.
            if (aid == "" && barra == "") return false;
            try
            {
                string fp = null;
                if (imgMap.Count > 0)
                {
                    List<string> keys = new List<string>();
                    keys.AddRange(ImgImp.Candidates(barra != "" ? barra : aid));
                    if (aid != "" && aid != barra) keys.AddRange(ImgImp.Candidates(aid));
                    foreach (string k0 in keys)
                    {
                        string k = k0.Trim().ToUpper();
                        if (imgMap.ContainsKey(k)) { fp = imgMap[k]; break; }
                    }
                }
                if (fp == null && img != "")
                {
                    string p = img;
                    if (!Path.IsPathRooted(p) && path != "") p = Path.Combine(Path.GetDirectoryName(path), img);
                    if (File.Exists(p)) fp = p;
                }
                if (fp == null || !File.Exists(fp)) return false;
                int w, h; string msg; long gid; List<string> usedIds;
                byte[] bytes = ImgImp.Normalize(fp, out w, out h);
                return ImgImp.ImportOne(aid, bytes, out msg, out gid, out usedIds) > 0;
            }
            catch { return false; }
        }

        // 更新已有商品: 价格/起批量/分类/供应商有变才写, 每个改动记审计; 再按库存方式加减库存
        // 返回改动的字段数
        int UpdateOne(OdbcConnection c, OdbcTransaction tx, string aid, string[] row, int[] map, string fuente, StringBuilder det)
        {
            // Reads the nine fields in one row joined by '|', so every later index (0 retail … 6
            // box qty, 7 class, 8 supplier) follows this SELECT order. If the item is missing,
            // Scalar returns "" and Split yields one element, which trips the length check and
            // rolls the row back. CONCAT_WS skips NULLs, so a NULL field is read as 0.
            string[] old = Scalar(c, tx, "SELECT CONCAT_WS('|', CONVERT(IFNULL(PrecioDetalle,0),CHAR), CONVERT(IFNULL(PrecioCoste,0),CHAR), CONVERT(IFNULL(PrecioMayor,0),CHAR), CONVERT(IFNULL(PrecioSocio,0),CHAR), CONVERT(IFNULL(PrecioInternet,0),CHAR), CONVERT(IFNULL(CantidadPorUnidad,0),CHAR), CONVERT(IFNULL(CantidadPorUnidad2,0),CHAR), CONVERT(IFNULL(ClaseID,0),CHAR), CONVERT(IFNULL(EmpresaID,0),CHAR)) FROM articulo WHERE ArticuloID=?", aid).Split('|');
            if (old.Length < 9) throw new Exception("读原值失败");
            // Stock in warehouse 1 is read before any change so undo can restore it; a missing
            // stock row is recorded as an empty value.
            string oldStock = Scalar(c, tx, "SELECT CONVERT(stock,CHAR) FROM stock WHERE ArticuloID=? AND AlmacenID=1 LIMIT 1", aid);
            oldData.Append(aid).Append('|').Append(string.Join("|", old)).Append('|').Append(oldStock).Append(';');
            // nv starts as a copy of the stored values, so fields that are unmapped or blank in
            // the file keep their current value.
            string[] nv = new string[9];
            for (int i = 0; i < 9; i++) nv[i] = old[i];
            // {map 下标, 字段下标}: 零售, 进价, 批发, 会员, 网络, 起批量, 箱价
            int[,] pairs = new int[,] { { 8, 0 }, { 7, 1 }, { 9, 2 }, { 10, 3 }, { 11, 4 }, { 12, 5 }, { 13, 6 } };
            for (int i = 0; i < 7; i++)
            {
                int src = pairs[i, 0], dst = pairs[i, 1];
                if (map[src] < 0) continue;
                string v = Cell(row, map[src]);
                if (v == "") continue;
                // Values are normalised through Util.ParseDec and written in invariant form, so
                // "4,50" style text is stored however ParseDec reads it.
                nv[dst] = Util.ParseDec(v, 0m).ToString(CultureInfo.InvariantCulture);
            }
            // The shared wholesale quantity overrides any mapped value for field 12.
            if (chkMayoreo != null && chkMayoreo.Checked) nv[5] = MayoreoVal().ToString(CultureInfo.InvariantCulture);
            if (map[4] >= 0)
            {
                string cls = Cell(row, map[4]);
                if (cls != "") nv[7] = cls.Trim();
            }
            string prov = ProvVal();
            // The chosen supplier wins; the row's supplier column is used only when none is
            // chosen, and an unresolved name keeps the stored EmpresaID.
            if (prov == "" && map[5] >= 0) prov = Cell(row, map[5]);
            long pid = ProvID(prov);
            if (pid > 0) nv[8] = pid.ToString(CultureInfo.InvariantCulture);
            string[] names = new string[] { "PrecioDetalle", "PrecioCoste", "PrecioMayor", "PrecioSocio", "PrecioInternet", "CantidadPorUnidad", "CantidadPorUnidad2", "ClaseID", "EmpresaID" };
            int changed = 0;
            bool any = false;
            for (int i = 0; i < 9; i++)
            {
                // Price and quantity fields compare as numbers, so "5.00" against "5" is
                // unchanged; class and supplier compare as trimmed text.
                if (i >= 7 ? old[i].Trim() != nv[i].Trim() : Dec(old[i]) != Dec(nv[i])) { any = true; break; }
            }
            if (any)
            {
                // One UPDATE writes all nine fields and stamps FechaPrecioCoste, but only when at
                // least one differs.
                Db.Exec(c, tx, "UPDATE articulo SET PrecioDetalle=?, PrecioCoste=?, PrecioMayor=?, PrecioSocio=?, PrecioInternet=?, CantidadPorUnidad=?, CantidadPorUnidad2=?, ClaseID=?, EmpresaID=?, FechaPrecioCoste=NOW() WHERE ArticuloID=?",
                    nv[0], nv[1], nv[2], nv[3], nv[4], nv[5], nv[6], nv[7], nv[8], aid);
                for (int i = 0; i < 9; i++)
                {
                    // Each differing field gets its own audit entry and counts toward the return
                    // value; det stops growing after about 3000 characters.
                    if (i >= 7 ? old[i].Trim() != nv[i].Trim() : Dec(old[i]) != Dec(nv[i]))
                    {
                        AuditLog.Price(c, tx, aid, names[i], old[i], nv[i], admin.Id, admin.Name, fuente);
                        changed++;
                        if (det.Length < 3000) det.Append(aid + " " + names[i] + " " + old[i] + " -> " + nv[i] + "\r\n");
                    }
                }
            }
            // Stock changes only when a quantity column is mapped and non-blank, independent of
            // whether any price changed.
            if (map[6] >= 0)
            {
                string q = Cell(row, map[6]);
                if (q != "")
                {
                    decimal qty = Util.ParseDec(q, 0m);
                    bool sub = StockMode() == "sub";
                    // Without a stock row one is created: with the quantity in add mode, or at 0
                    // in sub mode. Otherwise the quantity is added or subtracted in place.
                    if (Scalar(c, tx, "SELECT CONVERT(stock,CHAR) FROM stock WHERE ArticuloID=? AND AlmacenID=1 LIMIT 1", aid) == "")
                        Db.Exec(c, tx, "INSERT INTO stock (AlmacenID, ArticuloID, stock) VALUES (1,?,?)", aid, (sub ? 0m : qty).ToString(CultureInfo.InvariantCulture));
                    else
                        Db.Exec(c, tx, sub ? "UPDATE stock SET stock = stock - ? WHERE ArticuloID=? AND AlmacenID=1" : "UPDATE stock SET stock = stock + ? WHERE ArticuloID=? AND AlmacenID=1",
                            qty.ToString(CultureInfo.InvariantCulture), aid);
                }
            }
            return changed;
        }

        // 新建商品 + 库存行, 同一事务
        bool CreateArticle(OdbcConnection c, string[] row, int[] map, string aid, string barra, out string err)
        {
            // Inserts the articulo row and its warehouse-1 stock row in one transaction. Returns
            // false with err set when both names are blank or any statement fails.
            err = "";
            string nomEs = map[2] >= 0 ? Cell(row, map[2]) : "";
            string nomCn = map[3] >= 0 ? Cell(row, map[3]) : "";
            // A row without a Spanish or Chinese name is rejected before any database work.
            if (nomEs == "" && nomCn == "") { err = "没有名称"; return false; }
            try
            {
                OdbcTransaction t = c.BeginTransaction();
                try
                {
                    string[] nv = new string[7];
                    // Unmapped or blank price and quantity fields start at "0".
                    for (int i = 0; i < 7; i++) nv[i] = "0";
                    int[,] pairs = new int[,] { { 8, 0 }, { 7, 1 }, { 9, 2 }, { 10, 3 }, { 11, 4 }, { 12, 5 }, { 13, 6 } };
                    for (int i = 0; i < 7; i++)
                    {
                        int src = pairs[i, 0], dst = pairs[i, 1];
                        if (map[src] < 0) continue;
                        string v = Cell(row, map[src]);
                        if (v == "") continue;
                        nv[dst] = Util.ParseDec(v, 0m).ToString(CultureInfo.InvariantCulture);
                    }
                    if (chkMayoreo != null && chkMayoreo.Checked) nv[5] = MayoreoVal().ToString(CultureInfo.InvariantCulture);
                    // An unmapped class writes "0", and so does a mapped but blank one (see
                    // below).
                    string cls = map[4] >= 0 ? Cell(row, map[4]) : "0";
                    string prov = ProvVal();
                    if (prov == "" && map[5] >= 0) prov = Cell(row, map[5]);
                    long pid = ProvID(prov);
                    // An unresolved supplier is written as "0".
                    string provId = pid > 0 ? pid.ToString(CultureInfo.InvariantCulture) : "0";
                    if (cls == "") cls = "0";
                    Db.Exec(c, t, "INSERT INTO articulo (ArticuloID, CodigoBarra, NombreES, NombreCN, PrecioDetalle, PrecioCoste, PrecioMayor, PrecioEspecial, PrecioFactura, PrecioSocio, PrecioInternet, CantidadPorUnidad, CantidadPorUnidad2, ClaseID, FechaPrecioCoste, Descuento, EmpresaID, UnidadUsarRegla, MiniStock, MaxiStock, SitioEnAlmacen, SitioEnEstante, DescuentoCambioProhibido, Bloqueado, Descripcion) VALUES (?,?,?,?,?,?,?,0,0,?,?,?,?,?,NOW(),0,?,0,0,0,'','',0,0,'')",
                        aid, barra, nomEs, nomCn, nv[0], nv[1], nv[2], nv[3], nv[4], nv[5], nv[6], cls, provId);
                    decimal qty = map[6] >= 0 ? Util.ParseDec(Cell(row, map[6]), 0m) : 0m;
                    // The new stock row starts at the file quantity, or 0 when no quantity column
                    // is mapped.
                    Db.Exec(c, t, "INSERT INTO stock (AlmacenID, ArticuloID, stock) VALUES (1,?,?)", aid, qty.ToString(CultureInfo.InvariantCulture));
                    t.Commit();
                    return true;
                }
                catch { try { t.Rollback(); } catch { } throw; }
            }
            catch (Exception ex)
            {
                err = ex.Message;
                return false;
            }
        }

        static decimal Dec(string s)
        {
            decimal d;
            // Invariant parse; null, blank or unparseable text counts as 0.
            if (decimal.TryParse((s ?? "").Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out d)) return d;
            return 0m;
        }

        static string Cell(string[] row, int i)
        {
            // Out-of-range indices give "", so short rows read as blank cells; present cells are
            // trimmed.
            if (i < 0 || i >= row.Length) return "";
            return (row[i] ?? "").Trim();
        }

        static bool RowEmpty(string[] row)
        {
            // A row counts as empty when every cell is null or whitespace.
            foreach (string c in row) if (c != null && c.Trim() != "") return false;
            return true;
        }

        // 带参数的 SQL 命令
        static OdbcCommand Cmd(OdbcConnection c, OdbcTransaction t, string sql, params object[] args)
        {
            OdbcCommand cmd = new OdbcCommand(sql, c);
            if (t != null) cmd.Transaction = t;
            // ODBC parameters are positional, so args must follow the order of the "?" markers;
            // null becomes an empty string.
            foreach (object a in args) cmd.Parameters.AddWithValue("?", a ?? "");
            return cmd;
        }

        // 带参数查单个值, 没有结果返回 ""
        static string Scalar(OdbcConnection c, OdbcTransaction t, string sql, params object[] args)
        {
            using (OdbcCommand cmd = Cmd(c, t, sql, args))
            {
                object v = cmd.ExecuteScalar();
                // No row and SQL NULL both come back as "", which callers treat as "not found".
                return v == null || v == DBNull.Value ? "" : Convert.ToString(v, CultureInfo.InvariantCulture);
            }
        }

        static List<string[]> ReadCsv(string p)
        {
            List<string[]> rows = new List<string[]>();
            // Reads the whole file as UTF-8 and skips blank lines, so each remaining line becomes
            // one row and a quoted value cannot span lines.
            foreach (string ln in File.ReadAllLines(p, Encoding.UTF8))
            {
                if (ln.Trim() == "") continue;
                rows.Add(SplitCsv(ln));
            }
            return rows;
        }

        // 逗号或 Tab 分隔, 支持双引号包裹和 "" 转义
        static string[] SplitCsv(string ln)
        {
            // Commas and tabs both separate cells, and "" inside quotes is a literal quote:
            // a,"b,""c""",d gives a | b,"c" | d. A trailing separator adds an empty last cell.
            List<string> cells = new List<string>();
            StringBuilder sb = new StringBuilder();
            bool inQ = false;
            for (int i = 0; i < ln.Length; i++)
            {
                char ch = ln[i];
                if (inQ)
                {
                    if (ch == '"')
                    {
                        if (i + 1 < ln.Length && ln[i + 1] == '"') { sb.Append('"'); i++; }
                        else inQ = false;
                    }
                    else sb.Append(ch);
                }
                else if (ch == '"') inQ = true;
                else if (ch == ',' || ch == '\t') { cells.Add(sb.ToString()); sb.Length = 0; }
                else sb.Append(ch);
            }
            cells.Add(sb.ToString());
            return cells.ToArray();
        }
    }
}
