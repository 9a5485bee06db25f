/*
 * End-to-end till tests that share one database, pos_i7, which is created fresh once per process
 * and reused by every test. Till rewrites the ini with a file printer and an autoclose of 0, sets
 * up cashier 7 with discount and return rights, and returns a cleared MainForm. Prod adds a
 * product with a new code and a stock of 20. Scan and Pay drive the form's private handlers
 * through TestEnv.Call, and Modal fills or closes each dialog that appears. The tests then check
 * ticket, payment, stock, audit and member rows, the printed receipt bytes, or the terminal
 * server's answers.
 */
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using FenlaLor;
using static FenlaLor.Tests.TestEnv;

namespace FenlaLor.Tests
{
    /// <summary>The till (MainForm, PayForm, HoldForm's calls, OfflineForm) on database pos_i7, driving its own methods.</summary>
    public class TillTests
    {
        const string DB = "pos_i7";
        static readonly string Prn = Path.Combine(TestEnv.Dir, "printer-out", "TILLPRN.prn");
        /// <summary>
        /// Set after the first install, so later tests in the process keep the same database and
        /// its data.
        /// </summary>
        static bool ready;

        static MainForm Till(params string[] extra)
        {
            if (!ready)
            {   // a fresh database: the once-per-process table makers run again on it
                TestEnv.Installed(DB, true); ready = true;
            }
            // Runs for every test: it rewrites the ini with the printer and any extra options and
            // resets the table flags without dropping data.
            TestEnv.UseDb(DB, false, new[] { "printer=TILLPRN", "paydone_autoclose_ms=0" }.Concat(extra).ToArray());
            // REPLACE plus delete-then-insert leave exactly one employee row and one permission
            // row for cashier 7, however many tests ran before.
            Db.Exec("REPLACE INTO empleado (EmpleadoID, Nombre, ClaseID) VALUES (7, 'caja7', 4)");
            Db.Exec("DELETE FROM hiperpos_permiso WHERE EmpleadoID=7");
            Db.Exec("INSERT INTO hiperpos_permiso (EmpleadoID, Descuento, Devolucion) VALUES (7, 1, 1)");
            var mf = new MainForm(new Cashier(7, "caja7"), false);
            // ClearAll(false) starts each test from an empty sale.
            Call(mf, "ClearAll", false);
            return mf;
        }

        // a product of the run: code, price, stock 20
        static string Prod(string name, decimal price)
        {
            // The code is 77 plus a hash of the name and the current ticks, padded to ten digits,
            // so each run gets new products; ArticuloID is the code without the 77.
            string code = "77" + Math.Abs((name + DateTime.Now.Ticks).GetHashCode()).ToString().PadLeft(10, '0');
            Db.Exec("INSERT INTO articulo (ArticuloID, CodigoBarra, NombreES, PrecioDetalle, PrecioMayor, CantidadPorUnidad) VALUES ('" + code.Substring(2) + "', '" + code + "', '" + name + "', " + price + ", " + price + ", 6)");
            Db.Exec("INSERT INTO stock (AlmacenID, ArticuloID, stock) VALUES (1, '" + code.Substring(2) + "', 20)");
            return code;
        }

        /// <summary>
        /// Calls the protected OnKeyDown, so the control's KeyDown handlers run as they would for a
        /// real key press.
        /// </summary>
        static void Key(Control c, Keys k) => typeof(Control).GetMethod("OnKeyDown", ALL).Invoke(c, new object[] { new KeyEventArgs(k) });
        // types into the scan box and presses the key; returns the windows that popped up (closed at once)
        static List<Form> Scan(MainForm mf, string text, Keys k = Keys.Return)
        {
            var t = Get<TextBox>(mf, "txtScan"); t.Text = text;
            // Every window that pops up is closed at once, and the returned list tells the test
            // what was shown.
            return Modal(() => Call(mf, "txtScan_KeyDown", t, new KeyEventArgs(k)), f => f.Close());
        }


