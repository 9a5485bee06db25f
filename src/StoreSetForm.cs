/*
 * Builds one store settings window whose three tabs each host an existing settings form. Each form
 * is embedded as a borderless child that fills its page. Pressing Escape closes the whole window.
 */
namespace FenlaLor;

using System.Drawing;
using System.Windows.Forms;

/// <summary>新主菜单「店铺设置」：把 基本资料 / 店标 / 主题 这几页收成一个 Tab 大窗口。</summary>
internal class StoreSetForm : Form
{
    public StoreSetForm()
    {
        Text = "店铺设置"; StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(760, 850); Font = new Font("Microsoft YaHei", 11f);

        TabControl tabs = new TabControl { Dock = DockStyle.Fill };
        Controls.Add(tabs);
        Embed(tabs, "店铺信息", new StoreForm());
        Embed(tabs, "店标/软件名称", new BrandForm());
        Embed(tabs, "主题", new ThemeForm());

        KeyPreview = true; KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; Close(); } };
        Fit.Enable(this);
    }
    private void Embed(TabControl tabs, string title, Form f)
    {
        TabPage tp = new TabPage(title);
        // AutoScroll lets the page scroll if its embedded form needs more room than the tab shows.
        tp.AutoScroll = true;
        // Clearing TopLevel is what allows a Form to sit inside the tab page. With the child's
        // KeyPreview off, this window's Escape handler decides closing.
        f.TopLevel = false; f.FormBorderStyle = FormBorderStyle.None; f.Dock = DockStyle.Fill; f.KeyPreview = false;
        tp.Controls.Add(f); f.Show();
        tabs.TabPages.Add(tp);
    }
}
