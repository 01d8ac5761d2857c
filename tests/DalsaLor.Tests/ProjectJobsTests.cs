/*
 * Tests creating, editing and deleting projects and categories, and capturing from the front
 * browser through a category button on the main window. Cmd drives each window. Cats checks that
 * the database and DataStore agree on a project's categories, and Seed stores two projects with
 * known categories and contents. xUnit builds a new instance for each test and disposes it
 * afterwards, so Dispose closes every window between tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using AppKit;
using static CalroRo.Helpers.DatabaseHelper;
using DalsaLor.Models;
using Xunit;

namespace DalsaLor.Tests
{
    // Projects, categories and capture, behind the licence window, driven by the stand-in's commands.
    public class ProjectJobsTests : TestApp, IDisposable
    {
        static DBContext Db => DBContext.GetInstance();

        // A project's categories and colours, alike in the database and DataStore.
        static string Cats(string project)
        {
            // Single() requires exactly one project with that name.
            var id = Db.Projects.ToList().Single(p => p.Name == project).newId;
            // Gives each category as name plus colour, sorted by name and joined with spaces, for
            // example "Quotes#0000FF Sources#FF8000".
            string Of(IEnumerable<Category> all) => string.Join(" ", all.Where(c => c.ProjectID == id).OrderBy(c => c.Name).Select(c => c.Name + c.Colour));
            Assert.Equal(Of(Db.Categories.ToList()), Of(DataStore.Categories.Keys));
            return Of(DataStore.Categories.Keys);
        }

        // Thesis: Sources and references (red, 2 items), Notes (A:R:G:B); Essay: Quotes (blue).
        static string Seed()
        {
            var thesis = Project("Thesis");
            var sources = Category_Add(thesis, "Sources and references", "#FF0000");
            // Stores two contents, A and B, in the Sources and references category.
            foreach (var t in new[] { "A", "B" }) Content_Add(sources, "", t, "http://a.example/" + t, t);
            Category_Add(Project("Essay"), "Quotes", "#0000FF");
            // The returned Notes id lets the capture test find the captured content.
            return Category_Add(thesis, "Notes", "0.5:0:1:0");
        }

        static string Project(string name) => Project_Add(name, "11010", Guid.NewGuid().ToString());

        /// <summary>
        /// Reloads DataStore first so the window sees rows stored directly in the database.
        /// </summary>
        static void Open(string id)
        {
            DataStore.OnStartUp();
            Open<NSViewController>(id);
        }

        public void Dispose() => CloseAll();

        [Fact]
        public void NewProjectStoresColouredCategoriesShownOnTheMainWindow()
        {
            MainWindow();
            // Adds three categories, then remove#2 deletes Notes after the confirmation alert, and
            // OK saves only Sources and Quotes.
            Assert.Contains("window opened: CreateCategoryViewController (modal)", Cmd("click \"New Project\"\ntype FldProjectName Thesis"));
            foreach (var (name, colour) in new[] { ("Sources", "#FF8000"), ("Notes", "#00FF00"), ("Quotes", "#0000FF") })
                Cmd($"type FldCategoryName {name}\ncolour clrColourBox {colour}\nclick \"Add Category\"");
            Assert.Equal("alert: Are you sure want to delete Notes |\nwindow closed: CreateCategoryViewController", Cmd("click remove#2\nclick OK"));

            Assert.Equal("Quotes#0000FF Sources#FF8000", Cats("Thesis"));
            var dump = Cmd("dump");
            Assert.Contains("cmbProjects = \"Thesis\" items [Thesis] selected 0", dump);
            // The main window shows a box filled with each category's colour, with FF alpha added,
            // and a button with its content count.
            Assert.EndsWith("box box#1 fill #FF8000FF\n  button \"Sources (0)\"\n  box box#2 fill #0000FFFF\n  button \"Quotes (0)\"", dump);
        }

        [Fact]
        public void NewProjectRefusesEmptyTakenRepeatedOrTooMany()
        {
            Project("Thesis");
            // With a limit of 2: the second Sources is refused as a duplicate, Notes is accepted,
            // and Quotes exceeds the limit. The name Thesis is taken, so OK refuses, and nothing
            // new is stored.
            DataStore.MaxCategories = 2;
            Open("CreateCategoryViewController");
            Assert.Equal("alert: Project Name is Empty |\nalert: Category Name is empty |", Cmd("click OK\nclick \"Add Category\""));
            Assert.Equal("alert: category aleardy exists |\nalert: Max Categories reached |", Cmd(string.Join("\n",
                new[] { "Sources", "Sources", "Notes", "Quotes" }.Select(n => $"type FldCategoryName {n}\nclick \"Add Category\""))));
            Assert.Contains("button remove#2\n  button Cancel", Cmd("dump"));
            Assert.Equal("alert: Project Already Exists |", Cmd("type FldProjectName Thesis\nclick OK"));
            Assert.Equal((1, 0), (Db.Projects.Count(), Db.Categories.Count()));
        }

        [Fact]
        public void ListsCreateTheProjectWithTheCategoriesLeft()
        {
            Category_Add(Project("Essay"), "Notes", "#00FF00");
            DataStore.OnStartUp();
            var lists = Open<CreateProjectViewController>("CreateProjectViewController");
            Assert.Equal("alert: Project Name is empty |", Cmd("click Create"));
            // typed, not chosen: a category named as one stored leaves only the list
            Assert.Equal("", Cmd("type cmbProject Thesis\ntype cmbCategory Notes\nclick \"Add Category\"\nchoose cmbCategory Notes\nclick \"Remove Category\""));
            // Adding and removing a typed category in the lists touches only the lists; Essay's
            // stored Notes is unchanged.
            Assert.Equal("Notes#00FF00", Cats("Essay"));

            // the labels are the chosen project's categories, none left from another
            Assert.Contains("textField Notes", Cmd("choose cmbProject Essay\ndump"));
            Assert.DoesNotContain("textField Notes", Cmd("type cmbProject Thesis\nclick \"Add Project\"\ndump"));
            Assert.DoesNotContain("textField Notes", Cmd("choose cmbProject Essay\nchoose cmbProject Thesis\ndump"));
            foreach (var name in new[] { "Sources", "Notes", "Quotes" }) Cmd($"type cmbCategory {name}\nclick \"Add Category\"");
            Assert.Equal("", Cmd("choose cmbCategory Notes\nclick \"Remove Category\"\ntype cmbCategory Extra\nclick \"Add Category\""));
            // The labels in the box follow the list after the removal, and their three distinct Y
            // positions show that they are stacked, not drawn over one another.
            var labels = lists.View.Subviews.OfType<NSBox>().Single().Subviews.Cast<NSTextField>().ToList();
            Assert.Equal(new[] { "Sources", "Quotes", "Extra" }, labels.Select(l => l.StringValue));
            Assert.Equal(3, labels.Select(l => l.Frame.Y).Distinct().Count());
            Cmd("click Create");
            // Categories created from the lists get the colour #555555.
            Assert.Equal("Extra#555555 Quotes#555555 Sources#555555", Cats("Thesis"));
            Assert.Equal("Notes#00FF00", Cats("Essay"));

            Open("CreateProjectViewController");
            // Choosing an existing project and removing its category deletes that category from
            // the database at once.
            Assert.Equal("", Cmd("choose cmbProject Essay\nchoose cmbCategory Notes\nclick \"Remove Category\""));
            Assert.Equal("", Cats("Essay"));
        }

        [Fact]
        public void ManageEditsOrDeletesTheProject()
        {
            Seed();
            MainWindow();
            Assert.Contains("window opened: ManageProjectView (modal)", Cmd("choose cmbProjects Thesis\nclick Manage"));
            // Renames the project, renames and recolours the first category, adds Quotes and
            // removes Notes before OK saves all of it.
            Cmd("type TxtProjectName Thesis 2\ntype textField#1 Primary sources\ncolour colorWell#1 #00FFFF");
            Cmd("type TextCategoryName Quotes\ncolour clrCatColour #0000FF\nclick \"Add Category\"");
            Assert.Equal("alert: Are you sure want to delete Notes |\nwindow closed: ManageProjectView", Cmd("click remove#2\nclick OK"));

            Assert.Equal("Primary sources#00FFFF Quotes#0000FF", Cats("Thesis 2"));
            var dump = Cmd("dump");
            Assert.Contains("cmbProjects = \"Thesis 2\" items [Thesis 2, Essay] selected 0", dump);
            // "Primary sources" shows as "Primary so..", and its count stays 2 because the
            // contents follow the renamed category.
            Assert.EndsWith("box#1 fill #00FFFFFF\n  button \"Primary so.. (2)\"\n  box box#2 fill #0000FFFF\n  button \"Quotes (0)\"", dump);

            // "answer 2" declines the first delete. The second delete removes the project with its
            // categories, and the last remaining project cannot be deleted.
            Assert.EndsWith("alert: Are you sure want to delete Thesis 2 |", Cmd("click Manage\nanswer 2\nclick \"Delete Project\""));
            Assert.Equal(2, Db.Projects.Count());
            Cmd("click \"Delete Project\"");
            Assert.Equal(("Essay", "Quotes", 1), (Db.Projects.ToList().Single().Name, Db.Categories.ToList().Single().Name, DataStore.Categories.Count));
            Assert.EndsWith("alert: Can't delete last project |", Cmd("click Manage\nclick \"Delete Project\""));
            Assert.Equal(1, Db.Projects.Count());
        }

        [Fact]
        public void TheComboSwitchesToThatProjectsColouredButtons()
        {
            Seed();
            MainWindow();
            var dump = Cmd("dump");
            // The combo starts on Essay, at index 1, and shows only Quotes.
            Assert.Contains("cmbProjects = \"Essay\" items [Thesis, Essay] selected 1", dump);
            Assert.EndsWith("box box fill #0000FFFF\n  button \"Quotes (0)\"", dump);
            // Notes' colour 0.5:0:1:0 is shown as #00FF0080, where alpha 0.5 becomes 0x80.
            Assert.EndsWith("box box#1 fill #FF0000FF\n  button \"Sources an.. (2)\"\n  box box#2 fill #00FF0080\n  button \"Notes (0)\"",
                Cmd("choose cmbProjects Thesis\ndump"));
        }

        [Fact]
        public void ACategoryButtonCapturesTheFrontBrowser()
        {
            var notes = Seed();
            MainWindow();
            CaptureRulesTests.FrontWindow("Safari", "Sea - Journal", "https://j.example/sea", "Sea rose.");
            // Capture stores the window's title, link and selected text under Notes, and the
            // button's count becomes 1.
            Assert.Equal("alert: Success! | Capture was successful", Cmd("choose cmbProjects Thesis\nclick Notes"));
            var content = Db.Content.ToList().Single(c => c.CategoryID == notes);
            Assert.Equal(("Sea - Journal", "https://j.example/sea", "Sea rose."), (content.Title.Trim(), content.Link, content.Data));
            Assert.Contains("button \"Notes (1)\"", Cmd("dump"));

            // When reading the front window fails, capture alerts an error and stores nothing: the
            // 3 rows are A, B and the earlier capture.
            CaptureRulesTests.FrontWindow(null, null, fail: "Not authorized");
            Assert.Equal("alert: Error! | Error occured during capture", Cmd("click Notes"));
            Assert.Equal(3, Db.Content.Count());
        }
    }
}
