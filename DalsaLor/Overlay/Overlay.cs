/*
 * Covers the screen with a borderless, click-through, semi-transparent window drawn at status
 * level, and lets callers change its tint. OverlayHelper keeps one shared OverlayWindow, created
 * when the class is first used. StartOverlay resets that window to fully transparent white and
 * brings it forward, UpdateColour retints it, and StopOverlay closes it.
 */
using AppKit;
using CoreGraphics;
using Foundation;
using log4net;
using CalroRo.Helpers;

namespace DalsaLor.Overlay
{
    //https://stackoverflow.com/questions/25311066/drawing-a-highlight-rectangle-over-all-other-applications/73710528#73710528
    public class OverlayWindow : NSWindow
    {
        public OverlayWindow(NSColor c)
        {
            // Mouse events fall through to whatever lies under the overlay.
            IgnoresMouseEvents = true;
            IsOpaque = false;
            StyleMask = NSWindowStyle.Borderless;
            SetFrame(new CGRect(0, 0, Screen.Frame.Width, Screen.Frame.Height), true);
            
            // Alpha is capped at 0.5 here; UpdateColour applies the lower cap of 0.3.
            if (c.AlphaComponent > 0.5)
                c = c.ColorWithAlphaComponent(0.5f);

            BackgroundColor.UsingColorSpace(c.ColorSpace);
            BackgroundColor = c;

            Level = NSWindowLevel.Status;
        }
    }

    public class OverlayHelper
    {
        static readonly ILog Logger = log4net.LogManager.GetLogger(typeof(OverlayHelper)); 
            
        //The window object that will be the overlay
        static OverlayWindow window = new OverlayWindow(NSColor.White);

        public static void StartOverlay()
        {
            // Alpha 0 keeps the window invisible until UpdateColour is given a visible colour.
            UpdateColour(new RGBA() { A = 0, R =1, G = 1, B = 1});
            window.OrderFront(window);
        }

        public static void StopOverlay()
        {
            window.Close();
        }

        public static NSColor GetColor()
        {
            return window.BackgroundColor;
        }

        public static void UpdateColour(RGBA c)
        {
            var color = c.ToNSColor();
            // An RGBA with alpha 0.8 is drawn at 0.3, while alpha 0.2 passes unchanged.
            if (color.AlphaComponent > 0.3)
                color = color.ColorWithAlphaComponent(0.3f);

            Logger.Debug("Changing overlay color: " + c.ToString());

            window.BackgroundColor = window.BackgroundColor.UsingColorSpace(NSColorSpace.CalibratedRGB);
            window.BackgroundColor = color;
        }
    }
}
