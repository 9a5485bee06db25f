/*
 * Lets the user view, test and save the two connection settings "conn" and "dsn" through Db.IniGet
 * and Db.IniSet, and shows the connection string Db reports as in effect. Testing borrows
 * Db.ManualConn and Db.ManualDsn for a single count query and puts the previous values back
 * afterwards, so only Save changes what the rest of the program uses. Settings are read when the
 * form loads, not in the constructor.
 */
namespace FenlaLor;

internal class ServerForm : Form
{
    private TextBox txtConn, txtDsn;
    private Label lblMsg;

    public ServerForm()
    {
        Text = "设置服务器地址"; StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(680, 420);
        Font = new Font("Microsoft YaHei", 11f); MinimizeBox = false;
        Label hint = new Label { Text = "只写本程序自己的 FenlaLor.ini。", Location = new Point(16, 12), Size = new Size(650, 26), ForeColor = Color.FromArgb(91, 102, 118) };
        Controls.Add(hint);
        Label lc = new Label { Text = "连接串 conn (优先):", Location = new Point(16, 48), Size = new Size(200, 24) };
        Controls.Add(lc);
        txtConn = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, Font = new Font("Consolas", 10f), Location = new Point(16, 74), Size = new Size(648, 110) };
        Controls.Add(txtConn);
        Label ld = new Label { Text = "或 DSN 名 dsn:", Location = new Point(16, 196), Size = new Size(200, 24) };
        Controls.Add(ld);
        txtDsn = new TextBox { Font = new Font("Consolas", 11f), Location = new Point(16, 222), Size = new Size(300, 28) };
        Controls.Add(txtDsn);
        Button bt = new Button { Text = "测试连接", Location = new Point(330, 220), Size = new Size(150, 32) };
        bt.Click += (s, e) => Test();
        Controls.Add(bt);
        Button bc = new Button { Text = "清空 (恢复默认 Dsn=conn)", Location = new Point(490, 220), Size = new Size(174, 32) };
        // Clearing only empties the boxes and the message. Nothing is written until Save, which
        // then passes both empty values to IniSet.
        bc.Click += (s, e) => { txtConn.Text = ""; txtDsn.Text = ""; lblMsg.Text = "已清空, 保存后恢复默认"; };
        Controls.Add(bc);
        Button bs = new Button { Text = "保存", Location = new Point(16, 268), Size = new Size(648, 42), BackColor = Color.FromArgb(30, 126, 70), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
        bs.Click += (s, e) => Save();
        Controls.Add(bs);
        lblMsg = new Label { Location = new Point(16, 318), Size = new Size(648, 90), ForeColor = Color.FromArgb(91, 102, 118) };
        Controls.Add(lblMsg);
        KeyPreview = true; KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; Close(); } };
        Load += (s, e) => LoadSettings();
        Fit.Enable(this);
        txtConn.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;   // grows sideways only, above the buttons
    }

    private void LoadSettings()
    {
        txtConn.Text = Db.IniGet("conn");
        txtDsn.Text = Db.IniGet("dsn");
        lblMsg.Text = "当前生效连接: " + Db.ConnStr + "\r\n配置文件: " + Db.ConfigPath;
    }

    private void Test()
    {
        // Keep the previous manual values so the finally block can restore them whether the query
        // succeeds or throws.
        string oldConn = Db.ManualConn, oldDsn = Db.ManualDsn;
        try
        {
            // Trimmed in the same way as Save, so the test runs against exactly what would be
            // stored.
            Db.ManualConn = txtConn.Text.Trim(); Db.ManualDsn = txtDsn.Text.Trim();
            // The count comes back as text and is shown as returned, so any successful answer
            // proves the connection works.
            string n = Db.Text("SELECT CONVERT(COUNT(*),CHAR) FROM articulo");
            lblMsg.ForeColor = Color.FromArgb(30, 126, 70);
            lblMsg.Text = "连接成功, articulo 行数 = " + n;
        }
        catch (Exception ex) { lblMsg.ForeColor = Color.FromArgb(192, 57, 43); lblMsg.Text = "连接失败: " + ex.Message; }
        finally { Db.ManualConn = oldConn; Db.ManualDsn = oldDsn; }
    }

    private void Save()
    {
        try
        {
            // Both keys are always written, including empty strings, so a cleared box overwrites
            // the earlier value.
            Db.IniSet("conn", txtConn.Text.Trim());
            Db.IniSet("dsn", txtDsn.Text.Trim());
            lblMsg.ForeColor = Color.FromArgb(30, 126, 70);
            // ConnStr is read after both writes, so the message shows whatever Db now reports as
            // the effective connection.
            lblMsg.Text = "已保存。当前生效连接: " + Db.ConnStr + "\r\n(如需重启生效, 关闭程序重新打开)";
        }
        catch (Exception ex) { lblMsg.ForeColor = Color.FromArgb(192, 57, 43); lblMsg.Text = "保存失败: " + ex.Message; }
    }
}
