/*
 * Tests for how the database is opened. An older schema with integer IDs, in the tables Project,
 * Category, Content and Setting, is moved to the newId-keyed Projects, Categories, Content and
 * Settings tables, with its links and dates kept. A move blocked by a leftover table leaves the
 * older data in place to be moved on a later start. A fresh database keys every table by newId.
 * With no licence, the licence and registry helpers store nothing.
 */
using System;
using System.IO;
using System.Linq;
using CalroRo.Helpers;
using DalsaLor.Models;
using SQLite;
using Xunit;

namespace DalsaLor.Tests
{
    public class DatabaseStartTests : TestApp
    {
        class Column { public string name { get; set; } public int pk { get; set; } }

        /// <summary>
        /// The Added columns of the older schema hold this raw tick count.
        /// </summary>
        static readonly long ticks = new DateTime(2019, 5, 4).Ticks;

        static void OlderDatabase(params string[] more)
        {
            // The database file's directory may not exist yet on a fresh test, so it is created
            // before SQLite opens the file.
            Directory.CreateDirectory(Path.GetDirectoryName(DBContext.GetConnectionString()));
            // The second argument makes sqlite-net store DateTime values as ticks, the way the
            // older tables hold Added.
            using (var old = new SQLiteConnection(DBContext.GetConnectionString(), true))
            {
                old.Execute("create table Project (ID integer primary key autoincrement, Name varchar, ModuleNumber varchar, Added bigint, UniversityID integer)");
                old.Execute("create table Category (ID integer primary key autoincrement, Name varchar, Colour varchar, ProjectID integer)");
                old.Execute("create table Content (ID integer primary key autoincrement, Title varchar, Author varchar, Data varchar, Link varchar, Added bigint, CategoryID integer)");
                old.Execute("create table Setting (ID integer primary key autoincrement, Warning integer, OverlayColour varchar, ReferenceFormat varchar, EnableReference integer)");
                // Project 2 ("Older") is the one linked: category 5 points to it and content 9
                // points to category 5, so a move that lost or mixed up IDs would break the chain.
                old.Execute($"insert into Project (ID, Name, ModuleNumber, Added) values (1, 'Old', '11010', {ticks}), (2, 'Older', '11010', {ticks})");
                old.Execute("insert into Category (ID, Name, Colour, ProjectID) values (5, 'Quotes', '1:1:0:0', 2)");
                old.Execute($"insert into Content (ID, Title, Data, Link, Added, CategoryID) values (9, 'Kept', 'text', 'http://a.example', {ticks}, 5)");
                old.Execute("insert into Setting (ID, Warning, OverlayColour, ReferenceFormat, EnableReference) values (1, 1, '0:1:1:1', 'x', 1)");
                foreach (var sql in more) old.Execute(sql);
            }
        }

        /// <summary>
        /// After the move, each integer link has to equal the newId of the row it named, and the
        /// content's ticks must read back as the same fixed date.
        /// </summary>
        static void MovedWithItsLinks(DBContext db)
        {
            var older = db.Projects.ToList().Single(p => p.Name == "Older");
            var quotes = db.Categories.ToList().Single();
            var kept = db.Content.ToList().Single();
            Assert.True(Guid.TryParse(older.newId, out _));
            Assert.Equal(older.newId, quotes.ProjectID);
            Assert.Equal(quotes.newId, kept.CategoryID);
            Assert.Equal(new DateTime(2019, 5, 4), kept.Added);
            Assert.Equal("0:1:1:1", db.Settings.ToList().Single().OverlayColour);
        }

        [Fact]
        public void OlderDatabaseMovesToTheGuidSchemaWithItsLinks()
        {
            OlderDatabase();
            MovedWithItsLinks(DBContext.GetInstance());
        }

        [Fact]
        public void AMoveThatFailsHalfWayLeavesTheOlderDatabaseToMoveNextTime()
        {
            // With a Content_Temp table already present, the move cannot finish.
            OlderDatabase("create table Content_Temp (ID integer)");   // left by an earlier move
            var db = DBContext.GetInstance();
            // After the failed move, Older's Added value in Projects is still the raw tick count.
            Assert.Equal(ticks, db.db.ExecuteScalar<long>("select Added from Projects where Name = 'Older'"));

            db.db.Execute("drop table Content_Temp");
            // ClearInstance makes the next GetInstance open the database again and retry the move,
            // instead of returning the cached context.
            DBContext.ClearInstance();
            MovedWithItsLinks(DBContext.GetInstance());
        }

        [Fact]
        public void FreshDatabaseHasEveryTableKeyedByNewId()
        {
            var db = DBContext.GetInstance();

            foreach (var table in new[] { "Projects", "Categories", "Content", "Settings", "Bookmarks", "Universities" })
                Assert.Equal("newId", db.db.Query<Column>($"pragma table_info({table})").Single(c => c.pk == 1).name);
            Assert.Contains(db.db.Query<Column>("pragma table_info(Registration)"), c => c.name == "Key");
        }

        [Fact]
        public void WithoutALicenceTheExpiryRefreshAndRegistryStoreNothing()
        {
            // With no licence stored, refreshing the expiry must not throw, and the following
            // checks find no registration row, an empty register code and no registry key.
            LicenseHelper.UpdateLicenseExpiryDate();

            Assert.False(LicenseHelper.UpdateRegistry());
            Assert.Equal(0, DatabaseHelper.Registration_Get().Tables[0].Rows.Count);
            Assert.Equal("", RegistryHelper.GetRegisterCode());
            Assert.False(RegistryHelper.FindInfoRegistryKeyExists());
        }
    }
}
