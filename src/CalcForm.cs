using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace FenlaLor
{
    // F2 计算器: 键盘或按钮输入, 回车/= 出结果, Esc 关闭
    internal class CalcForm : Form
    {
        private TextBox display;
        private decimal acc;
        private string op = "";
        private bool fresh = true;

        public CalcForm()
        {
            Text = Lang.T("计算器");
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false; MaximizeBox = false;
            ClientSize = new Size(300, 380);
            Font = new Font("Microsoft YaHei", 14f);
            KeyPreview = true;
            display = new TextBox { Text = "0", ReadOnly = true, TextAlign = HorizontalAlignment.Right, Bounds = new Rectangle(10, 10, 280, 40), Font = new Font("Consolas", 20f, FontStyle.Bold), BackColor = Color.White };
            Controls.Add(display);
            string[] keys = { "7", "8", "9", "/", "4", "5", "6", "*", "1", "2", "3", "-", "0", ".", "=", "+", "C", "←" };
            for (int i = 0; i < keys.Length; i++)
            {
                string k = keys[i];
                var b = new Button { Text = k, Bounds = new Rectangle(10 + (i % 4) * 70, 60 + (i / 4) * 62, 66, 58), FlatStyle = FlatStyle.Flat, TabStop = false };
                if ("+-*/=".Contains(k)) { b.BackColor = ZcbTheme.Primary; b.ForeColor = Color.White; }
                b.Click += (s, e) => Press(k);
                Controls.Add(b);
            }
            KeyPress += (s, e) =>
            {
                char c = e.KeyChar;
                if (char.IsDigit(c) || "+-*/.".IndexOf(c) >= 0) Press(c.ToString());
                else if (c == ',') Press(".");
                else if (c == '\r' || c == '=') Press("=");
                else if (c == '\b') Press("←");
                else if (c == 27) Close();
                else if (c == 'c' || c == 'C') Press("C");
                e.Handled = true;
            };
            Fit.Enable(this);
        }

        private decimal Cur() { return Util.ParseDec(display.Text, 0m); }

        // 按键处理: 数字累加到显示, 运算符先结算上一步
        private void Press(string k)
        {
            if (k == "C") { acc = 0; op = ""; display.Text = "0"; fresh = true; return; }
            if (k == "←") { display.Text = display.Text.Length > 1 ? display.Text.Substring(0, display.Text.Length - 1) : "0"; return; }
            if (k.Length == 1 && (char.IsDigit(k[0]) || k == "."))
            {
                if (fresh) { display.Text = k == "." ? "0." : k; fresh = false; return; }
                if (k == "." && display.Text.Contains(".")) return;
                display.Text = display.Text == "0" && k != "." ? k : display.Text + k;
                return;
            }
            try
            {
                decimal v = Cur();
                if (op != "" && !fresh) v = Apply(acc, op, v);
                else if (op != "" && k == "=") v = acc;
                display.Text = v.ToString("0.########", CultureInfo.InvariantCulture);
                acc = v;
                op = k == "=" ? "" : k;
            }
            catch (DivideByZeroException) { display.Text = "Error"; acc = 0; op = ""; }
            fresh = true;
        }

        private static decimal Apply(decimal a, string o, decimal b)
        {
            switch (o)
            {
                case "+": return a + b;
                case "-": return a - b;
                case "*": return a * b;
                case "/": return a / b;
            }
            return b;
        }
    }
}
