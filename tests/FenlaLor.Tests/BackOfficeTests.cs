/*
 * Runs back-office jobs end to end through the program's classes. It covers connection settings,
 * trial and licence checks, admin login, permissions, audit, store and printer settings, supplier
 * finance, sales screens, members, branch figures and updates. Most tests set up the database or
 * ini through TestEnv, fill form fields found by reflection, invoke private methods, and assert on
 * the grid cells, labels or rows that result. Dialogs raised during a call are answered or closed
 * by the Modal helper here or by TestEnv.Modal while the call is blocked. Network checks run
 * against local processes started by TestEnv.Stub, which are killed in finally blocks.
 */
using System.Reflection;
using System.Windows.Forms;
using FenlaLor;

namespace FenlaLor.Tests
{
    /// <summary>The back office jobs (JOBS.md 1-7, 20, 22-32, 41) through the program's own classes.</summary>
    public class BackOfficeTests
    {
        /// <summary>
        /// The database every test here passes to TestEnv.
        /// </summary>
        const string DB = "pos_i8";
        /// <summary>
        /// Wide enough to reach private and static members as well as public ones.
        /// </summary>
        const BindingFlags Any = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static;

        static T F<T>(object o, string name) => (T)o.GetType().GetField(name, Any).GetValue(o);
        static object Call(object o, string name, params object[] a) => o.GetType().GetMethod(name, Any).Invoke(o, a);

        /// <summary>Runs <paramref name="act"/>; each modal window it opens is handed to <paramref name="onModal"/>
        /// (message boxes are closed and their text collected).</summary>
        static List<string> Modal(Action act, Action<Form> onModal = null)
        {
            // Text of each message box that was closed, returned to the caller.
            var said = new List<string>();
            // A WinForms timer ticks on the UI thread, and a modal dialog's message loop keeps
            // dispatching its ticks, so the handler runs while act is blocked in ShowDialog.
            var t = new Timer { Interval = 150 };
            t.Tick += (s, e) =>
            {
                // ToList takes a snapshot because closing a form changes Application.OpenForms
                // during the loop.
                foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                {
                    // Only visible modal windows are handled; the caller's forms and anything not
                    // yet shown are skipped.
                    if (!f.Modal || !f.Visible) continue;
                    if (f.GetType().Name == "MessageBoxForm")
                    {
                        // The box's text is all of its string fields joined by spaces, so callers
                        // check it with Contains rather than equality.
                        said.Add(string.Join(" ", f.GetType().GetFields(Any).Where(x => x.FieldType == typeof(string)).Select(x => x.GetValue(f))));
                        f.Close();
                    }
                    else onModal?.Invoke(f);
                }
            };
            t.Start();
            // The timer is stopped in finally, so a throwing act cannot leave it closing dialogs
            // opened afterwards.
            try { act(); } finally { t.Stop(); t.Dispose(); }
            return said;
        }

        [Fact]
        public void Start_ConfigAndConnStrPrecedence()
        {
            // With both conn and dsn set, the explicit connection string wins and gets the charset
            // suffix.
            TestEnv.UseDb(DB, false, "conn=Driver={MySQL ODBC 3.51 Driver};Server=10.9.9.9;Database=x", "dsn=otra");
            Assert.Contains("Server=10.9.9.9", Db.ConnStr);
            Assert.EndsWith(";charset=gb2312", Db.ConnStr);
            // With only dsn left, the string is built from the DSN name.
            TestEnv.UseDb(DB, false, "dsn=otra");
            Assert.Equal("Dsn=otra;charset=gb2312", Db.ConnStr);
            // once conn/dsn are gone from the ini, the db* keys apply again
            TestEnv.UseDb(DB);
            Assert.Contains("Server=127.0.0.1;Port=3307;Database=" + DB + ";Uid=zhaocai", Db.ConnStr);
        }

