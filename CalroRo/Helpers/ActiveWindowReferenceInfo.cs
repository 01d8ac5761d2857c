/*
 * Holds captured data, URL, window title and browser type, with no behaviour of its own.
 */
namespace CalroRo.Helpers
{
    public class ActiveWindowReferenceInfo
    {
        public string Data { get; set; }
        public string Url { get; set; }
        public string WindowTitle { get; set; }
        public Browser BrowserType { get; set; }
    }
}
