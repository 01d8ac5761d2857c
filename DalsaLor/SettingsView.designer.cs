using Foundation;

namespace DalsaLor
{
    [Register ("SettingsView")]
    partial class SettingsView
    {
        [Outlet]
        AppKit.NSButton btnAddStyle { get; set; }

        [Outlet]
        AppKit.NSButton btnEnableOverlay { get; set; }

        [Outlet]
        AppKit.NSColorWell clrOverlayColor { get; set; }

        [Outlet]
        AppKit.NSComboBox cmbRefrenceSettings { get; set; }

        [Action ("btnCheckForUpdates:")]
        partial void btnCheckForUpdates (Foundation.NSObject sender);

        [Action ("btnOkClick:")]
        partial void btnOkClick (Foundation.NSObject sender);

        void ReleaseDesignerOutlets ()
        {
            if (btnEnableOverlay != null) {
                btnEnableOverlay.Dispose ();
                btnEnableOverlay = null;
            }

            if (clrOverlayColor != null) {
                clrOverlayColor.Dispose ();
                clrOverlayColor = null;
            }

            if (cmbRefrenceSettings != null) {
                cmbRefrenceSettings.Dispose ();
                cmbRefrenceSettings = null;
            }

            if (btnAddStyle != null) {
                btnAddStyle.Dispose ();
                btnAddStyle = null;
            }
        }
    }
}
