// Stand-in for Xamarin.Mac's AppKit colours (headless), written from the callers in this repository. NSColor keeps
// its components and colour-space name as AppKit does: FromRgba, Red, Green are calibrated RGB; White, Black, Gray,
// DarkGray, Clear calibrated white; UsingColorSpace(NSColorSpace) gives NSCustomColorSpace; GetRgba needs RGB.
using System;
using System.Globalization;
using System.Linq;
using Foundation;

namespace AppKit;

public enum NSColorSpaceModel : long { Unknown = -1, Gray = 0, RGB = 1 }

public class NSColorSpace : NSObject
{
    public static readonly string CalibratedWhite = "NSCalibratedWhiteColorSpace", CalibratedRGB = "NSCalibratedRGBColorSpace",
        Named = "NSNamedColorSpace", Custom = "NSCustomColorSpace";

    internal NSColorSpace(NSColorSpaceModel model) { ColorSpaceModel = model; }
    public NSColorSpaceModel ColorSpaceModel { get; }
}

public class NSColor : NSObject
{
    readonly double r, g, b, a;
    readonly string spaceName;
    readonly NSColorSpaceModel model;

    NSColor(string spaceName, NSColorSpaceModel model, double r, double g, double b, double a)
    {
        this.spaceName = spaceName;
        this.model = model;
        (this.r, this.g, this.b, this.a) = (Clamp(r), Clamp(g), Clamp(b), Clamp(a));
    }

    static double Clamp(double v) => Math.Max(0, Math.Min(1, v));
    static NSColor CalibratedWhite(double white, double alpha) => new(NSColorSpace.CalibratedWhite, NSColorSpaceModel.Gray, white, white, white, alpha);
    static NSColor CalibratedRgb(double r, double g, double b, double a) => new(NSColorSpace.CalibratedRGB, NSColorSpaceModel.RGB, r, g, b, a);

    public static NSColor FromRgba(nfloat red, nfloat green, nfloat blue, nfloat alpha) => CalibratedRgb(red, green, blue, alpha);

    public static NSColor White => CalibratedWhite(1, 1);
    public static NSColor Black => CalibratedWhite(0, 1);
    public static NSColor Gray => CalibratedWhite(0.5, 1);
    public static NSColor DarkGray => CalibratedWhite(1.0 / 3, 1);
    public static NSColor Clear => CalibratedWhite(0, 0);
    public static NSColor Red => CalibratedRgb(1, 0, 0, 1);
    public static NSColor Green => CalibratedRgb(0, 1, 0, 1);
    /// <summary>
    /// AppKit's window background colour is a named colour that adapts to the appearance, such as
    /// dark mode. Here it is a fixed light grey in every case.
    /// </summary>
    internal static NSColor WindowBackground => new(NSColorSpace.Named, NSColorSpaceModel.Unknown, 0.925, 0.925, 0.925, 1);

    public string ColorSpaceName => spaceName;
    public NSColorSpace ColorSpace => new(model);
    public nfloat AlphaComponent => a;

    public void GetRgba(out nfloat red, out nfloat green, out nfloat blue, out nfloat alpha)
    {
        if (model != NSColorSpaceModel.RGB) throw new InvalidOperationException("-getRed:green:blue:alpha: not valid for the NSColor " + this);
        (red, green, blue, alpha) = (r, g, b, a);
    }

    public NSColor ColorWithAlphaComponent(nfloat alpha) => new(spaceName, model, r, g, b, alpha);

    public NSColor UsingColorSpace(string colorSpaceName) =>
        colorSpaceName == NSColorSpace.CalibratedRGB ? CalibratedRgb(r, g, b, a)
        : colorSpaceName == NSColorSpace.CalibratedWhite ? CalibratedWhite(Luminance, a)
        : colorSpaceName == spaceName ? this : null;

    public NSColor UsingColorSpace(NSColorSpace space) => space?.ColorSpaceModel switch
    {
        NSColorSpaceModel.RGB => new(NSColorSpace.Custom, NSColorSpaceModel.RGB, r, g, b, a),
        NSColorSpaceModel.Gray => new(NSColorSpace.Custom, NSColorSpaceModel.Gray, Luminance, Luminance, Luminance, a),
        _ => null,
    };

    double Luminance => 0.2126 * r + 0.7152 * g + 0.0722 * b;

    public override string ToString() => spaceName + " " + string.Join(" ",
        (model == NSColorSpaceModel.Gray ? new[] { r, a } : new[] { r, g, b, a }).Select(v => v.ToString("0.####", CultureInfo.InvariantCulture)));
}
