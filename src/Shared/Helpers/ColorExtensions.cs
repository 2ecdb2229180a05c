/*
 * Formats a color as "#RRGGBB" in uppercase hex and ignores alpha; R 255, G 0, B 16 gives
 * "#FF0010".
 */
using System.Drawing;

namespace Oblatix.ManicTime.Shared.Helpers
{
    public static class ColorExtensions
    {
        public static string ToRgbString(this Color color)
        {
            return string.Format("#{0:X2}{1:X2}{2:X2}", color.R, color.G, color.B);
        }
    }
}
