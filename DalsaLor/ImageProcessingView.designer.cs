using Foundation;

namespace DalsaLor
{
    [Register ("ImageProcessingView")]
    partial class ImageProcessingView
    {
        [Outlet]
        AppKit.NSComboBox cmbCategory { get; set; }

        [Outlet]
        AppKit.NSImageView imgImage { get; set; }

        [Outlet]
        AppKit.NSTextField txtAuthor { get; set; }

        [Outlet]
        AppKit.NSTextField txtEdition { get; set; }

        [Outlet]
        AppKit.NSTextField txtISBN { get; set; }

        [Outlet]
        AppKit.NSTextField txtLink { get; set; }

        [Outlet]
        AppKit.NSTextField txtOCRText { get; set; }

        [Outlet]
        AppKit.NSTextField txtPlaceOfPublication { get; set; }

        [Outlet]
        AppKit.NSTextField txtPublishDate { get; set; }

        [Outlet]
        AppKit.NSTextField txtPublisher { get; set; }

        [Outlet]
        AppKit.NSTextField txtTitle { get; set; }

        [Action ("btnCancel:")]
        partial void btnCancel (Foundation.NSObject sender);

        [Action ("btnLookupISBN:")]
        partial void btnLookupISBN (Foundation.NSObject sender);

        [Action ("btnOCR:")]
        partial void btnOCR (Foundation.NSObject sender);

        [Action ("btnSave:")]
        partial void btnSave (Foundation.NSObject sender);
    }
}
