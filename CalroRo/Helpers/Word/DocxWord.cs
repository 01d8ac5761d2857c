/*
 * Builds a .docx file through the Xceed DocX library behind the IDoc contract. The DocX instance
 * in the doc field is the shared state: CreateDocument or OpenFile sets it, the Add methods write
 * into it, SaveFile writes it to disk and CloseFile disposes and clears it. CreateDocument starts
 * each new document with a table of contents and footers, which AddFooter and SaveFile then fill.
 * Images are scaled to fit 450 by 800 and re-encoded as JPEG before they are inserted.
 */
using Foundation;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Xceed.Document.NET;
using Xceed.Words.NET;

namespace CalroRo.Helpers.Word
{
    // https://github.com/xceedsoftware/DocX/blob/main/Examples/DocX_Cookbook.cs

    public class DocxWord : IDoc
    {
        /// <summary>
        /// The document being built; null means none is open, which IsDocOpen checks.
        /// </summary>
        DocX doc;
        /// <summary>
        /// Set through EnablePageNumbers and read by SaveFile, which appends page-number fields to
        /// the footers while it is true.
        /// </summary>
        private bool PageNumbers;
        public void AddFooter(FormattedText text)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Writes the text into each footer variant that exists: first, even and odd pages. If the
        /// document has no footers yet, it creates them and calls itself again so the text lands in
        /// the new ones. Nothing happens when no document is open.
        /// </summary>
        public void AddFooter(string text)
        {
            if (IsDocOpen())
            {
                if (doc.Footers != null)
                {
                    Footers footers = doc.Footers;
                    if (footers.First != null)
                    {
                        doc.Footers.First.InsertParagraph(text);
                    }
                    if (footers.Even != null)
                    {
                        doc.Footers.Even.InsertParagraph(text);
                    }
                    if (footers.Odd != null)
                    {
                        doc.Footers.Odd.InsertParagraph(text);
                    }
                }
                else
                {
                    doc.AddFooters();
                    AddFooter(text);
                }
            }
        }

        /// <summary>
        /// Underline always becomes a black single line, and a colour is resolved from its name
        /// through Color.FromName. A font size of zero or less leaves the default size in place.
        /// </summary>
        Formatting CreateFormatting(FormattedText lineData)
        {
            Formatting formatting = new Formatting();
            formatting.Bold = lineData.bold;
            formatting.Italic = lineData.itallic;

            if (lineData.underline)
            {
                formatting.UnderlineColor = System.Drawing.Color.Black;
                formatting.UnderlineStyle = UnderlineStyle.singleLine;
            }

            if (!string.IsNullOrEmpty(lineData.colour))
            {
                formatting.FontColor = System.Drawing.Color.FromName(lineData.colour);
            }

            if (lineData.fontSize > 0)
            {
                formatting.Size = lineData.fontSize;
            }

            return formatting;
        }

        /// <summary>
        /// The false argument inserts the paragraph without tracking it as a change, with
        /// formatting from CreateFormatting.
        /// </summary>
        public void AddParagrapth(FormattedText lineData)
        {
            Formatting f = CreateFormatting(lineData);
            doc.InsertParagraph(lineData.text, false, f);
        }

        public void AddParagrapth(List<FormattedText> lineData)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Adds one paragraph per array element, in order; an empty array adds nothing.
        /// </summary>
        public void AddParagrapth(string[] text)
        {
            foreach (string paragraph in text)
            {
                doc.InsertParagraph(paragraph);
            }
        }

        public void AddParagrapth(string text)
        {
            if (IsDocOpen())
            {
                doc.InsertParagraph(text);
            }
        }

        public void AddParagrapth(string[] text, string style)
        {
            throw new NotSupportedException();
        }

        public void AddParagrapth(string[] text, char breakChar)
        {
            throw new NotSupportedException();
        }

        public void AddParagrapth(string text, string style)
        {
            var p = doc.InsertParagraph(text);
            p.StyleName = style;
        }

        /// <summary>
        /// Inserts and styles the paragraph the same way as the two-argument overload, then colours
        /// its whole text.
        /// </summary>
        public void AddParagrapth(string text, string style, System.Drawing.Color color)
        {
            var p = doc.InsertParagraph(text);
            p.StyleName = style;
            p.Color(color);
        }

        /// <summary>
        /// Keeps the aspect ratio by using the smaller of the two axis ratios. For a 900 by 600
        /// image in a 450 by 800 box, ratioX is 0.5 and ratioY about 1.33, so the result is 450 by
        /// 300. Smaller images are enlarged: 300 by 200 gives ratio 1.5 and also 450 by 300. The
        /// caller owns the returned bitmap and disposes it.
        /// </summary>
        public static System.Drawing.Image ScaleImage(System.Drawing.Image image, int maxWidth, int maxHeight)
        {
            var ratioX = (double)maxWidth / image.Width;
            var ratioY = (double)maxHeight / image.Height;
            var ratio = Math.Min(ratioX, ratioY);

            var newWidth = (int)(image.Width * ratio);
            var newHeight = (int)(image.Height * ratio);

            var newImage = new Bitmap(newWidth, newHeight);

            using (var g = Graphics.FromImage(newImage))
            {
                g.DrawImage(image, 0, 0, newWidth, newHeight);
            }

            return newImage;
        }

