/*
 * Integration tests that seed a MySQL test database with two articles, run the program's backup
 * and restore paths, and check that the rows come back. One article name holds a comma and the
 * other holds double quotes; the second article also has negative stock. Each test first calls
 * TestEnv.Installed or UseDb, which rewrites the ini and so decides which database the static Db
 * helper uses, and Seed has to run after that. Dialogs opened by the code under test are answered
 * by the timer from Answer. Pump spins the message loop until a job reports that it is done, and
 * private handlers are reached through Call.
 */
using System.Net;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using FenlaLor;

namespace FenlaLor.Tests
{
    /// <summary>Backups and restores: BackupForm, AutoBackup, BritelixFull, PriceBak, AdvAdminForm.</summary>
    public class BackupTests
    {
        const string Db1 = "pos_i4", Db2 = "pos_i4r";
        /// <summary>
        /// Returns a folder for this test under the system temp path and deletes any leftover from
        /// an earlier run, so that file counts such as Length == 1 start from zero.
        /// </summary>
        static string Tmp(string name) { string d = Path.Combine(Path.GetTempPath(), "pos_i4_t", name); if (Directory.Exists(d)) Directory.Delete(d, true); Directory.CreateDirectory(d); return d; }
        /// <summary>
        /// Gives A1 a comma in its name and A2 double quotes and a stock of -3, so that CSV and
        /// dump quoting are both exercised; every test calls it right after a fresh install.
        /// </summary>
        static void Seed()
        {
            Db.Exec("INSERT INTO articulo (ArticuloID, CodigoBarra, NombreES, PrecioDetalle, PrecioMayor) VALUES ('A1','7501','Coca, 600ml',12.5,11),('A2','7502','Pan \"dulce\"',5,4.5)");
            Db.Exec("INSERT INTO stock (ArticuloID, stock) VALUES ('A1',5),('A2',-3)");
        }
        static string Q(string sql) => Db.Text(sql);
        /// <summary>
        /// Finds a non-public instance method by name only, so overloads cause an
        /// AmbiguousMatchException and a public method is not found; an exception thrown inside
        /// arrives wrapped in TargetInvocationException.
        /// </summary>
        static object Call(object o, string m, params object[] a) => o.GetType().GetMethod(m, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(o, a);

        /// <summary>Answers the program's modal dialogs the way a user would: Yes/OK, typed texts, a chosen file.</summary>
        static Timer Answer(Form main, Func<string> file, params string[] texts)
        {
            // The timer ticks on the UI thread, including inside a modal dialog's own message
            // loop, so a blocked ShowDialog call is still answered every 150 ms.
            var t = new Timer { Interval = 150 };
            t.Tick += (s, e) =>
            {
                // ToArray takes a snapshot, because clicking a button can close a form while the
                // loop is still running.
                foreach (Form f in Application.OpenForms.Cast<Form>().ToArray())
                {
                    // Skips the form under test and hidden forms, so only dialogs are touched.
                    if (f == main || !f.Visible) continue;
                    var all = All(f).ToList();
                    // A plain ComboBox in DropDown style is taken as a file dialog's name box, and
                    // the exact type check leaves out derived combos; file() is called on every
                    // tick, so a test can change its answer between steps.
                    var name = all.OfType<ComboBox>().FirstOrDefault(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown);
                    if (name != null) name.Text = file();
                    var boxes = all.OfType<TextBox>().ToList();
                    // Texts fill the text boxes in control order; extra texts or extra boxes are
                    // ignored.
                    for (int i = 0; i < boxes.Count && i < texts.Length; i++) boxes[i].Text = texts[i];
                    // Trim('&') drops mnemonic markers, so "&OK" matches; the first button with a
                    // listed caption is clicked, and a dialog with none of these captions stays
                    // open.
                    var b = all.OfType<Button>().FirstOrDefault(x => new[] { "Yes", "OK", "Open", "Save", "确定", "开始清除" }.Contains(x.Text.Trim('&')));
                    if (b != null) b.PerformClick();
                }
            };
            t.Start();
            return t;
        }
        /// <summary>
        /// Depth-first walk that yields each control and then all of its descendants before moving
        /// to the next sibling.
        /// </summary>
        static IEnumerable<Control> All(Control c) { foreach (Control k in c.Controls) { yield return k; foreach (var x in All(k)) yield return x; } }
        /// <summary>
        /// Pumps messages every 20 ms until done() holds or 60 seconds pass, then asserts done()
        /// once more, so a timeout fails the test instead of hanging it.
        /// </summary>
        static void Pump(Func<bool> done) { var t0 = DateTime.Now; while (!done() && (DateTime.Now - t0).TotalSeconds < 60) { Application.DoEvents(); System.Threading.Thread.Sleep(20); } Assert.True(done()); }

        [Fact]
        public void BackupFormBackupRestoresItsRows()
        {
            string dir = Tmp("bk");
            TestEnv.Installed(Db1, true, "backup_local_dir=" + dir);
            Seed();
            // BackupForm gets null as its argument; Pump waits for exactly one dump file in the
            // folder and for all top-level buttons to be enabled again.
            using (var f = new BackupForm(null))
            {
                f.Show();
                // The answerer gives an empty file name and clicks any Yes/OK prompt that the
                // backup raises.
                using (Answer(f, () => ""))
                {
                    Call(f, "DoBackup");
                    Pump(() => Directory.GetFiles(dir, Db1 + "_*.sql").Length == 1 && f.Controls.OfType<Button>().All(b => b.Enabled));
                }
            }
            string file = Directory.GetFiles(dir, Db1 + "_*.sql")[0];
            // Wiping the data first means the asserts below prove that the dump, not the seed,
            // supplied the rows.
            Db.Exec("DELETE FROM articulo"); Db.Exec("UPDATE stock SET stock=0");
            // WriteCnf writes a client option file for the parsed connection, and the finally
            // deletes it even when the restore assert fails; RunClientFeed must exit with 0.
            var info = BackupDb.Parse(); string err, cnf = MysqlTools.WriteCnf(info, "utf8mb4");
            try { Assert.Equal(0, MysqlTools.RunClientFeed(info, cnf, "utf8mb4", file, null, out err)); } finally { MysqlTools.TryDelete(cnf); }
            Assert.Equal("Coca, 600ml", Q("SELECT NombreES FROM articulo WHERE ArticuloID='A1'"));
            // Stock comes back as text in the column's four-decimal form, so -3 reads as -3.0000.
            Assert.Equal("-3.0000", Q("SELECT stock FROM stock WHERE ArticuloID='A2'"));
        }

        [Fact]
        public void PriceCsvRoundTrips()
        {
            TestEnv.Installed(Db1, true);
            Seed();
            string csv = Path.Combine(Tmp("price"), "p.csv"), msg;
            // Backup writes the current prices to the CSV; msg becomes the failure text if it
            // returns false.
            Assert.True(PriceBak.Backup(csv, out msg), msg);
            Db.Exec("UPDATE articulo SET PrecioDetalle=1, PrecioMayor=1");
            // Deleting A2 after the backup makes the restore meet a CSV row that has no matching
            // article.
            Db.Exec("DELETE FROM articulo WHERE ArticuloID='A2'");
            Assert.True(PriceBak.RestoreCsv(csv, out msg), msg);
            Assert.Contains("★", msg);                       // A2 is gone here: reported, skipped
            // A1's prices return to 12.5 and 11 from the file, overwriting the 1s set above.
            Assert.Equal("12.5000|11.0000", Q("SELECT CONCAT(PrecioDetalle,'|',PrecioMayor) FROM articulo WHERE ArticuloID='A1'"));
        }

        /// <summary>A .BHB the way BritelixFull reads one: a 7z with STRU.XML and one .dat per table (sorted columns, \r\n rows).</summary>
        static string MakeBhb(string dir)
        {
            // The table definitions go into STRU.XML as CREATE statements inside an attribute, so
            // they are HTML-encoded below to keep their quotes from ending the attribute.
            string art = "CREATE TABLE IF NOT EXISTS `articulo` (\n  `ArticuloID` varchar(20) NOT NULL DEFAULT '',\n  `NombreES` varchar(255) NOT NULL DEFAULT '',\n" +
                         "  `PrecioDetalle` decimal(12,4) NOT NULL DEFAULT '0.0000',\n  PRIMARY KEY (`ArticuloID`)\n) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4";
            string dib = "CREATE TABLE IF NOT EXISTS `dibujo` (\n  `DibujoID` bigint(20) unsigned NOT NULL AUTO_INCREMENT,\n  `Dibujo` longblob,\n  PRIMARY KEY (`DibujoID`)\n)";
            File.WriteAllText(Path.Combine(dir, "STRU.XML"), "<Database>\n<Table CreateSQL=\"" + WebUtility.HtmlEncode(art) + "\" />\n<Table CreateSQL=\"" + WebUtility.HtmlEncode(dib) + "\" />\n</Database>");
            // Fields use backslash escapes: "\," is a comma inside a field and "\\" is one
            // backslash, so B2's name must come back with a single backslash; the file is written
            // without a BOM.
            File.WriteAllText(Path.Combine(dir, "articulo.dat"), "B1,Agua\\, 1L,10.5\r\nB2,Caf\u00e9 \\\\ molido,80\r\n", new UTF8Encoding(false));
            // The blob is stored as base64 followed by the ID, which is the sorted column order
            // Dibujo, DibujoID.
            File.WriteAllText(Path.Combine(dir, "dibujo.dat"), Convert.ToBase64String(new byte[] { 0x89, 0x50, 0, 0x5c }) + ",9\r\n");
            string bhb = Path.Combine(dir, "t.BHB"), o;
            // Packs the three files with the 7z found by Find7z; an exit code of 0 is required
            // before the archive is used.
            Assert.Equal(0, PriceBak.Run(PriceBak.Find7z(), "a -t7z \"" + bhb + "\" \"" + dir + "/STRU.XML\" \"" + dir + "/articulo.dat\" \"" + dir + "/dibujo.dat\"", out o));
            return bhb;
        }

        [Fact]
        public void BhbFullRestoreThenPricesFromIt()
        {
            string bhb = MakeBhb(Tmp("bhb"));
            TestEnv.Installed(Db2, true);
            Seed();
            string summary;
            // Runs the full restore against the Db2 install with progress and log callbacks that
            // do nothing; summary is the failure message.
            Assert.True(BritelixFull.Run(bhb, BackupDb.Parse(), (a, b, c) => { }, s => { }, out summary), summary);
            Assert.Equal("2", Q("SELECT COUNT(*) FROM articulo"));    // truncated, then the backup's rows
            Assert.Equal("Caf\u00e9 \\ molido", Q("SELECT NombreES FROM articulo WHERE ArticuloID='B2'"));
            // CONCAT joins the ID 9 with the blob's hex, so one string checks both columns of the
            // only dibujo row.
            Assert.Equal("98950005C", Q("SELECT CONCAT(DibujoID, HEX(Dibujo)) FROM dibujo"));

            Db.Exec("UPDATE articulo SET PrecioDetalle=1");
            string log;
            // RestoreBritelix reads the prices from the same archive, so B1's retail price goes
            // from 1 back to 10.5.
            Assert.True(PriceBak.RestoreBritelix(bhb, out log), log);
            Assert.Equal("10.5000", Q("SELECT PrecioDetalle FROM articulo WHERE ArticuloID='B1'"));
        }

        [Fact]
        public void AutoBackupCliWritesGzThatRestores()
        {
            string dir = Tmp("auto");
            TestEnv.Installed(Db1, true, "backup_local_dir=" + dir);
            Seed();
            // The CLI log is removed first, so the check mark found below comes from this run.
            string cli = Path.Combine(TestEnv.Dir, "backup_auto.cli.log");
            if (File.Exists(cli)) File.Delete(cli);
            // RunCli must return 0 and leave a gzip dump in backup_local_dir.
            Assert.Equal(0, AutoBackup.RunCli());
            Assert.Contains("✔", File.ReadAllText(cli));
            // Single fails on zero or several matches, which is why Tmp empties the folder first.
            string gz = Directory.GetFiles(dir, Db1 + "_*.sql.gz").Single();
            Assert.True(MysqlTools.IsGzip(gz));

            // The dump is restored into a different, freshly installed database, so the rows found
            // afterwards can only come from the file.
            TestEnv.Installed(Db2, true);
            string sql = Path.Combine(dir, "x.sql"), err;
            MysqlTools.GunzipFile(gz, sql, null);
            var info = BackupDb.Parse(); string cnf = MysqlTools.WriteCnf(info, "utf8mb4");
            try { Assert.Equal(0, MysqlTools.RunClientFeed(info, cnf, "utf8mb4", sql, null, out err)); } finally { MysqlTools.TryDelete(cnf); }
            Assert.Equal("Coca, 600ml", Q("SELECT NombreES FROM articulo WHERE ArticuloID='A1'"));
        }

        [Fact]
        public void AdvAdminStepsChangeRowsAndLeaveCsv()
        {
            TestEnv.Installed(Db1, true);
            Seed();
            Db.Exec("INSERT INTO dibujo (DibujoID, Dibujo) VALUES (7, 0x89500027)");
            Db.Exec("INSERT INTO ticket (DocumentoNo, Fecha, Total) VALUES (1, '2020-01-05', 40)");
            // Emptying Adv.BackupDir lets each Single lookup below see only this test's files.
            string bk = Adv.BackupDir(); foreach (var x in Directory.GetFiles(bk)) File.Delete(x);
            string pick = "", img = Path.Combine(Tmp("img"), "img.sql.gz");
            // Reads the one backup CSV whose name ends in _<n>.csv.
            Func<string, string> csv = n => File.ReadAllText(Directory.GetFiles(bk, "*_" + n + ".csv").Single());
            using (var f = new AdvAdminForm(1, "admin"))
            {
                f.Show();
                // The lambda reads pick when it runs, so later assignments change the name typed
                // into the next file dialog; the one text fills the first text box of a confirming
                // dialog.
                using (Answer(f, () => pick, "清除"))
                {
                    // Handlers get a null sender and empty event args, as a click would supply.
                    Call(f, "Btn_FixNeg", null, EventArgs.Empty);
                    Assert.Equal("0.0000", Q("SELECT stock FROM stock WHERE ArticuloID='A2'"));
                    // Fixing negative stock sets A2 to zero and keeps the old value in a
                    // stock_negative CSV.
                    Assert.Contains("A2,-3", csv("stock_negative"));

                    Call(f, "Btn_BackupPriceStock", null, EventArgs.Empty);
                    // The file just written is what the restore's file dialog is given.
                    pick = Directory.GetFiles(bk, "*_precio_stock.csv").Single();
                    Db.Exec("UPDATE articulo SET PrecioDetalle=1"); Db.Exec("UPDATE stock SET stock=9");
                    Call(f, "Btn_RestorePriceStock", null, EventArgs.Empty);   // the names hold commas and quotes
                    // A1 gets back both its retail price and its stock of 5 from that CSV.
                    Assert.Equal("12.5000|5.0000", Q("SELECT CONCAT(a.PrecioDetalle,'|',s.stock) FROM articulo a JOIN stock s USING(ArticuloID) WHERE ArticuloID='A1'"));

                    pick = img;
                    Call(f, "Btn_BackupImages", null, EventArgs.Empty);
                    // Waits until the form's single FlowLayoutPanel is enabled again, which the
                    // test takes as the end of the image backup.
                    Pump(() => f.Controls.OfType<FlowLayoutPanel>().Single().Enabled);
                    Call(f, "Btn_DelImages", null, EventArgs.Empty);
                    Assert.Equal("0", Q("SELECT COUNT(*) FROM dibujo"));
                    // Deleting the pictures also writes a dibujo_all CSV with each ID and the hex
                    // of its data.
                    Assert.Contains("7,89500027", csv("dibujo_all"));
                    // The restore is given the file in pick, which is still img.
                    Call(f, "Btn_RestoreImages", null, EventArgs.Empty);
                    Pump(() => f.Controls.OfType<FlowLayoutPanel>().Single().Enabled);
                    Assert.Equal("89500027", Q("SELECT HEX(Dibujo) FROM dibujo WHERE DibujoID=7"));

                    Call(f, "Btn_DelAllSales", null, EventArgs.Empty);
                    Pump(() => f.Controls.OfType<FlowLayoutPanel>().Single().Enabled);
                    Assert.Equal("0", Q("SELECT COUNT(*) FROM ticket"));
                    // Deleting all sales leaves one .sql backup, and it is the only such file in
                    // the folder.
                    Assert.Single(Directory.GetFiles(bk), x => x.EndsWith(".sql"));
                }
            }
        }

        [Fact]
        public void DumpRecordsAndChecks()
        {
            // Records end at \r\n; inside a field "\," is a comma, "\N" is null, "\\" is a
            // backslash and "\n" is a newline, while a bare newline is kept as data.
            var r = new StreamReader(new MemoryStream(Encoding.UTF8.GetBytes("a\\,b,\\N,x\\\\y\\n\r\nline\ntwo,\r\n\r\nlast")));
            Assert.Equal(new[] { "a,b", null, "x\\y\n" }, PriceBak.ReadDumpRecord(r).ToArray());
            Assert.Equal(new[] { "line\ntwo", "" }, PriceBak.ReadDumpRecord(r).ToArray());     // a lone \n is data
            Assert.Equal(new[] { "" }, PriceBak.ReadDumpRecord(r).ToArray());                    // blank line (BritelixFull skips it)
            Assert.Equal(new[] { "last" }, PriceBak.ReadDumpRecord(r).ToArray());
            // At the end of the stream ReadDumpRecord returns null rather than an empty record.
            Assert.Null(PriceBak.ReadDumpRecord(r));

            string f = Path.Combine(Tmp("verify"), "d.sql"); int n; bool ok;
            File.WriteAllText(f, "CREATE TABLE `a` (\n);\nCREATE TABLE `b` (\n);\n-- Dump completed on 2026-01-01\n");
            // n counts the two CREATE TABLE statements; ok holds for the complete file and fails
            // for the one cut off in an INSERT.
            MysqlTools.VerifyDump(f, out n, out ok);
            Assert.True(ok && n == 2);
            File.WriteAllText(f, "CREATE TABLE `a` (\n);\nINSERT INTO `a` VALUES (1");            // cut short
            MysqlTools.VerifyDump(f, out n, out ok);
            Assert.False(ok);
            // 65.7 seconds shows as 01:05 with the fraction dropped, not rounded; past an hour the
            // form becomes h:mm:ss, so 3661 gives 1:01:01.
            Assert.Equal("01:05|1:01:01", MysqlTools.Mmss(65.7) + "|" + MysqlTools.Mmss(3661));
        }

        [Fact]
        public void DumpFailsCleanlyOnBadLoginAndIniPathWins()
        {
            // A mysql entry in the ini must be returned by Client as it stands.
            TestEnv.UseDb(Db1, false, "mysql=/bin/true");
            Assert.Equal("/bin/true", MysqlTools.Client());
            // Only the password is changed after parsing, so the login fails while host and
            // database stay valid.
            var info = BackupDb.Parse(); info.Pwd = "wrong";
            string err, f = Path.Combine(Tmp("bad"), "x.sql");
            // SlimDump must return nonzero and pass the server's Access denied text through err.
            Assert.NotEqual(0, MysqlTools.SlimDump(info, "utf8mb4", f, null, out err));
            Assert.Contains("Access denied", err);
        }
    }
}
