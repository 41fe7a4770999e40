/*
 * Converts between RGB channels on a 0 to 255 scale and hue, saturation and brightness, the HSV
 * model. ToAHSB reads a DoubleColor, Alter swaps in a new brightness, and Double turns the result
 * back into channels.
 */
using System;

namespace NorlaLia.Core.Lighting
{
    /// <summary>
    /// A colour as alpha, hue (degrees), saturation and brightness (both 0 ~ 1), used by ColorSpec
    /// to change a colour's brightness.
    /// </summary>
    struct AHSB
    {
        public AHSB(double alpha, double hue, double saturation, double brightness)
        {
            Alpha = alpha;
            Hue = hue;
            Saturation = saturation;
            // Only brightness is clamped, so Alter(1.5) gives 1.0; hue and saturation are kept as
            // given.
            Brightness = Math.Max(0.0, Math.Min(1.0, brightness));
        }

        public double Alpha { get; }
        public double Hue { get; }
        public double Saturation { get; }
        public double Brightness { get; }

        public AHSB Alter(double brightness)
        {
            return new AHSB(Alpha, Hue, Saturation, brightness);
        }

        public DoubleColor Double()
        {
            double value = Brightness * 255.0;
            // Hue 90 gives sector 1.5, case 1 and fraction 0.5; with saturation 1 and brightness
            // 1, q is 127.5, giving (127.5, 255, 0).
            double sector = (Hue % 360.0) / 60.0;
            double fraction = sector - Math.Floor(sector);
            double p = value * (1.0 - Saturation);
            double q = value * (1.0 - Saturation * fraction);
            double t = value * (1.0 - Saturation * (1.0 - fraction));
            switch ((int)Math.Floor(sector))
            {
                case 0: return new DoubleColor(Alpha, value, t, p);
                case 1: return new DoubleColor(Alpha, q, value, p);
                case 2: return new DoubleColor(Alpha, p, value, t);
                case 3: return new DoubleColor(Alpha, p, q, value);
                case 4: return new DoubleColor(Alpha, t, p, value);
                default: return new DoubleColor(Alpha, value, p, q);
            }
        }
    }

    static class AHSBExtensions
    {
        public static AHSB ToAHSB(this DoubleColor color)
        {
            double max = Math.Max(color.R, Math.Max(color.G, color.B));
            double min = Math.Min(color.R, Math.Min(color.G, color.B));
            // Black (max 0) gets saturation 0, and any grey (max equal to min) gets hue 0 without
            // calling ToHueDegree.
            double saturation = max == 0 ? 0.0 : (max - min) / max;
            // For (128, 64, 0), brightness is 128/255, about 0.5, and saturation is 1.
            return new AHSB(color.A, max == min ? 0.0 : color.ToHueDegree(), saturation, max / 255.0);
        }
    }
}
