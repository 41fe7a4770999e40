/*
 * Changes the brightness of packed 0xRRGGBB colours by converting them to a DoubleColor, then to
 * AHSB for the brightness change, then back, and repacking the result as 0xAARRGGBB. DoubleColor
 * keeps its channels as doubles limited to 255. It also caches hue and saturation for grey and
 * black, where the channels alone cannot give them.
 */
using System;

namespace NorlaLia.Core.Lighting
{
    class ColorSpec
    {
        /// <summary>
        /// Change the brightness level of the given color.
        /// </summary>
        /// <param name="color">Color to change the brightness level</param>
        /// <param name="brightnessLevel">Brightness level (the content should be between 0 ~ 1).</param>
        /// <returns>Color with new brightness level.</returns>
        public static UInt32 AdjustBrightness(UInt32 color, double brightnessLevel)
        {
            // Only the low 24 bits are read and alpha is fixed at 255, so any alpha in the input's
            // top byte is dropped.
            AHSB ahsb = new DoubleColor(255, (color & 0xFF0000) >> 16, (color & 0x00FF00) >> 8, (color & 0x0000FF)).ToAHSB();
            // Shifts the target by the colour's distance from full brightness. For example, a
            // target of 0.5 on a colour at brightness 0.6 gives 0.5 - 0.4 = 0.1 as the value
            // passed to Alter.
            var brightness = brightnessLevel - (1.00d - ahsb.Brightness);
            DoubleColor resultColor = ahsb.Alter(brightness: brightness).Double();

            Byte alpha = (Byte)Math.Round(resultColor.A, 0);
            UInt32 red = (Byte)Math.Round(resultColor.R, 0);
            UInt32 green = (Byte)Math.Round(resultColor.G, 0);
            UInt32 blue = (Byte)Math.Round(resultColor.B, 0);
            // Each channel is rounded and cast to a byte before being shifted into place, for
            // example A=255, R=128, G=0, B=64 packs to 0xFF800040.
            uint finalColor = ((UInt32)(alpha) << 24) + (red << 16) + (green << 8) + blue;

            return finalColor;
        }

        /// <summary>
        /// Passes brightness 1 straight to Alter, with no offset from the current brightness.
        /// </summary>
        public static UInt32 AdjustBrightnessToFull(UInt32 color)
        {
            AHSB ahsb = new DoubleColor(255, (color & 0xFF0000) >> 16, (color & 0x00FF00) >> 8, (color & 0x0000FF)).ToAHSB();
            DoubleColor resultColor = ahsb.Alter(brightness: 1).Double();
            
            Byte alpha = (Byte)Math.Round(resultColor.A, 0);
            UInt32 red = (Byte)Math.Round(resultColor.R, 0);
            UInt32 green = (Byte)Math.Round(resultColor.G, 0);
            UInt32 blue = (Byte)Math.Round(resultColor.B, 0);
            uint finalColor = ((UInt32)(alpha) << 24) + (red << 16) + (green << 8) + blue;

            return finalColor;
        }
    }

    /// <summary>
    /// ARGB channels held as doubles, plus cached hue (in degrees) and saturation that are used
    /// only when the channels cannot define them.
    /// </summary>
    struct DoubleColor
    {
        /// <summary>
        /// Empty has alpha 0, while Black is opaque, so Empty and Black are not equal.
        /// </summary>
        public static readonly DoubleColor Empty = new DoubleColor(0.0, 0.0, 0.0, 0.0);
        public static readonly DoubleColor White = new DoubleColor(255.0, 255.0, 255.0, 255.0);
        public static readonly DoubleColor Black = new DoubleColor(255.0, 0, 0, 0);

        double m_hue; // degree
        double m_saturation;

        double m_a;
        double m_r;
        double m_g;
        double m_b;

