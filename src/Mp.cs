/*
 * Talks to the Mercado Pago REST API for a card terminal. Settings come from a key=value ini file,
 * and the access token from a DPAPI-protected file, both in the folder Dir picks; Api sends every
 * request with that token. Pay posts an order, then polls it every two seconds until it reaches a
 * final status, the caller asks to cancel, or about three minutes pass. Results go back as small
 * hand-built JSON strings with an ok field, which Json and JsonOk read with a plain key scanner
 * rather than a full parser.
 */
using System;
using System.Data.Odbc;
using System.Net;
using System.Net.Sockets;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Globalization;

namespace FenlaLor {
static class Mp
{
    /// <summary>
    /// Returns the folder holding both settings files: the mp_dir value from Db.IniGet when it is
    /// not empty, otherwise the first of two fixed tool folders that already holds
    /// MPPointBridge.ini, falling back to the first folder when neither does. It is worked out
    /// again on every call, so IniPath and DatPath follow any change at once.
    /// </summary>
    public static string Dir()
    {
        string r = Db.IniGet("mp_dir");
        if (r == "")
        {
            string z = @"C:\JalsavikPOS\Tools", b = @"C:\DalbeRix\Tools";
            if (File.Exists(Path.Combine(z, "MPPointBridge.ini"))) r = z;
            else if (File.Exists(Path.Combine(b, "MPPointBridge.ini"))) r = b;
            else r = z;
        }
        return r;
    }
    static string IniPath { get { return Path.Combine(Dir(), "MPPointBridge.ini"); } }
    static string DatPath { get { return Path.Combine(Dir(), "MPPointBridge.dat"); } }

    /// <summary>
    /// Defaults to "8787" when the key is missing or empty; the value is returned as text and never
    /// parsed here.
    /// </summary>
    public static string Port() { string v = IniVal("port"); return string.IsNullOrEmpty(v) ? "8787" : v; }
    public static string ApiKey() { return IniVal("apikey"); }
    public static string TerminalId() { return IniVal("terminalid"); }
    /// <summary>
    /// True only for the value "ticket" in any letter case; Pay turns true into seller_ticket and
    /// anything else into no_ticket.
    /// </summary>
    public static bool PrintOnTerminal() { return IniVal("printonterminal").Equals("ticket", StringComparison.OrdinalIgnoreCase); }

    /// <summary>
    /// Returns the trimmed text after the first '=' on the first line whose trimmed key matches
    /// case-insensitively, e.g. "  TerminalId = ABC " with key "terminalid" gives "ABC". A missing
    /// file, no match or any read error all give an empty string, so callers cannot tell an unset
    /// key from a failure.
    /// </summary>
    public static string IniVal(string key)
    {
        try
        {
            if (!File.Exists(IniPath)) return "";
            foreach (string raw in File.ReadAllLines(IniPath))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                // eq <= 0 skips lines with no '=' and lines that start with '=', which have no
                // key.
                if (eq <= 0) continue;
                if (line.Substring(0, eq).Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
                    return line.Substring(eq + 1).Trim();
            }
        }
        catch { }
        return "";
    }

    /// <summary>
    /// True when the .dat text decodes from Base64 and unprotects under the current Windows user to
    /// at least one byte; bad Base64, data protected by another user or any other failure gives
    /// false.
    /// </summary>
    public static bool TokenSet()
    {
        try
        {
            if (!File.Exists(DatPath)) return false;
            byte[] enc = Convert.FromBase64String(File.ReadAllText(DatPath).Trim());
            byte[] plain = ProtectedData.Unprotect(enc, null, DataProtectionScope.CurrentUser);
            return plain != null && plain.Length > 0;
        }
        catch { return false; }
    }

    /// <summary>
    /// Same decoding as TokenSet, but returns the trimmed token text, or an empty string on any
    /// failure, which Api treats as no token.
    /// </summary>
    public static string ReadToken()
    {
        try
        {
            if (!File.Exists(DatPath)) return "";
            byte[] enc = Convert.FromBase64String(File.ReadAllText(DatPath).Trim());
            byte[] plain = ProtectedData.Unprotect(enc, null, DataProtectionScope.CurrentUser);
            return plain == null ? "" : Encoding.UTF8.GetString(plain).Trim();
        }
        catch { return ""; }
    }

