/*
 * Holds the data for selling offline: cached products and employees, and sale records made of
 * lines and payment rows. Only OffProduct and OffLine compute anything, the unit price and the
 * line subtotal; OffSale only collects lines and payments.
 */
namespace FenlaLor
{
    /// <summary>
    /// 离线售货用的数据: 本机缓存的商品、员工, 以及待同步到后台的收银记录。
    /// </summary>
    internal class OffProduct
    {
        public string Aid = "", Barra = "", NomES = "", NomCN = "", FechaCad = "";
        public decimal Det, May, Oferta;
        public decimal MinQty = Program.MayoreoMinQty;       // 数量达到这个数按批发价
        /// <summary>这一笔的单价: 有效的 Oferta 优先, 其次按批发价 / 零售价。</summary>
        public decimal Price(bool mayoreo, decimal qty)
        {
            System.DateTime fd;
            // An offer wins only when it is positive and is either undated or has a date that
            // parses and is today or later; an unparseable FechaCad drops the offer and falls
            // through to the normal price.
            if (Oferta > 0 && (FechaCad == "" || (System.DateTime.TryParse(FechaCad, out fd) && fd.Date >= System.DateTime.Today)))
                return Oferta;
            // 钩了批发 / 数量达 MinQty 就按批发价, 否则按零售价。
            // 缺哪一档就退另一档。
            bool wholesale = mayoreo || System.Math.Abs(qty) >= MinQty;
            decimal p = wholesale ? May : Det;
            // Example: wholesale chosen with May 0 and Det 10 gives 10; if both are 0 the result
            // is 0.
            if (p <= 0) p = wholesale ? Det : May;
            return p;
        }
        public string Display { get { return NomES + (NomCN != "" ? " / " + NomCN : ""); } }
    }
    internal class OffEmp
    {
        public int Id, Clase;
        public string Nombre = "", Hash = "";
    }
    internal class OffLine
    {
        public string Aid = "", Barra = "", NomES = "", NomCN = "";
        /// <summary>
        /// Subtotal is Cantidad × Precio × (1 − Descuento/100) passed through Util.Round2, e.g.
        /// Cantidad 3, Precio 10, Descuento 20 gives 3 × 10 × 0.8 = 24.
        /// </summary>
        public decimal Cantidad = 1, Precio, Descuento;
        // 折扣按 % (0 = 不打折, 20 = 八折)
        public decimal Subtotal { get { return Util.Round2(Cantidad * Precio * (1 - Descuento / 100)); } }
    }
    internal class OffSale
    {
        public int Operador;
        public bool Mayoreo;
        public decimal Total, Cant;
        public string LocalNo = "", Stamp = "";
        public System.Collections.Generic.List<OffLine> Lines = new System.Collections.Generic.List<OffLine>();
        /// <summary>收款记录, 每行一个字符串数组</summary>
        public System.Collections.Generic.List<string[]> Cobros = new System.Collections.Generic.List<string[]>();
    }
}
