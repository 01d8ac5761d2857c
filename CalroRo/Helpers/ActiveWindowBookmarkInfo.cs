/*
 * Holds a URL, window title and browser type, with no behaviour of its own.
 */
namespace CalroRo.Helpers
{
    public class ActiveWindowBookmarkInfo
    {
        public string Url { get; set; }
        public string WindowTitle { get; set; }
        public Browser BrowserType { get; set; }
    }
}
