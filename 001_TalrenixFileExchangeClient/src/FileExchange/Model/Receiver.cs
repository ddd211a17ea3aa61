/*
 * Describes a document's receiver by key, original identifier and optional read time, the read
 * time kept as a raw number; ToString serializes the object itself as indented JSON.
 */
using System.Text.Json;

namespace Talrenix.FileExchangeClient.FileExchange.Model

{
    public class Receiver
    {
        public string? Key { get; set; }
        public string? OriginalIdentifier { get; set; }
        public long? ReadOn { get; set; }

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
