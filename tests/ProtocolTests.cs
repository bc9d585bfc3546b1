/*
 * Tests MessageCodec, which turns WebSocket text into a command plus raw data JSON. It also reads
 * a jmreport request's id and url, and builds the exact reply strings the page expects.
 */
using SnailPrinter.Protocol;
using Xunit;

namespace SnailPrinter.Tests
{
    public class ProtocolTests
    {
        /// <summary>
        /// Null comes back for null or blank text, invalid JSON, a non-object, a missing command or
        /// a non-string command.
        /// </summary>
        [Theory]
        [InlineData(null)]
        [InlineData("  ")]
        [InlineData("{command:printer}")]
        [InlineData("[\"printer\"]")]
        [InlineData("{\"data\":{}}")]
        [InlineData("{\"command\":7}")]
        public void ParseClientMessageRejectsWhatIsNotAnObjectWithAStringCommand(string text)
        {
            Assert.Null(MessageCodec.ParseClientMessage(text));
        }

        /// <summary>
        /// Object data is kept as its raw JSON text, and string data is unwrapped to the JSON
        /// inside it, so both forms give the same DataJson. Null or absent data gives null.
        /// </summary>
        [Theory]
        [InlineData("{\"command\":\"jmreport\",\"data\":{\"id\":1}}", "{\"id\":1}")]
        [InlineData("{\"command\":\"jmreport\",\"data\":\"{\\\"id\\\":1}\"}", "{\"id\":1}")]
        [InlineData("{\"command\":\"printer\",\"data\":null}", null)]
        [InlineData("{\"command\":\"printer\"}", null)]
        public void ParseClientMessageKeepsDataAsRawJson(string text, string dataJson)
        {
            var message = MessageCodec.ParseClientMessage(text);
            Assert.Equal(dataJson, message.DataJson);
        }

        [Fact]
        public void ParseJmreportRequestReadsTheIdAsTextAndRejectsNonObjects()
        {
            // A numeric id becomes its text and a non-string url becomes null. A missing id leaves
            // Id null on a request that is not null, while an array or malformed JSON gives no
            // request at all.
            var byNumber = MessageCodec.ParseJmreportRequest("{\"id\":1001,\"url\":\"http://a/b.pdf\"}");
            Assert.Equal("1001", byNumber.Id);
            Assert.Equal("http://a/b.pdf", byNumber.Url);

            var byString = MessageCodec.ParseJmreportRequest("{\"id\":\"XS-7\",\"url\":5}");
            Assert.Equal("XS-7", byString.Id);
            Assert.Null(byString.Url);

            Assert.Null(MessageCodec.ParseJmreportRequest("{\"url\":\"x\"}").Id);
            Assert.Null(MessageCodec.ParseJmreportRequest("[1]"));
            Assert.Null(MessageCodec.ParseJmreportRequest("{oops"));
        }

        [Fact]
        public void RepliesHaveTheExactTextThePageExpects()
        {
            // A null name or id is written as an empty string. The jmreport data is a JSON-encoded
            // string with its keys in the order id, message, success.
            Assert.Equal("{\"command\":\"printer\",\"data\":\"\"}", MessageCodec.BuildPrinterReply(null));
            Assert.Equal("{\"command\":\"printer\",\"data\":\"票据机\"}", MessageCodec.BuildPrinterReply("票据机"));
            Assert.Equal("{\"command\":\"jmreport\",\"data\":\"{\\\"id\\\":\\\"\\\",\\\"success\\\":true}\"}",
                MessageCodec.BuildJmreportSuccessReply(null));
            Assert.Equal("{\"command\":\"jmreport\",\"data\":\"{\\\"id\\\":\\\"9\\\",\\\"message\\\":\\\"缺纸\\\",\\\"success\\\":false}\"}",
                MessageCodec.BuildJmreportFailureReply("9", "缺纸"));
        }
    }
}
