/*
 * Runs a real PrintServer on a free loopback port for each test. The tests talk to it the way the
 * ERP page does, over a WebSocket at /printer with an allowed Origin, and also with hand-written
 * HTTP. xUnit builds the class once per test, so every test gets its own server, which Dispose
 * shuts down.
 */
using System;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SnailPrinter.Server;
using SnailPrinter.Ui;
using Xunit;

namespace SnailPrinter.Tests
{
    [Collection("printer")]
    public class PrintServerTests : IDisposable
    {
        private readonly int _port;
        private readonly PrintServer _server;

        public PrintServerTests()
        {
            // Binding to port 0 lets the OS pick a free port. The probe is stopped at once so the
            // server can bind that number itself.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            _port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // Every profile's base URL is passed as an allowed origin, which includes the Origin
            // that AskAsync sends.
            _server = new PrintServer(_port, ServerProfile.All.Select(p => p.BaseUrl));
            _server.Start();
        }

        public void Dispose() => _server.Dispose();

        private async Task<string> AskAsync(string message)
        {
            using (var socket = new ClientWebSocket())
            {
                socket.Options.SetRequestHeader("Origin", "https://erp.example");
                await socket.ConnectAsync(new Uri("ws://127.0.0.1:" + _port + "/printer"), CancellationToken.None);
                await socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(message)),
                    WebSocketMessageType.Text, true, CancellationToken.None);
                // Only one receive of up to 8192 bytes is read, so each reply checked here must
                // arrive whole within that size.
                var buffer = new byte[8192];
                var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                return Encoding.UTF8.GetString(buffer, 0, result.Count);
            }
        }

        private string StatusLine(string headers)
        {
            using (var client = new TcpClient("127.0.0.1", _port))
            {
                var stream = client.GetStream();
                // Each header line passed in must end with CRLF. The final CRLF closes the header
                // block, and only the status line of the response is read back.
                byte[] request = Encoding.ASCII.GetBytes("GET /printer HTTP/1.1\r\nHost: 127.0.0.1\r\n" + headers + "\r\n");
                stream.Write(request, 0, request.Length);
                return new StreamReader(stream).ReadLine();
            }
        }

        [Fact]
        public async Task PrinterRepliesWithTheDefaultPrintersName()
        {
            string name = new PrinterSettings().PrinterName;
            Assert.False(string.IsNullOrEmpty(name));
            Assert.Equal("{\"command\":\"printer\",\"data\":\"" + name + "\"}", await AskAsync("{\"command\":\"printer\"}"));
        }

        [Fact]
        public async Task JmreportPrintsThePagesOrRepliesWithTheServersMessage()
        {
            var printed = new PrintedPages();
            using (var bill = new BillServer(TestPdf.Build((226.77, 283.46), (164.41, 113.39))))
            {
                string reply = await AskAsync("{\"command\":\"jmreport\",\"data\":{\"id\":\"1001\",\"url\":\"" + bill.Url + "\"}}");
                // The data field is itself a JSON string that holds the result object, hence the
                // doubled escaping. The printed page count is checked afterwards through
                // PrintedPages.
                Assert.Equal("{\"command\":\"jmreport\",\"data\":\"{\\\"id\\\":\\\"1001\\\",\\\"success\\\":true}\"}", reply);
            }
            Assert.Equal(2, printed.WaitFor(2).Count);

            using (var bill = new BillServer(Encoding.UTF8.GetBytes("{\"msg\":\"票据不存在\"}"), "application/json"))
            {
                // A numeric id comes back as the string "1002", and the msg text of the JSON body
                // appears in the failure message.
                string reply = await AskAsync("{\"command\":\"jmreport\",\"data\":{\"id\":1002,\"url\":\"" + bill.Url + "\"}}");
                Assert.Equal("{\"command\":\"jmreport\",\"data\":\"{\\\"id\\\":\\\"1002\\\",\\\"message\\\":"
                    + "\\\"服务端返回的不是 PDF：票据不存在\\\",\\\"success\\\":false}\"}", reply);

                // Over one 8 KiB receive chunk, with the id's first character split across the boundary.
                string head = "{\"command\":\"jmreport\",\"data\":{\"pad\":\"";
                // The pad is sized so that head, the a's and the eight characters before the id
                // fill exactly 8191 bytes. The id's first character, three bytes in UTF-8, then
                // starts at byte 8191, and its other two bytes fall in the next 8 KiB chunk. An
                // intact id in the reply shows the server decodes the whole message, not each
                // chunk on its own.
                reply = await AskAsync(head + new string('a', 8191 - head.Length - 8) + "\",\"id\":\"单据一\",\"url\":\"" + bill.Url + "\"}}");
                Assert.Contains("{\\\"id\\\":\\\"单据一\\\",", reply);
            }
        }

        [Fact]
        public void RefusesForeignOriginsAndPlainHttp()
        {
            // A GET without upgrade headers gets 400. A complete WebSocket handshake whose Origin
            // is not a profile base URL gets 403.
            Assert.StartsWith("HTTP/1.1 400 ", StatusLine(string.Empty));
            Assert.StartsWith("HTTP/1.1 403 ", StatusLine("Connection: Upgrade\r\nUpgrade: websocket\r\nSec-WebSocket-Version: 13\r\n"
                + "Sec-WebSocket-Key: dGhlIHNhbXBsZSBub25jZQ==\r\nOrigin: https://evil.example\r\n"));
        }

        [Fact]
        public void ASecondServerOnATakenPortThrowsPortInUse()
        {
            // The constructor's server still holds the port, so Start on the second server throws
            // with the same text that DescribePortInUse gives.
            using (var second = new PrintServer(_port, ServerProfile.All.Select(p => p.BaseUrl)))
            {
                var ex = Assert.Throws<PortInUseException>(() => second.Start());
                Assert.Equal(PrintServer.DescribePortInUse(_port), ex.Message);
            }
        }
    }
}
