/*
 * Plain model of a document's data stream, holding a key and a MIME type, whose ToString renders
 * it as indented JSON through System.Text.Json.
 */
using System.Text.Json;

namespace Talrenix.FileExchangeClient.FileExchange.Model

{
    public class DataStream
    {
        public string? Key { get; set; }
        public string? MimeType { get; set; }

        public override string ToString()
        {
            var options = new JsonSerializerOptions
            {
                WriteIndented = true
            };
            return JsonSerializer.Serialize(this, options);
        }

    }
}
