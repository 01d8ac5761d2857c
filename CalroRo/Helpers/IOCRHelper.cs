/*
 * Declares one operation, OCRImage, that takes an AppKit NSImage and returns nothing.
 */
using AppKit;

namespace CalroRo.Helpers
{
    public interface IOCRHelper
    {
        void OCRImage(NSImage image);
    }
}