    /// <summary>调 Mercado Pago API: method=GET/POST/DELETE, path=/v1/orders... 返回响应文本 (超时/出错返回 {"ok":false,...})</summary>
    public static string Api(string method, string path, string body, int timeoutSec, string idem, string token = null)
    {
        // A token passed in, as the settings form does, takes precedence; null or empty falls back
        // to the saved one, and only when that is also empty does the call stop without using the
        // network.
        if (string.IsNullOrEmpty(token)) token = ReadToken();
        if (token == "") return "{\"ok\":false,\"error\":\"未设置 Access Token\"}";
        try
        {
            // ServicePointManager settings are global to the process, so this forces TLS 1.2 for
            // every request made from here on.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // The base URL is the mp_url setting, or the public API host when that is empty; path
            // is appended as is, so it must start with a slash.
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create((Db.IniGet("mp_url") == "" ? "https://api.mercadopago.com" : Db.IniGet("mp_url")) + path);
            req.Method = method;
            // Both timeouts take the same value, e.g. 25 gives 25000 ms for getting the response
            // and 25000 ms for each stream read or write.
            req.Timeout = timeoutSec * 1000;
            req.ReadWriteTimeout = timeoutSec * 1000;
            req.Accept = "application/json";
            req.Headers.Add("Authorization", "Bearer " + token);
            if (!string.IsNullOrEmpty(idem)) req.Headers.Add("X-Idempotency-Key", idem);
            // A null body sends no content, which is how the GET and DELETE calls are made.
            if (body != null)
            {
                byte[] data = Encoding.UTF8.GetBytes(body);
                req.ContentType = "application/json";
                req.ContentLength = data.Length;
                using (Stream s = req.GetRequestStream()) { s.Write(data, 0, data.Length); }
            }
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                return sr.ReadToEnd();
        }
        catch (WebException wx)
        {
            // Non-2xx statuses arrive here as WebException; the server's error body, when present,
            // is embedded under "body" so ErrText can later pull message and details out of it.
            string detail = "";
            try { if (wx.Response != null) using (StreamReader sr = new StreamReader(wx.Response.GetResponseStream(), Encoding.UTF8)) detail = sr.ReadToEnd(); }
            catch { }
            return "{\"ok\":false,\"error\":\"" + Esc(wx.Message) + "\",\"body\":\"" + Esc(detail) + "\"}";
        }
        catch (Exception ex)
        {
            // Any other failure gives the same ok:false shape, without a body field.
            return "{\"ok\":false,\"error\":\"" + Esc(ex.Message) + "\"}";
        }
    }

    /// <summary>
    /// The token parameter lets the settings form test a token before it is saved.
    /// </summary>
    public static string ListTerminals(string token = null) { return Api("GET", "/terminals/v1/list", null, 25, null, token); }
    public static string Devices(string terminalId, string token = null)
    {
        // A null terminalId becomes an empty query value instead of reaching EscapeDataString as
        // null.
        return Api("GET", "/point/integration-api/devices?terminal_id=" + Uri.EscapeDataString(terminalId ?? ""), null, 20, null, token);
    }

