/*
 * Drives the back-office forms the way a user would and checks both the screens and the database
 * rows they leave. Each test builds a form without a message loop and reaches its private fields
 * and methods by name through reflection. It types into the form's text boxes, invokes its
 * handlers, then queries the database through Db. Every test first prepares the database named by
 * DB through TestEnv.Installed and then inserts any rows it needs. Forms whose setup runs in their
 * Shown handler are shown and pumped first, and prompts are answered through TestEnv.Modal.
 */
using System.Reflection;
using System.Windows.Forms;
using FenlaLor;

namespace FenlaLor.Tests
{
    /// <summary>Back office: cash closing, suppliers/categories, products, labels, vouchers (issue 6).</summary>
    public class BackOfficeFormsTests
    {
        /// <summary>
        /// Database name handed to TestEnv.Installed at the start of every test in this class.
        /// </summary>
        const string DB = "pos_i6";
        /// <summary>
        /// Cashier id 1 matches OperadorID 1 on the tickets inserted below and the employee row
        /// CajaRow picks.
        /// </summary>
        static readonly Cashier Admin = new Cashier(1, "admin");
        /// <summary>
        /// Formatted as the date string CierreForm receives.
        /// </summary>
        static readonly string Today = DateTime.Today.ToString("yyyy-MM-dd");

