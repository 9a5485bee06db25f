/*
 * Modal dialog that shows the channel and amount of a card charge and lets the cashier type an
 * optional authorization or reference number. Confirming with the button or Enter stores the
 * trimmed text in Auth and closes with OK. The cancel button or Esc closes with Cancel and leaves
 * Auth empty.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace FenlaLor
{
    // Captura manual del numero de autorizacion / referencia de un cobro con tarjeta.
    internal class HandSwipeForm : Form
    {
        private TextBox txt;
        /// <summary>
        /// Only OK() writes this, so a blank confirmation also gives an empty string; only
        /// DialogResult tells a blank confirmation apart from a cancel.
        /// </summary>
        public string Auth = "";

        public HandSwipeForm(string channel, decimal amt)
        {
            Text = Lang.T("手刷 (手工录入)");
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(430, 286);
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            Font = new Font("Microsoft YaHei", 12F);

            var lbl = new Label(); lbl.Text = Lang.T("手刷 (手工录入)");
            lbl.Font = new Font("Microsoft YaHei", 17F, FontStyle.Bold);
            lbl.ForeColor = Color.FromArgb(120, 132, 150); lbl.SetBounds(0, 14, 430, 32); lbl.TextAlign = ContentAlignment.MiddleCenter; Controls.Add(lbl);
            var l2 = new Label(); l2.Text = Lang.T("渠道: ") + channel; l2.Font = new Font("Microsoft YaHei", 13F, FontStyle.Bold);
            l2.SetBounds(24, 58, 382, 28); Controls.Add(l2);
            var l3 = new Label(); l3.Text = Lang.T("金额: ") + Util.Money(amt);
            l3.Font = new Font("Microsoft YaHei", 18F, FontStyle.Bold); l3.ForeColor = Color.FromArgb(211, 32, 32);
            l3.SetBounds(24, 90, 382, 36); Controls.Add(l3);
            var l4 = new Label(); l4.Text = Lang.T("授权号 / 参考号 (可留空)"); l4.SetBounds(24, 134, 382, 24); Controls.Add(l4);
            txt = new TextBox(); txt.Font = new Font("Microsoft YaHei", 14F); txt.SetBounds(24, 160, 382, 32);
            // Enter in the box confirms directly, and SuppressKeyPress stops the key from being
            // passed on as a character.
            txt.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; OK(); } };
            Controls.Add(txt);
            var ok = new Button(); ok.Text = Lang.T("确认手刷"); ok.SetBounds(24, 212, 250, 46);
            ok.BackColor = Color.FromArgb(30, 126, 70); ok.ForeColor = Color.White; ok.FlatStyle = FlatStyle.Flat;
            ok.Font = new Font("Microsoft YaHei", 13F, FontStyle.Bold); ok.Click += (a, b) => OK();
            Controls.Add(ok);
            var no = new Button(); no.Text = Lang.T("取消 (Esc)"); no.SetBounds(282, 212, 124, 46); no.FlatStyle = FlatStyle.Flat;
            no.Click += (a, b) => { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(no);

            // KeyPreview lets the form's handler see Esc before the focused text box does, so Esc
            // cancels from any control.
            KeyPreview = true;
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; DialogResult = DialogResult.Cancel; Close(); } };
            // Focus is set once the dialog is visible, so the cashier can type or press Enter
            // straight away.
            Shown += (a, b) => txt.Focus();
            Fit.Enable(this);
        }

        private void OK()
        {
            // Surrounding spaces are dropped, so input made only of spaces is stored as empty.
            Auth = txt.Text.Trim();
            DialogResult = DialogResult.OK; Close();
        }
    }
}
