/*
 * Describes a document's sender by key and send time; ToString shows SentOn converted by
 * WebUtil.UnixTimeToDateTime and formatted as yyyy-MM-dd HH:mm:ss instead of the raw number, as
 * indented JSON.
 */
using System.Text.Json;

using Talrenix.FileExchangeClient.Web;

namespace Talrenix.FileExchangeClient.FileExchange.Model

{
    public class Sender
    {

        public string? Key { get; set; }
        public long SentOn { get; set; }


        public override string ToString()
        {
            var newModel = new
            {
                Key,
                SentOn = WebUtil.UnixTimeToDateTime(SentOn).ToString("yyyy-MM-dd HH:mm:ss")
            };

            var options = new JsonSerializerOptions
            {
                WriteIndented = true
            };
            return JsonSerializer.Serialize(newModel, options);
        }
    }
}
