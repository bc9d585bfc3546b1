using System;
using System.Drawing.Printing;

namespace SnailPrinter.Printing
{
    /// <summary>
    /// Converts a rendered page's DIP dimensions into the hundredths-of-an-inch
    /// that <see cref="PaperSize"/> expects.
    /// </summary>
    internal static class PaperSizeCalculator
    {
        /// <summary>1 DIP is 1/96 inch, so hundredths of an inch is simply <c>dip * 100 / 96</c>.</summary>
        public static int DipToHundredthsOfInch(double dip)
        {
            // Rounds to the nearest hundredth. For example, 96 DIP gives 100, and an A4 width of
            // about 793.7 DIP gives 827.
            return (int)Math.Round(dip / 96.0 * 100.0);
        }

        /// <summary>
        /// A page must be finite, larger than half a DIP and no longer than 100 cm on
        /// either side.
        /// </summary>
        public static bool IsValid(double widthDip, double heightDip)
        {
            return IsUsable(widthDip) && IsUsable(heightDip);
        }

        /// <summary>
        /// 100 cm / 2.54 = 39.37 in, and 39.37 in × 96 = 3779.53 DIP.
        /// </summary>
        private const double MaxDip = 3779.527559055118; // 100 cm

        private static bool IsUsable(double dip)
        {
            return !double.IsNaN(dip) && !double.IsInfinity(dip) && dip > 0.5 && dip <= MaxDip;
        }

        /// <returns>A paper of the page's width and height, in hundredths of an inch.</returns>
        public static PaperSize FromDip(double widthDip, double heightDip, string name)
        {
            if (!IsValid(widthDip, heightDip))
            {
                // The parameter name is "widthDip" even when only the height is out of range.
                throw new ArgumentOutOfRangeException("widthDip",
                    "PDF 页面尺寸异常：" + widthDip + " x " + heightDip + " DIP");
            }
            return new PaperSize(name,
                DipToHundredthsOfInch(widthDip), DipToHundredthsOfInch(heightDip));
        }
    }
}
