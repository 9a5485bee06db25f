/*
 * Shows a borderless red modal alert for a scanned code that has no product, no price or a failed
 * lookup, and beeps until it is dismissed. The three public methods only choose the title and hint
 * passed to Show, which runs a NoPriceForm modally and then disposes it. The hint picks the
 * message: null means not found, an empty string means no price, and any other text is shown as
 * given.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
namespace FenlaLor
{
    /// <summary>
    /// 扫到商品但没价格 / 查不到 —— 弹一个显眼的红色提示,
    /// 每秒响一声, 直到按 Esc 或点右上角 × 关闭。
    /// </summary>
    internal static class NoPriceAlert
    {
        public static void ShowNotFound(IWin32Window owner, string code)
        {
            Show(owner, "SIN PRECIOS", code, null);
        }
        public static void ShowNoPrice(IWin32Window owner, string code, string name)
        {
            // A null name becomes "", so the form shows its default no-price hint; a non-empty
            // name replaces that hint with the product name.
            Show(owner, "SIN PRECIOS", code, name ?? "");
        }
        public static void ShowError(IWin32Window owner, string code, string msg)
        {
            Show(owner, "查询失败", code, "DB: " + msg);
        }
        static void Show(IWin32Window owner, string big, string code, string hint)
        {
            // A form shown with ShowDialog is not disposed when it closes, so the using block
            // disposes it once the dialog returns.
            using (var f = new NoPriceForm(big, code, hint))
            {
                if (owner != null) f.ShowDialog(owner); else f.ShowDialog();
            }
        }
    }
    internal class NoPriceForm : Form
    {
        System.Windows.Forms.Timer _beep;
        DateTime readyAt = DateTime.MaxValue;   // 显示后 200ms 内不响应 Esc/×, 免得之前的按键把它顺手关掉
        public NoPriceForm(string big, string code, string hint)
        {
            FormBorderStyle = FormBorderStyle.None;   // 无边框, 只能按 Esc / 点 × 关
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            ClientSize = new Size(560, 268);
            BackColor = Color.FromArgb(198, 40, 40);
            Font = new Font("Microsoft YaHei", 12);
            // 大字标题
            var t = new Label { Text = big, Bounds = new Rectangle(0, 20, 560, 100), TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Arial", 40, FontStyle.Bold), ForeColor = Color.White };
            Controls.Add(t);
            // A null or blank code hides the code line altogether.
            string cd = (code ?? "").Trim();
            var lblCode = new Label { Text = cd == "" ? "" : Lang.T("编号") + ": " + cd,
                Bounds = new Rectangle(0, 124, 560, 36), TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Microsoft YaHei", 17, FontStyle.Bold), ForeColor = Color.FromArgb(255, 224, 178),
                Visible = cd != "" };
            Controls.Add(lblCode);
            var lblHint = new Label { Text = hint == null ? Lang.T("查不到该商品, 请核对编号或条码")
                    : (hint == "" ? Lang.T("该商品没有价格, 请先录入价格") : hint),
                Bounds = new Rectangle(20, 160, 520, 56), TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Microsoft YaHei", 13, FontStyle.Bold), ForeColor = Color.White };
            Controls.Add(lblHint);
            var lblEsc = new Label { Text = Lang.T("按 Esc 或点 X 关闭"), Bounds = new Rectangle(0, 228, 560, 26),
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Microsoft YaHei", 10, FontStyle.Bold), ForeColor = Color.FromArgb(255, 205, 210) };
            Controls.Add(lblEsc);
            // 右上角 ×
            var x = new Button { Text = "×", Bounds = new Rectangle(518, 6, 36, 36), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(198, 40, 40), ForeColor = Color.White,
                Font = new Font("Arial", 16, FontStyle.Bold), TabStop = false };
            x.FlatAppearance.BorderSize = 0;
            x.FlatAppearance.MouseOverBackColor = Color.FromArgb(224, 56, 56);
            x.Click += (s, e) => TryClose();
            Controls.Add(x);
            // The title label spans the full width from y 20 to 120 and overlaps the button's area
            // (y 6 to 42), so the button is raised above it to stay clickable.
            x.BringToFront();
            // Esc clicks x, whose handler goes through TryClose, so Esc obeys the same 200 ms
            // guard as a mouse click.
            CancelButton = x;   // Esc 也可关
            // Until this runs, readyAt stays at MaxValue and every close request is ignored; if
            // the form is shown at time T, closing works from T + 200 ms.
            Shown += (s, e) => readyAt = DateTime.Now.AddMilliseconds(200);
            _beep = new System.Windows.Forms.Timer();
            _beep.Interval = 1000;
            _beep.Tick += (s, e) => { Sound.Warn(); };
            _beep.Start();
            Fit.Enable(this);
        }
        void TryClose()
        {
            if (DateTime.Now < readyAt) return;   // 刚显示时不响应
            Close();
        }
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Stops the beeping as soon as the form closes; the null check makes a second call
            // harmless.
            if (_beep != null) { _beep.Stop(); _beep.Dispose(); _beep = null; }
            base.OnFormClosed(e);
        }
    }
}
