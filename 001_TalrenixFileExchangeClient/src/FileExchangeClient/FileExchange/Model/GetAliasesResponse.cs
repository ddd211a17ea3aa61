/*
 * Carries a list of alias strings and prints itself as indented JSON, keeping the property name
 * Aliases as declared.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace FileExchangeClient.FileExchange.Model
{
    public class GetAliasesResponse
    {
        public IEnumerable<string> Aliases { get; set; }

        public override string ToString()
        {
            return JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
        }
    }
}
