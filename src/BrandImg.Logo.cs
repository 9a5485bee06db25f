using System;
using System.IO;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;

namespace FenlaLor
{
    // Logo, icono y placas: la otra mitad de BrandImg
    internal static partial class BrandImg
    {
        // Art the first commit lacks: blank placeholders (empty = no embedded image).
        private const string ICO_B64 = "";
        private const string MT_B64 = "";
        private const string GETNET_B64 = "";

        private static bool _icoTried;
        private static Icon _ico;
        private static Icon _icEff;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool DestroyIcon(IntPtr hIcon);

        private static Image Load(string b64)
        {
            if (string.IsNullOrEmpty(b64)) return null;
            try
            {
                using (var ms = new MemoryStream(Convert.FromBase64String(b64)))
                using (var img = Image.FromStream(ms)) return new Bitmap(img);
            }
            catch { return null; }
        }

        // logo_custom.png beside the exe
        public static string CustomLogoPath()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logo_custom.png");
        }

        // A fresh Image each call: the custom app_logo file, else the built-in (blank placeholder) logo.
        public static Image LogoEffective()
        {
            try
            {
                string cur = (Db.IniGet("app_logo") ?? "").Trim();
                if (cur != "")
                {
                    string p = Path.IsPathRooted(cur) ? cur : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, cur);
                    if (File.Exists(p))
                        using (var fs = new FileStream(p, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        using (var img = Image.FromStream(fs)) return new Bitmap(img);
                }
            }
            catch { }
            return new Bitmap(256, 256);
        }

        // Scales img to fit w x h keeping its aspect; null gives null.
        public static Image Fit(Image img, int w, int h)
        {
            if (img == null || img.Width <= 0 || img.Height <= 0) return null;
            double k = Math.Min((double)w / img.Width, (double)h / img.Height);
            int nw = Math.Max(1, (int)(img.Width * k)), nh = Math.Max(1, (int)(img.Height * k));
            var bmp = new Bitmap(nw, nh);
            using (var g = Graphics.FromImage(bmp))
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(img, 0, 0, nw, nh);
            }
            return bmp;
        }

        // The logo fitted on a rounded square of size x size with pad pixels around it.
        public static Image Plaque(Image logo, int size, int pad, Color bg)
        {
            var bmp = new Bitmap(size, size);
            using (var g = Graphics.FromImage(bmp))
            using (var path = new GraphicsPath())
            using (var br = new SolidBrush(bg))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                int r = size / 5;
                path.AddArc(0, 0, r, r, 180, 90); path.AddArc(size - r - 1, 0, r, r, 270, 90);
                path.AddArc(size - r - 1, size - r - 1, r, r, 0, 90); path.AddArc(0, size - r - 1, r, r, 90, 90);
                path.CloseFigure();
                g.FillPath(br, path);
                using (var fit = Fit(logo, size - 2 * pad, size - 2 * pad))
                    if (fit != null) g.DrawImage(fit, (size - fit.Width) / 2, (size - fit.Height) / 2);
            }
            return bmp;
        }
    }
}
