// Stand-in for Xamarin.Mac's AppKit windows and controllers (headless), written from the callers in this
// repository. Windows open and close through NSApplication's host state; <Class> in "window opened/closed: <Class>"
// is the window controller's (unless a plain NSWindowController), else the content view controller's, else the
// window's. Close runs ViewWillDisappear and ViewDidDisappear. NSScreen.MainScreen is the stand-in screen (CoreGraphics.cs).
using System;
using CoreGraphics;
using Foundation;

namespace AppKit;

public enum NSWindowLevel : long { Normal = 0, Floating = 3, ModalPanel = 8, Status = 25, ScreenSaver = 1000 }

/// <summary>
/// Only four of AppKit's style mask flags are declared here; Miniaturizable (4) and the others are
/// missing.
/// </summary>
[Flags] public enum NSWindowStyle : ulong { Borderless = 0, Titled = 1, Closable = 2, Resizable = 8 }
public enum NSBackingStore : ulong { Buffered = 2 }

public class NSViewController : NSResponder
{
    NSView view;
    NSStoryboard storyboard;
    bool viewLoaded;

    public NSViewController() { }
    public NSViewController(IntPtr handle) : base(handle) { }
    public NSViewController(NSCoder coder) : base(coder) { }

    public NSView View
    {
        // Reading View here makes a blank 480x270 view and runs no ViewDidLoad, which only
        // LoadViewIfNeeded calls; in AppKit, reading view runs loadView and then viewDidLoad.
        get => view ?? (View = new NSView(new CGRect(0, 0, 480, 270)));
        set { if (view?.ViewController == this) view.ViewController = null; view = value; if (value != null) value.ViewController = this; }
    }

    public NSStoryboard Storyboard { get => storyboard ?? NSStoryboard.MainStoryboard; set => storyboard = value; }
    public string Title { get; set; }
    public virtual NSObject RepresentedObject { get; set; }
    public bool ViewLoaded => viewLoaded;

    public void LoadViewIfNeeded() { if (!viewLoaded) { viewLoaded = true; ViewDidLoad(); } }

    public virtual void ViewDidLoad() { }
    public virtual void ViewWillAppear() { }
    public virtual void ViewDidAppear() { }
    public virtual void ViewWillDisappear() { }
    public virtual void ViewDidDisappear() { }
    public virtual void ViewDidLayout() { }

    public void PresentViewControllerAsModalWindow(NSViewController viewController) =>
        NSApplication.ShowViewController(viewController, true);
}

public class NSWindow : NSResponder
{
    CGRect frame = new(0, 0, 480, 270);
    NSView contentView;
    NSViewController contentViewController;

    public NSWindow() { }
    public NSWindow(CGRect contentRect, NSWindowStyle aStyle, NSBackingStore bufferingType, bool deferCreation)
    {
        frame = contentRect;
        StyleMask = aStyle;
    }

    public event EventHandler WillClose;

    public CGRect Frame => frame;
    public NSWindowLevel Level { get; set; }
    public string Title { get; set; } = "";
    public NSWindowStyle StyleMask { get; set; } = NSWindowStyle.Titled | NSWindowStyle.Closable | NSWindowStyle.Resizable;
    public NSColor BackgroundColor { get; set; } = NSColor.WindowBackground;
    public CGSize MinSize { get; set; }
    public CGSize MaxSize { get; set; } = new CGSize(float.MaxValue, float.MaxValue);
    public bool IgnoresMouseEvents { get; set; }
    public bool IsOpaque { get; set; } = true;
    public bool IsVisible { get; internal set; }
    public NSScreen Screen => NSScreen.MainScreen;
    public NSWindowController WindowController { get; internal set; }

    // Setting ContentView sizes the view to the window; setting ContentViewController sizes the window to its view.
    public NSView ContentView
    {
        get => contentView;
        set { SetContent(value); SetFrame(frame, false); }
    }

    public NSViewController ContentViewController
    {
        get => contentViewController;
        set { contentViewController = value; frame = new CGRect(frame.Location, value.View.Frame.Size); SetContent(value.View); }
    }

    void SetContent(NSView view)
    {
        if (contentView?.window == this) contentView.window = null;
        if ((contentView = view) != null) view.window = this;
    }

    public void SetFrame(CGRect frameRect, bool display)
    {
        frame = frameRect;
        if (contentView != null) contentView.Frame = new CGRect(0, 0, frame.Width, frame.Height);
    }

    public void OrderFront(NSObject sender) { if (!IsVisible) NSApplication.Opened(this, false); }

    public void Close()
    {
        if (!IsVisible) return;
        NSApplication.Say("window closed: " + NSApplication.NameOf(this));
        WillClose?.Invoke(this, EventArgs.Empty);
        contentViewController?.ViewWillDisappear();
        NSApplication.Closed(this);
        contentViewController?.ViewDidDisappear();
    }
}

public class NSPanel : NSWindow { }

public class NSWindowController : NSResponder
{
    NSWindow window;

    public NSWindowController() { }
    public NSWindowController(NSWindow window) { Window = window; }

    public NSWindow Window
    {
        get => window;
        set { window = value; if (value != null) value.WindowController = this; }
    }

    public virtual void ShowWindow(NSObject sender) { if (window != null) NSApplication.Show(window, false); }

    public virtual void Close() => window?.Close();
}

public class NSScreen : NSObject
{
    static NSScreen main;
    NSScreen(CGRect frame) { Frame = frame; }

    public static NSScreen MainScreen => main ?? (main = new NSScreen(CGImage.ScreenFrame()));
    public CGRect Frame { get; }
}
