// Stand-in for Xamarin.Mac's WebKit (headless), written from the callers in this repository. WKWebView keeps the
// HTML it is given (Html, BaseUrl) and writes it to $TMPDIR/DalsaLor-webview.html, to be opened in a browser. Hook: WKWebView.PostScriptMessage(name, body) hands the handler registered
// under name a message, as window.webkit.messageHandlers.<name>.postMessage(body) would; false if there is none.
using System;
using System.Collections.Generic;
using AppKit;
using CoreGraphics;
using Foundation;

namespace WebKit;

public enum WKNavigationType : long { LinkActivated = 0, Other = -1 }
public enum WKNavigationActionPolicy : long { Cancel = 0, Allow = 1 }

public interface IWKScriptMessageHandler
{
    void DidReceiveScriptMessage(WKUserContentController userContentController, WKScriptMessage message);
}

public interface IWKNavigationDelegate { }

public class WKScriptMessage : NSObject
{
    public WKScriptMessage(string name, NSObject body) { Name = name; Body = body; }
    public string Name { get; }
    public NSObject Body { get; }
}

public class WKUserContentController : NSObject
{
    internal readonly Dictionary<string, IWKScriptMessageHandler> Handlers = new();

    public void AddScriptMessageHandler(IWKScriptMessageHandler scriptMessageHandler, string name)
    {
        if (Handlers.ContainsKey(name)) throw new InvalidOperationException("Attempt to add script message handler with name '" + name + "' when one already exists.");
        Handlers[name] = scriptMessageHandler;
    }

    public void RemoveScriptMessageHandler(string name) => Handlers.Remove(name);
}

public class WKWebViewConfiguration : NSObject
{
    public WKUserContentController UserContentController { get; set; } = new();
}

public class WKNavigationAction : NSObject
{
    /// <summary>
    /// These properties have no setter and nothing fills them, so in this stub every action reports
    /// LinkActivated and a null Request, unlike WebKit, which reports the real navigation.
    /// </summary>
    public WKNavigationType NavigationType { get; }
    public NSUrlRequest Request { get; }
}

public class WKWebView : NSView
{
    public WKWebView(CGRect frame, WKWebViewConfiguration configuration) : base(frame) { Configuration = configuration; }

    public WKWebViewConfiguration Configuration { get; }
    public IWKNavigationDelegate NavigationDelegate { get; set; }
    public string Html { get; private set; }
    public NSUrl BaseUrl { get; private set; }

    public static readonly string HtmlFile = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "DalsaLor-webview.html");

    public void LoadHtmlString(string htmlString, NSUrl baseUrl)
    {
        Html = htmlString;
        BaseUrl = baseUrl;
        System.IO.File.WriteAllText(HtmlFile, htmlString);
    }

    public bool PostScriptMessage(string name, string body)
    {
        var controller = Configuration.UserContentController;
        if (!controller.Handlers.TryGetValue(name, out var handler)) return false;
        handler.DidReceiveScriptMessage(controller, new WKScriptMessage(name, new NSString(body)));
        return true;
    }
}

public class WebNavigationPolicyEventArgs : EventArgs
{
    public NSUrlRequest Request { get; }
}

public class WebView : NSView
{
    /// <summary>
    /// Nothing raises this event in this stub, while the real WebView raises it before each
    /// navigation.
    /// </summary>
    public event EventHandler<WebNavigationPolicyEventArgs> DecidePolicyForNavigation;
}
