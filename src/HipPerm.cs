/*
 * Maps hiperpos_permiso column names to display names and checks whether an employee holds one of
 * those permissions. KEYS and NAMES are parallel arrays matched by index, and TIPO maps operation
 * labels to columns.
 */
using System;
using System.Collections.Generic;

namespace FenlaLor;

/// <summary>hiperpos_permiso 表访问辅助。</summary>
static class HipPerm
{
    public const int COUNT = 22;

    // 数据库列名与对应的中文提示名。
    public static readonly string[] KEYS = {
        "PDA", "Mayoreo", "Descuento", "Devolucion", "CambioCantidad",
        "BorrarLinea", "VaciarCarrito", "EditarPrecio", "Ordenes", "Tarjeta",
        "DatosDia", "CierreCaja", "Admin", "VentaGlobal", "AdvAdmin",
        "Transferencia", "Puntos", "Cliente", "Cupon", "BackupRestore",
        "VerCosto", "VerVentas"
    };
    public static readonly string[] NAMES = {
        "PDA 使用", "按批发价开单", "打折", "退货退款", "改数量",
        "删除行", "清空购物车", "改价 / 产品编辑", "单据记录 F4", "刷卡机 F11",
        "今日数据 F12", "收银结账", "管理员模式", "Venta Global", "高级管理",
        "转账支付", "积分抵扣", "会员管理", "代金券", "备份 / 恢复",
        "查看成本", "查看销量"
    };

    /// <summary>数据库列名 → 中文（未知列返回空）。</summary>
    public static string NameOf(string col)
    {
        // A null column is searched as an empty string, which matches no key.
        int i = Array.IndexOf(KEYS, col ?? "");
        return i >= 0 ? NAMES[i] : "";
    }

    /// <summary>
    /// Lookups trim the label first, so " 打折 " still yields "Descuento"; labels not listed here
    /// give an empty column.
    /// </summary>
    static readonly Dictionary<string, string> TIPO = new() {
        {"打折","Descuento"},{"退货","Devolucion"},{"改数量","CambioCantidad"},
        {"删除行","BorrarLinea"},{"清空","VaciarCarrito"},{"开启批发价","Mayoreo"},
        {"改员工","Admin"},{"代金券","Cupon"},
    };

    /// <summary>操作类型 → 数据库列名（未知操作返回空）。</summary>
    public static string ColOfTipo(string tipo)
        => TIPO.TryGetValue((tipo ?? "").Trim(), out var c) ? c : "";

    /// <summary>员工当前是否已获得该列的授权（管理员始终通过）。</summary>
    public static bool Allowed(int empId, string col)
    {
        if (empId <= 0) return false;
        // The column name is spliced into the query text, so only names found in KEYS get this
        // far.
        if (Array.IndexOf(KEYS, col) < 0) return false;
        try
        {
            // A true result grants access without the table lookup; an exception from this check
            // is ignored and the query decides instead.
            if (BackupDb.IsMaster(empId)) return true;
        }
        catch { }
        try
        {
            var rows = Db.Rows("SELECT CONVERT(" + col +
                               ",CHAR) FROM hiperpos_permiso WHERE EmpleadoID=" + empId + " LIMIT 1", 1);
            // Grants only when the flag, read as text and trimmed, equals "1"; no row, a null
            // value or a failing query all deny.
            return rows.Count > 0 && rows[0][0] != null && rows[0][0].Trim() == "1";
        }
        catch { return false; }
    }
}
