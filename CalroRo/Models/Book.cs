/*
 * A plain book record whose properties are all strings, PublishDate and PageNumber included, so
 * nothing here parses or checks them.
 */
namespace CalroRo.Models
{
    public class Book
    {
        public string Title { get; set; }
        public string Author { get; set; }
        public string ISBN { get; set; }
        public string PublisherName { get; set; }
        public string PublishDate { get; set; }
        public string CoverUrl { get; set; }
        public string PlaceOfPublication { get; set; }
        public string Edition { get; set; }
        public string PageNumber { get; set; }
    }
}
