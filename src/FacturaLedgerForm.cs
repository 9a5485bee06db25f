/*
 * Lists issued and requested invoices in a grid and runs actions on the selected record:
 * cancelling it, viewing its PDF or XML, issuing a credit note against it, and re-sending it by
 * email. Load fills the grid from FacturaData.Ledger and stores each record array in its row's
 * Tag. Cur reads that array back, and each of the four record actions starts from it. The actions
 * call FactPac and FacturaData to reach the invoicing service, write each outcome to the colored
 * log through L, and call Load again after a successful cancel or credit note so the grid shows
 * the new state. FactPrompt is a small modal text prompt, used for the credit note reason and the
 * email address.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Diagnostics;

namespace FenlaLor
{
    // Libro de facturas / facturas emitidas (Ventas > Libro de facturas).
    // PDF/XML se obtienen sobre demanda desde Facturama usando el UUID guardado.
    class FacturaLedgerForm : Form
    {
        /// <summary>
        /// Builds the layout with fixed pixel bounds, and only the log box gets an anchor here. The
        /// toolbar is placed by X coordinate, not by creation order, so the refresh button sits
        /// between "Ver XML" and the credit note button.
        /// </summary>
        public FacturaLedgerForm()
        {
            Text = "Libro de facturas / Facturas emitidas";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(1120, 620);
            MinimumSize = new Size(900, 480);
            Font = new Font("Microsoft YaHei", 10.5f);
            MinimizeBox = false;

            Label lbl = new Label { Text = "Libro de facturas  (solicitudes / emitidas)", Font = new Font("Microsoft YaHei", 13f, FontStyle.Bold), ForeColor = ZcbTheme.Primary };
            lbl.SetBounds(0, 8, 1120, 30); lbl.TextAlign = ContentAlignment.MiddleCenter; Controls.Add(lbl);

            // ---- Toolbar operaciones
            Button bCan = new Button
            {
                Text = "Cancelar factura",
                Font = new Font("Microsoft YaHei", 9.5f),
                BackColor = Color.FromArgb(192, 57, 43), ForeColor = Color.White, FlatStyle = FlatStyle.Flat
            };
            // Each toolbar button only forwards to one action method. The checks on selection,
            // state and configuration live inside those methods, so every button stays enabled
            // whatever row is selected.
            bCan.SetBounds(10, 44, 150, 30); bCan.Click += (s, e) => Cancelar(); Controls.Add(bCan);
            Button bPdf = new Button { Text = "Ver PDF", Font = new Font("Microsoft YaHei", 9.5f) };
            bPdf.SetBounds(168, 44, 120, 30); bPdf.Click += (s, e) => VerArchivo("PDF"); Controls.Add(bPdf);
            Button bXml = new Button { Text = "Ver XML", Font = new Font("Microsoft YaHei", 9.5f) };
            bXml.SetBounds(296, 44, 120, 30); bXml.Click += (s, e) => VerArchivo("XML"); Controls.Add(bXml);
            Button bNC = new Button
            {
                Text = "Nota de Credito",
                Font = new Font("Microsoft YaHei", 9.5f),
                BackColor = Color.FromArgb(200, 140, 0), ForeColor = Color.White, FlatStyle = FlatStyle.Flat
            };
            bNC.SetBounds(560, 44, 160, 30); bNC.Click += (s, e) => NotaCredito(); Controls.Add(bNC);
            Button bRef = new Button { Text = "Actualizar (F5)", Font = new Font("Microsoft YaHei", 9.5f) };
            // The refresh button and F5 both call the same Load, which rebuilds the grid from
            // scratch.
            bRef.SetBounds(424, 44, 130, 30); bRef.Click += (s, e) => Load(); Controls.Add(bRef);
            Button bMail = new Button
            {
                Text = "Reenviar correo",
                Font = new Font("Microsoft YaHei", 9.5f),
                BackColor = Color.FromArgb(30, 126, 70), ForeColor = Color.White, FlatStyle = FlatStyle.Flat
            };
            bMail.SetBounds(730, 44, 170, 30); bMail.Click += (s, e) => Reenviar(); Controls.Add(bMail);

            // ---- Tabla
            g = new DataGridView
            {
                AllowUserToAddRows = false,
                RowHeadersVisible = false,
                MultiSelect = false,
                ReadOnly = true,
                AllowUserToResizeRows = false,
                Font = new Font("Microsoft YaHei", 10f),
                SelectionMode = DataGridViewSelectionMode.FullRowSelect
            };
            g.SetBounds(10, 82, 1100, 380);
            g.RowTemplate.Height = 30;
            g.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            // Column order mirrors indexes 0 to 7 of each ledger record, and Load relies on this
            // positional match. The actions read the state at index 6 and the UUID at index 7 from
            // the stored record, not from the cells.
            g.Columns.Add("id", "ID"); g.Columns[0].Width = 55;
            g.Columns.Add("doc", "Ticket"); g.Columns[1].Width = 150;
            g.Columns.Add("fec", "Fecha"); g.Columns[2].Width = 140;
            g.Columns.Add("nom", "Cliente"); g.Columns[3].Width = 200;
            g.Columns.Add("rfc", "RFC"); g.Columns[4].Width = 130;
            g.Columns.Add("tot", "Total"); g.Columns[5].Width = 90;
            g.Columns.Add("st", "Estado"); g.Columns[6].Width = 100;
            g.Columns.Add("uuid", "UUID"); g.Columns[7].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            Controls.Add(g);

            // Every status line reaches this box through L; because it is read-only, its text
            // comes only from code.
            log = new RichTextBox { ReadOnly = true, BackColor = Color.White, Font = new Font("Consolas", 9.5f) };
            log.SetBounds(10, 470, 1100, 138);
            log.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            Controls.Add(log);

            // KeyPreview lets the form handle Escape and F5 before the focused grid or log sees
            // them.
            KeyPreview = true;
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; Close(); } else if (e.KeyCode == Keys.F5) { e.SuppressKeyPress = true; Load(); } };
            // Posting Load through BeginInvoke runs the first query after the Shown handler
            // returns, so the window can appear before the data is fetched.
            Shown += (s, e) => BeginInvoke(new Action(Load));
            Fit.Enable(this);
        }

        /// <summary>
        /// Moves the caret to the end with an empty selection so that SelectionColor applies to the
        /// appended line, then resets the color so the next append does not inherit it. Any
        /// exception is swallowed, so a logging failure never interrupts the action that called it.
        /// </summary>
        void L(string s, Color c)
        {
            try
            {
                log.SelectionStart = log.TextLength; log.SelectionLength = 0; log.SelectionColor = c;
                log.AppendText("[" + DateTime.Now.ToString("HH:mm:ss") + "] " + s + "\n");
                log.SelectionColor = log.ForeColor; log.ScrollToCaret();
            }
            catch { }
        }

        /// <summary>
        /// Replaces both the grid and the rows list. Each grid row keeps its rows entry in Tag,
        /// so sorting the grid does not change which record a row reads back.
        /// </summary>
        void Load()
        {
            try
            {
                // rows is replaced before the grid is cleared, so if Ledger throws, both keep
                // their previous contents and only an error line is logged.
                rows = FacturaData.Ledger();
                g.Rows.Clear();
                // The total gets its "$" prefix only in the cell, while the Tag keeps the raw
                // array, so the actions see the unformatted value.
                foreach (string[] r in rows)
                    g.Rows[g.Rows.Add(r[0], r[1], r[2], r[3], r[4], "$" + r[5], r[6], r[7])].Tag = r;
                L("Registros: " + rows.Count, CINFO);
            }
            catch (Exception ex) { L("Error: " + ex.Message, CERR); }
        }

        /// <summary>
        /// Returns null when no row is current or when the current row carries no record. Callers
        /// treat null as "nothing selected".
        /// </summary>
        string[] Cur()
        {
            if (g.CurrentRow == null) return null;
            return g.CurrentRow.Tag as string[];
        }

        // ---- Nota de Credito (Egreso, relacion 01)
        string BuildNotaCreditoJson(string[] det, string uuidOrig, string motivo)
        {
            // Line prices are treated as tax-inclusive totals. For example, with tasa 0.16,
            // quantity 2 and price 116, the base rounds to 100.00, the tax is 116 - 100.00 =
            // 16.00, and the unit price is 50.000000. Taking the tax as the difference keeps base
            // plus tax equal to the line total after rounding.
            double tasa = FactCfg.Tasa;
            System.Text.StringBuilder it = new System.Text.StringBuilder();
            // Lines come from the original ticket number det[0], and every line with a positive
            // quantity is reproduced, so the note credits the whole ticket rather than a chosen
            // part of it.
            foreach (string[] ln in FacturaData.TicketLineas(det[0]))
            {
                decimal c, p; decimal.TryParse(ln[1], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out c);
                decimal.TryParse(ln[3], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out p);
                // Lines with a zero, negative or unparsable quantity are skipped, which also keeps
                // the division by c below from failing. If no line remains, Items is sent as an
                // empty array.
                if (c <= 0) continue;
                decimal baseLine = Math.Round(p / (decimal)(1d + tasa), 2);
                decimal tax = p - baseLine;
                decimal unito = Math.Round(baseLine / c, 6);
                if (it.Length > 0) it.Append(",");
                // The product code, unit code and tax object are the same for every line; only the
                // description, the quantity and the derived amounts vary.
                it.Append("{\"ProductCode\":\"01010101\"");
                it.Append(",\"IdentificationNumber\":\"1\"");
                it.Append(",\"Description\":").Append(FactPac.J(FactPac.SafeDesc(ln[0])));
                it.Append(",\"TaxObject\":\"02\"");
                it.Append(",\"Unit\":\"Pieza\"");
                it.Append(",\"UnitCode\":\"H87\"");
                it.Append(",\"Quantity\":").Append(c.ToString(System.Globalization.CultureInfo.InvariantCulture));
                it.Append(",\"UnitPrice\":").Append(unito.ToString(System.Globalization.CultureInfo.InvariantCulture));
                it.Append(",\"Subtotal\":").Append(baseLine.ToString(System.Globalization.CultureInfo.InvariantCulture));
                it.Append(",\"Taxes\":[{\"Name\":\"IVA\",\"Rate\":").Append(tasa.ToString(System.Globalization.CultureInfo.InvariantCulture));
                it.Append(",\"Total\":").Append(tax.ToString(System.Globalization.CultureInfo.InvariantCulture));
                it.Append(",\"Base\":").Append(baseLine.ToString(System.Globalization.CultureInfo.InvariantCulture));
                it.Append(",\"IsRetention\":false}]");
                it.Append(",\"Total\":").Append(p.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append("}");
            }
            // When no issuer postal code is configured, the place of issue falls back to the
            // customer's postal code det[7].
            string cp = FactCfg.EmisorCp; if (cp == "") cp = det[7];
            // The folio is the current time from two-digit year down to seconds, which gives
            // twelve digits.
            string folio = DateTime.Now.ToString("yyMMddHHmmss");
            // Serie is added only when one is configured; an empty value leaves the field out
            // entirely rather than sending an empty string.
            string serieP = FactCfg.Serie == "" ? "" : ",\"Serie\":" + FactPac.J(FactCfg.Serie);
            // The payment form, payment method, currency, place of issue and voucher type each
            // appear under two keys. Both keys are filled from the same source, so the two copies
            // cannot disagree.
            return "{\"NameId\":\"1\"" + serieP
                + ",\"Folio\":" + FactPac.J(folio)
                + ",\"Date\":" + FactPac.J(DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"))
                + ",\"FormaPago\":" + FactPac.J(det[5])
                + ",\"MetodoPago\":\"PUE\""
                + ",\"Moneda\":\"MXN\""
                + ",\"Exportacion\":\"01\""
                + ",\"TipoComprobante\":\"E\""
                + ",\"CfdiType\":\"E\""
                + ",\"LugarExpedicion\":" + FactPac.J(cp)
                + ",\"ExpeditionPlace\":" + FactPac.J(cp)
                + ",\"PaymentForm\":" + FactPac.J(det[5])
                + ",\"PaymentMethod\":\"PUE\""
                + ",\"Currency\":\"MXN\""
                + ",\"Issuer\":{\"Rfc\":" + FactPac.J(FactCfg.EmisorRfc)
                + ",\"Name\":" + FactPac.J((FactCfg.EmisorNombre ?? "").ToUpper())
                + ",\"FiscalRegime\":" + FactPac.J(FactCfg.EmisorRegimen) + "}"
                + ",\"Receiver\":{\"Rfc\":" + FactPac.J(det[2])
                + ",\"Name\":" + FactPac.J((det[1] ?? "").ToUpper())
                + ",\"CfdiUse\":" + FactPac.J(det[3])
                + ",\"FiscalRegime\":" + FactPac.J(det[4])
                + ",\"TaxZipCode\":" + FactPac.J(det[7]) + "}"
                + ",\"Relations\":[{\"Type\":\"01\",\"Cfdis\":[{\"Uuid\":" + FactPac.J(uuidOrig) + "}]}]"
                + ",\"Items\":[" + it.ToString() + "]"
                + "}";
        }

        /// <summary>
        /// Checks run in this order: selection, "emitida" state, configuration, detail record, then
        /// ticket number. Nothing is sent until the user has entered a reason and confirmed.
        /// </summary>
        void NotaCredito()
        {
            string[] r = Cur();
            if (r == null) { L("Seleccione un registro.", CWARN); return; }
            if (r[6] != "emitida") { L("Solo se puede acreditar una factura 'emitida'. Estado: " + r[6], CWARN); return; }
            if (!FactCfg.Configured) { L("Configure Facturama primero.", CERR); return; }
            // An ID that does not parse leaves fid at 0, and that value is passed to LogDetalle; a
            // null result stops the action just below.
            int fid = 0; int.TryParse(r[0], out fid);

            string[] det = FacturaData.LogDetalle(fid);
            if (det == null) { L("No se pudo leer el detalle del registro.", CERR); return; }
            // det[i]: 0:nro_ticket 1:nombre 2:rfc 3:uso 4:regimen 5:forma_pago 6:email 7:cp 8:uuid 9:payload 10:total
            if (det[0] == "") { L("El registro no tiene ticket asociado.", CERR); return; }

            // Ask returns null only when the prompt is cancelled; an empty reason is accepted and
            // the action continues.
            string motivo = FactPrompt.Ask("Motivo de la Nota de Credito (opcional):", "Nota de Credito", "");
            if (motivo == null) return;

            if (MessageBox.Show("Emitir Nota de Credito (Egreso) sobre UUID " + r[7] + " ?",
                    "Nota de Credito", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;

            string njson = BuildNotaCreditoJson(det, r[7], motivo);
            L("Enviando Nota de Credito (Egreso, relacion 01) ...", CINFO);
            // Create returns null on failure, and LastStatus and LastBody then hold the details
            // that get logged.
            string nresp = FactPac.Create(njson);
            if (nresp != null)
            {
                string newuuid = FactPac.Pick(nresp, "Uuid");
                // The note is logged as its own record with kind "nota_credito" and a total of 0.
                // The value returned by LogFactura is passed to SetResult as the record id, and
                // SetResult stores state "emitida", the new UUID and the raw response as payload.
                // Storing that response is what lets later actions find the note's service Id. The
                // original invoice keeps its own state.
                FacturaData.SetResult(FacturaData.LogFactura(det[0], Program.AdminId, Program.AdminName,
                    0, det[1], det[2], det[3], det[4], det[5], det[6], det[7], 0m, "nota_credito", "NC de " + r[7] + " " + motivo),
                    "emitida", newuuid, nresp, "NC de " + r[7]);
                Load();
                L("Nota de Credito emitida OK. UUID=" + newuuid, COK);
            }
            else
            {
                L("Fallo Nota de Credito: " + FactPac.LastStatus, CERR);
                L("Respuesta: " + FactPac.LastBody, CERR);
            }
        }

        /// <summary>
        /// Unlike the other actions, this one does not check for the "emitida" state. It needs only
        /// the service Id stored in the payload and a configured SMTP.
        /// </summary>
        void Reenviar()
        {
            string[] r = Cur();
            if (r == null) { L("Seleccione un registro.", CWARN); return; }
            int fid = 0; int.TryParse(r[0], out fid);
            string[] det = FacturaData.LogDetalle(fid);
            if (det == null) { L("No se pudo leer el registro.", CERR); return; }
            // det[9]=Payload con el Id de Facturama (necesario para PDF/XML)
            if (FactPac.Pick(det[9], "Id") == "") { L("Sin Id de Facturama: no se puede descargar el PDF/XML.", CERR); return; }
            if (!FactMail.Configured) { L("SMTP no configurado (Configuracion > CORREO).", CERR); return; }

            // The stored customer email det[6] is offered as the default. The user may change it,
            // and the trimmed value must not be empty.
            string em = FactPrompt.Ask("Enviar/reenviar la factura a este correo:", "Reenviar factura", det[6]);
            if (em == null) return;
            em = em.Trim();
            if (em == "") { L("Correo vacio.", CWARN); return; }
            try
            {
                L("Descargando PDF/XML y enviando a " + em + " ...", CINFO);
                string pacId = FactPac.Pick(det[9], "Id");
                // Both files are fetched by UUID plus service Id, and either may come back null.
                // The mail is still sent in that case, with the info string recording which
                // attachments were present.
                byte[] pd = FacturaData.GetFile(det[8], "pdf", pacId);
                byte[] xm = FacturaData.GetFile(det[8], "xml", pacId);
                decimal tot; decimal.TryParse(det[10], System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out tot);
                double tasa = FactCfg.Tasa;
                // The subtotal and tax in the body are recomputed from the stored total using the
                // current rate: a total of 116 with tasa 0.16 gives 100.00 and 16.00. If det[10]
                // fails to parse, all three amounts show 0.
                decimal sub = Math.Round(tot / (decimal)(1d + tasa), 2);
                decimal iva = tot - sub;
                string body = "Estimado(a) " + det[1] + ":\n\n"
                    + "Adjuntamos su factura (CFDI 4.0) en PDF y XML.\n\n"
                    + "------------------------------\n"
                    + "Ticket      : " + det[0] + "\n"
                    + "Cliente     : " + det[1] + "\n"
                    + "RFC         : " + det[2] + "\n"
                    + "Subtotal    : $" + sub.ToString("0.##") + "\n"
                    + "IVA " + ((tasa * 100).ToString("0.##")) + "%    : $" + iva.ToString("0.##") + "\n"
                    + "TOTAL       : $" + tot.ToString("0.##") + "\n"
                    + "UUID        : " + det[8] + "\n"
                    + "------------------------------\n\n"
                    + FactCfg.EmisorNombre + "\n" + FactCfg.EmisorRfc;
                string info = "PDF:" + (pd != null ? "si" : "NO") + "  XML:" + (xm != null ? "si" : "NO");
                bool ok = FactMail.Send(em, "", "Su factura " + det[8], body, pd, "Factura_" + det[8] + ".pdf", xm, "Factura_" + det[8] + ".xml");
                L(ok ? ("Correo reenviado a " + em + "   (adjuntos " + info + ")") : ("Fallo el envio: " + FactMail.LastError + "   (adjuntos " + info + ")"),
                  ok ? COK : CERR);
            }
            catch (Exception ex) { L("Error: " + ex.Message, CERR); }
        }

        /// <summary>
        /// Works only on "emitida" records and cancels by the service Id found in the payload r[9],
        /// not by the UUID.
        /// </summary>
        void Cancelar()
        {
            string[] r = Cur();
            if (r == null) { L("Seleccione un registro.", CWARN); return; }
            if (r[6] != "emitida") { L("Solo se pueden cancelar facturas 'emitida'. Estado actual: " + r[6], CWARN); return; }
            if (!FactCfg.Configured) { L("Configure Facturama (usuario/password) primero.", CERR); return; }
            // Cancela por el Id interno de Facturama (guardado en el Payload al emitir)
            string fid = FactPac.Pick(r[9], "Id");
            if (fid == "") { L("No se encontro el Id de Facturama en el registro (Payload).", CERR); return; }
            if (MessageBox.Show("Cancelar la factura UUID " + r[7] + " ?", "Cancelar factura", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            L("Cancelando (" + fid + ") ...", CINFO);
            string resp = FactPac.Cancel(fid, "02", "");
            // If the ID fails to parse, id stays 0 and that value is passed to SetResult.
            int id; int.TryParse(r[0], out id);
            // On success the record keeps its UUID and payload, but its state becomes "cancelada".
            // From then on Cancelar, VerArchivo and NotaCredito refuse the record, since all three
            // require "emitida". The cancel response itself is not stored.
            if (resp != null) { FacturaData.SetResult(id, "cancelada", r[7], r[9], "Cancelada " + FactPac.LastStatus); Load(); L("Cancelada OK (" + FactPac.LastStatus + ")", COK); }
            else { L("Fallo cancelar: " + FactPac.LastStatus, CERR); L("Respuesta: " + FactPac.LastBody, CERR); }
        }

        /// <summary>
        /// tipo arrives as "PDF" or "XML", and its lower-case form selects both the download kind
        /// and the file extension.
        /// </summary>
        void VerArchivo(string tipo)
        {
            string[] r = Cur();
            if (r == null) { L("Seleccione un registro.", CWARN); return; }
            if (!FactCfg.Configured) { L("Configure Facturama (usuario/password) primero.", CERR); return; }
            if (r[6] != "emitida")
            {
                L("Este registro NO fue emitido (estado: " + r[6] + "). No hay PDF/XML que ver.", CWARN);
                MessageBox.Show("Este registro no tiene PDF/XML.\n\nEstado: " + r[6] + "\n\nSolo las facturas con estado 'emitida' tienen PDF y XML.", "Sin PDF/XML", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            string uuid = r[7];
            if (uuid == "") { L("Sin UUID: la factura aun no fue emitida.", CWARN); return; }
            L("Descargando " + tipo + " (" + uuid + ") ...", CINFO);
            byte[] data = FacturaData.GetFile(uuid, tipo.ToLower());
            if (data == null) { L("Fallo " + tipo + ": " + FactPac.LastStatus, CERR); return; }
            string ext = tipo.ToLower() == "pdf" ? ".pdf" : ".xml";
            // The temp file name depends only on the UUID and the extension, so viewing the same
            // document again overwrites the earlier copy.
            string path = Path.Combine(Path.GetTempPath(), "CFDI_" + uuid + ext);
            // A failure to open the file through the shell is ignored. The saved path has already
            // been logged, so the user can open the file by hand.
            try { File.WriteAllBytes(path, data); L("Guardado: " + path, COK); try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); } catch { } }
            catch (Exception ex) { L("Error al guardar: " + ex.Message, CERR); }
        }

        /// <summary>
        /// A modal single-line prompt. Ask reads tb.Text while the form still exists inside the
        /// using block, and the form is disposed afterwards.
        /// </summary>
        sealed class FactPrompt : Form
        {
            TextBox tb;
            public static string Ask(string label, string title, string def)
            {
                using (FactPrompt f = new FactPrompt(label, title, def))
                    return f.ShowDialog() == DialogResult.OK ? f.tb.Text : null;
            }
            FactPrompt(string label, string title, string def)
            {
                Text = title; StartPosition = FormStartPosition.CenterParent;
                ClientSize = new Size(480, 150); FormBorderStyle = FormBorderStyle.FixedDialog;
                MinimizeBox = false; MaximizeBox = false; Font = new Font("Microsoft YaHei", 11f);
                Label l = new Label { Text = label }; l.SetBounds(14, 12, 452, 26); Controls.Add(l);
                tb = new TextBox { Text = def ?? "" }; tb.SetBounds(14, 42, 452, 28); Controls.Add(tb);
                Button bOk = new Button { Text = "Aceptar", BackColor = ZcbTheme.Primary, ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
                bOk.SetBounds(230, 88, 110, 34); bOk.Click += (s, e) => { DialogResult = DialogResult.OK; Close(); }; Controls.Add(bOk);
                Button bC = new Button { Text = "Cancelar" }; bC.SetBounds(350, 88, 116, 34);
                bC.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); }; Controls.Add(bC);
                // Escape counts as Cancel, so Ask returns null just as it does for the Cancelar
                // button or for closing the window.
                KeyPreview = true; KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; DialogResult = DialogResult.Cancel; Close(); } };
            }
        }

        DataGridView g;
        RichTextBox log;
        /// <summary>
        /// Starts as an empty list so that rows.Count is valid before the first Load.
        /// </summary>
        List<string[]> rows = new List<string[]>();
        // Tokens de color locales.
        static readonly Color COK = Color.FromArgb(30, 126, 70);
        static readonly Color CWARN = Color.FromArgb(200, 140, 0);
        static readonly Color CERR = Color.FromArgb(192, 57, 43);
        static readonly Color CINFO = Color.FromArgb(90, 100, 115);
    }
}