        [Fact]
        public void Start_TrialGateCountsDaysFromTheOldestStart()
        {
            TestEnv.UseDb(DB);
            // The trial start file lives in TestEnv.Dir and holds a yyyyMMdd date.
            string f = Path.Combine(TestEnv.Dir, "pos_trial.dat");
            try
            {
                Assert.True(PosLicense.GateEnabled());
                // With the licence cleared, Registered fails with "Sin registrar".
                PosLicense.Clear();
                Assert.False(PosLicense.Registered(out _, out _, out string err));
                Assert.Equal("Sin registrar", err);
                File.WriteAllText(f, DateTime.Today.AddDays(-10).ToString("yyyyMMdd"));
                // Ten days used leaves TrialDays minus 10.
                Assert.Equal(PosLicense.TrialDays - 10, PosLicense.TrialDaysLeft());
                File.WriteAllText(f, DateTime.Today.AddDays(-45).ToString("yyyyMMdd"));
                // Forty-five days back must report 0 days left.
                Assert.Equal(0, PosLicense.TrialDaysLeft());
            }
            finally { File.Delete(f); }
        }

        [Fact]
        public void AdminLogin_SetsTheAdminIdentityWhileTheMenuIsOpen()
        {
            TestEnv.Installed(DB);
            var lf = new LoginForm();
            // refused is null until the first, wrong attempt has been made, which tells the
            // handler which password to type.
            int seenId = -1; string seenName = null; string refused = null;
            // EnterAdminMode blocks while its dialogs are open, and each timer tick passes them to
            // this handler.
            Modal(() => Call(lf, "EnterAdminMode"), f =>
            {
                if (f is AdminLoginForm al)
                {
                    F<TextBox>(al, "txtUser").Text = "admin";
                    // The first tick types a wrong password and records the refusal; a later tick,
                    // with the login form still open, types the right one.
                    F<TextBox>(al, "txtPwd").Text = refused == null ? "mala" : "1234";
                    Call(al, "DoLogin");
                    if (refused == null) refused = F<Label>(al, "lblMsg").Text;
                }
                else if (f is AdminMenuForm m)
                {
                    // Read while the menu is open, which is when the admin identity must be set.
                    seenId = Program.AdminId; seenName = Program.AdminName;
                    // Opens each admin page in turn; an exception from any page fails the test.
                    foreach (var pg in new[] { "PermForm", "AuditForm", "StoreSetForm", "ServerForm", "NavSetForm", "CashierMachineForm", "PointsRuleForm" })
                        Call(m, "ShowPage", pg, pg);
                    m.Close();
                }
            });
            Assert.Equal("账号或密码错误, 或该账号不是管理员", refused);
            Assert.Equal(1, seenId);
            Assert.Equal("admin", seenName);
            // Once the menu closes, the identity is back to 0.
            Assert.Equal(0, Program.AdminId);
        }

