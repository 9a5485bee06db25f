/*
 * Dialog for choosing the certificate (.cer) and key (.key) files plus their password, storing the
 * paths and password through FactCfg, and posting both files base64-encoded inside a JSON body to
 * the /3/credentials endpoint under FactCfg.Base. The constructor lays out controls at fixed
 * coordinates, fills them from stored settings with Load_, and then calls Fit.Enable. Upload
 * always runs Save first, so the values sent are the ones just stored. Every result and error is
 * shown in lblMsg rather than in message boxes.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Forms;

namespace FenlaLor
{
    // CSD: archivos guardados localmente + subida a Facturama (JSON con base64).
    internal class FacturaCsdForm : Form
    {
        /// <summary>
        /// Hold the paths and password shown to the user; Save and Upload read them directly.
        /// </summary>
        TextBox tbCer, tbKey, tbPwd;
        Label lblMsg;

        public FacturaCsdForm()
        {
            Text = "Certificado (CSD)";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(740, 340);
            Font = new Font("Microsoft YaHei", 10.5f);
            FormBorderStyle = FormBorderStyle.FixedDialog; MinimizeBox = false; MaximizeBox = false;
            Label title = new Label(); title.Text = "Certificado de Sello Digital (CSD)"; title.Font = new Font("Microsoft YaHei", 13, FontStyle.Bold); title.ForeColor = ZcbTheme.Primary; title.SetBounds(0, 10, 740, 30); title.TextAlign = ContentAlignment.MiddleCenter; Controls.Add(title);
            Label info = new Label(); info.Text = "Facturama administra el CSD de tu RFC en su portal. Aqui puedes guardarlos y probar el envio."; info.SetBounds(16, 46, 708, 26); info.ForeColor = Color.FromArgb(90, 100, 115); Controls.Add(info);
            int y = 84;
            Label la = new Label(); la.Text = "Archivo .cer:"; la.AutoSize = true; la.SetBounds(16, y + 3, 110, 24); Controls.Add(la);
            tbCer = new TextBox(); tbCer.SetBounds(140, y, 480, 26); Controls.Add(tbCer);
            // Each button passes its own text box and extension, so one Pick method serves both
            // file choices.
            Button bc = new Button(); bc.Text = "..."; bc.SetBounds(630, y - 2, 44, 30); bc.Click += (s, e) => Pick(tbCer, "cer"); Controls.Add(bc);
            y += 38;
            Label lb = new Label(); lb.Text = "Archivo .key:"; lb.AutoSize = true; lb.SetBounds(16, y + 3, 110, 24); Controls.Add(lb);
            tbKey = new TextBox(); tbKey.SetBounds(140, y, 480, 26); Controls.Add(tbKey);
            Button bk = new Button(); bk.Text = "..."; bk.SetBounds(630, y - 2, 44, 30); bk.Click += (s, e) => Pick(tbKey, "key"); Controls.Add(bk);
            y += 38;
            Label lp = new Label(); lp.Text = "Password CSD:"; lp.AutoSize = true; lp.SetBounds(16, y + 3, 120, 24); Controls.Add(lp);
            tbPwd = new TextBox(); tbPwd.SetBounds(140, y, 300, 26); tbPwd.UseSystemPasswordChar = true; Controls.Add(tbPwd);
            y += 42;
            Button bs = new Button(); bs.Text = "Guardar"; bs.SetBounds(140, y, 140, 36); bs.BackColor = ZcbTheme.Primary; bs.ForeColor = Color.White; bs.FlatStyle = FlatStyle.Flat; bs.Click += (s, e) => Save(); Controls.Add(bs);
            Button bu = new Button(); bu.Text = "Subir a Facturama"; bu.SetBounds(300, y, 180, 36); bu.Click += (s, e) => Upload(); Controls.Add(bu);
            Button bx = new Button(); bx.Text = "Cerrar (Esc)"; bx.SetBounds(500, y, 150, 36); bx.Click += (s, e) => Close(); Controls.Add(bx);
            y += 46;
            lblMsg = new Label(); lblMsg.SetBounds(16, y, 708, 50); lblMsg.ForeColor = Color.FromArgb(90, 100, 115); Controls.Add(lblMsg);
            // KeyPreview lets the form see Escape before the focused text box does, so Escape
            // closes the dialog from any field.
            KeyPreview = true;
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; Close(); } };
            // Load_ must run after the three text boxes exist, since it writes into them.
            Load_();
            Fit.Enable(this);
        }

        void Pick(TextBox tb, string ext)
        {
            using (OpenFileDialog dlg = new OpenFileDialog())
            {
                // Any extension other than "cer" gets the key filter; the second entry in each
                // filter allows picking any file.
                dlg.Filter = ext == "cer" ? "Certificado (*.cer)|*.cer|Todos (*.*)|*.*" : "Llave (*.key)|*.key|Todos (*.*)|*.*";
                // On cancel the box keeps its previous text.
                if (dlg.ShowDialog() == DialogResult.OK) tb.Text = dlg.FileName;
            }
        }

        void Load_()
        {
            tbCer.Text = FactCfg.Get("fac_csd_cer", "");
            tbKey.Text = FactCfg.Get("fac_csd_key", "");
            tbPwd.Text = FactCfg.Get("fac_csd_pwd", "");
        }

        void Save()
        {
            // Paths are trimmed, while the password is stored exactly as typed.
            FactCfg.Set("fac_csd_cer", tbCer.Text.Trim());
            FactCfg.Set("fac_csd_key", tbKey.Text.Trim());
            FactCfg.Set("fac_csd_pwd", tbPwd.Text);
            lblMsg.Text = "Guardado (local).";
        }

        void Upload()
        {
            // Saving first keeps the stored paths equal to what is uploaded, even if the upload
            // then fails.
            Save();
            if (tbCer.Text.Trim() == "" || tbKey.Text.Trim() == "") { lblMsg.Text = "Seleccione .cer y .key."; return; }
            // Without a stored service user the request is not attempted.
            if (FactCfg.Usuario == "") { lblMsg.Text = "Configure Facturama (usuario/password) primero."; return; }
            try
            {
                // Read errors such as a missing or locked file fall to the generic catch and show
                // as "Error:".
                string cerB64 = Convert.ToBase64String(File.ReadAllBytes(tbCer.Text.Trim()));
                string keyB64 = Convert.ToBase64String(File.ReadAllBytes(tbKey.Text.Trim()));
                // Each value passes through FactPac.J before being joined into a JSON object with
                // keys Rfc, Certificate, PrivateKey and PrivateKeyPassword; the RFC comes from
                // FactCfg.EmisorRfc, not from this form.
                string body = "{\"Rfc\":" + FactPac.J(FactCfg.EmisorRfc) + ",\"Certificate\":" + FactPac.J(cerB64) + ",\"PrivateKey\":" + FactPac.J(keyB64) + ",\"PrivateKeyPassword\":" + FactPac.J(tbPwd.Text) + "}";
                HttpWebRequest r = (HttpWebRequest)WebRequest.Create(FactCfg.Base + "/3/credentials");
                r.Method = "POST"; r.ContentType = "application/json";
                // Basic authentication: user and password joined by a colon, UTF-8 encoded, then
                // base64; user a with password b sends base64 of "a:b".
                r.Headers["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(FactCfg.Usuario + ":" + FactCfg.Password));
                // ContentLength is set to the byte count before the request stream is opened and
                // written.
                byte[] data = Encoding.UTF8.GetBytes(body); r.ContentLength = data.Length;
                using (Stream s = r.GetRequestStream()) s.Write(data, 0, data.Length);
                using (HttpWebResponse resp = (HttpWebResponse)r.GetResponse())
                    lblMsg.Text = "Respuesta: " + (int)resp.StatusCode + " " + resp.StatusDescription;
            }
            catch (WebException we)
            {
                // A null Response means no HTTP answer arrived (for example a connection failure
                // or timeout), so "(sin HTTP)" is shown; otherwise the numeric status code is
                // shown.
                string code = we.Response == null ? "(sin HTTP)" : ((int)((HttpWebResponse)we.Response).StatusCode).ToString();
                lblMsg.Text = "Fallo: " + code + "  " + we.Message;
            }
            catch (Exception ex) { lblMsg.Text = "Error: " + ex.Message; }
        }
    }
}