        /// <summary>
        /// Decodes the bytes, fits them to 450 by 800, re-encodes as JPEG in memory and places the
        /// picture in its own empty paragraph.
        /// </summary>
        public void AddImage(NSData image)
        {
            using MemoryStream ms = new MemoryStream();
            using Stream s = image.AsStream();
            using System.Drawing.Image original = System.Drawing.Image.FromStream(s);
            using System.Drawing.Image i = ScaleImage(original, 450, 800);
            i.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
            // Save leaves the stream position at its end; rewinding lets DocX read the JPEG from
            // the first byte.
            ms.Seek(0, SeekOrigin.Begin);
            Xceed.Document.NET.Image im = doc.AddImage(ms, "image/jpeg");
            Picture p = im.CreatePicture();
            doc.InsertParagraph("").InsertPicture(p);
        }

        public void CloseFile()
        {
            // Clearing the field makes IsDocOpen return false, so a later OpenFile does not
            // dispose this document twice.
            doc.Dispose();
            doc = null;
        }

        public void CreateDocument()
        {
            // The table of contents goes in before any content, so it sits at the top; the footers
            // created here are the ones AddFooter and SaveFile write into.
            doc = DocX.Create("temp.docx");
            doc.InsertTableOfContents("Contents", TableOfContentsSwitches.O | TableOfContentsSwitches.U | TableOfContentsSwitches.Z | TableOfContentsSwitches.H);
            doc.AddFooters();
        }

        public bool IsDocOpen()
        {
            if (doc != null)
            {
                return true;
            }
            return false;
        }

        public void OpenFile(string fileName)
        {
            // A document that is already open is disposed first, so switching files does not leave
            // it alive.
            if (IsDocOpen())
            {
                CloseFile();
            }
            doc = DocX.Load(fileName);
        }

        public void SaveFile(string fileName)
        {
            if (IsDocOpen())
            {
                // Each existing footer variant gets a paragraph of the word Page, the current page
                // field, a bar and the page count field, e.g. Page 3 | 10.
                if (PageNumbers)
                {
                    Footers footers = doc.Footers;
                    if (footers.First != null)
                    {
                        Paragraph p = footers.First.InsertParagraph();
                        p.Append("Page ").AppendPageNumber(PageNumberFormat.normal);
                        p.Append(" | ").AppendPageCount(PageNumberFormat.normal);
                    }
                    if (footers.Even != null)
                    {
                        Paragraph p = footers.Even.InsertParagraph();
                        p.Append("Page ").AppendPageNumber(PageNumberFormat.normal);
                        p.Append(" | ").AppendPageCount(PageNumberFormat.normal);
                    }
                    if (footers.Odd != null)
                    {
                        Paragraph p = footers.Odd.InsertParagraph();
                        p.Append("Page ").AppendPageNumber(PageNumberFormat.normal);
                        p.Append(" | ").AppendPageCount(PageNumberFormat.normal);
                    }
                    PageNumbers = false;   // the footers hold them now: a later save adds no second set
                }

                // The document stays open after saving, so more content can be added and saved
                // again.
                doc.SaveAs(fileName);
            }
        }
        public void AddTableOfContents()
        {
            // Adds another table of contents besides the one CreateDocument already inserts.
            doc.InsertTableOfContents("Contents", TableOfContentsSwitches.O | TableOfContentsSwitches.U | TableOfContentsSwitches.Z | TableOfContentsSwitches.H);
        }

        public void AddPageBreak()
        {
            // The break follows a new empty paragraph, so later content starts on the next page.
            doc.InsertParagraph().InsertPageBreakAfterSelf();
        }

        public void AddTable(int x, int y, Dictionary<TablePoint, string> data)
        {
            // Creates x rows by y columns; a key's X picks the row and Y the column, so each key
            // must lie inside the table, and cells without a key stay blank.
            var table = doc.InsertTable(x, y);
            foreach (var point in data)
            {
                table.Rows[point.Key.X].Cells[point.Key.Y].InsertParagraph(point.Value);
            }
        }

        /// <summary>
        /// Empties the text of the first, even and odd page headers where present; the paragraphs
        /// themselves remain.
        /// </summary>
        public void ClearHeader()
        {
            Headers h = doc.Headers;
            if (h.First != null)
            {
                ClearHeader(h.First);
            }
            if (h.Even != null)
            {
                ClearHeader(h.Even);
            }
            if (h.Odd != null)
            {
                ClearHeader(h.Odd);
            }

        }

        void ClearHeader(Header h)
        {
            foreach (Paragraph p in h.Paragraphs)
            {
                // Empty paragraphs are skipped; the full length removes all remaining text.
                if (p.Text.Length > 0)
                {
                    p.RemoveText(0, p.Text.Length);
                }
            }
        }

        public void EnablePageNumbers(bool enabled)
        {
            // Only records the choice; the footers change at the next SaveFile.
            PageNumbers = enabled;
        }
    }
}
