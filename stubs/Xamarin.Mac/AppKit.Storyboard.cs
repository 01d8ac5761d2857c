// Stand-in for AppKit's storyboard loading and NSApplication.Main, written from the callers in this repository.
// Main: Info.plist's NSMainStoryboardFile names <name>.storyboard (current folder, then the app's); its AppDelegate
// customObject becomes the delegate; the initialViewController is instantiated (AwakeFromNib), DidFinishLaunching
// runs, its window opens as the main window (ViewDidLoad, ViewWillAppear, ViewDidAppear); then StandInCommands.Run.
// The storyboard: a plain subset of Xcode's XML (as in the app's Main.storyboard): scenes of viewController and
// windowController (customClass = a [Register] name, storyboardIdentifier), views by AppKit class (button, textField,
// comboBox, box, tableView...) with frames, subviews and their cells' attributes; connections: outlet, action (its
// target a scene object, else the responder chain) and segue (kind relationship: window content; show; else modal).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Xml.Linq;
using CoreGraphics;
using Foundation;
using ObjCRuntime;

namespace AppKit;

public partial class NSApplication
{
    public static void Main(string[] args)
    {
        Init();
        // Without NSMainStoryboardFile this stub still loads Main.storyboard, whereas AppKit loads
        // no storyboard when Info.plist names none.
        var board = NSStoryboard.MainStoryboard = new NSStoryboard(NSBundle.MainBundle.InfoDictionary?["NSMainStoryboardFile"]?.ToString() ?? "Main");
        var doc = StandInStoryboard.Document(board);
        SharedApplication.Delegate = StandInStoryboard.AppDelegate(doc);
        var first = StandInStoryboard.Initial(doc);
        SharedApplication.Delegate?.DidFinishLaunching(new NSNotification("NSApplicationDidFinishLaunchingNotification"));
        Show(MainWindow = (first as NSWindowController)?.Window ?? new NSWindow { ContentViewController = (NSViewController)first }, false);
        StandInCommands.Run(Console.In);
    }
}

static class StandInStoryboard
{
    static readonly Dictionary<string, XDocument> docs = new();
    static readonly Dictionary<string, Type> registered = new();

    static string A(XElement e, string name) => (string)e?.Attribute(name);

    internal static XDocument Document(NSStoryboard board)
    {
        lock (docs) return docs.TryGetValue(board.Name, out var doc) ? doc : docs[board.Name] = XDocument.Load(StandIn.Find(board.Name + ".storyboard")
            ?? throw new FileNotFoundException("Storyboard not found: " + board.Name + ".storyboard"));
    }

    static XElement Controller(XDocument doc, string attribute, string value) => doc.Descendants().FirstOrDefault(e => A(e, attribute) == value
        && e.Name.LocalName.EndsWith("Controller")) ?? throw new InvalidOperationException("Storyboard doesn't contain a controller with " + attribute + " '" + value + "'");

    internal static NSObject Instantiate(NSStoryboard board, string identifier) => Instantiate(Controller(Document(board), "storyboardIdentifier", identifier));

    internal static NSObject Initial(XDocument doc) => Instantiate(Controller(doc, "id", A(doc.Root, "initialViewController")));

    internal static NSApplicationDelegate AppDelegate(XDocument doc) => doc.Descendants("customObject")
        .Where(e => typeof(NSApplicationDelegate).IsAssignableFrom(Registered(A(e, "customClass") ?? "") ?? typeof(object))).Select(New).Cast<NSApplicationDelegate>().FirstOrDefault();

    // The application scene's menu items (with its delegate, when NSApplication.Main has not made it).
    internal static IEnumerable<XElement> MenuItems()
    {
        var doc = Document(NSStoryboard.MainStoryboard);
        NSApplication.SharedApplication.Delegate ??= AppDelegate(doc);
        return doc.Descendants("menuItem").Where(e => e.Element("connections") != null);
    }

