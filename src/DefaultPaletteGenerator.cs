/*
 * Builds a 256x256 color palette bitmap by mapping each pixel's position onto a color wheel.
 * GenerateDefaultPalette turns pixel indices into coordinates in [-1,1] and passes them to
 * ChromaToColor. That method picks one of six 60-degree sectors by angle, blends between that
 * sector's two primary or secondary colors, and fades toward white as the point nears the center.
 * GenerateOldDefaultPalette and OldChromaToColor do the same with three 120-degree sectors, scaled
 * to fit a hexagon.
 */
namespace Fractron2
{
    using System;
    using System.Drawing;
    using MTUtil;

    /// <summary>
    /// This static class is responsible for generating the default palette.
    /// </summary>
    public static class DefaultPaletteGenerator
    {
        /// <summary>
        /// Square root of 3.
        /// </summary>
        const double Sqrt3 = 1.7320508075688772935;

        /// <summary>
        /// Precomputed cos(30 degrees)
        /// </summary>
        internal const float cos30Sq = 0.75f;
        /// <summary>
        /// cos30 is sqrt(3)/2, cos30_2 is half of that, and cos30Sq is its square; OldChromaToColor
        /// uses all three.
        /// </summary>
        internal const float cos30 = 0.8660254f;
        internal const float cos30_2 = 0.4330127f;

        /// <summary>
        /// Generates the default palette.
        /// </summary>
        public static Bitmap GenerateDefaultPalette()
        {
            // Create a square bitmap and populate it with a pretty palette.
            var palette = new Bitmap(256, 256);
            for (int j = 0; j < palette.Height; j++)
            {
                // Dividing by Height - 1 puts both edges exactly on the ends of the range: row 0
                // gives y = 1 and row 255 gives 1 - 510/255 = -1, so the top of the bitmap is
                // positive y.
                float y = 1 - 2f * j / (palette.Height - 1);
                for (int i = 0; i < palette.Width; i++)
                {
                    float x = 2f * i / (palette.Width - 1) - 1;
                    palette.SetPixel(i, j, ChromaToColor(x, y));
                }
            }
            return palette;
        }

        //**************************************************************************
        /// <summary>
        /// Uses a hexagonal coordinate system to map x and y
        /// coordinates in the range [-1,1] onto an RGB color.
        /// </summary>
        public static Color ChromaToColor(double x, double y)
        {
            double r = 0, g = 0, b = 0;

            // At the exact center the direction is undefined, so the center returns white instead
            // of dividing by zero when normalizing.
            double rho = x * x + y * y;
            if (rho == 0)
                return Color.FromArgb(255, 255, 255);
            rho = Math.Sqrt(rho);

            // Normalize (x,y)
            x /= rho;
            y /= rho;

            // Work within sextants
            double scaled;
            // Points outside the unit circle, such as the bitmap corners at radius sqrt(2), are
            // capped at full saturation.
            double intensity = Math.Min(rho, 1);

            // Within high half
            if (y >= 0)
            {
                // Red Yellow sextant
                if (y < Sqrt3 * x)
                {
                    // Within the 0 to 60 degree sector, scaled runs from 0 to 1. At x = 1, y = 0
                    // this gives scaled 0 and intensity 1, so g = 0, b = 0, and the color is pure
                    // red.
                    scaled = Math.Asin(y) * 3.0 / Math.PI;
                    r = 1;
                    g = 1 - (1 - scaled) * intensity;
                    b = 1 - intensity;
                }
                    // Yellow Green sextant
                else if (y > -Sqrt3 * x)
                {
                    // Each following sector subtracts its start index, so scaled again runs 0 to 1
                    // across its 60 degrees; here 60 degrees gives 0 and 120 degrees gives 1.
                    scaled = Math.Acos(x) * 3.0 / Math.PI - 1;
                    r = 1 - scaled * intensity;
                    g = 1;
                    b = 1 - intensity;
                }
                    // Green Cyan sextant
                else
                {
                    scaled = (Math.PI - Math.Asin(y)) * 3.0 / Math.PI - 2;
                    r = 1 - intensity;
                    g = 1;
                    b = 1 - (1 - scaled) * intensity;
                }
            }
                // Within low half
            else
            {
                // Cyan blue sextant
                if (y > Sqrt3 * x)
                {
                    // With y negative, Asin(y) is negative, so PI - Asin(y) is the full angle
                    // between 180 and 240 degrees.
                    scaled = (Math.PI - Math.Asin(y)) * 3.0 / Math.PI - 3;
                    r = 1 - intensity;
                    g = 1 - scaled * intensity;
                    b = 1;
                }
                    // blue magenta sextant
                else if (y < -Sqrt3 * x)
                {
                    scaled = (2 * Math.PI - Math.Acos(x)) * 3.0 / Math.PI - 4;
                    r = 1 - (1 - scaled) * intensity;
                    g = 1 - intensity;
                    b = 1;
                }
                    // magenta red sextant
                else
                {
                    scaled = (2 * Math.PI + Math.Asin(y)) * 3.0 / Math.PI - 5;
                    r = 1;
                    g = 1 - intensity;
                    b = 1 - scaled * intensity;
                }
            }

            // The cast truncates, so 0.5 becomes 127. The clamp bounds each channel to a valid
            // byte.
            int R = Util.Clamp((int)(r * 255), 0, 255);
            int G = Util.Clamp((int)(g * 255), 0, 255);
            int B = Util.Clamp((int)(b * 255), 0, 255);

            return Color.FromArgb(R, G, B);
        }
        
