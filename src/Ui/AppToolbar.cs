/*
 * Browser-style toolbar that raises events and does no work itself; MainForm subscribes to the
 * events and performs the actions. The auto-start menu item takes its checked state from the
 * registry when the toolbar is built and again each time the menu opens. _refreshingAutoStart
 * makes sure only user clicks raise AutoStartToggled. LayoutAddressBox stretches the address box
 * over whatever width the other items leave.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SnailPrinter.Ui
{
    internal sealed class AppToolbar : ToolStrip
    {
        private readonly ToolStripTextBox _addressBox;
        private readonly ToolStripMenuItem _autoStartItem;
        /// <summary>
        /// This is true only while DropDownOpening assigns Checked, and CheckedChanged returns
        /// early while it is set.
        /// </summary>
        private bool _refreshingAutoStart;

        public AppToolbar()
        {
            GripStyle = ToolStripGripStyle.Hidden;
            ImageScalingSize = new Size(16, 16);
            Font = UiFonts.Normal;
            RenderMode = ToolStripRenderMode.System;
            Padding = new Padding(4, 2, 4, 2);

            var backButton = new ToolStripButton("←") { ToolTipText = "后退" };
            backButton.Click += (_, _) => BackRequested?.Invoke(this, EventArgs.Empty);

            var forwardButton = new ToolStripButton("→") { ToolTipText = "前进" };
            forwardButton.Click += (_, _) => ForwardRequested?.Invoke(this, EventArgs.Empty);

            var refreshButton = new ToolStripButton("⟳") { ToolTipText = "刷新" };
            refreshButton.Click += (_, _) => RefreshRequested?.Invoke(this, EventArgs.Empty);

            // AutoSize false lets the Width assignments in LayoutAddressBox take effect. 600 is
            // only the width before the first layout.
            _addressBox = new ToolStripTextBox
            {
                ReadOnly = true,
                AutoSize = false,
                Width = 600,
                BorderStyle = BorderStyle.FixedSingle,
                Font = UiFonts.Normal
            };

            var homeButton = new ToolStripButton("回到打印页面");
            homeButton.Click += (_, _) => HomeRequested?.Invoke(this, EventArgs.Empty);

            var menuButton = new ToolStripDropDownButton("菜单");
            menuButton.DropDownItems.Add("系统设置", null, (_, _) => SettingsRequested?.Invoke(this, EventArgs.Empty));
            menuButton.DropDownItems.Add("打开日志目录", null, (_, _) => OpenLogRequested?.Invoke(this, EventArgs.Empty));
            _autoStartItem = new ToolStripMenuItem("开机自启")
            {
                CheckOnClick = true,
                // 启动项可能被系统清理工具/杀毒软件改写，菜单打开时才是一手真相
                Checked = ReadAutoStartEnabled()
            };
            // With CheckOnClick, a user click flips Checked first, and this handler then reports
            // the new value.
            _autoStartItem.CheckedChanged += (_, _) =>
            {
                // 程序内赋值也会触发事件，旁路以免无用写注册表
                if (_refreshingAutoStart) return;
                AutoStartToggled?.Invoke(this, _autoStartItem.Checked);
            };
            menuButton.DropDownOpening += (_, _) =>
            {
                _refreshingAutoStart = true;
                // The finally clears the flag even if the assignment throws, so later user clicks
                // still raise the event.
                try { _autoStartItem.Checked = ReadAutoStartEnabled(); }
                finally { _refreshingAutoStart = false; }
            };
            menuButton.DropDownItems.Add(_autoStartItem);
            menuButton.DropDownItems.Add(new ToolStripSeparator());
            menuButton.DropDownItems.Add("关于", null, (_, _) => AboutRequested?.Invoke(this, EventArgs.Empty));
            menuButton.DropDownItems.Add("退出", null, (_, _) => ExitRequested?.Invoke(this, EventArgs.Empty));

            Items.AddRange(new ToolStripItem[]
            {
                backButton, forwardButton, refreshButton,
                new ToolStripSeparator(),
                _addressBox, homeButton,
                new ToolStripSeparator(),
                menuButton
            });
        }

        public event EventHandler BackRequested;
        public event EventHandler ForwardRequested;
        public event EventHandler RefreshRequested;
        public event EventHandler HomeRequested;
        public event EventHandler SettingsRequested;
        public event EventHandler OpenLogRequested;
        public event EventHandler AboutRequested;
        public event EventHandler ExitRequested;
        public event EventHandler<bool> AutoStartToggled;

        public void SetAddress(string url)
        {
            _addressBox.Text = url ?? string.Empty;
        }

        /// <summary>
        /// Any registry error is logged and treated as off, so neither construction nor opening the
        /// menu fails because of it.
        /// </summary>
        private static bool ReadAutoStartEnabled()
        {
            try
            {
                return AutoStart.IsEnabled();
            }
            catch (Exception ex)
            {
                App.AppLog.Warn("读取开机自启状态失败，按未启用处理：" + ex.Message);
                return false;
            }
        }

        /// <summary>地址栏按当前宽度撑满剩余空间。</summary>
        public void LayoutAddressBox()
        {
            // Example: a 1000-wide toolbar, 300 used by the other items and their margins, and a
            // box margin of 4 gives 1000-300-4-12 = 684. On narrow widths the box stays at 240
            // even when that is more than the space left.
            int fixedWidth = 0;
            foreach (ToolStripItem item in Items)
            {
                if (item == _addressBox) continue;
                fixedWidth += item.Width + item.Margin.Horizontal;
            }
            _addressBox.Width = Math.Max(240, Width - fixedWidth - _addressBox.Margin.Horizontal - 12);
        }
    }
}