        [Fact]
        public void Employee_GrantedPermissionsOnly()
        {
            TestEnv.Installed(DB);
            // Removes employees from earlier runs, their permissions first since those refer to
            // the employee ids.
            Db.Exec("DELETE FROM hiperpos_permiso WHERE EmpleadoID IN (SELECT EmpleadoID FROM empleado WHERE Nombre IN ('cajera8', 'cajera9'))");
            Db.Exec("DELETE FROM empleado WHERE Nombre IN ('cajera8', 'cajera9')");
            var add = new AddEmpForm();
            F<TextBox>(add, "tbName").Text = "cajera8";
            F<TextBox>(add, "tbPwd1").Text = "888"; F<TextBox>(add, "tbPwd2").Text = "888";
            Call(add, "DoSave");
            Assert.True(add.Saved);
            int id = add.NewId;

            var pf = new PermForm(new Cashier(1, "admin"));
            Call(pf, "LoadAll");
            int row = -1;
            var emps = (System.Collections.IList)pf.GetType().GetField("emps", Any).GetValue(pf);
            // Finds the new employee's position in the form's emps list by its Id field; row stays
            // -1 if it is absent.
            for (int i = 0; i < emps.Count; i++) if ((int)emps[i].GetType().GetField("Id").GetValue(emps[i]) == id) row = i;
            Call(pf, "ShowEmp", row);
            // Clears every switch before turning on just two.
            Call(pf, "SetAll", false);
            var toggles = F<List<PermToggle>>(pf, "toggles");
            // The toggles follow the order of HipPerm.KEYS, so a key's index selects its switch.
            toggles[Array.IndexOf(HipPerm.KEYS, "VerCosto")].Set(true);
            toggles[Array.IndexOf(HipPerm.KEYS, "Descuento")].Set(true);
            Call(pf, "SaveAll");

            Assert.True(HipPerm.Allowed(id, "VerCosto"));
            Assert.True(HipPerm.Allowed(id, "Descuento"));
            Assert.False(HipPerm.Allowed(id, "VerVentas"));
            Assert.False(HipPerm.Allowed(id, "Devolucion"));
            Assert.False(HipPerm.Allowed(id, "NoSuchKey"));
            Assert.True(HipPerm.Allowed(1, "VerVentas"));       // the master admin holds all
            // Adding the employee wrote an audit row whose detail starts with the id and name.
            Assert.Equal("添加员工", Db.Text("SELECT Tipo FROM hiperpos_audit WHERE Detalle LIKE 'ID " + id + ": cajera8%'"));

            // an employee deleted while shown takes his switches along: the next in the list keeps hers
            var add9 = new AddEmpForm();
            F<TextBox>(add9, "tbName").Text = "cajera9";
            F<TextBox>(add9, "tbPwd1").Text = "999"; F<TextBox>(add9, "tbPwd2").Text = "999";
            Call(add9, "DoSave");
            Call(pf, "LoadAll");
            var grid = F<DataGridView>(pf, "dgvEmp");
            // Selects cajera8's row again after the reload, by the id in the first column.
            grid.CurrentCell = grid.Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells[0].Value == id.ToString()).Cells[0];
            Call(pf, "ShowEmp", grid.CurrentRow.Index);
            // Everything is switched on for cajera8 before the delete, so any carry-over to the
            // next employee would show.
            Call(pf, "SetAll", true);
            TestEnv.Modal(() => Call(pf, "DelEmp"), f => f.Controls.OfType<Button>().First(b => b.Text.Replace("&", "") == "OK").PerformClick());
            Call(pf, "SaveAll");
            // Deletion blocks the employee rather than removing the row.
            Assert.Equal("1", Db.Text("SELECT Bloqueado FROM empleado WHERE EmpleadoID=" + id));
            // cajera9, now next in the list, must not have received the switches that were on
            // screen.
            Assert.False(HipPerm.Allowed(add9.NewId, "VerVentas"));
        }

        [Fact]
        public void Audit_RowsShowWithTheAdmin()
        {
            TestEnv.Installed(DB);
            // The identity is set for AuditLog.Log and reset in finally, so later tests start with
            // no admin.
            Program.AdminId = 1; Program.AdminName = "admin";
            // AuditLog.Err becomes the failure message.
            try { Assert.True(AuditLog.Log("改员工", "prueba-i8"), AuditLog.Err); }
            finally { Program.AdminId = 0; Program.AdminName = ""; }
            var af = new AuditForm();
            // Filters on the unique detail text written above.
            F<TextBox>(af, "txtKey").Text = "prueba-i8";
            Call(af, "LoadRows");
            var dgv = F<DataGridView>(af, "dgv");
            Assert.True(dgv.Rows.Count > 0);
            Assert.Equal("改员工", dgv.Rows[0].Cells[2].Value);
            // Column 8 must contain the admin's name.
            Assert.Contains("admin", Convert.ToString(dgv.Rows[0].Cells[8].Value));
        }

