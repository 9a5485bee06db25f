/*
 * A dialog that drives the bulk download of received invoices in four user-triggered steps:
 * authenticate, request a date range, check the request status, then download packages and import
 * the XML files. Steps 1 and 2 first persist the on-screen credentials through SaveFields, then
 * call static SatDesc methods. The request id from step 2 is kept in idSol and the id box.
 * Verification fills SatDesc.IdPaquetes, which step 4 reads, so step 4 only works after a check
 * has returned packages. Every step reports through L into a colored, timestamped log.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.IO;

namespace FenlaLor
{
    // Descarga Masiva del SAT: recibo las facturas que me facturan (paquetes -> XMLCFDI)
    internal class SatDescargaForm : Form
    {
        /// <summary>
        /// Certificate path, key path, key password and RFC, prefilled from SatDesc when the form
        /// is built.
        /// </summary>
        TextBox tbCer, tbKey, tbPwd, tbRfc;
        /// <summary>
        /// dpA is the start of the requested range and dpB its end day.
        /// </summary>
        DateTimePicker dpA, dpB;
        RichTextBox log;
        /// <summary>
        /// Created on the first start of polling and reused afterwards.
        /// </summary>
        System.Windows.Forms.Timer tmrPoll;
        TextBox tbId;
        /// <summary>
        /// Last known request id, set by Paso2 and replaced by CurId whenever the id box holds
        /// text, so a pasted id wins.
        /// </summary>
        string idSol = "";

        public SatDescargaForm()
        {
            Text = "Descarga Masiva del SAT (facturas recibidas)";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(900, 640);
            Font = new Font("Microsoft YaHei", 10F);

            Label tit = new Label(); tit.Text = "Descarga Masiva del SAT  /  从 SAT 下载收到的发票";
            tit.Font = new Font("Microsoft YaHei", 13F, FontStyle.Bold);
            tit.ForeColor = ZcbTheme.Primary; tit.SetBounds(0, 8, 900, 28); tit.TextAlign = ContentAlignment.MiddleCenter;
            Controls.Add(tit);

            // y is the running top of the current row; each input row adds 31 px.
            int y = 42;
            Lbl("e.firma .cer (FIEL):", y); tbCer = Box(200, y, 600); BtnPick(806, y, (s2, e) => Pick(tbCer, "cer"));
            y += 31;
            Lbl("e.firma .key (FIEL):", y); tbKey = Box(200, y, 600); BtnPick(806, y, (s2, e) => Pick(tbKey, "key"));
            y += 31;
            Lbl("Contrasena llave:", y); tbPwd = Box(200, y, 220); tbPwd.UseSystemPasswordChar = true;
            y += 31;
            Lbl("RFC:", y); tbRfc = Box(200, y, 180);
            Lbl("Desde:", 420, y); dpA = Dtp(500, y); Lbl("Hasta:", 660, y); dpB = Dtp(740, y);
            y += 40;
            Button b1 = new Button(); b1.Text = "1) Autenticar"; b1.SetBounds(16, y, 150, 36); b1.Click += (s2, e) => Paso1(); Controls.Add(b1);
            Button b2 = new Button(); b2.Text = "2) Solicitar"; b2.SetBounds(174, y, 150, 36); b2.Click += (s2, e) => Paso2(); Controls.Add(b2);
            // The button passes itself so the polling code can switch its caption between
            // Verificar and Detener.
            Button b3 = new Button(); b3.Text = "3) Verificar"; b3.SetBounds(332, y, 150, 36); b3.Click += (s2, e) => TogglePoll(b3); Controls.Add(b3);
            Button b4 = new Button(); b4.Text = "4) Descargar y guardar"; b4.SetBounds(490, y, 230, 36);
            b4.BackColor = Color.FromArgb(30, 126, 70); b4.ForeColor = Color.White; b4.FlatStyle = FlatStyle.Flat; b4.Click += (s2, e) => Paso4(); Controls.Add(b4);
            Button bx = new Button(); bx.Text = "Cerrar (Esc)"; bx.SetBounds(730, y, 154, 36);
            bx.Click += (s2, e) => Close(); Controls.Add(bx);
            y += 46;
            Label lid = new Label(); lid.Text = "IdSolicitud (puede pegar una anterior):"; lid.AutoSize = true; lid.SetBounds(16, y + 4, 10, 24); Controls.Add(lid);
            tbId = new TextBox(); tbId.SetBounds(300, y, 584, 25); tbId.Font = new Font("Consolas", 9.5F); Controls.Add(tbId);
            y += 32;
            // The log fills the remaining client area; with y = 253 at this point it is 868 px
            // wide and 640 - 253 - 16 = 371 px tall.
            log = new RichTextBox(); log.SetBounds(16, y, 884 - 16, 640 - y - 16); log.ReadOnly = true; log.BackColor = Color.White; log.Font = new Font("Consolas", 9.5F);
            log.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom;
            Controls.Add(log);
            // KeyPreview lets the form see Escape before the focused control, and SuppressKeyPress
            // keeps the key from reaching that control.
            KeyPreview = true; KeyDown += (s2, e) => { if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; Close(); } };

            // autollenar de la configuracion (si ya se hizo el proceso antes queda guardado)
            tbCer.Text = SatDesc.Cer; tbKey.Text = SatDesc.Key; tbPwd.Text = SatDesc.Pwd; tbRfc.Text = SatDesc.Rfc;
            // The default range runs from the first of the current month to today, for example the
            // 1st to the 15th when today is the 15th.
            DateTime dh = DateTime.Today; dpA.Value = new DateTime(dh.Year, dh.Month, 1); dpB.Value = dh;
            L("Listo. Llene la FIEL y siga los pasos 1 -> 4.", Color.FromArgb(90, 100, 115));
            FenlaLor.Fit.Enable(this);
        }

        /// <summary>
        /// Labels sit 4 px below the row top so they line up with the 25 px text boxes; AutoSize
        /// replaces the width of 10.
        /// </summary>
        void Lbl(string s, int y) { Label x = new Label(); x.Text = s; x.AutoSize = true; x.SetBounds(16, y + 4, 10, 24); Controls.Add(x); }
        void Lbl(string s, int x, int y) { Label l = new Label(); l.Text = s; l.AutoSize = true; l.SetBounds(x, y + 4, 10, 24); Controls.Add(l); }
        TextBox Box(int x, int y, int w) { TextBox t = new TextBox(); t.SetBounds(x, y, w, 25); Controls.Add(t); return t; }
        DateTimePicker Dtp(int x, int y) { DateTimePicker d = new DateTimePicker(); d.Format = DateTimePickerFormat.Custom; d.CustomFormat = "yyyy-MM-dd"; d.SetBounds(x, y, 130, 25); Controls.Add(d); return d; }
        /// <summary>
        /// The pick button is moved up 2 px and made 29 px tall so it frames the 25 px box beside
        /// it.
        /// </summary>
        void BtnPick(int x, int y, EventHandler h) { Button b = new Button(); b.Text = "..."; b.SetBounds(x, y - 2, 44, 29); b.Click += h; Controls.Add(b); }
        void Pick(TextBox tb, string ext)
        {
            // Any ext other than "cer" gets the key filter; the box changes only when the dialog
            // returns OK.
            using (OpenFileDialog o = new OpenFileDialog()) { o.Filter = ext == "cer" ? "Certificado (*.cer)|*.cer|Todos (*.*)|*.*" : "Llave (*.key)|*.key|Todos (*.*)|*.*"; if (o.ShowDialog() == DialogResult.OK) tb.Text = o.FileName; }
        }
        // guarda lo que esta en pantalla a la configuracion (no depende de "Guardar")
        void SaveFields()
        {
            // Paths are trimmed, but the password is stored exactly as typed, because spaces may
            // belong to it; the RFC is also upper-cased.
            FactCfg.Set("fac_sat_cer", tbCer.Text.Trim());
            FactCfg.Set("fac_sat_key", tbKey.Text.Trim());
            FactCfg.Set("fac_sat_pwd", tbPwd.Text);
            FactCfg.Set("fac_sat_rfc", tbRfc.Text.Trim().ToUpper());
        }
        void L(string s, Color c)
        {
            // The selection is moved to the end before appending so the color applies only to the
            // new line, and it is then reset to the default color. Any exception is swallowed, so
            // logging never interrupts a step.
            try { log.SelectionStart = log.TextLength; log.SelectionLength = 0; log.SelectionColor = c; log.AppendText("[" + DateTime.Now.ToString("HH:mm:ss") + "] " + s + "\n"); log.SelectionColor = log.ForeColor; log.ScrollToCaret(); } catch { }
        }
        // texto de lo que esta en la caja del idSolicitud (editable a mano)
        string CurId()
        {
            string t = (tbId.Text ?? "").Trim();
            // An empty box keeps the previous idSol, so clearing the box does not forget the id
            // from step 2.
            if (t.Length > 0) idSol = t;
            return idSol;
        }
        // "3) Verificar" se convierte en un proceso que se repite solo cada 20 segundos hasta
        // que el SAT responda que el paquete esta listo. Asi no hay que ir pulsando el boton
        // ni esperar a que salga ningun mensaje aparte.
        void TogglePoll(Button b3)
        {
            // A press while the timer is enabled acts as stop and leaves the current id untouched.
            if (tmrPoll != null && tmrPoll.Enabled)
            {
                tmrPoll.Stop();
                b3.Text = "3) Verificar";
                L("Verificacion automatica detenida.", Color.FromArgb(90, 100, 115));
                return;
            }
            if (CurId() == "")
            {
                L("Ponga un IdSolicitud (paso 2 o pegue uno anterior).", Color.FromArgb(192, 57, 43));
                return;
            }
            // The counter restarts so each run's log entries are numbered from 1.
            pollN = 0;
            // The Tick handler is attached only when the timer is created, which avoids stacking
            // duplicate handlers on repeated presses.
            if (tmrPoll == null)
            {
                tmrPoll = new System.Windows.Forms.Timer();
                tmrPoll.Interval = 20000;
                tmrPoll.Tick += (s2, e) => PollOnce(b3);
            }
            b3.Text = "3) Detener";
            L("Verificacion automatica cada 20 s (vuelva a pulsar 3) para detener).", Color.FromArgb(90, 100, 115));
            // The first check runs right away instead of waiting for an interval.
            PollOnce(b3);     // la primera enseguida
        }
        int pollN;
        void PollOnce(Button b3)
        {
            try
            {
                pollN++;
                // A negative code means the call itself failed, and SatDesc.LastError holds the
                // reason.
                int cod = SatDesc.Verificar(CurId());
                if (cod < 0) { L("3) FALLO: " + SatDesc.LastError, Color.FromArgb(192, 57, 43)); return; }
                // Codes 1 to 6 map to state names; any other value is shown as "codigo" followed
                // by the number.
                string es = cod == 1 ? "Aceptada" : cod == 2 ? "En proceso" : cod == 3 ? "Terminada (lista)"
                    : cod == 4 ? "Error" : cod == 5 ? "Rechazada" : cod == 6 ? "Vencida" : "codigo " + cod;
                // State 3 means the packages are ready, so their ids are listed and the timer is
                // stopped.
                if (cod == 3)
                {
                    L("(" + pollN + ") Estado: 3 = Terminada   paquetes: " + SatDesc.IdPaquetes.Count + "   CFDI: " + SatDesc.NumCfdis + "   -> pulse 4) Descargar y guardar",
                      Color.FromArgb(30, 126, 70));
                    foreach (string pk in SatDesc.IdPaquetes) L("   paquete: " + pk, Color.FromArgb(90, 100, 115));
                    if (tmrPoll != null) tmrPoll.Stop();
                    if (b3 != null) b3.Text = "3) Verificar";
                }
                else if (cod == 4 || cod == 5 || cod == 6)
                {
                    // States 4, 5 and 6 are final failures, so polling stops here too.
                    L("(" + pollN + ") Estado: " + cod + " = " + es + "   " + SatDesc.LastError, Color.FromArgb(192, 57, 43));
                    if (tmrPoll != null) tmrPoll.Stop();
                    if (b3 != null) b3.Text = "3) Verificar";
                }
                else
                {
                    // States 1, 2 and unknown codes only log, leaving the timer as it is.
                    L("(" + pollN + ") Estado: " + cod + " = " + es + "   Paquetes: " + SatDesc.IdPaquetes.Count, Color.FromArgb(200, 140, 0));
                }
            }
            catch (Exception ex) { L("3) " + ex.Message, Color.FromArgb(192, 57, 43)); }
        }

        void Paso1()
        {
            // Fields are saved before the RFC check, so even a rejected entry is persisted.
            SaveFields();
            if (tbRfc.Text.Trim() == "") { L("Falta el RFC.", Color.FromArgb(192, 57, 43)); return; }
            // DoEvents repaints the log before the blocking call.
            L("1) Autenticando con el SAT ...", Color.FromArgb(90, 100, 115)); Application.DoEvents();
            string t = SatDesc.Autenticar();
            // An empty token string signals failure.
            if (t != "") L("OK. Token recibido (" + t.Length + " caracteres).", Color.FromArgb(30, 126, 70));
            else L("FALLO: " + SatDesc.LastError, Color.FromArgb(192, 57, 43));
        }
        void Paso2()
        {
            SaveFields();
            L("2) Solicitando descarga de RECIBIDAS (" + dpA.Value.ToString("yyyy-MM-dd") + " a " + dpB.Value.ToString("yyyy-MM-dd") + ") ...", Color.FromArgb(90, 100, 115)); Application.DoEvents();
            // Hasta = FIN del dia final (23:59:59), para no dejar fuera las facturas de la noche.
            idSol = SatDesc.Solicitar(dpA.Value, dpB.Value.AddDays(1).AddSeconds(-1), "");
            if (idSol != "") L("OK. IdSolicitud = " + idSol + "  (guarde este id; el SAT suele tardar minutos)", Color.FromArgb(30, 126, 70));
            // The id box is updated only on success; the else belongs to this if and logs the
            // failure.
            if (idSol != "") tbId.Text = idSol;
            else L("FALLO: " + SatDesc.LastError, Color.FromArgb(192, 57, 43));
        }
        void Paso3()
        {
            // Unlike polling, this reads idSol directly, so a pasted id counts only after CurId
            // has copied it.
            if (idSol == "") { L("Primero haga el paso 2 (Solicitar).", Color.FromArgb(192, 57, 43)); return; }
            L("3) Verificando " + idSol + " ...", Color.FromArgb(90, 100, 115)); Application.DoEvents();
            int cod = SatDesc.Verificar(idSol);
            string es = cod == 1 ? "Aceptada" : cod == 2 ? "En proceso" : cod == 3 ? "Terminada (lista)"
                : cod == 4 ? "Error" : cod == 5 ? "Rechazada" : cod == 6 ? "Vencida" : "codigo " + cod;
            if (cod < 0) { L("FALLO: " + SatDesc.LastError, Color.FromArgb(192, 57, 43)); return; }
            L("Estado: " + cod + " = " + es + "   Paquetes: " + SatDesc.IdPaquetes.Count,
              cod == 3 ? Color.FromArgb(30, 126, 70) : Color.FromArgb(200, 140, 0));
            foreach (string pk in SatDesc.IdPaquetes) L("   paquete: " + pk, Color.FromArgb(90, 100, 115));
        }
        void Paso4()
        {
            // Without a package list from a verification there is nothing to download.
            if (SatDesc.IdPaquetes.Count == 0) { L("No hay paquetes. Haga el paso 3 y espere a que el estado sea 3 (Terminada).", Color.FromArgb(192, 57, 43)); return; }
            string carp = FactRec.Dir;
            L("4) Descargando " + SatDesc.IdPaquetes.Count + " paquete(s) a " + carp + " ...", Color.FromArgb(90, 100, 115)); Application.DoEvents();
            int tot = 0, nreg = 0;
            foreach (string pk in SatDesc.IdPaquetes)
            {
                L("   bajando paquete " + pk + " ...", Color.FromArgb(90, 100, 115)); Application.DoEvents();
                byte[] z = SatDesc.Descargar(pk);
                // A null result skips that package and continues with the rest, so one failure
                // does not stop the others.
                if (z == null) { L("   FALLO: " + SatDesc.LastError, Color.FromArgb(192, 57, 43)); continue; }
                int n = SatDesc.ExtraerZip(z, carp);
                tot += n;
                L("   extraidos " + n + " XML (total " + tot + ")", Color.FromArgb(30, 126, 70));
            }
            // registrar en la tabla de recibidas
            try
            {
                if (System.IO.Directory.Exists(carp))
                {
                    // Every XML in the folder is imported, not just this run's, so nreg can
                    // include files from earlier downloads. An empty return from Importar counts
                    // as registered, and an exception ends the loop while keeping the count so
                    // far.
                    foreach (string f in System.IO.Directory.GetFiles(carp, "*.xml"))
                    {
                        string er = FactRec.Importar(f, false);
                        if (er == "") nreg++;
                    }
                }
            }
            catch { }
            L("Listo. XML en carpeta: " + tot + "   registrados en la base: " + nreg, Color.FromArgb(30, 126, 70));
            // The summary repeats the totals in a message box so the result is seen even if the
            // log is not read.
            MessageBox.Show("Descarga terminada.\n\nXML extraidos: " + tot + "\nRegistrados: " + nreg + "\nCarpeta: " + carp,
                            "Descarga del SAT", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