    // A menu item's action (along the responder chain) or segue: "" when done, else why not.
    internal static string Activate(XElement item, NSObject sender)
    {
        var c = item.Element("connections").Elements().First();
        if (c.Name == "segue") { Segue.For(c).Perform(sender); return ""; }
        return NSApplication.SharedApplication.SendAction(new Selector(A(c, "selector")), null, sender) ? "" : "error: nothing handles " + A(c, "selector");
    }

    internal static NSObject Instantiate(XElement scene)
    {
        var ids = new Dictionary<object, NSObject>(); // by element and by id
        var owner = ids[scene] = ids[A(scene, "id")] = New(scene);
        if (owner is NSViewController vc)
        {
            vc.Title = A(scene, "title");
            if (scene.Element("view") is XElement v) vc.View = Build(v, ids);
        }
        else if (owner is NSWindowController wc && scene.Element("window") is XElement w)
            wc.Window = new NSWindow(Rect(w, "contentRect"), NSWindowStyle.Titled | NSWindowStyle.Closable | NSWindowStyle.Resizable, NSBackingStore.Buffered, false) { Title = A(w, "title") ?? "" };
        foreach (var x in scene.Descendants("connections").SelectMany(c => c.Elements()))
        {
            ids.TryGetValue(x.Parent.Parent, out var source);
            ids.TryGetValue(A(x, "destination") ?? A(x, "target") ?? "", out var target);
            if (x.Name == "outlet") SetOutlet(source, A(x, "property"), target);
            else if (source is NSControl control)
            {
                control.Target = x.Name == "segue" ? Segue.For(x) : target;
                control.Action = new Selector(x.Name == "segue" ? "perform:" : A(x, "selector"));
            }
            else if (A(x, "kind") == "relationship" && source is NSWindowController wc)
                wc.Window.ContentViewController = (NSViewController)Instantiate(Controller(x.Document, "id", A(x, "destination")));
        }
        foreach (var o in ids.Values.Distinct().Reverse()) o.AwakeFromNib();
        return owner;
    }

    static NSView Build(XElement e, Dictionary<object, NSObject> ids)
    {
        string kind = e.Name.LocalName, title = Cell(e, "title");
        var type = typeof(NSView).Assembly.GetType("AppKit.NS" + char.ToUpper(kind[0]) + kind.Substring(1));
        var v = (NSView)New(e, type != null && typeof(NSView).IsAssignableFrom(type) ? type : kind == "webView" ? typeof(WebKit.WebView) : typeof(NSView));
        ids[e] = ids[(object)A(e, "id") ?? e] = v;
        v.Frame = Rect(e, "frame");
        v.Hidden = A(e, "hidden") == "YES";
        if (v is NSControl control) control.Enabled = Cell(e, "enabled") != "NO";
        switch (v)
        {
            case NSButton b:
                b.Title = title ?? "";
                if (Cell(e, "type") == "check") b.SetButtonType(NSButtonType.Switch);
                if (Cell(e, "state") == "on") b.State = NSCellStateValue.On;
                break;
            case NSTextField f:
                foreach (var item in e.Descendants("objectValues").Elements()) ((NSComboBox)f).Add(new NSString(item.Value));
                f.StringValue = title;
                f.PlaceholderString = Cell(e, "placeholderString");
                f.Editable = Cell(e, "editable") == "YES";
                break;
            case NSBox box: box.Title = title ?? ""; break;
            case NSColorWell well when e.Element("color") is XElement c:
                well.Color = NSColor.FromRgba(Number(c, "red"), Number(c, "green"), Number(c, "blue"), Number(c, "alpha", 1));
                break;
            case NSTableView table:
                foreach (var c in e.Descendants("tableColumn"))
                    table.AddColumn(new NSTableColumn(A(c, "identifier") ?? "") { Title = Cell(c, "title") ?? "", Width = Number(c, "width", 100) });
                break;
        }
        foreach (var child in Children(e)) v.AddSubview(Build(child, ids));
        return v;
    }

