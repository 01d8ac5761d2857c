/*
 * Tests for backing up and restoring the database. One path writes a backup through the backup
 * menu action. Another removes every project, restores through the restore menu and compares the
 * tables with how they were before. A third restores an older backup keyed by integer IDs and
 * checks that its links point to the new ids. A fourth shows that a file which is not a backup
 * changes nothing. Seed fills the tables, and Snapshot renders them as text so that the before and
 * after states can be compared as one string.
 */
using System;
using System.IO;
using System.Linq;
using AppKit;
using CalroRo.Backup;
using CalroRo.Helpers;
using DalsaLor.Models;
using ObjCRuntime;
using Xunit;

namespace DalsaLor.Tests
{
    public class BackupTests : TestApp
    {
        /// <summary>
        /// Adds two projects, but only Thesis gets a category, two content rows and a bookmark. The
        /// second content row also fills publisher, date and the fields after them. The Thesis id
        /// is returned.
        /// </summary>
        static string Seed()
        {
            var project = DatabaseHelper.Project_Add("Thesis", "11010", Guid.NewGuid().ToString());
            DatabaseHelper.Project_Add("Essay", "11010", Guid.NewGuid().ToString());
            var sources = DatabaseHelper.Category_Add(project, "Sources", "#FF0000");
            DatabaseHelper.Content_Add(sources, "Ada Lovelace", "Some text", "http://a.example", "A page");
            DatabaseHelper.Content_Add(sources, "", "image:/9j/AAAA", "http://b.example", "A photo", "Acme", new DateTime(1999, 1, 1), "2", "London");
            DatabaseHelper.BookMarks_Add("Docs", "http://a.example/x", project);
            DatabaseHelper.Settings_Set_Color("#11223344");
            return project;
        }

        /// <summary>
        /// Projects are sorted by name and content by title, so a restore that reinserts rows in
        /// another order still compares equal. Because the ids are included, a restore that gave
        /// rows new ids would not match.
        /// </summary>
        static string Snapshot()
        {
            var db = DBContext.GetInstance();
            return string.Join("\n", db.Projects.ToList().OrderBy(p => p.Name).Select(p => $"{p.newId} {p.Name}")
                .Concat(db.Categories.ToList().Select(c => $"{c.newId} {c.Name} {c.Colour} {c.ProjectID}"))
                .Concat(db.Content.ToList().OrderBy(c => c.Title).Select(c => $"{c.newId} {c.Title} {c.Data} {c.CategoryID} {c.Publisher} {c.PublishDate}"))
                .Concat(db.Settings.ToList().Select(s => $"{s.newId} {s.OverlayColour} {s.ReferenceFormat}"))
                .Concat(db.Bookmarks.ToList().Select(b => $"{b.newId} {b.Name} {b.URL} {b.ProjectID}")));
        }

        /// <summary>
        /// Sends the selector to the shared application with a new AppDelegate as target, the way a
        /// menu item would reach its handler.
        /// </summary>
        static void Menu(string selector) => NSApplication.SharedApplication.SendAction(new Selector(selector), new AppDelegate(), null);

        [Fact]
        public void MenuBackupWritesTheDatabaseAsJsonIntoTheChosenFolder()
        {
            Seed();
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            // The folder is queued as the save panel's answer and is taken when the backup asks
            // where to write.
            NSSavePanel.Answers.Enqueue(folder);

            var output = Capture(() => Menu("mnuBackupClicked:"));

            // Single fails if the backup wrote no PSBCK*.psdb file or more than one.
            var file = Directory.GetFiles(folder, "PSBCK*.psdb").Single();
            Assert.Contains("Backup Successful", output);
            Assert.Contains(file, output);
            var backup = Newtonsoft.Json.JsonConvert.DeserializeObject<DalsaLorBackup.BackupHolder>(File.ReadAllText(file));
            Assert.Equal(new[] { "Essay", "Thesis" }, backup.Projects.Select(p => p.Name).OrderBy(n => n));
            Assert.Single(backup.Bookmarks);
        }

