/*
 * Reads the default resolution of a named printer from its default page settings, so rasterization
 * can match it. When only one axis is positive, it is copied to the other. A blank name, an
 * invalid printer, a non-positive resolution or an exception all return false and leave dpi at
 * default.
 */
using System;
using System.Drawing.Printing;
using SnailPrinter.App;

namespace SnailPrinter.Printing
{
    /// <summary>探测目标打印机的首选分辨率，据此对齐光栅化 DPI。</summary>
    internal static class PrinterDpiProbe
    {
        /// <summary>读取指定打印机的分辨率；读不到则返回 false，调用方回退默认 DPI。</summary>
        public static bool TryDetect(string printerName, out RenderDpi dpi)
        {
            dpi = default;
            if (string.IsNullOrWhiteSpace(printerName)) return false;

            try
            {
                var settings = new PrinterSettings { PrinterName = printerName };
                if (!settings.IsValid) return false;

                var resolution = settings.DefaultPageSettings.PrinterResolution;
                // Example: X 0 and Y 203 yield 203x203.
                int x = resolution.X > 0 ? resolution.X : resolution.Y;
                int y = resolution.Y > 0 ? resolution.Y : resolution.X;
                if (x <= 0 || y <= 0) return false;

                dpi = new RenderDpi(x, y);
                return true;
            }
            catch (Exception ex)
            {
                AppLog.Warn("读取打印机分辨率失败，改用手动设置或默认值：" + ex.Message);
                return false;
            }
        }
    }
}
