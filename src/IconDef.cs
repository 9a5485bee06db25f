/*
 * Plain data holder: the constructor copies both values into public fields, with no checks or
 * defaults.
 */
using System.Drawing;
using System.Windows.Forms;
using System.Data.Odbc;
using System.Net.Sockets;

namespace FenlaLor
{
    // 一个图标 = 字形(emoji/符号) + 底色
    class IconDef
    {
        public string Emoji;
        public Color Color;
        public IconDef(string e, Color c) { Emoji = e; Color = c; }
    }
}
