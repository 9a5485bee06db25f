/*
 * Tests product and image import. An xlsx mapped column by column is imported with recalculated
 * prices, embedded or path-named pictures, and a supplier delivery, then undone from the import
 * log. An order comes from a local Python server. Images from folders, zips and PDFs are matched
 * to products by barcode or code, exported and re-imported. .xls workbooks are read. Every input
 * file is built in the test: a bare xlsx zip, OLE2 xls bytes, generated bitmaps and PDFs made with
 * PdfPig's writer. Forms are driven through TestEnv's helpers, which are brought in by `using
 * static`, and most tests start with TestEnv.Installed on the same database.
 */
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using FenlaLor;
using static FenlaLor.Tests.TestEnv;
using UglyToad.PdfPig.Writer;

namespace FenlaLor.Tests
{
    /// <summary>Product import and images (issue 5): xlsx/JD order import and undo, image folder/zip import and export, PDF and .xls reading.</summary>
    public class ImportTests
    {
        const string DB = "pos_i5";
        /// <summary>
        /// The asserted operator id of the supplier delivery, 7, comes from this cashier.
        /// </summary>
        static readonly Cashier Admin = new Cashier(7, "jefe");

        /// <summary>
        /// Sets a field using TestEnv's ALL binding flags, so private fields such as the form's
        /// file path can be set.
        /// </summary>
        static void SetF(object o, string f, object v) => o.GetType().GetField(f, ALL).SetValue(o, v);


