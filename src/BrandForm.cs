/*
 * A dialog that sets the software's display name and the shop logo. Picking an image copies it as
 * a PNG to BrandImg.CustomLogoPath(), sets app_logo to "logo_custom.png", clears the icon cache
 * and refreshes the preview. Resetting deletes that file and blanks app_logo. Both logo actions
 * take effect at once, while the Save button stores only the name under app_name. Results and
 * errors appear in lblMsg, green for success and red for failure.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace FenlaLor
{
    // 「设置店标」窗口: 选一张图当店标 + 改软件显示名称 (窗口标题 = 名称 + POS)。
    // 店标配置键 app_logo, 显示名键 app_name (→ Program.AppName)。
    internal class BrandForm : Form
    {
        /// <summary>
        /// Prefilled with Program.AppName; Save reads and trims it.
        /// </summary>
        private TextBox txtName;
        private PictureBox pic;
        /// <summary>
        /// Shows the outcome of Pick, ResetLogo and Save; its colour is switched between green and
        /// red on each result.
        /// </summary>
        private Label lblMsg;
        /// <summary>
        /// Shows whether the built-in or a custom logo is in use, plus that image's pixel size.
        /// </summary>
        private Label lblCur;

        public BrandForm()
        {
            Text = "设置店标 / 软件名称";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(600, 470); FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            Font = new Font("Microsoft YaHei", 11f);

            Label title = new Label();
            title.Text = "设置店标 / 软件名称"; title.Font = new Font("Microsoft YaHei", 15f, FontStyle.Bold);
            title.ForeColor = Color.FromArgb(120, 132, 150); title.SetBounds(0, 12, 600, 34); title.TextAlign = ContentAlignment.MiddleCenter; Controls.Add(title);

            Label lblN = new Label();
            lblN.Text = "— 软件名称 —"; lblN.Font = new Font("Microsoft YaHei", 10f, FontStyle.Bold); lblN.ForeColor = ZcbTheme.Primary;
            lblN.SetBounds(30, 54, 540, 22); Controls.Add(lblN);
            txtName = new TextBox();
            txtName.Font = new Font("Microsoft YaHei", 13f); txtName.SetBounds(30, 80, 540, 32); txtName.Text = Program.AppName;
            Controls.Add(txtName);
            Label hint = new Label();
            hint.Text = "窗口标题显示为「名称 + POS」(“收银”固定为 POS); 小票/单据抬头不受影响。";
            hint.SetBounds(30, 116, 540, 22); hint.ForeColor = Color.FromArgb(120, 132, 150); hint.Font = new Font("Microsoft YaHei", 9f); Controls.Add(hint);

            Label lblL = new Label();
            lblL.Text = "— 店标 (左上角 / 登录窗) —"; lblL.Font = new Font("Microsoft YaHei", 10f, FontStyle.Bold); lblL.ForeColor = ZcbTheme.Primary;
            lblL.SetBounds(30, 148, 540, 22); Controls.Add(lblL);
            pic = new PictureBox();
            pic.SetBounds(30, 174, 150, 150); pic.SizeMode = PictureBoxSizeMode.Zoom; pic.BorderStyle = BorderStyle.FixedSingle; pic.BackColor = Color.White;
            Controls.Add(pic);
            Label hint2 = new Label();
            hint2.Text = "预览 (实际显示会自动缩到约 44x44)";
            hint2.SetBounds(30, 328, 250, 22); hint2.ForeColor = Color.FromArgb(120, 132, 150); hint2.Font = new Font("Microsoft YaHei", 9f); Controls.Add(hint2);

            Button btnPick = new Button(); btnPick.Text = "选择图片… (PNG / JPG)";
            btnPick.SetBounds(196, 178, 232, 38); btnPick.Click += (s, e) => Pick(); Controls.Add(btnPick);
            Button btnRst = new Button(); btnRst.Text = "恢复内置 LOGO";
            btnRst.SetBounds(196, 224, 232, 38); btnRst.Click += (s, e) => ResetLogo(); Controls.Add(btnRst);
            lblCur = new Label(); lblCur.SetBounds(196, 268, 380, 52); lblCur.ForeColor = Color.FromArgb(91, 102, 118); lblCur.Font = new Font("Microsoft YaHei", 9f);
            Controls.Add(lblCur);

            Button btnSave = new Button(); btnSave.Text = "保存"; btnSave.SetBounds(30, 364, 540, 44);
            btnSave.BackColor = Color.FromArgb(30, 126, 70); btnSave.ForeColor = Color.White; btnSave.FlatStyle = FlatStyle.Flat;
            btnSave.Font = new Font("Microsoft YaHei", 12f, FontStyle.Bold);
            btnSave.Click += (s, e) => Save(); Controls.Add(btnSave);

            lblMsg = new Label(); lblMsg.SetBounds(30, 412, 540, 50); lblMsg.ForeColor = Color.FromArgb(91, 102, 118); lblMsg.Font = new Font("Microsoft YaHei", 9.5f);
            Controls.Add(lblMsg);

            KeyPreview = true;
            // Escape closes without storing the name, but a logo already picked or reset stays in
            // effect.
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; Close(); } };
            // The preview is filled when the form loads rather than in the constructor.
            Load += (s, e) => ShowLogo();
            Fit.Enable(this);
            btnSave.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;   // stays above lblMsg
        }

        private void ShowLogo()
        {
            try
            {
                Image img = BrandImg.LogoEffective();
                // Scaled to 150x150 to match the preview box.
                pic.Image = BrandImg.Fit(img, 150, 150);
                string cur = (Db.IniGet("app_logo") ?? "").Trim();
                // An empty or missing app_logo is reported as the built-in logo. The size shown is
                // that of the unscaled image, so a 512x512 file reads "512x512" even though the
                // preview is 150x150.
                lblCur.Text = (cur == "" ? "当前: 内置 LOGO (编译进程序)" : ("当前: 自定义图 " + cur))
                    + "\r\n尺寸: " + (img == null ? "?" : (img.Width + "x" + img.Height));
            }
            catch (Exception ex) { lblCur.Text = "读图失败: " + ex.Message; }
        }

        private void Pick()
        {
            try
            {
                using (OpenFileDialog dlg = new OpenFileDialog())
                {
                    dlg.Title = "选择店标图片";
                    dlg.Filter = "图片 (*.png;*.jpg;*.jpeg;*.bmp;*.gif)|*.png;*.jpg;*.jpeg;*.bmp;*.gif";
                    if (dlg.ShowDialog(this) != DialogResult.OK) return;
                    string dst = BrandImg.CustomLogoPath();
                    // The image is drawn into a new Bitmap and saved as PNG whatever the input
                    // format, so a JPG or BMP is stored as PNG. The using blocks dispose both
                    // images, which releases the file that Image.FromFile opened.
                    using (Image src = Image.FromFile(dlg.FileName))
                    using (Bitmap copy = new Bitmap(src)) copy.Save(dst, System.Drawing.Imaging.ImageFormat.Png);
                    Db.IniSet("app_logo", "logo_custom.png");
                    // Called only after both the file and the key have changed, here and in
                    // ResetLogo.
                    BrandImg.ResetIconCache();
                    lblMsg.ForeColor = Color.FromArgb(30, 126, 70);
                    lblMsg.Text = "已选用自定义店标: " + dst + "\r\n点【保存】后重启程序即可看到 (主窗/登录窗)。";
                    ShowLogo();
                }
            }
            catch (Exception ex) { lblMsg.ForeColor = Color.FromArgb(192, 57, 43); lblMsg.Text = "选图失败: " + ex.Message; }
        }

        private void ResetLogo()
        {
            try
            {
                string dst = BrandImg.CustomLogoPath();
                // The delete is checked first, so a reset while the built-in logo is already
                // active does not throw.
                if (File.Exists(dst)) File.Delete(dst);
                Db.IniSet("app_logo", "");
                BrandImg.ResetIconCache();
                lblMsg.ForeColor = Color.FromArgb(30, 126, 70);
                lblMsg.Text = "已恢复内置 LOGO。"; ShowLogo();
            }
            catch (Exception ex) { lblMsg.ForeColor = Color.FromArgb(192, 57, 43); lblMsg.Text = "恢复失败: " + ex.Message; }
        }

        private void Save()
        {
            try
            {
                // Because of Trim, a name of only spaces counts as empty.
                string nm = (txtName.Text ?? "").Trim();
                if (nm.Length == 0)
                {
                    lblMsg.ForeColor = Color.FromArgb(192, 57, 43);
                    lblMsg.Text = "软件名称不能为空 (留空会回落默认 DORNETRA)。";
                    txtName.Focus();
                    return;
                }
                // Only the name is written here; any logo change was already stored by Pick or
                // ResetLogo.
                Db.IniSet("app_name", nm);
                lblMsg.ForeColor = Color.FromArgb(30, 126, 70);
                // The message reads Program.AppName and Program.AppTitle right after the write, so
                // it shows whatever they return at that moment.
                lblMsg.Text = "已保存: 名称=[" + Program.AppName + "]  标题=[" + Program.AppTitle + "]\r\n★ 重启程序后窗口标题生效 (已开着的窗口不会变)。";
            }
            catch (Exception ex) { lblMsg.ForeColor = Color.FromArgb(192, 57, 43); lblMsg.Text = "保存失败: " + ex.Message; }
        }
    }
}
