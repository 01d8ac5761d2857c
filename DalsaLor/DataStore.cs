/*
 * Keeps the app's projects, their categories and each category's content in static in-memory
 * collections, writes changes through DatabaseHelper and DBContext, and raises events so views can
 * redraw. OnStartUp runs first: it clears the collections, then, if the SQLite file exists, loads
 * every non-null project through LoadProject and each project's categories and content through
 * AddCategory, and finally loads or creates the settings. Every method that changes data sets
 * SyncManager.NeedToSync. LoadProject calls onProjectLoad directly, so a handler must be
 * subscribed before any project is loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalsaLor.Helpers;
using DalsaLor.Models;
using AppKit;
using Foundation;
using CalroRo.Helpers;
using Newtonsoft.Json;
using log4net;

namespace DalsaLor
{
    public static class DataStore
    {
        public static Setting settings;

        public delegate void CategoryEvent(Category Name);

        public delegate void OnProjectLoad(Project p);

        public static event OnProjectLoad onProjectLoad;

        /// <summary>
        /// Upper limit on categories, compared against the staged row count in ManageProjectView
        /// before a category is created.
        /// </summary>
        public static int MaxCategories = 100;

        public static event CategoryEvent onNewCategory;

        public static event CategoryEvent onRemoveCategory;

        // key is the Category, value is the data
        public static Dictionary<Category, List<Content>> Categories = new Dictionary<Category, List<Content>>();

        public static List<Project> Projects = new List<Project>();

        private static readonly ILog logger = LogManager.GetLogger(typeof(DataStore));

        /// <summary>
        /// Uses onRemoveCategory with a null argument as a plain refresh signal, as RemoveContent
        /// also does, so every handler must accept null.
        /// </summary>
        public static void ForceRefresh()
        {
            onRemoveCategory?.Invoke(null);
        }

        public static void OnStartUp()
        {
            logger.Info("OnStartUp called");
            Projects.Clear();
            Categories.Clear();
            logger.Info("loading Database from: " + String.Format("{0}/DalsaLor/DalsaLor.sqlite", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)));

            // The database is read only if DalsaLor/DalsaLor.sqlite exists under the
            // ApplicationData folder; otherwise only default settings are set up.
            if (System.IO.File.Exists(String.Format("{0}/DalsaLor/DalsaLor.sqlite", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData))))
            {
                logger.Info("Database Loaded");
                logger.Info("Loading " + DBContext.GetInstance().GetQueriable<Project>().Count() + " Projects");
                foreach (Project p in DBContext.GetInstance().GetQueriable<Project>())
                {
                    if (p != null)
                    {
                        // Passing false keeps the stored newId and creates no new database row.
                        LoadProject(p, false);

                        foreach (var c in DatabaseHelper.Category_Get_Project(p.newId))
                        {
                            // Passing false keeps the stored newId. Content rows are then matched
                            // by CategoryID equal to that newId and appended to the list just
                            // stored for c.
                            AddCategory(c, new List<Content>(), false);
                            foreach (var r in DBContext.GetInstance().GetQueriable<Content>().Where(a => a.CategoryID == c.newId))
                            {
                                Categories[c].Add(r);
                            }
                        }
                    }
                }

                // If no settings row exists, defaults are built: the default reference format
                // serialized to JSON and an RGBA overlay colour. They are then written back
                // through UpdateSettings.
                settings = DatabaseHelper._GetSetting();

                if (settings == null)
                {
                    settings = new Setting();
                    settings.ReferenceFormat = JsonConvert.SerializeObject(DalsaLor.Helpers.ReferenceHelper.GetDefault());
                    settings.OverlayColour = new RGBA() { A = 0, R = 1, G = 1, B = 1 }.ToString();
                    UpdateSettings();
                }
                logger.Info("setting Refrencing to: " + settings.ReferenceFormat);
            }
            else
            {
                logger.Info("Database loading failed, Setting new settings");

                // Settings are recreated here only when null, so settings left from an earlier
                // load are kept unless ClearStore has reset them.
                if (settings == null)
                {
                    settings = new Setting();
                    settings.ReferenceFormat = JsonConvert.SerializeObject(DalsaLor.Helpers.ReferenceHelper.GetDefault());
                    settings.OverlayColour = new RGBA() { A = 0, R = 1, G = 1, B = 1 }.ToString();
                    UpdateSettings();
                }
                logger.Info("setting Refrencing to: " + settings.ReferenceFormat);
            }

        }

        /// <summary>
        /// Registers a project in memory. For a new project, the id returned by Project_Add
        /// replaces p.newId, so the caller's object carries the stored id before onProjectLoad
        /// fires.
        /// </summary>
        public static void LoadProject(Project p, bool newProject)
        {
            Projects.Add(p);

            if (newProject)
            {
                p.newId = DatabaseHelper.Project_Add(p.Name, "11010", p.newId);
            }

            SyncManager.NeedToSync = true;
            onProjectLoad(p);
        }

        /// <summary>
        /// A category already present as a key is not replaced. The user gets an alert, the data
        /// list is dropped, and nothing is written. For a new category, newId is taken from
        /// Category_Add after the dictionary insert.
        /// </summary>
        public static void AddCategory(Category Category, List<Content> data, bool NewCategory)
        {
            if (!Categories.ContainsKey(Category))
            {
                Categories.Add(Category, data);
                if (NewCategory)
                {
                    Category.newId = DatabaseHelper.Category_Add(Category.ProjectID, Category.Name, Category.Colour);
                }
                SyncManager.NeedToSync = true;
                onNewCategory?.Invoke(Category);
            }
            else
            {

                NSAlert alert = new NSAlert()
                {
                    MessageText = "Category " + Category.Name + " already exists"
                };
                alert.RunModal();
            }

        }

        /// <summary>
        /// Persists the current settings object, so settings must already be assigned.
        /// </summary>
        public static void UpdateSettings()
        {
            DBContext.GetInstance().Update(settings);
            SyncManager.NeedToSync = true;
        }

        /// <summary>
        /// New categories start dark grey, converted to the calibrated RGB colour space before
        /// being turned into a hex string.
        /// </summary>
        public static void AddNewCategory(string CatName, string CatProjectID)
        {
            var category = new Category
            {
                Name = CatName,
                ProjectID = CatProjectID,
                Colour = RGBA.NSColorToRGBA(NSColor.DarkGray.UsingColorSpace(NSColorSpace.CalibratedRGB)).ToHex()
            };
            AddCategory(category, new List<Content>() { }, true);
        }

        /// <summary>
        /// Raises onRemoveCategory for each key before the dictionary is emptied, and only clears
        /// memory; no database rows are removed.
        /// </summary>
        public static void ClearCategory()
        {
            foreach (Category name in Categories.Keys)
            {
                onRemoveCategory?.Invoke(name);
            }
            Categories.Clear();
            SyncManager.NeedToSync = true;

        }

        public static void RemoveProject(Project project)
        {
            // ToList copies the matching keys first, because RemoveCategory removes entries from
            // Categories and changing a dictionary while enumerating it would throw.
            foreach (Category cat in Categories.Keys.Where(cat => cat.ProjectID == project.newId).ToList())
            {
                RemoveCategory(cat);
            }
            Projects.Remove(project);

            DatabaseHelper.Project_Remove(project.newId);
            SyncManager.NeedToSync = true;
        }

        /// <summary>
        /// Removes the category from memory and the database before raising the event, so handlers
        /// see the updated store.
        /// </summary>
        public static void RemoveCategory(Category category)
        {
            Categories.Remove(category);
            DatabaseHelper.Category_Remove(category.newId);
            SyncManager.NeedToSync = true;
            onRemoveCategory?.Invoke(category);
        }

        public static void RemoveContent(Content content)
        {
            // Single throws unless exactly one category has the content's CategoryID.
            Categories.Single(t => t.Key.newId == content.CategoryID).Value.Remove(content);
            DatabaseHelper.Content_Remove(content.newId);
            SyncManager.NeedToSync = true;
            onRemoveCategory?.Invoke(null);
        }

        /// <summary>
        /// Resets only the in-memory state and raises no events. Because settings becomes null, a
        /// later OnStartUp rebuilds them.
        /// </summary>
        public static void ClearStore()
        {
            Projects.Clear();
            Categories.Clear();
            settings = null;
        }
    }
}
