/*
 * Shared setup for the integration tests. It writes the program's ini so that it points at a named
 * MySQL database on local port 3307, reloads the config, and clears the once-per-process flags
 * that would otherwise skip table creation in the new database. It also offers reflection helpers
 * for private members and a starter for helper server scripts on a free port. Modal runs a timer
 * that hands each modal window to a callback. The assembly attribute turns off parallel runs,
 * because every test shares this one ini file and the static Db state.
 */
using System.Data.Odbc;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using System.Text;
using FenlaLor;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FenlaLor.Tests
{
    /// <summary>Points the program's config (WukongPOS.ini beside the assembly) at a database of the test's own.</summary>
    internal static class TestEnv
    {
        const System.Reflection.BindingFlags Flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static;
        public static string Dir => AppDomain.CurrentDomain.BaseDirectory;
        public static string IniPath => Path.Combine(Dir, "WukongPOS.ini");

        /// <summary>Writes the ini for database <paramref name="db"/> (dropped first when fresh) and loads it.</summary>
        public static void UseDb(string db, bool fresh = false, params string[] extra)
        {
            // The drop runs over a connection that names no database, so it works even when db
            // does not exist yet.
            if (fresh) Root("DROP DATABASE IF EXISTS `" + db + "`");
            var lines = new List<string> { "dbhost=127.0.0.1", "dbport=3307", "dbname=" + db, "dbuid=zhaocai", "dbpwd=pos1234" };
            lines.AddRange(extra);
            // The file is overwritten each time, so options passed in extra last only until the
            // next UseDb call.
            File.WriteAllLines(IniPath, lines.ToArray(), Encoding.UTF8);
            Db.LoadConfig();
            // Cleared so that the next HipTables.Ensure builds its tables in the new database.
            HipTables.Ready = false;
            // per-process "tables made" flags: a test switching databases makes them again
            foreach (var f in new[] { typeof(Mbr).GetField("_ready", Flags), typeof(FactCfg).GetField("_tblReady", Flags), typeof(Db).Assembly.GetType("FenlaLor.Hold").GetField("ready", Flags) })
                f.SetValue(null, false);
        }

        /// <summary>A database with the full schema and the start's own tables.</summary>
        public static void Installed(string db, bool fresh = false, params string[] extra)
        {
            // Both install steps return an empty string on success, and any other text becomes the
            // assert's reason.
            UseDb(db, fresh, extra);
            Assert.Equal("", Db.EnsureDatabase());
            Assert.Equal("", SchemaInstall.EnsureFull());
            HipTables.Ensure();
        }

        public const BindingFlags ALL = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;
        public static T Get<T>(object o, string f) => (T)o.GetType().GetField(f, ALL).GetValue(o);
        public static object Call(object o, string name, params object[] a)
        {
            // Takes the first method with the right name and argument count, so same-count
            // overloads are not told apart; the inner exception is rethrown so tests see the real
            // error.
            var m = o.GetType().GetMethods(ALL).First(x => x.Name == name && x.GetParameters().Length == a.Length);
            try { return m.Invoke(o, a); } catch (TargetInvocationException e) { throw e.InnerException; }
        }
        public static string Q(string sql) => Db.Text(sql);
        /// <summary>
        /// Port 0 lets the system choose a free port, which is read and then released.
        /// </summary>
        public static int FreePort() { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); int p = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return p; }

        /// <summary>Starts a stand-in from stubs/ on a free port and waits until it answers.</summary>
        public static System.Diagnostics.Process Stub(string folder, out int port, string args = "")
        {
            port = FreePort();
            // The script folder is found five directory levels above the base directory.
            string stubs = Path.GetFullPath(Path.Combine(Dir, "../../../../../stubs"));
            var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("python3", "\"" + Path.Combine(stubs, folder, "server.py") + "\" --port " + port + " " + args)
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            // Polls for up to about five seconds, 50 tries 100 ms apart, and returns the process
            // even if it never answered.
            for (int i = 0; i < 50; i++)
            {
                try { using (var c = new TcpClient("127.0.0.1", port)) return p; } catch { System.Threading.Thread.Sleep(100); }
            }
            return p;
        }

        /// <summary>Runs <paramref name="run"/>; each modal window it opens is handed once to <paramref name="dlg"/>.</summary>
        public static List<Form> Modal(Action run, Action<Form> dlg)
        {
            var seen = new List<Form>();
            var t = new Timer { Interval = 150 };
            // The seen list makes sure each modal form reaches dlg only once, even if it stays
            // open over several ticks; the timer also fires inside the modal loops that run
            // starts.
            t.Tick += (s, e) => { foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) if (f.Modal && !seen.Contains(f)) { seen.Add(f); dlg(f); } };
            t.Start();
            // Stopping the timer in finally keeps it from acting on windows of later code.
            try { run(); } finally { t.Stop(); t.Dispose(); }
            return seen;
        }

        public static void Root(string sql)
        {
            // Connects without selecting a database through the 3.51 ODBC driver, so statements
            // such as DROP DATABASE run outside the test database.
            using (var c = new OdbcConnection("Driver={MySQL ODBC 3.51 Driver};Server=127.0.0.1;Port=3307;Uid=zhaocai;Pwd=pos1234"))
            {
                c.Open();
                using (var cmd = new OdbcCommand(sql, c)) cmd.ExecuteNonQuery();
            }
        }
    }
}
