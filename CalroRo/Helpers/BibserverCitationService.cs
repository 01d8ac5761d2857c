/*
 * Talks to a citation server over HTTP GET. GetStyles lists or searches the available citation
 * styles, and CreateCitation turns one Content record into formatted citation text in a chosen
 * style. CreateCitation goes through GenerateBibQuery, which takes the field map built by
 * CreateDictionary, adds the output format and style, and URL-encodes every value into a query
 * string. The host comes from the BibserverHost app setting, read once when the type is first
 * used. GetStyles also leaves the server's total style count in the shared StyleCount field.
 */
using log4net;
using Newtonsoft.Json;
using DalsaLor.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;

namespace CalroRo.Helpers
{
    public class BibserverCitationService : ICitationService
    {
        private static readonly ILog _Logger = log4net.LogManager.GetLogger(typeof(BibserverCitationService));
        private static string _host = System.Configuration.ConfigurationManager.AppSettings["BibserverHost"] ?? "http://bibserver.reference-tool.example:8080";
        /// <summary>
        /// Set only by an unfiltered GetStyles call; a search leaves the previous count in place.
        /// </summary>
        public static string StyleCount;

        /// <summary>
        /// A null, empty or whitespace search fetches the full list; anything else is URL-encoded
        /// into the search endpoint, whose reply is a bare list rather than a CitationSearch
        /// wrapper.
        /// </summary>
        public static List<CitationStyle> GetStyles(string search = null)
        {
            using (WebClient client = new WebClient())
            {
                if (string.IsNullOrWhiteSpace(search))
                {
                    //Get the list of styles from the API
                    var response = JsonConvert.DeserializeObject<CitationSearch>(client.DownloadString(_host + "/api/styles"));
                    StyleCount = response.totalStyleCount;
                    return response.citationStyles; //Parse them and return
                }
                else return JsonConvert.DeserializeObject<List<CitationStyle>>(client.DownloadString(_host + "/api/styles/search?q=" + WebUtility.UrlEncode(search))); //Parse them and return
            }
        }

        public string CreateCitation(Content drContent, ReferenceFormats referenceFormats)
        {
            using (WebClient client = new WebClient())
            {
                //Craft the query to send as a GET
                string strQuery = _host + "/api/cite?" + GenerateBibQuery(drContent, referenceFormats.CslName);
                string response = client.DownloadString(strQuery);
                // Keeps the text between the first two and the last five characters of the reply:
                // a 20-character reply gives the 15 characters from index 2 to 16. A reply shorter
                // than 7 characters makes Substring throw.
                response = response.Substring(2, (response.Length - 7));
                response = response.Replace("???", "\"");
                return response;
            }
        }

        private string GenerateBibQuery(Content drContent, string styleName)
        {
            Dictionary<string, string> values = CreateDictionary(drContent);
            values.Add("format", "text");
            values.Add("style", styleName);
            return string.Join("&", values.Select(t => t.Key + "=" + WebUtility.UrlEncode(t.Value)));
        }

        /// <summary>
        /// ContentType decides the citation type: null is first set to "Online" on the passed
        /// record itself, "Web Page" and "Online" map to webpage, "Journal" to journal, and any
        /// other value to book.
        /// </summary>
        private Dictionary<string, string> CreateDictionary(Content drContent)
        {
            Dictionary<string, string> values = new Dictionary<string, string>();
            if (drContent.ContentType == null)
                drContent.ContentType = "Online";

            string strType = drContent.ContentType.Equals("Web Page") ? "webpage" : "book";
            if (drContent.ContentType.Equals("Journal"))
                strType = "journal";

            if (drContent.ContentType.Equals("Online"))
                strType = "webpage";

            values.Add("type", strType);
            // Title is always sent, even when empty, while the blank optional fields below are
            // left out of the query.
            values.Add("title", drContent.Title);

            if (!string.IsNullOrWhiteSpace(drContent.Link))
            {
                values.Add("URL", drContent.Link);
            }

            if (drContent.Author != null && !string.IsNullOrWhiteSpace(drContent.Author))
            {
                // The first space-separated word becomes the first name and the rest the last
                // name: "A B C" gives first "A" and last "B C", and a single word leaves the last
                // name empty.
                values.Add("authors[0][type]", "person");
                values.Add("authors[0][first]", drContent.Author.Split(' ')[0]);
                values.Add("authors[0][last]", String.Join(" ", drContent.Author.Split(' ').Skip(1)));
                values.Add("authors[0][full]", drContent.Author);
                values.Add("authors_formatted", drContent.Author);
            }

            if (!string.IsNullOrWhiteSpace(drContent.Publisher))
            {
                values.Add("publisher", drContent.Publisher);
                values.Add("publisher_formatted", drContent.Publisher);
            }

            if (!string.IsNullOrWhiteSpace(drContent.PlaceOfPublication))
            {
                values.Add("publisher-place", drContent.PlaceOfPublication);
            }

            if (!string.IsNullOrWhiteSpace(drContent.Edition))
            {
                values.Add("edition", drContent.Edition);
            }

            if (drContent.PublishDate != null)
            {
                if (!string.IsNullOrWhiteSpace(drContent.PublishDate.ToString()))
                {
                    values.Add("date", drContent.PublishDate.ToString());
                }
            }

            // Added is sent through ToString as the access date, with no fixed format.
            values.Add("accessDate", drContent.Added.ToString());
            return values;
        }

    }
}
