/*
 * Fetches an update manifest and checks its RSA SHA-256 PKCS#1 signature against the embedded
 * public key. It then turns the manifest into an Info that holds either per-file entries
 * (incremental mode) or one package name with its hash and size. IsNewer compares the manifest
 * version with the build number read from the assembly file version. Run shows a modal dialog
 * whose Shown handler does the work. Incremental mode writes changed files under the exe directory
 * and restarts at once; package mode streams to a temp file next to the exe, checks its size and
 * hash, swaps it in through a backup rename, then starts the new exe via a delayed shell command
 * and exits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace FenlaLor;

/// <summary>
/// 自更新：已签名清单（pos.json）→ 下载安装包或增量文件 → SHA256 校验 → 替换 exe → 重启。
/// </summary>
internal static class PosUpdate
{
    /// <summary>更新源（pos.json 及安装包）；ini update_url 可改，末尾带 /。</summary>
    public static string BaseUrl { get { string u = (Db.IniGet("update_url") ?? "").Trim(); return u == "" ? "https://updates.example/update/" : u; } }
    /// <summary>
    /// Only the public key is held here; CheckAsync uses it to verify manifests, so changing it
    /// requires manifests signed with the matching private key.
    /// </summary>
    private const string PubKey = "<RSAKeyValue><Modulus>0NLHelcWGvLqkxC9Plp4TmBCCWXMAI73CnEL8GOWhNczweHE3tLbgGGuTMev+ofjbv8KLiVY18lmEvl1xhPAUqjzLFMkAsEyWyEhnP9pZDI+xJ/NV1x+NEXOEFQvK/hcc2VuSmHVOSY4iHF+ATrukxUbLkPj96V0bpybbvH/hqJ2ySWv8g1U/XP5aMCvu6uo9S8rgwF0MR12+y4mZMaAmWBo+jn4OPsRCXSHU4oL/1Kus4OzoggwYZpScKrSCYD21o5IbdQ41JbqPkB196sb/8ZhcJLfLiv1uC0CcJNkVE9e8O1NmwcqmYJsyjTfp69FMtBMfS+AQyGSsVzWc08XpWjhhe20Zh/bWIH+SJJHZ6+++04aZOuuFqrbUJMVZ2RVibMhdFEUjTzxXPQ96KpnhBJrf37pL6rIKKxn/f9wOriKMa7G3sXIn8kzZhRrAfU528KN6s1q2zX/JXKh3V6W4X5PmfE1sa0S74+A7EKdcN+juT3dNrIZeUbCewIMsAAB</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

    /// <summary>
    /// One verified manifest; package mode uses File, Sha256 and Size, while incremental mode uses
    /// Files and ignores those three.
    /// </summary>
    public class Info
    {
        public string Version = "";      // 构建版本号（与 AssemblyFileVersion 比较）
        public string Label = "";        // 显示用的版本号
        public string File = "";         // 整包模式的安装包文件名
        public string Sha256 = "";
        /// <summary>
        /// Expected package byte count; Run requires the downloaded length to equal it exactly and
        /// scales the progress bar by it.
        /// </summary>
        public long Size;
        public string Notes = "";
        public List<FileEntry> Files = new();
        // 有并列文件才走增量更新，否则退回整包模式。
        public bool IsIncremental => Files is { Count: > 0 };
    }
    /// <summary>
    /// Path is relative to the exe directory with '/' separators, Sha256 is hex compared
    /// case-insensitively, and Size only feeds a byte total.
    /// </summary>
    public class FileEntry { public string Path = ""; public string Sha256 = ""; public long Size; }

    private static string? _label;

    /// <summary>
    /// Display label from the informational version, computed once and cached: build metadata after
    /// '+' is cut, so "2.3.1+abc" becomes "2.3.1", and empty text or anything starting with "1.0.0"
    /// becomes "dev".
    /// </summary>
    public static string Version
    {
        get
        {
            if (_label != null) return _label;
            string v = "";
            try
            {
                if (Attribute.GetCustomAttribute(typeof(PosUpdate).Assembly,
                        typeof(AssemblyInformationalVersionAttribute)) is AssemblyInformationalVersionAttribute a)
                    v = a.InformationalVersion ?? "";
            }
            catch { }
            int plus = v.IndexOf('+');
            if (plus >= 0) v = v.Substring(0, plus);
            if (v.Length == 0 || v.StartsWith("1.0.0")) v = "dev";
            _label = v;
            return _label;
        }
    }

    private static Version? _build;

    public static Version Build
    {
        get
        {
            if (_build != null) return _build;
            var b = new Version(0, 0, 0, 0);
            try
            {
                // 构建号放在 AssemblyFileVersion。
                if (Attribute.GetCustomAttribute(typeof(PosUpdate).Assembly,
                        typeof(AssemblyFileVersionAttribute)) is AssemblyFileVersionAttribute f &&
                    System.Version.TryParse(f.Version, out var v) && v.Major >= 2000) b = v;
            }
            catch { }
            _build = b;
            return _build;
        }
    }

    /// <summary>
    /// Returns false instead of throwing for null, empty or unparsable versions; comparison is per
    /// component, so "2024.10.1" beats "2024.9.9".
    /// </summary>
    public static bool IsNewer(Info i)
    {
        if (i == null || string.IsNullOrEmpty(i.Version)) return false;
        if (!System.Version.TryParse(i.Version, out var v)) return false;
        return v > Build;
    }

    /// <summary>
    /// Each caller creates and disposes its own client; the timeout covers a whole request, 10
    /// seconds for the manifest and 600 seconds for downloads.
    /// </summary>
    private static HttpClient NewClient(int seconds)
    {
        var hc = new HttpClient { Timeout = TimeSpan.FromSeconds(seconds) };
        hc.DefaultRequestHeaders.UserAgent.ParseAdd("QuaneVio/" + Version);
        return hc;
    }

    /// <summary>取 pos.json 清单并用公钥验签。</summary>
    public static async Task<Info> CheckAsync()
    {
        using var hc = NewClient(10);
        // The tick value changes on every call so intermediate caches don't return an older
        // manifest.
        string txt = await hc.GetStringAsync(BaseUrl + "pos.json?t=" + DateTime.UtcNow.Ticks)
            .ConfigureAwait(false);
        using JsonDocument doc = JsonDocument.Parse(txt);
        // The outer JSON carries base64 "manifest" and "sig"; the signature is checked over the
        // exact manifest bytes before they are parsed, and a missing property or bad base64
        // throws.
        byte[] manifest = Convert.FromBase64String(doc.RootElement.GetProperty("manifest").GetString()!);
        byte[] sig = Convert.FromBase64String(doc.RootElement.GetProperty("sig").GetString()!);
        using (var rsa = RSA.Create())
        {
            rsa.FromXmlString(PubKey);
            if (!rsa.VerifyData(manifest, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                throw new Exception("版本清单签名不对 (不是总店发布的)");
        }
        using JsonDocument m = JsonDocument.Parse(manifest);
        var root = m.RootElement;
        // "version" is required; label falls back to the version and notes stay empty when absent.
        var info = new Info
        {
            Version = root.GetProperty("version").GetString()!,
        };
        info.Label = root.TryGetProperty("label", out var lb) ? (lb.GetString() ?? "") : info.Version;
        if (root.TryGetProperty("notes", out var notes)) info.Notes = notes.GetString() ?? "";
        // File entries with an empty path are dropped, and a missing "size" becomes 0.
        if (root.TryGetProperty("files", out var fl) && fl.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement fe in fl.EnumerateArray())
            {
                var f = new FileEntry
                {
                    Path = fe.GetProperty("path").GetString()!,
                    Sha256 = fe.GetProperty("sha256").GetString()!,
                    Size = fe.TryGetProperty("size", out var sz) ? sz.GetInt64() : 0,
                };
                if (!string.IsNullOrEmpty(f.Path)) info.Files.Add(f);
            }
        }
        // Package fields are read even when files exist, but they only matter when Files is empty.
        if (root.TryGetProperty("file", out var fv)) info.File = fv.GetString() ?? "";
        if (root.TryGetProperty("sha256", out var hv)) info.Sha256 = hv.GetString() ?? "";
        if (root.TryGetProperty("size", out var szv)) info.Size = szv.GetInt64();
        // 文件名不能带路径/分隔符
        if (!info.IsIncremental && info.File.Length > 0 &&
            info.File.IndexOfAny(new[] { '/', '\\', ':' }) >= 0)
            throw new Exception("清单文件名不合法");
        // After these checks a package-mode Info always names a bare file; incremental paths are
        // checked per entry by ResolveInside during Run.
        if (!info.IsIncremental && info.File.Length == 0)
            throw new Exception("清单缺少文件信息");
        return info;
    }

    /// <summary>显示进度并下载、校验、替换、重启。成功后不会返回。</summary>
    public static void Run(IWin32Window owner, Info info)
    {
        // Location of the entry assembly; when empty, a fixed exe name in the base directory is
        // assumed.
        string? exe = System.Reflection.Assembly.GetEntryAssembly()?.Location;
        if (string.IsNullOrEmpty(exe))
            exe = Path.Combine(AppContext.BaseDirectory, "QuaneVio.exe");
        string dir = Path.GetDirectoryName(exe)!;
        // 临时文件放在 EXE 同目录下，确保 Move() 能正常跨同一卷完成
        string tmp = Path.Combine(dir, "QuaneVio.exe.download");
        // Fixed backup name, so each package update replaces the previous backup.
        string bak = exe + ".bak_upd";

        // No control box, so the user cannot cancel; the work runs in the Shown handler on the UI
        // thread, which lets it update lb and pb directly between awaits.
        var dlg = new Form
        {
            Text = Lang.T("更新收银台"),
            FormBorderStyle = FormBorderStyle.FixedDialog,
            ControlBox = false,
            StartPosition = FormStartPosition.CenterParent,
            ClientSize = new Size(420, 120),
            Font = new Font("Microsoft YaHei", 10f),
        };
        var lb = new Label { Bounds = new Rectangle(16, 14, 388, 44), Text = Lang.T("正在下载新版本 ") + info.Label + " ..." };
        // Progress is counted in thousandths, 1000 meaning finished.
        var pb = new ProgressBar { Bounds = new Rectangle(16, 64, 388, 24), Maximum = 1000 };
        dlg.Controls.Add(lb);
        dlg.Controls.Add(pb);

        // Set only by the handler's catch and read after ShowDialog returns; null afterwards means
        // the package was installed.
        string? error = null;
        dlg.Shown += async (_, _) =>
        {
            try
            {
                if (info.IsIncremental)
                {
                    // ---------- 增量更新: 按清单对比 SHA256, 只下载有变化的文件 ----------
                    int total = info.Files.Count, done = 0;
                    // bytesTotal and gotAll are summed, but the bar advances by file count.
                    long bytesTotal = 0;
                    foreach (var fe in info.Files) bytesTotal += fe.Size;
                    long gotAll = 0;
                    using (var hc = NewClient(600))
                    {
                        foreach (var fe in info.Files)
                        {
                            byte[]? data = null;
                            // ResolveInside throws for a path that leaves the exe directory,
                            // ending the whole update at that entry while files written before it
                            // remain.
                            string dest = ResolveInside(dir, fe.Path);
                            string? destDir = Path.GetDirectoryName(dest);
                            if (!string.IsNullOrEmpty(destDir) && !Directory.Exists(destDir))
                                Directory.CreateDirectory(destDir);

                            // 本地已有且 SHA256 一致则跳过，不重复下载
                            bool need = true;
                            // Hashing the existing file means a retry after a partial failure only
                            // fetches files that still differ.
                            if (File.Exists(dest))
                            {
                                using var fs = File.OpenRead(dest);
                                using var sha = SHA256.Create();
                                string local = BitConverter.ToString(
                                    await Task.Run(() => sha.ComputeHash(fs))).Replace("-", "");
                                if (string.Equals(local, fe.Sha256, StringComparison.OrdinalIgnoreCase))
                                    need = false;
                            }
                            if (need)
                            {
                                // 先把整个文件下载到内存, 再一次性覆盖,
                                // 避免下载中途程序占用文件导致写入失败。
                                data = await hc.GetByteArrayAsync(BaseUrl + "files/" + fe.Path);
                                // The hash is checked before anything is written, so a bad
                                // download leaves the current file untouched.
                                string gotHash = BitConverter.ToString(SHA256.Create().ComputeHash(data)).Replace("-", "");
                                if (!string.Equals(gotHash, fe.Sha256, StringComparison.OrdinalIgnoreCase))
                                    throw new Exception(Lang.T("下载的文件校验不对, 没有更新 (请重试)"));
                                try
                                {
                                    // The current file is moved aside to .bak_upd, since a file in
                                    // use can be renamed but not overwritten; a failed move does
                                    // not stop the update.
                                    if (File.Exists(dest)) { File.Delete(dest + ".bak_upd"); File.Move(dest, dest + ".bak_upd"); }
                                }
                                catch { }
                                // If the move aside failed and the file is locked, this write
                                // throws and the update stops with that message.
                                await Task.Run(() => File.WriteAllBytes(dest, data));
                                gotAll += data.Length;
                            }

                            done++;
                            // E.g. after 3 of 8 files, 3 * 1000 / 8 = 375; total is at least 1
                            // because incremental mode needs entries.
                            pb.Value = (int)Math.Min(1000L, done * 1000L / total);
                            lb.Text = Lang.T("正在更新 ") + info.Label + "  " + done + " / " + total;
                        }
                    }
                    // Incremental mode restarts here without the delay used in package mode and
                    // never reaches the code after ShowDialog.
                    lb.Text = Lang.T("更新完成, 正在重新启动 ...");
                    dlg.Close();
                    try { Process.Start(exe); }
                    catch { }
                    // 启动新版本后直接退出。
                    Environment.Exit(0);
                    return;
                }
                // Package mode reads headers first and streams the body to tmp, so a large package
                // is not held in memory.
                using (var hc = NewClient(600))
                {
                    using var resp = await hc.GetAsync(BaseUrl + info.File,
                        HttpCompletionOption.ResponseHeadersRead);
                    // A non-success status throws before tmp is created.
                    resp.EnsureSuccessStatusCode();
                    using var src = await resp.Content.ReadAsStreamAsync();
                    using var dst = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None);
                    byte[] buf = new byte[81920];
                    long got = 0;
                    int n;
                    while ((n = await src.ReadAsync(buf, 0, buf.Length)) > 0)
                    {
                        await dst.WriteAsync(buf, 0, n);
                        got += n;
                        // E.g. 30 MB received of 120 MB gives 250; with Size 0 the bar is not
                        // moved.
                        if (info.Size > 0) pb.Value = (int)Math.Min(1000L, got * 1000 / info.Size);
                        // Megabytes are shown as truncated whole numbers.
                        lb.Text = Lang.T("正在下载新版本 ") + info.Label + "  " + (got / 1048576) + " / " + (info.Size / 1048576) + " MB";
                    }
                }

                // 校验
                lb.Text = Lang.T("正在校验 ...");
                string got1;
                using (var fs = File.OpenRead(tmp))
                using (var sha = SHA256.Create())
                {
                    got1 = BitConverter.ToString(await Task.Run(() => sha.ComputeHash(fs))).Replace("-", "");
                }
                // Both exact length and hash must match; otherwise the catch below deletes tmp and
                // the exe is untouched.
                if (new FileInfo(tmp).Length != info.Size
                    || !string.Equals(got1, info.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new Exception(Lang.T("下载的文件校验不对, 没有更新 (请重试)"));

                // 替换：先删旧备份，把当前 exe 改名为备份，再把新文件移到原位。
                lb.Text = Lang.T("正在安装 ...");
                try { if (File.Exists(bak)) File.Delete(bak); } catch { }
                // Renaming the running exe is allowed where overwriting it is not; if this throws,
                // nothing has been replaced yet.
                File.Move(exe, bak);
                try
                {
                    File.Move(tmp, exe);
                }
                catch
                {
                    try { File.Move(bak, exe); } catch { }  // 回滚，确保旧程序不丢失
                    throw;
                }
            }
            catch (Exception ex)
            {
                // Only the message is kept; tmp is removed, while any .bak_upd files from
                // incremental mode stay.
                error = ex.Message;
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            }
            dlg.Close();
        };
        dlg.ShowDialog(owner);

        // Access-denied messages in English or Chinese get an extra hint about running with
        // administrator rights.
        if (error != null)
        {
            string detail = error!;
            if (error!.IndexOf("denied", StringComparison.OrdinalIgnoreCase) >= 0 ||
                error.IndexOf("拒绝", StringComparison.Ordinal) >= 0)
                detail += "\r\n\r\n" + Lang.T("没有写入权限: 请右键收银台图标「以管理员身份运行」后再点更新。");
            MessageBox.Show(owner, Lang.T("更新失败:") + "\r\n" + detail, Program.AppTitle,
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // 稍作延时后启动更新后的程序, 然后立刻退出。
        try
        {
            // Three pings to localhost wait about two seconds before starting the new exe, giving
            // this process time to exit first.
            var psi = new ProcessStartInfo("cmd.exe", "/c ping -n 3 127.0.0.1 >nul & start \"\" \"" + exe + "\"")
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                WorkingDirectory = dir,
            };
            Process.Start(psi);
        }
        catch { }
        // Exits even if launching failed, since the new exe is already in place.
        Environment.Exit(0);
    }

    /// <summary>
    /// Normalises the combined path and requires it to start with the base directory plus a
    /// separator, so "../x" or an absolute path outside is rejected; e.g. base "D:\app" with
    /// "lib/a.dll" gives "D:\app\lib\a.dll", and the trailing separator stops "D:\app2" from
    /// matching "D:\app".
    /// </summary>
    private static string ResolveInside(string dir, string relPath)
    {
        string baseDir = Path.GetFullPath(dir);
        string root = baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()) ? baseDir : baseDir + Path.DirectorySeparatorChar;
        string dest = Path.GetFullPath(Path.Combine(baseDir, relPath.Replace('/', Path.DirectorySeparatorChar)));
        if (!dest.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            throw new Exception(Lang.T("清单文件名不合法"));
        return dest;
    }

    /// <summary>
    /// Deletes only the package-mode temp file, not .bak_upd backups, and swallows any error.
    /// </summary>
    public static void Cleanup()
    {
        try
        {
            string? exe = System.Reflection.Assembly.GetEntryAssembly()?.Location;
            if (string.IsNullOrEmpty(exe)) return;
            // 临时下载文件固定放在 exe 同目录
            string td = Path.Combine(Path.GetDirectoryName(exe)!, "QuaneVio.exe.download");
            if (File.Exists(td)) File.Delete(td);
        }
        catch { }
    }
}
