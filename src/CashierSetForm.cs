/*
 * Shows and edits the cashier settings: the cashier panel language, the voice pack, generating a
 * voice pack from an installed system voice, and the voice-prompt and admin-authorization switches
 * for quantity changes, deleting, clearing the cart, wholesale mode and unknown scans. The
 * constructor builds a fixed layout and reads each switch from the ini through Db.IniGet. When the
 * form is first shown, it fills the pack and voice lists and prints the current state. Nothing is
 * written until Save, which writes every key back as "1" or "0". WinGeom separately stores and
 * restores a form's position, size and splitter distances under one ini key.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace FenlaLor
{
    /// <summary>
    /// A fixed-size modal dialog. Its controls are placed by absolute Bounds, so moving one means
    /// checking the others' coordinates.
    /// </summary>
    internal class CashierSetForm : Form
    {
        /// <summary>
        /// The checkboxes map one-to-one onto ini keys. Save writes them back, and ShowState and
        /// Save read their Checked state to build the status text.
        /// </summary>
        private CheckBox cbVoice, cbAuth, cbDelVoice, cbDelAuth, cbClearAuth, cbModeVoice, cbModeAuth, cbNoPriceVoice;
        /// <summary>
        /// The item order in cbLang and cbTTS is fixed. Other methods turn SelectedIndex back into
        /// a value by position alone.
        /// </summary>
        private ComboBox cbLang, cbPack, cbTTS;
        private Label lblMsg;

        public CashierSetForm()
        {
            Text = "收银设置 (语音 / 授权 / 语言)";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(620, 720);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            Font = new Font("Microsoft YaHei", 11f);

            Label lb = new Label { Text = "收银设置", Font = new Font("Microsoft YaHei", 16f, FontStyle.Bold),
                ForeColor = Color.FromArgb(120, 132, 150), Bounds = new Rectangle(0, 8, 620, 32), TextAlign = ContentAlignment.MiddleCenter };
            Controls.Add(lb);

            //—— 收银员语言 ——
            Label l3 = new Label { Text = "— 收银员面板语言 —", Font = new Font("Microsoft YaHei", 10f, FontStyle.Bold), ForeColor = ZcbTheme.Primary, Bounds = new Rectangle(20, 44, 580, 22) };
            Controls.Add(l3);
            cbLang = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Bounds = new Rectangle(20, 68, 580, 28), Font = new Font("Microsoft YaHei", 11f) };
            cbLang.Items.Add(Lang.Tr("中文 (預設)"));
            cbLang.Items.Add(Lang.Tr("Español (西语)"));
            cbLang.Items.Add(Lang.Tr("中西混合 (中文 / Español)"));
            { string m = Lang.Mode(); cbLang.SelectedIndex = m == "es" ? 1 : (m == "mix" ? 2 : 0); }
            Controls.Add(cbLang);
            Label l4 = new Label { Text = "只影响收银员面板 (登录/收银/搜索/收款); 管理员后台始终中文。", Bounds = new Rectangle(20, 98, 580, 18), ForeColor = Color.FromArgb(120, 132, 150), Font = new Font("Microsoft YaHei", 9f) };
            Controls.Add(l4);

            //—— 语音包 ——
            Label l0 = new Label { Text = "— 语音提醒 (播安装目录里的 WAV, 不用系统声音) —", Font = new Font("Microsoft YaHei", 10f, FontStyle.Bold), ForeColor = ZcbTheme.Primary, Bounds = new Rectangle(20, 120, 580, 22) };
            Controls.Add(l0);
            Label lp = new Label { Text = "语音包 (所有语音提醒都用它):", Bounds = new Rectangle(20, 146, 300, 22), Font = new Font("Microsoft YaHei", 9.5f) };
            Controls.Add(lp);
            cbPack = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Bounds = new Rectangle(20, 168, 300, 28), Font = new Font("Microsoft YaHei", 10f) };
            Controls.Add(cbPack);
            Button bPackTest = new Button { Text = "试听「删除产品」", Bounds = new Rectangle(330, 166, 132, 28) };
            // Plays the delete-row prompt from whichever pack is currently in effect, not the one
            // selected in the dropdown.
            bPackTest.Click += (a, b) => Voice.SayDelRow();
            Controls.Add(bPackTest);
            Button bUnpack = new Button { Text = "释放内置语音到安装目录", Bounds = new Rectangle(468, 166, 132, 28) };
            bUnpack.Click += (a, b) =>
            {
                // The returned count is reported below as the number of wav files written into the
                // "default" pack folder.
                int n = Voice.EnsureDefaultPack();
                lblMsg.Text = "已释放内置语音包到:\r\n" + Voice.PackDir("default") + "\r\n共 " + n + " 个 wav";
            };
            Controls.Add(bUnpack);

            //—— 用本机音色生成一份语音包 ——
            Label lgen = new Label { Text = "或用本机已装音色生成一个新语音包:", Bounds = new Rectangle(20, 200, 300, 22), Font = new Font("Microsoft YaHei", 9.5f) };
            Controls.Add(lgen);
            cbTTS = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Bounds = new Rectangle(20, 222, 300, 28), Font = new Font("Microsoft YaHei", 10f) };
            Controls.Add(cbTTS);
            Button bGen = new Button { Text = "生成语音包", Bounds = new Rectangle(330, 220, 120, 28) };
            bGen.Click += (a, b) => GenPack();
            Controls.Add(bGen);
            Button bTry = new Button { Text = "试听「减3」", Bounds = new Rectangle(456, 220, 144, 28) };
            // The arguments 5 and 2 differ by 3, which matches the "减3" prompt named on the
            // button.
            bTry.Click += (a, b) => Voice.QtyChange(5, 2);
            Controls.Add(bTry);
            Label lw = new Label { Text = "语音文件位置: <安装目录>\\voice\\<语音包>\\*.wav", Bounds = new Rectangle(20, 254, 580, 18), ForeColor = Color.FromArgb(120, 132, 150), Font = new Font("Microsoft YaHei", 9f) };
            Controls.Add(lw);

            //—— 改数量 ——
            Label l1 = new Label { Text = "— 改数量 —", Font = new Font("Microsoft YaHei", 10f, FontStyle.Bold), ForeColor = ZcbTheme.Primary, Bounds = new Rectangle(20, 304, 580, 22) };
            Controls.Add(l1);
            // Switches read with != "0" are on when the key is missing. Only an explicit "0" turns
            // them off.
            cbVoice = new CheckBox { Text = "改数量时语音提醒 (报「减1」「加2」)", Checked = Db.IniGet("voice_qty") != "0", Bounds = new Rectangle(20, 328, 580, 26) };
            Controls.Add(cbVoice);
            cbAuth = new CheckBox { Text = "改数量需要管理员密码授权 (鼠标 / 键盘都是)", Checked = Db.IniGet("qty_auth") != "0", Bounds = new Rectangle(20, 356, 580, 26) };
            Controls.Add(cbAuth);

            //—— 删除 ——
            Label l2 = new Label { Text = "— 删除 —", Font = new Font("Microsoft YaHei", 10f, FontStyle.Bold), ForeColor = ZcbTheme.Primary, Bounds = new Rectangle(20, 388, 580, 22) };
            Controls.Add(l2);

            cbDelVoice = new CheckBox { Text = "删除语音提醒 (删除行报「删除产品」, 清空报「清空购物车」)", Checked = Db.IniGet("voice_del") != "0", Bounds = new Rectangle(20, 412, 580, 26) };
            Controls.Add(cbDelVoice);
            // Unlike the others, the two delete-authorization switches use == "1", so they default
            // to off when the key is missing.
            cbDelAuth = new CheckBox { Text = "删除行 (Ctrl+-) 需要管理员密码授权", Checked = Db.IniGet("del_auth") == "1", Bounds = new Rectangle(20, 440, 580, 26) };
            Controls.Add(cbDelAuth);
            cbClearAuth = new CheckBox { Text = "清空购物车 (鼠标点按钮) 需要管理员密码授权", Checked = Db.IniGet("clear_auth") == "1", Bounds = new Rectangle(20, 468, 580, 26) };
            Controls.Add(cbClearAuth);

            //—— 批发价 ——
            cbModeVoice = new CheckBox { Text = "切到批发价时语音提醒 (报「开启批发价」/「恢复零售价」)", Checked = Db.IniGet("voice_mode") != "0", Bounds = new Rectangle(20, 496, 580, 26) };
            Controls.Add(cbModeVoice);
            // Added after the wholesale switch, but its y of 276 puts it on screen in the
            // voice-pack section, above the quantity heading.
            cbNoPriceVoice = new CheckBox { Text = "扫码查不到商品 / 没有价格时播语音 (弹窗始终显示)", Checked = Db.IniGet("voice_noprice") != "0", Bounds = new Rectangle(20, 276, 580, 26) };
            Controls.Add(cbNoPriceVoice);
            cbModeAuth = new CheckBox { Text = "开启批发价 (F9) 需要授权 (管理员, 或有该权限的员工)", Checked = Db.IniGet("mode_auth") != "0", Bounds = new Rectangle(20, 524, 580, 26) };
            Controls.Add(cbModeAuth);

            Button bOk = new Button { Text = "保存设置", Bounds = new Rectangle(20, 556, 580, 42), BackColor = Color.FromArgb(30, 126, 70), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Microsoft YaHei", 12f, FontStyle.Bold) };
            bOk.Click += (a, b) => Save();
            Controls.Add(bOk);
            lblMsg = new Label { Bounds = new Rectangle(20, 604, 580, 110), ForeColor = Color.FromArgb(91, 102, 118), Font = new Font("Microsoft YaHei", 9.5f) };
            Controls.Add(lblMsg);

            // The lists and the status text are filled on Shown. ShowState reads the checkboxes,
            // which the constructor has already set from the ini, so the status reflects the
            // stored values.
            Shown += (a, b) => { LoadPacks(); LoadTts(); ShowState(); };
            KeyPreview = true;
            KeyDown += (s, e) => {
                // SuppressKeyPress keeps Escape from also reaching the focused control before the
                // dialog closes.
                if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; Close(); }
            };
            Fit.Enable(this);
        }

        private void LoadPacks()
        {
            cbPack.Items.Clear();
            System.Collections.Generic.List<string> lst = Voice.Packs();
            // Items are added in the same order as lst, so a position in lst is also a position in
            // the dropdown. That is why the IndexOf below can select the current pack.
            foreach (string p in lst) cbPack.Items.Add(Lang.Tr(p == "default" ? "default (内置)" : p));
            string cur = Voice.Pack();
            int idx = lst.IndexOf(cur);
            // If the saved pack is no longer on disk, the first entry is selected instead.
            cbPack.SelectedIndex = idx >= 0 ? idx : 0;
        }

        //—— 本机已装音色下拉 ——
        private void LoadTts()
        {
            cbTTS.Items.Clear();
            System.Collections.Generic.List<string[]> l = Voice.TtsVoices();
            if (l.Count == 0)
            {
                // When no voices are installed, a single placeholder item is shown. GenPack
                // catches this case by re-checking the count, not by looking at the index.
                cbTTS.Items.Add(Lang.Tr("(本机无已装音色)"));
                cbTTS.SelectedIndex = 0;
                return;
            }
            // Item i stands for l[i]. GenPack relies on TtsVoices returning the same order when it
            // uses SelectedIndex to pick v[1].
            foreach (string[] v in l) cbTTS.Items.Add(v[1] + "   [" + v[0] + "]");
            cbTTS.SelectedIndex = 0;
        }

        //用选中的本机音色生成一个新语音包, 生成后在语音包下拉里选中它。
        private void GenPack()
        {
            try
            {
                if (cbTTS.SelectedIndex < 0) return;
                System.Collections.Generic.List<string[]> l = Voice.TtsVoices();
                if (l.Count == 0)
                {
                    lblMsg.ForeColor = Color.FromArgb(192, 57, 43);
                    lblMsg.Text = "本机没有已安装的语音音色, 无法生成。";
                    return;
                }
                // Indexes a fresh TtsVoices call with the dropdown position. This only works while
                // the voice list has not changed since LoadTts ran.
                string voice = l[cbTTS.SelectedIndex][1];
                lblMsg.ForeColor = Color.FromArgb(91, 102, 118);
                lblMsg.Text = "正在用「" + voice + "」生成语音包…";
                // Lets the "generating" label repaint before GeneratePack blocks the UI thread.
                Application.DoEvents();
                string gerr;
                string created = Voice.GeneratePack(voice, out gerr);
                // An empty return means failure, and gerr explains why. On success gerr may still
                // hold a non-fatal message, which is appended below.
                if (created == "")
                {
                    lblMsg.ForeColor = Color.FromArgb(192, 57, 43);
                    lblMsg.Text = "生成失败: " + gerr;
                    return;
                }
                LoadPacks();
                int i = Voice.Packs().IndexOf(created);
                // Only selects the new pack in the dropdown. The voice_pack key is not changed
                // until Save runs.
                if (i >= 0) cbPack.SelectedIndex = i;
                lblMsg.ForeColor = Color.FromArgb(30, 126, 70);
                lblMsg.Text = "已生成语音包「" + created + "」-> " + Voice.PackDir(created)
                    + (gerr == "" ? "" : "\r\n" + gerr)
                    + "\r\n点「保存设置」后生效。";
            }
            catch (Exception ex)
            {
                lblMsg.ForeColor = Color.FromArgb(192, 57, 43);
                lblMsg.Text = "生成异常: " + ex.Message;
            }
        }

        private void ShowState()
        {
            string m = Lang.Mode();
            lblMsg.ForeColor = Color.FromArgb(91, 102, 118);
            // Shows the saved pack from Voice.Pack(), not the dropdown selection, together with
            // the current state of each checkbox.
            lblMsg.Text = "当前语音包: " + Voice.Pack() + "   (目录 " + Voice.PackDir(Voice.Pack()) + ")\r\n"
                + "系统音色(仅作生成/兜底用): " + Voice.VoiceName() + "\r\n"
                + "语言: " + (m == "es" ? "西语" : (m == "mix" ? "中西混合" : "中文")) + "   扫码无商品语音: " + Lang.Tr(cbNoPriceVoice.Checked ? "开" : "关") + "\r\n"
                + "改数量: 语音 " + Lang.Tr(cbVoice.Checked ? "开" : "关") + " / 授权 " + (cbAuth.Checked ? "需要" : "不需要") + "\r\n"
                + "删除:   语音 " + Lang.Tr(cbDelVoice.Checked ? "开" : "关") + " / 删行授权 " + (cbDelAuth.Checked ? "需要" : "不需要") + " / 清空授权 " + (cbClearAuth.Checked ? "需要" : "不需要") + "\r\n"
                + "批发价语音: " + Lang.Tr(cbModeVoice.Checked ? "开" : "关") + (cbModeAuth.Checked ? " / 开启授权: 需要" : "") + "   (收银结账后自动回零售价; 零售满 " + 6m.ToString() + " 件自动批发价)";
        }

        private void Save()
        {
            try
            {
                Db.IniSet("ui_lang", cbLang.SelectedIndex == 1 ? "es" : (cbLang.SelectedIndex == 2 ? "mix" : "cn"));
                string pack = "default";
                // Position 0 is always stored as "default". For any other position, the pack name
                // comes from the displayed text with " (内置)" removed. For example, "default (内置)"
                // becomes "default" and "mypack" stays "mypack".
                if (cbPack.SelectedIndex > 0 && cbPack.SelectedItem != null)
                {
                    pack = Convert.ToString(cbPack.SelectedItem).Replace(" (内置)", "").Trim();
                    if (pack == "") pack = "default";
                }
                // Every key is written on each save, so saving once fixes all the defaults above
                // as explicit "1" or "0" values.
                Db.IniSet("voice_pack", pack);
                Db.IniSet("voice_qty", cbVoice.Checked ? "1" : "0");
                Db.IniSet("qty_auth", cbAuth.Checked ? "1" : "0");
                Db.IniSet("voice_del", cbDelVoice.Checked ? "1" : "0");
                Db.IniSet("del_auth", cbDelAuth.Checked ? "1" : "0");
                Db.IniSet("clear_auth", cbClearAuth.Checked ? "1" : "0");
                Db.IniSet("voice_mode", cbModeVoice.Checked ? "1" : "0");
                Db.IniSet("mode_auth", cbModeAuth.Checked ? "1" : "0");
                Db.IniSet("voice_noprice", cbNoPriceVoice.Checked ? "1" : "0");
                lblMsg.ForeColor = Color.FromArgb(30, 126, 70);
                lblMsg.Text = "已保存 (立即生效)\r\n语音包: " + pack
                    + "\r\n语言: " + (cbLang.SelectedIndex == 1 ? "西语" : (cbLang.SelectedIndex == 2 ? "中西混合" : "中文")) + "   扫码无商品语音: " + Lang.Tr(cbNoPriceVoice.Checked ? "开" : "关")
                    + "\r\n改数量: 语音 " + Lang.Tr(cbVoice.Checked ? "开" : "关") + " / 授权 " + (cbAuth.Checked ? "需要" : "不需要")
                    + "\r\n删除:   语音 " + Lang.Tr(cbDelVoice.Checked ? "开" : "关") + " / 删行授权 " + (cbDelAuth.Checked ? "需要" : "不需要") + " / 清空授权 " + (cbClearAuth.Checked ? "需要" : "不需要")
                    + "\r\n批发价语音: " + Lang.Tr(cbModeVoice.Checked ? "开" : "关") + " / 开启授权 " + (cbModeAuth.Checked ? "需要" : "不需要");
            }
            catch (Exception ex)
            {
                lblMsg.ForeColor = Color.FromArgb(192, 57, 43);
                // If any IniSet throws, the keys written before it stay saved and the ones after
                // it do not.
                lblMsg.Text = "保存失败: " + ex.Message;
            }
        }
    }

    // ====================================
    // 窗体「记住上次的位置和大小」+「分栏拖动位置」的存取, 存在 ini 配置里。
    // ====================================
    internal static class WinGeom
    {
        // 分栏距离的 ini 键: <key>_split / <key>_split2 / <key>_split3 ...
        private static string SplitKey(string key, int i) { return i == 0 ? key + "_split" : key + "_split" + (i + 1); }

        // 保存: <key> = x,y,宽,高,最大化(0/1)。
        // 正常状态下取窗体自身的 Bounds, 最小化/最大化时取 RestoreBounds; 太小的尺寸不记。
        public static void Save(string key, Form f, params SplitContainer[] splits)
        {
            try
            {
                // The config is loaded before any key is written.
                Db.LoadConfig();
                Rectangle r = f.WindowState == FormWindowState.Normal ? f.Bounds : f.RestoreBounds;
                if (r.Width < 320 || r.Height < 240) return;
                int max = f.WindowState == FormWindowState.Maximized ? 1 : 0;
                // Stored as comma-separated integers. For example, a maximized window restored to
                // 1024×768 at (100,50) gives "100,50,1024,768,1".
                Db.IniSet(key, r.X + "," + r.Y + "," + r.Width + "," + r.Height + "," + max);
                // Each splitter gets its own key by position. With key "main", split 0 goes to
                // "main_split" and split 1 to "main_split2", which is the layout ApplySplits reads
                // back. Null entries are skipped without shifting the numbering.
                if (splits != null)
                    for (int i = 0; i < splits.Length; i++)
                        if (splits[i] != null) Db.IniSet(SplitKey(key, i), splits[i].SplitterDistance.ToString());
            }
            catch { }
        }

        // 还原: 有记录就摆到上次的位置/大小(及最大化状态), 跑出屏幕外的拉回可见范围。
        // 返回 true=已应用上次位置, false=没记录/记录无效。
        public static bool ApplyGeom(string key, Form f)
        {
            try
            {
                string v = Db.IniGet(key);
                if (string.IsNullOrEmpty(v)) return false;
                string[] a = v.Split(',');
                if (a.Length < 4) return false;
                int x, y, w, h, max = 0;
                // A non-numeric field makes the whole record invalid. The caller then keeps its
                // own default placement.
                if (!int.TryParse(a[0], out x) || !int.TryParse(a[1], out y) || !int.TryParse(a[2], out w) || !int.TryParse(a[3], out h)) return false;
                if (w < 320 || h < 240) return false;
                // The maximized flag is optional. If it is missing or unparsable, max is 0 and the
                // window opens in normal state.
                if (a.Length >= 5) int.TryParse(a[4], out max);
                Rectangle vs = SystemInformation.VirtualScreen;
                // Pulls the window back if less than 120 pixels of it would be visible. For
                // example, on a 0–1920 screen, x=-1000 with w=800 ends at -200, below 120, so x
                // becomes 40. If x=1900, that is past 1800, so x becomes 1920-800-40=1080.
                if (x + w < vs.Left + 120) x = vs.Left + 40;
                if (x > vs.Right - 120) x = vs.Right - w - 40;
                if (y < vs.Top) y = vs.Top + 20;
                // Same idea vertically: a top edge within 80 pixels of the bottom moves up so the
                // window ends 40 pixels above the screen bottom.
                if (y > vs.Bottom - 80) y = vs.Bottom - h - 40;
                // Manual is needed for Bounds to take effect. Otherwise WinForms places the window
                // itself when it is shown.
                f.StartPosition = FormStartPosition.Manual;
                f.Bounds = new Rectangle(x, y, w, h);
                // Maximizing after setting Bounds keeps the saved rectangle as the size the window
                // restores to.
                if (max == 1) f.WindowState = FormWindowState.Maximized;
                return true;
            }
            catch { return false; }
        }

        // 按记下的距离还原各分栏。
        public static void ApplySplits(string key, params SplitContainer[] splits)
        {
            if (splits == null) return;
            for (int i = 0; i < splits.Length; i++)
            {
                int v;
                // A missing or non-numeric key leaves that splitter where it is.
                if (splits[i] != null && int.TryParse(Db.IniGet(SplitKey(key, i)), out v)) SetSplit(splits[i], v);
            }
        }
        public static void SetSplit(SplitContainer sp, int d)
        {
            try
            {
                // A Horizontal orientation stacks the panels vertically, so the usable length is
                // the height.
                int total = sp.Orientation == Orientation.Horizontal ? sp.Height : sp.Width;
                int lo = sp.Panel1MinSize, hi = total - sp.Panel2MinSize - sp.SplitterWidth;
                // The valid range runs from Panel1MinSize to the total minus Panel2MinSize and the
                // splitter width. For example, a width of 800 with both minimums at 25 and a
                // splitter width of 4 gives 25 to 771, so a saved 900 is clamped to 771. If the
                // container is too small for both minimums, nothing is set.
                if (hi < lo) return;
                if (d < lo) d = lo; if (d > hi) d = hi;
                sp.SplitterDistance = d;
            }
            catch { }
        }
    }
}
