/*
 * Sends an invoice email with optional PDF and XML attachments through an SMTP server whose host,
 * port, credentials, sender and SSL flag are read from FactCfg on every call. Send returns success
 * as a bool and leaves the exception message in LastError; Configured only checks that a host is
 * stored.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Windows.Forms;

namespace FenlaLor
{
    // Envio CFDI por correo (SMTP nativo .NET).
    internal static class FactMail
    {
        /// <summary>
        /// Reset at the start of each Send and set only on failure, so read it right after a false
        /// return.
        /// </summary>
        public static string LastError = "";

        public static bool Configured
        {
            get { return FactCfg.Get("fac_smtp_host", "") != ""; }
        }

        public static bool Send(string to, string to2, string subject, string body, byte[] pdf, string pdfName, byte[] xml, string xmlName)
        {
            LastError = "";
            try
            {
                string host = FactCfg.Get("fac_smtp_host", "");
                if (host == "") { LastError = "SMTP no configurado."; return false; }
                int port = 587; int.TryParse(FactCfg.Get("fac_smtp_port", "587"), out port);
                string user = FactCfg.Get("fac_smtp_user", "");
                string pwd = FactCfg.Get("fac_smtp_pwd", "");
                // With no explicit sender the login user is used; if both are empty, From is left
                // unset.
                string from = FactCfg.Get("fac_smtp_from", ""); if (from == "") from = user;
                // SSL stays on unless the setting is exactly "0".
                bool ssl = FactCfg.Get("fac_smtp_ssl", "1") != "0";
                using (SmtpClient sc = new SmtpClient(host, port))
                {
                    sc.EnableSsl = ssl;
                    sc.DeliveryMethod = SmtpDeliveryMethod.Network;
                    sc.Timeout = 40000;
                    // Credentials are attached only when a user is configured; otherwise no login
                    // is sent.
                    if (user != "") sc.Credentials = new NetworkCredential(user, pwd);
                    using (MailMessage m = new MailMessage())
                    {
                        if (from != "") m.From = new MailAddress(from);
                        // Each recipient is added only when non-empty; a malformed address throws
                        // and ends up in LastError.
                        if (!string.IsNullOrEmpty(to)) m.To.Add(to);
                        if (!string.IsNullOrEmpty(to2)) m.To.Add(to2);
                        m.Subject = subject;
                        m.Body = body;
                        m.IsBodyHtml = false;
                        // Attachments are added only for non-empty arrays; disposing the message
                        // disposes them with their memory streams.
                        if (pdf != null && pdf.Length > 0) m.Attachments.Add(new Attachment(new MemoryStream(pdf), pdfName));
                        if (xml != null && xml.Length > 0) m.Attachments.Add(new Attachment(new MemoryStream(xml), xmlName));
                        sc.Send(m);
                    }
                }
                return true;
            }
            catch (Exception ex) { LastError = ex.Message; return false; }
        }
    }
}
