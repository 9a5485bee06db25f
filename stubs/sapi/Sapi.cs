// Stand-in for Windows' SAPI COM objects "SAPI.SpVoice" / "SAPI.SpFileStream" (NOT the real engine):
// only the members Voice.cs calls by late binding; speech comes from Debian's espeak-ng.
// Compiled into the program; Voice finds these types by their ProgId where COM is missing (Mono).
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace FenlaLor.SapiStandIn
{
    [ProgId("SAPI.SpVoice")]
    public class SpVoice
    {
        public SpToken Voice { get; set; }
        public SpFileStream AudioOutputStream { get; set; }

        /// <summary>espeak-ng's voices (`espeak-ng --voices`): language code as Id, name as description.</summary>
        public SpTokens GetVoices()
        {
            var l = new SpTokens();
            foreach (string line in Run("--voices", true).Split('\n').Skip(1))
            {
                string[] f = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (f.Length >= 4) l.Add(new SpToken { Id = f[1], Name = f[3].Replace('_', ' ') });
            }
            return l;
        }

        /// <summary>flags 1 = async; with an open AudioOutputStream the speech goes to its WAV file.</summary>
        public int Speak(string text, int flags)
        {
            string args = (Voice != null ? "-v " + Voice.Id + " " : "") +
                (AudioOutputStream != null && AudioOutputStream.Path != null ? "-w \"" + AudioOutputStream.Path + "\" " : "") +
                "\"" + (text ?? "").Replace("\"", " ") + "\"";
            Run(args, (flags & 1) == 0);
            return 0;
        }

        static string Run(string args, bool wait)
        {
            try
            {
                var p = Process.Start(new ProcessStartInfo("espeak-ng", args) { UseShellExecute = false, RedirectStandardOutput = wait, CreateNoWindow = true });
                if (!wait) return "";
                string o = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return o;
            }
            catch { return ""; }
        }
    }

    public class SpTokens : List<SpToken>
    {
        public SpToken Item(int i) { return this[i]; }
    }

    public class SpToken
    {
        public string Id { get; set; }
        public string Name;
        public string GetDescription(int locale) { return Name; }
    }

    [ProgId("SAPI.SpFileStream")]
    public class SpFileStream
    {
        public string Path;
        public void Open(string path, int mode, bool events) { Path = path; }
        public void Close() { }
    }
}
