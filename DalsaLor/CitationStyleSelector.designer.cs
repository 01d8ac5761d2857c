using Foundation;

namespace DalsaLor
{
    [Register("CitationStyleSelector")]
    partial class CitationStyleSelector
    {
        [Outlet]
        AppKit.NSButton btnCancel { get; set; }

        [Outlet]
        AppKit.NSButton btnSearch { get; set; }

        [Outlet]
        AppKit.NSButton btnSelect { get; set; }

        [Outlet]
        AppKit.NSTableView tblResults { get; set; }

        [Outlet]
        AppKit.NSTextField txtSearch { get; set; }

        [Outlet]
        AppKit.NSTextField txtStatus { get; set; }

        void ReleaseDesignerOutlets()
        {
            if (btnSearch != null)
            {
                btnSearch.Dispose();
                btnSearch = null;
            }

            if (btnSelect != null)
            {
                btnSelect.Dispose();
                btnSelect = null;
            }

            if (tblResults != null)
            {
                tblResults.Dispose();
                tblResults = null;
            }

            if (txtSearch != null)
            {
                txtSearch.Dispose();
                txtSearch = null;
            }

            if (txtStatus != null)
            {
                txtStatus.Dispose();
                txtStatus = null;
            }

            if (btnCancel != null)
            {
                btnCancel.Dispose();
                btnCancel = null;
            }
        }
    }
}