        [Fact]
        public void StoreSettings_NameCurrencyAndThemeSaved()
        {
            TestEnv.Installed(DB);
            var sf = new StoreForm();
            // LoadFields fills the boxes from the stored settings before one is changed.
            Call(sf, "LoadFields");
            F<TextBox[]>(sf, "t")[0].Text = "Tienda i8";
            F<ComboBox>(sf, "cbCur").Text = "MX$";
            Call(sf, "Save");
            Assert.Equal("Tienda i8", Store.Name());                  // receipt header
            Assert.Equal("MX$", Util.CUR);                            // screens
            var th = new ThemeForm();
            F<RadioButton>(th, "r2").Checked = true;
            Call(th, "Save");
            // The second theme choice is stored as "2.0".
            Assert.Equal("2.0", ZcbTheme.TemaServer());
            F<RadioButton>(th, "r3").Checked = true;
            Call(th, "Save");
        }

        [Fact]
        public void CashierMachine_FollowGeneralPrinterSavesEmptyInSpanish()
        {
            // Spanish UI, with the general and retail printers both set to PDF.
            TestEnv.UseDb(DB, false, "ui_lang=es", "printer=PDF", "printer_menudeo=PDF");
            var pf = new PrinterForm();
            // Fill lists the choices and LoadSettings selects the stored ones.
            Call(pf, "Fill"); Call(pf, "LoadSettings");
            var r = F<ComboBox>(pf, "cboR");
            Assert.Equal("Usar general", r.Items[0]);
            r.SelectedIndex = 0;
            Call(pf, "Save");
            // Following the general printer is stored as an empty retail printer, while the
            // general printer keeps PDF.
            Assert.Equal("", Db.IniGet("printer_menudeo"));
            Assert.Equal("PDF", Db.IniGet("printer"));
            // auto-detect takes the receipt printer, not the XPS document writer listed before it
            var g = F<ComboBox>(pf, "cboG");
            // Replaces the detected printers with a known pair: a document writer first, then the
            // receipt printer.
            g.Items.Clear(); g.Items.AddRange(new object[] { "Microsoft XPS Document Writer", "POS-80" });
            Call(pf, "AutoPick");
            Assert.Equal("POS-80", g.SelectedItem);
        }

