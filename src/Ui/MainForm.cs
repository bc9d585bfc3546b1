/*
 * Main window that shows the selected server's pages in WebView2, with a toolbar on top and a
 * status bar below. WebView2 starts asynchronously on Load, and _webViewReady blocks navigation
 * until it is ready. After each successful navigation, the handler reads the login token from
 * localStorage and asks LoginRedirectWatcher whether a fresh login should go to the auto-print
 * page. Changing settings updates AppSettings and navigates again through SelectProfile. When
 * CloseToTray is set, a user close hides the window instead of closing it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using SnailPrinter.App;

namespace SnailPrinter.Ui
{
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// The || '' turns a missing item into an empty string instead of null, so NormalizeToken
        /// always gets a quoted string.
        /// </summary>
        private const string TokenProbeScript = "localStorage.getItem('pro__Access-Token') || ''";
        private readonly AppSettings _settings;
        private readonly Microsoft.Web.WebView2.WinForms.WebView2 _webView = new Microsoft.Web.WebView2.WinForms.WebView2();
        private readonly AppToolbar _toolbar = new AppToolbar();
        private readonly AppStatusBar _statusBar = new AppStatusBar();
        private bool _webViewReady;
        /// <summary>
        /// Holds the login state from the last probed page of the selected server. Pages from other
        /// servers return before this is updated.
        /// </summary>
        private bool _wasLoggedIn;

        public MainForm(AppSettings settings)
        {
            _settings = settings;
            Text = "蜗牛打印";
            MinimumSize = new System.Drawing.Size(900, 600);
            StartPosition = FormStartPosition.CenterScreen;
            WindowState = FormWindowState.Maximized;
            Font = UiFonts.Normal;

            _webView.Dock = DockStyle.Fill;
            Controls.Add(_webView);
            // Controls added later dock first, so the toolbar takes the top edge, the status bar
            // the bottom, and the web view fills the rest.
            Controls.Add(_statusBar);
            Controls.Add(_toolbar);

            _toolbar.BackRequested += (_, _) => { if (_webView.CanGoBack) _webView.GoBack(); };
            _toolbar.ForwardRequested += (_, _) => { if (_webView.CanGoForward) _webView.GoForward(); };
            _toolbar.RefreshRequested += (_, _) => _webView.Reload();
            _toolbar.HomeRequested += (_, _) => NavigateToDefaultPage();
            _toolbar.SettingsRequested += (_, _) => OpenSettings();
            _toolbar.OpenLogRequested += (_, _) => OpenLogFolder();
            _toolbar.AboutRequested += (_, _) => ShowAbout();
            _toolbar.ExitRequested += (_, _) => Application.Exit();
            _toolbar.AutoStartToggled += (_, enabled) =>
            {
                try { AutoStart.SetEnabled(enabled); }
                catch (Exception ex) { MessageBox.Show(this, "设置开机自启失败：" + ex.Message, "蜗牛打印"); }
            };

            _statusBar.SetVersionAndServer(BuildStatusText());

            // InitializeWebViewAsync catches its own exceptions, so this async lambda does not
            // throw out of Load.
            Load += async (_, _) => await InitializeWebViewAsync();
            Resize += (_, _) => _toolbar.LayoutAddressBox();
            Shown += (_, _) => _toolbar.LayoutAddressBox();
        }

        /// <summary>
        /// This is looked up from settings on each access, so a new SelectedServerId applies to the
        /// next read.
        /// </summary>
        public ServerProfile CurrentProfile => ServerProfile.ById(_settings.SelectedServerId);

        /// <summary>关闭按钮隐藏到托盘（打印服务继续运行）。</summary>
        public bool CloseToTray { get; set; }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only the user's close is cancelled. Application.Exit and system shutdown close the
            // window normally.
            if (CloseToTray && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
                AppLog.Info("窗口已最小化到托盘，打印服务继续运行");
                return;
            }
            base.OnFormClosing(e);
        }

        public void SetServiceState(ServiceState state, string detail)
        {
            _statusBar.SetServiceState(state, detail);
        }

        private string BuildStatusText()
        {
            // Only three version parts are shown, for example v1.2.3. The revision is dropped.
            var v = Assembly.GetExecutingAssembly().GetName().Version;
            return $"v{v.Major}.{v.Minor}.{v.Build} · {CurrentProfile.Label}";
        }

        private async Task InitializeWebViewAsync()
        {
            try
            {
                var userDataFolder = Path.Combine(AppPaths.DataDirectory, "webview2");
                var environmentOptions = new CoreWebView2EnvironmentOptions
                {
                    AdditionalBrowserArguments = "--disable-background-timer-throttling --disable-renderer-backgrounding"
                };
                // A null browser folder selects the installed runtime. User data goes under the
                // program's data directory.
                var environment = await CoreWebView2Environment.CreateAsync(null, userDataFolder, environmentOptions);
                await _webView.EnsureCoreWebView2Async(environment);

                _webView.CoreWebView2.SourceChanged += (_, _) => _toolbar.SetAddress(_webView.Source?.ToString());
                // target=_blank 弹窗不另开窗口，直接在同页导航
                _webView.CoreWebView2.NewWindowRequested += (_, e) =>
                {
                    e.Handled = true;
                    _webView.CoreWebView2.Navigate(e.Uri);
                };
                _webView.CoreWebView2.NavigationCompleted += OnNavigationCompleted;

                // This is set only after the handlers are attached, so earlier
                // NavigateToDefaultPage calls and navigation events do nothing.
                _webViewReady = true;
                NavigateToDefaultPage();
            }
            catch (Exception ex)
            {
                AppLog.Error("WebView2 初始化失败，无法显示网页", ex);
                ShowWebViewInitFailure(ex);
            }
        }

        private void ShowWebViewInitFailure(Exception ex)
        {
            MessageBox.Show(
                this,
                "网页组件初始化失败，打印页面无法显示。\n\n" +
                "常见原因：本机没有安装 Microsoft Edge WebView2 运行时。\n" +
                "请安装后重新启动本程序：\n" +
                "https://go.microsoft.com/fwlink/p/?LinkId=2124703\n\n" +
                "日志目录（发给我们排查时请附上这里的文件）：\n" +
                AppPaths.LogDirectory + "\n\n" +
                "错误信息：" + ex.Message,
                "蜗牛打印 - 启动失败",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }

        /// <summary>
        /// 每次导航完成后探测 token：从未登录变为已登录时跳转到自动打印页面。
        /// </summary>
        private async void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // Failed navigations skip the probe and leave _wasLoggedIn as it was.
            if (!e.IsSuccess || !_webViewReady) return;
            try
            {
                string raw;
                try { raw = await _webView.CoreWebView2.ExecuteScriptAsync(TokenProbeScript); }
                catch (Exception ex) { AppLog.Warn("读取登录状态失败：" + ex.Message); return; }
                string token = LoginRedirectWatcher.NormalizeToken(raw);
                string currentUrl = _webView.Source?.ToString();
                string serverBase = CurrentProfile.BaseUrl;
                // 旧服务器的页面加载完也会走到这里，不对它操作
                if (!LoginRedirectWatcher.BelongsToSelectedServer(currentUrl, serverBase)) return;

                // The decision uses the previous state before _wasLoggedIn is updated. Example: a
                // token appears on the login page and the user is redirected; the next completion
                // sees wasLoggedIn true and stays put.
                bool redirect = LoginRedirectWatcher.ShouldRedirect(_wasLoggedIn, token, currentUrl, serverBase, CurrentProfile.DefaultPageUrl);
                // An empty token sets this back to false, so the next login redirects again.
                _wasLoggedIn = !string.IsNullOrEmpty(token);
                if (!redirect) return;
                AppLog.Info("检测到登录成功，跳转到自动打印页面");
                NavigateToDefaultPage();
            }
            catch (Exception ex)
            {
                AppLog.Warn("处理导航完成事件失败：" + ex.Message);
            }
        }

        public void NavigateToDefaultPage()
        {
            // Calls made before initialization are dropped, not queued.
            if (!_webViewReady) return;
            string url = CurrentProfile.DefaultPageUrl;
            AppLog.Info("导航到：" + url);
            _webView.CoreWebView2.Navigate(url);
        }

        public void SelectProfile(ServerProfile profile)
        {
            // The id is stored first, so BuildStatusText and NavigateToDefaultPage read the new
            // server through CurrentProfile.
            _settings.SelectedServerId = profile.Id;
            AppLog.Info("切换服务器：" + profile.Label + " " + profile.BaseUrl);
            _statusBar.SetVersionAndServer(BuildStatusText());
            NavigateToDefaultPage();
        }

        /// <summary>二次唤起：显示窗口、恢复最小化并提到最前。</summary>
        public void ShowAndActivateWindow()
        {
            Show();
            // A minimized window is restored to Normal, not Maximized, even though the window
            // starts maximized.
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
        }

        // 仅确定保存（含原样重选）才重载自动打印页，取消不做任何改动
        private void OpenSettings()
        {
            using (var dialog = new SettingsDialog(CurrentProfile, _settings.RenderQuality))
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    _settings.RenderQuality = dialog.SelectedRenderQuality;
                    SelectProfile(dialog.SelectedProfile);
                }
            }
        }

        private void ShowAbout()
        {
            var v = Assembly.GetExecutingAssembly().GetName().Version;
            MessageBox.Show(
                this,
                $"蜗牛打印 v{v.Major}.{v.Minor}.{v.Build}\n当前服务器：{CurrentProfile.Label}\n{CurrentProfile.BaseUrl}",
                "关于",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }

        private void OpenLogFolder()
        {
            AppPaths.EnsureCreated();
            // EnsureCreated runs first so Explorer opens a folder that exists.
            Process.Start("explorer.exe", AppPaths.LogDirectory);
        }
    }
}