        // PgDn: pays in cash (and card through the terminal when card > 0), closes the PayDoneForm; returns the ticket number
        static string Pay(MainForm mf, decimal cash, decimal card = 0)
        {
            PayDoneForm done = null;
            // Cash is typed and EnterOrConfirm called once; with no card it is called again and
            // the dialog is done, otherwise the card amount is typed and CardViaMT charges it
            // through the terminal.
            Modal(() => Call(mf, "DoPay"), f =>
            {
                if (f is PayForm)
                {
                    Get<TextBox>(f, "txtCash").Text = cash.ToString();
                    Call(f, "EnterOrConfirm");
                    if (card == 0) { Call(f, "EnterOrConfirm"); return; }
                    Get<TextBox>(f, "txtCardAmt").Text = card.ToString();
                    Call(f, "CardViaMT");
                }
                else if (f is PayDoneForm) { done = (PayDoneForm)f; f.Close(); }
                else f.Close();
            });
            Assert.NotNull(done);
            // The shown document must equal the till's private lastDocNo.
            Assert.Equal(Get<string>(mf, "lastDocNo"), done.Doc);
            return done.Doc;
        }

        [Fact]
        public void SaleOfThreeWithDiscountPaidCash()
        {
            var mf = Till();
            string a = Prod("Arroz T1", 20m), b = Prod("Frijol T1", 15m), c = Prod("Aceite T1", 10m);
            if (File.Exists(Prn)) File.Delete(Prn);
            // "2" with Keys.Add before b sets the quantity of the next scan, so b is sold twice.
            Scan(mf, a); Scan(mf, "2", Keys.Add); Scan(mf, b); Scan(mf, c);
            Call(mf, "ApplyDiscountAll", 10m);
            Assert.Equal(54m, (decimal)Call(mf, "Total"));   // (20 + 2*15 + 10) * 0.9
            string doc = Pay(mf, 100m);
            // The ticket stores the payment kind, the total of 54 and the 100 received in cash.
            Assert.Equal("Efectivo|54.0000|100.0000", Q("SELECT CONCAT(FormaDePago,'|',Total,'|',Efectivo) FROM ticket WHERE DocumentoNo=" + doc));
            // Three lines, each with a 10% discount.
            Assert.Equal("3|10.00", Q("SELECT CONCAT(COUNT(*),'|',MIN(Descuento)) FROM ticketarticulo WHERE DocumentoNo=" + doc));
            Assert.Equal("Efectivo|54.0000", Q("SELECT CONCAT(FormaDePago,'|',Importe) FROM ticketcobro WHERE DocumentoNo=" + doc));
            // b's stock drops from 20 to 18 for the two units sold.
            Assert.Equal("18.0000", Q("SELECT stock FROM stock WHERE ArticuloID='" + b.Substring(2) + "'"));
            byte[] prn = File.ReadAllBytes(Prn);
            // The printer file's bytes are decoded with code page 936 before searching for the
            // texts.
            string receipt = Encoding.GetEncoding(936).GetString(prn);
            Assert.Contains("Ticket : " + doc, receipt);
            Assert.Contains("Frijol T1", receipt);
            Assert.Contains("$54", receipt);
            // Takes the last 7 bytes of the file, so it relies on BuildPulse being 7 bytes long.
            Assert.Equal(Drawer.BuildPulse(), prn.Skip(prn.Length - 7));   // then the drawer pulse
        }

        [Fact]
        public void MixedCashAndCardThroughTerminal()
        {
            // Starts the mp server script; the finally kills it even when an assert fails.
            var srv = Stub("mp", out int port);
            try
            {
                string dir = Path.Combine(TestEnv.Dir, "mp"); Directory.CreateDirectory(dir);
                var mf = Till("mp_url=http://127.0.0.1:" + port, "mp_dir=" + dir);
                using (var cfg = new MpConfigForm())   // F11: terminal id and token saved as the cashier does
                {
                    // Sets the terminal ID and token in the config form and saves them as the
                    // cashier would.
                    Get<TextBox>(cfg, "tbTerm").Text = "STANDIN__POINT1"; Get<TextBox>(cfg, "tbTok").Text = "APP_USR-1";
                    Call(cfg, "Save");
                }
                Scan(mf, Prod("Azucar T2", 50m));
                // A 50 sale paid with 20 in cash and 30 by card through the terminal.
                string doc = Pay(mf, 20m, 30m);
                Assert.Equal("Multi", Q("SELECT FormaDePago FROM ticket WHERE DocumentoNo=" + doc));
                // Sorted by kind, cash comes first; the card row's Observacion carries MT.
                Assert.Equal("Efectivo 20.0000 ,Tarjeta 30.0000 MT", Q("SELECT GROUP_CONCAT(CONCAT(FormaDePago,' ',Importe,' ',Observacion) ORDER BY FormaDePago) FROM ticketcobro WHERE DocumentoNo=" + doc));
            }
            finally { srv.Kill(); }
        }

