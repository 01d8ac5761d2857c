/*
 * Lists browser kinds, with Unknown as fallback, and declares queries for bookmark, selected-text
 * and focused-control text from the active window.
 */
namespace CalroRo.Helpers
{
    public enum Browser
    {
        Chrome, 
        Firefox, 
        Edge, 
        InternetExplorer,
        Safari,
        Unknown
    }
    public interface IWindowLib
    {
        ActiveWindowBookmarkInfo GetBookmark();
        ActiveWindowReferenceInfo GetSelectedTextFromActiveWindow();
        string GetTextFromFocusedControl();
    }
}
