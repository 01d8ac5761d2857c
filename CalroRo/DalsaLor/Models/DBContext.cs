/*
 * Owns the single SQLite connection for the app's data and brings an existing database file up to
 * the current schema. GetInstance creates the shared context on first use, checks which tables
 * exist, and runs ManualMigration and OnModelCreating in an order chosen by that check.
 * ManualMigration adds missing columns and tables, renames singular tables to plural names and
 * gives every row a random newId. In one transaction it then rebuilds the tables so newId is the
 * string primary key with foreign keys to parents. The model classes below map to those tables
 * through sqlite-net attributes and also serve as the JSON rows of backups.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SQLite;
using CalroRo.Helpers;

namespace DalsaLor.Models
{
    public class DBContext
    {
        private static readonly log4net.ILog Logger = log4net.LogManager.GetLogger(typeof(DBContext));
        /// <summary>
        /// Shared context returned by GetInstance. SetupSync and ClearInstance act on it too, so
        /// SetupSync needs GetInstance to have run first.
        /// </summary>
        private static DBContext instance;
        public SQLiteConnection db;
            
        /// <summary>
        /// Each of these properties builds a new sqlite-net TableQuery on every read. Nothing runs
        /// against the database until the query is enumerated.
        /// </summary>
        public TableQuery<Project> Projects => db.Table<Project>();

        public TableQuery<Category> Categories => db.Table<Category>();

        public TableQuery<Content> Content => db.Table<Content>();

        public TableQuery<Setting> Settings => db.Table<Setting>();

        public TableQuery<Registration> Registrations => db.Table<Registration>();

        public TableQuery<Bookmark> Bookmarks => db.Table<Bookmark>();

        // A row with no mapped columns: sqlite-net 1.11 cannot map object
        private class AnyRow
        {
        }

        /// <summary>
        /// Returns the table as an IQueryable so callers can use LINQ operators. A second
        /// TableQuery is built for the return value; the first serves only for the null test.
        /// </summary>
        public IQueryable<T> GetQueriable<T>() where T : new()
        {
             var table = db.Table<T>();
             if (table != null)
                return db.Table<T>().AsQueryable();
             else
                return null;
        }

        // Add Sync Columns
        public static void SetupSync(string ClientID)
        {
            // Each of the six tables gets a ClientID column whose default is the given ID. Single
            // quotes are doubled so the value stays a valid SQL literal: a'b becomes 'a''b'. A
            // null ClientID interpolates as nothing, giving DEFAULT ''.
            string[] tables = { "Bookmarks", "Content", "Projects", "Categories", "Settings", "Universities" };
            string escapedClientID = ClientID?.Replace("'", "''");

            foreach (string table in tables)
            {
                instance.db.Execute($"ALTER TABLE {table} ADD COLUMN ClientID STRING DEFAULT '{escapedClientID}'");
            }

            // Migrate RGBA colours to Hex
            foreach (var c in instance.Categories)
            {
                // A colour without a leading # is read as RGBA text, converted to hex and saved
                // through Update, which matches the row by its newId primary key.
                if (!c.Colour.StartsWith("#"))
                {
                    c.Colour = RGBA.ParseString(c.Colour).ToHex();
                    instance.Update(c);
                }
            }
        }

        /// <summary>
        /// Path of the SQLite file under the user's application-data folder. Restore deletes this
        /// file, and NewInstance builds the same path separately, so both must change together.
        /// </summary>
        public static string GetConnectionString()
        {
            return string.Format("{0}/DalsaLor/DalsaLor.sqlite", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
        }

        public int Insert(object obj)
        {
            return db.Insert(obj);
        }

        public int Update(object obj)
        {
            return db.Update(obj);
        }

        public int Delete(object obj)
        {
            return db.Delete(obj);
        }

        /// <summary>
        /// Lazily creates the shared context. When the Content table exists, ManualMigration runs
        /// before OnModelCreating. Running CreateTable first would create an empty Projects table
        /// for the Project model, and ManualMigration would then find Projects and skip renaming an
        /// old Project table.
        /// </summary>
        public static DBContext GetInstance()
        {            
            
            if (instance == null)
            {
                instance = NewInstance();                
                
                try
                {
                    // Check if Content Table Exists
                    if (instance.db.Query<AnyRow>("select * from Content").Any())
                    {                        
                        ManualMigration(instance);
                        instance.OnModelCreating();
                    }
                    else
                    {
                        try
                        {
                            //Check if Project table exists.
                            if (instance.db.Query<AnyRow>("select * from Project").Count > -1)
                            {                                
                                ManualMigration(instance);
                                instance.OnModelCreating();
                            }
                        }
                        catch
                        {
                        }
                    }
                }
                catch 
                {                    
                    //Create tables and stuff
                    instance.OnModelCreating();
                    // When Content is missing, the schema is created before migration, so the
                    // column checks find the new columns already present.
                    ManualMigration(instance);
                }

                

            }

            return instance;
        }

        /// <summary>
        /// Builds a context on a new connection without touching the shared instance. The data
        /// folder is created first, because SQLite does not create missing directories. The false
        /// argument turns off sqlite-net's tick storage, so DateTime values are kept as text, the
        /// same form the migration gives to old integer Added values.
        /// </summary>
        public static DBContext NewInstance()
        {
            string connectionString = string.Format("{0}/DalsaLor/DalsaLor.sqlite", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
            
            // Create Directory from Connection String
            Directory.CreateDirectory(string.Format("{0}/DalsaLor", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)));

            SQLiteConnection connection = new SQLiteConnection(Path.GetFullPath(connectionString), false);
            Console.WriteLine(connectionString);

            return new DBContext(connection, false);
        }

        public static void ClearInstance()
        {
            instance = null;
        }

        public DBContext(SQLiteConnection connection, bool owns_connection)
        {
            db = connection;
        }

        /// <summary>
        /// CreateTable creates each table, or adds missing columns to an existing one, under the
        /// model's [Table] name. The University table is created only in ManualMigration.
        /// </summary>
        protected void OnModelCreating()
        {
            db.CreateTable<Project>();
            db.CreateTable<Category>();
            db.CreateTable<Content>();
            db.CreateTable<Setting>();
            db.CreateTable<Registration>();
            db.CreateTable<Bookmark>();
        }

        public void Clear()
        {

        }

        /// <summary>
        /// Upgrades an older schema step by step. Each block runs a query that throws when a column
        /// or table is missing and repairs the gap in the catch, so the steps can be repeated on
        /// any database state. The renames come before the newId loop, which expects the plural
        /// table names.
        /// </summary>
        private static void ManualMigration(DBContext context)
        {
            try
            {
                context.db.Query<AnyRow>("select PublishDate from Content limit 1");
            }
            catch (Exception)
            {
                // Columns added by ALTER are NULL in existing rows, which the nullable PublishDate
                // in the model can hold.
                context.db.Execute("ALTER TABLE Content ADD COLUMN PublishDate DATETIME");
            }

            try
            {
                context.db.Query<AnyRow>("select Publisher from Content limit 1");
            }
            catch (Exception)
            {
                context.db.Execute("ALTER TABLE Content ADD COLUMN Publisher STRING");
            }

            try
            {
                context.db.Query<AnyRow>("select Edition from Content limit 1");
            }
            catch (Exception)
            {
                context.db.Execute("ALTER TABLE Content ADD COLUMN Edition STRING");
            }

            try
            {
                context.db.Query<AnyRow>("select PlaceOfPublication from Content limit 1");
            }
            catch (Exception)
            {
                context.db.Execute("ALTER TABLE Content ADD COLUMN PlaceOfPublication STRING");
            }

            try
            {
                context.db.Query<AnyRow>("select ContentType from Content limit 1");
            }
            catch (Exception)
            {
                context.db.Execute("ALTER TABLE Content ADD COLUMN ContentType STRING");
            }

            try
            {
                context.db.Query<AnyRow>("select Comments from Content limit 1");
            }
            catch (Exception)
            {
                context.db.Execute("ALTER TABLE Content ADD COLUMN Comments STRING");
            }

            try
            {
                context.db.Query<AnyRow>("select * from Bookmarks limit 1");
            }
            catch (Exception)
            {
                // A missing Bookmarks or Universities table is created from its model here, before
                // the newId loop below reads it.
                context.db.CreateTable<Bookmark>();
            }

            try
            {
                context.db.Query<AnyRow>("select * from Universities limit 1");
            }
            catch (Exception)
            {
                context.db.CreateTable<University>();
            }

            try
            {
                context.db.Query<AnyRow>("select * from Projects limit 1");
            }
            catch (Exception)
            {
                // Older files used singular table names. Renaming keeps their rows under the names
                // the [Table] attributes now use.
                context.db.Execute("ALTER TABLE Project RENAME TO Projects");
            }

            try
            {
                context.db.Query<AnyRow>("select * from Categories limit 1");
            }
            catch (Exception)
            {
                context.db.Execute("ALTER TABLE Category RENAME TO Categories");
            }

            try
            {
                context.db.Query<AnyRow>("select * from Settings limit 1");
            }
            catch (Exception)
            {
                context.db.Execute("ALTER TABLE Setting RENAME TO Settings");
            }

            //Add Export Comments to Settings
            try
            {
                context.db.Query<AnyRow>("select ExportComments from Settings limit 1");
            }
            catch (Exception)
            {
                // Existing rows get NULL, which Setting.ExportComments, an int?, can hold.
                context.db.Execute("ALTER TABLE Settings ADD COLUMN ExportComments INT");
            }

            //Check if GUID exists & migrate GUID / ID
            string[] tables = { "Bookmarks", "Content", "Projects", "Categories", "Settings", "Universities" };

            // Any table lacking newId gets the column and a random value in every row, so the
            // rebuild below can key rows by it.
            foreach (string table in tables)
            {
                try
                {
                    context.db.Query<AnyRow>($"select newId from {table} limit 1");
                }
                catch (Exception)
                {
                    context.db.Execute($"ALTER TABLE {table} ADD COLUMN newId STRING");
                    // Each row gets its own random string shaped like a version-4 UUID: hex groups
                    // of 8, 4, 4, 4 and 12 characters, the third group starting with 4 and the
                    // fourth with 8, 9, a or b.
                    context.db.Execute($"update {table} set newId = lower(hex(randomblob(4))) || '-' || lower(hex(randomblob(2))) || '-4' || substr(lower(hex(randomblob(2))),2) || '-' || substr('89ab',abs(random()) % 4 + 1, 1) || substr(lower(hex(randomblob(2))),2) || '-' || lower(hex(randomblob(6)))");
                }
            }

            // Move to uuid, all or nothing
            try
            {
                // All table rebuilds share one transaction. Any failure rolls the schema back to
                // its state before the rebuild and is only logged, so GetInstance still returns a
                // usable context.
                context.db.BeginTransaction();
                // The rebuilt Projects table's CREATE text contains "[newId] string primary key".
                // Once a rebuild commits, this test skips the block on later starts.
                if (context.db.Query<AnyRow>("SELECT [sql] FROM [sqlite_master] where name = 'Projects' and sql LIKE '%newId] string primary key%'").Count == 0)
                {
                    // Integer dates become datetime text. For example, 621355968000000000 divided
                    // by 10000000 is 62135596800; minus 62135596800 leaves 0 seconds, which the
                    // 'unixepoch' modifier reads as the start of the Unix epoch.
                    context.db.Execute($"update Projects set Added = datetime(Added / 10000000 - 62135596800, 'unixepoch')");
                    context.db.Execute($"update Content set Added = datetime(Added / 10000000 - 62135596800, 'unixepoch'), PublishDate = datetime(PublishDate / 10000000 - 62135596800, 'unixepoch')");

                    // Bookmark
                    context.db.Execute("CREATE TABLE [Bookmarks_Temp] ([ID] integer NULL, [Name] nvarchar, [URL] nvarchar, [ProjectID] string, [newId] string primary key);");
                    // The join replaces each bookmark's integer ProjectID with the parent's newId.
                    // This first pass gives every table newId as primary key and string foreign
                    // keys.
                    context.db.Execute("INSERT INTO [Bookmarks_Temp] ([ID],[Name],[URL],[ProjectID],[newId]) select b.ID, b.Name, b.URL, p.newId, b.newId from bookmarks b, projects p where b.ProjectID = p.ID;");
                    context.db.Execute("drop table Bookmarks;");
                    context.db.Execute("alter table Bookmarks_Temp rename to Bookmarks;");

                    // Content
                    context.db.Execute("CREATE TABLE [Content_Temp] ([ID] integer, [Title] nvarchar, [Author] nvarchar, [Data] nvarchar, [Link] nvarchar, [Added] datetime NOT NULL, [CategoryID] string, [ContentType] nvarchar, [Comments] nvarchar, [PublishDate] datetime, [Publisher] nvarchar, [Edition] nvarchar, [PlaceOfPublication] nvarchar, [newId] string NOT NULL PRIMARY KEY);");
                    // Content is joined to Categories while Categories still has its integer ID
                    // column, so CategoryID becomes the category's newId.
                    context.db.Execute("INSERT INTO [Content_Temp]([ID],[Title],[Author],[Data],[Link],[Added],[ContentType],[Comments],[PublishDate],[Publisher],[Edition],[PlaceOfPublication],[newId],[CategoryID]) select c.[ID],c.[Title],c.[Author],c.[Data],c.[Link],c.[Added],c.[ContentType],c.[Comments],c.[PublishDate],c.[Publisher],c.[Edition],c.[PlaceOfPublication],c.[newId],cat.newID    from Content c, Categories cat where c.CategoryID = cat.ID;");
                    context.db.Execute("drop table Content;");
                    context.db.Execute("alter table Content_Temp rename to Content;");

                    // Categories
                    context.db.Execute("CREATE TABLE [Categories_Temp] ([ID] integer NULL, [Name] nvarchar, [Colour] nvarchar, [ProjectID] string, [newId] string primary key);");
                    // The same join turns each category's integer ProjectID into the project's
                    // newId.
                    context.db.Execute("INSERT INTO Categories_Temp (ID, Name, Colour, ProjectID, newId) select c.ID, c.Name, c.Colour, p.newId, c.newID from Categories c, projects p where c.ProjectID = p.ID;");
                    context.db.Execute("drop table Categories;");
                    context.db.Execute("alter table Categories_Temp rename to Categories;");

                    // Projects
                    context.db.Execute("CREATE TABLE [Projects_Temp] ([ID] integer NULL, [Name] nvarchar, [ModuleNumber] nvarchar, [Added] datetime NOT NULL, [UniversityID] string, [newId] string primary key);");
                    context.db.Execute("Insert into Projects_Temp (ID, Name, ModuleNumber, Added, UniversityID, newId) select p.ID, p.Name, p.ModuleNumber, p.Added, u.newId, p.newId from Projects p, Universities u where p.UniversityID = u.ID and p.UniversityID is not null;");
                    // Projects without a university are copied by a second insert, since the join
                    // above only matches rows with a UniversityID.
                    context.db.Execute("Insert into Projects_Temp (ID, Name, ModuleNumber, Added, newId) select p.ID, p.Name, p.ModuleNumber, p.Added, p.newId from Projects p where p.UniversityID is null;");
                    context.db.Execute("drop table Projects;");
                    context.db.Execute("alter table Projects_Temp rename to Projects;");

                    // Universities
                    context.db.Execute("CREATE TABLE [Universities_Temp] ([ID] integer NULL, [Name] nvarchar, [newId] string primary key);");
                    context.db.Execute("Insert into Universities_Temp select * from Universities;");
                    context.db.Execute("drop table Universities;");
                    context.db.Execute("alter table Universities_Temp rename to Universities;");

                    // Foreign Keys

                    // Projects
                    context.db.Execute("CREATE TABLE [Projects_Temp] ([ID] integer NULL, [Name] nvarchar, [ModuleNumber] nvarchar, [Added] datetime NOT NULL, [UniversityID] string, [newId] string primary key, FOREIGN KEY ([UniversityID]) REFERENCES [Universities] ([newId]) ON UPDATE NO ACTION ON DELETE NO ACTION);");
                    // SQLite cannot add a FOREIGN KEY to an existing table, so this second pass
                    // rebuilds each table again with the constraints. It copies rows with select
                    // *, which relies on the column list matching the first pass exactly.
                    context.db.Execute("CREATE INDEX [IX_Projects_GUID_UniversityID] ON [Projects_Temp] ([UniversityID]);");
                    context.db.Execute("Insert into Projects_Temp select * from Projects;");
                    context.db.Execute("drop table Projects;");
                    context.db.Execute("alter table Projects_Temp rename to Projects;");

                    // Categories
                    context.db.Execute("CREATE TABLE [Categories_Temp] ([ID] integer NULL, [Name] nvarchar, [Colour] nvarchar, [ProjectID] string, [newId] string primary key, FOREIGN KEY ([ProjectID])REFERENCES [Projects] ([newId]) ON UPDATE NO ACTION ON DELETE NO ACTION);");
                    context.db.Execute("Insert into Categories_Temp select * from Categories;");
                    context.db.Execute("drop table Categories;");
                    context.db.Execute("alter table Categories_Temp rename to Categories;");

                    // Content
                    context.db.Execute("CREATE TABLE [Content_Temp] ([ID] integer, [Title] nvarchar, [Author] nvarchar, [Data] nvarchar, [Link] nvarchar, [Added] datetime NOT NULL, [CategoryID] string, [ContentType] nvarchar, [Comments] nvarchar, [PublishDate] datetime, [Publisher] nvarchar, [Edition] nvarchar, [PlaceOfPublication] nvarchar, [newId] string NOT NULL PRIMARY KEY,FOREIGN KEY ([CategoryID])REFERENCES [Categories] ([newId])ON UPDATE NO ACTION ON DELETE NO ACTION);");
                    context.db.Execute("Insert into Content_Temp select * from content;");
                    context.db.Execute("drop table Content;");
                    context.db.Execute("alter table Content_Temp rename to Content;");

                    // Bookmark
                    context.db.Execute("CREATE TABLE [Bookmarks_Temp] ([ID] integer NULL, [Name] nvarchar, [URL] nvarchar, [ProjectID] string,[newId] string primary key, FOREIGN KEY ([ProjectID]) REFERENCES [Projects] ([newId]) ON UPDATE NO ACTION ON DELETE NO ACTION);");
                    // The Bookmarks rebuild points ProjectID at Projects.newId, completing the
                    // chain Universities to Projects to Categories to Content, with Bookmarks
                    // hanging off Projects.
                    context.db.Execute("Insert into Bookmarks_Temp select * from Bookmarks;");
                    context.db.Execute("drop table Bookmarks;");
                    context.db.Execute("alter table Bookmarks_Temp rename to Bookmarks;");
                }
                context.db.Commit();
            }
            catch (Exception e)
            {
                context.db.Rollback();
                Logger.Error("ManualMigration() - Move to uuid failed: " + e.Message, e);
            }
        }
    }

    // Custom Data Types
    [Table("Bookmarks")]
    public class Bookmark
    {
        /// <summary>
        /// Every new object gets a fresh Guid as newId, its primary key. Rows loaded by sqlite-net
        /// or deserialized from a backup overwrite it with their stored value; the other models do
        /// the same.
        /// </summary>
        public Bookmark()
        {
            newId = Guid.NewGuid().ToString();
        }

        [PrimaryKey]
        public string newId { get; set; }
        /// <summary>
        /// A plain column carried over from the integer-key schema. Restore uses its old value as
        /// the key of its translation maps and zeroes it before insert.
        /// </summary>
        public int ID { get; set; }
        public string Name { get; set; }
        public string URL { get; set; }        

        /// <summary>
        /// Holds the parent project's newId as a string. The annotations are metadata only; in the
        /// sqlite-net table this is just a string column.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.ForeignKey("Project")]
        [System.ComponentModel.DataAnnotations.Display(Name = "Project")]
        public string ProjectID { get; set; }

        /// <summary>
        /// [Ignore] keeps the navigation property out of the table. ShouldSerializeProject
        /// returning false, a Newtonsoft convention, keeps it out of backups.
        /// </summary>
        [Ignore]
        [System.ComponentModel.DataAnnotations.Schema.ForeignKey("ProjectID")]
        [System.ComponentModel.DataAnnotations.Display(Name = "Project")]
        public virtual Project Project { get; set; }

        public bool ShouldSerializeProject()
        {
            return false;
        }
    }
    
    [Table("Projects")]
    public class Project
    {
        public Project()
        {
            newId = Guid.NewGuid().ToString();
        }

        [PrimaryKey]
        public string newId { get; set; }
        public int ID { get; set; }
        public string Name { get; set; }
        public string ModuleNumber { get; set; }
        public DateTime Added { get; set; }
        public string UniversityID { get; set; }

        public bool ShouldSerializeUniversity()
        {
            return false;
        }
    }

    [Table("Universities")]
    public class University
    {
        public University()
        {
            newId = Guid.NewGuid().ToString();
        }

        [PrimaryKey]
        public string newId { get; set; }
        public int ID { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// Has no [Table] attribute, so sqlite-net names its table Registration. Its integer key is
    /// assigned by the database on insert.
    /// </summary>
    public class Registration
    {
        [PrimaryKey, AutoIncrement]
        public int ID { get; set; }

        public string Key { get; set; }
        public string DaysRemaining { get; set; }
        /// <summary>
        /// Computed from Key through CryptoHelper on each read and never stored, because sqlite-net
        /// maps only properties that have a setter.
        /// </summary>
        public string DecodedKey
        {
            get { return CryptoHelper.Decode(Key); }
        }

        /// <summary>
        /// Stores the day count as text encoded by CryptoHelper, not as a number.
        /// </summary>
        public void EncodeDaysRemaining(int days)
        {
            DaysRemaining = CryptoHelper.Encode(days.ToString());
        }
    }

    [Table("Settings")]
    public class Setting
    {
        public Setting()
        {
            newId = Guid.NewGuid().ToString();
        }

        [PrimaryKey]
        public string newId { get; set; }
        public int ID { get; set; }
        public int Warning { get; set; }
        public string OverlayColour { get; set; }
        public string ReferenceFormat { get; set; }
        public int EnableReference { get; set; }
        public int? ExportComments { get; set; }
    }

    /// <summary>
    /// A data holder that is not created as a table by OnModelCreating; it pairs a list of formats
    /// with the Csl fields.
    /// </summary>
    public class ReferenceFormats
    {
        public string Name { get; set; }
        public bool Default { get; set; }
        public List<Format> Formats { get; set; }
        public string CslName { get; set; }
        public string CslXml { get; set; }
    }

    public class Format
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string StyleFormat { get; set; }
    }

    /// <summary>
    /// Uses public fields rather than properties. ToString returns citationName, so any string
    /// conversion of the object shows that name.
    /// </summary>
    public class CitationStyle
    {
        public string citationName;
        public string citationShortName;
        public string citationFile;

        public override string ToString()
        {
            return citationName;
        }
    }

    [Table("Categories")]
    public class Category
    {
        public Category()
        {
            newId = Guid.NewGuid().ToString();
        }

        [PrimaryKey]
        public string newId { get; set; }
        public int ID { get; set; }
        public string Name { get; set; }
        public string Colour { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.ForeignKey("Project")]
        [System.ComponentModel.DataAnnotations.Display(Name = "Project")]
        public string ProjectID { get; set; }

        /// <summary>
        /// [Ignore] and ShouldSerializeProject keep the navigation property out of the table and
        /// out of backups, as on Bookmark.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.ForeignKey("ProjectID")]
        [System.ComponentModel.DataAnnotations.Display(Name = "Project")]
        [Ignore]
        public virtual Project Project { get; set; }

        public bool ShouldSerializeProject()
        {
            return false;
        }
    }

    [Table("Content")]
    public class Content
    {
        public Content()
        {
            newId = Guid.NewGuid().ToString();
        }

        [PrimaryKey]
        public string newId { get; set; }
        public int ID { get; set; }
        public string Title { get; set; }
        public string Author { get; set; }
        public string Data { get; set; }
        public string Link { get; set; }
        public DateTime Added { get; set; }

        /// <summary>
        /// Holds the parent category's newId. Restore maps integer values from older backups, and
        /// the uuid rebuild fills it from the old integer join.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.ForeignKey("Category")]
        [System.ComponentModel.DataAnnotations.Display(Name = "Category")]
        public string CategoryID { get; set; }

        [Ignore]
        [System.ComponentModel.DataAnnotations.Schema.ForeignKey("CategoryID")]
        [System.ComponentModel.DataAnnotations.Display(Name = "Category")]
        public virtual Category Category { get; set; }
                
        public string ContentType { get; set; }
        public string Comments { get; set; }
        public DateTime? PublishDate { get; set; }
        public string Publisher { get; set; }
        public string Edition { get; set; }
        public string PlaceOfPublication { get; set; }

        /// <summary>
        /// Returning false keeps the Category navigation object out of backup JSON, so only
        /// CategoryID links the row.
        /// </summary>
        public bool ShouldSerializeCategory()
        {
            return false;
        }
    }
}
