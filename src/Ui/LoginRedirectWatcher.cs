/*
 * Pure helpers for MainForm's navigation handler. One unwraps the script result into a token, one
 * checks that the page belongs to the selected server, and one decides whether a new login should
 * move the user to the auto-print page.
 */
using System;

namespace SnailPrinter.Ui
{
    internal static class LoginRedirectWatcher
    {
        /// <returns>是否应该跳转到自动打印页</returns>
        public static bool ShouldRedirect(bool wasLoggedIn, string token, string currentUrl, string selectedServerBaseUrl, string defaultPageUrl)
        {
            // 「登录中转」只对登录动作生效：已登录状态下的 token 出现/刷新/清除一律不改页面
            if (string.IsNullOrEmpty(token) || wasLoggedIn) return false;
            // Example: wasLoggedIn false, token "abc", and currentUrl equal to base plus "/login",
            // which does not start with the default page, gives true. The same inputs already on
            // the default page give false, so no reload happens.
            if (!BelongsToSelectedServer(currentUrl, selectedServerBaseUrl) || string.IsNullOrEmpty(defaultPageUrl)) return false;
            return !currentUrl.StartsWith(defaultPageUrl, StringComparison.OrdinalIgnoreCase);
        }

        /// <returns>当前页面是否属于当前选中服务器——WebView2 可能仍停留在旧站，不能对它操作</returns>
        public static bool BelongsToSelectedServer(string currentUrl, string selectedServerBaseUrl)
        {
            return !string.IsNullOrEmpty(currentUrl) && !string.IsNullOrEmpty(selectedServerBaseUrl)
                && currentUrl.StartsWith(selectedServerBaseUrl, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>ExecuteScriptAsync 返回的是 JS 字面量转义成的 JSON：未登录是 "null"，已登录是 "\"eyJ...\""。</summary>
        public static string NormalizeToken(string executeScriptResult)
        {
            // Only the surrounding double quotes are removed, and escapes are not decoded. The
            // probe's empty-string result arrives as a quoted empty string and trims to empty,
            // which counts as logged out.
            return (executeScriptResult ?? string.Empty).Trim('"');
        }
    }
}
