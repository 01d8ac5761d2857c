/*
 * Declares export of category-grouped content under one reference format, returning a string.
 */
using DalsaLor.Models;
using System.Collections.Generic;

namespace CalroRo.Helpers
{
    public interface IWordExport
    {
        string CreateWordDoc(string projectName, Dictionary<Category, List<Content>> references, ReferenceFormats format);
    }
}