        public static Bitmap GenerateOldDefaultPalette()
        {
            // Create a square bitmap and populate it with a pretty palette.
            var palette = new Bitmap(256, 256);
            for (int j = 0; j < palette.Height; j++)
            {
                // Unlike the current generator, this divides by Height, so row 0 gives -1 and row
                // 255 gives 0.9921875, and y grows downward.
                float y = 2f * j / palette.Height - 1;
                for (int i = 0; i < palette.Width; i++)
                {
                    float x = 2f * i / palette.Width - 1;
                    palette.SetPixel(i, j, OldChromaToColor(x, y));
                }
            }
            return palette;
        }

        //**************************************************************************
        private static Color OldChromaToColor(float x, float y)
        {
            float r, g, b;

            // These are projections onto three directions 120 degrees apart; the largest one picks
            // the sector.
            float v1 = x;
            float v2 = -0.5f * x + cos30 * y;
            float v3 = -0.5f * x - cos30 * y;

            float vmax = 1;
            float vtmp1, vtmp2;

            // hexagon face
            if (v1 > v2 && v1 > v3)
            {
                // vmax shrinks below 1 only when either value passes 0.75, which scales the color
                // offsets back to the hexagon edge. At x = 1, y = 1, vtmp1 is about 1.183, so vmax
                // is about 0.634, and the result is r = 1, g of about 0.732, and b of about 0.
                vtmp1 = x * cos30Sq + y * cos30_2;
                vtmp2 = x * cos30Sq + y * -cos30_2;

                if (vtmp1 > cos30Sq)
                    vmax = Math.Min(vmax, cos30Sq / vtmp1);
                if (vtmp2 > cos30Sq)
                    vmax = Math.Min(vmax, cos30Sq / vtmp2);

                r = 1;
                g = 1 + vmax * y / 1.7320508f - vmax * x;
                b = 1 - vmax * y / 1.7320508f - vmax * x;
            }
                // triangle
            else if (v2 > v3)
            {
                vtmp1 = y * cos30;
                vtmp2 = x * -cos30Sq + y * cos30_2;

                if (vtmp1 > cos30Sq)
                    vmax = Math.Min(vmax, cos30Sq / vtmp1);
                if (vtmp2 > cos30Sq)
                    vmax = Math.Min(vmax, cos30Sq / vtmp2);

                r = 1 + vmax * x - vmax * y / 1.7320508f;
                g = 1;
                b = 1 - vmax * y / cos30;
            }
                // upside down triangle
            else
            {
                vtmp1 = y * -cos30;
                vtmp2 = x * -cos30Sq + y * -cos30_2;

                if (vtmp1 > cos30Sq)
                    vmax = Math.Min(vmax, cos30Sq / vtmp1);
                if (vtmp2 > cos30Sq)
                    vmax = Math.Min(vmax, cos30Sq / vtmp2);

                r = 1 + vmax * x + vmax * y / 1.7320508f;
                g = 1 + vmax * y / cos30;
                b = 1;
            }

            // The clamp bounds each truncated channel to a valid byte before the color is built.
            int R = Util.Clamp((int)(r * 255), 0, 255);
            int G = Util.Clamp((int)(g * 255), 0, 255);
            int B = Util.Clamp((int)(b * 255), 0, 255);

            return Color.FromArgb(R, G, B);
        }


    }
}
