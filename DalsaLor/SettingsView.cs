/*
 * Settings window for the overlay colour and the default reference format. On appearing it
 * prepares the citation style selector and sets the overlay checkbox and colour well from the
 * current overlay colour. It resets the stored formats to defaults when the saved ReferenceFormat
 * does not end with '>' or has no '<', then lists the format names and selects the default. Colour
 * changes go straight to OverlayHelper, while the format list is saved only when OK is pressed.
 */
using System;
using System.Collections.Generic;
using AppKit;
using Foundation;
using SparkleSharp;
using System.Linq;
using DalsaLor.Overlay;
using DalsaLor.Helpers.ViewControls;

namespace DalsaLor
{
    public partial class SettingsView : NSViewController
    {
        private List<DalsaLor.Models.ReferenceFormats> _refFormats;
        private CitationStyleSelector cslSelector;
        /// <summary>
        /// Text form of the overlay colour last applied. It starts as the RGBA value A=0, R=G=B=1,
        /// the same value EnableOverlay applies when the overlay is switched off, so ViewWillAppear
        /// treats a current colour equal to it as overlay off.
        /// </summary>
        private String color = new CalroRo.Helpers.RGBA { A = 0, R = 1, G = 1, B = 1 }.ToString();

        public SettingsView (IntPtr handle) : base (handle)
        {
        }

        public override void ViewWillAppear()
        {
            base.ViewWillAppear();

            // The selector is created from the storyboard each time the view appears; its
            // OnStyleSelected event adds styles to this view.
            cslSelector = Storyboard.InstantiateControllerWithIdentifier("CitationStyleSelector") as CitationStyleSelector;
            cslSelector.OnStyleSelected += CslSelector_OnStyleSelected;

            btnAddStyle.Activated += BtnAddStyle_Activated;

            NSColor colorObj = OverlayHelper.GetColor();
            String cols = CalroRo.Helpers.RGBA.NSColorToRGBA(colorObj).ToString();

            // Matching the off value unchecks the box and leaves the colour well alone; any other
            // colour checks the box and is shown in the well.
            if (color.Equals(cols))
            {
                btnEnableOverlay.State = NSCellStateValue.Off;
            }
            else
            {
                btnEnableOverlay.State = NSCellStateValue.On;
                clrOverlayColor.Color = colorObj;
            }
            clrOverlayColor.Activated += ColourPickerUpdate;
            btnEnableOverlay.Activated += EnableOverlay;


            // Setup the reference format in the combo box
            if (!DataStore.settings.ReferenceFormat.EndsWith(">"))
                DalsaLor.Helpers.ReferenceHelper.SetFormats(DalsaLor.Helpers.ReferenceHelper.GetDefault());
            else if (!DataStore.settings.ReferenceFormat.Contains("<"))
                DalsaLor.Helpers.ReferenceHelper.SetFormats(DalsaLor.Helpers.ReferenceHelper.GetDefault());

            // Read after any reset so the list always reflects the stored or default formats.
            _refFormats = DalsaLor.Helpers.ReferenceHelper.GetFormats();


            ViewHelper.LockViewSize(this);

            foreach (var format in _refFormats.Select(t => t.Name))
            {
                cmbRefrenceSettings.Add(new NSString(format));

            }

            // Entries can only be chosen from the list, so the selected index always points to a
            // known format.
            cmbRefrenceSettings.Editable = false; // Make sure user cant change

            // Highlight whichever format has the current default
            try
            {
                // Single throws when no format, or more than one, is marked Default; the empty
                // catch then leaves nothing selected.
                cmbRefrenceSettings.SelectItem(_refFormats.IndexOf(_refFormats.Single(t => t.Default == true)));

            }
            catch { }
        }

        /// <summary>
        /// Styles are added to _refFormats and to the combo box in the same order, so combo indexes
        /// stay in step with list indexes. They are stored only when OK is pressed.
        /// </summary>
        void CslSelector_OnStyleSelected(DalsaLor.Models.CitationStyle style)
        {
            // Add the style to the style combobox
            _refFormats.Add(new DalsaLor.Models.ReferenceFormats
            {
                Name = style.citationName,
                CslName = style.citationFile
            });
            cmbRefrenceSettings.Add(new NSString(style.citationName));

        }

        void BtnAddStyle_Activated(object sender, EventArgs e)
        {
            PresentViewControllerAsModalWindow(cslSelector); 
        }

        partial void btnCheckForUpdates(NSObject sender)
        {
            //Launches the update checker dialog to notify that a newer version is available.
            SUUpdater.SharedUpdater.CheckForUpdates(sender);
        }

        /// <summary>
        /// Clears every Default flag, marks the format at the selected combo index as default and
        /// saves the whole list.
        /// </summary>
        partial void btnOkClick(NSObject sender)
        {
            _refFormats.Where(t => t.Default == true).ToList().ForEach(t => t.Default = false);
            _refFormats[(int)cmbRefrenceSettings.SelectedIndex].Default = true;
            DalsaLor.Helpers.ReferenceHelper.SetFormats(_refFormats);
            View.Window.Close();
        }

        /// <summary>
        /// A picked colour is applied only while the overlay is enabled, and only when it is
        /// calibrated RGB or a custom colour space with an RGB model; colours in other spaces are
        /// ignored.
        /// </summary>
        public void ColourPickerUpdate(object sender, EventArgs e)
        {
          
            if (btnEnableOverlay.State == NSCellStateValue.On)
            {
                NSColor col = clrOverlayColor.Color;

                if (col.ColorSpaceName.Equals(NSColorSpace.CalibratedRGB) || (col.ColorSpaceName.Equals(NSColorSpace.Custom) && col.ColorSpace.ColorSpaceModel == NSColorSpaceModel.RGB))
                {
                    OverlayHelper.UpdateColour(CalroRo.Helpers.RGBA.NSColorToRGBA(col));
                    this.color = CalroRo.Helpers.RGBA.NSColorToRGBA(clrOverlayColor.Color).ToString();
                }
            }
            else
            {
                OverlayHelper.UpdateColour(new CalroRo.Helpers.RGBA { A = 0, R = 1, G = 1, B = 1 });
                color = new CalroRo.Helpers.RGBA { A = 1, R = 1, G = 1, B = 1 }.ToString();
            }              
        }

        /// <summary>
        /// Turning the box off applies the off colour. Turning it on applies the colour well's
        /// colour again, subject to the same RGB colour-space check.
        /// </summary>
        public void EnableOverlay(object sender, EventArgs e)
        {
            if (btnEnableOverlay.State == NSCellStateValue.Off)
            { 
                OverlayHelper.UpdateColour(new CalroRo.Helpers.RGBA { A = 0, R = 1, G = 1, B = 1 });
                color = new CalroRo.Helpers.RGBA { A = 0, R = 1, G = 1, B = 1 }.ToString();
            }               
            else
            {
                NSColor col = clrOverlayColor.Color;

                if ((col.ColorSpaceName.Equals(NSColorSpace.CalibratedRGB) || col.ColorSpaceName.Equals(NSColorSpace.Custom)) && col.ColorSpace.ColorSpaceModel == NSColorSpaceModel.RGB)
                {
                    OverlayHelper.UpdateColour(CalroRo.Helpers.RGBA.NSColorToRGBA(col));
                    color = CalroRo.Helpers.RGBA.NSColorToRGBA(clrOverlayColor.Color).ToString();
                }
            }
        }
    }
}
