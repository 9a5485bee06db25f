/*
 * Lists the tickets in a date range, lets the user tick which ones to include, and issues one
 * consolidated invoice for them through FactPac. Load reads the global-sale settings, fills the
 * grid with a row per ticket (the raw string array is kept in the row's Tag), and Sum recomputes
 * the footer total whenever a tick changes. Emitir takes either a typed amount, which becomes a
 * single concept, or the ticked, not yet invoiced tickets, which are expanded into their sale
 * lines. It then builds the request JSON by hand, sends it, logs the result per ticket or per
 * amount, archives the lot and reloads. Pressing Ctrl+X three times opens the limits window.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Text;
using System.Windows.Forms;

namespace FenlaLor
{
    // Venta Global / Facturacion por lote.
    internal class FacturaGlobalForm : Form
    {
        /// <summary>
        /// DateTime pickers for the start and end of the ticket range; the end date also supplies
        /// the month and year sent in GlobalInformation.
        /// </summary>
        private DateTimePicker dpA, dpB;
        private CheckBox ckPub;
        private ComboBox cbCli, cbPer, cbUso, cbReg, cbPago;
        private TextBox tbImporte;
        private CheckBox ckIva;
        private DataGridView g;
        private Label lblTot, lblMsg;

        /// <summary>
        /// State for the Ctrl+X gesture: the number of presses so far and the time of the last one,
        /// used to require three presses close together.
        /// </summary>
        private int _xCount = 0;
        private DateTime _xLast = DateTime.MinValue;

        /// <summary>
        /// Ticket arrays from VgData.FiltrarVer; index 0 is the ticket id, 1 to 4 fill the grid
        /// columns, and index 2 is the total without a dollar sign.
        /// </summary>
        private List<string[]> rows = new List<string[]>();
        /// <summary>
        /// Client arrays as returned by FacturaData.Clientes; Emitir reads index 1 as name, 2 as
        /// RFC and 7 as the receiver ZIP code.
        /// </summary>
        private List<string[]> clientes = new List<string[]>();

        public FacturaGlobalForm()
        {
            Text = "Venta Global / Facturacion por lote";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(1060, 700);
            Font = new Font("Microsoft YaHei", 10.5f);

            Label lbl = new Label();
            lbl.Text = "Venta Global  (consolida un rango de tickets en UNA factura)";
            lbl.Font = new Font("Microsoft YaHei", 13, FontStyle.Bold);
            lbl.ForeColor = ZcbTheme.Primary;
            lbl.SetBounds(0, 8, 1060, 30);
            lbl.TextAlign = ContentAlignment.MiddleCenter;
            Controls.Add(lbl);

            int y = 46;
            Label la = new Label();
            la.Text = "Desde:";
            la.SetBounds(16, y + 3, 60, 24);
            Controls.Add(la);
            dpA = new DateTimePicker();
            dpA.Format = DateTimePickerFormat.Custom;
            dpA.CustomFormat = "yyyy-MM-dd";
            dpA.SetBounds(78, y, 130, 26);
            Controls.Add(dpA);
            Label lb = new Label();
            lb.Text = "Hasta:";
            lb.SetBounds(220, y + 3, 60, 24);
            Controls.Add(lb);
            dpB = new DateTimePicker();
            dpB.Format = DateTimePickerFormat.Custom;
            dpB.CustomFormat = "yyyy-MM-dd";
            dpB.SetBounds(282, y, 130, 26);
            Controls.Add(dpB);
            Button b1 = new Button();
            b1.Text = "Consultar";
            b1.SetBounds(424, y - 2, 100, 30);
            // The lambda calls this form's private Load method, which reloads the grid from the
            // date pickers.
            b1.Click += delegate { Load(); };
            Controls.Add(b1);
            Button b2 = new Button();
            b2.Text = "Configuracion";
            b2.SetBounds(534, y - 2, 120, 30);
            b2.Font = new Font("Microsoft YaHei", 9.5f);
            b2.Click += delegate
            {
                // The configuration dialog opens only if FactGate.Master returns true; afterwards
                // the grid is reloaded so changed settings show up in the rules line.
                if (!FactGate.Master(this)) return;
                using (FacturaCfgForm f = new FacturaCfgForm()) f.ShowDialog(this);
                Load();
            };
            Controls.Add(b2);
            Button bLim = new Button();
            bLim.Text = "Archivo (Ctrl+Z)";
            bLim.SetBounds(664, y - 2, 160, 30);
            bLim.Font = new Font("Microsoft YaHei", 9.5f);
            bLim.Click += delegate
            {
                using (VentaGlobalArchivoForm f = new VentaGlobalArchivoForm()) f.ShowDialog(this);
            };
            Controls.Add(bLim);
            Button b3 = new Button();
            b3.Text = "EMITIR FACTURA";
            b3.SetBounds(834, y - 2, 210, 30);
            b3.Font = new Font("Microsoft YaHei", 9.5f, FontStyle.Bold);
            b3.BackColor = Color.FromArgb(200, 16, 46);
            b3.ForeColor = Color.White;
            b3.FlatStyle = FlatStyle.Flat;
            b3.Click += delegate { Emitir(); };
            Controls.Add(b3);

            y += 38;
            ckPub = new CheckBox();
            ckPub.Text = "Publico en general (RFC XAXX010101000, uso S01, regimen 616)";
            ckPub.SetBounds(16, y, 620, 26);
            ckPub.Checked = true;
            // The client list is usable only when the public-in-general option is off; Emitir
            // ignores the combo otherwise.
            ckPub.CheckedChanged += delegate { cbCli.Enabled = !ckPub.Checked; };
            Controls.Add(ckPub);

            cbCli = new ComboBox();
            cbCli.SetBounds(650, y, 380, 26);
            cbCli.DropDownStyle = ComboBoxStyle.DropDownList;
            cbCli.Enabled = false;
            Controls.Add(cbCli);

            y += 34;
            Label lp = new Label();
            lp.Text = "Periodicidad:";
            lp.SetBounds(16, y + 3, 90, 24);
            Controls.Add(lp);
            cbPer = new ComboBox();
            cbPer.SetBounds(110, y, 180, 26);
            cbPer.DropDownStyle = ComboBoxStyle.DropDownList;
            cbPer.Items.Add("01 - Diaria");
            cbPer.Items.Add("02 - Semanal");
            cbPer.Items.Add("03 - Quincenal");
            cbPer.Items.Add("04 - Mensual");
            cbPer.Items.Add("05 - Bimestral");
            // Index 3 is "04 - Mensual", so monthly periodicity is the default.
            cbPer.SelectedIndex = 3;
            Controls.Add(cbPer);
            Label lf = new Label();
            lf.Text = "Forma de pago:";
            lf.SetBounds(310, y + 3, 110, 24);
            Controls.Add(lf);
            cbPago = new ComboBox();
            cbPago.SetBounds(424, y, 200, 26);
            cbPago.DropDownStyle = ComboBoxStyle.DropDownList;
            FacturaData.FillCat(cbPago, FacturaData.PAGO);
            FacturaData.SelectCat(cbPago, "01");
            Controls.Add(cbPago);
            Label luso = new Label();
            luso.Text = "Uso:";
            luso.SetBounds(640, y + 3, 40, 24);
            Controls.Add(luso);
            cbUso = new ComboBox();
            cbUso.SetBounds(684, y, 140, 26);
            cbUso.DropDownStyle = ComboBoxStyle.DropDownList;
            FacturaData.FillCat(cbUso, FacturaData.USO);
            FacturaData.SelectCat(cbUso, "G03");
            Controls.Add(cbUso);
            Label lreg = new Label();
            lreg.Text = "Regimen:";
            lreg.SetBounds(836, y + 3, 70, 24);
            Controls.Add(lreg);
            cbReg = new ComboBox();
            cbReg.SetBounds(908, y, 130, 26);
            cbReg.DropDownStyle = ComboBoxStyle.DropDownList;
            FacturaData.FillCat(cbReg, FacturaData.REGIMEN);
            FacturaData.SelectCat(cbReg, "601");
            Controls.Add(cbReg);

            y += 36;
            Label lim = new Label();
            lim.Text = "Importe a facturar (opcional):";
            lim.AutoSize = true;
            lim.SetBounds(16, y + 4, 220, 24);
            Controls.Add(lim);
            tbImporte = new TextBox();
            tbImporte.SetBounds(230, y, 150, 26);
            Controls.Add(tbImporte);
            ckIva = new CheckBox();
            ckIva.Text = "El importe incluye IVA";
            ckIva.SetBounds(400, y + 2, 220, 24);
            ckIva.Checked = true;
            Controls.Add(ckIva);
            Label le = new Label();
            le.Text = "(vacio = suma los tickets marcados abajo)";
            le.AutoSize = true;
            le.SetBounds(630, y + 4, 320, 24);
            le.ForeColor = Color.FromArgb(90, 100, 115);
            Controls.Add(le);

            y += 36;
            g = new DataGridView();
            g.SetBounds(16, y, 1028, 340);
            g.AllowUserToAddRows = false;
            g.RowHeadersVisible = false;
            g.MultiSelect = false;
            g.AllowUserToResizeRows = false;
            g.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            g.RowTemplate.Height = 30;
            g.Columns.Add("tk", "Ticket"); g.Columns[0].Width = 180;
            g.Columns.Add("fec", "Fecha"); g.Columns[1].Width = 150;
            g.Columns.Add("tot", "Total"); g.Columns[2].Width = 120;
            g.Columns.Add("caj", "Cajero"); g.Columns[3].Width = 150;
            g.Columns.Add("st", "Factura"); g.Columns[4].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            g.Columns.Add(new DataGridViewCheckBoxColumn { Name = "ck", HeaderText = "Incluir", Width = 90 });
            for (int i = 0; i < 5; i++) g.Columns[i].ReadOnly = true;   // only Incluir can be ticked and unticked
            // Commits a checkbox edit at once, so CellValueChanged fires on the click and the
            // total updates without leaving the cell.
            g.CurrentCellDirtyStateChanged += delegate { if (g.IsCurrentCellDirty) g.CommitEdit(DataGridViewDataErrorContexts.Commit); };
            // Every value change re-sums the whole grid instead of adjusting the total by the
            // changed row.
            g.CellValueChanged += delegate { Sum(); };
            Controls.Add(g);

            y += 348;
            lblTot = new Label();
            lblTot.SetBounds(16, y, 500, 26);
            lblTot.Font = new Font("Microsoft YaHei", 11.5f, FontStyle.Bold);
            lblTot.ForeColor = Color.FromArgb(30, 126, 70);
            Controls.Add(lblTot);
            lblMsg = new Label();
            lblMsg.SetBounds(16, y + 42, 1028, 40);
            lblMsg.ForeColor = Color.FromArgb(90, 100, 115);
            Controls.Add(lblMsg);

            KeyPreview = true;
            KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; Close(); return; }

                // Ctrl+X tres veces seguidas abre la ventana de limites de la Venta Global.
                if (e.Control && e.KeyCode == Keys.X)
                {
                    e.SuppressKeyPress = true;
                    // A gap of more than three seconds since the previous Ctrl+X starts the count
                    // over, so the window opens only for three presses each within three seconds
                    // of the one before.
                    if ((DateTime.Now - _xLast).TotalSeconds > 3) _xCount = 0;
                    _xLast = DateTime.Now;
                    _xCount++;
                    if (_xCount >= 3)
                    {
                        // The count is cleared before opening so a fourth press starts a new
                        // sequence.
                        _xCount = 0;
                        AbrirLimites();
                    }
                }
            };

            Shown += delegate
            {
                // Both dates start at today, so the first load shows only today's tickets.
                dpA.Value = DateTime.Today;
                dpB.Value = DateTime.Today;
                // The client list is loaded once per showing with an empty filter argument; Emitir
                // indexes into this same list.
                clientes = FacturaData.Clientes("");
                cbCli.Items.Clear();
                // The placeholder item takes index 0, which is why Emitir subtracts one from
                // SelectedIndex.
                cbCli.Items.Add("(-- sin cliente --)");
                foreach (string[] c in clientes) cbCli.Items.Add(c[1] + " [" + c[2] + "]");
                cbCli.SelectedIndex = 0;
                // BeginInvoke queues the first load until after the Shown handler returns.
                BeginInvoke(new Action(Load));
            };
            Fit.Enable(this);
            g.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;   // grows sideways only, above lblTot and lblMsg
        }

        // Ctrl+X x3: abre la ventana de limites de la Venta Global.
        private void AbrirLimites()
        {
            // Opens the limits window modally, so the reload below runs only once it closes.
            using (VentaGlobalLimitsForm f = new VentaGlobalLimitsForm()) f.ShowDialog(this);
            Load(); // refresca el listado con lo que haya tocado
        }

        private void Load()
        {
            try
            {
                // Settings are reloaded first so the filter and the rules summary use current
                // values.
                VgCfg.Load();

                rows = VgData.FiltrarVer(dpA.Value, dpB.Value);

                // The grid is cleared and refilled from rows; each new row starts ticked and keeps
                // its source array in Tag for Emitir.
                g.Rows.Clear();
                foreach (string[] r in rows)
                    g.Rows[g.Rows.Add(new object[] { r[0], r[1], "$" + r[2], r[3], r[4], true })].Tag = r;

                // Sum runs explicitly here because the rows are added with their tick already set.
                Sum();

                // Summarises the active limits and warns when fewer tickets match than the
                // configured minimum; for example 3 matching tickets with a minimum of 5 adds the
                // warning.
                lblMsg.Text = "Reglas: max/ticket $" + VgCfg.MontoMax.ToString("0.##") +
                    " | min " + VgCfg.MinTickets + " | max " + VgCfg.MaxTickets +
                    " | " + (VgCfg.Habilitado ? "habilitado" : "DESHABILITADO") +
                    "  ->  " + rows.Count + " ticket(s) cumplen" +
                    (rows.Count < VgCfg.MinTickets ? "  (menos que el minimo!)" : "");
            }
            catch (Exception ex) { lblMsg.Text = "Error: " + ex.Message; }
        }

        private void Sum()
        {
            // Running total and count of tickets that would be invoiced in ticket mode.
            decimal tI = 0;
            int n = 0;

            for (int i = 0; i < g.Rows.Count; i++)
            {
                // A null tick value counts as included; only an explicit false skips the row.
                if (g.Rows[i].Cells[5].Value != null && !(bool)g.Rows[i].Cells[5].Value) continue; // desmarcado
                // Tickets whose status column reads "emitida" are left out because they are
                // already invoiced.
                if (g.Rows[i].Cells[4].Value != null && Convert.ToString(g.Rows[i].Cells[4].Value) == "emitida") continue; // ya facturado
                n++;
                decimal t;
                // The leading dollar sign added in Load is stripped before parsing; an unparseable
                // value adds zero.
                decimal.TryParse(Convert.ToString(g.Rows[i].Cells[2].Value).Replace("$", ""), NumberStyles.Any, CultureInfo.InvariantCulture, out t);
                tI += t;
            }

            lblTot.Text = "Tickets incluidos: " + n + "    Total: $" + tI.ToString("0.##");
        }

        private void Emitir()
        {
            // Nothing is sent until FactCfg.Configured is true.
            if (!FactCfg.Configured)
            {
                lblMsg.Text = "Configure Facturama (usuario/password) en Configuracion.";
                return;
            }

            // Tickets marcados + NO facturados todavia
            List<string[]> sel = new List<string[]>();
            // Uses the same inclusion rules as Sum, so the tickets sent match the count shown in
            // the footer.
            for (int i = 0; i < g.Rows.Count; i++)
            {
                if (g.Rows[i].Cells[5].Value != null && !(bool)g.Rows[i].Cells[5].Value) continue;
                if (Convert.ToString(g.Rows[i].Cells[4].Value) == "emitida") continue;
                sel.Add((string[])g.Rows[i].Tag);
            }

            decimal importe = 0;
            // An empty or unparseable amount leaves importe at zero, which selects ticket mode.
            decimal.TryParse(tbImporte.Text.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out importe);
            bool porImporte = (importe > 0);
            // Amount mode ignores the ticks; without an amount at least one ticket must be
            // selected.
            if (!porImporte && sel.Count == 0)
            {
                lblMsg.Text = "Escriba un importe, o marque los tickets a incluir.";
                return;
            }

            bool pub = ckPub.Checked;
            string rfc, nombre, uso, regimen, dom;
            if (pub)
            {
                // Public-in-general receiver: fixed RFC, name, use and regime, with the issuer's
                // ZIP as the receiver's tax ZIP.
                rfc = "XAXX010101000";
                nombre = "PUBLICO EN GENERAL";
                uso = "S01";
                regimen = "616";
                dom = FactCfg.EmisorCp;
            }
            else
            {
                // Shifts past the placeholder item; choosing the placeholder gives -1 and stops
                // with a message.
                int ix = cbCli.SelectedIndex - 1;
                if (ix < 0 || ix >= clientes.Count) { lblMsg.Text = "Seleccione un cliente."; return; }
                rfc = clientes[ix][2];
                nombre = (clientes[ix][1] ?? "").ToUpper();
                uso = FacturaData.CatCode(cbUso);
                regimen = FacturaData.CatCode(cbReg);
                dom = clientes[ix][7];
            }

            // The user must confirm before anything is built or sent; any answer other than Yes
            // returns.
            if (MessageBox.Show("Emitir UNA factura global (" + (porImporte ? "importe $" + importe.ToString("0.##") : (sel.Count + " tickets")) + ") ?", "Venta Global", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;

            double tasa = FactCfg.Tasa;
            StringBuilder sb = new StringBuilder();

            if (porImporte)
            {
                // With a rate of 0.16 and IVA included, 116 gives sub = round(116 / 1.16, 2) =
                // 100.00 and iva = 16.00; without IVA included, 116 becomes the subtotal and iva =
                // round(116 * 0.16, 2) = 18.56.
                decimal sub = ckIva.Checked ? Math.Round(importe / (decimal)(1.0 + tasa), 2) : importe;
                decimal iva = ckIva.Checked ? (importe - sub) : Math.Round(importe * (decimal)tasa, 2);

                // Amount mode sends a single concept with quantity 1 and a fixed product code, so
                // UnitPrice and Subtotal are the same net value.
                sb.Append("{\"ProductCode\":\"01010101\",\"IdentificationNumber\":\"1\",\"Description\":\"Venta global al publico en general\"")
                    .Append(",\"TaxObject\":\"02\",\"Unit\":" + FactPac.J(FactCfg.Uni) + ",\"UnitCode\":" + FactPac.J(FactCfg.Cu) + ",\"Quantity\":\"1\"")
                    .Append(",\"UnitPrice\":").Append(sub.ToString(CultureInfo.InvariantCulture))
                    .Append(",\"Subtotal\":").Append(sub.ToString(CultureInfo.InvariantCulture))
                    .Append(",\"Taxes\":[{\"Name\":\"IVA\",\"Rate\":").Append(tasa.ToString(CultureInfo.InvariantCulture))
                    .Append(",\"Total\":").Append(iva.ToString(CultureInfo.InvariantCulture))
                    .Append(",\"Base\":").Append(sub.ToString(CultureInfo.InvariantCulture))
                    .Append(",\"IsRetention\":false}],\"Total\":").Append((sub + iva).ToString(CultureInfo.InvariantCulture)).Append("}");
            }
            else
            {
                foreach (string[] r in sel)
                {
                    // Lineas reales del ticket (cantidad, precio SIN IVA, producto).
                    foreach (string[] li in FacturaData.TicketLineas(r[0]))
                    {
                        decimal qq, tt;
                        decimal.TryParse(li[1], NumberStyles.Any, CultureInfo.InvariantCulture, out qq);
                        decimal.TryParse(li[3], NumberStyles.Any, CultureInfo.InvariantCulture, out tt);
                        // Lines with zero, negative or unparseable quantity are skipped.
                        if (qq <= 0) continue;
                        // Net is rounded first and the tax is the remainder, so net plus tax
                        // equals the line total exactly; with 0.16, a line of 58 for 3 units gives
                        // net 50.00, tax 8.00 and unit price round(50 / 3, 6) = 16.666667.
                        decimal net = Math.Round(tt / (decimal)(1.0 + tasa), 2);
                        decimal tv = tt - net;
                        decimal up = Math.Round(net / qq, 6);
                        // Items are joined with commas inside the Items array added later.
                        if (sb.Length > 0) sb.Append(",");
                        sb.Append("{\"ProductCode\":" + FactPac.J(FactCfg.Cps) + ",\"IdentificationNumber\":\"1\",\"Description\":")
                            .Append(FactPac.J(FactPac.SafeDesc(li[0])))
                            .Append(",\"TaxObject\":\"02\",\"Unit\":" + FactPac.J(FactCfg.Uni) + ",\"UnitCode\":" + FactPac.J(FactCfg.Cu) + ",\"Quantity\":").Append(qq.ToString(CultureInfo.InvariantCulture))
                            .Append(",\"UnitPrice\":").Append(up.ToString(CultureInfo.InvariantCulture))
                            .Append(",\"Subtotal\":").Append(net.ToString(CultureInfo.InvariantCulture))
                            .Append(",\"Taxes\":[{\"Name\":\"IVA\",\"Rate\":").Append(tasa.ToString(CultureInfo.InvariantCulture))
                            .Append(",\"Total\":").Append(tv.ToString(CultureInfo.InvariantCulture))
                            .Append(",\"Base\":").Append(net.ToString(CultureInfo.InvariantCulture))
                            .Append(",\"IsRetention\":false}],\"Total\":").Append(tt.ToString(CultureInfo.InvariantCulture)).Append("}");
                    }
                }
            }

            // The expedition ZIP is the issuer's configured ZIP, falling back to the receiver's
            // when that setting is empty.
            string dom2 = FactCfg.EmisorCp;
            if (dom2 == "") dom2 = dom;
            // The request is assembled by string concatenation; values go through FactPac.J and
            // numbers use invariant culture so the decimal point is always a dot.
            string json = "{\"NameId\":\"1\"" +
                (FactCfg.Serie == "" ? "" : ",\"Serie\":" + FactPac.J(FactCfg.Serie)) +
                ",\"Folio\":" + FactPac.J(DateTime.Now.ToString("yyMMddHHmm")) + ",\"Date\":" + FactPac.J(DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss")) +
                ",\"FormaPago\":" + FactPac.J(FacturaData.CatCode(cbPago)) + ",\"MetodoPago\":\"PUE\",\"Moneda\":\"MXN\",\"Exportacion\":\"01\",\"TipoComprobante\":\"I\",\"CfdiType\":\"I\",\"LugarExpedicion\":" + FactPac.J(dom2) + ",\"ExpeditionPlace\":" + FactPac.J(dom2) + ",\"PaymentForm\":" + FactPac.J(FacturaData.CatCode(cbPago)) + ",\"PaymentMethod\":\"PUE\",\"Currency\":\"MXN\""
                + (pub ? ",\"GlobalInformation\":{\"Periodicity\":" + FactPac.J(CodeOf(cbPer)) + ",\"Months\":" + FactPac.J(dpB.Value.ToString("MM")) + ",\"Year\":" + FactPac.J("" + dpB.Value.Year) + "}" : "")
                + ",\"Issuer\":{\"Rfc\":" + FactPac.J(FactCfg.EmisorRfc) + ",\"Name\":" + FactPac.J((FactCfg.EmisorNombre ?? "").ToUpper()) + ",\"FiscalRegime\":" + FactPac.J(FactCfg.EmisorRegimen)
                + "},\"Receiver\":{\"Rfc\":" + FactPac.J(rfc) + ",\"Name\":" + FactPac.J((nombre ?? "").ToUpper()) + ",\"CfdiUse\":" + FactPac.J(uso) + ",\"FiscalRegime\":" + FactPac.J(regimen) + ",\"TaxZipCode\":" + FactPac.J(dom) + "}"
                + ",\"Items\":[" + sb.ToString() + "]}";

            // In amount mode sel.Count still reflects the ticked tickets even though they are not
            // sent as items.
            lblMsg.Text = "Enviando factura global (" + sel.Count + " tickets) ...";
            // A null response means the call failed; LastStatus and LastBody then describe the
            // error.
            string resp = FactPac.Create(json);
            if (resp != null)
            {
                string uuid = FactPac.Pick(resp, "Uuid");
                if (porImporte)
                {
                    // Amount mode logs one record under a "GLOBAL-" plus timestamp key, carrying
                    // the typed amount and status "emitida".
                    int logId = FacturaData.LogFactura("GLOBAL-" + DateTime.Now.ToString("yyMMddHHmm"), Program.AdminId, Program.AdminName, 0, nombre, rfc, uso, regimen, FacturaData.CatCode(cbPago), "", dom, importe, "emitida", "Venta Global importe manual");
                    FacturaData.SetResult(logId, "emitida", uuid, resp, "Venta Global importe");
                }
                else
                {
                    // Cada ticket del lote queda registrado como "global".
                    foreach (string[] r in sel)
                    {
                        // Ticket mode logs each ticket with amount 0 and status "global", all
                        // sharing the same UUID and response.
                        int logId = FacturaData.LogFactura(r[0], Program.AdminId, Program.AdminName, 0, nombre, rfc, uso, regimen, FacturaData.CatCode(cbPago), "", dom, 0, "global", "Venta Global (lote)");
                        FacturaData.SetResult(logId, "global", uuid, resp, "Venta Global lote");
                    }

                    // Archivo de lo facturado con el total de los tickets y su IVA.
                    decimal tTot = 0;
                    // The archive total is summed from the ticket totals, with an unparseable
                    // total counting as zero.
                    foreach (string[] r in sel) { decimal tt; decimal.TryParse(r[2], NumberStyles.Any, CultureInfo.InvariantCulture, out tt); tTot += tt; }
                    // IVA is derived the same way as per line; with 0.16, 232 gives 232 -
                    // round(232 / 1.16, 2) = 32.00.
                    decimal tIva = tTot - Math.Round(tTot / (decimal)(1.0 + tasa), 2);
                    // An archive failure is only reported; the invoice and the per-ticket log
                    // entries are already written at this point.
                    try { VgData.Archivar(uuid, tTot, tIva, sel); }
                    catch (Exception ex) { MessageBox.Show("Archivo de la venta global incompleto: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error); }
                }

                lblMsg.Text = "Factura global emitida. UUID=" + uuid;
                MessageBox.Show("Factura global emitida.\n\nTickets: " + sel.Count + "\nUUID: " + uuid, "OK", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Reloading refreshes the grid so invoiced tickets show their new status.
                Load();
            }
            else
            {
                lblMsg.Text = "Fallo: " + FactPac.LastStatus;
                MessageBox.Show("El PAC rechazo la factura global.\n\n" + FactPac.LastStatus + "\n\n" + FactPac.LastBody, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private static string CodeOf(ComboBox cb)
        {
            // Takes the code before " - ", so "04 - Mensual" gives "04"; with no separator or no
            // selection the result is "04".
            string s = Convert.ToString(cb.SelectedItem);  // "04 - Mensual"
            int i = s.IndexOf(" - ");
            return i > 0 ? s.Substring(0, i) : "04";
        }
    }
}
