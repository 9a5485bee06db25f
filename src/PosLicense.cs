/*
 * Handles offline licensing. It builds a machine code, verifies signed tokens with the embedded
 * public key, stores tokens in the registry and in a file beside the program, fetches tokens over
 * HTTP and counts down a trial period. Verify splits a token into body and signature and converts
 * the DER signature to the fixed-width form the BouncyCastle signer expects. After checking the
 * signature, it checks the machine code and expiry in the body. Registered loads the stored token,
 * registry first and then the file, and verifies it for this machine. Save and Clear write and
 * remove both stored copies.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;

namespace FenlaLor
{
    // Autorización OFFLINE del POS con firma asimétrica; la clave PRIVADA se guarda aparte.
    // Aquí sólo va la PÚBLICA (sirve para VERIFICAR, no para generar).
    //
    //   cuerpo  = "<MachineCode>|<Cliente>|<Vencimiento yyyyMMdd o vacío>"
    //   token   = "ZC1." + cuerpo64 + "." + firma64   (ECDSA P-256, SHA-256, firma DER)
    //   el token se guarda en el registro y en pos_license.dat
    internal static class PosLicense
    {
        // PÚBLICA.
        public const string PUB = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEMJrhjbc8n5ndhpRYNzVj25qltw97HJ5KRdTgjAGmcdUoaDHkZZAPrpNKk1wOXAKmloJcr/N5Bs5HSmLNpMHozg==";

        // ===== Prueba libre =====
        // Periodo de prueba LOCAL: el tiempo corre aunque el POS no abra.
        public const int TrialDays = 30;                                  // duración de la prueba
        public const string RegPath = @"SOFTWARE\WukongPOS";             // clave HKLM de la fecha de inicio y la licencia

        // ---------------------------------------------------------------- archivo
        public static string FilePath() { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pos_license.dat"); }

        /// <summary>
        /// Normalizes codes for comparison by uppercasing them and removing hyphens and spaces, so
        /// "term:ab-cd" and "TERM:ABCD" compare equal.
        /// </summary>
        public static string Norm(string s) { return (s ?? "").ToUpperInvariant().Replace("-", "").Replace(" ", ""); }

        // Huella del equipo
        public static string MachineCode()
        {
            // The Windows MachineGuid is used when it can be read; otherwise the computer name is
            // used. The "TERM:" prefix is part of the signed body, so changing it breaks every
            // issued token.
            string raw = "";
            try
            {
                using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    if (k != null) raw = Convert.ToString(k.GetValue("MachineGuid")) ?? "";
            }
            catch { }
            if (raw == "") raw = Environment.MachineName;
            return Norm("TERM:" + raw);
        }

        /// <summary>
        /// The gate is on unless the config value is exactly "0" after trimming; a missing value or
        /// a read error both count as enabled.
        /// </summary>
        public static bool GateEnabled()
        { try { return (Db.IniGet("pos_gate") ?? "").Trim() != "0"; } catch { return true; } }

        // ---------------------------------------------------------------- verificar
        public static bool Verify(string token, string machine, out string cliente, out string vence, out string err)
        {
            // All outputs are cleared first, so callers get empty strings on every failure path.
            // Any exception, such as malformed base64, becomes the error text.
            cliente = ""; vence = ""; err = "";
            try
            {
                if (string.IsNullOrEmpty(token)) { err = "Codigo vacio"; return false; }
                string[] p = token.Trim().Split('.');
                // A valid token has exactly three dot-separated parts, and the first must be the
                // literal ZC1.
                if (p.Length != 3 || p[0] != "ZC1") { err = "Formato de codigo invalido"; return false; }

                byte[] cuerpo = UnB64u(p[1]);
                byte[] firma = UnB64u(p[2]);

                // Mono 的 ECDsa 未实现: 用 BouncyCastle 验证 (P-256, SHA-256, P1363 格式签名)
                {
                    // PLAIN-ECDSA takes the signature as r and s concatenated at fixed width, so
                    // the DER signature is converted with 32 bytes per value, the P-256 size.
                    var ec = Org.BouncyCastle.Security.SignerUtilities.GetSigner("SHA-256withPLAIN-ECDSA");
                    ec.Init(false, Org.BouncyCastle.Security.PublicKeyFactory.CreateKey(Convert.FromBase64String(PUB)));
                    byte[] conv = DerToP1363(firma, 32);
                    ec.BlockUpdate(cuerpo, 0, cuerpo.Length);
                    if (!ec.VerifySignature(conv)) { err = "Firma invalida"; return false; }
                }

                // The body fields are the machine code, the client and an optional expiry. A body
                // with fewer than two fields is rejected; a body without a third field counts as
                // permanent.
                string[] c = Encoding.UTF8.GetString(cuerpo).Split('|');
                if (c.Length < 2) { err = "Contenido invalido"; return false; }
                if (Norm(c[0]) != Norm(machine)) { err = "El codigo es de otro equipo"; return false; }
                cliente = c.Length > 1 ? c[1] : "";
                vence = c.Length > 2 ? (c[2] ?? "").Trim() : "";
                // The dates are yyyyMMdd strings, which sort in date order. Only a strictly
                // earlier expiry fails, so the expiry day itself still passes.
                if (vence != "" && string.CompareOrdinal(vence, DateTime.Now.ToString("yyyyMMdd")) < 0)
                { err = "Registro vencido (" + vence + ")"; return false; }
                return true;
            }
            catch (Exception ex) { err = ex.Message; return false; }
        }

        public static bool Registered(out string cliente, out string vence, out string err)
        {
            cliente = ""; vence = ""; err = "";
            try
            {
                // The registry copy takes priority; the file is read only when the registry value
                // is empty or unreadable.
                string tok = RegToken();
                if (tok == "")
                { string f = FilePath(); if (File.Exists(f)) tok = File.ReadAllText(f, Encoding.UTF8).Trim(); }
                if (tok == "") { err = "Sin registrar"; return false; }
                return Verify(tok, MachineCode(), out cliente, out vence, out err);
            }
            catch (Exception ex) { err = ex.Message; return false; }
        }

        // ---------------------------------------------------------------- registro remoto
        public static string ActivUrl()
        {
            // A configured activ_url overrides the built-in address, and a read error falls back
            // to the built-in one.
            string u = "";
            try { u = (Db.IniGet("activ_url") ?? "").Trim(); } catch { }
            if (!string.IsNullOrEmpty(u)) return u;
            return "https://license.example/ract.asp";
        }

        public static string HttpGet(string url, int timeoutMs)
        {
            System.Net.HttpWebRequest req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
            req.Timeout = timeoutMs;
            req.ReadWriteTimeout = timeoutMs;
            req.UserAgent = "WukongPOS";
            try
            {
                using (System.Net.HttpWebResponse resp = (System.Net.HttpWebResponse)req.GetResponse())
                using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    return sr.ReadToEnd().Trim();
            }
            catch (System.Net.WebException ex)
            {
                // HTTP error statuses still carry a body, which is returned like a success so
                // HandleResp can show the server's text. Failures with no response at all, such as
                // timeouts, are rethrown.
                System.Net.HttpWebResponse er = ex.Response as System.Net.HttpWebResponse;
                if (er != null)
                {
                    using (StreamReader sr = new StreamReader(er.GetResponseStream(), Encoding.UTF8))
                        return sr.ReadToEnd().Trim();
                }
                throw;
            }
        }

        // ---------- Prueba 30 días: corre aunque el POS no abra ----------
        // La fecha de inicio se guarda en 2 sitios (archivo junto al programa + registro HKLM); gana la MÁS ANTIGUA.
        public static int TrialDaysLeft()
        {
            try
            {
                string s = "";
                try { using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(RegPath)) if (k != null) s = Convert.ToString(k.GetValue("TrialStart")) ?? ""; } catch { }

                string f = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pos_trial.dat");
                string fs = "";
                try { if (File.Exists(f)) fs = (File.ReadAllText(f, Encoding.UTF8) ?? "").Trim(); } catch { }
                // yyyyMMdd strings compare like dates, so the file's value replaces the registry's
                // only when it is an earlier start.
                if (fs != "" && (s == "" || string.CompareOrdinal(fs, s) < 0)) s = fs;

                // On the first run, today's date is written to both places, and either write may
                // fail silently.
                if (s == "")
                {
                    s = DateTime.Today.ToString("yyyyMMdd");
                    try { using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(RegPath)) if (k != null) k.SetValue("TrialStart", s, Microsoft.Win32.RegistryValueKind.String); } catch { }
                    try { File.WriteAllText(f, s, new UTF8Encoding(false)); } catch { }
                }

                DateTime d;
                // A stored date that cannot be parsed yields the full trial length.
                if (!DateTime.TryParseExact(s, "yyyyMMdd", null, System.Globalization.DateTimeStyles.None, out d)) return TrialDays;
                // Elapsed days are floored at 0 and the result at 0. A start 10 days ago leaves 20
                // days, 35 days ago leaves 0, and a future start date counts as 0 days elapsed,
                // leaving 30.
                int pasaron = (int)(DateTime.Today - d.Date).TotalDays;
                if (pasaron < 0) pasaron = 0;
                int left = TrialDays - pasaron;
                return left < 0 ? 0 : left;
            }
            catch { return TrialDays; }
        }

        // ---------------------------------------------------------------- guardar
        public static string RegToken()
        {
            try
            {
                using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(RegPath))
                    if (k != null) return Convert.ToString(k.GetValue("License")) ?? "";
            }
            catch { }
            return "";
        }

        public static void Save(string token)
        {
            // Writes the trimmed token to the registry with today's date as RegDate, then to the
            // file. Each write fails silently on its own, so one copy can be saved without the
            // other.
            string t = (token ?? "").Trim();
            try
            {
                using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(RegPath))
                {
                    if (k != null)
                    {
                        k.SetValue("License", t, Microsoft.Win32.RegistryValueKind.String);
                        k.SetValue("RegDate", DateTime.Now.ToString("yyyyMMdd"), Microsoft.Win32.RegistryValueKind.String);
                    }
                }
            }
            catch { }
            try { File.WriteAllText(FilePath(), t, new UTF8Encoding(false)); } catch { }
        }

        public static void Clear()
        {
            try
            {
                // Deletes only the License value, leaving TrialStart and RegDate in the key.
                using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(RegPath, true))
                    if (k != null) { try { k.DeleteValue("License", false); } catch { } }
            }
            catch { }
            try { if (File.Exists(FilePath())) File.Delete(FilePath()); } catch { }
        }

        // ---------------------------------------------------------------- util
        private static byte[] UnB64u(string s)
        {
            // Converts base64url to standard base64 and restores the padding: a length of 2 mod 4
            // gets "==", 3 gets "=", and 0 needs none.
            s = (s ?? "").Replace('-', '+').Replace('_', '/');
            switch (s.Length % 4) { case 2: s += "=="; break; case 3: s += "="; break; }
            return Convert.FromBase64String(s);
        }

        private static byte[] DerToP1363(byte[] der, int n)
        {
            int i = 0;
            // Expects a DER SEQUENCE. A long-form length byte is skipped along with the length
            // bytes it announces, because each INTEGER is read by its own length.
            if (der[i++] != 0x30) throw new Exception("DER");
            int len = der[i++];
            if ((len & 0x80) != 0) i += (len & 0x7F);
            byte[] r = ReadInt(der, ref i), s = ReadInt(der, ref i);
            byte[] outb = new byte[n * 2];
            Place(r, outb, 0, n); Place(s, outb, n, n);
            return outb;
        }
        private static byte[] ReadInt(byte[] d, ref int i)
        {
            // Reads the INTEGER tag, then its short or long-form length, then that many bytes,
            // leaving i just past them.
            if (d[i++] != 0x02) throw new Exception("DER int");
            int len = d[i++];
            if ((len & 0x80) != 0) { int nb = len & 0x7F; len = 0; for (int k = 0; k < nb; k++) len = (len << 8) | d[i++]; }
            byte[] r = new byte[len];
            Array.Copy(d, i, r, 0, len); i += len; return r;
        }
        private static void Place(byte[] src, byte[] dst, int off, int n)
        {
            // Drops the leading zero bytes DER adds to keep a value positive, keeps at most the
            // last n bytes and right-aligns the result in its n-byte slot. A 33-byte r with a
            // leading zero becomes 32 bytes at offset 0, and a 31-byte s starts one byte into its
            // slot behind a zero.
            int start = 0;
            while (start < src.Length - 1 && src[start] == 0) start++;
            int len = src.Length - start;
            if (len > n) { start = src.Length - n; len = n; }
            Array.Copy(src, start, dst, off + (n - len), len);
        }
    }
}
