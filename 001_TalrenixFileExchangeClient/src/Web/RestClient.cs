/*
 * Sends authenticated GET, POST and PATCH requests to relative endpoints under one base address
 * through a single owned HttpClient, and returns raw responses, body strings or JSON-deserialized
 * objects. Credentials are fixed in the constructor. Every send method follows the same path:
 * build the request, stamp it in AddCommonHeaders, log it through
 * WebUtil.GetHttpRequestMessageAsString, send it, and log then rethrow any failure. Every method
 * except GetAsync turns a non-success status into an exception before reading the body. Dispose
 * releases the HttpClient.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Talrenix.FileExchangeClient.Web
{
    public class RestClient : IDisposable
    {
        private ILogger _logger;

        /// <summary>
        /// The name ends in API-KEY, which is the suffix WebUtil's request logging matches when it
        /// redacts the key.
        /// </summary>
        private const string APIKEYNAME = "X-TALRENIX-CIP-API-KEY";

        private readonly HttpClient _httpClient;
        private readonly AuthenticationHeaderValue authHeader;
        private readonly string _apiKey = string.Empty;

        private readonly Encoding ISOAuthEncoding = Encoding.GetEncoding("ISO-8859-1");

        public readonly JsonSerializerOptions UsedJsonOptions = new JsonSerializerOptions()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        };

        /// <summary>
        /// A token wins: any non-null token, even an empty one, gives a Bearer header whatever the
        /// other credentials are. Otherwise both userName and password must be non-null for Basic.
        /// If neither holds, the constructor logs and throws ArgumentException, so a built instance
        /// always has an Authorization header.
        /// </summary>
        public RestClient(ILogger logger, string baseUrl, string userName = null, string password = null, string token = null, string? apiKey = null)
        {
            _logger = logger;
            // The trailing slash keeps the base path when relative endpoints resolve: a base
            // ending in .../api with endpoint document resolves to .../document, while .../api/
            // resolves to .../api/document.
            _httpClient = new HttpClient
            {
                BaseAddress = new Uri(baseUrl.EndsWith("/") ? baseUrl : baseUrl + "/")
            };
            // A request that runs past five minutes is cancelled and surfaces as an exception from
            // the send methods.
            _httpClient.Timeout = TimeSpan.FromMinutes(5);
            _logger.LogTrace($"RestClient initialized for {_httpClient.BaseAddress}");

            // A null or empty key leaves _apiKey empty, so AddCommonHeaders adds no API key
            // header.
            if (apiKey != null && !string.IsNullOrEmpty(apiKey))
            {
                _apiKey = apiKey;
                _logger.LogTrace("API key was provided provided");
            }

            bool validAuthMethod = false;

            if (token != null)
            {
                validAuthMethod = true;

                authHeader = new AuthenticationHeaderValue("Bearer", token);
                _logger.LogTrace("Using bearer token for authentication");
            }
            else if (userName != null && password != null)
            {
                validAuthMethod = true;

                // The user:password pair is encoded in ISO-8859-1 and then Base64, so user a with
                // password b gives Basic YTpi.
                var authHeaderVal = Convert.ToBase64String(ISOAuthEncoding.GetBytes(userName + ":" + password));
                authHeader = new AuthenticationHeaderValue("Basic", authHeaderVal);
                _logger.LogTrace("Using basic authentication for authentication, " + userName);
            }

            if (!validAuthMethod)
            {
                _logger.LogCritical("Either token or a username and password must be provided!");
                throw new ArgumentException("Either token or a username and password must be provided!");
            }
        }

        /// <summary>
        /// Performs a GET web request, but due to the pecular way that the exchange ws returns errors, the response will not be checked for errors or an exception thrown.
        /// </summary>
        /// <param name="endpoint"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public async Task<HttpResponseMessage> GetAsync(string endpoint)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, endpoint);
            AddCommonHeaders(request);

            _logger.LogDebug(WebUtil.GetHttpRequestMessageAsString(_httpClient, request));

            try
            {
                // Only transport failures such as timeouts reach the catch block. An HTTP error
                // status returns normally, and the caller must check it, as DownloadFile does.
                return await _httpClient.SendAsync(request);
            }
            catch (Exception ex)
            {
                _logger.LogError("Error in GET request: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Performs a GET request to the specified endpoint and deserializes the response JSON into the specified type.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="endpoint"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public async Task<T?> GetAsyncJson<T>(string endpoint)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, endpoint);
            AddCommonHeaders(request);

            _logger.LogDebug(WebUtil.GetHttpRequestMessageAsString(_httpClient, request));

            try
            {
                var response = await _httpClient.SendAsync(request);
                // A non-2xx status throws HttpRequestException here, which is logged and rethrown,
                // so callers get either a body or an exception, never an error response.
                response.EnsureSuccessStatusCode();

                // Reads with the library's web JSON defaults, not UsedJsonOptions; a body of JSON
                // null yields null.
                return await response.Content.ReadFromJsonAsync<T>();
            }
            catch (Exception ex)
            {
                _logger.LogError("Error in GET (JSON) request: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Returns the response body as text once the status is a success code.
        /// </summary>
        public async Task<string> PostAsync(string endpoint, HttpContent content)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, endpoint) { Content = content };
            AddCommonHeaders(request);

            _logger.LogDebug(WebUtil.GetHttpRequestMessageAsString(_httpClient, request));

            try
            {
                var response = await _httpClient.SendAsync(request);
                response.EnsureSuccessStatusCode();

                return await response.Content.ReadAsStringAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError("Error in POST request: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Same flow as PostAsync, but the body is deserialized into T; SendDocumentAsync relies on
        /// it to get the created Document.
        /// </summary>
        public async Task<T?> PostAsyncJson<T>(string endpoint, HttpContent content)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, endpoint) { Content = content };
            AddCommonHeaders(request);

            _logger.LogDebug(WebUtil.GetHttpRequestMessageAsString(_httpClient, request));

            try
            {
                var response = await _httpClient.SendAsync(request);
                response.EnsureSuccessStatusCode();

                return await response.Content.ReadFromJsonAsync<T>();
            }
            catch (Exception ex)
            {
                _logger.LogError("Error in POST (JSON) request: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Returns the whole response after the success check so callers can tell 204 from other
        /// 2xx codes. A null content sends a PATCH without a body.
        /// </summary>
        public async Task<HttpResponseMessage> PatchAsync(string endpoint, HttpContent content)
        {
            var request = new HttpRequestMessage(HttpMethod.Patch, endpoint) { Content = content };
            AddCommonHeaders(request);

            _logger.LogDebug(WebUtil.GetHttpRequestMessageAsString(_httpClient, request));

            try
            {
                var response = await _httpClient.SendAsync(request);
                response.EnsureSuccessStatusCode();
                return response;
            }
            catch (Exception ex)
            {
                _logger.LogError("Error in PATCH request: " + ex.Message);
                throw;
            }
        }

        public async Task<T?> PatchAsyncJson<T>(string endpoint, HttpContent content)
        {
            var request = new HttpRequestMessage(HttpMethod.Patch, endpoint) { Content = content };
            AddCommonHeaders(request);

            _logger.LogDebug(WebUtil.GetHttpRequestMessageAsString(_httpClient, request));

            try
            {
                var response = await _httpClient.SendAsync(request);
                response.EnsureSuccessStatusCode();

                // This is the only read in the class that applies UsedJsonOptions.
                return await response.Content.ReadFromJsonAsync<T>(UsedJsonOptions);
            }
            catch (Exception ex)
            {
                _logger.LogError("Error in PATCH (JSON) request: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Headers are set on each request rather than as HttpClient defaults, and one
        /// Authorization value object is shared by all requests of this instance.
        /// </summary>
        private void AddCommonHeaders(HttpRequestMessage request)
        {
            if (authHeader != null)
            {
                request.Headers.Authorization = authHeader;
            }
            if (!string.IsNullOrEmpty(_apiKey))
            {
                request.Headers.Add(APIKEYNAME, _apiKey);
            }
            
            // Every request also carries a fixed browser-style user agent and asks for a
            // persistent connection.
            request.Headers.UserAgent.Add(new ProductInfoHeaderValue("Mozilla", "5.0"));
            request.Headers.Connection.Add("keep-alive");
        }

        public void Dispose()
        {
            _httpClient.Dispose();
        }
    }
}
