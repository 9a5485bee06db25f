/*
 * Window that queries the invoice log table for a date range and optional status, shows the rows
 * in a read-only grid with per-status counts and an issued total, and saves the same rows as CSV
 * on the desktop. Load fills the shared rows list and the grid together, and Csv writes whatever
 * rows holds from the last query, so both always reflect the same filters. The first query runs
 * once the form is shown; the Consultar button and F5 repeat it with the current filters.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace FenlaLor
{
    // Reporte de facturas emitidas (tabla hiposfactura_log, por fecha).
    internal class FacturaReportForm : Form
    {
        DateTimePicker dpA, dpB;
        ComboBox cbSt;
        DataGridView g;
        Label lblSum, lblMsg;
        /// <summary>
        /// Each entry is indexed 0-7 in the order of the SELECT list and the grid columns: id,
        /// ticket, date, client, RFC, total, status, UUID; Csv relies on the same order.
        /// </summary>
        List<string[]> rows = new List<string[]>();

        public FacturaReportForm()
        {
            Text = "Reporte de facturas";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(1000, 600);
            Font = new Font("Microsoft YaHei", 10.5f);
            Label title = new Label(); title.Text = "Reporte de facturas"; title.Font = new Font("Microsoft YaHei", 13, FontStyle.Bold); title.ForeColor = ZcbTheme.Primary; title.SetBounds(0, 8, 1000, 30); title.TextAlign = ContentAlignment.MiddleCenter; Controls.Add(title);
            int y = 46;
            Label la = new Label(); la.Text = "Desde:"; la.AutoSize = true; la.SetBounds(16, y + 3, 60, 24); Controls.Add(la);
            dpA = new DateTimePicker(); dpA.Format = DateTimePickerFormat.Custom; dpA.CustomFormat = "yyyy-MM-dd"; dpA.SetBounds(80, y, 130, 26); Controls.Add(dpA);
            Label lb = new Label(); lb.Text = "Hasta:"; lb.AutoSize = true; lb.SetBounds(224, y + 3, 60, 24); Controls.Add(lb);
            dpB = new DateTimePicker(); dpB.Format = DateTimePickerFormat.Custom; dpB.CustomFormat = "yyyy-MM-dd"; dpB.SetBounds(288, y, 130, 26); Controls.Add(dpB);
            Label lc = new Label(); lc.Text = "Estado:"; lc.AutoSize = true; lc.SetBounds(432, y + 3, 60, 24); Controls.Add(lc);
            cbSt = new ComboBox(); cbSt.SetBounds(496, y, 170, 26); cbSt.DropDownStyle = ComboBoxStyle.DropDownList;
            // Index 0 means no status filter; the other items are compared literally with the
            // Status column and with the tallies in Load.
            cbSt.Items.Add("(todos)"); cbSt.Items.Add("emitida"); cbSt.Items.Add("pendiente"); cbSt.Items.Add("error"); cbSt.Items.Add("cancelada"); cbSt.Items.Add("nota_credito"); cbSt.SelectedIndex = 0; Controls.Add(cbSt);
            Button bc = new Button(); bc.Text = "Consultar"; bc.SetBounds(680, y - 2, 110, 30); bc.Click += (s2, e) => Load(); Controls.Add(bc);
            Button be = new Button(); be.Text = "Exportar CSV"; be.SetBounds(800, y - 2, 130, 30); be.Click += (s2, e) => Csv(); Controls.Add(be);
            y += 38;
            lblSum = new Label(); lblSum.SetBounds(16, y, 968, 30); lblSum.Font = new Font("Microsoft YaHei", 11.5f, FontStyle.Bold); lblSum.ForeColor = Color.FromArgb(30, 126, 70); Controls.Add(lblSum);
            y += 34;
            g = new DataGridView(); g.SetBounds(16, y, 968, 420); g.AllowUserToAddRows = false; g.RowHeadersVisible = false; g.MultiSelect = false; g.ReadOnly = true; g.AllowUserToResizeRows = false; g.SelectionMode = DataGridViewSelectionMode.FullRowSelect; g.RowTemplate.Height = 30;
            g.Columns.Add("id", "ID"); g.Columns[0].Width = 50;
            g.Columns.Add("tk", "Ticket"); g.Columns[1].Width = 150;
            g.Columns.Add("fec", "Fecha"); g.Columns[2].Width = 140;
            g.Columns.Add("nom", "Cliente"); g.Columns[3].Width = 220;
            g.Columns.Add("rfc", "RFC"); g.Columns[4].Width = 130;
            g.Columns.Add("tot", "Total"); g.Columns[5].Width = 100;
            g.Columns.Add("st", "Estado"); g.Columns[6].Width = 110;
            g.Columns.Add("uuid", "UUID"); g.Columns[7].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            Controls.Add(g);
            y += 428;
            lblMsg = new Label(); lblMsg.SetBounds(16, y, 968, 26); lblMsg.ForeColor = Color.FromArgb(90, 100, 115); Controls.Add(lblMsg);
            KeyPreview = true;
            KeyDown += (s2, e) =>
            {
                if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; Close(); }
                else if (e.KeyCode == Keys.F5) { e.SuppressKeyPress = true; Load(); }
            };
            // BeginInvoke queues the first query to run after the Shown handler finishes instead
            // of inside it.
            Shown += (s2, e) => BeginInvoke(new Action(Load));
            Fit.Enable(this);
            // Anchoring left, right and bottom keeps the message label along the bottom edge and
            // stretches it with the form's width.
            lblMsg.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom;
        }

        void Load()
        {
            try
            {
                string a = dpA.Value.ToString("yyyy-MM-dd");
                // The end date gets 23:59:59 so BETWEEN covers the whole last day; choosing the
                // same day in both pickers spans 00:00:00 to 23:59:59.
                string b = dpB.Value.ToString("yyyy-MM-dd") + " 23:59:59";
                string st = cbSt.SelectedIndex <= 0 ? "" : " AND Status='" + cbSt.SelectedItem + "'";
                // Results come newest first (Id descending) and capped at 3000, so the summary
                // below describes only the returned rows.
                rows = Db.Rows("SELECT CONVERT(Id,CHAR), CONVERT(DocumentoNo,CHAR), DATE_FORMAT(Fecha,'%Y-%m-%d %H:%i'), Nombre, RFC, CONVERT(Total,CHAR), Status, UUID FROM hiposfactura_log WHERE Fecha BETWEEN '" + a + "' AND '" + b + "'" + st + " ORDER BY Id DESC LIMIT 3000", 8);
                g.Rows.Clear();
                // Only "emitida" rows add to the money total; other listed statuses are just
                // counted, and unlisted ones appear only in Registros.
                int em = 0, pe = 0, er = 0, ca = 0, nc = 0; decimal tot = 0;
                foreach (string[] r in rows)
                {
                    g.Rows.Add(r[0], r[1], r[2], r[3], r[4], "$" + r[5], r[6], r[7]);
                    // The total arrives as text and is parsed with the invariant culture; an
                    // unparseable value leaves d at 0 and adds nothing.
                    if (r[6] == "emitida") { em++; decimal d; decimal.TryParse(r[5], NumberStyles.Any, CultureInfo.InvariantCulture, out d); tot += d; }
                    else if (r[6] == "pendiente") pe++;
                    else if (r[6] == "error") er++;
                    else if (r[6] == "cancelada") ca++;
                    else if (r[6] == "nota_credito") nc++;
                }
                // "0.##" prints up to two decimals: 1234.5 shows as 1234.5 and 1234.567 as
                // 1234.57.
                lblSum.Text = "Registros: " + rows.Count + "  |  Emitidas: " + em + " ($" + tot.ToString("0.##") + ")  |  Pendientes: " + pe + "  |  Error: " + er + "  |  Canceladas: " + ca + "  |  Notas credito: " + nc;
            }
            catch (Exception ex) { lblMsg.Text = "Error: " + ex.Message; }
        }

        void Csv()
        {
            try
            {
                // The timestamp in the name gives each export its own file on the desktop.
                string p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "Facturas_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".csv");
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("Id,Ticket,Fecha,Cliente,RFC,Total,Estado,UUID");
                foreach (string[] r in rows)
                    sb.AppendLine(r[0] + "," + r[1] + "," + r[2] + ",\"" + r[3].Replace("\"", "'") + "\"," + r[4] + "," + r[5] + "," + r[6] + "," + r[7]);
                // Encoding.UTF8 writes a byte order mark at the start of the file.
                File.WriteAllText(p, sb.ToString(), Encoding.UTF8);
                lblMsg.Text = "CSV guardado: " + p;
            }
            catch (Exception ex) { lblMsg.Text = "Error al exportar: " + ex.Message; }
        }
    }
}
