/*
 * Loads product images into the dibujo table by matching each image's file name to a barcode or
 * product code, with a default preview pass that writes nothing. Picked files, folders and zips
 * feed the shared files list, either directly or after unpacking into per-session temp
 * directories: workDir for zips, and docDir for images that DocExtract pulls out of rar, 7z or PDF
 * files; the form deletes both directories when it closes. Go snapshots that list, loads the
 * lookup index once through ImgImp.LoadIndex, then matches, normalizes and, unless preview is on,
 * writes each file with ImgImp.ImportOne, sending every file to either the importable grid or the
 * failure grid. After the run it writes a text report and, for real imports that changed
 * something, an SQL undo script. When a spreadsheet goes through AddDoc, docData and the
 * barcode/item-code column boxes let DocExtract name the extracted images after each row's keys.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Windows.Forms;

namespace FenlaLor
{
    /// <summary>商品图片灌入工具。
    ///   把一个文件夹 / zip 里的图按文件名匹配到「商品编号 / 条码」，写进收银端的 dibujo 表。
    ///   默认「预览」——只匹配、什么都不写——先看清哪些能匹配上再正式导入。</summary>
    class ImgImportForm : Form
    {
        readonly Cashier admin;
        TextBox txtSrc;
        CheckBox chkDry, chkMove;
        Button btnGo;
        TabControl tabs;            // 可导入的商品 / 导入失败 —— 两张一眼能分开的表
        TabPage tabGood, tabBad;
        DataGridView dgv, dgvBad;   // dgv: 可导入的商品 (含「动作」列) · dgvBad: 导入失败 (含「原因」列)
        Label lblMsg, lblSwitch;
        ComboBox cboKeyCol;        // 选文档里的键列; 0 = 自动识别
        Label lblKeyCol;
        ComboBox cboBarCol, cboAidCol;   // 两个键列 (按列命名: 条码列 + 货号列) —— 一行可能只有其中一个
        Label lblBarCol, lblAidCol;

        /// <summary>本次会话加进来的图/文件 (文件夹逐张, zip 解到临时目录再逐张)。</summary>
        readonly List<string> files = new List<string>();
        /// <summary>
        /// Created on first use by ExpandZip with a timestamped name and reused for every zip in
        /// the session, so equal entry names from different zips collide here and get numeric
        /// suffixes; CleanTemp deletes it and resets it to "".
        /// </summary>
        string workDir = "";       // zip 的临时解压目录, 关窗口时删
        /// <summary>
        /// Created on first use by ExtractViaTool or ExtractViaToolExe and shared by every document
        /// extracted this session; CleanDoc deletes it and resets it to "" so the next extraction
        /// starts a fresh directory.
        /// </summary>
        string docDir = "";        // 从文档 / 压缩包提取出来的图片 / 日志, 关窗口时删
        /// <summary>
        /// Set only at the end of a successful FillKeyCols; RowKeyOf reads it by row index, and
        /// ExtractViaTool treats index 0 as the header row and skips it.
        /// </summary>
        List<string[]> docData;    // 选中文档的表格行数据 —— 列命名时用它取「每行的条码/货号」

        public ImgImportForm(Cashier a)
        {
            // Kept from the caller.
            admin = a;
            Text = "导入商品图片";
            StartPosition = FormStartPosition.CenterParent;
            // 拉大窗口给表格让出空间
            ClientSize = new Size(1020, 720);
            Font = new Font("Microsoft YaHei", 11F);
            MinimizeBox = false;  // ShowDialog 模态, 留个最小化没人点, 反而让人误以为还能关

            var lbl = new Label { Text = "图片 / 文件夹 / 压缩包 / 表格 / PDF:", Bounds = new Rectangle(14, 14, 400, 26) };
            Controls.Add(lbl);
            txtSrc = new TextBox { ReadOnly = true, Bounds = new Rectangle(14, 42, 546, 28) };
            Controls.Add(txtSrc);
            var btnFiles = new Button { Text = "选择图片/压缩包...", Bounds = new Rectangle(566, 40, 150, 30) };
            // 选 zip / 图片文件
            btnFiles.Click += (s, e) => PickFiles();
            Controls.Add(btnFiles);
            var btnFolder = new Button { Text = "选择文件夹...", Bounds = new Rectangle(722, 40, 128, 30) };
            btnFolder.Click += (s, e) => PickFolder();
            Controls.Add(btnFolder);
            // Checked by default, so the first press of Go only matches and lists; it writes
            // nothing until the user clears this box.
            chkDry = new CheckBox { Text = "预览 (只匹配, 不写数据库)", Bounds = new Rectangle(14, 78, 300, 26), Checked = true, Font = new Font("Microsoft YaHei", 10F) };
            Controls.Add(chkDry);
            chkMove = new CheckBox { Text = "导入后把成功的图片移到「已导入」子文件夹 (默认不动原图)", Bounds = new Rectangle(320, 78, 430, 26), Font = new Font("Microsoft YaHei", 10F) };
            Controls.Add(chkMove);

            // 导出: 把本店带图商品的图片写成 <条码/编号>.jpg, 连同打包的 zip —— 别的店直接用本工具导入
            var btnExp = new Button { Text = "导出图片...", Bounds = new Rectangle(758, 76, 248, 30), BackColor = Color.FromArgb(0x29, 0x62, 0xA8), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            btnExp.Click += (s, e) => DoExport();
            Controls.Add(btnExp);

            btnGo = new Button { Text = "开始 (预览 / 导入)", Bounds = new Rectangle(14, 112, 260, 40), BackColor = Color.FromArgb(0x1E, 0x7E, 0x46), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Microsoft YaHei", 12F, FontStyle.Bold) };
            btnGo.Click += (s, e) => Go();
            Controls.Add(btnGo);

            var btnClr = new Button { Text = "清空列表", Bounds = new Rectangle(284, 112, 140, 40) };
            // Clearing empties the list and both grids, but files already unpacked into workDir or
            // docDir stay on disk until the form closes.
            btnClr.Click += (s, e) =>
            { files.Clear(); txtSrc.Text = ""; lblMsg.Text = ""; dgv.Rows.Clear(); dgvBad.Rows.Clear(); tabGood.Text = "可导入的商品 (0)"; tabBad.Text = "导入失败 (0)"; tabs.SelectedTab = tabGood; };
            Controls.Add(btnClr);
            lblSwitch = new Label { Bounds = new Rectangle(438, 118, 568, 26) };
            Controls.Add(lblSwitch);

            // 两张一眼能分开的表: 第一张装可导入的商品 (能被店员看出「这批会进库」), 第二张装失败的并带原因
            tabs = new TabControl { Bounds = new Rectangle(14, 192, 992, 400), Font = new Font("Microsoft YaHei", 10.5F) };
            tabGood = new TabPage("可导入的商品 (0)") { BackColor = Color.White, UseVisualStyleBackColor = false }; // 白底, 不用系统主题的灰底
            tabBad = new TabPage("导入失败 (0)") { BackColor = Color.White, UseVisualStyleBackColor = false };       // TabPage 默认灰底, 刷新后像没渲染
            dgv = MakeGrid(false);
            tabGood.Controls.Add(dgv);
            dgvBad = MakeGrid(true);  // 失败表显示失败原因
            tabBad.Controls.Add(dgvBad);
            tabs.TabPages.Add(tabGood);
            tabs.TabPages.Add(tabBad);
            Controls.Add(tabs);

            lblMsg = new Label { Bounds = new Rectangle(14, 600, 992, 100), ForeColor = Color.FromArgb(91, 102, 118), Font = new Font("Microsoft YaHei", 10F) };
            Controls.Add(lblMsg);

            KeyPreview = true;
            // KeyPreview lets the form see Escape before the focused control does; suppressing the
            // key press stops the control from handling it as well.
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; Close(); } };
            // Both temp directories are removed here, whichever way the form is closed.
            FormClosed += (s, e) => { CleanTemp(); CleanDoc(); };
            // Reading the switch on Load means the label is already current when the dialog first
            // appears.
            Load += (s, e) => ShowSwitch();
            Fit.Enable(this);
        }

        /// <summary>两张表共用同一个外观。badMode 控制第五列: false=「动作」(预览/将导入/新增…), true=「失败原因」。
        /// 各列按权重分摊表格的宽度。</summary>
        DataGridView MakeGrid(bool badMode)
        {
            // Fill weights are relative: the good grid uses 3,2,2,3,3,1 (sum 14), so the action
            // column gets 3/14 of the width; the failure grid uses 3,2,2,3,5,1 (sum 16), so the
            // reason column gets 5/16.
            var g = new DataGridView
            {
                Dock = DockStyle.Fill, // 完全扩满容器: 页上剩下的每个像素都由表格占
                AllowUserToAddRows = false, ReadOnly = true, RowHeadersVisible = false,
                ColumnHeadersHeight = 36,
                EnableHeadersVisualStyles = false,
                ColumnHeadersDefaultCellStyle = { BackColor = Color.FromArgb(240, 243, 247), Font = new Font("Microsoft YaHei", 10F, FontStyle.Bold), ForeColor = Color.FromArgb(70, 80, 96) },
                MultiSelect = false, Font = new Font("Microsoft YaHei", 10F),
                BackgroundColor = Color.White,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, // 列按权重填满表格宽度
            };
            // 两张表列定义相同, 只是第五列叫法不同 (动作 / 失败原因)
            Col(g, "文件名", 3);                               // 用户提供的商品图片文件名, 一眼能认出是哪一张
            Col(g, "匹配到", 2);                                // 匹配到的是条码还是商品编号
            Col(g, "商品编号", 2);
            Col(g, "商品名", 3);                                // 本地商品名, 让店员确认「文件名里说的货」和「被匹配的货」确是同一件
            Col(g, badMode ? "失败原因" : "动作", badMode ? 5 : 3); // 失败原因有时有点长, 给它更大的权重
            Col(g, "尺寸", 1);
            return g;
        }

        /// <summary>把一张图加到「可导入的商品」表。标题栏的张数让店员一眼看到「共 N 张会进库」。</summary>
        void AddGood(string name, string how, string aid, string nom, string act, string size)
        {
            // Value order must match the column order set up in MakeGrid; Go's report later reads
            // cells 0 to 5 by position, so reordering columns changes the report too.
            dgv.Rows.Add(new object[] { name, how, aid, nom, act, size });
            // The tab title count is recomputed from the grid after each add, so it stays in step
            // with the rows actually shown.
            tabGood.Text = "可导入的商品 (" + dgv.Rows.Count + ")";
        }

        /// <summary>把一张图加到「导入失败」表 (含原因)。</summary>
        void AddBad(string name, string how, string aid, string nom, string why, string size)
        {
            // Same positional contract as AddGood; cell 4 holds the failure reason that Go copies
            // into the report after "原因:".
            dgvBad.Rows.Add(new object[] { name, how, aid, nom, why, size });
            tabBad.Text = "导入失败 (" + dgvBad.Rows.Count + ")";
        }

        /// <summary>导出商品图片: 选输出文件夹 → 确认 → ImgExp.Export, 结果显示在底下。</summary>
        void DoExport()
        {
            try
            {
                using (var fb = new FolderBrowserDialog { Description = "选择导出图片的文件夹 (别的店可直接用「导入商品图片」导入这个文件夹)" })
                {
                    // Cancelling the folder picker or the confirmation box returns without
                    // exporting anything.
                    if (fb.ShowDialog(this) != DialogResult.OK) return;
                    string dir = fb.SelectedPath;
                    if (MessageBox.Show(Lang.Tr("把本店所有带图的商品导出成 <条码/编号>.jpg 到:\r\n" + dir + "\r\n\r\n并同时打包一个 .zip。现在开始吗?"),
                        Lang.Tr("导出商品图片"), MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
                    // DoEvents lets the label repaint before the export blocks the UI thread;
                    // nothing else updates the screen until ImgExp.Export returns.
                    lblMsg.Text = "正在导出图片…"; Application.DoEvents();
                    string res;
                    // Export fills res with its own result text, which replaces the progress
                    // message; any exception is caught below and shown in a message box instead.
                    ImgExp.Export(dir, 0, true, out res);
                    lblMsg.Text = res;
                }
            }
            catch (Exception ex) { MessageBox.Show(Lang.Tr("导出失败: " + ex.Message), Lang.Tr("提示")); }
        }

        static void Col(DataGridView g, string head, int fill)
        {
            // Sorting is turned off, so rows stay in the order they were processed, which is also
            // the order the report lists them.
            var c = new DataGridViewTextBoxColumn { HeaderText = head, FillWeight = fill, SortMode = DataGridViewColumnSortMode.NotSortable };
            g.Columns.Add(c);
        }

        /// <summary>PDA 能不能显示商品图片, 看 hipospda.Photo 开关。
        /// 开关状态是图片灌了没用的最大单一原因: 灌成功≠显示, 灌完必须看一眼这里。</summary>
        void ShowSwitch()
        {
            // Three outcomes: "1" shows green as on, "0" shows red with where to turn it on, and
            // any other value, null included, is reported as unreadable.
            string v = ImgImp.PhotoSwitch();
            if (v == "1")
            { lblSwitch.ForeColor = Color.FromArgb(30, 126, 70); lblSwitch.Text = "图片显示开关: 已开 (PDA 会显示图片)"; }
            else if (v == "0")
            { lblSwitch.ForeColor = Color.FromArgb(192, 57, 43); lblSwitch.Text = "图片显示开关: 关 (hipospda.Photo=0) -> 图进库也不显示。请到 系统设置→其他设置→查询显示产品图片 勾上并保存"; }
            else { lblSwitch.ForeColor = Color.FromArgb(120, 132, 150); lblSwitch.Text = "图片显示开关: 读不到 hipospda.Photo"; }
        }

        void PickFiles()
        {
            // The filter also offers spreadsheets and PDFs, but AddPath decides what happens to
            // each one: spreadsheets only get a message, and PDFs go through extraction.
            using (var ofd = new OpenFileDialog { Multiselect = true, Filter = "全部支持|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.webp;*.tif;*.tiff;*.zip;*.rar;*.7z|图片|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.webp;*.tif;*.tiff|压缩包|*.zip;*.rar;*.7z|表格|*.xls;*.xlsx;*.xlsm|PDF|*.pdf|所有文件 (*.*)|*.*" })
            {
                if (ofd.ShowDialog(this) != DialogResult.OK) return;
                // Each chosen path is routed by its extension; files AddPath does not recognise
                // are dropped without a message.
                foreach (var f in ofd.FileNames) AddPath(f);  // AddPath能分辨图/zip/文件夹
                Refresh(); // 立刻把已提取/已加入的提示显示出来，别等表格跑完才看到
            }
        }
        /// <summary>
        /// Unlike PickFiles, this sends each sheet through AddDoc, which fills the column boxes and
        /// docData before extracting, so extracted images can be named by row.
        /// </summary>
        void PickSheet()
        {
            using (var ofd = new OpenFileDialog { Multiselect = true, Filter = "Excel 表格|*.xls;*.xlsx;*.xlsm|所有文件 (*.*)|*.*" })
            {
                if (ofd.ShowDialog(this) != DialogResult.OK) return;
                foreach (var f in ofd.FileNames) AddDoc(f);
                Refresh(); // 立刻把已提取/已加入的提示显示出来，别等表格跑完才看到
            }
        }
        void PickFolder()
        {
            using (var fb = new FolderBrowserDialog { Description = "选择放商品照片的文件夹 (会连同子文件夹一起找)" })
            {
                if (fb.ShowDialog(this) != DialogResult.OK) return;
                // The whole tree under the chosen folder is scanned; see the directory branch of
                // AddPath.
                AddPath(fb.SelectedPath);
                Refresh(); // 立刻把已提取/已加入的提示显示出来，别等表格跑完才看到
            }
        }

        /// <summary>添加一个路径: 文件(按类型分流) / 文件夹(递归收图, 连 zip/rar/7z) / zip(解到临时目录)。</summary>
        void AddPath(string p)
        {
            // An exception anywhere stops the remaining work for this path; files already added
            // stay in the list, and the message shows only the last error.
            try
            {
                // Files are checked before directories; a path that is neither is ignored
                // silently.
                if (File.Exists(p))
                {
                    string lx = Path.GetExtension(p).ToLower();
                    // Zips are unpacked in-process by ExpandZip, not by the extraction routine.
                    if (lx == ".zip") { ExpandZip(p); return; }
                    if (lx == ".xls" || lx == ".xlsx" || lx == ".xlsm")
                    { lblMsg.Text = "图片导入窗不再支持表格，请到「商品导入」里勾选图片列。"; return; }
                    // rar, 7z and PDF go to ExtractViaTool, which runs DocExtract inside this
                    // process and adds whatever images it writes to docDir.
                    if (lx == ".rar" || lx == ".7z" || lx == ".pdf") { ExtractViaTool(p); return; }
                    // Contains is a linear scan of the list; it stops the same path from being
                    // added twice when it is picked again.
                    if (ImgImp.IsImage(p) && !files.Contains(p)) files.Add(p);
                    return;
                }
                if (Directory.Exists(p))
                {
                    // Inside a folder only .zip, .rar and .7z are unpacked; every other file,
                    // spreadsheets and PDFs included, is kept only if ImgImp.IsImage accepts it.
                    foreach (string f in Directory.GetFiles(p, "*", SearchOption.AllDirectories))
                    {
                        string lx = Path.GetExtension(f).ToLower();
                        if (lx == ".zip") ExpandZip(f);
                        else if (lx == ".rar" || lx == ".7z") ExtractViaTool(f);
                        else if (ImgImp.IsImage(f) && !files.Contains(f)) files.Add(f);
                    }
                }
            }
            catch (Exception ex) { lblMsg.Text = "加入失败: " + ex.Message; }
        }

        /// <summary>找「图片提取.exe」:
        ///  1) 本程序同文件夹 2) 常见桌面目录 3) 程序基目录; 找不到返回 null (调用方给出清楚说明)。</summary>
        public static string FindExtractor()
        {
            // Search order is the program folder, two desktop subfolders, then the base directory;
            // the first existing file wins, and null comes back when none is found.
            string[] names = { "图片提取.exe" };
            var roots = new List<string>();
            // Reading ExecutablePath can throw; the empty catch lets the remaining roots still be
            // searched.
            try { roots.Add(Path.GetDirectoryName(Application.ExecutablePath)); } catch { }
            roots.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Gartelor POS商品图片导入"));
            roots.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "JalsavikPOS"));
            try { roots.Add(AppDomain.CurrentDomain.BaseDirectory); } catch { }
            // Roots that came back null or empty are skipped rather than combined into a relative
            // path.
            foreach (var r in roots)
                if (!string.IsNullOrEmpty(r))
                    foreach (var n in names)
                    { var p = Path.Combine(r, n); if (File.Exists(p)) return p; }
            return null;
        }

        /// <summary>
        /// Out-of-range indexes and null rows give "" so ragged rows can be scanned at any column
        /// without checks.
        /// </summary>
        static string Cell(string[] row, int i)
        {
            if (row == null || i < 0 || i >= row.Length) return "";
            return (row[i] ?? "").Trim();
        }

        /// <summary>
        /// Maps each data-row index (position in the sheet's row list) to that row's key: the
        /// barcode cell if non-empty, else the item-code cell; rows with neither are left out.
        /// </summary>
        static System.Collections.Generic.Dictionary<int, string> ReadExcelKeyMap(string doc)
        {
            var map = new System.Collections.Generic.Dictionary<int, string>();
            string lx = Path.GetExtension(doc).ToLower();
            // Only spreadsheet and CSV extensions are read; anything else gives an empty map.
            if (lx != ".xls" && lx != ".xlsx" && lx != ".xlsm" && lx != ".csv") return map;
            System.Collections.Generic.List<string[]> rows;
            // Any read error is swallowed and yields an empty map, the same result as an empty
            // sheet.
            try { rows = Xls.Read(doc, 0); } catch { return map; }
            if (rows == null || rows.Count == 0) return map;

            // The header is the first of the first three rows containing a barcode or item-code
            // keyword; if none matches, row 0 is used.
            int headerRow = 0;
            bool found = false;
            for (int i = 0; i < Math.Min(3, rows.Count) && !found; i++)
            {
                var row = rows[i];
                if (row == null) continue;
                foreach (string c in row)
                {
                    string h = (c ?? "").Trim().ToLower();
                    if (h.Contains("条码") || h.Contains("货号") || h.Contains("barcode") || h.Contains("articulo") || h.Contains("codigo"))
                    { headerRow = i; found = true; break; }
                }
            }
            // Width is the longest row, because rows can be ragged and a key column may lie beyond
            // a short header row.
            int width = 0;
            foreach (var r in rows) if (r != null && r.Length > width) width = r.Length;
            int barCol = -1, aidCol = -1;
            var hdr = rows[headerRow] ?? new string[0];
            // For each role the first matching header wins; a header such as "条码编号" contains both
            // keywords and sets barCol and aidCol to the same column.
            for (int i = 0; i < hdr.Length; i++)
            {
                string h = (hdr[i] ?? "").Trim().ToLower();
                if (h.Length == 0) continue;
                if (barCol < 0 && (h.Contains("条码") || h.Contains("barcode") || h.Contains("barra"))) barCol = i;
                if (aidCol < 0 && (h.Contains("货号") || h.Contains("articulo") || h.Contains("codigo") || h.Contains("编号") || h.Contains("clave"))) aidCol = i;
            }
            // Statistical fallback for the barcode column, used only when no header matched it.
            if (barCol < 0)
            {
                // Up to eight data rows after the header are sampled; with headerRow 0 and 20
                // rows, limit is 8, so rows 1 to 8 are checked.
                int limit = Math.Min(rows.Count - 1, headerRow + 8);
                for (int c = 0; c < width && barCol < 0; c++)
                {
                    int numeric = 0; int nonEmpty = 0;
                    for (int r = headerRow + 1; r <= limit && r < rows.Count; r++)
                    {
                        string v = Cell(rows[r], c);
                        if (v.Length == 0) continue;
                        nonEmpty++;
                        bool est = true;
                        foreach (char ch in v) { if (ch < '0' || ch > '9') { est = false; break; } }
                        if (est && v.Length >= 8) numeric++;
                    }
                    // A column qualifies when at least 60% of its non-empty sampled cells are all
                    // digits and at least 8 long: 3 of 5 passes (3 >= 3.0), 2 of 5 does not; the
                    // leftmost qualifying column is taken.
                    if (nonEmpty > 0 && numeric >= nonEmpty * 0.6) barCol = c;
                }
            }
            // Only when neither column was found, the first column with any content in the four
            // rows after the header becomes the item-code column.
            if (barCol < 0 && aidCol < 0)
            {
                for (int c = 0; c < width && aidCol < 0; c++)
                {
                    int hits = 0;
                    for (int r = headerRow + 1; r < Math.Min(rows.Count, headerRow + 5); r++)
                        if (Cell(rows[r], c).Length > 0) hits++;
                    if (hits > 0) aidCol = c;
                }
            }
            // Rows after the header become keys with the barcode preferred; a row with an empty
            // barcode falls back to its item code.
            for (int r = headerRow + 1; r < rows.Count; r++)
            {
                string bc = barCol >= 0 ? Cell(rows[r], barCol) : "";
                string ai = aidCol >= 0 ? Cell(rows[r], aidCol) : "";
                string key = (bc.Length > 0 ? bc : ai);
                if (key.Length > 0) map[r] = key;
            }
            return map;
        }

        /// <summary>
        /// Runs the same header and column detection as ReadExcelKeyMap but returns the keys in row
        /// order without their row indexes; the two only agree while their detection code is kept
        /// identical.
        /// </summary>
        static System.Collections.Generic.List<string> ReadExcelKeys(string doc)
        {
            var lst = new System.Collections.Generic.List<string>();
            string lx = Path.GetExtension(doc).ToLower();
            if (lx != ".xls" && lx != ".xlsx" && lx != ".xlsm" && lx != ".csv") return lst;

            System.Collections.Generic.List<string[]> rows;
            try { rows = Xls.Read(doc, 0); } catch { return lst; }
            if (rows == null || rows.Count == 0) return lst;

            // 1) 表头行: 前 3 行里某格含「条码」「货号」之类的那行
            int headerRow = 0;
            bool found = false;
            for (int i = 0; i < Math.Min(3, rows.Count) && !found; i++)
            {
                var row = rows[i];
                if (row == null) continue;
                foreach (string c in row)
                {
                    string h = (c ?? "").Trim().ToLower();
                    if (h.Contains("条码") || h.Contains("货号") || h.Contains("barcode") || h.Contains("articulo") || h.Contains("codigo"))
                    { headerRow = i; found = true; break; }
                }
            }

            // 2) 最大列数
            int width = 0;
            foreach (var r in rows) if (r != null && r.Length > width) width = r.Length;

            // 3) 找条码列和货号列。表头匹配优先(货号列常写成「货号」「articulo」「clave」「编号」「CODIGO」之类; 条码列「条码」「barcode」「barra」之类);
            //    表头没认出来时, 退一步按统计: 几乎全是 8 位以上纯数字的列 → 那是条码列(EAN-8/EAN-13/…); 有内容的最左边一列 → 货号/编码列
            int barCol = -1, aidCol = -1;
            var hdr = rows[headerRow] ?? new string[0];
            for (int i = 0; i < hdr.Length; i++)
            {
                string h = (hdr[i] ?? "").Trim().ToLower();
                if (h.Length == 0) continue;
                if (barCol < 0 && (h.Contains("条码") || h.Contains("barcode") || h.Contains("barra")))
                    barCol = i; // "条形码" 这类其实也是条码
                if (aidCol < 0 && (h.Contains("货号") || h.Contains("articulo") || h.Contains("codigo") || h.Contains("编号") || h.Contains("clave")))
                    aidCol = i; // "货号" / "产品编号"
            }
            if (barCol < 0)
            {
                // Same sampling window as ReadExcelKeyMap: at most eight rows after the header.
                int limit = Math.Min(rows.Count - 1, headerRow + 8);
                for (int c = 0; c < width && barCol < 0; c++)
                {
                    int numeric = 0, nonEmpty = 0;
                    for (int r = headerRow + 1; r <= limit && r < rows.Count; r++)
                    {
                        string v = Cell(rows[r], c);
                        if (v.Length == 0) continue;
                        nonEmpty++;
                        bool est = true;
                        foreach (char ch in v) { if (ch < '0' || ch > '9') { est = false; break; } }
                        if (est && v.Length >= 8) numeric++;
                    }
                    if (nonEmpty > 0 && numeric >= nonEmpty * 0.6) barCol = c;
                }
            }
            if (barCol < 0 && aidCol < 0)
            {
                // 啥都没认出来时, 退回「最左边有内容的那一列」当编号列(至少总归用上一组键)
                for (int c = 0; c < width && aidCol < 0; c++)
                {
                    int hits = 0;
                    // Looks at rows headerRow+1 to headerRow+4; a column with even one non-empty
                    // cell there is taken.
                    for (int r = headerRow + 1; r < Math.Min(rows.Count, headerRow + 5); r++)
                        if (Cell(rows[r], c).Length > 0) hits++;
                    if (hits > 0) aidCol = c;
                }
            }

            // Keys are appended in sheet order, so list position N is the Nth row that has a key,
            // not the Nth sheet row.
            for (int r = headerRow + 1; r < rows.Count; r++)
            {
                string bc = barCol >= 0 ? Cell(rows[r], barCol) : "";
                string ai = aidCol >= 0 ? Cell(rows[r], aidCol) : "";
                string key = (bc.Length > 0 ? bc : ai);
                if (key.Length > 0) lst.Add(key);
            }
            return lst;
        }

        /// <summary>表格文档: 先填键列下拉框, 再提取文档里的图片, 结果进 docDir, 供下一步列表处理。</summary>
        void AddDoc(string doc)
        {
            // FillKeyCols must run first: ExtractViaTool reads the column box selections and
            // docData that it sets up.
            if (!File.Exists(doc)) return;
            FillKeyCols(doc);
            ExtractViaTool(doc);
        }

        /// <summary>读文档表格, 填键列下拉框和两个列下拉框 (条码列+货号列, 按列命名一行的键)。
        ///  用户之前选过的保留; 没选过就用从前几行数据猜出的列做默认值, 猜不出留「不导入」。</summary>
        void FillKeyCols(string doc)
        {
            try
            {
                // When the key-column box is absent the method returns before reading the sheet,
                // so neither the column boxes nor docData are touched.
                if (cboKeyCol == null) return; // 下拉框没建出来就不填
                string lx = Path.GetExtension(doc).ToLower();
                // Same extension gate as the readers above; other documents leave the boxes as
                // they were.
                if (lx != ".xls" && lx != ".xlsx" && lx != ".xlsm" && lx != ".csv") return;
                List<string[]> rows;
                try { rows = Xls.Read(doc, 0); }
                catch { return; }
                if (rows == null || rows.Count == 0) return;

                // 表头行: 前 3 行里找含 "条码/货号/barcode/codigo" 的那行, 只用来给下拉框显示列名
                int headerRow = 0;
                for (int i = 0; i < Math.Min(3, rows.Count); i++)
                {
                    foreach (string c in (rows[i] ?? new string[0]))
                    {
                        string h = (c ?? "").Trim();
                        if (h.Contains("条码") || h.Contains("货号") || h.Contains("barcode") || h.Contains("codigo"))
                        { headerRow = i; break; }
                    }
                    if (headerRow == i && rows[i] != null) break;
                }
                string[] hrow = rows[headerRow] ?? new string[0];

                // Both the key box and the column boxes list every column up to the widest row, so
                // a column missing from the header row still gets a letter.
                int width = 0;
                foreach (string[] r in rows) if (r != null && r.Length > width) width = r.Length;

                // ===== 1) 键列下拉框 =====
                int curKey = cboKeyCol.SelectedIndex;               // 保留用户之前的选择
                cboKeyCol.Items.Clear();
                cboKeyCol.Items.Add("自动识别 (条码优先, 无条码用货号)");
                for (int c = 0; c < width; c++)
                {
                    string cell = c < hrow.Length ? (hrow[c] ?? "") : "";
                    string hdr = cell.Trim();
                    string letter = ColLtr(c);
                    // 表头乱码就只显示列字母; 否则会在下拉里显示一串乱码
                    cboKeyCol.Items.Add(IsClean(hdr) ? letter + " " + hdr : letter);
                }
                cboKeyCol.SelectedIndex = curKey >= 0 && curKey < cboKeyCol.Items.Count ? curKey : 0;

                // ===== 2) 条码列 / 货号列下拉框 =====  先记下用户之前的选择
                int curBar = cboBarCol != null ? cboBarCol.SelectedIndex : 0;
                int curAid = cboAidCol != null ? cboAidCol.SelectedIndex : 0;
                if (cboBarCol != null)
                {
                    cboBarCol.Items.Clear();
                    cboBarCol.Items.Add("不导入");
                    for (int c = 0; c < width; c++) cboBarCol.Items.Add("  列 " + ColLtr(c));
                }
                if (cboAidCol != null)
                {
                    cboAidCol.Items.Clear();
                    cboAidCol.Items.Add("不导入");
                    for (int c = 0; c < width; c++) cboAidCol.Items.Add("  列 " + ColLtr(c));
                }

                // 默认值 (下拉框里的序号 = 列号 + 1, 0 = 没猜到): 看第 1..8 行数据
                //  条码列: 第一个有 6 成以上是 8 位以上纯数字的列
                //  货号列: 除条码列外第一个有非纯数字内容的列
                int bin = 0, aid = 0;
                // Unlike the readers above, the defaults always sample sheet rows 1 to 8, whatever
                // the header row is; with a 5-row sheet limit is 4, so rows 1 to 4.
                int limit = Math.Min(rows.Count - 1, 8);
                for (int c = 0; c < width; c++)
                {
                    int numeric = 0, nonEmpty = 0;
                    for (int r = 1; r <= limit && r < rows.Count; r++)
                    {
                        string v = c < (rows[r] ?? new string[0]).Length ? (rows[r][c] ?? "").Trim() : "";
                        if (v.Length == 0) continue;
                        nonEmpty++;
                        bool est = true;
                        foreach (char ch in v) { if (ch < '0' || ch > '9') { est = false; break; } }
                        if (est && v.Length >= 8) numeric++;
                    }
                    // The bin == 0 test keeps the first qualifying column; later columns that also
                    // qualify are ignored.
                    if (nonEmpty > 0 && numeric >= nonEmpty * 0.6 && bin == 0) bin = c + 1;
                }
                // The item-code default is the first column, other than the barcode column, with
                // at least one non-digit value in rows 1 to 8: a column holding "A-102" qualifies,
                // one holding only "123" does not.
                for (int c = 0; c < width; c++)
                {
                    if (c + 1 == bin) continue; // 跳过刚检出的条码列
                    int text = 0;
                    for (int r = 1; r <= limit && r < rows.Count; r++)
                    {
                        string v = c < (rows[r] ?? new string[0]).Length ? (rows[r][c] ?? "").Trim() : "";
                        if (v.Length == 0) continue;
                        bool est = true;
                        foreach (char ch in v) { if (ch < '0' || ch > '9') { est = false; break; } }
                        if (!est) text++;
                    }
                    if (text > 0) { aid = c + 1; break; }
                }

                // An earlier choice is kept only if it was a real column (index above 0) and still
                // fits; an earlier "不导入" is replaced by the guess, and with no guess the box ends
                // on 0.
                if (cboBarCol != null) cboBarCol.SelectedIndex = curBar > 0 && curBar < cboBarCol.Items.Count ? curBar : (bin > 0 ? bin : 0);
                if (cboAidCol != null) cboAidCol.SelectedIndex = curAid > 0 && curAid < cboAidCol.Items.Count ? curAid : (aid > 0 ? aid : 0);

                // Stored last, so docData only changes when the whole read and fill succeeded; an
                // exception leaves the previous sheet's data in place.
                docData = rows; // 存起来, 「按列命名」就可以立刻起效
            }
            catch { /* 下拉框读不出来就留「自动识别」, 不影响提取 */ }
        }

        /// <summary>0→A, 25→Z, 26→AA, 27→AB …: 和 Excel 列名一样。</summary>
        static string ColLtr(int i) { string s = ""; i++; for (; i > 0; i = (i - 1) / 26) { int m = (i - 1) % 26; char ch = (char)('A' + m); s = ch + s; } return s; }

        /// <summary>算一行的键: 条码列和货号列的值。两个都有且不相同时用换行隔开; 只有一个有值就只用那一个;
        /// 两列的值相同时只用一次。</summary>
        string RowKeyOf(int barCol, int aidCol, int idx)
        {
            // Returns "" when there is no sheet data or the index is outside it; ExtractViaTool
            // uses that empty result to leave a row out of the ordered key list.
            if (docData == null || idx < 0 || idx >= docData.Count) return "";
            var sb = new System.Text.StringBuilder();
            // A negative column index means that column is not selected, so it contributes nothing
            // to the key.
            string b = barCol >= 0 ? Cell2(docData[idx], barCol) : "";
            string a = aidCol >= 0 ? Cell2(docData[idx], aidCol) : "";
            if (b.Length > 0) sb.Append(b);
            if (a.Length > 0 && a != b) { if (sb.Length > 0) sb.Append('\n'); sb.Append(a); }
            return sb.ToString();
        }

        /// <summary>字符串里没有乱码字符(UTF-8 解码失败 U+FFFD / 残片)才显示在下拉框里; 否则只显示列字母。</summary>
        static bool IsClean(string s)
        {
            // An empty header counts as not clean, so the dropdown shows just the column letter
            // for that column.
            if (string.IsNullOrEmpty(s)) return false;
            foreach (char ch in s)
            {
                if (ch == '\uFFFD') return false;        // 解码失败: 就是 ReplaceFallback 出来的替换符
                if (ch >= '\uE000' && ch <= '\uF8FF') return false; // 私用区残片
                if (ch < ' ') return false;              // 控制符
            }
            return true;
        }

        /// <summary>某一行的第 i 列 (不存在就空串)。</summary>
        static string Cell2(string[] row, int i)
        {
            // Same bounds rules as Cell: a missing row or cell reads as "".
            if (row == null || i < 0 || i >= row.Length) return "";
            string v = row[i] ?? "";
            return v.Trim();
        }

        /// <summary>用 DocExtract 提取文档 / 压缩包里的图片到 docDir (本会话一个, 关窗时删), 再把提取出的图加进待处理列表。
        /// 选了条码列/货号列时, 把每行的键交给 DocExtract 给图命名。失败时在界面上说明。</summary>
        void ExtractViaTool(string doc)
        {
            // The timestamped directory is made once and reused by every document this session, so
            // output from earlier documents is still there when this one is scanned.
            if (docDir == "") docDir = Path.Combine(Path.GetTempPath(), "hipsdoc_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"));
            try { if (!Directory.Exists(docDir)) Directory.CreateDirectory(docDir); }
            catch (Exception ex) { lblMsg.Text = "建临时目录失败: " + ex.Message; return; }

            lblMsg.ForeColor = Color.FromArgb(91, 102, 118);
            lblMsg.Text = "正在从 " + Path.GetFileName(doc) + " 提取内嵌图片…";
            Application.DoEvents();

            // 如果有表格数据且选了条码列/货号列: 把每一行的 条码+货号 交给 DocExtract, 按行 / 按顺序给提取出的图命名
            try
            {
                // Item index minus one recovers the column number; item 0, or a missing box, gives
                // -1, meaning that column is not used.
                int barCol = cboBarCol != null && cboBarCol.SelectedIndex > 0 ? cboBarCol.SelectedIndex - 1 : -1;
                int aidCol = cboAidCol != null && cboAidCol.SelectedIndex > 0 ? cboAidCol.SelectedIndex - 1 : -1;
                // Naming by column needs both sheet data and at least one selected column;
                // otherwise DocExtract gets no providers and names images on its own.
                if (docData != null && docData.Count > 0 && (barCol >= 0 || aidCol >= 0))
                {
                    // RowKeyProvider is a static hook on DocExtract, so it is shared by every
                    // caller; the finally block below clears it so a later extraction without
                    // columns does not pick up these keys.
                    DocExtract.RowKeyProvider = r => RowKeyOf(barCol, aidCol, r);

                    // 按行序排好的键 (跳过第 0 行表头和没有键的行)
                    var ordered = new System.Collections.Generic.List<string>();
                    // Starting at 1 skips the header row; rows with no key are dropped, so if row
                    // 2 is empty, position 0 maps to row 1 and position 1 to row 3.
                    for (int r = 1; r < docData.Count; r++)
                    {
                        string k = RowKeyOf(barCol, aidCol, r);
                        if (!string.IsNullOrEmpty(k)) ordered.Add(k);
                    }
                    // Positions past the end of the list, or negative, give null.
                    DocExtract.OrderedKeyProvider = oi => (oi >= 0 && oi < ordered.Count) ? ordered[oi] : null;

                    lblMsg.Text = "按列命名: 条码列 " + (barCol >= 0 ? ColLtr(barCol) : "无") + " / 货号列 " + (aidCol >= 0 ? ColLtr(aidCol) : "无") + "，共 " + ordered.Count + " 个键，正在提取图片…";
                    Application.DoEvents();
                }
            }
            catch { /* 按列命名是可选加分项, 构建失败就不按列命名 */ }

            // 在本进程里直接提取
            string tmp = docDir, log;
            // Extraction runs on the UI thread and fills log; on an exception the message is shown
            // and nothing is added, and the finally clause clears both providers whether or not it
            // succeeded.
            try { DocExtract.ExtractImages(doc, tmp, out log); }
            catch (Exception ex) { lblMsg.Text = "提取失败: " + ex.Message; return; }
            finally { try { DocExtract.RowKeyProvider = null; DocExtract.OrderedKeyProvider = null; } catch { } }

            // tmp 是专用目录, 里面的图都是提取出来的
            int fno = 0;
            // Scans only the top level of the shared docDir; images added by an earlier document
            // are already in the list, so fno counts only the new ones.
            foreach (var f in Directory.GetFiles(tmp))
            {
                // .txt files in the directory are logs, not images, and are skipped before the
                // image check.
                if (Path.GetExtension(f).ToLower() == ".txt") continue;
                if (!ImgImp.IsImage(f)) continue;
                if (!files.Contains(f)) { files.Add(f); fno++; }
            }
            if (fno == 0)
            {
                lblMsg.ForeColor = Color.FromArgb(192, 57, 43);
                // The extraction log is appended only when it has content, to explain why nothing
                // was found.
                lblMsg.Text = Path.GetFileName(doc) + ": 没找到可导入的图片。" + (log.Length > 0 ? "\r\n" + log.Trim() : "");
                return;
            }
            lblMsg.ForeColor = Color.FromArgb(30, 126, 70);
            lblMsg.Text = Path.GetFileName(doc) + ": 提取 " + fno + " 张图片, 已加入待处理列表。";
        }

        /// <summary>调外部工具「图片提取.exe」(--cli) 把 doc 里的内嵌图片提取到 docDir; 隐藏窗口, 最多等 15 分钟, 超时就中止。
        /// 找不到工具 / 调用失败 / 没提取到图时在界面上说明原因。</summary>
        void ExtractViaToolExe(string doc)
        {
            // Without the extractor nothing is attempted, and the user is told where to place it.
            string exe = FindExtractor();
            if (exe == null)
            {
                lblMsg.ForeColor = Color.FromArgb(192, 57, 43);
                lblMsg.Text = "本机没装「图片提取」工具, 读不了表格/PDF/压缩包。\r\n请把 图片提取.exe 放到本程序同一个文件夹, 或改用导出的图片文件。";
                return;
            }
            // Uses the same lazily created, session-wide docDir as ExtractViaTool.
            if (docDir == "") docDir = Path.Combine(Path.GetTempPath(), "hipsdoc_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"));
            try { if (!Directory.Exists(docDir)) Directory.CreateDirectory(docDir); }
            catch (Exception ex) { lblMsg.Text = "建临时目录失败: " + ex.Message; return; }

            lblMsg.ForeColor = Color.FromArgb(91, 102, 118);
            lblMsg.Text = "正在从 " + Path.GetFileName(doc) + " 提取内嵌图片… (首次启动工具较慢, 请稍等)";
            Application.DoEvents();

            // The log lives in docDir as a .txt file, so the image scan below skips it and
            // CleanDoc deletes it with the directory.
            string logFile = Path.Combine(docDir, "_提取日志.txt");
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = exe,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    RedirectStandardOutput = true,
                };
                // 路径参数加引号传
                psi.Arguments = "--cli --src \"" + doc + "\" --extract-to \"" + docDir + "\" --dry --log \"" + logFile + "\"";
                using (var p = Process.Start(psi))
                {
                    // The wait is 900000 ms, i.e. 15 minutes; on timeout the process is killed, an
                    // error is shown and no files are added.
                    if (!p.WaitForExit(900000))
                    {
                        try { p.Kill(); } catch { }
                        lblMsg.ForeColor = Color.FromArgb(192, 57, 43);
                        lblMsg.Text = "提取超时 (15 分钟), 已中止。";
                        return;
                    }
                    try { p.StandardOutput.ReadToEnd(); } catch { }
                }
            }
            catch (Exception ex)
            {
                lblMsg.ForeColor = Color.FromArgb(192, 57, 43);
                lblMsg.Text = "调用提取工具失败: " + ex.Message;
                return;
            }

            // Counts only images not already in the list, the same as in ExtractViaTool.
            int fno = 0;
            foreach (var f in Directory.GetFiles(docDir))
            {
                if (Path.GetExtension(f).ToLower() == ".txt") continue;
                if (!ImgImp.IsImage(f)) continue;
                if (!files.Contains(f)) { files.Add(f); fno++; }
            }
            if (fno == 0)
            {
                string log = "";
                try { if (File.Exists(logFile)) log = File.ReadAllText(logFile); } catch { }
                lblMsg.ForeColor = Color.FromArgb(192, 57, 43);
                // Only the last 400 characters of a longer log are shown, so the label shows the
                // end of the log.
                lblMsg.Text = Path.GetFileName(doc) + ": 没提取到图片。\r\n(PDF 常见: 带条码的没图, 带图的没条码 —— 建议改用 Excel)\r\n" + (log.Length > 400 ? log.Substring(log.Length - 400) : log);
                return;
            }
            lblMsg.ForeColor = Color.FromArgb(30, 126, 70);
            lblMsg.Text = Path.GetFileName(doc) + ": 提取到 " + fno + " 张图 (按条码/编号命名), 已加入列表。";
        }

        /// <summary>关窗口时删掉提取用的临时目录。</summary>
        void CleanDoc()
        {
            // Nothing to do when no extraction ran or the directory is already gone.
            if (docDir == "" || !Directory.Exists(docDir)) return;
            try { Directory.Delete(docDir, true); }
            catch { /* Windows 还没释放句柄, 下次重开程序再清 */ }
            // docDir is reset even when the delete failed, so the next extraction creates a new
            // timestamped directory.
            docDir = "";
        }

        /// <summary>把 zip 里的图全解到工作目录, 重名的加 _2、_3 … 后缀。</summary>
        void ExpandZip(string zip)
        {
            try
            {
                // Created on first use and kept for the rest of the session, so several zips
                // unpack into the same folder.
                if (workDir == "") workDir = Path.Combine(Path.GetTempPath(), "hipsimg_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"));
                if (!Directory.Exists(workDir)) Directory.CreateDirectory(workDir);
                using (ZipArchive z = ZipFile.OpenRead(zip))
                {
                    foreach (ZipArchiveEntry en in z.Entries)
                    {
                        // Directory entries have an empty Name and are skipped.
                        if (en.Name == "") continue; // 文件夹条目
                        if (!ImgImp.IsImage(en.Name)) continue;
                        // Only the file name is kept, so every image lands directly in workDir
                        // whatever folders it was under in the archive.
                        string p = Path.GetFileName(en.FullName); // 只留文件名, 压缩包里的目录层级不继续信任
                        string op = Path.Combine(workDir, p);
                        int k = 2;
                        while (File.Exists(op)) op = Path.Combine(workDir, Path.GetFileNameWithoutExtension(p) + "_" + (k++) + Path.GetExtension(p));
                        en.ExtractToFile(op, true);
                        // If an entry fails, the images already extracted and added stay in the
                        // list; the remaining entries are not processed.
                        if (!files.Contains(op)) files.Add(op);
                    }
                }
            }
            catch (Exception ex) { lblMsg.Text = "解压失败: " + ex.Message; }
        }

        /// <summary>关了窗口就无条件清掉 — 工作目录是临时文件, 留着会越积越多。</summary>
        void CleanTemp()
        {
            // Nothing to delete when no zip was opened this session.
            if (workDir == "" || !Directory.Exists(workDir)) return;
            try { Directory.Delete(workDir, true); }
            catch { /* Windows 还没释放句柄, 下次重开程序再清 */ }
            // Reset even after a failed delete, so a later zip creates a new directory.
            workDir = "";
        }

        void Go()
        {
            // An empty list stops here with a warning, before any grid is cleared.
            if (files.Count == 0) { MessageBox.Show(Lang.Tr("先选图片 (或文件夹 / 压缩包 / Excel / PDF)"), Lang.Tr("提示"), MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            // The preview flag is read once, so changing the box mid-run does not affect this run.
            bool dry = chkDry.Checked;
            // 每次点击开始都得把「可导入商品 / 导入失败」两张表和计数清零、切到第一页 —— 否则几轮之后新结果混着上一轮的, 店员分不清
            dgv.Rows.Clear(); dgvBad.Rows.Clear(); tabGood.Text = "可导入的商品 (0)"; tabBad.Text = "导入失败 (0)"; tabs.SelectedTab = tabGood;
            // Go is disabled for the run and enabled again after the report; the DoEvents calls in
            // the loop keep the UI painting while it runs.
            btnGo.Enabled = false;
            lblMsg.ForeColor = Color.FromArgb(91, 102, 118);
            lblMsg.Text = "读取数据库索引…";
            Application.DoEvents();
            Dictionary<string, string> idx, idxP, artMap;
            // The index is loaded once per run: idx is counted as barcodes, idxP as product codes,
            // and artMap maps a product code to its name; if loading fails, nothing is processed.
            try { ImgImp.LoadIndex(out idx, out idxP, out artMap); }
            catch (Exception ex) { btnGo.Enabled = true; lblMsg.ForeColor = Color.FromArgb(192, 57, 43); lblMsg.Text = "读数据库失败: " + ex.Message; return; }
            lblMsg.Text = "索引: " + idx.Count + " 个条码, " + idxP.Count + " 个商品编号; 待处理 " + files.Count + " 张";
            Application.DoEvents();

            int ok = 0, ok2 = 0, bad = 0, noMatch = 0, skip = 0, preview = 0;
            var unmatched = new List<string>();           // 匹配不上的文件名, 给店员核对
            var errFiles = new List<string>();            // 出错的 (图打不开 / 写库失败)
            var undo = new List<string>();                // 撤销清单
            // Iterating over a copy of the list; MoveDone relocates files on disk but leaves the
            // list itself unchanged.
            foreach (string f in files.ToArray())
            {
                string name = Path.GetFileName(f);
                string stem = Path.GetFileNameWithoutExtension(name);
                // Match gets the candidate keys derived from the file name plus the bare stem;
                // null means no match, otherwise key[0] is the product code, key[1] == "barcode"
                // marks a barcode hit, and key[2] is shown after the match kind.
                string[] key = ImgImp.Match(ImgImp.Candidates(name), idx, idxP, stem);
                if (key == null)
                {
                    noMatch++;
                    var cands = ImgImp.Candidates(name);
                    string tried = "";
                    // At most the first four candidates are quoted in the failure reason, to keep
                    // the cell short.
                    for (int ci = 0; ci < cands.Count && ci < 4; ci++) tried += (ci > 0 ? ", " : "") + cands[ci];
                    AddBad(name, "-", "-", "-", "文件名里找不到能对上的条码 / 商品编号" + (tried != "" ? " (试过: " + tried + ")" : ""), "-");
                    // The report lists are capped at 200 names each; the counters still count
                    // every file.
                    if (unmatched.Count < 200) unmatched.Add(name);
                    Application.DoEvents();
                    continue;
                }
                string how = key[1] == "barcode" ? "条码" : "编号";
                string aid = key[0];
                string nom = artMap.ContainsKey(aid) ? artMap[aid] : ""; // 编号对应的商品名, 便于店员核对「有没有贴错」
                byte[] png; int w, h;
                // Normalize returns the encoded image bytes and its size; a file it cannot read is
                // counted as bad and listed with the exception text.
                try { png = ImgImp.Normalize(f, out w, out h); }
                catch (Exception ex) { bad++; AddBad(name, how + " " + key[2], aid, nom, "图片打不开 (文件损坏或格式不支持): " + ex.Message, "-"); if (errFiles.Count < 200) errFiles.Add(name + ": " + ex.Message); Application.DoEvents(); continue; }
                // Preview never calls ImportOne; success here only means the name matched and the
                // image could be decoded.
                if (dry) { preview++; AddGood(name, how + " " +key[2], aid, nom, "将导入 (预览)", w + "x" + h); Application.DoEvents(); }
                else
                {
                    long old; string det;
                    // ImportOne returns 0 for unchanged, a negative value for failure with det
                    // holding the detail, 2 when an existing image was replaced and another
                    // positive value when one was added; kv holds undo statements for the change.
                    int r = ImgImp.ImportOne(aid, png, out det, out old, out var kv);
                    // An unchanged image counts as skipped but still goes to the importable grid,
                    // not to failures.
                    if (r == 0) { skip++; AddGood(name, how + " " + key[2], aid, nom, "无变化 (图已最新)", w + "x" + h); }
                    else if (r < 0) { bad++; AddBad(name, how + " " + key[2], aid, nom, "写库失败: " + (det == null ? "未知错误" : det.Replace("\r", " ").Replace("\n", " ")), w + "x" + h); if (errFiles.Count < 200) errFiles.Add(aid + ": " + det); }
                    else
                    {
                        // Undo statements are collected only for images that actually changed;
                        // they become the undo script after the loop.
                        if (r == 2) ok2++; else ok++; undo.AddRange(kv); AddGood(name, how + " " + key[2], aid, nom, r == 2 ? "替换原图" : "新增", w + "x" + h);
                        // Files are moved only after a successful write, never in preview or on
                        // failure.
                        if (chkMove.Checked) MoveDone(f);
                    }
                    Application.DoEvents();
                }
            }
            string rpt = "", undoFile = "";
            // 导入记录: 自动写一份日志 + 撤销清单, 出事能追溯、能按清单撤销
            try
            {
                // Reports go into a folder under the program's base directory, which is created if
                // missing.
                string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "图片导入日志");
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                // One timestamp names both the report and the undo script, so the two files of a
                // run can be paired.
                string ts = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                var lines = new List<string>();
                lines.Add(Program.AppName + " 商品图片导入报告");
                lines.Add("时间: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                lines.Add("模式: " + (dry ? "预览 (未改动)" : "实际导入"));
                lines.Add("");
                lines.Add("处理 " + files.Count + " 张");
                if (dry) { lines.Add("  预览通过: " + preview); }
                else { lines.Add("  新增: " + ok + "   替换原图: " + ok2 + "   无变化: " + skip); }
                lines.Add("  未匹配: " + noMatch + "   出错: " + bad);
                lines.Add("");
                lines.Add("--- 明细 ---");
                // Detail lines are read back from the grid cells by position, so the report
                // matches what the grid shows.
                foreach (DataGridViewRow r in dgv.Rows)
                    lines.Add(r.Cells[0].Value + " | " + r.Cells[1].Value + " | " + r.Cells[2].Value + " | " + r.Cells[3].Value + " | " + r.Cells[4].Value + " | " + r.Cells[5].Value);
                if (dgvBad.Rows.Count > 0)
                {
                    lines.Add(""); lines.Add("--- 导入失败 (" + dgvBad.Rows.Count + " 张, 含原因) ---");
                    foreach (DataGridViewRow r in dgvBad.Rows)
                        lines.Add(r.Cells[0].Value + " | " + r.Cells[1].Value + " | " + r.Cells[2].Value + " | " + r.Cells[3].Value + " | 原因: " + r.Cells[4].Value);
                }
                if (unmatched.Count > 0)
                {
                    lines.Add(""); lines.Add("--- 未匹配 (把文件名改成正确条码后可重跑) ---");
                    foreach (string n in unmatched) lines.Add(n);
                }
                if (errFiles.Count > 0)
                {
                    lines.Add(""); lines.Add("--- 出错 ---");
                    foreach (string n in errFiles) lines.Add(n);
                }
                rpt = Path.Combine(dir, "导入报告_" + ts + ".txt");
                File.WriteAllLines(rpt, lines, System.Text.Encoding.UTF8);
                // 撤销脚本: 只在真正导入且有撤销条目时写
                if (!dry && undo.Count > 0)
                {
                    undoFile = Path.Combine(dir, "undo_" + ts + ".sql");
                    var sql = new List<string>();
                    sql.Add("-- 撤销本次图片导入 (恢复原图指针, 删掉新增的 dibujo 行)");
                    sql.AddRange(undo);
                    File.WriteAllLines(undoFile, sql, System.Text.Encoding.UTF8);
                }
            }
            catch (Exception ex) { errFiles.Add("报告写入失败: " + ex.Message); }
            btnGo.Enabled = true;
            // The switch is read again after the run so the label shows its current state beside
            // the results.
            ShowSwitch(); // 开关可能在这轮里被改过, 重新看一眼
            // 有失败就直接切到「失败」的表, 店员一眼看到;
            // 没失败则停在「可导入的商品」那页
            if (dgvBad.Rows.Count > 0) tabs.SelectedTab = tabBad;
            // Grey for a preview, green for a real import; the failure tab is already selected
            // above when anything failed.
            lblMsg.ForeColor = dry ? Color.FromArgb(91, 102, 118) : Color.FromArgb(30, 126, 70);
            string summary = dry ? "预览完成: " + preview + " 张可导入, " + noMatch + " 张未匹配"
                : "导入完成: 新增 " + ok + "  替换 " + ok2 + "  无变化 " + skip + "  未匹配 " + noMatch + "  出错 " + bad;
            // 写了报告就把路径亮在底下, 出问题时能立刻打开对照
            lblMsg.Text = summary + "\r\n" + (rpt != "" ? "报告: " + rpt + "\r\n" : "")
                + (undoFile != "" ? "撤销脚本: " + undoFile + "\r\n" : "")
                + (dry ? "(预览模式没有改动数据库; 取消勾选「预览」再点开始即写入)" : "");
            // A sound plays once the run and its report are finished.
            Sound.Note();
        }

        /// <summary>真导入成功的原图, 搬到其所在文件夹下的「已导入」子目录; 重名的加 _2、_3 … 后缀。</summary>
        void MoveDone(string fp)
        {
            try
            {
                // The "已导入" folder is created beside the image, so for files unpacked from a zip
                // or document it sits inside the temp directory that is deleted on close.
                string sub = Path.Combine(Path.GetDirectoryName(fp), "已导入");
                if (!Directory.Exists(sub)) Directory.CreateDirectory(sub);
                string dst = Path.Combine(sub, Path.GetFileName(fp));
                int k = 2;
                while (File.Exists(dst)) dst = Path.Combine(sub, Path.GetFileNameWithoutExtension(fp) + "_" + (k++) + Path.GetExtension(fp));
                // Any failure in creating the folder or moving the file is swallowed; the database
                // write has already succeeded and the file simply stays where it was.
                File.Move(fp, dst);
            }
            catch { /* 移动失败不影响结果 */ }
        }
    }
}
