/*
 * Collects a client's fiscal data in a fixed-size modal dialog. With a positive id the dialog
 * pre-fills from the stored record; otherwise it preselects default catalog entries. Save checks
 * the required text fields, copies trimmed values into the public Out fields and persists them
 * through FacturaData.SaveCliente. It then stores the returned id back in ClienteID and closes
 * with OK, so the caller reads ClienteID and the Out fields only after an OK result. Save errors
 * appear in the red message label and keep the dialog open. Observaciones is saved but has no Out
 * field.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace FenlaLor
{
    // Alta / edicion de un cliente de factura con los campos del portal (Nombre*, RFC*, Uso*, Regimen*, Email*, Email opcional No.2, C.P.* y Observaciones).
    internal class FacturaClienteForm : Form
    {
        /// <summary>
        /// Zero or negative means a new client. After a successful save it holds the id returned by
        /// SaveCliente, which can be an existing record matched by RFC or name rather than a new
        /// one.
        /// </summary>
        public int ClienteID = 0;
        /// <summary>
        /// Set by Save just before the store call. After a failed save they hold the attempted
        /// values while DialogResult is not OK.
        /// </summary>
        public string OutNombre = "", OutRfc = "", OutUso = "", OutReg = "", OutEmail = "", OutEmail2 = "", OutCp = "";
        TextBox tbNombre, tbRfc, tbEmail, tbEmail2, tbCp, tbObs;
        ComboBox cbUso, cbReg;
        Label msg;

        public FacturaClienteForm(int id)
        {
            ClienteID = id;
            Text = id > 0 ? "Editar datos fiscales" : "Nuevo cliente";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(640, 500);
            Font = new Font("Microsoft YaHei", 11F);
            FormBorderStyle = FormBorderStyle.FixedDialog; MinimizeBox = false; MaximizeBox = false;

            Label ti = new Label();
            ti.Text = id > 0 ? "Editar datos fiscales del cliente" : "Nuevo cliente (datos fiscales)";
            ti.Font = new Font("Microsoft YaHei", 13F, FontStyle.Bold); ti.ForeColor = ZcbTheme.Primary;
            ti.SetBounds(16, 12, 608, 32); ti.TextAlign = ContentAlignment.MiddleLeft; Controls.Add(ti);

            // Rows start below the title: text rows advance 46 px and combo rows 42 px. Nombre
            // sits at 58, RFC at 104, Uso at 150, Regimen at 192, Email at 234, Email 2 at 280,
            // C.P. at 326 and Observaciones at 372, which leaves the message at 418, just above
            // the buttons fixed at 448.
            int y = 58;
            tbNombre = AddText("Nombre / Razon Social  *", y); y += 46;
            tbRfc = AddText("RFC  *", y); y += 46;
            Label l1 = new Label(); l1.Text = "Uso de la factura  *"; l1.SetBounds(16, y + 4, 170, 26); Controls.Add(l1);
            // DropDownList allows only catalog entries, so every selected item has the "code -
            // description" shape that CatCode splits.
            cbUso = new ComboBox(); cbUso.SetBounds(190, y, 434, 28); cbUso.DropDownStyle = ComboBoxStyle.DropDownList;
            FacturaData.FillCat(cbUso, FacturaData.USO); Controls.Add(cbUso); y += 42;
            Label l2 = new Label(); l2.Text = "Regimen fiscal  *"; l2.SetBounds(16, y + 4, 170, 26); Controls.Add(l2);
            cbReg = new ComboBox(); cbReg.SetBounds(190, y, 434, 28); cbReg.DropDownStyle = ComboBoxStyle.DropDownList;
            FacturaData.FillCat(cbReg, FacturaData.REGIMEN); Controls.Add(cbReg); y += 42;
            tbEmail = AddText("E-Mail  *", y); y += 46;
            tbEmail2 = AddText("E-Mail opcional No.2", y); y += 46;
            tbCp = AddText("Codigo Postal (C.P.)  *", y); y += 46;
            Label l3 = new Label(); l3.Text = "Observaciones (opcional)"; l3.SetBounds(16, y + 4, 170, 26); Controls.Add(l3);
            tbObs = new TextBox(); tbObs.SetBounds(190, y, 434, 28); Controls.Add(tbObs); y += 46;

            // Validation and save errors are written here instead of in a message box, so the user
            // can correct the field without closing anything.
            msg = new Label(); msg.SetBounds(16, y, 608, 26); msg.ForeColor = Color.FromArgb(192, 57, 43); Controls.Add(msg);

            Button b = new Button(); b.Text = "Guardar cliente"; b.SetBounds(190, 448, 200, 38); b.BackColor = ZcbTheme.Primary; b.ForeColor = Color.White; b.FlatStyle = FlatStyle.Flat;
            b.Click += delegate { Save(); }; Controls.Add(b);
            Button c = new Button(); c.Text = "Cancelar (Esc)"; c.SetBounds(410, 448, 200, 38);
            c.Click += delegate { DialogResult = DialogResult.Cancel; Close(); }; Controls.Add(c);
            // KeyPreview lets the form see Esc before the focused control does, and
            // SuppressKeyPress stops the key from reaching that control.
            KeyPreview = true;
            KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; DialogResult = DialogResult.Cancel; Close(); } };

            if (id > 0) LoadCliente();
            // Valores por defecto frecuentes para CFDI 4.0: Uso G03 (Gastos en general) y Regimen 601,
            // para no forzar a escoger el mismo de la larga lista cada vez que se factura.
            if (id <= 0) { FacturaData.SelectCat(cbUso, "G03"); FacturaData.SelectCat(cbReg, "601"); }
            Fit.Enable(this);
        }

        /// <summary>
        /// Adds a caption at x=16 and a text box at x=190 on the same row, with the caption 4 px
        /// lower than the box. It returns the box so the caller can keep it in a field.
        /// </summary>
        TextBox AddText(string label, int y)
        {
            Label l = new Label(); l.Text = label; l.SetBounds(16, y + 4, 170, 26); Controls.Add(l);
            TextBox t = new TextBox(); t.SetBounds(190, y, 434, 28); Controls.Add(t);
            return t;
        }
        void LoadCliente()
        {
            // Indexes 0 to 7 follow the SELECT order in FacturaData.Cliente: Nombre, RFC, Uso,
            // Regimen, Email, Email2, CP, Observacion. When no row exists the fields stay blank,
            // and the new-client defaults are not applied because id is positive.
            string[] c = FacturaData.Cliente(ClienteID);
            if (c == null) return;
            tbNombre.Text = c[0]; tbRfc.Text = c[1];
            // A stored code missing from the catalog leaves the combo with no selection, and
            // CatCode then yields an empty code on save.
            FacturaData.SelectCat(cbUso, c[2]); FacturaData.SelectCat(cbReg, c[3]);
            tbEmail.Text = c[4]; tbEmail2.Text = c[5]; tbCp.Text = c[6]; tbObs.Text = c[7];
        }
        void Save()
        {
            // Checks run in field order and stop at the first missing value. Whitespace-only text
            // counts as missing, and Email 2 and Observaciones are not checked.
            if (tbNombre.Text.Trim() == "") { msg.Text = "Falta: Nombre / Razon Social"; return; }
            if (tbRfc.Text.Trim() == "") { msg.Text = "Falta: RFC"; return; }
            if (tbEmail.Text.Trim() == "") { msg.Text = "Falta: E-Mail"; return; }
            if (tbCp.Text.Trim() == "") { msg.Text = "Falta: C.P. (obligatorio CFDI 4.0)"; return; }
            // RFC is trimmed and uppercased before storing. SaveCliente compares RFCs trimmed and
            // uppercased as well.
            OutNombre = tbNombre.Text.Trim(); OutRfc = tbRfc.Text.Trim().ToUpper();
            OutUso = FacturaData.CatCode(cbUso); OutReg = FacturaData.CatCode(cbReg);
            OutEmail = tbEmail.Text.Trim(); OutEmail2 = tbEmail2.Text.Trim(); OutCp = tbCp.Text.Trim();
            try
            {
                // SaveCliente can return a different id than the one passed in when a new client
                // matches an existing RFC or name, so ClienteID is overwritten with the result.
                ClienteID = FacturaData.SaveCliente(ClienteID, OutNombre, OutRfc, OutUso, OutReg, OutEmail, OutEmail2, OutCp, tbObs.Text.Trim());
                // Closing with OK happens only after the store call returns without throwing.
                DialogResult = DialogResult.OK; Close();
            }
            catch (Exception ex) { msg.Text = "Error al guardar: " + ex.Message; }
        }
    }
}
