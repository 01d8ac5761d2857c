// Stand-in for Xamarin.Mac's AppKit views and controls (headless), written from the callers in this repository.
// Hooks: NSControl.PerformClick(sender) clicks as a user would: toggles flip State, then (as in Xamarin.Mac, where
// subscribing Activated takes over target/action) the Activated handlers run, or else the Action selector is sent
// (NSApplication.SendAction). new NSEvent(locationInWindow) feeds MouseDown/MouseUp. Tables and outline views put
// their cell views in Subviews on ReloadData (outlines fully expanded); NSTableView.SelectRow picks a row.
using System;
using System.Collections.Generic;
using System.Linq;
using CoreAnimation;
using CoreGraphics;
using Foundation;
using ObjCRuntime;

namespace AppKit;

[Flags] public enum NSViewResizingMask : ulong { NotSizable = 0, WidthSizable = 2, HeightSizable = 16 }
public enum NSCellStateValue : long { Mixed = -1, Off = 0, On = 1 }
public enum NSButtonType : ulong { MomentaryLightButton = 0, PushOnPushOff = 1, Toggle = 2, Switch = 3, Radio = 4 }
public enum NSBezelStyle : ulong { Rounded = 1, RegularSquare = 2 }
public enum NSBoxType : ulong { Primary = 0, Separator = 2, Custom = 4 }
public enum NSBorderType : ulong { NoBorder = 0, LineBorder = 1, BezelBorder = 2 }

public class NSResponder : NSObject
{
    public NSResponder() { }
    public NSResponder(IntPtr handle) : base(handle) { }
    public NSResponder(NSCoder coder) : base(coder) { }
    public virtual void MouseDown(NSEvent theEvent) { }
    public virtual void MouseUp(NSEvent theEvent) { }
}

public class NSEvent : NSObject
{
    public NSEvent(CGPoint locationInWindow) { LocationInWindow = locationInWindow; }
    public CGPoint LocationInWindow { get; }
}

public class NSView : NSResponder
{
    readonly List<NSView> subviews = new();
    internal NSWindow window;
    internal NSViewController ViewController;
    internal string Name; // its outlet's name in the storyboard

    public NSView() { }
    public NSView(CGRect frameRect) { Frame = frameRect; }
    public NSView(IntPtr handle) : base(handle) { }

    public virtual CGRect Frame { get; set; }
    /// <summary>
    /// Bounds here always has origin zero and the frame's size; a real NSView's bounds origin and
    /// size can be set apart from its frame.
    /// </summary>
    public virtual CGRect Bounds => new CGRect(0, 0, Frame.Width, Frame.Height);
    public NSView[] Subviews => subviews.ToArray();
    public NSView Superview { get; private set; }
    public NSWindow Window => Superview != null ? Superview.Window : window;
    public bool Hidden { get; set; }
    public string Identifier { get; set; }
    public NSViewResizingMask AutoresizingMask { get; set; }
    public CALayer Layer { get; set; }
    /// <summary>
    /// Setting WantsLayer only stores the flag here; AppKit creates a backing layer for a view that
    /// wants one, but Layer stays whatever was assigned.
    /// </summary>
    public bool WantsLayer { get; set; }
    public virtual bool IsFlipped => false;

    public virtual void DrawRect(CGRect dirtyRect) { }

    public void AddSubview(NSView aView)
    {
        aView?.RemoveFromSuperview();
        if (aView != null) { subviews.Add(aView); aView.Superview = this; }
    }

    public void RemoveFromSuperview() { Superview?.subviews.Remove(this); Superview = null; }

    public void SetFrameOrigin(CGPoint newOrigin) => Frame = new CGRect(newOrigin, Frame.Size);

    // From the window's coordinates (origin bottom left; aView, as in the callers, is null) to this view's.
    public CGPoint ConvertPointFromView(CGPoint aPoint, NSView aView)
    {
        // The aView argument is ignored, so the point is always taken as window coordinates;
        // AppKit converts from aView's coordinates when aView is not null.
        var p = Superview != null ? Superview.ConvertPointFromView(aPoint, null) : aPoint;
        return new CGPoint(p.X - Frame.X, IsFlipped ? Frame.Height - (p.Y - Frame.Y) : p.Y - Frame.Y);
    }
}

public class NSControl : NSView
{
    string stringValue = "";

    public NSControl() { }
    public NSControl(CGRect frameRect) : base(frameRect) { }

    public virtual string StringValue { get => stringValue; set => stringValue = value ?? ""; }
    public bool Enabled { get; set; } = true;
    public NSObject Target { get; set; }
    public Selector Action { get; set; }
    public event EventHandler Activated;

