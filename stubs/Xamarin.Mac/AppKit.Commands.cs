// Stand-in for the user's hands: line commands, read from stdin by NSApplication.Main (StandInCommands.Run: echoed
// "> line", main-thread work run between them, the end of input ends the app), or run by a test with
// StandInCommands.Execute(line), which returns what was printed (errors begin "error:", refusals "refused:").
//   dump                        the open windows, the front one and each of its controls (kind, address, values...), custom boxes (fill)
//   type <control> <text>       sets an editable text field's or combo box's text
//   click <control>             clicks a button or check box: its Activated handlers, else its action or segue
//   choose <combo> <item>       selects a combo box item by its text, else its index (0 = first)
//   colour <well> #RRGGBB[AA]   sets a colour well's colour (calibrated RGB) and raises its Activated
//   check <checkbox> on|off     clicks a check box when its state differs
//   pick <table> <row>          selects a table row (0 = first)
//   menu [<item>]               a menu item's action (along the responder chain) or segue; alone: lists the items
//   close                       closes the front window
//   drag <x> <y> <w> <h>        mouse down at (x, y), up at (x+w, y+h) on the front window (screen, origin top left)
//   post <handler> <message>    posts a script message to the front window's WKWebView
//   wait <ms>                   runs main-thread work for that long
//   answer <n>                  answers the next alert with its n-th button (by default: the first)
//   panel <path> | panel cancel answers the next open or save panel
//   quit                        ends the app
// Address: a control's outlet name, else its title, placeholder or label, else its action (btnRegister for
// btnRegister:), else its kind (button...), or the start of one; name#n: the n-th of equal names; in quotes when it
// has spaces and text follows. Modal is modal: a control of another window, or a menu item, is refused.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using CoreGraphics;
using Foundation;
using WebKit;

namespace AppKit;

public static class StandInCommands
{
    public static void Run(TextReader input)
    {
        var lines = new BlockingCollection<string>();
        new Thread(() => { for (string l; (l = input.ReadLine()) != null;) lines.Add(l); lines.CompleteAdding(); }) { IsBackground = true }.Start();
        for (Drain(); !lines.IsCompleted; Drain())
            if (lines.TryTake(out var line, 25) && line.Trim() != "") { NSApplication.Say("> " + line.Trim()); Execute(line); }
        Drain();
        NSApplication.SharedApplication.Terminate(null);
    }

    public static string Execute(string line)
    {
        var said = NSApplication.Transcript = new StringBuilder();
        Safely(() => { string answer = Do(line.Trim()); if (answer != "") NSApplication.Say(answer); });
        NSApplication.Transcript = null;
        return said.ToString().TrimEnd();
    }

    static void Drain() => Safely(() => NSApplication.RunPendingMainThreadWork());

    // As AppKit's run loop does, an exception in an event handler is reported, and the app goes on.
    static void Safely(Action action)
    {
        try { action(); }
        catch (Exception e)
        {
            if (e is TargetInvocationException { InnerException: { } inner }) e = inner;
            NSApplication.Say("exception: " + e.GetType().Name + ": " + e.Message);
            Console.Error.WriteLine(e);
        }
    }

