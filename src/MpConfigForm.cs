/*
 * A settings dialog for the card terminal. It loads the terminal id, the print choice and the
 * saved token through Mp; it can test a token by listing terminals, fill the terminal id from that
 * list, delete the saved token, and save. Saving rewrites the whole ini with a fixed key set,
 * carrying four old values over, and stores the token DPAPI-protected for the current user only
 * when it changed. The last terminal list fetched is kept in _listed so the fill button can reuse
 * it without another request. Perf is a separate timing log that is switched on by a setting.
 */
using System;
using System.Data.Odbc;
using System.Net.Sockets;
using System.Drawing;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace FenlaLor {
/// <summary>刷卡机 设置 向导 (机器码 + Access Token 带"显示"). POS 内置, 不依赖 PS/exe。</summary>
class MpConfigForm : Form
{
    TextBox tbTerm, tbTok;
    CheckBox cbPrint, cbShow;
    Label lblStatus, lblPath;
    /// <summary>
    /// Raw reply of the last terminal listing; it stays empty until TestToken runs, and
    /// FillTerminalId calls TestToken itself while it is empty.
    /// </summary>
    string _listed = "";

    /// <summary>
    /// Every control is placed in code from a running y offset, so inserting a row means moving
    /// every control below it by changing the y steps.
    /// </summary>
    public MpConfigForm()
    {
        Text = "刷卡机设置 (Mercado Pago)";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(660, 520);
        Font = new Font("Microsoft YaHei", 11F);
        MinimizeBox = false; MaximizeBox = false;

        Label title = new Label();
        title.Text = "刷卡机设置 / Terminal de tarjeta";
        title.Font = new Font("Microsoft YaHei", 15F, FontStyle.Bold);
        title.ForeColor = Color.FromArgb(120, 132, 150);
        title.SetBounds(0, 10, 660, 32); title.TextAlign = ContentAlignment.MiddleCenter;
        Controls.Add(title);

        Label help = new Label();
        help.Text = "填好这两项点保存就行; 令牌已保存会自动回显, 留空则保留原值。改完需重启收银软件才生效。";
        help.SetBounds(20, 44, 620, 22); help.ForeColor = Color.FromArgb(120, 132, 150); help.Font = new Font("Microsoft YaHei", 9.5F);
        Controls.Add(help);

        int y = 76;
        Label lt = new Label { Text = "机器码 (刷卡机终端 ID):", Font = new Font("Microsoft YaHei", 10.5F, FontStyle.Bold) };
        lt.SetBounds(20, y, 400, 24); Controls.Add(lt);
        y += 26;
        tbTerm = new TextBox(); tbTerm.Font = new Font("Consolas", 11F); tbTerm.SetBounds(20, y, 620, 28); Controls.Add(tbTerm);
        y += 38;

        Label tk = new Label(); tk.Text = "Access Token (Mercado Pago 令牌):"; tk.Font = new Font("Microsoft YaHei", 10.5F, FontStyle.Bold);
        tk.SetBounds(20, y, 460, 24); Controls.Add(tk);
        cbShow = new CheckBox(); cbShow.Text = "显示令牌"; cbShow.SetBounds(540, y, 110, 24); cbShow.ForeColor = Color.FromArgb(120, 132, 150); cbShow.Font = new Font("Microsoft YaHei", 9F);
        // Unmasks while checked and masks again when unchecked; LoadCfg applies the same rule
        // after filling the box.
        cbShow.CheckedChanged += delegate(object s, EventArgs e) { tbTok.UseSystemPasswordChar = !cbShow.Checked; };
        Controls.Add(cbShow);
        y += 26;
        tbTok = new TextBox(); tbTok.Font = new Font("Consolas", 11F); tbTok.SetBounds(20, y, 620, 28); tbTok.UseSystemPasswordChar = true; Controls.Add(tbTok);
        y += 36;

        cbPrint = new CheckBox(); cbPrint.Text = "在刷卡机打印小票 (seller_ticket)"; cbPrint.SetBounds(20, y, 500, 28); Controls.Add(cbPrint);
        y += 40;

        Button bTest = new Button(); bTest.Text = "测试令牌 / 列出终端"; bTest.SetBounds(20, y, 220, 38);
        bTest.Click += delegate(object s, EventArgs e) { TestToken(); }; Controls.Add(bTest);
        Button bFill = new Button(); bFill.Text = "自动填机器码"; bFill.SetBounds(250, y, 170, 38);
        bFill.Click += delegate(object s, EventArgs e) { FillTerminalId(); }; Controls.Add(bFill);
        Button bClr = new Button(); bClr.Text = "清空令牌"; bClr.SetBounds(430, y, 120, 38);
        bClr.Click += delegate(object s, EventArgs e) { ClearToken(); }; Controls.Add(bClr);
        y += 48;

        Button ok = new Button(); ok.Text = "保存"; ok.SetBounds(20, y, 620, 46);
        ok.BackColor = Color.FromArgb(30, 126, 70); ok.ForeColor = Color.White; ok.FlatStyle = FlatStyle.Flat;
        ok.Font = new Font("Microsoft YaHei", 12.5F, FontStyle.Bold);
        ok.Click += delegate(object s, EventArgs e) { Save(); }; Controls.Add(ok);
        y += 54;

        lblStatus = new Label(); lblStatus.SetBounds(20, y, 620, 74); lblStatus.ForeColor = Color.FromArgb(91, 102, 118); lblStatus.Font = new Font("Microsoft YaHei", 9.5F); Controls.Add(lblStatus);
        y += 78;
        lblPath = new Label(); lblPath.SetBounds(20, y, 620, 40); lblPath.ForeColor = Color.FromArgb(150, 158, 172); lblPath.Font = new Font("Microsoft YaHei", 8.5F); Controls.Add(lblPath);

        KeyPreview = true;
        // KeyPreview lets the form see Escape before the focused text box does, and
        // SuppressKeyPress keeps the key from reaching that box.
        KeyDown += new KeyEventHandler(delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; Close(); } });
        Load += delegate(object s, EventArgs e) { LoadCfg(); };
        Fit.Enable(this);
    }

    /// <summary>
    /// Fills the boxes from the current files: the saved token is decrypted and put in the box,
    /// masked unless cbShow is checked, and the status label says whether the terminal id and the
    /// token are set.
    /// </summary>
    void LoadCfg()
    {
        tbTerm.Text = Mp.TerminalId(); if (tbTerm.Text == null) tbTerm.Text = "";
        tbTerm.Text = tbTerm.Text.Trim();
        cbPrint.Checked = Mp.PrintOnTerminal();
        string ex = ReadSavedToken();
        tbTok.Text = ex;
        if (cbShow != null) tbTok.UseSystemPasswordChar = !cbShow.Checked;
        lblPath.Text = "本机设置文件:\r\n" + Mp.Dir() + "\r\n(令牌用当前用户加密存 .dat; 清空请点【清空令牌】)";
        lblStatus.ForeColor = Color.FromArgb(91, 102, 118);
        lblStatus.Text = "机器码: " + (tbTerm.Text == "" ? "未设置" : "已设置") + "\r\n令牌: " + (Mp.TokenSet() ? "已设置" : "未设置");
    }

    /// <summary>
    /// Lists terminals with the typed token, or with the saved one when the box is empty, and keeps
    /// the raw reply in _listed even when it is an error.
    /// </summary>
    void TestToken()
    {
        // Stops early only when both the box and the saved token are empty; otherwise Api decides
        // which token to send.
        if (tbTok.Text.Trim() == "" && ReadSavedToken() == "") { SetStatus("请先填写 Access Token", false); return; }
        try
        {
            string resp = Mp.ListTerminals(tbTok.Text.Trim());   // the typed token, else the saved one
            _listed = resp;
            // A reply counts as failed only when it has an error and no terminals key.
            if (Mp.Json(resp, "error") != "" && resp.IndexOf("\"terminals\"") < 0) { SetStatus("令牌无效或网络错误:\r\n" + Mp.Json(resp, "error"), false); return; }
            string cur = tbTerm.Text.Trim();
            // Every quoted "id" string value in the reply is treated as a terminal id; the count
            // shows them all, but at most 12 are listed, and the one equal to the current box is
            // marked.
            MatchCollection ms = Regex.Matches(resp, "\"id\"\\s*:\\s*\"([^\"]+)\"");
            StringBuilder sb = new StringBuilder();
            int n = ms.Count; sb.AppendLine("令牌有效。共 " + n + " 台终端:");
            for (int i = 0; i < n && i < 12; i++) { string nm = ms[i].Groups[1].Value; sb.AppendLine("  " + (i + 1) + ") " + nm + (nm == cur ? "   <== 当前机器码" : "")); }
            if (cur != "")
            {
                // 再查一次设备是否在线 (能列出历史但不在线说明机器码没联网/已关机)
                string d = Mp.Devices(cur, tbTok.Text.Trim());
                // The device counts as online when the devices reply has an operating_mode key or
                // an id key.
                bool on = d.IndexOf("\"operating_mode\"") >= 0 || d.IndexOf("\"id\"") >= 0;
                sb.AppendLine(); sb.AppendLine("当前机器码在线检查: " + (on ? "在线 ✓" : "未查到 (可能已关机/未联网)"));
            }
            SetStatus(sb.ToString(), true);
        }
        catch (Exception ex) { SetStatus("令牌无效或网络错误:\r\n" + ex.Message, false); }
    }

    /// <summary>
    /// Uses the cached list, fetching it through TestToken first when there is none. If the current
    /// id is already listed nothing changes; otherwise the first id in reply order goes in the box,
    /// e.g. with three terminals and a blank box the first is filled and the status asks the user
    /// to check it.
    /// </summary>
    void FillTerminalId()
    {
        string resp = _listed;
        if (resp == "") { TestToken(); resp = _listed; }
        // Still empty means TestToken stopped before making a request, and its status message
        // stays on screen.
        if (resp == "") return;
        string cur = tbTerm.Text.Trim();
        MatchCollection ms = Regex.Matches(resp, "\"id\"\\s*:\\s*\"([^\"]+)\"");
        if (ms.Count == 0) { SetStatus("列表里没有终端", false); return; }
        foreach (Match m in ms) { if (m.Groups[1].Value == cur) { SetStatus("当前机器码已在列表里, 未改动:\r\n" + cur, true); return; } }
        string pick = ms[0].Groups[1].Value; tbTerm.Text = pick;
        if (ms.Count > 1) SetStatus("已填入第 1 台:\r\n" + pick + "\r\n(共 " + ms.Count + " 台, 若不对请手填)", true);
        else SetStatus("已填入唯一终端:\r\n" + pick, true);
    }

    /// <summary>
    /// Deletes only the .dat file and clears the box; the ini and terminal id stay, and Api returns
    /// its no-token error until a new token is saved.
    /// </summary>
    void ClearToken()
    {
        try
        {
            string datPath = Path.Combine(Mp.Dir(), "MPPointBridge.dat");
            if (File.Exists(datPath)) File.Delete(datPath);
            tbTok.Text = "";
            SetStatus("已清空本机令牌。", true);
        }
        catch (Exception ex) { SetStatus("清空失败: " + ex.Message, false); }
    }

    /// <summary>
    /// Green for success and red for failure; the same label also shows LoadCfg's grey status text.
    /// </summary>
    void SetStatus(string s, bool ok) { lblStatus.ForeColor = ok ? Color.FromArgb(30, 126, 70) : Color.FromArgb(192, 57, 43); lblStatus.Text = s; }

    /// <summary>
    /// Returns the decrypted token without trimming it, or an empty string when the file is missing
    /// or any step fails.
    /// </summary>
    string ReadSavedToken()
    {
        try
        {
            string datPath = Path.Combine(Mp.Dir(), "MPPointBridge.dat");
            if (!File.Exists(datPath)) return "";
            byte[] enc = Convert.FromBase64String(File.ReadAllText(datPath).Trim());
            byte[] plain = ProtectedData.Unprotect(enc, null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plain);
        }
        catch { }
        return "";
    }

    /// <summary>
    /// Checks the terminal id, rewrites the ini, then handles the token; the ini is written first,
    /// so a token failure still leaves the new ini in place, and either failure is shown in the
    /// status label.
    /// </summary>
    void Save()
    {
        try
        {
            string iniPath = Path.Combine(Mp.Dir(), "MPPointBridge.ini");
            string datPath = Path.Combine(Mp.Dir(), "MPPointBridge.dat");
            string termNew = (tbTerm.Text ?? "").Trim();
            // An empty terminal id stops here, before any file is written.
            if (termNew == "") { SetStatus("机器码不能为空。点【测试令牌 / 列出终端】可以用令牌自动读出来。", false); tbTerm.Focus(); return; }
            // 重写 ini: TerminalId/PrintMode/端口, 保留 getnet/auth 键
            StringBuilder w = new StringBuilder();
            // The key set is fixed: apikey is written empty, port is always 8787 and lanbind
            // always 1, whatever the old file held, and any key not written here is gone after the
            // rewrite.
            w.AppendLine("terminalid=" + termNew);
            w.AppendLine("apikey=");
            w.AppendLine("port=8787");
            w.AppendLine("printonterminal=" + (cbPrint.Checked ? "ticket" : "no_ticket"));
            w.AppendLine("lanbind=1");
            // Only these four keys are carried over from the old file, and the last two default to
            // "1" when the file or key is missing; keys match case-insensitively, and a later
            // duplicate line overrides an earlier one.
            string pGL = "", pGS = "", pAM = "1", pAD = "1";
            if (File.Exists(iniPath)) { foreach (string l in File.ReadAllLines(iniPath)) { string t = l.Trim(); int e = t.IndexOf('='); if (e > 0) { string k = t.Substring(0, e).Trim().ToLowerInvariant(); string v = t.Substring(e + 1).Trim(); if (k == "getnetlicense") pGL = v; else if (k == "getnetserie") pGS = v; else if (k == "authmonth") pAM = v; else if (k == "authday") pAD = v; } } }
            w.AppendLine("getnetlicense=" + pGL);
            w.AppendLine("getnetserie=" + pGS);
            w.AppendLine("authmonth=" + pAM);
            w.AppendLine("authday=" + pAD);
            File.WriteAllText(iniPath, w.ToString());
            // 令牌: 留空=保持原值
            string tokNew = tbTok.Text.Trim();
            string cur = ReadSavedToken();
            // The token file is rewritten only when the box is not blank and differs from the
            // saved text, so a blank box keeps the old token and saving again unchanged writes
            // nothing.
            bool changed = tokNew != "" && tokNew != cur;
            if (changed)
            {
                byte[] plain = Encoding.UTF8.GetBytes(tokNew);
                // CurrentUser scope means only the same Windows user can unprotect it; for any
                // other user TokenSet gives false and ReadToken an empty string.
                byte[] enc = ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);
                File.WriteAllText(datPath, Convert.ToBase64String(enc));
            }
            // The token line shows one of four outcomes: kept, not set, updated or unchanged,
            // chosen by whether the box was blank and by changed.
            SetStatus("已保存到本机。\r\n机器码: " + termNew + "\r\n打印小票: " + (cbPrint.Checked ? "开" : "关") + "\r\n令牌: " + (tokNew == "" ? (Mp.TokenSet() ? "保持原值" : "未设置") : (changed ? "已更新" : "无变化")) + "\r\n\r\n★ 本程序直连 MP, 立即生效。", true);
        }
        catch (Exception ex) { SetStatus("保存失败: " + ex.Message, false); }
    }
}

