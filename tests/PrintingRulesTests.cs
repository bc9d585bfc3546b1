/*
 * Unit-tests the printing rules that can run without a printer. These cover resolution parsing,
 * clamping and source choice, migration of the old single-DPI setting, paper-size conversion and
 * checks on downloaded bills, and naming a blocked printer state. Only the download test uses the
 * network, through a loopback BillServer.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using SnailPrinter.Printing;
using Xunit;

namespace SnailPrinter.Tests
{
    public class PrintingRulesTests
    {
        /// <summary>
        /// The separators x, X, × and * are accepted, with spaces around the value. A single number
        /// means the same DPI on both axes, and each axis is clamped into 100..600, so 50x900
        /// becomes 100x600.
        /// </summary>
        [Theory]
        [InlineData("360x180", 360, 180)]
        [InlineData("360X180", 360, 180)]
        [InlineData("360×180", 360, 180)]
        [InlineData(" 360 * 180 ", 360, 180)]
        [InlineData("203", 203, 203)]
        [InlineData("50x900", 100, 600)]
        public void TryParseReadsEachSeparatorAndClamps(string text, int x, int y)
        {
            Assert.True(RenderResolution.TryParse(text, out var dpi));
            Assert.Equal(x, dpi.X);
            Assert.Equal(y, dpi.Y);
        }

        /// <summary>
        /// Null, empty text, a word, zero, a negative value, three parts or an empty second part
        /// all fail. "auto" is rejected here and handled by Resolve instead.
        /// </summary>
        [Theory]
        [InlineData(null)]
        [InlineData("")]
        [InlineData("auto")]
        [InlineData("0x300")]
        [InlineData("-300")]
        [InlineData("300x300x300")]
        [InlineData("300x")]
        public void TryParseRejects(string text)
        {
            Assert.False(RenderResolution.TryParse(text, out _));
        }

        [Fact]
        public void ResolvePrefersManualThenPrinterThenFallback()
        {
            // A manual setting that parses wins even when the printer reports 600x600.
            var manual = RenderResolution.Resolve("203x203", new RenderDpi(600, 600));
            Assert.Equal("203x203", manual.Dpi.ToString());
            Assert.Equal(RenderResolution.SourceManual, manual.Source);

            // With auto, the printer's 1200x80 is clamped per axis to 600x100. With no printer
            // value, 300x300 is used.
            var printer = RenderResolution.Resolve("auto", new RenderDpi(1200, 80));
            Assert.Equal("600x100", printer.Dpi.ToString());
            Assert.Equal(RenderResolution.SourcePrinter, printer.Source);

            var fallback = RenderResolution.Resolve("auto", null);
            Assert.Equal("300x300", fallback.Dpi.ToString());
            Assert.Equal(RenderResolution.SourceFallback, fallback.Source);
        }

        /// <summary>
        /// A non-empty saved quality is kept as it is. Otherwise a legacy DPI becomes a square
        /// value, clamped (1200 gives 600x600), and a legacy 0 or null gives auto.
        /// </summary>
        [Theory]
        [InlineData("360x180", 600, "360x180")]
        [InlineData(null, 1200, "600x600")]
        [InlineData("", 203, "203x203")]
        [InlineData(null, 0, "auto")]
        [InlineData(null, null, "auto")]
        public void MigrateLegacyMapsTheOldSingleDpi(string quality, int? legacy, string expected)
        {
            Assert.Equal(expected, RenderResolution.MigrateLegacy(quality, legacy));
        }

        [Fact]
        public void OptionForFallsBackToAuto()
        {
            // Lookup ignores letter case. A value that parses but is not a listed option, such as
            // 999x999, falls back to auto, and so does null.
            Assert.Equal("600x600", RenderResolution.OptionFor("600X600").Id);
            Assert.Equal(RenderResolution.AutoId, RenderResolution.OptionFor("999x999").Id);
            Assert.Equal(RenderResolution.AutoId, RenderResolution.OptionFor(null).Id);
        }

        [Fact]
        public void PaperSizeIsRoundedToHundredthsOfAnInchWithinBounds()
        {
            // The expected values equal DIP divided by 96 and multiplied by 100, rounded: 302.36
            // gives 314.96, so 315, and 151.18 gives 157.48, so 157.
            Assert.Equal(315, PaperSizeCalculator.DipToHundredthsOfInch(302.36));
            Assert.Equal(157, PaperSizeCalculator.DipToHundredthsOfInch(151.18));

            var paper = PaperSizeCalculator.FromDip(302.36, 377.95, "SnailBill-p1");
            Assert.Equal("SnailBill-p1", paper.PaperName);
            Assert.Equal(315, paper.Width);
            Assert.Equal(394, paper.Height);

            // Each side must be above 0.5 and may reach 3779.5. NaN and infinity fail, and FromDip
            // throws for an invalid size.
            Assert.True(PaperSizeCalculator.IsValid(0.51, 3779.5));
            Assert.False(PaperSizeCalculator.IsValid(0.5, 100));
            Assert.False(PaperSizeCalculator.IsValid(100, 3779.6));
            Assert.False(PaperSizeCalculator.IsValid(double.NaN, 100));
            Assert.False(PaperSizeCalculator.IsValid(100, double.PositiveInfinity));
            Assert.Throws<ArgumentOutOfRangeException>(() => PaperSizeCalculator.FromDip(0, 100, "x"));
        }

        [Fact]
        public async Task DownloadRejectsAMissingUrlAndAnHttpError()
        {
            var missing = await Assert.ThrowsAsync<PdfDownloadException>(() => PdfDownloader.DownloadAsync(" "));
            Assert.Equal("缺少票据 PDF 地址", missing.Message);

            // The body is a valid PDF, so this failure comes from the 404 status alone, which is
            // reported with its code.
            using (var bill = new BillServer(TestPdf.Build((100, 100)), status: "404 Not Found"))
            {
                var error = await Assert.ThrowsAsync<PdfDownloadException>(() => PdfDownloader.DownloadAsync(bill.Url));
                Assert.Equal("下载票据失败，HTTP 404", error.Message);
            }
        }

        [Fact]
        public void OnlyThePdfSignatureCounts()
        {
            // Only bytes that begin with the PDF header at offset zero count. A truncated header,
            // a leading space and null all fail.
            Assert.True(PdfDownloader.LooksLikePdf(Encoding.ASCII.GetBytes("%PDF-1.7")));
            Assert.False(PdfDownloader.LooksLikePdf(Encoding.ASCII.GetBytes("%PD")));
            Assert.False(PdfDownloader.LooksLikePdf(Encoding.ASCII.GetBytes(" %PDF-1.7")));
            Assert.False(PdfDownloader.LooksLikePdf(null));
        }

        /// <summary>
        /// message is preferred over msg, but msg is used when message is not a string. A BOM and
        /// leading spaces are skipped. JSON without either field, HTML, or malformed JSON all give
        /// the generic text.
        /// </summary>
        [Theory]
        [InlineData("{\"message\":\"登录已过期\",\"msg\":\"x\"}", "服务端返回的不是 PDF：登录已过期")]
        [InlineData("\uFEFF  {\"message\":5,\"msg\":\"导出失败\"}", "服务端返回的不是 PDF：导出失败")]
        [InlineData("{\"code\":500}", "服务端返回的不是 PDF，可能是登录状态失效或票据导出失败")]
        [InlineData("<html>login</html>", "服务端返回的不是 PDF，可能是登录状态失效或票据导出失败")]
        [InlineData("{oops", "服务端返回的不是 PDF，可能是登录状态失效或票据导出失败")]
        public void DescribeNonPdfNamesTheServersMessage(string body, string expected)
        {
            Assert.Equal(expected, PdfDownloader.DescribeNonPdf(Encoding.UTF8.GetBytes(body)));
        }

        /// <summary>
        /// When several status bits are set, one description wins by precedence, as the three-bit
        /// first case shows. Zero, or the 0x00000004 bit alone, gives null.
        /// </summary>
        [Theory]
        [InlineData(0u, null)]
        [InlineData(0x00000001u | 0x00000080u | 0x00000002u, "已暂停")]
        [InlineData(0x00000080u | 0x00000010u, "已离线")]
        [InlineData(0x00000008u | 0x00400000u, "卡纸")]
        [InlineData(0x00001000u | 0x00000002u, "不可用")]
        [InlineData(0x00000002u, "处于错误状态")]
        [InlineData(0x00000004u, null)]
        public void DescribeBlockedStateNamesTheMostImportantState(uint status, string expected)
        {
            Assert.Equal(expected, PrinterStatusProbe.DescribeBlockedState(status));
        }
    }
}
