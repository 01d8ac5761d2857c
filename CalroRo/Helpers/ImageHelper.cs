/*
 * Converts images to and from base64 text. The CIImage, NSImage and CGImage overloads each encode
 * the bitmap as JPEG data and pass it to the NSData overload, which does the base64 step with no
 * line breaks. The two Base64 methods decode such text back into an NSImage or into raw NSData.
 */
using AppKit;
using CoreGraphics;
using Foundation;
using CalroRo.Helpers;

using CoreImage;

namespace CalroRo.Helpers
{
    public class ImageHelper
    {
        public static string ImageToBase64(CIImage ciImage)
        {
            NSBitmapImageRep rep = new NSBitmapImageRep(ciImage);
            NSData data = rep.RepresentationUsingTypeProperties(NSBitmapImageFileType.Jpeg);
            return ImageToBase64(data);
        }

        public static string ImageToBase64(NSImage nsImage)
        {
            NSBitmapImageRep rep = new NSBitmapImageRep(nsImage.CGImage);
            NSData data = rep.RepresentationUsingTypeProperties(NSBitmapImageFileType.Jpeg);
            return ImageToBase64(data);
        }

        public static string ImageToBase64(CGImage cgImage)
        {
            NSBitmapImageRep rep = new NSBitmapImageRep(cgImage);
            NSData data = rep.RepresentationUsingTypeProperties(NSBitmapImageFileType.Jpeg);
            return ImageToBase64(data);
        }

        public static string ImageToBase64(NSData nsData)
        {
            return nsData.GetBase64EncodedString(NSDataBase64EncodingOptions.None);
        }

        /// <summary>
        /// Decodes with no options, so the text must be plain base64 without a data: prefix.
        /// </summary>
        public static NSImage Base64ToImage(string base64Image)
        {
            return new NSImage(new NSData(base64Image, NSDataBase64DecodingOptions.None));
        }

        public static NSData Base64ToImageData(string base64Image)
        {
            return new NSData(base64Image, NSDataBase64DecodingOptions.None);
        }
    }
}
