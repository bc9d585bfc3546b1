/*
 * Status strip that shows the print-service state on the left and the version and server text on
 * the right. Program and MainForm push state into it through its two setters.
 */
using System.Drawing;
using System.Windows.Forms;

namespace SnailPrinter.Ui
{
    internal sealed class AppStatusBar : StatusStrip
    {
        private readonly ToolStripStatusLabel _serviceLabel;
        private readonly ToolStripStatusLabel _versionLabel;

        public AppStatusBar()
        {
            SizingGrip = false;
            Font = UiFonts.Normal;
            _serviceLabel = new ToolStripStatusLabel { Spring = false, TextAlign = ContentAlignment.MiddleLeft };
            // The Spring label takes up the spare width and pushes _versionLabel to the right
            // edge.
            var spacer = new ToolStripStatusLabel { Spring = true, Text = string.Empty };
            _versionLabel = new ToolStripStatusLabel { Spring = false };
            Items.AddRange(new ToolStripItem[] { _serviceLabel, spacer, _versionLabel });
            // The label reads "not started" until Program reports the real result of server.Start.
            SetServiceState(ServiceState.Stopped, null);
        }

        public void SetVersionAndServer(string text)
        {
            _versionLabel.Text = text ?? string.Empty;
        }

        /// <summary>
        /// detail is used only for Listening. The default branch covers Stopped and any other
        /// value, and it ignores detail.
        /// </summary>
        public void SetServiceState(ServiceState state, string detail)
        {
            switch (state)
            {
                case ServiceState.Listening:
                    _serviceLabel.Text = "打印服务：监听中 " + (detail ?? string.Empty);
                    _serviceLabel.ForeColor = Color.FromArgb(0, 128, 0);
                    break;
                case ServiceState.PortInUse:
                    _serviceLabel.Text = "打印服务：端口被占用";
                    _serviceLabel.ForeColor = Color.FromArgb(192, 0, 0);
                    break;
                default:
                    _serviceLabel.Text = "打印服务：未启动";
                    _serviceLabel.ForeColor = Color.FromArgb(128, 128, 128);
                    break;
            }
        }
    }
}