    static string Do(string line)
    {
        if (line == "" || line[0] == '#') return "";
        var words = line.Split(new[] { ' ' }, 2);
        string rest = words.Length > 1 ? words[1].Trim() : "";
        var front = NSApplication.FrontWindow;
        switch (words[0])
        {
            case "dump": return Dump(front);
            case "type": return With<NSTextField>(rest, (f, text) => !f.Editable ? "error: not editable" : Set(() => f.StringValue = text));
            case "click": return With<NSControl>(Unquote(rest), "", (c, _) => Set(() => c.PerformClick(c)));
            case "choose":
                return With<NSComboBox>(rest, (c, item) =>
                {
                    int i = Enumerable.Range(0, (int)c.Count).Where(n => c.GetItemObject(n)?.ToString() == item).DefaultIfEmpty(-1).First();
                    if (i < 0 && !int.TryParse(item, out i) || i < 0 || i >= c.Count) return "error: no item " + item;
                    return Set(() => c.SelectItem(i));
                });
            case "colour":
                return With<NSColorWell>(rest, (w, hex) =>
                {
                    string v = hex.TrimStart('#') + (hex.TrimStart('#').Length == 6 ? "FF" : "");
                    if (!Regex.IsMatch(v, "^[0-9A-Fa-f]{8}$")) return "error: not a colour: " + hex;
                    double P(int i) => Convert.ToInt32(v.Substring(i, 2), 16) / 255.0;
                    w.Color = NSColor.FromRgba(P(0), P(2), P(4), P(6));
                    return Set(() => w.PerformClick(w));
                });
            case "check":
                return With<NSButton>(rest, (b, state) => b.ButtonType != NSButtonType.Switch ? "error: not a check box"
                    : state != "on" && state != "off" ? "error: on or off" : (b.State == NSCellStateValue.On) == (state == "on") ? "" : Set(() => b.PerformClick(b)));
            case "pick":
                return With<NSTableView>(rest, (t, row) => int.TryParse(row, out int r) && r >= 0 && r < t.RowCount ? Set(() => t.SelectRow(r, false)) : "error: no row " + row);
            case "menu":
                var items = StandInStoryboard.MenuItems().ToList();
                if (rest == "") return "menu: " + string.Join(" | ", items.Select(i => (string)i.Attribute("title")));
                if (NSApplication.ModalStack.Count > 0) return Refused();
                var item = Match(items, i => new[] { (string)i.Attribute("title") }, Unquote(rest));
                return item == null ? "error: no menu item " + rest : StandInStoryboard.Activate(item, new NSObject());
            case "close":
                return front == null ? "error: no window is open" : Set(front.Close);
            case "drag":
                var n = rest.Split(' ').Select(s => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : double.NaN).ToArray();
                if (n.Length != 4 || n.Any(double.IsNaN)) return "error: drag <x> <y> <w> <h>";
                if (front?.ContentView == null) return "error: no window is open";
                double height = NSScreen.MainScreen.Frame.Height;
                NSEvent At(double x, double y) => new NSEvent(new CGPoint(x - front.Frame.X, height - y - front.Frame.Y));
                front.ContentView.MouseDown(At(n[0], n[1]));
                front.ContentView.MouseUp(At(n[0] + n[2], n[1] + n[3]));
                return "";
            case "post":
                var web = front == null ? null : Views(front).OfType<WKWebView>().FirstOrDefault();
                var post = rest.Split(new[] { ' ' }, 2);
                return web == null ? "error: no web view in the front window"
                    : web.PostScriptMessage(post[0], post.Length > 1 ? post[1] : "") ? "" : "error: no script message handler " + post[0];
            case "wait":
                if (!int.TryParse(rest, out int ms)) return "error: wait <ms>";
                for (var until = DateTime.UtcNow.AddMilliseconds(ms); ;)
                {
                    Drain();
                    var left = (until - DateTime.UtcNow).TotalMilliseconds;
                    if (left <= 0) return "";
                    NSApplication.MainThreadWorkQueued.WaitOne((int)left);
                }
            case "answer":
                return int.TryParse(rest, out int button) && button > 0 ? Set(() => NSAlert.Answers.Enqueue(999 + button)) : "error: answer <button number 1..n>";
            case "panel":
                return rest == "" ? "error: panel <path> | panel cancel" : Set(() => NSSavePanel.Answers.Enqueue(rest == "cancel" ? null : Unquote(rest)));
            case "quit":
                return Set(() => NSApplication.SharedApplication.Terminate(null));
        }
        return "error: unknown command " + words[0];
    }

    static string Set(Action action) { action(); return ""; }

    static string Refused() => "refused: modal window " + NSApplication.NameOf(NSApplication.ModalStack.Last()) + " is open";

    // Finds the control that "<address> <text>" names (the address quoted when it has spaces) and acts on it with the text.
    static string With<T>(string rest, Func<T, string, string> act) where T : NSView
    {
        int end = rest.StartsWith("\"") && rest.IndexOf('"', 1) > 0 ? rest.IndexOf('"', 1) + 1 : (rest + " ").IndexOf(' ');
        return With(Unquote(rest.Substring(0, end)), rest.Substring(end).Trim(), act);
    }

    static string With<T>(string address, string text, Func<T, string, string> act) where T : NSView
    {
        if (address == "") return "error: which control?";
        var front = NSApplication.FrontWindow;
        if (front == null) return "error: no window is open";
        var m = Regex.Match(address, @"^(.+)#(\d+)$");
        int nth = m.Success ? int.Parse(m.Groups[2].Value) : 1;
        foreach (var window in NSApplication.OpenWindows.AsEnumerable().Reverse().Where(w => w != front && !w.IgnoresMouseEvents).Prepend(front))
        {
            var views = Views(window);
            var found = Match(views, Keys, m.Success ? m.Groups[1].Value : address, nth);
            if (found == null) continue;
            if (window != front && NSApplication.ModalStack.Count > 0) return Refused();
            if (found is not T control) return "error: " + address + " is a " + Kind(found);
            if (Hidden(found)) return "error: " + address + " is hidden";
            if (found is NSControl { Enabled: false }) return "error: " + address + " is disabled";
            return act(control, text);
        }
        return "error: no control " + address + " in " + NSApplication.NameOf(front);
    }

    static string Unquote(string s) => s.Length > 1 && s.StartsWith("\"") && s.EndsWith("\"") ? s.Substring(1, s.Length - 2) : s;

    static T Match<T>(IList<T> all, Func<T, IEnumerable<string>> keys, string name, int nth = 1) where T : class
    {
        string Norm(string s) => s.Replace("…", "...").Trim().ToLowerInvariant();
        name = Norm(name);
        // dump's names first (name#n is dump's n-th), then any key
        var hits = all.Where(x => keys(x).Take(1).Any(k => Norm(k) == name)).ToList();
        if (hits.Count < nth) hits = all.Where(x => keys(x).Any(k => Norm(k) == name)).ToList();
        if (hits.Count == 0) hits = all.Where(x => keys(x).Any(k => Norm(k).StartsWith(name))).ToList();
        return hits.Count >= nth ? hits[nth - 1] : null;
    }

