/*
 * Schema installation and ticket-numbering tests. The first two install the schema on an empty
 * database, once by running the program under mono with --db-install and once in process over a
 * leftover routine. They then check the tables, the two numbering functions, the store seed row
 * and the admin login. The other two install a fresh database and sell through the offline queue
 * or the till's private SaveTicket. They check the document numbers that new_ticket_no and
 * new_ticket_no2 produce for today's date.
 */
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using FenlaLor;

namespace FenlaLor.Tests
{
    public class SchemaTests
    {
        const string DbA = "pos_i3", DbB = "pos_i3b";
        /// <summary>
        /// Reaches both private and static members of forms under test through reflection.
        /// </summary>
        static readonly BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Today's date as yyMMdd, which every expected ticket number starts with.
        /// </summary>
        static string Day => DateTime.Today.ToString("yyMMdd");

        /// <summary>`FenlaLor.exe --db-install` on an empty server, then the start (HipTables.Ensure) and the login list.</summary>
        [Fact]
        public void DbInstall_OnEmptyServer_InstallsSchema_ThenStartGivesAdminLogin()
        {
            // fresh drops the database, so the process below starts with no schema at all.
            TestEnv.UseDb(DbA, fresh: true);
            string log = Path.Combine(TestEnv.Dir, "FenlaLor.dbinstall.log");
            File.Delete(log);
            // The program runs from the test's base directory, so it reads the ini TestEnv just
            // wrote and writes its log there.
            var psi = new ProcessStartInfo("mono", "FenlaLor.exe --db-install") { WorkingDirectory = TestEnv.Dir, UseShellExecute = false };
            // Waits up to two minutes, and a hung install fails the assert.
            using (var p = Process.Start(psi)) Assert.True(p.WaitForExit(120000));
            // The log holds one line per step, each ending in \r\n; any error text breaks the
            // exact match.
            Assert.Equal("EnsureDatabase: ok\r\nSchemaInstall: ok\r\n", File.ReadAllText(log));

            // Each table is looked up by name in the current database, and the name is the assert
            // message, so a failure reports the missing table.
            foreach (var t in new[] { "articulo", "ticket", "ticketarticulo", "ticketcobro", "stock", "empleado", "hipospda", "cupon",
                                      "proveedor_fin", "proveedor_plazo", "devolucionproveedor", "stocksalida", "caja_cierre" })
                Assert.True(Db.Exists("SELECT 1 FROM information_schema.tables WHERE table_schema=DATABASE() AND table_name='" + t + "'"), t);
            // Both numbering functions must exist.
            Assert.Equal("2", Db.Text("SELECT COUNT(*) FROM information_schema.routines WHERE routine_schema=DATABASE() AND routine_name IN ('new_ticket_no','new_ticket_no2')"));
            // the seed row the store settings update
            Store.SaveDb(new[] { "Tienda I3", "Calle 1", "06000", "CDMX", "555" });
            Assert.Equal("Tienda I3", Store.Name());

            // a second install on the same database leaves it as it is
            File.Delete(log);
            // The log was deleted, so matching it again proves the second run wrote both ok lines,
            // and the store name shows the seed row was not reset.
            using (var p = Process.Start(psi)) Assert.True(p.WaitForExit(120000));
            Assert.Equal("EnsureDatabase: ok\r\nSchemaInstall: ok\r\n", File.ReadAllText(log));
            Assert.Equal("Tienda I3", Store.Name());

            // the start adds admin/1234; the login screen lists it and its password matches
            HipTables.Ensure();
            // LoadCashiers fills the private combo box cbo with Cashier items; the admin entry's
            // Id must match an unlocked employee row whose password is stored as an MD5 hash.
            using (var f = new LoginForm())
            {
                f.GetType().GetMethod("LoadCashiers", Any).Invoke(f, null);
                var cbo = (ComboBox)f.GetType().GetField("cbo", Any).GetValue(f);
                var admin = cbo.Items.Cast<Cashier>().Single(c => c.Name == "admin");
                Assert.True(Db.Exists("SELECT EmpleadoID FROM empleado WHERE EmpleadoID=" + admin.Id + " AND Contrasena='" + Util.Md5("1234") + "' AND Bloqueado=0 LIMIT 1"));
            }
        }

        /// <summary>A database with no tables but an old routine of the same name still installs whole.</summary>
        [Fact]
        public void FullInstall_OverLeftoverRoutine_ReplacesIt()
        {
            // An empty database is created first, so the leftover function can exist in it before
            // any schema does.
            TestEnv.UseDb(DbA, fresh: true);
            Assert.Equal("", Db.EnsureDatabase());
            // The function has the routine's name but returns 0, so a result of 0 below would mean
            // the install kept it.
            Db.Exec("CREATE FUNCTION `new_ticket_no`(d DATE) RETURNS INT RETURN 0");
            Assert.Equal("", SchemaInstall.EnsureFull());
            // On a day with no tickets the real routine gives the date followed by 0001.
            Assert.Equal(Day + "0001", Db.Text("SELECT CONVERT(new_ticket_no(CURDATE()),CHAR)"));
        }

        /// <summary>
        /// One free line with no article or barcode, paid in full in cash; the amount is written
        /// with the invariant culture, so it never gets a decimal comma.
        /// </summary>
        static OffSale Sale(decimal price)
        {
            var s = new OffSale { Operador = 1 };
            s.Lines.Add(new OffLine { Aid = "", Barra = "", NomES = "Libre", Cantidad = 1, Precio = price });
            s.Cobros.Add(new[] { "Efectivo", price.ToString(System.Globalization.CultureInfo.InvariantCulture) });
            return s;
        }

