/*
 * Collects a free invoice amount, description and per-invoice limit, and previews on every
 * keystroke how many invoices the amount would be split into. Edits to the amount or limit box
 * call Upd, which parses both boxes, enables EMITIR only for a positive amount and shows the
 * pieces from FacturaSplitPreview. Accept parses the boxes again, rounds to two decimals and
 * leaves the results in Monto, Cap and Desc for the caller to read once DialogResult is OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace FenlaLor
{
    // Factura libre: importe, descripcion y limite por factura (0 = sin dividir). Preview en vivo de cuantas
    // facturas salen y los montos.
    internal class CustomFacturaDialog : Form
    {
        /// <summary>
        /// Filled only by Accept; a Cap of 0 means the amount is issued as a single invoice.
        /// </summary>
        public decimal Monto, Cap;
        public string Desc = "VARIOS";
        TextBox tbM, tbD, tbC;
        Label lblPrev;
        Button bOk;

        public CustomFacturaDialog(string nombre)
        {
            Text = "Factura libre (sin ticket)";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(560, 300);
            Font = new Font("Microsoft YaHei", 10f);
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;

            var lbl = new Label { Text = "Factura libre — sin ticket" + (nombre == "" ? "" : "   •   " + nombre),
                                  Font = new Font("Microsoft YaHei", 12f, FontStyle.Bold), ForeColor = Color.FromArgb(200, 16, 46),
                                  Bounds = new Rectangle(14, 12, 530, 28) };
            Controls.Add(lbl);

            Lbl("Importe (Total, con IVA):", 14, 54);
            tbM = new TextBox { Bounds = new Rectangle(210, 54, 160, 26), Text = "2000", Font = new Font("Consolas", 11f, FontStyle.Bold) };
            tbM.TextChanged += (s, e) => Upd(); Controls.Add(tbM);

            Lbl("Descripcion:", 14, 92);
            tbD = new TextBox { Bounds = new Rectangle(210, 92, 330, 26), Text = "VARIOS" }; Controls.Add(tbD);

            Lbl("Limite por factura:", 14, 130);
            tbC = new TextBox { Bounds = new Rectangle(210, 130, 160, 26), PlaceholderText = "0 = sin dividir", Font = new Font("Consolas", 11f) };
            tbC.TextChanged += (s, e) => Upd(); Controls.Add(tbC);

            lblPrev = new Label { Bounds = new Rectangle(14, 168, 530, 46), ForeColor = Color.FromArgb(30, 126, 70) };
            Controls.Add(lblPrev);

            bOk = new Button { Text = "EMITIR", Bounds = new Rectangle(14, 226, 260, 44), BackColor = Color.FromArgb(200, 16, 46), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Microsoft YaHei", 12f, FontStyle.Bold) };
            bOk.Click += (s, e) => Accept(); Controls.Add(bOk);
            var cancel = new Button { Text = "Cancelar (Esc)", Bounds = new Rectangle(286, 226, 180, 44) };
            cancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); }; Controls.Add(cancel);

            // KeyPreview lets the form see Escape even while a text box has focus, and
            // SuppressKeyPress keeps the key from reaching that box.
            KeyPreview = true;
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; DialogResult = DialogResult.Cancel; Close(); } };
            // Runs once here so the preview and the EMITIR state already match the default amount
            // of 2000 before any edit.
            Upd();
        }
        void Lbl(string s, int x, int y) { Controls.Add(new Label { Text = s, AutoSize = true, Bounds = new Rectangle(x, y + 4, 10, 24) }); }

        void Accept()
        {
            // Invariant culture with NumberStyles.Any reads a comma as a thousands separator, so
            // "2,000.50" becomes 2000.50; a zero, negative or unparsable amount shows a warning
            // and keeps the dialog open.
            if (!decimal.TryParse(tbM.Text.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal m) || m <= 0)
            { MessageBox.Show("Importe invalido.", "Factura libre", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            // The parse result is not checked, so a blank or unparsable limit leaves cap at 0,
            // which means no split.
            decimal.TryParse(tbC.Text.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal cap);
            Monto = Math.Round(m, 2);
            Cap = cap > 0 ? Math.Round(cap, 2) : 0;
            Desc = tbD.Text.Trim();
            // A description of only spaces trims to empty and falls back to the same default the
            // field starts with.
            if (Desc == "") Desc = "VARIOS";
            DialogResult = DialogResult.OK; Close();
        }

        void Upd()
        {
            decimal.TryParse(tbM.Text.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal m);
            decimal.TryParse(tbC.Text.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal cap);
            // A missing or non-positive amount disables EMITIR, so Accept cannot be reached from
            // the button with an empty amount.
            if (m <= 0) { lblPrev.Text = "Escriba el importe."; bOk.Enabled = false; return; }
            bOk.Enabled = true;
            var pieces = FacturaSplitPreview(m, cap > 0 ? cap : 0);
            // The "0.##" format drops trailing zeros, so 2000 shows as 2000 while 666.67 keeps its
            // cents.
            lblPrev.Text = "Se emitiran " + pieces.Count + " factura(s):  " + string.Join(" + ", pieces.ConvertAll(p => p.ToString("0.##")).ToArray());
        }

        // reparto del importe, solo para la vista previa.
        static List<decimal> FacturaSplitPreview(decimal total, decimal cap)
        {
            var o = new List<decimal>();
            // A single piece when there is no limit or the total already fits under it.
            if (cap <= 0 || total <= cap) { o.Add(total); return o; }
            int n = (int)Math.Ceiling(total / cap); if (n < 2) n = 2;
            // Example: total 2000 and cap 700 give n = 3 and each = 666.67; the last piece takes
            // 2000 - 1333.34 = 666.66, so the rounding difference lands on the last invoice.
            decimal each = Math.Round(total / n, 2), acc = 0m;
            for (int i = 0; i < n; i++)
            {
                decimal p = (i == n - 1) ? total - acc : each;
                if (p <= 0) continue;
                o.Add(p); acc += p;
            }
            return o;
        }
    }
}
