namespace FenlaLor;

using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using System.Text;

/// <summary>
/// Talks to the cash drawer (cajón) through the thermal receipt printer.
///
/// How it works: a cash drawer is NOT a printer, it is wired into the printer's RJ11 port.
/// The drawer pops open when the printer receives the pulse byte sequence
///   ESC p m t1 t2      (0x1B 0x70 m t1 t2)
/// m = pulse pin 0 or 1 (the printer has two cash-drawer ports), t1/t2 = on/off time in
/// units of 2ms (default 25 / 250).
///
/// IMPORTANT: This pulse can only be sent to a PRINTER that supports ESC/POS on its raw
/// port. Sending it to a virtual printer / a printer that does not understand ESC/POS
/// will print garbage and the drawer will NOT open.
/// That is why there is a device dropdown in the setup form so you can pick the right machine.
/// </summary>
internal static class Drawer
{
    /// <summary>
    /// Raw spooler API from winspool.drv. Each successful OpenPrinter must be paired with
    /// ClosePrinter, which the finally blocks below do.
    /// </summary>
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool OpenPrinter(string src, out IntPtr hPrinter, IntPtr pd);
    [DllImport("winspool.drv", SetLastError = true)]
    static extern bool ClosePrinter(IntPtr hPrinter);
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern int StartDocPrinter(IntPtr hPrinter, int level, [In] DOC_INFO_1 di);
    [DllImport("winspool.drv", SetLastError = true)]
    static extern bool EndDocPrinter(IntPtr hPrinter);
    [DllImport("winspool.drv", SetLastError = true)]
    static extern bool StartPagePrinter(IntPtr hPrinter);
    [DllImport("winspool.drv", SetLastError = true)]
    static extern bool EndPagePrinter(IntPtr hPrinter);
    [DllImport("winspool.drv", SetLastError = true)]
    static extern bool WritePrinter(IntPtr hPrinter, IntPtr pBytes, int dwCount, out int dwWritten);

    /// <summary>
    /// Level-1 document info for StartDocPrinter. It is a class, so it marshals as a pointer.
    /// pOutputFile is left null, so output goes to the printer port and not to a file.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    class DOC_INFO_1
    {
        [MarshalAs(UnmanagedType.LPWStr)] public string pDocName;
        [MarshalAs(UnmanagedType.LPWStr)] public string pOutputFile;
        [MarshalAs(UnmanagedType.LPWStr)] public string pDataType;
    }

    /// <summary>Build the ESC/POS pulse from config (drawer_pin / drawer_t1 / drawer_t2).</summary>
    public static byte[] BuildPulse()
    {
        // Defaults used when a key is missing or out of range: pin 0, 25 x 2ms = 50ms on, 250 x
        // 2ms = 500ms off.
        int m = 0, t1 = 25, t2 = 250;
        int n;
        string pin = Db.IniGet("drawer_pin");
        // Only 0 or 1 are accepted as the pin. Anything else, blank or non-numeric, keeps pin 0.
        if (int.TryParse(pin, out n) && (n == 0 || n == 1)) m = n;
        string a = Db.IniGet("drawer_t1");
        // The timing must fit in one byte and be nonzero. For example, "300" or "0" falls back to
        // 25, not to a clamped value.
        if (int.TryParse(a, out n) && n > 0 && n <= 255) t1 = n;
        string b = Db.IniGet("drawer_t2");
        if (int.TryParse(b, out n) && n > 0 && n <= 255) t2 = n;
        // The bytes are ESC @ (printer initialise) followed by ESC p m t1 t2. With the defaults
        // this is 1B 40 1B 70 00 19 FA.
        return new byte[] { 0x1B, 0x40, 0x1B, 0x70, (byte)m, (byte)t1, (byte)t2 };
    }

    /// <summary>
    /// Printer name fuzzy match: ignore case and all spaces.
    /// </summary>
    public static string Norm(string s)
    {
        // Only spaces are removed, not tabs or other whitespace. "XP 58 " and "xp58" normalise to
        // the same key.
        return (s ?? "").Trim().ToLower().Replace(" ", "");
    }

    /// <summary>All installed printer names.</summary>
    public static List<string> Installed()
    {
        var list = new List<string>();
        try
        {
            // This can throw if the spooler service is unavailable. The empty catch turns that
            // into an empty list, so callers never see the exception.
            foreach (string n in PrinterSettings.InstalledPrinters)
            {
                if (!string.IsNullOrEmpty(n)) list.Add(n.Trim());
            }
        }
        catch
        {
        }
        return list;
    }