        [Fact]
        public void FirstCardSetupListsTheTerminalWithTheTypedToken()
        {
            var srv = Stub("mp", out int port);
            try
            {
                // A new mp_dir for each run means no token is saved yet, as on a first setup.
                Till("mp_url=http://127.0.0.1:" + port, "mp_dir=" + Path.Combine(TestEnv.Dir, "mp-" + Guid.NewGuid().ToString("N")));
                using (var cfg = new MpConfigForm())   // F11 on a till with no token saved yet
                {
                    Get<TextBox>(cfg, "tbTok").Text = "APP_USR-NEW";
                    // TestToken asks the server with the typed token and lists its terminals in
                    // lblStatus, numbered from 1; FillTerminalId then copies the listed ID into
                    // tbTerm.
                    Call(cfg, "TestToken");
                    Assert.Contains("1) STANDIN__POINT1", Get<Label>(cfg, "lblStatus").Text);
                    Call(cfg, "FillTerminalId");
                    Assert.Equal("STANDIN__POINT1", Get<TextBox>(cfg, "tbTerm").Text);
                }
            }
            finally { srv.Kill(); }
        }

        [Fact]
        public void ReturnPutsStockBack()
        {
            var mf = Till();
            string a = Prod("Leche T3", 25m);
            // "1-" marks the next scan as a return of one unit, so the total becomes -25.
            Scan(mf, "1-"); Scan(mf, a);
            Assert.Equal(-25m, (decimal)Call(mf, "Total"));
            string doc = Pay(mf, 25m);
            Assert.Equal("-1.0000", Q("SELECT Cantidad FROM ticketarticulo WHERE DocumentoNo=" + doc));
            // The return raises the stock from 20 to 21, and the audit table records it against
            // this ticket.
            Assert.Equal("21.0000", Q("SELECT stock FROM stock WHERE ArticuloID='" + a.Substring(2) + "'"));
            Assert.Equal("1", Q("SELECT COUNT(*) FROM hiperpos_audit WHERE Tipo='退货' AND DocumentoNo=" + doc));
            // a return parked away is not signed off on the next ticket
            Scan(mf, "1-"); Scan(mf, a);
            // The return is parked instead of paid, and the next ticket, a plain sale of a, must
            // have no audit row.
            Assert.True((bool)Call(mf, "ParkCurrent", "dev T3"));
            Scan(mf, a);
            string next = Pay(mf, 25m);
            Assert.Equal("0", Q("SELECT COUNT(*) FROM hiperpos_audit WHERE DocumentoNo=" + next));
        }

        [Fact]
        public void ParkedSaleRecalled()
        {
            var mf = Till();
            Scan(mf, Prod("Pan T4", 12m)); Scan(mf, Prod("Sal T4", 8m));
            Assert.True((bool)Call(mf, "ParkCurrent", "mesa 4"));
            Assert.Empty(Get<List<Line>>(mf, "lines"));
            // Recall is done by the hold record, and the hold then leaves the list.
            HoldRec r = Hold.List().First(x => x.Memo == "mesa 4");
            Call(mf, "RecallHold", r);
            Assert.Equal(new[] { "Pan T4", "Sal T4" }, Get<List<Line>>(mf, "lines").Select(x => x.NomES));
            Assert.DoesNotContain(Hold.List(), x => x.Id == r.Id);
            // the hold picked in the list is the one recalled, though another till took an earlier one meanwhile
            Call(mf, "ClearAll", false);
            Scan(mf, Prod("Uva T4", 5m)); Call(mf, "ParkCurrent", "mesa 5");
            Scan(mf, Prod("Kiwi T4", 6m)); Call(mf, "ParkCurrent", "mesa 6");
            // HoldForm gets the list source plus mf's park and recall actions.
            using (var hf = new HoldForm(Hold.List, m => (bool)Call(mf, "ParkCurrent", m), h => Call(mf, "RecallHold", h)))
            {
                hf.Show();
                var g = Get<DataGridView>(hf, "g");
                // The grid's current row is set to mesa 6, and mesa 5 is then deleted behind the
                // form's back, so DoRecall must use the selected hold and not its position.
                g.CurrentCell = g.Rows.Cast<DataGridViewRow>().First(x => (string)x.Cells[1].Value == "mesa 6").Cells[0];
                Hold.Delete(Hold.List().First(x => x.Memo == "mesa 5").Id);
                Call(hf, "DoRecall");
            }
            Assert.Equal(new[] { "Kiwi T4" }, Get<List<Line>>(mf, "lines").Select(x => x.NomES));
        }

