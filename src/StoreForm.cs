/*
 * Edits the shop header and receipt settings. Five shop fields go through Store.LoadDb and
 * Store.SaveDb as one array, and three receipt texts go through Store.LoadIni and Store.SaveIni.
 * The folio rule, QR flag, RFC and currency symbol each have their own store calls. The arrays t
 * and x are matched by index to Store.DB_LBL and Store.INI_LBL and to the arrays those calls read
 * and write. Save writes every part, reloads the currency and then calls LoadFields again. Preview
 * builds a 42-column receipt header from the unsaved box contents.
 */
using System.Text;

namespace FenlaLor;

internal class StoreForm : Form
{
    /// <summary>
    /// Preview uses index 0 as the name, 1 to 3 as address parts (2 gets a "CP " prefix) and 4 as
    /// the phone.
    /// </summary>
    private readonly TextBox[] t = new TextBox[5];
    /// <summary>
    /// Index 0 and 1 become labelled lines in Preview, and index 2 is the centred footer text.
    /// </summary>
    private readonly TextBox[] x = new TextBox[3];
    private CheckBox ckQr;
    private TextBox tbRfc;
    /// <summary>
    /// The order of items matters: LoadFields and Save map indexes 0, 1 and 2 to the rule codes
    /// "1", "2" and "3".
    /// </summary>
    private ComboBox cbRule = new();
    private ComboBox cbCur = new();
    private Label lblMsg;

