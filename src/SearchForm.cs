/*
 * Lets the user find a product by a keyword matched against names, description, barcode and id,
 * and shows up to 80 hits. Enter in the text box or the button runs DoSearch, which rebuilds both
 * the visible list and a parallel list of Line objects. Double-click or Enter on the list calls
 * Pick, which returns the chosen Line in Picked with DialogResult.OK. A non-empty seed is searched
 * as soon as the form is shown, and Esc cancels.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Drawing;
using System.Windows.Forms;
using PdfPigDocument = UglyToad.PdfPig.PdfDocument;

namespace FenlaLor
{
    // 搜索商品：双击或回车选中后返回
    class SearchForm : Form
    {
        TextBox txt; ListBox lst; Label msg;
        /// <summary>
        /// Kept parallel to lst.Items: entry i of the list box is found[i], which is how Pick maps
        /// a selection back to a Line.
        /// </summary>
        List<Line> found = new List<Line>();
        public Line Picked;
        public SearchForm(string seed)
        {
            Text = Lang.T("搜索商品"); StartPosition = FormStartPosition.CenterParent; ClientSize = new Size(700, 470);
            Font = new Font("Microsoft YaHei", 11f); MinimizeBox = false;
            txt = new TextBox { Font = new Font("Microsoft YaHei", 15f), Bounds = new Rectangle(12, 12, 676, 36), Text = seed };
            txt.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; DoSearch(); } };
            Controls.Add(txt);
            var btn = new Button { Text = Lang.T("搜索"), Bounds = new Rectangle(588, 56, 100, 32) };
            btn.Click += (s, e) => DoSearch();
            Controls.Add(btn);
            msg = new Label { Bounds = new Rectangle(12, 58, 566, 28), ForeColor = Color.FromArgb(120, 132, 150) };
            Controls.Add(msg);
            lst = new ListBox { Bounds = new Rectangle(12, 96, 676, 362), Font = new Font("Microsoft YaHei", 12f) };
            lst.DoubleClick += (s, e) => Pick();
            lst.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Pick(); } };
            Controls.Add(lst);
            Shown += (s, e) => { txt.Focus(); txt.SelectAll(); if (seed != "") DoSearch(); };
            KeyPreview = true; KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; DialogResult = DialogResult.Cancel; Close(); } };
            Fit.Enable(this);
        }
        void DoSearch()
        {
            string k = txt.Text.Trim();
            if (k.Length == 0) { msg.Text = Lang.T("请输入关键字"); return; }
            // Doubles backslashes and single quotes so the keyword stays inside the quoted
            // literal, e.g. 5' → 5'' and a\b → a\\b. The % on both sides makes it a contains
            // match.
            string kk = k.Replace("\\", "\\\\").Replace("'", "''");
            string like = "'%" + kk + "%'";
            try
            {
                var r = Db.Rows("SELECT ArticuloID, CodigoBarra, NombreES, NombreCN, PrecioDetalle, Descuento, PrecioCoste, PrecioMayor, CantidadPorUnidad FROM articulo WHERE NombreES LIKE " + like + " OR NombreCN LIKE " + like + " OR Descripcion LIKE " + like + " OR CodigoBarra LIKE " + like + " OR ArticuloID LIKE " + like + " LIMIT 80", 9);
                found.Clear(); lst.Items.Clear();
                foreach (var f in r)
                {
                    // Column indexes follow the SELECT order: 4 is retail price, 7 wholesale
                    // price, 8 units per pack. A missing pack quantity defaults to
                    // Program.MayoreoMinQty.
                    var l = new Line { Aid = f[0], Barra = f[1], NomES = f[2], NomCN = f[3], PrecioDet = Util.ParseDec(f[4], 0), PrecioMay = Util.ParseDec(f[7], 0), MinQty = Util.ParseDec(f[8], Program.MayoreoMinQty) };
                    if (l.MinQty <= 0) l.MinQty = Program.MayoreoMinQty;
                    // The price falls back to the wholesale price when the retail price is zero or
                    // negative, e.g. retail 0 and wholesale 2.50 gives 2.50.
                    l.Precio = l.PrecioDet; if (l.Precio <= 0) l.Precio = l.PrecioMay; l.Descuento = Util.ParseDec(f[5], 0); l.Coste = Util.ParseDec(f[6], 0);
                    found.Add(l);
                    lst.Items.Add(l.Aid + "  " + l.Barra + "   " + l.Display + "   " + Util.Money(l.Precio));
                }
                msg.Text = Lang.T("找到 ") + found.Count + Lang.T(" 个结果 (双击加入)");
                if (lst.Items.Count > 0) lst.SelectedIndex = 0;
            }
            catch (Exception e) { msg.Text = Lang.T("查询失败: ") + e.Message; }
        }
        void Pick()
        {
            // Ignores the call when nothing is selected or the index is outside found.
            if (lst.SelectedIndex < 0 || lst.SelectedIndex >= found.Count) return;
            Picked = found[lst.SelectedIndex];
            DialogResult = DialogResult.OK; Close();
        }
    }
}
