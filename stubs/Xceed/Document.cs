// Stands in for Xceed DocX's Xceed.Document.NET types (Document, Paragraph, Formatting, headers and
// footers, tables, images and pictures, the TOC): written from the callers in this repository (CalroRo's
// DocxWord) on DocumentFormat.OpenXml, not from Xceed's code. Only the members the callers use.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace Xceed.Document.NET
{
    public enum UnderlineStyle { none, singleLine }

    /// <summary>
    /// Only normal exists here, while Xceed also offers roman numbering.
    /// </summary>
    public enum PageNumberFormat { normal }

    [Flags]
    public enum TableOfContentsSwitches { H = 1, O = 2, U = 4, Z = 8 }

    // Run formatting: unset values leave the style's own.
    public class Formatting
    {
        public bool? Bold { get; set; }
        public bool? Italic { get; set; }
        public double? Size { get; set; }
        public System.Drawing.Color? FontColor { get; set; }
        public UnderlineStyle? UnderlineStyle { get; set; }
        public System.Drawing.Color? UnderlineColor { get; set; }

        internal W.RunProperties ToRunProperties()
        {
            var rp = new W.RunProperties();
            if (Bold == true) rp.Bold = new W.Bold();
            if (Italic == true) rp.Italic = new W.Italic();
            if (FontColor.HasValue) rp.Color = new W.Color { Val = Document.Hex(FontColor.Value) };
            if (Size.HasValue) rp.FontSize = new W.FontSize { Val = ((int)Math.Round(Size.Value * 2)).ToString() };
            if (UnderlineStyle == Xceed.Document.NET.UnderlineStyle.singleLine)
                rp.Underline = new W.Underline { Val = W.UnderlineValues.Single, Color = UnderlineColor.HasValue ? Document.Hex(UnderlineColor.Value) : null };
            return rp;
        }
    }

    // Anything that holds paragraphs: the body, a header or footer, a table cell.
    public abstract class Container
    {
        internal readonly OpenXmlCompositeElement Element;
        internal Container(OpenXmlCompositeElement element) { Element = element; }

        public List<Paragraph> Paragraphs => Element.Elements<W.Paragraph>().Select(p => new Paragraph(p)).ToList();

        public Paragraph InsertParagraph() => InsertParagraph("", false, null);
        public Paragraph InsertParagraph(string text) => InsertParagraph(text, false, null);
        /// <summary>
        /// In this stub trackChanges is ignored, while Xceed records the inserted paragraph as a
        /// tracked insertion when it is true.
        /// </summary>
        public Paragraph InsertParagraph(string text, bool trackChanges, Formatting formattingToApply)
        {
            var p = new W.Paragraph();
            if (!string.IsNullOrEmpty(text)) p.AppendChild(Paragraph.MakeRun(text, formattingToApply?.ToRunProperties()));
            Add(p);
            return new Paragraph(p);
        }

        internal virtual void Add(OpenXmlElement block) => Element.AppendChild(block);
    }

    public class Paragraph
    {
        internal readonly W.Paragraph P;
        internal Paragraph(W.Paragraph p) { P = p; }

        public string StyleName
        {
            get => P.ParagraphProperties?.ParagraphStyleId?.Val?.Value ?? "Normal";
            set
            {
                (P.ParagraphProperties ??= new W.ParagraphProperties()).ParagraphStyleId = new W.ParagraphStyleId { Val = value };
                (P.Ancestors<OpenXmlPartRootElement>().FirstOrDefault()?.OpenXmlPart?.OpenXmlPackage as WordprocessingDocument)
                    ?.MainDocumentPart?.StyleDefinitionsPart?.Styles?.Let(s => Document.EnsureStyle(s, value));
            }
        }

        // The text as Word shows it: tabs as \t, line breaks as \n.
        public string Text => string.Concat(TextItems().Select(ItemText));

        // Colours every run of the paragraph.
        public Paragraph Color(System.Drawing.Color c)
        {
            foreach (var r in P.Descendants<W.Run>()) (r.RunProperties ??= new W.RunProperties()).Color = new W.Color { Val = Document.Hex(c) };
            return this;
        }

        public Paragraph Append(string text) { P.AppendChild(MakeRun(text, null)); return this; }

        public Paragraph AppendPageNumber(PageNumberFormat format) => AppendField(" PAGE ");
        public Paragraph AppendPageCount(PageNumberFormat format) => AppendField(" NUMPAGES ");

        Paragraph AppendField(string instruction)
        {
            P.AppendChild(new W.SimpleField(new W.Run(new W.Text("1"))) { Instruction = instruction });
            return this;
        }

        public Paragraph InsertPicture(Picture picture)
        {
            P.AppendChild(new W.Run(picture.ToDrawing()));
            return this;
        }

        // A new paragraph holding a page break, right after this one.
        public void InsertPageBreakAfterSelf() =>
            P.InsertAfterSelf(new W.Paragraph(new W.Run(new W.Break { Type = W.BreakValues.Page })));

        public void RemoveText(int index, int count)
        {
            int pos = 0;
            foreach (var e in TextItems())
            {
                string s = ItemText(e);
                int from = Math.Max(index, pos), to = Math.Min(index + count, pos + s.Length);
                if (from < to)
                {
                    if (e is W.Text t) t.Text = s.Remove(from - pos, to - from);
                    else e.Remove();
                }
                pos += s.Length;
            }
        }

        List<OpenXmlElement> TextItems() =>
            P.Descendants().Where(e => e is W.Text || e is W.TabChar || (e is W.Break b && b.Type == null)).ToList();

        static string ItemText(OpenXmlElement e) => e is W.Text t ? t.Text : e is W.TabChar ? "\t" : "\n";

        // A run of text; "\n" becomes a line break and "\t" a tab.
        internal static W.Run MakeRun(string text, W.RunProperties props)
        {
            var run = new W.Run();
            if (props != null && props.HasChildren) run.AppendChild(props);
            var lines = text.Replace("\r\n", "\n").Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                if (i > 0) run.AppendChild(new W.Break());
                var tabs = lines[i].Split('\t');
                for (int j = 0; j < tabs.Length; j++)
                {
                    if (j > 0) run.AppendChild(new W.TabChar());
                    if (tabs[j].Length > 0) run.AppendChild(new W.Text(tabs[j]) { Space = SpaceProcessingModeValues.Preserve });
                }
            }
            return run;
        }
    }

    public class Header : Container { internal Header(W.Header h) : base(h) { } }
    public class Footer : Container { internal Footer(W.Footer f) : base(f) { } }

    public class Headers
    {
        public Header First { get; internal set; }
        public Header Even { get; internal set; }
        public Header Odd { get; internal set; }
    }

    public class Footers
    {
        public Footer First { get; internal set; }
        public Footer Even { get; internal set; }
        public Footer Odd { get; internal set; }
    }

    public class Cell : Container
    {
        internal Cell(W.TableCell c) : base(c) { }

        // The first paragraph inserted takes the place of the empty one every new cell holds.
        internal override void Add(OpenXmlElement block)
        {
            var ps = Element.Elements<W.Paragraph>().ToList();
            if (ps.Count == 1 && !ps[0].HasChildren) ps[0].Remove();
            Element.AppendChild(block);
        }
    }

    public class Row
    {
        public List<Cell> Cells { get; }
        internal Row(W.TableRow r) { Cells = r.Elements<W.TableCell>().Select(c => new Cell(c)).ToList(); }
    }

    public class Table
    {
        public List<Row> Rows { get; }
        internal Table(W.Table t) { Rows = t.Elements<W.TableRow>().Select(r => new Row(r)).ToList(); }
    }

    // An image stored in the package (an ImagePart of the main document).
    public class Image
    {
        internal string RelationshipId, Name;
        internal long WidthEmu, HeightEmu;
        internal Func<uint> NextId;

        public Picture CreatePicture() => new Picture(this, NextId());
    }

    // One use of an Image in the text: an inline drawing.
    public class Picture
    {
        readonly Image image;
        readonly uint id;
        internal Picture(Image image, uint id) { this.image = image; this.id = id; }

        internal W.Drawing ToDrawing() => new W.Drawing(
            "<w:drawing xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"" +
            " xmlns:wp=\"http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing\"" +
            " xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\"" +
            " xmlns:pic=\"http://schemas.openxmlformats.org/drawingml/2006/picture\"" +
            " xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\">" +
            $"<wp:inline distT=\"0\" distB=\"0\" distL=\"0\" distR=\"0\"><wp:extent cx=\"{image.WidthEmu}\" cy=\"{image.HeightEmu}\"/>" +
            $"<wp:docPr id=\"{id}\" name=\"Picture {id}\"/><wp:cNvGraphicFramePr><a:graphicFrameLocks noChangeAspect=\"1\"/></wp:cNvGraphicFramePr>" +
            "<a:graphic><a:graphicData uri=\"http://schemas.openxmlformats.org/drawingml/2006/picture\"><pic:pic>" +
            $"<pic:nvPicPr><pic:cNvPr id=\"{id}\" name=\"{image.Name}\"/><pic:cNvPicPr/></pic:nvPicPr>" +
            $"<pic:blipFill><a:blip r:embed=\"{image.RelationshipId}\"/><a:stretch><a:fillRect/></a:stretch></pic:blipFill>" +
            $"<pic:spPr><a:xfrm><a:off x=\"0\" y=\"0\"/><a:ext cx=\"{image.WidthEmu}\" cy=\"{image.HeightEmu}\"/></a:xfrm>" +
            "<a:prstGeom prst=\"rect\"><a:avLst/></a:prstGeom></pic:spPr></pic:pic></a:graphicData></a:graphic></wp:inline></w:drawing>");
    }

    // The document: its body is the container that InsertParagraph and friends append to.
    public class Document : Container, IDisposable
    {
        readonly WordprocessingDocument package;
        readonly MemoryStream stream;
        uint nextDrawingId = 1;
        public string FileName { get; }

        protected Document(WordprocessingDocument package, MemoryStream stream, string fileName)
            : base(package.MainDocumentPart.Document.Body)
        {
            this.package = package; this.stream = stream; FileName = fileName;
            nextDrawingId += (uint)Body.Descendants<W.Drawing>().Count();
        }

        MainDocumentPart Main => package.MainDocumentPart;
        W.Body Body => (W.Body)Element;
        W.SectionProperties Section => Body.Elements<W.SectionProperties>().LastOrDefault()
            ?? Body.AppendChild(new W.SectionProperties());

        // Body blocks go before the closing section properties.
        internal override void Add(OpenXmlElement block)
        {
            var sect = Body.Elements<W.SectionProperties>().LastOrDefault();
            if (sect != null) Body.InsertBefore(block, sect); else Body.AppendChild(block);
        }

        // Never null: the kinds the document lacks are null.
        public Headers Headers => new Headers
        {
            First = Part<HeaderPart>(W.HeaderFooterValues.First)?.Let(p => new Header(p.Header)),
            Even = Part<HeaderPart>(W.HeaderFooterValues.Even)?.Let(p => new Header(p.Header)),
            Odd = Part<HeaderPart>(W.HeaderFooterValues.Default)?.Let(p => new Header(p.Header)),
        };

        // Null until the document has footers (AddFooters).
        public Footers Footers => Section.Elements<W.FooterReference>().Any() ? new Footers
        {
            First = Part<FooterPart>(W.HeaderFooterValues.First)?.Let(p => new Footer(p.Footer)),
            Even = Part<FooterPart>(W.HeaderFooterValues.Even)?.Let(p => new Footer(p.Footer)),
            Odd = Part<FooterPart>(W.HeaderFooterValues.Default)?.Let(p => new Footer(p.Footer)),
        } : null;

        T Part<T>(W.HeaderFooterValues type) where T : OpenXmlPart
        {
            var refs = typeof(T) == typeof(HeaderPart)
                ? Section.Elements<W.HeaderReference>().Where(r => r.Type?.Value == type || (r.Type == null && type == W.HeaderFooterValues.Default)).Select(r => r.Id?.Value)
                : Section.Elements<W.FooterReference>().Where(r => r.Type?.Value == type || (r.Type == null && type == W.HeaderFooterValues.Default)).Select(r => r.Id?.Value);
            var id = refs.FirstOrDefault();
            return id == null ? null : Main.GetPartById(id) as T;
        }

        // A first, an even and a default (odd) footer. Word shows the default one on every page unless
        // the document asks for a different first page or different odd and even pages.
        public void AddFooters()
        {
            foreach (var type in new[] { W.HeaderFooterValues.First, W.HeaderFooterValues.Even, W.HeaderFooterValues.Default })
            {
                if (Part<FooterPart>(type) != null) continue;
                var part = Main.AddNewPart<FooterPart>();
                part.Footer = new W.Footer();
                Section.PrependChild(new W.FooterReference { Type = type, Id = Main.GetIdOfPart(part) });
            }
        }

        // A table of contents field in a content control, marked dirty so that Word fills it on opening.
        public void InsertTableOfContents(string title, TableOfContentsSwitches switches)
        {
            var instr = "TOC";
            if (switches.HasFlag(TableOfContentsSwitches.O)) instr += " \\o \"1-3\"";
            if (switches.HasFlag(TableOfContentsSwitches.H)) instr += " \\h";
            if (switches.HasFlag(TableOfContentsSwitches.Z)) instr += " \\z";
            if (switches.HasFlag(TableOfContentsSwitches.U)) instr += " \\u";
            EnsureStyle(Main.StyleDefinitionsPart?.Styles ?? (Main.AddNewPart<StyleDefinitionsPart>().Styles = new W.Styles()), "TOCHeading");
            Add(new W.SdtBlock(
                "<w:sdt xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\">" +
                "<w:sdtPr><w:docPartObj><w:docPartGallery w:val=\"Table of Contents\"/><w:docPartUnique/></w:docPartObj></w:sdtPr><w:sdtContent>" +
                $"<w:p><w:pPr><w:pStyle w:val=\"TOCHeading\"/></w:pPr><w:r><w:t xml:space=\"preserve\">{SecurityElement.Escape(title)}</w:t></w:r></w:p>" +
                "<w:p><w:r><w:fldChar w:fldCharType=\"begin\" w:dirty=\"true\"/></w:r>" +
                $"<w:r><w:instrText xml:space=\"preserve\"> {instr} </w:instrText></w:r><w:r><w:fldChar w:fldCharType=\"separate\"/></w:r>" +
                "<w:r><w:t>Update this field to show the table of contents.</w:t></w:r><w:r><w:fldChar w:fldCharType=\"end\"/></w:r></w:p>" +
                "</w:sdtContent></w:sdt>"));
            var settings = (Main.DocumentSettingsPart ?? Main.AddNewPart<DocumentSettingsPart>()).Settings ??= new W.Settings();
            if (settings.GetFirstChild<W.UpdateFieldsOnOpen>() == null) settings.AddChild(new W.UpdateFieldsOnOpen { Val = true });
        }

        // A rows x columns table with single borders across the page; each cell holds an empty paragraph.
        public Table InsertTable(int rowCount, int columnCount)
        {
            const int width = 9360; // twips: 6.5 inches
            W.BorderType B<T>() where T : W.BorderType, new() => new T { Val = W.BorderValues.Single, Size = 4U };
            var t = new W.Table(new W.TableProperties(
                new W.TableWidth { Width = "5000", Type = W.TableWidthUnitValues.Pct },
                new W.TableBorders(B<W.TopBorder>(), B<W.LeftBorder>(), B<W.BottomBorder>(), B<W.RightBorder>(), B<W.InsideHorizontalBorder>(), B<W.InsideVerticalBorder>())),
                new W.TableGrid(Enumerable.Range(0, columnCount).Select(_ => new W.GridColumn { Width = (width / columnCount).ToString() })));
            for (int r = 0; r < rowCount; r++)
                t.AppendChild(new W.TableRow(Enumerable.Range(0, columnCount).Select(_ => new W.TableCell(
                    new W.TableCellProperties(new W.TableCellWidth { Width = (width / columnCount).ToString(), Type = W.TableWidthUnitValues.Dxa }),
                    new W.Paragraph()))));
            Add(t);
            return new Table(t);
        }

        // Stores the image's bytes in an ImagePart. The part's type comes from the bytes themselves (the
        // content type given is the fallback); its size in the text is its pixel size at 96 dpi, at most
        // 6 inches wide.
        public Image AddImage(Stream imageStream, string contentType = "image/jpeg")
        {
            var data = new MemoryStream();
            imageStream.CopyTo(data);
            long w, h;
            string type = contentType;
            data.Position = 0;
            using (var img = System.Drawing.Image.FromStream(data))
            {
                w = img.Width * 9525L; h = img.Height * 9525L;
                var raw = img.RawFormat.Guid;
                if (raw == System.Drawing.Imaging.ImageFormat.Png.Guid) type = "image/png";
                else if (raw == System.Drawing.Imaging.ImageFormat.Jpeg.Guid) type = "image/jpeg";
                else if (raw == System.Drawing.Imaging.ImageFormat.Gif.Guid) type = "image/gif";
                else if (raw == System.Drawing.Imaging.ImageFormat.Bmp.Guid) type = "image/bmp";
            }
            const long maxWidth = 6 * 914400L;
            if (w > maxWidth) { h = h * maxWidth / w; w = maxWidth; }
            var part = Main.AddImagePart(type);
            data.Position = 0;
            part.FeedData(data);
            var rid = Main.GetIdOfPart(part);
            return new Image { RelationshipId = rid, Name = "image" + rid, WidthEmu = w, HeightEmu = h, NextId = () => nextDrawingId++ };
        }

        // Writes the document to fileName as a .docx; this document stays open and unchanged.
        public void SaveAs(string fileName)
        {
            foreach (var root in Main.HeaderParts.Select(p => (OpenXmlCompositeElement)p.Header).Concat(Main.FooterParts.Select(p => p.Footer)))
                if (root != null && !root.Elements<W.Paragraph>().Any() && !root.Elements<W.Table>().Any()) root.AppendChild(new W.Paragraph());
            package.Save();
            using (package.Clone(fileName)) { }
        }

        public void Dispose()
        {
            package.Dispose();
            stream.Dispose();
        }

        internal void EnsureStyle(string styleId) =>
            EnsureStyle(Main.StyleDefinitionsPart?.Styles ?? (Main.AddNewPart<StyleDefinitionsPart>().Styles = new W.Styles()), styleId);

        // Adds one of the styles the callers use, when the document lacks it.
        internal static void EnsureStyle(W.Styles styles, string styleId)
        {
            if (!KnownStyles.TryGetValue(styleId, out var xml) || styles.Elements<W.Style>().Any(s => s.StyleId?.Value == styleId)) return;
            styles.AppendChild(new W.Style("<w:style xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\" " + xml + "</w:style>"));
        }

        static readonly Dictionary<string, string> KnownStyles = new Dictionary<string, string>
        {
            ["Normal"] = "w:type=\"paragraph\" w:default=\"1\" w:styleId=\"Normal\"><w:name w:val=\"Normal\"/><w:qFormat/><w:pPr><w:spacing w:after=\"120\"/></w:pPr><w:rPr><w:rFonts w:ascii=\"Calibri\" w:hAnsi=\"Calibri\" w:cs=\"Calibri\"/><w:sz w:val=\"22\"/></w:rPr>",
            ["Title"] = "w:type=\"paragraph\" w:styleId=\"Title\"><w:name w:val=\"Title\"/><w:basedOn w:val=\"Normal\"/><w:next w:val=\"Normal\"/><w:qFormat/><w:pPr><w:spacing w:after=\"240\"/></w:pPr><w:rPr><w:b/><w:sz w:val=\"56\"/></w:rPr>",
            ["Heading1"] = "w:type=\"paragraph\" w:styleId=\"Heading1\"><w:name w:val=\"heading 1\"/><w:basedOn w:val=\"Normal\"/><w:next w:val=\"Normal\"/><w:qFormat/><w:pPr><w:keepNext/><w:spacing w:before=\"360\" w:after=\"120\"/><w:outlineLvl w:val=\"0\"/></w:pPr><w:rPr><w:b/><w:sz w:val=\"32\"/></w:rPr>",
            ["Heading2"] = "w:type=\"paragraph\" w:styleId=\"Heading2\"><w:name w:val=\"heading 2\"/><w:basedOn w:val=\"Normal\"/><w:next w:val=\"Normal\"/><w:qFormat/><w:pPr><w:keepNext/><w:spacing w:before=\"240\" w:after=\"80\"/><w:outlineLvl w:val=\"1\"/></w:pPr><w:rPr><w:b/><w:sz w:val=\"26\"/></w:rPr>",
            ["TOCHeading"] = "w:type=\"paragraph\" w:styleId=\"TOCHeading\"><w:name w:val=\"TOC Heading\"/><w:basedOn w:val=\"Normal\"/><w:next w:val=\"Normal\"/><w:qFormat/><w:pPr><w:spacing w:before=\"240\" w:after=\"120\"/></w:pPr><w:rPr><w:b/><w:sz w:val=\"32\"/></w:rPr>",
        };

        internal static string Hex(System.Drawing.Color c) => $"{c.R:X2}{c.G:X2}{c.B:X2}";
    }

    static class Extensions
    {
        internal static R Let<T, R>(this T value, Func<T, R> f) => f(value);
        internal static void Let<T>(this T value, Action<T> f) => f(value);
    }
}