        /// <summary>Rule 1 (new_ticket_no) through the offline queue push: date + the running number of the day.</summary>
        [Fact]
        public void NewTicketNo_OfflineSync_GivesDayRunningNumbers()
        {
            TestEnv.Installed(DbB, fresh: true);
            // Clears sales queued by earlier runs, so SyncAll pushes exactly the ones saved here.
            if (Directory.Exists(Offline.SalesDir)) Directory.Delete(Offline.SalesDir, true);
            string err;
            // Queues three sales of 10, 20 and 30, with a short pause after each.
            for (int i = 1; i <= 3; i++) { Assert.NotNull(Offline.SaveSale(Sale(10m * i), out err)); Thread.Sleep(5); }
            string last;
            // SyncAll returns how many were pushed and puts the last document number in last; on
            // the fresh database the third one gets 0003.
            Assert.Equal(3, Offline.SyncAll(out err, out last));
            Assert.Equal("", err);
            Assert.Equal(Day + "0003", last);
            var rows = Db.Rows("SELECT CONVERT(DocumentoNo,CHAR), CONVERT(Total,CHAR), Observacion FROM ticket ORDER BY DocumentoNo", 3);
            Assert.Equal(new[] { Day + "0001", Day + "0002", Day + "0003" }, rows.Select(r => r[0]).ToArray());
            Assert.Equal(new[] { 10m, 20m, 30m }, rows.Select(r => Util.ParseDec(r[1])).ToArray());
            // Every synced ticket carries an offline mark at the start of Observacion.
            Assert.All(rows, r => Assert.StartsWith("OFFLINE OFF-", r[2]));

            // a sale rolled back leaves no number behind: the next one follows the last kept
            using (var c = Db.Open())
            using (var tx = c.BeginTransaction())
            using (var cmd = new System.Data.Odbc.OdbcCommand("SELECT CONVERT(new_ticket_no(CURDATE()),CHAR)", c, tx))
            {
                // Inside the transaction the function hands out 0004; after the rollback, the sale
                // synced below gets 0004 again, so the counter change was undone with it.
                Assert.Equal(Day + "0004", cmd.ExecuteScalar());
                tx.Rollback();
            }
            Assert.NotNull(Offline.SaveSale(Sale(5m), out err));
            Assert.Equal(1, Offline.SyncAll(out err, out last));
            Assert.Equal(Day + "0004", last);
        }

        /// <summary>Rule 2 (new_ticket_no2) through the till's SaveTicket: date + 千百 + time + 十个 + 2 random digits.</summary>
        [Fact]
        public void NewTicketNo2_TillSale_GivesRisingNumbersOfRule2()
        {
            TestEnv.Installed(DbB, fresh: true);
            // Rule 2 is stored before the sales and set back to rule 1 afterwards.
            Store.SaveRule("2");
            var docs = new List<string>();
            using (var f = new MainForm(new Cashier(1, "admin"), false))
            {
                // The till's private lines list is filled directly, with one temporary free line
                // at 7, before each private SaveTicket call.
                var lines = (List<Line>)f.GetType().GetField("lines", Any).GetValue(f);
                var save = f.GetType().GetMethod("SaveTicket", Any);
                for (int i = 0; i < 3; i++)
                {
                    lines.Clear();
                    lines.Add(new Line { Aid = "", NomES = "Libre", Cantidad = 1, Precio = 7m, Temp = true });
                    // Reflection writes out parameters back into args, so slot 3 holds the
                    // document number and slot 4 the error text after the call.
                    var args = new object[] { new List<PayLine> { new PayLine { Forma = "Efectivo", Amount = 7m, Received = 10m } }, 7m, null, null, null };
                    Assert.True((bool)save.Invoke(f, args), (string)args[4]);
                    docs.Add((string)args[3]);
                }
            }
            Store.SaveRule("1");
            // hms is taken after the sales, so no ticket's time part may be later than it.
            string hms = DateTime.Now.ToString("HHmmss");
            for (int i = 0; i < docs.Count; i++)
            {
                string d = docs[i];
                // Example for running number 1 at 14:30:05: yyMMdd + 00 + 143005 + 01 + two random
                // digits, 18 in all.
                Assert.Equal(18, d.Length);
                Assert.StartsWith(Day + "00", d);                       // date + 千百 of running number i+1
                Assert.Equal((i + 1).ToString("00"), d.Substring(14, 2)); // 十个
                Assert.True(string.CompareOrdinal(d.Substring(8, 6), hms) <= 0);
                // Numbers rise because the time part never goes back, and within one second the
                // running number in positions 14–15 grows.
                if (i > 0) Assert.True(ulong.Parse(d) > ulong.Parse(docs[i - 1]));
            }
            // The ticket table holds exactly these three numbers, in this order.
            Assert.Equal(docs.ToArray(), Db.Rows("SELECT CONVERT(DocumentoNo,CHAR) FROM ticket ORDER BY DocumentoNo", 1).Select(r => r[0]).ToArray());
            // Each ticket has one payment of 7.
            Assert.Equal("3", Db.Text("SELECT COUNT(*) FROM ticketcobro WHERE Importe=7"));
        }
    }
}
