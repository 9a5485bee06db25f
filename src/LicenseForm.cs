/*
 * Shows a modal registration dialog that displays this machine's code and accepts a license token,
 * either pasted by hand or fetched from an activation server. A pasted token goes through Activar,
 * which verifies it against the machine code, saves it and closes with OK. Remote registration
 * sends the machine code in a GET request, and HandleResp reads the reply. A signed token is
 * verified and saved. A revoke reply stops polling. Any other reply starts a five-second timer
 * that repeats the request. The caller reads DialogResult: OK only after a token verified, Cancel
 * on close or Escape.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace FenlaLor
{
    internal class LicenseForm : Form
    {
        /// <summary>
        /// Text shown in the message label when the dialog opens; a null reason becomes an empty
        /// string.
        /// </summary>
        private readonly string motivo;
        private TextBox tbCode;
        private Label lblMsg, lblExp;
        /// <summary>
        /// HandleResp creates this on the first pending reply and disposes it once a token is
        /// accepted or revoked; null means no polling is active.
        /// </summary>
        private Timer poll;

        public LicenseForm(string motivoInicial)
        {
            motivo = motivoInicial ?? "";
            Text = "Registro de WukongPOS";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(720, 466);
            Font = new Font("Microsoft YaHei", 10.5f);
            FormBorderStyle = FormBorderStyle.FixedDialog; MinimizeBox = false; MaximizeBox = false;

            Label t = new Label();
            t.Text = "REGISTRO DE WUKONGPOS  /  软件注册";
            t.Font = new Font("Microsoft YaHei", 15f, FontStyle.Bold); t.ForeColor = ZcbTheme.Primary;
            t.SetBounds(0, 12, 720, 32); t.TextAlign = ContentAlignment.MiddleCenter; Controls.Add(t);

            Label a1 = new Label(); a1.Text = "1) Envie este CODIGO DE EQUIPO al proveedor:"; a1.AutoSize = true;
            a1.SetBounds(20, 62, 660, 24); Controls.Add(a1);
            // The displayed code comes from the same MachineCode call that Activar and
            // RemoteRegister use, so a token issued for it matches at verification.
            TextBox tbMach = new TextBox(); tbMach.Text = PosLicense.MachineCode(); tbMach.ReadOnly = true;
            tbMach.Font = new Font("Consolas", 12f); tbMach.SetBounds(20, 88, 560, 30); Controls.Add(tbMach);
            Button bCopy = new Button(); bCopy.Text = "Copiar"; bCopy.SetBounds(592, 87, 108, 32);
            // Clipboard failures are swallowed. lblMsg is created later in the constructor but is
            // already assigned by the time a click can happen.
            bCopy.Click += delegate { try { Clipboard.SetText(tbMach.Text); lblMsg.Text = "Codigo copiado."; } catch { } };
            Controls.Add(bCopy);

            Label a2 = new Label(); a2.Text = "2) Pegue aqui el CODIGO DE REGISTRO recibido:"; a2.AutoSize = true;
            a2.SetBounds(20, 136, 660, 24); Controls.Add(a2);
            // Multiline so a long token can wrap when pasted; Activar strips the line breaks again
            // before verifying.
            tbCode = new TextBox(); tbCode.Font = new Font("Consolas", 10f); tbCode.Multiline = true;
            tbCode.ScrollBars = ScrollBars.Vertical; tbCode.SetBounds(20, 162, 680, 90); Controls.Add(tbCode);

            Button bAct = new Button(); bAct.Text = "ACTIVAR  /  注册"; bAct.SetBounds(20, 258, 680, 40);
            bAct.BackColor = Color.FromArgb(30, 126, 70); bAct.ForeColor = Color.White;
            bAct.FlatStyle = FlatStyle.Flat; bAct.Font = new Font("Microsoft YaHei", 12f, FontStyle.Bold);
            bAct.Click += delegate { Activar(); }; Controls.Add(bAct);

            // Registro remoto contra el servidor de activación
            Button bRem = new Button();
            bRem.Text = "REGISTRO REMOTO  /  远程注册（推荐）";
            bRem.SetBounds(20, 302, 680, 40);
            bRem.BackColor = Color.FromArgb(21, 101, 192);
            bRem.ForeColor = Color.White;
            bRem.FlatStyle = FlatStyle.Flat;
            bRem.Font = new Font("Microsoft YaHei", 11f, FontStyle.Bold);
            bRem.Click += delegate { RemoteRegister(); };
            Controls.Add(bRem);

            lblExp = new Label(); lblExp.AutoSize = true; lblExp.SetBounds(20, 348, 680, 24);
            lblExp.ForeColor = Color.FromArgb(90, 100, 115);
            Controls.Add(lblExp);
            lblMsg = new Label(); lblMsg.SetBounds(20, 372, 680, 46); lblMsg.ForeColor = Color.FromArgb(192, 57, 43);
            lblMsg.Text = motivo; Controls.Add(lblMsg);

            Button bX = new Button(); bX.Text = "Cerrar (Esc)"; bX.SetBounds(20, 420, 680, 32);
            bX.Click += delegate { DialogResult = DialogResult.Cancel; Close(); }; Controls.Add(bX);

            // KeyPreview lets the form see Escape before the focused text box does, so Escape
            // cancels from any field.
            KeyPreview = true;
            KeyDown += delegate(object s, KeyEventArgs e)
            { if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; DialogResult = DialogResult.Cancel; Close(); } };
            // Focus goes to the token box once the form is visible, since focusing before Shown
            // has no visible control to land on.
            Shown += delegate { tbCode.Focus(); };
            FenlaLor.Fit.Enable(this);
        }

        private void RemoteRegister()
        {
            // The request runs synchronously with a 12-second timeout. A connection failure only
            // turns the message red and suggests the paste method.
            string mc = PosLicense.MachineCode();
            lblMsg.ForeColor = Color.FromArgb(21, 101, 192);
            lblMsg.Text = "正在向服务器登记设备码…";
            try { HandleResp(PosLicense.HttpGet(Url(mc), 12000), mc); }
            catch (Exception ex)
            {
                lblMsg.ForeColor = Color.FromArgb(192, 57, 43);
                lblMsg.Text = "无法连接注册服务器：" + ex.Message + "\n（可改用下面的粘贴方式）";
            }
        }
        private static string Url(string mc)
        {
            string u = PosLicense.ActivUrl();
            // Adds the machine code as the sn parameter, using & when the configured URL already
            // has a query string: with base "…?x=1" and code TERM:AB the result ends in
            // "?x=1&sn=TERM%3AAB".
            return u + (u.Contains("?") ? "&" : "?") + "sn=" + Uri.EscapeDataString(mc);
        }
        private void HandleResp(string resp, string mc)
        {
            // The reply protocol has three cases: "OK|" followed by a token, text starting with
            // "REVOKE", or anything else, which means the request is still pending.
            string r = (resp ?? "").Trim();
            if (r.StartsWith("OK|"))
            {
                string tok = r.Substring(3).Trim();
                string cli, ven, err2;
                // The server's token is still verified locally against this machine code before
                // saving, so a token issued for another machine is rejected with Verify's error
                // text.
                if (PosLicense.Verify(tok, mc, out cli, out ven, out err2))
                {
                    PosLicense.Save(tok);
                    // The timer is stopped before closing so later ticks cannot re-enter
                    // HandleResp on a closed form.
                    if (poll != null) { poll.Stop(); poll.Dispose(); poll = null; }
                    lblMsg.ForeColor = Color.FromArgb(30, 126, 70);
                    lblMsg.Text = "已激活！";
                    DialogResult = DialogResult.OK; Close(); return;
                }
                lblMsg.ForeColor = Color.FromArgb(192, 57, 43);
                lblMsg.Text = "服务器返回的码校验失败：" + err2; return;
            }
            if (r.StartsWith("REVOKE"))
            {
                if (poll != null) { poll.Stop(); poll.Dispose(); poll = null; }
                lblMsg.ForeColor = Color.FromArgb(192, 57, 43);
                lblMsg.Text = "本机授权已被撤销，请联系供应商。"; return;
            }
            lblMsg.ForeColor = Color.FromArgb(21, 101, 192);
            lblMsg.Text = "已提交设备码，等待管理员在后台开通…\n" + mc + "\n（开通后会自动激活，无需操作）";
            // The timer is created once and reused. Each tick repeats the same request and
            // swallows network errors, so polling continues until an OK or REVOKE reply arrives.
            if (poll == null)
            {
                poll = new Timer();
                poll.Interval = 5000;
                poll.Tick += delegate
                {
                    try { HandleResp(PosLicense.HttpGet(Url(mc), 12000), mc); } catch { }
                };
            }
            // Starting only when stopped leaves an already running poll untouched when this call
            // comes from one of its own ticks.
            if (!poll.Enabled) poll.Start();
        }

        private void Activar()
        {
            // Trims the token and removes all line breaks, so a token pasted across several lines
            // is verified as one string.
            string tok = (tbCode.Text ?? "").Trim().Replace("\r", "").Replace("\n", "");
            if (tok == "") { lblMsg.Text = "Pegue el codigo de registro."; return; }
            string cli, ven, err;
            if (!PosLicense.Verify(tok, PosLicense.MachineCode(), out cli, out ven, out err))
            { lblMsg.Text = "Codigo rechazado: " + err; return; }
            PosLicense.Save(tok);
            // An empty expiry from Verify means the token has no end date, and it is shown as
            // permanent.
            lblExp.Text = "Licencia de: " + cli + (ven == "" ? "   (permanente)" : "   vence: " + ven);
            MessageBox.Show("Registro correcto.\n\nCliente: " + cli + (ven == "" ? "\nVigencia: permanente" : "\nVence: " + ven), "Registrado", MessageBoxButtons.OK, MessageBoxIcon.Information);
            DialogResult = DialogResult.OK; Close();
        }
    }
}