    public virtual void PerformClick(NSObject sender = null)
    {
        if (!Enabled) return;
        if (Activated != null) Activated(this, EventArgs.Empty);
        else if (Action != null) NSApplication.SharedApplication.SendAction(Action, Target, this);
    }
}

public class NSButton : NSControl
{
    public NSButton() { }
    public NSButton(CGRect frameRect) : base(frameRect) { }

    public string Title { get; set; } = "";
    public NSCellStateValue State { get; set; }
    public NSBezelStyle BezelStyle { get; set; }
    public NSButtonType ButtonType { get; private set; }
    public void SetButtonType(NSButtonType aType) => ButtonType = aType;

    public override void PerformClick(NSObject sender = null)
    {
        if (!Enabled) return;
        switch (ButtonType)
        {
            case NSButtonType.Switch: case NSButtonType.PushOnPushOff: case NSButtonType.Toggle:
                State = State == NSCellStateValue.On ? NSCellStateValue.Off : NSCellStateValue.On; break;
            // Only this button turns on; AppKit also turns off the other radio buttons that share
            // its superview and action.
            case NSButtonType.Radio: State = NSCellStateValue.On; break;
        }
        base.PerformClick(sender);
    }
}

public class NSTextField : NSControl
{
    public NSTextField() { }
    public NSTextField(CGRect frameRect) : base(frameRect) { }

    public NSColor TextColor { get; set; } = NSColor.Black;
    public string PlaceholderString { get; set; }
    public NSColor BackgroundColor { get; set; } = NSColor.White;
    public bool Editable { get; set; } = true;
    public bool Selectable { get; set; } = true;
    public bool Bezeled { get; set; } = true;
    public bool Bordered { get; set; }
    public bool DrawsBackground { get; set; } = true;
}

public class NSSecureTextField : NSTextField { }

public class NSComboBox : NSTextField
{
    readonly List<NSObject> items = new();

    public event EventHandler SelectionChanged;
    public nint Count => items.Count;
    public nint SelectedIndex { get; private set; } = -1;
    public NSObject SelectedValue => SelectedIndex >= 0 && SelectedIndex < items.Count ? items[(int)SelectedIndex] : null;
    public NSObject GetItemObject(nint index) => items[(int)index];

    public void Add(NSObject item) => items.Add(item);

    public void Remove(NSObject item)
    {
        int i = items.FindIndex(o => Equals(o, item));
        if (i >= 0) items.RemoveAt(i);
        if (i >= 0 && SelectedIndex >= i) SelectedIndex = SelectedIndex == i ? -1 : SelectedIndex - 1;
    }

    public void RemoveAll() { items.Clear(); SelectedIndex = -1; }

    public void SelectItem(nint index)
    {
        if (index < 0 || index >= items.Count) { SelectedIndex = -1; return; }
        SelectedIndex = index;
        SelectionChanged?.Invoke(this, EventArgs.Empty);   // as in AppKit, the text still holds the previous entry here
        StringValue = items[(int)index]?.ToString() ?? "";
    }
}

public class NSColorWell : NSControl
{
    public NSColorWell() { }
    public NSColorWell(CGRect frameRect) : base(frameRect) { }
    public NSColor Color { get; set; } = NSColor.FromRgba(1, 1, 1, 1);
}

public class NSBox : NSView
{
    public NSBox() { }
    public NSBox(CGRect frameRect) : base(frameRect) { }

    public string Title { get; set; } = "Box";
    public NSBoxType BoxType { get; set; }
    public NSColor FillColor { get; set; } = NSColor.Clear;
    public NSBorderType BorderType { get; set; } = NSBorderType.LineBorder;
    public bool Transparent { get; set; }
}

public class NSScrollView : NSView
{
    NSView documentView;

    public NSView DocumentView
    {
        get => documentView;
        set { if (documentView?.Superview == this) documentView.RemoveFromSuperview(); AddSubview(documentView = value); }
    }
    public NSColor BackgroundColor { get; set; } = NSColor.White;
    public NSBorderType BorderType { get; set; } = NSBorderType.BezelBorder;
    public bool HasVerticalScroller { get; set; }
    public bool HasHorizontalScroller { get; set; }
}

public class NSImageView : NSControl
{
    public NSImage Image { get; set; }
}

/// <summary>
/// An empty class here; the real NSTextView has text storage, layout and editing, none of which
/// exists in this stub.
/// </summary>
public class NSTextView : NSView { }

public class NSTableColumn : NSObject
{
    public NSTableColumn(string identifier) { Identifier = identifier; }
    public string Identifier { get; set; }
    public string Title { get; set; } = "";
    public nfloat Width { get; set; } = 100;
}

public class NSTableHeaderView : NSView { }