        [Fact]
        public void SupplierFinance_BillPaymentAndReturnShow()
        {
            TestEnv.Installed(DB);
            // Removes earlier rows for suppliers 880 and 881 and for id 0.
            foreach (var t in new[] { "albaranproveedor", "devolucionproveedor", "proveedor_fin" }) Db.Exec("DELETE FROM " + t + " WHERE EmpresaID IN (0,880,881)");
            Db.Exec("REPLACE INTO proveedor (EmpresaID, NombreCN, NombreES) VALUES (880, '测试供应商', 'Prov i8')");
            // One unpaid bill of 1000.
            Db.Exec("INSERT INTO albaranproveedor (DocumentoNo, EmpresaID, Fecha, Total, DescuentoTotal, PagoTotal, Anulado) VALUES (88001, 880, CURDATE(), 1000, 0, 0, 0)");
            var pf = new ProvFinanceForm();
            // Reading Handle creates the form's window handle without showing it.
            Assert.NotEqual(IntPtr.Zero, pf.Handle);
            Call(pf, "LoadProviders");
            // Selects supplier 880, so the payments below are recorded against it.
            Call(pf, "SelectProviderById", "880");
            var cbKind = F<ComboBox>(pf, "cbPayKind");
            // Kind 0 with 300, kind 2 with 120 and kind 1 with 500; the rows below show these as
            // payment, return and manual debt.
            foreach (var (kind, amt) in new[] { (0, "300"), (2, "120"), (1, "500") })
            {
                cbKind.SelectedIndex = kind;
                F<TextBox>(pf, "tbPayAmt").Text = amt;
                // Each save ends with a message box, which Modal closes and whose text must
                // confirm the entry.
                Assert.Contains(Modal(() => Call(pf, "SavePayment")), s => s.Contains("已记录") || s.Contains("已录入"));
            }
            // one row each: the bill, the manual debt, the payment (还款) and the return (退货, negative)
            var g = F<DataGridView>(pf, "gDetail");
            // Type and amount columns, sorted ordinally so the result does not depend on display
            // order.
            var rows = g.Rows.Cast<DataGridViewRow>().Select(r => r.Cells[2].Value + " " + r.Cells[5].Value).OrderBy(x => x, StringComparer.Ordinal).ToList();
            Assert.Equal(new[] { "还款 300.00", "进货 1,000.00", "进货 500.00", "退货 -120.00" }, rows);
            // Owed: 1000 + 500 - 300 - 120 = 1080.
            Assert.Equal(1000m + 500m - 300m - 120m, F<decimal>(pf, "_curOwe"));

            // the manual debt's amount is edited in place, found by the amount it had before the edit
            var cell = g.Rows.Cast<DataGridViewRow>().First(r => Convert.ToString(r.Cells[5].Value) == "500.00").Cells[5];
            // Sets the pre-edit amount, 500, by which EditDetailAmount finds the row to change.
            pf.GetType().GetField("_oldAmt", Any).SetValue(pf, 500m);
            cell.Value = "450";
            // Commits 450 for that row, which must update the Monto of supplier 880's manual debt.
            Call(pf, "EditDetailAmount", cell.RowIndex);
            Assert.Equal("450.0000", Db.Text("SELECT CONVERT(Monto,CHAR) FROM proveedor_fin WHERE EmpresaID=880 AND Tipo='compra'"));

            // with all suppliers shown, the manual debt is paid, its payment undone and the debt deleted under its own supplier
            Db.Exec("INSERT INTO proveedor_fin (EmpresaID, Tipo, Fecha, Monto, Pagado, DocumentoNo, Nota) VALUES (881, 'pago', CURDATE(), 70, 70, 0, '手工欠款付款')");
            // Index 0 lists every supplier, so rows for 880 and 881 share the grid.
            F<ComboBox>(pf, "cbProv").SelectedIndex = 0;
            // Looks the debt row up afresh on each use.
            Func<DataGridViewRow> debt = () => g.Rows.Cast<DataGridViewRow>().First(r => Convert.ToString(r.Cells[5].Value) == "450.00");
            // Confirms a prompt with whichever of Yes or OK it has.
            Action<Form> yes = d => d.Controls.OfType<Button>().First(b => new[] { "Yes", "OK" }.Contains(b.Text.Replace("&", ""))).PerformClick();
            string shown = "";
            // On the bill dialog, it captures the labels, fills the payment box at Left 400 when a
            // payment is given and clicks the named button; every other dialog is confirmed.
            Action<string, string> bill = (pay, button) => TestEnv.Modal(() => Call(pf, "OpenBillDialog", debt().Index), d =>
            {
                if (d.Text != "进货单 0") { yes(d); return; }
                shown = string.Join("|", d.Controls.OfType<Label>().Select(l => l.Text));
                if (pay != null) d.Controls.OfType<TextBox>().First(t => t.Left == 400).Text = pay;
                // BeginInvoke posts the click, so this handler returns first instead of blocking
                // the tick inside the dialog the click opens.
                d.BeginInvoke(new Action(d.Controls.OfType<Button>().First(b => b.Text == button).PerformClick));   // its message box comes on a later tick
            });
            // Pays 100 on the manual debt.
            bill("100", "保存");
            Assert.Equal("100.0000", Db.Text("SELECT CONVERT(Pagado,CHAR) FROM proveedor_fin WHERE EmpresaID=880 AND Tipo='compra'"));
            // Undoes that payment; shown keeps the labels read before the click, which reported
            // one payment of 100.
            bill(null, "撤销本单付款");
            Assert.Contains("本模块已记 1 笔，共 100.00", shown);
            Assert.Equal("0.0000", Db.Text("SELECT CONVERT(Pagado,CHAR) FROM proveedor_fin WHERE EmpresaID=880 AND Tipo='compra'"));
            Assert.Equal("1", Db.Text("SELECT COUNT(*) FROM proveedor_fin WHERE EmpresaID=881"));   // another supplier's payment stays
            // Points ctxRow at the debt row before deleting.
            pf.GetType().GetField("ctxRow", Any).SetValue(pf, debt().Index);
            TestEnv.Modal(() => Call(pf, "DeleteManualRow"), yes);
            Assert.Equal("0", Db.Text("SELECT COUNT(*) FROM proveedor_fin WHERE EmpresaID=880 AND Tipo='compra'"));
        }

