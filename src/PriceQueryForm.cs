/*
 * A price-lookup dialog: a keyword typed into the box runs Search, which matches articles by name,
 * barcode or code in the local database, sums their stock in one grouped query and returns
 * display-ready PriceHit rows for the grid. Selecting a row fills the detail label and loads the
 * product picture through a per-form cache keyed by article ID, and curAid stops a re-selection of
 * the same article from reloading. The branch button queries the local store plus each active
 * remote branch on a background task, then hands the rows back to the UI thread with BeginInvoke
 * to fill the branch grid. Cached pictures and the shared no-image bitmap are disposed when the
 * form closes.
 */
using System;
using System.Data.Odbc;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;

namespace FenlaLor
{
    /// <summary>
    /// One search result, already formatted as text for the grid; RawStock keeps the unformatted
    /// summed stock so DoSearch can colour by the real number, and HasImg is true only when
    /// DibujoID parsed to a positive integer.
    /// </summary>
    internal class PriceHit
    {
        /// <summary>
        /// PD and PM feed the retail and wholesale columns, formatted with "0.##"; Loc is the two
        /// location columns joined by Loc().
        /// </summary>
        public string Cod, Bar, Name, Stock, RawStock, PD, PM, Loc;
        public bool HasImg;
    }

    // 价格查询：输入条码/货号/名称 回车, 显示 售价 + 库存 + 产品图片.
    internal class PriceQueryForm : Form
    {
        private TextBox txt;
        private DataGridView dgv;
        private Label msg;
        private Label lblDetail;
        private Label lblBranchMsg;
        private Button branchBtn;
        private DataGridView dgvBranch;
        private PictureBox pic;
        /// <summary>
        /// Built lazily by NoImg, shared by every product without a picture, and disposed in
        /// FormClosed.
        /// </summary>
        private Image _noImg;

        // SQL 字符串字面量转义 (单引号 + 反斜杠)
        private static string Esc(string s)
        {
            // Null becomes an empty string; example a'b\c becomes a''b\\c.
            return (s ?? "").Replace("\\", "\\\\").Replace("'", "''");
        }

        // 按关键字查: 返回命中数. q=条码/货号/名称关键字
        public static int Search(string q, out List<PriceHit> hits, out string err)
        {
            // Contract: err is "" on success, "EMPTY" for blank input, or the exception message on
            // failure, and the return value is then 0 with an empty list.
            hits = new List<PriceHit>();
            err = "";
            if (q == null || q.Trim().Length == 0) { err = "EMPTY"; return 0; }
            q = q.Trim();
            try
            {
                // Substring pattern used against all four columns, so q "tea" matches "Green tea"
                // as well as a barcode containing "tea".
                string lk = "'%" + Esc(q) + "%'";
                // LIMIT 150 caps the result; DoSearch treats a count of 150 as possibly truncated.
                // A null DibujoID is turned into 0 so HasImg comes out false.
                var arts = Db.Rows("SELECT ArticuloID, CodigoBarra, NombreES, NombreCN, PrecioDetalle, PrecioMayor, SitioEnAlmacen, SitioEnEstante, CONVERT(IFNULL(DibujoID,0),CHAR) FROM articulo WHERE NombreES LIKE " + lk + " OR NombreCN LIKE " + lk + " OR CodigoBarra LIKE " + lk + " OR ArticuloID LIKE " + lk + " ORDER BY NombreES LIMIT 150", 9);
                // Summed stock per article ID, filled by a single GROUP BY query instead of one
                // query per article.
                var sum = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Skipped when nothing matched, so the IN list is never empty.
                if (arts.Count > 0)
                {
                    var ids = new System.Text.StringBuilder();
                    // Builds a quoted list such as 'A1','B2' from the article IDs.
                    for (int k = 0; k < arts.Count; k++) { if (k > 0) ids.Append(","); ids.Append("'" + Esc(arts[k][0]) + "'"); }
                    foreach (var s in Db.Rows("SELECT ArticuloID, CONVERT(SUM(stock),CHAR) FROM stock WHERE ArticuloID IN (" + ids + ") GROUP BY ArticuloID", 2)) sum[s[0]] = s[1];
                }
                foreach (var a in arts)
                {
                    var h = new PriceHit();
                    h.Cod = a[0]; h.Bar = a[1];
                    string nm = (a[2] ?? "").Trim(); string cn = (a[3] ?? "").Trim();
                    // Spanish and Chinese names are joined: "Tea" and "茶" give "Tea / 茶"; when
                    // only one is present it is used alone, and both empty gives "".
                    h.Name = nm; if (cn != "") h.Name = h.Name == "" ? cn : h.Name + " / " + cn;
                    // Articles with no stock rows have no dictionary entry, and a blank sum is
                    // also treated as "0".
                    string sVal = sum.ContainsKey(a[0]) ? sum[a[0]] : "0"; if (sVal == null || sVal.Trim() == "") sVal = "0";
                    h.RawStock = sVal.Trim();
                    decimal qty;
                    // A numeric sum (invariant culture) goes through Store.QtyNum; anything
                    // unparseable is shown as the raw text.
                    h.Stock = decimal.TryParse(h.RawStock, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out qty) ? Store.QtyNum(qty) : h.RawStock;
                    // Unparseable prices become 0; "0.##" trims zeros, so 12.50 shows as "12.5"
                    // and 3 as "3".
                    h.PD = Util.ParseDec(a[4], 0m).ToString("0.##");
                    h.PM = Util.ParseDec(a[5], 0m).ToString("0.##");
                    h.Loc = Loc(a[6], a[7]);
                    int dib; h.HasImg = int.TryParse((a[8] ?? "").Trim(), out dib) && dib > 0;
                    hits.Add(h);
                }
                return hits.Count;
            }
            catch (Exception ex) { err = ex.Message; return 0; }
        }

