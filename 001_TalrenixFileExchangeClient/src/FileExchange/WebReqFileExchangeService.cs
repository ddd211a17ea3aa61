/*
 * Wraps each operation of the document-exchange service in one synchronous HttpWebRequest call. A
 * method builds a query dictionary and turns it into a URL under the normalized base URL with
 * WebUtil.AddQueryString. It then stamps the shared header set through AddCommonRequestHeaders,
 * sends the request and reads the reply. JSON replies are mapped onto the model types with
 * Newtonsoft.Json, while uploads, status attachments and downloads carry raw bytes. Credentials
 * are encoded once in the constructor and reused by every request, and each method runs inside a
 * logger scope named after it and returns an already completed Task.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

using Microsoft.Extensions.Logging;

using Newtonsoft.Json;

using Talrenix.FileExchangeClient.FileExchange.Model;
using Talrenix.FileExchangeClient.Web;

namespace Talrenix.FileExchangeClient.FileExchange
{
    public class WebReqFileExchangeService : IFileExchangeService
    {
        private const string APIKEYNAME = "X-TALRENIX-CIP-API-KEY";

        private readonly ILogger _logger;
        private readonly string _baseUrl;
        private readonly string _username;
        private readonly string _password;
        private readonly Encoding ISOAuthEncoding = Encoding.GetEncoding("ISO-8859-1");
        private readonly string authEncoded = string.Empty;
        private readonly string _apiKey = string.Empty;

        public WebReqFileExchangeService(ILogger logger, string baseUrl, string username, string password, string? apiKey = null)
        {
            // Forces a trailing slash so plain concatenation forms paths: a base ending in "/api"
            // becomes ".../api/", so "document/" + "42" gives ".../api/document/42" rather than
            // ".../apidocument/42".
            _baseUrl = baseUrl.EndsWith("/") ? baseUrl : baseUrl + "/";
            _username = username;
            _password = password;
            _logger = logger;

            // A null or empty key leaves _apiKey empty, so requests go out without the API key
            // header.
            if (apiKey != null && !String.IsNullOrEmpty(apiKey))
            {
                _apiKey = apiKey;
                _logger.LogTrace("API key was provided");
            }

            // Basic authentication value: base64 of the ISO-8859-1 bytes of "username:password",
            // computed once and reused by AddCommonRequestHeaders for every request.
            authEncoded = Convert.ToBase64String(ISOAuthEncoding.GetBytes(_username + ":" + _password));
        }

        /// <summary>
        /// Sends PATCH document/{id} with status, partner and filename as query values, and the
        /// attachment bytes as the body when one is given; returns true only for a 204 No Content
        /// reply.
        /// </summary>
        public Task<bool> ChangeDocumentStatus(string id, string partner, string status, string? filename = null, byte[]? attachment = null)
        {
            using (_logger.BeginScope(nameof(WebReqFileExchangeService) + ".ChangeDocumentStatus"))
            {
                status = WebUtil.CapitalizeFirstLetter(status); // We capitalize the status to be consistent.

                Dictionary<string, string?> queryParams = new()
                {
                    [nameof(status)] = status,
                    [nameof(partner)] = partner,
                    [nameof(filename)] = filename
                };

                string fullUrl = WebUtil.AddQueryString(_baseUrl + "document/" + id, queryParams);
                _logger.LogTrace("ChangeDocumentStatus: " + fullUrl);

                HttpWebRequest req = WebRequest.CreateHttp(fullUrl);
                AddCommonRequestHeaders(ref req);

                req.Method = "PATCH";

                // Without an attachment the PATCH has no body; with one, the length is set before
                // the request stream is opened.
                if (attachment != null)
                {
                    req.ContentType = "application/octet-stream";
                    req.ContentLength = attachment.Length;

                    using Stream postStream = req.GetRequestStream();
                    postStream.Write(attachment, 0, attachment.Length);
                    postStream.Close();
                }
                
                // HttpWebRequest.GetResponse throws a WebException for error statuses, so the
                // false branch below is reached only by replies such as 200 that succeed but are
                // not 204.
                HttpWebResponse resp = (HttpWebResponse)req.GetResponse();
                using (Stream stream = resp.GetResponseStream())
                using (StreamReader reader = new StreamReader(stream))
                {
                    // The body is drained and discarded; only the status code decides the result.
                    _ = reader.ReadToEnd();
                    if (resp.StatusCode != HttpStatusCode.NoContent)
                    {
                        _logger.LogError($"Failed to change status of document {id} to {status} for partner {partner}. Received status code: {resp.StatusCode} (Expected: {HttpStatusCode.NoContent})");
                        return Task.FromResult(false);
                    }

                    return Task.FromResult(true);
                }

            }
        }

        /// <summary>
        /// Fetches document/{id}/file with no query values and returns the raw bytes with a name
        /// and size taken from the response headers.
        /// </summary>
        public Task<DocumentFile> DownloadFile(string id)
        {
            using (_logger.BeginScope(nameof(WebReqFileExchangeService) + ".DownloadFile"))
            {
                _logger.LogTrace("DownloadFile: document/" + id + "/file");

                string fullUrl = WebUtil.AddQueryString(_baseUrl + "document/" + id + "/file", new Dictionary<string, string?>());

                HttpWebRequest req = WebRequest.CreateHttp(fullUrl);
                AddCommonRequestHeaders(ref req);

                _logger.LogDebug(WebUtil.GetHttpWebRequestAsString(req));
                HttpWebResponse resp = (HttpWebResponse)req.GetResponse();

                byte[] fileBytes;
                using (var memoryStream = new MemoryStream())
                {
                    using (Stream? responseStream = resp.GetResponseStream())
                    {

                        // A missing stream is raised as FileNotFoundException rather than returned
                        // as an empty file.
                        if (responseStream == null)
                        {
                            throw new FileNotFoundException("Received response stream was null.");
                        }
                        responseStream.CopyTo(memoryStream);
                        fileBytes = memoryStream.ToArray();
                    }
                }

                // Code for determining file extension.
                // Gets the file name from the headers and if it does not have an extension, then uses the MIME type to determine it.
                string? contentDisposition = resp.Headers["Content-Disposition"];
                // Keeps only the part before any parameters, e.g. "application/pdf; charset=x"
                // gives "application/pdf".
                string? mediaType = resp.Headers[HttpResponseHeader.ContentType]?.Split(";")[0].Trim();
                // A missing or non-numeric Content-Length header, as with a chunked reply, gives
                // the number of bytes actually read.
                if (!int.TryParse(resp.Headers[HttpResponseHeader.ContentLength], out int fileSize))
                {
                    fileSize = fileBytes.Length;
                }
                // The filename parameter, quoted or not, serves as the name; a header without one
                // is taken whole with surrounding double quotes removed, and the name is null when
                // the header is absent.
                Match nameMatch = WebUtil.ContentDispositionFileName.Match(contentDisposition ?? "");
                string? filename = nameMatch.Success ? nameMatch.Groups["name"].Value : contentDisposition?.Trim('"');
                if (!string.IsNullOrEmpty(mediaType))
                {
                    // Path.HasExtension returns false for a null name, so a reply without
                    // Content-Disposition is named only by the extension WebUtil maps the media
                    // type to.
                    if (!Path.HasExtension(filename))
                    {
                        filename += WebUtil.GetFileExtensionFromMimeType(mediaType);
                        _logger.LogDebug("Setting file extension based on media type: " + WebUtil.GetFileExtensionFromMimeType(mediaType));
                    }
                }
                else
                {
                    _logger.LogDebug("No media type found in response headers");
                }

                _logger.LogDebug($"DownloadFile({id}): File Metadata - Type: {mediaType}, Size: {fileSize}, Name: {filename}");

                return Task.FromResult(new DocumentFile
                {
                    Name = filename,
                    Size = fileSize,
                    Data = fileBytes
                });
            }
        }

        /// <summary>
        /// Calls GET alias with partner and type and reads the body as a JSON array of strings,
        /// whose entries may be null.
        /// </summary>
        public Task<IEnumerable<string?>> GetAliasesForPartner(string partner, string type)
        {
            using (_logger.BeginScope(nameof(WebReqFileExchangeService) + ".GetAliasesForPartner"))
            {
                Dictionary<string, string?> queryParams = new()
                {
                    [nameof(partner)] = partner,
                    [nameof(type)] = type
                };

                string fullUrl = WebUtil.AddQueryString(_baseUrl + "alias", queryParams);
                _logger.LogTrace("GetAliasesForPartner: " + fullUrl);

                HttpWebRequest req = WebRequest.CreateHttp(fullUrl);
                AddCommonRequestHeaders(ref req);

                _logger.LogDebug(WebUtil.GetHttpWebRequestAsString(req));

                using (Stream stream = ((HttpWebResponse)req.GetResponse()).GetResponseStream())
                using (StreamReader reader = new StreamReader(stream))
                {
                    return Task.FromResult(JsonConvert.DeserializeObject<IEnumerable<string?>>(reader.ReadToEnd()));
                }
            }
        }

        /// <summary>
        /// Reads GET document/{id} with the partner as a query value and maps the single JSON
        /// object onto Document.
        /// </summary>
        public Task<Document> GetDocumentMetaData(string id, string partner)
        {
            using (_logger.BeginScope(nameof(WebReqFileExchangeService) + ".GetDocumentMetaData"))
            {
                Dictionary<string, string?> queryParams = new()
                {
                    [nameof(partner)] = partner
                };

                string fullUrl = WebUtil.AddQueryString(_baseUrl + "document/" + id, queryParams);
                _logger.LogTrace("GetDocumentMetaData: " + fullUrl);

                HttpWebRequest req = WebRequest.CreateHttp(fullUrl);
                AddCommonRequestHeaders(ref req);

                _logger.LogDebug(WebUtil.GetHttpWebRequestAsString(req));

                using (Stream stream = ((HttpWebResponse)req.GetResponse()).GetResponseStream())
                using (StreamReader reader = new StreamReader(stream))
                {
                    return Task.FromResult(JsonConvert.DeserializeObject<Document>(reader.ReadToEnd()));
                }
            }
        }

        /// <summary>
        /// Every filter is optional; each goes to WebUtil.AddQueryString under its parameter name,
        /// with sentAfter written as its decimal string, e.g. 1700000000 becomes "1700000000".
        /// </summary>
        public Task<IEnumerable<Document>> SearchDocumentsAsync(string? partner = null, string? status = null, long? sentAfter = null, string? dataStream = null)
        {
            using (_logger.BeginScope(nameof(WebReqFileExchangeService) + ".SearchDocumentsAsync"))
            {
                Dictionary<string, string?> queryParams = new()
                {
                    [nameof(partner)] = partner,
                    [nameof(status)] = status,
                    [nameof(sentAfter)] = sentAfter != null ? sentAfter.ToString() : null,
                    [nameof(dataStream)] = dataStream
                };

                string fullUrl = WebUtil.AddQueryString(_baseUrl + "document", queryParams);
                _logger.LogTrace("SearchDocumentsAsync: " + fullUrl);

                HttpWebRequest req = WebRequest.CreateHttp(fullUrl);

                AddCommonRequestHeaders(ref req);

                _logger.LogDebug(WebUtil.GetHttpWebRequestAsString(req));

                using (Stream stream = ((HttpWebResponse)req.GetResponse()).GetResponseStream())
                using (StreamReader reader = new StreamReader(stream))
                {
                    return Task.FromResult(JsonConvert.DeserializeObject<IEnumerable<Document>>(reader.ReadToEnd()));
                }
            }
        }

        /// <summary>
        /// Uploads fileContents as the body of POST document, with receiver, sender, dataStream and
        /// filename as query values, and returns the Document the service describes in its JSON
        /// reply.
        /// </summary>
        public Task<Document> SendDocumentAsync(byte[] fileContents, string receiver, string sender, string? dataStream = null, string? filename = null)
        {
            using (_logger.BeginScope(nameof(WebReqFileExchangeService) + ".SendDocument"))
            {
                Dictionary<string, string?> queryParams = new()
                {
                    [nameof(receiver)] = receiver,
                    [nameof(sender)] = sender,
                    [nameof(dataStream)] = dataStream,
                    [nameof(filename)] = filename
                };

                string fullUrl = WebUtil.AddQueryString(_baseUrl + "document", queryParams);
                _logger.LogTrace("SendDocumentAsync: " + fullUrl);

                HttpWebRequest req = WebRequest.CreateHttp(fullUrl);
                AddCommonRequestHeaders(ref req);

                req.Method = "POST";
                req.ContentType = "application/octet-stream";

                // ContentLength must equal the bytes written below and is set before
                // GetRequestStream opens the body.
                req.ContentLength = fileContents.Length;
                using Stream postStream = req.GetRequestStream();
                postStream.Write(fileContents, 0, fileContents.Length);
                postStream.Close();

                _logger.LogDebug(WebUtil.GetHttpWebRequestAsString(req));

                using (Stream stream = ((HttpWebResponse)req.GetResponse()).GetResponseStream())
                using (StreamReader reader = new StreamReader(stream))
                {
                    return Task.FromResult(JsonConvert.DeserializeObject<Document>(reader.ReadToEnd()));
                }
            }
        }

        /// <summary>
        /// Applied to every request: Basic authorization from the value built in the constructor,
        /// the API key header only when a key was given, a fixed User-Agent and a keep-alive
        /// Connection header.
        /// </summary>
        private void AddCommonRequestHeaders(ref HttpWebRequest req)
        {
            req.Headers["Authorization"] = "Basic " + authEncoded;

            if (!String.IsNullOrEmpty(_apiKey))
            {
                req.Headers[APIKEYNAME] = _apiKey;
            }

            req.Headers["User-Agent"] = "Mozilla/5.0 (compatible; MSIE 7.0; Windows NT 5.1)";
            req.Headers["Connection"] = "keep-alive";
        }

    }
}
