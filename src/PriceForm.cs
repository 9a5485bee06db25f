/*
 * Product maintenance window: a search box and grid list articles from the database, and selecting
 * a grid row loads the stored fields of that article into the edit panel below. Save either
 * inserts a new article or updates the selected one, in each case inside one transaction that also
 * writes the audit log. The grid's SelectionChanged drives ShowSel, which sets curAid, curBar and
 * costoManual; the purchase history, picture and edit-save code all act on curAid. ClearForNew
 * switches to new mode by setting isNew and clearing curAid and the fields, and a successful
 * insert returns to edit mode. While costoManual is false, CalcPrecio derives cost from factory
 * price plus freight; margin edits recompute retail and wholesale from that cost, and stock edits
 * go to warehouse 1 as a stocksalida document.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
namespace FenlaLor
{
    // 商品管理：查看、编辑、新增商品（新增需填编码 ArticuloID）
    internal class PriceForm : Form
    {
        /// <summary>
        /// The cashier whose Id and Name are written into the audit log entry of every insert and
        /// update.
        /// </summary>
        readonly Cashier admin;
        /// <summary>
        /// txtKey is the search key; dgv is the six-column result grid whose first column holds the
        /// ArticuloID that ShowSel reads.
        /// </summary>
        TextBox txtKey; DataGridView dgv;
        // 商品管理专用控件
        Panel editPanel;           // 编辑区域容器
        Label lblMsg;              // 状态消息
        Label lblCode;             // 商品编码显示
        TextBox tbBar;             // 条码
        TextBox tbEs, tbCn;        // 西文名、中文名
        /// <summary>
        /// tbProfit is a hidden box that only ClearForNew and ApplyProfit touch.
        /// </summary>
        TextBox tbCost, tbProfit, tbDetail, tbMayor, tbSocio, tbOferta, tbNet;   // 价格
        TextBox tbCaja, tbAlm, tbEstante, tbNota;     // 箱数/库位/备注
        ComboBox cboUnit;          // 单位
        TextBox tbPaq, tbBox;      // 包价/箱价
        TextBox tbMU, tbUC, tbCP;  // 起批量/单位数/包数
        DateTimePicker dtpOferta;  // 促销截止日期
        ComboBox cboProv, cboClase;  // 供应商、类别
        PictureBox pic;            // 产品图片
        Label lblStock;            // 当前库存显示
        Label lblEnt;              // 最近进货记录
        TextBox tbFactura;          // 发票价
        /// <summary>
        /// Despite the grouping, tbMini shows the warehouse-1 stock quantity: ShowSel fills it from
        /// the stock sum and Save writes it to the stock table. tbMaxi and tbVol are hidden but are
        /// still loaded and saved.
        /// </summary>
        TextBox tbMini, tbMaxi, tbVol, tbDesc;  // 库存管理控件
        CheckBox cbDescCambio;                   // 折扣/换货禁止
        /// <summary>
        /// Hidden check box that carries the Bloqueado flag through load and save without being
        /// shown.
        /// </summary>
        CheckBox cbBloq;                         // 锁定状态
        /// <summary>
        /// tbCodeNew holds the article code both when creating an article and when renaming the
        /// selected one on save.
        /// </summary>
        TextBox tbCodeNew, tbFabrica, tbFlete;
        TextBox tbMargenDet, tbMargenMay;
        ComboBox cboClaseFilter, cboProvFilter;
        /// <summary>
        /// When true, the cost box is taken as typed and edits to factory price or freight stop
        /// recomputing it. Leaving the cost box and loading a product set it; only ClearForNew
        /// clears it.
        /// </summary>
        bool costoManual;
        /// <summary>
        /// True from ClearForNew until a successful insert or until a grid row is shown. Save
        /// branches on it, and ShowSel uses it to reload a row even when its id equals curAid.
        /// </summary>
        bool isNew;
        /// <summary>
        /// Button that fills the barcode box; visible only in new mode.
        /// </summary>
        Button bGenBar;
        /// <summary>
        /// Opens the window without a search seed, so only the full list is shown.
        /// </summary>
        public PriceForm(Cashier a) : this(a, "") { }
        /// <summary>
        /// Empty means no product is selected: ShowEntHist, ChangePic, LoadPic and the edit branch
        /// of Save refuse or do nothing then.
        /// </summary>
        string curAid = "";     // 当前选中商品ID
        /// <summary>
        /// Barcode of the last loaded article; used together with curAid to match purchase lines.
        /// </summary>
        string curBar = "";     // 当前商品条码
        /// <summary>
        /// Up to 50 purchase lines, newest first, each holding date, document number, price,
        /// quantity and name; replaced on every LoadEntHist call.
        /// </summary>
        List<string[]> entRows = new List<string[]>();  // 当前商品进货记录
        Button btnNewP;
        /// <summary>
        /// seed is a search key; when it is not empty, it is placed in the search box and searched
        /// once the window has been shown and the full list loaded.
        /// </summary>
        public PriceForm(Cashier a, string seed)
        {
            admin = a;
            Text = "商品管理";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(1220, 900);
            MaximizeBox = true;
            Font = new Font("Microsoft YaHei", 11f);
            MinimizeBox = false;
            // 左上：搜索区
            var lk = new Label { Text = "扫码 / 手输 货号 / 条码 / 名称 查询 (回车):", Left = 16, Top = 12, Width = 420, Height = 22 };
            Controls.Add(lk);
            txtKey = new TextBox
            {
                Font = new Font("Microsoft YaHei", 13f),
                Left = 16, Top = 36, Width = 780, Height = 32
            };
            // Enter runs the search; SuppressKeyPress keeps the key from being passed on to the
            // text box.
            txtKey.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Find(); } };
            Controls.Add(txtKey);
            Button b = new Button { Text = "查询", Left = 804, Top = 36, Width = 70, Height = 32 };
            b.Click += (s, e) => Find();
            Controls.Add(b);
            var btnAll = new Button { Text = "显示全部", Left = 880, Top = 36, Width = 64, Height = 32 };
            btnAll.Click += (s, e) => LoadAll();
            Controls.Add(btnAll);
            var btnEnt = new Button { Text = "进货记录", Left = 952, Top = 36, Width = 90, Height = 32, BackColor = Color.FromArgb(191, 87, 0), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            btnEnt.Click += (s, e) => ShowEntHist();
            Controls.Add(btnEnt);
            // 商品表格
            dgv = new DataGridView { Left = 16, Top = 78, Width = 1188, Height = 180, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            // A read-only grid with single full-row selection, so its CurrentRow is always the one
            // product the editor shows.
            dgv.AllowUserToAddRows = false; dgv.AllowUserToDeleteRows = false; dgv.AllowUserToResizeRows = false;
            dgv.ReadOnly = true; dgv.MultiSelect = false; dgv.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            dgv.RowHeadersVisible = false; dgv.BackgroundColor = Color.White;
            dgv.RowTemplate.Height = 26; dgv.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            // The column order must match the six values LoadAll and Find add per row: code,
            // barcode, Spanish name, retail, wholesale, stock. FillWeight sets relative widths
            // under Fill mode.
            dgv.Columns.Add("code", "编码"); dgv.Columns[0].FillWeight = 90;
            dgv.Columns.Add("bar", "条码"); dgv.Columns[1].FillWeight = 100;
            dgv.Columns.Add("nm", "名称"); dgv.Columns[2].FillWeight = 170;
            dgv.Columns.Add("pd", "零售价"); dgv.Columns[3].FillWeight = 65;
            dgv.Columns.Add("pm", "批发价"); dgv.Columns[4].FillWeight = 65;
            dgv.Columns.Add("st", "库存"); dgv.Columns[5].FillWeight = 60;
            // Every selection change, including those caused by refilling the grid, calls ShowSel,
            // which skips a row whose id is already shown.
            dgv.SelectionChanged += (s, e) => ShowSel();
            Controls.Add(dgv);
            // 编辑面板
            editPanel = new Panel { Left = 16, Top = 278, Width = 1188, Height = 498, Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right, AutoScroll = true, BackColor = Color.FromArgb(247, 249, 252) };
            Controls.Add(editPanel);
            // Must run after editPanel exists, because every editor control is added to it, and
            // before any handler that reads the editor fields can fire.
            BuildEditor();
            lblMsg = new Label { Left = 16, Top = 780, Width = 1188, Height = 24, Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom, ForeColor = Color.FromArgb(91, 102, 118) };
            Controls.Add(lblMsg);
            // 底部按钮
            var btnNew = new Button { Text = "＋ 新增商品", Left = 878, Top = 812, Width = 114, Height = 34, Anchor = AnchorStyles.Right | AnchorStyles.Bottom, Font = new Font("Microsoft YaHei", 12f, FontStyle.Bold), BackColor = Color.FromArgb(30, 126, 70), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            btnNew.Click += (s, e) => ClearForNew();
            Controls.Add(btnNew);
            var sv = new Button { Text = "保存 (F9)", Left = 1000, Top = 812, Width = 204, Height = 34, Anchor = AnchorStyles.Right | AnchorStyles.Bottom, BackColor = Color.FromArgb(30, 126, 70), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Microsoft YaHei", 12f, FontStyle.Bold) };
            sv.Click += (s, e) => Save();
            Controls.Add(sv);
            // KeyPreview lets the form see Esc and F9 before the focused control does.
            KeyPreview = true;
            // Esc closes the window without saving; F9 saves exactly like the save button.
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; Close(); } else if (e.KeyCode == Keys.F9) { e.SuppressKeyPress = true; Save(); } };
            // The list is loaded on Shown rather than in the constructor; the seeded Find runs
            // after LoadAll so its filtered rows replace the full list.
            Shown += (s, e) => { LoadAll(); if (seed != "") { txtKey.Text = seed; Find(); } };
            Fit.Enable(this);
        }
        // ── 商品管理专用表单方法 ──
        void Sec(string text, ref int y)
        {
            // Leaves 6 pixels above the heading and moves y past it, so the next row starts 34
            // pixels below the y passed in: y=100 puts the heading at 106 and returns y=134.
            y += 6;
            var h = new Label { Text = "— " + text + " —", Font = new Font("Microsoft YaHei", 10f, FontStyle.Bold), ForeColor = ZcbTheme.Primary, Left = 10, Top = y, Width = 700, Height = 22 };
            editPanel.Controls.Add(h); y += 28;
        }
        // simple label+textbox row in editPanel
        Label RowLabel(int x, int yy, string text)
        {
            // The label sits 4 pixels lower than the field row so its text lines up with the
            // 26-pixel-high box at yy.
            var l = new Label { Text = text, Left = x, Top = yy + 4, Width = 80, Height = 22 };
            editPanel.Controls.Add(l); return l;
        }
        /// <summary>
        /// Places a label at labelX and a text box at fieldX on the same row; y is not advanced, so
        /// the caller positions each row.
        /// </summary>
        TextBox Pat(int labelX, int yy, string text, int fieldX, int w) { RowLabel(labelX, yy, text); var t = new TextBox { Left = fieldX, Top = yy, Width = w, Height = 26 }; editPanel.Controls.Add(t); return t; }
        /// <summary>
        /// Same layout as Pat but with an editable drop-down combo box.
        /// </summary>
        ComboBox PatCB(int labelX, int yy, string text, int fieldX, int w) { RowLabel(labelX, yy, text); var c = new ComboBox { Left = fieldX, Top = yy, Width = w, Height = 26, DropDownStyle = ComboBoxStyle.DropDown }; editPanel.Controls.Add(c); return c; }
        // field layout helpers for editPanel
        TextBox F(int x, ref int y, string label, int w)
        {
            // Stacks a row: a 120-wide label at x, the field 2 pixels after it, and y advances by
            // 34. With x=10 and y=40 the field starts at 132 and the next row at 74.
            var l = new Label { Text = label, Left = x, Top = y + 4, Width = 120, Height = 22 }; editPanel.Controls.Add(l);
            var t = new TextBox { Left = x + 122, Top = y, Width = w, Height = 26 }; editPanel.Controls.Add(t);
            y += 34; return t;
        }
        /// <summary>
        /// Same stacking as F with an editable combo box instead of a text box.
        /// </summary>
        ComboBox CB(int x, ref int y, string label, int w)
        {
            var l = new Label { Text = label, Left = x, Top = y + 4, Width = 120, Height = 22 }; editPanel.Controls.Add(l);
            var c = new ComboBox { Left = x + 122, Top = y, Width = w, Height = 26, DropDownStyle = ComboBoxStyle.DropDown }; editPanel.Controls.Add(c);
            y += 34; return c;
        }
        void FillUnit()
        {
            // Builds at most ten unit names: the most used ones in articulo first, then default
            // names to fill the remaining slots.
            var uniq = new List<string>();
            // The query groups the non-empty unit names by how many articles use them, most
            // frequent first; if it fails, the list starts empty and only defaults are used.
            try { foreach (var r in Db.Rows("SELECT UnidadNombre FROM articulo WHERE UnidadNombre IS NOT NULL AND UnidadNombre<>'' GROUP BY UnidadNombre ORDER BY COUNT(*) DESC LIMIT 10", 1)) if (r[0] != "" && !uniq.Contains(r[0])) uniq.Add(r[0]); } catch { }
            // Defaults are appended in order only while fewer than ten names exist and only if not
            // already present. If the database gave seven names including Caja, the first three
            // other defaults are added.
            foreach (var d in new[] { "Pieza", "Paquete", "Caja", "Docena", "Media Docena", "Kilogramo", "Litro", "Metro", "Juego", "Set" }) if (uniq.Count < 10 && !uniq.Contains(d)) uniq.Add(d);
            // The combo box is a DropDown, so a unit that is not in the list can still be typed
            // in.
            cboUnit.Items.Clear(); foreach (var u in uniq) cboUnit.Items.Add(u);
        }
        /// <summary>
        /// Lays out the edit panel in two columns that both start at row DY: basic fields on the
        /// left, advancing dy by 30, and price fields from x=300, three per row, advancing PY, with
        /// the picture on the right. It also fills the provider, category and unit lists and hooks
        /// up the price recalculation.
        /// </summary>
        void BuildEditor()
        {
            // Header row: article code, warehouse-1 stock and a summary of the most recent
            // purchase.
            lblCode = new Label { Left = 10, Top = 10, Width = 400, Height = 22, Font = new Font("Microsoft YaHei", 11f, FontStyle.Bold) };
            editPanel.Controls.Add(lblCode);
            // stock display next to code
            lblStock = new Label { Left = 420, Top = 10, Width = 160, Height = 22, Font = new Font("Microsoft YaHei", 11f, FontStyle.Bold), ForeColor = Color.FromArgb(30, 126, 70) };
            editPanel.Controls.Add(lblStock);
            // 最近进货记录
            lblEnt = new Label { Left = 590, Top = 10, Width = 560, Height = 22, Font = new Font("Microsoft YaHei", 10f, FontStyle.Bold), ForeColor = Color.FromArgb(191, 87, 0) };
            editPanel.Controls.Add(lblEnt);
            // 基本 / 价格
            var sect1 = new Label { Text = "基本 / BASICO", Left = 10, Top = 44, Width = 220, Height = 22, Font = new Font("Microsoft YaHei", 10f, FontStyle.Bold), ForeColor = Color.FromArgb(59, 130, 246) }; editPanel.Controls.Add(sect1);
            var sect2 = new Label { Text = "价格 / PRECIOS", Left = 300, Top = 44, Width = 220, Height = 22, Font = new Font("Microsoft YaHei", 10f, FontStyle.Bold), ForeColor = Color.FromArgb(59, 130, 246) }; editPanel.Controls.Add(sect2);
            // DY is the top of the first row of both columns and of the picture box.
            int DY = 74;
            int dy = DY;
            var l0 = new Label { Text = "编码", Left = 10, Top = dy + 4, Width = 62, Height = 22 }; editPanel.Controls.Add(l0);
            tbCodeNew = new TextBox { Left = 74, Top = dy, Width = 200, Height = 26 }; editPanel.Controls.Add(tbCodeNew);
            dy += 30;
            var l00 = new Label { Text = "条码", Left = 10, Top = dy + 4, Width = 62, Height = 22 }; editPanel.Controls.Add(l00);
            tbBar = new TextBox { Left = 74, Top = dy, Width = 200, Height = 26 }; editPanel.Controls.Add(tbBar);
            // 条码生成按钮
            bGenBar = new Button { Text = "+", Left = 246, Top = dy + 1, Width = 24, Height = 24, Font = new Font("Microsoft YaHei", 9f, FontStyle.Bold), FlatStyle = FlatStyle.Flat, Visible = false};
            // The generated code is "20" followed by an 8-digit and a 3-digit random number, 13
            // characters in all; it is also echoed in the status line.
            bGenBar.Click += (s, e) => { string ean = "20" + new Random().Next(10000000, 99999999).ToString() + new Random().Next(100, 999).ToString(); tbBar.Text = ean; lblMsg.ForeColor = Color.FromArgb(30, 90, 200); lblMsg.Text = "已生成条码: " + ean; };
            editPanel.Controls.Add(bGenBar);
            bGenBar.BringToFront();
            dy += 30;
            var l1 = new Label { Text = "西文名", Left = 10, Top = dy + 4, Width = 62, Height = 22 }; editPanel.Controls.Add(l1);
            tbEs = new TextBox { Left = 74, Top = dy, Width = 200, Height = 26 }; editPanel.Controls.Add(tbEs);
            dy += 30;
            var l2 = new Label { Text = "中文名", Left = 10, Top = dy + 4, Width = 62, Height = 22 }; editPanel.Controls.Add(l2);
            tbCn = new TextBox { Left = 74, Top = dy, Width = 200, Height = 26 }; editPanel.Controls.Add(tbCn);
            dy += 30;
            var l9b = new Label { Text = "供应商", Left = 10, Top = dy + 4, Width = 62, Height = 22 }; editPanel.Controls.Add(l9b);
            // DropDownList allows only listed entries; FillProv always puts the no-provider entry
            // with an empty value first.
            cboProv = new ComboBox { Left = 90, Top = dy, Width = 150, Height = 26, DropDownStyle = ComboBoxStyle.DropDownList }; editPanel.Controls.Add(cboProv);
            // Captured by the handler below: the last accepted provider value, used to restore the
            // selection when the user refuses to clear it.
            string prevProv = "";
            cboProv.SelectedIndexChanged += (s2, e2) =>
            {
                var pc = cboProv.SelectedItem as ComboItem;
                string pv = pc == null ? "" : pc.Val;
                // SetProv raises this event while filling in a product. The flag keeps those
                // programmatic changes from asking for confirmation; prevProv follows them.
                if (_provLoading) { prevProv = pv; return; }
                // Only a change from a real provider to the empty entry asks for confirmation;
                // answering No reselects the previous provider under the flag, so the handler does
                // not ask again.
                if (pv == "" && prevProv != "" && MessageBox.Show("确认不指定供应商？\n\n该商品将没有供应商。", "确认", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                {
                    _provLoading = true;
                    SetProv(prevProv);
                    _provLoading = false;
                    return;
                }
                prevProv = pv;
            };
            var provAddBtn = new Button { Text = "+", Left = 242, Top = dy, Width = 28, Height = 26, FlatStyle = FlatStyle.Flat };
            // Remembers the current provider, opens the provider catalog modally, then refills the
            // list and reselects it; SetProv picks the no-provider entry when nothing matches.
            provAddBtn.Click += (s2, e2) => { string pv = ProvVal(); using (var f = new CatalogEditForm("供应商管理", "proveedor", "EmpresaID")) f.ShowDialog(this); FillProv(); SetProv(pv); };
            editPanel.Controls.Add(provAddBtn);
            FillProv();
            dy += 30;
            var l13 = new Label { Text = "类别", Left = 10, Top = dy + 4, Width = 62, Height = 22 }; editPanel.Controls.Add(l13);
            // DropDownList, so the category can only be one of the ClaseID items from FillClase.
            cboClase = new ComboBox { Left = 90, Top = dy, Width = 150, Height = 26, DropDownStyle = ComboBoxStyle.DropDownList }; editPanel.Controls.Add(cboClase);
            var claAddBtn = new Button { Text = "+", Left = 242, Top = dy, Width = 28, Height = 26, FlatStyle = FlatStyle.Flat };
            // Keeps the selected category across the modal category editor and the refill; with no
            // prior selection, the list stays unselected after the refill.
            claAddBtn.Click += (s2, e2) => { var cv = cboClase.SelectedItem as ComboItem; using (var f = new CategoryTreeForm()) f.ShowDialog(this); FillClase(); if (cv != null) SetClase(cv.Val); };
            editPanel.Controls.Add(claAddBtn);
            FillClase();
            dy += 30;
            var l3 = new Label { Text = "单位", Left = 10, Top = dy + 4, Width = 62, Height = 22 }; editPanel.Controls.Add(l3);
            // Editable so a unit outside the suggested list can be typed.
            cboUnit = new ComboBox { Left = 74, Top = dy, Width = 200, Height = 26, DropDownStyle = ComboBoxStyle.DropDown }; editPanel.Controls.Add(cboUnit);
            // FillUnit fills cboUnit, so it must run after the combo box is created.
            FillUnit(); dy += 30;
            var l13c = new Label { Text = "单位数", Left = 10, Top = dy + 4, Width = 62, Height = 22 }; editPanel.Controls.Add(l13c);
            tbUC = new TextBox { Left = 74, Top = dy, Width = 200, Height = 26 }; editPanel.Controls.Add(tbUC);
            dy += 30;
            var l15 = new Label { Text = "备注", Left = 10, Top = dy + 4, Width = 62, Height = 22 }; editPanel.Controls.Add(l15);
            tbNota = new TextBox { Left = 74, Top = dy, Width = 200, Height = 26 }; editPanel.Controls.Add(tbNota);
            dy += 30;
            // 价格区 - 第1行
            int PY = DY;
            var lFabrica = new Label { Text = "出厂价", Left = 300, Top = PY + 4, Width = 62, Height = 22 }; editPanel.Controls.Add(lFabrica);
            tbFabrica = new TextBox { Left = 364, Top = PY, Width = 130, Height = 26 }; editPanel.Controls.Add(tbFabrica);
            var lFlete = new Label { Text = "运费", Left = 500, Top = PY + 4, Width = 62, Height = 22 }; editPanel.Controls.Add(lFlete);
            tbFlete = new TextBox { Left = 564, Top = PY, Width = 130, Height = 26 }; editPanel.Controls.Add(tbFlete);
            var l2cost = new Label { Text = "成本价", Left = 700, Top = PY + 4, Width = 62, Height = 22 }; editPanel.Controls.Add(l2cost);
            tbCost = new TextBox { Left = 764, Top = PY, Width = 130, Height = 26 }; editPanel.Controls.Add(tbCost);
            // Once the cost field has been left, even without editing, the cost stops being
            // recalculated from the factory price and freight until ClearForNew resets the flag.
            // ShowSel sets it too, since a loaded product has its cost stored.
            tbCost.Leave += (s2, e2) => { costoManual = true; };
            PY += 30;
            // 价格区 - 第2行
            var lDetail = new Label { Text = "零售利", Left = 300, Top = PY + 4, Width = 62, Height = 22 }; editPanel.Controls.Add(lDetail);
            tbMargenDet = new TextBox { Left = 364, Top = PY, Width = 130, Height = 26 }; editPanel.Controls.Add(tbMargenDet);
            var lDetail2 = new Label { Text = "零售价", Left = 500, Top = PY + 4, Width = 62, Height = 22 }; editPanel.Controls.Add(lDetail2);
            tbDetail = new TextBox { Left = 564, Top = PY, Width = 130, Height = 26 }; editPanel.Controls.Add(tbDetail);
            var l4 = new Label { Text = "会员价", Left = 700, Top = PY + 4, Width = 62, Height = 22 }; editPanel.Controls.Add(l4);
            tbSocio = new TextBox { Left = 764, Top = PY, Width = 130, Height = 26 }; editPanel.Controls.Add(tbSocio);
            PY += 30;
            var lMayo = new Label { Text = "批发利", Left = 300, Top = PY + 4, Width = 62, Height = 22 }; editPanel.Controls.Add(lMayo);
            tbMargenMay = new TextBox { Left = 364, Top = PY, Width = 130, Height = 26 }; editPanel.Controls.Add(tbMargenMay);
            var lMayo2 = new Label { Text = "批发价", Left = 500, Top = PY + 4, Width = 62, Height = 22 }; editPanel.Controls.Add(lMayo2);
            tbMayor = new TextBox { Left = 564, Top = PY, Width = 130, Height = 26 }; editPanel.Controls.Add(tbMayor);
            var lMu = new Label { Text = "起批量", Left = 700, Top = PY + 4, Width = 62, Height = 22 }; editPanel.Controls.Add(lMu);
            tbMU = new TextBox { Left = 764, Top = PY, Width = 130, Height = 26 }; editPanel.Controls.Add(tbMU);
            PY += 30;
            var l5 = new Label { Text = "促销价", Left = 300, Top = PY + 4, Width = 62, Height = 22 }; editPanel.Controls.Add(l5);
            tbOferta = new TextBox { Left = 364, Top = PY, Width = 130, Height = 26 }; editPanel.Controls.Add(tbOferta);
            var l5c = new Label { Text = "促销截止", Left = 500, Top = PY + 4, Width = 62, Height = 22 }; editPanel.Controls.Add(l5c);
            // Holds the offer end date; Save always writes it as yyyy-MM-dd, even when no offer
            // price is entered.
            dtpOferta = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd", Left = 564, Top = PY, Width = 130, Height = 26 }; editPanel.Controls.Add(dtpOferta);
            var l13b = new Label { Text = "发票价", Left = 700, Top = PY + 4, Width = 62, Height = 22 }; editPanel.Controls.Add(l13b);
            tbFactura = new TextBox { Left = 764, Top = PY, Width = 130, Height = 26 }; editPanel.Controls.Add(tbFactura);
            PY += 30;
            var lPaq = new Label { Text = "包价", Left = 300, Top = PY + 4, Width = 62, Height = 22 }; editPanel.Controls.Add(lPaq);
            tbPaq = new TextBox { Left = 364, Top = PY, Width = 130, Height = 26 }; editPanel.Controls.Add(tbPaq);
            var lPC = new Label { Text = "包数", Left = 500, Top = PY + 4, Width = 62, Height = 22 }; editPanel.Controls.Add(lPC);
            tbCP = new TextBox { Left = 564, Top = PY, Width = 130, Height = 26 }; editPanel.Controls.Add(tbCP);
            var l6 = new Label { Text = "网络价", Left = 700, Top = PY + 4, Width = 62, Height = 22 }; editPanel.Controls.Add(l6);
            tbNet = new TextBox { Left = 764, Top = PY, Width = 130, Height = 26 }; editPanel.Controls.Add(tbNet);
            PY += 30;
            var lCaja = new Label { Text = "箱数", Left = 300, Top = PY + 4, Width = 62, Height = 22 }; editPanel.Controls.Add(lCaja);
            tbCaja = new TextBox { Left = 364, Top = PY, Width = 130, Height = 26 }; editPanel.Controls.Add(tbCaja);
            var lBox = new Label { Text = "箱价", Left = 500, Top = PY + 4, Width = 62, Height = 22 }; editPanel.Controls.Add(lBox);
            tbBox = new TextBox { Left = 564, Top = PY, Width = 130, Height = 26 }; editPanel.Controls.Add(tbBox);
            var l10 = new Label { Text = "库存量", Left = 700, Top = PY + 4, Width = 62, Height = 22 }; editPanel.Controls.Add(l10);
            // Shows the stock quantity, not a minimum, as ShowSel and Save use it.
            tbMini = new TextBox { Left = 764, Top = PY, Width = 118, Height = 26 }; editPanel.Controls.Add(tbMini);
            PY += 30;
            var l7 = new Label { Text = "仓库位", Left = 300, Top = PY + 4, Width = 62, Height = 22 }; editPanel.Controls.Add(l7);
            tbAlm = new TextBox { Left = 364, Top = PY, Width = 130, Height = 26 }; editPanel.Controls.Add(tbAlm);
            var l8 = new Label { Text = "货架位", Left = 500, Top = PY + 4, Width = 62, Height = 22 }; editPanel.Controls.Add(l8);
            tbEstante = new TextBox { Left = 564, Top = PY, Width = 130, Height = 26 }; editPanel.Controls.Add(tbEstante);
            var l11 = new Label { Text = "折扣%", Left = 700, Top = PY + 4, Width = 62, Height = 22 }; editPanel.Controls.Add(l11);
            tbDesc = new TextBox { Left = 764, Top = PY, Width = 130, Height = 26 }; editPanel.Controls.Add(tbDesc);
            PY += 30;
            cbDescCambio = new CheckBox { Text = "禁止打折/换货", Left = 382, Top = PY + 4, Width = 160, Height = 24, Font = new Font("Microsoft YaHei", 9f) }; editPanel.Controls.Add(cbDescCambio);
            PY += 30;
            // Hidden and unpositioned; it exists so the locked flag is read and written back
            // unchanged.
            cbBloq = new CheckBox { Text = "锁定", Visible = false }; editPanel.Controls.Add(cbBloq);
            // 产品图片
            pic = new PictureBox { Left = 960, Top = DY, Width = 170, Height = 180, SizeMode = PictureBoxSizeMode.Zoom, BorderStyle = BorderStyle.FixedSingle, BackColor = Color.White, Cursor = Cursors.Hand };
            pic.Click += (s2, e2) => ZoomPic();
            editPanel.Controls.Add(pic);
            var bPic = new Button { Text = "更换图片", Left = 960, Top = DY + 186, Width = 170, Height = 28, BackColor = Color.White, ForeColor = Color.FromArgb(100, 116, 139), FlatStyle = FlatStyle.Flat, FlatAppearance = { BorderColor = Color.FromArgb(200, 200, 200) } };
            bPic.Click += (s2, e2) => ChangePic();
            editPanel.Controls.Add(bPic);
            // hidden controls
            tbVol = new TextBox { Visible = false }; editPanel.Controls.Add(tbVol);
            tbProfit = new TextBox { Visible = false }; editPanel.Controls.Add(tbProfit);
            tbMaxi = new TextBox { Visible = false }; editPanel.Controls.Add(tbMaxi);
            // calculation events
            tbFabrica.TextChanged += (s2, e2) => { if (!costoManual) CalcPrecio(); };
            tbFlete.TextChanged += (s2, e2) => { if (!costoManual) CalcPrecio(); };
            tbMargenDet.TextChanged += (s2, e2) => CalcPrecio();
            tbMargenMay.TextChanged += (s2, e2) => CalcPrecio();
        }
        void CalcPrecio()
        {
            // Cost is factory price plus freight unless it is manual with a non-empty box; retail
            // and wholesale are cost times one plus their margin percent. Factory 10, freight 2,
            // margins 50 and 20 give cost 12, retail 18 and wholesale 14.4.
            try
            {
                // The ?. checks let this run even if a field has not been created yet.
                decimal fab = Util.ParseDec(tbFabrica?.Text ?? "");
                decimal flet = Util.ParseDec(tbFlete?.Text ?? "");
                decimal costo;
                // A manual cost with an empty box falls back to factory plus freight, but that
                // value is not written into the box.
                if (costoManual && tbCost != null && tbCost.Text.Trim() != "")
                    costo = Util.ParseDec(tbCost.Text);
                else
                    costo = fab + flet;
                // Writes the cost box only in automatic mode; tbCost has no TextChanged handler,
                // so this write does not call CalcPrecio again.
                if (!costoManual && tbCost != null) tbCost.Text = costo.ToString("0.##");
                decimal m1 = Util.ParseDec(tbMargenDet?.Text ?? "");
                decimal m2 = Util.ParseDec(tbMargenMay?.Text ?? "");
                // "0.##" keeps at most two decimals and drops trailing zeros, so 14.40 shows as
                // 14.4; any margin edit overwrites the retail and wholesale boxes, including
                // stored prices of a loaded product.
                if (tbDetail != null) tbDetail.Text = (costo * (1 + m1 / 100m)).ToString("0.##");
                if (tbMayor != null) tbMayor.Text = (costo * (1 + m2 / 100m)).ToString("0.##");
            }
            catch { }
        }
        void FillClase()
        {
            cboClase.Items.Clear();
            // Each item carries ClaseID as its value and shows "Spanish / Chinese", with the
            // Chinese part only when present; a query failure leaves the list empty.
            try { foreach (var r in Db.Rows("SELECT CONVERT(ClaseID,CHAR), NombreES, NombreCN FROM articuloclase ORDER BY ClaseID", 3)) cboClase.Items.Add(new ComboItem(r[0], r[1] + (r[2] != "" ? " / " + r[2] : ""))); } catch { }
        }
        /// <summary>
        /// Doubles backslashes and single quotes for use inside a single-quoted SQL literal, and
        /// turns null into an empty string: O'Neil becomes O''Neil.
        /// </summary>
        static string Esc(string s) { return (s ?? "").Replace("\\", "\\\\").Replace("'", "''"); }
        void LoadAll()
        {
            try
            {
                // Lists the first 500 articles by Spanish name; stock is the sum over warehouse 1,
                // or 0 when there are no stock rows.
                var rows = Db.Rows("SELECT ArticuloID, CodigoBarra, NombreES, CONVERT(PrecioDetalle,CHAR), CONVERT(PrecioMayor,CHAR), CONVERT(COALESCE((SELECT SUM(stock) FROM stock WHERE ArticuloID=articulo.ArticuloID AND AlmacenID=1),0),CHAR) FROM articulo ORDER BY NombreES LIMIT 500", 6);
                dgv.Rows.Clear();
                foreach (var r in rows) dgv.Rows.Add(r[0], r[1], r[2], Util.ParseDec(r[3]).ToString("0.##"), Util.ParseDec(r[4]).ToString("0.##"), Util.ParseDec(r[5]).ToString("0.##"));
                // The count shown is the number of rows loaded, so it never exceeds 500.
                lblMsg.Text = "共 " + rows.Count + " 个商品 (最多显示 500, 请用查询过滤)";
            }
            catch (Exception e) { lblMsg.Text = "加载失败: " + e.Message; }
        }
        void Find()
        {
            var key = txtKey.Text.Trim();
            // An empty key falls back to the full list.
            if (key.Length == 0) { LoadAll(); return; }
            var k = Esc(key);
            try
            {
                // Matches the exact code or barcode, or a substring of the Spanish or Chinese
                // name, up to 200 rows.
                var rows = Db.Rows("SELECT ArticuloID, CodigoBarra, NombreES, CONVERT(PrecioDetalle,CHAR), CONVERT(PrecioMayor,CHAR), CONVERT(COALESCE((SELECT SUM(stock) FROM stock WHERE ArticuloID=articulo.ArticuloID AND AlmacenID=1),0),CHAR) FROM articulo WHERE ArticuloID='" + k + "' OR CodigoBarra='" + k + "' OR NombreES LIKE '%" + k + "%' OR NombreCN LIKE '%" + k + "%' ORDER BY NombreES LIMIT 200", 6);
                dgv.Rows.Clear();
                foreach (var r in rows) dgv.Rows.Add(r[0], r[1], r[2], Util.ParseDec(r[3]).ToString("0.##"), Util.ParseDec(r[4]).ToString("0.##"), Util.ParseDec(r[5]).ToString("0.##"));
                // With no match, curAid is cleared so history, picture change and save refuse,
                // while the edit fields keep the values shown before.
                if (rows.Count == 0) { lblMsg.Text = "找不到该商品"; curAid = ""; return; }
                lblMsg.Text = "找到 " + rows.Count + " 个商品";
                // A single result is highlighted so the user sees which product the editor shows.
                if (rows.Count == 1) dgv.Rows[0].Selected = true;
            }
            catch (Exception e) { lblMsg.Text = "查询失败: " + e.Message; }
        }
        void ShowSel()
        {
            if (dgv.CurrentRow == null) return;
            // Reads the ArticuloID from the first grid column of the current row.
            string id = Convert.ToString(dgv.CurrentRow.Cells[0].Value);
            // Mono selects a new row before its values are set: read it once they are.
            if (id == "") { if (IsHandleCreated) BeginInvoke(new Action(ShowSel)); return; }
            // A product already shown is not reloaded, so repeated selection events keep unsaved
            // edits; in new mode the row is reloaded even if its id equals curAid.
            if (id == curAid && !isNew) return;
            isNew = false;
            // Showing a stored product leaves new mode, so the barcode generator is hidden again.
            if (bGenBar != null) bGenBar.Visible = false;
            curAid = id;
            try
            {
                // Reads 33 columns by position; every index below must follow this column order,
                // for example r[20] is EmpresaID and r[24] is UnidadCantidad.
                var t = Db.Rows("SELECT ArticuloID, CodigoBarra, NombreES, NombreCN, CONVERT(ClaseID,CHAR), CONVERT(PrecioCoste,CHAR), CONVERT(PrecioDetalle,CHAR), CONVERT(PrecioMayor,CHAR), CONVERT(CantidadPorUnidad,CHAR), UnidadNombre, CONVERT(PrecioSocio,CHAR), CONVERT(PrecioOferta,CHAR), IFNULL(CONVERT(FechaCaducada,CHAR),''), CONVERT(PrecioInternet,CHAR), CONVERT(CantidadPorUnidad2,CHAR), SitioEnAlmacen, SitioEnEstante, IFNULL(Observacion,''), IFNULL(Descripcion,''), CONVERT(DibujoID,CHAR), CONVERT(EmpresaID,CHAR), CONVERT(IFNULL(PrecioPaquete,0),CHAR), CONVERT(IFNULL(PrecioCaja,0),CHAR), CONVERT(IFNULL(MayoreoQty,0),CHAR), CONVERT(IFNULL(UnidadCantidad,0),CHAR), CONVERT(IFNULL(CantidadPaquete,0),CHAR), CONVERT(IFNULL(PrecioFactura,0),CHAR), CONVERT(IFNULL(MiniStock,0),CHAR), CONVERT(IFNULL(MaxiStock,0),CHAR), CONVERT(IFNULL(VolumenPeso,0),CHAR), CONVERT(IFNULL(Descuento,0),CHAR), CONVERT(IFNULL(DescuentoCambioProhibido,0),CHAR), CONVERT(IFNULL(Bloqueado,0),CHAR) FROM articulo WHERE ArticuloID='" + Esc(id) + "' LIMIT 1", 33);
                // An id without an article row returns with curAid already changed and the fields
                // left as they were.
                if (t.Count == 0) return;
                var r = t[0];
                lblCode.Text = "编码: " + r[0];
                if (tbCodeNew != null) tbCodeNew.Text = r[0];
                tbBar.Text = r[1]; tbEs.Text = r[2]; tbCn.Text = r[3];
                // Refills the categories first if the list is empty, so SetClase has items to
                // match.
                if (cboClase.Items.Count == 0) FillClase();
                SetClase(r[4]);
                SetProv(r[20]);
                tbCost.Text = Util.ParseDec(r[5]).ToString("0.##");
                costoManual = true;   // margins price from this stored cost, not from the empty factory/freight
                tbDetail.Text = Util.ParseDec(r[6]).ToString("0.##");
                tbMayor.Text = Util.ParseDec(r[7]).ToString("0.##");
                // The minimum wholesale quantity box shows CantidadPorUnidad; Save writes this one
                // box to both CantidadPorUnidad and MayoreoQty.
                tbMU.Text = Util.ParseDec(r[8]).ToString("0.##");
                tbUC.Text = Util.ParseDec(r[24]).ToString("0.##");
                cboUnit.Text = r[9];
                tbSocio.Text = Util.ParseDec(r[10]).ToString("0.##");
                tbOferta.Text = Util.ParseDec(r[11]).ToString("0.##");
                DateTime odt;
                // An empty or unreadable date leaves the picker at its previous value.
                if (r[12] != "" && DateTime.TryParse(r[12], out odt)) dtpOferta.Value = odt;
                tbNet.Text = Util.ParseDec(r[13]).ToString("0.##");
                // The box count field is loaded from CantidadPorUnidad2, the column Save writes it
                // back to.
                tbCaja.Text = Util.ParseDec(r[14]).ToString("0.##");
                tbPaq.Text = Util.ParseDec(r[21]).ToString("0.##");
                tbBox.Text = Util.ParseDec(r[22]).ToString("0.##");
                tbCP.Text = Util.ParseDec(r[25]).ToString("0.##");
                tbFactura.Text = Util.ParseDec(r[26]).ToString("0.##");
                tbMini.Text = Util.ParseDec(r[27]).ToString("0.##");
                tbMaxi.Text = Util.ParseDec(r[28]).ToString("0.##");
                tbVol.Text = Util.ParseDec(r[29]).ToString("0.##");
                tbDesc.Text = Util.ParseDec(r[30]).ToString("0.##");
                // The flags are stored as numbers; any value that is neither empty nor 0 counts as
                // checked, and Save writes -1 for checked.
                cbDescCambio.Checked = r[31] != "" && r[31] != "0";
                cbBloq.Checked = r[32] != "" && r[32] != "0";
                // The notes box shows Descripcion, the column Save writes it back to.
                tbNota.Text = r[18];
                tbAlm.Text = r[15]; tbEstante.Text = r[16];
                // LoadPic reads curAid, which was set above.
                LoadPic();
                // A separate query gives the warehouse-1 stock sum, 0 when there are no rows.
                var stockCt = Db.Text("SELECT CONVERT(COALESCE((SELECT SUM(stock) FROM stock WHERE ArticuloID='" + Esc(id) + "' AND AlmacenID=1),0),CHAR)");
                lblStock.Text = "库存: " + Store.QtyNum(Util.ParseDec(stockCt));
                // Overwrites the MiniStock value set above with the stock sum; Save compares this
                // box with the current sum to decide whether stock changed.
                tbMini.Text = Util.ParseDec(stockCt).ToString("0.##");
                curBar = r[1];
                // Purchase history matches lines by article id or by barcode.
                LoadEntHist(id, r[1]);
            }
            catch (Exception e) { lblMsg.Text = "读取失败: " + e.Message; }
        }
        void LoadEntHist(string aid, string barra)
        {
            // Reset first, so an early return or a failed query leaves an empty list.
            entRows = new List<string[]>();
            try
            {
                var a = Esc(aid); var b = Esc(barra);
                // With neither id nor barcode, no query runs, and the return also skips the label
                // update, so the label keeps its previous text.
                if (a == "" && b == "") return;
                string cond = "";
                if (a != "") cond = "l.ArticuloID='" + a + "'";
                // Joins the two tests with OR when both are present: id A1 and barcode 123 give
                // "l.ArticuloID='A1' OR l.CodigoBarra='123'".
                if (b != "") cond = cond + (cond == "" ? "" : " OR ") + "l.CodigoBarra='" + b + "'";
                // The LEFT JOIN keeps purchase lines whose document header is missing, with an
                // empty date; rows are newest first by date, then by document number.
                entRows = Db.Rows("SELECT IFNULL(CONVERT(a.Fecha,CHAR),''), CONVERT(l.DocumentoNo,CHAR), CONVERT(l.Precio,CHAR), CONVERT(l.Cantidad,CHAR), IFNULL(l.NombreES,'') FROM albaranproveedorarticulo l LEFT JOIN albaranproveedor a ON l.DocumentoNo=a.DocumentoNo WHERE " + cond + " ORDER BY a.Fecha DESC, l.DocumentoNo DESC LIMIT 50", 5);
            }
            catch { }
            if (lblEnt == null) return;
            // A failed query is swallowed and shows up here as no records.
            if (entRows.Count == 0) { lblEnt.Text = "进货记录: (无)"; return; }
            var r = entRows[0];
            // Summarises the newest line (date, document, price x quantity) and the total count
            // loaded.
            lblEnt.Text = "最近进货: " + r[0] + "  单号 " + r[1] + "  进价 " + Util.ParseDec(r[2]).ToString("0.##") + " x " + Util.ParseDec(r[3]).ToString("0.##") + "   (共 " + entRows.Count + " 条)";
        }
        void ShowEntHist()
        {
            // The history dialog needs a selected product.
            if (curAid == "") { MessageBox.Show("请先查询 / 选中一个商品。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            // Reloads so the dialog shows current data rather than what was read when the product
            // was selected.
            LoadEntHist(curAid, curBar);
            // A modal dialog built on the spot and disposed when it closes.
            using (var f = new Form())
            {
                f.Text = "进货记录 - " + curAid; f.StartPosition = FormStartPosition.CenterParent;
                f.ClientSize = new Size(780, 560); f.Font = new Font("Microsoft YaHei", 10.5f); f.MinimizeBox = false;
                var g = new DataGridView { Left = 12, Top = 12, Width = 756, Height = 466, AllowUserToAddRows = false, ReadOnly = true, RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, BackgroundColor = Color.White };
                g.Columns.Add("d", "进货日期"); g.Columns[0].FillWeight = 85;
                g.Columns.Add("n", "单号"); g.Columns[1].FillWeight = 110;
                g.Columns.Add("p", "进价"); g.Columns[2].FillWeight = 65;
                g.Columns.Add("q", "数量"); g.Columns[3].FillWeight = 65;
                g.Columns.Add("nm", "名称"); g.Columns[4].FillWeight = 200;
                // Column values follow the order of the purchase query: date, document, price,
                // quantity, name.
                foreach (var rr in entRows) g.Rows.Add(rr[0], rr[1], Util.ParseDec(rr[2]).ToString("0.##"), Util.ParseDec(rr[3]).ToString("0.##"), rr[4]);
                f.Controls.Add(g);
                var ig = new Label { Left = 12, Top = 484, Width = 756, Height = 26, ForeColor = Color.FromArgb(91, 102, 118), Text = entRows.Count == 0 ? "没有进货记录" : "共 " + entRows.Count + " 条进货记录 (最近的在最上面, 最多 50 条)" };
                f.Controls.Add(ig);
                var bc = new Button { Text = "关闭 (Esc)", Left = 12, Top = 514, Width = 756, Height = 34 };
                bc.Click += (s, e) => f.Close();
                // KeyPreview lets Esc close the dialog whichever control has focus.
                f.Controls.Add(bc); f.KeyPreview = true; f.KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) f.Close(); };
                f.ShowDialog(this);
            }
        }
        /// <summary>
        /// Selects the first item whose value matches; with no match the selection is cleared, and
        /// ClaseVal then saves category 1.
        /// </summary>
        void SetClase(string id) { for (int i = 0; i < cboClase.Items.Count; i++) { var c = cboClase.Items[i] as ComboItem; if (c != null && c.Val == id) { cboClase.SelectedIndex = i; return; } } cboClase.SelectedIndex = -1; }
        void FillProv()
        {
            // The no-provider entry is always index 0, which SetProv falls back to.
            cboProv.Items.Clear(); cboProv.Items.Add(new ComboItem("", "(无供应商)"));
            try { foreach (var r in Db.Rows("SELECT CONVERT(EmpresaID,CHAR), NombreES, NombreCN FROM proveedor ORDER BY EmpresaID", 3)) cboProv.Items.Add(new ComboItem(r[0], r[0] + " - " + r[1] + (r[2] != "" ? " / " + r[2] : ""))); } catch { }
        }
        /// <summary>
        /// True while SetProv or the restore in the provider handler changes the selection, so the
        /// handler skips its confirmation.
        /// </summary>
        bool _provLoading = false;
        void SetProv(string id)
        {
            _provLoading = true;
            // The return inside try still runs finally, so the flag is reset on every path; an id
            // with no match selects the no-provider entry.
            try { for (int i = 0; i < cboProv.Items.Count; i++) { var c = cboProv.Items[i] as ComboItem; if (c != null && c.Val == id) { cboProv.SelectedIndex = i; return; } } cboProv.SelectedIndex = 0; }
            finally { _provLoading = false; }
        }
        /// <summary>
        /// Gives "0" when nothing or the no-provider entry is selected, otherwise the EmpresaID
        /// text.
        /// </summary>
        string ProvVal() { var c = cboProv.SelectedItem as ComboItem; return c != null && c.Val != "" ? c.Val : "0"; }
        // 显示当前商品图片
        void LoadPic()
        {
            // Cleared first, so an article without a picture, or a failed read, shows an empty
            // box.
            pic.Image = null;
            if (curAid == "") return;
            try
            {
                // A missing DibujoID reads as 0; zero, a negative or non-numeric value means there
                // is no picture.
                string ds = Db.Text("SELECT CONVERT(IFNULL(DibujoID,0),CHAR) FROM articulo WHERE ArticuloID='" + Esc(curAid) + "' LIMIT 1");
                int did; if (!int.TryParse(ds.Trim(), out did) || did <= 0) return;
                byte[] bs = Db.Blob("SELECT Dibujo FROM dibujo WHERE DibujoID=" + did + " LIMIT 1");
                if (bs != null && bs.Length > 0)
                    using (var ms = new System.IO.MemoryStream(bs))
                    using (var img = Image.FromStream(ms))
                        pic.Image = new Bitmap(img);
            }
            catch { }
        }
        // 更换图片：选择图片文件，导入为当前商品的图片
        void ChangePic()
        {
            // A picture can only be changed for a selected product.
            if (curAid == "") { lblMsg.Text = "请先选择商品"; return; }
            using (var dlg = new OpenFileDialog { Filter = "图片|*.jpg;*.jpeg;*.png;*.gif;*.bmp;*.webp" })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    int pw, ph;
                    // The chosen file goes through ImgImp.Normalize and the resulting bytes are
                    // imported for curAid.
                    byte[] jpg = ImgImp.Normalize(dlg.FileName, out pw, out ph);
                    string per; long nr; List<string> av;
                    int n = ImgImp.ImportOne(curAid, jpg, out per, out nr, out av);
                    // A count of zero or less means nothing was stored: a non-empty error text is
                    // shown as a failure, otherwise the picture is reported unchanged.
                    if (n <= 0) { lblMsg.Text = per != "" ? "换图失败: " + per : "图片无变化"; return; }
                    lblMsg.ForeColor = Color.FromArgb(30, 126, 70);
                    lblMsg.Text = "已更换图片 (编号 " + nr + ")";
                    // Reloads the picture from the database so the box shows what was stored.
                    LoadPic();
                }
                catch (Exception e) { lblMsg.ForeColor = Color.FromArgb(192, 57, 43); lblMsg.Text = "换图失败: " + e.Message; }
            }
        }
        // 点击图片：弹出完整大图查看
        void ZoomPic()
        {
            // Does nothing when no picture is shown.
            if (pic == null || pic.Image == null) return;
            using (var zf = new ZoomImgForm(pic.Image, "产品图片")) zf.ShowDialog(this);
        }
        void ApplyProfit()
        {
            // Sets retail to cost plus the hidden profit percent, rounded to two places, only when
            // both are positive: cost 8 and 25 percent give 10.
            decimal cost = Util.ParseDec(tbCost.Text); decimal prof = Util.ParseDec(tbProfit.Text);
            if (cost > 0 && prof > 0) tbDetail.Text = Math.Round(cost * (1 + prof / 100m), 2).ToString("0.##");
        }
        /// <summary>
        /// Category 1 is used when no category is selected.
        /// </summary>
        string ClaseVal() { var c = cboClase.SelectedItem as ComboItem; return c != null ? c.Val : "1"; }
        /// <summary>
        /// Zero becomes null, so the column is stored as NULL; other values are written in
        /// invariant culture, so 12.5 is sent as "12.5" whatever the current locale.
        /// </summary>
        static object NDec(string s) { decimal v = Util.ParseDec(s); return v == 0 ? null : (object)v.ToString(CultureInfo.InvariantCulture); }
        void ClearForNew()
        {
            // New mode: clearing curAid makes history and picture changes refuse until the article
            // is saved and selected.
            isNew = true; curAid = "";
            lblCode.Text = "编码: (新增)";
            if (tbCodeNew != null) tbCodeNew.Text = "";
            tbBar.Text = "";
            tbEs.Text = ""; tbCn.Text = ""; tbCost.Text = "";
            if (tbProfit != null) tbProfit.Text = "";
            tbDetail.Text = ""; tbMayor.Text = ""; tbSocio.Text = ""; tbOferta.Text = ""; tbNet.Text = "";
            tbCaja.Text = ""; tbAlm.Text = ""; tbEstante.Text = ""; tbNota.Text = "";
            tbPaq.Text = ""; tbBox.Text = ""; tbMU.Text = ""; tbUC.Text = ""; tbCP.Text = ""; tbFactura.Text = "";
            // Stock-related fields default to 0; the stock box value becomes the initial
            // warehouse-1 stock row on insert.
            tbMini.Text = "0"; tbMaxi.Text = "0"; tbVol.Text = "0"; tbDesc.Text = "0";
            if (tbFabrica != null) tbFabrica.Text = ""; if (tbFlete != null) tbFlete.Text = "";
            if (tbMargenDet != null) tbMargenDet.Text = ""; if (tbMargenMay != null) tbMargenMay.Text = "";
            cbDescCambio.Checked = false; cbBloq.Checked = false;
            cboUnit.Text = "";
            // SetProv("") picks the no-provider entry under the flag, so no confirmation is asked.
            if (cboProv.Items.Count > 0) SetProv("");
            if (cboClase.Items.Count > 0) cboClase.SelectedIndex = -1;
            // Lets factory price and freight drive the cost again for the new article.
            costoManual = false;
            if (bGenBar != null) bGenBar.Visible = true;
            lblMsg.Text = "新增模式：填写编码/条码/名称后点保存";
            lblMsg.ForeColor = Color.FromArgb(30, 126, 70);
            // Puts the cursor in the code box, the one field an insert requires.
            tbCodeNew.Focus();
        }
        void Save()
        {
            // New mode inserts an article; otherwise the selected article is updated.
            if (isNew)
            {
                string newId = tbCodeNew.Text.Trim();
                // The code is required because it becomes the new ArticuloID.
                if (newId == "") { lblMsg.Text = "新增必须填编码"; lblMsg.ForeColor = Color.FromArgb(192, 57, 43); return; }
                try
                {
                    using (var cn = Db.Open())
                    {
                        // Nothing is committed unless every step reaches tx.Commit; any exception
                        // goes to the catch below without committing.
                        var tx = cn.BeginTransaction();
                        // The placeholder count must equal the length of the value array below: 34
                        // values for the columns that are not NOW(). Adding a column means adding
                        // one "?" and one value at the same position.
                        Db.Exec(cn, tx, "INSERT INTO articulo (ArticuloID, CodigoBarra, NombreES, NombreCN, PrecioDetalle, PrecioCoste, PrecioMayor, PrecioFactura, PrecioSocio, PrecioInternet, CantidadPorUnidad, UnidadCantidad, ClaseID, FechaPrecioCoste, Descuento, EmpresaID, MiniStock, MaxiStock, SitioEnAlmacen, SitioEnEstante, DescuentoCambioProhibido, Bloqueado, Descripcion, PrecioFabrica, PrecioFlete, MargenDetalle, MargenMayor, UnidadNombre, PrecioPaquete, CantidadPaquete, PrecioOferta, FechaCaducada, CantidadPorUnidad2, MayoreoQty, PrecioCaja, FechaModificado) VALUES (?,?,?,?,?,?,?,?,?,?,?,?,?,NOW(),?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,NOW())",
                            new object[] { newId, tbBar.Text.Trim(), tbEs.Text.Trim(), tbCn.Text.Trim(), NDec(tbDetail.Text), NDec(tbCost.Text), NDec(tbMayor.Text), NDec(tbFactura.Text), NDec(tbSocio.Text), NDec(tbNet.Text), (tbMU.Text.Trim() == "" ? "1" : NDec(tbMU.Text)), (tbUC.Text.Trim() == "" ? "1" : NDec(tbUC.Text)), ClaseVal(), NDec(tbDesc.Text), (ProvVal() == "" ? "0" : ProvVal()), null, NDec(tbMaxi.Text), tbAlm.Text.Trim(), tbEstante.Text.Trim(), cbDescCambio.Checked ? -1 : 0, cbBloq.Checked ? -1 : 0, tbNota.Text.Trim(), NDec(tbFabrica.Text), NDec(tbFlete.Text), NDec(tbMargenDet.Text), NDec(tbMargenMay.Text), cboUnit.Text.Trim(), NDec(tbPaq.Text), NDec(tbCP.Text), NDec(tbOferta.Text), dtpOferta.Value.ToString("yyyy-MM-dd"), NDec(tbCaja.Text), NDec(tbMU.Text), NDec(tbBox.Text) });
                        // A new product starts with a stock row in warehouse 1 holding the stock
                        // field, which is the warehouse every stock query in this form reads.
                        Db.Exec(cn, tx, "INSERT INTO stock (ArticuloID, AlmacenID, stock) VALUES (?,?,?)", new object[] { newId, "1", Util.ParseDec(tbMini.Text).ToString(CultureInfo.InvariantCulture) });
                        // The audit entry is written in the same transaction, with the cashier's
                        // Id and Name.
                        AuditLog.Price(cn, tx, newId, "商品管理新增", "-", "-", admin.Id, admin.Name, "manual");
                        tx.Commit();
                        lblMsg.ForeColor = Color.FromArgb(30, 126, 70);
                        lblMsg.Text = "已新增 " + newId;
                        // A successful insert returns to edit mode and hides the barcode
                        // generator.
                        isNew = false;
                        if (bGenBar != null) bGenBar.Visible = false;
                        // Reloads the list and then searches the new code, so the new article
                        // appears in the grid to be selected.
                        LoadAll(); txtKey.Text = newId; Find();
                    }
                }
                catch (Exception e) { lblMsg.ForeColor = Color.FromArgb(192, 57, 43); lblMsg.Text = "新增失败: " + e.Message; }
                // Ends here so the edit path below never runs for an insert.
                return;
            }
            // Editing needs a product selected in the grid.
            if (curAid == "") { lblMsg.Text = "请先在列表选择商品"; return; }
            try
            {
                using (var cn = Db.Open())
                {
                    var tx = cn.BeginTransaction();
                    // The offer end date is always saved, even without an offer price.
                    string ofertaDate = dtpOferta.Value.ToString("yyyy-MM-dd");
                    string newId = tbCodeNew != null ? tbCodeNew.Text.Trim() : "";
                    // When the code box differs from the selected id, the article and its stock
                    // rows are renamed first and curAid follows, so the updates below use the new
                    // id.
                    if (newId != "" && newId != curAid)
                    {
                        Db.Exec(cn, tx, "UPDATE articulo SET ArticuloID=? WHERE ArticuloID=?", new object[] { newId, curAid });
                        Db.Exec(cn, tx, "UPDATE stock SET ArticuloID=? WHERE ArticuloID=?", new object[] { newId, curAid });
                        curAid = newId;
                    }
                    // Values follow the SET order, with curAid last for the WHERE. Prices go
                    // through ParseDec and store 0 when empty or zero, while the NDec fields store
                    // NULL for zero.
                    Db.Exec(cn, tx, "UPDATE articulo SET CodigoBarra=?, NombreES=?, NombreCN=?, ClaseID=?, EmpresaID=?, PrecioCoste=?, PrecioDetalle=?, PrecioMayor=?, UnidadNombre=?, PrecioSocio=?, PrecioOferta=?, FechaCaducada=?, PrecioInternet=?, CantidadPorUnidad2=?, PrecioPaquete=?, PrecioCaja=?, CantidadPorUnidad=?, MayoreoQty=?, UnidadCantidad=?, CantidadPaquete=?, PrecioFactura=?, MaxiStock=?, VolumenPeso=?, Descuento=?, DescuentoCambioProhibido=?, Bloqueado=?, Descripcion=?, SitioEnAlmacen=?, SitioEnEstante=?, FechaPrecioCoste=NOW() WHERE ArticuloID=?",
                    new object[] {
                        tbBar.Text.Trim(), tbEs.Text.Trim(), tbCn.Text.Trim(), ClaseVal(), ProvVal(),
                        Util.ParseDec(tbCost.Text).ToString(CultureInfo.InvariantCulture),
                        Util.ParseDec(tbDetail.Text).ToString(CultureInfo.InvariantCulture),
                        Util.ParseDec(tbMayor.Text).ToString(CultureInfo.InvariantCulture),
                        cboUnit.Text.Trim(),
                        Util.ParseDec(tbSocio.Text).ToString(CultureInfo.InvariantCulture),
                        Util.ParseDec(tbOferta.Text).ToString(CultureInfo.InvariantCulture),
                        ofertaDate,
                        Util.ParseDec(tbNet.Text).ToString(CultureInfo.InvariantCulture),
                        Util.ParseDec(tbCaja.Text).ToString(CultureInfo.InvariantCulture),
                        Util.ParseDec(tbPaq.Text).ToString(CultureInfo.InvariantCulture),
                        Util.ParseDec(tbBox.Text).ToString(CultureInfo.InvariantCulture),
                        NDec(tbMU.Text), NDec(tbMU.Text), NDec(tbUC.Text), NDec(tbCP.Text), NDec(tbFactura.Text), NDec(tbMaxi.Text), NDec(tbVol.Text), NDec(tbDesc.Text),
                        cbDescCambio.Checked ? -1 : 0, cbBloq.Checked ? -1 : 0, tbNota.Text.Trim(), tbAlm.Text.Trim(), tbEstante.Text.Trim(), curAid
                    });
                    // 库存量写入 stock 表；有变化时记一笔 stocksalida 调整单
                    try
                    {
                        // The stock box value is compared with the current warehouse-1 sum read
                        // inside the same transaction.
                        decimal newMini = Util.ParseDec(tbMini.Text);
                        decimal oldMini = Util.ParseDec(Db.TxText(cn, tx, "SELECT CONVERT(COALESCE((SELECT SUM(stock) FROM stock WHERE ArticuloID='" + Esc(curAid) + "' AND AlmacenID=1),0),CHAR)"));
                        // Differences up to 0.0005 count as unchanged: 10 against 10.0004 writes
                        // no adjustment document.
                        bool changed = Math.Abs(newMini - oldMini) > 0.0005m;
                        // upsert: UPDATE first; if no row was changed, INSERT a new stock row. A row that
                        // already holds this stock also reports 0, so then nothing is inserted.
                        if (Db.Exec(cn, tx, "UPDATE stock SET stock=? WHERE ArticuloID=? AND AlmacenID=1", new object[] { newMini.ToString(CultureInfo.InvariantCulture), curAid }) == 0 && changed)
                            Db.Exec(cn, tx, "INSERT INTO stock (AlmacenID, ArticuloID, PropCount, PropID1, PropID2, stock) VALUES (1,?,0,'','',?)", new object[] { curAid, newMini.ToString(CultureInfo.InvariantCulture) });
                        // Only an actual change records a stocksalida adjustment document.
                        if (changed)
                        {
                            // diff is signed: stock going from 10 to 7 gives -3, stored as 3 in
                            // the header total and as -3 on the line.
                            decimal diff = newMini - oldMini;
                            // Document numbers start with today's year and month as yyyyMM.
                            long sdn = 0; var pfx = DateTime.Today.ToString("yyyyMM");
                            var lastS = Db.TxText(cn, tx, "SELECT CONVERT(COALESCE(MAX(DocumentoNo),0),CHAR) FROM stocksalida WHERE CONVERT(DocumentoNo,CHAR) LIKE '" + pfx + "%'");
                            long lsn = 0; long.TryParse(lastS, out lsn);
                            // The next number is the highest one with this prefix plus one; with
                            // none, it is the prefix followed by 000001, and a last number ending
                            // in 000041 gives one ending in 000042.
                            sdn = (lsn <= 0 ? long.Parse(pfx + "000000") : lsn) + 1;
                            // The header has provider 0, today's date, a zero total and a single
                            // line.
                            Db.Exec(cn, tx, "INSERT INTO stocksalida (DocumentoNo, EmpresaID, Fecha, FechaEntrada, Total, CantidadTotal, LineaTotal, Anulado, Observacion) VALUES (?,0,CURDATE(),NOW(),0,?,1,0,?)", new object[] { sdn.ToString(), Math.Abs(diff).ToString(CultureInfo.InvariantCulture), "商品管理手工调整库存 " + curAid });
                            Db.Exec(cn, tx, "INSERT INTO stocksalidaarticulo (DocumentoNo, ArticuloID, CodigoBarra, NombreES, NombreCN, Precio, Cantidad) VALUES (?,?,?,?,?,0,?)", new object[] { sdn.ToString(), curAid, tbBar.Text.Trim(), tbEs.Text.Trim(), tbCn.Text.Trim(), diff.ToString(CultureInfo.InvariantCulture) });
                        }
                    }
                    catch (Exception e) { throw new Exception("库存未保存: " + e.Message); }
                    // A stock failure was rethrown with a stock-not-saved prefix, so the outer
                    // catch reports it and this audit entry and commit never run.
                    AuditLog.Price(cn, tx, curAid, "商品管理编辑", "-", "-", admin.Id, admin.Name, "manual");
                    // Only now do the rename, article update, stock change and audit entry become
                    // visible together.
                    tx.Commit();
                    // The status line confirms the id saved, which after a rename is the new code.
                    lblMsg.ForeColor = Color.FromArgb(30, 126, 70); lblMsg.Text = "已保存 " + curAid;
                }
            }
            catch (Exception e) { lblMsg.ForeColor = Color.FromArgb(192, 57, 43); lblMsg.Text = "保存失败 (已回滚): " + e.Message; }
        }
    }
}
