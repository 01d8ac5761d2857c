/*
 * Builds AppKit controls for category lists. ctrCategoryDetail is an editable row with a name, a
 * colour and a remove button. CategorySelect is a labelled checkbox row that serves as both item
 * and view in a two-level outline. Each CategorySelect registers itself in its parent's Branch
 * list when it is created, so the tree exists before ExportOutlineView is built. ExportOutlineView
 * puts an NSOutlineView into a scroll view, and ExportOutlineData serves the tree by walking
 * Branch lists down from a synthetic root whose children are the given projects.
 */
using System;
using AppKit;
using Foundation;
using DalsaLor;
using CalroRo;
using Newtonsoft.Json;
using Dotmim.Sync.Enumerations;
using System.Collections.Generic;

namespace DalsaLor
{
    namespace SubForms
    {
        /// <summary>
        /// A 700x100 box at the given vertical offset, holding a name field, a colour well and a
        /// remove button side by side at y 50.
        /// </summary>
        public class ctrCategoryDetail : NSBox
        {
            public delegate void CategoryRemove(ctrCategoryDetail obj);
            public NSColorWell clrColour;
            public NSTextField fldCatName;
            private NSButton clear;
            public string ID;
            /// <summary>
            /// Raised after the user confirms removal. The box's own handler, added in the
            /// constructor, removes the box from its superview, and any handlers added by callers
            /// are also called with this box.
            /// </summary>
            public event CategoryRemove removeThis;

            public ctrCategoryDetail(float y, NSColor c, string catName) : base(new CoreGraphics.CGRect(0, y, 700, 100))
            {
                Title = "";
                fldCatName = new NSTextField(new CoreGraphics.CGRect(0, 50, 120, 20));
                fldCatName.StringValue = catName;
                AddSubview(fldCatName);
                clrColour = new NSColorWell(new CoreGraphics.CGRect(130, 50, 40, 20));
                clrColour.Color = c;
                AddSubview(clrColour);
                BorderType = NSBorderType.NoBorder;
                clear = new NSButton(new CoreGraphics.CGRect(180, 50, 70, 20));
                clear.BezelStyle = NSBezelStyle.Rounded;
                clear.Title = "remove";
                AddSubview(clear);
                removeThis += ctrCategoryDetail_removeThis;

                clear.Target = this;
                clear.Activated += (object sender, EventArgs e) => {
                    var alert = new NSAlert()
                    {
                        MessageText = "Are you sure want to delete " + catName,
                        AlertStyle = NSAlertStyle.Warning
                    };
                    alert.AddButton("OK");
                    alert.AddButton("Cancel");

                    // RunModal blocks until a button is chosen; choosing Cancel does nothing.
                    var result = alert.RunModal();
                    //   result == 1000 Ok
                    //   result == 1001 Cancel
                    if (result == 1000)
                    {
                        if (removeThis != null)
                        {
                            removeThis(this);
                        }
                    }
                };

            }

            void ctrCategoryDetail_removeThis(ctrCategoryDetail name)
            {
                RemoveFromSuperview();
            }
        }

        /// <summary>
        /// A 450x40 row holding a read-only coloured label and a checkbox. Project rows act as
        /// parents whose Branch holds their child rows.
        /// </summary>
        public class CategorySelect : NSBox
        {

            NSTextField fldCatName;
            internal NSButton btnCheckBox;
            string ID;
            bool Project;
            /// <summary>
            /// Filled by child constructors that pass this row as parent, and for the synthetic
            /// root by ExportOutlineData.
            /// </summary>
            public List<CategorySelect> Branch = new List<CategorySelect>();

