/*
 * Runs end-to-end tests of the invoicing windows against local PAC, SAT and SMTP servers started
 * as Python processes. FacturaStands is an xUnit class fixture. It starts the three servers once
 * on free ports, waits until each accepts TCP connections, and kills them on dispose. The PAC and
 * SAT get the same store directory, so the SAT can serve what the PAC stamped. Each test's
 * constructor installs the database with settings that point at those ports and then clears
 * FactCfg's cache. Tests insert tickets directly, drive the forms through their private fields and
 * methods by reflection, and check hiposfactura_log, the PAC's files and the delivered mail.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using FenlaLor;

namespace FenlaLor.Tests
{
    /// <summary>The PAC, SAT and SMTP stand-ins on free ports, one PAC store the SAT also serves.</summary>
    public sealed class FacturaStands : IDisposable
    {
        /// <summary>
        /// Unique temp root for this fixture, built from 8 hex characters of a GUID. It holds the
        /// PAC store, the mailbox and each test's received-invoice folder.
        /// </summary>
        public readonly string Tmp = Path.Combine(Path.GetTempPath(), "fac_i9_" + Guid.NewGuid().ToString("N").Substring(0, 8));
        /// <summary>
        /// Field initializers run before the constructor, so all three ports are already chosen
        /// when Run builds the server arguments.
        /// </summary>
        public readonly int Pac = Free(), Sat = Free(), Smtp = Free();
        /// <summary>
        /// Started servers are kept here so Dispose can kill each one.
        /// </summary>
        readonly List<Process> procs = new List<Process>();

        public FacturaStands()
        {
            // Walks up from TestEnv.Dir to the first folder that contains a "stubs" directory.
            string root = TestEnv.Dir;
            while (!Directory.Exists(Path.Combine(root, "stubs"))) root = Path.GetDirectoryName(root);
            string store = Path.Combine(Tmp, "pac");
            // The user name and password passed to the PAC are the same ones the test constructor
            // writes as fac_usuario and fac_password.
            Run(Path.Combine(root, "stubs/pac/server.py") + " " + Pac + " " + store + " pos pos1234");
            // The SAT server gets the same store path as the PAC, which is how supplier invoices
            // stamped through the PAC later show up in a SAT download.
            Run(Path.Combine(root, "stubs/sat/server.py") + " " + Sat + " " + store);
            // aiosmtpd's Mailbox handler writes each received message as a file in a maildir under
            // Tmp/mail, and Mails reads them back from there.
            Run("-m aiosmtpd -n -l 127.0.0.1:" + Smtp + " -c aiosmtpd.handlers.Mailbox " + Path.Combine(Tmp, "mail"));
            // Polls each port up to 50 times, 100 ms apart, so about 5 seconds per server. The
            // first successful connect ends the wait, and a port that never opens is simply given
            // up on.
            foreach (int p in new[] { Pac, Sat, Smtp })
                for (int i = 0; i < 50; i++) { try { new TcpClient("127.0.0.1", p).Close(); break; } catch { System.Threading.Thread.Sleep(100); } }
        }
        /// <summary>
        /// UseShellExecute is false so python3 is started directly with these arguments.
        /// </summary>
        void Run(string args) => procs.Add(Process.Start(new ProcessStartInfo("/usr/bin/python3", args) { UseShellExecute = false }));
        public static int Free() => TestEnv.FreePort();
        /// <summary>
        /// Kill failures are swallowed, for example when a server has already exited.
        /// </summary>
        public void Dispose() { foreach (var p in procs) try { p.Kill(); } catch { } }
        /// <summary>
        /// Returns the full text of every delivered message, or an empty array while no mail has
        /// arrived and the folder does not exist yet.
        /// </summary>
        public string[] Mails() => Directory.Exists(Path.Combine(Tmp, "mail/new")) ? Directory.GetFiles(Path.Combine(Tmp, "mail/new")).Select(File.ReadAllText).ToArray() : new string[0];
    }

    /// <summary>
    /// With IClassFixture, one FacturaStands and its servers are shared by every test in this
    /// class, while xUnit builds a new FacturaTests for each test.
    /// </summary>
    public class FacturaTests : IClassFixture<FacturaStands>
    {
        /// <summary>
        /// OURS is the receiver RFC of supplier invoices and the identifier in the SAT test
        /// certificate.
        /// </summary>
        const string DB = "pos_i9_fac", OURS = "ACO560518KW7";
        readonly FacturaStands st;

        public FacturaTests(FacturaStands s)
        {
            st = s;
            // fac_rec_dir gets a new GUID subfolder on every construction, so received XML files
            // from different tests never share a folder.
            TestEnv.Installed(DB, true, "fac_url=http://127.0.0.1:" + s.Pac, "fac_usuario=pos", "fac_password=pos1234",
                "fac_rfc_api=http://127.0.0.1:" + s.Pac + "/rfc/{rfc}", "fac_emisor_rfc=EKU9003173C9", "fac_emisor_nombre=Tienda Prueba",
                "fac_emisor_cp=06000", "fac_smtp_host=127.0.0.1", "fac_smtp_port=" + s.Smtp, "fac_smtp_ssl=0", "fac_smtp_from=fac@tienda.example",
                "fac_sat_url_auth=http://127.0.0.1:" + s.Sat + "/Autenticacion/Autenticacion.svc", "fac_sat_url_sol=http://127.0.0.1:" + s.Sat + "/S.svc",
                "fac_sat_url_ver=http://127.0.0.1:" + s.Sat + "/V.svc", "fac_sat_url_des=http://127.0.0.1:" + s.Sat + "/D.svc",
                "fac_rec_dir=" + Path.Combine(s.Tmp, Guid.NewGuid().ToString("N")));
            // Clears the cache so FactCfg rereads the settings just written instead of values from
            // an earlier test.
            FactCfg.InvalidateCache();
        }

        /// <summary>
        /// Inserts a ticket dated today with one line per amount. Each line is two units at half
        /// the amount, so the line total equals the amount. Example: Ticket(116m, 58m) gives a
        /// total of 174, with lines of 2 × 58 and 2 × 29, both at 16 % IVA.
        /// </summary>
        static long Ticket(params decimal[] importes)
        {
            // The next number is the highest DocumentoNo plus one, converted to CHAR so Db.Text
            // hands long.Parse a string.
            long doc = long.Parse(Db.Text("SELECT CONVERT(IFNULL(MAX(DocumentoNo),0)+1,CHAR) FROM ticket"));
            // An empty or low-numbered table, which yields 1, jumps to 260000001 instead.
            if (doc < 1000) doc = 260000001;
            Db.Exec("INSERT INTO ticket (DocumentoNo, Fecha, FechaEntrada, Total, FormaDePago) VALUES (" + doc + ", CURDATE(), NOW(), " + importes.Sum() + ", 'Efectivo')");
            for (int i = 0; i < importes.Length; i++)
                Db.Exec("INSERT INTO ticketarticulo (DocumentoNo, NombreES, Precio, Cantidad, IVA, OrdenNo) VALUES (" + doc + ", 'Articulo " + i + "', " + Inv(importes[i] / 2) + ", 2, 16, " + i + ")");
            return doc;
        }

        static string Inv(decimal d) => d.ToString(System.Globalization.CultureInfo.InvariantCulture);
        /// <summary>
        /// Looks up fields with NonPublic | Instance on the runtime type, so the designer's private
        /// controls of the form itself are reachable.
        /// </summary>
        static object F(object o, string name) => o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        /// <summary>
        /// Invokes a non-public instance method by name, passing the remaining arguments as its
        /// parameter array.
        /// </summary>
        static object M(object o, string name, params object[] a) => o.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, a);
        /// <summary>
        /// Reads the newest log row of a ticket by the highest Id. The tests compare with "" for a
        /// ticket that has no row.
        /// </summary>
        static string Log(long doc, string col) => Db.Text("SELECT " + col + " FROM hiposfactura_log WHERE DocumentoNo=" + doc + " ORDER BY Id DESC LIMIT 1");

        /// <summary>Answers every modal dialog while <paramref name="act"/> runs: message boxes Yes/OK, prompts OK,
        /// the free-amount dialog with 3000 split at 2000.</summary>
        static void Answering(Action act)
        {
            // A Windows Forms timer ticks from the message loop, and a modal dialog's own loop
            // keeps pumping it, so it can answer dialogs that open inside act.
            var t = new Timer { Interval = 150 };
            t.Tick += delegate
            {
                // ToList copies OpenForms first, because answering a dialog closes it and changes
                // the collection during the loop.
                foreach (Form f in Application.OpenForms.Cast<Form>().ToList().Where(x => x.Modal && x.Visible))
                {
                    // With these two values, FreeAmountSplitInTwoGivesTwoInvoices expects two
                    // invoices of 1500.00 each.
                    if (f is CustomFacturaDialog) { ((TextBox)F(f, "tbM")).Text = "3000"; ((TextBox)F(f, "tbC")).Text = "2000"; M(f, "Accept"); }
                    else if (f.GetType().Name == "FactPrompt") f.DialogResult = DialogResult.OK;
                    else AllControls(f).OfType<Button>().FirstOrDefault(b => new[] { "Yes", "OK", "Sí", "Aceptar" }.Any(w => b.Text.Replace("&", "") == w))?.PerformClick();
                }
            };
            t.Start();
            // Stopping and disposing in finally keeps the timer from clicking dialogs of later
            // tests even when act throws.
            try { act(); } finally { t.Stop(); t.Dispose(); }
        }
        /// <summary>
        /// Recursive depth-first walk that yields every descendant control, not only the direct
        /// children.
        /// </summary>
        static IEnumerable<Control> AllControls(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(AllControls(x)));

        /// <summary>FacturaForm shown, the customer typed in, the ticket searched and highlighted.</summary>
        static FacturaForm Factura(long doc, string email)
        {
            // Show plus DoEvents lets the form's load handlers fill their combos before the test
            // sets fields. The caller disposes the returned form.
            var f = new FacturaForm(); f.Show(); Application.DoEvents();
            ((TextBox)F(f, "tbNombre")).Text = "CLIENTE PRUEBA"; ((TextBox)F(f, "tbRfc")).Text = "XOJI740919U48"; ((TextBox)F(f, "tbCp")).Text = "06000";
            ((TextBox)F(f, "tbEmail")).Text = email;
            // Selects the regime, use and payment catalogue entries by code.
            FacturaData.SelectCat((ComboBox)F(f, "cbReg"), "612"); FacturaData.SelectCat((ComboBox)F(f, "cbUso"), "G03"); FacturaData.SelectCat((ComboBox)F(f, "cbPago"), "01");
            ((TextBox)F(f, "tbTkBusca")).Text = doc.ToString(); M(f, "LoadTickets"); Application.DoEvents();
            return f;
        }

        [Fact]
        public void TicketInvoicedThroughPacStoredAndMailedWithPdfAndXml()
        {
            // The old ticket is created only to leave its number in the hidden tbDoc box.
            long old = Ticket(50m), doc = Ticket(116m, 58m);
            using (var f = Factura(doc, "cliente@correo.example"))
            {
                ((TextBox)F(f, "tbDoc")).Text = old.ToString();   // the hidden box still holds an earlier ticket
                // Asserting at 108 that the old ticket has no log row shows that Emitir invoiced
                // the ticket that was searched, not the stale box value.
                M(f, "Emitir", true);
            }
            Assert.Equal("emitida", Log(doc, "Status"));
            Assert.Equal("", Log(old, "Status"));
            // The PAC's own Id comes from the stored Payload JSON and is needed, along with the
            // UUID, to fetch the files.
            string uuid = Log(doc, "UUID"), id = FactPac.Pick(Log(doc, "Payload"), "Id");
            string xml = Encoding.UTF8.GetString(FacturaData.GetFile(uuid, "xml", id));
            Assert.Contains("UUID=\"" + uuid + "\"", xml);
            // 116 + 58 = 174, the total with IVA, and 174 / 1.16 = 150.00 net.
            Assert.Contains("SubTotal=\"150.00\"", xml);
            Assert.Contains("Total=\"174.00\"", xml);
            Assert.StartsWith("%PDF", Encoding.ASCII.GetString(FacturaData.GetFile(uuid, "pdf", id), 0, 4));
            // Single requires exactly one delivered message that carries this UUID.
            string mail = st.Mails().Single(m => m.Contains(uuid));
            Assert.Contains("cliente@correo.example", mail);
            Assert.Contains("Factura_" + uuid + ".pdf", mail);
            Assert.Contains("Factura_" + uuid + ".xml", mail);
        }

        [Fact]
        public void FreeAmountSplitInTwoGivesTwoInvoices()
        {
            // The ticket's 10 is unrelated to the 3000 that Answering types into the free-amount
            // dialog.
            using (var f = Factura(Ticket(10m), "libre@correo.example")) Answering(() => M(f, "EmitirCustom"));
            var rows = Db.Rows("SELECT Status, CONVERT(Total,CHAR), UUID FROM hiposfactura_log WHERE Observacion LIKE 'Facturama OK%'", 3);
            Assert.Equal(2, rows.Count);
            Assert.All(rows, r => { Assert.Equal("emitida", r[0]); Assert.Equal("1500.00", r[1]); });
            // The two invoices must carry distinct UUIDs.
            Assert.NotEqual(rows[0][2], rows[1][2]);
            Assert.Equal(2, st.Mails().Count(m => m.Contains("libre@correo.example")));
        }

        [Fact]
        public void QrWebFormRequestIsInvoicedInAutoMode()
        {
            // picked is invoiced by the cashier from the list. doc and next each arrive through
            // the QR web form.
            long doc = Ticket(232m), next = Ticket(116m), picked = Ticket(58m);
            // Saves a customer with id 0 and keeps the id it returns, so picked's invoice can
            // later be checked against it.
            int otro = FacturaData.SaveCliente(0, "OTRO CLIENTE", "OTRO010101AB1", "G03", "612", "otro@correo.example", "", "06000", "");
            int port = FacturaStands.Free();
            // Auto mode is switched on before the window starts its QR timer.
            FactCfg.Set("fac_qr_auto", "1");
            FactQrSrv.Start(port);
            Timer qt;
            using (var f = new FacturaForm())   // two customers, one after the other, while the window stays open
                try
                {
                    f.Show(); Application.DoEvents();
                    // The timer is kept so that, after the window is disposed, the test can check
                    // that it stopped.
                    M(f, "StartQrAuto"); qt = (Timer)F(f, "_qrAutoTimer");
                    // first the cashier invoices a ticket picked in the list for a saved customer
                    M(f, "LoadClientes", "OTRO CLIENTE");
                    // The second grid row is made current, and the assertion at 163 requires it to
                    // be the saved customer.
                    var cli = (DataGridView)F(f, "dgCli"); cli.CurrentCell = cli.Rows[1].Cells[0]; Application.DoEvents();
                    ((TextBox)F(f, "tbTkBusca")).Text = picked.ToString(); M(f, "LoadTickets"); Application.DoEvents();
                    M(f, "PickTicket"); M(f, "Emitir", true);
                    // For each ticket: fetch the form, post it, then run one tick by hand so the
                    // request is handled right away instead of on the timer.
                    foreach (long t in new[] { doc, next })
                        using (var wc = new WebClient())
                        {
                            // The GET page must carry the ticket number as a hidden form field.
                            Assert.Contains("name='ticket' value='" + t + "'", wc.DownloadString("http://127.0.0.1:" + port + "/factura?t=" + t));
                            wc.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                            wc.UploadString("http://127.0.0.1:" + port + "/factura", "ticket=" + t + "&nombre=Ana+Lopez&rfc=LOAA800101AB1&cp=06000&regimen=612&uso=G03&email=ana%40correo.example&email2=");
                            // Calling QrAutoTick directly makes processing synchronous, so both
                            // requests are done before the window closes.
                            M(f, "QrAutoTick");
                        }
                }
                finally { FactQrSrv.Stop(); }
            Assert.False(qt.Enabled);   // the closed window takes no more requests
            foreach (long t in new[] { picked, doc, next }) Assert.Equal("emitida", Log(t, "Status"));
            Assert.Equal(otro.ToString(), Log(picked, "ClienteID"));
            Assert.Equal("LOAA800101AB1", Log(doc, "RFC"));
            // The web request's customer must not inherit the saved customer chosen earlier in the
            // same window.
            Assert.NotEqual(otro.ToString(), Log(doc, "ClienteID"));
            // The handled QR request is marked "usado".
            Assert.Equal("usado", Db.Text("SELECT Status FROM hiposfactura_qr WHERE Ticket='" + doc + "'"));
        }

        [Fact]
        public void CreditNoteAndCancelReachThePacAndShowInBookAndReport()
        {
            long doc = Ticket(116m);
            using (var f = Factura(doc, "nc@correo.example")) M(f, "Emitir", true);
            string uuid = Log(doc, "UUID");
            using (var l = new FacturaLedgerForm())
            {
                l.Show(); M(l, "Load"); Application.DoEvents();
                var g = (DataGridView)F(l, "g");
                // Finds the row by the UUID in column 7 each time, because sorting moves it and a
                // stored index would point at another invoice.
                Func<int> row = () => g.Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells[7].Value == uuid).Index;
                g.CurrentCell = g.Rows[row()].Cells[0];
                // The credit note's confirmations and prompts are answered by the timer.
                Answering(() => M(l, "NotaCredito"));
                g.Sort(g.Columns[0], System.ComponentModel.ListSortDirection.Ascending);   // a header click: the book's order is gone
                g.CurrentCell = g.Rows[row()].Cells[0];
                Answering(() => M(l, "Cancelar"));
            }
            Assert.Equal("cancelada", Db.Text("SELECT Status FROM hiposfactura_log WHERE UUID='" + uuid + "'"));
            // The credit note is found by its Observacion, which names the cancelled invoice's
            // UUID.
            string nc = Db.Text("SELECT UUID FROM hiposfactura_log WHERE Observacion='NC de " + uuid + "'");
            string pacXml = Encoding.UTF8.GetString(FactPac.Download(nc, "xml"));
            Assert.Contains("TipoDeComprobante=\"E\"", pacXml);
            Assert.Contains("<cfdi:CfdiRelacionado UUID=\"" + uuid + "\"/>", pacXml);
            // Code page 28591 is ISO-8859-1, which maps every byte to one character, so raw PDF
            // text can be searched.
            Assert.Contains("Estado: canceled", Encoding.GetEncoding(28591).GetString(FactPac.Download(uuid, "pdf")));
            using (var r = new FacturaReportForm())
            {
                r.Show(); M(r, "Load");
                // Report rows are string arrays with the status in index 6 and the UUID in index
                // 7.
                var rows = (List<string[]>)F(r, "rows");
                Assert.Contains(rows, x => x[7] == uuid && x[6] == "cancelada");
                Assert.Contains(rows, x => x[7] == nc);
            }
        }

        [Fact]
        public void VentaGlobalCoversTheDaysTicketsNotInvoiced()
        {
            // a (100) and b (200) are open, big is 900, and done (50) is already invoiced.
            long a = Ticket(100m), b = Ticket(200m), big = Ticket(900m), done = Ticket(50m);
            // Writes an invoiced log row for done, so only its earlier invoice should remain.
            FacturaData.SetResult(FacturaData.LogFactura(done.ToString(), 1, "admin", 0, "X", "XOJI740919U48", "G03", "612", "01", "", "06000", 50m, "emitida", ""), "emitida", "U-1", "", "");
            // Saves 500 as the amount setting before the global invoice form loads.
            using (var c = new VentaGlobalConfigForm()) { ((TextBox)F(c, "tbMonto")).Text = "500"; M(c, "Save"); }
            using (var f = new FacturaGlobalForm())
            {
                f.Show(); Application.DoEvents(); M(f, "Load");
                Answering(() => M(f, "Emitir"));
            }
            string uuid = Log(a, "UUID");
            // a and b end up marked "global" under one shared UUID, 100 + 200 = 300. big stays
            // unlogged and done keeps "emitida".
            Assert.Equal("global", Log(a, "Status"));
            Assert.Equal(uuid, Log(b, "UUID"));
            Assert.Equal("", Log(big, "Status"));
            Assert.Equal("emitida", Log(done, "Status"));
            // The archive lists the covered tickets in insertion order, one row each.
            Assert.Equal(new[] { a.ToString(), b.ToString() }, Db.Rows("SELECT numero_ticket FROM venta_global_archivo WHERE folio_cfdi_global='" + uuid + "' ORDER BY id", 1).Select(r => r[0]));
            string xml = Encoding.UTF8.GetString(FactPac.Download(uuid, "xml"));
            Assert.Contains("<cfdi:InformacionGlobal Periodicidad=\"04\"", xml);
            Assert.Contains("Total=\"300.00\"", xml);
            using (var ar = new VentaGlobalArchivoForm())   // the archive: one row a ticket, the invoice counted once
            {
                ((TextBox)F(ar, "tbFolio")).Text = uuid; M(ar, "Load");
                // Two archive rows and a total of 300: the invoice is counted once, not once per
                // row.
                Assert.StartsWith("Registros: 2   |   Monto total: $300   |", ((Label)F(ar, "lblSum")).Text);
            }
        }

        [Fact]
        public void TicketFoundInTheListIsStampedWithItsOwnPaymentForm()
        {
            long transfer = Ticket(58m), cash = Ticket(116m);
            // This ticket's payment form is set after insertion, while the Factura helper still
            // sets the combo to "01".
            Db.Exec("UPDATE ticket SET FormaDePago='Transferencia' WHERE DocumentoNo=" + transfer);
            using (var f = Factura(transfer, "pago@correo.example"))
            {
                M(f, "Emitir", true);
                ((TextBox)F(f, "tbTkBusca")).Text = cash.ToString(); M(f, "LoadTickets"); Application.DoEvents();
                M(f, "Emitir", true);
            }
            // The transfer ticket is logged with "03", not the combo's "01". The cash ticket,
            // searched next in the same window, is stamped with "01".
            Assert.Equal("03", Log(transfer, "FormaPago"));
            Assert.Contains("FormaPago=\"01\"", Encoding.UTF8.GetString(FactPac.Download(Log(cash, "UUID"), "xml")));
        }

        /// <summary>A supplier's invoice to us, stamped by the PAC stand-in.</summary>
        static string SupplierInvoice(decimal total)
        {
            // Splits the total into net and IVA so that they add up exactly. For example, 1160
            // gives 1000.00 and 160.00, and 580 gives 500.00 and 80.00.
            decimal net = Math.Round(total / 1.16m, 2);
            string sub = Inv(net), iva = Inv(total - net);
            // The receiver is OURS, so the stamped document is an invoice addressed to this store.
            // It is dated with the local time.
            string resp = FactPac.Create("{\"Date\":\"" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "\",\"CfdiType\":\"I\",\"PaymentForm\":\"03\",\"PaymentMethod\":\"PUE\",\"ExpeditionPlace\":\"44100\"," +
                "\"Issuer\":{\"Rfc\":\"PRO010101AA1\",\"Name\":\"PROVEEDOR SA\",\"FiscalRegime\":\"601\"},\"Receiver\":{\"Rfc\":\"" + OURS + "\",\"Name\":\"ACME COMPRAS\",\"CfdiUse\":\"G01\",\"FiscalRegime\":\"601\",\"TaxZipCode\":\"06000\"}," +
                "\"Items\":[{\"ProductCode\":\"01010101\",\"Description\":\"Mercancia\",\"Unit\":\"PIEZA\",\"UnitCode\":\"H87\",\"Quantity\":1,\"UnitPrice\":" + sub + ",\"Subtotal\":" + sub +
                ",\"Taxes\":[{\"Name\":\"IVA\",\"Rate\":0.16,\"Total\":" + iva + ",\"Base\":" + sub + "}],\"Total\":" + Inv(total) + "}]}");
            // Returns the UUID read from the PAC's JSON response.
            return FactPac.Pick(resp, "Uuid");
        }

        [Fact]
        public void ReceivedXmlImportsWithItsTotalsAndAPdf()
        {
            string uuid = SupplierInvoice(1160m);
            string path = Path.Combine(st.Tmp, uuid + ".xml");
            File.WriteAllBytes(path, FactPac.Download(uuid, "xml"));
            // Importing the same file a second time also returns no error.
            Assert.Equal("", FactRec.Importar(path, true));
            Assert.Equal("", FactRec.Importar(path, true));
            // Single proves the repeated import did not add a second row.
            var row = Db.Rows("SELECT CONVERT(SubTotal,CHAR), CONVERT(Total,CHAR), RFCEmisor, ArchivoXML FROM factura_recibida WHERE UUID='" + uuid + "'", 4).Single();
            Assert.Equal(new[] { "1000.00", "1160.00", "PRO010101AA1" }, row.Take(3));
            Assert.True(File.Exists(row[3]));
            // Any generation error becomes the failure message of the next assertion.
            string pdf = CfdiPdf.Generar(row[3], out string err);
            Assert.True(File.Exists(pdf), err);
            // PdfPig returns separate words, so they are joined with spaces before the phrase is
            // searched.
            using (var d = UglyToad.PdfPig.PdfDocument.Open(pdf)) Assert.Contains("IVA trasladado $160.00", string.Join(" ", d.GetPages().SelectMany(p => p.GetWords()).Select(w => w.Text)));
        }

        [Fact]
        public void SatDownloadImportsItsPackage()
        {
            string uuid = SupplierInvoice(580m), dir = Path.Combine(st.Tmp, "fiel");
            Directory.CreateDirectory(dir);
            // Self-signed certificate whose x500UniqueIdentifier is OURS, plus a DER PKCS#8 key
            // encrypted with the password typed below.
            Ssl(dir, "req -x509 -newkey rsa:2048 -nodes -keyout k.pem -days 30 -subj /CN=ACME/x500UniqueIdentifier=" + OURS + " -outform DER -out fiel.cer");
            Ssl(dir, "pkcs8 -topk8 -in k.pem -outform DER -out fiel.key -passout pass:clave123 -v2 des3");
            using (var f = new SatDescargaForm())
            {
                f.Show();
                ((TextBox)F(f, "tbCer")).Text = Path.Combine(dir, "fiel.cer"); ((TextBox)F(f, "tbKey")).Text = Path.Combine(dir, "fiel.key");
                ((TextBox)F(f, "tbPwd")).Text = "clave123"; ((TextBox)F(f, "tbRfc")).Text = OURS;
                // PollOnce gets an explicit one-element array, so its single parameter receives
                // null instead of M getting a null argument array.
                M(f, "Paso1"); M(f, "Paso2"); M(f, "PollOnce", new object[] { null });
                Answering(() => M(f, "Paso4"));
                Assert.Contains("extraidos", ((RichTextBox)F(f, "log")).Text);
            }
            // The downloaded package holds the supplier invoice stamped above, served from the PAC
            // store the SAT shares.
            Assert.Equal("580.00", Db.Text("SELECT CONVERT(Total,CHAR) FROM factura_recibida WHERE UUID='" + uuid + "'"));
        }
        static void Ssl(string dir, string args)
        {
            var p = Process.Start(new ProcessStartInfo("openssl", args) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardError = true });
            // Standard error is read to the end before waiting, so a full pipe cannot keep openssl
            // from exiting.
            p.StandardError.ReadToEnd(); p.WaitForExit();
        }

        [Fact]
        public void ConfigurationTestsPacUploadsCsdAndWrongPasswordIsRefusedWithPacMessage()
        {
            Assert.StartsWith("OK: host, ruta y credenciales", FactPac.Test());
            string dir = Path.Combine(st.Tmp, "csd");
            Directory.CreateDirectory(dir);
            // The CSD certificate carries the emitter RFC that the constructor configured.
            Ssl(dir, "req -x509 -newkey rsa:2048 -nodes -keyout k.pem -days 30 -subj /CN=TIENDA/x500UniqueIdentifier=EKU9003173C9 -outform DER -out csd.cer");
            Ssl(dir, "pkcs8 -topk8 -in k.pem -outform DER -out csd.key -passout pass:csd123 -v2 des3");
            using (var c = new FacturaCsdForm())
            {
                ((TextBox)F(c, "tbCer")).Text = Path.Combine(dir, "csd.cer"); ((TextBox)F(c, "tbKey")).Text = Path.Combine(dir, "csd.key");
                ((TextBox)F(c, "tbPwd")).Text = "mala"; M(c, "Upload");
                // A wrong key password is refused with the PAC's 400 reply, and the correct one
                // then uploads.
                Assert.StartsWith("Fallo: 400", ((Label)F(c, "lblMsg")).Text);
                ((TextBox)F(c, "tbPwd")).Text = "csd123"; M(c, "Upload");
                Assert.Equal("Respuesta: 200 OK", ((Label)F(c, "lblMsg")).Text);
            }
            using (var cfg = new FacturaCfgForm())
            {
                ((TextBox)F(cfg, "tbPwd")).Text = "equivocada"; M(cfg, "Probar");
                // Probar with a wrong password shows the 401 message.
                Assert.Equal("CREDENCIALES INCORRECTAS (401).", ((Label)F(cfg, "lblStatus")).Text);
            }
            long doc = Ticket(116m);
            using (var f = Factura(doc, "x@correo.example"))
            {
                M(f, "Emitir", true);
                // The stamping attempt that follows is refused. The PAC's denial text reaches
                // rtbLog and the log row ends as "error".
                Assert.Contains("* Authorization has been denied for this request.", ((RichTextBox)F(f, "rtbLog")).Text);
            }
            Assert.Equal("error", Log(doc, "Status"));
        }
    }
}
