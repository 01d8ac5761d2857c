// Stand-in for Xamarin.Mac's AppKit NSImage and NSBitmapImageRep, CoreImage, CoreVideo and CoreMedia (headless),
// written from the callers in this repository. Images hold real pixels (System.Drawing): JPEG/PNG in and out,
// LockFocus/DrawInRect drawing. AppKit and CoreImage rectangles have their origin bottom left.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Collections.Generic;
using AppKit;
using CoreGraphics;
using CoreImage;
using CoreVideo;
using Foundation;

namespace AppKit
{
    public enum NSCompositingOperation : ulong { Clear = 0, Copy = 1, SourceOver = 2 }
    public enum NSBitmapImageFileType : ulong { Jpeg = 3, Png = 4 }

    public class NSImage : NSObject
    {
        [ThreadStatic] static Stack<(NSImage image, Graphics graphics)> focus;
        internal readonly Bitmap Bitmap;

        public NSImage(NSData data)
        {
            using (var stream = data.AsStream()) Bitmap = StandIn.Load(stream);
            Size = new CGSize(Bitmap.Width, Bitmap.Height);
        }

        public NSImage(CGImage cgImage, CGSize size)
        {
            Bitmap = cgImage.Bitmap;
            Size = size.Width > 0 && size.Height > 0 ? size : new CGSize(Bitmap.Width, Bitmap.Height);
        }

        public NSImage(CGSize size)
        {
            Bitmap = StandIn.Blank((int)Math.Ceiling((double)size.Width), (int)Math.Ceiling((double)size.Height), Color.Transparent);
            Size = size;
        }

        public static NSImage ImageNamed(string name) =>
            (StandIn.Find(name) ?? StandIn.Find(name + ".png")) is string path ? new NSImage(NSData.FromFile(path)) : null;

        public CGSize Size { get; set; }
        public CGImage CGImage => new CGImage(Bitmap);

        public void LockFocus() => (focus ?? (focus = new Stack<(NSImage, Graphics)>())).Push((this, Graphics.FromImage(Bitmap)));
        public void UnlockFocus() { if (focus?.Count > 0) focus.Pop().graphics.Dispose(); }

        public void DrawInRect(CGRect dstRect, CGRect srcRect, NSCompositingOperation op, nfloat delta)
        {
            if (focus == null || focus.Count == 0) return;
            var (target, g) = focus.Peek();
            var dst = StandIn.FlippedPixels(dstRect, target.Size, target.Bitmap);
            var src = srcRect.Width <= 0 || srcRect.Height <= 0
                ? new RectangleF(0, 0, Bitmap.Width, Bitmap.Height)
                : StandIn.FlippedPixels(srcRect, Size, Bitmap);
            g.CompositingMode = op == NSCompositingOperation.Copy ? CompositingMode.SourceCopy : CompositingMode.SourceOver;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            using (var attributes = new ImageAttributes())
            {
                if (delta < 1) attributes.SetColorMatrix(new ColorMatrix { Matrix33 = (float)delta });
                g.DrawImage(Bitmap, Rectangle.Round(dst), src.X, src.Y, src.Width, src.Height, GraphicsUnit.Pixel, attributes);
            }
        }
    }

    public class NSBitmapImageRep : NSObject
    {
        readonly Bitmap bitmap;
        public NSBitmapImageRep(CGImage cgImage) { bitmap = cgImage.Bitmap; }
        public NSBitmapImageRep(CIImage ciImage) { bitmap = ciImage.Bitmap; }

        /// <summary>
        /// properties is ignored here, so a JPEG compression factor passed in has no effect, unlike
        /// AppKit, which applies it to the encoded data.
        /// </summary>
        public NSData RepresentationUsingTypeProperties(NSBitmapImageFileType storageType, NSDictionary properties = null)
        {
            using (var ms = new MemoryStream())
            {
                if (storageType == NSBitmapImageFileType.Jpeg)
                    using (var flat = StandIn.Copy(bitmap, PixelFormat.Format24bppRgb))
                        flat.Save(ms, ImageFormat.Jpeg);
                else bitmap.Save(ms, ImageFormat.Png);
                return NSData.FromArray(ms.ToArray());
            }
        }
    }
}

namespace CoreVideo
{
    public enum CVPixelFormatType : uint { CV32BGRA = 0x42475241 }

    public class CVPixelBufferAttributes
    {
        public CVPixelFormatType? PixelFormatType { get; set; }
        public NSDictionary Dictionary { get { var d = new NSDictionary(); d.Entries["PixelFormatType"] = new NSNumber((long?)PixelFormatType); return d; } }
    }

    public class CVImageBuffer : IDisposable
    {
        internal readonly Bitmap Bitmap;
        internal CVImageBuffer(Bitmap bitmap) { Bitmap = bitmap; }
        /// <summary>
        /// Dispose does nothing in this stub, whereas Xamarin.Mac's CVImageBuffer.Dispose releases
        /// the native buffer it wraps.
        /// </summary>
        public void Dispose() { }
    }

    public class CVPixelBuffer : CVImageBuffer
    {
        internal CVPixelBuffer(Bitmap bitmap) : base(bitmap) { }
    }
}

namespace CoreMedia
{
    public class CMSampleBuffer : IDisposable
    {
        readonly CVImageBuffer imageBuffer;
        Action release;
        // release gives the buffer back to the capture output's pool, on the first Dispose
        internal CMSampleBuffer(CVImageBuffer imageBuffer, Action release) { this.imageBuffer = imageBuffer; this.release = release; }
        public CVImageBuffer GetImageBuffer() => imageBuffer;
        public void Dispose() => System.Threading.Interlocked.Exchange(ref release, null)?.Invoke();
    }
}

namespace CoreImage
{
    public class CIImage : NSObject
    {
        internal readonly Bitmap Bitmap;
        CIImage(Bitmap bitmap) { Bitmap = bitmap; }

        public static CIImage FromImageBuffer(CVImageBuffer imageBuffer) => new CIImage(imageBuffer.Bitmap);
        public CGRect Extent => new CGRect(0, 0, Bitmap.Width, Bitmap.Height);
    }

    public class CIContext : NSObject
    {
        public static CIContext Create() => new CIContext();

        public CGImage CreateCGImage(CIImage image, CGRect fromRect)
        {
            var r = StandIn.FlippedPixels(fromRect, image.Extent.Size, image.Bitmap);
            var crop = StandIn.Crop(image.Bitmap, Rectangle.Round(r));
            return crop == null ? null : new CGImage(crop);
        }
    }
}
