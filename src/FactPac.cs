/*
 * Wraps the HTTP calls to Facturama. Req builds a request with JSON headers, a 30 s timeout and
 * Basic credentials taken from FactCfg. Send and DownloadOnce then run the request and leave the
 * status line and either the response body or an explanation in the static LastStatus and
 * LastBody. Callers read those two fields after a null result, and each call overwrites them.
 * Test, Create, Cancel and Download are the entry points; ParseErrors, Pick, J and SafeDesc build
 * and read JSON by plain string scanning.
 */
using System;
using System.Net;
using System.IO;
using System.Text;

namespace FenlaLor
{
    // toda llamada HTTP a Facturama con Basic Auth y JSON UTF-8.
    internal static class FactPac
    {
        /// <summary>
        /// Holds "code description" from the server, or "SIN RESPUESTA HTTP" / "ERROR" when there
        /// was no HTTP answer.
        /// </summary>
        public static string LastStatus = "";
        public static string LastBody = "";

        /// <summary>
        /// Credentials are read from FactCfg on every request, so changed settings apply to the
        /// next call. With user "a" and password "b", the header value is "Basic " plus the base64
        /// of "a:b".
        /// </summary>
        private static HttpWebRequest Req(string method, string url)
        {
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url);
            r.Method = method;
            r.ContentType = "application/json";
            r.Accept = "application/json";
            r.Timeout = 30000;
            r.UserAgent = "QuaneVio/1.0";
            string b64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(FactCfg.Usuario + ":" + FactCfg.Password));
            r.Headers[FactCfg.AuthHeader] = "Basic " + b64;
            return r;
        }

        /// <summary>
        /// Returns the body only when GetResponse succeeds. HttpWebRequest throws WebException for
        /// error status codes, so in that case the result is null and LastBody holds the server's
        /// error text, ready for ParseErrors.
        /// </summary>
        private static string Send(HttpWebRequest r, string body)
        {
            LastStatus = "";
            LastBody = "";
            try
            {
                // A null body writes no request stream; Cancel relies on this for DELETE.
                if (body != null)
                {
                    byte[] d = Encoding.UTF8.GetBytes(body);
                    // Uses the UTF-8 byte count, not the character count, because accented text
                    // takes more than one byte per character.
                    r.ContentLength = d.Length;
                    using (Stream s = r.GetRequestStream()) s.Write(d, 0, d.Length);
                }
                using (HttpWebResponse resp = (HttpWebResponse)r.GetResponse())
                {
                    LastStatus = ((int)resp.StatusCode) + " " + resp.StatusDescription;
                    using (Stream s = resp.GetResponseStream())
                    using (StreamReader sr = new StreamReader(s, Encoding.UTF8))
                        LastBody = sr.ReadToEnd();
                    return LastBody;
                }
            }
            catch (WebException wex)
            {
                try
                {
                    // Response is null when no HTTP answer arrived, for example on a timeout or a
                    // refused connection.
                    HttpWebResponse resp = wex.Response as HttpWebResponse;
                    if (resp != null)
                    {
                        LastStatus = ((int)resp.StatusCode) + " " + resp.StatusDescription;
                        using (Stream s = resp.GetResponseStream())
                        using (StreamReader sr = new StreamReader(s, Encoding.UTF8))
                            LastBody = sr.ReadToEnd();
                    }
                    else { LastStatus = "SIN RESPUESTA HTTP"; LastBody = wex.Message; }
                }
                catch { LastStatus = "ERROR"; LastBody = wex.Message; }
                // Reading the error body can fail too; the exception message is kept instead.
                return null;
            }
            catch (Exception ex)
            {
                LastStatus = "ERROR"; LastBody = ex.Message;
                return null;
            }
        }

        public static string Test()
        {
            if (FactCfg.Usuario == "") return "Falta usuario de Facturama.";
            // Un POST con cuerpo vacio "{}" responde 400/422 por datos faltantes.
            // Si responde eso, el host, la ruta, el metodo y las credenciales
            // estan bien y el unico faltante es el contenido.
            try
            {
                // Any successful status also counts as OK, as does 400 or 422 below.
                string b = Send(Req("POST", FactCfg.Base + FactCfg.Ws), "{}");
                string st = (LastStatus == null ? "" : LastStatus);
                if (b != null)
                    return "OK (" + st + ")   Host: " + FactCfg.Base;
                if (st.StartsWith("400") || st.StartsWith("422"))
                    return "OK: host, ruta y credenciales alcanzables (" + st + ").  Host: " + FactCfg.Base;
                if (st.StartsWith("401")) return "CREDENCIALES INCORRECTAS (401).";
                if (st.StartsWith("403")) return "SIN PERMISO (403).";
                if (st.StartsWith("404")) return "HOST/RUTA INCORRECTOS (404). Revise la API URL.";
                if (st.StartsWith("405")) return "METODO NO PERMITIDO (405). Revise la API URL.";
                return "Respuesta: " + st + "  |  " + Clip(LastBody, 300);
            }
            catch (Exception ex) { return "ERROR: " + ex.Message; }
        }

        /// <summary>
        /// Posts to the fixed /3/cfdis path, not to FactCfg.Ws; the result is null on failure, with
        /// details in LastStatus/LastBody.
        /// </summary>
        public static string Create(string json)
        {
            return Send(Req("POST", FactCfg.Base + "/3/cfdis"), json);
        }

        // Cancelacion por ID interno (Facturama): DELETE {ruta de cancelacion}/{Id}
        public static string Cancel(string id, string motive, string uuidReplace)
        {
            // The cancel path is normalized the same way as Ws.
            string ws = FactCfg.Get("fac_ws_cancel", "/2/cfdis").Trim();
            if (ws == "") ws = "/2/cfdis";
            if (!ws.StartsWith("/")) ws = "/" + ws;
            if (ws.EndsWith("/")) ws = ws.TrimEnd('/');
            string url = FactCfg.Base + ws + "/" + Uri.EscapeDataString(id) + "?motive=" + motive;
            // uuidReplacement is added only when a replacement UUID is given.
            if (!string.IsNullOrEmpty(uuidReplace)) url += "&uuidReplacement=" + Uri.EscapeDataString(uuidReplace);
            return Send(Req("DELETE", url), null);
        }

        // Descarga PDF ("pdf") o XML ("xml").
        public static byte[] Download(string id, string kind)
        {
            // Justo despues de timbrar el archivo puede no estar listo todavia:
            // se reintenta hasta 4 veces con espera.
            for (int i = 0; i < 4; i++)
            {
                // It sleeps 1.5 s after every failed attempt, including the last, so four failures
                // add 6 s of waiting.
                byte[] r = DownloadOnce(id, kind);
                if (r != null && r.Length > 0) return r;
                System.Threading.Thread.Sleep(1500);
            }
            return null;
        }

        /// <summary>
        /// Fetches /cfdi/{kind}/{id} once and returns null on any recognized failure. Only
        /// WebException is caught; other exceptions propagate to Download and its caller.
        /// </summary>
        private static byte[] DownloadOnce(string id, string kind)
        {
            try
            {
                HttpWebRequest r = Req("GET", FactCfg.Base + "/cfdi/" + kind + "/" + Uri.EscapeDataString(id));
                // Accepts binary types as well, because the file may arrive either wrapped in JSON
                // or raw.
                r.Accept = "application/json, application/pdf, application/xml, */*";
                using (HttpWebResponse resp = (HttpWebResponse)r.GetResponse())
                using (Stream s = resp.GetResponseStream())
                using (MemoryStream ms = new MemoryStream())
                {
                    byte[] buf = new byte[16384];
                    int n;
                    while ((n = s.Read(buf, 0, buf.Length)) > 0) ms.Write(buf, 0, n);
                    LastStatus = ((int)resp.StatusCode) + " " + resp.StatusDescription;
                    byte[] data = ms.ToArray();
                    if (data.Length == 0) { LastBody = "Facturama devolvio 0 bytes (" + kind + ")"; return null; }

                    // Puede venir como JSON {"Content": base64} o binario directo.
                    int start = 0;
                    while (start < data.Length && (data[start] == ' ' || data[start] == '\r' || data[start] == '\n' || data[start] == '\t')) start++;
                    // Leading whitespace is skipped before testing for '{', so a JSON body that
                    // starts with a newline is still detected.
                    bool jsonBody = (start < data.Length && data[start] == '{');
                    if (jsonBody)
                    {
                        string text = Encoding.UTF8.GetString(data);
                        // Base64 contains no quote, comma or brace, so Pick returns the whole
                        // encoded file.
                        string content = Pick(text, "Content");
                        if (content == "")
                        {
                            string msg = Pick(text, "Message"); if (msg == "") msg = Clip(text, 300);
                            LastBody = "Respuesta sin contenido: " + msg;
                            return null;
                        }
                        try
                        {
                            byte[] dec = Convert.FromBase64String(content.Trim());
                            if (dec.Length == 0) { LastBody = "base64 vacio"; return null; }
                            return dec;
                        }
                        catch (Exception ex) { LastBody = "base64 invalido: " + ex.Message; return null; }
                    }
                    // Raw bodies are accepted only if they begin with "%PDF" or with '<' followed
                    // by '?' or 'c'; anything else is rejected with a size note.
                    bool isPdf = data.Length > 4 && data[0] == 0x25 && data[1] == 0x50 && data[2] == 0x44 && data[3] == 0x46; // %PDF
                    bool isXml = data.Length > 5 && data[0] == 0x3C && (data[1] == 0x3F || data[1] == 0x63);               // <?xml o <cfdi
                    if (isPdf || isXml) return data;
                    LastBody = "Tipo de contenido inesperado (" + data.Length + " bytes)";
                    return null;
                }
            }
            catch (WebException wex)
            {
                try
                {
                    // Only the status is recorded here; the error body is not read.
                    using (HttpWebResponse resp = wex.Response as HttpWebResponse)
                    {
                        if (resp != null) LastStatus = ((int)resp.StatusCode) + " " + resp.StatusDescription;
                        else LastStatus = wex.Message;
                    }
                }
                catch { LastStatus = wex.Message; }
                return null;
            }
        }

        // Extrae mensaje y errores del JSON de respuesta de Facturama
        public static string ParseErrors(string body)
        {
            // Collects "Message" and then every ModelState-style entry. Example:
            // {"Message":"Error","ModelState":{"Receiver.Rfc":["RFC invalido"]}} yields "* Error"
            // and "* Receiver.Rfc: RFC invalido".
            if (string.IsNullOrEmpty(body)) return "";
            StringBuilder sb = new StringBuilder();
            try
            {
                string msg = Pick(body, "Message");
                if (msg != "") sb.AppendLine("* " + msg);
                // ModelState: { "Campo": [ "mensaje" ] } -> mostrar
                int i = 0;
                do
                {
                    // Walks consecutive pairs of quotes, so both keys and string values are
                    // examined as candidate keys.
                    int p = body.IndexOf('"', i);
                    if (p < 0) break;
                    int q = body.IndexOf('"', p + 1);
                    if (q < 0) break;
                    string key = body.Substring(p + 1, q - p - 1);
                    int b = body.IndexOf('[', q);
                    int e = body.IndexOf(']', b + 1);
                    // A candidate counts only if it contains a dot after its first character and a
                    // '[' ... ']' follows; plain keys such as "ModelState" are skipped.
                    if (key.IndexOf('.') > 0 && b > 0 && e > b)
                    {
                        string inner = body.Substring(b + 1, e - b - 1);
                        int s1 = inner.IndexOf('"');
                        int s2 = inner.LastIndexOf('"');
                        // Takes the text between the first and the last quote inside the brackets,
                        // so several messages in one array come out joined with their separating
                        // quotes.
                        if (s1 >= 0 && s2 > s1) sb.AppendLine("* " + key + ": " + inner.Substring(s1 + 1, s2 - s1 - 1));
                    }
                    i = q + 1;
                } while (i < body.Length);
            }
            catch { }
            // When nothing was recognized, the raw body is shown as is.
            if (sb.Length == 0) sb.Append(body);
            return sb.ToString().Trim();
        }

        // Limpia la descripcion del concepto: sin | ni caracteres de control,
        // espacios simples y maximo 1000 caracteres.
        public static string SafeDesc(string s)
        {
            // Example: "  Caja|Roja\t  grande " becomes "Caja-Roja grande"; an empty result
            // becomes "Producto", and longer text is cut to 1000 characters.
            if (s == null) s = "";
            StringBuilder b = new StringBuilder(s.Length);
            foreach (char ch in s)
            {
                if (ch == '|') b.Append('-');             // el | es el separador del cadenar
                else if (ch < ' ') b.Append(' ');
                else b.Append(ch);
            }
            string o = b.ToString().Trim();
            while (o.IndexOf("  ") >= 0) o = o.Replace("  ", " ");
            if (o == "") o = "Producto";
            if (o.Length > 1000) o = o.Substring(0, 1000);
            return o;
        }

        public static string J(string s)
        {
            // Escapes only backslash and double quote, so a"b becomes "a\"b"; null becomes "".
            return "\"" + (s == null ? "" : s.Replace("\\", "\\\\").Replace("\"", "\\\"")) + "\"";
        }

        // saca el valor de una clave JSON simple ("Id":"..."), sin librerias.
        public static string Pick(string json, string key)
        {
            if (string.IsNullOrEmpty(json)) return "";
            string k = "\"" + key + "\"";
            // Matches the key case-insensitively and takes the first occurrence anywhere,
            // including inside nested objects.
            int i = json.IndexOf(k, StringComparison.OrdinalIgnoreCase);
            if (i < 0) return "";
            i = json.IndexOf(':', i); if (i < 0) return "";
            i++;
            while (i < json.Length && (json[i] == ' ' || json[i] == '"')) i++;
            int e = i;
            while (e < json.Length && json[e] != '"' && json[e] != ',' && json[e] != '}' && json[e] != '\r' && json[e] != '\n') e++;
            return json.Substring(i, e - i).Trim();
        }

        private static string Clip(string s, int n)
        {
            if (s == null) return "";
            // "..." is added only when the text was actually cut.
            return s.Length > n ? s.Substring(0, n) + "..." : s;
        }
    }
}
