/*
 * Builds a .docx report of a project's collected content from a template and saves it to a path
 * the user picks in a native macOS save panel. CreateWordDoc writes a title, a table of contents,
 * and a colored heading per category with its entries. It then adds a References section with
 * citations for the same entries in the same order, and only after that asks for the save path.
 * RemoveSpecialCharacters filters entry text to printable ASCII before it is written, and
 * LineBreak adds empty paragraphs as spacing. Cancelling returns null and writes nothing, and
 * exceptions are logged and reported in a critical alert.
 */
using log4net;
using DalsaLor.Models;
using CalroRo.Helpers.Word;
using System;
using System.Collections.Generic;
using AppKit;
using System.Text;

namespace CalroRo.Helpers
{
    public class MacWordExport : IWordExport
    {
        private static string FILE_PATH = "template.docx";
        private static readonly ILog Logger = LogManager.GetLogger(typeof(MacWordExport));

        /// <summary>
        /// Returns the chosen file path, or an empty string on cancel. A RunModal result of 1 is
        /// taken as confirmation. The panel floats above other windows, allows only the docx type
        /// and pre-fills the project name.
        /// </summary>
        private string GetSaveURI(string projectName)
        {
            Logger.Debug("Starting native save Panel");
            NSSavePanel savePanel = new NSSavePanel();
            savePanel.AllowedFileTypes = new string[] { "docx" };
            savePanel.NameFieldStringValue = projectName;
            savePanel.Level = NSWindowLevel.Floating;
            var result = savePanel.RunModal();
            if (result == 1)
            {
                Logger.Debug("user clicked Accept");
                // A second modal alert shows the path before control returns and the file is
                // saved.
                NSAlert alert = new NSAlert() { AlertStyle = NSAlertStyle.Informational, MessageText = "saving document to: " + savePanel.Url.Path };
                alert.RunModal();
                return savePanel.Url.Path;
            }
            else
            {
                Logger.Debug("user clicked Cancel");
                return "";
            }
        }

        /// <summary>
        /// The whole document is built in memory before the save panel appears. If building fails,
        /// the error alert is shown and the user is never asked for a path.
        /// </summary>
        public string CreateWordDoc(string projectName, Dictionary<Category, List<Content>> references, ReferenceFormats format)
        {
            try
            {

                Logger.Debug("starting word doc creator: for: " + projectName);

                DocxWord doc = new DocxWord();
                BibserverCitationService csService = new BibserverCitationService();

                doc.EnablePageNumbers(true);

                Logger.Debug("opening template: " + FILE_PATH);
                doc.OpenFile(FILE_PATH);
                doc.ClearHeader();

                //add title
                doc.AddParagrapth(projectName, "Title");
                doc.AddPageBreak();

                //add table of contents
                doc.AddTableOfContents();
                doc.AddPageBreak();
                doc.AddFooter("");

                // The dictionary's enumeration order decides the section order here and the
                // citation order in References below. Each category's Colour string is parsed into
                // the heading color.
                foreach (var keyPair in references)
                {
                    //add the sub section Title.
                    doc.AddParagrapth(keyPair.Key.Name, "Heading1", RGBA.ParseString(keyPair.Key.Colour).ToCLIColor());
                    foreach (Content content in keyPair.Value)
                    {
                        Logger.Debug("Adding entry to word document for: " + content.Title);

                        doc.AddParagrapth(content.Title.Trim(), "Heading2");
                        LineBreak(doc);
                        doc.AddParagrapth("Date: " + content.Added.ToString());
                        doc.AddParagrapth(new FormattedText(content.Link) { underline = true, colour = "Blue" });
                        LineBreak(doc);
                        // Entries whose Data starts with "image:" carry base64 image data after
                        // the 6-character prefix, so "image:ABC" passes "ABC" to the decoder.
                        if (content.Data.StartsWith("image:"))
                        {
                            doc.AddImage(ImageHelper.Base64ToImageData(content.Data.Substring(6)));
                        }
                        else
                        {
                            //mac word doesn't support putting special characters in the doc
                            doc.AddParagrapth(RemoveSpecialCharacters(content.Data));
                        }
                        LineBreak(doc);
                        LineBreak(doc);
                    }
                }

                //add all the references
                doc.AddParagrapth("References", "Heading1");
                // Every entry from every category gets a citation in the requested
                // ReferenceFormats, followed by two empty paragraphs.
                foreach (List<Content> value in references.Values)
                {
                    foreach (Content reference in value)
                    {
                        doc.AddParagrapth(csService.CreateCitation(reference, format));
                        LineBreak(doc);
                        LineBreak(doc);
                    }
                }

                var uri = GetSaveURI(projectName);

                // An empty path means the user cancelled, so control falls through to the null
                // return.
                if (!string.IsNullOrEmpty(uri))
                {
                    Logger.Debug("Saving doc to: " + uri);
                    doc.SaveFile(uri);
                    return uri;
                }
            }
            catch (Exception e)
            {
                Logger.Error($"CreateWordDoc() Error: {e.Message}", e);
                NSAlert alert = new NSAlert() { AlertStyle = NSAlertStyle.Critical, MessageText = "Error exporting project. Check log file for more details" };
                alert.RunModal();
            }
            // Reached both on cancel and after any exception.
            return null;
        }

        /// <summary>
        /// Keeps only characters from space to tilde, which is printable ASCII. Tabs, newlines and
        /// all non-ASCII characters are dropped, so "café\nbar" becomes "cafbar".
        /// </summary>
        public string RemoveSpecialCharacters(string str)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in str)
            {
                if (c == ' ')
                {
                    sb.Append(c);
                }
                else if (c >= ' ' && c <= '~')
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Spacing is made with empty paragraphs rather than break elements.
        /// </summary>
        private void LineBreak(DocxWord doc)
        {
            doc.AddParagrapth("");
        }
    }
}
