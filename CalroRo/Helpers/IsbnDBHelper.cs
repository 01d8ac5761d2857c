/*
 * Looks up a book by ISBN on a web service and maps the JSON reply onto a Book. The key is sent
 * both as the Authorization header and as a query parameter, and the base address comes from the
 * IsbnDBAddress app setting with a fixed fallback. Any failure is logged and turns into null, the
 * same result as an empty reply, so callers cannot tell a missing book from an error.
 */
using log4net;
using CalroRo.Models;
using System;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace CalroRo.Helpers
{
    public class IsbnDBHelper : ISBNService
    {
        private string _key = "YOUR_ISBNDB_API_KEY";
        private static readonly ILog _Logger = log4net.LogManager.GetLogger(typeof(IsbnDBHelper));
        public Book FindByISBN(string ISBN)
        {
            try
            {
                using (WebClient webClient = new WebClient())
                {
                    webClient.Headers.Add("Authorization", _key);
                    string result = webClient.DownloadString((System.Configuration.ConfigurationManager.AppSettings["IsbnDBAddress"] ?? "https://api2.isbndb.com/book/") + ISBN + "?Authorization=" + _key);

                    if (result == "" || result == "{}")
                        return null;

                    JObject data = JObject.Parse(result);
                    Book book = new Book();

                    book.ISBN = ISBN;
                    // SelectToken with $.. takes the first match at any depth; title has no null
                    // check, so a reply without one throws and the catch returns null.
                    book.Title = data.SelectToken("$..title").Value<string>();
                    book.Author = data.SelectToken("$..authors[0]")?.Value<string>();
                    // Keeps the first four characters, the year: "2015-03-01" gives "2015". When
                    // publish_date is absent this yields null and date_published is tried next; a
                    // value shorter than four characters throws and the lookup returns null.
                    book.PublishDate = data.SelectToken("$..publish_date")?.Value<string>().Substring(0, 4);
                    if (String.IsNullOrWhiteSpace(book.PublishDate))
                        book.PublishDate = data.SelectToken("$..date_published")?.Value<string>().Substring(0, 4);
                    book.PublisherName = data.SelectToken("$..publisher")?.Value<string>();
                    book.CoverUrl = data.SelectToken("$..image")?.Value<string>();
                    book.PlaceOfPublication = data.SelectToken("$..location")?.Value<string>();
                    book.Edition = data.SelectToken("$..edition")?.Value<string>();

                    return book;
                }
            }
            catch (System.Exception ex)
            {
                _Logger.Error("FindByISBN(): Error: " + ex.Message, ex);
                return null;
            }
        }
    }
}
