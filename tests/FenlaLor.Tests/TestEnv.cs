using System.Data.Odbc;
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
            if (fresh) Root("DROP DATABASE IF EXISTS `" + db + "`");
            var lines = new List<string> { "dbhost=127.0.0.1", "dbport=3307", "dbname=" + db, "dbuid=zhaocai", "dbpwd=pos1234" };
            lines.AddRange(extra);
            File.WriteAllLines(IniPath, lines.ToArray(), Encoding.UTF8);
            Db.LoadConfig();
            HipTables.Ready = false;
            // per-process "tables made" flags: a test switching databases makes them again
            foreach (var f in new[] { typeof(Mbr).GetField("_ready", Flags), typeof(FactCfg).GetField("_tblReady", Flags), typeof(Db).Assembly.GetType("FenlaLor.Hold").GetField("ready", Flags) })
                f.SetValue(null, false);
        }

        /// <summary>A database with the full schema and the start's own tables.</summary>
        public static void Installed(string db, bool fresh = false, params string[] extra)
        {
            UseDb(db, fresh, extra);
            Assert.Equal("", Db.EnsureDatabase());
            Assert.Equal("", SchemaInstall.EnsureFull());
            HipTables.Ensure();
        }

        public static void Root(string sql)
        {
            using (var c = new OdbcConnection("Driver={MySQL ODBC 3.51 Driver};Server=127.0.0.1;Port=3307;Uid=zhaocai;Pwd=pos1234"))
            {
                c.Open();
                using (var cmd = new OdbcCommand(sql, c)) cmd.ExecuteNonQuery();
            }
        }
    }
}
