/*
 * Builds one settings window that hosts four existing settings forms, each as a page of a tab
 * control that fills the window. Pressing Escape closes the whole window.
 */
namespace FenlaLor;

using System.Drawing;
using System.Windows.Forms;

/// <summary>新主菜单「收银机设置」：把 打印机 / 钱箱 / 刷卡设置 / 收银设置 这几块收成一个 Tab 大窗口。</summary>
internal class CashierMachineForm : Form
{
    public CashierMachineForm()
    {
        Text = "收银机设置"; StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(720, 720); Font = new Font("Microsoft YaHei", 11f);

        TabControl tabs = new TabControl { Dock = DockStyle.Fill };
        Controls.Add(tabs);
        Embed(tabs, "打印机", new PrinterForm());
        Embed(tabs, "收银台/钱箱", new DrawerForm());
        Embed(tabs, "刷卡设置", new MpConfigForm());
        Embed(tabs, "收银设置", new CashierSetForm());

        KeyPreview = true; KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; Close(); } };
        Fit.Enable(this);
    }
    private void Embed(TabControl tabs, string title, Form f)
    {
        TabPage tp = new TabPage(title);
        tp.AutoScroll = true;
        // Clearing TopLevel lets a Form be added as a child control. The child gets no border and
        // fills its page. Turning off the child's KeyPreview leaves key previewing to this window,
        // whose handler closes it on Escape.
        f.TopLevel = false; f.FormBorderStyle = FormBorderStyle.None; f.Dock = DockStyle.Fill; f.KeyPreview = false;
        tp.Controls.Add(f); f.Show();
        tabs.TabPages.Add(tp);
    }
}
