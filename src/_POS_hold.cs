/*
 * Parks a POS cart in a database table and brings it back later. Hold creates the table on first
 * use and packs cart lines into tab-separated text kept in one column, next to text summaries of
 * pieces, total and line count. It lists those summaries, reads and unpacks one hold's text, and
 * deletes by id. HoldForm is the dialog: listing, parking and recalling go through three callbacks
 * from its caller, while deleting calls Hold directly. Before a recall or delete it re-reads the
 * list to confirm the chosen hold still exists.
 */
using System;
using System.Text;
using System.Drawing;
using System.Windows.Forms;
using System.Data;
using System.Data.Odbc;
using System.Net.Sockets;
using System.Globalization;
using System.Collections.Generic;

namespace FenlaLor
{
    // 挂账: 整张购物车先停住, 收银机腾出来接下一位
    class HoldRec
    {
        /// <summary>
        /// Id comes from HoldID; the other fields are text exactly as List's query returns them,
        /// with Fecha as month-day hour:minute.
        /// </summary>
        public int Id;
        public string Fecha = "";
        public string Memo = "";
        public string Empleado = "";
        public string Piezas = "";
        public string Total = "";
        public string Renglones = "";
    }

    // 购物车的挂起存放. POS 独占的独立小表 (hiperpos_hold), 先建表再用。
    static class Hold
    {
        /// <summary>
        /// Set only after CREATE succeeds, so a failed attempt is tried again on the next call.
        /// </summary>
        static bool ready;

        public static void Ensure()
        {
            if (ready) return;
            // Piezas, Total and Renglones are stored as text; Lineas holds the output of Pack.
            Db.Exec("CREATE TABLE IF NOT EXISTS hiperpos_hold (" +
                    "HoldID INT NOT NULL AUTO_INCREMENT PRIMARY KEY, " +
                    "FechaHora DATETIME NOT NULL, " +
                    "EmpleadoID INT NOT NULL DEFAULT 0, " +
                    "EmpleadoNombre VARCHAR(40) NOT NULL DEFAULT '', " +
                    "Memo VARCHAR(80) NOT NULL DEFAULT '', " +
                    "Piezas VARCHAR(20) NOT NULL DEFAULT '', " +
                    "Total VARCHAR(20) NOT NULL DEFAULT '', " +
                    "Renglones VARCHAR(10) NOT NULL DEFAULT '0', " +
                    "Lineas MEDIUMTEXT NOT NULL) ENGINE=InnoDB");
            ready = true;
        }

        // ---- 文本编解码: 一行一件, 制表符当字段分隔 ----
        static string E(string s) { return s == null ? "" : s.Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' '); }
        /// <summary>
        /// Invariant culture keeps a dot as the decimal separator whatever the Windows regional
        /// settings, so 1.5 never becomes 1,5.
        /// </summary>
        static string D(decimal d) { return d.ToString(CultureInfo.InvariantCulture); }

