/*
 * Checks an RFC string locally by its layout and, optionally, against an HTTP endpoint set in
 * FactCfg. Both methods first clear and then set the shared static Aviso (notice) and Error
 * strings, so a caller must read them right after the call and before another validation
 * overwrites them.
 */
using System;
using System.Net;

namespace FenlaLor
{
    // Validacion de RFC: mascara formal + validacion en linea opcional.
    internal static class FactRfc
    {
        public static string Aviso = "";
        public static string Error = "";

        // regimenes validos persona moral (para la cruza moral/fisica)
        private static readonly string[] MORAL = { "601", "603", "620", "622", "623", "624", "625", "626" };

        // Valida la mascara: longitud 12/13, letras/numeros permitidos por posicion, fecha AAMMDD valida.
        public static bool Validate(string rfc, string regimen)
        {
            Aviso = ""; Error = "";
            rfc = (rfc == null ? "" : rfc.Trim().ToUpper());
            if (rfc.Length != 12 && rfc.Length != 13)
            { Error = "El RFC debe tener 12 (persona moral) o 13 (persona fisica) caracteres."; return false; }
            // Letters come first, 3 for a 12-character RFC and 4 for a 13-character one, then six
            // date digits and the homoclave. Example: length 13 gives nLetras 4, date at indexes
            // 4-9, homoclave at 10-12.
            int nLetras = rfc.Length - 9;
            for (int i = 0; i < nLetras; i++)
            {
                char c = rfc[i];
                if (!(char.IsLetter(c) || c == '&'))
                { Error = "Los primeros " + nLetras + " caracteres deben ser letras."; return false; }
            }
            for (int i = nLetras; i < nLetras + 6; i++)
                if (!char.IsDigit(rfc[i])) { Error = "La fecha (AAMMDD) del RFC debe ser numerica."; return false; }
            // Month and day are the last four date digits; only the ranges 1-12 and 1-31 are
            // checked, and the year digits are not examined.
            int mm = int.Parse(rfc.Substring(nLetras + 2, 2)), dd = int.Parse(rfc.Substring(nLetras + 4, 2));
            // Reported positions are 1-based: with nLetras 4 the month sits at indexes 6-7,
            // reported as position 7.
            if (mm < 1 || mm > 12) { Error = "Mes invalido en el RFC (posicion " + (nLetras + 3) + ")."; return false; }
            if (dd < 1 || dd > 31) { Error = "Dia invalido en el RFC (posicion " + (nLetras + 5) + ")."; return false; }
            for (int i = nLetras + 6; i < rfc.Length; i++)
                if (!char.IsLetterOrDigit(rfc[i])) { Error = "La homoclave solo admite letras y numeros."; return false; }
            // cruza moral / regimen
            if (rfc.Length == 12 && !string.IsNullOrEmpty(regimen) && Array.IndexOf(MORAL, regimen) < 0)
                Aviso = "RFC de persona moral con Regimen " + regimen + " — revise el regimen del receptor.";
            return true;
        }

        // Validacion en linea opcional contra un endpoint configurado por el cliente.
        // fac_rfc_api = URL con {rfc}; la respuesta 2xx se toma como valido.
        public static bool Online(string rfc)
        {
            Aviso = ""; Error = "";
            string url = FactCfg.Get("fac_rfc_api", "");
            if (url == "") return true; // no configurado: no ofrecemos validacion en linea
            try
            {
                // The RFC is escaped and substituted for {rfc}, or appended to the end when the
                // URL has no placeholder.
                url = url.Contains("{rfc}") ? url.Replace("{rfc}", Uri.EscapeDataString(rfc)) : url + Uri.EscapeDataString(rfc);
                HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url);
                r.Method = "GET"; r.Timeout = 15000;
                using (HttpWebResponse resp = (HttpWebResponse)r.GetResponse())
                {
                    // Only 2xx codes normally get here, because GetResponse throws WebException
                    // for error statuses, which the catch below reports.
                    int code = (int)resp.StatusCode;
                    if (code >= 200 && code < 300) { Aviso = "RFC validado en linea (200)."; return true; }
                    Error = "RFC no validado en linea (HTTP " + code + ")."; return false;
                }
            }
            catch (WebException web)
            {
                Error = "No se pudo validar el RFC en linea: " + web.Message; return false;
            }
            catch (Exception ex) { Error = "Error al validar RFC: " + ex.Message; return false; }
        }
    }
}