        public DoubleColor(double a, double r, double g, double b)
        {
            // The constructor only caps values above 255; negative values are kept, whereas the
            // property setters below limit values to 0–255.
            m_a = a > 255 ? 255 : a;
            m_r = r > 255 ? 255 : r;
            m_g = g > 255 ? 255 : g;
            m_b = b > 255 ? 255 : b;
            // Both cache fields must be assigned before the struct can call its own methods; the
            // zero values also become the hue and saturation of grey and black colours.
            m_saturation = m_hue = 0.0;
            m_hue = ToHueDegree();
            m_saturation = ToSaturation();
        }

        public double A
        {
            get { return m_a; }
            set { m_a = value > 255 ? 255 : value < 0 ? 0 : value; }
        }

        public double R
        {
            get { return m_r; }
            set { m_r = value > 255 ? 255 : value < 0 ? 0 : value; }
        }

        public double G
        {
            get { return m_g; }
            set { m_g = value > 255 ? 255 : value < 0 ? 0 : value; }
        }

        public double B
        {
            get { return m_b; }
            set { m_b = value > 255 ? 255 : value < 0 ? 0 : value; }
        }

        /// <summary>
        /// For black, the cached value is returned and the setter stores it; for any other colour,
        /// the setter is ignored and the getter recomputes the value.
        /// </summary>
        public double Saturation
        {
            get
            {
                if (G == 0 && B == 0 && R == 0)
                    return m_saturation;
                m_saturation = ToSaturation();
                return m_saturation;
            }
            set
            {
                if (R == 0 && G == 0 && B == 0)
                {
                    m_saturation = value;
                }
            }
        }

        /// <summary>
        /// Falls back to the cached saturation when brightness is 0, because a black colour gives
        /// no saturation.
        /// </summary>
        public double ToSaturation()
        {
            AHSB ahsb = this.ToAHSB();
            if (ahsb.Brightness == 0)
                return m_saturation;
            return ahsb.Saturation;
        }

        /// <summary>
        /// For grey colours (R = G = B), the cached hue is returned and the setter stores it; for
        /// any other colour, the setter is ignored.
        /// </summary>
        public double HueDegree
        {
            get
            {
                if (R == G && G == B)
                    return m_hue;
                m_hue = ToHueDegree();
                return m_hue;
            }
            set
            {
                if (R == G && G == B)
                {
                    m_hue = value;
                }
            }
        }

        /// <summary>
        /// The channel that is lowest picks the 60° sector and the other two give the offset. For
        /// example, R=255, G=128, B=0: blue is lowest, so delta = 1 - 0.502 = 0.498 and h = 1,
        /// which gives 60 × (1 - 0.498) ≈ 30°.
        /// </summary>
        public double ToHueDegree()
        {
            if (R == G && G == B)
                return m_hue;
            double r01 = R / 255.0;
            double g01 = G / 255.0;
            double b01 = B / 255.0;
            double max = Math.Max(r01, Math.Max(g01, b01));
            double min = Math.Min(r01, Math.Min(g01, b01));
            if (min == max)
                return 0.0;
            double delta = r01 == min ? g01 - b01 : b01 == min ? r01 - g01 : b01 - r01;
            int h = r01 == min ? 3 : b01 == min ? 1 : 5;
            return 60.0 * (h - delta / (max - min));
        }

        public override int GetHashCode() { return A.GetHashCode() ^ R.GetHashCode() ^ G.GetHashCode() ^ B.GetHashCode(); }
        public override bool Equals(Object obj) { return obj is DoubleColor && this == (DoubleColor)obj; }
        /// <summary>
        /// Equality compares only the four channels, so two colours that differ only in cached hue
        /// or saturation are equal.
        /// </summary>
        public static bool operator ==(DoubleColor x, DoubleColor y) { return x.A == y.A && x.R == y.R && x.G == y.G && x.B == y.B; }
        public static bool operator !=(DoubleColor x, DoubleColor y) { return !(x == y); }
    }
}
