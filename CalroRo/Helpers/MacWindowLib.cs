/*
 * Reads information about the macOS front window by running AppleScript files through osascript
 * and turning their text output into window, browser, URL and selected-text data. Every public
 * method goes through RunAppleScript, which starts one process per script, joins the stdout lines
 * into a string and stores the first stderr line in LastError, which GetLastError and
 * ClearLastError read and reset. GetBookmark and GetSelectedTextFromActiveWindow follow the same
 * sequence: run the flip script, read a brace-wrapped, comma-separated process name and title, map
 * the process name to a Browser value, and fetch the URL through a browser-specific script.
 * GetSelectedTextFromActiveWindow also fetches the selected text.
 */
using log4net;
using System;
using System.Diagnostics;

namespace CalroRo.Helpers
{
    public class MacWindowLib : IWindowLib
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(MacWindowLib));
        /// <summary>
        /// Holds the first stderr line of the most recent redirected script run. It becomes null
        /// when stderr closes without a line, and GetLastError turns that into an empty string.
        /// </summary>
        private string LastError = "";
        /// <summary>
        /// These script paths are relative, so they resolve against the current working directory
        /// inherited by the osascript process.
        /// </summary>
        private static string GET_WINDOW_TITLE = "AppleScripts/GetWindowTitle.as";
        private static string FLIP_WINDOW = "AppleScripts/FlipApp.as";
        private static string COPY_SELECT_TEXT = "AppleScripts/CopyText.as";
        private static string SCRIPT_FOLDER = "AppleScripts/";

        /// <summary>
        /// Runs one script file and blocks until it exits. With redirect, the stdout lines are
        /// joined into the return value and the first stderr line goes to LastError. Without
        /// redirect, the script starts through the shell, nothing is captured and the result is an
        /// empty string.
        /// </summary>
        private string RunAppleScript(string script, bool redirect)
        {
            using Process proc = Process.Start(new ProcessStartInfo
            {
                FileName = System.Configuration.ConfigurationManager.AppSettings["OsascriptPath"] ?? "/usr/bin/osascript",
                Arguments = script,
                RedirectStandardOutput = redirect,
                RedirectStandardError = redirect,
                UseShellExecute = !redirect
            });
            // Stays null until the first non-null line arrives, so a single line is returned
            // without a leading newline. For example, the lines "a" and "b" give "a\nb".
            string resultBuffer = null;
            if(redirect)
            {
                var streamERROR = proc.StandardError;
                proc.OutputDataReceived += (o, e) =>
                {
                    if (e.Data != null)
                    {
                        // Only the first 20 characters and the total length are logged, so large
                        // copied text does not flood the log.
                        Logger.Debug(e.Data.Substring(0, e.Data.Length > 20 ? 20 : e.Data.Length) + "... Total Clipboad Length: " + e.Data.Length);
                        resultBuffer = resultBuffer == null ? e.Data : resultBuffer + "\n" + e.Data;
                    }
                };
                // Stdout is read asynchronously before the blocking stderr read starts, so the
                // script can keep writing output while this thread waits on stderr.
                proc.BeginOutputReadLine();
                // ReadLine blocks until stderr yields one line or closes. Only that first line is
                // stored.
                LastError = streamERROR.ReadLine();
                Logger.Error(LastError);
            }
            
            // The parameterless wait also lets pending asynchronous output events finish, so
            // resultBuffer is complete when it is returned.
            proc.WaitForExit();
            return resultBuffer ?? "";
        }

        public string GetLastError()
        {
            if(LastError != null)
            {
                return LastError;
            }
            return "";
        }

        public void ClearLastError()
        {
            LastError = "";
        }

        public string GetWindowTitle()
        {
           return RunAppleScript(GET_WINDOW_TITLE, true);
        }

        public string GetTextFromFocusedControl()
        {
            return RunAppleScript(COPY_SELECT_TEXT, true);
        }

        public void FlipApp()
        {
            // Output is captured and then discarded here. The flip runs inside GetBookmark and
            // GetSelectedTextFromActiveWindow are not captured at all.
            RunAppleScript(FLIP_WINDOW, true);
        }

        /// <summary>
        /// Returns the window title, the browser type and, for the three known browsers, the URL.
        /// Any failure in the sequence, such as a title with no comma, is caught and yields null.
        /// </summary>
        public ActiveWindowBookmarkInfo GetBookmark()
        {
            try
            {
                ActiveWindowBookmarkInfo info = new ActiveWindowBookmarkInfo();
                // The flip script runs to completion before the title is read, so the title comes
                // from whatever window is active after the flip.
                RunAppleScript(FLIP_WINDOW, false);
                string windowTitle = RunAppleScript(GET_WINDOW_TITLE, true);
                Logger.Debug("GetSelectedTextFromActiveWindow() - " + windowTitle);
                // For example, "{Safari, My Page, Notes}" becomes "Safari, My Page, Notes". The
                // process name is then "Safari" and the title is "My Page, Notes", because the
                // two-part split keeps every comma after the first.
                windowTitle = windowTitle.Replace("{", "").Replace("}", "");
                string processName = windowTitle.Split(',')[0];
                info.WindowTitle = windowTitle.Split(new[] { ',' }, 2)[1].Trim();
                // Matching ignores case but not whitespace, so a process name with surrounding
                // spaces falls to Unknown.
                switch (processName.ToLower())
                {
                    case "google chrome":
                        info.BrowserType = Browser.Chrome;
                        break;
                    case "safari":
                        info.BrowserType = Browser.Safari;
                        break;
                    case "firefox":
                        info.BrowserType = Browser.Firefox;
                        break;
                    default:
                        info.BrowserType = Browser.Unknown;
                        break;
                }

                if (info.BrowserType != Browser.Unknown)
                {
                    try
                    {
                        // The script name is built from the enum name, so Browser.Chrome gives
                        // AppleScripts/GetChromeUrl.as. The Uri constructor only parses the text.
                        // If it throws, the error is logged and the unparsed Url stays on info.
                        info.Url = RunAppleScript(SCRIPT_FOLDER + "Get" + info.BrowserType.ToString() + "Url.as", true);
                        new Uri(info.Url);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("error trying to get URL: ", ex);
                    }
                }
                Logger.Debug("GetSelectedTextFromActiveWindow() Success");
                return info;
            }
            catch (Exception e)
            {
                // Any exception returns null and is logged only at debug level. It is not stored
                // in LastError.
                Logger.Debug("AS Error. " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Follows the same title, browser and URL sequence as GetBookmark, and also fills Data
        /// with the selected text.
        /// </summary>
        public ActiveWindowReferenceInfo GetSelectedTextFromActiveWindow()
        {
            try
            {
                ActiveWindowReferenceInfo info = new ActiveWindowReferenceInfo();
                RunAppleScript(FLIP_WINDOW, false);
                string windowTitle = RunAppleScript(GET_WINDOW_TITLE, true);
                Logger.Debug("GetSelectedTextFromActiveWindow() - " + windowTitle);
                windowTitle = windowTitle.Replace("{", "").Replace("}", "");
                string processName = windowTitle.Split(',')[0];
                info.WindowTitle = windowTitle.Split(new[] { ',' }, 2)[1].Trim();
                switch (processName.ToLower())
                {
                    case "google chrome":
                        info.BrowserType = Browser.Chrome;
                        break;
                    case "safari":
                        info.BrowserType = Browser.Safari;
                        break;
                    case "firefox":
                        info.BrowserType = Browser.Firefox;
                        break;
                    default:
                        info.BrowserType = Browser.Unknown;
                        break;
                }

                if (info.BrowserType != Browser.Unknown)
                {
                    if(info.BrowserType == Browser.Firefox)
                    {
                        // Firefox text is fetched with its own script before the URL lookup, and
                        // the generic copy script further down is skipped for it.
                        info.Data = RunAppleScript(SCRIPT_FOLDER + "CopyTextFirefox.as", true);
                    }
                    try
                    {
                        info.Url = RunAppleScript(SCRIPT_FOLDER + "Get" + info.BrowserType.ToString() + "Url.as", true);
                        new Uri(info.Url);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("error trying to get URL: ", ex);
                    }
                }
                // Unknown browsers and non-browser apps also reach this step, so the selection of
                // any front app is copied.
                if(info.BrowserType != Browser.Firefox)
                {
                    info.Data = RunAppleScript(COPY_SELECT_TEXT, true);
                }
                // For a PDF window whose title is a path, only the file name is kept, so
                // "docs/report.pdf" becomes "report". Replace removes every ".pdf" in that name,
                // not only the suffix.
                if (info.WindowTitle.EndsWith(".pdf") && info.WindowTitle.Contains("/"))
                {
                    Logger.Debug("Got pdf with full url");
                    info.WindowTitle = info.WindowTitle.Substring(info.WindowTitle.LastIndexOf("/")+1).Replace(".pdf", "");
                }
                Logger.Debug("GetSelectedTextFromActiveWindow() Success");
                return info;
            }
            catch (Exception e)
            {
                Logger.Debug("AS Error. " + e.Message);
                return null;
            }
        }
    }
}
