/*
 * Lets the user pick which of seventeen functions appear in the navigation bar. The constructor
 * reads the comma-separated nav_items setting, checks the box for each key found in it and lays
 * the boxes out in two columns. Save rebuilds the list from the checked boxes, writes it back to
 * the same setting and closes the dialog.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace FenlaLor
{
    // 导航栏自定义设置: 勾选哪些功能放到导航栏。
    internal class NavSetForm : Form
    {
        /// <summary>
        /// KEYS and NAMES are parallel arrays: the key at index i is what gets stored and the name
        /// at index i is the checkbox caption, so both must keep the same length and order.
        /// </summary>
        private static readonly string[] KEYS = new string[] {
            "allstock","sales","realtime","xiaocaimi","daily","audit","goods","import","importimg",
            "perm","cashier","store","factura","server","connect","backup","autobk"
        };
        private static readonly string[] NAMES = new string[] {
            "库存管理","销售数据","实时数据","分店数据","今日营业数据","查看审计记录",
            "商品管理","商品导入","导入商品图片","员工管理","收银机设置","店铺设置",
            "电子发票","设置服务器地址","连接服务器","数据库备份","定时自动备份"
        };
        private CheckBox[] cbs;
        public NavSetForm()
        {
            Text = "导航栏设置";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(520, 440);
            Font = new Font("Microsoft YaHei", 11f);
            MinimizeBox = false;
            MaximizeBox = false;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            Label title = new Label();
            title.Text = "勾选哪些功能放到导航栏 (系统设置里的功能都可选)";
            title.SetBounds(12, 8, 496, 30); title.TextAlign = ContentAlignment.MiddleCenter;
            title.Font = new Font("Microsoft YaHei", 12f, FontStyle.Bold);
            title.ForeColor = ZcbTheme.Primary;
            Controls.Add(title);
            // Only a null setting falls back to the five default keys. A stored empty string
            // splits into one empty entry that matches no key, so every box starts unchecked.
            string cur = Db.IniGet("nav_items");
            if (cur == null) cur = "allstock,sales,realtime,xiaocaimi,daily";
            HashSet<string> set = new HashSet<string>();
            // Entries are trimmed, so "sales, daily" still matches both keys; unknown keys are
            // ignored.
            foreach (string s in cur.Split(',')) set.Add(s.Trim());
            cbs = new CheckBox[KEYS.Length];
            for (int i = 0; i < KEYS.Length; i++)
            {
                // Nine checkboxes per column at 38 px row spacing; 17 items fill two columns,
                // both starting inside the 520-wide client area and above the buttons.
                int col = i / 9, row = i % 9;
                CheckBox cb = new CheckBox();
                cb.Text = NAMES[i];
                cb.SetBounds(30 + col * 260, 48 + row * 38, 240, 30);
                cb.Checked = set.Contains(KEYS[i]);
                cbs[i] = cb;
                Controls.Add(cb);
            }
            Button ok = new Button();
            ok.Text = "保存";
            ok.SetBounds(150, 400, 100, 34);
            ok.Click += delegate(object s, EventArgs e) { Save(); };
            Controls.Add(ok);
            Button no = new Button();
            no.Text = "取消";
            no.SetBounds(270, 400, 100, 34);
            no.Click += delegate(object s, EventArgs e) { Close(); };
            Controls.Add(no);
            // KeyPreview lets the form see Escape even while a checkbox or button has focus;
            // suppressing the key stops it from reaching that control.
            KeyPreview = true;
            KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; Close(); } };
        }
        private void Save()
        {
            List<string> chosen = new List<string>();
            // Keys are saved in KEYS order, not click order: checking daily and then sales stores
            // "sales,daily".
            for (int i = 0; i < KEYS.Length; i++) if (cbs[i].Checked) chosen.Add(KEYS[i]);
            // The configuration is reloaded before nav_items is written. As the message tells the
            // user, the new bar is only used after admin mode is entered again.
            Db.LoadConfig();
            Db.IniSet("nav_items", string.Join(",", chosen.ToArray()));
            MessageBox.Show("已保存。重新进入管理员模式后导航栏生效。", "导航栏设置", MessageBoxButtons.OK, MessageBoxIcon.Information);
            Close();
        }
    }
}