        /// <summary>
        /// Looks the field up by name on the runtime type, public or not; a misspelt name gives a
        /// null FieldInfo and a NullReferenceException rather than a clear failure.
        /// </summary>
        static object F(object o, string n) => o.GetType().GetField(n, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(o);
        static T F<T>(object o, string n) => (T)F(o, n);
        /// <summary>
        /// Invokes an instance method by name; because the params array is built here, out
        /// parameters cannot be read back, which is why the voucher test calls Invoke itself.
        /// </summary>
        static object Call(object o, string n, params object[] a) => o.GetType().GetMethod(n, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(o, a);
        /// <summary>
        /// Only for TextBox fields; setting Text raises TextChanged, so totals the form computes on
        /// change update at once.
        /// </summary>
        static void Set(object o, string n, string v) => F<TextBox>(o, n).Text = v;

        // shows the form and lets its Shown handler run
        static void Shown(Form f) { bool done = false; f.Shown += (s, e) => done = true; f.Show(); for (int i = 0; i < 200 && !done; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(10); } Application.DoEvents(); }

        /// <summary>
        /// Reloads the closing screen and returns employee 1's row, so each call sees what was
        /// saved since the last one; Single fails if that employee has no row or several.
        /// </summary>
        static CajaRow2 CajaRow(CierreMainForm m)
        {
            Call(m, "LoadData");
            return F<List<CajaRow2>>(m, "rows").Single(r => r.EmpleadoID == 1);
        }

        [Fact]
        public void CashCountShowsInCierreMainWithTheFormulaAndEverySaveIsKept()
        {
            TestEnv.Installed(DB, true);
            // Two of employee 1's tickets for today, 300 cash and 200 card, giving the system
            // totals 500, 300 and 200 checked below.
            Db.Exec("INSERT INTO ticket (DocumentoNo, Fecha, Total, FormaDePago, Efectivo, OperadorID, Anulado) VALUES (9001, CURDATE(), 300, 'Efectivo', 300, 1, 0), (9002, CURDATE(), 200, 'Tarjeta', 0, 1, 0)");
            using (var m = new CierreMainForm(1, "admin"))
            {
                var row = CajaRow(m);
                Assert.Equal(500m, row.SysTotal); Assert.Equal(300m, row.SysCash); Assert.Equal(200m, row.SysCard);
                using (var f = new CierreForm(row, "admin", Today))
                {
                    F<TextBox[]>(f, "tbCnt")[3].Text = "3";            // 3 x 100 -> amount 300
                    Assert.Equal("300", F<TextBox[]>(f, "tbAmt")[3].Text);
                    F<TextBox[]>(f, "tbAdv")[0].Text = "50";
                    // The advance total only has to be filled in; its value is not checked.
                    Assert.NotEqual("", F<TextBox[]>(f, "tbAdvT")[0].Text);
                    Set(f, "tbBase", "100"); Set(f, "tbMT", "150"); Set(f, "tbST", "20");
                    F<TextBox[]>(f, "tbCup")[0].Text = "10"; F<TextBox[]>(f, "tbRem")[1].Text = "5";
                    // actual = 300 + 50 - 100 + 150 + 20 = 420; difference = 420 + 10 + 5 - 500 = -65
                    Assert.Contains(CU.Fmt(420), F<Label>(f, "lblSum").Text);
                    Assert.Contains(CU.Fmt(-65), F<Label>(f, "lblDif").Text);
                    // Save writes a caja_cierre row; the form is then disposed, so the next
                    // CajaRow reads the result from the database.
                    Call(f, "Save");
                }
                row = CajaRow(m);
                Assert.Equal(420m, row.ActTotal); Assert.Equal(-65m, row.DifTotal);
                // a second save starts from the newest one and adds a row
                using (var f = new CierreForm(row, "admin", Today))
                {
                    // The new form is prefilled from the latest saved closing, so the count amount
                    // and base come back as 300 and 100.
                    Assert.Equal("300", F<TextBox[]>(f, "tbAmt")[3].Text);
                    Assert.Equal("100", F<TextBox>(f, "tbBase").Text);
                    // Lowering the base from 100 to 50 makes the actual 300 + 50 - 50 + 150 + 20 =
                    // 470 and the difference 470 + 10 + 5 - 500 = -15.
                    Set(f, "tbBase", "50");
                    Call(f, "Save");
                }
                row = CajaRow(m);
                Assert.Equal(470m, row.ActTotal); Assert.Equal(-15m, row.DifTotal);
                // The history text holds one "admin " entry per save, so splitting on it counts
                // the two saves.
                Assert.Equal(2, row.Hist.Split(new[] { "admin " }, StringSplitOptions.RemoveEmptyEntries).Length);
                Assert.Equal("2", Db.Text("SELECT COUNT(*) FROM caja_cierre WHERE empleado_id=1"));
                // The newest row keeps the coupon 10 and refund 5 carried over from the first
                // save, so 15.00.
                Assert.Equal("15.00", Db.Text("SELECT CONVERT(cupon+reembolso,CHAR) FROM caja_cierre ORDER BY id DESC LIMIT 1"));
            }
        }

        [Fact]
        public void SupplierAndCategoryAddedInTheirFormsAppearInPriceFormLists()
        {
            TestEnv.Installed(DB, true);
            // An existing supplier 7, so the form is expected to give the new rows ids 8 and 9.
            Db.Exec("INSERT INTO proveedor (EmpresaID, NombreES) VALUES (7, 'Viejo')");
            using (var f = new CatalogEditForm("供应商管理", "proveedor", "EmpresaID"))
            {
                Call(f, "LoadRows");
                Call(f, "AddRow");
                var dgv = F<DataGridView>(f, "dgv");
                // EndEdit commits the new row's pending edit so its cells hold values to search.
                dgv.EndEdit();
                var r = dgv.Rows.Cast<DataGridViewRow>().Single(x => Convert.ToString(x.Cells["EmpresaID"].Value) == "8");
                r.Cells["NombreES"].Value = "Prov Nuevo"; r.Cells["NombreCN"].Value = "新供应商";
                Call(f, "SaveRows");
                // a second one: only the edited cells are written (TarjetaSocioID is unique and stays NULL)
                Call(f, "AddRow"); dgv.EndEdit();
                dgv.Rows.Cast<DataGridViewRow>().Single(x => Convert.ToString(x.Cells["EmpresaID"].Value) == "9").Cells["NombreES"].Value = "Prov Dos";
                Call(f, "SaveRows");
                // Both added suppliers are read back in id order, so the second save neither
                // failed nor overwrote the first.
                Assert.Equal("Prov Nuevo|Prov Dos", Db.Text("SELECT GROUP_CONCAT(NombreES ORDER BY EmpresaID SEPARATOR '|') FROM proveedor WHERE EmpresaID>7"));
            }
            using (var f = new CategoryTreeForm())
            {
                // A null selection loads the tree with nothing chosen, so the first NewUnder
                // creates a top-level category.
                Call(f, "LoadTree", new object[] { null });
                Call(f, "NewUnder"); Set(f, "tbEs", "Bebidas"); Set(f, "tbCn", "饮料"); Call(f, "Save");
                // Bebidas stays selected after its save, so Refrescos lands under it, as the
                // PadreID check confirms.
                Call(f, "NewUnder"); Set(f, "tbEs", "Refrescos"); Call(f, "Save");
                // a category cannot move under its own child
                string bebidas = Db.Text("SELECT ClaseID FROM articuloclase WHERE NombreES='Bebidas'");
                string refrescos = Db.Text("SELECT ClaseID FROM articuloclase WHERE NombreES='Refrescos'");
                Assert.Equal(bebidas, Db.Text("SELECT PadreID FROM articuloclase WHERE NombreES='Refrescos'"));
                // Loads with Bebidas selected and tries to make Refrescos its parent; the save
                // must leave Bebidas at the top level, PadreID 0.
                Call(f, "LoadTree", bebidas); Call(f, "SetPadre", refrescos); Call(f, "Save");
                Assert.Equal("0", Db.Text("SELECT PadreID FROM articuloclase WHERE NombreES='Bebidas'"));
            }
            using (var p = new PriceForm(Admin))
            {
                // No load method is called, so the supplier and category lists must already hold
                // the rows added above once the form is constructed.
                var prov = F<ComboBox>(p, "cboProv").Items.Cast<ComboItem>().ToList();
                // Item text joins the Spanish and Chinese names with " / ".
                Assert.Contains(prov, c => c.Val == "8" && c.Text.Contains("Prov Nuevo / 新供应商"));
                Assert.Contains(F<ComboBox>(p, "cboClase").Items.Cast<ComboItem>(), c => c.Text == "Bebidas / 饮料");
            }
        }

        /// <summary>
        /// Pairs of text box name and value, typed into a new product and compared after reloading;
        /// the stock checks below show tbMini's 30 ends up as stock.
        /// </summary>
        static readonly string[] ProductBoxes = { "tbBar=7501", "tbEs=Agua", "tbCn=水", "tbCost=5", "tbDetail=10", "tbMayor=8", "tbSocio=9", "tbNet=11", "tbOferta=7",
            "tbMU=6", "tbUC=12", "tbCaja=24", "tbPaq=50", "tbBox=200", "tbCP=4", "tbFactura=12", "tbMini=30", "tbAlm=A1", "tbEstante=E2", "tbNota=nota" };

        [Fact]
        public void ProductCreatedInPriceFormReadsBackTheSame()
        {
            TestEnv.Installed(DB, true);
            using (var p = new PriceForm(Admin))
            {
                // ClearForNew runs after Shown so the form's startup loading cannot overwrite the
                // blank product.
                Shown(p);
                Call(p, "ClearForNew");
                Set(p, "txtKey", "zzz");        // the search box no longer gives the code
                Set(p, "tbCodeNew", "A100");
                foreach (var kv in ProductBoxes) Set(p, kv.Split('=')[0], kv.Split('=')[1]);
                F<ComboBox>(p, "cboUnit").Text = "Pieza";
                // isNew turning false shows the save succeeded and A100 is now treated as an
                // existing product.
                Call(p, "Save");
                Assert.False(F<bool>(p, "isNew"));
            }
            // The 30 typed into tbMini became the product's stock.
            Assert.Equal(30m, Util.ParseDec(Db.Text("SELECT CONVERT(SUM(stock),CHAR) FROM stock WHERE ArticuloID='A100'"), 0));
            Db.Exec("REPLACE INTO proveedor (EmpresaID, NombreES) VALUES (77, 'Prov A100')");
            // Set directly so the reload has a supplier to keep and a minimum that differs from
            // the stock.
            Db.Exec("UPDATE articulo SET EmpresaID=77, MiniStock=3 WHERE ArticuloID='A100'");
            using (var p = new PriceForm(Admin))
            {
                Shown(p);
                // DoEvents lets handlers queued by Find run before the fields are read.
                Set(p, "txtKey", "A100"); Call(p, "Find"); Application.DoEvents();
                Assert.Equal("A100", F<TextBox>(p, "tbCodeNew").Text); 
                // Comparing "name=value" strings makes a failure name the box that differs.
                foreach (var kv in ProductBoxes) Assert.Equal(kv, kv.Split('=')[0] + "=" + F<TextBox>(p, kv.Split('=')[0]).Text);
                Assert.Equal("Pieza", F<ComboBox>(p, "cboUnit").Text);
                // clearing the loaded supplier asks first, and No keeps it
                var prov = F<ComboBox>(p, "cboProv");
                // Assert.Single checks that exactly one prompt appeared when the empty first entry
                // was selected.
                Assert.Single(TestEnv.Modal(() => prov.SelectedIndex = 0, d => d.Controls.OfType<Button>().First(b => b.Text.Replace("&", "") == "No").PerformClick()));
                Assert.Equal("77", ((ComboItem)prov.SelectedItem).Val);
                // a margin prices from the stored cost 5
                Set(p, "tbMargenDet", "100");
                // A margin of 100 on the cost 5 gives 5 × 2 = 10.
                Assert.Equal("10", F<TextBox>(p, "tbDetail").Text);
                // editing keeps the columns where the SELECT reads them
                Set(p, "tbDetail", "10.5"); Set(p, "tbMini", "28"); Call(p, "Save");
                // A second save with nothing changed must still report success.
                Call(p, "Save");   // again, with the stock unchanged
                Assert.StartsWith("已保存", F<Label>(p, "lblMsg").Text);
            }
            var back = Db.Rows("SELECT CONVERT(PrecioDetalle,CHAR), CONVERT(CantidadPorUnidad2,CHAR), CONVERT(CantidadPorUnidad,CHAR), CONVERT(UnidadCantidad,CHAR), (SELECT CONVERT(SUM(stock),CHAR) FROM stock WHERE ArticuloID='A100') FROM articulo WHERE ArticuloID='A100'", 5)[0];
            // Expected: detail price 10.5, 24 from tbCaja, 6 from tbMU, 12 from tbUC and the stock
            // 28 from tbMini.
            Assert.Equal(new[] { 10.5m, 24m, 6m, 12m, 28m }, back.Select(v => Util.ParseDec(v, 0)));
            Assert.Equal("3.0000", Db.Text("SELECT CONVERT(MiniStock,CHAR) FROM articulo WHERE ArticuloID='A100'"));   // the stock field is not the minimum
        }

        [Fact]
        public void LabelsForTwoProductsPrintToThePdfPrinter()
        {
            TestEnv.Installed(DB, true);
            // Two products whose codes begin with LB, so searching "LB" finds exactly these two.
            Db.Exec("INSERT INTO articulo (ArticuloID, CodigoBarra, NombreES, NombreCN, PrecioDetalle, PrecioMayor, FechaModificado) VALUES ('LB1','7700001','Galleta Luna','',12.5,10,NOW()), ('LB2','7700002','Jabon Sol','',33,30,NOW())");
            // Folders where the PDF printer may write its output.
            var dirs = new[] { "/root/PDF", "/var/spool/cups-pdf/ANONYMOUS", Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? "/root", "PDF") };
            // Two seconds before printing, so a file written right at the start still counts as
            // new despite coarse timestamps.
            var t0 = DateTime.Now.AddSeconds(-2);
            using (var f = new LabelPrintForm(Admin))
            {
                Shown(f);
                F<CheckBox>(f, "chkNoDate").Checked = true;
                F<ComboBox>(f, "cboTipo").SelectedIndex = 0;   // 普通: "PRODUCTO: name" and "PRECIO: $ n", each wider than its box at the design's size
                Set(f, "txtKey", "LB");
                Call(f, "LoadData");
                Assert.Equal(2, F<DataGridView>(f, "dgv").Rows.Count);
                var cp = F<ComboBox>(f, "cboPrinter");
                cp.SelectedIndex = cp.Items.Cast<object>().ToList().FindIndex(o => Convert.ToString(o) == "PDF");
                Call(f, "DoPrint");
                // Both labels fit on one page.
                Assert.StartsWith("已打印 1 页", F<Label>(f, "lblMsg").Text);
            }
            // Each printed product is logged once in zcb_etiqueta_print.
            Assert.Equal("2", Db.Text("SELECT COUNT(DISTINCT ArticuloID) FROM zcb_etiqueta_print"));
            string pdf = null;
            // Polls for up to 30 seconds (60 × 500 ms) because the printer writes the file on its
            // own schedule.
            for (int i = 0; i < 60 && pdf == null; i++)
            {
                pdf = dirs.Where(Directory.Exists).SelectMany(d => Directory.GetFiles(d, "*.pdf")).FirstOrDefault(p => File.GetLastWriteTime(p) > t0);
                if (pdf == null) System.Threading.Thread.Sleep(500);
            }
            Assert.NotNull(pdf);
            // Gives the printer time to finish writing before the file is opened.
            System.Threading.Thread.Sleep(500);
            string text;
            using (var doc = UglyToad.PdfPig.PdfDocument.Open(pdf)) text = string.Join(" ", doc.GetPages().Select(pg => pg.Text));
            // Words are checked one at a time, so the test still passes when a name wraps across
            // lines.
            foreach (var s in new[] { "Galleta", "Luna", "Jabon", "Sol", "12.5", "33" }) Assert.Contains(s, text);
        }

        [Fact]
        public void VoucherFromCuponFormPaysOnceAtTheTill()
        {
            TestEnv.Installed(DB, true);
            string code;
            using (var f = new CuponForm(Admin))
            {
                Set(f, "tbImp", "50"); Set(f, "tbMin", "20");
                // Two vouchers of 50, each needing a spend of at least 20.
                F<NumericUpDown>(f, "nudN").Value = 2;
                Call(f, "Issue");
                code = Db.Text("SELECT CONVERT(MIN(DocumentoNo),CHAR) FROM cupon");
                // Codes are the year and month followed by a six-digit sequence, the first being
                // 000001.
                Assert.Equal(DateTime.Today.ToString("yyyyMM") + "000001", code);
                Assert.Equal(2, F<DataGridView>(f, "dgv").Rows.Count);
            }
            using (var pay = new PayForm(80m))
            {
                // A sale of 80 meets the minimum 20, so the voucher becomes a single "Cupon"
                // payment of 50.
                Assert.True((bool)Call(pay, "TryApplyCupon", code));
                Assert.Equal(50m, pay.Pays.Single(p => p.Forma == "Cupon").Amount);
            }
            using (var pay = new PayForm(80m))
            {
                // The same code on a fresh payment is refused and adds no payment.
                Call(pay, "TryApplyCupon", code);
                Assert.Empty(pay.Pays);
                Assert.Equal(Lang.T("该代金券已使用过"), F<Label>(pay, "lblHint").Text);
            }
            // below the minimum spend the second voucher is refused and stays unused
            using (var pay = new PayForm(10m))
            {
                // The second voucher's code and two slots; after Invoke, reflection copies the
                // method's by-reference results back into the array, so a[2] holds the refusal
                // text.
                object[] a = { (long.Parse(code) + 1).ToString(), 0m, null };
                Assert.False((bool)pay.GetType().GetMethod("LookupCupon", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(pay, a));
                // The text mentions the minimum 20 because the sale of 10 is below it.
                Assert.Contains("20", (string)a[2]);
            }
        }
    }
}
