/*
 * Shows a dialog listing each project with its categories as tick boxes, and exports the ticked
 * categories' content to a Word document. The constructor takes DataStore's project and category
 * collections by reference. ViewWillAppear builds one CategorySelect row per project and per
 * category, then wires the buttons. Export collects the ticked category ids, looks up their
 * content, checks the default referencing format and passes everything to MacWordExport. With no
 * projects, an alert is shown and the window is closed later in ViewDidAppear through closeEarly.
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
    [Register("ExportProject")]
    public class ExportProject : NSViewController
    {
        #region Fields
        /// <summary>
        /// Same dictionary instance as DataStore.Categories, so it reflects the store's current
        /// contents.
        /// </summary>
        Dictionary<Category, List<Content>> Catagories;
        NSView container = new FlippedView(new CoreGraphics.CGRect(0, 0, 400, 50));
        List<CategorySelect> CategoriesUI = new List<CategorySelect>();
        List<CategorySelect> ProjectsUI = new List<CategorySelect>();
        List<Project> Projects = new List<Project>();

        /// <summary>
        /// Set in ViewWillAppear when there is nothing to export; ViewDidAppear then closes the
        /// window.
        /// </summary>
        bool closeEarly = false;
        #endregion Fields

        #region Outlets
        [Outlet]
        NSButton _btnSelectAll { get; set; }

        [Outlet]
        NSButton btnCancel { get; set; }

        [Outlet]
        NSButton btnOk { get; set; }

        [Outlet]
        NSScrollView scvScrollView { get; set; }
        #endregion Outlets
          
        #region Constructors
        public ExportProject(IntPtr handle) : base(handle)
        {
            Catagories = DataStore.Categories;
            Projects = DataStore.Projects;
        }

        #endregion Constructors

        /// <summary>
        /// Only ticks boxes, for project rows and category rows alike; nothing here unticks them.
        /// </summary>
        public void SelectAll(object sender, EventArgs e)
        {
            foreach (CategorySelect c in CategoriesUI)
            {
                c.SetTicked();
            }

            foreach (CategorySelect p in ProjectsUI)
            {
                p.SetTicked();
            }
        }
        #region Methods

        public override void ViewDidAppear()
        {
            base.ViewDidAppear();
            if (closeEarly) View.Window.Close();
        }

        public override void ViewWillAppear()
        {
            base.ViewWillAppear();
            
            if (DataStore.Projects.Count > 0)
            {
                // sets windows size so everything fits
                ViewHelper.LockViewMinSize(this);

                scvScrollView.DocumentView = container;
                scvScrollView.BackgroundColor = NSColor.White;
                btnOk.Activated += Export;
                btnCancel.Activated += (s, e) => View.Window.Close();
                _btnSelectAll.Activated += SelectAll;
                // x counts rows across all projects, and each row sits at x * 45. For example, a
                // project with two categories puts the project at 0 and its categories at 45 and
                // 90, so the next project starts at 135.
                int x = 0;
                foreach (Project p in Projects)
                {
                    var CategoryProject = new CategorySelect(x * 45, p.Name, p.newId, true, null, NSColor.Black);

                    ProjectsUI.Add(CategoryProject);
                    x++;

                    foreach (var cat in Catagories.Keys.Where(catd => catd.ProjectID == p.newId))
                    {
                        // Each category row gets its project's row as parent and its colour parsed
                        // from the stored colour string.
                        CategorySelect Category_X = new CategorySelect(x * 45, cat.Name, cat.newId, false, CategoryProject, RGBA.ParseString(cat.Colour).ToNSColor());

                        CategoriesUI.Add(Category_X);
                        x++;
                    }
                }
                new ExportOutlineView(ProjectsUI, CategoriesUI, scvScrollView);
            }
            else
            {
                // if no projects to export, 
                closeEarly = true;
                new NSAlert() { MessageText = "No Projects to Export" }.RunModal();
            }
        }

        public void Export(object sender, EventArgs e)
        {
            // get the IDs of the ticked boxes
            List<string> TickedBoxes = new List<string>();
            // Only category boxes are read; a ticked project row contributes nothing unless its
            // category boxes are ticked too.
            foreach (CategorySelect box in CategoriesUI)
            {
                if (box.GetTickBoxState())
                {
                    TickedBoxes.Add(box.GetID());
                }
            }
            // pass the IDs through the categories to get the  correct content
            Dictionary<Category, List<Content>> ExportData = new Dictionary<Category, List<Content>>();
            foreach (var item in TickedBoxes)
            {
                // FirstOrDefault yields a default pair with a null key when no category has this
                // id, and the comparison below skips such pairs.
                KeyValuePair<Category, List<Content>> category = Catagories.FirstOrDefault(cat => cat.Key.newId == item);
                if (!category.Equals(new KeyValuePair<Category, List<Content>>()))
                {
                    ExportData.Add(category.Key, category.Value);
                }
            }
            

            if (ExportData.Count > 0)
            {
                // loads up the export data
                ReferenceFormats ReferencingSettings = DalsaLor.Helpers.ReferenceHelper.GetFormats().Single(t => t.Default);
                if (string.IsNullOrWhiteSpace(ReferencingSettings.CslName))
                {
                    new NSAlert() { MessageText = "Invalid referent style, please choose a new style from the Settings window" }.RunModal();
                    return;
                }

                // The document is named after the project of whichever category comes first in
                // ExportData, even if categories from several projects were ticked.
                string ProjectName = Projects.FirstOrDefault(p => p.newId == ExportData.Keys.FirstOrDefault().ProjectID).Name;
                // Export starts
                MacWordExport export = new MacWordExport();
                export.CreateWordDoc(ProjectName, ExportData, ReferencingSettings);
    
                // The window closes only after an export is started; the alert paths leave it open
                // so the user can change the selection.
                View.Window.Close();
            }
            else
            {
                new NSAlert() { MessageText = "No Categrories to export" }.RunModal();
            }
        }

        /// <summary>
        /// Disposes each designer outlet and sets it to null, skipping any that are already null.
        /// </summary>
        void ReleaseDesignerOutlets()
        {
            if (btnCancel != null)
            {
                btnCancel.Dispose();
                btnCancel = null;
            }

            if (btnOk != null)
            {
                btnOk.Dispose();
                btnOk = null;
            }

            if (_btnSelectAll != null)
            {
                _btnSelectAll.Dispose();
                _btnSelectAll = null;
            }

            if (scvScrollView != null)
            {
                scvScrollView.Dispose();
                scvScrollView = null;
            }
        }
        #endregion Methods
    }
}
