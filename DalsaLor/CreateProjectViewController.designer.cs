using Foundation;

namespace DalsaLor
{
    [Register("CreateProjectViewController")]
    partial class CreateProjectViewController
    {
        [Outlet]
        AppKit.NSComboBox cmbCategory { get; set; }

        [Outlet]
        AppKit.NSComboBox cmbProject { get; set; }

        [Outlet]
        AppKit.NSTextField fldCatText { get; set; }

        [Outlet]
        AppKit.NSTextField FldProjectName { get; set; }

        [Outlet]
        AppKit.NSBox frmCatBox { get; set; }

        [Action("BtnAddCatClick:")]
        partial void BtnAddCatClick(Foundation.NSObject sender);

        [Action("BtnAddProjectClick:")]
        partial void BtnAddProjectClick(Foundation.NSObject sender);

        [Action("BtnCancelClick:")]
        partial void BtnCancelClick(Foundation.NSObject sender);

        [Action("BtnCreateClick:")]
        partial void BtnCreateClick(Foundation.NSObject sender);

        [Action("BtnProjectRemoveClick:")]
        partial void BtnProjectRemoveClick(Foundation.NSObject sender);

        [Action("BtnRemoveCatClick:")]
        partial void BtnRemoveCatClick(Foundation.NSObject sender);

        void ReleaseDesignerOutlets()
        {
            if (cmbCategory != null)
            {
                cmbCategory.Dispose();
                cmbCategory = null;
            }

            if (cmbProject != null)
            {
                cmbProject.Dispose();
                cmbProject = null;
            }

            if (fldCatText != null)
            {
                fldCatText.Dispose();
                fldCatText = null;
            }

            if (FldProjectName != null)
            {
                FldProjectName.Dispose();
                FldProjectName = null;
            }

            if (frmCatBox != null)
            {
                frmCatBox.Dispose();
                frmCatBox = null;
            }
        }
    }
}