        /// <summary>
        /// Each line becomes 11 tab-separated fields in the fixed order Unpack reads by index; E
        /// turns tabs and newlines inside text into spaces so a name cannot split a row or shift
        /// later fields.
        /// </summary>
        public static string Pack(List<Line> lines)
        {
            var sb = new StringBuilder();
            foreach (var l in lines)
            {
                // Separator only between rows, so an empty cart packs to an empty string.
                if (sb.Length > 0) sb.Append('\n');
                sb.Append(l.Temp ? "T" : "N").Append('\t')
                  .Append(E(l.Aid)).Append('\t').Append(E(l.Barra)).Append('\t')
                  .Append(E(l.NomES)).Append('\t').Append(E(l.NomCN)).Append('\t')
                  .Append(D(l.Cantidad)).Append('\t').Append(D(l.PrecioDet)).Append('\t')
                  .Append(D(l.PrecioMay)).Append('\t').Append(D(l.Precio)).Append('\t')
                  .Append(D(l.Descuento)).Append('\t').Append(D(l.Coste));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Windows line endings are normalised; blank rows and rows with fewer than 11 fields are
        /// skipped without error, and extra fields are ignored. Only a first field of exactly T
        /// marks a temporary line; ParseDec gets 1 for the quantity and 0 for the rest.
        /// </summary>
        public static List<Line> Unpack(string data)
        {
            var r = new List<Line>();
            if (string.IsNullOrEmpty(data)) return r;
            foreach (var row in data.Replace("\r\n", "\n").Split('\n'))
            {
                if (row.Trim() == "") continue;
                string[] f = row.Split('\t');
                if (f.Length < 11) continue;
                var l = new Line();
                l.Temp = f[0] == "T";
                l.Aid = f[1];
                l.Barra = f[2];
                l.NomES = f[3];
                l.NomCN = f[4];
                l.Cantidad = Util.ParseDec(f[5], 1m);
                l.PrecioDet = Util.ParseDec(f[6], 0m);
                l.PrecioMay = Util.ParseDec(f[7], 0m);
                l.Precio = Util.ParseDec(f[8], 0m);
                l.Descuento = Util.ParseDec(f[9], 0m);
                l.Coste = Util.ParseDec(f[10], 0m);
                r.Add(l);
            }
            return r;
        }

        /// <summary>
        /// Pieces and total are summed from the lines' Cantidad and Subtotal, rounded by Round2 and
        /// written as invariant text; the timestamp comes from the database's NOW(). An empty list
        /// still inserts a hold with Renglones 0 and empty Lineas.
        /// </summary>
        public static void Save(List<Line> lines, string memo, int empId, string empName)
        {
            Ensure();
            decimal total = 0m, piezas = 0m;
            foreach (var l in lines) { total += l.Subtotal; piezas += l.Cantidad; }
            string sql = "INSERT INTO hiperpos_hold (FechaHora, EmpleadoID, EmpleadoNombre, Memo, Piezas, Total, Renglones, Lineas)" +
                         " VALUES (NOW(), ?, ?, ?, ?, ?, ?, ?)";
            using (var cn = Db.Open())
            using (var cmd = new OdbcCommand(sql, cn))
            {
                // ODBC binds the ? markers by position, so the Add order must match the column
                // list; the @ names play no part in matching.
                cmd.Parameters.AddWithValue("@emp", empId);
                cmd.Parameters.AddWithValue("@empName", empName ?? "");
                cmd.Parameters.AddWithValue("@memo", memo ?? "");
                cmd.Parameters.AddWithValue("@piezas", D(Util.Round2(piezas)));
                cmd.Parameters.AddWithValue("@total", D(Util.Round2(total)));
                // Counts lines, not pieces: two lines of 3 and 1.5 give Renglones 2 and Piezas
                // 4.5.
                cmd.Parameters.AddWithValue("@renglones", lines.Count.ToString());
                cmd.Parameters.AddWithValue("@lineas", Pack(lines));
                cmd.ExecuteNonQuery();
            }
        }

        // 列出挂单
        public static List<HoldRec> List()
        {
            Ensure();
            var r = new List<HoldRec>();
            // ID and date are turned into text in SQL and nulls into empty strings; rows come in
            // HoldID order, so the oldest parked cart comes first.
            foreach (var f in Db.Rows("SELECT CONVERT(HoldID,CHAR), DATE_FORMAT(FechaHora,'%m-%d %H:%i'), IFNULL(EmpleadoNombre,''), IFNULL(Memo,''), IFNULL(Piezas,''), IFNULL(Total,''), IFNULL(Renglones,'') FROM hiperpos_hold ORDER BY HoldID", 7))
            {
                var h = new HoldRec();
                h.Id = (int)Util.ParseDec(f[0], 0m);
                h.Fecha = f[1]; h.Empleado = f[2]; h.Memo = f[3]; h.Piezas = f[4]; h.Total = f[5]; h.Renglones = f[6];
                r.Add(h);
            }
            return r;
        }

        public static List<Line> Load(int id)
        {
            Ensure();
            // Returns an empty list when no row has this id, since ReadLob then gives an empty
            // string.
            return Unpack(ReadLob("SELECT CAST(Lineas AS BINARY) FROM hiperpos_hold WHERE HoldID=" + id.ToString()));
        }

        // 大文本走流读取, 免得超出驱动的长度上限 (取 BINARY: 原样的 UTF-8 字节, 不经连接字符集转换)
        static string ReadLob(string sql)
        {
            using (var cn = Db.Open())
            using (var cmd = new OdbcCommand(sql, cn))
            using (var rd = cmd.ExecuteReader())
            {
                if (!rd.Read()) return "";
                // GetBytes with a null buffer reports the field's total length, which sizes the
                // buffer.
                long total = rd.GetBytes(0, 0, null, 0, 0);
                if (total <= 0) return "";
                var buf = new byte[total];
                long off = 0;
                // Reads in chunks until the whole length is in or the reader returns nothing more;
                // only the bytes actually read are decoded.
                while (off < total)
                {
                    long got = rd.GetBytes(0, off, buf, (int)off, (int)(total - off));
                    if (got <= 0) break;
                    off += got;
                }
                return Encoding.UTF8.GetString(buf, 0, (int)off);
            }
        }

        public static void Delete(int id)
        {
            Ensure();
            // An id with no row deletes nothing and raises no error.
            Db.Exec("DELETE FROM hiperpos_hold WHERE HoldID=" + id.ToString());
        }

        public static int Count()
        {
            // Returns -1 on any failure, including a missing table since Ensure is not called
            // here, so callers can tell that apart from zero holds.
            try
            {
                return (int)Util.ParseDec(Db.Text("SELECT CONVERT(COUNT(*),CHAR) FROM hiperpos_hold"), 0m);
            }
            catch { return -1; }
        }
    }

    // 挂账单列表: 看一眼有哪些挂着, 双击/回车调出来
    class HoldForm : Form
    {
        private DataGridView g; private TextBox txtMemo; private Button btnPark; private Label lblMsg;
        /// <summary>
        /// reload returns the current holds; park gets the trimmed memo and returns true when it
        /// parked the cart; recall gets the chosen hold, and the dialog closes after it.
        /// </summary>
        private readonly Func<List<HoldRec>> reload;
        private readonly Func<string, bool> park;
        private readonly Action<HoldRec> recall;

        public HoldForm(Func<List<HoldRec>> reload, Func<string, bool> park, Action<HoldRec> recall)
        {
            this.reload = reload; this.park = park; this.recall = recall;
            Text = Lang.T("挂账单 (Ctrl+G)");
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(720, 470);
            Font = new Font("Microsoft YaHei", 11f);
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; KeyPreview = true;

            var lb = new Label { Text = Lang.T("挂起当前购物车, 或选一单调出 (双击 = 调出)"), ForeColor = Color.FromArgb(91, 102, 118) };
            lb.SetBounds(14, 12, 690, 24);
            Controls.Add(lb);

            txtMemo = new TextBox { Font = new Font("Microsoft YaHei", 12f), ForeColor = Color.FromArgb(40, 52, 70) };
            txtMemo.SetBounds(14, 44, 460, 32);
            Controls.Add(txtMemo);
            btnPark = new Button { Text = Lang.T("挂起当前购物车"), BackColor = ZcbTheme.Primary, ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            btnPark.SetBounds(484, 44, 222, 32);
            btnPark.Click += delegate { DoPark(); };
            Controls.Add(btnPark);

            g = new DataGridView();
            g.SetBounds(14, 86, 692, 306);
            g.AllowUserToAddRows = false; g.AllowUserToDeleteRows = false; g.AllowUserToResizeRows = false;
            g.MultiSelect = false; g.ReadOnly = true; g.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            g.RowHeadersVisible = false; g.BackgroundColor = Color.White;
            g.Font = new Font("Microsoft YaHei", 12f);
            g.ColumnHeadersDefaultCellStyle.Font = new Font("Microsoft YaHei", 11f, FontStyle.Bold);
            g.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.EnableResizing;
            g.ColumnHeadersHeight = 44; g.RowTemplate.Height = 36;
            g.AutoGenerateColumns = false;
            g.Columns.Add("c0", Lang.T("时间")); g.Columns[0].Width = 130;
            g.Columns.Add("c1", Lang.T("备注")); g.Columns[1].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill; g.Columns[1].FillWeight = 100f;
            g.Columns.Add("c2", Lang.T("行")); g.Columns[2].Width = 60;
            g.Columns.Add("c3", Lang.T("件数")); g.Columns[3].Width = 80;
            g.Columns.Add("c4", Lang.T("金额")); g.Columns[4].Width = 110;
            g.Columns.Add("c5", Lang.T("收银员")); g.Columns[5].Width = 120;
            g.DoubleClick += delegate { DoRecall(); };
            // SuppressKeyPress keeps Enter from also moving the grid to the next row.
            g.KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; DoRecall(); } };
            Controls.Add(g);

            var bc = new Button { Text = Lang.T("调出选中"), BackColor = Color.FromArgb(30, 126, 70), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            bc.SetBounds(14, 402, 200, 42);
            bc.Click += delegate { DoRecall(); };
            Controls.Add(bc);
            var bd = new Button { Text = Lang.T("删除选中") };
            bd.SetBounds(222, 402, 160, 42);
            bd.Click += delegate { DoDelete(); };
            Controls.Add(bd);
            var bq = new Button { Text = Lang.T("关闭 (Esc)") };
            bq.SetBounds(390, 402, 316, 42);
            bq.Click += delegate { Close(); };
            Controls.Add(bq);

            lblMsg = new Label { ForeColor = Color.FromArgb(120, 132, 150) };
            lblMsg.SetBounds(14, 448, 692, 22);
            Controls.Add(lblMsg);

            // KeyPreview, set above, lets the form see Esc even while the grid or the memo box has
            // focus.
            KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; Close(); } };
            Load += delegate { Fill(); txtMemo.Focus(); };
            // Runs last so it sees every control. It makes the fixed dialog sizable, stretches the
            // grid and moves the bottom buttons down with the edge; its second loop does the same
            // for lblMsg, whose middle at 459 lies below the grid's bottom at 392.
            Fit.Enable(this);
        }

