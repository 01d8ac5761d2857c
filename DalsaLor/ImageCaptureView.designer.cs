using Foundation;

namespace DalsaLor
{
    [Register ("ImageCaptureView")]
    partial class ImageCaptureView
    {
        [Outlet]
        AppKit.NSButton btnCapture { get; set; }

        [Outlet]
        AppKit.NSButton btnUseImage { get; set; }

        [Outlet]
        AppKit.NSComboBox cboCountdown { get; set; }

        [Outlet]
        AppKit.NSComboBox cboDevices { get; set; }

        [Outlet]
        AppKit.NSImageView imgCapture { get; set; }

        [Outlet]
        AppKit.NSTextField lblCountdown { get; set; }

        [Outlet]
        AppKit.NSView WebcamSubView { get; set; }

        void ReleaseDesignerOutlets ()
        {
            if (btnCapture != null) {
                btnCapture.Dispose ();
                btnCapture = null;
            }

            if (btnUseImage != null) {
                btnUseImage.Dispose ();
                btnUseImage = null;
            }

            if (cboDevices != null) {
                cboDevices.Dispose ();
                cboDevices = null;
            }

            if (imgCapture != null) {
                imgCapture.Dispose ();
                imgCapture = null;
            }

            if (WebcamSubView != null) {
                WebcamSubView.Dispose ();
                WebcamSubView = null;
            }

            if (cboCountdown != null) {
                cboCountdown.Dispose ();
                cboCountdown = null;
            }

            if (lblCountdown != null) {
                lblCountdown.Dispose ();
                lblCountdown = null;
            }
        }
    }
}
