/*
 * Edits the same VgCfg global-sale rules, with the same fields, through a layout built by two
 * helpers. Head and Row take the vertical position by ref and advance it, so each control lands
 * below the previous one. LoadRules copies VgCfg's values into the controls, and Save parses them
 * and passes them to VgCfg.Save.
 */
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace FenlaLor
{
    // Reglas de Venta Global (filtro de tickets)
    internal class VentaGlobalLimitsForm : Form
    {
        TextBox tbMaxTicket, tbMinTk, tbMaxTk;
        CheckBox ckHab;
        Label lblMsg;
        public VentaGlobalLimitsForm()
        {
            Text = "Reglas de Venta Global"; StartPosition = FormStartPosition.CenterParent;
            ClientSize = new System.Drawing.Size(560, 430);
            Font = new Font("Microsoft YaHei", 10.5F);
            FormBorderStyle = FormBorderStyle.FixedDialog; MinimizeBox = false; MaximizeBox = false;
            var t = new Label { Text = "Reglas de Venta Global", Font = new Font("Microsoft YaHei", 13F, FontStyle.Bold),
                                ForeColor = ZcbTheme.Primary }; t.SetBounds(0, 10, 560, 30); t.TextAlign = ContentAlignment.MiddleCenter; Controls.Add(t);
            int y = 52;

            // The layout starts at y 58. Head adds 28 and each Row adds 32, so the checkbox sits
            // at 182, the buttons at 216 and the status label at 262.
            y += 6;
            Head("Filtro de tickets a agrupar", ref y);
            Row("Monto maximo por ticket MXN:", ref y, out tbMaxTicket);
            Row("Minimo de tickets:", ref y, out tbMinTk);
            Row("Maximo de tickets:", ref y, out tbMaxTk);
            ckHab = new CheckBox { Text = "Funcion Venta Global habilitada" }; ckHab.SetBounds(230, y, 300, 26); Controls.Add(ckHab);
            y += 34;

            var bs = new Button { Text = "Guardar", BackColor = ZcbTheme.Primary, ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            bs.SetBounds(120, y, 150, 38); bs.Click += (s, e) => Save(); Controls.Add(bs);
            var bc = new Button { Text = "Cerrar (Esc)" }; bc.SetBounds(290, y, 150, 38); bc.Click += (s, e) => Close(); Controls.Add(bc);
            y += 46;
            lblMsg = new Label { ForeColor = Color.FromArgb(30, 126, 70) }; lblMsg.SetBounds(20, y, 520, 26); Controls.Add(lblMsg);
            KeyPreview = true; KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; Close(); } };
            // LoadRules is called only after every control is created, because it writes into all of
            // them.
            LoadRules();
            Fit.Enable(this);
        }
        void Head(string s, ref int y)
        {
            var l = new Label { Text = s, Font = new Font("Microsoft YaHei", 11F, FontStyle.Bold), ForeColor = Color.FromArgb(120, 132, 150), AutoSize = true };
            l.SetBounds(16, y, 520, 24); Controls.Add(l); y += 28;
        }
        /// <summary>
        /// The out parameter hands the new box back so the caller can store it in a field.
        /// </summary>
        void Row(string label, ref int y, out TextBox tb)
        {
            var l = new Label { Text = label, AutoSize = true }; l.SetBounds(20, y + 4, 10, 24); Controls.Add(l);
            tb = new TextBox(); tb.SetBounds(280, y, 130, 26); Controls.Add(tb);
            y += 32;
        }
        void LoadRules()
        {
            VgCfg.Load();
            tbMaxTicket.Text = VgCfg.MontoMax.ToString("0.##"); tbMinTk.Text = VgCfg.MinTickets.ToString(); tbMaxTk.Text = VgCfg.MaxTickets.ToString(); ckHab.Checked = VgCfg.Habilitado;
        }
        void Save()
        {
            // A failed parse leaves monto at 0. The invariant culture means a comma is read as a
            // thousands separator, not as a decimal point.
            decimal monto; decimal.TryParse(tbMaxTicket.Text.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out monto);
            // A blank or invalid count is sent as 0.
            int mn = 0, mx = 0; int.TryParse(tbMinTk.Text.Trim(), out mn); int.TryParse(tbMaxTk.Text.Trim(), out mx);
            // If VgCfg.Save throws, the status label shows the error and the success text is
            // skipped.
            try { VgCfg.Save(monto, mn, mx, ckHab.Checked); }
            catch (Exception ex) { lblMsg.Text = "No se guardo: " + ex.Message; return; }
            // Reports the values that were passed to VgCfg.Save, with the flag shown as ON or OFF.
            lblMsg.Text = "Guardado. max/ticket $" + monto.ToString("0.##") + "  min " + mn + "  max " + mx + "  " + (ckHab.Checked ? "ON" : "OFF");
        }
    }
}
