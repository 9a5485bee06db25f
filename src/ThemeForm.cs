/*
 * Dialog offering three theme choices as radio buttons, preselected from ZcbTheme.TemaServer();
 * any value other than "2.0" or "4.0" selects the blue option. Saving writes the choice through
 * ZcbTheme.SaveTema and reports success or the error in a label, without restyling the open
 * windows.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace FenlaLor;

/// <summary>选主题 2.0 红 / 3.0 蓝 / 4.0 悟空。保存后重启收银程序生效。</summary>
internal class ThemeForm : Form
{
    private readonly RadioButton r4, r3, r2;
    private readonly Label msg;

    public ThemeForm()
    {
        Text = "主题";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(600, 380);
        Font = new Font("Microsoft YaHei", 11);
        BackColor = Color.White;

        var t = new Label { Text = "主题 Tema（全店统一 · 保存后重启收银程序生效）", Font = new Font("Microsoft YaHei", 13, FontStyle.Bold), ForeColor = ZcbTheme.Primary, Bounds = new Rectangle(24, 22, 552, 34) };
        Controls.Add(t);
        r4 = new RadioButton { Text = "4.0 悟空（悟空红 + 金，QuaneVio）", Bounds = new Rectangle(44, 80, 500, 32) };
        Controls.Add(r4);
        r3 = new RadioButton { Text = "3.0 科技蓝（蓝色主题）", Bounds = new Rectangle(44, 122, 500, 32) };
        Controls.Add(r3);
        r2 = new RadioButton { Text = "2.0 招财红（红色主题）", Bounds = new Rectangle(44, 164, 500, 32) };
        Controls.Add(r2);
        var cur = ZcbTheme.TemaServer();
        if (cur == "2.0") r2.Checked = true;
        else if (cur == "4.0") r4.Checked = true; else r3.Checked = true;

        var ok = new Button { Text = "保存", BackColor = ZcbTheme.Primary, ForeColor = ZcbTheme.OnPrimary, FlatStyle = FlatStyle.Flat, Bounds = new Rectangle(44, 220, 170, 46) };
        ok.Click += (_, _) => Save();
        Controls.Add(ok);
        msg = new Label { Bounds = new Rectangle(44, 280, 520, 30) };
        Controls.Add(msg);

        KeyPreview = true;
        // Escape closes the form; SuppressKeyPress keeps the key from reaching the focused
        // control.
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; Close(); } };

        // Any failure of the scaling helper is ignored so the dialog still opens.
        try { Fit.Enable(this); } catch { }
    }

    private void Save()
    {
        // The stored value is one of exactly three strings; anything not red or Gartelor is saved
        // as "3.0", matching the fallback used when loading.
        var val = r2.Checked ? "2.0" : (r4.Checked ? "4.0" : "3.0");
        // Green text on success, red with the exception message on failure; the dialog stays open
        // either way.
        try { ZcbTheme.SaveTema(val); msg.ForeColor = Color.FromArgb(30, 126, 70); msg.Text = "已保存：" + val + " —— 重启收银程序后生效"; }
        catch (Exception ex) { msg.ForeColor = Color.FromArgb(192, 57, 43); msg.Text = "保存失败: " + ex.Message; }
    }
}
