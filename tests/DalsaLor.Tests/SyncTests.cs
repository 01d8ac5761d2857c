/*
 * Exercises sync against a local HTTP server. Each test sets up sync with a random six-digit
 * client id and changes projects in the app's database or in a second SQLite file built from the
 * same table definitions. It then runs the Sync/DradeDex executable on that second file to push
 * and pull. The checks compare project names on both sides, the change counts returned by
 * SyncHelper.Sync and, in the timer test, SyncManager's flag and event. One test starts its own
 * server process on another port and restarts it, so the state that server held for the clients is
 * lost.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using CalroRo.Helpers;
using DalsaLor.Helpers;
using DalsaLor.Models;
using SQLite;
using Xunit;

namespace DalsaLor.Tests
{
    // DradeDex and the sync without the window: the app's SyncHelper / SyncManager against a second database file that
    // syncs through Sync/DradeDex, as another Mac with the same account would.
    public class SyncTests : TestApp
    {
        /// <summary>
        /// The server URL that every DradeDex call uses unless a test passes another.
        /// </summary>
        const string Url = "http://127.0.0.1:8765/api/sync";
        /// <summary>
        /// Random.Next excludes its upper bound, so the ids range from 100000 to 999998.
        /// </summary>
        readonly string id = new Random().Next(100000, 999999).ToString();   // a portal user id: stored as an integer
        readonly SyncHelper app = new SyncHelper();

        /// <summary>
        /// Creates a second database beside the app's database by replaying the CREATE TABLE
        /// statements of the six synced tables from sqlite_master, leaving all of them empty. The
        /// name parameter lets one test make several such files, as the resync test does with
        /// a.sqlite and b.sqlite.
        /// </summary>
        string Other(string name = "other.sqlite")
        {
            var file = Path.Combine(Path.GetDirectoryName(DBContext.GetConnectionString()), name);
            using (var db = new SQLiteConnection(file))
                foreach (var sql in DBContext.GetInstance().db.QueryScalars<string>("select sql from sqlite_master where type = 'table' and name in ('Projects', 'Categories', 'Content', 'Settings', 'Bookmarks', 'Universities')"))
                    db.Execute(sql);
            return file;
        }

        /// <summary>
        /// Passes the quoted file path, the client id and the URL as arguments, fails the test
        /// unless the tool exits with 0, and returns its standard output followed by its standard
        /// error.
        /// </summary>
        static string DradeDex(string file, string clientId, string url = Url)
        {
            var (code, output) = Run(Path.Combine(AppDir, "Sync/DradeDex"), $"\"{file}\" {clientId} {url}");
            Assert.Equal(0, code);
            return output;
        }

        /// <summary>
        /// Names come back sorted, so they can be compared with arrays in a fixed order.
        /// </summary>
        static string[] Projects(string file)
        {
            using (var db = new SQLiteConnection(file))
                return db.QueryScalars<string>("select Name from Projects order by Name").ToArray();
        }

        /// <summary>
        /// Blocks until the sync task ends; the unreachable-server test expects a null result here.
        /// </summary>
        SyncInfoResult AppSync() => app.Sync().Result;

        [Fact]
        public void ProjectsMadeOrDeletedOnEitherSideReachTheOther()
        {
            app.SetupSync(id);
            var first = DatabaseHelper.Project_Add("Thesis", "11010", Guid.NewGuid().ToString());
            var up = AppSync();
            Assert.Equal(2, up.ServerChanges);                     // the project and the settings row
            Assert.Equal(0, up.ClientChanges);

            var other = Other();
            // The first DradeDex run on the empty file pulls down what the app uploaded.
            var output = DradeDex(other, id);
            Assert.Matches("Done!\\s+Data:\\s*\\{", output);
            Assert.Equal(new[] { "Thesis" }, Projects(other));

            using (var db = new SQLiteConnection(other))
            {
                // Adds a project and deletes the app's first one in the other file, and the next
                // DradeDex run pushes both changes.
                db.Execute("insert into Projects (Name, ModuleNumber, Added, newId) values ('Essay', '11010', '2024-01-01', ?)", Guid.NewGuid().ToString());
                db.Execute("delete from Projects where newId = ?", first);
            }
            DradeDex(other, id);
            var down = AppSync();
            // Both changes the app receives fall in Projects, the new Essay and the removal of
            // Thesis, which gives 2 changes across 1 table.
            Assert.Equal((2, 1), (down.ClientChanges, down.ClientChangesTables));
            Assert.Equal(new[] { "Essay" }, Projects(DBContext.GetConnectionString()));

            // Removing Essay, the only project left, makes one server change, and the next
            // DradeDex run removes it from the other file as well.
            DatabaseHelper.Project_Remove(DBContext.GetInstance().Projects.First().newId);
            Assert.Equal(1, AppSync().ServerChanges);
            DradeDex(other, id);
            Assert.Empty(Projects(other));
        }

        [Fact]
        public void OnlyRowsOfTheClientIdTravel()
        {
            app.SetupSync(id);
            DatabaseHelper.Project_Add("Mine", "11010", Guid.NewGuid().ToString());
            var theirs = DatabaseHelper.Project_Add("Theirs", "11010", Guid.NewGuid().ToString());
            // Rewriting ClientID in SQL after Project_Add gives this row another owner, so the
            // following sync uploads only "Mine".
            DBContext.GetInstance().db.Execute("update Projects set ClientID = 'someone-else' where newId = ?", theirs);
            AppSync();

            var other = Other();
            DradeDex(other, id);
            Assert.Equal(new[] { "Mine" }, Projects(other));
            // Pulling with the other id brings nothing, even though the row still exists in the
            // app's database.
            DradeDex(other, "someone-else");
            Assert.Equal(new[] { "Mine" }, Projects(other));        // the server never got it
            Assert.Equal(new[] { "Mine", "Theirs" }, Projects(DBContext.GetConnectionString()));
        }

        [Fact]
        public void AServerThatForgotTheClientsLeadsToTheResyncAndTheyStillConverge()
        {
            app.SetupSync(id);
            var a = Other("a.sqlite");
            var b = Other("b.sqlite");
            // Starts the node server script on port 8799 and tries a TCP connection up to 100
            // times, sleeping 100 ms after each failure, which is about ten seconds. It returns
            // once a connection succeeds, and otherwise kills the process and fails.
            Func<Process> start = () =>
            {
                var p = Process.Start(new ProcessStartInfo("node", Path.Combine(RepoDir, "stubs/server/server.js"))
                { UseShellExecute = false, RedirectStandardOutput = true, EnvironmentVariables = { ["STUB_PORT"] = "8799" } });
                for (int i = 0; i < 100; i++, Thread.Sleep(100))
                    try { new TcpClient("127.0.0.1", 8799).Close(); return p; } catch (SocketException) { }
                p.Kill();
                throw new Exception("the second stub server did not start");
            };
            const string url = "http://127.0.0.1:8799/api/sync";
            var server = start();
            try
            {
                // File a gets two projects, which a pushes and b then pulls, so both files hold
                // Kept and Gone.
                using (var db = new SQLiteConnection(a))
                    db.Execute("insert into Projects (Name, Added, newId) values ('Kept', '2024-01-01', ?), ('Gone', '2024-01-01', ?)", Guid.NewGuid().ToString(), Guid.NewGuid().ToString());
                DradeDex(a, id, url);
                DradeDex(b, id, url);

                // After the restart the server no longer knows either client; a then adds New and
                // b deletes Gone while the server is blank.
                server.Kill(); server.WaitForExit();
                server = start();
                using (var db = new SQLiteConnection(a))
                    db.Execute("insert into Projects (Name, Added, newId) values ('New', '2024-01-01', ?)", Guid.NewGuid().ToString());
                using (var db = new SQLiteConnection(b))
                    db.Execute("delete from Projects where Name = 'Gone'");

                // a's sync is refused as out of date, so a resyncs and uploads its data. b goes
                // through the same, and a's final run pulls b's deletion, which leaves Kept and
                // New on both sides.
                var output = DradeDex(a, id, url);
                Assert.Contains("OutOfDate Error", output);
                Assert.Matches("Performing Resync[\\s\\S]*Data:\\s*\\{", output);
                Assert.Contains("OutOfDate Error", DradeDex(b, id, url));
                DradeDex(a, id, url);

                Assert.Equal(new[] { "Kept", "New" }, Projects(a));
                Assert.Equal(Projects(a), Projects(b));
            }
            finally { if (!server.HasExited) server.Kill(); }
        }

        [Fact]
        public void AnUnreachableServerGivesNoResult()
        {
            app.SetupSync(id);
            // Reflection sets the private _syncApiUrl after SetupSync, so this instance's next
            // Sync targets that address, and the test expects null rather than an exception.
            typeof(SyncHelper).GetField("_syncApiUrl", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(app, "http://127.0.0.1:9/api/sync");

            Assert.Null(AppSync());
        }

        [Fact]
        public void SetupSyncCopiesTheDatabaseAddsClientIdsAndMovesColoursToHex()
        {
            // The data exists before SetupSync, so the checks show what setup does to rows already
            // present.
            var project = DatabaseHelper.Project_Add("Thesis", "11010", Guid.NewGuid().ToString());
            DatabaseHelper.Category_Add(project, "Quotes", "1:1:0:0");
            var dir = Path.GetDirectoryName(DBContext.GetConnectionString());

            app.SetupSync("4242");

            // Exactly one backup matching the pattern means setup copied the database once.
            Assert.Single(Directory.GetFiles(dir, "DalsaLor.sqlite.*.backup"));
            // The category was stored as "1:1:0:0", and after setup it is expected to read back as
            // "#FF0000".
            Assert.Equal("#FF0000", DBContext.GetInstance().Categories.First().Colour);
            foreach (var table in new[] { "Projects", "Categories", "Content", "Settings", "Bookmarks", "Universities" })
                Assert.Contains("ClientID", DBContext.GetInstance().db.GetTableInfo(table).Select(c => c.Name));
            Assert.Equal(1, DBContext.GetInstance().db.ExecuteScalar<int>("select count(*) from Projects where ClientID = '4242'"));
            // A SyncHelper created after setup reads back the sync state and the client id that
            // SetupSync stored.
            var later = new SyncHelper();
            Assert.True(later.HasSyncSetup());
            Assert.Equal("4242", later.ClientId);
        }

        [Fact]
        public void AChangeTheAppMakesIsSyncedByTheTimer()
        {
            app.SetupSync(id);
            // An initial sync first, so the later timer sync carries only the new project and
            // category.
            AppSync();
            var timer = typeof(SyncManager).GetField("_timer", BindingFlags.NonPublic | BindingFlags.Static);
            SyncManager.StartAutoSync();
            SyncManager.Stop();
            bool? synced = null;
            Action<bool> didSync = ok => synced = ok;
            // The handler stores the bool that the sync reports, and synced stays null if the
            // event never fires.
            SyncManager.DidSync += didSync;
            try
            {
                SyncManager.StartAutoSync();
                Assert.True(((System.Timers.Timer)timer.GetValue(null)).Enabled);
                var project = DatabaseHelper.Project_Add("Thesis", "11010", Guid.NewGuid().ToString());
                DataStore.AddNewCategory("Quotes", project);
                // Adding the category through DataStore is what sets NeedToSync.
                Assert.True(SyncManager.NeedToSync);

                // Calls the private elapsed handler directly with a null sender and null arguments
                // instead of waiting for the interval. The asserts right after it rely on the sync
                // having finished by the time Invoke returns.
                typeof(SyncManager).GetMethod("_timer_Elapsed", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { null, null });

                Assert.True(synced);
                Assert.False(SyncManager.NeedToSync);
                var other = Other();
                DradeDex(other, id);
                using (var db = new SQLiteConnection(other))
                    Assert.Equal("Quotes", db.ExecuteScalar<string>("select Name from Categories where ProjectID = ?", project));
            }
            finally
            {
                // SyncManager's event and timer are static, so they are unsubscribed and stopped
                // here to keep them away from later tests.
                SyncManager.DidSync -= didSync;
                SyncManager.Stop();
            }
        }
    }
}
