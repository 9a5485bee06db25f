/*
 * Issues CFDI 4.0 invoices from point-of-sale tickets and keeps the cashier's log on screen. The
 * left grid holds either today's recent tickets or a search result, and highlighting a row
 * previews its lines with VAT split out and preselects the payment form. The receiver fields on
 * the right are filled from a saved client, a QR self-service request or by hand. Emitir refuses
 * tickets already invoiced, validates the receiver, records a pending invoice, posts the JSON to
 * the PAC when one is configured and stores the outcome. EmitirCustom does the same for a typed
 * amount, split into several invoices when it exceeds a cap. A five-second timer polls for QR
 * requests and runs Emitir on them without dialogs, using the same fields (selCliente, tickets,
 * tbDoc) that manual use changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Text;
using System.Windows.Forms;

namespace FenlaLor {

    internal class FacturaForm : Form {
        private DataGridView gTk;
        private DataGridView gLn;
        private ComboBox cbUso;
        private ComboBox cbReg;
        private ComboBox cbPago;
        private ComboBox cbTipo;
        private ComboBox cbExport;
        private ComboBox cbMoneda;
        private DataGridView dgCli;
        private TextBox tbBusca;
        private TextBox tbNombre;
        private TextBox tbRfc;
        private TextBox tbEmail;
        private TextBox tbEmail2;
        private TextBox tbCp;
        private TextBox tbDoc;
        private TextBox tbTkBusca;
        private RichTextBox rtbLog;
        private Label lblMsg;
        private Label lblTotal;
        private Label lblFolios;
        /// <summary>
        /// ID of the saved client whose data fills the receiver fields; 0 means new or manual.
        /// Emitir and EmitirCustom save the fields as a new client when it is 0 or below and keep
        /// the returned ID.
        /// </summary>
        private int selCliente;
        private Timer _qrAutoTimer;
        /// <summary>
        /// Set while QrAutoTick is filling fields and issuing, so a tick that arrives before that
        /// run ends returns at once instead of starting a second issue.
        /// </summary>
        private bool _qrBusy;
        /// <summary>
        /// Entry i backs grid row i: [0] ticket number, [1] time, [2] total, [3] cashier, [4]
        /// payment, [5] invoice state. CurDoc relies on this alignment.
        /// </summary>
        private List<string[]> tickets = new List<string[]>();
        /// <summary>
        /// Entry i backs dgCli row i+1, because row 0 is the "nuevo / manual" placeholder: [0] ID,
        /// [1] name, [2] RFC, [3] use, [4] regime, [5] e-mail, [6] second e-mail, [7] postal code.
        /// </summary>
        private List<string[]> clientes = new List<string[]>();
        /// <summary>
        /// Ticket of the last QR request taken, so a request repeating that ticket on a later tick
        /// is skipped rather than issued again.
        /// </summary>
        private string _qrLast = "";

        /// <summary>
        /// Log colours for success, warning, error and information messages, in that order.
        /// </summary>
        private static readonly Color COK = Color.FromArgb(30, 126, 70);
        private static readonly Color CWARN = Color.FromArgb(200, 140, 0);
        private static readonly Color CERR = Color.FromArgb(192, 57, 43);
        private static readonly Color CINFO = Color.FromArgb(90, 100, 115);
        /// <summary>
        /// Static, so one sequence is shared by every instance of this form in the process; 0 until
        /// FacFolio seeds it.
        /// </summary>
        private static int _folioSeq = 0;

        /// <summary>
        /// Lays out every control with fixed coordinates; reading tickets, clients and folios is
        /// deferred to the Shown handler.
        /// </summary>
        public FacturaForm() {
            this.Text = "Facturacion CFDI 4.0";
            this.StartPosition = FormStartPosition.CenterParent;
            this.ClientSize = new Size(1220, 760);
            this.MinimumSize = new Size(1080, 700);
            this.Font = new Font("Microsoft YaHei", 10.5f);
            this.MinimizeBox = true;
            this.MaximizeBox = true;
            WinGeom.ApplyGeom("win_factura", this);
            try {
                Rectangle area = Screen.PrimaryScreen.WorkingArea;
                // The window is lifted so its bottom sits 150 px above the working area's bottom.
                // With a working area from 0 to 1040 and height 760: limite 890, Top 130. With 0
                // to 728: arriba would be -182, so it is pinned at 4 and the height shrinks to
                // 574.
                int limite = area.Bottom - 150;
                int arriba = limite - this.Height;
                if (arriba < area.Top + 4) {
                    arriba = area.Top + 4;
                    this.Height = limite - arriba;
                }
                this.Top = arriba;
            } catch { }

            Label lblTitulo = new Label();
            lblTitulo.Text = "Facturacion CFDI 4.0";
            lblTitulo.Font = new Font("Microsoft YaHei", 15f, FontStyle.Bold);
            lblTitulo.ForeColor = ZcbTheme.Primary;
            lblTitulo.SetBounds(0, 6, 1220, 32);
            lblTitulo.TextAlign = ContentAlignment.MiddleCenter;
            this.Controls.Add(lblTitulo);

            lblFolios = new Label();
            lblFolios.Text = "Folios disponibles: --";
            lblFolios.SetBounds(10, 8, 320, 26);
            lblFolios.Font = new Font("Microsoft YaHei", 11f, FontStyle.Bold);
            lblFolios.ForeColor = CWARN;
            this.Controls.Add(lblFolios);

            // Panel izquierdo: tickets y vista previa
            Panel pnlTickets = new Panel();
            pnlTickets.SetBounds(10, 44, 620, 706);
            pnlTickets.BorderStyle = BorderStyle.FixedSingle;
            this.Controls.Add(pnlTickets);

            Label lblTickets = new Label();
            lblTickets.Text = "Tickets (max. 20)";
            lblTickets.Font = new Font("Microsoft YaHei", 10.5f, FontStyle.Bold);
            lblTickets.SetBounds(8, 6, 140, 24);
            pnlTickets.Controls.Add(lblTickets);

            Label lblNo = new Label();
            lblNo.Text = "No.:";
            lblNo.SetBounds(150, 6, 34, 24);
            pnlTickets.Controls.Add(lblNo);

            tbTkBusca = new TextBox();
            tbTkBusca.SetBounds(186, 4, 150, 26);
            // Enter runs the search; SuppressKeyPress keeps the key from reaching the text box.
            tbTkBusca.KeyDown += (s, e) => {
                if (e.KeyCode == Keys.Enter) {
                    e.SuppressKeyPress = true;
                    LoadTickets();
                }
            };
            pnlTickets.Controls.Add(tbTkBusca);

            Button btnBuscarTk = new Button();
            btnBuscarTk.Text = "Buscar";
            btnBuscarTk.SetBounds(340, 4, 75, 28);
            btnBuscarTk.Font = new Font("Microsoft YaHei", 9.5f);
            btnBuscarTk.Click += (s, e) => LoadTickets();
            pnlTickets.Controls.Add(btnBuscarTk);

            Button btnActualizar = new Button();
            btnActualizar.Text = "Actualizar (F5)";
            btnActualizar.SetBounds(420, 4, 192, 28);
            btnActualizar.Font = new Font("Microsoft YaHei", 9.5f);
            // Clearing the search text makes LoadTickets fall back to today's recent tickets.
            btnActualizar.Click += (s, e) => {
                tbTkBusca.Text = "";
                LoadTickets();
            };
            pnlTickets.Controls.Add(btnActualizar);

            gTk = new DataGridView();
            gTk.SetBounds(6, 36, 606, 300);
            StyleGrid(gTk);
            gTk.Columns.Add("doc", "Ticket");
            gTk.Columns[0].Width = 165;
            gTk.Columns.Add("hora", "Hora");
            gTk.Columns[1].Width = 70;
            gTk.Columns.Add("tot", "Total");
            gTk.Columns[2].Width = 90;
            gTk.Columns.Add("caj", "Cajero");
            gTk.Columns[3].Width = 100;
            gTk.Columns.Add("pago", "Pago");
            gTk.Columns[4].Width = 80;
            gTk.Columns.Add("st", "Factura");
            gTk.Columns[5].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            // A row index doubles as a tickets index, so the rows keep their loaded order.
            foreach (DataGridViewColumn col in gTk.Columns) col.SortMode = DataGridViewColumnSortMode.NotSortable;
            gTk.Columns[0].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            gTk.Columns[0].DefaultCellStyle.ForeColor = ZcbTheme.Primary;
            gTk.Columns[0].DefaultCellStyle.Font = new Font("Microsoft YaHei", 10.5f, FontStyle.Bold);
            // Double-click fixes the ticket in tbDoc and shows its lines; header clicks come with
            // RowIndex -1 and are ignored.
            gTk.CellDoubleClick += (s, e) => {
                if (e.RowIndex >= 0) {
                    PickTicket();
                }
            };
            // Fires on every highlight change, including while LoadTickets refills the grid, so
            // the preview and the payment form follow whichever row is current.
            gTk.SelectionChanged += (s, e) => ShowTicket();
            pnlTickets.Controls.Add(gTk);

            Label lblVista = new Label();
            lblVista.Text = "Vista previa de articulos (para verificar ticket)";
            lblVista.Font = new Font("Microsoft YaHei", 10.5f, FontStyle.Bold);
            lblVista.SetBounds(8, 342, 500, 22);
            pnlTickets.Controls.Add(lblVista);

            // Preview only; every value shown is worked out in ShowLines from the ticket lines and
            // the configured VAT rate.
            gLn = new DataGridView();
            gLn.SetBounds(6, 368, 606, 296);
            StyleGrid(gLn);
            gLn.Columns.Add("n", "Articulo");
            gLn.Columns[0].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            gLn.Columns.Add("c", "Cant.");
            gLn.Columns[1].Width = 65;
            gLn.Columns.Add("p", "Precio c/IVA");
            gLn.Columns[2].Width = 85;
            gLn.Columns.Add("i", "Importe c/IVA");
            gLn.Columns[3].Width = 95;
            gLn.Columns.Add("s", "Precio sin IVA");
            gLn.Columns[4].Width = 100;
            gLn.Columns.Add("iv", "IVA");
            gLn.Columns[5].Width = 75;
            gLn.Columns[0].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            pnlTickets.Controls.Add(gLn);

            lblTotal = new Label();
            lblTotal.Text = "Ticket: --   Subtotal/Total: --";
            lblTotal.SetBounds(8, 670, 606, 26);
            lblTotal.Font = new Font("Microsoft YaHei", 11f, FontStyle.Bold);
            lblTotal.ForeColor = COK;
            pnlTickets.Controls.Add(lblTotal);

            // Panel derecho: datos del receptor y comprobante
            Panel pnlCliente = new Panel();
            // The height is capped by the window's client height so that on a small window the
            // panel scrolls instead of cutting off its lower controls.
            pnlCliente.SetBounds(640, 44, 570, Math.Min(706, this.ClientSize.Height - 50));
            pnlCliente.BorderStyle = BorderStyle.FixedSingle;
            pnlCliente.AutoScroll = true;   // EMITIR and the Bitacora below the fields stay reachable on a short screen
            this.Controls.Add(pnlCliente);

            Label lblDatos = new Label();
            lblDatos.Text = "Datos fiscales del receptor   (Nombre y RFC en MAYUSCULAS)";
            lblDatos.Font = new Font("Microsoft YaHei", 11f, FontStyle.Bold);
            lblDatos.SetBounds(8, 6, 400, 24);
            pnlCliente.Controls.Add(lblDatos);

            // Running vertical position for the right panel; each row of controls moves it down,
            // and AddField moves it by 34.
            int y = 36;
            Label lblBuscar = new Label();
            lblBuscar.Text = "Buscar (Nombre/RFC)";
            lblBuscar.SetBounds(8, y + 4, 140, 24);
            pnlCliente.Controls.Add(lblBuscar);

            tbBusca = new TextBox();
            tbBusca.SetBounds(150, y, 200, 26);
            pnlCliente.Controls.Add(tbBusca);

            Button btnBuscarCli = new Button();
            btnBuscarCli.Text = "Buscar";
            btnBuscarCli.SetBounds(354, y, 96, 26);
            btnBuscarCli.Font = new Font("Microsoft YaHei", 9.5f);
            btnBuscarCli.Click += (s, e) => LoadClientes(tbBusca.Text);
            pnlCliente.Controls.Add(btnBuscarCli);
            tbBusca.KeyDown += (s, e) => {
                if (e.KeyCode == Keys.Enter) {
                    e.SuppressKeyPress = true;
                    LoadClientes(tbBusca.Text);
                }
            };
            y += 36;

            Label lblCliente = new Label();
            lblCliente.Text = "Cliente guardado";
            lblCliente.SetBounds(8, y + 4, 140, 24);
            pnlCliente.Controls.Add(lblCliente);

            // Row 0 is always the manual placeholder added by LoadClientes, and row n shows
            // clientes[n-1].
            dgCli = new DataGridView();
            dgCli.SetBounds(150, y, 410, 92);
            dgCli.AllowUserToAddRows = false;
            dgCli.AllowUserToDeleteRows = false;
            dgCli.AllowUserToResizeRows = false;
            dgCli.RowHeadersVisible = false;
            dgCli.MultiSelect = false;
            dgCli.ReadOnly = true;
            dgCli.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            dgCli.BackgroundColor = Color.White;
            dgCli.BorderStyle = BorderStyle.FixedSingle;
            dgCli.Font = new Font("Microsoft YaHei", 9f);
            dgCli.ColumnHeadersVisible = false;
            dgCli.Columns.Add("n", "Cliente");
            dgCli.Columns[0].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            dgCli.Columns.Add("r", "RFC");
            dgCli.Columns[1].Width = 112;
            DataGridViewButtonColumn colBorrar = new DataGridViewButtonColumn();
            colBorrar.Name = "x";
            colBorrar.Text = "Borrar";
            colBorrar.UseColumnTextForButtonValue = true;
            colBorrar.Width = 62;
            colBorrar.FlatStyle = FlatStyle.Flat;
            dgCli.Columns.Add(colBorrar);
            // Only a click on the "x" button column deletes; header clicks carry a negative index
            // and return.
            dgCli.CellContentClick += (s, e) => {
                if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
                if (dgCli.Columns[e.ColumnIndex].Name == "x") {
                    BorrarFilaCliente(e.RowIndex);
                }
            };
            // Picking a row copies that client into the fields; picking the placeholder only
            // resets selCliente to 0 and leaves the fields as they are.
            dgCli.SelectionChanged += (s, e) => PickCliente();
            pnlCliente.Controls.Add(dgCli);
            y += 98;

            tbNombre = AddField(pnlCliente, "Nombre / Razon Social  *", ref y);
            tbRfc = AddField(pnlCliente, "RFC  *", ref y);
            tbCp = AddField(pnlCliente, "Codigo Postal (C.P.)  *", ref y);

            Label lblReg = new Label();
            lblReg.Text = "Regimen fiscal (receptor)  *";
            lblReg.SetBounds(8, y + 4, 150, 24);
            pnlCliente.Controls.Add(lblReg);
            cbReg = new ComboBox();
            cbReg.SetBounds(160, y, 400, 26);
            cbReg.DropDownStyle = ComboBoxStyle.DropDownList;
            FacturaData.FillCat(cbReg, FacturaData.REGIMEN);
            pnlCliente.Controls.Add(cbReg);
            cbReg.DropDownWidth = 640;
            // The last regime, use and payment codes are restored from settings, with "601", "G03"
            // and "01" when none is stored; GuardarDefaults writes them back.
            FacturaData.SelectCat(cbReg, FactCfg.Get("fac_last_reg", "601"));
            y += 36;

            Label lblUso = new Label();
            lblUso.Text = "Uso de CFDI  *";
            lblUso.SetBounds(8, y + 4, 150, 24);
            pnlCliente.Controls.Add(lblUso);
            cbUso = new ComboBox();
            cbUso.SetBounds(160, y, 400, 26);
            cbUso.DropDownStyle = ComboBoxStyle.DropDownList;
            FacturaData.FillCat(cbUso, FacturaData.USO);
            pnlCliente.Controls.Add(cbUso);
            cbUso.DropDownWidth = 640;
            FacturaData.SelectCat(cbUso, FactCfg.Get("fac_last_uso", "G03"));
            y += 36;

            tbEmail = AddField(pnlCliente, "E-Mail  *", ref y);
            tbEmail2 = AddField(pnlCliente, "E-Mail opcional No.2", ref y);

            Label lblParam = new Label();
            lblParam.Text = "Parametros del comprobante";
            lblParam.Font = new Font("Microsoft YaHei", 11f, FontStyle.Bold);
            lblParam.SetBounds(8, y, 400, 24);
            pnlCliente.Controls.Add(lblParam);
            y += 28;

            Label lblTipo = new Label();
            lblTipo.Text = "Tipo de comprobante";
            lblTipo.SetBounds(8, y + 4, 150, 24);
            pnlCliente.Controls.Add(lblTipo);
            cbTipo = new ComboBox();
            cbTipo.SetBounds(160, y, 400, 26);
            cbTipo.DropDownStyle = ComboBoxStyle.DropDownList;
            FacturaData.FillCat(cbTipo, FacturaData.TIPOCOMP);
            pnlCliente.Controls.Add(cbTipo);
            y += 34;

            Label lblExport = new Label();
            lblExport.Text = "Exportacion";
            lblExport.SetBounds(8, y + 4, 150, 24);
            pnlCliente.Controls.Add(lblExport);
            cbExport = new ComboBox();
            cbExport.SetBounds(160, y, 190, 26);
            cbExport.DropDownStyle = ComboBoxStyle.DropDownList;
            FacturaData.FillCat(cbExport, FacturaData.EXPORT);
            pnlCliente.Controls.Add(cbExport);

            Label lblMoneda = new Label();
            lblMoneda.Text = "Moneda";
            lblMoneda.SetBounds(362, y + 4, 70, 24);
            pnlCliente.Controls.Add(lblMoneda);
            cbMoneda = new ComboBox();
            cbMoneda.SetBounds(430, y, 130, 26);
            cbMoneda.DropDownStyle = ComboBoxStyle.DropDownList;
            FacturaData.FillCat(cbMoneda, FacturaData.MONEDA);
            pnlCliente.Controls.Add(cbMoneda);
            y += 34;

            Label lblPago = new Label();
            lblPago.Text = "Forma de pago";
            lblPago.SetBounds(8, y + 4, 150, 24);
            pnlCliente.Controls.Add(lblPago);
            cbPago = new ComboBox();
            cbPago.SetBounds(160, y, 400, 26);
            cbPago.DropDownStyle = ComboBoxStyle.DropDownList;
            FacturaData.FillCat(cbPago, FacturaData.PAGO);
            pnlCliente.Controls.Add(cbPago);
            cbPago.DropDownWidth = 520;
            FacturaData.SelectCat(cbPago, FactCfg.Get("fac_last_pago", "01"));
            y += 36;

            Button btnNuevo = new Button();
            btnNuevo.Text = "Nuevo";
            btnNuevo.SetBounds(8, y, 128, 32);
            btnNuevo.Font = new Font("Microsoft YaHei", 9.5f);
            btnNuevo.Click += (s, e) => NuevoCliente();
            pnlCliente.Controls.Add(btnNuevo);

            Button btnEditar = new Button();
            btnEditar.Text = "Editar";
            btnEditar.SetBounds(142, y, 128, 32);
            btnEditar.Font = new Font("Microsoft YaHei", 9.5f);
            btnEditar.Click += (s, e) => EditarCliente();
            pnlCliente.Controls.Add(btnEditar);

            Button btnLibro = new Button();
            btnLibro.Text = "Libro";
            btnLibro.SetBounds(276, y, 128, 32);
            btnLibro.Font = new Font("Microsoft YaHei", 9.5f);
            btnLibro.Click += (s, e) => {
                using (FacturaLedgerForm dlg = new FacturaLedgerForm()) {
                    dlg.ShowDialog(this);
                }
            };
            pnlCliente.Controls.Add(btnLibro);

            Button btnConfig = new Button();
            btnConfig.Text = "Configuracion";
            btnConfig.SetBounds(410, y, 160, 32);
            btnConfig.Font = new Font("Microsoft YaHei", 9.5f);
            btnConfig.BackColor = Color.FromArgb(55, 71, 79);
            btnConfig.ForeColor = Color.White;
            btnConfig.FlatStyle = FlatStyle.Flat;
            btnConfig.Click += (s, e) => {
                // Configuration needs the FactGate.Master check; the folio label is re-read
                // afterwards because the dialog may have changed the stored value.
                if (!FactGate.Master(this)) return;
                using (FacturaCfgForm dlg = new FacturaCfgForm()) {
                    dlg.ShowDialog(this);
                }
                LoadFolios();
            };
            pnlCliente.Controls.Add(btnConfig);
            y += 40;

            Button btnQr = new Button();
            btnQr.Text = "Autoservicio QR";
            btnQr.SetBounds(8, y, 128, 32);
            btnQr.Font = new Font("Microsoft YaHei", 9.5f);
            btnQr.Click += (s, e) => AbrirQr();
            pnlCliente.Controls.Add(btnQr);

            Button btnReporte = new Button();
            btnReporte.Text = "Reporte";
            btnReporte.SetBounds(142, y, 128, 32);
            btnReporte.Font = new Font("Microsoft YaHei", 9.5f);
            btnReporte.Click += (s, e) => {
                using (FacturaReportForm dlg = new FacturaReportForm()) {
                    dlg.ShowDialog(this);
                }
            };
            pnlCliente.Controls.Add(btnReporte);

            Button btnArchivoVg = new Button();
            btnArchivoVg.Text = "Archivo VG";
            btnArchivoVg.SetBounds(276, y, 128, 32);
            btnArchivoVg.Font = new Font("Microsoft YaHei", 9.5f);
            btnArchivoVg.Click += (s, e) => {
                if (!FactGate.Master(this)) return;
                using (VentaGlobalArchivoForm dlg = new VentaGlobalArchivoForm()) {
                    dlg.ShowDialog(this);
                }
            };
            pnlCliente.Controls.Add(btnArchivoVg);

            Button btnCsd = new Button();
            btnCsd.Text = "Certificado CSD";
            btnCsd.Visible = false;
            btnCsd.Enabled = false;
            btnCsd.SetBounds(410, y, 160, 32);
            btnCsd.Font = new Font("Microsoft YaHei", 9.5f);
            btnCsd.Click += (s, e) => {
                using (FacturaCsdForm dlg = new FacturaCsdForm()) {
                    dlg.ShowDialog(this);
                }
            };
            pnlCliente.Controls.Add(btnCsd);
            y += 40;

            // Never placed on a panel: it only carries the ticket fixed by a double-click or a QR
            // request. Emitir falls back to it when no grid row is current, and QrAutoTick uses a
            // non-empty value as a sign that the cashier is working on a ticket.
            tbDoc = new TextBox();

            Button btnEmitir = new Button();
            btnEmitir.Text = "EMITIR FACTURA";
            btnEmitir.SetBounds(8, y, 400, 44);
            btnEmitir.Font = new Font("Microsoft YaHei", 12f, FontStyle.Bold);
            btnEmitir.BackColor = Color.FromArgb(200, 16, 46);
            btnEmitir.ForeColor = Color.White;
            btnEmitir.FlatStyle = FlatStyle.Flat;
            // Manual issue: false lets Emitir show its message boxes.
            btnEmitir.Click += (s, e) => Emitir(false);
            pnlCliente.Controls.Add(btnEmitir);

            Button btnLibre = new Button();
            btnLibre.Text = "FACTURA LIBRE";
            btnLibre.SetBounds(414, y, 154, 44);
            btnLibre.Font = new Font("Microsoft YaHei", 12f, FontStyle.Bold);
            btnLibre.BackColor = Color.FromArgb(30, 90, 160);
            btnLibre.ForeColor = Color.White;
            btnLibre.FlatStyle = FlatStyle.Flat;
            btnLibre.Click += (s, e) => EmitirCustom();
            pnlCliente.Controls.Add(btnLibre);
            y += 52;

            Label lblBitacora = new Label();
            lblBitacora.Text = "Bitacora";
            lblBitacora.SetBounds(8, y, 200, 22);
            lblBitacora.Font = new Font("Microsoft YaHei", 10f, FontStyle.Bold);
            pnlCliente.Controls.Add(lblBitacora);
            y += 24;

            rtbLog = new RichTextBox();
            rtbLog.SetBounds(8, y, 560, 160);
            rtbLog.ReadOnly = true;
            rtbLog.BackColor = Color.White;
            rtbLog.Font = new Font("Consolas", 9.5f);
            rtbLog.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            pnlCliente.Controls.Add(rtbLog);

            lblMsg = new Label();
            lblMsg.SetBounds(8, 6, 560, 0);
            lblMsg.Visible = false;
            pnlCliente.Controls.Add(lblMsg);

            // On close the last catalog choices and the window geometry are stored for the next
            // opening.
            this.FormClosing += (s, e) => {
                GuardarDefaults();
                WinGeom.Save("win_factura", this, Array.Empty<SplitContainer>());
            };
            // The form sees keys before the focused control, so Esc and F5 work from any field.
            this.KeyPreview = true;
            this.KeyDown += (s, e) => {
                if (e.KeyCode == Keys.Escape) {
                    e.SuppressKeyPress = true;
                    this.Close();
                    return;
                }
                if (e.KeyCode == Keys.F5) {
                    e.SuppressKeyPress = true;
                    LoadTickets();
                }
            };
            this.Shown += (s, e) => {
                // BeginInvoke runs the loading after the window has appeared. A seeding failure is
                // only logged, and the QR timer starts last, so automatic issuing never runs
                // before the ticket and client lists are filled.
                this.BeginInvoke(new Action(() => {
                    try {
                        FacturaData.Seed();           // asegura catalogos SAT
                    } catch (Exception exSeed) {
                        Log("Seed catalogos: " + exSeed.Message, CWARN);
                    }
                    LoadTickets();
                    LoadClientes("");
                    LoadFolios();
                    Log("Sistema listo. PAC (Facturama) aun NO conectado; Emitir registra solicitud.", CINFO);
                    StartQrAuto();
                }));
            };
            Fit.Enable(this);
        }

        /// <summary>
        /// Shared setup for the ticket and line grids: read-only, one full row at a time, fixed row
        /// and header heights.
        /// </summary>
        private static void StyleGrid(DataGridView grid) {
            grid.AllowUserToAddRows = false;
            grid.RowHeadersVisible = false;
            grid.MultiSelect = false;
            grid.ReadOnly = true;
            grid.AllowUserToResizeRows = false;
            grid.Font = new Font("Microsoft YaHei", 10f);
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.RowTemplate.Height = 30;
            grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        }

        /// <summary>
        /// Puts a label and a text box on the row at y and moves y down 34 through ref so the
        /// caller's layout continues below. Labels containing "*" mark required fields and are
        /// drawn red.
        /// </summary>
        private TextBox AddField(Panel p, string label, ref int y) {
            Label lbl = new Label();
            lbl.Text = label;
            lbl.SetBounds(8, y + 4, 150, 24);
            lbl.ForeColor = label.Contains("*") ? CERR : Color.Black;
            p.Controls.Add(lbl);
            TextBox tb = new TextBox();
            tb.SetBounds(160, y, 400, 26);
            p.Controls.Add(tb);
            y = y + 34;
            return tb;
        }

        /// <summary>
        /// Puts the caret at the end with an empty selection so the colour applies only to the
        /// appended line, then restores the default colour. Any exception is swallowed so that a
        /// logging failure never interrupts the operation being logged.
        /// </summary>
        private void Log(string s, Color c) {
            try {
                rtbLog.SelectionStart = rtbLog.TextLength;
                rtbLog.SelectionLength = 0;
                rtbLog.SelectionColor = c;
                rtbLog.AppendText("[" + DateTime.Now.ToString("HH:mm:ss") + "] " + s + "\n");
                rtbLog.SelectionColor = rtbLog.ForeColor;
                rtbLog.ScrollToCaret();
            } catch { }
        }

        /// <summary>
        /// Shows the stored "factura_folios" setting as is; an empty value shows a placeholder that
        /// the PAC is not connected.
        /// </summary>
        private void LoadFolios() {
            string folios = FacturaData.Cfg("factura_folios", "");
            lblFolios.Text = "Folios disponibles: " + (folios == "" ? "-- (PAC no conectado)" : folios);
        }

        /// <summary>
        /// Only non-empty codes are stored, so an empty combo box never overwrites a saved default.
        /// </summary>
        private void GuardarDefaults() {
            try {
                string reg = FacturaData.CatCode(cbReg);
                string uso = FacturaData.CatCode(cbUso);
                string pago = FacturaData.CatCode(cbPago);
                if (reg != "") FactCfg.Set("fac_last_reg", reg);
                if (uso != "") FactCfg.Set("fac_last_uso", uso);
                if (pago != "") FactCfg.Set("fac_last_pago", pago);
            } catch { }
        }

        /// <summary>
        /// Calling it again is harmless: a timer that already exists is kept. The tick handler
        /// swallows exceptions so that a failing request does not reach the application's message
        /// loop, and the timer keeps polling.
        /// </summary>
        private void StartQrAuto() {
            if (_qrAutoTimer != null) return;
            _qrAutoTimer = new Timer();
            _qrAutoTimer.Interval = 5000;
            _qrAutoTimer.Tick += (s, e) => {
                try {
                    QrAutoTick();
                } catch { }
            };
            _qrAutoTimer.Start();
            Disposed += (s, e) => _qrAutoTimer.Dispose();   // a closed window issues nothing more
        }

        /// <summary>
        /// Takes at most one request per tick, and only when auto mode is on ("fac_qr_auto" = "1").
        /// The request array holds [0] request ID, [1] ticket, [2] name, [3] RFC, [4] use, [5]
        /// regime, [6] e-mail, [7] second e-mail, [8] postal code.
        /// </summary>
        private void QrAutoTick() {
            if (_qrBusy) return;
            if (FactCfg.Get("fac_qr_auto", "0") != "1") return;
            string[] sol = FactQr.Nueva();
            if (sol == null) return;
            string ticket = (sol[1] ?? "").Trim();
            if (ticket.Length == 0 || ticket == _qrLast) return;
            string docActual = tbDoc.Text.Trim();
            // A different ticket is in tbDoc, so the cashier is busy with it; the request is not
            // marked here and is left for a later tick.
            if (docActual.Length > 0 && docActual != ticket) return;

            // A ticket that is already invoiced is marked "ya-facturado" and remembered in
            // _qrLast, so it is not examined again.
            string[] previa = FacturaData.FacturaDeTicket(ticket);
            if (previa != null && previa[1] == "emitida") {
                try {
                    FactQr.SetEstado(int.Parse(sol[0]), "ya-facturado");
                } catch { }
                _qrLast = ticket;
                return;
            }

            _qrBusy = true;
            try {
                _qrLast = ticket;
                // Emitir reads the current grid row before tbDoc, so reloading with the ticket as
                // the search text puts the requested ticket in the grid.
                tbTkBusca.Text = ticket;
                LoadTickets();
                tbDoc.Text = ticket;
                // 0 makes Emitir save these QR fields as a new client rather than attach them to a
                // previously picked one.
                selCliente = 0;
                tbNombre.Text = sol[2];
                tbRfc.Text = sol[3];
                FacturaData.SelectCat(cbUso, sol[4]);
                FacturaData.SelectCat(cbReg, sol[5]);
                tbEmail.Text = sol[6];
                tbEmail2.Text = sol[7];
                tbCp.Text = sol[8];
                try {
                    // The request is marked "usado" before Emitir runs, so it is not offered again
                    // even if the issue then fails.
                    FactQr.SetEstado(int.Parse(sol[0]), "usado");
                } catch { }
                Log("AUTO: solicitud QR del ticket " + ticket + " recibida. Emitiendo factura...", COK);
                Emitir(true);
            } finally {
                tbDoc.Text = "";   // the next request, for another ticket, is not taken for the cashier's own
                _qrBusy = false;
            }
        }

        /// <summary>
        /// Manual counterpart of QrAutoTick: fills the same fields from the chosen request, using
        /// the same array layout, but neither issues nor changes the request's state.
        /// </summary>
        private void AbrirQr() {
            using (FacturaQrForm dlg = new FacturaQrForm()) {
                if (dlg.ShowDialog(this) == DialogResult.OK && dlg.Sel != null) {
                    string[] sel = dlg.Sel;
                    tbTkBusca.Text = sel[1];
                    LoadTickets();
                    tbDoc.Text = sel[1];
                    selCliente = 0;
                    tbNombre.Text = sel[2];
                    tbRfc.Text = sel[3];
                    FacturaData.SelectCat(cbUso, sel[4]);
                    FacturaData.SelectCat(cbReg, sel[5]);
                    tbEmail.Text = sel[6];
                    tbEmail2.Text = sel[7];
                    tbCp.Text = sel[8];
                    Log("Datos de autoservicio cargados (ticket " + sel[1] + ").", COK);
                }
            }
        }

        /// <summary>
        /// A non-empty search box lists matches; an empty one lists at most 20 tickets from today.
        /// On an exception both the list and the grid keep their previous contents.
        /// </summary>
        private void LoadTickets() {
            try {
                string busca = tbTkBusca.Text.Trim();
                if (busca != "") {
                    tickets = FacturaData.BuscarTickets(busca);
                    if (tickets.Count == 0) {
                        Log("Ticket no encontrado: " + busca, CWARN);
                    } else {
                        Log("Busqueda '" + busca + "': " + tickets.Count.ToString() + " resultado(s).", CINFO);
                    }
                } else {
                    tickets = FacturaData.TicketsRecientes(DateTime.Today, 20);
                    Log("Tickets recientes del dia: " + tickets.Count.ToString() + " (max. 20).", CINFO);
                }
                // The grid is refilled in list order so that row index and tickets index stay
                // equal. Row colour follows state [5]: "emitida" green, "error" red, "pendiente"
                // amber, anything else the default.
                gTk.Rows.Clear();
                foreach (string[] tk in tickets) {
                    int idx = gTk.Rows.Add(new object[] { tk[0], tk[1], "$" + tk[2], tk[3], tk[4], tk[5] });
                    if (tk[5] == "emitida") {
                        gTk.Rows[idx].DefaultCellStyle.ForeColor = COK;
                    } else if (tk[5] == "error") {
                        gTk.Rows[idx].DefaultCellStyle.ForeColor = CERR;
                    } else if (tk[5] == "pendiente") {
                        gTk.Rows[idx].DefaultCellStyle.ForeColor = CWARN;
                    }
                }
            } catch (Exception ex) {
                Log("Error al leer tickets: " + ex.Message, CERR);
            }
        }

        /// <summary>
        /// Returns "" when no row is current or the row has no matching entry in tickets.
        /// </summary>
        private string CurDoc() {
            if (gTk.CurrentRow == null) return "";
            int idx = gTk.CurrentRow.Index;
            if (idx < 0 || idx >= tickets.Count) return "";
            return tickets[idx][0];
        }

        /// <summary>
        /// With no current row only the summary label is reset; the line preview is left as it was.
        /// </summary>
        private void ShowTicket() {
            string doc = CurDoc();
            if (doc == "") {
                lblTotal.Text = "Ticket: --";
                return;
            }
            LoadDoc(doc);   // the highlighted row is the one Emitir takes: its payment form goes with it
        }

        /// <summary>
        /// Ticket lines carry [0] description, [1] quantity, [2] unit price with VAT, [3] amount
        /// with VAT. A number that fails to parse counts as 0.
        /// </summary>
        private void ShowLines(string d) {
            try {
                double tasa = FactCfg.Tasa;
                List<string[]> lineas = FacturaData.TicketLineas(d);
                gLn.Rows.Clear();
                decimal total = 0m;
                decimal subtotal = 0m;
                decimal iva = 0m;
                foreach (string[] ln in lineas) {
                    decimal cant;
                    decimal.TryParse(ln[1], NumberStyles.Any, CultureInfo.InvariantCulture, out cant);
                    decimal importe;
                    decimal.TryParse(ln[3], NumberStyles.Any, CultureInfo.InvariantCulture, out importe);
                    // The VAT-free part is rounded to cents and VAT is the remainder, so the two
                    // always add back to the amount. At a rate of 0.16: 58.00 gives 50.00 + 8.00,
                    // and 10.00 gives 8.62 + 1.38.
                    decimal sinIva = Math.Round(importe / (decimal)(1d + tasa), 2);
                    decimal ivaLinea = importe - sinIva;
                    // A zero quantity shows a price of 0 instead of dividing by zero.
                    decimal precioSinIva = cant == 0m ? 0m : Math.Round(sinIva / cant, 2);
                    total += importe;
                    subtotal += sinIva;
                    iva += ivaLinea;
                    gLn.Rows.Add(new object[] { ln[0], ln[1], "$" + ln[2], "$" + ln[3], "$" + precioSinIva.ToString("0.##"), "$" + ivaLinea.ToString("0.##") });
                }
                // The total in the label comes from the stored ticket total, not from the sum of
                // the lines.
                string totalTicket = FacturaData.TicketTotal(d);
                lblTotal.Text = "Ticket " + d + "   Lineas: " + lineas.Count.ToString()
                    + "   Subtotal sin IVA: $" + subtotal.ToString("0.##")
                    + "   IVA " + (tasa * 100d).ToString("0.##") + "%: $" + iva.ToString("0.##")
                    + "   Total: $" + totalTicket;
            } catch (Exception ex) {
                Log("Error al leer detalle: " + ex.Message, CERR);
            }
        }

        /// <summary>
        /// Fixes the current row's ticket in tbDoc, so it stays available to Emitir when no row is
        /// highlighted.
        /// </summary>
        private void PickTicket() {
            string doc = CurDoc();
            if (doc != "") {
                tbDoc.Text = doc;
            }
            if (doc != "") {
                ShowLines(doc);
                Log("Ticket seleccionado: " + doc, CINFO);
            }
        }

        /// <summary>
        /// A null argument means the ticket typed or fixed in tbDoc. An empty total from
        /// FacturaData counts as "ticket not found".
        /// </summary>
        private void LoadDoc(string doc = null) {
            doc = doc ?? tbDoc.Text.Trim();
            if (doc == "") {
                Log("Escriba o seleccione un ticket.", CWARN);
                return;
            }
            string total = FacturaData.TicketTotal(doc);
            if (total == "") {
                Log("Ticket no encontrado: " + doc, CERR);
                lblTotal.Text = "Ticket: --";
                return;
            }
            ShowLines(doc);
            // Only the three known payment names change the payment code (Efectivo 01,
            // Transferencia 03, Tarjeta 04); any other value keeps the current selection.
            string forma = FacturaData.TicketFormaPago(doc);
            if (forma == "Efectivo") {
                FacturaData.SelectCat(cbPago, "01");
            } else if (forma == "Tarjeta") {
                FacturaData.SelectCat(cbPago, "04");
            } else if (forma == "Transferencia") {
                FacturaData.SelectCat(cbPago, "03");
            }
            Log("Ticket " + doc + " leido. Total $" + total + "  Pago: " + forma, COK);
        }

        private void LoadClientes(string filtro) {
            // The selected ID is read before the grid is rebuilt, because selecting a row below
            // runs PickCliente, and picking the placeholder there sets selCliente to 0.
            string idSel = selCliente > 0 ? selCliente.ToString() : "";
            try {
                clientes = FacturaData.Clientes(filtro);
                dgCli.Rows.Clear();
                dgCli.Rows.Add(new object[] { "(-- nuevo / manual --)", "" });
                int fila = 0;
                for (int i = 0; i < clientes.Count; i++) {
                    dgCli.Rows.Add(new object[] { clientes[i][1], clientes[i][2] });
                    if (clientes[i][0] == idSel) {
                        fila = i + 1;
                    }
                }
                // The previously selected client is highlighted again when it is still in the
                // list; otherwise the placeholder row 0 is. Either way PickCliente then runs for
                // that row.
                if (dgCli.Rows.Count > fila) {
                    dgCli.CurrentCell = dgCli.Rows[fila].Cells[0];
                }
            } catch (Exception ex) {
                Log("Error al leer clientes: " + ex.Message, CERR);
            }
        }

        /// <summary>
        /// Grid row r maps to clientes[r-1]; the placeholder row gives -1 and is refused.
        /// </summary>
        private void BorrarFilaCliente(int row) {
            int idx = row - 1;
            if (idx < 0 || idx >= clientes.Count) {
                Log("Primero elige un cliente en la lista (no 'nuevo/manual').", CERR);
                return;
            }
            string[] cli = clientes[idx];
            string desc = cli[1] + "  [" + cli[2] + "]";
            // The confirmation defaults to "No", so pressing Enter does not delete.
            if (MessageBox.Show(this, "¿Borrar este cliente guardado?\r\n\r\n" + desc, "Borrar cliente",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) {
                return;
            }
            try {
                int id;
                int.TryParse(cli[0], out id);
                FacturaData.DeleteCliente(id);
                // After a delete the selection is cleared and the list reloaded with the current
                // search text, so it falls back to the placeholder.
                selCliente = 0;
                Log("Cliente borrado: " + desc, CINFO);
                LoadClientes(tbBusca.Text);
            } catch (Exception ex) {
                Log("Error al borrar cliente: " + ex.Message, CERR);
            }
        }

        /// <summary>
        /// Copies the client's fields into the form; an invalid ID leaves selCliente at 0. Regime
        /// comes from [4] and use from [3].
        /// </summary>
        private void PickCliente() {
            int idx = dgCli.CurrentRow == null ? -1 : dgCli.CurrentRow.Index - 1;
            if (idx < 0 || idx >= clientes.Count) {
                selCliente = 0;
                return;
            }
            string[] cli = clientes[idx];
            selCliente = 0;
            int.TryParse(cli[0], out selCliente);
            tbNombre.Text = cli[1];
            tbRfc.Text = cli[2];
            FacturaData.SelectCat(cbReg, cli[4]);
            FacturaData.SelectCat(cbUso, cli[3]);
            tbEmail.Text = cli[5];
            tbEmail2.Text = cli[6];
            tbCp.Text = cli[7];
            Log("Cliente cargado: " + cli[1] + " [" + cli[2] + "]", CINFO);
        }

        /// <summary>
        /// The dialog opened with ID 0 creates a client. On OK its outputs fill the fields, and the
        /// unfiltered list is reloaded with the new client highlighted through selCliente.
        /// </summary>
        private void NuevoCliente() {
            using (FacturaClienteForm dlg = new FacturaClienteForm(0)) {
                if (dlg.ShowDialog(this) == DialogResult.OK) {
                    selCliente = dlg.ClienteID;
                    tbNombre.Text = dlg.OutNombre;
                    tbRfc.Text = dlg.OutRfc;
                    tbCp.Text = dlg.OutCp;
                    FacturaData.SelectCat(cbReg, dlg.OutReg);
                    FacturaData.SelectCat(cbUso, dlg.OutUso);
                    tbEmail.Text = dlg.OutEmail;
                    tbEmail2.Text = dlg.OutEmail2;
                    LoadClientes("");
                    Log("Cliente nuevo guardado (ID " + selCliente.ToString() + ").", COK);
                }
            }
        }

        /// <summary>
        /// With no client selected, the typed RFC is used as a search, and the first client
        /// returned is the one opened for editing.
        /// </summary>
        private void EditarCliente() {
            int id = selCliente;
            if (id <= 0) {
                string rfc = tbRfc.Text.Trim();
                if (rfc != "") {
                    List<string[]> encontrados = FacturaData.Clientes(rfc);
                    if (encontrados.Count > 0) {
                        id = 0;
                        int.TryParse(encontrados[0][0], out id);
                    }
                }
            }
            if (id <= 0) {
                Log("Seleccione un cliente guardado para editar.", CWARN);
                return;
            }
            using (FacturaClienteForm dlg = new FacturaClienteForm(id)) {
                if (dlg.ShowDialog(this) == DialogResult.OK) {
                    selCliente = dlg.ClienteID;
                    tbNombre.Text = dlg.OutNombre;
                    tbRfc.Text = dlg.OutRfc;
                    tbCp.Text = dlg.OutCp;
                    FacturaData.SelectCat(cbReg, dlg.OutReg);
                    FacturaData.SelectCat(cbUso, dlg.OutUso);
                    tbEmail.Text = dlg.OutEmail;
                    tbEmail2.Text = dlg.OutEmail2;
                    LoadClientes("");
                    Log("Cliente actualizado (ID " + selCliente.ToString() + ").", COK);
                }
            }
        }

        private static bool RfcOk(string rfc) {
            if (rfc == null) return false;
            int len = rfc.Length;
            if (len < 12 || len > 13) return false;
            int letras = len - 9;
            for (int i = 0; i < letras; i++) {
                char ch = rfc[i];
                if (!char.IsLetter(ch) && ch != '&') return false;
            }
            for (int i = letras; i < letras + 6; i++) {
                if (!char.IsDigit(rfc[i])) return false;
            }
            for (int i = letras + 6; i < len; i++) {
                if (!char.IsLetterOrDigit(rfc[i])) return false;
            }
            return true;
        }

        /// <summary>
        /// Exactly five characters, each of them a digit.
        /// </summary>
        private static bool CpOk(string cp) {
            if (cp == null || cp.Length != 5) return false;
            foreach (char ch in cp) {
                if (!char.IsDigit(ch)) return false;
            }
            return true;
        }

        private static bool EmailOk(string e) {
            if (string.IsNullOrEmpty(e) || e.IndexOf(' ') >= 0) return false;
            int arroba = e.IndexOf('@');
            if (arroba <= 0) return false;
            int punto = e.IndexOf('.', arroba + 1);
            return punto > arroba + 1 && punto < e.Length - 1;
        }

        /// <summary>
        /// Every check runs, with no early return, so a verbose call logs every problem at once.
        /// Focus goes to the first failing control in field order. With verbose false nothing is
        /// logged and the online RFC query is skipped.
        /// </summary>
        private bool ValidarDatos(bool verbose) {
            bool ok = true;
            string nombre = tbNombre.Text.Trim();
            string rfc = tbRfc.Text.Trim().ToUpper();
            string cp = tbCp.Text.Trim();
            string email = tbEmail.Text.Trim();
            string uso = FacturaData.CatCode(cbUso);
            string reg = FacturaData.CatCode(cbReg);
            string pago = FacturaData.CatCode(cbPago);
            Control foco = null;

            if (nombre == "") {
                ok = false;
                if (verbose) Log("❌ Falta: Nombre / Razon Social.", CERR);
                if (foco == null) foco = tbNombre;
            }
            if (rfc == "") {
                ok = false;
                if (verbose) Log("❌ Falta: RFC.", CERR);
                if (foco == null) foco = tbRfc;
            } else if (!FactRfc.Validate(rfc, reg)) {
                ok = false;
                if (verbose) Log("❌ RFC invalido: " + FactRfc.Error, CERR);
                if (foco == null) foco = tbRfc;
            } else if (FactRfc.Aviso != "" & verbose) {
                Log(FactRfc.Aviso, CWARN);
            }
            if (cp == "") {
                ok = false;
                if (verbose) Log(" Falta: C.P. (obligatorio CFDI 4.0).", CERR);
                if (foco == null) foco = tbCp;
            } else if (!CpOk(cp)) {
                ok = false;
                if (verbose) Log(" C.P. invalido: " + cp + " (deben ser 5 digitos).", CERR);
                if (foco == null) foco = tbCp;
            }
            if (email == "") {
                ok = false;
                if (verbose) Log("❌ Falta: E-Mail.", CERR);
                if (foco == null) foco = tbEmail;
            } else if (!EmailOk(email)) {
                ok = false;
                if (verbose) Log("❌ E-Mail con formato invalido: " + email, CERR);
                if (foco == null) foco = tbEmail;
            }
            if (reg == "") {
                ok = false;
                if (verbose) Log("❌ Falta: Regimen fiscal del receptor.", CERR);
                if (foco == null) foco = cbReg;
            }
            if (uso == "") {
                ok = false;
                if (verbose) Log("❌ Falta: Uso de CFDI.", CERR);
                if (foco == null) foco = cbUso;
            }
            if (pago == "") {
                ok = false;
                if (verbose) Log("❌ Falta: Forma de pago.", CERR);
                if (foco == null) foco = cbPago;
            }
            // The regime and use pairing is checked only when both are chosen, since a missing one
            // is already reported above.
            if (reg != "" && uso != "" && !FactUso.Ok(reg, uso)) {
                ok = false;
                if (verbose) Log("Uso CFDI " + uso + " no es valido con el Regimen " + reg + ". Usos validos: " + FactUso.Validos(reg), CERR);
            }
            // The online RFC query runs only when every local check passed, the call is verbose
            // and an API is set in "fac_rfc_api"; a failed query blocks the issue.
            if (ok & verbose && FactCfg.Get("fac_rfc_api", "") != "") {
                if (FactRfc.Online(rfc)) {
                    if (FactRfc.Aviso != "") Log(FactRfc.Aviso, COK);
                } else {
                    ok = false;
                    Log("RFC (en linea): " + FactRfc.Error, CERR);
                }
            }
            if (ok & verbose) {
                Log("✅ Datos validos. Listo para emitir.", COK);
            }
            if (!ok && foco != null) {
                foco.Focus();
                if (foco is TextBox tb) tb.SelectAll();
            }
            return ok;
        }

        private static string Clip(string s, int n) {
            if (s == null) return "";
            if (s.Length > n) return s.Substring(0, n) + "...";
            return s;
        }

        /// <summary>
        /// Without the "fac_folio_indep" option the ticket number is the folio. With it, the
        /// sequence is seeded once from the clock: at 14:37 it becomes 143700, and the folios
        /// handed out are then 143701, 143702 and so on.
        /// </summary>
        private string FacFolio(string doc) {
            if (FactCfg.Get("fac_folio_indep", "0") != "1") return doc;
            if (_folioSeq <= 0) {
                _folioSeq = DateTime.Now.Hour * 10000 + DateTime.Now.Minute * 100;
            }
            _folioSeq++;
            return _folioSeq.ToString();
        }

        /// <summary>
        /// Invariant culture keeps a dot as the decimal separator in the JSON whatever the
        /// machine's locale.
        /// </summary>
        private static string Inv(decimal v) {
            return v.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Name and RFC are sent in upper case, matching how they are stored by Emitir.
        /// </summary>
        private string ReceptorJson(string uso, string reg) {
            return "\"Receiver\":{\"Rfc\":" + FactPac.J(tbRfc.Text.Trim().ToUpper())
                + ",\"Name\":" + FactPac.J(tbNombre.Text.Trim().ToUpper())
                + ",\"CfdiUse\":" + FactPac.J(uso)
                + ",\"FiscalRegime\":" + FactPac.J(reg)
                + ",\"TaxZipCode\":" + FactPac.J(tbCp.Text.Trim()) + "}";
        }

        private string ComprobanteJson(string serie, string folio, string fecha, string pago, string lugar, string uso, string reg, string items) {
            return "{\"NameId\":\"1\""
                + (serie == "" ? "" : ",\"Serie\":" + FactPac.J(serie))
                + (string.IsNullOrEmpty(folio) ? "" : ",\"Folio\":" + FactPac.J(folio))
                + ",\"Date\":" + FactPac.J(fecha)
                + ",\"FormaPago\":" + FactPac.J(pago)
                + ",\"MetodoPago\":\"PUE\",\"Moneda\":\"MXN\",\"Exportacion\":\"01\",\"TipoComprobante\":\"I\""
                + ",\"LugarExpedicion\":" + FactPac.J(lugar)
                + ",\"ExpeditionPlace\":" + FactPac.J(lugar)
                + ",\"CfdiType\":\"I\",\"PaymentForm\":" + FactPac.J(pago)
                + ",\"PaymentMethod\":\"PUE\",\"Currency\":\"MXN\""
                + ",\"Issuer\":{\"Rfc\":" + FactPac.J(FactCfg.EmisorRfc)
                + ",\"Name\":" + FactPac.J((FactCfg.EmisorNombre ?? "").ToUpper())
                + ",\"FiscalRegime\":" + FactPac.J(FactCfg.EmisorRegimen) + "},"
                + ReceptorJson(uso, reg)
                + ",\"Items\":[" + items + "]}";
        }

        /// <summary>
        /// Product and unit codes come from configuration. Quantity is inserted as given, so the
        /// caller must pass text that is already valid JSON. The tax base equals the subtotal, and
        /// Total is the amount including VAT.
        /// </summary>
        private static string ItemJson(string desc, string cantidad, decimal precio, decimal subtotal, double tasa, decimal iva, decimal total) {
            return "{\"ProductCode\":" + FactPac.J(FactCfg.Cps)
                + ",\"IdentificationNumber\":\"1\",\"Description\":" + FactPac.J(FactPac.SafeDesc(desc))
                + ",\"TaxObject\":\"02\",\"Unit\":" + FactPac.J(FactCfg.Uni)
                + ",\"UnitCode\":" + FactPac.J(FactCfg.Cu)
                + ",\"Quantity\":" + cantidad
                + ",\"UnitPrice\":" + Inv(precio)
                + ",\"Subtotal\":" + Inv(subtotal)
                + ",\"Taxes\":[{\"Name\":\"IVA\",\"Rate\":" + tasa.ToString(CultureInfo.InvariantCulture)
                + ",\"Total\":" + Inv(iva)
                + ",\"Base\":" + Inv(subtotal)
                + ",\"IsRetention\":false}],\"Total\":" + Inv(total) + "}";
        }

        /// <summary>
        /// The issuer's configured postal code, or the receiver's when none is configured.
        /// </summary>
        private string LugarExpedicion() {
            string lugar = FactCfg.EmisorCp;
            if (lugar == "") lugar = tbCp.Text.Trim();
            return lugar;
        }

        /// <summary>
        /// Splits each line as ShowLines does, but the unit price keeps six decimals. A quantity of
        /// 3 with 10.00 gives subtotal 8.62 and price 2.873333. Lines whose quantity is 0 or below,
        /// including those that fail to parse, are left out.
        /// </summary>
        private string BuildCfdiJson(string doc, string uso, string reg, string pago, decimal total) {
            double tasa = FactCfg.Tasa;
            StringBuilder items = new StringBuilder();
            foreach (string[] ln in FacturaData.TicketLineas(doc)) {
                decimal cant;
                decimal.TryParse(ln[1], NumberStyles.Any, CultureInfo.InvariantCulture, out cant);
                decimal importe;
                decimal.TryParse(ln[3], NumberStyles.Any, CultureInfo.InvariantCulture, out importe);
                if (cant <= 0m) continue;
                decimal sinIva = Math.Round(importe / (decimal)(1d + tasa), 2);
                decimal iva = importe - sinIva;
                decimal precio = Math.Round(sinIva / cant, 6);
                if (items.Length > 0) items.Append(",");
                items.Append(ItemJson(ln[0], Inv(cant), precio, sinIva, tasa, iva, importe));
            }
            string serie = FactCfg.Serie;
            string folio = FacFolio(doc);
            // Local time without a zone offset.
            string fecha = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
            string lugar = LugarExpedicion();
            return ComprobanteJson(serie, folio, fecha, pago, lugar, uso, reg, items.ToString());
        }

        /// <summary>
        /// Sends only when SMTP is configured and at least one address is filled. A PDF or XML that
        /// cannot be fetched is reported as "NO" in the log while the mail still goes out. Subtotal
        /// and VAT are worked out again from the ticket total: 116 at 0.16 gives 100 and 16.
        /// </summary>
        private void EnviarCorreo(string fid, string uuid, string doc) {
            try {
                string mail1 = tbEmail.Text.Trim();
                string mail2 = tbEmail2.Text.Trim();
                if (!FactMail.Configured) {
                    Log("SMTP no configurado: no se envio correo.", CINFO);
                    return;
                }
                if (mail1 == "" && mail2 == "") {
                    Log("Cliente sin correo: no se envio.", CINFO);
                    return;
                }
                Log("Descargando PDF/XML para enviar por correo ...", CINFO);
                byte[] pdf = FacturaData.GetFile(uuid, "pdf", fid);
                byte[] xml = FacturaData.GetFile(uuid, "xml", fid);
                decimal total = 0m;
                decimal.TryParse(FacturaData.TicketTotal(doc), NumberStyles.Any, CultureInfo.InvariantCulture, out total);
                double tasa = FactCfg.Tasa;
                decimal subtotal = Math.Round(total / (decimal)(1d + tasa), 2);
                decimal iva = total - subtotal;
                string cuerpo = "Estimado(a) " + tbNombre.Text.Trim() + ":\n\nAdjuntamos su factura (CFDI 4.0) en PDF y XML.\n\n"
                    + "------------------------------\n"
                    + "Ticket      : " + doc + "\n"
                    + "Cliente     : " + tbNombre.Text.Trim().ToUpper() + "\n"
                    + "RFC         : " + tbRfc.Text.Trim().ToUpper() + "\n"
                    + "Subtotal    : $" + subtotal.ToString("0.##") + "\n"
                    + "IVA " + (tasa * 100d).ToString("0.##") + "%    : $" + iva.ToString("0.##") + "\n"
                    + "TOTAL       : $" + total.ToString("0.##") + "\n"
                    + "UUID        : " + uuid + "\n"
                    + "------------------------------\n\n"
                    + FactCfg.EmisorNombre + "\n" + FactCfg.EmisorRfc;
                string adjuntos = "PDF:" + (pdf != null ? "si" : "NO") + "  XML:" + (xml != null ? "si" : "NO");
                bool enviado = FactMail.Send(mail1, mail2, "Su factura " + uuid, cuerpo, pdf, "Factura_" + uuid + ".pdf", xml, "Factura_" + uuid + ".xml");
                Log(enviado
                        ? "Correo enviado a " + mail1 + (mail2 == "" ? "" : " / " + mail2) + "   (adjuntos " + adjuntos + ")"
                        : "Fallo correo: " + FactMail.LastError + "   (adjuntos " + adjuntos + ")",
                    enviado ? COK : CERR);
            } catch (Exception ex) {
                Log("Correo error: " + ex.Message, CERR);
            }
        }

        private void Emitir(bool auto = false) {
            // The highlighted grid row comes first; the ticket last picked or loaded by QR is the fallback.
            string doc = CurDoc();
            if (doc == "") doc = tbDoc.Text.Trim();
            if (doc == "") {
                Log("Seleccione o escriba el Ticket No.", CERR);
                return;
            }

            // The prior invoice record holds [1] state, [2] UUID, [3] client, [4] total.
            string[] previa = FacturaData.FacturaDeTicket(doc);
            if (previa != null && previa[1] == "global") {
                Log("Este ticket ya fue incluido en una Venta Global (UUID " + previa[2] + ").", CWARN);
                // An automatic run never invoices a ticket already in a global sale; a manual one
                // asks first.
                if (auto) {
                    Log("AUTO: ticket ya incluido en una Venta Global; se omite.", CWARN);
                    return;
                }
                if (MessageBox.Show("Este ticket ya fue incluido en una Venta Global.\n\nTicket: " + doc + "\nGlobal UUID: " + previa[2]
                        + "\n\nEmitir una factura INDIVIDUAL de todos modos?", "Ticket ya en Venta Global",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) {
                    Log("Factura individual cancelada por el usuario.", CINFO);
                    return;
                }
                Log("Se emitira factura individual de un ticket ya globalizado.", CWARN);
            }
            // An invoice already issued for the ticket blocks any further one, manual or
            // automatic.
            if (previa != null && previa[1] == "emitida") {
                Log("Este ticket YA fue facturado (UUID " + previa[2] + ", cliente " + previa[3] + "). No se puede volver a facturar.", CERR);
                if (!auto) {
                    MessageBox.Show("Este ticket ya fue facturado.\n\nTicket: " + doc + "\nUUID: " + previa[2] + "\nCliente: " + previa[3]
                        + "\nTotal: $" + previa[4] + "\n\nNo se puede facturar dos veces el mismo ticket.", "Ticket ya facturado",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                return;
            }
            if (!ValidarDatos(true)) {
                Log("Corrija los datos antes de emitir.", CWARN);
                return;
            }

            string uso = FacturaData.CatCode(cbUso);
            string reg = FacturaData.CatCode(cbReg);
            string pago = FacturaData.CatCode(cbPago);
            // A receiver that is not yet saved is stored now, so the invoice record below carries
            // a real client ID.
            if (selCliente <= 0) {
                selCliente = FacturaData.SaveCliente(0, tbNombre.Text.Trim().ToUpper(), tbRfc.Text.Trim().ToUpper(), uso, reg,
                    tbEmail.Text.Trim(), tbEmail2.Text.Trim(), tbCp.Text.Trim(), "");
            }
            decimal total = 0m;
            decimal.TryParse(FacturaData.TicketTotal(doc), NumberStyles.Any, CultureInfo.InvariantCulture, out total);
            // The pending record is written before the PAC call, so the attempt stays in the
            // ledger even if the call throws.
            int idFac = FacturaData.LogFactura(doc, Program.AdminId, Program.AdminName, selCliente,
                tbNombre.Text.Trim().ToUpper(), tbRfc.Text.Trim().ToUpper(), uso, reg, pago,
                tbEmail.Text.Trim(), tbCp.Text.Trim(), total, "pendiente", "registrado; PAC pendiente");

            if (FactCfg.Configured) {
                try {
                    string json = BuildCfdiJson(doc, uso, reg, pago, total);
                    Log("Enviando CFDI a " + FactCfg.Base + " (POST /3/cfdis) ...", CINFO);
                    string resp = FactPac.Create(json);
                    if (resp != null) {
                        string uuid = FactPac.Pick(resp, "Uuid");
                        // The ledger entry becomes "emitida" with the UUID and the full response;
                        // reloading the tickets repaints the row green.
                        FacturaData.SetResult(idFac, "emitida", uuid, resp, "Facturama OK " + FactPac.LastStatus);
                        LoadTickets();
                        Log("CFDI emitido OK. UUID=" + uuid + "  (" + FactPac.LastStatus + ")", COK);
                        tbDoc.Text = "";   // invoiced: QR requests for other tickets are taken again
                        GuardarDefaults();
                        // The PAC's internal Id is the key the files are downloaded by.
                        string fid = FactPac.Pick(resp, "Id");
                        EnviarCorreo(fid, uuid, doc);
                        if (!auto) {
                            MessageBox.Show("Factura emitida:\n\nTicket: " + doc + "\nUUID: " + uuid + "\n\nYa puedes ver PDF/XML en el Libro de facturas.",
                                "CFDI emitido", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                        return;
                    }
                    // A null response means the PAC rejected the request or the call failed; the
                    // entry becomes "error" with the last response body.
                    FacturaData.SetResult(idFac, "error", "", FactPac.LastBody, "PAC " + FactPac.LastStatus);
                    LoadTickets();
                    Log("PAC FALLO: " + FactPac.LastStatus, CERR);
                    Log("Detalle: " + FactPac.ParseErrors(FactPac.LastBody), CERR);
                    if (!auto) {
                        MessageBox.Show("El PAC rechazo la factura.\n\nStatus: " + FactPac.LastStatus + "\n\n" + FactPac.ParseErrors(FactPac.LastBody)
                            + "\n\nSe guardo como 'error' en el Libro.", "Error del PAC", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    return;
                } catch (Exception ex) {
                    Log("PAC excepcion: " + ex.Message, CERR);
                }
            }

            // Reached when no PAC is configured or the call threw: only the pending record exists.
            try {
                LoadTickets();
                Log("Solicitud registrada: Ticket " + doc + ", RFC " + tbRfc.Text.Trim().ToUpper() + ", Total $" + total.ToString("0.##"), COK);
                Log("PAC (Facturama) NO conectado: no se genero CFDI ni se consumio folio.", CWARN);
                if (!auto) {
                    MessageBox.Show("Solicitud de factura registrada:\n\nTicket: " + doc
                        + "\nCliente: " + tbNombre.Text.Trim().ToUpper()
                        + "\nRFC: " + tbRfc.Text.Trim().ToUpper()
                        + "\nUso: " + uso + "   Regimen: " + reg + "   Pago: " + pago
                        + "\nTotal: $" + total.ToString("0.##")
                        + "\n\nAVISO: PAC (Facturama) aun no conectado; no se genero CFDI oficial.",
                        "Solicitud registrada", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            } catch (Exception ex) {
                Log("Error al registrar: " + ex.Message, CERR);
            }
        }

        /// <summary>
        /// One item whose unit price and subtotal are both the VAT-free amount: 1160.00 at 0.16
        /// gives 1000.00 plus 160.00 VAT.
        /// </summary>
        private string BuildCfdiJsonCustom(string desc, decimal monto, string uso, string reg, string pago, string folioRef) {
            double tasa = FactCfg.Tasa;
            decimal sinIva = Math.Round(monto / (decimal)(1d + tasa), 2);
            decimal iva = monto - sinIva;
            string item = ItemJson(desc, "\"1\"", sinIva, sinIva, tasa, iva, monto);
            string serie = FactCfg.Serie;
            string fecha = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
            string lugar = LugarExpedicion();
            return ComprobanteJson(serie, folioRef, fecha, pago, lugar, uso, reg, item);
        }

        /// <summary>
        /// Splits a total into equal rounded parts no larger than the cap, and the last part
        /// absorbs the rounding so they add up exactly. 25000 with cap 10000 gives n = 3: 8333.33,
        /// 8333.33, 8333.34. A cap of 0 or less, or a total within the cap, gives one part.
        /// </summary>
        private static List<decimal> SplitAmount(decimal total, decimal cap) {
            List<decimal> partes = new List<decimal>();
            if (cap <= 0m || total <= cap) {
                partes.Add(total);
                return partes;
            }
            int n = (int)Math.Ceiling(total / cap);
            if (n < 2) n = 2;
            decimal parte = Math.Round(total / n, 2);
            decimal acumulado = 0m;
            for (int i = 0; i < n; i++) {
                decimal monto = i == n - 1 ? total - acumulado : parte;
                if (monto <= 0m) continue;
                partes.Add(monto);
                acumulado += monto;
            }
            return partes;
        }

        /// <summary>
        /// Same flow as EnviarCorreo, but the amounts come from the part's own value and the
        /// reference stands in for a ticket number.
        /// </summary>
        private void EnviarCorreoCustom(string fid, string uuid, string doc, decimal monto) {
            try {
                string mail1 = tbEmail.Text.Trim();
                string mail2 = tbEmail2.Text.Trim();
                if (!FactMail.Configured) {
                    Log("SMTP no configurado: no se envio correo.", CINFO);
                    return;
                }
                if (mail1 == "" && mail2 == "") {
                    Log("Cliente sin correo: no se envio.", CINFO);
                    return;
                }
                byte[] pdf = FacturaData.GetFile(uuid, "pdf", fid);
                byte[] xml = FacturaData.GetFile(uuid, "xml", fid);
                double tasa = FactCfg.Tasa;
                decimal subtotal = Math.Round(monto / (decimal)(1d + tasa), 2);
                decimal iva = monto - subtotal;
                string cuerpo = "Estimado(a) " + tbNombre.Text.Trim() + ":\n\nAdjuntamos su factura (CFDI 4.0) en PDF y XML.\n\n"
                    + "------------------------------\n"
                    + "Referencia  : " + doc + "\n"
                    + "Cliente     : " + tbNombre.Text.Trim().ToUpper() + "\n"
                    + "RFC         : " + tbRfc.Text.Trim().ToUpper() + "\n"
                    + "Subtotal    : $" + subtotal.ToString("0.##") + "\n"
                    + "IVA " + (tasa * 100d).ToString("0.##") + "%    : $" + iva.ToString("0.##") + "\n"
                    + "TOTAL       : $" + monto.ToString("0.##") + "\n"
                    + "UUID        : " + uuid + "\n"
                    + "------------------------------\n\n"
                    + FactCfg.EmisorNombre + "\n" + FactCfg.EmisorRfc;
                bool enviado = FactMail.Send(mail1, mail2, "Su factura " + uuid, cuerpo, pdf, "Factura_" + uuid + ".pdf", xml, "Factura_" + uuid + ".xml");
                Log(enviado ? "Correo enviado a " + mail1 + (mail2 == "" ? "" : " / " + mail2) : "Fallo correo: " + FactMail.LastError,
                    enviado ? COK : CERR);
            } catch (Exception ex) {
                Log("Correo error: " + ex.Message, CERR);
            }
        }

        /// <summary>
        /// Needs a configured PAC. The receiver is validated before the amount dialog opens, and
        /// the client is saved once before any part is issued.
        /// </summary>
        private void EmitirCustom() {
            if (!FactCfg.Configured) {
                Log("Configure Facturama (usuario/password) primero.", CERR);
                return;
            }
            if (!ValidarDatos(true)) {
                Log("Corrija los datos del receptor antes de emitir.", CWARN);
                return;
            }
            using (CustomFacturaDialog dlg = new CustomFacturaDialog(tbNombre.Text.Trim())) {
                if (dlg.ShowDialog(this) != DialogResult.OK) {
                    Log("Factura libre: cancelada.", CINFO);
                    return;
                }
                string uso = FacturaData.CatCode(cbUso);
                string reg = FacturaData.CatCode(cbReg);
                string pago = FacturaData.CatCode(cbPago);
                if (selCliente <= 0) {
                    selCliente = FacturaData.SaveCliente(0, tbNombre.Text.Trim().ToUpper(), tbRfc.Text.Trim().ToUpper(), uso, reg,
                        tbEmail.Text.Trim(), tbEmail2.Text.Trim(), tbCp.Text.Trim(), "");
                }
                List<decimal> partes = SplitAmount(dlg.Monto, dlg.Cap);
                // The clock value yyMMddHHmmss is the base B; part i+1 gets the reference 10·B +
                // (i+1), so parts of one run share a prefix.
                long baseRef = long.Parse(DateTime.Now.ToString("yyMMddHHmmss"));
                int emitidas = 0;
                // Each part is logged as pending, posted and resolved on its own; a failure or
                // exception in one part does not stop the remaining parts.
                for (int i = 0; i < partes.Count; i++) {
                    decimal monto = partes[i];
                    string referencia = (baseRef * 10L + (i + 1)).ToString();
                    string desc = dlg.Desc + (partes.Count > 1 ? " (parcial " + (i + 1).ToString() + "/" + partes.Count.ToString() + ")" : "");
                    try {
                        int idFac = FacturaData.LogFactura(referencia, Program.AdminId, Program.AdminName, selCliente,
                            tbNombre.Text.Trim().ToUpper(), tbRfc.Text.Trim().ToUpper(), uso, reg, pago,
                            tbEmail.Text.Trim(), tbCp.Text.Trim(), monto, "pendiente", "Factura libre; PAC pendiente");
                        // An empty folio leaves Folio out of the JSON; the reference goes only to
                        // the ledger and the e-mail.
                        string json = BuildCfdiJsonCustom(desc, monto, uso, reg, pago, "");
                        Log("Factura libre " + (i + 1).ToString() + "/" + partes.Count.ToString() + ": $" + monto.ToString("0.##")
                            + " -> " + FactCfg.Base + " (POST /3/cfdis) ...", CINFO);
                        string resp = FactPac.Create(json);
                        if (resp != null) {
                            string uuid = FactPac.Pick(resp, "Uuid");
                            FacturaData.SetResult(idFac, "emitida", uuid, resp, "Facturama OK " + FactPac.LastStatus);
                            Log("OK. UUID=" + uuid + "   ($" + monto.ToString("0.##") + ")", COK);
                            emitidas++;
                            EnviarCorreoCustom(FactPac.Pick(resp, "Id"), uuid, referencia, monto);
                        } else {
                            FacturaData.SetResult(idFac, "error", "", FactPac.LastBody, "PAC " + FactPac.LastStatus);
                            Log("PAC FALLO: " + FactPac.LastStatus, CERR);
                            Log("Detalle: " + FactPac.ParseErrors(FactPac.LastBody), CERR);
                        }
                    } catch (Exception ex) {
                        Log("Excepcion: " + ex.Message, CERR);
                    }
                }
                // The ticket grid is reloaded and the defaults saved once, after all parts; the
                // final count shows warning colour unless every part was issued.
                LoadTickets();
                GuardarDefaults();
                Log("Factura libre: emitidas " + emitidas.ToString() + " / " + partes.Count.ToString() + ".", emitidas == partes.Count ? COK : CWARN);
                MessageBox.Show("Factura libre: emitidas " + emitidas.ToString() + " / " + partes.Count.ToString()
                    + ".\n\nPuede ver PDF/XML en el Libro de facturas.", "Factura libre", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
    }
}
