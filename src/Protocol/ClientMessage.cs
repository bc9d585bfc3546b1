namespace SnailPrinter.Protocol
{
    /// <summary>
    /// An inbound WebSocket frame. <see cref="Command"/> is the bare command name and
    /// <see cref="DataJson"/> the payload, kept as raw JSON — decoded separately by
    /// <see cref="MessageCodec.ParseJmreportRequest"/> so the <c>printer</c> command
    /// never has to touch the jmreport shape.
    /// </summary>
    internal sealed class ClientMessage
    {
        public string Command { get; set; }
        /// <summary>
        /// Null when data is missing or JSON null. String data holds the string's content, and any
        /// other kind holds its raw JSON text.
        /// </summary>
        public string DataJson { get; set; }
    }
}
