/*
 * Two WinForms dialogs live here. AuditForm shows the newest rows of the hiperpos_audit table
 * through Db.Rows, filtered by a type drop-down and a free-text key. It runs that query again on
 * load, on a type change, on Enter and on the search button. PrinterForm fills three printer
 * drop-downs from Drawer.Installed, restores the saved choices with Db.IniGet, writes them back
 * with Db.IniSet, and sends a raw test ticket through Drawer.Send. On load and on refresh it calls
 * Fill, then LoadSettings, then Look, so saved names are matched against freshly built lists
 * before the diagnostics text is shown.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Windows.Forms;

namespace FenlaLor;

/// <summary>
///  审计记录.
///  一张审计表 (hiperpos_audit) 覆盖: 改价 / 打折 / 退货 / 改数量 / 删除行 / 清空购物车 / 开启批发价.
/// </summary>
internal class AuditForm : Form
{
  /// <summary>
  /// Index 0 (全部) means no type filter. Every other entry is sent literally as the Tipo value, so
  /// its text must match what the table stores.
  /// </summary>
  private static readonly string[] TIPOS = { "全部", "改价", "打折", "退货", "改数量", "删除行", "清空", "开启批发价" };
  private DataGridView dgv;
  private TextBox txtKey;
  private ComboBox cboTipo;
  private Label lblMsg;

  public AuditForm()
  {
    HipTables.Ensure();
    Text = "审计记录";
    StartPosition = FormStartPosition.CenterParent;
    ClientSize = new Size(1060, 640);
    Font = new Font("Microsoft YaHei", 11);
    MinimizeBox = false;
    WindowState = FormWindowState.Maximized;

    Label ti = new Label { Text = "审计记录 (改价 / 打折 / 退货 / 授权)", Font = new Font("Microsoft YaHei", 15, FontStyle.Bold), ForeColor = Color.FromArgb(120, 132, 150), TextAlign = ContentAlignment.MiddleLeft };
    ti.SetBounds(0, 10, 1060, 32);
    Controls.Add(ti);

    cboTipo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
    cboTipo.Items.AddRange(TIPOS);
    cboTipo.SelectedIndex = 0;
    cboTipo.SetBounds(14, 52, 180, 30);
    // A type change reloads at once, while the key box reloads only on Enter or on the button.
    cboTipo.SelectedIndexChanged += (s, e) => LoadRows();
    Controls.Add(cboTipo);

    txtKey = new TextBox();
    txtKey.SetBounds(206, 52, 360, 30);
    txtKey.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; LoadRows(); } };
    Controls.Add(txtKey);

    Label lk = new Label { Text = "货号 / 单号 / 姓名 (可空)" };
    lk.SetBounds(576, 56, 240, 24);
    lk.ForeColor = Color.FromArgb(120, 132, 150);
    Controls.Add(lk);

    Button b1 = new Button { Text = "查询" };
    b1.SetBounds(820, 52, 120, 30);
    b1.Click += (s, e) => LoadRows();
    Controls.Add(b1);

    dgv = new DataGridView();
    dgv.SetBounds(14, 92, 1032, 480);
    dgv.AllowUserToAddRows = false;
    dgv.ReadOnly = true;
    dgv.RowHeadersVisible = false;
    dgv.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
    dgv.Font = new Font("Microsoft YaHei", 10);
    // LoadRows fills cells by position, so these eleven columns must stay in the same order as the
    // values it passes to Rows.Add.
    dgv.Columns.Add("i", "编号"); dgv.Columns[0].Width = 66;
    dgv.Columns.Add("t", "时间"); dgv.Columns[1].Width = 132;
    dgv.Columns.Add("y", "类型"); dgv.Columns[2].Width = 62;
    dgv.Columns.Add("d", "单号"); dgv.Columns[3].Width = 100;
    dgv.Columns.Add("a", "货号"); dgv.Columns[4].Width = 96;
    dgv.Columns.Add("m", "内容"); dgv.Columns[5].Width = 250;
    dgv.Columns.Add("o", "原值"); dgv.Columns[6].Width = 76;
    dgv.Columns.Add("n", "新值"); dgv.Columns[7].Width = 76;
    dgv.Columns.Add("e", "授权管理员"); dgv.Columns[8].Width = 130;
    dgv.Columns.Add("c", "收银员"); dgv.Columns[9].Width = 110;
    dgv.Columns.Add("f", "来源"); dgv.Columns[10].Width = 70;
    Controls.Add(dgv);

    lblMsg = new Label();
    lblMsg.SetBounds(14, 578, 1032, 48);
    lblMsg.ForeColor = Color.FromArgb(91, 102, 118);
    Controls.Add(lblMsg);

    KeyPreview = true;
    // With KeyPreview on, the form sees Escape before the focused control, so Escape closes the
    // window from any field.
    KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; Close(); } };
    Load += (s, e) => LoadRows();
    Fit.Enable(this);
  }

  private void LoadRows()
  {
    try
    {
      // Index 0 (全部) or -1 (nothing selected) gives an empty type, and an empty type adds no Tipo
      // condition.
      string tp = cboTipo.SelectedIndex <= 0 ? "" : TIPOS[cboTipo.SelectedIndex];
      string kk = txtKey.Text.Trim();

      string where = "";
      if (tp != "") where += " AND g.Tipo='" + tp.Replace("'", "''") + "'";
      if (kk.Length > 0)
      {
        // Backslashes are doubled before quotes, because MySQL reads a backslash inside a string
        // literal as an escape. For example, the key a\b'c becomes a\\b''c. The key is then
        // matched as a substring of the article, document, employee name, cashier name and detail
        // columns.
        string v = kk.Replace("\\", "\\\\").Replace("'", "''");
        where += " AND (g.ArticuloID LIKE '%" + v + "%' OR g.DocumentoNo LIKE '%" + v + "%' OR g.EmpleadoNombre LIKE '%" + v + "%' OR g.CajeroNombre LIKE '%" + v + "%' OR g.Detalle LIKE '%" + v + "%')";
      }
      // The SELECT returns 13 text fields in this order: id, time, type, document, article,
      // detail, before, after, employee id, employee name, cashier id, cashier name and source.
      // Db.Rows is told to read 13. Sorting by AuditID DESC with LIMIT 300 keeps the 300 newest
      // rows.
      List<string[]> rows = Db.Rows(
        "SELECT CONVERT(g.AuditID,CHAR), DATE_FORMAT(g.FechaHora,'%Y-%m-%d %H:%i:%s'), g.Tipo, g.DocumentoNo, g.ArticuloID, g.Detalle, g.ValorAntes, g.ValorDespues, "
        + "CONVERT(g.EmpleadoID,CHAR), g.EmpleadoNombre, CONVERT(g.CajeroID,CHAR), g.CajeroNombre, g.Fuente "
        + "FROM hiperpos_audit g WHERE 1=1" + where + " ORDER BY g.AuditID DESC LIMIT 300", 13);

      dgv.Rows.Clear();
      // Each ID is merged with its name, which turns 13 fields into 11 cells. For example,
      // r[8]="7" and r[9]="Li" give "[7] Li". An employee ID of "0" or "" shows "—", while a
      // cashier ID of "0" or "" shows an empty cell.
      foreach (string[] r in rows)
        dgv.Rows.Add(r[0], r[1], r[2], r[3] == "" ? "" : r[3], r[4], r[5], r[6], r[7],
          r[8] == "0" || r[8] == "" ? "—" : "[" + r[8] + "] " + r[9],
          r[10] == "0" || r[10] == "" ? "" : "[" + r[10] + "] " + r[11],
          r[12]);

      // The colour is reset because an earlier failed load may have left the label red.
      lblMsg.ForeColor = Color.FromArgb(91, 102, 118);
      lblMsg.Text = "共 " + rows.Count + " 条 (最多 300)   —— 一张审计表 (hiperpos_audit): 改价 / 打折 / 退货 / 改数量 / 删除行 / 清空, 授权管理员与操作收银员同列。";
    }
    catch (Exception ex)
    {
      // If the error happens after Rows.Clear, the grid keeps only the rows added before the
      // exception.
      lblMsg.ForeColor = Color.FromArgb(192, 57, 43);
      lblMsg.Text = "读取失败: " + ex.Message;
    }
  }
}

/// <summary>
///  小票机选择与测试 (系统设置). 选择真正保存到 FenlaLor.ini:
///  printer / printer_menudeo / printer_mayoreo / printer_auto.
/// </summary>
internal class PrinterForm : Form
{
  /// <summary>
  /// cboG is the general printer saved under printer. cboR is saved under printer_menudeo and cboM
  /// under printer_mayoreo, and both of these also get a follow-general entry.
  /// </summary>
  private ComboBox cboG, cboR, cboM;
  private CheckBox chkAuto;
  private CheckBox chkSalePrint;
  private Label lblMsg, lblDiag;

  public PrinterForm()
  {
    Text = "设置小票打印机";
    StartPosition = FormStartPosition.CenterParent;
    ClientSize = new Size(660, 620);
    Font = new Font("Microsoft YaHei", 11);
    FormBorderStyle = FormBorderStyle.FixedDialog;
    MaximizeBox = false;
    MinimizeBox = false;

    Label ti = new Label { Text = "小票打印机 设置", Font = new Font("Microsoft YaHei", 15, FontStyle.Bold), ForeColor = Color.FromArgb(120, 132, 150), TextAlign = ContentAlignment.MiddleLeft };
    ti.SetBounds(0, 10, 660, 32);
    Controls.Add(ti);

    // y is a running layout cursor. Row2 moves it down 62 pixels per row through ref.
    int y = 52;
    Label tip = new Label { Text = "★ 零售 / 批发 可以各选一台; 不选就跟「通用」走。" };
    tip.SetBounds(20, y, 620, 22);
    tip.Font = new Font("Microsoft YaHei", 9.5f);
    tip.ForeColor = Color.FromArgb(30, 126, 70);
    Controls.Add(tip);
    y += 28;
    cboG = Row2("通用小票机 (没单独指定时用):", ref y, true);
    cboR = Row2("零售小票机 (可选):", ref y, true);
    cboM = Row2("批发小票机 (可选):", ref y, true);

    chkAuto = new CheckBox();
    chkAuto.Text = "自动识别小票机 (优先名称含 XP / POS / 热敏 的打印机)";
    chkAuto.SetBounds(20, y, 620, 28);
    // Ticking the box runs AutoPick at once. Unticking it leaves the current selections as they
    // are.
    chkAuto.CheckedChanged += (s, e) => { if (chkAuto.Checked) AutoPick(); };
    Controls.Add(chkAuto);
    y += 32;

    chkSalePrint = new CheckBox();
    chkSalePrint.Text = "收款后自动打印销售小票";
    chkSalePrint.SetBounds(20, y, 620, 26);
    Controls.Add(chkSalePrint);
    y += 36;

    Button b1 = new Button { Text = "刷新列表" };
    b1.SetBounds(20, y, 200, 34);
    // LoadSettings runs after Fill, so any unsaved picks are replaced by the values saved in the
    // ini.
    b1.Click += (s, e) => { Fill(); LoadSettings(); Look(); };
    Controls.Add(b1);
    Button b2 = new Button { Text = "保存设置" };
    b2.SetBounds(230, y, 410, 34);
    b2.BackColor = Color.FromArgb(30, 126, 70);
    b2.ForeColor = Color.White;
    b2.FlatStyle = FlatStyle.Flat;
    b2.Click += (s, e) => { Save(); Look(); };
    Controls.Add(b2);
    y += 46;

    Label dTi = new Label { Text = "打印机诊断:" };
    dTi.SetBounds(20, y, 620, 22);
    dTi.Font = new Font("Microsoft YaHei", 9.5f, FontStyle.Bold);
    dTi.ForeColor = Color.FromArgb(91, 102, 118);
    Controls.Add(dTi);
    y += 24;
    lblDiag = new Label();
    lblDiag.SetBounds(20, y, 620, 76);
    lblDiag.Font = new Font("Microsoft YaHei", 9.5f);
    lblDiag.ForeColor = Color.FromArgb(70, 80, 96);
    Controls.Add(lblDiag);
    y += 82;

    lblMsg = new Label();
    lblMsg.SetBounds(20, y, 620, 80);
    lblMsg.ForeColor = Color.FromArgb(91, 102, 118);
    Controls.Add(lblMsg);

    Load += (s, e) => { Fill(); LoadSettings(); Look(); };
    KeyPreview = true;
    // The dialog result is set to Cancel before Close, so a caller using ShowDialog sees a cancel.
    KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; DialogResult = DialogResult.Cancel; Close(); } };
    Fit.Enable(this);
  }

  /// <summary>第一行是小标题, 下面一行左侧下拉 + 右侧测试按钮。</summary>
  private ComboBox Row2(string label, ref int y, bool withTest)
  {
    Label l = new Label { Text = label };
    l.SetBounds(20, y, 300, 24);
    Controls.Add(l);
    ComboBox c = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
    // Without a test button, the drop-down takes the full 620-pixel width.
    c.SetBounds(20, y + 24, withTest ? 440 : 620, 28);
    Controls.Add(c);
    if (withTest)
    {
      Button bt = new Button { Text = "测试" };
      bt.SetBounds(470, y + 22, 170, 30);
      // cap holds this row's own drop-down, so each test button tests the printer chosen in its
      // row.
      ComboBox cap = c;
      bool isMay = false;
      bt.Click += (s, e) => Test(cap, isMay);
      Controls.Add(bt);
    }
    y += 62;
    return c;
  }

  private void Fill()
  {
    // 记住当前选择, 再重建列表
    string keepG = Sel(cboG);
    string keepR = Sel(cboR);
    string keepM = Sel(cboM);
    // cboG gets no follow entry because it is itself the fallback the other two follow.
    FillCombo(cboG, keepG, false);
    FillCombo(cboR, keepR, true);
    FillCombo(cboM, keepM, true);
    // When auto is ticked, AutoPick replaces the kept choices after every rebuild.
    if (chkAuto != null && chkAuto.Checked) AutoPick();
    // This count comes from a second call to Drawer.Installed, so it can throw separately from the
    // call inside FillCombo.
    lblMsg.Text = "找到 " + Drawer.Installed().Count + " 台打印机";
  }

  private void FillCombo(ComboBox c, string keep, bool allowFollow)
  {
    c.Items.Clear();
    // The follow entry goes in before the printer names, so it sits at index 0. PickCombo relies
    // on that when the wanted name is empty.
    if (allowFollow) c.Items.Add(Lang.Tr("跟通用"));
    try
    {
      List<string> all = Drawer.Installed();
      foreach (string s in all)
        c.Items.Add(s);
    }
    catch (Exception ex)
    {
      // If listing fails, the drop-down holds only the follow entry, if it has one. PickCombo
      // still runs, so a saved name is added back as its own item.
      lblMsg.Text = "读取打印机夷表失败: " + ex.Message;
    }
    PickCombo(c, keep, allowFollow);
  }

  /// <summary>返回下拉里实际的打印机名, 「跟通用」则返回空串。</summary>
  private static string Sel(ComboBox c)
  {
    if (c == null || c.SelectedIndex < 0) return "";
    string s = Convert.ToString(c.SelectedItem);
    // The check uses the same Lang.Tr text that FillCombo inserted, so the follow entry maps back
    // to "".
    return s == Lang.Tr("跟通用") ? "" : s;
  }

  /// <summary>下拉选中 want 对应的那台; 没有就把它追加进去 (可能是别的电脑上才有的机器)。</summary>
  private void PickCombo(ComboBox c, string want, bool allowFollow)
  {
    // With an empty want both branches pick index 0. For cboR and cboM that is the follow entry;
    // for cboG it is the first listed printer.
    c.SelectedIndex = -1;
    want = (want ?? "").Trim();
    if (want == "")
    {
      if (allowFollow && c.Items.Count > 0) c.SelectedIndex = 0;   // 跟通用
      else if (c.Items.Count > 0) c.SelectedIndex = 0;
      return;
    }
    // Both sides pass through Drawer.Norm, so names are compared in that normalized form rather
    // than as raw text.
    for (int i = 0; i < c.Items.Count; i++)
      if (Drawer.Norm(Convert.ToString(c.Items[i])) == Drawer.Norm(want)) { c.SelectedIndex = i; return; }
    // 保存的名字在本机没有列出来: 追加进去并选中 (避免保存时被清空)
    c.Items.Add(want);
    c.SelectedIndex = c.Items.Count - 1;
  }

  /// <summary>名字里带 XP / POS / 热敏 / RECEIPT 之类的优先当成小票机。</summary>
  private void AutoPick()
  {
    // Items are scanned in list order, and the first one containing any of these words (ignoring
    // case) is selected. A drop-down with no match keeps its current selection. All three lists
    // hold the same printers, so they usually land on the same one, and the retail and wholesale
    // lists then name it directly instead of following the general one.
    string[] pref = { "XP", "POS", "TICKET", "RECEIPT", "THERMAL", "热敏" };
    ComboBox[] arr = { cboG, cboR, cboM };
    foreach (ComboBox c in arr)
    {
      if (c == null || c.Items.Count == 0) continue;
      for (int i = 0; i < c.Items.Count; i++)
      {
        string nm = Convert.ToString(c.Items[i]).ToUpper();
        if (nm.Contains("XPS")) continue;   // the XPS document writer is no receipt printer
        bool hit = false;
        foreach (string p in pref)
        {
          if (nm.IndexOf(p, StringComparison.OrdinalIgnoreCase) >= 0) { hit = true; break; }
        }
        if (hit) { c.SelectedIndex = i; break; }
      }
    }
  }

  private void LoadSettings()
  {
    // print_sale_auto ticks the box for any value other than "0".
    chkAuto.Checked = Db.IniGet("printer_auto") == "1";
    if (chkSalePrint != null)
      chkSalePrint.Checked = Db.IniGet("print_sale_auto") != "0";
    string g = Db.IniGet("printer");
    string r = Db.IniGet("printer_menudeo");
    string m = Db.IniGet("printer_mayoreo");
    if (chkAuto.Checked) AutoPick();
    PickCombo(cboG, g, false);
    PickCombo(cboR, r, true);
    PickCombo(cboM, m, true);
  }

  private void Save()
  {
    // Sel turns the follow entry into "", so that is what gets written for it.
    string g = Sel(cboG), r = Sel(cboR), m = Sel(cboM);
    Db.IniSet("printer", g);             // 「跟通用」保存成空串, 以后换了默认机也会跟着
    Db.IniSet("printer_menudeo", r);
    Db.IniSet("printer_mayoreo", m);
    Db.IniSet("printer_auto", chkAuto.Checked ? "1" : "0");
    // "0" is written only when the box exists and is unchecked, which keeps the default-on reading
    // in LoadSettings consistent.
    Db.IniSet("print_sale_auto", chkSalePrint != null && !chkSalePrint.Checked ? "0" : "1");
    lblMsg.ForeColor = Color.FromArgb(30, 126, 70);
    lblMsg.Text = "已保存到 FenlaLor.ini";
  }

  private void Look()
  {
    try { lblDiag.Text = Drawer.Diag().Replace("\r\n", "\n"); }
    catch (Exception e) { lblDiag.Text = e.Message; }
  }

  /// <summary>真的发一张 RAW 测试到所选打印机 —— 和收银时走的是同一个函数, 看得到「到底有没有发出去」。</summary>
  private void Test(ComboBox c, bool unused)
  {
    try
    {
      // Drawer.Resolve turns the selection, which is empty for follow, into a printer name. That
      // same name is passed to Send and shown in the message.
      string nm = Drawer.Resolve(Sel(c));
      string why;
      // Send fills why with its failure reason, and the message shows it only when ok is false.
      bool ok = Drawer.Send(BuildTest("DEMO SHOP\n打印机测试 OK\n" + nm), "DEMO SHOP 打印机测试", nm, out why);
      lblMsg.ForeColor = ok ? Color.FromArgb(30, 126, 70) : Color.FromArgb(192, 57, 43);
      lblMsg.Text = ok ? "已发 RAW 测试到: " + nm + "\n(和真实小票同一通道)" : "测试失败: 打印机=[" + (nm == "" ? "(空)" : nm) + "] " + why;
    }
    catch (Exception e)
    {
      lblMsg.ForeColor = Color.FromArgb(192, 57, 43);
      lblMsg.Text = "测试失败: " + e.Message;
    }
  }

  /// <summary>测试用的最小小票: 初始化+文字+走纸+切纸 (和真实小票的打印机命令一样)。</summary>
  private static byte[] BuildTest(string text)
  {
    // Code page 936 (GBK) is used, so the Chinese line in the test text is sent as GBK bytes and
    // not UTF-8.
    System.Text.Encoding gb = System.Text.Encoding.GetEncoding(936);
    var ms = new System.IO.MemoryStream();
    // ESC @ resets the printer before any text is sent.
    ms.Write(new byte[] { 0x1B, 0x40 }, 0, 2);
    // CRLF is turned into LF first, so no stray CR bytes reach the printer, and each line ends
    // with one LF. Null text prints a single empty line.
    foreach (string ln in (text ?? "").Replace("\r\n", "\n").Split('\n'))
    {
      byte[] b = gb.GetBytes(ln + "\n");
      ms.Write(b, 0, b.Length);
    }
    // Three line feeds push the last text line further out before the GS V cut command.
    ms.Write(new byte[] { 0x0A, 0x0A, 0x0A }, 0, 3);
    ms.Write(new byte[] { 0x1D, 0x56, 0x42, 0x00 }, 0, 4);   // 切纸
    return ms.ToArray();
  }
}
