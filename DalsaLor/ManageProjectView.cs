/*
 * Edits the current project: renaming it, adding, recolouring, renaming or removing its
 * categories, or deleting the whole project. Category changes are staged in ctrCategoryDetail rows
 * held in Categories and DeletedCategories. They reach DataStore and the database only in
 * btnOKClick; the cancel action closes without applying them. A row with an ID stands for an
 * existing category, and a row with a null ID for a new one. catcount tracks the number of staged
 * rows and drives Redraw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AppKit;
using CoreGraphics;
using Foundation;
using DalsaLor.Helpers.ViewControls;
using DalsaLor.SubForms;
using CalroRo.Helpers;
using DalsaLor.Models;
using DalsaLor.Helpers;

namespace DalsaLor
{
    [Register("ManageProjectView")]
    public class ManageProjectView : NSViewController
    {
        #region Fields
        /// <summary>
        /// Set from ViewController.CurrentProject in ViewWillAppear; stays null when there is no
        /// current project, and the window then closes.
        /// </summary>
        private Project project;

        List<ctrCategoryDetail> Categories = new List<ctrCategoryDetail>();
        /// <summary>
        /// Holds only rows that had an ID, since new rows have nothing to delete in DataStore.
        /// </summary>
        List<ctrCategoryDetail> DeletedCategories = new List<ctrCategoryDetail>();

        bool closeEarly = false;

        /// <summary>
        /// Kept equal to Categories.Count by every add and remove. Redraw indexes Categories up to
        /// this value, and btnCreateClick compares it with DataStore.MaxCategories.
        /// </summary>
        int catcount = 0;

        NSView container = new FlippedView(new CGRect(0, 0, 200, 50));
        #endregion Fields

        #region Outlets
        [Outlet]
        NSColorWell clrCatColour { get; set; }

        [Outlet]
        NSScrollView scrollView { get; set; }

        [Outlet]
        NSTextField TextCategoryName { get; set; }

        [Outlet]
        NSTextField TxtProjectName { get; set; }
        #endregion Outlets

        #region Constructors
        public ManageProjectView(IntPtr handle) : base(handle)
        {
        }

        #endregion Constructors

        #region Methods
        public override void ViewWillAppear()
        {
            base.ViewWillAppear();
            //sets min size for the main view
            ViewHelper.LockViewMinSize(this);

            // sets backgorund colour of the window

            View.Window.BackgroundColor = NSColor.DarkGray;


            scrollView.DocumentView = container;
            scrollView.BackgroundColor = NSColor.Gray;
            scrollView.HasHorizontalScroller = false;

            // loads in the categories 
            if (ViewController.CurrentProject != null)
            {
                project = ViewController.CurrentProject;
                int x = 0;

                // Existing categories become rows stacked 31 points apart, each carrying its
                // category's newId in ID so btnOKClick can edit it rather than add it.
                foreach (var data in DataStore.Categories.Keys.Where(Cat => Cat.ProjectID == project.newId))
                {
                    var category = new ctrCategoryDetail(x * 31, RGBA.ParseString(data.Colour)
                                                         .ToNSColor(), data.Name) { ID = data.newId };
                    x++;
                    category.removeThis += CategoryRemove;
                    container.AddSubview(category);
                    Categories.Add(category);
                    catcount++;
                }

                Redraw();
                TxtProjectName.StringValue = project.Name;
            }
            else // if there is no project to load, the window is closed once it appears
            {
                // The alert runs here, and the close is deferred to ViewDidAppear.
                closeEarly = true;
                NSAlert alert = new NSAlert()
                {
                    MessageText = "No Projects To Edit",
                    AlertStyle = NSAlertStyle.Critical,

                };
                alert.RunModal();
            }
        }

        public override void ViewDidAppear()
        {
            base.ViewDidAppear();
            // if there was a problem with loading the project, it will close the window straight away
            if (closeEarly) View.Window.Close();
        }

        /// <summary>
        /// Places row i at y = i * 31 and sets the container height to 5 + (i + 1) * 40. For three
        /// rows, that gives y = 0, 31 and 62 and a height of 125. With no rows the loop does not
        /// run, and the container keeps its previous frame.
        /// </summary>
        void Redraw()
        {
            for (int i = 0; i < catcount; i++)
            {
                int Y = i * 31;
                Categories[i].SetFrameOrigin(new CGPoint(0, Y));
                //alters the size of the container
                container.Frame = new CGRect(0, 0, 360, (5 + ((1 + i) * 40)));
            }
        }

        [Action("btnCancelClick2:")]
        void btnCancelClick2(NSObject sender)
        {
            View.Window.Close();
        }

        [Action("btnCreateClick:")]
        void btnCreateClick(NSObject sender)
        {
            // An empty name is ignored without an alert.
            if (string.IsNullOrEmpty(TextCategoryName.StringValue))
            {
                return;
            }

            // The limit counts staged rows, so unsaved new rows count toward it and removed rows
            // no longer do.
            if (catcount >= DataStore.MaxCategories)
            {
                NSAlert alert = new NSAlert()
                {
                    MessageText = "Max Categories Reached"
                };
                alert.RunModal();
                return;
            }

            // Duplicate names are found by exact, case-sensitive comparison with the current text
            // of every staged row, including names edited but not yet saved.
            if (Categories.Any(cat => cat.fldCatName.StringValue.Equals(TextCategoryName.StringValue)))
            {
                NSAlert alert = new NSAlert() { MessageText = "CategoryName already Exists" };
                alert.RunModal();
                return;
            }

            // The new row has no ID, so btnOKClick will add it as a new category. It is created at
            // y 0, and Redraw then moves it into place.
            ctrCategoryDetail cat = new ctrCategoryDetail(0, clrCatColour.Color, TextCategoryName.StringValue);
            Categories.Add(cat);
            container.AddSubview(cat);
            catcount++;
            cat.removeThis += CategoryRemove;
            Redraw();
            TextCategoryName.StringValue = "";
        }

        [Action("btnDeleteClick:")]
        void btnDeleteClick(NSObject sender)
        {
            // Deletion is offered only when another project remains, so the last project can never
            // be removed here.
            if (DataStore.Projects.Count > 1) // Confirm project deletion only if there is exists more than 1 project 
            {
                NSAlert alert = new NSAlert()
                {
                    MessageText = "Are you sure want to delete " + project.Name,
                    AlertStyle = NSAlertStyle.Warning
                };
                alert.AddButton("OK");
                alert.AddButton("Cancel");
                var result = alert.RunModal();

                // 1000 is AppKit's return value for the first button added, which is "OK".
                if (result == 1000)
                {
                    // deletes the project and its categories
                    DataStore.RemoveProject(project);
                    ViewController.TriggerRedraw();
                    View.Window.Close();
                }
            }
            else
            {
                NSAlert alert = new NSAlert()
                {
                    MessageText = "Can't delete last project",
                    AlertStyle = NSAlertStyle.Warning
                };
                alert.RunModal();
            }
        }

        [Action("btnOKClick:")]
        void btnOKClick(NSObject sender)
        {
            //check string values are vaild
            if (string.IsNullOrEmpty(TxtProjectName.StringValue))
            {
                NSAlert alert = new NSAlert()
                {
                    MessageText = "TxtProjectName is Empty"
                };
                alert.RunModal();
                return;
            }

            // The project row is written only when the name actually changed.
            if (!TxtProjectName.StringValue.Equals(project.Name))
            {
                project.Name = TxtProjectName.StringValue; // renames the title of the project tab at the top
                DBContext.GetInstance().Update(project);
                SyncManager.NeedToSync = true;
            }

            foreach (ctrCategoryDetail c in Categories)
            {
                if (c.ID != null)  // original category so it must edit
                {
                    // Existing categories are looked up by ID, and their name and colour are
                    // overwritten from the row and saved even if unchanged.
                    Category Cat = DataStore.Categories.Keys.FirstOrDefault(Cat => Cat.newId == c.ID);

                    Cat.Name = c.fldCatName.StringValue;
                    Cat.Colour = RGBA.NSColorToRGBA(c.clrColour.Color).ToHex();

                    SyncManager.NeedToSync = true;

                    DBContext.GetInstance().Update(Cat);
                }
                else // New category so it must add it instead of edit
                {
                    var cat = new Category();
                    cat.Colour = RGBA.NSColorToRGBA(c.clrColour.Color).ToHex();
                    cat.Name = c.fldCatName.StringValue;
                    cat.ProjectID = project.newId;
                    // Passing true makes AddCategory create the database row and assign newId. A
                    // duplicate key there raises its own alert instead.
                    DataStore.AddCategory(cat, new List<Content>(), true);

                }
            }

            // Deletions run after edits and additions, and each deleted row is looked up in
            // DataStore by its ID.
            foreach (ctrCategoryDetail dcat in DeletedCategories)
            {
                DataStore.RemoveCategory(DataStore.Categories.Keys.FirstOrDefault(Cat => Cat.newId == dcat.ID));
            }
            ViewController.TriggerRedraw();
            View.Window.Close();
        }


        /// <summary>
        /// Handles a row's removeThis event by dropping the row from the staged list and reflowing
        /// the remaining rows. Only rows with an ID are queued, because new rows have no stored
        /// category yet.
        /// </summary>
        private void CategoryRemove(ctrCategoryDetail data)
        {
            Categories.Remove(data);
            catcount--;
            Redraw();
            // only adds to the delete category list if it is an original category
            if (data.ID != null)
            {
                DeletedCategories.Add(data);
            }
        }

        void ReleaseDesignerOutlets()
        {
            if (clrCatColour != null)
            {
                clrCatColour.Dispose();
                clrCatColour = null;
            }

            if (scrollView != null)
            {
                scrollView.Dispose();
                scrollView = null;
            }

            if (TextCategoryName != null)
            {
                TextCategoryName.Dispose();
                TextCategoryName = null;
            }

            if (TxtProjectName != null)
            {
                TxtProjectName.Dispose();
                TxtProjectName = null;
            }
        }
        #endregion Methods

    }
}
