/*
 * An NSView whose IsFlipped returns true, so its origin is the top-left corner and subviews with
 * larger y sit lower.
 */
using AppKit;
using CoreGraphics;

namespace DalsaLor
{
    public class FlippedView: NSView
    {
        public FlippedView(CGRect rect) : base(rect) { }

        public override void DrawRect(CGRect dirtyRect)
        {
            base.DrawRect(dirtyRect);
        }

        public override bool IsFlipped
        {
            get
            {
                return true;
            }
        }
    }
}