        /// <summary>
        /// Unique temp folder named with 8 hex characters of a GUID.
        /// </summary>
        static string TempDir()
        {
            string d = Path.Combine(Path.GetTempPath(), "i5test_" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(d); return d;
        }

        /// <summary>
        /// Solid-colour picture of the given size and format. Tests later check its colour, size or
        /// JPEG signature.
        /// </summary>
        static byte[] Pic(Color c, ImageFormat fmt, int w = 40, int h = 30)
        {
            using (var b = new Bitmap(w, h)) using (var g = Graphics.FromImage(b)) using (var ms = new MemoryStream())
            { g.Clear(c); b.Save(ms, fmt); return ms.ToArray(); }
        }

        /// <summary>A minimal .xlsx: one sheet of inline strings, and a PNG anchored at (imgRow, imgCol).</summary>
        static void MakeXlsx(string path, string[][] rows, byte[] png, int imgRow, int imgCol)
        {
            // The package holds only these entries, with no content types or workbook
            // relationships.
            using (var z = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                // Each writer is disposed before the next entry is created, since a zip archive in
                // create mode allows one open entry at a time.
                Action<string, string> w = (n, s) => { using (var sw = new StreamWriter(z.CreateEntry(n).Open())) sw.Write(s); };
                w("xl/workbook.xml", "<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheets><sheet name=\"S1\" sheetId=\"1\"/></sheets></workbook>");
                var sb = new StringBuilder("<worksheet><sheetData>");
                for (int r = 0; r < rows.Length; r++)
                {
                    // Row numbers are 1-based, so header row 0 is r="1".
                    sb.Append("<row r=\"" + (r + 1) + "\">");
                    for (int c = 0; c < rows[r].Length; c++)
                        if (rows[r][c] != "") sb.Append("<c r=\"" + (char)('A' + c) + (r + 1) + "\" t=\"inlineStr\"><is><t>" + rows[r][c] + "</t></is></c>");
                    sb.Append("</row>");
                }
                w("xl/worksheets/sheet1.xml", sb + "</sheetData></worksheet>");
                // The anchor is zero-based. (1, 7) means the first data row under the header and
                // column H, and the assertion at 423 expects that red picture on P001.
                w("xl/drawings/drawing1.xml", "<xdr:wsDr xmlns:xdr=\"http://schemas.openxmlformats.org/drawingml/2006/spreadsheetDrawing\" xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\">"
                    + "<xdr:oneCellAnchor><xdr:from><xdr:col>" + imgCol + "</xdr:col><xdr:colOff>0</xdr:colOff><xdr:row>" + imgRow + "</xdr:row><xdr:rowOff>0</xdr:rowOff></xdr:from>"
                    + "<xdr:pic><xdr:blipFill><a:blip r:embed=\"rId1\"/></xdr:blipFill></xdr:pic></xdr:oneCellAnchor></xdr:wsDr>");
                // rId1 links the drawing's blip to the PNG stored at xl/media/image1.png.
                w("xl/drawings/_rels/drawing1.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Target=\"../media/image1.png\"/></Relationships>");
                using (var s = z.CreateEntry("xl/media/image1.png").Open()) s.Write(png, 0, png.Length);
            }
        }

        /// <summary>
        /// Supplier 5 is what tests pick as cboProv index 1, and the existing article inserted at
        /// 445 belongs to it too.
        /// </summary>
        static void Supplier() => Db.Exec("INSERT INTO proveedor (EmpresaID, NombreES) VALUES (5, 'Proveedor')");

        /// <summary>
        /// Runs ConfirmImport and closes the dialog it opens.
        /// </summary>
        static void Confirm(ImportForm f) => Modal(() => Call(f, "ConfirmImport"), d => d.Close());

        [Fact]
        public void XlsxWithEmbeddedAndPathImagesImportsAndItsUndoRemovesThem()
        {
            TestEnv.Installed(DB, true);
            Supplier();
            string dir = TempDir(), xlsx = Path.Combine(dir, "productos.xlsx");
            // The path named in column H is relative and resolved next to the xlsx.
            File.WriteAllBytes(Path.Combine(dir, "p002.png"), Pic(Color.Blue, ImageFormat.Png));
            // cost in column F, retail in G: the mapping, not fixed columns, decides what 重新计算价格 reads and writes
            MakeXlsx(xlsx, new[] {
                new[] { "条码", "货号", "西文名称", "中文名称", "进货数量", "进货价", "零售价", "图片" },
                new[] { "7509000000011", "P001", "Jabon", "肥皂", "10", "5", "9", "" },
                new[] { "7509000000028", "P002", "Cepillo", "牙刷", "5", "3", "6", "p002.png" },
                new[] { "7509000000035", "P003", "Toalla", "拖鞋", "2", "20", "35", "" } }, Pic(Color.Red, ImageFormat.Png), 1, 7);
            using (var f = new ImportForm(Admin))
            {
                SetF(f, "path", xlsx); Call(f, "LoadFile");
                var maps = Get<ComboBox[]>(f, "maps");
                Assert.Equal(6, maps[7].SelectedIndex);          // 进货价 -> F
                Assert.Equal(7, maps[8].SelectedIndex);          // 零售价 -> G
                // The picture column is mapped by hand to option 8.
                maps[14].SelectedIndex = 8;                        // 图片 -> H
                Get<ComboBox>(f, "cboProv").SelectedIndex = 1;
                Call(f, "ApplyPrices", true);                    // 100% margin: retail = 2 x cost
                // P001 costs 5, so with a 100 % margin its retail in column 6 of the data becomes
                // 10.
                Assert.Equal("10", Get<List<string[]>>(f, "data")[1][6]);
                Assert.Equal("P001", Get<List<string[]>>(f, "data")[1][1]);
                Call(f, "PreviewImport");
                Confirm(f);
            }
            Assert.Equal("3", Q("SELECT COUNT(*) FROM articulo WHERE ArticuloID IN ('P001','P002','P003')"));
            // P003 costs 20 and gets a retail of 40, replacing the 35 in the sheet.
            Assert.Equal("40", Q("SELECT CONVERT(CAST(PrecioDetalle AS DECIMAL(8,0)),CHAR) FROM articulo WHERE ArticuloID='P003'"));
            // P001 gets the embedded picture and P002 the file from disk. P003 has neither, and
            // the next assertion expects a DibujoID of 0 for it.
            Assert.Equal("2", Q("SELECT COUNT(*) FROM articulo a JOIN dibujo d ON d.DibujoID=a.DibujoID WHERE a.ArticuloID IN ('P001','P002')"));
            Assert.Equal("0", Q("SELECT CONVERT(DibujoID,CHAR) FROM articulo WHERE ArticuloID='P003'"));
            using (var im = Image.FromStream(new MemoryStream(Db.Blob("SELECT d.Dibujo FROM dibujo d JOIN articulo a ON a.DibujoID=d.DibujoID WHERE a.ArticuloID='P001'"))))
                Assert.True(((Bitmap)im).GetPixel(5, 5).R > 200);   // the embedded red one went to row 1's product
            // The delivery's OperadorID is the Admin cashier's 7.
            Assert.Equal("7", Q("SELECT CONVERT(OperadorID,CHAR) FROM albaranproveedor ORDER BY DocumentoNo DESC LIMIT 1"));

            using (var lf = new ImportLogForm())
            {
                var g = Get<DataGridView>(lf, "dgv");
                // Exactly one import is logged, and selecting it lets Restore act on it.
                Assert.Equal(1, g.Rows.Count);
                g.CurrentCell = g.Rows[0].Cells[0];
                // The restore confirmation is answered Yes.
                Modal(() => Call(lf, "Restore"), d => d.DialogResult = DialogResult.Yes);
            }
            // The undo removes the articles, their pictures and links, and the supplier delivery,
            // and marks the import "restored".
            Assert.Equal("0", Q("SELECT COUNT(*) FROM articulo WHERE ArticuloID IN ('P001','P002','P003')"));
            Assert.Equal("0", Q("SELECT COUNT(*) FROM dibujo"));
            Assert.Equal("0", Q("SELECT COUNT(*) FROM articulodibujo"));
            Assert.Equal("0", Q("SELECT COUNT(*) FROM albaranproveedor"));
            Assert.Equal("restored", Q("SELECT Status FROM hiperpos_import"));
        }

        [Fact]
        public void ExistingItemWithANullPriceIsUpdated()
        {
            TestEnv.Installed(DB, true);
            Supplier();
            // PrecioSocio is NULL on purpose. The import must still update this row.
            Db.Exec("INSERT INTO articulo (ArticuloID, CodigoBarra, NombreES, PrecioDetalle, PrecioSocio, EmpresaID) VALUES ('P009', '7509000000097', 'Vela', 4, NULL, 5)");
            string xlsx = Path.Combine(TempDir(), "vela.xlsx");
            // The picture anchor sits in column index 9, outside the seven mapped columns.
            MakeXlsx(xlsx, new[] { new[] { "条码", "货号", "西文名称", "中文名称", "进货数量", "进货价", "零售价" },
                new[] { "7509000000097", "P009", "Vela", "蜡烛", "1", "3", "6" } }, Pic(Color.Red, ImageFormat.Png), 1, 9);
            using (var f = new ImportForm(Admin))
            {
                SetF(f, "path", xlsx); Call(f, "LoadFile");
                Get<ComboBox>(f, "cboProv").SelectedIndex = 1;
                Call(f, "PreviewImport");
                Confirm(f);
            }
            // The imported retail of 6 replaces the stored 4.
            Assert.Equal("6", Q("SELECT CONVERT(CAST(PrecioDetalle AS DECIMAL(8,0)),CHAR) FROM articulo WHERE ArticuloID='P009'"));
        }

        [Fact]
        public void ImportLogOpensOnAFreshDatabaseBeforeAnyImport()
        {
            TestEnv.Installed(DB, true);
            // Dropping the log table puts the database in the state it has before any import, and
            // the log window must still open and show zero entries.
            Db.Exec("DROP TABLE IF EXISTS hiperpos_import");
            using (var lf = new ImportLogForm())
                Assert.StartsWith("共 0 条", Get<Label>(lf, "lblMsg").Text);
        }


        /// <summary>
        /// Same upward walk as the fixture in FacturaTests, starting from the test assembly's
        /// folder.
        /// </summary>
        static string Root()
        {
            string d = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(d, "stubs"))) d = Path.GetDirectoryName(d);
            return d;
        }

