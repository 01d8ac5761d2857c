/*
 * Lets the user pick or type a project in cmbProject and build a list of category names for it,
 * then stores the project and any new categories in DataStore. Categories holds the pending names
 * and CatLabels the matching labels drawn inside frmCatBox, one label per name in the same order.
 * Every handler that changes one of these lists changes the other. Choosing a project in the combo
 * box runs OnSwitch, which reloads both lists from DataStore. BtnCreateClick writes the project if
 * it is new and adds only names not already stored under it. BtnRemoveCatClick deletes a stored
 * category at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AppKit;
using Foundation;
using DalsaLor.Models;

namespace DalsaLor
{
    public partial class CreateProjectViewController : NSViewController
    {
        /// <summary>
        /// Pending category names for the current project; its Count also decides where AddLabel
        /// places the next label.
        /// </summary>
        private List<string> Categories = new List<string>();

        private List<string> Projects = new List<string>();

        /// <summary>
        /// Labels shown in frmCatBox, kept index-aligned with Categories so that a removal can
        /// re-lay them out by index.
        /// </summary>
        private List<NSTextField> CatLabels = new List<NSTextField>();
        #region Constructors

        // Called when created from unmanaged code
        public CreateProjectViewController(IntPtr handle) : base(handle)
        {
            Initialize();
        }
        
        // Called when created directly from a XIB file
        [Export("initWithCoder:")]
        public CreateProjectViewController(NSCoder coder) : base(coder)
        {
            Initialize();
        }

        // Shared initialization code
        void Initialize()
        {
        }

        #endregion

        public override void ViewWillAppear()
        {
            base.ViewWillAppear();
            this.View.Window.BackgroundColor = NSColor.DarkGray;

            OnStartUp();

            cmbProject.SelectionChanged += OnSwitch;
        }

        public void OnStartUp()
        {
            // Fills the project combo box with the name of each stored project.
            foreach (Project p in DataStore.Projects)
            {
                cmbProject.Add(NSObject.FromObject(p.Name));
            }
        }

        public void OnSwitch(Object o, EventArgs a)
        {
            // With nothing selected, the ?. yields a null name, which matches no project, so the
            // else branch just clears the lists.
            Project p = DataStore.Projects.FirstOrDefault(b => b.Name.Equals(cmbProject.SelectedValue?.ToString()));
            if (p != null)
            {
                foreach (NSTextField label in CatLabels)
                {
                    label.RemoveFromSuperview();
                }

                CatLabels.Clear();
                cmbCategory.RemoveAll();
                Categories.Clear();
                // Only categories whose ProjectID equals the project's newId are listed.
                foreach (Category tempcat in DataStore.Categories.Keys.Where(tempcat => tempcat.ProjectID == p.newId))
                {
                    cmbCategory.Add(NSObject.FromObject(tempcat.Name));
                    // AddLabel runs before Categories.Add because it positions the label from
                    // Categories.Count; reversing the order would put labels one slot off.
                    AddLabel(tempcat.Name);
                    Categories.Add(tempcat.Name);
                }
            }
            else
            {
                foreach (NSTextField label in CatLabels)
                {
                    label.RemoveFromSuperview();
                }

                CatLabels.Clear();
                cmbCategory.RemoveAll();
                Categories.Clear();
            }
        }

        public void AddLabel(string labelTxt)
        {
            // Labels step down 20 points per name from 50 below the box's height. Example: in a
            // box 300 high the first label sits at y 250, the second at 230 and the third at 210.
            NSTextField label = new NSTextField(new CoreGraphics.CGRect(0, frmCatBox.Frame.Size.Height - 50 - (20 * Categories.Count), 120, 20));
            label.Editable = false;
            label.DrawsBackground = false;
            label.Bezeled = false;
            label.TextColor = NSColor.White;
            label.BackgroundColor = NSColor.Clear;
            label.StringValue = labelTxt;

            this.frmCatBox.AddSubview(label);
            CatLabels.Add(label);
        }

        partial void BtnAddCatClick(NSObject sender)
        {
            // At most eight names can be pending; further clicks are ignored without a message.
            if (!String.IsNullOrEmpty(cmbCategory.StringValue) && Categories.Count < 8)
            {
                if (!Categories.Contains(cmbCategory.StringValue))
                {
                    AddLabel(cmbCategory.StringValue);
                    Categories.Add(cmbCategory.StringValue);

                    // The typed name is also added to the combo's items so it can later be
                    // selected for removal.
                    cmbCategory.Add(NSObject.FromObject(cmbCategory.StringValue));
                }
            }
        }

        partial void BtnAddProjectClick(NSObject sender)
        {
            // Only a name not yet in DataStore is accepted. It goes into the combo box and clears
            // the pending categories, but nothing is stored until BtnCreateClick.
            if (!DataStore.Projects.Any(a => a.Name.Equals(cmbProject.StringValue)))
            {
                if (!String.IsNullOrEmpty(cmbProject.StringValue))
                {
                    cmbProject.Add(NSObject.FromObject(cmbProject.StringValue));
                    Projects.Add(cmbProject.StringValue);
                    Categories.Clear();
                    foreach (NSTextField label in CatLabels)
                    {
                        label.RemoveFromSuperview();
                    }
                    CatLabels.Clear();
                }
            }
        }

        partial void BtnCancelClick(NSObject sender)
        {
            this.View.Window.Close();
        }

        partial void BtnCreateClick(NSObject sender)
        {
            // Requires an item selected in cmbProject, not just typed text.
            if (cmbProject.SelectedValue != null && !String.IsNullOrEmpty(cmbProject.SelectedValue.ToString()))
            {
                Project p;
                if(!DataStore.Projects.Any(a => a.Name.Equals(cmbProject.SelectedValue.ToString())))
                {
                    p = new Project() { Name = cmbProject.SelectedValue.ToString() };
                    DataStore.LoadProject(p, true);
                }
                else
                {
                    p = DataStore.Projects.First(a => a.Name.Equals(cmbProject.SelectedValue.ToString()));
                }

                
                foreach (String s in Categories)
                {
                    // Names already stored under this project are skipped, so the window can be
                    // used on an existing project without duplicating its categories.
                    if (!DataStore.Categories.Keys.Any(a => a.ProjectID == p.newId && a.Name.Equals(s)))
                    {
                        DataStore.AddNewCategory(s, p.newId);
                    }
                }
                this.View.Window.Close();
            }
            else
            {
                NSAlert alert = new NSAlert()
                {
                    MessageText = "Project Name is empty",

                };
                alert.RunModal();
            }
        }


        partial void BtnProjectRemoveClick(NSObject sender)
        {
        }

        partial void BtnRemoveCatClick(NSObject sender)
        {
            if (cmbCategory.SelectedValue != null)
            {
                if (Categories.Contains(cmbCategory.SelectedValue.ToString()))
                {
                    Categories.Remove(cmbCategory.SelectedValue.ToString());
                    // The first label whose text matches is removed from the view and then from
                    // the list.
                    CatLabels.FirstOrDefault(a => a.StringValue.Equals(cmbCategory.SelectedValue.ToString())).RemoveFromSuperview();
                    CatLabels.Remove(CatLabels.FirstOrDefault(a => a.StringValue.Equals(cmbCategory.SelectedValue.ToString())));
                    foreach (NSTextField label in CatLabels)
                    {
                        // Remaining labels move to the slot for their new index, closing the gap:
                        // after removing index 1 of three, the old index 2 moves from H-90 to
                        // H-70.
                        label.Frame = new CoreGraphics.CGRect(0, frmCatBox.Frame.Size.Height - 50 - (20 * CatLabels.IndexOf(label)), 120, 20);
                    }

                    // Besides leaving the pending list, a category already stored under the
                    // selected project is deleted from DataStore immediately, before any Create
                    // click.
                    if (DataStore.Categories.Any(a => a.Key.Name.Equals(cmbCategory.SelectedValue.ToString()) && a.Key.ProjectID == DataStore.Projects.FirstOrDefault(b => b.Name.Equals(cmbProject.SelectedValue?.ToString()))?.newId))
                    {
                        DataStore.RemoveCategory(DataStore.Categories.Keys.First(a => a.Name.Equals(cmbCategory.SelectedValue.ToString()) && a.ProjectID == DataStore.Projects.First(b => b.Name.Equals(cmbProject.SelectedValue.ToString())).newId));
                    }
                    cmbCategory.Remove(NSObject.FromObject(cmbCategory.SelectedValue.ToString()));

                }
            }
        }
    }
}
