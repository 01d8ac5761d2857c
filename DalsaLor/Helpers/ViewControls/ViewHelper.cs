/*
 * Static helpers that set an NSViewController's window size bounds from its view's frame, and
 * shorten strings for display.
 */
using CoreGraphics;
using System;
using log4net;
using AppKit;

namespace DalsaLor.Helpers.ViewControls
{
    public class ViewHelper
    {
        public static void LockViewSize(NSViewController controller)
        {
            var size = controller.View.Frame;
            // Height gets 22 added before it becomes the bound, so a 400x300 view gives a window
            // min and max of 400x322.
            size.Size = new CoreGraphics.CGSize(size.Size.Width, size.Size.Height + 22);
            controller.View.Window.MinSize = size.Size;
            controller.View.Window.MaxSize = size.Size;
        }

        public static void LockViewMinSize(NSViewController controller)
        {
            var size = controller.View.Frame;
            size.Size = new CoreGraphics.CGSize(size.Size.Width, size.Size.Height + 22);
            controller.View.Window.MinSize = size.Size;
        }

        public static string TruncateString(string val, int length)
        {
            if (val.Length <= length)
                return val;
            // Keeps the result exactly length characters long: "abcdefgh" with length 5 gives
            // Substring(0, 3) plus "..", that is "abc..". A length below 2 with a longer string
            // makes Substring throw.
            return val.Substring(0, length-2) + "..";
        }

        /// <summary>
        /// Sets only the maximum, from the given width and height rather than the view frame, again
        /// adding 22 to the height.
        /// </summary>
        public static void LockViewMaxSize(ViewController viewController, nfloat width, nfloat height)
        {
            var size = viewController.View.Frame;
            size.Size = new CoreGraphics.CGSize(width, height + 22);
            viewController.View.Window.MaxSize = size.Size;
        }
    }
}
