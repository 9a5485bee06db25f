/*
 * Edits the global-sale rules held by VgCfg: the maximum amount per ticket, the minimum and
 * maximum number of tickets to group, and an enabled flag. The constructor calls VgCfg.Load and
 * copies its values into the controls. Save parses the boxes and hands them to VgCfg.Save, then
 * reports either the values it passed or the error.
 */
using System.Drawing;
using System.Windows.Forms;

namespace FenlaLor
{
    // Venta Global - reglas (a qué tickets se puede aplicar)
    internal class VentaGlobalConfigForm : Form
    {
        TextBox tbMonto, tbMin, tbMax; CheckBox ckHab; Label lblMsg;
        public VentaGlobalConfigForm()
        {
            Text = "Venta Global - Reglas"; StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(560, 330); Font = new Font("Microsoft YaHei", 11F);
            FormBorderStyle = FormBorderStyle.FixedDialog; MinimizeBox = false; MaximizeBox = false;
            var t = new Label { Text = "Venta Global - Reglas de filtrado", Font = new Font("Microsoft YaHei", 13F, FontStyle.Bold),
                                ForeColor = ZcbTheme.Primary }; t.SetBounds(0, 10, 560, 30); t.TextAlign = ContentAlignment.MiddleCenter; Controls.Add(t);
            int y = 56;
            Lbl("Monto maximo por ticket (MXN)", y); tbMonto = Box(330, y, 200); y += 40;
            Lbl("Minimo de tickets a agrupar", y); tbMin = Box(330, y, 200); y += 40;
            Lbl("Maximo de tickets a agrupar", y); tbMax = Box(330, y, 200); y += 40;
            ckHab = new CheckBox { Text = "Funcion habilitada" }; ckHab.SetBounds(330, y, 200, 26); Controls.Add(ckHab); y += 40;
            var info = new Label { Text = "0 = sin limite. Solo se agrupan tickets no facturados y con monto <= al maximo.",
                                   AutoSize = true, ForeColor = Color.FromArgb(90, 100, 115) }; info.SetBounds(20, y, 520, 24); Controls.Add(info); y += 34;
            var ok = new Button { Text = "Guardar", BackColor = ZcbTheme.Primary, ForeColor = Color.White, FlatStyle = FlatStyle.Flat }; ok.SetBounds(120, y, 150, 38); ok.Click += (s, e) => Save(); Controls.Add(ok);
            var cn = new Button { Text = "Cerrar (Esc)" }; cn.SetBounds(290, y, 150, 38); cn.Click += (s, e) => Close(); Controls.Add(cn);
            y += 46;
            lblMsg = new Label { ForeColor = Color.FromArgb(30, 126, 70) }; lblMsg.SetBounds(20, y, 520, 26); Controls.Add(lblMsg);
            KeyPreview = true; KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; Close(); } };
            // Must run before the next line reads VgCfg's values into the boxes.
            VgCfg.Load();
            tbMonto.Text = VgCfg.MontoMax.ToString("0.##"); tbMin.Text = VgCfg.MinTickets.ToString(); tbMax.Text = VgCfg.MaxTickets.ToString(); ckHab.Checked = VgCfg.Habilitado;
            Fit.Enable(this);
        }
        /// <summary>
        /// AutoSize overrides the width of 10, so the label grows to fit its text.
        /// </summary>
        void Lbl(string s, int y) { var l = new Label { Text = s, AutoSize = true }; l.SetBounds(20, y + 4, 10, 24); Controls.Add(l); }
        TextBox Box(int x, int y, int w) { var t2 = new TextBox(); t2.SetBounds(x, y, w, 26); Controls.Add(t2); return t2; }
        void Save()
        {
            // If parsing fails, monto is 0, and the hint label defines 0 as no limit.
            // NumberStyles.Any with the invariant culture accepts thousands separators, so "1,500"
            // parses as 1500.
            decimal monto; decimal.TryParse(tbMonto.Text.Trim(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out monto);
            // int.TryParse sets its out value to 0 on failure, so a blank or invalid entry such as
            // "abc" is sent as 0.
            int mn = 0, mx = 0; int.TryParse(tbMin.Text.Trim(), out mn); int.TryParse(tbMax.Text.Trim(), out mx);
            // On an exception the message replaces the status text and the method returns before
            // reporting success.
            try { VgCfg.Save(monto, mn, mx, ckHab.Checked); }
            catch (Exception ex) { lblMsg.Text = "No se guardo: " + ex.Message; return; }
            // Echoes the parsed numbers, so an entry that failed to parse shows here as 0.
            lblMsg.Text = "Guardado: max/ticket $" + monto.ToString("0.##") + "  min " + mn + "  max " + mx + "  " + (ckHab.Checked ? "habilitado" : "deshabilitado");
        }
    }
}
