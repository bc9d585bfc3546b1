// 替身：Microsoft.Web.WebView2（Edge 浏览器内核，Mono 上无法运行）。只提供 MainForm 调用的成员：
// 控件显示当前地址和用 HttpClient 加载它的结果，保留前进/后退历史；不执行脚本。
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    internal sealed class CoreWebView2EnvironmentOptions
    {
        public string AdditionalBrowserArguments { get; set; }
    }

    internal sealed class CoreWebView2Environment
    {
        /// <summary>
        /// All three arguments are ignored, so no browser folder, user data folder or extra browser
        /// arguments take effect as they would in WebView2.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder,
            CoreWebView2EnvironmentOptions options)
        {
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    internal sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public CoreWebView2NavigationCompletedEventArgs(bool isSuccess)
        {
            IsSuccess = isSuccess;
        }

        public bool IsSuccess { get; }
    }

    internal sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public bool Handled { get; set; }

        public string Uri { get; set; }
    }

    internal sealed class CoreWebView2
    {
        private static readonly HttpClient Client = new HttpClient();
        private readonly WinForms.WebView2 _view;
        private readonly List<string> _history = new List<string>();
        private int _current = -1;
        private int _navigation;

        internal CoreWebView2(WinForms.WebView2 view)
        {
            _view = view;
        }

        public event EventHandler SourceChanged;

#pragma warning disable CS0067 // 替身不会弹出新窗口
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
#pragma warning restore CS0067

        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        internal bool CanGoBack => _current > 0;

        internal bool CanGoForward => _current < _history.Count - 1;

        public void Navigate(string uri)
        {
            _history.RemoveRange(_current + 1, _history.Count - _current - 1);
            _history.Add(uri);
            Load(_history.Count - 1);
        }

        internal void GoBack() => Load(_current - 1);

        internal void GoForward() => Load(_current + 1);

        internal void Reload()
        {
            if (_current >= 0) Load(_current);
        }

        private void Load(int index)
        {
            _current = index;
            LoadAsync(_history[index]);
        }

        /// <summary>
        /// The task always faults with NotSupportedException, so awaiting callers get an exception
        /// instead of the JSON-encoded script result that WebView2 returns.
        /// </summary>
        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            return Task.FromException<string>(new NotSupportedException("网页组件替身不执行脚本"));
        }

        private async void LoadAsync(string url)
        {
            int navigation = ++_navigation;
            _view.Source = new Uri(url);
            SourceChanged?.Invoke(this, EventArgs.Empty);
            _view.ShowPage(url, "正在加载…");

            bool success;
            string outcome;
            try
            {
                using (var response = await Client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
                {
                    success = response.IsSuccessStatusCode;
                    outcome = "HTTP " + (int)response.StatusCode + " " + response.ReasonPhrase;
                }
            }
            catch (Exception ex)
            {
                success = false;
                outcome = "无法加载：" + (ex.InnerException ?? ex).Message;
            }

            // 已被更新的导航取代
            if (navigation != _navigation) return;
            _view.ShowPage(url, outcome);
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(success));
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    internal sealed class WebView2 : Control
    {
        private readonly Label _page = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter };

        public WebView2()
        {
            Controls.Add(_page);
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Uri Source { get; internal set; }

        public bool CanGoBack => CoreWebView2 != null && CoreWebView2.CanGoBack;

        public bool CanGoForward => CoreWebView2 != null && CoreWebView2.CanGoForward;

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            CoreWebView2 ??= new CoreWebView2(this);
            return Task.CompletedTask;
        }

        public void GoBack() => CoreWebView2.GoBack();

        public void GoForward() => CoreWebView2.GoForward();

        public void Reload() => CoreWebView2?.Reload();

        internal void ShowPage(string url, string outcome)
        {
            _page.Text = "网页组件替身（不含浏览器内核）\n\n" + url + "\n\n" + outcome;
        }
    }
}
