/*
 * Builds the cash drawer settings window and ties it to the ini keys drawer_printer, drawer_pin,
 * drawer_t1, drawer_t2, sound_warn, sound_drawer and drawer_auto_sale. On Load it fills the
 * printer list from Drawer.Installed, then LoadCfg puts the saved values into the controls, then
 * Look shows Drawer.Diag. LoadCfg must run after FillPrinters so the saved printer name can be
 * matched against the installed entries. Save writes the controls back to the same keys and
 * refreshes the diagnosis. Both test buttons go through Drawer, which reads the ini and not the
 * controls, so edits are only used once they are saved.
 */
namespace FenlaLor;

using System;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// Cash Drawer setup: which machine the cajón is on, pulse pin / time, warning and cue sound,
/// automatic opening after payment, a real opening test and a printer check.
/// </summary>
internal class DrawerForm : Form
{
    /// <summary>
    /// Holds the installed printers plus, when PickCombo adds it, a saved name that is not
    /// installed; DropDownList means a name cannot be typed in.
    /// </summary>
    ComboBox cboPrinter;
    ComboBox cboPin;
    /// <summary>
    /// tbT1 and tbT2 keep raw text; nothing here checks the range, and BuildPulse later falls back
    /// to 25 or 250 for anything that is not an integer from 1 to 255, so a saved "0" still sends
    /// t1=25.
    /// </summary>
    TextBox tbT1, tbT2, tbWarn, tbNote;
    CheckBox cbAutoSale;   // auto open cash drawer after a payment is posted
    Label lblMsg;
    Label lblDiag;

