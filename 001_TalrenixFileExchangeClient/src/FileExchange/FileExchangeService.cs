/*
 * Implements the document exchange operations on top of one RestClient created in the constructor,
 * so the credential checks happen when the service is built. Each method opens a logging scope
 * named after itself, builds a relative URL with WebUtil.AddQueryString, which leaves out null
 * parameters, and hands it to the matching RestClient call. Searches, metadata, uploads and alias
 * lookups return deserialized JSON. A download returns the raw bytes with a derived file name, and
 * a status change returns whether the service answered 204 No Content.
 */
using Microsoft.Extensions.Logging;
using Talrenix.FileExchangeClient.Web;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;
using Talrenix.FileExchangeClient.FileExchange.Model;
using System.Net;
using System.IO;

namespace Talrenix.FileExchangeClient.FileExchange
{
    public class FileExchangeService : IFileExchangeService
    {
        private ILogger _logger;

        private RestClient _client;
        private string _baseUrl;

        /// <summary>
        /// Throws ArgumentException through RestClient unless a token, or both a user name and a
        /// password, are given.
        /// </summary>
        public FileExchangeService(ILogger logger, string baseUrl, string? userName = null, string? password = null, string? token = null, string? apiKey = null)
        {
            _logger = logger;
            _baseUrl = baseUrl;
            _client = new RestClient(logger, baseUrl, userName, password, token, apiKey);
        }

        // Get /document
        public async Task<IEnumerable<Document>?> SearchDocumentsAsync(
            string? partner = null,
            string? status = null,
            long? sentAfter = null,
            string? dataStream = null)
        {
            using var scope = _logger.BeginScope("FileExchangeService.SearchDocumentsAsync");

            // Only the parameters that are not null reach the query, so a call with no arguments
            // sends a bare document request. sentAfter is written as the plain decimal form of the
            // long.
            var url = WebUtil.AddQueryString("document", new Dictionary<string, string?>
            {
                { "partner", partner },
                { "status", status },
                { "sentAfter", sentAfter?.ToString() },
                { "dataStream", dataStream }
            });
            _logger.LogTrace("SearchDocumentsAsync: " + url);

            return await _client.GetAsyncJson<IEnumerable<Document>>(url);
        }

        // Post /document
        public async Task<Document?> SendDocumentAsync(byte[] fileContents, string receiver, string sender,
                    string? dataStream = null, string? filename = null)
        {
            using var scope = _logger.BeginScope("FileExchangeService.SendDocumentAsync");

            // The file is sent as the raw request body, typed application/octet-stream, while
            // receiver, sender and the optional fields travel in the query string. The request log
            // shows this body only as {RAW BYTES}.
            using var content = new ByteArrayContent(fileContents);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

            var url = WebUtil.AddQueryString("document", new Dictionary<string, string?>
            {
                { "receiver", receiver },
                { "sender", sender },
                { "dataStream", dataStream },
                { "filename", filename }
            });
            
            _logger.LogTrace("SendDocumentAsync: " + url);

            return await _client.PostAsyncJson<Document>(url, content);
        }

        // Get /document/{id}
        public async Task<Document?> GetDocumentMetaData(string id, string partner)
        {
            using var scope = _logger.BeginScope("FileExchangeService.GetDocumentMetaData");

            var url = WebUtil.AddQueryString($"document/{id}", new Dictionary<string, string?>
            {
                { "partner", partner }
            });
            _logger.LogTrace("GetDocumentMetaData: " + url);

            return await _client.GetAsyncJson<Document>(url);
        }

        // Get /document/{id}/file
        public async Task<DocumentFile?> DownloadFile(string id)
        {
            using var scope = _logger.BeginScope("FileExchangeService.DownloadFile");

            var url = "document/" + id + "/file";
            _logger.LogTrace("DownloadFile: " + url);

            // GetAsync leaves the status unchecked, so the following EnsureSuccessStatusCode is
            // what makes an error response throw HttpRequestException here.
            using var response = await _client.GetAsync(url);

            response.EnsureSuccessStatusCode();

            var contentDisposition = response.Content.Headers.ContentDisposition;

            var mediaType = response.Content.Headers.ContentType?.MediaType ?? string.Empty;

            // A missing Content-Length gives 0, and the value is later cast to int for
            // DocumentFile.Size.
            var fileSize = response.Content.Headers.ContentLength.GetValueOrDefault();
            var fileName = WebUtil.GetFileNameFromContentDisposition(response, _logger);
            
            if (!string.IsNullOrEmpty(mediaType))
            {
                // An extension is added only when the name has none, so report with text/plain
                // becomes report.txt, and FILE_NAME_MISSING with application/pdf becomes
                // FILE_NAME_MISSING.pdf. An unmapped type appends null, which leaves the name
                // unchanged.
                if (!Path.HasExtension(fileName))
                {
                    fileName += WebUtil.GetFileExtensionFromMimeType(mediaType);
                    _logger.LogDebug("Setting file extension based on media type: " + WebUtil.GetFileExtensionFromMimeType(mediaType));
                }
            }
            else
            {
                _logger.LogDebug("No media type found in response headers");
            }

            _logger.LogDebug($"DownloadFile({id}): File Metadata - Type: {mediaType}, Size: {fileSize}, Name: {fileName}");

            // The whole file is buffered in memory as one byte array.
            var fileContents = await response.Content.ReadAsByteArrayAsync();

            return new DocumentFile
            {
                Name = fileName,
                Size = (int)fileSize,
                Data = fileContents
            };
        }

        // Patch /document/{id}
        public async Task<bool> ChangeDocumentStatus(string id, string partner, string status, string? filename = null, byte[]? attachment = null)
        {
            using var scope = _logger.BeginScope("FileExchangeService.ChangeDocumentStatus");

            // The status is normalised, so accepted or ACCEPTED is sent as Accepted.
            status = WebUtil.CapitalizeFirstLetter(status);

            var url = WebUtil.AddQueryString($"document/{id}", new Dictionary<string, string?>
            {
                { "status", status },
                { "partner", partner },
                { "filename", filename }
            });

            _logger.LogTrace("ChangeDocumentStatus: " + url);

            // Without an attachment the content is null and the PATCH carries no body; a using on
            // null is allowed and disposes nothing.
            using var content = attachment != null ? new ByteArrayContent(attachment) : null;
            if (content != null)
            {
                content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            }

            var response = await _client.PatchAsync(url, content);

            // PatchAsync already throws on non-2xx codes, so false is returned only for a success
            // code other than 204, such as 200.
            if (response.StatusCode != HttpStatusCode.NoContent)
            {
                _logger.LogError($"Failed to change status of document {id} to {status} for partner {partner}. Received status code: {response.StatusCode} (Expected: {HttpStatusCode.NoContent})");
                return false;
            }

            return true;
        }

        // Get /alias
        public async Task<IEnumerable<string>?> GetAliasesForPartner(string partner, string type)
        {
            using var scope = _logger.BeginScope("FileExchangeService.GetAliasesForPartner");

            var url = WebUtil.AddQueryString("alias", new Dictionary<string, string?>
            {
                { "partner", partner },
                { "type", type }
            });
            _logger.LogTrace("GetAliasesForPartner: " + url);

            // The response body is expected to be a JSON array of alias strings.
            return await _client.GetAsyncJson<IEnumerable<string>>(url);
        }
    }
}
