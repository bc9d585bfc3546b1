/*
 * Decides whether the system default printer may take a job, and reports why not. EnsureUsable
 * builds default PrinterSettings and rejects a missing or invalid default. It then reads the
 * spooler status bits through OpenPrinter and GetPrinter at level 2 and maps them to a message
 * through DescribeBlockedState. It throws PrinterUnavailableException when a blocking bit is set.
 * Any failure while reading the status is logged and treated as status 0, so the job is let
 * through rather than blocked.
 */
using System;
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using SnailPrinter.App;

namespace SnailPrinter.Printing
{
    /// <summary>打印机当前不可用，无法接收打印任务。</summary>
    internal sealed class PrinterUnavailableException : Exception
    {
        public PrinterUnavailableException(string message) : base(message)
        {
        }
    }

    /// <summary>读取打印机状态，决定是否放行打印任务。</summary>
    internal static class PrinterStatusProbe
    {
        // winspool.h 打印机状态位。
        private const uint PrinterStatusPaused = 0x00000001;
        private const uint PrinterStatusError = 0x00000002;
        private const uint PrinterStatusPaperJam = 0x00000008;
        private const uint PrinterStatusPaperOut = 0x00000010;
        private const uint PrinterStatusOffline = 0x00000080;
        private const uint PrinterStatusNoToner = 0x00040000;
        private const uint PrinterStatusUserIntervention = 0x00100000;
        private const uint PrinterStatusDoorOpen = 0x00400000;
        private const uint PrinterStatusNotAvailable = 0x00001000;

        /// <summary>
        /// CharSet.Unicode binds to the wide OpenPrinterW, so .NET strings pass without conversion.
        /// </summary>
        [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, IntPtr pDefault);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool ClosePrinter(IntPtr hPrinter);

        /// <summary>
        /// Without a CharSet this resolves to the ANSI entry point. That only affects the string
        /// fields, and those are never read.
        /// </summary>
        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool GetPrinter(IntPtr hPrinter, uint level, IntPtr pPrinter, uint cbBuf, out uint pcbNeeded);

        /// <summary>返回系统当前的默认打印机名；读取失败返回空串。</summary>
        public static string GetDefaultPrinterName()
        {
            try
            {
                var settings = new PrinterSettings();
                return settings.PrinterName ?? string.Empty;
            }
            catch (Exception ex)
            {
                AppLog.Warn("读取默认打印机失败：" + ex.Message);
                return string.Empty;
            }
        }

        /// <summary>打印前确认默认打印机可用。</summary>
        public static void EnsureUsable()
        {
            PrinterSettings settings;
            try
            {
                settings = new PrinterSettings();
            }
            catch (Exception ex)
            {
                throw new PrinterUnavailableException("打印机异常：" + ex.Message);
            }

            if (!settings.IsValid || string.IsNullOrEmpty(settings.PrinterName))
            {
                throw new PrinterUnavailableException("没有可用的默认打印机");
            }

            // A non-default printer here is only logged and never blocks printing.
            if (!settings.IsDefaultPrinter)
            {
                AppLog.Warn("当前不是默认打印机：" + settings.PrinterName);
            }

            var blocked = DescribeBlockedState(ReadStatus(settings.PrinterName));
            if (blocked != null)
            {
                throw new PrinterUnavailableException($"默认打印机「{settings.PrinterName}」{blocked}，请恢复后再打印");
            }
        }

        /// <summary>读取打印机状态位，失败返回 0（按可用处理，避免误拦截）。</summary>
        private static uint ReadStatus(string printerName)
        {
            IntPtr hPrinter = IntPtr.Zero;
            IntPtr buffer = IntPtr.Zero;
            try
            {
                if (!OpenPrinter(printerName, out hPrinter, IntPtr.Zero))
                {
                    AppLog.Warn($"读取打印机状态失败（OpenPrinter，错误 {Marshal.GetLastWin32Error()}）：{printerName}");
                    return 0;
                }

                // The first call passes a null buffer and a size of zero only to learn the
                // required byte count in needed. Its return value is not checked.
                GetPrinter(hPrinter, 2, IntPtr.Zero, 0, out uint needed);
                if (needed == 0)
                {
                    AppLog.Warn("读取打印机状态失败（GetPrinter 未返回缓冲大小）：" + printerName);
                    return 0;
                }

                // Level 2 data holds more than the structure: the strings and device mode its
                // pointers refer to, which is why the size comes from the first call.
                buffer = Marshal.AllocHGlobal((int)needed);
                if (!GetPrinter(hPrinter, 2, buffer, needed, out _))
                {
                    AppLog.Warn($"读取打印机状态失败（GetPrinter，错误 {Marshal.GetLastWin32Error()}）：{printerName}");
                    return 0;
                }

                // Only Status is used; the pointer fields point into buffer and are invalid once
                // it is freed.
                var info = (PrinterInfo2)Marshal.PtrToStructure(buffer, typeof(PrinterInfo2));
                return info.Status;
            }
            catch (Exception ex)
            {
                AppLog.Warn("读取打印机状态异常，按正常处理：" + ex.Message);
                return 0;
            }
            finally
            {
                // Both resources are released on every path, including the early returns.
                if (buffer != IntPtr.Zero) Marshal.FreeHGlobal(buffer);
                if (hPrinter != IntPtr.Zero) ClosePrinter(hPrinter);
            }
        }

        /// <summary>把阻止打印的状态位译成中文，没有则返回 null。</summary>
        internal static string DescribeBlockedState(uint status)
        {
            // Checks run in a fixed priority order and only the first match is reported. Example:
            // 0x90 (offline plus paper out) yields 已离线, not 缺纸. The general error bit is checked
            // last.
            if ((status & PrinterStatusPaused) != 0) return "已暂停";
            if ((status & PrinterStatusOffline) != 0) return "已离线";
            if ((status & PrinterStatusPaperOut) != 0) return "缺纸";
            if ((status & PrinterStatusPaperJam) != 0) return "卡纸";
            if ((status & PrinterStatusDoorOpen) != 0) return "盖门未关";
            if ((status & PrinterStatusNoToner) != 0) return "缺墨/缺粉";
            if ((status & PrinterStatusUserIntervention) != 0) return "需要人工处理";
            if ((status & PrinterStatusNotAvailable) != 0) return "不可用";
            if ((status & PrinterStatusError) != 0) return "处于错误状态";
            return null;
        }

        /// <summary>PRINTER_INFO_2 结构，只读取其中的状态位。</summary>
        private struct PrinterInfo2
        {
            /// <summary>
            /// Field order and sizes must match the native PRINTER_INFO_2, so Status sits at the
            /// right offset. The IntPtr fields keep the offsets right in both 32- and 64-bit
            /// processes.
            /// </summary>
            public IntPtr pServerName;
            public IntPtr pPrinterName;
            public IntPtr pShareName;
            public IntPtr pPortName;
            public IntPtr pDriverName;
            public IntPtr pComment;
            public IntPtr pLocation;
            public IntPtr pDevMode;
            public IntPtr pSepFile;
            public IntPtr pPrintProcessor;
            public IntPtr pDatatype;
            public IntPtr pParameters;
            public IntPtr pSecurityDescriptor;
            public uint Attributes;
            public uint Priority;
            public uint DefaultPriority;
            public uint StartTime;
            public uint UntilTime;
            public uint Status;
            public uint cJobs;
            public uint AveragePPM;
        }
    }
}
