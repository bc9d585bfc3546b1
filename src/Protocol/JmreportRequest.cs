namespace SnailPrinter.Protocol
{
    /// <summary>The <c>data</c> payload of a <c>jmreport</c> message.</summary>
    internal sealed class JmreportRequest
    {
        /// <summary>
        /// A numeric id arrives as its raw JSON text. A missing id is null.
        /// </summary>
        public string Id { get; set; }
        public string Url { get; set; }
    }
}
