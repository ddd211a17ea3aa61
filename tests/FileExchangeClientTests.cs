/*
 * Runs both IFileExchangeService clients against the in-memory FileExchangeStub app on a loopback
 * port. It checks that sending, searching, metadata, download, status change and alias lookup
 * return what the app stored. StartStandIn and Client are reused by FileExchangeRuleTests.
 */
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Logging.Abstractions;
using Talrenix.FileExchangeClient.FileExchange;

namespace Tests;

public class FileExchangeClientTests
{
    // The stand-in from stubs/FileExchange on a free loopback port.
    internal static async Task<WebApplication> StartStandIn()
    {
        // Port 0 lets the system pick a free port, and the tests read the bound address back from
        // Urls after start.
        var app = FileExchangeStub.Program.Build(new[] { "--urls", "http://127.0.0.1:0" });
        await app.StartAsync();
        return app;
    }

    /// <summary>
    /// kind is a class name from nameof, so the same theory data picks either client with identical
    /// credentials.
    /// </summary>
    internal static IFileExchangeService Client(string kind, string url) => kind == nameof(FileExchangeService)
        ? new FileExchangeService(NullLogger.Instance, url, "user", "secret", null, "key")
        : new WebReqFileExchangeService(NullLogger.Instance, url, "user", "secret", "key");

    [Theory]
    [InlineData(nameof(FileExchangeService))]
    [InlineData(nameof(WebReqFileExchangeService))]
    public async Task EachOperationRoundTripsThroughTheStandIn(string kind)
    {
        await using var standIn = await StartStandIn();
        var client = Client(kind, standIn.Urls.Single());
        byte[] xml = Encoding.UTF8.GetBytes("<Customers/>");

        var customers = await client.SendDocumentAsync(xml, "CVR:12345678", "P1", "CUST", "customers.xml");
        var report = await client.SendDocumentAsync(new byte[] { 1, 2, 3 }, "P2", "P1", "STOCK", "report");
        // The arguments run data, receiver, sender, data stream, file name. customers.xml gives
        // text/xml, and 12 is the byte length of <Customers/>.
        Assert.Equal(("New", "P1", "CVR:12345678", "CUST", "text/xml", "customers.xml", 12),
            (customers.Status, customers.Sender!.Key, customers.Receiver!.Key, customers.DataStream!.Key, customers.DataStream.MimeType, customers.File!.Name, customers.File.Size));

        Assert.Equal(2, (await client.SearchDocumentsAsync(partner: "P1")).Count());
        Assert.Equal(report.Id, Assert.Single(await client.SearchDocumentsAsync(partner: "P2")).Id);
        Assert.Equal(customers.Id, Assert.Single(await client.SearchDocumentsAsync(dataStream: "CUST")).Id);
        // sentAfter is exclusive: one second before the first send finds both documents, and the
        // report's own send time finds none.
        Assert.Equal(2, (await client.SearchDocumentsAsync(sentAfter: customers.Sender.SentOn - 1)).Count());
        Assert.Empty(await client.SearchDocumentsAsync(sentAfter: report.Sender!.SentOn));
        Assert.Equal(2, (await client.SearchDocumentsAsync(status: "New")).Count());

        var metaData = await client.GetDocumentMetaData(customers.Id!, "CVR:12345678");
        Assert.Equal((customers.Id, "customers.xml", "P1"), (metaData.Id, metaData.File!.Name, metaData.Sender!.Key));

        var file = await client.DownloadFile(customers.Id!);
        Assert.Equal(("customers.xml", 12), (file.Name, file.Size));
        Assert.Equal(xml, file.Data);
        file = await client.DownloadFile(report.Id!);
        // The report was sent without an extension, so the app stored application/octet-stream; it
        // still downloads as report.bin.
        Assert.Equal(("report.bin", 3), (file.Name, file.Size));
        Assert.Equal(new byte[] { 1, 2, 3 }, file.Data);

        Assert.True(await client.ChangeDocumentStatus(customers.Id!, "CVR:12345678", "accepted"));
        Assert.True(await client.ChangeDocumentStatus(report.Id!, "P2", "REJECTED", "receipt.txt", Encoding.UTF8.GetBytes("no")));
        // The app stores and matches status exactly as given, so these searches show the client
        // sent Accepted and Rejected.
        Assert.Equal(customers.Id, Assert.Single(await client.SearchDocumentsAsync(status: "Accepted")).Id);
        Assert.Equal(report.Id, Assert.Single(await client.SearchDocumentsAsync(status: "Rejected")).Id);

        // P1's GLN aliases are read from aliases.json next to the app.
        Assert.Equal(new[] { "5790000000001", "5790000000002" }, await client.GetAliasesForPartner("P1", "GLN"));
    }
}
