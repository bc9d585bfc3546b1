/*
 * Shared fixtures for the tests. Two xUnit collections serialise the tests that touch the printer
 * or settings.json. TestPdf builds minimal multi-page PDFs, and BillServer serves one fixed
 * response over loopback HTTP as the bill a print test downloads. PrintedPages watches the virtual
 * printer's output folder and reads each new file's page size through pdfinfo.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace SnailPrinter.Tests
{
    /// <summary>Tests that print on the virtual printer run one at a time, so each sees only its own pages.</summary>
    [CollectionDefinition("printer")]
    public sealed class PrinterCollection { }

    /// <summary>Tests that read or write settings.json run one at a time.</summary>
    [CollectionDefinition("settings")]
    public sealed class SettingsCollection { }

    internal static class TestPdf
    {
        /// <summary>A PDF with one page a (width, height) pair in points, each with a framed rectangle.</summary>
        public static byte[] Build(params (double Width, double Height)[] pages)
        {
            // Objects are numbered from 1 in list order: the catalog is 1, the page tree is 2, and
            // page i and its content are 3 + 2i and 4 + 2i, which matches the Kids references.
            var objects = new List<string>
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [" + string.Join(" ", pages.Select((_, i) => (3 + 2 * i) + " 0 R"))
                    + "] /Count " + pages.Length + " >>"
            };
            foreach (var (w, h) in pages)
            {
                // Strokes a rectangle inset 10 points from each edge. Invariant formatting keeps a
                // dot as the decimal separator in every culture.
                string content = FormattableString.Invariant($"0 0 0 rg 10 10 {w - 20} {h - 20} re S");
                // When page i is added the list holds 2 + 2i objects, so its content, added next,
                // is object Count + 2. For the first page that is 2 + 2 = 4.
                objects.Add(FormattableString.Invariant(
                    $"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {w} {h}] /Contents {objects.Count + 2} 0 R >>"));
                objects.Add("<< /Length " + content.Length + " >>\nstream\n" + content + "\nendstream");
            }

            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Count; i++)
            {
                // An object's byte offset is the builder length just before it, which holds
                // because the whole file is ASCII.
                offsets.Add(pdf.Length);
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
            }
            int xref = pdf.Length;
            // The xref table has one more entry than there are objects, for free entry 0. Each
            // offset is written as ten zero-padded digits, and startxref gives the table's own
            // offset.
            pdf.Append("xref\n0 ").Append(objects.Count + 1).Append("\n0000000000 65535 f \n");
            foreach (int offset in offsets) pdf.Append(offset.ToString("D10")).Append(" 00000 n \n");
            pdf.Append("trailer\n<< /Size ").Append(objects.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n")
               .Append(xref).Append("\n%%EOF\n");
            return Encoding.ASCII.GetBytes(pdf.ToString());
        }
    }

    /// <summary>Serves one fixed body over loopback HTTP, as the ERP serves a bill.</summary>
    internal sealed class BillServer : IDisposable
    {
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);

        public BillServer(byte[] body, string contentType = "application/pdf", string status = "200 OK")
        {
            _listener.Start();
            // Each accepted connection gets one response and is then closed. The loop keeps
            // serving until Dispose stops the listener.
            Task.Run(async () =>
            {
                while (true)
                {
                    using (var client = await _listener.AcceptTcpClientAsync())
                    using (var stream = client.GetStream())
                    {
                        var reader = new StreamReader(stream, Encoding.ASCII);
                        // Reads request lines until the blank line that ends the headers, or the
                        // end of the stream. The request itself is ignored.
                        while (!string.IsNullOrEmpty(reader.ReadLine())) { }
                        byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Type: " + contentType
                            + "\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
                        stream.Write(head, 0, head.Length);
                        stream.Write(body, 0, body.Length);
                    }
                }
            });
        }

        public string Url => "http://127.0.0.1:" + ((IPEndPoint)_listener.LocalEndpoint).Port + "/bill.pdf";

        public void Dispose() => _listener.Stop();
    }

    /// <summary>The pages the virtual printer (cups-pdf) writes as PDFs under $HOME/PDF.</summary>
    internal sealed class PrintedPages
    {
        private static readonly string Folder = Path.Combine(Environment.GetEnvironmentVariable("HOME"), "PDF");
        /// <summary>
        /// A snapshot of the existing output is taken at construction, so an instance must exist
        /// before printing for its files to count as new.
        /// </summary>
        private readonly HashSet<string> _before = new HashSet<string>(List());

        private static string[] List() => Directory.Exists(Folder) ? Directory.GetFiles(Folder, "*.pdf") : new string[0];

        /// <summary>Waits for <paramref name="count"/> new pages and returns each one's size in points, in print order.</summary>
        public List<(double Width, double Height)> WaitFor(int count)
        {
            var deadline = DateTime.UtcNow.AddSeconds(90);
            while (true)
            {
                // New files are ordered by last write time, with the name as a tie-break, to
                // follow print order.
                var added = List().Where(f => !_before.Contains(f)).OrderBy(File.GetLastWriteTimeUtc).ThenBy(f => f).ToList();
                var sizes = added.Select(PageSize).ToList();
                // A file that pdfinfo cannot read yet gives null, so the loop retries every half
                // second. It stops when all files are readable or when 90 seconds pass, at which
                // point the assertion fails with the count seen.
                if (added.Count >= count && sizes.All(s => s.HasValue)) return sizes.Select(s => s.Value).ToList();
                Assert.True(DateTime.UtcNow < deadline, "virtual printer wrote " + added.Count + " of " + count + " pages");
                Thread.Sleep(500);
            }
        }

        private static (double, double)? PageSize(string file)
        {
            var info = Process.Start(new ProcessStartInfo("pdfinfo", "\"" + file + "\"")
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            });
            string text = info.StandardOutput.ReadToEnd();
            info.WaitForExit();
            // A non-zero exit, or output without a Page size line in points, gives null.
            var match = System.Text.RegularExpressions.Regex.Match(text, @"Page size:\s+([\d.]+) x ([\d.]+) pts");
            if (info.ExitCode != 0 || !match.Success) return null;
            return (double.Parse(match.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture),
                    double.Parse(match.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture));
        }
    }
}