        /// <summary>
        /// Maps article ID to its picture, or to null meaning "no picture", so neither case queries
        /// the database again; entries stay alive while pic shows them and are disposed only on
        /// close.
        /// </summary>
        private readonly Dictionary<string, Image> imgCache = new Dictionary<string, Image>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Article currently shown in the side panel; ShowSel compares against it to skip
        /// reloading.
        /// </summary>
        private string curAid = "";

        /// <summary>
        /// seed pre-fills the search box; a non-empty seed triggers a search once the form is
        /// shown.
        /// </summary>
        public PriceQueryForm(string seed)
        {
            Text = Lang.T("价格查询");
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(1120, 1080);
            Font = new Font("Microsoft YaHei", 11f);
            MinimizeBox = false;

            var title = new Label(); title.Text = Lang.T("价格查询") + "  (" + Lang.T("价格 / 库存 / 产品图片") + ")"; title.Font = new Font("Microsoft YaHei", 14f, FontStyle.Bold); title.ForeColor = Color.FromArgb(120, 132, 150); title.SetBounds(0, 8, 1120, 30); title.TextAlign = ContentAlignment.MiddleCenter; Controls.Add(title);

            txt = new TextBox(); txt.Font = new Font("Microsoft YaHei", 15f); txt.SetBounds(12, 44, 990, 36); txt.Text = seed;
            // Enter searches and Escape closes; SuppressKeyPress keeps the key from being
            // processed further by the TextBox.
            txt.KeyDown += (s, e) => {
                if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; DoSearch(); }
                if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; Close(); }
            };
            Controls.Add(txt);
            var go = new Button(); go.Text = Lang.T("查询"); go.SetBounds(1008, 44, 100, 36); go.Font = new Font("Microsoft YaHei", 11f);
            go.Click += (s, e) => DoSearch(); Controls.Add(go);

