using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using SnailPrinter.App;
using SnailPrinter.Printing;
using SnailPrinter.Protocol;

namespace SnailPrinter.Server
{
    /// <summary>
    /// End-to-end handling of one printable-form request: download the PDF, rasterise
    /// each page, print every page on a paper sized from that page's own dimensions,
    /// then clean up.
    /// </summary>
    internal static class PrintJobHandler
    {
        /// <summary>
        /// The only <c>%TEMP%</c> files this program may delete without inspection.
        /// Startup removes any left by an exit that interrupted a print.
        /// </summary>
        public const string TempFilePrefix = "snail-print-";

        /// <summary>
        /// At most four jobs run at once across all connections. Further requests queue on Gate.
        /// </summary>
        public const int MaxConcurrentJobs = 4;

        private static readonly SemaphoreSlim Gate =
            new SemaphoreSlim(MaxConcurrentJobs, MaxConcurrentJobs);

        /// <summary>A fresh temp-file path, prefixed so startup cleanup can recognise it.</summary>
        public static string NewTempFileName()
        {
            // The "N" format gives 32 hex digits without hyphens, so the name matches the sweep
            // pattern snail-print-*.pdf.
            return Path.Combine(Path.GetTempPath(),
                TempFilePrefix + Guid.NewGuid().ToString("N") + ".pdf");
        }

        /// <summary>
        /// Removes <c>snail-print-*.pdf</c> files left behind when the process last exited.
        /// </summary>
        public static int SweepStaleTempFiles(string directory)
        {
            // A missing directory is not an error and removes nothing.
            if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory)) return 0;

            int removed = 0;
            string[] leftovers;
            try { leftovers = Directory.GetFiles(directory, TempFilePrefix + "*.pdf"); }
            catch (Exception ex)
            {
                AppLog.Warn("扫描遗留临时文件失败：" + ex.Message);
                return 0;
            }

            foreach (var path in leftovers)
            {
                // Only successful deletes are counted. A locked file is logged and the rest are
                // still tried.
                try { File.Delete(path); removed++; }
                catch (Exception ex) { AppLog.Warn("删除遗留临时文件失败：" + path + " | " + ex.Message); }
            }
            if (removed > 0) AppLog.Info("已清理 " + removed + " 个遗留临时文件");
            return removed;
        }

        public static async Task HandleAsync(JmreportRequest request)
        {
            // Thrown rather than returned so DispatchAsync sends a failure reply. It happens
            // before the gate, so a bad request never takes a slot.
            if (request == null) throw new InvalidOperationException("打印请求内容无法解析");
            // Bounded concurrency: beyond MaxConcurrentJobs the request simply waits.
            await Gate.WaitAsync().ConfigureAwait(false);
            // Release sits in finally so a failing job still frees its slot.
            try { await RunAsync(request).ConfigureAwait(false); }
            finally { Gate.Release(); }
        }

        private static async Task RunAsync(JmreportRequest request)
        {
            AppLog.Info("收到打印请求：单据 " + request.Id);

            // Check the printer before downloading — fail fast, saving a pointless fetch.
            PrinterStatusProbe.EnsureUsable();

            // The download comes before the temp file exists, so a failed download leaves nothing
            // to delete.
            byte[] pdf = await PdfDownloader.DownloadAsync(request.Url).ConfigureAwait(false);

            // Process-unique name, so two requests cannot collide or delete each other's bills.
            string tempFile = NewTempFileName();
            // Created outside the try so the finally can dispose whatever pages were added.
            var rendered = new List<RenderedPage>();
            try
            {
                File.WriteAllBytes(tempFile, pdf);

                RenderPlan plan = ChooseRenderResolution();
                var pages = await PdfRasterizer.RenderAsync(tempFile, plan.Dpi).ConfigureAwait(false);
                rendered.AddRange(pages);

                string baseName = "票据-" + (request.Id ?? "unknown");
                // Pages are numbered from 1. If one page throws, the pages before it are already
                // submitted and the later ones are not printed.
                for (int i = 0; i < rendered.Count; i++)
                {
                    BillPrinter.Print(rendered[i], i + 1, baseName);
                }

                AppLog.Info("单据 " + request.Id + " 打印任务已全部提交（" + rendered.Count + " 页）");
            }
            finally
            {
                foreach (var page in rendered) page.Dispose();
                // The temp file is removed on success and failure alike. TryDelete only logs, so
                // it never masks the job's own exception.
                TryDelete(tempFile);
            }
        }

        /// <summary>
        /// Resolves the render resolution from the configured print quality and, when it
        /// can be read, the default printer's own resolution.
        /// </summary>
        private static RenderPlan ChooseRenderResolution()
        {
            string configured = new AppSettings().RenderQuality;
            string printer = PrinterStatusProbe.GetDefaultPrinterName();

            RenderDpi detected;
            // When detection fails, Resolve receives null and works from the configured quality.
            RenderPlan plan = RenderResolution.Resolve(configured,
                PrinterDpiProbe.TryDetect(printer, out detected) ? detected : null);

            AppLog.Info("本次渲染分辨率 " + plan.Dpi + " dpi（" + plan.Source + "）；"
                        + "打印机「" + printer + "」，配置的打印精度 " + configured);
            return plan;
        }

        private static void TryDelete(string path)
        {
            // An already missing file is not an error.
            try { if (File.Exists(path)) File.Delete(path); }
            catch (Exception ex) { AppLog.Warn("删除临时文件失败：" + path + " | " + ex.Message); }
        }
    }
}
