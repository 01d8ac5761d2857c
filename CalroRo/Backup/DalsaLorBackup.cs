/*
 * Saves the app's database rows to a timestamped JSON file and rebuilds the database from such a
 * file. BackupDatabase gets every row from the five repositories through _GenerateBackup, writes
 * them as one indented BackupHolder and reports the result in a modal alert. RestoreDB reads a
 * file back into a BackupHolder. Its Restore deletes the SQLite file, drops the shared DBContext
 * and reinserts the rows parents first, rewriting each foreign key to the parent's newId as it
 * goes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalsaLor.Models;
using System.Windows;
using System.IO;
using DalsaLor.Repositories;
using Newtonsoft.Json;

namespace CalroRo.Backup
{
    public class DalsaLorBackup
    {
        private static readonly log4net.ILog Logger = log4net.LogManager.GetLogger(typeof(DalsaLorBackup));
        /// <summary>
        /// Folder that receives backup files; BackupDatabase creates it when it is missing.
        /// </summary>
        string BackUpPath;

        public DalsaLorBackup(string backUpPath)
        {
            BackUpPath = backUpPath;
        }
        
        /// <summary>
        /// Reads the JSON backup at the path in url and replays it into a fresh database. The
        /// method returns true only when the restore finishes. Any failure, from a missing file to
        /// a foreign key absent from a translation map, is logged and rethrown, so callers never
        /// receive false.
        /// </summary>
        public bool RestoreDB(string url)
        {
            try
            {
                BackupHolder backupData = _RetrieveBackup(url);
                backupData.Restore();                
            }
            catch (Exception e)
            {
                Logger.Error("RestoreDB - Error: " + e.Message, e);                
                throw;
            }
            return true;
        }

        private BackupHolder _RetrieveBackup (String data)
        {            
            // Newtonsoft calls each model's parameterless constructor, which assigns a fresh Guid,
            // and then overwrites newId if the file has one. Rows in files without newId keep the
            // generated value.
            return JsonConvert.DeserializeObject<BackupHolder>(File.ReadAllText(data));
        }
        
        /// <summary>
        /// Writes a backup into BackUpPath and shows a modal alert either way. Exceptions are
        /// logged and shown, not propagated, so the caller learns of a failure only through the
        /// alert.
        /// </summary>
        public void BackupDatabase()
        {
            string filePath = "";
            try
            {
                if (!Directory.Exists(BackUpPath))
                {
                    Directory.CreateDirectory(BackUpPath);
                }                

                // The name is PSBCK, then month, day, four-digit year and 24-hour time to the
                // second, then .psdb. Two backups in the same second share a name, and
                // File.WriteAllText replaces the earlier file.
                filePath = $"{BackUpPath}/PSBCK{DateTime.Now.ToString("MMddyyyyHHmmss")}.psdb";

                if (filePath != "")
                {                    
                    File.WriteAllText(filePath, _GenerateBackup());
                    AppKit.NSAlert _alert = new AppKit.NSAlert()
                    {
                        MessageText = "Backup Successful",
                        InformativeText = $"Backup location: {filePath}"
                    };
                    _alert.RunModal();                
                }
            }
            catch (Exception ex)
            {
                AppKit.NSAlert _alert = new AppKit.NSAlert()
                {
                    MessageText = ex.Message                    
                };
                _alert.RunModal();                
                Logger.Error("Error backing up DB: ", ex);
            }
        }

        /// <summary>
        /// Copies every row from the five repositories into lists before serializing. Universities
        /// is left unset and is written as null, which Restore treats as an empty list. The
        /// ShouldSerialize methods on the models keep navigation objects out of the JSON, so rows
        /// are linked only by their key strings.
        /// </summary>
        private string _GenerateBackup()
        {
            return JsonConvert.SerializeObject(
                new BackupHolder() 
                { 
                    Bookmarks = BookmarkRepository.GetInstance().Bookmarks().ToList(),
                    Categories = CategoryRepository.GetInstance().Categories().ToList(),
                    Content = ContentRepository.GetInstance().Content().ToList(),
                    Projects = ProjectRepository.GetInstance().Projects().ToList(),
                    Settings = SettingRepository.GetInstance().Settings().ToList()
                }, Newtonsoft.Json.Formatting.Indented);
        }

        /// <summary>
        /// Shape of a backup file. The property names are the JSON keys, so renaming one stops
        /// existing backups from loading into it.
        /// </summary>
        public class BackupHolder
        {
            public List<Bookmark> Bookmarks { get; set; }
            public List<Category> Categories { get; set; }
            public List<Content> Content { get; set; }
            public List<Project> Projects { get; set; }
            public List<Setting> Settings { get; set; }            
            public List<University> Universities { get; set; }

            /// <summary>
            /// Order matters: Projects go in before Categories, Categories before Content, and
            /// Projects before Bookmarks. Each child's foreign key is looked up in a map that was
            /// filled while its parents were inserted.
            /// </summary>
            public void Restore()
            {
                // Delete Database
                File.Delete(DBContext.GetConnectionString());

                // Dropping the cached context means the next GetInstance opens a new, empty file.
                // There the Content probe fails, so the tables are created from scratch.
                DBContext.ClearInstance();
                // Universities
                Dictionary<int, string> universityId = new Dictionary<int, string>();
                // Maps each university's old integer ID to its newId. A backup without the list
                // gives an empty map.
                foreach (var u in Universities ?? new List<University>())
                {
                    universityId[u.ID] = u.newId;
                }

                // Projects
                Dictionary<int, string> projectId = new Dictionary<int, string>();
                foreach (var p in Projects)
                {
                    var id = p.ID;
                    // The old integer ID is saved before ID is zeroed, because the map needs it as
                    // its key. A repeated old ID keeps the last project's newId.
                    p.ID = 0;
                    p.UniversityID = p.UniversityID == null ? null : MapId(universityId, p.UniversityID);
                    ProjectRepository.GetInstance().InsertProject(p);
                    projectId[id] = p.newId;
                }

                // Categories
                Dictionary<int, string> categoryId = new Dictionary<int, string>();
                foreach (var c in Categories)
                {
                    var id = c.ID;
                    c.ID = 0;
                    // Blank, whitespace or "0" ProjectIDs mean no project and become null. For
                    // example, "5" becomes projectId[5], while a GUID passes through MapId
                    // unchanged.
                    c.ProjectID = string.IsNullOrWhiteSpace(c.ProjectID) || c.ProjectID == "0" ? null : MapId(projectId, c.ProjectID);
                    CategoryRepository.GetInstance().InsertCategory(c);
                    categoryId[id] = c.newId;
                }

                // Content
                Dictionary<int, string> contentId = new Dictionary<int, string>();
                foreach (var co in Content)
                {
                    var id = co.ID;
                    co.ID = 0;
                    // Only null is treated as no category here. An empty string fails int.TryParse
                    // inside MapId and is stored as it is.
                    co.CategoryID = co.CategoryID == null ? null : MapId(categoryId, co.CategoryID);

                    // InsertContent
                    ContentRepository.GetInstance().InsertContent(co);
                    contentId[id] = co.newId;
                }

                // Settings
                foreach (var s in Settings)
                {                    
                    // Insert Settings
                    SettingRepository.GetInstance().InsertSetting(s);
                }

                // Bookmarks
                foreach (var b in Bookmarks ?? new List<Bookmark>())
                {
                    // Bookmarks are not mapped by their own ID, so only their ProjectID is
                    // rewritten, using the same project map the categories used.
                    b.ProjectID = b.ProjectID == null ? null : MapId(projectId, b.ProjectID);
                    BookmarkRepository.GetInstance().InsertBookmark(b);
                }
                               
            }

            // Older backups link rows by integer ids, the ones BackupDatabase writes by their GUIDs
            static string MapId(Dictionary<int, string> ids, string id) => int.TryParse(id, out int i) ? ids[i] : id;
        }
    }    
}
