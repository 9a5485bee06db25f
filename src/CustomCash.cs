/*
 * Shared cash helpers parse and format amounts and fetch payment voucher photos by name. A photo
 * is fetched first over HTTP from a configured base URL and then from a local folder, with
 * built-in defaults when the ini settings are empty. PhotoViewerForm takes a list of such names
 * and loads one image at a time through VoucherBytes, paging with buttons or arrow keys.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace FenlaLor
{
    // fila de corte de caja por empleado: totales del sistema y lo contado
    internal class CajaRow2 { public int EmpleadoID; public string Nombre="", Hist=""; public decimal SysTotal, SysCash, SysCard, ActTotal, DifTotal; }

    // utilidades compartidas de cobro personalizado
    internal static class CU
    {
        /// <summary>
        /// Tries the invariant culture first and then the current culture; if both fail, including
        /// for null, the result is 0.
        /// </summary>
        public static decimal Dec(string s) { decimal v; if (decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out v)) return v; if (decimal.TryParse(s, NumberStyles.Any, CultureInfo.CurrentCulture, out v)) return v; return 0; }
        /// <summary>
        /// Formats with the current culture and drops trailing zeros, so 12.50 prints as 12.5 after
        /// the Util.CUR prefix.
        /// </summary>
        public static string Fmt(decimal v) { return Util.CUR + v.ToString("#,##0.##"); }
        public static string PhotoBase() { var s = Db.IniGet("photobase"); return s == "" ? "http://127.0.0.1:81/uploadfiles/" : s; }
        public static string PhotoDir() { var s = Db.IniGet("photodir"); return s == "" ? @"D:\PDA\uploadfiles" : s; }
        /// <summary>
        /// Any download failure is swallowed and the local path is tried next; null means an empty
        /// name or that both sources failed. The name is appended to the base URL as is.
        /// </summary>
        public static byte[] VoucherBytes(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            try { using (var wc = new System.Net.WebClient()) return wc.DownloadData(PhotoBase() + name); } catch { }
            try { string p = Path.Combine(PhotoDir(), name); if (File.Exists(p)) return File.ReadAllBytes(p); } catch { }
            return null;
        }
    }

    // visor de fotos de pago con paginación
    internal class PhotoViewerForm : Form
    {
        string[] names; int idx;
        PictureBox pic; Label lblInfo; Button btnPrev, btnNext;
        public PhotoViewerForm(string[] photos, int start, string quien)
        {
            // start is not checked here; ShowPhoto clamps it when the form is first shown.
            names = photos ?? new string[0]; idx = start;
            Text = quien + " 凭证照片 (" + names.Length + " 张)";
            Width = 900; Height = 790; StartPosition = FormStartPosition.CenterParent; BackColor = Color.FromArgb(30, 30, 30);
            pic = new PictureBox(); pic.SetBounds(12, 12, 862, 640); pic.SizeMode = PictureBoxSizeMode.Zoom; pic.BackColor = Color.FromArgb(45, 45, 45); pic.BorderStyle = BorderStyle.FixedSingle;
            lblInfo = new Label(); lblInfo.SetBounds(12, 658, 862, 32); lblInfo.ForeColor = Color.White; lblInfo.Font = new Font("Microsoft YaHei", 11, FontStyle.Bold); lblInfo.TextAlign = ContentAlignment.MiddleCenter;
            btnPrev = new Button(); btnPrev.Text = "← 上一张"; btnPrev.SetBounds(210, 698, 140, 40);
            btnNext = new Button(); btnNext.Text = "下一张 →"; btnNext.SetBounds(540, 698, 140, 40);
            var btnClose = new Button(); btnClose.Text = "关闭"; btnClose.SetBounds(375, 698, 140, 40);
            btnPrev.Click += (s, e) => ShowPhoto(idx - 1); btnNext.Click += (s, e) => ShowPhoto(idx + 1); btnClose.Click += (s, e) => Close();
            Controls.Add(pic); Controls.Add(lblInfo); Controls.Add(btnPrev); Controls.Add(btnNext); Controls.Add(btnClose);
            // KeyPreview lets the form receive arrow keys and Escape even while a button has
            // focus.
            KeyPreview = true; KeyDown += (s, e) => { if (e.KeyCode == Keys.Left) ShowPhoto(idx - 1); if (e.KeyCode == Keys.Right) ShowPhoto(idx + 1); if (e.KeyCode == Keys.Escape) Close(); };
            // Loading waits for Shown, so the first image and its label appear in the form as it
            // is displayed.
            Shown += (s, e) => ShowPhoto(idx);
            Fit.Enable(this);
        }
        void ShowPhoto(int n)
        {
            if (names.Length == 0) { lblInfo.Text = "没有照片"; return; }
            // Clamps the request into range, e.g. with 3 names a request for index 5 shows index
            // 2, so buttons and keys can never step outside the list.
            if (n < 0) n = 0; if (n > names.Length - 1) n = names.Length - 1; idx = n;
            string nm = names[idx]; btnPrev.Enabled = idx > 0; btnNext.Enabled = idx < names.Length - 1;
            // The previous image is detached before it is disposed, so the PictureBox never paints
            // a disposed image, and its memory is freed before the next load.
            var old = pic.Image; pic.Image = null; if (old != null) old.Dispose();
            byte[] b = CU.VoucherBytes(nm);
            if (b == null) { lblInfo.Text = "读取失败(" + (idx + 1) + "/" + names.Length + ")  " + nm + "   ← " + CU.PhotoBase() + nm; return; }
            // GDI+ needs the source stream to stay open for the life of an image made by
            // Image.FromStream. A copy is therefore made into a new Bitmap, and the stream and the
            // original image are disposed.
            try { using (var ms = new MemoryStream(b)) using (var im = Image.FromStream(ms)) pic.Image = new Bitmap(im); lblInfo.Text = "第 " + (idx + 1) + " / " + names.Length + " 张    " + nm + "    (← → 翻页, ESC 关闭)"; }
            catch (Exception ex) { lblInfo.Text = "图片解码失败: " + ex.Message; }
        }
    }
}