    public DrawerForm()
    {
        Text = "收银台 / 钱箱 设置";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(680, 690);
        Font = new Font("Microsoft YaHei", 11f);
        MinimizeBox = false;

        Label ti = new Label();
        ti.Text = "收银台 / 钱箱 (CAJÓN) 设置";
        ti.Font = new Font("Microsoft YaHei", 15f, FontStyle.Bold);
        ti.ForeColor = Color.FromArgb(120, 132, 150);
        ti.SetBounds(0, 10, 680, 32);
        ti.TextAlign = ContentAlignment.MiddleCenter;
        Controls.Add(ti);

        // y is the running top edge: each block places its controls at y and then moves it down by
        // that block's height.
        int y = 52;
        y = Row("钱箱打印机 (一般就是小票机):", y);
        cboPrinter = new ComboBox();
        cboPrinter.DropDownStyle = ComboBoxStyle.DropDownList;
        cboPrinter.SetBounds(20, y, 540, 28);
        Controls.Add(cboPrinter);
        Button bRef = new Button();
        bRef.Text = "刷新";
        bRef.SetBounds(570, y - 2, 90, 30);
        // Refresh clears the list and with it the selection, and LoadCfg is not called again;
        // until a printer is picked, Save stores "" and PrinterName then falls back to the legacy
        // printer key.
        bRef.Click += delegate { FillPrinters(); Look(); };
        Controls.Add(bRef);
        y += 32;
        Label warn = new Label();
        warn.Text = "钱箱脉冲只能发给**小票机**; 发给激光/虚拟机会打出乱码且钱箱不弹。";
        warn.SetBounds(20, y, 640, 22);
        warn.Font = new Font("Microsoft YaHei", 9f);
        warn.ForeColor = Color.FromArgb(192, 57, 43);
        Controls.Add(warn);
        y += 34;

        y = Row("脉冲针脚 m (0 或 1):", y);
        cboPin = new ComboBox();
        cboPin.DropDownStyle = ComboBoxStyle.DropDownList;
        // The item index equals the pin value, which is how LoadCfg and Save map between the combo
        // and drawer_pin.
        cboPin.Items.AddRange(new object[] { "0", "1" });
        cboPin.SetBounds(20, y, 90, 28);
        Controls.Add(cboPin);
        Label pn = new Label();
        pn.Text = "不确定就用 0；若钱箱不弹, 试 1 (照标准 ESC/POS 指令)";
        pn.SetBounds(122, y + 4, 540, 24);
        pn.ForeColor = Color.FromArgb(120, 132, 150);
        Controls.Add(pn);
        y += 42;

        y = Row("t1 通电时间 (1-255):", y);
        tbT1 = new TextBox();
        tbT1.SetBounds(20, y, 90, 28);
        Controls.Add(tbT1);
        Label l2 = new Label();
        l2.Text = "t2 断电时间 (1-255):";
        l2.SetBounds(140, y + 4, 170, 24);
        Controls.Add(l2);
        tbT2 = new TextBox();
        tbT2.SetBounds(310, y, 90, 28);
        Controls.Add(tbT2);
        Label l3 = new Label();
        l3.Text = "默认 t1=25 t2=250  (单位 x2ms)";
        l3.SetBounds(420, y + 4, 240, 24);
        l3.ForeColor = Color.FromArgb(120, 132, 150);
        Controls.Add(l3);
        y += 46;

        y = Row("警告声音文件 (删除/清空用):", y);
        tbWarn = new TextBox();
        tbWarn.SetBounds(20, y, 540, 28);
        Controls.Add(tbWarn);
        Button b1 = new Button();
        b1.Text = "选择";
        b1.SetBounds(570, y - 2, 90, 30);
        b1.Click += delegate { Pick(tbWarn); };
        Controls.Add(b1);
        y += 38;

        y = Row("提示声音文件 (开钱箱用):", y);
        tbNote = new TextBox();
        tbNote.SetBounds(20, y, 540, 28);
        Controls.Add(tbNote);
        Button b2 = new Button();
        b2.Text = "选择";
        b2.SetBounds(570, y - 2, 90, 30);
        b2.Click += delegate { Pick(tbNote); };
        Controls.Add(b2);
        y += 38;
        Label l4 = new Label();
        l4.Text = "留空 = 用程序目录的 sound_warn.wav / sound_note.wav (推荐, 不依赖系统)。也可另选文件。";
        l4.SetBounds(20, y, 640, 22);
        l4.Font = new Font("Microsoft YaHei", 9f);
        l4.ForeColor = Color.FromArgb(120, 132, 150);
        Controls.Add(l4);
        y += 32;

        Button t1 = new Button();
        t1.Text = "测试开钱箱 (会真的弹一次)";
        t1.SetBounds(20, y, 300, 40);
        t1.Click += delegate { TestKick(); };
        Controls.Add(t1);
        Button t2 = new Button();
        t2.Text = "检查打印机 (不弹)";
        t2.SetBounds(330, y, 300, 40);
        t2.Click += delegate { TestHandle(); };
        Controls.Add(t2);
        y += 50;

        cbAutoSale = new CheckBox();
        cbAutoSale.Text = "收款过账后自动开钱箱";
        cbAutoSale.SetBounds(20, y, 300, 26);
        Controls.Add(cbAutoSale);
        y += 34;

        Button save = new Button();
        save.Text = "保存设置";
        save.SetBounds(20, y, 610, 44);
        save.BackColor = Color.FromArgb(30, 126, 70);
        save.ForeColor = Color.White;
        save.FlatStyle = FlatStyle.Flat;
        save.Font = new Font("Microsoft YaHei", 12f, FontStyle.Bold);
        save.Click += delegate { Save(); Look(); };
        Controls.Add(save);
        y += 52;

        Label l5 = new Label();
        l5.Text = "打印机诊断:";
        l5.SetBounds(20, y, 640, 22);
        l5.Font = new Font("Microsoft YaHei", 9.5f, FontStyle.Bold);
        l5.ForeColor = Color.FromArgb(91, 102, 118);
        Controls.Add(l5);
        y += 24;
        lblDiag = new Label();
        lblDiag.SetBounds(20, y, 640, 76);
        lblDiag.Font = new Font("Microsoft YaHei", 9.5f);
        lblDiag.ForeColor = Color.FromArgb(70, 80, 96);
        Controls.Add(lblDiag);
        y += 82;
        lblMsg = new Label();
        lblMsg.SetBounds(20, y, 640, 66);
        lblMsg.ForeColor = Color.FromArgb(91, 102, 118);
        Controls.Add(lblMsg);

        KeyPreview = true;
        // KeyPreview lets the form see Escape before the focused control does; suppressing the key
        // stops it from reaching that control after Close.
        KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; Close(); } };
        Load += delegate { FillPrinters(); LoadCfg(); Look(); };
        Fit.Enable(this);
    }

    /// <summary>
    /// Adds a full-width caption at y and returns the top edge for the control under it; Row(text,
    /// 52) returns 80.
    /// </summary>
    int Row(string text, int y)
    {
        Label l = new Label();
        l.Text = text;
        l.SetBounds(20, y, 640, 24);
        Controls.Add(l);
        return y + 28;
    }

    /// <summary>List ALL installed printers.</summary>
    void FillPrinters()
    {
        // Clearing the items also resets SelectedIndex to -1.
        cboPrinter.Items.Clear();
        try
        {
            foreach (string n in Drawer.Installed())
            {
                cboPrinter.Items.Add(n);
            }
        }
        catch (Exception e)
        {
            lblMsg.Text = "读取打印机失败: " + e.Message;
        }
    }

    void LoadCfg()
    {
        PickCombo(cboPrinter, Db.IniGet("drawer_printer"));
        // With no match the first installed printer is selected, so Save only stores "" when no
        // printer is installed.
        if (cboPrinter.SelectedIndex < 0 && cboPrinter.Items.Count > 0) cboPrinter.SelectedIndex = 0;
        string pin = Db.IniGet("drawer_pin");
        // Any value other than "1", including a missing key, shows pin 0, the same default
        // BuildPulse uses.
        cboPin.SelectedIndex = pin == "1" ? 1 : 0;
        // Missing keys show 25 and 250, the same defaults BuildPulse uses.
        string a = Db.IniGet("drawer_t1"); tbT1.Text = a == "" ? "25" : a;
        string b = Db.IniGet("drawer_t2"); tbT2.Text = b == "" ? "250" : b;
        tbWarn.Text = Db.IniGet("sound_warn");
        tbNote.Text = Db.IniGet("sound_drawer");
        // Auto opening counts as on unless the key is exactly "0", so a missing key means on.
        cbAutoSale.Checked = Db.IniGet("drawer_auto_sale") != "0";
    }

    /// <summary>
    /// Select the saved printer; if it is not installed, add it as entered and select it.
    /// </summary>
    void PickCombo(ComboBox c, string cfg)
    {
        // Clears any earlier selection so that an empty or unmatched name never leaves an old
        // choice selected.
        c.SelectedIndex = -1;
        string want = (cfg ?? "").Trim();
        if (want == "") return;
        for (int i = 0; i < c.Items.Count; i++)
        {
            // Both sides go through Norm, so "EPSON TM T20" and "epsontmt20" count as the same
            // printer.
            if (Drawer.Norm(Convert.ToString(c.Items[i])) == Drawer.Norm(want))
            {
                c.SelectedIndex = i;
                return;
            }
        }
        // An uninstalled name is appended so the saved value stays selectable and is written back
        // unchanged; the diagnosis then marks it as missing.
        c.Items.Add(want);
        c.SelectedIndex = c.Items.Count - 1;
    }

    /// <summary>Show the diagnosis: which machine this run will really use.</summary>
    void Look()
    {
        try
        {
            // Diag reads only saved keys, so the text reflects the last Save and not unsaved
            // control values.
            lblDiag.Text = Drawer.Diag().Replace("\r\n", "\n");
        }
        catch (Exception ex)
        {
            lblDiag.Text = ex.Message;
        }
    }

    void Pick(TextBox tb)
    {
        using (OpenFileDialog d = new OpenFileDialog())
        {
            d.Filter = "声音 (*.mp3;*.wav)|*.mp3;*.wav|所有文件 (*.*)|*.*";
            // The dialog starts in the folder returned by Sound.Dir.
            d.InitialDirectory = Sound.Dir();
            if (d.ShowDialog(this) == DialogResult.OK) tb.Text = d.FileName;
        }
    }

    void Save()
    {
        // "" = no printer selected
        Db.IniSet("drawer_printer", cboPrinter.SelectedIndex >= 0 ? Convert.ToString(cboPrinter.SelectedItem) : "");
        // Pin 1 is stored as "1"; every other selection, including none, is stored as "0".
        Db.IniSet("drawer_pin", cboPin.SelectedIndex == 1 ? "1" : "0");
        Db.IniSet("drawer_auto_sale", cbAutoSale.Checked ? "1" : "0");
        // Stored trimmed but unchecked; the range check happens in BuildPulse each time a pulse is
        // built.
        Db.IniSet("drawer_t1", tbT1.Text.Trim());
        Db.IniSet("drawer_t2", tbT2.Text.Trim());
        Db.IniSet("sound_warn", tbWarn.Text.Trim());
        Db.IniSet("sound_drawer", tbNote.Text.Trim());
        lblMsg.ForeColor = Color.FromArgb(30, 126, 70);
        // BuildPulse rereads the keys just written, so these are the bytes a kick will send; pin 1
        // with t1 25 and t2 250 shows "1B 40 1B 70 01 19 FA".
        lblMsg.Text = "已保存。钱箱指令: " + Bytes(Drawer.BuildPulse()) + "\n实际用: " + Drawer.ShowPick(Db.IniGet("drawer_printer"), Db.IniGet("printer"));
    }

    /// <summary>
    /// Real opening test: sends the ESC/POS pulse to the drawer printer and shows the bytes sent.
    /// </summary>
    void TestKick()
    {
        string err;
        // Kick resolves the printer and builds the pulse from the saved settings, then plays the
        // cue sound only when the send succeeded.
        bool ok = Drawer.Kick(out err);
        lblMsg.ForeColor = ok ? Color.FromArgb(30, 126, 70) : Color.FromArgb(192, 57, 43);
        // The printer name is resolved again here for display; on failure err already starts with
        // the printer Kick used.
        lblMsg.Text = ok ? "已发送开钱箱指令 (" + Bytes(Drawer.BuildPulse()) + ")\n实际用: " + Drawer.PrinterName() : "失败: " + err;
    }

    /// <summary>Handle probe only: check the printer port opens, without sending anything.</summary>
    void TestHandle()
    {
        string msg;
        // Selftest only opens and closes the printer handle, so no bytes reach the printer and the
        // drawer stays shut.
        bool ok = Drawer.Selftest(out msg);
        lblMsg.ForeColor = ok ? Color.FromArgb(30, 126, 70) : Color.FromArgb(192, 57, 43);
        lblMsg.Text = msg.Replace("\r\n", "\n");
    }

    /// <summary>
    /// Formats each byte as two uppercase hex digits separated by single spaces: {0x1B, 0x70} gives
    /// "1B 70", and an empty array gives "".
    /// </summary>
    static string Bytes(byte[] b)
    {
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        for (int i = 0; i < b.Length; i++)
        {
            if (i > 0) sb.Append(' ');
            sb.Append(b[i].ToString("X2"));
        }
        return sb.ToString();
    }
}
