/*
 * Carries a downloaded file's name, the size reported by the response headers and the raw bytes;
 * ToString gives an indented JSON preview.
 */
using System.Text.Json;

namespace Talrenix.FileExchangeClient.FileExchange.Model

{
    public class DocumentFile
    {
        public string Name { get; set; }
        public int Size { get; set; }
        public byte[] Data { get; set; }

        public override string ToString()
        {
            // Payloads over 20 bytes show only their first 10 bytes as hex, so 25 bytes give ten
            // pairs plus the truncation note; up to 20 bytes are shown whole, and null shows as
            // empty.
            string? dataValue = Data != null && Data.Length > 20 ?
                           BitConverter.ToString(Data, 0, 10) + "... (truncated for preview)" :
                           BitConverter.ToString(Data ?? Array.Empty<byte>());

            var options = new JsonSerializerOptions
            {
                WriteIndented = true
            };

            var newModel = new
            {
                Name,
                Size,
                Data = dataValue
            };

            return JsonSerializer.Serialize(newModel, options);
        }
    }
}