            public CategorySelect(int y, string catName, string ID, bool project, CategorySelect parent, NSColor catColour) : base(new CoreGraphics.CGRect(0, 0, 450, 40))
            {
                Title = "";
                Transparent = true;
                fldCatName = new NSTextField(new CoreGraphics.CGRect(0, 0, 100, 20)) { Editable = false };
                fldCatName.StringValue = catName;
                fldCatName.DrawsBackground = false;
                fldCatName.Bezeled = false;
                fldCatName.TextColor = catColour;
                // The checkbox sits 10 points past the label's 100-point width, at x 110.
                btnCheckBox = new NSButton(new CoreGraphics.CGRect(fldCatName.Frame.Width + 10, 0, 40, 20)) { Title = "" };
                btnCheckBox.SetButtonType(NSButtonType.Switch);

                if(parent != null)
                    parent.Branch.Add(this);
                if (project)
                {
                    // Ticking or unticking a project copies its new state onto each row held
                    // directly in its Branch.
                    btnCheckBox.Activated += (object sender, EventArgs e) =>
                    {
                        foreach (CategorySelect box in Branch)
                        {
                            box.btnCheckBox.State = btnCheckBox.State;
                        }
                    };
                }

                AddSubview(fldCatName);
                AddSubview(btnCheckBox);
                this.ID = ID;
                Project = project;
            }

            /// <summary>
            /// Returns true only for On; Off and Mixed both give false.
            /// </summary>
            public bool GetTickBoxState()
            {
                if (btnCheckBox.State == NSCellStateValue.On)
                {
                    return true;
                }
                return false;
            }

            public string GetID()
            {
                return ID;
            }

            public bool IsProject()
            {
                return Project;
            }

            public void SetTicked()
            {
                btnCheckBox.State = NSCellStateValue.On;
            }
            public void SetUnticked()
            {
                btnCheckBox.State = NSCellStateValue.Off;
            }
            public string GetCatName()
            {
                return fldCatName.StringValue;
            }
        }

        /// <summary>
        /// Holds the project and category lists and replaces the scroll view's document with a
        /// single-column outline that has 40-point rows and no header.
        /// </summary>
        public class ExportOutlineView
        {
            internal List<CategorySelect> Projects;
            internal List<CategorySelect> Categories;

            public ExportOutlineView(List<CategorySelect> Projects, List<CategorySelect> Categories, NSScrollView scrollView)
            {
                this.Projects = Projects;
                this.Categories = Categories;
                var outlineView = new NSOutlineView() { Frame = scrollView.Frame };
                var columnOutline = new NSTableColumn("Data");
                outlineView.AddColumn(columnOutline);
                columnOutline.Title = "";
                // set up the outline cell
                outlineView.OutlineTableColumn = columnOutline;


                // set up the delegate and datasource
                outlineView.Delegate = new ExportOutlineDelegate();
                // The data source reads Projects from this object in its constructor, so Projects
                // must be assigned before this line.
                outlineView.DataSource = new ExportOutlineData(this);

                // mess with the thingys
                outlineView.RowHeight = 40;
                columnOutline.Width = 320;

                // assign new view
                scrollView.DocumentView = outlineView;
                // Removes the column header entirely.
                outlineView.HeaderView = null;
            }
        }

        class ExportOutlineDelegate : NSOutlineViewDelegate
        {
            public override NSView GetView(NSOutlineView outlineView, NSTableColumn tableColumn, NSObject item)
            {
                // Each item is a CategorySelect, which is an NSView, so the same object serves as
                // the row's view; any other item type would fail the cast.
                return (CategorySelect)item;
            }
        }

        class ExportOutlineData : NSOutlineViewDataSource
        {
            /// <summary>
            /// Synthetic top node with no ID, never shown itself; its Branch holds the projects.
            /// </summary>
            CategorySelect Root = new CategorySelect(0, "Projects", null, true, null, NSColor.Black);

            public ExportOutlineData(ExportOutlineView view)
            {
                foreach (CategorySelect s in view.Projects)
                {
                    Root.Branch.Add(s);
                }
            } 

            public override nint GetChildrenCount(NSOutlineView outlineView, NSObject item)
            {
                // NSOutlineView passes null for the top level, which maps to Root, so the
                // top-level rows are the projects. For example, two projects with three children
                // each give a count of 2 at the top and 3 under each project.
                item = item == null ? Root : item;
                return ((CategorySelect)item).Branch.Count;
            }

            public override NSObject GetChild(NSOutlineView outlineView, nint childIndex, NSObject item)
            {
                item = item == null ? Root : item;
                return ((CategorySelect)item).Branch[(int)childIndex];
            }

            public override bool ItemExpandable(NSOutlineView outlineView, NSObject item)
            {
                item = item == null ? Root : item;
                // Only project rows can expand, so anything held in a non-project row's Branch is
                // never requested.
                return ((CategorySelect)item).IsProject();
            }

        }
    }
}