public class NSTableViewDataSource : NSObject
{
    public virtual nint GetRowCount(NSTableView tableView) => 0;
}

public class NSTableViewDelegate : NSObject
{
    public virtual NSView GetViewForItem(NSTableView tableView, NSTableColumn tableColumn, nint row) => null;
}

public class NSTableView : NSControl
{
    protected readonly List<NSTableColumn> columns = new();
    readonly List<NSView> cells = new();
    NSTableViewDataSource dataSource;
    NSTableViewDelegate tableDelegate;
    nfloat rowHeight = 17;

    public NSTableViewDataSource DataSource { get => dataSource; set { dataSource = value; ReloadData(); } }
    public NSTableViewDelegate Delegate { get => tableDelegate; set { tableDelegate = value; ReloadData(); } }
    public NSTableHeaderView HeaderView { get; set; }
    public nfloat RowHeight { get => rowHeight; set { rowHeight = value; ReloadData(); } }
    public nint SelectedRow { get; private set; } = -1;
    public override bool IsFlipped => true;

    public void AddColumn(NSTableColumn tableColumn) => columns.Add(tableColumn);
    public virtual nint RowCount => dataSource?.GetRowCount(this) ?? 0;
    /// <summary>
    /// Always null here; AppKit returns a view registered for the identifier (from the nib, or
    /// reused), so callers always build their own cell views.
    /// </summary>
    public NSView MakeView(string identifier, NSObject owner) => null;

    public void SelectRow(nint row, bool byExtendingSelection) => SelectedRow = row >= 0 && row < RowCount ? row : -1;

    public virtual void ReloadData()
    {
        ClearCells();
        if (SelectedRow >= RowCount) SelectedRow = -1;
        if (dataSource == null || tableDelegate == null) return;
        for (nint row = 0; row < RowCount; row++)
        {
            nfloat x = 0;
            foreach (var column in columns)
            {
                AddCell(tableDelegate.GetViewForItem(this, column, row), x, row, column.Width);
                x += column.Width;
            }
        }
    }

    protected void ClearCells() { cells.ForEach(c => { if (c.Superview == this) c.RemoveFromSuperview(); }); cells.Clear(); }

    protected void AddCell(NSView view, nfloat x, nint row, nfloat width)
    {
        if (view == null) return;
        view.Frame = new CGRect(x, rowHeight * (int)row, view.Frame.Width > 0 ? view.Frame.Width : width, rowHeight);
        AddSubview(view);
        cells.Add(view);
    }
}

public class NSOutlineViewDataSource : NSObject
{
    public virtual nint GetChildrenCount(NSOutlineView outlineView, NSObject item) => 0;
    public virtual NSObject GetChild(NSOutlineView outlineView, nint childIndex, NSObject item) => null;
    public virtual bool ItemExpandable(NSOutlineView outlineView, NSObject item) => false;
}

public class NSOutlineViewDelegate : NSObject
{
    public virtual NSView GetView(NSOutlineView outlineView, NSTableColumn tableColumn, NSObject item) => null;
}

public class NSOutlineView : NSTableView
{
    readonly List<NSObject> rows = new();
    NSOutlineViewDataSource dataSource;
    NSOutlineViewDelegate outlineDelegate;

    public new NSOutlineViewDataSource DataSource { get => dataSource; set { dataSource = value; ReloadData(); } }
    public new NSOutlineViewDelegate Delegate { get => outlineDelegate; set { outlineDelegate = value; ReloadData(); } }
    public NSTableColumn OutlineTableColumn { get; set; }
    public override nint RowCount => rows.Count;
    public NSObject ItemAtRow(nint row) => row >= 0 && row < rows.Count ? rows[(int)row] : null;

    public override void ReloadData()
    {
        ClearCells();
        rows.Clear();
        if (dataSource == null) return;
        var levels = new List<int>();
        Walk(null, 0, levels);
        var column = OutlineTableColumn ?? columns.FirstOrDefault();
        for (int row = 0; row < rows.Count; row++)
            if (outlineDelegate != null) AddCell(outlineDelegate.GetView(this, column, rows[row]), 16 * levels[row], row, column?.Width ?? 100);
    }

    void Walk(NSObject item, int level, List<int> levels)
    {
        nint count = dataSource.GetChildrenCount(this, item);
        for (nint i = 0; i < count; i++)
        {
            var child = dataSource.GetChild(this, i, item);
            rows.Add(child);
            levels.Add(level);
            // Each expandable item is walked at once, down to a nesting depth of 32, whereas a
            // real outline view shows children only of items that have been expanded.
            if (child != null && dataSource.ItemExpandable(this, child) && level < 32) Walk(child, level + 1, levels);
        }
    }
}