    static IEnumerable<XElement> Children(XElement e) => e.Elements().SelectMany(c => c.Name == "subviews" ? c.Elements()
        : c.Name == "view" && A(c, "key") == "contentView" ? Children(c) : Enumerable.Empty<XElement>());

    // An attribute of the element, else of its cell (buttonCell, textFieldCell, tableHeaderCell...).
    static string Cell(XElement e, string name) => A(e, name) ?? e.Elements().Where(c => c.Name.LocalName.EndsWith("Cell")).Select(c => A(c, name)).FirstOrDefault(a => a != null);

    static double Number(XElement e, string name, double otherwise = 0) =>
        double.TryParse(A(e, name), NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : otherwise;

    static CGRect Rect(XElement e, string key) => e.Elements("rect").FirstOrDefault(r => A(r, "key") == key) is XElement r
        ? new CGRect(Number(r, "x"), Number(r, "y"), Number(r, "width"), Number(r, "height")) : new CGRect(0, 0, 480, 270);

    static void SetOutlet(NSObject owner, string name, NSObject value)
    {
        const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        for (var t = owner?.GetType(); t != null; t = t.BaseType)
        {
            if (t.GetProperty(name, flags) is PropertyInfo p) p.SetValue(owner, value);
            else if (t.GetField(name, flags) is FieldInfo f) f.SetValue(owner, value);
            else continue;
            if (value is NSView v) v.Name = name;
            return;
        }
        throw new InvalidOperationException("Storyboard outlet " + name + " not found on " + owner?.GetType().Name);
    }

    // An element's object: its customClass by [Register] name, else its AppKit class; made with (IntPtr) when it can be.
    internal static NSObject New(XElement e) => New(e, e.Name == "windowController" ? typeof(NSWindowController) : e.Name == "viewController" ? typeof(NSViewController) : typeof(NSObject));

    static NSObject New(XElement e, Type type)
    {
        // An unknown customClass throws here, whereas Cocoa logs an unknown class in the Interface
        // Builder file and makes the element's base class instead.
        if (A(e, "customClass") is string name) type = Registered(name) ?? throw new InvalidOperationException("Unknown class in storyboard: " + name);
        try
        {
            var handle = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(IntPtr) }, null);
            return (NSObject)(handle != null ? handle.Invoke(new object[] { IntPtr.Zero }) : Activator.CreateInstance(type, true));
        }
        catch (TargetInvocationException x) { ExceptionDispatchInfo.Capture(x.InnerException).Throw(); throw; }
    }

    static Type Registered(string name)
    {
        lock (registered)
        {
            if (!registered.ContainsKey(name))
                foreach (var t in AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic).SelectMany(a =>
                    { try { return a.GetTypes(); } catch (ReflectionTypeLoadException x) { return x.Types.Where(t => t != null).ToArray(); } }))
                    if (t.GetCustomAttribute<RegisterAttribute>(false)?.Name is string n && !registered.ContainsKey(n)) registered[n] = t;
            return registered.TryGetValue(name, out var type) ? type : null;
        }
    }

    // A segue (a control's target): performing it presents a new destination controller (kind show: not modal).
    internal sealed class Segue : NSObject
    {
        XElement segue;
        internal static Segue For(XElement segue) => new() { segue = segue };
        internal string Destination => A(Controller(segue.Document, "id", A(segue, "destination")), "customClass");

        [Export("perform:")]
        internal void Perform(NSObject sender)
        {
            var o = Instantiate(Controller(segue.Document, "id", A(segue, "destination")));
            if (o is NSWindowController wc) NSApplication.Show(wc.Window, A(segue, "kind") != "show");
            else NSApplication.ShowViewController((NSViewController)o, A(segue, "kind") != "show");
        }
    }
}