            msg = new Label(); msg.SetBounds(12, 86, 1096, 26); msg.ForeColor = Color.FromArgb(120, 132, 150); Controls.Add(msg);
            dgv = new DataGridView();
            dgv.SetBounds(12, 116, 1096, 520);
            dgv.AllowUserToAddRows = false; dgv.RowHeadersVisible = false; dgv.MultiSelect = false; dgv.ReadOnly = true; dgv.AllowUserToResizeRows = false;
            dgv.RowTemplate.Height = 46;
            dgv.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing; dgv.ColumnHeadersHeight = 44;
            dgv.EnableHeadersVisualStyles = false;
            dgv.ColumnHeadersDefaultCellStyle.Font = new Font("Microsoft YaHei", 11f, FontStyle.Bold);
            dgv.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            dgv.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(236, 241, 248);
            dgv.ColumnHeadersDefaultCellStyle.ForeColor = Color.FromArgb(40, 52, 70);
            dgv.ColumnHeadersDefaultCellStyle.Padding = new Padding(4, 0, 4, 0);
            dgv.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.False;
            dgv.DefaultCellStyle.Padding = new Padding(4, 2, 4, 2);
            dgv.Font = new Font("Microsoft YaHei", 11f); dgv.SelectionMode = DataGridViewSelectionMode.FullRowSelect; dgv.AutoGenerateColumns = false;
            // Column order is relied on by index elsewhere: 0 code, 1 barcode, 2 name, 3 stock, 4
            // retail, 5 wholesale, 6 location.
            dgv.Columns.Add("cod", Lang.T("货号")); dgv.Columns[0].Width = 100;
            dgv.Columns.Add("bar", Lang.T("条码")); dgv.Columns[1].Width = 120;
            dgv.Columns.Add("nm", Lang.T("名称")); dgv.Columns[2].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            dgv.Columns.Add("stk", Lang.T("库存量")); dgv.Columns[3].Width = 82;
            dgv.Columns.Add("pd", Lang.T("零售价")); dgv.Columns[4].Width = 82;
            dgv.Columns.Add("pm", Lang.T("批发价")); dgv.Columns[5].Width = 82;
            dgv.Columns.Add("loc", Lang.T("仓库位置")); dgv.Columns[6].Width = 145;
            dgv.Columns[0].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            dgv.Columns[1].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            dgv.Columns[2].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            dgv.Columns[3].DefaultCellStyle.Font = new Font("Microsoft YaHei", 11f, FontStyle.Bold);
            dgv.Columns[3].DefaultCellStyle.ForeColor = Color.FromArgb(30, 126, 70);
            // ShowSel returns early when there is no current row or the article is unchanged, so
            // repeated selection events are cheap.
            dgv.SelectionChanged += (s, e) => ShowSel();
            dgv.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) Zoom(); };
            Controls.Add(dgv);

            // 图片 + 详情 (左图右文)
            pic = new PictureBox();
            pic.SetBounds(12, 648, 360, 190);
            pic.SizeMode = PictureBoxSizeMode.Zoom; pic.BackColor = Color.White; pic.BorderStyle = BorderStyle.FixedSingle; pic.Cursor = Cursors.Hand;
            pic.Click += (s, e) => Zoom();
            Controls.Add(pic);

            lblDetail = new Label();
            lblDetail.SetBounds(384, 648, 724, 148);
            lblDetail.Font = new Font("Microsoft YaHei", 11.5f); lblDetail.ForeColor = Color.FromArgb(60, 72, 88); lblDetail.BackColor = Color.FromArgb(247, 249, 252); lblDetail.BorderStyle = BorderStyle.FixedSingle; lblDetail.Padding = new Padding(12, 8, 8, 8);
            Controls.Add(lblDetail);

            // 查看分店库存按钮 + 消息
            branchBtn = new Button();
            branchBtn.Text = "查看分店库存";
            branchBtn.SetBounds(384, 806, 200, 34);
            branchBtn.Font = new Font("Microsoft YaHei", 10.5f, FontStyle.Bold);
            branchBtn.BackColor = Color.FromArgb(236, 241, 248);
            branchBtn.ForeColor = Color.FromArgb(33, 37, 41);
            branchBtn.FlatStyle = FlatStyle.Flat;
            branchBtn.FlatAppearance.BorderColor = Color.FromArgb(200, 210, 225);
            branchBtn.FlatAppearance.BorderSize = 1;
            branchBtn.Cursor = Cursors.Hand;
            // Stays disabled until a search returns at least one hit; FillBranches re-enables it
            // after each branch query.
            branchBtn.Enabled = false;
            branchBtn.Click += (sb, eb) => LoadBranches();
            Controls.Add(branchBtn);
            lblBranchMsg = new Label();
            lblBranchMsg.SetBounds(594, 812, 514, 24);
            lblBranchMsg.ForeColor = Color.FromArgb(120, 132, 150);
            lblBranchMsg.Font = new Font("Microsoft YaHei", 10f);
            Controls.Add(lblBranchMsg);

            // 分店库存表格
            dgvBranch = new DataGridView();
            dgvBranch.SetBounds(384, 848, 724, 218);
            dgvBranch.AllowUserToAddRows = false; dgvBranch.RowHeadersVisible = false; dgvBranch.MultiSelect = false; dgvBranch.ReadOnly = true; dgvBranch.AllowUserToResizeRows = false;
            dgvBranch.RowTemplate.Height = 32;
            dgvBranch.ColumnHeadersHeight = 34;
            dgvBranch.Font = new Font("Microsoft YaHei", 10f); dgvBranch.SelectionMode = DataGridViewSelectionMode.FullRowSelect; dgvBranch.AutoGenerateColumns = false;
            // Hidden until LoadBranches runs for the first time.
            dgvBranch.Visible = false;
            dgvBranch.Columns.Add("bn", "分店"); dgvBranch.Columns[0].Width = 250;
            dgvBranch.Columns.Add("bs", "库存"); dgvBranch.Columns[1].Width = 110;
            dgvBranch.Columns.Add("bd", "零售价"); dgvBranch.Columns[2].Width = 130;
            dgvBranch.Columns.Add("bm", "批发价"); dgvBranch.Columns[3].Width = 130;
            dgvBranch.Columns.Add("bx", "状态"); dgvBranch.Columns[4].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            Controls.Add(dgvBranch);

            // KeyPreview lets the form see Escape even when focus is in a grid or on a button.
            KeyPreview = true;
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; Close(); } };
            FormClosed += (s, e) => {
                // Images are disposed here only, because pic.Image may still reference a cached
                // one while the form is open.
                foreach (var img in imgCache.Values) { try { if (img != null) img.Dispose(); } catch { } }
                imgCache.Clear();
                if (_noImg != null) { try { _noImg.Dispose(); } catch { } _noImg = null; }
            };
            // Selecting the text means typing a new keyword replaces the seed.
            Shown += (s, e) => { txt.Focus(); txt.SelectAll(); if (seed != "") DoSearch(); else msg.Text = Lang.T("输入条码 / 货号 / 名称 后回车 (支持部分匹配)"); };
            Fit.Enable(this);
        }

        // 位置文本 (位置1/位置2; 仅一个有值就只显示那个)
        private static string Loc(string alm, string est)
        {
            // Examples: ("A3", "") gives "A3", ("", "S2") gives "S2", ("A3", "S2") gives "A3 /
            // S2".
            string a = (alm ?? "").Trim(); string b = (est ?? "").Trim();
            if (a == "" && b == "") return "";
            if (a == "") return b;
            if (b == "") return a;
            return a + " / " + b;
        }

        private void DoSearch()
        {
            string q = txt.Text.Trim();
            if (q.Length == 0) { msg.Text = Lang.T("请输入条码 / 货号 / 名称"); return; }
            List<PriceHit> hits; string err;
            int n = Search(q, out hits, out err);
            // On a real error the message is shown and the previous grid contents are left in
            // place.
            if (err != "" && err != "EMPTY") { msg.Text = Lang.T("查询失败: ") + err; return; }
            dgv.Rows.Clear();
            foreach (var h in hits) dgv.Rows.Add(h.Cod, h.Bar, h.Name, h.Stock, h.PD, h.PM, h.Loc);
            // 库存正 绿 / 零-负 红 (用真实库存量判断, 不用格式化后的字符串)
            for (int i = 0; i < dgv.Rows.Count && i < hits.Count; i++)
            {
                // Unparseable RawStock leaves rq at 0, so it counts as red; "3" is green, "0" and
                // "-2" are red.
                decimal rq; decimal.TryParse(hits[i].RawStock, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out rq);
                Color c = rq > 0 ? Color.FromArgb(30, 126, 70) : Color.FromArgb(192, 57, 43);
                dgv.Rows[i].Cells[3].Style.ForeColor = c;
            }
            // n reaching 150 means the LIMIT was hit and more matches may exist.
            msg.Text = Lang.T("找到 ") + n + Lang.T(" 个商品") + (n >= 150 ? Lang.T(" (只显示前 150 个, 请细化关键字)") : "");
            // ShowSel is called explicitly so the side panel updates even if selecting row 0
            // raises no selection change.
            if (n > 0) { dgv.Rows[0].Selected = true; dgv.CurrentCell = dgv.Rows[0].Cells[0]; ShowSel(); }
            if (branchBtn != null) branchBtn.Enabled = n > 0;
            else ClearSide();
        }

        /// <summary>
        /// Clearing curAid forces the next ShowSel to reload the panel even for the same article.
        /// </summary>
        private void ClearSide() { curAid = ""; pic.Image = null; lblDetail.Text = ""; }

        private string SelAid()
        {
            if (dgv.CurrentRow == null) return "";
            return Convert.ToString(dgv.CurrentRow.Cells[0].Value);
        }

        private void ShowSel()
        {
            string aid = SelAid();
            if (aid == "" || aid == curAid) return;  // 同一条不重载图片(更新分店表格在 LoadBranches 里)
            curAid = aid;
            string stk = Convert.ToString(dgv.CurrentRow.Cells[3].Value);
            string lp = Convert.ToString(dgv.CurrentRow.Cells[4].Value);
            string pm = Convert.ToString(dgv.CurrentRow.Cells[5].Value);
            string loc = Convert.ToString(dgv.CurrentRow.Cells[6].Value);
            string nm = Convert.ToString(dgv.CurrentRow.Cells[2].Value);
            // Built from the grid cells, so it shows the same formatted values as the row; an
            // empty location appears as "-".
            lblDetail.Text = nm + "\r\n\r\n" + Lang.T("零售价: $") + lp + "\r\n" + Lang.T("批发价: $") + pm + "\r\n" + Lang.T("库存量: ") + stk + "\r\n" + Lang.T("仓库位置: ") + (loc == "" ? "-" : loc);
            LoadImg(aid);
        }

        private static string NoTrail(string v)
        {
            // Null or empty is returned as is and non-numbers unchanged; numbers keep up to four
            // decimals, so "12.5000" gives "12.5" and "1.23456" gives "1.2346".
            if (string.IsNullOrEmpty(v)) return v;
            decimal d; if (!decimal.TryParse(v, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out d)) return v;
            return d.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);
        }

        // 查询所有启用分店的价格和库存 (本店 + 远程分店)
        private void LoadBranches()
        {
            // Looks up by barcode, falling back to the article code when the barcode cell is
            // blank, and does nothing if both are empty.
            if (dgv.CurrentRow == null) return;
            string code = Convert.ToString(dgv.CurrentRow.Cells[1].Value);
            if (string.IsNullOrEmpty(code)) code = Convert.ToString(dgv.CurrentRow.Cells[0].Value);
            if (string.IsNullOrEmpty(code)) return;
            // The code is copied before the task starts so the worker never reads the grid off the
            // UI thread.
            string cap = code;
            lblBranchMsg.Text = "查询中...";
            dgvBranch.Rows.Clear();
            dgvBranch.Visible = true;
            // All database and HTTP work happens on a pool thread; grid updates happen only in
            // FillBranches through BeginInvoke.
            System.Threading.Tasks.Task.Run(() =>
            {
                var rows = new System.Collections.Generic.List<string[]>();
                string err = "";
                try
                {
                    // 本店
                    string bname = "本店"; string bprice = "—"; string bpmayor = "—"; string bstk = "—";
                    // Local price and summed stock for the first article whose barcode or ID
                    // equals the code; a missing stock sum becomes '0'.
                    var bRows = Db.Rows("SELECT CONVERT(IFNULL(a.PrecioDetalle,0),CHAR), CONVERT(IFNULL(a.PrecioMayor,0),CHAR), IFNULL((SELECT CONVERT(SUM(s.stock),CHAR) FROM stock s WHERE s.ArticuloID=a.ArticuloID),'0') FROM articulo a WHERE a.CodigoBarra='" + Esc(cap) + "' OR a.ArticuloID='" + Esc(cap) + "' LIMIT 1", 3);
                    // With no matching article the local row keeps its dashes.
                    if (bRows.Count > 0) { bprice = NoTrail(bRows[0][0]); bpmayor = NoTrail(bRows[0][1]); bstk = NoTrail(bRows[0][2]); }
                    // The fifth field is the online flag: "1" rows are counted as online in
                    // FillBranches, "0" rows shown as offline.
                    rows.Add(new[] { bname + " (本店)", bstk, bprice, bpmayor, "1" });

                    // 远程分店
                    var branches = Db.Rows("SELECT Nombre, Url, Usuario, Clave FROM hiperpos_branch WHERE Activo=1 ORDER BY Orden, ID", 4);
                    foreach (var b in branches)
                    {
                        string nm = b[0]; string url = (b[1] ?? "").TrimEnd('/');
                        // A branch without a URL is listed as offline and no request is made.
                        if (url.Length == 0) { rows.Add(new[] { nm, "—", "—", "—", "0" }); continue; }
                        try
                        {
                            using (var client = new System.Net.Http.HttpClient())
                            {
                                // Six seconds per branch; branches are queried one after another,
                                // so the total wait grows with their number.
                                client.Timeout = TimeSpan.FromSeconds(6);
                                string auth = (b[2] ?? "").Trim();
                                string pass = (b[3] ?? "");
                                // With no stored user, Basic auth uses the access key as user name
                                // and an empty password.
                                if (auth.Length == 0) { auth = RemoteApiKey(); pass = ""; }
                                // Basic credentials are the Base64 of "user:pass" in UTF-8.
                                string basic = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(auth + ":" + pass));
                                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", basic);
                                // Code and key are URL-escaped; the key is sent in the query
                                // string as well.
                                string u = url + "/api/xcm?m=lookup&code=" + Uri.EscapeDataString(cap) + "&key=" + Uri.EscapeDataString(RemoteApiKey());
                                // .Result blocks this worker thread, not the UI thread.
                                string raw = client.GetStringAsync(u).Result.Trim();
                                // Reply fields are split on '|': index 4 retail, 5 wholesale, 7
                                // stock; for "OK|a|b|c|9.5|8|x|12" the row gets stock 12, retail
                                // 9.5, wholesale 8. Any other reply, or an exception, gives an
                                // offline row.
                                if (raw.StartsWith("OK|"))
                                {
                                    var f = raw.Split('|');
                                    string bstkB = f.Length > 7 ? NoTrail(f[7]) : "0";
                                    string bpriceB = f.Length > 4 ? NoTrail(f[4]) : "-";
                                    string bpmayorB = f.Length > 5 ? NoTrail(f[5]) : "-";
                                    rows.Add(new[] { nm, bstkB, bpriceB, bpmayorB, "1" });
                                }
                                else rows.Add(new[] { nm, "—", "—", "—", "0" });
                            }
                        }
                        catch { rows.Add(new[] { nm, "—", "—", "—", "0" }); }
                    }
                }
                catch (Exception ex) { err = ex.Message; }
                // BeginInvoke throws if the form was closed while the task ran; the exception is
                // swallowed and the results are dropped.
                try { BeginInvoke((MethodInvoker)(() => FillBranches(rows, err))); } catch { }
            });
        }

        // 分店访问码: 取 branch_key, 未设置时用默认值
        private static string RemoteApiKey()
        {
            // A failing IniGet is treated as an unset key, and a blank key falls back to the
            // built-in default string.
            string k = ""; try { k = Db.IniGet("branch_key"); } catch { }
            k = (k ?? "").Trim();
            return k.Length > 0 ? k : "BRANCH_KEY_PLACEHOLDER";
        }

        private void FillBranches(System.Collections.Generic.List<string[]> list, string err)
        {
            dgvBranch.Rows.Clear();
            branchBtn.Enabled = true;
            // The local row is added before any branch, so an empty list means the first query
            // failed, and err is shown when set.
            if (list == null || list.Count == 0) { lblBranchMsg.Text = err.Length > 0 ? "失败: " + err : "没有分店设置"; return; }
            int ok = 0;
            foreach (var r in list)
            {
                bool isLocal = r[4] == "1";
                // Stock counts as available only when it parses and is above zero; "—" fails to
                // parse.
                decimal stk; bool hasStk = decimal.TryParse(r[1], out stk) && stk > 0;
                // Offline rows are grey "离线"; online rows are green "有货" with stock or red "无货"
                // without.
                string status = !isLocal ? "离线" : hasStk ? "有货" : "无货";
                int ri = dgvBranch.Rows.Add(r[0], r[1], r[2], r[3], status);
                Color c = !isLocal ? Color.FromArgb(150,160,172) : (hasStk ? Color.FromArgb(30, 126, 70) : Color.FromArgb(192, 57, 43));
                dgvBranch.Rows[ri].DefaultCellStyle.ForeColor = c;
                dgvBranch.Rows[ri].Cells[1].Style.Font = new Font("Microsoft YaHei", 10f, FontStyle.Bold);
                // The online count includes the local row.
                if (isLocal) ok++;
            }
            // Example: the local store plus three branches, one unreachable, gives "已查 4 家 (在线
            // 3)", with any error appended.
            lblBranchMsg.Text = "已查 " + list.Count + " 家 (在线 " + ok + ")" + (err.Length > 0 ? " ; " + err : "");
        }

        private void LoadImg(string aid)
        {
            // Cleared first, so an exception before a new image is set still ends with the
            // placeholder.
            pic.Image = null;
            try
            {
                // A cached null means the article has no picture, so the placeholder is shown
                // without a query.
                if (imgCache.ContainsKey(aid)) { pic.Image = imgCache[aid]; if (pic.Image == null) pic.Image = NoImg(); return; }
                Image made = null;
                // 取该商品的图 (DibujoID -> dibujo 表)
                int dib; string dq = Db.Text("SELECT CONVERT(DibujoID,CHAR) FROM articulo WHERE ArticuloID='" + Esc(aid) + "' LIMIT 1");
                // Only a positive DibujoID leads to a blob fetch from the dibujo table.
                if (int.TryParse((dq ?? "").Trim(), out dib) && dib > 0)
                {
                    byte[] bb = Db.Blob("SELECT Dibujo FROM dibujo WHERE DibujoID=" + dib.ToString(System.Globalization.CultureInfo.InvariantCulture) + " LIMIT 1");
                    // Image.FromStream needs its stream for the image's lifetime, so the picture
                    // is copied into a new Bitmap, letting the stream and source be disposed.
                    if (bb != null && bb.Length > 0) { using (var m = new System.IO.MemoryStream(bb)) using (var src = Image.FromStream(m)) made = new Bitmap(src); }
                }
                // Cached even when null; a thrown exception skips caching, so that article is
                // retried on the next selection.
                imgCache[aid] = made;
                pic.Image = (made != null) ? made : NoImg();
            }
            catch { pic.Image = NoImg(); }
        }

        private Image NoImg()
        {
            // A 320×300 white bitmap with centred grey text, built once and reused.
            if (_noImg != null) return _noImg;
            var b = new Bitmap(320, 300);
            using (var g = Graphics.FromImage(b))
            {
                g.Clear(Color.White);
                using (var f = new Font("Microsoft YaHei", 13f))
                using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                    g.DrawString(Lang.T("（该商品没有图片）"), f, Brushes.Gray, new RectangleF(0, 0, 320, 300), sf);
            }
            _noImg = b;
            return b;
        }

        private void Zoom()
        {
            // The placeholder also counts as an image, so clicking it opens the zoom window too.
            if (pic == null || pic.Image == null) return;
            // The zoom dialog is modal to this form and disposed when it closes.
            try { using (var z = new ZoomImgForm(pic.Image, Lang.T("产品图片"))) z.ShowDialog(this); }
            catch (Exception ex) { msg.Text = Lang.T("放大失败: ") + ex.Message; }
            finally { if (txt != null) txt.Focus(); }  // 无论成功失败都把焦点还回查询框
        }
    }
}