    static List<NSView> Views(NSWindow window)
    {
        var list = new List<NSView>();
        void Walk(NSView v) { foreach (var s in v.Subviews) { list.Add(s); Walk(s); } }
        if (window.ContentView != null) Walk(window.ContentView);
        return list;
    }

    static IEnumerable<string> Keys(NSView v) => new[] { v.Name, Label(v),
        (v as NSControl)?.Action?.Name is string a && a != "perform:" ? a.TrimEnd(':') : null, Kind(v) }.Where(k => !string.IsNullOrEmpty(k));

    static string Label(NSView v) => v is NSButton b ? b.Title : v is NSBox x ? x.Title : v is NSTextField f ? f.PlaceholderString ?? (f.Editable ? null : f.StringValue) : null;

    static string Kind(NSView v)
    {
        if (v is NSButton { ButtonType: NSButtonType.Switch }) return "checkbox";
        var t = v.GetType();
        while (t.Assembly != typeof(NSView).Assembly) t = t.BaseType;
        return t == typeof(WKWebView) ? "wkWebView" : char.ToLower(t.Name[t.Name.StartsWith("NS") ? 2 : 0]) + t.Name.Substring(t.Name.StartsWith("NS") ? 3 : 1);
    }

    static bool Hidden(NSView v) => v != null && (v.Hidden || Hidden(v.Superview));

    static string Dump(NSWindow front)
    {
        var s = new StringBuilder("windows: " + string.Join(", ", NSApplication.OpenWindows.Where(w => !w.IgnoresMouseEvents)
            .Select(w => NSApplication.NameOf(w) + (NSApplication.ModalStack.Contains(w) ? " (modal)" : ""))));
        if (front == null) return s.ToString();
        s.Append("\nfront window: " + NSApplication.NameOf(front) + " \"" + front.Title + "\"" + (NSApplication.ModalStack.Contains(front) ? " (modal)" : ""));
        var views = Views(front);
        foreach (var v in views.Where(v => v is NSControl or NSTextView or WKWebView or WebView or NSBox { BoxType: NSBoxType.Custom } || v.Name != null))
        {
            string name = Keys(v).First();
            var same = views.Where(o => Keys(o).First() == name).ToList();
            s.Append("\n  " + Kind(v) + " " + (name.Contains(' ') ? "\"" + name + "\"" : name) + (same.Count > 1 ? "#" + (same.IndexOf(v) + 1) : ""));
            switch (v)
            {
                case NSButton b:
                    s.Append((b.Title == name ? "" : " " + Q(b.Title)) + (b.ButtonType == NSButtonType.Switch ? b.State == NSCellStateValue.On ? " on" : " off" : ""));
                    break;
                case NSComboBox c:
                    s.Append(" = " + Q(c.StringValue) + " items [" + string.Join(", ", Enumerable.Range(0, (int)c.Count).Select(i => c.GetItemObject(i)))
                        + "] selected " + c.SelectedIndex);
                    break;
                case NSTextField f:
                    s.Append(" = " + Q(f.StringValue) + (Hex(f.TextColor) == "#000000FF" ? "" : " colour " + Hex(f.TextColor)));
                    break;
                case NSColorWell w: s.Append(" colour " + Hex(w.Color)); break;
                case NSImageView i: s.Append(i.Image == null ? " no image" : " image " + i.Image.Size.Width + "x" + i.Image.Size.Height); break;
                case NSTableView t: s.Append(" rows " + t.RowCount + " selected " + t.SelectedRow); break;
                case NSBox { BoxType: NSBoxType.Custom } b: s.Append(" fill " + Hex(b.FillColor)); break;
                case NSBox b when b.Title != "": s.Append(" " + Q(b.Title)); break;
                case WKWebView w: s.Append(" html " + (w.Html?.Length ?? 0) + " chars in " + WKWebView.HtmlFile); break;
            }
            if (v is NSControl c2 && c2.Action != null)
                s.Append(c2.Target is StandInStoryboard.Segue segue ? " opens " + segue.Destination : " action " + c2.Action.Name);
            if (v is NSControl { Enabled: false }) s.Append(" disabled");
            if (Hidden(v)) s.Append(" hidden");
        }
        return s.ToString();
    }

    static string Q(string s) => "\"" + (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "") + "\"";

    static string Hex(NSColor c)
    {
        if (c?.UsingColorSpace(NSColorSpace.CalibratedRGB) is not NSColor rgb) return "none";
        rgb.GetRgba(out var r, out var g, out var b, out var a);
        return "#" + string.Concat(new[] { r, g, b, a }.Select(x => ((int)Math.Round(x * 255)).ToString("X2")));
    }
}
