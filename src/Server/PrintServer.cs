/*
 * Runs a loopback WebSocket server that answers printer-name queries and carries out print
 * requests. Start binds an HttpListener to two loopback prefixes on the given port and launches
 * AcceptLoopAsync in the background. Each accepted context goes to HandleContextAsync without
 * being awaited, so connections are served concurrently. Per connection, SessionLoopAsync
 * reassembles text frames into whole messages and awaits DispatchAsync for each one, which routes
 * by command and sends a single reply through SendAsync. Stop cancels the shared token and closes
 * the listener, which ends the accept loop; after that, Start can be called again.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SnailPrinter.App;
using SnailPrinter.Printing;
using SnailPrinter.Protocol;

namespace SnailPrinter.Server
{
    /// <summary>
    /// Local WebSocket endpoint the browser connects to. Binds the loopback addresses
    /// only, never the LAN.
    /// </summary>
    internal sealed class PrintServer : IDisposable
    {
        private const string Host = "127.0.0.1";
        private const string Path = "/printer/";
        /// <summary>
        /// The limit on a reassembled message is counted in decoded characters (65536), not bytes.
        /// </summary>
        private const int MaxMessageChars = 64 * 1024;

        private readonly int _port;
        /// <summary>
        /// Compared case-insensitively by IsOriginAllowed. An empty list rejects every connection
        /// that does send an Origin header.
        /// </summary>
        private readonly string[] _allowedOrigins;
        /// <summary>
        /// Both are null while stopped. Start sets them and Stop clears them, and IsListening and
        /// the guards rely on that.
        /// </summary>
        private HttpListener _listener;
        private CancellationTokenSource _cts;

        public PrintServer(int port) : this(port, null) { }

        /// <summary>
        /// <paramref name="allowedOrigins"/> whitelists browser Origins permitted to
        /// open the socket. Connections without an Origin header are always accepted.
        /// </summary>
        public PrintServer(int port, System.Collections.Generic.IEnumerable<string> allowedOrigins)
        {
            _port = port;
            // A null list becomes an empty array, so IsOriginAllowed can loop over it without a
            // null check.
            _allowedOrigins = allowedOrigins == null
                ? new string[0]
                : allowedOrigins.ToArray();
        }

        public bool IsListening { get { return _listener != null && _listener.IsListening; } }

        /// <summary>
        /// A port failure is a configuration problem with a specific cause the user can
        /// fix (stop the old Java program) — not a transient network error to retry blindly.
        /// </summary>
        public static string DescribePortInUse(int port)
        {
            return "端口 " + port + " 已被占用。通常是旧的 Java 打印程序（snail-web-printer）还在运行——"
                + "请先把它关闭（或退出它的开机自启），再启动本程序。";
        }

        public void Start()
        {
            // Calling Start while already listening does nothing, so no second listener is
            // created.
            if (IsListening) return;

            var listener = new HttpListener();
            // The numeric address and localhost are both registered on the same port, so either
            // spelling in the page's URL reaches the server.
            listener.Prefixes.Add("http://" + Host + ":" + _port + Path);
            listener.Prefixes.Add("http://localhost:" + _port + Path);

            try
            {
                listener.Start();
            }
            catch (HttpListenerException ex)
            {
                // The failed listener is closed on both failure paths. _listener stays null, so
                // IsListening remains false and Start can be tried again.
                listener.Close();
                // Only a taken port or prefix is PortInUse: 32 ERROR_SHARING_VIOLATION, 183 ERROR_ALREADY_EXISTS,
                // or the socket's address-in-use. Anything else (e.g. no right to bind) propagates as it is.
                if (ex.ErrorCode != 32 && ex.ErrorCode != 183 && ex.ErrorCode != (int)SocketError.AddressAlreadyInUse) throw;
                // Throw a classified exception carrying the friendly message — the
                // caller decides how to surface it, without scraping type names.
                throw new PortInUseException(DescribePortInUse(_port), ex);
            }

            _listener = listener;
            _cts = new CancellationTokenSource();
            AppLog.Info("打印服务已启动，监听 ws://" + Host + ":" + _port + Path.TrimEnd('/'));
            // The accept loop receives the listener and token as arguments, so it keeps its own
            // references after Stop clears the fields.
            Task.Run(() => AcceptLoopAsync(listener, _cts.Token));
        }

        public void Stop()
        {
            if (_listener == null) return;
            try
            {
                // Cancelling first lets the accept loop treat the exception from the stopped
                // listener as shutdown and exit, instead of logging an error.
                _cts?.Cancel();
                _listener.Stop();
                _listener.Close();
            }
            catch (Exception ex)
            {
                AppLog.Warn("停止打印服务时出错：" + ex.Message);
            }
            finally
            {
                // The fields are cleared even if stopping threw, so IsListening turns false and
                // Start can bind again.
                _listener = null;
                _cts?.Dispose();
                _cts = null;
                AppLog.Info("打印服务已停止");
            }
        }

        private bool IsOriginAllowed(string origin)
        {
            // No Origin header at all means the connection did not come from a browser
            // (or we could not tell) — accept, since it cannot be a CSRF page.
            if (string.IsNullOrEmpty(origin)) return true;
            foreach (var allowed in _allowedOrigins)
            {
                // Matching is exact apart from letter case: scheme, host and port must all agree,
                // and a trailing slash counts as a difference.
                if (string.Equals(allowed, origin, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        private async Task AcceptLoopAsync(HttpListener listener, CancellationToken token)
        {
            // Ends when Stop cancels the token or the listener stops listening.
            while (!token.IsCancellationRequested && listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    if (token.IsCancellationRequested) break;
                    AppLog.Error("接受连接失败", ex);
                    // Any other accept failure is logged, and the loop keeps accepting.
                    continue;
                }
                // Not awaited, so the next GetContextAsync starts at once while this connection is
                // served.
                HandleContextAsync(context, token);
            }
        }

        private async Task HandleContextAsync(HttpListenerContext context, CancellationToken token)
        {
            if (!context.Request.IsWebSocketRequest)
            {
                // A plain HTTP request to the path gets 400 and no socket.
                context.Response.StatusCode = 400;
                context.Response.Close();
                return;
            }

            if (!IsOriginAllowed(context.Request.Headers["Origin"]))
            {
                var origin = context.Request.Headers["Origin"];
                AppLog.Warn("拒绝跨源 WebSocket 连接，Origin=" + origin);
                context.Response.StatusCode = 403;
                context.Response.Close();
                return;
            }

            WebSocket socket = null;
            try
            {
                // No subprotocol is negotiated. A failure during the upgrade or the session is
                // logged as a warning, and the socket is disposed below.
                var wsContext = await context.AcceptWebSocketAsync(null).ConfigureAwait(false);
                socket = wsContext.WebSocket;
                await SessionLoopAsync(socket, token).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                AppLog.Warn("连接处理异常：" + ex.Message);
            }
            finally
            {
                if (socket != null)
                {
                    try { socket.Dispose(); } catch { }
                }
            }
        }

        private static async Task SessionLoopAsync(WebSocket socket, CancellationToken token)
        {
            var buffer = new byte[8192];
            // The char buffer is sized for the most characters that one 8192-byte chunk can decode
            // to.
            var chars = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];
            var decoder = Encoding.UTF8.GetDecoder();
            var message = new StringBuilder();

            while (socket.State == WebSocketState.Open && !token.IsCancellationRequested)
            {
                WebSocketReceiveResult result;
                try
                {
                    result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), token)
                        .ConfigureAwait(false);
                }
                catch (Exception) { break; }

                // A close from the client is answered with a normal closure on the output side
                // before the loop ends.
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    try
                    {
                        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null,
                            CancellationToken.None).ConfigureAwait(false);
                    }
                    catch { }
                    break;
                }

                // Binary frames are skipped without a reply.
                if (result.MessageType == WebSocketMessageType.Binary) continue;

                // One decoder per session keeps a character split across two chunks whole.
                message.Append(chars, 0, decoder.GetChars(buffer, 0, result.Count, chars, 0, result.EndOfMessage));
                // An oversized message is logged and discarded once it passes the limit, and no
                // reply is sent for it.
                if (message.Length > MaxMessageChars)
                {
                    AppLog.Warn("收到超长消息，丢弃");
                    message.Clear();
                    continue;
                }
                if (!result.EndOfMessage) continue;

                string text = message.ToString();
                message.Clear();
                // Awaited, so a print request holds up further receives on this connection until
                // it finishes. Replies on one socket therefore follow the order of the requests.
                await DispatchAsync(socket, text).ConfigureAwait(false);
            }
        }

        private static async Task DispatchAsync(WebSocket socket, string text)
        {
            var client = MessageCodec.ParseClientMessage(text);
            // A frame that is not a JSON object with a string command gets no reply.
            if (client == null) return;

            if (client.Command == MessageCodec.CommandPrinter)
            {
                string name = PrinterStatusProbe.GetDefaultPrinterName();
                await SendAsync(socket, MessageCodec.BuildPrinterReply(name)).ConfigureAwait(false);
                return;
            }

            // Unknown commands are also ignored without a reply.
            if (client.Command != MessageCodec.CommandJmreport) return;

            var request = MessageCodec.ParseJmreportRequest(client.DataJson);
            // An unparsable payload still gets a reply: request is null, HandleAsync throws, and a
            // failure reply goes out with an empty id.
            string id = request?.Id ?? string.Empty;
            string reply;
            try
            {
                await PrintJobHandler.HandleAsync(request).ConfigureAwait(false);
                reply = MessageCodec.BuildJmreportSuccessReply(id);
            }
            catch (Exception ex)
            {
                AppLog.Error("单据 " + id + " 打印失败", ex);
                // The exception's message becomes the reply's message field, for example a
                // PdfDownloadException's text naming the HTTP status.
                reply = MessageCodec.BuildJmreportFailureReply(id, ex.Message);
            }

            await SendAsync(socket, reply).ConfigureAwait(false);
        }

        private static async Task SendAsync(WebSocket socket, string payload)
        {
            // Nothing is sent once the socket is no longer open. Send errors are logged rather
            // than thrown, so a lost reply does not turn a finished print into a failure.
            if (socket.State != WebSocketState.Open) return;
            byte[] bytes = Encoding.UTF8.GetBytes(payload);
            try
            {
                await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text,
                    true, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                AppLog.Warn("回执发送失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Disposing only stops the server. Calling it when already stopped returns at once,
        /// because Stop checks _listener first.
        /// </summary>
        public void Dispose() { Stop(); }
    }
}
