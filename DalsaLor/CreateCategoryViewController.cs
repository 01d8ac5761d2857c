/*
 * Collects a new project's name and a list of named, coloured categories, then saves them
 * together. Each accepted category becomes a ctrCategoryDetail row. The row is held in categories
 * and added as a subview of container, a flipped view that ScrollView shows. catcount tracks the
 * number of rows, and Redraw lays the rows out from it. Rows that report their removal through
 * removeThis go through CategoryRemove. Nothing reaches DataStore until btnOK, which loads the
 * project first and then adds one Category per row using the project's newId.
 */
using System;
using AppKit;
using System.Collections.Generic;
using System.Linq;
using DalsaLor.SubForms;
using CalroRo.Helpers;
using DalsaLor.Models;
using DalsaLor;

namespace DalsaLor
{
    public partial class CreateCategoryViewController : NSViewController
    {
        /// <summary>
        /// Must equal categories.Count, because Redraw indexes categories up to catcount; that is
        /// why AddNewCategory and CategoryRemove change both together.
        /// </summary>
        int catcount = 0;

        /// <summary>
        /// Flipped, so a row at y 0 sits at the top and larger y values go down; Redraw widens and
        /// lengthens this frame as rows are added.
        /// </summary>
        NSView container = new FlippedView(new CoreGraphics.CGRect(0, 0, 200, 50));

        List<ctrCategoryDetail> categories = new List<ctrCategoryDetail>();

        public CreateCategoryViewController (IntPtr handle) : base (handle)
        {
        }

        public override void ViewWillAppear()
        {
            base.ViewWillAppear();
            Helpers.ViewControls.ViewHelper.LockViewMinSize(this);
            this.View.Window.BackgroundColor = NSColor.DarkGray;
            ScrollView.DocumentView = container;
            ScrollView.BackgroundColor = NSColor.Gray;
        }

        private void Redraw()
        {
            // Example: with three rows the origins are y 0, 31 and 62, and the last pass sets the
            // container to 500 by 5+3*40 = 125. With zero rows the loop body never runs and the
            // frame is left as it was.
            for(int i =0; i  < catcount; i  ++)
            {
                int y = i * 31;
                categories[i].SetFrameOrigin(new CoreGraphics.CGPoint(0, y));
                container.Frame = new CoreGraphics.CGRect(0, 0, 500, 5+((1+i)*40));
            }
        }

        private void AddNewCategory()
        {
            if (!String.IsNullOrEmpty(FldCategoryName.StringValue))
            {
                if (catcount < DataStore.MaxCategories)
                {

                    // Names are compared with string.Equals, so the check is case-sensitive:
                    // "Work" and "work" can both be added.
                    if (!categories.Any(cat => cat.fldCatName.StringValue.Equals(FldCategoryName.StringValue)))
                    {
                        int y = catcount * 31;

                        ctrCategoryDetail ct = new ctrCategoryDetail(y, clrColourBox.Color, FldCategoryName.StringValue);
                        // Lets the row report its own removal, so categories, catcount and the
                        // layout stay in step.
                        ct.removeThis += CategoryRemove;
                        categories.Add(ct);
                        container.AddSubview(ct);
                        catcount++;
                        Redraw();
                        // The field is cleared only after success, so a rejected name stays in
                        // place for editing.
                        FldCategoryName.StringValue = "";
                    }
                    else
                    {
                        NSAlert alert = new NSAlert()
                        {
                            MessageText = "category aleardy exists",

                        };
                        alert.RunModal();
                    }
                }
                else
                {
                    NSAlert alert = new NSAlert()
                    {
                        MessageText = "Max Categories reached"

                    };
                    alert.RunModal();
                }
            }
        
    }


    partial void btnCancelClick (Foundation.NSObject sender)
        {
            this.View.Window.Close();
        }

        partial void btnCreateClick (Foundation.NSObject sender)
        {
            // AddNewCategory also ignores an empty name, but only this handler tells the user why
            // nothing happened.
            if (!String.IsNullOrEmpty(FldCategoryName.StringValue))
            {
                AddNewCategory();
            }
            else
            {
                NSAlert alert = new NSAlert()
                {
                    MessageText = "Category Name is empty",

                };
                alert.RunModal();
            }
        }


        partial void btnOK (Foundation.NSObject sender)
        {
            if (!String.IsNullOrEmpty(FldProjectName.StringValue))
            {
                // Exact, case-sensitive match against every stored project name; a clash keeps the
                // window open with a warning.
                if (!DataStore.Projects.Any(p => p.Name.Equals(FldProjectName.StringValue)))
                {
                    Project NewProject = new Project()
                    {
                        Name = FldProjectName.StringValue,
                        Added = DateTime.Now,
                    };
                    // The project is loaded before the loop because each category takes its
                    // ProjectID from NewProject.newId.
                    DataStore.LoadProject(NewProject, true);

                    foreach (ctrCategoryDetail cat in categories)
                    {
                        Category tempCat = new Category()
                        {
                            ProjectID = NewProject.newId,
                            Name = cat.fldCatName.StringValue,
                            Colour = RGBA.NSColorToRGBA(cat.clrColour.Color).ToHex()
                        };
                        // Each category starts with an empty content list.
                        DataStore.AddCategory(tempCat, new List<Content>(), true);
                    }

                    this.View.Window.Close();
                }
                else
                {
                    NSAlert alert = new NSAlert()
                    {
                        MessageText = "Project Already Exists",
                        AlertStyle = NSAlertStyle.Warning
                    };
                    alert.RunModal();
                }
            }
            else
            {
                NSAlert alert = new NSAlert()
                {
                    MessageText = "Project Name is Empty",
                    AlertStyle = NSAlertStyle.Warning
                };
                alert.RunModal();
            }

        }

        void CategoryRemove(ctrCategoryDetail obj)
        {
            catcount--;
            categories.Remove(obj);
            Redraw();
        }
    }
}
