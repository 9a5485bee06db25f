/*
 * Speaks checkout phrases and quantity changes, preferably by joining prerecorded WAV clips and
 * otherwise through the SAPI speech engine. A phrase goes through Say or a SayXxx method, then
 * KeysFor turns text into clip keys. PlayKeys and JoinKeys load each clip through LoadKey, which
 * tries the chosen pack, then the default pack, then an embedded resource. ParseWav splits each
 * clip, the pieces are rebuilt into one WAV and played from memory, and Speak is the fallback.
 * Engine builds a shared speech object once under a lock. GeneratePack uses its own engine to
 * render every non-custom word into a new pack folder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Media;
using System.Reflection;

namespace FenlaLor
{
    // 语音报读
    internal static class Voice
    {
        public const string DEL_PRODUCT = "del_product";
        public const string CLEAR_CART = "clear_cart";
        public const string MODE_BULK = "mode_bulk";
        public const string MODE_RETAIL = "mode_retail";
        public const string NO_PRICE = "no_price";
        /// <summary>
        /// Column 0 is both the clip file stem (key + ".wav") and the embedded resource suffix
        /// ("PAY_VOICE_" + key); column 1 is the text GeneratePack sends to TTS. Digit keys must
        /// keep the exact k_d0..k_d9 form, because NumKeys, IntKeys and DKey build them by
        /// appending a digit character to "k_d".
        /// </summary>
        private static readonly string[,] WORDS = new string[,]
        {
            { "del_product", "删除产品" },
            { "clear_cart", "清空购物车" },
            { "mode_bulk", "开启批发价" },
            { "mode_retail", "恢复零售价" },
            { "no_price","SIN PRECIOS" },
            { "k_add","加" },
            { "k_sub","减"},
            { "k_d0","零"},{ "k_d1","一"},{ "k_d2","二"},{ "k_d3","三"},{ "k_d4","四"},{ "k_d5","五"},{ "k_d6","六"},{ "k_d7","七"},{ "k_d8","八"},{ "k_d9","九"},
            { "k_ten","十" },
            { "k_hun","百" },
            { "k_tho","千" },
            { "k_wan","万" },
            { "k_dot", "点"}
        };
        // 自定义语音
        private static readonly string[] CUSTOM_KEYS = new string[] { NO_PRICE };
        /// <summary>
        /// Engine stores its result here; together with tried, creation is attempted once per
        /// process and a null result (no engine) is kept rather than retried.
        /// </summary>
        private static object sp = null;
        private static bool tried = false;
        /// <summary>
        /// Serializes Engine so two threads speaking at once cannot both create an engine.
        /// </summary>
        private static readonly object gate = new object();
        private const string K_ADD = "k_add";
        private const string K_SUB = "k_sub";
        private const string K_TEN = "k_ten";
        private const string K_HUN = "k_hun";
        private const string K_THO = "k_tho";
        private const string K_WAN = "k_wan";
        private const string K_DOT = "k_dot";
        /// <summary>
        /// Holds the player that most recently started; PlayBytes replaces it each time.
        /// </summary>
        private static SoundPlayer cur;
        /// <summary>
        /// Set by Speak only when an engine exists, just before the speak call, so it records text
        /// given to system speech, not text played from clips.
        /// </summary>
        public static string LastText = "";

        /// <summary>
        /// WordCount, KeyAt and TextAt expose WORDS rows by index; an index outside
        /// 0..WordCount()-1 throws IndexOutOfRangeException.
        /// </summary>
        public static int WordCount()
        {
            return WORDS.GetLength(0);
        }

        public static string KeyAt(int i)
        {
            return WORDS[i, 0];
        }

        public static string TextAt(int i)
        {
            return WORDS[i, 1];
        }

        // 指定词元判断
        public static bool IsCustomKey(string key)
        {
            // A null key is never custom.
            if (key == null) return false;
            for (int i = 0; i < CUSTOM_KEYS.Length; i++)
            {
                if (CUSTOM_KEYS[i] == key) return true;
            }
            return false;
        }

        // 可TTS词元数
        public static int TtsKeyCount()
        {
            // Counts WORDS rows that GeneratePack will synthesize; with NO_PRICE as the single
            // custom key this is the row count minus one, and GeneratePack compares its
            // written-file count against it.
            int c = 0;
            for (int i = 0; i < WORDS.GetLength(0); i++)
            {
                if (!IsCustomKey(WORDS[i, 0])) c++;
            }
            return c;
        }

        public static bool Enabled()
        {
            // Only the exact string "0" turns the feature off; any other returned value, null
            // included, leaves it on. The three flag methods below follow the same rule for their
            // own keys.
            return Db.IniGet("voice_qty") != "0";
        }

        public static bool DelEnabled()
        {
            return Db.IniGet("voice_del") != "0";
        }

        public static bool ModeEnabled()
        {
            return Db.IniGet("voice_mode") != "0";
        }

        public static bool NoPriceEnabled()
        {
            return Db.IniGet("voice_noprice") != "0";
        }

        public static string BaseDir()
        {
            // An empty result is treated by RootDir and PackDir as "no location", and callers then
            // skip file work.
            try { return AppDomain.CurrentDomain.BaseDirectory; }
            catch { return ""; }
        }

        public static string RootDir()
        {
            string b = BaseDir();
            return b == "" ? "" : Path.Combine(b, "voice");
        }

        public static string Pack()
        {
            // The stored pack name is sanitized before use, and an empty result selects "default".
            string p = SafePack((Db.IniGet("voice_pack") ?? "").Trim());
            return p == "" ? "default" : p;
        }

        // 音色名过滤
        public static string SafePack(string s)
        {
            if (s == null) return "";
            string r = "";
            string t = s.Trim();
            for (int i = 0; i < t.Length; i++)
            {
                char c = t[i];
                if (char.IsLetterOrDigit(c) || c == '_' || c == '-' || c == '.') r = r + c;
                else if (c > 127 && !char.IsSeparator(c) && !char.IsPunctuation(c))
                {
                    r = r + c;
                }
            }
            // A lone "." or ".." would point Path.Combine at the voice folder itself or its
            // parent, so such names become "pack".
            if (r == "." || r == "..") r = "pack";
            // Names are capped at 40 characters.
            if (r.Length > 40) r = r.Substring(0, 40);
            return r;
        }

        /// <summary>
        /// Returns "" when no base directory is known; a name that sanitizes to empty maps to the
        /// default pack folder.
        /// </summary>
        public static string PackDir(string pack)
        {
            string root = RootDir();
            if (root == "") return "";
            string p = SafePack(pack);
            if (p == "") p = "default";
            return Path.Combine(root, p);
        }

        /// <summary>
        /// "default" is always the first entry, even if its folder does not exist yet; other
        /// subfolders are listed only if they hold at least one .wav file, and a folder named
        /// "default" is not repeated.
        /// </summary>
        public static List<string> Packs()
        {
            List<string> list = new List<string>();
            list.Add("default");
            try
            {
                string root = RootDir();
                if (root != "" && Directory.Exists(root))
                {
                    string[] ss = Directory.GetDirectories(root);
                    for (int i = 0; i < ss.Length; i++)
                    {
                        string nm = Path.GetFileName(ss[i]);
                        if (nm != "" && !list.Contains(nm) && HasAnyWav(ss[i])) list.Add(nm);
                    }
                }
            }
            catch { }
            return list;
        }

        private static bool HasAnyWav(string dir)
        {
            try { return Directory.GetFiles(dir, "*.wav").Length > 0; }
            catch { return false; }
        }

        /// <summary>
        /// Returns a clip's raw bytes or null. When the current pack is "default", the first two
        /// reads hit the same file.
        /// </summary>
        private static byte[] LoadKey(string key)
        {
            try
            {
                if (key == null || key == "") return null;
                byte[] b = ReadWav(Path.Combine(PackDir(Pack()), key + ".wav"));
                if (b != null) return b;
                // 当前包没有这个词元 → 退回 默认包。
                string def = Path.Combine(PackDir("default"), key + ".wav");
                b = ReadWav(def);
                if (b != null) return b;
                // 默认包再兜底: 还没解出来就从嵌入资源补一份。
                Extract("PAY_VOICE_" + key, def);
                return ReadWav(def);
            }
            catch { return null; }
        }

        private static byte[] ReadWav(string path)
        {
            try
            {
                if (path == "" || !File.Exists(path)) return null;
                byte[] b = File.ReadAllBytes(path);
                // Files of 60 bytes or less, which leaves room for little more than a 44-byte
                // header, count as missing.
                return (b != null && b.Length > 60) ? b : null;
            }
            catch { return null; }
        }

        private static void Extract(string res, string dest)
        {
            try
            {
                // An existing file is never overwritten, so a clip replaced in the default folder
                // survives later extractions.
                if (dest == "" || File.Exists(dest)) return;
                string dir = Path.GetDirectoryName(dest);
                if (dir != "" && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
                using (Stream src = Assembly.GetExecutingAssembly().GetManifestResourceStream(res))
                {
                    // The output file is opened only after the resource stream is found, so a
                    // missing resource creates no empty file.
                    if (src == null) return;
                    using (FileStream f = new FileStream(dest, FileMode.Create, FileAccess.Write))
                    {
                        byte[] buf = new byte[16384];
                        int n;
                        while ((n = src.Read(buf, 0, buf.Length)) > 0) f.Write(buf, 0, n);
                    }
                }
            }
            catch { }
        }

        // 内置词元物化到 voice\default\
        public static int EnsureDefaultPack()
        {
            int done = 0;
            for (int i = 0; i < WORDS.GetLength(0); i++)
            {
                string key = WORDS[i, 0];
                string path = Path.Combine(PackDir("default"), key + ".wav");
                if (File.Exists(path)) { done++; continue; }
                Extract("PAY_VOICE_" + key, path);
                if (File.Exists(path)) done++;
            }
            return done;
        }

        // 解析 WAV
        private static bool ParseWav(byte[] b, out byte[] fmt, out int dataOff, out int dataLen)
        {
            fmt = null; dataOff = 0; dataLen = 0;
            try
            {
                if (b == null || b.Length < 44) return false;
                if (!(b[0] == 'R' && b[1] == 'I' && b[2] == 'F' && b[3] == 'F')) return false;
                if (!(b[8] == 'W' && b[9] == 'A' && b[10] == 'V' && b[11] == 'E')) return false;
                int i = 12;
                while (i + 8 <= b.Length)
                {
                    string id = "" + (char)b[i] + (char)b[i + 1] + (char)b[i + 2] + (char)b[i + 3];
                    int sz = BitConverter.ToInt32(b, i + 4);
                    // A negative size or one running past the buffer ends the walk; whatever was
                    // found so far decides the result.
                    if (sz < 0 || i + 8 + sz > b.Length) break;
                    if (id == "fmt ")
                    {
                        fmt = new byte[sz];
                        Array.Copy(b, i + 8, fmt, 0, sz);
                    }
                    else if (id == "data")
                    {
                        dataOff = i + 8;
                        dataLen = sz;
                    }
                    // RIFF pads odd-sized chunks with one byte, so a 17-byte chunk advances i by 8
                    // + 17 + 1 = 26.
                    i += 8 + sz + (sz & 1);
                }
                return fmt != null && dataLen > 0;
            }
            catch { return false; }
        }

        // 拼接多个词元
        private static byte[] JoinKeys(List<string> keys)
        {
            List<byte[]> datas = new List<byte[]>();
            byte[] fmtBlock = null;
            int total = 0;
            foreach (string k in keys)
            {
                byte[] one = LoadKey(k);
                if (one == null) return null;
                byte[] fmt; int off; int len;
                if (!ParseWav(one, out fmt, out off, out len)) return null;
                if (fmtBlock == null) fmtBlock = fmt;
                else if (fmt.Length != fmtBlock.Length) return null;   // 格式不同
                byte[] seg = new byte[len];
                Array.Copy(one, off, seg, 0, len);
                datas.Add(seg);
                total += len;
            }
            // An empty key list ends here with null.
            if (fmtBlock == null || datas.Count == 0) return null;

            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            // BinaryWriter writes these ASCII chars as one byte each and ints as 4 little-endian
            // bytes, giving a standard header.
            w.Write(new char[] { 'R', 'I', 'F', 'F' });
            // The RIFF size counts everything after itself: 4 for "WAVE", 8 + fmt for the fmt
            // chunk, and 8 + total for data. With a 16-byte fmt and 1000 sample bytes that is
            // 1036, which equals 12 + 16 + 8 + 1000.
            w.Write(12 + fmtBlock.Length + 8 + total);
            w.Write(new char[] { 'W', 'A', 'V', 'E' });
            w.Write(new char[] { 'f', 'm', 't', ' ' });
            w.Write(fmtBlock.Length);
            w.Write(fmtBlock);
            w.Write(new char[] { 'd', 'a', 't', 'a' });
            w.Write(total);
            foreach (byte[] d in datas) w.Write(d);
            w.Flush();
            return ms.ToArray();
        }

        private static void PlayBytes(byte[] b)
        {
            try
            {
                // Uses a 60-byte floor like ReadWav.
                if (b == null || b.Length < 60) return;
                SoundPlayer p = new SoundPlayer(new MemoryStream(b));
                // SoundPlayer.Play returns at once and plays in the background, and exceptions
                // from it are swallowed.
                p.Play();
                cur = p;
            }
            catch { }
        }

        // 拼接播放
        private static bool PlayKeys(List<string> keys, string fallbackText)
        {
            if (keys == null || keys.Count == 0) return false;
            byte[] b = JoinKeys(keys);
            if (b != null)
            {
                PlayBytes(b);
                return true;
            }
            if (fallbackText != "") Speak(fallbackText);   // 资源没解出来 → 兜底
            return false;
        }

        // 删除产品
        public static void SayDelRow()
        {
            // Deleting a row and clearing the cart share the voice_del flag.
            if (!DelEnabled()) return;
            PlayKeys(new List<string>(new string[] { DEL_PRODUCT }), "删除产品");
        }

        public static void SayClearAll()
        {
            if (!DelEnabled()) return;
            PlayKeys(new List<string>(new string[] { CLEAR_CART }), "清空购物车");
        }

        public static void SayMayoreo(bool on)
        {
            if (!ModeEnabled()) return;
            PlayKeys(new List<string>(new string[] { on ? MODE_BULK : MODE_RETAIL }), on ? "开启批发价" : "恢复零售价");
        }

        /// <summary>
        /// Returns true whenever the voice_noprice flag is on, whether or not any sound actually
        /// played.
        /// </summary>
        public static bool SayNoPrice()
        {
            if (!NoPriceEnabled()) return false;
            PlayKeys(new List<string>(new string[] { NO_PRICE }), "SIN PRECIOS");
            return true;
        }

        // 数量加减
        public static void QtyChange(decimal oldV, decimal newV)
        {
            // Speaks the difference, not the new value: going from 3 to 5 says "加2", and an
            // unchanged value yields "" and stays silent.
            Say(QtyText(newV - oldV));
        }

        public static string QtyText(decimal delta)
        {
            // Whole magnitudes print without decimals, and others keep up to three rounded
            // decimals. For example, -1.5 gives "减1.5", 2.0 gives "加2", and 0.12345 gives
            // "加0.123".
            if (delta == 0m) return "";
            string sign = delta < 0 ? "减" : "加";
            decimal mag = delta < 0 ? -delta : delta;
            string txt = mag == Math.Floor(mag) ? mag.ToString("0", CultureInfo.InvariantCulture) : mag.ToString("0.###", CultureInfo.InvariantCulture);
            return sign + txt;
        }

        // 漂浮句入口
        public static void Say(string text)
        {
            // Gated by voice_qty, so even fixed phrases passed in here are silent when that flag
            // is "0".
            if (!Enabled()) return;
            string t = (text ?? "").Trim();
            if (t == "") return;

            List<string> ks = KeysFor(t);
            // Clips are tried without a system voice fallback; if they do not play, Speak runs
            // once for the text.
            if (ks != null && PlayKeys(ks, "")) return;

            Speak(t);
        }

        /// <summary>
        /// Maps exact fixed phrases to one clip key, and a 加/减 prefix followed by a number to sign
        /// plus number keys; "加12" gives k_add, k_ten, k_d2. Anything else, including the no-price
        /// text, returns null so Say uses system speech.
        /// </summary>
        public static List<string> KeysFor(string s)
        {
            if (s == null) return null;
            s = s.Trim();
            if (s == "删除产品")
                return new List<string>(new string[] { DEL_PRODUCT });
            if (s == "清空购物车")
                return new List<string>(new string[] { CLEAR_CART });
            if (s == "开启批发价")
                return new List<string>(new string[] { MODE_BULK });
            if (s == "恢复零售价")
                return new List<string>(new string[] { MODE_RETAIL });
            if (s.Length >= 2 && (s[0] == '减' || s[0] == '加'))
            {
                decimal mag;
                // NumberStyles.Any also accepts a sign, thousands separators and spaces; NumKeys
                // drops any sign.
                if (decimal.TryParse(s.Substring(1), NumberStyles.Any, CultureInfo.InvariantCulture, out mag))
                {
                    List<string> l2 = new List<string>();
                    l2.Add(s[0] == '减' ? K_SUB : K_ADD);
                    l2.AddRange(NumKeys(mag));
                    return l2;
                }
            }
            return null;
        }
        /// <summary>
        /// Reads the integer part with IntKeys and up to three rounded fraction digits one by one
        /// after k_dot. For example, 2.05 gives k_d2, k_dot, k_d0, k_d5.
        /// </summary>
        public static List<string> NumKeys(decimal a)
        {
            List<string> l = new List<string>();
            if (a < 0) a = -a;
            long ip = (long)Math.Floor(a);
            decimal fr = a - ip;
            l.AddRange(IntKeys(ip));
            if (fr > 0)
            {
                l.Add(K_DOT);
                string f = fr.ToString("0.###", CultureInfo.InvariantCulture);
                int dot = f.IndexOf('.');
                if (dot >= 0)
                {
                    string ds = f.Substring(dot + 1);
                    for (int i = 0; i < ds.Length; i++) l.Add("k_d" + ds[i]);
                }
            }
            return l;
        }

        private static string DKey(long d)
        {
            return "k_d" + d.ToString(CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Zero is a single k_d0. Values above 99999 are read digit by digit, so 123456 gives six
        /// digit keys. Smaller values split at 10000: 20500 gives Int4(2), k_wan, k_d0, Int4(500),
        /// which is 二万零五百.
        /// </summary>
        private static List<string> IntKeys(long n)
        {
            List<string> l = new List<string>();
            if (n == 0)
            {
                l.Add("k_d0");
                return l;
            }
            if (n > 99999)
            {
                string s = n.ToString(CultureInfo.InvariantCulture);
                for (int i = 0; i < s.Length; i++) l.Add("k_d" + s[i]);
                return l;
            }
            long wan = n / 10000;
            long rem = n % 10000;
            if (wan > 0)
            {
                l.AddRange(Int4(wan));
                l.Add(K_WAN);
                // A remainder below 1000 means its thousands place is empty, so a zero is spoken
                // between 万 and the rest.
                if (rem > 0 && rem < 1000) l.Add("k_d0");
            }
            if (rem > 0)
            {
                l.AddRange(Int4(rem));
            }
            return l;
        }

        // 0-9999的键
        private static List<string> Int4(long x)
        {
            List<string> l = new List<string>();
            long q = x / 1000 % 10;
            long b = x / 100 % 10;
            long t = x / 10 % 10;
            long u = x % 10;
            if (q > 0) { l.Add(DKey(q)); l.Add(K_THO); }
            if (b > 0) { l.Add(DKey(b)); l.Add(K_HUN); }
            else if (q > 0) { if (t > 0 || u > 0) l.Add("k_d0"); }
            // A tens digit of 1 is read as just 十, so 12 gives k_ten, k_d2.
            if (t > 0) { if (t > 1) l.Add(DKey(t)); l.Add(K_TEN); }
            else if (q > 0 || b > 0) { if (u > 0) l.Add("k_d0"); }
            if (u > 0) l.Add(DKey(u));
            return l;
        }

        // COM by ProgId; without COM (Mono) the stand-in class carrying that ProgId (stubs/sapi)
        private static Type ProgType(string id)
        {
            try { Type t = Type.GetTypeFromProgID(id); if (t != null) return t; } catch { }
            return typeof(Voice).Assembly.GetTypes().FirstOrDefault(x => x.GetCustomAttribute<System.Runtime.InteropServices.ProgIdAttribute>()?.Value == id);
        }

        // Windows
        private static object Engine()
        {
            lock (gate)
            {
                if (tried) return sp;
                tried = true;
                try
                {
                    Type t = ProgType("SAPI.SpVoice");
                    if (t == null) return null;
                    object o = Activator.CreateInstance(t);
                    int cn = ChineseVoice(t, o);
                    if (cn >= 0)
                    {
                        object vs = t.InvokeMember("GetVoices", BindingFlags.InvokeMethod, null, o, null);
                        object v = vs.GetType().InvokeMember("Item", BindingFlags.InvokeMethod, null, vs, new object[] { cn });
                        t.InvokeMember("Voice", BindingFlags.SetProperty, null, o, new object[] { v });
                    }
                    sp = o;
                    return sp;
                }
                catch { sp = null; return null; }
            }
        }

        /// <summary>
        /// Returns the index of the first voice whose id contains "ZH-CN" or whose description
        /// contains "CHINESE", ignoring case, or -1 if there is none.
        /// </summary>
        private static int ChineseVoice(Type t, object o)
        {
            try
            {
                List<string[]> vs = Voices(t, o);
                foreach (string[] v in vs)
                {
                    if (v[0].IndexOf("ZH-CN", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        v[1].IndexOf("CHINESE", StringComparison.OrdinalIgnoreCase) >= 0)
                        return Convert.ToInt32(v[2]);
                }
            }
            catch { }
            return -1;
        }

        // [id, 描述, 索引]
        public static List<string[]> Voices(Type t, object o)
        {
            List<string[]> list = new List<string[]>();
            try
            {
                object vs = t.InvokeMember("GetVoices", BindingFlags.InvokeMethod, null, o, null);
                Type vt = vs.GetType();
                int n = Convert.ToInt32(vt.InvokeMember("Count", BindingFlags.GetProperty, null, vs, null));
                for (int i = 0; i < n; i++)
                {
                    object v = vt.InvokeMember("Item", BindingFlags.InvokeMethod, null, vs, new object[] { i });
                    string id = "", dsc = "";
                    try { id = Convert.ToString(v.GetType().InvokeMember("Id", BindingFlags.GetProperty, null, v, null)); } catch { }
                    try { dsc = Convert.ToString(v.GetType().InvokeMember("GetDescription", BindingFlags.InvokeMethod, null, v, new object[] { 0 })); } catch { }
                    list.Add(new string[] { id, dsc, i.ToString(CultureInfo.InvariantCulture) });
                }
            }
            catch { }
            return list;
        }

        // 系统 TTS 音色
        public static List<string[]> TtsVoices()
        {
            try
            {
                Type t = ProgType("SAPI.SpVoice");
                if (t == null) return new List<string[]>();
                object o = Activator.CreateInstance(t);
                List<string[]> r = Voices(t, o);
                try { System.Runtime.InteropServices.Marshal.ReleaseComObject(o); } catch { }
                return r;
            }
            catch { return new List<string[]>(); }
        }

        /// <summary>
        /// Flag 1 is SAPI's asynchronous speak flag, so the call returns without waiting for the
        /// audio.
        /// </summary>
        private static void Speak(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            object o = Engine();
            if (o == null) return;
            LastText = text;
            try
            {
                o.GetType().InvokeMember("Speak", BindingFlags.InvokeMethod, null, o, new object[] { text, 1 });
            }
            catch { }
        }

        // 当前音色描述
        public static string VoiceName()
        {
            object o = Engine();
            if (o == null) return "(无语音引擎)";
            try
            {
                object v = o.GetType().InvokeMember("Voice", BindingFlags.GetProperty, null, o, null);
                return Convert.ToString(v.GetType().InvokeMember("GetDescription", BindingFlags.InvokeMethod, null, v, new object[] { 0 }));
            }
            catch { return "(未知)"; }
        }

        // 生成语音包
        public static string GeneratePack(string voiceKey, out string err)
        {
            err = "";
            string packDir = "";
            try
            {
                Type t = ProgType("SAPI.SpVoice");
                if (t == null) { err = "本机没有 SAPI 语音引擎 (SAPI.SpVoice 注册失败)"; return ""; }
                object eng = Activator.CreateInstance(t);

                List<string[]> vs = Voices(t, eng);
                if (vs.Count == 0) { err = "本机没有已安装的语音音色"; return ""; }

                // 挑音色
                string want = (voiceKey ?? "").Trim();
                int pick = -1;
                if (want != "")
                {
                    for (int i = 0; i < vs.Count; i++)
                    {
                        if (vs[i][0].IndexOf(want, StringComparison.OrdinalIgnoreCase) >= 0 ||
                            vs[i][1].IndexOf(want, StringComparison.OrdinalIgnoreCase) >= 0) { pick = i; break; }
                    }
                    if (pick < 0) { err = "没找到音色: " + want; return ""; }
                }
                else pick = 0;

                string desc = vs[pick][1];
                object vobj = t.InvokeMember("GetVoices", BindingFlags.InvokeMethod, null, eng, null);

                object v = vobj.GetType().InvokeMember("Item", BindingFlags.InvokeMethod, null, vobj, new object[] { Convert.ToInt32(vs[pick][2]) });
                t.InvokeMember("Voice", BindingFlags.SetProperty, null, eng, new object[] { v });
                // The folder name comes from the voice id or description through PackNameFor, so
                // regenerating with the same voice overwrites the same pack.
                packDir = PackNameFor(vs[pick][0], desc);
                string outDir = PackDir(packDir);
                if (outDir == "") { err = "拿不到程序目录"; return ""; }
                if (!Directory.Exists(outDir)) Directory.CreateDirectory(outDir);

                Type ft = ProgType("SAPI.SpFileStream");
                if (ft == null) { err = "本机没有 SAPI.SpFileStream (无法写 WAV)"; return ""; }

                int done = 0;
                for (int i = 0; i < WORDS.GetLength(0); i++)
                {
                    string key = WORDS[i, 0];
                    string txt = WORDS[i, 1];
                    // Custom keys are skipped, so a generated pack has no no_price clip and
                    // LoadKey takes that one from the default pack.
                    if (IsCustomKey(key)) continue;
                    string path = Path.Combine(outDir, key + ".wav");
                    // Removing the old file first ensures the size check below measures only this
                    // run's output.
                    try { if (File.Exists(path)) File.Delete(path); } catch { }

                    object fs = Activator.CreateInstance(ft);
                    try
                    {

                        // 打开 WAV 文件流
                        ft.InvokeMember("Open", BindingFlags.InvokeMethod, null, fs, new object[] { path, 3, false });

                        //输出到 WAV
                        t.InvokeMember("AudioOutputStream", BindingFlags.SetProperty, null, eng, new object[] { fs });

                        // 同步朗读, 写完才返回
                        t.InvokeMember("Speak", BindingFlags.InvokeMethod, null, eng, new object[] { txt, 0 });

                        //写文件头 
                        ft.InvokeMember("Close", BindingFlags.InvokeMethod, null, fs, null);
                        // A file over 60 bytes counts as written, matching the floor ReadWav uses
                        // when loading.
                        if (File.Exists(path) && new FileInfo(path).Length > 60L) done++;
                    }
                    finally { try { System.Runtime.InteropServices.Marshal.ReleaseComObject(fs); } catch { } }
                }
                try { System.Runtime.InteropServices.Marshal.ReleaseComObject(eng); } catch { }
                if (done == 0) { err = "生成失败 (0 个文件写出)"; return ""; }
                // err carries a warning here while the pack name is still returned, so callers
                // must check both values.
                if (done < TtsKeyCount()) err = "警告: 只写出 " + done + "/" + TtsKeyCount() + " 个词元";
                return packDir;
            }
            catch (Exception ex) { err = ex.Message; return packDir; }
        }

        // 包名映射
        public static string PackNameFor(string id, string desc)
        {
            string up = (id ?? "").ToUpperInvariant();
            if (up.IndexOf("HUIHUI") >= 0) return "huihui";
            if (up.IndexOf("SABINA") >= 0) return "sabina";
            if (up.IndexOf("ZIRA") >= 0) return "zira";
            if (up.IndexOf("KANGKANG") >= 0) return "kangkang";
            if (up.IndexOf("YAOYAO") >= 0) return "yaoyao";
            string d = SafePack(desc ?? "");
            if (d == "") d = SafePack(id ?? "");
            return d == "" ? "pack" : d;
        }
    }
}