        [Fact]
        public void JdOrderFromTheStandInImportsWithItsPhoto()
        {
            string data = TempDir(); int port = FreePort();
            Directory.CreateDirectory(Path.Combine(data, "orders")); Directory.CreateDirectory(Path.Combine(data, "photos"));
            // Item JD-A1 refers to photo 77, written next. JD-A2 has 0 and no photo file.
            File.WriteAllText(Path.Combine(data, "orders", "JD1001.json"), "{\"merch\":\"M\",\"items\":[{\"code\":\"JD-A1\",\"barcode\":\"7501000000011\",\"cn\":\"红茶\",\"es\":\"Te rojo\",\"price\":12.5,\"qty\":4,\"img\":77},"
                + "{\"code\":\"JD-A2\",\"barcode\":\"7501000000028\",\"cn\":\"绿茶\",\"es\":\"Te verde\",\"price\":8,\"qty\":6,\"img\":0}]}");
            File.WriteAllBytes(Path.Combine(data, "photos", "77.jpg"), Pic(Color.Green, ImageFormat.Jpeg));
            // The server's key matches the jd_key setting passed at install.
            var srv = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Root(), "stubs", "jd", "server.py") + "\" --port " + port + " --dir \"" + data + "\" --key k1") { UseShellExecute = false });
            try
            {
                TestEnv.Installed(DB, true, "jd_api=http://127.0.0.1:" + port, "jd_key=k1");
                Supplier();
                // Waits up to about 5 seconds for the server to answer.
                for (int i = 0; i < 50; i++) { try { new WebClient().DownloadString("http://127.0.0.1:" + port + "/"); break; } catch { System.Threading.Thread.Sleep(100); } }
                // An unknown order returns null, and its number appears in the error.
                Assert.Null(JdOrderApi.Fetch("JD404", out string err, out _, out _, out _, out _));
                Assert.Contains("JD404", err);
                using (var f = new ImportForm(Admin))
                {
                    Get<ComboBox>(f, "cboProv").SelectedIndex = 1;
                    // The order dialog is filled, fetched, checked for its two items and accepted
                    // from inside Modal's callback.
                    Modal(() => Call(f, "JdImport"), d =>
                    {
                        Get<TextBox>(d, "txtNo").Text = "JD1001"; Call(d, "Fetch");
                        Assert.Equal(2, ((JdOrderForm)d).Items.Count);
                        Get<Button>(d, "btnOk").PerformClick();
                    });
                    Confirm(f);
                }
                // JD-A1 comes in at 12.5 and is stored with a retail of 25.00. Its stock is the
                // ordered quantity, 4.
                Assert.Equal("25.00", Q("SELECT CONVERT(CAST(PrecioDetalle AS DECIMAL(8,2)),CHAR) FROM articulo WHERE ArticuloID='JD-A1'"));
                Assert.Equal("4", Q("SELECT CONVERT(CAST(stock AS DECIMAL(8,0)),CHAR) FROM stock WHERE ArticuloID='JD-A1'"));
                byte[] img = Db.Blob("SELECT d.Dibujo FROM dibujo d JOIN articulo a ON a.DibujoID=d.DibujoID WHERE a.ArticuloID='JD-A1'");
                // JD-A1's stored picture starts with FF D8, the JPEG signature.
                Assert.True(img[0] == 0xFF && img[1] == 0xD8);
                Assert.Equal("0", Q("SELECT CONVERT(DibujoID,CHAR) FROM articulo WHERE ArticuloID='JD-A2'"));
            }
            finally { srv.Kill(); srv.WaitForExit(); }
        }

        [Fact]
        public void FolderAndZipOfImagesImportByBarcodeOrCodeAndExportWritesThemBack()
        {
            TestEnv.Installed(DB, true);
            // A2 has no barcode, so only its code can match. A3 is stored with a leading 0.
            Db.Exec("INSERT INTO articulo (ArticuloID, CodigoBarra, NombreES) VALUES ('A1','7501111111116','Uno'), ('A2','','Dos'), ('A3','0750222222255','Tres')");
            string src = TempDir(), sub = Path.Combine(src, "sub"); Directory.CreateDirectory(sub);
            // A copy-number suffix in a subfolder, 1600 × 400, to test both matching and resizing.
            File.WriteAllBytes(Path.Combine(sub, "7501111111116 (2).png"), Pic(Color.Red, ImageFormat.Png, 1600, 400));
            File.WriteAllBytes(Path.Combine(src, "750222222255.jpg"), Pic(Color.Blue, ImageFormat.Jpeg));   // 12-digit UPC-A of an EAN-13 stored with its leading 0
            // notes.txt is skipped, so the list holds 4 files: two pictures from the folder and
            // two zip entries.
            File.WriteAllText(Path.Combine(src, "notes.txt"), "x");
            string zip = Path.Combine(TempDir(), "fotos.zip");
            using (var z = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                using (var s = z.CreateEntry("dir/A2.jpg").Open()) { var b = Pic(Color.Green, ImageFormat.Jpeg); s.Write(b, 0, b.Length); }
                using (var s = z.CreateEntry("ZZ9.png").Open()) { var b = Pic(Color.Gray, ImageFormat.Png); s.Write(b, 0, b.Length); }
            }
            using (var f = new ImgImportForm(Admin))
            {
                Call(f, "AddPath", src); Call(f, "AddPath", zip);
                Assert.Equal(4, Get<List<string>>(f, "files").Count);
                Get<CheckBox>(f, "chkDry").Checked = false;
                Call(f, "Go");
                // Three products matched and ZZ9.png is listed as unmatched.
                Assert.Equal(3, Get<DataGridView>(f, "dgv").Rows.Count);
                var bad = Get<DataGridView>(f, "dgvBad");
                Assert.Equal(1, bad.Rows.Count);
                Assert.Equal("ZZ9.png", bad.Rows[0].Cells[0].Value);
            }
            foreach (var a in new[] { "A1", "A2", "A3" }) Assert.NotEqual("0", Q("SELECT CONVERT(DibujoID,CHAR) FROM articulo WHERE ArticuloID='" + a + "'"));
            using (var im = Image.FromStream(new MemoryStream(Db.Blob("SELECT d.Dibujo FROM dibujo d JOIN articulo a ON a.DibujoID=d.DibujoID WHERE a.ArticuloID='A1'"))))
                Assert.Equal(new Size(800, 200), im.Size);   // long side brought down to 800

            string outDir = TempDir();
            ImgExp.Export(outDir, 0, true, out string rep);
            Assert.Contains("3", rep);
            // Exported files are named by barcode, by code when the barcode is empty (A2), and
            // with the stored 13-digit barcode for A3.
            Assert.True(File.Exists(Path.Combine(outDir, "7501111111116.jpg")));
            Assert.True(File.Exists(Path.Combine(outDir, "A2.jpg")));
            Assert.True(File.Exists(Path.Combine(outDir, "0750222222255.jpg")));
            string ez = Directory.GetFiles(outDir, "*.zip").Single();
            // The export's zip holds the same three pictures.
            using (var z = ZipFile.OpenRead(ez)) Assert.Equal(3, z.Entries.Count);

            // the exported zip imported back changes nothing
            using (var f = new ImgImportForm(Admin))
            {
                Call(f, "AddPath", ez);
                Get<CheckBox>(f, "chkDry").Checked = false;
                Call(f, "Go");
                Assert.All(Get<DataGridView>(f, "dgv").Rows.Cast<DataGridViewRow>(), r => Assert.StartsWith("无变化", (string)r.Cells[4].Value));
            }
            // Re-import added no pictures.
            Assert.Equal("3", Q("SELECT COUNT(*) FROM dibujo"));
        }

        [Fact]
        public void ImageImportOneReplacesKeepsOrSaysWhyAndItsUndoSqlRestores()
        {
            TestEnv.Installed(DB, true);
            Db.Exec("INSERT INTO articulo (ArticuloID, CodigoBarra) VALUES ('B1','7500000000019')");
            string d = TempDir(), p1 = Path.Combine(d, "a.png"), p2 = Path.Combine(d, "b.png");
            File.WriteAllBytes(p1, Pic(Color.Red, ImageFormat.Png)); File.WriteAllBytes(p2, Pic(Color.Blue, ImageFormat.Png));
            // Normalize returns the picture bytes that ImportOne stores.
            byte[] j1 = ImgImp.Normalize(p1, out _, out _), j2 = ImgImp.Normalize(p2, out _, out _);
            // ImportOne returns 1 for a new picture, 0 when the same bytes are already set, 2 when
            // it replaces the picture, and a negative value with a message for an unknown article.
            Assert.Equal(1, ImgImp.ImportOne("B1", j1, out _, out long id1, out _));
            Assert.Equal(0, ImgImp.ImportOne("B1", j1, out _, out _, out _));
            Assert.Equal(2, ImgImp.ImportOne("B1", j2, out _, out long id2, out var undo));
            Assert.True(ImgImp.ImportOne("NOPE", j2, out string msg, out _, out _) < 0);
            Assert.Contains("NOPE", msg);
            // The undo statements are run one by one, with their trailing ';' removed.
            foreach (var s in undo) Db.Exec(s.TrimEnd(';'));
            // After undo, B1 points at the first picture again and the replacing one is gone.
            Assert.Equal(id1.ToString(), Q("SELECT CONVERT(DibujoID,CHAR) FROM articulo WHERE ArticuloID='B1'"));
            Assert.Equal("0", Q("SELECT COUNT(*) FROM dibujo WHERE DibujoID=" + id2));
            File.WriteAllText(Path.Combine(d, "bad.png"), "not an image");
            // A file that is not an image makes Normalize throw.
            Assert.ThrowsAny<Exception>(() => ImgImp.Normalize(Path.Combine(d, "bad.png"), out _, out _));
        }

        [Fact]
        public void FileNamesMatchBarcodeFirstThenCode()
        {
            // Both lookups ignore case, so "ab-7" finds AB-7.
            var byBar = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { { "7501234567890", "X1" }, { "012345678905", "X2" } };
            var byCode = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { { "X1", "X1" }, { "AB-7", "AB-7" }, { "2", "2" } };
            // Match returns the article, how it matched and the key found, or null when nothing
            // matches.
            string[] M(string n) => ImgImp.Match(ImgImp.Candidates(n), byBar, byCode, Path.GetFileNameWithoutExtension(n));
            // Suffixes and words around the barcode do not stop the match.
            Assert.Equal(new[] { "X1", "barcode", "7501234567890" }, M("7501234567890_2.JPG"));
            Assert.Equal(new[] { "X1", "barcode", "7501234567890" }, M("jabon 7501234567890.png"));
            Assert.Equal(new[] { "AB-7", "code", "ab-7" }, M("ab-7.jpg"));
            Assert.Equal("X2", M("12345678905.jpg")[0]);            // UPC-A written without its leading zero
            // An unknown 13-digit number falls back to the code X1 found in the same name.
            Assert.Equal(new[] { "X1", "code", "X1" }, M("7599999999999 X1.jpg"));
            Assert.Null(M("foto (2).jpg"));                          // the copy number is no product code
            Assert.False(ImgImp.IsImage("a.txt"));
        }

        [Fact]
        public void PdfEmbeddedImagesExtractNamedInOrder()
        {
            var b = new PdfDocumentBuilder();
            var pg = b.AddPage(200, 200);
            // One JPEG and one PNG on a page, 40 points wide each, which matches the 40-pixel
            // width asserted below.
            pg.AddJpeg(Pic(Color.Red, ImageFormat.Jpeg), new UglyToad.PdfPig.Core.PdfRectangle(10, 10, 50, 40));
            pg.AddPng(Pic(Color.Blue, ImageFormat.Png), new UglyToad.PdfPig.Core.PdfRectangle(60, 10, 100, 40));
            string d = TempDir(), pdf = Path.Combine(d, "cat.pdf"), outDir = Path.Combine(d, "out");
            File.WriteAllBytes(pdf, b.Build());
            // The provider supplies a key for each image in page order. The newline in the first
            // key becomes a space in the file name.
            var keys = new[] { "7501234567890\nA1", "A2" };
            DocExtract.OrderedKeyProvider = i => i < keys.Length ? keys[i] : null;
            try { DocExtract.ExtractImages(pdf, outDir, out string log); Assert.Contains("2", log); }
            finally { DocExtract.OrderedKeyProvider = null; }
            var names = Directory.GetFiles(outDir).Select(Path.GetFileName).OrderBy(x => x).ToArray();
            Assert.Equal(new[] { "7501234567890 A1.jpg", "A2.png" }, names);
            // The extracted name still yields A1 as a match candidate.
            Assert.Contains("A1", ImgImp.Candidates(names[0]));
            using (var im = Image.FromFile(Path.Combine(outDir, "A2.png"))) Assert.Equal(40, im.Width);

            // through the image import window: a PDF added is extracted into its list
            DocExtract.OrderedKeyProvider = null;
            using (var f = new ImgImportForm(Admin))
            {
                Call(f, "AddPath", pdf);
                // A PDF added to the list is replaced by its two extracted pictures.
                Assert.Equal(2, Get<List<string>>(f, "files").Count);
            }
        }

        /// <summary>A real .xls: an OLE2 compound file holding a BIFF8 Workbook stream with one sheet.</summary>
        static byte[] MakeXls(string sheet, object[][] rows)
        {
            var wb = new MemoryStream(); var w = new BinaryWriter(wb);
            // Writes one record as a 2-byte type, a 2-byte length and then the data.
            Action<int, byte[]> rec = (t, d) => { w.Write((ushort)t); w.Write((ushort)d.Length); w.Write(d); };
            Func<int, byte[]> bof = dt => { var m = new MemoryStream(); var x = new BinaryWriter(m); x.Write((ushort)0x600); x.Write((ushort)dt); x.Write((ushort)0x0DBB); x.Write((ushort)0x07CC); x.Write(0); x.Write(6); return m.ToArray(); };
            rec(0x0809, bof(5));
            var bs = new MemoryStream(); var bw = new BinaryWriter(bs);
            // The sheet record starts with a 4-byte placeholder, followed by the name as UTF-16
            // behind a length byte and a flag byte.
            bw.Write(0); bw.Write((byte)0); bw.Write((byte)0); bw.Write((byte)sheet.Length); bw.Write((byte)1); bw.Write(Encoding.Unicode.GetBytes(sheet));
            // bsPos is the position of that record's data, 4 bytes past its header, which is where
            // the placeholder sits.
            long bsPos = wb.Position + 4; rec(0x0085, bs.ToArray());
            rec(0x000A, new byte[0]);
            // sheetPos marks where the sheet's substream begins, and it is written into the
            // placeholder at 647.
            int sheetPos = (int)wb.Position;
            rec(0x0809, bof(0x10));
            for (int r = 0; r < rows.Length; r++)
                for (int c = 0; c < rows[r].Length; c++)
                {
                    var m = new MemoryStream(); var x = new BinaryWriter(m);
                    x.Write((ushort)r); x.Write((ushort)c); x.Write((ushort)0);
                    // Strings are stored as UTF-16 with their length, and numbers as doubles, each
                    // under its own record type.
                    if (rows[r][c] is string s) { x.Write((ushort)s.Length); x.Write((byte)1); x.Write(Encoding.Unicode.GetBytes(s)); rec(0x0204, m.ToArray()); }
                    else { x.Write(Convert.ToDouble(rows[r][c])); rec(0x0203, m.ToArray()); }
                }
            rec(0x000A, new byte[0]);
            byte[] stream = wb.ToArray();
            BitConverter.GetBytes(sheetPos).CopyTo(stream, (int)bsPos);
            Array.Resize(ref stream, 4096);                               // regular sectors, not the mini stream
            // OLE2: header, sector 0 = FAT, sector 1 = directory, sectors 2..9 = Workbook
            var f = new byte[512 * 11];
            new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 }.CopyTo(f, 0);
            Action<int, int> i32 = (o, v) => BitConverter.GetBytes(v).CopyTo(f, o);
            Action<int, int> u16 = (o, v) => BitConverter.GetBytes((ushort)v).CopyTo(f, o);
            u16(24, 0x3E); u16(26, 3); u16(28, 0xFFFE); u16(30, 9); u16(32, 6);
            i32(44, 1); i32(48, 1); i32(56, 4096); i32(60, -2); i32(64, 0); i32(68, -2); i32(72, 0);
            for (int i = 0; i < 109; i++) i32(76 + i * 4, i == 0 ? 0 : -1);
            // Sectors 2 to 8 each point to the next one, so the Workbook chain runs 2, 3, … 9,
            // eight sectors for 4096 bytes.
            for (int i = 0; i < 128; i++) i32(512 + i * 4, i == 0 ? -3 : i == 1 ? -2 : i >= 2 && i < 9 ? i + 1 : i == 9 ? -2 : -1);
            Action<int, string, int, int, int, int> dir = (n, name, type, child, start, size) =>
            {
                // Directory entries are 128 bytes starting at offset 1024, which is sector 1, just
                // after the 512-byte header and sector 0.
                int o = 1024 + n * 128;
                Encoding.Unicode.GetBytes(name).CopyTo(f, o); u16(o + 64, (name.Length + 1) * 2);
                f[o + 66] = (byte)type; f[o + 67] = 1; i32(o + 68, -1); i32(o + 72, -1); i32(o + 76, child); i32(o + 116, start); i32(o + 120, size);
            };
            // The root entry's child is entry 1, the Workbook stream, which starts at sector 2
            // with 4096 bytes.
            dir(0, "Root Entry", 5, 1, -2, 0);
            dir(1, "Workbook", 2, -1, 2, 4096);
            // Sector 2 begins at file offset 512 × 3, since the header takes the first 512 bytes.
            stream.CopyTo(f, 512 * 3);
            return f;
        }

        [Fact]
        public void XlsBiff8SheetsAndCellsRead()
        {
            string p = Path.Combine(TempDir(), "pedido.xls");
            // Covers a non-Latin sheet name, numbers, an empty row and a row with an empty middle
            // cell.
            File.WriteAllBytes(p, MakeXls("商品", new[] { new object[] { "条码", "货号", "价格" }, new object[] { 7501234567890d, "A1", 12.5 }, new object[] { }, new object[] { 42d, "", "B" } }));
            Assert.Equal(new[] { "商品" }, Xls.Sheets(p));
            var rows = Xls.Read(p, 0);
            Assert.Equal(new[] { "条码", "货号", "价格" }, rows[0]);
            // The 13-digit number reads back without exponent or decimals, and 12.5 keeps its
            // fraction.
            Assert.Equal(new[] { "7501234567890", "A1", "12.5" }, rows[1]);
            Assert.Equal(4, rows.Count);                                    // the empty row keeps its place
            Assert.Equal(new[] { "42", "", "B" }, rows[3]);
            // Asking for sheet 3 of a one-sheet file gives an empty result, not an error.
            Assert.Empty(Xls.Read(p, 3));
        }
    }
}
