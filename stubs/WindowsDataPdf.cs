// 替身：Windows.Data.Pdf / Windows.Storage.Streams（WinRT，Mono 上没有）。
// 只提供 PdfRasterizer 调用的成员；页数与每页尺寸来自 poppler-utils 的 pdfinfo，
// 页面位图由 pdftoppm 按请求的像素尺寸输出 PNG，二者都从标准输入读 PDF。
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    internal struct Size
    {
        public Size(double width, double height)
        {
            Width = width;
            Height = height;
        }

        public double Width { get; }

        public double Height { get; }
    }
}

namespace Windows.Storage.Streams
{
    internal sealed class InMemoryRandomAccessStream : IDisposable
    {
        internal MemoryStream Content { get; } = new MemoryStream();

        public void Seek(ulong position) => Content.Position = (long)position;

        public void Dispose() => Content.Dispose();
    }

    internal sealed class DataWriter : IDisposable
    {
        private readonly MemoryStream _buffer = new MemoryStream();
        private InMemoryRandomAccessStream _stream;

        public DataWriter(InMemoryRandomAccessStream stream)
        {
            _stream = stream;
        }

        public void WriteBytes(byte[] value) => _buffer.Write(value, 0, value.Length);

        public Task<uint> StoreAsync()
        {
            uint stored = (uint)_buffer.Length;
            _buffer.WriteTo(_stream.Content);
            _buffer.SetLength(0);
            return Task.FromResult(stored);
        }

        public InMemoryRandomAccessStream DetachStream()
        {
            var stream = _stream;
            _stream = null;
            return stream;
        }

        public void Dispose()
        {
            _stream?.Dispose();
            _buffer.Dispose();
        }
    }
}

namespace System.IO
{
    internal static class WindowsRuntimeStreamExtensions
    {
        public static Stream AsStreamForRead(this InMemoryRandomAccessStream stream) => stream.Content;
    }
}

namespace Windows.Data.Pdf
{
    internal sealed class PdfPageRenderOptions
    {
        public uint DestinationWidth { get; set; }

        public uint DestinationHeight { get; set; }
    }

    internal sealed class PdfDocument
    {
        private static readonly Regex PageSizeLine = new Regex(
            @"^Page\s+\d+\s+size:\s+([\d.]+)\s+x\s+([\d.]+)\s+pts(?:.*\nPage\s+\d+\s+rot:\s+(\d+))?",
            RegexOptions.Multiline);

        private readonly byte[] _pdf;
        private readonly List<(Foundation.Size Size, bool Sideways)> _pages = new List<(Foundation.Size, bool)>();

        private PdfDocument(byte[] pdf)
        {
            _pdf = pdf;
        }

        public uint PageCount => (uint)_pages.Count;

        public static async Task<PdfDocument> LoadFromStreamAsync(InMemoryRandomAccessStream stream)
        {
            var content = new MemoryStream();
            await stream.Content.CopyToAsync(content);
            var document = new PdfDocument(content.ToArray());

            // pdfinfo is asked only for pages 1 to 9999, so PageCount stops at 9999 for longer
            // documents, unlike Windows.Data.Pdf, which counts every page.
            string info = System.Text.Encoding.UTF8.GetString(
                await Poppler.RunAsync("pdfinfo", "-f 1 -l 9999 -", document._pdf));
            foreach (Match match in PageSizeLine.Matches(info))
            {
                // 1 pt = 1/72 英寸，换成 Windows 给出的 DIP（1/96 英寸）
                double width = double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) * 96.0 / 72.0;
                double height = double.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture) * 96.0 / 72.0;
                // pdfinfo 给的是未旋转的页面框，Windows.Data.Pdf 给的是按 /Rotate 旋转后的尺寸
                bool sideways = match.Groups[3].Success && int.Parse(match.Groups[3].Value) % 180 == 90;
                document._pages.Add((sideways ? new Foundation.Size(height, width) : new Foundation.Size(width, height), sideways));
            }
            return document;
        }

        public PdfPage GetPage(uint index) => new PdfPage(_pdf, index, _pages[(int)index].Size, _pages[(int)index].Sideways);
    }

    internal sealed class PdfPage : IDisposable
    {
        private readonly byte[] _pdf;
        private readonly uint _index;
        private readonly bool _sideways;

        internal PdfPage(byte[] pdf, uint index, Foundation.Size size, bool sideways)
        {
            _pdf = pdf;
            _index = index;
            _sideways = sideways;
            Size = size;
        }

        public Foundation.Size Size { get; }

        public async Task RenderToStreamAsync(InMemoryRandomAccessStream output, PdfPageRenderOptions options)
        {
            // Both destination sizes go to pdftoppm unchanged, so a zero is not replaced by the
            // page's own size as Windows.Data.Pdf does when a dimension is left unset.
            uint number = _index + 1;
            // pdftoppm 的缩放尺寸按未旋转的页面框计
            uint x = _sideways ? options.DestinationHeight : options.DestinationWidth;
            uint y = _sideways ? options.DestinationWidth : options.DestinationHeight;
            byte[] png = await Poppler.RunAsync("pdftoppm", $"-f {number} -l {number} -png -scale-to-x {x} -scale-to-y {y} -", _pdf);
            output.Content.Write(png, 0, png.Length);
        }

        public void Dispose()
        {
        }
    }

    internal static class Poppler
    {
        /// <summary>运行 poppler 工具，PDF 从标准输入送入，返回标准输出；失败时以它的错误输出抛出。</summary>
        public static async Task<byte[]> RunAsync(string tool, string arguments, byte[] pdf)
        {
            var start = new ProcessStartInfo(tool, arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (var process = Process.Start(start))
            using (var output = new MemoryStream())
            {
                Task copy = process.StandardOutput.BaseStream.CopyToAsync(output);
                Task<string> error = process.StandardError.ReadToEndAsync();
                try
                {
                    await process.StandardInput.BaseStream.WriteAsync(pdf, 0, pdf.Length);
                    process.StandardInput.Close();
                }
                catch (IOException)
                {
                    // 工具读到一半就报错退出时管道已断，错误信息见下方退出码
                }
                await copy;
                string message = (await error).Trim();
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException("PDF 解析失败：" + message);
                }
                return output.ToArray();
            }
        }
    }
}
