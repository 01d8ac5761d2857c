/*
 * Tests for DatabaseHelper's bookmark, category and export operations. Each test builds its own
 * project with Project_Add and uses the returned id to key the categories, content and bookmarks
 * it adds. Results are read back through the helper's getters, either as typed rows or as DataSet
 * tables read by column name.
 */
using System.Data;
using System.IO;
using System.Linq;
using CalroRo.Helpers;
using Xunit;

namespace DalsaLor.Tests
{
    public class DatabaseHelperTests : TestApp
    {
        [Fact]
        public void BookmarksAreKeptPerProjectAndRemoved()
        {
            var project = DatabaseHelper.Project_Add("Thesis", "11010", System.Guid.NewGuid().ToString());

            // BookMarks_Add returns 1 when it adds a bookmark. A URL already kept for the same
            // project, matched regardless of case, gives 0.
            Assert.Equal(1, DatabaseHelper.BookMarks_Add("Docs", "http://a.example/x", project));
            Assert.Equal(0, DatabaseHelper.BookMarks_Add("Again", "HTTP://A.EXAMPLE/X", project));
            // A different URL under another project id is still added, even though no project was
            // created for that id.
            Assert.Equal(1, DatabaseHelper.BookMarks_Add("Other", "http://b.example/y", System.Guid.NewGuid().ToString()));

            // Bookmark ids are not returned by BookMarks_Add, so the row is found by its
            // BookMarkName column and its string BookmarkId is read from it.
            DataRow row = DatabaseHelper.BookMarks_Get_All().Tables[0].Rows.Cast<DataRow>().Single(r => (string)r["BookMarkName"] == "Docs");
            var id = (string)row["BookmarkId"];
            Assert.Single(DatabaseHelper.BookMarks_Get_Project(project).ToList());
            Assert.Equal("http://a.example/x", DatabaseHelper.BookMark_get_URL(id));

            DatabaseHelper.BookMark_Remove(id);
            // After removal, looking up the URL gives an empty string, not null.
            Assert.Equal("", DatabaseHelper.BookMark_get_URL(id));
            Assert.Empty(DatabaseHelper.BookMarks_Get_Project(project).ToList());
        }

        [Fact]
        public void SetCategoryRefusesAnotherCategorysNameOrColour()
        {
            var project = DatabaseHelper.Project_Add("Thesis", "11010", System.Guid.NewGuid().ToString());
            DatabaseHelper.Category_Add(project, "Sources", "#FF0000");
            var second = DatabaseHelper.Category_Add(project, "Notes", "#00FF00");

            var nameTaken = DatabaseHelper.Project_Set_Category(project, second, "SOURCES", "#0000FF");
            Assert.True(nameTaken["CatNameUsedStatus"]);
            var colourTaken = DatabaseHelper.Project_Set_Category(project, second, "Quotes", "#ff0000");
            Assert.True(colourTaken["CatColorUsedStatus"]);
            Assert.Equal("Notes", DatabaseHelper.Category_Get_Project(project).Single(c => c.newId == second).Name);

            // A name and colour that no other category uses clear both clash flags, set
            // CatNameChangedStatus, and are stored as given.
            var renamed = DatabaseHelper.Project_Set_Category(project, second, "Quotes", "#0000FF");
            Assert.False(renamed["CatNameUsedStatus"] || renamed["CatColorUsedStatus"]);
            Assert.True(renamed["CatNameChangedStatus"]);
            var stored = DatabaseHelper.Category_Get_Project(project).Single(c => c.newId == second);
            Assert.Equal(("Quotes", "#0000FF"), (stored.Name, stored.Colour));
        }

        [Fact]
        public void ExportJoinsProjectsCategoriesAndContentOfTheChosenCategories()
        {
            var thesis = DatabaseHelper.Project_Add("Thesis", "11010", System.Guid.NewGuid().ToString());
            var essay = DatabaseHelper.Project_Add("Essay", "11010", System.Guid.NewGuid().ToString());
            var sources = DatabaseHelper.Category_Add(thesis, "Sources", "#FF0000");
            var notes = DatabaseHelper.Category_Add(thesis, "Notes", "#00FF00");
            var quotes = DatabaseHelper.Category_Add(essay, "Quotes", "#0000FF");
            DatabaseHelper.Content_Add(sources, "Ada Lovelace", "first", "http://a.example", "A");
            DatabaseHelper.Content_Add(notes, "", "second", "http://b.example", "B");
            DatabaseHelper.Content_Add(quotes, "", "third", "http://c.example", "C");

            // The chosen category ids are passed as one comma-separated string. Notes is not
            // chosen, so its content must not appear, while the categories from two projects are
            // joined to their own project names.
            var rows = DatabaseHelper.Content_Get_Export(sources + ", " + quotes).Tables[0].Rows.Cast<DataRow>().ToList();

            // Sorted, so the order the rows come back in doesn't matter.
            Assert.Equal(new[] { "A|Sources|Thesis", "C|Quotes|Essay" },
                rows.Select(r => $"{r["ContentTitle"]}|{r["CatName"]}|{r["ProjectName"]}").OrderBy(s => s));
        }

        [Fact]
        public void CategoryRemoveDeletesOnlyThatCategory()
        {
            var project = DatabaseHelper.Project_Add("Thesis", "11010", System.Guid.NewGuid().ToString());
            var sources = DatabaseHelper.Category_Add(project, "Sources", "#FF0000");
            var notes = DatabaseHelper.Category_Add(project, "Notes", "#00FF00");

            DatabaseHelper.Category_Remove(sources);

            Assert.Equal(new[] { notes }, DatabaseHelper.Category_Get_Project(project).Select(c => c.newId));
            // Category_Get_Exist gives 0 for the removed category.
            Assert.Equal(0, DatabaseHelper.Category_Get_Exist(project, sources));
        }
    }
}
