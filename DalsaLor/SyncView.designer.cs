using Foundation;

namespace DalsaLor
{
    [Register("SyncView")]
    partial class SyncView
    {
        [Outlet]
        AppKit.NSButton btnCancel { get; set; }

        [Outlet]
        AppKit.NSButton btnLogin { get; set; }

        [Outlet]
        AppKit.NSButton btnSync { get; set; }

        [Outlet]
        AppKit.NSBox pnlLogin { get; set; }

        [Outlet]
        AppKit.NSBox pnlSync { get; set; }

        [Outlet]
        AppKit.NSTextField txtClientID { get; set; }

        [Outlet]
        AppKit.NSTextField txtLoginState { get; set; }

        [Outlet]
        AppKit.NSSecureTextField txtPassword { get; set; }

        [Outlet]
        AppKit.NSTextField txtSyncStatus { get; set; }

        [Outlet]
        AppKit.NSTextField txtUsername { get; set; }

        void ReleaseDesignerOutlets()
        {
            if (btnSync != null)
            {
                btnSync.Dispose();
                btnSync = null;
            }

            if (txtClientID != null)
            {
                txtClientID.Dispose();
                txtClientID = null;
            }

            if (txtSyncStatus != null)
            {
                txtSyncStatus.Dispose();
                txtSyncStatus = null;
            }

            if (pnlSync != null)
            {
                pnlSync.Dispose();
                pnlSync = null;
            }

            if (btnLogin != null)
            {
                btnLogin.Dispose();
                btnLogin = null;
            }

            if (btnCancel != null)
            {
                btnCancel.Dispose();
                btnCancel = null;
            }

            if (txtUsername != null)
            {
                txtUsername.Dispose();
                txtUsername = null;
            }

            if (txtPassword != null)
            {
                txtPassword.Dispose();
                txtPassword = null;
            }

            if (pnlLogin != null)
            {
                pnlLogin.Dispose();
                pnlLogin = null;
            }

            if (txtLoginState != null)
            {
                txtLoginState.Dispose();
                txtLoginState = null;
            }
        }
    }
}
