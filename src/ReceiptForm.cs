/*
 * Builds the plain-text sale ticket for a document number from the ticket, its item lines, its
 * payment records and the VIP member data, all through the static DocText. ReceiptForm shows that
 * text, or a given preview text, in a read-only dialog that can close itself on a timer. SalePrint
 * turns the same text into CP936 ESC/POS bytes, optionally adds a QR code, ends with a cut and
 * sends the bytes to the receipt printer. ZoomImgForm is an independent image viewer whose single
 * scale field switches between a fixed zoom and fit-to-window.
 */
using System;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace FenlaLor
{
    internal class ReceiptForm : Form
    {
        private readonly string docNo;

        /// <summary>
        /// autoCloseMs 0 means no timer, and a null text means the ticket is rebuilt from the
        /// database.
        /// </summary>
        public ReceiptForm(string docNo) : this(docNo, 0) { }

        // autoCloseMs > 0: cierra solo (o con Enter/barra/clic)
        public ReceiptForm(string docNo, int autoCloseMs) : this(docNo, autoCloseMs, null) { }

        // text != null: muestra ese texto en vez del ticket del documento
        public ReceiptForm(string docNo, int autoCloseMs, string text)
        {
            this.docNo = docNo;
            Text = text != null ? "预览" : ("单据 " + docNo);
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(560, 560);
            Font = new Font("Microsoft YaHei", 11F);
            MinimizeBox = false;

            var txt = new TextBox();
            txt.Multiline = true; txt.ReadOnly = true; txt.ScrollBars = ScrollBars.Vertical;
            txt.Font = new Font("Consolas", 11F); txt.Dock = DockStyle.Fill;
            Controls.Add(txt);
            var bottom = new Panel(); bottom.Dock = DockStyle.Bottom; bottom.Height = 52;
            Controls.Add(bottom);
            var cerrar = new Button(); cerrar.Text = "关闭 (Esc)"; cerrar.SetBounds(408, 8, 136, 36);
            cerrar.Click += (s, e) => Close();
            bottom.Controls.Add(cerrar);
            KeyPreview = true;
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; Close(); } };

            // Passing a preview text skips the database entirely; otherwise DocText supplies the
            // ticket or its error line.
            txt.Text = text != null ? text : DocText(docNo);

            if (autoCloseMs > 0)
            {
                // The tick handler stops the timer before closing, so Close runs once even if
                // another tick is queued.
                var t = new Timer(); t.Interval = autoCloseMs;
                t.Tick += (s, e) => { t.Stop(); Close(); };
                t.Start();
                // This is a second KeyDown handler next to the Esc one, so Enter and Space only
                // close the dialog when auto-close is on, and they also stop the timer.
                KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter || e.KeyCode == Keys.Space) { e.SuppressKeyPress = true; t.Stop(); Close(); } };
                Click += (a, b) => { if (t.Enabled) { t.Stop(); Close(); } };
            }
        }

        // metodo de pago -> etiqueta en mayusculas
        private static string PagoLabel(string f)
        {
            // Known method names map to fixed labels, with "Transferencia" shortened to
            // "TRANSFER."; any other value is just uppercased, e.g. "Vale" gives "VALE", and null
            // gives an empty label.
            switch (f)
            {
                case "Efectivo": return "EFECTIVO";
                case "Tarjeta": return "TARJETA";
                case "Transferencia": return "TRANSFER.";
                case "Puntos": return "PUNTOS";
                default: return (f ?? "").ToUpper();
            }
        }

        /// <summary>
        /// Column width of the ticket: every centered line, every padded label/amount pair and the
        /// dash separator use these 42 characters.
        /// </summary>
        private const int W = 42;

        /// <summary>
        /// Never throws: a missing ticket returns a single not-found line without a header, and any
        /// exception (a null doc included, via Replace) is caught, so the result is whatever was
        /// appended so far plus an error line.
        /// </summary>
        public static string DocText(string doc)
        {
            var sb = new StringBuilder();
            try
            {
                // Backslashes and single quotes are doubled so the number can sit inside the
                // quoted SQL literals of all three queries.
                string d = doc.Replace("\\", "\\\\").Replace("'", "''");
                // Header columns by index: 0 number, 1 formatted date, 2 payment method, 3 total,
                // 4 cash tendered, 5 total quantity, 6 cashier name, which is '?' when no employee
                // matches.
                var h = Db.Rows("SELECT CONVERT(t.DocumentoNo,CHAR), DATE_FORMAT(t.FechaEntrada,'%Y-%m-%d %H:%i:%s'), t.FormaDePago, CONVERT(t.Total,CHAR), CONVERT(t.Efectivo,CHAR), CONVERT(t.CantidadTotal,CHAR), COALESCE(e.Nombre,'?') FROM ticket t LEFT JOIN empleado e ON e.EmpleadoID=t.OperadorID WHERE t.DocumentoNo='" + d + "' LIMIT 1", 7);
                if (h.Count == 0) return "TICKET NO ENCONTRADO " + doc;
                // Item columns: 0 name, 1 quantity, 2 price, 3 discount %, 4 line amount rounded
                // to 2 places (3 × 10.00 at 10% gives 27.00), 5 "1" when the price equals a
                // wholesale price that differs from retail, 6 barcode, 7 article ID, 8 the retail
                // price when the line was sold at a lower offer price, otherwise 0.
                var art = Db.Rows("SELECT ta.NombreES, CONVERT(ta.Cantidad,CHAR), CONVERT(ta.Precio,CHAR), CONVERT(ta.Descuento,CHAR), CONVERT(ROUND(ta.Cantidad*ta.Precio*(1-ta.Descuento/100),2),CHAR), CONVERT(CASE WHEN a.PrecioMayor > 0 AND ROUND(a.PrecioMayor,2) <> ROUND(a.PrecioDetalle,2) AND ROUND(ta.Precio,2) = ROUND(a.PrecioMayor,2) THEN 1 ELSE 0 END,CHAR), CONVERT(ta.CodigoBarra,CHAR(40)), CONVERT(ta.ArticuloID,CHAR(40)), CONVERT(CASE WHEN a.PrecioOferta > 0 AND ROUND(a.PrecioDetalle,2) > ROUND(a.PrecioOferta,2) AND ROUND(ta.Precio,2) = ROUND(a.PrecioOferta,2) THEN a.PrecioDetalle ELSE 0 END,CHAR) FROM ticketarticulo ta LEFT JOIN articulo a ON a.ArticuloID=ta.ArticuloID WHERE ta.DocumentoNo='" + d + "' ORDER BY ta.OrdenNo", 9);
                decimal ahorro = 0;
                string line = new string('-', W);
                sb.AppendLine(Store.Ctr(Store.Name(), W));
                // Address and phone lines are left out when the store has none configured.
                string addr = Store.Addr(); if (addr != "") sb.AppendLine(Store.Ctr(addr, W));
                string tel = Store.Phone(); if (tel != "") sb.AppendLine(Store.Ctr("Tel: " + tel, W));
                sb.AppendLine(line);
                sb.AppendLine("Ticket : " + h[0][0]);
                sb.AppendLine("Fecha  : " + h[0][1]);
                sb.AppendLine("Cajero : " + h[0][6]);
                sb.AppendLine(line);
                sb.AppendLine(Store.Pad("CANT  DESCRIPCION", "IMPORTE", W));
                foreach (var c in art)
                {
                    string nom = Store.Fold(c[0]);
                    string qty = Store.Num(c[1]);
                    string imp = Store.Num(c[4]);
                    sb.AppendLine(Store.Pad(" " + qty + " " + nom, imp, W));
                    string px = Store.Num(c[2]);
                    // Every item takes a name line with the amount right-aligned, then this
                    // indented detail line that gathers the price and any tags.
                    string det = "      " + px + " x"; // precio en la 2a fila
                    decimal normalPx = Util.ParseDec(c[8], 0);
                    // An offer line replaces the plain price: with c[8] = 12 and price 9.5 the
                    // detail shows both the normal and the offer price.
                    if (normalPx > 0)
                    {
                        det = "      PRECIO NORMAL $" + Store.Num(c[8]) + "  OFERTA $" + px + " x";
                        decimal currentPx = Util.ParseDec(c[2], 0), qtyLine = Util.ParseDec(c[1], 0);
                        if (qtyLine > 0) ahorro += (normalPx - currentPx) * qtyLine;
                    }
                    // A failed parse leaves 0, so an unreadable discount adds no tag.
                    decimal desc = 0; decimal.TryParse(c[3], out desc);
                    if (desc > 0) det += "  DESC " + Store.Num(c[3]) + "%";
                    if (c[5] == "1") det += "  *MAYOREO";
                    // A negative quantity marks a returned item, and the same test drives the
                    // refund reprint in SalePrint.
                    decimal cant2 = 0; decimal.TryParse(c[1], out cant2);
                    if (cant2 < 0) det += "  *DEVOLUCION";
                    sb.AppendLine(det);
                    // The barcode falls back to the article ID, and an empty or "0" code prints no
                    // code line.
                    string cod = (c[6] ?? "").Trim(); if (cod == "") cod = (c[7] ?? "").Trim();
                    if (cod != "" && cod != "0") sb.AppendLine("      COD " + cod);
                }
                sb.AppendLine(line);
                // Quantity and total come from the header row and are not recomputed from the item
                // lines.
                sb.AppendLine(Store.Pad("ARTICULOS", Store.Num(h[0][5]), W));
                sb.AppendLine(Store.Pad("TOTAL", "$" + Store.Num(h[0][3]), W));
                sb.AppendLine(line);
                // PAGO: efectivo => efectivo + cambio; un cobro => metodo y total (+ observacion);
                //       varios cobros => seccion "PAGO MIXTO (n)" con TODOS los cobros (metodo, importe, obs) + (FALTANTE) si falta.
                string fp = h[0][2];
                var cobs = Db.Rows("SELECT CONVERT(FormaDePago,CHAR), CONVERT(Importe,CHAR), IFNULL(CONVERT(Observacion,CHAR),'') FROM ticketcobro WHERE DocumentoNo='" + d + "' ORDER BY FormaDePago", 3);
                decimal totN = Util.ParseDec(h[0][3], 0), efecN = Util.ParseDec(h[0][4], 0);
                decimal sumaC = 0; foreach (var c in cobs) sumaC += Util.ParseDec(c[1], 0);
                // For cash only the header amounts count: total 87.50 with 100 tendered prints
                // cash 100 and change 12.50, and change is omitted when it is zero or negative.
                if (fp == "Efectivo")
                {
                    sb.AppendLine(Store.Pad("EFECTIVO", "$" + Store.Num(efecN), W));
                    decimal cam = efecN - totN;
                    if (cam > 0) sb.AppendLine(Store.Pad("CAMBIO", "$" + Store.Num(cam), W));
                }
                else if (cobs.Count <= 1)
                {
                    string obs = cobs.Count > 0 && cobs[0][2] != "" ? "  [" + Store.Fold(cobs[0][2]) + "]" : "";
                    sb.AppendLine(Store.Pad(PagoLabel(fp), "$" + Store.Num(totN), W) + obs);
                }
                else
                {
                    sb.AppendLine("PAGO MIXTO (" + cobs.Count + ")");
                    foreach (var c in cobs)
                    {
                        string st = "  " + PagoLabel(c[0]);
                        string obs = c[2] == "" ? "" : "  [" + Store.Fold(c[2]) + "]";
                        sb.AppendLine(Store.Pad(st, "$" + Store.Num(c[1]), W) + obs);
                    }
                    // The shortfall line appears only when the records add up to less than the
                    // total, e.g. total 100 paid 60 + 30 prints 10.
                    if (sumaC < totN) sb.AppendLine(Store.Pad("(FALTANTE)", "$" + Store.Num(totN - sumaC), W));
                }
                sb.AppendLine(line);
                // socio VIP del ticket: cliente y movimiento de puntos
                string sm = Mbr.SaleMemberInfo(doc);
                if (sm != "")
                {
                    // Pipe-separated fields used here: 1 name, 2 points used, 3 their money value,
                    // 4 points earned, 5 current balance; fewer than six fields prints no member
                    // block.
                    string[] pm = sm.Split('|');
                    if (pm.Length >= 6)
                    {
                        sb.AppendLine(Store.Pad("CLIENTE", Store.Fold(pm[1]), W));
                        int used, earned;
                        // A failed parse leaves 0, which hides that line.
                        int.TryParse(pm[2], out used); int.TryParse(pm[4], out earned);
                        if (used > 0) sb.AppendLine(Store.Pad("PUNTOS USADOS", "-" + used + "  ($" + Store.Num(pm[3]) + ")", W));
                        if (earned > 0) sb.AppendLine(Store.Pad("PUNTOS GANADOS", "+" + earned, W));
                        sb.AppendLine(Store.Pad("PUNTOS ACTUALES", pm[5], W));
                        sb.AppendLine(line);
                    }
                }
                // Invoice and complaint contact lines are optional footers, printed only when
                // configured.
                string fwa = Store.FacturaWa();
                if (fwa != "") sb.AppendLine("Factura WhatsApp: " + fwa);
                string q = Store.QuejasTel();
                if (q != "") sb.AppendLine("Quejas / Dudas : " + q);
                sb.AppendLine();
                sb.AppendLine(Store.Ctr(Store.Gracias(), W));
            }
            catch (Exception x) { sb.AppendLine("ERROR AL LEER TICKET: " + Store.Fold(x.Message)); }
            return sb.ToString();
        }
    }

    // Impresion de tickets de venta en la impresora de recibos.
    internal static class SalePrint
    {
        public static bool Auto()
        {
            return Db.IniGet("print_sale_auto") != "0"; // solo "0" lo desactiva; default activo
        }

        // Imprime el ticket en la impresora de recibos configurada.
        public static bool Print(string docNo, bool mayoreo, out string err)
        {
            err = "";
            try
            {
                byte[] b = BuildBytes(ReceiptForm.DocText(docNo), QrForTicket(docNo)); // codigo QR de factura al final (config fac_qr_on)
                string route = Drawer.ReceiptPrinter(mayoreo);
                bool ok = Drawer.Send(b, "DORNETRA 销售小票", route, out err);
                if (!ok) err = "打印机=[" + (route == "" ? "(空)" : route) + "] " + err;
                // Ticket de venta con devolucion => el mismo ticket se envia otra vez con el nombre de trabajo "退款小票"
                if (ok && HasRefund(docNo)) { string e2; Drawer.Send(b, "DORNETRA 退款小票", route, out e2); }
                return ok;
            }
            catch (Exception x) { err = x.Message; return false; }
        }

        private static bool HasRefund(string docNo)
        {
            // Any line with a negative quantity counts as a refund, and a failing query counts as
            // none.
            try { return Db.Exists("SELECT 1 FROM ticketarticulo WHERE DocumentoNo='" + docNo.Replace("\\", "\\\\").Replace("'", "''") + "' AND Cantidad < 0 LIMIT 1"); } catch { return false; }
        }

        // URL del codigo QR de factura para el ticket (si fac_qr_on esta activo)
        private static string QrForTicket(string docNo)
        {
            // A QR code is added only when fac_qr_on is exactly "1"; any error means no QR.
            try { return Db.IniGet("fac_qr_on") == "1" ? FactQrSrv.TicketUrl(docNo) : ""; } catch { return ""; }
        }

        // Bloque de impresion QR ESC/POS (Modelo 2, modulo 5). Los datos van en CP936 y se cuentan en bytes (pLen).
        private static byte[] QrBytes(string data, Encoding enc)
        {
            var ms = new System.IO.MemoryStream();
            Action<byte[]> add = b => ms.Write(b, 0, b.Length);
            byte[] dat = enc.GetBytes(data);
            // pLen counts the data plus the three bytes that follow the two length bytes in the
            // store command: a 40-byte URL gives 43, sent as 0x2B, 0x00.
            int pLen = dat.Length + 3;
            add(new byte[] { 0x1D, 0x28, 0x6B, 0x04, 0x00, 0x31, 0x41, 0x32, 0x00 });            // seleccionar modelo 2
            add(new byte[] { 0x1D, 0x28, 0x6B, 0x03, 0x00, 0x31, 0x43, 0x05 });                  // tamaño del modulo = 5
            add(new byte[] { 0x1D, 0x28, 0x6B, 0x03, 0x00, 0x31, 0x45, 0x31 });                  // nivel de correccion M (31)
            add(new byte[] { 0x1D, 0x28, 0x6B, (byte)(pLen & 255), (byte)((pLen >> 8) & 255), 0x31, 0x50, 0x30 }); // almacenar datos
            add(dat);
            add(new byte[] { 0x1D, 0x28, 0x6B, 0x03, 0x00, 0x31, 0x51, 0x30 });                  // imprimir simbolo
            return ms.ToArray();
        }

        // Plain text -> CP936 bytes (+ optional QR block) + paper cut.
        private static byte[] BuildBytes(string text, string qrUrl = "")
        {
            Encoding enc = Encoding.GetEncoding(936);
            var ms = new System.IO.MemoryStream();
            byte[] init = { 0x1B, 0x40 };
            byte[] cut = { 0x1D, 0x56, 0x42, 0x00 };
            ms.Write(init, 0, init.Length);
            // CRLF is normalized before splitting, and each line is written with a bare LF.
            // Because DocText ends with a newline, the last split entry is empty and adds one
            // blank line; null text yields only the init and cut commands.
            foreach (string line in (text ?? "").Replace("\r\n", "\n").Split('\n'))
            {
                byte[] b = enc.GetBytes(line + "\n");
                ms.Write(b, 0, b.Length);
            }
            if (!string.IsNullOrEmpty(qrUrl))
            {
                // The QR block starts on a fresh line, is centered with its caption, and then
                // alignment is reset to the left for what follows.
                ms.Write(new byte[] { 0x0A }, 0, 1);
                ms.Write(new byte[] { 0x1B, 0x61, 0x01 }, 0, 3); // centrar
                byte[] q = QrBytes(qrUrl, enc);
                ms.Write(q, 0, q.Length);
                byte[] cap = enc.GetBytes("Factura por QR / 扫码开票\n");
                ms.Write(cap, 0, cap.Length);
                ms.Write(new byte[] { 0x1B, 0x61, 0x00 }, 0, 3); // izquierda
            }
            ms.Write(new byte[] { 0x0A, 0x0A, 0x0A }, 0, 3);
            ms.Write(cut, 0, cut.Length);
            return ms.ToArray();
        }
    }

    // View/zoom an image: wheel zoom, +/- keys, 0 = fit, click or Esc to close.
    internal class ZoomImgForm : Form
    {
        private Panel host;
        private PictureBox pb;
        private Image img;
        /// <summary>
        /// A value above 0 is a fixed zoom factor and 0 means fit to window; it starts at 2.0, so
        /// the image first opens at 200%, not fitted.
        /// </summary>
        private float scale;
        private string baseTitle = "";

        public ZoomImgForm(Image src, string title)
        {
            baseTitle = title == null ? "" : title;
            Text = baseTitle;
            BackColor = Color.FromArgb(24, 24, 26);
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            MinimizeBox = false;
            Font = new Font("Microsoft YaHei", 10F);
            KeyPreview = true;
            // On a 1920×1040 working area the window becomes 1804×977, placed 58 pixels in from
            // the left edge.
            var wa = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea;   // 铺满工作区 94%
            Width = (int)(wa.Width * 0.94);
            Height = (int)(wa.Height * 0.94);
            Left = wa.Left + (wa.Width - Width) / 2;
            Top = wa.Top + (wa.Height - Height) / 2;
            scale = 2.0F;
            // The copy keeps the viewer independent of the caller's image; if copying fails img
            // stays null, and Apply only reports that no image is shown.
            try { if (src != null) img = new Bitmap(src); } catch { img = null; }

            // tip bar at the top (outside of the scroll area, hence unaffected by the scroll)
            var tip = new Label();
            tip.Dock = DockStyle.Top; tip.Height = 28;
            tip.Text = Lang.T("滚轮缩放  ·  0 适应窗口  ·  ESC 或点击图片关闭");
            tip.ForeColor = Color.FromArgb(205, 210, 220); tip.BackColor = Color.FromArgb(38, 38, 42);
            tip.TextAlign = ContentAlignment.MiddleCenter;
            Controls.Add(tip);
            // 可滚动的面板中放 PictureBox
            host = new Panel();
            host.Dock = DockStyle.Fill; host.AutoScroll = true;
            host.BackColor = BackColor;
            Controls.Add(host);
            pb = new PictureBox();
            pb.SizeMode = PictureBoxSizeMode.StretchImage;
            pb.BackColor = BackColor;
            pb.Cursor = Cursors.Hand;
            if (img != null) pb.Image = img;
            host.Controls.Add(pb);

            KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Escape) { Close(); }
                else if (e.KeyCode == Keys.Add || e.KeyCode == Keys.Oemplus) { ZoomBy(1.25F); }
                else if (e.KeyCode == Keys.Subtract || e.KeyCode == Keys.OemMinus) { ZoomBy(0.8F); }
                else if (e.KeyCode == Keys.D0 || e.KeyCode == Keys.NumPad0) { scale = 0; Apply(); }   // 0 = fit to window again
            };
            // wheel zoom over the form, the panel and the image
            MouseWheel += OnWheel;
            // The same handler is hooked on the form, panel and picture so the wheel zooms
            // wherever the event is raised.
            host.MouseWheel += OnWheel;
            pb.MouseWheel += OnWheel;
            pb.Click += (a, b) => Close();
            // Resizing re-applies the layout, which rescales the image in fit mode and re-centers
            // it in both modes.
            host.Resize += (a, b) => Apply();
            Shown += (a, b) => Apply();
            Fit.Enable(this);
        }

        /// <summary>
        /// Wheel steps are 1.15 up and 0.87 down, slightly finer than the keyboard's 1.25 and 0.8.
        /// </summary>
        private void OnWheel(object s, MouseEventArgs e) { ZoomBy(e.Delta > 0 ? 1.15F : 0.87F); }

        private void ZoomBy(float f)
        {
            if (img == null) return;
            float cur = scale > 0 ? scale : FitScale();   // on "fit", start from the current on-screen size
            float ns = cur * f;
            // Zoom is clamped to 5%..1200%: from 10.24, another 1.25 step would reach 12.8 and is
            // cut to 12.
            if (ns < 0.05F) ns = 0.05F;
            if (ns > 12F) ns = 12F;
            scale = ns;
            Apply();
        }

        private float FitScale()
        {
            if (img == null) return 1F;
            // An 8-pixel margin, at least 40 pixels per side: a 800×600 panel and a 2000×1000
            // image give min(792/2000, 592/1000) = 0.396.
            int cw = Math.Max(40, host.ClientSize.Width - 8);
            int ch = Math.Max(40, host.ClientSize.Height - 8);
            float f = Math.Min((float)cw / img.Width, (float)ch / img.Height);
            if (f > 1F) f = 1F; // never upscale beyond 100% at the fit stage
            return f;
        }

        private void Apply()
        {
            if (img == null) { Text = baseTitle + Lang.T("  (无图片)"); return; }
            host.SuspendLayout();
            float f = scale > 0 ? scale : FitScale();
            // Sizes are rounded and never below 1 pixel, so very small zooms still produce a valid
            // control size.
            int iw = Math.Max(1, (int)Math.Round(img.Width * f));
            int ih = Math.Max(1, (int)Math.Round(img.Height * f));
            pb.Size = new Size(iw, ih);                    // image zoom
            int cw = host.ClientSize.Width, ch = host.ClientSize.Height;
            // A larger image sits at 0,0 and the panel's AutoScroll provides scrollbars; a smaller
            // one is centered.
            pb.Location = new Point(Math.Max(0, (cw - iw) / 2), Math.Max(0, (ch - ih) / 2));   // center when smaller, start on the left when larger
            host.ResumeLayout();
            // The title shows a percentage only in fixed-scale mode; in fit mode it shows the fit
            // label instead.
            Text = baseTitle + "   " + img.Width + "×" + img.Height + "   " + (scale > 0 ? ((int)Math.Round(f * 100)) + "%" : Lang.T("适应窗口"));
        }
    }
}
