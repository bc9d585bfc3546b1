/*
 * Converts every page of a PDF file into a GDI+ bitmap at a given horizontal and vertical DPI,
 * using the Windows PDF renderer. RenderAsync copies the file into an in-memory WinRT stream,
 * loads the document and renders its pages in order. RenderOneAsync renders one page to an encoded
 * image stream and decodes it into a standalone Bitmap. Each RenderedPage carries the bitmap plus
 * the page's DIP size, and the caller owns the returned pages and must dispose them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.Data.Pdf;
using Windows.Storage.Streams;
using SnailPrinter.App;

namespace SnailPrinter.Printing
{
    /// <summary>单页渲染结果，调用方负责释放。</summary>
    internal sealed class RenderedPage : IDisposable
    {
        public RenderedPage(Bitmap image, double widthDip, double heightDip)
        {
            Image = image;
            WidthDip = widthDip;
            HeightDip = heightDip;
        }

        public Bitmap Image { get; }

        /// <summary>PDF 页面尺寸，DIP（1/96 英寸），用于选择纸张方向。</summary>
        public double WidthDip { get; }

        public double HeightDip { get; }

        public void Dispose() => Image?.Dispose();
    }

    /// <summary>逐页把 PDF 光栅化为位图。</summary>
    internal static class PdfRasterizer
    {
        /// <summary>把整个 PDF 小票渲染为位图列表。</summary>
        public static async Task<IReadOnlyList<RenderedPage>> RenderAsync(string pdfFilePath, RenderDpi dpi)
        {
            var bytes = File.ReadAllBytes(pdfFilePath);

            using var stream = new InMemoryRandomAccessStream();
            using var writer = new DataWriter(stream);
            writer.WriteBytes(bytes);
            await writer.StoreAsync();
            // DetachStream stops the writer's disposal from closing the stream that PdfDocument
            // still reads. Seek(0) rewinds, so loading starts at the first byte.
            writer.DetachStream();
            stream.Seek(0);

            var document = await PdfDocument.LoadFromStreamAsync(stream);
            var pages = new List<RenderedPage>();
            try
            {
                for (uint index = 0; index < document.PageCount; index++)
                {
                    pages.Add(await RenderOneAsync(document, index, dpi));
                }
            }
            catch
            {
                // If any page fails, the pages already rendered are disposed before rethrowing, so
                // no bitmaps leak to the caller.
                foreach (var page in pages) page.Dispose();
                throw;
            }

            return pages;
        }

        private static async Task<RenderedPage> RenderOneAsync(PdfDocument document, uint index, RenderDpi dpi)
        {
            using var page = document.GetPage(index);

            // PDF 的布局尺寸以 DIP（1/96 英寸）为单位，DestinationWidth 才是输出像素，
            // 必须按两轴分辨率分别换算——非正方分辨率时两条轴缩放比例本就不同。
            double pageWidth = page.Size.Width;
            double pageHeight = page.Size.Height;
            if (!PaperSizeCalculator.IsValid(pageWidth, pageHeight))
            {
                throw new InvalidOperationException(
                    $"PDF 第 {index + 1} 页尺寸异常：{pageWidth} x {pageHeight} DIP");
            }

            // Example: an A4 width of 793.7 DIP at 203x203 gives round(793.7 / 96 × 203) =
            // round(1678.3) = 1678 pixels.
            var options = new PdfPageRenderOptions
            {
                DestinationWidth = (uint)Math.Round(pageWidth / 96.0 * dpi.X),
                DestinationHeight = (uint)Math.Round(pageHeight / 96.0 * dpi.Y)
            };

            using var rendered = new InMemoryRandomAccessStream();
            await page.RenderToStreamAsync(rendered, options);
            rendered.Seek(0);

            using var input = rendered.AsStreamForRead();
            using var clone = new MemoryStream();
            await input.CopyToAsync(clone);

            // GDI+ 要求图源流在它释放位图之前一直可读，故整页拷入托管流后再解码。
            var bytes = clone.ToArray();
            using var managedMemory = new MemoryStream(bytes);
            using var source = new Bitmap(managedMemory);

            // 深拷贝一份独立位图，避免图源流关闭后像素失效。
            var image = new Bitmap(source);
            AppLog.Info($"已渲染第 {index + 1} 页：页面 {pageWidth:0.0} x {pageHeight:0.0} DIP，" +
                        $"位图 {image.Width} x {image.Height} px @ {dpi} dpi");
            // The page's DIP size is returned rather than the bitmap's pixel size, so orientation
            // can be chosen independently of the DPI.
            return new RenderedPage(image, pageWidth, pageHeight);
        }
    }
}