        [Fact]
        public void DailySalesAndRealTime_ShowTheTicketAndBackStepsUp()
        {
            TestEnv.Installed(DB);
            // Removes the ticket from an earlier run, its lines first.
            Db.Exec("DELETE FROM ticketarticulo WHERE DocumentoNo=8812130001");
            Db.Exec("DELETE FROM ticket WHERE DocumentoNo=8812130001");
            Db.Exec("REPLACE INTO proveedor (EmpresaID, NombreCN, NombreES) VALUES (882, '', 'Prov ventas i8')");
            Db.Exec("REPLACE INTO articulo (ArticuloID, CodigoBarra, NombreES, PrecioDetalle, PrecioCoste, EmpresaID) VALUES ('I8V1', 'I8V1', 'Cafe i8', 25, 12, 882)");
            // A ticket of 50 by operator 1, paid in cash, matching its line of 2 × 25 below.
            Db.Exec("INSERT INTO ticket (DocumentoNo, Fecha, FechaEntrada, FormaDePago, Efectivo, Total, CantidadTotal, LineaTotal, OperadorID, Anulado) VALUES (8812130001, CURDATE(), NOW(), 'Efectivo', 50, 50, 2, 1, 1, 0)");
            Db.Exec("INSERT INTO ticketarticulo (DocumentoNo, ArticuloID, NombreES, Precio, Cantidad, Descuento, OrdenNo) VALUES (8812130001, 'I8V1', 'Cafe i8', 25, 2, 0, 1)");
            // amounts and quantities that sort otherwise as text: 290.4 above 89.25, 10 above 2
            Db.Exec("REPLACE INTO proveedor (EmpresaID, NombreCN, NombreES) VALUES (883, '', 'Prov chico i8')");
            // Supplier 882's lines total 2 × 25 + 10 × 24.04 = 290.4 and supplier 883's 89.25; as
            // text, 290.4 would sort below 89.25, and quantity 10 below 2.
            Db.Exec("REPLACE INTO articulo (ArticuloID, CodigoBarra, NombreES, PrecioDetalle, EmpresaID) VALUES ('I8V2', 'I8V2', 'Te i8', 24.04, 882), ('I8V3', 'I8V3', 'Miel i8', 89.25, 883)");
            Db.Exec("INSERT INTO ticketarticulo (DocumentoNo, ArticuloID, NombreES, Precio, Cantidad, Descuento, OrdenNo) VALUES (8812130001, 'I8V2', 'Te i8', 24.04, 10, 0, 2), (8812130001, 'I8V3', 'Miel i8', 89.25, 1, 0, 3)");
            // The ticket appears in today's real-time list.
            Assert.Contains(RtData.Tickets(DateTime.Today.ToString("yyyy-MM-dd"), out _), t => t.Doc == "8812130001");
            var day = Daily.Load();                            // daily takings (F12) and its CORTE DE CAJA
            // At least 50, since other sales that day may add to admin's total.
            Assert.Contains(day.Rows, c => c.Name == "admin" && c.Total >= 50m);
            // Raw output for printer I8DAILY is read from this file; it is deleted first so only
            // this print can satisfy the check.
            string prn = Path.Combine(TestEnv.Dir, "printer-out", "I8DAILY.prn");     // the winspool stand-in's file
            File.Delete(prn);
            TestEnv.UseDb(DB, false, "printer=I8DAILY");
            Assert.True(Daily.Print(day, out string perr), perr);
            // ASCII decoding is enough to find the heading.
            Assert.Contains("CORTE DE CAJA", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(prn)));

