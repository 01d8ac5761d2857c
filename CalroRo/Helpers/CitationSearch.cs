/*
 * Holds JSON shapes: the style-list reply that GetStyles deserializes, and a name, display name
 * and style-format triple.
 */
using DalsaLor.Models;
using System.Collections.Generic;

namespace CalroRo.Helpers
{
    public class CitationSearch
    {
        public List<CitationStyle> citationStyles;
        public string totalStyleCount;
    }
    public class Format
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string StyleFormat { get; set; }
    }
}
