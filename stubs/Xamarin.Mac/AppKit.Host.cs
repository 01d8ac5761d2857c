// Stand-in for Xamarin.Mac's AppKit application, storyboard, workspace, alert and panels (headless), written from
// the callers in this repository. Hooks for the runtime (command loop, storyboard loader):
//   NSApplication.PostToMainThread / RunPendingMainThreadWork() / MainThreadWorkQueued: the main-thread queue.
//   NSApplication.OpenWindows, ModalStack (top = last), FrontWindow, MainWindow; ShowViewController(vc, modal) and
//     Show(window, modal): ViewDidLoad once, ViewWillAppear, "window opened: <Class>[ (modal)]", ViewDidAppear.
//   NSApplication.SharedApplication.SendAction(selector, target, sender): to the [Action]/[Export] method of target,
//     else along the responder chain (views, their controllers, key and main window and their controllers, app, delegate).
//   NSStoryboard.InstantiateHook: what InstantiateControllerWithIdentifier calls (by default AppKit.Storyboard.cs).
//   NSAlert.Answers: RunModal's queued answers (default 1000, the first button).
//   NSSavePanel.Answers (save and open panels): a path, or null = cancel; nothing queued = cancel.
//   NSApplication.Main(args): AppKit.Storyboard.cs; the command loop: AppKit.Commands.cs.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Runtime.ExceptionServices;
using System.Threading;
using Foundation;
using ObjCRuntime;

namespace AppKit;

public partial class NSApplication : NSResponder
{
    static readonly ConcurrentQueue<Action> mainQueue = new();
    static readonly AutoResetEvent workQueued = new(false);
    static NSApplication shared;

    public static readonly List<NSWindow> OpenWindows = new();
    public static readonly List<NSWindow> ModalStack = new();
    public static Thread MainThread { get; private set; }
    public static NSWindow MainWindow { get; internal set; }
    internal static StringBuilder Transcript;

    public static NSApplication SharedApplication => shared ?? (shared = new NSApplication());
    public NSApplicationDelegate Delegate { get; set; }

    public static void Init() => MainThread ??= Thread.CurrentThread;

    /// <summary>
    /// Empty body: AppKit brings the app to the front here, but nothing happens in this stub.
    /// </summary>
    public void ActivateIgnoringOtherApps(bool flag) { }

    /// <summary>
    /// AppKit first asks the delegate's ApplicationShouldTerminate, which can cancel the quit. This
    /// stub never asks and always notifies WillTerminate, then exits with code 0.
    /// </summary>
    public void Terminate(NSObject sender)
    {
        Delegate?.WillTerminate(new NSNotification("NSApplicationWillTerminateNotification"));
        Say("app terminated");
        Environment.Exit(0);
    }

    internal static void Say(string line) { lock (mainQueue) { Console.Out.WriteLine(line); Console.Out.Flush(); Transcript?.AppendLine(line); } }

    /// <summary>
    /// Until Init runs, MainThread is null, so every thread counts as the main thread. AppKit has
    /// one fixed main thread.
    /// </summary>
    public static bool IsMainThread => MainThread == null || MainThread == Thread.CurrentThread;
    public static WaitHandle MainThreadWorkQueued => workQueued;

    public static void PostToMainThread(Action action) { mainQueue.Enqueue(action); workQueued.Set(); }

    public static void InvokeOnMainThreadAndWait(Action action)
    {
        if (IsMainThread) { action(); return; }
        Exception error = null;
        using (var done = new ManualResetEventSlim(false))
        {
            PostToMainThread(() => { try { action(); } catch (Exception e) { error = e; } finally { done.Set(); } });
            done.Wait();
        }
        if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
    }

    public static int RunPendingMainThreadWork()
    {
        int count = 0;
        for (; mainQueue.TryDequeue(out var action); count++) action();
        return count;
    }

    public static NSWindow FrontWindow =>
        ModalStack.Count > 0 ? ModalStack[ModalStack.Count - 1] : OpenWindows.LastOrDefault(w => !w.IgnoresMouseEvents);

    internal static string NameOf(NSWindow w) => (w.WindowController?.GetType() is { } t && t != typeof(NSWindowController) ? t
        : w.ContentViewController?.GetType() ?? w.GetType()).Name;

    internal static void Opened(NSWindow w, bool modal)
    {
        OpenWindows.Add(w);
        if (modal) ModalStack.Add(w);
        w.IsVisible = true;
        Say("window opened: " + NameOf(w) + (modal ? " (modal)" : ""));
    }

    internal static void Closed(NSWindow w) { OpenWindows.Remove(w); ModalStack.Remove(w); w.IsVisible = false; }

    public static NSWindow ShowViewController(NSViewController vc, bool modal)
    {
        var window = vc.View.Window;
        if (window?.IsVisible != true || window.ContentViewController != vc) Show(window = new NSWindow { ContentViewController = vc, Title = vc.Title ?? "" }, modal);
        return window;
    }

