/*
 * Wraps the game server's web API in typed calls. Each public method builds a path and an optional
 * body and passes them to SendAsync, which adds the secret header and a JSON body and sends the
 * request through one shared HttpClient. Account calls go through PostAsync, which reads an
 * ApiResponse from the body whatever the status code. Queries and orders check the status code
 * first and give null when it is not a success. No state changes after construction, so one
 * instance can serve any number of calls.
 */
using System.Net.Http;
using System.Net.Http.Json;

namespace CymeLia
{
    /// <summary>
    /// Filled by ReadFromJsonAsync, which matches JSON property names case-insensitively, so the
    /// server's camelCase keys map onto these properties.
    /// </summary>
    public class PackageResponse
    {
        public uint Id { get; set; }
        public string Name { get; set; } = "";
        public decimal Price { get; set; }
        public int TokenAmount { get; set; }
        public int BonusTokens { get; set; }
    }

    /// <summary>
    /// CreateOrderAsync reads all three properties, while GetOrderStatusAsync keeps only Status.
    /// </summary>
    public class OrderResponse
    {
        public string OrderNo { get; set; } = "";
        public string PaymentUrl { get; set; } = "";
        public string Status { get; set; } = "";
    }

    /// <summary>
    /// 游戏服务器 Web API 客户端：HTTP + JSON，每个请求都带上密钥
    /// </summary>
    public class ApiClient
    {
        // One client for the whole program, so the windows can create an ApiClient per request
        // without opening a new connection pool each time.
        private static readonly HttpClient Http = new();
        /// <summary>
        /// Paths that start with "/" are appended to this base as plain strings, so a base ending
        /// in "/" would give "//api/..." in every request.
        /// </summary>
        private readonly string _apiUrl;
        /// <summary>
        /// Sent with every request, including GETs.
        /// </summary>
        private readonly string _apiSecret;

        public ApiClient(string apiUrl, string apiSecret)
        {
            _apiUrl = apiUrl;
            _apiSecret = apiSecret;
        }

        /// <summary>
        /// The anonymous object's property names become the JSON keys, here username, password and
        /// email.
        /// </summary>
        public Task<ApiResponse> RegisterAsync(string username, string password, string email) =>
            PostAsync("/api/account/register", new { username, password, email });

        public Task<ApiResponse> ChangePasswordAsync(string username, string oldPassword, string newPassword) =>
            PostAsync("/api/account/change-password", new { username, oldPassword, newPassword });

        public Task<ApiResponse> ForgotPasswordAsync(string username, string email) =>
            PostAsync("/api/account/forgot-password", new { username, email });

        public Task<ApiResponse> ResetPasswordAsync(string username, string code, string newPassword) =>
            PostAsync("/api/account/reset-password", new { username, code, newPassword });

        /// <summary>
        /// Null means the server refused the request, for example because the secret was wrong; an
        /// empty list means it answered with no packages.
        /// </summary>
        public async Task<List<PackageResponse>?> GetPackagesAsync()
        {
            using var response = await SendAsync(HttpMethod.Get, "/api/packages");
            return response.IsSuccessStatusCode ? await response.Content.ReadFromJsonAsync<List<PackageResponse>>() : null;
        }

        /// <summary>
        /// Null when the server gives no answer to the question, e.g. it refused the request.
        /// </summary>
        public async Task<bool?> CheckCharacterExistsAsync(string character)
        {
            // Escaping keeps any name a single path segment: "a/b" becomes "a%2Fb", and non-ASCII
            // letters are percent-encoded.
            using var response = await SendAsync(HttpMethod.Get, "/api/characters/" + Uri.EscapeDataString(character));
            // The success body is a bare JSON true or false.
            return response.IsSuccessStatusCode ? await response.Content.ReadFromJsonAsync<bool>() : null;
        }

        /// <summary>
        /// On success ErrorMessage is null; on failure Order is null, and ErrorMessage is null too
        /// when the error body has no message.
        /// </summary>
        public async Task<(OrderResponse? Order, string? ErrorMessage)> CreateOrderAsync(string character, uint packageId)
        {
            using var response = await SendAsync(HttpMethod.Post, "/api/orders", new { character, packageId });
            if (response.IsSuccessStatusCode)
                return (await response.Content.ReadFromJsonAsync<OrderResponse>(), null);
            var error = await response.Content.ReadFromJsonAsync<ApiResponse>();
            return (null, error?.Message);
        }

        public async Task<string?> GetOrderStatusAsync(string orderNo)
        {
            using var response = await SendAsync(HttpMethod.Get, "/api/orders/" + Uri.EscapeDataString(orderNo));
            // An unknown order number gets a non-success status and so gives null, unlike a known
            // order, which always has a status string.
            return response.IsSuccessStatusCode ? (await response.Content.ReadFromJsonAsync<OrderResponse>())?.Status : null;
        }

        /// <summary>
        /// A refusal comes back in the body as an ApiResponse, whatever the status code.
        /// </summary>
        private async Task<ApiResponse> PostAsync(string path, object body)
        {
            using var response = await SendAsync(HttpMethod.Post, path, body);
            // A JSON null body gives a fresh ApiResponse, so callers never have to check for null.
            return await response.Content.ReadFromJsonAsync<ApiResponse>() ?? new ApiResponse();
        }

        /// <summary>
        /// An unreachable server throws HttpRequestException, which the windows catch.
        /// </summary>
        private Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, object? body = null)
        {
            // Plain concatenation, so the path is used exactly as given.
            var request = new HttpRequestMessage(method, _apiUrl + path);
            // The header is set on each request, not on the shared client's defaults, because
            // ApiClients with different secrets share that client.
            request.Headers.Add("X-Api-Secret", _apiSecret);
            if (body != null)
                request.Content = JsonContent.Create(body);
            // Returned without awaiting; each caller disposes the response with its own using.
            return Http.SendAsync(request);
        }
    }
}
