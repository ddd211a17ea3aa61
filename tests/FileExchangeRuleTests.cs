/*
 * Checks rules of the FileExchange client library that need no document flow. It covers the
 * credential checks in the constructors and a failing download of an unknown id for both clients.
 * It also checks how the ToString previews of Document and DocumentFile cut long data and print
 * send times.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Talrenix.FileExchangeClient.FileExchange;
using Talrenix.FileExchangeClient.FileExchange.Model;
using Talrenix.FileExchangeClient.Web;

namespace Tests;

public class FileExchangeRuleTests
{
    [Fact]
    public void RestClientNeedsATokenOrAUserNameAndPassword()
    {
        // A user name with a null password and no token is rejected, as is a service given only a
        // URL.
        Assert.Throws<ArgumentException>(() => new RestClient(NullLogger.Instance, "http://127.0.0.1/", "user", null));
        Assert.Throws<ArgumentException>(() => new FileExchangeService(NullLogger.Instance, "http://127.0.0.1/"));
    }

    [Theory]
    [InlineData(nameof(FileExchangeService))]
    [InlineData(nameof(WebReqFileExchangeService))]
    public async Task DownloadOfAnUnknownIdThrows(string kind)
    {
        await using var standIn = await FileExchangeClientTests.StartStandIn();
        var client = FileExchangeClientTests.Client(kind, standIn.Urls.Single());

        await Assert.ThrowsAnyAsync<Exception>(() => client.DownloadFile("unknown"));
    }

    [Fact]
    public void PreviewsCutLongData()
    {
        byte[] data = Enumerable.Range(0, 30).Select(x => (byte)x).ToArray();
        var document = new Document
        {
            File = new DocumentFile { Name = "a.xml", Size = 30, Data = data },
            Sender = new Sender { Key = "P1", SentOn = 90 }
        };

        string preview = document.ToString();
        // A Document preview keeps 20 bytes of file data, while the file's own preview keeps 10.
        Assert.Contains(BitConverter.ToString(data, 0, 20) + "... (truncated for preview)", preview);
        Assert.DoesNotContain(BitConverter.ToString(data, 0, 21), preview);
        // SentOn 90 is printed as 90 seconds after the Unix epoch.
        Assert.Contains("1970-01-01 00:01:30", preview);

        preview = document.File.ToString();
        Assert.Contains(BitConverter.ToString(data, 0, 10) + "... (truncated for preview)", preview);
        Assert.DoesNotContain(BitConverter.ToString(data, 0, 11), preview);
        Assert.Contains("\"Data\": \"00-01\"", new DocumentFile { Name = "b", Data = new byte[] { 0, 1 } }.ToString());
        Assert.Contains("{NO DATA}", new Document().ToString());
    }
}
