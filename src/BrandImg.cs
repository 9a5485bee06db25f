using System;
using System.IO;
using System.Drawing;
using System.Windows.Forms;

namespace FenlaLor
{
    // Catalogo de logos
    internal static partial class BrandImg
    {
        /// <summary>
        /// Decodes the embedded icon at most once; a failed decode is cached as null and never
        /// retried.
        /// </summary>
        public static Icon? AppIcon()
        {
            if (!_icoTried)
            {
                // Set before the attempt so a bad string is not decoded again on every call.
                _icoTried = true;
                try
                {
                    using var ms = new MemoryStream(Convert.FromBase64String(ICO_B64));
                    _ico = new Icon(ms);
                }
                catch { _ico = null; }
            }
            return _ico;
        }

        // ---------------- Icono efectivo (runtime-PNG-if-any, else embedded) ----------------
        // ICO em Windows deve ter varios tamanhos; derivar de PNG maior em runtime.
        public static Icon? IconEffective()
        {
            if (_icEff != null) return _icEff;
            try
            {
                // Disposing the logo is safe because the bitmap copy below is independent of it.
                using var img = LogoEffective();
                if (img != null)
                {
                    using var bmp = new Bitmap(img, new Size(64, 64));
                    IntPtr h = bmp.GetHicon();
                    // Icon.FromHandle does not own the handle, so the clone keeps a usable copy
                    // before DestroyIcon frees it.
                    try { using var t = Icon.FromHandle(h); _icEff = (Icon)t.Clone(); }
                    finally { DestroyIcon(h); }
                }
            }
            catch { /* cai no embedded */ _icEff = null; }
            // Falls back to the embedded icon when there is no logo or conversion fails.
            if (_icEff == null) _icEff = AppIcon();
            return _icEff;
        }
        public static void ResetIconCache() { _icEff = null; }  // chamar quando o logo mudar


        // Aplica o icone ao form - APENAS se ele nao tiver icone proprio
        public static void ApplyIcon(Form f)
        {
            if (f == null) return;
            // Forms that already have an icon are left unchanged. A form without one returns the
            // framework's shared default icon, read once from a blank form.
            try
            {
                if (_defIcon == null) using (var probe = new Form()) _defIcon = probe.Icon;
                if (f.Icon == null || ReferenceEquals(f.Icon, _defIcon)) { var ic = IconEffective(); if (ic != null) f.Icon = ic; }
            }
            catch { }
        }
        static Icon? _defIcon;

        // ---------------- PNG embedded (credito/debito) ----------------
        public static Image? MT() { return Load(MT_B64); }
        public static Image? GETNET() { return Load(GETNET_B64); }
    }
}
