/*
 * Captures a user-chosen part of the main screen. A borderless window the size of that screen sits
 * at screen-saver level with a 20% black tint. Its inner view turns a mouse press and release into
 * a rectangle and calls Snip. Snip grabs those pixels with CGImage.ScreenImage, hands them as an
 * NSImage to the processing view if one was set, and raises OnImageCaptured.
 */
using System;
using AppKit;
using CoreGraphics;
using Foundation;
using log4net;

namespace DalsaLor
{
    // A window over the whole screen: the user drags a rectangle, and on release that part of the screen is snipped.
    [Register("ScanWindowController")]
    public class ScanWindowController : NSWindowController
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(ScanWindowController));
        private ImageProcessingView _processingView;

        public event Action<CGImage> OnImageCaptured;

        public ScanWindowController() : base(new NSWindow(NSScreen.MainScreen.Frame, NSWindowStyle.Borderless, NSBackingStore.Buffered, false))
        {
            Window.Level = NSWindowLevel.ScreenSaver;
            Window.BackgroundColor = NSColor.FromRgba(0, 0, 0, 0.2f);
            Window.ContentView = new ScanView(this);
        }

        public void SetProcessingView(ImageProcessingView processingView)
        {
            _processingView = processingView;
        }

        void Snip(CGRect rect)
        {
            Logger.Debug("Snip() - " + rect);
            // Closing first keeps the tinted overlay out of the captured pixels.
            Window.Close();
            var image = CGImage.ScreenImage(0, rect);
            if (image == null)
                return;
            _processingView?.SetImage(new NSImage(image, new CGSize(image.Width, image.Height)));
            OnImageCaptured?.Invoke(image);
        }

        class ScanView : NSView
        {
            readonly ScanWindowController _controller;
            CGPoint _start;

            public ScanView(ScanWindowController controller)
            {
                _controller = controller;
            }

            /// <summary>
            /// Flipped so that y grows down from the top, the same orientation as the rectangle
            /// CGImage.ScreenImage takes.
            /// </summary>
            public override bool IsFlipped => true;

            public override void MouseDown(NSEvent theEvent)
            {
                _start = ConvertPointFromView(theEvent.LocationInWindow, null);
            }

            public override void MouseUp(NSEvent theEvent)
            {
                var end = ConvertPointFromView(theEvent.LocationInWindow, null);
                // Works for any drag direction: a drag from (300, 200) to (100, 50) gives origin
                // (100, 50) and size 200 x 150.
                var rect = new CGRect((nfloat)Math.Min((double)_start.X, (double)end.X), (nfloat)Math.Min((double)_start.Y, (double)end.Y),
                    (nfloat)Math.Abs((double)(end.X - _start.X)), (nfloat)Math.Abs((double)(end.Y - _start.Y)));
                // A click without a drag has zero size, so nothing is snipped and the window stays
                // open.
                if (rect.Width > 0 && rect.Height > 0)
                    _controller.Snip(rect);
            }
        }
    }
}
