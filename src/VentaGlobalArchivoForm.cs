/*
 * Lists tickets that were grouped into global-sale invoices, for a date range and an optional
 * invoice folio. Load asks VgData.Archivo for the rows, each an array of eight strings, fills the
 * grid and totals Total and IVA once per folio. Csv writes the rows field to a timestamped file on
 * the desktop. That field is shared state: Csv exports whatever the last successful Load stored,
 * and only the header before any load. When the form is shown, it presets the last 30 days and
 * runs the first query; F5 and Consultar repeat it.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace FenlaLor
{
    // Archivo historico de tickets agrupados en Venta Global (TicketGlobal).
    internal class VentaGlobalArchivoForm : Form
    {
        DateTimePicker dpA, dpB; TextBox tbFolio; DataGridView g; Label lblSum, lblMsg;
        /// <summary>
        /// Starts empty, so an export before any query writes only the header line.
        /// </summary>
        List<string[]> rows = new List<string[]>();
        public VentaGlobalArchivoForm()
        {
            Text = "Venta Global - Archivo (Ctrl+Z)"; StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(1060, 620); Font = new Font("Microsoft YaHei", 10.5F);
            var t = new Label { Text = "Venta Global - Archivo de tickets agrupados", Font = new Font("Microsoft YaHei", 13F, FontStyle.Bold),
                                ForeColor = ZcbTheme.Primary }; t.SetBounds(0, 8, 1060, 30); t.TextAlign = ContentAlignment.MiddleCenter; Controls.Add(t);
            int y = 46;
            var l1 = new Label { Text = "Desde:", AutoSize = true }; l1.SetBounds(16, y + 3, 60, 24); Controls.Add(l1);
            dpA = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd" }; dpA.SetBounds(80, y, 130, 26); Controls.Add(dpA);
            var l2 = new Label { Text = "Hasta:", AutoSize = true }; l2.SetBounds(224, y + 3, 60, 24); Controls.Add(l2);
            dpB = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd" }; dpB.SetBounds(288, y, 130, 26); Controls.Add(dpB);
            var l3 = new Label { Text = "Folio CFDI:", AutoSize = true }; l3.SetBounds(432, y + 3, 90, 24); Controls.Add(l3);
            tbFolio = new TextBox(); tbFolio.SetBounds(524, y, 220, 26); Controls.Add(tbFolio);
            var b1 = new Button { Text = "Consultar" }; b1.SetBounds(756, y - 2, 110, 30); b1.Click += (s, e) => Load(); Controls.Add(b1);
            var b2 = new Button { Text = "Exportar CSV" }; b2.SetBounds(876, y - 2, 130, 30); b2.Click += (s, e) => Csv(); Controls.Add(b2);
            y += 38;
            lblSum = new Label { Font = new Font("Microsoft YaHei", 11.5F, FontStyle.Bold), ForeColor = Color.FromArgb(30, 126, 70) }; lblSum.SetBounds(16, y, 1028, 28); Controls.Add(lblSum);
            y += 32;
            g = new DataGridView { AllowUserToAddRows = false, RowHeadersVisible = false, MultiSelect = false, ReadOnly = true, AllowUserToResizeRows = false,
                                   SelectionMode = DataGridViewSelectionMode.FullRowSelect, RowTemplate = { Height = 30 } };
            g.SetBounds(16, y, 1028, 470);
            g.Columns.Add("id", "ID"); g.Columns[0].Width = 60;
            g.Columns.Add("folio", "Folio CFDI"); g.Columns[1].Width = 200;
            g.Columns.Add("fg", "Generado"); g.Columns[2].Width = 140;
            g.Columns.Add("tot", "Total"); g.Columns[3].Width = 100;
            g.Columns.Add("iva", "IVA"); g.Columns[4].Width = 90;
            g.Columns.Add("ntk", "Ticket"); g.Columns[5].Width = 160;
            g.Columns.Add("mtk", "Monto ticket"); g.Columns[6].Width = 110;
            g.Columns.Add("ftk", "Fecha ticket"); g.Columns[7].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            Controls.Add(g);
            y += 478;
            lblMsg = new Label { ForeColor = Color.FromArgb(90, 100, 115) }; lblMsg.SetBounds(16, y, 1028, 26); Controls.Add(lblMsg);
            KeyPreview = true;
            // Escape closes the window and returns early; F5 reruns the query with the current
            // filters.
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; Close(); return; } if (e.KeyCode == Keys.F5) { e.SuppressKeyPress = true; Load(); } };
            // The dates are set once the form is visible, and BeginInvoke queues the first query
            // behind the pending messages, so the window paints before the data is fetched.
            Shown += (s, e) => { dpA.Value = System.DateTime.Today.AddDays(-30); dpB.Value = System.DateTime.Today; BeginInvoke(new System.Action(Load)); };
            Fit.Enable(this);
        }
        void Load()
        {
            try
            {
                // rows is replaced only if Archivo returns; if it throws, the catch leaves the
                // grid and rows holding the previous results and shows only the error.
                rows = VgData.Archivo(dpA.Value.ToString("yyyy-MM-dd"), dpB.Value.ToString("yyyy-MM-dd"), tbFolio.Text.Trim());
                g.Rows.Clear();
                decimal sum = 0, sumIva = 0;
                var folios = new HashSet<string>();
                foreach (var r in rows)
                {
                    // Indexes 0 through 7 must exist in every row. The grid shows the amounts with
                    // a "$" prefix, while the totals below parse the raw strings.
                    g.Rows.Add(r[0], r[1], r[2], "$" + r[3], "$" + r[4], r[5], "$" + r[6], r[7]);
                    // An amount that fails to parse counts as 0 toward the totals instead of
                    // aborting the load. The rows are one per ticket, so each invoice (folio)
                    // adds its Total and IVA once.
                    decimal v, iv; decimal.TryParse(r[3], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out v);
                    decimal.TryParse(r[4], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out iv);
                    // HashSet.Add returns false for a folio already seen. For example, two tickets
                    // under folio A with Total 500 add 500, not 1000.
                    if (folios.Add(r[1])) { sum += v; sumIva += iv; }
                }
                // Registros counts ticket rows, not folios. The "0.##" format drops trailing
                // zeros, so 1234.50 shows as 1234.5.
                lblSum.Text = "Registros: " + rows.Count + "   |   Monto total: $" + sum.ToString("0.##") + "   |   IVA total: $" + sumIva.ToString("0.##");
            }
            catch (System.Exception ex) { lblMsg.Text = "Error: " + ex.Message; }
        }
        void Csv()
        {
            try
            {
                // The name is stamped to the second, so two exports in the same second write to
                // the same path.
                string path = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop), "VentaGlobal_" + System.DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".csv");
                var sb = new StringBuilder(); sb.AppendLine("Id,FolioCFDI,Generado,Total,IVA,Ticket,MontoTicket,FechaTicket");
                foreach (var r in rows) sb.AppendLine(r[0] + "," + r[1] + "," + r[2] + "," + r[3] + "," + r[4] + "," + r[5] + "," + r[6] + "," + r[7]);
                // Encoding.UTF8 writes a byte-order mark at the start of the file.
                File.WriteAllText(path, sb.ToString(), Encoding.UTF8); lblMsg.Text = "CSV guardado: " + path;
            }
            catch (System.Exception ex) { lblMsg.Text = "Error: " + ex.Message; }
        }
    }
}
