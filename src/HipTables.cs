/*
 * Creates or upgrades the database tables this program adds. It installs the full schema when the
 * articulo table is missing, ensures the SQL functions, and seeds a default employee if there are
 * none. It then creates the permission, setting and audit tables, adds newer permission columns,
 * and copies old price-log rows into the audit table. Finally it ensures the member tables. Most
 * steps swallow their own errors. A failure in an unguarded statement shows an error box and
 * leaves Ready false, so the next call retries every step.
 */
namespace FenlaLor;

using System;

/// <summary>本程序新增的数据表（权限 / 设置 / 留痕 / 会员），启动时确保存在。</summary>
internal static class HipTables
{
    /// <summary>
    /// Ensure sets this to true only after it finishes without an unguarded failure. While it is
    /// true, Ensure returns at once.
    /// </summary>
    public static bool Ready;

    public static void Ensure()
    {
        if (Ready) return;
        try
        {
            // 库里没有 articulo 表时先装完整结构
            bool hasArt = false;
            try { hasArt = Db.Exists("SELECT 1 FROM information_schema.tables WHERE table_schema=DATABASE() AND table_name='articulo' LIMIT 1"); } catch {
                // 查询失败时先 EnsureDatabase() 再查一次。
                try { Db.EnsureDatabase(); hasArt = Db.Exists("SELECT 1 FROM information_schema.tables WHERE table_schema=DATABASE() AND table_name='articulo' LIMIT 1"); } catch { hasArt = false; }
            }
            // A failed install is ignored, so the remaining steps still run.
            if (!hasArt) { try { SchemaInstall.EnsureFull(); } catch { } }
            // SQL 函数
            try { SchemaInstall.EnsureFunctions(); } catch { }
            // 如果 empleado 表是空的，补上默认 admin/1234
            try { if (!Db.Exists("SELECT 1 FROM empleado LIMIT 1")) Db.Exec("INSERT INTO empleado (EmpleadoID, Nombre, Contrasena, ClaseID) VALUES (1, 'admin', '" + Util.Md5("1234") + "', 1)"); } catch { }

            // 权限表
            Db.Exec("CREATE TABLE IF NOT EXISTS hiperpos_permiso (" +
                    "EmpleadoID INT NOT NULL PRIMARY KEY," +
                    "PDA TINYINT(1) NOT NULL DEFAULT 1," +
                    "Mayoreo TINYINT(1) NOT NULL DEFAULT 0," +
                    "Descuento TINYINT(1) NOT NULL DEFAULT 0," +
                    "Devolucion TINYINT(1) NOT NULL DEFAULT 0," +
                    "Admin TINYINT(1) NOT NULL DEFAULT 0," +
                    "BackupRestore TINYINT(1) NOT NULL DEFAULT 0" +
                    ") ENGINE=InnoDB");
            // This adds the column to tables created before it existed. On a table that already
            // has the column, the ALTER throws and the error is ignored, which lets the step
            // repeat on every start.
            try { Db.Exec("ALTER TABLE hiperpos_permiso ADD COLUMN BackupRestore TINYINT(1) NOT NULL DEFAULT 0"); } catch { }

            // 收银员精细权限：16 个开关，全部 DEFAULT 0。
            string[] newPerms = new[]{
                "CambioCantidad","BorrarLinea","VaciarCarrito","EditarPrecio","Ordenes","Tarjeta",
                "DatosDia","CierreCaja","VerCosto","VerVentas","VentaGlobal","AdvAdmin",
                "Transferencia","Puntos","Cliente","Cupon"
            };
            // Each column gets its own try, so one that already exists does not stop the others.
            // New columns start at 0 for every existing employee row.
            foreach (string c in newPerms) { try { Db.Exec("ALTER TABLE hiperpos_permiso ADD COLUMN " + c + " TINYINT(1) NOT NULL DEFAULT 0"); } catch { } }

            // Key/Value 设置
            Db.Exec("CREATE TABLE IF NOT EXISTS hiperpos_setting (" +
                    "Skey VARCHAR(64) NOT NULL PRIMARY KEY," +
                    "Sval TEXT NULL," +
                    "Actualizado DATETIME NULL" +
                    ") ENGINE=InnoDB");

            // 留痕：所有动作留痕统一一张表，用 Tipo 字段区分。
            Db.Exec("CREATE TABLE IF NOT EXISTS hiperpos_audit (" +
                    "AuditID BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY," +
                    "Tipo VARCHAR(20) NOT NULL," +
                    "DocumentoNo VARCHAR(30) NOT NULL DEFAULT ''," +     // 单号
                    "ArticuloID VARCHAR(20) NOT NULL DEFAULT ''," +      // 商品编号
                    "Campo VARCHAR(40) NOT NULL DEFAULT ''," +           // 改了哪个字段
                    "ValorAntes VARCHAR(60) NOT NULL DEFAULT ''," +      // 改之前的值
                    "ValorDespues VARCHAR(60) NOT NULL DEFAULT ''," +    // 改之后的值
                    "Detalle VARCHAR(160) NOT NULL DEFAULT ''," +        // 人类可读的描述
                    "EmpleadoID INT NOT NULL DEFAULT 0," +               // 操作员 ID
                    "EmpleadoNombre VARCHAR(60) NOT NULL DEFAULT ''," +  // 操作员名字
                    "CajeroID INT NOT NULL DEFAULT 0," +                 // 收银员 ID
                    "CajeroNombre VARCHAR(60) NOT NULL DEFAULT ''," +
                    "Fuente VARCHAR(20) NOT NULL DEFAULT ''," +
                    "FechaHora DATETIME NOT NULL," +
                    "INDEX idx_tipo (Tipo), INDEX idx_doc (DocumentoNo), INDEX idx_art (ArticuloID), INDEX idx_fecha (FechaHora)" +
                    ") ENGINE=InnoDB");
            // 一次性把旧的 hiperpos_precio_log 行迁移进 hiperpos_audit（只迁一次，靠 Fuente 标记）
            try { Db.Exec("INSERT INTO hiperpos_audit (Tipo, ArticuloID, Campo, ValorAntes, ValorDespues, EmpleadoID, Fuente, Detalle, FechaHora) " +
                          "SELECT '改价', pl.ArticuloID, pl.Campo, pl.ValorAntes, pl.ValorDespues, pl.EmpleadoID, CONCAT('mig1:', CONVERT(pl.LogID,CHAR)), '迁移自 hiperpos_precio_log', pl.FechaHora " +
                          "FROM hiperpos_precio_log pl " +
                          "WHERE NOT EXISTS (SELECT 1 FROM hiperpos_audit a WHERE a.Fuente=CONCAT('mig1:', CONVERT(pl.LogID,CHAR)))"); }
            catch { /* hiperpos_precio_log 不存在时忽略 */ }

            // 会员/集点
            try { Mbr.EnsureTables(); } catch { }
            // This is reached only if the CREATE TABLE statements for the permission, setting and
            // audit tables all succeeded. If one throws, control jumps to the catch below, which
            // shows the message. Ready then stays false, and a later call repeats the whole
            // sequence, including the guarded steps.
            Ready = true;
        }
        catch (Exception ex) { System.Windows.Forms.MessageBox.Show(Lang.Tr("建立本程序数据表失败:\r\n" + ex.Message), Lang.Tr("错误"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error); }
    }
}
