/*
 * Shows a rendered HTML preview of the current project's categories and their content in a
 * WKWebView, and lets the page ask for content to be deleted. ViewDidLoad builds the web view and
 * makes this controller its navigation delegate. ViewWillAppear renders the page and registers the
 * jsToOc script message handler, which ViewDidDisappear removes again. A DELETE message from the
 * page is confirmed with an alert, the content is removed from DataStore, and the page is rendered
 * again. With no current project the controller shows an alert and closes its window once it has
 * appeared.
 */
using System;
using System.Linq;
using AppKit;
using Foundation;
using DalsaLor;
using DalsaLor.Models;
using DalsaLor.Helpers.ViewControls;

namespace DalsaLor
{
    [Foundation.Register("PreviewViewController")]
    public class PreviewViewController : NSViewController, WebKit.IWKScriptMessageHandler, WebKit.IWKNavigationDelegate
    {
        WebKit.WKWebView wkWebView;

        /// <summary>
        /// Set in ViewWillAppear when there is no current project, and read in ViewDidAppear to
        /// close the window after it has been shown.
        /// </summary>
        bool closeEarly = false;

        [Outlet]
        AppKit.NSTextView rtbText { get; set; }

        [Outlet]
        WebKit.WebView wkvText { get; set; }

        #region Constructors

        // Called when created from unmanaged code
        public PreviewViewController(IntPtr handle) : base(handle)
        {
            
        }

        #endregion

        public override void ViewDidLoad()
        {
            base.ViewDidLoad();
            var configuration = new WebKit.WKWebViewConfiguration();
            configuration.UserContentController = new WebKit.WKUserContentController();
            wkWebView = new WebKit.WKWebView(View.Bounds, configuration);
            // Resizes with the controller's view so the page always fills it.
            wkWebView.AutoresizingMask = AppKit.NSViewResizingMask.HeightSizable | AppKit.NSViewResizingMask.WidthSizable;
            wkWebView.NavigationDelegate = this;
            View.AddSubview(wkWebView);
        }

        [Foundation.Export("webView:decidePolicyForNavigationAction:decisionHandler:")]
        public void DecidePolicy(WebKit.WKWebView webView, WebKit.WKNavigationAction navigationAction, Action<WebKit.WKNavigationActionPolicy> decisionHandler)
        {
            // Clicked links open in the default browser through NSWorkspace and are cancelled in
            // the web view; every other navigation, including the LoadHtmlString load, is allowed.
            if (navigationAction.NavigationType == WebKit.WKNavigationType.LinkActivated)
            {
                NSWorkspace.SharedWorkspace.OpenUrl(navigationAction.Request.Url);
                decisionHandler(WebKit.WKNavigationActionPolicy.Cancel);
            }
            else
                decisionHandler(WebKit.WKNavigationActionPolicy.Allow);
        }

        public override void ViewDidAppear()
        {
            base.ViewDidAppear();
            if (closeEarly)
                View.Window.Close();
            
        }

        public override void ViewWillAppear()
        {
            base.ViewWillAppear();
            if(ViewController.CurrentProject != null) 
            {
                ViewHelper.LockViewMinSize(this);

                Ixvivik.HTMLMerger.HTMLMerger render = new Ixvivik.HTMLMerger.HTMLMerger();

                // The template receives a dictionary that maps each of the project's categories to
                // its content list.
                var catConts = DataStore.Categories.Where(a => a.Key.ProjectID == ViewController.CurrentProject.newId)
                    .ToDictionary(p => p.Key, p => p.Value);

                string html = render.Render("CSHTML//Preview", catConts);
                wkWebView.LoadHtmlString(html, null);
                wkvText.DecidePolicyForNavigation += (object sender, WebKit.WebNavigationPolicyEventArgs e) =>
                {
                    NSWorkspace.SharedWorkspace.OpenUrl(e.Request.Url);
                };
            }
            else 
            {
                closeEarly = true;
                NSAlert alert = new NSAlert();
                alert.MessageText = "No Projects to Preview";
                alert.RunModal();
            }
            // Added on every appearance and removed in ViewDidDisappear, so the handler name is
            // registered once per appearance.
            wkWebView.Configuration.UserContentController.AddScriptMessageHandler(this, "jsToOc");
        }


        public override void ViewDidDisappear()
        {
            base.ViewDidDisappear();
            wkWebView.Configuration.UserContentController.RemoveScriptMessageHandler("jsToOc");
        }

        public void DidReceiveScriptMessage(WebKit.WKUserContentController userContentController, WebKit.WKScriptMessage message)
        {
            if (message.Body.ToString().StartsWith("DELETE"))
            {
                // A body of "DELETE:abc" yields the id "abc"; any text after a second colon is
                // dropped.
                string contentId = message.Body.ToString().Split(':')[1];

                // Single requires exactly one category holding the id and exactly one content with
                // that id; otherwise it throws.
                Content c = DataStore.Categories.Where(t => t.Value.Any(tt => tt.newId == contentId)).Single().Value.Single(tt => tt.newId == contentId);

                NSAlert alert = new NSAlert()
                {
                    MessageText = "Are you sure want to delete this content?\r\n" + c.Title,
                    AlertStyle = NSAlertStyle.Warning
                };
                alert.AddButton("OK");
                alert.AddButton("Cancel");
                var result = alert.RunModal();

                // 1000 is NSAlertFirstButtonReturn, meaning the first button added, OK, was
                // clicked.
                if (result == 1000)
                {
                    DataStore.RemoveContent(c);

                    Ixvivik.HTMLMerger.HTMLMerger render = new Ixvivik.HTMLMerger.HTMLMerger();
                    // The page is rebuilt from DataStore after the removal so the deleted item no
                    // longer shows.
                    var cat = DataStore.Categories.Where(a => a.Key.ProjectID == ViewController.CurrentProject.newId)
                            .ToDictionary(p => p.Key, p => p.Value);
                    string html = render.Render("CSHTML//Preview", cat);
                    wkWebView.LoadHtmlString(html, null);
                }
            }
        }

        /// <summary>
        /// Disposes each outlet and sets it to null, so a second call skips it.
        /// </summary>
        void ReleaseDesignerOutlets()
        {
            if (rtbText != null)
            {
                rtbText.Dispose();
                rtbText = null;
            }

            if (wkvText != null)
            {
                wkvText.Dispose();
                wkvText = null;
            }
        }
    }
}
