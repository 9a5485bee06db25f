/*
 * Shows a fixed-size modal window with a bold title and a read-only, scrollable text box holding a
 * help text. The five constants are help texts for invoicing topics: the signing certificate, the
 * issuer data, the stamping provider, self-service invoicing by QR code and mail setup. Callers
 * use the static Show, which builds the form, shows it modally over the owner and disposes it once
 * it closes. The text box, the close button and the Escape key are the only interactions.
 */
using System.Drawing;
using System.Windows.Forms;

namespace FenlaLor
{
    /// <summary>Formulario informativo de facturacion.</summary>
    internal class FacturaHelpForm : Form
    {
        /// <summary>
        /// Help text for the certificate page: the certificate is managed on the provider's portal,
        /// and this page only stores it locally and checks it by showing its subject and validity.
        /// </summary>
        public const string T_CSD =
@"CERTIFICADO (CSD)  /  数字证书

CSD = Certificado de Sello Digital (由 SAT 颁发的电子签章证书).
- 在 Facturama 门户为该 RFC 上传过 CSD 后, 开票时由平台用它签名。
- 本页 .cer / .key / 口令 只做本地保存与验证:
   测试证书 = 读取 .cer, 显示 Subject 与有效期 (能马上发现选错证书)。
   上传CSD到Facturama = Facturama 无公开上传接口, 请在其门户上传
   (Archivos > CSD)。

El CSD se administra en el portal; aqui solo se guarda y verifica.";

        /// <summary>
        /// Help text for the issuer fields; it states that ticket prices include tax and are split
        /// as Subtotal = importe / (1+tasa), so an importe of 116 at 16% gives Subtotal 100 and IVA
        /// 16.
        /// </summary>
        public const string T_EMISOR =
@"DATOS DEL EMISOR  /  开票人资料

必须与 Facturama 的 Perfil Fiscal 完全一致:
- RFC / Nombre (大写) / Regimen (601...) / C.P. de expedicion
   C.P. 必须是账号里登记过的 Lugar de expedicion。
- Serie: 须在该 sucursal 登记过; 留空 = 用 Facturama 默认系列。
- ClaveProdServ / ClaveUnidad / Unidad: 每条明细用 (01010101 / H87 / PIEZA)。
- IVA tasa (%): 小票价格已含税, 系统自动拆分
   (Subtotal = importe / (1+tasa), IVA = importe - Subtotal)。
- 发票号独立流水 勾选 = 不用小票号当 Folio。";

        /// <summary>
        /// Help text for the stamping connection; it explains how to read the empty test POST:
        /// 400/422 means address and credentials work, 401 a wrong password, 404/405 a wrong URL or
        /// path.
        /// </summary>
        public const string T_PAC =
@"PAC (送章)  /  开票服务商

PAC = Proveedor Autorizado de Certificacion (SAT 授权的盖章方)。
Facturama 不是 PAC, 它通过 PAC 盖章。

- PAC: turama    Auth: basic  (HTTP Basic, 账号+密码)
- URL: https://api.facturama.mx   (或 https://api.facturama.com)
- WS:  /3/cfdis   (API Web, 单一 RFC 开票)
- Auth header: Authorization
- Usuario / Password: 你的 Facturama 账号

测试送章 会发一个空 POST 探测:
   400/422 = OK (地址/路径/凭据都对)
   401 = 密码错 ; 404/405 = URL 或 WS 写错";

        /// <summary>
        /// Help text for QR self-service invoicing: a cloud mode, used when a public domain is
        /// entered, and a local mode, used when that field is left empty, with setup steps for a
        /// new store.
        /// </summary>
        public const string T_QR =
@"FACTURA POR QR (AUTOSERVICIO)  /  扫码开票

【这是什么 / QUE ES】
El cliente escanea el QR del ticket y llena sus datos fiscales desde SU celular,
con datos moviles: NO necesita la WiFi de la tienda (sirve incluso desde su casa).
Los datos caen en la lista 'Solicitudes recibidas' del POS y el cajero factura.

【两种模式 / 2 MODOS】
  1) NUBE (recomendado) - escriba arriba el dominio publico, ej. https://www.tienda.example
       El POS NO abre ningun puerto local  ->  evita el error 10013.
       El formulario vive en el sitio web (wkweb).
  2) LOCAL - deje el campo VACIO.
       El POS levanta su propio servidor HTTP dentro de la red de la tienda.
       Solo funciona con la WiFi de la tienda y puede dar el error 10013.