        /// <summary>
        /// reload runs before Rows.Clear, so if it throws the old rows stay and only the message
        /// changes; each row's Tag keeps its HoldRec for Picked.
        /// </summary>
        void Fill()
        {
            try
            {
                var rows = reload();
                g.Rows.Clear();
                foreach (var h in rows)
                    g.Rows[g.Rows.Add(h.Fecha, h.Memo, h.Renglones, h.Piezas, Util.Money(Util.ParseDec(h.Total, 0m)), h.Empleado)].Tag = h;
                lblMsg.Text = Lang.T("共 ") + rows.Count.ToString() + Lang.T(" 张挂单");
                btnPark.Enabled = true;
            }
            catch (Exception x) { lblMsg.Text = Lang.T("读取失败: ") + x.Message; }
        }

        void DoPark()
        {
            try
            {
                // A false result leaves the memo and the list as they are.
                if (park(txtMemo.Text.Trim())) { txtMemo.Text = ""; Fill(); }
            }
            catch (Exception x) { MessageBox.Show(Lang.T("挂起失败: ") + x.Message, Lang.T("挂账"), MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        // The selected hold as it stands now; null when none is selected or another till has
        // taken it meanwhile, and then the list is refreshed.
        HoldRec Picked()
        {
            if (g.CurrentRow == null) { lblMsg.Text = Lang.T("请先选一张挂单"); return null; }
            var sel = g.CurrentRow.Tag as HoldRec;
            // Matched by Id against a fresh list, so the record passed on carries the current
            // values rather than those shown in the grid.
            var h = sel == null ? null : reload().Find(r => r.Id == sel.Id);
            if (h == null) Fill();
            return h;
        }

        void DoRecall()
        {
            var h = Picked();
            if (h == null) return;
            recall(h);
            Close();
        }

        void DoDelete()
        {
            var h = Picked();
            if (h == null) return;
            if (MessageBox.Show(Lang.T("删除这张挂单吗?\r\n\r\n") + h.Fecha + "  " + h.Memo + "\r\n" + h.Renglones + Lang.T(" 行  ") + Util.Money(Util.ParseDec(h.Total, 0m)) + Lang.T("\r\n\r\n(商品不会丢, 只是这张挂单作废)"), Lang.T("删除挂单"), MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) return;
            // Errors go to the status label; the list is refreshed only after a successful delete.
            try { Hold.Delete(h.Id); Fill(); }
            catch (Exception x) { lblMsg.Text = Lang.T("删除失败: ") + x.Message; }
        }
    }
}