    public StoreForm()
    {
        Text = "改店铺信息"; StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(660, 600);
        Font = new Font("Microsoft YaHei", 11f); MinimizeBox = false;
        // The buttons and message sit in a footer docked to the bottom, so they stay visible while
        // the auto-scrolling content panel scrolls.
        Panel footer = new Panel { Dock = DockStyle.Bottom, Height = 134 };
        Controls.Add(footer);
        Panel content = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
        Controls.Add(content);
        Label hint = new Label { Text = "店铺信息 (印在小票抬头; 与 PDA 共用)", Font = new Font("Microsoft YaHei", 11f, FontStyle.Bold), ForeColor = Color.FromArgb(91, 102, 118), Location = new Point(16, 10), Size = new Size(620, 24) };
        content.Controls.Add(hint);
        // y is the running top offset of the next row. Each field row adds 42 pixels.
        int y = 40;
        for (int i = 0; i < 5; i++)
        {
            var lb = new Label { Text = Store.DB_LBL[i] + ":", Location = new Point(16, y + 4), Size = new Size(170, 24) };
            content.Controls.Add(lb);
            t[i] = new TextBox { Font = new Font("Microsoft YaHei", 12f), Location = new Point(192, y), Size = new Size(450, 28) };
            content.Controls.Add(t[i]);
            y += 42;
        }
        var lr = new Label { Text = "RFC (开票/小票):", Location = new Point(16, y + 4), Size = new Size(170, 24) };
        content.Controls.Add(lr);
        tbRfc = new TextBox { Font = new Font("Microsoft YaHei", 12f), Location = new Point(192, y), Size = new Size(450, 28) };
        content.Controls.Add(tbRfc);
        y += 42;
        Label h2 = new Label { Text = "小票文案 (只印在本程序的小票上)", Font = new Font("Microsoft YaHei", 11f, FontStyle.Bold), ForeColor = Color.FromArgb(91, 102, 118), Location = new Point(16, y + 8), Size = new Size(620, 24) };
        content.Controls.Add(h2);
        y += 38;
        for (int i = 0; i < 3; i++)
        {
            var lb = new Label { Text = Store.INI_LBL[i] + ":", Location = new Point(16, y + 4), Size = new Size(170, 24) };
            content.Controls.Add(lb);
            x[i] = new TextBox { Font = new Font("Microsoft YaHei", 12f), Location = new Point(192, y), Size = new Size(450, 28) };
            content.Controls.Add(x[i]);
            y += 42;
        }
        Label lf = new Label { Text = "小票号码 / Folio:", Location = new Point(16, y + 4), Size = new Size(170, 24) };
        content.Controls.Add(lf);
        // DropDownList allows only the three listed rules, unlike the currency box below, which
        // also accepts typed text.
        cbRule.DropDownStyle = ComboBoxStyle.DropDownList;
        cbRule.Font = new Font("Microsoft YaHei", 11f);
        cbRule.Location = new Point(192, y); cbRule.Size = new Size(450, 28);
        cbRule.Items.Clear();
        cbRule.Items.Add("规则 (日期+当日流水号)");
        cbRule.Items.Add("不规则 (日期+千百+时间+十个+随机2位)");
        cbRule.Items.Add("不规则2 (日期+4位随机+时分秒+3位随机)");
        // Index 0 is the default until LoadFields replaces it.
        cbRule.SelectedIndex = 0;
        content.Controls.Add(cbRule);
        y += 42;
        Label lc = new Label { Text = "货币符号 / Moneda:", Location = new Point(16, y + 4), Size = new Size(170, 24) };
        content.Controls.Add(lc);
        cbCur.Font = new Font("Microsoft YaHei", 11f); cbCur.Location = new Point(192, y); cbCur.Size = new Size(450, 28);
        cbCur.DropDownStyle = ComboBoxStyle.DropDown;
        cbCur.Items.Clear();
        cbCur.Items.AddRange(new object[] { "$", "US$", "€", "£", "¥", "₱", "R$", "S/", "₡", "Q", "Bs", "₲", "$U", "RD$", "₽", "₹" });
        content.Controls.Add(cbCur);
        y += 42;
        ckQr = new CheckBox { Text = "开通扫码开票 (小票印二维码 -> 客户扫码自己填税号资料)", Font = new Font("Microsoft YaHei", 11f), Location = new Point(16, y + 2), Size = new Size(640, 28) };
        content.Controls.Add(ckQr);
        y += 34;
        Label hg = new Label { Text = "小票走 GBK, 西语重音打不出来 -> 存的时候会自动折叠成不带重音 (a e i o u)。", Location = new Point(16, y + 2), Size = new Size(630, 22), Font = new Font("Microsoft YaHei", 9f), ForeColor = Color.FromArgb(140, 150, 165) };
        content.Controls.Add(hg);
        y += 28;
        Button bs = new Button { Text = "保存", Location = new Point(16, 6), Size = new Size(640, 40), BackColor = Color.FromArgb(30, 126, 70), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
        bs.Click += (s, e) => Save();
        footer.Controls.Add(bs);
        // These y steps do not place the footer buttons. They only feed the window height: the
        // rows end at 602, these two steps bring y to 702, and the height becomes max(702+78, 660)
        // = 780.
        y += 58;
        Button bp = new Button { Text = "预览小票抬头", Location = new Point(16, 52), Size = new Size(640, 30) };
        bp.Click += (s, e) => Preview();
        footer.Controls.Add(bp);
        y += 42;
        lblMsg = new Label { Location = new Point(16, 88), Size = new Size(654, 40), ForeColor = Color.FromArgb(91, 102, 118) };
        footer.Controls.Add(lblMsg);
        // 按内容伸缩窗口高度 (留余量), 按钮不会掉出窗外
        ClientSize = new Size(660, Math.Max(y + 78, 660));
        KeyPreview = true; KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; Close(); } };
        Load += (s, e) => LoadFields();
        Fit.Enable(this);
    }

    private void LoadFields()
    {
        // Each source has its own try block, so one failing read does not stop the others. A later
        // failure replaces the message of an earlier one.
        bool ok = true;
        try
        {
            var d = Store.LoadDb();
            for (int i = 0; i < 5; i++) t[i].Text = d[i];
        }
        catch (Exception ex) { ok = false; lblMsg.Text = "读取店铺信息失败: " + ex.Message; }
        try
        {
            var ini = Store.LoadIni();
            for (int i = 0; i < 3; i++) x[i].Text = ini[i];
            // Any rule value other than "2" or "3", including empty, selects the first item.
            cbRule.SelectedIndex = Store.Rule() switch { "3" => 2, "2" => 1, _ => 0 };
            ckQr.Checked = Db.IniGet("fac_qr_on") == "1";
            tbRfc.Text = FactCfg.Get("fac_emisor_rfc", "");
        }
        catch (Exception ex) { ok = false; lblMsg.Text = "读取小票文案失败: " + ex.Message; }
        // Currency read errors are ignored, and the box keeps its previous text.
        try { cbCur.Text = Store.LoadCurrency(); } catch { }
        // The neutral prompt is shown only if both earlier reads succeeded, so any error message
        // stays visible.
        if (!ok) return;
        lblMsg.ForeColor = Color.FromArgb(91, 102, 118);
        lblMsg.Text = "改完点「保存」。小票抬头会立即生效。";
    }

    private void Save()
    {
        try
        {
            var d = new string[5];
            // All five values are trimmed and saved together in label order, even when they are
            // empty.
            for (int i = 0; i < 5; i++) d[i] = t[i].Text.Trim();
            Store.SaveDb(d);
            var ini = new string[3];
            for (int i = 0; i < 3; i++) ini[i] = x[i].Text.Trim();
            Store.SaveIni(ini);
            // This is the inverse of the mapping in LoadFields and must stay in step with the order of
            // items in cbRule.
            Store.SaveRule(cbRule.SelectedIndex == 2 ? "3" : (cbRule.SelectedIndex == 1 ? "2" : "1"));
            // Stored as "1" or "0". LoadFields ticks the box only when the value is exactly "1".
            Db.IniSet("fac_qr_on", ckQr.Checked ? "1" : "0");
            // The RFC is upper-cased before saving, so the reload below shows it in capitals.
            FactCfg.Set("fac_emisor_rfc", tbRfc.Text.Trim().ToUpper());
            Store.SaveCurrency(cbCur.Text);
            // The reload runs only after SaveCurrency. LoadFields then fills every control from
            // storage, so the boxes show the stored values rather than the typed ones.
            Util.ReloadCurrency();
            LoadFields();
            lblMsg.ForeColor = Color.FromArgb(30, 126, 70);
            lblMsg.Text = "已保存。\r\n店铺信息 -> hipospda id=0\r\n小票文案 -> FenlaLor.ini";
        }
        catch (Exception ex) { lblMsg.ForeColor = Color.FromArgb(192, 57, 43); lblMsg.Text = "保存失败: " + ex.Message; }
    }

    private void Preview()
    {
        try
        {
            var sb = new StringBuilder();
            // Every printed value passes through Store.Fold, then Store.Ctr for the 42-column
            // width used in every line of this preview.
            sb.AppendLine(Store.Ctr(Store.Fold(t[0].Text.Trim()), 42));
            string ln1 = Store.Fold(t[1].Text.Trim()), ln2 = Store.Fold(t[2].Text.Trim()), ln3 = Store.Fold(t[3].Text.Trim());
            string addr = ln1;
            // Parts are joined with ", " only between non-empty pieces. For example, "Av 5",
            // "06000" and "City" give "Av 5, CP 06000, City", and with an empty first part the
            // result is "CP 06000, City".
            if (ln2 != "") addr += (addr == "" ? "" : ", ") + "CP " + ln2;
            if (ln3 != "") addr += (addr == "" ? "" : ", ") + ln3;
            if (addr != "") sb.AppendLine(Store.Ctr(addr, 42));
            string tel = Store.Fold(t[4].Text.Trim());
            if (tel != "") sb.AppendLine(Store.Ctr("Tel: " + tel, 42));
            sb.AppendLine(new string('-', 42));
            // The emptiness check uses the trimmed text before folding. These labelled lines are
            // not centred.
            if (x[0].Text.Trim() != "") sb.AppendLine("Factura WhatsApp: " + Store.Fold(x[0].Text.Trim()));
            if (x[1].Text.Trim() != "") sb.AppendLine("Quejas / Dudas : " + Store.Fold(x[1].Text.Trim()));
            sb.AppendLine();
            string ft = Store.Fold(x[2].Text.Trim());
            // An empty footer falls back to the default thanks line.
            sb.AppendLine(Store.Ctr(ft == "" ? "GRACIAS POR SU COMPRA" : ft, 42));
            // Shown modally with this form as owner, and disposed by the using declaration when
            // Preview returns.
            using var f = new ReceiptForm("", 0, sb.ToString()); f.ShowDialog(this);
        }
        catch (Exception ex) { lblMsg.Text = "预览失败: " + ex.Message; }
    }
}
