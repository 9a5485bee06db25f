/*
 * Holds the current front-end theme string and derives the palette from it. Only "2.0", "3.0" and
 * "4.0" are recognised, and Apply, TemaServer and SaveTema all turn anything else into "3.0". The
 * field is "4.0" until Apply is called.
 */
using System;
using System.Drawing;

namespace FenlaLor
{
    // 前台皮肤：2.0 红 / 3.0 蓝（默认回退）/ 4.0 红金
    internal static class ZcbTheme
    {
        public const string K_TEMA = "tema";
        public static string Tema = "4.0";
        public static bool Blue { get { return Tema == "3.0"; } }
        public static bool Wukong { get { return Tema == "4.0"; } }
        /// <summary>
        /// "4.0" takes the first colour, "3.0" the second and "2.0" the last.
        /// </summary>
        public static Color Primary { get { return Wukong ? Color.FromArgb(178, 24, 43) : (Blue ? Color.FromArgb(10, 92, 255) : Color.FromArgb(200, 16, 46)); } }
        public static Color Primary2 { get { return Wukong ? Color.FromArgb(110, 12, 24) : (Blue ? Color.FromArgb(3, 47, 158) : Color.FromArgb(138, 18, 12)); } }
        public static Color OnPrimary { get { return Wukong ? Color.White : Color.White; } }
        /// <summary>
        /// Themes without gold return Primary, so callers can use Gold whatever the theme.
        /// </summary>
        public static Color Gold { get { return Wukong ? Color.FromArgb(247, 201, 66) : Primary; } }
        public static bool HasGold { get { return Wukong; } }

        public static void Apply(string tema)
        {
            Tema = (tema == "2.0" || tema == "4.0") ? tema : "3.0";
        }

        public static string TemaServer()
        {
            // 先读数据库 hipospda.tema，取不到回退本地 ini，都不认识时用 3.0
            try
            {
                // The database value must match exactly after trimming; otherwise, or on error,
                // the ini value is used.
                string v = (Db.Text("SELECT CONVERT(tema, CHAR(8)) FROM hipospda WHERE id=0") ?? "").Trim();
                if (v == "2.0" || v == "3.0" || v == "4.0") return v;
            }
            catch { }
            string loc = (Db.IniGet(K_TEMA) ?? "").Trim();
            if (loc != "2.0" && loc != "4.0") loc = "3.0";
            return loc;
        }

        public static void SaveTema(string v)
        {
            v = (v == "2.0" || v == "4.0") ? v : "3.0";
            Db.IniSet(K_TEMA, v);
            // The ini is written first, so a failing database update still keeps the local choice.
            try { Db.Exec("UPDATE hipospda SET tema='" + v + "' WHERE id=0"); } catch { }
        }
    }
}
