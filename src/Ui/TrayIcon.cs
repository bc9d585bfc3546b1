using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using SnailPrinter.App;

namespace SnailPrinter.Ui
{
    /// <summary>
    /// Tray icon and its right-click menu.
    /// </summary>
    internal sealed class TrayIcon : IDisposable
    {
        private readonly NotifyIcon _icon;
        private readonly Action _onExit;
        private readonly Form _window;

        public TrayIcon(Form window, Action onExit)
        {
            _window = window;
            _onExit = onExit;

            // Visible from construction, so the icon appears as soon as the tray object exists.
            _icon = new NotifyIcon
            {
                Icon = SystemIcons.Application,
                Visible = true,
                Text = "蜗牛打印",
            };

            var menu = new ContextMenuStrip();

            menu.Items.Add("打开窗口", null, delegate(object s, EventArgs e) { ShowWindow(); });
            menu.Items.Add("打开日志目录", null, delegate(object s, EventArgs e)
            {
                AppPaths.EnsureCreated();
                // The folder is created first so explorer always opens an existing directory.
                Process.Start("explorer.exe", AppPaths.LogDirectory);
            });

            var autoStart = new ToolStripMenuItem("开机自启")
            {
                CheckOnClick = true,
                Checked = ReadAutoStartEnabled(),
            };

            // Refreshing the check state programmatically also fires CheckedChanged.
            // Without this guard that event would look exactly like a user toggle, so
            // opening the menu would re-apply the flag.
            bool refreshing = false;

            autoStart.CheckedChanged += delegate(object s, EventArgs e)
            {
                if (refreshing) return;
                try
                {
                    // On failure the check mark stays as toggled. The next Opening re-reads the
                    // real state and corrects it.
                    AutoStart.SetEnabled(autoStart.Checked);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("设置开机自启失败：" + ex.Message, "蜗牛打印");
                }
            };

            // Opening can follow a change the user — or any other tool — made to the
            // registry since we last looked. Re-read rather than trust the flag.
            menu.Opening += delegate(object s, CancelEventArgs e)
            {
                refreshing = true;
                try { autoStart.Checked = ReadAutoStartEnabled(); }
                finally { refreshing = false; }
            };

            menu.Items.Add(autoStart);
            menu.Items.Add(new ToolStripSeparator());
            // Exiting is left to the owner's callback. The tray itself stops nothing.
            menu.Items.Add("退出", null, delegate(object s, EventArgs e) { _onExit(); });

            _icon.ContextMenuStrip = menu;
            _icon.DoubleClick += delegate(object s, EventArgs e) { ShowWindow(); };
        }

        private static bool ReadAutoStartEnabled()
        {
            try
            {
                return AutoStart.IsEnabled();
            }
            catch (Exception ex)
            {
                // A failed read should not leave the item permanently disabled —
                // assume off and let the next open re-read.
                AppLog.Warn("读取开机自启状态失败，按未启用处理：" + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Only the tooltip changes. Any state other than Listening and PortInUse reads as not
        /// started.
        /// </summary>
        public void SetServiceState(ServiceState state)
        {
            switch (state)
            {
                case ServiceState.Listening:
                    _icon.Text = "蜗牛打印 · 打印服务运行中";
                    break;
                case ServiceState.PortInUse:
                    _icon.Text = "蜗牛打印 · 打印服务端口被占用";
                    break;
                default:
                    _icon.Text = "蜗牛打印 · 打印服务未启动";
                    break;
            }
        }

        private void ShowWindow()
        {
            // MainForm uses its own show-and-activate logic. Any other form is shown and activated
            // directly.
            var main = _window as MainForm;
            if (main != null) main.ShowAndActivateWindow();
            else { _window.Show(); _window.Activate(); }
        }

        public void Dispose()
        {
            // The icon is hidden before disposal so it does not linger in the tray.
            _icon.Visible = false;
            _icon.Dispose();
        }
    }
}
