/*
 * Shows one day's non-voided receipts in a read-only grid, and lets the user search, filter by
 * cashier, view, reprint, export or look up a ticket. The date picker, search box, refresh button
 * and F5 rerun the database query in Load, which stores raw string rows and rebuilds the cashier
 * list. The cashier dropdown only reruns Fill, which redraws the grid from those stored rows.
 * Viewing, exporting and printing all act on the current grid row's number from CurDoc.
 * Ole2.ReadStream walks a compound file's header, FAT, directory and then the normal or mini chain
 * of one named stream.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ExcelExport = FenlaLor.DocExport;

namespace FenlaLor
{
    // Records: designed compact order table + toolbar (view / reprint / filter).
    internal class OrdersForm : Form
    {
        readonly bool showAll;   // admin/master sees all; cashier sees a few
        /// <summary>
        /// dp picks the day Load queries. cbCaj filters by cashier, txtFind holds the search text,
        /// g is the receipt grid and msg is the status line that every action writes to.
        /// </summary>
        private DateTimePicker dp; private ComboBox cbCaj; private TextBox txtFind; private DataGridView g; private Label msg;
        /// <summary>
        /// Raw results of the last Load, seven strings per row in query column order: number, time,
        /// cashier, price type, payment, total, quantity. Fill filters and formats these without
        /// touching the database.
        /// </summary>
        private List<string[]> rows = new List<string[]>();
        /// <summary>
        /// Cashier name to filter on. An empty string means no filter, which is what selecting the
        /// first "全部" item sets.
        /// </summary>
        private string fCaj = "";

        public OrdersForm(bool showAll = true)
        {
            this.showAll = showAll;
            Text = "单据记录"; StartPosition = FormStartPosition.CenterParent; ClientSize = new Size(1140, 640);
            MinimumSize = new Size(860, 460); Font = new Font("Microsoft YaHei", 11f); MinimizeBox = false;
            // Restores saved window geometry under the key "win_orders". FormClosing saves under
            // the same key, so the two must stay in step.
            WinGeom.ApplyGeom("win_orders", this);

            var lay = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
            lay.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            lay.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            lay.RowStyles.Add(new RowStyle(SizeType.Absolute, 80));
            lay.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            Controls.Add(lay);

            var lb = new Label { Text = "单据记录   今日订单 (查看 / 重新打印 / F8 直接打印)", Font = new Font("Microsoft YaHei", 14f, FontStyle.Bold), ForeColor = ZcbTheme.Primary, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter };
            lay.Controls.Add(lb, 0, 0);

            var bar = new Panel { Dock = DockStyle.Fill }; lay.Controls.Add(bar, 0, 1);
            bar.Controls.Add(new Label { Text = "日期:", Bounds = new Rectangle(4, 6, 44, 28) });
            dp = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd", Bounds = new Rectangle(48, 6, 120, 28) };
            // The picker is never given a value here, so it starts on its default (today), and
            // each date change rereads the database.
            dp.ValueChanged += (s, e) => Load();
            bar.Controls.Add(dp);

            bar.Controls.Add(new Label { Text = "收银员:", Bounds = new Rectangle(176, 6, 58, 28) });
            cbCaj = new ComboBox { Bounds = new Rectangle(234, 6, 120, 28), DropDownStyle = ComboBoxStyle.DropDownList };
            // Index 0 is the "全部" item and index -1 means nothing is selected, so both clear the
            // filter. Any other choice filters the already loaded rows in memory.
            cbCaj.SelectedIndexChanged += (s, e) => { fCaj = cbCaj.SelectedIndex <= 0 ? "" : Convert.ToString(cbCaj.SelectedItem); Fill(); };
            bar.Controls.Add(cbCaj);

            bar.Controls.Add(new Label { Text = "查找(尾号/金额):", Bounds = new Rectangle(362, 6, 124, 28) });
            txtFind = new TextBox { Bounds = new Rectangle(488, 6, 170, 28), Font = new Font("Microsoft YaHei", 11f) };
            // Enter in the search box runs the query. SuppressKeyPress stops the key from also
            // reaching the form handler as a plain Enter.
            txtFind.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Load(); } };
            bar.Controls.Add(txtFind);
            var fb = new Button { Text = "查找", Bounds = new Rectangle(664, 6, 68, 30), Font = new Font("Microsoft YaHei", 10f), BackColor = Color.FromArgb(10, 92, 255), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            fb.Click += (s, e) => Load();
            bar.Controls.Add(fb);
            var clr = new Button { Text = "清除", Bounds = new Rectangle(738, 6, 62, 30), Font = new Font("Microsoft YaHei", 10f) };
            clr.Click += (s, e) => { txtFind.Text = ""; Load(); };
            bar.Controls.Add(clr);

            var b1 = new Button { Text = "查看购买信息", Bounds = new Rectangle(4, 42, 140, 30), Font = new Font("Microsoft YaHei", 10f) };
            b1.Click += (s, e) => View(); bar.Controls.Add(b1);
            var bp = new Button { Text = "重新打印", Bounds = new Rectangle(148, 42, 110, 30), Font = new Font("Microsoft YaHei", 10f), BackColor = Color.FromArgb(30, 126, 70), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            bp.Click += (s, e) => Reprint(); bar.Controls.Add(bp);
            var btk = new Button { Text = "票号查询 (F3)", Bounds = new Rectangle(262, 42, 140, 30), Font = new Font("Microsoft YaHei", 10f), BackColor = Color.FromArgb(10, 92, 255), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            btk.Click += (s, e) => TkQuery(); bar.Controls.Add(btk);
            var bf = new Button { Text = "刷新 (F5)", Bounds = new Rectangle(406, 42, 92, 30), Font = new Font("Microsoft YaHei", 10f) };
            bf.Click += (s, e) => Load(); bar.Controls.Add(bf);
            var be = new Button { Text = "导出 Excel", Bounds = new Rectangle(506, 42, 110, 30), Font = new Font("Microsoft YaHei", 10f), BackColor = Color.FromArgb(30, 126, 70), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            be.Click += (s, e) => ExportDoc(); bar.Controls.Add(be);
            msg = new Label { Bounds = new Rectangle(506, 42, 620, 28), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, ForeColor = Color.FromArgb(120, 132, 150), TextAlign = ContentAlignment.MiddleRight };
            bar.Controls.Add(msg);

            g = new DataGridView
            {
                Dock = DockStyle.Fill, AllowUserToAddRows = false, RowHeadersVisible = false, MultiSelect = false, ReadOnly = true,
                AllowUserToResizeRows = false, Font = new Font("Microsoft YaHei", 11f), SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                RowTemplate = { Height = 34 }, ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing
            };
            g.Columns.Add("doc", "单号"); g.Columns[0].Width = 200;
            g.Columns.Add("hora", "时间"); g.Columns[1].Width = 110;
            g.Columns.Add("caj", "收银员"); g.Columns[2].Width = 150;
            g.Columns.Add("tipo", "类型"); g.Columns[3].Width = 110;
            g.Columns.Add("pago", "支付"); g.Columns[4].Width = 130;
            g.Columns.Add("tot", "金额"); g.Columns[5].Width = 150;
            g.Columns.Add("cant", "件数"); g.Columns[6].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            foreach (DataGridViewColumn c in g.Columns) c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            g.Columns[0].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            g.Columns[0].DefaultCellStyle.ForeColor = ZcbTheme.Primary;
            g.Columns[0].DefaultCellStyle.Font = new Font("Microsoft YaHei", 11f, FontStyle.Bold);
            g.Columns[3].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            g.Columns[4].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            g.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) View(); };
            lay.Controls.Add(g, 0, 2);

            FormClosing += (s, e) => WinGeom.Save("win_orders", this);
            // KeyPreview lets the form see keys before the focused control, so the shortcuts below
            // work from any control.
            KeyPreview = true;
            KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; Close(); }
                else if (e.KeyCode == Keys.F3) { e.SuppressKeyPress = true; TkQuery(); }
                else if (e.KeyCode == Keys.F5) { e.SuppressKeyPress = true; Load(); }
                else if (e.KeyCode == Keys.Enter && !txtFind.Focused) { e.SuppressKeyPress = true; View(); }
                else if (e.KeyCode == Keys.F8) { e.SuppressKeyPress = true; PrintNow(); }
            };
            // BeginInvoke queues the first query until after the form is on screen, so the window
            // appears before the database read starts.
            Shown += (s, e) => BeginInvoke((Action)Load);
            Fit.Enable(this);
        }

        // Master accounts, or employees of class 1, count as admin level.
        public static bool IsAdminLevel(int eid)
        {
            // A master account returns true at once. Otherwise ClaseID is read as text and
            // compared with "1". No matching employee gives "" and so false, and any exception
            // also gives false.
            try { if (BackupDb.IsMaster(eid)) return true; var cid = Db.Text("SELECT CONVERT(ClaseID,CHAR) FROM empleado WHERE EmpleadoID=" + eid + " LIMIT 1") ?? ""; return cid.Trim() == "1"; }
            catch { return false; }
        }

        // 票号查询: opens the ticket lookup dialog.
        private void TkQuery()
        {
            // Modal over this form; the dialog is disposed when it closes.
            using (var f = new TkQueryForm())
                f.ShowDialog(this);
        }

        // selected row's document number, kept as a *string*; do NOT round-trip it through a
        // number: long receipt numbers lose their low digits to double and then point at the
        // wrong receipt.
        private string CurDoc()
        {
            // CurrentRow is null when the grid is empty, so every action then sees "" and shows
            // the "select a receipt" message.
            if (g.CurrentRow == null) return "";
            var v = g.CurrentRow.Cells[0].Value;
            return v == null ? "" : Convert.ToString(v).Trim();
        }

        private void Load()
        {
            // Normalize to fixed "yyyy-MM-dd" (picker format can end up ambiguous dd/MM/yyyy)
            var ds = dp.Value.ToString("yyyy-MM-dd");
            Cursor = Cursors.WaitCursor; msg.Text = "读取中…";
            try
            {
                // Search box: always a fuzzy match against the receipt No.; if numeric, also
                // matches the total (to 0.005). Appended as AND after the date/voided conditions;
                // quotes and backslashes are escaped before going into SQL.
                string find = txtFind == null ? "" : txtFind.Text.Trim();
                string w = "";
                if (find != "")
                {
                    // Doubles single quotes for SQL and escapes backslashes before the text goes
                    // inside the LIKE pattern.
                    string f2 = find.Replace("\\", "\\\\\\\\").Replace("'", "''");
                    w = " AND (CAST(t.DocumentoNo AS CHAR) LIKE '%" + f2 + "%'";
                    decimal fk;
                    // Parsed with invariant culture, so "12.5" works but the decimal point must be
                    // a dot. Example: "12" yields LIKE '%12%' OR ABS(t.Total - 12) < 0.005,
                    // matching receipt 1203 and a 12.00 total alike. "A1" fails to parse and only
                    // the LIKE part is added.
                    if (decimal.TryParse(find, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out fk))
                        w += " OR ABS(t.Total - " + fk.ToString(System.Globalization.CultureInfo.InvariantCulture) + ") < 0.005";
                    w += ")";
                }
                // Selects the chosen day's non-voided receipts, newest first, with every value
                // converted to text. Receipts without a matching employee show "?" as cashier.
                // When showAll is false only the newest 100 are read. The last argument tells
                // Db.Rows to take seven columns per row.
                rows = Db.Rows("SELECT CONVERT(t.DocumentoNo,CHAR), DATE_FORMAT(t.FechaEntrada,'%H:%i'), COALESCE(e.Nombre,'?'), CONVERT(t.PrecioUsado,CHAR), t.FormaDePago, CONVERT(ROUND(t.Total,2),CHAR), CONVERT(ROUND(t.CantidadTotal,2),CHAR) FROM ticket t LEFT JOIN empleado e ON e.EmpleadoID=t.OperadorID WHERE t.Fecha='" + RtData.SafeDate(ds) + "' AND t.Anulado=0" + w + " ORDER BY t.FechaEntrada DESC, t.DocumentoNo DESC" + (showAll ? "" : " LIMIT 100"), 7);
                // Cashier filter dropdown (from day's actual cashiers)
                string keepCaj = fCaj;
                var cajs = new List<string>();
                // Gathers distinct non-empty cashier names from the new rows. The list then holds
                // only cashiers who issued receipts that day, sorted.
                foreach (var rr in rows) if (rr[2] != "" && !cajs.Contains(rr[2])) cajs.Add(rr[2]);
                cajs.Sort();
                cbCaj.Items.Clear(); cbCaj.Items.Add(Lang.Tr("全部"));
                foreach (var cj in cajs) cbCaj.Items.Add(cj);
                cbCaj.SelectedIndex = 0;
                // Selects the previous cashier again if that name is still in the list, which
                // triggers another Fill with that filter. If the name is gone, "全部" stays selected
                // and no filter applies.
                for (int k = 0; k < cbCaj.Items.Count; k++) if (Convert.ToString(cbCaj.Items[k]) == keepCaj) cbCaj.SelectedIndex = k;
                Cursor = Cursors.Default;
                // Redraws once more after the dropdown changes, so the grid always reflects the
                // final filter state.
                Fill();
            }
            catch (Exception ex) { Cursor = Cursors.Default; rows.Clear(); g.Rows.Clear(); msg.Text = "读取失败: " + ex.Message; }
        }

        // Day data + cashier filter (local re-render, no re-read)
        private void Fill()
        {
            // Rebuilds the grid from rows only; no database call happens here.
            g.Rows.Clear();
            decimal tot = 0; int n = 0;
            foreach (var r in rows)
            {
                if (fCaj != "" && r[2] != fCaj) continue;
                // Price type and payment codes are turned into display names. Unparsable totals
                // and quantities become 0. Quantity uses "0.##", so 3.50 shows as "3.5" and 2.00
                // as "2".
                g.Rows.Add(r[0], r[1], r[2], RtData.TipoName(r[3]), RtData.PagoName(r[4]), Util.Money(Util.ParseDec(r[5], 0m)), Util.ParseDec(r[6], 0m).ToString("0.##"));
                tot += Util.ParseDec(r[5], 0m); n++;
            }
            // A non-empty notice appears only in limited mode, telling the user that only the most
            // recent receipts are listed.
            msg.Text = showAll ? "" : "（主管权限：仅显示最近部分单据）";
            // Puts the cursor on the first, newest row so CurDoc has a selection without a click.
            if (g.Rows.Count > 0) g.CurrentCell = g.Rows[0].Cells[0];
        }

        private void View()
        {
            var doc = CurDoc();
            if (doc == "") { msg.Text = "请先选一张单据"; return; }
            // Opens the receipt detail for that number modally.
            using (var f = new ReceiptForm(doc)) f.ShowDialog(this);
        }

        // Export current selected receipt detailed breakdown to Excel (.xls)
        private void ExportDoc()
        {
            var doc = CurDoc();
            if (doc == "") { msg.Text = "请先选一张单据"; return; }
            // Reads the receipt's line breakdown. An empty result stops here before any file
            // dialog appears.
            var data = ExcelExport.ReadDoc(doc);
            if (data.Count == 0) { msg.Text = "该单据没有明细"; return; }
            using (var sf = new SaveFileDialog())
            {
                sf.Filter = "Excel (*.xls)|*.xls";
                sf.FileName = "购买数据_" + doc + ".xls";
                if (sf.ShowDialog(this) != DialogResult.OK) return;
                string err;
                // ToExcel returns null on failure and fills err. On success it returns the written
                // path, which is then opened with the shell's default program.
                string path = ExcelExport.ToExcel(data, "购买数据 " + doc, sf.FileName, out err);
                if (path == null) { MessageBox.Show("导出失败: " + err, "导出", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                msg.Text = "已导出: " + System.IO.Path.GetFileName(path);
                // Failure to open the file is ignored because the export has already succeeded and
                // the status line says so.
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true }); } catch { }
            }
        }

        // Wholesale receipt? (operator wholesale -> PrecioUsado=2) -> print wholesale
        private bool MayoreoOf(string doc)
        {
            try
            {
                // Any non-digit character returns false before the number is placed into SQL, so
                // only plain digit strings are ever queried.
                foreach (char ch in doc) if (ch < '0' || ch > '9') return false;
                // PrecioUsado "2" marks a wholesale receipt. A missing receipt or a database error
                // yields false, which means a normal print.
                return (Db.Text("SELECT CONVERT(PrecioUsado,CHAR) FROM ticket WHERE DocumentoNo=" + doc + " LIMIT 1") ?? "").Trim() == "2";
            }
            catch { return false; }
        }

        private void Reprint()
        {
            var doc = CurDoc();
            if (doc == "") { msg.Text = "请先选一张单据"; return; }
            if (MessageBox.Show(Lang.Tr("重新打印单据 " + doc + " ?"), Lang.Tr("重新打印"), MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
            PrintNow();
        }

        private void PrintNow()
        {
            var doc = CurDoc();
            if (doc == "") { msg.Text = "请先选一张单据"; return; }
            string err;
            // The wholesale flag is looked up fresh from the database rather than from the grid's
            // type column, and SalePrint reports any failure through err.
            bool ok = SalePrint.Print(doc, MayoreoOf(doc), out err);
            msg.Text = ok ? "已发送到小票机: " + doc : ("打印失败: " + err);
        }
    }

    // Minimal OLE2 compound file reader: returns the bytes of one named stream.
    internal static class Ole2
    {
        /// <summary>
        /// The first eight file bytes must equal this sequence or the file is rejected.
        /// </summary>
        private static readonly byte[] SIG = { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 };
        /// <summary>
        /// One directory record: its name, its object type (2 means stream, 5 means root), its
        /// first sector and its byte size.
        /// </summary>
        private class DirEntry { public string Name; public byte Type; public int Start; public int Size; }

        /// <summary>
        /// Returns null when the file is too short, the signature or stream name does not match, or
        /// anything throws. Otherwise it returns exactly Size bytes, or fewer if a chain ends
        /// early.
        /// </summary>
        public static byte[] ReadStream(string file, string streamName)
        {
            try
            {
                var b = System.IO.File.ReadAllBytes(file);
                // 512 bytes is the header, which every offset below reads from.
                if (b.Length < 512) return null;
                for (int i = 0; i < 8; i++) if (b[i] != SIG[i]) return null;
                int sectShift = BitConverter.ToUInt16(b, 30), miniShift = BitConverter.ToUInt16(b, 32);
                // Sizes are stored as powers of two; shifts of 9 and 6 give 512-byte sectors and
                // 64-byte mini sectors.
                int sectSize = 1 << sectShift, miniSize = 1 << miniShift;
                int numFat = BitConverter.ToInt32(b, 44);
                int dirStart = BitConverter.ToInt32(b, 48);
                int miniCutoff = BitConverter.ToInt32(b, 56);
                int firstMiniFat = BitConverter.ToInt32(b, 60);
                int numMiniFat = BitConverter.ToInt32(b, 64);
                int firstDif = BitConverter.ToInt32(b, 68);
                int numDif = BitConverter.ToInt32(b, 72);
                var difList = new List<int>();
                // The header holds up to 109 FAT sector numbers starting at byte 76. Negative
                // entries are skipped, and collection stops once numFat sectors are known.
                for (int i = 0; i < 109 && difList.Count < numFat; i++)
                {
                    int v = BitConverter.ToInt32(b, 76 + i * 4);
                    if (v >= 0) difList.Add(v);
                }
                int cur = firstDif;
                for (int k = 0; k < numDif && cur >= 0; k++)
                {
                    int off = SectorOffset(cur, sectSize);
                    // In each extra index sector, all entries but the last are FAT sector numbers
                    // and the last links to the next such sector. With 512-byte sectors that means
                    // 127 entries plus one link.
                    int per = sectSize / 4 - 1;
                    for (int i = 0; i < per && difList.Count < numFat; i++)
                    {
                        int v = BitConverter.ToInt32(b, off + i * 4);
                        if (v >= 0) difList.Add(v);
                    }
                    cur = BitConverter.ToInt32(b, off + per * 4);
                }
                // FAT table
                var fat = new int[difList.Count * (sectSize / 4)];
                int fi = 0;
                foreach (int d in difList)
                {
                    int off = SectorOffset(d, sectSize);
                    for (int k = 0; k < sectSize / 4; k++) fat[fi++] = BitConverter.ToInt32(b, off + k * 4);
                }
                // Directory entry read
                var dirs = new List<DirEntry>();
                int ds = dirStart;
                var seenD = new HashSet<int>();
                // Follows the directory chain through the FAT. seenD stops a looping chain, and a
                // negative or out-of-range next value ends it.
                while (ds >= 0 && !seenD.Contains(ds) && ds < fat.Length)
                {
                    seenD.Add(ds);
                    int off = SectorOffset(ds, sectSize);
                    // Directory records are 128 bytes, so a 512-byte sector holds 4 of them.
                    for (int k = 0; k < sectSize / 128; k++)
                    {
                        int e = off + k * 128;
                        int len = BitConverter.ToUInt16(b, e + 64);
                        // The UTF-16 name length at offset 64 counts a two-byte terminator that
                        // len - 2 drops. Example: "Workbook" is stored with length 18 and read as
                        // 16 bytes.
                        string nm = System.Text.Encoding.Unicode.GetString(b, e, Math.Max(0, len - 2));
                        dirs.Add(new DirEntry { Name = nm, Type = b[e + 66], Start = BitConverter.ToInt32(b, e + 116), Size = BitConverter.ToInt32(b, e + 120) });
                    }
                    ds = NextSector(fat, ds);
                }
                DirEntry target = null;
                // The first stream record whose name matches, ignoring case, wins.
                foreach (var d in dirs) if (d.Type == 2 && string.Equals(d.Name, streamName, StringComparison.OrdinalIgnoreCase)) { target = d; break; }
                if (target == null) return null;
                // Streams at or above the cutoff size live in regular sectors. Smaller ones are
                // stored in the mini stream.
                if (target.Size >= miniCutoff)
                    return ReadChain(b, fat, target.Start, target.Size, sectSize);
                // Mini-sector chain
                return ReadMiniChain(b, fat, firstMiniFat, numMiniFat, dirs, target, miniSize, sectSize);
            }
            catch { return null; }
        }

        /// <summary>
        /// Sector 0 starts right after the 512-byte header. Example: sector 3 with 512-byte sectors
        /// starts at 512 + 3 × 512 = 2048.
        /// </summary>
        private static int SectorOffset(int sector, int size) { return 512 + sector * size; }
        /// <summary>
        /// Out-of-range sector numbers return -1, which every chain loop treats as the end.
        /// </summary>
        private static int NextSector(int[] fat, int cur) { return (cur >= 0 && cur < fat.Length) ? fat[cur] : -1; }

        private static byte[] ReadChain(byte[] b, int[] fat, int start, int size, int sectorSize)
        {
            var ms = new System.IO.MemoryStream();
            int cur = start;
            var seen = new HashSet<int>();
            // Stops at a chain end, at a repeated sector, or once size bytes have been collected.
            while (cur >= 0 && ms.Length < size && !seen.Contains(cur) && cur < fat.Length)
            {
                seen.Add(cur);
                int off = SectorOffset(cur, sectorSize);
                // Clamps the copy so a file ending part-way through its last sector does not read
                // past the array.
                int n = Math.Min(sectorSize, b.Length - off);
                ms.Write(b, off, n);
                cur = NextSector(fat, cur);
            }
            var data = ms.ToArray();
            // Whole sectors overshoot the size, so the tail is cut. Example: size 1000 with
            // 512-byte sectors reads 1024 bytes and returns the first 1000.
            if (data.Length > size) { var tmp = new byte[size]; Buffer.BlockCopy(data, 0, tmp, 0, size); return tmp; }
            return data;
        }

        private static byte[] ReadMiniChain(byte[] b, int[] fat, int firstMiniFat, int numMiniFat, List<DirEntry> dirs, DirEntry target, int miniSize, int sectorSize)
        {
            // Mini-FAT table
            var minifat = new List<int>();
            int cur = firstMiniFat;
            var seen = new HashSet<int>();
            // Builds the mini-FAT from its regular sector chain, four bytes per entry. The loop
            // follows the chain only and does not use numMiniFat.
            while (cur >= 0 && !seen.Contains(cur) && cur < fat.Length)
            {
                seen.Add(cur);
                int off = SectorOffset(cur, sectorSize);
                for (int k = 0; k < sectorSize / 4; k++) minifat.Add(BitConverter.ToInt32(b, off + k * 4));
                cur = NextSector(fat, cur);
            }
            // Mini-stream (in Root Entry chain)
            int rootStart = -1;
            foreach (var d in dirs) if (d.Type == 5) { rootStart = d.Start; break; }
            if (rootStart < 0) return null;
            // The root record's chain holds all mini sectors back to back. int.MaxValue makes
            // ReadChain read the whole chain instead of stopping at a size.
            var ministream = ReadChain(b, fat, rootStart, int.MaxValue, sectorSize);
            var ms = new System.IO.MemoryStream();
            int c = target.Start;
            var seen2 = new HashSet<int>();
            while (c >= 0 && ms.Length < target.Size && !seen2.Contains(c) && c < minifat.Count)
            {
                seen2.Add(c);
                // A mini sector's position is its index times the mini size within the mini
                // stream. Example: index 3 with 64-byte mini sectors starts at byte 192.
                int off = c * miniSize;
                int n = Math.Min(miniSize, ministream.Length - off);
                // Stops once the offset lies at or beyond the end of the mini stream, so the
                // result may come back shorter than target.Size.
                if (n <= 0) break;
                ms.Write(ministream, off, n);
                c = c < minifat.Count ? minifat[c] : -1;
            }
            var data = ms.ToArray();
            // As in ReadChain, the last mini sector is trimmed to the stream's recorded size.
            if (data.Length > target.Size) { var tmp = new byte[target.Size]; Buffer.BlockCopy(data, 0, tmp, 0, target.Size); return tmp; }
            return data;
        }
    }
}
