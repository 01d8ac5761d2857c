/*
 * Wraps repositories for bookmarks, projects, categories, content, one registration record and one
 * settings record in static calls that take and return plain strings, ints, lists and DataSets.
 * Every method gets a repository through GetInstance(null) and queries or changes it; the class
 * keeps no fields of its own. Most readers project entities into lists of column-name dictionaries
 * and pass them, with a map of column types, to ToDataSet, which builds a DataSet holding one
 * table. Entity lookups by id compare the string newId, except Content_Set_ContentID, which uses
 * the integer ID. All settings reads and writes go through _GetSetting, which inserts a default
 * settings record the first time none exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using DalsaLor.Repositories;
using DalsaLor.Models;
using System.Data.SqlClient;
using System.Data.Sql;
using Newtonsoft.Json;

namespace CalroRo.Helpers
{
    /// <summary>
    /// Holds no state, so the only call order that matters is inside a method that reads an entity
    /// and then writes it back through the same repository.
    /// </summary>
    public class DatabaseHelper
    {


        #region URL
        /// <summary>
        /// Returns the URL assoiated with the bookmark_id passed in.
        /// </summary>
        /// <param name="bookmark_id">The bookmark ID URL required</param>
        /// <returns></returns>
        #region Bookmark_get_URL
        public static string BookMark_get_URL(string bookmark_id)
        {
            // Takes the first bookmark whose newId equals bookmark_id under the == comparison in
            // the query; any further matches are ignored.
            var bookmark = BookmarkRepository.GetInstance(null).Bookmarks().FirstOrDefault(b => b.newId == bookmark_id);

            if (bookmark != null)
                return bookmark.URL;
            // An unknown id gives the empty string, not null, so callers need no null check.
            return "";
        }
        #endregion
        #endregion

        #region Bookmarks
        /// <summary>
        /// Removes a bookmark for ID(not case sensitive)
        /// </summary>
        /// <param name="bookmark_id">The Bookmark ID</param>
        #region Bookmark_Remove
        public static void BookMark_Remove(string bookmark_id)
        {
            // Finds the bookmark by comparing newId with == in the query.
            var bookmark = BookmarkRepository.GetInstance(null).Bookmarks().FirstOrDefault(b => b.newId == bookmark_id);

            // An unknown id is a silent no-op; the method does not report whether anything was
            // deleted.
            if (bookmark != null)
                BookmarkRepository.GetInstance(null).DeleteBookmark(bookmark);
        }
        #endregion

        /// <summary>
        /// Adds the bookmark.
        /// </summary>
        /// <param name="name">The bookmark name.</param>
        /// <param name="url">The bookmark URL.</param>
        /// <param name="project_id">The project identifier.</param>
        /// <returns>Result</returns>
        #region BookMarks_Add
        public static int BookMarks_Add(string name, string url, string project_id)
        {
            if (BookmarkRepository.GetInstance(null).Bookmarks().Where(b => (b.URL.ToUpper().Equals(url.ToUpper())) && b.ProjectID == project_id).Count() < 1)
            {
                // newId is not set here, so any id the new bookmark gets comes from the model or
                // the repository.
                Bookmark bookmark = new Bookmark
                {
                    Name = name,
                    URL = url,
                    ProjectID = project_id
                };
                BookmarkRepository.GetInstance(null).InsertBookmark(bookmark);
                // The only results are 1 for an insert and 0 for a duplicate.
                return 1;
            }
            else
                return 0;
        }
        #endregion

        /// <summary>
        /// Get's all the bookmarks.
        /// </summary>
        /// <returns><DataSet></returns>
        #region BookMarks_Get_All
        public static DataSet BookMarks_Get_All()
        {
            // AsEnumerable moves the Select into memory, so each bookmark becomes a dictionary
            // whose three keys must match the column map below. All three columns are strings, and
            // a null Name or URL is stored as DBNull by ToDataSet.
            return DatabaseHelper.ToDataSet(BookmarkRepository.GetInstance(null).Bookmarks()
                                        .AsEnumerable()
                                        .Select(bookmark => new Dictionary<string, object>
                                        {
                                            {"BookmarkId", bookmark.newId},
                                            {"BookMarkName", bookmark.Name},
                                            {"BookMarkURL", bookmark.URL}
                                        }).ToList(),
                                        new Dictionary<string, Type> {
                                            {"BookmarkId", typeof(String)},
                                            {"BookMarkName", typeof(String)},
                                            {"BookMarkURL", typeof(String)}
                                        });
        }

        /// <summary>
        /// Get's all the bookmarks for a project
        /// </summary>
        /// <param name="project_id">The ProjectID</param>
        /// <returns></returns>
        public static IQueryable<Bookmark> BookMarks_Get_Project(string project_id)
        {
            // Returns the query without running it; it is evaluated only when the caller
            // enumerates it, so the results reflect the store at that moment.
            return BookmarkRepository.GetInstance(null).Bookmarks().Where(bookmark => bookmark.ProjectID == project_id);
        }
        #endregion
        #endregion
        #region Category
        #region Category_Get_Project
        /// <summary>
        /// Query's database and returns all the categories for a given project
        /// </summary>
        /// <param name="id">The project ID</param>
        /// <returns></returns>
        public static List<Category> Category_Get_Project(string id)
        {
            // ToList runs the query at once and hands the caller a snapshot; an unmatched id gives
            // an empty list, not null.
            return CategoryRepository.GetInstance(null).Categories().Where(cat => cat.ProjectID == id).ToList();
        }
        #endregion

        /// <summary>
        /// Adds the new Category
        /// </summary>
        /// <param name="project_id">Project ID the category is associated with</param>
        /// <param name="name">Category name</param>
        /// <param name="colour">The Category hex code</param>
        /// <returns>Results</returns>
        public static string Category_Add(string project_id, string name, string colour)
        {
            // newId is not set here, so the id returned below is whatever the category holds after
            // the insert.
            Category category = new Category
            {
                ProjectID = project_id,
                Name = name, 
                Colour = colour
            };

            CategoryRepository.GetInstance(null).InsertCategory(category);
            // Read after InsertCategory, so any id given during insertion is the one returned.
            return category.newId;
        }

        #region Category_Get
        /// <summary>
        /// Returns DataTable for the category
        /// </summary>
        /// <param name="category_id">The Category ID </param>
        /// <returns></returns>
        public static DataSet Category_Get(string category_id)
        {
            // The filter comes after AsEnumerable, so every category is loaded and compared in
            // memory. An unknown id gives a DataSet whose table has the four columns and no rows.
            return DatabaseHelper.ToDataSet(CategoryRepository.GetInstance(null).Categories()
                                        .AsEnumerable().Where(category => category.newId == category_id)
                                        .Select(category =>
                                        {
                                            Dictionary<string, object> row = new Dictionary<string, object>();

                                            row.Add("Catid", category.newId);
                                            row.Add("CatName", category.Name);
                                            row.Add("ColorCode", category.Colour);
                                            // Runs a separate content count for each category row.
                                            // For example, a category with three content items
                                            // whose CategoryID equals its newId gets 3, which
                                            // lands in the int-typed ContentCount column.
                                            row.Add("ContentCount", ContentRepository.GetInstance(null).Content().Where(content => content.CategoryID == category.newId).Count());

                                            return row;
                                        }).ToList(),
                                        new Dictionary<string, Type> {
                                            {"Catid", typeof(String)},
                                            {"CatName", typeof(String)},
                                            {"ColorCode", typeof(String)},
                                            {"ContentCount", typeof(int)},
                                        });
        }
        #endregion
        #region Category_Get_All
        /// <summary>
        /// Returns Categories
        /// </summary>
        /// <param name="project_id">The project id.</param>
        /// <returns></returns>
        public static DataSet Category_Get_All(string project_id)
        {
            // Same row shape as Category_Get, but with every category of one project, in the order
            // the repository enumerates them.
            return DatabaseHelper.ToDataSet(CategoryRepository.GetInstance(null).Categories()
                                        .AsEnumerable().Where(category => category.ProjectID == project_id)
                                        .Select(category =>
                                        {
                                            Dictionary<string, object> row = new Dictionary<string, object>();

                                            row.Add("Catid", category.newId);
                                            row.Add("CatName", category.Name);
                                            row.Add("ColorCode", category.Colour);
                                            // Counted once per category, so a project with five
                                            // categories runs five content counts.
                                            row.Add("ContentCount", ContentRepository.GetInstance(null).Content().Where(content => content.CategoryID == category.newId).Count());

                                            return row;
                                        }).ToList(),
                                        new Dictionary<string, Type> {
                                            {"Catid", typeof(String)},
                                            {"CatName", typeof(String)},
                                            {"ColorCode", typeof(String)},
                                            {"ContentCount", typeof(int)},
                                        });
        }
        #endregion
        #region Category_Get_Exist(project_id, category_id)
        /// <summary>
        /// Checks if the category exist.
        /// </summary>
        /// <param name="project_id">The project id.</param>
        /// <param name="category_id">The category id.</param>
        /// <returns></returns>
        public static int Category_Get_Exist(string project_id, string category_id)
        {
            // Returns a count rather than a bool. 0 means the category is not in that project, and
            // a value above 1 can occur only if a newId repeats within the project.
            return CategoryRepository.GetInstance(null).Categories().Where(category => category.ProjectID == project_id && category.newId == category_id).Count();
        }
        #endregion
        #region Category_Remove
        /// <summary>
        /// Remove's the category and all it's associated content
        /// </summary>
        /// <param name="category_id">The category ID</param>
        public static void Category_Remove(string category_id)
        {
            // Only the matching category entity is passed to DeleteCategory; this method deletes
            // no content rows itself.
            var category = CategoryRepository.GetInstance(null).Categories().FirstOrDefault(c => c.newId == category_id);

            // An unknown id does nothing and raises no error.
            if (category != null)
                CategoryRepository.GetInstance(null).DeleteCategory(category);
        }
        #endregion
        #endregion
        #region Content
        /// <summary>
        /// Add's new content to a given category based on the category_id
        /// </summary>
        /// <param name="category_id">The category_id</param>
        /// <param name="author">The publication author</param>
        /// <param name="data">The reference text</param>
        /// <param name="link">The Link to the direct URL</param>
        /// <param name="title">The publication title</param>
        /// <returns></returns>
        public static string Content_Add(string category_id, string author, string data, string link, string title, string publisher = null, DateTime? publishDate = null, string edition = null, string placeOfPub = null)
        {
            // Added is stamped with local time. The optional publisher, publishDate, edition and
            // placeOfPub default to null and are stored as given, while ContentType and Comments
            // are not set here.
            Content content = new Content
            {
                CategoryID = category_id,
                Author = author,
                Data = data,
                Link = link,
                Title = title,
                Added = DateTime.Now,
                Publisher = publisher,
                PlaceOfPublication = placeOfPub,
                Edition = edition,
                PublishDate = publishDate,
            };

            ContentRepository.GetInstance(null).InsertContent(content);
            // Returns the id the content carries after InsertContent, since it is not assigned in
            // the initializer.
            return content.newId;
        }
        #region Content_Get_All_CatID
        /// <summary>
        /// Gets the content data.
        /// </summary>
        /// <param name="category_id">The category id.</param>
        /// <returns></returns>
        public static DataSet Content_Get_All_CatID(string category_id)
        {
            // Rows are filtered in memory after AsEnumerable. Date_Added and PublishDate are typed
            // DateTime, and ToDataSet stores a null PublishDate as DBNull, so items with no
            // publish date still produce a row.
            return DatabaseHelper.ToDataSet(ContentRepository.GetInstance(null).Content()
                                       .AsEnumerable()
                                       .Where(content => content.CategoryID == category_id)
                                       .Select(content => new Dictionary<string, object>
                                       {{"ContentID", content.newId},
                                        {"Author", content.Author},
                                        {"ContentData", content.Data},
                                        {"ContentLink", content.Link},
                                        {"Date_Added", content.Added},
                                        {"ContentTitle", content.Title},
                                        {"ContentType", content.ContentType},
                                        {"Comments", content.Comments},
                                        {"PublishDate", content.PublishDate},
                                        {"Publisher", content.Publisher},
                                        {"PlaceOfPublication", content.PlaceOfPublication},
                                        {"Edition", content.Edition}}).ToList(),
                                        new Dictionary<string, Type>
                                        {
                                            {"ContentID", typeof(String)},
                                            {"Author", typeof(String)},
                                            {"ContentData", typeof(String)},
                                            {"ContentLink", typeof(String)},
                                            {"Date_Added", typeof(DateTime)},
                                            {"ContentTitle", typeof(String)},
                                            {"ContentType", typeof(String)},
                                            {"Comments", typeof(String)},
                                            {"PublishDate", typeof(DateTime)},
                                            {"Publisher", typeof(String)},
                                            {"PlaceOfPublication", typeof(String)},
                                            {"Edition", typeof(String)},
                                        });
        }
        #endregion
        #region Content_Get_ContentLink
        /// <summary>
        /// Returns the Link associated with the content_id
        /// </summary>
        /// <param name="content_id">The Content ID</param>
        /// <returns></returns>
        public static string Content_Get_ContentLink(string content_id)
        {
            // Looks up one content item by newId, taking the first match.
            var content = ContentRepository.GetInstance(null).Content().FirstOrDefault(c => c.newId == content_id);

            if (content != null)
                return content.Link;
            // A missing content id gives the empty string, the same convention as the bookmark and
            // project getters.
            return "";
        }
        #endregion
        #region Content_Get_Export

        /// <summary>
        /// Gets the content for the specified category ids, and formats the returned results for the exporating of content.
        /// </summary>
        /// <param name="category_ids">Comma separated string of category ids</param>
        /// <returns></returns>

        public static DataSet Content_Get_Export(string category_ids)
        {
            // The comma-separated ids are split and each piece is trimmed, so "a1, b2 ,c3" becomes
            // a1, b2 and c3. A null category_ids throws when Split is called on it.
            var ids = category_ids.Split(',').Select(i => i.Trim()).ToArray();

            // Inner joins run in memory: projects to categories on project newId = category
            // ProjectID, then to content on category newId = content CategoryID. Categories with
            // no content, and content whose category or project is absent, yield no rows. The id
            // filter runs only after the full join. Rows are sorted by project newId, category
            // newId, category ID, then content ID, so one category's items stay together in
            // ascending content ID. UniId repeats the project newId, and a null PublishDate
            // becomes DBNull in the DateTime column.
            return DatabaseHelper.ToDataSet(ProjectRepository.GetInstance(null).Projects()
                                       .AsEnumerable()
                                       .Join(CategoryRepository.GetInstance(null).Categories().AsEnumerable(), project => project.newId, category => category.ProjectID, (project, category) => new { project = project, category = category })
                                       .Join(ContentRepository.GetInstance(null).Content().AsEnumerable(), a => a.category.newId, content => content.CategoryID, (a, content) => new { a, content })
                                       .Where(a => ids.Contains(a.a.category.newId))
                                       .OrderBy(a => a.a.project.newId)
                                       .ThenBy(a => a.a.category.newId)
                                       .ThenBy(a => a.a.category.ID)
                                       .ThenBy(a => a.content.ID)
                                       .Select(a => new Dictionary<string, object>
                                       {{"ProjectId", a.a.project.newId},
                                        {"ProjectName", a.a.project.Name},
                                        {"UniId", a.a.project.newId},
                                        {"ModuleNo", a.a.project.ModuleNumber},
                                        {"ProjectAddDate", a.a.project.Added},
                                        {"CatID", a.a.category.newId},
                                        {"ContentId", a.content.newId},
                                        {"CatName", (String)a.a.category.Name},
                                        {"ColorCode", a.a.category.Colour},
                                        {"Author", (string)a.content.Author},
                                        {"ContentData", (string)a.content.Data},
                                        {"ContentLink", (string)a.content.Link}, 
                                        {"ContentAddDate", (DateTime)a.content.Added},
                                        {"ContentTitle", (string)a.content.Title},
                                        {"ContentType", a.content.ContentType},
                                        {"Comments", (string)a.content.Comments},
                                        {"PublishDate", (DateTime?)a.content.PublishDate},
                                        {"Publisher", (string)a.content.Publisher},
                                        {"PlaceOfPublication", (string)a.content.PlaceOfPublication},
                                        {"Edition", (string)a.content.Edition}}).ToList(),
                                        new Dictionary<string, Type>
                                        {
                                            {"ProjectId",typeof(string)},
                                            {"ProjectName",typeof(string)},
                                            {"UniId",typeof(string)},
                                            {"ModuleNo",typeof(string)}, 
                                            {"ProjectAddDate",typeof(DateTime)},
                                            {"CatID",typeof(string)}, 
                                            {"ContentId",typeof(string)},
                                            {"CatName",typeof(string)},
                                            {"ColorCode",typeof(String)},
                                            {"Author",typeof(string)},
                                            {"ContentData",typeof(string)},
                                            {"ContentLink",typeof(string)}, 
                                            {"ContentAddDate",typeof(DateTime)},
                                            {"ContentTitle",typeof(string)},
                                            {"ContentType",typeof(string)},
                                            {"Comments",typeof(string)},
                                            {"PublishDate", typeof(DateTime)},
                                            {"Publisher",typeof(string)},
                                            {"PlaceOfPublication",typeof(string)},
                                            {"Edition",typeof(string)}
                                        });
        }
        #endregion



        #region Content_Remove
        /// <summary>
        /// Remove's the content from the given content_id
        /// </summary>
        /// <param name="content_id">The content ID</param>
        public static void Content_Remove(string content_id)
        {
            // Finds the content by newId, taking the first match.
            var content = ContentRepository.GetInstance(null).Content().FirstOrDefault(c => c.newId == content_id);

            // An unknown id is a silent no-op.
            if (content != null)
                ContentRepository.GetInstance(null).DeleteContent(content);
        }
        #endregion


        /// <summary>
        /// Sets the content data.
        /// </summary>
        /// <param name="content_id">The content id.</param>
        /// <param name="data">The data.</param>
        /// <returns></returns>
        public static int Content_Set_ContentID(int content_id, string data)
        {
            // Keeps one repository reference so that the read and the update below go through the
            // same instance.
            var repo = ContentRepository.GetInstance(null);
            // Matches on the integer ID, not on newId as the other content methods do.
            var content = repo.Content().Where(c => c.ID == content_id).FirstOrDefault();

            if(content != null)
            {
                // Only Data changes; every other field goes back unchanged through UpdateContent.
                content.Data = data;
                repo.UpdateContent(content);
                // On success returns the integer ID of the row that was updated.
                return content.ID;
            }

            // 0 means no content has that ID.
            return 0;
        }
        #endregion

        #region Project


        /// <summary>
        /// Save's a project
        /// </summary>
        /// <param name="name">Project name</param>
        /// <param name="module">Module Number</param>
        /// <param name="id">The guid for the project</param>
        /// <returns></returns>
        #region Project_Add(name, module)
        public static string Project_Add(string name, string module, string id)
        {
            // The caller-supplied id is used as newId exactly as given, and Added is stamped with
            // local time.
            Project project = new Project
            {
                Name = name, 
                ModuleNumber = module, 
                Added = DateTime.Now,
                newId = id
            };

            ProjectRepository.GetInstance(null).InsertProject(project);
            // Returns the id that was passed in, unless InsertProject changes newId.
            return project.newId;
        }
        #endregion

        /// <summary>
        /// Returns the requested project
        /// </summary>
        /// <param name="id">The project ID</param>
        /// <returns></returns>
        public static Project Get_Project(string id)
        {
            // Runs the same filter twice, once to count and once to fetch the first match.
            if (ProjectRepository.GetInstance(null).Projects().Where(a => a.newId == id).Count() > 0)
                return ProjectRepository.GetInstance(null).Projects().Where(a => a.newId == id).First();
            // An unknown id gives null here, unlike the string getters, which return the empty
            // string.
            return null;
        }

        /// <summary>
        /// Returns a DataTable of categories for a given project
        /// </summary>
        /// <param name="project_id">The id.</param>
        /// <returns></returns>
        #region Project_Get_All(id)
        public static DataSet Project_Get_All(string project_id)
        {
            // Lists the same categories as Category_Get_Project, but ordered by integer ID. The
            // column names are upper case (CATID, CATNAME, COLORCODE), and there is no content
            // count.
            return DatabaseHelper.ToDataSet(CategoryRepository.GetInstance(null).Categories()
                                     .AsEnumerable().Where(category => category.ProjectID == project_id).OrderBy(category => category.ID)
                                     .Select(category => new Dictionary<string, object>
                                     {{"CATID", category.newId},
                                      {"CATNAME", category.Name},
                                      {"COLORCODE", category.Colour}}).ToList(),
                                     new Dictionary<string, Type>
                                     {
                                            {"CATID", typeof(String)},
                                            {"CATNAME", typeof(String)},
                                            {"COLORCODE", typeof(String)},
                                     });
        }
        #endregion
        #region Project_Get_CatColor_Count

        /// <summary>
        /// Determines if the colour is used in a given project
        /// </summary>
        /// <param name="project_id">The id.</param>
        /// <param name="colour">The colour.</param>
        /// <returns></returns>
        public static int Project_Get_CatColor_Count(string project_id, string colour)
        {
            // Compares colours after upper-casing both, so "#FF0000" and "#ff0000" match, and only
            // within the given project. No category is excluded, so a category's own colour counts
            // too; Project_Set_Category does its own check, which leaves out the category being
            // edited.
            return CategoryRepository.GetInstance(null).Categories().Where(category => category.Colour.ToUpper().Equals(colour.ToUpper()) && category.ProjectID == project_id).Count();
        }
        #endregion
        #region Project_Get_CatName_Count
        /// <summary>
        /// Determines if the category is used in a given project
        /// </summary>
        /// <param name="project_id">The id.</param>
        /// <param name="name">The name.</param>
        /// <returns></returns>
        public static int Project_Get_CatName_Count(string project_id, string name)
        {
            // Same case-insensitive, per-project count as the colour check, applied to category
            // names, and again with no category excluded.
            return CategoryRepository.GetInstance(null).Categories().Where(category => category.Name.ToUpper().Equals(name.ToUpper()) && category.ProjectID == project_id).Count();
        }
        #endregion

        #region Project_Get_Module
        /// <summary>
        /// Returns the given project's module.
        /// </summary>
        /// <param name="project_id">The project identifier.</param>
        /// <returns>string representing the projects module number</returns>
        public static string Project_Get_Module(string project_id)
        {
            // Takes the first project whose newId matches.
            var project = ProjectRepository.GetInstance(null).Projects().FirstOrDefault(p => p.newId == project_id);

            if(project != null)
                return project.ModuleNumber;
            // A missing project gives the empty string.
            return "";
        }

        #endregion
        /// <summary>
        /// Counts projects across all projects whose ModuleNumber equals module_number, ignoring
        /// case, so "cs101" also counts a project stored as "CS101".
        /// </summary>
        public static int Project_Get_ModuleNo_Count(string module_number)
        {
            // Both sides are upper-cased before Equals, which is what makes the match ignore case.
            return ProjectRepository.GetInstance(null).Projects().Where(project => project.ModuleNumber.ToUpper().Equals(module_number.ToUpper())).Count();
        }

        #region Project_Get_Name
        /// <summary>
        /// Returns the given project's name.
        /// </summary>
        /// <param name="project_id">The project identifier.</param>
        /// <returns>Project's name</returns>
        public static string Project_Get_Name(string project_id)
        {
            // Takes the first project whose newId matches.
            var project = ProjectRepository.GetInstance(null).Projects().FirstOrDefault(p => p.newId == project_id);

            if (project != null)
                return project.Name;
            // A missing project gives the empty string.
            return "";
        }

        #endregion
        #region Project_Get_Names
        /// <summary>
        /// Returns a DataTable of all projects Name/ID
        /// </summary>
        /// <returns></returns>
        public static DataSet Project_Get_Names()
        {
            // One row per project with its newId and name, in repository order; the name column is
            // spelled Projectname.
            return DatabaseHelper.ToDataSet(ProjectRepository.GetInstance(null).Projects()
                                         .AsEnumerable()
                                         .Select(project => new Dictionary<string, object>
                                         {{"ProjectID", project.newId},
                                          {"Projectname", project.Name}}).ToList(),
                                         new Dictionary<string, Type>
                                         {
                                                {"ProjectID", typeof(String)},
                                                {"Projectname", typeof(String)},
                                         });
        }
        #endregion
        /// <summary>
        /// Counts projects across all projects whose Name equals name, ignoring case.
        /// </summary>
        public static int Project_Get_ProjectName_Count(string name)
        {
            return ProjectRepository.GetInstance(null).Projects().Where(project => project.Name.ToUpper().Equals(name.ToUpper())).Count();
        }

        #region Project_Remove
        /// <summary>
        /// Remove's the project
        /// </summary>
        /// <param name="project_id">The project ID</param>
        public static void Project_Remove(string project_id)
        {
            // Finds the project by newId; only the project entity is passed to DeleteProject.
            var project = ProjectRepository.GetInstance(null).Projects().FirstOrDefault(p => p.newId == project_id);

            // An unknown id does nothing.
            if (project != null)
                ProjectRepository.GetInstance(null).DeleteProject(project);
        }
        #endregion

        #region Project_Set_Category(id, catID, name, color)
        /// <summary>
        /// Updates the category for a given project
        /// </summary>
        /// <param name="project_id">Project id</param>
        /// <param name="category_id">Category id</param>
        /// <param name="name">Category name</param>
        /// <param name="colour">The hex-code for the colour</param>
        /// <returns></returns>
        public static Dictionary<string, bool> Project_Set_Category(string project_id, string category_id, string name, string colour)
        {
            //Validation 
            bool nameused = false, colourused = false, namechanged = false, update = false;

            //Category name Validation
            nameused = CategoryRepository.GetInstance(null).Categories().Where(c => c.newId != category_id && c.ProjectID == project_id && c.Name.ToUpper().Equals(name.ToUpper())).Count() > 0;
            //Colour Code Validation
            colourused = CategoryRepository.GetInstance(null).Categories().Where(c => c.newId != category_id && c.ProjectID == project_id && c.Colour.ToUpper().Equals(colour.ToUpper())).Count() > 0;

            //Whether another category already has both the name and the colour
            update = CategoryRepository.GetInstance(null).Categories().Where(c => c.newId != category_id && c.ProjectID == project_id && c.Name.ToUpper().Equals(name.ToUpper()) && c.Colour.ToUpper().Equals(colour.ToUpper())).Count() > 0;

            //Category that is being updated
            var category = CategoryRepository.GetInstance(null).Categories().FirstOrDefault(c => c.newId == category_id && c.ProjectID == project_id);
            // All three checks above leave out the category being edited (newId != category_id),
            // so keeping its own name or colour is never a clash. For example, with X "Intro"/#111
            // and Y "Notes"/#222 in one project, renaming Y to "intro" with #333 sets nameused,
            // and Y is left unchanged.
            if(category != null)
            {
                // The old and new names are compared ignoring case, so "notes" to "Notes" counts
                // as no change. The flag stays false when the category is not found in this
                // project.
                namechanged = !category.Name.ToUpper().Equals(name.ToUpper());

                // Name and colour are written together only when neither clashes; a clash on
                // either blocks both, and the returned flags tell the caller which one.
                if(!nameused && !colourused)
                {
                    category.Name = name;
                    category.Colour = colour;
                    // The write happens only on this path; when there is a clash, or the category
                    // is not found in the project, nothing is stored.
                    CategoryRepository.GetInstance(null).UpdateCategory(category);
                }
            }

            // Returns all four flags in every case. UpdateStatus comes from the combined check
            // above and is true only when a single other category has both the name and the
            // colour; it does not report whether the category was written.
            return new Dictionary<string, bool> { { "CatNameUsedStatus", nameused }, { "CatColorUsedStatus", colourused }, { "CatNameChangedStatus", namechanged }, { "UpdateStatus", update } };
        }
        #endregion
        #region Project_Set_ModuleNo
        /// <summary>
        /// Sets a project's module number, keeping module numbers unique across projects, ignoring
        /// case.
        /// </summary>
        public static int Project_Set_ModuleNo(string project_id, string module_number)
        {
            // The project being changed is left out of the clash check. If P1 holds "CS101",
            // setting P2 to "cs101" returns 0, while setting P1 to "cs101" passes the check and is
            // saved.
            if (ProjectRepository.GetInstance(null).Projects().Where(p => p.ModuleNumber.ToUpper().Equals(module_number.ToUpper()) && p.newId != project_id).Count() < 1)
            {
                // The project is looked up only after the uniqueness check passes.
                var project = ProjectRepository.GetInstance(null).Projects().FirstOrDefault(p => p.newId == project_id);

                if (project != null)
                {
                    project.ModuleNumber = module_number;
                    ProjectRepository.GetInstance(null).UpdateProject(project);
                    // 1 means the module number was saved.
                    return 1;
                }
            }

            // 0 covers both a clashing module number and an unknown project_id.
            return 0;
        }
        #endregion
        #endregion

        #region Registration
        #region Registration_Get
        /// <summary>
        /// Returns the registration details
        /// </summary>
        /// <returns>DataSet of registration ID, key and days remaining</returns>
        public static DataSet Registration_Get()
        {
            // One row per stored registration. ReG_ID is an int column and DaysRemaining is a
            // string column, matching the string that Registration_Put and Registration_Set_Days
            // store.
            return DatabaseHelper.ToDataSet(RegistrationRepository.GetInstance(null).Registrations()
                                        .AsEnumerable()
                                        .Select(reg => new Dictionary<string, object>
                                        {{"ReG_ID", reg.ID},
                                         {"ActivationKey", reg.Key},
                                         {"DaysRemaining", reg.DaysRemaining}}).ToList(),
                                        new Dictionary<string, Type>
                                        {
                                            {"ReG_ID", typeof(int)},
                                            {"ActivationKey", typeof(String)},
                                            {"DaysRemaining", typeof(String)}
                                        });
        }
        #endregion
        /// <summary>
        /// Inserts or updates the registration: it reuses the first stored one, or builds a new one
        /// when the store is empty.
        /// </summary>
        public static int Registration_Put(string key, string days)
        {
            var registration = _GetRegistration();
            if (registration == null)
                registration = new Registration();

            registration.Key = key;
            registration.DaysRemaining = days;

            // An ID above zero is taken to mean the record is already stored, so it is updated;
            // otherwise the object is inserted.
            if (registration.ID > 0)
            {
                RegistrationRepository.GetInstance(null).UpdateRegistration(registration);
            }
            else
            {
                RegistrationRepository.GetInstance(null).InsertRegistration(registration);
            }
            // Returns the ID as it stands after the repository call, so what an insert returns
            // depends on whether InsertRegistration fills the ID in.
            return registration.ID;
        }

        /// <summary>
        /// Sets the days.
        /// </summary>
        /// <param name="days">The days.</param>
        /// <returns></returns>
        #region Registration_Set_Days(intDays, intID)
        public static int Registration_Set_Days(string days)
        {
            // Unlike Registration_Put, this method never creates a registration.
            var registration = _GetRegistration();
            if (registration != null)
            {
                registration.DaysRemaining = days;
                RegistrationRepository.GetInstance(null).UpdateRegistration(registration);
                // Returns the ID of the registration that was updated.
                return registration.ID;
            }

            // 0 means no registration exists yet.
            return 0;
        }
        #endregion

        #endregion

        /// <summary>
        /// Every getter goes through _GetSetting, so reading any setting from an empty store first
        /// inserts the default record.
        /// </summary>
        public static string Settings_Get_Color()
        {
            return _GetSetting().OverlayColour;
        }
        /// <summary>
        /// An int flag whose default is 1.
        /// </summary>
        public static int Settings_Get_EnableReference()
        {
            return _GetSetting().EnableReference;
        }

        /// <summary>
        /// Returns the stored string, which by default is a JSON array of reference formats.
        /// </summary>
        public static string Settings_Get_Reference()
        {
            return _GetSetting().ReferenceFormat;
        }

        /// <summary>
        /// An int value whose default is 1.
        /// </summary>
        public static int Settings_Get_Warning()
        {
            return _GetSetting().Warning;
        }

        /// <summary>
        /// Sets the color.
        /// </summary>
        /// <param name="colour">Color.</param>
        public static void Settings_Set_Color(string colour)
        {
            // Read, modify and write on the single settings record. If none exists, _GetSetting
            // inserts the defaults first, and this call then updates that same record.
            var setting = _GetSetting();
            setting.OverlayColour = colour;
            SettingRepository.GetInstance(null).UpdateSetting(setting);
        }

        /// <summary>
        /// Same read-modify-write as Settings_Set_Color, applied to EnableReference.
        /// </summary>
        public static void Settings_Set_EnableReference(int enable)
        {
            var setting = _GetSetting();
            setting.EnableReference = enable;
            SettingRepository.GetInstance(null).UpdateSetting(setting);
        }

        /// <summary>
        /// The format string is stored as given; nothing here checks that it is valid JSON.
        /// </summary>
        public static void Settings_Set_Reference(string format)
        {
            var setting = _GetSetting();
            setting.ReferenceFormat = format;
            SettingRepository.GetInstance(null).UpdateSetting(setting);
        }

        /// <summary>
        /// Same read-modify-write, applied to Warning.
        /// </summary>
        public static void Settings_Set_Warning(int warning)
        {
            var setting = _GetSetting();
            setting.Warning = warning;
            SettingRepository.GetInstance(null).UpdateSetting(setting);
        }

        /// <summary>
        /// Converts a list of Dictionaries into a DataSet holding one DataTable, with specified columns and their types.
        /// </summary>
        /// <param name="list">The list.</param>
        /// <param name="columns">The columns.</param>
        /// <returns>DataSet</returns>
        public static DataSet ToDataSet(List<Dictionary<string, object>> list, Dictionary<string, Type> columns)
        {
            // The table is created without a name; callers read it as the DataSet's only table.
            System.Data.DataTable ret = new System.Data.DataTable();

            // Columns come from the type map alone, so the schema is the same when list is empty.
            // An empty list gives one table with these columns and zero rows.
            foreach (var column in columns)
            {
                ret.Columns.Add(column.Key, column.Value);
            }

            // Rows are added in list order, so any ordering done by the caller's query is kept.
            foreach (var items in list)
            {
                var row = ret.NewRow();

                // Each dictionary key must name a column from the map, because the DataRow indexer
                // throws for an unknown column name. A column with no entry in a dictionary keeps
                // its default value.
                foreach (var item in items)
                {
                    // A null is stored as DBNull.Value, the DataTable marker for a missing field,
                    // so nullable values such as PublishDate fit typed columns.
                    row[item.Key] = (item.Value == null ? DBNull.Value : item.Value);
                }

                // NewRow only creates a detached row with this table's schema; the row becomes
                // part of the table here.
                ret.Rows.Add(row);
            }
            // The single table is wrapped in a new DataSet, which is what every DataSet-returning
            // method in this class hands back.
            DataSet databaseTables = new DataSet() ;
            databaseTables.Tables.Add(ret);
            return databaseTables;
        }

        #region Support Methods

        /// <summary>
        /// Returns the first registration, or null; unlike _GetSetting it creates nothing.
        /// </summary>
        private static Registration _GetRegistration()
        {
            return RegistrationRepository.GetInstance(null).Registrations().FirstOrDefault();
           
        }
        /// <summary>
        /// Returns the first settings record. When the store has none, it builds and inserts
        /// defaults first, so every path through it returns a non-null object.
        /// </summary>
        public static Setting _GetSetting()
        {
            var settings = SettingRepository.GetInstance(null).Settings().FirstOrDefault();

            if (settings == null)
            {
                // The defaults are Warning 1 and EnableReference 1, an overlay colour made from an
                // RGBA with R, G and B set to 1 and A set to 0 and turned into a string by its
                // ToString, and ReferenceFormat as a JSON array with one ReferenceFormats entry
                // marked Default.
                settings = new Setting
                {
                    Warning = 1,
                    OverlayColour = new RGBA
                    {
                        R = 1,
                        B = 1,
                        A = 0,
                        G = 1,
                    }.ToString(),
                    ReferenceFormat = JsonConvert.SerializeObject(new List<ReferenceFormats>(){
                        new ReferenceFormats{ CslName = "apa.csl", Name = "American Psychological Association 7th edition", Default = true }
                    }),
                    EnableReference = 1
                };
                // Inserted so that the next call finds this record instead of building defaults
                // again.
                SettingRepository.GetInstance(null).InsertSetting(settings);
            }
            // The object returned is the one that was inserted, so a setter that calls this on an
            // empty store updates that same instance.
            return settings;
        }
        #endregion
    }
}
