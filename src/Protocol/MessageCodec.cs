/*
 * Translates between WebSocket text frames and the program's request and reply objects.
 * ParseClientMessage reads the outer envelope and keeps data as raw text. ParseJmreportRequest
 * decodes that text in a second pass, only for the jmreport command. Replies are built in the same
 * two levels: BuildInner writes the id/message/success object, and BuildOuter embeds that text as
 * a JSON string under data. The parsers return null on malformed input rather than throwing.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace SnailPrinter.Protocol
{
    /// <summary>
    /// Decodes inbound WebSocket frames and builds outbound ones.
    /// </summary>
    internal static class MessageCodec
    {
        // Relaxed escaping keeps non-ASCII text in replies readable instead of \uXXXX.
        private static readonly JsonWriterOptions WriterOptions = new JsonWriterOptions
        {
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        };

        /// <summary>
        /// These names are compared with == by the dispatcher, so matching is exact and
        /// case-sensitive; they are also written into each reply's command field.
        /// </summary>
        public const string CommandPrinter = "printer";
        public const string CommandJmreport = "jmreport";

        /// <summary>Null when the text is not a JSON object carrying a string command.</summary>
        public static ClientMessage ParseClientMessage(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            JsonDocument doc;
            try
            {
                doc = JsonDocument.Parse(text);
            }
            catch (JsonException)
            {
                // Malformed JSON yields null, and the dispatcher drops such a frame without
                // replying.
                return null;
            }

            // The document is disposed on every path after this point, so every value is taken out
            // as a string before returning.
            using (doc)
            {
                JsonElement root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object) return null;

                JsonElement command;
                if (!root.TryGetProperty("command", out command) ||
                    command.ValueKind != JsonValueKind.String) return null;

                string dataJson = null;
                JsonElement data;
                // A missing or null data field leaves DataJson null. A string value is unwrapped,
                // so data sent as an object and data sent as the JSON text of that object give the
                // same DataJson. Any other kind keeps its raw JSON.
                if (root.TryGetProperty("data", out data) &&
                    data.ValueKind != JsonValueKind.Null &&
                    data.ValueKind != JsonValueKind.Undefined)
                {
                    dataJson = data.ValueKind == JsonValueKind.String
                        ? data.GetString()
                        : data.GetRawText();
                }

                return new ClientMessage { Command = command.GetString(), DataJson = dataJson };
            }
        }

        /// <summary>Null when the payload is not a JSON object.</summary>
        public static JmreportRequest ParseJmreportRequest(string dataJson)
        {
            // DataJson is null when the frame had no data, so such a request parses to null here.
            if (string.IsNullOrWhiteSpace(dataJson)) return null;
            JsonDocument doc;
            try
            {
                doc = JsonDocument.Parse(dataJson);
            }
            catch (JsonException)
            {
                return null;
            }

            using (doc)
            {
                JsonElement root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object) return null;
                // A missing or non-string url becomes null, which DownloadAsync later rejects as a
                // missing address.
                return new JmreportRequest
                {
                    Id = ReadIdAsString(root),
                    Url = root.TryGetProperty("url", out JsonElement url) &&
                          url.ValueKind == JsonValueKind.String ? url.GetString() : null,
                };
            }
        }

        private static string ReadIdAsString(JsonElement root)
        {
            if (!root.TryGetProperty("id", out JsonElement id)) return null;
            // Ids keep their JSON spelling: 42 becomes "42", and 1.50 stays "1.50" rather than
            // being normalised. A boolean, object or array becomes its raw text.
            switch (id.ValueKind)
            {
                case JsonValueKind.String: return id.GetString();
                case JsonValueKind.Number: return id.GetRawText();
                case JsonValueKind.Undefined:
                case JsonValueKind.Null: return null;
                default: return id.GetRawText();
            }
        }

        /// <summary>The <c>printer</c> reply: default printer name, or "" when none set.</summary>
        public static string BuildPrinterReply(string printerName)
        {
            // A null name is written as an empty string, so data is always a string value.
            return BuildOuter(CommandPrinter, printerName ?? string.Empty);
        }

        /// <summary>The <c>jmreport</c> success reply. Deliberately carries no <c>message</c> key.</summary>
        public static string BuildJmreportSuccessReply(string id)
        {
            return BuildOuter(CommandJmreport, BuildInner(id, null, success: true));
        }

        /// <summary>The <c>jmreport</c> failure reply, carrying the error message.</summary>
        public static string BuildJmreportFailureReply(string id, string message)
        {
            return BuildOuter(CommandJmreport, BuildInner(id, message, success: false));
        }

        /// <summary>
        /// data is always written as a JSON string value, so an inner reply object is embedded as
        /// escaped text rather than nested; a reader must parse data a second time to reach id and
        /// success.
        /// </summary>
        private static string BuildOuter(string command, string data)
        {
            using (var stream = new MemoryStream())
            {
                using (var writer = new Utf8JsonWriter(stream, WriterOptions))
                {
                    writer.WriteStartObject();
                    writer.WriteString("command", command);
                    writer.WriteString("data", data);
                    writer.WriteEndObject();
                }
                // The writer's using block has already ended, which flushes its buffered output
                // into the stream; reading the stream before that could return incomplete JSON.
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        private static string BuildInner(string id, string message, bool success)
        {
            using (var stream = new MemoryStream())
            {
                using (var writer = new Utf8JsonWriter(stream, WriterOptions))
                {
                    writer.WriteStartObject();
                    // A null id is written as "", and the keys come out in the order id, message
                    // (failures only), success.
                    writer.WriteString("id", id ?? string.Empty);
                    if (message != null) writer.WriteString("message", message);
                    writer.WriteBoolean("success", success);
                    writer.WriteEndObject();
                }
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }
    }
}
