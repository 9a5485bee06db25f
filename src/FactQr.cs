/*
 * Collects customer invoicing data through a small built-in HTTP server and stores each submission
 * in the hiposfactura_qr table. FactQrSrv.Start opens a TCP listener on all interfaces and runs an
 * accept loop on a background thread. Each connection goes to the thread pool, where Handle serves
 * the form on GET and inserts a row with status 'nuevo' on POST /factura. FactQr reads those rows
 * back, changes their status and renders any text as a PNG QR code. TicketUrl builds the link with
 * the sale ticket in ?t= so the form opens prefilled. The static listener, the volatile _run flag
 * and LastErr are shared between Start, Stop, Loop and Running.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace FenlaLor
{
    // ---------------- datos (tabla hiposfactura_qr) ----------------
    static class FactQr
    {
        /// <summary>
        /// Returns up to the 100 newest requests, highest Id first, each as an 11-element array in
        /// the SELECT's column order, with the date cut to minutes.
        /// </summary>
        public static List<string[]> Pendientes()
        {
            return Db.Rows("SELECT CONVERT(Id,CHAR), Ticket, Nombre, RFC, UsoCFDI, Regimen, Email, Email2, CP," +
                " DATE_FORMAT(Fecha,'%Y-%m-%d %H:%i'), Status FROM hiposfactura_qr ORDER BY Id DESC LIMIT 100", 11);
        }
        public static string[] Nueva()
        {
            try
            {
                // Same columns as Pendientes, limited to the single newest row still in status
                // 'nuevo'.
                var r = Db.Rows("SELECT CONVERT(Id,CHAR), Ticket, Nombre, RFC, UsoCFDI, Regimen, Email, Email2, CP," +
                    " DATE_FORMAT(Fecha,'%Y-%m-%d %H:%i'), Status FROM hiposfactura_qr WHERE Status='nuevo' ORDER BY Id DESC LIMIT 1", 11);
                // Null comes back both when nothing is pending and when the query throws, so
                // callers cannot tell the two apart.
                return r.Count > 0 ? r[0] : null;
            }
            catch { return null; }
        }
        public static void Insert(string t, string nom, string rfc, string uso, string reg, string em, string em2, string cp)
        {
            // Every value goes through FacturaData.Q before concatenation, and the row starts as
            // 'nuevo', the status Nueva looks for.
            Db.Exec("INSERT INTO hiposfactura_qr (Ticket, Nombre, RFC, UsoCFDI, Regimen, Email, Email2, CP, Status) VALUES ('" +
                FacturaData.Q(t) + "','" + FacturaData.Q(nom) + "','" + FacturaData.Q(rfc) + "','" + FacturaData.Q(uso) + "','" +
                FacturaData.Q(reg) + "','" + FacturaData.Q(em) + "','" + FacturaData.Q(em2) + "','" + FacturaData.Q(cp) + "','nuevo')");
        }
        public static void SetEstado(int id, string est)
        {
            // Errors are swallowed, so a status change that never reached the database gives the
            // caller no signal.
            try { Db.Exec("UPDATE hiposfactura_qr SET Status='" + FacturaData.Q(est) + "' WHERE Id=" + id.ToString()); }
            catch { }
        }
        public static byte[] Png(string text)
        {
            try
            {
                // Uses error-correction level M, no forced UTF-8 mode (the false argument) and 8
                // pixels per module; any failure makes the method return null instead of PNG
                // bytes.
                using (var qg = new QRCoder.QRCodeGenerator())
                using (var qc = new QRCoder.QRCode(qg.CreateQrCode(text, QRCoder.QRCodeGenerator.ECCLevel.M, false)))
                using (var bmp = qc.GetGraphic(8))
                using (var ms = new MemoryStream())
                {
                    bmp.Save(ms, ImageFormat.Png);
                    return ms.ToArray();
                }
            }
            catch { return null; }
        }
    }

    // ---------------- servidor web embebido mini ----------------
    static class FactQrSrv
    {
        static TcpListener _lis;
        /// <summary>
        /// Volatile so the accept thread sees Stop's write; Start also checks it to avoid opening a
        /// second listener.
        /// </summary>
        static volatile bool _run;
        static Thread _t;
        // tamanos maximos de cabeceras y cuerpo de una peticion del formulario
        const int MaxHeader = 16384;
        /// <summary>
        /// Applied both to the declared Content-Length and to the body as it accumulates, while
        /// MaxHeader caps the text read before the blank line.
        /// </summary>
        const int MaxBody = 65536;

        // url para compartir: si fac_qr_url no esta definido se arma con la IP local
        public static string LocalIp()
        {
            try
            {
                foreach (IPAddress a in Dns.GetHostAddresses(Dns.GetHostName()))
                    if (a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a)) return a.ToString();
            }
            catch { }
            return "127.0.0.1";
        }
        public static string Url(int port)
        {
            string b = FactCfg.Get("fac_qr_url", "").Trim();
            if (b != "") return b.TrimEnd('/') + "/factura";
            return "http://" + LocalIp() + ":" + port.ToString() + "/factura";
        }

        // ?t= se le pasa el ticket de la venta en pantalla; se lee al abrir el link
        // y se guarda con el pedido para que el cajero no lo tenga que escribir
        public static string TicketUrl(string ticket)
        {
            // A non-numeric or non-positive setting falls back to 8899, since TryParse leaves 0 on
            // failure.
            int pt; int.TryParse(FactCfg.Get("fac_qr_port", "8899"), out pt); if (pt <= 0) pt = 8899;
            string u = Url(pt), t = (ticket ?? "").Trim();
            // E.g. ticket " 123 " gives ".../factura?t=123"; a null or blank ticket gives the bare
            // form URL.
            return t.Length > 0 ? u + "?t=" + t : u;
        }

        public static void Start(int port)
        {
            // A repeated Start while running returns at once and leaves LastErr untouched.
            if (_run) return;
            LastErr = "";
            try
            {
                _lis = new TcpListener(IPAddress.Any, port);
                _lis.Start();
                // The flag is set only after the listener has started, so a bind failure leaves
                // Running false and the message in LastErr.
                _run = true;
                _t = new Thread(Loop) { IsBackground = true };
                _t.Start();
            }
            catch (Exception ex) { LastErr = ex.Message; _run = false; }
        }
        /// <summary>
        /// Stopping the listener makes the blocked AcceptTcpClient throw; Loop catches it, sleeps
        /// 200 ms, sees _run false and ends.
        /// </summary>
        public static void Stop() { try { _run = false; if (_lis != null) _lis.Stop(); } catch { } }
        public static bool Running { get { return _run; } }

        static void Loop()
        {
            while (_run)
            {
                try
                {
                    TcpClient c = _lis.AcceptTcpClient();
                    // Each client is handled on a pool thread so a slow one does not hold up
                    // accepting; exceptions from Handle are discarded.
                    ThreadPool.QueueUserWorkItem(o => { try { Handle((TcpClient)o); } catch { } }, c);
                }
                catch { Thread.Sleep(200); }
            }
        }

        static void Handle(TcpClient c)
        {
            try
            {
                // A client that stops sending makes Read throw after 8 s; the outer catch and
                // finally then close the connection.
                c.ReceiveTimeout = 8000;
                var ns = c.GetStream();
                // leer la request completa (cabeceras + body)
                string raw = "";
                var buf = new byte[4096];
                int n;
                // Reads 4 KB chunks until the blank line that ends the headers; the chunk holding
                // it may already contain part of the body.
                while ((n = ns.Read(buf, 0, buf.Length)) > 0)
                {
                    raw += Encoding.UTF8.GetString(buf, 0, n);
                    if (raw.IndexOf("\r\n\r\n") >= 0) break;
                    // Returning here sends no response; finally just closes the socket.
                    if (raw.Length > MaxHeader) return;
                }
                string method = "", path = "", body = "";
                var lines = raw.Split('\n');
                // E.g. "POST /factura?t=12 HTTP/1.1" yields method POST and path "/factura?t=12";
                // the query is split off later.
                var first = lines[0].Trim().Split(' ');
                if (first.Length >= 2) { method = first[0]; path = first[1]; }
                int contentLen = 0;
                int ci = raw.IndexOf("Content-Length:", StringComparison.OrdinalIgnoreCase);
                // 15 is the length of "Content-Length:", so the substring is the header's value up
                // to the line end.
                if (ci >= 0) { int e = raw.IndexOf("\r\n", ci); int.TryParse(raw.Substring(ci + 15, e - ci - 15).Trim(), out contentLen); }
                if (contentLen > MaxBody)
                {
                    Respond(ns, 413, Page("413", "<p>Solicitud demasiado grande</p>"));
                    return;
                }
                if (contentLen > 0)
                {
                    int bi = raw.IndexOf("\r\n\r\n");
                    // Keeps any body text that arrived together with the headers.
                    body = raw.Substring(bi + 4);
                    // Content-Length counts bytes, so the decoded body is measured in UTF-8 bytes;
                    // reading stops when it is reached, the peer closes or the timeout fires.
                    while (Encoding.UTF8.GetByteCount(body) < contentLen)
                    {
                        n = ns.Read(buf, 0, buf.Length);
                        if (n <= 0) break;
                        body += Encoding.UTF8.GetString(buf, 0, n);
                        // An oversized body closes the connection without a response.
                        if (body.Length > MaxBody) return;
                    }
                }
                string query = "";
                int q = path.IndexOf('?');
                // Splitting off the query first lets "/factura?t=5" match the "/factura" routes.
                if (q >= 0) { query = path.Substring(q + 1); path = path.Substring(0, q); }

                // Only POST to /factura stores data; any other method on /factura or / shows the
                // form again.
                if (method == "POST" && path == "/factura")
                {
                    var d = ParseForm(body);
                    // Missing fields are stored as empty strings; beyond the form's required
                    // attributes in the browser, nothing is validated here.
                    FactQr.Insert(d.ContainsKey("ticket") ? d["ticket"] : "",
                        G(d, "nombre"), G(d, "rfc"), G(d, "uso"), G(d, "regimen"), G(d, "email"), G(d, "email2"), G(d, "cp"));
                    string html = Page("Listo", "<h2>Gracias</h2><p>Sus datos fueron recibidos.</p><p>El cajero emitira su factura.</p>");
                    Respond(ns, 200, html);
                }
                else if (path == "/factura" || path == "/")
                {
                    // el ticket de la venta viaja en el QR para no tener que leerlo en caja
                    string tk = "";
                    foreach (string kv in query.Split('&'))
                    {
                        var p = kv.Split('=');
                        // Only the "t" pair is read; if it repeats, the last one wins, and pairs
                        // with extra '=' are skipped.
                        if (p.Length == 2 && p[0] == "t") tk = Uri.UnescapeDataString(p[1]);
                    }
                    string html = Form(tk);
                    Respond(ns, 200, html);
                }
                else Respond(ns, 404, Page("404", "<p>No encontrado</p>"));
            }
            catch { }
            finally { try { c.Close(); } catch { } }
        }

        static string G(Dictionary<string, string> d, string k) { return d.ContainsKey(k) ? d[k] : ""; }

        static Dictionary<string, string> ParseForm(string body)
        {
            var d = new Dictionary<string, string>();
            foreach (string kv in (body ?? "").Split('&'))
            {
                var p = kv.Split('=');
                // '+' becomes a space only in values and before unescaping, so "cp=a+b%2Bc" yields
                // "a b+c"; pairs without exactly one '=' are dropped and a repeated key keeps its
                // last value.
                if (p.Length == 2) d[Uri.UnescapeDataString(p[0])] = Uri.UnescapeDataString(p[1].Replace("+", " "));
            }
            return d;
        }

        static void Respond(NetworkStream ns, int code, string html)
        {
            byte[] b = Encoding.UTF8.GetBytes(html);
            // Content-Length is the UTF-8 byte length of the HTML, and Connection: close matches
            // the one-request-per-connection handling.
            string head = "HTTP/1.1 " + code.ToString() + " OK\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: " + b.Length.ToString() + "\r\nConnection: close\r\n\r\n";
            byte[] hb = Encoding.UTF8.GetBytes(head);
            ns.Write(hb, 0, hb.Length); ns.Write(b, 0, b.Length); ns.Flush();
        }

        static string Page(string title, string bodyInner)
        {
            return "<!doctype html><html><head><meta charset='utf-8'><meta name='viewport' content='width=device-width,initial-scale=1'>" +
                "<title>" + title + "</title><style>body{font-family:sans-serif;margin:16px}" +
                "label{display:block;margin-top:10px;font-size:14px}input,select{width:100%;padding:10px;font-size:16px;box-sizing:border-box}" +
                "button{margin-top:16px;width:100%;padding:14px;font-size:18px;background:#0A5CFF;color:#fff;border:0;border-radius:6px}</style></head><body>" +
                bodyInner + "</body></html>";
        }

        static string Form(string ticket)
        {
            // Encoded once and reused in both the visible text and the hidden field, so the
            // query-string value is shown as text.
            string tkHtml = WebUtility.HtmlEncode(ticket ?? "");
            var sb = new StringBuilder();
            sb.Append("<h2>Datos para su factura</h2>");
            sb.Append("<p style='color:#666'>Ticket: <b>" + (tkHtml == "" ? "-" : tkHtml) + "</b></p>");
            sb.Append("<form method='post' action='/factura'>");
            // Posted back as "ticket", which the POST branch of Handle reads.
            sb.Append("<input type='hidden' name='ticket' value='" + tkHtml + "'>");
            sb.Append("<label>Nombre / Razon Social *</label><input name='nombre' required>");
            sb.Append("<label>RFC *</label><input name='rfc' required style='text-transform:uppercase'>");
            sb.Append("<label>Codigo Postal (C.P.) *</label><input name='cp' required>");
            sb.Append("<label>Regimen fiscal *</label><select name='regimen'>");
            // Each REGIMEN entry supplies a code and a description; with no option marked, the
            // browser preselects the first.
            foreach (string[] r in FacturaData.REGIMEN) sb.Append("<option value='" + r[0] + "'>" + r[0] + " - " + r[1] + "</option>");
            sb.Append("</select>");
            sb.Append("<label>Uso de CFDI *</label><select name='uso'>");
            // G03 is preselected when the USO list contains it.
            foreach (string[] u in FacturaData.USO) sb.Append("<option value='" + u[0] + "'" + (u[0] == "G03" ? " selected" : "") + ">" + u[0] + " - " + u[1] + "</option>");
            sb.Append("</select>");
            sb.Append("<label>E-Mail *</label><input name='email' type='email' required>");
            sb.Append("<label>E-Mail 2 (opcional)</label><input name='email2' type='email'>");
            sb.Append("<button type='submit'>Enviar</button></form>");
            return Page("Factura", sb.ToString());
        }

        /// <summary>
        /// Holds the message of the last failed Start; cleared on each Start attempt that is not
        /// skipped.
        /// </summary>
        public static string LastErr = "";
    }
}
