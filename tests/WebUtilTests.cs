/*
 * Pins the behaviour of the static WebUtil helpers shared by the file-exchange clients. These
 * cover query-string merging, MIME-type and file-name lookups, Unix-time conversion and
 * status-word casing. The last test checks the text dumps of outgoing HttpClient and
 * HttpWebRequest messages, which must hide credential headers. They must also leave an
 * HttpWebRequest body still writable after the dump.
 */
using System.Net;
using System.Net.Http.Headers;
using Talrenix.FileExchangeClient.Web;

namespace Tests;

public class WebUtilTests
{
    [Fact]
    public void AddQueryStringDropsNullsAndMergesIntoTheExistingQuery()
    {
        // A null value is dropped, not written as an empty parameter, and the space is
        // form-encoded as '+'.
        Assert.Equal("document?partner=A+B", WebUtil.AddQueryString("document", new Dictionary<string, string?> { ["partner"] = "A B", ["status"] = null }));
        Assert.Equal("document/7?a=1&partner=P", WebUtil.AddQueryString("document/7?a=1", new Dictionary<string, string?> { ["partner"] = "P" }));
        // An existing key is overwritten in place, and a null value leaves the existing "a=1"
        // untouched. An absolute URL comes back with its default port written out as ":80".
        Assert.Equal("http://host:80/api/document?a=1&partner=P",
            WebUtil.AddQueryString("http://host/api/document?a=1&partner=X", new Dictionary<string, string?> { ["partner"] = "P", ["a"] = null }));
    }

    [Theory]
    [InlineData("application/pdf", ".pdf")]
    [InlineData("text/plain", ".txt")]
    [InlineData("text/xml", ".xml")]
    [InlineData("image/png", ".png")]
    [InlineData("application/x-unknown", null)]
    public void MimeTypeGivesFileExtension(string mimeType, string? extension)
    {
        Assert.Equal(extension, WebUtil.GetFileExtensionFromMimeType(mimeType));
    }

    [Theory]
    [InlineData("attachment; filename=\"a.pdf\"", "a.pdf")]
    [InlineData("attachment; filename=\"my report.txt\"", "my report.txt")]
    [InlineData("\"my report.txt\"", "my report.txt")]
    [InlineData(null, "FILE_NAME_MISSING")]
    public void FileNameComesFromContentDisposition(string? contentDisposition, string fileName)
    {
        var response = new HttpResponseMessage { Content = new ByteArrayContent(new byte[1]) };
        if (contentDisposition != null)
        {
            response.Content.Headers.TryAddWithoutValidation("Content-Disposition", contentDisposition);
        }

        Assert.Equal(fileName, WebUtil.GetFileNameFromContentDisposition(response));
    }

    [Fact]
    public void UnixTimeConvertsBothWays()
    {
        // One minute thirty seconds past the epoch is 90 seconds, and an unparseable string falls
        // back to 0 instead of throwing.
        Assert.Equal(90, WebUtil.DateTimeStringToUnixLong("1970-01-01T00:01:30Z"));
        Assert.Equal(0, WebUtil.DateTimeStringToUnixLong("not a date"));
        Assert.Equal(new DateTime(1970, 1, 1, 0, 1, 30, DateTimeKind.Utc), WebUtil.UnixTimeToDateTime(90));
        Assert.Equal(DateTimeKind.Utc, WebUtil.UnixTimeToDateTime(90).Kind);
    }

    [Fact]
    public void CapitalizeFirstLetterNormalisesStatusWords()
    {
        // The input is trimmed, then the first letter is upper-cased and the rest lower-cased.
        Assert.Equal("Accepted", WebUtil.CapitalizeFirstLetter(" aCCEPTED "));
        // Whitespace-only input comes back unchanged, untrimmed.
        Assert.Equal("  ", WebUtil.CapitalizeFirstLetter("  "));
        Assert.Null(WebUtil.CapitalizeFirstLetter(null));
    }

    [Fact]
    public void RequestDumpsRedactCredentials()
    {
        using var client = new HttpClient { BaseAddress = new Uri("http://host/api/") };
        var message = new HttpRequestMessage(HttpMethod.Post, "document") { Content = new StringContent("hello") };
        message.Headers.Authorization = new AuthenticationHeaderValue("Basic", "c2VjcmV0");
        message.Headers.Add("X-TALRENIX-CIP-API-KEY", "key123");
        string dump = WebUtil.GetHttpRequestMessageAsString(client, message);
        // The relative "document" URI is resolved against the client's BaseAddress in the dump.
        Assert.Contains("POST http://host/api/document", dump);
        Assert.Contains("Authorization: [REDACTED]", dump);
        // Both the Authorization value and the API-key header value are replaced by "[REDACTED]".
        Assert.Contains("X-TALRENIX-CIP-API-KEY: [REDACTED]", dump);
        Assert.Contains("hello", dump);
        Assert.DoesNotContain("c2VjcmV0", dump);
        Assert.DoesNotContain("key123", dump);

#pragma warning disable SYSLIB0014 // WebReqFileExchangeService is built on HttpWebRequest
        // WebRequest.CreateHttp is obsolete (SYSLIB0014), so the warning is suppressed just around
        // this call.
        var request = WebRequest.CreateHttp("http://host/api/alias");
#pragma warning restore SYSLIB0014
        request.Headers["Authorization"] = "Basic c2VjcmV0";
        request.Headers["x-other-api-key"] = "key123";
        dump = WebUtil.GetHttpWebRequestAsString(request);
        // HttpWebRequest defaults to GET when no method is set.
        Assert.Contains("GET http://host/api/alias", dump);
        Assert.Contains("Authorization: [REDACTED]", dump);
        // A second key header with a different name is redacted as well.
        Assert.Contains("x-other-api-key: [REDACTED]", dump);
        Assert.DoesNotContain("key123", dump);

        // A text body is dumped before it is written, and can still be written afterwards.
        request.Method = "POST";
        request.ContentType = "text/plain";
        // ContentLength 5 matches the five UTF-8 bytes written below. The dump shows "{RAW DATA}"
        // in place of the body, and the write afterwards proves that dumping did not use up the
        // request stream.
        request.ContentLength = 5;
        Assert.Contains("{RAW DATA}", WebUtil.GetHttpWebRequestAsString(request));
        request.GetRequestStream().Write("hello"u8);
    }
}
