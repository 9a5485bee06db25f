/*
 * Shows a QR code that leads a customer's phone to a request form, lists the requests received so
 * far and returns the one the employee picks. When the form is shown it starts the local service
 * if needed, loads the pending requests and draws the QR. Usar takes the selected row's request
 * into Sel, marks it used by its ID and closes with OK, and the caller then reads Sel. The port
 * and the auto-issue setting are written through FactCfg and read back from it when the form is
 * built or loaded.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace FenlaLor
{
    // Autoservicio: el cliente escanea el QR, llena sus datos en el celular y aparecen aqui.
    // El empleado (o el modo automatico) usa los datos y emite la factura.
    internal class FacturaQrForm : Form
    {
        /// <summary>
        /// Holds the chosen request's fields with the ID in element 0; set only by Usar.
        /// </summary>
        public string[] Sel; // fila con los datos del cliente
        CheckBox ckAuto;
        TextBox tbTicket, tbPort;
        PictureBox pb;
        Label lblUrl, lblMsg;
        DataGridView g;
        List<string[]> rows = new List<string[]>();

        public FacturaQrForm()
        {
            Text = "Autoservicio QR - el cliente captura sus datos"; StartPosition = FormStartPosition.CenterParent; ClientSize = new Size(980, 664); Font = new Font("Microsoft YaHei", 10.5f);

            Controls.Add(new Label { Text = "Autoservicio QR  (el cliente escanea y llena sus datos)", Font = new Font("Microsoft YaHei", 13f, FontStyle.Bold), ForeColor = ZcbTheme.Primary, Bounds = new Rectangle(0, 8, 980, 30), TextAlign = ContentAlignment.MiddleCenter });

            int y = 46;
            Controls.Add(new Label { Text = "Ticket:", Bounds = new Rectangle(16, y + 3, 60, 24) });
            tbTicket = new TextBox { Bounds = new Rectangle(78, y, 160, 26) };
            Controls.Add(tbTicket);
            Controls.Add(new Label { Text = "Puerto:", Bounds = new Rectangle(250, y + 3, 60, 24) });
            tbPort = new TextBox { Bounds = new Rectangle(312, y, 70, 26), Text = FactCfg.Get("fac_qr_port", "8899") };
            Controls.Add(tbPort);
            var bGen = new Button { Text = "Generar QR", Bounds = new Rectangle(392, y - 2, 120, 30) };
            bGen.Click += (s, e) => Gen(); Controls.Add(bGen);
            var bSrv = new Button { Text = FactQrSrv.Running ? "Detener servicio" : "Iniciar servicio", Bounds = new Rectangle(520, y - 2, 150, 30) };
            bSrv.Click += (s, e) => Toggle(s, bSrv); Controls.Add(bSrv);
            var bRef = new Button { Text = "Actualizar (F5)", Bounds = new Rectangle(678, y - 2, 130, 30) };
            bRef.Click += (s, e) => Load(); Controls.Add(bRef);
            var bUse = new Button { Text = "Usar datos", Bounds = new Rectangle(816, y - 2, 148, 30), BackColor = ZcbTheme.Primary, ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            bUse.Click += (s, e) => Usar(); Controls.Add(bUse);

            y += 36;
            pb = new PictureBox { Bounds = new Rectangle(16, y, 240, 240), BorderStyle = BorderStyle.FixedSingle, SizeMode = PictureBoxSizeMode.Zoom };
            Controls.Add(pb);
            lblUrl = new Label { Bounds = new Rectangle(16, y + 244, 240, 60), ForeColor = Color.FromArgb(90, 100, 115) };
            Controls.Add(lblUrl);

            Controls.Add(new Label { Text = "Solicitudes recibidas:", Font = new Font("Microsoft YaHei", 11f, FontStyle.Bold), Bounds = new Rectangle(272, y, 400, 24) });
            g = new DataGridView { Bounds = new Rectangle(272, y + 28, 692, 470), AllowUserToAddRows = false, RowHeadersVisible = false, MultiSelect = false, ReadOnly = true, AllowUserToResizeRows = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect };
            g.RowTemplate.Height = 30;
            g.Columns.Add("id", "ID"); g.Columns[0].Width = 50;
            g.Columns.Add("tk", "Ticket"); g.Columns[1].Width = 140;
            g.Columns.Add("nom", "Nombre"); g.Columns[2].Width = 190;
            g.Columns.Add("rfc", "RFC"); g.Columns[3].Width = 120;
            g.Columns.Add("fec", "Recibido"); g.Columns[4].Width = 130;
            g.Columns.Add("st", "Estado"); g.Columns[5].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            // RowIndex is -1 for the header row, so double-clicking the header does not pick a
            // request.
            g.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) Usar(); };
            Controls.Add(g);

            ckAuto = new CheckBox { Text = "自动开票 (客户资料一到就自动开票并发邮件) / Emitir automatico", Font = new Font("Microsoft YaHei", 10f), Bounds = new Rectangle(16, y + 508, 946, 28) };
            // Every change, including the one Load makes when restoring the saved value, writes
            // the setting back as "1" or "0".
            ckAuto.CheckedChanged += (s, e) => FactCfg.Set("fac_qr_auto", ckAuto.Checked ? "1" : "0");
            Controls.Add(ckAuto);

            lblMsg = new Label { Bounds = new Rectangle(16, y + 308, 240, 180), ForeColor = Color.FromArgb(192, 57, 43) };
            Controls.Add(lblMsg);

            KeyPreview = true;
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; Close(); } else if (e.KeyCode == Keys.F5) { e.SuppressKeyPress = true; Load(); } };
            // BeginInvoke queues the start-up work to run after the Shown handler returns, so the
            // window is up before the service, the list and the QR are prepared.
            Shown += (s, e) => BeginInvoke(new Action(() => { StartIfNeeded(); Load(); Gen(); }));
            Fit.Enable(this);
        }

        void StartIfNeeded()
        {
            // When a fac_qr_url is configured, no local service is started here.
            if (FactCfg.Get("fac_qr_url", "").Trim().Length > 0) return;
            // A blank, unparsable or non-positive port falls back to 8899.
            int port; int.TryParse(tbPort.Text.Trim(), out port); if (port <= 0) port = 8899;
            if (!FactQrSrv.Running) FactQrSrv.Start(port);
            // Running is checked again after Start, and LastErr is shown when the service is still
            // not up.
            if (!FactQrSrv.Running) lblMsg.Text = "No se pudo iniciar el servicio: " + FactQrSrv.LastErr;
        }

        void Toggle(object s, Button b)
        {
            // The clicked button's caption follows the service state after each toggle.
            if (FactQrSrv.Running) { FactQrSrv.Stop(); ((Button)s).Text = "Iniciar servicio"; lblMsg.Text = "Servicio detenido."; }
            else { StartIfNeeded(); ((Button)s).Text = FactQrSrv.Running ? "Detener servicio" : "Iniciar servicio"; }
        }

        void Gen()
        {
            int port; int.TryParse(tbPort.Text.Trim(), out port); if (port <= 0) port = 8899;
            // The port is saved before the URL is built, so the next opening of the form starts
            // from it.
            FactCfg.Set("fac_qr_port", port.ToString());
            string baseUrl = FactQrSrv.Url(port);
            string t = tbTicket.Text.Trim();
            // With ticket 123 the URL is the base URL plus "?t=123"; an empty ticket leaves the
            // base URL unchanged.
            string url = baseUrl + (t == "" ? "" : "?t=" + t);
            byte[] png = FactQr.Png(url);
            // When Png returns null, the previous image stays in the box.
            if (png != null) { using (var ms = new MemoryStream(png)) { pb.Image = Image.FromStream(ms); } }
            lblUrl.Text = "URL:\n" + url + "\n\n(El cliente escanea este QR)";
        }

        void Load()
        {
            // Any failure while reading the setting or the requests is shown in lblMsg rather than
            // escaping the handler.
            try
            {
                ckAuto.Checked = FactCfg.Get("fac_qr_auto", "0") == "1";
                // Each grid row keeps its rows entry in Tag, which Usar reads back.
                rows = FactQr.Pendientes();
                g.Rows.Clear();
                // Grid columns come from fields 0 to 3, 9 and 10 of each request: ID, ticket,
                // name, RFC, received time and status.
                foreach (var r in rows) g.Rows[g.Rows.Add(new object[] { r[0], r[1], r[2], r[3], r[9], r[10] })].Tag = r;
            }
            catch (Exception ex) { lblMsg.Text = "Error: " + ex.Message; }
        }

        void Usar()
        {
            // Nothing happens without a current row, for example when the list is empty.
            if (g.CurrentRow == null) return;
            // Each grid row carries its request, so a sorted grid still picks the right one.
            if (!(g.CurrentRow.Tag is string[] r)) return;
            Sel = r;
            // Sel[0] must hold an integer ID, since int.Parse throws otherwise; the request is
            // marked "usado" before the dialog closes with OK.
            FactQr.SetEstado(int.Parse(Sel[0]), "usado");
            DialogResult = DialogResult.OK; Close();
        }
    }
}
