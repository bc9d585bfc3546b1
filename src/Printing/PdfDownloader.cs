/*
 * Fetches a bill PDF over HTTP and rejects any response that is not one. DownloadAsync checks the
 * URL and sends a GET through one shared client. It turns every transport failure or non-success
 * status into a PdfDownloadException, then tests the body's first four bytes with LooksLikePdf.
 * When they do not match, DescribeNonPdf builds the error text, preferring a message pulled from a
 * JSON body by TryExtractServerMessage.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using SnailPrinter.App;

namespace SnailPrinter.Printing
{
    /// <summary>
    /// The exception DownloadAsync throws for a missing URL, a failed request, a non-success status
    /// or a non-PDF body, so a caller can relay its Message as the failure reason.
    /// </summary>
    internal sealed class PdfDownloadException : Exception
    {
        public PdfDownloadException(string message, Exception inner = null) : base(message, inner) { }
    }

    /// <summary>
    /// Downloads the bill PDF from the business-system URL carried in the request.
    ///
    /// <para>The request times out after 120 seconds, and the body is checked to
    /// actually be a PDF before it is handed on for printing.</para>
    /// </summary>
    internal static class PdfDownloader
    {
        /// <summary>
        /// Created once and shared by every download, so all calls use the same 120-second timeout
        /// and the same cleared default headers.
        /// </summary>
        private static readonly HttpClient Client = CreateClient();

        private static HttpClient CreateClient()
        {
            var client = new HttpClient { Timeout = TimeSpan.FromSeconds(120) };
            client.DefaultRequestHeaders.Clear();
            return client;
        }

        public static async Task<byte[]> DownloadAsync(string url)
        {
            // Null, empty and whitespace-only URLs fail here, before any request is sent.
            if (string.IsNullOrWhiteSpace(url))
            {
                throw new PdfDownloadException("缺少票据 PDF 地址");
            }

            byte[] body;
            try
            {
                using (HttpResponseMessage response = await Client.GetAsync(url).ConfigureAwait(false))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        throw new PdfDownloadException(
                            "下载票据失败，HTTP " + (int)response.StatusCode);
                    }
                    body = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                }
            }
            catch (PdfDownloadException)
            {
                // Rethrown unchanged so the HTTP status message is not wrapped a second time by
                // the general handler below.
                throw;
            }
            catch (Exception ex)
            {
                // Timeouts, connection errors and body-read failures all land here, and the
                // original exception is kept as InnerException.
                throw new PdfDownloadException("下载票据失败：" + ex.Message, ex);
            }

            // The signature is checked only after a successful status, because a server can still
            // answer 200 with a non-PDF body.
            if (!LooksLikePdf(body))
            {
                throw new PdfDownloadException(DescribeNonPdf(body));
            }

            AppLog.Info("票据已下载，" + body.Length + " 字节");
            return body;
        }

        /// <summary>The only valid signature: <c>%PDF</c>.</summary>
        public static bool LooksLikePdf(byte[] body)
        {
            // Anything shorter than four bytes cannot hold the signature, so an empty body counts
            // as not a PDF.
            if (body == null || body.Length < 4) return false;
            return body[0] == 0x25 && body[1] == 0x50 && body[2] == 0x44 && body[3] == 0x46; // %PDF
        }

        /// <summary>Names the usual cause when a 200 response carries JSON instead of a PDF.</summary>
        public static string DescribeNonPdf(byte[] body)
        {
            string serverMessage = TryExtractServerMessage(body);
            if (!string.IsNullOrEmpty(serverMessage))
            {
                return "服务端返回的不是 PDF：" + serverMessage;
            }
            return "服务端返回的不是 PDF，可能是登录状态失效或票据导出失败";
        }

        private static string TryExtractServerMessage(byte[] body)
        {
            if (body == null || body.Length == 0) return null;
            string text;
            try
            {
                // Only the first 4096 bytes are decoded. A longer JSON body is cut off, fails to
                // parse below and yields null, so the generic message is used instead.
                int sample = Math.Min(body.Length, 4096);
                text = System.Text.Encoding.UTF8.GetString(body, 0, sample).TrimStart('\uFEFF').Trim();
            }
            catch (ArgumentException)
            {
                return null;
            }
            // Only text that opens an object is parsed; HTML or plain text returns null at once.
            // For example {"code":401,"msg":"token expired"} has no message key, matches msg and
            // yields "token expired".
            if (!text.StartsWith("{", StringComparison.Ordinal)) return null;

            try
            {
                using (var doc = System.Text.Json.JsonDocument.Parse(text))
                {
                    System.Text.Json.JsonElement root = doc.RootElement;
                    // message is preferred over msg when both are strings; a non-string value
                    // under either key is ignored.
                    if (root.TryGetProperty("message", out System.Text.Json.JsonElement message) &&
                        message.ValueKind == System.Text.Json.JsonValueKind.String)
                    {
                        return message.GetString();
                    }
                    if (root.TryGetProperty("msg", out System.Text.Json.JsonElement msg) &&
                        msg.ValueKind == System.Text.Json.JsonValueKind.String)
                    {
                        return msg.GetString();
                    }
                }
            }
            catch (System.Text.Json.JsonException)
            {
                return null;
            }
            return null;
        }
    }
}
