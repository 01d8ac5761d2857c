/*
 * Describes the document-building contract that DocxWord fulfils: create or open a document, add
 * paragraphs, tables, footers and page-number settings, then save and close. An implementation
 * keeps one current document, which IsDocOpen reports on.
 */
using Foundation;
using System.Collections.Generic;

namespace CalroRo.Helpers.Word
{
    public interface IDoc
    {
        void CreateDocument();
        void OpenFile(string fileName);
        void SaveFile(string fileName);
        void CloseFile();
        void AddParagrapth(string text);
        void AddParagrapth(string text, string style);
        void AddParagrapth(string[] text, string style);
        void AddParagrapth(string[] text);
        void AddParagrapth(string[] text, char breakChar);
        void AddParagrapth(FormattedText lineData);
        void AddParagrapth(List<FormattedText> lineData);
        /// <summary>
        /// x and y give the table size; each TablePoint key places its string in one cell.
        /// </summary>
        void AddTable(int x, int y, Dictionary<TablePoint,string> strings);
        void EnablePageNumbers(bool enabled);
        void AddFooter(string text);
        void AddFooter(FormattedText text);
        void ClearHeader();
        bool IsDocOpen();
    }
}
