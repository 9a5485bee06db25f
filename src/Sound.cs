/*
 * Plays the warning and note sounds asynchronously through SoundPlayer, using the ini-configured
 * file or else default WAV files in the program directory. EnsureFiles creates those defaults as
 * synthesized sine tones when they are absent.
 */
using System;
using System.IO;
using System.Media;

namespace FenlaLor
{
    // 提示音: 警告音 (sound_warn) / 提示音 (sound_drawer); 留空 = 程序目录的 sound_warn.wav / sound_note.wav
    internal static class Sound
    {
        /// <summary>
        /// Keeps the most recent player referenced after Play returns.
        /// </summary>
        private static SoundPlayer cur;

        public static string Dir() { return AppDomain.CurrentDomain.BaseDirectory; }

        public static void Warn() { Play(Db.IniGet("sound_warn"), "sound_warn.wav"); }

        public static void Note() { Play(Db.IniGet("sound_drawer"), "sound_note.wav"); }

        // 启动时补齐两个默认提示音
        public static void EnsureFiles()
        {
            try
            {
                string w = Path.Combine(Dir(), "sound_warn.wav"), n = Path.Combine(Dir(), "sound_note.wav");
                // Existing files are never overwritten, so a replaced WAV is kept.
                if (!File.Exists(w)) File.WriteAllBytes(w, Tone(new[] { 880, 660 }, 160));
                if (!File.Exists(n)) File.WriteAllBytes(n, Tone(new[] { 1320 }, 120));
            }
            catch { }
        }

        // 异步播放, 不阻塞界面
        private static void Play(string file, string def)
        {
            try
            {
                string p = (file ?? "").Trim();
                // An empty or missing configured path falls back to the default file. If that is
                // missing too, nothing plays.
                if (p == "" || !File.Exists(p)) p = Path.Combine(Dir(), def);
                if (!File.Exists(p)) return;
                var sp = new SoundPlayer(p);
                cur = sp;
                sp.Play();
            }
            catch { }
        }

        // 16-bit mono 22050 Hz 正弦音, 每个频率 ms 毫秒
        private static byte[] Tone(int[] freqs, int ms)
        {
            const int rate = 22050;
            // For example, 160 ms gives 3528 samples per tone, so two tones make 7056 samples and
            // 14112 data bytes.
            int per = rate * ms / 1000, n = per * freqs.Length;
            using (var m = new MemoryStream())
            using (var w = new BinaryWriter(m))
            {
                // This is a 44-byte PCM WAV header. The RIFF size is 36 plus the data bytes,
                // followed by format 1, one channel, byte rate rate*2, block align 2 and 16 bits.
                w.Write(new[] { 'R', 'I', 'F', 'F' }); w.Write(36 + n * 2);
                w.Write(new[] { 'W', 'A', 'V', 'E', 'f', 'm', 't', ' ' }); w.Write(16);
                w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
                w.Write(new[] { 'd', 'a', 't', 'a' }); w.Write(n * 2);
                for (int i = 0; i < n; i++)
                {
                    int f = freqs[i / per], k = i % per;
                    // Amplitude ramps linearly over the first and last 200 samples of each tone,
                    // up to a peak of 9000.
                    double env = Math.Min(1.0, Math.Min(k, per - k) / 200.0);
                    w.Write((short)(Math.Sin(2 * Math.PI * f * k / rate) * 9000 * env));
                }
                w.Flush();
                return m.ToArray();
            }
        }
    }
}