    public static void Show(NSWindow window, bool modal)
    {
        var vc = window.ContentViewController;
        if (window.IsVisible) return;
        vc?.LoadViewIfNeeded();
        vc?.ViewWillAppear();
        Opened(window, modal);
        vc?.ViewDidAppear();
    }

    public bool SendAction(Selector action, NSObject target, NSObject sender)
    {
        if (action == null) return false;
        foreach (var t in target != null ? new[] { target } : ResponderChain(sender))
        {
            var method = FindExport(t.GetType(), action.Name);
            if (method == null) continue;
            try { method.Invoke(t, method.GetParameters().Length == 0 ? null : new object[] { sender }); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
            return true;
        }
        return false;
    }

    static IEnumerable<NSObject> ResponderChain(NSObject sender)
    {
        for (var v = sender as NSView; v != null; v = v.Superview)
        {
            yield return v;
            if (v.ViewController != null) yield return v.ViewController;
        }
        foreach (var window in new[] { (sender as NSView)?.Window ?? FrontWindow, MainWindow?.IsVisible == true ? MainWindow : null }.Distinct())
        {
            if (window == null) continue;
            yield return window;
            if (window.WindowController != null) yield return window.WindowController;
            if (window.ContentViewController != null) yield return window.ContentViewController;
        }
        yield return SharedApplication;
        if (SharedApplication.Delegate != null) yield return SharedApplication.Delegate;
    }

    static MethodInfo FindExport(Type type, string selector)
    {
        const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        for (var t = type; t != null; t = t.BaseType)
            foreach (var m in t.GetMethods(flags))
                if (m.GetCustomAttributes<ExportAttribute>(false).Any(a => a.Selector == selector)) return m;
        return null;
    }
}

public class NSApplicationDelegate : NSObject
{
    public virtual void DidFinishLaunching(NSNotification notification) { }
    public virtual void WillTerminate(NSNotification notification) { }
}

public class NSStoryboard : NSObject
{
    public static Func<NSStoryboard, string, NSObject> InstantiateHook = StandInStoryboard.Instantiate;
    public static NSStoryboard MainStoryboard { get; set; } = new NSStoryboard("Main");

    public NSStoryboard(string name) { Name = name; }
    public string Name { get; }

    public NSObject InstantiateControllerWithIdentifier(string identifier) => InstantiateHook(this, identifier);
}

public class NSWorkspace : NSObject
{
    public static NSWorkspace SharedWorkspace { get; } = new NSWorkspace();

    /// <summary>
    /// Nothing is launched and true is always returned. AppKit returns false when the file or URL
    /// cannot be opened.
    /// </summary>
    public bool OpenFile(string fullPath) { NSApplication.Say("workspace: open " + fullPath); return true; }
    public bool OpenUrl(NSUrl url) { NSApplication.Say("workspace: open " + url); return true; }
}

public enum NSAlertStyle : ulong { Warning = 0, Informational = 1, Critical = 2 }

public class NSAlert : NSObject
{
    public static readonly ConcurrentQueue<int> Answers = new();
    public string MessageText { get; set; } = "";
    public string InformativeText { get; set; } = "";
    public NSAlertStyle AlertStyle { get; set; }
    public NSWindow Window { get; } = new NSPanel();
    /// <summary>
    /// The button is not added to the alert, so RunModal never checks an answer against the
    /// buttons. AppKit returns 1000 for the first added button, 1001 for the second, and so on.
    /// </summary>
    public NSButton AddButton(string title) => new() { Title = title };

    public nint RunModal()
    {
        NSApplication.Say("alert: " + MessageText + " | " + InformativeText);
        return Answers.TryDequeue(out int answer) ? answer : 1000;
    }
}

public class NSSavePanel : NSPanel
{
    public static readonly ConcurrentQueue<string> Answers = new();

    public string[] AllowedFileTypes { get; set; }
    public string NameFieldStringValue { get; set; } = "";
    public string Prompt { get; set; }
    public NSUrl Url { get; private set; }

    public nint RunModal()
    {
        string kind = this is NSOpenPanel ? "open panel" : "save panel";
        if (!Answers.TryDequeue(out string answer) || string.IsNullOrEmpty(answer))
        {
            NSApplication.Say(kind + ": cancel");
            Url = null;
            return 0;
        }
        string path = Path.GetFullPath(answer);
        if (!(this is NSOpenPanel))
        {
            if (Directory.Exists(path) && !string.IsNullOrEmpty(NameFieldStringValue)) path = Path.Combine(path, NameFieldStringValue);
            var types = AllowedFileTypes ?? new string[0];
            if (types.Length > 0 && !types.Any(t => path.EndsWith("." + t, StringComparison.OrdinalIgnoreCase))) path += "." + types[0];
        }
        Url = NSUrl.FromFilename(path);
        NSApplication.Say(kind + ": " + path);
        return 1;
    }
}

public class NSOpenPanel : NSSavePanel
{
    public bool CanChooseFiles { get; set; } = true;
    public bool CanChooseDirectories { get; set; }
}
