/*
 * Runs PrintJobHandler end to end against a loopback bill server and the default printer, a CUPS
 * queue whose output PrintedPages reads back. Each page must print on paper of its own size, and a
 * JSON body must fail with the server's message. A paused queue must be refused before any job is
 * queued. The class runs in the printer collection, so each test sees only its own printed files.
 */
using System;
using System.Diagnostics;
using System.Drawing.Printing;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using SnailPrinter.Printing;
using SnailPrinter.Protocol;
using SnailPrinter.Server;
using Xunit;

namespace SnailPrinter.Tests
{
    [Collection("printer")]
    public class PrintJobHandlerTests
    {
        /// <summary>
        /// Builds the request JSON by concatenation, so the id and URL passed in must need no JSON
        /// escaping.
        /// </summary>
        private static JmreportRequest Request(string id, string url) =>
            MessageCodec.ParseJmreportRequest("{\"id\":\"" + id + "\",\"url\":\"" + url + "\"}");

        [Fact]
        public async Task PrintsEachPageOnAPaperOfThatPagesSize()
        {
            // Created before printing, so files already in the output folder are excluded.
            var printed = new PrintedPages();
            using (var bill = new BillServer(TestPdf.Build((226.77, 283.46), (164.41, 113.39))))
            {
                await PrintJobHandler.HandleAsync(Request("2001", bill.Url));
            }

            // 80 x 100 mm and 58 x 40 mm, requested in whole hundredths of an inch
            var sizes = printed.WaitFor(2).OrderByDescending(s => s.Width).ToList();
            // The list is sorted by width so the result does not depend on which page arrives
            // first. The ranges allow for paper sizes rounded to hundredths of an inch: 80 mm is
            // 314.96 hundredths, requested as 315, which prints as 226.8 points.
            Assert.Equal(2, sizes.Count);
            Assert.InRange(sizes[0].Width, 225.5, 228);
            Assert.InRange(sizes[0].Height, 282.5, 285);
            Assert.InRange(sizes[1].Width, 163, 165.5);
            Assert.InRange(sizes[1].Height, 112, 114.5);
        }

        [Fact]
        public async Task FailsWithTheServersMessageWhenTheBodyIsJson()
        {
            var body = Encoding.UTF8.GetBytes("{\"code\":401,\"message\":\"登录已过期\"}");
            using (var bill = new BillServer(body, "application/json"))
            {
                var ex = await Assert.ThrowsAsync<PdfDownloadException>(
                    () => PrintJobHandler.HandleAsync(Request("2002", bill.Url)));
                Assert.Equal("服务端返回的不是 PDF：登录已过期", ex.Message);
            }
        }

        [Fact]
        public async Task RefusesAPausedPrinterAndPrintsNothing()
        {
            string printer = new PrinterSettings().PrinterName;
            // cupsdisable pauses the queue without removing it. The finally block cancels any job
            // and re-enables the queue even if an assertion fails, so later printer tests can
            // still print.
            Cups("cupsdisable", printer);
            try
            {
                using (var bill = new BillServer(TestPdf.Build((226.77, 283.46))))
                {
                    var ex = await Assert.ThrowsAsync<PrinterUnavailableException>(
                        () => PrintJobHandler.HandleAsync(Request("2003", bill.Url)));
                    Assert.Equal("默认打印机「" + printer + "」已暂停，请恢复后再打印", ex.Message);
                }
                // An empty lpstat -o listing shows that no job reached the paused queue.
                Assert.Equal("", Cups("lpstat", "-o " + printer));
            }
            finally
            {
                Cups("cancel", "-a " + printer);
                Cups("cupsenable", printer);
            }
        }

        private static string Cups(string tool, string arguments)
        {
            // Runs a CUPS command-line tool and returns its trimmed standard output. The output is
            // read to the end before waiting for exit, so a full pipe cannot block the child.
            using (var process = Process.Start(new ProcessStartInfo(tool, arguments)
            {
                UseShellExecute = false, RedirectStandardOutput = true
            }))
            {
                string output = process.StandardOutput.ReadToEnd().Trim();
                process.WaitForExit();
                return output;
            }
        }
    }
}
