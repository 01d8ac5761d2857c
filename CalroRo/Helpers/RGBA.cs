/*
 * Stores a colour as alpha, red, green and blue floats on a 0 to 1 scale and converts it to and
 * from NSColor, System.Drawing.Color, a colon-separated text form and hex strings. ParseString
 * accepts both its own ToString output and a '#' hex string, so either form can be stored and read
 * back. NSColorToRGBA and a colon string without four parts log and return the default instance,
 * opaque black, while bad hex input throws instead.
 */
using System;
using System.Linq;
using System.Text;
using AppKit;
using System.Drawing;
using log4net;

namespace CalroRo.Helpers
{
    public class RGBA
    {
        private static readonly ILog Logger = log4net.LogManager.GetLogger(typeof(RGBA));
        /// <summary>
        /// Alpha defaults to 1, so a new instance is opaque black.
        /// </summary>
        public float A = 1;
        public float R;
        public float G;
        public float B;

        public static RGBA NSColorToRGBA(NSColor c)
        {
            // Only colours whose space is named calibrated RGB or custom and whose model is RGB
            // are read; null and any other colour fall through to the logged default.
            if (c != null)
                if (c.ColorSpaceName.Equals(NSColorSpace.CalibratedRGB) || c.ColorSpaceName.Equals(NSColorSpace.Custom))
                {
                    if (c.ColorSpace.ColorSpaceModel == NSColorSpaceModel.RGB)
                    {
                        nfloat r, g, b, a;
                        a = r = g = b = 0;
                        c.GetRgba(out r, out g, out b, out a);
                        return new RGBA()
                        {
                            A = (float)a,
                            R = (float)r,
                            G = (float)g,
                            B = (float)b,
                        };
                    }
                }

            Logger.Error("Error parsing NSColor returning empty RGBA");
            return new RGBA();
        }

        public override string ToString()
        {
            // Writes alpha first, so opaque red gives "1:1:0:0", the order ParseString reads back;
            // both sides use the current culture's number format.
            return string.Format("{0}:{1}:{2}:{3}",A,R,G,B);
        }

        public NSColor ToNSColor()
        {
            return NSColor.FromRgba(R, G, B, A);
        }

        public static RGBA ParseString(string RGBAString)
        {
            if (RGBAString.StartsWith("#"))
                return ParseHexString(RGBAString);

            string[] vals = RGBAString.Split(':');
            if (vals.Length != 4)
            {
                Logger.Error("RGBA string failed parsing");
                return new RGBA();
            }

            RGBA rgba = new RGBA();
            // A part that fails to parse becomes 0, alpha included, so "x:1:0:0" gives a fully
            // transparent red.
            float.TryParse(vals[0], out rgba.A);
            float.TryParse(vals[1], out rgba.R);
            float.TryParse(vals[2], out rgba.G);
            float.TryParse(vals[3], out rgba.B);

            return rgba;
        }

        private static float HexToFloat(string hex)
        {
            var bytes = BitConverter.GetBytes(uint.Parse(hex, System.Globalization.NumberStyles.AllowHexSpecifier));
            if (BitConverter.IsLittleEndian)
                bytes = bytes.Reverse().ToArray();
            return BitConverter.ToSingle(bytes, 0);
        }

        public static RGBA ParseHexString(string hexString)
        {
            string hex = hexString.TrimStart('#');
            Color cliColor;

            // Six digits are RRGGBB with full alpha; any other length is read as AARRGGBB, so
            // "#80FF0000" gives A 128/255 ≈ 0.502 and R 1. With fewer than eight digits Substring
            // throws, and digits past the eighth are ignored.
            if (hex.Length == 6)
            {
                cliColor = Color.FromArgb(
                  255,
                  int.Parse(hex.Substring(0, 2), System.Globalization.NumberStyles.HexNumber),
                  int.Parse(hex.Substring(2, 2), System.Globalization.NumberStyles.HexNumber),
                  int.Parse(hex.Substring(4, 2), System.Globalization.NumberStyles.HexNumber));
            }
            else
            {
                cliColor = Color.FromArgb(
                    int.Parse(hex.Substring(0, 2), System.Globalization.NumberStyles.HexNumber),
                    int.Parse(hex.Substring(2, 2), System.Globalization.NumberStyles.HexNumber),
                    int.Parse(hex.Substring(4, 2), System.Globalization.NumberStyles.HexNumber),
                    int.Parse(hex.Substring(6, 2), System.Globalization.NumberStyles.HexNumber));
            }


            return new RGBA()
            {
                A = cliColor.A / 255F,
                R = cliColor.R / 255F,
                G = cliColor.G / 255F,
                B = cliColor.B / 255F
            };
        }

        public RGBA()
        {
        }

        public System.Drawing.Color ToCLIColor()
        {
            // Truncates rather than rounds: 0.502 × 255 = 128.01 gives 128. A component outside 0
            // to 1 makes FromArgb throw.
            int a = (int)(this.A * 255);
            int r = (int)(this.R * 255);
            int g = (int)(this.G * 255);
            int b = (int)(this.B * 255);

            return Color.FromArgb(a, r, g, b);
        }

        public string ToHex()
        {
            // ColorTranslator.ToHtml gives #RRGGBB for a colour built by FromArgb, so alpha is
            // dropped and parsing it back yields an opaque colour.
            return System.Drawing.ColorTranslator.ToHtml(this.ToCLIColor());
        }
    }
}