    /// <summary>
    /// Return the installed printer name that matches (case / space insensitive).
    /// </summary>
    public static string Match(string want)
    {
        string w = Norm(want);
        // A blank want never matches. This keeps "" from equalling a normalised blank printer
        // name.
        if (w == "") return null;
        foreach (string n in Installed())
        {
            if (Norm(n) == w) return n;
        }
        return null;
    }

    /// <summary>Does a printer with this name really exist in the system?</summary>
    public static bool IsInstalled(string want)
    {
        return Match(want) != null;
    }

    /// <summary>
    /// Print target for a send. The installed printer matching the wanted name first;
    /// a nonblank, nonmatching want is returned as it is. With nothing wanted, the first
    /// installed printer whose name looks like a thermal/receipt printer, else the Windows
    /// default. Returns "" on error.
    /// </summary>
    public static string Resolve(string want)
    {
        string m = Match(want);
        if (m != null) return m;
        // A configured name that is not installed is still returned, so the send fails loudly on
        // that name instead of silently switching to another printer.
        if (Norm(want) != "") return (want ?? "").Trim();
        try
        {
            // Substring hints are checked case-insensitively in installed-printer order. The first
            // printer containing any of them wins, even if several do.
            string[] hint = { "XP", "POS", "TICKET", "RECEIPT", "THERMAL", "热敏" };
            foreach (string n in Installed())
            {
                string up = n.ToUpper();
                foreach (string h in hint)
                {
                    if (up.IndexOf(h.ToUpper()) >= 0) return n;
                }
            }
            // Returns the Windows default printer name. This may be "" when no default is set,
            // which Send then refuses.
            return new PrinterSettings().PrinterName;
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// The machine the cash drawer is plugged into; falls back to legacy drawer_printer/printer.
    /// </summary>
    public static string PrinterName()
    {
        string cfg = Db.IniGet("drawer_printer");
        // An empty drawer_printer key falls back to the shared "printer" key before
        // auto-detection.
        if (cfg == "") cfg = Db.IniGet("printer");
        return Resolve(cfg);
    }

    /// <summary>The machine for receipts: separate retail/wholesale thermal paths first; then legacy printer.</summary>
    public static string ReceiptPrinter(bool mayoreo)
    {
        // Wholesale (mayoreo) and retail (menudeo) each have their own key. Both share "printer"
        // as the fallback.
        string cfg = Db.IniGet(mayoreo ? "printer_mayoreo" : "printer_menudeo");
        if (cfg == "") cfg = Db.IniGet("printer");
        return Resolve(cfg);
    }

    /// <summary>Show which machine will really be used (if the name is not installed it says so).</summary>
    public static string ShowPick(string cfg, string fallback)
    {
        // This mirrors the fallback order of PrinterName and ReceiptPrinter so the text matches
        // what a send will use. It does not repeat Resolve's thermal-name guess.
        string c = (cfg ?? "").Trim();
        string extra = "";
        if (c == "")
        {
            c = (fallback ?? "").Trim();
            if (c == "")
            {
                return "(未设置) -> 自动挑热敏机 / 系统默认";
            }
            // Marks that the value came from the shared fallback key and not from the specific
            // one.
            extra = "  [通用]";
        }
        string m = Match(c);
        if (m != null) return m + extra;
        return c + extra + "  ★ 系统里没有这台! (会用系统默认/报错)";
    }

    /// <summary>
    /// Full diagnosis: print the 3 chosen machines this run will use, and whether each one
    /// really exists. Open this first when the drawer does not open.
    /// </summary>
    public static string Diag()
    {
        StringBuilder t = new StringBuilder();
        t.Append("小票机 (零售): " + ShowPick(Db.IniGet("printer_menudeo"), Db.IniGet("printer")) + "\r\n");
        t.Append("小票机 (批发): " + ShowPick(Db.IniGet("printer_mayoreo"), Db.IniGet("printer")) + "\r\n");
        t.Append("钱箱打印机:    " + ShowPick(Db.IniGet("drawer_printer"), Db.IniGet("printer")) + "\r\n");
        // A count of 0 here means Installed() found no printers or its enumeration failed.
        t.Append("系统打印机: " + Installed().Count + " 台");
        return t.ToString();
    }

    /// <summary>
    /// Send raw bytes to a printer (Windows RAW datatype, so the printer spools it untouched).
    /// </summary>
    public static bool Send(byte[] data, out string err)
    {
        // Uses the configured drawer printer, resolved fresh on every call so that config changes
        // apply immediately.
        return Send(data, "DORNETRA 开钱箱", out err);
    }

    public static bool Send(byte[] data, string docName, out string err)
    {
        return Send(data, docName, PrinterName(), out err);
    }

    /// <summary>Send to an EXPLICIT printer (an empty name is refused).</summary>
    public static bool Send(byte[] data, string docName, string printer, out string err)
    {
        err = "";
        IntPtr h = IntPtr.Zero;
        try
        {
            // An empty name would make OpenPrinter open the Windows default printer:
            // fail obviously instead.
            if (printer == "") throw new Exception("未找到打印机: 磁盘上没配置, 系统也无默认打印机。请到 管理员 → 收银台/钱箱 设置里选一台。");
            // A failure here leaves h at zero, so the finally block skips ClosePrinter.
            if (!OpenPrinter(printer, out h, IntPtr.Zero))
                throw new Exception("无法打开打印机 [" + (printer == "" ? "(系统默认)" : printer) + "]，错误码 " + Marshal.GetLastWin32Error());
            // The "RAW" datatype makes the spooler pass the bytes through without rendering, which
            // ESC/POS commands need.
            DOC_INFO_1 di = new DOC_INFO_1 { pDocName = docName, pDataType = "RAW" };
            if (StartDocPrinter(h, 1, di) == 0)
                throw new Exception("StartDocPrinter 失败: " + Marshal.GetLastWin32Error());
            if (!StartPagePrinter(h))
                throw new Exception("StartPagePrinter 失败: " + Marshal.GetLastWin32Error());
            // The unmanaged buffer is freed even when WritePrinter fails. An empty data array
            // still allocates and writes zero bytes.
            IntPtr p = Marshal.AllocCoTaskMem(data.Length);
            try
            {
                Marshal.Copy(data, 0, p, data.Length);
                int w;
                if (!WritePrinter(h, p, data.Length, out w))
                    throw new Exception("WritePrinter 失败: " + Marshal.GetLastWin32Error());
            }
            finally { Marshal.FreeCoTaskMem(p); }
            // Return values are ignored here. Once WritePrinter has succeeded, the send counts as
            // done.
            EndPagePrinter(h);
            EndDocPrinter(h);
            return true;
        }
        catch (Exception ex)
        {
            err = ex.Message;
            return false;
        }
        finally
        {
            if (h != IntPtr.Zero) ClosePrinter(h);
        }
    }

    /// <summary>
    /// Open the cash drawer now and play the cue sound when the pulse was sent.
    /// </summary>
    public static bool Kick(out string err)
    {
        // The name is resolved once and reused, so the error text names the exact printer that was
        // tried.
        string pn = PrinterName();
        bool ok = Send(BuildPulse(), "DORNETRA 开钱箱", pn, out err);
        if (ok)
        {
            // The cue sound plays only after a successful send. A failed send stays silent.
            Sound.Note();
            return ok;
        }
        // The printer name is prefixed so the failure shows which printer was tried; "(空)" marks
        // an empty name.
        err = "打印机=[" + (pn == "" ? "(空)" : pn) + "] " + err;
        return ok;
    }

    /// <summary>
    /// Handle check: open the printer port with no pulse and no print job.
    /// Safe for repeated admin diagnostics while keeping the drawer shut.
    /// </summary>
    public static bool Selftest(out string msg)
    {
        // Uses the same resolution as Kick, so a passing check means Kick would open the same
        // handle.
        string pn = PrinterName();
        IntPtr h = IntPtr.Zero;
        try
        {
            if (pn == "") { msg = "未找到打印机: 磁盘上没配置, 系统也无默认打印机。"; return false; }
            if (!OpenPrinter(pn, out h, IntPtr.Zero))
                throw new Exception("打不开 [" + (pn == "" ? "(系统默认)" : pn) + "]，错误码 " + Marshal.GetLastWin32Error());
            // A name can open even when it is not in the enumerated list, for example a share path
            // typed by hand. The message distinguishes the two cases.
            msg = "打印机可用: " + (pn == "" ? "(系统默认)" : pn) + (Match(pn) == null ? "\r\n(注意: 这个名字不在系统列表里, 但句柄能打开)" : "\r\n(已在系统打印机列表中)");
            return true;
        }
        catch (Exception ex)
        {
            msg = ex.Message;
            return false;
        }
        finally
        {
            if (h != IntPtr.Zero) ClosePrinter(h);
        }
    }
}
