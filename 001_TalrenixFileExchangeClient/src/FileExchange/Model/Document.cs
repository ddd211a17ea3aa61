/*
 * Holds one document's metadata as the service returns it, with nested data stream, file, receiver
 * and sender parts; ToString builds a preview copy rendered as indented JSON.
 */
using System.Text.Json;

using Talrenix.FileExchangeClient.Web;

namespace Talrenix.FileExchangeClient.FileExchange.Model

{
    public class Document
    {
        public DataStream? DataStream { get; set; }

        public DocumentFile? File { get; set; }

        public string? Id { get; set; }

        public Receiver? Receiver { get; set; }

        public Sender? Sender { get; set; }

        public string? Status { get; set; }

        /// <summary>
        /// The preview replaces Sender.SentOn with a yyyy-MM-dd HH:mm:ss string from
        /// WebUtil.UnixTimeToDateTime and shortens the file data: a 30-byte payload shows its first
        /// 20 bytes as dashed hex pairs plus "... (truncated for preview)", while absent data shows
        /// "{NO DATA}", as does an absent file part; an absent sender part shows null values.
        /// </summary>
        public override string ToString()
        {
            var senderNewModel = new
            {
                Key = Sender?.Key,
                SentOn = Sender != null ? WebUtil.UnixTimeToDateTime(Sender.SentOn).ToString("yyyy-MM-dd HH:mm:ss") : null
            };

            var newModel = new
            {
                DataStream,
                File = new
                {
                    Name = File?.Name,
                    Size = File?.Size,
                    Data = File?.Data != null ?
                        (File.Data.Length > 20 ? BitConverter.ToString(File.Data, 0, 20) + "... (truncated for preview)" : BitConverter.ToString(File.Data)) :
                        "{NO DATA}"
                },
                Id,
                Receiver,
                Sender = senderNewModel,
                Status
            };

            var options = new JsonSerializerOptions
            {
                WriteIndented = true
            };
            return JsonSerializer.Serialize(newModel, options);
        }

    }
}
