/*
 * Builds one HTML preview page by filling placeholder tokens in template files with category and
 * content data. Render loads the main template, then for each category appends a button chunk and
 * a tab chunk. Each tab carries that category's content items, rendered from a content chunk.
 * Last, the gathered buttons and tabs are put into the main template. TruncateString shortens the
 * category names and link texts shown on the page.
 */
using DalsaLor.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xceed.Words.NET;

namespace Ixvivik.HTMLMerger
{
    public class HTMLMerger
    {
        //Logger object for log4net
        private static readonly log4net.ILog Logger = log4net.LogManager.GetLogger(typeof(HTMLMerger));
        //The extension on the template file
        private const string EXTENSION = ".html";

        /// <summary>
        /// Returns the filled page, or a fixed error paragraph if any step throws, such as a
        /// missing template; the exception is logged, not rethrown. Chunk templates use relative
        /// paths, so they resolve against the process's current directory.
        /// </summary>
        public string Render(string templatePath, Dictionary<Category, List<Content>> model)
        {
            try
            {
                //HTML temp storage
                string fullBody = File.ReadAllText(templatePath + EXTENSION);
                string buttons = "";
                string content = "";
                string tabs = "";

                //Walk through categories & content 
                foreach (Category cat in model.Keys)
                {
                    //Generate Category Butttons 
                    buttons += File.ReadAllText("CSHTML/Button.html");
                    // Replace runs over the whole accumulated string, but earlier buttons hold no
                    // tokens any more, so only the newly appended button gets filled.
                    buttons = buttons.Replace("{{RGB}}", CalroRo.Helpers.RGBA.ParseString(cat.Colour).ToHex());
                    buttons = buttons.Replace("{{CatID}}", cat.newId.ToString());
                    buttons = buttons.Replace("{{CatName}}", TruncateString(cat.Name, 12));
                    buttons = buttons.Replace("{{ContentCount}}", model[cat].Count().ToString());

                    //Generate Content under specific category
                    content = "";
                    // content was just cleared, so this loop gathers only the current category's
                    // items for its tab.
                    foreach (Content current in model[cat])
                    {
                        content += File.ReadAllText("CSHTML/Content.html");
                        content = content.Replace("{{Title}}", current.Title);
                        content = content.Replace("{{contentID}}", current.newId.ToString());
                        content = content.Replace("{{Added}}", current.Added.ToShortDateString());

                        //Converts BASE64 image back to imagedata
                        if (current.Data.StartsWith("image:"))
                        {
                            // The 6-character "image:" prefix is cut off and the rest is embedded
                            // as base64 in a PNG data URI.
                            content = content.Replace("{{Data}}", string.Format("<img src=\"data:image/png;base64, {0}\" width=\"90%\" />", current.Data.Substring(6)));
                        }
                        else
                        {
                            content = content.Replace("{{Data}}", current.Data);
                        }
                        //URL handler
                        if (current.Link != null)
                        {
                            // The full link goes into href, while the visible text is cut to 80
                            // characters.
                            content = content.Replace("{{URL}}", "<a href=\"" + current.Link + "\">" + TruncateString(current.Link, 80) + "</a>");
                        }
                        else
                        {
                            content = content.Replace("{{URL}}", string.Empty);
                        }
                    }

                    //Tabs
                    tabs += File.ReadAllText("CSHTML/Tab.html");
                    // Buttons and tabs come from the same loop, so the nth button and nth tab
                    // share one category's CatID.
                    tabs = tabs.Replace("{{CatID}}", cat.newId.ToString());
                    tabs = tabs.Replace("{{Content}}", content);
                    tabs = tabs.Replace("{{RGB}}", CalroRo.Helpers.RGBA.ParseString(cat.Colour).ToHex());     
                }
                
                //Merges all HTML chunks into the preview file
                fullBody = fullBody.Replace("{{Button}}", buttons);
                fullBody = fullBody.Replace("{{Tab}}", tabs);
                return fullBody;
            }
            catch (Exception ex)
            {
                Logger.Error("Exception occured while producing Preivew HTML", ex);
            }

            return "<p> Error Rendering HTML. see Log </p>";
        }

        /// <summary>
        /// Returns val unchanged if it fits; otherwise keeps length - 2 characters and adds "..",
        /// so the result is exactly length long, e.g. "Programming Notes" with 12 gives
        /// "Programmin..".
        /// </summary>
        public static string TruncateString(string val, int length)
        {
            if (val.Length <= length)
            {
                return val;
            }
            return val.Substring(0, length - 2) + "..";
        }
    }
}
