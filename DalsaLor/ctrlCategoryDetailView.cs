/*
 * A view holding a colour well and a text field from its designer outlets. start copies these
 * outlets into the public fields clrColour and fldCatName, so those fields stay null until start
 * has been called.
 */
using System;
using Foundation;
using AppKit;
using DalsaLor.Helpers.ViewControls;
using CoreGraphics;

namespace DalsaLor
{
    [Register ("ctrlCategoryDetailView")]
    public class ctrlCategoryDetailView : NSView
    {
        public NSColorWell clrColour;
        public NSTextField fldCatName;
        public ctrlCategoryDetailView (IntPtr handle) : base (handle)
        {
        }

        public void start()
        {
            
            fldCatName = txtCategoryName;
            clrColour = clrColourPicker;
        }

        [Outlet]
        NSColorWell clrColourPicker { get; set; }

        [Outlet]
        NSTextField txtCategoryName { get; set; }

        /// <summary>
        /// Disposes and nulls the outlets only; the public fields set by start keep their
        /// references.
        /// </summary>
        void ReleaseDesignerOutlets ()
        {
            if (clrColourPicker != null) {
                clrColourPicker.Dispose ();
                clrColourPicker = null;
            }

            if (txtCategoryName != null) {
                txtCategoryName.Dispose ();
                txtCategoryName = null;
            }
        }

    }

}
