using System;
using System.Drawing.Printing;
using SnailPrinter.App;

namespace SnailPrinter.Printing
{
    /// <summary>
    /// Hands rasterised bill pages to the printer, each on a paper sized to that page.
    /// </summary>
    internal static class BillPrinter
    {
        // How far the reported printable area may differ from the requested paper
        // before a warning is logged: 30 hundredths of an inch or 5%, whichever is larger.
        private const double ToleranceHundredths = 30.0;
        private const double ToleranceRatio = 0.05;

        /// <summary>
        /// A distinctive paper name, <c>SnailBill-p{n}</c>. It is only a request the
        /// driver may ignore, so the name alone guarantees nothing.
        /// </summary>
        public static string PaperNameFor(int pageNumber)
        {
            // The page number keeps papers for different pages of one bill apart, e.g. page 2
            // gives SnailBill-p2.
            return "SnailBill-p" + pageNumber;
        }

        /// <summary>
        /// Each call submits a separate print job for a single page. An invalid page size throws
        /// from FromDip before any printer is touched. A missing default printer throws
        /// PrinterUnavailableException.
        /// </summary>
        public static void Print(RenderedPage page, int pageNumber, string jobName)
        {
            if (page == null) throw new ArgumentNullException("page");

            PaperSize requested = PaperSizeCalculator.FromDip(
                page.WidthDip, page.HeightDip, PaperNameFor(pageNumber));

            using (var document = new PrintDocument())
            {
                if (!document.PrinterSettings.IsValid)
                {
                    throw new PrinterUnavailableException("没有可用的默认打印机");
                }

                document.DocumentName = jobName;
                document.DefaultPageSettings.PaperSize = requested;
                document.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
                // The requested paper already carries the page's own width and height, so
                // landscape would swap them a second time.
                document.DefaultPageSettings.Landscape = false;

                document.PrintPage += delegate(object sender, PrintPageEventArgs e)
                {
                    // The image is stretched across the whole page bounds. Graphics is
                    // supplied by the caller and deliberately not disposed by us.
                    e.Graphics.DrawImage(page.Image, e.PageBounds);
                    // One page per job, because each page has its own paper size.
                    e.HasMorePages = false;
                };

                // This runs before Print and only logs. A mismatch never stops the job.
                WarnIfPaperNotHonoured(document, requested);

                document.Print();
                AppLog.Info("打印任务已提交：" + jobName + " 第 " + pageNumber + " 页，" +
                            "纸张 " + requested.Width + " x " + requested.Height +
                            "（百分之一英寸），打印机 " + document.PrinterSettings.PrinterName);
            }
        }

        /// <summary>
        /// Reads back the printable area the settings report and compares it with the
        /// requested paper, logging whether the driver seems to have accepted it.
        /// </summary>
        private static void WarnIfPaperNotHonoured(PrintDocument document, PaperSize requested)
        {
            // Reading the settings back is diagnostic only, so any failure here is logged and
            // printing goes ahead.
            try
            {
                System.Drawing.RectangleF printable = document.DefaultPageSettings.PrintableArea;
                // A zero or negative printable area is treated as the driver not honouring the
                // paper.
                if (printable.Width <= 0 || printable.Height <= 0 ||
                    ExceedsTolerance(printable.Width, requested.Width) ||
                    ExceedsTolerance(printable.Height, requested.Height))
                {
                    AppLog.Warn("驱动可能未接受请求的自定义纸张（" + requested.PaperName +
                                "）：请求 " + requested.Width + "x" + requested.Height +
                                "，可打印区 " + printable.Width.ToString("0.0") + "x" +
                                printable.Height.ToString("0.0") + "。打印结果可能尺寸或方向不对。");
                }
                else
                {
                    AppLog.Info("驱动接受请求的纸张：可打印区 " + printable.Width.ToString("0.0") +
                                "x" + printable.Height.ToString("0.0") +
                                "（纸张 " + requested.Width + "x" + requested.Height +
                                "，" + requested.PaperName + "）");
                }
            }
            catch (Exception ex)
            {
                AppLog.Warn("回读纸张设置失败：" + ex.Message);
            }
        }

        private static bool ExceedsTolerance(float actual, int requested)
        {
            // For example, a requested 850 gives 5% = 42.5, so the limit is 42.5. A requested 300
            // gives 5% = 15, so the 30 floor applies.
            double limit = Math.Max(ToleranceHundredths, requested * ToleranceRatio);
            return Math.Abs(actual - requested) > limit;
        }
    }
}