        [Fact]
        public void MenuRestoreBringsBackWhatBackupWrote()
        {
            Seed();
            var before = Snapshot();
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            new DalsaLorBackup(folder).BackupDatabase();
            // Deleting every project and adding a new one means the restore has to both remove
            // "Added later" and bring back Thesis and Essay.
            foreach (var project in DBContext.GetInstance().Projects.ToList())
                DatabaseHelper.Project_Remove(project.newId);
            DatabaseHelper.Project_Add("Added later", "11010", Guid.NewGuid().ToString());
            MainWindow();
            try
            {
                Assert.Contains("cmbProjects = \"Added later\" items [Added later]", Cmd("dump"));

                // The backup file's path is given as the panel answer, then the Restore menu item
                // is chosen.
                var output = Cmd("panel " + Directory.GetFiles(folder).Single() + "\nmenu Restore");

                Assert.Contains("Database Restored", output);
                // Equal snapshots mean every row came back with its old newId and links, and the
                // project added later is gone.
                Assert.Equal(before, Snapshot());
                // The project list in the open window is reloaded, not left showing only "Added
                // later".
                Assert.Contains("items [Thesis, Essay]", Cmd("dump"));
            }
            finally { CloseAll(); }
        }

        [Fact]
        public void OlderBackupWithIntegerIdsKeepsItsLinks()
        {
            var file = Path.GetTempFileName();
            // The integer links form a chain: the category's ProjectID 2 is "Older", the content's
            // CategoryID 7 is that category, and the bookmark's ProjectID 2 is "Older" again.
            File.WriteAllText(file, @"{""Projects"":[{""ID"":1,""Name"":""Old"",""Added"":""2019-01-01T00:00:00""},{""ID"":2,""Name"":""Older"",""Added"":""2019-01-01T00:00:00""}],
                ""Categories"":[{""ID"":7,""Name"":""Quotes"",""Colour"":""1:1:0:0"",""ProjectID"":2}],
                ""Content"":[{""ID"":3,""Title"":""Kept"",""Data"":""text"",""CategoryID"":7,""Added"":""2019-01-01T00:00:00""}],
                ""Settings"":[{""ID"":1,""OverlayColour"":""0:1:1:1"",""ReferenceFormat"":""x""}],""Universities"":[],
                ""Bookmarks"":[{""ID"":4,""Name"":""Docs"",""URL"":""http://a.example"",""ProjectID"":2}]}");

            new DalsaLorBackup("").RestoreDB(file);

            var db = DBContext.GetInstance();
            // After the restore each integer link must have been rewritten to the newId given to
            // the row it named; for example, ProjectID 2 becomes Older's newId.
            var older = db.Projects.ToList().Single(p => p.Name == "Older");
            var quotes = db.Categories.ToList().Single();
            Assert.Equal(older.newId, quotes.ProjectID);
            Assert.Equal(quotes.newId, db.Content.ToList().Single().CategoryID);
            Assert.Equal(older.newId, db.Bookmarks.ToList().Single().ProjectID);
        }

        [Fact]
        public void AFileThatIsNotABackupLeavesTheDatabaseAsItWas()
        {
            Seed();
            var before = Snapshot();
            var file = Path.GetTempFileName();
            File.WriteAllText(file, "not a backup");

            // Called directly, a bad file makes RestoreDB throw, and the next line checks that
            // nothing was changed.
            Assert.ThrowsAny<Exception>(() => new DalsaLorBackup("").RestoreDB(file));
            Assert.Equal(before, Snapshot());
            MainWindow();
            try
            {
                // Through the menu, the same failure is reported as a message instead of an
                // exception, and the window's project list keeps both projects.
                Assert.Contains("Database failed to restore", Cmd("panel " + file + "\nmenu Restore"));
                Assert.Equal(new[] { "Thesis", "Essay" }, DataStore.Projects.Select(p => p.Name));
            }
            finally { CloseAll(); }
        }
    }
}
