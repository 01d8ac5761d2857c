/*
 * Tests the preview web view, the export to Word and the citation text. Seed stores the Thesis
 * project with Quotes and Pages, holding a text with a link, a picture and a book, plus an Essay
 * project with Drafts. It then reloads DataStore, installs the default reference formats and makes
 * Thesis the current project. Paragraphs unzips a written .docx and flattens the paragraphs of
 * word/document.xml into short strings. Expected builds the same strings from the seeded contents,
 * so both export tests compare whole documents line by line.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using AppKit;
using CalroRo.Helpers;
using DalsaLor.Helpers;
using DalsaLor.Models;
using WebKit;
using Xunit;

namespace DalsaLor.Tests;

// Preview and export to Word, behind the licence window: text, an image and a book in project Thesis.
public class PreviewExportTests : TestApp
{
    /// <summary>
    /// A blank 40x30 JPEG encoded as base64 once. It serves as the picture content's data and as
    /// the text searched for in the preview HTML.
    /// </summary>
    static readonly string Jpeg = Convert.ToBase64String(((Func<byte[]>)(() =>
        { using var ms = new MemoryStream(); new Bitmap(40, 30).Save(ms, ImageFormat.Jpeg); return ms.ToArray(); }))());

    static List<Content> Seed()
    {
        var thesis = DatabaseHelper.Project_Add("Thesis", "11010", Guid.NewGuid().ToString());
        string quotes = DatabaseHelper.Category_Add(thesis, "Quotes", "#FF0000"), pages = DatabaseHelper.Category_Add(thesis, "Pages", "#0000FF");
        DatabaseHelper.Category_Add(DatabaseHelper.Project_Add("Essay", "11010", Guid.NewGuid().ToString()), "Drafts", "#00FF00");
        DatabaseHelper.Content_Add(quotes, "Ada Lovelace", "Notes on the engine", "http://a.example/notes", "Sketch of the engine");
        // An empty author and the "image:" prefix on the data make this content a picture.
        DatabaseHelper.Content_Add(pages, "", "image:" + Jpeg, null, "A photo");
        DatabaseHelper.Content_Add(pages, "Mary Shelley", "Chapter one", null, "Frankenstein", "Lackington", new DateTime(1818, 3, 14), "1", "London");
        DataStore.OnStartUp();
        ReferenceHelper.SetFormats(ReferenceHelper.GetDefault());
        ViewController.CurrentProject = DataStore.Projects.Single(p => p.Name == "Thesis");
        // Expected reads c[0], c[1] and c[2] as the quote, the photo and the book, so this
        // flattened order of DataStore's categories matters.
        return DataStore.Categories.SelectMany(c => c.Value).ToList();
    }

    /// <summary>
    /// Returns the on or off state of each checkbox#n with an empty label, in dump order, joined
    /// with spaces.
    /// </summary>
    static string Ticks() => string.Join(" ", Regex.Matches(Cmd("dump"), "checkbox#\\d \"\" (\\w+)").Cast<Match>().Select(m => m.Groups[1].Value));

    // The file's non-empty paragraphs as "<style> <colour> text", a picture as [picture].
    static List<string> Paragraphs(string docx)
    {
        using var zip = new ZipArchive(File.OpenRead(docx));
        // The document must hold exactly one media entry, and it must decode as a JPEG.
        using (var picture = Image.FromStream(zip.Entries.Single(e => e.FullName.Contains("media/")).Open()))
            Assert.Equal(ImageFormat.Jpeg, picture.RawFormat);
        string xml = new StreamReader(zip.GetEntry("word/document.xml").Open()).ReadToEnd();
        // Matches empty `<w:p />` and full paragraphs lazily. The style and colour values are
        // pulled to the front as "$1$2 " (only one group is set per match), drawings become
        // [picture] and all other tags are dropped. For example, a Heading1 paragraph coloured
        // FF0000 with the text Quotes becomes "Heading1 FF0000 Quotes". Blank results are removed.
        return Regex.Matches(xml, "<w:p />|<w:p[ >].*?</w:p>").Cast<Match>()
            .Select(m => Regex.Replace(Regex.Replace(m.Value, "<w:pStyle w:val=\"(\\w+)\" />|<w:color w:val=\"(\\w+)\" />", "$1$2 "),
                "<w:drawing[^>]*>|<[^>]+>", t => t.Value.StartsWith("<w:drawing") ? "[picture]" : "").Trim())
            .Where(t => t != "").ToList();
    }

    /// <summary>
    /// Title, a contents field, and then each category heading in its colour with its contents'
    /// headings, dates, links and bodies, ending with a References section. The undated web page's
    /// citation includes its Added date as the retrieval date, formatted invariantly.
    /// </summary>
    static string[] Expected(List<Content> c) => new[] { "Title Thesis", "TOCHeading Contents",
        "TOC \\o \"1-3\" \\h \\z \\u Update this field to show the table of contents.",
        "Heading1 FF0000 Quotes", "Heading2 Sketch of the engine", "Date: " + c[0].Added, "0000FF http://a.example/notes", "Notes on the engine",
        "Heading1 0000FF Pages", "Heading2 A photo", "Date: " + c[1].Added, "[picture]",
        "Heading2 Frankenstein", "Date: " + c[2].Added, "Chapter one", "Heading1 References",
        FormattableString.Invariant($"Lovelace, A. (n.d.). Sketch of the engine. Retrieved {c[0].Added:MMMM d, yyyy}, from http://a.example/notes"),
        "A photo. (n.d.).", "Shelley, M. (1818, March 14). Frankenstein. Lackington." };

    [Fact]
    public void PreviewRendersTheCurrentProjectAndAConfirmedDeleteLeavesDatabaseAndPage()
    {
        var content = Seed();
        // The delete request posted through the page's jsToOc message handler, as the page's
        // Delete button would send it.
        string delete = "post jsToOc DELETE:" + content[2].newId;
        try
        {
            var web = Open<PreviewViewController>("PreviewViewController").View.Subviews.OfType<WKWebView>().Single();
            // Only Thesis's two categories get tabs; Essay's Drafts must not appear.
            Assert.Equal(2, Regex.Matches(web.Html, "class=\"tab\"").Count);
            Assert.DoesNotContain("Drafts", web.Html);
            foreach (var part in new[] { ">Quotes (1)</button>", ">Pages (2)</button>", "<h3>Sketch of the engine</h3>", "<img src=\"data:image/png;base64, " + Jpeg,
                $"deleteContent('{content[2].newId}')\">Delete</button>\n  <h3>Frankenstein</h3>" })
                Assert.Contains(part, web.Html);

            // "answer 2" picks the second button of the next alert, so this delete is declined and
            // Frankenstein stays. The repeated delete below, with no answer set, removes it.
            Cmd("answer 2");
            Assert.Equal("alert: Are you sure want to delete this content?\r\nFrankenstein |", Cmd(delete));
            Assert.Contains("<h3>Frankenstein</h3>", web.Html);

            Cmd(delete);
            Assert.DoesNotContain("Frankenstein", web.Html);
            Assert.Contains(">Pages (1)</button>", web.Html);
            // The delete reaches DataStore, the database and the regenerated page, whose Pages
            // count drops to 1.
            Assert.Equal(2, DataStore.Categories.SelectMany(c => c.Value).Count());
            Assert.Equal(new[] { "A photo", "Sketch of the engine" }, DBContext.GetInstance().Content.ToList().Select(c => c.Title).OrderBy(t => t));
        }
        finally { CloseAll(); }
    }

    [Fact]
    public void PreviewWithoutACurrentProjectSaysSoAndCloses()
    {
        DataStore.OnStartUp();
        ViewController.CurrentProject = null;
        // Capture collects what is printed while the window opens; with no current project it
        // alerts and closes, leaving no window open.
        Assert.StartsWith("alert: No Projects to Preview", Capture(() => Open<PreviewViewController>("PreviewViewController")));
        Assert.Empty(NSApplication.OpenWindows);
    }

    [Fact]
    public void ExportWindowWritesTheTickedProjectToWordWithCitations()
    {
        var content = Seed();
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".docx");
        try
        {
            Open<ExportProject>("ExportProject");
            // Ticking the Thesis checkbox also ticks its two categories, while Essay and Drafts
            // stay off.
            Cmd("check checkbox#1 on");
            Assert.Equal("on on on off off", Ticks()); // Thesis, Quotes, Pages, Essay, Drafts
            // Sets the path that the save panel will return.
            Cmd("panel " + path);
            Assert.Contains("alert: saving document to: " + path, Cmd("click Export"));
            Assert.Equal(Expected(content), Paragraphs(path));
        }
        finally { CloseAll(); File.Delete(path); }
    }

    [Fact]
    public void ExportWindowAlertsForNoProjectsNothingTickedAndAStyleWithoutCsl()
    {
        try
        {
            DataStore.OnStartUp();
            Assert.StartsWith("alert: No Projects to Export", Capture(() => Open<ExportProject>("ExportProject")));
            Assert.Empty(NSApplication.OpenWindows);

            Seed();
            Open<ExportProject>("ExportProject");
            // With nothing ticked, Export alerts. After Select All, a default format without a
            // CslName makes Export refuse with an alert.
            Assert.Equal("alert: No Categrories to export |", Cmd("click Export"));
            Cmd("click \"Select All\"");
            Assert.Equal("on on on on on", Ticks());
            ReferenceHelper.SetFormats(new List<ReferenceFormats> { new ReferenceFormats { Name = "Mine", Default = true } });
            Assert.Equal("alert: Invalid referent style, please choose a new style from the Settings window |", Cmd("click Export"));
        }
        finally { CloseAll(); }
    }

    [Fact]
    public void MenuExportWritesTheCurrentProject()
    {
        var content = Seed();
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".docx");
        Cmd("panel " + path);
        // The menu item exports the current project without the export window and produces the
        // same document.
        Assert.Contains("alert: saving document to: " + path, Cmd("menu \"Export Current Project to Word\""));
        Assert.Equal(Expected(content), Paragraphs(path));
        File.Delete(path);
    }

    /// <summary>
    /// Builds a content with fixed fields and cites it with the first default reference format.
    /// </summary>
    static string Cite(string type, string author, DateTime? published, string link = "http://b.example/f") =>
        new BibserverCitationService().CreateCitation(new Content { ContentType = type, Title = "Frankenstein", Author = author, Publisher = "Lackington",
            Edition = "2", PublishDate = published, Link = link, Added = new DateTime(2024, 5, 16) }, ReferenceHelper.GetDefault()[0]);

    [Fact]
    public void CitationTypeFollowsTheContentType()
    {
        string Of(string type) => Cite(type, "Mary Shelley", new DateTime(1818, 3, 14));
        // A null type and "Web Page" give the same text. "Book" keeps only the year and adds "(2nd
        // ed.)", and "Journal" leaves out the publisher.
        Assert.Equal("Shelley, M. (1818, March 14). Frankenstein. Lackington. http://b.example/f", Of(null));
        Assert.Equal(Of(null), Of("Web Page"));
        Assert.Equal("Shelley, M. (1818). Frankenstein (2nd ed.). Lackington. http://b.example/f", Of("Book"));
        Assert.Equal("Shelley, M. (1818). Frankenstein. http://b.example/f", Of("Journal"));
    }

    [Fact]
    public void CitationAuthorSplitsAtTheFirstSpaceAndAnUndatedPageShowsWhenItWasRead()
    {
        // The author splits at the first space: "Mary" gives the initial and the rest becomes the
        // family name. An undated content with a link gets its Added date as "Retrieved". Without
        // a link there is no Retrieved part, and a blank author puts the publisher first.
        Assert.Equal("Wollstonecraft Shelley, M. (n.d.). Frankenstein. Lackington. Retrieved May 16, 2024, from http://b.example/f",
            Cite(null, "Mary Wollstonecraft Shelley", null));
        Assert.Equal("Plato. (n.d.). Frankenstein. Lackington.", Cite(null, "Plato", null, null));
        Assert.Equal("Lackington. (n.d.). Frankenstein.", Cite(null, " ", null, null));
    }

    [Fact]
    public void PreviewShowsImagesInlineAndShortensLongLinks()
    {
        string link = "http://c.example/" + new string('x', 90);
        var model = new Dictionary<Category, List<Content>> { [new Category { Name = "Illustrations", Colour = "#00FF00" }] =
            new List<Content> { new Content { Title = "Plate", Data = "image:AAAA" }, new Content { Title = "Page", Data = "text", Link = link } } };
        string html = new Ixvivik.HTMLMerger.HTMLMerger().Render("CSHTML//Preview", model);
        // Category names are cut to 10 characters plus "..", so "Illustrations" becomes
        // "Illustrati..". Picture data is shown inline, the 90-character link shows only 78
        // characters plus "..", and only the text content gets a link.
        Assert.Contains(">Illustrati.. (2)</button>", html);
        Assert.Contains("<div class=\"data\"><img src=\"data:image/png;base64, AAAA\" width=\"90%\" /></div>", html);
        Assert.Contains($"<a href=\"{link}\">{link.Substring(0, 78)}..</a>", html);
        Assert.Single(Regex.Matches(html, "<a href"));
        // Render takes the template path without its extension and reads the file with ".html"
        // added, so the temp file's name plus ".html" is written and the bare name is passed.
        string template = Path.GetTempFileName();
        File.WriteAllText(template + ".html", "<main>{{Button}}</main>");
        Assert.StartsWith("<main><button", new Ixvivik.HTMLMerger.HTMLMerger().Render(template, model));
    }

    [Fact]
    public void WordTextKeepsPrintableAsciiOnly() =>
        Assert.Equal("Caf nave  ok~", new MacWordExport().RemoveSpecialCharacters("Café “naïve” – ok\t\n~"));
}
