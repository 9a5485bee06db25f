/*
 * Requests, polls and downloads received CFDI packages from the SAT bulk download SOAP services,
 * signing each request with the certificate and RSA key named in configuration. The usual order is
 * Solicitar to get a request id, Verificar to read the request state and fill IdPaquetes,
 * Descargar for each package id, then ExtraerZip to write the XML files; each of the first three
 * calls Autenticar when Token is empty. Every message is built as a string and signed with SHA-1
 * XML signatures computed over hand-serialized fragments, then sent by Post. Results and failures
 * travel through shared static fields such as Token, LastError, IdSolicitud, IdPaquetes and
 * NumCfdis rather than through exceptions.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Generic;
using System.Globalization;
using System.Numerics;
using System.Threading;

namespace FenlaLor
{
    /// <summary>
    /// Descarga masiva — Servicio de Descarga Masiva CFDI del SAT (recibidos).
    /// Firma CSD/FIEL — SOAP + WS-Security X.509.
    /// </summary>
    internal static class SatDesc
    {
        /// <summary>
        /// Each endpoint is read from configuration on every access and falls back to the public
        /// service address; authentication, request and verification share one host, while
        /// downloads use another.
        /// </summary>
        public static string U_AUTH => FactCfg.Get("fac_sat_url_auth", "https://cfdidescargamasivasolicitud.clouda.sat.gob.mx/Autenticacion/Autenticacion.svc");
        public static string U_SOL => FactCfg.Get("fac_sat_url_sol", "https://cfdidescargamasivasolicitud.clouda.sat.gob.mx/SolicitaDescargaService.svc");
        public static string U_VER => FactCfg.Get("fac_sat_url_ver", "https://cfdidescargamasivasolicitud.clouda.sat.gob.mx/VerificaSolicitudDescargaService.svc");
        public static string U_DES => FactCfg.Get("fac_sat_url_des", "https://cfdidescargamasiva.clouda.sat.gob.mx/DescargaMasivaService.svc");
        /// <summary>
        /// Namespace bound to the des: prefix in the request, verification and download bodies
        /// built by SoapBody.
        /// </summary>
        public const string NS     = "http://DescargaMasivaTerceros.sat.gob.mx";

        const string WSU  = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";
        const string WSSE = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
        const string XSIG = "http://www.w3.org/2000/09/xmldsig#";
        const string EXC  = "http://www.w3.org/2001/10/xml-exc-c14n#";
        const string X509V3   = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-x509-token-profile-1.0#X509v3";
        const string X509B64  = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-soap-message-security-1.0#Base64Binary";

        /// <summary>
        /// Certificate path, key path, password and RFC come from configuration with empty
        /// defaults; Autenticar refuses to run when any of the first three is empty.
        /// </summary>
        public static string Cer => FactCfg.Get("fac_sat_cer", "");
        public static string Key => FactCfg.Get("fac_sat_key", "");
        public static string Pwd => FactCfg.Get("fac_sat_pwd", "");
        public static string Rfc => FactCfg.Get("fac_sat_rfc", "");
        /// <summary>
        /// Each public call clears LastError first and sets it on failure, while Token persists
        /// between calls until Autenticar runs again or an expired-token reply clears it.
        /// </summary>
        public static string LastError = "";
        public static string Token     = "";
        public static string IdSolicitud = "";
        public static List<string> IdPaquetes = new List<string>();
        public static int NumCfdis = 0;

        // -----------------------------------------------------------------
        // FIEL / CSD
        // -----------------------------------------------------------------
        static X509Certificate2 _cert; static RSA _rsa;

        /// <summary>
        /// Loads the certificate and key once and caches both, so later changes to the configured
        /// paths or password have no effect until the process restarts.
        /// </summary>
        static bool LoadFiel()
        {
            if (_cert != null && _rsa != null) return true;
            try
            {
                _cert = new X509Certificate2(Cer, Pwd);
                _rsa  = LoadKey(Key, Pwd);
                // LoadKey reports failure only by returning null, so in that case this returns
                // false and leaves LastError unchanged.
                return _rsa != null;
            }
            catch (Exception e) { LastError = "FIEL: " + e.Message; return false; }
        }

        /// <summary>
        /// Returns an RSA key from either a PEM file or a password-encrypted binary key, or null
        /// when reading, decoding or decryption fails.
        /// </summary>
        public static RSA LoadKey(string keyFile, string pwd)
        {
            try
            {
                byte[] raw = File.ReadAllBytes(keyFile);
                string head = Encoding.UTF8.GetString(raw);
                if (head.IndexOf("-----BEGIN", StringComparison.Ordinal) >= 0)
                {
                    // Takes the text after the BEGIN line and before the END marker, then strips
                    // line breaks so only Base64 remains.
                    string b64Only = head.Substring(head.IndexOf("-----BEGIN"));
                    int endHeader = b64Only.IndexOf("-----END");
                    int firstNl = b64Only.IndexOf('\n');
                    string b64 = b64Only.Substring(firstNl + 1, endHeader - firstNl - 1)
                                        .Replace("\r", "").Replace("\n", "");
                    RSA r = RSA.Create();
                    // The PEM branch parses an unencrypted PKCS#1 RSAPrivateKey, so the password
                    // is not used here.
                    r.ImportParameters(Org.BouncyCastle.Security.DotNetUtilities.ToRSAParameters(new Org.BouncyCastle.Crypto.Parameters.RsaPrivateCrtKeyParameters(Org.BouncyCastle.Asn1.Pkcs.RsaPrivateKeyStructure.GetInstance(Convert.FromBase64String(b64)))));
                    return r;
                }
                else
                {
                    RSA r = RSA.Create();
                    // Non-PEM input is decrypted with the password as an encrypted PKCS#8 key by
                    // BouncyCastle; the cast requires an RSA private key with CRT parameters.
                    r.ImportParameters(Org.BouncyCastle.Security.DotNetUtilities.ToRSAParameters((Org.BouncyCastle.Crypto.Parameters.RsaPrivateCrtKeyParameters)Org.BouncyCastle.Security.PrivateKeyFactory.DecryptKey(pwd.ToCharArray(), raw)));
                    return r;
                }
            }
            catch { return null; }
        }

        // -----------------------------------------------------------------
        // FIRMA
        // -----------------------------------------------------------------
        static string Sha1B64(string s)
        {
            // Base64 SHA-1 digest of the UTF-8 text, used as the DigestValue of a reference.
            using (SHA1 sha = SHA1.Create()) return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(s)));
        }

        /// <summary>
        /// Signs the SHA-1 of the text with PKCS#1 v1.5 padding; _rsa must already be loaded by
        /// LoadFiel.
        /// </summary>
        static string SignSha1B64(string s)
        {
            using (SHA1 sha = SHA1.Create())
            {
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(s));
                return Convert.ToBase64String(_rsa.SignHash(h, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1));
            }
        }

        /// <summary>
        /// Milliseconds are always written as .000 and the Z suffix is literal, so callers must
        /// pass UTC times.
        /// </summary>
        static string SatTime(DateTime utc) => utc.ToString("yyyy-MM-dd'T'HH:mm:ss'.000Z'", CultureInfo.InvariantCulture);
        /// <summary>
        /// Ampersand is replaced first so the entities added afterwards are not escaped twice; null
        /// becomes an empty string.
        /// </summary>
        static string XmlEsc(string s) => (s ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");

        /// <summary>
        /// The namespace is declared on SignedInfo itself because this exact text is what gets
        /// signed, as exclusive canonicalization would render it standing alone.
        /// </summary>
        static string SignedInfoXml(string uri, string digest)
        {
            return "<SignedInfo xmlns=\"" + XSIG + "\"><CanonicalizationMethod Algorithm=\"" + EXC + "\"></CanonicalizationMethod>" +
                   "<SignatureMethod Algorithm=\"" + XSIG + "rsa-sha1\"></SignatureMethod>" +
                   "<Reference URI=\"" + uri + "\"><Transforms><Transform Algorithm=\"" + EXC + "\"></Transform></Transforms>" +
                   "<DigestMethod Algorithm=\"" + XSIG + "sha1\"></DigestMethod><DigestValue>" + digest + "</DigestValue></Reference></SignedInfo>";
        }

        static string WrapSignature(string signedInfo, string sigVal, string keyInfo)
        {
            // The declaration is dropped when embedding because the enclosing Signature element
            // declares the same namespace, leaving the canonical form unchanged.
            string si = signedInfo.Replace("<SignedInfo xmlns=\"" + XSIG + "\">", "<SignedInfo>");
            return "<Signature xmlns=\"" + XSIG + "\">" + si + "<SignatureValue>" + sigVal + "</SignatureValue>" + keyInfo + "</Signature>";
        }

        /// <summary>
        /// Points the signature key at the BinarySecurityToken whose id is bstId in the same
        /// header.
        /// </summary>
        static string KeyInfoToken(string bstId)
        {
            return "<KeyInfo><o:SecurityTokenReference xmlns:o=\"" + WSSE + "\">" +
                   "<o:Reference URI=\"#" + bstId + "\" ValueType=\"" + X509V3 + "\"></o:Reference></o:SecurityTokenReference></KeyInfo>";
        }

        /// <summary>
        /// Converts the certificate's hex serial number into the decimal string that
        /// X509SerialNumber expects, returning "0" if conversion throws.
        /// </summary>
        static string SerialDecimal()
        {
            try
            {
                string sn = _cert.SerialNumber;
                int pad = sn.Length % 2;
                byte[] bytes = new byte[(sn.Length + 1) / 2];
                for (int i = 0; i < bytes.Length; i++) bytes[i] = Convert.ToByte(sn.Substring(pad + i * 2, 2), 16);
                // BigInteger reads little-endian two's complement, so bytes are reversed and a
                // zero byte is appended to keep the value positive; for example serial "0A1F"
                // gives bytes 1F 0A 00 and the result 2591.
                BigInteger bi = new BigInteger(Enumerable.Reverse(bytes).Concat(new byte[] { 0 }).ToArray());
                return bi.ToString(CultureInfo.InvariantCulture);
            }
            catch { return "0"; }
        }

        /// <summary>
        /// Identifies the signer by issuer name and serial number and also embeds the full
        /// certificate in Base64.
        /// </summary>
        static string KeyInfoX509()
        {
            return "<KeyInfo><X509Data><X509IssuerSerial>" +
                   "<X509IssuerName>" + XmlEsc(_cert.Issuer) + "</X509IssuerName>" +
                   "<X509SerialNumber>" + SerialDecimal() + "</X509SerialNumber>" +
                   "</X509IssuerSerial>" +
                   "<X509Certificate>" + Convert.ToBase64String(_cert.RawData) + "</X509Certificate></X509Data></KeyInfo>";
        }

        /// <summary>
        /// Builds an attribute string from name/value pairs sorted by ordinal name, dropping pairs
        /// with null or empty values; Attrs("IdSolicitud","x","RfcSolicitante","") yields
        /// IdSolicitud="x".
        /// </summary>
        static string Attrs(params string[] kv)
        {
            var d = new SortedDictionary<string, string>(StringComparer.Ordinal);
            // Pairs are read two at a time, so a trailing name without a value is ignored.
            for (int i = 0; i + 1 < kv.Length; i += 2)
                if (!string.IsNullOrEmpty(kv[i + 1])) d[kv[i]] = kv[i + 1];
            var parts = new StringBuilder();
            foreach (var kvp in d)
            {
                if (parts.Length > 0) parts.Append(' ');
                parts.Append(kvp.Key).Append("=\"").Append(XmlEsc(kvp.Value)).Append('"');
            }
            return parts.ToString();
        }

        // -----------------------------------------------------------------
        // HTTP
        // -----------------------------------------------------------------
        static string Post(string url, string action, string xml, string token = null)
        {
            // Sends the SOAP envelope and returns the response body, or null with LastError set on
            // any failure.
            try
            {
                byte[] data = Encoding.UTF8.GetBytes(xml);
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "POST"; req.ContentType = "text/xml; charset=utf-8";
                // The SOAPAction header value is sent wrapped in double quotes.
                req.Headers["SOAPAction"] = "\"" + action + "\"";
                // The token from Autenticar is sent in the WRAP access_token form; the
                // authentication call itself passes no token.
                if (!string.IsNullOrEmpty(token)) req.Headers["Authorization"] = "WRAP access_token=\"" + token + "\"";
                // Timeout is 90000 ms, that is 90 seconds.
                req.Timeout = 90000; req.ContentLength = data.Length;
                using (Stream s = req.GetRequestStream()) { s.Write(data, 0, data.Length); }
                using (HttpWebResponse r = (HttpWebResponse)req.GetResponse()) using (Stream s = r.GetResponseStream()) using (StreamReader rd = new StreamReader(s, Encoding.UTF8)) return rd.ReadToEnd();
            }
            catch (WebException we)
            {
                string body = "";
                // Error responses often carry a SOAP fault body; reading it is best effort and up
                // to 600 characters are appended to LastError.
                try { if (we.Response != null) using (Stream s = we.Response.GetResponseStream()) using (StreamReader rd = new StreamReader(s, Encoding.UTF8)) body = rd.ReadToEnd(); } catch { }
                LastError = we.Message + (body == "" ? "" : "  |  " + Clip(body, 600));
                return null;
            }
            catch (Exception e) { LastError = e.Message; return null; }
        }

        // -----------------------------------------------------------------
        // AUTENTICACION 
        // -----------------------------------------------------------------
        public static string Autenticar()
        {
            // Returns the new token and stores it in Token, or returns an empty string with
            // LastError set.
            LastError = ""; Token = "";
            if (Cer == "" || Key == "" || Pwd == "")
            { LastError = "Falta el certificado (FIEL), la llave o la contrasena."; return ""; }
            string resp = SoapAutenticar();
            if (resp == null) return "";
            int i = resp.IndexOf("<AutenticaResult>", StringComparison.OrdinalIgnoreCase);
            if (i >= 0)
            {
                int j = resp.IndexOf("</AutenticaResult>", i, StringComparison.OrdinalIgnoreCase);
                // The offset 17 is the length of the opening AutenticaResult tag, so the substring
                // is the text between the tags.
                if (j > i) { Token = resp.Substring(i + 17, j - i - 17).Trim(); return Token; }
            }
            LastError = "Respuesta sin token. " + Clip(resp, 400);
            return "";
        }

        /// <summary>
        /// Builds the authentication envelope, whose security header signs a timestamp valid for
        /// five minutes and carries the certificate as a BinarySecurityToken.
        /// </summary>
        static string SoapAutenticar()
        {
            LastError = "";
            if (!LoadFiel()) return null;
            string ts1 = SatTime(DateTime.UtcNow), ts2 = SatTime(DateTime.UtcNow.AddMinutes(5));
            // The random token id ties the BinarySecurityToken to the reference inside
            // KeyInfoToken.
            string bstId = "uuid-" + Guid.NewGuid().ToString() + "-1";
            // The digest is taken from this standalone copy, which declares the u namespace
            // itself; the copy placed in the envelope omits it because the Envelope declares it,
            // so both must stay identical otherwise.
            string tsXml = "<u:Timestamp xmlns:u=\"" + WSU + "\" u:Id=\"_0\"><u:Created>" + ts1 + "</u:Created><u:Expires>" + ts2 + "</u:Expires></u:Timestamp>";
            string si = SignedInfoXml("#_0", Sha1B64(tsXml));
            string sec = WrapSignature(si, SignSha1B64(si), KeyInfoToken(bstId));
            string xml = "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:u=\"" + WSU + "\">" +
                         "<s:Header><o:Security xmlns:o=\"" + WSSE + "\" s:mustUnderstand=\"1\">" +
                         "<u:Timestamp u:Id=\"_0\"><u:Created>" + ts1 + "</u:Created><u:Expires>" + ts2 + "</u:Expires></u:Timestamp>" +
                         "<o:BinarySecurityToken u:Id=\"" + bstId + "\" ValueType=\"" + X509V3 + "\" EncodingType=\"" + X509B64 + "\">" + Convert.ToBase64String(_cert.RawData) + "</o:BinarySecurityToken>" + sec +
                         "</o:Security></s:Header><s:Body><Autentica xmlns=\"http://DescargaMasivaTerceros.gob.mx\"/></s:Body></s:Envelope>";
            return Post(U_AUTH, "http://DescargaMasivaTerceros.gob.mx/IAutenticacion/Autentica", xml);
        }

        // -----------------------------------------------------------------
        // SOLICITUD + VERIFICACION
        // -----------------------------------------------------------------
        static string SoapBody(string url, string action, string node, string child, string attrs, string extra)
        {
            LastError = "";
            if (!LoadFiel()) return null;
            // The signed copy of the body element declares des locally, matching how the element
            // would canonicalize, while the sent copy inherits des from the Envelope.
            string inner = "<des:" + node + " xmlns:des=\"" + NS + "\"><des:" + child + " " + attrs + ">" + extra + "</des:" + child + "></des:" + node + ">";
            // An empty reference URI is used, and the Signature is inserted inside the child
            // element after any extra content.
            string si = SignedInfoXml("", Sha1B64(inner));
            string sec = WrapSignature(si, SignSha1B64(si), KeyInfoX509());
            string xml = "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:des=\"" + NS + "\" xmlns:xd=\"http://www.w3.org/2000/09/xmldsig#\">" +
                         "<s:Header/><s:Body><des:" + node + "><des:" + child + " " + attrs + ">" + extra + sec + "</des:" + child + "></des:" + node + "></s:Body></s:Envelope>";
            return Post(url, action, xml, Token);
        }

        /// <summary>
        /// Returns the value of the first attribute with this name, compared case-insensitively;
        /// for Estado="3" and name Estado it skips past Estado=" and returns 3, or an empty string
        /// when absent.
        /// </summary>
        static string A(string xml, string name)
        {
            int i = xml.IndexOf(name + "=\"", StringComparison.OrdinalIgnoreCase);
            if (i < 0) return "";
            i += name.Length + 2;
            int j = xml.IndexOf('"', i);
            return j > i ? xml.Substring(i, j - i) : "";
        }

        /// <summary>
        /// Requests received CFDIs for the date range and returns the request id, also stored in
        /// IdSolicitud, or an empty string on failure.
        /// </summary>
        public static string Solicitar(DateTime ini, DateTime fin, string rfcEmisor)
        {
            LastError = ""; IdSolicitud = "";
            if (Token == "" && Autenticar() == "") return "";
            // Attrs sorts these names, so the same ordered string appears in both the signed and
            // the sent element; an empty rfcEmisor is simply left out.
            string attrs = Attrs(
                "FechaInicial", ini.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture),
                "FechaFinal", fin.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture),
                "RfcSolicitante", Rfc, "TipoSolicitud", "CFDI",
                "RfcEmisor", rfcEmisor, "RfcReceptor", Rfc,
                "EstadoComprobante", "Vigente"
            );
            string resp = SoapBodyAuto(U_SOL, "http://DescargaMasivaTerceros.sat.gob.mx/ISolicitaDescargaService/SolicitaDescargaRecibidos",
                "SolicitaDescargaRecibidos", "solicitud", attrs, "");
            if (resp == null) return "";
            IdSolicitud = A(resp, "IdSolicitud");
            string code = A(resp, "CodEstatus"), msg = A(resp, "Mensaje");
            if (string.IsNullOrEmpty(IdSolicitud))
            { LastError = "Sin IdSolicitud. CodEstatus=" + code + "  " + msg + "  |  " + Clip(resp, 300); return ""; }
            return IdSolicitud;
        }

        /// <summary>
        /// Sends a signed body once and, if the reply contains CodEstatus="300", clears Token,
        /// authenticates again and sends the same body one more time; when that authentication
        /// fails the resend goes out with no Authorization header.
        /// </summary>
        static string SoapBodyAuto(string url, string action, string node, string child, string attrs, string extra)
        {
            string r = SoapBody(url, action, node, child, attrs, extra);
            if (r != null && r.Contains("CodEstatus=\"300\"")) // token vencido
            { Token = ""; if (Autenticar() == "") { Token = ""; r = SoapBody(url, action, node, child, attrs, extra); return r; } r = SoapBody(url, action, node, child, attrs, extra); }
            return r;
        }

        static string TagText(string xml, string tag)
        {
            try
            {
                // Matches the element with or without a namespace prefix, ignoring case, and
                // returns the trimmed text of the first match or an empty string.
                Regex rx = new Regex(@"<(?:[A-Za-z0-9_.\-]+:)?" + tag + @"\b[^>]*>(.*?)</(?:[A-Za-z0-9_.\-]+:)?" + tag + @">", RegexOptions.Singleline | RegexOptions.IgnoreCase);
                Match m = rx.Match(xml ?? "");
                return m.Success ? m.Groups[1].Value.Trim() : "";
            }
            catch { return ""; }
        }

        static List<string> TagList(string xml, string tag)
        {
            var outList = new List<string>();
            try
            {
                Regex rx = new Regex(@"<(?:[A-Za-z0-9_.\-]+:)?" + tag + @"\b[^>]*>(.*?)</(?:[A-Za-z0-9_.\-]+:)?" + tag + @">", RegexOptions.Singleline | RegexOptions.IgnoreCase);
                foreach (Match m in rx.Matches(xml ?? "")) {
                    string v = m.Groups[1].Value.Trim();
                    if (v.Length > 0) outList.Add(v);
                }
            }
            catch { }
            return outList;
        }

        /// <summary>
        /// Splits on whitespace, commas and semicolons and keeps tokens of at least eight
        /// characters not already listed; "A1B2C3D4, short" adds only A1B2C3D4.
        /// </summary>
        static void AddPk(string blob)
        {
            foreach (string t in (blob ?? "").Split(new char[] { ' ', '\t', '\r', '\n', ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string v = t.Trim();
                if (v.Length >= 8 && !IdPaquetes.Contains(v)) IdPaquetes.Add(v);
            }
        }

        /// <summary>
        /// Returns the numeric EstadoSolicitud, or -1 when authentication, the call or the state
        /// attribute fails, and refreshes IdPaquetes and NumCfdis from the same reply.
        /// </summary>
        public static int Verificar(string idSol)
        {
            LastError = ""; IdPaquetes.Clear();
            if (Token == "" && Autenticar() == "") return -1;
            string attrs = Attrs("IdSolicitud", idSol, "RfcSolicitante", Rfc);
            string resp = SoapBodyAuto(U_VER, "http://DescargaMasivaTerceros.sat.gob.mx/IVerificaSolicitudDescargaService/VerificaSolicitudDescarga",
                "VerificaSolicitudDescarga", "solicitud", attrs, "");
            if (resp == null) return -1;
            string estado = A(resp, "EstadoSolicitud");
            // A state that is not numeric leaves estCode at 0 and is returned as 0.
            int.TryParse(estado, out int estCode);
            foreach (string b in TagList(resp, "IdsPaquetes")) AddPk(b);
            // IdPaquete elements are read only when no ids were found in IdsPaquetes elements.
            if (IdPaquetes.Count == 0)
                foreach (string b in TagList(resp, "IdPaquete")) AddPk(b);
            NumCfdis = 0;
            int.TryParse(A(resp, "NumeroCFDIs"), out NumCfdis);
            // Package ids and the CFDI count are filled before this check, so they may be set even
            // when -1 is returned.
            if (string.IsNullOrEmpty(estado)) { LastError = "Sin EstadoSolicitud: " + Clip(resp, 300); return -1; }
            return estCode;
        }

        /// <summary>
        /// Downloads one package and returns the decoded bytes, or null with LastError set.
        /// </summary>
        public static byte[] Descargar(string idPaquete)
        {
            LastError = "";
            if (Token == "" && Autenticar() == "") return null;
            string attrs = Attrs("IdPaquete", idPaquete, "RfcSolicitante", Rfc);
            string resp = SoapBodyAuto(U_DES, "http://DescargaMasivaTerceros.sat.gob.mx/IDescargaMasivaTercerosService/Descargar",
                "PeticionDescargaMasivaTercerosEntrada", "peticionDescarga", attrs, "");
            if (resp == null) return null;
            string b64 = TagText(resp, "Paquete");
            if (b64.Length == 0) b64 = TagText(resp, "b64");
            if (b64.Length == 0) b64 = TagText(resp, "RespuestaDescargaMasivaTerceros");
            if (b64.Length == 0) { LastError = "Sin paquete en la respuesta: " + Clip(resp, 400); return null; }
            // Line breaks and spaces inside the Base64 text are removed before decoding.
            b64 = Regex.Replace(b64, @"\s+", "");
            try { return Convert.FromBase64String(b64); }
            catch (Exception e) { LastError = "Base64 invalido: " + e.Message; return null; }
        }

        /// <summary>
        /// Writes the XML entries of a ZIP into dir and returns how many were written or already
        /// present; other entries are skipped.
        /// </summary>
        public static int ExtraerZip(byte[] zip, string dir)
        {
            int n = 0;
            try
            {
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                using (MemoryStream ms = new MemoryStream(zip))
                using (System.IO.Compression.ZipArchive z = new System.IO.Compression.ZipArchive(ms, System.IO.Compression.ZipArchiveMode.Read))
                {
                    foreach (System.IO.Compression.ZipArchiveEntry e in z.Entries)
                    {
                        if (!e.Name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)) continue;
                        // Entry Name has no folder part, so entries from different folders with
                        // the same file name land on the same path.
                        string dest = Path.Combine(dir, e.Name);
                        // An existing file is kept and still counted, so repeated extraction of
                        // the same package returns the same count.
                        if (File.Exists(dest)) { n++; continue; }
                        e.ExtractToFile(dest, true);
                        n++;
                    }
                }
            }
            catch (Exception e) { LastError = "ZIP: " + e.Message; }
            // If reading the archive fails partway, the count reached so far is returned with
            // LastError set.
            return n;
        }

        /// <summary>
        /// Shortens text for error messages: strings longer than n keep their first n characters
        /// plus "...", and null becomes an empty string.
        /// </summary>
        static string Clip(string s, int n) { if (s == null) return ""; return s.Length > n ? s.Substring(0, n) + "..." : s; }
    }
}
