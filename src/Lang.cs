/*
 * Rewrites Chinese interface text into Spanish, or into a "Chinese / Spanish" pair, according to
 * the ui_lang setting. That setting is read again on every call, so a change takes effect without
 * a restart. Tr first looks the whole string up in a table built once on first use. If that fails,
 * it replaces known Chinese pieces from left to right, longest first, and keeps numbers and names
 * as they are. Apply and Sweep walk control trees and pass each caption through Trans. Trans
 * remembers, per object, the original Chinese and the last text written, so it can restore the
 * original, spot later edits by other code, and skip closing-screen forms while swallowing every
 * failure.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace FenlaLor
{
    /// <summary>
    /// Traducción de la interfaz del programa.
    ///
    /// Los textos se pasan por T()/Tr(); ademas hay un barrido: después de construir cada
    /// ventana, recorremos sus controles y traducimos su texto. Primero se busca el texto
    /// COMPLETO en la tabla de abajo; si no esta, se sustituyen los trozos chinos conocidos.
    /// </summary>
    static class Lang
    {
        /// <summary>"cn" | "es" | "mix". Se lee del .ini (clave ui_lang) en cada llamada.</summary>
        public static string Mode()
        {
            // A null from Db.IniGet is turned into an empty string before Trim, so a missing key
            // ends at the "cn" fallback instead of throwing. Trim and ToLower let values such as
            // "ES" or " Mix " count too. Nothing is cached here: each call from Tr, Trans,
            // NeedWork or IsCn reads the setting again, which is what lets a changed setting show
            // up on the next walk.
            string m = (Db.IniGet("ui_lang") ?? "").Trim().ToLower();
            // Only the exact strings "es" and "mix" pass through. Tr, Trans and NeedWork compare
            // against these literals, so any new mode value would need handling in each of them.
            if (m == "es" || m == "mix") return m;
            // Any other value, including empty, unknown or misspelt ones, falls back to Chinese.
            // In that mode Tr returns its input unchanged and NeedWork stops walking once the mode
            // is stable.
            return "cn";
        }
        /// <summary>
        /// Reads the setting afresh, exactly like Mode, so two calls in a row can disagree if the
        /// file changes in between.
        /// </summary>
        public static bool IsCn() { return Mode() == "cn"; }

        // ------------------------------------------------------------------
        //  El diccionario se construye UNA SOLA VEZ (la primera vez que se pide
        //  un texto en otro idioma).
        // ------------------------------------------------------------------
        static Dictionary<string, string> _es;
        /// <summary>
        /// Lazy accessor for the translation table. The table is built only when Tr first needs it,
        /// directly or through Frag, and is then kept in _es for the rest of the process. In "cn"
        /// mode Tr returns before touching it, so a session that stays in Chinese never builds the
        /// table.
        /// </summary>
        static Dictionary<string, string> Es
        {
            // The first read calls BuildEs and stores the result in _es. Later reads return that
            // same dictionary object without rebuilding it.
            get { return _es ?? (_es = BuildEs()); }
        }

        /// <summary>
        /// Copies the pair table into a dictionary: column 0 is the exact Chinese source text and
        /// column 1 is its Spanish rendering. Keys keep their exact spacing, punctuation and \r\n
        /// sequences, because both whole-string lookup and fragment matching are exact and ordinal.
        /// A key that differs from the shown text by even one space will not match.
        /// </summary>
        static Dictionary<string, string> BuildEs()
        {
            // Ordinal comparison matches code unit for code unit, with no culture rules or case
            // folding. This suits keys that mix Chinese, Latin letters and symbols. It also keeps
            // whole-string hits consistent with the CompareOrdinal test used for fragments in Tr.
            Dictionary<string, string> d = new Dictionary<string, string>(StringComparer.Ordinal);
            // Rectangular array, so every row has exactly two cells. Row order matters only when a
            // key repeats, because the loop keeps the first row: "姓名" appears twice and only its
            // first row is used. Some keys are not whole UI strings, such as " 件" or "\r\n单价 ".
            // They exist to be found as pieces inside concatenated texts.
            string[,] p = new string[,] {
                { "DORNETRA 收银 - 登录", "DORNETRA Caja - Acceso" },
                { "收银员登录  Caja", "Acceso Cajero" },
                { "收银员:", "Cajero:" },
                { "密码:", "Contrasena:" },
                { "版本 ", "Version " },
                { "检查更新...", "Buscando actualizacion..." },
                { "检查更新 (连不上)", "Actualizacion (sin conexion)" },
                { "最新版本 ✓", "Version mas reciente ✓" },
                { "新版本 ", "Nueva version " },
                { " · 点击更新", " · Actualizar" },
                { "发现新版本 ", "Nueva version disponible: " },
                { "当前版本 ", "Version actual: " },
                { "现在更新? 更新完收银台会自动重新打开。", "Actualizar ahora? La caja se reiniciara sola." },
                { "更新收银台", "Actualizar caja" },
                { "正在下载新版本 ", "Descargando version " },
                { "正在校验 ...", "Verificando ..." },
                { "正在安装 ...", "Instalando ..." },
                { "下载的文件校验不对, 没有更新 (请重试)", "El archivo descargado no es valido, intente de nuevo" },
                { "没有写入权限: 请右键收银台图标「以管理员身份运行」后再点更新。", "Sin permiso: abra la caja como administrador y vuelva a actualizar." },
                { "更新失败:", "Fallo la actualizacion:" },
                { "登  录", "ENTRAR" },
                { "管理员", "Administrador" },
                { "系统设置", "Configuracion" },
                { "★ 系统设置", "★ Configuracion" },
                { "需要管理员身份: 请用左下角「系统设置」登录", "Requiere administrador: use Sistema (abajo)" },
                { "已授权 (", "Autorizado (" },
                { "按 Esc / 回车 关闭, 开始下一单", "Esc / Enter para cerrar, siguiente venta" },
                { "已授权但记录失败 (", "Autorizado, fallo registro (" },
                { "管理员 ", "Administrador " },
                { " 已就绪, 输入密码进入", " Listo, ingrese contrasena" },
                { "没有可用的收银员", "No hay cajeros disponibles" },
                { "无法连接数据库\r\n", "No se puede conectar a la base de datos\r\n" },
                { "请选择收银员", "Seleccione un cajero" },
                { "请输入密码", "Ingrese la contrasena" },
                { "密码错误", "Contrasena incorrecta" },
                { "登录失败: ", "Error al entrar: " },
                { "DORNETRA 收银", "DORNETRA Caja" },
                { "DORNETRA  ·  收银", "DORNETRA  ·  Caja" },
                { "F9 切换价", "F9 Precio" },
                { "收银员: ", "Cajero: " },
                { "总消费金额", "Total a pagar" },
                { "总购买数量", "Cantidad total" },
                { "扫码/输编号/数量+", "Escanear/codigo/cant+" },
                { "下次数量: 1   (扫码框输数字 + 号)", "Cant. prox.: 1   (numero + [+])" },
                { "Ctrl+F 搜索名称", "Ctrl+F Buscar nombre" },
                { "↑↓ 选商品  -2 减  +2 加\r\n手输金额: 数字 + . + 回车", "↑↓ elegir art.  -2 menos  +2 mas\r\nMonto manual: numero + . + Enter" },
                { "★ 管理员", "★ Administrador" },
                { "编号", "Codigo" },
                { "名称 西语 / 中文", "Nombre ES / CN" },
                { "数量", "Cant." },
                { "单价", "P.Unit" },
                { "折扣%", "Desc.%" },
                { "折扣: 输入数字 再按 Ctrl+P (单品) / Ctrl+T (全单)", "Desc.: teclee numero y Ctrl+P (linea) / Ctrl+T (total)" },
                { "连接服务器", "Conectar servidor" },
                { "单行 (待加购) ", "Linea (pendiente) " },
                { "\r\n请点左下角「连接服务器」设置主机 IP", "\r\nUse [Conectar servidor] (abajo-izq.) para la IP" },
                { "折扣: 请先输入数字, 再按 Ctrl+P 或 Ctrl+T", "Desc.: primero el numero, luego Ctrl+P o Ctrl+T" },
                { "折扣 ", "Desc. " },
                { "%  —— Ctrl+P 用在选中行,  Ctrl+T 用在全单", "%  —— Ctrl+P en la linea,  Ctrl+T toda la cuenta" },
                { "全单 ", "Toda la cuenta " },
                { " 行 ", " lineas " },
                { "% 已就绪, 下个商品自动打折", "% listo, se aplicara al proximo producto" },
                { "%已应用到 ", "% aplicado a " },
                { "已按加购前折扣 ", "Desc. previo aplicado " },
                { "加购前输入", "ingresado antes de agregar" },
                { " (沿用本单授权)", " (autorizacion ya dada)" },
                { "该行已是 ", "La linea ya tiene " },
                { "批发价已取消 (授权未通过)", "Precio mayoreo cancelado (sin autorizacion)" },
                { "零售 -> 批发", "Menudeo -> Mayoreo" },
                { "; 开启批发价需管理员授权", "; activar mayoreo requiere autorizacion" },
                { "小计", "Subtotal" },
                { "删除行 (Ctrl+-)", "Borrar linea (Ctrl+-)" },
                { "清空购物车", "Vaciar carrito" },
                { "重打印(F11)", "Reimprimir(F11)" },
                { "F3 开钱箱", "F3 Abrir cajon" },
                { "F7 产品编辑", "F7 Editar articulo" },
                { "收款 AV PAG", "Cobrar AV PAG" },
                { "就绪", "Listo" },
                { "★ 批发价 Mayor", "Mayoreo" },
                { "零售价 Menudeo", "Menudeo" },
                { "价格模式: ", "Modo precio: " },
                { "批发", "Mayoreo" },
                { "零售", "Menudeo" },
                { "下次数量已复位为 1", "Cant. prox. restablecida a 1" },
                { "请输入要减的件数, 例如 -2", "Ingrese cuanto restar, ej. -2" },
                { "数量已复位为 1", "Cantidad restablecida a 1" },
                { "数量不能为 0", "La cantidad no puede ser 0" },
                { "下次数量: ", "Cant. prox.: " },
                { "  (退货)", "  (Devolucion)" },
                { "下一件按 ", "Proximo art. x " },
                { " 件", " pzas" },
                { " (退货)", " (Devolucion)" },
                { "请先用 ↑ / ↓ 选中一行, 再输入 ", "Use ↑ / ↓ para elegir linea, luego " },
                { "-件数", "-cant" },
                { "+件数", "+cant" },
                { "数量不能为 0 或负数 (要删请按 Ctrl+-)", "Cantidad no puede ser 0 o negativa (borrar: Ctrl+-)" },
                { "」当前 ", "] actual " },
                { "减 ", " resta " },
                { "加 ", " suma " },
                { " 后会变成 ", " , quedara en " },
                { "。\r\n数量不能为 0 或负数, 要删除请用 Ctrl+- 键。", ".\r\nCantidad no puede ser 0 o negativa; para borrar use Ctrl+-." },
                { "改数量", "Cambiar cantidad" },
                { "改数量已取消 (授权未通过)", "Cambio cancelado (sin autorizacion)" },
                { "确定把「", "Confirmar: [" },
                { "」的数量 ", "] cant. " },
                { " 件, 改为 ", " pzas, cambiar a " },
                { " 吗?", " ?" },
                { "确认改数量", "Confirmar cantidad" },
                { "已取消改数量", "Cambio de cantidad cancelado" },
                { "数量 ", "Cant. " },
                { "未找到: ", "No encontrado: " },
                { "已加入: ", "Agregado: " },
                { "查询失败: ", "Error de consulta: " },
                { "金额必须大于 0", "El monto debe ser mayor a 0" },
                { "临时商品 ALMACEN ", "Art. temporal ALMACEN " },
                { "  (Ctrl+N 可改名)", "  (Ctrl+N renombrar)" },
                { " 件 / ", " pzas / " },
                { " 行", " lineas" },
                { "（未选中商品）", "(Sin articulo)" },
                { "\r\n货号 ", "\r\nCodigo " },
                { "ALMACEN (临时)", "ALMACEN (temporal)" },
                { "\r\n条码 ", "\r\nCod.Barra " },
                { "\r\n单价 ", "\r\nP.Unit " },
                { "   数量 ", "   Cant. " },
                { "\r\n折扣 ", "\r\nDesc. " },
                { "请先选中一行", "Seleccione una linea" },
                { "临时名称 (只影响本单)", "Nombre temporal (solo esta venta)" },
                { "临时名称已改为: ", "Nombre temporal cambiado a: " },
                { "改名", "Renombrar" },
                { "确定", "Aceptar" },
                { "取消 (Esc)", "Cancelar (Esc)" },
                { "删除行请按 Ctrl+-(减号); 清空全部请用鼠标点【清空】按钮", "Borrar linea: Ctrl+- ; vaciar: clic en [Vaciar carrito]" },
                { "没有可删除的行", "No hay linea para borrar" },
                { "删除行已取消 (授权未通过)", "Borrado cancelado (sin autorizacion)" },
                { "确定删除这一行吗?\r\n\r\n「", "Borrar esta linea?\r\n\r\n[" },
                { "」   数量 ", "]   Cant. " },
                { "   金额 ", "   Importe " },
                { "删除行", "Borrar linea" },
                { "已取消删除", "Borrado cancelado" },
                { "已删除: ", "Borrado: " },
                { "已经是空的", "Ya esta vacio" },
                { "清空已取消 (授权未通过)", "Vaciado cancelado (sin autorizacion)" },
                { "确定删除当前单的全部 ", "Borrar las " },
                { " 行产品吗?\r\n\r\n合计 ", " lineas de esta venta?\r\n\r\nTotal " },
                { "\r\n\r\n此操作不可撤销。", "\r\n\r\nEsta accion no se puede deshacer." },
                { "清空全部", "Vaciar todo" },
                { "已取消清空", "Vaciado cancelado" },
                { "已清空全部产品", "Carrito vaciado" },
                { "购物车是空的", "El carrito esta vacio" },
                { "已选: ", "Elegido: " },
                { "已开收银箱", "Cajon abierto" },
                { "开收银箱失败:\r\n", "No se pudo abrir el cajon:\r\n" },
                { "\r\n\r\n请到 管理员 → 收银台/钱箱 设置里检查打印机。", "\r\n\r\nRevise la impresora en Administrador -> Caja/Cajon." },
                { "开钱箱", "Abrir cajon" },
                { "开收银箱失败", "No se pudo abrir el cajon" },
                { "扫码 / 输编号 + 回车  -> 加入商品\r\n", "Escanear / codigo + Enter  ->  agregar articulo\r\n" },
                { "      有条码找条码, 没条码找货号\r\n", "      busca por codigo de barra o por codigo\r\n" },
                { "数量: 在扫码框输数字 + 按 [ + ] -> 下一件按该数量计 (一次性)\r\n", "Cantidad: numero en el campo + [ + ] -> se aplica al proximo (una vez)\r\n" },
                { "      负数 = 退货, 例如 -1 退 1 件, -3 退 3 件\r\n", "      negativo = devolucion, ej. -1 devuelve 1, -3 devuelve 3\r\n" },
                { "      单独 + 回车 = 下次数量复位 1\r\n", "      solo + Enter = reinicia la cantidad a 1\r\n" },
                { "↑ / ↓  -> 上下切换选中商品 (左侧显示该商品详情与图片)\r\n", "↑ / ↓  ->  cambia de articulo (detalle e imagen a la izquierda)\r\n" },
                { "-2 + 回车  -> 给选中商品减 2 件 (跳确认框)\r\n", "-2 + Enter  ->  resta 2 pzas al articulo elegido (pide confirmar)\r\n" },
                { "+2 + 回车  -> 给选中商品加 2 件 (跳确认框)\r\n", "+2 + Enter  ->  suma 2 pzas al articulo elegido (pide confirmar)\r\n" },
                { "      确认后才改, 并语音报「减2」「加2」\r\n", "      solo cambia al confirmar, con aviso de voz\r\n" },
                { "手输金额: 输数字 + . + 回车 -> 临时商品 ALMACEN\r\n", "Monto manual: numero + . + Enter -> art. temporal ALMACEN\r\n" },
                { "Ctrl+N 给选中行改临时名称\r\n", "Ctrl+N renombrar la linea elegida\r\n" },
                { "F2  计算器\r\n", "F2  Calculadora\r\n" },
                { "F9  零售价 / 批发价 切换 (零售满 ", "F9  Precio Menudeo / Mayoreo (mayoreo desde " },
                { " 件自动批发)\r\n", " pzas)\r\n" },
                { "★ 批发价 ", "★ Mayoreo " },
                { "F3  开收银箱 (CAJON)\r\n", "F3  abrir cajon (CAJON)\r\n" },
                { "F7  管理员登录 -> 产品编辑 (改价 / 改名称)\r\n", "F7  acceso admin -> editar articulo (precio / nombre)\r\n" },
                { "F12 收银结账 (CIERRE DE CAJA)\r\n", "F12 cierre de caja\r\n" },
                { "数量 / 折扣% 可直接双击修改\r\n", "Cant. / Desc.% se editan con doble clic\r\n" },
                { "Shift+Del 改为: Ctrl+-  -> 删除选中行 (跳确认框, 语音「删除产品」)\r\n", "Ctrl+-  ->  borrar la linea elegida (pide confirmar, con voz)\r\n" },
                { "清空购物车   -> Ctrl+Delete (跳确认框)\r\n", "Vaciar carrito -> Ctrl+Delete (pide confirmar)\r\n" },
                { "AV PAG (PgDn)  收款  (现金 / 刷卡, + 切换)\r\n", "AV PAG (PgDn)  cobrar  (efectivo / tarjeta, + cambia)\r\n" },
                { "F11  重看上一单 / 重打印\r\n\r\n", "F11  ver la ultima venta / reimprimir\r\n\r\n" },
                { "默认走 Dsn=conn。", "Usa Dsn=conn por defecto (por defecto)." },
                { "帮助", "Ayuda" },
                { "单是空的", "La venta esta vacia" },
                { "上一单: ", "Ultima venta: " },
                { "已保存 ", "Guardado " },
                { "保存失败:\r\n", "Error al guardar:\r\n" },
                { "错误", "Error" },
                { "保存失败", "Error al guardar" },
                { "取号失败: new_ticket_no 返回空", "Error al obtener folio: new_ticket_no vacio" },
                { "还没有单据", "No hay ventas aun" },
                { "搜索商品", "Buscar articulo" },
                { "搜索", "Buscar" },
                { "请输入关键字", "Ingrese palabra clave" },
                { "找到 ", "Encontrados " },
                { " 个结果 (双击加入)", " resultados (doble clic para agregar)" },
                { "收款", "Cobrar" },
                { "应收", "A pagar" },
                { "按 [ + ] 切换 现金 / 刷卡", "Presione [ + ] para Efectivo / Tarjeta" },
                { "收到现金", "Efectivo recibido" },
                { "找零", "Cambio" },
                { "正好收 ", "Exacto " },
                { "送刷卡机金额: ", "Monto a terminal: " },
                { "终端: ", "Terminal: " },
                { "(未设置)", "(sin configurar)" },
                { "送入刷卡机并等待结果", "Enviar a terminal y esperar" },
                { "未刷卡", "Sin tarjeta" },
                { "确认收款并保存", "Confirmar cobro y guardar" },
                { "刷卡 Tarjeta", "Tarjeta" },
                { "未刷卡 (点上方按钮送金额)", "Sin tarjeta (use el boton de arriba)" },
                { "现金 Efectivo", "Efectivo" },
                { "转账 Transfer.", "Transferencia" },
                { "积分抵扣 Puntos", "Puntos" },
                { "代金券 Cupon", "Cupon" },
                { "券面金额", "Monto del cupon" },
                { "券号", "No. de cupon" },
                { "加入这笔代金券", "Agregar cupon" },
                { "转账金额", "Monto transferencia" },
                { "参考号", "Referencia" },
                { "加入这笔转账", "Agregar transferencia" },
                { "未选会员", "Sin cliente" },
                { "点「选择会员」", "use [Elegir cliente]" },
                { "使用积分", "Puntos a usar" },
                { "选择会员", "Elegir cliente" },
                { "会员", "Cliente" },
                { "会员: ", "Cliente: " },
                { "积分 ", "Puntos " },
                { "找不到客户号: ", "Cliente no encontrado: " },
                { "  (FIN 打开列表)", "  (FIN abre la lista)" },
                { "点确定打开会员列表。", "Aceptar para abrir la lista de clientes." },
                { "收款窗 F4 积分抵扣", "en cobro F4 = puntos" },
                { "   (F4 积分抵扣)", "   (F4 puntos)" },
                { "AV PAG (PgDn)  收款  (现金 / 刷卡 / 转账 / 积分抵扣, + 切换)\r\n", "AV PAG (PgDn)  Cobrar  (efectivo / tarjeta / transf. / puntos, + cambia)\r\n" },
                { "FIN (End)  选择会员  (扫码框输客户号 + FIN = 直接选该客户)\r\n", "FIN (End)  Elegir cliente  (No. de cliente + FIN)\r\n" },
                { "全部可用", "Todo disponible" },
                { "加入积分抵扣", "Agregar puntos" },
                { "请输入转账金额", "Ingrese el monto" },
                { "请输入使用积分", "Ingrese los puntos" },
                { "积分制度未启用", "Puntos desactivado" },
                { "本单最多可用 ", "Maximo en esta venta " },
                { "最少使用 ", "Minimo " },
                { "积分不足, 当前 ", "Puntos insuficientes, actual " },
                { "积分抵扣", "Puntos" },
                { "剩余积分", "Puntos restantes" },
                { "可用积分: ", "Puntos disponibles: " },
                { "最多可抵 ", "Max descuento " },
                { "卡号 / 姓名 / 电话", "Tarjeta / Nombre / Tel." },
                { "新会员", "Nuevo cliente" },
                { "卡号", "Tarjeta" },
                { "姓名", "Nombre" },
                { "等级", "Nivel" },
                { "积分", "Puntos" },
                { "放弃会员", "Sin cliente" },
                { "输金额按回车加入; 已收满后按回车 = 确认收款; 可现金+刷卡+转账+积分混合", "Enter para agregar; enter al completar = cobrar" },
                { "正在送金额到刷卡机…请顾客刷卡", "Enviando monto a la terminal... pase la tarjeta" },
                { "超时: 未收到刷卡结果", "Tiempo agotado: sin respuesta de la terminal" },
                { "取消刷卡  Cancelar", "Cancelar pago" },
                { "正在取消刷卡… 请稍候", "Cancelando el pago... espere" },
                { "刷卡已取消 (刷卡机同步取消)", "Pago cancelado (terminal sincronizada)" },
                { "刷卡成功 (MT)", "Pago con tarjeta OK (MT)" },
                { "刷卡成功", "Pago con tarjeta OK" },
                { "  单号 ", "  Folio " },
                { "刷卡失败: ", "Pago con tarjeta fallo: " },
                { "刷卡未配置。\r\n请到 管理员 → 刷卡设置 里填终端 ID 与令牌;", "Terminal sin configurar.\r\nVaya a Administrador -> Config. tarjeta y ponga Terminal ID y Token;" },
                { "挂账: 无", "Apartado: ninguno" },
                { "挂账: ", "Apartado: " },
                { " 单  (Ctrl+G 调出)", " pedido(s)  (Ctrl+G abrir)" },
                { "挂账单 (Ctrl+G)", "Pedidos apartados (Ctrl+G)" },
                { "挂起当前购物车, 或选一单调出 (双击 = 调出)", "Apartar el carrito actual, o elegir uno para recuperar (doble clic = recuperar)" },
                { "挂起当前购物车", "Apartar carrito actual" },
                { "调出选中", "Recuperar" },
                { "删除选中", "Eliminar" },
                { " 张挂单", " apartado(s)" },
                { "请先选一张挂单", "Elija un apartado primero" },
                { "删除挂单", "Eliminar apartado" },
                { "挂账", "Apartado" },
                { "挂账失败: ", "Fallo al apartar: " },
                { "挂起失败: ", "Fallo al apartar: " },
                { "调出失败: ", "Fallo al recuperar: " },
                { "删除失败: ", "Fallo al eliminar: " },
                { "购物车是空的, 没有可挂的单", "El carrito esta vacio, nada que apartar" },
                { "已挂起 ", "Apartado: " },
                { "  (Ctrl+G 调出)", "  (Ctrl+G recuperar)" },
                { "调出挂单", "Recuperar apartado" },
                { "自动挂起(调出前)", "Auto-apartado (antes de recuperar)" },
                { "已调出挂单: ", "Recuperado: " },
                { "先把它挂起, 再调出这张挂单吗?", "\r\n\r\nSe apartara el carrito actual y se recuperara este. Continuar?" },
                { "刷卡", "Tarjeta" },
                { "尚未刷卡成功。\r\n请先点「送入刷卡机并等待结果」;", "Aun no se cobro con tarjeta.\r\nPrimero presione [Enviar a terminal y esperar];" },
                { "请输入收到现金 (或按 + 切为刷卡)", "Ingrese el efectivo recibido (o + para tarjeta)" },
                { "提示", "Aviso" },
                { "收到现金不足 (应收 ", "Efectivo insuficiente (a pagar " },
                { "确定注销并切换账号吗?\r\n\r\n购物车还有 ", "Cerrar sesion y cambiar de usuario?\r\n\r\nEl carrito tiene " },
                { " 行未结账,\r\n切换会清空购物车 (不会保存)。", " lineas sin cobrar;\r\nse vaciara el carrito (no se guarda)." },
                { "确定注销并切换账号吗?", "Cerrar sesion y cambiar de usuario?" },
                { "注销 / 切换账号", "Cerrar sesion" },
                { "F5   注销并切换账号 (切换前会询问)\r\n", "F5   cerrar sesion y cambiar usuario (pide confirmar)\r\n" },
                { "F5 切换账号", "F5 Cambiar usuario" },
                { "F12 营业数据", "F12 Datos del dia" },
                { "今日营业数据", "Datos del dia" },
                { "今日营业结账单", "Corte del dia" },
                { "日期: ", "Fecha: " },
                { "打印时间: ", "Impreso: " },
                { "单数", "Tickets" },
                { "总营业额", "Venta total" },
                { "现金", "Efectivo" },
                { "刷卡合计", "Tarjeta total" },
                { "  其中 MP", "  MP" },
                { "  其中 ST", "  ST" },
                { "各收银员营业额", "Venta por cajero" },
                { "合计", "TOTAL" },
                { "MP / ST 记录文件未找到", "Archivo MP / ST no encontrado" },
                { "纸张宽度: ", "Ancho papel: " },
                { "实时", "en vivo" },
                { "读不到营业数据: ", "No se pudo leer: " },
                { "今天还没有销售", "Sin ventas hoy" },
                { "按 F12 或点【打印结账单】发送到小票机; 纸张宽度按小票机自动排版。", "F12 o [Imprimir corte] lo manda a la impresora; el ancho se ajusta solo." },
                { "已发送到打印机", "Enviado a la impresora" },
                { "打印失败: ", "Fallo al imprimir: " },
                { "收银结账", "Cierre de caja" },
                { "刷新", "Actualizar" },
                { "F12 营业数据 (今日营业额 / 打印结账单)\r\n", "F12 datos del dia (venta / corte)\r\n" },
                { "可分多次付款: 一部分现金 + 一部分刷卡 (或 多张卡)", "Pago en varias veces: parte efectivo + parte tarjeta (o varias tarjetas)" },
                { "已收", "Recibido" },
                { "待收", "Falta" },
                { "正好待收", "Exacto (falta)" },
                { "加入这笔现金", "Agregar este efectivo" },
                { "收多了会自动算找零; 只按实收金额计入本单", "El cambio se calcula solo; se cobra el monto exacto" },
                { "刷卡金额", "Monto tarjeta" },
                { "已收明细", "Pagos recibidos" },
                { "方式", "Forma" },
                { "金额", "Importe" },
                { "备注", "Nota" },
                { "清空已收", "Vaciar pagos" },
                { "请输入收到现金", "Ingrese el efectivo" },
                { "本单已收够了", "Esta venta ya esta pagada" },
                { "请输入刷卡金额", "Ingrese el monto de tarjeta" },
                { "刷卡金额不能超过待收 ", "El monto no puede superar lo que falta " },
                { "这笔刷卡已经成功, 确定删除吗?", "Este cobro con tarjeta ya se hizo. Borrar?" },
                { "还没有收到任何付款", "Aun no hay pagos" },
                { "还差 ", "Falta " },
                { ", 请继续收款", ", siga cobrando" },
                { "找零 ", "Cambio " },
                { "单号 ", "Folio " },
                { "关闭 (Esc)", "Cerrar (Esc)" },
                { "实收合计 ", "Cobrado " },
                { " (与营业额差 ", " (diferencia " },
                { ", 本店收款取整到整比索所致)", ", redondeo a peso entero)" },
                { "打印结账单 (F12)", "Imprimir corte (F12)" },
                { "收银员", "Cajero" },
                { "营业额", "Venta" },
                { "手刷 (手工录入)", "Manual (a mano)" },
                { "渠道: ", "Canal: " },
                { "金额: ", "Monto: " },
                { "授权号 / 参考号 (可留空)", "Autorizacion / referencia (opcional)" },
                { "确认手刷", "Confirmar manual" },
                { "未找到刷卡机 (", "No se encontro la terminal (" },
                { "终端未设置", "terminal sin configurar" },
                { "支付桥未启动", "puente de pago apagado" },
                { ") -> 转到手刷", ") -> modo manual" },
                { "ST (Getnet) 刷卡机尚未对接 -> 手刷", "Terminal ST (Getnet) aun no integrada -> manual" },
                { "已手刷入账 (", "Registrado manual (" },
                { "  授权号 ", "  autorizacion " },
                { "按 1 = MT 刷卡机 / 按 2 = ST (Getnet); 也可点上面按钮", "1 = terminal MT / 2 = ST (Getnet); o toque los botones" },
                { "收款窗刷卡: 按 1 = MT 刷卡机 / 按 2 = ST (Getnet) -> 手刷\r\n", "Tarjeta: 1 = terminal MT / 2 = ST (Getnet) -> manual\r\n" },
                { "      刷卡机不在线时 MT 也会自动转手刷; 结账需管理员账号+密码\r\n", "      Si la terminal MT no responde pasa a manual; el cierre pide admin + clave\r\n" },
                { "输现金按回车加入; 已收满后按回车 = 确认收款; 可现金+刷卡混合", "Efectivo + Enter para agregar; al completar, Enter = confirmar; acepta efectivo+tarjeta" },
                { "F12 打印结账单 / F8 收银结账(或双击收银员) / F5 刷新 / Esc 关闭", "F12 corte / F8 cierre de caja (o doble clic) / F5 refrescar / Esc cerrar" },
                { "打印内容为当日总收入汇总", "Imprime el resumen total del dia" },
                { "F12 营业数据 / 结账 (需管理员账号+密码)\r\n", "F12 Datos del dia / Cierre (requiere cuenta y clave de administrador)\r\n" },
                { "F11 刷卡机设置 (需管理员账号+密码)\r\n", "F11 Config. de terminal (requiere cuenta y clave de administrador)\r\n" },
                { "F8  重看上一单 / 重打印\r\n\r\n", "F8  Ver ultimo ticket / reimprimir\r\n\r\n" },
                { "重打印(F8)", "Reimprimir(F8)" },
                { "点击图片可放大", "Clic en la imagen para ampliar" },
                { "（该商品没有图片）", "(Articulo sin imagen)" },
                { "商品图片", "Imagen del articulo" },
                { "滚轮缩放  ·  0 适应窗口  ·  ESC 或点击图片关闭", "Rueda: zoom  ·  0: ajustar  ·  ESC o clic: cerrar" },
                { "适应窗口", "ajustado" },
                { "  (无图片)", "  (sin imagen)" },
                { "放大查看失败: ", "Error al ampliar: " },
                { " - 登录", " - Entrar" },
                { "数量不能为 0 (退货请输入负数, 如 -1)", "Cantidad no puede ser 0 (devolucion: use negativo, ej. -1)" },
                { "退货", "Devolucion" },
                { "退货已取消 (授权未通过)", "Devolucion cancelada (sin autorizacion)" },
                { "该行数量改为退货 ", "Cantidad de la linea a devolucion " },
                { "退货 ALMACEN ", "Devolucion ALMACEN " },
                { "。\r\n数量不能为 0; 要退货请改为负数, 要删除请用 Ctrl+- 键。", ".\r\nCantidad no puede ser 0; para devolucion use negativo, para borrar use Ctrl+-." },
                { "已恢复上次未结账的 ", "Restaurado pendiente: " },
                { " 行商品 (", " lineas (" },
                { "购物车还有 ", "El carrito tiene " },
                { " 行未结账商品 (合计 ", " lineas sin cobrar (total " },
                { ")。\r\n\r\n确定要退出吗?\r\n(购物车已自动保存, 下次进入会自动恢复)", ").\r\n\r\nSalir de todos modos?\r\n(El carrito se guardo y se restaurara al entrar)" },
                { "退出确认", "Confirmar salida" },
                { "已取消退出 (购物车已保留)", "Salida cancelada (carrito conservado)" },
                { "全单打折 (Ctrl+T)", "Desc. total (Ctrl+T)" },
                { "单品打折 (Ctrl+P)", "Desc. linea (Ctrl+P)" },
                { "折扣: 鼠标点一下商品行, 再敲数字 + Ctrl+P -> 该行打折; Ctrl+T -> 全单\r\n", "Desc.: clic en una linea, teclee num + Ctrl+P -> linea; Ctrl+T -> total\r\n" },
                { "折扣快捷键\r\n单品: 选行后 数字 + Ctrl+P\r\n全单: 数字 + Ctrl+T", "Atajos descuento\r\nLinea: fila + num + Ctrl+P\r\nTotal: num + Ctrl+T" },
                { "全单打折", "Descuento total" },
                { "单品打折", "Descuento linea" },
                { "折扣百分比 (0-100):", "Porcentaje (0-100):" },
                { "折扣范围 0-100, 例如 10 = 10%", "Rango 0-100, ej. 10 = 10%" },
                { "打开管理员菜单失败:\r\n", "Error al abrir el menu de administrador:\r\n" },
                { "条码 CodigoBarra", "Codigo de barras CodigoBarra" },
                { "货号 ArticuloID", "Articulo ArticuloID" },
                { "西文名称 NombreES", "Nombre ES NombreES" },
                { "中文名称 NombreCN", "Nombre CN NombreCN" },
                { "进货数量 stock", "Cant. entrada stock" },
                { "进货价 PrecioCoste", "Precio de costo PrecioCoste" },
                { "零售价 PrecioDetalle", "Menudeo PrecioDetalle" },
                { "批发价 PrecioMayor", "Mayoreo PrecioMayor" },
                { "包价 CANT.PAQUETE", "Precio paquete CANT.PAQUETE" },
                { "箱价 CANT.CAJA", "Precio caja CANT.CAJA" },
                { "商品导入 / 改价", "Importar productos / precios" },
                { "文件:", "Archivo:" },
                { "选择 Excel/CSV...", "Elegir Excel/CSV..." },
                { "工作表:", "Hoja:" },
                { "列映射 (选\"不导入\"= 不写该字段):", "Mapeo de columnas (elija \"No importar\" = no escribir el campo):" },
                { "对不上的商品: 新建商品", "Articulos sin coincidencia: crear articulo" },
                { "开始导入", "Iniciar importacion" },
                { "导入商品图片...", "Importar imagenes..." },
                { "表格 (*.xlsx;*.csv)|*.xlsx;*.csv|Excel 2003 (*.xls)|*.xls|所有文件 (*.*)|*.*", "Tabla (*.xlsx;*.csv)|*.xlsx;*.csv|Excel 2003 (*.xls)|*.xls|Todos los archivos (*.*)|*.*" },
                { "读取中...", "Leyendo..." },
                { "Excel 2003 (.xls) 本程序读不了 (本机没装 Excel)。\r\n", "Excel 2003 (.xls) no se puede leer (no hay Excel en esta PC).\r\n" },
                { "请用 WPS 打开后另存为 .xlsx, 再选一次。", "Abra con WPS, guarde como .xlsx y seleccione otra vez." },
                { "xlsx 里没有工作表", "El xlsx no tiene hojas" },
                { "不支持的文件类型: ", "Tipo de archivo no soportado: " },
                { "读取失败: ", "Error al leer: " },
                { "文件是空的", "El archivo esta vacio" },
                { "不导入", "No importar" },
                { "共 ", "Total " },
                { " 行数据, ", " lineas, " },
                { " 列  |  ", " columnas  |   " },
                { "请在\"列映射\"里指定每个字段取哪一列 (没有的字段保持\"不导入\")。", "Indique en \"Mapeo de columnas\" de que columna toma cada campo (los que no use deje \"No importar\")." },
                { "条码", "Codigo de barras" },
                { "货号", "Articulo" },
                { "编码", "Codigo" },
                { "中文", "Chino" },
                { "产品名称1", "Nombre producto 1" },
                { "名称2", "Nombre 2" },
                { "西文", "Espanol" },
                { "产品名称", "Nombre producto" },
                { "总数", "Total" },
                { "进货数", "Cant. entrada" },
                { "原价", "Precio original" },
                { "进货价", "Precio de costo" },
                { "成本", "Costo" },
                { "包价", "Precio paquete" },
                { "整包", "Paquete completo" },
                { "箱价", "Precio caja" },
                { "整箱", "Caja completa" },
                { "没有数据", "Sin datos" },
                { "至少要映射\"条码\"或\"货号\"其中一列, 否则无法定位商品。", "Debe mapear \"Codigo de barras\" o \"Articulo\"; si no, no se ubica el producto." },
                { "未匹配: ", "Sin coincidencia: " },
                { "新建失败 ", "Error al crear " },
                { "完成: 更新 ", "Listo: actualizados " },
                { " 个 (其中 ", " (de ellos " },
                { " 个无变化), 新建 ", " sin cambios), nuevos " },
                { ", 跳过 ", ", omitidos " },
                { ", 审计记录 ", ", auditoria " },
                { " 条\r\n", " registros\r\n" },
                { "部分明细:\r\n", "Detalle parcial:\r\n" },
                { "导入中断: ", "Importacion interrumpida: " },
                { "读原值失败", "Error al leer el valor original" },
                { "没有名称", "Sin nombre" },
                { "管理员登录", "Acceso administrador" },
                { "管理员入口", "Entrada de administrador" },
                { "输入管理员账号 + 密码", "Ingrese cuenta y contrasena de administrador" },
                { "账号:", "Cuenta:" },
                { "进入管理员", "Entrar como admin" },
                { "需要授权", "Requiere autorizacion" },
                { "授权: ", "Autorizacion: " },
                { "此操作需要授权: 请输入有权限的账号 + 密码", "Esta accion requiere autorizacion: ingrese cuenta y contrasena con permiso" },
                { "授权账号:", "Cuenta autorizada:" },
                { "授    权", "AUTORIZAR" },
                { "请输入管理员账号", "Ingrese la cuenta de administrador" },
                { "请输入授权账号", "Ingrese la cuenta autorizada" },
                { "账号或密码错误, 或该账号不是管理员", "Cuenta o contrasena incorrecta, o la cuenta no es administrador" },
                { "账号或密码错误, 或该账号没有此权限", "Cuenta o contrasena incorrecta, o la cuenta no tiene este permiso" },
                { "系统设置 - ", "Configuracion - " },
                { "★ 系统设置: ", "★ Configuracion: " },
                { "改价 / 名称编辑 (F7)", "Precios / editar nombre (F7)" },
                { "商品导入 (Excel / PDF)", "Importar productos (Excel / PDF)" },
                { "导入商品图片", "Importar imagenes" },
                { "员工管理", "Gestion de empleados" },
                { "查看审计记录 (改价/打折/退货)", "Ver auditoria (precio/descuento/devolucion)" },
                { "设置打印机", "Configurar impresora" },
                { "收银台 / 钱箱设置 (F3)", "Caja / cajon (F3)" },
                { "刷卡设置 / 授权", "Config. tarjeta / autorizacion" },
                { "收银设置 (语音/授权/语言)", "Config. caja (voz/autorizacion/idioma)" },
                { "改店铺信息 (店名/地址)", "Datos de la tienda (nombre/direccion)" },
                { "设置店标 / 软件名称", "Logo / nombre del programa" },
                { "设置服务器地址", "Configurar servidor" },
                { "连接服务器 (分机连主机)", "Conectar servidor (sucursal al host)" },
                { "数据库备份 / 恢复", "Respaldo / restaurar base de datos" },
                { "分店数据 (分店面板)", "Panel de sucursales" },
                { "实时数据 (分时/收银员)", "Datos en vivo (hora/cajero)" },
                { "销售数据 (当日小票流)", "Ventas (tickets del dia)" },
                { "今日营业数据 / 收银结账", "Datos del dia / cierre de caja" },
                { "SELECT '改价', pl.ArticuloID, pl.Campo, pl.ValorAntes, pl.ValorDespues, ", "SELECT 'Cambio de precio', pl.ArticuloID, pl.Campo, pl.ValorAntes, pl.ValorDespues, " },
                { "'迁移自 hiperpos_precio_log', pl.FechaHora ", "'migrado de hiperpos_precio_log', pl.FechaHora " },
                { "建立本程序数据表失败:\r\n", "Error al crear las tablas del programa:\r\n" },
                { "进货价 PRECIO COSTE", "Precio de costo PRECIO COSTE" },
                { "零售价 PRECIO MENUDEO", "Menudeo PRECIO MENUDEO" },
                { "批发价 PRECIO MAYOR", "Mayoreo PRECIO MAYOR" },
                { "包价 CANT. PAQUETE", "Precio paquete CANT. PAQUETE" },
                { "箱价 CANT. CAJA", "Precio caja CANT. CAJA" },
                { "销售规则", "Regla de venta" },
                { "西语名称 NOMBRE ES", "Nombre ES NOMBRE ES" },
                { "中文名称 NOMBRE CN", "Nombre CN NOMBRE CN" },
                { "改价", "Cambio de precio" },
                { "输入 货号 / 条码 / 名称:", "Ingrese articulo / codigo / nombre:" },
                { "查找", "Buscar" },
                { "0 不使用", "0 No usar" },
                { "1 整包销售", "1 Venta por paquete" },
                { "2 整箱销售", "2 Venta por caja" },
                { "保存 (含审计)", "Guardar (con auditoria)" },
                { "找不到该商品", "Articulo no encontrado" },
                { "原: ", "Antes: " },
                { "请先查找商品", "Primero busque el articulo" },
                { "读取原值失败", "Error al leer el valor original" },
                { ", 记录 ", ", registros " },
                { " 项变更", " cambios" },
                { "保存失败 (已回滚): ", "Error al guardar (revertido): " },
                { "PDA 使用", "Uso en PDA" },
                { "按批发价开单", "Vender a mayoreo" },
                { "打折", "Descuento" },
                { "退货退款", "Devolucion" },
                { "改价 / 产品编辑", "Precios / editar articulo" },
                { "单据记录 F4", "Tickets F4" },
                { "刷卡机 F11", "Terminal F11" },
                { "今日数据 F12", "Datos del dia F12" },
                { "管理员模式", "Modo administrador" },
                { "备份 / 恢复", "Respaldo / restaurar" },
                { "清空", "Vaciar" },
                { "开启批发价", "Activar mayoreo" },
                { "改员工", "Cambiar empleado" },
                { "手持机 / 手机查价", "PDA / consulta movil" },
                { "批发价开单", "Venta a mayoreo" },
                { "给顾客打折", "Descuento al cliente" },
                { "免密码改数量", "Cambiar cantidad sin clave" },
                { "删除某一行", "Borrar una linea" },
                { "一键清空整单", "Vaciar toda la venta" },
                { "F7 改价 / 改名称", "F7 Cambiar precio / nombre" },
                { "F4 单据 / 重打印", "F4 Ticket / Reimprimir" },
                { "F11 刷卡机设置", "F11 Config. de terminal" },
                { "F12 当天营业", "F12 Venta del dia" },
                { "结账 / 交班", "Cierre / Cambio de turno" },
                { "★ 等于全部放开", "* = todo permitido" },
                { "整库备份 / 恢复", "Respaldo / Restaurar toda la base" },
                { "点左边员工 → 点右边方格开关权限。存在本程序自己的表, 不影响其它系统。", "Clic en el empleado (izq.) -> clic en los cuadros (der.) para activar o quitar permisos. Se guarda en tabla propia, no toca datos de otros sistemas." },
                { "姓名", "Nombre" },
                { "已开权限", "Permisos activos" },
                { "全部允许", "Permitir todo" },
                { "全部禁止", "Bloquear todo" },
                { "保存权限", "Guardar permisos" },
                { " 名员工 (未配置过的按角色给默认值)", " empleados (los no configurados usan el valor por rol)" },
                { "  — 您是主管理员: 恒有全部权限, 且可给任何员工开任何权限", "  - Usted es administrador principal: siempre tiene todos los permisos y puede dar cualquier permiso a cualquier empleado" },
                { "  — 「数据库备份」仅主管理员可改", "  - [Respaldo de base de datos] solo lo cambia el admin principal" },
                { "已改 ID ", "ID cambiado " },
                { " 的账号: ", " de la cuenta: " },
                { "当前员工:  ", "Empleado actual:  " },
                { " · 已开 ", " - Activos " },
                { " 项)", " permisos)" },
                { "    ★ 主管理员 — 恒有全部权限 (无需配置)", "    * Administrador principal - siempre todos los permisos (no requiere configuracion)" },
                { "    ★ 尚未配置, 显示的是按角色给的默认值", "    * Aun sin configurar, muestra el valor por rol" },
                { "PermForm.SaveAll (dry-run, 未写库): ", "PermForm.SaveAll (dry-run, sin escribir): " },
                { " 名员工", " empleados" },
                { "演练模式: 未写库 (", "Modo simulacion: sin escribir (" },
                { " 名员工)", " empleados)" },
                { " 名员工的权限", " permisos de empleados" },
                { "全部", "Todo" },
                { "审计记录", "Auditoria" },
                { "审计记录 (改价 / 打折 / 退货 / 授权)", "Auditoria (precio / descuento / devolucion / autorizacion)" },
                { "货号 / 单号 / 姓名 (可空)", "Codigo / Folio / Nombre (opcional)" },
                { "查询", "Consultar" },
                { "时间", "Hora" },
                { "类型", "Tipo" },
                { "单号", "Folio" },
                { "内容", "Detalle" },
                { "原值", "Antes" },
                { "新值", "Despues" },
                { "授权管理员", "Admin que autoriza" },
                { "来源", "Origen" },
                { " 条 (最多 300)", " registros (max. 300)" },
                { "   —— 一张审计表 (hiperpos_audit): 改价 / 打折 / 退货 / 改数量 / 删除行 / 清空, ", "   - una tabla de auditoria (hiperpos_audit): precio / descuento / devolucion / cantidad / borrar linea / vaciar, " },
                { "授权管理员与操作收银员同列。", "El admin que autoriza y el cajero van en la misma fila. " },
                { "设置小票打印机", "Configurar impresora de tickets" },
                { "小票打印机 设置", "Impresora de tickets - Config" },
                { "★ 零售 / 批发 可以各选一台; 不选就跟「通用」走。", "* Menudeo / Mayoreo pueden tener una cada uno; si no se elige, usa la General." },
                { "通用小票机 (没单独指定时用):", "Impresora general (si no se especifica otra):" },
                { "零售小票机 (可选):", "Impresora menudeo (opcional):" },
                { "批发小票机 (可选):", "Impresora mayoreo (opcional):" },
                { "自动识别小票机 (优先名称含 XP / POS / 热敏 的打印机)", "Detectar impresora (prefiere nombres con XP / POS / termica)" },
                { "收款后自动打印销售小票", "Imprimir ticket al cobrar" },
                { "刷新列表", "Actualizar lista" },
                { "保存设置", "Guardar config" },
                { "打印机诊断:", "Diagnostico de impresora:" },
                { "测试", "Probar" },
                { " 台打印机", " impresoras" },
                { "跟通用", "Usar general" },
                { "读取打印机夷表失败: ", "Error al leer la lista de impresoras: " },
                { "热敏", "Termica" },
                { "已保存到 FenlaLor.ini", "Guardado en FenlaLor.ini" },
                { "DORNETRA 打印机测试", "DORNETRA prueba de impresora" },
                { "已发 RAW 测试到: ", "RAW de prueba enviado a: " },
                { "\n(和真实小票同一通道)", "\n(mismo canal que el ticket real)" },
                { "测试失败: 打印机=[", "Fallo la prueba: impresora=[" },
                { "(空)", "(vacio)" },
                { "测试失败: ", "Fallo la prueba: " },
                { "改店铺信息", "Editar datos de la tienda" },
                { "店铺信息 (印在小票抬头; 与 PDA 共用)", "Datos de la tienda (en el encabezado del ticket; compartido con PDA)" },
                { "小票文案 (只印在本程序的小票上)", "Texto del ticket (solo en los tickets de este programa)" },
                { "小票走 GBK, 西语重音打不出来 -> 存的时候会自动折叠成不带重音 (a e i o u)。", "El ticket usa GBK, no imprime acentos -> al guardar se quitan los acentos (a e i o u)." },
                { "保存", "Guardar" },
                { "预览小票抬头", "Ver encabezado del ticket" },
                { "读取店铺信息失败: ", "Error al leer los datos de la tienda: " },
                { "读取小票文案失败: ", "Error al leer el texto del ticket: " },
                { "改完点「保存」。小票抬头会立即生效。", "Al terminar, clic en [Guardar]. El encabezado se aplica al instante." },
                { "已保存。\r\n店铺信息 -> hipospda id=0\r\n小票文案 -> FenlaLor.ini", "Guardado.\r\nDatos de tienda -> hipospda id=0\r\nTexto de ticket -> FenlaLor.ini" },
                { "保存失败: ", "Error al guardar: " },
                { "预览失败: ", "Error al previsualizar: " },
                { "只写本程序自己的 FenlaLor.ini。", "Solo escribe el FenlaLor.ini de este programa," },
                { "连接串 conn (优先):", "Cadena conn (prioridad):" },
                { "或 DSN 名 dsn:", "o nombre DSN dsn:" },
                { "测试连接", "Probar conexion" },
                { "清空 (恢复默认 Dsn=conn)", "Vaciar (volver a Dsn=conn)" },
                { "已清空, 保存后恢复默认", "Vaciado, al guardar vuelve al valor por defecto" },
                { "当前生效连接: ", "Conexion activa: " },
                { "\r\n配置文件: ", "\r\nArchivo config: " },
                { "连接成功, articulo 行数 = ", "Conexion OK, filas de articulo = " },
                { "连接失败: ", "Error de conexion: " },
                { "已保存。当前生效连接: ", "Guardado. Conexion activa: " },
                { "\r\n(如需重启生效, 关闭程序重新打开)", "\r\n(si hace falta, cierre y abra el programa)" },
                { "— 软件名称 —", "- Nombre del programa -" },
                { "窗口标题显示为「名称 + POS」(“收银”固定为 POS); 小票/单据抬头不受影响。", "El titulo de la ventana muestra [Nombre + POS] (\"Caja\" siempre es POS); no afecta el encabezado del ticket." },
                { "— 店标 (左上角 / 登录窗) —", "- Logo (arriba-izq. / acceso) -" },
                { "预览 (实际显示会自动缩到约 44x44)", "Vista previa (se muestra a unos 44x44)" },
                { "选择图片… (PNG / JPG)", "Elegir imagen... (PNG / JPG)" },
                { "恢复内置 LOGO", "Restaurar LOGO interno" },
                { "当前: 内置 LOGO (编译进程序)", "Actual: LOGO interno (incluido en el programa)" },
                { "当前: 自定义图 ", "Actual: imagen propia " },
                { "\r\n尺寸: ", "\r\nTamano: " },
                { "读图失败: ", "Error al leer la imagen: " },
                { "选择店标图片", "Elegir imagen de logo" },
                { "图片 (*.png;*.jpg;*.jpeg;*.bmp;*.gif)|*.png;*.jpg;*.jpeg;*.bmp;*.gif", "Imagen (*.png;*.jpg;*.jpeg;*.bmp;*.gif)|*.png;*.jpg;*.jpeg;*.bmp;*.gif" },
                { "已选用自定义店标: ", "Logo propio elegido: " },
                { "\r\n点【保存】后重启程序即可看到 (主窗/登录窗)。", "\r\nClic en [Guardar] y reinicie el programa para verlo (ventana/acceso)." },
                { "选图失败: ", "Error al elegir la imagen: " },
                { "已恢复内置 LOGO。", "LOGO interno restaurado." },
                { "恢复失败: ", "Error al restaurar: " },
                { "软件名称不能为空 (留空会回落默认 DORNETRA)。", "El nombre no puede estar vacio (si se deja vacio vuelve a DORNETRA)." },
                { "已保存: 名称=[", "Guardado: nombre=[" },
                { "]  标题=[", "]  titulo=[" },
                { "\r\n★ 重启程序后窗口标题生效 (已开着的窗口不会变)。", "\r\n* El titulo se aplica al reiniciar el programa (las ventanas abiertas no cambian)." },
                { "AuditLog.Save (dry-run, 未写库): ", "AuditLog.Save (dry-run, sin escribir): " },
                { "CajeroNombre, Fuente, FechaHora) VALUES ('改价','',?,?,?,?,'',?,?,'','',?,NOW())", "CajeroNombre, Fuente, FechaHora) VALUES ('Cambio precio','',?,?,?,?,'',?,?,'','',?,NOW())" },
                { "数据库备份 / 恢复  (仅主管理员)", "Respaldo / Restaurar base de datos  (solo admin principal)" },
                { "立即备份", "Respaldar ahora" },
                { "从备份恢复…", "Restaurar desde respaldo..." },
                { "打开备份目录", "Abrir carpeta de respaldos" },
                { "数据库: ", "Base de datos: " },
                { "   字符集: ", "   Charset: " },
                { "数据库: 读不到 conn= 里的 Server/Database/User (请先到「设置服务器地址」填连接串)", "Base de datos: no se puede leer Server/Database/User del conn= (llene la cadena en [Config. servidor])" },
                { "\r\n备份目录: ", "\r\nCarpeta de respaldos: " },
                { "★ 未找到 (备份不可用)", "* No encontrado (respaldo no disponible)" },
                { "\r\nmysql 客户端: ", "\r\ncliente mysql: " },
                { "★ 未找到 (恢复不可用)", "* No encontrado (restaurar no disponible)" },
                { "\r\n当前库: ", "\r\nBase actual: " },
                { " 张表 / ", " tablas / " },
                { "\r\n读表信息失败: ", "\r\nError al leer las tablas: " },
                { "备份文件放在上面的「备份目录」里 (.sql)", "Los respaldos se guardan en la carpeta de arriba (.sql)" },
                { "打不开目录: ", "No se puede abrir la carpeta: " },
                { "连接串里缺 Server / Database / User, 无法备份。\r\n请先到「设置服务器地址」填写。", "Falta Server / Database / User en la cadena, no se puede respaldar.\r\nPrimero llenelo en [Config. servidor]." },
                { "备份", "Respaldo" },
                { "找不到 mysqldump.exe。\r\n可在 FenlaLor.ini 里加一行: mysqldump=<完整路径>", "No se encontro mysqldump.exe.\r\nPuede agregar una linea en FenlaLor.ini: mysqldump=<ruta completa>" },
                { "建不了备份目录: ", "No se puede crear la carpeta de respaldo: " },
                { "即将备份整个数据库:\r\n", "Se respaldara toda la base de datos:\r\n" },
                { "\r\n\r\n保存到:\r\n", "\r\n\r\nGuardar en:\r\n" },
                { "\r\n\r\n(不锁表, 收银不受影响) 现在开始吗?", "\r\n\r\n(sin bloquear tablas, la caja sigue normal) Empezar ahora?" },
                { "确认备份", "Confirmar respaldo" },
                { "正在备份… 大库可能要几分钟, 请勿关闭窗口", "Respaldando... base grande puede tardar minutos, no cierre la ventana" },
                { "开始备份 -> ", "Iniciando respaldo -> " },
                { "按 ", "Con " },
                { " 带 --routines/--events 失败 (exit=", " --routines/--events fallo (exit=" },
                { "), 改用基本参数重试…", "), reintentando con parametros basicos..." },
                { " 仍失败, 回落 gb2312 再试一次…", " aun falla, reintentando con gb2312..." },
                { "✔ 备份完成: ", "✔ Respaldo completado: " },
                { "   自检: 内含 ", "   Auto-chequeo: contiene " },
                { " 张表 / 正常收尾=", " tablas / cierre normal=" },
                { "✘ 备份失败 (exit=", "✘ Respaldo fallo (exit=" },
                { "连接串里缺 Server / Database / User, 无法恢复。", "Falta Server / Database / User en la cadena de conexion, no se puede restaurar." },
                { "恢复", "Restaurar" },
                { "找不到 mysql.exe。\r\n可在 FenlaLor.ini 里加一行: mysql=<完整路径>", "No se encontro mysql.exe.\r\nPuede agregar una linea en FenlaLor.ini: mysql=<ruta completa>" },
                { "只有主管理员(", "Solo el administrador principal (" },
                { "), 或已获「数据库备份 / 恢复」权限的员工, 可以恢复数据库。", "), o un empleado con permiso [Respaldo / Restaurar base de datos], puede restaurar la base de datos." },
                { "选择备份文件 (.sql)", "Elegir archivo de respaldo (.sql)" },
                { "SQL 备份 (*.sql)|*.sql|所有文件 (*.*)|*.*", "Respaldo SQL (*.sql)|*.sql|Todos los archivos (*.*)|*.*" },
                { "★ 恢复会【覆盖】当前数据库的全部数据:\r\n", "★ Restaurar [SOBRESCRIBE] todos los datos actuales:\r\n" },
                { "\r\n\r\n来源: ", "\r\n\r\nOrigen: " },
                { "\r\n\r\n· 请先确认其它收银台已退出收银程序\r\n· 程序会先自动备份当前数据, 再开始恢复", "\r\n\r\n· Confirme que las otras cajas salieron del programa\r\n· El programa respalda primero los datos actuales y luego restaura" },
                { "\r\n\r\n确定继续吗?", "\r\n\r\nContinuar?" },
                { "确认恢复", "Confirmar restauracion" },
                { "这是不可逆操作。请输入 YES 确认恢复:", "Esta accion no se puede deshacer. Escriba YES para confirmar:" },
                { "已取消恢复 (未输入 YES)", "Restauracion cancelada (no se escribio YES)" },
                { "正在恢复… 请勿关闭窗口", "Restaurando... no cierre la ventana" },
                { "开始恢复 <- ", "Iniciando restauracion <- " },
                { "✘ 恢复前自动备份失败, 已中止: ", "✘ Fallo el respaldo previo, cancelado: " },
                { "已自动备份当前数据 -> ", "Datos actuales respaldados -> " },
                { "✔ 恢复完成。请关闭并重新打开收银程序。", "✔ Restauracion completa. Cierre y vuelva a abrir el programa de caja." },
                { "   (恢复前数据已备份: ", "   (los datos previos se respaldaron: " },
                { "✘ 恢复失败 (exit=", "✘ Restauracion fallo (exit=" },
                { "确认", "Confirmar" },
                { "取消", "Cancelar" },
                { " 凭证照片 (", " Comprobantes (" },
                { " 张)", " pza)" },
                { "← 上一张", "← Anterior" },
                { "下一张 →", "Siguiente →" },
                { "关闭", "Cerrar" },
                { "没有照片", "Sin fotos" },
                { "读取失败(", "Error al leer (" },
                { "第 ", "Foto " },
                { " 张    ", " de    " },
                { "    (← → 翻页, ESC 关闭)", "    (← → cambiar, ESC cerrar)" },
                { "图片解码失败: ", "Error al decodificar imagen: " },
                { " 结算单", " Corte" },
                { "← 返回", "← Volver" },
                { "    系统营收：", "    Venta sistema:" },
                { "提前收款（当日提前收的现金）", "Cobro anticipado (efectivo adelantado del dia)" },
                { "提前收款 ", "Cobro anticipado" },
                { "现金面额清点（张数自动算金额，金额可手动改）", "Conteo de billetes (la cantidad calcula el monto, el monto se puede editar)" },
                { "张数", "Piezas" },
                { "现金总额", "Efectivo total" },
                { "底钱(-)", "Fondo(-)" },
                { "现金实收", "Efectivo cobrado" },
                { "MT刷卡(+)", "Tarjeta MT(+)" },
                { "今日 ", "Hoy" },
                { "ST刷卡(+)", "Tarjeta ST(+)" },
                { "优惠券 / 退款", "Cupon / Reembolso" },
                { "优惠券", "Cupon" },
                { "退款", "Reembolso" },
                { "备注+凭证（照片最多5张）", "Nota + comprobantes (max. 5 fotos)" },
                { "系统营收数据：", "Datos de venta del sistema:" },
                { "现金 ", "Efectivo" },
                { "刷卡 ", "Tarjeta" },
                { "保存结算", "Guardar corte" },
                { "结帐合计：", "Total del corte:" },
                { "系统营收：", "Venta sistema:" },
                { "营收差额：", "Diferencia:" },
                { "营收差额：+", "Diferencia:+" },
                { "加载已有结算失败: ", "Error al cargar el corte existente: " },
                { "CierreForm.Save (dry-run, 未写库): empleado=", "CierreForm.Save (dry-run, sin guardar): empleado=" },
                { "删除", "Eliminar" },
                { "已移除该照片引用, 点「保存结算」后生效。", "Referencia de foto quitada, se aplica al pulsar [Guardar corte]." },
                { "手机上传", "Subir del celular" },
                { "照片请用手机/PDA 打开结算单页面拍照上传；\n上传后在此查看。\n\n(本程序只读查看, 不提供上传)", "Abra la pagina del corte en el celular/PDA para tomar y subir la foto;\naqui se vera despues de subir.\n\n(Este programa solo muestra, no sube)" },
                { "该格没有照片。", "Esta celda no tiene foto." },
                { "保存成功！", "Guardado!" },
                { " 个类别", " categorias" },
                { "(顶级)", "(raiz)" },
                { "上级", "Superior" },
                { "不能移到自己或下级类别下", "No se puede mover dentro de si misma o de una subcategoria" },
                { "中文名", "Nombre CN" },
                { "西文名", "Nombre ES" },
                { "类别管理", "Categorias" },
                { "新增子类", "Nueva subcategoria" },
                { "请先选择类别", "Seleccione una categoria" },
                { "请填写名称", "Escriba el nombre" },
                { "确认删除类别 ", "Eliminar la categoria " },
                { "该类别下还有子类, 请先移走或删除子类", "La categoria tiene subcategorias; muevalas o eliminelas primero" },
                { "确认删除 ", "Eliminar " },
                { "已新增 ", "Agregado " },
                { "新增失败: ", "Error al agregar: " },
                { "代金券管理", "Cupones" },
                { "面额", "Importe" },
                { "最低消费", "Compra minima" },
                { "有效期至", "Vence" },
                { "状态", "Estado" },
                { "使用时间", "Usado el" },
                { "发券", "Emitir" },
                { "已发券 ", "Emitidos " },
                { "发券失败: ", "Error al emitir: " },
                { "请填写面额", "Escriba el importe" },
                { "作废", "Anular" },
                { "确认作废代金券 ", "Anular el cupon " },
                { "作废失败: ", "Error al anular: " },
                { "收银结账 - ", "Cierre de caja - " },
                { "收银结账  CIERRE DE CAJA", "Cierre de caja  CIERRE DE CAJA" },
                { "退出 (Esc)", "Salir (Esc)" },
                { "收银台", "Caja" },
                { "系统营收", "Venta sistema" },
                { "实收营收", "Venta cobrada" },
                { "营收差额", "Diferencia" },
                { "保存记录", "Guardar registro" },
                { "    实收合计：", "    Cobrado total:" },
                { "（现金：", "(Efectivo: " },
                { "，刷卡：", ", Tarjeta: " },
                { "MT刷卡：", "Tarjeta MT:" },
                { "    ST刷卡：", "    Tarjeta ST:" },
                { "现金实收：", "Efectivo cobrado:" },
                { "    退款合计：", "    Reembolso total:" },
                { "加载失败: ", "Error al cargar: " },
                { "DORNETRA 营业结账单", "DORNETRA Corte del dia" },
                { "(未设置) -> 自动挑热敏机 / 系统默认", "(sin configurar) -> elige termica / predeterminada del sistema" },
                { "  [通用]", "  [General]" },
                { "  ★ 系统里没有这台! (会用系统默认/报错)", "  ★ No existe en el sistema! (usara la predeterminada o dara error)" },
                { "小票机 (零售): ", "Impresora de tickets (menudeo): " },
                { "小票机 (批发): ", "Impresora de tickets (mayoreo): " },
                { "钱箱打印机:    ", "Impresora del cajon: " },
                { "系统打印机: ", "Impresora del sistema: " },
                { " 台", " pza(s)" },
                { "DORNETRA 开钱箱", "DORNETRA Abrir cajon" },
                { "未找到打印机: 磁盘上没配置, 系统也无默认打印机。请到 管理员 → 收银台/钱箱 设置里选一台。", "Impresora no encontrada: no hay ninguna configurada ni predeterminada. Vaya a Administrador -> Caja/Cajon y elija una." },
                { "无法打开打印机 [", "No se puede abrir la impresora [" },
                { "(系统默认)", "(predeterminada)" },
                { "]，错误码 ", "], codigo de error " },
                { "StartDocPrinter 失败: ", "StartDocPrinter fallo: " },
                { "StartPagePrinter 失败: ", "StartPagePrinter fallo: " },
                { "WritePrinter 失败: ", "WritePrinter fallo: " },
                { "打印机=[", "Impresora=[" },
                { "未找到打印机: 磁盘上没配置, 系统也无默认打印机。", "Impresora no encontrada: no hay ninguna configurada ni predeterminada." },
                { "打不开 [", "No se puede abrir [" },
                { "打印机可用: ", "Impresora disponible: " },
                { "\r\n(注意: 这个名字不在系统列表里, 但句柄能打开)", "\r\n(Nota: este nombre no esta en la lista del sistema, pero el handle abre)" },
                { "\r\n(已在系统打印机列表中)", "\r\n(ya esta en la lista de impresoras del sistema)" },
                { "收银台 / 钱箱 设置", "Caja / Cajon - Configuracion" },
                { "收银台 / 钱箱 (CAJÓN) 设置", "Caja / Cajon (CAJON) - Configuracion" },
                { "钱箱打印机 (一般就是小票机):", "Impresora del cajon (normalmente la de tickets):" },
                { "钱箱脉冲只能发给**小票机**; 发给激光/虚拟机会打出乱码且钱箱不弹。", "El pulso del cajon solo va a la **impresora de tickets**; en laser/virtual imprime basura y el cajon no abre." },
                { "脉冲针脚 m (0 或 1):", "Pin de pulso m (0 o 1):" },
                { "不确定就用 0；若钱箱不弹, 试 1 (照标准 ESC/POS 指令)", "Si no esta seguro use 0; si el cajon no abre, pruebe 1 (segun comando ESC/POS estandar)" },
                { "t1 通电时间 (1-255):", "t1 tiempo encendido (1-255):" },
                { "t2 断电时间 (1-255):", "t2 tiempo apagado (1-255):" },
                { "默认 t1=25 t2=250  (单位 x2ms)", "Por defecto t1=25 t2=250  (unidad x2ms)" },
                { "警告声音文件 (删除/清空用):", "Archivo de sonido de aviso (al borrar/vaciar):" },
                { "选择", "Elegir" },
                { "提示声音文件 (开钱箱用):", "Archivo de sonido de aviso (al abrir cajon):" },
                { "留空 = 用程序目录的 sound_warn.wav / sound_note.wav (推荐, 不依赖系统)。也可另选文件。", "Vacio = usa sound_warn.wav / sound_note.wav de la carpeta del programa (recomendado, no depende del sistema). O elija otro archivo." },
                { "测试开钱箱 (会真的弹一次)", "Probar abrir cajon (se abrira de verdad)" },
                { "检查打印机 (不弹)", "Revisar impresora (sin aviso)" },
                { "收款过账后自动开钱箱", "Abrir cajon al cobrar" },
                { "读取打印机失败: ", "Error al leer impresora: " },
                { "声音 (*.mp3;*.wav)|*.mp3;*.wav|所有文件 (*.*)|*.*", "Sonido (*.mp3;*.wav)|*.mp3;*.wav|Todos (*.*)|*.*" },
                { "已保存。钱箱指令: ", "Guardado. Comando cajon: " },
                { "\n实际用: ", "\nUsado: " },
                { "已发送开钱箱指令 (", "Comando para abrir cajon enviado (" },
                { ")\n实际用: ", ")\nUsado: " },
                { "失败: ", "Fallo: " },
                { "改员工账号", "Cambiar cuenta de empleado" },
                { "改员工账号  (ID ", "Cambiar cuenta de empleado  (ID " },
                { "★ 改的是同一套账号: 影响 POS 登入和 PDA 查价登入。", "★ Solo cambia la misma cuenta: afecta el acceso al POS y al PDA." },
                { "当前账号:", "Cuenta actual:" },
                { "新账号:", "Cuenta nueva:" },
                { "新密码:", "Contrasena nueva:" },
                { "再输一次:", "Repita:" },
                { "留空 = 不改密码", "Vacio = no cambiar contrasena" },
                { "账号不能为空", "La cuenta no puede estar vacia" },
                { "账号最长 18 个字", "Cuenta: maximo 18 caracteres" },
                { "两次输的密码不一样", "Las contrasenas no coinciden" },
                { "密码至少 3 位", "Contrasena: minimo 3" },
                { "没有任何修改", "Sin cambios" },
                { "这个账号已经有人用了", "Esta cuenta ya esta en uso" },
                { "EmpEditForm.Save (dry-run, 未写库): ID ", "EmpEditForm.Save (dry-run, sin escribir): ID " },
                { " (密码也改)", " (tambien cambia contrasena)" },
                { " (改了密码)", " (cambio de contrasena)" },
                { "图片尺寸为 0", "Imagen de tamano 0" },
                { "商品不存在: ", "Articulo no existe: " },
                { "取新图片编号失败", "Error al obtener nuevo numero de imagen" },
                { "图片 / 文件夹 / 压缩包 / 表格 / PDF:", "Imagen / Carpeta / ZIP / Tabla / PDF:" },
                { "选择图片/压缩包...", "Elegir imagen/ZIP..." },
                { "选择文件夹...", "Elegir carpeta..." },
                { "选择表格/PDF...", "Elegir tabla/PDF..." },
                { "预览 (只匹配, 不写数据库)", "Previsualizar (solo cotejar, sin escribir)" },
                { "导入后把成功的图片移到「已导入」子文件夹 (默认不动原图)", "Mover las imagenes importadas a la subcarpeta [Importadas] (no mueve las originales)" },
                { "开始 (预览 / 导入)", "Iniciar (previsualizar / importar)" },
                { "清空列表", "Vaciar lista" },
                { "文件名", "Archivo" },
                { "匹配到", "Coincide" },
                { "商品编号", "Codigo de art." },
                { "商品名", "Nombre art." },
                { "动作", "Accion" },
                { "尺寸", "Tamano" },
                { "图片显示开关: 已开 (PDA 会显示图片)", "Mostrar imagenes: activado (el PDA las muestra)" },
                { "图片显示开关: 关 (hipospda.Photo=0) -> 图进库也不显示。", "Mostrar imagenes: NO (hipospda.Photo=0) -> aunque este en la base no se muestra." },
                { "请到 系统设置→其他设置→查询显示产品图片 勾上并保存", "Vaya a Configuracion -> Otras -> Mostrar imagenes en consulta, marque y guarde" },
                { "图片显示开关: 读不到 hipospda.Photo", "Mostrar imagenes: no se lee hipospda.Photo" },
                { "全部支持|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.webp;*.tif;*.tiff;*.zip;*.rar;*.7z;*.xls;*.xlsx;*.xlsm;*.pdf", "Todo|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.webp;*.tif;*.tiff;*.zip;*.rar;*.7z;*.xls;*.xlsx;*.xlsm;*.pdf" },
                { "|图片|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.webp;*.tif;*.tiff", "|Imagenes|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.webp;*.tif;*.tiff" },
                { "|压缩包|*.zip;*.rar;*.7z", "|ZIP|*.zip;*.rar;*.7z" },
                { "|表格|*.xls;*.xlsx;*.xlsm", "|Tablas|*.xls;*.xlsx;*.xlsm" },
                { "|所有文件 (*.*)|*.*", "|Todos (*.*)|*.*" },
                { "表格和 PDF|*.xls;*.xlsx;*.xlsm;*.pdf", "Tablas y PDF|*.xls;*.xlsx;*.xlsm;*.pdf" },
                { "选择放商品照片的文件夹 (会连同子文件夹一起找)", "Elija la carpeta de fotos de articulos (busca tambien subcarpetas)" },
                { "加入失败: ", "Error al agregar: " },
                { "图片提取.exe", "图片提取.exe" },
                { "本机没装「图片提取」工具, 读不了表格/PDF/压缩包。\r\n", "No esta instalada la herramienta de extraer imagenes; no se puede leer tabla/PDF/ZIP.\r\n" },
                { "请把 图片提取.exe 放到本程序同一个文件夹, 或改用导出的图片文件。", "Copie 图片提取.exe a la carpeta del programa o use imagenes ya exportadas." },
                { "建临时目录失败: ", "Error al crear carpeta temporal: " },
                { "正在从 ", "Extrayendo de " },
                { " 提取内嵌图片… (首次启动工具较慢, 请稍等)", " imagenes embebidas... (la primera vez tarda, espere)" },
                { "_提取日志.txt", "_log_extraccion.txt" },
                { "提取超时 (15 分钟), 已中止。", "La extraccion paso 15 min, cancelada." },
                { "调用提取工具失败: ", "Error al llamar a la herramienta: " },
                { ": 没提取到图片。\r\n", ": no se extrajeron imagenes.\r\n" },
                { "(PDF 常见: 带条码的没图, 带图的没条码 —— 建议改用 Excel)\r\n", "(En PDF pasa seguido: con codigo no hay imagen, con imagen no hay codigo -- mejor use Excel)\r\n" },
                { ": 提取到 ", ": extraidas " },
                { " 张图 (按条码/编号命名), 已加入列表。", " imagenes (nombradas por codigo), agregadas a la lista." },
                { "解压失败: ", "Error al descomprimir: " },
                { "先选图片 (或文件夹 / 压缩包 / Excel / PDF)", "Elija una imagen (o carpeta / ZIP / Excel / PDF)" },
                { "读取数据库索引…", "Leyendo indice de la base de datos..." },
                { "读数据库失败: ", "Error al leer la base de datos: " },
                { "索引: ", "Indice: " },
                { " 个条码, ", " codigos de barra, " },
                { " 个商品编号; 待处理 ", " codigos de art.; pendientes " },
                { " 张", " img" },
                { "未匹配", "Sin coincidencia" },
                { "图片打不开", "No se puede abrir la imagen" },
                { "将导入 (预览)", "Se importara (previsualizar)" },
                { "无变化 (图已最新)", "Sin cambios (imagen al dia)" },
                { "写库失败", "Error al escribir la base de datos" },
                { "替换原图", "Reemplazar imagen" },
                { "新增", "Nuevo" },
                { "图片导入日志", "Log de importacion de imagenes" },
                { "DORNETRA 商品图片导入报告", "DORNETRA Reporte de importacion de imagenes" },
                { "时间: ", "Hora: " },
                { "模式: ", "Modo: " },
                { "预览 (未改动)", "Previsualizacion (sin cambios)" },
                { "实际导入", "Importacion real" },
                { "处理 ", "Procesadas " },
                { "  预览通过: ", "  ok en previa: " },
                { "  新增: ", "  nuevas: " },
                { "   替换原图: ", "   reemplazar: " },
                { "   无变化: ", "   sin cambios: " },
                { "  未匹配: ", "  sin coincidencia: " },
                { "   出错: ", "   con error: " },
                { "--- 明细 ---", "--- Detalle ---" },
                { "--- 未匹配 (把文件名改成正确条码后可重跑) ---", "--- Sin coincidencia (renombre el archivo al codigo correcto y repita) ---" },
                { "--- 出错 ---", "--- Con error ---" },
                { "导入报告_", "Reporte_importacion_" },
                { "-- 撤销本次图片导入 (恢复原图指针, 删掉新增的 dibujo 行)", "-- Deshacer esta importacion (restaura apuntadores, borra filas dibujo nuevas)" },
                { "报告写入失败: ", "Error al escribir el reporte: " },
                { "预览完成: ", "Previsualizacion terminada: " },
                { " 张可导入, ", " importables, " },
                { " 张未匹配", " sin coincidencia" },
                { "导入完成: 新增 ", "Importacion terminada: nuevas " },
                { "  替换 ", "  reemplazadas " },
                { "  无变化 ", "  sin cambios " },
                { "  未匹配 ", "  sin coincidencia " },
                { "  出错 ", "  con error " },
                { "报告: ", "Reporte: " },
                { "撤销脚本: ", "Script para deshacer: " },
                { "(预览模式没有改动数据库; 取消勾选「预览」再点开始即写入)", "(La previsualizacion no cambio la base; quite la marca y pulse Iniciar para escribir)" },
                { "已导入", "Importadas" },
                { "分机上填「主机」的局域网 IP; 广域网就填公网 IP / 域名。", "En un equipo secundario ponga la IP local del equipo principal; para internet, la IP publica o el dominio." },
                { "服务器 IP / 主机名:", "IP / nombre del servidor:" },
                { "端口:", "Puerto:" },
                { "数据库名:", "Nombre de la base de datos:" },
                { "自动查找局域网服务器", "Buscar servidor de la red automaticamente" },
                { "找到的服务器 (双击选用):", "Servidores encontrados (doble clic para usar):" },
                { "已填入服务器: ", "Servidor puesto: " },
                { "  (再点「测试连接」确认)", "  (pulse [Probar conexion] para confirmar)" },
                { "保存并使用", "Guardar y usar" },
                { "本机可用 IP: ", "IP disponible de este equipo: " },
                { "(未检测到)", "(no detectada)" },
                { "\r\n(主机: 把上面的局域网 IP 告诉分机; 分机: 填这个 IP)", "\r\n(Equipo principal: pase esta IP local a los secundarios; secundarios: ponga esta IP)" },
                { "\r\n当前生效连接: ", "\r\nConexion activa ahora: " },
                { "本机没读到数据库口令 —— 只需改服务器 IP 的话可留空沿用;", "No se leyo la clave de la base; si solo cambia la IP del servidor, puede dejarla vacia;" },
                { "\r\n若提示口令, 请向主机管理员索取一次 (填一次之后就不用再填了)。", "\r\nSi le pide clave, pidala una vez al administrador principal (solo una vez)." },
                { "填好服务器后点「测试连接」; 通过再点「保存并使用」。", "Ponga el servidor y pulse [Probar conexion]; si pasa, pulse [Guardar y usar]." },
                { "正在扫描局域网 3307 端口, 请稍候...", "Buscando el puerto 3307 en la red, espere..." },
                { "  (端口开着)", "  (puerto abierto)" },
                { "扫描了 ", "Revisadas " },
                { " 个地址, 没找到开 ", " direcciones, no se encontro abierto el " },
                { " 端口的主机。\r\n", " al puerto del host.\r\n" },
                { "请确认: ①分机与主机在同一局域网 ②主机 MySQL 已启动 ③主机防火墙放行 ", "Confirme: 1) la caja y el host estan en la misma red  2) MySQL del host esta iniciado  3) el firewall del host lo permite " },
                { "\r\n也可以直接手输主机 IP 再点「测试连接」。", "\r\nTambien puede escribir la IP del host y pulsar [Probar conexion]." },
                { " 台 (扫描了 ", " equipos (se escanearon " },
                { " 个地址)。双击某个填入。", " direcciones). Doble clic en una para llenarla." },
                { "请先填服务器 IP / 主机名。", "Primero escriba la IP / nombre del servidor." },
                { "正在测试连接...", "Probando conexion..." },
                { "服务器和账号通了, 但数据库连不上 —— 检查「数据库名」。\r\n(", "Servidor y cuenta conectados, pero la base de datos no. Revise el nombre de la base.\r\n(" },
                { "常见原因: ①服务器 IP 不对 ②主机 MySQL 没启动 ③账号不允许远程 ", "Causas comunes: 1) IP del servidor incorrecta  2) MySQL del host apagado  3) la cuenta no permite acceso remoto " },
                { "④分机没装 MySQL ODBC 3.51 驱动 ⑤防火墙挡了 3307。", "4) la caja no tiene el driver MySQL ODBC 3.51  5) el firewall bloquea el 3307." },
                { "\r\n可以点「保存并使用」了。", "\r\nYa puede pulsar [Guardar y usar]." },
                { "已保存到 FenlaLor.ini\r\n", "Guardado en FenlaLor.ini\r\n" },
                { "\r\n\r\n现在关掉程序重开, 或重新登录即可。", "\r\n\r\nCierre el programa y abralo de nuevo, o vuelva a entrar." },
                { "\r\n(已保存, 但连接还没通)", "\r\n(guardado, pero la conexion aun no responde)" },
                { "单据记录", "Registro de ventas" },
                { "单据记录   今日订单 (可查看购买信息 / 重新打印)", "Registro de ventas   Ventas de hoy (ver detalle / reimprimir)" },
                { "日期:", "Fecha:" },
                { "查看购买信息", "Ver detalle de compra" },
                { "重新打印", "Reimprimir" },
                { "刷新 (F5)", "Actualizar (F5)" },
                { "支付", "Pago" },
                { "件数", "Piezas" },
                { "读取中…", "Cargando..." },
                { " 单  ", " ventas  " },
                { "请先选一张单据", "Elija una venta primero" },
                { "重新打印单据 ", "Reimprimir venta " },
                { "已发送到小票机: ", "Enviado a la impresora: " },
                { "余额不足 / Saldo insuficiente", "Saldo insuficiente" },
                { "卡被停用 / Tarjeta deshabilitada", "Tarjeta deshabilitada" },
                { "高风险交易被拒 / Rechazada por riesgo", "Rechazada por riesgo" },
                { "银行拒绝 / Rechazada por el banco", "Rechazada por el banco" },
                { "安全码错误 / Codigo de seguridad incorrecto", "Codigo de seguridad incorrecto" },
                { "有效期错误 / Fecha de vencimiento incorrecta", "Fecha de vencimiento incorrecta" },
                { "卡信息错误 / Datos de tarjeta incorrectos", "Datos de tarjeta incorrectos" },
                { "重复支付 / Pago duplicado", "Pago duplicado" },
                { "尝试次数过多 / Demasiados intentos", "Demasiados intentos" },
                { "需电话授权 / Requiere autorizacion", "Requiere autorizacion" },
                { "黑名单卡 / Tarjeta en lista negra", "Tarjeta en lista negra" },
                { "分期数无效 / Cuotas invalidas", "Cuotas invalidas" },
                { "不支持的操作 / No soportada", "Operacion no soportada" },
                { "顾客取消 / Cancelado", "Cancelado" },
                { "刷卡机无响应 / Terminal sin respuesta", "Terminal sin respuesta" },
                { "下单失败", "Error al crear la venta" },
                { "刷卡机设置 (Mercado Pago)", "Config. de terminal (Mercado Pago)" },
                { "刷卡机设置 / Terminal de tarjeta", "Config. de terminal / Terminal de tarjeta" },
                { "填好这两项点保存就行; 令牌已保存会自动回显, 留空则保留原值。改完需重启收银软件才生效。", "Complete estos dos campos y guarde; el token guardado se muestra solo, dejelo vacio para conservarlo. Reinicie el programa para aplicar." },
                { "机器码 (刷卡机终端 ID):", "Codigo de maquina (Terminal ID):" },
                { "Access Token (Mercado Pago 令牌):", "Access Token (token de Mercado Pago):" },
                { "显示令牌", "Mostrar token" },
                { "在刷卡机打印小票 (seller_ticket)", "Imprimir ticket en la terminal (seller_ticket)" },
                { "测试令牌 / 列出终端", "Probar token / listar terminales" },
                { "自动填机器码", "Llenar codigo auto" },
                { "清空令牌", "Borrar token" },
                { "本机设置文件:\r\n", "Archivo de config.:\r\n" },
                { "\r\n(令牌用当前用户加密存 .dat; 清空请点【清空令牌】)", "\r\n(el token se cifra con el usuario actual en .dat; para borrar pulse [Borrar token])" },
                { "机器码: ", "Codigo de maquina: " },
                { "未设置", "Sin configurar" },
                { "已设置", "Configurado" },
                { "\r\n令牌: ", "\r\nToken: " },
                { "请先填写 Access Token", "Escriba el Access Token primero" },
                { "令牌无效或网络错误:\r\n", "Token invalido o error de red:\r\n" },
                { "令牌有效。共 ", "Token valido. Total " },
                { " 台终端:", " terminales:" },
                { "   <== 当前机器码", "   <== codigo actual" },
                { "当前机器码在线检查: ", "Revision en linea del codigo actual: " },
                { "在线 ✓", "En linea OK" },
                { "未查到 (可能已关机/未联网)", "No se encontro (puede estar apagada o sin red)" },
                { "列表里没有终端", "La lista no tiene terminales" },
                { "当前机器码已在列表里, 未改动:\r\n", "El codigo actual ya esta en la lista, sin cambios:\r\n" },
                { "已填入唯一终端:\r\n", "Se lleno la unica terminal:\r\n" },
                { "已填入第 1 台:\r\n", "Se lleno la 1a terminal:\r\n" },
                { "\r\n(共 ", "\r\n(total " },
                { " 台, 若不对请手填)", " terminales; si no es correcta, escribala a mano)" },
                { "已清空本机令牌。", "Token borrado de esta PC." },
                { "清空失败: ", "Fallo al borrar: " },
                { "机器码不能为空。点【测试令牌 / 列出终端】可以用令牌自动读出来。", "El codigo de maquina no puede estar vacio. Con [Probar token / listar terminales] se lee automatico." },
                { "已保存到本机。\r\n机器码: ", "Guardado en esta PC.\r\nCodigo de maquina: " },
                { "\r\n打印小票: ", "\r\nImprimir ticket: " },
                { "开", "Si" },
                { "关", "No" },
                { "保持原值", "Mantener valor" },
                { "已更新", "Actualizado" },
                { "无变化", "Sin cambios" },
                { "\r\n\r\n★ 本程序直连 MP, 立即生效。", "\r\n\r\n* Este programa conecta directo a MP, aplica al momento." },
                { "混合", "Mixto" },
                { "转账", "Transferencia" },
                { "支票", "Cheque" },
                { "券", "Vale" },
                { "实时数据", "Datos en vivo" },
                { "实时数据   VENTAS POR HORA", "Datos en vivo   VENTAS POR HORA" },
                { "自动刷新 (30 秒)", "Auto-actualizar (30 seg)" },
                { "总单数", "Tickets" },
                { "总金额", "Monto total" },
                { "收银员汇总（当日各收银员业绩）", "Resumen por cajero (venta del dia de cada cajero)" },
                { "小时", "Hora" },
                { "总收入", "Ingreso total" },
                { "客单价", "Ticket promedio" },
                { "分时明细（每小时 单数 / 总收入 / 客单价 / 现金 / 刷卡）", "Detalle por hora (tickets / ingreso / ticket prom. / efectivo / tarjeta)" },
                { "    总收入：", "    Ingreso total:" },
                { "    总单数：", "    Tickets:" },
                { "    客单价：", "    Ticket prom.:" },
                { "    现金：", "    Efectivo:" },
                { "    刷卡：", "    Tarjeta:" },
                { " 分时:", " Hora:" },
                { " 收银员:", " Cajero:" },
                { "更新于 ", "Actualizado a las " },
                { "销售数据", "Datos de ventas" },
                { "销售数据   VENTAS DEL DIA", "Datos de ventas   VENTAS DEL DIA" },
                { "类型:", "Tipo:" },
                { "支付:", "Pago:" },
                { "共 0 单", "0 ventas" },
                { "  (仅最近 ", "  (solo las ultimas " },
                { " 单)", " ventas)" },
                { "小票明细", "Detalle del ticket" },
                { "找不到该小票", "No se encontro el ticket" },
                { "小票明细   ", "Detalle del ticket   " },
                { "时间 ", "Hora " },
                { "    类型 ", "    Tipo " },
                { "    支付 ", "    Pago " },
                { "    折扣 ", "    Desc. " },
                { "产品", "Producto" },
                { "合计 ", "Total " },
                { " 件    ", " pzas    " },
                { "刷卡金额 ", "Monto tarjeta " },
                { "现金部分 ", "Parte efectivo " },
                { "    刷卡部分 ", "    Parte tarjeta " },
                { "实收 ", "Cobrado " },
                { "    找零 ", "    Cambio " },
                { "店名 tiendaname", "Nombre tiendaname" },
                { "地址 calle", "Direccion calle" },
                { "邮编 cp", "CP cp" },
                { "地区 Provincia", "Region Provincia" },
                { "电话 telefono", "Telefono telefono" },
                { "开发票 WhatsApp", "Factura WhatsApp" },
                { "投诉电话", "Telefono de quejas" },
                { "感谢语", "Agradecimiento" },
                { "电子发票", "Facturar" },
                { "删除产品", "Borrar producto" },
                { "恢复零售价", "Restaurar menudeo" },
                { "加", "mas" },
                { "减", "menos" },
                { "十", "diez" },
                { "百", "cien" },
                { "千", "mil" },
                { "万", "diez mil" },
                { "点", "punto" },
                { "(无语音引擎)", "(sin motor de voz)" },
                { "(未知)", "(desconocido)" },
                { "本机没有 SAPI 语音引擎 (SAPI.SpVoice 注册失败)", "Esta PC no tiene motor de voz SAPI (fallo el registro de SAPI.SpVoice)" },
                { "本机没有已安装的语音音色", "Esta PC no tiene voces instaladas" },
                { "没找到音色: ", "Voz no encontrada: " },
                { "拿不到程序目录", "No se obtuvo la carpeta del programa" },
                { "本机没有 SAPI.SpFileStream (无法写 WAV)", "Esta PC no tiene SAPI.SpFileStream (no se puede escribir WAV)" },
                { "生成失败 (0 个文件写出)", "Fallo al generar (0 archivos escritos)" },
                { "警告: 只写出 ", "Aviso: solo se escribieron " },
                { " 个词元", " palabras" },
                { "收银设置 (语音 / 授权 / 语言)", "Config. de caja (voz / autorizacion / idioma)" },
                { "收银设置", "Config. de caja" },
                { "— 收银员面板语言 —", "— Idioma del panel del cajero —" },
                { "中文 (預設)", "Chino (predet.)" },
                { "Español (西语)", "Espanol" },
                { "中西混合 (中文 / Español)", "Mixto (Chino / Espanol)" },
                { "只影响收银员面板 (登录/收银/搜索/收款); 管理员后台始终中文。", "Solo afecta el panel del cajero (acceso/caja/buscar/cobrar); el panel de administrador siempre en chino." },
                { "— 语音提醒 (播安装目录里的 WAV, 不用系统声音) —", "— Aviso de voz (reproduce WAV de la carpeta de instalacion, sin sonido del sistema) —" },
                { "语音包 (所有语音提醒都用它):", "Paquete de voz (todos los avisos de voz lo usan):" },
                { "试听「删除产品」", "Probar [Borrar producto]" },
                { "释放内置语音到安装目录", "Extraer la voz incluida a la carpeta de instalacion" },
                { "已释放内置语音包到:\r\n", "Paquete de voz incluido extraido a:\r\n" },
                { "\r\n共 ", "\r\nTotal: " },
                { " 个 wav", " wav" },
                { "或用本机已装音色生成一个新语音包:", "O genere un paquete de voz nuevo con las voces instaladas de esta PC:" },
                { "生成语音包", "Generar paquete de voz" },
                { "试听「减3」", "Probar [Menos 3]" },
                { "语音文件位置: <安装目录>\\voice\\<语音包>\\*.wav", "Ubicacion: <carpeta instalacion>\\voice\\<paquete>\\*.wav" },
                { "\r\n内置默认包已嵌在程序里, 首次用到会自动落到安装目录。", "\r\nEl paquete incluido ya esta dentro del programa; al primer uso se copia a la carpeta de instalacion." },
                { "— 改数量 —", "— Cambiar cantidad —" },
                { "改数量时语音提醒 (报「减1」「加2」)", "Aviso de voz al cambiar cantidad (dice [Menos 1] / [Mas 2])" },
                { "改数量需要管理员密码授权 (鼠标 / 键盘都是)", "Cambiar cantidad requiere clave de administrador (mouse o teclado)" },
                { "— 删除 —", "— Borrar —" },
                { "删除语音提醒 (删除行报「删除产品」, 清空报「清空购物车」)", "Aviso de voz al borrar (borrar linea dice [Borrar producto], vaciar dice [Vaciar carrito])" },
                { "删除行 (Ctrl+-) 需要管理员密码授权", "Borrar linea (Ctrl+-) requiere clave de administrador" },
                { "清空购物车 (鼠标点按钮) 需要管理员密码授权", "Vaciar carrito (clic en el boton) requiere clave de administrador" },
                { "切到批发价时语音提醒 (报「开启批发价」/「恢复零售价」)", "Aviso de voz al pasar a mayoreo (dice [Activar mayoreo] / [Restaurar menudeo])" },
                { "开启批发价 (F9) 需要授权 (管理员, 或有该权限的员工)", "Activar mayoreo (F9) requiere autorizacion (administrador o empleado con el permiso)" },
                { "default (内置)", "default (incluido)" },
                { "扫码查不到商品 / 没有价格时播语音 (弹窗始终显示)", "Aviso de voz si el articulo no existe o no tiene precio (la ventana siempre se muestra)" },
                { "扫码无商品语音: ", "Voz sin articulo: " },
                { "点一下 / Esc 关闭", "Clic o Esc para cerrar" },
                { "按 Esc 或点 X 关闭", "Cierre con Esc o clic en X" },
                { "查询失败", "Error de consulta" },
                { "查不到该商品, 请核对编号或条码", "Articulo no encontrado, verifique el codigo" },
                { "该商品没有价格, 请先录入价格", "Este articulo no tiene precio, registrelo primero" },
                { "没有价格, 请先录入价格", "sin precio, registrelo primero" },
                { "(点一下 / Esc / 回车 关闭)", "(clic / Esc / Enter para cerrar)" },
                { "SIN PRECIOS: ", "SIN PRECIOS: " },
                { "(本机无已装音色)", "(esta PC no tiene voces instaladas)" },
                { "本机没有已安装的语音音色, 无法生成。", "Esta PC no tiene voces instaladas; no se puede generar." },
                { "正在用「", "Generando con [" },
                { "」生成语音包…", "] el paquete de voz..." },
                { "生成失败: ", "Fallo al generar: " },
                { "已生成语音包「", "Paquete de voz generado [" },
                { "\r\n点「保存设置」后生效。", "\r\nSe aplica al pulsar [Guardar configuracion]." },
                { "生成异常: ", "Error al generar: " },
                { "当前语音包: ", "Paquete de voz actual: " },
                { "   (目录 ", "   (carpeta " },
                { "\r\n系统音色(仅作生成/兜底用): ", "\r\nVoz del sistema (solo para generar o de respaldo): " },
                { "\r\n语言: ", "\r\nIdioma: " },
                { "西语", "Espanol" },
                { "中西混合", "Mixto" },
                { "\r\n改数量: 语音 ", "\r\nCambiar cant.: voz " },
                { " / 授权 ", " / autorizacion " },
                { "需要", "Si" },
                { "不需要", "No" },
                { "\r\n删除:   语音 ", "\r\nBorrar:   voz " },
                { " / 删行授权 ", " / autorizacion de borrar linea " },
                { " / 清空授权 ", " / autorizacion de vaciar " },
                { "\r\n批发价语音: ", "\r\nVoz de mayoreo: " },
                { " / 开启授权: 需要", " / autorizacion de activar: Si" },
                { "   (收银结账后自动回零售价; 零售满 ", "   (tras el cierre de caja vuelve a menudeo; al llegar a " },
                { " 件自动批发价)", " pzas pasa a mayoreo)" },
                { " (内置)", " (incluido)" },
                { "已保存 (立即生效)\r\n语音包: ", "Guardado (aplica ya)\r\nPaquete de voz: " },
                { " / 开启授权 ", " / autorizacion de activar " },
                { "分店数据", "Datos de sucursales" },
                { "分店数据   PANEL DE SUCURSALES", "Datos de sucursales   PANEL DE SUCURSALES" },
                { "分店", "Sucursal" },
                { "昨日单数", "Tickets de ayer" },
                { "昨日营业额", "Venta de ayer" },
                { "今日单数", "Tickets de hoy" },
                { "今日营业额", "Venta de hoy" },
                { "连接", "Conexion" },
                { "读分店清单失败: ", "No se pudo leer la lista de sucursales: " },
                { "✔ 局域网", "✔ LAN" },
                { "✔ 域名", "✔ Dominio" },
                { "✘ 离线", "✘ Sin conexion" },
                { " 家分店, 在线 ", " sucursales, en linea " },
                { "界面线程", "Hilo de interfaz" },
                { "后台线程", "Hilo de fondo" },
                { "启动", "Inicio" },
                { "程序遇到错误, 无法继续。 / Error de la aplicacion:", "La aplicacion tuvo un error y no puede continuar. / Error de la aplicacion:" },
                { "日志 / Registro: ", "Registro / Log: " },
                { "语言 / Idioma:", "Idioma:" },
                { "F1 帮助", "F1 Ayuda" },
                { "F2 计算器", "F2 Calculadora" },
                { "F4 单据记录", "F4 Historial" },
                { "F5 换账号", "F5 Cambiar usuario" },
                { "F6 价格查询", "F6 Precios" },
                { "F8 重打印", "F8 Reimprimir" },
                { "F9 批发价", "F9 Mayoreo" },
                { "F10 系统设置", "F10 Configuracion" },
                { "F11 刷卡设置", "F11 Config. tarjeta" },
                { "F1 = 帮助", "F1 = Ayuda" },
                { "F2 = 计算器", "F2 = Calculadora" },
                { "F3 = 开收银箱", "F3 = Abrir cajon" },
                { "F4 = 单据记录 (今日订单 / 查看 / 重新打印)", "F4 = Historial (ventas de hoy / ver / reimprimir)" },
                { "F5 = 注销 / 切换账号", "F5 = Cerrar sesion / cambiar usuario" },
                { "F6 = 价格查询 (价格 / 库存 / 产品图片)", "F6 = Consultar precio (precio / inventario / imagen)" },
                { "F7 = 产品编辑 (改价 / 改名)", "F7 = Editar articulo (precio / nombre)" },
                { "重打印: F8 或键盘上的 Impr Pant (Pet Sis) 键", "Reimprimir: F8 o la tecla Impr Pant (Pet Sis) del teclado" },
                { "F9 = 零售价 / 批发价 切换", "F9 = Menudeo / Mayoreo" },
                { "F10 = 系统设置 (需管理员)", "F10 = Configuracion (requiere admin)" },
                { "F11 = 刷卡机设置 (需管理员)", "F11 = Config. de terminal (requiere admin)" },
                { "改价 / 改名", "Cambiar precio / nombre" },
                { "商品导入", "Importar productos" },
                { "查看审计记录", "Ver auditoria" },
                { "收银台 / 钱箱", "Caja / Cajon" },
                { "刷卡设置", "Config. tarjeta" },
                { "设置店标", "Configurar logo" },
                { "数据库备份", "Respaldo de base de datos" },
                { "全单", "Toda la cuenta" },
                { "  数量 ", "   Cant. " },
                { "预览", "Vista previa" },
                { "单据 ", "Ticket " },
                { "DORNETRA 销售小票", "DORNETRA Ticket de venta" },
                { "起始(未发送): hit=[", "Inicio (no enviado): hit=[" },
                { "发过 VK_SNAPSHOT 后: hit=[", "Tras enviar VK_SNAPSHOT: hit=[" },
                { "再发 VK_F8 后: hit=[", "Tras enviar VK_F8: hit=[" },
                { "PrintScreen 到达 = ", "PrintScreen recibido = " },
                { "F8 到达 = ", "F8 recibido = " },
                { "  PrintScreen 到 KeyDown = ", "  PrintScreen a KeyDown = " },
                { "  VK 0x2C 到 WndProc    = ", "  VK 0x2C a WndProc    = " },
                { "(小票打印失败:", "(Fallo al imprimir ticket: " },
                { "  按回车过账 / Enter para cobrar", "Enter para cobrar / Confirmar" },
                { " 件自动批发", " pzas = mayoreo" },
                { " 条", "lineas" },
                { " 条已绑定到单号", " lineas vinculadas al folio " },
                { " 行 (", " lineas (" },
                { " 第", "No. " },
                { "); 本单审计", "); auditoria de esta venta " },
                { ")。\\r\\n\\r\\n先把它挂起, 再调出这张挂单吗?", ").\\r\\n\\r\\nSuspendemos esta y luego la recuperamos?" },
                { "; 开启批发价需授权", "; activar mayoreo requiere autorizacion" },
                { "F12 今日营业数据 (+ 可进收银结账; 需管理员授权或员工有此权限)\\r\\n", "F12 datos del dia (+ cierre de caja; requiere admin o permiso del empleado)\\r\\n" },
                { "F4  单据记录 (今日订单: 查看 / 重新打印)\\r\\n", "F4  Registro de tickets (pedidos del dia: ver / reimprimir)\\r\\n" },
                { "F6  价格查询 (价格 / 库存 / 产品图片)\\r\\n", "F6  Consulta de precios (precio / inventario / foto)\\r\\n" },
                { "F8  重看上一单 / 重打印   (也可按键盘上的 Impr Pant (Pet Sis) 键)\\r\\n", "F8  Ver ultima venta / reimprimir  (o tecla Impr Pant (Pet Sis))\\r\\n" },
                { "\\r\\n\\r\\n(商品不会丢, 只是这张挂单作废)", "\\r\\n\\r\\n(los articulos no se pierden; solo se anula la suspension)" },
                { "\\r\\n★ 批发价 ", "\\r\\n★ Mayoreo " },
                { "付了多少", "Pagado" },
                { "令牌未设置", "Token no configurado" },
                { "全单 (待加购) ", "Toda la cuenta (pendiente) " },
                { "全单折扣 ", "Desc. total " },
                { "删除这张挂单吗?\\r\\n\\r\\n", "Borrar esta venta suspendida?\\r\\n\\r\\n" },
                { "审计记录绑定失败(单据已成交): ", "Fallo al vincular auditoria (venta ya cobrada): " },
                { "已进入管理员模式: ", "Modo administrador activado: " },
                { "已退出管理员模式 (收银员: ", "Modo administrador desactivado (cajero: " },
                { "打折已取消 (授权未通过)", "Descuento cancelado (sin autorizacion)" },
                { "折扣范围 0-100, 例如 10/ = 10%", "Rango 0-100, ej. 10 = 10%" },
                { "收款完成", "Cobro registrado" },
                { "数据库备份 / 恢复 只有主管理员可用", "Respaldo / restauracion: solo el administrador principal" },
                { "本单审计记录 ", "Auditoria de esta venta: " },
                { "确定退出管理员模式吗?", "Salir del modo administrador?" },
                { "自动挂起失败, 已取消调出: ", "Fallo al suspender sola, se cancelo recuperar: " },
                { "购买金额", "Total" },
                { "退货 ", "Devolucion " },
                { "需要管理员身份: 请用「★ 管理员模式」按钮登录", "Requiere administrador: use el boton [★ Modo administrador]" },
                { " (只显示前 150 个, 请细化关键字)", " (solo los primeros 150; refine la busqueda)" },
                { "个商品", " articulos" },
                { "产品图片", "Foto del articulo" },
                { "仓库位置", "Ubicacion" },
                { "仓库位置: ", "Ubicacion: " },
                { "价格 / 库存 / 产品图片", "Precio / inventario / foto" },
                { "价格查询", "Consulta de precios" },
                { "卡", "Tar" },
                { "名称", "Nombre" },
                { "库存量", "Existencia" },
                { "库存量: ", "Existencia: " },
                { "批发价", "Mayoreo" },
                { "批发价: $", "Mayoreo: $" },
                { "放大失败: ", "Fallo al ampliar: " },
                { "点图片 / 双击行 = 放大", "Clic en la imagen / doble clic = ampliar" },
                { "现", "Efe" },
                { "请输入条码 / 货号 / 名称", "Ingrese codigo de barras / articulo / nombre" },
                { "输入条码 / 货号 / 名称 后回车 (支持部分匹配)", "Escriba codigo / articulo / nombre y Enter (coincidencia parcial)" },
                { "零售价", "Menudeo" },
                { "零售价: $", "Menudeo: $" }
        };
            // GetLength(0) is the number of rows; each row adds at most one dictionary entry.
            for (int n = 0; n < p.GetLength(0); n++)
            {
                // Column 0 is the key; column 1 is read only if the key is kept.
                string k = p[n, 0];
                // A null key would throw as a dictionary key. An empty key would never be looked
                // up, because Tr returns empty input before any lookup. Both kinds of row are
                // dropped.
                if (k == null || k.Length == 0) continue;
                // First row wins on duplicate keys. The indexer would overwrite an existing entry,
                // so the ContainsKey guard keeps the earlier translation. An empty Spanish value
                // would still be stored, but Tr treats it as a miss in whole matches and Frag
                // leaves it out of the fragment index.
                if (!d.ContainsKey(k)) d[k] = p[n, 1];
            }
            // The finished dictionary is handed to Es, which caches it. Nothing in this class adds
            // to it or changes it afterwards, so the fragment index built from it stays in step.
            return d;
        }

        /// <summary>
        /// Short alias of Tr for call sites. It gives the same result, including null or empty
        /// input returned as is, and depends on the current mode.
        /// </summary>
        public static string T(string cn) { return Tr(cn); }

        // ------------------------------------------------------------------
        //  Traducción por fragmentos (para los textos DINÁMICOS).
        //
        //  Los textos que se forman concatenando ("收银员: " + nombre) no estan
        //  enteros en Es. Si el texto entero no casa, se sustituye cada trozo
        //  CHINO conocido (cualquier entrada de Es cuya clave tenga caracteres
        //  chinos) por su español, y se deja tal cual el resto: números, nombres,
        //  barras, montos.
        // ------------------------------------------------------------------
        static Dictionary<char, List<KeyValuePair<string, string>>> _frag;

        /// <summary>
        /// Returns true once any character lies in U+4E00..U+9FFF, the CJK Unified Ideographs
        /// block. Full-width punctuation such as "「" or "（", the ★ sign, arrows and digits are all
        /// outside that range. A string made only of those counts as having no Chinese and is left
        /// alone by Tr after a failed whole lookup.
        /// </summary>
        static bool HasCjk(string s)
        {
            // Stops at the first hit, so the worst case is one pass over the string. A null string
            // would throw here, so every caller in this class checks for null or empty before
            // calling.
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // The test works per UTF-16 code unit. Ideographs outside the basic plane are
                // stored as surrogate pairs, which fall outside this range, so they are not
                // detected.
                if (c >= '一' && c <= '鿿') return true;   // zona CJK mas frecuente
            }
            // No ideograph found. Tr then returns the text unchanged after a failed whole lookup,
            // and Trans stops re-translating a caption that already went through the current mode.
            return false;
        }

        /// <summary>
        /// Builds, once, an index of fragment candidates grouped by the first character of each
        /// key. The scan in Tr then only compares entries that can start at the current position,
        /// instead of the whole table. It reads from Es, so calling it also forces the main table
        /// to exist.
        /// </summary>
        static Dictionary<char, List<KeyValuePair<string, string>>> Frag()
        {
            // Cached after the first build. Es is never changed after BuildEs, so the cached index
            // never goes stale.
            if (_frag != null) return _frag;
            // The char keys use the default comparer, which is an exact code unit match. That is
            // the same rule CompareOrdinal later applies to the rest of each key.
            Dictionary<char, List<KeyValuePair<string, string>>> d =
                new Dictionary<char, List<KeyValuePair<string, string>>>();
            // Every table entry is considered, full sentences included. A long key only wins as a
            // fragment if the complete key appears inside the text, so long entries do no harm in
            // short texts.
            foreach (KeyValuePair<string, string> kv in Es)
            {
                // Solo vale como fragmento si la clave tiene al menos 2 caracteres
                // y contiene chino.
                if (kv.Key == null || kv.Key.Length < 2) continue;
                // Entries without Spanish text are left out. A fragment hit therefore always
                // writes something in place of the Chinese it consumes, instead of deleting it.
                if (kv.Value == null || kv.Value.Length == 0) continue;
                // Keys without any ideograph, such as "SIN PRECIOS: " or Latin-only hints, never
                // become fragments. As a result, non-Chinese parts of a dynamic text are only ever
                // copied, never rewritten.
                if (!HasCjk(kv.Key)) continue;
                // Entries are bucketed by their first character, even when it is not Chinese: " 件"
                // is filed under the space and "★ 管理员" under ★. Single-character keys such as "加",
                // "减" or "卡" were filtered out by the length test above. A lone such character
                // inside a longer text stays Chinese, though it still translates when it is the
                // entire text.
                char c = kv.Key[0];
                List<KeyValuePair<string, string>> l;
                // Creates the bucket the first time a starting character is seen and registers it
                // in the index.
                if (!d.TryGetValue(c, out l))
                {
                    l = new List<KeyValuePair<string, string>>();
                    d[c] = l;
                }
                // Entries are added in dictionary enumeration order; the sort that follows fixes
                // the order used for matching. Sorting by descending key length makes Tr's first
                // hit the longest one. Two different keys of equal length cannot both match at the
                // same position, so the order among ties, which the sort leaves open, never
                // changes a result.
                l.Add(kv);
            }
            // Las mas largas primero: que "退货已取消 (授权未通过)" gane a "退货"
            foreach (List<KeyValuePair<string, string>> l in d.Values)
                l.Sort(delegate(KeyValuePair<string, string> a, KeyValuePair<string, string> b)
                       { return b.Key.Length.CompareTo(a.Key.Length); });
            // Published only after every bucket is sorted, so a later call never reads an unsorted
            // index from this build.
            _frag = d;
            return _frag;
        }

        /// <summary>
        /// Translates one string for the current mode in four steps: empty input or "cn" returns
        /// the input; a whole-table match returns its entry; text without ideographs is returned as
        /// is; anything else goes through greedy fragment replacement. Example in "es": "登  录" is a
        /// whole match and gives "ENTRAR". "数量 3" has no whole entry, so its fragment "数量 " becomes
        /// "Cant. " and the digit is copied, giving "Cant. 3".
        /// </summary>
        public static string Tr(string s)
        {
            // Null and empty strings are returned as they are. This also protects HasCjk and the
            // character indexing below from null.
            if (string.IsNullOrEmpty(s)) return s;
            // The mode is read once, so the whole result is produced in one language even if the
            // setting is changed during the call.
            string m = Mode();
            // Chinese mode returns the input object itself; no table is built or consulted.
            if (m == "cn") return s;

            // 1. casa entera (rotulos fijos)
            string whole;
            // The whole-string match comes first, so fixed labels get their own full translation
            // even where fragments would split them differently. The Length check treats an empty
            // Spanish value as a miss and lets the fragment path run instead.
            if (Es.TryGetValue(s, out whole) && whole.Length > 0)
            {
                // Mixed mode keeps the Chinese in front, for example "收银员" becomes "收银员 / Cajero".
                // Because the result still contains ideographs, Trans recomputes it on each walk
                // rather than taking its short cut.
                if (m == "mix") return s + " / " + whole;
                // Spanish mode returns only the translation.
                return whole;
            }

            // 2. sin chino no hay nada que traducir
            if (!HasCjk(s)) return s;

            // 3. por fragmentos: conserva los numeros y lo que el dueño escribio
            Dictionary<char, List<KeyValuePair<string, string>>> frag = Frag();
            // The capacity is only a starting size; the builder grows whenever the translated
            // pieces make the output longer.
            System.Text.StringBuilder b = new System.Text.StringBuilder(s.Length + 24);
            // i is the read position in s. It advances by a whole key on a hit and by one
            // character otherwise, so the loop ends after at most s.Length steps.
            int i = 0;
            // One pass over the input. Each step emits either a full translated fragment or one
            // copied character.
            while (i < s.Length)
            {
                List<KeyValuePair<string, string>> l;
                // key stays null when no entry matches at position i, which selects the copy
                // branch below.
                string key = null, val = null;
                // Only entries whose first character equals s[i] are tried. Characters with no
                // bucket go straight to the copy branch. Note that a few keys start with a digit,
                // a space or a Latin letter, so those characters can start matches too.
                if (frag.TryGetValue(s[i], out l))
                {
                    // Walks the bucket longest first and stops at the first match, which makes the
                    // replacement greedy. At "收银员: 3" the 5-character key "收银员: " wins over "收银员:"
                    // and "收银员", giving "Cajero: 3".
                    for (int k = 0; k < l.Count; k++)
                    {
                        string key0 = l[k].Key;
                        // A key longer than what is left of s cannot match. Skipping it also keeps
                        // CompareOrdinal from being asked to read past the end of s.
                        if (key0.Length > s.Length - i) continue;
                        // Compares key0.Length characters of s, starting at i, against the whole
                        // key, ordinally and exactly. Zero means the key occurs in the text at
                        // this spot.
                        if (string.CompareOrdinal(s, i, key0, 0, key0.Length) == 0)
                        {
                            key = key0;
                            val = l[k].Value;
                            // Breaking at the first hit keeps the longest matching key, because
                            // the bucket is sorted by descending length.
                            break;
                        }
                    }
                }
                // On a hit the whole key is consumed. On a miss one character is copied and
                // matching is tried again at the next position, so a fragment may begin right
                // after an unmatched character.
                if (key != null)
                {
                    // In mix mode each piece becomes "key / val", so every translated piece has
                    // its Chinese beside it. For example "数量 3" becomes "数量  / Cant. 3", with the
                    // key's trailing space kept before the slash.
                    b.Append(m == "mix" ? key + " / " + val : val);
                    // Moves past the matched key. Characters inside it are never matched again, so
                    // fragments never overlap.
                    i += key.Length;
                }
                else
                {
                    // Unmatched characters, Chinese or not, are copied unchanged. A Chinese word
                    // missing from the table therefore stays Chinese in the output.
                    b.Append(s[i]);
                    i++;
                }
            }
            // The result may still contain Chinese. Trans uses HasCjk on the shown text to notice
            // this and recomputes such captions on later walks.
            return b.ToString();
        }

        // ------------------------------------------------------------------
        //  Recorrido de controles.
        //
        //  Cada control lleva anotado el texto ORIGINAL en chino y el ultimo
        //  texto que nosotros pusimos. Asi:
        //    - se puede rehacer el texto en cualquier momento (Sweep),
        //    - y si el programa le cambia el texto a mano DESPUES, lo detectamos
        //      comparando y actualizamos el original, sin machacar el cambio.
        //
        //  La tabla es por referencia (ConditionalWeakTable): las claves
        //  desaparecen solas cuando el control muere.
        // ------------------------------------------------------------------
        class TrState { public string Orig; public string Applied; public string ModeApplied; }
        /// <summary>
        /// Side table from each translated object (control, grid column, tool strip item or tab
        /// page) to its TrState. Orig is the source text last seen, Applied the text last produced,
        /// and ModeApplied the mode it was produced for. ConditionalWeakTable holds keys weakly and
        /// by reference identity, so an entry disappears with its object and two controls with
        /// equal text still get separate states.
        /// </summary>
        static readonly ConditionalWeakTable<object, TrState> _tr =
            new ConditionalWeakTable<object, TrState>();

        /// <summary>
        /// The mode seen by the previous NeedWork call. It starts as null, so the first call after
        /// launch always reports work, even in "cn", and that first walk records every caption's
        /// original text.
        /// </summary>
        private static string _lastMode = null;

        /// <summary>Re-barre todas las ventanas abiertas.</summary>
        public static void Sweep()
        {
            // Checked before OpenForms is read, so a stable "cn" mode costs only one read of the
            // setting.
            if (!NeedWork()) return;          // modo "cn": nada que reescribir
            // The outer catch covers access to OpenForms itself. Failures inside one form are
            // caught separately per form, so one broken form does not stop the others from being
            // translated.
            try
            {
                // Walks the forms the application currently has open, each with all its children.
                // Closing-screen forms are filtered with the same IsCierre test that Apply uses.
                System.Windows.Forms.FormCollection fs =
                    System.Windows.Forms.Application.OpenForms;
                // Only forms listed in `OpenForms` are walked, and the closing-screen exclusions
                // of `Apply` still hold.
                for (int i = 0; i < fs.Count; i++)
                    if (!IsCierre(fs[i])) { try { Walk(fs[i]); } catch { } }
            }
            catch { }
        }

        // ------------------------------------------------------------------
        //  ¿Hay que recorrer los controles ahora?
        //
        //  Siempre que el idioma haya cambiado desde la ultima consulta; si no,
        //  solo fuera del modo "cn".
        // ------------------------------------------------------------------
        private static bool NeedWork()
        {
            // One read of the setting per decision.
            string m = Mode();
            // A mode change in either direction returns true once. Switching to "cn" still needs a
            // walk, so Trans can put the Chinese originals back. The new mode is stored here, and
            // this stored value is shared by Sweep and Apply: only the first of them to run after
            // a change sees it as a change.
            if (m != _lastMode) { _lastMode = m; return true; }
            // With no change, "es" and "mix" need work on every call, because new controls, or
            // texts set by other code, may still be in Chinese. Steady "cn" needs nothing.
            return m != "cn";
        }

        /// <summary>
        /// Decides the text for one object and reports whether the caller must write it. cur comes
        /// in holding the property's current value and, when the result is true, goes out holding
        /// the new one. It returns false for empty text, for text already handled in this mode with
        /// no Chinese left, and when the wanted text is already shown, so callers skip property
        /// writes that would change nothing.
        /// </summary>
        private static bool Trans(object key, ref string cur)
        {
            // Empty captions get no state entry. If text is set on that object later, the first
            // non-empty value seen becomes its original.
            if (cur == null || cur.Length == 0) return false;
            // Lookup is by object reference. An object visited twice in one walk, as a TabPage can
            // be (directly and through its TabControl), shares a single state.
            bool hadState = _tr.TryGetValue(key, out TrState st);
            // First sight of an object: its current text is stored as the original, whatever
            // language it is in. A caption that is already Spanish when first seen is therefore
            // kept as its own original, and a later switch to "cn" leaves it as it is.
            if (!hadState) { st = new TrState(); _tr.Add(key, st); st.Orig = cur; }
            else if (cur != st.Applied && cur != st.Orig) st.Orig = cur;   // <- lo cambio otro
            // The line above handles outside edits. A text equal to neither the last written value
            // nor the stored original was set by other code, so it becomes the new original. For
            // example, if a status label showing "Listo" is later set to "密码错误", that differs from
            // both and is translated afresh. Other code writing exactly the last translated text
            // looks the same as no change.
            string m = Mode();
            // Short cut: this object was already processed in this mode and its text shows no
            // ideographs, so there is nothing to redo. When the shown text still has ideographs,
            // as "mix" results and untranslated pieces do, Tr runs again. The equality test below
            // then usually stops any write.
            if (st.ModeApplied == m && !HasCjk(cur)) return false;
            // Always translates from the stored original, never from the current text, so Spanish
            // is never fed back into Tr and a mode switch starts from the Chinese. In "cn" this
            // returns the original, which restores the Chinese caption.
            string want = Tr(st.Orig);
            // Recorded before the comparison, so the next walk recognises this result as the
            // class's own text even when no write was needed.
            st.Applied = want; st.ModeApplied = m;
            // No write is needed when the wanted text is already on screen, for example after
            // returning to "cn" for a caption that never had Chinese.
            if (want == cur) return false;
            // The new text goes back through the ref parameter; the caller performs the property
            // assignment.
            cur = want;
            return true;
        }

        // Las ventanas del cierre de caja no se traducen.
        static bool IsCierre(System.Windows.Forms.Control c)
        {
            // Matches on the simple runtime type name. Any type called CierreForm or
            // CierreMainForm counts, in any namespace, while a subclass with a different name does
            // not.
            string n = c.GetType().Name;
            return n == "CierreForm" || n == "CierreMainForm";
        }

        /// <summary>Aplica la traduccion a un control y a todos sus hijos.</summary>
        public static void Apply(System.Windows.Forms.Control root)
        {
            // A null root is ignored. Callers may pass a whole form or any container control.
            if (root == null) return;
            // The exclusion test comes before NeedWork, so calling Apply on a closing-screen form
            // does not use up a pending mode change. If the test itself throws, the error is
            // ignored and the walk goes ahead.
            try { if (IsCierre(root)) return; }
            catch { }
            // Stable "cn": return without touching any control.
            if (!NeedWork()) return;   // modo "cn" estable
            // Walk already catches errors per control. This outer catch covers anything that
            // escapes from the child recursion.
            try { Walk(root); } catch { }
        }

        static void Walk(System.Windows.Forms.Control c)
        {
            // Null guard for the recursive calls and for direct callers.
            if (c == null) return;
            // The try covers only this control's own texts. Its children are walked after the
            // catch, so a failure on one caption does not stop translation of the rest of the
            // subtree.
            try
            {
                // Only one branch of this chain runs, tested in order with `is`, so a subclass is
                // handled by the first base type it matches. Controls of types not listed, such as
                // text boxes or combo boxes, keep their text.
                if (c is System.Windows.Forms.Form)
                {
                    // The Form branch translates the window title. The form object itself is the
                    // state key.
                    string t = ((System.Windows.Forms.Form)c).Text;
                    // Written only when Trans reports a change, so titles already in the wanted
                    // form are not reassigned.
                    if (Trans(c, ref t)) ((System.Windows.Forms.Form)c).Text = t;
                }
                else if (c is System.Windows.Forms.Label)
                {
                    // For labels the control is the key, so the state lasts across re-walks for as
                    // long as the label lives. Status labels updated by other code are picked up
                    // as new originals.
                    string t = c.Text;
                    // Written back only on change, as in every branch.
                    if (Trans(c, ref t)) c.Text = t;
                }
                else if (c is System.Windows.Forms.Button)
                {
                    // Buttons; a caption changed by a click handler is taken as a new original on
                    // the next walk.
                    string t = c.Text;
                    if (Trans(c, ref t)) c.Text = t;
                }
                else if (c is System.Windows.Forms.CheckBox)
                {
                    // CheckBox and RadioButton derive from ButtonBase, not Button, so the Button
                    // test does not cover them and they need their own branches.
                    string t = c.Text;
                    if (Trans(c, ref t)) c.Text = t;
                }
                else if (c is System.Windows.Forms.RadioButton)
                {
                    // Same handling as CheckBox, keyed by the radio button itself.
                    string t = c.Text;
                    if (Trans(c, ref t)) c.Text = t;
                }
                else if (c is System.Windows.Forms.GroupBox)
                {
                    // Translates only the frame caption. The controls inside the group are reached
                    // by the recursion at the end of Walk.
                    string t = c.Text;
                    if (Trans(c, ref t)) c.Text = t;
                }
                else if (c is System.Windows.Forms.TabPage)
                {
                    // Translates the tab page caption. The TabControl block below visits each page
                    // again; because both visits share one state, the second makes no write.
                    string t = c.Text;
                    if (Trans(c, ref t)) c.Text = t;
                }
                else if (c is System.Windows.Forms.LinkLabel)
                {
                    string t = c.Text;
                    if (Trans(c, ref t)) c.Text = t;
                }

                // DataGridView: header columns
                var grid = c as System.Windows.Forms.DataGridView;
                // Grid columns are not controls, so their headers are handled here with the column
                // object as the state key. Cell values are not touched.
                if (grid != null)
                {
                    // The column list is read on every walk, so columns added after the first walk
                    // are translated on the next one.
                    foreach (System.Windows.Forms.DataGridViewColumn col in grid.Columns)
                    {
                        string h = col.HeaderText;
                        // Each header has its own state, so a header later renamed by code is
                        // detected like any caption.
                        if (Trans(col, ref h)) col.HeaderText = h;
                    }
                }

                // ToolStrip items
                var ts = c as System.Windows.Forms.ToolStrip;
                // ToolStrip also covers derived strips such as MenuStrip and StatusStrip. Only the
                // strip's direct Items are processed, not the items inside drop-down menus.
                if (ts != null)
                {
                    // Items are not controls either, so each item object is its own state key and
                    // keeps its original across walks.
                    foreach (System.Windows.Forms.ToolStripItem it in ts.Items)
                    {
                        string t = it.Text;
                        if (Trans(it, ref t)) it.Text = t;
                    }
                }

                // TabControl: also the TabPage headers
                var tc = c as System.Windows.Forms.TabControl;
                // The grid, strip and TabControl tests are separate ifs, not part of the chain
                // above, so a control is checked against each of them regardless of which chain
                // branch ran.
                if (tc != null)
                {
                    // Goes through every page, selected or not. Pages are also reached through the
                    // Controls recursion below, and the shared state keeps that second visit from
                    // writing again.
                    foreach (System.Windows.Forms.TabPage tp in tc.TabPages)
                    {
                        string t = tp.Text;
                        if (Trans(tp, ref t)) tp.Text = t;
                    }
                }
            }
            catch { }

            // Children are visited depth first, after their parent's own text. HasChildren is
            // outside the try, so an exception here reaches the catch in Apply or Sweep and ends
            // that walk.
            if (c.HasChildren)
            {
                // Enumerates the live Controls collection. Trans only changes text and never adds
                // or removes controls, so the enumeration is not disturbed.
                foreach (System.Windows.Forms.Control sub in c.Controls)
                    Walk(sub);
            }
        }
    }
}