    /// <summary>
    /// Backslashes are escaped before quotes so the backslashes added for quotes are not doubled
    /// again; CR and LF become spaces, and null gives an empty string.
    /// </summary>
    static string Esc(string s) { return s == null ? "" : s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", " ").Replace("\n", " "); }

    /// <summary>从 MP 支付响应取 "payments" 之后的第一个 status_detail (真正卡清算结果)。</summary>
    static string JsonPayDetail(string json)
    {
        if (string.IsNullOrEmpty(json)) return "";
        int pay = json.IndexOf("\"payments\"", StringComparison.OrdinalIgnoreCase);
        if (pay < 0) return "";
        // Searching from the payments key onward skips an order-level status_detail that comes
        // earlier, e.g. {"status_detail":"x","payments":[{"status_detail":"rejected"}]} gives
        // "rejected".
        int sd = json.IndexOf("\"status_detail\"", pay, StringComparison.OrdinalIgnoreCase);
        if (sd < 0) return "";
        int colon = json.IndexOf(':', sd);
        if (colon < 0) return "";
        int q1 = json.IndexOf('"', colon);
        if (q1 < 0) return "";
        int q2 = json.IndexOf('"', q1 + 1);
        if (q2 < 0) return "";
        return json.Substring(q1 + 1, q2 - q1 - 1);
    }

    /// <summary>MP 错误文本 = body.message + 首个 details (API 常把刷卡结果放这: "fields_setting - 6070: 200013")。</summary>
    static string ErrText(string json)
    {
        if (string.IsNullOrEmpty(json)) return "";
        // Api stores HTTP error bodies as an escaped string under "body", and Json unescapes it,
        // so message and details are looked for in the server's own JSON when present and in the
        // whole text otherwise.
        string body = Json(json, "body");
        string src = body != "" ? body : json;
        string msg = Json(src, "message");
        string firstDetail = "";
        int dp = src.IndexOf("\"details\"", StringComparison.OrdinalIgnoreCase);
        if (dp >= 0)
        {
            int lb = src.IndexOf('[', dp);
            // The first quoted text after the opening bracket of details is taken as its first
            // entry.
            if (lb >= 0) { int q1 = src.IndexOf('"', lb); if (q1 >= 0) { int q2 = src.IndexOf('"', q1 + 1); if (q2 > q1) firstDetail = src.Substring(q1 + 1, q2 - q1 - 1); } }
        }
        string code = Json(src, "code");
        // Priority is message plus first detail, message alone, detail alone, code, then the error
        // field Api added itself; e.g. message "invalid" with detail "x" gives "invalid - x".
        if (msg != "" && firstDetail != "") return msg + " - " + firstDetail;
        if (msg != "") return msg;
        if (firstDetail != "") return firstDetail;
        if (code != "") return code;
        return Json(json, "error");
    }

    /// <summary>把 MP 的 status_detail 翻成一看就懂的"报错原因"。</summary>
    public static string FailReason(string detail)
    {
        // Matching is by substring in a fixed order, so the first rule that matches wins, e.g.
        // "cc_rejected_insufficient_amount" gives the insufficient-balance text; an unmatched
        // detail is returned unchanged so the cashier still sees something.
        if (string.IsNullOrEmpty(detail)) return "";
        string d = detail.ToLowerInvariant();
        if (d.Contains("insufficient")) return "余额不足 / Saldo insuficiente";
        if (d.Contains("card_disabled")) return "卡被停用 / Tarjeta deshabilitada";
        if (d.Contains("high_risk")) return "高风险交易被拒 / Rechazada por riesgo";
        if (d.Contains("other_reason")) return "银行拒绝 / Rechazada por el banco";
        if (d.Contains("bad_filled_security")) return "安全码错误 / Codigo de seguridad incorrecto";
        if (d.Contains("bad_filled_date")) return "有效期错误 / Fecha de vencimiento incorrecta";
        if (d.Contains("bad_filled_other")) return "卡信息错误 / Datos de tarjeta incorrectos";
        if (d.Contains("duplicated")) return "重复支付 / Pago duplicado";
        if (d.Contains("max_attempts")) return "尝试次数过多 / Demasiados intentos";
        if (d.Contains("call_for_auth")) return "需电话授权 / Requiere autorizacion";
        if (d.Contains("card_blacklist")) return "黑名单卡 / Tarjeta en lista negra";
        if (d.Contains("invalid_installments")) return "分期数无效 / Cuotas invalidas";
        if (d.Contains("not_supported")) return "不支持的操作 / No soportada";
        if (d.Contains("canceled")) return "顾客取消 / Cancelado";
        if (d.Contains("timeout")) return "刷卡机无响应 / Terminal sin respuesta";
        return detail;
    }

    public static string Cancel(string orderId)
    {
        // The idempotency key comes from the order id, so every cancel of one order, from the poll
        // loop or the timeout path, sends the same key.
        return Api("DELETE", "/v1/orders/" + Uri.EscapeDataString(orderId), null, 25, "cancel-" + orderId);
    }

    /// <summary>POS 交易: 下单到刷卡机。wait=true 时阻塞轮询直到 processed/failed/canceled(最多 约3 分钟)。</summary>
    public static string Pay(decimal amount, string reference, bool wait) { return Pay(amount, reference, wait, null); }

    public static string Pay(decimal amount, string reference, bool wait, Func<bool> canceled)
    {
        string printMode = PrintOnTerminal() ? "seller_ticket" : "no_ticket";
        // Invariant culture with two decimals sends "12.50" for 12.5 even on a machine whose
        // locale writes decimal commas.
        string amt = amount.ToString("0.00", CultureInfo.InvariantCulture);
        string body = "{\"type\":\"point\",\"external_reference\":\"" + Esc(reference ?? "POS") + "\"," +
            "\"description\":\"Point Smart 2\"," +
            "\"transactions\":{\"payments\":[{\"amount\":\"" + amt + "\"}]}," +
            "\"config\":{\"point\":{\"terminal_id\":\"" + Esc(TerminalId()) + "\",\"print_on_terminal\":\"" + printMode + "\"}}}";
        // A new key is built from the local clock to the millisecond on each call, so calling Pay
        // again creates a separate order rather than repeating the earlier one.
        string idem = "bhpay-" + DateTime.Now.ToString("yyyyMMddHHmmssfff");
        string resp = Api("POST", "/v1/orders", body, 30, idem);
        // An empty id means no order was created; Json takes the first "id" key anywhere in the
        // reply.
        string id = Json(resp, "id");
        if (id == "")
        {
            string err = ErrText(resp);
            if (err == "") err = Json(resp, "error");
            if (err == "") err = "下单失败";
            return "{\"ok\":false,\"error\":\"" + Esc(err) + "\"}";
        }
        // With wait false the caller gets only the order id and must follow the outcome itself.
        if (!wait) return "{\"ok\":true,\"status\":\"created\",\"orderId\":\"" + Esc(id) + "\"}";
        for (int i = 0; i < 90; i++) // 约 3 分钟
        {
            // The sleep comes before each poll, giving 90 × 2 s = 180 s of waiting plus request
            // time, and it blocks the calling thread for the whole loop.
            Thread.Sleep(2000);
            // The callback is read once per round, and a DELETE is sent in every round in which it
            // returns true.
            bool cancel = canceled != null && canceled();
            if (cancel) Cancel(id);
            // After a cancel the order's own status decides: a charge already taken is still
            // reported as processed below.
            string g = Api("GET", "/v1/orders/" + Uri.EscapeDataString(id), null, 20, null);
            string st = Json(g, "status");
            // Only a cancel asked for here gets this fixed reason; a cancel made on the terminal
            // reaches the general branch below with its own detail.
            if (cancel && st == "canceled")
                return "{\"ok\":false,\"status\":\"canceled\",\"orderId\":\"" + Esc(id) + "\",\"reason\":\"刷卡已取消 / Cancelado\"}";
            // ok is true only for processed; detail tries the payment-level status_detail, then
            // any status_detail, then detail, and reason is its FailReason text.
            if (st == "processed" || st == "failed" || st == "canceled")
            {
                string det = JsonPayDetail(g); // 真正卡清算原因 (payments[0].status_detail)
                if (det == "") det = Json(g, "status_detail");
                if (det == "") det = Json(g, "detail");
                return "{\"ok\":" + (st == "processed" ? "true" : "false") + ",\"status\":\"" + Esc(st) + "\",\"orderId\":\"" + Esc(id) + "\",\"detail\":\"" + Esc(det) + "\",\"reason\":\"" + Esc(FailReason(det)) + "\"}";
            }
        }
        // The order is cancelled and read once more after the loop, so a card charged in the last
        // moments is reported as processed rather than as a timeout.
        Cancel(id);
        string gt = Api("GET", "/v1/orders/" + Uri.EscapeDataString(id), null, 20, null);
        if (Json(gt, "status") == "processed")
            return "{\"ok\":true,\"status\":\"processed\",\"orderId\":\"" + Esc(id) + "\",\"detail\":\"" + Esc(JsonPayDetail(gt)) + "\",\"reason\":\"\"}";
        return "{\"ok\":false,\"status\":\"timeout\",\"orderId\":\"" + Esc(id) + "\",\"error\":\"超时: 未收到刷卡结果\"}";
    }

    /// <summary>取 JSON 中一个字段的值 (字符串返回去引号文本, 其它返回原字面)。</summary>
    public static string Json(string json, string key)
    {
        // The quoted key is matched case-insensitively at any depth, and the first match in the
        // text wins, e.g. {"order":{"id":"A"},"id":"B"} with key id gives "A".
        if (json == null) return "";
        string pattern = "\"" + key + "\"";
        int k = json.IndexOf(pattern, StringComparison.OrdinalIgnoreCase);
        if (k < 0) return "";
        int colon = json.IndexOf(':', k + pattern.Length);
        if (colon < 0) return "";
        int i = colon + 1;
        while (i < json.Length && char.IsWhiteSpace(json[i])) i++;
        if (i >= json.Length) return "";
        // A string value is copied up to the next unescaped quote, and each backslash escape keeps
        // only the character after it, so \" becomes " and \n becomes n.
        if (json[i] == '"')
        {
            int end = i + 1;
            StringBuilder sb = new StringBuilder();
            while (end < json.Length && json[end] != '"')
            {
                if (json[end] == '\\' && end + 1 < json.Length) { end++; sb.Append(json[end]); }
                else sb.Append(json[end]);
                end++;
            }
            return sb.ToString();
        }
        else
        {
            // Other values run to the next comma, brace or bracket and are trimmed, so numbers,
            // true, false and null come back as their literal text, e.g. "amount": 12.5} gives
            // "12.5".
            int end = i; while (end < json.Length && json[end] != ',' && json[end] != '}' && json[end] != ']') end++;
            return json.Substring(i, end - i).Trim();
        }
    }

    /// <summary>
    /// True only when the first "ok" key holds the literal true in any case; a missing ok field
    /// gives false.
    /// </summary>
    public static bool JsonOk(string json) { return Json(json, "ok").Equals("true", StringComparison.OrdinalIgnoreCase); }
}
}
