using Foundation;

namespace DalsaLor
{
    [Register("CreateCategoryViewController")]
    partial class CreateCategoryViewController
    {
        [Outlet]
        AppKit.NSColorWell clrColourBox { get; set; }

        [Outlet]
        AppKit.NSTextField FldCategoryName { get; set; }

        [Outlet]
        AppKit.NSTextField FldProjectName { get; set; }

        [Outlet]
        AppKit.NSScrollView ScrollView { get; set; }

        [Action("btnCancelClick:")]
        partial void btnCancelClick(Foundation.NSObject sender);

        [Action("btnCreateClick:")]
        partial void btnCreateClick(Foundation.NSObject sender);

        [Action("btnOK:")]
        partial void btnOK(Foundation.NSObject sender);

        void ReleaseDesignerOutlets()
        {
            if (clrColourBox != null)
            {
                clrColourBox.Dispose();
                clrColourBox = null;
            }

            if (FldCategoryName != null)
            {
                FldCategoryName.Dispose();
                FldCategoryName = null;
            }

            if (ScrollView != null)
            {
                ScrollView.Dispose();
                ScrollView = null;
            }

            if (FldProjectName != null)
            {
                FldProjectName.Dispose();
                FldProjectName = null;
            }
        }
    }
}
