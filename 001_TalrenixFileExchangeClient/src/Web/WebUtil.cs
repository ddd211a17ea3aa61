/*
 * Static helpers shared by the client. AddQueryString builds the relative URLs that the service
 * methods send, and the two request dumpers produce log text with Authorization and API key
 * headers masked. The remaining helpers turn download response headers into a file name and
 * extension, convert between date strings and Unix seconds, and normalise status words. None of
 * them keeps state. The logging helpers and the date parser catch their own exceptions and return
 * a fallback text or 0 instead.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace Talrenix.FileExchangeClient.Web
{
    public class WebUtil
    {
        /// <summary>
        /// The filename parameter of a Content-Disposition header as its "name" group: a quoted
        /// name is taken whole up to its closing quote, so attachment; filename="my report.pdf"
        /// yields my report.pdf; an unquoted one stops at the first semicolon or whitespace.
        /// </summary>
        internal static readonly Regex ContentDispositionFileName = new Regex("filename=(?:\"(?<name>[^\"]+)\"|(?<name>[^;\\s\"]+))");

        /// <summary>
        /// Merges the non-null values from queryString into any query already on uri and returns
        /// the result; a relative uri comes back relative. For example, partner A with status null
        /// gives a query part of ?partner=A, because the null entry is dropped, and values are
        /// URL-encoded by the collection's ToString.
        /// </summary>
        public static string AddQueryString(string uri, IDictionary<string, string> queryString)
        {
            if (string.IsNullOrEmpty(uri))
                throw new ArgumentException("URI cannot be null or empty.", nameof(uri));

            // Create a placeholder base URI for relative paths
            UriBuilder builder;
            // An absolute uri is edited directly. Anything else has its path and query set on a
            // throwaway absolute URI so that UriBuilder can handle it, and at the end only that path
            // and the query are returned.
            var isAbsolute = Uri.TryCreate(uri, UriKind.Absolute, out var parsedUri);

            if (isAbsolute)
            {
                builder = new UriBuilder(parsedUri!);
            }
            else
            {
                // Use a dummy base to handle relative URIs
                builder = new UriBuilder(new Uri("http://placeholder", UriKind.Absolute))
                {
                    Path = uri.Split('?')[0], // Set the relative path
                    Query = uri.Split('?', 2).ElementAtOrDefault(1) // and any query it already has
                };
            }

            // Parse the current query string
            var query = HttpUtility.ParseQueryString(builder.Query);

            // Add or update query parameters
            foreach (var kvp in queryString)
            {
                if (kvp.Value != null)
                {
                    // The indexer replaces an existing value for the same key instead of adding a
                    // second one, so a caller's value overrides one already present in uri.
                    query[kvp.Key] = kvp.Value;
                }
            }

            // Reconstruct the query string
            builder.Query = query.ToString();

            // If the original URI was relative, return the reconstructed URI without the placeholder
            return isAbsolute
                ? builder.ToString()
                : builder.Path + builder.Query;
        }
        /// <summary>
        /// Formats an HttpWebRequest as a request line and headers. The body is added only when
        /// ContentLength is positive, as text for text or JSON types and as {RAW DATA} otherwise.
        /// </summary>
        public static string GetHttpWebRequestAsString(HttpWebRequest request)
        {
            var output = new StringBuilder();
            output.AppendLine("HTTP Request:");
            output.AppendLine($"{request.Method} {request.RequestUri} HTTP/{request.ProtocolVersion}");

            foreach (var headerKey in request.Headers.AllKeys)
            {
                var headerValue = request.Headers[headerKey];
                // Any header named Authorization, or ending in API-KEY in any letter case, is
                // printed as [REDACTED] so that credentials stay out of logs.
                if (headerKey.Equals("Authorization", StringComparison.OrdinalIgnoreCase)
                    || headerKey.EndsWith("API-KEY", StringComparison.OrdinalIgnoreCase))
                {
                    headerValue = "[REDACTED]";
                }

                output.AppendLine($"{headerKey}: {headerValue}");
            }

            // Try writing the body
            if (request.ContentLength > 0)
            {
                output.AppendLine();

                if ((request.ContentType?.StartsWith("text") ?? false) || request.ContentType == "application/json")
                {
                    output.AppendLine(GetRequestBodyAsString(request));
                }
                else
                {
                    output.AppendLine("{RAW DATA}");
                }
            }

            return output.ToString();
        }

        /// <summary>
        /// Formats an HttpRequestMessage for the debug log that RestClient writes before every
        /// send. The URL is shown as BaseAddress followed by the relative RequestUri, which reads
        /// as the full address with RestClient's base, since that base ends in a slash and the
        /// service's endpoints start without one.
        /// </summary>
        public static string GetHttpRequestMessageAsString(HttpClient client, HttpRequestMessage request)
        {
            try
            {
                StringBuilder output = new StringBuilder();
                output.AppendLine("HTTP Request:");
                output.AppendLine($"{request.Method} {client.BaseAddress}{request.RequestUri} HTTP/{request.Version}");

                foreach (var header in request.Headers)
                {
                    var headerValue = string.Join(", ", header.Value);
                    if (header.Key.Equals("Authorization", StringComparison.OrdinalIgnoreCase)
                        || header.Key.EndsWith("API-KEY", StringComparison.OrdinalIgnoreCase))
                    {
                        headerValue = "[REDACTED]";
                    }
                    output.AppendLine($"{header.Key}: {headerValue}");
                }

                if (request.Content != null)
                {
                    // Content headers are listed as they are, with no masking.
                    foreach (var header in request.Content.Headers)
                    {
                        output.AppendLine($"{header.Key}: {string.Join(", ", header.Value)}");
                    }

                    if ((request.Content.Headers.ContentType?.MediaType.StartsWith("text") ?? false)
                        || request.Content.Headers.ContentType?.MediaType == "application/json")
                    {
                        // Text and JSON bodies are read in full here, before the request is sent.
                        // Byte bodies, such as the service's octet-stream uploads, appear only as
                        // {RAW BYTES}.
                        var body = request.Content.ReadAsStringAsync().Result; // Synchronous for logging
                        output.AppendLine("Body:");
                        output.AppendLine(body);
                    }
                    else
                    {
                        output.AppendLine("Body: {RAW BYTES}");
                    }
                }

                return output.ToString();
            }
            catch (Exception ex)
            {
                // Any failure while formatting becomes this message, so logging never stops a
                // request from being sent.
                return "An error occured while logging HTTP request: " + ex.Message;
            }
        }

        /// <summary>
        /// Returns empty text for a zero ContentLength, and {RAW DATA} when reading the request
        /// stream throws. The stream is left open for the caller, who may not have written the
        /// body yet.
        /// </summary>
        private static string GetRequestBodyAsString(HttpWebRequest request)
        {
            if (request.ContentLength == 0)
            {
                return string.Empty; // Empty request body
            }

            try
            {
                var stream = request.GetRequestStream();
                using (var reader = new StreamReader(stream, leaveOpen: true))
                {
                    return reader.ReadToEnd();
                }
            }
            catch
            {
                // Indicate inability to retrieve the body
                return "{RAW DATA}";
            }
        }

        /// <summary>
        /// Maps a MIME type to a file extension with a leading dot, or to null when the type is not
        /// listed. Matching is exact and case-sensitive, so the caller must pass the bare media
        /// type without parameters such as charset.
        /// </summary>
        public static string? GetFileExtensionFromMimeType(string mimeType)
        {
            // Because the exchange tends to return things equq to "txt" as having a content-type of text/plain, which is also used for html, etc, we need to convert it to a proper mime type
            if (mimeType.StartsWith("text/"))
            {
                // Every text/ type is rewritten to application/ before the lookup, so text/plain
                // becomes application/plain and maps to .txt, and text/html maps to .html.
                mimeType = mimeType.Replace("text/", "application/");
            }

            return mimeType switch
            {
                // Common document formats
                "application/pdf" => ".pdf",
                "application/msword" => ".doc",
                "application/vnd.openxmlformats-officedocument.wordprocessingml.document" => ".docx",
                "application/vnd.ms-excel" => ".xls",
                "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet" => ".xlsx",
                "application/vnd.ms-powerpoint" => ".ppt",
                "application/vnd.openxmlformats-officedocument.presentationml.presentation" => ".pptx",
                "application/plain" => ".txt",
                
                // Texty formats
                "application/csv" => ".csv",
                "application/html" => ".html",
                "application/css" => ".css",
                "application/javascript" => ".js",
                "application/json" => ".json",
                "application/xml" => ".xml",
                "application/rtf" => ".rtf",

                // Common image formats
                "image/jpeg" => ".jpg",
                "image/png" => ".png",
                "image/gif" => ".gif",
                "image/bmp" => ".bmp",
                "image/tiff" => ".tiff",

                // Archive formats
                "application/zip" => ".zip",
                "application/x-7z-compressed" => ".7z",
                "application/x-rar-compressed" => ".rar",
                "application/x-tar" => ".tar",
                "application/gzip" => ".gz",
                "application/x-ascii" => ".ascii",

                // Miscellaneous formats
                "application/octet-stream" => ".bin", // Generic binary data
                "audio/mpeg" => ".mp3", // Audio
                "audio/wav" => ".wav",
                "video/mp4" => ".mp4", // Video
                "video/x-msvideo" => ".avi",
                "application/vnd.apple.installer+xml" => ".pkg", // Apple Installer
                "application/x-msdownload" => ".exe", // Windows Executable
                "application/x-sh" => ".sh", // Shell Script
                "application/x-python-code" => ".py", // Python Code
                _ => null // Default for unknown types
            };
        }

        /// <summary>
        /// Returns the file name from the raw Content-Disposition header. It returns
        /// FILE_NAME_MISSING when the header is absent or empty, or when the attachment form does
        /// not match.
        /// </summary>
        public static string GetFileNameFromContentDisposition(HttpResponseMessage response, ILogger logger = null)
        {
            string result = "FILE_NAME_MISSING";

            if (response.Content.Headers.TryGetValues("Content-Disposition", out var contentDispositionHeaders))
            {
                string contentDisposition = contentDispositionHeaders.FirstOrDefault();

                if (!string.IsNullOrEmpty(contentDisposition))
                {
                    // Handle attachment-based Content-Disposition, or any with a filename parameter
                    if (contentDisposition.Contains("attachment") || contentDisposition.Contains("filename="))
                    {
                        // Adjusted regex to handle various formats
                        var match = ContentDispositionFileName.Match(contentDisposition);
                        if (match.Success)
                        {
                            result = match.Groups["name"].Value;
                        }
                        else if (logger != null)
                        {
                            logger.LogDebug("Failed to extract filename with attachment structure from Content-Disposition header: " + contentDisposition);
                        }
                    }
                    else
                    {
                        // A header without attachment or filename is taken whole as the name, with
                        // only the quote characters stripped from its ends.
                        result = contentDisposition.Trim('"'); // Fallback
                    }
                }
            }
            else if (logger != null)
            {
                logger.LogWarning("Content-Disposition header is missing from the response.");
            }

            return result;
        }

        /// <summary>
        /// Converts a ISO-8601 formatted date-time string to a Unix timestamp (in SECONDS) as a long integer.
        /// </summary>
        /// <param name="dt"></param>
        /// <returns></returns>
        public static long DateTimeStringToUnixLong(string dt)
        {
            // Returns whole seconds since the Unix epoch, truncated toward zero, and returns 0
            // both for the epoch itself and for any input that fails to parse. Parsing follows the
            // current culture. For example, 1970-01-01T00:01:30Z parses, is converted to UTC and
            // gives 90.
            try
            {
                DateTime? dateTime = DateTime.Parse(dt);
                if (dateTime != null)
                {
                    // Ensure DateTime is in UTC
                    if (dateTime.Value.Kind != DateTimeKind.Utc)
                    {
                        // Local and Unspecified values are both treated as local time and shifted
                        // to UTC, so a string without an offset depends on the machine's time
                        // zone.
                        dateTime = dateTime.Value.ToUniversalTime();
                    }

                    TimeSpan timeSpan = dateTime.Value - DateTime.UnixEpoch;
                    return (long)timeSpan.TotalSeconds; // Cast to long explicitly
                }
                return 0;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// The inverse of DateTimeStringToUnixLong: 90 gives 1970-01-01 00:01:30 with Kind Utc.
        /// Values outside the range of DateTime throw ArgumentOutOfRangeException.
        /// </summary>
        public static DateTime UnixTimeToDateTime(long unixTime)
        {
            return DateTime.UnixEpoch.AddSeconds(unixTime);
        }

        /// <summary>
        /// Null, empty or whitespace input is returned unchanged. Otherwise the input is trimmed,
        /// its first character uppercased and the rest lowercased with the current culture, so "
        /// aCCEPTED " becomes Accepted.
        /// </summary>
        public static string? CapitalizeFirstLetter(string? input)
        {
            if (string.IsNullOrWhiteSpace(input))
                return input;

            // Trim, lower case rest, and capitalize first letter
            input = input.Trim();

            var first = Char.ToUpper(input[0]);
            var rest = input.Substring(1).ToLower();
            return $"{first}{rest}";
        }
    }
}
