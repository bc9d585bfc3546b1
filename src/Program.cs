/*
 * Starts the program as a single instance. A second launch signals the running one through a named
 * event and exits at once. The first launch creates the window, tray icon and local print server,
 * then reports whether the server started to both the status bar and the tray. A background thread
 * waits on the event and hands each wake-up to the UI thread. Stopping the server is tied to
 * ApplicationExit, so it runs on any Application.Exit before the disposals at the end of Main.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using SnailPrinter.App;
using SnailPrinter.Server;
using SnailPrinter.Ui;

namespace SnailPrinter
{
    internal static class Program
    {
        public const int ServicePort = 63080;
        private const string SingleInstanceMutexName = "SnailPrinter.SingleInstance";
        private const string ActivateEventName = "SnailPrinter.Activate";

        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            AppPaths.EnsureCreated();

            // With initiallyOwned true, only the creating process owns the name. The using keeps
            // the mutex held until Main returns, so every later launch sees firstInstance false
            // for the whole run.
            using (var mutex = new Mutex(true, SingleInstanceMutexName, out var firstInstance))
            {
                if (!firstInstance)
                {
                    // 单实例：二次启动只负责把已有窗口唤起，自己立刻退出。
                    AppLog.Info("已有实例在运行，请求唤起其窗口");
                    SignalExistingInstance();
                    return;
                }

                AppLog.Info("SnailPrinter 启动");
                AppLog.PruneOldLogs();
                // This runs before server.Start, so no job from this run exists yet when the sweep
                // happens.
                PrintJobHandler.SweepStaleTempFiles(System.IO.Path.GetTempPath());

                var settings = new AppSettings();
                var window = new MainForm(settings) { CloseToTray = true };
                // The first instance creates the event before it shows the window. AutoReset means
                // each Set from a second launch wakes the listener exactly once.
                using (var activateSignal = new EventWaitHandle(false, EventResetMode.AutoReset, ActivateEventName))
                using (var tray = new TrayIcon(window, () => Application.Exit()))
                using (var server = new PrintServer(ServicePort, ServerProfile.All.Select(p => p.BaseUrl)))
                {
                    // The window is shown before the server starts, so the warning boxes below
                    // have a visible owner.
                    window.Show();
                    StartActivateListener(window, activateSignal);

                    // A start failure does not end the program. The window stays up with the state
                    // set to PortInUse or Stopped, and the user gets a message.
                    try
                    {
                        server.Start();
                        SetServiceState(window, tray, ServiceState.Listening, $"127.0.0.1:{ServicePort}");
                    }
                    catch (PortInUseException ex)
                    {
                        AppLog.Error("打印服务启动失败", ex);
                        SetServiceState(window, tray, ServiceState.PortInUse, null);
                        MessageBox.Show(window, ex.Message, "蜗牛打印", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    catch (Exception ex)
                    {
                        AppLog.Error("打印服务启动异常", ex);
                        SetServiceState(window, tray, ServiceState.Stopped, null);
                        MessageBox.Show(window, "打印服务启动失败：" + ex.Message, "蜗牛打印", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }

                    // This is registered after the start attempt, so it is also in place when
                    // Start threw.
                    Application.ApplicationExit += (_, _) =>
                    {
                        server.Stop();
                        AppLog.Info("SnailPrinter 退出");
                    };

                    // Blocks until exit. Afterwards the usings dispose the server, tray and event
                    // in reverse order, and then the mutex.
                    Application.Run(window);
                }
            }
        }

        /// <summary>
        /// Keeps the status bar and tray icon showing the same state.
        /// </summary>
        private static void SetServiceState(MainForm window, TrayIcon tray, ServiceState state, string detail)
        {
            window.SetServiceState(state, detail);
            tray.SetServiceState(state);
        }

        // 后台线程等到自己被唤醒就把窗口提到最前。只能用事件同步：
        // !IsDisposed 是跨线程读 WinForms 句柄（非线程安全）且之后还要 Invoke，仍有释放竞态。
        private static void StartActivateListener(MainForm window, EventWaitHandle signal)
        {
            // IsBackground lets the process end without this thread. Apart from the
            // disposed-window checks, the loop never exits.
            var thread = new Thread(() =>
            {
                while (true)
                {
                    signal.WaitOne();
                    if (window.IsDisposed) return;
                    try
                    {
                        // BeginInvoke queues the call without waiting, so this thread goes
                        // straight back to waiting on the event.
                        window.BeginInvoke((MethodInvoker)(() => window.ShowAndActivateWindow()));
                    }
                    catch (ObjectDisposedException)
                    {
                        break;
                    }
                    catch (InvalidOperationException)
                    {
                        AppLog.Warn("唤起窗口时窗口尚未就绪，已忽略本次请求");
                    }
                }
            })
            { IsBackground = true };
            thread.Start();
        }

        /// <summary>
        /// Opens the first instance's event by name and sets it once. Any failure is swallowed, so
        /// the second launch always exits quietly.
        /// </summary>
        private static void SignalExistingInstance()
        {
            try
            {
                using (var signal = EventWaitHandle.OpenExisting(ActivateEventName))
                {
                    signal.Set();
                }
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                // 已有实例尚未建好唤起事件，忽略
            }
            catch (Exception ex)
            {
                AppLog.Warn("唤起已有实例失败：" + ex.Message);
            }
        }
    }
}