【新店怎么配 / TIENDA NUEVA】
   1) En Cloudflare cree el tunel de la tienda:  xxx.tienda.example -> 127.0.0.1:8090 (wkweb)
   2) En esta pantalla escriba  https://xxx.tienda.example   y pulse GUARDAR
   3) Listo: el QR ya apunta al formulario publico.

【注意 / NO OLVIDE】
   - Escriba el dominio SIN barra final y SIN /factura (el sistema lo agrega solo).
   - La pagina publica es:  https://<su-dominio>/factura?t=<ticket>
   - El POS y el sitio web deben usar la MISMA base de datos (mismo conn= del ini).
   - Prueba: pulse 'Generar QR' y escaneelo con su celular (con datos moviles).";

        /// <summary>
        /// Help text for mail setup: it asks for an app password instead of the account password,
        /// gives the SMTP settings, and explains the common send errors.
        /// </summary>
        public const string AYUDA =
@"COMO CONFIGURAR EL CORREO (Gmail)   /   邮件设置（Gmail）

【重要 / IMPORTANTE】
Gmail 不能用账号密码发信，必须用「应用专用密码」(16 位)。
Gmail NO acepta la contrasena normal; use una CONTRASENA DE APLICACION (16).

【第 1 步 / PASO 1】 生成应用专用密码 (只需做一次 / una sola vez)
   a) 打开 myaccount.google.com -> 安全性 (Seguridad)
   b) 开启「两步验证」(Verificacion en dos pasos)   <- 必须 / obligatorio
   c) 安全性 -> 搜「应用专用密码」(Contrasenas de aplicaciones)
   d) 新建一个 (名字随意, 如 QuaneVio) -> 得到 16 位
      例 / ejemplo:   abcd efgh ijkl mnop
   e) 复制时去掉空格 (copiela SIN espacios)

【第 2 步 / PASO 2】 填到本页 (llenar aqui)
   E-Mail   : 你的邮箱 @gmail.com   (发件人 / remitente)
   勾上 '高级 (SMTP)'   (marque la casilla)
   Servidor : smtp.gmail.com
   Puerto   : 587
   SSL      : 勾上 / activado
   Usuario  : 你的邮箱 @gmail.com
   Password : 那 16 位应用专用密码 (contrasena de aplicacion)
   -> Guardar

【第 3 步 / PASO 3】 收件人 (destinatario)
   收件人 = 客户资料里的 E-Mail (开票窗那个框)
   Es el correo del CLIENTE (campo E-Mail en la ventana de facturacion).
   开票成功后自动发送 PDF + XML。

【排错 / SI FALLA】 (看 Bitacora)
   5.7.8 Username and Password not accepted  -> 密码不对 (password incorrecta)
   Tiempo de espera agotado                  -> 服务器/端口/网络";

        /// <summary>
        /// The title appears twice, in the window caption and as the centered header label, and
        /// texto fills the text box.
        /// </summary>
        public FacturaHelpForm(string titulo, string texto)
        {
            Text = titulo; StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(680, 560); Font = new Font("Microsoft YaHei", 10F);
            var h = new Label { Text = titulo, Font = new Font("Microsoft YaHei", 13F, FontStyle.Bold),
                                ForeColor = ZcbTheme.Primary }; h.SetBounds(0, 8, 680, 30); h.TextAlign = ContentAlignment.MiddleCenter; Controls.Add(h);
            // The verbatim constants carry whatever line endings the source file has. Collapsing
            // \r\n to \n first and then expanding every \n to \r\n gives the multiline TextBox the
            // CRLF pairs it needs, without turning an existing pair into \r\r\n: "a\r\nb\nc"
            // becomes "a\nb\nc", then "a\r\nb\r\nc". A null texto stays null and leaves the box
            // empty.
            var tb = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                                   Text = texto == null ? null : texto.Replace("\r\n", "\n").Replace("\n", "\r\n"), Font = new Font("Consolas", 9.5F) };
            tb.SetBounds(12, 44, 656, 460); Controls.Add(tb);
            var c = new Button { Text = "Cerrar (Esc)", BackColor = ZcbTheme.Primary, ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            c.SetBounds(270, 512, 140, 36); c.Click += (s, e) => Close(); Controls.Add(c);
            // KeyPreview lets the form see Escape before the focused text box does, and
            // SuppressKeyPress keeps the key from reaching that control.
            KeyPreview = true; KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; Close(); } };
            Fit.Enable(this);
        }
        /// <summary>
        /// Returns only after the dialog closes; the using block then disposes the form and its
        /// controls.
        /// </summary>
        public static void Show(IWin32Window owner, string titulo, string texto)
        { using (var f = new FacturaHelpForm(titulo, texto)) f.ShowDialog(owner); }
    }
}
