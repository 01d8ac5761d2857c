// Stand-in for Xamarin.Mac's CoreGraphics (headless), written from the callers in this repository; CGImage holds
// real pixels (System.Drawing), CGImage pixel rectangles have their origin top left.
// The screen: CGImage.ScreenImage(int windowNumber, CGRect bounds) gives its pixels in bounds (origin top left; an
// empty rect = all), cropped, or null. It is the image file of the appSetting StandInScreenImage (current
// directory, then the app's), else white 1440x900; CGImage.ScreenFrame() is its frame (NSScreen.MainScreen.Frame).
using System;
using System.Configuration;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace CoreGraphics;

public struct CGPoint
{
    public nfloat X, Y;
    public CGPoint(nfloat x, nfloat y) { X = x; Y = y; }
    public override string ToString() => "{" + X + ", " + Y + "}";
}

public struct CGSize
{
    public nfloat Width, Height;
    public CGSize(nfloat width, nfloat height) { Width = width; Height = height; }
    public override string ToString() => "{" + Width + ", " + Height + "}";
}

public struct CGRect
{
    public CGRect(nfloat x, nfloat y, nfloat width, nfloat height) : this(new CGPoint(x, y), new CGSize(width, height)) { }
    public CGRect(CGPoint location, CGSize size) { Location = location; Size = size; }
    public static readonly CGRect Empty;

    public CGPoint Location { get; set; }
    public CGSize Size { get; set; }
    public nfloat X => Location.X;
    public nfloat Y => Location.Y;
    public nfloat Width => Size.Width;
    public nfloat Height => Size.Height;
    public override string ToString() => "{" + Location + ", " + Size + "}";
}

public class CGImage : IDisposable
{
    internal readonly Bitmap Bitmap;
    internal CGImage(Bitmap bitmap) { Bitmap = bitmap; }

    public nint Width => Bitmap.Width;
    public nint Height => Bitmap.Height;
    public void Dispose() { }

    static readonly object screenLock = new object();
    static Bitmap screen;

    static Bitmap Screen() => screen ?? (screen = StandIn.LoadSetting("StandInScreenImage") ?? StandIn.Blank(1440, 900, Color.White));

    public static CGRect ScreenFrame()
    {
        lock (screenLock) return new CGRect(0, 0, Screen().Width, Screen().Height);
    }

    public static CGImage ScreenImage(int windownumber, CGRect bounds)
    {
        lock (screenLock)
        {
            var r = Rectangle.FromLTRB((int)Math.Floor(bounds.X), (int)Math.Floor(bounds.Y),
                (int)Math.Ceiling(bounds.X + bounds.Width), (int)Math.Ceiling(bounds.Y + bounds.Height));
            var crop = StandIn.Crop(Screen(), bounds.Width <= 0 || bounds.Height <= 0 ? new Rectangle(Point.Empty, Screen().Size) : r);
            return crop == null ? null : new CGImage(crop);
        }
    }
}

static class StandIn
{
    internal static string Find(string file) => string.IsNullOrWhiteSpace(file) ? null
        : new[] { Environment.CurrentDirectory, AppDomain.CurrentDomain.BaseDirectory }.Select(d => Path.Combine(d, file.Trim())).FirstOrDefault(File.Exists);

    internal static Bitmap LoadSetting(string key)
    {
        string value = ConfigurationManager.AppSettings[key], path = Find(value);
        if (path != null) using (var stream = File.OpenRead(path)) return Load(stream);
        if (!string.IsNullOrWhiteSpace(value)) Console.Error.WriteLine("Xamarin.Mac stand-in: " + key + " image not found: " + value);
        return null;
    }

    internal static Bitmap Load(Stream stream)
    {
        using (var image = Image.FromStream(stream)) return Copy(image);
    }

    internal static Bitmap Blank(int width, int height, Color color)
    {
        var b = new Bitmap(Math.Max(1, width), Math.Max(1, height), PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(b)) g.Clear(color);
        return b;
    }

    internal static Bitmap Copy(Image source, PixelFormat format = PixelFormat.Format32bppArgb) =>
        Crop(source, new Rectangle(0, 0, source.Width, source.Height), format);

    // A copy of the pixels of source in r (top left origin), or null when r misses it. 24 bpp: over black.
    internal static Bitmap Crop(Image source, Rectangle r, PixelFormat format = PixelFormat.Format32bppArgb)
    {
        r.Intersect(new Rectangle(0, 0, source.Width, source.Height));
        if (r.Width <= 0 || r.Height <= 0) return null;
        var b = new Bitmap(r.Width, r.Height, format);
        using (var g = Graphics.FromImage(b))
        {
            if (format == PixelFormat.Format32bppArgb) g.CompositingMode = CompositingMode.SourceCopy;
            g.DrawImage(source, new Rectangle(0, 0, r.Width, r.Height), r, GraphicsUnit.Pixel);
        }
        return b;
    }

    // An AppKit/CoreImage rectangle (origin bottom left, in points) in the pixels of a bitmap of that size.
    internal static RectangleF FlippedPixels(CGRect r, CGSize size, Bitmap b)
    {
        double sx = size.Width > 0 ? b.Width / (double)size.Width : 1, sy = size.Height > 0 ? b.Height / (double)size.Height : 1;
        return new RectangleF((float)(r.X * sx), (float)((size.Height - r.Y - r.Height) * sy), (float)(r.Width * sx), (float)(r.Height * sy));
    }
}