        [Fact]
        public void VoucherAcceptedOnceThenRefused()
        {
            Till();
            // A 12-digit number taken from the ticks, between 100000000000 and 999999999999, gives
            // a voucher not used in earlier runs.
            string no = (DateTime.Now.Ticks % 900000000000L + 100000000000L).ToString();
            Db.Exec("INSERT INTO cupon (DocumentoNo, Fecha, Importe) VALUES (" + no + ", CURDATE(), 40)");
            var pf = new PayForm(100m);
            // Enter in the voucher box adds a Cupon payment of the voucher's 40 and marks it used
            // in the table.
            Get<TextBox>(pf, "txtCupon").Text = no; Key(Get<TextBox>(pf, "txtCupon"), Keys.Enter);
            Assert.Equal(40m, pf.Pays.Single(p => p.Forma == "Cupon").Amount);
            Assert.Equal("1", Q("SELECT Usado FROM cupon WHERE DocumentoNo=" + no));
            var pf2 = new PayForm(100m);
            // The second try raises a message box, which Modal closes and returns; the box's text
            // is read from a private field.
            var shown = Modal(() => { Get<TextBox>(pf2, "txtCupon").Text = no; Key(Get<TextBox>(pf2, "txtCupon"), Keys.Enter); }, f => f.Close());
            Assert.Contains("已使用", (string)shown.Single().GetType().GetField("msgbox_text", ALL).GetValue(shown.Single()));   // Mono's MessageBox
            Assert.Empty(pf2.Pays);
        }

        [Fact]
        public void MemberEarnsPoints()
        {
            var mf = Till();
            string err, card = "M" + DateTime.Now.Ticks % 100000000;
            // Save returns the new member ID, and an empty or null err means success.
            long id = Mbr.Save(new Member { Card = card, Name = "Cliente T6" }, out err);
            Assert.Equal("", err ?? "");
            Get<TextBox>(mf, "txtScan").Text = card;
            // With the card typed in the scan box, the member is opened from it and any window
            // shown is closed.
            Modal(() => Call(mf, "OpenMemberFromScan"), f => f.Close());
            Scan(mf, Prod("Cafe T6", 120m));
            string doc = Pay(mf, 120m);
            // Spending 120 gives 120 points, stored both on the member and in the log row for this
            // ticket.
            Assert.Equal("120", Q("SELECT Puntos FROM hiperpos_member WHERE MemberID=" + id));
            Assert.Equal("120", Q("SELECT Puntos FROM hiperpos_member_log WHERE DocumentoNo='" + doc + "'"));
        }

        [Fact]
        public void EmptyScanAndUnknownCodeRefused()
        {
            var mf = Till();
            // Whitespace alone opens no window.
            Assert.Empty(Scan(mf, "  "));
            // An unknown code opens exactly one NoPriceForm and adds no line to the sale.
            Assert.IsType<NoPriceForm>(Scan(mf, "NOEXISTE99").Single());
            Assert.Empty(Get<List<Line>>(mf, "lines"));
        }

        [Fact]
        public void OfflineSaleSyncsAsTicket()
        {
            Till();
            string a = Prod("Huevo T8", 33m);
            int np, ne;
            // Refresh must return an empty string or null.
            Assert.Equal("", Offline.Refresh(out np, out ne) ?? "");
            var of = new OfflineForm();
            // Sets the form's private current employee to cashier 7, in place of a login.
            of.GetType().GetField("current", ALL).SetValue(of, Offline.Emps().First(e => e.Id == 7));
            Call(of, "AddByCode", a);
            // The pay dialog is completed by calling its Build with "33" and "0"; other windows
            // are closed.
            Modal(() => Call(of, "DoPay"), f => { if (f is OffPayForm) Call(f, "Build", "33", "0"); else f.Close(); });
            // An empty queue means the sale was pushed at once, and the join finds its ticket
            // total through the product's line.
            Assert.Equal(0, Offline.PendingCount());
            Assert.Equal("33.0000", Q("SELECT t.Total FROM ticket t JOIN ticketarticulo a ON a.DocumentoNo=t.DocumentoNo WHERE a.ArticuloID='" + a.Substring(2) + "'"));
        }
    }
}
