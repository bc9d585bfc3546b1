// 替身：System.Net.HttpListener。Mono 的 HttpListener 认不出 WebSocket 握手（IsWebSocketRequest 恒为 false，
// AcceptWebSocketAsync 未实现），浏览器一律收到 400。这里的同名类型编译进程序后优先于框架的（CS0436），
// PrintServer 一行不改。只提供 PrintServer 调用的成员：只监听前缀端口的 127.0.0.1，读请求行和请求头，
// 握手以 101 应答，帧的收发交给 NuGet 包 System.Net.WebSockets.WebSocketProtocol。
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace System.Net
{
    internal sealed class HttpListener
    {
        private readonly ConcurrentQueue<HttpListenerContext> _contexts = new ConcurrentQueue<HttpListenerContext>();
        private readonly SemaphoreSlim _ready = new SemaphoreSlim(0);
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();
        private TcpListener _tcp;

        public List<string> Prefixes { get; } = new List<string>();

        public bool IsListening => _tcp != null;

        public void Start()
        {
            // Only the first prefix's port is used, and only the loopback address is bound,
            // whereas the framework listener registers every prefix with its own host and port.
            var tcp = new TcpListener(IPAddress.Loopback, new Uri(Prefixes[0]).Port);
            try
            {
                tcp.Start();
            }
            catch (SocketException ex)
            {
                throw new HttpListenerException(ex.ErrorCode, ex.Message);
            }
            _tcp = tcp;
            Task.Run(() => AcceptLoopAsync(tcp));
        }

        public void Stop()
        {
            // The token is cancelled for good, so after Stop a new Start accepts nothing and
            // GetContextAsync fails at once, while the framework listener can be started again
            // after Stop.
            _stop.Cancel();
            _tcp?.Stop();
            _tcp = null;
        }

        public void Close() => Stop();

        public async Task<HttpListenerContext> GetContextAsync()
        {
            await _ready.WaitAsync(_stop.Token).ConfigureAwait(false);
            _contexts.TryDequeue(out var context);
            return context;
        }

        private async Task AcceptLoopAsync(TcpListener tcp)
        {
            while (!_stop.IsCancellationRequested)
            {
                TcpClient client;
                try { client = await tcp.AcceptTcpClientAsync().ConfigureAwait(false); }
                catch (Exception) { return; }
                _ = ReadRequestAsync(client);
            }
        }

        // 逐字节读到空行为止，不多读握手之后的 WebSocket 帧。
        private async Task ReadRequestAsync(TcpClient client)
        {
            try
            {
                var stream = client.GetStream();
                var head = new StringBuilder();
                var one = new byte[1];
                while (head.Length < 4 || head.ToString(head.Length - 4, 4) != "\r\n\r\n")
                {
                    if (await stream.ReadAsync(one, 0, 1).ConfigureAwait(false) == 0) throw new EndOfStreamException();
                    head.Append((char)one[0]);
                }

                string[] lines = head.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                string[] requestLine = lines[0].Split(' ');
                var headers = new NameValueCollection();
                foreach (var line in lines.Skip(1))
                {
                    int colon = line.IndexOf(':');
                    if (colon > 0) headers.Add(line.Substring(0, colon).Trim(), line.Substring(colon + 1).Trim());
                }

                var context = new HttpListenerContext(client, new HttpListenerRequest(requestLine[0], headers));
                string path = requestLine[1].Split('?')[0].TrimEnd('/') + "/";
                if (!Prefixes.Any(p => path.StartsWith(new Uri(p).AbsolutePath, StringComparison.OrdinalIgnoreCase)))
                {
                    context.Response.StatusCode = 404;
                    context.Response.Close();
                    return;
                }
                _contexts.Enqueue(context);
                _ready.Release();
            }
            catch (Exception)
            {
                client.Close();
            }
        }
    }

    internal sealed class HttpListenerRequest
    {
        private readonly string _method;

        internal HttpListenerRequest(string method, NameValueCollection headers)
        {
            _method = method;
            Headers = headers;
        }

        public NameValueCollection Headers { get; }

        public bool IsWebSocketRequest =>
            _method == "GET"
            && (Headers["Connection"] ?? string.Empty).Split(',').Any(t => t.Trim().Equals("Upgrade", StringComparison.OrdinalIgnoreCase))
            && string.Equals(Headers["Upgrade"], "websocket", StringComparison.OrdinalIgnoreCase);
    }

    internal sealed class HttpListenerResponse
    {
        private readonly TcpClient _client;

        internal HttpListenerResponse(TcpClient client)
        {
            _client = client;
        }

        public int StatusCode { get; set; } = 200;

        public void Close()
        {
            // The reason phrase is the HttpStatusCode enum name, so 404 goes out as "NotFound"
            // rather than the framework's "Not Found".
            byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + StatusCode + " " + (HttpStatusCode)StatusCode
                + "\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
            try { _client.GetStream().Write(head, 0, head.Length); }
            finally { _client.Close(); }
        }
    }

    internal sealed class HttpListenerContext
    {
        private const string WebSocketGuid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";
        private readonly TcpClient _client;

        internal HttpListenerContext(TcpClient client, HttpListenerRequest request)
        {
            _client = client;
            Request = request;
            Response = new HttpListenerResponse(client);
        }

        public HttpListenerRequest Request { get; }

        public HttpListenerResponse Response { get; }

        public async Task<HttpListenerWebSocketContext> AcceptWebSocketAsync(string subProtocol)
        {
            // Nothing is checked before the 101 reply: a missing Sec-WebSocket-Key or a
            // subProtocol the client never offered still gets a reply, whereas the framework
            // throws a WebSocketException.
            string accept;
            using (var sha1 = SHA1.Create())
            {
                accept = Convert.ToBase64String(sha1.ComputeHash(
                    Encoding.ASCII.GetBytes(Request.Headers["Sec-WebSocket-Key"] + WebSocketGuid)));
            }
            byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n"
                + "Sec-WebSocket-Accept: " + accept + "\r\n"
                + (subProtocol == null ? string.Empty : "Sec-WebSocket-Protocol: " + subProtocol + "\r\n") + "\r\n");
            var stream = _client.GetStream();
            await stream.WriteAsync(head, 0, head.Length).ConfigureAwait(false);
            return new HttpListenerWebSocketContext(
                WebSocketProtocol.CreateFromStream(stream, true, subProtocol, WebSocket.DefaultKeepAliveInterval));
        }
    }
}

namespace System.Net.WebSockets
{
    internal sealed class HttpListenerWebSocketContext
    {
        internal HttpListenerWebSocketContext(WebSocket webSocket)
        {
            WebSocket = webSocket;
        }

        public WebSocket WebSocket { get; }
    }
}