            var sf = new SalesForm();
            Call(sf, "Load");
            var g = F<DataGridView>(sf, "g");
            var provs = g.Rows.Cast<DataGridViewRow>().Select(r => Convert.ToString(r.Cells[0].Value)).ToList();
            // Suppliers must be ordered by numeric sales, 290.4 before 89.25.
            Assert.True(provs.IndexOf("Prov ventas i8") < provs.IndexOf("Prov chico i8"), string.Join(",", provs));
            // Column 2 for supplier 882 is the quantity 2 + 10 = 12.
            Assert.Equal("12", Convert.ToString(g.Rows[provs.IndexOf("Prov ventas i8")].Cells[2].Value));
            Call(sf, "LoadProducts", "Prov ventas i8");
            // I8V2 (10 units, 240.4) comes before I8V1 (2 units, 50), larger first by both
            // quantity and amount.
            Assert.Equal(new object[] { "I8V2", "I8V1" }, g.Rows.Cast<DataGridViewRow>().Select(r => r.Cells[0].Value));
            Call(sf, "GoBack");                               // products -> suppliers, back button gone
            Assert.Equal(0, F<int>(sf, "level"));
            Assert.False(F<Button>(sf, "btnBack").Visible);
        }

        [Fact]
        public void ServerSearch_FoundEntryFillsTheServerIp()
        {
            TestEnv.UseDb(DB);
            var f = new ServerFindForm();
            var lst = F<ListBox>(f, "lstFound");
            lst.Items.Add("10.208.8.200:3307  (端口开着)");
            lst.SelectedIndex = 0;
            // OnDoubleClick is protected, so it is invoked by reflection to raise the list's
            // DoubleClick as a user's double-click would.
            typeof(Control).GetMethod("OnDoubleClick", Any).Invoke(lst, new object[] { EventArgs.Empty });
            // Only the host, the part before the colon, goes into the server box.
            Assert.Equal("10.208.8.200", F<TextBox>(f, "txtServer").Text);
            // The connection string takes both the host and the port from the chosen entry.
            Assert.Contains("Server=10.208.8.200;Port=3307;", (string)Call(f, "ConnOf"));
        }

        [Fact]
        public void Members_PointsAdjustAndLedger()
        {
            TestEnv.Installed(DB);
            Mbr.EnsureTables();
            var m = new Member { Name = "Cliente i8", Card = "", Puntos = 0 };
            // Save returns the new member's id, positive on success, with err explaining a
            // failure.
            Assert.True(Mbr.Save(m, out string err) > 0, err);
            var pa = new PointsAdjustForm(m, new Cashier(1, "admin"));
            F<TextBox>(pa, "txtDelta").Text = "30";
            // Adding 30 points closes the dialog with OK.
            Call(pa, "Do");
            Assert.Equal(DialogResult.OK, pa.DialogResult);
            F<RadioButton>(pa, "rbSub").Checked = true;
            F<TextBox>(pa, "txtDelta").Text = "50";
            // Subtracting 50 from a balance of 30 is refused with a message showing the current
            // balance.
            Assert.Contains(Modal(() => Call(pa, "Do")), s => s.Contains("积分不足 (当前 30)"));
            Assert.Equal(30, Mbr.Get(m.Id).Puntos);
            var led = Mbr.Ledger(m.Id, 10);
            // Only the accepted adjustment reaches the ledger.
            Assert.Single(led);
            // Column 7 holds the operator's name.
            Assert.Equal("admin", led[0][7]);
        }

        [Fact]
        public void BranchPanel_ShowsTheStandInBranchFigures()
        {
            TestEnv.Installed(DB);
            string tk = Path.Combine(TestEnv.Dir, "i8_tickets.csv");
            string d0 = DateTime.Today.ToString("yyyy-MM-dd"), d1 = DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd");
            // Ticket lines: one from yesterday for 10.50 and two from today for 20.00 and 5.25.
            File.WriteAllLines(tk, new[] { "1," + d1 + ",Efectivo,1,10.50,1", "2," + d0 + ",Efectivo,2,20.00,1", "3," + d0 + ",Tarjeta,1,5.25,1" });
            // Two branch servers on free ports reading the same tickets; the second uses a
            // different key and needs a user login.
            var api = TestEnv.Stub("xcm-branch", out int p1, "--tickets \"" + tk + "\"");
            var old = TestEnv.Stub("xcm-branch", out int p2, "--key otra --user admin:1:1234 --tickets \"" + tk + "\"");
            try
            {
                // Clears the branch list so only the two rows below are shown.
                Db.Exec("DELETE FROM xcm_tiendas");
                // The ? placeholders take the two server addresses in order: the first goes in the
                // lan column, the second in the ip column with its login.
                using (var c = Db.Open())
                    Db.Exec(c, null, "INSERT INTO xcm_tiendas (nombre, ip, lan, username, password, orden) VALUES ('API', '', ?, '', '', 1), ('WEB', ?, '', 'admin', '1234', 2)",
                        "127.0.0.1:" + p1, "127.0.0.1:" + p2);
                var f = new XcmPanelForm();
                Call(f, "Load");
                var g = F<DataGridView>(f, "dgv");
                Assert.Equal(2, g.Rows.Count);
                foreach (DataGridViewRow r in g.Rows)
                {
                    Assert.Equal("1", r.Cells[1].Value);
                    Assert.Equal("2", r.Cells[3].Value);
                    // Column 3 matches today's two tickets, and column 4 their total 20.00 + 5.25
                    // = 25.25, leaving out yesterday's 10.50.
                    Assert.Contains("25.25", Convert.ToString(r.Cells[4].Value));
                }
                // The first branch was reached over its LAN address, the second over its web
                // address with the login.
                Assert.Equal("✔ 局域网", g.Rows[0].Cells[5].Value);
                Assert.Equal("✔ 网页", g.Rows[1].Cells[5].Value);
            }
            finally { api.Kill(); old.Kill(); File.Delete(tk); }
        }

        [Fact]
        public void Licence_BadTokenRefusedAndServerRefuses()
        {
            // Local licence server on a free port.
            var srv = TestEnv.Stub("licence", out int port);
            try
            {
                // Points activation at the local server.
                TestEnv.UseDb(DB, false, "activ_url=http://127.0.0.1:" + port + "/ract.asp");
                var lf = new LicenseForm("");
                var code = F<TextBox>(lf, "tbCode"); var msg = F<Label>(lf, "lblMsg");
                code.Text = "no-es-un-codigo";
                Call(lf, "Activar");
                // A string not shaped like a code fails on format before any signature check.
                Assert.Equal("Codigo rechazado: Formato de codigo invalido", msg.Text);
                // A code with the right prefix and this machine's code in its payload, but a
                // signature that does not verify.
                code.Text = "ZC1." + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(PosLicense.MachineCode() + "|Cliente|")) + ".MAYCAQECAQE";
                Call(lf, "Activar");
                Assert.Equal("Codigo rechazado: Firma invalida", msg.Text);
                Call(lf, "RemoteRegister");
                // The server reports this machine's licence as revoked, and the program stays
                // unregistered.
                Assert.Equal("本机授权已被撤销，请联系供应商。", msg.Text);
                Assert.False(PosLicense.Registered(out _, out _, out _));
            }
            finally { srv.Kill(); }
        }

        [Fact]
        public void Update_UnsignedManifestIsRefused()
        {
            // Local update server whose manifest must be refused as unsigned.
            var srv = TestEnv.Stub("update", out int port);
            try
            {
                TestEnv.UseDb(DB, false, "update_url=http://127.0.0.1:" + port + "/update/");
                // The base URL comes from the ini key set above.
                Assert.Equal("http://127.0.0.1:" + port + "/update/", PosUpdate.BaseUrl);
                // CheckAsync is waited on synchronously; any exception type is accepted, and only
                // its message is checked.
                var ex = Assert.ThrowsAny<Exception>(() => PosUpdate.CheckAsync().GetAwaiter().GetResult());
                Assert.Equal("版本清单签名不对 (不是总店发布的)", ex.Message);
            }
            finally { srv.Kill(); }
        }
    }
}
