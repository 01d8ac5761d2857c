// Stands in for Xceed DocX's Xceed.Words.NET.DocX: written from the callers in this repository
// (CalroRo's DocxWord and HTMLMerger) on DocumentFormat.OpenXml, not from Xceed's code.
// Create/Load keep the package in memory; SaveAs writes a real .docx to the path given.
using System.IO;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using Xceed.Document.NET;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace Xceed.Words.NET
{
    public class DocX : Xceed.Document.NET.Document
    {
        DocX(WordprocessingDocument package, MemoryStream stream, string fileName) : base(package, stream, fileName) { }

        // A new, empty document with the styles Normal, Title, Heading1 and Heading2. Nothing is written
        // to fileName until SaveAs.
        public static DocX Create(string fileName)
        {
            var stream = new MemoryStream();
            var package = WordprocessingDocument.Create(stream, WordprocessingDocumentType.Document);
            var main = package.AddMainDocumentPart();
            main.Document = new W.Document(new W.Body(new W.SectionProperties(
                new W.PageSize { Width = 12240U, Height = 15840U },
                new W.PageMargin { Top = 1440, Bottom = 1440, Left = 1440U, Right = 1440U, Header = 720U, Footer = 720U, Gutter = 0U })));
            main.Document.AddNamespaceDeclaration("r", "http://schemas.openxmlformats.org/officeDocument/2006/relationships");
            main.AddNewPart<StyleDefinitionsPart>().Styles = new W.Styles();
            var doc = new DocX(package, stream, fileName);
            foreach (var id in new[] { "Normal", "Title", "Heading1", "Heading2" }) doc.EnsureStyle(id);
            return doc;
        }

        // Opens a copy of an existing .docx (a template): the file itself is never changed.
        public static DocX Load(string fileName)
        {
            var stream = new MemoryStream();
            using (var file = File.OpenRead(fileName)) file.CopyTo(stream);
            stream.Position = 0;
            return new DocX(WordprocessingDocument.Open(stream, true), stream, fileName);
        }
    }
}