/* 测速探针: 设 ini perf_probe=1 开启, 把各操作耗时写到 perf.log。默认关闭且开销可忽略。 */
static class Perf
{
    /// <summary>
    /// -1 means not read yet; perf_probe is read once on first use and cached for the life of the
    /// process, and a read failure counts as off.
    /// </summary>
    static int _on = -1;
    public static bool On { get { if (_on < 0) { try { _on = (Db.IniGet("perf_probe") ?? "").Trim() == "1" ? 1 : 0; } catch { _on = 0; } } return _on == 1; } }
    /// <summary>
    /// Falls back to a relative perf.log when the base directory cannot be combined.
    /// </summary>
    public static string LogPath { get { try { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "perf.log"); } catch { return "perf.log"; } } }
    static readonly object _lock = new object();
    /// <summary>
    /// When on, appends one line with a timestamp, the elapsed milliseconds and the tag to
    /// perf.log; the static lock keeps lines written from several threads apart, and write errors
    /// are ignored so logging never stops the caller.
    /// </summary>
    public static void Mark(string tag, long ms)
    {
        if (!On) return;
        try { lock (_lock) { string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " | " + ms + " ms | " + tag + "\r\n"; File.AppendAllText(LogPath, line, Encoding.UTF8); } } catch { }
    }
}
}
