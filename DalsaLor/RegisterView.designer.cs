using Foundation;

namespace DalsaLor
{
    [Register ("RegisterView")]
    partial class RegisterView
    {
        [Outlet]
        AppKit.NSTextField txtMessage { get; set; }

        [Outlet]
        AppKit.NSTextField txtRegisterCode { get; set; }

        [Action ("btnRegister:")]
        partial void btnRegister (Foundation.NSObject sender);

        void ReleaseDesignerOutlets ()
        {
            if (txtRegisterCode != null) {
                txtRegisterCode.Dispose ();
                txtRegisterCode = null;
            }

            if (txtMessage != null) {
                txtMessage.Dispose ();
                txtMessage = null;
            }
        }
    }
}
