/*
 * Shows the supplier CFDI invoices found for a date range in a read-only grid, with a count and
 * SubTotal/Total summary, and refreshes the list when the form opens, on Consultar or on F5. XML
 * files are imported one at a time or from a whole folder tree through FactRec.Importar, and the
 * list is reloaded afterwards. The selected row, or every loaded row, can be turned into a PDF
 * through CfdiPdf.Generar, and the loaded list can be exported to a CSV file on the Desktop. Load
 * replaces the shared rows list, and each grid row keeps a reference to its own array in Tag.
 * CurXml, PdfTodas and Csv all read that rows list, so they act on the last loaded query.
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
    // Lista de CFDI recibidos (proveedores), por carpeta local de XML.
    // Facturama no permite bajar las recibidas por API; el usuario baja los XML
    // de Descarga Masiva del SAT y los importa aqui.
    internal class FacturaRecibidasForm : Form
    {
        /// <summary>
        /// Bounds of the queried range. Load passes both to FactRec.Lista, and the summary label
        /// echoes them as yyyy-MM-dd.
        /// </summary>
        DateTimePicker dpA, dpB;
        TextBox tbDir;
        DataGridView g;
        Label lblSum, lblMsg;
        /// <summary>
        /// Result of the last Load, one string[] per invoice. Index 0 is the ID, 1 the UUID, 2 the
        /// issuer RFC, 3 the supplier name, 4 the date, 5 the SubTotal, 6 the Total and 8 the XML
        /// file path.
        /// </summary>
        List<string[]> rows = new List<string[]>();

        public FacturaRecibidasForm()
        {
            Text = "Facturas recibidas (de proveedores)";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(1080, 720);
            Font = new Font("Microsoft YaHei", 10.5f);

            var t = new Label { Text = "Facturas recibidas (de proveedores)   /   别人开给我的发票",
                Font = new Font("Microsoft YaHei", 13f, FontStyle.Bold), ForeColor = ZcbTheme.Primary, TextAlign = ContentAlignment.MiddleCenter };
            t.SetBounds(0, 8, 1080, 30);
            Controls.Add(t);

            // y is the top of the current control row and is advanced after each row. Labels sit
            // at y + 3 so their text lines up with the 26-pixel inputs beside them.
            int y = 44;
            var ld = new Label { Text = "Guardar en:", AutoSize = true };
            ld.SetBounds(16, y + 3, 85, 24);
            Controls.Add(ld);
            tbDir = new TextBox();
            tbDir.SetBounds(104, y, 520, 26);
            tbDir.Text = FactRec.Dir;
            Controls.Add(tbDir);
            var bd = new Button { Text = "..." };
            bd.SetBounds(630, y - 2, 40, 30);
            bd.Click += (s, e) => ElegirDir();
            Controls.Add(bd);
            var bo = new Button { Text = "Abrir carpeta" };
            bo.SetBounds(678, y - 2, 130, 30);
            // Creates the folder first if it is missing, so the shell can open it. Any failure
            // here is swallowed without a message, while VerPdf reports its errors in lblMsg.
            bo.Click += (s, e) => { try { if (!Directory.Exists(tbDir.Text)) Directory.CreateDirectory(tbDir.Text);
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(tbDir.Text) { UseShellExecute = true }); } catch { } };
            Controls.Add(bo);
            y += 36;
            var la = new Label { Text = "Desde:", AutoSize = true };
            la.SetBounds(16, y + 3, 60, 24);
            Controls.Add(la);
            dpA = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd" };
            dpA.SetBounds(80, y, 130, 26);
            Controls.Add(dpA);
            var lb = new Label { Text = "Hasta:", AutoSize = true };
            lb.SetBounds(224, y + 3, 60, 24);
            Controls.Add(lb);
            dpB = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd" };
            dpB.SetBounds(288, y, 130, 26);
            Controls.Add(dpB);

            var bCons = new Button { Text = "Consultar" };
            bCons.SetBounds(428, y - 2, 100, 30);
            bCons.Click += (s, e) => Load();
            Controls.Add(bCons);
            var bImp = new Button { Text = "Importar XML...", BackColor = Color.FromArgb(30, 126, 70), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            bImp.SetBounds(536, y - 2, 150, 30);
            bImp.Click += (s, e) => Importar(false);
            Controls.Add(bImp);
            var bCar = new Button { Text = "Importar carpeta" };
            bCar.SetBounds(694, y - 2, 150, 30);
            bCar.Click += (s, e) => Importar(true);
            Controls.Add(bCar);
            var bXml = new Button { Text = "Abrir XML" };
            bXml.SetBounds(852, y - 2, 100, 30);
            bXml.Click += (s, e) => Abrir();
            Controls.Add(bXml);
            var bCsv = new Button { Text = "Exportar CSV" };
            bCsv.SetBounds(958, y - 2, 108, 30);
            bCsv.Click += (s, e) => Csv();
            Controls.Add(bCsv);

            y += 36;
            // descarga del SAT y exportar PDF
            var bSat = new Button { Text = "Descargar del SAT (Descarga Masiva)...", Font = new Font("Microsoft YaHei", 10f, FontStyle.Bold),
                BackColor = Color.FromArgb(10, 92, 255), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            bSat.SetBounds(16, y, 420, 32);
            // Opens the SAT download dialog modally and disposes it on close. The grid is not
            // reloaded afterwards.
            bSat.Click += (s, e) => { using (var sf = new SatDescargaForm()) sf.ShowDialog(this); };
            Controls.Add(bSat);
            var bPdfS = new Button { Text = "PDF (esta)", Font = new Font("Microsoft YaHei", 10f, FontStyle.Bold),
                BackColor = Color.FromArgb(200, 140, 0), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            bPdfS.SetBounds(450, y, 120, 32);
            bPdfS.Click += (s, e) => PdfSel();
            Controls.Add(bPdfS);
            var bPdfT = new Button { Text = "PDF de todas" };
            bPdfT.SetBounds(580, y, 150, 32);
            bPdfT.Click += (s, e) => PdfTodas();
            Controls.Add(bPdfT);
            var bPdfD = new Button { Text = "Ver carpeta PDF" };
            bPdfD.SetBounds(740, y, 140, 32);
            bPdfD.Click += (s, e) => VerPdf();
            Controls.Add(bPdfD);

            y += 38;
            var ln = new Label { Text = "Nota: Facturama no permite descargar las facturas recibidas por API; baje el XML/PDF desde su portal (Descarga Masiva del SAT) e importe aqui los XML. Se copian a la carpeta indicada arriba.",
                AutoSize = true, ForeColor = Color.FromArgb(192, 57, 43) };
            ln.SetBounds(16, y, 1050, 24);
            Controls.Add(ln);

            y += 26;
            lblSum = new Label { Font = new Font("Microsoft YaHei", 11.5f, FontStyle.Bold), ForeColor = Color.FromArgb(30, 126, 70) };
            lblSum.SetBounds(16, y, 1050, 28);
            Controls.Add(lblSum);

            y += 30;
            g = new DataGridView();
            g.SetBounds(16, y, 1048, 430);
            g.AllowUserToAddRows = false; g.RowHeadersVisible = false; g.MultiSelect = false;
            g.ReadOnly = true; g.AllowUserToResizeRows = false;
            g.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            g.RowTemplate.Height = 30;
            // The grid has seven columns in a different order from the row arrays: the date comes
            // second and the UUID last. The UUID column fills whatever width is left.
            g.Columns.Add("id", "ID"); g.Columns[0].Width = 50;
            g.Columns.Add("fec", "Fecha"); g.Columns[1].Width = 120;
            g.Columns.Add("rfc", "RFC emisor"); g.Columns[2].Width = 130;
            g.Columns.Add("nom", "Proveedor"); g.Columns[3].Width = 230;
            g.Columns.Add("sub", "SubTotal"); g.Columns[4].Width = 100;
            g.Columns.Add("tot", "Total"); g.Columns[5].Width = 100;
            g.Columns.Add("uuid", "UUID"); g.Columns[6].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            Controls.Add(g);

            y += 428;
            lblMsg = new Label { ForeColor = Color.FromArgb(90, 100, 115) };
            lblMsg.SetBounds(16, y, 1048, 26);
            Controls.Add(lblMsg);

            // With KeyPreview set, the form sees keys before the focused control. Esc therefore
            // closes the form and F5 reloads it from any control, and SuppressKeyPress stops the
            // key from reaching that control.
            KeyPreview = true;
            KeyDown += (s, e) => {
                if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; Close(); }
                else if (e.KeyCode == Keys.F5) { e.SuppressKeyPress = true; Load(); }
            };
            // The default range runs from the first of the current month to today. For example,
            // opening the form on the 17th queries days 1 through 17. BeginInvoke queues Load to
            // run after the Shown handler returns, so the form paints before the query runs.
            Shown += (s, e) => { DateTime hoy = DateTime.Today;
                dpA.Value = new DateTime(hoy.Year, hoy.Month, 1); dpB.Value = hoy;
                BeginInvoke(new Action(Load)); };

            Fit.Enable(this);
        }

        void ElegirDir()
        {
            using (var f = new FolderBrowserDialog())
            {
                f.Description = "Carpeta donde guardar los XML de facturas recibidas";
                // The dialog opens on the current folder only when it exists. On cancel, both the
                // text box and the stored setting stay as they were.
                if (Directory.Exists(tbDir.Text)) f.SelectedPath = tbDir.Text;
                if (f.ShowDialog() == DialogResult.OK) { tbDir.Text = f.SelectedPath; FactCfg.Set("fac_rec_dir", f.SelectedPath); }
            }
        }

        void Load()
        {
            try
            {
                // rows is replaced before the grid is rebuilt, and each grid row keeps its rows
                // entry in Tag; CurXml reads it from there, so sorting the grid does not matter.
                rows = FactRec.Lista(dpA.Value, dpB.Value);
                g.Rows.Clear();
                decimal sub = 0, tot = 0;
                foreach (string[] r in rows)
                {
                    // Amounts get a "$" prefix for display only. The totals below are summed from
                    // the raw r[5] and r[6] strings, and Tag keeps the same array object that is
                    // in rows.
                    g.Rows[g.Rows.Add(r[0], r[4], r[2], r[3], "$" + r[5], "$" + r[6], r[1])].Tag = r;
                    decimal a, b;
                    // A value that fails to parse leaves a or b at 0, so it adds nothing to the
                    // totals. For example, "100.50" and "20" give a SubTotal of 120.5, shown as
                    // "120.5" by the "0.##" format.
                    decimal.TryParse(r[5], NumberStyles.Any, CultureInfo.InvariantCulture, out a);
                    decimal.TryParse(r[6], NumberStyles.Any, CultureInfo.InvariantCulture, out b);
                    sub += a; tot += b;
                }
                lblSum.Text = "Facturas: " + rows.Count + "   |   SubTotal: $" + sub.ToString("0.##") +
                    "   |   Total: $" + tot.ToString("0.##") + "   |   Rango: " + dpA.Value.ToString("yyyy-MM-dd") + " a " + dpB.Value.ToString("yyyy-MM-dd");
            }
            catch (Exception ex) { lblMsg.Text = "Error: " + ex.Message; }
        }

        void Importar(bool carpeta)
        {
            // guarda la ruta tecleada
            FactCfg.Set("fac_rec_dir", tbDir.Text.Trim());
            string[] archivos = null;
            if (carpeta)
            {
                using (var fd = new FolderBrowserDialog())
                {
                    fd.Description = "Carpeta con los XML de facturas recibidas";
                    if (fd.ShowDialog() != DialogResult.OK) return;
                    // AllDirectories also picks up XML files in subfolders. Any exception while
                    // listing them stops the import with the message shown.
                    try { archivos = Directory.GetFiles(fd.SelectedPath, "*.xml", SearchOption.AllDirectories); }
                    catch (Exception ex) { lblMsg.Text = "Error al leer la carpeta: " + ex.Message; return; }
                }
            }
            else
            {
                using (var of = new OpenFileDialog())
                {
                    of.Filter = "XML CFDI (*.xml)|*.xml|Todos (*.*)|*.*";
                    of.Multiselect = true;
                    if (of.ShowDialog() != DialogResult.OK) return;
                    archivos = of.FileNames;
                }
            }
            int ok = 0; StringBuilder errs = new StringBuilder();
            foreach (string a in archivos)
            {
                // An empty result counts as a newly imported file, and any other string is treated
                // as the error for that file. For example, if 5 files are processed and 3 return
                // "", the label shows "Procesados: 5 | Nuevos: 3" and the other two are listed in
                // the warning box.
                string r = FactRec.Importar(a, true);
                if (r == "") ok++; else errs.AppendLine(Path.GetFileName(a) + ": " + r);
            }
            Load();
            lblMsg.Text = "Procesados: " + archivos.Length + "   |   Nuevos: " + ok + "   |   Carpeta: " + FactRec.Dir;
            if (errs.Length > 0) MessageBox.Show("Algunos archivos no se pudieron leer:\n\n" + errs.ToString(), "Importar XML", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        void PdfSel()
        {
            string p = CurXml();
            if (p == "" || !File.Exists(p)) { lblMsg.Text = "Sin XML asociado (o ya no existe)."; return; }
            // DoEvents lets the label repaint before the synchronous PDF generation blocks the UI
            // thread.
            lblMsg.Text = "Generando PDF ..."; Application.DoEvents();
            // Generar returns the PDF path, or "" with the reason in err. On success the PDF is
            // opened in its associated program, and a failure to open it is ignored.
            string err; string pdf = CfdiPdf.Generar(p, out err);
            if (pdf == "") { lblMsg.Text = "PDF fallo: " + err; return; }
            lblMsg.Text = "PDF generado: " + pdf;
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(pdf) { UseShellExecute = true }); } catch { }
        }

        void PdfTodas()
        {
            int ok = 0, fail = 0; string ultErr = "";
            lblMsg.Text = "Generando PDF de " + rows.Count + " facturas ..."; Application.DoEvents();
            // Works on the rows from the last Load, not on a fresh query. A missing XML path
            // counts as a failure without changing ultErr, and only the last error text from
            // Generar is shown.
            foreach (string[] r in rows)
            {
                string xp = r[8];
                if (xp == "" || !File.Exists(xp)) { fail++; continue; }
                string e; string pdf = CfdiPdf.Generar(xp, out e);
                if (pdf != "") ok++; else { fail++; ultErr = e; }
            }
            lblMsg.Text = "PDF generados: " + ok + "   |   fallos: " + fail + (ultErr == "" ? "" : "   (" + ultErr + ")");
        }

        void VerPdf()
        {
            try
            {
                if (!Directory.Exists(tbDir.Text)) Directory.CreateDirectory(tbDir.Text);
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(tbDir.Text) { UseShellExecute = true });
            }
            catch (Exception ex) { lblMsg.Text = "No se pudo abrir: " + ex.Message; }
        }

        /// <summary>
        /// Finds the selected row's array in rows by reference, because List.IndexOf compares
        /// arrays by identity. It returns "" when nothing is selected, or when the Tag does not
        /// belong to the current rows list, such as a stale Tag after rows was replaced.
        /// </summary>
        string CurXml()
        {
            if (g.CurrentRow == null) return "";
            int i = rows.IndexOf(g.CurrentRow.Tag as string[]);
            if (i < 0 || i >= rows.Count) return "";
            return rows[i][8];
        }

        void Abrir()
        {
            string p = CurXml();
            if (p == "" || !File.Exists(p)) { lblMsg.Text = "Sin archivo XML asociado (o ya no existe)."; return; }
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(p) { UseShellExecute = true }); } catch (Exception ex) { lblMsg.Text = "No se pudo abrir: " + ex.Message; }
        }

        void Csv()
        {
            try
            {
                // The file name includes the time down to the second, so exports made in different
                // seconds do not overwrite each other. Encoding.UTF8 writes a byte order mark at
                // the start of the file.
                string p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "Recibidas_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".csv");
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("ID,Fecha,RFCEmisor,Proveedor,SubTotal,Total,UUID,ArchivoXML");
                // Only the supplier name and the XML path are wrapped in double quotes, so commas
                // inside them stay within one field. All other fields are written as they are.
                foreach (string[] r in rows)
                    sb.AppendLine(r[0] + "," + r[4] + "," + r[2] + ",\"" + r[3] + "\"," + r[5] + "," + r[6] + "," + r[1] + ",\"" + r[8] + "\"");
                File.WriteAllText(p, sb.ToString(), Encoding.UTF8);
                lblMsg.Text = "CSV guardado: " + p;
            }
            catch (Exception ex) { lblMsg.Text = "Error: " + ex.Message; }
        }
    }
}
