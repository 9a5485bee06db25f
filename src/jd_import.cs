/*
 * Fetches one order's line items from a remote HTTP endpoint and shows them in a dialog before
 * import. JdOrderApi builds the request from an ini-configured base address and key, falling back
 * to the constants when they are unset. It downloads JSON synchronously and maps each entry of the
 * "items" array into a JdItem, reporting failure as a null return with a message in err.
 * JdOrderForm runs that fetch on Enter or the fetch button and refills the grid. Only a successful
 * fetch enables the OK button, so after DialogResult.OK the caller can read Items together with
 * OrderNo, Merch, Buyer, Created and Total.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;


namespace FenlaLor
{
    /// <summary>一行筋斗云明细 (库里没有的字段就空)</summary>
    class JdItem
    {
        public string Code = "", Barcode = "", Cn = "", Es = "";
        public decimal Price, Qty, Amount;
        public decimal Cost, Retail, Mayor;   // 总店的成本/零售价/批发价
        /// <summary>
        /// Found and Img are the JSON numbers truncated to int, so 1.9 becomes 1; the form treats
        /// only 0 as a product that will be created.
        /// </summary>
        public int Found, Img;                // Found=库里已有 (0=会新建)
    }

    static class JdOrderApi
    {
        public const string DefaultBase = "https://lic.dornetra.example";
        public const string DefaultKey  = "YOUR-JD-ORDER-KEY";

        public static string BaseUrl
        {
            get
            {
                // Any IniGet failure is swallowed and treated as unset, and a blank value falls
                // back to DefaultBase; trailing slashes are removed so the "/api/..." path
                // appended later never gets a doubled slash.
                string s = ""; try { s = Db.IniGet("jd_api"); } catch { }
                s = (s ?? "").Trim(); if (s.Length == 0) s = DefaultBase;
                return s.TrimEnd('/');
            }
        }
        public static string Key
        {
            get
            {
                // Same fallback rule as BaseUrl: a missing, failing or whitespace-only ini value
                // yields DefaultKey.
                string s = ""; try { s = Db.IniGet("jd_key"); } catch { }
                s = (s ?? "").Trim();
                return s.Length > 0 ? s : DefaultKey;
            }
        }

        /// <summary>取单。出错时 err 说明原因, 返回 null。</summary>
        public static List<JdItem> Fetch(string no, out string err, out string merch, out string buyer,
                                         out decimal total, out string created)
        {
            // Every failure path returns null with err filled in, and a non-null result always
            // holds at least one item because of the empty-list check further down.
            err = ""; merch = ""; buyer = ""; total = 0; created = "";
            no = (no ?? "").Trim();
            if (no.Length == 0) { err = "请先输入订单号"; return null; }
            // The order number and key are both URL-escaped; the "t" parameter is the current UTC
            // tick count, which makes every request URL differ from the one before it.
            string url = BaseUrl + "/api/jd/order?no=" + Uri.EscapeDataString(no) + "&key=" + Uri.EscapeDataString(Key)
                       + "&t=" + DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture);
            string json;
            try
            {
                // Each call builds its own client with a 20-second timeout and blocks the calling
                // thread until the body arrives; timeouts, connection errors and non-success
                // statuses all throw and end up as the "cannot connect" message.
                using (var hc = new System.Net.Http.HttpClient())
                {
                    hc.Timeout = TimeSpan.FromSeconds(20);
                    hc.DefaultRequestHeaders.UserAgent.ParseAdd("QuaneVio/Import");
                    json = hc.GetStringAsync(url).GetAwaiter().GetResult();
                }
            }
            catch (Exception ex) { err = "连不上总店 (" + BaseUrl + "): " + ex.Message; return null; }

            try
            {
                using (var doc = System.Text.Json.JsonDocument.Parse(json))
                {
                    var root = doc.RootElement;
                    bool ok = false;
                    // A missing "ok" property counts as failure; a non-boolean "ok" makes
                    // GetBoolean throw, which is reported by the parse-error catch below.
                    if (root.TryGetProperty("ok", out var v)) ok = v.GetBoolean();
                    if (!ok)
                    {
                        string e = ""; if (root.TryGetProperty("err", out var ev)) e = ev.GetString() ?? "";
                        // Only three server error codes get specific messages; any other code,
                        // including an empty one, is shown raw after the generic prefix.
                        if (e == "notfound") err = "筋斗云里没有订单号 " + no;
                        else if (e == "key") err = "取单钥匙不对 (检查 ini 的 jd_key)";
                        else if (e == "no") err = "订单号格式不对";
                        else err = "取单失败: " + e;
                        return null;
                    }
                    if (root.TryGetProperty("merch", out var m)) merch = m.GetString() ?? "";
                    if (root.TryGetProperty("buyer", out var b)) buyer = b.GetString() ?? "";
                    if (root.TryGetProperty("created", out var c)) created = c.GetString() ?? "";
                    // total is parsed from the element's text, so both a JSON number and a numeric
                    // string work; if parsing fails, TryParse leaves total at 0.
                    if (root.TryGetProperty("total", out var t)) decimal.TryParse(t.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out total);

                    var list = new List<JdItem>();
                    // When "items" is missing or is not an array, the list stays empty and the
                    // empty-order error below is returned.
                    if (root.TryGetProperty("items", out var arr) && arr.ValueKind == System.Text.Json.JsonValueKind.Array)
                    {
                        foreach (var it in arr.EnumerateArray())
                        {
                            var x = new JdItem
                            {
                                Code = Str(it, "code"), Barcode = Str(it, "barcode"),
                                Cn = Str(it, "cn"), Es = Str(it, "es"),
                                Price = Dec(it, "price"), Qty = Dec(it, "qty"), Amount = Dec(it, "amount"),
                                Cost = Dec(it, "cost"), Retail = Dec(it, "retail"), Mayor = Dec(it, "mayor"),
                                Found = (int)Dec(it, "found"), Img = (int)Dec(it, "img"),
                            };
                            list.Add(x);
                        }
                    }
                    if (list.Count == 0) { err = "订单 " + no + " 没有明细"; return null; }
                    return list;
                }
            }
            catch (Exception ex) { err = "返回内容读不懂: " + ex.Message; return null; }
        }

        static string Str(System.Text.Json.JsonElement o, string name)
        {
            // A missing property gives "", a JSON string gives its value, and any other kind gives
            // its raw JSON text, so a numeric code 123 becomes "123".
            try { return o.TryGetProperty(name, out var v) ? (v.ValueKind == System.Text.Json.JsonValueKind.String ? (v.GetString() ?? "") : v.ToString()) : ""; }
            catch { return ""; }
        }
        static decimal Dec(System.Text.Json.JsonElement o, string name)
        {
            try
            {
                if (!o.TryGetProperty(name, out var v)) return 0;
                string s = v.ValueKind == System.Text.Json.JsonValueKind.String ? (v.GetString() ?? "") : v.ToString();
                decimal d;
                // Invariant culture is tried first with thousands separators disallowed, so
                // "12.50" gives 12.50 and "1,5" is not read as 15; on failure the current culture
                // is tried, where "1,5" can mean 1.5; anything still unparseable gives 0.
                if (decimal.TryParse(s, NumberStyles.Any & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out d)) return d;
                if (decimal.TryParse(s, NumberStyles.Any, CultureInfo.CurrentCulture, out d)) return d;
                return 0;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Created on the first access to Http and then reused by every FetchBytes call, with a
        /// 30-second timeout; Fetch does not use it.
        /// </summary>
        static System.Net.Http.HttpClient _hc;
        public static System.Net.Http.HttpClient Http
        {
            get { if (_hc == null) { _hc = new System.Net.Http.HttpClient(); _hc.Timeout = TimeSpan.FromSeconds(30); } return _hc; }
        }
        static public byte[] FetchBytes(string url)
        {
            // Blocks until the whole body is downloaded; unlike Fetch, failures are not caught
            // here and reach the caller as exceptions.
            return Http.GetByteArrayAsync(url).GetAwaiter().GetResult();
        }
    }

    /// <summary>输订单号, 取回筋斗云的订单明细。</summary>
    class JdOrderForm : Form
    {
        TextBox txtNo;
        DataGridView dg;
        Label lblInfo;
        Button btnOk;
        /// <summary>
        /// Never null: after a failed fetch it is an empty list, otherwise the list from the last
        /// successful fetch.
        /// </summary>
        public List<JdItem> Items { get { return items; } }
        List<JdItem> items = new List<JdItem>();
        /// <summary>
        /// These header fields are written only after a successful fetch, so after a failure they
        /// still hold the previous order's values.
        /// </summary>
        public string OrderNo = "";
        public string Merch = "";
        public string Buyer = "";
        public string Created = "";
        public decimal Total;

        public JdOrderForm()
        {
            Text = "导入筋斗云订单";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(760, 540);
            MinimumSize = new Size(640, 420);
            Font = new Font("Microsoft YaHei", 10.5f);
            MinimizeBox = false; MaximizeBox = false;

            var lb = new Label { Text = "订单号:", Bounds = new Rectangle(14, 15, 70, 26) }; Controls.Add(lb);
            txtNo = new TextBox { Bounds = new Rectangle(86, 12, 160, 28), Font = new Font("Microsoft YaHei", 12f, FontStyle.Bold) };
            // Enter starts a fetch; SuppressKeyPress keeps the key from reaching the text box.
            txtNo.KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Fetch(); } };
            Controls.Add(txtNo);
            var btnGo = new Button { Text = "取单", Bounds = new Rectangle(254, 11, 80, 30), BackColor = ZcbTheme.Primary, ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            btnGo.Click += delegate { Fetch(); };
            Controls.Add(btnGo);
            // Shows the effective base address, read once when the form is built.
            var lbApi = new Label { Text = JdOrderApi.BaseUrl, Bounds = new Rectangle(344, 16, 400, 22), ForeColor = Color.FromArgb(140, 148, 160), AutoEllipsis = true };
            Controls.Add(lbApi);

            dg = new DataGridView
            {
                Bounds = new Rectangle(14, 50, 732, 400), ReadOnly = true, AllowUserToAddRows = false,
                RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                ColumnHeadersHeight = 36, EnableHeadersVisualStyles = false,
            };
            dg.ColumnHeadersDefaultCellStyle.Font = new Font("Microsoft YaHei", 10.5f, FontStyle.Bold);
            dg.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            dg.ColumnHeadersDefaultCellStyle.Padding = new Padding(2, 1, 2, 1);
            dg.RowTemplate.Height = 26;
            // The column order must match the value order passed to dg.Rows.Add in Fetch, where
            // the Es name comes before the Cn name.
            dg.Columns.Add("c", "货号"); dg.Columns.Add("b", "条码"); dg.Columns.Add("s", "西文名称"); dg.Columns.Add("n", "中文名称");
            dg.Columns.Add("q", "数量"); dg.Columns.Add("p", "单价"); dg.Columns.Add("a", "金额");
            dg.Columns.Add("f", "库中");
            dg.Columns["q"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            dg.Columns["p"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            dg.Columns["a"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            dg.Columns["c"].FillWeight = 70; dg.Columns["b"].FillWeight = 100; dg.Columns["s"].FillWeight = 190;
            dg.Columns["n"].FillWeight = 140; dg.Columns["q"].FillWeight = 50; dg.Columns["p"].FillWeight = 55;
            dg.Columns["a"].FillWeight = 60; dg.Columns["f"].FillWeight = 45;
            Controls.Add(dg);

            lblInfo = new Label { Bounds = new Rectangle(14, 452, 732, 40), ForeColor = Color.FromArgb(91, 102, 118) };
            Controls.Add(lblInfo);

            // Starts disabled; Fetch enables it only after a fetch that returned items.
            btnOk = new Button { Text = "导入这些商品", Bounds = new Rectangle(520, 496, 140, 32), BackColor = Color.FromArgb(30, 126, 70), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Enabled = false };
            // Even if the button is enabled, an empty item list does not close the dialog.
            btnOk.Click += delegate { if (items.Count == 0) return; DialogResult = DialogResult.OK; Close(); };
            Controls.Add(btnOk);
            var btnC = new Button { Text = "取消 (Esc)", Bounds = new Rectangle(668, 496, 78, 32) };
            btnC.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(btnC);
            // Esc runs the same Cancel handler.
            CancelButton = btnC;
        }

        /// <summary>
        /// Runs on the UI thread and blocks for up to the 20-second request timeout; the wait
        /// cursor is restored in finally even if something throws.
        /// </summary>
        void Fetch()
        {
            string no = txtNo.Text.Trim();
            if (no.Length == 0) { lblInfo.Text = "请先输入订单号"; txtNo.Focus(); return; }
            var old = Cursor; Cursor = Cursors.WaitCursor;
            try
            {
                string err, merch, buyer, created; decimal total;
                var rows = JdOrderApi.Fetch(no, out err, out merch, out buyer, out total, out created);
                // Items is replaced and the grid cleared before the failure check, so a failed
                // fetch never leaves an earlier order's rows visible or importable.
                items = rows ?? new List<JdItem>();
                dg.Rows.Clear();
                if (rows == null)
                {
                    lblInfo.ForeColor = Color.FromArgb(192, 57, 43);
                    lblInfo.Text = err ?? "取单失败";
                    btnOk.Enabled = false;
                    return;
                }
                OrderNo = no; Merch = merch; Buyer = buyer; Created = created; Total = total;
                int miss = 0;
                foreach (var it in items)
                {
                    // Lines with Found == 0 are counted, coloured blue and marked for creation;
                    // for example, 10 lines with 3 unknown products give "其中 3 个" in the summary.
                    if (it.Found == 0) miss++;
                    // Quantity shows up to 3 decimals, price up to 4 and amount always 2, so
                    // 2.5000 shows as "2.5", 1.20 as "1.2" and 3 as "3.00".
                    int i = dg.Rows.Add(it.Code, it.Barcode, it.Es, it.Cn, it.Qty.ToString("0.###"), it.Price.ToString("0.####"), it.Amount.ToString("0.00"), it.Found == 0 ? "新建" : "已有");
                    if (it.Found == 0) dg.Rows[i].DefaultCellStyle.ForeColor = Color.FromArgb(0, 110, 190);
                }
                lblInfo.ForeColor = Color.FromArgb(30, 126, 70);
                lblInfo.Text = "订单 " + OrderNo + " | " + (merch == "" ? "(无商家)" : merch)
                    + (buyer == "" ? "" : " | 客户 " + buyer)
                    + " | 共 " + items.Count + " 行, 金额 " + total.ToString("0.00")
                    + (miss > 0 ? " | 其中 " + miss + " 个商品库里还没有(将新建)" : "")
                    + "\r\n确定后进入「商品导入」, 在那里统一设置利润比和价格凑整。";
                btnOk.Enabled = true;
            }
            finally { Cursor = old; }
        }
    }
}
